/*
 * Advances the temperature of every part of a vessel by one sim step and adds entry scorch to
 * windward parts. Apply first works out the environment: density, the entry latch, the scaled
 * entry speed and the stagnation flux. It then either hands off to PhysicalThermal or runs its own
 * per-part radiative integration through IntegrateRadiative, with two early skips. After that come
 * optional propellant heat exchange and a windward pass that adds aerodynamic heat and scorch.
 * State is shared through vessel.State and through a per-thread body-position cache that only
 * works between BeginPass and EndPass.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Radiative thermal model for a vessel. On every sim step, absorbed environmental
/// flux (the primary's own radiance plus every heat-radiating star) and aerodynamic
/// stagnation heating are integrated per part into its <c>PartTemperatureK</c>.
/// Radiation runs towards the ambient floor
/// (<c>σ·ε·4·area·(T⁴−Tamb⁴)</c>), and each part is checked against its
/// <c>MaxTemperatureK</c>. The equilibrium is <c>(Tamb⁴ + q/(σ·ε·area))^¼</c>.
/// During entry, windward parts also build up visible scorch.
/// </summary>
public static class ThermalSource
{
    // --- Environment ----------------------------------------------------
    public const double AmbientK = 290.0;
    private const double StefanBoltzmann = 5.670374419e-8; // W·m⁻²·K⁻⁴
    private const double Emissivity = 0.85;
    /// <summary>
    /// Projected area is multiplied by this to get the radiating area used in the Stefan–Boltzmann
    /// term.
    /// </summary>
    private const double RadiatingAreaFactor = 4.0;
    /// <summary>
    /// Share of the 0.5·ρ·v³ kinetic flux that becomes part heating in the aerodynamic pass.
    /// </summary>
    private const double HeatFraction = 0.15;

    /// <summary>
    /// After a step, a part counts as settled when it is within 0.5 K of its radiative equilibrium;
    /// every part must be settled before the settled flux is recorded.
    /// </summary>
    private const double SettledEquilibriumGapK = 0.5;
    /// <summary>
    /// The settled-skip tolerance is 2 W/m² plus 5% of the recorded flux; for a recorded 1000 W/m²,
    /// any flux within 52 W/m² of it skips the step.
    /// </summary>
    private const double SettledFluxRelativeTolerance = 0.05;
    // The cold-vacuum fast path only applies to short steps with low environmental flux.
    private const double ColdVacuumSkipMaxDtSeconds = 1.0;
    /// <summary>
    /// Environmental flux above this rules out the cold-vacuum skip.
    /// </summary>
    private const double ColdVacuumSkipMaxFluxWPerM2 = 1500.0;
    private const double SettledFluxToleranceWPerM2 = 2.0;

    public const double SleepingStepSeconds = 1.0;

    /// <summary>
    /// Used for both the ambient floor and each part temperature in the cold-vacuum test.
    /// </summary>
    public const double AmbientSkipEpsilonK = 0.05;

    /// <summary>Debug only: number of steps skipped because the flux was settled.</summary>
    public static long DebugSettledSkips;

    // Per-thread cache of body positions for one evaluation time within a pass.
    [ThreadStatic]
    private static PassPositions? _passPositions;

    /// <summary>
    /// Advances every part temperature of the vessel by <paramref name="dt"/> seconds.
    /// The environment is evaluated at <paramref name="evalTime"/>.
    /// </summary>
    public static bool Apply(Vessel vessel, double dt, double evalTime = 0, bool suppressScorch = false,
        IBodyMotionSource? motion = null, IReadOnlyList<CelestialBody>? lightSources = null,
        IReadOnlyList<CelestialBody>? bodies = null,
        double? trajectorySimTime = null)
    {
        // A non-positive step or a vessel without a blueprint changes nothing and returns false.
        if (dt <= 0) return false;
        GridBlueprint? bp = vessel.Blueprint;
        if (bp == null) return false;

        // Parts, ThermalParts areas and heat capacities are indexed in parallel, so index i refers
        // to the same part in each.
        VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(vessel, bp);

        CelestialBody primary = vessel.PrimaryBody;
        Atmosphere? atmosphere = primary.Atmosphere;
        // Position is relative to the primary, so its length is the distance from the primary's
        // centre.
        double distFromCentre = vessel.State.Position.Length;
        double altitude = primary.AtmosphereAltitudeAt(vessel.State.Position);
        double density = atmosphere?.DensityAtAltitude(altitude) ?? 0.0;
        // Trace density drives stagnation flux and scorch, while the plain density decides whether
        // aerobraking heat applies.
        double traceDensity = ReentryHeatingModel.AtmosphericTraceDensity(atmosphere, altitude);

        var vesselVelocity = vessel.State.Velocity;
        double vesselSpeed = vesselVelocity.Length;
        // The latch is updated before the thermal scale is chosen, so a descent detected in this
        // step already changes the scale.
        UpdateAtmosphericEntryLatch(vessel, altitude, vesselVelocity);
        // The system-scale speed equivalent only applies while the entry latch is active.
        SolarSystemScale thermalScale = vessel.State.AtmosphericEntryHeatingActive
            ? primary.SystemScale
            : SolarSystemScale.Full;
        double equivalentSpeed = ReentryHeatingModel.EquivalentFullScaleEntrySpeedMps(
            vesselSpeed, thermalScale);
        double heatLoadRateFactor = ReentryHeatingModel.HeatLoadRateFactor(thermalScale);
        // Aerobraking heat needs an atmosphere, density above 1e-9 and an equivalent speed above
        // 10 m/s.
        bool hasAerobraking = density > 1e-9 && equivalentSpeed > 10.0 && atmosphere != null;
        double entryActivity = atmosphere != null ? HypersonicRamp(equivalentSpeed) : 0.0;

        // Flux at full exposure (fraction 1.0); each part's scorch flux is this scaled by its
        // exposed fraction.
        double stagnationFluxMax = ReentryHeatingModel.StagnationHeatFluxWPerM2(
            traceDensity, equivalentSpeed, 1.0);
        // The 75000 W/m² scorch onset is the same threshold that the per-part test in the scorch
        // loop applies.
        bool canScorch = !suppressScorch && stagnationFluxMax > 75000.0
            && ReentryHeatingModel.LuminousIntensityFromFlux(stagnationFluxMax, equivalentSpeed) > 0.0;

        VersionedDictionary<string, double> temps = vessel.State.PartTemperatureK;
        // Stale ids are pruned first, so the count check in the settled skip reflects live parts
        // only.
        PruneStaleTemperatures(temps, info);
        bool blewUp = false;

        // Measured before either branch because a live result blocks both skips and adds a
        // heat-exchange pass later.
        bool livePropellantHeat = LiquidHeatExchange.Measure(vessel, evalTime);
        // The physical environment path fully replaces the radiative loop below and supplies its
        // own result.
        if (PhysicalThermal.UsesPhysicalEnvironment(primary))
        {
            blewUp = PhysicalThermal.Apply(
                vessel, dt, evalTime, motion, lightSources, bodies, hasAerobraking, trajectorySimTime);
        }
        else
        {
            // Inside the gas envelope the floor comes from the gas model; elsewhere it is the
            // fixed 290 K.
            double ambientFloor = primary.Gas != null && altitude < primary.AtmosphereTopAltitude
                ? primary.Gas.AmbientTemperatureAt(distFromCentre, distFromCentre - altitude)
                : AmbientK;
            double wNotEnv = ComputeEnvironmentalFlux(
                vessel, distFromCentre, evalTime, motion, lightSources);
            // The floor offset is folded into the compared value, so a change in ambient floor
            // also breaks the settled skip.
            double envFluxTotal = wNotEnv + (ambientFloor - AmbientK);

            var stateCheck = vessel.State;
            // Settled skip: with no aerobraking, scorch or propellant heat, a flux matching the
            // recorded one means the parts are already at equilibrium. The step returns without
            // touching temperatures, provided every part already has an entry.
            if (!hasAerobraking && !canScorch && !livePropellantHeat
                && !double.IsNaN(stateCheck.ThermalSettledFluxWPerM2)
                && Math.Abs(envFluxTotal - stateCheck.ThermalSettledFluxWPerM2)
                    <= SettledFluxToleranceWPerM2
                    + Math.Abs(stateCheck.ThermalSettledFluxWPerM2)
                        * SettledFluxRelativeTolerance
                && temps.Count >= info.Parts.Count)
            {
                DebugSettledSkips++;
                return false;
            }

            // Cold vacuum fast path: no aerobraking, low environmental flux, a short
            // step, and every part already at the ambient temperature.
            if (!canScorch && !livePropellantHeat
                && CanSkipColdVacuumStep(temps, hasAerobraking, wNotEnv, ambientFloor, dt))
            {
                return false;
            }
            // The ambient floor to the fourth power is computed once and shared by every part's
            // integration.
            double amb4 = ambientFloor * ambientFloor * ambientFloor * ambientFloor;
            VesselBlueprintRuntimeInfo.ThermalPart[] thermalParts = info.ThermalParts;
            bool allSettled = true;
            bool allWithinLimits = true;
            for (int i = 0; i < info.Parts.Count; i++)
            {
                VesselBlueprintRuntimeInfo.PartEntry pe = info.Parts[i];
                GridPart p = pe.Part;
                PartDef def = pe.Def;
                // Parts with no stored temperature start at the 290 K ambient.
                double temp = temps.TryGetValue(p.InstanceId, out double t) ? t : AmbientK;
                // Parts without thermal mass keep their temperature but are written back so an
                // entry exists for the count check, and they are still tested against their limit.
                if (def.ThermalMass <= 0)
                {
                    temps[p.InstanceId] = temp;
                    if (!p.Unbreakable && temp > def.MaxTemperatureK) allWithinLimits = false;
                    continue;
                }

                double area = thermalParts[i].ProjectedArea;
                double radArea = area * RadiatingAreaFactor;
                // Absorbed power is flux × projected area × HeatRetention; for example 1361 W/m² ×
                // 2 m² × 0.5 gives 1361 W. It is zero when flux or area is not positive.
                double wEnv = wNotEnv > 0 && area > 0
                    ? wNotEnv * area * def.HeatRetention
                    : 0.0;
                double heatCap = thermalParts[i].HeatCapacity;
                temps[p.InstanceId] = IntegrateRadiative(
                    temp, wEnv, radArea, heatCap, amb4, dt, out double equilibriumK);
                // A NaN equilibrium (heat input with no radiating area) always counts as
                // unsettled.
                if (double.IsNaN(equilibriumK)
                    || Math.Abs(temps[p.InstanceId] - equilibriumK) > SettledEquilibriumGapK)
                    allSettled = false;
                if (!p.Unbreakable && temps[p.InstanceId] > def.MaxTemperatureK) allWithinLimits = false;
            }
            blewUp = allWithinLimits;
            // The settled flux is only recorded when no aerobraking heat is involved.
            vessel.State.ThermalSettledFluxWPerM2 = !hasAerobraking && allSettled
                ? envFluxTotal : double.NaN;
            vessel.State.OverheatScannedSettled = false;
        }

        // Propellant heat exchange is combined into the result with a logical and, and it clears
        // the settled flux so the next step cannot skip.
        if (livePropellantHeat)
        {
            blewUp &= LiquidHeatExchange.Apply(vessel, info, dt);
            vessel.State.ThermalSettledFluxWPerM2 = double.NaN;
            vessel.State.OverheatScannedSettled = false;
        }

        // The aerodynamic pass runs only when aerobraking has a positive hypersonic ramp, or when
        // scorch is possible.
        if ((!hasAerobraking || entryActivity <= 0) && !canScorch) return blewUp;

        // --- Aerodynamic heating (stagnation, area-weighted) ----------------
        double cosA = Math.Cos(vessel.State.Angle);
        double sinA = Math.Sin(vessel.State.Angle);
        double flowX = cosA * vesselVelocity.X + sinA * vesselVelocity.Y;
        double flowY = -(-sinA * vesselVelocity.X + cosA * vesselVelocity.Y); // == sinA*Vx - cosA*Vy
        double flowLen = Math.Sqrt(flowX * flowX + flowY * flowY);
        if (flowLen <= 1e-6) return false;
        VesselPoseSnapshot entryPose = VesselPoseSnapshot.For(vessel);

        // The windward sweep reuses the vessel's workspace between steps.
        vessel.WindwardWork ??= new WindwardExposure.Workspace();
        // Sweeps the blueprint along the unit flow direction and reports each hull part's exposed
        // frontal width and its extent across the flow.
        WindwardExposure.Result ex = WindwardExposure.ComputeReusable(
            bp, flowX / flowLen, flowY / flowLen, vessel.WindwardWork!,
            vessel,
            // Only the atmospheric hull takes entry heat.
            (Vessel context, string instanceId) =>
                AtmosphericHull.Includes(context, instanceId),
            AtmosphericHull.GeometryVersion(vessel),
            (IPartSilhouetteOverrides?)null,
            entryPose.BlueprintLiveTransformOrNull(),
            entryPose);
        if (ex.Parts.Count == 0) return false;

        // Worked value: ρ = 1e-4, v = 3000 m/s, ramp 1 and rate factor 1 give 0.075 × 1e-4 ×
        // 2.7e10 = 202500 per unit of windward area.
        double heatCoeff = hasAerobraking
            ? 0.5 * HeatFraction * density * equivalentSpeed * equivalentSpeed * equivalentSpeed
              * entryActivity * heatLoadRateFactor
            : 0.0;

        // --- Visible scorch --------------------------------------------------
        Vec2D flow = new Vec2D(flowX / flowLen, -flowY / flowLen); // = rotate(velocity by angle)/|v|
        for (int e = 0; e < ex.Parts.Count; e++)
        {
            WindwardExposure.ExposedPart ep = ex.Parts[e];
            double wt = ep.ExposedFrontalWidth;
            if (wt <= 0) continue;

            // Exposed ids that no longer resolve to a part or a definition are skipped.
            GridPart? p = bp.ByInstanceId(ep.PartId);
            if (p == null) continue;
            PartDef? pDef = PartCatalog.Resolve(p);
            if (pDef == null) continue;

            if (canScorch)
            {
                // The span across the flow is floored by the part's own size, so a
                // thin exposed strip is not treated as fully exposed.
                double span = Math.Max(ep.PerpMax - ep.PerpMin, ScorchSpanFloorMetres(pDef, p));
                // Worked value: an exposed width of 0.5 m over a 2 m span gives a fraction of
                // 0.25.
                double fraction = Math.Clamp(wt / span, 0.0, 1.0);
                double flux = stagnationFluxMax * fraction;
                // Worked value: a stagnation flux of 400000 at fraction 0.25 gives 100000; with a
                // rate factor of 0.5 this becomes 75000 + 12500 = 87500.
                if (flux > 75000.0)
                {
                    // Flux above the scorch onset is scaled by the heat-load rate factor.
                    flux = 75000.0
                           + (flux - 75000.0) * heatLoadRateFactor;
                    PartScorchState prior;
                    vessel.State.PartScorch.TryGetValue(p.InstanceId, out prior);
                    // The scorch direction follows the flow in the part's local frame.
                    Vec2D flowLocal = PartScorch.FlowInPartLocal(entryPose, p, flow.X, flow.Y);
                    // A nonzero stored Pattern is kept so the part's pattern stays stable;
                    // otherwise one is derived from the instance id.
                    PartScorchState next = PartScorchState.Accumulate(prior,
                        flux, dt, flowLocal.X, flowLocal.Y,
                        prior.Pattern != 0 ? prior.Pattern : PartScorch.PatternFor(p.InstanceId));
                    // Scorch state is written only when it actually changed.
                    if (next != prior) vessel.State.SetPartScorch(p.InstanceId, next);
                }
            }

            if (!hasAerobraking || pDef.DragCoefficient <= 0 || pDef.ThermalMass <= 0) continue;

            // Only the part's exposed frontal width takes the heat.
            double windwardArea = pDef.DragCoefficient * wt;
            double wAero = heatCoeff * windwardArea * pDef.HeatRetention;
            // Heat-soaking mass is scaled by the taper override ratio and, for separators, by the
            // remaining cover.
            double thermalMass = pDef.ThermalMass
                * TankTaperResolver.OverrideMassRatio(pDef, p);
            if (pDef.Separator != null
                && BlueprintCollisionGeometry.TryCoverScale(
                    bp, p.InstanceId, out double coverScale))
            {
                // A separator's heat-soaking mass follows its remaining cover.
                thermalMass *= coverScale;
            }
            // Aerodynamic heat is added directly, without radiation; 10000 W over 0.1 s into a
            // mass of 500 gives a 2 K rise.
            double tempRise = wAero * dt / thermalMass;
            // Added on top of the temperature left by the radiative pass earlier in this step.
            double curTemp = temps.TryGetValue(p.InstanceId, out double prevTemp) ? prevTemp : AmbientK;
            temps[p.InstanceId] = curTemp + tempRise;
        }

        return false;
    }

    /// <summary>
    /// Lower bound for a part's span across the flow when sizing its scorch window.
    /// </summary>
    internal static double ScorchSpanFloorMetres(PartDef def, GridPart part)
    {
        // The floor is the larger of the free-size floor and the smaller part dimension capped at
        // 0.2 m.
        var (w, h) = PartOrientation.EffectiveMetres(def, part);
        return Math.Max(
            GridPart.FreeSizeFloorMetres(part.Precise),
            Math.Min(0.2, Math.Min(w, h)));
    }

    /// <summary>
    /// All conditions must hold. An empty temperature map passes the per-part check, so only the
    /// step, flux and floor tests decide in that case.
    /// </summary>
    private static bool CanSkipColdVacuumStep(VersionedDictionary<string, double> temps,
        bool hasHeatInput, double envFlux, double ambientK, double dt)
    {
        if (hasHeatInput) return false;
        if (dt >= ColdVacuumSkipMaxDtSeconds) return false;
        if (envFlux > ColdVacuumSkipMaxFluxWPerM2) return false;
        if (Math.Abs(ambientK - AmbientK) > AmbientSkipEpsilonK) return false;
        foreach (double temp in temps.Values)
        {
            if (Math.Abs(temp - AmbientK) > AmbientSkipEpsilonK) return false;
        }
        return true;
    }

    /// <summary>
    /// Refreshes the entry latch from the current position and velocity without running a thermal
    /// step.
    /// </summary>
    internal static void KeepEntryLatch(Vessel vessel)
    {
        UpdateAtmosphericEntryLatch(vessel,
            vessel.PrimaryBody.AtmosphereAltitudeAt(vessel.State.Position),
            vessel.State.Velocity);
    }

    /// <summary>
    /// Latches entry heating on while descending with orbital entry energy, and
    /// clears it once the vessel sleeps or climbs past the trace atmosphere's exit.
    /// </summary>
    private static void UpdateAtmosphericEntryLatch(Vessel vessel, double altitude, Vec2D velocity)
    {
        VesselState state = vessel.State;
        if (vessel.Sleeping)
        {
            state.AtmosphericEntryHeatingActive = false;
            return;
        }
        // Descending means velocity points against the radial position. Once latched, heating
        // stays on until the vessel sleeps or rises to the trace exit altitude, which gives
        // hysteresis.
        if (velocity.Dot(state.Position) < 0
            && ReentryHeatingModel.HasOrbitalEntryEnergy(
                vessel.PrimaryBody, state.Position.Length, velocity.Length))
        {
            state.AtmosphericEntryHeatingActive = true;
            return;
        }
        if (altitude >= ReentryHeatingModel.AtmosphericTraceExitAltitude(vessel.PrimaryBody))
            state.AtmosphericEntryHeatingActive = false;
    }

    private static void PruneStaleTemperatures(VersionedDictionary<string, double> temps,
        VesselBlueprintRuntimeInfo info)
    {
        // Pruning is skipped when the map holds no more entries than there are parts. Stale ids
        // are gathered into a list first because the key collection cannot be changed while it is
        // enumerated.
        if (temps.Count <= info.Parts.Count) return;
        var live = new HashSet<string>();
        foreach (VesselBlueprintRuntimeInfo.PartEntry pe in info.Parts)
            live.Add(pe.Part.InstanceId);
        var stale = new List<string>();
        foreach (string id in temps.Keys)
        {
            if (!live.Contains(id)) stale.Add(id);
        }
        foreach (string id in stale)
            temps.Remove(id);
    }

    /// <summary>
    /// Integrates one part's temperature under absorbed power and radiation towards
    /// the ambient floor, in at most 16 substeps that never overshoot equilibrium.
    /// </summary>
    private static double IntegrateRadiative(double temp, double wEnv, double area, double thermalMass,
        double amb4, double dt, out double equilibriumK)
    {
        double radCoeff = StefanBoltzmann * Emissivity * area;
        // With no radiating area, heating is linear; equilibrium is NaN under heat input,
        // otherwise the current temperature.
        if (radCoeff <= 0)
        {
            equilibriumK = wEnv > 0 ? double.NaN : temp;
            return temp + wEnv * dt / thermalMass;
        }
        // Fourth root via two square roots. Worked value: an area of 8 m² gives a radCoeff of
        // about 3.856e-7, and 1000 W adds about 2.59e9 to 290⁴ ≈ 7.07e9, so the equilibrium is
        // about 313.5 K.
        double eq = Math.Sqrt(Math.Sqrt(Math.Max(amb4 + wEnv / radCoeff, 0.0)));
        equilibriumK = eq;
        double cur = temp;
        double remaining = dt;
        // If a full remaining step would cross equilibrium, the result snaps to it exactly.
        for (int step = 0; step < 16 && remaining > 0; step++)
        {
            double net = wEnv - radCoeff * (cur * cur * cur * cur - amb4);
            double delta = net * remaining / thermalMass;
            if ((cur < eq && cur + delta >= eq) || (cur > eq && cur + delta <= eq))
                return eq;
            double sub = remaining;
            double gap = Math.Abs(eq - cur);
            // Each substep moves at most half the gap: with a 10 K gap and a projected change of
            // 40 K, the substep is 1/8 of the remaining time. After 16 substeps any leftover time
            // is dropped.
            if (gap > 0 && Math.Abs(delta) > 0.5 * gap)
                sub = remaining * (0.5 * gap) / Math.Abs(delta);
            cur += net * sub / thermalMass;
            remaining -= sub;
        }
        return cur;
    }

    /// <summary>
    /// Environmental flux at the vessel: the primary's own radiance plus every
    /// heat-radiating star (the given light sources, or the system's root star(s)).
    /// </summary>
    internal static double ComputeEnvironmentalFlux(Vessel vessel, double distFromCentre, double evalTime,
        IBodyMotionSource? motion, IReadOnlyList<CelestialBody>? lightSources)
    {
        CelestialBody primary = vessel.PrimaryBody;
        // Radiance of the primary at the vessel's distance from its centre.
        double flux = primary.RadiantFluxAt(distFromCentre);
        // World position is the primary's position plus the vessel's relative position.
        Vec2D vesselWorld = PositionAt(primary, evalTime, motion) + vessel.State.Position;
        // Given light sources replace the search for a root star.
        if (lightSources != null)
        {
            for (int i = 0; i < lightSources.Count; i++)
                flux += FluxFromStar(lightSources[i], primary, vesselWorld, evalTime, motion);
            return flux;
        }

        // Walks up to the root; a barycenter root contributes both of its binary components.
        CelestialBody root = primary;
        while (root.Parent != null) root = root.Parent;
        if (root.IsBarycenter)
        {
            CelestialBody? first = root.BinaryPrimary;
            if (first != null)
                flux += FluxFromStar(first, primary, vesselWorld, evalTime, motion);
            CelestialBody? second = root.BinarySecondary;
            if (second != null)
                flux += FluxFromStar(second, primary, vesselWorld, evalTime, motion);
        }
        else
        {
            flux += FluxFromStar(root, primary, vesselWorld, evalTime, motion);
        }
        return flux;
    }

    private static double FluxFromStar(CelestialBody star, CelestialBody primary, Vec2D vesselWorld,
        double evalTime, IBodyMotionSource? motion)
    {
        // The primary is excluded because its radiance is already counted, and non-radiating
        // bodies add nothing.
        if (ReferenceEquals(star, primary) || !star.RadiatesHeat) return 0.0;
        return star.RadiantFluxAt((vesselWorld - PositionAt(star, evalTime, motion)).Length);
    }

    /// <summary>
    /// Enables the position cache on this thread and empties it; PositionAt caches only between
    /// this call and EndPass.
    /// </summary>
    internal static void BeginPass()
    {
        PassPositions pass = _passPositions ??= new PassPositions();
        pass.Active = true;
        pass.Count = 0;
        pass.Motion = null;
    }

    internal static void EndPass()
    {
        PassPositions? pass = _passPositions;
        if (pass == null) return;
        pass.Active = false;
        pass.Count = 0;
        pass.Motion = null;
    }

    private static Vec2D PositionAt(CelestialBody body, double evalTime, IBodyMotionSource? motion)
    {
        PassPositions? pass = _passPositions;
        // Without an active pass, or with fast paths disabled, positions are computed on every
        // call.
        if (pass == null || !pass.Active || SimFastPaths.Disabled)
            return body.PositionAtTime(evalTime, motion);

        // A different evaluation time or motion source empties the cache, so entries always share
        // one time and one motion.
        if (pass.Count > 0
            && (!pass.EvalTime.Equals(evalTime) || !ReferenceEquals(pass.Motion, motion)))
        {
            pass.Count = 0;
        }
        for (int i = 0; i < pass.Count; i++)
        {
            if (ReferenceEquals(pass.Bodies[i], body)) return pass.Positions[i];
        }
        Vec2D position = body.PositionAtTime(evalTime, motion);
        // The cache holds eight bodies; further ones are computed on every call and never stored.
        if (pass.Count < pass.Bodies.Length)
        {
            pass.EvalTime = evalTime;
            pass.Motion = motion;
            pass.Bodies[pass.Count] = body;
            pass.Positions[pass.Count++] = position;
        }
        return position;
    }

    public static bool HasRadiantHeat(CelestialBody primary, IReadOnlyList<CelestialBody> lightSources)
    {
        // True if the physical environment applies, the primary radiates, or any light source
        // radiates.
        if (PhysicalThermal.UsesPhysicalEnvironment(primary) || primary.RadiatesHeat) return true;
        for (int i = 0; i < lightSources.Count; i++)
        {
            if (lightSources[i].RadiatesHeat) return true;
        }
        return false;
    }

    public static double TempOf(Vessel vessel, string partInstanceId)
    {
        // Parts without a stored temperature read as the 290 K ambient.
        return vessel.State.PartTemperatureK.TryGetValue(partInstanceId, out double temp)
            ? temp
            : AmbientK;
    }

    /// <summary>Smoothstep from 0 at 700 m/s to 1 at 2500 m/s.</summary>
    public static double HypersonicRamp(double speed)
    {
        // Worked value: 1600 m/s gives x = 0.5 and a ramp of 0.5.
        if (speed <= 700.0) return 0.0;
        if (speed >= 2500.0) return 1.0;
        double x = (speed - 700.0) / 1800.0;
        return x * x * (3.0 - 2.0 * x);
    }

    /// <summary>
    /// Bodies and Positions are parallel arrays, filled up to Count for one EvalTime and Motion.
    /// </summary>
    private sealed class PassPositions
    {
        public bool Active;
        public double EvalTime;
        public object? Motion;
        public int Count;
        public readonly CelestialBody?[] Bodies = new CelestialBody?[8];
        public readonly Vec2D[] Positions = new Vec2D[8];
    }
}
