using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Spawn-time crew bookkeeping: seat assignment, occupants-to-mass conversion, seat render gating.</summary>
public static class CrewSeats {
    /// <summary>
    /// How many of a part's seats a launch fills - the part's launch default when no count was
    /// chosen, else the chosen count clamped to capacity.
    /// </summary>
    public static int EffectiveLaunchCount(PartDef def, GridPart part) {
        var capacity = def.CrewCapacity;
        // A part without seats launches nobody, whatever count or default it carries.
        if (capacity <= 0) return 0;
        // -1 means no count was chosen. The default is returned as is, without clamping.
        if (part.CrewCount == -1)
            return def.CrewLaunchDefault;
        return Math.Clamp(part.CrewCount, 0, capacity);
    }

    /// <summary>Total crew mass of the given occupants.</summary>
    public static double MassKg(IReadOnlyList<CrewMember>? occupants) => (occupants?.Count ?? 0) * 150.0;

    /// <summary>The occupants seated in one crewed part, or null when the part has no entry.</summary>
    public static IReadOnlyList<CrewMember>? OccupantsOf(VesselState state, string partInstanceId) =>
        state.CrewByPart.TryGetValue(partInstanceId, out var aboard) ? aboard : null;

    public static double TotalMassKg(VesselState state) => TotalCount(state) * 150.0;

    /// <summary>
    /// Occupants aboard the whole vessel.
    /// </summary>
    public static int TotalCount(VesselState state) {
        var total = 0;
        foreach (var (_, occupants) in state.CrewByPart) total += occupants.Count;
        return total;
    }

    /// <summary>
    /// Seeds crew for every crewed part that has no entry yet: "crew-N" ids from
    /// world.NextCrewOrdinal, the seat's stored name or a generated one, and the seat's species.
    /// </summary>
    public static void SeedIfNeeded(Vessel vessel, WorldState world) {
        var bp = vessel.Blueprint;
        if (bp == null) return;
        foreach (var part in bp.Parts) {
            var def = PartCatalog.Resolve(part);
            // Any existing entry, even an empty one, is left alone, so each part is seeded only
            // once.
            if (def?.Crew == null || vessel.State.CrewByPart.ContainsKey(part.InstanceId)) continue;
            var launch = EffectiveLaunchCount(def, part);
            var members = new CrewMember[launch];
            for (var i = 0; i < launch; i++) {
                // Each member consumes one world ordinal, keeping "crew-N" ids distinct across the
                // world.
                var ordinal = world.NextCrewOrdinal++;
                // A valid stored seat name wins over the generated one.
                members[i] = new CrewMember($"crew-{ordinal}", CrewRoster.NameForSeat(part.CrewNames, i) ?? AstronautConstants.NameFor(ordinal),
                    Species: CrewSpecies.SuitPartId(CrewSpecies.ForSeat(part.CrewSpeciesCodes, i)));
            }
            vessel.State.CrewByPart[part.InstanceId] = members;
        }
    }

    /// <summary>
    /// Whether an open-seat part shows its occupant: while its seat holds someone, or, with no crew
    /// state for the part, when the launch count is above zero.
    /// </summary>
    public static bool ShowsSeatedOccupant(VesselState state, PartDef def, GridPart part) {
        var crew = def.Crew;
        if (crew is not { OpenSeat: true }) return false;
        var occupants = OccupantsOf(state, part.InstanceId);
        // An existing entry wins over the blueprint, so a part whose crew left or died shows no
        // occupant.
        var launch = occupants?.Count ?? EffectiveLaunchCount(def, part);
        return launch > 0;
    }

    /// <summary>
    /// The seat's species - its first occupant's when anyone sits there, else the blueprint's.
    /// </summary>
    public static string SeatedSpecies(VesselState state, GridPart part) {
        var occupants = OccupantsOf(state, part.InstanceId);
        return occupants is { Count: > 0 }
            ? CrewSpecies.Normalize(occupants[0].Species)
            : CrewSpecies.ForSeat(part.CrewSpeciesCodes, 0);
    }

    /// <summary>
    /// True only when the blueprint has at least one command part, every command part requires
    /// crew, and no part launches with anyone aboard. Parts the catalog cannot resolve are ignored.
    /// </summary>
    public static bool LaunchesAwaitingCrew(GridBlueprint blueprint) {
        var seen = false;
        foreach (var part in blueprint.Parts) {
            var def = PartCatalog.Resolve(part);
            if (def == null) continue;
            if (def.Command is { } command) {
                if (!command.RequiresCrew) return false;
                seen = true;
            }
            if (EffectiveLaunchCount(def, part) > 0) return false;
        }
        return seen;
    }
}
