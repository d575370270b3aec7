using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Whether a vessel's state can be simulated and saved: every motion value finite and, when it
/// has a blueprint, at least one part. A non-finite value would serialise to null and poison
/// every later step, so such a vessel is dropped rather than carried.
/// </summary>
public static class VesselValidity
{
    public static bool IsValid(Vessel vessel)
    {
        var state = vessel.State;
        return IsSnapshotValid(vessel.Blueprint, state.PrecisePosition.Hi, state.Velocity, state.Angle,
            state.AngularVelocity, state.PrecisePosition.Lo, blueprintOptional: true);
    }

    /// <summary>
    /// A saved or received vessel's state: finite position (and its precision remainder),
    /// velocity, angle and spin. A blueprint must be present unless <paramref name="blueprintOptional"/>.
    /// </summary>
    public static bool IsSnapshotValid(GridBlueprint? blueprint, Vec2D position, Vec2D velocity,
        double angle, double angularVelocity, Vec2D positionRemainder = default, bool blueprintOptional = false)
        => (blueprint is null ? blueprintOptional : blueprint.Parts.Count > 0)
           && Finite(position) && Finite(positionRemainder) && Finite(velocity)
           && double.IsFinite(angle) && double.IsFinite(angularVelocity);

    private static bool Finite(Vec2D v) => double.IsFinite(v.X) && double.IsFinite(v.Y);
}
