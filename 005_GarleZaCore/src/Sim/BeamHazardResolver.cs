using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Beaming radio stars are harmful: a craft inside a star's beam envelope is warned, accumulates a dose that burns off its
/// star-facing parts one by one, and shatters outright at lethal brightness or a full dose. The exposure lives in the
/// vessel's transient <see cref="BeamExposure"/> state.
/// </summary>
public static class BeamHazardResolver
{
    /// <summary>Brightness at which the craft is warned about the beam.</summary>
    public const double WarnBrightness = 0.02;

    /// <summary>Brightness at or above which the beam deals damage.</summary>
    public const double DamageBrightness = 0.15;

    /// <summary>Brightness at which a multi-part craft shatters outright.</summary>
    public const double LethalBrightness = 0.8;

    /// <summary>Most parts burned off in one tick.</summary>
    public const int MaxPartsPerTick = 4;

    /// <summary>Accumulated dose at which a multi-part craft shatters.</summary>
    public const double ShatterDoseParts = 8.0;

    /// <summary>Time out of the fan before entering it again adds the entry dose.</summary>
    public const double EntryCooldownSeconds = 20.0;


    /// <summary>1/φ — the Weyl low-discrepancy increment that spreads aliased samples across one axis window.</summary>
    private const double GoldenRatioConjugate = 0.6180339887498949;

    /// <summary>Dose spent per burned part, and added on entering the fan.</summary>
    public const double DosePerPart = 1.0;

    /// <summary>Dose shed per second while below the damage brightness.</summary>
    public const double DoseDecayPerSecond = 0.25;

    /// <summary>The warning repeat cadence.</summary>
    public const double WarnRepeatSeconds = 8.0;

    /// <summary>Delay from the first warning to the second; later ones follow the repeat cadence.</summary>
    public const double FirstWarnRepeatSeconds = 1.5;

    /// <summary>Sampling interval along a long step.</summary>
    public const double StepSampleSeconds = 0.05;

    /// <summary>
    /// Cap on samples per step: at 0.05 s intervals this covers 3.2 s, and longer steps are sampled
    /// more sparsely.
    /// </summary>
    public const int MaxStepSamples = 64;

    /// <summary>Slack factor on the reach bound in <see cref="OutOfReach"/>.</summary>
    private const double GateMargin = 2.0;


    /// <summary>Exposes every vessel under a beaming star for this tick's step.</summary>
    public static void Tick(WorldState world, double stepSeconds)
    {
	    // No beam damage, and no warnings, when parts can't be destroyed.
	    if (world.IndestructibleParts) return;
        WorldVesselCollection vessels = world.Vessels;
        // Walks backwards so that a vessel removed by a shatter or burn-off during Expose doesn't
        // shift the ones still to visit.
        for (int i = vessels.Count - 1; i >= 0; i--)
        {
            Vessel vessel = vessels[i];
            if (vessel.Remote || vessel.FrozenByHost || world.Galaxy.IsInterstellar(vessel.Id)) continue;
            CelestialBody primary = vessel.PrimaryBody;
            CelestialBody star = StarBeamGeometry.BeamingStarOf(primary, out StarLook look);
            if (star == null || look == null || world.IsIndestructible(vessel)) continue;
            Expose(world, vessel, primary, star, look, stepSeconds);
        }
    }

    /// <summary>The beam brightness at a star-local point at the given evaluation time; zero when the star doesn't beam.</summary>
    public static double BrightnessAt(CelestialBody star, Vec2D position, double evalSeconds)
    {
        StarLook look = StarBeamGeometry.BeamingLookOf(star);
        if (look == null) return 0.0;
        return StarBeamGeometry.BrightnessAt(look, star.Radius, position, StarBeamGeometry.AxisAngleAt(look, evalSeconds));
    }

