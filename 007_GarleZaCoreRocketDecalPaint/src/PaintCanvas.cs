namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// The painted layer: sparse 256×256 RGBA tiles in pixel space (x right, y down; cell y grows up, so
/// pixel y = −cell y × PixelsPerCell), plus the RGBA mip the view draws from. Not thread-safe: callers
/// share one lock.
/// </summary>
public sealed class PaintCanvas
{
    private readonly Dictionary<long, PaintTile> _tiles = new();

    public PaintCanvas(int pixelsPerCell, int mipFactor = 1)
    {
        PixelsPerCell = pixelsPerCell;
        Mip = new TileMip(mipFactor, 4);
    }

    public int PixelsPerCell { get; }
    /// <summary>The downsampled copy of every tile at the display factor.</summary>
    public TileMip Mip { get; }
    public int TileCount => _tiles.Count;

    /// <summary>Tile coordinate holding a pixel coordinate; floors, so −1 is in tile −1.</summary>
    public static int TileCoord(int px) => px >> 8;
    public static long Key(int x, int y) => ((long)x << 32) | (uint)y;

    public double CellToPixelX(double cellX) => cellX * PixelsPerCell;
    public double CellToPixelY(double cellY) => -cellY * PixelsPerCell;

    public PaintTile? TryGetTile(int tx, int ty) => _tiles.TryGetValue(Key(tx, ty), out var t) ? t : null;

    public PaintTile GetOrCreateTile(int tx, int ty)
    {
        long key = Key(tx, ty);
        if (!_tiles.TryGetValue(key, out var t)) _tiles[key] = t = new PaintTile(tx, ty);
        return t;
    }

    public void RemoveTile(int tx, int ty)
    {
        if (_tiles.Remove(Key(tx, ty))) Mip.ClearTile(tx, ty);
    }

    public void Clear()
    {
        _tiles.Clear();
        Mip.Clear();
    }

    /// <summary>The tiles under <paramref name="rect"/>, created when <paramref name="allocate"/>.</summary>
    public void CollectTiles(PixelRect rect, bool allocate, List<PaintTile> into)
    {
        into.Clear();
        if (rect.IsEmpty) return;
        for (int ty = TileCoord(rect.Y); ty <= TileCoord(rect.Bottom - 1); ty++)
            for (int tx = TileCoord(rect.X); tx <= TileCoord(rect.Right - 1); tx++)
                if ((allocate ? GetOrCreateTile(tx, ty) : TryGetTile(tx, ty)) is { } t) into.Add(t);
    }

    /// <summary>Rewrites the tile's block of the mip from its pixels.</summary>
    public void RefreshMip(PaintTile tile)
    {
        Mip.Ensure(tile.TileX, tile.TileY);
        Mip.WriteTile(tile.TileX, tile.TileY, tile.Pixels);
    }

    /// <summary>Changes the mip's factor and rebuilds it from every tile.</summary>
    public void SetMipFactor(int factor)
    {
        Mip.SetFactor(factor);
        foreach (var t in _tiles.Values) RefreshMip(t);
    }

    public bool TryGetPixel(int x, int y, out byte r, out byte g, out byte b, out byte a)
    {
        r = g = b = a = 0;
        if (TryGetTile(TileCoord(x), TileCoord(y)) is not { } t) return false;
        int o = t.IndexOf(x, y);
        var p = t.Pixels;
        (r, g, b, a) = (p[o], p[o + 1], p[o + 2], p[o + 3]);
        return true;
    }

    /// <summary>Bounding rect of every painted pixel, or null when nothing is painted.</summary>
    public PixelRect? ContentBounds()
    {
        var all = PixelRect.Empty;
        foreach (var t in _tiles.Values)
            if (t.ContentBounds(out var local))
                all = all.Union(new PixelRect(local.X + t.OriginX, local.Y + t.OriginY, local.Width, local.Height));
        return all.IsEmpty ? null : all;
    }

    public void PruneBlankTile(int tx, int ty)
    {
        if (TryGetTile(tx, ty) is { IsBlank: true }) RemoveTile(tx, ty);
    }

    public void PruneBlankTiles()
    {
        var blank = new List<PaintTile>();
        foreach (var t in _tiles.Values) if (t.IsBlank) blank.Add(t);
        foreach (var t in blank) RemoveTile(t.TileX, t.TileY);
    }
}
