using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Show/hide fading and lighting parameters for a body's rings, shared by the renderers.
/// </summary>
public static class RingView
{
    /// <summary>Default full-opacity point when a ring has no stored <c>fadeStartViewports</c>.</summary>
    public const double DefaultFadeStartViewports = 6.0;

    /// <summary>Default extinction point when a ring has no stored <c>fadeEndViewports</c>.</summary>
    public const double DefaultFadeEndViewports = 24.0;

    /// <summary>Hide when the camera is below this many of the body's radii.</summary>
    public const double HideAltitudeRadiusFraction = 0.03;

    /// <summary>Full opacity at this many hide altitudes.</summary>
    public const double ShowAltitudeFactor = 3;

    /// <summary>Body-to-viewport ratio where the altitude gate starts to apply.</summary>
    public const double AltitudeRuleFromViewports = 0.5;

    /// <summary>Body-to-viewport ratio where the altitude gate is fully in effect.</summary>
    public const double AltitudeRuleFullViewports = 2;

    /// <summary>Outer semi-axis must project at least this many pixels.</summary>
    public const double MinimumOuterRadiusPx = 4;

    /// <summary>Reach fade start for dust disks, in viewports.</summary>
    public const double DiskFadeStartViewports = 3.0;

    /// <summary>Extinction paired with <see cref="DiskFadeStartViewports"/>.</summary>
    public const double DiskFadeEndViewports = 10.0;

    /// <summary>Outer reach, in body radii, from which a ring counts as a giant ring.</summary>
    public const double GiantRingMinimumRadii = 100.0;

    /// <summary>Giant-ring dissolution starts this many viewports of reach.</summary>
    public const double GiantFadeStartViewports = 30.0;

    /// <summary>Giant rings are fully dissolved at this many viewports of reach.</summary>
    public const double GiantFadeEndViewports = 100.0;

    /// <summary>The default shadow multiplier used by <see cref="StaticLight"/>.</summary>
    public const double StaticShadowScale = 0.7;

    /// <summary>
    /// The lighting for <paramref name="rings"/> at <paramref name="worldLightAngleRad"/>, or
    /// <see cref="RingLightParams.Unlit"/> when the angle is not finite.
    /// </summary>
    public static RingLightParams Light(BodyRings rings, double worldLightAngleRad, double shadowScale)
    {
        // The Unlit axis (1, 0) matches the fallback axis used below.
        if (!double.IsFinite(worldLightAngleRad)) return RingLightParams.Unlit;
        var squash = RingGeometry.RenderSquash(rings.TiltSquash);
        // Ring-local star direction rotates opposite to ring-plane rotation.
        var localAngle = worldLightAngleRad - rings.RotationRad;
        var cosS = Math.Cos(localAngle);
        var sinS = Math.Sin(localAngle);
        // The star direction (cos, sin) is already unit, so no normalising is needed. The squash
        // floor here is RenderSquash's 0.01, not ClampSquash's 0.05.
        var light = new RingLight(squash, cosS, sinS, hasStar: true);
        var lit = Math.Sqrt(light.Lx * light.Lx + light.Ly * light.Ly);
        var ax = lit > 1e-9 ? light.Lx / lit : 1d;
        var ay = lit > 1e-9 ? light.Ly / lit : 0d;
        // The stored strength times the caller's scale is clamped to [0, 1].
        var shadow = Math.Clamp(rings.ShadowStrength * shadowScale, 0d, 1d);
        // Planet shadow: the ring's shadow strength times the star-elevation gate.
        var strength = shadow * RingShading.ShadowStrength(light);
        return new RingLightParams(RingShading.Brightness(light), ax, ay, light.Lx, light.Ly, light.Lz, shadow, strength);
    }

    /// <summary>
    /// Light for static body geometry with no simulation time: the fixed fallback star angle
    /// with the default shadow scale.
    /// </summary>
    public static RingLightParams StaticLight(BodyRings rings)
    {
        return Light(rings, BodyDayCycle.FallbackStarAngleRad, StaticShadowScale);
    }