    /// <summary>The vessel's current beam brightness and its beaming star; zero (and no star) when no beaming star is upstream.</summary>
    public static double CurrentBrightness(WorldState world, Vessel vessel, out CelestialBody star)
    {
        star = StarBeamGeometry.BeamingStarOf(vessel.PrimaryBody, out StarLook look);
        if (star == null || look == (StarLook)null) return 0.0;
        double evalSeconds = world.EvalTime;
        Vec2D beamLocal = InStarFrame(world, vessel.PrimaryBody, star, vessel.State.Position, evalSeconds);
        return StarBeamGeometry.BrightnessAt(look, star.Radius, beamLocal, StarBeamGeometry.AxisAngleAt(look, evalSeconds));
    }

    /// <summary>Re-expresses a position local to a previous primary in the current primary's frame at the given time.</summary>
    internal static Vec2D ToCurrentFrame(WorldState world, CelestialBody previous, Vec2D local, CelestialBody current, double evalSeconds)
    {
        IBodyMotionSource source = world.BodyMotion;
        return previous.PositionAtTime(evalSeconds, source) + local - current.PositionAtTime(evalSeconds, source);
    }

    /// <summary>The axis-clock time of sample k of count: aliased steps walk the φ-sequence across one axis window, the others
    /// sit at the midpoints of equal sub-steps.</summary>
    internal static double AxisSampleTime(StarLook look, double simStart, double step, int k, int samples, bool aliased)
    {
        if (!aliased) return simStart + (k + 0.5) * (step / samples);
        // Sample k sits at the fractional part of k·0.618 of one axis window: 0, 0.618, 0.236,
        // 0.854, and so on.
        return simStart + (k * GoldenRatioConjugate % 1.0) * StarBeamGeometry.AxisWindowSeconds(look);
    }

    /// <summary>A primary-local position re-expressed relative to the star at the given time.</summary>
    private static Vec2D InStarFrame(WorldState world, CelestialBody primary, CelestialBody star, Vec2D local, double evalSeconds)
    {
        if ((object)primary == (object)star) return local;
        IBodyMotionSource source = world.BodyMotion;
        return primary.PositionAtTime(evalSeconds, source) - star.PositionAtTime(evalSeconds, source) + local;
    }

