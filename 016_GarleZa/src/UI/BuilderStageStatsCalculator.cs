using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Per-stage breakdown for the build view: dry mass, propellant loaded, thrust, Isp, TWR, ΔV and burn time per
/// stage, computed from the blueprint.
///
/// <para>Stages follow the usable fuel networks from <see cref="FuelNetworkResolver"/>; a network holding a
/// launch-escape part is not a stage.</para>
///
/// <para>Each stage's <see cref="Stage.StageDryMass"/> is what it owns: the parts of its own network, plus every
/// part no earlier stage claimed that sits below the next stage's lowest point. The last stage takes every part
/// still unclaimed.</para>
/// </summary>
internal static class BuilderStageStatsCalculator
{
    /// <summary>
    /// EndBurnMass is StartWetMass minus this stage's loaded propellant, floored at 0.001. TWR is
    /// taken at StartWetMass, when the stage is heaviest.
    /// </summary>
    public sealed record Stage(
        int Number,
        string Role,
        int PartCount,
        int TankCount,
        int EngineCount,
        double StageDryMass,
        double StageFuelMass,
        double StartWetMass,
        double EndBurnMass,
        double ThrustVacuum,
        double ThrustSeaLevel,
        double IspVacuum,
        double IspSeaLevel,
        double TwrVacuum,
        double TwrSeaLevel,
        double DeltaVVacuum,
        double DeltaVSeaLevel,
        double BurnSeconds,
        double ElectricDrawKw,
        bool IsSolid = false);

