using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// Which authored atmosphere strip paints this body, and at what scale and opacity.
/// </summary>
/// <param name="Strip">The strip to upload.</param>
/// <param name="Reach"><see cref="BodyAtmosphereGradient.ResolvedHeightMetres"/> over the radius, in radii.</param>
/// <param name="HeightMetres">The resolved thickness, in metres.</param>
/// <param name="Opacity">The authored radiance multiplier.</param>
internal sealed record AtmosphereGradientLook(
    Texture2D Strip, double Reach, double HeightMetres, double Opacity)
{
    /// <summary>
    /// The look for <paramref name="body"/>, or <c>null</c> when it has none — no gradient
    /// authored, a strip that would not load, or a radius that is not positive.
    /// </summary>
    public static AtmosphereGradientLook? For(CelestialBody body)
    {
        var gradient = body.Appearance.AtmosphereGradient;
        if (gradient is null) return null;

        var strip = BodyLookTextures.AtmosphereGradient(body);
        // The negated comparison also rejects a NaN radius, not only zero or negative ones.
        if (strip is null || !(body.Radius > 0)) return null;

        // A top altitude of zero or less is passed as null rather than as a height.
        var height = gradient.ResolvedHeightMetres(
            body.Radius,
            body.AtmosphereTopAltitude > 0 ? body.AtmosphereTopAltitude : null);

        // Reach is held to 1e-5..3 radii. For example, 60 km over a 6,000 km radius gives 0.01.
        // Opacity is held to 0..1.
        return new AtmosphereGradientLook(
            strip,
            System.Math.Clamp(height / body.Radius, 1e-5, 3.0),
            height,
            System.Math.Clamp(gradient.Opacity, 0.0, 1.0));
    }
}
