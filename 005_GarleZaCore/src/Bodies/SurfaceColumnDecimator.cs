namespace GarleZa.Core.Bodies;

/// <summary>
/// Lossy column decimation for the static surface paths: keeps the columns
/// needed so that every dropped column of every series lies within the
/// tolerance of the straight segment between its kept neighbours.
/// </summary>
public static class SurfaceColumnDecimator
{
    /// <summary>The longest run of columns between two kept columns.</summary>
    public const int MaxSpan = 256;

    /// <summary>
    /// Greedy line-of-sight test over the series' columns: each run from a kept
    /// column grows by doubling, then by bisection, to the longest span whose
    /// interior columns all fit. Returns the number of kept column indices
    /// written to <paramref name="keep"/>.
    /// </summary>
    /// <param name="pinned">
    /// Columns that must survive no matter how flat they are; a pinned column
    /// ends a run and is kept.
    /// </param>
    public static int Select(
        System.ReadOnlySpan<double> cos, System.ReadOnlySpan<double> sin,
        int count, System.ReadOnlySpan<double> radii, int seriesCount,
        System.ReadOnlySpan<bool> pinned, double toleranceMetres, System.Span<int> keep)
    {
        // Zero or negative count writes nothing.
        if (count <= 0)
            return 0;
        // Two or fewer columns, or a zero, negative or NaN tolerance, keeps every column; keep
        // must hold count entries.
        if (count <= 2 || !(toleranceMetres > 0))
        {
            for (int i = 0; i < count; i++) keep[i] = i;
            return count;
        }
        int n = 0;
        int a = 0;
        // The first column is always kept. The loop runs until the last column is kept, so both
        // ends survive.
        keep[n++] = 0;
        while (a < count - 1)
        {
            // MaxSpan caps a run even over perfectly flat ground.
            int end = System.Math.Min(count - 1, a + MaxSpan);
            // A pinned column inside reach is a run boundary, never a run
            // interior: it enters the kept set outright instead of being
            // criticised by flats it sits in the middle of.
            for (int k = a + 1; k < end; k++)
                if (pinned[k]) { end = k; break; }
            // low is the farthest end known to fit. a + 1 always fits, because Fits accepts spans
            // with no interior.
            int low = a + 1;
            int step = 1;
            int high = -1;
            while (low < end)
            {
                // Candidates double: a + 2, a + 4, a + 8, and so on, clipped to end.
                int candidate = System.Math.Min(end, a + step * 2);
                if (Fits(cos, sin, count, radii, seriesCount, a, candidate, toleranceMetres))
                {
                    low = candidate;
                    step *= 2;
                }
                else
                {
                    high = candidate;
                    break;
                }
            }
            // high stays -1 when doubling reached end with every candidate fitting, which leaves
            // low at end.
            if (high > 0)
            {
                // Bisects until low fits and high, one column further, does not.
                while (high - low > 1)
                {
                    int mid = (low + high) / 2;
                    if (Fits(cos, sin, count, radii, seriesCount, a, mid, toleranceMetres))
                        low = mid;
                    else
                        high = mid;
                }
            }
            // low is always past a, so each pass advances.
            keep[n++] = low;
            a = low;
        }
        return n;
    }

    /// <summary>
    /// Every series must fit. Series s occupies radii[s·count .. s·count + count - 1], so radii
    /// must hold seriesCount·count values.
    /// </summary>
    private static bool Fits(
        System.ReadOnlySpan<double> cos, System.ReadOnlySpan<double> sin,
        int count, System.ReadOnlySpan<double> radii, int seriesCount, int a, int b, double tolerance)
    {
        if (b - a < 2)
            return true;
        for (int s = 0; s < seriesCount; s++)
        {
            var series = radii.Slice(s * count, count);
            // Columns are turned from polar form into points by cos and sin of the column angle
            // times radius.
            double ax = cos[a] * series[a];
            double ay = sin[a] * series[a];
            double cx = cos[b] * series[b] - ax;
            double cy = sin[b] * series[b] - ay;
            double length = System.Math.Sqrt(cx * cx + cy * cy);
            // The cross product equals distance times chord length, so it is compared against
            // tolerance times length with no division. For a 10 m chord and a 0.5 m tolerance the
            // bound is 5; a cross of 4 means 0.4 m and fits.
            double bound = tolerance * length;
            for (int k = a + 1; k < b; k++)
            {
                double px = cos[k] * series[k] - ax;
                double py = sin[k] * series[k] - ay;
                // When both ends coincide, the plain distance from that point is used instead.
                double distance = length > 0
                    ? System.Math.Abs(cx * py - cy * px)
                    : System.Math.Sqrt(px * px + py * py);
                // The negated test fails a span on NaN distances.
                if (!(distance <= (length > 0 ? bound : tolerance)))
                    return false;
            }
        }
        return true;
    }
}
