using System.Collections.Generic;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// What one staging event released from open cargo bays: each enclosed part with the bay that
/// held it, captured before the split so the freed pieces can afterwards be reported as
/// (payload, carrier).
/// </summary>
internal sealed class CargoReleaseSnapshot
{
    private readonly bool _wasActive;
    private readonly List<(string Probe, string Fairing, bool Crewless)> _content = [];

    private CargoReleaseSnapshot(bool wasActive) => _wasActive = wasActive;

    internal static CargoReleaseSnapshot Capture(WorldState world, Vessel vessel)
    {
        var state = vessel.State;
        var blueprint = vessel.Blueprint;
        // Null when no bay has any opening fraction and none is open. Callers must treat null as
        // "nothing released".
        if (blueprint is null || state.CargoBayFraction.Count == 0 && state.CargoBayOpenIds.Count == 0)
            return null;
        CargoReleaseSnapshot moved = null;
        // The enclosing fairing of each part selects the bays that hold content.
        var owners = PosedEnclosure.EnclosingFairingIds(blueprint, state);
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            if (!owners.TryGetValue(part.InstanceId, out var fairingId))
                continue;
            var bay = blueprint.ByInstanceId(fairingId);
            if (bay is not { FairingIsCargoBay: true })
                continue;
            // Open OR still opening — a carrier split before the walls finish moving
            // must still be answerable.
            if (!CargoBayResolver.IsWallOpenOrOpening(state, fairingId))
                continue;
            var def = PartCatalog.Resolve(part);
            // Created only on the first enclosed part found in an open or opening cargo bay, so a
            // staging that frees nothing returns null. The active flag is read here, before the
            // split changes which vessel is active.
            moved ??= new(world.ActiveVesselId == vessel.Id);
            moved._content.Add((part.InstanceId, fairingId,
                Crewless: def?.Command is not null && def.CrewCapacity == 0));
        }
        return moved;
    }

    /// <summary>Reports the release in both directions between the two vessels of a split.</summary>
    internal void ReportPair(WorldState world, Vessel first, Vessel second)
    {
        // Which side got the payload is unknown, so both directions are tried. Report emits only
        // where the payload side holds the part and the carrier side holds its bay.
        Report(world, first, second);
        Report(world, second, first);
    }

    private void Report(WorldState world, Vessel payload, Vessel carrier)
    {
        // Crewless command parts win over the rest: the first pass only considers them.
        for (var pass = 0; pass < 2; pass++)
            foreach (var (probe, fairing, crewless) in _content)
                if (crewless == (pass == 0)
                    && payload.Blueprint?.ByInstanceId(probe) is not null
                    && carrier.Blueprint?.ByInstanceId(fairing) is not null)
                {
                    world.SimEvents.Add(new CargoReleasedEvent
                    {
                        OriginVesselId = carrier.Id,
                        PayloadVesselId = payload.Id,
                        ProbeInstanceId = probe,
                        FairingInstanceId = fairing,
                        WasActive = _wasActive,
                    });
                    // At most one event per direction. A crewless command part found in the first
                    // pass is preferred over any other enclosed part.
                    return;
                }
    }
}
