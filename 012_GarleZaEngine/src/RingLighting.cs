/*
 * Picks the ring's light for a frame: unlit for a dust disk around a luminous body, static outside
 * flight or daylight, otherwise lit from the planet light's angle and dimmed by its strength.
 */
using GarleZa.Core.Bodies;
using Godot;

namespace GarleZa.Engine;

/// <summary>The ring's per-frame light, in one place.</summary>
internal static class RingLighting
{
    private const double EclipseFloor = 0.15;

    public static RingLightParams For(BodyRings rings, CelestialBody body, bool flight, in BodyLightState planetLight)
    {
        if (rings.DustDisk && body.Luminosity > 0)
            return RingLightParams.Unlit;
        if (!flight || !PlanetLighting.Enabled || !BodyDayCycle.IsLit(body))
            return RingView.StaticLight(rings);
        if (!planetLight.Enabled)
            return RingLightParams.Unlit;
        RingLightParams lit = RingView.Light(rings, planetLight.AngleRad, 1.0);
        // Strength is clamped to 0..1, so gain runs from 0.15 to 1.0; strength 0.5 gives 0.575.
        double gain = EclipseFloor + (0.85 * Math.Clamp(planetLight.Strength, 0, 1));
        lit = lit with { Brightness = lit.Brightness * gain };
        return lit;
    }
}
