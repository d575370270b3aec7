using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint
{
    /// <summary>
    /// The centre profile of a selection.
    /// </summary>
    public readonly record struct SelectionBox(
        FramePose Pose, Vec2D LocalMin, Vec2D LocalMax, bool Mixed)
    {
        /// <summary>
        /// LocalMin and LocalMax are in Pose's own axes, so this centre is too, and Centre maps it
        /// into craft space. For example, min (1,2) and max (3,6) give (2,4).
        /// </summary>
        public Vec2D LocalCentre => new(
            (LocalMin.X + LocalMax.X) * 0.5,
            (LocalMin.Y + LocalMax.Y) * 0.5);

        /// <summary>The box centre in craft space.</summary>
        public Vec2D Centre => Pose.Apply(LocalCentre);

        /// <summary>
        /// The shared angle in craft degrees; 0 when mixed.
        /// </summary>
        public double AngleDeg => Mixed ? 0 : FramePose.NormalizeDeg(Pose.AngleDeg);

        /// <summary>
        /// Width and Height run along the axes of Pose, not the craft axes.
        /// </summary>
        public double Width => LocalMax.X - LocalMin.X;
        public double Height => LocalMax.Y - LocalMin.Y;
    }

    /// <summary>
    /// Whole-selection transforms: one turn and set-to-angle.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The key <c>"m|id"</c> (mirrored) / <c>"|id"</c> (not) keeps mirrored and ordinary frames
    /// apart: a mirrored frame reads its angle against the same mirroring that builds it, so angles
    /// agree across a whole — mixed — selection.
    /// </para>
    /// </remarks>
    public static class SelectionTransform
    {
        /// <summary>The robust profile: Null when nothing selected.</summary>
        public static SelectionBox? BoxOf(
            GridBlueprint blueprint, IReadOnlySet<string> ids, string? activeFrameId)
        {
            string? anchorFrame = null;
            var single = true;
            var mixed = false;
            foreach (var p in blueprint.Parts)
            {
                if (!ids.Contains(p.InstanceId)) { continue; }
                if (PartCatalog.Resolve(p) == null) { continue; }
                // single stays true until the first selected part that resolves. anchorFrame then
                // holds that part's frame.
                if (single)
                {
                    anchorFrame = p.FrameId;
                    single = false;
                    continue;
                }
                if (p.FrameId != anchorFrame)
                {
                    mixed = true;
                    // One differing frame settles mixed, so the scan can stop here.
                    break;
                }
            }
            // Null when ids is empty or none of the selected parts resolve.
            if (single) { return null; }

            // A mixed selection is measured in the active frame's axes. A single-frame selection
            // is measured in its own frame's axes.
            var pose = blueprint.PoseOfFrame(mixed ? activeFrameId : anchorFrame);

            var minD = double.PositiveInfinity;
            var minC = double.PositiveInfinity;
            var maxD = double.NegativeInfinity;
            var maxC = double.NegativeInfinity;
            foreach (var p in blueprint.Parts)
            {
                if (!ids.Contains(p.InstanceId)) { continue; }
                var d = PartCatalog.Resolve(p);
                if (d == null) { continue; }
                var (x, y, w, h) = PartPlacement.RectMetres(d, p);
                var framePose = blueprint.PoseOf(p);
                // A non-shown part's coords are in ITS frame. Fold it into the shown frame through
                // craft space, or the box sits in the wrong spot.
                var convert = mixed && p.FrameId != activeFrameId;
                // All four corners are needed because a part folded into another frame may sit
                // turned there, so its extent comes from every corner. The corner bits pick the
                // edges: 0 gives (x,y), 1 gives (x+w,y), 2 gives (x,y+h) and 3 gives (x+w,y+h).
                for (var corner = 0; corner < 4; corner++)
                {
                    var local = new Vec2D(
                        (corner & 1) == 0 ? x : x + w,
                        (corner & 2) == 0 ? y : y + h);
                    var c = convert ? pose.ApplyInverse(framePose.Apply(local)) : local;
                    if (c.X < minD) { minD = c.X; }
                    if (c.Y < minC) { minC = c.Y; }
                    if (c.X > maxD) { maxD = c.X; }
                    if (c.Y > maxC) { maxC = c.Y; }
                }
            }
            return new SelectionBox(
                pose, new Vec2D(minD, minC), new Vec2D(maxD, maxC), mixed);
        }

        /// <summary>
        /// One turn about <paramref name="pivot"/>, then a move of the box centre to the given
        /// centre. Null centres keep that axis; 0 / null / null is the identity.
        /// </summary>
        public static FramePose MotionTo(
            SelectionBox box, Vec2D pivot, double turnDeg,
            double? centreX, double? centreY)
        {
            // The turn comes first and the move is measured from the turned centre, so the centre
            // lands exactly on the requested coordinates.
            var turn = turnDeg == 0 ? FramePose.Identity : FramePose.TurnAbout(pivot, turnDeg);
            var now = turn.Apply(box.Centre);
            // With no turn, a centre of (2,3) with centreX 5 and centreY null gives dx 3 and dy 0.
            var dx = centreX.HasValue ? centreX.Value - now.X : 0;
            var dy = centreY.HasValue ? centreY.Value - now.Y : 0;
            if (dx == 0 && dy == 0) { return turn; }
            return FramePose.Of(0, dx, dy).After(turn);
        }

        /// <summary>The turn from a current angle to a target angle: shortest way round.</summary>
        public static double TurnTo(double currentDeg, double targetDeg)
            => FramePose.NormalizeDeg(targetDeg - currentDeg);

        /// <summary>
        /// Set-to-angle across a selection: everything moves together, so each
        /// frame's root turns by the same SHORTEST amount to <paramref name="targetDeg"/>. Frames
        /// already there don't move.
        /// </summary>
        public static List<(HashSet<string> FrameMembers, FramePose Delta)> TurnsToAngle(
            GridBlueprint blueprint, IReadOnlySet<string> ids, double targetDeg,
            Vec2D? pivot, IReadOnlySet<string>? mirrored = null)
        {
            var byFrame = new Dictionary<string, HashSet<string>>();
            // order keeps the first-seen order from blueprint.Parts, so the turns come out in a
            // fixed order rather than in dictionary order.
            var order = new List<string>();
            foreach (var p in blueprint.Parts)
            {
                if (!ids.Contains(p.InstanceId)) { continue; }
                if (PartCatalog.Resolve(p) == null) { continue; }
                // Mirrored and ordinary parts of one frame form separate groups, because they read
                // their angle differently.
                var key = (mirrored != null && mirrored.Contains(p.InstanceId) ? "m|" : "|")
                    + p.FrameId;
                if (!byFrame.TryGetValue(key, out var set))
                {
                    set = new HashSet<string>();
                    byFrame[key] = set;
                    order.Add(key);
                }
                set.Add(p.InstanceId);
            }

            var turns = new List<(HashSet<string>, FramePose)>(order.Count);
            foreach (var key in order)
            {
                var members = byFrame[key];
                // The members share one frame, so the box is never mixed and the null active frame
                // goes unused.
                var box = BoxOf(blueprint, members, null);
                if (box == null) { continue; }

                // Mirrored reads against the mirroring, so all frames match across a mixed
                // selection: a +90 reflection reads as -90, hence target +90 means -90 there.
                var target = key[0] == 'm' ? FramePose.NormalizeDeg(-targetDeg) : targetDeg;
                var turn = TurnTo(box.Value.AngleDeg, target);
                // A turn this small means the group already sits at the target.
                if (Math.Abs(turn) < 1e-12) { continue; }
                // One frame turns about the selection centre; a mixed scope about each frame's centre.
                var about = order.Count == 1 && pivot is { } p ? p : box.Value.Centre;
                turns.Add((members, FramePose.TurnAbout(about, turn)));
            }
            return turns;
        }

        public static bool HasFreeAngles(
            GridBlueprint blueprint, IReadOnlySet<string> ids)
        {
            foreach (var p in blueprint.Parts)
            {
                if (p.FreeAngleDeg != 0 && ids.Contains(p.InstanceId)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Commits every free angle (turning the scope upright), keeping
        /// the vessel whole: a turn that would change a part's contacts is reverted.
        /// </summary>
        public static GridBlueprint ConvertFreeAngles(
            GridBlueprint blueprint, IReadOnlySet<string> ids, ICollection<string>? kept = null)
            => ConvertFreeAngles(blueprint, ids, null, kept);

        /// <summary>
        /// As above, but the two parts of a pair stay together: when either of them reverts, both
        /// leave the scope and the conversion runs again, until no pair is split.
        /// </summary>
        public static GridBlueprint ConvertFreeAngles(
            GridBlueprint blueprint, IReadOnlySet<string> ids,
            IReadOnlyList<(string Mover, string Partner)>? pairs, ICollection<string>? kept)
        {
            // Without pairs, one pass is enough.
            if (pairs == null || pairs.Count == 0) { return ConvertEach(blueprint, ids, kept); }
            var scope = new HashSet<string>(ids);
            List<string> reverted;
            GridBlueprint converted;
            bool dropped;
            // Each pass restarts from the original blueprint with a smaller scope, so dropped
            // parts keep their free angle. The scope only shrinks and a repeat needs a removal, so
            // the loop ends after at most ids.Count + 1 passes.
            do
            {
                reverted = new List<string>();
                converted = ConvertEach(blueprint, scope, reverted);
                dropped = false;
                foreach (var (mover, partner) in pairs)
                {
                    // A pair wholly out of scope has already been settled.
                    if (!scope.Contains(mover) && !scope.Contains(partner)) { continue; }
                    if (!reverted.Contains(mover) && !reverted.Contains(partner)) { continue; }
                    // One of the pair reverted: take both out of the scope.
                    dropped |= scope.Remove(mover) | scope.Remove(partner);
                }
            } while (dropped);
            // kept lists the last pass's reverts plus everything dropped. Parts without a free
            // angle in the input are left out.
            if (kept != null)
            {
                foreach (var id in ids)
                {
                    // Reverted, or dropped from the scope with its pair.
                    if (!reverted.Contains(id) && scope.Contains(id)) { continue; }
                    var g = blueprint.ByInstanceId(id);
                    if (g != null && g.FreeAngleDeg != 0) { kept.Add(id); }
                }
            }
            return converted;
        }

        /// <summary>
        /// The step under it, one part at a time. Verifying the selection as one would revert the
        /// whole selection the moment two turning parts shared it.
        /// </summary>
        private static GridBlueprint ConvertEach(
            GridBlueprint blueprint, IReadOnlySet<string> ids, ICollection<string>? kept)
        {
            if (!HasFreeAngles(blueprint, ids)) { return blueprint; }
            var turning = new List<string>();
            foreach (var p in blueprint.Parts)
            {
                // The list is gathered before any change, so later conversions never alter which
                // parts are visited.
                if (p.FreeAngleDeg != 0 && ids.Contains(p.InstanceId)
                    && PartCatalog.Resolve(p) != null)
                {
                    turning.Add(p.InstanceId);
                }
            }
            var current = blueprint;
            // This runs in sequence: each check uses the blueprint with earlier accepted turns
            // already applied. Blueprint order can therefore decide which of two touching parts
            // reverts.
            foreach (var id in turning)
            {
                var converted = ConvertOne(current, id);
                if (SameContacts(current, converted, id)) { current = converted; continue; }
                // A reverted part leaves current unchanged and keeps its free angle.
                kept?.Add(id);
            }
            return current;
        }

        /// <summary>
        /// Clears one part's free angle and turns the part by that angle about its craft centre.
        /// </summary>
        private static GridBlueprint ConvertOne(GridBlueprint blueprint, string id)
        {
            // Only ids gathered in ConvertEach arrive here, and those resolved there.
            var part = blueprint.ByInstanceId(id)!;
            var def = PartCatalog.Resolve(part)!;
            // The centre is taken from the blueprint before the free angle is cleared.
            var centre = PartFrameOps.CraftCentre(blueprint, part, def);
            var parts = new List<GridPart>(blueprint.Parts.Count);
            foreach (var p in blueprint.Parts)
            {
                parts.Add(p.InstanceId == id ? new GridPart(p) { FreeAngleDeg = 0 } : p);
            }
            return PartFrameOps.Place(
                blueprint.With(null, parts, null, null, null, null, false, null, null, null, null),
                new HashSet<string> { id }, FramePose.TurnAbout(centre, part.FreeAngleDeg));
        }

        /// <summary>
        /// The contacts a part has, by the OTHER part and the two faces, whether bonded and whether
        /// it is clipped.
        /// </summary>
        public static HashSet<(string Partner, int MyFace, int PartnerFace, bool Bonded, bool Clipped)>
            ContactsOf(GridBlueprint blueprint, string id)
        {
            // Each call builds a fresh graph of the whole blueprint, so SameContacts builds two
            // graphs per part.
            var graph = BlueprintContactGraph.Of(blueprint);
            var result = new HashSet<(string, int, int, bool, bool)>();
            if (!graph.IndexById.TryGetValue(id, out var part)) { return result; }
            foreach (var ci in graph.ContactIndicesForPart(part))
            {
                var c = graph.Contacts[ci];
                // The tuple is written from this part's side, so the same contact compares equal
                // whichever part the graph lists as A.
                var mine = c.A == part;
                var other = graph.Parts[mine ? c.B : c.A].Part.InstanceId;
                result.Add((other, mine ? c.AFace : c.BFace, mine ? c.BFace : c.AFace,
                    graph.FaceBonds(ci), c.Clipped));
            }
            return result;
        }

        /// <summary>
        /// Any gained or lost contact counts as different, as does any change of face, bond or
        /// clip.
        /// </summary>
        private static bool SameContacts(GridBlueprint before, GridBlueprint after, string id)
            => ContactsOf(before, id).SetEquals(ContactsOf(after, id));
    }

    /// <summary>
    /// Which separators fire together: those bonded across the same structures of
    /// non-separator parts.
    /// </summary>
    public static class SeparatorCoFire
    {
        /// <summary>
        /// The ids that should fire with <paramref name="separatorId"/>, itself included. For a
        /// separator bonded to at least two structures, every other separator bonded to exactly the
        /// same structures joins it; otherwise the result is just the part itself. An optional
        /// <paramref name="bondFilter"/> rules out bonds before anything else is decided.
        /// </summary>
        public static HashSet<string> GroupFor(
            GridBlueprint blueprint, string separatorId,
            VesselPartitioner.FaceBondPredicate? bondFilter = null)
        {
            // The part itself is always in the result, even when it is unknown or not a separator.
            var group = new HashSet<string> { separatorId };
            var sep = blueprint.ByInstanceId(separatorId);
            if (sep == null) { return group; }
            var def = PartCatalog.Resolve(sep);
            if (def == null || !def.ActsAsSeparator) { return group; }

            // Unresolved parts count as non-separators.
            var isSep = new Dictionary<string, bool>();
            foreach (var part in blueprint.Parts)
            {
                var d = PartCatalog.Resolve(part);
                isSep[part.InstanceId] = d != null && d.ActsAsSeparator;
            }

            // Structures of non-separators, the separators kept aside; edges records which
            // non-separators each separator is bonded to.
            var edges = new Dictionary<string, HashSet<string>>();
            // edges is filled while the predicate runs, so it is complete only after Partition
            // returns. Bonds the filter rejects neither join structures nor count as edges, and
            // separator-to-separator bonds are ignored as well.
            var atomsList = StructurePartition.Partition(blueprint,
                (aPart, aDef, aFace, bPart, bDef, bFace, pair) =>
                {
                    if (bondFilter != null &&
                        !bondFilter(aPart, aDef, aFace, bPart, bDef, bFace, pair))
                    {
                        return false;
                    }
                    var aSep = isSep[aPart.InstanceId];
                    var bSep = isSep[bPart.InstanceId];
                    if (aSep != bSep)
                    {
                        var (separator, nonSep) = aSep ? (aPart, bPart) : (bPart, aPart);
                        if (!edges.TryGetValue(separator.InstanceId, out var partners)) { edges[separator.InstanceId] = partners = new HashSet<string>(); }
                        partners.Add(nonSep.InstanceId);
                    }
                    // Only bonds between non-separators join structures.
                    return !aSep && !bSep;
                });
            var atomOf = new Dictionary<string, int>();
            for (var i = 0; i < atomsList.Count; i++) { foreach (var m in atomsList[i]) { atomOf[m] = i; } }

            // Separators bonded across the same structures (at least two) fire together.
            var hereSet = NeighbourAtoms(separatorId, edges, atomOf);
            // With one structure or none there is nothing to split across, so the separator fires
            // alone.
            if (hereSet.Count < 2) { return group; }
            foreach (var part in blueprint.Parts)
            {
                if (part.InstanceId == separatorId) { continue; }
                if (!isSep[part.InstanceId]) { continue; }
                var there = NeighbourAtoms(part.InstanceId, edges, atomOf);
                // The match must be exact: a separator that also touches a third structure, or
                // touches only one of the two, stays out.
                if (there.SetEquals(hereSet))
                {
                    group.Add(part.InstanceId);
                }
            }
            return group;
        }

        /// <summary>The structures a separator is bonded to.</summary>
        private static HashSet<int> NeighbourAtoms(
            string separatorId, Dictionary<string, HashSet<string>> edges,
            Dictionary<string, int> atomOf)
        {
            var atoms = new HashSet<int>();
            // A separator with no recorded bonds gives an empty set. Partners missing from atomOf
            // are skipped.
            if (edges.TryGetValue(separatorId, out var p))
            {
                foreach (var m in p) { if (atomOf.TryGetValue(m, out var a)) { atoms.Add(a); } }
            }
            return atoms;
        }
    }
}
