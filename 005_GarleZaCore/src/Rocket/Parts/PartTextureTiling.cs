namespace GarleZa.Core.Rocket.Parts;

/// <summary>How many times a textured part repeats its picture across its width and up its height, measured in
/// 20 cm grid cells and capped.</summary>
public static class PartTextureTiling
{
    /// <summary>The most pictures a part repeats along one dimension.</summary>
    public const int MaxTiles = 2048;

    /// <summary>The most taper rows all of a part's tiles share; see <see cref="TaperRowsPerTile"/>.</summary>
    public const int MaxTaperRows = 2048;

    /// <summary>The most taper rows one tile may take.</summary>
    public const int MaxRowsPerTile = 256;

    /// <summary>Clamps a requested tile count to <c>[1, <see cref="MaxTiles"/>]</c>.</summary>
    public static int ClampTiles(int tiles) => Math.Clamp(tiles, 1, MaxTiles);

    /// <summary>How many tiles a part spans across its width: an explicit <see cref="PartDef.TextureTilesAcross"/>,
    /// else the part's width in 20 cm cells over the picture's cell width; one for a part with no cell size.</summary>
    public static int HorizontalTiles(PartDef def)
    {
        // With no cell size, or a zero or negative cell width, the result is one tile and an
        // explicit TextureTilesAcross is ignored.
        if (def.TextureCellSize is not { Width: > 0 } cell)
        {
            return 1;
        }
        // Example: a 3.2 m wide part is 16 cells; over a cell width of 4 that gives 4 tiles.
        // Math.Round rounds halves to even, and an explicit count is still clamped to 1..2048.
        return ClampTiles(def.TextureTilesAcross ?? (int)Math.Round(def.Width / 0.2 / cell.Width));
    }

    /// <summary>How many pictures high a part's tiling stacks: the height in 20 cm cells over the picture's cell
    /// height; one for a part with no cell size or whose one tile is its whole picture.</summary>
    public static int VerticalTiles(PartDef def, double heightMetres)
    {
        if (def.TextureCellSize is not { Height: > 0 } cell || IsWholePartPicture(def, cell))
        {
            return 1;
        }
        // Example: 2.4 m is 12 cells; over a cell height of 3 that gives 4 tiles.
        return ClampTiles((int)Math.Round(heightMetres / 0.2 / cell.Height));
    }

    /// <summary>How many sheets high a uniform-art part's tiling stacks (HUL-001.95.2): its height over one sheet's
    /// height at the tile width and the art's aspect, at least one and never more than <paramref name="tiles"/>.
    /// Invalid sizes keep <paramref name="tiles"/>.</summary>
    public static int UniformArtVerticalTiles(int tiles, double tileWidth, double height,
        double textureWidth, double textureHeight)
    {
        // A single tile and any non-positive size return tiles unchanged.
        if (tiles <= 1 || tileWidth <= 0 || height <= 0 || textureWidth <= 0 || textureHeight <= 0)
        {
            return tiles;
        }
        // The whole sheets that stack under the part's height, capped at the requested tiles.
        var height_sheets = Math.Round(height / (tileWidth * textureHeight / textureWidth));
        // Example: a 1 m tile width with 512x1024 art makes a 2 m sheet. A 6 m height then gives 3
        // sheets, or tiles where tiles is fewer.
        return height_sheets >= tiles ? tiles : Math.Max(1, (int)height_sheets);
    }

    /// <summary>True when the part measures exactly one tile in 20 cm cells and carries a collider polygon of at
    /// least three points.</summary>
    private static bool IsWholePartPicture(PartDef def, (int Width, int Height) tile)
    {
        var gridCell = 0.2;
        if ((int)Math.Round(def.Width / gridCell) != tile.Width
            || (int)Math.Round(def.Height / gridCell) != tile.Height)
        {
            return false;
        }
        // A part with no collider, or none with three or more points, tiles normally.
        var polygons = def.Collider?.Polygons;
        if (polygons is null)
        {
            return false;
        }
        for (var i = 0; i < polygons.Count; i++)
        {
            if (polygons[i].Points.Count >= 3)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The taper rows one tile takes: <paramref name="requestedRowsPerTile"/> clamped to
    /// <c>[1, <see cref="MaxRowsPerTile"/>]</c> and to <c>[1, <see cref="MaxTaperRows"/> / tiles]</c>.</summary>
    public static int TaperRowsPerTile(int tiles, int requestedRowsPerTile)
    {
        var requested = Math.Clamp(requestedRowsPerTile, 1, MaxRowsPerTile);
        // ClampTiles keeps a zero or negative tile count from dividing by zero. Example: 16 tiles
        // gives a ceiling of 128, so a request of 200 yields 128. At 2048 tiles the ceiling is 1.
        var ceiling = MaxTaperRows / ClampTiles(tiles);
        return Math.Clamp(requested, 1, Math.Max(1, ceiling));
    }
}
