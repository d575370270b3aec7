
namespace GarleZa.Core.Bodies;

/// <summary>
/// A veil in the sky's own colour, strongest near the ground and fading out with the view's size.
/// </summary>
public static class AerialFog
{
    public const double MaximumOpacity = 0.32;
    public const double OpacityCap = 0.85;
    public const double MaximumFogStrength = 3.0;
    public const double ReferenceDensity = 0.6;
    public const double GroundHazeWeight = 4.0;

    /// <summary>Highest haze layer base, in scale heights, that still counts as ground haze.</summary>
    public const double GroundHazeMaximumBaseScaleHeights = 0.1;

    public const double StartScaleHeights = 0.02;
    public const double FullScaleHeights = 2.0;
    public const double FarFadeStartRadii = 0.03333333333333333;
    public const double FarFadeEndRadii = 0.2;
    public const double ColorAltitudePerViewMetre = 0.3;
    public const double ColorAltitudeMaximumScaleHeights = 0.7;

    /// <summary>Surface density above which the ground no longer shows through the air.</summary>
    public const double OpaqueAirDensity = 3.0;

    public const double VeilFadeStartRatio = 0.6;
    public const double VeilFadeEndRatio = 5.0;
    public const double VeilFloor = 0.3;

    /// <summary>The veil's thickness for a body; zero for bodies without an atmosphere or with a gas envelope.</summary>
    public static double Thickness(CelestialBody body)
    {
        var atmosphere = body.Atmosphere;
        if (atmosphere == null || body.Gas != null)
        {
            return 0.0;
        }

        return Thickness(atmosphere.SurfaceDensity, body.Appearance, atmosphere.ScaleHeight);
    }

    public static double Thickness(double surfaceDensity, BodyAppearance appearance, double scaleHeight)
    {
        var scattering = ScatteringThickness(surfaceDensity, appearance, scaleHeight);
        // A non-finite FogStrength leaves the scattering unscaled. A negative one clamps to zero
        // and removes the veil.
        var factor = double.IsFinite(appearance.FogStrength)
            ? Math.Max(0.0, appearance.FogStrength)
            : 1.0;

        // The upper bound is OpacityCap / MaximumOpacity (0.85 / 0.32 = 2.65625), so Opacity's cap
        // is reached exactly at this thickness.
        return Math.Clamp(scattering * factor, 0.0, 2.65625);
    }

    /// <summary>
    /// The larger of the envelope's saturating density ramp and the summed opacity of drawable haze layers whose
    /// base lies near the ground, clamped to [0, 1].
    /// </summary>
    public static double ScatteringThickness(double surfaceDensity, BodyAppearance appearance, double scaleHeight)
    {
        // Saturating ramp: a density of 0.6 gives 1 − e⁻¹ ≈ 0.63. Non-finite or non-positive
        // density gives no envelope.
        var envelope = surfaceDensity > 0 && double.IsFinite(surfaceDensity)
            ? 1.0 - Math.Exp(-surfaceDensity / ReferenceDensity)
            : 0.0;

        var groundHaze = 0.0;
        var hazeLayers = appearance.AtmosphereVisuals?.HazeLayers;
        // Haze counts only with a positive scale height. At 8000 m, layer bases up to 800 m
        // qualify, and a single layer of opacity 0.25 already saturates to 1.
        if (hazeLayers != null && scaleHeight > 0)
        {
            for (var index = 0; index < hazeLayers.Count; index++)
            {
                var layer = hazeLayers[index];
                if (layer.IsDrawable && layer.BaseAltitudeMetres <= GroundHazeMaximumBaseScaleHeights * scaleHeight)
                {
                    groundHaze += layer.Opacity * GroundHazeWeight;
                }
            }
        }

        return Math.Clamp(Math.Max(envelope, groundHaze), 0.0, 1.0);
    }

