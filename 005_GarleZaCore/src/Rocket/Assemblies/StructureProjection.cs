using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Assemblies;

/// <summary>
/// A joined structure as one build: the Dock/joint bonds become posed Dock records and every
/// segment that sits apart from the first gets its own frame.
/// </summary>
public static class StructureProjection
{
    /// <summary>
    /// Positions within a nanometre and angles within a pico-radian are treated as the same
    /// coordinate.
    /// </summary>
    private const double SameGridMetres = 1e-9;
    /// <summary>
    /// Both tolerances are inclusive: a difference exactly at the limit counts as the same.
    /// </summary>
    private const double SameGridRadians = 1e-12;

    /// <summary>
    /// Lay a structure onto one grid: parts, decals and dock bonds of every segment, bonds as
    /// posed records, and one frame per distinct pose a separated segment sits at. The stages
    /// are the first segment's.
    /// </summary>
    public static GridBlueprint Flatten(Assembly structure, string name)
    {
        var parts = new List<GridPart>();
        // The parts as they were before reframing. DecalsOnFrames reads from them which frame each
        // part came from.
        var unframed = new List<GridPart>();
        var decals = new List<Core.Rocket.Decal.Decal>();
        var docks = new List<DockBond>();

        // chunkFrames is null exactly when the frame list is null.
        var framesOrNull = FramesOf(structure, out var chunkFrames);
        for (var s = 0; s < structure.Segments.Count; s++)
        {
            var chunk = structure.Segments[s];
            unframed.AddRange(chunk.Parts);
            if (chunkFrames == null)
            {
                // Nothing apart: every part stays where it is.
                parts.AddRange(chunk.Parts);
            }
            else
            {
                foreach (var part in chunk.Parts)
                {
                    // The first segment, and any segment posed like it, maps to null. Parts
                    // already in some frame are then copied into the common frame.
                    parts.Add(part.FrameId == chunkFrames[s]
                        ? part
                        : new GridPart(part) { FrameId = chunkFrames[s] });
                }
            }
            decals.AddRange(chunk.Decals);
            docks.AddRange(chunk.DockBonds);
        }

        foreach (var bond in structure.Bonds)
        {
            // Frames exist whenever any bond is a contact, so contact bonds never reach the
            // switch.
            if (framesOrNull != null && bond.IsContact)
            {
                continue; // carried by the frame geometry above
            }
            // Other bond kinds add no record.
            switch (bond.Kind)
            {
                case BondKind.Dock:
                    docks.Add(new DockBond { A = bond.ParentPartId, B = bond.ChildPartId });
                    break;
                case BondKind.Revolute:
                case BondKind.Prismatic:
                    docks.Add(PosedRecord(structure, bond));
                    break;
            }
        }

        // An empty structure yields no stages.
        var stages = structure.Segments.Count > 0 ? structure.Segments[0].Stages : Array.Empty<StageSpec>();
        return new GridBlueprint
        {
            Name = name,
            Parts = parts,
            // Always a list: a structure with nothing apart flattens to a build with no frames.
            Frames = (IReadOnlyList<BlueprintFrame>)framesOrNull ?? Array.Empty<BlueprintFrame>(),
            DockBonds = docks,
            Decals = DecalsOnParts(OnFrames(decals, unframed, parts), parts),
            Stages = stages,
        };
    }

