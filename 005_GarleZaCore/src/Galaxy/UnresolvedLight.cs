using System;

namespace GarleZa.Core.Galaxy;

/// <summary>The light a galaxy's stars give where they are too small to draw one by one, and
/// how it is shared between the drawn dots and the wash that stands in for them.
/// </summary>
public static class UnresolvedLight
{
    /// <summary>The strength of a galaxy's glow.</summary>
    public const float GalaxyGlowStrength = 0.8f;

    /// <summary>The fill used when a readable brightness is blended toward its ceiling.</summary>
    public const float ReadableFillAlpha = 0.15f;

    /// <summary>
    /// The side of a leaf cell in light-years: thirty pixels at the given scale, floored at two
    /// light-years. A non-finite or negative scale counts as zero.
    /// </summary>
    public static double FieldCellLightYears(double lightYearsPerPixel)
    {
        var perPixel = double.IsFinite(lightYearsPerPixel) ? Math.Max(lightYearsPerPixel, 0) : 0;

        // Example: 0.1 ly/px gives a 3 ly cell. 0.05 ly/px gives 1.5, floored to 2, so that cell
        // spans 40 px rather than 30.
        return Math.Max(2, perPixel * 30);
    }

    /// <summary>
    /// The light the expected star dots of one leaf cell draw, spread over the cell's pixels,
    /// or nothing where the cell is starless or the scale is not a positive finite number.
    /// </summary>
    public static double FieldDotLight(double starsPerLeaf, double lightYearsPerPixel, double pixelScale)
    {
        // The !(x > 0) form makes NaN fail as well.
        if (!(starsPerLeaf > 0) || !double.IsFinite(starsPerLeaf)) return 0;
        if (!(lightYearsPerPixel > 0) || !double.IsFinite(lightYearsPerPixel)) return 0;

        double cellSide = FieldCellLightYears(lightYearsPerPixel);
        double cellPixels = cellSide / lightYearsPerPixel;
        double rimRadius = cellSide / 2;

        // From here rimRadius holds the squared half side. This is at least 1 because the side is
        // at least 2; a 3 ly cell gives 2.25.
        rimRadius *= rimRadius;

        double expectedInCell = Math.Min(starsPerLeaf, 1);
        // This is 1 - (1 - p)^n, with p the expected stars and n = rimRadius, computed to stay
        // accurate for small p. At p = 1 the log would be of zero, hence the branch. Example: p =
        // 0.5, n = 2.25 gives about 0.79.
        double c = expectedInCell >= 1 ? 1 : -double.ExpM1(rimRadius * double.LogP1(-expectedInCell));
        // The brightness argument is the base-4 log of rimRadius: 0 for a 2 ly cell, 1 for a 4 ly
        // cell.
        double raw = GalacticStarLod.StarGlyphLight(
            GalaxyStarField.TypicalBrightness(Math.Log(rimRadius) / Math.Log(4)),
            lightYearsPerPixel,
            Math.Max(pixelScale, 0));

        return c * raw / (cellPixels * cellPixels);
    }

    /// <summary>
    /// The resolved share of a source's drawn light against its full alpha, clamped to
    /// <c>[0, 1]</c>: everything where the full alpha is not a positive finite number or the
    /// drawn light is infinite, nothing where no light is drawn.
    /// </summary>
    public static double ResolvedShare(double fullAlpha, double drawnLight)
    {
        // A zero, negative or NaN full alpha reads as fully resolved, so WashAlpha gives zero.
        if (!(fullAlpha > 0) || !double.IsFinite(fullAlpha)) return 1;
        if (!(drawnLight > 0)) return 0;
        if (!double.IsFinite(drawnLight)) return 1;

        return Math.Clamp(drawnLight / fullAlpha, 0, 1);
    }

    /// <summary>
    /// The wash alpha: the unresolved share of the calibrated <paramref name="fullAlpha"/>,
    /// drawn once. The clamp bounds a light that exceeds the ceiling to a wash that merely
    /// stops painting.
    /// </summary>
    public static float WashAlpha(float fullAlpha, double resolvedShare)
    {
        double share = double.IsFinite(resolvedShare) ? Math.Clamp(resolvedShare, 0, 1) : 1;

        // Example: full alpha 0.8 with a resolved share of 0.25 gives a wash of 0.6.
        return (float)(Math.Max(fullAlpha, 0f) * (1 - share));
    }

    /// <summary>
    /// Blends a brightness above <paramref name="ceiling"/> toward it by
    /// <paramref name="fill"/>; a brightness at or below the ceiling, or a NaN ceiling, leaves it
    /// unchanged. The fill is clamped to <c>[0, 1]</c>.
    /// </summary>
    public static float Readable(float alpha, float ceiling, float fill)
    {
        float f = Math.Clamp(fill, 0f, 1f);

        // Example: alpha 1.0, ceiling 0.6 and fill 0.15 give 0.94. A NaN ceiling fails the
        // comparison, so alpha is returned as is.
        return alpha > ceiling ? alpha + (ceiling - alpha) * f : alpha;
    }
}
