/*
 * Renders a desert world as one colour per sphere point. PrepareDesertWorld rolls a seeded
 * DesertData once and stores it in Context.Data. It then calibrates the dark and playa levels by
 * sampling DesertAlbedoField and DesertElevationField, which both cast Context.Data, so that store
 * must come first. DesertWorld prepares the data lazily on its first call, warps each point with
 * DesertWarp, and layers relief, wind bands, dunes, playas, volcanoes, fractures, craters, polar
 * dust and dust clouds into an albedo plus a summed shade term. The calibration fields and the
 * renderer share the warp and the elevation formula, so the calibrated levels line up with the
 * values being rendered.
 */
namespace GarleZa.Core.Bodies;

/// <summary>Dune seas, sandstone terraces, lava flats, crater fields, and ash fans under one wind band.</summary>
public static partial class PlanetArtBaker
{
    /// <summary>Rolls the desert order with its wind, dune, plateau and volcano parameters,
    /// then fixes the dark and playa levels.</summary>
    private static DesertData PrepareDesertWorld(Context c)
    {
        DesertData data = new();
        Rgb[] palette = c.Palette;
        // The airless rock set is built first; its craters and its bright tone are read again near
        // the end of DesertWorld.
        data.Rock = BuildAirless(c, palette[0], palette[3], palette[1].Lighter(0.12f), 5);

        // Every roll follows one chain started at seed slot 40, with each Next advancing it, so
        // inserting or reordering a roll shifts every value after it.
        uint rs = c.SeedFor(40);
        float r = Unit(rs);
        // The order comes from cumulative thresholds. For example, r = 0.7 passes 0.24, 0.5 and
        // 0.62 but not 0.76, giving Lava, while any r at or above 0.88 gives Basin.
        data.Kind = r < 0.24f ? (int)DesertOrder.Erg : r < 0.5f ? (int)DesertOrder.Shield
            : r < 0.62f ? (int)DesertOrder.Badlands : r < 0.76f ? (int)DesertOrder.Lava
            : r < 0.88f ? (int)DesertOrder.Fields : (int)DesertOrder.Basin;
        rs = Next(rs);
        float u = Unit(rs);
        // dark is the share of the surface meant to turn dark, later converted into a quantile of
        // the albedo field. Lava has the highest range: u = 0.2 gives 0.57, so DarkLevel is taken
        // at quantile 0.43.
        float dark = data.Kind switch
        {
            (int)DesertOrder.Erg => 0.04f + 0.08f * u,
            (int)DesertOrder.Shield => 0.1f + 0.28f * u,
            (int)DesertOrder.Badlands => 0.18f + 0.22f * u,
            (int)DesertOrder.Lava => 0.5f + 0.35f * u,
            (int)DesertOrder.Fields => 0.12f + 0.25f * u,
            _ => 0.3f + 0.3f * u,
        };

        rs = Next(rs);
        data.AlbedoFrequency = 1.2f + 1.3f * Unit(rs);
        rs = Next(rs);
        data.DarkEdge = 0.08f + 0.12f * Unit(rs);
        rs = Next(rs);
        // Wind direction used by the streak, shear, band and ripple terms; the perpendicular split
        // in DesertStreak treats it as unit length.
        UnitVector(rs, out data.WindX, out data.WindY, out data.WindZ);
        rs = Next(rs);
        data.StreakStretch = 1.5f + 3f * Unit(rs);       // wind-streak pattern

        rs = Next(rs);
        // Badlands get a large dune share and a stronger amplitude, while every other order stays
        // under 0.15 × the roll; DesertWorld drops dunes entirely at a share of 0.02 or less.
        data.DuneShare = data.Kind == (int)DesertOrder.Badlands ? 0.55f + 0.2f * Unit(rs) : 0.15f * Unit(rs);
        data.DuneAmp = data.Kind == (int)DesertOrder.Badlands ? 0.6f : 0.25f;
        rs = Next(rs);
        data.DuneFrequency = 38f + 45f * Unit(rs);
        UnitVector(rs, out data.DuneX, out data.DuneY, out data.DuneZ);

        rs = Next(rs);
        UnitVector(rs, out data.DichotomyX, out data.DichotomyY, out data.DichotomyZ);
        rs = Next(rs);
        data.DichotomyShare = 0.25f + 0.55f * Unit(rs);

        rs = Next(rs);
        UnitVector(rs, out data.CanyonX, out data.CanyonY, out data.CanyonZ);
        rs = Next(rs);
        data.CanyonWidth = 0.012f + 0.03f * Unit(rs);
        rs = Next(rs);
        data.CanyonLength = 0.3f + 0.7f * Unit(rs);
        rs = Next(rs);
        data.TrunkShare = 0f;
        rs = Next(rs);
        // Storms exist only when this roll is under 0.35; their strength is then 0.4 plus 0.6
        // times the next state in the chain.
        data.StormShare = Unit(rs) < 0.35f ? 0.4f + 0.6f * Unit(Next(rs)) : 0f;

        rs = Next(rs);
        data.Roughness = 0.5f + Unit(rs);
        rs = Next(rs);
        // Terraces appear only on Lava, with a strong share, and on Basin, with a fixed 0.3. Step
        // count and sharpness are rolled for every order but are only read when PlateauShare is
        // positive.
        data.PlateauShare = data.Kind == (int)DesertOrder.Lava ? 0.8f + 0.2f * Unit(rs)
            : data.Kind == (int)DesertOrder.Basin ? 0.3f : 0f;
        data.PlateauSteps = 3f + 4f * Unit(Next(rs));
        data.PlateauSharp = 0.07f + 0.12f * Unit(Next(Next(rs)));
        rs = Next(rs);
        // Fracture amplitude is non-zero only for Lava worlds.
        data.FractureAmp = data.Kind == (int)DesertOrder.Lava ? 0.07f + 0.06f * Unit(rs) : 0f;
        data.FractureScale = 9f + 9f * Unit(Next(rs));

        rs = Next(rs);
        // Only Basin worlds get a playa share, which also gates the playa quantile below and the
        // playa block in DesertWorld.
        data.PlayaShare = data.Kind == (int)DesertOrder.Basin ? 0.18f + 0.22f * Unit(rs) : 0f;
        data.RidgeAmp = data.Kind == (int)DesertOrder.Erg ? 0.7f + 0.3f * Unit(rs)
            : data.Kind == (int)DesertOrder.Lava ? 0.5f : 0.25f * Unit(Next(rs));
        data.RidgeFrequency = 2.4f + 2.2f * Unit(Next(rs));
        // CraterBias scales crater density: 1.15 on erg, 0.6 on badlands and 1 otherwise.
        data.CraterBias = data.Kind == (int)DesertOrder.Erg ? 1.15f : data.Kind == (int)DesertOrder.Badlands ? 0.6f : 1f;
        data.BandStrength = 0.25f + 0.3f * Unit(Next(rs));
        data.BandFrequency = 2.5f + 5f * Unit(Next(Next(rs)));

        // Lava worlds mix strata over rock hardest (RockMix 0.6 against 0.22) and have full
        // Rockiness, which later scales how much crest relief shows.
        data.RockMix = data.Kind == (int)DesertOrder.Lava ? 0.6f : 0.22f;
        data.Rockiness = data.Kind switch
        {
            (int)DesertOrder.Erg => 0.3f,
            (int)DesertOrder.Shield => 0.55f,
            (int)DesertOrder.Badlands => 0.3f,
            (int)DesertOrder.Lava => 1f,
            (int)DesertOrder.Fields => 0.7f,
            _ => 0.5f,
        };
        data.DarkSplotch = data.Kind switch
        {
            (int)DesertOrder.Erg => 0.3f,
            (int)DesertOrder.Shield => 0.65f,
            (int)DesertOrder.Badlands => 0.55f,
            (int)DesertOrder.Lava => 0.3f,
            (int)DesertOrder.Fields => 0.5f,
            _ => 0.35f,
        };
        data.StrataSeed = Next(rs);
        data.StrataLayers = 8f + 18f * Unit(Next(Next(rs)));

        rs = Next(rs);
        // Fields worlds start at two volcanoes and add int(3u). Other orders get none when the
        // roll is under 0.55, else one plus int(2u). The Min caps the count at four.
        int volcanoes = data.Kind == (int)DesertOrder.Fields ? 2 + (int)(Unit(Next(rs)) * 3f)
            : Unit(rs) < 0.55f ? 0 : 1 + (int)(Unit(Next(rs)) * 2f);
        volcanoes = Math.Min(volcanoes, 4);
        data.Volcanoes = new DesertVolcano[volcanoes];
        rs = Next(rs);
        for (int i = 0; i < volcanoes; i++)
        {
            rs = Next(rs);
            float lat = (Unit(rs) * 2f - 1f) * 0.8f;
            rs = Next(rs);
            float lon = (Unit(rs) * 2f - 1f) * 0.8f;
            // lat and lon lie within ±0.8, and y0 lifts the point onto the positive-z side, with
            // the 0.1 floor keeping it positive in the corners. Example: lat = lon = 0.8 gives 1 -
            // 1.28 < 0, so y0 = √0.1 ≈ 0.316, and normalising by about 1.175 yields about (0.68,
            // 0.68, 0.27).
            float y0 = MathF.Sqrt(MathF.Max(0.1f, 1f - lat * lat - lon * lon));
            float invLen = 1f / MathF.Sqrt(lat * lat + lon * lon + y0 * y0);
            float px0 = lat * invLen, py0 = lon * invLen, pz0 = y0 * invLen;
            UnfoldFront(c.Sphere, ref px0, ref py0, ref pz0);
            rs = Next(rs);
            // Fields volcanoes are larger: radius 0.1 + 0.15u against 0.07 + 0.1u.
            float radius = (data.Kind == (int)DesertOrder.Fields ? 0.1f : 0.07f)
                + (data.Kind == (int)DesertOrder.Fields ? 0.15f : 0.1f) * Unit(rs);
            rs = Next(rs);
            data.Volcanoes[i] = new DesertVolcano
            {
                X = px0, Y = py0, Z = pz0,
                Radius = radius,
                Caldera = 0.12f + 0.2f * Unit(rs),
                Dark = 0.3f + 0.5f * Unit(Next(rs)),
            };
        }
        // Stored before the quantiles because DesertAlbedoField and DesertElevationField read
        // their parameters by casting c.Data; left unset, those reads would fail. DesertWorld's
        // lazy assignment then stores the same object again.
        c.Data = data;

        // The dark level is a quantile of the albedo field, and the playa level one of the
        // elevation field, so each covers its own share of the surface.
        data.DarkLevel = Quantile(c, DesertAlbedoField, 1f - dark);
        // The playa quantile is taken only when a playa share was rolled, leaving PlayaLevel unset
        // here otherwise; DesertWorld checks PlayaShare before reading it.
        if (data.PlayaShare > 0f)
        {
            data.PlayaLevel = Quantile(c, DesertElevationField, data.PlayaShare);
        }

        return data;
    }

