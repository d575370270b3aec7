using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Assemblies;

/// <summary>
/// The structure-side counterpart of the grid surgery (<c>BlueprintSurgery</c>). A structure is
/// sections + bonds plus the spanning tree derived from them, so attach / detach / delete are
/// list management plus a tree re-derive. Every method here is pure; the caller applies the result.
///
/// <para>The division of labour:</para>
/// <list type="bullet">
/// <item>A section's internal geometry is the grid problem. <see cref="SplitChunks"/> and
/// <see cref="ReplaceChunks"/> splice edited grids back in. They translate the affected chunks'
/// <see cref="SegmentTransform"/>s by the bbox-centre shift the edit caused, and they rebase the
/// bonds' local pivots so nothing moves.</item>
/// <item>Section boundaries and the tree are structure-side. <see cref="AttachBond"/> is a list
/// edit and a re-derive. <see cref="RemoveBond"/> is the same for a removal.
/// <see cref="DetachBond"/> also partitions the result into its connected <see cref="Piece"/>s.</item>
/// </list></summary>
public static class StructureSurgery
{
    /// <summary>
    /// <paramref name="bond"/> replacing any existing bond with the same <see cref="StructureBond.Id"/>.
    /// This is the list edit that the structural surgeries below rely on before they derive.
    /// </summary>
    private static List<StructureBond> WithBond(IReadOnlyList<StructureBond> bonds, StructureBond bond)
    {
        var id = bond.Id;
        var updated = new List<StructureBond>(bonds.Count + 1);
        for (int i = 0; i < bonds.Count; i++)
            if (bonds[i].Id != id) updated.Add(bonds[i]);
        updated.Add(bond);
        return updated;
    }

    /// <summary>
    /// <paramref name="structure"/> with <paramref name="bond"/> added. When a bond with the same
    /// <see cref="StructureBond.Id"/> exists, the new one replaces it, so attach is idempotent.
    /// The spanning tree is re-derived; the segments are untouched.
    /// </summary>
    public static Assembly AttachBond(Assembly structure, StructureBond bond)
    {
        var bonds = WithBond(structure.Bonds, bond);
        var tree = StructureSpanningTree.Derive(structure.Segments, bonds);
        // The sections are unchanged, so the chunk ids carry over as they are.
        return new Assembly { Segments = structure.Segments, Links = tree.Links, Bonds = bonds, ChunkIds = structure.ChunkIds };
    }

    /// <summary>
    /// <paramref name="host"/> and <paramref name="guest"/> united into one structure, with
    /// <paramref name="bond"/> joining them. Both keep their internal bonds, and the guest's
    /// sections come after the host's.
    /// </summary>
    public static Assembly Attach(Assembly host, Assembly guest, StructureBond bond)
    {
        var segments = new List<GridBlueprint>(host.Segments.Count + guest.Segments.Count);
        segments.AddRange(host.Segments);
        // Guest sections follow the host's, so each guest index is offset by the host count.
        segments.AddRange(guest.Segments);
        var bonds = new List<StructureBond>(host.Bonds.Count + guest.Bonds.Count + 1);
        bonds.AddRange(host.Bonds);
        bonds.AddRange(guest.Bonds);
        // A replace on the merged list deliberately: a stale copy of the same bond id in either
        // side must not survive next to the new bond.
        bonds = WithBond(bonds, bond);
        var tree = StructureSpanningTree.Derive(segments, bonds);
        return new Assembly { Segments = segments, Links = tree.Links, Bonds = bonds };
    }

    /// <summary>
    /// The "bond where it is now" constructor. The caller supplies the bond's kind, its two parts
    /// and an anchor point in the child chunk's frame. This measures the parent pivot from the two
    /// chunks' as-built transforms, so the pair is consistent by construction.
    /// <c>RestAngle</c> is the pair's as-built relative heading. Joint bonds are refused.
    /// </summary>
    public static StructureBond MeasuredBond(
        BondKind kind,
        string parentPartId,
        string childPartId,
        SegmentTransform parentChunkToBody,
        SegmentTransform childChunkToBody,
        Vec2D pivotChild)
    {
        // Joint bonds are rejected before anything is measured.
        if (StructureSpanningTree.IsJointBond(kind))
            throw new ArgumentException("MeasuredBond cannot build joint bonds", nameof(kind));
        var bodyToChild = parentChunkToBody.Inverse();
        var parentToChild = bodyToChild.Compose(childChunkToBody);
        return new StructureBond
        {
            Kind = kind,
            ParentPartId = parentPartId,
            ChildPartId = childPartId,
            PivotParent = parentToChild.Apply(pivotChild),
            PivotChild = pivotChild,
            // The as-built relative heading of the two chunks.
            RestAngle = parentToChild.Angle,
        };
    }

