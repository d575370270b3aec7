using GarleZa;

namespace GarleZa.Core.Galaxy;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A handful of one-tap searches for the things a reader will look for first. Each is a
/// <see cref="SystemQuery"/> value, not a bespoke code path: a preset is only a starting
/// point, and narrowing it afterwards is the same edit a custom search gets.
/// </summary>
/// <remarks>
/// The descriptions say "extremely rare" where they mean "an order of magnitude rarer
/// than what this filter would otherwise turn up", on the generator's weighting, and no further.
/// </remarks>
public static class SystemQueryPresets
{
    /// <summary>One search a host can offer without the reader having to know what to ask for.</summary>
    public readonly record struct Preset(string Id, string Label, string Description, SystemQuery Query);

    /// <summary>
    /// These helpers only shorten the preset table. The moon helper draws on MoonKinds rather than
    /// SystemQuery, the same source as MoonKinds.AirMask, which also fills MoonMask.
    /// </summary>
    private static int Star(StellarPopulationComponent kind) => SystemQuery.StarBit(kind);
    private static int Planet(PlanetArchetype kind) => SystemQuery.PlanetBit(kind);
    private static int Moon(MoonKind kind) => MoonKinds.Bit(kind);

    /// <summary>Every kind with a gas-giant appearance, the ring host's usual company.</summary>
    private static readonly int Giants = SystemQuery.GasWorldsMask;

    /// <summary>The presets, in the order a host should present them. Never empty.</summary>
    public static readonly IReadOnlyList<Preset> All =
    [
        new(
            "pandora",
            Loc.Mark("Pandora-like moon"),
            Loc.Mark("A planet with a lush, living moon."),
            new SystemQuery { MoonMask = Moon(MoonKind.Lush) }),

        new(
            "earth",
            Loc.Mark("Habitable planet"),
            Loc.Mark("A rocky planet in its star's habitable zone."),
            new SystemQuery
            {
                HabitableZone = true,
                PlanetMask = Planet(PlanetArchetype.Temperate) | Planet(PlanetArchetype.OceanWorld),
            }),

        new(
            "twinWorlds",
            Loc.Mark("Habitable twin worlds"),
            Loc.Mark("A living planet in the habitable zone whose own moon is habitable too."),
            new SystemQuery
            {
                HabitableZone = true,

                // The planet must be a living kind too. `HabitableZone` alone can be met by a
                // living moon, so the planet mask is what separates "two living worlds" from
                // "one living moon", which is common and is not what the preset means.
                PlanetMask = Planet(PlanetArchetype.Temperate) | Planet(PlanetArchetype.OceanWorld),
                MoonMask = Moon(MoonKind.Lush) | Moon(MoonKind.Ocean),
            }),

        new(
            "giantAir",
            Loc.Mark("Giant + air moon"),
            Loc.Mark("A giant planet with a moon thick enough to hold air."),
            new SystemQuery { PlanetMask = Giants, MoonMask = MoonKinds.AirMask }),

        new(
            "titan",
            Loc.Mark("Titan-like moon"),
            Loc.Mark("A cold moon under orange haze."),
            new SystemQuery { MoonMask = Moon(MoonKind.Titan) }),

        new(
            "pulsar",
            Loc.Mark("Pulsar + planets"),
            Loc.Mark("Neutron stars that kept or remade planets. Rare."),
            new SystemQuery
            {
                StarMask = Star(StellarPopulationComponent.NeutronStar),
                Planets = PlanetPresence.Has,
            }),

        new(
            "multiple",
            Loc.Mark("Multiple star"),
            Loc.Mark("Two or more stars bound together."),
            new SystemQuery { MinStars = 2 }),

        new(
            "ringed",
            Loc.Mark("Ringed giant"),
            Loc.Mark("A giant planet wearing bright rings."),
            new SystemQuery { PlanetMask = Giants, Ringed = true }),

        new(
            "rareWorld",
            Loc.Mark("Carbon or iron world"),
            Loc.Mark("A planet of black graphite or dense iron. Extremely rare."),
            new SystemQuery { PlanetMask = Planet(PlanetArchetype.CarbonWorld) | Planet(PlanetArchetype.IronWorld) }),

        new(
            "city",
            Loc.Mark("City planet"),
            Loc.Mark("A temperate world covered by one city. Extremely rare."),
            new SystemQuery { Ecumenopolis = true }),

        new(
            "dyson",
            Loc.Mark("Dyson swarm"),
            Loc.Mark("A star wrapped in a swarm of collector panels. Extremely rare."),
            new SystemQuery { DysonSwarm = true }),

        new(
            "blackHole",
            Loc.Mark("Black hole"),
            Loc.Mark("A stellar black hole, dark against the sky."),
            new SystemQuery { StarMask = Star(StellarPopulationComponent.BlackHole) }),
    ];

    /// <summary>The preset with that id, or <c>null</c> if it is not one.</summary>
    public static Preset? TryById(string id)
    {
        foreach (Preset preset in All)
        {
            // The comparison is ordinal and ignores case, so "Pandora" finds "pandora" whatever
            // the current culture. A null id equals no preset. Ids must stay distinct ignoring
            // case, or only the earlier of two can ever be found.
            if (string.Equals(preset.Id, id, System.StringComparison.OrdinalIgnoreCase))
            {
                return preset;
            }
        }
        // Returns a nullable struct, so an unknown id gives no value rather than a default preset.
        return null;
    }

    /// <summary>
    /// The preset a query corresponds to, apart from the radius (which a host adds and subtracts
    /// without changing what kind of search it is). Null when none of them match.
    /// </summary>
    /// <remarks>
    /// Lets a host highlight its entry point when the reader arrives via a share link: the query
    /// a preset would produce is exactly the one this returns an answer for.
    /// </remarks>
    public static Preset? Matching(SystemQuery query)
    {
        foreach (Preset preset in All)
        {
            // This copies the preset's query with the caller's radius, so radius never decides the
            // match and every other field must be equal. For example, a "ringed" query with a
            // different radius still matches "ringed", but adding a star mask to it matches
            // nothing.
            if (preset.Query with { RadiusLightYears = query.RadiusLightYears } == query)
            {
                // The first match in the order of All wins. If two presets ever had equal queries
                // apart from radius, the later one would never be returned.
                return preset;
            }
        }
        return null;
    }
}
