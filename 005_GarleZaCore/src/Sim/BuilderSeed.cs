using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// The pure intent rules for demoting to the Vehicle Assembly Building.
/// They carry no renderer or save-bootstrap policy, so exactly the same crew design, pad permission
/// and drafting decisions hold for a local player and a shared-world guest.
/// </summary>
public static class BuilderSeed
{
    /// <summary>The standing design the builder should find seeded. A craft that is not a bare
    /// crewmember is its own design; a crewmember stepping out of the capsule finds the vessel it
    /// split from, else the largest vessel sharing its launch lineage.</summary>
    public static Vessel? Rocket(WorldState world, Vessel craft)
    {
        // Any non-astronaut craft is its own design, even when its blueprint is empty; Design
        // treats that case as having no design.
        if (craft.Kind != VesselKind.Astronaut)
        {
            return craft;
        }

        // The vessel the astronaut split from wins only if it is itself not an astronaut and still
        // has parts.
        if (craft.SplitSourceId is { } splitSource)
        {
            var causal = world.ById(splitSource);
            if (causal is not null
                && causal.Kind != VesselKind.Astronaut
                && causal.Blueprint is { Parts.Count: > 0 })
            {
                return causal;
            }
        }

        Vessel? best = null;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            var other = world.Vessels[i];
            if (other.Kind == VesselKind.Astronaut
                || other.Blueprint is not { Parts.Count: > 0 })
            {
                continue;
            }

            if (other.HasDistinctLaunchLineage(craft))
            {
                continue;
            }

            // The strict comparison keeps the earliest vessel in world order on a tie. The result
            // is null when no vessel qualifies.
            if (best == null || other.Blueprint.Parts.Count > best.Blueprint!.Parts.Count)
            {
                best = other;
            }
        }

