using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;

namespace GarleZa.Core.Hud;

/// <summary>
/// Orbit figures for the HUD: apsides, period, eccentricity, time to impact against the body's
/// contact surface, and the next sphere-of-influence change. The SOI prediction is cached for one
/// vessel and recomputed when the vessel, its primary or its rails change, every
/// <see cref="SoiRefreshCalls"/> calls, or once a predicted change has passed.
/// </summary>
public sealed class OrbitSummarySampler
{
    /// <summary>Number of evenly spaced samples across the impact horizon.</summary>
    public const int ImpactSamples = 64;

    private const int ImpactRefineIterations = 32;

    private const double ImpactToleranceSeconds = 1e-3; // sim seconds

    /// <summary>Calls between forced SOI recomputations.</summary>
    public const int SoiRefreshCalls = 10;

    public OrbitSummary Sample(WorldState world, Vessel vessel)
    {
        // Every figure starts as NaN, so anything not filled in below reads as missing rather than
        // zero.
        var summary = new OrbitSummary
        {
            ApoapsisAltitude = double.NaN,
            PeriapsisAltitude = double.NaN,
            TimeToApoapsis = double.NaN,
            TimeToPeriapsis = double.NaN,
            PeriodSeconds = double.NaN,
            Eccentricity = double.NaN,
            SemiMajorAxis = double.NaN,
            TimeToImpact = double.NaN,
            TimeToSoiChange = double.NaN,
            SoiChangeEvalTime = double.NaN,
        };

        CelestialBody body = vessel.PrimaryBody;
        Vec2D position = vessel.State.Position;
        Vec2D velocity = vessel.State.Velocity;
        summary.BodyId = body.Id;

        Vec2D orbitalVelocity = world.NavigationVelocity(vessel);
        summary.OrbitalSpeed = orbitalVelocity.Length;
        summary.SurfaceSpeed = summary.OrbitalSpeed;

        // This returns before any orbit figure is filled and before the SOI cache is touched.
        // FillSoi relies on this.
        if (world.Galaxy.IsInterstellar(vessel.Id))
            return summary;

        double mu = world.EffectiveMu(body);
        double radius = position.Length;
        // The negated tests also reject NaN.
        if (!(mu > 0.0) || !(radius > 0.0) || !double.IsFinite(radius))
            return summary;

        var readout = new ReadoutSample
        {
            ApoapsisAltitude = double.NaN,
            PeriapsisAltitude = double.NaN,
            SecondsToApoapsis = double.NaN,
            SecondsToPeriapsis = double.NaN,
            PeriodSeconds = double.NaN,
            Eccentricity = double.NaN,
        };
        ReadoutSampler.FillOrbit(ref readout, vessel, mu);

        // Specific orbital energy: ½|v|² − μ/r. Negative is bound, positive escaping.
        double specificEnergy = 0.5 * velocity.LengthSquared - mu / radius;
        summary.HasOrbit = true;
        summary.Bound = specificEnergy < 0.0;
        summary.Eccentricity = readout.Eccentricity;
        summary.Hyperbolic = !summary.Bound && readout.Eccentricity > 1.0;
        // Exactly zero energy gives an infinite semi-major axis, and escaping orbits get a
        // negative one. For example, μ = 3.986e14, r = 7e6 m and v ≈ 7546 m/s give ε ≈ −2.847e7
        // and a ≈ 7.0e6 m.
        summary.SemiMajorAxis = specificEnergy != 0.0
            ? -mu / (2.0 * specificEnergy)
            : double.PositiveInfinity;
        summary.PeriapsisAltitude = readout.PeriapsisAltitude;
        summary.TimeToPeriapsis = readout.SecondsToPeriapsis;
        // Apoapsis and period are kept only for a bound orbit. Otherwise they stay NaN.
        if (summary.Bound)
        {
            summary.ApoapsisAltitude = readout.ApoapsisAltitude;
            summary.TimeToApoapsis = readout.SecondsToApoapsis;
            summary.PeriodSeconds = readout.PeriodSeconds;
        }

        // Impact: only when the periapsis lies below the highest possible surface and the vessel
        // is in free flight, not resting on or touching the ground.
        if (readout.PeriapsisAltitude + body.Radius < body.MaxSurfaceRadiusUpperBound
            && !vessel.Sleeping && !vessel.TouchingSurface && !vessel.TouchedSurfaceLastTick)
        {
            // A NaN horizon, when neither the time to periapsis nor the period is positive, makes
            // TimeToImpact return null.
            double? impact = TimeToImpact(body, position, velocity, mu, ImpactHorizon(in summary));
            if (impact is { } time)
            {
                summary.Suborbital = true;
                summary.TimeToImpact = time;
            }
        }

        FillSoi(world, vessel, mu, ref summary);
        return summary;
    }

