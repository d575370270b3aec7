using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Community;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>Pastes shifted copies of the given decals into the active frame with fresh ids and selects them. Nothing happens when
    /// there is nothing to paste.</summary>
    private bool PasteDecalsShifted(
        IReadOnlyList<Decal> sources,
        double shiftX,
        double shiftY)
    {
        // Returns before PushUndo, so an empty paste records no undo step.
        if (sources.Count == 0) return false;
        PushUndo();
        var copies = new List<Decal>(_blueprint.Decals);
        var selected = new List<string>(sources.Count);
        // Group ids that already exist on the blueprint get fresh ones, so a pasted group never
        // joins its original.
        foreach (var copy in DecalGroups.RemapCopies(sources, _blueprint.Decals))
        {
            var pasted = DecalTargets.Reattach(_blueprint, new Decal(ShiftedDecalCopy(
                copy, "d" + _decalCounter++,
                shiftX, shiftY)) { FrameId = _activeFrameId },
                DecalTargetsAreAuto(copy) || copy.FrameId != _activeFrameId);
            copies.Add(pasted); selected.Add(pasted.InstanceId);
        }
        _blueprint = _blueprint.With(decals: copies);
        ClearSelection();
        foreach (string instanceId in selected) _selectedDecalInstanceIds.Add(instanceId);
        _selectedDecalInstanceId = selected[0];
        // A new selection always starts outside distort mode.
        _decalDistortMode = false;
        RefreshSelectionUi();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>Ctrl+C: copy the selected decals, or else the selected parts (decal selection wins when both are held).</summary>
    private bool CopySelection()
    {
        if (HasLockedImports) { RejectLockedImportEdit(); return false; } // C is gated like a builder mutation.
        if (_selectedDecalInstanceIds.Count > 0)
        {
            var copies = SelectedDecals();
            if (copies.Count == 0) return false;
            _decalClipboard.Clear();
            _decalClipboard.AddRange(copies);
            _partClipboard.Clear();
            RefreshAll();
            return true;
        }
        if (_selectedInstanceIds.Count == 0) return false;
        _decalClipboard.Clear();
        _partClipboard.Clear();
        // Remember the picked ids — the paste uses them to decide the mirror spread.
        _partClipboardPicked.Clear(); _partClipboardPicked.UnionWith(_selectedInstanceIds);
        // The decals are captured at copy time, so a later paste copies decals as they were then.
        _partClipboardFrames.Clear(); _partClipboardDecals = _blueprint.Decals;
        // The clipboard also takes the mirror counterparts of the picked parts.
        // _partClipboardPicked keeps the picked ids apart so the paste can tell which side was
        // chosen.
        var leads = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
        // Parts are walked in blueprint order, so the clipboard keeps that order and not the order
        // of selection.
        foreach (GridPart part in _blueprint.Parts) if (leads.Contains(part.InstanceId)) _partClipboard.Add(part);
        // Every frame is kept, not only those of the copied parts. TryAdd keeps the first frame
        // for a repeated id.
        foreach (BlueprintFrame frame in _blueprint.Frames) _partClipboardFrames.TryAdd(frame.Id, frame);
        RefreshAll();
        return _partClipboard.Count > 0;
    }

    /// <summary>Ctrl+V: paste the clipboard's kind (whatever Ctrl+C last copied wins) as an offset copy with fresh, never-reused ids,
    /// selected afterwards; no-op on an empty clipboard.</summary>
    private bool PasteSelection()
    {
        if (HasLockedImports) { RejectLockedImportEdit(); return false; } // V is a builder mutation.
        // CopySelection always empties one clipboard when it fills the other, so whichever kind
        // was copied last is the one pasted.
        if (_decalClipboard.Count > 0) return PasteDecals(_decalClipboard);
        return PasteParts(_partClipboard, _partClipboardFrames, _partClipboardDecals, picked: _partClipboardPicked);
    }

    /// <summary>Pastes part copies with fresh ids. Parts from other frames or frame poses go through <see cref="PastePartsAcrossGrids"/>;
    /// otherwise each copy moves by the duplicate offset (or to the cell under <paramref name="pointerCell"/>), with the left halves of
    /// mirrored units moving the opposite way, or by one snapped delta in fine mode.</summary>
    private bool PasteParts(IReadOnlyList<GridPart> source,
        IReadOnlyDictionary<string, BlueprintFrame> frames = null,
        IReadOnlyList<Decal> decals = null, Vec2D? pointerCell = null,
        IReadOnlySet<string> picked = null)
    {
        if (HasLockedImports) { RejectLockedImportEdit(); return false; } // a paste is a builder mutation.
        if (source.Count == 0) return false;
        // Without copied decals, the current blueprint's decals are the source.
        decals ??= _blueprint.Decals;
        // Parts from another frame, or from a frame whose pose changed, take the frame-aware branch.
        if (SpansGrids(source, frames)) return PastePartsAcrossGrids(source, frames, decals);
        // In mirror mode, units paired with a mirrored twin in the clip paste as mirrored pairs.
        var twins = MirrorTwinUnitsIn(source);
        bool pickedOnly = PickedOnlyLeftHalves(source, twins, picked);
        if (pickedOnly && pointerCell.HasValue)
        {
            // Reflect the pointer cell across the mirror axis.
            Vec2D pointer = pointerCell.Value;
            // With the axis at X = 10, a pointer at 13 becomes 7. The offset is measured over the
            // right halves, so they anchor at the reflected cell, and the left halves, moving the
            // opposite way, end on the pointer's side.
            pointerCell = new Vec2D(2 * MirrorPlacementAxisX - pointer.X, pointer.Y);
        }
        var placed = new List<GridPart>(source.Count);
        for (int i = 0; i < source.Count; i++)
            if (!twins.Contains(UnitIdOf(source[i]))) placed.Add(source[i]); // offsets are measured over parts outside the mirrored units
        long dx;
        long dy;
        if (pointerCell is { } anchor && CellBounds(placed) is { } anchorBounds)
            (dx, dy) = BuilderPreciseEdit.PasteCellsAt(anchorBounds.minGridX, anchorBounds.minGridY, anchorBounds.maxGridCellExclusiveX,
                anchorBounds.maxGridCellExclusiveY, anchor.X, anchor.Y) ?? DuplicateOffset(placed);
        else
            (dx, dy) = DuplicateOffset(placed);
        // Fine mode: the copy group moves as one rigid unit by a single snapped delta.
        (double X, double Y)? fineDelta = FinePasteDelta(source, placed, pointerCell);
        var staged = new List<GridPart>(source.Count);
        var stagedSelectedIds = new HashSet<string>();
        // Ids are numbered from a local counter. _instanceCounter advances only when the commit
        // runs.
        int stagedCounter = _instanceCounter;
        var copyIds = new Dictionary<string, string>(source.Count);
        // Dictionary.Add throws if the source holds the same instance id twice.
        for (int index = 0; index < source.Count; index++) copyIds.Add(source[index].InstanceId,
            "p" + stagedCounter++);
        for (int i = 0; i < source.Count; i++)
        {
            GridPart original = source[i];
            bool leftHalf = twins.Contains(UnitIdOf(original));
            GridPart copy = CompoundParts.RemapId(original, copyIds);
            GridPart moved;
            // A part with no catalog entry falls back to the plain cell offset even in fine mode.
            if (fineDelta is (double dxm, double dym) && PartCatalog.Resolve(original) is { } footprint)
                // Rigid unit — the left halves of mirrored units move the opposite way.
                moved = BuilderFinePlacement.Translate(copy, footprint, leftHalf ? -dxm : dxm, dym);
            // A plain paste is an offset copy.
            else
                moved = new GridPart(copy)
                {
                    GridX = leftHalf ? original.GridX - dx : original.GridX + dx,
                    GridY = original.GridY + dy,
                };
            // When only left halves were picked, the right-half copies are the ones left out;
            // otherwise the left-half copies are. The new selection therefore matches the side
            // that was picked.
            if (leftHalf != pickedOnly) stagedSelectedIds.Add(moved.InstanceId); // these copies stay out of the new selection
            staged.Add(moved);
        }
        return CommitPartClones(staged, stagedCounter, CopiedDecals(decals, source, staged, copyIds), null,
            stagedSelectedIds);
    }

    /// <summary>Whether a paste spans another grid: a part lies outside the active frame, or its copied frame is missing here or no longer
    /// has the same angle and offset.</summary>
    private bool SpansGrids(IReadOnlyList<GridPart> source,
        IReadOnlyDictionary<string, BlueprintFrame> frames)
    {
        for (int i = 0; i < source.Count; i++)
        {
            string frameId = source[i].FrameId;
            // Any part outside the active frame sends the whole clip through the frame-aware
            // branch, including a root-grid part while a frame is active.
            if (frameId != _activeFrameId) return true;
            // Without a frame id or a copied frame map there is no pose to compare, so that part
            // counts as same-grid.
            if (frameId == null || frames == null) continue;
            if (!frames.TryGetValue(frameId, out BlueprintFrame copied))
                return true;
            FramePose target = _blueprint.PoseOfFrame(frameId);
            // Exact comparison: any change to the angle or offsets since the copy counts as
            // another grid.
            if (!HasFrame(frameId) || copied.AngleDeg != target.AngleDeg
                || copied.OffsetXMetres != target.OffsetX
                || copied.OffsetYMetres != target.OffsetY)
                return true;
        }
        return false;
    }

    private bool PastePartsAcrossGrids(
        IReadOnlyList<GridPart> source,
        IReadOnlyDictionary<string, BlueprintFrame> frames,
        IReadOnlyList<Decal> decals)
    {
        // Whole-cell spacing keeps the pasted frames and parts on the grid lattice.
        const double cellLocal = CellMetres; // pasted frames and parts stay on the grid lattice.
        var lookup = new FrameLookup { Frames = frames };
        double originalMin = double.PositiveInfinity, originalMax = double.NegativeInfinity;
        for (int i = 0; i < source.Count; i++)
        {
            GridPart part = source[i];
            if (PartCatalog.Resolve(part) is not { } footprint) continue;
            (double left, double bottom, double width, double height) =
                PartPlacement.RectMetres(footprint, part);
            FramePose pose = part.FrameId is { } frameId &&
                FindFrame(frameId, ref lookup) is { } spineFrame
                ? spineFrame.Pose : FramePose.Identity;
            // Transform each corner of the part's rectangle by its frame pose and keep the horizontal extent.
            for (int corner = 0; corner < 4; corner++)
            {
                double x = pose.Apply(new Vec2D(
                    (corner & 1) == 0 ? left : left + width,
                    (corner & 2) == 0 ? bottom : bottom + height)).X;
                originalMin = Math.Min(originalMin, x);
                originalMax = Math.Max(originalMax, x);
            }
        }
        // No part resolved to a footprint. Returning here comes before the frame switch and the
        // undo entry, so nothing changes.
        if (double.IsPositiveInfinity(originalMin)) return false;

        // Spread in whole cells plus one spare column. A horizontal extent of 2.5 cells gives
        // ceil(2.5) + 1 = 4 cells, so the copy clears the originals.
        long offsetCells = Math.Max(1L,
            (long)Math.Ceiling((originalMax - originalMin) / cellLocal) + 1L);
        // The paste is staged with no frame active.
        ActivateFrame(null);
        var existingFrameIds = new HashSet<string>();
        foreach (BlueprintFrame frame in _blueprint.Frames) existingFrameIds.Add(frame.Id);
        var stagedFrames = new List<BlueprintFrame>(_blueprint.Frames);
        var copiedFrameIds = new Dictionary<string, string>();
        int stagedCounter = _instanceCounter;
        var copyIds = new Dictionary<string, string>(source.Count);
        for (int index = 0; index < source.Count; index++) copyIds.Add(
            source[index].InstanceId, "p" + stagedCounter++);
        var staged = new List<GridPart>(_blueprint.Parts.Count + source.Count);
        staged.AddRange(_blueprint.Parts);
        var stagedSelectedIds = new List<string>(source.Count);
        var copiedParts = new List<GridPart>(source.Count);
        for (int i = 0; i < source.Count; i++)
        {
            GridPart original = source[i];
            GridPart copy = CompoundParts.RemapId(original, copyIds);
            string frameId = null;
            if (original.FrameId != null &&
                !copiedFrameIds.TryGetValue(original.FrameId, out frameId) &&
                FindFrame(original.FrameId, ref lookup) is { } copiedFrame)
            {
                // The lowest free id from "f1" upward. Adding it to existingFrameIds also reserves
                // it for later frames in this paste.
                int next = 1;
                do frameId = "f" + (next++).ToString(CultureInfo.InvariantCulture);
                while (!existingFrameIds.Add(frameId));
                stagedFrames.Add(new BlueprintFrame
                {
                    Id = frameId, AngleDeg = copiedFrame.AngleDeg,
                    OffsetXMetres = copiedFrame.OffsetXMetres + offsetCells * cellLocal,
                    OffsetYMetres = copiedFrame.OffsetYMetres,
                });
            }
            // Parts that shared a frame keep sharing one new frame. A null is cached when the
            // copied frame is absent, so the rest of that frame's parts also fall back to the root
            // grid.
            if (original.FrameId != null) copiedFrameIds[original.FrameId] = frameId;
            // Root-grid parts shift by whole cells. Framed parts keep their grid cells, because
            // their new frame already carries the shift in metres.
            GridPart moved = frameId == null
                ? new GridPart(copy) { FrameId = null, GridX = original.GridX + offsetCells }
                : new GridPart(copy) { FrameId = frameId };
            staged.Add(moved);
            copiedParts.Add(moved);
            stagedSelectedIds.Add(copy.InstanceId);
        }
        // The undo entry is pushed only after staging succeeds, so an early return leaves no empty
        // undo step.
        PushUndo();
        _instanceCounter = stagedCounter;
        _blueprint = _blueprint.With(
            parts: staged,
            frames: stagedFrames,
            decals: WithCopiedDecals(CopiedDecals(decals, source, copiedParts, copyIds)));
        SelectMany(stagedSelectedIds);
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>The fine paste delta used by <see cref="PasteParts"/>. Nothing when fine mode is off, the clip holds compound members,
    /// or the lead parts have no bounds. With a <paramref name="pointerCell"/> the copy snaps at the pointer; without one it snaps
    /// against the other parts' magnet targets.</summary>
    private (double, double)? FinePasteDelta(
        IReadOnlyList<GridPart> source, IReadOnlyList<GridPart> leads,
        Vec2D? pointerCell = null)
    {
        if (!FineMode) return null;
        // Any compound member in the clip turns fine snapping off for the whole paste.
        for (int i = 0; i < source.Count; i++) if (source[i].CompoundRootId != null) return null;
        if (BuilderPreciseEdit.BoundsMetres(leads) is not { } bounds) return null;
        var own = new HashSet<string>();
        for (int i = 0; i < source.Count; i++) own.Add(source[i].InstanceId);
        if (pointerCell is { } cell)
        {
            const double cellM = CellMetres;
            return BuilderPreciseEdit.PasteDeltaAt(bounds, cell.X * cellM, cell.Y * cellM,
                PrecisionStepMetres, MagnetTargets(null),
                MagnetTargets(own), MagnetMaxMetres);
        }
        return BuilderPreciseEdit.PasteDelta(bounds, PrecisionStepMetres,
            MagnetTargets(own), MagnetMaxMetres);
    }

    /// <summary>True when every picked source part belongs to one of the left mirrored units and at least one source part was picked.</summary>
    private static bool PickedOnlyLeftHalves(IReadOnlyList<GridPart> source, HashSet<string> leftUnits, IReadOnlySet<string> picked)
    {
        if (picked == null || leftUnits.Count == 0) return false;
        bool any = false;
        for (int i = 0; i < source.Count; i++)
        {
            if (!picked.Contains(source[i].InstanceId)) continue;
            if (!leftUnits.Contains(UnitIdOf(source[i]))) return false;
            any = true;
        }
        return any;
    }

    /// <summary>The unit a part pastes with: its compound root, or the part itself.</summary>
    private static string UnitIdOf(GridPart part) => part.CompoundRootId ?? part.InstanceId;

    /// <summary>Root ids of the left-hand units that have a mirrored twin in the source, in mirror mode only. Empty unless every
    /// source part belongs to a matched pair.</summary>
    private HashSet<string> MirrorTwinUnitsIn(IReadOnlyList<GridPart> source)
    {
        var units = new HashSet<string>();
        if (!_mirrorMode) return units;
        var inSet = new HashSet<string>();
        for (int index = 0; index < source.Count; index++)
        {
            GridPart probe = source[index];
            // Only unit roots are probed, and a part already paired is skipped, so each part joins
            // at most one pair.
            if (UnitIdOf(probe) != probe.InstanceId || inSet.Contains(probe.InstanceId)) continue;
            if (PartCatalog.Resolve(probe) is not { } def) continue;
            // Find the unit's mirrored twin: precise parts search across the metre axis, grid parts at the reflected column.
            bool found;
            GridPart matched = null;
            if (probe.Precise) found = BuilderPreciseEdit.TryFindTwin(
                probe, def, source, MirrorAxisSumMetres, out matched);
            else
            {
                long cellWidth = RotatedCellSize(probe, def).Item1;
                long mirroredGridX = ReflectedGridX(
                    MirrorPlacementAxisX, probe.GridX, cellWidth);
                matched = null;
                // A part whose reflected column is its own column sits on the axis and never
                // counts as having a twin.
                found = mirroredGridX != probe.GridX &&
                    TryChooseMirrorCounterpart(probe, source, mirroredGridX, out matched);
            }
            if (found && matched is
                { } twin && UnitIdOf(twin) == twin.InstanceId && !inSet.Contains(twin.InstanceId))
            {
                inSet.Add(probe.InstanceId); inSet.Add(twin.InstanceId);
                // The twin with the smaller origin X is the left unit. On a tie the twin is
                // chosen, not the probe.
                units.Add(probe.OriginXMetres < twin.OriginXMetres ? probe.InstanceId : twin.InstanceId);
            }
        }
        // All or nothing: one part outside a matched pair empties the set, and the whole clip then
        // pastes as a plain offset copy.
        for (int i = 0; i < source.Count; i++) if (!inSet.Contains(UnitIdOf(source[i]))) { units.Clear(); break; }
        return units;
    }

    /// <summary>The cell offset of a plain duplicate: half the group's width and a third of its height, rounded up, at least one cell.</summary>
    private (long, long) DuplicateOffset(IReadOnlyList<GridPart> group)
    {
        // (1, 1) is used when no part in the group resolves to a footprint.
        if (CellBounds(group) is not { } bounds) return (1L, 1L);
        // Ceilings of width / 2 and height / 3. A 5 by 4 cell group moves (5 + 1) / 2 = 3 cells
        // across and (4 + 2) / 3 = 2 cells up.
        return (Math.Max(1L, (bounds.maxGridCellExclusiveX - bounds.minGridX + 1L) / 2L),
            Math.Max(1L, (bounds.maxGridCellExclusiveY - bounds.minGridY + 2L) / 3L));
    }

    /// <summary>Whole-cell bounds of a group's rotated cells, for duplicate offsets and pointer pastes.</summary>
    private (long minGridX, long minGridY, long maxGridCellExclusiveX, long maxGridCellExclusiveY)? CellBounds(
        IReadOnlyList<GridPart> group)
    {
        long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
        for (int i = 0; i < group.Count; i++)
        {
            GridPart part = group[i];
            var def = PartCatalog.Resolve(part);
            if (def == null) continue;
            var (w, h) = RotatedCellSize(part, def);
            minX = Math.Min(minX, part.GridX);
            minY = Math.Min(minY, part.GridY);
            maxX = Math.Max(maxX, part.GridX + w);
            maxY = Math.Max(maxY, part.GridY + h);
        }
        // Null when nothing resolved, because the minimums are still long.MaxValue.
        return minX < maxX && minY < maxY ? (minX, minY, maxX, maxY) : null;
    }

    /// <summary>Decals of <paramref name="decals"/> copied onto the pasted parts — same ownership, new ids (never reused).</summary>
    private List<Decal> CopiedDecals(IReadOnlyList<Decal> decals,
        IReadOnlyList<GridPart> sources, IReadOnlyList<GridPart> copies,
        IReadOnlyDictionary<string, string> copyIds)
        => DecalGroups.RemapCopies(DecalTargets.CopyWithParts(decals,
                sources, copies, copyIds, () => "d" + _decalCounter++),
            decals);

    /// <summary>
    /// An empty copy list reuses the current decal list unchanged.
    /// </summary>
    private IReadOnlyList<Decal> WithCopiedDecals(IReadOnlyList<Decal> copied)
        => copied.Count == 0 ? _blueprint.Decals :
            _blueprint.Decals.Concat(copied).ToList();

    /// <summary>Adds the staged copies behind an undo entry, selects the pasted copies (all but <paramref name="unselectedIds"/>, or only
    /// <paramref name="onlySelectedId"/>) and refreshes. <paramref name="nextInstanceCounter"/> is the id counter after the copies' ids.</summary>
    private bool CommitPartClones(IReadOnlyList<GridPart> staged, int nextInstanceCounter,
        IReadOnlyList<Decal> copiedDecals, string onlySelectedId = null,
        HashSet<string> unselectedIds = null)
    {
        // The id counter moves past the copies' ids only here, once the paste is committed.
        PushUndo(); _instanceCounter = nextInstanceCounter;
        var parts = new List<GridPart>(_blueprint.Parts.Count + staged.Count); parts.AddRange(_blueprint.Parts); parts.AddRange(staged);
        _blueprint = _blueprint.With(parts: parts, decals: WithCopiedDecals(copiedDecals));
        RevealLayersOf(staged);
        _selectedInstanceIds.Clear();
        if (onlySelectedId != null)
        {
            _selectedInstanceIds.Add(onlySelectedId); _selectedInstanceId = onlySelectedId;
        }
        else
        {
            _selectedInstanceId = null;
            for (int i = 0; i < staged.Count; i++)
            {
                string id = staged[i].InstanceId;
                if (unselectedIds != null && unselectedIds.Contains(id)) continue;
                // The first selected copy becomes the primary selection.
                _selectedInstanceIds.Add(id); _selectedInstanceId ??= id;
            }
        }
        _selectedDecalInstanceId = null;
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>Start a brand-new rocket. Destructive (the whole blueprint goes), so it asks through UiModal.Confirm first.
    /// Nothing to clear is a hint, not a prompt.</summary>
    private void ConfirmClearRocket()
    {
        // A named rocket with no parts or decals still counts as something to clear.
        if (_blueprint.Parts.Count == 0 && _blueprint.Decals.Count == 0 && !HasRocketName) { FlashIssues(GarleZa.Loc.T("nothing to clear")); return; }
        // Confirm puts CANCEL first; CLEAR is styled destructive, since clearing removes the whole
        // blueprint.
        UiModal.Confirm(_host, GarleZa.Loc.T("CLEAR ROCKET"), GarleZa.Loc.T("Remove every part and decal and start over as an unnamed rocket?"), GarleZa.Loc.T("CLEAR"),
            () => { UiAudio.Instance?.PlayClick(); ClearAll(); }, destructive: true);
    }
}
