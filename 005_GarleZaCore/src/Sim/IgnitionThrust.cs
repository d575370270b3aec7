using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Idle-throttle thrust potential of a blueprint's engines: the vacuum
/// and sea-level thrust totals of the blueprint, plus the share that
/// comes from air-breathing engines, with solid motors scaled by their
/// thrust curve at the current burn state.
/// </summary>
public static class IgnitionThrust
{
    /// <summary>
    /// Thrust potential in vacuum, at 1 atm, and the air-breathing share
    /// of it, across which <see cref="Rating.In"/> interpolates.
    /// </summary>
    public readonly record struct Rating(
        double Vacuum, double SeaLevel, double AirBreathing)
    {
        /// <summary>
        /// Potential in the given ambient: the non-air-breathing part is
        /// the linear blend between sea level at pressure ratio 1 and
        /// vacuum at ratio 0 (the ratio clamped to [0, 1]); the
        /// air-breathing share is scaled by
        /// <see cref="AmbientAir.AirThrust"/>.
        /// </summary>
        public double In(AmbientAir air)
        {
            // For example, with Vacuum 100, SeaLevel 80, AirBreathing 20, ratio 0.5 and AirThrust
            // 0.6: closed is 80 and atm is 60, giving 70 + 12 = 82.
            double closed = Vacuum - AirBreathing;
            double atm = SeaLevel - AirBreathing;
            double ratio = Math.Clamp(air.PressureRatio, 0, 1);
            return atm * ratio + closed * (1 - ratio)
                + AirBreathing * air.AirThrust;
        }
    }

    /// <summary>
    /// The blueprint's idle-throttle drive potential. Engines among
    /// <see cref="VesselFuel.CoveredEngineIds"/> do not count. Enabled
    /// air-breathing engines and solid motors that are not covered are examined:
    /// air-breathing thrust is collected into the air-breathing share,
    /// and a solid motor's thrust is corrected by its thrust curve at the
    /// burned fraction of its fuel network. Launch-escape engines are
    /// skipped.
    /// </summary>
    public static Rating Of(GridBlueprint blueprint)
    {
        // The physics totals are the base. The loop adds only the air-breathing share and the
        // solid-curve corrections on top.
        var physics = GridBlueprintPhysics.Of(blueprint);
        double vacuum = physics.MaxThrustVacuum;
        double seaLevel = physics.MaxThrustSeaLevel;
        double airBreathing = 0;
        IReadOnlySet<string> covered = null;
        IReadOnlyList<FuelNetwork> networks = null;

        foreach (GridPart part in blueprint.Parts)
        {
            if (!part.EngineEnabled) continue;
            PartDef def = PartCatalog.Resolve(part);
            if (def is null) continue;
            EngineSpec engine = def.Engine;
            if (engine is null || def.LaunchEscape is not null) continue;

            double thrust = def.MaxThrust * part.EngineMultiplier
                * TankTaperResolver.OverrideAreaRatio(def, part)
                * SolidGrain.ScaleFor(blueprint, part.InstanceId);

            // Covered engines are looked up lazily, only once an engine is found. A covered
            // engine does not fire at lift-off, so its share leaves the physics totals.
            covered ??= VesselFuel.CoveredEngineIds(blueprint);
            if (covered.Contains(part.InstanceId))
            {
                vacuum -= thrust;
                seaLevel -= thrust * def.DesignThrustScale();
                continue;
            }

            bool needsAir = engine.AirBehaviour == EngineAirBehaviour.NeedsAir;
            // Only solid motors and air-breathing engines need adjusting; other engines stay as
            // the physics totals give them.
            if (!engine.IsSolidMotor && !needsAir) continue;
            // The air share is added before the solid check, so an air-breathing solid motor feeds
            // both the air share and the curve correction.
            if (needsAir)
                airBreathing += thrust;
            if (!engine.IsSolidMotor) continue;

            SolidThrustCurve curve = SolidGrain.CurveFor(
                blueprint, part.InstanceId, engine);
            if (curve is null) continue;
            networks ??= FuelNetworkResolver.Of(blueprint);
            FuelNetwork network = FuelNetworkResolver.ForPart(
                networks, part.InstanceId);
            // This guard keeps the burned-fraction division by MaxFuelMass away from zero.
            if (network is null || network.MaxFuelMass <= 0) continue;
            double loadedKg = SolidBurnProfile.LoadedKg(blueprint, network);
            if (loadedKg <= 0) continue;

            // For example, 300 kg loaded of 1200 kg gives a burned fraction of 0.75.
            double burned = Math.Clamp(
                1 - loadedKg / network.MaxFuelMass, 0, 1);
            // The curve is relative to nominal thrust: 1.2 adds 20 % of the thrust, 1.0 changes
            // nothing, and below 1 it subtracts.
            double surplus = curve.Evaluate(burned) - 1;
            vacuum += thrust * surplus;
            // The sea-level correction is scaled by the design thrust scale, while the vacuum
            // correction is not.
            seaLevel += thrust * def.DesignThrustScale() * surplus;
            if (needsAir)
                airBreathing += thrust * surplus;
        }

        return new Rating(vacuum, seaLevel, airBreathing);
    }
}
