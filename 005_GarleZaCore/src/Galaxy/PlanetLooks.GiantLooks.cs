/*
 * Builds procedural gas-giant looks and the smaller pieces that generated worlds are assembled
 * from: atmospheres, terrain settings, sea level, surface heat, ground textures, haze and storm
 * layers, and art descriptors. GiantLook picks a colour class, fills a five-colour palette plus
 * band, storm and turbulence strengths, and then passes the resulting GasLook to an
 * archetype-specific pass (PuffyHaze, BandedVariety or HotGlow) that can recolour it or raise its
 * strengths. Ice giants and mini-Neptunes have their own builders that return a GasLook directly.
 * Art clamps every strength to 0–1 and mixes a per-archetype salt into the seed.
 */
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Looks for worlds that have no authored art. Each archetype has one small recipe that decides
/// which features are present and how common they are.
/// </summary>
internal static partial class PlanetLooks {
    private static GasLook GiantLook(Context c) {
        // The class is picked before any colour draws. Each case below assigns all five colours
        // and all three strengths, which C# needs for definite assignment before the palette is
        // built. Only Butterscotch and the default case can set hotIridescence; every other class
        // leaves it at 0.
        GiantClass cls = PickGiantClass(c);
        uint top, band, zone, deep, accent;
        double bands, storms, turbulence;
        double hotIridescence = 0.0;

        switch (cls) {
            case GiantClass.Rust:
                top = GeneratedColour.Hsv(c.Between(14, 28), c.Between(0.30, 0.50), c.Between(0.72, 0.88), 255);
                band = GeneratedColour.Hsv(c.Between(0, 12), c.Between(0.50, 0.70), c.Between(0.28, 0.42), 255); // rust band
                zone = GeneratedColour.Hsv(c.Between(20, 40), c.Between(0.40, 0.60), c.Between(0.60, 0.78), 255);
                deep = GeneratedColour.Hsv(c.Between(40, 55), c.Between(0.40, 0.60), c.Between(0.85, 0.95), 255);
                accent = GeneratedColour.Hsv(c.Between(10, 30), c.Between(0.20, 0.35), c.Between(0.40, 0.55), 255);
                bands = c.Between(0.35, 0.9); storms = c.Between(0.1, 0.5); turbulence = c.Between(0.35, 0.8);
                break;
            case GiantClass.Grey:
                top = GeneratedColour.Hsv(c.Between(0, 360), c.Between(0.02, 0.10), c.Between(0.72, 0.86), 255);
                band = GeneratedColour.Hsv(c.Between(0, 360), c.Between(0.08, 0.20), c.Between(0.32, 0.50), 255);
                zone = GeneratedColour.Hsv(c.Between(180, 280), c.Between(0.10, 0.25), c.Between(0.50, 0.70), 255);
                deep = GeneratedColour.Hsv(c.Between(0, 40), c.Between(0.30, 0.50), c.Between(0.55, 0.75), 255);
                accent = GeneratedColour.Hsv(c.Between(200, 250), c.Between(0.08, 0.20), c.Between(0.40, 0.55), 255);
                bands = c.Between(0.40, 0.95); storms = c.Between(0.10, 0.50); turbulence = c.Between(0.40, 0.85);
                break;
            case GiantClass.Butterscotch:
                top = GeneratedColour.Hsv(c.Between(36, 44), c.Between(0.18, 0.30), c.Between(0.90, 0.96), 255); // cream zone
                band = GeneratedColour.Hsv(c.Between(28, 38), c.Between(0.36, 0.50), c.Between(0.58, 0.70), 255); // ochre belt
                zone = GeneratedColour.Hsv(c.Between(22, 34), c.Between(0.30, 0.42), c.Between(0.78, 0.86), 255);
                deep = GeneratedColour.Hsv(c.Between(14, 28), c.Between(0.30, 0.50), c.Between(0.82, 0.90), 255);
                accent = GeneratedColour.Hsv(c.Between(190, 215), c.Between(0.10, 0.20), c.Between(0.62, 0.72), 255);
                bands = c.Between(0.3, 0.65); storms = c.Between(0.1, 0.35); turbulence = c.Between(0.25, 0.55);
                hotIridescence = c.Next() < 0.45 ? c.Between(0.3, 0.7) : 0.0;
                break;
            case GiantClass.WaterWhite:
                top = GeneratedColour.Hsv(c.Between(30, 60), c.Between(0.02, 0.08), c.Between(0.95, 1.0), 255);
                band = GeneratedColour.Hsv(c.Between(15, 45), c.Between(0.10, 0.22), c.Between(0.60, 0.74), 255);
                zone = GeneratedColour.Hsv(c.Between(190, 215), c.Between(0.06, 0.12), c.Between(0.84, 0.90), 255);
                deep = GeneratedColour.Hsv(c.Between(0, 30), c.Between(0.12, 0.25), c.Between(0.86, 0.94), 255);
                accent = GeneratedColour.Hsv(c.Between(200, 225), c.Between(0.06, 0.14), c.Between(0.70, 0.80), 255);
                bands = c.Between(0.45, 0.85); storms = c.Between(0.15, 0.55); turbulence = c.Between(0.35, 0.7);
                break;
            case GiantClass.Azure:
                // All Azure colours share this one hue with small offsets, so the palette stays in
                // a single blue family. For example, blue 210 gives a band hue between 204 and
                // 218.
                double blue = c.Between(198, 228);
                top = GeneratedColour.Hsv(blue, c.Between(0.30, 0.50), c.Between(0.74, 0.90), 255);
                band = GeneratedColour.Hsv(blue + c.Between(-6, 8), c.Between(0.50, 0.75), c.Between(0.40, 0.56), 255);
                zone = GeneratedColour.Hsv(blue + c.Between(-18, 18), c.Between(0.30, 0.50), c.Between(0.66, 0.82), 255);
                deep = GeneratedColour.Hsv(blue + c.Between(-4, 10), c.Between(0.50, 0.70), c.Between(0.38, 0.52), 255);
                accent = GeneratedColour.Hsv(blue, c.Between(0.20, 0.35), c.Between(0.78, 0.92), 255);
                bands = c.Between(0.12, 0.4); storms = c.Between(0.05, 0.35); turbulence = c.Between(0.2, 0.55);
                break;
            case GiantClass.Alkali:
                top = GeneratedColour.Hsv(c.Between(20, 38), c.Between(0.20, 0.40), c.Between(0.20, 0.32), 255);  // dim rust-orange caps
                band = GeneratedColour.Hsv(c.Between(0, 16), c.Between(0.30, 0.45), c.Between(0.07, 0.14), 255); // near-black hood
                zone = GeneratedColour.Hsv(c.Between(10, 30), c.Between(0.40, 0.50), c.Between(0.20, 0.30), 255); // brick
                deep = GeneratedColour.Hsv(c.Between(6, 22), c.Between(0.40, 0.55), c.Between(0.42, 0.55), 255);
                accent = GeneratedColour.Hsv(c.Between(0, 20), c.Between(0.20, 0.30), c.Between(0.10, 0.18), 255); // shadow brown
                bands = c.Between(0.3, 0.6); storms = c.Between(0.1, 0.35); turbulence = c.Between(0.5, 0.9);
                break;
            case GiantClass.Hot:
                top = GeneratedColour.Hsv(c.Between(8, 22), c.Between(0.50, 0.70), c.Between(0.40, 0.50), 255);
                // The hue is drawn from 350 to 366 and wrapped with a double modulo, so a hue
                // range across red is possible: 362 becomes 2, while 355 stays 355.
                band = GeneratedColour.Hsv(c.Between(350, 366) % 360, c.Between(0.55, 0.70), c.Between(0.14, 0.22), 255);
                zone = GeneratedColour.Hsv(c.Between(14, 30), c.Between(0.55, 0.70), c.Between(0.45, 0.58), 255); // hood orange
                deep = GeneratedColour.Hsv(c.Between(26, 44), c.Between(0.85, 0.95), c.Between(0.95, 1.0), 255);  // dayside yellow
                accent = GeneratedColour.Hsv(c.Between(350, 366) % 360, c.Between(0.40, 0.50), c.Between(0.20, 0.28), 255);
                bands = c.Between(0.45, 0.8); storms = c.Between(0.15, 0.4); turbulence = c.Between(0.6, 0.9);
                break;
            case GiantClass.Exotic:
                // The roll picks one of six hue families by threshold. For example, roll 0.40 lies
                // between 0.35 and 0.50 and selects hues 62–80, while roll 0.90 falls through to
                // 262–285.
                double roll = c.Between(0, 1);
                double hue = roll < 0.20 ? c.Between(18, 26)
                    : roll < 0.35 ? c.Between(345, 358)
                    : roll < 0.50 ? c.Between(62, 80)
                    : roll < 0.68 ? c.Between(165, 186)
                    : roll < 0.84 ? c.Between(298, 325)
                    : c.Between(262, 285);
                // Reddish hues (below 30 or above 340) get a darker value range than the others.
                // For example, hue 350 gives a level of 0.50–0.65, and hue 170 gives 0.66–0.86.
                double level = hue < 30 || hue > 340 ? c.Between(0.50, 0.65) : c.Between(0.66, 0.86);
                top = GeneratedColour.Hsv(hue, c.Between(0.16, 0.34), level, 255);
                // The band value scales the top's level, so band stays darker than top. Level 0.8
                // gives a band value of 0.36–0.53.
                band = GeneratedColour.Hsv(hue + c.Between(-12, 12), c.Between(0.34, 0.55), level * c.Between(0.45, 0.66), 255);
                zone = GeneratedColour.Hsv(hue + c.Between(25, 50), c.Between(0.20, 0.38), c.Between(0.55, 0.75), 255);
                // Deep takes either a dark value or a very bright one, depending on whether Next
                // comes in below 0.5.
                deep = GeneratedColour.Hsv(hue + c.Between(-22, 22), c.Between(0.35, 0.55),
                    c.Next() < 0.5 ? c.Between(0.30, 0.45) : c.Between(0.88, 0.97), 255);
                accent = GeneratedColour.Hsv(hue + c.Between(-10, 10), c.Between(0.15, 0.30), c.Between(0.45, 0.62), 255);
                bands = c.Between(0.3, 0.85); storms = c.Between(0.1, 0.5); turbulence = c.Between(0.3, 0.7);
                break;
            default:
                double pale = c.Next();
                // A single draw picks one of three top/band sub-palettes. Below 0.4 is warm, 0.75
                // or above is tawny, and a value such as 0.6 matches neither and takes the third
                // branch.
                bool warm = pale < 0.4;
                bool tawny = pale >= 0.75;
                top = warm ? GeneratedColour.Hsv(c.Between(30, 42), c.Between(0.12, 0.30), c.Between(0.84, 0.95), 255)
                    : tawny ? GeneratedColour.Hsv(c.Between(36, 70), c.Between(0.04, 0.12), c.Between(0.80, 0.90), 255)
                    : GeneratedColour.Hsv(c.Between(38, 46), c.Between(0.12, 0.30), c.Between(0.84, 0.95), 255);
                band = warm ? GeneratedColour.Hsv(c.Between(8, 20), c.Between(0.50, 0.70), c.Between(0.40, 0.60), 255)
                    : tawny ? GeneratedColour.Hsv(c.Between(20, 40), c.Between(0.18, 0.32), c.Between(0.40, 0.52), 255)
                    : GeneratedColour.Hsv(c.Between(16, 28), c.Between(0.50, 0.70), c.Between(0.40, 0.60), 255);
                zone = GeneratedColour.Hsv(c.Between(0, 40), c.Between(0.25, 0.55), c.Between(0.55, 0.78), 255);
                deep = GeneratedColour.Hsv(c.Between(0, 22), c.Between(0.50, 0.75), c.Between(0.60, 0.82), 255);
                accent = GeneratedColour.Hsv(c.Between(195, 235), c.Between(0.10, 0.28), c.Between(0.45, 0.66), 255);
                bands = c.Between(0.45, 0.95); storms = c.Between(0.12, 0.60); turbulence = c.Between(0.4, 0.85);
                hotIridescence = c.Next() < 0.08 ? c.Between(0.3, 0.6) : 0.0;
                break;
        }

        // The palette order is top, band, zone, deep, accent. PuffyHaze and HotGlow address
        // entries by index, so index 3 is deep. The GasLook constructor gets top, band and deep as
        // its single colours, not zone.
        var palette = new uint[] { top, band, zone, deep, accent };
        var look = new GasLook(top, band, deep, palette, bands, storms, turbulence, hotIridescence);

        // Archetypes without a pass here, including any unlisted ones, keep the look unchanged.
        switch (c.Archetype) {
            case PlanetArchetype.PuffySaturn:
                return PuffyHaze(c, look);
            case PlanetArchetype.WarmGiant:
                return BandedVariety(c, look);
            case PlanetArchetype.HotJupiter:
                return HotGlow(c, look);
            default:
                return look;
        }
    }

