/*
 * Describes every generated-art style for display: for each id, a name, a description, names for
 * its palette slots and the sliders it shows. Each slider is a PlanetArtKnob built from a param
 * key, a label and a hint. The small factories below fix the param key of each shared slider, so a
 * table entry supplies only the wording; those keys equal the string values of BodyGeneratedArt's
 * key constants, such as BandsKey being "bands". All is the table itself, and ById indexes it once
 * so that For can look entries up. Static initializers run in textual order, so EarthSlots must
 * come before All and ById after it.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Which tuning sliders a style shows and what their labels say, together with the names of the
/// style's palette slots, read from one table.
/// </summary>
public static class PlanetArtStyles
{
    /// <summary>Bands, how many and bold.</summary>
    private static PlanetArtKnob Bands(string? label = null, string? hint = null)
        => new("bands", label ?? "Bands", hint ?? "How many latitude bands, and how strongly they contrast.");

    /// <summary>
    /// Both label and hint are required, since "storms" means different things per style: storm
    /// ovals on giants, dark spots on ice giants, spots and faculae on stars, jets on a comet.
    /// Unlike Bands, which falls back to "Bands" and a generic hint when given null, this factory
    /// has no defaults.
    /// </summary>
    private static PlanetArtKnob Storms(string label, string hint)
        => new("storms", label, hint);

    /// <summary>
    /// Only the hint varies; the label is always "Craters", and a null hint gets the generic
    /// density sentence. Every style that shows cratering uses this factory, so its label stays the
    /// same across styles.
    /// </summary>
    private static PlanetArtKnob Craters(string? hint = null)
        => new("craters", "Craters", hint ?? "How densely impact craters cover the ground.");

    /// <summary>
    /// One key, many meanings: the same "oceanLevel" value is labelled as sea cover, lava seas,
    /// maria, ice plains, bright terrain, albedo patches or dry seabeds. This matches
    /// BodyGeneratedArt.OceanLevel, which one field holds for all of these. Changing the key string
    /// here would leave every such slider writing a param that BodyGeneratedArt.OceanLevelKey no
    /// longer names.
    /// </summary>
    private static PlanetArtKnob OceanLevel(string label, string hint)
        => new("oceanLevel", label, hint);

    /// <summary>
    /// Labelled per style as ice caps, polar caps, polar hood, polar frost or dark polar regions.
    /// All of them send the one "iceCaps" key.
    /// </summary>
    private static PlanetArtKnob IceCaps(string label, string hint)
        => new("iceCaps", label, hint);

    /// <summary>
    /// Labelled per style as clouds, dust storms or cloud contrast. Every one of them sends the
    /// "clouds" key.
    /// </summary>
    private static PlanetArtKnob Clouds(string label, string hint)
        => new("clouds", label, hint);

    /// <summary>
    /// The painter reads "cracks" differently per style: canyons, lineae, glowing seams, chasms,
    /// fractures or grooves. The label and hint passed in are what tell the user which of these a
    /// style means.
    /// </summary>
    private static PlanetArtKnob Cracks(string label, string hint)
        => new("cracks", label, hint);

    /// <summary>
    /// Every entry in All except the cratered one includes this slider, each with its own label,
    /// from "Chevrons" to "Sprawl".
    /// </summary>
    private static PlanetArtKnob Turbulence(string label, string hint)
        => new("turbulence", label, hint);

    /// <summary>
    /// Runs once, from the ById initializer. By then All must already be set, which its earlier
    /// position in the class ensures. The table holds twenty entries whose ids are the same twenty
    /// as BodyGeneratedArt.Styles, though in a different order, so every known style resolves to
    /// its own entry.
    /// </summary>
    private static Dictionary<string, PlanetArtStyle> BuildIndex()
    {
        // Ordinal comparison is case-sensitive, so For("Lava") finds no entry and falls back to
        // cratered, while For("lava") finds the lava entry. This matches the ordinal check in
        // BodyGeneratedArt.IsKnownStyle.
        Dictionary<string, PlanetArtStyle> index = new(StringComparer.Ordinal);
        // Walks the table in declaration order; the order does not matter for lookup, only that
        // each id is present once.
        foreach (PlanetArtStyle style in All)
        {
            // Dictionary.Add throws ArgumentException on a repeated key. Because this runs inside
            // a static initializer, a duplicate id in All would show up as a
            // TypeInitializationException on the first use of PlanetArtStyles, not at the line
            // that added it.
            index.Add(style.Id, style);
        }
        // The dictionary is not modified after this point; For only reads it.
        return index;
    }

    /// <summary>The style's data by id, or the cratered fallback for an id that is none.</summary>
    public static PlanetArtStyle For(string? id)
        => id is not null && ById.TryGetValue(id, out PlanetArtStyle? style)
        ? style
        : ById["cratered"];

    /// <summary>
    /// Six names for the six palette colors BodyGeneratedArt.MaximumColors allows. Both the
    /// terrestrial and ocean entries are given this same array, so renaming a slot here renames it
    /// for both. Across the table, slot lists run from three names (cratered, hazy, star) to six,
    /// and none is longer than the color maximum.
    /// </summary>
    private static readonly string[] EarthSlots = new[]
    {
        "Deep ocean", "Shallow sea", "Lowland", "Highland", "Mountain", "Ice and cloud",
    };

    /// <summary>
    /// One entry per style, with its palette slots and the sliders it shows.
    /// </summary>
    public static IReadOnlyList<PlanetArtStyle> All { get; } = new PlanetArtStyle[]
    {
        new("giant-bands", "Banded giant", "Jupiter and Saturn: latitude bands with wavy edges, festoons, storm ovals and mottled poles.",
            new[] { "Zone (light)", "Belt (dark)", "Accent", "Storm", "Polar region" },
            new[]
            {
                Bands(),
                Storms("Storms", "Storm ovals along the band edges. Above 0.4 one great red spot leads them."),
                Turbulence("Turbulence", "How much the bands wave, churn and curl into festoons."),
                new("polarVortex", "Polar vortex", "A jet stream bent into a polygon round each pole, like Saturn's hexagon. 0 paints none."),
                new("poleTilt", "Pole tilt", "0 shows the planet from the side, 1 from above a pole: the bands become rings round the center, as a top-down map with face-on rings needs."),
                new("polarCyclones", "Polar cyclones", "Jupiter's poles: a ring of cyclones round a central one in folded, swirling clouds. Best seen with pole tilt at 1. 0 paints none."),
                new("polarJet", "Polar jet sharpness", "How crisp the polar vortex is: 0 a soft ribbon, 1 a sharp polygon with a tinted inside and a central eye, like Saturn's hexagon. Without a polar vortex it paints a small one."),
            }),

        new("ice-giant", "Ice giant", "Uranus and Neptune: a smooth methane hue, faint or strongly curved bands, a polar cap, dark spots with bright companion clouds and high streaks.",
            new[] { "Base", "Band tint", "Dark spot and deep band", "Bright cloud", "Polar cap" },
            new[]
            {
                Bands(null, "How visible the faint latitude bands are."),
                Storms("Dark spots", "Dark storm spots and the bright methane clouds that ride beside them."),
                Turbulence("Band waviness", "How much the band edges wave."),
            }),

        new("brown-dwarf", "Brown dwarf", "A dark banded magenta-brown failed star with deep red heat glowing through thin belts.",
            new[] { "Zone", "Belt", "Accent", "Deep glow" },
            new[]
            {
                Bands(),
                Storms("Storms", "Storm ovals along the band edges."),
                Turbulence("Turbulence", "How much the bands wave and churn."),
            }),

        new("terrestrial", "Continents and oceans", "An Earth-like world: continents and seas, biomes by latitude, mountains, ice caps, clouds and cyclones.",
            EarthSlots,
            new[]
            {
                OceanLevel("Ocean share", "Share of the surface under sea. At 1 every continent is drowned."),
                IceCaps("Ice caps", "How far the polar ice reaches toward the equator."),
                Clouds("Clouds", "Cloud cover. Above 0.2 lively weather winds into cyclones."),
                Turbulence("Turbulence", "How twisted the coastlines, mountain ranges and cloud swirls are."),
            }),

        new("ocean", "Ocean world", "A water world: open sea with scattered island chains under heavier cloud.",
            EarthSlots,
            new[]
            {
                OceanLevel("Sea cover", "0 leaves island chains and higher values drown more of them. Only the top value, 1, leaves no land at all."),
                IceCaps("Ice caps", "How far the polar ice reaches toward the equator."),
                Clouds("Clouds", "Cloud cover. Above 0.2 lively weather winds into cyclones."),
                Turbulence("Turbulence", "How twisted the coastlines and cloud swirls are."),
            }),

        new("desert", "Desert", "Mars and its kin: dust-covered or bare dark bedrock, dune seas, shield volcanoes, canyon systems, cratered highlands, polar caps and dust storms.",
            new[] { "Plains", "Dunes and dust", "Dark rock", "Highland", "Polar cap" },
            new[]
            {
                Cracks("Canyons", "Branching canyon systems like Valles Marineris."),
                Craters("How cratered the old highlands are."),
                IceCaps("Polar caps", "How far the frost caps reach."),
                Clouds("Dust storms", "Streaks of airborne dust."),
                Turbulence("Turbulence", "How swirled the albedo regions and dune seas are."),
            }),

        new("ice", "Cracked ice", "Europa and Enceladus: bright ice crossed by reddish lineae, with blocky chaos terrain.",
            new[] { "Bright ice", "Shaded ice", "Lineae", "Chaos terrain" },
            new[]
            {
                Cracks("Lineae", "How many families of long cracks cross the ice, and how wide they are."),
                Craters("How cratered the ice shell is. Young shells have few."),
                Turbulence("Chaos terrain", "How much of the shell is broken into dark jumbled blocks."),
            }),

        new("lava", "Lava", "A molten world: cooled crust split by glowing seams and rifts, ash plains and seas of open lava, from embers to white heat.",
            new[] { "Crust", "Light crust", "Glow", "Hottest glow" },
            new[]
            {
                Cracks("Glowing cracks", "How wide the glowing seams between crust plates are."),
                OceanLevel("Lava seas", "Share of the surface under open lava, from scattered lakes to a nearly total magma ocean."),
                Turbulence("Plate warping", "How distorted the crust plates are."),
            }),

        new("cratered", "Cratered rock", "The Moon and Mercury: craters of every size, bright ray systems and dark lava maria.",
            new[] { "Highland", "Maria", "Rays and ejecta" },
            new[]
            {
                Craters("How densely craters cover the ground. Heavy cratering adds bright ray systems."),
                OceanLevel("Maria", "Share of the surface flooded by dark lava plains."),
            }),

        new("hazy", "Hazy", "Titan and Venus: a world hidden under soft haze bands, sideways chevrons and a dark polar hood.",
            new[] { "Haze", "Band tint", "Polar hood" },
            new[]
            {
                Bands("Haze bands", "How many soft bands, and how strongly they show."),
                Turbulence("Chevrons", "How strongly the flow bows into Venus-like chevrons."),
                IceCaps("Polar hood", "How far the dark hood over the north pole reaches."),
            }),

        new("star", "Star surface", "Granulation or giant convection cells, plasma swirls, faculae, starspots and limb darkening.",
            new[] { "Photosphere", "Cool gas", "Hot gas" },
            new[]
            {
                new PlanetArtKnob("cellSize", "Convection cell size", "0 is the Sun's fine granulation, 1 a red supergiant's few huge cells."),
                Storms("Spots and faculae", "Starspot groups and the bright network round them."),
                Turbulence("Convection shown", "0 is a smooth, featureless disc, like a white dwarf's."),
            }),

        new("sulfur", "Sulfur volcanic", "Io: yellow and orange sulfur plains, white frost, black calderas and red rings of plume fallout.",
            new[] { "Sulfur plains", "Frost", "Red deposits", "Dark lava" },
            new[]
            {
                new PlanetArtKnob("volcanoes", "Volcanoes", "How many dark calderas and lava flows, and how many wear red plume rings."),
                IceCaps("Dark polar regions", "How far the darker, redder polar terrain reaches."),
                Turbulence("Mottling", "How blotchy and swirled the sulfur plains are."),
            }),

        new("tholin", "Tholin ice", "Pluto and Triton: bright nitrogen ice plains in convection cells, dark red tholin lands, craters and chasms.",
            new[] { "Ice plains", "Uplands", "Tholin", "Frost" },
            new[]
            {
                OceanLevel("Ice plains", "Share of the surface under smooth, bright nitrogen ice."),
                Craters("How cratered the uplands are."),
                Cracks("Chasms", "Long fault valleys through the uplands."),
                IceCaps("Polar frost", "How far bright frost reaches from the poles."),
                Turbulence("Tholin patches", "How broken up the dark red tholin regions are."),
            }),

        new("eyeball", "Eyeball world", "A tidally locked planet: open sea under the star, ringed by ice that covers the rest of the world.",
            new[] { "Deep ocean", "Shallow sea", "Sea ice", "Glacier", "Cloud", "Land" },
            new[]
            {
                OceanLevel("Open ocean size", "How far the open sea reaches from the point under the star."),
                Clouds("Clouds", "The storm deck that boils up over the warmest water."),
                Turbulence("Ice edge", "How ragged the ice edge is, and how much sea ice drifts off it."),
            }),

        new("city", "City world", "A world-spanning city: grids of districts, glowing arteries, parks and the last seas.",
            new[] { "Sea", "Dark districts", "Bright districts", "Arteries", "Ice and cloud" },
            new[]
            {
                OceanLevel("Seas", "Share of the surface still under water."),
                IceCaps("Polar ice", "How far the polar ice reaches."),
                Clouds("Clouds", "Cloud cover over the city."),
                Turbulence("Sprawl", "0 lays districts out on a tidy grid, 1 lets them sprawl."),
            }),

        new("comet", "Comet nucleus", "A dark, dusty nucleus: soot crust, bright fresh-ice patches, pits, layered cliffs and faint active jets.",
            new[] { "Dark crust", "Dust mantle", "Fresh ice", "Jet glow" },
            new[]
            {
                Craters("How densely pits and sinkholes pit the nucleus."),
                Cracks("Fractures", "Cliffs, fractures and terraced layers cutting the crust."),
                Storms("Jets", "Active vents with bright dust fans."),
                OceanLevel("Ice exposure", "Share of the surface where bright ice shows through the crust."),
                Turbulence("Mottling", "How blotchy and uneven the crust color is."),
            }),

        new("asteroid", "Asteroid", "A rubble-pile rock: dark regolith, bright fresh patches, boulders, grooves and crowded small craters.",
            new[] { "Regolith", "Dark patches", "Fresh rock", "Metal and ejecta" },
            new[]
            {
                Craters("How crowded the small craters are."),
                Cracks("Grooves", "Long grooves and fractures across the surface."),
                OceanLevel("Albedo patches", "How much of the surface is a different color of rock."),
                Turbulence("Roughness", "How uneven and blotchy the surface is."),
            }),

        new("grooved", "Grooved moon", "Ganymede, Callisto, Iapetus, Dione, Miranda and Tethys: dark cratered terrain beside bright grooved, wispy or patchwork plains, ringed basins and bright ray craters. Each world is one of these.",
            new[] { "Dark terrain", "Bright terrain", "Fresh ice", "Frost", "Dust tint" },
            new[]
            {
                Craters("How densely craters cover the dark terrain."),
                Cracks("Grooves", "Parallel grooves cutting the bright terrain."),
                OceanLevel("Bright terrain", "Share of the surface that is bright grooved plains."),
                IceCaps("Polar frost", "How far bright frost reaches from the poles."),
                Turbulence("Terrain warp", "How twisted the terrain boundaries are."),
            }),

        new("cloudy", "Cloud world", "Venus and sub-Neptunes: a flowing cloud deck of shear bands, chevrons, swirls, vortices, filaments and a polar hood. A calm deck (little swirl, low contrast, no vortices) paints as Titan smog with no bands, its ground showing through: dark dune seas, impact basins or mountain ranges (the seed decides), a bright highland, channels and lakes.",
            new[] { "Cloud top", "Cloud shade", "Deep cloud", "Dark streaks", "Polar hood", "Bright cloud" },
            new[]
            {
                Bands("Shear bands", "How strongly the deck is sheared into latitude bands, and how many show."),
                Storms("Vortices", "Dark ovals, spiral cyclones and bright storm clouds."),
                Turbulence("Swirl", "How much the flow curls, warps and breaks into filaments."),
                Clouds("Cloud contrast", "How strongly the dark streaks and the bright and dark cloud masses show. Under Titan smog: how clearly the ground shows through."),
                IceCaps("Polar hood", "How far the hood over the poles reaches."),
            }),

        new("badlands", "Badlands", "A dry rocky world of layered strata, mesas, canyons, dried seabeds and mineral color bands.",
            new[] { "Plains", "Light strata", "Dark strata", "Highland", "Salt and frost", "Dark basalt" },
            new[]
            {
                Bands("Strata", "How many mineral layers show and how strongly they contrast."),
                Cracks("Canyons", "Branching canyon systems."),
                Craters("How cratered the old highlands are."),
                OceanLevel("Dry seabeds", "Share of the surface that is flat salt-crusted dried seabed."),
                IceCaps("Polar caps", "How far the frost caps reach."),
                Clouds("Dust", "Streaks of airborne dust."),
                Turbulence("Turbulence", "How swirled and broken the terrain is."),
            }),
    };

    /// <summary>
    /// Must stay below All. A static field initializer placed above it would run BuildIndex while
    /// All is still null, so the foreach would throw. For also depends on this map holding
    /// "cratered", or its fallback would throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, PlanetArtStyle> ById = BuildIndex();
}

/// <summary>Marks a user-facing text; returns it unchanged.</summary>
internal static class LocMark
{
    /// <summary>
    /// An identity function: it returns the very string it is given, so wrapping a literal in it
    /// changes nothing at run time.
    /// </summary>
    public static string Of(string text) => text;
}
