using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

// What an in-progress suit drag points at.
//
// A point on a craft is held in the craft's body frame and turns with it. A
// point near a suit is an offset from the suit that keeps the world's
// orientation. A fixed point is plain world space.
public readonly record struct EvaAimAnchor(
    string VesselId, Vec2D Local, bool TurnsWithVessel)
{
    public static EvaAimAnchor OnCraft(Vessel craft, Vec2D world) =>
        new(craft.Id, EvaPlacementSolver.PointInVesselBody(craft, world), true);

    public static EvaAimAnchor OnSuit(Vessel suit, Vec2D world) =>
        new(suit.Id, world - suit.State.Position, false);

    /// <summary>
    /// The empty id is what makes Resolve return Local as a world point.
    /// </summary>
    public static EvaAimAnchor Fixed(Vec2D world) => new("", world, false);

    public Vec2D? Resolve(WorldState world)
    {
        if (!string.IsNullOrEmpty(VesselId))
        {
            var carrier = world.ById(VesselId);
            // Null when the carrier no longer exists.
            return carrier is null ? null : At(carrier);
        }

        return Local;
    }

    /// <summary>
    /// Quantized key for comparing anchors. Non-finite values or a non-positive quantum all
    /// collapse to long.MinValue.
    /// </summary>
    public (string, long, long) Key(double quantum) => (
        VesselId, Quantized(Local.X, quantum), Quantized(Local.Y, quantum));

    private static long Quantized(double value, double quantum)
    {
        if (!double.IsFinite(value) || !(quantum > 0))
            return long.MinValue;

        // Math.Round rounds halves to even, so 2.5 quanta gives 2.
        return (long)Math.Round(value / quantum);
    }

    public Vec2D At(Vessel vessel) => vessel.State.Position +
        (TurnsWithVessel ? Local.Rotated(vessel.State.Angle) : Local);
}
