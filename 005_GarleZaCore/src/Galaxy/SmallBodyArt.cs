using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

// Parameters that recreate one minor body's generated look: its taxon, art style, texture seed, palette,
// feature amounts, and the disc and surface colours.
internal readonly record struct SmallBodyArtLook(
    string Taxon, string Style, int Seed, uint[] Palette,
    double Craters, double Cracks, double OceanLevel, double Storms, double Turbulence,
    uint DiscColour, uint SurfaceColour);

// Derives a small body's art from the same per-object shape stream that shapes the body itself.
internal static class SmallBodyArt
{
    public const string TaxonC = "C";
    public const string TaxonS = "S";
    public const string TaxonM = "M";
    public const string TaxonV = "V";
    public const string TaxonD = "D";
    public const string TaxonQ = "Q";
    public const string TaxonB = "B";
    public const string CometSootTaxon = "soot";
    public const string CometTholinTaxon = "tholin";
    public const string CometGreyTaxon = "grey";
    public const string CometIcyTaxon = "icy";
    public const string CometActiveTaxon = "active";

    // Cumulative asteroid taxonomy thresholds.
    private const double ChanceC = 0.48;              // 48% C-type (or B-type)
    private const double ChanceS = 0.64;              // 16% S-type (or Q-type)
    private const double ChanceM = 0.75;              // 11% M-type
    private const double ChanceV = 0.82;              // 7% V-type, the rest D-type
    private const double IcyChanceD = 0.5;            // icy: D-type is 50% of the D/C pair

    // Cumulative comet taxonomy thresholds.
    private const double CometChanceSoot = 0.36;     // 36% soot
    private const double CometChanceTholin = 0.58;   // 22% tholin
    private const double CometChanceGrey = 0.76;     // 18% grey
    private const double CometChanceIcy = 0.9;       // 14% icy, the rest active

    // Steps through seeds derived from the body's own until the baked texture class matches the wanted one;
    // falls back to the body's own seed if none in range does.
    private const int SeedSearchLimit = 512;
    /// <summary>
    /// Candidates stay non-negative: the start keeps the seed's low 31 bits, and each probe moves a
    /// fixed stride, masked again after any wraparound.
    /// </summary>
    private static int SeedWithClass(string style, ulong seed, int wanted)
    {
        int start = (int)(seed & 0x7FFFFFFFUL);
        for (int probe = 0; probe < SeedSearchLimit; probe++)
        {
            int candidate = (start + probe * 7919) & int.MaxValue;
            if (PlanetArtBaker.SmallBodyClass(style, candidate) == wanted)
                return candidate;
        }
        // The fallback does not check the class, so the returned seed may bake a different class
        // than wanted.
        return start;
    }

    // Colour ranges (hue, saturation and value bounds) the rock and crust colours are sampled from.
    private static readonly ColourRange CarbonaceousRock = new(24, 40, 0.12, 0.22, 0.13, 0.22);
    private static readonly ColourRange StonyRock = new(30, 50, 0.24, 0.38, 0.40, 0.55);
    private static readonly ColourRange OrangeRock = new(22, 34, 0.42, 0.55, 0.42, 0.56);
    private static readonly ColourRange BlueBlackRock = new(205, 225, 0.12, 0.22, 0.13, 0.20);
    private static readonly ColourRange MetalRock = new(210, 240, 0.02, 0.06, 0.38, 0.50);
    private static readonly ColourRange BasalticRock = new(38, 58, 0.10, 0.20, 0.50, 0.62);
    private static readonly ColourRange RedRock = new(6, 18, 0.34, 0.48, 0.16, 0.25);
    private static readonly ColourRange SootCrust = new(12, 34, 0.30, 0.50, 0.12, 0.19);
    private static readonly ColourRange TholinCrust = new(2, 14, 0.40, 0.55, 0.12, 0.19);
    private static readonly ColourRange GreyCrust = new(18, 36, 0.14, 0.24, 0.12, 0.18);

