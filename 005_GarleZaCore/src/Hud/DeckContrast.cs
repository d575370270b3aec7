namespace GarleZa.Core.Hud;

/// <summary>
/// The WCAG contrast arithmetic for the deck's inks.
///
/// Which ground a face is drawn over is not always known, so the worst ratio composites the face over
/// both white and black and keeps the lower of the two.
/// </summary>
public static class DeckContrast
{
    /// <summary>
    /// The WCAG small-text bar (1.4.3); large text is held to <see cref="LargeMinimum"/>.
    /// </summary>
    public const double TextMinimum = 4.5;
    public const double LargeMinimum = 3.0;

    /// <summary>
    /// A colour in 0..1 per channel, which is how every ink in the deck is already written.
    /// </summary>
    public readonly record struct Rgb(double R, double G, double B)
    {
        /// <summary>
        /// Parses the theme's six digit hex. A string of any other length is not trimmed up to size: it
        /// throws.
        /// </summary>
        public static Rgb FromHex(string hex)
        {
            // Every leading '#' is stripped, so "#ffffff" and "ffffff" parse alike.
            var value = hex.TrimStart('#');
            if (value.Length != 6)
                throw new FormatException($"expected RRGGBB, got '{hex}'");

            return new Rgb(Channel(value, 0), Channel(value, 2), Channel(value, 4));
        }

        /// <summary>
        /// Each pair is one byte: "80" gives 128 / 255, about 0.502.
        /// </summary>
        static double Channel(string s, int at) => Convert.ToInt32(s.Substring(at, 2), 16) / 255.0;
    }

    public static readonly Rgb White = new(1, 1, 1);
    public static readonly Rgb Black = new(0, 0, 0);

    /// <summary>
    /// Relative luminance by WCAG definition, so the ratios match the ones WCAG quotes.
    /// </summary>
    public static double Luminance(Rgb c) => 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);

    /// <summary>
    /// The straight alpha composite of a face over its ground, so the ratio is of what is seen and not
    /// of what was written.
    /// </summary>
    public static Rgb Over(Rgb face, double alpha, Rgb ground) => new(
        Mix(face.R, ground.R, alpha), Mix(face.G, ground.G, alpha), Mix(face.B, ground.B, alpha));

    /// <summary>
    /// The ratio of the lighter to the darker, so its range is 1 to 21 and the numbers WCAG quotes are
    /// the numbers here.
    /// </summary>
    public static double Ratio(Rgb a, Rgb b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // The 0.05 flare keeps black from dividing by zero: white against black gives 1.05 / 0.05
        // = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// The worse ratio of the ink against the face composited over white and over black.
    /// </summary>
    public static double WorstRatio(Rgb ink, Rgb face, double alpha)
        => Math.Min(Ratio(ink, Over(face, alpha, White)), Ratio(ink, Over(face, alpha, Black)));

    /// <summary>
    /// Alpha 1 is the face alone and 0 is the ground alone. Values outside 0..1 are not clamped.
    /// </summary>
    static double Mix(double face, double ground, double alpha) => face * alpha + ground * (1 - alpha);

    /// <summary>The piecewise sRGB transfer function, not the 2.2 approximation.</summary>
    static double Linear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
}