    private static GasLook PuffyHaze(Context c, GasLook look) {
        // Every palette entry is mixed with cream by the same share part, except index 3 (deep),
        // which gets only 0.8 × part. For example, part 0.35 mixes deep by 0.28. The Colors array
        // is cloned first, so the array built in GiantLook is not modified.
        uint cream = GeneratedColour.Hsv(c.Between(36, 52), c.Between(0.10, 0.20), c.Between(0.88, 0.95), 255);
        double part = c.Between(0.28, 0.42);
        var colours = (uint[])look.Colors.Clone();
        for (int i = 0; i < colours.Length; i++) {
            colours[i] = GeneratedColour.Mix(colours[i], cream, i == 3 ? part * 0.8 : part);
        }
        // The earlier band, storm and turbulence strengths are discarded and replaced by fresh low
        // draws. Storms reach at most 0.08, and iridescence is set only when Next comes in below
        // 0.5.
        return new GasLook(
            GeneratedColour.Mix(look.Zone, cream, part), GeneratedColour.Mix(look.Belt, cream, part),
            GeneratedColour.Mix(look.Accent, cream, part), colours,
            c.Between(0.30, 0.55), c.Between(0, 0.08), c.Between(0.12, 0.26), c.Next() < 0.5 ? c.Between(0.35, 0.7) : 0);
    }

