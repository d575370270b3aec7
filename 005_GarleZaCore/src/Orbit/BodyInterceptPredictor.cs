using System;
using System.Buffers;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Finds a burn that intercepts a target body: the time at which a single prograde/retrograde velocity change puts
/// the spacecraft on a transfer whose far apsis meets the target inside its sphere of influence.
/// </summary>
public static partial class BodyInterceptPredictor
{
    private const int CoarseSamples = 256;
    private const int RefineIterations = 30;
    private const double RefineToleranceSeconds = 0.5;

    /// <summary>Bracket half-width, as a fraction of the look-ahead, when a hint time is supplied.</summary>
    private const double HintBracketFraction = 0.06;

    /// <summary>Fraction by which the sweep's refined miss must beat the hinted one before the hint is dropped.</summary>
    private const double HintMargin = 0.2;

    /// <summary>Below this eccentricity the vessel "apsis" is a point, so the apsis window cannot distinguish zones.</summary>
    private const double ApsisWindowMinEccentricity = 0.05;

    /// <summary>Fractional slack over the apsis tangent Δv that still counts as the cheap zone around the apsis.</summary>
    private const double ApsisWindowDvTolerance = 0.25;

    /// <summary>
    /// Fixed Δv allowance added to the cheap-zone threshold, scaled by <see cref="ApsisWindowDvFloor(double)"/>.
    /// </summary>
    private const double ApsisWindowDvFloorMetresPerSecond = 40.0;

    /// <summary>Cap on the apsis passes swept, and on the anomaly steps that measure the cheap zone.</summary>
    private const int ApsisWindowMaxPasses = 64;

    /// <summary>Turns of pass-to-pass phase drift the apsis sweep covers before the phase solve takes over.</summary>
    private const double ApsisWindowPhaseCycles = 1.3;

    /// <summary>Target revolutions the apsis sweep spans at least.</summary>
    private const double ApsisWindowMinTargetCycles = 6.0;

    /// <summary>Fraction above the apsis tangent Δv within which a pass's cheapest window ends the sweep.</summary>
    private const double ApsisOptimalShare = 0.02;

    /// <summary>Multiple of the coarse sweep that the reaching scan covers.</summary>
    private const int ReachingScanLookaheads = 4;

    /// <summary>Arrival-error probes per target period across one pass window.</summary>
    private const int ApsisPassSamplesPerTargetPeriod = 12;

    /// <summary>Clamp on the pass probes above.</summary>
    private const int ApsisPassMaxSamples = 192;

    /// <summary>Cap on the phase solve's iterations and on the pass index it tries.</summary>
    private const int PhaseSolveMaxPasses = 512;

    /// <summary>
    /// Returns null for non-elliptic orbits, a non-finite or non-positive μ, differing primaries
    /// when no μ is given, a bad vessel period or target semi-major axis, or a non-positive
    /// lookahead.
    /// </summary>
    public static BodyInterceptPrediction? FindInterceptBurn(
        KeplerianElements vesselOrbit,
        double vesselEpochSimTime,
        KeplerianElements targetOrbit,
        double targetEpochSimTime,
        double currentSimTime,
        double targetSoiRadius,
        double? lookaheadSeconds = null,
        double? hintBurnTime = null,
        int coarseSamples = CoarseSamples,
        bool preferApsisBurn = false,
        double orbitalSpeedFactor = 1.0,
        double? centralMu = null,
        bool compareFutureWindows = false,
        Func<double, OrbitState>? targetMotion = null,
        Func<double, OrbitState>? vesselMotion = null,
        Func<BodyInterceptPrediction, bool>? accept = null,
        double availableDeltaV = 0.0)
    {
        if (!vesselOrbit.IsElliptic || !targetOrbit.IsElliptic)
        {
            return null;
        }
        var mu = centralMu ?? vesselOrbit.Mu;
        if (!double.IsFinite(mu) || mu <= 0.0)
        {
            return null;
        }
        // An explicit centralMu skips this check; otherwise the two μ values must agree to one
        // part in 10⁹.
        if (centralMu is null && Math.Abs(mu - targetOrbit.Mu) > mu * 1e-9)
        {
            return null; // Different gravitational primaries — not reachable by a reference-preserving change.
        }
        var vesselPeriod = vesselOrbit.Period;
        if (!double.IsFinite(vesselPeriod) || vesselPeriod <= 0.0)
        {
            return null;
        }
        var rTarget = targetOrbit.SemiMajorAxis;
        if (rTarget <= 0.0)
        {
            return null;
        }

        // The default lookahead is one synodic period, and never less than one vessel period.
        var lookahead = lookaheadSeconds ?? DefaultLookahead(vesselOrbit, targetOrbit);
        if (lookahead <= 0.0 || !double.IsFinite(lookahead))
        {
            return null;
        }

        var ctx = new Context(vesselOrbit, vesselEpochSimTime, targetOrbit, targetEpochSimTime, mu, rTarget, orbitalSpeedFactor, targetMotion, vesselMotion)
        {
            Accept = accept,
            AvailableDeltaV = availableDeltaV
        };

        // When future windows are compared, the apsis burn only joins the comparison instead of ending the search.
        var apsisWindowBurn = preferApsisBurn ? FindApsisWindowBurn(ctx, currentSimTime, targetSoiRadius) : null;
        if (apsisWindowBurn is not null && !compareFutureWindows)
        {
            return apsisWindowBurn;
        }

        // Sweep spacing: 256 samples over a 25,600 s lookahead gives 100 s.
        var step = lookahead / coarseSamples;

        (double Time, double Miss)? hintedBracket = null;
        // A hint outside the horizon is ignored.
        if (hintBurnTime is { } hint && hint >= currentSimTime && hint <= currentSimTime + lookahead)
        {
            // ±6% of the lookahead, clipped to the horizon: a 10,000 s lookahead gives a ±600 s
            // bracket around the hint.
            var margin = lookahead * HintBracketFraction;
            hintedBracket = GoldenSection(ctx,
                Math.Max(currentSimTime, hint - margin),
                Math.Min(currentSimTime + lookahead, hint + margin));
        }

        // Pooled; a rented array is at least the requested size and its tail holds stale data.
        var coarseMiss = ArrayPool<double>.Shared.Rent(coarseSamples + 1);
        try
        {
            // Sweep the horizon, keep the best bracket; score only the refined result.
            var bestMiss = double.PositiveInfinity;
            var bestT = currentSimTime;
            // Inclusive bound, so coarseSamples + 1 samples cover both ends of the horizon,
            // matching the rented length.
            for (var i = 0; i <= coarseSamples; i++)
            {
                var t = currentSimTime + i * step;
                var miss = Miss(ctx, t);
                coarseMiss[i] = miss;
                // Strict comparison keeps the earliest sample on ties.
                if (miss < bestMiss)
                {
                    bestMiss = miss;
                    bestT = t;
                }
            }

            // Refine within one step either side of the best sample, clipped to the horizon.
            var lo = Math.Max(currentSimTime, bestT - step);
            var hi = Math.Min(currentSimTime + lookahead, bestT + step);
            var refined = GoldenSection(ctx, lo, hi);
            // The hint survives unless the sweep beats it by more than 20%: against a hinted 1,000
            // km miss, the sweep must come in under 800 km.
            if (hintedBracket is { Miss: var hintMiss } &&
                refined.Miss > hintMiss * (1.0 - HintMargin))
            {
                refined = hintedBracket.Value;
            }

            var burn = Build(ctx, refined.Time, targetSoiRadius);

            // This path returns before the early accept and the reaching scan below; the finally
            // block still returns the array.
            if (compareFutureWindows)
            {
                return FindEfficientWindow(ctx, currentSimTime, targetSoiRadius, lookahead, burn, apsisWindowBurn);
            }

            // With preferApsisBurn set, even an accepted reaching burn goes through the scan.
            if (!preferApsisBurn && burn.InSoi && Accepts(ctx, burn))
            {
                return burn;
            }

            // The best sampled burn does not settle it: examine every local minimum of the sweep for one that reaches.
            var scanned = ReachingScanWindow(ctx, currentSimTime, step, coarseSamples, targetSoiRadius, burn,
                new ReadOnlySpan<double>(coarseMiss, 0, coarseSamples + 1));
            // With nothing from the scan, a miss is still returned as the closest approach, but an
            // in-sphere burn that was not taken yields null.
            return scanned ?? (burn.InSoi ? null : burn);
        }
        finally
        {
            // Sits in finally so the array goes back to the pool on every return path.
            ArrayPool<double>.Shared.Return(coarseMiss);
        }
    }