    /// <summary>Warps the sample point so every field of the world reads the same warped position.</summary>
    private static void DesertWarp(Context c, float x, float y, float z,
        out float qx, out float qy, out float qz)
    {
        // Both offsets come from two noise reads at frequency 1.3, and z reuses their difference
        // instead of a third read. The amount grows from 0.025 at zero turbulence to 0.095 at
        // turbulence 1.
        float wx = Noise(x * 1.3f + c.Ox(0), y * 1.3f + c.Oy(0), z * 1.3f + c.Oz(0));
        float wy = Noise(x * 1.3f + c.Ox(1), y * 1.3f + c.Oy(1), z * 1.3f + c.Oz(1));
        float amount = 0.025f + 0.07f * c.Turbulence;
        qx = x + amount * wx;
        qy = y + amount * wy;
        qz = z + amount * (wx - wy) * 0.6f;
    }

    /// <summary>The low-frequency elevation of the warped point; the playa carve reads the same
    /// function, so its share is that world's land.</summary>
    private static float DesertElevation(Context c, DesertData d,
        float qx, float qy, float qz)
    {
        float freq = d.AlbedoFrequency;
        // Octaves come from OctavesFor but never exceed four. DesertWorld's crust term uses the
        // same coordinates, octave cap and 0.5 argument, so the playa level calibrated on this
        // function matches the crust it is compared against.
        return Fbm(qx * freq + c.Ox(2), qy * freq + c.Oy(2), qz * freq + c.Oz(2),
            Math.Min(c.OctavesFor(freq, 6), 4), 0.5f);
    }

