using System;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// HSV and packed-ARGB colour helpers shared by the generators, so each one maps brightness and
/// temperature into RGB the same way.
/// </summary>
internal static class GeneratedColour
{
    /// <summary>The standard hue wheel: 60 degrees of arc per sextant, the hue folded into range first.</summary>
    public static uint Hsv(double hueDegrees, double saturation, double value, uint alpha = 255)
    {
        // Double remainder keeps the sign, so 360 is added and the remainder taken again to fold
        // any hue into 0..360 before dividing into sextants: -30 becomes 330, sextant 5.5.
        var h = ((hueDegrees % 360) + 360) % 360 / 60;
        var s = Math.Clamp(saturation, 0, 1);
        var v = Math.Clamp(value, 0, 1);
        var c = v * s;
        var x = c * (1 - Math.Abs((h % 2) - 1));
        var m = v - c;

        // The integer part picks the sextant; sextant 5 falls to the default arm, which also takes
        // anything the fold did not bring below 6.
        var (r, g, b) = (int)h switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };

        // Only the low 8 bits of alpha survive the shift into the top byte of a uint.
        return (alpha << 24) | (Channel(r + m) << 16) | (Channel(g + m) << 8) | Channel(b + m);
    }

    /// <summary>Hue in degrees, and saturation and value in 0..1, recovered from packed RGB.</summary>
    /// <remarks>Alpha is ignored.</remarks>
    public static (double Hue, double Saturation, double Value) ToHsv(uint argb)
    {
        var r = ((argb >> 16) & 0xFF) / 255.0;
        var g = ((argb >> 8) & 0xFF) / 255.0;
        var b = (argb & 0xFF) / 255.0;

        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        var chroma = max - min;

        // Greys have no chroma and get hue 0; the red arm folds a negative ratio into 0..6 so hue
        // stays in 0..360.
        var hue = chroma <= 0 ? 0
            : max == r ? 60 * ((((g - b) / chroma % 6) + 6) % 6)
            : max == g ? 60 * ((b - r) / chroma + 2)
            : 60 * ((r - g) / chroma + 4);

        // Black has no maximum to divide by, so its saturation is 0.
        return (hue, max <= 0 ? 0 : chroma / max, max);
    }

    /// <summary>An existing colour shifted in hue, saturation and value, with its alpha kept.</summary>
    /// <remarks>Pass zero for all three shifts to take the colour as it was.</remarks>
    public static uint Shift(uint argb, double hueDegrees, double saturation, double value)
    {
        var (hue, s, v) = ToHsv(argb);
        // Hsv clamps the shifted saturation and value to 0..1 and wraps the hue, so over-large
        // shifts saturate rather than fail.
        return Hsv(hue + hueDegrees, s + saturation, v + value, argb >> 24);
    }

    /// <summary>The same colour with a different alpha.</summary>
    public static uint WithAlpha(uint argb, uint alpha) => (argb & 0xFFFFFF) | (alpha << 24);

    /// <summary>Two colours blended linearly per channel, alpha included.</summary>
    public static uint Mix(uint a, uint b, double t) => StellarColour.Lerp(a, b, t);

    /// <summary>
    /// Clamped before rounding, so sums past 0..1 still land in 0..255.
    /// </summary>
    private static uint Channel(double value) => (uint)Math.Round(Math.Clamp(value, 0, 1) * 255);
}
