namespace GarleZa.Core.Maths;

/// <summary>
/// Keeps the craft marker on the map: decides when the craft is lost from view, and the reach
/// and scale at which to frame it again.
/// </summary>
public static class MapCraftFinder
{
    /// <summary>
    /// Maximum metres per pixel zoom-out as a multiple of the frame's.
    /// </summary>
    public const double LostZoomOutFactor = 100.0;

    /// <summary>
    /// The viewport's edge margin in pixels: screen positions within it leave the view.
    /// </summary>
    public const double EdgeMarginPixels = 24.0;

    /// <summary>
    /// Factor over the craft distance and extent to make the frame reach.
    /// </summary>
    public const double FrameMargin = 1.1;

    /// <summary>
    /// Screen pixels of padding taken off the viewport's shorter side when framing.
    /// </summary>
    public const double FramePaddingPixels = 80.0;

    /// <summary>
    /// The framed span's pixel floor.
    /// </summary>
    public const double MinimumFramePixels = 200.0;

    /// <summary>
    /// Fraction of the craft distance framed around a star.
    /// </summary>
    public const double StellarNeighbourhoodFraction = 0.6;

    /// <summary>
    /// A framing covers at least this many radii of its primary.
    /// </summary>
    public const double PrimaryRadiusFloor = 1.5;

    /// <summary>
    /// Whether the craft has left the view badly enough to zoom back out: within the edge
    /// margin, or past the zoom-out ratio of the frame (metres per pixel).
    /// </summary>
    public static bool IsLost(Vec2D craftScreen, Vec2D viewSize, double metresPerPixel, double frameMetresPerPixel)
    {
        if (!double.IsFinite(craftScreen.X) || !double.IsFinite(craftScreen.Y))
        {
            return true;
        }

        // The margin shrinks to a quarter of the shorter side, so a tiny view keeps a middle
        // region. A 60 px side gives 15.
        double margin = Math.Min(EdgeMarginPixels, Math.Min(viewSize.X, viewSize.Y) * 0.25);
        if (craftScreen.X < margin || craftScreen.X > viewSize.X - margin
            || craftScreen.Y < margin || craftScreen.Y > viewSize.Y - margin)
        {
            return true;
        }

        // More than 100× zoomed out past the frame scale counts as lost. A non-positive or invalid
        // frame scale skips this test.
        return frameMetresPerPixel > 0.0 && double.IsFinite(frameMetresPerPixel) && metresPerPixel > frameMetresPerPixel * LostZoomOutFactor;
    }

    /// <summary>
    /// The distance to frame: for a star the craft distance times
    /// <see cref="StellarNeighbourhoodFraction"/>; otherwise the craft distance plus the apoapsis
    /// (when within the SOI) or the craft distance, times <see cref="FrameMargin"/>; floored at
    /// <see cref="PrimaryRadiusFloor"/> radii. A non-positive result reads 1.
    /// </summary>
    public static double FrameReachMetres(double craftDistance, double primaryRadius, double apoapsis, double soiRadius, bool primaryIsStar)
    {
        // An invalid radius or distance counts as zero rather than carrying NaN forward.
        double radius = primaryRadius > 0.0 && double.IsFinite(primaryRadius) ? primaryRadius : 0.0;
        double craft = craftDistance >= 0.0 && double.IsFinite(craftDistance) ? craftDistance : 0.0;
        double reach;
        if (primaryIsStar)
        {
            reach = craft * StellarNeighbourhoodFraction;
        }
        else
        {
            // Without an apoapsis inside the SOI, the craft distance is used instead. A NaN SOI
            // fails the comparison. Either choice is at least the primary radius.
            double extent = apoapsis > 0.0 && double.IsFinite(apoapsis) && apoapsis <= soiRadius
                ? Math.Max(apoapsis, radius)
                : Math.Max(craft, radius);
            // A craft at 8e6 m with an apoapsis of 1e7 m gives (1.8e7)·1.1 = 1.98e7 m.
            reach = (craft + extent) * FrameMargin;
        }

        reach = Math.Max(reach, radius * PrimaryRadiusFloor);
        // A zero reach becomes 1 m, so the scale derived from it stays positive.
        return reach > 0.0 ? reach : 1.0;
    }

    /// <summary>
    /// The metres-per-pixel scale at which the reach spans half the viewport's shorter side less
    /// its padding, with a minimum pixel span.
    /// </summary>
    public static double FrameMetresPerPixel(double reachMetres, Vec2D viewSize)
    {
        // A 1080 px short side leaves (1080 − 80)/2 = 500 px for the reach, so 1e7 m gives 2e4
        // m/px.
        double span = Math.Max(Math.Min(viewSize.X, viewSize.Y) - FramePaddingPixels, MinimumFramePixels);
        return reachMetres / (span * 0.5);
    }
}