    /// <summary>
    /// Refines every local minimum of the miss across a horizon of several revolutions and lets the window choice
    /// pick among those that reach; with none reaching, returns the closest accepted miss.
    /// </summary>
    private static BodyInterceptPrediction? FindEfficientWindow(
        Context ctx,
        double start,
        double captureRadius,
        double lookahead,
        BodyInterceptPrediction seed,
        BodyInterceptPrediction? apsisCandidate)
    {
        var reaching = new List<BodyInterceptPrediction>();
        BodyInterceptPrediction? closestMiss = null;
        // Candidates with a non-finite miss or no finite Δv are dropped. Reaching ones are not
        // filtered by Accept here; the window choice receives it instead.
        void Consider(BodyInterceptPrediction candidate)
        {
            if (!double.IsFinite(candidate.MissDistance) ||
                candidate.BurnDeltaV is not { } dv || !double.IsFinite(dv))
            {
                return;
            }
            if (candidate.InSoi)
            {
                reaching.Add(candidate);
            }
            else if (reaching.Count == 0 &&
                (closestMiss is null || candidate.MissDistance < closestMiss.MissDistance) &&
                Accepts(ctx, candidate))
            {
                // Misses only matter while nothing reaches.
                closestMiss = candidate;
            }
        }
        Consider(seed);
        if (apsisCandidate is not null)
        {
            Consider(apsisCandidate);
        }

        var vesselPeriod = ctx.VesselOrbit.Period;
        var targetPeriod = ctx.TargetOrbit.Period;
        // At least the lookahead and six periods of the slower body, at most 64 vessel periods.
        // Vessel 5,000 s, target 20,000 s, lookahead 30,000 s: max(30,000, 120,000) = 120,000 s,
        // under the 320,000 s cap.
        var horizon = Math.Min(64.0 * vesselPeriod, Math.Max(lookahead, 6.0 * Math.Max(vesselPeriod, targetPeriod)));
        // 64 samples per shorter period, clamped to 256–8192; the example gives ceil(64 × 120,000
        // / 5,000) = 1,536.
        var scanSamples = (int)Math.Clamp(
            Math.Ceiling(64.0 * horizon / Math.Min(vesselPeriod, targetPeriod)), 256, 8192);
        var scanStep = horizon / scanSamples;

        // Sliding three-sample window of previous, current and next misses.
        var previousMiss = Miss(ctx, start);
        var currentMiss = Miss(ctx, start + scanStep);
        // The horizon ends can never pass the interior minimum test, so both are considered
        // directly.
        Consider(Build(ctx, start, captureRadius));
        for (var i = 1; i < scanSamples; i++)
        {
            var nextMiss = Miss(ctx, start + (i + 1) * scanStep);
            // Non-strict on both sides, so a flat stretch counts as a minimum.
            if (double.IsFinite(currentMiss) && currentMiss <= previousMiss && currentMiss <= nextMiss)
            {
                // The bracket spans both neighbouring samples.
                var refined = GoldenSection(ctx, start + (i - 1) * scanStep, start + (i + 1) * scanStep);
                Consider(Build(ctx, refined.Time, captureRadius));
            }
            previousMiss = currentMiss;
            currentMiss = nextMiss;
        }
        Consider(Build(ctx, start + horizon, captureRadius));
        if (reaching.Count == 0)
        {
            return closestMiss;
        }
        // Handed to the window choice in burn-time order.
        reaching.Sort((a, b) => a.BurnTime.CompareTo(b.BurnTime));
        return WindowChoice.Choose(reaching, ctx.Accept, ctx.AvailableDeltaV, ctx.OrbitalSpeed);
    }

