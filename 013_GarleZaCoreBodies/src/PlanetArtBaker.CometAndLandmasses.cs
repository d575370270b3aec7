/*
 * Bakes per-point colour for comet-like small bodies and provides helpers for seeding landmasses.
 * PrepareComet draws every comet parameter from one seeded hash stream into a CometData stored on
 * the context. Comet reads that data back for each sample point and sums many noise-driven terms
 * into one shade value. It then tones palette colours and applies SmallBodyLight, so PrepareComet
 * must run on a context before Comet does. PaletteComet fills the four slots Comet reads as base
 * ground, smooth mantle, seep and plume tone, and vent streak. The Terra helpers share a caller's
 * hash through ref Roll calls to place centres and lobed landmass blobs on a TerraWorld, and
 * PickLayout chooses a layout by weighted roll.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>
    /// Fills a fresh CometData from the context seed and hands it to Comet through c.Data. Every
    /// value comes from one hash stream in fixed order, so adding, removing or reordering a Draw
    /// call shifts every later value and changes the look of every existing seed.
    /// </summary>
    private static void PrepareComet(Context c)
    {
        var d = new CometData();
        uint h = c.SeedFor(33);
        // Each call advances the captured h, so the draws below consume the stream strictly in
        // source order; most turn into a start plus a width times the draw.
        float Draw() { h = Next(h); return Unit(h); }

        // The class selects one of the five switch branches below, and class 4 is handled by the
        // default branch.
        int cls = SmallClassOf(c.Seed, 5);
        // 0 smooth powder, 1 tight blocky regolith, 2 layered terraced ice, 3 frosted warm, 4 salted cinder.
        d.Class = cls;

        d.SmoothFrequency = 1.1f + 1f * Draw();
        d.MottleFrequency = 2.6f + 3f * Draw();
        d.PatchFrequency = 3f + 4f * Draw();
        d.FractureFrequency = 2.4f + 2.2f * Draw();
        d.ReliefFrequency = 1.5f + 1.3f * Draw();
        d.MantleShare = 0.5f + 0.5f * Draw();
        // Every class consumes this draw. Class 2 then overwrites the result in the switch, so
        // with a draw of 0.5 this gives 2 + 1 = 3 levels for the other classes.
        d.TerraceLevels = 2 + (int)(Draw() * 3f);
        d.TerraceSharpness = 0.6f + 0.35f * Draw();
        d.RippleFrequency = 38f + 30f * Draw();
        float rax = Draw() * 2f - 1f;
        float ray = Draw() * 2f - 1f;
        float raz = Draw() * 2f - 1f;
        // Normalises the random ripple axis; the 0.001 floor keeps a near-zero vector from
        // dividing by zero.
        float raLen = 1f / MathF.Max(MathF.Sqrt(rax * rax + ray * ray + raz * raz), 0.001f);
        d.RippleX = rax * raLen; d.RippleY = ray * raLen; d.RippleZ = raz * raLen;

        // The branches consume different numbers of draws, and classes 2 and 3 make conditional
        // extra ones, so every parameter after the switch depends on the class as well as the
        // seed.
        switch (cls)
        {
            case 0: // smooth powder - shallow sea plains and the low stony domes between them
                d.SmoothBias = 0.45f + 0.25f * Draw();
                d.BoulderDensity = 0.1f + 0.2f * Draw();
                d.TerraceStrength = 0.35f; d.Strata = 0f; d.RippleAmplitude = 0.7f + 0.3f * Draw(); d.FractureStrength = 0.4f; d.GrainGain = 1.4f; d.IceBias = -0.08f;
                break;
            case 1: // tight blocky regolith - small regular boulders on a bare dry surface
                d.SmoothBias = -0.5f + 0.2f * Draw();
                d.BoulderDensity = 0.85f + 0.15f * Draw();
                d.TerraceStrength = 0.6f; d.Strata = 0.3f; d.RippleAmplitude = 0f; d.FractureStrength = 1f; d.GrainGain = 1.9f; d.IceBias = 0f;
                break;
            case 2: // layered terraced ice - stacked flat ledges with sharp steps between them
                d.SmoothBias = -0.15f + 0.25f * Draw();
                d.BoulderDensity = 0.3f + 0.2f * Draw();
                // Replaces the earlier terrace count, so with a draw of 0.5 this gives 4 + 1 = 5
                // levels.
                d.TerraceStrength = 1.15f; d.Strata = 1f; d.TerraceLevels = 4 + (int)(Draw() * 3f);
                d.RippleAmplitude = Draw() < 0.3f ? 0.5f : 0f; d.FractureStrength = 0.8f; d.GrainGain = 1.5f; d.IceBias = 0.02f;
                break;
            case 3: // frosted warm - smooth warm plains under a veil of bright methane
                d.SmoothBias = -0.05f + 0.3f * Draw();
                d.BoulderDensity = 0.4f + 0.3f * Draw();
                d.TerraceStrength = 0.6f; d.Strata = 0.4f; d.RippleAmplitude = Draw() < 0.4f ? 0.5f : 0f; d.FractureStrength = 0.7f; d.GrainGain = 1.5f; d.IceBias = 0.2f;
                break;
            default: // salted cinder - dark heavily peppered rock
                d.SmoothBias = 0.15f + 0.25f * Draw();
                d.BoulderDensity = 0.25f + 0.25f * Draw();
                d.TerraceStrength = 0.5f; d.Strata = 0.2f; d.RippleAmplitude = 0.4f; d.FractureStrength = 0.6f; d.GrainGain = 1f; d.IceBias = 0.1f;
                break;
        }
        // One side of each body differs from the rest - a lighter half, a darker half, that sort of thing.
        d.Lobe = cls == 3 ? 0.7f + 0.25f * Draw() : Draw() < 0.4f ? 0.35f + 0.5f * Draw() : 0f;
        // Lobe axis for the one-sided difference. The z component is halved before normalising,
        // which tilts the axis toward the x–y plane.
        float wax = Draw() * 2f - 1f;
        float way = Draw() * 2f - 1f;
        float waz = (Draw() * 2f - 1f) * 0.5f;
        float waLen = 1f / MathF.Max(MathF.Sqrt(wax * wax + way * way + waz * waz), 0.001f);
        d.LobeX = wax * waLen; d.LobeY = way * waLen; d.LobeZ = waz * waLen;

        // Rounder, coarser impact clusters.
        var boulder = new float[] { 7f + 6f * Draw() };
        // Density is fixed at 0.5 here because Comet passes the real per-point density to
        // CellBoulders separately, built from BoulderDensity.
        d.Boulders = new BoulderSpec
        {
            Frequency = boulder[0],
            Levels = SpectrumLevels(c, boulder[0], 0.2f, 3),
            Density = 0.5f,
            Relief = 0.9f + 0.5f * Draw(),
            Stream = 5,
            SeedBase = 70,
        };

        // Rounder, more even craters, a little more eroded - old regolith rounds off and fills in.
        var pit = new float[] { 2.2f + 1.4f * Draw() };
        // PitDensity example: with Craters 0.5 and class 1, (0.015 + 0.11) × 0.8 = 0.1, and the
        // final factor of 0.7–1.3 gives 0.07–0.13. Comet divides it by 0.5, matching the Density
        // set here.
        d.Pits = new CraterSpec
        {
            Frequency = pit[0],
            Levels = SpectrumLevels(c, pit[0], 0.29f, 4),
            Density = 0.5f,
            Slope = 2f + 3f * Draw(),
            MinRadius = 0.05f,
            MaxRadius = TitanHemisphereContrast,
            SizeBias = Draw(),
            Depth = 1.3f + 0.5f * Draw(),
            Pit = 0.55f + 0.45f * Draw(),
            Freshness = 0.2f,
            Old = 0.5f,
            Irregular = 0.7f + 0.3f * Draw(),
            Rim = 0.08f,
            Stream = 1,
            SeedBase = 50,
        }; d.PitDensity = (0.015f + 0.22f * c.Craters) * cls switch {
            0 => 0.45f,
            1 => 0.8f,
            2 => 0.7f,
            3 => 0.9f,
            _ => 1.1f,
        } * (0.7f + 0.6f * Draw());

        // Step is the neighbour offset for Comet's finite-difference shading and never falls below
        // 0.008. GrainStep below has no floor and scales purely with pixel size.
        d.Step = MathF.Max(c.Pixel * CycloneTwistFade, 0.008f);
        d.GrainStep = c.Pixel * FrostReachSwing;
        // GrainScale is 0.45 for sizes up to 96 and reaches 1.0 at 352; a size of 224 gives 0.45 +
        // 0.55 × 0.5 = 0.725.
        d.GrainScale = 0.45f + 0.55f * Saturate((c.Size - 96f) / 256f);
        d.GrainFrequency = 6f + 10f * Draw();
        d.GrainOctaves = c.OctavesFor(d.GrainFrequency, 4);

        // Smooth powder keeps only 70% of the macro gain.
        d.MacroGain = (0.7f + 0.6f * Draw()) * (cls == 0 ? 0.7f : 1f);
        d.MacroFrequency = 0.8f + 0.8f * Draw();
        d.SiteFrequency = 1.2f + 1.2f * Draw();

        // Two slots are always allocated, and the count never exceeds them. Classes 2 and 4 give 1
        // + (int)(Draw × 2), which is 1 or 2, class 3 gives 1 half the time, and the other classes
        // give 0 and consume no draw.
        d.Basins = new Basin[2];
        int basins = cls switch
        {
            2 => 1 + (int)(Draw() * 2f),
            3 => Draw() < 0.5f ? 1 : 0,
            4 => 1 + (int)(Draw() * 2f),
            _ => 0,
        };
        for (int i = 0; i < basins; i++)
        {
            // Each basin sits at a random angle and a distance of 0.1–0.75 from the centre of the
            // view plane.
            float a = Draw() * MathF.PI * 2f;
            float dit = 0.1f + 0.65f * Draw();
            d.Basins[i] = new Basin
            {
                X = MathF.Cos(a) * dit,
                Y = MathF.Sin(a) * dit,
                Radius = 0.07f + 0.05f * Draw(),
                Depth = 0.7f,
                Peak = 0f, // hollows are cold, melted and frozen gas rather than standing lava
            };
        }
        // Converts each plane position into the 3D centre fields, after every basin has taken its
        // draws.
        for (int i = 0; i < basins; i++)
            PlaneCentre(c, d.Basins[i].X, d.Basins[i].Y, out d.Basins[i].CentreX, out d.Basins[i].CentreY, out d.Basins[i].CentreZ);
        d.BasinCount = basins;

        // We always keep six slots as some will be seeded based on how much activity the planet has
        // even if we dont write all slots
        int jets = c.Storms < 0.04f ? 0 : Math.Min(6, 1 + (int)(c.Storms * 3.5f) + (cls == 4 ? 2 : 0));
        // Jet count example: below Storms 0.04 there are none; otherwise 1 + (int)(Storms × 3.5),
        // plus 2 for class 4, capped at 6. Storms 0.5 gives 2 (4 for class 4) and Storms 1 gives 4
        // (6 for class 4). Only the first JetCount slots get filled.
        d.Jets = new Jet[6];
        d.JetCount = jets;
        for (int i = 0; i < jets; i++)
        {
            // The direction points outward from the disc centre. Within 1e-3 of the centre it
            // defaults to (0, -1) instead of dividing by a near-zero length.
            float jx = (Draw() * 2f - 1f) * 0.8f, jy = (Draw() * 2f - 1f) * 0.8f;
            float jl = MathF.Sqrt(jx * jx + jy * jy);
            float jdx = jl > 1e-3f ? jx / jl : 0f, jdy = jl > 1e-3f ? jy / jl : -1f;
            // Round is 1 for jets within 0.2 of the centre and 0 beyond 0.65. Comet uses it to
            // blend between a round nozzle spot and a directional tail.
            d.Jets[i] = new Jet
            {
                X = jx, Y = jy, DirX = jdx, DirY = jdy,
                Round = 1f - SmoothStep(0.2f, 0.65f, jl),
                Length = 0.16f + 0.2f * Draw(),
                Width = 0.025f + 0.025f * Draw(),
                Strength = 0.5f + 0.5f * Draw(),
            };
        }

        c.Data = d;
    }

    /// <summary>
    /// Splits the fbm into TerraceLevels steps: n = floor(s) is the shelf, and the fraction passes
    /// through a SmoothStep window centred on 0.5. Sharpness 0.6 gives a half-width of 0.23, so the
    /// rise fills 0.27–0.73 of each step and the rest is flat; sharpness 0.95 narrows it to
    /// 0.445–0.555. level returns the raw s for the strata bands.
    /// </summary>
    private static float CometTerrace(Context c, CometData d, float x, float y, float z, out float level)
    {
        float f = d.ReliefFrequency;
        float s = TFbm(x * f + c.Ox(2), y * f + c.Oy(2), z * f + c.Oz(2), 3, 0.5f) * d.TerraceLevels;
        float n = MathF.Floor(s);
        float half = 0.5f * (1f - d.TerraceSharpness) + 0.03f;
        level = s;
        return n + SmoothStep(0.5f - half, 0.5f + half, s - n);
    }

    /// <summary>
    /// Two fbm bands, with the finer one at frequency 5.5 weighted by 0.45; Comet compares two
    /// nearby reads of it to get a slope.
    /// </summary>
    private static float CometRelief(Context c, float x, float y, float z)
        => TFbm(x * 2.3f + c.Ox(4), y * 2.3f + c.Oy(4), z * 2.3f + c.Oz(4), 3, 0.5f)
            + 0.45f * TFbm(x * 5.5f + c.Ox(12), y * 5.5f + c.Oy(1), z * 5.5f + c.Oz(1), 3, 0.5f);

    /// Regolith grain at a given size. The extra ridged reading is how the cinder gets its sharp dark ropes of rock.
    private static float CometGrain(Context c, CometData d, float x, float y, float z, float ridged)
    {
        // Comet always passes 0.7 or more, so from there the ridged term is always added. It reads
        // at half frequency with one fewer octave (at least 1), and squaring favours the peaks
        // before the shift of −0.45.
        float f = d.GrainFrequency;
        float nx = x * f + c.Ox(3), ny = y * f + c.Oy(3), nz = z * f + c.Oz(3);
        float g = TFbm(nx, ny, nz, d.GrainOctaves, 0.5f);
        if (ridged <= 0f) return g;
        float r = TRidged(nx * 0.5f, ny * 0.5f, nz * 0.5f, Math.Max(d.GrainOctaves - 1, 1));
        return g + ridged * (r * r * 1.6f - 0.45f);
    }

    /// <summary>
    /// Most shade terms are differences between the point and a neighbour offset along (−0.6, 0.8),
    /// the direction SmallBodyLight brightens toward. The toned ground is finally scaled by 1 +
    /// shade and by the light. The cast throws unless PrepareComet has stored a CometData.
    /// </summary>
    private static Rgb Comet(Context c, float x, float y, float z)
    {
        var d = (CometData)c.Data!;
        Rgb[] pal = c.Palette;
        ViewPlane(x, y, z, out float vx, out float vy);

        // lobeHalf runs from 0 to 1 across the body along the lobe axis, with a noisy boundary.
        // Lobe × (lobeHalf − 0.5) × 1.4 then shifts the smooth threshold by up to ±0.7 × Lobe.
        float lx = x * d.LobeX + y * d.LobeY + z * d.LobeZ;
        float lobeHalf = SmoothStep(-0.8f, 0.8f,
            lx + 0.6f * TNoise(x * 1.6f + c.Ox(5), y * 1.6f + c.Oy(5), z * 1.6f + c.Oz(5)));

        // The base relief and its two tones. The base is read again a whisker left and down.
        float sf = d.SmoothFrequency;
        float hbase = TFbm(x * sf + c.Ox(0), y * sf + c.Oy(0), z * sf + c.Oz(0), 2, 0.5f)
            + d.SmoothBias + d.Lobe * (lobeHalf - 0.5f) * 1.4f;
        // smooth is 0 below −0.06 and 1 above 0.2; rock is its complement and weights most of the
        // later terms.
        float smooth = SmoothStep(-0.06f, 0.2f, hbase);
        float rock = 1f - smooth;
        // The offset (−0.0072, 0.0096) is 0.012 along (−0.6, 0.8), so smooth minus smoothBase
        // picks out the edges of smooth patches that face that way.
        float smoothBase = SmoothStep(-0.06f, 0.2f, TFbm(
            (x - 0.0072000003f) * sf + c.Ox(0), (y + 0.0096f) * sf + c.Oy(0),
            z * sf + c.Oz(0), 2, 0.5f) + d.SmoothBias + d.Lobe * (lobeHalf - 0.5f) * 1.4f);

        float dh = d.Step;
        // Edge shading is clamped to ±0.3 and scaled from 0.5 up to 0.5 + 0.5 × TerraceStrength.
        float shade = Math.Clamp((smooth - smoothBase) * 4f, -0.3f, 0.3f) * (0.5f + 0.5f * d.TerraceStrength);
        float relief = CometRelief(c, x, y, z);
        float reliefAtDelta = CometRelief(c, x - 0.6f * dh, y + 0.8f * dh, z);
        // Dividing by dh turns the difference into a slope so it holds up as Step changes; fully
        // smooth ground keeps 40% of it.
        shade += ((relief - reliefAtDelta) / dh) * 0.08f * (1f - 0.6f * smooth);

        float macroHash = TFbm(x * d.MacroFrequency + c.Ox(8), y * d.MacroFrequency + c.Oy(8), z * d.MacroFrequency + c.Oz(8), 2, 0.5f);
        float macroOn = TFbm(
            (x - 0.030000001f) * d.MacroFrequency + c.Ox(8),
            (y + 0.040000003f) * d.MacroFrequency + c.Oy(8),
            z * d.MacroFrequency + c.Oz(8), 2, 0.5f);
        // Same pattern at macro scale: an offset of 0.05 along (−0.6, 0.8), divided by 0.05.
        shade += ((macroHash - macroOn) / 0.05f) * 0.2f * d.MacroGain;

        // Terraced ground: a little ratchet of flat shelves stepping outwards, each cut sharply.
        float terr = CometTerrace(c, d, x, y, z, out float terrLevel);
        float terrNear = CometTerrace(c, d, x - 0.6f * dh, y + 0.8f * dh, z, out float terrLevelN);
        // Neighbouring terrace values can differ by a whole shelf, so halving and clamping to ±0.6
        // limits how dark a shelf edge gets.
        float step = Math.Clamp((terr - terrNear) * 0.5f, -0.6f, 0.6f);
        float terrShare = d.TerraceStrength * (0.4f + 0.6f * c.Cracks) * (0.35f + 0.65f * rock);
        shade += step * terrShare * 0.8f;
        float stepMag = MathF.Abs(step);
        if (d.Strata > 0f)
        {
            // Five sine bands per unit of raw level, so the strata follow the unquantised height
            // rather than the shelves.
            float bands = MathF.Sin(terrLevel * 6.2832f * 5f);
            shade += bands * 0.045f * d.Strata * (0.3f + 0.7f * rock);
        }
        // Snapshot taken before grain, cracks and craters are added; the moisture sum reads its
        // negative part.
        float reliefShade = shade;

        // Regolith, AKA grit.
        float g = d.Class == 1 ? 1f : d.Class == 2 ? 0.8f : 0.7f;
        float grain = CometGrain(c, d, x, y, z, g);
        float grainAtDelta = CometGrain(c, d, x - 0.6f * d.GrainStep, y + 0.8f * d.GrainStep, z, g);
        // The turbulence factor runs from 0.8 at 0 to 1.3 at 1.
        shade += (grain - grainAtDelta) * 1.6f * d.GrainScale * d.GrainGain
            * (0.55f + 0.45f * rock) * (0.5f + 0.5f * c.Turbulence + 0.3f);

        // The finer rubble on top.
        shade += RegolithGravel(c, x, y, z) * (0.4f + 0.6f * rock) * 0.5f * d.GrainScale;

        // AKA cracks.
        if (c.Cracks > 0.02f)
        {
            // area confines cracks to where a low-frequency fbm is high, and the test below skips
            // the ridged noise wherever it is 0.
            float area = SmoothStep(-0.05f, 0.3f, TFbm(x * 1.3f + c.Ox(6), y * 1.3f + c.Oy(6), z * 1.3f + c.Oz(6), 2, 0.5f));
            if (area > 0f)
            {
                // Ridged, so the cracks are sharp black ropes of rock.
                float freq = d.FractureFrequency;
                float crackRidge = TRidged(x * freq + c.Ox(7), y * freq + c.Oy(7), z * freq + c.Oz(7), c.OctavesFor(freq, 4));
                float fa = 0.05f + 0.12f * c.Cracks;
                // Only ridge values near the top become cracks. Cracks 1 gives fa 0.17 and a ramp
                // of 0.83–0.949; Cracks 0.1 gives fa 0.062 and a ramp of 0.938–0.9814.
                float cr = SmoothStep(1f - fa, 1f - fa * 0.3f, crackRidge) * area * (0.4f + 0.6f * c.Cracks);
                shade -= cr * 0.4f * d.FractureStrength * (1f - 0.5f * smooth);
            }
        }

        // Parallel wind ripples on the smooth ground, faded out where a wave would be only a few pixels wide.
        if (d.RippleAmplitude > 0f && smooth > 0.05f)
        {
            float o = x * d.RippleX + y * d.RippleY + z * d.RippleZ;
            float value = o * d.RippleFrequency + 5f * TNoise(x * 2f + c.Ox(8), y * 2f + c.Oy(8), z * 2f + c.Oz(8));
            // The wavelength in pixels is 2π / RippleFrequency / Pixel, and ripples fade in
            // between 3 and 7 pixels. Frequency 50 at Pixel 0.01 gives about 12.6 pixels, so full
            // strength.
            float inPixels = Saturate((MathF.PI * 2f / d.RippleFrequency / c.Pixel - 3f) / 4f);
            shade += MathF.Sin(value) * 0.03f * d.RippleAmplitude * smooth * inPixels;
        }

        // Basins / salted hollows.
        float banking = 0f, rimLook = 0f;
        for (int i = 0; i < d.BasinCount; i++)
            BasinShading(c, d.Basins[i], x, y, z, vx, vy, ref shade, ref banking, ref rimLook);
        // Halved after all basins and before the craters add their share.
        banking *= 0.5f;

        // pitSpread runs from 0.15 to 2.15, so craters gather in patches.
        float pitSpread = 0.15f + 2f * SmoothStep(-0.1f, 0.4f, TFbm(x * 2.2f + c.Ox(6), y * 2.2f + c.Oy(6), z * 2.2f + c.Oz(6), 2, 0.5f));
        // Dividing by 0.5 doubles the prepared density, and smooth ground cuts it by up to 35%.
        CellCraters(c, x, y, z, vx, vy, d.Pits, d.PitDensity / 0.5f * (1f - 0.35f * smooth) * pitSpread,
            ref shade, ref banking, ref rimLook);

        float boulder = 0f;
        // Boulders are skipped when density is 0.01 or less. Otherwise rock scales density (down
        // to 15% on smooth ground), as does turbulence (0.4–1.3) and a noise clustering factor
        // (0.2–2.0).
        if (d.BoulderDensity > 0.01f)
            CellBoulders(c, x, y, z, vx, vy, d.Boulders, d.BoulderDensity * (0.15f + 0.85f * rock)
                * (0.4f + 0.9f * c.Turbulence)
                * (0.2f + 1.8f * SmoothStep(-0.2f, 0.5f, TNoise(x * 5.3f + c.Ox(13), y * 5.3f + c.Oy(13), z * 5.3f + c.Oz(13)))),
                ref shade, ref boulder);

        // Tone.
        float mottle = TFbm(x * d.MottleFrequency + c.Ox(9), y * d.MottleFrequency + c.Oy(9), z * d.MottleFrequency + c.Oz(9), c.OctavesFor(d.MottleFrequency, 4), 0.5f);
        float dark = TFbm(x * 1.4f + c.Ox(10), y * 1.4f + c.Oy(10), z * 1.4f + c.Oz(10), 3, 0.5f);
        // crust is the share of pal[1] over pal[0]. The lobe shifts it by up to ±0.3 × Lobe before
        // it is clamped.
        float crust = smooth * d.MantleShare;
        if (d.Lobe > 0f)
            crust = Saturate(crust + d.Lobe * (lobeHalf - 0.5f) * 0.6f);
        Rgb ground = Rgb.Mix(pal[0], pal[1], crust);
        ground *= 1f + (0.1f + 0.2f * c.Turbulence) * mottle + 0.2f * dark;
        // The warm tint (1.1, 1, 0.88) fades in as dark rises from −0.3 to 0.4.
        ground = Rgb.Mix(ground, ground * new Rgb(1.1f, 1f, 0.88f), SmoothStep(-0.3f, 0.4f, dark));
        // rimLook, gathered from basins and craters, pulls the ground toward a brightened pal[0].
        ground = Rgb.Mix(ground, pal[0] * (0.78f + 0.3f * (mottle + 1f) + 0.12f * grain), rimLook * (0.28f + 0.14f * (dark + 1f)) * (0.7f + 0.3f * SmoothStep(-0.4f, 0.4f, grain)));

        // Sand and the undisturbed patches.
        float site = SmoothStep(0.05f, 0.4f, TFbm(x * d.SiteFrequency + c.Ox(11), y * d.SiteFrequency + c.Oy(11), z * d.SiteFrequency + c.Oz(11), 2, 0.5f));
        // ridge warps the patch lookup so that patch edges wander.
        float ridge = 0.18f * TNoise(x * 3.3f + c.Ox(13), y * 3.3f + c.Oy(13), z * 3.3f + c.Oz(13));
        // Moisture rises on terrace edges, rock, grain and shadowed slopes (negative reliefShade),
        // falls on high relief, and is shifted per class by IceBias.
        float moisture = TFbm(
            (x + ridge) * d.PatchFrequency + c.Ox(11),
            (y - ridge) * d.PatchFrequency + c.Oy(11),
            (z + ridge) * d.PatchFrequency + c.Oz(11),
            c.OctavesFor(d.PatchFrequency, 4), 0.5f)
            + 0.3f * stepMag + 0.1f * rock + 0.12f * grain
            - 0.35f * relief - 0.5f * MathF.Min(reliefShade, 0f) + d.IceBias;
        // Outside sites moisture is damped to 40% and lowered by up to 0.25; inside it is raised
        // by up to 0.25.
        moisture = moisture * (0.4f + 0.6f * site) + 0.5f * (site - 0.5f);
        // OceanLevel 0 gives ok = 0.5 and 1 gives ok = 0, so a higher ocean level lowers the seep
        // ramp and spreads pal[2].
        float ok = 0.5f - 0.5f * c.OceanLevel;
        float seep = SmoothStep(ok - 0.16f, ok + 0.5f, moisture + 0.05f * TNoise(x * 6f + c.Ox(12), y * 6f + c.Oy(12), z * 6f + c.Oz(12)));
        // fr breaks the seep up at fine scale, scaling it between 0.45 and 1.
        float fr = 0.45f + 0.55f * SmoothStep(-0.2f, 0.5f, TNoise(x * 9f + c.Ox(3), y * 9f + c.Oy(3), z * 9f + c.Oz(3)));

        // Seep, banking and boulders are summed, scaled by 0.85, then clamped before mixing toward
        // pal[2].
        ground = Rgb.Mix(ground, pal[2] * (0.8f + 0.25f * mottle), Saturate((seep * fr + banking * 0.12f + boulder * 0.05f) * 0.85f));

        // Gas vents.
        float venting = 0f, mawing = 0f;
        for (int i = 0; i < d.JetCount; i++)
        {
            ref Jet j = ref d.Jets[i];
            float rx = x - j.X, ry = y - j.Y;
            float rr = rx * rx + ry * ry;
            if (rr > 0.6f) continue; // nothing past this reaches the threshold, and exp was most of the cost
            // ahead is the distance along the jet direction and across is the distance
            // perpendicular to it.
            float ahead = rx * j.DirX + ry * j.DirY, across = ry * j.DirX - rx * j.DirY;
            // The plume widens downstream; at ahead = Length it is 4 × Width.
            float spread = j.Width * (1f + 3f * MathF.Max(ahead, 0f) / j.Length);
            // The tail exists only downstream, decays by e⁻¹ per Length and falls off as a
            // Gaussian across.
            float tail = ahead > 0f ? MathF.Exp(-ahead / j.Length) * MathF.Exp(-across * across / (spread * spread)) : 0f;
            float nozzle = MathF.Exp(-rr / (j.Width * j.Width * 5f));
            // Round 1 gives 0.8 × nozzle and Round 0 gives tail + 0.4 × nozzle; the result is
            // scaled by Strength and summed over jets.
            venting += (tail * (1f - j.Round) + nozzle * 0.8f * j.Round + nozzle * 0.4f * (1f - j.Round)) * j.Strength;
            // mawing keeps the strongest narrow core, with spread 0.35 W² against the nozzle's 5
            // W², instead of summing.
            mawing = MathF.Max(mawing, MathF.Exp(-rr / (j.Width * j.Width * 0.35f)) * j.Strength);
        }
        if (venting > 0f)
        {
            float streak = 0.45f + 0.8f * SmoothStep(-0.3f, 0.5f, TFbm(x * 30f + c.Ox(10), y * 30f + c.Oy(10), z * 30f + c.Oz(10), c.OctavesFor(30f, 3), 0.5f));
            // Class 4 gives the streak tone half weight; the other classes give it 0.3.
            ground = Rgb.Mix(ground, pal[3] * (0.8f + 0.2f * streak), Saturate(venting * streak) * (d.Class == 4 ? 0.5f : 0.3f));
            float cloud = 0.5f + 0.9f * SmoothStep(-0.2f, 0.6f, TFbm(x * 60f + c.Ox(9), y * 60f + c.Oy(9), z * 60f + c.Oz(9), 3, 0.5f));
            // The bright pal[2] cloud covers up to 55% over the jet cores.
            ground = Rgb.Mix(ground, pal[2] * (0.75f + 0.25f * cloud), Saturate(mawing * 1.2f * cloud) * 0.55f);
        }

        // AKA Small stones.
        float gravelMix = SmoothStep(-0.3f, 0.35f,
            Noise(x * 3.1f + c.Ox(8) + 2f, y * 3.1f + c.Oy(8), z * 3.1f + c.Oz(8)));
        // The two MicroDetail layers split the ground by gravelMix: this layer favours high values
        // and the next favours low ones.
        shade += 1f * MicroDetail(c, x, y, z, c.Ox(6) + 13f, c.Oy(6) + 29f, c.Oz(6) + 5f, 0.26f, 0.1f, 0.3f, 1f) * (0.4f + 0.6f * rock) * (0.3f + 0.7f * gravelMix);
        shade += 0.6f * MicroDetail(c, x, y, z, c.Ox(7) + 41f, c.Oy(7) + 3f, c.Oz(7) + 17f, 0.34f, 0.04f, 0.45f, 1f) * (0.5f + 0.5f * rock) * (0.3f + 0.7f * (1f - gravelMix));

        // litRange is 1.5 when pal[0] luma is 0.12 or less and 1.1 when it is 0.28 or more; luma
        // 0.2 gives 1.3.
        float litRange = 1.1f + 0.4f * Saturate((0.28f - pal[0].Luma) / 0.16f);
        float toHeight = shade * litRange;
        // Soft knee below −0.2 that approaches −0.5; toHeight −0.5 becomes −0.2 − 0.3 × (1 − e⁻¹)
        // ≈ −0.39.
        toHeight = toHeight < -0.2f ? -0.2f + -0.3f * (1f - MathF.Exp((toHeight + 0.2f) / 0.3f)) : toHeight;
        // With the +0.55 cap the ground multiplier stays above 0.5 and at most 1.55.
        ground *= 1f + Math.Min(toHeight, 0.55f);

        return (ground * SmallBodyLight(c, x, y, z, 0.3f)).Clamped();
    }

    /// <summary>
    /// With GlobalLight set, Limb is scaled by a ramp from 0.7 to 1.0 that peaks toward (−0.6,
    /// 0.8); otherwise it is scaled by a flat 0.85.
    /// </summary>
    private static float SmallBodyLight(Context c, float x, float y, float z, float limb)
        => Limb(c, z, limb) * (c.GlobalLight ? 0.7f + 0.3f * Saturate(0.5f + 0.5f * (x * -0.6f + y * 0.8f)) : 0.85f);

    /// <summary>
    /// Each slot goes through Pick with a fallback mix. Slot 3's fallback uses the colour already
    /// resolved for slot 0, so slot 0 must be resolved first.
    /// </summary>
    private static void PaletteComet(Rgb[] slots, int given, Rgb surface, Rgb ocean, Rgb air, Rgb ground)
    {
        Rgb crust = md(0, () => Rgb.Mix(surface, ground, 0.73f));
        Rgb mantle = md(1, () => Rgb.Mix(surface, ground, 0.32f));
        md(2, () => Rgb.Mix(air, ground * 2.1f, 0.26f));
        md(3, () => Rgb.Mix(Rgb.Mix(ocean.Clamped(), Rgb.White, 0.12f), crust * 1.6f, 0.6f));

        Rgb md(int i, Func<Rgb> fallback) => Pick(slots, given, i, fallback);
    }

    /// <summary>
    /// Roll advances the caller's h by ref, so all Terra helpers draw from one shared stream in
    /// call order; RollBetween maps the roll linearly onto a to b.
    /// </summary>
    private static float Roll(ref uint h) { h = Next(h); return Unit(h); }
    private static float RollBetween(ref uint h, float a, float b) => a + (b - a) * Roll(ref h);

    private static void TerraCentre(ref uint h, float reach, bool sphere, out float x, out float y, out float z)
    {
        // The square root spreads centres evenly over the disc area instead of bunching them at
        // the middle.
        float ring = reach * MathF.Sqrt(Roll(ref h));
        float turn = Roll(ref h) * MathF.PI * 2f;
        x = ring * MathF.Cos(turn);
        y = ring * MathF.Sin(turn);
        z = MathF.Sqrt(MathF.Max(0f, 1f - x * x - y * y));
        UnfoldFront(sphere, ref x, ref y, ref z);
    }

    private static void TerraPlaceNear(bool sphere, float cx, float cy, float cz, float dx, float dy,
        out float x, out float y, out float z)
    {
        // In flat mode the offset is applied in the plane, and z is floored at √0.05 ≈ 0.22 before
        // renormalising, so offsets past the rim land near the limb.
        if (!sphere)
        {
            float px = cx + dx, py = cy + dy;
            float pz = MathF.Sqrt(MathF.Max(0.05f, 1f - px * px - py * py));
            float l = 1f / MathF.Sqrt(px * px + py * py + pz * pz);
            x = px * l; y = py * l; z = pz * l;
            return;
        }

        // These basis vectors are what we use to place items around planets on the sphere.
        float r = MathF.Sqrt(cx * cx + cz * cz);
        float ax, ay, az, bx, by, bz;
        if (r > 1e-4f) { ax = cz / r; ay = 0f; az = -cx / r; }
        else { ax = 1f; ay = 0f; az = 0f; }
        bx = cy * az; by = cz * ax - cx * az; bz = -cy * ax;

        float px2 = cx + dx * ax + dy * bx, py2 = cy + dy * by, pz2 = cz + dx * az + dy * bz;
        float l2 = 1f / MathF.Sqrt(px2 * px2 + py2 * py2 + pz2 * pz2);
        x = px2 * l2; y = py2 * l2; z = pz2 * l2;
    }

    /// The centre farthest from ground already seeded - every island picks the point that most needs it.
    private static void TerraSpreadCentre(ref uint h, TerraWorld d, float reach, out float x, out float y, out float z)
    {
        // Tries ten candidates, each consuming two rolls. near is the largest dot product with any
        // blob of non-negative weight, so the candidate farthest from its nearest blob wins, and
        // ties keep the earlier one. With no such blobs every gap is 1 and the first candidate is
        // kept.
        x = y = 0f; z = 1f;
        float bestGap = -2f;
        for (int t = 0; t < 10; t++)
        {
            TerraCentre(ref h, reach, d.Sphere, out float cx, out float cy, out float cz);
            float near = -1f;
            for (int i = 0; i < d.BlobCount; i++)
                if (d.Blobs[i].Weight >= 0f)
                    near = MathF.Max(near, cx * d.Blobs[i].X + cy * d.Blobs[i].Y + cz * d.Blobs[i].Z);
            float gap = -near;
            if (gap > bestGap) { bestGap = gap; x = cx; y = cy; z = cz; }
        }
    }

    private static void TerraAddBlob(TerraWorld d, float x, float y, float z, float radius, float weight)
    {
        // Quietly dropped when the seeded land has filled the slots.
        if (d.BlobCount >= TerraMaxBlobs) return;
        // Radius 0.5 gives 1 − cosR ≈ 0.122, so InvSpan ≈ 8.2. Radii below about 0.2 radians hit
        // the 0.02 floor, which caps InvSpan at 50.
        float cosR = MathF.Cos(radius);
        d.Blobs[d.BlobCount++] = new TerraBlob
        {
            X = x, Y = y, Z = z,
            CosR = cosR,
            InvSpan = 1f / MathF.Max(1f - cosR, 0.02f),
            Weight = weight,
        };
    }

    /// <summary>
    /// A landmass: one kernel plus a few lobes around it.
    /// </summary>
    private static void TerraAddLandmass(TerraWorld d, ref uint h, float x, float y, float z, float radius, float weight)
    {
        // The kernel is added first, so when slots run out the lobes are the ones dropped.
        TerraAddBlob(d, x, y, z, radius, weight);
        // Adds one to three lobes.
        for (int lobes = 1 + (int)(Roll(ref h) * 3f), i = 0; i < lobes; i++)
        {
            // A unit direction perpendicular to the axis.
            float dx = Roll(ref h) - 0.5f, dy = Roll(ref h) - 0.5f, dz = Roll(ref h) - 0.5f;
            float along = dx * x + dy * y + dz * z;
            // Removes the component along the centre axis, so for a unit centre the direction is
            // tangent there.
            dx -= along * x; dy -= along * y; dz -= along * z;
            float dlen = 1f / MathF.Max(MathF.Sqrt(dx * dx + dy * dy + dz * dz), 0.001f);
            float span = radius * RollBetween(ref h, 0.55f, 0.95f);
            float cs = MathF.Cos(span), ss = MathF.Sin(span);
            // Rotates the centre along a great circle by span (0.55–0.95 × radius), which keeps a
            // unit centre on the sphere. Each lobe has 0.4–0.72 of the kernel radius.
            TerraAddBlob(d, x * cs + dx * dlen * ss, y * cs + dy * dlen * ss, z * cs + dz * dlen * ss,
                radius * RollBetween(ref h, 0.4f, 0.72f), weight);
        }
    }

    private static TerraLayout PickLayout(ref uint h, bool oceanWorld)
    {
        // The thresholds are cumulative, so moving one changes the shares of both neighbours. r =
        // 0.5 gives Chain on an ocean world and Scattered otherwise, and on land PoleFadeEnd sets
        // the IslandArcs and Atolls shares.
        float r = Roll(ref h);
        // Each entry carries its target share of the layouts.
        if (oceanWorld)
        {
            //24%
            if (r < 0.24f) return TerraLayout.Archipelago;
            //18%
            if (r < 0.42f) return TerraLayout.Scattered;
            //14%
            if (r < 0.56f) return TerraLayout.Chain;
            //16%
            if (r < 0.72f) return TerraLayout.IslandArcs;
            //14%
            if (r < 0.86f) return TerraLayout.Atolls;
            //8%
            if (r < 0.94f) return TerraLayout.Continents;
            //6%
            return TerraLayout.Supercontinent;
        }
        //13%
        if (r < 0.13f) return TerraLayout.Supercontinent;
        //23%
        if (r < 0.36f) return TerraLayout.Continents;
        //16%
        if (r < 0.52f) return TerraLayout.Scattered;
        //10%
        if (r < 0.62f) return TerraLayout.Archipelago;
        //12%
        if (r < 0.74f) return TerraLayout.InlandSea;
        //12%
        if (r < 0.86f) return TerraLayout.Chain;
        //8%
        if (r < PoleFadeEnd) return TerraLayout.IslandArcs;
        //6%
        return TerraLayout.Atolls;
    }
}
