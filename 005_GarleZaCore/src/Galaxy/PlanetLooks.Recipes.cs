/*
 * Holds the fixed tables that give each planet archetype its look, and the colour helpers that
 * tint a cloud deck. Discs, the terrain and air recipes and the family weight arrays are read-only
 * lookups built once when the type initialises. DeckTints is the pool of named tints a deck wash
 * can take. TintColour shifts a colour's hue and scales it by a DeckWash, and WashColour runs
 * TintColour and then mixes the result with that wash's mean colour.
 */
using System;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Makes every generated body look like itself rather than a moon that grew up in a quarry.
///
/// Each archetype has its own disc colour range, terrain and air recipe, moons draw varied
/// surface styles, and the variety trackers make bodies of one system differ rather than collide.
/// </summary>
internal static partial class PlanetLooks
{
    /// <summary>
    /// Seventeen archetypes have a row here, and the Dictionary indexer throws KeyNotFoundException
    /// for an archetype without one.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<PlanetArchetype, ColourRange> Discs = new()
    {
        [PlanetArchetype.LavaWorld] = new ColourRange(4, 22, 0.5, 0.78, 0.22, 0.36),
        [PlanetArchetype.HotRock] = new ColourRange(20, 45, 0.06, 0.20, 0.42, 0.6),
        [PlanetArchetype.Desert] = new ColourRange(8, 38, 0.50, 0.80, 0.50, 0.78),
        [PlanetArchetype.Greenhouse] = new ColourRange(40, 55, 0.38, 0.55, 0.80, 0.93),
        [PlanetArchetype.Temperate] = new ColourRange(198, 222, 0.48, 0.68, 0.52, 0.68),
        [PlanetArchetype.OceanWorld] = new ColourRange(190, 235, 0.70, 0.90, 0.35, 0.50),
        [PlanetArchetype.IceWorld] = new ColourRange(180, 230, 0.02, 0.14, 0.80, 0.96),
        [PlanetArchetype.SuperEarth] = new ColourRange(26, 44, 0.25, 0.45, 0.50, 0.68),
        [PlanetArchetype.MiniNeptune] = new ColourRange(165, 290, 0.12, 0.30, 0.60, 0.78),
        [PlanetArchetype.IceGiant] = new ColourRange(172, 228, 0.30, 0.65, 0.72, 0.92),
        [PlanetArchetype.WarmGiant] = new ColourRange(20, 37, 0.26, 0.46, 0.70, 0.86),
        [PlanetArchetype.ColdGiant] = new ColourRange(39, 52, 0.15, 0.34, 0.82, 0.93),
        [PlanetArchetype.HotJupiter] = new ColourRange(0, 22, 0.20, 0.40, 0.18, 0.36),
        [PlanetArchetype.PuffySaturn] = new ColourRange(22, 36, 0.08, 0.22, 0.78, 0.92),
        [PlanetArchetype.CarbonWorld] = new ColourRange(255, 285, 0.04, 0.12, 0.13, 0.24),
        [PlanetArchetype.IronWorld] = new ColourRange(205, 225, 0.08, 0.17, 0.40, 0.56),
        [PlanetArchetype.ChthonianCore] = new ColourRange(320, 350, 0.30, 0.45, 0.10, 0.20),
    };