    private static GasLook HotGlow(Context c, GasLook look) {
        // Already-bright giants keep their patterns; dull ones receive the wide hood glow.
        if (GeneratedColour.ToHsv(look.Zone).Value >= 0.62) return look;
        // Entries 0–2 are blended with the new glow and shield colours at a fixed 0.4. Entry 3
        // (deep) is replaced outright by floodlit, which is also the new Accent. The palette must
        // have at least four entries, which GiantLook's five-colour palette meets.
        uint hoodGlow = GeneratedColour.Hsv(c.Between(4, 40), c.Between(0.45, 0.75), c.Between(0.40, 0.55), 255);
        uint darkShield = GeneratedColour.Hsv(c.Between(350, 366) % 360, c.Between(0.55, 0.70), c.Between(0.14, 0.20), 255);
        uint floodlit = GeneratedColour.Hsv(c.Between(12, 52), c.Between(0.70, 0.95), 1.0, 255);
        // The cloned array keeps the original palette intact, and only the clone is assigned back
        // to look.Colors.
        var colours = (uint[])look.Colors.Clone();
        colours[0] = GeneratedColour.Mix(hoodGlow, colours[0], 0.4);
        colours[1] = GeneratedColour.Mix(darkShield, colours[1], 0.4);
        colours[2] = GeneratedColour.Mix(hoodGlow, colours[2], 0.4);
        colours[3] = floodlit;
        look.Zone = colours[0];
        look.Belt = colours[1];
        look.Accent = floodlit;
        look.Colors = colours;
        // Math.Max only ever raises a strength: Bands of 0.45 with a draw of 0.7 becomes 0.7,
        // while Bands of 0.85 stays 0.85.
        look.Bands = Math.Max(look.Bands, c.Between(0.5, 0.9));
        look.Storms = Math.Max(look.Storms, c.Between(0.1, 0.4));
        return look;
    }

