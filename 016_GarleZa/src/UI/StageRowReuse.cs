using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.UI;

/// <summary>
/// Identity reuse for the VAB's stage rows: keeps a row's bubble with the same <see cref="StageSpec"/>
/// instance across refreshes, so a stage that is still shown keeps its bubble.
/// </summary>
public static class StageRowReuse
{
    /// <summary>
    /// Map each <paramref name="next"/> slot (one per new stage, top-down) to the index of the bubble to
    /// reuse in <paramref name="shown"/>, or <c>-1</c> for a fresh bubble. Stages are matched by reference
    /// identity first; unmatched slots then take the earliest unused bubble. Spare bubbles just release.
    /// </summary>
    public static int[] Plan(IReadOnlyList<StageSpec> shown, IReadOnlyList<StageSpec> next)
    {
        var result = new int[next.Count];
        // Matching is by instance, never by value. A spec shown twice keeps its first index, and
        // null rows are skipped.
        var lookup = new Dictionary<StageSpec, int>(ReferenceEqualityComparer.Instance);
        for (int index = 0; index < shown.Count; index++)
        {
            var spec = shown[index];
            if (spec is not null) lookup.TryAdd(spec, index);
        }
        var taken = new bool[shown.Count];
        for (int index = 0; index < next.Count; index++)
        {
            result[index] = -1;
            // Remove lets one bubble serve one slot, so a spec repeated in next matches only its
            // first slot.
            if (lookup.Remove(next[index], out int match))
            {
                result[index] = match;
                taken[match] = true;
            }
        }
        // Taken only grows, so the cursor never moves back. Shown [A, B, C] with next [C, D] gives
        // [2, 0], and B's bubble is released.
        var spare = 0;
        for (int index = 0; index < next.Count; index++)
        {
            if (result[index] >= 0) continue;
            while (spare < shown.Count && taken[spare]) spare++;
            if (spare == shown.Count) break;
            result[index] = spare;
            taken[spare] = true;
        }
        return result;
    }
}
