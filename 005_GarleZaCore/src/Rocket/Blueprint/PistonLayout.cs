using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The editor's gap-filling and vessel-resolution rules for pistons: the span a piston
/// grows into, the length a resize carries with it, and where a design comes apart when
/// its piston heads are released at ignition.
/// </summary>
public static class PistonLayout
{
    /// <summary>What a resize carries with the piston, and which end stays put.</summary>
    public readonly record struct ResizeHold(
        bool HeadFixed,
        IReadOnlySet<string> Carried,
        IReadOnlyList<string>? Partners = null);

    /// <summary>What releasing a set of piston heads does to the vessel.</summary>
    public enum TowerOutcome
    {
        Unknown,
        Frees,
        StillJoined
    }

    /// <summary>
    /// The length a piston would need for its far end to meet the nearest part ahead of it on
    /// the same frame, in metres, measured from the piston's true cells against the other
    /// parts' true cells. Null when nothing lies ahead.
    /// </summary>
    public static double? GapMetres(GridBlueprint bp, GridPart piston, PartDef def)
    {
        var (minX, minY, maxX, maxY) = PartPlacement.TrueCellSpan(def, piston);
        var attach = PartOrientation.WorldDirOfLocalFace(piston.Rotation, piston.Mirrored, 0);

        double? gap = null;
        foreach (var other in bp.Parts)
        {
            if (other.InstanceId == piston.InstanceId) continue;
            if (other.FrameId != piston.FrameId) continue;
            var otherDef = PartCatalog.Resolve(other);
            if (otherDef == null) continue;
            var (oX0, oY0, oX1, oY1) = PartPlacement.TrueCellSpan(otherDef, other);

            // Only parts that overlap the piston across its direction of travel, by more than a
            // hair, can block it. Parts that merely touch at an edge are ignored.
            if (!((attach is 0 or 2)
                ? Math.Min(maxX, oX1) - Math.Max(minX, oX0) > 0.0001
                : Math.Min(maxY, oY1) - Math.Max(minY, oY0) > 0.0001))
                continue;

            // Measured from the piston's own near edge, not its far end, so the result is the
            // whole length the piston needs rather than the clearance left.
            var across = attach switch
            {
                0 => oY0 - minY,
                1 => oX0 - minX,
                2 => maxY - oY1,
                _ => maxX - oX1
            };
            // Parts level with or behind the piston's start are not ahead of it.
            if (across <= 0.0001) continue;

            if (gap is null || across < gap) gap = across;
        }

        // The nearest blocking part wins. For example, 7 cells gives 1.4 m.
        return gap is null ? null : gap.Value * 0.2;
    }

    /// <summary>
    /// Grows a piston so its far end meets whatever is ahead: in whole cells when the gap is a
    /// whole number of cells, in metres otherwise. Nothing changes when nothing is ahead.
    /// </summary>
    public static GridBlueprint FitToGap(GridBlueprint bp, GridPart piston)
    {
        var def = PartCatalog.Resolve(piston);
        if (GapMetres(bp, piston, def) is not { } gap) return bp;
        // This hold never carries anything and has no gang partners, so only this piston grows.
        var hold = HoldOf(bp, piston, false);
        // Rounding rather than truncating keeps a gap like 1.4 m (6.999… cells) at 7 cells.
        return PartPlacement.IsWholeCells(gap)
            ? WithLength(bp, piston, (int)Math.Round(gap / 0.2), hold)
            : WithLengthMetres(bp, piston, gap, hold);
    }

    /// <summary>
    /// What a resize carries with the piston.
    ///
    /// <c>HeadFixed</c> says which end stays put. Without <paramref name="carry"/>, or when the
    /// head end is fixed, nothing is carried. When the carried side holds a command pod and the
    /// base side does not, the base side is carried instead and the head end stays put.
    /// </summary>
    public static ResizeHold HoldOf(GridBlueprint bp, GridPart piston, bool carry)
    {
        var headFixed = JointTopology.PistonEndsOf(bp, piston.InstanceId).HeadFixed;
        if (!carry || headFixed) return new ResizeHold(headFixed, new HashSet<string>());

        var carried = JointTopology.FlatChildSideOf(bp, piston.InstanceId);
        var partners = new List<string>();
        foreach (var id in JointTopology.PistonGangOf(bp, piston.InstanceId))
            if (id != piston.InstanceId) partners.Add(id);

        // This keeps the command pod from moving. If only the pod's side would be carried, the
        // base side is carried instead. If the base side is empty or also holds a pod, the pod's
        // side is still carried.
        if (HasCommand(bp, carried))
        {
            var folding = JointTopology.PistonBaseSideOf(bp, piston.InstanceId);
            if (folding.Count > 0 && !HasCommand(bp, folding))
                return new ResizeHold(HeadFixed: true, folding, partners);
        }
        return new ResizeHold(headFixed, carried, partners);
    }