    private static double DefaultLookahead(KeplerianElements vessel, KeplerianElements target)
    {
        var vesselPeriod = vessel.Period;
        var targetPeriod = target.Period;
        if (!double.IsFinite(vesselPeriod) || !double.IsFinite(targetPeriod) ||
            vesselPeriod <= 0.0 || targetPeriod <= 0.0)
        {
            // Zero makes the caller return null.
            return 0.0;
        }

        // Synodic period is Tv·Tt / |Tv − Tt|: 5,000 s and 6,000 s give 30,000 s. Periods within
        // 10⁻⁹ s of each other would make it unbounded, so two vessel periods are used instead.
        var synodic = Math.Abs(vesselPeriod - targetPeriod);
        var synodicPeriod = synodic < 1e-9 ? vesselPeriod * 2.0 : vesselPeriod * targetPeriod / synodic;
        return Math.Max(synodicPeriod, vesselPeriod);
    }

    /// <summary>The cheap-zone Δv allowance, scaled by the orbital speed factor (one when that is not finite and positive).</summary>
    internal static double ApsisWindowDvFloor(double orbitalSpeedFactor)
    {
        // A factor of 0.5 gives a 20 m/s floor.
        var factor = double.IsFinite(orbitalSpeedFactor) && orbitalSpeedFactor > 0.0 ? orbitalSpeedFactor : 1.0;
        return ApsisWindowDvFloorMetresPerSecond * factor;
    }

    /// <summary>
    /// When the vessel's orbit lies wholly inside or outside the target's, sweeps passes through the vessel apsis
    /// facing the target for reaching windows in the cheap zone around it, then falls back to the phase solve.
    /// Returns null on any other geometry.
    /// </summary>
    private static BodyInterceptPrediction? FindApsisWindowBurn(Context ctx, double currentSimTime, double targetSoiRadius)
    {
        var vessel = ctx.VesselOrbit;
        // Below 0.05 eccentricity the cheap zone cannot single out a pass, and the caller falls
        // back to the sweep.
        if (vessel.Eccentricity < ApsisWindowMinEccentricity)
        {
            return null;
        }

        var target = ctx.TargetOrbit;
        bool outward;
        // Outward only when the target's periapsis lies beyond the vessel's apoapsis; inward only
        // when its apoapsis lies inside the vessel's periapsis.
        if (target.PeriapsisRadius > vessel.ApoapsisRadius)
        {
            outward = true;
        }
        else if (target.ApoapsisRadius < vessel.PeriapsisRadius)
        {
            outward = false;
        }
        else
        {
            return null; // The orbits cross.
        }

        var vesselPeriod = vessel.Period;
        var targetPeriod = target.Period;
        if (!double.IsFinite(vesselPeriod) || vesselPeriod <= 0.0 ||
            !double.IsFinite(targetPeriod) || targetPeriod <= 0.0)
        {
            return null;
        }

        // Burn at periapsis to rise outward, at apoapsis to drop inward.
        var probed = outward ? 0.0 : Math.PI;
        // Time from the epoch anomaly forward to the chosen apsis.
        var tOffset = OrbitSolver.TimeForwardFromTheta(vessel, vessel.TrueAnomalyAtEpoch, probed);
        if (!double.IsFinite(tOffset))
        {
            return null;
        }
        var tPassFirst = ctx.VesselEpochSimTime + tOffset;
        // Whole periods forward until the pass is no earlier than now.
        while (tPassFirst < currentSimTime)
        {
            tPassFirst += vesselPeriod;
        }

        // A zero or non-finite half-width means no anomaly off the apsis stays cheap, so there is
        // no zone to sweep.
        var halfWindow = CheapZoneHalfWindow(ctx, vessel, outward, out var thresholdDeltaV);
        if (!(halfWindow > 0.0) || !double.IsFinite(halfWindow))
        {
            return null;
        }

        // The previous pass's window may still reach past the present.
        if (tPassFirst - vesselPeriod + halfWindow > currentSimTime)
        {
            tPassFirst -= vesselPeriod;
        }

        // Phase the target advances per vessel pass, and the passes needed to cover the phase cycles and target revolutions.
        var advance = Math.Abs(Math.IEEERemainder(2.0 * Math.PI * vesselPeriod / targetPeriod, 2.0 * Math.PI));
        // The advance is the target's phase gain per vessel period, folded into [0, π]. Vessel
        // 5,000 s, target 20,000 s: advance π/2, phasePasses ceil(2.6π / (π/2)) = 6,
        // targetCyclePasses ceil(6 × 4) = 24, so 24 passes. With no drift the cap of 64 is used.
        var phasePasses = advance > 1e-9 ? (int)Math.Ceiling(2.0 * Math.PI * ApsisWindowPhaseCycles / advance) : ApsisWindowMaxPasses;
        var targetCyclePasses = (int)Math.Ceiling(ApsisWindowMinTargetCycles * targetPeriod / vesselPeriod);
        // At least one pass and at most 64.
        var passes = Math.Clamp(Math.Max(phasePasses, targetCyclePasses), 1, ApsisWindowMaxPasses);
        // A pass whose cheapest window is within 2% of the apsis tangent Δv ends the sweep: 1,000
        // m/s gives 1,020 m/s.
        var stopDeltaV = thresholdDeltaV * (1.0 + ApsisOptimalShare);

        var tPass = tPassFirst;
        var candidates = new List<BodyInterceptPrediction>();
        for (var pass = 0; pass < passes; pass++)
        {
            var passMinimum = CollectPassWindows(ctx, tPass, halfWindow, currentSimTime, targetSoiRadius, candidates);
            // A pass with no window reports infinity, so it never stops the sweep.
            if (passMinimum <= stopDeltaV)
            {
                break;
            }

            tPass += vesselPeriod;
        }

        if (candidates.Count > 0)
        {
            // The choice may decline every candidate, which leaves the phase solve.
            if (WindowChoice.Choose(candidates, ctx.Accept, ctx.AvailableDeltaV, ctx.OrbitalSpeed) is { } window)
            {
                return window;
            }
        }

        // The phase solve starts at pass index passes, past the swept range.
        return PhaseSolveApsisPass(ctx, tPassFirst, vesselPeriod, passes, halfWindow, currentSimTime, targetSoiRadius);
    }

