/*
 * Bounds the heat a craft can receive while it moves through a range of distances from a primary
 * body. It also decides which bodies and stars must be tracked over a step. TryRadiusRange turns
 * two orbit states into a radius interval and a log-radius variation, and PhaseSamples and
 * StellarSamples turn those into sample counts. PeakFlux, Select and CanHoldBodies bound distances
 * to every star or body through Range and Annulus, which widen an interval by each parent's orbit.
 * The speed bounds climb the same parent chains using periapsis speeds with a 5% margin. No
 * mutable state is shared; callers pass in the lists that get cleared and filled.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

public static class ThermalRelevance
{
    public static bool TryRadiusRange(KeplerianElements elements, OrbitState start, OrbitState end, double dt, out double min, out double max, out double logVariation)
    {
        // The outputs are zero on every false return.
        min = max = logVariation = 0;
        double r1 = start.Position.Length, r2 = end.Position.Length, radial = elements.PeriapsisRadius;
        // The negated comparisons also reject NaN inputs.
        if (!(r1 > 0) || !(r2 > 0) || !(dt >= 0) || !(radial > 0) || !double.IsFinite(radial)) return false;
        // The sign of position·velocity is the sign of radial velocity: positive means moving
        // outward, negative means moving inward, and zero is an apsis.
        double p1 = start.Position.Dot(start.Velocity), p2 = end.Position.Dot(end.Velocity);
        bool crossesPeriapsis = p1 > 0 && p2 > 0 || p1 < 0 && p2 < 0;
        // The elliptic cases run in order. Inward then outward within a period passes periapsis.
        // Outward then inward passes apoapsis. Equal signs within half a period are treated as a
        // monotonic change. Anything else takes the full periapsis–apoapsis span, counting
        // floor(dt/period)+2 swings of 2·ln(max/min) each.
        if (elements.IsElliptic)
        {
            double apoapsis = elements.ApoapsisRadius, period = elements.Period;
            if (!double.IsFinite(apoapsis) || !(period > 0) || !double.IsFinite(period)) return false;
            // Example: r1=2, r2=3, periapsis 1 gives min 1, max 3 and logVariation ln2+ln3 ≈ 1.79.
            if (dt < period && p1 < 0 && p2 > 0) { min = Math.Min(radial, Math.Min(r1, r2)); max = Math.Max(r1, r2); logVariation = Math.Log(r1 / min) + Math.Log(r2 / min); }
            else if (dt < period && p1 > 0 && p2 < 0) { min = Math.Min(r1, r2); max = Math.Max(apoapsis, Math.Max(r1, r2)); logVariation = Math.Log(max / r1) + Math.Log(max / r2); }
            else if (dt < period / 2 && crossesPeriapsis) { min = Math.Min(r1, r2); max = Math.Max(r1, r2); logVariation = Math.Abs(Math.Log(r2 / r1)); }
            else { min = Math.Min(radial, Math.Min(r1, r2)); max = Math.Max(apoapsis, Math.Max(r1, r2)); logVariation = 2 * Math.Log(max / min) * (Math.Floor(dt / period) + 2); }
            return true;
        }
        // Parabolic or otherwise unclassified orbits give no range.
        if (!elements.IsHyperbolic) return false;
        // A hyperbola has one periapsis, so only inward-then-outward (or stopped) can dip below
        // both ends; otherwise the radius moves monotonically between r1 and r2.
        if (p1 < 0 && p2 >= 0) { min = Math.Min(radial, Math.Min(r1, r2)); max = Math.Max(r1, r2); logVariation = Math.Log(r1 / min) + Math.Log(r2 / min); }
        else { min = Math.Min(r1, r2); max = Math.Max(r1, r2); logVariation = Math.Abs(Math.Log(r2 / r1)); }
        return true;
    }

    /// <summary>
    /// Bundles the craft's rails with matching trajectory and ephemeris start times. Offset t maps
    /// to TrajectoryStart+t and EphemerisStart+t for t in [0, Duration]. It is read by
    /// EclipsesAreBrief and Approaches.
    /// </summary>
    public readonly struct Pass(RailsState rails, double trajectoryStart, double ephemerisStart, double duration, IBodyMotionSource motion, double sampleStep)
    {
        public readonly RailsState Rails = rails;
        public readonly double TrajectoryStart = trajectoryStart, EphemerisStart = ephemerisStart, Duration = duration;
        public readonly IBodyMotionSource Motion = motion;
        public readonly double SampleStep = sampleStep;
    }

    /// <summary>
    /// Fixed floor added to every flux sum below.
    /// </summary>
    private static readonly double BackgroundFlux = 2.2681497676e-7 * Math.Pow(2.725, 4);

    /// <summary>
    /// A distance assumption made by PeakFlux: the craft, kept within [Lo, Hi] of From, stays at
    /// least Nearest from Body.
    /// </summary>
    public readonly record struct Separation(CelestialBody From, CelestialBody Body, double Lo, double Hi, double Nearest) : IEquatable<Separation>
    {
        /// <summary>
        /// True when Nearest is not positive, or when the centre distance d satisfies max(d−Hi,
        /// Lo−d) ≥ Nearest. Example: Lo=1, Hi=2, Nearest=5 holds only for d ≥ 7.
        /// </summary>
        public bool Holds(double time, IBodyMotionSource motion)
            => !(Nearest > 0) || Math.Max((From.PositionAtTime(time, motion) - Body.PositionAtTime(time, motion)).Length - Hi, Lo - (From.PositionAtTime(time, motion) - Body.PositionAtTime(time, motion)).Length) >= Nearest;
    }

    /// <summary>
    /// A body's radiation is ignored while it stays at or below this fraction of the reference
    /// flux.
    /// </summary>
    public const double RadiativeFraction = 1e-4;
    /// <summary>
    /// Minimum fraction of a star's disk area a body must cover for its shadow to count;
    /// OcclusionReach uses its square root.
    /// </summary>
    public const double OcclusionDepth = 0.02;
    /// <summary>
    /// StellarSamples divides twice the log variation by this.
    /// </summary>
    public const double FluxChangePerSample = 0.02;
    private const double AnnulusMargin = 0.05;         // the rock may stand this far off an eccentric body's true orbit
    /// <summary>
    /// Gas bodies get their emitting radius scaled up by this factor.
    /// </summary>
    private const double GasRadiusMargin = 1.25;
    /// <summary>
    /// An eclipse is brief when crossing the shadow takes at most this fraction of a sample step.
    /// </summary>
    private const double BriefEclipseStepFraction = 0.25;
    /// <summary>
    /// Approaches stops bisecting at this depth, giving up to 64 intervals, and then assumes an
    /// approach.
    /// </summary>
    private const int MaxPassDepth = 6;
    /// <summary>
    /// Extra angular gap required between a held body and every star.
    /// </summary>
    private const double HeldClearanceRadians = 0.001;
    public const double HeldStarFluxFraction = 1e-3;  // of the radiation every other star puts there
    /// <summary>
    /// Added to eccentricity when bounding radial speed in DistanceRateBound.
    /// </summary>
    private const double RadialEccentricityMargin = 0.01;
    /// <summary>
    /// PhaseSamples gives this many samples per full period.
    /// </summary>
    public const int SamplesPerOrbit = 64;

    /// <summary>
    /// Upper bound on the flux reaching the craft anywhere in the radius range: the background,
    /// every radiating star and every radiating body.
    /// </summary>
    public static double PeakFlux(CelestialBody primary, double rMin, double rMax, IReadOnlyList<CelestialBody> bodies, IReadOnlyList<CelestialBody> stars)
        => PeakFlux(primary, rMin, rMax, bodies, stars, null);

    /// <summary>Likewise, and records the separations the bound assumes.</summary>
    public static double PeakFlux(CelestialBody primary, double rMin, double rMax, IReadOnlyList<CelestialBody> bodies, IReadOnlyList<CelestialBody> stars, List<Separation>? assumed)
    {
        // Cleared so the list holds only this bound's assumptions.
        assumed?.Clear();
        double flux = BackgroundFlux;
        for (var s = 0; s < stars.Count; s++)
            if (stars[s].RadiatesHeat)
            {
                // The nearest possible distance gives each star's largest flux.
                Range(primary, rMin, rMax, stars[s], out var sLo, out _);
                // The primary itself needs no separation, since its distance is the range itself.
                if (!ReferenceEquals(stars[s], primary)) assumed?.Add(new(primary, stars[s], rMin, rMax, sLo));
                flux += stars[s].RadiantFluxAt(sLo);
            }
        for (var i = 0; i < bodies.Count; i++)
        {
            if (bodies[i].IsBarycenter) continue;
            // RadiativePeak also appends the body-to-star separations its illumination bound
            // relies on.
            var bodyRadiance = RadiativePeak(bodies[i], stars, out var bodyRadius, assumed);
            if (!(bodyRadiance > 0)) continue;
            Range(primary, rMin, rMax, bodies[i], out var bodyLo, out _);
            if (!ReferenceEquals(bodies[i], primary)) assumed?.Add(new(primary, bodies[i], rMin, rMax, bodyLo));
            // Radiance is scaled by the hull view factor at the body's nearest possible distance.
            flux += bodyRadiance * PlanetaryEnvironment.HullViewFactor(bodyRadius, bodyLo);
        }
        return flux;
    }

    /// <summary>
    /// Collects the bodies whose shadow or radiation can matter somewhere in the radius range and,
    /// when a pass is given, that the craft can actually approach within it.
    /// </summary>
    public static void Select(CelestialBody primary, double rMin, double rMax, IReadOnlyList<CelestialBody> bodies, IReadOnlyList<CelestialBody> stars, List<CelestialBody> into, in Pass? pass = null)
    {
        into.Clear();
        // The floor is the weakest flux in the range: background plus each star at its farthest
        // distance.
        var floor = BackgroundFlux;
        for (var s = 0; s < stars.Count; s++)
            if (stars[s].RadiatesHeat)
            {
                Range(primary, rMin, rMax, stars[s], out _, out var far);
                floor += stars[s].RadiantFluxAt(far);
            }
        for (var i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (body.IsBarycenter) continue;
            Range(primary, rMin, rMax, body, out var near, out var far);
            // Distance out to which the body's disk can cover OcclusionDepth of a star's disk.
            // Example: body radius 1, star radius 100, star 1000 away gives 1000/(0.1414·100) ≈
            // 70.7.
            var mute = OcclusionReach(primary, rMin, rMax, body, stars);
            // A shadow the craft always crosses within a fraction of a sample step is dropped.
            if (mute > 0 && pass is { } p && EclipsesAreBrief(primary, body, Math.Min(mute, far), stars, p)) mute = 0;
            var reach = Math.Max(mute, RadiativeReach(body, stars, floor));
            // Skips bodies whose shadow and radiation both end before the nearest point of the
            // range.
            if (!(reach > 0) || near > reach) continue;
            // With a pass, bodies the craft cannot get within reach of during it are also dropped;
            // the primary is always kept.
            if (pass is { } pp && !ReferenceEquals(body, primary) && !CanApproach(primary, body, reach, pp)) continue;
            into.Add(body);
        }
    }


    public static int PhaseSamples(double dt, KeplerianElements elements)
    {
        var period = elements.Period;
        // Example: dt of half a period gives ceil(32) = 32. A non-positive or infinite period
        // forces int.MaxValue.
        return period > 0 && double.IsFinite(period) ? (int)Math.Clamp(Math.Ceiling(SamplesPerOrbit * dt / period), 1, int.MaxValue) : int.MaxValue;
    }

    /// <summary>
    /// Example: logVariation 0.1 gives ceil(0.2/0.02) = 10 samples, and never fewer than 1.
    /// </summary>
    public static int StellarSamples(double logVariation) => (int)Math.Clamp(Math.Ceiling(2 * logVariation / FluxChangePerSample), 1, int.MaxValue);

    private static double OcclusionReach(CelestialBody primary, double rMin, double rMax, CelestialBody body, IReadOnlyList<CelestialBody> stars)
    {
        var reach = 0.0;
        for (var s = 0; s < stars.Count; s++)
        {
            var star = stars[s];
            if (ReferenceEquals(star, body) || !star.RadiatesHeat || !(star.Radius > 0)) continue;
            Range(primary, rMin, rMax, star, out _, out var far);
            // Solves (Rb/x)² ≥ OcclusionDepth·(Rs/far)² for x, with the star at its farthest so
            // its disk is smallest.
            reach = Math.Max(reach, body.Radius * far / (Math.Sqrt(OcclusionDepth) * star.Radius));
        }
        return reach;
    }

    private static bool EclipsesAreBrief(CelestialBody primary, CelestialBody body, double reach, IReadOnlyList<CelestialBody> stars, in Pass pass)
    {
        // Without a positive sample step, no eclipse counts as brief.
        if (!(pass.SampleStep > 0)) return false;
        // If the body is the primary or one of its ancestors, the craft stays near it, so its
        // shadow is never brief.
        for (var anc = primary; anc != null; anc = anc.Parent)
            if (ReferenceEquals(anc, body)) return false;
        var width = body.Radius;
        for (var s = 0; s < stars.Count; s++)
        {
            var star = stars[s];
            if (ReferenceEquals(star, body) || !star.RadiatesHeat) continue;
            // Range from the body with an empty interval gives the nearest centre-to-centre
            // distance from body to star.
            Range(body, 0, 0, star, out var nearFlux, out _);
            if (!(nearFlux > 0)) return false;
            // The penumbra widens by (Rs+Rb)/d per unit of distance behind the body, so over reach
            // it adds reach·(Rs+Rb)/d to the body's radius.
            width = Math.Max(width, body.Radius + reach * (star.Radius + body.Radius) / nearFlux);
        }
        var near = pass.EphemerisStart;
        var craft = pass.Rails.StateAt(pass.TrajectoryStart).Velocity;
        // Relative speed of craft and body is taken only at the pass start, with the craft's
        // velocity added to the primary's.
        var relative = (primary.VelocityAtTime(near, pass.Motion) + craft - body.VelocityAtTime(near, pass.Motion)).Length;
        // Example: width 1e6 m, relative 1e4 m/s, step 1000 s gives 2e6 ≤ 2.5e6, so the eclipse is
        // brief.
        return 2 * width <= relative * BriefEclipseStepFraction * pass.SampleStep;
    }

    private static double RadiativeReach(CelestialBody body, IReadOnlyList<CelestialBody> stars, double reference)
    {
        var peak = RadiativePeak(body, stars, out var radius);
        if (!(peak > 0)) return 0;
        // The ratio of the ignorable flux to the body's peak radiance; at 0.5 or above the body
        // never matters.
        var bound = RadiativeFraction * reference / peak;
        if (bound >= 0.5) return 0;
        var discriminant = 4 * bound * (1 - bound);
        // 4b(1−b) reaches 1 at b=0.5, where reach equals the radius, and tends to 0 as b→0, where
        // reach grows without limit. Example: b=0.01 gives about 5.03 radii.
        return !(discriminant > 0) ? double.PositiveInfinity : radius / Math.Sqrt(discriminant);
    }

    private static double RadiativePeak(CelestialBody body, IReadOnlyList<CelestialBody> stars, out double radius, List<Separation>? assumed = null)
    {
        radius = 0;
        var radiation = body.Radiation;
        // Bodies without a radiation model or a positive authored luminosity emit nothing and
        // report radius 0.
        if (radiation is null || !(body.AuthoredLuminosity > 0)) return 0;
        var illumination = 0.0;
        for (var s = 0; s < stars.Count; s++)
        {
            var star = stars[s];
            if (!star.RadiatesHeat || ReferenceEquals(star, body)) continue;
            Range(body, 0, 0, star, out var nearFlux, out _);
            // The separation records that this star's nearest distance is assumed in the
            // illumination bound.
            assumed?.Add(new Separation(body, star, 0, 0, nearFlux));
            illumination += star.RadiantFluxAt(nearFlux);
        }
        var emission = PlanetaryEnvironment.InfraredEmission(radiation, illumination);
        // The emitting radius is the larger of the mean and the maximum surface radius, scaled for
        // gas bodies, plus the emission altitude scaled by AtmosphereHeightFactor.
        radius = Math.Max(body.Radius, body.MaxSurfaceRadiusUpperBound) * (body.Gas is null ? 1 : GasRadiusMargin) + radiation.EmissionAltitudeMetres * body.AtmosphereHeightFactor;
        // Four times the non-negative infrared emission plus the albedo-reflected share of
        // illumination.
        return 4 * (Math.Max(0, emission) + radiation.BondAlbedo * illumination);
    }

    /// <summary>
    /// Decides whether stars and relevant bodies can stay fixed at their end-of-step positions over
    /// [time, time+dt]. Star directions must turn at most maxStarTurnRadians, and the change in
    /// star flux must stay small. Each other body must stay clear of the range, stay faint, and
    /// stay angularly clear of every star.
    /// </summary>
    public static bool CanHoldBodies(CelestialBody primary, double rMin, double rMax, IReadOnlyList<CelestialBody> relevant, IReadOnlyList<CelestialBody> stars, double time, double dt, IBodyMotionSource motion, double maxStarTurnRadians)
    {
        if (!(rMax >= rMin) || !double.IsFinite(rMax) || !(dt >= 0)) return false;
        var end = time + dt;
        // The primary's end position stands for the craft; rMin and rMax cover the offset.
        var craft = primary.PositionAtTime(end, motion);
        // The reference is the weakest flux: background plus every star at its farthest distance.
        var background = BackgroundFlux;
        (bool primaryRadiates, double irradiation) held = default;
        for (var s = 0; s < stars.Count; s++)
            if (stars[s].RadiatesHeat)
            {
                Range(primary, rMin, rMax, stars[s], out _, out var maxDistance);
                background += stars[s].RadiantFluxAt(maxDistance);
            }

        for (var s = 0; s < stars.Count; s++)
        {
            var star = stars[s];
            if (!star.RadiatesHeat) continue;
            // A radiating primary star is flagged, and any other relevant body then fails the
            // check.
            if (ReferenceEquals(star, primary)) { held.primaryRadiates = true; continue; }
            var distance = (star.PositionAtTime(end, motion) - craft).Length;
            var relativeTravel = RelativeSpeedBound(primary, star) * dt;
            // The star's direction can turn by at most travel/(distance−travel). Example: distance
            // 1e11 m and travel 1e8 m give about 1.0e-3 rad.
            if (!(distance > relativeTravel) || !(relativeTravel / (distance - relativeTravel) <= maxStarTurnRadians)) return false;
            var nearDistance = DistanceRateBound(primary, star) * dt;
            if (!(distance > nearDistance)) return false;
            // Bounds the flux change from radial drift by the flux at the closest distance times
            // 2n/(d−n).
            held.irradiation += star.RadiantFluxAt(distance - nearDistance) * 2 * nearDistance / (distance - nearDistance);
        }
        // Total star flux change must stay within HeldStarFluxFraction of the weakest flux.
        if (!(held.irradiation <= HeldStarFluxFraction * background)) return false;

        for (var i = 0; i < relevant.Count; i++)
        {
            var body = relevant[i];
            if (ReferenceEquals(body, primary) || body.IsBarycenter) continue;
            if (held.primaryRadiates) return false;
            var craftToBody = body.PositionAtTime(end, motion) - craft;
            var distance = craftToBody.Length;
            var relativeTravel = RelativeSpeedBound(primary, body) * dt;
            var nearDistance = distance - relativeTravel;
            // The body must stay outside the craft's range sphere by at least its own radius for
            // the whole step.
            if (!(nearDistance > rMax + body.Radius)) return false;
            Range(primary, rMin, rMax, body, out var nearHeat, out _);
            // The heat distance is the larger of the hierarchy bound and the geometric near
            // distance less rMax.
            if (!HeldLightIsFaint(body, stars, background, Math.Max(nearHeat, nearDistance - rMax), relativeTravel, dt)) return false;
            // Adds the angular size of the craft's range, the body's angular radius and its
            // angular drift over the step.
            var heldClearance = Math.Asin(rMax / nearDistance) + Math.Asin(body.Radius / (nearDistance - rMax)) + relativeTravel / nearDistance;

            for (var starIndex = 0; starIndex < stars.Count; starIndex++)
            {
                var star = stars[starIndex];
                if (ReferenceEquals(star, body) || !star.RadiatesHeat) continue;
                var starToBody = star.PositionAtTime(end, motion) - craft;
                var starDistance = starToBody.Length;
                var starNear = starDistance - RelativeSpeedBound(primary, star) * dt;
                if (!(starNear > rMax + star.Radius)) return false;
                var minimumClearance = heldClearance + Math.Asin(rMax / starNear) + Math.Asin(star.Radius / (starNear - rMax)) + RelativeSpeedBound(primary, star) * dt / starNear + HeldClearanceRadians;
                // The angle between the body and star directions must exceed both clearances plus
                // HeldClearanceRadians, so the body cannot pass over the star.
                if (!(Math.Acos(Math.Clamp(craftToBody.Dot(starToBody) / (distance * starDistance), -1, 1)) > minimumClearance)) return false;
            }
        }
        return true;
    }

    private static bool HeldLightIsFaint(CelestialBody body, IReadOnlyList<CelestialBody> stars, double reference, double nearest, double travel, double dt)
    {
        var peak = RadiativePeak(body, stars, out var emitterRadius);
        if (!(peak > 0)) return true;
        // Gas bodies only need to stay beyond their radiative reach.
        if (body.Gas != null) return nearest > RadiativeReach(body, stars, reference);
        var closest = nearest - travel;
        // Fails once the body could reach its own emitting radius.
        if (!(closest > emitterRadius)) return false;
        var ratio = emitterRadius * emitterRadius / (closest * closest);
        // Relative change bound from the body's approach, with ratio (R/closest)² and step
        // travel/closest. Each star then adds 3·travel/(distance−travel) for its changing
        // illumination of the body.
        var change = (2 / Math.Sqrt(1 - ratio) + 1 + 4 * ratio * ratio) * travel / closest;
        for (var s = 0; s < stars.Count; s++)
        {
            var star = stars[s];
            if (!star.RadiatesHeat || ReferenceEquals(star, body)) continue;
            Range(body, 0, 0, star, out var starNear, out _);
            var starTravel = RelativeSpeedBound(body, star) * dt;
            if (!(starNear > starTravel)) return false;
            change += 3 * starTravel / (starNear - starTravel);
        }
        // The peak at the closest distance times the relative change must stay within
        // RadiativeFraction of the reference.
        return peak * PlanetaryEnvironment.HullViewFactor(emitterRadius, closest) * change <= RadiativeFraction * reference;
    }

    public static bool SeesOnlyPrimaryStar(CelestialBody primary, double rMin, IReadOnlyList<CelestialBody> relevant, IReadOnlyList<CelestialBody> stars)
        => relevant.Count == 0 && stars.Count == 1 && ReferenceEquals(stars[0], primary) && rMin > primary.AtmosphereOuterRadius;

    private static bool CanApproach(CelestialBody primary, CelestialBody body, double influence, in Pass pass)
    {
        // Infinite speed bounds assume an approach.
        var speed = RelativeSpeedBound(primary, body) + CraftSpeedBound(pass.Rails);
        return !double.IsFinite(speed) || Approaches(primary, body, influence, speed, pass, 0, pass.Duration, 0);
    }

    private static bool Approaches(CelestialBody primary, CelestialBody body, double influence, double speed, in Pass pass, double from, double to, int depth)
    {
        var mid = 0.5 * (from + to);
        var craft = pass.Rails.StateAt(pass.TrajectoryStart + mid).Position;
        var time = pass.EphemerisStart + mid;
        var distance = (primary.PositionAtTime(time, pass.Motion) + craft - body.PositionAtTime(time, pass.Motion)).Length;
        // The midpoint is already within influence.
        if (distance <= influence) return true;
        // Nothing in this half-interval can move fast enough to close the gap, so the branch is
        // pruned.
        if (distance - speed * 0.5 * (to - from) > influence) return false;
        if (depth >= MaxPassDepth) return true;
        // Splits the interval in two; the left half is tried first and short-circuits.
        return Approaches(primary, body, influence, speed, pass, from, mid, depth + 1) || Approaches(primary, body, influence, speed, pass, mid, to, depth + 1);
    }

    private static double DistanceRateBound(CelestialBody primary, CelestialBody star)
    {
        var craftVelocity = 0.0;
        // Lower ancestors add their full speed bound until the star is found as a parent.
        for (var anc = primary; anc.Parent != null; anc = anc.Parent)
        {
            if (!ReferenceEquals(anc.Parent, star)) { craftVelocity += BodySpeedBound(anc); continue; }
            var o = anc.Orbit;
            if (o is null || !o.IsElliptic || !(o.SemiLatusRectum > 0) || !(o.Mu > 0)) return double.PositiveInfinity;
            // Kepler radial speed peaks at e·sqrt(mu/p), widened by the eccentricity margin and
            // 5%.
            return craftVelocity + (o.Eccentricity + RadialEccentricityMargin) * Math.Sqrt(o.Mu / o.SemiLatusRectum) * 1.05;
        }
        // If the star is not a direct parent on the chain, this falls back to the full relative
        // speed.
        return RelativeSpeedBound(primary, star);
    }

    private static double CraftSpeedBound(RailsState rails)
    {
        // Periapsis speed is the fastest speed on the conic; the carried offset adds |ω|·|offset|.
        return PeriapsisSpeed(rails.Elements) + Math.Abs(rails.AngularVelocity0) * rails.CarriedOffset0.Length;
    }

    private static double RelativeSpeedBound(CelestialBody primary, CelestialBody body)
    {
        double speed = 0;
        // Walks up the primary's chain to the first ancestor that the body's chain also reaches,
        // summing both chains' speed bounds below it.
        for (var ancestor = primary; ancestor != null; ancestor = ancestor.Parent)
        {
            var shared = ChainSpeed(body, ancestor);
            if (!double.IsNaN(shared)) return speed + shared;
            if (ancestor.Parent == null) break;
            speed += BodySpeedBound(ancestor);
        }
        return double.PositiveInfinity;
    }

    private static double ChainSpeed(CelestialBody body, CelestialBody ancestor)
    {
        double speed = 0;
        for (var anc = body; anc != null; anc = anc.Parent)
        {
            if (ReferenceEquals(anc, ancestor)) return speed;
            if (anc.Parent == null) break;        // an unrelated root: no shared frame
            speed += BodySpeedBound(anc);
        }
        return double.NaN;
    }

    private static double BodySpeedBound(CelestialBody body)
    {
        var orbit = body.Orbit;
        // Non-elliptic orbits have no speed bound; elliptic ones get a 5% margin.
        return orbit is { IsElliptic: true } ? PeriapsisSpeed(orbit) * 1.05 : double.PositiveInfinity;
    }

    private static double PeriapsisSpeed(KeplerianElements orbit)
    {
        var periapsis = orbit.PeriapsisRadius;
        if (!(periapsis > 0) || !(orbit.Mu > 0)) return double.PositiveInfinity;
        // Vis-viva at periapsis; non-finite results are reported as infinite.
        var speed = Math.Sqrt(orbit.Mu * (2 / periapsis - 1 / orbit.SemiMajorAxis));
        return double.IsFinite(speed) ? speed : double.PositiveInfinity;
    }

    /// <summary>
    /// Carries the radial interval [lo, hi] about `from` up the parent chain, widening it by each
    /// ancestor's orbit annulus. It stops at the target, or at the parent the target orbits.
    /// </summary>
    private static void Range(CelestialBody from, double lo, double hi, CelestialBody target, out double nearest, out double farthest)
    {
        for (var anc = from; anc != null; anc = anc.Parent)
        {
            // The target is an ancestor, so the current interval is the distance to it.
            if (ReferenceEquals(anc, target)) { nearest = lo; farthest = hi; return; }
            if (ReferenceEquals(target.Parent, anc))
            {
                if (Annulus(target, out var orbitLo, out var orbitHi))
                {
                    // Example: orbit [10, 12] with lo=1, hi=2 gives nearest max(0, 8, −11) = 8 and
                    // farthest 14.
                    nearest = Math.Max(0, Math.Max(orbitLo - hi, lo - orbitHi));
                    farthest = hi + orbitHi;
                    return;
                }
                nearest = 0;
                farthest = double.PositiveInfinity;
                return;
            }
            if (anc.Parent == null) break;
            if (Annulus(anc, out var ancLo, out var ancHi))
            {
                var nextLo = Math.Max(0, Math.Max(ancLo - hi, lo - ancHi));
                hi += ancHi;
                lo = nextLo;
            }
            else
            {
                // An unbounded ancestor orbit loses all distance information.
                lo = 0;
                hi = double.PositiveInfinity;
            }
        }
        // No shared parent was found, so the distance is unbounded.
        nearest = 0;
        farthest = double.PositiveInfinity;
    }

    private static bool Annulus(CelestialBody body, out double lo, out double hi)
    {
        lo = 0;
        hi = double.PositiveInfinity;
        var orbit = body.Orbit;
        // Only ellipses with finite apoapsis give an annulus.
        if (orbit is not { IsElliptic: true }) return false;
        var periapsis = orbit.PeriapsisRadius;
        var apoapsis = orbit.ApoapsisRadius;
        if (!(periapsis >= 0) || !double.IsFinite(apoapsis)) return false;
        // Example: periapsis 100 and apoapsis 200 give [95, 210].
        lo = periapsis * (1 - AnnulusMargin);
        hi = apoapsis * (1 + AnnulusMargin);
        return true;
    }
}
