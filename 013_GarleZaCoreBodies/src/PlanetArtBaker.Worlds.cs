/*
 * Paints the per-point colour of earth-like, lava, sulfur, badlands, asteroid and cloud-deck
 * worlds from a point on the unit sphere, and bakes equirect rows by calling Paint over a
 * supersampled grid and writing RGBA bytes. Each painter reads its style's per-body record from
 * c.Data and its colours from c.Palette. Lava and badlands have Prepare steps, PrepareLava and
 * PrepareBadlands, that must run before their painters: they set c.SeaLevel or build the
 * BadlandsData the painter casts and reads. The palette functions keep authored slots and fill the
 * rest in slot order, so later fallbacks build on earlier slots.
 */
using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The equirect row and the painters whose pieces stood alone: earth-like worlds, lava, sulfur,
/// badlands (and the strata they share with deserts), asteroids and cloud decks, with the palette
/// fallbacks of the last three.
/// </summary>
public static partial class PlanetArtBaker
{
    /// <summary>
    /// One row of an equirect map: row 0 is the north pole, columns run west to east from −π, and
    /// the sphere point is (cos lat · sin lon, sin lat, cos lat · cos lon).
    /// </summary>
    private static unsafe void BakeEquirectRow(Context c, int row, nint address, int widthPx, int height, int samples,
        float inverseSamples, float[] sinLon, float[] cosLon, Func<bool>? cancelled)
    {
        // Cancellation is checked once per row, so a cancelled bake leaves this row's texels
        // unwritten rather than stopping partway through it.
        if (cancelled is not null && cancelled()) return;
        // Total sample rows over the whole map. Latitudes are spaced over this count, so
        // supersampled rows interleave evenly with the output rows.
        int rows = height * samples;
        // Only two entries are held, so samples must be 1 or 2. A larger count would index past
        // the span.
        Span<float> sinLat = stackalloc float[2];
        Span<float> cosLat = stackalloc float[2];
        for (int j = 0; j < samples; j++)
        {
            // Centre of sample row j, measured down from the north pole. For example, with height
            // 4 and samples 2 there are 8 rows: row 0, j 0 gives π/2 − 0.5/8·π = 7π/16, and row 3,
            // j 1 gives π/2 − 7.5/8·π = −7π/16.
            double lat = Math.PI * 0.5 - (row * samples + j + 0.5) / rows * Math.PI;
            sinLat[j] = (float)Math.Sin(lat);
            cosLat[j] = (float)Math.Cos(lat);
        }
        // Four bytes per texel, so a row's stride is widthPx·4. The long cast keeps the offset
        // from overflowing int on large maps.
        byte* texel = (byte*)address + (long)row * widthPx * 4;
        for (int x = 0; x < widthPx; x++, texel += 4)
        {
            float r = 0f, g = 0f, b = 0f;
            for (int j = 0; j < samples; j++)
            for (int k = 0; k < samples; k++)
            {
                // sinLon and cosLon are indexed per sample column, so they need widthPx·samples
                // entries.
                int column = x * samples + k;
                // The context is shared by every sample, so Depth is set before each Paint call
                // rather than once per row.
                c.Depth = 1f;
                Rgb colour = Paint(c, cosLat[j] * sinLon[column], sinLat[j], cosLat[j] * cosLon[column]);
                r += colour.R; g += colour.G; b += colour.B;
            }
            // One dither value per output pixel is added to all three channels. The same offset on
            // each channel keeps greys grey after rounding.
            float dither = Dither(x, row);
            // inverseSamples scales the sum of samples² colours to their mean before the byte
            // conversion.
            texel[0] = ToByte(r * inverseSamples + dither);
            texel[1] = ToByte(g * inverseSamples + dither);
            texel[2] = ToByte(b * inverseSamples + dither);
            // Alpha is always fully opaque.
            texel[3] = 255;
        }
    }

    // ---------------------------------------------------------------- earth-like worlds

    /// <summary>Continents and oceans: the shared terrain, biomes by heat and wetness, caps, clouds.</summary>
    private static Rgb Terrestrial(Context c, float x, float y, float z)
    {
        // The context must carry TerraWorld data here; a record from another style fails the cast.
        var d = (TerraWorld)c.Data!;
        // Besides elevation, TerraField returns the warped coordinates qx, qy, qz and a smooth
        // value. TerraSurface uses these for its fine noise and sea tone. The last argument fades
        // the fine octaves toward the limb.
        float elevation = TerraField(c, d, x, y, z, c.OctavesFor(d.NoiseFreq, 8),
            out float qx, out float qy, out float qz, out float smooth, TerraLimbFineFade(c, z));
        // When a coast map is present, the elevation is reshaped to follow it before the liquid
        // map or surface colour see it.
        if (c.Coast is not null) elevation = FollowCoast(c, d, elevation);
        if (c.Liquid is { } liquid)
        {
            // The body's water map holds the coast: past the slack the sea line obeys it, and
            // within it the height ramps across the line.
            double texels = liquid.DistancePixelsAt(0.5 + c.PicX * DisplayCutout * 0.5, 0.5 - c.PicY * DisplayCutout * 0.5);
            // The margin is twice the coast band. A height forced past it lands where
            // TerraSurface's water ramp is fully 0 or 1, so forced pixels are pure sea or pure
            // land.
            float margin = MathF.Max(d.CoastBand, 1e-4f) * 2f;
            // The ramp meets the clamps at both ends, with SeaLevel exactly at distance 0. For
            // example, with CoastBand 0.02 the margin is 0.04, and a texel half the slack inside
            // the water gives SeaLevel − 0.02.
            elevation = texels > LiquidCoastSlackTexels ? MathF.Min(elevation, d.SeaLevel - margin)
                : texels < -LiquidCoastSlackTexels ? MathF.Max(elevation, d.SeaLevel + margin)
                : d.SeaLevel - (float)(texels / LiquidCoastSlackTexels) * margin;
        }
        // TitanStretch is passed as the stretch, setting how much heat the equator has over the
        // poles.
        Rgb colour = TerraSurface(c, d, x, y, z, elevation, smooth, qx, qy, qz, TitanStretch, d.SeaLevel, out float water);
        // Sea ice grows from the caps over open water; land caps take the snow colour.
        float cap = CapCover(c, x, y, z, d.CapReach, water > 0.5f ? d.SeaCapExtra : d.LandCapExtra);
        if (cap > 0f)
        {
            // Ice and snow are weighted by water·cap and (1 − water)·cap, so a capped coastal
            // pixel splits between the two.
            if (water > 0.001f) colour = Rgb.Mix(colour, TerraSeaIce(c, d, x, y, z, colour, cap), water * cap);
            colour = Rgb.Mix(colour, d.Snow, (1f - water) * cap);
        }
        Rgb finished = TerraFinish(c, d, x, y, z, colour, water, cap);
        // Swell is weighted by uncapped sea and relief by uncapped land, so caps smooth both.
        float detail = TerraGroundDetail(c, d, x, y, z, elevation, water * (1f - cap), (1f - water) * (1f - cap));
        // The detail is a factor around 0; multiplying by 1 + detail brightens or darkens, and
        // Clamped brings channels back to 0..1.
        return (finished * (1f + detail)).Clamped();
    }

    /// <summary>The fine octaves fade where the disc foreshortens toward its limb.</summary>
    private static float TerraLimbFineFade(Context c, float z) => c.Sphere ? 1f : SmoothStep(0.04f, 0.3f, Facing(c, z));