    private static GasLook BandedVariety(Context c, GasLook look) {
        // The same raise-only rule applies here, and turbulence gets a fixed floor of 0.45. No
        // colours change.
        look.Bands = Math.Max(look.Bands, c.Between(0.5, 0.85));
        look.Storms = Math.Max(look.Storms, c.Between(0.2, 0.5));
        look.Turbulence = Math.Max(look.Turbulence, 0.45);
        return look;
    }

    private static GasLook IceGiantLook(Context c) {
        // The draw selects one of ten hue families, each with a fixed activity that later scales
        // band and storm strength. For example, pick 0.50 falls in the 0.46–0.56 branch, giving
        // hue 190–206 and activity 0.6.
        double pick = c.Next();
        double h, s, v, activity;
        if (pick < 0.20) { h = c.Between(172, 192); s = c.Between(0.20, 0.36); v = c.Between(0.82, 0.94); activity = 0.1; }
        else if (pick < 0.36) { h = c.Between(205, 222); s = c.Between(0.50, 0.74); v = c.Between(0.55, 0.80); activity = 0.9; }
        else if (pick < 0.46) { h = c.Between(164, 180); s = c.Between(0.38, 0.58); v = c.Between(0.58, 0.84); activity = 0.5; }
        else if (pick < 0.56) { h = c.Between(190, 206); s = c.Between(0.40, 0.62); v = c.Between(0.64, 0.88); activity = 0.6; }
        else if (pick < 0.64) { h = c.Between(234, 250); s = c.Between(0.45, 0.68); v = c.Between(0.40, 0.62); activity = 0.8; }
        else if (pick < 0.72) { h = c.Between(262, 282); s = c.Between(0.24, 0.42); v = c.Between(0.50, 0.72); activity = 0.6; }
        else if (pick < 0.82) { h = c.Between(185, 215); s = c.Between(0.10, 0.22); v = c.Between(0.62, 0.84); activity = 0.3; } // near-grey cyans
        else if (pick < 0.86) { h = c.Between(236, 262); s = c.Between(0.10, 0.22); v = c.Between(0.55, 0.82); activity = 0.4; }
        else if (pick < 0.90) { h = c.Between(152, 166); s = c.Between(0.30, 0.50); v = c.Between(0.62, 0.85); activity = 0.5; }
        else { h = c.Between(215, 232); s = c.Between(0.30, 0.50); v = c.Between(0.28, 0.46); activity = 0.7; }
        var base_ = GeneratedColour.Hsv(h, s, v, 255);
        // Hues below 175 get narrower hue offsets for the polar colour (±6 instead of ±14) and a
        // ring offset of 0 to 8 instead of −6 to 16.
        int poleSpread = h < 175 ? 6 : 14;
        var polar = GeneratedColour.Hsv(h + c.Between(-poleSpread, poleSpread), s * c.Between(0.9, 1.35), v * c.Between(0.7, 0.88), 255);
        // The ring colour's saturation is raised by a quarter but capped at 1.0, and its value is
        // cut to 0.36–0.55 of the base.
        var ring = GeneratedColour.Hsv(h + c.Between(h < 175 ? 0 : -6, h < 175 ? 8 : 16), Math.Min(1.0, s * 1.25), v * c.Between(0.36, 0.55), 255);
        var faint = GeneratedColour.Hsv(h + c.Between(-10, 10), c.Between(0.03, 0.20), c.Between(0.92, 1.0), 255);
        var shadow = GeneratedColour.Hsv(h + c.Between(-10, 14), s * c.Between(0.35, 0.75), Math.Min(1.0, v + c.Between(0.08, 0.20)), 255);
        // Activity scales the second term. Activity 0.9 gives bands up to 0.30 + 0.36 = 0.66,
        // while activity 0.1 gives at most 0.34.
        double bands = c.Between(0.08, 0.30) + activity * c.Between(0.1, 0.4);
        double storms = c.Between(0.04, 0.12) + activity * c.Between(0.1, 0.35);
        var baseShifted = GeneratedColour.Shift(base_, 0, -0.10, 0.08);
        // The palette order is base, polar, ring, faint, shadow. The single top colour is the
        // shifted base rather than base itself.
        return new GasLook(baseShifted, polar, uint.MaxValue, new uint[] { base_, polar, ring, faint, shadow },
            bands, storms, c.Between(0.20, 0.45), 0.0);
    }

