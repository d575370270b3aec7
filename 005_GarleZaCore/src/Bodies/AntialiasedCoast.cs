namespace GarleZa.Core.Bodies;

internal static class AntialiasedCoast
{
    public const double BandPixels = 3.0;

    /// <summary>
    /// Replaces the signed distance of every pixel within <see cref="BandPixels"/> of the coast with
    /// its distance to the sub-pixel coastline that the partially covered pixels trace (marching
    /// squares on the mask's coverage). Water (mask below 128) stays positive and land negative.
    /// </summary>
    public static void Refine(int width, int height, ReadOnlySpan<byte> mask, double[] signedDistance)
    {
        if (width < 2 || height < 2) return;
        // Coverage around the 50% level: positive in water.
        var value = new double[mask.Length];
        for (var i = 0; i < mask.Length; i++) value[i] = (127.5 - mask[i]) / 255.0;

        // The segments of each cell, indexed by cell so a pixel only looks at nearby cells.
        var segments = new List<double>();
        var cellStart = new int[((width - 1) * (height - 1)) + 1];
        Span<double> output = stackalloc double[8];
        for (var cy = 0; cy < height - 1; cy++)
        {
            for (var cx = 0; cx < width - 1; cx++)
            {
                cellStart[(cy * (width - 1)) + cx] = segments.Count / 4;
                var count = CellSegments(value, width, cx, cy, output);
                for (var k = 0; k < count * 4; k++) segments.Add(output[k]);
            }
        }
        cellStart[^1] = segments.Count / 4;
        if (segments.Count == 0) return;
        var flat = segments.ToArray();

        var reach = (int)Math.Ceiling(BandPixels) + 1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = (y * width) + x;
                if (!(Math.Abs(signedDistance[i]) <= BandPixels)) continue;
                var best = double.PositiveInfinity;
                for (var cy = Math.Max(0, y - reach); cy <= Math.Min(height - 2, y + reach); cy++)
                {
                    for (var cx = Math.Max(0, x - reach); cx <= Math.Min(width - 2, x + reach); cx++)
                    {
                        var cell = (cy * (width - 1)) + cx;
                        for (var s = cellStart[cell]; s < cellStart[cell + 1]; s++)
                            best = Math.Min(best, SegmentDistanceSquared(flat, s, x, y));
                    }
                }
                if (double.IsPositiveInfinity(best)) continue;
                var distance = Math.Sqrt(best);
                signedDistance[i] = mask[i] < 128 ? distance : -distance;
            }
        }
    }

    /// <summary>
    /// Marching squares for one cell: up to two zero crossings, written as segment pairs. The saddle case is
    /// resolved by the mean of the four corners.
    /// </summary>
    private static int CellSegments(double[] value, int width, int cx, int cy, Span<double> output)
    {
        // The grid is row-major with `width` columns. The caller must keep cx + 1 < width and cy +
        // 1 within the rows.
        var nw = value[(cy * width) + cx];
        var ne = value[(cy * width) + cx + 1];
        var sw = value[((cy + 1) * width) + cx];
        var se = value[((cy + 1) * width) + cx + 1];

        Span<double> crossX = stackalloc double[4];
        Span<double> crossY = stackalloc double[4];
        Span<bool> crosses = stackalloc bool[4];
        // Edges are numbered north 0, east 1, south 2, west 3. Each starts at the given corner and
        // steps by (dx, dy).
        crosses[0] = Edge(nw, ne, cx, cy, 1.0, 0.0, crossX, crossY, 0);
        crosses[1] = Edge(ne, se, cx + 1, cy, 0.0, 1.0, crossX, crossY, 1);
        crosses[2] = Edge(sw, se, cx, cy + 1, 1.0, 0.0, crossX, crossY, 2);
        crosses[3] = Edge(nw, sw, cx, cy, 0.0, 1.0, crossX, crossY, 3);

        var hits = 0;
        for (var edge = 0; edge < 4; edge++)
        {
            if (crosses[edge])
            {
                hits++;
            }
        }

        // Sign changes around a closed cell come in even counts, so the only cases are 0, 2 or 4
        // crossings. Two crossings make one segment.
        if (hits == 2)
        {
            var at = 0;
            for (var edge = 0; edge < 4; edge++)
            {
                if (crosses[edge])
                {
                    output[at++] = crossX[edge];
                    output[at++] = crossY[edge];
                }
            }
            return 1;
        }

        if (hits != 4)
        {
            return 0;
        }

        // The saddle case needs room for 8 values in output. If the centre shares nw's sign, nw
        // and se are joined and the cut-off corners are ne and sw. Otherwise nw and se are cut
        // off.
        var inside = (nw + ne + sw + se) * 0.25 > 0.0;
        if (inside == (nw > 0.0))
        {
            Put(output, 0, crossX, crossY, 0, 1);
            Put(output, 4, crossX, crossY, 2, 3);
        }
        else
        {
            Put(output, 0, crossX, crossY, 0, 3);
            Put(output, 4, crossX, crossY, 1, 2);
        }

        return 2;
    }

    /// <summary>Records where the zero crossing lies along the edge, if the edge's ends differ in sign.</summary>
    private static bool Edge(double a, double b, double x, double y, double dx, double dy, Span<double> crossX, Span<double> crossY, int slot)
    {
        if ((a > 0.0) == (b > 0.0))
        {
            return false;
        }

        // The ends differ in sign, so a − b is never zero and `at` lies in [0, 1). For example, a
        // = 1 and b = −3 give 0.25.
        var at = a / (a - b);
        crossX[slot] = x + (dx * at);
        crossY[slot] = y + (dy * at);
        return true;
    }

    private static void Put(Span<double> output, int at, Span<double> crossX, Span<double> crossY, int a, int b)
    {
        output[at] = crossX[a];
        output[at + 1] = crossY[a];
        output[at + 2] = crossX[b];
        output[at + 3] = crossY[b];
    }

    /// <summary>
    /// Squared distance from a point to a segment; zero-length segments are guarded against.
    /// </summary>
    private static double SegmentDistanceSquared(double[] segments, int s, double px, double py)
    {
        var ax = segments[(s * 4)];
        var ay = segments[(s * 4) + 1];
        var dx = segments[(s * 4) + 2] - ax;
        var dy = segments[(s * 4) + 3] - ay;
        var length2 = (dx * dx) + (dy * dy);
        // A zero-length segment uses t = 0, the distance to its single point.
        var t = length2 > 0.0 ? Math.Clamp((((px - ax) * dx) + ((py - ay) * dy)) / length2, 0.0, 1.0) : 0.0;
        var ex = ax + (dx * t) - px;
        var ey = ay + (dy * t) - py;
        return (ex * ex) + (ey * ey);
    }
}
