/*
 * Tracks the RCS propellant held in ordinary liquid tanks and removes it as thrusters fire. Per
 * blueprint, a cached set of groups is built, one for each liquid fuel network. Each group holds
 * the tanks there that allow RCS drain and the main engines fed from that network. Queries sum the
 * vessel's per-tank fuel over those groups. Draw takes mass first from groups whose engines do not
 * rule them out, then from the rest, and cuts every tank in a set by the same fraction.
 */
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Whole-tank RCS propellant accounting. Thruster groups retain the tanks that can see their feed.</summary>
public static class RcsPropellant
{
    public const double SpecificImpulseSeconds = 780.0;
    /// <summary>
    /// Equals the specific impulse times standard gravity: 780 × 9.80665 = 7649.187.
    /// </summary>
    public const double ExhaustVelocityMetresPerSecond = 7649.187;
    /// <summary>
    /// A tank left with less than this is set to zero, so the checks for fuel above zero do not
    /// count a floating-point residue.
    /// </summary>
    private const double EmptyKg = 1e-6;

    /// <summary>
    /// One liquid fuel network as seen by RCS: EngineIndices point into the fuel topology's Engines
    /// array, and TankIds lists only tanks that allow RCS drain.
    /// </summary>
    internal sealed class Group
    {
        public required string Family { get; init; }
        public required int[] EngineIndices { get; init; }
        public required string[] TankIds { get; init; }
    }

    /// <summary>
    /// Groups are built once per blueprint and reused, so any change to a tank's RCS drain flag is
    /// picked up only when the memo builds again.
    /// </summary>
    private static readonly BlueprintMemo<Group[]> GroupCache = new(BuildGroups);

    public static bool CanFeedRcs(GridPart part, PartDef def) => def.Tank is not null
        && def.Radioisotope is null
        && !SolidPropellant.IsSolidFamily(part, def);

    /// <summary>
    /// Astronauts, vessels with no blueprint and a lone crew-species part carry no tank propellant;
    /// callers then treat RCS as unlimited or as not applicable.
    /// </summary>
    public static bool UsesTankPropellant(Vessel vessel) =>
        vessel.Kind != VesselKind.Astronaut
        && vessel.Blueprint is { } blueprint
        && (blueprint.Parts.Count != 1 || !CrewSpecies.IsSpecies(blueprint.Parts[0].CatalogId));

    /// <summary>
    /// Blueprint-only check, used before any fuel state exists: it reads fill fraction and
    /// taper-adjusted capacity instead of live tank mass. It returns true as soon as one non-crew
    /// thruster has no matching tank, and false when there are no thrusters.
    /// </summary>
    public static bool ThrustersCanNeverFire(GridBlueprint blueprint)
    {
        foreach (var consumer in RcsResources.TopologyOf(blueprint).Consumers.Values)
        {
            if (CrewSpecies.IsSpecies(consumer.Def.Id)) continue;
            bool supplied = false;
            foreach (var tank in blueprint.Parts)
            {
                var def = PartCatalog.Resolve(tank);
                if (def is null || !tank.RcsDrainEnabled || tank.TankFillFraction <= 0
                    || !CanFeedRcs(tank, def) || PropellantFamily.Of(tank, def) != consumer.Family) continue;
                TankTaperResolver.Resolve(blueprint).TryGetValue(tank.InstanceId, out var taper);
                if (TankTaperResolver.EffectiveFuelCapacity(tank, def, taper) <= 0) continue;
                supplied = true;
                break;
            }
            if (!supplied) return true;
        }
        return false;
    }

    /// <summary>
    /// Vessels without tank propellant count as fed. Otherwise it is enough for one thruster family
    /// to have fuel, and a vessel with no thrusters is not fed.
    /// </summary>
    public static bool IsFed(Vessel vessel)
    {
        if (!UsesTankPropellant(vessel)) return true;
        foreach (var consumer in RcsResources.TopologyOf(vessel.Blueprint!).Consumers.Values)
            if (AvailableKg(vessel, consumer.Family) > 0) return true;
        return false;
    }

    /// <summary>Remaining propellant reachable by this vessel's RCS thrusters, in kilograms.</summary>
    public static double AvailableKg(Vessel vessel, string? family = null)
    {
        // Returns 0 here, although IsFed and CanFire treat the same vessel as unlimited.
        if (!UsesTankPropellant(vessel)) return 0;
        var groups = GroupCache.Get(vessel.Blueprint!);
        // Seeding fills TankFuelKg before it is read, so a new vessel does not report zero.
        VesselFuel.EnsureSeeded(vessel);
        double total = 0;
        for (int i = 0; i < groups.Length; i++)
        {
            if (family is null || groups[i].Family == family)
                total += GroupFuelKg(groups[i], vessel.State);
        }
        return total;
    }

