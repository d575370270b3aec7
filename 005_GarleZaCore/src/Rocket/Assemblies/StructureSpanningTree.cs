using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Assemblies
{
    /// <summary>
    /// Spanning-tree derivation for a multi-chunk rocket. Joint bonds (revolute / prismatic) are
    /// tried first as the tree edges and the remaining bonds as a fallback. A bond whose two parts
    /// land in the same chunk, or whose parts are not found in any chunk, is skipped. Every other
    /// bond becomes an <see cref="AssemblyLink"/> edge running outward from the root chunk, unless
    /// it would close a cycle.
    /// </summary>
    public static class StructureSpanningTree
    {
        /// <summary>
        /// Derived assembly for a structure blueprint. Links are ordered outward from the root
        /// chunk; every bond that was not used as a link is reported in
        /// <see cref="SkippedBondIds"/> by its id.
        /// </summary>
        public sealed record Result(
            IReadOnlyList<AssemblyLink> Links,
            IReadOnlyList<string> SkippedBondIds);

        /// <summary>
        /// A single shared instance is returned for every call with no bonds.
        /// </summary>
        private static readonly Result EmptyResult = new(
            System.Array.Empty<AssemblyLink>(),
            System.Array.Empty<string>());

        public static Result Derive(
            IReadOnlyList<GridBlueprint> chunks,
            IReadOnlyList<StructureBond> bonds,
            int rootChunk = 0)
        {
            // This path returns before rootChunk is read, so no bonds means no links and no
            // skipped ids.
            if (bonds.Count == 0)
            {
                return EmptyResult;
            }

            // Map instance id → chunk index, so we can find each bond's both endpoints' chunks.
            Dictionary<string, int> partChunk = new();
            for (int c = 0; c < chunks.Count; c++)
            {
                foreach (GridPart part in chunks[c].Parts)
                {
                    // If an instance id appears in more than one chunk, the first chunk that lists
                    // it wins.
                    partChunk.TryAdd(part.InstanceId, c);
                }
            }

            // Joints first, then the other bonds. Each link is oriented later by the chunk
            // that was already reached.
            List<int> order = new(bonds.Count);
            // Both loops keep the input order. Because each pass scans candidates in this order,
            // joints claim a chunk before any other bond that could reach it.
            for (int i = 0; i < bonds.Count; i++) if (IsJointBond(bonds[i].Kind)) order.Add(i);
            for (int i = 0; i < bonds.Count; i++) if (!IsJointBond(bonds[i].Kind)) order.Add(i);

            List<AssemblyLink> links = new();
            List<string> skipped = new();
            AssemblyLink?[] candidates = new AssemblyLink?[order.Count];
            string[] bondIds = new string[order.Count];

            for (int k = 0; k < order.Count; k++)
            {
                StructureBond b = bonds[order[k]];
                bondIds[k] = b.Id;
                // A bond is skipped here if either part is unmapped or both parts lie in one
                // chunk.
                if (!partChunk.TryGetValue(b.ParentPartId, out int p)
                    || !partChunk.TryGetValue(b.ChildPartId, out int q)
                    || p == q)
                {
                    candidates[k] = null;
                    skipped.Add(b.Id);
                    continue;
                }

                // Joint bonds anchor the child side on the parent part as well; other bonds anchor
                // it on the child part.
                candidates[k] = new AssemblyLink
                {
                    Kind = b.Kind switch
                    {
                        BondKind.Revolute  => LinkKind.Revolute,
                        BondKind.Prismatic => LinkKind.Prismatic,
                        BondKind.Dock      => LinkKind.Dock,
                        _                  => LinkKind.Fixed,
                    },
                    ParentSegment = p,
                    ChildSegment = q,
                    AnchorPartId = b.ParentPartId,
                    ChildAnchorPartId = IsJointBond(b.Kind) ? b.ParentPartId : b.ChildPartId,
                    PivotParent = b.PivotParent,
                    PivotChild = b.PivotChild,
                    RestAngle = b.RestAngle,
                    Axis = b.Axis,
                };
            }

            bool[] reached = new bool[chunks.Count];
            // rootChunk must be a valid chunk index, or indexing throws.
            if (chunks.Count > 0) reached[rootChunk] = true;
            bool progressed = true;
            // Passes repeat until one attaches nothing, since an edge between two unreached chunks
            // may become usable once a neighbour is reached.
            while (progressed)
            {
                progressed = false;
                for (int k = 0; k < candidates.Length; k++)
                {
                    AssemblyLink? edge = candidates[k];
                    if (edge == null) continue;

                    bool pReached = reached[edge.ParentSegment];
                    bool qReached = reached[edge.ChildSegment];
                    // Both ends are already reached, so this edge would close a cycle.
                    if (pReached && qReached)
                    {
                        skipped.Add(bondIds[k]);
                        candidates[k] = null;
                        continue;
                    }
                    if (!pReached && !qReached) continue;

                    // The reached end becomes the parent, so links always run outward from the
                    // root.
                    AssemblyLink oriented = pReached ? edge : Reversed(edge);
                    reached[oriented.ChildSegment] = true;
                    links.Add(oriented);
                    candidates[k] = null;
                    progressed = true;
                }
            }

            // Whatever remains joins only chunks that cannot be reached from the root.
            for (int k = 0; k < candidates.Length; k++)
            {
                if (candidates[k] != null) skipped.Add(bondIds[k]);
            }

            return new Result(links, skipped);
        }

        /// <summary>
        /// Reversing twice restores the ends, the rest angle and the flag. For example, RestAngle
        /// 0.5 becomes -0.5 and the axis is turned by -0.5 rad.
        /// </summary>
        public static AssemblyLink Reversed(AssemblyLink edge) => new()
        {
            Kind = edge.Kind,
            ParentSegment = edge.ChildSegment,
            ChildSegment = edge.ParentSegment,
            AnchorPartId = edge.ChildAnchorPartId,
            ChildAnchorPartId = edge.AnchorPartId,
            PivotParent = edge.PivotChild,
            PivotChild = edge.PivotParent,
            RestAngle = -edge.RestAngle,
            Axis = Rotate(edge.Axis, -edge.RestAngle),
            JointAngleInverted = !edge.JointAngleInverted,
        };

        public static bool IsJointBond(BondKind kind) => kind is BondKind.Revolute or BondKind.Prismatic;

        private static GarleZa.Core.Maths.Vec2D Rotate(GarleZa.Core.Maths.Vec2D v, double angle)
        {
            // An exact zero returns v untouched instead of passing through cos and sin rounding.
            if (angle == 0.0) return v;
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
            return new GarleZa.Core.Maths.Vec2D(v.X * c - v.Y * s, v.X * s + v.Y * c);
        }
    }
}
