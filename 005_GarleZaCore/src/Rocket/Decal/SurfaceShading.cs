/*
 * Reduces a surface to a table of relief multipliers between 0.25 and 1. The surface arrives as
 * alpha-weighted luminance sums on a 65 by 33 row-major grid. Resolve first averages one value per
 * column. It builds a per-cell grid only when the caller asks to follow height, the surface is not
 * dark, enough columns are partly covered, and the grid's shade differs from the column profile by
 * more than the threshold. Sample reads either table bilinearly using the row count Resolve
 * reported, so the two calls must be paired.
 */
namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// Relief shading measured from a surface's weighted luminance over a fixed grid
/// of columns and rows. A single column profile is used unless both the shape and
/// the shade vary enough with height to justify the full grid.
/// </summary>
public static class SurfaceShading
{
    /// <summary>
    /// Both input arrays hold Columns * Rows cells, indexed as row * Columns + column.
    /// </summary>
    public const int Columns = 65;
    public const int Rows = 33;
    /// <summary>
    /// Relief maps the darkest possible shade to 1 - 0.75 = 0.25 and the brightest to 1.
    /// </summary>
    public const float ReliefStrength = 0.75f;
    public const float FlatRange = 0.025f;
    public const float ShapeVariation = 0.05f;
    public const float ShadeVariation = 0.03f;

    private const float MinBrightness = 0.001f;

    /// <summary>
    /// Column 0 maps to u 0 and column 64 to u 1, so column 32 sits at 0.5.
    /// </summary>
    public static float ColumnU(int column) => column / (float)(Columns - 1);

    /// <summary>
    /// A v of 0.5 gives 0.5 * 32 = 16, and values outside 0 to 1 clamp to the first or last row.
    /// </summary>
    public static int RowOf(float v) =>
        Math.Clamp((int)MathF.Round(v * (Rows - 1)), 0, Rows - 1);

    /// <summary>
    /// The shade table: one row of <see cref="Columns"/> values, or the full
    /// <see cref="Rows"/> by <see cref="Columns"/> grid when the surface changes
    /// with height. <paramref name="rows"/> says which one came back.
    /// </summary>
    public static float[] Resolve(float[] weightedLuma, float[] alphaWeight, bool followHeight, out int rows)
    {
        rows = 1;
        var columns = ColumnProfile(weightedLuma, alphaWeight, out var brightest);
        // A dark surface, or one whose covered cells fill or skip whole columns, keeps the single
        // row and skips the grid work.
        if (!followHeight || brightest <= MinBrightness || !ShapeVariesWithHeight(alphaWeight))
            return columns;

        var grid = Grid(weightedLuma, alphaWeight, brightest);
        // The grid is kept only when its alpha-weighted average gap from the column profile
        // exceeds 0.03.
        if (grid is null || MeanGap(grid, columns, alphaWeight) <= ShadeVariation)
            return columns;

        rows = Rows;
        return grid;
    }

    /// <summary>Bilinear lookup into a table returned by <see cref="Resolve"/>.</summary>
    public static float Sample(float[] shade, int rows, float u, float v)
    {
        var x = Math.Clamp(u, 0f, 1f) * (Columns - 1);
        var left = (int)x;
        var right = Math.Min(left + 1, Columns - 1);
        var across = x - left;
        // One-row tables ignore v. A u of 1 gives x 64 with left and right both 64, so the index
        // never passes the last column.
        if (rows <= 1)
            return Lerp(shade[left], shade[right], across);

        var y = Math.Clamp(v, 0f, 1f) * (rows - 1);
        var top = (int)y;
        var bottom = Math.Min(top + 1, rows - 1);
        var upper = Lerp(shade[top * Columns + left], shade[top * Columns + right], across);
        var lower = Lerp(shade[bottom * Columns + left], shade[bottom * Columns + right], across);
        return Lerp(upper, lower, y - top);
    }

