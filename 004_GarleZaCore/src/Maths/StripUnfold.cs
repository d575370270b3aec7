namespace GarleZa.Core.Maths;

/// <summary>Smooths and unfolds a polyline's ribbon in place: centre smoothing, bend-limited offsets, and forward repairs of folded quads. Edits are forward only.</summary>
public static class StripUnfold
{
    /// <summary>Smooths the centre polyline <paramref name="x"/>/<paramref name="y"/> in place by a centred arclength moving average whose radius is the half-width times <paramref name="windowScale"/>, shrunk near both ends; the remaining spans are scratch buffers.</summary>
    public static void SmoothCentre(
        System.Span<float> x,
        System.Span<float> y,
        System.ReadOnlySpan<float> half,
        int count,
        float windowScale,
        System.Span<float> arc,
        System.Span<float> sumX,
        System.Span<float> sumY,
        System.Span<float> outX,
        System.Span<float> outY)
    {
        // Fewer than three vertices leave the line unchanged; every span must hold at least count
        // elements.
        if (count < 3)
        {
            return;
        }

        arc[0] = 0f;
        sumX[0] = 0f;
        sumY[0] = 0f;
        for (var k = 1; k < count; ++k)
        {
            var dx = x[k] - x[k - 1];
            var dy = y[k] - y[k - 1];
            var length = System.MathF.Sqrt((dx * dx) + (dy * dy));
            arc[k] = arc[k - 1] + length;
            // sumX accumulates the trapezoid integral of x over arclength, exact along straight
            // segments, so any window's integral is a difference of two lookups.
            sumX[k] = sumX[k - 1] + (((x[k] + x[k - 1]) * 0.5f) * length);
            sumY[k] = sumY[k - 1] + (((y[k] + y[k - 1]) * 0.5f) * length);
        }

        var left = 0;
        var right = 0;
        var total = arc[count - 1];
        for (var i = 0; i < count; ++i)
        {
            // Capping by the arc distance to either end keeps the window on the polyline, so both
            // endpoints get radius 0 and stay fixed. Example: straight vertices at x = 0, 1, 2
            // average back to themselves.
            var radius = System.MathF.Min(half[i] * windowScale, System.MathF.Min(arc[i], total - arc[i]));
            if (radius <= 0.0001f)
            {
                outX[i] = x[i];
                outY[i] = y[i];
                continue;
            }

            var lo = arc[i] - radius;
            var hi = arc[i] + radius;
            // left and right carry over between vertices, and the backward loops handle a radius
            // that shrinks as half varies. left ends at the last vertex with arc <= lo, right at
            // the first with arc >= hi.
            while (left < count - 1 && arc[left + 1] <= lo)
            {
                ++left;
            }

            while (left > 0 && arc[left] > lo)
            {
                --left;
            }

            right = System.Math.Max(right, left);
            while (right < count - 1 && arc[right] < hi)
            {
                ++right;
            }

            while (right > 0 && arc[right - 1] >= hi)
            {
                --right;
            }

            // Dividing by the window length 2·radius turns the integral into the mean position.
            var integralX = Integral(arc, sumX, x, hi, right) - Integral(arc, sumX, x, lo, left + 1);
            var integralY = Integral(arc, sumY, y, hi, right) - Integral(arc, sumY, y, lo, left + 1);
            outX[i] = integralX / (2f * radius);
            outY[i] = integralY / (2f * radius);
        }

        // Results are copied back only after every vertex is averaged, so each average uses
        // unsmoothed positions.
        for (var i = 0; i < count; ++i)
        {
            x[i] = outX[i];
            y[i] = outY[i];
        }
    }

    /// <summary>Integral of the polyline coordinate up to arc distance <paramref name="s"/>, taken within the segment ending at vertex <paramref name="k"/>.</summary>
    private static float Integral(System.Span<float> arc, System.Span<float> sum, System.Span<float> v, float s, int k)
    {
        if (k <= 0)
        {
            return 0f;
        }

        var edge = arc[k - 1];
        var run = arc[k] - edge;
        // A zero-length segment adds nothing, so the cumulative integral before it is returned.
        if (run <= 0.000000001f)
        {
            return sum[k - 1];
        }

        var t = System.Math.Clamp((s - edge) / run, 0f, 1f);
        var end = v[k - 1] + ((v[k] - v[k - 1]) * t);
        return sum[k - 1] + (((v[k - 1] + end) * 0.5f) * (t * run));
    }

