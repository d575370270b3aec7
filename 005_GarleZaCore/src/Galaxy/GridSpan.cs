using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The integer cell range a circle of radius <c>r</c> around a point covers at a given cell size, shared
/// by everything that walks a grid of cells around a point.
/// </summary>
static class GridSpan
{
    /// <summary>The most cells a cover spans along one side.</summary>
    public const long MaximumCellsPerSide = 64;

    /// <summary>
    /// The cells covering a circle of radius <paramref name="radius"/> around <paramref name="centre"/>, in
    /// grid coordinates of cell size <paramref name="cell"/>, as inclusive <c>long</c> bounds. The radius is
    /// capped so the cover stays within <see cref="MaximumCellsPerSide"/> per side.
    /// </summary>
    /// <returns>
    /// <see langword="false"/> where the index would not be meaningful: non-positive cell, non-finite
    /// radius, or a centre too far out or not finite. The bounds are left empty (<c>x1 &lt; x0</c>),
    /// so a caller that forgets to check walks nothing rather than the grid.
    /// </returns>
    public static bool TryCover(Vec2D centre, double radius, double cell,
        out long x0, out long y0, out long x1, out long y1)
    {
        x0 = y0 = 0;
        // Empty bounds are set first, so every false return leaves x1 < x0.
        x1 = y1 = -1;
        // The negated comparisons also reject NaN.
        if (!(cell > 0) || !(radius >= 0) || !double.IsFinite(radius))
            return false;

        // Centres this far out, or not finite, get no cover.
        if (!(Math.Abs(centre.X) <= 1e13) || !(Math.Abs(centre.Y) <= 1e13))
            return false;

        // At cell 10 the radius caps at 315, a 630-wide span that covers at most 64 cells once
        // straddling is counted.
        radius = Math.Min(radius, (MaximumCellsPerSide - 1) / 2.0 * cell);

        // Floor, not truncation, so negative coordinates take the lower cell: -0.5 of a cell is
        // cell -1.
        x0 = (long)Math.Floor((centre.X - radius) / cell);
        y0 = (long)Math.Floor((centre.Y - radius) / cell);
        x1 = (long)Math.Floor((centre.X + radius) / cell);
        y1 = (long)Math.Floor((centre.Y + radius) / cell);
        return true;
    }
}
