using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    // Picks the part mirrored onto reflectedX. A screen-flipped match wins, then one
    // mirrored the other way at the same rotation, then any same-rotation match.
    // Where several such parts stack on one cell, the part's own stack rank picks.
    private static bool TryChooseMirrorCounterpart(
        GridPart part,
        IReadOnlyList<GridPart> candidates,
        long reflectedX,
        out GridPart counterpart,
        IReadOnlyList<GridPart> stackSource = null)
    {
        counterpart = null;
        // A part inside a frame never gets a counterpart here.
        if (part.FrameId != null)
            return false;
        var (flippedRotation, flippedMirrored) = PartOrientation.ComposeScreenFlipH(part.Rotation, part.Mirrored);

        bool SitsOnReflectedCell(GridPart candidate) =>
            candidate.InstanceId != part.InstanceId
            && candidate.FrameId == null
            && PartVariants.SameSizedPart(candidate, part)
            && !part.Precise
            && !candidate.Precise
            && candidate.GridX == reflectedX
            && candidate.GridY == part.GridY;

        GridPart flippedMatch = null;
        GridPart oppositeMatch = null;
        GridPart anyMatch = null;
        int flippedCount = 0;
        int oppositeCount = 0;
        int anyCount = 0;
        foreach (var candidate in candidates)
        {
            if (!SitsOnReflectedCell(candidate))
                continue;
            bool flipped = candidate.Rotation == flippedRotation && candidate.Mirrored == flippedMirrored;
            // Candidates neither screen-flipped nor at the part's own rotation take no part in any
            // tier.
            if (!flipped && candidate.Rotation != part.Rotation)
                continue;
            anyMatch = candidate;
            anyCount++;
            if (flipped)
            {
                flippedMatch = candidate;
                flippedCount++;
            }
            else if (candidate.Mirrored != part.Mirrored)
            {
                oppositeMatch = candidate;
                oppositeCount++;
            }
        }

        // 0: screen-flipped, 1: mirrored the other way, 2: any same-rotation match.
        int tier = flippedCount > 0 ? 0 : oppositeCount > 0 ? 1 : 2;
        // Tier 2 only remains when no flipped or opposite match exists, so its matches all share
        // the part's rotation and mirroring.
        int count = tier switch
        {
            0 => flippedCount,
            1 => oppositeCount,
            _ => anyCount,
        };
        if (count == 1)
        {
            counterpart = tier switch
            {
                0 => flippedMatch,
                1 => oppositeMatch,
                _ => anyMatch,
            };
            return true;
        }
        if (count == 0)
            return false;

        // The bucket passed in holds only the reflected cell, so the part itself is not in it; its
        // rank has to come from the full part list, where it appears.
        int rank = StackRank(part, stackSource ?? candidates);
        int seen = 0;
        foreach (var candidate in candidates)
        {
            if (!SitsOnReflectedCell(candidate))
                continue;
            bool flipped = candidate.Rotation == flippedRotation && candidate.Mirrored == flippedMirrored;
            bool inTier = tier switch
            {
                0 => flipped,
                1 => !flipped && candidate.Rotation == part.Rotation && candidate.Mirrored != part.Mirrored,
                _ => flipped || candidate.Rotation == part.Rotation,
            };
            // Takes the rank-th in-tier candidate in list order: a part second in its own stack
            // pairs with the second match across the axis. If the rank reaches past the last
            // match, nothing is chosen.
            if (inTier && seen++ == rank)
            {
                counterpart = candidate;
                return true;
            }
        }
        return false;
    }

    // Position of a part among the identical parts stacked on its own cell, in list order.
    private static int StackRank(GridPart part, IReadOnlyList<GridPart> candidates)
    {
        int rank = 0;
        foreach (var candidate in candidates)
        {
            // Only identical parts earlier in the list raise the rank. If the part is absent, the
            // total count of such parts is returned.
            if (candidate.InstanceId == part.InstanceId)
                return rank;
            if (PartVariants.SameSizedPart(candidate, part)
                && candidate.GridX == part.GridX
                && candidate.GridY == part.GridY
                && candidate.Rotation == part.Rotation
                && candidate.Mirrored == part.Mirrored)
                rank++;
        }
        return rank;
    }

    // The ids plus their compound parts and, in mirror mode, each part's mirror counterpart.
    private HashSet<string> ExpandPartIdsWithMirrorCounterparts(IEnumerable<string> ids)
    {
        var expanded = new HashSet<string>(ids);
        // Compound members are added first so they get counterparts too. The second expansion
        // below pulls in the counterparts' own compound members.
        CompoundParts.ExpandSelection(_blueprint, expanded);
        if (!_mirrorMode)
            return expanded;
        // A set that already holds every part has nothing left to gain.
        if (expanded.Count == _blueprint.Parts.Count && _blueprint.Parts.All(p => expanded.Contains(p.InstanceId)))
            return expanded;

        // Parts are bucketed by catalog id and cell, so a counterpart must share the part's
        // catalog id, and each lookup is a single probe.
        var partsByCell = new Dictionary<(string, long, long), List<GridPart>>();
        foreach (var part in _blueprint.Parts)
        {
            (string, long, long) key = (part.CatalogId, part.GridX, part.GridY);
            if (!partsByCell.TryGetValue(key, out var stacked))
            {
                stacked = new List<GridPart>(1);
                partsByCell.Add(key, stacked);
            }
            stacked.Add(part);
        }

        // Iterates a copy because counterparts are added to the set inside the loop. Only the ids
        // present before the loop are looked up.
        foreach (var id in new List<string>(expanded))
        {
            var part = FindByInstanceId(id);
            if (part == null)
                continue;
            var def = PartCatalog.Resolve(part);
            if (def == null)
                continue;
            if (part.Precise)
            {
                GridPart twin = null;
                if (BuilderPreciseEdit.TryFindTwin(part, def, _blueprint.Parts, MirrorAxisSumMetres, out twin) && twin != null)
                    expanded.Add(twin.InstanceId);
            }
            else
            {
                var (width, _) = RotatedCellSize(part, def);
                long reflectedX = ReflectedGridX(MirrorPlacementAxisX, part.GridX, width);
                // A part whose reflection lands on its own column straddles the axis; it is its
                // own mirror and gets no counterpart.
                if (reflectedX != part.GridX
                    && partsByCell.TryGetValue((part.CatalogId, reflectedX, part.GridY), out var stacked)
                    && TryChooseMirrorCounterpart(part, stacked, reflectedX, out var counterpart, _blueprint.Parts)
                    && counterpart != null)
                    expanded.Add(counterpart.InstanceId);
            }
        }
        CompoundParts.ExpandSelection(_blueprint, expanded);
        return expanded;
    }

    // Twice the mirror axis in metres: a precise part's position and its twin's sum to this.
    private double MirrorAxisSumMetres => 2d * MirrorPlacementAxisX * CellMetres;

    private static long ReflectedGridX(double axis, long gridX, long width)
    {
        // The part's right edge maps to the twin's left edge. With axis 5, gridX 2 and width 3,
        // the result is 10 − 5 = 5, so cells 2..4 mirror to 5..7. With axis 4.5 the result is 9 −
        // 5 = 4.
        return (long)Math.Round(2d * axis - (gridX + width));
    }

    public bool TryMoveSelectedDecalFree(double newX, double newY)
    {
        if (_selectedDecalInstanceId == null)
            return false;
        var decal = FindDecalByInstanceId(_selectedDecalInstanceId);
        if (decal == null)
            return false;
        double dx = newX - (decal.GridX + decal.SubX);
        double dy = newY - (decal.GridY + decal.SubY);
        // Sub-0.0001-cell deltas count as no move and report false.
        if (Math.Abs(dx) < 0.0001 && Math.Abs(dy) < 0.0001)
            return false;
        return MoveSelectedDecalsBy(dx, dy, snapPrimary: false);
    }

    private bool TryMoveSelectedDecal(long newX, long newY)
    {
        if (_selectedDecalInstanceId == null)
            return false;
        var decal = FindDecalByInstanceId(_selectedDecalInstanceId);
        if (decal == null)
            return false;
        // Already resting exactly on that whole cell. A move still runs when only the sub offset
        // differs, which clears it.
        if (decal.GridX == newX && decal.GridY == newY && decal.SubX == 0d && decal.SubY == 0d)
            return false;
        return MoveSelectedDecalsBy(
            newX - (decal.GridX + decal.SubX),
            newY - (decal.GridY + decal.SubY),
            snapPrimary: true);
    }

    // Pairs of each selected decal with its mirror twin; none outside mirror mode
    // (DecalMirrorTwin owns the math).
    private List<(string DecalId, string TwinId)> MirrorTwinsOfSelectedDecals()
    {
        if (!_mirrorMode)
            return NoDecalTwinPairs;
        return GarleZa.Core.Rocket.Decal.DecalMirrorTwin.Pairs(_blueprint.Decals, _selectedDecalInstanceIds, MirrorPlacementAxisX);
    }

    private HashSet<string> SelectedDecalIdsWithMirrorTwins()
    {
        var ids = new HashSet<string>(_selectedDecalInstanceIds);
        foreach (var pair in MirrorTwinsOfSelectedDecals())
            ids.Add(pair.TwinId);
        return ids;
    }

    // Recompute each twin from its partner rather than copying it. With editedId,
    // only that decal's twins refresh; without it, every selected twin does.
    private void ReflectOntoDecalTwins(List<Decal> decals, string editedId = null)
    {
        if (!_mirrorMode)
            return;
        // During a drag the pinned pair set is used, so twins found mid-gesture are not picked up.
        var pairs = _decalDragTwinPairs ?? MirrorTwinsOfSelectedDecals();
        foreach (var (decalId, twinId) in pairs)
        {
            if (editedId != null && decalId != editedId)
                continue;
            int editedIndex = decals.FindIndex(d => d.InstanceId == decalId);
            int twinIndex = decals.FindIndex(d => d.InstanceId == twinId);
            if (editedIndex < 0 || twinIndex < 0)
                continue;
            var edited = FindDecalByInstanceId(decalId);
            if (edited == null)
                continue;
            // A twin's follow mode is seeded once per drag, from its state before Reflect
            // overwrites it.
            if (_decalDragTwinPairs != null && !_decalMirrorFollowers.ContainsKey(twinId))
                _decalMirrorFollowers[twinId] = DecalTargetsAreAuto(decals[twinIndex]);
            decals[twinIndex] = GarleZa.Core.Rocket.Decal.DecalMirrorTwin.Reflect(
                decals[twinIndex],
                edited,
                decals[editedIndex],
                MirrorPlacementAxisX);
        }
    }

    // The decal drag pins its twin set at gesture start, so the set cannot change
    // while the gesture runs.
    public void BeginDecalDrag()
    {
        // Followers are cleared at both ends of a drag, so each gesture reseeds them.
        _decalDragTwinPairs = MirrorTwinsOfSelectedDecals();
        _decalMirrorFollowers.Clear();
    }

    public void EndDecalDrag()
    {
        _decalDragTwinPairs = null;
        _decalMirrorFollowers.Clear();
    }

    // Move every selected decal and its twins together. A snapped primary lands on
    // whole cells. _decalDragTwinPairs pins the twin set for the whole gesture
    // (BeginDecalDrag).
    private bool MoveSelectedDecalsBy(double dx, double dy, bool snapPrimary)
    {
        var twinPairs = _decalDragTwinPairs ?? MirrorTwinsOfSelectedDecals();
        var decals = new List<Decal>(_blueprint.Decals);
        bool anyMoved = false;
        for (int i = 0; i < decals.Count; i++)
        {
            var decal = decals[i];
            if (!_selectedDecalInstanceIds.Contains(decal.InstanceId))
                continue;
            double nx = decal.GridX + decal.SubX + dx;
            double ny = decal.GridY + decal.SubY + dy;
            if (snapPrimary && decal.InstanceId == _selectedDecalInstanceId)
            {
                // Only the primary snaps; the other selected decals move by the raw delta.
                nx = Math.Round(nx);
                ny = Math.Round(ny);
            }
            // The 1e-9 nudge keeps float residue from dropping a cell: nx = 2.9999999999 floors to
            // 3, not 2. The negative sub offset that leaves is clamped to 0 by the Max below.
            int gx = (int)Math.Floor(nx + 1e-9);
            int gy = (int)Math.Floor(ny + 1e-9);
            double sx = Math.Max(0, nx - gx);
            double sy = Math.Max(0, ny - gy);
            // Near-zero residue is cleared so a decal on a whole cell has SubX exactly 0, which
            // the equality test in TryMoveSelectedDecal relies on.
            if (sx < 1e-9)
                sx = 0;
            if (sy < 1e-9)
                sy = 0;
            decals[i] = decal.With(
                gridX: gx,
                gridY: gy,
                subX: sx,
                subY: sy);
            anyMoved = true;
        }
        if (!anyMoved)
            return false;
        if (twinPairs.Count > 0)
        {
            // A twin not yet followed seeds its follow-mode from its current
            // targets, then the live displacement is carried onto the twins.
            foreach (var (_, twinId) in twinPairs)
            {
                if (_decalMirrorFollowers.ContainsKey(twinId))
                    continue;
                var twin = FindDecalByInstanceId(twinId);
                if (twin != null)
                    _decalMirrorFollowers[twinId] = DecalTargetsAreAuto(twin);
            }
            GarleZa.Core.Rocket.Decal.DecalMirrorTwin.Carry(decals, twinPairs, MirrorPlacementAxisX);
        }
        // The blueprint is replaced once, after the twins have been carried, so both sides change
        // together.
        _blueprint = _blueprint.With(decals: decals);
        _canvas.QueueRedraw();
        return true;
    }

    // Revert to the pre-drag blueprint, then delete the dragged decals together
    // with their mirror twins.
    public bool DeleteDraggedDecals(GarleZa.Core.Rocket.Blueprint.GridBlueprint dragStart, bool dragPushedUndo)
    {
        // Take the drag's pinned twin set before the drag is ended.
        var dragPairs = _decalDragTwinPairs;
        if (dragPushedUndo)
            DropUnusedUndo();
        // The blueprint is restored before deleting, so the delete runs against the pre-drag
        // decals and the undo taken for the drag is dropped first.
        RestoreGestureStart(dragStart);
        var dragIds = new HashSet<string>(_selectedDecalInstanceIds);
        if (dragPairs == null)
            dragPairs = MirrorTwinsOfSelectedDecals();   // no pinned set: derive it now
        foreach (var pair in dragPairs)
            dragIds.Add(pair.Twin);
        EndDecalDrag();
        return DeleteDecals(dragIds);
    }

    // Adds the missing mirror twins of the selected decals. dragPushedUndo tells
    // that the undo for this gesture has already been taken.
    public bool GainMissingDecalMirrorTwins(bool dragPushedUndo)
    {
        if (!_mirrorMode || _selectedDecalInstanceIds.Count == 0)
            return false;
        // Each new twin draws a fresh id, advancing _decalCounter once per twin.
        var twins = GarleZa.Core.Rocket.Decal.DecalMirrorTwin.Missing(
            _blueprint.Decals,
            _selectedDecalInstanceIds,
            MirrorPlacementAxisX,
            () => $"d{_decalCounter++}",
            _decalDragTwinPairs);
        if (twins.Count == 0)
            return false;
        // The undo is pushed before the change and only once per gesture.
        if (!dragPushedUndo)
            PushUndo();
        var decals = new List<Decal>(_blueprint.Decals);
        foreach (var twin in twins)
            decals.Add(CapturePlacementTargets(twin));
        _blueprint = _blueprint.With(decals: decals);
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    // Relocate the selection in whole-cell steps; in mirror mode the twins follow
    // at the reflected offset.
    private bool TryMoveSelectionBy(long dx, long dy)
    {
        if (dx == 0L && dy == 0L)
            return false;
        if (_selectedInstanceIds.Count == 0)
            return false;
        // Locked imports and section selections take the cell-move path.
        if (HasLockedImportSelection || SelectionHasSection)
            return MoveSelectionByCells(dx, dy);
        var ids = new HashSet<string>(_selectedInstanceIds);
        var moved = new Dictionary<string, GridPart>();
        foreach (var part in _blueprint.Parts)
        {
            if (!ids.Contains(part.InstanceId))
                continue;
            // Offsets apply to each part's position before the move.
            moved[part.InstanceId] = CopyPartAt(part, part.GridX + dx, part.GridY + dy);
        }
        if (moved.Count == 0)
            return false;
        if (_mirrorMode)
        {
            // Twins follow their companion at the mirrored offset.
            foreach (var (primary, twin, axis, width) in MirrorCounterpartsOfSelection())
            {
                if (moved.ContainsKey(twin.InstanceId))
                    continue;   // the twin was selected itself; it has already moved
                // A precise primary's twin is rebuilt in metres from the moved primary. If its
                // definition does not resolve, it falls back to the grid reflection below.
                if (primary.Precise)
                {
                    var twinDef = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(primary);
                    if (twinDef != null)
                    {
                        moved[twin.InstanceId] = BuilderPreciseEdit.TwinFrom(
                            moved[primary.InstanceId],
                            twin,
                            twinDef,
                            MirrorAxisSumMetres);
                        continue;
                    }
                }
                // Reflected from the primary's new column: with axis 5, width 2 and the primary
                // moved to gridX 3, the twin lands at 10 − 5 = 5. It keeps the primary's new row.
                long reflectedX = ReflectedGridX(axis, primary.GridX + dx, width);
                moved[twin.InstanceId] = CopyPartAt(twin, reflectedX, primary.GridY + dy);
            }
        }
        // List order is kept, so render order and stack ranks stay stable across the move.
        var parts = new List<GridPart>(_blueprint.Parts.Count);
        foreach (var part in _blueprint.Parts)
            parts.Add(moved.TryGetValue(part.InstanceId, out var movedPart) ? movedPart : part);
        // A hanging decal rides its instance wherever the part lands.
        var decalMirrorMap = AddMissingMirrorTwins(parts, ids);
        var proposed = _blueprint.With(parts: parts, decals: DecalsFollowing(parts, decalMirrorMap));
        // A rejected edit leaves the blueprint untouched and reports no move.
        if (!AcceptEmbeddedReachEdit(_blueprint, proposed))
            return false;
        _blueprint = proposed;
        RefreshForDrag();
        _canvas.QueueRedraw();
        ReportSelectionMoved();
        return true;
    }

    // Visible-topmost picking in render order.
    public GridPart HitTestPartAt(long cellX, long cellY)
    {
        var renderParts = PartRenderOrder.Resolve(_blueprint);
        GridPart forwardFirstBody = null;
        // Walks back from the last-drawn part, so the topmost visible part is tested first.
        for (int i = renderParts.Count - 1; i >= 0; i--)
        {
            var part = renderParts[i];
            if (IsSectionPart(part))
                continue;   // sections are not picked here
            if (IsPartHidden(part))
                continue;
            var def = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(part);
            if (def == null)
                continue;
            var (w, h) = RotatedCellSize(part, def);
            // A precise part is picked by its in-cell point, not its rotated
            // footprint.
            if (part.Precise)
            {
                // The cell is probed at its centre point.
                if (!BuilderPreciseEdit.ContainsCellPoint(part, def, cellX + 0.5, cellY + 0.5))
                    continue;
            }
            else
            {
                // A warped outline, when present, replaces the rectangle test.
                var warped = PartFootprint.WarpedOutline(def, part, w, h);
                if (warped != null
                    ? !PartFootprint.ContainsPoint(warped, new Vec2D(cellX + 0.5, cellY + 0.5))
                    : (cellX < part.GridX || cellX >= part.GridX + w
                       || cellY < part.GridY || cellY >= part.GridY + h))
                    continue;
            }

            // Parts that pick last are only remembered as a fallback, so any other
            // part containing the point wins over them.
            if (PartRenderOrder.PicksLast(def, part))
            {
                // Only the topmost pick-last part is kept; it is returned only if no other part
                // contains the cell.
                forwardFirstBody ??= part;
                continue;
            }
            return part;
        }
        // Null when no part covers the cell.
        return forwardFirstBody;
    }

    // The part-clipping cheat; never active in story mode.
    public bool ClippingEnabled => !_storyMode && (FrontendHost.Current?.Settings.CheatPartClipping ?? false);
    // Default-on: enlarged touch hit boxes for parts.
    public static bool MobilePartTouchTargetsEnabled => FrontendHost.Current?.Settings.EnlargeMobilePartTouchTargets ?? true;

    // Default-off: a single-finger drag on the builder canvas selects instead
    // of painting parts.
    public static bool LassoTouchSelectEnabled => FrontendHost.Current?.Settings.BuilderLassoTouchSelect ?? false;

    // Default-off builder overlays, each with its own setting.
    public static bool ShowCollidersOverlayEnabled => FrontendHost.Current?.Settings.BuilderShowColliders ?? false;
    public static bool ShowCentreOfMassOverlayEnabled => FrontendHost.Current?.Settings.BuilderShowCentreOfMass ?? false;
    public static bool ShowAeroCentreOverlayEnabled => FrontendHost.Current?.Settings.BuilderShowAeroCentre ?? false;
    public static bool ShowThrustCentreOverlayEnabled => FrontendHost.Current?.Settings.BuilderShowThrustCentre ?? false;

    // True when the given footprint collides with a placed part; the whole
    // footprint is probed.
    public bool CollidesWithExisting(
        long x,
        long y,
        long w,
        long h,
        string ignoreInstance,
        PartDef candidateDef = null,
        GridPart candidate = null)
    {
        // With clipping on, nothing ever collides.
        if (ClippingEnabled)
            return false;
        foreach (var p in _blueprint.Parts)
        {
            // The part being moved is skipped so it does not collide with itself.
            if (ignoreInstance != null && p.InstanceId == ignoreInstance)
                continue;
            if (IsSectionPart(p))
                continue;   // sections never collide
            var def = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(p);
            if (def == null) continue;
            // The box test uses strict bounds, so touching edges do not collide: x = 0, w = 2
            // against a part at GridX 2 gives 2 > 2, which is false.
            var (pw, ph) = RotatedCellSize(p, def);
            // Precise parts test against the rect in metres; others against their
            // cell box and, where they have one, their warped outline.
            if (p.Precise)
            {
                // The cell rectangle is scaled to metres to meet the precise part's geometry.
                if (!BuilderPreciseEdit.RectOverlapsPart(
                    x * CellMetres,
                    y * CellMetres,
                    w * CellMetres,
                    h * CellMetres,
                    p,
                    def))
                    continue;
            }
            else if (!(x + w > p.GridX && p.GridX + pw > x && y + h > p.GridY && p.GridY + ph > y))
            {
                continue;
            }
            else
            {
                var warped = PartFootprint.WarpedOutline(def, p, pw, ph);
                // Box overlap alone is not enough when the placed part has a warped outline; the
                // outline must overlap too.
                if (warped != null && !PartFootprint.Overlaps(warped, CellRectOutline(x, y, x + w, y + h)))
                    continue;
            }

            // Overlap allowances and the hull test.
            if (candidateDef != null && PartOverlapAllowed(candidateDef, def))
                continue;
            // A placed part that allows overlap never blocks anything.
            if (def.AllowsPartOverlap)
                continue;
            // After the allowances, the hull test has the final say.
            if (!HullsCollide(candidateDef, candidate, p, def))
                continue;
            return true;
        }
        return false;
    }

    // Whether the candidate's hull footprint intersects the placed part's.
    internal static bool HullsCollide(
        PartDef candidateDef,
        GridPart candidate,
        GridPart placed,
        PartDef placedDef)
    {
        if (candidateDef == null || candidate == null)
            return true;   // no candidate hull — the cell test already said overlap
        var a = HullInfo(candidate, candidateDef);
        var b = HullInfo(placed, placedDef);
        return BlueprintContactGraph.HullsOverlap(ref a, ref b, 0d, 0d, 0d, 0d);
    }

    private static BlueprintContactGraph.PartInfo HullInfo(GridPart part, PartDef def)
    {
        var (w, h) = GarleZa.Core.Rocket.Parts.PartOrientation.CellSize(part, def);
        var outline = part.Precise
            ? PartFootprint.Outline(def, part, w, h)
            : PartFootprint.WarpedOutline(def, part, w, h);
        return new BlueprintContactGraph.PartInfo(part, def, w, h, outline, null);
    }

    // The pair rule shared with the blueprint's overlap checks.
    private static bool PartOverlapAllowed(PartDef candidateDef, PartDef placedDef)
    {
        return GridBlueprintOverlaps.PairAllowsOverlap(candidateDef, placedDef);
    }

    // Authored cell footprint of a catalog part.
    public static long WidthCells(PartDef def) => GarleZa.Core.Rocket.Parts.PartOrientation.AuthoredCells(def).Width;
    public static long HeightCells(PartDef def) => GarleZa.Core.Rocket.Parts.PartOrientation.AuthoredCells(def).Height;

    // A free size in metres (at least one cell) beats a cell override, which
    // beats the authored cells.
    public static long FootprintCells(long? cellOverride, double? freeMetres, long authoredCells)
    {
        // Rounded to whole cells with a floor of one. With 0.5 m cells, 1.3 m gives round(2.6) =
        // 3, and 0.1 m gives round(0.2) = 0, raised to 1.
        if (freeMetres != null)   // any free size down to 1×1
            return Math.Max(1L, (long)Math.Round(freeMetres.Value / CellMetres));
        return cellOverride ?? authoredCells;
    }

}