    /// <summary>
    /// Scans <see cref="ReachingScanLookaheads"/> times the coarse sweep for every local miss minimum that reaches the
    /// sphere of influence, adds the sweep's own burn in time order unless one lies within a step of it, and lets
    /// the window choice pick.
    /// </summary>
    private static BodyInterceptPrediction? ReachingScanWindow(
        Context ctx,
        double start,
        double step,
        int samples,
        double targetSoiRadius,
        BodyInterceptPrediction scanned,
        ReadOnlySpan<double> firstLookahead)
    {
        var windows = new List<BodyInterceptPrediction>();
        // Counts intervals; only the first samples + 1 misses come from the coarse sweep.
        var scanEnd = samples * ReachingScanLookaheads;

        // Reuse the coarse sweep's misses where they exist.
        var lead = firstLookahead.Length > 0 ? firstLookahead[0] : Miss(ctx, start);
        // Lead, current and lag are the earlier, middle and later samples of a three-point window.
        var current = firstLookahead.Length > 1 ? firstLookahead[1] : Miss(ctx, start + step);
        for (var i = 1; i < scanEnd; i++)
        {
            // Past the coarse sweep the miss is computed afresh.
            var lag = i + 1 < firstLookahead.Length ? firstLookahead[i + 1] : Miss(ctx, start + (i + 1) * step);
            if (current <= lead && current <= lag && double.IsFinite(current))
            {
                var refined = GoldenSection(ctx, start + (i - 1) * step, start + (i + 1) * step);
                // Checks the refined miss before building the full prediction.
                if (refined.Miss < targetSoiRadius)
                {
                    var burn = Build(ctx, refined.Time, targetSoiRadius);
                    if (burn.InSoi && burn.BurnDeltaV is not null)
                    {
                        windows.Add(burn);
                    }
                }
            }
            lead = current;
            current = lag;
        }

        // The coarse sweep's own burn joins only if it reaches and is priced.
        if (scanned.InSoi && scanned.BurnDeltaV is not null)
        {
            var insertAt = windows.Count;
            var duplicate = false;
            // Windows were added in ascending time. Walking down leaves insertAt at the earliest
            // later window, which keeps the list time-ordered. Any window within one step marks
            // the seed a duplicate.
            for (var i = windows.Count - 1; i >= 0; i--)
            {
                duplicate |= Math.Abs(windows[i].BurnTime - scanned.BurnTime) <= step;
                if (windows[i].BurnTime > scanned.BurnTime)
                {
                    insertAt = i;
                }
            }
            if (!duplicate)
            {
                windows.Insert(insertAt, scanned);
            }
        }

        return windows.Count == 0 ? null : WindowChoice.Choose(windows, ctx.Accept, ctx.AvailableDeltaV, ctx.OrbitalSpeed);
    }

    /// <summary>
    /// The cheapest window a pass still offers among those the manager could accept, so an unreachable cheaper burn
    /// cannot hide a reachable pricier one ahead of it and cut it off.
    /// </summary>
    private static BodyInterceptPrediction? CheapestAcceptedPassWindow(
        Context ctx, double tPass, double halfWindow, double currentSimTime, double targetSoiRadius)
    {
        var windows = new List<BodyInterceptPrediction>();
        CollectPassWindows(ctx, tPass, halfWindow, currentSimTime, targetSoiRadius, windows);
        // Ascending |Δv|. Collected windows always carry a Δv, so the default never applies.
        windows.Sort((a, b) => Math.Abs(a.BurnDeltaV.GetValueOrDefault()).CompareTo(Math.Abs(b.BurnDeltaV.GetValueOrDefault())));
        // The first accepted window is the cheapest accepted one.
        foreach (var window in windows)
        {
            if (Accepts(ctx, window))
            {
                return window;
            }
        }

        return null;
    }

    /// <summary>True when the manager's window seam accepts the window, or when it supplied no seam.</summary>
    private static bool Accepts(Context ctx, BodyInterceptPrediction burn) =>
        ctx.Accept is not { } accept || accept(burn);