    /// <summary>
    /// Sets a piston to <paramref name="cells"/> long, clamped to the whole cells its spec allows.
    /// </summary>
    public static GridBlueprint WithLength(GridBlueprint bp, GridPart piston, int cells, bool carry)
        => WithLength(bp, piston, cells, HoldOf(bp, piston, carry));

    public static GridBlueprint WithLength(GridBlueprint bp, GridPart piston, int cells, ResizeHold hold)
    {
        var def = PartCatalog.Resolve(piston);
        if (def.Piston is { } spec)
        {
            // A part without a piston spec is not clamped.
            var (minCells, maxCells) = CellRange(spec);
            cells = Math.Clamp(cells, minCells, maxCells);
        }

        return Resized(bp, piston, def, cells * 0.2, hold, wholeCells: true);
    }

    /// <summary>
    /// Sets a piston's length to <paramref name="metres"/> exactly, clamped to its spec's range,
    /// with no mapping to whole cells. A length that is not finite changes nothing.
    /// </summary>
    public static GridBlueprint WithLengthMetres(GridBlueprint bp, GridPart piston, double metres, ResizeHold hold)
    {
        var def = PartCatalog.Resolve(piston);
        if (!double.IsFinite(metres)) return bp;
        if (def.Piston is { } spec)
            metres = Math.Clamp(metres, spec.MinLengthMetres, spec.MaxLengthMetres);

        return Resized(bp, piston, def, metres, hold, wholeCells: false);
    }

    /// <summary>
    /// What a length change does to the piston and to what it is joined to.
    ///
    /// The piston and its partners in the gang are lengthened by the same amount, limited to
    /// what every partner's range allows. Carried parts on the piston's frame move with the
    /// moving end; carried parts on other frames are moved as whole frames.
    /// </summary>
    private static GridBlueprint Resized(
        GridBlueprint bp,
        GridPart piston,
        PartDef def,
        double metres,
        ResizeHold hold,
        bool wholeCells)
    {
        // This is the change in length to apply, not the new length. For example, 1.0 m placed and
        // 1.4 m asked gives 0.4.
        var baseline = metres - PlacedLength(def, piston);
        var rotation = PartOrientation.WorldDirOfLocalFace(
            piston.Rotation, piston.Mirrored, 0);

        HashSet<string>? placementPartnerIds = null;
        // Every partner narrows the one shared change so that each stays in its own range. For
        // example, a partner at 1.8 m with a 2.0 m limit caps growth at 0.2. Partners on other
        // frames, or without a piston spec, are neither clamped nor resized.
        if (hold.Partners != null && hold.Partners.Count > 0)
        {
            foreach (var id in hold.Partners)
            {
                var other = bp.ByInstanceId(id);
                if (other is null) continue;
                if (other.FrameId != piston.FrameId) continue;

                var otherDef = PartCatalog.Resolve(other);
                if (otherDef?.Piston is not { } spec) continue;

                var (minMetres, maxMetres) = LengthRange(spec, wholeCells);
                var otherLen = PlacedLength(otherDef, other);
                var minDel = minMetres - otherLen;
                var maxDel = maxMetres - otherLen;
                baseline = Math.Clamp(baseline, minDel, maxDel);
                (placementPartnerIds ??= []).Add(id);
            }
        }

        // A change this small counts as none, and the same blueprint instance is returned.
        if (Math.Abs(baseline) < 5e-7) return bp;

        var carried = hold.Carried;
        var (dirX, dirY) = rotation switch
        {
            0 => (0, 1), 1 => (1, 0), 2 => (0, -1), _ => (-1, 0)
        };
        // With the head end fixed, the base end moves, so the direction flips.
        if (hold.HeadFixed) (dirX, dirY) = (-dirX, -dirY);

        // When the moving end points toward negative X or Y, the piston grows from its low corner.
        // The corner shifts back by the change so the other end stays put. For example, (0,-1)
        // with 0.4 moves the corner down 0.4 while the top edge holds.
        var toTail = dirX < 0 || dirY < 0;
        var cornerDx = toTail && dirX != 0 ? -baseline : 0.0;
        var cornerDy = toTail && dirY != 0 ? -baseline : 0.0;

        var parts = new List<GridPart>(bp.Parts.Count);
        HashSet<string>? movedPartners = null;
        foreach (var part in bp.Parts)
        {
            // Same-frame partners take the piston's change and corner shift.
            if (part.InstanceId == piston.InstanceId ||
                (placementPartnerIds != null && placementPartnerIds.Contains(part.InstanceId)))
            {
                var partDef = PartCatalog.Resolve(part);
                var lengthMetres = PlacedLength(partDef, part) + baseline;
                parts.Add(Lengthened(part, partDef, lengthMetres, cornerDx, cornerDy));
            }
            else if (part.FrameId == piston.FrameId && carried.Contains(part.InstanceId))
            {
                parts.Add(PartPlacement.Translated(part, PartCatalog.Resolve(part),
                    dirX * baseline, dirY * baseline));
            }
            else
            {
                // Carried parts on other frames are not moved one by one. Their frames are moved
                // together afterwards.
                if (part.FrameId != piston.FrameId && carried.Contains(part.InstanceId))
                    (movedPartners ??= new HashSet<string>()).Add(part.InstanceId);
                parts.Add(part);
            }
        }

        var placed = bp.With(parts: parts);

        if (movedPartners == null) return placed;

        // The offset is in the piston frame's axes. It is turned by that frame's pose before the
        // other frames are moved.
        var direction = bp.PoseOf(piston).Turn(new Vec2D(dirX * baseline, dirY * baseline));
        return PartFrameOps.Move(placed, movedPartners, direction.X, direction.Y);
    }

