namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>Scanline flood fill of the canvas's colour regions into a stroke mask.</summary>
public static class FloodFill
{
    /// <summary>Largest region one seed may search, in pixels (8192²).</summary>
    private const long MaxRegionPixels = 1L << 26;

    /// <summary>
    /// From each seed, covers (at 255) every pixel connected to it, four-way, whose colour is within
    /// <paramref name="tolerance"/> (0..1, the largest premultiplied channel difference) of the seed's
    /// own pixel. With <paramref name="panelActive"/> a fill stays inside its seed's Bounds; without,
    /// inside those bounds joined with the canvas's tiles. A seed outside its region fills nothing.
    /// </summary>
    public static void FillAll(PaintCanvas canvas, StrokeMask mask, IReadOnlyList<FillSeed> seeds, double tolerance,
        bool panelActive)
    {
        foreach (var seed in seeds)
        {
            var region = seed.Bounds;
            if (!panelActive) region = region.Union(TileExtent(canvas));
            if (region.Area > MaxRegionPixels)
                region = region.Intersect(new PixelRect(seed.X - 4096, seed.Y - 4096, 8192, 8192));
            if (!region.Contains(seed.X, seed.Y)) continue;
            Fill(new Reader(canvas), mask, seed.X, seed.Y, region, Math.Max(0, tolerance));
        }
    }

    private static PixelRect TileExtent(PaintCanvas canvas)
    {
        var tiles = new List<PaintTile>();
        var extent = PixelRect.Empty;
        if (canvas.ContentBounds() is { } b) canvas.CollectTiles(b, allocate: false, tiles);
        foreach (var t in tiles) extent = extent.Union(t.Bounds);
        return extent;
    }

    private static void Fill(Reader canvas, StrokeMask mask, int sx, int sy, PixelRect region, double tolerance)
    {
        var target = canvas.Premultiplied(sx, sy);
        double limit = tolerance * 255 + 1e-9;
        bool Match(int x, int y)
        {
            var c = canvas.Premultiplied(x, y);
            return Math.Abs(c.R - target.R) <= limit && Math.Abs(c.G - target.G) <= limit
                && Math.Abs(c.B - target.B) <= limit && Math.Abs(c.A - target.A) <= limit;
        }
        int w = region.Width;
        var visited = new System.Collections.BitArray(checked((int)region.Area));
        bool Seen(int x, int y) => visited[(y - region.Y) * w + (x - region.X)];
        var stack = new Stack<(int X, int Y)>();
        stack.Push((sx, sy));
        while (stack.Count > 0)
        {
            var (x, y) = stack.Pop();
            if (Seen(x, y) || !Match(x, y)) continue;
            int xl = x, xr = x;
            while (xl > region.X && !Seen(xl - 1, y) && Match(xl - 1, y)) xl--;
            while (xr + 1 < region.Right && !Seen(xr + 1, y) && Match(xr + 1, y)) xr++;
            for (int i = xl; i <= xr; i++) visited[(y - region.Y) * w + (i - region.X)] = true;
            mask.CoverSpan(y, xl, xr + 1, 255);
            // One push per run of matching pixels on the rows above and below.
            for (int ny = y - 1; ny <= y + 1; ny += 2)
            {
                if (ny < region.Y || ny >= region.Bottom) continue;
                bool inRun = false;
                for (int i = xl; i <= xr; i++)
                {
                    bool open = !Seen(i, ny) && Match(i, ny);
                    if (open && !inRun) stack.Push((i, ny));
                    inRun = open;
                }
            }
        }
    }

    /// <summary>Pixel reads with the last tile cached; pixels with no tile are transparent black.</summary>
    private sealed class Reader(PaintCanvas canvas)
    {
        private PaintTile? _tile;
        private int _tx = int.MinValue, _ty = int.MinValue;

        public (double R, double G, double B, double A) Premultiplied(int x, int y)
        {
            int tx = PaintCanvas.TileCoord(x), ty = PaintCanvas.TileCoord(y);
            if (tx != _tx || ty != _ty) { _tile = canvas.TryGetTile(tx, ty); _tx = tx; _ty = ty; }
            if (_tile is null) return default;
            var p = _tile.Pixels;
            int o = _tile.IndexOf(x, y);
            double a = p[o + 3] / 255.0;
            return (p[o] * a, p[o + 1] * a, p[o + 2] * a, p[o + 3]);
        }
    }
}