    /// <summary>
    /// The bare surface at a terrain height: sea shaded by depth over a shelf, beaches, and land
    /// biomes by heat (stretch scales the equator-to-pole fall) and wetness, with rock on ranges.
    /// water is 1 over sea and 0 on land.
    /// </summary>
    private static Rgb TerraSurface(Context c, TerraWorld d, float x, float y, float z, float elevation, float smooth,
        float qx, float qy, float qz, float stretch, float seaLevel, out float water)
    {
        // The band has a floor of 1e-4 so the water ramp never collapses to a hard step.
        float band = MathF.Max(d.CoastBand, 1e-4f);
        // The edges run downwards, so water is 1 at or below SeaLevel − band and 0 at or above
        // SeaLevel + band. For example, with band 0.02 and SeaLevel 0, elevation 0 gives 0.5.
        water = SmoothStep(seaLevel + band, seaLevel - band, elevation);
        float fine = TNoise(qx * 2.1f + 1.3f, qy * 2.1f, qz * 2.1f);
        Rgb sea = d.Deep;
        if (water > 0f)
        {
            // Depth is the share of the shelf width below sea level, saturating at 1. The width is
            // floored at 0.01.
            float depth = Saturate((seaLevel - elevation) / MathF.Max(d.ShelfWidth, 0.01f));
            // Shelf turns to shallow over the first 35% of the depth, then the next step moves
            // toward deep from 30% to full depth.
            sea = Rgb.Mix(d.Shelf, d.Shallow, SmoothStep(0f, 0.35f, depth));
            sea = Rgb.Mix(sea, d.Deep, SmoothStep(0.3f, 1f, depth));
            sea *= 1f + TerraSeaToneFine * fine + TerraSeaToneBroad * (smooth - 0.5f);
            // Fully submerged points return here and skip all land work.
            if (water >= 1f) return sea;
        }

        // Land height runs from 0 at sea level to 1 at LandTop, with a floor on the span against a
        // LandTop at or under sea level.
        float height = Saturate((elevation - seaLevel) / MathF.Max(d.LandTop - seaLevel, 1e-3f));
        float wander = TFbm(x * 2.3f + c.Ox(12), y * 2.3f + c.Oy(12), z * 2.3f + c.Oz(12), 3, 0.5f);
        // Heat falls from stretch at the equator toward the poles and with altitude.
        float heat = stretch * (1f - MathF.Abs(y)) + d.Warm - 0.55f * height * d.Relief + 0.12f * wander;
        // Wetness is cut by up to 0.35 where heat is 0.45..0.75 and |y| is 0.25..0.45, giving
        // drier subtropical belts.
        float wet = Saturate(0.5f + d.Wet + 0.45f * TFbm(x * 1.7f + c.Ox(13), y * 1.7f + c.Oy(13), z * 1.7f + c.Oz(13), 3, 0.5f)
            - 0.35f * SmoothStep(0.45f, 0.75f, heat) * SmoothStep(0.25f, 0.45f, MathF.Abs(y)));
        Rgb warmLand = Rgb.Mix(Rgb.Mix(d.Desert, d.Savanna, SmoothStep(0.2f, 0.45f, wet)), d.Forest, SmoothStep(0.5f, 0.8f, wet));
        Rgb mildLand = Rgb.Mix(d.Steppe, d.Lowland, SmoothStep(0.3f, 0.6f, wet));
        Rgb coldLand = Rgb.Mix(d.Tundra, d.Taiga, SmoothStep(0.35f, 0.7f, wet) * SmoothStep(0.15f, 0.3f, heat));
        // The two branches meet at heat 0.55: the upper mix is 0 there and the lower is 1, so both
        // give mildLand and the colour has no seam.
        Rgb land = heat > 0.55f
            ? Rgb.Mix(mildLand, warmLand, SmoothStep(0.55f, 0.8f, heat))
            : Rgb.Mix(coldLand, mildLand, SmoothStep(0.25f, 0.55f, heat));
        // The edges run downwards: land is fully snow at heat −0.05 or colder and bare above 0.12.
        land = Rgb.Mix(land, d.Snow, SmoothStep(0.12f, -0.05f, heat));
        // Ranges: the upper share of the land height turns to rock, then snow on the peaks.
        float range = SmoothStep(1f - d.RangeShare, 1f - d.RangeShare * 0.4f, height + 0.1f * fine);
        land = Rgb.Mix(land, d.Rock, range * 0.8f);
        // Peak snow begins at height 0.82 and is weighted by coldness, so hot ranges keep their
        // rock.
        land = Rgb.Mix(land, d.Snow, SmoothStep(0.82f, 0.97f, height + 0.08f * fine) * SmoothStep(-0.2f, 0.4f, 1f - heat));
        land *= 1f + 0.06f * fine * d.Vivid;
        // A sandy rim just above the sea line.
        float beach = SmoothStep(seaLevel + band + d.Bank * 0.05f, seaLevel + band, elevation) * SmoothStep(0.2f, 0.5f, heat);
        land = Rgb.Mix(land, d.Beach, beach * 0.7f);
        return water > 0f ? Rgb.Mix(land, sea, water) : land;
    }

    /// <summary>Sea ice: plates split by dark leads, brightest where tile (the ice's share) is full.</summary>
    private static Rgb TerraSeaIce(Context c, TerraWorld d, float x, float y, float z, Rgb colour, float tile)
    {
        // High ridged values mark the leads between floes.
        float leads = TRidged(x * 9f + c.Ox(14), y * 9f + c.Oy(14), z * 9f + c.Oz(14), c.OctavesFor(9f, 3));
        // Floes cover more as tile rises; noise breaks the edge of the ice.
        float floes = SmoothStep(0.15f, 0.6f, tile + 0.3f * TNoise(x * 4f + c.Ox(15), y * 4f + c.Oy(15), z * 4f + c.Oz(15)));
        // Leads darken the ice by at most 12%, and less on small displays through DetailFade of
        // the radius over the lead frequency.
        Rgb ice = d.SeaIce * (1f - 0.12f * SmoothStep(0.9f, 0.98f, leads) * DetailFade(c.DisplayRadiusPx / 9f));
        return Rgb.Mix(colour, ice, floes);
    }

    /// <summary>
    /// The relief shading of land and the swell of sea, as a brightness factor around 0, lit from
    /// the upper left and faded below a pixel.
    /// </summary>
    private static float TerraGroundDetail(Context c, TerraWorld d, float x, float y, float z, float elevation, float sea, float land)
    {
        // The finite-difference step is at least 1.5 pixels and never under 0.004, which keeps the
        // slope from amplifying sub-pixel noise.
        float step = MathF.Max(c.Pixel * 1.5f, 0.004f);
        // One octave fewer than the frequency allows, but never under one.
        int octaves = Math.Max(1, c.OctavesFor(d.NoiseFreq * 2f, 6) - 1);
        float here = TFbm(x * d.NoiseFreq * 2f + c.Ox(16), y * d.NoiseFreq * 2f + c.Oy(16), z * d.NoiseFreq * 2f + c.Oz(16), octaves, d.NoiseGain);
        // The neighbour lies a unit step toward the upper left (−0.6, +0.8), so here − beside is
        // the slope along the light direction.
        float beside = TFbm((x - 0.6f * step) * d.NoiseFreq * 2f + c.Ox(16), (y + 0.8f * step) * d.NoiseFreq * 2f + c.Oy(16),
            z * d.NoiseFreq * 2f + c.Oz(16), octaves, d.NoiseGain);
        // The slope scaled by 0.02 is clamped to ±0.25 so steep noise cannot blow out the shading.
        float slope = Math.Clamp((here - beside) / step * 0.02f, -0.25f, 0.25f);
        float swell = TerraSeaToneFine * TNoise(x * 30f + c.Ox(17), y * 30f + c.Oy(17), z * 30f + c.Oz(17));
        // Land relief is weighted by 0.5 at sea level up to 1.5 once elevation is one unit above
        // it.
        return land * slope * d.Relief * (0.5f + Saturate(elevation - d.SeaLevel)) + sea * swell;
    }

    // ---------------------------------------------------------------- lava worlds

    private static float LavaSeaField(Context c, float x, float y, float z)
        => Fbm(x * 1.6f + c.Ox(LavaSeaStream), y * 1.6f + c.Oy(LavaSeaStream), z * 1.6f + c.Oz(LavaSeaStream), 4, 0.5f);

