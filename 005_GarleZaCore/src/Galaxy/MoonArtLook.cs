namespace GarleZa.Core.Galaxy;

using System;
using GarleZa.Core.Bodies;
using static GarleZa.Core.Galaxy.ProceduralMoons;
using static GarleZa.Core.Galaxy.ProceduralStarSystemGenerator;

internal static class MoonArtLook
{
    // --- Choosers: the apparent set of a ROUND moon, by what it's made of. ---

    // Minimum radius at which an icy moon can grow the pale grooved set.
    private const double GroovedMinimumRadiusMetres = 250000;

    // Tholin moons are the rarest look a round moon can wear: gated by radius, and even then
    // the chance of such a moon becoming tholin is only 22%.
    private const double TholinMinimumRadiusMetres = 450000;
    private const double TholinChance = 0.22;
    private const double LargeIcyMoonRadiusMetres = 800000; // radius at/above which an icy round moon is "large" (favours the pale grooved set)
    private const double MidIcyMoonRadiusMetres = 300000;
    /// <summary>
    /// This is also the lowest value allowed for a DirtyIce colour.
    /// </summary>
    private const double DarkRockValue = 0.42;

    /// <summary>
    /// The apparent set of a round moon, by what it's made of. Rocky moons get a random rock
    /// lithology; icy round moons draw from tholin, grooved, cratered-ice or cracked-ice looks,
    /// skewed by the moon's own radius — bigger icy moons favour the pale grooved set.
    /// </summary>
    public static Result Choose(StableRandom r, bool icy, SmallBodyLook look, double radius,
        bool noTholin = false)
    {
        // Rocky moons ignore the look and the radius.
        if (!icy) return Rock(r);

        // Cryo looks always get young, clean cracked ice.
        if (look == SmallBodyLook.Cryo) return Cracked(r, CleanIce.Sample(r), young: true);

        // This roll is drawn before the tholin check and used for both the grooved and the
        // cratered tests, so the order of draws here fixes each seed's look; reordering them
        // changes every moon.
        double roll = r.NextDouble();
        bool large = radius >= LargeIcyMoonRadiusMetres;
        bool mid = radius >= MidIcyMoonRadiusMetres;

        // The ice family is picked even when tholin wins below. That keeps the number of draws
        // ahead of the tholin chance the same.
        uint iceFamily = Pick(r, IceFamilies);

        // When noTholin is set or the radius is under the minimum, the chance draw is skipped, so
        // the random stream then advances one step less.
        if (!noTholin && radius >= TholinMinimumRadiusMetres && r.NextDouble() < TholinChance)
            return Tholin(r, iceFamily);

        // Structured, Europa/Enceladus-like: pale grooved terrain blending into bands of cleaner ice.
        if (radius >= GroovedMinimumRadiusMetres && roll < (large ? 0.55 : mid ? 0.35 : 0.15))
            return Grooved(r, iceFamily);

        // Cratered ice
        if (roll >= (large ? 0.80 : mid ? 0.68 : 0.30)) return IceyCratered(r, iceFamily);

        // Cryovolcanic family (resurfaced ice)
        return Cracked(r, iceFamily, young: false);
    }

