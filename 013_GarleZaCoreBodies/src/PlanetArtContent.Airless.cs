/*
 * Builds seeded surface parameters for two kinds of world: blob-and-noise terrestrial maps, and
 * cratered airless bodies with their ejecta rays. On the terrestrial path, PrepareTerra picks a
 * layout and lets BuildLayout place weighted dome blobs in a TerraWorld. It then rolls the look
 * parameters and turns a sea share into an altitude through PrepareTerraSea, which ranks samples
 * of TerraField; DrownTerra lifts the sea above all land when the ocean level is full.
 * BuildAirless rolls a crater style and its parameters, basins, scarps and tints into an
 * AirlessWorld, and BuildRays places up to six rayed craters. Each path draws from one running
 * hash or dice stream, so adding, removing or reordering a draw changes every later value for a
 * given seed.
 */
namespace GarleZa.Core.Bodies;

using System;

/// <summary>
/// Terrestrial layout and sea-level preparation, plus airless-world parameter
/// generation (<c>BuildAirless</c>) and ejecta-ray generation (<c>BuildRays</c>).
/// </summary>
public static partial class PlanetArtBaker
{
    /// <summary>
    /// Fills d's blob list for the chosen layout and sets NoiseAmp and NoiseFreq. h is advanced by
    /// every Roll, so the number and order of draws in each case decide what PrepareTerra draws
    /// afterwards. Any layout value not named in a case falls to the default chain.
    /// </summary>
    static void BuildLayout(TerraWorld d, TerraLayout layout, ref uint h)
    {
        switch (layout)
        {
            case TerraLayout.Supercontinent:
            {
                TerraCentre(ref h, 0.4f, d.Sphere, out var cx, out var cy, out var cz);
                TerraAddLandmass(d, ref h, cx, cy, cz, RollBetween(ref h, 1.0f, 1.35f), 1.0f);
                // Two base blobs plus a rolled extra, e.g. a roll of 0.7 gives 2 + (int)2.1 = 4
                // blobs.
                int blobs = 2 + (int)(Roll(ref h) * 3f);
                for (int i = 0; i < blobs; i++)
                {
                    TerraSpreadCentre(ref h, d, 0.9f, out cx, out cy, out cz);
                    TerraAddBlob(d, cx, cy, cz, RollBetween(ref h, 0.22f, 0.42f), 0.85f);
                }
                d.NoiseAmp = RollBetween(ref h, 0.55f, 0.8f);
                d.NoiseFreq = RollBetween(ref h, 1.8f, 2.6f);
                break;
            }
            case TerraLayout.Continents:
            {
                // For example, a roll of 0.5 gives 2 + (int)1.2 = 3 landmasses.
                int masses = 2 + (int)(Roll(ref h) * 2.4f);
                for (int i = 0; i < masses; i++)
                {
                    TerraSpreadCentre(ref h, d, 0.88f, out var cx, out var cy, out var cz);
                    TerraAddLandmass(d, ref h, cx, cy, cz, RollBetween(ref h, 0.55f, 0.92f),
                        RollBetween(ref h, 0.9f, FrostReachSwing));
                }
                // Two fixed extra blobs break up the coastlines between the landmasses.
                for (int i = 0; i < 2; i++)
                {
                    TerraSpreadCentre(ref h, d, 0.95f, out var cx, out var cy, out var cz);
                    TerraAddBlob(d, cx, cy, cz, RollBetween(ref h, 0.2f, BadlandsReliefLimit), 0.8f);
                }
                d.NoiseAmp = RollBetween(ref h, 0.55f, 0.85f);
                d.NoiseFreq = RollBetween(ref h, 1.9f, 2.9f);
                break;
            }
            case TerraLayout.Scattered:
            {
                // For example, a roll of 0.9 gives 5 + (int)2.7 = 7 smaller landmasses.
                int masses = 5 + (int)(Roll(ref h) * 3f);
                for (int i = 0; i < masses; i++)
                {
                    TerraSpreadCentre(ref h, d, 0.95f, out var cx, out var cy, out var cz);
                    TerraAddLandmass(d, ref h, cx, cy, cz, RollBetween(ref h, 0.3f, 0.58f),
                        RollBetween(ref h, IceLayoutShare, 1f));
                }
                d.NoiseAmp = RollBetween(ref h, 0.65f, 0.9f);
                d.NoiseFreq = RollBetween(ref h, 2.4f, 3.4f);
                break;
            }
            case TerraLayout.Archipelago:
            {
                // Many small blobs and no landmass calls, e.g. a roll of 0.4 gives 7 + 1 = 8
                // islands.
                int islands = 7 + (int)(Roll(ref h) * 3f);
                for (int i = 0; i < islands; i++)
                {
                    TerraSpreadCentre(ref h, d, 0.97f, out var cx, out var cy, out var cz);
                    TerraAddBlob(d, cx, cy, cz, RollBetween(ref h, TerraRidgeShare, BadlandsReliefLimit),
                        RollBetween(ref h, 0.5f, IceLayoutShare));
                }
                d.NoiseAmp = RollBetween(ref h, 0.8f, 1f);
                d.NoiseFreq = RollBetween(ref h, CityMinimumCellPx, 4.4f);
                break;
            }
            case TerraLayout.InlandSea:
            {
                // One broad continent with negative blobs near its centre that
                // carve an enclosed sea into it.
                TerraCentre(ref h, TitanHemisphereContrast, d.Sphere, out var cx, out var cy, out var cz);
                TerraAddLandmass(d, ref h, cx, cy, cz, RollBetween(ref h, CycloneTwistFade, AirlessReach), 1.0f);
                // Arm 0 is the larger hole, with radius 0.4–0.6, and arm 1 the smaller, with
                // radius 0.2–0.3. Arguments are evaluated left to right, so the radius is drawn
                // before the weight. The negated weight makes the blob subtract from the smooth
                // field.
                for (int arm = 0; arm < 2; arm++)
                {
                    // The offset lies in the tangent plane at the continent centre, at a random
                    // bearing and 0.1–0.5 away, so the holes stay inside the landmass.
                    float angle = Roll(ref h) * (2f * MathF.PI), dist = RollBetween(ref h, 0.1f, 0.5f);
                    TerraPlaceNear(d.Sphere, cx, cy, cz, MathF.Cos(angle) * dist, MathF.Sin(angle) * dist,
                        out var rx, out var ry, out var rz);
                    TerraAddBlob(d, rx, ry, rz,
                        arm == 0 ? RollBetween(ref h, 0.4f, 0.6f) : RollBetween(ref h, 0.2f, 0.3f), -RollBetween(ref h, IceLayoutShare, 0.95f));
                }
                d.NoiseAmp = RollBetween(ref h, 0.5f, IceLayoutShare);
                d.NoiseFreq = RollBetween(ref h, 2f, 3f);
                break;
            }
            case TerraLayout.IslandArcs:
            {
                int arcs = 2 + (int)(Roll(ref h) * 2.4f);
                for (int a = 0; a < arcs; a++)
                {
                    TerraCentre(ref h, 0.8f, d.Sphere, out var cx, out var cy, out var cz);
                    var twist = Roll(ref h) * (2f * MathF.PI);
                    var curve = RollBetween(ref h, -0.9f, 0.9f);
                    int islands = 4 + (int)(Roll(ref h) * 4f);
                    for (int i = 0; i < islands; i++)
                    {
                        // t runs symmetrically through the centre, e.g. with 4 islands it is
                        // -0.34, -0.17, 0 and 0.17.
                        float t = (i - islands * 0.5f) * 0.17f;
                        // The bearing turns by curve*t along the chain, so a nonzero curve bends
                        // the row of islands into an arc.
                        float angle = twist + curve * t;
                        TerraPlaceNear(d.Sphere, cx, cy, cz, MathF.Cos(angle) * t, MathF.Sin(angle) * t,
                            out var ix, out var iy, out var iz);
                        TerraAddBlob(d, ix, iy, iz, RollBetween(ref h, 0.12f, 0.24f),
                            RollBetween(ref h, 0.6f, 0.85f));
                    }
                }
                d.NoiseAmp = RollBetween(ref h, 0.8f, 1f);
                d.NoiseFreq = RollBetween(ref h, 3f, 4f);
                break;
            }
            case TerraLayout.Atolls:
            {
                int atolls = 4 + (int)(Roll(ref h) * 3f);
                // Each atoll adds two blobs, so the guard stops the loop before an atoll could get
                // its raised blob without room left for its negative lagoon.
                for (int i = 0; i < atolls && d.BlobCount + 2 <= TerraMaxBlobs; i++)
                {
                    TerraSpreadCentre(ref h, d, 0.92f, out var cx, out var cy, out var cz);
                    var top = RollBetween(ref h, 0.2f, BadlandsReliefLimit);
                    TerraAddBlob(d, cx, cy, cz, top, FrostReachSwing);
                    // The second blob has the same centre, 50–62% of the radius and a negative
                    // weight, so it hollows the middle and leaves a ring.
                    TerraAddBlob(d, cx, cy, cz, top * RollBetween(ref h, 0.5f, 0.62f), -0.85f);
                }
                d.NoiseAmp = RollBetween(ref h, 0.7f, 0.9f);
                d.NoiseFreq = RollBetween(ref h, 3f, 4f);
                break;
            }
            default:
            {
                // A curved chain of blobs across the pole, then smaller masses
                // elsewhere for a varied coastline.
                float angle = Roll(ref h) * MathF.PI;
                float axleX = MathF.Cos(angle);
                var axleZ = MathF.Sin(angle);
                // For example, a roll of 0.5 gives 5 + (int)1.25 = 6 links in the chain.
                int chain = 5 + (int)(Roll(ref h) * 2.5f);
                float step = RollBetween(ref h, 0.26f, IceSharpnessCeiling);
                // Centres the chain on the pole, e.g. 5 links with a step of 0.3 give t = -0.6,
                // -0.3, 0, 0.3 and 0.6.
                float start = -step * (chain - 1) * 0.5f;
                float curve = RollBetween(ref h, -0.35f, TitanSeaDepth);
                for (int i = 0; i < chain; i++)
                {
                    float t = start + i * step;
                    // The quadratic term bows the chain into a curve. The jitter term adds at most
                    // ±0.05 for a unit roll.
                    float sway = curve * t * t * 1.2f + (Roll(ref h) - 0.5f) * 0.1f;
                    // t runs along the axle direction and sway runs perpendicular to it, both in
                    // the tangent plane at (0, 0, 1).
                    TerraPlaceNear(d.Sphere, 0f, 0f, 1f, axleX * t - axleZ * sway, axleZ * t + axleX * sway,
                        out var cx, out var cy, out var cz);
                    TerraAddBlob(d, cx, cy, cz, RollBetween(ref h, CapEdgeReachSwing, 0.5f), 1.0f);
                }
                for (int i = 0; i < 2; i++)
                {
                    TerraSpreadCentre(ref h, d, 0.9f, out var cx, out var cy, out var cz);
                    TerraAddBlob(d, cx, cy, cz, RollBetween(ref h, 0.2f, 0.3f), 0.8f);
                }
                d.NoiseAmp = RollBetween(ref h, 0.55f, 0.8f);
                d.NoiseFreq = RollBetween(ref h, BoulderReach, 3f);
                break;
            }
        }
    }