    /// <summary>One vessel's step of the burn: brightness sampled along the step while the exposure integrates.</summary>
    private static void Expose(WorldState world, Vessel vessel, CelestialBody primary, CelestialBody star,
        StarLook look, double step)
    {
        // Read before the state is created: a vessel's first exposure never gets the entry dose.
        bool fresh = vessel.BeamExposureState == null;
        BeamExposure exposure = vessel.BeamExposureState ??= new BeamExposure();
        RailsState rails = vessel.Rails;
        bool onConic = rails != null && (object)rails.Parent == (object)primary;
        Vec2D end = vessel.State.Position;
        Vec2D start = exposure.LastPosition;
        // The stored sample counts only if it was taken one step ago. Tolerance is 1e-6 of the sim
        // time (at least 1e-6 s) plus 0.1% of the step; at sim time 1000 with a 0.02 s step that
        // is 1e-3 + 2e-5 s.
        bool haveLast = exposure.HasLast
            && Math.Abs(exposure.LastSimTime - (world.SimTime - step))
                <= 1e-6 * Math.Max(1.0, Math.Abs(world.SimTime)) + step * 1e-3;
        if (haveLast && exposure.LastPrimaryId != primary.Id)
        {
            // The primary changed across the step: re-express the stored position in the new primary's frame,
            // or start over when the old primary can't be found.
            CelestialBody previous = exposure.LastPrimaryId == null ? null
                : world.SolarSystem.TryById(exposure.LastPrimaryId);
            if (previous != null) start = ToCurrentFrame(world, previous, start, primary, exposure.LastSimTime + world.EpochSimTime);
            else haveLast = false;
        }
        // Off rails with a usable previous position, the path is a straight segment between the
        // two positions.
        bool aliased = !onConic && haveLast;
        // Recorded before sampling so that every early return below still leaves a valid last
        // sample.
        exposure.HasLast = true;
        exposure.LastPrimaryId = primary.Id;
        exposure.LastPosition = end;
        exposure.LastSimTime = world.SimTime;

        int samples = 1;
        // Sampling needs a step longer than 0.05 s and a known path, and the reach gate must not
        // rule the beam out. A 1 s step gives 20 samples; a 5 s step is capped at 64.
        if (step > StepSampleSeconds && (onConic || aliased) && !OutOfReach(world, primary, star, rails, onConic, start, end, look))
            samples = (int)Math.Min(MaxStepSamples, Math.Ceiling(step / StepSampleSeconds));
        double floor = 0.0;
        double doseBrightness = 0.0;
        double stepDt = step / samples;
        double simStart = world.SimTime - step;
        // The axis samples spread across one axis window only when each sub-step exceeds a quarter
        // of the look's coherence time.
        bool integrateOverAxis = samples > 1 && stepDt > StarBeamGeometry.CoherenceSeconds(look) * DoseDecayPerSecond;
        for (int k = 0; k < samples; k++)
        {
            double simTime = samples == 1 ? world.SimTime : simStart + (k + 0.5) * stepDt;
            double axisTime = samples == 1 ? simTime : AxisSampleTime(look, simStart, step, k, samples, integrateOverAxis);
            Vec2D beamLocal;
            if (samples == 1) beamLocal = end;
            else if (onConic) beamLocal = rails.StateAt(simTime).Position;
            else beamLocal = start + (end - start) * ((k + 0.5) / samples);
            // Evaluation time is the sim time plus the save's epoch, in the star's frame.
            double evalSeconds = simTime + world.EpochSimTime;
            double brightness = StarBeamGeometry.BrightnessAt(look, star.Radius, InStarFrame(world, primary, star, beamLocal, evalSeconds), StarBeamGeometry.AxisAngleAt(look, axisTime + world.EpochSimTime));
            // floor keeps the highest brightness seen in the step. Only samples at or above damage
            // brightness add to the dose, so 0.3 held for 0.1 s adds 0.03.
            if (brightness > floor) floor = brightness;
            if (brightness >= DamageBrightness) doseBrightness += brightness * stepDt;
        }
        // The warning timer re-arms only below half the warn brightness (0.01), so hovering at the
        // edge doesn't re-fire the first warning.
        if (floor < 0.5 * WarnBrightness) exposure.LastWarnSimTime = double.NaN;
        // The fan exit threshold, 0.075, is half the damage brightness. The exit time is recorded
        // only on the transition out.
        if (floor < 3.0 / 40.0)
        {
            if (exposure.InDamageFan) exposure.LastFanExitSimTime = world.SimTime;
            exposure.InDamageFan = false;
        }
        // Decay uses the whole step, so 2 s below damage sheds 0.5 dose, never going below zero.
        if (floor < DamageBrightness) exposure.Dose = Math.Max(0.0, exposure.Dose - DoseDecayPerSecond * step);
        if (floor < WarnBrightness) return;
        // Only the active vessel is warned. A clock that went backwards also re-arms the warning.
        if ((double.IsNaN(exposure.LastWarnSimTime) || world.SimTime - exposure.LastWarnSimTime >= WarnRepeatSeconds || world.SimTime < exposure.LastWarnSimTime)
            && vessel.Id == world.ActiveVesselId)
        {
            // Warn at once; the second warning follows sooner, then the repeat cadence.
            exposure.LastWarnSimTime = double.IsNaN(exposure.LastWarnSimTime) ? world.SimTime - (WarnRepeatSeconds - FirstWarnRepeatSeconds) : world.SimTime;
            world.SimEvents.Add(new SessionNoticeEvent { Text = string.Format(Loc.T(floor >= DamageBrightness ? DamagingWarningText : WarningText), star.DisplayName) });
        }
        // While impacts await authority no damage is applied, but warnings above still go out.
        if (floor < DamageBrightness || world.ImpactsAwaitAuthority) return;
        if (vessel.Sleeping) { vessel.Sleeping = false; vessel.SleepingOnVessel = false; }
        // A single-part craft never shatters; it loses parts instead.
        if (floor >= LethalBrightness && vessel.Blueprint is { Parts.Count: >= 2 })
        {
            // Lethal brightness shatters a multi-part craft outright.
            BreakupResolver.Shatter(world, vessel, new BurnedByStellarBeam { BodyName = star.DisplayName });
            return;
        }
        bool pastCooldown = double.IsNaN(exposure.LastFanExitSimTime) || world.SimTime - exposure.LastFanExitSimTime >= EntryCooldownSeconds
            || world.SimTime < exposure.LastFanExitSimTime;
        // The entry dose needs a fresh entry, a vessel seen before, and 20 s since the last exit,
        // or a clock that went backwards.
        bool initialDose = !exposure.InDamageFan && !fresh && pastCooldown;
        exposure.InDamageFan = true;
        exposure.Dose += doseBrightness + (initialDose ? DosePerPart : 0.0);
        if (exposure.Dose >= ShatterDoseParts && vessel.Blueprint is { Parts.Count: >= 2 })
        {
            BreakupResolver.Shatter(world, vessel, new BurnedByStellarBeam { BodyName = star.DisplayName });
            return;
        }
        // Whole dose units become burned parts, at most four per tick: a dose of 2.7 burns 2 parts
        // and leaves 0.7.
        int lose = (int)Math.Min(MaxPartsPerTick, Math.Floor(exposure.Dose / DosePerPart));
        // At lethal brightness at least one part burns even under a full dose unit. The clamp
        // below then keeps the dose at zero.
        if (lose == 0 && floor >= LethalBrightness) lose = 1;
        if (lose == 0) return;
        exposure.Dose = Math.Max(0.0, exposure.Dose - lose * DosePerPart);
        var cause = new BurnedByStellarBeam { BodyName = star.DisplayName };
        // Stops once an overheat removes the vessel.
        for (int n = 0; n < lose && world.ContainsVessel(vessel); n++)
            BurnOffStarFacingPart(world, vessel, star, cause);
    }


