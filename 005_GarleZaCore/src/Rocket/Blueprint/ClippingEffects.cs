using System.Collections.Generic;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint
{
    /// <summary>
    /// What a blueprint's offending CLIPS — as opposed to plain wall AABB overlaps — actually DAMAGE, measured by
    /// rebuilding the blueprint's separator cut graph with the clip's pairs removed and comparing the two.
    /// </summary>
    public static class ClippingEffects
    {
        /// <summary>
        /// What the clipping DOES. `StuckSeparators`: separators whose sides one graph joins while the other
        /// severs them. `LockedJoints`: instance ids of parts the clipping locks.
        /// </summary>
        public sealed record Result(
            IReadOnlyList<string> StuckSeparators,
            IReadOnlyList<string> LockedJoints)
        {
            /// <summary>
            /// Shared empty result returned whenever the guard finds nothing to check.
            /// </summary>
            public static readonly Result None = new(System.Array.Empty<string>(), System.Array.Empty<string>());
        }

        /// <summary>
        /// Results are memoised per blueprint; Resolve reads through this cache, while Compute
        /// always recomputes.
        /// </summary>
        private static readonly BlueprintMemo<Result> Cache = new(static b => Compute(b), false, false);

        public static Result Resolve(GridBlueprint blueprint)
            => Cache.Get(blueprint);

        public static Result Compute(GridBlueprint blueprint)
        {
            // Cheap guard: a blueprint with neither overlaps nor an engine cluster has no clips — skip the relight.
            if (GridBlueprintOverlaps.Resolve(blueprint).Count == 0 && !HasEngineCluster(blueprint))
                return Result.None;

            return new Result(StuckSeparators(blueprint), LockedJoints(blueprint));
        }

        /// <summary>
        /// Separators a clip has bonded into their seam: those whose separated neighbours end up in one component of
        /// one graph while the other graph puts them apart.
        /// </summary>
        private static List<string> StuckSeparators(GridBlueprint blueprint)
        {
            var result = new List<string>();
            if (!HasSeparator(blueprint))
                return result;

            var graph = BlueprintContactGraph.Of(blueprint);
            var clippedPairs = ClippedPairs(graph);
            var welded = SeparatorCutGraph.Build(
                blueprint,
                (aPart, _, _, bPart, _, _, _) => !clippedPairs.Contains((aPart.InstanceId, bPart.InstanceId)));
            SeparatorCutGraph intended = null;

            var reported = new HashSet<string>();
            foreach (GridPart part in blueprint.Parts)
            {
                // Every part of a co-fire group is marked as seen, so each group is checked once
                // and reports at most its first separator.
                if (reported.Contains(part.InstanceId))
                    continue;
                PartDef def = PartCatalog.Resolve(part);
                if (def == null || !def.ActsAsSeparator)
                    continue;

                var fired = welded.CoFireGroup(part.InstanceId);
                reported.UnionWith(fired);

                // An id can appear twice when two fired parts touch the same outside part; such a
                // pair always shares a component and never matches.
                var outside = SeparatedNeighbours(graph, fired);
                if (outside.Count < 2)
                    continue; // a group that could not part would not part either way.

                // The unfiltered graph is built lazily, at most once, and only when some group has
                // two or more outside neighbours.
                intended ??= SeparatorCutGraph.Build(blueprint, null);
                // The welded graph's split is computed once per group, and each group's own parts
                // are dropped from both graphs before comparing.
                if (ClipJoinsSides(outside, intended.Without(fired), welded.Without(fired)))
                    result.Add(part.InstanceId);
            }
            return result;
        }

        private static bool HasSeparator(GridBlueprint blueprint)
        {
            foreach (GridPart part in blueprint.Parts)
            {
                PartDef def = PartCatalog.Resolve(part);
                if (def != null && def.ActsAsSeparator)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Instance ids of parts that <see cref="JointTopology.IsLockedByClipping"/> reports as locked by clipping.
        /// </summary>
        private static List<string> LockedJoints(GridBlueprint blueprint)
        {
            var result = new List<string>();
            // Locked parts are gathered even when the blueprint has no separator.
            foreach (GridPart part in blueprint.Parts)
                if (JointTopology.IsLockedByClipping(blueprint, part.InstanceId))
                    result.Add(part.InstanceId);
            return result;
        }

        /// <summary>Direction-aware clip pairs, read through the shared graph.</summary>
        private static HashSet<(string A, string B)> ClippedPairs(BlueprintContactGraph graph)
        {
            var pairs = new HashSet<(string, string)>();
            foreach (BlueprintContactGraph.Contact c in graph.Contacts)
            {
                if (!c.Clipped) continue;
                var info = graph.Parts[c.A];
                var other = graph.Parts[c.B];
                // A contact with an unresolved def on either side is never treated as a clip, so
                // it stays in the welded graph.
                if (info.Def == null || other.Def == null) continue;
                if (!GridBlueprintOverlaps.ReportsAsClip(info.Def, other.Def)) continue;
                // Both orders are stored so the cut-graph predicate finds a pair whatever way
                // round the contact lists its parts.
                pairs.Add((info.Part.InstanceId, other.Part.InstanceId));
                pairs.Add((other.Part.InstanceId, info.Part.InstanceId));
            }
            return pairs;
        }

        /// <summary>
        /// An engine CLUSTER: a clipped contact between two parts with defs that
        /// <see cref="GridBlueprintOverlaps.EnginesCluster"/> treats as clustered engines.
        /// </summary>
        private static bool HasEngineCluster(GridBlueprint blueprint)
        {
            var graph = BlueprintContactGraph.Of(blueprint);
            for (int i = 0; i < graph.Contacts.Count; i++)
            {
                var contact = graph.Contacts[i];
                if (!contact.Clipped) continue;
                var a = graph.Parts[contact.A].Def;
                var b = graph.Parts[contact.B].Def;
                if (a != null && b != null && GridBlueprintOverlaps.EnginesCluster(a, b)) return true;
            }
            return false;
        }

        /// <summary>The fired group's neighbours across its non-overlap contacts only: overlapping contacts
        /// never count as a neighbour here.</summary>
        private static List<string> SeparatedNeighbours(BlueprintContactGraph graph, HashSet<string> fired)
        {
            var neighbours = new List<string>();
            foreach (string held in fired)
            {
                // Fired ids with no vertex in the contact graph add no neighbours.
                if (!graph.IndexById.TryGetValue(held, out int vertex))
                    continue;
                foreach (int ci in graph.ContactIndicesForPart(vertex))
                {
                    var contact = graph.Contacts[ci];
                    if (contact.Overlap) continue;
                    int other = contact.A == vertex ? contact.B : contact.A;
                    var id = graph.Parts[other].Part.InstanceId;
                    if (!fired.Contains(id)) neighbours.Add(id);
                }
            }
            return neighbours;
        }

        /// <summary>
        /// Is there a pair of sides that <paramref name="intended"/> puts in different components while
        /// <paramref name="welded"/> puts them in the same one?
        /// </summary>
        private static bool ClipJoinsSides(List<string> sides,
            SeparatorCutGraph.Split welded, SeparatorCutGraph.Split intended)
        {
            // Every unordered pair is tried, so n sides cost n(n-1)/2 checks; 4 sides give 6. The
            // first matching pair ends the search.
            for (int i = 0; i < sides.Count; i++)
            for (int j = i + 1; j < sides.Count; j++)
            {
                if (intended.TryComponent(sides[i], out int iSide)
                    && intended.TryComponent(sides[j], out int jSide)
                    && welded.TryComponent(sides[i], out int wi)
                    && welded.TryComponent(sides[j], out int wj)
                    && iSide != jSide
                    && wi == wj)
                    return true;
            }
            return false;
        }
    }
}