    /// <summary>The piston's length as placed, with no stroke extended.</summary>
    private static double PlacedLength(PartDef def, GridPart piston)
        => piston.Precise
            ? PistonTravel.BuiltLength(def, piston)
            : PartOrientation.EffectiveCells(def, piston).Item2 * 0.2;

    /// <summary>
    /// The piston at its new length, its corner shifted by the given offset. A plain piston at a
    /// whole-cell length and offset stays on the grid; anything else is placed by metres.
    /// </summary>
    private static GridPart Lengthened(GridPart piston, PartDef def, double metres,
        double cornerDx, double cornerDy)
    {
        var wholeMetres = PartPlacement.IsWholeCells(metres);

        var resized = new GridPart(piston)
        {
            HeightMetres = PartPlacement.Quantize(metres)
        };

        if (!piston.Precise && wholeMetres)
        {
            // Rounding absorbs float noise, so 0.6 m becomes 3 cells, not 2.
            double SnapToCell(double metres) => Math.Round(metres / 0.2);

            if (PartPlacement.IsWholeCells(cornerDx) && PartPlacement.IsWholeCells(cornerDy))
            {
                return new GridPart(resized)
                {
                    GridX = piston.GridX + (long)SnapToCell(cornerDx),
                    GridY = piston.GridY + (long)SnapToCell(cornerDy)
                };
            }
        }

        return PartPlacement.PlacedAt(resized, def, piston.OriginXMetres + cornerDx,
            piston.OriginYMetres + cornerDy);
    }

    /// <summary>
    /// Splits are memoised per blueprint, so the computation must depend only on the blueprint
    /// passed in.
    /// </summary>
    private static readonly BlueprintMemo<IReadOnlyList<IReadOnlySet<string>>> IgnitionSplitCache = new(
        ComputeIgnitionSplit);

    private static IReadOnlyList<IReadOnlySet<string>>? ComputeIgnitionSplit(GridBlueprint bp)
    {
        List<string>? released = null;
        foreach (var part in bp.Parts)
        {
            // Only pistons armed to detach at ignition count. Each must still hold its head, be a
            // piston and have its head attached to something.
            if (part.PistonDetach != PistonDetachMode.AtIgnition) continue;
            if (part.PistonHeadReleased) continue;
            if (PartCatalog.Resolve(part)?.Piston is null) continue;

            if (!JointTopology.PistonEndsOf(bp, part.InstanceId).HeadAttached) continue;

            (released ??= []).Add(part.InstanceId);
        }
        if (released == null) return null;

        var parts = VesselPartitioner.Partition(WithReleasedHeads(bp, released),
            VesselPartitioner.MechanicalPair);
        // One group means no split. This reports null, the same as when nothing is armed.
        return parts.Count >= 2 ? parts : null;
    }