    /// <summary>
    /// Moves each decal into the frame its part landed in: the anchor part, else the first
    /// target part, else the frame the parts of the decal's own frame landed in.
    /// </summary>
    /// <remarks>
    /// The "before" parts say which frame each part came from, the "after" ones where it
    /// landed. When nothing moves, the same list comes back.
    /// </remarks>
    public static IReadOnlyList<Core.Rocket.Decal.Decal> DecalsOnFrames(
        IReadOnlyList<Core.Rocket.Decal.Decal> decals,
        IReadOnlyList<GridPart> before,
        IReadOnlyList<GridPart> after)
    {
        if (decals.Count == 0)
        {
            return decals;
        }
        var framed = false;
        foreach (var decal in decals)
        {
            framed |= decal.FrameId != null;
        }
        // Also framed when any part landed in a frame. The loop body is empty; the check runs in
        // the increment.
        for (var i = 0; !framed && i < after.Count; framed |= after[i].FrameId != null, i++)
        {
        }
        if (!framed)
        {
            return decals; // every decal in the common frame: identity, nothing to move
        }

        var landed = new Dictionary<string, string>(after.Count);
        foreach (var part in after)
        {
            // With duplicate instance ids, the last part wins.
            landed[part.InstanceId] = part.FrameId; // null: the common frame
        }
        // The frame each source frame's parts landed in. A source frame whose parts landed in
        // several keeps the first pairing.
        var landing = new Dictionary<string, string>();
        foreach (var part in before)
        {
            if (landed.TryGetValue(part.InstanceId, out var frame))
            {
                // A null frame id is keyed as the empty string, since a Dictionary key cannot be
                // null. TryAdd keeps the first landing seen.
                landing.TryAdd(part.FrameId ?? "", frame);
            }
        }

        List<Core.Rocket.Decal.Decal> moved = null;
        for (var i = 0; i < decals.Count; i++)
        {
            var decal = decals[i];
            // The anchor part decides first, then the first target part.
            var target = decal.AnchorPartInstanceId
                ?? (decal.TargetPartInstanceIds is { Count: > 0 } ids ? ids[0] : null);
            string to = null;
            if (target != null && landed.TryGetValue(target, out var landedTo))
            {
                to = landedTo;
            }
            else
            {
                // When neither the decal's part nor its source frame has a landing, TryGetValue
                // leaves to null, so a framed decal then moves to the common frame.
                landing.TryGetValue(decal.FrameId ?? "", out to); // no part of its own to follow
            }
            if (to != decal.FrameId)
            {
                // Copy-on-write: the list is built at the first change only and starts as a full
                // copy, so later indices still hold the originals.
                moved ??= new List<Core.Rocket.Decal.Decal>(decals);
                moved[i] = new Core.Rocket.Decal.Decal(decal) { FrameId = to };
            }
        }
        // Returns the very same instance when nothing changed. OnFrames tells the two cases apart
        // by reference.
        return (IReadOnlyList<Core.Rocket.Decal.Decal>)moved ?? decals;
    }

