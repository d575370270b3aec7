/*
 * Dresses a generated planet in a look that fits its archetype. Dress seeds a StableRandom from
 * the planet seed XOR a salt and samples a disc colour from the archetype's colour range. It then
 * bundles the inputs into a Context and passes that to one builder per archetype, such as Lava or
 * HotRock, or to Gaseous for any archetype without its own case. The dressed body then goes
 * through WithCloudCover, which draws from its own salted stream. Last, the body gains the
 * archetype's stock entry effects if it has an atmosphere. Every value depends on the seed and on
 * the order in which each builder draws.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Generation;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Turns a planet and the look a generator moved onto it into the more specific
/// bodies.json entry it wears.
/// </summary>
internal static partial class PlanetLooks
{
    /// <summary>
    /// XORed into the seed in WithCloudCover, so cloud values come from a stream separate from the
    /// one seeded with LookSalt.
    /// </summary>
    private const ulong CloudCoverSalt = 6620516959819538809UL;
    /// <summary>
    /// Band strength range for ice giant cloud cover in GiantCover; other banded giants draw theirs
    /// from 0.55 to 0.95 instead.
    /// </summary>
    private const double IceGiantBandStrengthMin = 0.15;
    private const double IceGiantBandStrengthMax = 0.42;
    /// <summary>
    /// Lower bound of ice giant cloud opacity. GiantCover also passes it as the last Shift argument
    /// for every giant's cloud top colour.
    /// </summary>
    private const double IceGiantOpacityMin = 0.22;
    private const double IceGiantOpacityMax = 0.34;

    /// <summary>
    /// XORed into the seed in Dress; the resulting random gives the disc colour and, through
    /// Context, every draw the builders make.
    /// </summary>
    private const ulong LookSalt = 4794697086780616226UL;
    private const ulong GroundSalt = 13503953896175478587UL;
    private const ulong GiantAtmosphereSalt = 0x9E37_79B9_7F4A_7C15UL;

    private const int FrequencySpread = 5;
    private const int LegacyPaletteSize = 4;
    private const int TerrainOctaves = 8;
    private const double TerrainPersistence = 0.55;

    internal const double GiantDensityMin = 0.15;
    internal const double GiantDensityMax = 0.45;
    internal const double GiantScaleHeightFractionMin = 0.0004;
    internal const double GiantScaleHeightFractionMax = 0.0011;

    private const double MercuryFlux = 1.4e6;
    private const double MercuryTemperatureK = 440;
    /// <summary>
    /// HotRock gets a thermal environment only when its equilibrium temperature is at least this
    /// value; cooler hot rocks get null.
    /// </summary>
    private const double HotSurfaceMinimumK = 550;
    /// <summary>
    /// Floor for a non-moon lava world's flux: Lava takes the larger of this and MercuryScaledFlux
    /// of the equilibrium temperature.
    /// </summary>
    private const double LavaFluxMinimum = 3e6;
    private const double SurfaceFluxMaximum = 8e6;

    private const double GreenhouseFluxMin = 2.5e6;
    private const double GreenhouseFluxMax = 3.5e6;

    private const double SurfaceHeatFalloff = 8;

    private const double MinimumGiantOneBarK = 130;
    private const double MinimumIceGiantOneBarK = 50;
    private const double JupiterGravity = 25.9;
    private const double JupiterLapse = 0.002;
    private const double LapseMin = 0.0006;
    private const double LapseMax = 0.003;
    private const double EnvelopeDensityMin = 400;
    private const double EnvelopeDensityMax = 2000;

    private const double NoiseSpreadOfBound = 0.28;

    private const double RidgeLiftOfBound = 0.55;

    private const double LogisticToNormal = 1.702;

    private const int LegacyDiscDraws = 3;
    /// <summary>
    /// Passed to Terrain by Lava as its draw count; HotRock passes 0.
    /// </summary>
    private const int LegacyLavaColourDraws = 11;
    private const int LegacyDesertColourDraws = 4;
    private const int LegacyDesertCloudDraws = 3;
    private const int LegacyDesertHazeDraws = 4;
    private const int LegacyGreenhouseDraws = 8;
    private const int LegacyTemperateColourDraws = 21;
    private const int LegacyTemperateCloudCoverAndIceDraws = 2;
    private const int LegacyTemperateLowCloudDraws = 8;
    private const int LegacyTemperateUpperCloudDraws = 4;
    private const int LegacyIceColourDraws = 9;
    private const int LegacySuperEarthColourDraws = 3;
    private const int LegacySuperEarthCloudDraws = 9;

    /// <summary>
    /// Alpha of a lava moon's atmosphere colour, where lava worlds without a moon dress use 51; it
    /// also sets MoonVapourExtraThickness.
    /// </summary>
    private const uint MoonVapourAlpha = 85;

    private const uint MoonFrostAirAlpha = 119;
    private const uint MoonDustAirAlpha = 0x88;

    /// <summary>
    /// 85 / 4250 = 0.02. It is added to a lava moon's drawn thickness, and it is the whole
    /// thickness of a HotRock that has air.
    /// </summary>
    private const double MoonVapourExtraThickness = MoonVapourAlpha / 4250.0;
    private const double MoonFrostAirThickness = 0.07;
    private const double MoonDustAirExtraThickness = 0.04;
    private const double MoonDesertCratersMaximum = 0.4;
    private const double MoonDustAirLift = 0.4;
    private const double MoonIceChaosMaximum = 0.35;

    /// <summary>
    /// Fixed flux for moon lava, meaning a lava world with a moon dress and an equilibrium below
    /// 900 K, used in place of the Mercury-scaled flux.
    /// </summary>
    private const double TidalLavaFlux = 6e5;
    private const double TidalLavaSeasMaximum = 0.4;
    private const double TidalLavaHazeOpacity = 0.34;

    /// <summary>
    /// Moon lava skies take these fixed saturation and value figures with the glow hue lowered by 8
    /// degrees, instead of going through DaySky.
    /// </summary>
    private const double TidalLavaSkySaturation = 0.62;
    private const double TidalLavaSkyValue = 0.32;

    /// <summary>
    /// Surface stroke width given to moon lava; other lava worlds get 0.
    /// </summary>
    private const double TidalLavaSeamMetres = 2.5;

    private const double MoonBadlandsShare = 0.4;
    private const double MoonBadlandsCratersMinimum = 0.05;
    private const double MoonBadlandsCratersMaximum = MoonDesertCratersMaximum;

    private const double LakesOceanShare = 4.0 / 50.0;
    private const double LakesWaterLineShare = 0.4;

    private const double GreenhouseBandShare = 0.3;
    private const double GreenhouseStormShare = 0.3;
    private const double GreenhouseTurbulenceFloor = 0.55;

    private const double MiniNeptuneBandFloor = 0.55;
    private const double MiniNeptuneStormFloor = 0.2;
    private const double MiniNeptuneTurbulenceCap = 0.5;

    private const double TemperateCloudFactorMin = 0.2;
    private const double TemperateCloudFactorMax = 1.05;
    private const double OceanArtCloudShare = 0.55;

    private const double SnowballMaximumK = 245;
    private const double SnowballChance = 0.08;
    private const double EyeballChance = 0.1;
    private const double IceHeavyMaximumK = 270;
    private const double IceHeavyChance = 0.12;
    private const double IceHeavyDrop = 0.3;
    private const double OceanIceChance = 0.15;
    private const double EyeballIceNearShare = 0.35;
    private const double EyeballSeaLift = 0.45;

    private const double IceDiscScheme = 0.16;
    private const double IceBlueWhiteScheme = 0.42;
    private const double IceDeepBlueScheme = 0.56;
    private const double IceCreamScheme = 0.64;
    private const double IceGreyScheme = 0.8;
    private const double IcePinkScheme = 0.9;
    private const double IceDirtWash = 0.28;
    private const double PuffyVeilMin = 0.28;
    private const double PuffyVeilMax = 0.42;
    private const double PuffyHexagonChance = 0.5;

    private const double HotGlowDarkDeckValue = 0.62;
    private const double HotGlowRuddyShare = 0.4;

    /// <summary>
    /// Atmosphere colour written for any body whose Air call returned null.
    /// </summary>
    private const uint Airless = 0;

    private const double DaySkySaturation = 0.55;
    private const double DaySkySaturationPull = 0.5;
    private const double DaySkyValue = 0.72;
    private const double DaySkyValuePull = 0.6;

    private const double GreyAirSaturation = 0.04;
    private const double ClearDaySkyValue = 0.83;
    private const double ClearDaySkySaturationGain = 1.12;

    private const double HostLightStrength = 0.35;
    private const double HostLightMinimumK = 2500;

    private const double ClearAirVeil = 0.1;
    private const double ClearSkyMinimumK = 2400;

    private const double MappedCoastShare = 0.0002;
    private const double MappedCoastMinimumMetres = 20;
    private const double MappedCoastMaximumMetres = 1000;

    private const double IronRustShare = 0.3;

    private const int DryFamilyCount = 6;

    private const double DesertSaturationFloor = 0.42;
    private const double DesertValueCeiling = 0.76;

    private const double SuperEarthCrateredShare = 0.12;

    private const double NearSkyBase = 0.3;
    private const double NearSkyPerDecade = 0.12;
    private const double NearSkyMinimum = 0.1;
    private const double NearSkyMaximum = 0.65;

    private const ulong VarietySalt = 8808088811594530950UL;
    private const ulong CloudVarietySalt = 3257665815644502181UL;

    /// <summary>
    /// ThreadStatic gives each thread its own tracker, and that field starts null on every thread,
    /// because an initializer would run only once.
    /// </summary>
    [ThreadStatic]
    private static VarietyTracker? _varietyTracker;

    private const double OriginalLookWeight = 2;

    private const double AirlessDensityMaximum = 0.001;
    private const double CoolHueShiftDegrees = 8;
    private const double CoolSaturationGain = 0.06;
    private const double MinimumTintSeparationDegrees = 50;
    private const double DeckMeanPull = 0.4;
    private const double CapturedMaximumRadiusMetres = 100000;
    private const double MoonKeepChance = 0.15;

    /// <summary>
    /// Adds a BodyCloudCover chosen by archetype. A body with no Appearance comes back unchanged,
    /// and so does an archetype with no case, such as LavaWorld, HotRock, CarbonWorld, IronWorld or
    /// ChthonianCore. SuperEarth, IceWorld and Desert get clouds only with real air.
    /// </summary>
    private static BodyDef WithCloudCover(BodyDef dressed, PlanetArchetype archetype, ulong seed)
    {
        if (dressed.Appearance is not { } appearance) return dressed;

        // A separate stream from LookSalt's, so clouds don't shift when a builder changes how many
        // draws it makes.
        var random = new ProceduralStarSystemGenerator.StableRandom(seed ^ CloudCoverSalt);
        // The first draw, scaled by 1,000,000 and truncated, becomes the cover seed. It is taken
        // before the switch, so it does not depend on which case runs.
        var coverSeed = (int)(random.NextDouble() * 1_000_000);
        // Only an atmosphere with positive surface density counts, so a null Atmosphere or a
        // density of zero sends SuperEarth, IceWorld and Desert to the null case.
        var hasRealAtmosphere = dressed.Atmosphere is { SurfaceDensity: > 0 };

        // Object initializer members are evaluated in source order, so each Between call takes the
        // next draw, and reordering members would change every later value. Example: Temperate
        // coverage is 0.42 to 0.62, and an ocean world adds 0.08, giving 0.50 to 0.70. StormCount
        // truncates Between(2, 9), which gives 2 to 8 when the draw stays below 1. About 22% of
        // temperate and ocean covers are Haze, and the rest are Storms.
        BodyCloudCover? cover = archetype switch
        {
            PlanetArchetype.Temperate or PlanetArchetype.OceanWorld => new BodyCloudCover
            {
                Style = random.NextDouble() < 0.22 ? CloudCoverStyle.Haze : CloudCoverStyle.Storms,
                Coverage = Between(0.42, 0.62) +
                           (archetype == PlanetArchetype.OceanWorld ? 0.08 : 0),
                TopColor = uint.MaxValue,
                BaseColor = GeneratedColour.Shift(0xFFC6D0DCu, Between(-12, 12), 0, Between(-0.04, 0.03)),
                Opacity = Between(0.84, 0.94),
                BandStrength = Between(0.45, 0.85),
                StormCount = (int)Between(2, 9),
                PolarCaps = Between(0.25, NearSkyMaximum),

                SpeedMetresPerSecond = Between(8, 16),
                VisualSpeed = 1000,
                Differential = Between(0.1, 0.35),
                LimbThickening = 0.6,
            },
            PlanetArchetype.Greenhouse => new BodyCloudCover
            {
                Style = CloudCoverStyle.Deck,
                Coverage = Between(IcePinkScheme, 0.97),
                TopColor = GeneratedColour.Shift(0xFFFFF2D2u, Between(-8, 8), Between(-0.05, 0.08), 0),
                BaseColor = GeneratedColour.Shift(0xFFD9B66Au, Between(-10, 10), Between(-0.08, 0.1), Between(-0.08, 0.04)),
                Opacity = Between(IceGreyScheme, 0.95),
                BandStrength = Between(0.3, 0.8),
                StormCount = (int)Between(0, 3),
                SpeedMetresPerSecond = Between(60, 100),
                VisualSpeed = 300,
                Differential = Between(0.2, 0.5),
                LimbThickening = 0.4,
            },
            PlanetArchetype.SuperEarth when hasRealAtmosphere => ToxicCover(random.NextDouble() < 0.5, Between),
            PlanetArchetype.IceWorld when hasRealAtmosphere => new BodyCloudCover
            {
                Style = CloudCoverStyle.Haze,
                Coverage = Between(0.3, 0.55),
                TopColor = GeneratedColour.Shift(0xFFEFF7FFu, Between(-10, 10), 0, 0),
                BaseColor = GeneratedColour.Shift(0xFFB8D2E6u, Between(-15, 15), Between(-0.05, 0.05), 0),
                Opacity = Between(0.45, 0.65),
                PolarCaps = Between(0.3, 0.8),
                SpeedMetresPerSecond = Between(5, 12),
                VisualSpeed = 800,
                LimbThickening = 1,
            },
            PlanetArchetype.Desert when hasRealAtmosphere => new BodyCloudCover
            {
                Style = CloudCoverStyle.Dust,
                Coverage = Between(0.12, 0.28),
                TopColor = GeneratedColour.Shift(0xFFE8CFA6u, Between(-8, 8), Between(-0.05, 0.05), 0),
                BaseColor = GeneratedColour.Shift(0xFFB98E5Eu, Between(-8, 8), Between(-0.05, 0.05), 0),
                Opacity = Between(0.55, 0.75),
                StormCount = (int)Between(0, 3),
                SpeedMetresPerSecond = Between(10, 25),
                VisualSpeed = 800,
                LimbThickening = 0.8,
            },
            PlanetArchetype.MiniNeptune => GiantCover(appearance, Between, haze: true, iceGiant: false),
            PlanetArchetype.IceGiant => GiantCover(appearance, Between, haze: false, iceGiant: true),
            PlanetArchetype.WarmGiant or PlanetArchetype.ColdGiant or PlanetArchetype.HotJupiter or PlanetArchetype.PuffySaturn =>
                GiantCover(appearance, Between, haze: false, iceGiant: false),
            _ => null,
        };

        // Archetypes with no cover stop here and leave the body as dressed.
        if (cover is null) return dressed;

        // None of the cases sets Seed, so the value drawn before the switch is stamped on
        // afterwards with a with expression.
        cover = cover with { Seed = coverSeed };
        var visuals = appearance.AtmosphereVisuals;
        // For any other archetype, any existing cloud layers take the cover's top and base
        // colours. Temperate and OceanWorld layers keep their own colours.
        if (visuals?.CloudLayers is { Count: > 0 } && archetype is not (PlanetArchetype.Temperate
            or PlanetArchetype.OceanWorld))
        {
            // A new list is filled instead of changing the existing one; each layer is copied with
            // with, so only its two colours change.
            var layers = new List<BodyCloudLayer>(visuals.CloudLayers.Count);
            for (var index = 0; index < visuals.CloudLayers.Count; index++)
            {
                layers.Add(visuals.CloudLayers[index] with
                {
                    Color = cover.TopColor,
                    BaseColor = cover.BaseColor,
                });
            }

            visuals = visuals with { CloudLayers = layers };
        }

        // If no recolouring happened, visuals is still the original AtmosphereVisuals, which may
        // be null, and it is passed back unchanged.
        return dressed with { Appearance = appearance.With(cloudCover: cover, atmosphereVisuals: visuals) };

        // Local function closed over random, giving min plus the draw times the span. ToxicCover
        // and GiantCover receive it so they keep drawing from this same cloud stream.
        double Between(double min, double max) => min + random.NextDouble() * (max - min);
    }

    /// <summary>
    /// Swirling cover for super-earths with real air, in one of two palettes picked by the caller's
    /// coin flip. Only the chosen side of each conditional calls between, so both palettes use the
    /// same number of draws. StormCount truncates between(2, 7), giving 2 to 6.
    /// </summary>
    private static BodyCloudCover ToxicCover(bool green, Func<double, double, double> between) => new()
    {
        Style = CloudCoverStyle.Swirls,
        Coverage = between(0.4, 0.6),
        TopColor = green
            ? GeneratedColour.Shift(0xFFE3EA8Cu, between(-12, 12), between(-0.05, 0.1), 0)
            : GeneratedColour.Shift(0xFFD9C2F0u, between(-15, 15), between(-0.05, 0.1), 0),
        BaseColor = green
            ? GeneratedColour.Shift(0xFF8E9B3Cu, between(-12, 12), between(-0.05, 0.1), between(-0.05, MoonBadlandsCratersMinimum))
            : GeneratedColour.Shift(0xFF6C4B8Fu, between(-15, 15), between(-0.05, 0.1), between(-0.05, MoonBadlandsCratersMinimum)),
        Opacity = between(0.55, 0.75),
        StormCount = (int)between(2, 7),
        PolarCaps = between(0, 0.4),
        SpeedMetresPerSecond = between(15, 40),
        VisualSpeed = 600,
        Differential = between(0.3, 0.6),
        LimbThickening = 0.7,
    };

    /// <summary>
    /// Giant clouds come from the body's own surface colour rather than a fixed palette: top and
    /// base are hue-jittered Shifts of it. With haze, as for MiniNeptune, the style is Haze with no
    /// storms. With iceGiant, opacity is 0.22 to 0.34 and bands are weak. Other giants get bands
    /// from 0.55 to 0.95 and 2 to 7 storms. Because the conditionals short-circuit, haze skips the
    /// ice giant opacity draw.
    /// </summary>
    private static BodyCloudCover GiantCover(BodyAppearance appearance, Func<double, double, double> between,
        bool haze, bool iceGiant)
    {
        var surfaceColor = appearance.SurfaceColor;
        return new BodyCloudCover
        {
            Style = haze ? CloudCoverStyle.Haze : CloudCoverStyle.Bands,
            Coverage = haze ? between(0.4, 0.6) : between(0.5, NearSkyMaximum),
            TopColor = GeneratedColour.Shift(surfaceColor, between(-6, 6), -0.12, IceGiantOpacityMin),
            BaseColor = GeneratedColour.Shift(surfaceColor, between(-6, 6), MoonBadlandsCratersMinimum, -0.12),
            Opacity = haze ? between(0.35, 0.5) : iceGiant ? between(IceGiantOpacityMin, 0.34) : between(0.4, 0.58),
            BandStrength = iceGiant ? between(IceGiantBandStrengthMin, IceGiantBandStrengthMax) : between(0.55, 0.95),
            StormCount = haze ? 0 : (int)between(2, 8),
            SpeedMetresPerSecond = between(80, 160),
            VisualSpeed = 150,
            Differential = between(0.4, 0.8),
            LimbThickening = 0.5,
        };
    }

    /// <summary>
    /// Exposes the same colour range that Dress samples the disc colour from.
    /// </summary>
    internal static ColourRange DiscRange(PlanetArchetype archetype) => Discs[archetype];

    /// <summary>Dresses a planet in the look of its archetype.</summary>
    public static BodyDef Dress(BodyDef planet, PlanetArchetype archetype, double bulkDensity,
        double equilibriumK, bool holdsAir, ulong seed, int giantIndex, Rolls rolls,
        BodyRings rings, double hostTemperatureK = 5772, MoonDress? moon = null,
        AtmosphereDef? authoredAir = null, AuthoredLiquid authoredLiquid = AuthoredLiquid.Default)
    {
        // This one random feeds the disc sample and then, through Context, every draw the builder
        // makes.
        var random = new ProceduralStarSystemGenerator.StableRandom(seed ^ LookSalt);

        // The disc colour is the first draw, so it comes before any builder value and doesn't
        // depend on the archetype's builder.
        var shift = Discs[archetype].Sample(random, 255);
        // A planet that can't hold air has its Air roll forced to 1. A lava world keeps its roll
        // either way.
        if (!holdsAir && archetype is not PlanetArchetype.LavaWorld)
        {
            rolls = rolls with { Air = 1 };
        }

        // Context carries the inputs, the shared random, the disc colour and a GroundDraws built
        // from the raw seed, so every builder reads from one object.
        var context = new Context(planet, archetype, bulkDensity, equilibriumK,
            seed, rolls, random, shift, rings,
            hostTemperatureK, new GroundDraws(seed), moon, authoredAir, authoredLiquid);
        // Archetypes with no case here, such as MiniNeptune or IceGiant, fall to Gaseous with an
        // atmosphere built from seed, giantIndex and radius.
        BodyDef dressed = archetype switch
        {
            PlanetArchetype.LavaWorld => Lava(context),
            PlanetArchetype.HotRock => HotRock(context),
            PlanetArchetype.Desert => Desert(context),
            PlanetArchetype.Greenhouse => Greenhouse(context),
            PlanetArchetype.Temperate => Temperate(context, oceanWorld: false),
            PlanetArchetype.OceanWorld => Temperate(context, oceanWorld: true),
            PlanetArchetype.IceWorld => Ice(context),
            PlanetArchetype.SuperEarth => SuperEarth(context),
            PlanetArchetype.CarbonWorld => Carbon(context),
            PlanetArchetype.IronWorld => Iron(context),
            PlanetArchetype.ChthonianCore => Chthonian(context),
            _ => Gaseous(context, GiantAtmosphere(seed, giantIndex, planet.Radius)),
        };

        // Clouds are added after the builder because GiantCover reads the SurfaceColor that the
        // builder has just set.
        dressed = WithCloudCover(dressed, archetype, seed);

        // A body with no atmosphere, or an archetype with no stock entry effect, is returned
        // without EntryFx.
        if (dressed.Atmosphere is not { } atmosphere || StockEntryFx.For(archetype) is not { } entryFx)
        {
            return dressed;
        }

        return dressed with { Atmosphere = atmosphere with { EntryFx = entryFx } };
    }

    /// <summary>
    /// Builds a lava world in one of two ways. A moon dress with an equilibrium below 900 K gets a
    /// tidal flux, seas capped at 0.4, a fixed haze opacity, a fixed-tone sky, a stroke width, and
    /// base_ as plain ground. Any other lava world gets a flux of at least LavaFluxMinimum and
    /// painted ground.
    /// </summary>
    private static BodyDef Lava(Context c)
    {
        // Draw order matters: these colours, the air, the glow and the terrain each take from the
        // shared random in turn, so moving a line changes every later value.
        var base_ = GeneratedColour.Hsv(c.Between(8, MappedCoastMinimumMetres), c.Between(0.2, 0.35), c.Between(0.14, IceGiantOpacityMin));
        var stripe = GeneratedColour.Hsv(c.Between(16, 30), c.Between(0.82, 0.95), c.Between(0.85, 1));
        var ironRust = GeneratedColour.Hsv(c.Between(10, 22), c.Between(0.3, 0.45), c.Between(IceGiantOpacityMin, TidalLavaSkyValue));
        var atmosphere = Air(LavaAir, c);
        var glow = Lit(c, GeneratedColour.Hsv(c.Between(18, 28), c.Between(NearSkyMaximum, IceGreyScheme), 1));
        var terrain = Terrain(LavaTerrain, c, LegacyLavaColourDraws);
        // Thickness is drawn only when there is air; an airless world uses 0 without taking a
        // draw.
        var thickness = atmosphere is null ? 0 : c.Between(0.03, MoonBadlandsCratersMinimum);

        bool moonLava = c.Moon is not null && c.EquilibriumK < 900;
        BodyAtmosphereVisuals? visuals = null;
        if (atmosphere is not null)
        {
            // These haze values are drawn even for moon lava, where topStrength is then replaced
            // by TidalLavaHazeOpacity, so both paths take the same number of draws.
            double coverage = c.Between(12000, 20000);
            double topStrength = c.Between(0.1, 0.18);
            double speed = c.Between(5, MappedCoastMinimumMetres);
            visuals = Haze("vapour", 0, coverage,
                GeneratedColour.Shift(glow, 0, -0.3, -0.2), moonLava ? TidalLavaHazeOpacity : topStrength,
                0.3, speed);
        }

        var lavaTints = LavaColours(c);
        double octaveBase = c.Between(0.1, 0.95);
        // A draw raised to 1.5 and scaled by 0.9 leans low: a draw of 0.5 gives about 0.354 × 0.9
        // ≈ 0.318, and a draw of 1 gives 0.9. Moons are then capped at 0.4.
        double octaveSpread = DeterministicMath.Pow(c.Next(), 1.5) * IcePinkScheme;
        if (moonLava) octaveSpread = System.Math.Min(octaveSpread, 0.4);
        // octaveSpread becomes the art's oceanLevel and octaveBase its cracks; the three
        // colour-related zeros are fixed, and only turbulence is drawn here.
        var art = Art(c, "lava", lavaTints, 0, 0, 0,
            oceanLevel: octaveSpread,
            cracks: octaveBase, turbulence: c.Between(0.15, IcePinkScheme));

        // Airless lava worlds get no sky. Moon lava lowers the glow hue by 8 degrees and uses
        // fixed saturation and value. Other lava worlds use DaySky of glow and disc.
        uint? sky = atmosphere is not null
            ? moonLava
                ? GeneratedColour.Hsv(GeneratedColour.ToHsv(glow).Hue - 8,
                    TidalLavaSkySaturation, TidalLavaSkyValue)
                : DaySky(glow, c.Disc)
            : null;
        // With an EquilibriumK of 800 K and a moon dress, the flux is TidalLavaFlux and the ground
        // is plain base_. With no moon dress, the flux is MercuryScaledFlux(800) raised to at
        // least 3e6, and the ground is painted from art, air, sky and ironRust.
        return c.Planet with
        {
            Atmosphere = atmosphere,
            Terrain = terrain,
            ThermalEnvironment = SurfaceHeat(moonLava ? TidalLavaFlux : System.Math.Max(LavaFluxMinimum, MercuryScaledFlux(c.EquilibriumK))),
            Appearance = new BodyAppearance
            {
                OceanColor = c.Disc,
                SurfaceColor = stripe,
                SurfaceStrokeMetres = moonLava ? TidalLavaSeamMetres : 0,
                InteriorColor = base_,
                AtmosphereColor = atmosphere is null ? Airless : GeneratedColour.WithAlpha(glow,
                    c.Moon is null ? 51 : MoonVapourAlpha),
                SkyColor = sky,
                AtmosphereThickness = c.Moon is null ? thickness : thickness + MoonVapourExtraThickness,
                SurfaceTexture = Ground("volcanic", moonLava ? base_ : PaintedGround(art, atmosphere, sky, ironRust)),
                SurfacePlumes = c.Moon?.Plumes,
                AtmosphereVisuals = visuals,
                Rings = c.Rings,
                GeneratedArt = art,
            },
        };
    }

    /// <summary>
    /// Builds a hot rocky world from the disc colour. Surface and deep are two opposite Shifts of
    /// it, and the interior is surface shifted once more. Air, art and terrain come from the shared
    /// context. There is a thermal environment only at or above HotSurfaceMinimumK, so below 550 K
    /// it is null.
    /// </summary>
    private static BodyDef HotRock(Context c)
    {
        var surface = GeneratedColour.Shift(c.Disc, 0, 0.04, -0.12);
        var deep = GeneratedColour.Shift(c.Disc, 0, -0.04, 0.12);

        var atmosphere = Air(HotRockAir, c);

        var art = HotRockArt(c);
        // Badlands art takes its glow from the art's albedo haze; any other style uses deep.
        // Either one is passed through Lit with the context.
        var glow = art.Style == "badlands" ? Lit(c, AlbedoHaze(art)) : Lit(c, deep);
        // A sky exists only with air, and is then DaySky of the glow and the disc.
        uint? sky = atmosphere is null ? null : DaySky(glow, c.Disc);

        return c.Planet with
        {
            Atmosphere = atmosphere,
            Terrain = Terrain(HotRockTerrain, c, 0),
            ThermalEnvironment = c.EquilibriumK >= HotSurfaceMinimumK ? SurfaceHeat(MercuryScaledFlux(c.EquilibriumK)) : null,
            Appearance = new BodyAppearance
            {
                OceanColor = c.Disc,
                SurfaceColor = surface,
                InteriorColor = GeneratedColour.Shift(surface, 0, 0, -0.10),
                AtmosphereColor = atmosphere is null ? Airless : GeneratedColour.WithAlpha(glow, 17),
                SkyColor = sky,
                AtmosphereThickness = atmosphere is null ? 0 : MoonVapourExtraThickness,
                SurfaceTexture = Ground("regolith_cratered", PaintedGround(art, atmosphere, sky, PaintedMean(art))),
                Rings = c.Rings,
                GeneratedArt = art,
            },
        };
    }

}