    /// <summary>
    /// Probes the arrival angle error across one pass window and collects into <paramref name="windows"/> each burn,
    /// refined around a probe inside the sphere's angle or a zero crossing, that reaches the sphere of influence.
    /// Returns the smallest tangent Δv among the burns collected.
    /// </summary>
    private static double CollectPassWindows(
        Context ctx,
        double tPass,
        double halfWindow,
        double currentSimTime,
        double targetSoiRadius,
        List<BodyInterceptPrediction> windows)
    {
        var passMinimum = double.PositiveInfinity;

        // Clamp the window to the present rather than skipping a pass already under way.
        var windowStart = Math.Max(currentSimTime, tPass - halfWindow);
        var windowEnd = tPass + halfWindow;
        // A pass that ended before now yields nothing and reports an infinite minimum.
        if (windowEnd <= windowStart)
        {
            return passMinimum;
        }

        var targetPeriod = ctx.TargetOrbit.Period;
        // Twelve probes per target period over the window, clamped to 2–192: a 40,000 s window
        // against a 20,000 s period gives 24. A non-finite target period falls back to 2.
        var probeSamples = double.IsFinite(targetPeriod) && targetPeriod > 0.0
            ? (int)Math.Clamp(Math.Ceiling((windowEnd - windowStart) * ApsisPassSamplesPerTargetPeriod / targetPeriod), 2.0, ApsisPassMaxSamples)
            : 2;
        // probeSamples intervals, so probeSamples + 1 probes counting the window start.
        var probeStep = (windowEnd - windowStart) / probeSamples;

        // Burns within one probe step of the last collected one are the same window.
        var lastTime = double.NegativeInfinity;
        // upperRepeat carries the sphere half-angle belonging to the previous probe.
        var previousProbe = ArrivalAngleError(ctx, windowStart, targetSoiRadius, out var upperRepeat);
        for (var i = 1; i <= probeSamples; i++)
        {
            var probeTime = windowStart + probeStep * i;
            var probe = ArrivalAngleError(ctx, probeTime, targetSoiRadius, out var repeat);
            // Refine when either probe lies within its sphere's angle or the error changes sign
            // between them; && binds tighter than ||.
            if (previousProbe.HasValue && Math.Abs(previousProbe.Value) <= upperRepeat ||
                probe.HasValue && Math.Abs(probe.Value) <= repeat ||
                CrossesZero(previousProbe, probe))
            {
                // Two steps back and one forward, so the bracket also covers the interval before
                // the previous probe.
                var lo = Math.Max(windowStart, probeTime - 2.0 * probeStep);
                var hi = Math.Min(windowEnd, probeTime + probeStep);
                var refined = GoldenSection(ctx, lo, hi);
                if (refined.Miss < targetSoiRadius)
                {
                    // The burn moves toward the apsis, where the cheap zone is centred, for as
                    // long as it still reaches.
                    var settled = SlideTowardApsis(ctx, refined, tPass, lo, hi, targetSoiRadius);
                    var burn = Build(ctx, settled.Time, targetSoiRadius);
                    if (burn.InSoi && burn.BurnDeltaV is not null &&
                        Math.Abs(settled.Time - lastTime) > probeStep)
                    {
                        windows.Add(burn);
                        lastTime = settled.Time;
                        // Magnitudes are compared, whatever the sign of the Δv.
                        passMinimum = Math.Min(passMinimum, Math.Abs(burn.BurnDeltaV.Value));
                    }
                }
            }
            // Each sphere angle travels with its own probe.
            previousProbe = probe;
            upperRepeat = repeat;
        }

        return passMinimum;
    }

    /// <summary>
    /// Beyond the swept passes, predicts from the arrival angle error's drift per vessel pass which later passes
    /// bring it back through zero, and tries each of those with its neighbours for an accepted window.
    /// </summary>
    private static BodyInterceptPrediction? PhaseSolveApsisPass(
        Context ctx, double tPassFirst, double tVessel, int probed, double halfWindow, double currentSimTime, double targetSoiRadius)
    {
        // Errors at the first two passes give the drift per pass.
        var firstError = ArrivalAngleError(ctx, tPassFirst, targetSoiRadius, out _);
        var secondError = ArrivalAngleError(ctx, tPassFirst + tVessel, targetSoiRadius, out _);
        if (firstError is not { } first || secondError is not { } second)
        {
            return null;
        }

        // Wrapped to [−π, π], so a near-full turn reads as a small step the other way.
        var drift = Math.IEEERemainder(second - first, 2.0 * Math.PI);
        // Without drift the error never comes back through zero.
        if (Math.Abs(drift) < 1e-9)
        {
            return null;
        }

        var direction = drift > 0.0 ? 1 : -1;
        // The error at pass k is taken as first + k·drift and crosses zero where that equals
        // 2π·cycle. The cycle starts at the turn nearest the first unswept pass. With first 0.5,
        // drift −0.3 and probed 24, cycle −1 predicts pass 23, which is skipped. Cycle −2 predicts
        // (−4π − 0.5) / −0.3 ≈ 43.6, so passes 43–45 are tried.
        var cycle = (long)Math.Round((first + probed * drift) / (2.0 * Math.PI));
        // Stops overlapping neighbour sets from retrying a pass.
        var lastTried = -1;
        for (var iteration = 0; iteration < PhaseSolveMaxPasses; iteration++)
        {
            var pass = (int)Math.Round((2.0 * Math.PI * cycle - first) / drift);
            if (pass >= probed)
            {
                // Predicted passes beyond 512 end the search.
                if (pass > PhaseSolveMaxPasses)
                {
                    break;
                }

                // The linear prediction is approximate, so the passes either side are tried as
                // well.
                for (var offset = -1; offset <= 1; offset++)
                {
                    var candidate = pass + offset;
                    if (candidate >= probed && candidate > lastTried)
                    {
                        lastTried = candidate;
                        var window = CheapestAcceptedPassWindow(ctx, tPassFirst + candidate * tVessel, halfWindow, currentSimTime, targetSoiRadius);
                        if (window is not null)
                        {
                            return window;
                        }
                    }
                }
            }

            cycle += direction;
        }

        return null;
    }

