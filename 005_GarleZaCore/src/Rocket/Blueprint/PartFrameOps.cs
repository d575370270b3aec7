using System.Globalization;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Placing, rotating, flipping and collapsing part frames.
///
/// A <b>section</b> is the parts sharing one frame id; they are placed by that
/// <see cref="BlueprintFrame"/>'s pose. The <b>craft</b> is the parts with no frame id.
/// </summary>
public static class PartFrameOps
{
    /// <summary>
    /// Largest deviation, in degrees, from a multiple of 90° that is still treated as a
    /// quarter turn.
    /// </summary>
    public const double QuarterTurnToleranceDeg = 1e-07;

    /// <summary>Angle tolerance, in degrees, when looking for a mirrored twin frame.</summary>
    private const double MirrorTwinToleranceDeg = 1e-06;

    /// <summary>Offset tolerance, in metres, when looking for a mirrored twin frame.</summary>
    private const double MirrorTwinToleranceMetres = 1e-06;

    /// <summary>Grid-cell remainder below this is translation error, not a shifted decal (a cell is 0.2).</summary>
    private const double DecalCellEpsilon = 1e-09;

    /// <summary>Rotates the parts in <paramref name="ids"/> by <paramref name="angleDeg"/> about <paramref name="pivotMetres"/>.</summary>
    public static GridBlueprint Turn(
        GridBlueprint blueprint,
        IReadOnlySet<string> ids,
        Vec2D pivotMetres,
        double angleDeg)
    {
        return Place(blueprint, ids, FramePose.TurnAbout(pivotMetres, angleDeg));
    }

    /// <summary>Translates the parts in <paramref name="ids"/> by <paramref name="dxMetres"/>, <paramref name="dyMetres"/> (metres, y up).</summary>
    public static GridBlueprint Move(
        GridBlueprint blueprint,
        IReadOnlySet<string> ids,
        double dxMetres,
        double dyMetres)
    {
        return Place(blueprint, ids, FramePose.Of(0.0, dxMetres, dyMetres));
    }