    /// <summary>
    /// <paramref name="structure"/> with the first bond whose id is <paramref name="bondId"/>
    /// removed and the tree re-derived. The structure is returned unchanged when no such bond
    /// exists. Sections are never dropped here; see <see cref="DetachBond"/> for the partitioned
    /// result.
    /// </summary>
    public static Assembly RemoveBond(Assembly structure, string bondId)
    {
        var bonds = new List<StructureBond>(structure.Bonds.Count);
        bool removed = false;
        for (int i = 0; i < structure.Bonds.Count; i++)
        {
            var bond = structure.Bonds[i];
            // Only the first bond with this id is removed, and later duplicates stay.
            if (!removed && bond.Id == bondId) { removed = true; continue; }
            bonds.Add(bond);
        }
        // The same instance is returned when nothing matched.
        if (!removed) return structure;

        var tree = StructureSpanningTree.Derive(structure.Segments, bonds);
        return new Assembly { Segments = structure.Segments, Links = tree.Links, Bonds = bonds, ChunkIds = structure.ChunkIds };
    }

    /// <summary>
    /// <paramref name="structure"/> with the bond <paramref name="bondId"/> removed, split into its
    /// connected <see cref="Piece"/>s. Each piece carries the pose of its root chunk in the old
    /// body, measured at <paramref name="jointAngles"/>. When the removal disconnects nothing, the
    /// result is a single piece holding the whole structure.
    /// </summary>
    public static IReadOnlyList<Piece> DetachBond(Assembly structure, string bondId, IReadOnlyDictionary<string, double> jointAngles)
    {
        var trimmed = RemoveBond(structure, bondId);
        // The pose is taken from the untrimmed structure, so poses describe the body before the
        // cut. RemoveBond keeps section order, so the indices still match.
        var old = AssemblyPose.Compute(structure, jointAngles);
        return PartitionConnected(trimmed, old.SegmentTransforms);
    }

