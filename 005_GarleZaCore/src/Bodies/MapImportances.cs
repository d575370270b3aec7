using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The stable string ids a <see cref="MapImportance"/> takes in the planet-map data files. The mapping lives with
/// the enum it serialises rather than inside any one loader.
/// </summary>
public static class MapImportances
{
    /// <summary>
    /// Index i is the id of (MapImportance)i, so this order must match the enum's underlying
    /// values.
    /// </summary>
    private static readonly string[] Ids = { "major", "notable", "minor" };

    /// <summary>
    /// An importance outside 0..2 throws IndexOutOfRangeException.
    /// </summary>
    public static string Id(MapImportance importance) => Ids[(int)importance];

    /// <summary>Parses an importance string; false for an id that names none of the known tiers.</summary>
    public static bool TryParse(string? id, out MapImportance importance)
    {
        for (var i = 0; i < Ids.Length; i++)
        {
            // Unlike LiquidPreset.TryParse, this match ignores case. A null id matches no entry.
            if (string.Equals(Ids[i], id, StringComparison.OrdinalIgnoreCase))
            {
                importance = (MapImportance)i;
                return true;
            }
        }

        // On failure the tier falls back to Notable.
        importance = MapImportance.Notable;
        return false;
    }
}
