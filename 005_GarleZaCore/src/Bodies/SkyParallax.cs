namespace GarleZa.Core.Bodies;

using GarleZa.Core.Maths;

/// <summary>How much a body's sky quad is magnified for the current view and camera
/// altitude.</summary>
public static class SkyParallax
{
    /// <summary>How much of the camera's altitude within the sky adds to the magnified extent.</summary>
    public const double CameraAltitudeDepth = 0.68;
    /// <summary>Never less than this fraction of the visible sky.</summary>
    public const double MinDepthOfVisibleSky = 0.05;

    /// <summary>The share of the view's radial half-extent taken off before the depth is
    /// added.</summary>
    public const double ZoomOutConvergence = 0.24;

    /// <summary>How far the radial half-extent is blended toward the view's half-diagonal.</summary>
    public const double DiagonalBlend = 0.12;

    /// <summary>The view's half-extent along the radial direction, in metres: the screen
    /// half-height and half-width weighted by how radial each is, blended a little toward the
    /// half-diagonal. Zero when the viewport or zoom is unusable.</summary>
    /// <param name="screenUpDotRadial">How much of the view's up axis lies radial at this
    /// spot: 1 under a north-up camera, cos t once the viewport spins by t.</param>
    public static double ViewRadialHalfExtent(
        double viewportWidthPx,
        double viewportHeightPx,
        double zoomPxPerMetre,
        double screenUpDotRadial)
    {
        // NaN fails each "greater than zero" test, so it returns zero just like a non-positive
        // size.
        if (!(zoomPxPerMetre > 0)
            || !double.IsFinite(zoomPxPerMetre)
            || !(viewportWidthPx > 0)
            || !(viewportHeightPx > 0))
        {
            return 0;
        }

        // A value that isn't finite reads as fully radial, and the magnitude is capped at 1
        // so the complement's square root stays real.
        double up = double.IsFinite(screenUpDotRadial) ? Math.Min(1, Math.Abs(screenUpDotRadial)) : 1;
        double horizontal = Math.Sqrt(1 - up * up);
        // At 1920×1080 under a north-up camera this is 540 px. The half-diagonal is about 1101 px,
        // and the blend gives 540 + 561 × 0.12 ≈ 607 px before dividing by the zoom.
        double radial = 0.5 * (viewportHeightPx * up + viewportWidthPx * horizontal);
        double diagonal = 0.5 * Math.Sqrt(viewportWidthPx * viewportWidthPx + viewportHeightPx * viewportHeightPx);
        return (radial + (diagonal - radial) * DiagonalBlend) / zoomPxPerMetre;
    }

    /// <summary>
    /// At least 1, and exactly 1 when any input is unusable.
    /// </summary>
    public static double Magnification(double viewRadialHalfExtent, double cameraAltitude, double visibleSkyTop)
    {
        if (!(viewRadialHalfExtent > 0) || !double.IsFinite(viewRadialHalfExtent)
            || !(visibleSkyTop > 0) || !double.IsFinite(visibleSkyTop)
            || double.IsNaN(cameraAltitude))
        {
            return 1;
        }

        // A camera below ground counts as zero and one above the sky top as the top. Only NaN is
        // refused; infinities clamp.
        double altitude = Math.Clamp(cameraAltitude, 0, visibleSkyTop);
        double depth = Math.Max(CameraAltitudeDepth * altitude, MinDepthOfVisibleSky * visibleSkyTop);
        double axis = (1 - ZoomOutConvergence) * viewRadialHalfExtent + depth;
        // With a 10000 m extent and a camera at 50000 m under a 100000 m sky top, depth is 34000 m
        // and axis is 7600 + 34000 = 41600 m, so magnification is 4.16. Only depth above 0.24 of
        // the extent magnifies.
        return axis <= viewRadialHalfExtent ? 1 : axis / viewRadialHalfExtent;
    }

    /// <summary>One body's sky magnification; 1 when it has no usable atmosphere.</summary>
    public static double For(CelestialBody body, Vec2D cameraRelBody, double viewportWidthPx, double viewportHeightPx, double zoomPxPerMetre, double screenUpDotRadial)
    {
        Atmosphere atmosphere = body.Atmosphere;
        // Both the top and the scale height must be positive, though only the visible sky top
        // feeds the result.
        if (atmosphere is null || !(atmosphere.TopAltitude > 0) || !(atmosphere.ScaleHeight > 0))
        {
            return 1;
        }

        return Magnification(
            ViewRadialHalfExtent(viewportWidthPx, viewportHeightPx, zoomPxPerMetre, screenUpDotRadial),
            body.AtmosphereAltitudeAt(cameraRelBody),
            atmosphere.VisibleSkyTop);
    }
}
