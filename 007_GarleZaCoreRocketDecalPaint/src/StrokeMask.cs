namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// The working coverage of the stroke being drawn: sparse 256×256 single-channel tiles on the canvas's
/// pixel grid. Brush dabs add depth (−ln(1 − alpha)) to a float layer, so overlapping dabs combine as
/// 1 − Π(1 − alpha) whatever batches they arrive in; <see cref="Resolve"/> turns the depth into bytes over
/// the coverage the tile held before its first dab. Fills and polygons write coverage bytes directly.
/// </summary>
public sealed class StrokeMask
{
    private readonly Dictionary<long, MaskTile> _tiles = new();
    private readonly object _gate = new();

    /// <summary>One tile of coverage: Pixels are 0..255, row-major, PaintTile.Size wide.</summary>
    public sealed class MaskTile
    {
        internal MaskTile(int tileX, int tileY) { TileX = tileX; TileY = tileY; }
        public int TileX { get; }
        public int TileY { get; }
        public byte[] Pixels { get; } = new byte[PaintTile.Size * PaintTile.Size];
        /// <summary>Summed dab depth; null until a dab lands on the tile.</summary>
        internal float[]? Depth;
        /// <summary>The coverage the tile held when its depth layer began.</summary>
        internal byte[]? Base;
        internal bool Dirty;

        /// <summary>The depth layer, begun over the current coverage on first use.</summary>
        internal float[] DepthLayer()
        {
            if (Depth is null)
            {
                Base = (byte[])Pixels.Clone();
                Depth = new float[Pixels.Length];
            }
            Dirty = true;
            return Depth;
        }
    }

    public bool IsEmpty { get { lock (_gate) return _tiles.Count == 0; } }

    public void Clear() { lock (_gate) _tiles.Clear(); }

    /// <summary>The tile's coverage bytes, or null when the tile was never touched.</summary>
    public byte[]? TryGetTile(int tx, int ty)
    {
        lock (_gate) return _tiles.TryGetValue(PaintCanvas.Key(tx, ty), out var t) ? t.Pixels : null;
    }

    internal MaskTile GetOrCreate(int tx, int ty)
    {
        lock (_gate)
        {
            long key = PaintCanvas.Key(tx, ty);
            if (!_tiles.TryGetValue(key, out var t)) _tiles[key] = t = new MaskTile(tx, ty);
            return t;
        }
    }

    /// <summary>Every tile the mask holds.</summary>
    public void SnapshotTouched(List<MaskTile> into)
    {
        into.Clear();
        lock (_gate) into.AddRange(_tiles.Values);
    }

    /// <summary>Writes coverage from depth on every tile dabbed since the last resolve, and lists them.</summary>
    public void Resolve(List<(int TileX, int TileY)>? resolved = null)
    {
        List<MaskTile> dirty = [];
        lock (_gate) foreach (var t in _tiles.Values) if (t.Dirty) dirty.Add(t);
        foreach (var t in dirty)
        {
            t.Dirty = false;
            var depth = t.Depth!;
            var bases = t.Base!;
            var p = t.Pixels;
            for (int i = 0; i < p.Length; i++)
            {
                if (depth[i] <= 0) { p[i] = bases[i]; continue; }
                double a = SweepProfile.Alpha01(depth[i]);
                p[i] = (byte)Math.Round(255 - (255 - bases[i]) * (1 - a));
            }
            resolved?.Add((t.TileX, t.TileY));
        }
    }

    /// <summary>Raises the coverage of pixels x0..x1−1 on row y to at least <paramref name="coverage"/>.</summary>
    internal void CoverSpan(int y, int x0, int x1, byte coverage)
    {
        int ty = PaintCanvas.TileCoord(y);
        while (x0 < x1)
        {
            int tx = PaintCanvas.TileCoord(x0), end = Math.Min(x1, (tx + 1) * PaintTile.Size);
            var p = GetOrCreate(tx, ty).Pixels;
            int row = (y - ty * PaintTile.Size) * PaintTile.Size - tx * PaintTile.Size;
            for (int x = x0; x < end; x++) if (p[row + x] < coverage) p[row + x] = coverage;
            x0 = end;
        }
    }
}
