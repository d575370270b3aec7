namespace GarleZa.Core.Bodies;

/// <summary>
/// Where the planet renderer's ladder level may stand, expressed as a rectangle in the source
/// map's UV space.
/// </summary>
public readonly record struct PlanetTileRect(double U0, double V0, double Size)
{
    /// <summary>Whether the rectangle contains the given uv range entirely.</summary>
    public bool Contains(double minU, double minV, double maxU, double maxV)
        => U0 <= minU && V0 <= minV && U0 + Size >= maxU && V0 + Size >= maxV;
}

/// <summary>
/// The arithmetic of a detail level's tile: grid alignment, dyadic footprint sizes and the
/// refresh policy behind panning.
/// </summary>
/// <remarks>
/// Everything here decides whether an extra square of the map is drawn and where it stands; none
/// of it needs the graphics server, and the renderer draws from the decisions rather than making
/// them.
/// <para>
/// Grid alignment makes consecutive tiles sub-rectangles of one sampling grid, so feedback from
/// pixels already on hand is exact up to rounding. Power of two sizes bound the number of distinct
/// source textures to one per level.
/// </para>
/// <para>
/// The refresh policy is a hysteresis: a held tile that still covers the view and is not too
/// coarse is left where it is, so accumulated feedback copies do not smear themselves.
/// </para>
/// </remarks>
public static class PlanetDetailTiles
{
    /// <summary>
    /// The magnification of the base image, in screen pixels per base texel, below which no tile
    /// is drawn.
    /// </summary>
    public const double MinimumBaseMagnification = 2.0;

    /// <summary>
    /// How many times larger than the tile the view calls for a held tile may be and still be
    /// kept.
    /// </summary>
    public const double KeepCoarserBy = 4.0;

    /// <summary>The factor by which a refresh must gain magnification to be redrawn.</summary>
    public const double RequiredGain = 2.0;

    /// <summary>
    /// The tile that should stand at the given measured uv range (inclusive of its bounds),
    /// held or repositioned as the refresh policy directs, or <c>null</c> where no finer level
    /// improves on the base image.
    /// </summary>
    public static PlanetTileRect? Choose(double minU, double minV, double maxU, double maxV,
        double pixelsPerUv, int tileSizePx, int baseTexturePx, PlanetTileRect? current,
        int maximumLevel = PlanetDetailTiles.MaximumLevel)
    {
        // The tile is square, so the wider of the two extents decides its size.
        double span = Math.Max(maxU - minU, maxV - minV);
        // The negated comparisons also reject NaN. A finite span with finite minima implies finite
        // maxima.
        if (!(span >= 0.0) || !double.IsFinite(span) || !double.IsFinite(minU)
            || !double.IsFinite(minV) || !(pixelsPerUv > 0.0) || !double.IsFinite(pixelsPerUv)
            || baseTexturePx <= 0 || tileSizePx <= 0)
        {
            return null;
        }

        // Painting needs magnification that the base level lacks: below it the base image is
        // sampled directly.
        if (pixelsPerUv / baseTexturePx < PlanetDetailTiles.MinimumBaseMagnification)
            return null;

        // This is the largest power of two size at least twice the span. A span of 0.01 gives
        // floor(-log2 0.02) = 5, a size of 1/32. Level 1 is the coarsest, so a tile is never more
        // than half the map.
        int level = Math.Clamp((int)Math.Floor(-Math.Log2(Math.Max(span * 2.0, 1e-9))),
            1, Math.Clamp(maximumLevel, 1, PlanetDetailTiles.MaximumLevel));
        double size = Math.Pow(2.0, -level);

        // After clamping the size can fall short of twice the span, either because the span is
        // over a quarter or because the level would pass the maximum. Such a view gets no tile.
        if (span * 2.0 > size + 1e-12)
            return null;

        // A tile that covers more than half its own pixels' worth of base texels adds too little
        // resolution over the base image to be worth drawing.
        if (size * baseTexturePx > tileSizePx / 2.0)
            return null;

        // Hysteresis: a held tile that still covers the view and is no more than KeepCoarserBy
        // times the wanted size is left in place.
        if (current is { } held && held.Contains(minU, minV, maxU, maxV)
            && held.Size <= size * PlanetDetailTiles.KeepCoarserBy)
        {
            // A held tile up to four times coarser than wanted is kept. A held tile finer than
            // wanted is also kept while it still contains the view.
            return held;
        }

        // Origins snap to a quarter-size grid. The view reaches at most size/4 from its centre,
        // and flooring moves the edge back by less than a quarter, so the new tile always contains
        // the view.
        double step = size * 0.25;
        double centreU = (minU + maxU) * 0.5;
        double centreV = (minV + maxV) * 0.5;
        return new PlanetTileRect(Math.Floor((centreU - size * 0.5) / step) * step,
            Math.Floor((centreV - size * 0.5) / step) * step, size);
    }

    /// <summary>
    /// The level whose equivalent resolution covers the footprint, for reference and tests.
    /// </summary>
    public static int LevelForEquivalent(int tileSizePx, int maximumEquivalentPx)
        => Math.Clamp((int)Math.Floor(Math.Log2(Math.Max((double)maximumEquivalentPx / tileSizePx, 2.0))),
            1, PlanetDetailTiles.MaximumLevel);

    /// <summary>One source texel's width in the body's own metres, at this tile.</summary>
    public static double TexelMetres(double bodyRadius, double cutout, PlanetTileRect tile, int tileSizePx)
        => (bodyRadius * 2.0 / Math.Clamp(cutout, 1e-6, 1.0)) * tile.Size / tileSizePx;

    /// <summary>A level's equivalent size: the whole map's width at this tile's resolution.</summary>
    /// <remarks>Saturates at 2^29 - 1.</remarks>
    public static int EquivalentSize(PlanetTileRect tile, int tileSizePx)
        => (int)Math.Min(536870911.0, Math.Round(tileSizePx / tile.Size));

    /// <summary>The deepest level the renderer builds a material for.</summary>
    public const int MaximumLevel = 12;
}
