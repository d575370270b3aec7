/*
 * Applies the builder's edits to the selected part: stepping it through its size family, moving
 * it, and adding missing mirror twins. A resize picks its target through SelectedSizeNeighbour,
 * plans the new anchor and pushed-part shifts with SizeStepPlacement (in cells, or in metres for
 * precise parts), and repeats the plan for the mirror twin. It then rebuilds the blueprint with
 * compound members and decals following. A move replaces the selected part and, in mirror mode,
 * its counterpart, and commits only if AcceptEmbeddedReachEdit accepts the result. Each successful
 * edit here replaces _blueprint, refreshes the builder and queues a canvas redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Returns the definition one size step smaller (negative direction) or larger, or null when
    /// the selection is import-locked, nothing is selected, or the part cannot be resized or
    /// size-stepped.
    /// </summary>
    public PartDef? SelectedSizeNeighbour(int direction)
    {
        if (HasLockedImportSelection)
            return null;
        if (_selectedInstanceId is null || _blueprint is null)
            return null;
        GridPart? part = TransformTarget;
        if (part is null || !PartSupportsResize(part) || !IsSizeSteppable(part))
            return null;
        // The size tutorial's own part allows just one scripted step. On the "tank_size_arrows"
        // step only growing a 1.6 m fuel tank to 2.4 m is offered; on any other step only
        // shrinking 2.4 m to 1.6 m. `direction > 0 != open` parses as `(direction > 0) != open`,
        // so direction -1 on a non-arrow step passes.
        if (IsSizeTutorialStep && part.InstanceId == _tutorialSizePartId)
        {
            bool open = _guidance.CurrentStep.Id == "tank_size_arrows";
            double current = open ? 1.6 : 2.4;
            double wanted = open ? 2.4 : 1.6;
            if (part.CatalogId != "fuel_tank"
                || direction > 0 != open
                || PartCatalog.Resolve(part) is not { } source
                || Math.Abs(source.Width - current) > 0.000001)
                return null;
            return PartSizeFamilies.Neighbour(PartCatalog.Palette, source, direction,
                candidate => Math.Abs(candidate.Width - wanted) < 0.000001);
        }
        // Cached per part version: the palette and progression only change
        // between drags, so the two neighbour lookups are not re-walked every
        // frame the resize buttons are held.
        if (!ReferenceEquals(_sizeNeighbourPart, part)
            || _sizeNeighbourGeneration != PartCatalog.Generation
            || !ReferenceEquals(_sizeNeighbourProgression, _progressionState))
        {
            // The cache is keyed on the part object's reference, the catalog generation and the
            // progression state object; a change to any of them recomputes both neighbours.
            _sizeNeighbourPart = part;
            _sizeNeighbourGeneration = PartCatalog.Generation;
            _sizeNeighbourProgression = _progressionState;
            PartDef? definition = PartCatalog.Resolve(part);
            // Both neighbours skip locked definitions; an unresolvable part caches null for both
            // directions.
            _sizeNeighbourSmaller = definition is null
                ? null
                : PartSizeFamilies.Neighbour(PartCatalog.Palette, definition, -1, def => !IsPartLocked(def));
            _sizeNeighbourLarger = definition is null
                ? null
                : PartSizeFamilies.Neighbour(PartCatalog.Palette, definition, 1, def => !IsPartLocked(def));
        }
        // A direction of zero falls through to the larger neighbour.
        return direction < 0 ? _sizeNeighbourSmaller : _sizeNeighbourLarger;
    }

    /// <summary>
    /// True when the current guidance step focuses on the selected part, which blocks
    /// TryResizeSelected; the size tutorial's part is exempt so its scripted step can run.
    /// </summary>
    public bool SelectedSizeStepHeld
    {
        get
        {
            if (IsSizeTutorialStep
                && _selectedInstanceId == _tutorialSizePartId)
                return false;
            if (_selectedInstanceId is not null &&
                _guidance?.CurrentStep is { } step &&
                _blueprint?.ByInstanceId(_selectedInstanceId) is { } part)
            {
                // A required part choice takes precedence over the focus key; without either, the
                // step does not hold the part.
                return step.FocusPartChoice is { } required
                    ? PartChoice.From(part) == required
                    : step.FocusKey is { } key && part.CatalogId == key;
            }
            return false;
        }
    }

    private static bool IsSizeSteppable(GridPart part)
        => BuilderPreciseEdit.IsSizeSteppable(part);

    /// <summary>The part stepped to <paramref name="target"/>: its catalog item,
    /// variant and width. Preset sizes are dropped; a height-preserving or piston
    /// part keeps its own height.</summary>
    private static GridPart SteppedTo(GridPart part, PartDef target)
        => new(part)
        {
            CatalogId = target.Id,
            VariantId = target.VariantKey,
            WidthMetres = target.Width,
            HeightMetres = target.PreserveHeightOnResize || target.Piston is not null ? part.HeightMetres
                ?? PartCatalog.Resolve(part)?.Height ?? target.Height : target.Height,
            PresetWidthMetres = null,
            PresetHeightMetres = null
        };

    /// <summary>Whether a resize step pushes neighbouring parts aside; on by default.</summary>
    public static bool ResizePushesParts =>
        FrontendHost.Current?.Settings.BuilderResizePushesParts ?? true;

    /// <summary>Whether dropping a part onto the palette deletes it; on by default.</summary>
    public static bool DropOnPaletteDeletes =>
        FrontendHost.Current?.Settings.BuilderDropOnPaletteDeletes ?? true;

    /// <summary>Whether a double tap selects the parts connected to the tapped one;
    /// on by default.</summary>
    public static bool DoubleTapSelectsConnected =>
        FrontendHost.Current?.Settings.BuilderDoubleTapSelectsConnected ?? true;

    /// <summary>
    /// Step the selected part to the next smaller or larger size in its family,
    /// shifting the parts the step pushes and resizing its mirror twin alongside.
    /// </summary>
    public bool TryResizeSelected(int direction)
    {
        if (HasLockedImportSelection)
        {
            RejectLockedImportEdit();
            return false;
        }
        // Checked before the neighbour lookup, so a guidance-focused part is never resized even
        // when a neighbour exists.
        if (SelectedSizeStepHeld)
            return false;
        PartDef? target = SelectedSizeNeighbour(direction);
        if (target is null)
            return false;
        GridPart? part = TransformTarget;
        // A non-null target means the neighbour lookup already resolved this part, so Resolve
        // cannot return null here.
        PartDef source = PartCatalog.Resolve(part)!;
        // A piston with no stored height is given its built length explicitly, because SteppedTo
        // keeps a piston's own height.
        if (source.Piston is not null && part.HeightMetres is null)
            part = new GridPart(part) { HeightMetres = PistonTravel.BuiltLength(source, part) };
        // Precise parts are resized in metres rather than grid cells.
        if (part.Precise)
        {
            return TryResizeSelectedExact(part, source, target);
        }
        PartDef oldDef = source;
        PartDef nextDef = target;
        GridPart? twin = MirrorTwinOf(part);
        // When the part is a compound root, its members and the twin's members are removed from
        // the planning blueprint, so the plan computes no shifts for them. FollowSteppedCompounds
        // re-derives them after the step.
        GridBlueprint resized = WithoutCompoundMembers(_blueprint!, part, twin);
        // Plans the resize from the part's cell size before and after the step, returning the new
        // anchor and the shifts of pushed parts.
        var plan = SizeStepPlacement.Resize(resized, part,
            PartOrientation.CellSize(part, oldDef),
            PartOrientation.CellSize(SteppedTo(part, target), nextDef),
            PartCatalog.TryById, twin?.InstanceId, ResizePushesParts);
        // The selected part's shifts are stored first, and the twin's are added with TryAdd, so
        // the part's plan wins when both push the same neighbour.
        var byId = new Dictionary<string, SizeStepPlacement.Shift>();
        foreach (var move in plan.Shifts)
            byId[move.InstanceId] = move;
        if (twin is not null && PartCatalog.Resolve(twin) is { } twinSource)
        {
            foreach (var move in SizeStepPlacement.Resize(resized, twin,
                PartOrientation.CellSize(twin, twinSource),
                PartOrientation.CellSize(SteppedTo(twin, nextDef), nextDef),
                PartCatalog.TryById, part.InstanceId, ResizePushesParts).Shifts)
                byId.TryAdd(move.InstanceId, move);
        }
        // The undo snapshot is taken after all planning and just before _blueprint is replaced.
        PushUndo();
        GridPart changed = SteppedTo(part, target);
        GridPart swapped = BuilderPreciseEdit.Canonical(CopyPartWith(changed, gridX: plan.X,
            gridY: plan.Y), nextDef);
        // The twin is rebuilt as the mirror image of the stepped part rather than from its own
        // plan; every other planned part moves by its cell delta.
        var shifted = _blueprint!.Parts.Select(p =>
            p.InstanceId == part.InstanceId ? swapped
            : twin is not null && p.InstanceId == twin.InstanceId ? MirrorImageOf(swapped, p)
            : byId.TryGetValue(p.InstanceId, out var move)
                ? CopyPartAt(p, p.GridX + move.Dx, p.GridY + move.Dy) : p).ToList();
        shifted = FollowSteppedCompounds(shifted, part, twin);
        _blueprint = _blueprint!.With(
            parts: shifted,
            decals: DecalsFollowing(shifted));
        // Records the target's size step; the palette is rebuilt only if that step differs from
        // the current one.
        SetSizeStep(PartSizeFamilies.StepOf(target));
        RefreshAll();
        _canvas?.QueueRedraw();
        return true;
    }

    /// <summary>
    /// Metre-based counterpart of TryResizeSelected for precise parts, with the same order: plan,
    /// merge twin shifts, snapshot undo, rebuild parts, then follow compounds and decals.
    /// </summary>
    private bool TryResizeSelectedExact(GridPart part, PartDef oldDef, PartDef target)
    {
        PartDef next = target;
        GridPart changed = SteppedTo(part, target);
        GridPart? twin = MirrorTwinOf(part);
        GridBlueprint resized = WithoutCompoundMembers(_blueprint!, part, twin);
        var plan = SizeStepPlacement.ResizeExact(resized, part, oldDef,
            PartPlacement.RotatedMetres(next, changed), PartCatalog.TryById,
            twin?.InstanceId, ResizePushesParts);
        var byId = new Dictionary<string, SizeStepPlacement.ExactShift>();
        foreach (var move in plan.Shifts)
            byId[move.InstanceId] = move;
        if (twin is not null && PartCatalog.Resolve(twin) is { } twinSource)
        {
            foreach (var move in SizeStepPlacement.ResizeExact(resized, twin,
                twinSource, PartPlacement.RotatedMetres(next, SteppedTo(twin, target)),
                PartCatalog.TryById, part.InstanceId, ResizePushesParts).Shifts)
                byId.TryAdd(move.InstanceId, move);
        }
        PushUndo();
        // Places the stepped part at the planned metre position.
        GridPart swapped = BuilderFinePlacement.PlaceAt(changed, next, plan.XMetres, plan.YMetres);
        var shifted = new List<GridPart>(_blueprint!.Parts.Count);
        foreach (GridPart existing in _blueprint!.Parts)
        {
            if (existing.InstanceId == part.InstanceId)
                shifted.Add(swapped);
            else if (twin is not null && existing.InstanceId == twin.InstanceId)
                shifted.Add(MirrorImageOf(swapped, existing));
            else if (byId.TryGetValue(existing.InstanceId, out var move)
                && PartCatalog.Resolve(existing) is { } movedDef)
                shifted.Add(BuilderFinePlacement.Translate(existing, movedDef, move.DxMetres, move.DyMetres));
            else
                shifted.Add(existing);
        }
        shifted = FollowSteppedCompounds(shifted, part, twin);
        _blueprint = _blueprint!.With(parts: shifted, decals: DecalsFollowing(shifted));
        SetSizeStep(PartSizeFamilies.StepOf(target));
        RefreshAll();
        _canvas?.QueueRedraw();
        return true;
    }

    /// <summary>
    /// Only a compound root (a part whose CompoundRootId is its own id) is stripped of members; for
    /// any other part the blueprint is returned unchanged.
    /// </summary>
    private static GridBlueprint WithoutCompoundMembers(GridBlueprint blueprint, GridPart part, GridPart? twin)
    {
        if (part.CompoundRootId != part.InstanceId)
            return blueprint;
        var kept = new List<GridPart>(blueprint.Parts.Count);
        foreach (GridPart existing in blueprint.Parts)
        {
            // Drops only parts that follow a compound root and whose root is the part or its twin.
            if (FollowsCompoundRoot(existing)
                && (existing.CompoundRootId == part.InstanceId
                    || (twin is not null && existing.CompoundRootId == twin.InstanceId)))
                continue;
            kept.Add(existing);
        }
        return blueprint.With(parts: kept);
    }

    /// <summary>
    /// Re-derives the members of the stepped roots from the old blueprint and the edited part list;
    /// a non-root part leaves the list untouched.
    /// </summary>
    private List<GridPart> FollowSteppedCompounds(List<GridPart> parts, GridPart part, GridPart? twin)
    {
        if (part.CompoundRootId != part.InstanceId)
            return parts;
        string[] roots = twin is null ? [part.InstanceId] : [part.InstanceId, twin.InstanceId];
        return new List<GridPart>(FollowCompoundRoots(_blueprint!, _blueprint!.With(parts: parts), roots).Parts);
    }

    /// <summary>
    /// Remember the palette's size step and rebuild the palette when it changes.
    /// </summary>
    private void SetSizeStep(int step)
    {
        if (_sizeStep == step) return;
        _sizeStep = step;
        RebuildPalette();
    }

    /// <summary>
    /// Try to place the currently selected part anchored at <paramref name="newX"/>,
    /// <paramref name="newY"/>. With the mirror toggle on, the bilateral counterpart is
    /// moved to the reflected cell at the same time so the two sides travel as one.
    /// </summary>
    public bool TryMoveSelected(long newX, long newY)
    {
        // A selected decal takes priority over any selected part.
        if (_selectedDecalInstanceId is not null) return TryMoveSelectedDecal(newX, newY);
        if (_selectedInstanceId is null) return false;
        GridPart? part = FindByInstanceId(_selectedInstanceId);
        if (part is null) return false;
        // Dropping on the current cell is not a move and returns false.
        if (part.GridX == newX && part.GridY == newY) return false;
        // Locked imports and selections containing a section move as a block by the cell delta; a
        // plain multi-selection also moves by that delta.
        if (HasLockedImportSelection || SelectionHasSection)
            return MoveSelectionByCells(newX - part.GridX, newY - part.GridY);
        if (_selectedInstanceIds.Count > 1)
            return TryMoveSelectionBy(newX - part.GridX, newY - part.GridY);

        PartDef? def = PartCatalog.Resolve(part);
        if (def is null) return false;

        // Move the selected part, and its mirror counterpart with it when
        // mirroring is on.
        var moves = new Dictionary<string, GridPart> { [part.InstanceId] = CopyPartAt(part, newX, newY) };
        // A precise counterpart is rebuilt from the moved part about the metre axis sum. A grid
        // counterpart gets the reflected column of the new X, using the part's rotated width, and
        // keeps the same Y.
        if (_mirrorMode && TryFindMirrorCounterpart(part, def, out GridPart? counterpart, out double axisX, out long width)
            && counterpart is not null)
        {
            moves[counterpart.InstanceId] = part.Precise
                ? BuilderPreciseEdit.TwinFrom(moves[part.InstanceId], counterpart, def, MirrorAxisSumMetres)
                : CopyPartAt(counterpart, ReflectedGridX(axisX, newX, width), newY);
        }

        var merged = new List<GridPart>(_blueprint!.Parts);
        for (int i = 0; i < merged.Count; i++)
        {
            if (moves.TryGetValue(merged[i].InstanceId, out GridPart? moved))
                merged[i] = moved;
        }
        // Adds any missing mirror twins for the moved part; the returned id map lets decals follow
        // onto the new twins.
        Dictionary<string, string> idMap = AddMissingMirrorTwins(merged, [part.InstanceId]);
        GridBlueprint target = _blueprint.With(parts: merged, decals: DecalsFollowing(merged, idMap));
        // A rejected edit leaves _blueprint untouched and reports no move.
        if (!AcceptEmbeddedReachEdit(_blueprint, target))
            return false;
        // Commit the move only once it is accepted.
        _blueprint = target;
        RefreshForDrag();
        _canvas.QueueRedraw();
        ReportSelectionMoved();
        return true;
    }

    /// <summary>
    /// Add the missing mirror twins of the selected parts without moving them.
    /// </summary>
    public bool GainMissingMirrorTwinsInPlace()
    {
        if (HasLockedImportSelection)
            return false;
        if (!_mirrorMode || _selectedInstanceIds.Count == 0 || SelectionHasSection)
            return false;
        var merged = new List<GridPart>(_blueprint!.Parts);
        Dictionary<string, string> idMap = AddMissingMirrorTwins(merged, _selectedInstanceIds);
        // If no twin was added, nothing changes and no undo entry is pushed.
        if (merged.Count == _blueprint.Parts.Count)
            return false;
        var target = _blueprint.With(parts: merged, decals: DecalsFollowing(merged, idMap));
        if (!AcceptEmbeddedReachEdit(_blueprint, target))
            return false;
        // The undo snapshot is pushed only after the edit is accepted.
        PushUndo();
        _blueprint = target;
        RefreshForDrag();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>
    /// Locate the bilateral counterpart of <paramref name="part"/>, if any, and report
    /// the mirror axis and the part's cell width used to reflect its position. A grid
    /// part that reflects onto its own column has no counterpart.
    /// </summary>
    private bool TryFindMirrorCounterpart(GridPart part, PartDef def,
        out GridPart? counterpart, out double axis, out long width)
    {
        // The out values are set before any return, so callers get zero values when no counterpart
        // is found.
        counterpart = null;
        axis = 0.0;
        width = 0;

        axis = MirrorPlacementAxisX;
        // The rotated cell width is reported so that callers can reflect the part's column
        // consistently.
        long partWidth = RotatedCellSize(part, def).w;
        width = partWidth;

        // Precise parts search for their twin by metre position against the mirror axis sum.
        if (part.Precise)
            return BuilderPreciseEdit.TryFindTwin(part, def, _blueprint!.Parts, MirrorAxisSumMetres, out counterpart);
        long targetX = ReflectedGridX(axis, part.GridX, partWidth);
        // A grid part that reflects onto its own column straddles the axis and has no separate
        // counterpart.
        if (targetX == part.GridX)
            return false;
        return TryChooseMirrorCounterpart(part, _blueprint!.Parts, targetX, out counterpart);
    }
}