    /// <summary>
    /// <paramref name="structure"/>'s connected components, sections joined by bonds, as
    /// standalone structures. One component is the identity partition: the whole structure,
    /// unchanged, posed at chunk zero's pose.
    /// <para>Every other component keeps its sections in their original order. Its tree is
    /// re-derived from the bonds it fully contains. Its <see cref="Piece.RootInOldBody"/> is the
    /// old-body pose of its first section, taken from <paramref name="chunkPosesInOldBody"/>.</para></summary>
    public static IReadOnlyList<Piece> PartitionConnected(
        Assembly structure, IReadOnlyList<SegmentTransform> chunkPosesInOldBody)
    {
        // Union-find over sections via a part→section map built once; every bond whose two
        // parts both exist joins their sections.
        int n = structure.Segments.Count;
        var parent = new int[n];
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (int i = 0; i < n; i++) parent[i] = i;
        var partSection = new Dictionary<string, int>();
        for (int i = 0; i < n; i++)
            foreach (var part in structure.Segments[i].Parts) partSection.TryAdd(part.InstanceId, i);
        // A bond naming a part no section holds joins nothing.
        foreach (var bond in structure.Bonds)
            if (partSection.TryGetValue(bond.ParentPartId, out int p) &&
                partSection.TryGetValue(bond.ChildPartId, out int c))
            {
                int rp = Find(p), rc = Find(c);
                // Each component hangs on one representative, so the loop over sections numbers
                // each component exactly once.
                if (rp != rc) parent[rp] = rc;
            }

        int pieceCount = 0;
        var rootNodeToPiece = new Dictionary<int, int>();
        var pieceOf = new int[n];
        // Pieces are numbered in order of their first section, so piece 0 always contains section
        // 0.
        for (int i = 0; i < n; i++)
        {
            int r = Find(i);
            if (!rootNodeToPiece.TryGetValue(r, out int piece))
            {
                piece = pieceCount++;
                rootNodeToPiece[r] = piece;
            }
            pieceOf[i] = piece;
        }
        // Zero sections falls in here too and yields the input with an identity pose. With exactly
        // one component the input instance itself is returned.
        if (pieceCount <= 1)
            return [new Piece(structure, n > 0 ? chunkPosesInOldBody[0] : SegmentTransform.Identity)];

        var pieces = new Piece[pieceCount];
        for (int piece = 0; piece < pieceCount; piece++)
        {
            var segments = new List<GridBlueprint>();
            var chunkIds = new List<string>();
            int rootInOld = -1;
            for (int i = 0; i < n; i++)
                if (pieceOf[i] == piece)
                {
                    // This is the lowest index in the piece, and it is always set because every
                    // piece has at least one section.
                    if (rootInOld < 0) rootInOld = i;
                    segments.Add(structure.Segments[i]);
                    // ChunkIds is indexed in step with Segments here.
                    chunkIds.Add(structure.ChunkIds[i]);
                }
            var bonds = new List<StructureBond>();
            foreach (var bond in structure.Bonds)
                if (partSection.TryGetValue(bond.ParentPartId, out int hp) &&
                    partSection.TryGetValue(bond.ChildPartId, out int hc) &&
                    pieceOf[hp] == piece && pieceOf[hc] == piece) bonds.Add(bond);

            // The tree is re-derived from the bonds that stay inside this piece.
            var tree = StructureSpanningTree.Derive(segments, bonds);
            pieces[piece] = new Piece(
                new Assembly { Segments = segments, Links = tree.Links, Bonds = bonds, ChunkIds = chunkIds },
                chunkPosesInOldBody[rootInOld]);
        }
        return pieces;
    }

    /// <summary>
    /// Splits the chunk <paramref name="chunkId"/> into the given <paramref name="partition"/> of
    /// its part ids; see <see cref="SplitChunks"/>. An unknown chunk id leaves the structure
    /// unchanged. <paramref name="jointAngles"/> is the angle set at which the enclosing
    /// structure's pose is computed.</summary>
    public static SplitResult SplitChunk(
        Assembly structure,
        string chunkId,
        IReadOnlyList<IReadOnlySet<string>> partition,
        IReadOnlyDictionary<string, double> jointAngles)
    {
        int index = structure.ChunkIndexOf(chunkId);
        var byChunk = new Dictionary<int, IReadOnlyList<IReadOnlySet<string>>>();
        if (index >= 0) byChunk[index] = partition;
        return SplitChunks(structure, byChunk, jointAngles);
    }