    /// <summary>A specific lithology (assigned to a small body), decoupled from planet bands.
    /// Colours span a RANGE, so two bodies sharing one variant still differ ("same
    /// type, different colour").</summary>
    internal static Result Make(StableRandom r, Variant variant, double radius)
    {
        switch (variant)
        {
            case Variant.Anorthosite: return Lithology(r, new ColourRange(30, 55, .02, .07, .72, .86), .5, 1, .1, .5);
            case Variant.Iron:        return Lithology(r, new ColourRange(8, 22, .42, .58, .36, .52), .35, .85, .2, .9);
            case Variant.Carbon:      return Lithology(r, new ColourRange(15, 35, .06, .16, .30, .38), .7, 1, .3, .75);
            // Chromatic rock families: a genuine hue at real saturation, so a body drawing one
            // reads as unmistakably teal/violet/crimson rock.
            case Variant.Teal:     return Lithology(r, new ColourRange(160, 188, .25, .42, .50, .66), .45, 1, .2, .7);
            case Variant.Violet:   return Lithology(r, new ColourRange(262, 292, .22, .40, .46, .64), .45, 1, .2, .7);
            case Variant.Crimson:  return Lithology(r, new ColourRange(350, 372, .50, .68, .40, .56), .4, .95, .25, .8);
            // Obsidian — near-black volcanic glass.
            case Variant.Obsidian: return Lithology(r, new ColourRange(215, 290, .12, .26, .24, .32), .7, 1, .4, .8);
            // Bone — near-white, pale and faintly warm.
            case Variant.Bone:     return Lithology(r, new ColourRange(48, 70, .05, .12, .88, .96), .55, 1, .15, .5);
            // Salt — not routed through Lithology(): a pale salt base, a deeper saline shade of
            // the same hue and a nearly colourless bright crust.
            case Variant.Salt:
            {
                var baseSalt = new ColourRange(38, 62, .04, .14, .82, .93).Sample(r);
                var (sh, ss, sv) = GeneratedColour.ToHsv(baseSalt);
                // Saturation is raised and capped at 1: a base saturation of .10 gives .30 for the
                // deep shade.
                uint deep = GeneratedColour.Hsv(sh + Range(r, -10, 18),
                    Math.Min(1, ss * 2.4 + 0.06), sv * Range(r, 0.62, 0.80), 255);
                // The crust keeps the base hue at 30% of its saturation and value .99.
                uint crust = GeneratedColour.Hsv(sh, ss * 0.30, 0.99, 255);
                return new Result("cratered", [baseSalt, deep, crust], baseSalt, GeneratedColour.Mix(baseSalt, deep, 0.45),
                    Range(r, 0.06, 0.25), 0, Range(r, 0, 0.25), Range(r, 0, 0.20), Range(r, 0.2, 0.5));
            }
            // Sulfur — the base colour picks uniformly between a bright yellow, a mid ochre and
            // a green/grey tone, so successive bodies of this variant don't all read as the same yellow.
            case Variant.Sulfur:
            {
                // All three candidates are built before one is indexed, so the variant always uses
                // the same number of draws whichever colour is chosen.
                uint hot = new uint[] {
                    GeneratedColour.Hsv(Range(r,50,62), Range(r,.55,.80), Range(r,.80,.95), 255),
                    GeneratedColour.Hsv(Range(r,36,50), Range(r,.55,.75), Range(r,.70,.86), 255),
                    GeneratedColour.Hsv(Range(r,84,104), Range(r,.30,.45), Range(r,.60,.76), 255)
                }[r.NextInt(3)];
                return new Result("sulfur", [hot, GeneratedColour.Shift(hot, Range(r,-6,10),-.4,.14),
                    GeneratedColour.Hsv(Range(r,8,26), Range(r,.6,.85), Range(r,.55,.75), 255),
                    GeneratedColour.Hsv(Range(r,10,40), Range(r,.2,.5), Range(r,.1,.2), 255)],
                    hot, GeneratedColour.Shift(hot, 0, 0.04, -.2), 0, Range(r,.15,.3), 0, Range(r,0,.6), Range(r,.3,.6));
            }

            // A Cracked body smaller than MidIcyMoonRadiusMetres counts as young: fewer craters,
            // more cracks.
            case Variant.Cracked:   return Cracked(r, new ColourRange(185, 225, .02, .14, .70, .92).Sample(r), young: radius < MidIcyMoonRadiusMetres);
            case Variant.CleanIce:  return Cracked(r, CleanIce.Sample(r), young: true);
            case Variant.DirtyIce:  return IceyCratered(r, new ColourRange(18, 36, .12, .30, DarkRockValue, .60).Sample(r));
            case Variant.Grooved:   return Grooved(r, Pick(r, IceFamilies));
            case Variant.Tholin:    return Tholin(r, Pick(r, IceFamilies));
            // Mare has no case of its own, so it lands here with any other value and gets a random
            // rock.
            default:                return Rock(r);
        }
    }

