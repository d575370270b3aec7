/*
 * Builds the procedural looks for icy bodies, super-Earths and gas planets. Every colour, size and
 * chance is drawn from the shared Context `c` in code order, so adding, removing or moving a draw
 * changes which value lands in which field. IceArt picks a palette and passes it to Art.
 * SuperEarth and Gaseous start from `c.Planet` and return a copy with atmosphere, terrain or gas
 * interior and appearance filled in. PickGiantClass turns the archetype, the equilibrium
 * temperature and one roll into a GiantClass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

internal static partial class PlanetLooks
{
    /// <summary>
    /// Returns generated art for an icy surface from a palette of four colours. It first gives a
    /// 15% chance to PlutoArt. Otherwise it draws a scheme value and takes the first branch whose
    /// threshold the value falls below, then toughens the chosen colours in the same way for every
    /// branch.
    /// </summary>
    private static BodyGeneratedArt IceArt(Context c, uint lineaeColour, uint patchColour)
    {
        // This exit comes before the scheme draw, so none of the draws below happen on this path.
        if (c.Next() < 0.15)
        {
            return PlutoArt(c);
        }

        // The first branch uses the disc colour and the two colours passed in by the caller. Every
        // later branch builds its own hue, saturation and value ranges through
        // GeneratedColour.Hsv.
        double scheme = c.Next();
        uint brightish;
        uint darkish;
        uint lineae;
        if (scheme < IceDiscScheme)
        {
            brightish = c.Disc;
            darkish = patchColour;
            lineae = lineaeColour;
        }
        else if (scheme < 0.42)
        {
            brightish = GeneratedColour.Hsv(c.Between(195, 215), c.Between(0.08, IceDiscScheme), c.Between(IcePinkScheme, 0.97));
            darkish = GeneratedColour.Hsv(c.Between(200, 225), c.Between(0.2, 0.35), c.Between(0.55, 0.7));
            lineae = GeneratedColour.Hsv(c.Between(18, 32), c.Between(0.3, 0.45), c.Between(0.5, 0.62));
        }
        else if (scheme < IceDeepBlueScheme)
        {
            brightish = GeneratedColour.Hsv(c.Between(205, 225), c.Between(0.3, 0.45), c.Between(0.78, IcePinkScheme));
            darkish = GeneratedColour.Hsv(c.Between(210, 230), c.Between(0.4, 0.55), c.Between(0.4, 0.55));
            lineae = GeneratedColour.Hsv(c.Between(195, 215), c.Between(0.35, 0.5), c.Between(0.3, 0.42));
        }
        else if (scheme < IceCreamScheme)
        {
            // Ice cream
            brightish = GeneratedColour.Hsv(c.Between(SnowballMaximumK, 268), c.Between(CoolSaturationGain, 0.12), c.Between(0.93, 0.98));
            darkish = GeneratedColour.Hsv(c.Between(215, 240), c.Between(0.15, 0.26), c.Between(0.55, 0.68));
            lineae = GeneratedColour.Hsv(c.Between(330, 352), c.Between(0.4, 0.55), c.Between(TidalLavaSkyValue, 0.44));
        }
        else if (scheme < IceGreyScheme)
        {
            // A dirtier icy moon: grey-blue mix.
            brightish = GeneratedColour.Hsv(c.Between(195, 225), c.Between(MoonBadlandsCratersMinimum, 0.11), c.Between(0.84, 0.93));
            darkish = GeneratedColour.Hsv(c.Between(205, 235), c.Between(0.12, 0.24), c.Between(0.46, DaySkyValuePull));
            lineae = GeneratedColour.Hsv(c.Between(10, 26), c.Between(0.5, NearSkyMaximum), c.Between(0.3, 0.4));
        }
        else if (scheme < IcePinkScheme)
        {
            // Pastels
            brightish = GeneratedColour.Hsv(c.Between(345, 366) % 360, c.Between(MoonFrostAirThickness, 0.15), c.Between(0.92, 0.98));
            darkish = GeneratedColour.Hsv(c.Between(10, 25), c.Between(0.3, 0.45), c.Between(DaySkyValuePull, DaySkyValue));
            lineae = GeneratedColour.Hsv(c.Between(5, 18), c.Between(0.5, NearSkyMaximum), c.Between(0.4, 0.5));
        }
        else
        {
            // Desert
            brightish = GeneratedColour.Hsv(c.Between(28, 38), c.Between(0.2, TidalLavaSkyValue), c.Between(DesertValueCeiling, 0.88));
            darkish = GeneratedColour.Hsv(c.Between(18, 28), c.Between(0.5, NearSkyMaximum), c.Between(0.4, 0.55));
            lineae = GeneratedColour.Hsv(c.Between(10, 22), c.Between(DaySkyValuePull, 0.75), c.Between(0.3, 0.42));
        }

        // The steps from here on run after every scheme. They mix darkish with brightish at weight
        // 0.28 and shift the lineae by +0.12 saturation and -0.16 value.
        darkish = GeneratedColour.Mix(darkish, brightish, 0.28);
        lineae = GeneratedColour.Shift(lineae, 0, 0.12, -0.16);
        // The second palette entry is a dimmer copy of brightish. It is shifted by +0.04
        // saturation and -0.2 value, then mixed at 0.25 with the fixed colour Hsv(215, 0.12, 0.7).
        uint bright = GeneratedColour.Mix(GeneratedColour.Shift(brightish, 0, 0.04, -0.2), GeneratedColour.Hsv(215, 0.12, 0.7), 0.25);
        // With a 30% chance the tidal strength is drawn from a high range starting at 0.55.
        // Otherwise it comes from 0.1 to 0.5.
        double tidal = c.Next() < 0.3 ? c.Between(0.55, IcePinkScheme) : c.Between(0.1, 0.5);
        double glow = c.Between(DaySkyValuePull, 1);
        double vapour = c.Between(0.3, 0.95);
        // The palette order is brightish, bright, lineae, darkish. When `c.Moon` is set, the
        // vapour is capped at 0.35.
        return Art(c, "ice",
            [brightish, bright, lineae, darkish],
            0, 0, tidal, 0, 0, 0, glow, c.Moon is null ? vapour : Math.Min(vapour, 0.35));
    }
    /// <summary>
    /// Builds a rocky super-Earth from the disc colour. The atmosphere from Air may be null, and
    /// almost every output branches on that. With no air there are no cloud or haze visuals, sea
    /// and atmosphere colour are 0, thickness is 0, the sky is null and the terrain argument is 3
    /// instead of 12.
    /// </summary>
    private static BodyDef SuperEarth(Context c)
    {
        (double hue, double saturation, _) = GeneratedColour.ToHsv(c.Disc);
        // The low colour sits 6 to 14 degrees of hue below the disc. It is darker and moderately
        // saturated.
        uint seaLow = GeneratedColour.Hsv(hue - c.Between(6, 14), c.Between(0.35, 0.5), c.Between(0.3, 0.42));
        AtmosphereDef? atmosphere = Air(SuperEarthAir, c, false);
        uint brightCap = GeneratedColour.Shift(c.Disc, 0, -0.08, 0.14);
        uint darkBlanket = GeneratedColour.Shift(c.Disc, -6, 0.08, -0.14);
        BodyAtmosphereVisuals? atmosphereVisuals = null;
        // The pattern binds the non-null atmosphere as `air` so that its TopAltitude can size the
        // haze.
        if (atmosphere is { } air)
        {
            atmosphereVisuals = new BodyAtmosphereVisuals
            {
                CloudLayers =
                [
                    new()
                    {
                        Id = "sheet",
                        Style = c.Next() < 0.5 ? "sheet" : "cellular",
                        AltitudeMetres = c.Between(12000, 18000),
                        SpanMetres = 3000,
                        FeatureWidthMetres = c.Between(8000, 14000),
                        FeatureHeightMetres = 1200,
                        // Sparse and calm: a quiet deck over the world.
                        Coverage = (float)c.Between(0.3, DaySkyValuePull),
                        Clustering = 0.7f,
                        Color = brightCap,
                        BaseColor = darkBlanket,
                        Opacity = (float)c.Between(DaySkyValuePull, IceGreyScheme),
                        WindMetresPerSecond = c.Between(40, 120),
                        Evolution = 0.4f,
                        Turbulence = 0.5f,
                        MinCameraZoom = 0.004,
                    },
                ],
                HazeLayers =
                [
                    HazeLayer(
                        "haze",
                        0,
                        Math.Min(air.TopAltitude * 0.3, c.Between(25000, 40000)),
                        brightCap,
                        c.Between(0.12, 0.22),
                        grain: 0.2,
                        wind: c.Between(20, 60)),
                ],
            };
        }
        // The sea colour runs a few degrees warmer than the disc, at fixed value 0.84, and goes
        // through Lit. It stays 0 without air.
        uint sea = atmosphere is not null ? Lit(c, GeneratedColour.Hsv(hue + c.Between(2, 8), saturation + c.Between(0, 0.08), 0.84)) : 0;
        // The terrain argument is 3 for an airless world and 3 + 9 = 12 for one with air.
        TerrainDef ground = Terrain(SuperEarthTerrain, c, 3 + (atmosphere is null ? 0 : 9));
        double blanketThickness = atmosphere is null ? 0 : c.Between(0.1, 0.13);
        string land = c.Next() < 0.5 ? "basalt_plates" : "dusty_plains";
        BodyGeneratedArt generatedArt = SuperEarthArt(c, atmosphere);
        // SuperEarthArt is called only after the sea colour exists. For badlands art under an
        // atmosphere, the sea is replaced by the lit haze albedo of that art, and this must happen
        // before the sky is worked out below.
        if (atmosphere is not null && generatedArt.Style == "badlands")
        {
            sea = Lit(c, AlbedoHaze(generatedArt));
        }
        // The sky depends on the final sea colour, so it has to follow the badlands override.
        uint? skyColor = atmosphere is null ? null : DaySky(sea, c.Disc);
        return c.Planet with
        {
            Atmosphere = atmosphere,
            Terrain = ground,
            Appearance = new()
            {
                OceanColor = c.Disc,
                SurfaceColor = seaLow,
                InteriorColor = GeneratedColour.Shift(seaLow, 0, 0, -0.1),
                AtmosphereColor = atmosphere is not null ? GeneratedColour.WithAlpha(sea, MoonVapourAlpha) : 0,
                SkyColor = skyColor,
                AtmosphereThickness = blanketThickness,
                SurfaceTexture = Ground(land, PaintedGround(generatedArt, atmosphere, skyColor, atmosphere is not null ? seaLow : GeneratedColour.Mix(c.Disc, seaLow, 0.35))),
                AtmosphereVisuals = atmosphereVisuals,
                Rings = c.Rings,
                GeneratedArt = generatedArt,
            },
        };
    }
    /// <summary>
    /// Builds a gas planet from the given atmosphere. A GasLook chosen by archetype gives the zone,
    /// belt and accent colours and the art parameters. The switch builds the cloud layers, one haze
    /// and the art style. The tuple switch then sets the interior: core radius, a temperature
    /// multiplier and core temperature. Terrain is cleared to null.
    /// </summary>
    private static BodyDef Gaseous(Context c, AtmosphereDef atmosphere)
    {
        PlanetArchetype species = c.Archetype;
        GasLook look = species switch
        {
            PlanetArchetype.MiniNeptune => MiniNeptuneLook(c),
            PlanetArchetype.IceGiant => IceGiantLook(c),
            _ => GiantLook(c),
        };
        uint zone = look.Zone;
        uint belt = look.Belt;
        uint accent = look.Accent;
        // trench and sky are only aliases of belt and zone. The cloud layers use them as base
        // colour and top colour.
        uint trench = belt;
        uint sky = zone;
        // Cold planets get a more transparent atmosphere tint, alpha 51 instead of 85.
        bool cold = species is PlanetArchetype.IceGiant or PlanetArchetype.ColdGiant;
        // Every branch adds one cloud layer plus at most one storm layer, so there are never more
        // than two.
        List<BodyCloudLayer> layers = new(2);
        double bands, storms, turbulence;
        string style;
        BodyHazeLayer haze;
        double clouds;
        // Each branch must assign haze, style, bands, storms, turbulence and clouds, because they
        // are read after the switch.
        switch (species)
        {
            case PlanetArchetype.MiniNeptune:
                // Thin high cloud over a photochemical haze.
                layers.Add(new()
                {
                    Id = "high-cloud",
                    Style = "wispy",
                    AltitudeMetres = c.Between(9000, 11000),
                    SpanMetres = 4000,
                    FeatureWidthMetres = 9000,
                    FeatureHeightMetres = 600,
                    Coverage = (float)c.Between(0.1, 0.25),
                    Clustering = 0.7f,
                    Color = sky,
                    BaseColor = trench,
                    Opacity = 0.55f,
                    WindMetresPerSecond = c.Between(80, 250),
                    Evolution = 0.35f,
                    Turbulence = 0.35f,
                    MinCameraZoom = 0.01,
                });
                haze = HazeLayer("photochemical-haze", 0, c.Between(30000, 40000), sky, c.Between(0.25, 0.4), grain: 0.12, wind: c.Between(60, 200));
                style = "cloudy";
                bands = look.Bands;
                storms = look.Storms;
                turbulence = look.Turbulence;
                clouds = look.Clouds;
                break;
            case PlanetArchetype.IceGiant:
                // Methane ice on top.
                layers.Add(new()
                {
                    Id = "methane-ice",
                    Style = "wispy",
                    AltitudeMetres = c.Between(9000, 12000),
                    SpanMetres = c.Between(5000, 7000),
                    FeatureWidthMetres = c.Between(8500, 11000),
                    FeatureHeightMetres = c.Between(520, 650),
                    Coverage = (float)c.Between(0.12, 0.3),
                    Clustering = 0.74f,
                    Color = sky,
                    BaseColor = trench,
                    Opacity = (float)c.Between(0.5, 0.78),
                    WindMetresPerSecond = c.Between(90, 360),
                    Evolution = 0.4f,
                    Turbulence = 0.35f,
                    MinCameraZoom = 0.01,
                });
                // Ice giants have a 40% chance of a storm layer. Its top colour is uint.MaxValue
                // and its base is the belt colour.
                if (c.Next() < 0.4)
                {
                    layers.Add(StormLayer(c, 19000, 11000, uint.MaxValue, trench, c.Between(0.05, 0.1)));
                }
                haze = HazeLayer("methane-haze", 0, c.Between(36000, 42000), c.Disc, c.Between(0.18, 0.25), grain: 0.1, wind: c.Between(80, 300));
                style = "ice-giant";
                bands = look.Bands;
                storms = look.Storms;
                turbulence = look.Turbulence;
                // Unlike the other branches, ice giants draw fresh cloud cover instead of using
                // look.Clouds.
                clouds = c.Between(0.1, 0.3);
                break;
            default:
                double bandDensity;
                double storminess;
                double hazeOpacity;
                // Any archetype besides MiniNeptune and IceGiant ends up here. bandDensity becomes
                // the band layer's opacity, storminess is the chance of a storm layer, and
                // hazeOpacity feeds the upper haze.
                switch (species)
                {
                    case PlanetArchetype.ColdGiant: (bandDensity, storminess, hazeOpacity) = (0.68, 0.35, c.Between(IceDiscScheme, IceGiantOpacityMin)); break;
                    case PlanetArchetype.HotJupiter: (bandDensity, storminess, hazeOpacity) = (0.7, 0.3, c.Between(0.2, 0.3)); break;
                    case PlanetArchetype.PuffySaturn: (bandDensity, storminess, hazeOpacity) = (0.45, 0.15, c.Between(0.3, 0.4)); break;
                    default: (bandDensity, storminess, hazeOpacity) = (0.82, DaySkyValuePull, c.Between(0.12, 0.18)); break;
                }
                layers.Add(new()
                {
                    Id = "bands",
                    Style = "banded",
                    AltitudeMetres = c.Between(6000, 6500),
                    SpanMetres = c.Between(9000, 10000),
                    FeatureWidthMetres = c.Between(9000, 11000),
                    FeatureHeightMetres = c.Between(760, 850),
                    Coverage = (float)c.Between(IceGreyScheme, IcePinkScheme),
                    Clustering = (float)c.Between(0.85, IcePinkScheme),
                    Color = sky,
                    BaseColor = trench,
                    Opacity = (float)bandDensity,
                    WindMetresPerSecond = c.Between(140, 220),
                    Evolution = 0.35f,
                    Turbulence = 0.45f,
                    MinCameraZoom = 0.012,
                });
                // The storm roll is kept because it both adds a layer and raises the art's storm
                // level.
                bool storm = c.Next() < storminess;
                if (storm)
                {
                    layers.Add(StormLayer(c, c.Between(15000, 17000), c.Between(12000, 13000), GeneratedColour.Shift(zone, 0, -0.05, MoonBadlandsCratersMinimum), accent, c.Between(0.1, 0.2)));
                }
                haze = HazeLayer("upper-haze", c.Between(7000, 8000), c.Between(40000, 46000), GeneratedColour.Shift(c.Disc, 0, MoonBadlandsCratersMinimum, MoonVapourExtraThickness), hazeOpacity, grain: 0.18, wind: c.Between(150, 230));
                style = "giant-bands";
                bands = look.Bands;
                storms = look.Storms;
                turbulence = look.Turbulence;
                if (storm)
                {
                    // The storm boost is capped at 1. For example, 0.9 + 0.15 gives 1, not 1.05.
                    storms = Math.Min(1, storms + 0.15);
                }
                clouds = IcePinkScheme;
                break;
        }
        // The floor for the one-bar temperature is 50 for mini-Neptunes and puffy Saturns. Other
        // archetypes use MinimumGiantOneBarK.
        double nitrogenSkyMax = species is PlanetArchetype.MiniNeptune or PlanetArchetype.PuffySaturn ? 50 : MinimumGiantOneBarK;
        (double gravity, double core, double corePressure) = species switch
        {
            PlanetArchetype.HotJupiter => (1.1, 0.45, 20000),
            PlanetArchetype.PuffySaturn => (1.2, 0.45, 16000),
            PlanetArchetype.ColdGiant => (1.6, 0.55, 12000),
            PlanetArchetype.WarmGiant => (1.5, 0.5, 20000),
            PlanetArchetype.IceGiant => (1.4, 0.3, 5500),
            _ => (1.3, 0.3, 7000),
        };
        BodyDef planet = c.Planet with
        {
            Atmosphere = atmosphere,
            Terrain = null,
            Gas = new()
            {
                CoreRadiusFraction = core,
                OneBarTemperatureK = Math.Max(nitrogenSkyMax, c.EquilibriumK * gravity),
                // Jupiter's lapse, scaled by this planet's gravity.
                LapseKPerMetre = Math.Clamp(JupiterLapse * c.Planet.SurfaceGravity / JupiterGravity, LapseMin, LapseMax),
                CoreTemperatureK = corePressure,
                MaxDensity = Math.Clamp(c.BulkDensity, EnvelopeDensityMin, EnvelopeDensityMax),
            },
            Appearance = new()
            {
                OceanColor = c.Disc,
                SurfaceColor = trench,
                AtmosphereColor = GeneratedColour.WithAlpha(zone, cold ? 51U : 85U),
                SkyColor = DaySky(zone, c.Disc),
                AtmosphereThickness = species is PlanetArchetype.MiniNeptune or PlanetArchetype.PuffySaturn ? c.Between(0.09, 0.12) : c.Between(MoonBadlandsCratersMinimum, 0.09),
                AtmosphereVisuals = new()
                {
                    CloudLayers = layers,
                    HazeLayers = [haze],
                },
                Rings = c.Rings,
                GeneratedArt = Art(c, style, look.Colors ?? [zone, trench, c.Disc, accent], bands, storms, 0, 0, 0, clouds, 0, turbulence).WithPolarVortex(Unit(look.Vortex)),
            },
        };
        return planet;
    }
    /// <summary>
    /// Draws one roll before matching, even for the hot arm that ignores it. The arms are checked
    /// from top to bottom and their roll thresholds add up. For example, a hot Jupiter that matches
    /// neither temperature arm with roll 0.6 skips the &lt; 0.5 arm and lands on WaterWhite.
    /// Archetypes not named here, such as WarmGiant, use the final set of arms.
    /// </summary>
    private static GiantClass PickGiantClass(Context c)
    {
        double roll = c.Next();
        return c.Archetype switch
        {
            PlanetArchetype.HotJupiter when c.EquilibriumK > EnvelopeDensityMax => GiantClass.Hot,
            PlanetArchetype.HotJupiter when c.EquilibriumK > 1300 => roll < 0.75 ? GiantClass.Alkali : GiantClass.Hot,
            PlanetArchetype.HotJupiter when roll < 0.5 => GiantClass.Azure,
            PlanetArchetype.HotJupiter when roll < 0.78 => GiantClass.WaterWhite,
            PlanetArchetype.HotJupiter => GiantClass.Exotic,
            PlanetArchetype.PuffySaturn when roll < DaySkyValuePull => GiantClass.Butterscotch,
            PlanetArchetype.PuffySaturn when roll < 0.75 => GiantClass.WaterWhite,
            PlanetArchetype.PuffySaturn when roll < 0.87 => GiantClass.Azure,
            PlanetArchetype.PuffySaturn => GiantClass.Exotic,
            PlanetArchetype.ColdGiant when roll < 0.4 => GiantClass.Butterscotch,
            PlanetArchetype.ColdGiant when roll < DaySkyValuePull => GiantClass.Ammonia,
            PlanetArchetype.ColdGiant when roll < 0.75 => GiantClass.Exotic,
            PlanetArchetype.ColdGiant when roll < IcePinkScheme => GiantClass.Azure,
            PlanetArchetype.ColdGiant => GiantClass.WaterWhite,
            _ when roll < IceGiantOpacityMin => GiantClass.Ammonia,
            _ when roll < TidalLavaSkyValue => GiantClass.WaterWhite,
            _ when roll < 0.55 => GiantClass.Exotic,
            _ when roll < NearSkyMaximum => GiantClass.Butterscotch,
            _ when roll < 0.74 => GiantClass.Azure,
            _ when roll < 0.87 => GiantClass.Rust,
            _ => GiantClass.Grey,
        };
    }
}