    /// <summary>
    /// Splits any number of chunks, each by its partition of part ids. The first piece takes the
    /// chunk's own slot, and further pieces are appended as new sections. Parts named in no piece
    /// are removed, and every bond incident to a removed part is dropped. Bonds on moved parts
    /// get their pivots rebased onto the piece that now holds the part. Each piece's pose is
    /// the source's pose composed with the shift of its bbox centre. Indices refer to the
    /// incoming structure.</summary>
    public static SplitResult SplitChunks(
        Assembly structure,
        IReadOnlyDictionary<int, IReadOnlyList<IReadOnlySet<string>>> partitionsByChunk,
        IReadOnlyDictionary<string, double> jointAngles)
    {
        var pose = AssemblyPose.Compute(structure, jointAngles);
        int oldCount = structure.Segments.Count;
        var segments = new List<GridBlueprint>(structure.Segments);
        // This list grows in step with segments, so index i of one always matches index i of the
        // other.
        var segmentPoses = new List<SegmentTransform>(pose.SegmentTransforms);
        // part → (old physics of its source chunk, new piece chunk) — the rebase each
        // bond pivot needs in order to remain where its own part went.
        var partMap = new Dictionary<string, (GridBlueprintPhysics OldPhys, GridBlueprint New)>();
        var removedParts = new HashSet<string>();
        for (int i = 0; i < oldCount; i++)
        {
            // A chunk with no entry, or with an empty list, is left exactly as it was.
            if (!partitionsByChunk.TryGetValue(i, out var pieces) || pieces.Count == 0) continue;
            var sourceChunk = structure.Segments[i];
            // A single piece holding as many parts as the chunk is no split at all.
            if (pieces.Count == 1 && pieces[0].Count == sourceChunk.Parts.Count) continue;
            var oldPhys = GridBlueprintPhysics.Of(sourceChunk);
            var members = new HashSet<string>();
            for (int pi = 0; pi < pieces.Count; pi++)
            {
                var piece = pieces[pi];
                var parts = new List<GridPart>(piece.Count);
                foreach (var part in sourceChunk.Parts) if (piece.Contains(part.InstanceId)) parts.Add(part);
                var joints = new List<DockBond>();
                // A dock bond survives only when both its ends fall in the same piece.
                foreach (var j in sourceChunk.DockBonds) if (piece.Contains(j.A) && piece.Contains(j.B)) joints.Add(j);
                var clone = new GridBlueprint
                {
                    Name = sourceChunk.Name,
                    Parts = parts,
                    DockBonds = joints,
                    Decals = BlueprintSurgery.FilterDecals(sourceChunk, piece),
                    // The first piece keeps the source's stages; every split-off piece starts with none.
                    Stages = pi == 0 ? sourceChunk.Stages : System.Array.Empty<StageSpec>(),
                };
                foreach (var part in parts)
                {
                    members.Add(part.InstanceId);
                    // Every kept part is mapped, including those in the first piece, because even
                    // the slot-keeping piece may have a shifted bbox centre.
                    partMap[part.InstanceId] = (oldPhys, clone);
                }
                var newPhys = GridBlueprintPhysics.Of(clone);
                // The Y term is negated against the X term, so the pose shift runs opposite to the
                // grid's Y direction. Rebase below uses the same convention. With old centre (2,
                // 3) and new centre (5, 1), polar is (3, 2).
                var polar = new Vec2D(newPhys.BboxCentre.Item1 - oldPhys.BboxCentre.Item1,
                                      oldPhys.BboxCentre.Item2 - newPhys.BboxCentre.Item2);
                // The shift is a pure translation (zero angle) composed onto the source chunk's
                // pose, computed once from the unsplit structure.
                var pieceSpin = new SegmentTransform(0, polar);
                var pieceWorld = pose.SegmentTransforms[i].Compose(pieceSpin);
                // The first piece overwrites the source's slot, so untouched chunks keep their
                // indices. Later pieces go past oldCount, and the loop never revisits them.
                if (pi == 0) { segments[i] = clone; segmentPoses[i] = pieceWorld; continue; }
                segments.Add(clone);
                segmentPoses.Add(pieceWorld);
            }
            // Parts named by no piece go here, and every bond touching them is dropped below.
            foreach (var part in sourceChunk.Parts) if (!members.Contains(part.InstanceId)) removedParts.Add(part.InstanceId);
        }
        // Nothing was split or removed, so the input instance comes back with its unsplit poses.
        if (partMap.Count == 0 && removedParts.Count == 0) return new SplitResult(structure, pose.SegmentTransforms);
        var bonds = new List<StructureBond>(structure.Bonds.Count);
        foreach (var bond in structure.Bonds)
        {
            // Dangling bonds are dropped before any rebase is attempted.
            if (removedParts.Contains(bond.ParentPartId) || removedParts.Contains(bond.ChildPartId)) continue;
            bool parentMoved = partMap.TryGetValue(bond.ParentPartId, out var parent);
            bool childMoved = partMap.TryGetValue(bond.ChildPartId, out var child);
            if (!parentMoved && !childMoved) { bonds.Add(bond); continue; }
            // The copy keeps every field of the bond, and only the pivots on moved sides are
            // overwritten.
            bonds.Add(new StructureBond(bond)
            {
                PivotParent = parentMoved ? Rebase(bond.PivotParent, parent.OldPhys, parent.New) : bond.PivotParent,
                PivotChild = childMoved ? Rebase(bond.PivotChild, child.OldPhys, child.New) : bond.PivotChild,
            });
        }
        var tree = StructureSpanningTree.Derive(segments, bonds);
        return new SplitResult(new Assembly { Segments = segments, Links = tree.Links, Bonds = bonds }, segmentPoses);
    }