    private static float[] ColumnProfile(float[] weightedLuma, float[] alphaWeight, out float brightest)
    {
        var profile = new float[Columns];
        var darkest = float.MaxValue;
        brightest = 0f;

        for (var column = 0; column < Columns; column++)
        {
            var luma = 0f;
            var weight = 0f;
            for (var row = 0; row < Rows; row++)
            {
                luma += weightedLuma[row * Columns + column];
                weight += alphaWeight[row * Columns + column];
            }

            // Dividing summed weighted luma by summed alpha gives the coverage-weighted mean, and
            // an uncovered column counts as full brightness 1.
            var mean = weight > 0f ? luma / weight : 1f;
            profile[column] = mean;
            darkest = Math.Min(darkest, mean);
            brightest = Math.Max(brightest, mean);
        }

        // A dark or nearly even surface gets no relief at all.
        if (brightest <= MinBrightness || brightest - darkest < FlatRange)
        {
            // Every column becomes 1, the neutral multiplier, when the brightest mean is near
            // black or the column means differ by under 0.025.
            Array.Fill(profile, 1f);
            return profile;
        }

        // Columns are scaled to the brightest, so half of the brightest gives 1 - 0.75 * 0.5 =
        // 0.625.
        for (var column = 0; column < Columns; column++)
            profile[column] = Relief(profile[column] / brightest);
        return profile;
    }

    private static bool ShapeVariesWithHeight(float[] alphaWeight)
    {
        var ragged = 0;
        for (var column = 0; column < Columns; column++)
        {
            var covered = 0;
            for (var row = 0; row < Rows; row++)
            {
                if (alphaWeight[row * Columns + column] > 0f)
                    covered++;
            }
            // A column counts by its smaller side, covered or empty: a full or empty column adds
            // 0, while a column with 10 of 33 cells covered adds 10.
            ragged += Math.Min(covered, Rows - covered);
        }
        // The threshold is 65 * 33 * 0.05 = 107.25, so at least 108 ragged cells are needed.
        return ragged > Columns * Rows * ShapeVariation;
    }

    /// <summary>
    /// The per-cell shade. Empty cells copy the nearest covered cell in their row,
    /// and empty rows copy the nearest covered row. Null when nothing is covered.
    /// </summary>
    private static float[]? Grid(float[] weightedLuma, float[] alphaWeight, float brightest)
    {
        var grid = new float[Columns * Rows];
        var rowFilled = new bool[Rows];
        var covered = new bool[Columns];
        var any = false;

        for (var row = 0; row < Rows; row++)
        {
            var start = row * Columns;
            var count = 0;
            for (var column = 0; column < Columns; column++)
            {
                var index = start + column;
                covered[column] = alphaWeight[index] > 0f;
                if (covered[column])
                {
                    // Cells use the same brightest value as the column profile, and the clamp in
                    // Relief holds a cell brighter than that at 1.
                    grid[index] = Relief(weightedLuma[index] / alphaWeight[index] / brightest);
                    count++;
                }
            }

            if (count != 0)
            {
                rowFilled[row] = any = true;
                for (var column = 0; column < Columns; column++)
                {
                    if (!covered[column])
                        grid[start + column] = grid[start + Nearest(covered, column)];
                }
            }
        }

        if (!any)
            return null;

        // Rows with no coverage copy the whole nearest filled row; any is true here, so such a row
        // exists.
        for (var row = 0; row < Rows; row++)
        {
            if (!rowFilled[row])
                Array.Copy(grid, Nearest(rowFilled, row) * Columns, grid, row * Columns, Columns);
        }
        return grid;
    }

    private static double MeanGap(float[] grid, float[] columns, float[] alphaWeight)
    {
        var total = 0d;
        var weight = 0d;
        for (var row = 0; row < Rows; row++)
        {
            for (var column = 0; column < Columns; column++)
            {
                var alpha = alphaWeight[row * Columns + column];
                if (alpha <= 0f)
                    continue;
                total += alpha * Math.Abs(grid[row * Columns + column] - columns[column]);
                weight += alpha;
            }
        }
        return weight > 0d ? total / weight : 0d;
    }

    private static int Nearest(bool[] set, int index)
    {
        // Searching outward checks the lower index first, so ties resolve to the earlier cell. The
        // index itself comes back only when no other entry is set.
        for (var distance = 1; distance < set.Length; distance++)
        {
            if (index - distance >= 0 && set[index - distance])
                return index - distance;
            if (index + distance < set.Length && set[index + distance])
                return index + distance;
        }
        return index;
    }

    /// <summary>
    /// The input is clamped to 0 to 1 before the 0.75 strength is applied.
    /// </summary>
    private static float Relief(float relative) =>
        1f - ReliefStrength * (1f - Math.Clamp(relative, 0f, 1f));

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
