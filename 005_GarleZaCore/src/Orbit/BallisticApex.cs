using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Where a ballistic trace turns around. On a closed orbit that is the conic's apoapsis, which the
/// solver names exactly. Otherwise the samples the trace already takes pass through it, and three of
/// them locate it.
/// </summary>
public static class BallisticApex
{
    /// <summary>
    /// The apoapsis of a closed conic, for naming it.
    /// </summary>
    public static bool TryConicApex(KeplerianElements el, out Vec2D point, out double radius)
    {
        point = default;
        radius = 0.0;
        // Non-elliptic or undrawable elements give no apex.
        if (el is null || !el.IsElliptic || !el.IsDrawable)
            return false;
        if (OrbitSolver.ApoapsisPoint(el) is not { } ap) return false;
        if (!double.IsFinite(ap.X) || !double.IsFinite(ap.Y))
            return false;
        point = ap;
        radius = el.ApoapsisRadius;
        return double.IsFinite(radius);
    }

    /// <summary>
    /// True when the craft's specific energy is negative — a closed orbit, so it will turn back.
    /// </summary>
    public static bool TurnsBack(Vec2D position, Vec2D velocity, double mu)
    {
        double r = position.Length;
        if (r <= 0.0 || !(mu > 0.0) || !double.IsFinite(r))
            return false;
        double specificEnergy = 0.5 * velocity.LengthSquared - mu / r;
        // Zero energy, a parabola, does not count as turning back.
        return specificEnergy < 0.0;
    }

    /// <summary>
    /// The apex from the trace's own samples, when the craft turns back.
    /// </summary>
    public static bool TrySampledApex(
        in BallisticApexTracker tracker,
        Vec2D position,
        Vec2D velocity,
        double mu,
        out Vec2D point)
    {
        point = default;
        if (!TurnsBack(position, velocity, mu))
            return false;
        return tracker.TryGetApex(out point);
    }

    /// <summary>Altitude above the body's mean radius, for the label.</summary>
    public static double AltitudeAboveMeanRadius(double radius, double bodyRadius)
        => radius - bodyRadius;
}

/// <summary>
/// Locates the apex of a quadratic through three (time, value) samples, the middle one the crest.
/// </summary>
public struct BallisticApexTracker
{
    private Vec2D _prev;
    private double _prevT;
    private bool _hasPrev;
    private bool _hasBest;
    private double _bestR2;
    private Vec2D _best;
    private double _bestT;
    private Vec2D _before;
    private double _beforeT;
    private bool _hasBefore;
    private Vec2D _after;
    private double _afterT;
    private bool _hasAfter;

    // Set when the latest sample became the best, so the next sample is its successor.
    private bool _bestIsPrev;

    public void Reset() => this = default;

    /// <summary>Feed one sample. Keeps the largest r-squared seen, with its neighbours.</summary>
    public void Consider(Vec2D position, double seconds)
    {
        // Non-finite samples are dropped entirely: they are neither kept as the previous sample
        // nor banked as a successor.
        if (!double.IsFinite(position.X) || !double.IsFinite(position.Y) || !double.IsFinite(seconds))
            return;

        // The sample right after the best is banked as its successor.
        if (_bestIsPrev)
        {
            // Banked before the comparison below, which clears it again if this sample is itself a
            // new best.
            _after = position;
            _afterT = seconds;
            _hasAfter = true;
        }

        double r2 = position.LengthSquared;
        _bestIsPrev = false;

        // Strict > keeps the earlier sample on a tie. The first finite sample always becomes best.
        if (!_hasBest || r2 > _bestR2)
        {
            _hasBest = true;
            _bestR2 = r2;
            _best = position;
            _bestT = seconds;
            // The very first sample has no predecessor, so _hasBefore copies _hasPrev.
            _before = _prev;
            _beforeT = _prevT;
            _hasBefore = _hasPrev;
            // A successor banked for the old best does not belong to the new one.
            _hasAfter = false;
            _bestIsPrev = true;
        }

        _prev = position;
        _prevT = seconds;
        _hasPrev = true;
    }

    /// <summary>
    /// The turning point. Vertex of the parabola through the best sample's radius and its banked
    /// neighbours. Without both neighbours there is nothing to fit, and the raw crest is all there is.
    /// </summary>
    public bool TryGetApex(out Vec2D point)
    {
        point = _best;
        if (!_hasBest)
            return false;
        if (!_hasBefore || !_hasAfter)
            return true;

        double t0 = _beforeT;
        double t1 = _bestT;
        double t2 = _afterT;
        if (!(t0 < t1 && t1 < t2))
            return true;

        double r0 = _before.Length;
        double r1 = _best.Length;
        double r2 = _after.Length;
        double d01 = (r1 - r0) / (t1 - t0);
        double d12 = (r2 - r1) / (t2 - t1);
        double secondDifference = (d12 - d01) / (t2 - t0);
        // Only a concave radius has a maximum. Flat, convex or NaN curvature keeps the raw crest.
        if (!(secondDifference < 0.0))
            return true;

        // Vertex of the Newton quadratic r0 + d01(t − t0) + c(t − t0)(t − t1). Samples at t = 0,
        // 1, 2 with radii 0, 1, 0 give d01 = 1, c = −1 and tStar = 1.
        double tStar = 0.5 * (t0 + t1) - d01 / (2.0 * secondDifference);
        if (!double.IsFinite(tStar))
            return true;
        // Clamping keeps the interpolation inside the sampled span.
        tStar = Math.Clamp(tStar, t0, t2);

        // Lagrange weights, summing to 1, interpolate the positions themselves at tStar, not just
        // the radius.
        double L0 = (tStar - t1) * (tStar - t2) / ((t0 - t1) * (t0 - t2));
        double L1 = (tStar - t0) * (tStar - t2) / ((t1 - t0) * (t1 - t2));
        double L2 = (tStar - t0) * (tStar - t1) / ((t2 - t0) * (t2 - t1));
        Vec2D refined = _before * L0 + _best * L1 + _after * L2;
        if (double.IsFinite(refined.X) && double.IsFinite(refined.Y))
            point = refined;
        return true;
    }
}
