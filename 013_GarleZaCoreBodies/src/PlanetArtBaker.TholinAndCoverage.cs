/*
 * Builds the colour of tholin-style worlds and a single representative colour for any body's
 * generated art, along with the shared helpers the bakers use for land thresholds, polar caps,
 * continents, cloud storms and maria. Tholin reads a prepared TholinWorld from the context and
 * layers haze, lozenge network, tholin pools, frost, fissures, plains, craters, relief and polar
 * frost onto one colour, in that order. RepresentativeColor pairs ResolvePalette's slots with
 * CoverageWeights. Prepare methods must run before the field functions that read what they store
 * on the context: PrepareMaria sets Data and MariaLevel, and PrepareCyclones fills StormList.
 */
using System;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Buffers;
using System.Linq;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    // --------------------------------------------------------------------
    // The tholin kinds: orange haze mottled into darker streaks, split by a loose lozenge
    // network, with darker tholin pooling along its field, plains, frost and polar ice.
    // --------------------------------------------------------------------

    private static Rgb Tholin(Context c, float x, float y, float z)
    {
        // The cast requires Data to hold a TholinWorld built for this body before any pixel is
        // shaded.
        TholinWorld d = (TholinWorld)c.Data!;
        Rgb[] p = c.Palette;
        float pixel = c.Pixel;

        TholinWarp(d, x, y, z, out float px, out float py, out float pz);

        // Mottle is sampled on the warped coordinates and feeds several later layers: tholin
        // field, riv tone, frost, plains edge and cell floors.
        float Mottle = Fbm(px * d.MottleFreq + d.Ox(6), py * d.MottleFreq + d.Oy(6), pz * d.MottleFreq + d.Oz(6), c.OctavesFor(d.MottleFreq, 5), 0.5f);
        float pat = Fbm(x * 1.5f + d.Ox(7), y * 1.5f + d.Oy(7), z * 1.5f + d.Oz(7), 2, 0.5f);
        // The base tone is palette slot 1, brightened or darkened by the broad pattern and the
        // mottle.
        Rgb c1 = p[1] * (1f + 0.2f * pat + d.MottleAmp * Mottle);
        // The lozenge network: the lighter face shifts toward the bright tone, the darker
        // face loses contrast.
        float unit = Fbm(px * d.UnitFreq + d.Ox(18), py * d.UnitFreq + d.Oy(18), pz * d.UnitFreq + d.Oz(18), c.OctavesFor(d.UnitFreq, 5), 0.5f);
        // a and b take mirrored edges on either side of zero, so the lighter and darker faces of
        // the network are read separately and their spread grows with UnitEdge.
        float a = SmoothStep(0f, 0.1f + d.UnitEdge, unit);
        float b = SmoothStep(0f, -0.1f - d.UnitEdge, unit);
        c1 = Rgb.Mix(c1, p[3] * 0.95f, a * d.UnitShift);
        c1 *= 1f + d.UnitContrast * (a - b);
        // The rich darker tholin pools along its own field.
        float Field = TholinFieldAt(d, x, y, z, px, py, pz)
            + 0.06f * Mottle + 0.14f * Fbm(x * 4.5f + d.Oz(6), y * 4.5f + d.Ox(6), z * 4.5f + d.Oy(6), 3, 0.5f)
            + 0.05f * Fbm(x * 15f + d.Oz(3), y * 15f + d.Ox(3), z * 15f + d.Oy(3), c.OctavesFor(15f, 4), 0.5f);
        // The blend band is 2.8 times TholinSoft wide, centred on TholinLevel.
        float h = SmoothStep(d.TholinLevel - d.TholinSoft * 1.4f, d.TholinLevel + d.TholinSoft * 1.4f, Field);
        // The pooled tholin tone moves from 1.2 to 0.7 times slot 2 as the mottle rises, then is
        // clamped.
        Rgb riv = Rgb.Mix(p[2] * 1.2f, p[2] * 0.7f, SmoothStep(-0.4f, 0.5f, Mottle)).Clamped();
        // At full h times TholinContrast the result is 92 percent the riv-toned colour, so some of
        // the haze tone always shows through.
        Rgb c3 = Rgb.Mix(c1, Rgb.Mix(c1, riv * (0.92f + TitanShallowLift * pat), 0.92f), h * d.TholinContrast);
        // Shallow frost, brighter over the hills.
        if (d.FrostShare > 0.01f)
        {
            // craggy and hills both gate the frost amount and brighten it, so frost gathers on
            // rough, high ground.
            float craggy = TNoise(x * 7f + d.Ox(11), y * 7f + d.Oy(11), z * 7f + d.Oz(11));
            float hills = Fbm(
                x * BadlandsHillFrequency + d.Ox(11) + 9f,
                y * BadlandsHillFrequency + d.Oy(11) + 9f,
                z * BadlandsHillFrequency + d.Oz(11) + 9f,
                3, 0.5f);
            float fr = SmoothStep(
                d.FrostLevel - 0.4f, d.FrostLevel + 0.45f,
                FrostField(c, x, y, z) + 0.05f * Mottle + 0.03f * craggy + 0.1f * hills);
            c3 = Rgb.Mix(c3, p[3] * (0.9f + 0.14f * Mottle + TitanCoastDetail * hills),
                fr * (0.3f + 0.1f * (craggy + 1f)) * (0.85f + 0.3f * Saturate(hills + 0.5f)) * 0.8f);
        }

        // ---- Drowned lowlands: where the cant field rises past its level. ----
        float drowned = 0f;
        // A CantLevel of 8 or more leaves drowned at zero and turns off the lowland cells further
        // down.
        if (d.CantLevel < 8f) drowned = SmoothStep(d.CantLevel - 0.1f, d.CantLevel + 0.12f, CantField(c, x, y, z));

        // ---- Fissures: dark cracks with a shaded side. ----
        if (c.Cracks > 0.01f)
        {
            int cl = c.OctavesFor(d.ChasmFreq, 4);
            float cf = d.ChasmFreq;
            // Ridged peaks near 1 along the cracks; mt sets how close to 1 counts as a crack. With
            // Cracks 1 and ChasmScale 1, mt is 0.125, so shading ramps from cs 0.875 to 0.9625.
            float cs = Ridged(px * cf + d.Ox(8), py * cf + d.Oy(8), pz * cf + d.Oz(8), cl);
            float mt = (0.035f + 0.09f * c.Cracks) * d.ChasmScale;
            float shade = SmoothStep(1f - mt, 1f - mt * 0.3f, cs) * (0.4f + 0.6f * c.Cracks);
            c3 = Rgb.Mix(c3, riv * 0.55f, shade * 0.7f);
            // Only near a crack is a second Ridged sample worth paying for; with mt 0.125 this
            // branch runs when cs exceeds 0.725.
            if (cs > 1f - mt * 2.2f)
            {
                float eps = MathF.Max(pixel * 1.5f, 0.01f);
                // The second sample is offset by eps along the direction (-0.6, 0.8) in x and y.
                // Its difference from cs gives one lit and one shaded wall, up to 22 percent
                // either way.
                float gx = Ridged(px * cf + d.Ox(8) + (-0.6f) * eps * cf, py * cf + d.Oy(8) + 0.8f * eps * cf, pz * cf + d.Oz(8), cl);
                float side = Math.Clamp((cs - gx) * 3f, -1f, 1f);
                c3 *= 1f + side * 0.22f * Saturate(shade * 1.5f + 0.2f);
            }
        }

        // ---- Plains: a biased field with a tinted shore just below their level. ----
        float plainsField = PlainsFieldAt(d, px, py, pz) + d.BasinAmount * (x * d.BiasX + y * d.BiasY + z * d.BiasZ);
        float plainsGrain = 0.06f * Fbm(x * 16f + d.Oz(3), y * 16f + d.Ox(3), z * 16f + d.Oy(3), c.OctavesFor(16f, 4), 0.5f);
        // Widening the edges by three pixel sizes keeps the plains border soft at any resolution.
        float plains = SmoothStep(d.PlainsLevel - 0.01f - pixel * 3f, d.PlainsLevel + 0.1f + pixel * 3f, plainsField + 0.03f * Mottle + plainsGrain);
        // shore covers a band 0.22 below PlainsLevel and is zeroed where the plains themselves
        // take over.
        float shore = SmoothStep(d.PlainsLevel - 0.22f, d.PlainsLevel, plainsField) * (1f - plains);
        c3 = Rgb.Mix(c3, c3 * new Rgb(0.95f, 0.9f, 0.89f), shore * 0.3f);

        // Craters over the dry ground, weighted by a broad layout field.
        float Layout = 0.45f + 0.75f * SmoothStep(-0.5f, 0.5f, Fbm(x * 2.6f + (d.Ox(5) + 31f), y * 2.6f + (d.Oy(5) + 31f), z * 2.6f + (d.Oz(5) + 31f), 2, 0.5f));
        // Plains suppress craters entirely; drowned lowlands keep a quarter of them.
        float dry = (1f - plains) * (1f - 0.75f * drowned);
        float impactAmt = c.Craters * 0.9f * d.CraterScale * dry;
        float preRim;
        // CraterShading gives a multiplicative shade and, through preRim, a rim amount that is
        // painted in a lightened slot 3.
        float impactShade = CraterShading(c, x, y, z, impactAmt, out preRim, false);
        c3 *= 1f + impactShade * Layout;
        c3 = Rgb.Mix(c3, p[3].Lighter(0.25f), Saturate(preRim) * 0.6f * Layout);

        // Shallow cell bowls and rims across the drowned lowlands.
        if (drowned > 0.01f && plains < 0.99f)
        {
            float cantFreq = d.CantFreq;
            float near = WorleyCell(px * cantFreq + d.Ox(9), py * cantFreq + d.Oy(9), pz * cantFreq + d.Oz(9), d.CellSeed + 11u, out float far, out uint cell);
            // 1/(cantFreq*pixel) is about how many pixels one cell spans; the cells fade in
            // between 3 and 8 pixels per cell. For example, frequency 10 with pixel 0.01 gives 10,
            // so fade saturates at 1.
            float fade = Saturate((1f / (cantFreq * pixel) - 3f) / 5f);
            float rim = SmoothStep(0.25f, 0f, far - near);
            float bowl = SmoothStep(0.5f, 0.1f, near);
            // Each cell gets its own brightness offset of up to ±0.03, drawn from its id.
            float jitter = (Unit(cell) - 0.5f) * 0.06f;
            c3 *= 1f + drowned * fade * ((rim - 0.5f * bowl) * 0.06f + jitter) * (1f - plains);
        }

        // The plains' own cells: dark floors with pitted edges, lifted toward the base tone.
        if (plains > 0.001f)
        {
            float cauldron = d.CellFreq;
            float f1;
            uint fi;
            float f2 = WorleyCell(px * cauldron + d.Ox(10), py * cauldron + d.Oy(10), pz * cauldron + d.Oz(10), d.CellSeed, out f1, out fi);
            // Pits fade in between 4 and 10 pixels per cell, so small cells do not alias into
            // noise.
            float pit = Saturate((1f / (cauldron * pixel) - 4f) / 6f);
            float rockGate = SmoothStep(-0.3f, 0.4f, TNoise(x * 2.5f + d.Ox(14), y * 2.5f + d.Oy(14), z * 2.5f + d.Oz(14)));
            float hole = SmoothStep(0.12f, 0f, f1 - f2) * pit * rockGate;
            float tone = (Unit(fi) - 0.5f) * d.CellTone * 2f * pit;
            // Cell floors lean from slot 0 toward slot 3 by up to 15 percent, chosen per cell from
            // the next hash of its id.
            Rgb dark = Rgb.Mix(p[0], p[3], 0.15f * Unit(Next(fi)))
                * (1f - 0.02f * hole + tone + 0.03f * Mottle);
            float grade = Fbm(px * 2.2f + d.Ox(12), py * 2.2f + d.Oy(12), pz * 2.2f + d.Oz(12), 3, 0.5f);
            dark *= 0.94f + 0.09f * grade;
            // Floors are lifted toward 1.1 times the base tone by up to a quarter where plains is
            // partial, so plains edges blend into the surroundings.
            c3 = Rgb.Mix(c3, Rgb.Mix(dark, c1 * 1.1f, 0.25f * (1f - plains)), plains);
        }

        if (d.StreakAmt > 0.05f)
        {
            // sh is the projection onto the streak direction. Subtracting it pulls the sample
            // across that direction, so the noise changes slowly along it and draws streaks; the
            // sh*0.7 term on z keeps some variation along each streak.
            float sh = x * d.StreakX + y * d.StreakY + z * d.StreakZ;
            float st = Fbm((x - sh * d.StreakX) * 6f + d.Ox(13), (y - sh * d.StreakY) * 6f + d.Oy(13), (z - sh * d.StreakZ) * 6f + sh * 0.7f + d.Oz(13), c.OctavesFor(6f, 4), 0.5f);
            c3 = Rgb.Mix(c3, riv * 0.8f, SmoothStep(0.15f, 0.55f, st) * d.StreakAmt * 0.35f * (1f - plains));
        }

        // ---- Relief: broad hills plus finer swells, eased over the plains. ----
        float portion = 1f - 0.75f * plains;
        // The slope step never drops below 0.01, even when pixels are very small.
        float eps2 = MathF.Max(pixel * 1.6f, 0.01f);
        // portion is 1 on dry ground and 0.25 on full plains, so relief is eased there but not
        // removed.
        c3 *= 1f + 0.55f * portion * Relief(x, y, z, BadlandsHillFrequency, d.Ox(16), d.Oy(16), d.Oz(16), c.OctavesFor(BadlandsHillFrequency, 6), eps2);
        c3 *= 1f + 0.3f * portion * Relief(x, y, z, 22f, d.Ox(17), d.Oy(17), d.Oz(17), c.OctavesFor(22f, 3), eps2 * 0.6f);

        // ---- The polar frost ----
        float capSmear = SoftCap(c, x, y, z, c.IceCaps * 0.5f, d.Ox(15), d.Oy(15), d.Oz(15));
        // SoftCap is given half the IceCaps value, and the block runs only where it reports some
        // cover.
        if (capSmear > 0f)
        {
            float gfrost = Fbm(x * 14f + d.Ox(19), y * 14f + d.Oy(19), z * 14f + d.Oz(19), c.OctavesFor(14f, 4), 0.5f);
            // The fine frost noise roughens the cap edge before it is mapped to the 0.05 to 0.7
            // blend band.
            float edge = SmoothStep(0.05f, 0.7f, capSmear + 0.3f * gfrost);
            c3 *= 1f + 0.12f * edge * Relief(x, y, z, 30f, d.Ox(19) + 3f, d.Oy(19), d.Oz(19), c.OctavesFor(30f, 3), MathF.Max(pixel * 1.6f, 0.01f) * 0.6f);
            c3 = Rgb.Mix(c3, p[3] * (0.9f + 0.18f * gfrost), edge * 0.85f);
        }

        // Fine grain over everything.
        c3 *= 1f
            + 0.1f * Fbm(px * 11f + (d.Ox(5) + 31f), py * 11f + (d.Oy(5) + 31f), pz * 11f + (d.Oz(5) + 31f), c.OctavesFor(11f, 3), 0.5f)
            + 0.12f * Fbm(px * 8f + d.Oz(4), py * 8f + d.Ox(4), pz * 8f + d.Oy(4), c.OctavesFor(8f, 4), 0.5f)
            + FineGrain(c, x, y, z, TitanCoastDetail * (0.35f + 0.65f * SmoothStep(-0.4f, 0.5f, Noise(x * 3.7f + d.Ox(19), y * 3.7f + d.Oy(19), z * 3.7f + d.Oz(19)))), d.Ox(4), d.Oy(4), d.Oz(4));

        // Multi-scale micro-variation, eased over the plains.
        c3 *= 1f + MicroDetail(c, x, y, z, d.Ox(4) + 23f, d.Oy(4) + 9f, d.Oz(4) + 13f, 0.2f * portion, 0.1f, 0.25f, 1f)
            + MicroDetail(c, x, y, z, d.Ox(5) + 3f, d.Oy(5) + 31f, d.Oz(5) + 7f, 0.3f * portion, 0.03f, 0.8f, 1f);
        // Floor the darkest shades.
        c3 = new Rgb(
            MathF.Max(c3.R, 0.05f),
            MathF.Max(c3.G, 0.045f),
            MathF.Max(c3.B, 0.045f));

        // The floored colour passes through SoftWhite, is scaled by Limb on z, and is clamped
        // last.
        return (SoftWhite(c3) * Limb(c, z, 0.15f)).Clamped();
    }

    // --------------------------------------------------------------------
    // Representative colour: the style's palette blended by its coverage weights,
    // softened by the cloud cover.
    // --------------------------------------------------------------------

    /// <summary>
    /// The coverage-weighted colour of a body's generated art, softened by its cloud cover.
    /// </summary>
    public static uint RepresentativeColor(BodyGeneratedArt art, BodyAppearance? appearance)
    {
        // A null art throws; a null appearance is allowed and only skips the cloud tint.
        ArgumentNullException.ThrowIfNull(art);

        Rgb[] palette = ResolvePalette(art.Style, art.Colors, appearance);
        // One weight per palette slot; CoverageWeights zero-fills any slot a style does not name.
        Span<float> weight = stackalloc float[palette.Length];
        CoverageWeights(art, weight);

        float sr = 0f, sg = 0f, sb = 0f, sw = 0f;
        for (int i = 0; i < palette.Length; i++)
        {
            float w = weight[i];
            if (w <= 0f) continue;
            // Slots are clamped before weighting, so out-of-range palette entries cannot push the
            // average outside 0 to 1.
            Rgb c = palette[i].Clamped();
            sr += c.R * w;
            sg += c.G * w;
            sb += c.B * w;
            sw += w;
        }
        // The weights need not sum to 1 because the sum divides them out. If every weight is zero
        // or less, palette slot 0 is used.
        Rgb blend = sw > 0f ? new Rgb(sr / sw, sg / sw, sb / sw) : palette[0].Clamped();

        BodyCloudCover? cover = appearance?.CloudCover;
        // Only generated cover tints the colour. Density is used twice: it moves the cloud
        // tone from base to top and it scales the mix. For example, coverage 0.5 with opacity 1
        // gives a half-way cloud tone mixed in at 0.3.
        if (cover is not null && cover.Source == CloudCoverSource.Generated)
        {
            float density = (float)Math.Clamp(cover.Coverage, 0, 1);
            Rgb top = Rgb.Mix(Rgb.FromArgb(cover.BaseColor), Rgb.FromArgb(cover.TopColor), density);
            blend = Rgb.Mix(blend, top, density * (float)Math.Clamp(cover.Opacity, 0, 1) * 0.6f);
        }
        blend = blend.Clamped();
        // Packs opaque ARGB from rounded channels. For example, a blend of (1, 0.2, 0) becomes
        // 0xFFFF3300.
        return 0xFF000000u
            | ((uint)MathF.Round(blend.R * 255f) << 16)
            | ((uint)MathF.Round(blend.G * 255f) << 8)
            | (uint)MathF.Round(blend.B * 255f);
    }

    // Ordered to match ResolvePalette's slot convention per style.
    private static void CoverageWeights(BodyGeneratedArt art, Span<float> w)
    {
        // Art fields are clamped to 0..1 before they scale any weight.
        float oceanLevel = (float)Math.Clamp(art.OceanLevel, 0, 1);
        float clouds = (float)Math.Clamp(art.Clouds, 0, 1);
        float iceCaps = (float)Math.Clamp(art.IceCaps, 0, 1);

        switch (art.Style)
        {
            case "giant-bands":
                Set(w, 0.50f, 0.38f, 0.02f, 0.02f, TitanCoastDetail);
                break;

            case "ice-giant":
                Set(w, 0.68f, TerraRidgeShare, 0.04f, 0.04f, 0.06f);
                break;

            case "brown-dwarf":
                Set(w, 0.50f, 0.45f, 0.03f, 0.02f);
                break;

            case "terrestrial":
            case "ocean":
            {
                // DrownsEveryContinent forces land to 1. Otherwise, at oceanLevel 0.5 a
                // terrestrial body gets land 0.5, giving 0.375 on slot 0 and 0.25 on slot 2.
                float land = DrownsEveryContinent(art)
                    ? 1f
                    : art.Style == "ocean"
                        ? 0.6f + TitanSeaDepth * oceanLevel
                        : 0.2f + 0.6f * oceanLevel;
                float sea = 1f - land;
                // The first two slots scale with land, the next three with sea, and the sixth
                // comes from clouds and ice caps.
                Set(w,
                    land * 0.75f, land * TitanHemisphereContrast,
                    sea * 0.5f, sea * TitanSeaDepth, sea * 0.15f,
                    TitanCoastDetail + TitanSeaDepth * clouds + 0.1f * iceCaps);
                break;
            }

            case "desert":
                Set(w, 0.45f, LavaLimb, 0.12f, 0.12f, 0.03f + TitanCoastDetail * iceCaps);
                break;

            case "ice":
                Set(w, 0.6f, TitanHemisphereContrast, 0.1f, 0.05f);
                break;

            case "lava":
                Set(w, 0.7f * (1f - 0.6f * oceanLevel), 0.15f, TitanCoastDetail + 0.5f * oceanLevel,
                    0.04f + 0.15f * oceanLevel);
                break;

            case "cratered":
                Set(w, 0.8f - 0.55f * oceanLevel, 0.1f + 0.55f * oceanLevel, 0.1f);
                break;

            case "hazy":
                Set(w, 0.6f, 0.3f, 0.1f);
                break;

            case "star":
                Set(w, 0.7f, 0.2f, 0.1f);
                break;

            case "sulfur":
                Set(w, 0.55f, 0.15f, 0.2f, 0.1f);
                break;

            case "tholin":
                Set(w, 0.2f + 0.4f * oceanLevel, TitanSeaDepth - 0.15f * oceanLevel, 0.3f - 0.15f * oceanLevel, 0.05f + 0.1f * iceCaps);
                break;

            case "eyeball":
                Set(w, 0.12f + 0.15f * oceanLevel, 0.05f, TerraRidgeShare, 0.5f - 0.15f * oceanLevel, 0.05f + 0.1f * clouds, 0.05f);
                break;

            case "city":
                Set(w, 0.05f + 0.3f * oceanLevel, TitanSeaDepth, TitanSeaDepth, 0.1f, 0.05f + 0.1f * clouds);
                break;

            case "comet":
                Set(w, 0.7f, 0.2f, TitanCoastDetail, 0.02f);
                break;

            case "asteroid":
                Set(w, 0.6f, TitanHemisphereContrast, 0.1f, 0.05f);
                break;

            case "grooved":
                Set(w, 0.7f - 0.5f * oceanLevel, 0.15f + 0.5f * oceanLevel, 0.05f, 0.05f + 0.05f * iceCaps, 0.05f);
                break;

            case "cloudy":
                Set(w, 0.5f, 0.3f, TitanCoastDetail, 0.04f, 0.05f, 0.03f);
                break;

            case "badlands":
                Set(w,
                    TitanSeaDepth, 0.2f, 0.2f, 0.15f,
                    0.04f + 0.04f * iceCaps, 0.06f);
                break;

            default:
                // Unknown styles weight only slot 0, so the palette needs at least one entry.
                w[0] = 1f;
                break;
        }
    }

    /// <summary>
    /// values longer than the span are ignored; shorter ones leave the remaining slots at zero.
    /// </summary>
    private static void Set(Span<float> w, params float[] values)
    {
        for (int i = 0; i < w.Length; i++) w[i] = i < values.Length ? values[i] : 0f;
    }

    // --------------------------------------------------------------------
    // Land/sea thresholding: a quantile of a spherical-Fibonacci sampling of a field, so the
    // share is set directly regardless of how the field is distributed.
    // --------------------------------------------------------------------

    private static float Quantile(Context c, Func<Context, float, float, float, float> field, float share)
    {
        // 384 samples trade precision for a fixed stack cost; a share lands on one of 384 sorted
        // values.
        const int n = 384;
        Span<float> vals = stackalloc float[n];
        // The golden angle spaces successive samples in longitude while y steps evenly from near 1
        // to near -1, which spreads the points almost uniformly over the sphere.
        float golden = MathF.PI * (3f - MathF.Sqrt(5f));
        for (int i = 0; i < n; i++)
        {
            float yy = 1f - ((i + 0.5f) / n) * 2f;
            float rr = MathF.Sqrt(MathF.Max(0f, 1f - yy * yy));
            float th = golden * i;
            vals[i] = field(c, MathF.Cos(th) * rr, yy, MathF.Sin(th) * rr);
        }
        vals.Sort();
        // The share is clamped to 0..1 by Saturate and rounded to an index. For example, 0.7 gives
        // round(268.1) = 268, a value with about 70 percent of samples at or below it.
        int idx = (int)MathF.Round(Saturate(share) * (n - 1));
        return vals[idx];
    }

    // --------------------------------------------------------------------
    // Polar caps: an ice sheet with a noise-wobbled edge.
    // --------------------------------------------------------------------

    private static float CapCover(Context c, float x, float y, float z, float reach, float extra = 0f)
    {
        // A tiny reach means no cap at all, and the noise below is skipped.
        if (reach <= 0.005f) return 0f;
        float boundary = 1f - reach;
        float swing = CapEdgeReachSwing * reach + 0.09f;
        // Since wave is clamped to ±1, edge can never exceed abs(y) + swing + extra. Points too
        // far from the pole for that to reach the smooth band get 0 without sampling noise.
        if (MathF.Abs(y) < boundary - swing - CapEdgeSoftness - MathF.Abs(extra)) return 0f;
        float e1 = Fbm(x * 0.9f + c.Ox(11) + 37.1f, y * 0.9f + c.Oy(11) - 21.7f, z * 0.9f + c.Oz(11) + 13.3f, 3, 0.5f);
        float e2 = Fbm(x * 2.2f + c.Ox(11), y * 2.2f + c.Oy(11), z * 2.2f + c.Oz(11), c.OctavesFor(2.2f, 5), 0.5f);
        float wave = Math.Clamp(0.6f * e1 + 0.4f * e2, -1f, 1f);
        // Two noise scales wobble the edge by up to swing, and extra shifts it for callers that
        // pass one.
        float edge = MathF.Abs(y) + swing * wave + extra;
        return SmoothStep(boundary - CapEdgeSoftness, boundary + CapEdgeSoftness, edge);
    }

    // --------------------------------------------------------------------
    // Continents / land masks: a domain-warped continent field.
    // --------------------------------------------------------------------

    private static float ContinentField(Context c, float x, float y, float z)
    {
        // Callers that need only the value discard the lattice coordinates.
        return Continent(c, x, y, z, out _, out _, out _);
    }

    /// <summary>
    /// The warped continent field; its lattice coordinates are returned alongside the value.
    /// </summary>
    private static float Continent(Context c, float x, float y, float z, out float qx, out float qy, out float qz)
    {
        // Warp strength grows with turbulence, and both warp noises use only two octaves.
        float warp = TerraRidgeShare + BadlandsReliefLimit * c.Turbulence;
        float wx = Fbm(x * 1.1f + c.Ox(0), y * 1.1f + c.Oy(0), z * 1.1f + c.Oz(0), 2, 0.5f);
        float wy = Fbm(x * 1.1f + c.Ox(1), y * 1.1f + c.Oy(1), z * 1.1f + c.Oz(1), 2, 0.5f);
        float freq = ContinentFrequency(c);
        qx = (x + warp * wx) * freq + c.Ox(3);
        qy = (y + warp * wy) * freq + c.Oy(3);
        // z is warped by the difference of the two warp noises, so all three axes move without a
        // third noise call.
        qz = (z + warp * (wx - wy) * 0.7f) * freq + c.Oz(3);
        return Fbm(qx, qy, qz, c.OctavesFor(freq, 8), 0.5f);
    }

    /// <summary>
    /// The continent lattice's frequency: ocean worlds use a finer lattice than the rest.
    /// </summary>
    private static float ContinentFrequency(Context c)
    {
        // A higher frequency gives more, smaller landmasses.
        return c.Style == StyleKind.Ocean ? 2.3f : 1.5f;
    }

    // --------------------------------------------------------------------
    // Cloud storms: circular vortices placed on the sphere, swirling in opposite directions
    // on each hemisphere.
    // --------------------------------------------------------------------

    private static void PrepareCyclones(Context c)
    {
        // Turbulence carries storm count, up to 2; cloud-less bodies bake none.
        int count = c.Clouds < 0.2f ? 0 : (int)MathF.Round(Math.Clamp(c.Turbulence * 2.4f - 0.9f, 0f, 2f));
        // StormList and StormCount are replaced on every call; CloudCover reads both.
        c.StormList = new Storm[count];
        c.StormCount = count;
        uint rng = c.SeedFor(13);
        for (int i = 0; i < count; i++)
        {
            rng = Next(rng);
            // Latitude magnitude is 0.35 to 0.8 radians; a second hash decides the hemisphere.
            float lat = (0.35f + Unit(rng) * 0.45f) * (Unit(Next(rng)) < 0.5f ? -1f : 1f);
            rng = Next(Next(rng));
            float lon = (Unit(rng) * 2f - 1f) * LonSpan(c, 1.1f);
            rng = Next(rng);
            // Radius is 0.12 to 0.22, and the storm is kept circular with A equal to B.
            float r = 0.12f + Unit(rng) * 0.1f;
            float cl = MathF.Cos(lat);
            // Colour holds the storm centre as a unit vector on the sphere, not a colour;
            // CloudCover reads it back as the rotation axis. Swirl's sign flips between
            // hemispheres.
            c.StormList[i] = new Storm { Lon = lon, Lat = lat, CosLat = cl, A = r, B = r, Swirl = lat >= 0 ? 2.4f : -2.4f, Colour = new Rgb(cl * MathF.Sin(lon), MathF.Sin(lat), cl * MathF.Cos(lon)), Strength = 1f };
        }
    }

    private static float CloudCover(Context c, float x, float y, float z)
    {
        // Ocean worlds get 0.1 extra cover, and the sum is clamped to 0..1.
        float cover = Saturate(c.Clouds + (c.Style == StyleKind.Ocean ? 0.1f : 0f));
        if (cover <= 0.01f) return 0f;
        // Storm vortices first: each swirl twists the sample point about its storm's axis,
        // fading out past its radius.
        for (int s = 0; s < c.StormCount; s++)
        {
            ref Storm st = ref c.StormList[s];
            float px = st.Colour.R, py = st.Colour.G, pz = st.Colour.B;
            float ux = x - px, uy = y - py, uz = z - pz;
            float d2 = (ux * ux + uy * uy + uz * uz) / (st.A * st.A);
            // d2 is the squared distance in storm radii, so points beyond three radii are
            // untouched.
            if (d2 > 9f) continue;
            // The twist angle is zero at the centre, peaks nearby and decays outward; at d2 1 it
            // is about 0.97 radians for Swirl 2.4.
            float a = st.Swirl * MathF.Exp(-d2 * 0.9f) * (1f - MathF.Exp(-d2 * 6f));
            float co = MathF.Cos(a), si = MathF.Sin(a);
            float dot = x * px + y * py + z * pz;
            // This is the cross product of the storm axis with the sample, used in a rotation of
            // the sample about that axis by angle a.
            float rx = py * z - pz * y, ry = pz * x - px * z, rz = px * y - py * x;
            float k = dot * (1f - co);
            x = x * co + rx * si + px * k;
            y = y * co + ry * si + py * k;
            z = z * co + rz * si + pz * k;
        }
        // Warped billow banks over the swirled sample; the warp grows with turbulence.
        float dx = Noise(x * 1.5f + c.Ox(6), y * 2.2f + c.Oy(6), z * 1.5f + c.Oz(6));
        float dy = Noise(x * 1.5f + c.Ox(7), y * 2.2f + c.Oy(7), z * 1.5f + c.Oz(7));
        float warp = 0.16f + 0.3f * c.Turbulence;
        // y is scaled by 4.2 against 2.6 on x and z, which squeezes features north-south into
        // east-west banks.
        float qx = (x + warp * dx) * 2.6f + c.Ox(8), qy = (y + warp * dy) * 4.2f + c.Oy(8), qz = (z + warp * (dx - dy)) * 2.6f + c.Oz(8);
        float field = Fbm(qx, qy, qz, c.OctavesFor(3.5f, 5), 0.55f);
        float wave = MathF.Abs(Noise(qx * 4.1f + 9.7f, qy * 3.3f, qz * 4.1f)) - 0.3f;
        // The cosine of latitude adds alternating bands that make cover more or less likely.
        float shelf = 0.1f * MathF.Cos(MathF.Abs(y) * 9.4f) - 0.03f;
        // More cover lowers the threshold. At cover 0.6 it is -0.03, the ramp ends at 0.22, and
        // the peak opacity is 0.81.
        float threshold = 0.3f - cover * 0.55f;
        return SmoothStep(threshold, threshold + 0.25f, field + shelf + 0.18f * wave) * (0.6f + 0.35f * cover);
    }

    private static Rgb Desert(Context c, float x, float y, float z)
    {
        return DesertWorld(c, x, y, z);
    }

    // --------------------------------------------------------------------
    // Maria basins: an airless body's mare field over basins and blobs, with optional rays.
    // --------------------------------------------------------------------

    private static void PrepareMaria(Context c)
    {
        // The world is stored on Data before Quantile runs, because MariaField casts Data back to
        // an AirlessWorld.
        AirlessWorld world = BuildAirless(c, c.Palette[0], c.Palette[1], c.Palette[2], 0);
        c.Data = world;
        BuildRays(c, world);
        // The mare level lifts with oceanLevel: the higher it is, the more of the surface
        // reads as flooded mare.
        c.MariaLevel = Quantile(c, MariaField, 1f - world.MareMax * c.OceanLevel);
    }

    private static float MariaField(Context c, float x, float y, float z)
    {
        AirlessWorld world = (AirlessWorld)c.Data!;

        ViewPlane(x, y, z, out float c1x, out float c1z);
        // Bodies without basins take no basin term; basins are scaled by BasinMare, blobs by one
        // half.
        float basin = world.Basins.Length == 0 ? 0f : AirlessBasinsAt(c, world, x, y, z, c1x, c1z, out _, out _) * world.BasinMare;
        float blobs = AirlessMareBlob(c, world, x, y, z);
        return blobs * 0.5f + basin;
    }

    private static float SoftLimit(float v, float limit)
    {
        // tanh keeps the result strictly within ±limit and near v for small inputs. With limit 1,
        // v 0.5 gives about 0.46 and v 3 gives about 0.995.
        return limit * MathF.Tanh(v / limit);
    }
}
