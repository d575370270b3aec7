/*
 * Builds the looks of dry, carbon-rich, iron-rich and molten bodies from a per-body Context. Each
 * builder draws colours and art settings from c, then returns a copy of c.Planet with its
 * atmosphere, terrain, heat and appearance replaced. Ground palettes come from BadlandsColours,
 * DesertColours or LavaColours, and the *Art helpers assemble the art, some of them after choosing
 * a DryFamily by weighted roll. PaintedGround and AlbedoHaze derive single colours from an art's
 * baked mean, which BakedMean keeps in MeanBakes keyed by the art object. The file also holds a
 * weighted variant pick over used-name lists, the key builders, and BeginVariety, which swaps in a
 * new variety tracker.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

internal static partial class PlanetLooks
{
    // ==========================================================================
    // Dry, carbon, iron and molten worlds
    // ==========================================================================

    private static BodyDef Carbon(Context c)
    {
        // Indices 0 and 2 feed the art and indices 0 and 5 feed surface and interior, so
        // CarbonColours must return at least six entries.
        var ground = CarbonColours(c);
        // Air may return null, and every atmosphere-dependent field below tests air for null,
        // giving no sky, zero atmosphere colour and thickness, and no haze layer.
        var air = Air(CarbonAir, c, false);
        var frost = GeneratedColour.Hsv(c.Between(180, 195), c.Between(0.12, 0.22), c.Between(0.46, 0.56));
        var art = Art(c, "cratered", new[] { ground[0], ground[2], frost },
            0, 0, c.Between(0.3, 0.58), c.Between(0.2, 0.55), 0, 0, 0, 0.5);
        // The soot haze colour is passed through Lit with c before it tints the sky, the
        // atmosphere colour and the haze layer.
        var haze = Lit(c, GeneratedColour.Hsv(c.Between(24, 34), c.Between(0.4, 0.55), c.Between(0.3, 0.4)));
        uint? sky = air is null ? null : DaySky(haze, c.Disc);
        // The body is a with-copy of c.Planet. Heat is set only when EquilibriumK reaches
        // HotSurfaceMinimumK. The haze layer's top is the smaller of 0.4 of the atmosphere's top
        // altitude and a 15000–30000 draw, so a top altitude of 50000 caps it at 20000.
        return c.Planet with
        {
            Atmosphere = air,
            Terrain = Terrain(HotRockTerrain, c, 0),
            ThermalEnvironment = c.EquilibriumK >= HotSurfaceMinimumK ? SurfaceHeat(MercuryScaledFlux(c.EquilibriumK)) : null,
            Appearance = new BodyAppearance
            {
                OceanColor = c.Disc,
                SurfaceColor = ground[0],
                InteriorColor = ground[5],
                AtmosphereColor = air is null ? 0u : GeneratedColour.WithAlpha(haze, 34),
                SkyColor = sky,
                AtmosphereThickness = air is null ? 0 : 0.02,
                SurfaceTexture = Ground("basalt_plates", ground[0]),
                AtmosphereVisuals = air is null
                    ? null
                    : Haze("soot-haze", 0, Math.Min(air.Value.TopAltitude * 0.4, c.Between(15000, 30000)),
                        haze, c.Between(0.12, 0.22), 0.3, c.Between(5, 25)),
                Rings = c.Rings,
                GeneratedArt = art,
            },
        };
    }

    private static BodyDef Iron(Context c)
    {
        // A Next() below 0.3 makes the world rusty, and the surface, interior and highlight all
        // switch together between warm rust hues (8–38) and cold blue-grey hues (190–245).
        var rusty = c.Next() < 0.3;
        var surface = rusty
            ? GeneratedColour.Hsv(c.Between(12, 24), c.Between(0.4, 0.55), c.Between(0.34, 0.46))
            : GeneratedColour.Hsv(c.Between(205, 232), c.Between(0.12, 0.24), c.Between(0.36, 0.5));
        var interior = rusty
            ? GeneratedColour.Hsv(c.Between(8, 16), c.Between(0.5, 0.65), c.Between(0.12, 0.2))
            : GeneratedColour.Hsv(c.Between(215, 245), c.Between(0.2, 0.34), c.Between(0.12, 0.2));
        var highlight = rusty
            ? GeneratedColour.Hsv(c.Between(28, 38), c.Between(0.12, 0.22), c.Between(0.66, 0.78))
            : GeneratedColour.Hsv(c.Between(190, 215), c.Between(0.06, 0.14), c.Between(0.7, 0.82));
        // The fourth number is 0.15 plus 0.3 times Next() raised to 0.9, so a draw of 0.5 gives
        // 0.15 + 0.536 × 0.3 ≈ 0.31.
        var art = Art(c, "cratered", new[] { surface, interior, highlight },
            0, 0, c.Between(0.6, 0.85), 0.15 + DeterministicMath.Pow(c.Next(), 0.9) * 0.3, 0, 0, 0, 0.5);
        var air = Air(HotRockAir, c, false);
        // The haze sits halfway between highlight and surface before Lit adjusts it.
        var haze = Lit(c, GeneratedColour.Mix(highlight, surface, 0.5));
        uint? sky = air is null ? null : DaySky(haze, c.Disc);
        // Follows Carbon's pattern, but the atmosphere colour has alpha 17 and no haze layer is
        // set.
        return c.Planet with
        {
            Atmosphere = air,
            Terrain = Terrain(HotRockTerrain, c, 0),
            ThermalEnvironment = c.EquilibriumK >= HotSurfaceMinimumK ? SurfaceHeat(MercuryScaledFlux(c.EquilibriumK)) : null,
            Appearance = new BodyAppearance
            {
                OceanColor = c.Disc,
                SurfaceColor = surface,
                InteriorColor = interior,
                AtmosphereColor = air is null ? 0u : GeneratedColour.WithAlpha(haze, 17),
                SkyColor = sky,
                AtmosphereThickness = air is null ? 0 : 0.02,
                SurfaceTexture = Ground("regolith_cratered", surface),
                Rings = c.Rings,
                GeneratedArt = art,
            },
        };
    }

    private static BodyDef Chthonian(Context c)
    {
        // Only the disc's hue is kept, so crust and rim (hue + 8) follow the disc while melt and
        // glow use fixed warm ranges.
        var (hue, _, _) = GeneratedColour.ToHsv(c.Disc);
        var crust = GeneratedColour.Hsv(hue, c.Between(0.3, 0.42), c.Between(0.1, 0.16));
        var rim = GeneratedColour.Hsv(hue + 8, c.Between(0.2, 0.3), c.Between(0.22, 0.3));
        var melt = GeneratedColour.Hsv(c.Between(6, 20), c.Between(0.76, 0.88), c.Between(0.9, 0.97));
        var glow = GeneratedColour.Hsv(c.Between(32, 48), c.Between(0.3, 0.55), 1.0);
        var canyons = c.Between(0.7, 1.0);
        // The palette order crust, rim, melt, glow matches what LavaColours returns.
        var art = Art(c, "lava", new[] { crust, rim, melt, glow },
            0, 0, 0, c.Between(0, 0.1), 0, 0, canyons, c.Between(0.3, 0.6));
        // An airless body whose heat flux is floored at LavaFluxMinimum, so even a low equilibrium
        // temperature gets at least that flux. Because "lava" is one of PaintedGround's painted
        // styles, the texture tint is the art's baked mean made opaque, and the crust fallback is
        // not used.
        return c.Planet with
        {
            Atmosphere = null,
            Terrain = Terrain(LavaTerrain, c, 0),
            ThermalEnvironment = SurfaceHeat(Math.Max(LavaFluxMinimum, MercuryScaledFlux(c.EquilibriumK))),
            Appearance = new BodyAppearance
            {
                OceanColor = c.Disc,
                SurfaceColor = melt,
                InteriorColor = crust,
                AtmosphereColor = 0,
                AtmosphereThickness = 0,
                SurfaceTexture = Ground("volcanic", PaintedGround(art, null, null, crust)),
                Rings = c.Rings,
                GeneratedArt = art,
            },
        };
    }

    /// <summary>
    /// A roll below 0.2 selects badlands, so 0.15 gives "badlands" and 0.2 gives "cratered".
    /// </summary>
    private static string HotRockArtStyle(double styleRoll) => styleRoll < 0.2 ? "badlands" : "cratered";

    /// <summary>
    /// Weighted pick over the first six DryFamily values by index. Only weights[0..5] are read, so
    /// the array needs at least six entries.
    /// </summary>
    private static DryFamily PickDryFamily(Context c, double[] weights)
    {
        var roll = c.Next();
        for (var index = 0; index < 6; index++)
        {
            roll -= weights[index];
            // The roll is reduced by each weight until it goes negative. With weights starting
            // 0.3, 0.2 and a roll of 0.4, it becomes 0.1 and then −0.1, returning index 1.
            if (roll < 0) return (DryFamily)index;
        }

        // Reached when the roll is not below the sum of the six weights, for example when the
        // weights sum to less than the roll.
        return DryFamily.Terracotta;
    }

    /// <summary>Six ground colours for a dry family, some taken from the disc's own hue.</summary>
    private static uint[] BadlandsColours(Context c, DryFamily family)
    {
        // Only Salt uses the disc hue directly. Basalt uses the disc saturation and then
        // overwrites hue, and the other families ignore the disc.
        var (hue, saturation, _) = GeneratedColour.ToHsv(c.Disc);
        switch (family)
        {
            case DryFamily.Terracotta:
            {
                var h = c.Between(14, 28);
                var s = c.Between(0.50, 0.72); var v = c.Between(0.58, 0.72);
                return new[]
                {
                    GeneratedColour.Hsv(h, s, v),
                    GeneratedColour.Hsv(h + 16, s * 0.6, v + 0.20),
                    GeneratedColour.Hsv(h - 6, s + 0.10, 0.32),
                    GeneratedColour.Hsv(h + 4, s * 0.8, v - 0.14),
                    GeneratedColour.Hsv(40, 0.08, 0.92),
                    GeneratedColour.Hsv(h - 4, 0.25, 0.12),
                };
            }

            // A high-albedo base in the disc's own hue.
            case DryFamily.Salt:
            {
                var v = c.Between(0.76, 0.86);
                return new[]
                {
                    GeneratedColour.Hsv(hue, 0.12, v),
                    GeneratedColour.Hsv(hue + 6, 0.10, v + 0.10),
                    GeneratedColour.Hsv(hue - 4, c.Between(0.2, 0.32), 0.58),
                    GeneratedColour.Hsv(hue, 0.18, 0.7),
                    GeneratedColour.Hsv(60, 0.02, 0.97),
                    GeneratedColour.Hsv(hue, 0.15, 0.22),
                };
            }

            // Dark plains; the saturation follows the disc's, within bounds.
            case DryFamily.Basalt:
            {
                // Disc saturation is clamped to 0.28–0.40 and then raised by up to 0.08. A grey
                // disc at 0.1 becomes 0.28 plus the draw.
                var s = Math.Clamp(saturation, 0.28, 0.40) + c.Between(0, 0.08);
                hue = c.Between(8, 24);
                var v = c.Between(0.26, 0.36);
                return new[]
                {
                    GeneratedColour.Hsv(hue, s, v),
                    GeneratedColour.Hsv(hue + 12, s + 0.10, v + 0.30),
                    GeneratedColour.Hsv(hue - 14, s + 0.12, 0.17),
                    GeneratedColour.Hsv(hue + 6, s, v + 0.12),
                    GeneratedColour.Hsv(hue, 0.07, 0.72),
                    GeneratedColour.Hsv(hue, 0.10, 0.07),
                };
            }

            case DryFamily.Mineral:
            {
                var h = c.Between(70, 100);
                return new[]
                {
                    GeneratedColour.Hsv(c.Between(18, 28), 0.50, 0.52),
                    GeneratedColour.Hsv(c.Between(36, 46), 0.50, 0.74),
                    GeneratedColour.Hsv(h, 0.20, 0.38),
                    GeneratedColour.Hsv(c.Between(24, 34), 0.35, 0.46),
                    GeneratedColour.Hsv(48, 0.10, 0.9),
                    GeneratedColour.Hsv(h, 0.15, 0.10),
                };
            }

            case DryFamily.Shale:
            {
                var h = c.Between(18, 42);
                var s = c.Between(0.10, 0.24);
                return new[]
                {
                    GeneratedColour.Hsv(h, s, 0.46),
                    GeneratedColour.Hsv(h + 8, s * 0.8, 0.64),
                    GeneratedColour.Hsv(h - 6, s + 0.10, 0.26),
                    GeneratedColour.Hsv(h, s * 0.9, 0.52),
                    GeneratedColour.Hsv(h, 0.06, 0.88),
                    GeneratedColour.Hsv(h, 0.12, 0.1),
                };
            }

            // Green, violet and crimson ground.
            case DryFamily.Teal:
            case DryFamily.Violet:
            case DryFamily.Crimson:
            {
                // The three families share one palette shape and differ only in the hue band drawn
                // here.
                var h = family == DryFamily.Teal ? c.Between(165, 190)
                    : family == DryFamily.Violet ? c.Between(262, 292)
                    : c.Between(352, 372);
                var s = c.Between(0.34, 0.50);
                var v = c.Between(0.50, 0.64);
                return new[]
                {
                    GeneratedColour.Hsv(h, s, v),
                    GeneratedColour.Hsv(h + 14, s * 0.6, v + 0.22),
                    GeneratedColour.Hsv(h - 10, s + 0.14, 0.28),
                    GeneratedColour.Hsv(h + 6, s * 0.8, v - 0.12),
                    GeneratedColour.Hsv(h, 0.07, 0.94),
                    GeneratedColour.Hsv(h - 6, 0.30, 0.10),
                };
            }

            // Volcanic glass.
            case DryFamily.Obsidian:
            {
                var h = c.Between(200, 290);
                return new[]
                {
                    GeneratedColour.Hsv(h, 0.20, 0.20),
                    GeneratedColour.Hsv(h + 10, 0.30, 0.50),
                    GeneratedColour.Hsv(h - 10, 0.30, 0.10),
                    GeneratedColour.Hsv(h, 0.22, 0.32),
                    GeneratedColour.Hsv(h, 0.08, 0.78),
                    GeneratedColour.Hsv(h, 0.20, 0.05),
                };
            }

            case DryFamily.Bone:
            {
                var h = c.Between(44, 70);
                return new[]
                {
                    GeneratedColour.Hsv(h, 0.08, 0.90),
                    GeneratedColour.Hsv(h + 6, 0.05, 0.98),
                    GeneratedColour.Hsv(h - 8, 0.22, 0.62),
                    GeneratedColour.Hsv(h, 0.14, 0.76),
                    GeneratedColour.Hsv(60, 0.02, 1.0),
                    GeneratedColour.Hsv(h, 0.20, 0.30),
                };
            }

            // Covers any DryFamily value without its own case and returns a fixed ochre palette
            // around hue 30–42.
            default:
            {
                var h = c.Between(30, 42);
                return new[]
                {
                    GeneratedColour.Hsv(h, 0.46, 0.60),
                    GeneratedColour.Hsv(h + 6, 0.32, 0.78),
                    GeneratedColour.Hsv(h - 10, 0.60, 0.40),
                    GeneratedColour.Hsv(h - 4, 0.45, 0.52),
                    GeneratedColour.Hsv(44, 0.10, 0.93),
                    GeneratedColour.Hsv(26, 0.30, 0.14),
                };
            }
        }
    }

    private static BodyGeneratedArt BadlandsArt(Context c, DryFamily family, double craterMin, double craterMax,
        bool cold, bool dusty)
    {
        var palette = BadlandsColours(c, family);
        // C# evaluates arguments in the order written, so the draws on c happen palette first,
        // then bands, craters, oceanLevel and so on. Reordering these lines changes which draw
        // feeds which setting.
        return Art(c, "badlands", palette,
            bands: c.Between(0.10, 0.95),
            storms: 0,
            craters: c.Next() < 0.30 ? 0 : c.Between(craterMin, craterMax),
            oceanLevel: DeterministicMath.Pow(c.Next(), 2.2) * 0.85,
            iceCaps: cold ? c.Between(0.25, DaySkyValuePull) : c.Next() < 0.70 ? 0 : c.Between(0.1, 0.4),
            clouds: dusty ? c.Between(0.0, 0.4) : 0,
            cracks: c.Between(0.10, 0.90),
            turbulence: c.Between(0.20, 0.90));
    }

    /// <summary>A barren terrestrial's ground: a few fixed dry looks, otherwise the disc's own
    /// colour shifted in hue, saturation and value by a composition roll.</summary>
    private static uint[] DesertColours(Context c)
    {
        // Saturation and value of the disc are reused below as the base for the redox-shifted
        // ground.
        var (hue, saturation, value) = GeneratedColour.ToHsv(c.Disc);
        var roll = c.Next();
        var mix = c.Next();
        // Moons skip the two rarest looks and fold the middle of the composition roll into its low end.
        if (c.Moon is not null)
        {
            // A moon's mix below 0.06 becomes 0.50, which lands past every fixed look and into the
            // disc-derived path.
            if (mix < 0.06) mix = 0.50;
            // A moon roll in 0.50–0.80 maps into 0–0.50, so 0.65 becomes 0.15 / 0.30 × 0.50 =
            // 0.25, which falls in the first band. For moons the 0.50–0.70 and 0.70–0.80 bands are
            // never reached.
            if (roll >= 0.50 && roll < 0.80) roll = (roll - 0.50) / 0.30 * 0.50;
        }
        var bright = GeneratedColour.Hsv(c.Between(190, 240), 0.04, 0.96);

        // Mix below 0.05, 0.05–0.06 and 0.06–0.30 pick three fixed palettes. Mix at 0.30 or more
        // falls through to colours derived from the disc.
        if (mix < 0.05)
        {
            return new[]
            {
                GeneratedColour.Hsv(c.Between(22, 38), c.Between(0.26, 0.34), c.Between(0.68, DesertValueCeiling)),
                GeneratedColour.Hsv(38, 0.20, 0.86),
                GeneratedColour.Hsv(c.Between(12, 26), 0.45, 0.30),
                GeneratedColour.Hsv(c.Between(18, 32), 0.38, 0.56),
                bright,
            };
        }
        if (mix < 0.06)
        {
            return new[]
            {
                GeneratedColour.Hsv(c.Between(20, 40), 0.15, c.Between(0.30, 0.40)),
                GeneratedColour.Hsv(c.Between(30, 45), 0.18, c.Between(0.50, 0.60)),
                GeneratedColour.Hsv(c.Between(220, 260), 0.08, 0.14),
                GeneratedColour.Hsv(c.Between(20, 35), 0.20, 0.44),
                bright,
            };
        }
        if (mix < 0.30)
        {
            var h = c.Between(36, 46);
            return new[]
            {
                GeneratedColour.Hsv(h, c.Between(0.50, 0.62), c.Between(0.68, 0.78)),
                GeneratedColour.Hsv(h + 4, 0.35, 0.88),
                GeneratedColour.Hsv(h - 14, 0.50, 0.30),
                GeneratedColour.Hsv(h - 6, 0.50, 0.58),
                bright,
            };
        }

        // The roll selects a hue offset, a saturation multiplier and a value shift that are
        // applied to the disc's own HSV below.
        double redoxHue, redoxSat, valueShift;
        if (roll < 0.40)
        {
            redoxHue = c.Between(-6, 4);
            redoxSat = c.Between(1.05, 1.3);
            valueShift = c.Between(-0.06, 0.02);
        }
        else if (roll < 0.50)
        {
            redoxHue = c.Between(8, 14);
            redoxSat = c.Between(0.8, 1.0);
            valueShift = c.Between(0.0, 0.10);
        }
        else if (roll < 0.70)
        {
            redoxHue = c.Between(-2, 6);
            redoxSat = c.Between(0.40, 0.60);
            valueShift = c.Between(-0.10, 0.0);
        }
        else if (roll < 0.80)
        {
            redoxHue = c.Between(2, 10);
            redoxSat = c.Between(0.45, 0.70);
            valueShift = c.Between(0.0, 0.08);
        }
        else if (roll < 0.90)
        {
            redoxHue = c.Between(-6, 0);
            redoxSat = c.Between(0.9, 1.1);
            valueShift = c.Between(-0.22, -0.12);
        }
        else
        {
            redoxHue = c.Between(-12, -6);
            redoxSat = c.Between(0.55, 0.75);
            valueShift = c.Between(0.05, 0.15);
        }

        var groundHue = hue + redoxHue;
        // Saturation is floored at 0.42, so a disc at 0.2 with a 1.2 multiplier gives 0.24 and is
        // raised to 0.42.
        var sat = Math.Max(saturation * redoxSat, 0.42);
        // The value is capped at DesertValueCeiling after the shift.
        var val = Math.Min(value + valueShift, DesertValueCeiling);
        var fleck = GeneratedColour.Hsv(groundHue + c.Between(4, 9), sat * 0.75, val + 0.14);
        // A Next() below 0.4 gives a cool blue-grey shadow. Otherwise the shadow is a darker, less
        // saturated shade of the ground hue.
        var shadow = c.Next() < 0.4
            ? GeneratedColour.Hsv(c.Between(200, 235), c.Between(0.08, 0.20), c.Between(0.20, 0.30))
            : GeneratedColour.Hsv(groundHue - c.Between(6, 14), Math.Min(sat, 0.5) * 0.7, c.Between(0.20, 0.30));
        // Five entries in every branch, one fewer than BadlandsColours.
        return new[]
        {
            GeneratedColour.Hsv(groundHue, sat, val),
            fleck,
            shadow,
            GeneratedColour.Hsv(groundHue - 4, sat * 0.85, val - 0.09),
            GeneratedColour.Hsv(c.Between(190, 240), 0.04, 0.96),
        };
    }

    /// <summary>Crust, rim, melt and glow colours of a molten surface.</summary>
    private static uint[] LavaColours(Context c)
    {
        // Two independent draws: roll chooses the crust and rim look and heat chooses the melt and
        // glow look.
        var roll = c.Next();
        var (hue, _, _) = GeneratedColour.ToHsv(c.Disc);
        uint crust, rim;
        // Bands of width 0.35, 0.25, 0.20 and 0.20 give disc-hued dark crust, cold blue-grey
        // crust, pale disc-hued crust, or red-brown crust.
        if (roll < 0.35)
        {
            crust = GeneratedColour.Hsv(hue, c.Between(0.2, 0.4), c.Between(0.09, 0.15));
            rim = GeneratedColour.Hsv(hue + 6, c.Between(0.15, 0.3), c.Between(0.24, 0.34));
        }
        else if (roll < 0.6)
        {
            crust = GeneratedColour.Hsv(c.Between(215, 250), c.Between(0.1, 0.22), c.Between(0.1, 0.16));
            rim = GeneratedColour.Hsv(c.Between(215, 250), c.Between(0.08, 0.16), c.Between(0.26, 0.36));
        }
        else if (roll < 0.8)
        {
            crust = GeneratedColour.Hsv(hue + 10, c.Between(0.08, 0.18), c.Between(0.18, 0.26));
            rim = GeneratedColour.Hsv(hue + 14, c.Between(0.06, 0.14), c.Between(0.42, 0.55));
        }
        else
        {
            crust = GeneratedColour.Hsv(c.Between(0, 12), c.Between(0.45, 0.65), c.Between(0.14, 0.22));
            rim = GeneratedColour.Hsv(c.Between(8, 20), c.Between(0.4, 0.55), c.Between(0.3, 0.42));
        }

        var heat = c.Next();
        double meltHue, meltSat, glowHue, glowSat;
        // The hotter bands raise the melt hue from about 0–10 up to 38–48 and lower the glow
        // saturation toward 0.05–0.2, shifting from red toward pale yellow.
        if (heat < 0.3)
        {
            meltHue = c.Between(0, 10);
            meltSat = c.Between(0.9, 1.0);
            glowHue = c.Between(14, 24);
            glowSat = c.Between(0.7, 0.85);
        }
        else if (heat < 0.65)
        {
            meltHue = c.Between(14, 26);
            meltSat = c.Between(0.85, 0.97);
            glowHue = c.Between(38, 46);
            glowSat = c.Between(0.55, 0.8);
        }
        else if (heat < 0.88)
        {
            meltHue = c.Between(26, 38);
            meltSat = c.Between(0.8, 0.95);
            glowHue = c.Between(46, 56);
            glowSat = c.Between(0.2, 0.45);
        }
        else
        {
            meltHue = c.Between(38, 48);
            meltSat = c.Between(0.55, 0.8);
            glowHue = c.Between(50, 62);
            glowSat = c.Between(0.05, 0.2);
        }

        // Melt and glow are always at full value 1.0, while crust and rim stay dark.
        return new[]
        {
            crust,
            rim,
            GeneratedColour.Hsv(meltHue, meltSat, 1.0),
            GeneratedColour.Hsv(glowHue, glowSat, 1.0),
        };
    }

    private static BodyGeneratedArt CrateredArt(Context c, double craterMin, double craterMax)
    {
        // All three palette entries are Shift results on the disc colour. The second's last offset
        // is always negative and the third's always positive, which gives a darker and a lighter
        // companion to the base.
        return Art(c, "cratered", new[]
            {
                GeneratedColour.Shift(c.Disc, c.Between(-6, 10), c.Between(-0.04, 0.06), c.Between(-0.04, 0.08)),
                GeneratedColour.Shift(c.Disc, c.Between(-10, 6), c.Between(-0.03, 0.05), c.Between(-0.2, -0.1)),
                GeneratedColour.Shift(c.Disc, 0, -0.06, c.Between(0.12, 0.28)),
            },
            0, 0, c.Between(craterMin, craterMax), DeterministicMath.Pow(c.Next(), 1.3) * 0.75, 0, 0, 0, 0.5);
    }

    /// <summary>
    /// The three colours share one hue band: the dark one sits 4–10 below it and the light one sits
    /// 8–16 above it.
    /// </summary>
    private static BodyGeneratedArt ScorchedArt(Context c)
    {
        var h = c.Between(16, 36);
        return Art(c, "cratered", new[]
            {
                GeneratedColour.Hsv(h, c.Between(0.24, 0.36), c.Between(0.3, 0.42)),
                GeneratedColour.Hsv(h - c.Between(4, 10), c.Between(0.3, 0.45), c.Between(0.13, 0.2)),
                GeneratedColour.Hsv(h + c.Between(8, 16), c.Between(0.14, 0.24), c.Between(0.68, 0.8)),
            },
            0, 0, c.Between(0.35, 0.9), DeterministicMath.Pow(c.Next(), 0.8) * 0.65, 0, 0, 0, 0.5);
    }

    /// <summary>
    /// The style roll and every draw inside the chosen branch come from c in turn, so both branches
    /// consume a different number of draws.
    /// </summary>
    private static BodyGeneratedArt HotRockArt(Context c) =>
        HotRockArtStyle(c.Next()) == "badlands"
            ? BadlandsArt(c, PickDryFamily(c, HotRockFamilies), 0.4, 0.85, false, false)
            : ScorchedArt(c);

    /// <summary>
    /// About 12% of draws give cratered art. Otherwise the badlands are cold below an equilibrium
    /// of 200 and dusty whenever an atmosphere exists.
    /// </summary>
    private static BodyGeneratedArt SuperEarthArt(Context c, AtmosphereDef? air) =>
        c.Next() < 0.12
            ? CrateredArt(c, 0.1, 0.6)
            : BadlandsArt(c, PickDryFamily(c, SuperEarthFamilies), 0.05, 0.5, c.EquilibriumK < 200, air.HasValue);

    /// <summary>The ground colour the art shows once the sky's share is taken back out of its
    /// baked mean; styles without a painted ground keep the fallback.</summary>
    private static uint PaintedGround(BodyGeneratedArt art, AtmosphereDef? air, uint? sky, uint fallback = 0)
    {
        // Any other style returns the fallback, which is 0 when the caller gives none.
        if (art.Style is not ("desert" or "badlands" or "lava" or "cratered")) return fallback;

        var far = BakedMean(art);
        // Without both an atmosphere and a sky colour, the baked mean is returned with alpha
        // forced to 0xFF.
        if (air is not { } atmosphere || sky is not { } skyColour) return far | 0xFF000000u;

        // The sky's share grows with log10 of surface density, clamped to 0.1–NearSkyMaximum. A
        // density of 1 gives 0.3, and 0.01 gives 0.06, which is raised to 0.1.
        var weight = Math.Clamp(0.3 + 0.12 * DeterministicMath.Log10(atmosphere.SurfaceDensity), 0.1, NearSkyMaximum);

        uint Channel(int shift)
        {
            var ground = far >> shift & 0xFFu;
            var air = skyColour >> shift & 0xFFu;
            // Undoes a linear blend, ground = (mean − w × sky) / (1 − w). With a mean of 150, a
            // sky of 200 and w of 0.3, this gives (150 − 60) / 0.7 ≈ 129. Results below 0 or above
            // 255 are clamped.
            return (uint)Math.Clamp(Math.Round((ground - weight * air) / (1 - weight)), 0, 255) << shift;
        }

        // Red, green and blue are unmixed separately at bit offsets 16, 8 and 0, and alpha is
        // forced opaque.
        return 0xFF000000u | Channel(16) | Channel(8) | Channel(0);
    }

    private static uint PaintedMean(BodyGeneratedArt art) => BakedMean(art) | 0xFF000000u;

    /// <summary>
    /// MeanBakes is keyed by the art object. The factory bakes the look and returns
    /// PlanetArtBaker.MeanOpaqueArgb of that bake, wrapped in a StrongBox because the value is
    /// stored as an object.
    /// </summary>
    private static uint BakedMean(BodyGeneratedArt art) =>
        MeanBakes.GetValue(art, look =>
            new StrongBox<uint>(PlanetArtBaker.MeanOpaqueArgb(PlanetArtBaker.Bake(look, null, 16, null, false, null)))).Value;

    /// <summary>
    /// A paler take on the painted mean: saturation is cut to 75% and value is raised by 0.18 up to
    /// 1.0, so a value of 0.9 ends at 1.0.
    /// </summary>
    private static uint AlbedoHaze(BodyGeneratedArt art)
    {
        var (hue, saturation, value) = GeneratedColour.ToHsv(PaintedMean(art));
        return GeneratedColour.Hsv(hue, saturation * 0.75, Math.Min(1.0, value + 0.18));
    }

    private static BodyGeneratedArt PlutoArt(Context c)
    {
        // A Next() below 0.25 shifts the ice and plains toward rosy hues. The tholin and frost
        // colours are drawn the same way either way.
        var rosy = c.Next() < 0.25;
        var ice = rosy
            ? GeneratedColour.Hsv(c.Between(15, 28), c.Between(0.06, 0.14), c.Between(0.92, 0.98))
            : GeneratedColour.Hsv(c.Between(38, 52), c.Between(0.05, 0.14), c.Between(0.9, 0.97));
        var plains = rosy
            ? GeneratedColour.Hsv(c.Between(14, 24), c.Between(0.2, 0.3), c.Between(0.76, 0.86))
            : GeneratedColour.Hsv(c.Between(24, 38), c.Between(0.32, 0.5), c.Between(0.55, 0.72));
        var tholin = GeneratedColour.Hsv(c.Between(4, 16), c.Between(0.6, 0.8), c.Between(0.26, 0.42));
        var frost = GeneratedColour.Hsv(c.Between(20, 45), c.Between(0.03, 0.1), 0.97);
        return Art(c, "tholin", new[] { ice, plains, tholin, frost },
            0, 0, c.Between(0.15, 0.7), c.Between(0.3, 0.65), c.Between(0.15, 0.5), 0,
            c.Between(0.1, 0.6), c.Between(0.35, 0.8));
    }

    internal static PlanetLooks.VarietyScope BeginVariety()
    {
        // The scope receives the tracker that was current before this call, and a new tracker then
        // becomes current for later picks.
        var scope = new VarietyScope(_varietyTracker);
        _varietyTracker = new VarietyTracker();
        return scope;
    }

    /// <summary>
    /// The distinct prefixes keep planet, moon and self keys apart for the same id, so parent "x"
    /// yields "p:x" and "m:x".
    /// </summary>
    private static string PlanetKey(string parentId) => "p:" + parentId;
    private static string MoonKey(string parentId) => "m:" + parentId;
    private static string SelfKey(string id) => "self:" + id;

    // --- Weighted pick ---
    private static string PickVariant(ProceduralStarSystemGenerator.StableRandom rng,
        List<(string Name, double Weight)> candidates, List<string> used)
    {
        // Unused candidates first, but if all they can do is repeat, a repeat beats nothing.
        double unplacedW = 0;
        // Only weights of names not yet in used count toward the first total.
        foreach (var c in candidates) if (!used.Contains(c.Name)) unplacedW += c.Weight;
        // Falls back to all candidates when the unused names' weights sum to zero or less, for
        // example when every name is used. A repeat is allowed then.
        bool repeat = unplacedW <= 0;
        if (repeat) foreach (var c in candidates) unplacedW += c.Weight;
        // Picks a point in the total weight and walks the list subtracting weights. With A 1, B 2,
        // C 1, B used and r = 1.5, A leaves 0.5 and C leaves −0.5, so C is returned.
        double r = rng.NextDouble() * unplacedW;
        // Requires a non-empty list, because candidates[0] is read before the walk.
        string fallback = candidates[0].Name;
        foreach (var c in candidates)
        {
            // Used names are skipped only while unused weight remains, matching how the total was
            // built.
            if (!repeat && used.Contains(c.Name)) continue;
            fallback = c.Name;
            r -= c.Weight;
            if (r < 0) return c.Name;
        }
        // Returns the last candidate considered when rounding keeps r from going below zero. The
        // pick is not added to used here.
        return fallback;
    }
}
