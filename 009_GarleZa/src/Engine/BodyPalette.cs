using Godot;
using GarleZa.Core.Bodies;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// The name of a body in its own colour: a label a few steps lighter than the
/// body's identity mark, so the name reads as part of that body's row rather
/// than as a grey caption beside it.
/// </summary>
internal static class BodyPalette
{
    /// <summary>A black hole's identity colour.</summary>
    private static readonly Color BlackHoleIdentity = new(1f, 0.78f, 0.52f);

    /// <summary>The dark canvas the names are drawn over, and the WCAG AA contrast they keep against it.</summary>
    private static readonly double CanvasLuminance = UiContrast.LuminanceOfHex("03060a");
    private const double LabelContrast = 4.5;

    internal static Color Label(CelestialBody body)
    {
        // The lift is blended in linear space, then converted back to sRGB.
        Color identity = Identity(body).SrgbToLinear();
        // The strongest lift that still leaves enough room to stay legible.
        double lift = UiContrast.LinearLiftForDarkText(
            identity.R, identity.G, identity.B, CanvasLuminance, LabelContrast);
        return identity.Lerp(Colors.White, (float)lift).LinearToSrgb();
    }

    /// <summary>A body's identity: its map mark, the one every screen shows
    /// for it, so the lit body a selector names is drawn in the same colour.</summary>
    internal static Color Identity(CelestialBody body)
    {
        // Every body takes its dominant body's colour, including the black-hole case.
        CelestialBody dominant = body.DominantBody;
        if (dominant.IsBlackHole) return BlackHoleIdentity;

        uint hex = BodyIdentityColor.MapMark(dominant.Appearance);
        // The mark is packed 0xRRGGBB, and bits above 24 are ignored. For example, 0x3366CC gives
        // red 0x33 = 51, which is 0.2.
        int red = (int)((hex >> 16) & 0xFF);
        int green = (int)((hex >> 8) & 0xFF);
        int blue = (int)(hex & 0xFF);
        return new Color(red / 255f, green / 255f, blue / 255f);
    }
}
