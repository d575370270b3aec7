/*
 * Turns a grid blueprint's top-level decals into per-part decal slices, each placed in its part's
 * local frame (rotation and mirroring undone) with the texture sub-rectangle that part shows.
 * BakeDecalsToParts checks every decal against every resolvable part and picks one of four paths:
 * a whole-child slice for an unclipped targeted decal's single owner, a whole-child slice for a
 * free-angled decal, a turned host or a warped decal, a fractional slice for sub-cell or off-cell
 * geometry, and otherwise a whole-cell intersection. Fairing spans ("shells") are gathered per
 * frame, cached on first use, and hide untargeted decals on the non-fairing parts beneath them.
 * Project runs the bake, groups the resulting slices by part instance id and lists the decals that
 * landed nowhere. UnbakeToTopLevel strips the slices again.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Decal;

public static class DecalBake
{
    /// <summary>
    /// Each part is rebuilt with a fresh slice list, so baking an already baked blueprint replaces
    /// earlier slices instead of piling them up. Per decal the tests run in a fixed order: frame,
    /// target list, unclipped owner, free-angle path, fractional path, whole-cell path.
    /// </summary>
    public static GridBlueprint BakeDecalsToParts(GridBlueprint blueprint)
    {
        // With no top-level decals nothing is rebuilt, so any slices the parts already carry are
        // left in place.
        if (blueprint.Decals.Count == 0)
        {
            return blueprint;
        }

        var framed = blueprint.HasFrames;
        // For a framed blueprint this scans only parts whose FrameId is null, matching the parts
        // that have no frame id.
        var rootShells = FairingShells(blueprint, null, framed);
        // Built on first use and filled one frame id at a time, so each frame's fairings are
        // scanned once however many parts share that frame.
        Dictionary<string, Shells>? shellsByFrame = null;
        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var p in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(p);
            // A part with no catalog definition is passed through unchanged, old slices included.
            if (def is null)
            {
                parts.Add(p);
                continue;
            }

            // Parts that allow overlap get no slices and keep whatever slices they already had.
            if (def.AllowsPartOverlap)
            {
                parts.Add(p);
                continue;
            }

            var (frameW, frameH) = PartOrientation.EffectiveCells(def, p);
            // Odd rotations (90° or 270°) swap the unrotated footprint. For example, a 2×3 part at
            // rotation 1 covers w=3, h=2 on the grid.
            var w = p.Rotation is 1 or 3 ? frameH : frameW;
            var h = p.Rotation is 1 or 3 ? frameW : frameH;
            var frame = HostFrame.Of(def, p, w, h);
            var shells = rootShells;
            // Parts with a frame id use that frame's fairings. All other parts use rootShells.
            if (framed && p.FrameId != null)
            {
                shellsByFrame ??= new Dictionary<string, Shells>();
                if (!shellsByFrame.TryGetValue(p.FrameId, out shells))
                {
                    shells = FairingShells(blueprint, p.FrameId, framed);
                    shellsByFrame[p.FrameId] = shells;
                }
            }

            var added = new List<PartDecal>();
            foreach (var d in blueprint.Decals)
            {
                // In a framed blueprint a decal only reaches parts in its own frame. A null frame
                // id matches only a null frame id.
                if (framed && d.FrameId != p.FrameId)
                {
                    continue;
                }

                // A null list means any part may receive the decal. A non-null list, even an empty
                // one, limits it to the listed ids, so an empty list means the decal lands on no
                // part.
                var targets = d.TargetPartInstanceIds;
                if (targets is not null && !Contains(targets, p.InstanceId))
                {
                    continue;
                }

                // An unclipped targeted decal goes whole to exactly one owner, with no overlap or
                // cover test. Every other target skips it.
                if (UnclippedOwnerId(blueprint, d) is { } owner)
                {
                    if (p.InstanceId == owner)
                    {
                        AddFullPartDecal(added, d, p, frame);
                    }

                    continue;
                }

                // Any angle beyond 1e-9 degrees, on the decal or on the host, sends the decal to
                // the free-angle path.
                if (Math.Abs(d.FreeAngleDeg) > 1e-9 || frame.Turned || d.Warped)
                {
                    BakeFreeAngle(added, d, p, def, frame, shells,
                        hasExplicitTargets: targets is not null);
                    continue;
                }

                // The whole-cell path below needs a host sitting exactly on its cells, no warped
                // outline, an integer decal position and no free size. Anything else is handled as
                // fractional.
                if (!frame.OnCells || frame.Warp != null || d.SubX != 0 || d.SubY != 0
                    || d.FreeW is not null || d.FreeH is not null)
                {
                    BakeFractional(added, d, p, def, frame, shells,
                        hasExplicitTargets: targets is not null);
                    continue;
                }

                if (!Overlaps(d, p.GridX, p.GridY, w, h))
                {
                    continue;
                }

                // Grid-cell intersection of the decal and the part. For example, a decal spanning
                // x 0..4 on a part at x 2 with w 3 gives x0=2, x1=4.
                var x0 = Math.Max(d.GridX, p.GridX);
                var x1 = Math.Min(d.GridXEnd, p.GridX + w);
                var y0 = Math.Max(d.GridY, p.GridY);
                var y1 = Math.Min(d.GridYEnd, p.GridY + h);
                if (x0 >= x1 || y0 >= y1)
                {
                    continue;
                }

                // Only untargeted decals on non-fairing parts that sit below fairings can be
                // hidden by fairing cover.
                if (targets is null
                    && def.Category != PartCategory.Fairing && !p.AboveFairings
                    && Covered(shells, x0, y0, x1, y1))
                {
                    continue;
                }

                // The intersection is made relative to the part's origin, then mapped into its
                // unrotated frame of size frameW×frameH.
                var partRx0 = x0 - p.GridX;
                var partRx1 = x1 - p.GridX;
                var partRy0 = y0 - p.GridY;
                var partRy1 = y1 - p.GridY;
                var (dx0, dx1, dy0, dy1) = InverseRotateCellRect(partRx0, partRx1, partRy0, partRy1, p.Rotation, frameW, frameH);
                // Mirroring flips x within the unrotated width. Swapping the ends keeps dx0 < dx1;
                // with frameW 4, the span 0..1 becomes 3..4.
                if (p.Mirrored)
                {
                    (dx0, dx1) = (frameW - dx1, frameW - dx0);
                }

                // Quarter turns of the decal relative to the part, counted the other way when the
                // part is mirrored. C# % keeps the sign, so d.Rotation 1 with p.Rotation 3 gives
                // -2, which becomes 2.
                var addRot = p.Mirrored ? (p.Rotation - d.Rotation) % 4 : (d.Rotation - p.Rotation) % 4;
                if (addRot < 0)
                {
                    addRot += 4;
                }

                var addW = dx1 - dx0;
                var addH = dy1 - dy0;
                // An odd relative turn swaps the slice's width and height in the decal's own
                // orientation.
                var localW = (addRot & 1) == 1 ? addH : addW;
                var localH = (addRot & 1) == 1 ? addW : addH;
                // A slice with zero width or height is dropped.
                if (localW <= 0 || localH <= 0)
                {
                    continue;
                }

                // The same intersection taken relative to the decal's origin and unrotated, so it
                // can be turned into a texture sub-rectangle.
                var (srx0, srx1, sry0, sry1) =
                    InverseRotateCellRect(x0 - d.GridX, x1 - d.GridX, y0 - d.GridY, y1 - d.GridY,
                        d.Rotation, d.WidthCells, d.HeightCells);
                var src = SourceRectFor(d, srx0, srx1, sry0, sry1);

                // MirrorX is on when exactly one of the part and the decal is mirrored.
                added.Add(new PartDecal
                {
                    SourceDecalInstanceId = d.InstanceId,
                    CornerOffsets = d.CornerOffsets,
                    AssetId = d.AssetId,
                    LocalX = dx0,
                    LocalY = dy0,
                    WidthCells = localW,
                    HeightCells = localH,
                    Rotation = addRot,
                    MirrorX = p.Mirrored != d.MirrorX,
                    SrcU0 = src.U0,
                    SrcV0 = src.V0,
                    SrcU1 = src.U1,
                    SrcV1 = src.V1,
                    TintArgb = d.TintArgb,
                    TextureScale = d.TextureScale,
                    SurfaceShading = d.SurfaceShading,
                    ClipToPartShape = d.ClipToPartShape,
                    CustomPngBase64 = d.CustomPngBase64,
                });
            }

            // Parts without slices before or after keep their original instance.
            if (added.Count == 0 && p.Decals.Count == 0)
            {
                parts.Add(p);
            }
            else
            {
                // A part that had slices but gets none now is rebuilt with an empty list, which
                // clears the stale slices.
                parts.Add(new GridPart(p) { Decals = added });
            }
        }

        return blueprint.With(parts: parts);
    }

    /// <summary>
    /// Fills the caller's dictionary and list, clearing both first. Slices are keyed by part
    /// instance id, and a decal counts as landed when at least one slice points back to its
    /// instance id.
    /// </summary>
    public static void Project(
        GridBlueprint blueprint,
        Dictionary<string, List<PartDecal>> slicesByPart,
        List<Decal> unprojected)
    {
        slicesByPart.Clear();
        unprojected.Clear();
        // Project bakes a copy and leaves the blueprint it was given as it is.
        var baked = BakeDecalsToParts(blueprint);

        var landed = new HashSet<string>();
        foreach (var part in baked.Parts)
        {
            if (part.Decals.Count == 0)
            {
                continue;
            }

            // Parts that share an instance id share one slice list.
            if (!slicesByPart.TryGetValue(part.InstanceId, out var slices))
            {
                slices = new List<PartDecal>(part.Decals.Count);
                slicesByPart[part.InstanceId] = slices;
            }

            foreach (var slice in part.Decals)
            {
                slices.Add(slice);
                if (slice.SourceDecalInstanceId is { } id)
                {
                    landed.Add(id);
                }
            }
        }

        // Decals sharing an `InstanceId` can't be told apart by `landed`, so each such copy is
        // baked on its own to see whether it lands.
        if (blueprint.Decals.Count == 0)
        {
            // Nothing can be unprojected when there are no top-level decals.
            return;
        }

        // First pass: collect every decal instance id that appears more than once.
        var seenIds = new HashSet<string>();
        HashSet<string>? duplicatedIds = null;
        foreach (var d in blueprint.Decals)
        {
            if (!seenIds.Add(d.InstanceId))
            {
                (duplicatedIds ??= new HashSet<string>()).Add(d.InstanceId);
            }
        }

        foreach (var d in blueprint.Decals)
        {
            // Each duplicated decal costs one extra bake of the blueprint carrying only that
            // decal. Every other decal is checked against the landed set.
            if ((duplicatedIds?.Contains(d.InstanceId) == true ? LandsAlone(blueprint, d) : landed.Contains(d.InstanceId)) == false)
            {
                unprojected.Add(d);
            }
        }
    }

    /// <summary>
    /// Bakes the blueprint with this decal as its only top-level decal and returns true as soon as
    /// any part in the result has slices.
    /// </summary>
    private static bool LandsAlone(GridBlueprint blueprint, Decal decal)
    {
        var baked = BakeDecalsToParts(blueprint.With(decals: new[] { decal }));
        foreach (var part in baked.Parts)
        {
            if (part.Decals.Count > 0)
            {
                return true;
            }
        }

        return false;
    }

    // Free-angled child or turned host: one whole-child slice when the child's rotated rect
    // overlaps the host and is not covered by fairing shells within the host's bounds.
    private static void BakeFreeAngle(List<PartDecal> added, Decal d, GridPart p, PartDef def,
        HostFrame frame, Shells shells, bool hasExplicitTargets)
    {
        // Child frame in the unturned host frame.
        var (ux, uy, ua) = frame.Unturned(d);

        // Warped hosts are tested against their outline, others against their cell span.
        var overlapsHost = frame.Warp is { } warp
            ? DecalHostShape.Overlaps(
                DecalHostShape.TurnedRect(ux, uy, d.GridEffW, d.GridEffH, ua), warp)
            : RotatedRectOverlaps(
                ux, uy, d.GridEffW, d.GridEffH, ua,
                frame.X0, frame.Y0, frame.X1 - frame.X0, frame.Y1 - frame.Y0);
        // No slice is made unless the child overlaps the host's outline or cell span.
        if (!overlapsHost)
        {
            return;
        }

        // Fairings, above-fairing parts and explicitly targeted decals skip the covered test.
        var (cbx0, cby0, cbx1, cby1) = RotatedRectAabb(
            d.GridX + d.SubX + d.GridEffW * 0.5, d.GridY + d.SubY + d.GridEffH * 0.5,
            d.GridEffW, d.GridEffH, d.FreeAngleDeg);
        var (fx0, fy0, fx1, fy1) = frame.Bounds();
        if (!hasExplicitTargets
            && def.Category != PartCategory.Fairing && !p.AboveFairings
            && Covered(shells, Math.Max(cbx0, fx0), Math.Max(cby0, fy0),
                Math.Min(cbx1, fx1), Math.Min(cby1, fy1)))
        {
            return;
        }

        AddFullPartDecal(added, d, p, frame);
    }

    // Whole child on its host: one slice covering the child's cell span in the host's own
    // frame, with the child's free angle carried relative to the host.
    private static void AddFullPartDecal(List<PartDecal> added, Decal d, GridPart p, HostFrame frame)
    {
        // Child frame in the unturned host frame.
        var (ux, uy, ua) = frame.Unturned(d);

        // Child centre relative to the host's origin, mapped back into the host's unrotated frame.
        var (lx0, ly0) = InverseRotatePoint(ux - frame.X0, uy - frame.Y0, p.Rotation, frame.W, frame.H);
        if (p.Mirrored)
        {
            // A mirrored host reflects the centre across its unrotated width. The angle is negated
            // further down for the same reason.
            lx0 = frame.W - lx0;
        }

        var addRot = p.Mirrored ? (p.Rotation - d.Rotation) % 4 : (d.Rotation - p.Rotation) % 4;
        if (addRot < 0)
        {
            addRot += 4;
        }

        // The child's extents as seen in the host frame. An odd relative turn swaps width and
        // height.
        var addW = (addRot & 1) == 1 ? d.EffH : d.EffW;
        var addH = (addRot & 1) == 1 ? d.EffW : d.EffH;
        // The slice's top-left corner comes from the child's centre minus half its host-frame
        // extents.
        var cx = lx0 - addW * 0.5;
        var cy = ly0 - addH * 0.5;
        // The 1e-9 nudge makes a corner such as 2.9999999999 floor to 3, not 2. What floor removes
        // is kept in SubX/SubY, so the corner stays exact.
        var lx = (int)Math.Floor(cx + 1e-9);
        var ly = (int)Math.Floor(cy + 1e-9);
        // Whole-cell sizes are rounded up from the child's own EffW/EffH, with a minimum of 1
        // (EffW 2.5 gives 3). FreeW/FreeH keep the exact size. The texture rectangle is the
        // child's full one.
        added.Add(new PartDecal
        {
            SourceDecalInstanceId = d.InstanceId,
            CornerOffsets = d.CornerOffsets,
            AssetId = d.AssetId,
            LocalX = lx,
            LocalY = ly,
            WidthCells = Math.Max(1, (int)Math.Ceiling(d.EffW - 1e-9)),
            HeightCells = Math.Max(1, (int)Math.Ceiling(d.EffH - 1e-9)),
            Rotation = addRot,
            FreeAngleDeg = p.Mirrored ? -ua : ua,
            MirrorX = (p.Mirrored != d.MirrorX),
            SrcU0 = d.SrcU0,
            SrcV0 = d.SrcV0,
            SrcU1 = d.SrcU1,
            SrcV1 = d.SrcV1,
            TintArgb = d.TintArgb,
            TextureScale = d.TextureScale,
            SurfaceShading = d.SurfaceShading,
            ClipToPartShape = d.ClipToPartShape,
            CustomPngBase64 = d.CustomPngBase64,
            SubX = cx - lx,
            SubY = cy - ly,
            FreeW = d.EffW,
            FreeH = d.EffH,
        });
    }

    // Owner of an unclipped, targeted decal: its anchor when that is a present target,
    // otherwise the first target present in the blueprint.
    public static string? UnclippedOwnerId(GridBlueprint blueprint, Decal decal)
    {
        // Decals clipped to part shape never have a single owner. They slice normally.
        if (decal.ClipToPartShape)
        {
            return null;
        }

        var targets = decal.TargetPartInstanceIds;
        // An untargeted decal, or one with an empty target list, has no owner.
        if (targets is null || targets.Count == 0)
        {
            return null;
        }

        // The anchor wins only when it is in the target list and the blueprint finds a part with
        // that id.
        var named = (decal.AnchorPartInstanceId is { } anchor && Contains(targets, anchor)
                     && blueprint.ByInstanceId(anchor) != null)
            ? anchor
            : null;
        if (named is not null)
        {
            return named;
        }

        // Otherwise ownership falls to the earliest id in the target list that the blueprint
        // finds. It is null when none are present.
        foreach (var id in targets)
        {
            if (blueprint.ByInstanceId(id) != null)
            {
                return id;
            }
        }

        return null;
    }

    /// Rotate a point about a pivot by `angleDeg`.
    internal static (double X, double Y) TurnClockwise(
        double x,
        double y,
        double pivotX,
        double pivotY,
        double angleDeg)
    {
        // At 90°, offset (1,0) becomes (0,-1) and (0,1) becomes (1,0). Callers undo a turn by
        // passing the negated angle.
        var rad = angleDeg * (Math.PI / 180.0);
        var c = Math.Cos(rad);
        var s = Math.Sin(rad);
        var dx = x - pivotX;
        var dy = y - pivotY;
        return (pivotX + dx * c + dy * s, pivotY - dx * s + dy * c);
    }

    /// Map a point from a part's rotated frame back into its unrotated frame.
    private static (double X, double Y) InverseRotatePoint(
        double x,
        double y,
        int rotation,
        double w,
        double h)
    {
        // w and h are the unrotated frame's extents. At rotation 1 with w=4, point (1,2) maps to
        // (2,1).
        switch (rotation & 0x3)
        {
            case 0:
                return (x, y);
            case 1:
                return (w - y, x);
            case 2:
                return (w - x, h - y);
            default:
                return (y, h - x);
        }
    }

    /// Outer axis box of a rotated rect (centre `cx,cy`, full extents `w,h`, turned by `angleDeg`).
    /// Used to clip a free-angled child probe against a placed host's bounds.
    private static (double X0, double Y0, double X1, double Y1) RotatedRectAabb(
        double cx, double cy, double w, double h, double angleDeg)
    {
        // Half-extents of the rotated box. A 2×2 square at 45° gives hw = hh ≈ 1.414.
        var r = angleDeg * (Math.PI / 180.0);
        var cos = Math.Abs(Math.Cos(r));
        var sin = Math.Abs(Math.Sin(r));
        var hw = (w * cos + h * sin) * 0.5;
        var hh = (w * sin + h * cos) * 0.5;
        return (cx - hw, cy - hh, cx + hw, cy + hh);
    }

    /// SAT intersection between a rectangle of extents `w,h` about `cx,cy` turned by `angleDeg`
    /// and the axis rectangle `rx,ry,rw,rh`; touching edges don't count as overlap.
    private static bool RotatedRectOverlaps(
        double cx,
        double cy,
        double w,
        double h,
        double angleDeg,
        double rx,
        double ry,
        double rw,
        double rh)
    {
        // u and v are the rotated rect's local x and y axes, using the same turn sense as
        // TurnClockwise. Note that cx,cy is the rect's centre while rx,ry is the axis rect's
        // corner.
        var r = angleDeg * (Math.PI / 180.0);
        var ux = Math.Cos(r);
        var uy = -Math.Sin(r);
        var vx = -uy;
        var vy = ux;
        var rcx = rx + rw * 0.5;
        var rcy = ry + rh * 0.5;
        var dx = rcx - cx;
        var dy = rcy - cy;

        bool Separated(double ax, double ay)
        {
            // Separating-axis test on one axis: the centre distance projected on the axis is
            // compared with the sum of both half-extents projected on it. The -1e-9 makes exact
            // contact count as separated.
            var projectionA = w * 0.5 * Math.Abs(ax * ux + ay * uy) + h * 0.5 * Math.Abs(ax * vx + ay * vy);
            var projectionB = rw * 0.5 * Math.Abs(ax) + rh * 0.5 * Math.Abs(ay);
            return Math.Abs(dx * ax + dy * ay) > projectionA + projectionB - 1e-9;
        }

        // Two axis-aligned rects have four candidate axes: the world x and y axes and the rotated
        // rect's own two.
        return !Separated(1.0, 0.0)
            && !Separated(0.0, 1.0)
            && !Separated(ux, uy)
            && !Separated(vx, vy);
    }

    // Off-cell or warped host, or a decal with sub-cell placement: one fractional slice for the
    // part of the decal inside the host's reach.
    private static void BakeFractional(List<PartDecal> added, Decal d, GridPart p, PartDef def,
        HostFrame frame, Shells shells, bool hasExplicitTargets)
    {
        var frameW = frame.W;
        var frameH = frame.H;
        // The decal's grid rectangle is built from its sub-cell offset and its rotated extents,
        // then clipped to the host's reach: the warped outline's bounds, or else the true cell
        // span.
        var dx0 = d.GridX + d.SubX;
        var dy0 = d.GridY + d.SubY;
        var dx1 = dx0 + d.GridEffW;
        var dy1 = dy0 + d.GridEffH;
        var x0 = Math.Max(dx0, frame.Reach.X0);
        var x1 = Math.Min(dx1, frame.Reach.X1);
        var y0 = Math.Max(dy0, frame.Reach.Y0);
        var y1 = Math.Min(dy1, frame.Reach.Y1);
        // Intersections no wider than 1e-9 on either axis produce no slice.
        if (x0 >= x1 - 1e-9 || y0 >= y1 - 1e-9)
        {
            return;
        }

        // The warp test uses the whole decal rectangle, not the part clipped to reach.
        if (frame.Warp is { } warp
            && !DecalHostShape.Overlaps(
                DecalHostShape.TurnedRect((dx0 + dx1) * 0.5, (dy0 + dy1) * 0.5, dx1 - dx0, dy1 - dy0, 0.0), warp))
        {
            return;
        }

        // Cover is tested with eps 1e-9, so edges a hair past a whole cell do not push the snapped
        // probe out an extra cell.
        if (!hasExplicitTargets
            && def.Category != PartCategory.Fairing && !p.AboveFairings
            && Covered(shells, x0, y0, x1, y1, 1e-9))
        {
            return;
        }

        // Offsets are taken from the host's true span origin (frame.X0/Y0), not from its
        // GridX/GridY, because an off-cell host's span may not start at its grid cell.
        var (lx0, lx1, ly0, ly1) = InverseRotateRect(
            x0 - frame.X0, x1 - frame.X0, y0 - frame.Y0, y1 - frame.Y0, p.Rotation, frameW, frameH);
        if (p.Mirrored)
        {
            (lx0, lx1) = (frameW - lx1, frameW - lx0);
        }

        var addRot = p.Mirrored ? (p.Rotation - d.Rotation) % 4 : (d.Rotation - p.Rotation) % 4;
        if (addRot < 0)
        {
            addRot += 4;
        }

        var addW = lx1 - lx0;
        var addH = ly1 - ly0;
        var localW = (addRot & 1) == 1 ? addH : addW;
        var localH = (addRot & 1) == 1 ? addW : addH;
        if (localW <= 1e-9 || localH <= 1e-9)
        {
            return;
        }

        // The texture sub-rectangle uses the decal's unrotated extents EffW×EffH, with the decal's
        // own rotation undone.
        var (srx0, srx1, sry0, sry1) =
            InverseRotateRect(x0 - dx0, x1 - dx0, y0 - dy0, y1 - dy0, d.Rotation, d.EffW, d.EffH);
        var src = SourceRectForFractional(d, srx0, srx1, sry0, sry1);
        // Same integer-corner split as in AddFullPartDecal: whole cells in LocalX/LocalY and the
        // fractional rest in SubX/SubY. WidthCells/HeightCells round the exact size up, with a
        // minimum of 1.
        var lx = (int)Math.Floor(lx0 + 1e-9);
        var ly = (int)Math.Floor(ly0 + 1e-9);
        added.Add(new PartDecal
        {
            SourceDecalInstanceId = d.InstanceId,
            CornerOffsets = d.CornerOffsets,
            AssetId = d.AssetId,
            LocalX = lx,
            LocalY = ly,
            WidthCells = Math.Max(1, (int)Math.Ceiling(localW - 1e-9)),
            HeightCells = Math.Max(1, (int)Math.Ceiling(localH - 1e-9)),
            Rotation = addRot,
            MirrorX = p.Mirrored != d.MirrorX,
            SrcU0 = src.U0,
            SrcV0 = src.V0,
            SrcU1 = src.U1,
            SrcV1 = src.V1,
            TintArgb = d.TintArgb,
            TextureScale = d.TextureScale,
            SurfaceShading = d.SurfaceShading,
            ClipToPartShape = d.ClipToPartShape,
            CustomPngBase64 = d.CustomPngBase64,
            SubX = lx0 - lx,
            SubY = ly0 - ly,
            FreeW = localW,
            FreeH = localH,
        });
    }

    /// Fractional counterpart of `InverseRotateCellRect`.
    private static (double X0, double X1, double Y0, double Y1) InverseRotateRect(
        double ax0,
        double ax1,
        double ay0,
        double ay1,
        int rotation,
        double w,
        double h)
    {
        // At rotation 1 with w=4, x 0..1 and y 0..2 map to x 2..4 and y 0..1. Ends are swapped
        // where needed so each low bound stays below its high bound.
        switch (rotation & 0x3)
        {
            case 0:
                return (ax0, ax1, ay0, ay1);
            case 1:
                return (w - ay1, w - ay0, ax0, ax1);
            case 2:
                return (w - ax1, w - ax0, h - ay1, h - ay0);
            default:
                return (ay0, ay1, h - ax1, h - ax0);
        }
    }

    /// Texture coordinates of a fractional sub-rect of the decal (V runs bottom-up).
    private static (double U0, double V0, double U1, double V1) SourceRectForFractional(
        Decal d, double x0, double x1, double y0, double y1)
    {
        // The 1e-9 floor keeps a zero-sized decal from dividing by zero.
        var w = Math.Max(d.EffW, 1e-9);
        var h = Math.Max(d.EffH, 1e-9);
        x0 = Math.Clamp(x0, 0.0, w);
        x1 = Math.Clamp(x1, 0.0, w);
        y0 = Math.Clamp(y0, 0.0, h);
        y1 = Math.Clamp(y1, 0.0, h);
        // Mirroring is applied in decal space before the mapping, so a left strip of the mirrored
        // decal reads the right strip of the texture.
        if (d.MirrorX)
        {
            (x0, x1) = (w - x1, w - x0);
        }

        var du = d.SrcU1 - d.SrcU0;
        var dv = d.SrcV1 - d.SrcV0;
        // V is flipped: with EffH 4, rows 0..1 map to V from SrcV0+0.75·dv up to SrcV0+dv.
        return (d.SrcU0 + du * x0 / w, d.SrcV0 + dv * (1.0 - y1 / h),
            d.SrcU0 + du * x1 / w, d.SrcV0 + dv * (1.0 - y0 / h));
    }

    /// <summary>
    /// Geometry of one placed host. X0..Y1 is its true cell span. W/H are the unrotated extents.
    /// Warp is the unturned outline when the part has a warped one. Reach bounds that outline or
    /// the span. TurnedReach also covers the free-angle turn.
    /// </summary>
    private readonly record struct HostFrame(
        double X0, double Y0, double X1, double Y1,
        double W, double H,
        bool OnCells, double AngleDeg,
        Vec2D[]? Warp,
        (double X0, double Y0, double X1, double Y1) Reach,
        (double X0, double Y0, double X1, double Y1) TurnedReach)
    {
        /// <summary>
        /// partW/partH are the rotated grid footprint, as computed in BakeDecalsToParts.
        /// </summary>
        public static HostFrame Of(PartDef def, GridPart p, long partW, long partH)
        {
            var (fx0, fy0, fx1, fy1) = PartPlacement.TrueCellSpan(def, p);
            // OnCells needs exact equality between the true span and the part's grid cells, so any
            // fractional offset sends the part's decals to the fractional path.
            var onCells = fx0 == p.GridX && fy0 == p.GridY
                && fx1 == p.GridX + partW && fy1 == p.GridY + partH;
            var sideways = (p.Rotation & 1) == 1;
            // Sideways hosts swap the span's extents back to unrotated width and height.
            Vec2D[]? warp = DecalHostShape.HasWarpedOutline(def, p)
                ? DecalHostShape.UnturnedOutline(def, p)
                : null;
            var analytic = warp != null
                ? DecalHostShape.Bounds(warp)
                : (fx0, fy0, fx1, fy1);
            // A turned host's reach grows to the bounds of its turned outline. Otherwise it stays
            // the unturned reach.
            var turnedReach = Math.Abs(p.FreeAngleDeg) > 1e-9
                ? DecalHostShape.Bounds(DecalHostShape.Outline(def, p))
                : analytic;
            return new HostFrame(
                fx0, fy0, fx1, fy1,
                sideways ? fy1 - fy0 : fx1 - fx0,
                sideways ? fx1 - fx0 : fy1 - fy0,
                onCells,
                p.FreeAngleDeg,
                warp,
                analytic,
                turnedReach);
        }

        public bool Turned => Math.Abs(AngleDeg) > 1e-9;

        // The child's centre and angle in the unturned host frame: when the host is turned, the
        // centre is turned back about the host's centre and the host angle is removed.
        public (double X, double Y, double Angle) Unturned(Decal d)
        {
            // The centre is computed from the decal's rotated extents and sub-cell offset.
            var ccx = d.GridX + d.SubX + d.GridEffW * 0.5;
            var ccy = d.GridY + d.SubY + d.GridEffH * 0.5;
            if (!Turned)
            {
                return (ccx, ccy, d.FreeAngleDeg);
            }

            // The centre is turned back about the host span's centre by the host's angle. The
            // child's angle loses the host angle and is normalized.
            var (ux, uy) = TurnClockwise(
                ccx,
                ccy,
                (X0 + X1) * 0.5,
                (Y0 + Y1) * 0.5,
                -AngleDeg);
            return (ux, uy, FramePose.NormalizeDeg(d.FreeAngleDeg - AngleDeg));
        }

        // Bounds of the placed host, its turned outline included.
        public (double X0, double Y0, double X1, double Y1) Bounds() => TurnedReach;
    }

    /// <summary>
    /// OnCells is true when every fairing edge lies on a whole cell, which lets Covered snap
    /// exactly and with no slack.
    /// </summary>
    private readonly record struct Shells(List<(double X0, double Y0, double X1, double Y1)> Rects, bool OnCells);

    /// Cell spans of the fairings in one frame (or in the whole blueprint when unframed);
    /// `OnCells` holds when every span edge is a whole cell.
    private static Shells FairingShells(GridBlueprint blueprint, string? frameId, bool framed)
    {
        var shells = new List<(double, double, double, double)>();
        var cellAligned = true;
        foreach (var p in blueprint.Parts)
        {
            // When framed, a null frameId selects the parts with no frame.
            if (framed && p.FrameId != frameId)
            {
                continue;
            }

            var def = PartCatalog.Resolve(p);
            // Unresolvable parts count as non-fairings.
            if (def?.Category != PartCategory.Fairing)
            {
                continue;
            }

            var (x0, y0, x1, y1) = PartPlacement.TrueCellSpan(def, p);
            cellAligned &= IsWhole(x0) && IsWhole(y0) && IsWhole(x1) && IsWhole(y1);
            shells.Add((x0, y0, x1, y1));
        }

        return new Shells(shells, cellAligned);
    }

    private static bool IsWhole(double cells)
    {
        // Exact comparison, so 2.0000001 is not whole and turns off snapping for the whole set of
        // shells.
        return cells == Math.Floor(cells);
    }

    /// Whether the rect is fully covered by the union of the shells. Cell-aligned shells snap the
    /// rect outward to whole cells; otherwise a small tolerance absorbs roundoff.
    private static bool Covered(Shells shells, double x0, double y0, double x1, double y1, double eps = 0.0)
    {
        // Method: the probe is cut along every shell edge that falls inside it, and each resulting
        // sub-cell must lie inside one single shell. For example, probe 0..4 with shells 0..2 and
        // 2..4 gives xs {0,2,4}, and both sub-cells are inside a shell.
        var rects = shells.Rects;
        if (rects.Count == 0)
        {
            // With no fairings nothing is ever covered, even an empty probe.
            return false;
        }

        var slack = 0.0001;
        if (shells.OnCells)
        {
            // Snapping outward makes the probe a whole-cell block, so partly touched cells must
            // also be covered.
            x0 = Math.Floor(x0 + eps);
            y0 = Math.Floor(y0 + eps);
            x1 = Math.Ceiling(x1 - eps);
            y1 = Math.Ceiling(y1 - eps);
            slack = 0.0;
        }

        // An empty or inverted probe counts as covered.
        if (x0 >= x1 || y0 >= y1)
        {
            return true;
        }

        var xs = new List<double> { x0, x1 };
        var ys = new List<double> { y0, y1 };
        foreach (var r in rects)
        {
            if (r.X0 > x0 && r.X0 < x1)
            {
                xs.Add(r.X0);
            }

            if (r.X1 > x0 && r.X1 < x1)
            {
                xs.Add(r.X1);
            }

            if (r.Y0 > y0 && r.Y0 < y1)
            {
                ys.Add(r.Y0);
            }

            if (r.Y1 > y0 && r.Y1 < y1)
            {
                ys.Add(r.Y1);
            }
        }

        xs.Sort();
        ys.Sort();
        for (var row = 0; row + 1 < ys.Count; row++)
        {
            // Strips no wider than the slack come from roundoff and are skipped.
            if (ys[row + 1] - ys[row] <= slack)
            {
                continue;
            }

            for (var col = 0; col + 1 < xs.Count; col++)
            {
                if (xs[col + 1] - xs[col] <= slack)
                {
                    continue;
                }

                var inside = false;
                foreach (var r in rects)
                {
                    if (r.X0 - slack <= xs[col] && xs[col + 1] <= r.X1 + slack
                        && r.Y0 - slack <= ys[row] && ys[row + 1] <= r.Y1 + slack)
                    {
                        inside = true;
                        break;
                    }
                }

                if (!inside)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool Overlaps(Decal d, long partGridX, long partGridY, long partW, long partH)
    {
        var partX1 = partGridX + partW;
        var partY1 = partGridY + partH;
        // Strict comparisons, so a decal that only touches the part's edge does not overlap it.
        return Math.Max(d.GridX, partGridX) < Math.Min(d.GridXEnd, partX1)
            && Math.Max(d.GridY, partGridY) < Math.Min(d.GridYEnd, partY1);
    }

    private static bool Contains(IReadOnlyList<string> ids, string id)
    {
        // Linear scan with ordinal string equality. Target lists are expected to be short.
        for (var i = 0; i < ids.Count; i++)
        {
            if (ids[i] == id)
            {
                return true;
            }
        }

        return false;
    }

    /// Texture coordinates of a whole-cell sub-rect of the decal (V runs bottom-up).
    private static (double U0, double V0, double U1, double V1) SourceRectFor(
        Decal d, long x0, long x1, long y0, long y1)
    {
        x0 = Math.Clamp(x0, 0L, d.WidthCells);
        x1 = Math.Clamp(x1, 0L, d.WidthCells);
        y0 = Math.Clamp(y0, 0L, d.HeightCells);
        y1 = Math.Clamp(y1, 0L, d.HeightCells);
        // Mirroring flips the cell span within the decal width before the texture is read.
        if (d.MirrorX)
        {
            (x0, x1) = (d.WidthCells - x1, d.WidthCells - x0);
        }

        var du = d.SrcU1 - d.SrcU0;
        var dv = d.SrcV1 - d.SrcV0;
        var u0 = d.SrcU0 + du * x0 / Math.Max(1L, d.WidthCells);
        var u1 = d.SrcU0 + du * x1 / Math.Max(1L, d.WidthCells);
        // V is flipped, as in SourceRectForFractional.
        var v0 = d.SrcV0 + dv * (1.0 - (double)y1 / Math.Max(1L, d.HeightCells));
        var v1 = d.SrcV0 + dv * (1.0 - (double)y0 / Math.Max(1L, d.HeightCells));
        return (u0, v0, u1, v1);
    }

    /// Map a cell rect from a rotated frame back into the unrotated frame of size `w,h`.
    internal static (long X0, long X1, long Y0, long Y1) InverseRotateCellRect(
        long ax0,
        long ax1,
        long ay0,
        long ay1,
        int rotation,
        long w,
        long h)
    {
        // The integer twin of InverseRotateRect. The mask keeps the rotation in 0..3, which makes
        // the default case unreachable.
        switch (rotation & 0x3)
        {
            case 0:
                return (ax0, ax1, ay0, ay1);
            case 1:
                return (w - ay1, w - ay0, ax0, ax1);
            case 2:
                return (w - ax1, w - ax0, h - ay1, h - ay0);
            case 3:
                return (ay0, ay1, h - ax1, h - ax0);
            default:
                throw new InvalidOperationException("unreachable");
        }
    }

    // Strips every baked slice from the parts, leaving decals only at the top level.
    public static GridBlueprint UnbakeToTopLevel(GridBlueprint blueprint)
    {
        // With no top-level decals the blueprint is returned unchanged, even when its parts carry
        // slices.
        if (blueprint.Decals.Count == 0)
        {
            return blueprint;
        }

        // The blueprint is rebuilt only when at least one part has slices.
        var anyBaked = false;
        foreach (var p in blueprint.Parts)
        {
            if (p.Decals.Count > 0)
            {
                anyBaked = true;
                break;
            }
        }

        if (!anyBaked)
        {
            return blueprint;
        }

        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var p in blueprint.Parts)
        {
            if (p.Decals.Count == 0)
            {
                parts.Add(p);
                continue;
            }

            // Only parts with slices are rebuilt. The rest keep their original instance.
            parts.Add(new GridPart(p) { Decals = Array.Empty<PartDecal>() });
        }

        return blueprint.With(parts: parts);
    }
}