    /// <summary>
    /// Applies a rigid <paramref name="motion"/> (in metres, y up) to the parts in
    /// <paramref name="ids"/>.
    ///
    /// A frame whose parts all move is carried along by <paramref name="motion"/>. A frame
    /// that only partly moves keeps its pose for the parts that stay, and the moving parts
    /// get a fresh frame carried by <paramref name="motion"/>. Moving craft parts (no frame
    /// id) puts them in a new frame at the motion's pose. Decals riding the moved parts
    /// follow them to their new frame. The result is canonicalized.
    /// </summary>
    public static GridBlueprint Place(GridBlueprint blueprint, IReadOnlySet<string> ids, FramePose motion)
    {
        // An empty selection or an identity motion returns the same blueprint instance, without
        // canonicalizing it.
        if (ids.Count == 0 || motion.IsIdentity)
        {
            return blueprint;
        }
        var total = new Dictionary<string, int>();
        var moving = new Dictionary<string, int>();
        var rootMoving = false;
        foreach (var part in blueprint.Parts)
        {
            var inIds = ids.Contains(part.InstanceId);
            if (part.FrameId is not { } frameId)
            {
                rootMoving |= inIds;
            }
            else
            {
                total[frameId] = total.GetValueOrDefault(frameId) + 1;
                if (inIds)
                {
                    moving[frameId] = moving.GetValueOrDefault(frameId) + 1;
                }
            }
        }
        // This also returns unchanged when none of the ids names a part.
        if (!rootMoving && moving.Count == 0)
        {
            return blueprint;
        }

        var frames = new List<BlueprintFrame>(blueprint.Frames.Count + 1);
        var taken = new HashSet<string>();
        foreach (var frame in blueprint.Frames) taken.Add(frame.Id);
        // Each touched frame's part group resolves to a frame: itself, or a fresh one.
        var landing = new Dictionary<string, string>();
        foreach (var frame in blueprint.Frames)
        {
            if (!moving.TryGetValue(frame.Id, out var count))
            {
                frames.Add(frame);
                continue;
            }
            var carried = Framed(frame.Id, motion.After(frame.Pose));
            // All of the frame's parts move, so the frame keeps its id and takes the carried pose.
            // Its parts and decals need no re-pointing.
            if (count == total[frame.Id])
            {
                frames.Add(carried);
                landing[frame.Id] = frame.Id;
            }
            else
            {
                // Partly moved: the original frame stays for the parts left behind, and the moved
                // parts go to a fresh frame with the carried pose.
                frames.Add(frame);
                var splitId = NewId(taken);
                frames.Add(Framed(splitId, motion.After(frame.Pose)));
                landing[frame.Id] = splitId;
            }
        }
        // Craft parts have no frame pose to compose with, so their new frame takes the motion
        // itself. Below, they find it through the fallback key used for parts with no frame id.
        if (rootMoving)
        {
            var craftId = NewId(taken);
            frames.Add(Framed(craftId, motion));
            landing[""] = craftId;
        }
        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var part in blueprint.Parts)
        {
            // Only selected parts whose landing frame differs from their current one are rebuilt.
            // Parts of a wholly carried frame keep their id.
            parts.Add(ids.Contains(part.InstanceId)
                && landing.TryGetValue(part.FrameId ?? "", out var landedId)
                && landedId != part.FrameId
                    ? new GridPart(part) { FrameId = landedId }
                    : part);
        }
        // Canonical folds any frame that ends on a quarter turn back into the craft grid.
        return Canonical(blueprint.With(parts: parts, decals: DecalsWithParts(blueprint, ids, landing), frames: frames));
    }

    /// <summary>
    /// Mirrors <paramref name="blueprint"/>'s parts in <paramref name="ids"/> about the
    /// vertical or horizontal axis at <paramref name="axisSumCells"/> half cells. The frames
    /// of the flipped parts are mirrored too: a frame whose parts all flip is replaced by its
    /// mirror, while a partly flipped frame keeps its pose for the parts that stay and the
    /// flipped parts land in a mirrored twin frame. Nothing changes when a selected part has
    /// no catalog definition.
    /// </summary>
    /// <param name="blueprint">The authoring blueprint; <paramref name="ids"/> are its parts' instance ids.</param>
    public static GridBlueprint Flip(GridBlueprint blueprint, IReadOnlySet<string> ids, bool vertical, long axisSumCells)
    {
        if (ids.Count == 0)
        {
            return blueprint;
        }
        var total = new Dictionary<string, int>();
        var moving = new Dictionary<string, int>();
        var selected = false;
        foreach (var part in blueprint.Parts)
        {
            var inIds = ids.Contains(part.InstanceId);
            if (inIds)
            {
                // One selected part without a definition cancels the whole flip before anything is
                // built.
                if (PartCatalog.Resolve(part) is null)
                {
                    return blueprint;
                }
                selected = true;
            }
            if (part.FrameId is { } frameId)
            {
                total[frameId] = total.GetValueOrDefault(frameId) + 1;
                if (inIds)
                {
                    moving[frameId] = moving.GetValueOrDefault(frameId) + 1;
                }
            }
        }
        if (!selected)
        {
            return blueprint;
        }
        // Axis position in metres: axisSumCells counts half cells of 0.2 m.
        var axis = axisSumCells * 0.2 * 0.5;
        var frames = new List<BlueprintFrame>(blueprint.Frames.Count + moving.Count);
        var taken = new HashSet<string>();
        foreach (var frame in blueprint.Frames) taken.Add(frame.Id);
        // Old frame id → frame id the flipped parts land in.
        var landing = new Dictionary<string, string>();
        foreach (var frame in blueprint.Frames)
        {
            if (!moving.TryGetValue(frame.Id, out var count))
            {
                frames.Add(frame);
                continue;
            }
            var isWhole = count == total[frame.Id];
            var twinId = isWhole ? frame.Id : NewId(taken);
            // A split frame keeps its pose for the parts that stay.
            if (!isWhole)
            {
                frames.Add(frame);
            }
            var pose = vertical
                ? frame.Pose.MirroredAboutY(axis)
                : frame.Pose.MirroredAboutX(axis);
            // Mirroring reverses the turning sense, so the angle is negated under either axis. A
            // whole flip reuses the frame's id, replacing the original.
            frames.Add(new BlueprintFrame
            {
                Id = twinId,
                AngleDeg = FramePose.NormalizeDeg(-frame.AngleDeg),
                OffsetXMetres = pose.OffsetX,
                OffsetYMetres = pose.OffsetY,
            });
            landing[frame.Id] = twinId;
        }
        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var part in blueprint.Parts)
        {
            if (!ids.Contains(part.InstanceId))
            {
                parts.Add(part);
                continue;
            }
            var def = PartCatalog.Resolve(part)!;
            var flipped = vertical
                ? GridBlueprintMirror.VerticalPart(part, def, 0L, axisSumCells)
                : GridBlueprintMirror.HorizontalPart(part, def, 0L, axisSumCells);
            // Craft parts (no frame id) are mirrored in place and stay frameless. Place gives them
            // a new frame instead.
            if (part.FrameId is { } frameId && landing.TryGetValue(frameId, out var landedId) && landedId != frameId)
            {
                flipped = new GridPart(flipped) { FrameId = landedId };
            }
            parts.Add(flipped);
        }
        return Canonical(blueprint.With(parts: parts, decals: DecalsFlippedWithParts(
            blueprint, parts, ids, landing, vertical, axisSumCells), frames: frames));
    }

    /// <summary>
    /// Decals on a frame touched by <see cref="Flip"/>: those on a wholly flipped frame and
    /// those riding the selection are flipped — following their anchor part when it was
    /// flipped, otherwise mirrored about the axis — and moved to the landing frame.
    /// </summary>
    private static IReadOnlyList<Decal.Decal> DecalsFlippedWithParts(
        GridBlueprint blueprint,
        IReadOnlyList<GridPart> parts,
        IReadOnlySet<string> ids,
        Dictionary<string, string> landing,
        bool vertical,
        long axisSumCells)
    {
        // Starts from the decals as FollowAnchors returns them for the flipped parts. Decals on
        // touched frames are then replaced below.
        var updated = DecalTargets.FollowAnchors(blueprint, parts);
        List<Decal.Decal>? moved = null;
        for (var i = 0; i < blueprint.Decals.Count; i++)
        {
            var decal = blueprint.Decals[i];
            if (decal.FrameId is not { } fid || !landing.TryGetValue(fid, out var twinId))
            {
                continue;
            }
            // On a split frame, only decals riding the selection move to the twin. On a wholly
            // flipped frame, every decal flips with it.
            if (twinId != fid && !RidesOn(decal, ids))
            {
                continue;
            }
            Decal.Decal updatedDecal;
            // An anchored decal takes its anchor's flipped result. Decals without a selected
            // anchor are mirrored about the axis themselves.
            if (decal.AnchorPartInstanceId is { } anchor && ids.Contains(anchor))
            {
                updatedDecal = updated[i];
            }
            else
            {
                updatedDecal = DecalGroupTransform.FlipAbout(decal, vertical, axisSumCells);
            }
            // The list is copied only once some decal actually changes.
            moved ??= new(updated);
            moved[i] = twinId == fid ? updatedDecal : new Decal.Decal(updatedDecal) { FrameId = twinId };
        }
        return moved ?? updated;
    }

    /// <summary>
    /// Decals riding the moved selection re-point to their frame's landing frame. Null when
    /// no decal changed.
    /// </summary>
    private static IReadOnlyList<Decal.Decal>? DecalsWithParts(
        GridBlueprint blueprint,
        IReadOnlySet<string> ids,
        Dictionary<string, string> landing)
    {
        List<Decal.Decal>? moved = null;
        for (var i = 0; i < blueprint.Decals.Count; i++)
        {
            var decal = blueprint.Decals[i];
            // Decals of a wholly carried frame already move with that frame. Only riding decals
            // whose landing frame differs are re-pointed. Craft decals use the same fallback key
            // as craft parts.
            if (landing.TryGetValue(decal.FrameId ?? "", out var landed)
                && landed != decal.FrameId
                && RidesOn(decal, ids))
            {
                moved ??= new(blueprint.Decals);
                moved[i] = new Decal.Decal(decal) { FrameId = landed };
            }
        }
        return moved;
    }

    /// <summary>
    /// Whether the decal rides the selection: its anchor part is in <paramref name="ids"/>,
    /// or, without an anchor, all its target parts are. A decal with neither rides nothing.
    /// </summary>
    private static bool RidesOn(Decal.Decal decal, IReadOnlySet<string> ids)
    {
        // An anchor decides on its own, even when target parts are also listed.
        if (decal.AnchorPartInstanceId is { } anchor)
        {
            return ids.Contains(anchor);
        }
        // Every target must be selected. A missing or empty target list rides nothing.
        if (decal.TargetPartInstanceIds is { Count: > 0 } quorum)
        {
            foreach (var id in quorum)
            {
                if (!ids.Contains(id))
                {
                    return false;
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The first other frame whose pose matches <paramref name="frameId"/>'s pose mirrored
    /// about x = <paramref name="axisXMetres"/>, within <see cref="MirrorTwinToleranceDeg"/>
    /// and <see cref="MirrorTwinToleranceMetres"/>; null if there is none.
    /// </summary>
    public static string? MirrorTwinFrame(GridBlueprint blueprint, string frameId, double axisXMetres)
    {
        var target = blueprint.PoseOfFrame(frameId).MirroredAboutX(axisXMetres);
        foreach (var frame in blueprint.Frames)
        {
            // The frame itself is skipped, and the first match in frame order wins. The angle
            // difference is normalized before it is compared.
            if (frame.Id == frameId
                || Math.Abs(FramePose.NormalizeDeg(frame.AngleDeg - target.AngleDeg)) > MirrorTwinToleranceDeg
                || Math.Abs(frame.OffsetXMetres - target.OffsetX) > MirrorTwinToleranceMetres
                || Math.Abs(frame.OffsetYMetres - target.OffsetY) > MirrorTwinToleranceMetres)
            {
                continue;
            }
            return frame.Id;
        }
        return null;
    }

    /// <summary>
    /// Drops unused frames (see <see cref="PartFrames.DropUnused"/>), then folds every
    /// unpinned quarter-turn frame into the craft grid, rebuilding its parts and decals
    /// without a frame.
    /// </summary>
    public static GridBlueprint Canonical(GridBlueprint blueprint)
    {
        // Unused frames are dropped first, so only frames that still hold parts get folded.
        blueprint = PartFrames.DropUnused(blueprint);
        if (blueprint.Frames.Count == 0)
        {
            return blueprint;
        }

        HashSet<string>? rotated = null;
        foreach (var frame in blueprint.Frames)
        {
            // Pinned frames keep their own pose even at an exact quarter turn.
            if (PartFrames.IsPinned(frame.Id))
            {
                continue;
            }
            if (QuarterTurns(frame.AngleDeg) is not null)
            {
                (rotated ??= []).Add(frame.Id);
            }
        }
        if (rotated is null)
        {
            return blueprint;
        }

        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var part in blueprint.Parts)
        {
            // Poses are read from the blueprint as it was before folding, while the folded frames
            // still exist.
            parts.Add(part.FrameId is not { } frameId || !rotated.Contains(frameId)
                ? part
                : OnCraftGrid(part, blueprint.PoseOfFrame(frameId)));
        }

        var frames = new List<BlueprintFrame>(blueprint.Frames.Count);
        foreach (var frame in blueprint.Frames)
        {
            if (!rotated.Contains(frame.Id))
            {
                frames.Add(frame);
            }
        }

        List<Decal.Decal>? decals = null;
        for (var i = 0; i < blueprint.Decals.Count; i++)
        {
            var decal = blueprint.Decals[i];
            if (decal.FrameId is { } frameId && rotated.Contains(frameId))
            {
                (decals ??= new(blueprint.Decals))[i] = OnCraftGrid(decal, blueprint.PoseOfFrame(frameId));
            }
        }

        // The recursive pass runs DropUnused again on the folded result. Every unpinned
        // quarter-turn frame was removed above, so this pass folds nothing and returns.
        return Canonical(blueprint.With(parts: parts, decals: decals, frames: frames));
    }

    /// <summary>
    /// Rebuilds a decal in the frameless craft grid: its cell block is turned by the pose's
    /// quarter turns, shifted by the pose offset and split into whole cells and a sub-cell
    /// remainder.
    /// </summary>
    private static Decal.Decal OnCraftGrid(Decal.Decal decal, FramePose pose)
    {
        var quarterTurns = QuarterTurns(pose.AngleDeg).GetValueOrDefault();
        var originX = decal.GridX + decal.SubX;
        var originY = decal.GridY + decal.SubY;
        var farX = originX + decal.GridEffW;
        var farY = originY + decal.GridEffH;
        for (var i = 0; i < quarterTurns; i++)
        {
            (originX, originY, farX, farY) = (
                Math.Min(originY, farY), Math.Min(-originX, -farX),
                Math.Max(originY, farY), Math.Max(-originX, -farX));
        }
        // Metres become cells at 0.2 m per cell. Example: an offset of 0.5 m is 2.5 cells.
        var offsetX = pose.OffsetX / 0.2;
        var offsetY = pose.OffsetY / 0.2;
        var x = originX + offsetX;
        var y = originY + offsetY;
        // The epsilon keeps a value like 2.9999999999 from flooring to 2. Its remainder is then
        // slightly negative, and CellRemainder turns it into 0.
        var floorX = (long)Math.Floor(x + DecalCellEpsilon);
        var floorY = (long)Math.Floor(y + DecalCellEpsilon);
        // Addition binds tighter than &, so the rotation is (Rotation + quarterTurns) mod 4.
        // Example: 3 + 2 gives 1.
        return new Decal.Decal(decal.With(
            gridX: floorX,
            gridY: floorY,
            rotation: decal.Rotation + quarterTurns & 3,
            subX: CellRemainder(x - floorX),
            subY: CellRemainder(y - floorY))) { FrameId = null };
    }

    /// <summary>One decal translated by <paramref name="dxMetres"/>, <paramref name="dyMetres"/>, keeping its frame.</summary>
    public static Decal.Decal TranslatedDecal(Decal.Decal decal, double dxMetres, double dyMetres) =>
        new(OnCraftGrid(decal, FramePose.Of(0.0, dxMetres, dyMetres))) { FrameId = decal.FrameId };

    /// <summary>
    /// Remainders under the epsilon, including the slightly negative ones left by the floor above,
    /// become 0.
    /// </summary>
    private static double CellRemainder(double remainder)
        => remainder < DecalCellEpsilon ? 0.0 : remainder;

    /// <summary>
    /// Whole quarter turns (0–3) of an angle that is a multiple of 90° within
    /// <see cref="QuarterTurnToleranceDeg"/>, or null otherwise.
    /// </summary>
    public static int? QuarterTurns(double angleDeg)
    {
        var halves = angleDeg / 90.0;
        var quarters = Math.Round(halves);
        // The deviation is scaled back to degrees so it can be compared with
        // QuarterTurnToleranceDeg directly.
        if (Math.Abs(halves - quarters) * 90.0 > QuarterTurnToleranceDeg)
        {
            return null;
        }
        // Negative counts map into 0–3. Example: −90° gives −1, then 3; 450° gives 5, then 1.
        return (int)quarters % 4 is var turns && turns < 0 ? turns + 4 : turns;
    }

    /// <summary>
    /// Rebuilds a part in the frameless craft grid: it is turned in quarter steps and
    /// translated by the pose offset. A part without a definition only has its rotation
    /// and origin moved.
    /// </summary>
    private static GridPart OnCraftGrid(GridPart part, FramePose pose)
    {
        var def = PartCatalog.Resolve(part);
        var quarterTurns = QuarterTurns(pose.AngleDeg).GetValueOrDefault();
        var turned = new GridPart(part) { FrameId = null };
        if (def is null)
        {
            var spot = pose.Apply(new Vec2D(part.OriginXMetres, part.OriginYMetres));
            // With no definition, only the origin is carried by the pose, and the rotation gains
            // the quarter turns mod 4.
            return PartPlacement.Translated(
                new GridPart(turned) { Rotation = part.Rotation + quarterTurns & 3 },
                null,
                spot.X - part.OriginXMetres,
                spot.Y - part.OriginYMetres);
        }
        // The part is turned about the frame origin before the pose offset is added.
        for (var i = 0; i < quarterTurns; i++)
        {
            turned = GridBlueprintMirror.RotatedAbout(turned, def, true, 0.0, 0.0);
        }
        return PartPlacement.Translated(turned, def, pose.OffsetX, pose.OffsetY);
    }

    /// <summary>The world-space centre of <paramref name="part"/> under its frame's pose.</summary>
    public static Vec2D CraftCentre(
        GridBlueprint blueprint,
        GridPart part,
        PartDef def)
    {
        var (cx, cy) = PartPlacement.CentreMetres(def, part);
        return blueprint.PoseOf(part).Apply(new Vec2D(cx, cy));
    }

    /// <summary>
    /// World-space bounds of the parts in <paramref name="ids"/> that have a catalog
    /// definition, or null if there are none.
    /// </summary>
    public static (Vec2D Min, Vec2D Max)? CraftBounds(
        GridBlueprint blueprint,
        IReadOnlySet<string> ids)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var part in blueprint.Parts)
        {
            if (!ids.Contains(part.InstanceId) || PartCatalog.Resolve(part) is not { } def)
            {
                continue;
            }
            var (ox, oy, width, height) = PartPlacement.RectMetres(def, part);
            var pose = blueprint.PoseOf(part);
            // All four corners are transformed, because any corner of a turned rectangle can be an
            // extreme.
            for (var i = 0; i < 4; i++)
            {
                var corner = pose.Apply(new Vec2D(
                    (i & 1) == 0 ? ox : ox + width,
                    (i & 2) == 0 ? oy : oy + height));
                if (corner.X < minX)
                {
                    minX = corner.X;
                }
                if (corner.Y < minY)
                {
                    minY = corner.Y;
                }
                if (corner.X > maxX)
                {
                    maxX = corner.X;
                }
                if (corner.Y > maxY)
                {
                    maxY = corner.Y;
                }
            }
        }
        // minX stays +∞ only when no selected part resolved to a definition.
        return double.IsPositiveInfinity(minX) ? null : (new Vec2D(minX, minY), new Vec2D(maxX, maxY));
    }

    /// <summary>
    /// Adds every part sharing <paramref name="part"/>'s frame to <paramref name="ids"/>,
    /// unless <paramref name="part"/> is already in <paramref name="activeFrameId"/>.
    /// </summary>
    public static void AddSection(
        GridBlueprint blueprint,
        GridPart part,
        string? activeFrameId,
        ISet<string> ids)
    {
        // Two null ids also count as equal, so a craft part adds nothing while the craft is
        // active.
        if (part.FrameId == activeFrameId)
        {
            return;
        }
        foreach (var neighbour in blueprint.Parts)
        {
            // For a craft part, this adds every frameless part. The part itself is always
            // included.
            if (neighbour.FrameId == part.FrameId)
            {
                ids.Add(neighbour.InstanceId);
            }
        }
    }

    /// <summary>
    /// The angle is normalized as the frame is built.
    /// </summary>
    private static BlueprintFrame Framed(string id, FramePose pose) =>
        new()
        {
            Id = id,
            AngleDeg = FramePose.NormalizeDeg(pose.AngleDeg),
            OffsetXMetres = pose.OffsetX,
            OffsetYMetres = pose.OffsetY,
        };

    /// <summary>Next "f1", "f2"… not in <paramref name="taken"/> (which gains it).</summary>
    private static string NewId(HashSet<string> taken)
    {
        // taken gains each returned id, so several new frames in one call never collide. The loop
        // ends because taken is finite.
        for (var n = 1; ; n++)
        {
            var candidate = "f" + n.ToString(CultureInfo.InvariantCulture);
            if (taken.Add(candidate))
            {
                return candidate;
            }
        }
    }
}
