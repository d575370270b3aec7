using System.Collections.Generic;

namespace GarleZa.Core.Sim;

/// <summary>
/// Decides which keys a hand-off serialises for a part. Some of the part's bound keys may already be taken.
/// </summary>
public static class EvaPlacingKeyHandOff
{
    /// <summary>
    /// The keys to serialise, one per bound key. A key stays as it is unless it is taken and the part is not
    /// exempt. Such a key is replaced by a placeholder, counting down from <paramref name="placeholder"/> by
    /// slot.
    /// </summary>
    public static long[] Slots(IReadOnlyList<long> bound, IReadOnlyCollection<long> taken,
        bool exempt, long placeholder)
    {
        var keys = new long[bound.Count];
        // Placeholders count by slot index, not by how many keys were replaced. Placeholder -1,
        // bound [5, 7, 9] and taken {7} give [5, -2, 9]. When exempt, every key stays, even a
        // taken one.
        for (var slot = 0; slot < bound.Count; slot++)
            keys[slot] = !exempt && Contains(taken, bound[slot]) ? placeholder - slot : bound[slot];
        return keys;
    }

    /// <summary>
    /// Whether any bound key gives way to a placeholder in <see cref="Slots"/>.
    /// </summary>
    public static bool LosesKey(IReadOnlyList<long> bound, IReadOnlyCollection<long> taken, bool exempt)
    {
        // This must keep the same rule as Slots, so that both agree on whether a key is lost.
        if (exempt) return false;
        for (var slot = 0; slot < bound.Count; slot++)
            if (Contains(taken, bound[slot])) return true;
        return false;
    }

    private static bool Contains(IReadOnlyCollection<long> set, long key)
    {
        // A collection such as a HashSet uses its own lookup, and anything else is scanned in
        // full.
        if (set is ICollection<long> collection) return collection.Contains(key);
        foreach (var item in set)
            if (item == key) return true;
        return false;
    }
}
