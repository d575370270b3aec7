using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// How the charted map's named landmarks thin as it zooms out toward the whole galaxy:
/// all landmarks fade over one band, and nearby ones additionally fade over their own nearer
/// band and where the full star catalogue shows. Alphas, not strings: the client owns which
/// systems are "nearby" and draws the named landmarks at the alpha this returns.
/// </summary>
public static class ChartedLandmarkLod
{
    /// The band all landmarks fade over, in light-years per pixel.
    public const double FadeStartLightYearsPerPixel = 8.0;
    /// <summary>
    /// The end of the wide band, three times its start.
    /// </summary>
    public const double FadeEndLightYearsPerPixel = 24.0;

    /// The band nearby landmarks fade over, in light-years per pixel.
    public const double NearbyFadeStartLightYearsPerPixel = 0.4;
    /// <summary>
    /// The nearby band is much nearer than the wide one, so nearby landmarks fade first.
    /// </summary>
    public const double NearbyFadeEndLightYearsPerPixel = 0.55;

    public const double BrightestSkyStarMagnitude = 1.5;

    /// <summary>
    /// The alpha a landmark draws at. Every landmark fades over the wide band; a nearby one also
    /// fades over its own band and as the full star catalogue fades in.
    /// </summary>
    public static float Alpha(double lightYearsPerPixel, bool nearby)
    {
        // One minus the wide band's fade is the alpha every landmark shares.
        float surroundings = 1f - GalacticMapScale.SmoothBand(
            lightYearsPerPixel, FadeStartLightYearsPerPixel, FadeEndLightYearsPerPixel);
        if (!nearby)
            return surroundings;
        // The three factors multiply, so a nearby landmark is hidden as soon as any one of them
        // reaches zero.
        return surroundings * (1f - GalacticMapScale.SmoothBand(
            lightYearsPerPixel, NearbyFadeStartLightYearsPerPixel, NearbyFadeEndLightYearsPerPixel))
            * (1f - GalacticStarLod.FullCatalogAlpha(lightYearsPerPixel));
    }
}
