/*
 * Builds the body definitions for four rocky world looks (desert, greenhouse, temperate or ocean,
 * and ice). Each one copies c.Planet and swaps in a new atmosphere, terrain, optional water and
 * appearance. Most colours, cloud layers and art settings come from successive Between and Next
 * draws on the Context, so the order of those calls fixes the result for a given context. c.Ground
 * is a second stream that is read directly and advanced with Skip past draws this code doesn't
 * use. Shared helpers (Air, Terrain, Art, Lit, DaySky, HazeLayer, Ground) turn the drawn values
 * into definitions, and StellarPalette tints colours for the host star's temperature.
 */
using Clipper2Lib;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Galaxy
{
    internal static partial class PlanetLooks
    {
        /// <summary>
        /// A desert may be airless. Its cloud and haze visuals, its extra Ground skips, its
        /// thickness draw and its air colours all depend on whether Air returns an atmosphere.
        /// </summary>
        private static BodyDef Desert(Context c)
        {
            uint fog = GeneratedColour.Shift(c.Disc, c.Between(-4, 0), 0.02, -0.16);
            uint rust = GeneratedColour.Shift(c.Disc, c.Between(0, 4), -0.12, 0.1);
            // Air is called with false here and may return null. Every atmosphere check below
            // tests this one result.
            AtmosphereDef? atmosphere = Air(DesertAir, c, false);
            // Below 200 K the desert art always gets an ice-cap value of 0.08–0.3. Warmer deserts
            // get none one time in five.
            bool cold = c.EquilibriumK < 200;
            // Fallback only: a body with an atmosphere takes its tone from the generated art below.
            uint albedo = Lit(c, GeneratedColour.Hsv(c.Between(10, 22), c.Between(0.40, 0.50), 1, 255));
            BodyAtmosphereVisuals? visuals = null;
            if (atmosphere is { } atm)
            {
                var clouds = new List<BodyCloudLayer>(2);
                // Half of the deserts with air get a bright high sheet. Its altitude is a fifth of
                // the atmosphere top but at most 16 km, so a 50 km top gives 10 km and a 100 km
                // top gives 16 km.
                if (c.Next() < 0.5)
                {
                    clouds.Add(new BodyCloudLayer
                    {
                        Id = "ice-haze",
                        Style = "sheet",
                        AltitudeMetres = Math.Min(16000, atm.TopAltitude * 0.2),
                        SpanMetres = 1800,
                        FeatureWidthMetres = 3200,
                        FeatureHeightMetres = 650,
                        Coverage = (float)c.Between(0.12, 0.25),
                        Clustering = 0.55f,
                        Color = uint.MaxValue,
                        BaseColor = GeneratedColour.Shift(rust, 0, -0.30, 0.2),
                        Opacity = (float)c.Between(0.30, 0.42),
                        WindMetresPerSecond = c.Between(15, 35),
                        Evolution = 0.30f,
                        Turbulence = 0.35f,
                        MinCameraZoom = 0.009
                    });
                }

                // A ground-level dust storm, only where the air is dense enough to carry it.
                if (atm.SurfaceDensity > 0.05 && c.Next() < 0.3) clouds.Add(new BodyCloudLayer
                {
                    Id = "dust-storm",
                    Style = "sheet",
                    AltitudeMetres = 0,
                    SpanMetres = 1500,
                    FeatureWidthMetres = 6000,
                    FeatureHeightMetres = 500,
                    Coverage = (float)c.Between(0.3, 0.5),
                    Clustering = 0.7f,
                    Color = rust,
                    BaseColor = fog,
                    Opacity = (float)c.Between(0.5, 0.7),
                    WindMetresPerSecond = c.Between(20, 45),
                    Evolution = 0.5f,
                    Turbulence = 0.6f,
                    MinCameraZoom = 0.02
                });
                // The list passed as CloudLayers can hold zero, one or two layers. There is always
                // one rust-toned dust haze, rising from the ground to 12–18 km.
                visuals = new BodyAtmosphereVisuals
                {
                    CloudLayers = clouds,
                    HazeLayers = [HazeLayer("dust", 0, c.Between(12000, 18000), rust,
                        c.Between(0.08, 0.16), c.Between(0.45, 0.6), c.Between(10, 25))]
                };
            }

            // These skips follow the shape of the cloud rolls above: a half chance of three, a
            // density-gated 30% chance of three, then four more. They are rolled separately on
            // c.Ground, not on c.
            c.Ground.Skip(4);
            if (atmosphere is { } tenueKeys)
            {
                if (c.Ground.Next() < 0.5) c.Ground.Skip(3);                             // dust strength/direction/thickness keys.
                if (tenueKeys.SurfaceDensity > 0.05 && c.Ground.Next() < 0.3) c.Ground.Skip(3); // storm keys.
                c.Ground.Skip(4);
            }
            TerrainDef terrain = Terrain(DesertTerrain, c, 0);
            // Thickness is drawn only when there is air. On an airless body, every later c draw
            // therefore comes one step earlier.
            double thickness = atmosphere != null ? c.Between(0.03, 0.15) : 0;
            // 60% of deserts use the "desert" ground kind and the rest use "dusty_plains".
            string kind = c.Next() < 0.6 ? "desert" : "dusty_plains";
            uint[] colours = DesertColours(c);
            double s = c.Between(0.1, 0.75);
            // Arguments are evaluated left to right, and each ternary draws only on its taken
            // branch. The cloud value is 0 without visuals; otherwise it is Next^1.5 × 0.85, which
            // skews low (a draw of 0.5 gives about 0.30). On moons, s is capped at 0.4.
            BodyGeneratedArt art = Art(c, "desert", colours, 0, 0,
                c.Moon == null ? s : Math.Min(s, 0.4),
                0, cold ? c.Between(0.08, 0.3) : c.Next() < 0.2 ? 0 : c.Between(0.1, 0.35),
                visuals == null ? 0 : Math.Pow(c.Next(), 1.5) * 0.85, c.Between(0.0, 0.95),
                c.Between(0.10, 0.9));
            if (c.Moon != null && c.Next() < 0.4)
            {
                // 40% of desert moons replace the art with badlands art from a dry family. Because
                // this happens before finalArt is taken, the ground texture and the air tone
                // follow it.
                art = BadlandsArt(c, PickDryFamily(c, MoonDesertFamilies), 0.05, 0.4, cold, true);
            }
            // finalArt keeps the art from before the lake pass. The ground texture and AlbedoHaze
            // use it, while GeneratedArt takes the lake art when there are lakes.
            BodyGeneratedArt finalArt = art;
            // A lakes asset paints water as an ordinary mapped surface.
            WaterDef? water = null;
            // Only lake assets get water here. Otherwise Water stays null, and GeneratedArt is the
            // desert or badlands art.
            if (c.Liquid == AuthoredLiquid.Lakes)
            {
                (water, art) = DesertLakes(c, terrain, colours, art);
            }
            // With air, the visible tone comes from the art through AlbedoHaze, and the lit
            // fallback albedo is used only on airless bodies. This tone feeds the atmosphere
            // colour, the sky and the painted ground.
            uint appearedAlbedo = atmosphere != null ? AlbedoHaze(finalArt) : albedo;
            // On a planet, the atmosphere colour is the tone at alpha 0x33. A moon's tone is first
            // mixed 40% toward white and given MoonDustAirAlpha, and its thickness gets 0.04 more.
            // Airless bodies get colour 0 and a null sky.
            return c.Planet with
            {
                Atmosphere = atmosphere,
                Terrain = terrain,
                Water = water,
                Appearance = new BodyAppearance
                {
                    OceanColor = c.Disc,
                    SurfaceColor = albedo,
                    InteriorColor = GeneratedColour.Shift(albedo, 0, 0, -0.1),
                    AtmosphereColor = atmosphere == null ? 0
                        : c.Moon == null ? GeneratedColour.WithAlpha(appearedAlbedo, 0x33)
                        : GeneratedColour.WithAlpha(GeneratedColour.Mix(appearedAlbedo,
                            uint.MaxValue, 0.4), MoonDustAirAlpha),
                    SkyColor = atmosphere == null ? (uint?)null : DaySky(appearedAlbedo, c.Disc),
                    AtmosphereThickness = c.Moon == null ? thickness : thickness + 0.04,
                    SurfaceTexture = Ground(kind, PaintedGround(finalArt, atmosphere, atmosphere == null ? (uint?)null : DaySky(appearedAlbedo, c.Disc), 0)),
                    AtmosphereVisuals = visuals,
                    Rings = c.Rings,
                    GeneratedArt = art
                }
            };
        }

        /// <summary>
        /// The arid world with standing water: the shore and the land around
        /// the lakes take their colours from the desert palette.
        /// </summary>
        private static (WaterDef, BodyGeneratedArt) DesertLakes(Context c, TerrainDef terrain,
            uint[] desertColours, BodyGeneratedArt desertArt)
        {
            // The lake and deep colours are drawn in fixed HSV ranges, with the deep darker and
            // more saturated. Both are then tinted for the host star's temperature.
            uint lake = StellarPalette.Sea(GeneratedColour.Hsv(c.Between(192, 208),
                c.Between(0.32, 0.45), c.Between(0.55, 0.66), 255), c.HostTemperatureK);
            uint seaDeep = StellarPalette.Sea(GeneratedColour.Hsv(c.Between(204, 218),
                c.Between(0.6, 0.74), c.Between(0.18, 0.26), 255), c.HostTemperatureK);
            double wavelength = c.Between(12, 25);
            double amplitude = c.Between(0.05, 0.15);
            // desertColours must have at least four entries, since indices 0–3 are read without a
            // check.
            uint shallow = desertColours[0], shore = desertColours[1];
            uint hollow = desertColours[2], rim = desertColours[3];
            // The coast is 0.02% of the radius, clamped to 20–1000 m: a 3,000 km radius gives 600
            // m, and a 6,371 km radius hits the 1,000 m cap. The period uses the deep-water
            // relation T = √(2πλ/g), so λ = 20 m at g = 9.81 gives about 3.6 s. Gravity must be
            // positive.
            var water = new WaterDef
            {
                SeaLevelFraction = SeaLevelFraction(terrain, 0.4),
                MapFromGeneratedArt = true,
                CoastWidthMetres = Math.Clamp(c.Planet.Radius * 0.0002, 20, 1000),
                DeepWidthMetres = PlanetArtBaker.LiquidDeepWidthFor(c.Planet.Radius),
                SurfaceColor = lake,
                DeepColor = seaDeep,
                ShoreColor = shore,
                SurfaceOpacity = 0.8,
                SurfaceStrokeMetres = 1.5,
                WaveAmplitudeMetres = amplitude,
                WaveLengthMetres = wavelength,
                WavePeriodSeconds = Math.Sqrt(2 * Math.PI * wavelength / c.Planet.SurfaceGravity)
            };
            // The lake art reuses the desert art's craters, ice caps, clouds and turbulence, so
            // this method draws nothing from c beyond the eight draws above. Its palette runs from
            // deep water through lake to desert ground and a lit white. The 0.08 matches the
            // global water fraction Temperate sets for lakes.
            BodyGeneratedArt art = Art(c, "terrestrial",
                [GeneratedColour.Mix(seaDeep, lake, 0.4), lake,
                    shallow, rim, GeneratedColour.Mix(rim, hollow, 0.45), Lit(c, uint.MaxValue)],
                0, 0, desertArt.Craters, 0.08, desertArt.IceCaps, desertArt.Clouds, 0,
                desertArt.Turbulence);
            return (water, art);
        }

        /// <summary>
        /// Greenhouse worlds always have air and are hidden under one near-solid deck. The sea
        /// colours are keyed to the disc hue, and the deck colours to a CloudDeckLook chosen by
        /// whether the body is a moon.
        /// </summary>
        private static BodyDef Greenhouse(Context c)
        {
            // The ocean and deep sea take the disc hue minus 14–20 and minus 10–16 degrees
            // respectively. A disc hue of 60 gives an ocean hue of 40–46.
            double hueDeg = GeneratedColour.ToHsv(c.Disc).Hue;
            uint ocean = GeneratedColour.Hsv(hueDeg - c.Between(14, 20),
                c.Between(0.55, 0.7), c.Between(0.42, 0.52), 255);      // acid/methane
            uint seaDeep = GeneratedColour.Hsv(hueDeg - c.Between(10, 16),
                c.Between(0.55, 0.68), c.Between(0.6, 0.7), 255);
            // The look is built from c.Seed alone and is not drawn from c. Its tone feeds every
            // cloud colour, and its palette feeds the art.
            CloudDeckLook look = c.Moon == null
                ? CloudDeckLook.Greenhouse(c.Seed)
                : CloudDeckLook.GreenhouseMoon(c.Seed);
            // The cloudy art scales the look's bands and storms by 0.3 and keeps turbulence at
            // 0.55 or more.
            uint cloud = look.Tone;
            uint cloudDeep = GeneratedColour.Shift(cloud, 0, -0.08, 0.05);
            // The deck's base is the cloud tone shifted, then mixed half and half with the deep
            // sea colour.
            uint cloudBase = GeneratedColour.Mix(
                GeneratedColour.Shift(cloud, -8, 0.12, -0.3), seaDeep, 0.5);
            // Air is called with true, and its result is unwrapped with Value, which throws
            // InvalidOperationException if it comes back null.
            AtmosphereDef atmosphere = Air(GreenhouseAir, c, true).Value;
            // These two values place both the deck and the haze. With 50 km and 18 km, the haze
            // starts 1 km above the deck top, at 60 km, and reaches 74–80 km.
            double deckAltitude = c.Between(45000, 55000);
            double deckSpan = c.Between(16000, 20000);
            TerrainDef terrain = Terrain(GreenhouseTerrain, c, 8);
            // The heat value is drawn from c.Ground, so it does not shift any later c draw.
            BodyThermalEnvironment thermal = SurfaceHeat(c.Ground.Between(2.5e6, 3.5e6));
            return c.Planet with
            {
                Atmosphere = atmosphere,
                Terrain = terrain,
                ThermalEnvironment = thermal,
                Appearance = new BodyAppearance
                {
                    OceanColor = c.Disc,
                    SurfaceColor = ocean,
                    InteriorColor = GeneratedColour.Shift(ocean, 0, 0, -0.15),
                    AtmosphereColor = GeneratedColour.WithAlpha(
                        GeneratedColour.Shift(cloud, 0, -0.1, 0.06), 0x66),
                    SkyColor = DaySky(GeneratedColour.Shift(cloud, 0, -0.1, 0.06), cloud),
                    AtmosphereThickness = 0.1,
                    SurfaceTexture = Ground("basalt_plates", seaDeep),
                    AtmosphereVisuals = new BodyAtmosphereVisuals
                    {
                        // One dense deck hides the surface.
                        CloudLayers = new[]
                        {
                            new BodyCloudLayer
                            {
                                // With 95–99% coverage and an opacity of 0.96, the deck is the
                                // layer that hides the surface.
                                Id = "acid-deck", Style = "sheet",
                                AltitudeMetres = deckAltitude,
                                SpanMetres = deckSpan, FeatureWidthMetres = 6200,
                                FeatureHeightMetres = 1200, Coverage = (float)c.Between(0.95, 0.99),
                                Clustering = 0.9f, Color = cloudDeep, BaseColor = cloudBase,
                                Opacity = 0.96f, WindMetresPerSecond = c.Between(70, 100),
                                Evolution = 0.4f, Turbulence = 0.5f, MinCameraZoom = 0.003
                            }
                        },
                        HazeLayers = new[]
                        {
                            HazeLayer("upper-haze", deckAltitude + deckSpan * 0.5 + 1000,
                                deckAltitude + deckSpan * 0.5 + c.Between(15000, 21000), cloudDeep,
                                c.Between(0.3, 0.4), 0.18, c.Between(80, 110))
                        }
                    },
                    Rings = c.Rings,
                    GeneratedArt = Art(c, "cloudy", look.Palette,
                        look.Bands * 0.3, look.Storms * 0.3, 0, 0,
                        look.IceCaps, look.Clouds, 0,
                        Math.Max(look.Turbulence, 0.55))
                }
            };
        }
        /// <summary>
        /// Builds a land world or, when oceanWorld is set, an ocean world, both with mapped seas.
        /// Palette choices come from a block of rolls handed to TemperateLook, then get star
        /// tinting, ice overrides and an optional bleached front.
        /// </summary>
        private static BodyDef Temperate(Context c, bool oceanWorld)
        {
            // The roll is always drawn; a forested moon is green either way.
            bool forestedMoon = c.Next() < 0.7 || c.Moon?.Forested == true;
            // Ocean worlds draw plains at hue 30–60, forested bodies at 80–130 and other land
            // worlds at 28–42. Only one branch draws.
            uint plains = oceanWorld ? GeneratedColour.Hsv(c.Between(30, 60), c.Between(0.3, 0.45), c.Between(0.45, 0.6), 255)
                : forestedMoon ? GeneratedColour.Hsv(c.Between(80, 130), c.Between(0.35, 0.55), c.Between(0.35, 0.5), 255)
                : GeneratedColour.Hsv(c.Between(28, 42), c.Between(0.35, 0.5), c.Between(0.45, 0.6), 255);
            uint plainsDeep = GeneratedColour.Hsv(c.Between(22, 36), c.Between(0.25, 0.4), c.Between(0.45, 0.58), 255);
            uint plainsDark = GeneratedColour.Hsv(c.Between(18, 30), c.Between(0.3, 0.45), c.Between(0.28, 0.38), 255);
            double hueDeg = GeneratedColour.ToHsv(c.Disc).Hue;
            // The ocean sits at the disc hue minus 4 to plus 2. The deep sea is 4–10 degrees past
            // it and much darker.
            uint ocean = GeneratedColour.Hsv(hueDeg + c.Between(-4, 2), c.Between(0.5, 0.62), c.Between(0.72, 0.82), 255);
            uint seaDeep = GeneratedColour.Hsv(hueDeg + c.Between(4, 10), c.Between(0.75, 0.85), c.Between(0.16, 0.26), 255);
            uint seaShallow = GeneratedColour.Hsv(c.Between(38, 46), c.Between(0.3, 0.42), c.Between(0.72, 0.82), 255);
            (uint sky, uint skyWarm) = ClearSky(c);
            uint opaqueCloud = Lit(c, uint.MaxValue);
            // Value throws if Air returns null for either kind of air.
            AtmosphereDef atmosphere = Air(oceanWorld ? OceanAir : TemperateAir, c, true).Value;
            TerrainDef terrain = Terrain(oceanWorld ? OceanTerrain : TemperateTerrain, c, 21);

            // The Ground order is fixed: fraction, two skipped, wavelength, eight skipped, the
            // conditional skips, then amplitude. Ocean worlds short-circuit before drawing the
            // archipelago roll, so their amplitude lands one draw earlier than on a land world
            // that takes that skip.
            double globalFraction = oceanWorld ? c.Ground.Between(0.92, 0.99) : c.Ground.Between(0.35, 0.75);
            double fraction = globalFraction;
            // Lakes override both fractions after the draw, so the stream still advances. The art
            // gets 8% global water and the sea level uses a fraction of 0.4.
            if (c.Liquid == AuthoredLiquid.Lakes) { globalFraction = 0.08; fraction = 0.4; }
            c.Ground.Skip(2);
            double waveLength = c.Ground.Between(30, 60);
            c.Ground.Skip(8);                                            // island breakup/atolls + bay key + coast helper.
            if (oceanWorld || c.Ground.Next() < 0.5) c.Ground.Skip(4);                // archipelago scale/amplitude/variation.
            if (c.Ground.Next() < 0.6) c.Ground.Skip(4);                              // inland-sea mask/scale/depth/scatter.
            double waveAmplitude = c.Ground.Between(0.15, 0.35);
            // Ocean worlds get 0.6–0.8 low cover and land worlds 0.45–0.7. This also scales
            // cloudScale below.
            double lowCover = oceanWorld ? c.Between(0.6, 0.8) : c.Between(0.45, 0.7);
            // The ice caps step down with equilibrium temperature, so a 215 K world draws
            // 0.25–0.4. Only the chosen tier draws.
            double iceCaps = c.EquilibriumK < 200 ? c.Between(0.4, 0.55)
                : c.EquilibriumK < 230 ? c.Between(0.25, 0.4)
                : c.EquilibriumK < 260 ? c.Between(0.07, 0.2)
                : c.Between(0, 0.08);
            // The low convective layer is always present. The mid and high layers are added below,
            // so the list holds one to three layers.
            var strat = new List<BodyCloudLayer>(3)
            {
                new()
                {
                    Id = "low", Style = "convective",
                    AltitudeMetres = c.Between(7000, 9000),
                    SpanMetres = 2200, FeatureWidthMetres = c.Between(12000, 17000),
                    FeatureHeightMetres = c.Between(5000, 6500),
                    Coverage = (float)lowCover,
                    Clustering = (float)c.Between(0.55, 0.7),
                    Color = opaqueCloud,
                    BaseColor = Lit(c, GeneratedColour.Hsv(c.Between(205, 215), c.Between(0.10, 0.18), c.Between(0.66, 0.74), 255)),
                    Opacity = 0.95f,
                    WindMetresPerSecond = c.Between(60, 140),
                    Evolution = 0.55f,
                    Turbulence = 0.6f,
                    MinCameraZoom = 0.002
                }
            };
            // Ocean worlds always get the mid sheet and draw no roll for it, so every later c draw
            // comes one step earlier than on a land world.
            if (oceanWorld || c.Next() < 0.5)
                strat.Add(new()
                {
                    Id = "mid", Style = "sheet", AltitudeMetres = c.Between(11000, 12500),
                    SpanMetres = 1800, FeatureWidthMetres = c.Between(40000, 50000), FeatureHeightMetres = 4100,
                    Coverage = (float)c.Between(0.3, 0.5), Clustering = 0.7f,
                    Color  = Lit(c, 0xFFF8FBFF),
                    BaseColor = Lit(c, 0xFFBFCAD7),
                    Opacity = 0.68f, WindMetresPerSecond = c.Between(180, 260),
                    Evolution = 0.3f, Turbulence = 0.35f, MinCameraZoom = 0.0031
                });
            if (c.Next() < 0.6) strat.Add(new()      // high-level cirrus — white, wispy, not always
                {
                    Id = "high", Style = "wispy", AltitudeMetres = c.Between(15500, 17500),
                    SpanMetres = 2400, FeatureWidthMetres = c.Between(65000, 85000),
                    FeatureHeightMetres = 2540, Coverage = (float)c.Between(0.15, 0.3), Clustering = 0.5f,
                    Color  = Lit(c, 0xFFF8FBFF),
                    BaseColor = Lit(c, 0xFFDCE5EE),
                    Opacity = 0.42f, WindMetresPerSecond = c.Between(250, 380),
                    Evolution = 0.35f, Turbulence = 0.25f, MinCameraZoom = 0.0012
                });
            // This block is drawn in full and in this order every time. snowballCaps and cloudDice
            // are used only in some branches, but they are always consumed.
            double airThickness = c.Between(0.13, 0.16);
            double coverExtra = c.Between(0, 0.1);
            double rough = c.Between(0.4, 0.7);
            double rockyR = c.Next(), shelfR = c.Next(), oceanR = c.Next(), archR = c.Next(), platR = c.Next(),
                tfWeight = c.Between(0.2, 1.05), iceRoll = c.Next(),
                snowballCaps = c.Between(0.78, 0.95), clearRoll = c.Next(), cloudDice = c.Between(0.4, 0.85);
            // On ocean worlds, a rockyR in [0.68, 0.76) becomes 0.1, which then also passes the
            // rockyR < 0.3 test below.
            if (oceanWorld && rockyR >= 0.68 && rockyR < 0.76) rockyR = 0.1;
            // Forested moons remap rockyR before Flora reads it, so their plains come from the
            // remapped value.
            if (c.Moon?.Forested == true) rockyR = TemperateLook.Forested(rockyR);
            (uint plainsForest, uint plainsDeepDress, uint plainsDarkDress) = TemperateLook.Flora(rockyR, oceanR,
                archR, platR, plains, plainsDeep, plainsDark);
            plains = plainsForest;
            plainsDeep = plainsDeepDress;
            plainsDark = plainsDarkDress;
            // This overrides the Flora plains. For example, oceanR, archR and platR of 0.5 give
            // hue 103, saturation 0.46 and value 0.42.
            if (oceanWorld && rockyR < 0.3)
                plains = GeneratedColour.Hsv(78 + oceanR * 50, 0.4 + archR * 0.12, 0.38 + platR * 0.08, 255);
            (ocean, seaDeep, seaShallow) = TemperateLook.Sea(shelfR, platR, oceanR, archR, ocean, seaDeep, seaShallow);
            // Tinting comes after every palette override, so the overrides are tinted for the host
            // star as well.
            plains = StellarPalette.Ground(plains, c.HostTemperatureK);
            plainsDeep = StellarPalette.Ground(plainsDeep, c.HostTemperatureK);
            plainsDark = StellarPalette.Ground(plainsDark, c.HostTemperatureK);
            ocean = StellarPalette.Sea(ocean, c.HostTemperatureK);
            seaDeep = StellarPalette.Sea(seaDeep, c.HostTemperatureK);
            // The ice overrides are checked in this order. A land world under 245 K with iceRoll <
            // 0.08 gets 0.78–0.95. An ocean world with iceRoll > 0.85, or a land world under 270 K
            // with iceRoll > 0.88, gets 0.48–0.65. Otherwise the tiered value stays.
            if (!oceanWorld && c.EquilibriumK < 245 && iceRoll < 0.08) iceCaps = snowballCaps;
            else if (oceanWorld && iceRoll > 0.85) iceCaps = snowballCaps - 0.3;
            else if (!oceanWorld && c.EquilibriumK < 270 && iceRoll > 0.88) iceCaps = snowballCaps - 0.3;
            // One land world in ten gets a bleached front. Ocean worlds never do.
            bool bleachFront = !oceanWorld && clearRoll < 0.1;
            // For example, low cover 0.6 with tfWeight 1 gives 0.48 on land, while an ocean world
            // with cover 0.7 gives 0.7 × 0.8 × 0.55 ≈ 0.31. The result is clamped to 0.05–0.95.
            double cloudScale = Math.Clamp(lowCover * 0.8 * tfWeight * (oceanWorld ? 0.55 : 1),
                0.05, 0.95);
            uint farAirGlow = GeneratedColour.Mix(seaDeep, ocean, 0.4);
            // The two cap colours start from a fixed colour mixed 12% toward the ocean. Polar ice
            // then mixes 15% toward the deep plains colour.
            uint southernCap = GeneratedColour.Mix(4292273136, ocean, 0.12), polarIce = GeneratedColour.Mix(southernCap, plainsDeep, 0.15);
            if (bleachFront)
            {
                uint iceField = GeneratedColour.Mix(plains, GeneratedColour.Mix(ocean, seaDeep, 0.5), cloudDice);
                // A density of 1 gives 0.3, 100 gives 0.54 and 1,000 is clamped to 0.65. At 0.01
                // the value falls to 0.06 and is clamped up to 0.1.
                double bleachOpacity = Math.Clamp(0.3 + 0.12 * DeterministicMath.Log10(atmosphere.SurfaceDensity), 0.1, 0.65);
                uint blanket = GeneratedColour.Mix(iceField, skyWarm, bleachOpacity);
                southernCap = GeneratedColour.Mix(southernCap, blanket, 0.35);
                polarIce = GeneratedColour.Mix(polarIce, blanket, 0.35);
            }
            // A bleached world turns off art mapping and sets coast and deep widths to 0. Its
            // eyeball art puts cloudDice where the others pass globalFraction, with 0 for ice
            // caps. Other worlds use ocean or terrestrial art with iceCaps.
            BodyDef planet = c.Planet with
            {
                Atmosphere = atmosphere,
                Terrain = terrain,
                Water = new WaterDef
                {
                    SeaLevelFraction = SeaLevelFraction(terrain, fraction),
                    MapFromGeneratedArt = !bleachFront,
                    CoastWidthMetres = bleachFront ? 0 : Math.Clamp(c.Planet.Radius * 0.0002, 20, 1000),
                    DeepWidthMetres = bleachFront ? 0 : PlanetArtBaker.LiquidDeepWidthFor(c.Planet.Radius),
                    SurfaceColor = ocean,
                    DeepColor = seaDeep,
                    ShoreColor = seaShallow,
                    SurfaceOpacity = 0.8,
                    SurfaceStrokeMetres = 1.5,
                    WaveAmplitudeMetres = waveAmplitude,
                    WaveLengthMetres = waveLength,
                    WavePeriodSeconds = Math.Sqrt(2 * Math.PI * waveLength / c.Planet.SurfaceGravity)
                },
                Appearance = new BodyAppearance
                {
                    OceanColor = c.Disc,
                    SurfaceColor = plains,
                    SurfaceStrokeMetres = 2,
                    InteriorColor = plainsDark,
                    AtmosphereColor = sky,
                    SkyColor = skyWarm,
                    AtmosphereThickness = airThickness,
                    SurfaceTexture = Ground("soil", plains),
                    AtmosphereVisuals = new BodyAtmosphereVisuals { CloudLayers = strat,
                        HazeLayers = [HazeLayer("tropospheric-haze", 0, 14000, Lit(c, GeneratedColour.Hsv(205, 0.2, 0.93, 255)), 0.06, 0.08, 8)] },
                    Rings = c.Rings,
                    GeneratedArt = bleachFront ? Art(c, "eyeball", new[] { Veiled(GeneratedColour.Mix(farAirGlow, ocean, 0.45), skyWarm), Veiled(ocean, skyWarm), southernCap,
                        polarIce, opaqueCloud,
                        Veiled(plains, skyWarm) },
                        0, 0, 0, cloudDice, 0, cloudScale, 0, rough)
                        : Art(c, oceanWorld ? "ocean" : "terrestrial", new[] { Veiled(farAirGlow, skyWarm),
                        Veiled(ocean, skyWarm),
                        Veiled(plains, skyWarm), Veiled(plainsDeep, skyWarm),
                        Veiled(GeneratedColour.Mix(plainsDeep, plainsDark, 0.45), skyWarm),
                        opaqueCloud }, 0, 0, coverExtra, globalFraction, iceCaps, cloudScale, 0, rough)
                }
            };
            return planet;
        }

        /// <summary>
        /// Builds an ice body with optional air. The ground colour comes from baking the generated
        /// ice art, and moons swap in a drawn blue patch for their air and sky.
        /// </summary>
        private static BodyDef Ice(Context c)
        {
            // The surface is the disc colour shifted, and the interior is a further 0.15 darker.
            uint surface = GeneratedColour.Shift(c.Disc, 0, 0.08, -0.2);
            uint warmSurface = GeneratedColour.Hsv(c.Between(18, 30), c.Between(0.35, 0.5), c.Between(0.45, 0.62), 255);
            uint ember = GeneratedColour.Hsv(c.Between(200, 225), c.Between(0.08, 0.2), c.Between(0.55, 0.7), 255);
            AtmosphereDef? atmosphere = Air(IceAir, c, false);
            // 60% of ice bodies use fractured ground, 25% cratered and 15% frost pits.
            double terrainPick = c.Next();
            string icePadKind = terrainPick < 0.6 ? "ice_fractured"
                : terrainPick < 0.85 ? "ice_cratered" : "frost_pits";
            // The facing colour is always drawn. The patch colour is drawn only for moons, so
            // moons consume more draws.
            uint facing = Lit(c, GeneratedColour.Hsv(c.Between(0, 10), c.Between(0.1, 0.2), 0.9, 255));
            // The ground texture takes the mean colour of the baked generated art.
            BodyGeneratedArt icedArt = IceArt(c, warmSurface, ember);
            // The art is baked once through PlanetArtBaker and averaged with MeanOpaqueArgb. That
            // mean is used for both the ground texture and the sky.
            uint bakedSnow = PlanetArtBaker.MeanOpaqueArgb(PlanetArtBaker.Bake(icedArt, null, 40));
            uint patch = c.Moon == null ? facing
                : Lit(c, GeneratedColour.Hsv(c.Between(196, 222), c.Between(0.12, 0.42), 1, 255));
            BodyDef baseDef = c.Planet with { Atmosphere = atmosphere, Terrain = Terrain(IceTerrain, c, 9) };
            // Planets with air use the facing colour at alpha 0x11 and thickness 0.04. Moons use
            // the patch at alpha 0x77 and thickness 0.03. Airless bodies get colour 0, thickness
            // 0, a null sky and no visuals.
            BodyDef planet = baseDef with
            {
                Appearance = new BodyAppearance
                {
                    OceanColor = c.Disc,
                    SurfaceColor = surface,
                    InteriorColor = GeneratedColour.Shift(surface, 0, 0, -0.15),
                    AtmosphereColor = atmosphere == null ? 0 : GeneratedColour.WithAlpha(
                        c.Moon == null ? facing : patch, c.Moon == null ? 0x11u : 0x77u),
                    SkyColor = atmosphere == null ? (uint?)null : DaySky(c.Moon == null ? facing : patch, bakedSnow),
                    AtmosphereThickness = atmosphere == null ? 0 : c.Moon == null ? 0.04 : 0.03,
                    SurfaceTexture = Ground(icePadKind, bakedSnow),
                    AtmosphereVisuals = atmosphere == null ? null
                        : Haze("nitrogen-haze", 0, c.Between(6000, 12000), facing, c.Between(0.04, 0.08), 0.1, c.Between(2, 8)),
                    Rings = c.Rings,
                    GeneratedArt = icedArt
                }
            };
            return planet;
        }
    }
}