    /// <summary>The elevation reading for the world held in <see cref="Context.Data"/>.</summary>
    private static float DesertElevationField(Context c, float x, float y, float z)
    {
        // Applies the same warp DesertWorld uses, so quantiles are taken at the positions the
        // renderer actually samples.
        DesertWarp(c, x, y, z, out float qx, out float qy, out float qz);
        return DesertElevation(c, (DesertData)c.Data!, qx, qy, qz);
    }

    /// <summary>The streaked albedo field: the warped frame split along its wind, so the
    /// pattern stretches out along the wind while staying fine across it.</summary>
    private static float DesertStreak(Context c, DesertData d, float qx, float qy, float qz)
    {
        // along is the projection on the wind, and subtracting it leaves the perpendicular part.
        // The across part is scaled by StreakStretch × 3 but the along part only by 0.9, so with
        // StreakStretch 2 the pattern changes about 6.7 times faster across the wind than along
        // it.
        float along = qx * d.WindX + qy * d.WindY + qz * d.WindZ;
        float perpX = qx - along * d.WindX, perpY = qy - along * d.WindY, perpZ = qz - along * d.WindZ;
        float freq = d.StreakStretch * 3f;
        return Noise(perpX * freq + d.WindX * along * 0.9f + c.Ox(5),
            perpY * freq + d.WindY * along * 0.9f + c.Oy(5),
            perpZ * freq + d.WindZ * along * 0.9f + c.Oz(5));
    }

    /// <summary>
    /// Returns elevation plus 0.12 × streak for the warped point; the quantile of this sum fixes
    /// DarkLevel.
    /// </summary>
    private static float DesertAlbedoField(Context c, float x, float y, float z)
    {
        DesertData d = (DesertData)c.Data!;
        DesertWarp(c, x, y, z, out float qx, out float qy, out float qz);
        return DesertElevation(c, d, qx, qy, qz) + 0.12f * DesertStreak(c, d, qx, qy, qz);
    }