    /// <summary>
    /// With eyeball false, the ice-cap cooling of Warm applies, and the ocean level drives the sea
    /// share and the drown test.
    /// </summary>
    static void PrepareTerrestrial(Context c) => PrepareTerra(c, eyeball: false);

    /// <summary>
    /// d is stored in c.Data before any drawing, and every roll comes from the single h seeded with
    /// SeedFor(14).
    /// </summary>
    static void PrepareTerra(Context c, bool eyeball)
    {
        var d = new TerraWorld { Sphere = c.Sphere };
        c.Data = d;
        bool ocean = c.Style == StyleKind.Ocean;
        uint h = c.SeedFor(14);
        var layout = PickLayout(ref h, ocean);
        // chance is kept because the ocean sea-share branch below reads it again. That lowers the
        // sea exactly for worlds forced to Continents (below 0.2) or Archipelago (0.2–0.4).
        var chance = Roll(ref h);
        if (ocean && chance < 0.2f)
        {
            layout = TerraLayout.Continents;
        }
        else if (ocean && chance < 0.4f)
        {
            layout = TerraLayout.Archipelago;
        }

        BuildLayout(d, layout, ref h);
        d.NoiseGain = RollBetween(ref h, 0.54f, 0.64f);
        // Warp grows linearly with the context's turbulence before the random scale is applied.
        d.Warp = (0.14f + IceSharpnessCeiling * c.Turbulence) * RollBetween(ref h, IceLayoutShare, 1.25f);
        // Ocean styles get a wider bank range than land-style terrestrial worlds.
        d.Bank = ocean ? RollBetween(ref h, 0.06f, 0.22f) : RollBetween(ref h, 0.03f, 0.12f);
        // Secondary warp: branching capes and jagged inlets along the coastline.
        d.CoastWarp = RollBetween(ref h, 0.05f, TitanShallowLift);
        d.ShelfWidth = ocean
            ? RollBetween(ref h, 0.06f, 0.2f)
            : RollBetween(ref h, 0.025f, 0.11f);
        // Planet wetness, with rare barren and waterworld extremes.
        float roll = Roll(ref h);
        // Drawn even when overridden below, which keeps the draw count, and so every later value,
        // fixed. For example, a roll of 0.8 gives (0.3)*0.5 = 0.15.
        d.Wet = (Roll(ref h) - 0.5f) * 0.5f;
        if (roll < 0.1f)
        {
            d.Wet = -0.4f;
        }
        else if (roll > 0.9f)
        {
            d.Wet = 0.5f;
        }
        d.Vivid = RollBetween(ref h, 0.92f, TitanStretch);
        // Outside eyeball worlds, ice caps cool the palette, e.g. IceCaps 1 subtracts 0.4 from the
        // ±0.15 roll.
        d.Warm = (Roll(ref h) - 0.5f) * 0.3f - (eyeball ? 0f : 0.4f * c.IceCaps);
        d.Relief = RollBetween(ref h, 0.55f, TitanStretch);
        d.RangeShare = RollBetween(ref h, TitanSeaDepth, 0.8f);
        d.CapStyle = Roll(ref h);
        d.Glint = RollBetween(ref h, TitanHemisphereContrast, 0.55f);
        d.GlintRough = RollBetween(ref h, TitanSeaDepth, 0.65f);

        float sea;
        // Eyeball worlds choose the sea share from four phase bands. The second band also warms
        // and dries the world, and the third cools it.
        if (eyeball)
        {
            float phase = Roll(ref h);
            if (phase < 0.4f)
            {
                sea = RollBetween(ref h, 0.3f, 0.9f);
            }
            else if (phase < 0.62f)
            {
                sea = RollBetween(ref h, 0.2f, 0.5f);
                d.Warm += TitanHemisphereContrast;
                d.Wet -= 0.3f;
            }
            else if (phase < TitanDeepShade)
            {
                sea = RollBetween(ref h, 0.45f, 0.8f);
                d.Warm -= 0.3f;
            }
            else
            {
                sea = RollBetween(ref h, PolarCalmStart, 0.9f);
            }
        }
        else if (ocean)
        {
            // For example, OceanLevel 0.5 gives 0.45 + 0.25 = 0.7, minus up to 0.14, before the
            // layout-specific cuts below.
            sea = 0.45f + 0.5f * c.OceanLevel - RollBetween(ref h, 0f, 0.14f);
            if (chance < 0.2f)
            {
                sea -= LavaLimb;
            }
            else if (chance < 0.4f)
            {
                sea -= 0.12f;
            }
        }
        else
        {
            // Here the sea share is the ocean level itself, so 0.3 places the datum at the 30th
            // percentile of the sampled field.
            sea = c.OceanLevel;
        }
        // At full ocean level the sea is raised above every landmass.
        bool drown = !eyeball && c.OceanLevel >= 1f;
        // A drowned world first gets share 1, so LandTop - SeaLevel is the margin floor.
        // DrownTerra then keeps that gap while raising both values.
        PrepareTerraSea(c, d, drown ? 1f : sea);
        if (drown)
        {
            DrownTerra(d);
        }

        // These sums weigh each octave by its gain. For 3 octaves with gain 0.6, amplitude = 1.96
        // and floorScale = 1 + 1.2 + 1.44 = 3.64, a ratio of about 1.86.
        var amplitude = 0f;
        var gain = 1f;
        var floorScale = 0f;
        // One octave fewer than OctavesFor reports, but never fewer than one.
        int octaves = Math.Max(1, c.OctavesFor(d.NoiseFreq, 8) - 1);
        for (int i = 0; i < octaves; i++)
        {
            amplitude += gain;
            floorScale += gain * MathF.Pow(2f, i);
            gain *= d.NoiseGain;
        }

        // The coast band scales with pixel size, noise amplitude, frequency and the octave ratio
        // above. It is bounded to 0.0002–0.025.
        d.CoastBand = Math.Clamp(c.Pixel * d.NoiseAmp * d.NoiseFreq * floorScale / amplitude * 0.8f,
            0.0002f, 0.025f);
        // Colours and weather receive d after sea level, land top and coast band are set, and
        // continue the same h stream.
        PrepareTerraColours(c, d, ref h, eyeball);
        PrepareTerraWeather(c, d, ref h, eyeball);
    }