    /// <summary>Whether the step surely stays out of the beam's reach: the closest approach to the star (the conic's periapsis,
    /// or the step segment's) lies beyond twice the reach bound — or, around another primary, the periapsis of the ancestor
    /// orbiting the star, less its sphere of influence, does.</summary>
    private static bool OutOfReach(WorldState world, CelestialBody primary, CelestialBody star, RailsState rails, bool onConic, Vec2D start, Vec2D end, StarLook look)
    {
        // Reach bound: the star's radius times one plus the look's reach in radii.
        double bound = star.Radius * (1.0 + StarBeamGeometry.ReachRadiiOf(look));

        double closestApproach;
        if (onConic)
        {
            KeplerianElements elements = rails.Elements;
            // Periapsis a(1 − e). A non-positive or NaN value can't rule the beam out.
            closestApproach = elements.SemiMajorAxis * (1.0 - elements.Eccentricity);
            if (!(closestApproach > 0.0)) return false;
        }
        else
        {
            // The segment's closest approach, not the larger of the endpoint radii.
            Vec2D step = end - start;
            double lengthSquared = step.LengthSquared;
            // Projects the star onto the step segment. From (10, 5) to (−10, 5) the closest
            // approach is 5 at the midpoint, though both ends lie about 11.2 away.
            double alongStep = lengthSquared > 0.0 ? Math.Clamp(-start.Dot(step) / lengthSquared, 0.0, 1.0) : 0.0;
            closestApproach = (start + step * alongStep).Length;
        }
        if (primary == star) return closestApproach > bound * GateMargin;
        // Walk up to the ancestor that orbits the star.
        CelestialBody body = primary;
        while (body.Parent != null && body.Parent != star) body = body.Parent;
        // Without an ancestor orbiting the star, or without its orbit, nothing is ruled out.
        if (body.Parent == null || body.Orbit is not { } hostOrbit) return false;
        double hostClosestApproach = hostOrbit.SemiMajorAxis * (1.0 - hostOrbit.Eccentricity);
        // Any point inside the ancestor's sphere of influence is at least its periapsis minus that
        // radius from the star.
        return hostClosestApproach - body.SoiRadius > bound * GateMargin;
    }