    private static GasLook MiniNeptuneLook(Context c) {
        // Colours and strengths come from CloudDeckLook using the context seed and disc, not from
        // Between draws.
        CloudDeckLook deck = CloudDeckLook.MiniNeptune(c.Seed, c.Disc);
        uint top = GeneratedColour.Shift(deck.Tone, 0, -0.08, 0.04);
        uint band = deck.Palette[1];
        uint shadow = uint.MaxValue;
        // Max(b, 0.55 + 0.3b) raises weak banding and leaves strong banding alone. For b = 0.4 it
        // gives 0.67, and for b = 0.9 it keeps 0.9, since 0.55 + 0.27 = 0.82. Storms are raised to
        // at least 0.2, turbulence is capped at 0.5, and clouds are scaled to 0.8.
        return new GasLook(top, band, shadow, deck.Palette,
            Math.Max(deck.Bands, 0.55 + deck.Bands * 0.30), Math.Max(deck.Storms, 0.2),
            Math.Min(deck.Turbulence, 0.5), 0) { Clouds = deck.Clouds * 0.8 };
    }

    internal static AtmosphereDef GiantAtmosphere(
        ulong starSeed, int index, double radius) {
        // A dedicated StableRandom is seeded only from starSeed and index, so the result does not
        // depend on any Context draws. The + 1 keeps index 0 from giving the bare salted product.
        var random = new ProceduralStarSystemGenerator.StableRandom(
            starSeed * GiantAtmosphereSalt + (ulong)index + 1);
        // Density is drawn before scale height, and swapping the two draws would change both
        // values. A draw of 0.5 gives density 0.30.
        double density = GenMath.Lerp(0.15, 0.45, random.NextDouble());
        double scaleHeight =
            radius * GenMath.Lerp(GiantScaleHeightFractionMin, GiantScaleHeightFractionMax,
                random.NextDouble());
        return new AtmosphereDef(
            density, scaleHeight, Atmosphere.KarmanTopAltitude(density, scaleHeight, radius));
    }