    private static Rgb DesertWorld(Context c, float x, float y, float z)
    {
        // Prepares the world on the first call and reuses it afterwards; if c.Data already holds
        // some other type, the cast throws.
        DesertData d = (DesertData)(c.Data ?? (c.Data = PrepareDesertWorld(c)));
        Rgb[] p = c.Palette;
        DesertWarp(c, x, y, z, out float qx, out float qy, out float qz);

        // Base relief: the low crust, the crest ridges, and a finer detail layer.
        float albFreq = d.AlbedoFrequency;
        // The crust is the lit form of DesertElevation and also returns its slope. The crest
        // shifts its coordinates by 21, 9 and 4, which moves it away from the fracture ridges that
        // read slot 8 unshifted.
        float crust = FbmLit(qx * albFreq + c.Ox(2), qy * albFreq + c.Oy(2), qz * albFreq + c.Oz(2),
            Math.Min(c.OctavesFor(albFreq, 6), 4), -0.6f * albFreq, 0.8f * albFreq, 0f, out float crustSlope, 0.5f);
        float ridgeFreq = d.RidgeFrequency + 0.8f;
        float crest = RidgedLit(qx * ridgeFreq + c.Ox(8) + 21f, qy * ridgeFreq + c.Oy(8) + 9f, qz *ridgeFreq + c.Oz(8) + 4f,
            Math.Min(c.OctavesFor(ridgeFreq, 5), 4), -0.6f * ridgeFreq, 0.8f * ridgeFreq, 0f, out float crestSlope);
        float n2 = FbmLit(qx * 5f + c.Ox(10), qy * 5f + c.Oy(10), qz * 5f + c.Oz(10),
            Math.Min(c.OctavesFor(5f, 5), 4), -3f, 4f, 0f, out float n2Slope, 0.5f);
        float streak = DesertStreak(c, d, qx, qy, qz);
        float mottle = Noise(qx * 2.2f + c.Ox(6), qy * 2.2f + c.Oy(6), qz * 2.2f + c.Oz(6));
        float n3 = Noise(qx * 13f + c.Ox(1), qy * 13f + c.Oy(1), qz * 13f + c.Oz(1));
        // This equals DesertAlbedoField at this point, so DarkLevel applies directly in the
        // dark-splotch ramp below.
        float field = crust + 0.12f * streak;

        // Stormy ground exposes more of the rock.
        float stormy = 0.15f + 0.85f * SmoothStep(-0.5f, 0.3f,
            Noise(x * 1.3f + c.Ox(3) + 4f, y * 1.3f + c.Oy(3), z * 1.3f + c.Oz(3)) + 0.5f * crust);
        float exposed = d.Rockiness * stormy;

        // The dichotomy boundary draws one side of the world toward the third palette tone.
        float dip = x * d.DichotomyX + y * d.DichotomyY + z * d.DichotomyZ;
        float giant = Noise(x * 1.4f + c.Ox(3), y * 1.4f + c.Oy(3), z * 1.4f + c.Oz(3));
        // drawn rises where the dichotomy direction, broad noise and share agree. A larger share
        // both lowers the upper edge (0.475 at share 0.25, 0.2 at 0.8) and adds to the input,
        // widening the drawn side.
        float drawn = SmoothStep(0.05f, 0.5f * (1f - d.DichotomyShare) + 0.1f,
            dip * 0.7f + giant * 0.8f - 0.3f + d.DichotomyShare * 0.5f);
        Rgb albedo = Rgb.Mix(p[0], p[1], SmoothStep(-0.35f, 0.4f, field + 0.25f * n2));
        albedo = Rgb.Mix(albedo, p[3], drawn * 0.5f);
        albedo *= 1f + 0.12f * n2 + 0.07f * n3;

        // Wind shear stretches a finer field along the wind.
        float along = qx * d.WindX + qy * d.WindY + qz * d.WindZ;
        float shearFreq = 9f;
        // stretch is negative for the rolled StreakStretch range and shrinks the along-wind
        // frequency. Example with StreakStretch 2: stretch is -0.5, so the along-wind component
        // runs at 9 × (1 - 0.4) = 5.4 while the across component stays at 9.
        float stretch = 1f / d.StreakStretch - 1f;
        int shearOctaves = Math.Min(c.OctavesFor(shearFreq, 4), 4);
        float sx = qx * shearFreq + stretch * along * d.WindX * shearFreq * 0.8f + c.Ox(5);
        float sy = qy * shearFreq + stretch * along * d.WindY * shearFreq * 0.8f + c.Oy(5);
        float sz = qz * shearFreq + stretch * along * d.WindZ * shearFreq * 0.8f + c.Oz(5);
        float shear = FbmLit(sx, sy, sz, shearOctaves, -0.6f * shearFreq, 0.8f * shearFreq, 0f, out float shearSlope, 0.5f);
        // The slopes are clamped so that fine derivatives cannot swamp the shade sum, which is
        // itself clamped to ±0.3 near the end.
        shearSlope = Math.Clamp(shearSlope, -8f, 8f);
        crestSlope = Math.Clamp(crestSlope, -3.5f, 3.5f);
        n2Slope = Math.Clamp(n2Slope, -10f, 10f);

        // Wind bands: a bright and a dark arm along the wind.
        float bands = Noise(along * d.BandFrequency + c.Ox(7) + 3f,
            n2 * 0.8f + c.Oy(7), mottle * 0.8f + c.Oz(7));
        // The bright arm fades in as bands rises past -0.15. The dark arm passes its edges high to
        // low, so it grows as bands falls below 0.1.
        albedo = Rgb.Mix(albedo, p[1], d.BandStrength * SmoothStep(-0.15f, 0.55f, bands));
        albedo = Rgb.Mix(albedo, p[3], d.BandStrength * 0.8f * SmoothStep(0.1f, -0.5f, bands));
        albedo *= 1f + 0.26f * shear;
        // A warm tint drifts over part of the surface.
        albedo = Rgb.Mix(albedo, new Rgb(albedo.R * 1.12f, albedo.G * 0.94f, albedo.B * 0.8f),
            0.5f * SmoothStep(-0.2f, 0.5f, Noise(
                qx * 1.7f + c.Ox(11) + 9f, qy * 1.7f + c.Oy(11), qz * 1.7f + c.Oz(11))));

        // Coarse grain brightens and darkens the ground.
        float grain = Fbm(x * 1.7f + c.Ox(16) + 3f, y * 1.7f + c.Oy(16),
            z * 1.7f + c.Oz(16), 3, 0.5f);
        albedo *= 1f + 0.4f * grain;
        // Where grain is negative, the ground also drifts toward a mid tone halfway between
        // palette tones 2 and 3.
        albedo = Rgb.Mix(albedo, Rgb.Mix(p[2], p[3], 0.5f) * (1f + 0.2f * grain), 0.35f * SmoothStep(-0.05f, 0.35f, -grain));

        // The world's relief, unlit: crust and crest, with plateau terraces where the order has them.
        float draped = crust * 0.5f + exposed * 0.9f * (crest - 0.25f);
        // draped and shape are the relief value and its slope in matching proportions: half the
        // crust plus the crest, weighted by exposed rock.
        float shape = crustSlope * 0.5f + exposed * 0.9f * crestSlope;
        float gullyX = 0f, gullyY = 0f;
        if (d.PlateauShare > 0f)
        {
            // center rescales the crust so terraces start where crust is about -0.19 and reach
            // full riser near 0.09; for example, crust 0 gives center 0.42, inside that ramp.
            float center = (crust + 0.3f) * 1.4f;
            float riser = d.PlateauShare * SmoothStep(0.15f, 0.55f, center);
            float warped = center + 0.06f * n2;
            // gullyX is the terrace offset from the smooth height, scaled by riser. gullyY turns
            // the terrace slope factor, capped at 18 and minus one for the untouched slope, into
            // extra slope along the crust gradient.
            gullyX = riser * (Terrace(warped, d.PlateauSteps, d.PlateauSharp + 0.1f) - warped);
            gullyY = -riser * (MathF.Min(TerraceSlope(warped, d.PlateauSteps, d.PlateauSharp + 0.1f), 18f) - 1f)
                * crustSlope * 1.4f;
        }

        float steep = Saturate(MathF.Abs(shape + gullyY * 0.05f) * 0.5f);
        float caps = SmoothStep(-0.2f, 0.45f, Noise(
            x * 1.9f + c.Ox(6) + 2f, y * 1.9f + c.Oy(6), z * 1.9f + c.Oz(6)));
        // layered marks exposed, capped strata on high crests or steep ground, gated by the caps
        // noise; it also suppresses ripples and dunes further down.
        float layered = Saturate((SmoothStep(0.35f, 0.9f, crest) * exposed + steep * 0.25f * exposed) * caps * 0.7f);
        // Dark splotches gather around the dark level of the albedo field.
        float domed = d.DarkSplotch * SmoothStep(d.DarkLevel - 0.17f - d.DarkEdge,
            d.DarkLevel + 0.17f + d.DarkEdge,
            field + 0.1f * n2 + 0.03f * n3 + 0.02f * shear);
        Rgb bedded = Rgb.Mix(p[2], albedo, 0.4f) * (0.85f + 0.3f * (0.5f * n3 + 0.5f * n2));
        // rise selects which stratum a point shows; relief and terrace offset are multiplied by
        // the layer count, so more layers give thinner bands.
        float rise = draped * d.StrataLayers * 0.6f + 1.2f * n2 + gullyX * d.StrataLayers;
        Rgb bands2 = Strata(c, d.StrataSeed, rise,
            MathF.Abs(shape) * c.Pixel * d.StrataLayers * 0.6f,
            0u, bedded, 0.45f, 0.45f);
        albedo = Rgb.Mix(albedo, bands2 * (1f + 0.15f * gullyX), layered * d.RockMix);
        // The dark-splotch mix is weaker on the drawn side, weighted by domed × (0.5 - 0.2 ×
        // drawn); domed itself ramps across DarkLevel ± (0.17 + DarkEdge) of the calibrated field.
        albedo = Rgb.Mix(albedo, Rgb.Mix(p[2], albedo, 0.25f) * 0.9f,
            domed * (0.5f - 0.2f * drawn));
        albedo *= 1f + 0.5f * gullyX;

        // Shading from the slopes, the fine basins and the wind ripples.
        float shade = -shearSlope * 0.02f * (0.4f + d.DuneShare)
            - (shape - crustSlope * 0.4f) * 0.05f
            - n2Slope * 0.02f * (0.5f + 0.5f * exposed) * d.Roughness * 1.4f + gullyY * 0.012f;
        // The basin term is a fine lit fBm whose value is discarded. Only its clamped slope feeds
        // the shade, weakened in calm ground and where small is low.
        int basinOctaves = Math.Min(c.OctavesFor(22f, 4), 3);
        float shallow = 0.16f * Noise(qx * 6f + c.Ox(18), qy * 6f + c.Oy(18), qz * 6f + c.Oz(18));
        FbmLit(qx * 22f + c.Ox(17) + shallow * 22f * 0.5f, qy * 22f + c.Oy(17) - shallow * 22f * 0.4f, qz * 22f + c.Oz(17),
            basinOctaves, -13.2f, 17.6f, 0f, out float basin, 0.5f);
        float small = 0.25f + 0.75f * SmoothStep(-0.35f, 0.35f, Noise(qx * 4.1f + c.Ox(19), qy * 4.1f + c.Oy(19), qz * 4.1f + c.Oz(19)));
        shade -= Math.Clamp(basin, -8f, 8f) * 0.012f * (0.35f + 0.65f * stormy) * small;
        float duneReach = SmoothStep(0.1f, 0.5f, Noise(
            qx * 3.1f + c.Ox(12) + 6f, qy * 3.1f + c.Oy(12), qz * 3.1f + c.Oz(12)) + 0.25f * n2) * (1f - 0.7f * layered);
        // Ripples are computed only where the dune reach is more than negligible.
        if (duneReach > 0.01f)
        {
            (float ripple, float shadeRipple) = DesertWindRipples(c, d, qx, qy, qz);
            albedo *= 1f + ripple * duneReach;
            shade += shadeRipple * duneReach;
        }

        // Dune fields over the open sand.
        float waves = d.DuneShare <= 0.02f ? 0f
            : SmoothStep(0.15f, 0.5f, Noise(qx * 2.4f + c.Ox(4), qy * 2.4f + c.Oy(4), qz * 2.4f + c.Oz(4)) * 0.8f
                + 0.35f * n2 + d.DuneShare * 0.5f) * (1f - drawn * 0.6f) * (1f - layered)
                * (d.Kind == (int)DesertOrder.Badlands ? 1f : 0.35f + 0.65f * domed);
        // waves is zero when DuneShare is 0.02 or less. It is reduced on the drawn side and on
        // layered rock, and outside badlands it mostly follows the dark splotches.
        if (waves > 0.02f)
        {
            // grade reuses the shear field as a sign of the local dune face, clamped to ±1 before
            // tinting the sand.
            float grade = Math.Clamp(shear * 2.2f, -1f, 1f);
            Rgb sand = Rgb.Mix(p[1], p[2], 0.3f + 0.4f * domed);
            albedo = Rgb.Mix(albedo, sand * (1f + 0.09f * grade * d.DuneAmp), waves * (0.55f + 0.3f * d.DuneShare));
            shade -= shearSlope * 0.035f * d.DuneAmp * waves;
        }

        float flatness = 0f;
        if (d.PlayaShare > 0f)
        {
            // With its edges passed high to low, flatness rises as the noisy crust drops below
            // PlayaLevel: it is full at 0.08 under the level and zero at 0.12 above it. Squaring
            // then sharpens the shoreline.
            flatness = SmoothStep(d.PlayaLevel + 0.12f, d.PlayaLevel - 0.08f, crust + 0.1f * n2 + 0.07f * n3 + 0.05f * mottle);
            flatness *= flatness;
            if (flatness > 0f)
            {
                Rgb dry = Rgb.Mix(p[4], p[1], 0.45f + 0.2f * SmoothStep(-0.3f, 0.5f, n2)) * (0.96f + 0.06f * n3);
                ViewPlane(x, y, z, out float viewX, out float viewY);
                (float edge, float cell) = PlateCells(c, x, y, z, viewX, viewY, 22f,
                    7, c.SeedFor(42));
                // Thin darkened lines trace polygon edges where cell - edge is under 0.06. Their
                // strength is scaled by DetailFade of the display radius over the same 22 passed
                // to PlateCells, times 0.7.
                dry *= 1f - 0.1f * SmoothStep(0.06f, 0f, cell - edge) * DetailFade(c.DisplayRadiusPx / 22f * 0.7f);
                albedo = Rgb.Mix(albedo, dry, flatness * 0.85f);
                // Flat playa ground keeps as little as 30% of the shade accumulated so far.
                shade *= 1f - 0.7f * flatness;
            }
        }

        // Volcano domes with dark aprons and bright calderas.
        for (int i = 0; i < d.Volcanoes.Length; i++)
        {
            ref DesertVolcano v = ref d.Volcanoes[i];
            float kx = x - v.X, ky = y - v.Y, kz = z - v.Z;
            float lengthSq = kx * kx + ky * ky + kz * kz;
            // Points beyond 2.6 radii are skipped, which also bounds the apron whose ramp ends at
            // rim 2.4.
            float reach = v.Radius * 2.6f;
            if (lengthSq > reach * reach)
            {
                continue;
            }
            float distance = MathF.Sqrt(lengthSq);
            // rim is the distance in volcano radii. The dome is full inside 0.2 and gone by 1.6,
            // and Fields aprons darken twice as strongly as others (1.4 against 0.7).
            float rim = distance / v.Radius;
            float dome = SmoothStep(1.6f, 0.2f, rim);
            albedo = Rgb.Mix(albedo, p[2], v.Dark * 0.4f * SmoothStep(2.4f, 1.1f, rim)
                * (d.Kind == (int)DesertOrder.Fields ? 1.4f : 0.7f));
            albedo = Rgb.Mix(albedo, p[3], dome * 0.25f);
            // climbs is a narrow band around rim 1.05, falling to about 0.37 at ±0.09. side
            // projects the offset onto the fixed x–y direction (-0.6, 0.8) per unit distance, so
            // one flank brightens and the opposite one darkens.
            float climbs = MathF.Exp(-(rim - 1.05f) * (rim - 1.05f) / 0.008f);
            float side = (kx * -0.6f + ky * 0.8f) / MathF.Max(distance, 0.0001f);
            shade += side * 0.1f * climbs + side * 0.05f * dome;
            float brightSlope = SmoothStep(v.Caldera + 0.08f, v.Caldera - 0.04f, rim);
            albedo = Rgb.Mix(albedo, Rgb.Mix(p[2], albedo, 0.4f) * 0.8f, brightSlope * 0.6f);
            // Near rim = Caldera this term carries the opposite sign, lighting the caldera wall
            // against the outer flank.
            shade -= side * 0.16f * MathF.Exp(-(rim - v.Caldera) * (rim - v.Caldera) / 0.006f);
        }

        // Canyon and fracture network on the exposed rock.
        float exposure = 0f;
        // At Cracks 0.01 or below, canyons and fractures are skipped and exposure stays 0.
        if (c.Cracks > 0.01f)
        {
            float canyonAlong = qx * d.CanyonX + qy * d.CanyonY + qz * d.CanyonZ;
            float halfWidth = d.CanyonWidth * (0.6f + 0.8f * c.Cracks);
            // The trunk canyon is evaluated only within halfWidth + 0.2 of its plane and only when
            // TrunkShare exceeds 0.05.
            if (MathF.Abs(canyonAlong) < halfWidth + 0.2f && d.TrunkShare > 0.05f)
            {
                float wander = 0.05f * Fbm(x * 3f + c.Ox(6), y * 3f + c.Oy(6), z * 3f + c.Oz(6), 3, 0.5f);
                float reaching = SmoothStep(-0.2f, 0.4f, Fbm(x * 1.5f + c.Ox(7), y * 1.5f + c.Oy(7),
                    z * 1.5f + c.Oz(7), 2, 0.5f) + d.CanyonLength - 0.7f);
                float across = canyonAlong + wander;
                float gully = reaching * d.TrunkShare * c.Cracks;
                exposure = SmoothStep(halfWidth + c.Pixel, halfWidth * 0.3f, MathF.Abs(across)) * gully;
                float climb = d.CanyonX * -0.6f + d.CanyonY * 0.8f;
                shade += -SmoothStepSlope(halfWidth + c.Pixel, halfWidth * 0.3f, MathF.Abs(across))
                    * (across < 0f ? -1f : 1f) * climb * gully * 0.01f;
            }
            float webbed = SmoothStep(-0.12f, 0.04f, Noise(x * 1.2f + c.Ox(5), y * 1.2f + c.Oy(5), z * 1.2f + c.Oz(5)));
            if (webbed > 0f)
            {
                float scoreFreq = 2.8f;
                float fn = RidgedLit(qx * scoreFreq + c.Ox(8), qy * scoreFreq + c.Oy(8), qz * scoreFreq + c.Oz(8),
                    Math.Min(c.OctavesFor(scoreFreq, 4), 3), -0.6f * scoreFreq, 0.8f * scoreFreq, 0f, out float fnSlope);
                // Fractures show where the ridged value nears its peak. With Cracks 1, rest is
                // 0.83 and the score ramps from 0.86 to 0.99.
                float rest = 0.9f - 0.07f * c.Cracks;
                float score = SmoothStep(rest + 0.03f, 0.99f, fn) * c.Cracks
                    * SmoothStep(-0.2f, 0.3f, Noise(x * 2f + c.Ox(9), y * 2f + c.Oy(9), z * 2f + c.Oz(9))) * webbed;
                exposure = Saturate(exposure + score);
                shade -= SmoothStepSlope(rest, 0.98f, fn) * fnSlope * 0.012f * c.Cracks * webbed;
            }
            albedo = Rgb.Mix(albedo, p[2] * 0.7f, exposure * 0.35f);
        }

        // Craters, clumped and denser on the drawn side of the dichotomy.
        ViewPlane(x, y, z, out float planeX, out float planeY);
        // Density scales with the craters setting, the order's bias and the drawn side (0.35 off
        // it, 1 on it), times clumping. The preceding argument rises with playa flatness and, on
        // erg worlds only, away from the drawn side.
        CraterSample craters = AirlessCratersAt(c, d.Rock, x, y, z, planeX, planeY,
            flatness * 0.8f + (1f - drawn) * 0.25f * (d.Kind == (int)DesertOrder.Erg ? 1f : 0f),
            0f,
            1f * c.Craters * d.CraterBias * (0.35f + 0.65f * drawn) * CraterClumping(c, x, y, z, 14),
            MathF.Max(Facing(c, z), 0.25f));
        shade += craters.Shade;
        // Crater ejecta brightens toward the rock's bright tone.
        albedo = Rgb.Mix(albedo, d.Rock.Bright, Saturate(craters.Ejecta) * 0.35f);

        // fade takes shading to zero toward the limb, over Facing 0 to 0.4, and dims that rim by
        // up to 9%. Positive shade brightens at 0.7 of its value, while negative shade darkens
        // fully.
        float fade = SmoothStep(0f, 0.4f, Facing(c, z));
        shade = Math.Clamp(shade, -0.3f, 0.3f) * fade;
        albedo *= 1f + (shade > 0f ? shade * 0.7f : shade);
        albedo *= 1f - 0.09f * (1f - fade);

        // A dusted polar cover rides over the pole bands, standing in for the saturated cap.
        float capsAmount = c.IceCaps * 0.4f;
        // With IceCaps 1, capsAmount is 0.4 and the dust band ramps over |y| plus wobble from 0.3
        // to 0.56.
        if (capsAmount > 0.01f)
        {
            float wobble = Noise(x * 3f + c.Ox(2) + 5f, y * 2f + c.Oy(2), z * 3f + c.Oz(2));
            float band = SmoothStep(1f - capsAmount - 0.3f, 1f - capsAmount - 0.04f, MathF.Abs(y) + 0.1f * wobble)
                * SmoothStep(-0.3f, 0.5f, Noise(x * 6f + c.Ox(2), y * 3f + c.Oy(2), z * 6f + c.Oz(2)) + 0.3f);
            albedo = Rgb.Mix(albedo, p[2] * 0.85f, 0.25f * band);
            albedo = PolarFrost(c, albedo, p[4], x, y, z, capsAmount);
        }

        // High clouds are dust: bands and storm scars over the lit side only.
        if (c.Clouds > 0.01f)
        {
            // y is sampled at 5 against 2 for x and z, so the dust forms bands that vary mostly
            // with y.
            float detail = Fbm(x * 2f + c.Ox(8), y * 5f + c.Oy(8), z * 2f + c.Oz(8), c.OctavesFor(3f, 4), 0.5f);
            // The threshold drops from 0.4 at no clouds to -0.05 at Clouds 1, so more of the
            // detail field clears it as cover rises.
            float threshold = 0.4f - 0.45f * c.Clouds;
            Rgb dustCloud = p[1].Lighter(0.45f);
            albedo = Rgb.Mix(albedo, dustCloud, SmoothStep(threshold, threshold + 0.3f, detail) * 0.45f * c.Clouds);
            if (d.StormShare > 0f)
            {
                // Storm scars need a rolled StormShare and build up only as Clouds rises from 0.25
                // to 0.9.
                float storm = d.StormShare * SmoothStep(0.25f, 0.9f, c.Clouds) * (0.75f + 0.25f * detail);
                albedo = Rgb.Mix(albedo, Rgb.Mix(p[1], p[0], 0.4f).Lighter(0.1f), Saturate(storm) * 0.8f);
            }
        }

        albedo *= 1f + MicroDetail(c, x, y, z, c.Ox(3) + 19f, c.Oy(3) + 7f, c.Oz(3) + 31f, 0.12f, 0.05f, 0.2f, 0.9f);
        // Limb darkening is applied last, and the colour is clamped after it.
        return (albedo * Limb(c, z, 0.3f)).Clamped();
    }