    /// <summary>The lava seas take the ocean-level share of the sphere.</summary>
    private static void PrepareLava(Context c)
    {
        // Molten sea is where the field rises above SeaLevel, and the quantile at 1 − OceanLevel
        // leaves about OceanLevel of the sphere above it. A level of 9 is out of the field's
        // reach, so without an ocean there are no seas.
        c.SeaLevel = c.OceanLevel > 0.01f ? Quantile(c, LavaSeaField, 1f - c.OceanLevel) : 9f;
    }

    /// <summary>
    /// Cooled crust plates split by glowing seams, open lava seas, and a hotter hemisphere facing
    /// the star, coloured from crust through glow to white heat.
    /// </summary>
    private static Rgb Lava(Context c, float x, float y, float z)
    {
        Rgb[] p = c.Palette;
        // Turbulence sets the domain warp from 0.08 to 0.43.
        float warp = 0.08f + 0.35f * c.Turbulence;
        float wx = x + warp * Fbm(x * 2f + c.Ox(0), y * 2f + c.Oy(0), z * 2f + c.Oz(0), 3, 0.5f);
        float wy = y + warp * Fbm(x * 2f + c.Ox(1), y * 2f + c.Oy(1), z * 2f + c.Oz(1), 3, 0.5f);
        float wz = z + warp * Fbm(x * 2f + c.Ox(3), y * 2f + c.Oy(3), z * 2f + c.Oz(3), 3, 0.5f);
        float plateFreq = 5f;
        (float f1, float f2) = Worley(wx * plateFreq + c.Ox(LavaCrustStream), wy * plateFreq + c.Oy(LavaCrustStream),
            wz * plateFreq + c.Oz(LavaCrustStream), c.SeedFor(LavaCrustStream));
        // Seams are where the two nearest plate centres are equally near; Cracks widens them.
        float seamWidth = 0.02f + 0.16f * c.Cracks + c.Pixel * plateFreq;
        // f2 − f1 is 0 on a border between two plates. seam is 1 there and falls to 0 at seamWidth
        // inside a plate.
        float seam = SmoothStep(seamWidth, 0f, f2 - f1);
        float crust = Fbm(wx * 7f + c.Ox(4), wy * 7f + c.Oy(4), wz * 7f + c.Oz(4), c.OctavesFor(7f, 5), 0.5f);
        // Crust moves at most 60% of the way from p[0] to p[1].
        Rgb colour = Rgb.Mix(p[0], p[1], SmoothStep(-0.1f, 0.6f, crust) * 0.6f);
        // Plates are darker toward their centres (small f1) and brighter toward their edges, with
        // seams left unaffected.
        colour *= 1f + 0.35f * (f1 - 0.5f) * (1f - seam);

        float sea = LavaSeaField(c, x, y, z);
        // The sea shore softens over at least 0.03 or two pixels.
        float edge = MathF.Max(0.03f, 2f * c.Pixel);
        float molten = SmoothStep(c.SeaLevel - edge, c.SeaLevel + edge, sea);
        float starX = LavaTerminatorX, starY = LavaTerminatorY, starZ = LavaTerminatorZ;
        float inverse = 1f / MathF.Sqrt(starX * starX + starY * starY + starZ * starZ);
        // The dot with the normalised star direction sets day: 0 at −0.4 or below, 1 at 0.7 or
        // above.
        float day = SmoothStep(-0.4f, 0.7f, (x * starX + y * starY + z * starZ) * inverse);
        // For example, a seam on the day side gives 0.6 + 0.4 = 1, and open sea on the night side
        // gives 0.7.
        float heat = Saturate(seam * (0.6f + 0.4f * day) + molten * (0.7f + 0.3f * day));
        float swirl = Noise(x * 11f + c.Ox(6), y * 11f + c.Oy(6), z * 11f + c.Oz(6));
        // Hotter points move from p[2] toward p[3], with swirl and daylight pushing further.
        Rgb glow = Rgb.Mix(p[2], p[3], Saturate(heat * 0.8f + 0.25f * swirl + 0.2f * day));
        colour = Rgb.Mix(colour, glow, heat);
        // A crust skin drifts over the seas.
        colour = Rgb.Mix(colour, p[1], molten * 0.35f * SmoothStep(0.2f, 0.6f, swirl));
        return (colour * Limb(c, z, LavaLimb)).Clamped();
    }

    // ---------------------------------------------------------------- sulfur worlds

    /// <summary>
    /// Io: sulfur plains mottled and tinted, frost fields, red deposits, basalt, mountains, and the
    /// vents with dark calderas, lava flows, red plume rings and bright halos.
    /// </summary>
    private static Rgb Sulfur(Context c, float x, float y, float z)
    {
        var w = (SulfurWorld)c.Data!;
        Rgb[] p = c.Palette;
        // Turbulence sets the mottle from 0.1 to 1.9 times its noise.
        float mottle = (0.1f + 1.8f * c.Turbulence) * Fbm(x * w.MottleFreq + w.Oz, y * w.MottleFreq + w.Ox, z * w.MottleFreq + w.Oy, c.OctavesFor(w.MottleFreq, 5), 0.5f);
        // This is the projection on the streak direction. The noise below varies along it, drawing
        // faint streaks.
        float along = x * w.StreakX + y * w.StreakY + z * w.StreakZ;
        Rgb colour = p[0] * (1f + 0.25f * mottle + 0.08f * Noise(along * 9f + w.Ox, mottle * 2f, w.Oy));
        colour = Rgb.Mix(colour, w.Tint, w.TintAmount * SmoothStep(-0.3f, 0.5f, mottle));
        // Within |y| < 0.6 the colour is tinted warmer, more strongly toward the equator.
        colour = Rgb.Mix(colour, colour * new Rgb(1.08f, 0.96f, 0.82f), w.Warm * SmoothStep(0.6f, 0f, MathF.Abs(y)));
        float edge = 0.06f;
        // Frost, red deposits and basalt are laid in that order, each over the last, each with a
        // ±0.06 edge round its level.
        colour = Rgb.Mix(colour, p[1], SmoothStep(w.FrostLevel - edge, w.FrostLevel + edge, SulfurFrostField(c, x, y, z)) * 0.85f);
        colour = Rgb.Mix(colour, p[2], SmoothStep(w.RedLevel - edge, w.RedLevel + edge, SulfurRedField(c, x, y, z)) * 0.7f);
        colour = Rgb.Mix(colour, p[3], SmoothStep(w.BasaltLevel - edge, w.BasaltLevel + edge, SulfurBasaltField(c, x, y, z)) * 0.6f);
        float mountain = SmoothStep(w.MountainLevel, w.MountainLevel + 0.12f, SulfurMountainField(c, x, y, z));
        if (mountain > 0f)
        {
            // The ridged pattern is only computed where mountains show.
            float ridge = Ridged(x * 9f + w.Ox, y * 9f + w.Oy, z * 9f + w.Oz, c.OctavesFor(9f, 4));
            // At full mountain the factor runs from −0.15 in troughs to +0.2 on crests, for ridge
            // values 0..1.
            colour *= 1f + mountain * (0.35f * ridge - 0.15f);
        }
        // The polar terrain turns darker and redder as far as the caps reach.
        colour = Rgb.Mix(colour, colour * new Rgb(0.72f, 0.52f, 0.42f), CapCover(c, x, y, z, c.IceCaps * 0.5f));

        for (int i = 0; i < c.VentCount; i++)
        {
            ref Vent v = ref c.Vents[i];
            float dx = x - v.X, dy = y - v.Y, dz = z - v.Z;
            float d2 = dx * dx + dy * dy + dz * dz;
            // The squared test rejects far vents without a square root.
            if (d2 > v.Reach * v.Reach) continue;
            float d = MathF.Sqrt(d2);
            // Noise scales the vent's radius by roughly 0.75..1.25, so calderas and flows have
            // ragged edges.
            float wobble = 1f + 0.25f * Noise(dx / v.Radius * 1.3f + v.Phase, dy / v.Radius * 1.3f, dz / v.Radius * 1.3f);
            // Flows run out along the two tangent directions, darkening as basalt.
            float a1 = (dx * v.F1X + dy * v.F1Y + dz * v.F1Z) / v.FlowReach;
            float a2 = (dx * v.F2X + dy * v.F2Y + dz * v.F2Z) / v.FlowReach;
            // The Pythagorean step treats F1 and F2 as unit directions, giving the distance across
            // each flow in vent radii. The Max guards against a negative difference from rounding.
            float across1 = MathF.Sqrt(MathF.Max(0f, d2 - a1 * a1 * v.FlowReach * v.FlowReach)) / v.Radius;
            float across2 = MathF.Sqrt(MathF.Max(0f, d2 - a2 * a2 * v.FlowReach * v.FlowReach)) / v.Radius;
            // A flow shows only ahead of the vent (a in 0..1). It ramps in over the first 0.1,
            // fades toward the end, and is full within 0.3 radii of its line, gone beyond 1.2.
            float flow = MathF.Max(
                SmoothStep(1f, 0f, a1) * SmoothStep(0f, 0.1f, a1) * SmoothStep(1.2f, 0.3f, across1 * wobble),
                SmoothStep(1f, 0f, a2) * SmoothStep(0f, 0.1f, a2) * SmoothStep(1.2f, 0.3f, across2 * wobble));
            colour = Rgb.Mix(colour, p[3] * 0.8f, flow * 0.7f);
            if (v.Ring > 0f)
            {
                // t is 0 on the ring and 1 a quarter-ring outward. For example, at d = 1.25·Ring
                // the red weight is e⁻¹·0.6 ≈ 0.22.
                float t = (d - v.Ring) / (v.Ring * 0.25f);
                colour = Rgb.Mix(colour, p[2], MathF.Exp(-t * t) * 0.6f);
                // Frost fills the ring's interior, from 0.6 of the ring radius inward.
                colour = Rgb.Mix(colour, p[1], w.RingFrost * SmoothStep(v.Ring, v.Ring * 0.6f, d) * 0.4f);
            }
            if (v.Halo)
                colour = Rgb.Mix(colour, p[1].Lighter(0.2f), SmoothStep(v.Radius * 3.4f, v.Radius * 1.2f, d) * 0.5f);
            // The caldera is fully dark within 0.7 of the wobbled radius.
            float caldera = SmoothStep(v.Radius * wobble, v.Radius * wobble * 0.7f, d);
            // Giant vents get red speckles in the pit; others get plain dark basalt.
            Rgb pit = v.Giant ? Rgb.Mix(p[3] * 0.5f, p[2], 0.3f * SmoothStep(0.3f, 0.8f, Noise(dx * 40f, dy * 40f, v.Phase))) : p[3] * 0.45f;
            colour = Rgb.Mix(colour, pit, caldera);
        }
        return (colour * Limb(c, z, 0.25f)).Clamped();
    }