    /// <summary>
    /// Moves a reaching burn toward the pass's apsis: straight onto it when the apsis itself reaches, otherwise by
    /// bisecting toward it as far as the burn still reaches the sphere of influence.
    /// </summary>
    private static (double Time, double Miss) SlideTowardApsis(
        Context ctx, (double Time, double Miss) refined, double tPass, double lo, double hi, double targetSoiRadius)
    {
        // The apsis, clamped into the refine bracket.
        var edge = Math.Clamp(tPass, lo, hi);
        // A burn already within a second of it is kept as it is.
        if (Math.Abs(edge - refined.Time) < 1.0)
        {
            return refined;
        }

        var edgeMiss = Miss(ctx, edge);
        if (edgeMiss < targetSoiRadius)
        {
            return (edge, edgeMiss);
        }

        var outside = edge;
        var inside = refined.Time;
        var insideMiss = refined.Miss;
        // Bisection keeps inside reaching and stops at 1 s or 20 halvings; a 1,000 s gap closes in
        // 10.
        for (var i = 0; i < 20 && Math.Abs(inside - outside) > 1.0; i++)
        {
            var mid = (outside + inside) * 0.5;
            var midMiss = Miss(ctx, mid);
            if (midMiss < targetSoiRadius)
            {
                inside = mid;
                insideMiss = midMiss;
            }
            else
            {
                outside = mid;
            }
        }

        return (inside, insideMiss);
    }

    /// <summary>
    /// Time half-width around the vessel apsis over which the tangent Δv stays under the cheap-zone threshold
    /// (the apsis Δv plus its tolerance and floor). Returns zero when no neighbouring anomaly qualifies.
    /// </summary>
    private static double CheapZoneHalfWindow(Context ctx, KeplerianElements vessel, bool outward, out double dvApsis)
    {
        var e = vessel.Eccentricity;
        var p = vessel.SemiLatusRectum;
        var apsis = outward ? 0.0 : Math.PI;

        dvApsis = TangentDvAtAnomaly(ctx, p, e, apsis);
        if (!double.IsFinite(dvApsis))
        {
            return 0.0;
        }
        // An apsis Δv of 800 m/s with factor 1 gives 800 × 1.25 + 40 = 1,040 m/s.
        var threshold = dvApsis * (1.0 + ApsisWindowDvTolerance) + ApsisWindowDvFloor(ctx.OrbitalSpeedFactor);

        // Walk away from the apsis in steps of a quarter turn over the sample count until the threshold is crossed.
        var angle = apsis;
        const int zoneSampleCount = 64;
        // 64 steps of π/128 rad, so the zone reaches at most a quarter turn from the apsis.
        for (var i = 1; i <= ApsisWindowMaxPasses; i++)
        {
            var theta = (Math.PI / 2) * i / zoneSampleCount;
            var candidate = outward ? theta : Math.PI - theta;
            var dv = TangentDvAtAnomaly(ctx, p, e, candidate);
            if (!double.IsFinite(dv) || dv > threshold)
            {
                break;
            }

            angle = candidate;
        }

        // Even the first step exceeds the threshold.
        if (angle == apsis)
        {
            return 0.0;
        }

        // The mean anomaly at the zone edge, measured from the apsis (from π on the inward side),
        // divided by mean motion gives seconds.
        var offsetM = OrbitSolver.MeanFromTrue(angle, e);
        var meanMotion = OrbitSolver.MeanMotion(vessel);
        return (outward ? offsetM : Math.PI - offsetM) / meanMotion;
    }

    /// <summary>
    /// Tangent Δv from the vessel's conic at a true anomaly onto the transfer ellipse whose other apsis lies at the
    /// target's radius; NaN where either speed is undefined.
    /// </summary>
    private static double TangentDvAtAnomaly(Context ctx, double p, double e, double theta)
    {
        // Conic radius at the anomaly.
        var r = p / (1.0 + e * Math.Cos(theta));
        if (r <= 0.0 || !double.IsFinite(r))
        {
            return double.NaN;
        }

        var mu = ctx.Mu;

        // Vis-viva, with 1/a = (1 − e²)/p.
        var vVesselSq = mu * (2.0 / r - (1.0 - e * e) / p);
        // The transfer runs from r to the target's semi-major axis.
        var transferSemiMajorAxis = (r + ctx.RTarget) / 2.0;
        var vTransferSq = mu * (2.0 / r - 1.0 / transferSemiMajorAxis);
        if (vVesselSq <= 0.0 || vTransferSq <= 0.0)
        {
            return double.NaN;
        }

        return Math.Abs(Math.Sqrt(vTransferSq) - Math.Sqrt(vVesselSq));
    }

    /// <summary>
    /// Signed angle from the transfer's arrival point to the target's position at arrival; null with no solution.
    /// <paramref name="soiAngle"/> receives the half-angle the target's sphere of influence subtends from the primary.
    /// </summary>
    private static double? ArrivalAngleError(Context ctx, double t, double targetSoiRadius, out double soiAngle)
    {
        soiAngle = 0.0;
        var burnState = ctx.VesselStateAt(t);
        if (!TrySolvePostBurn(ctx, t, burnState, out var transfer))
        {
            return null;
        }

        var arrival = transfer.ArrivalPosition;
        var targetAtArrival = transfer.TargetAtArrival;
        var rTarget = targetAtArrival.Length;
        // Half-angle is asin(soi / r): 10⁷ m at 10⁸ m gives about 0.100 rad. It is π when the
        // arrival radius is within the sphere radius.
        soiAngle = rTarget > targetSoiRadius ? Math.Asin(targetSoiRadius / rTarget) : Math.PI;

        // atan2(cross, dot) gives the signed angle in (−π, π], positive when the target lies
        // counterclockwise of the arrival point.
        return Math.Atan2(arrival.X * targetAtArrival.Y - arrival.Y * targetAtArrival.X,
                          arrival.X * targetAtArrival.X + arrival.Y * targetAtArrival.Y);
    }

