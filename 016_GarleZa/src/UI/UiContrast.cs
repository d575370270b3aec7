namespace GarleZa.UI;

/// <summary>Chooses readable panel ink from the fill actually painted behind it.</summary>
internal static class UiContrast
{
    /// <summary>Contrast white text keeps against a scaled fill, a little above WCAG AA's 4.5:1.</summary>
    private const double LightTextContrast = 4.6;

    /// <summary>Greatest fill luminance white text still reads on at <see cref="LightTextContrast"/>.</summary>
    private const double MaximumTextLuminance = 0.17826086956521742;

    /// <summary>
    /// Scale that keeps a linear fill dark enough for white text at <see cref="LightTextContrast"/>.
    /// </summary>
    public static double LinearScaleForWhite(double red, double green, double blue)
    {
        var luminance = Luminance(red, green, blue);
        // The constant is 1.05 / 4.6 − 0.05 ≈ 0.17826. A fill at luminance 0.5 is scaled by about
        // 0.357.
        return luminance > MaximumTextLuminance ? MaximumTextLuminance / luminance : 1;
    }

    /// <summary>
    /// Switches text by the better measured contrast: dark text when it contrasts with the fill
    /// more than white would.
    /// </summary>
    public static bool PrefersDarkText(double red, double green, double blue, double darkTextLuminance)
    {
        var backgroundLuminance = Luminance(red, green, blue);
        var darkRatio = (backgroundLuminance + 0.05) / (darkTextLuminance + 0.05);
        // 1.05 is white's luminance of 1 plus the 0.05 flare term of the contrast formula.
        var lightRatio = 1.05 / (backgroundLuminance + 0.05);
        return darkRatio > lightRatio;
    }

    public static double Ratio(double luminanceA, double luminanceB)
        => (Math.Max(luminanceA, luminanceB) + 0.05)
            / (Math.Min(luminanceA, luminanceB) + 0.05);

    /// <summary>Darkens a fill only as much as light, measured <paramref name="textLuminance"/>, still needs.</summary>
    public static double LinearScaleForLightText(
        double red, double green, double blue,
        double textLuminance, double minContrast)
    {
        var luminance = Luminance(red, green, blue);
        // When the ink is too dark to reach minContrast at any fill, allowed is 0 or less and the
        // fill goes to black.
        var allowed = MaximumFillLuminance(textLuminance, minContrast);
        if (luminance <= allowed)
            return 1;

        return allowed <= 0 ? 0 : allowed / luminance;
    }

    /// <summary>Greatest fill luminance still meeting <paramref name="minContrast"/> under that ink.</summary>
    public static double MaximumFillLuminance(double textLuminance, double minContrast)
        => (textLuminance + 0.05) / minContrast - 0.05;

    /// <summary>
    /// How far to lift a fill toward white so dark ink, measured <paramref name="textLuminance"/>,
    /// meets <paramref name="minContrast"/>.
    /// </summary>
    public static double LinearLiftForDarkText(
        double red, double green, double blue,
        double textLuminance, double minContrast)
    {
        var luminance = Luminance(red, green, blue);
        // Text at 0.02 with a 4.5 minimum needs a fill luminance of 4.5 × 0.07 − 0.05 = 0.265.
        var required = minContrast * (textLuminance + 0.05) - 0.05;
        if (luminance >= required)
            return 0;

        // This is the blend fraction toward white: from 0.1 it is (0.265 − 0.1) / 0.9 ≈ 0.183. A
        // target of 1 or more means full white.
        return required >= 1 ? 1 : (required - luminance) / (1 - luminance);
    }

    /// <summary>sRGB channel to linear light, at the 0.04045 / 12.92 knee the w3 relative-luminance formula uses.</summary>
    public static double SrgbToLinear(double channel)
        => channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);

    /// <summary>Relative luminance of an opaque <c>#RRGGBB</c>, for pinning the ink constants against the colors they sit over.</summary>
    public static double LuminanceOfHex(string hex)
    {
        // Needs at least six hex digits after any '#'. Anything past six, such as alpha, is
        // ignored. Shorter or non-hex input throws.
        var value = Convert.ToInt32(hex.TrimStart('#')[..6], 16);
        return Luminance(
            SrgbToLinear(((value >> 16) & 0xff) / 255.0),
            SrgbToLinear(((value >> 8) & 0xff) / 255.0),
            SrgbToLinear((value & 0xff) / 255.0));
    }

    /// <summary>Contrast ratio of two opaque <c>#RRGGBB</c> colors.</summary>
    public static double RatioOfHex(string hexA, string hexB)
        => Ratio(LuminanceOfHex(hexA), LuminanceOfHex(hexB));

    /// <summary>
    /// The inputs must already be linear (see SrgbToLinear). sRGB-coded channels would give a wrong
    /// luminance.
    /// </summary>
    public static double Luminance(double red, double green, double blue)
        => 0.2126 * red + 0.7152 * green + 0.0722 * blue;
}