    /// <summary>The drawn look of a moon: a style name, its colours, a main and a stroke colour,
    /// and the crater, crack, ocean, ice-cap and turbulence amounts.</summary>
    internal readonly record struct Result(string Style, uint[] Colours, uint Colour, uint Stroke,
        double Craters, double Cracks, double OceanLevel, double IceCaps, double Turbulence);
    private static Result Lithology(StableRandom r, ColourRange range,
        double cratersMin, double cratersMax, double mariaMin, double mariaMax)
    {
        uint colour = range.Sample(r);

        (double h, double s, double v) = GeneratedColour.ToHsv(colour);
        // Lithology splits dark from light at value 0.5, while Rock uses DarkRockValue (0.42).
        bool dark = v < 0.5;
        uint partner = dark
            ? GeneratedColour.Hsv(h + Range(r, -40, 40), Math.Min(1, s * Range(r, 1.30, 2.20) + 0.04), v * Range(r, 0.55, 0.80))
            : GeneratedColour.Hsv(h + Range(r, -12, 10), Math.Min(1, s * Range(r, 0.90, 1.40) + 0.02), v * Range(r, 0.45, 0.70));

        // Lighter partner of the same hue; dark colours get a much brighter one.
        bool crater = v < 0.5;
        uint lighter = crater
            ? GeneratedColour.Hsv(h + Range(r, -20, 20), s * Range(r, 0.30, 0.70), Math.Min(1, v * Range(r, 1.70, 2.40) + 0.12))
            : GeneratedColour.Hsv(h + Range(r, -6, 6), s * 0.50, Math.Min(1, v * Range(r, 1.25, 1.60) + 0.08));
        return new Result("cratered", [colour, partner, lighter], colour, GeneratedColour.Mix(colour, partner, 0.5),
            Range(r, cratersMin, cratersMax), 0, Range(r, crater ? Math.Max(mariaMin, .4) : mariaMin, Math.Max(mariaMax, .6)), 0, Range(r, .3, .6));
    }

    /// <summary>
    /// The weights are added up cumulatively, and the last entry takes any roll the running sum
    /// doesn't reach. Both tables' weights add to 1.00.
    /// </summary>
    private static uint Pick(StableRandom r, (double weight, ColourRange colour)[] families)
    {
        double roll = r.NextDouble();
        double acc = 0;
        for (int i = 0; i < families.Length; i++)
        {
            acc += families[i].weight;
            if (roll < acc || i == families.Length - 1) return families[i].colour.Sample(r);
        }
        return families[0].colour.Sample(r);
    }

    /// <summary>
    /// A random rock lithology from the weighted rock families, so round bodies vary
    /// their colour instead of one fixed rock.
    /// </summary>
    /// <remarks>
    /// The partner reads as `dark` only below DarkRockValue; brighter colours get a shaded
    /// partner sharing the body's own hue.
    /// </remarks>
    private static Result Rock(StableRandom r)
    {
        uint colour = Pick(r, RockFamilies);

        (double h, double s, double v) = GeneratedColour.ToHsv(colour);
        // Rock colours at value .42 or above get a darker partner of nearly the same hue. Below
        // .42 the partner may shift hue by up to 40 degrees.
        bool dark = v < DarkRockValue;
        uint partner = dark
            ? GeneratedColour.Hsv(h + Range(r, -40, 40), Math.Min(1, s * Range(r, 1.30, 2.20) + 0.04), v * Range(r, 0.55, 0.80))
            : GeneratedColour.Hsv(h + Range(r, -14, 10), Math.Min(1, s * Range(r, 0.90, 1.40) + 0.02), v * Range(r, 0.40, 0.66));

        // Same as Lithology's own lighter partner: brighter and less saturated, of the same hue.
        bool crater = v < DarkRockValue;
        uint lighter = crater
            ? GeneratedColour.Hsv(h + Range(r, -20, 20), s * Range(r, 0.30, 0.70), Math.Min(1, v * Range(r, 1.70, 2.40) + 0.12))
            : GeneratedColour.Hsv(h + Range(r, -6, 6), s * 0.45, Math.Min(1, v * Range(r, 1.25, 1.60) + 0.08));

        // Dark rock gets a higher maria floor, like Lithology.
        double maria = r.NextDouble() < .15 ? 0 : Range(r, crater ? .4 : .2, .9);

        return new Result("cratered",
                          [colour, partner, lighter],
                          colour, GeneratedColour.Mix(colour, partner, 0.5),
                          Range(r, crater ? 0.6 : 0.45, 1), 0, maria,
                          0, Range(r, .3, .6));
    }