    /// <summary>True when two finite gap errors straddle zero with combined magnitude under the ±π wrap.</summary>
    private static bool CrossesZero(double? a, double? b)
    {
        if (a is not { } sa || b is not { } sb || sa * sb >= 0.0)
        {
            return false;
        }

        // Opposite signs summing to π or more straddle the ±π wrap rather than zero: 3.0 and −3.0
        // sum to 6.0.
        return Math.Abs(sa) + Math.Abs(sb) < Math.PI;
    }

    private static double Miss(Context ctx, double tBurn)
    {
        var burnState = ctx.VesselStateAt(tBurn);
        if (!TrySolvePostBurn(ctx, tBurn, burnState, out var transfer))
        {
            // Infinity for a missing transfer lets the minimisers pass over such times.
            return double.PositiveInfinity;
        }

        var dx = transfer.ArrivalPosition.X - transfer.TargetAtArrival.X;
        var dy = transfer.ArrivalPosition.Y - transfer.TargetAtArrival.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Solves the conic a tangential burn at <paramref name="tBurn"/> leaves the vessel on, sized so that its far
    /// apsis lies at the target's radius at arrival; that radius is iterated a few times against the target's
    /// position at the arrival time. Returns false when no such elliptic transfer exists.
    /// </summary>
    private static bool TrySolvePostBurn(Context ctx, double tBurn, in OrbitState burnState, out PostBurnTransfer result)
    {
        result = default;

        var r1 = burnState.Position;
        var v1 = burnState.Velocity;
        var r = r1.Length;
        var v1Mag = v1.Length;
        if (r <= 0.0 || v1Mag <= 1e-9)
        {
            return false;
        }

        // Distance from the primary to the velocity line, |r × v| / |v|. A tangential burn keeps
        // this line, so it fixes the angular momentum per unit speed.
        var rArm = Math.Abs(r1.X * v1.Y - r1.Y * v1.X) / v1Mag;
        var radialDot = r1.X * v1.X + r1.Y * v1.Y;

        var mu = ctx.Mu;
        var r2 = ctx.RTarget;

        var targetPosition = Vec2D.Zero;
        var vBurn = 0.0;
        var vBurnSq = 0.0;
        var tof = 0.0;
        var a = 0.0;
        var eccentricity = 0.0;
        var outward = true;
        // r2 starts at the target's semi-major axis and is replaced by the target's radius at the
        // predicted arrival, up to four times.
        for (var iteration = 0; iteration < 4; iteration++)
        {
            // Outward when the target radius is at or beyond the burn radius; this decides which
            // apsis is the far one.
            outward = r2 >= r;
            if (!BurnObjective.TryTangentBurnSpeedSquared(r, rArm, r2, mu, out vBurnSq))
            {
                return false;
            }

            vBurn = Math.Sqrt(vBurnSq);

            // 1/a from vis-viva; zero or negative means a parabolic or hyperbolic transfer.
            var aNorm = 2.0 / r - vBurnSq / mu;
            if (aNorm <= 0.0)
            {
                return false;
            }

            a = 1.0 / aNorm;
            // The far apsis is a(1 + e) outward and a(1 − e) inward, solved here for e.
            eccentricity = outward ? r2 * aNorm - 1.0 : 1.0 - r2 * aNorm;
            // A near-circular transfer has no apsis direction to take the arrival point from.
            if (eccentricity < 1e-9 || eccentricity >= 1.0)
            {
                return false;
            }

            // True anomaly at the burn point, on the outbound half when the vessel is moving away from the primary.
            var theta = Math.Acos(Math.Clamp((a * (1.0 - eccentricity * eccentricity) / r - 1.0) / eccentricity, -1.0, 1.0));
            // Inbound (r·v < 0) means before periapsis, so θ is negative.
            if (radialDot < 0.0)
            {
                theta = -theta;
            }

            var meanAnomaly = OrbitSolver.MeanFromTrue(theta, eccentricity);
            var meanMotion = Math.Sqrt(mu / (a * a * a));
            // Outward arrival is at apoapsis, M = π. Inward arrival is the next periapsis: 2π − M
            // ahead when past it, −M ahead when before it.
            tof = outward
                ? (Math.PI - meanAnomaly) / meanMotion
                : (meanAnomaly > 0.0 ? 2.0 * Math.PI - meanAnomaly : -meanAnomaly) / meanMotion;

            targetPosition = ctx.TargetStateAt(tBurn + tof).Position;
            var targetRadius = targetPosition.Length;
            if (targetRadius <= 0.0)
            {
                return false;
            }

            // Converged once the target radius differs from r2 by under 10⁻⁴ of r2.
            if (Math.Abs(targetRadius - r2) < r2 * 1e-4)
            {
                break;
            }

            r2 = targetRadius;
        }

        // Arrival at apoapsis (outward) or periapsis (inward), along the post-burn eccentricity vector.
        var arrivalRadius = outward ? a * (1.0 + eccentricity) : a * (1.0 - eccentricity);
        // A tangential burn only rescales the velocity, so post-burn quantities follow from v1
        // times this factor.
        var speedScale = vBurn / v1Mag;
        var radialDotAfter = radialDot * speedScale;
        var energyTerm = vBurnSq - mu / r;
        // μ times the eccentricity vector, (v² − μ/r)r − (r·v)v, using the post-burn v; only its
        // direction is used.
        var ex = energyTerm * r1.X - radialDotAfter * speedScale * v1.X;
        var ey = energyTerm * r1.Y - radialDotAfter * speedScale * v1.Y;
        var eMag = Math.Sqrt(ex * ex + ey * ey);
        if (eMag <= 0.0 || !double.IsFinite(eMag))
        {
            return false;
        }

        // The eccentricity vector points to periapsis, so an outward arrival at apoapsis takes the
        // opposite direction.
        var scale = (outward ? -1.0 : 1.0) * arrivalRadius / eMag;
        result = new PostBurnTransfer(vBurn, tof, outward, new Vec2D(scale * ex, scale * ey), targetPosition);
        return true;
    }

    /// <summary>
    /// The tangential burn at <paramref name="tBurn"/> whose far apsis meets the target's orbit: where
    /// it arrives, how far from the target, and whether that is inside <paramref name="captureRadius"/>.
    /// A time with no elliptic transfer gives an infinite miss and no Δv.
    /// </summary>
    private static BodyInterceptPrediction Build(Context ctx, double tBurn, double captureRadius)
    {
        var burnState = ctx.VesselStateAt(tBurn);
        if (!TrySolvePostBurn(ctx, tBurn, burnState, out var transfer))
        {
            return new BodyInterceptPrediction
            {
                BurnTime = tBurn, BurnPosition = burnState.Position, EncounterTime = tBurn,
                EncounterPosition = burnState.Position, TargetPosition = ctx.TargetStateAt(tBurn).Position,
                MissDistance = double.PositiveInfinity, InSoi = false,
            };
        }

        var miss = (transfer.ArrivalPosition - transfer.TargetAtArrival).Length;
        // A tangential burn keeps the direction of travel and only changes the speed.
        var speed = burnState.Velocity.Length;
        var postVelocity = burnState.Velocity * (transfer.BurnSpeed / speed);
        var orbit = OrbitSolver.FromStateVector(burnState.Position, postVelocity, ctx.Mu);
        return new BodyInterceptPrediction
        {
            BurnTime = tBurn,
            BurnPosition = burnState.Position,
            EncounterTime = tBurn + transfer.Tof,
            EncounterPosition = transfer.ArrivalPosition,
            TargetPosition = transfer.TargetAtArrival,
            MissDistance = miss,
            InSoi = miss <= captureRadius,
            BurnDeltaV = Math.Abs(transfer.BurnSpeed - speed),
            TransferOrbit = orbit,
            TransferArrivalTrueAnomaly = orbit is null ? 0 : OrbitSolver.TrueAnomalyAt(orbit, transfer.ArrivalPosition),
            Objective = BurnObjective.ApsisRadius(transfer.ArrivalPosition.Length),
        };
    }

    /// <summary>
    /// Stops after 30 iterations or once the bracket is within 0.5 s.
    /// </summary>
    private static (double Time, double Miss) GoldenSection(Context ctx, double lo, double hi) =>
        GarleZa.Core.Maths.GoldenSection.Minimize(new MissCost(ctx), lo, hi, RefineIterations, RefineToleranceSeconds);

    private readonly struct MissCost : IScalarCost
    {
        private readonly Context _ctx;

        public MissCost(Context ctx)
        {
            _ctx = ctx;
        }

        public double Evaluate(double t) => Miss(_ctx, t);
    }

    /// <summary>
    /// Inputs shared by every probe of one search.
    /// </summary>
    private sealed class Context
    {
        private readonly Func<double, OrbitState>? _targetMotion;
        private readonly Func<double, OrbitState>? _vesselMotion;

        public Context(KeplerianElements vesselOrbit, double vesselEpochSimTime, KeplerianElements targetOrbit, double targetEpochSimTime, double mu, double rTarget, double orbitalSpeedFactor, Func<double, OrbitState>? targetMotion, Func<double, OrbitState>? vesselMotion)
        {
            VesselOrbit = vesselOrbit;
            VesselEpochSimTime = vesselEpochSimTime;
            TargetOrbit = targetOrbit;
            TargetEpochSimTime = targetEpochSimTime;
            _targetMotion = targetMotion;
            _vesselMotion = vesselMotion;
            Mu = mu;
            RTarget = rTarget;
            OrbitalSpeedFactor = double.IsFinite(orbitalSpeedFactor) && orbitalSpeedFactor > 0.0 ? orbitalSpeedFactor : 1.0;
        }

        public KeplerianElements VesselOrbit { get; }

        public double VesselEpochSimTime { get; }

        public KeplerianElements TargetOrbit { get; }

        public double TargetEpochSimTime { get; }

        /// <summary>The manager's acceptance of a window; null when every window is acceptable.</summary>
        public Func<BodyInterceptPrediction, bool>? Accept { get; init; }

        /// <summary>Δv the craft has available, passed on to the window choice.</summary>
        public double AvailableDeltaV { get; init; }

        /// <summary>Orbital speed at the vessel's semi-major axis, passed on to the window choice.</summary>
        public double OrbitalSpeed => WindowChoice.OrbitalSpeed(Mu, VesselOrbit.SemiMajorAxis);

        public double Mu { get; }

        public double RTarget { get; }

        /// <summary>Factor the cheap-zone Δv floor scales with; one when not finite and positive.</summary>
        public double OrbitalSpeedFactor { get; }

        /// <summary>
        /// A supplied motion function replaces Keplerian propagation from the epoch.
        /// </summary>
        public OrbitState TargetStateAt(double time) =>
            _targetMotion?.Invoke(time) ?? OrbitSolver.StateAtTime(TargetOrbit, time - TargetEpochSimTime);

        public OrbitState VesselStateAt(double time) =>
            _vesselMotion?.Invoke(time) ?? OrbitSolver.StateAtTime(VesselOrbit, time - VesselEpochSimTime);
    }

    /// <summary>The post-burn transfer: burn speed, time of flight, direction, arrival point and the target's position then.</summary>
    private readonly struct PostBurnTransfer
    {
        public readonly double BurnSpeed;

        public readonly double Tof;

        public readonly bool Outward;

        public readonly Vec2D ArrivalPosition;

        public readonly Vec2D TargetAtArrival;

        public PostBurnTransfer(
            double burnSpeed, double tof, bool outward, Vec2D arrivalPosition, Vec2D targetAtArrival)
        {
            BurnSpeed = burnSpeed;
            Tof = tof;
            Outward = outward;
            ArrivalPosition = arrivalPosition;
            TargetAtArrival = targetAtArrival;
        }
    }
}