    // ---------------------------------------------------------------- strata

    /// <summary>
    /// Layered rock: rise counts layers (one per unit), each layer its own seeded tone, lighter by up
    /// to lighten or darker by up to darken; footprint is how many layers one pixel spans, and the
    /// bands fade to the plain rock as it nears one.
    /// </summary>
    private static Rgb Strata(Context c, uint seed, float rise, float footprint, uint salt, Rgb rock, float lighten, float darken)
    {
        // The layer index and the position within it come from rise: for example, 3.9 gives layer
        // 3, within 0.9.
        int layer = FastFloor(rise);
        float within = rise - layer;
        // Each layer's tone in −1..1 is fixed by its index, salt and seed, so the same layer keeps
        // its tone anywhere on the body.
        float Tone(int i) => Unit(Hash(i, (int)salt, 7, seed)) * 2f - 1f;
        float blur = MathF.Max(footprint, 0.02f);
        // A layer blends into the next only across its last blur share. For example, with within
        // 0.9 and blur 0.2, SmoothStep gives 0.5, halfway between Tone(3) and Tone(4).
        float tone = Lerp(SmoothStep(1f - blur, 1f, within), Tone(layer), Tone(layer + 1));
        // Bands show fully up to a footprint of 0.35 layers per pixel and are gone at one, so
        // stripes never alias.
        float shown = 1f - SmoothStep(0.35f, 1f, footprint);
        Rgb light = Rgb.Mix(rock, Rgb.White, lighten * 0.5f) * (1f + 0.2f * lighten);
        Rgb dark = rock * (1f - darken);
        // The sign of the tone picks the lighter or the darker rock; its size is how far to go.
        return tone >= 0f ? Rgb.Mix(rock, light, tone * shown) : Rgb.Mix(rock, dark, -tone * shown);
    }

    // ---------------------------------------------------------------- badlands

    private static float BadlandsHeightField(Context c, float x, float y, float z)
    {
        var d = (BadlandsData)c.Data!;
        float f = d.HeightFrequency;
        // A single warp value shifts x and z one way and y the other, bending the height field.
        float w = d.Warp * Fbm(x * 1.3f + c.Ox(BadlandsFlowStream), y * 1.3f + c.Oy(BadlandsFlowStream), z * 1.3f + c.Oz(BadlandsFlowStream), 2, 0.5f);
        return Fbm((x + w) * f + c.Ox(BadlandsHeightStream), (y - w) * f + c.Oy(BadlandsHeightStream), (z + w) * f + c.Oz(BadlandsHeightStream), 5, 0.5f);
    }

    /// <summary>Rolls the badlands: height, strata, mesas, dried basins, lava flows, dunes, bands and the crater rock.</summary>
    private static void PrepareBadlands(Context c)
    {
        var d = new BadlandsData();
        // Every Draw advances s, so the order of draws fixes every value. Draws at 598, 602 and
        // 608 take their second value only when the first passes, so later values also depend on
        // those outcomes.
        uint s = c.SeedFor(38);
        d.HeightFrequency = Draw(ref s, 1.2f, 2.6f);
        d.Warp = (0.1f + 0.5f * c.Turbulence) * Draw(ref s, 0.6f, 1.2f);
        d.StrataShare = Draw(ref s, 0.5f, 1f);
        d.StrataLayers = (6f + 22f * c.Bands) * Draw(ref s, 0.8f, 1.2f);
        d.StrataContrast = (0.25f + 0.6f * c.Bands) * Draw(ref s, 0.7f, 1f);
        d.StrataWarp = Draw(ref s, 0.2f, 0.8f);
        d.StrataWobble = Draw(ref s, 0.05f, 0.25f);
        d.StrataPhase = Draw(ref s) * 10f;
        // Strata and band seeds are taken from the chain at this point, so they change whenever an
        // earlier draw changes.
        d.StrataSeed = Next(s ^ 0x51A7Au);
        d.MesaShare = Draw(ref s) < 0.6f ? Draw(ref s, 0.3f, 0.9f) : 0f;
        d.MesaSteps = Draw(ref s, 2f, 6f);
        d.MesaSharp = Draw(ref s, 0.05f, 0.2f);
        d.BasinPatina = Draw(ref s, 0.3f, 0.8f);
        d.FlowShare = Draw(ref s) < 0.5f ? Draw(ref s, 0.05f, 0.25f) : 0f;
        d.DuneShare = Draw(ref s, 0f, 0.4f);
        d.DuneFrequency = Draw(ref s, 18f, 40f);
        RandomDirection(ref s, 0.6f, out d.DuneX, out d.DuneY, out d.DuneZ);
        d.DendriteShare = Draw(ref s, 0.3f, 1f);
        d.DendriteFrequency = Draw(ref s, 3f, 7f);
        d.BandShare = Draw(ref s) < 0.55f ? Draw(ref s, 0.2f, 0.6f) : 0f;
        d.BandFrequency = Draw(ref s, 2f, 6f);
        RandomDirection(ref s, 1f, out d.BandX, out d.BandY, out d.BandZ);
        d.BandSeed = Next(s ^ 0xBA4Du);
        d.CrackScale = Draw(ref s, 0.7f, 1.3f);
        d.CanyonFrequency = Draw(ref s, 1.5f, 3.5f);
        RandomDirection(ref s, 1f, out d.DipX, out d.DipY, out d.DipZ);
        d.DipShare = Draw(ref s, 0.1f, 0.6f);
        d.Rockiness = Draw(ref s, 0.2f, 0.7f);
        d.CrestFrequency = Draw(ref s, 6f, 12f);
        d.DarkRock = Draw(ref s, 0.1f, 0.5f);
        // BadlandsHeightField reads c.Data, so the record is stored before the quantiles are
        // sampled.
        c.Data = d;
        // The 2% and 98% quantiles bound the height. HeightScale maps that span to 0..1, and a
        // floor of 1e-3 guards a flat field.
        d.HeightLow = Quantile(c, BadlandsHeightField, 0.02f);
        float high = Quantile(c, BadlandsHeightField, 0.98f);
        d.HeightScale = 1f / MathF.Max(high - d.HeightLow, 1e-3f);
        // The basin level is in normalised height. At −9 it is out of reach of the saturated
        // height, which disables the basins.
        d.BasinLevel = c.OceanLevel > 0.01f ? (Quantile(c, BadlandsHeightField, c.OceanLevel * 0.8f) - d.HeightLow) * d.HeightScale : -9f;
        // A level of 9 disables the flows, since the Fbm field never reaches it.
        d.FlowLevel = d.FlowShare > 0f ? Quantile(c, BadlandsFlowField, 1f - d.FlowShare) : 9f;
        // The crater rock for AirlessCratersAt is built from palette slots 0, 5 and 1, so
        // PaletteBadlands must have filled them.
        d.Rock = BuildAirless(c, c.Palette[0], c.Palette[5], c.Palette[1].Lighter(0.12f), BadlandsRockSalt);
        c.Data = d;
    }

