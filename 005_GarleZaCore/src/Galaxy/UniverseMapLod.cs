using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Whether the universe map draws each of its bodies at this zoom.
///
/// A galaxy's glow fades in over a band of zooms, and its smudge fades over a band of on-screen sizes, so a
/// body is never seen to pop.
/// </summary>
public static class UniverseMapLod
{
    /// <summary>
    /// The share of the smaller viewport side the universe's extent is fitted to when zoomed all the way out.
    /// </summary>
    public const double FitShare = 0.8;

    /// <summary>
    /// The zoom, in light-years per pixel, at which a galaxy's glow is fully shown.
    /// </summary>
    public const double GlowFullLightYearsPerPixel = 0.15;

    /// <summary>
    /// The zoom, in light-years per pixel, at which a galaxy's glow is gone.
    /// </summary>
    public const double GlowGoneLightYearsPerPixel = 0.01;

    /// <summary>
    /// The on-screen radius, in pixels, at which a smudge is fully shown.
    /// </summary>
    public const float SmudgeFullPx = 8f;

    /// <summary>
    /// The on-screen radius, in pixels, at which a smudge is gone.
    /// </summary>
    public const float SmudgeGonePx = 40f;

    /// <summary>
    /// The smallest radius, in pixels at a pixel scale of one, a galaxy's smudge is taken as.
    /// </summary>
    public const float SmudgeMinimumPx = 6f;

    /// <summary>
    /// How far the universe's galaxies reach from its middle.
    /// </summary>
    public static double ExtentLightYears(UniverseLayout universe)
    {
        System.ArgumentNullException.ThrowIfNull(universe);

        // An empty universe gives an extent of zero, and so a maximum zoom of zero as well.
        double extent = 0;
        for (int index = 0; index < universe.Galaxies.Count; index++)
        {
            UniverseGalaxy galaxy = universe.Galaxies[index];
            // This is the galaxy's farthest edge from the origin. A center at (300, 400) is 500
            // out, so with a radius of 50 the extent is 550.
            extent = Math.Max(extent, galaxy.CenterLightYears.Length + galaxy.RadiusLightYears);
        }

        return extent;
    }

    /// <summary>
    /// How far out the universe map may zoom: the whole extent fitted to <see cref="FitShare"/> of the smaller
    /// viewport side.
    /// </summary>
    public static double MaximumLightYearsPerPixel(UniverseLayout universe, double shortSidePx)
        => (2.0 * ExtentLightYears(universe)) / (FitShare * Math.Max(1.0, shortSidePx));

    /// <summary>
    /// How visible a galaxy's glow is.
    /// </summary>
    public static float GlowAlpha(double lightYearsPerPixel)
        => GalacticMapScale.SmoothBand(lightYearsPerPixel, GlowGoneLightYearsPerPixel, GlowFullLightYearsPerPixel);

    /// <summary>
    /// How visible a smudge is.
    /// </summary>
    public static float SmudgeAlpha(float radiusPx) => 1f - GalacticMapScale.SmoothBand(radiusPx, SmudgeFullPx, SmudgeGonePx);

    /// <summary>
    /// Whether a galaxy's glow draws at all.
    /// </summary>
    /// <param name="galaxy">The galaxy.</param>
    /// <param name="viewCenterLightYears">Where the viewport's middle is, in light-years.</param>
    /// <param name="lightYearsPerPixel">The zoom.</param>
    /// <param name="viewWidthPx">The viewport's width.</param>
    /// <param name="viewHeightPx">The viewport's height.</param>
    /// <param name="pixelScale">The device-independent pixel ratio the galaxy's size is read in.</param>
    public static bool Shows(UniverseGalaxy galaxy, Vec2D viewCenterLightYears, double lightYearsPerPixel,
        double viewWidthPx, double viewHeightPx, float pixelScale = 1f)
    {
        System.ArgumentNullException.ThrowIfNull(galaxy);

        // A glow below 1% is treated as gone, so the galaxy is rejected before any position math.
        if (GlowAlpha(lightYearsPerPixel) <= 0.01f)
        {
            return false; // The galaxy's glow is gone at this zoom.
        }

        // This is the galaxy's true on-screen radius. A radius of 50 ly at 0.1 ly/px gives 500 px.
        float radiusPx = (float)(galaxy.RadiusLightYears / lightYearsPerPixel);

        // The galaxy is never taken as smaller than its smallest smudge.
        float smudgePx = Math.Max(radiusPx, SmudgeMinimumPx * pixelScale);

        // A galaxy is only worth drawing while where its smudge would stand is on the map.
        Vec2D centerPx = (galaxy.CenterLightYears - viewCenterLightYears) / lightYearsPerPixel;
        // The test compares the smudge's bounding square against the half-viewport on each axis.
        // With a width of 800, a center 420 px off and a smudge of 30, the galaxy is 390 px in,
        // which is within 400, so it stays.
        if (Math.Abs(centerPx.X) - smudgePx > viewWidthPx * 0.5 ||
            Math.Abs(centerPx.Y) - smudgePx > viewHeightPx * 0.5)
        {
            return false;
        }

        // This test uses the true radius and not the floored smudge size. Once the radius reaches
        // SmudgeFullPx the second test holds, so a galaxy whose smudge has faded still draws.
        return SmudgeAlpha(radiusPx) > 0.01f || radiusPx >= SmudgeFullPx;
    }
}
