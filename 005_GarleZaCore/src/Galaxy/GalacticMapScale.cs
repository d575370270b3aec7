using System;
using GarleZa.Core.Sim;
using static GarleZa.Core.Maths.DeterministicMath;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The scale loop for the one galaxy map. Camera metres convert to light-years;
/// rendering asks for smooth interstellar alpha
/// instead of using the same threshold as turning the star renderer on and off.
/// </summary>
public static class GalacticMapScale
{
    public const double StellarSoiRadiusLightYears = 0.3d;
    public const double StellarSoiExitHysteresisLightYears = 1e-6d;

    /// <summary>
    /// All bands are in light-years per pixel, so larger values mean zoomed further out. The
    /// interstellar fade spans one decade, 2e-5 to 2e-4.
    /// </summary>
    public const double InterstellarFadeStartLightYearsPerPixel = 2e-5d;
    public const double InterstellarFadeEndLightYearsPerPixel = 2e-4d;
    public const double StarLabelFadeStartLightYearsPerPixel = 0.04d;
    public const double StarLabelFadeEndLightYearsPerPixel = 0.09d;

    // One smoothstep band in the zoom domain for GalaxyAlpha.
    public const double GalaxyFadeStartLightYearsPerPixel = 8d;
    /// <summary>
    /// Starts at 8 ly/px, well past the 0.09 end of the star-label fade, so star names are gone
    /// before galaxies begin to appear.
    /// </summary>
    public const double GalaxyFadeEndLightYearsPerPixel = 80d;

    // The sprite band's ends, as a galaxy's radius in pixels.
    private const double GalaxyStarsFullRadiusPixels = 6600d;
    /// <summary>
    /// For a galaxy of radius 66,000 ly, the sprite band runs from 10 ly/px (radius 6600 px) to 100
    /// ly/px (radius 660 px).
    /// </summary>
    private const double GalaxySpriteFullRadiusPixels = 660d;

    /// <summary>
    /// The single conversion from camera metres to display light-years. <paramref name="metresPerPixel"/> is
    /// world metres represented by one device pixel.
    /// </summary>
    public static double LightYearsPerPixel(double metresPerPixel) =>
        AstronomicalUnits.MetresToLightYears(metresPerPixel);

    /// <summary>
    /// 0 when local rendering dominates, 1 when interstellar rendering
    /// dominates.
    /// </summary>
    public static float InterstellarAlpha(double lightYearsPerPixel) =>
        SmoothBand(lightYearsPerPixel, InterstellarFadeStartLightYearsPerPixel, InterstellarFadeEndLightYearsPerPixel);

    /// <summary>
    /// Always the complement of InterstellarAlpha, so the two layers cross-fade and sum to 1.
    /// </summary>
    public static float LocalSystemAlpha(double lightYearsPerPixel) => 1f - InterstellarAlpha(lightYearsPerPixel);

    /// <summary>
    /// Star names are fully visible up to the label fade start and gone past its end.
    /// </summary>
    public static float StarLabelAlpha(double lightYearsPerPixel) =>
        1f - SmoothBand(lightYearsPerPixel, StarLabelFadeStartLightYearsPerPixel, StarLabelFadeEndLightYearsPerPixel);

    /// <summary>
    /// 0 at or below the galaxy fade start, 1 at or above its end.
    /// </summary>
    public static float GalaxyAlpha(double lightYearsPerPixel) =>
        SmoothBand(lightYearsPerPixel, GalaxyFadeStartLightYearsPerPixel, GalaxyFadeEndLightYearsPerPixel);

    /// <summary>
    /// Individual stars show once the interstellar view is in and yield again as
    /// galaxies take over.
    /// </summary>
    public static float IndividualStarAlpha(double lightYearsPerPixel) =>
        InterstellarAlpha(lightYearsPerPixel) * (1f - GalaxyAlpha(lightYearsPerPixel));

    /// <summary>
    /// The sprite is 0 while the galaxy's radius covers at least 6600 px on screen, and 1 once it
    /// covers 660 px or less.
    /// </summary>
    public static float GalaxySpriteAlpha(double radiusLightYears, double lightYearsPerPixel) =>
        SmoothBand(lightYearsPerPixel, radiusLightYears / GalaxyStarsFullRadiusPixels, radiusLightYears / GalaxySpriteFullRadiusPixels);

    /// <summary>
    /// 1 while the sprite's on-screen radius is small against the viewport diagonal,
    /// fading to 0 between 0.55 and 0.95 of that diagonal.
    /// </summary>
    public static float GalaxySpriteViewportAlpha(double radiusPixels, double viewportDiagonalPixels) =>
        1f - SmoothBand(radiusPixels, viewportDiagonalPixels * 0.55d, viewportDiagonalPixels * 0.95d);

    /// <summary>
    /// The share of the viewport a focused galaxy's diameter is fitted to.
    /// </summary>
    public const double FocusedGalaxyFitViewportFraction = 0.62d;

    /// <summary>
    /// The zoom ceiling in light-years per pixel.
    /// </summary>
    public const double MaximumLightYearsPerPixel = 1.6e8d;

    public const double MinimumMetresPerPixel = 1e-9d;
    /// <summary>
    /// MaximumLightYearsPerPixel in metres: 1.6e8 × 9,460,730,472,580,800 m per light-year.
    /// </summary>
    public const double MaximumMetresPerPixel = 1.513716875612928e24d;

    /// <summary>
    /// The zoom that fits a galaxy of <paramref name="diameterLightYears"/> into
    /// <see cref="FocusedGalaxyFitViewportFraction"/> of <paramref name="viewportMinimumPixels"/>;
    /// the fitted span never drops below one pixel.
    /// </summary>
    public static double FocusedGalaxyLightYearsPerPixel(double diameterLightYears, double viewportMinimumPixels) =>
        diameterLightYears / Math.Max(viewportMinimumPixels * FocusedGalaxyFitViewportFraction, 1d);

    /// <summary>
    /// Smoothstep: 0 at or below <paramref name="start"/>, 1 at or above
    /// <paramref name="end"/>, never decreasing in between.
    /// </summary>
    public static float SmoothBand(double value, double start, double end)
    {
        // When start ≥ end the first two tests turn the band into a step at start, so the division
        // is never reached. A NaN value fails both tests and yields NaN.
        if (value <= start)
        {
            return 0f;
        }

        if (value >= end)
        {
            return 1f;
        }

        // t lies strictly inside (0, 1) here. Halfway through the band, t = 0.5 gives 0.5.
        double t = (value - start) / (end - start);
        return (float)(t * t * (3d - 2d * t));
    }
}