    /// <summary>
    /// Cut every chunk of a structure into the given groups of part ids and return one
    /// <see cref="Piece"/> per group, in group order. A group that ends up with no chunk has a
    /// null entry.
    ///
    /// <para>Parts in no group are dropped. The first group naming a part claims it. Only bonds
    /// whose two parts lie in the same group survive. Where a group's chunks are no longer
    /// connected by those bonds, each stray chunk is welded where it sits to the group's first
    /// chunk. This way every group comes out as exactly one connected piece.</para></summary>
    public static IReadOnlyList<Piece> PartitionIntoGroups(
        Assembly structure,
        IReadOnlyList<IReadOnlySet<string>> groups,
        IReadOnlyDictionary<string, double> jointAngles)
    {
        // Part → group index; the first group naming a part claims it.
        var groupOfPart = new Dictionary<string, int>();
        // TryAdd makes the earliest group win a part named twice.
        for (int g = 0; g < groups.Count; g++)
            foreach (var id in groups[g]) groupOfPart.TryAdd(id, g);

        // Cut every chunk's parts into their groups, in group order. Parts outside every group
        // are left out and so dropped by the split.
        var partitions = new Dictionary<int, IReadOnlyList<IReadOnlySet<string>>>();
        for (int si = 0; si < structure.Segments.Count; si++)
        {
            // Sorted by group index, so each chunk's lowest group takes the chunk's own slot in
            // SplitChunks.
            var byGroup = new SortedDictionary<int, HashSet<string>>();
            foreach (var part in structure.Segments[si].Parts)
            {
                if (!groupOfPart.TryGetValue(part.InstanceId, out int g)) continue;
                if (!byGroup.TryGetValue(g, out var ids)) { ids = []; byGroup[g] = ids; }
                ids.Add(part.InstanceId);
            }
            var chunkPieces = new List<IReadOnlySet<string>>(byGroup.Count);
            foreach (var ids in byGroup.Values) chunkPieces.Add(ids);
            // This is a list holding one empty set, not an empty list. An empty list is skipped by
            // SplitChunks and would keep the chunk whole. One empty piece empties the chunk and
            // sends all its parts to the removed set.
            if (chunkPieces.Count == 0) chunkPieces.Add(new HashSet<string>()); // no grouped part: the chunk empties
            partitions[si] = chunkPieces;
        }
        var split = SplitChunks(structure, partitions, jointAngles);

        // Keep the non-empty chunks, remembering each one's group and its pose in the source body.
        var keptSegments = new List<GridBlueprint>();
        var keptPoses = new List<SegmentTransform>();
        var keptGroup = new List<int>();
        for (int i = 0; i < split.Structure.Segments.Count; i++)
        {
            var segment = split.Structure.Segments[i];
            // Emptied chunks are skipped. All parts of a kept chunk share one group, so its first
            // part names the group.
            if (segment.Parts.Count == 0) continue;
            keptSegments.Add(segment);
            keptPoses.Add(split.ChunkPosesInOldBody[i]);
            keptGroup.Add(groupOfPart[segment.Parts[0].InstanceId]);
        }
        var pieces = new Piece[groups.Count];
        // Every group is left null.
        if (keptSegments.Count == 0) return pieces; // everything dropped

        // Only bonds inside one group survive.
        var bonds = new List<StructureBond>(split.Structure.Bonds.Count);
        // SplitChunks already dropped bonds to removed parts, and this also drops bonds between
        // groups.
        foreach (var bond in split.Structure.Bonds)
            if (groupOfPart.TryGetValue(bond.ParentPartId, out int gp) &&
                groupOfPart.TryGetValue(bond.ChildPartId, out int gc) &&
                gp == gc) bonds.Add(bond);

        // Union the kept chunks those bonds still join.
        var segmentOfPart = new Dictionary<string, int>();
        for (int i = 0; i < keptSegments.Count; i++)
            foreach (var part in keptSegments[i].Parts) segmentOfPart[part.InstanceId] = i;
        var parent = new int[keptSegments.Count];
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        foreach (var bond in bonds)
            if (segmentOfPart.TryGetValue(bond.ParentPartId, out int p) &&
                segmentOfPart.TryGetValue(bond.ChildPartId, out int c))
                parent[Find(p)] = Find(c);

        // Weld every chunk still apart from its group's first chunk to that chunk, where it sits.
        var firstOfGroup = new int[groups.Count];
        for (int g = 0; g < firstOfGroup.Length; g++) firstOfGroup[g] = -1;
        for (int i = 0; i < keptSegments.Count; i++)
        {
            int g = keptGroup[i];
            // firstOfGroup holds the lowest kept index of each group.
            int first = firstOfGroup[g];
            if (first < 0) firstOfGroup[g] = i;
            else if (Find(first) != Find(i))
            {
                // The weld is anchored at the stray chunk's local origin, and the parent pivot is
                // measured from both current poses so neither chunk moves.
                bonds.Add(MeasuredBond(
                    BondKind.Weld,
                    keptSegments[first].Parts[0].InstanceId,
                    keptSegments[i].Parts[0].InstanceId,
                    keptPoses[first],
                    keptPoses[i],
                    Vec2D.Zero));
                // The union is recorded, so a later chunk already tied to this one through an
                // existing bond gets no second weld.
                parent[Find(i)] = Find(first);
            }
        }
        var tree = StructureSpanningTree.Derive(keptSegments, bonds);

        var assembly = new Assembly { Segments = keptSegments, Links = tree.Links, Bonds = bonds };
        // Groups are now internally connected and no bond crosses them, so each component is
        // exactly one group. Root poses come from keptPoses.
        var partitioned = PartitionConnected(assembly, keptPoses);
        // Each connected piece is exactly one group's chunks; file it under its group.
        foreach (var piece in partitioned)
        {
            // Segments[0] always has parts, because empty chunks were never kept.
            var segment = piece.Structure.Segments[0];
            int g = groupOfPart[segment.Parts[0].InstanceId];
            pieces[g] = piece;
        }
        return pieces;
    }