    public static List<Stage> Compute(GridBlueprint blueprint, VehicleBalance balance, SolarSystemScale scale)
    {
        // List order is burn order: index 0 burns first, and each stage's part ownership is cut at
        // the next network's lowest point.
        var networks = FuelNetworkResolver.Of(blueprint)
            // A launch-escape stack is not a stage of this rocket.
            .Where(n => n.IsUsable && !n.PartInstanceIds.Any(id =>
            {
                var p = blueprint.ByInstanceId(id);
                return p != null && PartCatalog.Resolve(p)?.LaunchEscape != null;
            }))
            .ToList();
        // With no usable network there are no stages, so an empty list is returned.
        if (networks.Count == 0) return [];

        var parts = blueprint.Parts.ToDictionary(p => p.InstanceId);
        var tapers = TankTaperResolver.Resolve(blueprint);
        // Shared across all iterations so that a part is claimed by only one stage's below-the-cut
        // sweep.
        var assigned = new HashSet<string>();

        // Starting wet mass: the whole blueprint.
        double upperWet = GridBlueprintPhysics.Of(blueprint, null, null, null).TotalMass;

        var stages = new List<Stage>(networks.Count);
        for (int i = 0; i < networks.Count; i++)
        {
            var network = networks[i];
            var owned = OwnedStagePartIds(blueprint, networks, i, assigned);

            double stageDryMass = 0, carriedMass = 0;
            var packedStores = PackedSpares.Stores(blueprint);

            // Crew seats and packed stores leave with the stage; they are not part of its dry mass but are
            // taken off the next stage's starting mass.
            foreach (var id in owned)
            {
                if (!parts.TryGetValue(id, out var part)) continue;
                var def = PartCatalog.Resolve(part);
                if (def == null) continue;
                stageDryMass += EffectiveDryMass(part, def, tapers);
                // Each crew seat counts as 150 kg, so three seats add 450 kg to the mass dropped
                // with this stage.
                carriedMass += CrewSeats.EffectiveLaunchCount(def, part) * 150d;
                if (packedStores.TryGetValue(id, out var stores))
                    carriedMass += SuitInventory.MassKg(stores);
            }

            double rawThrustVac = 0, rawThrustSl = 0, thrustVac = 0, thrustSl = 0,
                   massFlowAtMax = 0, electricDrawKw = 0;
            int tankCount = 0, engineCount = 0;
            double networkFuelCapacity = 0;

            foreach (var id in network.PartInstanceIds)
            {
                if (!parts.TryGetValue(id, out var part)) continue;
                var def = PartCatalog.Resolve(part);
                if (def == null) continue;

                if (def.Tank != null)
                {
                    tankCount++;
                    // Tanks are counted before the engine filter below, so a tank part that is not
                    // a usable engine still adds its propellant.
                    networkFuelCapacity += EffectiveFuelMass(part, def, tapers);
                }

                if (def.Engine == null || def.LaunchEscape != null || !part.EngineEnabled || def.MaxThrust <= 0d) continue;

                // A negative multiplier is clamped to zero, and a zero scale drops the engine
                // entirely.
                double scaling = Math.Max(0, part.EngineMultiplier)
                    * TankTaperResolver.OverrideAreaRatio(def, part)
                    * SolidGrain.ScaleFor(blueprint, part.InstanceId);
                if (scaling <= 0d) continue;
                double thrust = def.MaxThrust * scaling;
                double designThrust = def.MaxThrust * scaling * def.DesignThrustScale();

                // A solid motor's thrust is scaled by its grain curve's opening value.
                double thrustFactor = 1d;
                if (def.Engine.IsSolidMotor)
                {
                    var casing = SolidGrain.CurveFor(blueprint, part.InstanceId, def.Engine);
                    if (casing != null) thrustFactor = casing.Evaluate(0);
                }

                if (def.BurnsPropellant)
                {
                    engineCount++;
                    rawThrustVac += thrust;
                    rawThrustSl += designThrust;
                    // The raw totals leave out the grain factor, so Isp reflects only the
                    // propellant engines' rated thrust. The factored totals feed TWR.
                    thrustVac += thrust * thrustFactor;
                    thrustSl += designThrust * thrustFactor;
                    massFlowAtMax += VehicleBalanceRules.EffectiveMassFlow(def.EffectiveMassFlow() * scaling, def, balance, scale);
                }
                else if (def.IsElectricEngine)
                {
                    // Electric engines add thrust but no mass flow, so they do not affect Isp or
                    // burn time.
                    engineCount++;
                    thrustVac += thrust;
                    thrustSl += designThrust;
                }

                if (def.IsElectricEngine)
                    electricDrawKw += def.ElectricDrawKw * scaling * VehicleBalanceRules.ResourceUseMultiplier(def, balance, scale);
            }

            // Example: starting at 10,000 with 7,000 of propellant gives 3,000. The floor keeps
            // the logarithm in StageDeltaV finite.
            double endBurn = Math.Max(upperWet - networkFuelCapacity, 0.001);

            static double Twr(double thrust, double mass) => mass > 0 ? thrust / (mass * 9.80665) : 0d;

            // Isp = F / (mdot·g0). Example: 200,000 N at 70 kg/s gives about 291 s.
            double ispVac = massFlowAtMax > 0 ? rawThrustVac / (massFlowAtMax * 9.80665) : 0d;
            double ispSl = massFlowAtMax > 0 ? rawThrustSl / (massFlowAtMax * 9.80665) : 0d;
            // Time at full flow. Example: 7,000 kg / 70 kg/s = 100 s.
            double burnSec = massFlowAtMax > 0 ? networkFuelCapacity / massFlowAtMax : 0d;

            stages.Add(new Stage(
                Number: i + 1,
                Role: network.IsSolid ? Loc.T("solid booster") : StageRole(i, networks.Count),
                PartCount: owned.Count,
                TankCount: tankCount,
                EngineCount: engineCount,
                StageDryMass: stageDryMass,
                StageFuelMass: networkFuelCapacity,
                StartWetMass: upperWet,
                EndBurnMass: endBurn,
                ThrustVacuum: thrustVac,
                ThrustSeaLevel: thrustSl,
                IspVacuum: ispVac,
                IspSeaLevel: ispSl,
                TwrVacuum: Twr(thrustVac, upperWet),
                TwrSeaLevel: Twr(thrustSl, upperWet),
                DeltaVVacuum: StageDeltaV(upperWet, endBurn, ispVac),
                DeltaVSeaLevel: StageDeltaV(upperWet, endBurn, ispSl),
                BurnSeconds: burnSec,
                ElectricDrawKw: electricDrawKw,
                IsSolid: network.IsSolid));

            if (i < networks.Count - 1)
            {
                // The next stage starts from the burnt-out mass minus what this stage drops.
                // Example: 3,000 − 1,500 dry − 150 crew leaves 1,350.
                upperWet = Math.Max(0.001, endBurn - stageDryMass - carriedMass);
            }
        }

        return stages;
    }

