/*
 * Maps a roll to a flora or ocean palette by testing ascending thresholds. Each band either
 * returns the caller's default colours or builds new ones with GeneratedColour.Hsv, where a, b and
 * c shift hue, saturation and value within that band. Forested moves part of the roll range into
 * the band just above the default one. Sea works the same way for shallow and deep water and
 * always keeps the caller's shore colour.
 */
namespace GarleZa.Core.Galaxy;

/// <summary>Shades rolled by the life, every value the equator used before the polar field crossed the equator.</summary>
internal static class TemperateLook
{
    // Flora species, then colours.
    private const double EarthLikeFlora = 0.24;
    /// <summary>
    /// Each constant is the exclusive upper bound of one band in Flora. They must stay in ascending
    /// order because Flora returns the first band that matches.
    /// </summary>
    private const double LushFlora = 0.36;
    private const double OliveFlora = 0.46;
    private const double RedFlora = 0.54;
    private const double VioletFlora = 0.60;
    private const double BleachedFlora = 0.68;
    private const double TealFlora = 0.78;
    private const double AutumnFlora = 0.88;

    /// <summary>
    /// ConiferFlora bounds the last tested band. Rolls from 0.94 upward reach the final palette in
    /// Flora, and so does a NaN roll, because every comparison with NaN is false.
    /// </summary>
    private const double ConiferFlora = 0.94;

    // Ocean species, then colours.
    private const double DeepBlueSea = 0.42;
    private const double TealSea = 0.52;
    private const double GreenSea = 0.60;
    private const double MilkySea = 0.68;
    private const double TholinSea = 0.74;

    /// <summary>
    /// NavySea bounds the last tested ocean band, so rolls from 0.96 upward reach the closing
    /// palette in Sea.
    /// </summary>
    private const double NavySea = 0.96;

    /// <summary>A planet that rolled no oceans still wears a good deal of its forest, so the equator's share is kept.</summary>
    public static double Forested(double roll)
    {
        // Rolls from 0.54 up to, but not including, 0.68 are remapped; Flora would give this range
        // to its violet and bleached bands. Every other roll passes through unchanged.
        if (roll < RedFlora || roll >= 0.68)
        {
            return roll;
        }

        // Stretches the 0.14-wide range linearly onto the lush band [0.24, 0.36). For example,
        // 0.61 gives 0.24 + 0.07 / 0.14 * 0.12 = 0.30, and rolls just under 0.68 approach 0.36 but
        // never reach it.
        return EarthLikeFlora + (roll - RedFlora) / 0.14 * 0.12;
    }

