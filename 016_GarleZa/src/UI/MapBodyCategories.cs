/*
 * Maps a body's kind text to an overlay category key, gives each key a localized label, and checks
 * whether a key is one of the listed ones. CategoryOf produces keys from the same constants that
 * All lists and DisplayName labels, so a new category needs adding in all three places.
 */
namespace GarleZa.UI;

public static class MapBodyCategories
{
    public const string Planets = "planets";
    public const string Moons = "moons";
    public const string DwarfPlanets = "dwarfPlanets";
    public const string Asteroids = "asteroids";
    public const string KuiperBelt = "kuiperBelt";
    public const string Comets = "comets";
    public const string Landmarks = "landmarks";
    public const string Players = "players";
    public const string Resources = "resources";
    public const string HabitableZone = "habitableZone";
    public const string LagrangePoints = "lagrangePoints";
    public const string CommLinks = "commLinks";

    /// <summary>
    /// Players and CommLinks come after LagrangePoints here rather than in declaration order.
    /// IsKnown searches only this array, so a key left out of it is not known.
    /// </summary>
    public static readonly string[] All =
    [
        Planets, Moons, DwarfPlanets, Asteroids, KuiperBelt, Comets,
        Landmarks, Resources, HabitableZone, LagrangePoints, Players, CommLinks,
    ];

    public static string? CategoryOf(string kind)
    {
        // The kind is trimmed and lower-cased first, so " Gas Giant " yields Planets. Detached
        // objects and centaurs share the KuiperBelt key, and any other kind yields null.
        return kind.Trim().ToLowerInvariant() switch
        {
            "planet" or "gas giant" => Planets,
            "moon" => Moons,
            "dwarf planet" => DwarfPlanets,
            "asteroid" => Asteroids,
            "kuiper belt object" => KuiperBelt,
            "detached object" => KuiperBelt,
            "centaur" => KuiperBelt,
            "comet" => Comets,
            _ => null,
        };
    }

    /// <summary>
    /// An unlisted category falls through and is returned unchanged as its own label.
    /// </summary>
    public static string DisplayName(string category) => category switch
    {
        Planets => Loc.T("Planets"),
        Moons => Loc.T("Moons"),
        DwarfPlanets => Loc.T("Dwarf planets"),
        Asteroids => Loc.T("Asteroids"),
        KuiperBelt => Loc.T("Kuiper belt & beyond"),
        Comets => Loc.T("Comets"),
        Landmarks => Loc.T("Points of interest"),
        Resources => Loc.T("Ore regions"),
        HabitableZone => Loc.T("Habitable zone"),
        LagrangePoints => Loc.T("Lagrange points"),
        Players => Loc.T("Players"),
        CommLinks => Loc.T("Comm links"),
        _ => category,
    };

    /// <summary>True when the string is one of the known overlay categories.</summary>
    public static bool IsKnown(string category) => Array.IndexOf(All, category) >= 0;
}