    /// <summary>
    /// Daylight-limb tint for a world whose air Rayleigh-scatters: muted saturation, moderate value,
    /// hue borrowed from <paramref name="hueSource"/> when the air is gray.
    /// </summary>
    internal static uint DaySky(uint air, uint hueSource) {
        // A colour with saturation below 0.04 is treated as grey, and its hue is taken from
        // hueSource instead.
        var (h, s, v) = GeneratedColour.ToHsv(air);
        if (s < 0.04) h = GeneratedColour.ToHsv(hueSource).Hue;
        // Strongly saturated airs are pulled halfway back towards 0.55 saturation, and the value
        // is lifted towards 0.72.
        if (s > 0.55) s += (0.55 - s) * 0.5;
        // The value moves 60% of the way to 0.72. For example, an air with s 0.8 and v 0.3 ends
        // with s 0.675 and v 0.552.
        return GeneratedColour.Hsv(h, s, v + (0.72 - v) * 0.6, 255);
    }

    private static uint Lit(Context c, uint colour) {
        // Host temperatures are floored at 2500 K before relighting.
        return Starlight.Relit(colour, Math.Max(c.HostTemperatureK, 2500), 0.35);
    }

    private static uint Veiled(uint colour, uint sky) {
        // The colour is mixed with the sky at a fixed 0.1.
        return GeneratedColour.Mix(colour, sky, 0.1);
    }

    private static (uint Sky, uint DaySky) ClearSky(Context c) {
        // Here the floor is 2400 K. Hue is jittered by ±4 and saturation is scaled by 0.92–1.12.
        var (hue, saturation) = Starlight.RayleighSkyHueSaturation(Math.Max(c.HostTemperatureK, 2400));
        hue += c.Between(-4, 4);
        saturation *= c.Between(0.92, 1.12);
        // The first colour is the translucent sky (alpha 0x66, value 1.0). The day sky is opaque,
        // with a further 1.12 × saturation and value 0.83.
        return (GeneratedColour.Hsv(hue, saturation, 1.0, 0x66), GeneratedColour.Hsv(hue, saturation * 1.12, 0.83, 255));
    }

    private static AtmosphereDef? Air(AirRecipe recipe, Context c, bool always = false) {
        // Authored air wins first, then the moon's air. Only after that does the roll decide.
        if (c.AuthoredAir.HasValue) return c.AuthoredAir.Value;
        if (c.Moon?.Air.HasValue ?? false) return c.Moon.Air.Value;
        var rolls = c.Rolls;
        // When always is false, a roll at or above the chance gives no air. For example, Chance
        // 0.3 with roll 0.5 returns null, and always set to true skips this test.
        if (!always && rolls.Air >= recipe.Chance) return null;
        double density = GenMath.Lerp(recipe.DensityMin, recipe.DensityMax, rolls.AirDensity);
        double scaleHeight = GenMath.Lerp(recipe.ScaleHeightMin, recipe.ScaleHeightMax, rolls.AirScale);
        return new AtmosphereDef(density, scaleHeight, Atmosphere.KarmanTopAltitude(density, scaleHeight, c.Planet.Radius));
    }

