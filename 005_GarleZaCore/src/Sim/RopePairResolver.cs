/*
 * Turns the rope parts of a source blueprint into RopePair joints between vessels, and keeps
 * existing pairs valid. PairRopeSegments maps each part id to its vessel. For every rope it then
 * sets probe points just beyond both ends and resolves each end through CompoundEndpoint,
 * CellOwnerExcludingRopes and FaceOwner, which carry points between frames with InFrame and test
 * containment with CoversPoint. Resolved ends become anchors in each vessel's bounds-centred
 * space. PruneInvalidPairs drops pairs whose vessel or part has gone, and WithoutRopeParts gives a
 * memoised copy of a blueprint without ropes, with decals and stages filtered to the parts that
 * remain.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Verifies restored joint pairs and, for fresh builds, SourceBlueprint rope
/// segments (compound endpoints by id, loose ropes by the parts facing their ends).
/// </summary>
public static class RopePairResolver
{
    /// <summary>
    /// Distance in cells that probe points sit past a rope's ends; FaceOwner also uses it as the
    /// tolerance for an abutting edge and as the floor for the minimum overlap.
    /// </summary>
    private const double ProbeGapCells = 0.0001;

    public static void PruneInvalidPairs(WorldState world)
    {
        var pairs = world.RopePairs;
        // Walks backwards so RemoveAt never shifts an unvisited pair. A pair is removed when
        // either vessel id no longer resolves or either part id is missing from its vessel's
        // blueprint.
        for (var index = pairs.Count - 1; index >= 0; index--)
        {
            var pair = pairs[index];
            var a = world.ById(pair.VesselIdA);
            var b = world.ById(pair.VesselIdB);
            if (a is null || b is null || !HasEndpoint(a, pair.PartInstanceIdA) || !HasEndpoint(b, pair.PartInstanceIdB))
                pairs.RemoveAt(index);
        }
    }

    /// <summary>One RopePair per rope segment whose two ends resolve to two
    /// different parts owned by vessels. Endpoints: compound members first, then
    /// the part under the rope's end point, else the part facing the rope's end.
    /// Ropes whose ends resolve to no owned part are reported through
    /// danglingRopeIds.</summary>
    public static List<RopePair> PairRopeSegments(IReadOnlyList<Vessel> vessels, GridBlueprint sourceBlueprint,
        List<string>? danglingRopeIds = null)
    {
        // Maps part instance id to owning vessel; when two vessels list the same id, the later
        // vessel wins. Vessels without a blueprint add nothing, so ropes ending on their parts
        // come out dangling.
        var owner = new Dictionary<string, Vessel>();
        foreach (var vessel in vessels)
        {
            var bp = vessel.Blueprint;
            if (bp is not null)
                foreach (var part in bp.Parts) owner[part.InstanceId] = vessel;
        }
        var pairs = new List<RopePair>();
        foreach (var rope in sourceBlueprint.Parts)
        {
            var def = PartCatalog.Resolve(rope);
            // Non-rope parts and parts the catalogue cannot resolve are skipped.
            if (def?.Category != PartCategory.Rope) continue;
            var (gwCells, ghCells) = PartOrientation.CellSize(rope, def);
            long gw = gwCells, gh = ghCells;
            bool horizontalOnGrid = GarleZa.Core.Rocket.PartVariants.RopeAxisAlongWidth(def);
            // An odd Rotation turns the rope a quarter and swaps its axis: with RopeAxisAlongWidth
            // true, Rotation 0 or 2 gives horizontal and 1 or 3 gives vertical.
            bool horizontal = ((rope.Rotation & 1) == 0) == horizontalOnGrid;
            // Precise ropes use their placed rectangle; grid ropes use the rectangle spanned by
            // their true cells.
            var r = rope.Precise ? PartPlacement.RectCells(def, rope) : GridRopeRect(def, rope);
            double startGX, startGY, endGX, endGY;
            // Precise ropes probe ProbeGapCells beyond each end along the centre line of the
            // rectangle.
            if (rope.Precise)
            {
                if (horizontal)
                {
                    startGX = r.X - ProbeGapCells;
                    endGX = r.X + r.Item3 + ProbeGapCells;
                    startGY = endGY = r.Y + r.Item4 * 0.5;
                }
                else
                {
                    startGX = endGX = r.X + r.Item3 * 0.5;
                    startGY = r.Y - ProbeGapCells;
                    endGY = r.Y + r.Item4 + ProbeGapCells;
                }
            }
            else if (horizontal)
            {
                // Grid ropes probe half a cell beyond each end, at the centre of the neighbouring
                // cell. gh / 2 is integer division on long, so gh = 3 and gh = 2 both give GridY +
                // 1.5.
                startGX = rope.GridX - 0.5;
                endGX = rope.GridX + gw + 0.5;
                startGY = endGY = rope.GridY + gh / 2 + 0.5;
            }
            else
            {
                startGX = endGX = rope.GridX + gw / 2 + 0.5;
                startGY = rope.GridY - 0.5;
                endGY = rope.GridY + gh + 0.5;
            }
            // Each end first looks for a member of the rope's own compound, then for the non-rope
            // part covering the probe point.
            var idA = CompoundEndpoint(sourceBlueprint, rope, startGX, startGY)
                   ?? CellOwnerExcludingRopes(sourceBlueprint, startGX, startGY, rope.FrameId);
            var idB = CompoundEndpoint(sourceBlueprint, rope, endGX, endGY)
                   ?? CellOwnerExcludingRopes(sourceBlueprint, endGX, endGY, rope.FrameId);
            bool trueGeometry = rope.Precise;
            // When the point lookups fail, FaceOwner searches for a part abutting that end;
            // anyCandidate lets grid-placed parts in the rope's frame qualify only for precise
            // ropes.
            idA ??= FaceOwner(sourceBlueprint, rope, r, horizontal, farEnd: false, anyCandidate: trueGeometry);
            idB ??= FaceOwner(sourceBlueprint, rope, r, horizontal, farEnd: true, anyCandidate: trueGeometry);
            // An end with no part, or with a part no vessel owns, reports the rope as dangling and
            // adds no pair.
            if (idA is null || idB is null
                || !owner.TryGetValue(idA, out var a)
                || !owner.TryGetValue(idB, out var b))
            {
                danglingRopeIds?.Add(rope.InstanceId);
                continue;
            }
            // Both ends on the same part make no joint, and such ropes are not reported as
            // dangling.
            if (idA == idB) continue;
            // Anchors sit exactly on the ends of the rope's rectangle, centred across its axis,
            // not at the probe points.
            var anchorGridA = horizontal ? (r.X, r.Y + r.Item4 * 0.5) : (r.X + r.Item3 * 0.5, r.Y);
            var anchorGridB = horizontal ? (r.X + r.Item3, r.Y + r.Item4 * 0.5) : (r.X + r.Item3 * 0.5, r.Y + r.Item4);
            var anchorA = AnchorLocalFor(a, sourceBlueprint, rope, idA, anchorGridA.Item1, anchorGridA.Item2);
            var anchorB = AnchorLocalFor(b, sourceBlueprint, rope, idB, anchorGridB.Item1, anchorGridB.Item2);
            // A vessel without Physics yields no anchor, and the rope is dropped without a
            // dangling report.
            if (anchorA is null || anchorB is null) continue;
            // MaxLength scales the catalogue RopeLengthMetres by the placed span over the
            // definition's Width or Height along its grid axis: length 3, span 4 and extent 2 give
            // 6. Without a catalogue length the span itself is used.
            pairs.Add(new RopePair
            {
                VesselIdA = a.Id, PartInstanceIdA = idA, VesselIdB = b.Id, PartInstanceIdB = idB,
                AnchorLocalA = anchorA.Value, AnchorLocalB = anchorB.Value,
                MaxLength = def.RopeLengthMetres > 0
                    ? def.RopeLengthMetres * RopeSpanMetres(rope, def, horizontal) / (horizontalOnGrid ? def.Width : def.Height)
                    : RopeSpanMetres(rope, def, horizontal),
                Stiffness = def.Rope?.StiffnessNewtonsPerMetre,
                Damping = def.Rope?.DampingNewtonsPerMetrePerSec,
            });
        }
        return pairs;
    }

    /// <summary>Rope-free projection of a blueprint, memoised.</summary>
    private static readonly BlueprintMemo<GridBlueprint> RopelessCache =
        new(StripRopeParts, false, false);

    /// <summary>
    /// Returns the memoised ropeless projection, which StripRopeParts computes on a miss.
    /// </summary>
    public static GridBlueprint WithoutRopeParts(GridBlueprint source)
        => RopelessCache.Get(source);

    private static GridBlueprint StripRopeParts(GridBlueprint source)
    {
        // When filtering would change nothing, the source instance itself is returned instead of a
        // rebuilt copy.
        if (AlreadyRopeless(source)) return source;
        return FilteredWithoutRopes(source);
    }

    /// <summary>
    /// Keeps every part whose category is not Rope, including parts the catalogue cannot resolve,
    /// then filters decals and stages down to the kept instance ids.
    /// </summary>
    internal static GridBlueprint FilteredWithoutRopes(GridBlueprint source)
    {
        var kept = new List<GridPart>();
        foreach (var part in source.Parts)
            if (PartCatalog.Resolve(part)?.Category != PartCategory.Rope) kept.Add(part);
        var ids = BlueprintSurgery.IdSet(kept);
        var stages = StageOps.FilterTo(source.Stages, ids);
        return source.With(parts: kept, decals: BlueprintSurgery.FilterDecals(source, ids), stages: stages);
    }

    /// <summary>Whether stripping rope parts would change nothing.</summary>
    internal static bool AlreadyRopeless(GridBlueprint source)
    {
        // Returns false on the first sign that filtering could alter the blueprint, so
        // StripRopeParts rebuilds instead of reusing the source.
        var parts = source.Parts;
        foreach (var part in parts)
            if (PartCatalog.Resolve(part)?.Category == PartCategory.Rope) return false;
        // With no parts, any decal or stage makes the blueprint count as changeable.
        if (parts.Count == 0) return source.Decals.Count == 0 && source.Stages.Count == 0;
        var decals = source.Decals;
        for (int i = 0; i < decals.Count; i++)
        {
            var targets = decals[i].TargetPartInstanceIds;
            // A decal with a null target list is left alone; an empty list, or any target not
            // found in the blueprint, returns false.
            if (targets is null) continue;
            if (targets.Count == 0) return false;
            for (int j = 0; j < targets.Count; j++)
                if (source.ByInstanceId(targets[j]) is null) return false;
        }
        var stages = source.Stages;
        for (int i = 0; i < stages.Count; i++)
        {
            var stage = stages[i];
            // Stage checks: an empty stage without SAS calibration, part ids missing from the
            // blueprint, action keys outside the stage's ids, off ids outside the ids or also
            // holding an action, and force-on ids outside the ids, holding an action or also off.
            if (stage.PartIds.Count == 0 && stage.SasCalibration is null) return false;
            var ids = new HashSet<string>(stage.PartIds);
            foreach (var id in ids)
                if (source.ByInstanceId(id) is null) return false;
            foreach (var key in stage.Actions.Keys)
                if (!ids.Contains(key)) return false;
            foreach (var off in stage.OffIds)
                if (!ids.Contains(off) || stage.Actions.ContainsKey(off)) return false;
            foreach (var force in stage.ForceOnIds)
                if (!ids.Contains(force) || stage.Actions.ContainsKey(force) || stage.OffIds.Contains(force)) return false;
        }
        return true;
    }

    /// <summary>For a rope in a compound: the compound's non-rope member whose
    /// geometry covers the given point (in the rope's frame).</summary>
    private static string? CompoundEndpoint(GridBlueprint blueprint, GridPart rope, double x, double y)
    {
        // Only ropes with a compound root are searched here. Members are tried in list order and
        // the first covering one wins; definitions with Rope data are skipped, so other rope
        // segments never become endpoints.
        if (rope.CompoundRootId is null) return null;
        for (var index = 0; index < blueprint.Parts.Count; index++)
        {
            var member = blueprint.Parts[index];
            if (member.CompoundRootId != rope.CompoundRootId) continue;
            var def = PartCatalog.Resolve(member);
            if (def is null || def.Rope is not null) continue;
            var p = InFrame(blueprint, rope.FrameId, member.FrameId, x, y);
            if (CoversPoint(member, def, p.X, p.Y)) return member.InstanceId;
        }
        return null;
    }

    private static bool CoversPoint(GridPart part, PartDef def, double x, double y)
    {
        // Intervals are half-open: a grid part at GridX 2 with width 3 covers x from 2 up to, but
        // excluding, 5.
        if (part.Precise)
        {
            var r = PartPlacement.RectCells(def, part);
            return x >= r.X && x < r.X + r.Item3 && y >= r.Y && y < r.Y + r.Item4;
        }
        var (width, height) = PartOrientation.CellSize(part, def);
        return x >= part.GridX && x < part.GridX + width && y >= part.GridY && y < part.GridY + height;
    }

    /// <summary>A rope-only CC component: at least one rope, every part a rope.</summary>
    public static bool IsRopeOnlyComponent(GridBlueprint source, HashSet<string> component)
    {
        // Component ids that are not parts of source are ignored; if none match, or the component
        // is empty, the result is false.
        bool any = false;
        foreach (var part in source.Parts)
        {
            if (!component.Contains(part.InstanceId)) continue;
            any = true;
            if (PartCatalog.Resolve(part)?.Category != PartCategory.Rope) return false;
        }
        return any;
    }

    /// <summary>A rope's rectangle in cells, from its true cell span.</summary>
    private static (double X, double Y, double Width, double Height) GridRopeRect(PartDef def, GridPart rope)
    {
        // Width and height are max minus min of the span, e.g. MinX 2 and MaxX 6 give width 4.
        var cells = PartPlacement.TrueCellSpan(def, rope);
        double startX = cells.MinX, startY = cells.MinY, endX = cells.MaxX, endY = cells.MaxY;
        return (startX, startY, endX - startX, endY - startY);
    }

    private static double RopeSpanMetres(GridPart rope, PartDef def, bool horizontal)
    {
        var (widthMetres, heightMetres) = PartOrientation.EffectiveMetres(def, rope);
        // An odd Rotation swaps which effective dimension lies east and which south; the rope's
        // axis then picks one.
        bool turned = (rope.Rotation & 1) == 1;
        double eastReach = turned ? heightMetres : widthMetres;
        double southReach = turned ? widthMetres : heightMetres;
        return horizontal ? eastReach : southReach;
    }

    /// <summary>The last non-rope part covering a point given in the rope's
    /// frame, the point being carried into each part's own frame first.</summary>
    private static string? CellOwnerExcludingRopes(GridBlueprint bp, double x, double y, string frameId)
    {
        // Scans from the end of the part list, so where parts overlap the later one wins;
        // unresolvable parts and ropes are skipped.
        for (int i = bp.Parts.Count - 1; i >= 0; --i)
        {
            var member = bp.Parts[i];
            var def = PartCatalog.Resolve(member);
            if (def is null || def.Category == PartCategory.Rope) continue;
            var p = InFrame(bp, frameId, member.FrameId, x, y);
            if (CoversPoint(member, def, p.X, p.Y)) return member.InstanceId;
        }
        return null;
    }

    /// <summary>The part facing one end of a rope. In another frame: the part
    /// covering a point just past that end. In the rope's frame: a part whose
    /// edge abuts the end and whose extent across the rope's axis overlaps the
    /// rope by more than a sliver.</summary>
    private static string? FaceOwner(GridBlueprint bp, GridPart rope,
        (double X, double Y, double W, double H) r, bool horizontal, bool farEnd, bool anyCandidate)
    {
        double endpointTolerance = ProbeGapCells;
        // The minimum overlap is half the rope's thinner side, capped just under 0.05 cells and
        // never below ProbeGapCells: W 4 and H 0.2 hit the cap; H 0.00005 gives 0.000025, which is
        // raised to 0.0001.
        double minimumOverlap = Math.Min(0.049999999999999996, 0.5 * Math.Min(r.W, r.H));
        minimumOverlap = Math.Max(minimumOverlap, endpointTolerance);

        for (int i = bp.Parts.Count - 1; i >= 0; --i)
        {
            var pi = bp.Parts[i];
            // Scans from the end of the list like CellOwnerExcludingRopes, skipping the rope
            // itself and all rope parts.
            if (pi.InstanceId == rope.InstanceId) continue;
            var def = PartCatalog.Resolve(pi);
            if (def is null || def.Category == PartCategory.Rope) continue;
            // Parts in another frame get only a point test just past the end, because their edges
            // cannot be compared on the rope's axes.
            if (pi.FrameId != rope.FrameId)
            {
                double probe = farEnd ? ProbeGapCells : -ProbeGapCells;
                double endpointX = horizontal
                    ? r.X + (farEnd ? r.W : 0) + probe
                    : r.X + r.W * 0.5;
                double endpointY = horizontal
                    ? r.Y + r.H * 0.5
                    : r.Y + (farEnd ? r.H : 0) + probe;
                var endpoint = InFrame(bp, rope.FrameId, pi.FrameId, endpointX, endpointY);
                if (CoversPoint(pi, def, endpoint.X, endpoint.Y)) return pi.InstanceId;
                continue;
            }
            // In the rope's frame, grid-placed parts are considered only when anyCandidate is set.
            if (!anyCandidate && !pi.Precise)
                continue;
            var pr = PartPlacement.RectCells(def, pi);
            double ax, aw, lo, hi, clo, chi, plo, phi;
            // Projects both rectangles onto the rope's axis (ax, aw, lo, hi) and its cross axis
            // (clo, chi for the rope; plo, phi for the part), so one test serves both
            // orientations.
            if (horizontal) { ax = pr.X; aw = pr.Item3; lo = r.X; hi = r.X + r.W; clo = r.Y; chi = r.Y + r.H; plo = pr.Y; phi = pr.Y + pr.Item4; }
            else { ax = pr.Y; aw = pr.Item4; lo = r.Y; hi = r.Y + r.H; clo = r.X; chi = r.X + r.W; plo = pr.X; phi = pr.X + pr.Item3; }
            // At the far end the part's leading edge must meet the rope's end; at the near end the
            // part's trailing edge must meet the rope's start. Example: a horizontal rope over x
            // 2..6 and a part over x 6..8 abut at the far end.
            double pos = farEnd ? hi : lo;
            double end = farEnd ? ax : ax + aw;
            if (Math.Abs(end - pos) > endpointTolerance) continue;             // abutting nothing: free-floating relative to this rope
            double overlap = Math.Min(chi, phi) - Math.Max(clo, plo);          // too small → the part is beside the rope, not facing its end
            // Example: a rope spanning 1.0..1.2 across its axis and a part spanning 1.17..3
            // overlap by 0.03, below the cap, so that part is passed over.
            if (overlap < minimumOverlap) continue;
            return pi.InstanceId;
        }
        return null;
    }

    /// <summary>A position expressed in another frame, for cross-frame
    /// containment checks, through both frames' poses in cells.</summary>
    private static Vec2D InFrame(GridBlueprint blueprint, string from, string to, double x, double y)
    {
        var point = new Vec2D(x, y);
        // In the same frame the point is returned unchanged; otherwise the source frame's pose
        // carries it out and the inverse of the target frame's pose carries it in.
        if (from == to) return point;
        var toPose = blueprint.PoseOfFrame(to).InCells();
        var fromPose = blueprint.PoseOfFrame(from).InCells();
        return toPose.ApplyInverse(fromPose.Apply(point));
    }

    /// <summary>An endpoint anchor in the owning vessel's local space, relative
    /// to the centre of its physics bounds.</summary>
    private static Vec2D? AnchorLocalFor(Vessel vessel,
        GridBlueprint source, GridPart rope, string ownerId, double gridX, double gridY)
    {
        var physics = vessel.Physics;
        // A vessel without physics gives null, which makes PairRopeSegments drop the rope.
        if (physics is null) return null;
        // Line coordinates convert directly at a nominal block scale; anchors
        // are then mapped into the owner's bounds-centred local space.
        const double nominal = 0.2;
        var owner = source.ByInstanceId(ownerId);
        // The anchor is taken in the owner part's frame, scaled by 0.2 per cell, then offset by
        // the bounding-box centre: grid point (10, 5) becomes (2, 1), and with bounds (0, 0) to
        // (4, 4) the anchor is (0, -1).
        var point = InFrame(source, rope.FrameId, owner.FrameId, gridX, gridY) * nominal;
        var centre = new Vec2D(
            (physics.BboxMin.X + physics.BboxMax.X) * 0.5,
            (physics.BboxMin.Y + physics.BboxMax.Y) * 0.5);
        return point - centre;
    }

    /// <summary>
    /// A vessel with no blueprint cannot be checked, so its endpoints are treated as present.
    /// </summary>
    private static bool HasEndpoint(Vessel vessel, string partInstanceId)
        => vessel.Blueprint is null || vessel.Blueprint.ByInstanceId(partInstanceId) is not null;
}
