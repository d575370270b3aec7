/*
 * Builds a per-stage table of delta-v, thrust, Isp, burn time and thrust-to-weight for a vessel
 * and writes it into a buffer the caller owns. Build derives a blueprint's stage topology: it
 * keeps the fuel networks that IsStage accepts, assigns parts to stages by height, and scales each
 * engine. Refresh gets that topology through the memo. Refresh then walks the stages from first to
 * last, reading live tank fuel from the vessel state. It starts from the live mass and subtracts
 * each stage's burnt fuel and dropped hardware, so the next stage starts lighter. The first stage
 * with fuel and a firing engine is marked current.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Hud;

public static class StageDeltaVTable
{
    /// <summary>
    /// Build is the factory handed to the memo. Refresh reads the topology through it rather than
    /// calling Build itself.
    /// </summary>
    private static readonly BlueprintMemo<Topology> Cache = new(Build);

    private sealed class Topology
    {
        public required Stage[] Stages { get; init; }
    }

    /// <summary>
    /// Blueprint-derived description of one stage. Live fuel and crew are read from the vessel
    /// state at refresh time, not stored here.
    /// </summary>
    private sealed class Stage
    {
        /// <summary>
        /// Tanks in this stage's own fuel network; their fuel is what the stage burns.
        /// </summary>
        public required string[] TankIds { get; init; }
        public required double CapacityKg { get; init; }
        public required bool IsSolid { get; init; }
        public required string Tag { get; init; }
        public required StageEngine[] Engines { get; init; }
        /// <summary>
        /// Dry mass of every part Build assigned to this stage, with engine multiplier and taper
        /// applied; it is shed when the stage separates.
        /// </summary>
        public required double OwnedDryMassKg { get; init; }
        /// <summary>
        /// Tanks assigned to this stage but outside its network. Their remaining fuel is dropped
        /// with the stage, not burnt.
        /// </summary>
        public required string[] OwnedOtherTankIds { get; init; }

        public required string[] CabinIds { get; init; }

        /// <summary>
        /// Parallel to CabinIds by index. Holds crew mass at launch, used when the state records no
        /// crew list for that cabin.
        /// </summary>
        public required double[] CabinLaunchCrewKg { get; init; }
    }

    /// <summary>
    /// Thrust and mass flow are already scaled by multiplier, area ratio and grain. Curve is set
    /// only for solid motors.
    /// </summary>
    private readonly record struct StageEngine(
        string Id, PartDef Def, double ThrustVacuum, double FlowVacuum, SolidThrustCurve? Curve);

    private const double StandardGravity = 9.80665;

    /// <summary>
    /// Floor on masses so that the log ratio in DeltaV and the mass carried from stage to stage
    /// never reach zero or go negative.
    /// </summary>
    private const double MinimumMassKg = 0.001;

    /// <summary>
    /// Derives ambient air and local gravity from the world, then delegates to the overload.
    /// Interstellar vessels get vacuum and zero gravity, which makes the TWR columns NaN.
    /// </summary>
    public static void Refresh(WorldState world, Vessel vessel, StageDeltaVBuffer into)
    {
        CelestialBody body = vessel.PrimaryBody;
        Vec2D offset = vessel.State.Position;
        bool interstellar = world.Galaxy.IsInterstellar(vessel.Id);
        AmbientAir air = interstellar
            ? AmbientAir.Vacuum
            : AmbientAir.At(body, offset);
        double gravity = 0;
        if (!interstellar)
        {
            // Clamping r to the body radius keeps gravity at its surface value inside the body and
            // avoids blow-up near the centre. For example, mu 4e14 at r 6.4e6 gives about 9.8
            // m/s².
            double r = Math.Max(offset.Length, body.Radius);
            gravity = r > 0 ? world.EffectiveMu(body) / (r * r) : 0;
        }

        Refresh(vessel, air, gravity, world.Progression.VehicleBalance, world.SolarSystem.Scale, into);
    }

    /// <summary>
    /// Fills one row per stage. Each row's start mass is the previous row's end mass minus its
    /// dropped mass.
    /// </summary>
    public static void Refresh(
        Vessel vessel, AmbientAir air, double gravity, VehicleBalance balance, SolarSystemScale scale,
        StageDeltaVBuffer into)
    {
        into.Gravity = gravity;
        GridBlueprint? blueprint = vessel.Blueprint;
        // A vessel with no blueprint, or an astronaut, gets an empty table with NaN mass.
        if (blueprint == null || vessel.Kind == VesselKind.Astronaut)
        {
            into.Reset(0);
            into.MassKg = double.NaN;
            return;
        }

        // Called before SumFuel and LiveMass read the vessel's fuel state.
        VesselFuel.EnsureSeeded(vessel);
        Stage[] stages = Cache.Get(blueprint).Stages;
        into.Reset(stages.Length);
        VesselState state = vessel.State;
        double massKg = VesselFuel.LiveMass(vessel);
        into.MassKg = massKg;
        for (int index = 0; index < stages.Length; index++)
        {
            Stage stage = stages[index];
            ref StageDeltaVRow row = ref into.Row(index);
            // Clears whatever this reused buffer slot held from an earlier refresh.
            row = default;
            row.Number = index + 1;
            row.IsSolid = stage.IsSolid;
            row.Tag = stage.Tag;
            row.TankCount = stage.TankIds.Length;
            row.FuelCapacityKg = stage.CapacityKg;
            double fuelKg = SumFuel(state, stage.TankIds);
            row.FuelKg = fuelKg;
            row.StartMassKg = massKg;
            // Fraction of the stage's capacity already burnt, fed to solid thrust curves. A stage
            // with no capacity counts as fully burnt. For example, 300 kg left of 1000 kg gives
            // 0.7.
            double frac = stage.CapacityKg > 0
                ? Math.Clamp(1.0 - fuelKg / stage.CapacityKg, 0, 1)
                : 1.0;
            // The sum* totals carry unscaled thrust and propellant flow for the Isp. thrustVacuum
            // and thrust carry curve-scaled thrust for TWR, and also include electric engines,
            // which add thrust but no flow.
            double thrustVacuum = 0, thrust = 0, sumThrustVacuum = 0, sumThrust = 0;
            double sumFlowVacuum = 0;
            double sumFlow = 0;
            int firing = 0;
            for (int e = 0; e < stage.Engines.Length; e++)
            {
                ref readonly StageEngine engine = ref stage.Engines[e];
                // An engine disabled now still counts if a later staging action would switch it
                // on.
                if (!WillFire(vessel, engine.Id))
                {
                    continue;
                }

                // The curve factor scales only the reported thrust, not the Isp sums.
                double factor = engine.Curve?.Evaluate(frac) ?? 1.0;
                double vac = engine.ThrustVacuum;
                double atm = vac * engine.Def.AtmosphericThrustScale(air);
                if (engine.Def.BurnsPropellant)
                {
                    firing++;
                    double flowVac = engine.FlowVacuum
                                     * VehicleBalanceRules.PropellantUseMultiplier(engine.Def, balance, scale);
                    sumThrustVacuum += vac;
                    sumThrust += atm;
                    thrustVacuum += vac * factor;
                    thrust += atm * factor;
                    sumFlowVacuum += flowVac;
                    sumFlow += flowVac * engine.Def.AtmosphericFlowScale(air);
                }
                else if (engine.Def.IsElectricEngine)
                {
                    firing++;
                    thrustVacuum += vac;
                    thrust += atm;
                }
            }

            row.EngineCount = firing;
            // The end mass assumes every kilogram in this stage's network tanks is burnt.
            double endMassKg = Math.Max(massKg - fuelKg, MinimumMassKg);
            row.EndMassKg = endMassKg;
            row.ThrustVacuumNewtons = thrustVacuum;
            row.ThrustNewtons = thrust;
            // Effective Isp is total thrust divided by (total mass flow × g0). For example, 200 kN
            // over 70 kg/s gives 200000 / (70 × 9.80665) ≈ 291 s.
            row.IspVacuumSeconds = sumFlowVacuum > 0
                ? sumThrustVacuum / (sumFlowVacuum * StandardGravity)
                : 0;
            row.IspSeconds = sumFlow > 0 ? sumThrust / (sumFlow * StandardGravity) : 0;
            // Rocket equation over this stage's start and end masses, once with vacuum Isp and
            // once with ambient Isp.
            row.DeltaVVacuum = DeltaV(massKg, endMassKg, row.IspVacuumSeconds);
            row.DeltaV = DeltaV(massKg, endMassKg, row.IspSeconds);
            // Burn time assumes every firing engine runs at full flow, with the atmospheric flow
            // scale applied.
            row.BurnSeconds = sumFlow > 0 ? fuelKg / sumFlow : 0;
            // NaN when there is no gravity, so TWR in zero gravity shows as undefined rather than
            // infinite.
            row.TwrVacuum = massKg > 0 && gravity > 0 ? thrustVacuum / (massKg * gravity) : double.NaN;
            row.Twr = massKg > 0 && gravity > 0 ? thrust / (massKg * gravity) : double.NaN;
            // Only the first stage with fuel and a firing engine becomes current; later qualifying
            // stages are not marked.
            if (into.CurrentIndex < 0 && fuelKg > 0 && firing > 0)
            {
                into.CurrentIndex = index;
            }

            into.TotalDeltaV += row.DeltaV;
            into.TotalDeltaVVacuum += row.DeltaVVacuum;
            into.TotalBurnSeconds += row.BurnSeconds;
            // The last stage drops nothing. Each earlier stage sheds its dry hardware, the fuel in
            // its other tanks and its crew before the next row starts.
            if (index < stages.Length - 1)
            {
                double dropped =
                    stage.OwnedDryMassKg + SumFuel(state, stage.OwnedOtherTankIds) + CrewMass(state, stage);
                row.DroppedMassKg = dropped;
                // For example, an end mass of 12000 kg with 3000 kg dropped gives the next stage a
                // 9000 kg start.
                massKg = Math.Max(MinimumMassKg, endMassKg - dropped);
            }
        }

        if (into.CurrentIndex >= 0)
        {
            into.Row(into.CurrentIndex).IsCurrent = true;
        }
    }

    /// <summary>
    /// True if the engine is enabled now, or if the staging steps would turn it on. The steps are
    /// walked in order, carrying the engine's state: ForceOn, or an odd run of Toggles, returns
    /// true. ForceOff leaves it off and moves the scan to the next step.
    /// </summary>
    private static bool WillFire(Vessel vessel, string engineId)
    {
        bool active = !vessel.State.DisabledEngineIds.Contains(engineId);
        if (active)
        {
            return true;
        }

        List<StageSpec> staging = vessel.Stages;
        for (int s = 0; s < staging.Count; s++)
        {
            StageSpec stage = staging[s];
            IReadOnlyList<string> parts = stage.PartIds;
            for (int i = 0; i < parts.Count; i++)
            {
                if (!string.Equals(parts[i], engineId, StringComparison.Ordinal))
                {
                    continue;
                }

                active = stage.ActionFor(engineId) switch
                {
                    StagedAction.ForceOn => true,
                    StagedAction.ForceOff => false,
                    StagedAction.Toggle => !active,
                    _ => active
                };
                if (!active)
                {
                    break;
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds only positive entries; a tank missing from the state contributes nothing.
    /// </summary>
    private static double SumFuel(VesselState state, string[] tankIds)
    {
        double total = 0;
        VersionedDictionary<string, double> tankFuelKg = state.TankFuelKg;
        for (int i = 0; i < tankIds.Length; i++)
        {
            if (tankFuelKg.TryGetValue(tankIds[i], out double kg) && kg > 0)
            {
                total += kg;
            }
        }

        return total;
    }


    /// <summary>
    /// Each recorded crew member counts as 150 kg. A cabin with no recorded crew falls back to its
    /// launch crew mass. Any suit inventory held in the cabin is added on top.
    /// </summary>
    private static double CrewMass(VesselState state, Stage stage)
    {
        double kg = 0;
        for (int i = 0; i < stage.CabinIds.Length; i++)
        {
            kg += state.CrewByPart.TryGetValue(stage.CabinIds[i], out IReadOnlyList<CrewMember>? aboard)
                ? aboard.Count * 150.0
                : stage.CabinLaunchCrewKg[i];
            if (state.InventoryByPart.Count > 0
                && state.InventoryByPart.TryGetValue(stage.CabinIds[i], out var items))
            {
                kg += SuitInventory.MassKg(items);
            }
        }

        return kg;
    }

    /// <summary>
    /// Returns 0 instead of a negative or undefined value when a mass is non-positive, no mass is
    /// burnt, or Isp is zero. For example, 300 s from 10000 kg to 4000 kg gives 300 × 9.80665 × ln
    /// 2.5 ≈ 2696 m/s.
    /// </summary>
    private static double DeltaV(double wetMass, double dryMass, double isp)
    {
        return wetMass <= 0 || dryMass <= 0 || wetMass <= dryMass || isp <= 0
            ? 0
            : isp * StandardGravity * Math.Log(wetMass / dryMass);
    }

    /// <summary>
    /// The networks kept by IsStage are taken in the resolver's order. Each stage claims the
    /// unassigned parts that are in its network or sit below the next stage's lowest point; the
    /// last stage claims everything left over.
    /// </summary>
    private static Topology Build(GridBlueprint blueprint)
    {
        var networks = new List<FuelNetwork>();
        foreach (FuelNetwork network in FuelNetworkResolver.Of(blueprint))
        {
            if (IsStage(blueprint, network))
            {
                networks.Add(network);
            }
        }

        Dictionary<string, TankTaper> tapers = TankTaperResolver.Resolve(blueprint);
        var assigned = new HashSet<string>();
        var stages = new Stage[networks.Count];
        for (int index = 0; index < networks.Count; index++)
        {
            FuelNetwork network = networks[index];
            // The boundary is the next network's lowest Y. The last stage has no upper bound.
            double apexY = index < networks.Count - 1
                ? networks[index + 1].LowestYMetres
                : double.PositiveInfinity;
            var owned = new List<GridPart>();
            foreach (GridPart part in blueprint.Parts)
            {
                // A part belongs to the first stage that claims it, so earlier stages win any
                // overlap.
                if (assigned.Contains(part.InstanceId))
                {
                    continue;
                }

                if (network.PartInstanceIds.Contains(part.InstanceId)
                    || index == networks.Count - 1
                    || PartFrames.CraftY(blueprint, part) < apexY)
                {
                    owned.Add(part);
                    assigned.Add(part.InstanceId);
                }
            }

            double ownedDryMassKg = 0;
            var ownedOtherTanks = new List<string>();
            var cabins = new List<string>();
            var cabinCrewKg = new List<double>();
            foreach (GridPart part in owned)
            {
                PartDef? def = PartCatalog.Resolve(part);
                if (def == null)
                {
                    continue;
                }

                tapers.TryGetValue(part.InstanceId, out TankTaper taper);
                // The engine multiplier scales mass only for parts that support it; a negative
                // multiplier counts as zero.
                int multiplier = def.SupportsEngineMultiplier
                    ? Math.Max(0, part.EngineMultiplier)
                    : 1;
                ownedDryMassKg += TankTaperResolver.EffectiveDryMass(part, def, taper) * multiplier;
                // Tanks outside this stage's network hold fuel that is dropped with the stage, not
                // burnt.
                if (def.Tank != null && !network.TankInstanceIds.Contains(part.InstanceId))
                {
                    ownedOtherTanks.Add(part.InstanceId);
                }

                if (SuitInventory.IsStore(def))
                {
                    cabins.Add(part.InstanceId);
                    cabinCrewKg.Add(def.Crew == null ? 0 : CrewSeats.EffectiveLaunchCount(def, part) * 150.0);
                }
            }

            var engineBuilds = new List<StageEngine>();
            // Engines come only from the network's own parts, not from every owned part.
            // Launch-escape parts and engines with no thrust are skipped.
            foreach (GridPart part in blueprint.Parts)
            {
                if (!network.PartInstanceIds.Contains(part.InstanceId))
                {
                    continue;
                }

                PartDef? def = PartCatalog.Resolve(part);
                if (def is not { Engine: not null, LaunchEscape: null } || def.MaxThrust <= 0)
                {
                    continue;
                }

                double scale = Math.Max(0, part.EngineMultiplier)
                               * TankTaperResolver.OverrideAreaRatio(def, part)
                               * SolidGrain.ScaleFor(blueprint, part.InstanceId);
                // A zero multiplier, area ratio or grain scale removes the engine from the stage.
                if (scale <= 0)
                {
                    continue;
                }

                engineBuilds.Add(new StageEngine(part.InstanceId, def, def.MaxThrust * scale,
                    def.EffectiveMassFlow() * scale,
                    def.Engine.IsSolidMotor ? SolidGrain.CurveFor(blueprint, part.InstanceId, def.Engine) : null));
            }

            stages[index] = new Stage
            {
                TankIds = network.TankIds,
                CapacityKg = network.MaxFuelMass,
                IsSolid = network.IsSolid,
                Tag = network.Tag,
                Engines = engineBuilds.ToArray(),
                OwnedDryMassKg = ownedDryMassKg,
                OwnedOtherTankIds = ownedOtherTanks.ToArray(),
                CabinIds = cabins.ToArray(),
                CabinLaunchCrewKg = cabinCrewKg.ToArray()
            };
        }

        return new Topology { Stages = stages };
    }

    /// <summary>
    /// A network counts as a stage if it is usable and contains no launch-escape part.
    /// </summary>
    internal static bool IsStage(GridBlueprint blueprint, FuelNetwork network)
    {
        return network.IsUsable && !CarriesEscapeTower(blueprint, network);
    }

    private static bool CarriesEscapeTower(GridBlueprint blueprint, FuelNetwork network)
    {
        foreach (string instanceId in network.PartInstanceIds)
        {
            GridPart? part = blueprint.ByInstanceId(instanceId);
            if (part == null)
            {
                continue;
            }

            if (PartCatalog.Resolve(part)?.LaunchEscape != null)
            {
                return true;
            }
        }

        return false;
    }
}