    /// <summary>
    /// <paramref name="pivot"/> (a local coordinate of the pre-split physics,
    /// see <c>GridBlueprintPhysics</c>) re-expressed relative to its chunk's
    /// post-surgery bbox centre, so the same world point keeps its place.
    /// </summary>
    private static Vec2D Rebase(Vec2D pivot, GridBlueprintPhysics oldPhys, GridBlueprint fragment)
    {
        var newPhys = GridBlueprintPhysics.Of(fragment);
        // This yields pivot minus the frame shift, because the frame moved by polar and the point
        // stays put. With old centre (2, 3), new centre (5, 1) and pivot (1, 1), the result is (1
        // + 2 − 5, 1 + 1 − 3) = (−2, −1), which is (1, 1) − (3, 2).
        return new Vec2D(
            pivot.X + oldPhys.BboxCentre.Item1 - newPhys.BboxCentre.Item1,
            pivot.Y + newPhys.BboxCentre.Item2 - oldPhys.BboxCentre.Item2);
    }

    /// <summary>
    /// <see cref="SplitChunks"/>' sibling for grid edits that don't divide the chunk. It does
    /// the same dangling-bond sweep, re-posing and pivot rebasing, with one replacement per chunk
    /// instead of a set of pieces. Indices refer to the incoming structure; out-of-range
    /// indices are ignored.</summary>
    public static SplitResult ReplaceChunks(
        Assembly structure,
        IReadOnlyDictionary<int, GridBlueprint> editedByIndex,
        IReadOnlyDictionary<string, double> jointAngles)
    {
        var pose = AssemblyPose.Compute(structure, jointAngles);
        var segments = new List<GridBlueprint>(structure.Segments);
        var segmentPoses = new List<SegmentTransform>(pose.SegmentTransforms);
        var partMap = new Dictionary<string, (GridBlueprintPhysics OldPhys, GridBlueprint New)>();
        var removedParts = new HashSet<string>();
        foreach (var (index, edited) in editedByIndex)
        {
            // The unsigned compare rejects negative and too-large indices in one test; −1 becomes
            // 4294967295.
            if ((uint)index >= (uint)segments.Count) continue;
            var oldPhys = GridBlueprintPhysics.Of(structure.Segments[index]);
            var newPhys = GridBlueprintPhysics.Of(edited);
            var polar = new Vec2D(newPhys.BboxCentre.Item1 - oldPhys.BboxCentre.Item1,
                                  oldPhys.BboxCentre.Item2 - newPhys.BboxCentre.Item2);
            segments[index] = edited;
            // This is the same bbox-shift re-pose as SplitChunks, with zero angle.
            segmentPoses[index] = pose.SegmentTransforms[index].Compose(new SegmentTransform(0, polar));
            var members = new HashSet<string>();
            foreach (var part in edited.Parts) members.Add(part.InstanceId);
            // Old parts still present in the edit get rebased, and the rest count as removed, so
            // their bonds are dropped.
            foreach (var part in structure.Segments[index].Parts)
            {
                if (members.Contains(part.InstanceId)) partMap[part.InstanceId] = (oldPhys, edited);
                else removedParts.Add(part.InstanceId);
            }
        }
        var bonds = new List<StructureBond>(structure.Bonds.Count);
        foreach (var bond in structure.Bonds)
        {
            if (removedParts.Contains(bond.ParentPartId) || removedParts.Contains(bond.ChildPartId)) continue;
            bool parentMoved = partMap.TryGetValue(bond.ParentPartId, out var parent);
            bool childMoved = partMap.TryGetValue(bond.ChildPartId, out var child);
            if (!parentMoved && !childMoved) { bonds.Add(bond); continue; }
            bonds.Add(new StructureBond(bond)
            {
                PivotParent = parentMoved ? Rebase(bond.PivotParent, parent.OldPhys, parent.New) : bond.PivotParent,
                PivotChild = childMoved ? Rebase(bond.PivotChild, child.OldPhys, child.New) : bond.PivotChild,
            });
        }
        var tree = StructureSpanningTree.Derive(segments, bonds);
        return new SplitResult(new Assembly { Segments = segments, Links = tree.Links, Bonds = bonds }, segmentPoses);
    }

