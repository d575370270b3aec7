/*
 * Shares out power and propellant among the RCS thrusters that an allocator has already chosen to
 * fire. A cached topology per blueprint turns each thruster part into a consumer with a
 * fuel-family index and a battery-bus index. Apply first scales every fire by the charge its bus
 * can supply, then turns the scaled forces into propellant mass and draws it. Any shortfall scales
 * the fires again, and batteries are drained in proportion to the power the final intensities use.
 * A per-vessel Workspace holds the scratch arrays between calls.
 */
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Shares electricity within the vessel's independent battery networks and propellant between
/// RCS thrusters, scaling each thruster's force down when either supply runs short.
/// </summary>
public static class RcsResources
{
    /// <summary>
    /// FuelIndex points into Topology.Families and BusIndex into Topology.Buses. PowerKw already
    /// includes the part's override ratio and engine multiplier.
    /// </summary>
    internal sealed record Consumer(PartDef Def, string Family, int FuelIndex, int BusIndex, double PowerKw);

    /// <summary>
    /// Only RCS parts that belong to some battery bus get a Consumer entry. Families, though,
    /// include every RCS part's fuel, in the order first seen.
    /// </summary>
    internal sealed record Topology(Dictionary<string, Consumer> Consumers, string[] Families,
        BatteryNetwork[] Buses);

    private static readonly BlueprintMemo<Topology> Cache = new(Build);
    internal static Topology TopologyOf(GridBlueprint blueprint) => Cache.Get(blueprint);

    // ── Ability queries ─────────────────────────────────────────────────

    /// <summary>Propellant and electrical supply, ignoring the rotational command setting.</summary>
    public static bool CanFire(Vessel vessel, string? partId = null)
    {
        if (!RcsPropellant.UsesTankPropellant(vessel)) return true;
        var topo = TopologyOf(vessel.Blueprint!);
        if (partId is not null)
        {
            // A part with no Consumer entry, such as an RCS part on no bus, reports false.
            return topo.Consumers.TryGetValue(partId, out var consumer) && Supplied(vessel, topo, consumer);
        }
        foreach (var consumer in topo.Consumers.Values)
            if (Supplied(vessel, topo, consumer)) return true;
        return false;
    }

    /// <summary>
    /// A thruster with no electric draw needs only propellant; a powered one also needs charge
    /// above zero on its bus, counting isolated batteries as empty.
    /// </summary>
    private static bool Supplied(Vessel vessel, Topology topology, Consumer consumer) =>
        RcsPropellant.AvailableKg(vessel, consumer.Family) > 0
        && (consumer.PowerKw <= 0 || Charge(topology.Buses[consumer.BusIndex], vessel.State) > 0);

    /// <summary>
    /// True when a powered thruster's bus has no battery capacity at all, so it could never draw
    /// power.
    /// </summary>
    public static bool MissingBatteryAtLaunch(GridBlueprint blueprint)
    {
        var topo = TopologyOf(blueprint);
        foreach (var consumer in topo.Consumers.Values)
            if (consumer.PowerKw > 0 && topo.Buses[consumer.BusIndex].MaxChargeKwh <= 0) return true;
        return false;
    }

    // ── Applying the allocation ─────────────────────────────────────────

    /// <summary>Current electric draw of the powered thrusters on the given bus, in kilowatts.</summary>
    internal static double DisplayDrawKw(Vessel vessel, BatteryNetwork bus)
    {
        if (!vessel.State.RcsEnabled || vessel.Blueprint is null
            || VesselBlueprintRuntimeInfo.Of(vessel.Blueprint).RcsParts.Count == 0) return 0;
        var topo = TopologyOf(vessel.Blueprint);
        double drawKw = 0;
        // Example: a 2 kW thruster with nozzle intensities 0.5 and 1.0 adds 2 × 1.5 = 3 kW. Buses
        // are matched by reference, so the caller must pass an instance from this same topology.
        foreach (var (id, consumer) in topo.Consumers)
            if (consumer.PowerKw > 0 && ReferenceEquals(topo.Buses[consumer.BusIndex], bus)
                && vessel.State.RcsNozzleIntensity.TryGetValue(id, out var nozzles))
                for (int i = 0; i < nozzles.Count; i++) drawKw += consumer.PowerKw * nozzles[i];
        return drawKw;
    }