    private static float BadlandsFlowField(Context c, float x, float y, float z)
        => Fbm(x * 2.4f + c.Ox(BadlandsDetailStream), y * 2.4f + c.Oy(BadlandsDetailStream), z * 2.4f + c.Oz(BadlandsDetailStream), 3, 0.5f);

    /// <summary>
    /// A dry rocky world: strata cut by height into mesas, canyons branching through it, dried
    /// salt basins, dark basalt flows, dunes, mineral bands, craters and polar frost.
    /// </summary>
    private static Rgb Badlands(Context c, float x, float y, float z)
    {
        var d = (BadlandsData)c.Data!;
        Rgb[] p = c.Palette;
        // Height is normalised by the prepared bounds and saturated, so values beyond the 2%–98%
        // span flatten to 0 or 1.
        float height = Saturate((BadlandsHeightField(c, x, y, z) - d.HeightLow) * d.HeightScale);
        float step = MathF.Max(c.Pixel * 1.5f, 0.006f);
        float beside = Saturate((BadlandsHeightField(c, x - 0.6f * step, y + 0.8f * step, z) - d.HeightLow) * d.HeightScale);
        // The neighbour lies a unit step toward the upper left, so slope is the height change
        // along the light direction.
        float slope = (height - beside) / step;
        if (d.MesaShare > 0f)
        {
            float mesa = Terrace(height, d.MesaSteps, d.MesaSharp + 0.1f);
            // MesaShare blends plain height toward the terraced height.
            height = Lerp(d.MesaShare, height, mesa);
            // The slope takes the terrace's steepening, capped at BadlandsCliffLimit and weighted
            // by MesaShare. At MesaShare 0 it is unchanged.
            slope *= 1f + d.MesaShare * (MathF.Min(TerraceSlope(height, d.MesaSteps, d.MesaSharp + 0.1f), BadlandsCliffLimit) - 1f);
        }
        float hills = TFbm(x * BadlandsHillFrequency + c.Ox(11), y * BadlandsHillFrequency + c.Oy(11), z * BadlandsHillFrequency + c.Oz(11),
            c.OctavesFor(BadlandsHillFrequency, 5), 0.5f);

        float tone = Saturate(BadlandsToneMid + BadlandsToneStretch * (height - 0.5f) + 0.15f * hills);
        Rgb colour = Rgb.Mix(p[0], p[3], tone);
        // dip tilts the layers along a seeded direction, so strata cross the height contours.
        float dip = x * d.DipX + y * d.DipY + z * d.DipZ;
        float wobble = d.StrataWobble * Noise(x * 3f + c.Ox(12), y * 3f + c.Oy(12), z * 3f + c.Oz(12));
        // Layers per unit of height times the tilted, wobbled height gives the layer count that
        // Strata splits on.
        float rise = (height + d.DipShare * dip * 0.3f + wobble) * d.StrataLayers + d.StrataPhase
            + d.StrataWarp * Noise(x * 6f + c.Ox(13), y * 6f + c.Oy(13), z * 6f + c.Oz(13));
        // Footprint is how many layers one pixel spans. Steep slopes pack more layers into a
        // pixel, so their bands fade first.
        float footprint = MathF.Abs(slope) * c.Pixel * d.StrataLayers + c.Pixel * d.StrataLayers * 0.5f;
        Rgb layered = Strata(c, d.StrataSeed, rise, footprint, 1u, Rgb.Mix(p[1], p[2], 0.5f), d.StrataContrast, d.StrataContrast);
        // Strata show on steep or rocky ground, at most StrataShare.
        float exposed = d.StrataShare * SmoothStep(0.1f, 0.6f, MathF.Abs(slope) * 0.3f + d.Rockiness * (0.5f + 0.5f * hills));
        colour = Rgb.Mix(colour, layered, Saturate(exposed));

        // Canyons branch as ridged valleys, widened by Cracks.
        if (c.Cracks > 0.02f)
        {
            float cf = d.CanyonFrequency * d.CrackScale;
            float canyon = Ridged(x * cf + c.Ox(14), y * cf + c.Oy(14), z * cf + c.Oz(14), c.OctavesFor(cf, 5));
            float width = 0.06f + 0.12f * c.Cracks * d.DendriteShare;
            // High ridged values cut the canyon: wider with more Cracks and DendriteShare.
            float cut = SmoothStep(1f - width, 1f - width * 0.3f, canyon);
            colour = Rgb.Mix(colour, Rgb.Mix(p[2], layered, 0.5f) * 0.7f, cut * 0.8f);
            // Canyon walls feed the relief shading below as extra slope.
            slope += cut * 2f;
        }
        if (d.BandShare > 0f)
        {
            float b = (x * d.BandX + y * d.BandY + z * d.BandZ) * d.BandFrequency + 0.3f * hills;
            // The mineral bands use Strata on the current colour with a contrast of 0.3, and they
            // cover BandShare of it.
            colour = Rgb.Mix(colour, Strata(c, d.BandSeed, b * 4f, c.Pixel * d.BandFrequency * 4f, 2u, colour, 0.3f, 0.3f), d.BandShare);
        }
        if (d.DuneShare > 0f)
        {
            float along = (x * d.DuneX + y * d.DuneY + z * d.DuneZ) * d.DuneFrequency;
            float dunes = MathF.Sin(along + 2f * Noise(x * 4f + c.Ox(15), y * 4f + c.Oy(15), z * 4f + c.Oz(15)));
            // Dunes lie only below height 0.4 and fade on small displays against their frequency.
            float field = d.DuneShare * SmoothStep(0.4f, 0.1f, height) * DetailFade(c.DisplayRadiusPx / d.DuneFrequency);
            colour *= 1f + 0.08f * dunes * field;
        }
        // Basin edges run downwards: full at 0.02 below BasinLevel, none at 0.03 above it.
        float basin = SmoothStep(d.BasinLevel + 0.03f, d.BasinLevel - 0.02f, height);
        colour = Rgb.Mix(colour, Rgb.Mix(p[4], p[0], 1f - d.BasinPatina), basin * 0.85f);
        // Dark flows need the flow field past its level and the ground at or below
        // BadlandsFlowLowland, fading out 0.2 above it.
        float flow = SmoothStep(d.FlowLevel, d.FlowLevel + 0.05f, BadlandsFlowField(c, x, y, z)) * SmoothStep(BadlandsFlowLowland + 0.2f, BadlandsFlowLowland, height);
        colour = Rgb.Mix(colour, p[5], flow * (0.5f + 0.5f * d.DarkRock));

        ViewPlane(x, y, z, out float vx, out float vy);
        // The craters are read in the view plane, and the basin share is passed with them.
        CraterSample craters = AirlessCratersAt(c, d.Rock, x, y, z, vx, vy, basin, 0f, c.Craters, 1f);
        colour *= 1f + craters.Shade;
        colour = Rgb.Mix(colour, d.Rock.Bright, Saturate(craters.Ejecta) * 0.3f);
        colour = Rgb.Mix(colour, p[4], CapCover(c, x, y, z, c.IceCaps * 0.5f));
        colour = Rgb.Mix(colour, colour.Saturated(BadlandsChroma), 0.5f);
        // Light from the upper left, softened on the flats.
        float shade = Math.Clamp(-slope * BadlandsReliefGain, -BadlandsReliefLimit, BadlandsReliefLimit) * (1f - basin);
        colour *= 1f + shade + BadlandsHillGain * hills;
        // High clouds are dust: bands over the ground, as on deserts.
        if (c.Clouds > 0.01f)
        {
            // y is scaled 5 against 2 on x and z, so the dust stretches into latitude bands.
            float detail = Fbm(x * 2f + c.Ox(8), y * 5f + c.Oy(8), z * 2f + c.Oz(8), c.OctavesFor(3f, 4), 0.5f);
            // The threshold falls as Clouds rises. For example, Clouds 1 gives −0.05, so dust
            // covers most of the ground.
            float threshold = 0.4f - 0.45f * c.Clouds;
            colour = Rgb.Mix(colour, p[1].Lighter(0.45f), SmoothStep(threshold, threshold + 0.3f, detail) * 0.45f * c.Clouds);
        }
        return (colour * Limb(c, z, BadlandsLimb)).Clamped();
    }