        return best;
    }

    /// <summary>Which design the vehicle builder should open over.</summary>
    public static GridBlueprint Design(
        WorldState world,
        Vessel craft,
        GridBlueprint? launched,
        string? launchVesselId,
        bool networked,
        Func<Vessel, bool> controlledByOther)
    {
        var design = Rocket(world, craft);
        if (design?.Blueprint is not { Parts.Count: > 0 })
        {
            return launched!;
        }

        // This is checked before the launched-null case, so a vessel controlled elsewhere is never
        // opened, even when nothing was launched.
        if (controlledByOther(design))
        {
            return launched!;
        }

        if (launched == null)
        {
            return design.Blueprint;
        }

        // in a watchful world the builder opens over the lineage the crew last flew. If a
        // corrosive history has left perfectly valid, loaded, non-co-located membership on instead
        // one hot-held wreck host, membership is a stronger authority than the sole recorded token.
        // That host is a usable wreck, and the ordinary rebuild path detaches its sampled remainder
        // as salvage rather than letting an invalid identity discard genuine parts.
        // VAB drafting through any inherited co-launch lineage. The open owns the walked continuation's
        // actual order once it rides a host-held mass, so the seed must not refuse or rebind behind
        // the retained reactant's history (PhaseL10 VAB→assembly recall).
        if (!networked)
        {
            // A local world always reopens the launched design once one exists.
            return launched;
        }

        if (launchVesselId != null)
        {
            // A design outside the launch's lineage opens as itself. A design whose only lineage
            // entry is the launch reopens the launched design.
            bool descendsFromDrafting = design.LaunchLineageIds.Contains(launchVesselId);
            if (!descendsFromDrafting)
            {
                return design.Blueprint;
            }

            // Its own Id (or a depot/joint sibling not in this local world) is ordinary direct
            // drafting or a decomposition evidence failure, preserving the launched design.
            if (design.LaunchLineageIds.Count == 1)
            {
                return launched;
            }
        }

        // Otherwise the launched design is kept only if the current design derives from it.
        return BlueprintLineage.CameFrom(design.Blueprint, launched)
            ? launched
            : design.Blueprint;
    }

    /// <summary>One-shot permission from a pad launch to build a replacement there. Ordinary
    /// drafting, another vehicle's fallback, or an established companion lineage never reaches the
    /// pad's write token — its open identityless former remains driftable.</summary>
    public static ColonyPad? RebuildPad(
        WorldState world,
        Vessel craft,
        GridBlueprint? opened,
        GridBlueprint? launched,
        string? launchVesselId,
        ColonyPad? launchPad)
    {
        // Permission requires that the opened design is the very launched instance, not an equal
        // copy.
        if (launchPad == null
            || launchVesselId == null
            || opened == null
            || !ReferenceEquals(opened, launched))
        {
            return null;
        }

        var design = Rocket(world, craft);
        if (design == null
            || (design.Id != launchVesselId
                && !design.LaunchLineageIds.Contains(launchVesselId)))
        {
            return null;
        }

        var refusal = ColonyLaunch.PadRefusal(world, launchPad, null,
            out _, out _);
        // Any refusal other than NoPad still grants the pad.
        return refusal != ColonyLaunchRefusal.NoPad
            ? launchPad
            : null;
    }

    public static GridBlueprint? NewRocketDesign(
        WorldState world,
        Vessel active,
        GridBlueprint? launched,
        DeletedFlight? deletedFlight,
        bool networked,
        Func<Vessel, bool> controlledByOther)
    {
        // A player in the assembly building (launched empty) who steps back out and
        // immediately yanks the flight out of time leaves the lab as the active
        // vessel, so every "craft-else-launch" fallback resolves to the lab stand-in
        // and reads "empty rocket" — a blueprint the player only just drafted and
        // whose flight was deleted. The deleted run is the blueprint this demote
        // asks to preview; only an empty launch falls back to it, so a live flight
        // reopens exactly as before.
        if (launched is { Parts.Count: > 0 })
        {
            // A non-empty launch wins. Only an empty or missing launch falls back to the deleted
            // flight, and then to Design with no launch.
            return launched;
        }

        return deletedFlight != null
            ? deletedFlight.Design
            : Design(world, active, null, null, networked, controlledByOther);
    }

    /// <summary>Wire-symmetric open guard for <see cref="Design"/>: the exact source is sufficient,
    /// while one launch-Id-targeted resolve may soundly reconnect only a different Id still carrying
    /// that launch mark.</summary>
    public static bool CraftProgramFits(
        WorldState world,
        Vessel? craft,
        GridBlueprint? opened,
        GridBlueprint? launched,
        string? launchVesselId,
        Func<Vessel, bool> controlledByOther)
    {
        var design = Rocket(world, craft!);
        if (design?.Blueprint is not { Parts.Count: > 0 })
        {
            return false;
        }

        if (controlledByOther(design))
        {
            return false;
        }

        // Opening the design's own blueprint instance always fits.
        if (ReferenceEquals(opened, design.Blueprint))
        {
            return true;
        }

        // Bind the local identity mark to the local open's exact value before accepting the direct
        // disjoint tier: two failed networked projections can share one null token category.
        if (launchVesselId != null && ReferenceEquals(opened, launched)) {
            // These are the same lineage tiers Design uses, applied only when the opened design is
            // the launched instance.
            bool descendsFromIssuedContext =
                design.LaunchLineageIds.Contains(launchVesselId);
            if (!descendsFromIssuedContext)
            {
                return false;
            }
            if (design.LaunchLineageIds.Count == 1)
            {
                return true;
            }
        }

        // Otherwise an edit or repair of the crew's last flown vehicle may continue it; a wholly
        // disjoint draft built while they walked may not be overwritten by a demote or another arm.
        return BlueprintLineage.CameFrom(design.Blueprint, opened);
    }

    /// <summary>Whether landing a deliberate launch may replace an existing recorded design.
    /// Identify the authorized target by its pre-arm membership: the crew's own vessel or the playset
    /// it inherited as launch lineage. Only then may a missing or legacy active UUID test a retained
    /// terminal child, such as a solo crew started after data that predate branch tokens. Accepting
    /// the child through that fallback also adopts the launched branch id; otherwise a later
    /// mark-credited restart would intentionally draft against the old token and leave this rocket's
    /// next launch replacing nothing.</summary>
    public static bool RebuildReplaces(
        Vessel craft,
        GridBlueprint? opened,
        string? launchVesselId)
    {
        // Crew and soldier vessels never replace a recorded design.
        if (craft.Kind is VesselKind.Astronaut)
        {
            return false;
        }

        // A portable vehicle's drafted lineage spans: after assembly merges in
        // extra vessels the crew *drives* (each arriving pod re-stamps its own
        // back-pointer), a membership check against the whole set resolves in
        // days rather than the pad's scene-launch window — ordinary
        // post-assembly lineage, one import-path refusal of a cycling crew
        // assigned a former crew's vessel.
        if (craft.LaunchLineageIds.Count != 1)
        {
            return false;
        }

        // With a launch id, identity or lineage membership decides; the blueprint lineage test is
        // used only without one.
        if (launchVesselId is { } authorised)
        {
            return craft.Id == authorised
                   || craft.LaunchLineageIds.Contains(authorised);
        }

        var design = craft.Blueprint;
        return design != null
               && BlueprintLineage.CameFrom(design, opened);
    }
}
