/*
 * Carries the seven control axes between a ControlInput and a compact record: Of copies them out
 * of an input, IsValid checks their ranges, and Apply writes them back. Apply sets only these
 * seven members of the input.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Seven ordinary controls whose order and wire ranges do not vary between authorities.</summary>
internal readonly record struct PilotControlAxes(
    double Rotation,
    double RcsTranslateX,
    double RcsTranslateY,
    double RcsYaw,
    double WheelDrive,
    double RcsScreenRotation,
    double JointRotation = 0.0)
{
    /// <summary>
    /// Seven doubles of eight bytes each make the 56 bytes of the unquantized axes.
    /// </summary>
    internal const int Bytes = 56;

    /// <summary>
    /// Six axes must lie in [-1, 1], while the screen rotation is an angle allowed in [-π, π]; NaN
    /// and infinities fail both checks.
    /// </summary>
    internal bool IsValid => Axis(Rotation) &&
        Axis(RcsTranslateX) &&
        Axis(RcsTranslateY) &&
        Axis(RcsYaw) &&
        Axis(WheelDrive) &&
        Axis(JointRotation) &&
        double.IsFinite(RcsScreenRotation) &&
        Math.Abs(RcsScreenRotation) <= Math.PI;

    internal static PilotControlAxes Of(ControlInput input) =>
        new(
            input.Rotation,
            input.RcsTranslateX,
            input.RcsTranslateY,
            input.RcsYaw,
            input.WheelDrive,
            input.RcsScreenRotation,
            input.JointRotation);

    internal void Apply(ControlInput input)
    {
        input.Rotation = Rotation;
        input.JointRotation = JointRotation;
        input.RcsTranslateX = RcsTranslateX;
        input.RcsTranslateY = RcsTranslateY;
        input.RcsYaw = RcsYaw;
        input.WheelDrive = WheelDrive;
        input.RcsScreenRotation = RcsScreenRotation;
    }

    private static bool Axis(double value) => double.IsFinite(value) && Math.Abs(value) <= 1.0;
}