    // ---------------------------------------------------------------- asteroids

    /// <summary>
    /// A rubble-pile rock: lobed, terraced relief, facets, albedo patches, craters, spots, basins,
    /// boulders, a ray crater, grooves, grain and glints, shaded from the upper left.
    /// </summary>
    private static Rgb Asteroid(Context c, float x, float y, float z)
    {
        var d = (AsteroidData)c.Data!;
        Rgb[] p = c.Palette;
        // The plane coordinates vx, vy feed the basin, crater and boulder lattices below.
        PlaneCoords(c, x, y, z, out float vx, out float vy);
        // The lobe is a linear gradient along a seeded axis. Adding it to the relief makes one
        // side of the rock stand higher.
        float lobe = d.Lobe * (x * d.LobeX + y * d.LobeY + z * d.LobeZ);
        float Relief(float px, float py, float pz) => AsteroidRelief(c, d, px, py, pz) + 0.5f * lobe;
        float relief = Relief(x, y, z);
        // Shade is the relief change toward the upper-left neighbour per step, clamped to ±0.4.
        float shade = Math.Clamp((relief - Relief(x - 0.6f * d.Step, y + 0.8f * d.Step, z)) / d.Step * 0.05f * d.ReliefGain, -0.4f, 0.4f);
        // Terrace adds the gap between the four-step terraced relief and the smooth relief, scaled
        // by d.Terrace.
        float terrace = d.Terrace * (Terrace(relief, 4f, 0.2f) - relief);
        shade += terrace * 0.5f;
        if (d.Facet > 0f)
        {
            (float f1, float f2) = Worley(x * d.FacetFrequency + c.Ox(1), y * d.FacetFrequency + c.Oy(1), z * d.FacetFrequency + c.Oz(1), c.SeedFor(3));
            // Facet edges (small f2 − f1) shade darker and facet interiors lighter.
            shade += d.FacetStrength * d.Facet * (SmoothStep(0f, 0.2f, f2 - f1) - 0.5f) * 0.15f;
        }
        float macro = TFbm(x * d.MacroFrequency + c.Ox(8), y * d.MacroFrequency + c.Oy(8), z * d.MacroFrequency + c.Oz(8), 2, 0.5f);
        shade += d.MacroGain * 0.1f * macro;

        float patch = TFbm(x * d.PatchFrequency + c.Ox(2), y * d.PatchFrequency + c.Oy(2), z * d.PatchFrequency + c.Oz(2), 3, 0.5f);
        // A larger OceanLevel lowers the patch threshold, so more of the surface takes p[1].
        float patchLevel = 0.4f - 0.8f * c.OceanLevel;
        Rgb colour = Rgb.Mix(p[0], p[1], SmoothStep(patchLevel - d.PatchSoftness * 0.5f, patchLevel + d.PatchSoftness * 0.5f, patch) * (0.4f + d.PatchContrast));
        float mottle = Noise(x * d.MottleFrequency + c.Ox(9), y * d.MottleFrequency + c.Oy(9), z * d.MottleFrequency + c.Oz(9));
        colour *= 1f + 0.1f * mottle * d.Contrast;
        colour = Rgb.Mix(colour, p[2], d.FreshPatch * SmoothStep(0.35f, 0.6f, mottle + 0.3f * patch));
        if (d.PondLevel > 0f)
            colour = Rgb.Mix(colour, p[0].Lighter(0.08f), SmoothStep(d.PondLevel, d.PondLevel - 0.08f,
                Noise(x * d.PondFrequency + c.Ox(10), y * d.PondFrequency + c.Oy(10), z * d.PondFrequency + c.Oz(10))) * 0.6f);

        float bright = 0f, floor = 0f;
        // Basins, craters, spots and boulders each add to the shared shade, bright and floor
        // accumulators in turn.
        for (int i = 0; i < d.BasinCount; i++) BasinShading(c, in d.Basins[i], x, y, z, vx, vy, ref shade, ref bright, ref floor);
        CellCraters(c, x, y, z, vx, vy, in d.Craters, d.CraterDensity, ref shade, ref bright, ref floor);
        if (d.SpotDensity > 0f) CellCraters(c, x, y, z, vx, vy, in d.Spots, d.SpotDensity, ref shade, ref bright, ref floor);
        CellBoulders(c, x, y, z, vx, vy, in d.Boulders, d.BoulderDensity, ref shade, ref bright);
        if (d.BigBoulderDensity > 0f) CellBoulders(c, x, y, z, vx, vy, in d.BigBoulders, d.BigBoulderDensity, ref shade, ref bright);
        // The ray crater: bright streaks out to ten radii and a halo round the bowl, read in the
        // crater's own tangent frame as the airless worlds read theirs.
        float rays = 0f;
        for (int i = 0; i < c.RayCount; i++)
        {
            ref RayCrater ray = ref c.Rays[i];
            // The offset from the ray crater's centre, measured in 3D.
            float rx = x - ray.X, ry = y - ray.Y, rz = z - ray.Z;
            float dist = MathF.Sqrt(rx * rx + ry * ry + rz * rz);
            if (dist >= ray.Radius * 10f) continue;
            // The angle is taken in the crater's tangent frame T1, T2, so the streak pattern turns
            // with the crater.
            float angle = MathF.Atan2(rx * ray.T2X + ry * ray.T2Y + rz * ray.T2Z, rx * ray.T1X + ry * ray.T1Y + rz * ray.T1Z);
            // Noise is sampled on a circle by angle, making radial streaks. They fade with
            // distance to ten radii, by a power of 1.8, and are held off within about 0.9 radii.
            float streak = SmoothStep(-0.2f, 0.6f, Noise(MathF.Cos(angle) * 3f + ray.Phase, MathF.Sin(angle) * 3f, dist * 3f))
                * MathF.Pow(1f - dist / (ray.Radius * 10f), 1.8f) * SmoothStep(ray.Radius * 0.9f, ray.Radius * 1.5f, dist);
            // The halo is full within 1.1 radii and gone by 3.
            rays += streak * 0.55f + SmoothStep(ray.Radius * 3f, ray.Radius * 1.1f, dist) * 0.5f;
        }

        if (c.Cracks > 0.02f || d.SeamStrength > 0f)
        {
            float ff = d.FractureFrequency;
            float groove = TRidged(x * ff + c.Ox(7), y * ff + c.Oy(7), z * ff + c.Oz(7), c.OctavesFor(ff, 3));
            float width = 0.04f + 0.1f * c.Cracks;
            // Groove depth rises with Cracks and SeamStrength; width rises with Cracks.
            shade -= SmoothStep(1f - width, 1f - width * 0.3f, groove) * (0.25f * c.Cracks + 0.1f * d.SeamStrength);
        }
        if (d.RidgeAmplitude > 0f)
        {
            // The ridge is 1 where the noise crosses zero, so a narrow RidgeWidth gives thin
            // crests.
            float ridge = 1f - MathF.Abs(TNoise(x * 1.4f + c.Ox(12), y * 1.4f + c.Oy(12), z * 1.4f + c.Oz(12)));
            shade += d.RidgeAmplitude * (SmoothStep(1f - d.RidgeWidth, 1f, ridge) - 0.3f) * 0.3f;
        }
        float grain = AsteroidGrain(c, d, x, y, z);
        float grainAtDelta = AsteroidGrain(c, d, x - 0.6f * d.GrainStep, y + 0.8f * d.GrainStep, z);
        // Grain shades as its own upper-left difference, scaled by the grain gains and by 0.5..1
        // with turbulence.
        shade += (grain - grainAtDelta) * 1.6f * d.GrainGain * d.GrainScale * (0.5f + 0.5f * c.Turbulence);
        shade += RegolithGravel(c, x, y, z) * 0.3f * d.GrainScale;
        // The total shade is clamped to the asteroid's limits before it scales the colour.
        shade = Math.Clamp(shade, AsteroidShadeMinimum, AsteroidShadeMaximum);

        colour = Rgb.Mix(colour, p[0] * 0.85f, floor * 0.3f);
        colour = Rgb.Mix(colour, p[3], Saturate(bright) * d.Freshness);
        colour = Rgb.Mix(colour, p[3], Saturate(rays));
        if (d.Glint > 0f)
            colour = Rgb.Mix(colour, p[3].Lighter(0.3f), d.Glint * SmoothStep(0.85f, 1f, Noise(x * 60f + c.Ox(14), y * 60f + c.Oy(14), z * 60f + c.Oz(14)) + 0.5f) * 0.4f);
        // Tint and shade act last, after every colour layer.
        colour *= d.Tint * (1f + shade);
        return (colour * SmallBodyLight(c, x, y, z, AsteroidLimbDarkening)).Clamped();
    }

