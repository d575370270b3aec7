namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>Scanline fill of a closed outline into a stroke mask, sampled at pixel centres (even-odd rule).</summary>
public static class PolygonRasterizer
{
    /// <summary>Fills the polygon through <paramref name="points"/> (cells, y up) at full coverage; the
    /// last point joins back to the first. Fewer than three points fill nothing.</summary>
    public static void FillCells(StrokeMask mask, IReadOnlyList<StrokePoint> points, double pixelsPerCell)
    {
        int n = points.Count;
        if (n < 3) return;
        var xs = new double[n];
        var ys = new double[n];
        double minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            xs[i] = points[i].X * pixelsPerCell;
            ys[i] = -points[i].Y * pixelsPerCell;
            minY = Math.Min(minY, ys[i]);
            maxY = Math.Max(maxY, ys[i]);
        }
        var crossings = new List<double>();
        // Rows whose centre y + 0.5 lies inside [minY, maxY).
        for (int y = (int)Math.Ceiling(minY - 0.5); y + 0.5 < maxY; y++)
        {
            double cy = y + 0.5;
            crossings.Clear();
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // Half-open in y, so a vertex on the row counts once.
                if ((ys[i] <= cy) == (ys[j] <= cy)) continue;
                crossings.Add(xs[j] + (cy - ys[j]) / (ys[i] - ys[j]) * (xs[i] - xs[j]));
            }
            crossings.Sort();
            for (int k = 0; k + 1 < crossings.Count; k += 2)
            {
                // Pixels whose centre x + 0.5 lies within the span.
                int x0 = (int)Math.Ceiling(crossings[k] - 0.5), x1 = (int)Math.Ceiling(crossings[k + 1] - 0.5);
                if (x1 > x0) mask.CoverSpan(y, x0, x1, 255);
            }
        }
    }
}
