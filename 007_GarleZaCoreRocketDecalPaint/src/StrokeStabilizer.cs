/*
 * Smooths pointer samples for a stroke in two stages: live filtering as samples arrive, and a
 * static cleanup of a finished point list. The live path starts with Begin or the first Feed,
 * continues with Feed for each sample and ends with End. All three share the last emitted point,
 * the last raw sample and the running pressure average. Feed appends a point only when its
 * position or pressure changed enough, and End can append an interpolated tail from the lagging
 * output to the last raw sample. PostCorrect chains Simplify, Relax and CatmullRom, and each of
 * these writes into a list the caller supplies.
 */
using System;
using System.Collections.Generic;
#pragma warning disable IDE0059
namespace GarleZa.Core.Rocket.Decal.Paint;
/// <summary>Live drag smoothing, two modes:
/// streamline low-pass pulling the cursor along at fixed time constant τ(strength)
/// — monotone like Krita's; rope drags only once the cursor leaves an R-cell ball.</summary>
public sealed class StrokeStabilizer
{
    public StabilizerMode Mode { get; set; }
    /// <summary>0..1. 0 = raw passthrough.</summary>
    public double Strength { get; set; }
    /// <summary>Rope radius in cells.</summary>
    public double RopeRadiusCells { get; set; }
    public bool SmoothPressure { get; set; } = true;
    /// <summary>Flush the final hidden sample on release — Krita finishStabilizedCurve.</summary>
    public bool FinishLine { get; set; } = true;

    /// <summary>
    /// Set by Begin and cleared by End; a Feed while inactive restarts the stroke instead of
    /// filtering.
    /// </summary>
    bool _active;
    /// <summary>
    /// The filtered position that filtering measures from; it may be ahead of what was last
    /// appended to the output.
    /// </summary>
    StrokePoint _out;
    /// <summary>
    /// The latest raw sample: it is the source of the time step and the target of End's tail.
    /// </summary>
    StrokePoint _lastIn;
    /// <summary>
    /// Running pressure average, seeded from the first sample's pressure in Begin.
    /// </summary>
    double _pressureEma;

    public bool Active => _active;
    public StrokePoint Current => _out;

    /// <summary>Time constant for the low-pass. Strength 0 bypasses the filter.</summary>
    public static double StreamlineTauMs(double strength)
    {
        strength = Math.Clamp(strength, 0, 1);
        // Worked example: strength 0.5 gives 18 + 320·0.25 = 98 ms, and strength 1 gives 338 ms.
        return strength <= 0 ? 0 : 18 + 320 * strength * strength;
    }

    public void Begin(in StrokePoint p, List<StrokePoint> output)
    {
        _active = true;
        _out = p;
        _lastIn = p;
        _pressureEma = p.Pressure;
        // The first sample is emitted unfiltered, so the stroke starts exactly under the cursor.
        output.Add(p);
    }

    public void Feed(in StrokePoint p, List<StrokePoint> output)
    {
        if (!_active)
        {
            Begin(p, output);
            return;
        }

        double s = Math.Clamp(Strength, 0, 1);
        double pr = p.Pressure;
        if (SmoothPressure && s > 0)
        {
            // Blend weight: s = 0.5 gives 0.6, and s = 1 gives max(0.25, 0.2) = 0.25, so pressure
            // always follows at least a quarter of each change.
            _pressureEma += (p.Pressure - _pressureEma) * Math.Max(0.25, 1 - s * 0.8);
            pr = _pressureEma;
        }

        double sx, sy;
        if (s <= 0)
        {
            sx = p.X;
            sy = p.Y;
        }
        else if (Mode == StabilizerMode.Rope)
        {
            double r = Math.Max(RopeRadiusCells, 0);
            double dx = p.X - _out.X, dy = p.Y - _out.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Outside the ball the output moves just enough to end r away from the cursor: r = 2
            // and dist = 5 give k = 0.6, so it moves 3 of the 5 cells. Inside the ball k is 0 and
            // the output stays put.
            double k = dist > r && dist > 1e-9 ? (dist - r) / dist : 0;
            sx = _out.X + dx * k;
            sy = _out.Y + dy * k;
        }
        else
        {
            // Exact variable-rate lag: α = 1 − exp(−dt/τ), clamped so a stalled
            // pointer can't dump the accumulated gap at once.
            double tau = StreamlineTauMs(s);
            // Repeated timestamps count as 4 ms. With τ = 98 and dt = 16, k = 1 − e^(−0.163) ≈
            // 0.15, so the output covers about 15% of the gap.
            double dt = Math.Clamp(p.TimeMs - _lastIn.TimeMs, 4, 40);
            double k = 1 - Math.Exp(-dt / tau);
            sx = _out.X + (p.X - _out.X) * k;
            sy = _out.Y + (p.Y - _out.Y) * k;
        }

        // Updated even when nothing is appended, so End's tail always aims at the newest raw
        // position.
        _lastIn = p;
        var next = new StrokePoint(sx, sy, pr, p.TimeMs);
        bool moved = Math.Abs(sx - _out.X) > 1e-5 || Math.Abs(sy - _out.Y) > 1e-5;
        bool pressed = Math.Abs(pr - _out.Pressure) > 0.002;
        // _out advances even when the point is not appended, so the next change test compares
        // against this unreported position.
        _out = next;
        if (moved || pressed) output.Add(next);
    }

