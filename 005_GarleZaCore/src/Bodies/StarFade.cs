using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The star backdrop is drawn at infinity, so atmospheric limb darkening cannot be
/// expressed by placing it behind the planet. Airless bodies keep full brightness
/// until the camera's full reach is above the surface; atmosphered bodies use their
/// own atmosphere's layer profile.
/// </summary>
public static class StarFade
{
    /// <summary>At or below this reach the stars are hidden on an airless body.</summary>
    public const double AirlessHiddenMetres = 500;

    /// <summary>At or above this reach the stars are at full brightness.</summary>
    public const double AirlessFullMetres = 1000;

    /// <returns>The star backdrop brightness multiplier in [0, 1].</returns>
    public static double BrightnessAt(CelestialBody body, Vec2D cameraRelBody, double viewHalfExtent)
    {
        // Only a body with an atmosphere whose top is above 0 uses the layer profile; every other
        // body takes the airless ramp. There a negative surface altitude counts as 0, so reach is
        // just the view half extent.
        var atmosphere = body.Atmosphere;
        // The backdrop lies at infinity, so its limb contact is the layer profile at
        // camera reach, not a depthwise comparison with the terrain chain.
        return atmosphere is not null && atmosphere.TopAltitude > 0
            ? atmosphere.StarBrightnessForReach(
                body.AtmosphereAltitudeAt(cameraRelBody) + viewHalfExtent)
            : Smooth(Math.Max(0, body.SurfaceAltitudeAt(cameraRelBody)) + viewHalfExtent,
                AirlessHiddenMetres, AirlessFullMetres);
    }

    private static double Smooth(double reach, double hidden, double full)
    {
        // A NaN reach hides the stars instead of passing NaN on.
        if (double.IsNaN(reach)) return 0;
        if (reach >= full) return 1;
        if (reach <= hidden) return 0;
        // Reach 750 m gives t = 0.5 and brightness 0.5. Reach 600 m gives t = 0.2 and brightness
        // 0.104.
        double t = (reach - hidden) / (full - hidden);
        return t * t * (3 - 2 * t);
    }
}