    private static double Charge(BatteryNetwork bus, VesselState state)
    {
        double sum = 0;
        for (int i = 0; i < bus.BatteryIds.Length; i++)
        {
            var id = bus.BatteryIds[i];
            if (state.IsolatedBatteryIds.Contains(id)) continue;
            // A battery with no state entry yet counts at its seed charge, so new vessels do not
            // read as flat.
            sum += state.BatteryChargeKwh.TryGetValue(id, out var charge) ? charge : bus.BatterySeedCharges[i];
        }
        return sum;
    }

    public static void Apply(WorldState world, Vessel vessel, RcsAllocator.Result result, double dt)
    {
        if (dt <= 0 || world.InfiniteFuelFor(vessel) || !RcsPropellant.UsesTankPropellant(vessel)
            || result.Fires.Count == 0) return;
        var fires = result.Fires;
        var topo = TopologyOf(vessel.Blueprint!);
        var work = vessel.RcsResourceWork;
        // The scratch arrays are sized by the topology, so they are reallocated whenever the
        // cached topology object differs from the one they were built for.
        if (work is null || !ReferenceEquals(work.Topology, topo))
            vessel.RcsResourceWork = work = new Workspace(topo);
        System.Array.Clear(work.FuelDemand);
        System.Array.Clear(work.PowerDemand);

        for (int f = 0; f < fires.Count; f++)
        {
            var fire = fires[f];
            var consumer = topo.Consumers[fire.PartInstanceId];
            // Energy in kWh for this step, for example 2 kW at full intensity for 1.8 s gives 2 ×
            // 1.8 / 3600 = 0.001 kWh.
            work.PowerDemand[consumer.BusIndex] += consumer.PowerKw * fire.Intensity * dt / 3600.0;
        }
        for (int b = 0; b < topo.Buses.Length; b++)
            work.PowerScale[b] = Fraction(Charge(topo.Buses[b], vessel.State), work.PowerDemand[b]);
        for (int f = 0; f < fires.Count; f++)
        {
            var fire = fires[f];
            var consumer = topo.Consumers[fire.PartInstanceId];
            double scale = consumer.PowerKw > 0 ? work.PowerScale[consumer.BusIndex] : 1;
            Scale(fire, scale);
            // Mass flow is force over exhaust velocity, Isp times g0. For example 100 N for 0.1 s
            // at Isp 200 uses 10 / 1961.33 ≈ 0.0051 kg.
            work.FuelDemand[consumer.FuelIndex] += fire.BodyForce.Length * dt / (consumer.Def.Rcs!.Isp * 9.80665);
        }

        bool drained = false;
        for (int f = 0; f < topo.Families.Length; f++)
        {
            double demanded = work.FuelDemand[f];
            // Draw is told not to rebuild physics, so one rebuild at the end covers every family.
            double drawn = RcsPropellant.Draw(vessel, demanded, topo.Families[f], rebuild: false);
            work.FuelScale[f] = Fraction(drawn, demanded);
            drained |= drawn > 0;
        }

        // A propellant shortfall scales the fires further; power demand is recomputed from the final intensities.
        System.Array.Clear(work.PowerDemand);
        for (int f = 0; f < fires.Count; f++)
        {
            var fire = fires[f];
            var consumer = topo.Consumers[fire.PartInstanceId];
            Scale(fire, work.FuelScale[consumer.FuelIndex]);
            // The final intensity is written back into the allocator's result, so later readers
            // such as DisplayDrawKw see the throttled values.
            result.Intensities[fire.PartInstanceId][fire.NozzleIndex] = fire.Intensity;
            work.PowerDemand[consumer.BusIndex] += consumer.PowerKw * fire.Intensity * dt / 3600.0;
        }

        double total = 0;
        for (int b = 0; b < topo.Buses.Length; b++)
        {
            var bus = topo.Buses[b];
            // Every non-isolated battery on the bus loses the same share: 2 kWh demanded from 10
            // kWh leaves a scale of 0.8. Demand at or above the charge empties them.
            double scale = 1 - Fraction(work.PowerDemand[b], Charge(bus, vessel.State));
            for (int i = 0; i < bus.BatteryIds.Length; i++)
            {
                var id = bus.BatteryIds[i];
                double kwh = vessel.State.BatteryChargeKwh.TryGetValue(id, out var charge)
                    ? charge
                    : bus.BatterySeedCharges[i];
                if (!vessel.State.IsolatedBatteryIds.Contains(id)) kwh *= scale;
                // The seed value is written back even for isolated batteries, so after this every
                // battery on a bus has a state entry.
                vessel.State.BatteryChargeKwh[id] = kwh;
                total += kwh;
            }
        }
        // The vessel total includes isolated batteries at their unchanged charge.
        vessel.State.ChargeKwh = total;
        if (drained) vessel.RebuildPhysics();
    }