    /// <summary>Release: holding-back methods animate the final gap
    /// to the true cursor — Krita's streamline tail.</summary>
    public void End(List<StrokePoint> output)
    {
        if (!_active) return;
        _active = false;
        if (!FinishLine) return;
        double gap = _out.DistanceTo(_lastIn);
        if (gap < 1e-4) return;
        // One step per 0.04 cells: a 1-cell gap gives 25 points, and the last (k = 1) lands
        // exactly on the raw sample.
        int steps = Math.Max(1, (int)Math.Ceiling(gap / 0.04));
        for (int i = 1; i <= steps; i++)
        {
            double k = (double)i / steps;
            output.Add(new StrokePoint(
                _out.X + (_lastIn.X - _out.X) * k,
                _out.Y + (_lastIn.Y - _out.Y) * k,
                _out.Pressure + (_lastIn.Pressure - _out.Pressure) * k,
                _lastIn.TimeMs));
        }
        _out = _lastIn;
    }

    /// <summary>RDP simplify → relax (iterations scale with strength) → Catmull-Rom re-expand.</summary>
    public static void PostCorrect(IReadOnlyList<StrokePoint> input, double strength, double toleranceCells,
        List<StrokePoint> output)
    {
        output.Clear();
        if (input.Count == 0) return;
        // Fewer than three points, or zero strength, pass through unchanged.
        if (input.Count < 3 || strength <= 0)
        {
            for (int i = 0; i < input.Count; i++) output.Add(input[i]);
            return;
        }

        var simplified = new List<StrokePoint>();
        // The tolerance floor keeps Simplify meaningful when the caller passes zero or a negative
        // tolerance; nearly every point then survives.
        Simplify(input, Math.Max(toleranceCells, 1e-6), simplified);

        // Strength 0.5 gives 3 passes, and strength 1 gives 6.
        int iterations = (int)Math.Round(Math.Clamp(strength, 0, 1) * 6);
        Relax(simplified, iterations);
        // Output was cleared above, so it holds only the re-expanded curve at about 0.02-cell
        // spacing.
        CatmullRom(simplified, 0.02, output);
    }

    /// <summary>Iterative Ramer–Douglas–Peucker — no recursion.
    /// First and last points always kept.</summary>
    public static void Simplify(IReadOnlyList<StrokePoint> input, double tolerance, List<StrokePoint> output)
    {
        output.Clear();
        int n = input.Count;
        if (n <= 2)
        {
            for (int i = 0; i < n; i++) output.Add(input[i]);
            return;
        }

        // Points are marked on a shared flag array, and output is built in input order afterwards,
        // so stack order never affects the result.
        bool[] keep = new bool[n];
        keep[0] = true;
        keep[n - 1] = true;
        var stack = new Stack<(int a, int b)>();
        stack.Push((0, n - 1));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            // A span with no interior point has nothing to test.
            if (b - a < 2) continue;
            int worst = -1;
            double worstDist = 0;
            for (int i = a + 1; i < b; i++)
            {
                var p = input[i];
                var s0 = input[a];
                var s1 = input[b];
                double d = PointSegmentDistance(p, s0, s1);
                if (d > worstDist)
                {
                    worstDist = d;
                    worst = i;
                }
            }

            // If every interior point lies exactly on the chord, worst stays −1 and the span
            // collapses to its endpoints.
            if (worst >= 0 && worstDist > tolerance)
            {
                keep[worst] = true;
                stack.Push((a, worst));
                stack.Push((worst, b));
            }
        }