    /// <summary>Cratered icy body: keeps an ice colour with a darker and a lighter shade of it,
    /// craters, sometimes a low ocean level, and surface turbulence.</summary>
    private static Result IceyCratered(StableRandom r, uint colour)
    {
        (double h, double s, double v) = GeneratedColour.ToHsv(colour);
        uint dark = GeneratedColour.Hsv(h + Range(r, -8, 14), Math.Min(1, s * Range(r, 1.0, 1.8) + 0.02), v * Range(r, 0.50, 0.78));
        uint light = GeneratedColour.Hsv(h + Range(r, -6, 6), s * 0.40, Math.Min(1, v * 1.2 + 0.1));
        return new Result("cratered", [colour, dark, light], colour, GeneratedColour.Mix(colour, dark, 0.5),
            Range(r, 0.45, 1), 0, r.NextDouble() < 0.5 ? 0 : Range(r, 0.05, 0.5), 0, Range(r, .3, .6));
    }

    /// <summary>Cryovolcanic/cracked-ice family: the ice colour, a darker ice shade, a frost tone
    /// (reddish/blue/warm/grey) and a dirt tone. Young ice has few craters and more cracks.</summary>
    private static Result Cracked(StableRandom r, uint colour, bool young)
    {
        (double h, double s, double v) = GeneratedColour.ToHsv(colour);
        uint dark = GeneratedColour.Hsv(h + Range(r, -10, 10), Math.Min(1, s * 1.1 + 0.02), v * Range(r, 0.62, 0.85));
        // One draw picks both frost and dirt. Frost is 45% reddish, 20% blue, 17% warm and 18%
        // grey. Only the reddish and blue kinds get an independent dirt tone; the others blend
        // frost with the ice colour.
        double kind = r.NextDouble();
        uint frost = kind < 0.45 ? GeneratedColour.Hsv(Range(r, 5, 32), Range(r, 0.35, 0.65), Range(r, 0.35, 0.55))
            : kind < 0.65 ? GeneratedColour.Hsv(Range(r, 195, 225), Range(r, 0.15, 0.35), Range(r, 0.30, 0.45))
            : kind < 0.82 ? GeneratedColour.Hsv(Range(r, 32, 46), Range(r, 0.20, 0.40), Range(r, 0.50, 0.65))
            : GeneratedColour.Hsv(Range(r, 15, 40), Range(r, 0.05, 0.20), Range(r, 0.20, 0.30));
        uint dirt = kind < 0.65 ? GeneratedColour.Hsv(Range(r, 18, 40), Range(r, 0.20, 0.45), Range(r, 0.40, 0.60))
            : GeneratedColour.Mix(frost, colour, 0.30);
        // Young ice gets craters .05–.3 and cracks .35–.9. Older ice gets craters .2–.9 and cracks
        // .05–.75.
        return new Result("ice", [colour, dark, frost, dirt], colour, GeneratedColour.Shift(colour, 0, 0.04, -0.12),
            young ? Range(r, 0.05, 0.3) : Range(r, 0.2, 0.9), young ? Range(r, 0.35, 0.9) : Range(r, 0.05, 0.75), 0, 0, Range(r, 0.1, 0.9));
    }