    // How each archetype's terrain is drawn.
    private static readonly TerrainRecipe LavaTerrain = new(0.0006, 0.0014, 6, 0.35, 0.6, 1.2, 1.6, 0.1, 0.25, 2.0, 2.3);
    /// <summary>
    /// Arguments follow TerrainRecipe's field order, with each range given as a min and then a max.
    /// For hot rock that is amplitude 0.0012 to 0.0022, frequency base 7, ridge 0.25 to 0.45,
    /// sharpness 1.0 to 1.3, warp 0.15 to 0.30 and lacunarity 1.9 to 2.2.
    /// </summary>
    private static readonly TerrainRecipe HotRockTerrain = new(0.0012, 0.0022, 7, 0.25, 0.45, 1.0, 1.3, 0.15, 0.30, 1.9, 2.2);
    private static readonly TerrainRecipe DesertTerrain = new(0.0008, 0.0016, 5, 0.0, 0.15, 1.0, 1.2, 0.25, 0.45, 1.9, 2.2);
    private static readonly TerrainRecipe GreenhouseTerrain = new(0.0005, 0.0009, 5, 0.1, 0.25, 1.0, 1.15, 0.1, 0.20, 1.9, 2.1);
    private static readonly TerrainRecipe TemperateTerrain = new(0.0006, 0.0012, 6, 0.05, 0.2, 1.0, 1.15, 0.1, 0.20, 1.9, 2.1);
    private static readonly TerrainRecipe OceanTerrain = new(0.0004, 0.0008, 6, 0.0, 0.1, 1.0, 1.0, 0.05, 0.15, 1.9, 2.1);
    private static readonly TerrainRecipe IceTerrain = new(0.0002, 0.0008, 7, 0.35, 0.6, 1.0, 1.0, 0.1, 0.40, 2.0, 2.3);
    private static readonly TerrainRecipe SuperEarthTerrain = new(0.0005, 0.0011, 6, 0.15, 0.35, 1.00, 1.30, 0.15, 0.30, 1.9, 2.2);
    /// <summary>
    /// There are nine air recipes: the eight terrain archetypes plus carbon worlds.
    /// </summary>
    private static readonly AirRecipe LavaAir = new(0.5, 0.005, 0.05, 8000, 14000);
    private static readonly AirRecipe HotRockAir = new(0.1, 0.001, 0.01, 6000, 12000);
    private static readonly AirRecipe DesertAir = new(0.6, 0.01, 0.3, 8000, 14000);
    private static readonly AirRecipe GreenhouseAir = new(1.0, 20, 65, 14000, 17000);
    private static readonly AirRecipe TemperateAir = new(1.0, 0.7, 2, 7000, 10000);
    private static readonly AirRecipe OceanAir = new(1.0, 1.0, 3, 8000, 11000);
    private static readonly AirRecipe IceAir = new(0.2, 0.001, 0.05, 10000, 20000);
    private static readonly AirRecipe SuperEarthAir = new(0.85, 2, 10, 9000, 14000);
    private static readonly AirRecipe CarbonAir = new(0.3, 0.001, 0.02, 7000, 13000);

    /// <summary>
    /// Each family array holds six weights that sum to 1.
    /// </summary>
    private static readonly double[] SuperEarthFamilies = { 0, 0, 0, 0.3, 0, 0.7 };
    private static readonly double[] HotRockFamilies = { 0.4, 0, 0.5, 0, 0, 0.1 };

    private static readonly double[] MoonDesertFamilies = { 0.6, 0, 0, 0, 0, 0.4 };

    /// <summary>
    /// Keys are held weakly, so a stored mean lives only as long as its BodyGeneratedArt, and the
    /// StrongBox lets that uint be changed in place.
    /// </summary>
    private static readonly ConditionalWeakTable<BodyGeneratedArt, StrongBox<uint>> MeanBakes = new();

    /// <summary>
    /// Fifteen named tints, and TintColour reads each one's Saturation and Value as multipliers.
    /// </summary>
    private static readonly DeckTint[] DeckTints =
    {
        new("rose", 346.0, 1.00, 1.00),
        new("lemon", 54.0, 1.00, 1.00),
        new("sage", 92.0, 1.00, 0.92),
        new("amber", 28.0, 1.00, 0.94),
        new("pearl", 40.0, 0.18, 1.04),
        new("teal", 188.0, 1.05, 0.92),
        new("slate", 215.0, 0.35, 0.80),
        new("lilac", 285.0, 0.90, 0.98),
        new("rust", 12.0, 1.00, 0.80),
        new("jade", 150.0, 1.00, 0.90),
        new("azure", 208.0, 1.05, 1.00),
        new("violet", 262.0, 1.00, 0.92),
        new("magenta", 315.0, 1.00, 0.95),
        new("copper", 20.0, 1.00, 0.78),
        new("ash", 30.0, 0.20, 0.70)
    };

    /// <summary>One deck's wash: its hue offset, the tint it takes and the mean colour it is mixed toward.</summary>
    private struct DeckWash { public double delta; public DeckTint tint; public uint mean; }

    /// <summary>
    /// The hue moves by wash.delta, and saturation and value are multiplied by the tint and clamped
    /// to 0..1. For example, a value of 0.98 times 1.04 gives 1.019, which is stored as 1. The top
    /// byte of argb passes through as alpha.
    /// </summary>
    private static uint TintColour(uint argb, ref DeckWash wash)
    {
        var (h, s, v) = GeneratedColour.ToHsv(argb);
        return GeneratedColour.Hsv(
            h + wash.delta,
            Math.Clamp(s * wash.tint.Saturation, 0, 1),
            Math.Clamp(v * wash.tint.Value, 0, 1),
            argb >> 24);
    }

    /// <summary>
    /// The 0.4 mix is applied to the already tinted colour, not the raw input.
    /// </summary>
    private static uint WashColour(uint argb, ref DeckWash wash)
    {
        // Alpha survives the mix.
        return GeneratedColour.Mix(TintColour(argb, ref wash), GeneratedColour.WithAlpha(wash.mean, argb >> 24), 0.4);
    }
}