    /// <summary>
    /// The distinct poses the segments draw at, each with its own id, and per segment the id
    /// of its frame (null: the common frame of the first segment). Null when no bond is a
    /// contact and no segment's parts already sit in a frame.
    /// </summary>
    private static List<BlueprintFrame> FramesOf(Assembly structure, out string[] chunkFrames)
    {
        chunkFrames = null;
        var apart = false;
        foreach (var bond in structure.Bonds)
        {
            apart |= bond.IsContact;
        }
        for (var s = 0; !apart && s < structure.Segments.Count; s++)
        {
            var parts = structure.Segments[s].Parts;
            // Only the first part of each segment is checked for an existing frame. The loop stops
            // at the first hit.
            apart = parts.Count > 0 && parts[0].FrameId != null;
        }
        if (!apart)
        {
            return null;
        }
        var tied = structure.Segments[0];
        var rest = AssemblyPose.RestTransforms(structure);
        var tiedCom = GridBlueprintPhysics.Of(tied).BboxCentre;
        var frames = new List<BlueprintFrame>();
        // Entries start null, which means the common frame.
        chunkFrames = new string[structure.Segments.Count]; // null: the common frame
        for (var s = 0; s < structure.Segments.Count; s++)
        {
            if (s == 0)
            {
                continue; // the common frame itself
            }
            var r = rest[s];
            var chunk = structure.Segments[s];
            var chunkCom = GridBlueprintPhysics.Of(chunk).BboxCentre;
            // The offset that takes the segment's bbox centre, turned by its rest angle, to the
            // first segment's centre moved by the rest translation.
            var relocated = FramePose.Of(r.Angle * 180.0 / System.Math.PI, 0, 0)
                .Apply(new Vec2D(chunkCom.Item1, chunkCom.Item2));
            var offsetX = tiedCom.Item1 + r.Translation.X - relocated.X;
            // Y takes the rest translation with the opposite sign to X, matching the flipped y of
            // the chunk frame. For example, tied centre (2,3), translation (1,1), angle 0 and
            // chunk centre (0,0) give the offset (3,2).
            var offsetY = tiedCom.Item2 - r.Translation.Y - relocated.Y;
            // A segment at rest with no offset stays in the common frame; its chunkFrames entry
            // stays null.
            if (System.Math.Abs(r.Angle) <= SameGridRadians
                && System.Math.Abs(offsetX) <= SameGridMetres
                && System.Math.Abs(offsetY) <= SameGridMetres)
            {
                continue; // the same place as the common frame
            }
            // A segment at the same pose as an earlier one shares its frame; otherwise a fresh one.
            string id = null;
            foreach (var frame in frames)
            {
                // Frames store degrees, so the angle is turned back into radians before it is
                // compared with the rest angle.
                if (System.Math.Abs(frame.AngleDeg * System.Math.PI / 180.0 - r.Angle) <= SameGridRadians
                    && System.Math.Abs(frame.OffsetXMetres - offsetX) <= SameGridMetres
                    && System.Math.Abs(frame.OffsetYMetres - offsetY) <= SameGridMetres)
                {
                    id = frame.Id;
                    break;
                }
            }
            if (id == null)
            {
                // Ids run f1, f2 and so on in order of first appearance. The invariant culture
                // keeps the digits the same on every locale.
                id = "f" + (frames.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                frames.Add(new BlueprintFrame
                {
                    Id = id,
                    AngleDeg = r.Angle * 180.0 / System.Math.PI,
                    OffsetXMetres = offsetX,
                    OffsetYMetres = offsetY,
                });
            }
            chunkFrames[s] = id;
        }
        return frames;
    }

    private static List<Core.Rocket.Decal.Decal> OnFrames(
        List<Core.Rocket.Decal.Decal> decals, List<GridPart> before, List<GridPart> after)
    {
        var moved = DecalsOnFrames(decals, before, after);
        // DecalsOnParts takes a List, so a changed result is copied into one.
        return ReferenceEquals(moved, decals) ? decals : new List<Core.Rocket.Decal.Decal>(moved);
    }

    /// <summary>
    /// The decals as they are when every anchor and target part is in the grid; otherwise
    /// filtered to the grid's parts.
    /// </summary>
    private static IReadOnlyList<Core.Rocket.Decal.Decal> DecalsOnParts(
        List<Core.Rocket.Decal.Decal> decals, List<GridPart> parts)
    {
        if (decals.Count == 0)
        {
            return decals;
        }
        var ids = new HashSet<string>(parts.Count);
        foreach (var part in parts)
        {
            ids.Add(part.InstanceId);
        }
        foreach (var decal in decals)
        {
            var anchor = decal.AnchorPartInstanceId;
            if (anchor != null && !ids.Contains(anchor))
            {
                // One missing anchor or target is enough to hand the whole list to the filter.
                // Otherwise the same list comes back.
                return DecalTargets.FilterToParts(decals, ids);
            }
            if (decal.TargetPartInstanceIds != null)
            {
                foreach (var target in decal.TargetPartInstanceIds)
                {
                    if (!ids.Contains(target))
                    {
                        return DecalTargets.FilterToParts(decals, ids);
                    }
                }
            }
        }
        return decals; // every target in this grid
    }

    /// <summary>
    /// A part whose decals were baked from authored decals keeps those references, renamed
    /// through <see cref="DockMergeIdentity.MergedId"/> under the prefix. A part with no such
    /// reference comes back unchanged.
    /// </summary>
    private static GridPart RenameBakedDecalSources(GridPart part, string prefix)
    {
        var changed = false;
        // The first pass avoids allocating when no decal has a baked source.
        foreach (var decal in part.Decals)
        {
            changed |= decal.SourceDecalInstanceId != null;
        }
        if (!changed)
        {
            return part;
        }
        var decals = new List<PartDecal>(part.Decals.Count);
        foreach (var decal in part.Decals)
        {
            decals.Add(decal.SourceDecalInstanceId == null ? decal : new PartDecal(decal)
            {
                SourceDecalInstanceId =
                    DockMergeIdentity.MergedId(prefix, decal.SourceDecalInstanceId),
            });
        }
        return new GridPart(part) { Decals = decals };
    }

    /// <summary>
    /// A Revolute/Prismatic bond as a posed Dock record: the child part placed about the hinge at its
    /// rest angle, measured against the parent segment. A bond whose parts or part definition
    /// cannot be found becomes a plain Dock record.
    /// </summary>
    private static DockBond PosedRecord(Assembly structure, StructureBond bond)
    {
        var parentSeg = structure.SegmentOf(bond.ParentPartId);
        var childSeg = structure.SegmentOf(bond.ChildPartId);
        // SegmentOf gives a negative index for a part in no segment.
        if (parentSeg < 0 || childSeg < 0)
        {
            return new DockBond { A = bond.ParentPartId, B = bond.ChildPartId };
        }
        var child = structure.Segments[childSeg];
        var parent = structure.Segments[parentSeg];
        var childPart = child.ByInstanceId(bond.ChildPartId);
        var childDef = PartCatalog.Resolve(childPart);
        if (childDef == null)
        {
            return new DockBond { A = bond.ParentPartId, B = bond.ChildPartId };
        }
        // The child part's centre is measured once in builder metres, then expressed in both the
        // child and the parent chunk frames.
        var childV = PartCentreBuilderMetres(childPart, childDef);
        var childLocal = BuilderToChunk(childV, child);
        var parentLocal = BuilderToChunk(childV, parent);
        var rotation = new SegmentTransform(bond.RestAngle, Vec2D.Zero);
        // The offset from where the child part sits unposed in the parent's frame to where the
        // hinge puts it at the rest angle. For example, angle 0, PivotParent (1,0), PivotChild
        // (0,0) and child centre (2,0) in both frames give the offset (1,0).
        var pivot = bond.PivotParent
            + rotation.ApplyDirection(childLocal - bond.PivotChild)
            - parentLocal;
        return new DockBond
        {
            A = bond.ParentPartId,
            B = bond.ChildPartId,
            PosedPort = bond.ChildPartId,
            AngleRad = bond.RestAngle,
            OffsetX = pivot.X,
            OffsetY = pivot.Y,
        };
    }

    /// <summary>
    /// Re-divide a flattened build into chunks and bonds.
    /// <paramref name="chunkPartIds"/> partitions the projection's parts (each non-empty), in
    /// the order given, and <paramref name="bonds"/> become the structure's bonds. The spanning
    /// tree is derived from those bonds; if that leaves a chunk unreachable, or the input is
    /// not a valid partition or holds invalid bonds, the rebuild is null.
    /// </summary>
    public static Assembly Rebuild(
        GridBlueprint projection,
        IReadOnlyList<IReadOnlyList<string>> chunkPartIds,
        IReadOnlyList<StructureBond> bonds)
    {
        // No chunks cannot form a structure.
        if (chunkPartIds.Count == 0)
        {
            return null;
        }
        // The chunks first: every projection part in exactly one, every id a part of it, and
        // no chunk empty.
        var chunkOf = new Dictionary<string, int>();
        for (var s = 0; s < chunkPartIds.Count; s++)
        {
            if (chunkPartIds[s].Count == 0)
            {
                return null;
            }
            foreach (var id in chunkPartIds[s])
            {
                // TryAdd fails on a repeated id, which catches a part listed twice within one
                // chunk as well as across chunks.
                if (!chunkOf.TryAdd(id, s))
                {
                    return null; // one part in two chunks
                }
                if (projection.ByInstanceId(id) == null)
                {
                    return null; // not a part of the projection
                }
            }
        }
        // The ids are distinct and all in the projection, so equal counts mean every projection
        // part is covered.
        if (chunkOf.Count != projection.Parts.Count)
        {
            return null; // the partition misses a part
        }
        // Then the bonds: distinct ids naming parts, and finite numbers everywhere.
        var seenBonds = new HashSet<string>();
        foreach (var bond in bonds)
        {
            if (!seenBonds.Add(bond.Id))
            {
                return null;
            }
            if (!chunkOf.ContainsKey(bond.ParentPartId) || !chunkOf.ContainsKey(bond.ChildPartId))
            {
                return null;
            }
            // Rejects NaN and infinities in the angle and in both pivots.
            if (!double.IsFinite(bond.RestAngle)
                || !double.IsFinite(bond.PivotParent.X) || !double.IsFinite(bond.PivotParent.Y)
                || !double.IsFinite(bond.PivotChild.X) || !double.IsFinite(bond.PivotChild.Y))
            {
                return null;
            }
        }
        // The partition into per-chunk parts. Each chunk keeps the projection's dock bonds
        // with both ends in it.
        var grouped = new List<GridPart>[chunkPartIds.Count];
        for (var s = 0; s < chunkPartIds.Count; s++)
        {
            grouped[s] = new List<GridPart>(chunkPartIds[s].Count);
        }
        // Walking the projection keeps each chunk's parts in projection order, not in the order
        // the ids were given.
        foreach (var part in projection.Parts)
        {
            grouped[chunkOf[part.InstanceId]].Add(part);
        }
        var chunks = new GridBlueprint[chunkPartIds.Count];
        for (var s = 0; s < chunkPartIds.Count; s++)
        {
            var docks = new List<DockBond>();
            foreach (var dock in projection.DockBonds)
            {
                // Dock bonds that span two chunks, or name a part outside the partition, are
                // dropped.
                if (chunkOf.TryGetValue(dock.A, out var a) && chunkOf.TryGetValue(dock.B, out var b)
                    && a == s && b == s)
                {
                    docks.Add(dock);
                }
            }
            chunks[s] = new GridBlueprint
            {
                Name = projection.Name,
                Parts = grouped[s],
                DockBonds = docks,
                // The projection's decals and stages belong to the first chunk; the rest carry none.
                Decals = s == 0 ? projection.Decals : Array.Empty<Core.Rocket.Decal.Decal>(),
                Stages = s == 0 ? projection.Stages : Array.Empty<StageSpec>(),
            };
        }
        // Rooted at the first chunk, the one carrying the decals and stages.
        var tree = StructureSpanningTree.Derive(chunks, bonds, 0);
        // Connectivity: every chunk but the root is the child of some tree link.
        var children = new bool[chunks.Length];
        // The root counts as reached without a link.
        children[0] = true;
        foreach (var link in tree.Links)
        {
            children[link.ChildSegment] = true;
        }
        for (var s = 0; s < children.Length; s++)
        {
            // A chunk that no link reaches makes the whole rebuild fail.
            if (!children[s])
            {
                return null;
            }
        }
        return new Assembly
        {
            Segments = chunks,
            Links = tree.Links,
            Bonds = bonds,
        };
    }

    /// <summary>
    /// A copy of a structure with every part instance id carried through
    /// <see cref="DockMergeIdentity.MergedIds"/> under <paramref name="prefix"/>, with dock
    /// bonds, structure bonds, decals, stages and baked decal sources following the new ids.
    /// Also returns the id map used.
    /// </summary>
    public static (Assembly Structure, Dictionary<string, string> IdMap) PrefixPartIds(
        Assembly structure, string prefix)
    {
        var ids = new List<string>();
        foreach (var part in structure.AllParts)
        {
            ids.Add(part.InstanceId);
        }
        var map = DockMergeIdentity.MergedIds(ids, prefix);
        var chunks = new List<GridBlueprint>(structure.Segments.Count);
        foreach (var chunk in structure.Segments)
        {
            var parts = new List<GridPart>(chunk.Parts.Count);
            foreach (var part in chunk.Parts)
            {
                // The instance id is remapped first, then the baked decal sources are renamed
                // under the prefix.
                parts.Add(RenameBakedDecalSources(CompoundParts.RemapId(part, map), prefix));
            }
            var docks = new List<DockBond>(chunk.DockBonds.Count);
            foreach (var dock in chunk.DockBonds)
            {
                docks.Add(new DockBond
                {
                    A = Renamed(map, dock.A),
                    B = Renamed(map, dock.B),
                    PosedPort = dock.PosedPort == null ? null : Renamed(map, dock.PosedPort),
                    AngleRad = dock.AngleRad,
                    OffsetX = dock.OffsetX,
                    OffsetY = dock.OffsetY,
                });
            }
            chunks.Add(new GridBlueprint
            {
                Name = chunk.Name,
                Parts = parts,
                DockBonds = docks,
                Decals = Core.Rocket.Decal.DecalTargets.TransformGuestForDock(
                    chunk.Decals, 0, 0, 0, 0, 0, prefix, map),
                Stages = StageOps.Remap(chunk.Stages, map),
            });
        }
        var bonds = new List<StructureBond>(structure.Bonds.Count);
        foreach (var bond in structure.Bonds)
        {
            bonds.Add(new StructureBond(bond)
            {
                ParentPartId = Renamed(map, bond.ParentPartId),
                ChildPartId = Renamed(map, bond.ChildPartId),
            });
        }
        // Derived afresh from the renamed bonds, rooted at the first chunk.
        var tree = StructureSpanningTree.Derive(chunks, bonds, 0);
        return (new Assembly { Segments = chunks, Links = tree.Links, Bonds = bonds }, map);
    }

    /// <summary>
    /// Ids missing from the map pass through unchanged.
    /// </summary>
    private static string Renamed(Dictionary<string, string> map, string id) =>
        map.TryGetValue(id, out var mapped) ? mapped : id;

    /// <summary>
    /// A part's centre in the builder's frame, metres: its origin plus half its effective
    /// size, width and length swapped for odd rotations.
    /// </summary>
    private static Vec2D PartCentreBuilderMetres(GridPart part, PartDef def)
    {
        // For example, origin (1,2), effective width 2 and length 4 with an odd rotation give xLen
        // 4 and yLen 2, so the centre is (3,3).
        var swap = (part.Rotation & 1) == 1;
        var (w, l) = PartOrientation.EffectiveMetres(def, part);
        var xLen = swap ? l : w;
        var yLen = swap ? w : l;
        return new Vec2D(
            part.OriginXMetres + xLen * 0.5,
            part.OriginYMetres + yLen * 0.5);
    }

    /// <summary>
    /// A builder-frame point in metres into a chunk's own frame: origin at the chunk's bbox
    /// centre, y flipped.
    /// </summary>
    private static Vec2D BuilderToChunk(Vec2D builderMetres, GridBlueprint chunk)
    {
        var physics = GridBlueprintPhysics.Of(chunk);
        // For example, a bbox centre (3,3) and the point (4,1) give (1,2).
        return new Vec2D(builderMetres.X - physics.BboxCentre.Item1,
                        -(builderMetres.Y - physics.BboxCentre.Item2));
    }
}