    private static TerrainDef Terrain(TerrainRecipe recipe, Context c, int legacyColourDraws) {
        // The Skip on c.Ground comes before the four Between draws below. Object initialisers run
        // in written order, so changing legacyColourDraws or reordering the assignments changes
        // every terrain value drawn after it.
        c.Ground.Skip(legacyColourDraws);
        return new TerrainDef {
            AmplitudeFraction = GenMath.Lerp(recipe.AmplitudeMin, recipe.AmplitudeMax, c.Rolls.Amplitude),
            BaseFrequency = recipe.FrequencyBase + c.Rolls.Frequency,
            Octaves = 8, Persistence = 0.55, Seed = (int)c.Seed,
            Lacunarity = c.Ground.Between(recipe.LacunarityMin, recipe.LacunarityMax),
            RidgeFactor = c.Ground.Between(recipe.RidgeMin, recipe.RidgeMax),
            Sharpness = c.Ground.Between(recipe.SharpnessMin, recipe.SharpnessMax),
            WarpStrength = c.Ground.Between(recipe.WarpMin, recipe.WarpMax)
        };
    }

    /// <summary>
    /// Elevation fraction of the height field <paramref name="terrain"/> below which the share
    /// <paramref name="oceanShare"/> of the surface lies, found through a logistic approximation
    /// of the field's distribution.
    /// </summary>
    internal static double SeaLevelFraction(TerrainDef terrain, double oceanShare) {
        // This is the geometric sum of the octave amplitudes. With persistence 0.55 and 8 octaves
        // it is about 0.9916 / 0.45 ≈ 2.2 × AmplitudeFraction.
        double fbmMax = terrain.AmplitudeFraction * (1 - DeterministicMath.Pow(terrain.Persistence, terrain.Octaves))
            / (1 - terrain.Persistence);
        // The clamp keeps the log-odds finite, since a share of 0 or 1 would make the logarithm
        // infinite.
        double share = Math.Clamp(oceanShare, 0.01, 0.99);
        double rNormal = DeterministicMath.Log(share / (1 - share)) / LogisticToNormal;
        // An ocean share of 0.5 gives log-odds of 0, so the result reduces to fbmMax × 0.55 ×
        // RidgeFactor. Larger shares raise sea level, and smaller ones lower it.
        return fbmMax * (0.55 * terrain.RidgeFactor + rNormal * 0.28);
    }

    /// <summary>
    /// Mercury's surface flux, transplanted onto a world by the square of its equilibrium
    /// temperature relative to Mercury's, capped at the surface flux maximum.
    /// </summary>
    private static double MercuryScaledFlux(double equilibriumK) {
        double ratio = equilibriumK / MercuryTemperatureK;
        // Flux grows with the square of the temperature ratio. A world at twice the reference
        // temperature gets four times MercuryFlux, unless the cap is reached first.
        return Math.Min(SurfaceFluxMaximum, MercuryFlux * ratio * ratio);
    }

    /// <summary>
    /// Only the flux varies between callers, and the falloff power is fixed at 8.
    /// </summary>
    private static BodyThermalEnvironment SurfaceHeat(double flux) => new() { SurfaceFlux = flux, FalloffPower = 8 };

    /// <summary>
    /// Depth, alpha and camera zoom are fixed, so callers choose only the style and base colour.
    /// </summary>
    private static BodySurfaceTexture Ground(string style, uint colour) => new() {
        Style = style, BaseColor = colour, DepthMetres = 15.0, Alpha = 0.84f,
        MinCameraZoom = 0.7
    };

    /// <summary>
    /// The colour's alpha is forced to 255, and transparency comes only from Opacity.
    /// </summary>
    private static BodyHazeLayer HazeLayer(string id, double baseMetres, double topMetres,
            uint colour, double opacity, double grain, double wind) =>
        new() {
            Id = id,
            BaseAltitudeMetres = baseMetres,
            TopAltitudeMetres = topMetres,
            Color = GeneratedColour.WithAlpha(colour, 255),
            Opacity = (float)opacity,
            Grain = (float)grain,
            WindMetresPerSecond = wind
        };

