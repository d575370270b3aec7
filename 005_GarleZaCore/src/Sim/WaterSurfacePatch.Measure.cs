using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

internal sealed partial class WaterSurfacePatch
{
    /// <summary>
    /// Area and centroid of the part of <paramref name="polygon"/> (vessel-relative, world axes)
    /// that lies below the patch's water surface, the surface taken as its height over the
    /// tangent axis. Returns false when the polygon leaves the sampled patch sideways or the patch
    /// is unusable, so the caller measures it another way. <paramref name="full"/>, the whole
    /// polygon's area and centroid when known, is returned as is for a polygon wholly under water.
    /// </summary>
    internal bool TryMeasure(ReadOnlySpan<Vec2D> polygon, out (double Area, Vec2D Centre) measured,
        (double Area, Vec2D Centre)? full = null)
    {
        measured = default;
        int n = polygon.Length;
        if (_count < 2 || n < 3) return false;
        Span<Vec2D> local = n <= 64 ? stackalloc Vec2D[n] : new Vec2D[n];
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            local[i] = new Vec2D(polygon[i].Dot(_tangent), polygon[i].Dot(_radial));
            minX = Math.Min(minX, local[i].X); maxX = Math.Max(maxX, local[i].X);
            minY = Math.Min(minY, local[i].Y); maxY = Math.Max(maxY, local[i].Y);
        }
        if (minX < _surface[0].X || maxX > _surface[_count - 1].X) return false;
        // Wholly above the highest sample is dry; wholly below the lowest is the whole polygon.
        if (minY >= _maximumHeight) return true;
        if (maxY <= _minimumHeight && full is { } whole) { measured = whole; return true; }

        // Breakpoints: every vertex, every surface node and every edge-surface crossing. Between
        // two of them each edge and the surface are straight, so the wet height of every crossing
        // section is linear in x and Simpson's rule integrates area and moments exactly.
        var cuts = new List<double>(n * 2 + 8);
        for (int i = 0; i < n; i++) cuts.Add(local[i].X);
        for (int s = SegmentAt(minX); s < _count - 1 && _surface[s].X <= maxX; s++)
            if (_surface[s].X > minX) cuts.Add(_surface[s].X);
        Span<double> along = stackalloc double[2];
        for (int i = 0; i < n; i++)
        {
            Vec2D a = local[i], b = local[(i + 1) % n];
            if (Math.Abs(b.X - a.X) < 1e-15) continue;
            double lo = Math.Min(a.X, b.X), hi = Math.Max(a.X, b.X);
            for (int s = SegmentAt(lo); s < _count - 1 && _surface[s].X < hi; s++)
            {
                double x0 = Math.Max(lo, _surface[s].X), x1 = Math.Min(hi, _surface[s + 1].X);
                if (!(x1 > x0)) continue;
                int found = 0;
                AddCrossing(EdgeY(a, b, x0) - SurfaceY(x0), EdgeY(a, b, x1) - SurfaceY(x1), along, ref found);
                for (int k = 0; k < found; k++) cuts.Add(x0 + (x1 - x0) * along[k]);
            }
        }
        cuts.Sort();

        double area = 0, momentX = 0, momentY = 0;
        Span<int> crossings = n <= 64 ? stackalloc int[n] : new int[n];
        for (int c = 0; c + 1 < cuts.Count; c++)
        {
            double x0 = cuts[c], x1 = cuts[c + 1];
            if (!(x1 - x0 > 1e-12)) continue;
            double xm = 0.5 * (x0 + x1);
            // The edges spanning this slab, ordered by height at its middle, pair into sections.
            int count = 0;
            for (int i = 0; i < n; i++)
            {
                Vec2D a = local[i], b = local[(i + 1) % n];
                if (Math.Min(a.X, b.X) < xm && Math.Max(a.X, b.X) > xm) crossings[count++] = i;
            }
            var edges = crossings[..count];
            // Sort the edge indices by height at xm (insertion sort: a handful of edges).
            for (int i = 1; i < count; i++)
                for (int j = i; j > 0 && EdgeYAt(local, edges[j - 1], xm) > EdgeYAt(local, edges[j], xm); j--)
                    (edges[j - 1], edges[j]) = (edges[j], edges[j - 1]);
            for (int p = 0; p + 1 < count; p += 2)
            {
                int bottom = edges[p], top = edges[p + 1];
                double f0 = 0, fm = 0, f1 = 0, g0 = 0, gm = 0, g1 = 0;
                Wet(local, bottom, top, x0, ref f0, ref g0);
                Wet(local, bottom, top, xm, ref fm, ref gm);
                Wet(local, bottom, top, x1, ref f1, ref g1);
                double w = (x1 - x0) / 6.0;
                area += w * (f0 + 4 * fm + f1);
                momentX += w * (x0 * f0 + 4 * xm * fm + x1 * f1);
                momentY += w * (g0 + 4 * gm + g1);
            }
        }
        if (area <= 1e-12) return true;
        double cx = momentX / area, cy = momentY / area;
        measured = (area, _tangent * cx + _radial * cy);
        return true;
    }

    /// <summary>Wet height of one section at x (bottom edge up to the lower of top edge and surface) and its first moment in y.</summary>
    private void Wet(ReadOnlySpan<Vec2D> local, int bottom, int top, double x, ref double length, ref double moment)
    {
        double low = EdgeYAt(local, bottom, x), high = Math.Min(EdgeYAt(local, top, x), SurfaceY(x));
        if (!(high > low)) return;
        length = high - low;
        moment = 0.5 * (high * high - low * low);
    }

    private static double EdgeYAt(ReadOnlySpan<Vec2D> local, int edge, double x)
        => EdgeY(local[edge], local[(edge + 1) % local.Length], x);

    private static double EdgeY(Vec2D a, Vec2D b, double x) => a.Y + (b.Y - a.Y) * ((x - a.X) / (b.X - a.X));

    private double SurfaceY(double x)
    {
        int s = SegmentAt(x);
        return Height(_surface[s], _surface[s + 1], Math.Clamp(x, _surface[s].X, _surface[s + 1].X));
    }
}
