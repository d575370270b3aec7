using System;
using System.Collections.Generic;

namespace GarleZa.Core.Maths;

/// <summary>
/// Marquee (rubber-band) selection arithmetic, free of drawing so it is testable.
/// The map keeps the live selection on its own lists; these are the pure parts of how a drag
/// turns into that selection.
/// </summary>
public static class MarqueeSelection
{
    /// <summary>
    /// The mode a drag applies with: the higher of the modes held at the press and at the release.
    /// </summary>
    public static MarqueeMode Combine(MarqueeMode atPress, MarqueeMode atRelease) =>
        (MarqueeMode)Math.Max((int)atPress, (int)atRelease);

    /// <summary>Applies a drag's hits to a selection; does nothing that leaves it unchanged.</summary>
    /// <returns>Whether the selection changed.</returns>
    public static bool Apply(HashSet<string> selection, IReadOnlyList<string> hits, MarqueeMode mode)
    {
        var changed = false;
        // A mode outside these cases leaves the selection untouched and reports no change.
        switch (mode)
        {
            case MarqueeMode.Replace:
                // For distinct hits, equal counts with every hit present means the sets already
                // match, so the selection is left alone and reported unchanged.
                if (selection.Count != hits.Count || !ContainsAll(selection, hits))
                {
                    selection.Clear();
                    for (var i = 0; i < hits.Count; i++)
                        selection.Add(hits[i]);
                    changed = true;
                }
                break;
            case MarqueeMode.Add:
                for (var i = 0; i < hits.Count; i++)
                    changed |= selection.Add(hits[i]);
                break;
            case MarqueeMode.Subtract:
                for (var i = 0; i < hits.Count; i++)
                    changed |= selection.Remove(hits[i]);
                break;
        }

        return changed;
    }

    private static bool ContainsAll(HashSet<string> selection, IReadOnlyList<string> hits)
    {
        for (var i = 0; i < hits.Count; i++)
            if (!selection.Contains(hits[i])) return false;
        return true;
    }
}