    /// <summary>
    /// The aeolian ripples laid across the open sand: several octaves of wind-crossing
    /// wavefronts, heavily jittered along their crests so the field reads as blown sand and not
    /// a corduroy, whose filtered slope returns separately for the sunlight.
    /// </summary>
    private static (float Ripple, float ShadeSlope) DesertWindRipples(Context c, DesertData d,
        float qx, float qy, float qz)
    {
        // Ripple crests lie across the wind, since phase advances only with the along-wind
        // coordinate.
        float along = qx * d.WindX + qy * d.WindY + qz * d.WindZ;
        float ripple = 0f, shade = 0f;
        float freq = 70f;
        float amp = 1f;
        for (int octave = 0; octave < 4; octave++)
        {
            // pxCell is one ripple wavelength in pixels; for example, with Pixel 0.002 the first
            // octave is 2π/70/0.002 ≈ 45 px. Each octave is 3.1 times finer, so the loop stops at
            // the first one below CityMinimumCellPx.
            float pxCell = (2f * MathF.PI) / freq / c.Pixel;
            if (pxCell < CityMinimumCellPx)
            {
                break;
            }
            // visible fades in over the 4 px above that minimum and fades out as wavelengths grow
            // from 140 to 260 px.
            float visible = Saturate((pxCell - CityMinimumCellPx) / 4f) * Saturate((260f - pxCell) / 120f);
            if (visible > 0f)
            {
                // warp jitters the phase along the crests using a coarse term that grows with the
                // octave index and a term at 0.09 of the ripple frequency.
                float warp = 5f * Noise(qx * 11f * (octave + 1) + c.Ox(13), qy * 11f * (octave + 1) + c.Oy(13),
                    qz * 11f * (octave + 1) + c.Oz(13)) + 1.6f
                    * Noise(qx * freq * 0.09f + c.Oz(14), qy * freq * 0.09f + c.Ox(14), qz * freq * 0.09f + c.Oy(14));
                float phase = along * freq + warp;
                float wave = MathF.Sin(phase) + 0.35f * MathF.Sin(2f * phase + 0.8f);
                // slope is the exact derivative of wave with respect to phase, so the returned
                // shading follows the ripple profile.
                float slope = MathF.Cos(phase) + 0.7f * MathF.Cos(2f * phase + 0.8f);
                // subdued patches the ripples, with a floor at zero and a ceiling at full
                // strength, at 0.05 of the octave frequency.
                float subdued = Saturate(0.5f + 0.9f * Noise(qx * freq * 0.05f + c.Ox(15),
                    qy * freq * 0.05f + c.Oy(15), qz * freq * 0.05f + c.Oz(15)));
                ripple += 0.06f * wave * visible * amp * subdued;
                shade += 0.06f * slope * visible * amp * subdued;
            }
            freq *= 3.1f;
            amp *= 0.55f;
        }
        return (ripple, shade);
    }

    /// <summary>
    /// Reads the context palette's first tone; an empty palette throws IndexOutOfRangeException.
    /// </summary>
    private static Rgb palette0(Context c) => c.Palette[0];

    /// <summary>
    /// Reads the context palette's second tone, so the palette needs at least two entries.
    /// </summary>
    private static Rgb palette1(Context c) => c.Palette[1];
}