    /// <summary>
    /// <paramref name="viewHalfDiagonal"/> is the view's half-diagonal. The veil eases in between
    /// <see cref="StartScaleHeights"/> and <see cref="FullScaleHeights"/> scale heights and fades out between
    /// <see cref="FarFadeStartRadii"/> and <see cref="FarFadeEndRadii"/> body radii.
    /// </summary>
    public static double Opacity(double thickness, double scaleHeight, double radius, double viewHalfDiagonal)
    {
        // Written as !(x > 0) so that NaN inputs also give no veil.
        if (!(thickness > 0) || !(scaleHeight > 0) || !(radius > 0) || !(viewHalfDiagonal > 0) || !double.IsFinite(viewHalfDiagonal))
        {
            return 0.0;
        }

        var farFade = SmoothStep(
            FarFadeStartRadii * radius,
            FarFadeEndRadii * radius,
            viewHalfDiagonal);
        // Example for scale height 8000 m: the veil is absent below a 160 m half-diagonal and full
        // from 16 km. On a 6,000 km radius it fades out between 200 km and 1,200 km.
        var near = EaseOut(
            StartScaleHeights * scaleHeight,
            FullScaleHeights * scaleHeight,
            viewHalfDiagonal);
        // Thickness 1 gives at most 0.32 opacity. The cap of 0.85 applies only once thickness
        // exceeds 2.65625.
        return Math.Min(OpacityCap, MaximumOpacity * thickness) * near * (1.0 - farFade);
    }

    /// <summary>
    /// How high above sea level the veil's colour reads: a share of the view's half-diagonal, capped at
    /// <see cref="ColorAltitudeMaximumScaleHeights"/> scale heights.
    /// </summary>
    public static double ColorAltitude(double scaleHeight, double viewHalfDiagonal)
        => !(scaleHeight > 0.0) || !(viewHalfDiagonal > 0.0)
            ? 0.0
            : Math.Min(
                ColorAltitudePerViewMetre * viewHalfDiagonal,
                ColorAltitudeMaximumScaleHeights * scaleHeight);

    /// <summary>
    /// Whether the ground shows through the air: no gas envelope and a surface density of at most
    /// <see cref="OpaqueAirDensity"/>.
    /// </summary>
    public static bool GroundShowsThroughAir(CelestialBody body)
        => body.Gas == null
            && body.Atmosphere is not { SurfaceDensity: > OpaqueAirDensity };

    /// <summary>
    /// How much of the veil is kept, by the body's radius over the view's half-diagonal, fading between
    /// <see cref="VeilFadeStartRatio"/> and <see cref="VeilFadeEndRatio"/>.
    /// </summary>
    public static double VeilKeep(CelestialBody body, double viewHalfDiagonal)
    {
        // Opaque air keeps the whole veil, whatever the view size.
        if (!GroundShowsThroughAir(body))
        {
            return 1.0;
        }

        if (!(viewHalfDiagonal > 0.0) || !double.IsFinite(viewHalfDiagonal) || !(body.Radius > 0.0))
        {
            return 1.0;
        }

        var angularHeight = body.Radius / viewHalfDiagonal;
        // Keep falls from 1 to 1 − 0.7 = 0.3 as radius over half-diagonal goes from 0.6 to 5.
        return 1.0 - ColorAltitudeMaximumScaleHeights * SmoothStep(VeilFadeStartRatio, VeilFadeEndRatio, angularHeight);
    }

    /// <summary>Quadratic ease-out from <paramref name="from"/> to <paramref name="to"/>.</summary>
    private static double EaseOut(double from, double to, double x)
    {
        // A degenerate range becomes a hard step at `to`, which avoids dividing by zero.
        if (!(to > from))
        {
            return x >= to ? 1.0 : 0.0;
        }

        var u = Math.Clamp((x - from) / (to - from), 0.0, 1.0);
        // At u = 0.5 this gives 0.75: fast at first, flat near the end.
        return 1.0 - ((1.0 - u) * (1.0 - u));
    }

    private static double SmoothStep(double from, double to, double x)
    {
        if (!(to > from))
        {
            return x >= to ? 1.0 : 0.0;
        }

        var u = Math.Clamp((x - from) / (to - from), 0.0, 1.0);
        return u * u * (3.0 - (2.0 * u));
    }
}