    /// <summary>Europa-style grooved/fractured body: five colours (dark bands, the bright ice,
    /// a lighter fresh ice, a near-white pole and a dirty tone).</summary>
    private static Result Grooved(StableRandom r, uint bright)
    {
        (double h, double s, double v) = GeneratedColour.ToHsv(bright);
        // 60% of the time the bands stay near the ice hue, otherwise they turn brownish. The value
        // is clamped to .24–.45 so the bands stay dark on bright ice: value .9 × .62 = .558
        // becomes .45.
        uint dark = GeneratedColour.Hsv(r.NextDouble() < 0.6 ? h + Range(r, -14, 14) : Range(r, 20, 45),
            Range(r, .04, .20) + s * .3, Math.Clamp(v * Range(r, .42, .62), .24, .45));
        // The value is raised by .12 and capped at 1, so ice at .95 gives 1.
        uint light = GeneratedColour.Hsv(h, s * .4, Math.Min(v + .12, 1));
        uint pole = GeneratedColour.Hsv(Range(r, 190, 230), Range(r, .02, .08), Range(r, .90, .98));
        uint dirt = GeneratedColour.Hsv(Range(r, 15, 35), Range(r, .15, .3), Range(r, .3, .42));
        return new Result("grooved",
            [dark, bright, light, pole, dirt], GeneratedColour.Mix(dark, bright, .5), GeneratedColour.Mix(dark, bright, .25),
            Range(r, .5, .95), Range(r, .25, .9), Range(r, .1, .8), Range(r, 0, .35), Range(r, .2, .8));
    }

    /// <summary>Tholin surface: reuses the outer-belt body art, drawn from its own seed taken
    /// from this random stream, so each moon's tholin look is deterministic.</summary>
    private static Result Tholin(StableRandom r, uint colour)
    {
        // The outer-belt art gets its own seed drawn from this stream, so the tholin look still
        // follows the moon's seed.
        var look = ProceduralBelts.OuterBodyArt(r, (ulong)r.NextInt(int.MaxValue) + 1);
        // Only the first four outer-body colours are kept, and the second one is the main colour.
        return new Result("tholin", [look.Colors[0], look.Colors[1], look.Colors[2], look.Colors[3]], look.Colors[1],
            GeneratedColour.Shift(look.Colors[1], 0, 0.04, -0.12), look.Craters, look.Cracks, look.OceanLevel, look.IceCaps, look.Turbulence);
    }

    /// <summary>
    /// This maps the unit draw onto low..high linearly: a draw of .5 on .3..6 gives .45.
    /// </summary>
    private static double Range(StableRandom r, double low, double high) => low + (high - low) * r.NextDouble();

    private static readonly (double weight, ColourRange colour)[] RockFamilies =
    [
        (0.30, new ColourRange(20, 45, .03, .10, .34, .52)),
        (0.14, new ColourRange(30, 60, .04, .12, .55, .72)),
        (0.12, new ColourRange(10, 24, .24, .42, .36, .54)),
        (0.15, new ColourRange(10, 75, .08, .26, .27, .42)),
        (0.10, new ColourRange(15, 28, .25, .40, .42, .60)),
        (0.08, new ColourRange(52, 72, .08, .18, .34, .50)),
        (0.06, new ColourRange(190, 220, .05, .12, .35, .52)),
        (0.05, new ColourRange(45, 58, .20, .35, .55, .70)),
    ];

    private static readonly (double weight, ColourRange colour)[] IceFamilies =
    [
        (0.28, new ColourRange(185, 225, .02, .12, .72, .92)),
        (0.22, new ColourRange(28, 45, .06, .18, .60, .80)),
        (0.16, new ColourRange(20, 40, .03, .08, .38, .52)),
        (0.12, new ColourRange(35, 48, .18, .32, .62, .80)),
        (0.12, new ColourRange(200, 220, .06, .14, .50, .68)),
        (0.10, new ColourRange(5, 20, .08, .16, .70, .85)),
    ];

    /// <summary>
    /// This is the same range as the first ice family.
    /// </summary>
    private static readonly ColourRange CleanIce = new ColourRange(185, 225, .02, .12, .72, .92);

    internal enum Variant
    {
        Mare,
        Anorthosite,
        Iron,
        Carbon,
        Salt,
        Sulfur,
        Cracked,
        Grooved,
        Tholin,
        DirtyIce,
        CleanIce,
        Teal,
        Violet,
        Crimson,
        Obsidian,
        Bone,
    }
}
