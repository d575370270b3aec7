using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;

namespace GarleZa.Core.Sim;

/// <summary>Decides whether a flown vessel has landed where it can be recovered.</summary>
public static class RecoveryAssessment
{
    public const string HomeBodyId = "earth";

    /// <summary>
    /// A flown player vessel or astronaut can be recovered once landed on its home body, or
    /// on any body within reach of a local recovery pad.
    /// </summary>
    public static bool CanRecover(WorldState world, Vessel vessel, string? launchBodyId,
        string? playerKey = null)
    {
        string bodyId = vessel.PrimaryBody.Id;
        // The vessel must have flown, and must be either on its home body or near a local recovery
        // pad. When no player key is given, the local player's pad is used.
        if (!vessel.HasFlown || (!IsHomeBody(world, bodyId, launchBodyId)
            && !HasLocalRecoveryPad(world, vessel, playerKey ?? world.LocalPlayerKey))) return false;
        // Only player vessels and astronauts can be recovered, and only once landed on their
        // current body.
        return vessel.Kind switch
        {
            VesselKind.Player => LandingAssessment.IsLandedOn(world, vessel, bodyId),
            VesselKind.Astronaut => LandingAssessment.IsAstronautLandedOn(world, vessel, bodyId),
            _ => false
        };
    }

    private static bool HasLocalRecoveryPad(WorldState world, Vessel vessel, string playerKey)
    {
        var budget = ColonyBudget.Measure(world, vessel.PrimaryBody, playerKey, vessel.Id);
        var pad = ColonyLaunch.NearestPad(world, budget, vessel.State.Position);
        var recoveryVessel = pad is null ? null : world.ById(pad.VesselId);
        // The pad's vessel must still exist and be within 2000 units of straight-line distance,
        // measured in the units of State.Position.
        return recoveryVessel is not null && (recoveryVessel.State.Position - vessel.State.Position).Length <= 2000.0;
    }

    // Home is the world's home body in the home system, or, outside story progression,
    // the body the trip launched from.
    private static bool IsHomeBody(WorldState world, string bodyId, string? launchBodyId) =>
        (bodyId == world.HomeBodyId && world.Galaxy.CurrentSystemId == world.Galaxy.HomeSystemId)
        || (!world.Progression.IsStory && launchBodyId is not null && bodyId == launchBodyId);
}