    /// <summary>
    /// What stage <paramref name="stageIndex"/> owns: every part of its own network, plus every part not yet
    /// assigned that sits below the next network's lowest point (the last stage takes every unassigned part).
    /// The returned parts are marked as assigned.
    /// </summary>
    private static HashSet<string> OwnedStagePartIds(GridBlueprint blueprint, IReadOnlyList<FuelNetwork> networks,
        int stageIndex, HashSet<string> assigned)
    {
        var owned = new HashSet<string>();
        // The last stage has no cut, so it takes every part still unclaimed.
        double cut = stageIndex < networks.Count - 1 ? networks[stageIndex + 1].LowestYMetres : double.PositiveInfinity;
        foreach (var part in blueprint.Parts)
        {
            if (!assigned.Contains(part.InstanceId) &&
                (stageIndex == networks.Count - 1 || PartFrames.CraftY(blueprint, part) < cut))
                owned.Add(part.InstanceId);
        }
        // The stage's own network parts are always included, wherever they sit.
        foreach (var id in networks[stageIndex].PartInstanceIds) owned.Add(id);
        foreach (var id in owned) assigned.Add(id);
        return owned;
    }

    /// <summary>Empty mass: the taper-fitted dry mass, times the engine multiplier where the part supports one.</summary>
    private static double EffectiveDryMass(GridPart part, PartDef def, IReadOnlyDictionary<string, TankTaper> tapers)
    {
        tapers.TryGetValue(part.InstanceId, out var taper);
        // A part that does not support a multiplier counts once. A negative multiplier counts as
        // zero.
        int multiplier = def.SupportsEngineMultiplier ? Math.Max(0, part.EngineMultiplier) : 1;
        return TankTaperResolver.EffectiveDryMass(part, def, taper) * multiplier;
    }

    /// <summary>Propellant a part holds: its (taper-fitted) capacity times the fraction the crew loaded it to.</summary>
    private static double EffectiveFuelMass(GridPart part, PartDef def, IReadOnlyDictionary<string, TankTaper> tapers)
    {
        if (def.Tank == null) return 0;
        tapers.TryGetValue(part.InstanceId, out var taper);
        return TankTaperResolver.EffectiveFuelCapacity(part, def, taper) * part.TankFillFraction;
    }

    private static double StageDeltaV(double wetMass, double dryMass, double isp)
    {
        // Returns zero when there is no positive Isp or no mass drop, instead of a negative or
        // undefined logarithm.
        if (wetMass <= 0 || dryMass <= 0 || wetMass <= dryMass || isp <= 0) return 0d;
        // Example: Isp 300 s, 10,000 → 3,000 gives 300 × 9.80665 × ln(3.33), which is about 3,540
        // m/s.
        return isp * 9.80665 * Math.Log(wetMass / dryMass);
    }

    private static string StageRole(int index, int count)
    {
        // Roles by position: the first of several stages is the booster, the last is the upper
        // stage, and the rest are sustainers.
        if (count <= 1) return Loc.T("single stage");
        if (index == 0) return Loc.T("booster");
        return index == count - 1 ? Loc.T("upper") : Loc.T("sustainer");
    }

}
