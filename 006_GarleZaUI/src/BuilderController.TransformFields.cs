/*
 * Backs the builder's transform dock. The refresh method fills the position, angle and size fields
 * from the selection, and each field keeps a baseline text in its metadata so that a bad entry can
 * be put back. The two live resize entry points rewrite one part, its mirror twin and any compound
 * followers during a gesture without pushing undo. SetSelectedSizeAndTilt commits size and angle
 * edits for the whole selection and pushes undo. _transformDisplayedBlueprint records which
 * blueprint the fields show, and clearing it forces the next refresh. Undo snapshots are capped at
 * 100, and each slider gesture coalesces into a single entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    // ---- Transform dock ----

    private void RefreshTransformFields(bool force = false)
    {
        if (_transformDock is null) return;
        // When the dock's key differs from the one it was built with, the dock is rebuilt, and
        // this call returns without touching the fields.
        if (_transformDockKey != TransformDockKey())
        {
            RebuildTransformDock();
            return;
        }
        if (_transformXEdit is null || _transformYEdit is null || _transformAngleEdit is null) return;
        // Edits assign a new blueprint object through With, so the same reference means the fields
        // already show it; force bypasses this check.
        if (!force && ReferenceEquals(_blueprint, _transformDisplayedBlueprint)) return;

        var selected = new HashSet<string>(_selectedInstanceIds);
        // With no bounding box for the selection, the fields keep their text and the
        // displayed-blueprint cache is not updated.
        if (SelectionTransform.BoxOf(_blueprint, selected, _activeFrameId) is not { } box) return;

        SetTransformText(_transformXEdit, MetresText(box.Centre.X));
        SetTransformText(_transformYEdit, MetresText(box.Centre.Y));
        // A selection with differing angles shows an empty angle field rather than one part's
        // angle.
        SetTransformText(_transformAngleEdit, box.Mixed ? "" : AngleText(box.AngleDeg));
        if (_transformWidthEdit is not null && _transformHeightEdit is not null)
        {
            // A null width or height means the selected parts do not share that size, and the
            // field is left blank.
            var (width, height) = SharedSelectionSize();
            SetTransformText(_transformWidthEdit, width is { } w ? TransformSizeText(w) : "");
            SetTransformText(_transformHeightEdit, height is { } h ? TransformSizeText(h) : "");
        }
        _transformDisplayedBlueprint = _blueprint;
    }

    private LineEdit NumericFieldRow(Godot.Container root, string label, string initial)
    {
        var row = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(3f)));
        row.AddChild(UiKit.BodyLabel(label, 12, AppTheme.TextSecondary));
        var edit = new LineEdit { Text = initial, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // The baseline metadata is the text RestoreInvalidTransformFields reverts to when the
        // user's entry does not parse.
        edit.SetMeta(TransformBaselineMeta, initial);
        UiFocus.DisableFor(edit);
        row.AddChild(edit);
        root.AddChild(row);
        return edit;
    }

    private LineEdit InlineFieldRow(Godot.Container root, string label, string initial)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        var caption = UiKit.BodyLabel(label, 12, AppTheme.TextSecondary);
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.AutowrapMode = TextServer.AutowrapMode.Off;
        caption.Name = "Caption";
        // Every caption takes the widest caption's width so the fields line up.
        caption.CustomMinimumSize = new Godot.Vector2(
            Mathf.Ceil(AppTheme.SansFont.GetStringSize(
                Loc.T(TransformWidestCaption), HorizontalAlignment.Left, -1f, AppTheme.FontSize(12)).X),
            0f);
        row.AddChild(caption);
        var edit = new LineEdit { Text = initial, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        edit.SetMeta(TransformBaselineMeta, initial);
        UiFocus.DisableFor(edit);
        row.AddChild(edit);
        root.AddChild(row);
        return edit;
    }

    private static HBoxContainer FieldPair(VBoxContainer body)
    {
        var pair = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        pair.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(16f)));
        body.AddChild(pair);
        return pair;
    }

    private static void SetTransformText(LineEdit edit, string text)
    {
        edit.Text = text;
        // Text and baseline are set together, so each value written by code becomes the new
        // restore point, while user typing changes only Text.
        edit.SetMeta(TransformBaselineMeta, text);
    }

    private static string? TransformBaseline(LineEdit edit)
        => edit.HasMeta(TransformBaselineMeta) ? edit.GetMeta(TransformBaselineMeta).AsString() : null;

    private void RestoreInvalidTransformFields(LineEdit edit)
    {
        if (!GodotObject.IsInstanceValid(edit)) return;
        // A finite number leaves the field alone. Blank text, text that does not parse, NaN or
        // infinity reverts to the baseline, or to an empty string if no baseline was stored, and
        // shows a toast.
        if (ParseInvariant(edit.Text) is { } value && double.IsFinite(value)) return;
        edit.Text = TransformBaseline(edit) ?? "";
        ShowBuilderToast(Loc.T("Enter a number. Restored the previous value."), null, null, null, true);
    }

    private static string InvariantStr(double v) => v.ToString(CultureInfo.InvariantCulture);

    private static double? ParseInvariant(string text)
    {
        // Blank or whitespace-only text counts as no value and never reaches NumberInput.
        if (string.IsNullOrWhiteSpace(text)) return null;
        return NumberInput.TryParse(text, out var value) ? value : null;
    }

    private string TransformSizeText(double metres)
        => FineMode ? BuilderFinePlacement.FormatMillimetres(metres) : InvariantStr(DisplayRound(metres, 6));

    private double? ParseTransformSize(string text)
    {
        if (ParseInvariant(text) is not { } value || !double.IsFinite(value)) return null;
        // In fine mode the typed number is read as millimetres and converted back to metres.
        return FineMode ? BuilderFinePlacement.MillimetresToMetres(value) : value;
    }

    public double NormalizeTransformSize(double metres)
    {
        // In fine mode the size is normalised as precise and, if measure snap is on and the step
        // is positive, snapped to PrecisionStepMetres with a 0.01 m floor. A non-finite snap
        // result falls back to the unsnapped size.
        if (FineMode)
        {
            metres = GridPart.NormalizeFreeSizeMetres(metres, true);
            var step = PrecisionStepMetres;
            if (!_transformMeasureSnap || step <= 0d) return metres;
            var snapped = Math.Max(0.01, BuilderFinePlacement.Snap(metres, step));
            return double.IsFinite(snapped) ? snapped : metres;
        }
        metres = GridPart.NormalizeFreeSizeMetres(metres);
        if (!_transformMeasureSnap) return metres;
        // Coarse snapping rounds to whole cells, with halves rounding away from zero and at least
        // one cell. With a 0.5 m cell, 1.3 m gives 2.6, rounds to 3 and returns 1.5 m, while 0.1 m
        // rounds to 0 and is raised to one cell.
        var cells = Math.Max(1d, Math.Round(metres / CellMetres, MidpointRounding.AwayFromZero)) * CellMetres;
        return double.IsFinite(cells) ? cells : metres;
    }

    public bool ResizeSelectedPartFree(double widthM, double heightM, long gridX, long gridY, GridBlueprint? gestureStart = null)
    {
        if (HasLockedImportSelection)
        {
            RejectLockedImportEdit();
            return false;
        }
        var part = TransformTarget;
        if (part is null || !PartSupportsResize(part)) return false;
        var def = PartCatalog.Resolve(part);
        if (def is null) return false;
        // Both sizes are normalised as precise even on this grid-positioned path; the part's
        // placement comes from BuilderPreciseEdit.GridResize at gridX, gridY.
        var w = GridPart.NormalizeFreeSizeMetres(widthM, true);
        var h = GridPart.NormalizeFreeSizeMetres(heightM, true);
        return ApplyLiveResize(part, w, h, BuilderPreciseEdit.GridResize(part, def, w, h, gridX, gridY), gestureStart);
    }

    public bool ResizeSelectedPartFreeFine(double widthM, double heightM, double x0, double y0, GridBlueprint? gestureStart = null)
    {
        if (HasLockedImportSelection)
        {
            RejectLockedImportEdit();
            return false;
        }
        var part = TransformTarget;
        if (part is null || !PartSupportsResize(part)) return false;
        var def = PartCatalog.Resolve(part);
        if (def is null) return false;
        var w = GridPart.NormalizeFreeSizeMetres(widthM, true);
        var h = GridPart.NormalizeFreeSizeMetres(heightM, true);
        // The resized copy is positioned so that its origin lands on the fine coordinates x0, y0.
        var sized = new GridPart(part) { WidthMetres = w, HeightMetres = h };
        return ApplyLiveResize(part, w, h, BuilderFinePlacement.PlaceAt(sized, def, x0, y0), gestureStart);
    }

    private bool ApplyLiveResize(GridPart part, double w, double h, GridPart resized, GridBlueprint? gestureStart = null)
    {
        if (HasLockedImportSelection)
        {
            RejectLockedImportEdit();
            return false;
        }
        // KeepPreset is applied before the no-op test so that the comparison sees the part as it
        // would actually be stored.
        resized = PartVariants.KeepPreset(part, resized);
        // When size, precision, grid cell and offsets all match the current part, nothing is
        // rewritten or redrawn and the caller gets false. The offsets are compared exactly, while
        // the sizes allow a 1e-9 tolerance.
        if (NullableNearlyEqual(part.WidthMetres, resized.WidthMetres)
            && NullableNearlyEqual(part.HeightMetres, resized.HeightMetres)
            && part.Precise == resized.Precise
            && part.GridX == resized.GridX
            && part.GridY == resized.GridY
            && part.OffsetXMetres == resized.OffsetXMetres
            && part.OffsetYMetres == resized.OffsetYMetres)
            return false;

        var twin = MirrorTwinOf(part);
        var isCompoundRoot = part.CompoundRootId == part.InstanceId;
        // A compound root resizes from the gesture's starting state so its followers are
        // re-derived from where they were, not from the previous live frame.
        var source = isCompoundRoot && gestureStart?.ByInstanceId(part.InstanceId) is not null
            ? gestureStart!
            : _blueprint;
        // The twin is re-read from the same source, so its mirror image is built from the
        // gesture-start copy when that source is used.
        if (isCompoundRoot && twin is not null)
            twin = source.ByInstanceId(twin.InstanceId) ?? twin;

        // The list is rebuilt in the source's order, with only the resized part and its twin
        // replaced.
        var parts = new List<GridPart>(source.Parts.Count);
        foreach (var p in source.Parts)
        {
            if (p.InstanceId == part.InstanceId)
                parts.Add(resized);
            else if (twin is not null && p.InstanceId == twin.InstanceId)
                parts.Add(MirrorImageOf(resized, p));
            else
                parts.Add(p);
        }
        if (isCompoundRoot)
        {
            var moved = twin is null
                ? new[] { part.InstanceId }
                : new[] { part.InstanceId, twin.InstanceId };
            // Followers of the compound root, and of its twin, are re-derived by comparing the
            // source blueprint with the one holding the new sizes.
            parts = new List<GridPart>(FollowCompoundRoots(source, source.With(parts: parts), moved).Parts);
        }
        // No undo entry is pushed here. The width and height fields show the requested w and h
        // rather than the sizes read back from the resized part.
        _blueprint = _blueprint.With(parts: parts, decals: DecalsFollowing(parts));
        RefreshForDrag();
        _refreshSolidBurnPreview?.Invoke();
        _canvas.QueueRedraw();
        if (_transformWidthEdit is not null)
            SetTransformText(_transformWidthEdit, TransformSizeText(w));
        if (_transformHeightEdit is not null)
            SetTransformText(_transformHeightEdit, TransformSizeText(h));
        return true;
    }

    public void RestoreGestureStart(GridBlueprint pressTime)
    {
        if (ReferenceEquals(_blueprint, pressTime)) return;
        _blueprint = pressTime;
        // Clearing the cache makes the following refresh refill the fields even though force is
        // not passed.
        _transformDisplayedBlueprint = null;
        RefreshTransformFields();
        RefreshForDrag();
        _refreshSolidBurnPreview?.Invoke();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// The raw gesture size is passed to BuilderFinePlacement.GestureSize together with
    /// NormalizeTransformSize as the normaliser, so snapping follows the current mode.
    /// </summary>
    public double GestureSizeMetres(double rawMetres, double startMetres, double toleranceMetres)
        => BuilderFinePlacement.GestureSize(rawMetres, startMetres, toleranceMetres, NormalizeTransformSize);

    private bool SetSelectedSizeAndTilt(
        double? angleDeg,
        double? widthM,
        double? heightM,
        bool pushUndo = true,
        bool refreshForDrag = false,
        bool keepUnsetSize = false)
    {
        // A null width, height or angle does not mean zero; see the preset and keepUnsetSize
        // handling in the loop below.
        if (HasLockedImportSelection)
        {
            RejectLockedImportEdit();
            return false;
        }
        if (_selectedInstanceIds.Count == 0) return false;
        if (!SelectionResizable) return false;

        var fine = FineMode;
        double? Normalize(double? metres, bool precise)
            => metres.HasValue ? GridPart.NormalizeFreeSizeMetres(metres.Value, precise | fine) : null;

        // Unselected mirror twins of selected parts follow their source.
        var twins = new Dictionary<string, GridPart>();
        // Twins are recorded only for selected parts that do not follow a compound root and whose
        // twin is not itself selected; a selected twin is edited in its own right.
        foreach (var id in _selectedInstanceIds)
        {
            var selected = FindByInstanceId(id);
            if (selected is null || FollowsCompoundRoot(selected)) continue;
            var twin = MirrorTwinOf(selected);
            if (twin is not null && !_selectedInstanceIds.Contains(twin.InstanceId))
                twins[id] = twin;
        }

        var changed = false;
        var replaced = new Dictionary<string, GridPart>();
        foreach (var n in _blueprint.Parts)
        {
            // Compound followers are skipped here because FollowCompoundRoots re-derives them from
            // their roots after the loop.
            if (!_selectedInstanceIds.Contains(n.InstanceId) || FollowsCompoundRoot(n)) continue;

            (double, double)? preset =
                !keepUnsetSize && !widthM.HasValue && !heightM.HasValue
                && (n.WidthMetres.HasValue || n.HeightMetres.HasValue)
                    ? PartVariants.PresetOf(n, false)
                    : null;
            var width = keepUnsetSize && !widthM.HasValue
                ? n.WidthMetres
                : Normalize(preset.HasValue ? preset.Value.Item1 : widthM, n.Precise);
            var height = keepUnsetSize && !heightM.HasValue
                ? n.HeightMetres
                : Normalize(preset.HasValue ? preset.Value.Item2 : heightM, n.Precise);
            // Parts that do not support free transform keep their angle whatever angleDeg is.
            var angle = PartSupportsTransform(n) ? angleDeg ?? n.FreeAngleDeg : n.FreeAngleDeg;

            // A part whose angle and both sizes match within 1e-9 is left out of replaced, so it
            // is neither re-anchored nor mirrored.
            if (Math.Abs(n.FreeAngleDeg - angle) < 1e-9
                && NullableNearlyEqual(n.WidthMetres, width)
                && NullableNearlyEqual(n.HeightMetres, height))
                continue;

            changed = true;
            var next = PartVariants.KeepPreset(n, new GridPart(n) { FreeAngleDeg = angle, WidthMetres = width, HeightMetres = height });
            var def = PartCatalog.Resolve(n);
            // Fine or precise resizes are re-anchored from the old rotated rectangle. Magnet
            // targets exclude the selection and its twins, so a part is not pulled toward parts
            // that are moving with it.
            if ((fine || n.Precise) && (width.HasValue || height.HasValue) && def is not null)
            {
                var (x0, y0) = BuilderFinePlacement.TrueOrigin(n, def);
                var (oldW, oldH) = PartPlacement.RotatedMetres(def, n);
                var (newW, newH) = PartPlacement.RotatedMetres(def, next);
                var excluded = new HashSet<string>(_selectedInstanceIds);
                foreach (var twin in twins.Values) excluded.Add(twin.InstanceId);
                (x0, y0) = BuilderFinePlacement.ResizeAnchor(
                    new FineRect(x0, y0, oldW, oldH), newW, newH, MagnetTargetsOn(n.FrameId, excluded));
                next = BuilderFinePlacement.PlaceAt(next, def, x0, y0);
            }
            if (def is not null)
                next = BuilderPreciseEdit.Canonical(next, def);
            replaced[n.InstanceId] = next;
            // The unselected twin receives the mirror image of the finished part, after anchoring
            // and canonical form.
            if (twins.TryGetValue(n.InstanceId, out var mirrored))
                replaced[mirrored.InstanceId] = MirrorImageOf(next, mirrored);
        }
        // When nothing changed, no undo entry is pushed and no refresh happens.
        if (!changed) return false;

        var parts = new List<GridPart>(_blueprint.Parts.Count);
        foreach (var p in _blueprint.Parts)
            parts.Add(replaced.TryGetValue(p.InstanceId, out var r) ? r : p);
        parts = new List<GridPart>(FollowCompoundRoots(_blueprint, _blueprint.With(parts: parts), replaced.Keys).Parts);

        // Undo is pushed before _blueprint is replaced, so the snapshot holds the state before the
        // edit.
        if (pushUndo) PushUndo();
        _blueprint = _blueprint.With(parts: parts, decals: DecalsFollowing(parts));
        // Callers inside a drag pass refreshForDrag to get RefreshForDrag instead of RefreshAll.
        if (refreshForDrag)
            RefreshForDrag();
        else
            RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    private static bool NullableNearlyEqual(double? a, double? b)
    {
        // Two nulls count as equal, and a null against a value counts as different.
        if (!a.HasValue || !b.HasValue) return a.HasValue == b.HasValue;
        return Math.Abs(a.Value - b.Value) < 1e-9;
    }

    private void SetNameField(string name)
    {
        _nameEdit.Text = name;
        SyncNameDisplay();
    }

    // ---- History ----

    /// <summary>One slider drag pushes a single undo entry.</summary>
    private void AttachSliderUndoGesture(ScrollFriendlySlider slider)
    {
        // While a gesture runs, only the first PushUndo records a snapshot; both flags are reset
        // when the gesture ends, so the next gesture starts fresh.
        slider.GestureStarted += () =>
        {
            _undoCoalescing = true;
            _undoCoalescedPushed = false;
        };
        slider.GestureEnded += () =>
        {
            _undoCoalescing = false;
            _undoCoalescedPushed = false;
        };
    }

    private void PushUndo()
    {
        // Inside a coalescing gesture, PushUndo records at most one snapshot, and every later call
        // returns early until the gesture ends.
        if (_undoCoalescing)
        {
            if (_undoCoalescedPushed) return;
            _undoCoalescedPushed = true;
        }
        var entry = SnapshotBlueprint();
        _undoStack.AddLast(entry);
        while (_undoStack.Count > 100) _undoStack.RemoveFirst();
        _redoStack.Clear();
        RefreshHistoryFabs();
    }

    private CraftBlueprint SnapshotBlueprint()
    {
        // Parts, dock bonds, decals and the stage drafts are copied into new lists, so the entry
        // holds its own collections along with the flight program state.
        var entry = new CraftBlueprint(
            _blueprint.With(parts: new List<GridPart>(_blueprint.Parts), dockBonds: new List<DockBond>(_blueprint.DockBonds), decals: new List<Core.Rocket.Decal.Decal>(_blueprint.Decals),
                stages: new List<StageSpec>(_stageDrafts)),
            _flightProgram,
            null,
            _flightProgramArmed,
            _unreadableProgram);
        // Pose rides the history row in its OWN slot (when embedded supplies one) — see RealignHistory.
        if (Embedded?.CaptureHistoryPose is { } capture && capture() is { } pose)
            _embeddedHistoryPoses.AddOrUpdate(entry, pose);
        return entry;
    }

    /// <summary>
    /// When the embedding host supplies RealignHistory, the stored blueprint is realigned with the
    /// pose captured for that entry, or with null if none was stored; otherwise the blueprint is
    /// returned as saved.
    /// </summary>
    private GridBlueprint HistoryBlueprint(CraftBlueprint entry)
        => Embedded?.RealignHistory is { } realign
            ? realign(entry.Blueprint, _embeddedHistoryPoses.TryGetValue(entry, out var pose) ? pose : null)
            : entry.Blueprint;
}
