using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The cloud-deck look of one gas / ice giant or hazy moon - a base tone and palette plus the
/// strength of the band stripes, storm vortices, turbulence, cloud wisps, and ice caps
/// layered on top. Rolled once per body from its seed so its looks are reproducible.
/// </summary>
/// <param name="Tone">The deck's average tone</param>
/// <param name="Palette">
/// The colours the deck renders; index 0 is the base tone, 1/2 the two darker
/// shades, 3 the "streak" storm colour, 4 a blend of the two darker shades, and 5
/// a pale cloud colour
/// </param>
/// <param name="Bands">How strongly the colour bands the disc (0 steady, 1 busy)</param>
/// <param name="Storms">How often a storm vortex shows (0 bare deck, 1 a lot)</param>
/// <param name="Turbulence">How energetic the zone edges / swirls are</param>
/// <param name="Clouds">How wispy the top deck is in the close-up terrain view (0 smooth, 1 lots of wisps)</param>
/// <param name="IceCaps">How snowed-in the polar regions are (0 bare deck, 1 fully capped)</param>
internal sealed record CloudDeckLook(
    uint Tone,
    uint[] Palette,
    double Bands,
    double Storms,
    double Turbulence,
    double Clouds,
    double IceCaps)
{
    /// <summary>
    /// Salt for rolling a gas / ice giant's cloud deck.
    /// </summary>
    private const ulong DeckSalt = 0x5851F42D4C957F2DUL;

    /// <summary>
    /// Extra cross-salt for the small-Neptune decks.
    /// </summary>
    private const ulong MiniNeptuneSalt = 0x9E3779B97F4A7C15UL;

    /// <summary>
    /// Greenhouse-moon band scale.
    /// </summary>
    private const double GreenhouseMoonBands = 0.25;

    /// <summary>
    /// Greenhouse-moon ice-cap scale.
    /// </summary>
    private const double GreenhouseMoonHoods = 0.5;

    /// <summary>
    /// Greenhouse-moon cloud scale.
    /// </summary>
    private const double GreenhouseMoonClouds = 0.6;

    /// <summary>
    /// Share of small Neptunes that roll a single random-hue family.
    /// </summary>
    private const double WildShare = 0.28;

    /// <summary>
    /// Wild deck random-number salt.
    /// </summary>
    private const ulong WildSalt = 0xD1B54A32D192ED03UL;

    /// <summary>
    /// One weighted colour family a deck rolls from, hues in degrees.
    /// </summary>
    private readonly record struct Family(
        double Weight,
        double HueMin,
        double HueMax,
        double SatMin,
        double SatMax,
        double ValMin,
        double ValMax,
        double StormMax,
        double StreakHue,
        double StreakDark,
        double ShadeDark);

    /// <summary>
    /// The weighted cloud-deck colour families of a greenhouse world.
    /// </summary>
    private static readonly Family[] GreenhouseFamilies =
    [
        new(0.28, 44, 56, 0.22, 0.38, 0.92, 0.98, 0.20, StreakHue: -10, StreakDark: 0.24, ShadeDark: 0.14),

        new(0.10, 340, 372, 0.16, 0.30, 0.90, 0.96, 0.30, StreakHue: -14, StreakDark: 0.20, ShadeDark: 0.14),

        new(0.14, 50, 58, 0.30, 0.46, 0.93, 0.98, 0.20, StreakHue: -12, StreakDark: 0.24, ShadeDark: 0.14),

        new(0.12, 75, 100, 0.12, 0.22, 0.74, 0.86, 0.40, StreakHue: -16, StreakDark: 0.22, ShadeDark: 0.16),

        new(0.14, 22, 32, 0.46, 0.60, 0.72, 0.86, 0.30, StreakHue: -8, StreakDark: 0.26, ShadeDark: 0.16),

        new(0.08, 12, 20, 0.34, 0.46, 0.58, 0.72, 0.40, StreakHue: -6, StreakDark: 0.22, ShadeDark: 0.18),

        new(0.14, 40, 60, 0.04, 0.10, 0.52, 0.72, 0.70, StreakHue: 10, StreakDark: 0.20, ShadeDark: 0.18),
    ];

    /// <summary>
    /// The greenhouse-moon families: the first three greenhouse families.
    /// </summary>
    private static readonly Family[] GreenhouseMoonFamilies =
    [
        GreenhouseFamilies[0],
        GreenhouseFamilies[1],
        GreenhouseFamilies[2],
    ];

    /// <summary>
    /// The small-Neptune colour families.
    /// </summary>
    private static readonly Family[] MiniNeptuneFamilies =
    [
        new(0.12, 205, 225, 0.34, 0.54, 0.62, 0.84, 0.50, StreakHue: 8, StreakDark: 0.20, ShadeDark: 0.16),

        new(0.07, 180, 195, 0.24, 0.38, 0.72, 0.86, 0.50, StreakHue: 8, StreakDark: 0.20, ShadeDark: 0.14),

        new(0.06, 215, 235, 0.44, 0.58, 0.44, 0.60, 0.50, StreakHue: 8, StreakDark: 0.20, ShadeDark: 0.16),

        new(0.08, 205, 225, 0.04, 0.10, 0.56, 0.76, 0.60, StreakHue: 6, StreakDark: 0.16, ShadeDark: 0.16),

        new(0.06, 205, 240, 0.08, 0.20, 0.42, 0.60, 0.80, StreakHue: 10, StreakDark: 0.24, ShadeDark: 0.26),

        new(0.12, 190, 230, 0.03, 0.09, 0.92, 0.99, 0.60, StreakHue: 6, StreakDark: 0.16, ShadeDark: 0.16),

        new(0.12, 50, 58, 0.30, 0.44, 0.90, 0.97, 0.30, StreakHue: -10, StreakDark: 0.24, ShadeDark: 0.14),

        new(0.07, 30, 42, 0.26, 0.40, 0.70, 0.85, 0.40, StreakHue: -8, StreakDark: 0.22, ShadeDark: 0.16),

        new(0.08, 20, 32, 0.50, 0.68, 0.62, 0.84, 0.50, StreakHue: -8, StreakDark: 0.24, ShadeDark: 0.18),

        new(0.07, 36, 48, 0.40, 0.55, 0.50, 0.66, 0.50, StreakHue: -8, StreakDark: 0.22, ShadeDark: 0.18),

        new(0.06, 285, 310, 0.28, 0.44, 0.58, 0.78, 0.50, StreakHue: 10, StreakDark: 0.20, ShadeDark: 0.18),

        new(0.05, 320, 345, 0.22, 0.36, 0.70, 0.86, 0.40, StreakHue: 10, StreakDark: 0.20, ShadeDark: 0.16),

        new(0.04, 262, 288, 0.16, 0.28, 0.78, 0.90, 0.40, StreakHue: 10, StreakDark: 0.18, ShadeDark: 0.14),
    ];

    /// <summary>
    /// Every Titan family has StormMax 0, so a deck built from this table always rolls zero storm
    /// strength whatever the scale.
    /// </summary>
    private static readonly Family[] TitanFamilies =
    [
        new(0.34, 22, 32, 0.55, 0.70, 0.66, 0.82, 0.0, StreakHue: -6, StreakDark: 0.22, ShadeDark: 0.20),

        new(0.18, 30, 38, 0.44, 0.58, 0.64, 0.80, 0.0, StreakHue: -6, StreakDark: 0.22, ShadeDark: 0.20),

        new(0.22, 34, 43, 0.42, 0.56, 0.72, 0.86, 0.0, StreakHue: -6, StreakDark: 0.22, ShadeDark: 0.20),

        new(0.12, 38, 45, 0.36, 0.48, 0.72, 0.84, 0.0, StreakHue: -8, StreakDark: 0.22, ShadeDark: 0.20),

        new(0.14, 12, 22, 0.50, 0.64, 0.58, 0.74, 0.0, StreakHue: -4, StreakDark: 0.22, ShadeDark: 0.20),
    ];

    /// <summary>
    /// Rolls one giant's deck look: pick a colour family, then band / storm / turbulence /
    /// cloud / cap strengths.
    /// </summary>
    /// <param name="random0">The seed of the deck's own reproducible stream</param>
    /// <param name="families">The colour-family table to pick from</param>
    /// <param name="stormScale">The multiplier applied to the rolled storm strength</param>
    /// <param name="stormPower">The storm-roll exponent; higher values favour quieter decks</param>
    private static CloudDeckLook Build(
        ulong random0,
        Family[] families,
        double stormScale,
        double stormPower)
    {
        // Draws come in a fixed order: family roll, hue, saturation, value, the palette-4 mix,
        // then bands, storms, turbulence, clouds and ice caps. Adding, removing or reordering a
        // draw changes the look of every existing body.
        ProceduralStarSystemGenerator.StableRandom random = new(random0);
        double Between(double a, double b) => a + ((b - a) * random.NextDouble());

        double roll = random.NextDouble();
        // This fallback catches rolls at or above the table's total weight. The greenhouse-moon
        // table totals 0.52 (0.28, 0.38, 0.52 cumulative), so its third family takes every roll
        // from 0.38 upward.
        Family family = families[^1];
        double acc = 0;
        foreach (Family candidate in families)
        {
            acc += candidate.Weight;
            // The comparison is strict, so a roll landing exactly on a cumulative boundary goes to
            // the next family.
            if (roll < acc)
            {
                family = candidate;
                break;
            }
        }

        // Hue bounds are passed to Hsv as they are, and can run past 360 (340 to 372) or below 0
        // (Tinted's hue - 5).
        uint tone = GeneratedColour.Hsv(
            Between(family.HueMin, family.HueMax),
            Between(family.SatMin, family.SatMax),
            Between(family.ValMin, family.ValMax));

        uint palette1 = GeneratedColour.Shift(tone, -5, 0.10, -family.ShadeDark);
        // Unlike palette 1 and 3, this shade uses the same fixed arguments for every family.
        uint palette2 = GeneratedColour.Shift(tone, -9, 0.16, -0.36);
        uint palette3 = GeneratedColour.Shift(tone, family.StreakHue, 0.12, -family.StreakDark);
        // This mix takes its own draw, so it sits in the stream order before the strength rolls.
        uint palette4 = GeneratedColour.Mix(palette1, palette2, Between(0.35, 0.60));
        // Palette 5 is pulled 55% of the way toward 0xFFFFFFFF.
        uint palette5 = GeneratedColour.Mix(
            GeneratedColour.Shift(tone, 0, -0.14, 0.05),
            0xFFFFFFFF,
            0.55);

        // Storms = u^stormPower * StormMax * stormScale. For example, u = 0.5 with power 2 gives
        // 0.25, and times StormMax 0.20 that is 0.05. With stormScale 0 the draw is still taken,
        // so the later strengths keep their place in the stream.
        return new
        (
            Tone: tone,
            Palette: [tone, palette1, palette2, palette3, palette4, palette5],
            Bands: Between(0.2, 0.75),

            // Most decks are quiet; occasional storm-adjacent ones.
            Storms: (DeterministicMath.Pow(random.NextDouble(), stormPower) * family.StormMax) * stormScale,
            Turbulence: Between(0.3, 0.8),

            // Top-deck wisp detail for the close-up terrain view.
            Clouds: Between(0.4, 0.9),

            // Frost on some decks.
            IceCaps: Between(0.05, 0.7));
    }

    /// <summary>
    /// Rolls a greenhouse-world deck for <paramref name="seed"/>.
    /// </summary>
    /// <param name="seed">The body seed the deck is rolled from, reproducible like every giant look</param>
    public static CloudDeckLook Greenhouse(ulong seed)
    {
        return Build(seed ^ DeckSalt, GreenhouseFamilies, stormScale: 1.0, stormPower: 2.0);
    }

    /// <summary>
    /// Rolls a storm-free greenhouse-moon deck for <paramref name="seed"/> with softened
    /// bands, ice caps and clouds.
    /// </summary>
    /// <param name="seed">The body seed the deck is rolled from, reproducible like every giant look</param>
    public static CloudDeckLook GreenhouseMoon(ulong seed)
    {
        // This uses the same stream seed as Greenhouse. A seed whose family roll falls below 0.38
        // picks the same family and tone as its greenhouse deck.
        CloudDeckLook look = Build(seed ^ DeckSalt, GreenhouseMoonFamilies, stormScale: 0.0, stormPower: 2.0);
        // `with` copies the Palette reference, not the array. Bands 0.2-0.75 become 0.05-0.1875,
        // ice caps 0.05-0.7 become 0.025-0.35, and clouds 0.4-0.9 become 0.24-0.54.
        return look with
        {
            Bands = look.Bands * GreenhouseMoonBands,
            IceCaps = look.IceCaps * GreenhouseMoonHoods,
            Clouds = look.Clouds * GreenhouseMoonClouds,
        };
    }

    /// <summary>
    /// Rolls a small-Neptune deck for <paramref name="seed"/>. A share of the rolls
    /// builds from one family around a random hue; the rest pick from the small-Neptune
    /// families.
    /// </summary>
    /// <param name="seed">The body seed the deck is rolled from, reproducible like every giant look</param>
    /// <param name="disc">The body's disc colour</param>
    public static CloudDeckLook MiniNeptune(ulong seed, uint disc)
    {
        // The wild-or-table choice has its own stream (extra WildSalt), so making it does not
        // shift Build's draws.
        ProceduralStarSystemGenerator.StableRandom random = new(seed ^ DeckSalt ^ MiniNeptuneSalt ^ WildSalt);

        // About 28% of seeds take the wild branch.
        switch (random.NextDouble() < WildShare)
        {
            case true:
                double axis = random.NextDouble() * 360;
                // Arguments are evaluated left to right, so the draw order here is fixed.
                // Saturation min 0.26-0.46 always stays below max 0.50-0.70, and value min
                // 0.52-0.72 below max 0.80-0.92. The hue window is axis ±6, so it can reach -6 or
                // 366.
                Family lankyFamily = new(1.0, axis - 6, axis + 6, 0.26 + (random.NextDouble() * 0.2), 0.50 + (random.NextDouble() * 0.2), 0.52 + (random.NextDouble() * 0.2), 0.80 + (random.NextDouble() * 0.12), 0.5, StreakHue: 8 * (random.NextDouble() < 0.5 ? 1 : -1), StreakDark: 0.20, ShadeDark: 0.16);
                // With a single family of weight 1.0, Build's family roll always picks it, but the
                // roll still consumes a draw. Both branches seed Build the same way.
                return Build(seed ^ DeckSalt ^ MiniNeptuneSalt, [lankyFamily], stormScale: 1.0, stormPower: 1.2);
            default:
                return Build(seed ^ DeckSalt ^ MiniNeptuneSalt, MiniNeptuneFamilies, stormScale: 1.0, stormPower: 1.2);
        }
    }

    /// <summary>
    /// Rolls a hazy Titan-like deck for <paramref name="seed"/>: tan families, no storms,
    /// faint bands, turbulence and clouds, with a darker shade and a pale haze in the palette.
    /// </summary>
    /// <param name="seed">The body seed the deck is rolled from, reproducible like every giant look</param>
    public static CloudDeckLook Titan(ulong seed)
    {
        // Titan rolls from its own salted streams.
        CloudDeckLook titan = Build(seed ^ DeckSalt ^ 11694633085474628615UL, TitanFamilies, stormScale: 0.0, stormPower: 1.0);
        // The quiet strengths come from a separate stream, so the Titan Build stream and its tone
        // are unaffected by these draws.
        ProceduralStarSystemGenerator.StableRandom random2 = new(seed ^ DeckSalt ^ 0x1B873593UL);
        double Between2(double a, double b) => a + ((b - a) * random2.NextDouble());
        // The haze is only 20% toward white, against 55% for Build's palette 5.
        uint haze = GeneratedColour.Mix(GeneratedColour.Shift(titan.Tone, 0, -0.12, 0.10), 0xFFFFFFFF, 0.20);
        uint shade = GeneratedColour.Shift(titan.Tone, -6, 0.10, -0.20);

        // The array is cloned so that writing slots 4 and 5 leaves the array held by `titan`
        // unchanged.
        uint[] palette = (uint[])titan.Palette.Clone();
        palette[4] = shade;
        palette[5] = haze;
        return titan with
        {
            Palette = palette,
            Storms = 0.0,
            Bands = Between2(0.05, 0.2),
            Turbulence = Between2(0.05, 0.18),
            Clouds = Between2(0.05, 0.28),
            IceCaps = Between2(0.15, 0.5),
        };
    }

    /// <summary>
    /// Rolls a deck from one colour family centred on the disc colour
    /// <paramref name="disc"/>, for catalog bodies that name their colour.
    /// </summary>
    /// <param name="seed">The body seed the deck is rolled from, reproducible like every deck look</param>
    /// <param name="disc">The disc colour, the family's centre tone</param>
    public static CloudDeckLook Tinted(ulong seed, uint disc)
    {
        (double hue, double sat, double val) = GeneratedColour.ToHsv(disc);
        // Worked example: a disc of hue 200, sat 0.5, val 0.6 gives hue 195-205, sat 0.44-0.56 and
        // val 0.55-0.68. The saturation floor is 0.04, the value floor 0.40 and the value cap
        // 0.98. The saturation maximum is not capped.
        Family family = new(
            1.0,
            hue - 5, hue + 5,
            Math.Max(0.04, sat - 0.06), sat + 0.06,
            Math.Max(0.40, val - 0.05), Math.Min(0.98, val + 0.08),
            0.5,
            StreakHue: -7, StreakDark: 0.22, ShadeDark: 0.16);
        // This shares the small-Neptune Build seed, so the same seed yields the same draws, mapped
        // onto this family.
        return Build(seed ^ DeckSalt ^ MiniNeptuneSalt, [family], stormScale: 1.0, stormPower: 1.6);
    }
}