    public static (uint Low, uint High, uint Rock) Flora(
        double roll,
        double a,
        double b,
        double c,
        uint land,
        uint highland,
        uint rock)
    {
        // Below 0.24 the caller's land, highland and rock colours come back untouched.
        if (roll < EarthLikeFlora)
        {
            return (land, highland, rock);
        }

        if (roll < LushFlora)
        {
            // In each generated band the first colour is low ground and the second is high ground.
            // With a = 0.5, the low hue here is 98 + 14 = 112.
            return (
                GeneratedColour.Hsv(98 + (a * 28), 0.6 + (b * 0.12), 0.38 + (c * 0.08)),
                GeneratedColour.Hsv(62 + (a * 14), 0.42 + (b * 0.10), 0.52 + (c * 0.06)),
                rock);
        }

        if (roll < OliveFlora)
        {
            return (
                GeneratedColour.Hsv(60 + (a * 18), 0.50 + (b * 0.10), 0.42 + (c * 0.08)),
                GeneratedColour.Hsv(38 + (a * 10), 0.44 + (b * 0.08), 0.62 + (c * 0.06)),
                rock);
        }

        if (roll < RedFlora)
        {
            // This band, the violet band and the autumn band are the only ones that also replace
            // the rock colour.
            return (
                GeneratedColour.Hsv(6 + (a * 18), 0.36 + (b * 0.10), 0.38 + (c * 0.10)),
                GeneratedColour.Hsv(28 + (a * 12), 0.40 + (b * 0.08), 0.55 + (c * 0.06)),
                GeneratedColour.Hsv(10 + (a * 12), 0.30 + (b * 0.10), 0.32 + (c * 0.06)));
        }

        if (roll < VioletFlora)
        {
            return (
                GeneratedColour.Hsv(235 + (a * 30), 0.18 + (b * 0.08), 0.28 + (c * 0.08)),
                GeneratedColour.Hsv(30 + (a * 15), 0.30 + (b * 0.10), 0.46 + (c * 0.06)),
                GeneratedColour.Hsv(235 + (a * 20), 0.12 + (b * 0.06), 0.34 + (c * 0.05)));
        }

        if (roll < BleachedFlora)
        {
            return (
                GeneratedColour.Hsv(46 + (a * 12), 0.22 + (b * 0.08), 0.62 + (c * 0.08)),
                GeneratedColour.Hsv(38 + (a * 8), 0.25 + (b * 0.08), 0.78 + (c * 0.06)),
                rock);
        }

        if (roll < TealFlora)
        {
            return (
                GeneratedColour.Hsv(150 + (a * 30), 0.40 + (b * 0.12), 0.34 + (c * 0.08)),
                GeneratedColour.Hsv(75 + (a * 20), 0.34 + (b * 0.10), 0.55 + (c * 0.06)),
                rock);
        }

        if (roll < AutumnFlora)
        {
            return (
                GeneratedColour.Hsv(34 + (a * 14), 0.60 + (b * 0.10), 0.50 + (c * 0.08)),
                GeneratedColour.Hsv(12 + (a * 10), 0.42 + (b * 0.08), 0.50 + (c * 0.06)),
                GeneratedColour.Hsv(8 + (a * 10), 0.26 + (b * 0.08), 0.30 + (c * 0.05)));
        }

        if (roll < ConiferFlora)
        {
            return (
                GeneratedColour.Hsv(135 + (a * 18), 0.50 + (b * 0.10), 0.22 + (c * 0.06)),
                GeneratedColour.Hsv(48 + (a * 14), 0.30 + (b * 0.08), 0.50 + (c * 0.06)),
                rock);
        }

        return (
            GeneratedColour.Hsv(32 + (a * 10), 0.50 + (b * 0.10), 0.50 + (c * 0.08)),
            GeneratedColour.Hsv(24 + (a * 8), 0.45 + (b * 0.08), 0.62 + (c * 0.06)),
            rock);
    }

    public static (uint Shallow, uint Deep, uint Shore) Sea(
        double roll,
        double a,
        double b,
        double c,
        uint shallow,
        uint deep,
        uint shore)
    {
        // Below 0.42 the caller's water colours come back unchanged, and no band alters the shore
        // colour.
        if (roll < DeepBlueSea)
        {
            return (shallow, deep, shore);
        }

        if (roll < TealSea)
        {
            // Deep water uses a fixed saturation in every band, so b affects only the shallow
            // colour.
            return (
                GeneratedColour.Hsv(176 + (a * 14), 0.5 + (b * 0.15), 0.62 + (c * 0.10)),
                GeneratedColour.Hsv(190 + (a * 8), 0.8, 0.20 + (c * 0.06)),
                shore);
        }

        if (roll < GreenSea)
        {
            return (
                GeneratedColour.Hsv(138 + (a * 25), 0.45 + (b * 0.12), 0.60 + (c * 0.10)),
                GeneratedColour.Hsv(165 + (a * 14), 0.75, 0.18 + (c * 0.05)),
                shore);
        }

        if (roll < MilkySea)
        {
            return (
                GeneratedColour.Hsv(168 + (a * 12), 0.34 + (b * 0.10), 0.7 + (c * 0.06)),
                GeneratedColour.Hsv(188 + (a * 8), 0.6, 0.32 + (c * 0.06)),
                shore);
        }

        if (roll < TholinSea)
        {
            return (
                GeneratedColour.Hsv(158 + (a * 12), 0.5 + (b * 0.10), 0.56 + (c * 0.08)),
                GeneratedColour.Hsv(172 + (a * 8), 0.7, 0.20 + (c * 0.05)),
                shore);
        }

        if (roll < NavySea)
        {
            return (
                GeneratedColour.Hsv(212 + (a * 8), 0.62 + (b * 0.10), OliveFlora + (c * 0.10)),
                GeneratedColour.Hsv(228 + (a * 8), 0.85, 0.11 + (c * 0.04)),
                shore);
        }

        return (
            GeneratedColour.Hsv(225 + (a * 15), 0.40 + (b * 0.10), 0.40 + (c * 0.08)),
            GeneratedColour.Hsv(228 + (a * 12), 0.6, 0.10 + (c * 0.04)),
            shore);
    }
}
