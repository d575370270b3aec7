using System;

using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Timing-critical burn windows are fractions of their own orbit period, floored and capped
/// because below about five minutes a player cannot judge the error while above an hour
/// the feedback is too stale.
///
/// A velocity match spans the window on both sides of its encounter; an intercept
/// runs from the burn time through the window, or, for a cross-plane match, stops
/// five minutes after the match range was reached.
/// </summary>
public static class ManeuverProtectionWindow
{
    public const double PeriodFraction = 1.0 / 6.0;

    public const double MinSeconds = 300.0;

    public const double MaxSeconds = 3600.0;

    public const double RendezvousMatchRangeSeconds = 300.0;

    public static double ForTimeScale(double timeScaleSeconds, double periodScale = 1.0)
    {
        // Example: a 5400 s period gives 900 s; 900 s gives 150 s, raised to 300; 36000 s gives
        // 6000 s, capped at 3600.
        double raw = timeScaleSeconds * PeriodFraction * periodScale;
        // NaN, covering a NaN scale or multiplier, and a nonpositive scale fall back to the floor.
        // A nonpositive periodScale also ends at the floor through the clamp.
        if (double.IsNaN(raw) || timeScaleSeconds <= 0) {
            return MinSeconds;
        }

        return Math.Clamp(raw, MinSeconds, MaxSeconds);
    }

    /// <summary>
    /// Window around an edit on an orbit branch. Pass 1 for same-body execution
    /// match; a preview's orbit has already been scaled to the planned match,
    /// so its window is the same fraction of the smaller execution-target
    /// period.
    /// </summary>
    public static double ForOrbit(KeplerianElements? orbit, double periodScale = 1.0)
    {
        // A missing orbit yields NaN and so the floor.
        return ForTimeScale(orbit == null ? double.NaN : TimeScale(orbit), periodScale);
    }

    /// <summary>
    /// The bounded velocity-match solve's own period: only the encounter's
    /// neighbourhood matters there, the same fraction of the same floor and cap.
    /// </summary>
    public static double ForVelocityMatch(KeplerianElements? orbit)
    {
        return ForOrbit(orbit);
    }

    /// <summary>
    /// The window for a two-body state, clamped into [floor, cap].
    /// </summary>
    public static double ForState(Vec2D position, Vec2D velocity, double mu)
    {
        return ForTimeScale(TimeScale(position, velocity, mu));
    }

    /// <summary>
    /// The scale only, before clamping. Elliptic is the period; hyperbolic is the
    /// circular period at the periapsis radius.
    /// </summary>
    public static double TimeScale(Vec2D position, Vec2D velocity, double mu)
    {
        double radius = position.Length;
        // Negated comparisons so NaN radius or mu also return NaN.
        if (!(radius > 0) || !(mu > 0)) {
            return double.NaN;
        }

        // Example: mu 1, radius 1, speed 1 gives energy -0.5, semi-major axis 1, period 2π.
        double specificEnergy = 0.5 * velocity.LengthSquared - mu / radius;
        // Zero energy (parabolic) takes the hyperbolic branch with eccentricity 1.
        if (specificEnergy < 0) {
            double semiMajor = -mu / (2.0 * specificEnergy);
            return 2.0 * Math.PI * Math.Sqrt(semiMajor * semiMajor * semiMajor / mu);
        }

        // Only the square is used, so the direction of travel does not matter. Purely radial
        // motion gives zero momentum, a zero periapsis and NaN.
        double angularMomentum = position.Cross(velocity);
        // Max guards against rounding pushing the radicand just below zero.
        double eccentricity = Math.Sqrt(Math.Max(
            0.0, 1.0 + 2.0 * specificEnergy * angularMomentum * angularMomentum / (mu * mu)));
        double hyperbolicPeriapsis = angularMomentum * angularMomentum / (
            mu * (1.0 + eccentricity));
        if (!(hyperbolicPeriapsis > 0)) {
            return double.NaN;
        }

        return 2.0 * Math.PI * Math.Sqrt(
            hyperbolicPeriapsis * hyperbolicPeriapsis * hyperbolicPeriapsis / mu);
    }

    /// <summary>
    /// An orbit branch's period (elliptic), or the circular period at periapsis (hyperbolic).
    /// </summary>
    public static double TimeScale(KeplerianElements orbit)
    {
        if (orbit.IsElliptic) {
            return orbit.Period;
        }

        double radius = orbit.PeriapsisRadius;
        if (!(radius > 0) || !(orbit.Mu > 0)) {
            return double.NaN;
        }

        return 2.0 * Math.PI * Math.Sqrt(
            radius * radius * radius / orbit.Mu);
    }

    public static bool IsValidSeconds(double seconds)
    {
        // Inclusive at both ends; NaN is never valid.
        return seconds >= MinSeconds && seconds <= MaxSeconds;
    }

    public static bool TryGetBounds(BodyInterceptPrediction? intercept,
        RendezvousPass? velocityMatch, double seconds, double? matchRangeSince,
        out double start, out double end)
    {
        // A velocity match takes precedence over an intercept when both are given.
        if (velocityMatch != null) {
            start = velocityMatch.EncounterTime - seconds;
            end = velocityMatch.EncounterTime + seconds;
            return true;
        }

        if (intercept != null) {
            start = intercept.BurnTime - seconds;
            end = InterceptEnd(intercept.BurnTime, seconds, matchRangeSince);
            return true;
        }

        // With neither a match nor an intercept there is no window; the bounds are zeroed.
        start = end = 0;
        return false;
    }

    /// <summary>
    /// Editor stop time for an intercept window: the burn time plus the window,
    /// or, for a cross-plane match that ended at match range, five minutes after that.
    /// </summary>
    public static double InterceptEnd(double burnTime, double seconds, double? matchRangeSince)
    {
        // When set, the match-range time alone decides the end, even if that is earlier than
        // burnTime + seconds. Example: range reached at 1000 ends at 1300.
        return matchRangeSince is {} range
            ? range + RendezvousMatchRangeSeconds
            : burnTime + seconds;
    }
}
