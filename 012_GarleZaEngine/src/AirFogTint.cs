/*
 * Computes the aerial-fog tint for the current view as a Godot colour: the cached per-body
 * thickness and sky curve feed an opacity from scale height, radius and view size, and the curve's
 * colour at a view-based altitude supplies the RGB.
 */
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

// Memoises the haze curve per body, so a per-frame `For` rebuilds it only when the body changes.
internal sealed class AirFogTint
{
    CelestialBody _body;
    SkyGradient.Curve _curve;
    double _thickness;

    public Color For(CelestialBody body, double viewHalfDiagonal)
    {
        if (body != _body)
        {
            _body = body;
            _thickness = AerialFog.Thickness(body);
            _curve = _thickness > 0 ? new SkyGradient.Curve(SkyGradient.For(body)) : null;
        }
        if (_curve == null) return default;

        var atmosphere = body.Atmosphere;
        // Snapping to 1/255 steps makes an opacity under half a step round to 0, which returns no
        // tint.
        var opacity = Mathf.Round((float)AerialFog.Opacity(_thickness, atmosphere.ScaleHeight,
                                                           body.Radius, viewHalfDiagonal) * 255f) / 255f;
        if (opacity <= 0) return default;
        var c = _curve.ColorAt(AerialFog.ColorAltitude(atmosphere.ScaleHeight, viewHalfDiagonal));
        return new Color((c >> 16 & 0xFF) / 255f, (c >> 8 & 0xFF) / 255f, (c & 0xFF) / 255f, opacity);
    }
}