    /// <summary>
    /// Pixel-fade window in device pixels, including default/fallback selection. <c>viewportPx</c>
    /// is the viewport's short axis; body radius is compared in the same pixel space.
    /// </summary>
    public static (double Start, double End) PixelFadeWindow(BodyRings rings, double viewportPx)
    {
        // The floor of 1 keeps a zero or negative viewport from collapsing the window. A 1000 px
        // viewport gives defaults of 6000 and 24000 px.
        var viewport = Math.Max(1, viewportPx);
        var start = rings.FadeStartPixels ?? DefaultFadeStartViewports * viewport;
        // The end is kept at least 1.5 × start when only the start is stored.
        var end = rings.FadeEndPixels ?? Math.Max(start * 1.5, DefaultFadeEndViewports * viewport);
        // A stored end at or below the start is replaced. For example, start 100 and end 80 become
        // (100, 150).
        return end > start ? (start, end) : (start, start * 1.5);
    }

    /// <summary>
    /// Pixel-driven alpha: full while the body's radius is below the window's start, off at
    /// its end.
    /// </summary>
    public static double PixelFade(BodyRings rings, double bodyRadiusPx, double viewportPx)
    {
        var (start, end) = PixelFadeWindow(rings, viewportPx);
        return 1 - SmoothStep(start, end, bodyRadiusPx);
    }

    /// <summary>
    /// The camera's altitude below which the ring is hidden: the body's atmosphere top,
    /// floored at a fraction of the radius so thin-atmosphere bodies hide only when close.
    /// </summary>
    public static double HideAltitude(double radiusMetres, double atmosphereTopMetres) => Math.Max(Math.Max(0, atmosphereTopMetres), HideAltitudeRadiusFraction * Math.Max(0, radiusMetres));

    /// <summary>
    /// Altitude gate, 0 below the hide altitude and 1 at 3x it.
    /// </summary>
    public static double AltitudeFade(double radiusMetres, double atmosphereTopMetres, double cameraAltitudeMetres)
    {
        // Unknown altitude does not hide the ring.
        if (!double.IsFinite(cameraAltitudeMetres)) return 1;
        var hide = HideAltitude(radiusMetres, atmosphereTopMetres);
        // This catches both zero and NaN.
        if (!(hide > 0)) return 1;
        // For a radius of 6,000,000 m with no atmosphere, the ring hides below 180,000 m and is
        // full from 540,000 m.
        return SmoothStep(hide, hide * ShowAltitudeFactor, cameraAltitudeMetres);
    }

    /// <summary>
    /// The combined show/hide alpha: the minimum projected size, the pixel fade, the altitude
    /// gate blended in by the body's size on screen, and the reach fade.
    /// </summary>
    public static double Fade(BodyRings rings, double radiusMetres, double atmosphereTopMetres, double cameraAltitudeMetres, double bodyRadiusPx, double viewportPx)
    {
        // "disk projects < 4 px" includes an invalid projection of zero or less.
        if (!(bodyRadiusPx * rings.ResolvedOuter >= MinimumOuterRadiusPx)) return 0;
        // This is the weight of the altitude gate: 0 while the body's radius is at most half a
        // viewport, and 1 from two viewports.
        var rule = SmoothStep(AltitudeRuleFromViewports, AltitudeRuleFullViewports, bodyRadiusPx / Math.Max(1, viewportPx));
        var gate = AltitudeFade(radiusMetres, atmosphereTopMetres, cameraAltitudeMetres);
        // 1 + (gate − 1)·rule interpolates from 1 to gate by rule.
        return PixelFade(rings, bodyRadiusPx, viewportPx) * (1 + (gate - 1) * rule) * ReachFade(rings, bodyRadiusPx, viewportPx);
    }

    /// <summary>
    /// Distance dissolution only for dust disks and giant rings; other rings keep full opacity.
    /// </summary>
    public static double ReachFade(BodyRings rings, double bodyRadiusPx, double viewportPx)
    {
        var reach = rings.ResolvedOuter;
        double start, end;
        if (rings.DustDisk)
        {
            start = DiskFadeStartViewports; end = DiskFadeEndViewports;
        }
        else if (reach >= 100)
        {
            start = GiantFadeStartViewports; end = GiantFadeEndViewports;
        }
        else
        {
            return 1;
        }
        // The argument is the outer reach measured in viewports. For example, a dust disk with
        // reach 3 on a 500 px body in a 1000 px viewport is at 1.5, below 3, so it is fully shown.
        return 1 - SmoothStep(start, end, bodyRadiusPx * reach / Math.Max(1, viewportPx));
    }

    // The smoothstep formula (v*v*(3-2v)) on the clamped parameter.
    private static double SmoothStep(double a, double b, double v)
    {
        // The result is only finite when b ≠ a.
        var u = Math.Clamp((v - a) / (b - a), 0, 1);
        return u * u * (3 - 2 * u);
    }
}
