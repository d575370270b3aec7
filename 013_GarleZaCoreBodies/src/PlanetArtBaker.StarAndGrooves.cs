/*
 * Computes per-point colour for a star body, and sets up and samples a grooved icy-world surface.
 * Star turns granule noise, ridge and landform fractals and latitude belts into a relief value
 * that picks between two palette blends, then mixes in storm ovals from the context's storm list
 * and applies a limb haze. PrepareGrooved must run before the grooved samplers: it rolls every
 * parameter from one seeded Dice in a fixed order and stores a GroovedWorld in c.Data. For the
 * Ganymede kind it then calibrates LaneLevel with Quantile over GroovedLaneField, which reads
 * c.Data back. GroovedLayout turns a point into a GroovedTerrain record, and GrooveShade turns
 * that record into a height offset and an albedo change through one or two FurrowSet samples.
 */
namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>
    /// Relief starts at 1 and only the active branch changes it, so with zero turbulence the disc
    /// is the plain relief-1 blend before storms and haze are applied.
    /// </summary>
    private static Rgb Star(Context c, float x, float y, float z)
    {
        Rgb[] p = c.Palette;
        var height = Facing(c, z);
        // Active scales every relief term. Saturate(2·Turbulence) reaches 1 at turbulence 0.5, and
        // the height factor rises from 0.2 to 1 as height passes 0.03 to 0.3. For example,
        // turbulence 0.25 at height 0.3 gives 0.5 × 1 = 0.5.
        var active = Saturate(c.Turbulence * 2f) * (0.2f + 0.8f * SmoothStep(0.03f, 0.3f, height));
        var shifted = c.Cells;
        var relief = 1f;
        if (active > 0f)
        {
            var granule = c.GranuleFrequency;
            // Pixel is the reciprocal of the granule frequency times c.Pixel. The three detail
            // weights below fade in as it grows.
            var pixel = 1f / (granule * c.Pixel);
            var body = 0f;
            var rim = Fbm(x * 2f + c.Ox(4), y * 2f + c.Oy(4), z * 2f + c.Oz(4), 2, 0.5f);
            var matrix = 1f - shifted;
            // Finest is 0 at pixel ≤ 4 and 1 at pixel ≥ 10, so pixel 7 gives 0.5. Broad ramps over
            // pixel 0.4 to 1.6. Fine and broad are multiplied by matrix, so they vanish when
            // shifted is 1.
            var finest = Saturate((pixel - 4f) / 6f);
            var fine = Saturate((pixel * CityMinimumCellPx - 4f) / 8f) * matrix;
            var broad = Saturate((pixel * 10f - 4f) / 12f) * matrix;
            var warp = 0.3f * shifted;
            float ridges = 0, coast = 0;
            // The granule block is skipped only when all three weights are zero and shifted is at
            // most 0.05; body then stays 0.
            if (finest > 0f || fine > 0f || broad > 0f || shifted > 0.05f)
            {
                // The domain warp pushes x and y in opposite directions by 0.3·shifted·rim, so
                // there is no warp when shifted is zero.
                var wx = x + warp * rim;
                var wy = y - warp * rim;
                if (broad > 0f)
                {
                    body += 0.5f * broad
                        * GranuleScale(c, wx, wy, z, granule * 0.1f, 2, LavaLimb);
                }

                if (fine > 0f)
                {
                    body += 0.55f * fine
                        * GranuleScale(c, wx, wy, z, granule * 0.31f, 1, 0.22f);
                }

                if (finest > 0f)
                {
                    body += IceLayoutShare * finest
                        * GranuleScale(c, wx, wy, z, granule, 0,
                            TitanShallowLift * matrix + CloudyMeanderAmplitude);
                    if (pixel > 16f)
                    {
                        // This runs only for pixel > 16, where finest is already 1. Coast then
                        // ramps from 0 to 1 over the next BadlandsCliffLimit pixels.
                        coast = Saturate((pixel - 16f) / BadlandsCliffLimit);
                        body += TitanSeaDepth * coast
                            * GranuleScale(c, wx, wy, z, granule * 2.7f, 3, TitanCoastDetail * 2.5f);
                    }
                }

                if (shifted > 0.05f)
                {
                    var layoutX = wx * granule + c.Ox(0);
                    var layoutY = wy * granule + c.Oy(0);
                    var layoutZ = z * granule + c.Oz(0);
                    var layoutCell = GranuleCells(c, layoutX, layoutY, layoutZ, 0, 4).Item1;
                    var depth = Fbm(layoutX * CityMinimumCellPx + c.Ox(3),
                        layoutY * CityMinimumCellPx + c.Oy(3),
                        layoutZ * CityMinimumCellPx + c.Oz(3),
                        c.OctavesFor(granule * CityMinimumCellPx, 4), 0.5f);
                    // A low layout cell value (≤ 0.05) gives 0.33 and a high one (≥ 0.85) gives
                    // −0.22, each plus 0.3·depth.
                    var shift = 0.55f * (1f - SmoothStep(0.05f, 0.85f, layoutCell)) - 0.22f
                        + 0.3f * depth;
                    // Moves body toward shift by the fraction shifted: at shifted 1 the granule
                    // sum is fully replaced.
                    body += (shift - body) * shifted;
                }
            }

            ridges = Fbm(x * CityMinimumCellPx + rim * 0.8f + c.Ox(1), y * CityMinimumCellPx + c.Oy(1),
                z * CityMinimumCellPx - rim * 0.8f + c.Oz(1), c.OctavesFor(CityMinimumCellPx, 6), 0.5f);
            var landforms = 1f - MathF.Abs(Fbm(x * BadlandsHillFrequency - rim + c.Ox(12),
                y * BadlandsHillFrequency + c.Oy(12), z * BadlandsHillFrequency + rim + c.Oz(12),
                c.OctavesFor(BadlandsHillFrequency, 5), 0.5f) * BoulderReach);
            // As shifted goes from 0 to 1, the body weight rises from 0.55 to 1.05, the ridge
            // weight falls from 0.62 to 0.248, and the landform term disappears.
            relief += active * (body * (0.55f + 0.5f * shifted)
                + 0.62f * (1f - 0.6f * shifted) * ridges * (0.55f + 0.45f * c.Turbulence)
                + 0.2f * (1f - shifted) * SmoothStep(0.45f, 1f, landforms));
            // Strip is zero at |y| ≤ 0.05 and falls back to zero by |y| = 0.72, so belts stay off
            // the equator and poles.
            var strip = SmoothStep(0.05f, TitanHemisphereContrast, MathF.Abs(y))
                * SmoothStep(0.72f, 0.45f, MathF.Abs(y));
            var belts = SmoothStep(0.2f, 0.55f, Fbm(x * 5f + c.Ox(2), y * 5f + c.Oy(2),
                z * 5f + c.Oz(2), 3, 0.5f)) * strip;
            // Belts grow toward low height (1 − height) and with c.Storms. The last factor turns
            // them off where height is below 0.02.
            relief += active * belts * (0.12f + 0.45f * (1f - height)) * (0.3f + c.Storms)
                * SmoothStep(0.02f, TerraRidgeShare, height);
        }

        var tint = (p[1] * new Rgb(TitanDeepShade, PolarStormReach, 0.5f)).Saturated(1.25f);
        var glow = p[2];
        // When phase is non-negative, p[0] blends toward the glow colour. Below zero, a saturated
        // p[0] blends toward tint, reaching full weight once phase is 1/1.45 below zero.
        var phase = relief - CycloneTwistFade;
        var disc = phase >= 0f
            ? Rgb.Mix(p[0], glow, Saturate(phase * CycloneTwistFade))
            : Rgb.Mix(p[0].Saturated(FrostReachSwing), tint, Saturate(-phase * 1.45f));
        // Chroma is 1 when p[2] is no brighter than p[1] and 0 once it is 0.3 brighter, so a luma
        // gap of 0.15 gives 0.5.
        var chroma = 1f - Saturate((p[2].Luma - p[1].Luma) / 0.3f);
        // Dimming lies between 0.12 and 0.6, taking the larger of shifted and chroma.
        var dimming = 0.12f + 0.48f
            * MathF.Max(shifted, chroma);
        // The clamp bounds brightness. For example, dimming 0.6 with relief 1.5 gives 1.3, which
        // is cut to 1.2.
        disc *= Math.Clamp(1f + dimming * (relief - 1f), 0.55f, 1.2f);

        var longitude = MathF.Atan2(x, z);
        // Clamping keeps Asin from returning NaN when y is slightly outside [−1, 1].
        var latitude = MathF.Asin(Math.Clamp(y, -1f, 1f));
        for (var i = 0; i < c.StormCount; i++)
        {
            ref var storm = ref c.StormList[i];
            // The longitude gap goes through WrapLongitude and CosLat, and the gaps are divided by
            // the storm's A and B, so radius 1 lies on the storm ellipse.
            var dx = WrapLongitude(c, longitude - storm.Lon) * storm.CosLat / storm.A;
            var dy = (latitude - storm.Lat) / storm.B;
            var radius = MathF.Sqrt(dx * dx + dy * dy);
            // Cheap rejection before the noise calls; the noise can grow radius by at most a few
            // tenths, so the second test at 2.6 does the exact cut.
            if (radius > 3f)
            {
                continue;
            }

            // Two noise octaves roughen the storm outline by scaling the normalised radius.
            radius *= 1f + TerraRidgeShare * Noise(x * 11f + c.Ox(9), y * 11f + c.Oy(9), z * 11f + c.Oz(9))
                + 0.07f * Noise(x * 29f + c.Ox(13), y * 29f + c.Oy(13), z * 29f + c.Oz(13));
            if (radius > 2.6f)
            {
                continue;
            }

            // Core is 1 inside radius 1.2 and 0 beyond 2.5, and the mix toward the shaded tint
            // peaks at weight 0.8.
            var core = SmoothStep(2.5f, 1.2f, radius);
            var bearing = MathF.Atan2(dy, dx);
            var mottle = Noise(MathF.Cos(bearing) * 5f + c.Ox(14), MathF.Sin(bearing) * 5f + c.Oy(14), radius * 0.9f + c.Oz(14));
            var stormTone = TitanDeepShade + 0.3f * mottle;
            disc = Rgb.Mix(disc, tint * (0.72f * stormTone), core * 0.8f);

            var wall = SmoothStep(TitanStretch, 0.5f, radius);
            // Brim ranges from 1 to 1.5 and is only applied where wall is non-zero, giving a
            // grainy, brighter rim.
            var brim = 1f + 0.5f * SmoothStep(0.3f, 0.8f, Noise(x * 90f + c.Ox(15), y * 90f + c.Oy(15), z * 90f + c.Oz(15))) * wall;
            disc = Rgb.Mix(disc, p[1] * (0.26f * brim), wall * PoleFadeEnd);
        }

        // Within grows as height falls, and it drives both the haze and the limb tint.
        var within = 1f - height;
        var horizon = 0.3f + 0.15f * shifted;
        // Warmth is 0.5 when p[2] has equal blue and red. It reaches 1 when blue leads by 0.125
        // and 0 when red leads by 0.125.
        var warmth = Saturate((p[2].B - p[2].R) * 4f + 0.5f);
        // Tilt runs from 0.3 at warmth 0 to −0.3 at warmth 1. Red loses horizon·(1 − tilt) and
        // blue loses horizon·(1 + tilt) per unit of within, so warm palettes redden the limb and
        // cool ones keep it bluer. All three channels also lose a cubic 0.12·within³ term.
        var tilt = 0.3f - 0.6f * warmth;
        var haze = new Rgb(1f - horizon * (1f - tilt) * within - 0.12f * within * within * within,
            1f - horizon * within - 0.12f * within * within * within,
            1f - horizon * (1f + tilt) * within - 0.12f * within * within * within);
        // Pulls the limb toward p[1] by within², weighted down as warmth rises.
        disc = Rgb.Mix(disc, p[1], MathF.Pow(within, 2f) * TerraRidgeShare * (1f - warmth));
        return (disc * haze).Clamped();
    }

    /// <summary>
    /// Every draw comes from one Dice seeded by the context, so inserting, removing or reordering a
    /// roll changes all later values for the same seed.
    /// </summary>
    private static void PrepareGrooved(Context c)
    {
        // BuildAirless supplies the base rock and its colours. Several of its features are
        // overwritten further down.
        var segmented = BuildAirless(c, c.Palette[0], c.Palette[1], c.Palette[2], 1);
        var rolls = new Dice(c.SeedFor(MaxGiantBands));
        var data = new GroovedWorld
        {
            Rock = segmented,
            Dark = segmented.Highland,
            Bright = segmented.Mare,
            Fresh = segmented.Bright,
            Frost = c.Palette[3],
            Dust = c.Palette[4]
        };
        // The cumulative thresholds give Ganymede 56%, Callisto 8%, Iapetus 8%, Dione 8%, Tethys
        // 12% and Miranda 8%.
        var pick = rolls.Unit01();
        data.Kind = pick < 0.56f ? GroovedKind.Ganymede : pick < 0.64f ? GroovedKind.Callisto
            : pick < 0.72f ? GroovedKind.Iapetus : pick < 0.8f ? GroovedKind.Dione
            : pick < 0.92f ? GroovedKind.Tethys : GroovedKind.Miranda;

        var region = rolls.Range(0f, MathF.PI);
        // Storing the cosine and sine lets LaneSample rotate into the lane frame without
        // trigonometry per sample.
        data.RegionCos = MathF.Cos(region);
        data.RegionSin = MathF.Sin(region);
        data.LaneFrequency = rolls.Range(TitanSeaDepth, 0.6f);
        // The second lane direction is the first turned by a rolled angle, so the two sets always
        // cross at an offset.
        var region2 = region + rolls.Range(0.7f, GiantCellFrequency);
        data.RegionCos2 = MathF.Cos(region2);
        data.RegionSin2 = MathF.Sin(region2);
        data.CrossBias = rolls.Range(0.12f, 0.3f);
        data.LaneStretch = rolls.Range(GiantCellFrequency, 2.4f);
        data.LaneWarp = rolls.Range(0.1f, 0.26f);
        var groove = rolls.Range(0f, MathF.PI);
        data.GrooveAngle = groove;
        data.DomainCount = rolls.Range(2.5f, 5f);
        data.DomainSeed = c.SeedFor(46);
        data.CellSeed = c.SeedFor(47);
        data.Polygonal = rolls.Chance(0.85f);
        data.BlockScale = rolls.Range(1.5f, 2.5f);
        data.BlockAspect = rolls.Range(1f, 1.7f);
        data.GrooveDirX = MathF.Cos(groove);
        data.GrooveDirY = MathF.Sin(groove);
        // (cos·√(1 − lean²), sin·√(1 − lean²), lean) has unit length for |lean| ≤ 1. For example,
        // lean 0.45 gives a horizontal part of 0.893. Iapetus and Dione split their light and dark
        // sides along this axis.
        var leanPlane = rolls.Range(0f, MathF.Tau);
        var lean = rolls.Range(-0.25f, 0.45f);
        data.AxisX = MathF.Cos(leanPlane) * MathF.Sqrt(1f - lean * lean);
        data.AxisY = MathF.Sin(leanPlane) * MathF.Sqrt(1f - lean * lean);
        data.AxisZ = lean;
        data.GrooveFrequency = rolls.Range(48f, 90f);
        data.GrooveBend = rolls.Range(0.6f, 1.5f);
        data.GrooveSets = rolls.Range(TitanSeaDepth, 1f);
        // Warp is 0.07 at zero turbulence and 0.37 at full turbulence.
        data.Warp = 0.07f + 0.3f * c.Turbulence;
        var wisp = rolls.Range(0f, MathF.PI);
        data.WispCos = MathF.Cos(wisp);
        data.WispSin = MathF.Sin(wisp);
        data.DustAmount = rolls.Range(0.2f, 0.6f);
        data.BrightGrain = rolls.Range(CloudyMeanderAmplitude, 0.1f);

        // Clears the airless base's own features, so only the basins and scarps built here remain.
        segmented.Plains = 0f;
        segmented.Wrinkles = 0f;
        segmented.Rilles = 0f;
        segmented.Scarps = [];
        segmented.Basins = [];
        segmented.FloodShare = rolls.Range(0f, 0.3f);
        segmented.Dichotomy = 0f;
        // These defaults apply unless a kind below overrides them. Some rolls happen only for
        // certain kinds, so the Dice sequence after the switch depends on the kind.
        var trenches = 0;
        var flooded = rolls.Range(TitanHemisphereContrast, 0.4f);
        var resurf = 2;
        switch (data.Kind)
        {
            case GroovedKind.Ganymede:
                data.Bury = rolls.Range(TitanHemisphereContrast, 0.5f);
                data.DustAmount = rolls.Range(0.3f, 0.7f);
                data.GrooveSets = rolls.Range(0.85f, FrostReachSwing);
                break;
            case GroovedKind.Callisto:
                data.Bury = 0f;
                segmented.FloodShare = rolls.Range(0.15f, 0.4f);
                data.Palimpsest = rolls.Range(TitanSeaDepth, 0.7f);
                // 1 + (int)(u·1.99) gives 1 or 2 for u in [0, 1).
                trenches = rolls.Chance(IceLayoutShare) ? 1 + (int)(rolls.Unit01() * 1.99f) : 0;
                resurf = 2;
                flooded = rolls.Range(0.3f, 0.5f);
                break;
            case GroovedKind.Iapetus:
                data.Bury = rolls.Range(0f, TitanHemisphereContrast);
                data.EquatorRidge = rolls.Chance(0.6f) ? rolls.Range(0.5f, 1f) : 0f;
                data.DustAmount = rolls.Range(0.7f, 1f);
                trenches = rolls.Chance(0.5f) ? 1 : 0;
                break;
            case GroovedKind.Dione:
                data.Bury = rolls.Range(0.1f, 0.4f);
                data.WispStrength = rolls.Range(0.8f, 1.2f);
                data.DarkBias = rolls.Range(TitanSeaDepth, 0.7f);
                break;
            case GroovedKind.Miranda:
                data.Bury = rolls.Range(0.3f, 0.6f);
                data.GrooveSets = 1f;
                break;
            case GroovedKind.Tethys:
                data.Bury = rolls.Range(0.05f, 0.3f);
                data.TrenchStrength = rolls.Chance(0.8f) ? rolls.Range(0.7f, 1f) : 0f;
                trenches = 1;
                flooded = rolls.Range(BadlandsReliefLimit, 0.5f);
                resurf = 0;
                break;
        }

        // Only Tethys keeps a trench count; for every other kind the basin array below is empty.
        if (data.Kind != GroovedKind.Tethys)
        {
            trenches = 0;
        }

        data.Palimpsest = 0f;
        var basins = new AirlessBasin[trenches];
        for (var i = 0; i < trenches; i++)
        {
            var on = rolls.Range(0f, MathF.Tau);
            // The square root of a uniform draw spreads centres evenly by area within the disc.
            var near = MathF.Sqrt(rolls.Unit01()) * (data.Kind == GroovedKind.Tethys ? 0.5f : 0.85f);
            basins[i] = new AirlessBasin
            {
                X = MathF.Cos(on) * near,
                Y = MathF.Sin(on) * near,
                Radius = flooded * rolls.Range(0.7f, FrostReachSwing),
                Flood = 0f,
                Depth = rolls.Range(CloudyMeanderAmplitude, TitanCoastDetail),
                Phase = rolls.Range(0f, MathF.Tau),
                Rings = resurf
            };
        }

        // Derived fields are filled in a second pass: the phase cosine and sine, and the centre
        // written by PlaneCentre.
        for (var i = 0; i < basins.Length; i++)
        {
            basins[i].CosPhase = MathF.Cos(basins[i].Phase);
            basins[i].SinPhase = MathF.Sin(basins[i].Phase);
            PlaneCentre(c, basins[i].X, basins[i].Y, out basins[i].CentreX, out basins[i].CentreY, out basins[i].CentreZ);
        }

        segmented.Basins = basins;
        // The normal has a z part of at least TitanSeaDepth in size with a random sign. The Max
        // guards the normalisation against a zero-length vector.
        if (data.TrenchStrength > 0f)
        {
            var nx = rolls.Range(-1f, 1f);
            var ny = rolls.Range(-1f, 1f);
            var nz = rolls.Range(TitanSeaDepth, 0.8f) * (rolls.Chance(0.5f) ? 1f : -1f);
            var length = 1f / MathF.Max(MathF.Sqrt(nx * nx + ny * ny + nz * nz), 0.001f);
            var offset = rolls.Range(-0.4f, 0.4f);
            var patchX = rolls.Range(0f, 40f);
            var patchY = rolls.Range(0f, 40f);
            var patchZ = rolls.Range(0f, 40f);
            var width = rolls.Range(0.018f, 0.03f);
            // The two scarps face opposite ways. With offset o and width w, they sit on n·p = o −
            // w·CycloneTwistFade and n·p = o + w·CycloneTwistFade, bracketing the plane n·p = o as
            // the two walls of one trench that share a noise patch.
            segmented.Scarps =
            [
                new AirlessScarp
                {
                    AxisX = nx * length, AxisY = ny * length, AxisZ = nz * length, Offset = offset - width * CycloneTwistFade,
                    Width = width, Strength = data.TrenchStrength * 0.9f,
                    PatchX = patchX, PatchY = patchY, PatchZ = patchZ
                },
                new AirlessScarp
                {
                    AxisX = -nx * length, AxisY = -ny * length, AxisZ = -nz * length, Offset = -(offset + width * CycloneTwistFade),
                    Width = width, Strength = data.TrenchStrength * 0.9f,
                    PatchX = patchX, PatchY = patchY, PatchZ = patchZ
                }
            ];
        }

        if (data.Kind == GroovedKind.Miranda)
        {
            // This yields 3, 4 or 5 coronas. Centres are spread by area within radius 0.7.
            var wreaths = 3 + (int)(rolls.Unit01() * 2.99f);
            data.Coronas = new Corona[wreaths];
            for (var i = 0; i < wreaths; i++)
            {
                var align = rolls.Range(0f, MathF.PI);
                var roll = rolls.Unit01();
                var atAngle = rolls.Range(0f, MathF.Tau);
                var atRadius = MathF.Sqrt(rolls.Unit01()) * 0.7f;
                var winding = rolls.Range(0f, MathF.PI);
                data.Coronas[i] = new Corona
                {
                    X = MathF.Cos(atAngle) * atRadius,
                    Y = MathF.Sin(atAngle) * atRadius,
                    Rx = rolls.Range(LavaLimb, 0.6f),
                    Ry = rolls.Range(0.2f, 0.45f),
                    Cos = MathF.Cos(align),
                    Sin = MathF.Sin(align),
                    Tone = rolls.Range(0.15f, 1f),
                    Frequency = data.GrooveFrequency * rolls.Range(IceLayoutShare, 1.25f),
                    DirX = MathF.Cos(winding),
                    DirY = MathF.Sin(winding),
                    Mode = roll < 0.35f ? GrooveMode.Concentric
                        : roll < 0.65f ? GrooveMode.Chevron
                        : roll < 0.9f ? GrooveMode.Plaid
                        : GrooveMode.None
                };
            }
        }

        // GroovedLaneField reads c.Data, so it must hold this world before Quantile samples it.
        c.Data = data;
        if (data.Kind == GroovedKind.Ganymede)
        {
            // The target is 1 − (0.3 + 0.4·OceanLevel): 0.7 at ocean level 0 and 0.3 at ocean
            // level 1.
            data.LaneLevel = Quantile(c, GroovedLaneField, 1f - (0.3f + 0.4f * c.OceanLevel));
        }

        BuildRays(c, segmented);
    }

    /// <summary>
    /// Matches the sampler shape Quantile takes and discards the lane coordinates.
    /// </summary>
    private static float GroovedLaneField(Context c, float x, float y, float z)
    {
        return LaneSample(c, (GroovedWorld)c.Data!, x, y, z, out _, out _, out _);
    }

    private static float LaneSample(Context c, GroovedWorld g, float x, float y, float z,
        out float across, out float along, out int set)
    {
        return LaneSample(c, g, x, y, z, out across, out along, out set, out _, out _, out _);
    }

    /// <summary>
    /// Both lane frames share one warp noise. Set B is lowered by CrossBias, so set A wins
    /// near-ties. The return value is a smooth maximum (log-sum-exp, sharpness 7): it never falls
    /// below the larger field and exceeds it by at most ln2/7 ≈ 0.099, reached when the two are
    /// equal.
    /// </summary>
    private static float LaneSample(Context c, GroovedWorld g, float x, float y, float z,
        out float across, out float along, out int set, out float across2, out float along2, out float weight2)
    {
        var warp = Noise(x * FrostReachSwing + c.Ox(1), y * FrostReachSwing + c.Oy(1), z * FrostReachSwing + c.Oz(1));
        along = x * g.RegionCos + y * g.RegionSin;
        across = -x * g.RegionSin + y * g.RegionCos + g.LaneWarp * warp;
        var fieldA = Fbm(along * g.LaneFrequency + c.Ox(3), across * g.LaneStretch + c.Oy(3),
            z * 0.5f + c.Oz(3), 3, 0.5f);
        along2 = x * g.RegionCos2 + y * g.RegionSin2;
        across2 = -x * g.RegionSin2 + y * g.RegionCos2 + g.LaneWarp * warp;
        var fieldB = Fbm(along2 * g.LaneFrequency + c.Ox(8), across2 * g.LaneStretch * 0.8f + c.Oy(8),
                z * 0.5f + c.Oz(8), 3, 0.5f)
            - g.CrossBias;
        set = fieldB > fieldA ? 1 : 0;
        // Weight2 is 0 when set B trails by 0.3 or more, 0.5 at a tie, and 1 when it leads by 0.3.
        weight2 = SmoothStep(-0.3f, 0.3f, fieldB - fieldA);
        const float sharpness = 7f;
        return MathF.Log(MathF.Exp(sharpness * fieldA) + MathF.Exp(sharpness * fieldB)) / sharpness;
    }

    /// <summary>
    /// The record starts from default, and each kind sets Bright its own way. Only the Miranda
    /// branch reads vx and vy, and only the Ganymede branch sets HasCoords.
    /// </summary>
    private static void GroovedLayout(Context c, GroovedWorld g, float x, float y, float z, float vx, float vy,
        out GroovedTerrain t)
    {
        t = default;
        var flood = c.OceanLevel;
        var b = g.Warp;
        switch (g.Kind)
        {
            case GroovedKind.Ganymede:
            {
                var field = LaneSample(c, g, x, y, z, out var across, out var along, out var set,
                    out var across2, out var along2, out var w2)
                    + (b * 0.05f * Noise(x * 4f + c.Ox(5), y * 4f + c.Oy(5), z * 4f + c.Oz(5)));
                var lanes = SmoothStep(g.LaneLevel - 0.2f, g.LaneLevel + 0.34f, field);
                // Applying 3l² − 2l³ a second time sharpens the lane edges; for example, lanes
                // 0.25 becomes 0.156.
                t.Bright = lanes * lanes * (3f - 2f * lanes);
                t.Set = set;
                t.Mode = GrooveMode.Parallel;
                t.HasCoords = true;
                t.Across = across;
                t.Along = along;
                t.Across2 = across2;
                t.Along2 = along2;
                t.W2 = w2;
                t.Frequency = g.GrooveFrequency;
                // Groove strength ramps over a lower, narrower window than brightness, so grooves
                // reach full strength before the lane is fully bright.
                t.Strength = SmoothStep(g.LaneLevel - 0.1f, g.LaneLevel + 0.3f, field) * g.GrooveSets;
                break;
            }

            case GroovedKind.Miranda:
            {
                var wisps = Noise(x * 2.4f + c.Ox(0), y * 2.4f + c.Oy(0), z * 2.4f + c.Oz(0))
                    + 0.5f * Noise(x * 6f + c.Ox(1), y * 6f + c.Oy(1), z * 6f + c.Oz(1));
                var focus = 0f;
                var tone = 0.3f + TitanHemisphereContrast * Fbm(x * 1.6f + c.Ox(2), y * 1.6f + c.Oy(2),
                    z * 1.6f + c.Oz(2), 3, 0.5f) + (flood - 0.5f) * 0.5f;
                var wall = 0f;
                for (var k = 0; k < g.Coronas.Length; k++)
                {
                    ref var wreath = ref g.Coronas[k];
                    // On a sphere, coronas are skipped on the back hemisphere (z < 0).
                    if (c.Sphere && z < 0f)
                    {
                        continue;
                    }

                    var vdx = vx - wreath.X;
                    var vdy = vy - wreath.Y;
                    // U and v are the offset in the corona's rotated frame divided by its radii,
                    // so r = 1 traces its ellipse.
                    var u = (vdx * wreath.Cos + vdy * wreath.Sin) / wreath.Rx;
                    var v = (-vdx * wreath.Sin + vdy * wreath.Cos) / wreath.Ry;
                    var r = MathF.Sqrt(u * u + v * v) * (1f + TitanShallowLift * wisps);
                    var sheet = SmoothStep(FrostReachSwing, 0.8f, r);
                    // Wall is a narrow Gaussian ridge peaking at r = 1; r = 1.1 gives exp(−0.833)
                    // ≈ 0.43. The largest value over all coronas is kept.
                    wall = MathF.Max(wall, MathF.Exp(-(r - 1f) * (r - 1f) / 0.012f));
                    // Only a corona whose sheet beats the strongest so far takes over the mode and
                    // direction; on a tie the earlier one stays.
                    if (sheet <= focus)
                    {
                        continue;
                    }

                    focus = sheet;
                    tone = Lerp(sheet, tone, wreath.Tone + (flood - 0.5f) * 0.4f);
                    t.Mode = wreath.Mode;
                    t.Frequency = wreath.Frequency;
                    t.DirX = wreath.DirX;
                    t.DirY = wreath.DirY;
                    t.CentreX = wreath.X;
                    t.CentreY = wreath.Y;
                    t.Strength = sheet * g.GrooveSets;
                }

                t.Bright = Saturate(tone);
                t.Rim = wall;
                break;
            }

            case GroovedKind.Callisto:
            {
                var fp = Fbm(x * 1.7f + c.Ox(0), y * 1.7f + c.Oy(0), z * 1.7f + c.Oz(0), 4, 0.5f);
                // A higher ocean level lowers the threshold, so more of the surface turns bright.
                var lit = 0.5f - FrostReachSwing * flood;
                t.Bright = SmoothStep(lit - 0.04f, lit + 0.3f,
                    fp + b * 0.3f * Noise(x * 3f + c.Ox(1), y * 3f + c.Oy(1), z * 3f + c.Oz(1)));
                t.Bright *= 0.8f;
                break;
            }

            case GroovedKind.Iapetus:
            {
                var blob = Fbm(x * 1.5f + c.Ox(0), y * 1.5f + c.Oy(0), z * 1.5f + c.Oz(0), 4, 0.5f)
                    + TitanSeaDepth * Noise(x * 7f + c.Ox(1), y * 7f + c.Oy(1), z * 7f + c.Oz(1));
                // Projection onto the tilted axis plus a noise blob, so one side of the axis goes
                // bright with a ragged boundary.
                var v = x * g.AxisX + y * g.AxisY + z * g.AxisZ + (0.5f + b) * blob;
                var t0 = Lerp(flood, 0.95f, -0.95f);
                t.Bright = SmoothStep(t0 - 0.26f, t0 + 0.26f, v);
                break;
            }

            case GroovedKind.Dione:
            {
                var drift = Fbm(x * 1.2f + c.Ox(0), y * 1.2f + c.Oy(0), z * 1.2f + c.Oz(0), 3, 0.5f);
                var along = x * g.AxisX + y * g.AxisY + z * g.AxisZ;
                // Drift noise minus a gradient along the axis weighted by DarkBias darkens one
                // side.
                var m = 0.6f * drift - g.DarkBias * along * 1.2f;
                var lit = 0.4f - 0.9f * flood;
                t.Bright = SmoothStep(lit - 0.05f, lit + 0.45f, m + 0.1f);
                break;
            }

            default:
            {
                // Reached by Tethys, the one kind without its own case. Bright stays within 0.45
                // to 1.
                var tone = Fbm(x * CycloneTwistFade + c.Ox(0), y * CycloneTwistFade + c.Oy(0),
                    z * CycloneTwistFade + c.Oz(0), 4, 0.5f);
                var lit = 0.45f - 1f * flood;
                t.Bright = 0.45f + 0.55f * SmoothStep(lit - 0.05f, lit + 0.6f, tone);
                break;
            }
        }

        // Where no lane or corona set a groove mode, a single parallel set runs
        // across the lit surface instead.
        if (t.Mode == GrooveMode.None && g.Kind != GroovedKind.Miranda && t.Bright > 0.05f)
        {
            t.Mode = GrooveMode.Parallel;
            t.DirX = g.GrooveDirX;
            t.DirY = g.GrooveDirY;
            t.Frequency = g.GrooveFrequency;
            t.Strength = t.Bright * g.GrooveSets * 0.5f;
        }
    }

    /// <summary>
    /// Returns a height offset and writes an albedo change. A missing mode or strength ≤ 0.02
    /// yields 0 for both.
    /// </summary>
    private static float GrooveShade(Context c, GroovedWorld g, in GroovedTerrain t,
        float x, float y, float z, float vx, float vy, out float albedo)
    {
        albedo = 0f;
        if (t.Mode == GrooveMode.None || t.Strength <= 0.02f)
        {
            return 0f;
        }

        // Sharp is the strength scaled by 0.3 to 1 as c.Cracks goes from 0 to 1.
        var sharp = t.Strength * (0.3f + 0.7f * c.Cracks);
        var bend = g.GrooveBend
            * (Noise(x * CycloneTwistFade + c.Ox(4), y * CycloneTwistFade + c.Oy(4), z * CycloneTwistFade + c.Oz(4))
               + TitanSeaDepth
               * Noise(x * 3.1f + c.Ox(4) + 9f, y * 3.1f + c.Oy(4), z * 3.1f + c.Oz(4)));
        float across, along, lit;
        // Each lit value is the groove normal dotted with the fixed unit direction (−0.6, 0.8);
        // crossX is that product for the second lane frame.
        var crossX = -g.RegionSin2 * -0.6f + g.RegionCos2 * 0.8f;
        switch (t.Mode)
        {
            case GrooveMode.Concentric:
            {
                var dx = vx - t.CentreX;
                var dy = vy - t.CentreY;
                // The small addition avoids dividing by zero at the corona centre.
                var range = MathF.Sqrt(dx * dx + dy * dy) + 1e-5f;
                across = range + bend * 0.1f;
                along = 0.5f * (dx * t.DirX + dy * t.DirY) / range;
                lit = (dx * -0.6f + dy * 0.8f) / range;
                break;
            }

            case GrooveMode.Chevron:
            {
                var arm = vx * t.DirX + vy * t.DirY;
                // Adding 0.3·|arm| bends straight bands into V shapes that mirror about the arm
                // axis.
                across = -vx * t.DirY + vy * t.DirX + 0.3f * MathF.Abs(arm)
                    + bend * 0.1f;
                along = arm;
                lit = -t.DirY * -0.6f + t.DirX * 0.8f;
                break;
            }

            default:
                if (t.HasCoords)
                {
                    across = t.Across + bend * CloudyMeanderAmplitude;
                    along = t.Along;
                    lit = -g.RegionSin * -0.6f + g.RegionCos * 0.8f;
                }
                else
                {
                    across = -vx * t.DirY + vy * t.DirX + bend * 0.05f + t.Offset;
                    along = vx * t.DirX + vy * t.DirY;
                    lit = -t.DirY * -0.6f + t.DirX * 0.8f;
                }

                break;
        }

        var frequency = t.Frequency * TitanShallowLift;
        var pixels = 1f / (frequency * 1.7f * c.Pixel);
        // Pixels is the on-screen groove spacing. Detail is 0 below 8 pixels and reaches 1 at
        // GrooveFullWavePixels.
        var detail = SmoothStep(8f, GrooveFullWavePixels, pixels);
        // Cluster's two factors span 0.55–1 and 0.3–1, so the product ranges from 0.165 to 1.
        var cluster = 0.55f + 0.45f * SmoothStep(-0.25f, 0.4f,
            Noise(x * 2.6f + c.Ox(5), y * 2.6f + c.Oy(5), z * 2.6f + c.Oz(5)));
        cluster *= 0.3f + 0.7f * SmoothStep(-0.5f, 0.5f,
            Fbm(x * CityDistrictsPerRadius + c.Ox(12), y * CityDistrictsPerRadius + c.Oy(12),
                z * CityDistrictsPerRadius + c.Oz(12), 2, 0.5f));
        // A shallow depression under the grooves; it is returned alone when they are too fine to
        // draw.
        var floor = -0.1f * sharp * cluster;
        if (detail <= 0f)
        {
            return floor;
        }

        // DomainSeed mod 97 gives a phase from 0 to 29.76, passed to FurrowSet as the noise z
        // coordinate.
        var phase = (float)(g.DomainSeed % 97u) * 0.31f;
        var tip = 1.5f * c.Pixel;
        var falloff = MathF.Max(0.1f, frequency * c.Pixel * 3f);
        float set;
        // Between weights 0.02 and 0.98 both sets are blended; at 0.98 and above, only the second
        // set is drawn.
        if (t.HasCoords && t.W2 > 0.02f && t.W2 < 0.98f)
        {
            // At a domain border each set is sampled on its own and the results
            // are blended by the second set's weight.
            var dev = (1f - t.W2) * FurrowSet(c, t.Across + bend * CloudyMeanderAmplitude, t.Along, frequency, tip, falloff,
                          phase, lit, out var albedo0)
                      + t.W2 * FurrowSet(c, t.Across2 + bend * CloudyMeanderAmplitude, t.Along2, frequency * TitanStretch, tip,
                          falloff, phase + 5f, crossX, out var albedo2);
            albedo = ((1f - t.W2) * albedo0 + t.W2 * albedo2) * detail * sharp * cluster;
            set = dev;
        }
        else
        {
            if (t.HasCoords && t.W2 >= 0.98f)
            {
                across = t.Across2 + bend * CloudyMeanderAmplitude;
                along = t.Along2;
                lit = crossX;
                // The second set is drawn at a frequency scaled by TitanStretch, and its phase is
                // shifted by 5 so its noise is decorrelated from the first.
                frequency *= TitanStretch;
                phase += 5f;
            }

            var dev = FurrowSet(c, across, along, frequency, tip, falloff, phase, lit, out var albedo0);
            albedo = albedo0 * detail * sharp * cluster;
            set = dev;
        }

        // The furrow value is clamped to ±0.4 before the detail, sharpness and cluster factors
        // scale it.
        return floor + System.Math.Clamp(set, -0.4f, 0.4f) * detail * sharp * cluster;
    }

    /// <summary>
    /// The across coordinate times 1.7f plus a noisy sway gives a stripe coordinate. Its integer
    /// part indexes one furrow and its fractional part is the position across that furrow.
    /// </summary>
    private static float FurrowSet(Context c, float across, float along, float f, float epsilon, float aa,
        float oz, float lit, out float albedo)
    {
        var sway = 2.6f * Noise(across * f * 0.12f + c.Ox(6), along * 0.9f + c.Oy(6), oz)
                   + 0.6f * Noise(across * f * 0.4f + c.Ox(7), along * 2.3f + c.Oy(7), oz + 3f)
                   + TitanHemisphereContrast * Noise(across * f * 0.9f + c.Ox(7) + 5f, along * 5f + c.Oy(7),
                       oz + 8f);
        var unicorn = across * f * 1.7f + sway;
        var ribs = unicorn - MathF.Floor(unicorn);
        // Ridge is a triangle wave: 0 at furrow edges and 1 at the middle, so ribs 0.25 gives 0.5.
        var ridge = 1f - MathF.Abs(2f * ribs - 1f);
        // Edge widens the smoothing as furrows approach pixel size and never drops below 0.07.
        var edge = MathF.Max(0.07f, f * 1.7f * c.Pixel * GiantCellFrequency);
        var crest = SmoothStep(TitanDeepShade - edge, 0.98f, ridge);
        var hollow = SmoothStep(0.12f + edge, 0f, ridge);
        // The gate noise is indexed by the furrow number, so whole furrows fade in and out along
        // their length.
        var gate = SmoothStep(-0.05f, 0.4f,
            Noise(along * 6f + MathF.Floor(unicorn) * 2.3f + c.Ox(9), c.Oy(9) + oz, MathF.Floor(unicorn) * 0.9f));
        var grain = (0.35f + 0.65f * (0.5f + 0.5f * Noise(MathF.Floor(unicorn) * 1.73f + c.Ox(8), oz + 1.9f, c.Oz(8)))) * gate;
        // Crests brighten with weight 0.3 and hollows darken with weight 0.5, both scaled by the
        // furrow's grain.
        albedo = (crest * 0.3f - hollow * 0.5f) * grain;
        // Pit steps from +1 to −1 across each furrow's midpoint, over a width of 2·edge.
        var pit = SmoothStep(-edge, edge, 0.5f - ribs) * 2f - 1f;
        // The lighting term scales the step by 0.3 to 1 with |lit| and flips it by lit's sign; a
        // lit of exactly 0 counts as positive.
        return grain * pit * (0.3f + 0.7f * MathF.Abs(lit)) * MathF.Sign(lit == 0f ? 1f : lit) * IceSharpnessCeiling;
    }
}
