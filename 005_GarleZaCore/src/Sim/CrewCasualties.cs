namespace GarleZa.Core.Sim;

/// <summary>
/// Kills the crew a vessel carries, with one announcement per name.
/// </summary>
public static class CrewCasualties {
    /// <summary>
    /// Records the deaths and raises one event per crew member.
    /// </summary>
    public static void Announce(WorldState world, string vesselId, IReadOnlyList<CrewMember>? occupants, string cause, bool wasActive) {
        // A part with no occupant list records nothing and raises nothing.
        if (occupants == null) return;
        // The whole count is recorded before any event is raised.
        world.Incidents.RecordCrewDeaths(occupants.Count);
        for (var i = 0; i < occupants.Count; i++)
            world.SimEvents.Add(new CrewDiedEvent {
                VesselId = vesselId,
                CrewName = occupants[i].Name,
                Cause = cause,
                WasActive = wasActive
            });
    }

    /// <summary>
    /// Announces and removes every crew member aboard, then rebuilds the vessel's physics. True
    /// when anyone was aboard.
    /// </summary>
    public static bool KillAll(WorldState world, Vessel vessel, string cause, bool wasActive) {
        var aboard = vessel.State.CrewByPart;
        // With no crew entries there is nothing to announce, and physics is not rebuilt.
        if (aboard.Count == 0) return false;
        foreach (var (_, occupants) in aboard) Announce(world, vessel.Id, occupants, cause, wasActive);
        // Seats are cleared only after every list is announced, because the loop reads them.
        foreach (var part in aboard.Keys.ToList()) aboard[part] = [];
        // Physics is rebuilt after the seats are emptied.
        vessel.RebuildPhysics();
        return true;
    }
}
