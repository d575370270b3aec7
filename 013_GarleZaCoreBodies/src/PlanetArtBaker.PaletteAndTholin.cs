/*
 * Builds the colour palettes, texture sizes, cache keys and noise fields behind generated planet
 * art. ResolvePalette fills palette slots from authored colours first and then from per-style
 * fallbacks, some of which come from the body's appearance colours. ContentKey hashes every input
 * that changes a baked image, including those appearance colours whenever a palette slot is left
 * to fall back. PrepareTholin draws one seeded set of parameters into a TholinWorld, stores it in
 * the context's Data, and then derives coverage levels from the field functions, which read that
 * same object back.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>
    /// Authored colours fill slots from index 0 up to SlotCount(style); the style's case then fills
    /// only the slots that were not authored. Many fallbacks are blends of an earlier slot, so
    /// authoring just slot 0 also tints the derived slots. For example, in giant-bands an authored
    /// zone colour becomes the base that belt, highlight and shadow are blended from.
    /// </summary>
    private static Rgb[] ResolvePalette(string style, IReadOnlyList<uint> authored, BodyAppearance? appearance)
    {
        int total = SlotCount(style);
        var slots = new Rgb[total];
        // Extra authored colours are dropped: seven colours for a five-slot style use only the
        // first five.
        int given = Math.Min(authored.Count, total);
        for (int i = 0; i < given; i++) slots[i] = Rgb.FromArgb(authored[i]);

        // With no appearance these fixed ARGB defaults apply, so a palette can still be resolved
        // without appearance data.
        Rgb surface = Rgb.FromArgb(appearance?.SurfaceColor ?? 0xFF8A7A6A);
        uint oceanUint = appearance?.OceanColor ?? 0xFF3A6FA8;
        Rgb ocean = Rgb.FromArgb(oceanUint);
        Rgb air = Rgb.FromArgb(appearance?.AtmosphereColor ?? 0x6688CCFF);
        // An absent ground colour falls back to the surface colour rather than to a fixed default.
        Rgb ground = appearance?.GroundColor is uint groundArgb ? Rgb.FromArgb(groundArgb) : surface;

        bool distinctOcean = appearance != null && (oceanUint & 0x00FFFFFFu) != (appearance.SurfaceColor & 0x00FFFFFFu);
        switch (style)
        {
            case "giant-bands":
            {
                // Slot returns the colour it stored, so the lambdas below capture whatever slot 0
                // ended up as, authored or not.
                Rgb zone = Slot(0, () => new Rgb(0xC9, 0xB0, 0x82));
                Rgb belt = Slot(1, () => zone.Lerp(new Rgb(0x6E, 0x5F, 0x49), 0.55f));
                Slot(2, () => zone.Lerp(new Rgb(0xF0, 0xE2, 0xC4), 0.7f));
                Slot(3, () => zone.Lerp(new Rgb(0x52, 0x46, 0x33), 0.35f));
                Slot(4, () => new Rgb(0x8A, 0x7E, 0x66));
                break;
            }
            case "ice-giant":
            {
                Rgb baseColour = Slot(0, () => new Rgb(0x4E, 0x7E, 0x9A));
                Slot(1, () => baseColour.Lerp(new Rgb(0xA9, 0xCD, 0xDA), 0.6f));
                Slot(2, () => baseColour.Lerp(new Rgb(0x70, 0xA8, 0xC2), 0.55f));
                Slot(3, () => baseColour.Lerp(new Rgb(0x07, 0x1A, 0x2C), 0.6f));
                Slot(4, () => new Rgb(0x2A, 0x6E, 0x9F));
                break;
            }
            case "brown-dwarf":
            {
                Rgb zone = Slot(0, () => new Rgb(0xB0, 0x62, 0x2E));
                Slot(1, () => zone.Lerp(new Rgb(0x5A, 0x3C, 0x28), 0.55f));
                Slot(2, () => zone.Lerp(new Rgb(0xD8, 0xC2, 0x9A), 0.7f));
                Slot(3, () => new Rgb(0x22, 0x14, 0x0E));
                break;
            }
            case "terrestrial" or "ocean":
            {
                Rgb deep = Slot(0, () => new Rgb(0x16, 0x33, 0x48));
                // This slot blends from the appearance ocean colour, so the result depends on
                // appearance as well as on the art. ContentKey accounts for this by mixing in the
                // appearance colours.
                Slot(1, () => ocean.Lerp(deep, 0.55f));
                Rgb low = Slot(2, () => new Rgb(0xA9, 0x92, 0x62));
                Rgb high = Slot(3, () => low.Lerp(new Rgb(0x4E, 0x49, 0x3F), 0.6f));
                Slot(4, () => high.Lerp(new Rgb(0x2E, 0x2A, 0x24), 0.55f));
                Slot(5, () => new Rgb(0xF2, 0xF6, 0xF9));
                break;
            }
            case "desert":
            {
                Rgb plains = Slot(0, () => new Rgb(0xB8, 0x8E, 0x56));
                Slot(1, () => new Rgb(0x9A, 0x7A, 0x48));
                Slot(2, () => new Rgb(0x6E, 0x4F, 0x30));
                Slot(3, () => new Rgb(0xD4, 0xAC, 0x74));
                Slot(4, () => new Rgb(0xF6, 0xF2, 0xE8));
                break;
            }
            case "ice":
            {
                Rgb bright = Slot(0, () => new Rgb(0xE8, 0xF0, 0xF6));
                Slot(1, () => new Rgb(0xC2, 0xD6, 0xE4));
                Slot(2, () => ocean.Lerp(new Rgb(0x10, 0x24, 0x38), 0.6f));
                Slot(3, () => bright.Lerp(new Rgb(0xA8, 0xBC, 0xCC), 0.6f));
                break;
            }
            case "lava":
            {
                Rgb crust = Slot(0, () => new Rgb(0x14, 0x0C, 0x0A));
                Slot(1, () => new Rgb(0xC0, 0x44, 0x1C));
                Slot(2, () => new Rgb(0xFF, 0xC0, 0x30));
                Slot(3, () => new Rgb(0xFF, 0xF4, 0xDC));
                break;
            }
            case "hazy":
            {
                Rgb haze = Slot(0, () => new Rgb(0x90, 0x7A, 0x56));
                Slot(1, () => haze.Lerp(new Rgb(0x3A, 0x32, 0x26), 0.5f));
                Slot(2, () => haze.Lerp(new Rgb(0xDC, 0xC6, 0x9A), 0.7f));
                break;
            }
            case "star":
            {
                Rgb photosphere = Slot(0, () => new Rgb(0xF0, 0x90, 0x38));
                Slot(1, () => photosphere.Lerp(new Rgb(0xA8, 0x38, 0x08), 0.5f));
                Slot(2, () => photosphere.Lerp(new Rgb(0xFF, 0xD8, 0x90), 0.7f));
                break;
            }
            case "sulfur":
            {
                Rgb plains = Slot(0, () => new Rgb(0xC4, 0xA0, 0x32));
                Slot(1, () => new Rgb(0x9E, 0x80, 0x28));
                Slot(2, () => new Rgb(0x62, 0x50, 0x1A));
                Slot(3, () => new Rgb(0xE8, 0x52, 0x2E));
                break;
            }
            case "tholin":
            {
                Rgb ice = Slot(0, () => new Rgb(0xB8, 0xC6, 0xCC));
                Rgb uplands = Slot(1, () => new Rgb(0x96, 0x60, 0x2A));
                Slot(2, () => uplands.Lerp(new Rgb(0x56, 0x36, 0x16), 0.5f));
                Slot(3, () => uplands.Lerp(ice, 0.7f));
                break;
            }
            case "eyeball":
            {
                Rgb deep = Slot(0, () => ocean.Lerp(new Rgb(0x08, 0x12, 0x1E), 0.5f));
                Slot(1, () => deep.Lerp(new Rgb(0x2F, 0x80, 0x60), 0.55f));
                Rgb seaIce = Slot(2, () => new Rgb(0xF2, 0xF8, 0xFB));
                Slot(3, () => deep.Lerp(seaIce, 0.6f));
                Slot(4, () => new Rgb(0xF0, 0xF8, 0xFF));
                Slot(5, () => ground.Lerp(new Rgb(0x55, 0x25, 0x20), 0.5f));
                break;
            }
            case "city":
            {
                // The city style's first slot is the appearance ocean colour unchanged.
                Slot(0, () => ocean);
                Rgb dark = Slot(1, () => new Rgb(0x0E, 0x14, 0x1A));
                Slot(2, () => dark.Lerp(new Rgb(0x44, 0x4E, 0x5C), 0.55f));
                Slot(3, () => new Rgb(0xFF, 0xCE, 0x84));
                Slot(4, () => new Rgb(0x4D, 0xCF, 0xE0));
                break;
            }
            case "comet":
                // The styles from here on pass the slot array and the authored count to their own
                // palette routines, together with the four appearance-derived colours.
                PaletteComet(slots, given, surface, ocean, air, ground);
                break;
            case "asteroid":
                PaletteAsteroid(slots, given, surface, ocean, air, ground);
                break;
            case "grooved":
                PaletteGrooved(slots, given, surface, ocean, air, ground);
                break;
            case "cloudy":
                PaletteCloudy(slots, given, surface, ocean, air, ground);
                break;
            case "badlands":
                PaletteBadlands(slots, given, surface, ocean, air, ground);
                break;
            default:
            {
                // Unknown styles get a three-slot palette built from the surface colour blended
                // toward white by 0.14, then darkened by two different amounts.
                Rgb highland = Slot(0, () => surface.Lerp(new Rgb(0xFF, 0xFF, 0xFF), 0.14f));
                Slot(1, () => highland.Lerp(new Rgb(0x2A, 0x23, 0x1C), 0.22f));
                Slot(2, () => highland.Lerp(new Rgb(0x1A, 0x16, 0x12), 0.38f));
                break;
            }
        }

        return slots;

        // An authored colour overrides the default; an unauthored slot falls back, and keeps it.
        Rgb Slot(int i, Func<Rgb> fallback) => i < given ? slots[i] : slots[i] = fallback();
    }

    /// <summary>
    /// True only when generated art exists and its style is one that BodyGeneratedArt recognises.
    /// </summary>
    public static bool HasGeneratedArt(BodyAppearance? appearance) =>
        appearance?.GeneratedArt is { } art && BodyGeneratedArt.IsKnownStyle(art.Style);

    public static BodyPicture GeneratedPicture(BodyAppearance appearance)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        // Pictures.GetValue is given the appearance and a static factory. The factory always uses
        // the generated texture, polar mapping and display cutout. It keeps the authored rotation,
        // glow aspect, flight radius and tint, falling back to 0, 1, 0 and uint.MaxValue
        // (0xFFFFFFFF, opaque white) when no picture is authored.
        return Pictures.GetValue(appearance, static a =>
        {
            BodyPicture? authored = a.Picture;
            return new BodyPicture
            {
                Texture = GeneratedTextureRef,
                Mapping = "polar",
                Cutout = DisplayCutout,
                RotationRad = authored?.RotationRad ?? 0.0,
                MapGlowAspect = authored?.MapGlowAspect ?? 1.0,
                MaxFlightRadiusPixels = authored?.MaxFlightRadiusPixels ?? 0.0,
                Tint = authored?.Tint ?? uint.MaxValue
            };
        });
    }

    /// <summary>
    /// The kind is classified before any radius test, so barycenters and black holes get size 0
    /// whatever their radius. The radius then picks among 64, DefaultSize, LargeSize, 1024 and
    /// HugeSize. Only non-small, non-star bodies can reach HugeSize; star-like bodies stop at 1024.
    /// </summary>
    public static int SizeFor(double onScreenRadiusPx, string kind)
    {
        bool starLike = false;
        bool small = false;
        switch (kind)
        {
            case "asteroid" or "centaur" or "comet":
                small = true;
                break;
            case "barycenter" or "black hole":
                return 0;
            case "star" or "white dwarf" or "neutron star":
                starLike = true;
                break;
        }

        // A NaN radius is treated like a tiny preview rather than falling through to a larger
        // size.
        if (double.IsNaN(onScreenRadiusPx) || onScreenRadiusPx <= PreviewMaxRadiusPixels) return 64;
        if (onScreenRadiusPx <= DefaultMaxRadiusPixels) return DefaultSize;
        if (starLike) return onScreenRadiusPx > LargeMaxRadiusPixels ? 1024 : LargeSize;
        if (!small && onScreenRadiusPx > FullScreenMinRadiusPixels) return HugeSize;
        // Small bodies and others below the full-screen threshold end here: 1024 above
        // HugeMinRadiusPixels, otherwise LargeSize.
        return onScreenRadiusPx > HugeMinRadiusPixels ? 1024 : LargeSize;
    }

    public static ulong ContentKey(BodyGeneratedArt art, BodyAppearance? appearance)
    {
        // Doubles are hashed by their bit pattern, so 0.0 and -0.0 give different keys.
        static ulong Bits(double v) => unchecked((ulong)BitConverter.DoubleToInt64Bits(v));
        static ulong Mix(ulong h, ulong v) => SplitMix(unchecked(h ^ v));

        ArgumentNullException.ThrowIfNull(art);
        // The hash starts from the FNV-1a 64-bit offset basis, and each value is folded in by xor
        // followed by SplitMix, so the order of the Mix calls is part of the key.
        ulong h = 0xCBF29CE484222325ul;
        h = Mix(h, StableStringHash(art.Style));
        h = Mix(h, unchecked((uint)art.Seed));
        // The colour count is mixed before the colours, so lists that differ only in length still
        // get different keys.
        h = Mix(h, (uint)art.Colors.Count);
        for (int i = 0; i < art.Colors.Count; i++) h = Mix(h, art.Colors[i]);
        h = Mix(h, Bits(art.Bands));
        h = Mix(h, Bits(art.Storms));
        h = Mix(h, Bits(art.Craters));
        h = Mix(h, Bits(art.OceanLevel));
        h = Mix(h, Bits(art.IceCaps));
        h = Mix(h, Bits(art.Clouds));
        h = Mix(h, Bits(art.Cracks));
        h = Mix(h, Bits(art.Turbulence));
        h = Mix(h, Bits(art.Volcanoes));
        h = Mix(h, Bits(art.PolarVortex));
        h = Mix(h, Bits(art.PolarCyclones));
        h = Mix(h, Bits(art.PolarJet));
        h = Mix(h, Bits(art.PoleTilt));
        // The face angles only enter the key when HasFace is true. The null-forgiving reads rely
        // on HasFace implying both angles are set.
        if (art.HasFace)
        {
            h = Mix(h, Bits(art.FaceLonDeg!.Value));
            h = Mix(h, Bits(art.FaceLatDeg!.Value));
            h = Mix(h, Bits(art.FaceRollDeg));
        }
        h = Mix(h, Bits(art.StarCellSize));
        // A fixed marker records that weather is left to the shell, so the same art baked with and
        // without shell weather gets different keys.
        if (LeavesWeatherToShell(KindOf(art.Style), appearance))
            h = Mix(h, 0x434C4F5544534845UL);
        // Appearance colours only matter when some slot falls back (fewer authored colours than
        // SlotCount), because only then can ResolvePalette read them.
        if (appearance != null && art.Colors.Count < SlotCount(art.Style))
        {
            h = Mix(h, appearance.SurfaceColor);
            h = Mix(h, appearance.OceanColor);
            h = Mix(h, appearance.AtmosphereColor);
            // A missing ground colour is mixed as 2^32, a value no uint colour can equal, so null
            // and every actual colour hash differently.
            h = Mix(h, appearance.GroundColor ?? unchecked((ulong)uint.MaxValue) + 1);
        }
        return h;
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 code units. Unlike string.GetHashCode on .NET, it gives the
    /// same value in every process, so keys stay stable between runs.
    /// </summary>
    private static uint StableStringHash(string s)
    {
        unchecked
        {
            uint x = 2166136261u;
            foreach (char c in s)
            {
                x ^= c;
                x *= 16777619u;
            }
            return x;
        }
    }

    /// <summary>Mean colour of the mostly opaque pixels (alpha at least 128) of an RGBA buffer, as opaque ARGB.</summary>
    public static uint MeanOpaqueArgb(ReadOnlySpan<byte> rgba)
    {
        long r = 0, g = 0, b = 0, n = 0;
        // Whole 4-byte pixels only: a trailing fragment of one to three bytes is ignored.
        for (int o = 0; o + 3 < rgba.Length; o += 4)
        {
            if (rgba[o + 3] >= 128) { r += rgba[o]; g += rgba[o + 1]; b += rgba[o + 2]; n++; }
        }
        // With no pixel at alpha 128 or above, the result is opaque black.
        if (n == 0) return 0xFF000000u;
        // Channels are integer means. For example, pixels (200,100,0,255) and (100,50,10,200) give
        // 150, 75 and 5, which is 0xFF964B05.
        return 0xFF000000u | ((uint)(r / n) << 16) | ((uint)(g / n) << 8) | (uint)(b / n);
    }

    /// <summary>
    /// Two 2-octave fbm samples at offset sets 0 and 1 displace x and y by Warp times the sample. z
    /// moves by their difference scaled by 0.6, so all three axes are bent without a third noise
    /// call.
    /// </summary>
    private static void TholinWarp(TholinWorld d, float x, float y, float z, out float qx, out float qy, out float qz)
    {
        float w1 = Fbm(x * 1.2f + d.Ox(0), y * 1.2f + d.Oy(0), z * 1.2f + d.Oz(0), 2);
        float w2 = Fbm(x * 1.2f + d.Ox(1), y * 1.2f + d.Oy(1), z * 1.2f + d.Oz(1), 2);
        qx = x + d.Warp * w1;
        qy = y + d.Warp * w2;
        qz = z + d.Warp * (w1 - w2) * 0.6f;
    }

    private static float PlainsField(Context c, float x, float y, float z)
    {
        var d = (TholinWorld)c.Data!;
        TholinWarp(d, x, y, z, out float qx, out float qy, out float qz);
        // The basin term uses the unwarped point projected on the bias direction, which raises the
        // plains field toward one side of the body.
        return PlainsFieldAt(d, qx, qy, qz) + d.BasinAmount * (x * d.BiasX + y * d.BiasY + z * d.BiasZ);
    }

    /// <summary>The plains field at an already-warped point.</summary>
    private static float PlainsFieldAt(TholinWorld d, float qx, float qy, float qz)
    {
        float f = d.PlainsFreq;
        return Fbm(qx * f + d.Ox(2), qy * f + d.Oy(2), qz * f + d.Oz(2), 3);
    }

    private static float TholinField(Context c, float x, float y, float z)
    {
        var d = (TholinWorld)c.Data!;
        TholinWarp(d, x, y, z, out float qx, out float qy, out float qz);
        // Both the raw and the warped point are passed on: the noise is read at the warped point,
        // but the mode bias uses the raw coordinates.
        return TholinFieldAt(d, x, y, z, qx, qy, qz);
    }

    /// <summary>The tholin field at an already-warped point: the fbm plus a bias that depends on the mode.</summary>
    private static float TholinFieldAt(TholinWorld d, float x, float y, float z, float qx, float qy, float qz)
    {
        float f = d.TholinFreq;
        float t = Fbm(qx * f + d.Ox(3), qy * f + d.Oy(3), qz * f + d.Oz(3), 4);
        switch (d.Mode)
        {
            // The belt bias peaks at 0.45 on the equator and turns negative beyond |y| of about
            // 0.455. For example, y = 0.5 adds 0.45 × (1 − 1.1) = −0.045.
            case TholinMode.Belt: t += 0.45f * (1f - MathF.Abs(y) * 2.2f); break;
            // The smoothstep only rises for positive y, so the cap forms at one pole only. At y =
            // 1 the bias is 1.3 plus 0.
            case TholinMode.Polar: t += 1.3f * SmoothStep(0.45f, 0.95f, y) + 0.2f * (1f - MathF.Abs(y)); break;
            case TholinMode.Hemisphere: t += 0.6f * (x * d.BiasX + y * d.BiasY + z * d.BiasZ); break;
            // Blotchy and Streaked add no bias. Since TholinLevel is a quantile of this same
            // field, the constant Uniform shift moves the level by the same amount.
            case TholinMode.Uniform: t += 0.5f; break;
        }
        return t;
    }

    private static float FrostField(Context c, float x, float y, float z)
    {
        var d = (TholinWorld)c.Data!;
        // Frost and cant fields are sampled at the raw point with no warp, using offset sets 4 and
        // 5.
        return Fbm(x * d.FrostFreq + d.Ox(4), y * d.FrostFreq + d.Oy(4), z * d.FrostFreq + d.Oz(4), 3);
    }

    private static float CantField(Context c, float x, float y, float z)
    {
        var d = (TholinWorld)c.Data!;
        return Fbm(x * 1.4f + d.Ox(5), y * 1.4f + d.Oy(5), z * 1.4f + d.Oz(5), 3);
    }

    /// <summary>
    /// The order matters. c.Data must be assigned before any Quantile call, because the field
    /// functions cast c.Data back to TholinWorld. Every value comes from one seeded stream s, so
    /// adding, removing or reordering a Draw changes everything drawn after it for the same seed.
    /// </summary>
    private static void PrepareTholin(Context c)
    {
        PrepareCraters(c);
        var d = new TholinWorld();
        uint s = c.SeedFor(44);
        // Each offset is a draw scaled by 64, so each noise field samples a different region for a
        // given seed.
        for (int i = 0; i < d.Off.Length; i++) d.Off[i] = Draw(ref s) * 64f;
        c.Data = d;

        // --- World identity ---
        float roll = Draw(ref s);
        // One roll picks an archetype, which sets the tholin mode, coverage, contrast, frost and
        // cant shares and the crater and chasm scales. The first and seventh branches spend an
        // extra draw on choosing the mode, which shifts all later draws.
        float plainsScale, craterScale, chasmScale;
        if (roll < 0.22f)
        {
            d.Mode = Draw(ref s) < 0.6f ? TholinMode.Blotchy : TholinMode.Hemisphere;
            plainsScale = 1f;
            d.TholinCover = Draw(ref s, 0.35f, 0.55f);
            d.TholinContrast = Draw(ref s, 0.8f, 1f);
            d.FrostShare = Draw(ref s, 0.15f, 0.35f);
            d.CantShare = 0f;
            craterScale = 0.8f;
            chasmScale = 1f;
        }
        else if (roll < 0.34f)
        {
            d.Mode = TholinMode.Blotchy;
            plainsScale = 0.4f;
            d.TholinCover = Draw(ref s, 0.15f, 0.35f);
            d.TholinContrast = Draw(ref s, 0.4f, 0.6f);
            d.FrostShare = Draw(ref s, 0.05f, 0.15f);
            d.CantShare = Draw(ref s, 0.7f, 1f);
            craterScale = 0.25f;
            chasmScale = 0.6f;
        }
        else if (roll < 0.46f)
        {
            d.Mode = TholinMode.Polar;
            plainsScale = 0.4f;
            d.TholinCover = Draw(ref s, 0.12f, 0.22f);
            d.TholinContrast = Draw(ref s, 0.85f, 1f);
            d.FrostShare = Draw(ref s, 0f, 0.05f);
            d.CantShare = 0f;
            craterScale = 1f;
            chasmScale = 1.3f;
        }
        else if (roll < 0.56f)
        {
            d.Mode = TholinMode.Hemisphere;
            plainsScale = 1.5f;
            d.TholinCover = Draw(ref s, 0.05f, 0.25f);
            d.TholinContrast = Draw(ref s, 0.12f, 0.3f);
            d.FrostShare = Draw(ref s, 0.3f, 0.5f);
            d.CantShare = 0f;
            craterScale = 0.3f;
            chasmScale = 0.3f;
        }
        else if (roll < 0.7f)
        {
            d.Mode = TholinMode.Blotchy;
            plainsScale = 0.55f;
            d.TholinCover = Draw(ref s, 0.4f, 0.65f);
            d.TholinContrast = Draw(ref s, 0.6f, 0.9f);
            d.FrostShare = Draw(ref s, 0.15f, 0.35f);
            d.CantShare = 0f;
            craterScale = 0.5f;
            chasmScale = 0.5f;
        }
        else if (roll < PolarCalmStart)
        {
            d.Mode = TholinMode.Uniform;
            plainsScale = 0.35f;
            d.TholinCover = Draw(ref s, 0.8f, 0.95f);
            d.TholinContrast = Draw(ref s, 0.7f, 1f);
            d.FrostShare = 0f;
            d.CantShare = 0f;
            craterScale = 0.6f;
            chasmScale = 0.4f;
        }
        else if (roll < 0.9f)
        {
            d.Mode = Draw(ref s) < 0.5f ? TholinMode.Hemisphere : TholinMode.Streaked;
            plainsScale = 0.35f;
            d.TholinCover = Draw(ref s, 0.3f, 0.5f);
            d.TholinContrast = Draw(ref s, 0.5f, 0.8f);
            d.FrostShare = Draw(ref s, 0f, 0.1f);
            d.CantShare = 0f;
            craterScale = 1.15f;
            chasmScale = 0.7f;
        }
        else
        {
            d.Mode = TholinMode.Blotchy;
            plainsScale = 0.35f;
            d.TholinCover = Draw(ref s, 0.05f, 0.2f);
            d.TholinContrast = Draw(ref s, 0.4f, 0.7f);
            d.FrostShare = 0f;
            d.CantShare = 0f;
            craterScale = 1.1f;
            chasmScale = 0.3f;
        }

        RandomDirection(ref s, 0.5f, out d.BiasX, out d.BiasY, out d.BiasZ);
        RandomDirection(ref s, 0.5f, out d.StreakX, out d.StreakY, out d.StreakZ);

        d.PlainsScale = plainsScale;
        // A basin tilt between 0.5 and 1.4 is drawn only when the first draw is below 0.55.
        // Otherwise the second draw is skipped, which also changes the stream position for every
        // later parameter.
        d.BasinAmount = Draw(ref s) < 0.55f ? Draw(ref s, 0.5f, 1.4f) : 0f;

        // --- Per-world signatures ---
        d.PlainsFreq = Draw(ref s, 0.8f, 1.9f);
        d.CellFreq = Draw(ref s, 6, 15);
        d.CellTone = Draw(ref s, 0.01f, 0.04f);
        // Frequency grows with turbulence and is scaled by 1.2 for Uniform worlds. For example, a
        // draw of 1.0 with turbulence 0.5 gives 2.2, or 2.64 if Uniform.
        d.TholinFreq = (Draw(ref s, 0.9f, 1.4f) + 2.4f * c.Turbulence)
                       * (d.Mode == TholinMode.Uniform ? 1.2f : 1f);
        d.TholinSoft = Draw(ref s, 0.12f, 0.24f);
        d.FrostFreq = Draw(ref s, 1.8f, 3.4f);
        d.CantFreq = Draw(ref s, 12f, 22f);
        d.CraterScale = craterScale * Draw(ref s, 0.8f, 1.2f);
        d.ChasmScale = chasmScale;
        d.ChasmFreq = Draw(ref s, 1.6f, 3f);
        d.MottleAmp = Draw(ref s, 0.08f, 0.2f);
        d.MottleFreq = Draw(ref s, 2.4f, 4.2f);
        d.Warp = Draw(ref s, 0.08f, 0.28f);
        d.StreakAmt = Draw(ref s, 0f, 0.5f);
        d.UnitFreq = Draw(ref s, 1.1f, 2.1f);
        d.UnitContrast = Draw(ref s, 0.4f, 0.65f);
        d.UnitEdge = Draw(ref s, 0.14f, 0.32f);
        d.UnitShift = Draw(ref s, 0.15f, 0.35f);

        d.CellSeed = c.SeedFor(7);

        // Ocean levels below 0.06 give no plains. Otherwise the share is clamped to 0.01–0.8. For
        // example, OceanLevel 0.5 with PlainsScale 1 gives 0.04 + 0.21 = 0.25, so the level is the
        // 0.75 quantile.
        float plainsShare = c.OceanLevel < 0.06f
            ? 0f
            : System.Math.Clamp((0.04f + 0.42f * c.OceanLevel) * d.PlainsScale, 0.01f, 0.8f);
        // With no share, the level is set to 9 instead of sampling a quantile.
        d.PlainsLevel = plainsShare <= 0f ? 9f : Quantile(c, PlainsField, 1f - plainsShare);

        // Each level is the quantile of its field at one minus the wanted share, so the share of
        // samples above the level roughly matches the cover drawn above.
        d.TholinLevel = Quantile(c, TholinField, 1f - Saturate(d.TholinCover));
        d.FrostLevel = Quantile(c, FrostField, 1f - Saturate(d.FrostShare));
        // A cant level is only computed when its share exceeds 0.01, and then at 0.9 of that
        // share. Otherwise the level is set to 9.
        d.CantLevel = d.CantShare > 0.01f
            ? Quantile(c, CantField, 1f - Saturate(d.CantShare * 0.9f))
            : 9f;
    }
}