    /// <summary>
    /// Pick the datum by SHARE: rank a sample of the field (at the cheap preview octaves)
    /// and take the altitude standing below the asked fraction.
    /// </summary>
    static void PrepareTerraSea(Context c, TerraWorld d, float share)
    {
        // Fixed-size sample, so the sea datum depends only on the world and not on the image size.
        const int samples = 1024;
        var field = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            // The disc layout spreads the samples over equal areas on a golden-angle spiral out to
            // radius 0.98, with z lifting each point onto the front hemisphere.
            float ring = MathF.Sqrt((i + 0.5f) / samples) * 0.98f;
            float angle = TerraGoldenAngle * i;
            float x = ring * MathF.Cos(angle), y = ring * MathF.Sin(angle);
            float z = MathF.Sqrt(MathF.Max(0f, 1f - ring * ring));
            if (c.Sphere)
            {
                // Equal-area latitude stratification over the whole globe.
                y = 1f - (i + 0.5f) / samples * 2f;
                ring = MathF.Sqrt(MathF.Max(0f, 1f - y * y));
                x = ring * MathF.Cos(angle);
                z = ring * MathF.Sin(angle);
            }
            // Five octaves and fineFade 1, independent of the render's own octave count.
            field[i] = TerraField(c, d, x, y, z, 5, out _, out _, out _, out _, 1f);
        }
        Array.Sort(field);
        // Nearest-rank quantile, e.g. share 0.3 takes index round(306.9) = 307 of 0..1023, and
        // share 1 takes the highest sample.
        d.SeaLevel = field[(int)MathF.Round(Saturate(share) * (samples - 1))];
        // The land top sits near the highest sampled altitude, at least a
        // margin above the sea.
        const float topQuantile = 0.995f;
        // Index round(1017.885) = 1018, just under the maximum, so one outlier sample does not set
        // the land top.
        var top = field[(int)MathF.Round(topQuantile * (samples - 1))];
        // The land top is never less than TitanCoastDetail above the sea level.
        d.LandTop = MathF.Max(top, d.SeaLevel + TitanCoastDetail);
        // ShelfLevel starts at the sea level.
        d.ShelfLevel = d.SeaLevel;
    }

    /// <summary>
    /// Repeats PrepareTerra's drown test from stored art alone. It requires a terrestrial or ocean
    /// style and a finite OceanLevel, so NaN and infinities return false. The level is clamped to
    /// [0, 1] before the comparison.
    /// </summary>
    public static bool DrownsEveryContinent(BodyGeneratedArt art)
    {
        var kind = KindOf(art.Style);
        return (kind is StyleKind.Terrestrial or StyleKind.Ocean)
               && double.IsFinite(art.OceanLevel)
               && (float)Math.Clamp(art.OceanLevel, 0.0, 1.0) >= 1f;
    }

    static void DrownTerra(TerraWorld d)
    {
        // The landmasses are additive WEIGHTED domes, so their summed
        // weights bound every point's landmass part; the gap above it must
        // clear the worst relief noise with room to spare (depth signal).
        var maxWeight = 0f;
        for (int i = 0; i < d.BlobCount; i++)
        {
            // Negative (carving) weights can only lower the field, so only positive weights count
            // toward the bound.
            maxWeight += Math.Max(d.Blobs[i].Weight, 0f);
        }

        var landGap = d.LandTop - d.SeaLevel;
        // For example, weights 1.0, 0.85 and 0.85 with NoiseAmp 0.6 put the sea at 2.7 + 1.2 =
        // 3.9.
        d.SeaLevel = maxWeight + d.NoiseAmp * 2f;
        // Keeps the same land top to sea gap as before the lift.
        d.LandTop = d.SeaLevel + landGap;
    }

    // Diagnostics: the smallest depth of the sea over the sampled globe
    // (negative where land stands above it).
    internal static float TerraShallowestSea(BodyGeneratedArt art, int samples, int octaves)
    {
        // Builds a fresh context and runs the full Prepare, so the result matches what rendering
        // this art would compute.
        var c = new Context(art, null, DefaultSize, false, true);
        Prepare(c);
        // The cast throws unless Prepare stored a TerraWorld, so this applies only to
        // terrestrial-style art.
        var d = (TerraWorld)c.Data!;
        // With zero samples the loop is skipped and float.MaxValue comes back.
        float shallowest = float.MaxValue;
        for (int i = 0; i < samples; i++)
        {
            // Samples the whole globe on an equal-area golden-angle spiral, whatever c.Sphere
            // says.
            float y = 1f - (i + 0.5f) / samples * 2f;
            float ring = MathF.Sqrt(MathF.Max(0f, 1f - y * y));
            float angle = TerraGoldenAngle * i;
            var field = TerraField(c, d, ring * MathF.Cos(angle), y, ring * MathF.Sin(angle), octaves, out _, out _, out _, out _, 1f);
            shallowest = MathF.Min(shallowest, d.SeaLevel - field);
        }

        return shallowest;
    }

    // The terrestrial terrain field: additive blob landmasses plus fractal noise.
    static float TerraField(Context c, TerraWorld d, float x, float y, float z, int octaves,
        out float qx, out float qy, out float qz, out float smooth, float fineFade = 1f)
    {
        // aw and bw are two decorrelated 2-octave warps, taken from offset sets 0 and 1.
        var aw = TFbm(x * 1.1f + c.Ox(0), y * 1.1f + c.Oy(0), z * 1.1f + c.Oz(0), 2, 0.5f);
        var bw = TFbm(x * 1.1f + c.Ox(1), y * 1.1f + c.Oy(1), z * 1.1f + c.Oz(1), 2, 0.5f);
        // Secondary warp, sampled from a separate (offset) noise so the branching capes/inlets decorrelate from the fractal coastline.
        var ca = TNoise(x * 3.7f + c.Ox(2), y * 3.7f + c.Oy(2), z * 3.7f + c.Oz(2));
        var cb = TNoise(x * 3.7f + c.Ox(9), y * 3.7f + c.Oy(9), z * 3.7f + c.Oz(9));
        float wx = x + d.Warp * aw + d.CoastWarp * ca;
        float wy = y + d.Warp * bw + d.CoastWarp * cb;
        // z is warped by the difference of the two x/y warps, so no third warp noise has to be
        // sampled.
        float wz = z + d.Warp * (aw - bw) * 0.7f + d.CoastWarp * (ca - cb) * 0.7f;
        // Normalises the warped point so the dot product with a blob centre below is a cosine. The
        // 1e-6 keeps the division finite at the origin.
        var isr = 1f / MathF.Sqrt(wx * wx + wy * wy + wz * wz + 1e-6f);

        float smoothField = 0f;
        // The blob edges are jittered by the warp noise so coastlines leave
        // their circles.
        float edgeJitter = 0.45f * aw + 0.3f * ca;
        for (int i = 0; i < d.BlobCount; i++)
        {
            ref var b = ref d.Blobs[i];
            // Positive only inside the blob's cap, since the cosine exceeds CosR there. InvSpan
            // sets how fast the rise reaches 1, and the jitter moves the edge in or out.
            var rise = ((wx * b.X + wy * b.Y + wz * b.Z) * isr - b.CosR) * b.InvSpan + edgeJitter;
            if (rise <= 0f)
            {
                continue;
            }

            if (rise > 1f)
            {
                rise = 1f;
            }

            // Smoothstep of rise, e.g. 0.25 gives 0.0625 * 2.5 ≈ 0.156 and 0.5 gives 0.5, times a
            // weight that may be negative.
            smoothField += b.Weight * rise * rise * (3f - 2f * rise);
        }

        float freq = d.NoiseFreq;
        // The q outputs hand callers the warped octave-0 noise coordinates. smooth returns the
        // blob part alone.
        qx = wx * freq + c.Ox(3);
        qy = wy * freq + c.Oy(3);
        qz = wz * freq + c.Oz(3);
        smooth = smoothField;

        // The first min(octaves, 3) octaves sample the warped coordinates,
        // the finer ones the unwarped coordinates, faded by fineFade; every
        // octave steps both coordinate sets.
        int macro = Math.Min(octaves, 3);
        float sum = 0f, composite = 0f, amplitude = 1f;
        float mx = qx, my = qy, mz = qz;
        // The same offset set 3 as the warped coordinates, so the macro and fine octaves differ
        // only in warping.
        float fx = x * freq + c.Ox(3), fy = y * freq + c.Oy(3), fz = z * freq + c.Oz(3);
        for (int i = 0; i < octaves; i++)
        {
            sum += i < macro ? amplitude * Noise(mx, my, mz) : fineFade * amplitude * Noise(fx, fy, fz);
            composite += amplitude;
            amplitude *= d.NoiseGain;
            OctaveStep(ref mx, ref my, ref mz);
            OctaveStep(ref fx, ref fy, ref fz);
        }

        // Dividing by the summed amplitudes normalises the noise. With no octaves composite is 0
        // and only the blob field is returned.
        return smoothField + d.NoiseAmp * (composite > 0 ? sum / composite : 0f);
    }

    /// <summary>
    /// Returns the derivative of height * exp(-u²) with respect to t, where u = (t - centre) /
    /// width. Outside the cutoff window on u it returns zero.
    /// </summary>
    static float GaussSlope(float t, float centre, float width, float height)
    {
        float u = (t - centre) / width;
        if (u > CityMinimumCellPx || u < -3.2f)
        {
            return 0f; // the far tails carry no signal
        }

        return height * (-2f * u / width) * MathF.Exp(-u * u);
    }

    /// <summary>
    /// Each salt gets its own Dice stream, seeded with SeedFor(30 + salt). Only salt 0 lets the
    /// crater density bias the style roll.
    /// </summary>
    static AirlessWorld BuildAirless(Context c, Rgb highland, Rgb mare, Rgb bright, int salt)
    {
        var dice = new Dice(c.SeedFor(30 + salt));
        var w = new AirlessWorld();
        var roll = dice.Unit01();
        if (salt == 0)
        {
            if (c.Craters < 0.45f)
            {
                // For a roll between 0 and 1, this maps sparse cratering into [0.32, 0.76) and
                // dense cratering (below) into [0.76, 1).
                roll = 0.32f + roll * 0.44f;
            }
            else if (c.Craters > 0.8f)
            {
                roll = 0.76f + roll * 0.24f;
            }
        }

        // Threshold chain. For example, 0.65 gives kind 4 and 0.9 gives kind 7, provided the roll
        // clears the first shared-constant threshold.
        w.Kind = roll < TerraRidgeShare ? 0
            : roll < 0.32f ? 1
            : roll < 0.48f ? 2
            : roll < 0.6f ? 3
            : roll < 0.68f ? 4
            : roll < 0.76f ? 5
            : roll < 0.84f ? 6
            : roll < 0.92f ? 7 : 8;
        // Every base value below is drawn for every kind. The switch redraws some of them
        // afterwards, so the base sequence never shifts.
        w.BaseFrequency = dice.Range(1.5f, 2.9f);
        var skew = dice.Range(IceLayoutShare, CycloneTwistFade);
        float densityFalloff = dice.Range(0.97f, CycloneTwistFade);
        w.SizeSkew = dice.Range(0f, 0.9f);
        w.DepthScale = dice.Range(IceLayoutShare, 1.2f);
        w.FreshShare = dice.Range(0.14f, BadlandsReliefLimit); // share of fresh craters
        // Lava flooding of crater interiors.
        w.FloodShare = dice.Range(0f, 0.55f);
        // Complex craters: big fresh bowls get a central uplift.
        w.ComplexRadius = dice.Range(CycloneRadius, 0.09f);
        // A stamp's own ejecta blanket.
        w.EjectaGain = dice.Range(0.6f, 1f);
        // Irregular crater margins.
        w.Irregular = dice.Range(0.5f, CycloneTwistFade);
        w.Hills = dice.Range(0.05f, TitanHemisphereContrast);
        // The continuous low-frequency relief the cratering is superimposed on.
        w.Plains = dice.Range(0f, TitanSeaDepth);
        w.PlainsFrequency = dice.Range(0.9f, 1.9f);
        w.Wrinkles = dice.Range(0f, 0.5f);
        // Sinuous rilles: narrow channels cutting the maria.
        w.Rilles = dice.Chance(0.4f) ? dice.Range(0.3f, 1f) : 0f;
        // Where the dark mare sit: the LOW part of the macro field only.
        w.MareMax = dice.Range(0.3f, 0.6f);
        w.MareFrequency = dice.Range(1f, 2.1f);
        // Warp of the mare boundaries.
        w.MareWarp = dice.Range(0.2f, 0.6f);
        w.Contrast = dice.Range(0.7f, 1f);
        w.BasinMare = dice.Range(0.9f, CycloneTwistFade);
        // Only kind 5 has a nearside/farside dichotomy.
        w.Dichotomy = 0f;
        w.Mottle = dice.Range(0.6f, CycloneTwistFade);
        w.HueAmount = dice.Range(0.02f, 0.07f);
        w.Grain = dice.Range(0.02f, 0.06f);
        // Ejecta rays: length, base count and count per crater share.
        w.RayLength = dice.Range(10f, BadlandsCliffLimit);
        w.RayBase = dice.Range(0f, CycloneTwistFade);
        w.RayPerCrater = dice.Range(1f, 3.4f);
        // Kinds that do not redraw the basin count keep this 7% chance of a single basin.
        int basinCount = dice.Chance(0.07f) ? 1 : 0;
        float basinRadius = dice.Range(0.2f, 0.42f);
        float basinFlood = dice.Range(0.3f, 1f);
        int scarpCount = 0;
        // Rings of 0, 1 or 2 for a unit roll.
        int basinRings = (int)(dice.Unit01() * 2.99f);
        // Kind 0 keeps the base draws. Each case overrides a subset, and the extra draws it
        // consumes shift everything drawn after the switch.
        switch (w.Kind)
        {
            case 1:
                w.Plains = dice.Range(0.45f, 0.85f);
                w.Contrast = dice.Range(TitanHemisphereContrast, 0.5f);
                // much older, scarred surface: flooded basins and scarps
                w.MareMax = dice.Range(0.4f, 0.7f);
                // 3 to 7 scarps for a unit roll.
                scarpCount = 3 + (int)(dice.Unit01() * 4.99f);
                // When basins occur there are 1 or 2, e.g. u = 0.6 gives 1 + (int)1.19 = 2.
                basinCount = dice.Chance(0.7f) ? 1 + (int)(dice.Unit01() * 1.99f) : 0;
                basinFlood = dice.Range(0.6f, 1f);
                w.Wrinkles = dice.Range(0.2f, 0.5f);
                w.RayBase = dice.Range(1f, BoulderReach);
                skew = dice.Range(0.8f, 1.2f);
                w.FloodShare *= 0.5f;
                break;
            case 2:
                // basins carry 1-2 rings
                skew = dice.Range(1f, 1.5f);
                densityFalloff = dice.Range(1f, BadlandsChroma);
                w.Plains = 0f;
                w.Contrast = dice.Range(0.12f, TitanSeaDepth);
                w.FreshShare = dice.Range(0.3f, 0.5f);
                w.EjectaGain = dice.Range(1f, 1.5f);
                w.Wrinkles = 0f;
                w.Rilles = 0f;
                // no lava flooding
                w.FloodShare = 0f;
                basinCount = dice.Chance(0.4f) ? 1 : 0;
                basinFlood = 0f;
                basinRings = 1 + (int)(dice.Unit01() * 1.99f);
                w.RayBase = dice.Range(0f, 0.8f);
                break;
            case 3:
                skew = dice.Range(TitanHemisphereContrast, 0.55f);
                w.Plains = dice.Range(0.5f, 0.9f);
                w.MareMax = dice.Range(0.55f, 0.85f);
                w.Wrinkles = dice.Range(0.55f, 1f);
                w.Rilles = dice.Range(0.4f, 1f);
                w.Contrast = dice.Range(0.55f, 0.95f);
                w.BaseFrequency = dice.Range(GiantCellFrequency, BoulderReach);
                w.Hills = dice.Range(0.3f, 0.5f);
                w.Mottle = dice.Range(CycloneTwistFade, 2f);
                break;
            case 4:
                // Two basins only when u * 1.2 reaches 1, i.e. u ≥ 0.834. Otherwise one.
                basinCount = 1 + (int)(dice.Unit01() * 1.2f);
                basinRadius = dice.Range(0.4f, 0.6f);
                basinFlood = dice.Range(0.5f, 1f);
                basinRings = 1 + (int)(dice.Unit01() * 1.99f);
                skew = dice.Range(0.5f, 0.8f);
                w.Wrinkles = dice.Range(0.3f, 0.8f);
                break;
            case 5:
                w.Dichotomy = dice.Range(0.9f, 1.5f);
                w.MareMax = dice.Range(0.5f, IceLayoutShare);
                w.Contrast = dice.Range(0.65f, 1f);
                basinCount = dice.Chance(0.4f) ? 1 : 0;
                break;
            case 6:
                densityFalloff = dice.Range(1.2f, 1.42f);
                skew = dice.Range(0.45f, 0.8f);
                w.BaseFrequency = dice.Range(BoulderReach, CityMinimumCellPx);
                w.SizeSkew = dice.Range(0.6f, 1f);
                w.Plains = 0f;
                w.Contrast = dice.Range(0.2f, 0.5f);
                w.Grain = dice.Range(0.05f, 0.09f);
                basinCount = dice.Chance(0.3f) ? 1 : 0;
                break;
            case 7:
                // Wear is set only for kind 7.
                w.Wear = dice.Range(0.6f, 0.9f);
                skew = dice.Range(1f, 1.5f);
                w.FreshShare = dice.Range(0.05f, 0.12f);
                w.RayBase = 0f;
                w.RayPerCrater = 0f;
                w.Contrast = dice.Range(0.3f, 0.6f);
                w.Hills = dice.Range(TitanHemisphereContrast, 0.45f);
                // Kept through the later RimWidth step, which preserves kind 7's own value.
                w.RimWidth = dice.Range(1f, 1.6f);
                basinCount = dice.Chance(0.3f) ? 1 : 0;
                break;
            case 8:
                // Youth is set only for kind 8.
                w.Youth = dice.Range(0.4f, 0.7f);
                skew = dice.Range(TitanSeaDepth, 0.65f);
                w.FreshShare = dice.Range(0.4f, 0.6f);
                w.RayBase = dice.Range(3f, 4.5f);
                w.RayPerCrater = dice.Range(1f, 2f);
                w.RayLength = dice.Range(20f, 36f);
                w.EjectaGain = dice.Range(1.2f, 1.7f);
                w.Contrast = dice.Range(0.45f, 0.8f);
                break;
        }

        // The size spectrum: count the levels from the base frequency upward
        // until a level's size would fall under 2.4 pixels.
        float start = 0.29f;
        int levels = 0;
        // Counts the crater size levels, up to 9. For example, BaseFrequency 2 and Pixel 0.002
        // give sizes 72.5, 45.3, …, 2.70, 1.69 px, so 8 levels qualify.
        for (float f = w.BaseFrequency; levels < 9 && start / f / c.Pixel >= 2.4f; levels++, f *= 1.6f)
        {
        }
        // At least one level is kept even when the base size is already under 2.4 px.
        w.Levels = Math.Max(levels, 1);
        float rarity = dice.Range(0.6f, BoulderReach);
        float density = 1f;
        // All nine entries are filled whatever Levels is. Density compounds by densityFalloff per
        // level.
        for (int i = 0; i < 9; i++)
        {
            // The two coarsest levels carry their own rarity.
            w.LevelDensity[i] = skew * density * (i < 2 ? rarity : 1f);
            // Deeper burial for the smaller (older) generations.
            float age = 0.2f + i * 0.17f;
            // The raw age reaches 1 between i = 4 (0.88) and i = 5 (1.05).
            w.LevelBury[i] = Saturate(age);
            density *= densityFalloff;
        }

        // At most four basins are generated.
        var flood = new AirlessBasin[Math.Min(basinCount, 4)];
        for (int i = 0; i < flood.Length; i++)
        {
            var angle = dice.Range(0f, 2f * MathF.PI);
            var distance = MathF.Sqrt(dice.Unit01()) * 0.95f;
            if (i > 0)
            {
                // Later basins sit on the far side of the first, since atan2(-y, -x) points
                // opposite it, within ±0.4 rad and at 0.55–0.85 out.
                angle = MathF.Atan2(-flood[0].Y, -flood[0].X) + dice.Range(-0.4f, 0.4f);
                distance = dice.Range(0.55f, 0.85f);
            }

            flood[i] = new AirlessBasin
            {
                X = MathF.Cos(angle) * distance,
                Y = MathF.Sin(angle) * distance,
                Radius = (i == 0 ? basinRadius : basinRadius * 0.55f) * dice.Range(0.7f, 1.05f),
                Flood = dice.Chance(IceLayoutShare) ? basinFlood * dice.Range(0.7f, 1f) : 0f,
                Depth = dice.Range(0.06f, 0.12f),
                Phase = dice.Range(0f, 2f * MathF.PI),
                Rings = Math.Clamp(basinRings + (dice.Chance(0.3f) ? -1 : 0), 0, 3),
            };
        }

        // Caches each basin's phase sine and cosine and maps its plane position to a surface
        // centre after every basin is placed.
        for (int i = 0; i < flood.Length; i++)
        {
            flood[i].CosPhase = MathF.Cos(flood[i].Phase);
            flood[i].SinPhase = MathF.Sin(flood[i].Phase);
            PlaneCentre(c, flood[i].X, flood[i].Y,
                out flood[i].CentreX, out flood[i].CentreY, out flood[i].CentreZ);
        }

        w.Basins = flood;
        var cuts = new AirlessScarp[scarpCount];
        for (int i = 0; i < scarpCount; i++)
        {
            // A scarp is a planar cut through the surface, given by an axis and an offset.
            var ax = dice.Range(-1f, 1f);
            var ay = dice.Range(-1f, 1f);
            // The z part is kept between the two constants' magnitudes with a random sign, so the
            // axis always has a z component.
            var az = dice.Range(TitanHemisphereContrast, IceLayoutShare) * (dice.Chance(0.5f) ? 1f : -1f);
            // Normalises the axis, with a floor on the length against division by zero.
            var invRoot = 1f / MathF.Max(MathF.Sqrt(ax * ax + ay * ay + az * az), 0.001f);
            cuts[i] = new AirlessScarp
            {
                AxisX = ax * invRoot,
                AxisY = ay * invRoot,
                AxisZ = az * invRoot,
                Offset = dice.Range(-0.7f, 0.7f),
                Width = dice.Range(0.006f, 0.012f),
                Strength = dice.Range(0.5f, 1f),
                PatchX = dice.Range(0f, 40f),
                PatchY = dice.Range(0f, 40f),
                PatchZ = dice.Range(0f, 40f),
            };
        }

        w.Scarps = cuts;
        w.RimHeight = dice.Range(0.02f, 0.085f);
        float rimWidth = dice.Range(0.6f, CycloneTwistFade);
        // The shared rimWidth is drawn even for kind 7, which keeps its own value, so the draw
        // sequence stays aligned.
        w.RimWidth = w.Kind == 7 ? w.RimWidth : rimWidth;
        // Optional terraces on the crater walls.
        w.Terraces = dice.Chance(0.5f) ? dice.Range(0.4f, 1.2f) : 0f;
        w.PeakHeight = dice.Range(0.02f, TitanCoastDetail);
        // Tone and bright terrain.
        w.Tone = dice.Range(0.12f, CapEdgeReachSwing);
        w.BrightTerrain = dice.Chance(0.5f) ? dice.Range(0.3f, 0.85f) : 0f;
        w.BrightLevel = dice.Range(0.05f, 0.3f);
        w.BasinTone = dice.Range(0.2f, 0.6f);
        w.DepthScale *= dice.Range(0.65f, 1.45f);
        w.RayBase += dice.Range(0f, 1.2f);
        // inherited shifts red against blue and gravityWarmth shifts green. Mare uses the opposite
        // signs at 0.8 of the red shift, and bright uses half the red shift with no green.
        float inherited = dice.Range(-1f, 1f);
        float gravityWarmth = dice.Range(-0.5f, 0.5f);
        w.WarmX = inherited;
        w.WarmZ = gravityWarmth;
        var hue = w.HueAmount;
        w.Highland = Tint(highland, inherited * hue, gravityWarmth * hue);
        w.Mare = Tint(mare, -inherited * hue * 0.8f, -gravityWarmth * hue);
        w.Bright = Tint(bright, inherited * hue * 0.5f, 0f);
        return w;
    }

    /// <summary>
    /// Scales the channels, e.g. warm 0.05 and green 0 give R×1.05, G×0.9925 and B×0.95, then
    /// clamps.
    /// </summary>
    static Rgb Tint(Rgb colour, float warm, float green)
    {
        return new Rgb(colour.R * (1f + warm), colour.G * (1f + green - warm * 0.15f),
            colour.B * (1f - warm)).Clamped();
    }

    /// <summary>
    /// Number of rayed craters, e.g. RayBase 2.3 with Craters 0.5 and RayPerCrater 3 gives
    /// round(3.8) = 4, capped at 6. All the ray arrays are parallel and indexed by ray.
    /// </summary>
    static void BuildRays(Context c, AirlessWorld w)
    {
        int want = Math.Min(6, (int)MathF.Round(w.RayBase + c.Craters * w.RayPerCrater));
        c.Rays = new RayCrater[want];
        c.RayCount = want;
        w.RayExtent = new float[want];
        w.RayStrength = new float[want];
        w.RayFrequency = new float[want];
        w.RaySector = new float[want];
        w.RayHalo = new float[want];
        w.RayDirection = new float[want];
        // Rays use their own Next/Unit hash chain, separate from the dice stream in BuildAirless.
        var seed = c.SeedFor(IceLineaMaximum);
        for (int i = 0; i < want; i++)
        {
            seed = Next(seed);
            float x = (Unit(seed) * 2f - 1f) * IceLayoutShare;
            seed = Next(seed);
            float y = (Unit(seed) * 2f - 1f) * IceLayoutShare;
            // z stays at least √0.05, keeping the point on the front face before normalisation.
            float z = MathF.Sqrt(MathF.Max(0.05f, 1f - x * x - y * y));
            float inv = 1f / MathF.Sqrt(x * x + y * y + z * z);
            x *= inv; y *= inv; z *= inv;
            UnfoldFront(c.Sphere, ref x, ref y, ref z);

            // (z, 0, -x) is perpendicular to the centre direction, and crossing the centre with it
            // gives t2, which completes an orthonormal frame for a unit centre.
            float t1x = z, t1y = 0f, t1z = -x;
            var invT = 1f / MathF.Max(MathF.Sqrt(t1x * t1x + t1z * t1z), 0.0001f);
            t1x *= invT; t1z *= invT;
            float t2x = y * t1z - z * t1y;
            float t2y = z * t1x - x * t1z;
            float t2z = x * t1y - y * t1x;
            seed = Next(seed);
            // Crater radius 0.016–0.046.
            float radius = 0.016f + Unit(seed) * 0.03f;
            seed = Next(seed);
            c.Rays[i] = new RayCrater
            {
                X = x, Y = y, Z = z, Radius = radius,
                T1X = t1x, T1Y = 0f, T1Z = t1z,
                T2X = t2x, T2Y = t2y, T2Z = t2z,
                Phase = Unit(seed) * 50f,
            };
            seed = Next(seed);
            // The ray extent is the radius times RayLength, scaled by 0.6–1.4.
            w.RayExtent[i] = radius * w.RayLength * (0.6f + 0.8f * Unit(seed));
            seed = Next(seed);
            w.RayStrength[i] = 0.6f + 0.4f * Unit(seed);
            seed = Next(seed);
            w.RayFrequency[i] = 1.2f + 4.5f * Unit(seed);
            seed = Next(seed);
            // About half the rays are confined to a sector; the rest stay radial.
            w.RaySector[i] = Unit(seed) < 0.5f ? 0f : 0.6f + 0.9f * Unit(Next(seed));
            seed = Next(Next(seed));
            w.RayHalo[i] = 0.15f + 0.6f * Unit(seed);
            // The ray bearing lies in [-π, π).
            w.RayDirection[i] = (Unit(Next(seed)) * (2f * MathF.PI)) - MathF.PI;
        }
    }
}