    // The texture classes each comet family (soot, tholin, grey, icy, active) may use.
    private static readonly int[][] CometClasses = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 0, 1, 2 }, new[] { 3 }, new[] { 4 } };

    /// <summary>
    /// Every value comes from `shape` in a fixed draw order, so reordering, adding or removing a
    /// draw changes the look of every existing comet.
    /// </summary>
    internal static SmallBodyArtLook CometArt(ProceduralStarSystemGenerator.StableRandom shape, ulong seed)
    {
        // The family picks the crust colour and the texture classes it may use.
        double roll = shape.NextDouble();
        // The family index must match its row in CometClasses. Icy and active nuclei reuse the
        // soot crust and differ only in frost, ocean and storm amounts.
        var (taxon, crust, family) = roll < CometChanceSoot ? (CometSootTaxon, SootCrust, 0)
            : roll < CometChanceTholin ? (CometTholinTaxon, TholinCrust, 1)
            : roll < CometChanceGrey ? (CometGreyTaxon, GreyCrust, 2)
            : roll < CometChanceIcy ? (CometIcyTaxon, SootCrust, 3)
            : (CometActiveTaxon, SootCrust, 4);
        int[] classes = CometClasses[family];
        // Families with one class still spend a draw here, keeping later draws aligned across
        // families.
        int wanted = classes[shape.NextInt(classes.Length)];

        uint dark = crust.Sample(shape);                                                                           // the dark crust
        uint lit = GeneratedColour.Shift(dark, 3 + shape.NextDouble() * 6, -0.04, 0.03 + 0.03 * shape.NextDouble()); // and a lighter shade of it
        bool icy = taxon == CometIcyTaxon, active = taxon == CometActiveTaxon;
        uint surface = GeneratedColour.Hsv(200 + 22 * shape.NextDouble(), 0.08 + 0.12 * shape.NextDouble(),
            GenMath.Lerp(icy || active ? 0.55 : 0.45, 0.66, shape.NextDouble()), 255);                 // frost, brighter on icy and active nuclei
        uint volatile_ = GeneratedColour.Hsv(28 + 16 * shape.NextDouble(), 0.2 + 0.12 * shape.NextDouble(),
            0.34 + 0.14 * shape.NextDouble(), 255);                                                // a yellowish volatile tone

        uint deep = GeneratedColour.Mix(dark, lit, 0.4);

        // Palette order is dark crust, lit crust, frost, volatile tone; the disc colour is the
        // crust mixed 40% towards its lighter shade.
        return new SmallBodyArtLook(
                    taxon, "comet", SeedWithClass("comet", seed, wanted),
                   [dark, lit, surface, volatile_],
                    Craters: GenMath.Lerp(0.12, 0.80, shape.NextDouble()),
                    Cracks: GenMath.Lerp(0.15, 0.85, shape.NextDouble()),
                    OceanLevel: icy ? GenMath.Lerp(0.4, 0.6, shape.NextDouble()) : active ? GenMath.Lerp(0.3, 0.5, shape.NextDouble()) : GenMath.Lerp(0.15, 0.35, shape.NextDouble()),
                    Storms: active ? GenMath.Lerp(0.5, 0.9, shape.NextDouble()) : GenMath.Lerp(0.25, 0.5, shape.NextDouble()),
                    Turbulence: GenMath.Lerp(0.3, 0.85, shape.NextDouble()),
                    deep,
                    GeneratedColour.Shift(deep, 0, 0.04, -0.05));
    }

    /// <summary>
    /// Draw order from `shape` is fixed; changing it changes every existing asteroid. Icy bodies
    /// are only ever D or C type.
    /// </summary>
    internal static SmallBodyArtLook AsteroidArt(ProceduralStarSystemGenerator.StableRandom shape, ulong seed, bool icy)
    {
        double roll = shape.NextDouble();
        // The C/B split reuses CometChanceSoot, so changing that comet threshold also moves the
        // asteroid split. Non-icy shares: C 36%, B 12%, S 9.6% (0.48 to 0.576), Q 6.4%, M 11%, V
        // 7%, D 18%.
        var (taxon, rock) = icy
            ? (roll < IcyChanceD ? (TaxonD, RedRock) : (TaxonC, CarbonaceousRock))
            : roll < ChanceC ? (roll < CometChanceSoot ? TaxonC : TaxonB, roll < CometChanceSoot ? CarbonaceousRock : BlueBlackRock)
            : roll < ChanceS ? (roll < 0.576 ? TaxonS : TaxonQ, roll < 0.576 ? StonyRock : OrangeRock)
            : roll < ChanceM ? (TaxonM, MetalRock)
            : roll < ChanceV ? (TaxonV, BasalticRock)
            : (TaxonD, RedRock);

        uint surface = rock.Sample(shape);
        // Only S and M get a darker cover without a random hue shift; every other taxon draws a
        // hue offset of 4 to 10.
        uint cover = taxon switch
        {
            TaxonS => GeneratedColour.Shift(surface, shape.NextDouble() * 6 - 2, 0.04, -0.12),
            TaxonM => GeneratedColour.Shift(surface, 0, 0, -0.10),
            _ => GeneratedColour.Shift(surface, 4 + shape.NextDouble() * 6, 0.03, -0.045)
        };

        // B, Q and V draws fall to the last branch; M alone uses a fixed value with no draw.
        double wetR = taxon is TaxonC or TaxonD ? 0.30 + 0.10 * shape.NextDouble() : taxon is TaxonM ? 0.20 : 0.14 + 0.08 * shape.NextDouble();
        uint deep = GeneratedColour.Shift(surface, 0, -0.08, wetR);
        // Icy bodies mix further towards their fixed tone, 45% against 35%.
        uint night = taxon == TaxonM
            ? GeneratedColour.Hsv(205 + 30 * shape.NextDouble(), 0.04, 0.82 + 0.10 * shape.NextDouble(), 255)
            : GeneratedColour.Mix(deep, icy ? 0xFFE6EDF2u : 0xFFC4C6C8u, icy ? 0.45 : 0.35);

        uint scar = GeneratedColour.Mix(surface, cover, 0.25);

        // An icy D-type shares class 0 with C and B; only non-icy D-types use class 4.
        int wanted = taxon switch
        {
            TaxonC or TaxonB => 0,
            TaxonS or TaxonQ => 1,
            TaxonM => 2,
            TaxonV => 3,
            _ => icy ? 0 : 4
        };
        // M and V types get fewer craters, 0.30 to 0.70 against 0.40 to 0.9.
        var (centered, ice_cap) = taxon is TaxonM or TaxonV ? (0.30, 0.70) : (0.40, 0.9);
        return new SmallBodyArtLook(
                    taxon, "asteroid", SeedWithClass("asteroid", seed, wanted),
                   [surface, cover, deep, night],
                    Craters: GenMath.Lerp(centered, ice_cap, shape.NextDouble()),
                    Cracks: GenMath.Lerp(0.05, 0.8, shape.NextDouble()),
                    OceanLevel: GenMath.Lerp(0.2, 0.7, shape.NextDouble()),
                    Storms: 0.0,
                    Turbulence: GenMath.Lerp(0.3, 0.9, shape.NextDouble()),
                    scar,
                    GeneratedColour.Shift(scar, 0, 0.04, -0.12));
    }
}
