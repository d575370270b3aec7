using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Command compartments the player may switch off. A switchable command compartment can be
/// locally dark without ending the vessel's control chain; fixed crewless command cannot be
/// switched, and a crewed vessel's own chain is never gated here.
/// </summary>
public static class CommandSwitch
{
    /// <summary>
    /// A crewless command compartment without crew capacity, which the player may put offline.
    /// </summary>
    public static bool IsSwitchable(PartDef def) =>
        def.Command is { RequiresCrew: false }
        && def.Crew is not { Capacity: > 0 }
        && !CrewSpecies.IsSpecies(def.Id);

    /// <summary>
    /// A ship with no crew aboard and no fixed crewless command whose switchable command parts
    /// are all switched off. An empty off-set is the common case and returns first.
    /// </summary>
    public static bool IsDark(Vessel vessel)
    {
        var offIds = vessel.State.GeneratorOffIds;
        // Nothing switched off, not a ship, or no blueprint: never dark.
        if (offIds.Count == 0 || vessel.Kind != VesselKind.Player || vessel.Blueprint is not { } blueprint)
            return false;
        var runtime = VesselBlueprintRuntimeInfo.Of(vessel, blueprint);
        var switchable = runtime.SwitchableCommandIds;
        // With no switchable cores, or any fixed crewless command, the vessel can never go dark.
        if (switchable.Count == 0 || runtime.HasFixedCrewlessCommand)
            return false;
        for (var i = 0; i < switchable.Count; i++)
            if (!offIds.Contains(switchable[i]))
                return false;
        // The crew check comes last, after the cheaper off-set test.
        return !VesselKindPolicy.HasCrewAboard(vessel);
    }

    /// <summary>A switchable command core the player has taken offline.</summary>
    public static bool IsOffCore(Vessel vessel, string partInstanceId)
    {
        var blueprint = vessel.Blueprint;
        // The id must be both in the off-set and a switchable command core. Other switched-off
        // parts return false.
        if (blueprint is null || !vessel.State.GeneratorOffIds.Contains(partInstanceId))
            return false;
        var runtime = VesselBlueprintRuntimeInfo.Of(vessel, blueprint);
        var switchable = runtime.SwitchableCommandIds;
        for (var i = 0; i < switchable.Count; i++)
            if (switchable[i] == partInstanceId)
                return true;
        return false;
    }

    /// <summary>
    /// Whether switching this core off would leave the vessel without live command — true exactly
    /// when it is switchable, still on, every other switchable core is off, and no fixed crewless
    /// command or crew exists. False for any fixed command, on a crewed vessel, or while some
    /// other switchable core is still on.
    /// </summary>
    public static bool IsLastLiveCore(Vessel vessel, string partInstanceId)
    {
        if (vessel.Kind != VesselKind.Player || vessel.Blueprint is not { } blueprint)
            return false;
        var offIds = vessel.State.GeneratorOffIds;
        // Already off means switching it back on.
        if (offIds.Contains(partInstanceId))
            return false;
        var runtime = VesselBlueprintRuntimeInfo.Of(vessel, blueprint);
        if (runtime.HasFixedCrewlessCommand || VesselKindPolicy.HasCrewAboard(vessel))
            return false;
        var switchable = runtime.SwitchableCommandIds;
        var isMember = false;
        // Returns false at the first other core still on. isMember is set only when the id is in
        // the switchable list.
        for (var i = 0; i < switchable.Count; i++)
        {
            if (switchable[i] == partInstanceId)
                isMember = true;
            else if (!offIds.Contains(switchable[i]))
                return false;
        }
        // A part that is not a switchable core gives false, even when every other core is off.
        return isMember;
    }

    /// <summary>A crewless vessel comes up off when every switchable command part starts off.</summary>
    public static bool LaunchesDark(GridBlueprint blueprint)
    {
        var runtime = VesselBlueprintRuntimeInfo.Of(blueprint);
        if (runtime.SwitchableCommandIds.Count == 0 || runtime.HasFixedCrewlessCommand)
            return false;
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            var def = PartCatalog.Resolve(part);
            // Parts whose definition does not resolve are ignored.
            if (def is null)
                continue;
            // Any crew seated at launch keeps the vessel lit.
            if (CrewSeats.EffectiveLaunchCount(def, part) > 0)
                return false;
            // GeneratorOff on the blueprint part is the launch setting, not the live off-set.
            if (IsSwitchable(def) && !part.GeneratorOff)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The command electricity the switched-off cores no longer draw, summed from the network's
    /// per-core draws of exactly those in the off-set and returned as a positive magnitude. Zero
    /// when nothing is off.
    /// </summary>
    internal static double OffIdleDrawKw(VesselState state, BatteryNetwork network)
    {
        var offIds = state.GeneratorOffIds;
        if (offIds.Count == 0)
            return 0;
        var ids = network.SwitchableCommandIds;
        var draws = network.SwitchableCommandDrawKw;
        var saved = 0.0;
        // ids and draws are parallel arrays; index i of one matches index i of the other.
        for (var i = 0; i < ids.Length; i++)
            if (offIds.Contains(ids[i]))
                saved += draws[i];
        return saved;
    }
}
