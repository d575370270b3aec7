/*
 * Compares two blueprints by their resolved tank tapers, fairing tapers and engine sleeves,
 * counting only instance ids that exist in the painted blueprint and are not in the skip set.
 * SamePainted resolves both blueprints and chains the three comparisons, stopping at the first
 * difference. Paints is the shared filter. Taper maps are checked in both directions, and sleeve
 * lists are walked in order with unpainted entries stepped over.
 */
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.UI
{
    /// <summary>
    /// Whether two blueprints paint the same tapers and sleeves, counting only the
    /// parts that are painted and not skipped.
    /// </summary>
    internal static class PartsLayerTopology
    {
        public static bool SamePainted(GridBlueprint a, GridBlueprint b, GridBlueprint painted, HashSet<string> skip)
        {
            // The same instance is equal without running any resolver.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            // Each call resolves both blueprints, and the && chain skips the later resolves once a
            // comparison fails.
            return SameTapers(TankTaperResolver.Resolve(a), TankTaperResolver.Resolve(b), painted, skip)
                && SameTapers(FairingVisualTaperResolver.Resolve(a), FairingVisualTaperResolver.Resolve(b), painted, skip)
                && SameSleeves(EngineSleeveResolver.Resolve(a), EngineSleeveResolver.Resolve(b), painted, skip);
        }

        public static bool SameMembers(HashSet<string> a, HashSet<string> b, GridBlueprint painted, HashSet<string> skip)
        {
            // Both directions are needed, since a painted id present only in b would pass this
            // first loop.
            foreach (string id in a)
            {
                if (Paints(id, painted, skip) && !b.Contains(id))
                {
                    return false;
                }
            }

            foreach (string id in b)
            {
                if (Paints(id, painted, skip) && !a.Contains(id))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Paints(string id, GridBlueprint painted, HashSet<string> skip)
        {
            // A null skip set skips nothing, and an id counts only if the painted blueprint has a
            // part with that instance id.
            return (skip == null || !skip.Contains(id)) && painted.ByInstanceId(id) != null;
        }

        private static bool SameTapers(Dictionary<string, TankTaper> a, Dictionary<string, TankTaper> b, GridBlueprint painted, HashSet<string> skip)
        {
            foreach ((string id, TankTaper taper) in a)
            {
                if (Paints(id, painted, skip))
                {
                    // A painted id must be in both maps with a matching taper.
                    if (!b.TryGetValue(id, out TankTaper other) || !SameTaper(taper, other))
                    {
                        return false;
                    }
                }
            }

            // Shared keys were already compared above, so this loop only catches painted ids
            // missing from a.
            foreach (string id in b.Keys)
            {
                if (Paints(id, painted, skip) && !a.ContainsKey(id))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool SameTaper(TankTaper a, TankTaper b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            return a.TopLeftInset == b.TopLeftInset
                && a.TopRightInset == b.TopRightInset
                && a.BottomLeftInset == b.BottomLeftInset
                && a.BottomRightInset == b.BottomRightInset
                && a.TopLeftWorld.Equals(b.TopLeftWorld)
                && a.TopRightWorld.Equals(b.TopRightWorld)
                && a.BottomLeftWorld.Equals(b.BottomLeftWorld)
                && a.BottomRightWorld.Equals(b.BottomRightWorld)
                && a.AreaRatio == b.AreaRatio
                && a.CellInsets == b.CellInsets;
        }

        /// <summary>
        /// Compares the painted sleeves of both lists in order, skipping sleeves whose
        /// separator is not painted.
        /// </summary>
        private static bool SameSleeves(IReadOnlyList<EngineSleeveResolver.Sleeve> a, IReadOnlyList<EngineSleeveResolver.Sleeve> b, GridBlueprint painted, HashSet<string> skip)
        {
            // Example: a = [unpainted, s1] and b = [s1]. i moves to 1 and j stays at 0, s1 matches
            // s1, and both cursors then reach the end, giving true.
            int i = 0;
            int j = 0;
            while (true)
            {
                while (i < a.Count && !Paints(a[i].SeparatorInstanceId, painted, skip))
                {
                    i++;
                }

                while (j < b.Count && !Paints(b[j].SeparatorInstanceId, painted, skip))
                {
                    j++;
                }

                if (i == a.Count || j == b.Count)
                {
                    // If only one list has run out, the other still holds a painted sleeve, so the
                    // lists differ.
                    return i == a.Count && j == b.Count;
                }

                if (a[i] != b[j])
                {
                    return false;
                }

                i++;
                j++;
            }
        }
    }
}
