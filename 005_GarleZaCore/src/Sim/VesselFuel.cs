using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class VesselFuel
{
    /// Cap on the share of the live mass the fuel-based Stage delta-v estimate may burn.
    private const double MaxBurnableMassShare = 0.999;

    /// Maximum cells sampled along an engine's thrust face when testing whether it is blocked.
    private const int MaxExhaustSamples = 4096;

    // Slack for bounds tests, and the level below which a drained tank counts as empty.
    private const double BoundsMargin = 1e-6;

    // ── Derived memoization ────────────────────────────────────────────
    // Networks, coverage and tank capacities are fixed for the life of a
    // blueprint, so each derivation is memoized behind a per-blueprint table.
    private static readonly BlueprintMemo<(IReadOnlySet<string> Shown, IReadOnlySet<string> StaticallyCovered)>
        CoveredEngineCache = new(ComputeCoveredEngineIds);

    private static readonly BlueprintMemo<FuelTopology> FuelTopologyCache = new(BuildFuelTopology);

    /// Capacity of every propellant tank in the blueprint (material tanks excluded).
    private static readonly BlueprintMemo<(string Id, double Kg)[]> PropellantTankCapacities = new(
        static blueprint =>
    {
        var tapers = TankTaperResolver.Resolve(blueprint);
        var material = MaterialTankIds.Get(blueprint);
        var capacities = new List<(string Id, double Kg)>();
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def?.Tank == null || material.Contains(part.InstanceId)) continue;
            tapers.TryGetValue(part.InstanceId, out var taper);
            capacities.Add((part.InstanceId,
                TankTaperResolver.EffectiveFuelCapacity(part, def, taper)));
        }
        return capacities.ToArray();
    });

    /// Tanks holding a material resource rather than propellant.
    private static readonly BlueprintMemo<HashSet<string>> MaterialTankIds = new(
        static blueprint =>
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def?.Tank == null) continue;
            var kind = ResourceKinds.OfTank(part, def);
            if (kind is ResourceKind resource && ResourceKinds.IsMaterial(resource))
                ids.Add(part.InstanceId);
        }
        return ids;
    });

    // ── State seeding ──────────────────────────────────────────────────
    /// <summary>
    /// Seeds any fuel tank in <paramref name="vessel"/>'s blueprint that isn't already tracked
    /// in <see cref="VesselState.TankFuelKg"/>, to that part's
    /// <see cref="GridPart.TankFillFraction"/> of capacity. Entries already present are left
    /// untouched, so parts added later get filled without disturbing existing tank state, and
    /// removed parts leave their entries harmlessly behind.
    /// </summary>
    /// <remarks>
    /// The <see cref="Vessel.FuelSeededBlueprint"/> short-circuit makes repeated calls O(1):
    /// the parts list is only walked on the first call against a given blueprint instance.
    /// </remarks>
    public static void EnsureSeeded(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return;
        // The check is on the reference, not on contents. Replacing the blueprint instance
        // reseeds, while repeated calls on the same instance return at once. The marker is set
        // before the walk.
        if (ReferenceEquals(vessel.FuelSeededBlueprint, blueprint)) return;
        vessel.FuelSeededBlueprint = blueprint;
        var state = vessel.State;
        var tapers = TankTaperResolver.Resolve(blueprint);
        var parts = blueprint.Parts;
        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var def = PartCatalog.Resolve(part);
            if (def?.Tank == null) continue;
            if (!state.TankFuelKg.ContainsKey(part.InstanceId))
            {
                tapers.TryGetValue(part.InstanceId, out var taper);
                // Example: a tank with 800 kg capacity and a TankFillFraction of 0.25 is seeded at
                // 200 kg. Tanks that are already tracked keep their level.
                state.TankFuelKg[part.InstanceId] =
                    TankTaperResolver.EffectiveFuelCapacity(part, def, taper)
                    * part.TankFillFraction;
            }
        }
    }

    /// <summary>
    /// Fills every propellant tank of the blueprint to its current capacity, overwriting the
    /// level whatever <see cref="GridPart.TankFillFraction"/> the blueprint saved. Material
    /// tanks are left as they are.
    /// </summary>
    public static void TopOffAllTanks(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return;
        var state = vessel.State;
        var levelUnchanged = state.TankFuelKg;
        foreach (var (id, capacityKg) in PropellantTankCapacities.Get(blueprint))
            if (!levelUnchanged.TryGetValue(id, out var currentKg) || currentKg != capacityKg)
                state.TankFuelKg[id] = capacityKg;
    }

    /// <summary>
    /// True when <paramref name="partId"/> is a tank holding a material resource rather than
    /// propellant. Such a tank counts as mass (<see cref="LiveMass"/>) but every propellant
    /// query must exclude it.
    /// </summary>
    public static bool IsMaterialTank(Vessel vessel, string partId)
    {
        var blueprint = vessel.Blueprint;
        return blueprint != null && MaterialTankIds.Get(blueprint).Contains(partId);
    }

    /// <summary>
    /// The propellant mass currently held on <paramref name="vessel"/> — the live
    /// <see cref="VesselState.TankFuelKg"/> levels with material tanks excluded.
    /// </summary>
    public static double PropellantKg(Vessel vessel)
    {
        EnsureSeeded(vessel);
        var material = vessel.Blueprint is { } blueprint
            ? MaterialTankIds.Get(blueprint)
            : null;
        double total = 0.0;
        foreach (var kv in vessel.State.TankFuelKg)
            if (material is not { Count: > 0 } || !material.Contains(kv.Key)) total += kv.Value;
        return total;
    }

    /// <summary>
    /// Capacity of <paramref name="vessel"/>'s propellant tanks only — the denominator for
    /// propellant percentages. Material tanks are excluded the same way
    /// <see cref="PropellantKg"/> excludes their contents.
    /// </summary>
    public static double PropellantCapacityKg(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return 0.0;
        var material = MaterialTankIds.Get(blueprint);
        // With no material tanks, every tank is a propellant tank, so the total capacity is the
        // same figure.
        if (material.Count == 0) return TotalFuelCapacityKg(vessel);
        var tapers = TankTaperResolver.Resolve(blueprint);
        double total = 0.0;
        foreach (var part in blueprint.Parts)
        {
            if (material.Contains(part.InstanceId)) continue;
            var def = PartCatalog.Resolve(part);
            if (def?.Tank == null) continue;
            tapers.TryGetValue(part.InstanceId, out var taper);
            total += TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
        }
        return total;
    }

    /// <summary>
    /// Every tank's level, material included. See <see cref="PropellantKg"/> for propellant only.
    /// </summary>
    public static double TotalFuelKg(Vessel vessel)
    {
        EnsureSeeded(vessel);
        double total = 0.0;
        foreach (var kv in vessel.State.TankFuelKg) total += kv.Value;
        return total;
    }

    /// <summary>
    /// Fuel already committed to tanks: every tracked positive level, plus the seeded fill of
    /// blueprint tanks not yet tracked. Positive infinity when any tracked level is not finite.
    /// </summary>
    public static double BookedFuelKg(Vessel vessel)
    {
        double total = 0.0;
        foreach (var (_, level) in vessel.State.TankFuelKg)
        {
            // Returns at the first non-finite level, before any blueprint work. Negative levels
            // add nothing.
            if (!double.IsFinite(level)) return double.PositiveInfinity;
            if (level > 0) total += level;
        }
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return total;
        // Taper resolution is deferred until a blueprint tank turns out to be untracked.
        Dictionary<string, TankTaper>? tapers = null;
        foreach (var part in blueprint.Parts)
        {
            if (vessel.State.TankFuelKg.ContainsKey(part.InstanceId)) continue;
            var def = PartCatalog.Resolve(part);
            if (def?.Tank == null) continue;
            tapers ??= TankTaperResolver.Resolve(blueprint);
            tapers.TryGetValue(part.InstanceId, out var taper);
            total += TankTaperResolver.EffectiveFuelCapacity(part, def, taper)
                   * part.TankFillFraction;
        }
        return total;
    }

    /// <summary>
    /// Capacity of every fuel tank on <paramref name="vessel"/>, computed by walking the
    /// blueprint.
    /// </summary>
    public static double TotalFuelCapacityKg(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return 0.0;
        var tapers = TankTaperResolver.Resolve(blueprint);
        double total = 0.0;
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def?.Tank == null) continue;
            tapers.TryGetValue(part.InstanceId, out var taper);
            total += TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
        }
        return total;
    }

    /// <summary>
    /// Wet mass = dry hull + crew payload + live amount of fuel across all tanks.
    /// </summary>
    public static double LiveMass(Vessel vessel)
    {
        // Falls back to 5000 kg of dry mass and no crew while physics has not been built.
        double dry = vessel.Physics?.DryMass ?? 5000.0;
        double crew = vessel.Physics?.CrewMass ?? 0.0;
        return dry + crew + TotalFuelKg(vessel);
    }

    /// <summary>
    /// Remaining delta-v for the Stage readout, by the rocket equation: the effective exhaust
    /// velocity (summed full-throttle thrust over summed mass flow) times
    /// ln(wet / (wet − stage fuel)). Zero when nothing can thrust or no propellant is left.
    /// </summary>
    public static double StageDeltaV(Vessel vessel)
    {
        FullThrottleBurn(vessel, 0.0, out double thrust, out double flow);
        if (thrust <= 0.0 || flow <= 0.0) return 0.0;
        double wet = LiveMass(vessel);
        // The cap keeps wet − fuel at 0.1% or more of the wet mass, so the logarithm stays finite.
        // It can reach at most ln(1000) ≈ 6.91.
        double fuel = Math.Min(StageFuelKg(vessel), wet * MaxBurnableMassShare);
        if (fuel <= 0.0) return 0.0;
        // The effective exhaust velocity is thrust / flow. Example: 200000 N / 80 kg/s = 2500 m/s.
        // With a wet mass of 10000 kg and 6000 kg of stage fuel, this gives 2500 × ln(10000 /
        // 4000) ≈ 2291 m/s.
        return (thrust / flow) * Math.Log(wet / (wet - fuel));
    }

    /// <summary>
    /// Total fuel kg the vessel can still spend: the level of every fuel network fed by at
    /// least one live, uncovered, propellant-burning engine, each network counted once.
    /// Networks no such engine draws from contribute nothing.
    /// </summary>
    public static double StageFuelKg(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return 0.0;
        EnsureSeeded(vessel);
        var topology = FuelTopologyOf(blueprint);
        var state = vessel.State;
        double total = 0.0;
        for (int n = 0; n < topology.Networks.Count; n++)
        {
            for (int i = 0; i < topology.Engines.Length; i++)
            {
                ref var engine = ref topology.Engines[i];
                // A pooled engine counts every member network of its pool as its own.
                if (!Feeds(topology, in engine, n)) continue;
                if (!engine.Def.BurnsPropellant
                    || state.DisabledEngineIds.Contains(engine.Part.InstanceId)
                    || IsEngineCovered(blueprint, state, in engine)) continue;
                total += FuelInNetwork(topology.Networks[n], state);
                // Stops after the first qualifying engine, so a network is added once however many
                // engines draw from it.
                break;
            }
        }
        return total;
    }

    /// <summary>
    /// True when <paramref name="engine"/> draws from network <paramref name="network"/> —
    /// directly for an unpooled engine, or as one of its pool's member networks.
    /// </summary>
    private static bool Feeds(FuelTopology topology, in EngineUnit engine, int network)
    {
        if (engine.PoolGroup < 0) return engine.NetworkIndex == network;
        foreach (var member in topology.PoolGroups[engine.PoolGroup])
            if (member == network) return true;
        return false;
    }

    /// <summary>
    /// How many live, uncovered, propellant-burning engines have an empty fuel supply while the
    /// vessel is firing. A supply with no capacity at all doesn't count as dry.
    /// </summary>
    public static int DryEngineCount(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        // Returns 0 unless something is firing. A spent latching motor still counts, because its
        // latch may already have been dropped once its network emptied.
        if (blueprint == null
            || (!vessel.State.EngineOn
                && vessel.State.LitSolidIds.Count == 0
                && !HasSpentSolid(vessel))) return 0;
        EnsureSeeded(vessel);
        var topology = FuelTopologyOf(blueprint);
        var state = vessel.State;
        int dry = 0;
        for (int i = 0; i < topology.Engines.Length; i++)
        {
            ref var engine = ref topology.Engines[i];
            if (!engine.Def.BurnsPropellant
                || state.DisabledEngineIds.Contains(engine.Part.InstanceId)) continue;
            if (IsEngineCovered(blueprint, state, in engine)) continue;
            // A pool with no capacity across its member networks is no fuel supply at all,
            // so the engine is exempt.
            if (engine.PoolGroup >= 0)
            {
                var members = topology.PoolGroups[engine.PoolGroup];
                double capacity = 0.0;
                for (int m = 0; m < members.Length; m++)
                    capacity += topology.Networks[members[m]].MaxFuelMass;
                // A pool with no capacity across its members is not a fuel supply, so its engines
                // are never reported dry.
                if (capacity > 0.0 && EngineFuelKg(topology, in engine, state) <= 0.0) dry++;
            }
            else if (engine.NetworkIndex >= 0
                 && topology.Networks[engine.NetworkIndex].MaxFuelMass > 0.0
                 && FuelInNetwork(topology.Networks[engine.NetworkIndex], state) <= 0.0)
            {
                dry++;
            }
        }
        return dry;
    }

    /// <summary>
    /// Fuel the live engines need at <paramref name="throttle"/>, in kg/s — the sum of each
    /// engine's full-throttle flow × its part's engine multiplier × its level.
    /// </summary>
    public static double FuelDemandKgPerSec(Vessel vessel, double throttle)
    {
        return FuelDemandKgPerSec(vessel, throttle, 1.0);
    }

    /// <summary>
    /// Overload scaling every engine's demand by <paramref name="fuelUseMultiplier"/>.
    /// </summary>
    public static double FuelDemandKgPerSec(
        Vessel vessel, double throttle, double fuelUseMultiplier)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return 0.0;
        double total = 0.0;
        var thrusts = VesselBlueprintRuntimeInfo.Of(blueprint).PropulsionParts;
        for (int i = 0; i < thrusts.Count; i++)
        {
            var t = thrusts[i];
            var part = t.Part;
            if (vessel.State.DisabledEngineIds.Contains(part.InstanceId)) continue;
            if (IsEngineCovered(blueprint, vessel.State, part.InstanceId)) continue;
            // Propellant-producing engines add nothing to demand.
            if (t.Def.MakesPropellant) continue;
            bool lit = IsLit(vessel.State, part.InstanceId, t.Def);
            // An unlit engine only matters while the throttle is live; a lit solid keeps
            // consuming regardless.
            if (!lit && throttle <= 0.0) continue;
            double level = throttle;
            var spec = t.Def.Engine;
            // A solid motor runs at its curve level whatever the throttle. Any other lit engine
            // runs at 1.
            if (spec is { IsSolidMotor: true }) level = SolidThrustLevel(vessel, part.InstanceId);
            else if (lit) level = 1.0;
            total += t.Def.EffectiveMassFlow()
                   * part.EngineMultiplier
                   * SolidGrain.ScaleFor(blueprint, part.InstanceId)
                   * level * fuelUseMultiplier;
        }
        return total;
    }

    /// <summary>
    /// Drain <paramref name="kg"/> of propellant from <paramref name="vessel"/>'s tanks. Drain is
    /// spread across all propellant tanks proportionally so a partly-full tank still empties
    /// fairly. Returns total kg actually drained (capped at what's available).
    /// </summary>
    public static double Drain(Vessel vessel, double kg)
    {
        if (kg <= 0.0) return 0.0;
        EnsureSeeded(vessel);
        var state = vessel.State;
        double propellant = PropellantKg(vessel);
        if (propellant <= 0.0) return 0.0;
        double drained = Math.Min(kg, propellant);
        // The drain is a single fraction applied across all propellant tanks. Example: 20 kg taken
        // from 80 kg of propellant leaves every propellant tank at 75% of its level. Material
        // tanks keep their level.
        double scale = drained / propellant;
        // Enumerate over a snapshot of the keys (not the live dict) so the
        // per-tank write can't invalidate the iteration.
        var keys = new List<string>(state.TankFuelKg.Keys);
        foreach (var key in keys)
        {
            if (IsMaterialTank(vessel, key)) continue;
            state.TankFuelKg[key] *= (1.0 - scale);
            // The residue snap below 1e-6 works the same way as in DrainNetwork.
            if (state.TankFuelKg[key] < 1e-6) state.TankFuelKg[key] = 0.0;
        }
        vessel.RebuildPhysics();
        return drained;
    }

    /// <summary>
    /// Plans one tick's fuel burn across the vessel's fuel networks: per-engine supplied
    /// fractions and per-network drain, without touching tank state.
    /// </summary>
    public static FuelBurnPlan PlanFuelBurn(Vessel vessel, double throttle, double deltaTime)
    {
        return PlanFuelBurn(vessel, throttle, deltaTime, 1.0);
    }

    public static FuelBurnPlan PlanFuelBurn(
        Vessel vessel, double throttle, double deltaTime, double fuelUseMultiplier)
    {
        // A non-positive Δt, or zero throttle with nothing latched, returns an empty plan. Every
        // fraction in that plan reads as 0.
        if (vessel.Blueprint == null || deltaTime <= 0.0) return new FuelBurnPlan();
        var state = vessel.State;
        // A lit solid motor keeps burning without the throttle, so the zero-throttle
        // early-out only applies when nothing is latched.
        if (throttle <= 0.0 && state.LitSolidIds.Count == 0) return new FuelBurnPlan();

        var scratch = ComputeFuelBurn(vessel, throttle, deltaTime, fuelUseMultiplier);
        return BuildFuelBurnPlan(scratch);
    }

    /// <summary>
    /// Balance-aware overload: each engine's draw is scaled by its vehicle-balance
    /// propellant-use multiplier.
    /// </summary>
    public static FuelBurnPlan PlanFuelBurn(
        Vessel vessel,
        double throttle,
        double deltaTime,
        VehicleBalance balance,
        SolarSystemScale scale)
    {
        if (vessel.Blueprint == null || deltaTime <= 0.0) return new FuelBurnPlan();
        var state = vessel.State;
        if (throttle <= 0.0 && state.LitSolidIds.Count == 0) return new FuelBurnPlan();

        return BuildFuelBurnPlan(ComputeFuelBurn(vessel, throttle, deltaTime, balance, scale));
    }

    private static FuelBurnPlan BuildFuelBurnPlan(FuelBurnScratch scratch)
    {
        var plan = new FuelBurnPlan
        {
            HasEligibleChemicalEngine = scratch.HasEligibleChemicalEngine,
            HasDryChemicalEngine = scratch.HasDryChemicalEngine,
            TotalDemandKg = scratch.TotalDemandKg,
            TotalDrainKg = scratch.TotalDrainKg,
        };
        for (int i = 0; i < scratch.Topology.Engines.Length; i++)
        {
            // Engines with no demand are left out of the plan, and FractionForEngine reports 0 for
            // them.
            if (scratch.EngineDemandKg[i] <= 0.0) continue;
            plan.EngineFractions[scratch.Topology.Engines[i].Part.InstanceId] =
                scratch.EngineFractions[i];
        }
        for (int n = 0; n < scratch.Topology.Networks.Count; n++)
        {
            // A network can have drain with no direct demand when only pooled engines drew from
            // it, so both values are checked.
            if (scratch.NetworkDemandKg[n] <= 0.0 && scratch.NetworkDrainKg[n] <= 0.0) continue;
            plan.NetworkDrainKg[scratch.Topology.Networks[n]] = scratch.NetworkDrainKg[n];
        }
        return plan;
    }

    internal static FuelBurnScratch ComputeFuelBurn(
        Vessel vessel, double throttle, double deltaTime, double fuelUseMultiplier)
        => ComputeFuelBurn(
            vessel, throttle, deltaTime, fuelUseMultiplier, VehicleBalance.Standard,
            SolarSystemScale.Full, applyVehicleBalance: false, AmbientAir.Reference(0.0));

    internal static FuelBurnScratch ComputeFuelBurn(
        Vessel vessel,
        double throttle,
        double deltaTime,
        VehicleBalance balance,
        SolarSystemScale scale)
        => ComputeFuelBurn(vessel, throttle, deltaTime, balance, scale, AmbientAir.Reference(0.0));

    internal static FuelBurnScratch ComputeFuelBurn(
        Vessel vessel,
        double throttle,
        double deltaTime,
        VehicleBalance balance,
        SolarSystemScale scale,
        AmbientAir air)
        => ComputeFuelBurn(
            vessel, throttle, deltaTime, 1.0, balance, scale, applyVehicleBalance: true, air);

    /// <summary>
    /// Mass flow the engines would pull right now at the master throttle, with the
    /// vehicle-balance multiplier applied, in kg/s.
    /// </summary>
    internal static double MassFlowKgPerSecond(
        Vessel vessel,
        VehicleBalance balance,
        SolarSystemScale scale,
        AmbientAir air)
    {
        if (vessel.Blueprint == null) return 0.0;
        return ComputeFuelBurn(
            vessel, MasterThrottle(vessel.State), 1.0, balance, scale, air).TotalDemandKg;
    }

    private static double FullThrottleFlow(PartDef def, GridPart part, double grainScale, AmbientAir air)
    {
        return def.EffectiveMassFlow()
             * def.AtmosphericFlowScale(air)
             * part.EngineMultiplier
             * TankTaperResolver.OverrideAreaRatio(def, part)
             * grainScale;
    }

    /// <summary>
    /// Sums every eligible engine's demand for this tick onto its network (or its pool), then
    /// caps each network and pool at the fuel it holds and records the supplied fractions.
    /// </summary>
    private static FuelBurnScratch ComputeFuelBurn(
        Vessel vessel,
        double throttle,
        double deltaTime,
        double fuelUseMultiplier,
        VehicleBalance balance,
        SolarSystemScale scale,
        bool applyVehicleBalance,
        AmbientAir air)
    {
        var blueprint = vessel.Blueprint ?? throw new InvalidOperationException(
            "A grid fuel burn requires a blueprint.");
        EnsureSeeded(vessel);
        var topology = FuelTopologyOf(blueprint);
        // The scratch lives across ticks on the vessel: reused while the topology is,
        // reset in place.
        var scratch = vessel.FuelBurnWork;
        // The scratch's arrays are sized to one topology, and the topology is memoized per
        // blueprint. A new blueprint therefore brings a new topology and a fresh scratch, while
        // the same blueprint keeps reusing the old one.
        if (scratch == null || !ReferenceEquals(scratch.Topology, topology))
        {
            scratch = new FuelBurnScratch(topology);
            vessel.FuelBurnWork = scratch;
        }
        scratch.Reset();
        var state = vessel.State;
        // Reset has already run, so the early return hands back an all-zero scratch with no demand
        // and no drain.
        if (deltaTime <= 0.0 || (throttle <= 0.0 && state.LitSolidIds.Count == 0))
            return scratch;
        scratch.Throttle = throttle;
        scratch.DeltaTime = deltaTime;

        // The available fuel is snapshotted once per network before any demand is added. All later
        // caps read this snapshot, not the live tank state.
        for (int n = 0; n < topology.Networks.Count; n++)
            scratch.NetworkAvailableKg[n] = FuelInNetwork(topology.Networks[n], state);

        for (int i = 0; i < topology.Engines.Length; i++)
        {
            ref var engine = ref topology.Engines[i];
            var part = engine.Part;
            var def = engine.Def;
            if (!def.BurnsPropellant) continue;
            if (IsEngineCovered(blueprint, state, in engine)) continue;
            if (state.DisabledEngineIds.Contains(part.InstanceId)) continue;
            // An electric engine without power isn't fed fuel this tick.
            if (def.IsElectricEngine && state.ElectricallyStarvedEngineIds.Contains(part.InstanceId)) continue;
            // Only a live throttle can start a burn. With the throttle at 0, unlit engines are
            // skipped, while lit solids keep burning.
            bool lit = IsLit(state, part.InstanceId, def);
            // Only a live throttle can start a new burn; with the throttle at 0 the unlit
            // engines are skipped but lit solids keep burning.
            if (!lit && throttle <= 0.0) continue;
            // An engine that reaches this point counts as eligible, even if the check below then
            // finds it dry.
            scratch.HasEligibleChemicalEngine = true;
            bool shares = engine.PoolGroup >= 0;
            double available = shares ? 0.0
                             : engine.NetworkIndex < 0
                             ? 0
                             : scratch.NetworkAvailableKg[engine.NetworkIndex];
            // An engine draws from its own network, or from its whole pool when it has one —
            // an empty supply leaves it nothing.
            if ((shares ? EngineFuelKg(topology, in engine, state) : available) <= 0.0)
            {
                scratch.HasDryChemicalEngine = true;
                continue;
            }

            // A solid's level is read from its curve at the network level at the start of the
            // tick, before this tick's drain is applied.
            double level = def.Engine is { IsSolidMotor: true }
                ? SolidLevel(engine.SolidCurve, topology.Networks[engine.NetworkIndex], scratch.NetworkAvailableKg[engine.NetworkIndex])
                : lit ? 1.0 : def.Engine.CommandedLevel(throttle);
            scratch.EngineLevels[i] = level;
            // The demand for this tick is full-throttle flow × level × Δt × the multiplier. The
            // multiplier is the balance multiplier when vehicle balance applies, otherwise the
            // caller's fuelUseMultiplier.
            double demandKg = FullThrottleFlow(def, part, engine.GrainScale, air) * level
                            * deltaTime
                            * (applyVehicleBalance
                                ? VehicleBalanceRules.PropellantUseMultiplier(def, balance, scale)
                                : fuelUseMultiplier);
            if (demandKg <= 0.0) continue;

            scratch.EngineDemandKg[i] = demandKg;
            scratch.TotalDemandKg += demandKg;
            if (shares)
                scratch.PoolDemandKg[engine.PoolGroup] += demandKg;
            else
                scratch.NetworkDemandKg[engine.NetworkIndex] += demandKg;
        }

        for (int n = 0; n < topology.Networks.Count; n++)
        {
            double demandKg = scratch.NetworkDemandKg[n];
            if (demandKg <= 0.0) continue;

            // Caps each network's drain at the fuel it holds. Example: 10 kg demanded from 4 kg
            // available gives a drain of 4 kg and a fraction of 0.4. Every unpooled engine on that
            // network is then supplied 40% of its demand.
            double drainedKg = Math.Min(demandKg, scratch.NetworkAvailableKg[n]);
            double fraction = drainedKg / demandKg;
            scratch.NetworkDrainKg[n] = drainedKg;
            scratch.NetworkFractions[n] = fraction;
            scratch.TotalDrainKg += drainedKg;
            if (fraction < 1.0) scratch.HasDryChemicalEngine = true;
        }

        // Pooled engines draw their demand from the group as one tank: basis = the
        // group's fuel left after this tick's direct network drains, drain taken back out
        // of each member in proportion to what it still holds.
        for (int g = 0; g < topology.PoolGroups.Length; g++)
        {
            double demandKg = scratch.PoolDemandKg[g];
            if (demandKg <= 0.0) continue;
            var members = topology.PoolGroups[g];
            double basisKg = 0.0;
            for (int m = 0; m < members.Length; m++)
            {
                int n = members[m];
                basisKg += Math.Max(0.0, scratch.NetworkAvailableKg[n] - scratch.NetworkDrainKg[n]);
            }
            double drainedKg = Math.Min(demandKg, basisKg);
            double fraction = drainedKg / demandKg;
            scratch.PoolFractions[g] = fraction;
            if (drainedKg > 0.0)
            {
                // basisKg is greater than zero here, because drainedKg > 0 implies it. Each member
                // loses the same share of what it still holds, so no member is driven below zero.
                double shareRatio = drainedKg / basisKg;
                for (int m = 0; m < members.Length; m++)
                {
                    int n = members[m];
                    double liveKg = Math.Max(0.0, scratch.NetworkAvailableKg[n] - scratch.NetworkDrainKg[n]);
                    scratch.NetworkDrainKg[n] += liveKg * shareRatio;
                }
            }
            scratch.TotalDrainKg += drainedKg;
            if (fraction < 1.0) scratch.HasDryChemicalEngine = true;
        }

        // Each engine's supplied fraction comes from its pool if it has one, otherwise from its
        // own network. Engines with no demand keep the 0 that Reset left.
        for (int i = 0; i < topology.Engines.Length; i++)
        {
            if (scratch.EngineDemandKg[i] <= 0.0) continue;
            int pool = topology.Engines[i].PoolGroup;
            scratch.EngineFractions[i] = pool >= 0
                ? scratch.PoolFractions[pool]
                : scratch.NetworkFractions[topology.Engines[i].NetworkIndex];
        }
        return scratch;
    }

    /// <summary>
    /// Apply a precomputed network-based drain to tank state and return the kg drained.
    /// </summary>
    public static double ApplyFuelBurnPlan(Vessel vessel, FuelBurnPlan plan)
    {
        if (plan.NetworkDrainKg.Count == 0) return 0.0;
        EnsureSeeded(vessel);
        double totalDrained = 0.0;
        foreach (var (network, kg) in plan.NetworkDrainKg)
            totalDrained += DrainNetwork(vessel.State, network, kg);
        if (totalDrained > 0.0) vessel.RebuildPhysics();
        return totalDrained;
    }

    /// <summary>
    /// Commits a computed fuel burn to its vessel: latches ignition, drains (when
    /// <paramref name="drain"/>), produces propellant, and drops latches whose network has run
    /// dry. Returns the fuel drained.
    /// </summary>
    internal static double CommitBurn(Vessel vessel, FuelBurnScratch scratch, bool drain)
    {
        // A latching solid motor is marked LIT the first tick it has demand, and keeps
        // firing without the throttle until its fuel runs out. Only engines that
        // LatchesIgnition accepts latch.
        var state = vessel.State;
        // Ignition latches are set before the drain. A motor that empties its network in its first
        // tick is still latched at that point, and then released by the loop further down.
        for (int i = 0; i < scratch.Topology.Engines.Length; i++)
        {
            if (scratch.EngineDemandKg[i] <= 0) continue;
            if (LatchesIgnition(scratch.Topology.Engines[i].Def))
                state.LitSolidIds.Add(scratch.Topology.Engines[i].Part.InstanceId);
        }
        double drained = drain ? ApplyFuelBurn(vessel, scratch) : 0.0;
        // Production runs after the drain, so propellant made this tick is not consumed in the
        // same tick.
        ProduceFuel(vessel, scratch);

        // Once a latched motor's network is empty (or it has none), the latch is dropped.
        if (state.LitSolidIds.Count == 0) return drained;
        for (int i = 0; i < scratch.Topology.Engines.Length; i++)
        {
            ref var engine = ref scratch.Topology.Engines[i];
            var engineId = engine.Part.InstanceId;
            if (!state.LitSolidIds.Contains(engineId)) continue;
            // The release check runs after the drain and after production, so it sees the levels
            // at the end of the tick. An engine with no network can never hold a latch.
            if (engine.NetworkIndex < 0
                || FuelInNetwork(scratch.Topology.Networks[engine.NetworkIndex], state) <= 0)
                state.LitSolidIds.Remove(engineId);
        }
        return drained;
    }

    /// <summary>
    /// Refills the tanks on each live propellant-producing engine's network by this tick's
    /// production, spread over every tank in proportion to its remaining headroom.
    /// </summary>
    private static void ProduceFuel(Vessel vessel, FuelBurnScratch scratch)
    {
        var topology = scratch.Topology;
        // TankCapacityKg is null when the blueprint has no producing engine, which skips the whole
        // pass. Production also needs a live throttle, so it never runs on lit solids alone.
        if (topology.TankCapacityKg == null || scratch.Throttle <= 0.0 || scratch.DeltaTime <= 0.0)
            return;
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return;
        var state = vessel.State;
        bool changed = false;
        for (int i = 0; i < topology.Engines.Length; i++)
        {
            ref var engine = ref topology.Engines[i];
            var def = engine.Def;
            if (!def.MakesPropellant || engine.NetworkIndex < 0) continue;
            var part = engine.Part;
            if (IsEngineCovered(blueprint, state, in engine)) continue;
            if (state.DisabledEngineIds.Contains(part.InstanceId)) continue;
            if (state.ElectricallyStarvedEngineIds.Contains(part.InstanceId)) continue;
            var network = topology.Networks[engine.NetworkIndex];
            // Sealed and solid networks never receive produced propellant.
            if (network.IsSealed || network.IsSolid) continue;
            // FuelFlowRate is negated here, so a negative rate produces a positive amount of
            // production.
            double demandKg = -def.FuelFlowRate
                * part.EngineMultiplier
                * TankTaperResolver.OverrideAreaRatio(def, part)
                * engine.Def.Engine.CommandedLevel(scratch.Throttle) * scratch.DeltaTime;
            double capacityKg = 0.0;
            foreach (var tankId in network.TankIds)
            {
                if (!topology.TankCapacityKg.TryGetValue(tankId, out double capKg)) continue;
                state.TankFuelKg.TryGetValue(tankId, out double fuelKg);
                if (fuelKg < capKg) capacityKg += capKg - fuelKg;
            }
            if (capacityKg <= 0.0) continue;
            // Production is spread in proportion to each tank's headroom. Example: 10 kg made
            // against 50 kg of total headroom gives a share of 0.2, so each tank gains 20% of its
            // own headroom. The cap at 1 fills every tank exactly when production exceeds
            // headroom.
            double share = Math.Min(1.0, demandKg / capacityKg);
            foreach (var tankId in network.TankIds)
            {
                if (!topology.TankCapacityKg.TryGetValue(tankId, out double capKg)) continue;
                state.TankFuelKg.TryGetValue(tankId, out double fuelKg);
                if (fuelKg >= capKg) continue;
                state.TankFuelKg[tankId] = fuelKg + (capKg - fuelKg) * share;
            }
            changed = true;
        }
        if (changed) vessel.RebuildPhysics();
    }

    /// <summary>
    /// Drops ignition latches for engines with no usable fuel network, and all latches when
    /// the vessel has no blueprint.
    /// </summary>
    internal static void ClearOrphanedLatches(Vessel vessel)
    {
        var state = vessel.State;
        if (state.LitSolidIds.Count == 0) return;
        var blueprint = vessel.Blueprint;
        if (blueprint == null)
        {
            state.LitSolidIds.Clear();
            return;
        }
        var topology = FuelTopologyOf(blueprint);
        var engines = topology.Engines;
        for (int i = 0; i < engines.Length; i++)
        {
            int network = engines[i].NetworkIndex;
            // Drops the latch of any engine whose network is missing or not usable. Removing an id
            // that was never latched does nothing.
            if (network < 0 || !topology.Networks[network].IsUsable)
                state.LitSolidIds.Remove(engines[i].Part.InstanceId);
        }
    }

    /// <summary>Drains each network by the scratch's planned drain and returns the total.</summary>
    internal static double ApplyFuelBurn(Vessel vessel, FuelBurnScratch scratch)
    {
        double totalDrained = 0.0;
        for (int n = 0; n < scratch.Topology.Networks.Count; n++)
        {
            double kg = scratch.NetworkDrainKg[n];
            if (kg <= 0.0) continue;
            totalDrained += DrainNetwork(vessel.State, scratch.Topology.Networks[n], kg);
        }
        if (totalDrained > 0.0) vessel.RebuildPhysics();
        return totalDrained;
    }

    /// <summary>True when the vessel has any engine; a vessel without a blueprint counts as propelled.</summary>
    public static bool HasAnyPropulsion(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return true;
        return VesselBlueprintRuntimeInfo.Of(vessel, blueprint).HasEngines;
    }

    public static bool CanThrust(Vessel vessel)
    {
        return CanThrust(vessel, ThrustSourceClass.Any);
    }

    /// <summary>
    /// <paramref name="propellersOnly"/>: true for propellers only, false for everything but
    /// propellers, null for any engine.
    /// </summary>
    public static bool CanThrust(Vessel vessel, bool? propellersOnly)
    {
        var sourceClasses = propellersOnly switch
        {
            true => ThrustSourceClass.Propeller,
            false => ThrustSourceClass.NonPropeller,
            null => ThrustSourceClass.Any,
        };
        return CanThrust(vessel, sourceClasses);
    }

    /// <summary>
    /// True when at least one live, uncovered engine of the given classes could produce thrust
    /// now: powered if electric, with air if it needs air, and with fuel if it burns propellant.
    /// </summary>
    public static bool CanThrust(Vessel vessel, ThrustSourceClass sourceClasses)
    {
        // An empty class mask matches no engine.
        if (sourceClasses == 0) return false;
        var blueprint = vessel.Blueprint;
        if (blueprint == null)
            return (sourceClasses & ThrustSourceClass.Rocket) != 0 && vessel.ThrustNewtons > 0.0;
        EnsureSeeded(vessel);
        var state = vessel.State;
        var topology = FuelTopologyOf(blueprint);
        bool? breathing = null;
        for (int i = 0; i < topology.Engines.Length; i++)
        {
            ref var engine = ref topology.Engines[i];
            var part = engine.Part;
            var def = engine.Def;
            var spec = def.Engine;
            if (spec == null
                || (sourceClasses & SourceClass(def)) == 0
                || state.DisabledEngineIds.Contains(part.InstanceId)
                || IsEngineCovered(blueprint, state, in engine)) continue;
            if (def.IsElectricEngine
                && (state.ElectricallyStarvedEngineIds.Contains(part.InstanceId) || state.ChargeKwh <= 0.0)) continue;
            if (spec.AirBehaviour == EngineAirBehaviour.NeedsAir)
            {
                // Air is resolved once per call, and only when some air-breathing engine is
                // reached.
                breathing ??= HasBreathingAir(vessel);
                if (!breathing.Value) continue;
            }
            // A producing engine counts as able to thrust with no fuel check.
            if (def.MakesPropellant) return true;
            if (def.BurnsPropellant && EngineFuelKg(topology, in engine, state) > 0.0) return true;
            if (def.IsElectricEngine && !def.BurnsPropellant) return true;
        }
        return false;
    }

    private static ThrustSourceClass SourceClass(PartDef def)
    {
        var spec = def.Engine;
        // A propeller is classed as a propeller whatever its fuel type.
        if (def.IsPropeller) return ThrustSourceClass.Propeller;
        return spec.FuelType != FuelType.Ion ? ThrustSourceClass.Rocket : ThrustSourceClass.Ion;
    }

    /// <summary>True for a no-shutdown solid motor that burns propellant — it stays lit once ignited.</summary>
    public static bool LatchesIgnition(PartDef def)
    {
        var spec = def.Engine;
        return spec != null && spec.NoShutdown && spec.IsSolidMotor && def.BurnsPropellant;
    }

    public static bool IsLit(VesselState state, string partInstanceId, PartDef def)
    {
        // The Count test is a quick exit. The LatchesIgnition test means a stale id on a
        // non-latching engine never reads as lit.
        return state.LitSolidIds.Count > 0
            && state.LitSolidIds.Contains(partInstanceId)
            && LatchesIgnition(def);
    }

    /// <summary>The commanded throttle while the engines are on, else 0.</summary>
    public static double MasterThrottle(VesselState state)
    {
        return state.EngineOn && state.Throttle > 0.0 ? state.Throttle : 0.0;
    }

    public static bool IsEngineFiring(Vessel vessel, string partInstanceId, PartDef def, bool requirePower = true)
    {
        if (def.Engine == null) return false;
        var state = vessel.State;
        if (!IsLit(state, partInstanceId, def) && MasterThrottle(state) <= 0.0) return false;
        if (state.DisabledEngineIds.Contains(partInstanceId)) return false;
        if (requirePower && state.ElectricallyStarvedEngineIds.Contains(partInstanceId)) return false;
        var blueprint = vessel.Blueprint;
        if (blueprint != null && IsEngineCovered(blueprint, state, partInstanceId)) return false;
        if (!CanBreathe(vessel, def)) return false;
        if (def.BurnsPropellant)
            return requirePower
                ? EngineHasFuel(vessel, partInstanceId)
                : HasPropellantFor(vessel, partInstanceId, def);
        return !requirePower || !def.IsElectricEngine || state.ChargeKwh > 0.0;
    }

    public static bool CanBreathe(Vessel vessel, PartDef def)
    {
        return def.Engine?.AirBehaviour != EngineAirBehaviour.NeedsAir || HasBreathingAir(vessel);
    }

    public static bool CanBreathe(Vessel vessel, string partInstanceId)
    {
        var part = vessel.Blueprint?.ByInstanceId(partInstanceId);
        if (part != null && PartCatalog.Resolve(part) is { } def)
            return CanBreathe(vessel, def);
        return true;
    }

    public static bool HasBreathingAir(Vessel vessel)
    {
        return BreathingAirThrust(vessel) > 0.0;
    }

    public static double BreathingAirThrust(Vessel vessel)
    {
        var body = vessel.PrimaryBody;
        if (body?.Atmosphere == null) return 0.0;
        return AmbientAir.At(body, vessel.State.Position).AirThrust;
    }

    public static double EngineFiringLevel(Vessel vessel, string partInstanceId, PartDef def, bool requirePower = true)
    {
        if (!IsEngineFiring(vessel, partInstanceId, def, requirePower)) return 0.0;
        // Solid motors take their curve level even when they are not latched.
        if (def.Engine is { IsSolidMotor: true }) return SolidThrustLevel(vessel, partInstanceId);
        if (!IsLit(vessel.State, partInstanceId, def))
            return def.Engine.CommandedLevel(MasterThrottle(vessel.State));
        return 1.0;
    }

    public static bool IsThrusting(Vessel vessel)
    {
        return (MasterThrottle(vessel.State) > 0.0 && CanThrust(vessel)) || HasUnstoppableBurn(vessel);
    }

    /// <summary>
    /// Latches every latching engine that is firing under the current throttle, for state
    /// that predates ignition latches.
    /// </summary>
    public static void DeriveLegacyLitSolids(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null || MasterThrottle(vessel.State) <= 0.0) return;
        EnsureSeeded(vessel);
        var thrusts = VesselBlueprintRuntimeInfo.Of(blueprint).PropulsionParts;
        for (int i = 0; i < thrusts.Count; i++)
        {
            var t = thrusts[i];
            if (LatchesIgnition(t.Def) && IsEngineFiring(vessel, t.Part.InstanceId, t.Def))
                vessel.State.LitSolidIds.Add(t.Part.InstanceId);
        }
    }

    public static bool IsUnstoppableBurn(Vessel vessel, string partInstanceId, PartDef def)
    {
        if (!IsLit(vessel.State, partInstanceId, def)
            || vessel.State.DisabledEngineIds.Contains(partInstanceId)) return false;
        var blueprint = vessel.Blueprint;
        if (blueprint != null && IsEngineCovered(blueprint, vessel.State, partInstanceId)) return false;
        return EngineHasFuel(vessel, partInstanceId);
    }

    public static bool ThrustCueLive(Vessel vessel)
    {
        return (vessel.State.EngineOn && CanThrust(vessel)) || HasUnstoppableBurn(vessel);
    }

    /// <summary>
    /// True when a live latching motor's network is empty although one of its tanks was
    /// filled in the blueprint — a motor that has burned out.
    /// </summary>
    public static bool HasSpentSolid(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return false;
        EnsureSeeded(vessel);
        var topology = FuelTopologyOf(blueprint);
        var engines = topology.Engines;
        var state = vessel.State;
        for (int i = 0; i < engines.Length; i++)
        {
            ref var engine = ref engines[i];
            if (!LatchesIgnition(engine.Def)
                || engine.NetworkIndex < 0
                || state.DisabledEngineIds.Contains(engine.Part.InstanceId)) continue;
            var network = topology.Networks[engine.NetworkIndex];
            if (FuelInNetwork(network, state) > 0.0) continue;
            foreach (var tankId in network.TankInstanceIds)
            {
                var tank = blueprint.ByInstanceId(tankId);
                // An empty network only counts as spent if one of its tanks was filled in the
                // blueprint. A motor built empty is never reported spent.
                if (tank != null && tank.TankFillFraction > 0.0) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when the engine can't be disabled: an unstoppable burn, or a firing no-shutdown
    /// engine that doesn't latch.
    /// </summary>
    public static bool RefusesPartDisable(Vessel vessel, string partInstanceId, PartDef def)
    {
        if (IsUnstoppableBurn(vessel, partInstanceId, def)) return true;
        // A no-shutdown engine that does not latch refuses to be disabled only while it is firing.
        return def.Engine is { NoShutdown: true }
            && !LatchesIgnition(def)
            && IsEngineFiring(vessel, partInstanceId, def);
    }

    public static bool HasUnstoppableBurn(Vessel vessel)
    {
        var state = vessel.State;
        if (state.LitSolidIds.Count == 0) return false;
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return false;
        EnsureSeeded(vessel);
        var topology = FuelTopologyOf(blueprint);
        var engines = topology.Engines;
        for (int i = 0; i < engines.Length; i++)
        {
            ref var engine = ref engines[i];
            var engineId = engine.Part.InstanceId;
            if (!state.LitSolidIds.Contains(engineId)
                || !LatchesIgnition(engine.Def)
                || state.DisabledEngineIds.Contains(engineId)) continue;
            if (engine.Def.IsElectricEngine
                && (state.ChargeKwh <= 0.0 || state.ElectricallyStarvedEngineIds.Contains(engineId))) continue;
            if (!IsEngineCovered(blueprint, state, in engine)
                && engine.NetworkIndex >= 0
                && FuelInNetwork(topology.Networks[engine.NetworkIndex], state) > 0.0)
                return true;
        }
        return false;
    }

    public static double CurrentThrust(Vessel vessel, double pressureRatio)
    {
        return CurrentThrust(vessel, AmbientAir.Reference(pressureRatio));
    }

    /// <summary>Thrust the firing engines produce right now, in newtons.</summary>
    public static double CurrentThrust(Vessel vessel, AmbientAir air)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return vessel.ThrustNewtons * MasterThrottle(vessel.State);
        double total = 0.0;
        var thrusts = VesselBlueprintRuntimeInfo.Of(blueprint).PropulsionParts;
        for (int i = 0; i < thrusts.Count; i++)
        {
            var t = thrusts[i];
            double level = EngineFiringLevel(vessel, t.Part.InstanceId, t.Def);
            if (level <= 0.0) continue;
            total += t.ThrustPerThrottle * t.Def.AtmosphericThrustScale(air) * level;
        }
        return total;
    }

    public static double UnstoppableThrust(Vessel vessel, double pressureRatio)
    {
        return UnstoppableThrust(vessel, AmbientAir.Reference(pressureRatio));
    }

    /// <summary>Thrust from engines that can't be throttled down, in newtons.</summary>
    public static double UnstoppableThrust(Vessel vessel, AmbientAir air)
    {
        if (vessel.State.LitSolidIds.Count == 0) return 0.0;
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return 0.0;
        double total = 0.0;
        var thrusts = VesselBlueprintRuntimeInfo.Of(blueprint).PropulsionParts;
        for (int i = 0; i < thrusts.Count; i++)
        {
            var t = thrusts[i];
            if (!IsUnstoppableBurn(vessel, t.Part.InstanceId, t.Def)) continue;
            total += t.ThrustPerThrottle * t.Def.AtmosphericThrustScale(air)
                   * EngineFiringLevel(vessel, t.Part.InstanceId, t.Def);
        }
        return total;
    }

    public static bool HasPropellantFor(Vessel vessel, string partInstanceId, PartDef def)
    {
        if (!def.BurnsPropellant) return true;
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return false;
        EnsureSeeded(vessel);
        var topology = FuelTopologyOf(blueprint);
        var engines = topology.Engines;
        for (int i = 0; i < engines.Length; i++)
        {
            if (engines[i].Part.InstanceId == partInstanceId)
                return EngineFuelKg(topology, in engines[i], vessel.State) > 0.0;
        }
        // Engines outside the topology fall back to resolving their network directly.
        var network = FuelNetworkResolver.ForPart(FuelNetworkResolver.Of(blueprint), partInstanceId);
        return network != null && FuelInNetwork(network, vessel.State) > 0.0;
    }

    public static bool EngineHasFuel(Vessel vessel, string partInstanceId)
    {
        var blueprint = vessel.Blueprint;
        // Without a blueprint, having fuel means having a thrust rating.
        if (blueprint == null) return vessel.ThrustNewtons > 0.0;
        EnsureSeeded(vessel);
        var part = blueprint.ByInstanceId(partInstanceId);
        var def = part == null ? null : PartCatalog.Resolve(part);
        if (def?.Engine == null) return false;
        if (def.IsElectricEngine
            && (vessel.State.ChargeKwh <= 0.0
                || vessel.State.ElectricallyStarvedEngineIds.Contains(partInstanceId))) return false;
        if (!def.BurnsPropellant) return true;
        return HasPropellantFor(vessel, partInstanceId, def);
    }

    public static double EffectiveThrust(Vessel vessel, double pressureRatio)
    {
        return EffectiveThrust(vessel, AmbientAir.Reference(pressureRatio));
    }

    /// <summary>
    /// Full-throttle thrust of every live, powered, fuelled engine, in newtons.
    /// </summary>
    public static double EffectiveThrust(Vessel vessel, AmbientAir air)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return vessel.ThrustNewtons;
        if (!CanThrust(vessel)) return 0.0;
        var networks = FuelNetworkResolver.Of(blueprint);
        var topology = FuelTopologyOf(blueprint);
        double total = 0.0;
        var thrusts = VesselBlueprintRuntimeInfo.Of(blueprint).PropulsionParts;
        for (int i = 0; i < thrusts.Count; i++)
        {
            var t = thrusts[i];
            var part = t.Part;
            var def = t.Def;
            if (vessel.State.DisabledEngineIds.Contains(part.InstanceId)
                || IsEngineCovered(blueprint, vessel.State, part.InstanceId)
                || vessel.State.ElectricallyStarvedEngineIds.Contains(part.InstanceId)) continue;
            if (def.IsElectricEngine && vessel.State.ChargeKwh <= 0.0) continue;
            double level = 1.0;
            if (def.BurnsPropellant)
            {
                var network = FuelNetworkResolver.ForPart(networks, part.InstanceId);
                // Index i addresses both lists, because topology.Engines is built from the same
                // PropulsionParts in the same order.
                double fuelKg = EngineFuelKg(topology, in topology.Engines[i], vessel.State);
                if (fuelKg <= 0.0) continue;
                if (def.Engine is { IsSolidMotor: true } spec)
                    level = SolidLevel(SolidGrain.CurveFor(blueprint, part.InstanceId, spec), network, fuelKg);
            }
            total += t.ThrustPerThrottle * def.AtmosphericThrustScale(air) * level;
        }
        return total;
    }

    public static void FullThrottleBurn(
        Vessel vessel, double pressureRatio, out double thrustNewtons, out double flowKgPerSec)
    {
        FullThrottleBurn(vessel, AmbientAir.Reference(pressureRatio), out thrustNewtons, out flowKgPerSec);
    }

    /// <summary>
    /// Summed full-throttle thrust and mass flow of every live, fuelled, propellant-burning
    /// engine.
    /// </summary>
    public static void FullThrottleBurn(
        Vessel vessel, AmbientAir air, out double thrustNewtons, out double flowKgPerSec)
    {
        thrustNewtons = 0.0;
        flowKgPerSec = 0.0;
        var blueprint = vessel.Blueprint;
        if (blueprint == null || !CanThrust(vessel)) return;
        var networks = FuelNetworkResolver.Of(blueprint);
        var topology = FuelTopologyOf(blueprint);
        var thrusts = VesselBlueprintRuntimeInfo.Of(blueprint).PropulsionParts;
        for (int i = 0; i < thrusts.Count; i++)
        {
            var t = thrusts[i];
            var part = t.Part;
            var def = t.Def;
            if (!def.BurnsPropellant
                || vessel.State.DisabledEngineIds.Contains(part.InstanceId)
                || IsEngineCovered(blueprint, vessel.State, part.InstanceId)
                || vessel.State.ElectricallyStarvedEngineIds.Contains(part.InstanceId)) continue;
            var network = FuelNetworkResolver.ForPart(networks, part.InstanceId);
            double fuelKg = EngineFuelKg(topology, in topology.Engines[i], vessel.State);
            if (fuelKg <= 0.0) continue;
            double level = def.Engine is { IsSolidMotor: true } spec
                ? SolidLevel(SolidGrain.CurveFor(blueprint, part.InstanceId, spec), network, fuelKg)
                : 1.0;
            thrustNewtons += t.ThrustPerThrottle * def.AtmosphericThrustScale(air) * level;
            flowKgPerSec += FullThrottleFlow(def, part, SolidGrain.ScaleFor(blueprint, part.InstanceId), air) * level;
        }
    }

    /// <summary>
    /// A solid motor's thrust level from its curve, evaluated at the burned share of its
    /// network's capacity. 1 without a curve.
    /// </summary>
    private static double SolidLevel(SolidThrustCurve? curve, FuelNetwork network, double fuelKg)
    {
        if (curve == null) return 1.0;
        // The thrust curve is read at the burned share. Example: 250 kg left of 1000 kg gives 0.75
        // burned. A network with no capacity counts as fully burned.
        double burned = network.MaxFuelMass > 0.0 ? 1.0 - fuelKg / network.MaxFuelMass : 1.0;
        return curve.Evaluate(Math.Clamp(burned, 0.0, 1.0));
    }

    public static double SolidThrustLevel(Vessel vessel, string engineInstanceId)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return 1.0;
        var part = blueprint.ByInstanceId(engineInstanceId);
        var spec = part != null ? PartCatalog.Resolve(part)?.Engine : null;
        if (spec is not { IsSolidMotor: true }) return 1.0;
        var curve = SolidGrain.CurveFor(blueprint, engineInstanceId, spec);
        if (curve == null) return 1.0;
        EnsureSeeded(vessel);
        var network = FuelNetworkResolver.ForPart(FuelNetworkResolver.Of(blueprint), engineInstanceId);
        if (network == null) return 1.0;
        return SolidLevel(curve, network, FuelInNetwork(network, vessel.State));
    }

    /// <summary>
    /// An engine's level this tick: 0 when it is off, 1 when lit, the commanded level for a
    /// throttled engine, and for a solid motor the level the last burn recorded.
    /// </summary>
    internal static double EngineLevel(
        Vessel vessel, int engineIndex, string engineInstanceId, PartDef def, double throttle)
    {
        bool lit = IsLit(vessel.State, engineInstanceId, def);
        if (!lit && throttle <= 0.0) return 0.0;
        if (def.Engine is not { IsSolidMotor: true })
            return lit ? 1.0 : def.Engine.CommandedLevel(throttle);
        var scratch = vessel.FuelBurnWork;
        // Reuses the level the last burn recorded, but only when the scratch was built for this
        // blueprint's topology. Index i of another topology could belong to a different engine. A
        // level of 0 or no record falls back to 1.
        if (scratch != null
            && vessel.Blueprint != null
            && ReferenceEquals(scratch.Topology, FuelTopologyOf(vessel.Blueprint))
            && engineIndex < scratch.EngineLevels.Length
            && scratch.EngineLevels[engineIndex] > 0.0)
            return scratch.EngineLevels[engineIndex];
        return 1.0;
    }

    /// <summary>Engines that are covered or enclosed in the blueprint.</summary>
    public static IReadOnlySet<string> CoveredEngineIds(GridBlueprint blueprint)
    {
        return CoveredCache(blueprint).Shown;
    }

    internal static IReadOnlySet<string> StaticallyCoveredEngineIds(GridBlueprint blueprint)
    {
        return CoveredCache(blueprint).StaticallyCovered;
    }

    internal static bool IsEngineCovered(GridBlueprint blueprint, VesselState state, in EngineUnit engine)
    {
        return IsEngineCovered(
            blueprint, state, engine.Part.InstanceId, engine.StaticallyCovered, engine.CheckDynamicEnclosure);
    }

    internal static bool IsEngineCovered(
        GridBlueprint blueprint, VesselState state, string engineInstanceId,
        bool staticallyCovered, bool checkDynamicEnclosure)
    {
        // The dynamic fairing test runs only when the engine was built with CheckDynamicEnclosure.
        // The public overload below always runs it.
        return staticallyCovered
            || (checkDynamicEnclosure && FairingSeal.IsSealed(blueprint, state, engineInstanceId));
    }

    public static bool IsEngineCovered(GridBlueprint blueprint, VesselState state, string engineInstanceId)
    {
        return CoveredCache(blueprint).StaticallyCovered.Contains(engineInstanceId)
            || FairingSeal.IsSealed(blueprint, state, engineInstanceId);
    }

    private static (IReadOnlySet<string> Shown, IReadOnlySet<string> StaticallyCovered) CoveredCache(
        GridBlueprint blueprint)
    {
        return CoveredEngineCache.Get(blueprint);
    }

    internal static FuelTopology FuelTopologyOf(GridBlueprint blueprint)
    {
        return FuelTopologyCache.Get(blueprint);
    }

    private static FuelTopology BuildFuelTopology(GridBlueprint blueprint)
    {
        var networks = FuelNetworkResolver.Of(blueprint);
        var networkOfPart = new Dictionary<string, int>(blueprint.Parts.Count);
        for (int n = 0; n < networks.Count; n++)
            foreach (var partId in networks[n].PartInstanceIds)
                networkOfPart[partId] = n;

        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        var engines = new EngineUnit[info.PropulsionParts.Count];
        var families = new List<string>();
        var poolGroups = new List<int[]>();
        var staticallyCovered = CoveredCache(blueprint).StaticallyCovered;
        for (int i = 0; i < engines.Length; i++)
        {
            var unit = info.PropulsionParts[i];
            int networkIndex = networkOfPart.TryGetValue(unit.Part.InstanceId, out int found) ? found : -1;
            int pool = -1;
            if (DrawsFromVessel(unit.Def))
            {
                string family = PropellantFamily.Of(unit.Part, unit.Def);
                // There is one pool per propellant family. Engines of the same family share the
                // pool index and its member list.
                pool = families.IndexOf(family);
                if (pool < 0)
                {
                    pool = families.Count;
                    families.Add(family);
                    poolGroups.Add(PoolNetworks(networks, family));
                }
            }
            var spec = unit.Def.Engine;
            engines[i] = new EngineUnit(
                unit.Part,
                unit.Def,
                networkIndex,
                staticallyCovered.Contains(unit.Part.InstanceId),
                info.HasFairings,
                SolidGrain.ScaleFor(blueprint, unit.Part.InstanceId),
                spec is { IsSolidMotor: true }
                    ? SolidGrain.CurveFor(blueprint, unit.Part.InstanceId, spec)
                    : null,
                pool);
        }

        Dictionary<string, double>? tankCapacity = null;
        for (int i = 0; i < engines.Length; i++)
        {
            if (!engines[i].Def.MakesPropellant) continue;
            // The tank capacity table is built once, on the first producing engine, and covers
            // every tank, including material tanks.
            tankCapacity = new Dictionary<string, double>();
            var tapers = TankTaperResolver.Resolve(blueprint);
            foreach (var part in blueprint.Parts)
            {
                var def = PartCatalog.Resolve(part);
                if (def?.Tank == null) continue;
                tapers.TryGetValue(part.InstanceId, out var taper);
                tankCapacity[part.InstanceId] = TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
            }
            break;
        }

        return new FuelTopology
        {
            Networks = networks,
            Engines = engines,
            PoolGroups = poolGroups.ToArray(),
            TankCapacityKg = tankCapacity,
        };
    }

    /// <summary>
    /// True for a vessel-fed, non-solid engine that burns but doesn't make propellant — it
    /// draws from its propellant family's pool.
    /// </summary>
    internal static bool DrawsFromVessel(PartDef def)
    {
        var spec = def.Engine;
        return spec != null
            && spec.FuelFeed == EngineFuelFeed.Vessel
            && !spec.IsSolidMotor
            && def.BurnsPropellant
            && !def.MakesPropellant;
    }

    /// <summary>Indices of the open, non-solid networks of <paramref name="family"/> that hold tanks.</summary>
    private static int[] PoolNetworks(IReadOnlyList<FuelNetwork> networks, string family)
    {
        var members = new List<int>();
        for (int n = 0; n < networks.Count; n++)
        {
            var network = networks[n];
            // Pools never include solid, sealed or tankless networks. An engine whose family has
            // no such network gets an empty pool, and so no fuel.
            if (network.Family == family && !network.IsSolid && !network.IsSealed && network.TankIds.Length != 0)
                members.Add(n);
        }
        return members.ToArray();
    }

    /// <summary>Fuel an engine can reach: its pool's total, or its own network's level.</summary>
    internal static double EngineFuelKg(FuelTopology topology, in EngineUnit engine, VesselState state)
    {
        if (engine.PoolGroup >= 0)
        {
            var members = topology.PoolGroups[engine.PoolGroup];
            double total = 0.0;
            for (int m = 0; m < members.Length; m++)
                total += FuelInNetwork(topology.Networks[members[m]], state);
            return total;
        }
        if (engine.NetworkIndex < 0) return 0.0;
        return FuelInNetwork(topology.Networks[engine.NetworkIndex], state);
    }

    /// <summary>
    /// Per segment of the compiled assembly: engines whose thrust face is blocked (plus sleeved
    /// engines) are statically covered; engines inside a fairing enclosure are only shown as
    /// covered.
    /// </summary>
    private static (IReadOnlySet<string> Shown, IReadOnlySet<string> StaticallyCovered) ComputeCoveredEngineIds(
        GridBlueprint blueprint)
    {
        var assembly = AssemblyCompiler.Compile(blueprint);
        var staticallyCovered = new HashSet<string>(EngineSleeveResolver.CoveredEngineIds(blueprint));
        var covered = new HashSet<string>(staticallyCovered);
        var ignitionSplit = PistonLayout.IgnitionSplit(blueprint);
        for (int s = 0; s < assembly.Segments.Count; s++)
        {
            var segment = assembly.Segments[s];
            var graph = BlueprintContactGraph.Of(segment);
            var graphParts = graph.Parts;
            foreach (var part in segment.Parts)
            {
                var def = PartCatalog.Resolve(part);
                if (def?.Engine == null) continue;
                var held = def.LaunchEscape == null
                    ? HeldAfterIgnition(graphParts, ignitionSplit, part.InstanceId)
                    : graphParts;
                // The bounds index is passed only when `held` is the full graph list, because the
                // indices the index returns point into graph.Parts. A filtered held list would not
                // line up with those indices. Launch-escape engines skip the grid test, so they
                // can only ever be marked as shown-covered by a fairing enclosure.
                if (def.LaunchEscape == null
                    && IsEngineCoveredGrid(part, def, held,
                        ReferenceEquals(held, graphParts) ? graph.BoundsIndex : null))
                {
                    staticallyCovered.Add(part.InstanceId);
                    covered.Add(part.InstanceId);
                    continue;
                }
                if (FairingEnclosure.IsEnclosed(segment, part.InstanceId))
                    covered.Add(part.InstanceId);
            }
        }
        return (covered, staticallyCovered);
    }

    /// <summary>
    /// The parts still held together with <paramref name="engineInstanceId"/> after ignition
    /// splits the blueprint; all parts when there is no split or the engine is in none.
    /// </summary>
    internal static IReadOnlyList<BlueprintContactGraph.PartInfo> HeldAfterIgnition(
        IReadOnlyList<BlueprintContactGraph.PartInfo> parts,
        IReadOnlyList<IReadOnlySet<string>>? ignitionSplit,
        string engineInstanceId)
    {
        // With no split, or when the engine is in no split set, the engine holds every part.
        // Otherwise it holds only the parts in the first set that contains it.
        if (ignitionSplit == null) return parts;
        IReadOnlySet<string>? side = null;
        for (int i = 0; i < ignitionSplit.Count; i++)
        {
            if (ignitionSplit[i].Contains(engineInstanceId))
            {
                side = ignitionSplit[i];
                break;
            }
        }
        if (side == null) return parts;
        var held = new List<BlueprintContactGraph.PartInfo>(parts.Count);
        for (int i = 0; i < parts.Count; i++)
            if (side.Contains(parts[i].Part.InstanceId)) held.Add(parts[i]);
        return held;
    }

    /// <summary>
    /// True when every sampled cell beyond the engine's thrust face is occupied by a blocking
    /// part (not a fairing, not venting exhaust, not clipped into or clustering with the engine).
    /// </summary>
    internal static bool IsEngineCoveredGrid(
        GridPart engine,
        PartDef def,
        IReadOnlyList<BlueprintContactGraph.PartInfo> parts,
        PartBoundsIndex? index = null)
    {
        var (cellWidth, cellHeight) = PartOrientation.CellSize(engine, def);
        // Face 0 is the top face and face 2 the bottom. This picks whichever side the engine
        // exhausts from.
        int face = def.ThrustWorksAtTopFace ? 0 : 2;
        // If the engine or any possible blocker is placed precisely, the whole test goes to the
        // precise path. The cell sampling below assumes grid-aligned parts.
        if (engine.Precise || AnyPreciseBlocker(engine, parts, index))
            return IsPreciseEngineCovered(engine, def, face, parts, index);
        long faceCells = PartOrientation.FaceLengthCells(engine, def, face);
        if (faceCells <= 0) return false;

        List<int>? candidates = null;
        if (index != null)
        {
            var (firstX, firstY) = PartOrientation.AdjacentCellForLocalFace(
                engine.Rotation, engine.Mirrored, face, engine.GridX, engine.GridY, cellWidth, cellHeight, 0L);
            var (lastX, lastY) = PartOrientation.AdjacentCellForLocalFace(
                engine.Rotation, engine.Mirrored, face, engine.GridX, engine.GridY, cellWidth, cellHeight, faceCells - 1L);
            candidates = new List<int>();
            // Queries the box between the first and last adjacent face cells. The +1 widens it to
            // include the far cells. The candidates are indices into `parts` and take the place of
            // the full scan below.
            index.Query(
                Math.Min(firstX, lastX), Math.Max(firstX, lastX) + 1.0,
                Math.Min(firstY, lastY), Math.Max(firstY, lastY) + 1.0,
                candidates);
        }

        // Caps the per-engine cost of the blocked test. Faces wider than MaxExhaustSamples are
        // sampled rather than walked cell by cell.
        long samples = Math.Min(faceCells, (long)MaxExhaustSamples);
        for (int s = 0; s < samples; s++)
        {
            // Spreads the samples evenly by taking the midpoint of each of `samples` equal slices
            // of the face. For example, 10000 face cells with 4096 samples tests cell 1 first
            // (10000 / 8192) and cell 9998 last (8191 × 10000 / 8192). The product is computed in
            // long so that wide faces cannot overflow. When the face fits under the cap, every
            // cell is tested in order.
            int cell = samples == faceCells ? s : (int)((2L * s + 1L) * faceCells / (2L * samples));
            var (x, y) = PartOrientation.AdjacentCellForLocalFace(
                engine.Rotation, engine.Mirrored, face, engine.GridX, engine.GridY, cellWidth, cellHeight, cell);
            bool blocked = false;
            int count = candidates?.Count ?? parts.Count;
            for (int p = 0; p < count; p++)
            {
                var other = parts[candidates != null ? candidates[p] : p];
                bool insideRect = x >= other.Part.GridX && x < other.Part.GridX + other.Width
                               && y >= other.Part.GridY && y < other.Part.GridY + other.Height;
                // The cheap rectangle rejection applies only to parts without an outline. A part
                // with an outline is tested against its polygon at the cell centre, further down.
                if (other.Outline == null && !insideRect) continue;
                // Parts that do not block exhaust: fairings, the engine itself, zero-size parts,
                // parts sharing no collision-group bit with the engine, parts that vent exhaust,
                // and parts whose cell span overlaps the engine's.
                if (other.Def == null
                    || other.Def.Category == PartCategory.Fairing
                    || other.Part.InstanceId == engine.InstanceId
                    || other.Width <= 0 || other.Height <= 0
                    || (other.Part.CollisionGroups & engine.CollisionGroups) == 0
                    || VentsExhaust(in other)
                    || ClippedInto(engine, def, in other)) continue;
                bool inside = other.Outline != null
                    ? PartFootprint.ContainsPoint(other.Outline, new Vec2D(x + 0.5, y + 0.5))
                    : insideRect;
                // A clustering engine that overlaps this one sits alongside it rather than in its
                // plume, so it does not block.
                if (inside && !ClustersWith(engine, def, in other))
                {
                    blocked = true;
                    break;
                }
            }
            // One unblocked sample cell is enough for the exhaust to escape, so the engine is not
            // covered. Covered needs every sample to be blocked.
            if (!blocked) return false;
        }
        return true;
    }

    private static bool AnyPreciseBlocker(
        GridPart engine,
        IReadOnlyList<BlueprintContactGraph.PartInfo> parts,
        PartBoundsIndex? index = null)
    {
        int[]? precise = index?.PreciseParts;
        int count = precise?.Length ?? parts.Count;
        for (int i = 0; i < count; i++)
        {
            var other = parts[precise != null ? precise[i] : i];
            if (other.Part.Precise
                && other.Def != null
                && other.Def.Category != PartCategory.Fairing
                && other.Part.InstanceId != engine.InstanceId
                && (other.Part.CollisionGroups & engine.CollisionGroups) != 0
                && !VentsExhaust(in other))
                return true;
        }
        return false;
    }

    /// <summary>True when the engine's cell span overlaps the other part's span.</summary>
    private static bool ClippedInto(GridPart engine, PartDef def, in BlueprintContactGraph.PartInfo other)
    {
        if (other.Def == null) return false;
        var (minX, minY, maxX, maxY) = PartPlacement.CellSpan(def, engine);
        var (otherMinX, otherMinY, otherMaxX, otherMaxY) = PartPlacement.CellSpan(other.Def, other.Part);
        // The 1e-4 tolerance means spans that only touch along an edge do not count as clipped.
        // They have to overlap by more than that.
        return minX < otherMaxX - 1e-4
            && otherMinX < maxX - 1e-4
            && minY < otherMaxY - 1e-4
            && otherMinY < maxY - 1e-4;
    }

    private static bool VentsExhaust(in BlueprintContactGraph.PartInfo other)
    {
        return other.Def != null && SeparatorSettings.VentsExhaust(other.Part, other.Def);
    }

    /// <summary>True when the other part is an engine that clusters with this one and overlaps it.</summary>
    internal static bool ClustersWith(GridPart engine, PartDef def, in BlueprintContactGraph.PartInfo other)
    {
        if (other.Def == null || !GridBlueprintOverlaps.EnginesCluster(def, other.Def)) return false;
        var (width, height) = PartOrientation.CellSize(engine, def);
        return PartFootprint.Overlaps(PartFootprint.Outline(def, engine, width, height), other.OutlineOrRect);
    }

    /// <summary>
    /// True when the given edge and span lie outside the outline's bounding box (by more than
    /// <see cref="BoundsMargin"/>). A degenerate outline is never outside.
    /// </summary>
    private static bool OutsideOutlineBounds(
        Vec2D[] outline, bool vertical, double edge, double alongMin, double alongMax)
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        double area = 0.0;
        for (int i = 0; i < outline.Length; i++)
        {
            var point = outline[i];
            if (point.X < minX) minX = point.X;
            if (point.Y < minY) minY = point.Y;
            if (point.X > maxX) maxX = point.X;
            if (point.Y > maxY) maxY = point.Y;
            // Sums the cross products of the outline's edges, which is twice its signed area. An
            // outline of zero area is treated as degenerate.
            area += point.Cross(outline[(i + 1) % outline.Length]);
        }
        if (area == 0.0) return false;
        double alongLow = vertical ? minX : minY;
        double alongHigh = vertical ? maxX : maxY;
        double edgeLow = vertical ? minY : minX;
        double edgeHigh = vertical ? maxY : maxX;
        return edge < edgeLow - BoundsMargin
            || edge > edgeHigh + BoundsMargin
            || alongMax < alongLow - BoundsMargin
            || alongMin > alongHigh + BoundsMargin;
    }

    internal static double FuelKg(FuelNetwork network, VesselState state)
    {
        return FuelInNetwork(network, state);
    }

    internal static double DrainNetworkKg(VesselState state, FuelNetwork network, double kg)
    {
        return DrainNetwork(state, network, kg);
    }

    private static double FuelInNetwork(FuelNetwork network, VesselState state)
    {
        double total = 0.0;
        foreach (var tankId in network.TankInstanceIds)
            if (state.TankFuelKg.TryGetValue(tankId, out double kg)) total += kg;
        return total;
    }

    /// <summary>
    /// Drains up to <paramref name="kg"/> from the network's tanks in proportion to their levels
    /// and returns the kg drained.
    /// </summary>
    private static double DrainNetwork(VesselState state, FuelNetwork network, double kg)
    {
        if (kg <= 0.0) return 0.0;
        double available = FuelInNetwork(network, state);
        if (available <= 0.0) return 0.0;
        double drained = Math.Min(kg, available);
        // Every tank in the network loses the same share of its level. Example: tanks of 30 kg and
        // 10 kg with 20 kg drained gives a scale of 0.5, leaving 15 kg and 5 kg. Tanks that are
        // not tracked are skipped.
        double scale = drained / available;
        foreach (var tankId in network.TankInstanceIds)
        {
            if (!state.TankFuelKg.ContainsKey(tankId)) continue;
            state.TankFuelKg[tankId] *= 1.0 - scale;
            // Residues below BoundsMargin are set to exactly 0. Empty checks use `> 0`, so a
            // leftover trace would otherwise keep a network counted as fuelled.
            if (state.TankFuelKg[tankId] < BoundsMargin) state.TankFuelKg[tankId] = 0.0;
        }
        return drained;
    }

    public sealed class FuelBurnPlan
    {
        public Dictionary<string, double> EngineFractions { get; } = new();
        public Dictionary<FuelNetwork, double> NetworkDrainKg { get; } = new();
        public bool HasEligibleChemicalEngine { get; internal set; }
        public bool HasDryChemicalEngine { get; internal set; }
        public double TotalDemandKg { get; internal set; }
        public double TotalDrainKg { get; internal set; }

        public double FractionForEngine(string engineInstanceId)
            => EngineFractions.TryGetValue(engineInstanceId, out double fraction) ? fraction : 0.0;
    }

    /// <summary>
    /// The blueprint's fuel networks and engines, with each engine's network, pool and
    /// coverage resolved once per blueprint.
    /// </summary>
    internal sealed class FuelTopology
    {
        public required IReadOnlyList<FuelNetwork> Networks { get; init; }
        public required EngineUnit[] Engines { get; init; }
        /// One entry per propellant-family pool: the member network indices of that family,
        /// for engines that draw from the vessel. Empty when no engine does.
        public required int[][] PoolGroups { get; init; }
        /// Capacity of every tank, for propellant-producing engines. <c>null</c> when the
        /// blueprint has no such engine.
        public Dictionary<string, double>? TankCapacityKg { get; init; }
    }

    /// <summary>
    /// PoolGroup −1 means the engine draws only from NetworkIndex, which is itself −1 when the
    /// engine sits on no network.
    /// </summary>
    internal readonly record struct EngineUnit(
        GridPart Part,
        PartDef Def,
        int NetworkIndex,
        bool StaticallyCovered,
        bool CheckDynamicEnclosure,
        double GrainScale,
        SolidThrustCurve? SolidCurve,
        int PoolGroup = -1);

    internal sealed class FuelBurnScratch
    {
        public bool HasEligibleChemicalEngine;
        public bool HasDryChemicalEngine;
        public double TotalDemandKg;
        public double TotalDrainKg;
        public double Throttle;
        public double DeltaTime;

        public FuelBurnScratch(FuelTopology topology)
        {
            Topology = topology;
            EngineDemandKg = new double[topology.Engines.Length];
            EngineFractions = new double[topology.Engines.Length];
            EngineLevels = new double[topology.Engines.Length];
            NetworkAvailableKg = new double[topology.Networks.Count];
            NetworkDemandKg = new double[topology.Networks.Count];
            NetworkDrainKg = new double[topology.Networks.Count];
            NetworkFractions = new double[topology.Networks.Count];
            PoolDemandKg = new double[topology.PoolGroups.Length];
            PoolFractions = new double[topology.PoolGroups.Length];
        }

        public FuelTopology Topology { get; }
        public double[] EngineDemandKg { get; }
        public double[] EngineFractions { get; }
        /// Per-engine level this tick — 1.0 when lit, the solid thrust curve or the commanded
        /// throttle otherwise — so <see cref="EngineLevel"/> can reuse it.
        public double[] EngineLevels { get; }
        public double[] NetworkAvailableKg { get; }
        public double[] NetworkDemandKg { get; }
        public double[] NetworkDrainKg { get; }
        public double[] NetworkFractions { get; }
        /// Per pool: the summed demand of its engines this tick.
        public double[] PoolDemandKg { get; }
        /// Per pool: the fraction of that demand the pool's fuel could supply.
        public double[] PoolFractions { get; }

        /// <summary>Zero the scratch for a fresh burn over the same topology, in place.</summary>
        public void Reset()
        {
            Array.Clear(EngineDemandKg);
            Array.Clear(EngineFractions);
            Array.Clear(EngineLevels);
            Array.Clear(NetworkAvailableKg);
            Array.Clear(NetworkDemandKg);
            Array.Clear(NetworkDrainKg);
            Array.Clear(NetworkFractions);
            Array.Clear(PoolDemandKg);
            Array.Clear(PoolFractions);
            // Every accumulator is cleared in place, so a reused scratch never carries the
            // previous tick's demand, drain or flags.
            HasEligibleChemicalEngine = false;
            HasDryChemicalEngine = false;
            TotalDemandKg = 0.0;
            TotalDrainKg = 0.0;
            Throttle = 0.0;
            DeltaTime = 0.0;
        }
    }
}
