/*
 * Finds the ordinal-smallest part id in a set, and orders two id sets by those smallest ids.
 */
namespace GarleZa.Core.Sim;

internal static class PartIdOrder
{
    public static string? Lowest(IEnumerable<string> ids)
    {
        string? best = null;
        foreach (string id in ids)
            if (best is null || string.CompareOrdinal(id, best) < 0) best = id;
        return best;
    }

    /// <summary>
    /// An empty set yields null, which CompareOrdinal sorts before any id.
    /// </summary>
    public static int CompareLowest(IEnumerable<string> a, IEnumerable<string> b) =>
        string.CompareOrdinal(Lowest(a), Lowest(b));
}
