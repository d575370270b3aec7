/*
 * Packs and unpacks 0xAARRGGBB colors held in a uint, converts them to and from HSV, and reads or
 * writes hex text. The alpha helpers move between byte alpha, 0..1 opacity and percent, clamping
 * out-of-range input before rounding. FromHsv wraps the hue and clamps S and V, so any doubles
 * yield a valid color.
 */
using System;
using System.Globalization;

namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// Color as 0xAARRGGBB uint with RGB<->HSV and hex conversion.
/// </summary>
public static class PaintColor
{
    public static byte A(uint argb) => (byte)(argb >> 24);
    /// <summary>
    /// The byte cast keeps only the low 8 bits after the shift, so no mask is needed.
    /// </summary>
    public static byte R(uint argb) => (byte)(argb >> 16);
    public static byte G(uint argb) => (byte)(argb >> 8);
    public static byte B(uint argb) => (byte)argb;

    public static uint Argb(byte a, byte r, byte g, byte b) =>
        ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;

    public static uint WithAlpha(uint argb, double alpha01)
    {
        // Math.Round rounds midpoints to even: 0.5 gives 127.5, which becomes 128.
        byte a = (byte)Math.Round(Math.Clamp(alpha01, 0d, 1d) * 255d);
        return (argb & 0x00FFFFFFu) | ((uint)a << 24);
    }

    /// <summary>Opacity 0..1 of an AARRGGBB color.</summary>
    public static double Alpha01(uint argb) => A(argb) / 255d;

    /// <summary>Alpha 0..255 as a rounded percent 0..100.</summary>
    public static int AlphaToPercent(byte alpha) =>
        (int)Math.Round(alpha * 100 / 255d);

    /// <summary>
    /// 50 percent gives 127.5, which rounds to 128.
    /// </summary>
    public static byte PercentToAlpha(double percent) =>
        (byte)Math.Round(Math.Clamp(percent, 0d, 100d) * 255d / 100d);

    /// <summary>H in [0,360), S and V in [0,1].</summary>
    public static (double H, double S, double V) ToHsv(uint argb)
    {
        double r = R(argb) / 255d, g = G(argb) / 255d, b = B(argb) / 255d;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double d = max - min, h = 0;
        if (d > 1e-9)
        {
            // Red is tested first, so ties go to this branch. Magenta (1,0,1) gives (0-1)/1 % 6 =
            // -1, so h = -60, which the negative check turns into 300.
            if (max == r) h = 60d * (((g - b) / d) % 6d);
            else if (max == g) h = 60d * ((b - r) / d + 2d);
            else h = 60d * ((r - g) / d + 4d);
            if (h < 0) h += 360d;
        }

        // Black has max 0, so saturation is set to 0 rather than dividing by zero.
        double s = max <= 1e-9 ? 0d : d / max;
        return (h, s, max);
    }

    public static uint FromHsv(double h, double s, double v, byte alpha = 255)
    {
        // Hue wraps into [0,360) even when negative: -30 becomes 330.
        h = ((h % 360d) + 360d) % 360d;
        s = Math.Clamp(s, 0d, 1d);
        v = Math.Clamp(v, 0d, 1d);
        double c = v * s;
        double x = c * (1d - Math.Abs((h / 60d) % 2d - 1d));
        double m = v - c;
        var (r, g, b) = h switch
        {
            < 60 => (c, x, 0d),
            < 120 => (x, c, 0d),
            < 180 => (0d, c, x),
            < 240 => (0d, x, c),
            < 300 => (x, 0d, c),
            _ => (c, 0d, x),
        };

        return Argb(alpha,
            (byte)Math.Round((r + m) * 255d),
            (byte)Math.Round((g + m) * 255d),
            (byte)Math.Round((b + m) * 255d));
    }

    /// <summary>
    /// Parse "#RRGGBB", "#AARRGGBB", "RRGGBB", "#RGB", etc. The six- and three-digit
    /// forms get an opaque alpha (FF).
    /// </summary>
    public static bool TryParseHex(string text, out uint argb)
    {
        argb = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string s = text.Trim();
        if (s.StartsWith('#')) s = s[1..];

        // The three-digit form doubles each digit, so "abc" becomes "aabbcc".
        if (s.Length == 3) s = $"{s[0]}{s[0]}{s[1]}{s[1]}{s[2]}{s[2]}";
        if (s.Length != 6 && s.Length != 8) return false;
        if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint u))
            return false;

        argb = s.Length == 6 ? (u | 0xFF000000u) : u;
        return true;
    }

    /// <summary>
    /// Alpha is dropped, and the output always has six digits.
    /// </summary>
    public static string ToHex(uint argb) => $"#{argb & 0x00FFFFFFu:X6}";
}