    /// <summary>Burns off the part facing the star: the first hull hit along a ray through the craft toward the star, or else the
    /// breakable part whose contact polygon lies furthest toward the star.</summary>
    private static void BurnOffStarFacingPart(WorldState world, Vessel vessel, CelestialBody star, BurnedByStellarBeam cause)
    {
        GridBlueprint bp = vessel.Blueprint;
        if (bp == null || bp.Parts == null || bp.Parts.Count == 0) return;
        Vec2D position = vessel.State.Position;
        // toStar is the vessel's offset from the star, so −towardStar points at the star.
        Vec2D toStar = vessel.PrimaryBody == star ? position : InStarFrame(world, vessel.PrimaryBody, star, position, world.EvalTime);
        double distance = toStar.Length;
        if (!(distance > 0.0)) return;
        Vec2D towardStar = toStar / distance;
        double burnRadius = VesselCollisionGeometry.HullRadius(vessel) + 1.0;
        // The ray spans the hull radius plus 1 m on each side and starts on the star side, so the
        // first hull hit faces the star.
        string burned = WeaponRaycast.Hull(vessel, position - towardStar * burnRadius, position + towardStar * burnRadius, 1.0, out _, out var hullTip) ? hullTip : null;
        VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(bp);
        if (burned != null && IsUnbreakable(info, burned)) burned = null;
        if (burned == null)
        {
            // No hull hit: take the breakable part whose contact polygon's centroid lies furthest toward the star.
            double facingEdgeSoFar = double.NegativeInfinity;
            foreach (VesselCollisionGeometry.WorldPolygon contact in VesselCollisionGeometry.BuildContactPolygons(vessel, position, vessel.State.Angle))
            {
                var points = contact.Vertices;
                if (points.Length == 0) continue;
                Vec2D centroid = Vec2D.Zero;
                for (int n = 0; n < points.Length; n++) centroid += points[n];
                double facingEdge = (centroid / points.Length - position).Dot(-towardStar);
                // Ties keep the earlier polygon. The breakability check comes after the
                // comparison.
                if (facingEdge <= facingEdgeSoFar) continue;
                if (IsUnbreakable(info, contact.PartInstanceId)) continue;
                facingEdgeSoFar = facingEdge;
                burned = contact.PartInstanceId;
            }
        }
        // Heat the chosen part (or, with none chosen, the first breakable one) past its limit, so the overheat sweep destroys it.
        for (int i = 0; i < info.Parts.Count; i++)
        {
            VesselBlueprintRuntimeInfo.PartEntry part = info.Parts[i];
            // With nothing chosen, the first part not marked unbreakable is heated instead.
            if (burned != null ? part.Part.InstanceId != burned : part.Part.Unbreakable)
                continue;
            // One kelvin over the limit, so the overheat sweep counts this part as over its limit.
            vessel.State.PartTemperatureK[part.Part.InstanceId] = part.Def.MaxTemperatureK + 1.0;
            break;
        }
        // A part died: invalidate the settled thermal scan.
        if (OverheatResolver.DestroyHottestPart(vessel, world, lossCause: cause) != null)
        {
            // Drops the cached settled flux so the next thermal scan recomputes it without the
            // lost part.
            vessel.State.ThermalSettledFluxWPerM2 = double.NaN;
            vessel.State.OverheatScannedSettled = false;
        }
    }

    private static bool IsUnbreakable(VesselBlueprintRuntimeInfo info, string partId)
    {
        for (int k = 0; k < info.Parts.Count; k++)
            if (info.Parts[k].Part.InstanceId == partId) return info.Parts[k].Part.Unbreakable;
        // An id not in the blueprint counts as breakable.
        return false;
    }


    public static readonly string WarningText = Loc.Mark("Radiation beam from {0} ahead: steer clear of the beam.");

    public static readonly string DamagingWarningText = Loc.Mark("Radiation beam from {0} is burning the craft: leave the beam now.");
}