    private static double ImpactHorizon(in OrbitSummary summary)
    {
        // Time to periapsis first; the period is the fallback.
        if (double.IsFinite(summary.TimeToPeriapsis) && summary.TimeToPeriapsis > 0.0)
            return summary.TimeToPeriapsis;
        if (double.IsFinite(summary.PeriodSeconds) && summary.PeriodSeconds > 0.0)
            return summary.PeriodSeconds;
        return double.NaN;
    }

    /// <summary>
    /// Propagates the state forward in <see cref="ImpactSamples"/> even steps and returns the
    /// first time its clearance above the body's contact surface reaches zero, refined by
    /// bisection between the last clear sample and the first one below.
    /// </summary>
    /// <param name="horizon">Sim seconds to sample across; a non-positive or non-finite horizon
    /// predicts nothing.</param>
    /// <returns>The earliest surface crossing within <paramref name="horizon"/>, zero when the
    /// start state itself is at or beneath the surface, or null (also when propagation fails).</returns>
    public static double? TimeToImpact(
        CelestialBody body, Vec2D position, Vec2D velocity, double mu, double horizon)
    {
        if (!(horizon > 0.0) || !double.IsFinite(horizon))
            return null;

        // A start at or beneath the surface reports an impact of zero without propagating.
        if (Clearance(body, position) <= 0.0)
            return 0.0;

        // For example, a 640 s horizon samples every 10 s. Bisecting a 10 s bracket drops below
        // the 1 ms tolerance after 14 halvings, well inside the 32-iteration cap.
        double stride = horizon / ImpactSamples;
        double lastClear = 0.0; // the start is already known to be clear
        for (int i = 1; i <= ImpactSamples; i++)
        {
            double t = i * stride;
            OrbitState? state = OrbitSolver.PropagateUniversal(position, velocity, mu, t);
            if (state is not { } s)
                return null;
            if (Clearance(body, s.Position) > 0.0)
            {
                lastClear = t;
                continue;
            }

            // Bisect the crossing between the last clear sample and this one.
            double low = lastClear;
            double high = t;
            for (int iteration = 0; iteration < ImpactRefineIterations && high - low > ImpactToleranceSeconds; iteration++)
            {
                double mid = 0.5 * (low + high);
                OrbitState? probe = OrbitSolver.PropagateUniversal(position, velocity, mu, mid);
                if (probe is not { } p)
                    break;
                if (Clearance(body, p.Position) > 0.0)
                    low = mid;
                else
                    high = mid;
            }

            // `high` is the contact end of the bracket, so the reported time is never before a
            // sampled contact.
            return high;
        }

        return null;
    }

    /// <summary>
    /// Clearance in metres above the body's contact surface — negative beneath it. Above
    /// <c>MaxSurfaceRadiusUpperBound</c> the distance to that bound is returned instead of looking
    /// up the surface; the sign is the same either way.
    /// </summary>
    private static double Clearance(CelestialBody body, Vec2D position)
    {
        double radius = position.Length;
        // Above the bound the surface lookup is skipped. Both forms are positive there.
        if (radius > body.MaxSurfaceRadiusUpperBound)
            return radius - body.MaxSurfaceRadiusUpperBound;
        return radius - body.ContactRadiusAt(Math.Atan2(position.Y, position.X));
    }