    /// <summary>
    /// This wraps exactly one haze layer built by HazeLayer in an atmosphere-visuals object.
    /// </summary>
    private static BodyAtmosphereVisuals Haze(string id, double baseMetres, double topMetres,
            uint colour, double opacity, double grain, double wind) =>
        new() { HazeLayers = new[] { HazeLayer(id, baseMetres, topMetres, colour, opacity, grain, wind) } };

    /// <summary>
    /// One great-storm layer.
    /// </summary>
    private static BodyCloudLayer StormLayer(Context c, double altitude, double span,
            uint top, uint bottom, double coverage) =>
        new() {
            Id = "storms", Style = "storm", AltitudeMetres = altitude, SpanMetres = span,
            FeatureWidthMetres = c.Between(16000, 18000), FeatureHeightMetres = c.Between(2200, 2600),
            Coverage = (float)coverage, Clustering = 0.74f,
            Color = top, BaseColor = bottom,
            Opacity = (float)c.Between(0.5, 0.66),
            WindMetresPerSecond = c.Between(190, 420),
            Evolution = 0.6f, Turbulence = 0.7f, MinCameraZoom = 0.009
        };

    /// <summary>
    /// The masks with 0x7FFFFFFF after the XOR keep the seed a non-negative int. Every strength
    /// passes through Unit, so values such as the ice-giant storm sums are clamped to 0–1.
    /// </summary>
    private static BodyGeneratedArt Art(Context c, string style, uint[] colours,
            double bands = 0, double storms = 0, double craters = 0, double oceanLevel = 0,
            double iceCaps = 0, double clouds = 0, double cracks = 0, double turbulence = 0.5) =>
        new() {
            Style = style,
            Seed = (int)((c.Seed ^ ArtSeedSalt(c.Archetype)) & 0x7FFFFFFF),
            Colors = colours, Bands = Unit(bands), Storms = Unit(storms), Craters = Unit(craters),
            OceanLevel = Unit(oceanLevel), IceCaps = Unit(iceCaps), Clouds = Unit(clouds),
            Cracks = Unit(cracks), Turbulence = Unit(turbulence)
        };

    /// <summary>
    /// Each listed archetype gets its own salt, so archetypes built from the same seed still get
    /// different art seeds. CarbonWorld reuses CloudCoverSalt, and unlisted archetypes share the
    /// default.
    /// </summary>
    private static ulong ArtSeedSalt(PlanetArchetype archetype) =>
        archetype switch {
            PlanetArchetype.IronWorld => 2270897969802886507UL,
            PlanetArchetype.CarbonWorld => CloudCoverSalt,
            PlanetArchetype.HotRock => 2611923443488327891UL,
            PlanetArchetype.ChthonianCore => 1376283091369227076UL,
            PlanetArchetype.PuffySaturn => 11820040416388919760UL,
            PlanetArchetype.HotJupiter => 589684135938649225UL,
            PlanetArchetype.MiniNeptune => 4983270260364809079UL,
            PlanetArchetype.SuperEarth => 13714699805381954668UL,
            PlanetArchetype.IceGiant => 13883517620612518109UL,
            _ => 0
        };

    /// <summary>
    /// Clamps to the closed range 0–1, so 1.3 becomes 1 and −0.2 becomes 0.
    /// </summary>
    private static double Unit(double value) => Math.Clamp(value, 0, 1);

    private static uint[] CarbonColours(Context c) {
        // The hue b is shared by entries 2 and 5, so the two near-black colours (values 0.05–0.09
        // and 0.02) match in hue. Entries 0 and 3 come from the same violet hue range.
        double b = c.Between(20, 34);
        return new[] {
            GeneratedColour.Hsv(c.Between(250, 285), c.Between(0.14, 0.30), c.Between(0.27, 0.34), 255),
            GeneratedColour.Hsv(c.Between(180, 195), c.Between(0.15, 0.30), c.Between(0.66, 0.84), 255),
            GeneratedColour.Hsv(b, c.Between(0.50, 0.70), c.Between(0.05, 0.09), 255),
            GeneratedColour.Hsv(c.Between(250, 285), 0.22, c.Between(0.30, 0.40), 255),
            GeneratedColour.Hsv(c.Between(170, 190), c.Between(0.20, 0.35), 1.0, 255),
            GeneratedColour.Hsv(b, 0.4, 0.02, 255)
        };
    }
}
