/*
 * Holds one input sample: a tick, a sequence, seven control axes, and the throttle with the
 * sequence of the throttle event it came from. IsValid requires a nonzero sequence, a throttle
 * sequence no greater than it, and a throttle of 0 whenever the throttle sequence is 0.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>One simulation input plus the outstanding throttle event that produced it.</summary>
public readonly record struct PilotInputFrame(
    ulong Tick,
    ulong Sequence,
    double Rotation,
    double RcsTranslateX,
    double RcsTranslateY,
    double RcsYaw,
    double WheelDrive,
    double RcsScreenRotation,
    double Throttle,
    ulong ThrottleSequence,
    double JointRotation = 0.0)
{
    /// <summary>True only for a finite deterministic simulation input.</summary>
    public bool IsValid =>
        Sequence != 0 &&
        Axis(Rotation) &&
        Axis(RcsTranslateX) &&
        Axis(RcsTranslateY) &&
        Axis(RcsYaw) &&
        Axis(WheelDrive) &&
        Axis(JointRotation) &&
        double.IsFinite(RcsScreenRotation) &&
        Math.Abs(RcsScreenRotation) <= Math.PI &&
        double.IsFinite(Throttle) &&
        Throttle >= 0.0 &&
        Throttle <= 1.0 &&
        ThrottleSequence <= Sequence &&
        (ThrottleSequence != 0 || Throttle == 0.0);

    /// <summary>
    /// Copies only the seven axes; Throttle and the sequences are not written to the input.
    /// </summary>
    internal void ApplyAxes(ControlInput input)
    {
        input.Rotation = Rotation;
        input.JointRotation = JointRotation;
        input.RcsTranslateX = RcsTranslateX;
        input.RcsTranslateY = RcsTranslateY;
        input.RcsYaw = RcsYaw;
        input.WheelDrive = WheelDrive;
        input.RcsScreenRotation = RcsScreenRotation;
    }

    /// <summary>
    /// Throttle sequences never go back, and samples that share one must carry the same value. For
    /// example, (3, 0.4) then (3, 0.4) passes, (3, 0.4) then (3, 0.5) fails, and (4, any) passes.
    /// </summary>
    internal static bool ThrottleOrdered(in PilotInputFrame first, in PilotInputFrame second) =>
        first.ThrottleSequence <= second.ThrottleSequence &&
        (first.ThrottleSequence != second.ThrottleSequence || first.Throttle == second.Throttle);

    private static bool Axis(double value) => double.IsFinite(value) && Math.Abs(value) <= 1.0;
}