    /// <summary>
    /// This starts at half the minimum so that `_call - _soiBuiltCall` can't overflow on the first
    /// call. The difference is then far above SoiRefreshCalls, which forces a compute.
    /// </summary>
    private long _soiBuiltCall = long.MinValue / 2;
    private RailsState? _soiRails;
    private string? _soiVesselId;
    private CelestialBody? _soiPrimary;
    private long _call;
    private SoiChangeKind _soiKind;
    private string? _soiBodyId;
    private double _soiEvalTime = double.NaN;

    /// <summary>Number of SOI recomputations so far. Exposed for tests.</summary>
    public long SoiComputeCount { get; private set; }

    /// <summary>
    /// Clears the SOI cache keys, so the next <see cref="Sample"/> recomputes the SOI change.
    /// </summary>
    public void Reset()
    {
        _soiRails = null;
        _soiVesselId = null;
        _soiPrimary = null;
        _soiBuiltCall = long.MinValue / 2;
    }

    /// <summary>
    /// Fills the next SOI change — an entry into a child body's SOI if it comes first, otherwise
    /// the exit from the current one — as an eval time and the delta to it from now. Reuses the
    /// cached prediction while its keys still match.
    /// </summary>
    private void FillSoi(WorldState world, Vessel vessel, double mu, ref OrbitSummary summary)
    {
        _call++;
        RailsState? rails = vessel.Rails;
        double now = world.EvalTime; // the caller already early-outs an interstellar vessel
        // Bodies and rails are compared by reference, not by value. A null rails state doesn't
        // block reuse.
        bool caching = ReferenceEquals(_soiPrimary, vessel.PrimaryBody)
                       && vessel.Id == _soiVesselId
                       && _call - _soiBuiltCall < SoiRefreshCalls
                       && (rails is null || ReferenceEquals(rails, _soiRails))
                       && (_soiKind == SoiChangeKind.None || !(_soiEvalTime <= now)); // a change stays valid only while it is ahead
        if (!caching)
        {
            ComputeSoi(world, vessel, mu, now);
            SoiComputeCount++;
            _soiRails = rails;
            _soiVesselId = vessel.Id;
            _soiPrimary = vessel.PrimaryBody;
            _soiBuiltCall = _call;
        }

        if (_soiKind == SoiChangeKind.None)
            return; // no SOI change predicted

        summary.SoiChange = _soiKind;
        summary.SoiBodyId = _soiBodyId;
        summary.SoiChangeEvalTime = _soiEvalTime;
        summary.TimeToSoiChange = _soiEvalTime - now;
    }

    private void ComputeSoi(WorldState world, Vessel vessel, double mu, double now)
    {
        // Cleared first, so a failed compute leaves no prediction instead of a stale one.
        _soiKind = SoiChangeKind.None;
        _soiBodyId = null;
        _soiEvalTime = double.NaN;

        CelestialBody body = vessel.PrimaryBody;
        KeplerianElements? el = OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, mu);
        if (el is null)
            return;

        GravityParameters gravity = world.Gravity;
        PatchedConicsPrediction? prediction =
            PatchedConicsPredictor.PredictExit(el, body, now, gravity);
        // This is a delta from now. It bounds the entry search to this patch, or is null when no
        // exit is predicted.
        double? patchEnd = prediction is null ? null : prediction.ExitEvalTime - now;

        // An entry counts only if it comes before the exit from this patch.
        PatchedConicsEntry? entry = PatchedConicsPredictor.PredictEntry(
            el, body, now, world.SolarSystem.Bodies, patchEnd, gravity);
        // The comparison is strict, so an entry at the same time as the exit counts as the exit.
        if (entry is not null && (prediction is null || entry.EntryEvalTime < prediction.ExitEvalTime))
        {
            _soiKind = SoiChangeKind.Entry;
            _soiBodyId = entry.EntryPrimary.Id;
            _soiEvalTime = entry.EntryEvalTime;
        }
        else if (prediction is not null)
        {
            _soiKind = SoiChangeKind.Exit;
            _soiBodyId = prediction.PostPrimary.Id;
            _soiEvalTime = prediction.ExitEvalTime;
        }
    }
}