    /// <summary>
    /// <paramref name="structure"/> with <paramref name="chunkId"/> promoted to chunk zero; the
    /// other chunks keep their relative order. No chunk's geometry and no bond changes; only the
    /// tree is re-derived. The piece carries <paramref name="chunkId"/>'s pose in the old body.
    /// An unknown chunk, or one that is already chunk zero, returns the structure unchanged
    /// with an identity pose.</summary>
    public static Piece ReRoot(
        Assembly structure,
        string chunkId,
        IReadOnlyDictionary<string, double> jointAngles)
    {
        int from = structure.ChunkIndexOf(chunkId);
        // A negative (unknown) index and index zero both land here.
        if (from <= 0) return new Piece(structure, SegmentTransform.Identity);
        var segments = new List<GridBlueprint>(structure.Segments.Count);
        var ids = new List<string>(structure.Segments.Count);
        segments.Add(structure.Segments[from]);
        ids.Add(structure.ChunkIds[from]);
        for (int i = 0; i < structure.Segments.Count; i++)
            if (i != from) { segments.Add(structure.Segments[i]); ids.Add(structure.ChunkIds[i]); }
        // Bonds are reused as they are, and only the section order changes.
        var tree = StructureSpanningTree.Derive(segments, structure.Bonds);
        // The pose is computed on the old ordering, so the index from still refers to the promoted
        // chunk.
        var old = AssemblyPose.Compute(structure, jointAngles);
        return new Piece(
            new Assembly { Segments = segments, Links = tree.Links, Bonds = structure.Bonds, ChunkIds = ids },
            old.SegmentTransforms[from]);
    }

    /// <summary>
    /// A structure produced by a surgery, together with <paramref name="RootInOldBody"/>: the pose
    /// of the piece's own frame in the body it came from.
    /// </summary>
    public sealed record Piece(Assembly Structure, SegmentTransform RootInOldBody);

    /// <summary>
    /// The result of a surgery that replaces a structure's segment set and its bond list
    /// together. It holds the new structure and each segment's pose in the old body. These poses
    /// are what <see cref="AssemblyPose.Compute"/> gives for the input, with the surgery's
    /// bbox-centre shifts applied.
    /// </summary>
    public sealed record SplitResult(
        Assembly Structure,
        IReadOnlyList<SegmentTransform> ChunkPosesInOldBody);
}