        for (int i = 0; i < n; i++)
            if (keep[i]) output.Add(input[i]);
    }

    /// <summary>In-place 0.25/0.5/0.25 smoothing. Endpoints never move.</summary>
    public static void Relax(List<StrokePoint> points, int iterations)
    {
        if (points.Count < 3) return;
        for (int it = 0; it < iterations; it++)
        {
            var prev = points[0];
            for (int i = 1; i < points.Count - 1; i++)
            {
                var cur = points[i];
                var next = points[i + 1];
                // next is read from the list before this pass rewrites it, and prev holds the
                // pre-pass value, so every point is smoothed from old values only. A lone spike of
                // 1 between zeros becomes 0.5 after one pass.
                points[i] = new StrokePoint(
                    cur.X * 0.5 + (prev.X + next.X) * 0.25,
                    cur.Y * 0.5 + (prev.Y + next.Y) * 0.25,
                    cur.Pressure * 0.5 + (prev.Pressure + next.Pressure) * 0.25,
                    cur.TimeMs);
                prev = cur; // uses the ORIGINAL prev so smoothing doesn't drift
            }
        }
    }

    /// <summary>Centripetal Catmull-Rom (alpha 0.5) — no cusps/self-loops. Endpoints are duplicated
    /// to phantoms so the first/last segments have a tangent. Parameterized by
    /// chord-length^0.5.</summary>
    public static void CatmullRom(IReadOnlyList<StrokePoint> pts, double stepCells, List<StrokePoint> output)
    {
        if (pts.Count == 0) return;
        if (pts.Count == 1)
        {
            output.Add(pts[0]);
            return;
        }

        // Floor on the step so a zero or negative step cannot produce an unbounded point count.
        stepCells = Math.Max(stepCells, 1e-4);
        // The start point is added once; each segment then appends s = 1..steps, ending on p2, so
        // no shared point appears twice.
        output.Add(pts[0]);
        for (int i = 0; i < pts.Count - 1; i++)
        {
            // At the ends the index is clamped, so the end point serves as its own outer
            // neighbour.
            var p0 = pts[Math.Max(i - 1, 0)];
            var p1 = pts[i];
            var p2 = pts[i + 1];
            var p3 = pts[Math.Min(i + 2, pts.Count - 1)];
            double len = p1.DistanceTo(p2);
            // At least two samples per segment; a 0.1-cell segment at a 0.02 step gives 5.
            int steps = Math.Max(2, (int)Math.Ceiling(len / stepCells));
            for (int s = 1; s <= steps; s++)
                output.Add(Evaluate(p0, p1, p2, p3, (double)s / steps));
        }
    }

    static StrokePoint Evaluate(in StrokePoint p0, in StrokePoint p1, in StrokePoint p2, in StrokePoint p3, double t)
    {
        double t0 = 0;
        // Knot gaps are the square root of chord length. The 1e-6 floor keeps every gap nonzero
        // when neighbouring points coincide, as they do at the clamped ends, so Cr never divides
        // by zero.
        double t1 = t0 + Math.Pow(Math.Max(p0.DistanceTo(p1), 1e-6), 0.5);
        double t2 = t1 + Math.Pow(Math.Max(p1.DistanceTo(p2), 1e-6), 0.5);
        double t3 = t2 + Math.Pow(Math.Max(p2.DistanceTo(p3), 1e-6), 0.5);
        // Maps t in 0..1 onto the middle knot interval t1..t2, where the curve runs from p1 to p2.
        double u = t1 + (t2 - t1) * t;
        double x = Cr(p0.X, p1.X, p2.X, p3.X, t0, t1, t2, t3, u);
        double y = Cr(p0.Y, p1.Y, p2.Y, p3.Y, t0, t1, t2, t3, u);
        // Pressure and time are interpolated linearly, not along the spline, and pressure is then
        // clamped to 0..1.
        double pr = p1.Pressure + (p2.Pressure - p1.Pressure) * t;
        double time = p1.TimeMs + (p2.TimeMs - p1.TimeMs) * t;
        return new StrokePoint(x, y, Math.Clamp(pr, 0, 1), time);
    }

    static double Cr(double p0, double p1, double p2, double p3,
        double t0, double t1, double t2, double t3, double t)
    {
        // Three levels of linear interpolation between the knots; the result at u = t1 is p1 and
        // at u = t2 is p2.
        double a1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
        double a2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
        double a3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
        double b1 = (t2 - t) / (t2 - t0) * a1 + (t - t0) / (t2 - t0) * a2;
        double b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;
        return (t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2;
    }

    public static double PointSegmentDistance(in StrokePoint p, in StrokePoint a, in StrokePoint b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y;
        double wx = p.X - a.X, wy = p.Y - a.Y;
        double c2 = vx * vx + vy * vy;
        // The projection is clamped to the segment, and a zero-length segment measures to a.
        double t = c2 <= 1e-12 ? 0 : Math.Clamp((wx * vx + wy * vy) / c2, 0, 1);
        double dx = wx - vx * t, dy = wy - vy * t;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Polyline length.</summary>
    public static double PathLength(IReadOnlyList<StrokePoint> pts)
    {
        double len = 0;
        // Empty or single-point lists give 0.
        for (int i = 1; i < pts.Count; i++) len += pts[i - 1].DistanceTo(pts[i]);
        return len;
    }
}