    /// <summary>
    /// Clamped to 0–1, and a zero or negative demand always counts as fully met.
    /// </summary>
    private static double Fraction(double supply, double demand) =>
        demand > 0 ? Math.Clamp(supply / demand, 0, 1) : 1;

    /// <summary>
    /// Scales force, torque and intensity together in place, so the allocator's fire objects
    /// themselves are changed.
    /// </summary>
    private static void Scale(RcsAllocator.NozzleFire fire, double scale)
    {
        fire.BodyForce *= scale;
        fire.TorqueAboutCom *= scale;
        fire.Intensity *= scale;
    }

    internal sealed class Workspace(Topology topology)
    {
        internal readonly Topology Topology = topology;
        internal readonly double[] FuelDemand = new double[topology.Families.Length];
        internal readonly double[] FuelScale = new double[topology.Families.Length];
        internal readonly double[] PowerDemand = new double[topology.Buses.Length];
        internal readonly double[] PowerScale = new double[topology.Buses.Length];
    }

    private static Topology Build(GridBlueprint blueprint)
    {
        var busSource = BatteryNetworkResolver.Of(blueprint);
        var buses = new BatteryNetwork[busSource.Count];
        for (int i = 0; i < buses.Length; i++) buses[i] = busSource[i];
        var consumers = new Dictionary<string, Consumer>(StringComparer.Ordinal);
        var families = new List<string>();
        for (int p = 0; p < blueprint.Parts.Count; p++)
        {
            var part = blueprint.Parts[p];
            var def = PartCatalog.Resolve(part);
            var rcs = def?.Rcs;
            if (rcs is null) continue;

            string family = PropellantFamily.ForCustomFuel(rcs.CustomFuel);
            int fuelIndex = families.IndexOf(family);
            // Families are numbered in the order first met among the parts, and that index is the
            // slot used in FuelDemand and FuelScale.
            if (fuelIndex < 0) { fuelIndex = families.Count; families.Add(family); }
            for (int b = 0; b < buses.Length; b++)
            {
                // A part on more than one bus is tied to the first bus that lists it.
                if (!buses[b].PartInstanceIds.Contains(part.InstanceId)) continue;
                consumers.Add(part.InstanceId,
                    new Consumer(def!, family, fuelIndex, b,
                        rcs.ElectricDrawKw * TankTaperResolver.OverridePowerRatio(def!, part) * part.EngineMultiplier));
                break;
            }
        }
        return new Topology(consumers, [.. families], buses);
    }
}