    /// <summary>
    /// The piston's stroke in whole cells: at least 1, and at most what the spec reaches.
    /// </summary>
    public static (int Min, int Max) CellRange(PistonSpec spec)
    {
        // The 1e-9 tolerances absorb float noise. For example, 0.6/0.2 is 2.9999999999999996,
        // which would floor to 2 without it. A 0.5 m minimum ceils to 3 cells.
        var min = Math.Max(1, (int)Math.Ceiling(spec.MinLengthMetres / 0.2 - 1e-9));
        var max = Math.Floor(spec.MaxLengthMetres / 0.2 + 1e-9);
        // Max never drops below min, so a spec shorter than a cell still gets 1 cell, even beyond
        // its own maximum.
        return (min, Math.Max(min, (int)max));
    }

    /// <summary>
    /// The stroke in metres: whole cells when <paramref name="wholeCells"/> is set, the spec's
    /// own range otherwise.
    /// </summary>
    private static (double Min, double Max) LengthRange(PistonSpec spec, bool wholeCells)
    {
        if (!wholeCells) return (spec.MinLengthMetres, spec.MaxLengthMetres);

        var (minCells, maxCells) = CellRange(spec);
        return (minCells * 0.2, maxCells * 0.2);
    }

    /// <summary>
    /// Collapses a blueprint to its launch vessel: of the groups an ignition leaves behind, the
    /// one that carries a command pod. When there is no split, or not exactly one group with a
    /// command pod, the blueprint launches as built.
    /// </summary>
    public static GridBlueprint LaunchVehicle(GridBlueprint bp)
    {
        var groups = IgnitionSplit(bp);
        if (groups == null) return bp;

        IReadOnlySet<string>? launch = null;
        foreach (var group in groups)
        {
            if (!HasCommand(bp, group)) continue;
            if (launch != null) return bp; // more than one pod at ignition: not launchable as one
            launch = group;
        }
        // When no group has a pod, the blueprint launches as built.
        if (launch == null) return bp;

        // Parts keep their original order.
        var parts = new List<GridPart>(launch.Count);
        foreach (var part in bp.Parts)
            if (launch.Contains(part.InstanceId)) parts.Add(part);
        return bp.With(parts: parts);
    }

    /// <summary>
    /// The groups one ignition would leave behind once every piston set to release its head at
    /// ignition has done so. Null when nothing is set to release or the design stays in one piece.
    /// </summary>
    public static IReadOnlyList<IReadOnlySet<string>>? IgnitionSplit(GridBlueprint bp)
        => IgnitionSplitCache.Get(bp);

    /// <summary>The blueprint with the heads of the <paramref name="armed"/> pistons released.</summary>
    public static GridBlueprint WithReleasedHeads(
        GridBlueprint bp, IReadOnlyCollection<string> armed)
    {
        // Ids not in the blueprint are ignored. Released pistons are new copies, and the input is
        // left unchanged.
        var set = new HashSet<string>(armed);
        var parts = new List<GridPart>(bp.Parts.Count);
        foreach (var part in bp.Parts)
            parts.Add(set.Contains(part.InstanceId)
                ? new GridPart(part) { PistonHeadReleased = true }
                : part);
        return bp.With(parts: parts);
    }

    private static bool HasCommand(GridBlueprint bp, IReadOnlySet<string> group)
    {
        foreach (var id in group)
        {
            // Ids missing from the blueprint are skipped.
            var part = bp.ByInstanceId(id);
            if (part is not null && PartCatalog.Resolve(part)?.Category == PartCategory.Command)
                return true;
        }
        return false;
    }

    /// <summary>
    /// What releasing the heads of the <paramref name="armed"/> pistons does.
    ///
    /// <c>Unknown</c> when the result does not hold exactly one command pod, <c>StillJoined</c>
    /// when it stays one vessel, and <c>Frees</c> otherwise, together with the armed pistons that
    /// ride with the command pod.
    /// </summary>
    public static System.ValueTuple<TowerOutcome, List<string>> ReleaseCheck(
        GridBlueprint bp, IReadOnlyCollection<string> armed)
    {
        var brought = new List<string>();
        var base_ = WithReleasedHeads(bp, armed);

        var groups = VesselPartitioner.Partition(base_, VesselPartitioner.MechanicalPair);

        IReadOnlySet<string>? mine = null;
        int claims = 0;
        foreach (var group in groups)
            if (HasCommand(base_, group)) { mine = group; claims++; }
        // Zero pods or several pods give Unknown, and this is checked before StillJoined.
        if (claims != 1 || mine is null) return (TowerOutcome.Unknown, brought);
        if (groups.Count == 1) return (TowerOutcome.StillJoined, brought);

        // The list keeps the order of armed.
        foreach (var id in armed) if (mine.Contains(id)) brought.Add(id);
        return (TowerOutcome.Frees, brought);
    }
}
