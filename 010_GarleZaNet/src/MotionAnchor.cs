using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// A Vessel's relative Position and Velocity against an anchor Vessel.
public readonly record struct MotionAnchor(string Id, Vec2D Rel, Vec2D RelVel)
{
    /// <summary>
    /// Offsets point from anchor to vessel; Id is the anchor's, not the vessel's.
    /// </summary>
    public static MotionAnchor Between(Vessel vessel, Vessel anchor) => new
    (
        anchor.Id,
        vessel.State.PrecisePosition - anchor.State.PrecisePosition,
        vessel.State.Velocity - anchor.State.Velocity
    );
}