    /// <summary>Per-vertex offsets limited by how sharply the polyline turns: at each turn through angle θ, the offset on the turning side of both vertices is capped so that 2·offset·sin(θ/2) fits within <paramref name="radiusShare"/> of the segment's length. Straight runs cut nothing.</summary>
    public static void BendLimitedOffsets(
        System.ReadOnlySpan<float> x,
        System.ReadOnlySpan<float> y,
        System.ReadOnlySpan<float> tangentX,
        System.ReadOnlySpan<float> tangentY,
        System.ReadOnlySpan<float> half,
        int count,
        float radiusShare,
        System.Span<float> minus,
        System.Span<float> plus)
    {
        for (var i = 0; i < count; ++i)
        {
            minus[i] = half[i];
            plus[i] = half[i];
        }

        for (var i = 0; i < count - 1; ++i)
        {
            var cross = (tangentX[i] * tangentY[i + 1]) - (tangentY[i] * tangentX[i + 1]);
            var dot = (tangentX[i] * tangentX[i + 1]) + (tangentY[i] * tangentY[i + 1]);
            // Atan2 of |cross| and dot gives the unsigned turn in [0, π] whatever the tangents'
            // lengths.
            var angle = System.MathF.Atan2(System.MathF.Abs(cross), dot);
            // Near-straight joints are skipped, since their tiny sine would make the limit huge or
            // divide by zero.
            if (angle < 0.00001f)
            {
                continue;
            }

            var dx = x[i + 1] - x[i];
            var dy = y[i + 1] - y[i];
            var runLength = System.MathF.Sqrt((dx * dx) + (dy * dy));
            // Example: radiusShare 0.5, run 2 and a 90° turn give 0.5 × 2 / (2 × sin 45°) ≈ 0.71.
            var limit = radiusShare * runLength / (2f * System.MathF.Sin(System.MathF.Min(angle, 3.1f) * 0.5f));
            // A positive cross (counter-clockwise turn) caps plus, otherwise minus; caps only
            // shrink, so segment order does not change the result.
            var turned = cross > 0f ? plus : minus;
            turned[i] = System.MathF.Min(turned[i], limit);
            turned[i + 1] = System.MathF.Min(turned[i + 1], limit);
        }
    }

    /// <summary>The 2-D cross product of <c>(b − a)</c> and <c>(c − a)</c>; positive when c lies to the left of a→b.</summary>
    private static float Cross(float ax, float ay, float bx, float by, float cx, float cy) =>
        ((bx - ax) * (cy - ay)) - ((by - ay) * (cx - ax));

    /// <summary>Forward repair of a strip between its left and right edges: a vertex that folds its quad back over the previous rung is reset to the previous vertex. Returns the number of vertices moved; zero means no quad was folded.</summary>
    public static int Quads(
        System.Span<float> lx,
        System.Span<float> ly,
        System.Span<float> rx,
        System.Span<float> ry,
        int count)
    {
        const float zero = 0f;
        var edits = 0;
        // With count below 2 no quad exists and 0 is returned.
        for (var i = 0; i < count - 1; ++i)
        {
            // A positive cross means the next left vertex lies left of the rung l[i]→r[i], so the
            // quad folds back.
            if (Cross(lx[i], ly[i], rx[i], ry[i], lx[i + 1], ly[i + 1]) > zero)
            {
                lx[i + 1] = lx[i];
                ly[i + 1] = ly[i];
                ++edits;
            }

            // This test sees the already repaired left vertex, so the left check must run first;
            // repaired vertices become the base for the next rung.
            if (Cross(rx[i], ry[i], rx[i + 1], ry[i + 1], lx[i + 1], ly[i + 1]) > zero)
            {
                rx[i + 1] = rx[i];
                ry[i + 1] = ry[i];
                ++edits;
            }
        }

        return edits;
    }

    /// <summary>Forward repair of two bands joined through a shared centre polyline: a band vertex that folds its quad against the centre, or crosses the centre's next segment, is reset to the previous band vertex or onto the centre. Returns the number of vertices moved; zero means neither band was folded.</summary>
    public static int Columns(
        System.Span<float> lx,
        System.Span<float> ly,
        System.ReadOnlySpan<float> cx,
        System.ReadOnlySpan<float> cy,
        System.Span<float> rx,
        System.Span<float> ry,
        int count)
    {
        const float zero = 0f;
        var edits = 0;
        for (var i = 0; i < count - 1; ++i)
        {
            // Each test that fires counts once, so a vertex reset by several tests adds several
            // edits.
            if (Cross(lx[i], ly[i], cx[i], cy[i], lx[i + 1], ly[i + 1]) > zero)
            {
                lx[i + 1] = lx[i];
                ly[i + 1] = ly[i];
                ++edits;
            }

            if (Cross(cx[i], cy[i], cx[i + 1], cy[i + 1], lx[i + 1], ly[i + 1]) > zero)
            {
                lx[i + 1] = cx[i + 1];
                ly[i + 1] = cy[i + 1];
                ++edits;
            }

            // Re-tests after both resets; if either fold remains, the vertex collapses onto the
            // current centre vertex.
            if (Cross(lx[i], ly[i], cx[i], cy[i], lx[i + 1], ly[i + 1]) > zero ||
                Cross(cx[i], cy[i], cx[i + 1], cy[i + 1], lx[i + 1], ly[i + 1]) > zero)
            {
                lx[i + 1] = cx[i];
                ly[i + 1] = cy[i];
                ++edits;
            }

            // The right band uses mirrored argument order so that a positive cross again means a
            // fold.
            if (Cross(cx[i], cy[i], rx[i], ry[i], rx[i + 1], ry[i + 1]) > zero)
            {
                rx[i + 1] = rx[i];
                ry[i + 1] = ry[i];
                ++edits;
            }

            if (Cross(cx[i], cy[i], rx[i + 1], ry[i + 1], cx[i + 1], cy[i + 1]) > zero)
            {
                rx[i + 1] = cx[i + 1];
                ry[i + 1] = cy[i + 1];
                ++edits;
            }

            if (Cross(cx[i], cy[i], rx[i], ry[i], rx[i + 1], ry[i + 1]) > zero ||
                Cross(cx[i], cy[i], rx[i + 1], ry[i + 1], cx[i + 1], cy[i + 1]) > zero)
            {
                rx[i + 1] = cx[i];
                ry[i + 1] = cy[i];
                ++edits;
            }
        }

        return edits;
    }
}
