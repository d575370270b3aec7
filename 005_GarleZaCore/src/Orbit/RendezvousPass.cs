using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// One future pass of the chaser's Kepler trajectory by the rendezvous target: where, when, how
/// close, and at what relative velocity.
/// </summary>
public sealed class RendezvousPass
{
    /// <summary>
    /// All three values are at one instant in the frame both orbits share, so TargetPosition −
    /// VesselPosition is the separation that guidance steers on.
    /// </summary>
    public required double EncounterTime { get; init; }          // sim time of closest approach
    public required Vec2D VesselPosition { get; init; }           // vessel's own position at that moment
    public required Vec2D TargetPosition { get; init; }           // target's position at that same moment

    /// <summary>Closest-approach distance this pass reaches.</summary>
    public required double MinDistance { get; init; }

    /// <summary>Vessel-minus-target relative velocity at this pass's close approach (metres/second).</summary>
    public required Vec2D RelativeVelocity { get; init; }
}
