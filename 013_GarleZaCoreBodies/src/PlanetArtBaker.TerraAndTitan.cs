/*
 * Paints the surface and weather of planets: earth-like worlds (clouds, cyclones, sea glint, limb
 * haze), hazy moons (plains, highlands, channels, seas, lakes, impact basins, mountain ranges) and
 * polar vortices. The prepare methods roll every parameter from a seed into a TerraWorld or
 * TitanGroundData, and the painters then read those values for each point. PrepareTerraWeather
 * must fill the cyclone array and cloud settings before TerraCloud or TerraFinish use them, and
 * PrepareTitanGround must run before TitanGround. TitanSeaLevelAt is shared by the painter and by
 * TitanPaintedSeaShare, so both judge sea against the same sea line.
 */
using System;
using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>
    /// Lays clouds, their shadows and the sea glint over an earth-like surface colour,
    /// then adds the limb haze.
    /// </summary>
    private static Rgb TerraFinish(Context c, TerraWorld d, float x, float y, float z, Rgb colour, float water, float cap, float cloudScale = 1f)
    {
        // With these defaults a world without clouds gets no cloud mix, and the glint's (1 -
        // cloud) factor stays at 1.
        float cloud = 0f;
        float cloudTone = 1f;
        if (d.CloudCover > 0.01f && cloudScale > 0.01f)
        {
            // The octave count comes from c.OctavesFor at 1.3 times the horizontal cloud
            // frequency, and the density is then scaled by cloudScale.
            cloud = TerraCloud(c, d, x, y, z, c.OctavesFor(d.FreqX * 1.3f, 5), out cloudTone) * cloudScale;
            if (c.GlobalLight)
            {
                // The shadow is the same cloud field sampled at a point shifted by (-0.018,
                // +0.024) with only 3 octaves. A full shadow of 1 leaves 80% of the colour.
                float shadow = TerraCloud(c, d, x - 0.018f, y + 0.024f, z, 3, out _) * cloudScale;
                colour *= 1f - 0.2f * shadow;
            }
        }
        // Glint appears only on mostly-water points (water above 0.5), and only under global
        // light.
        if (water > 0.5f && d.Glint > 0f && c.GlobalLight)
        {
            // The exponent is zero where the point's dot product with the glint direction reaches
            // 1, giving full glint there. A dot product of 0.9 gives exp(-0.1 *
            // TerraGlintSharpness).
            float glint = MathF.Exp((x * TerraGlintX + y * 0.33f + z * TerraGlintZ - 1f) * TerraGlintSharpness);
            // Faint glints are skipped before the roughness noise is evaluated.
            if (glint > 0.01f)
            {
                float roughness = 0.5f + 0.5f * TNoise(x * 14f + c.Ox(11), y * 14f + c.Oy(11), z * 14f + c.Oz(11));
                // An ice cap or full cloud removes the glint. Roughness 0.7 with GlintRough 0.3
                // gives a clamped factor of 0.5.
                glint *= 0.7f * d.Glint * (1f - cap) * (1f - cloud) * Math.Clamp(roughness + d.GlintRough - 0.5f, 0f, 1f);
                colour = Rgb.Mix(colour, TerraGlintWarm, glint);
            }
        }
        if (cloud > 0f)
        {
            // Clouds go on after the glint, so they also cover it. Their colour runs from
            // CloudShade to CloudTop by tone, and is laid over the surface by density.
            colour = Rgb.Mix(colour, Rgb.Mix(d.CloudShade, d.CloudTop, cloudTone), cloud);
        }
        // The limb pass runs last, so it also darkens and hazes the clouds.
        return TerraLimb(c, d, colour, x, y, z);
    }

    /// <summary>Darkens the limb and mixes in the sky colour near the rim.</summary>
    private static Rgb TerraLimb(Context c, TerraWorld d, Rgb colour, float x, float y, float z)
    {
        colour *= Limb(c, z, 0.14f);
        // The fourth power keeps the rim narrow. Facing 0.5 gives 0.0625, and Facing 0.9 gives
        // 0.0001, which falls under the cutoff below.
        float rim = MathF.Pow(1f - Facing(c, z), 4f);
        if (rim < 0.003f)
        {
            // Near the centre of the disc the sky mix is skipped, but the colour is still clamped.
            return colour.Clamped();
        }
        // The normalised (x, y) direction is dotted with (-0.6, 0.8). The rim toward that side
        // reaches 1 after Saturate, and the opposite side gets 0.05. The Max guard avoids dividing
        // by zero at the centre. Without global light the value is a flat 0.6.
        float lit = c.GlobalLight
            ? Saturate(0.55f + 0.5f * (x * -0.6f + y * 0.8f) / MathF.Max(MathF.Sqrt(x * x + y * y), 0.001f))
            : 0.6f;
        // The sky colour is scaled between 35% and 100% and mixed in at no more than 40%; rim 0.5
        // gives a 0.2 mix.
        return Rgb.Mix(colour, d.Sky * (0.35f + 0.65f * lit), Saturate(rim * 0.4f)).Clamped();
    }

    /// <summary>
    /// Multiplies the point by the fixed 3x3 Turn matrix in place.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Turn(ref float x, ref float y, ref float z)
    {
        float turnedX = TurnXX * x + TurnXY * y + TurnXZ * z;
        float turnedY = TurnYX * x + TurnYY * y + TurnYZ * z;
        float turnedZ = TurnZX * x + TurnZY * y + TurnZZ * z;
        // All three results are computed before any is written back, because each one needs the
        // original x, y and z.
        x = turnedX;
        y = turnedY;
        z = turnedZ;
    }

    private static float TNoise(float x, float y, float z)
    {
        // Forwards unchanged to Noise.
        return Noise(x, y, z);
    }

    private static float TFbm(float x, float y, float z, int octaves, float gain = 0.5f)
    {
        // Forwards to Fbm, with a default gain of 0.5.
        return Fbm(x, y, z, octaves, gain);
    }

    /// <summary>Ridged multi-octave noise over a turned copy of the point.</summary>
    private static float TRidged(float x, float y, float z, int octaves)
    {
        // Turning first makes this field sample a different orientation than unturned Noise calls
        // at the same coordinates.
        Turn(ref x, ref y, ref z);
        float sum = 0f;
        float amplitude = 1f;
        float total = 0f;
        float weight = 1f;
        for (int octave = 0; octave < octaves; octave++)
        {
            float n = Noise(x, y, z);
            // A smoothed absolute value: n = 0 gives sqrt(0.0144) - 0.12 = 0, so the result is 1.
            // n = ±1 gives about 0.887, so the result is about 0.113. Crests sit on the noise's
            // zero crossings and are rounded rather than creased.
            n = 1f - (MathF.Sqrt(n * n + 0.0144f) - 0.12f);
            // Squaring sharpens the crests: 0.113 drops to about 0.013.
            n *= n;
            n *= weight;
            // This octave's value weights the next one, so finer ridges only grow on existing
            // crests. A crest of 1 gives full weight through 1.6 clamped to 1.
            weight = Math.Clamp(n * 1.6f, 0f, 1f);
            sum += amplitude * n;
            total += amplitude;
            amplitude *= 0.5f;
            OctaveStep(ref x, ref y, ref z);
        }
        // The sum is normalised by the total amplitude, which is 1.75 for 3 octaves. Zero octaves
        // gives 0.
        return total > 0f ? sum / total : 0f;
    }

    /// <summary>Rolls the ground parameters of a hazy moon from its seed.</summary>
    private static TitanGroundData PrepareTitanGround(Context c, float frequency, float patchAmp, int layout, float asymmetry)
    {
        // The state is seeded from the context, so the same art always rolls the same ground. Each
        // Range call advances it, so the order of the calls below decides which draw lands in
        // which field.
        uint state = c.SeedFor(37);
        float Range(float min, float max)
        {
            state = Next(state);
            return min + (max - min) * Unit(state);
        }
        // SeaAmount is capped at 0.85: patchAmp 0.2 gives 0.75, and 0.4 gives 0.85. Pole is -1
        // only for a negative asymmetry, so zero gives +1.
        TitanGroundData ground = new TitanGroundData
        {
            Frequency = frequency,
            SeaAmount = MathF.Min(0.85f, 0.55f + patchAmp),
            Pole = asymmetry < 0f ? -1f : 1f,
            Layout = layout,
            Streaks = Range(0.03f, 0.18f),
            Plains = Range(0.15f, 0.55f),
            Highland = Range(0.25f, 0.7f),
            HighlandLevel = Range(-0.08f, 0.22f),
            Ridges = Range(0.15f, 0.4f),
            Channels = Range(0.1f, 0.5f),
            Lakes = Range(0f, 0.75f),
            Deposits = Range(0.1f, 0.35f),
            Relief = Range(0.35f, 0.6f),
            DuneComb = Range(0.03f, 0.08f),
            SeaBias = Range(-0.1f, 0.17f),
            LakeFrequency = Range(4f, 8.5f),
            Detail = Range(0.75f, 1.6f),
        };
        // For a draw in [0, 1), the truncated value 0 to 9 taken mod 3 gives style 0 for 0, 3, 6
        // and 9. Styles 1 and 2 each get three of the ten values.
        ground.Terrain = (int)(Range(0f, 1f) * 10f) % 3;
        if (ground.Terrain == 1)
        {
            ground.SeaBias += TitanBasinsSeaBias;
            // Gives 2 to 6 basins, so every Basin array must hold at least six entries.
            ground.BasinCount = 2 + (int)Range(0f, 4.99f);
            for (int basin = 0; basin < ground.BasinCount; basin++)
            {
                // The square root spreads centres evenly by area over a disc of radius 0.72. z
                // then puts each centre on the front of the sphere, with z at least about 0.69.
                float spread = 0.72f * MathF.Sqrt(Range(0f, 1f));
                float angle = Range(0f, 6.2831855f);
                ground.BasinX[basin] = spread * MathF.Cos(angle);
                ground.BasinY[basin] = spread * MathF.Sin(angle);
                ground.BasinZ[basin] = MathF.Sqrt(1f - spread * spread);
                // The first basin is always the large one; the others stay small.
                ground.BasinRadius[basin] = basin == 0 ? Range(0.26f, 0.44f) : Range(0.09f, 0.24f);
                bool large = ground.BasinRadius[basin] > 0.2f;
                // A basin over radius 0.2 floods with chance 0.65 (floor 0.45 to 0.9), a smaller
                // one with chance 0.35 (0.45 to 0.7), and otherwise the floor is 0 to 0.15. This
                // branch decides which Range call is made, so later draws depend on it.
                ground.BasinFloor[basin] = Range(0f, 1f) < (large ? 0.65f : 0.35f) ? Range(0.45f, large ? 0.9f : 0.7f) : Range(0f, 0.15f);
                // Inner rings are only given to basins over radius 0.2.
                ground.BasinRings[basin] = large ? Range(0f, 0.7f) : 0f;
            }
        }
        else if (ground.Terrain == 2)
        {
            ground.SeaBias += TitanRangesSeaBias;
            // Half a turn is enough, because a line of ranges looks the same in both directions.
            float angle = Range(0f, 3.1415927f);
            ground.RangeCos = MathF.Cos(angle);
            ground.RangeSin = MathF.Sin(angle);
            ground.RangeFrequency = Range(1.7f, 3.2f);
            ground.RangeAmount = Range(0.6f, 0.95f);
        }
        return ground;
    }

    /// <summary>Paints plains, highlands, channels, seas, lakes and relief onto a hazy moon.</summary>
    private static Rgb TitanGround(Context c, TitanGroundData g, Rgb[] pal, Rgb colour, float x, float y, float z, float qx, float qy, float rx, float n1)
    {
        // TitanSeaLevelAt computes the same product, so both work in the same noise space.
        float frequency = g.Frequency * g.Detail;
        int octaves = c.OctavesFor(frequency, 5);
        // The detail octaves are requested at 3.7 times the frequency, matching the scale of the
        // detail noise inside TitanSeaLevelAt.
        float sea = TitanSeaLevelAt(c, g, x, y, z, qx, qy, rx, octaves, c.OctavesFor(frequency * 3.7f, 3),
            out float gx, out float gy, out float gz, out float ground, out float tongues, out float detail, out float dunes);
        // The step is 1.5 pixels, but at least 0.02, and it is scaled by frequency because gx, gy
        // and gz are already in noise space.
        float step = MathF.Max(1.5f * c.Pixel, 0.02f) * frequency;
        // The neighbour is sampled toward (-0.6, 0.8), the same light direction used for the limb.
        // It uses the same octaves and 0.55 gain as the ground value, so the difference measures
        // slope and not a mismatch between two fields.
        float beside = Fbm(gx - 0.6f * step, gy + 0.8f * step, gz, octaves, 0.55f);
        float slope = Math.Clamp((ground - beside) / step * 0.12f, -1f, 1f);
        // The coast blend is at least 0.09 wide and grows with pixel size, so coasts stay soft at
        // low resolution.
        float edge = MathF.Max(0.09f, 2f * c.Pixel * frequency);
        float seaShare = SmoothStep(0f, edge, sea);
        float land = 1f - seaShare;
        // The first factor runs from 0.55 at no cloud to 0.9 from Clouds of 0.3 up; Clouds 0.15
        // gives 0.725. The second fades ground detail toward the limb.
        float shown = (0.55f + 0.34999996f * Saturate(c.Clouds / 0.3f)) * SmoothStep(0.05f, 0.6f, Facing(c, z));
        float broad = Fbm(gx * 0.55f + 5.1f, gy * 0.55f + 1.7f, gz * 0.55f + 9.2f, 3, 0.5f);
        // Plains follow negative broad values. They are limited to land when they are mixed below.
        float plains = SmoothStep(0f, 0.4f, -broad) * g.Plains;
        float highland = SmoothStep(g.HighlandLevel, g.HighlandLevel + 0.22f, broad) * land;
        colour = Rgb.Mix(colour, pal[1], plains * shown * land);
        colour = Rgb.Mix(colour, pal[5], highland * g.Highland * shown);
        // The Ridged call is skipped where highland barely shows.
        if (highland > 0.02f)
        {
            float ridges = Ridged(gx * 3.1f + 2.3f, gy * 3.1f + 6.1f, gz * 3.1f + 0.7f, c.OctavesFor(frequency * 3.1f, 3));
            // Ridge values above 0.45 brighten the colour and lower values darken it.
            colour *= 1f + g.Ridges * (ridges - 0.45f) * highland * shown;
        }
        if (g.Terrain == 2)
        {
            // Ranges are painted before channels, coasts and seas, so those cover them.
            colour = TitanRanges(c, g, pal, colour, x, y, z, ground, broad, land * shown);
        }
        // 1 - |noise| peaks along the noise's zero lines. Adding ground to the x coordinate bends
        // those lines.
        float channel = 1f - MathF.Abs(Noise(gx * 4.3f + 1.4f + 0.5f * ground, gy * 4.3f + 7.7f, gz * 4.3f + 3.9f));
        // Channels are kept thin by the 0.955 to 0.99 band, and appear only on land a little below
        // the sea line. The last factor depends on how much channel-noise scale one pixel covers,
        // so channels fade on coarse renders.
        float channels = SmoothStep(0.955f, 0.99f, channel) * SmoothStep(-0.3f, -0.03f, sea) * land * SmoothStep(0.5f, 0.12f, c.Pixel * frequency * 4.3f);
        colour = Rgb.Mix(colour, pal[2], channels * g.Channels * shown);
        // A deposit band on land just short of the sea line, from -0.1 to -0.02.
        float shore = SmoothStep(-0.1f, -0.02f, sea) * land;
        colour = Rgb.Mix(colour, pal[5], shore * g.Deposits * shown);
        float depth = SmoothStep(0f, TitanSeaDepth, sea);
        // Sea colour runs from a lightened shallow shade at the coast to a shaded deep shade at
        // TitanSeaDepth, with dunes, n1 and detail adding texture.
        Rgb seaColour = Rgb.Mix(pal[2].Lighter(TitanShallowLift), pal[2] * TitanDeepShade, depth) * (1f + g.DuneComb * dunes + 0.05f * n1 + 0.14f * detail);
        // Because shown is at most 0.9 and SeaAmount at most 0.85, sea covers at most about 77% of
        // the ground colour.
        colour = Rgb.Mix(colour, seaColour, seaShare * shown * g.SeaAmount);
        if (g.Lakes > 0.05f)
        {
            // Multiplying by Pole puts the lake district at the southern pole when Pole is -1.
            float polar = SmoothStep(0.25f, 0.7f, y * g.Pole);
            if (polar > 0f)
            {
                float lakeFrequency = g.LakeFrequency;
                float lakeNoise = Noise(gx * lakeFrequency + 9.4f, gy * lakeFrequency + 0.9f, gz * lakeFrequency + 6.6f);
                // Lakes start at noise 0.3, with an edge that widens with pixel size in the same
                // way as the coast.
                float lakes = SmoothStep(0.3f, 0.3f + MathF.Max(0.05f, 2f * c.Pixel * frequency * lakeFrequency), lakeNoise) * polar * land;
                colour = Rgb.Mix(colour, pal[2] * TitanDeepShade, lakes * g.Lakes * shown);
            }
        }
        // Slope shading is cut by 75% on full sea.
        colour *= 1f + g.Relief * slope * shown * (1f - 0.75f * seaShare);
        if (g.Terrain != 1)
        {
            return colour;
        }
        // The tongues value is passed on as the basins' wear.
        return TitanBasins(g, pal, colour, x, y, z, ground, tongues, n1, shown);
    }

    /// <summary>Paints the impact basins: flooded floors, rims, inner rings and ejecta.</summary>
    private static Rgb TitanBasins(TitanGroundData g, Rgb[] pal, Rgb colour, float x, float y, float z, float ground, float worn, float lumps, float shown)
    {
        // Basins are painted in index order, so a later basin paints over an earlier one where
        // they overlap.
        for (int basin = 0; basin < g.BasinCount; basin++)
        {
            float dx = x - g.BasinX[basin];
            float dy = y - g.BasinY[basin];
            float dz = z - g.BasinZ[basin];
            float radius = g.BasinRadius[basin];
            float squared = dx * dx + dy * dy + dz * dz;
            // Points more than 2.02 radii away are rejected on the squared distance, before any
            // square root.
            float reach = radius * 2.02f;
            if (squared >= reach * reach)
            {
                continue;
            }
            float distance = MathF.Sqrt(squared);
            // Span is the distance in radii, wobbled by ground and lumps; ground 0.5 stretches it
            // by 11% before lumps. Beyond 1.8 even the ejecta are gone.
            float span = distance / radius * (1f + 0.22f * ground + 0.1f * lumps);
            if (span >= 1.8f)
            {
                continue;
            }
            // Freshness runs from 0.3 on worn ground to 1.
            float fresh = 0.3f + 0.7f * SmoothStep(-0.35f, 0.25f, worn);
            float rimOffset = (span - 1f) / 0.14f;
            // A Gaussian rim at span 1: span 1.14 gives exp(-1), about 0.37 of full.
            float rim = MathF.Exp(-rimOffset * rimOffset) * fresh;
            float ringOffset = (span - 0.5f) / 0.1f;
            // An inner ring at half the radius, weakened by up to half on fresh basins.
            float ring = MathF.Exp(-ringOffset * ringOffset) * g.BasinRings[basin] * (1f - fresh * 0.5f);
            float floor = SmoothStep(0.88f, 0.6f, span + 0.3f * lumps + 0.25f * ground);
            // Ejecta sit in a band just outside the rim, from span 0.95 out to 1.8.
            float ejecta = SmoothStep(1.8f, 1.1f, span) * SmoothStep(0.95f, 1.1f, span) * (0.6f + 0.4f * lumps);
            // The direction from the basin centre is dotted with the light direction, and set to 0
            // at the exact centre.
            float facing = distance > 0.0001f ? (dx * -0.6f + dy * 0.8f) / distance : 0f;
            colour = Rgb.Mix(colour, pal[2] * TitanDeepShade, floor * g.BasinFloor[basin] * shown);
            // The 0.2 cut matches the large-basin test used when the basins were rolled.
            float rimBrightness = radius > 0.2f ? 0.32f : 0.14f;
            colour = Rgb.Mix(colour, pal[5], Saturate(rimBrightness * rim + 0.2f * ring + 0.16f * ejecta) * shown);
            // The offsets are signed, negative inside and positive outside, so the two slopes of a
            // rim or ring shade in opposite ways toward the light.
            colour *= 1f + 0.4f * (rimOffset * rim + ringOffset * ring) * facing * shown;
        }
        return colour;
    }

    /// <summary>Paints parallel mountain ranges with their shading.</summary>
    private static Rgb TitanRanges(Context c, TitanGroundData g, Rgb[] pal, Rgb colour, float x, float y, float z, float ground, float broad, float shown)
    {
        // Ranges grow where broad is low and vanish above -0.3. A negligible amount returns early.
        float amount = SmoothStep(-0.7f, -0.3f, broad) * g.RangeAmount * shown;
        if (amount <= 0.01f)
        {
            return colour;
        }
        float alongFrequency = g.RangeFrequency * 0.55f;
        // Noise across the ranges runs about 4.4 times finer than along them, which stretches the
        // ridges into long chains.
        float acrossFrequency = g.RangeFrequency * 2.4f;
        float along = x * g.RangeCos + y * g.RangeSin;
        // Rotates x and y into the range frame by the rolled angle.
        float across = y * g.RangeCos - x * g.RangeSin;
        float px = along * alongFrequency + c.Ox(11) + 3.3f;
        // Adding ground to the across coordinate bends the chains.
        float py = across * acrossFrequency + c.Oy(11) + 8.1f + 0.7f * ground;
        float pz = z * alongFrequency + c.Oz(11) + 5.7f;
        int octaves = c.OctavesFor(acrossFrequency, 3);
        float ridges = Ridged(px, py, pz, octaves);
        float step = MathF.Max(1.5f * c.Pixel, 0.012f);
        // The light direction (-0.6, 0.8) expressed in the range frame. At angle 0 this is along
        // -0.6 and across 0.8.
        float lightAlong = -0.6f * g.RangeCos + 0.8f * g.RangeSin;
        float lightAcross = 0.8f * g.RangeCos - -0.6f * g.RangeSin;
        float beside = Ridged(px + lightAlong * step * alongFrequency, py + lightAcross * step * acrossFrequency, pz, octaves);
        // The difference is divided by the across step, scaled by 0.3 and clamped to ±1.
        float slope = Math.Clamp((ridges - beside) / (step * acrossFrequency) * 0.3f, -1f, 1f);
        colour = Rgb.Mix(colour, pal[5], SmoothStep(0.45f, 0.8f, ridges) * 0.42f * amount);
        // Crests take the light palette entry and troughs take pal[2].
        colour = Rgb.Mix(colour, pal[2], SmoothStep(0.4f, 0.12f, ridges) * 0.6f * amount);
        return colour * (1f + 0.42f * slope * amount);
    }

    /// <summary>
    /// The share of a hazy moon's visible face that is painted as sea, sampled on a coarse
    /// grid; zero for any other style or a moon without ground.
    /// </summary>
    public static double TitanPaintedSeaShare(BodyGeneratedArt art)
    {
        ArgumentNullException.ThrowIfNull(art);
        Context context = new Context(art, null, SeaShareContextSize);
        // Only the Cloudy style has a ground to measure.
        if (context.Style != StyleKind.Cloudy)
        {
            return 0d;
        }
        // PrepareCloudy must fill context.Data before it is read, and the cast assumes a
        // CloudyData.
        PrepareCloudy(context);
        TitanGroundData ground = ((CloudyData)context.Data).Ground;
        if (ground == null)
        {
            return 0d;
        }
        int sea = 0;
        int visible = 0;
        for (int row = 0; row < SeaShareGrid; row++)
        {
            // Cell centres map into [-1, 1]: a grid of 4 gives -0.75, -0.25, 0.25 and 0.75.
            float v = (row + 0.5f) / SeaShareGrid * 2f - 1f;
            for (int column = 0; column < SeaShareGrid; column++)
            {
                float u = (column + 0.5f) / SeaShareGrid * 2f - 1f;
                float squared = u * u + v * v;
                // Cells outside the disc are not on the planet.
                if (squared >= 1f)
                {
                    continue;
                }
                float z = MathF.Sqrt(1f - squared);
                // Cells with z under 0.33 (beyond about 0.944 of the disc radius) are left out of
                // both counts.
                if (z < 0.33f)
                {
                    continue;
                }
                visible++;
                // v is negated so that the first row is the top of the disc. With no coast warp
                // and fixed octaves of 4 and 2, this counts a point as sea as soon as it crosses
                // the sea line, whereas the painter blends across a coastal band.
                if (TitanSeaLevelAt(context, ground, u, -v, z, 0f, 0f, 0f, 4, 2, out _, out _, out _, out _, out _, out _, out _) > 0f)
                {
                    sea++;
                }
            }
        }
        // Guards a grid whose cells never fall on the visible face.
        if (visible <= 0)
        {
            return 0d;
        }
        // For example, 120 sea cells out of 400 visible gives 0.3.
        return (double)sea / visible;
    }

    /// <summary>
    /// How far a point lies below the sea line of a hazy moon (positive is sea), with the
    /// noise fields the painter reuses.
    /// </summary>
    private static float TitanSeaLevelAt(Context c, TitanGroundData g, float x, float y, float z, float qx, float qy, float rx, int octaves, int detailOctaves,
        out float gx, out float gy, out float gz, out float ground, out float tongues, out float detail, out float dunes)
    {
        float frequency = g.Frequency * g.Detail;
        // qx, qy and rx warp the coast. y is stretched by TitanStretch, and the fixed constants
        // keep this field apart from other fields at the same offsets.
        gx = (x + TitanCoastDetail * qx) * frequency + c.Ox(10) + 31.7f;
        gy = (y + 0.06f * qy) * frequency * TitanStretch + c.Oy(10) + 12.9f;
        gz = (z + TitanCoastDetail * rx) * frequency + c.Oz(10) + 7.3f;
        // The 0.55 gain here must match the slope neighbour in TitanGround.
        ground = Fbm(gx, gy, gz, octaves, 0.55f);
        float layoutBias;
        switch (g.Layout)
        {
            case 0:
                // Layout 0 favours sea near the equator: the full 0.24 near y = 0, fading as |y|
                // grows toward 0.85.
                layoutBias = 0.24f * SmoothStep(0.85f, 0.15f, MathF.Abs(y));
                break;
            case 1:
                // Layout 1 tilts sea toward the Pole side, from -0.1 up to 0.3.
                layoutBias = 0.4f * SmoothStep(-0.25f, 0.6f, y * g.Pole) - 0.1f;
                break;
            default:
                layoutBias = 0.1f;
                break;
        }
        // y is scaled 6.5 against 1.1 on the other axes, so the tongues come out as streaks
        // running across y.
        tongues = Noise(gx * 1.1f + 4.2f, gy * 6.5f + 2.6f, gz * 1.1f + 8.8f);
        detail = Fbm(gx * 3.7f + 6.4f, gy * 3.7f + 2.2f, gz * 3.7f + 4.9f, detailOctaves, 0.55f);
        dunes = Noise(gx * 3f, gy * 16f, gz * 3f);
        // Positive means sea. For example, ground 0.1 with layout bias 0.1 and no sea bias gives
        // 0.05 before the streak, detail and dune terms.
        return ground + layoutBias - 0.15f + g.SeaBias + g.Streaks * tongues + TitanCoastDetail * detail + 0.05f * dunes;
    }

    /// <summary>Rolls the weather of an earth-like world: cloud bands, cover and cyclones.</summary>
    private static void PrepareTerraWeather(Context c, TerraWorld d, ref uint h, bool eyeball)
    {
        float pick = Roll(ref h);
        // The thresholds give 30% frontal, 18% cumulus, 16% streaming, 6% hurricanes, 14% overcast
        // and 16% tropical weather.
        TerraWeather weather = pick < 0.3f ? TerraWeather.Frontal
            : pick < 0.48f ? TerraWeather.Cumulus
            : pick < 0.64f ? TerraWeather.Streaming
            : pick < 0.7f ? TerraWeather.Hurricanes
            : pick < 0.84f ? TerraWeather.Overcast
            : TerraWeather.Tropical;
        float cover = c.Clouds;
        int storms = 0;
        // These two rolls happen before the switch for every style. arms is 2, 3 or 4 for a roll
        // below 1.
        float stormRadius = RollBetween(ref h, 0.14f, 0.24f);
        float arms = 2f + MathF.Floor(Roll(ref h) * 3f);
        switch (weather)
        {
            case TerraWeather.Frontal:
                d.FreqX = 2.6f;
                d.FreqY = 3.4f;
                d.BeltMid = 0.16f;
                d.BeltEquator = 0.06f;
                d.BeltLatitude = RollBetween(ref h, 0.5f, 0.72f);
                d.Softness = 0.22f;
                d.Billow = 0.22f;
                d.SwirlScale = 0.8f;
                d.Cirrus = 0.25f;
                // Truncating gives 0 to 2 storms for a roll below 1.
                storms = (int)(Roll(ref h) * 2.4f);
                break;
            case TerraWeather.Cumulus:
                d.FreqX = 5f;
                d.FreqY = 5.6f;
                d.BeltMid = 0.05f;
                d.BeltEquator = 0.05f;
                d.BeltLatitude = RollBetween(ref h, 0.45f, 0.7f);
                d.Softness = 0.2f;
                d.Billow = 0.36f;
                d.SwirlScale = 0.5f;
                d.Cirrus = 0.08f;
                storms = Roll(ref h) < 0.4f ? 1 : 0;
                break;
            case TerraWeather.Streaming:
                d.FreqX = 2.4f;
                d.FreqY = 3.8f;
                d.BeltMid = 0.08f;
                d.BeltEquator = 0.04f;
                d.BeltLatitude = RollBetween(ref h, 0.4f, 0.75f);
                d.Softness = 0.46f;
                d.Billow = 0.08f;
                d.SwirlScale = 1f;
                d.Cirrus = 0.4f;
                storms = Roll(ref h) < 0.5f ? 1 : 0;
                break;
            case TerraWeather.Hurricanes:
                d.FreqX = 2.4f;
                d.FreqY = 3f;
                d.BeltMid = 0.04f;
                d.BeltEquator = 0.04f;
                d.BeltLatitude = 0.6f;
                d.Softness = 0.3f;
                d.Billow = 0.2f;
                d.SwirlScale = 1.1f;
                d.Cirrus = 0.15f;
                // Gives 3 to 5 storms, with larger storms.
                storms = 3 + (int)(Roll(ref h) * 2.4f);
                stormRadius *= 1.3f;
                break;
            case TerraWeather.Overcast:
                d.FreqX = 1.5f;
                d.FreqY = 2.4f;
                d.BeltMid = 0.05f;
                d.BeltEquator = 0.08f;
                d.BeltLatitude = RollBetween(ref h, 0.45f, 0.65f);
                d.Softness = 0.5f;
                d.Billow = 0.12f;
                d.SwirlScale = 1.2f;
                d.Cirrus = 0.12f;
                cover += 0.08f;
                storms = Roll(ref h) < 0.5f ? 1 : 0;
                break;
            default:
                d.FreqX = 4f;
                d.FreqY = 4.8f;
                d.BeltMid = 0.05f;
                d.BeltEquator = 0.26f;
                d.BeltLatitude = 0.6f;
                d.Softness = 0.24f;
                d.Billow = 0.3f;
                d.SwirlScale = 0.8f;
                d.Cirrus = 0.2f;
                // Gives 0 or 1 storm.
                storms = (int)(Roll(ref h) * 1.9f);
                break;
        }
        if (Roll(ref h) < 0.33f)
        {
            // In a third of cases the cover drops to 45%.
            cover *= 0.45f;
        }
        d.CloudCover = Saturate(cover);
        // The floor lifts every style's softness to at least 0.36; frontal weather's 0.22 becomes
        // 0.36.
        d.Softness = MathF.Max(d.Softness, 0.36f);
        d.Billow *= 0.5f;
        d.Contrast = RollBetween(ref h, 0.8f, 1f);
        // The test uses the context's clouds and not the adjusted cover, so a thinned cover still
        // keeps its storms.
        if (c.Clouds < 0.2f)
        {
            storms = 0;
        }
        storms = Math.Min(storms, 5);
        // The eyeball cyclone, when present, takes the last slot after the storms.
        int count = storms + (eyeball ? 1 : 0);
        d.Cyclones = new Cyclone[count];
        d.CycloneCount = count;
        for (int storm = 0; storm < storms; storm++)
        {
            TerraCentre(ref h, 0.82f, d.Sphere, out float cx, out float cy, out float cz);
            TerraSetCyclone(ref d.Cyclones[storm], cx, cy, cz,
                stormRadius * RollBetween(ref h, 0.8f, 1.25f),
                cy >= 0f ? 1.5f : -1.5f,
                arms + (Roll(ref h) < 0.3f ? 1f : 0f),
                RollBetween(ref h, 1.4f, 2.6f),
                1f);
        }
        if (eyeball)
        {
            float eyeRadius = EyeballRadius(c);
            // An eye radius of 0.5 gives 0.8 * sin(0.5), about 0.38. The result never falls below
            // 0.12.
            TerraSetCyclone(ref d.Cyclones[count - 1], c.EyeX, c.EyeY, c.EyeZ,
                MathF.Max(0.12f, 0.8f * MathF.Sin(MathF.Min(eyeRadius, 1.4f))),
                1f, arms, RollBetween(ref h, 1.6f, 2.4f), 0.8f);
        }
    }

    /// <summary>Sets up a cyclone around an axis, with a tangent frame for its spiral arms.</summary>
    private static void TerraSetCyclone(ref Cyclone s, float ax, float ay, float az, float radius, float swirl, float arms, float tightness, float strength)
    {
        // The reference is the y axis, unless the cyclone axis lies within about 26 degrees of y;
        // then x is used, so the cross product below never collapses.
        float referenceX = MathF.Abs(ay) < 0.9f ? 0f : 1f;
        float referenceY = MathF.Abs(ay) < 0.9f ? 1f : 0f;
        // u is the reference crossed with the axis and then normalised, giving a direction
        // perpendicular to the axis.
        float ux = referenceY * az;
        float uy = -referenceX * az;
        float uz = referenceX * ay - referenceY * ax;
        float inverseLength = 1f / MathF.Max(MathF.Sqrt(ux * ux + uy * uy + uz * uz), 0.0001f);
        ux *= inverseLength;
        uy *= inverseLength;
        uz *= inverseLength;
        // V is the axis crossed with u, which completes the tangent frame. InvRadius is stored so
        // samples multiply instead of divide.
        s = new Cyclone
        {
            Ax = ax,
            Ay = ay,
            Az = az,
            Ux = ux,
            Uy = uy,
            Uz = uz,
            Vx = ay * uz - az * uy,
            Vy = az * ux - ax * uz,
            Vz = ax * uy - ay * ux,
            InvRadius = 1f / radius,
            Swirl = swirl,
            Arms = arms,
            Tightness = tightness,
            Strength = strength,
        };
    }

    /// <summary>
    /// Cloud density of an earth-like world at a point, after twisting the point through
    /// every cyclone; <paramref name="tone"/> receives the cloud's brightness.
    /// </summary>
    private static float TerraCloud(Context c, TerraWorld d, float x, float y, float z, int octaves, out float tone)
    {
        tone = 1f;
        float swirlLift = 0f;
        float eyeClear = 1f;
        // Each cyclone twists the point that the next one sees, so the order of the array affects
        // the result.
        for (int index = 0; index < d.CycloneCount; index++)
        {
            ref Cyclone storm = ref d.Cyclones[index];
            float dx = x - storm.Ax;
            float dy = y - storm.Ay;
            float dz = z - storm.Az;
            // Reach is the squared distance in radii. Points beyond 3 radii (reach 9) are skipped.
            float reach = (dx * dx + dy * dy + dz * dz) * storm.InvRadius * storm.InvRadius;
            if (reach > 9f)
            {
                continue;
            }
            // The influence fades in between about 2.2 and 3 radii.
            float fade = SmoothStep(9f, 4.9500003f, reach);
            // Twist is zero at the centre and far away, and strongest in between. Reach 0.25 gives
            // about 0.62 times Swirl.
            float twist = storm.Swirl * MathF.Exp(-reach * 0.9f) * (1f - MathF.Exp(-reach * 6f));
            float cos = MathF.Cos(twist);
            float sin = MathF.Sin(twist);
            float along = x * storm.Ax + y * storm.Ay + z * storm.Az;
            float crossX = storm.Ay * z - storm.Az * y;
            float crossY = storm.Az * x - storm.Ax * z;
            float crossZ = storm.Ax * y - storm.Ay * x;
            float kept = along * (1f - cos);
            // Rotates the point about the cyclone axis by twist: the cos part, the
            // axis-cross-point part times sin, and the part along the axis kept by (1 - cos).
            float turnedX = x * cos + crossX * sin + storm.Ax * kept;
            float turnedY = y * cos + crossY * sin + storm.Ay * kept;
            float turnedZ = z * cos + crossZ * sin + storm.Az * kept;
            float distance = MathF.Sqrt(reach);
            float acrossU = dx * storm.Ux + dy * storm.Uy + dz * storm.Uz;
            // The angle is measured in the U, V frame and flipped with the swirl sign, so southern
            // arms wind the other way.
            float angle = MathF.Atan2(dx * storm.Vx + dy * storm.Vy + dz * storm.Vz, acrossU) * MathF.Sign(storm.Swirl);
            // A logarithmic spiral with Arms arms, wound by Tightness, with noise roughening the
            // arms.
            float band = 0.5f + 0.5f * MathF.Cos(storm.Arms * (angle - storm.Tightness * MathF.Log(distance + 0.12f))
                + 1.6f * TNoise(dx * 9f + c.Ox(9), dy * 9f + c.Oy(9), dz * 9f + c.Oz(9)));
            float body = MathF.Exp(-reach * 0.32f);
            // An eyewall peaks at 0.42 radii.
            float wall = MathF.Exp(-(distance - 0.42f) * (distance - 0.42f) * 14f);
            swirlLift += storm.Strength * fade * (0.5f * (band - 0.45f) * body + 0.25f * wall);
            // The eye clears sharply: at the centre only 8% of the cloud remains.
            eyeClear *= 1f - 0.92f * MathF.Exp(-reach * 38f);
            x = turnedX;
            y = turnedY;
            z = turnedZ;
        }
        // Two noise samples warp the cloud field, with a strength that grows with turbulence and
        // SwirlScale.
        float warpX = TNoise(x * d.FreqX * 0.6f + c.Ox(6), y * d.FreqY * 0.5f + c.Oy(6), z * d.FreqX * 0.6f + c.Oz(6));
        float warpY = TNoise(x * d.FreqX * 0.6f + c.Ox(7), y * d.FreqY * 0.5f + c.Oy(7), z * d.FreqX * 0.6f + c.Oz(7));
        float warp = (0.16f + 0.3f * c.Turbulence) * d.SwirlScale;
        float px = (x + warp * warpX) * d.FreqX + c.Ox(8);
        float py = (y + warp * warpY) * d.FreqY + c.Oy(8);
        float pz = (z + warp * (warpX - warpY)) * d.FreqX + c.Oz(8);
        float field = TFbm(px, py, pz, octaves, 0.55f);
        float billow = MathF.Abs(TNoise(px * 4.1f + 9.7f, py * 3.3f, pz * 4.1f)) - 0.3f;
        float latitude = MathF.Abs(y + 0.12f * warpX);
        // Gaussian belts sit at BeltLatitude and at the equator.
        float belts = d.BeltMid * MathF.Exp(-(latitude - d.BeltLatitude) * (latitude - d.BeltLatitude) * 30f)
            + d.BeltEquator * MathF.Exp(-latitude * latitude * 40f);
        // More cover lowers the threshold: cover 0.5 gives 0.09.
        float threshold = 0.34f - d.CloudCover * 0.5f;
        float density = field + belts + swirlLift + d.Billow * billow + 0.18f * d.Billow;
        // The edge factor is nonzero only near the cloud boundary, so the extra detail noise is
        // computed only where edges show.
        float edge = SmoothStep(threshold - 0.3f, threshold - 0.1f, density)
            * SmoothStep(threshold + d.Softness + 0.3f, threshold + d.Softness + 0.1f, density);
        if (edge > 0f)
        {
            density += 0.14f * edge * TFbm(px * 5.3f + 3.1f, py * 5.3f, pz * 5.3f + 7.7f, 3, 0.5f);
        }
        float coverage = SmoothStep(threshold, threshold + d.Softness, density);
        // Coverage c is shaped by c²(1.6 - 0.6c): 1 stays 1 and 0.5 becomes 0.325. It is then
        // thinned by the eye and toward the limb.
        float cloud = coverage * coverage * (1.6f - 0.6f * coverage) * eyeClear * SmoothStep(0.1f, 0.5f, Facing(c, z));
        // With the 3-octave shadow samples no cirrus is added.
        if (d.Cirrus > 0f && octaves > 3)
        {
            float cirrus = SmoothStep(0.05f, 0.6f, TFbm(px * 0.45f + c.Ox(10), py * 0.9f + c.Oy(10), pz * 0.45f + c.Oz(10), 3, 0.5f));
            // Cirrus is combined with cloud as 1 - (1 - a)(1 - b), so the result never exceeds 1.
            cloud = 1f - (1f - cloud) * (1f - cirrus * d.Cirrus * 0.7f);
        }
        tone = Saturate(0.65f + 0.4f * SmoothStep(threshold + d.Softness * 0.2f, threshold + d.Softness * 1.6f, density) + 0.18f * billow);
        // Final strength runs from 0.38 at no cover to 0.68 at full cover, times a contrast of 0.8
        // to 1.
        return cloud * (0.38f + 0.3f * d.CloudCover) * d.Contrast;
    }

    private static void PrepareCity(Context c)
    {
        // The sea level is set from Quantile of ContinentField at 0.7 times the ocean level,
        // before the cyclones are prepared.
        c.SeaLevel = Quantile(c, ContinentField, 0.7f * c.OceanLevel);
        PrepareCyclones(c);
    }

    /// <summary>Paints a polygonal vortex over each pole.</summary>
    private static Rgb PolarVortex(Context c, Rgb colour, float lon, float lat)
    {
        float strength = c.PolarVortex;
        if (strength <= 0.005f)
        {
            return colour;
        }
        Rgb[] palette = c.Palette;
        // Angle from the nearer pole. The vortex reaches at most 1.35 times its radius, which is
        // 0.3 to 0.75.
        float fromPole = HalfPi - MathF.Abs(lat);
        float radius = 0.3f + 0.45f * strength;
        if (fromPole > radius * 1.35f)
        {
            return colour;
        }
        int sides = c.VortexSides;
        float sector = 6.2831855f / sides;
        // Longitude is mirrored in the south and shifted by the phase.
        float turned = (lat >= 0f ? 1f : -1f) * lon + c.VortexPhase;
        // Wraps the angle into [-sector/2, sector/2) within its sector.
        float withinSector = turned - sector * MathF.Floor(turned / sector) - sector * 0.5f;
        // This traces a regular polygon with corners at radius: a hexagon with radius 0.6 reaches
        // 0.6 at its corners and 0.52 at mid-side.
        float edge = radius * MathF.Cos(sector * 0.5f) / MathF.Cos(withinSector);
        float width = 0.025f + CapEdgeSoftness * strength;
        // A Gaussian wall along the polygon edge, widening with strength.
        float wall = MathF.Exp(-(fromPole - edge) * (fromPole - edge) / (width * width));
        float inside = SmoothStep(edge + width, edge - width, fromPole);
        colour = Rgb.Mix(colour, Rgb.Mix(palette[4], palette[0], 0.25f) * 0.9f, inside * (0.5f + 0.4f * strength));
        colour = Rgb.Mix(colour, palette[1] * 0.75f, wall * (0.6f + 0.35f * strength));
        // A dark core fills the inner quarter of the radius.
        float core = SmoothStep(radius * 0.25f, 0f, fromPole);
        return Rgb.Mix(colour, palette[4] * 0.55f, core * 0.7f * strength);
    }
}