    // ---------------------------------------------------------------- cloud decks

    /// <summary>
    /// A flowing cloud deck: sheared latitude bands carried by their speeds, warped and detailed by
    /// flow noise, with Kelvin-Helmholtz waves, streaks, puffs, vortices, a veil, a polar hood and a
    /// haze rim. A calm (Titan) deck lets its ground show through.
    /// </summary>
    private static Rgb Cloudy(Context c, float x, float y, float z)
    {
        var d = (CloudyData)c.Data!;
        Rgb[] p = c.Palette;
        // Latitude comes from y, clamped against rounding past ±1. Longitude is 0 at +z.
        float lat = MathF.Asin(Math.Clamp(y, -1f, 1f));
        float lon = MathF.Atan2(x, z);
        // The band coordinate s starts at sin lat and is then pushed by warps, shear and the lobes
        // below.
        float s = y;

        // Warp the flow: stretched along longitude, scaled by the swirl.
        float wf = d.WarpFrequency;
        // y is stretched by WarpStretch, which sets how far the flow stretches along longitude.
        float warpA = FlowFbm(x * wf + c.Ox(1), y * wf * d.WarpStretch + c.Oy(1), z * wf + c.Oz(1), 3, 0.5f);
        float warpB = FlowFbm(x * wf + c.Ox(2), y * wf * d.WarpStretch + c.Oy(2), z * wf + c.Oz(2), 3, 0.5f);
        float swirl = 0.3f + c.Turbulence;
        s += d.WarpScale * swirl * 0.15f * warpA;
        // Shear and a slanted flow give the chevrons.
        s += d.ShearAmount * 0.1f * MathF.Sin(lon * 2f + warpB * 2f) * (1f - MathF.Abs(s)) + d.Slope * MathF.Sin(lon);
        // A Gaussian in |lon| about YSpread bends the bands at two longitudes symmetric about 0.
        s += d.YAmp * d.YDirection * MathF.Exp(-MathF.Pow((MathF.Abs(lon) - d.YSpread) / d.YWidth, 2f)) * 0.1f;
        // s is clamped inside ±1 before the band lookups.
        s = Math.Clamp(s, -0.9999f, 0.9999f);

        // One band coordinate feeds tone, speed and tint. Only the tone lookup's edge measure
        // drives the waves below.
        float tone = BandBlend(c, c.BandTone, s, d.BandSoftness, out float bandEdge);
        float speed = BandBlend(c, d.Speed, s, d.BandSoftness, out _);
        float tint = BandBlend(c, d.BandTint, s, d.BandSoftness, out _);
        float bands = d.BandFactor * (0.3f + c.Bands) * CloudyProfile(d, s);

        // Flow detail carried along its band.
        float df = d.DetailFrequency;
        // Each band's speed turns its detail in longitude, so neighbouring bands appear carried
        // past each other.
        float carried = lon + speed * 0.6f;
        float dx = MathF.Cos(lat) * MathF.Sin(carried), dz = MathF.Cos(lat) * MathF.Cos(carried);
        int octaves = c.OctavesFor(df * d.Stretch, 6);
        float detail = FlowFbm(dx * df + c.Ox(3) + warpA, y * df * d.Stretch + c.Oy(3), dz * df + c.Oz(3) + warpB, octaves, d.Gain);
        // Kelvin-Helmholtz waves are scaled by bandEdge, so they grow only where bands meet.
        float kh = d.KhAmp * bandEdge * MathF.Sin(carried * d.KhFrequency + 3f * detail);
        float streaks = d.StreakStrength * FlowTurbulence(dx * d.StreakFrequency + c.Ox(4), y * d.StreakFrequency * d.StreakStretch * CloudyFibreStretch + c.Oy(4),
            dz * d.StreakFrequency + c.Oz(4), Math.Min(octaves, 4));
        float puffs = d.PuffAmp * FlowFbm(x * d.PuffFrequency + c.Ox(5), y * d.PuffFrequency + c.Oy(5), z * d.PuffFrequency + c.Oz(5), 3, 0.5f);
        float fine = d.HfAmp * Noise(x * d.HfFrequency + c.Ox(6), y * d.HfFrequency + c.Oy(6), z * d.HfFrequency + c.Oz(6)) * DetailFade(c.DisplayRadiusPx / d.HfFrequency);
        float cells = d.CellFineAmp * Noise(x * d.CellFine * 4f + c.Ox(7), y * d.CellFine * 4f + c.Oy(7), z * d.CellFine * 4f + c.Oz(7));
        float jets = d.Jet1 * MathF.Sin(lat * d.JetF1 * 6f + d.JetP1) + d.Jet2 * MathF.Sin(lat * d.JetF2 * 6f + d.JetP2);
        float value = (tone - 0.5f) * bands + 0.35f * d.DetailAmp * detail + 0.2f * kh + 0.1f * puffs + 0.08f * fine + 0.06f * cells + 0.04f * jets * bands;

        // The big convective cell and the equatorial wave.
        if (d.CellAmp > 0f)
        {
            float near = (x * d.CellX + y * d.CellY + z * d.CellZ);
            // The angle from the cell centre, times CellRadius.
            float ring = MathF.Acos(Math.Clamp(near, -1f, 1f)) * d.CellRadius;
            // Cosine rings fade from full at 0.2 to none at 1.6 in that scaled distance.
            value += d.CellAmp * 0.2f * MathF.Cos(ring * d.CellFrequency) * SmoothStep(1.6f, 0.2f, ring);
        }
        // The wave is a longitude sine under a Gaussian in latitude about WaveCentre.
        value += d.WaveAmp * MathF.Sin(lon * d.WaveNumber + d.WavePhase) * MathF.Exp(-MathF.Pow((lat - d.WaveCentre) / d.WaveWidth, 2f));

        // Vortices: ovals, spirals and streak storms in their own frames.
        float vortex = 0f;
        for (int i = 0; i < d.Vortices.Length; i++)
        {
            ref CloudVortex v = ref d.Vortices[i];
            // The longitude offset is wrapped and scaled by cos lat, so ovals keep their shape
            // away from the equator.
            float ex = WrapLongitude(c, lon - v.Lon) * v.CosLat / v.A;
            float ey = (lat - v.Lat) / v.B;
            float r2 = ex * ex + ey * ey;
            // Points beyond three of the vortex's own radii skip it.
            if (r2 > 9f) continue;
            float r = MathF.Sqrt(r2);
            float arm = MathF.Sin(MathF.Atan2(ey, ex) * v.Arms + v.Swirl * 3f * r + v.Phase);
            float body = MathF.Exp(-r2 * 1.2f);
            // Ovals add a bright body with a dark rim at r 1, and spirals brighten along their
            // arms. Any other kind darkens along its arms as a streak storm.
            vortex += v.Kind switch
            {
                VortexOval => v.Strength * (body - 0.3f * MathF.Exp(-MathF.Pow(r - 1f, 2f) * 8f)),
                VortexSpiral => v.Strength * body * (0.5f + 0.5f * arm),
                _ => -v.Strength * 0.6f * body * SmoothStep(-0.2f, 0.6f, arm),
            };
        }
        value += 0.45f * vortex;

        float contrast = d.Contrast * (0.6f + 0.6f * c.Clouds);
        // value is centred at 0.5, so positive values brighten.
        float mix = Saturate(0.5f + value * contrast);
        // The colour runs p[2] → p[1] over mix 0..0.5, then toward p[0] from 0.45 to 1. p[5] tops
        // the brightest quarter.
        Rgb colour = Rgb.Mix(Rgb.Mix(p[2], p[1], SmoothStep(0f, 0.5f, mix)), p[0], SmoothStep(0.45f, 1f, mix));
        colour = Rgb.Mix(colour, p[5], SmoothStep(0.75f, 1f, mix) * 0.6f);
        colour = Rgb.Mix(colour, p[3], Saturate(streaks * 0.5f * (0.4f + c.Clouds) + d.FilamentAmp * SmoothStep(0.6f, 0.9f,
            FlowTurbulence(x * d.FilamentFrequency + c.Ox(8), y * d.FilamentFrequency * 3f + c.Oy(8), z * d.FilamentFrequency + c.Oz(8), 3))));
        colour *= 1f + 0.06f * tint * d.TintAmp;
        if (d.VeilAmp > 0f)
            colour = Rgb.Mix(colour, p[0].Lighter(0.2f), d.VeilAmp * MathF.Exp(-MathF.Pow((s - d.VeilCentre) / d.VeilWidth, 2f)));

        // The Titan smog lets the ground through, fading with the shell.
        if (d.Titan)
        {
            // TitanShell 0 shows plain p[0], and 1 keeps the full deck. The asymmetry brightens
            // one hemisphere by y.
            colour = Rgb.Mix(p[0], colour, d.TitanShell) * (1f + d.TitanAsymmetry * y);
            if (d.Ground is not null)
                colour = TitanGround(c, d.Ground, p, colour, x, y, z, warpA, warpB, detail, fine);
        }

        // The polar hood: a solid cap, a collar ring or swirled band colour.
        float reach = 0.2f + 0.6f * c.IceCaps;
        // hoodEdge is 0 at the hood's start. For example, IceCaps 0 gives reach 0.2, so the hood
        // starts 80% of the way to the pole.
        float hoodEdge = MathF.Abs(lat) / HalfPi - (1f - reach) + 0.05f * detail;
        float hood = d.Hood switch
        {
            HoodCollar => MathF.Exp(-MathF.Pow(hoodEdge / 0.06f, 2f)),
            HoodSwirled => SmoothStep(0f, 0.2f, hoodEdge) * (0.5f + 0.5f * Spiral(lon, lat)),
            _ => SmoothStep(-0.03f, 0.08f, hoodEdge),
        } * d.HoodStrength * (c.IceCaps > 0.01f || d.Titan ? 1f : 0.3f);
        colour = Rgb.Mix(colour, p[4], Saturate(hood));

        // Haze grows as the cube of 1 − facing toward the limb.
        float rim = MathF.Pow(1f - Facing(c, z), 3f);
        colour = Rgb.Mix(colour, p[0].Lighter(0.15f), Saturate(rim * d.HazeRim * (d.Titan ? TitanLimbVeil : 0.6f)));
        return (colour * Limb(c, z, 0.3f)).Clamped();

        // Spiral bands wind with both longitude and latitude.
        static float Spiral(float lon, float lat) => MathF.Sin(lon * 3f + lat * 8f);
    }