    /// <summary>
    /// Removes propellant of the given family, taking first from groups that drain first and
    /// then from the rest; within each of the two sets every tank loses the same fraction.
    /// The return value is the actual mass removed.
    /// </summary>
    public static double Draw(Vessel vessel, double kg, string family = "", bool rebuild = true)
    {
        // The default family "" matches only groups whose Family is the empty string.
        if (kg <= 0 || !UsesTankPropellant(vessel)) return 0;
        var blueprint = vessel.Blueprint!;
        var groups = GroupCache.Get(blueprint);
        if (groups.Length == 0) return 0;

        VesselFuel.EnsureSeeded(vessel);
        var state = vessel.State;
        var topology = VesselFuel.FuelTopologyOf(blueprint);
        double activeAvailable = 0, inactiveAvailable = 0;
        for (int g = 0; g < groups.Length; g++)
        {
            if (groups[g].Family != family) continue;
            double groupKg = GroupFuelKg(groups[g], state);
            if (groupKg <= 0) continue;
            if (DrainsFirst(groups[g], blueprint, state, topology)) activeAvailable += groupKg;
            else inactiveAvailable += groupKg;
        }

        // Example: a request of 10 kg with 6 kg in first-draining groups and 20 kg elsewhere gives
        // activeDraw 6 and inactiveDraw 4. That makes the fractions 1 and 0.2, so each of the
        // other tanks loses 20%.
        double activeDraw = Math.Min(kg, activeAvailable);
        double inactiveDraw = Math.Min(kg - activeDraw, inactiveAvailable);
        if (activeDraw + inactiveDraw <= 0) return 0;
        double activeFraction = activeAvailable > 0 ? activeDraw / activeAvailable : 0;
        double inactiveFraction = inactiveAvailable > 0 ? inactiveDraw / inactiveAvailable : 0;

        for (int g = 0; g < groups.Length; g++)
        {
            if (groups[g].Family != family) continue;
            // DrainsFirst is evaluated again here rather than cached from the first pass, so both
            // passes must sort each group the same way.
            double fraction = DrainsFirst(groups[g], blueprint, state, topology) ? activeFraction : inactiveFraction;
            if (fraction <= 0) continue;
            foreach (var tankId in groups[g].TankIds)
            {
                if (!state.TankFuelKg.TryGetValue(tankId, out double tankKg) || tankKg <= 0) continue;
                double remaining = tankKg * (1 - fraction);
                state.TankFuelKg[tankId] = remaining < EmptyKg ? 0 : remaining;
            }
        }
        // Pass rebuild false to change several families in a row and rebuild physics once.
        if (rebuild) vessel.RebuildPhysics();
        return activeDraw + inactiveDraw;
    }

    /// <summary>
    /// A group with no engines always drains first. Otherwise it drains first only when at least
    /// one enabled engine on its network is not covered; disabled engines are skipped.
    /// </summary>
    private static bool DrainsFirst(Group group, GridBlueprint blueprint, VesselState state,
        VesselFuel.FuelTopology topology)
    {
        if (group.EngineIndices.Length == 0) return true;
        for (int i = 0; i < group.EngineIndices.Length; i++)
        {
            ref readonly var unit = ref topology.Engines[group.EngineIndices[i]];
            if (state.DisabledEngineIds.Contains(unit.Part.InstanceId)) continue;
            if (!VesselFuel.IsEngineCovered(blueprint, state, unit)) return true;
        }
        return false;
    }

    private static double GroupFuelKg(Group group, VesselState state)
    {
        double sum = 0;
        foreach (var tankId in group.TankIds)
            if (state.TankFuelKg.TryGetValue(tankId, out double kg) && kg > 0)
                sum += kg;
        return sum;
    }

    /// <summary>
    /// Solid and sealed networks are skipped, and so are networks with no RCS-feedable tank, so the
    /// group count can be lower than the network count.
    /// </summary>
    private static Group[] BuildGroups(GridBlueprint blueprint)
    {
        var topology = VesselFuel.FuelTopologyOf(blueprint);
        var groups = new List<Group>();
        for (int networkIndex = 0; networkIndex < topology.Networks.Count; networkIndex++)
        {
            var network = topology.Networks[networkIndex];
            if (network.IsSolid || network.IsSealed) continue;
            var tankIds = new List<string>();
            foreach (var tankId in network.TankIds)
            {
                var tank = blueprint.ByInstanceId(tankId);
                var def = tank is null ? null : PartCatalog.Resolve(tank);
                if (tank is not null && def is not null && tank.RcsDrainEnabled && CanFeedRcs(tank, def))
                    tankIds.Add(tankId);
            }
            if (tankIds.Count == 0) continue;

            var engines = new List<int>();
            for (int i = 0; i < topology.Engines.Length; i++)
                if (topology.Engines[i].NetworkIndex == networkIndex && topology.Engines[i].Def.BurnsPropellant)
                    engines.Add(i);
            groups.Add(new Group
            {
                Family = network.Family,
                EngineIndices = [.. engines],
                TankIds = [.. tankIds]
            });
        }
        return [.. groups];
    }
}