    // ---------------------------------------------------------------- palettes

    private static void PaletteAsteroid(Rgb[] slots, int given, Rgb surface, Rgb ocean, Rgb air, Rgb ground)
    {
        // Pick keeps an authored slot or stores its fallback. Later fallbacks read the earlier
        // returned colours, authored or not.
        Rgb regolith = Pick(slots, given, 0, () => Rgb.Mix(surface, ground, 0.5f) * 0.8f);
        Pick(slots, given, 1, () => regolith.Darker(0.3f));
        Rgb fresh = Pick(slots, given, 2, () => regolith.Lighter(0.25f));
        // The bright slot sits halfway from the fresh colour to a fixed pale grey.
        Pick(slots, given, 3, () => Rgb.Mix(fresh, new Rgb(0.72f, 0.7f, 0.66f), 0.5f));
    }

    private static void PaletteCloudy(Rgb[] slots, int given, Rgb surface, Rgb ocean, Rgb air, Rgb ground)
    {
        // air is clamped before mixing, so an over-bright air colour cannot push the top past 1.
        Rgb top = Pick(slots, given, 0, () => Rgb.Mix(air.Clamped(), surface, 0.5f).Lighter(0.2f));
        Rgb shade = Pick(slots, given, 1, () => top.Darker(0.2f));
        Pick(slots, given, 2, () => Rgb.Mix(shade, ground, 0.4f).Darker(0.25f));
        Pick(slots, given, 3, () => Rgb.Mix(top, ground, 0.6f).Darker(0.45f));
        Pick(slots, given, 4, () => Rgb.Mix(top, ocean, 0.3f));
        Pick(slots, given, 5, () => top.Lighter(0.4f));
    }

    private static void PaletteBadlands(Rgb[] slots, int given, Rgb surface, Rgb ocean, Rgb air, Rgb ground)
    {
        // Plains default to the surface colour, and slots 1–3 tint it toward sand, rust and
        // ground.
        Rgb plains = Pick(slots, given, 0, () => surface);
        Pick(slots, given, 1, () => Rgb.Mix(plains, new Rgb(0.86f, 0.72f, 0.55f), 0.5f));
        Pick(slots, given, 2, () => Rgb.Mix(plains, new Rgb(0.42f, 0.22f, 0.14f), 0.55f));
        Pick(slots, given, 3, () => Rgb.Mix(plains, ground, 0.5f).Darker(0.1f));
        // Slot 4, the salt and frost colour, is a fixed off-white unless authored.
        Pick(slots, given, 4, () => new Rgb(0.93f, 0.91f, 0.86f));
        Pick(slots, given, 5, () => Rgb.Mix(ground, new Rgb(0.14f, 0.13f, 0.13f), 0.7f));
    }
}
