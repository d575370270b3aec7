using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>
/// The builder's editor controller: selection, part moves, turns, flips, group scaling and placement.
/// It works on the host's shared state through the <c>_host</c> reference.
/// </summary>
internal sealed partial class BuilderController
{
    /// <summary>Tilts the grid surface. A flat grid outside the external world view fills the host. A tilted
    /// grid becomes a centred square as wide as the host's diagonal, so that it covers the host at any angle.</summary>
    private void ApplyGridSurfaceTilt(float tilt)
    {
        if (_gridSurface is null) return;
        var area = _host.Size;
        bool flat = tilt == 0f && !ExternalWorldView;
        // A flat grid is anchored full-rect and follows the host by itself, so a size change
        // matters only while tilted.
        if (tilt == _gridTiltRad && (flat || area == _gridTiltArea)) return;
        _gridTiltRad = tilt;
        _gridTiltArea = area;
        if (flat)
        {
            _gridSurface.Rotation = 0f;
            _gridSurface.CustomMinimumSize = Vector2.Zero;
            _gridSurface.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            return;
        }
        // The side is the host's diagonal, rounded up. A centred square of that side still covers
        // the whole host after any rotation about its centre. For example, a 1920×1080 host has a
        // diagonal of about 2202.9, so the square is 2203×2203.
        var side = Mathf.Ceil(area.Length());
        var square = new Vector2(side, side);
        // Anchors and pivot are reset only when the square's size changes. Otherwise only the
        // rotation is updated.
        if (_gridSurface.CustomMinimumSize != square)
        {
            _gridSurface.CustomMinimumSize = square;
            _gridSurface.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
            // Rotation happens about the pivot, so the pivot sits at the square's centre, which is
            // also the host's centre.
            _gridSurface.PivotOffset = square * 0.5f;
        }
        _gridSurface.Rotation = tilt;
    }

    /// <summary>Sets the blueprint without newly added parts being adopted into the active frame.</summary>
    private void RestoreBlueprint(GridBlueprint blueprint)
    {
        // While this is set, AdoptIntoActiveFrame returns its input unchanged. The finally block
        // clears it even if the assignment throws.
        _restoringBlueprint = true;
        try
        {
            _blueprint = blueprint;
        }
        finally
        {
            _restoringBlueprint = false;
        }
    }

    /// <summary>Parts that are new in <paramref name="next"/> and sit on the main body join the active
    /// frame, as long as that frame still exists. Not applied while a blueprint is being restored.</summary>
    private GridBlueprint AdoptIntoActiveFrame(GridBlueprint next, GridBlueprint previous)
    {
        if (_activeFrameId is null || _restoringBlueprint) return next;
        bool frameExists = false;
        foreach (var frame in next.Frames)
            frameExists |= frame.Id == _activeFrameId;
        if (!frameExists) return next;
        List<GridPart>? adopted = null;
        for (var i = 0; i < next.Parts.Count; i++)
        {
            var part = next.Parts[i];
            // Only main-body parts whose instance id is absent from previous count as new.
            if (part.FrameId is not null || previous.ByInstanceId(part.InstanceId) is not null) continue;
            // The list is copied lazily on the first adoption, and index i matches because the
            // copy has the same order. When nothing is adopted, next is returned as the same
            // instance.
            adopted ??= new List<GridPart>(next.Parts);
            adopted[i] = new GridPart(part) { FrameId = _activeFrameId };
        }
        return adopted is null ? next : next.With(parts: adopted);
    }

    /// <summary>Returns to the main body when the active frame has vanished; otherwise resyncs the grid view.</summary>
    private void DropActiveFrameIfGone()
    {
        if (_activeFrameId is not null && !HasFrame(_activeFrameId))
        {
            ActivateFrame(null);
            return;
        }
        SyncGridView();
    }

    /// <summary>Group-scale handles are offered in transform mode when the selection is resizable, counts at
    /// least two size units, holds no decal, and lies wholly on the active frame.</summary>
    public bool GroupScaleHandlesActive
    {
        get
        {
            if (!_transformMode || SelectionSizeUnits() < 2 || !SelectionResizable || _selectedDecalInstanceId is not null)
                return false;
            // A selected id that no longer resolves reads as main body here.
            foreach (var id in _selectedInstanceIds)
                if (FindByInstanceId(id)?.FrameId != _activeFrameId) return false;
            return true;
        }
    }

    /// <summary>The group box of the selection in TRUE (unrotated) metres:
    /// (minX, minY, maxX, maxY). `false` when no selected part resolves.</summary>
    private bool TryGroupBox(GridBlueprint blueprint, out (double X0, double Y0, double X1, double Y1) box)
    {
        // The infinite seeds are left in the box when nothing resolves. Callers must check the
        // result before using the box.
        double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
        bool any = false;
        foreach (var part in blueprint.Parts)
        {
            if (!_selectedInstanceIds.Contains(part.InstanceId)) continue;
            var spec = PartCatalog.Resolve(part);
            if (spec is null) continue;
            var (rx, ry, rw, rh) = BuilderFinePlacement.TrueRect(spec, part);
            x0 = Math.Min(x0, rx); y0 = Math.Min(y0, ry);
            x1 = Math.Max(x1, rx + rw); y1 = Math.Max(y1, ry + rh);
            any = true;
        }
        box = (x0, y0, x1, y1);
        return any;
    }

    /// <summary>Gesture start: freezes the start state, the group box and the minimum scale per axis over the
    /// selection, and records the mirrored twins that are not selected themselves.
    /// `false` when there is nothing to scale.</summary>
    public bool BeginGroupScale()
    {
        if (HasLockedImportSelection)
        {
            RejectLockedImportEdit();
            return false;
        }
        if (!GroupScaleHandlesActive || !TryGroupBox(_blueprint, out var box)) return false;
        // Every tick scales from this frozen state, not from the previous tick, so rounding and
        // snapping never accumulate.
        _groupScaleStart = _blueprint;
        _groupScaleUndoPushed = false;
        _groupScaleBox = box;
        _groupScaleTwins = new Dictionary<string, GridPart>();
        // The group limit per axis is the largest per-part minimum, so the strictest part decides.
        _groupScaleMinX = _groupScaleMinY = 0;
        const double minMetres = 0.01;
        foreach (var part in _blueprint.Parts)
        {
            // Compound followers get no limit or twin of their own, because they follow their
            // roots during the drag.
            if (!_selectedInstanceIds.Contains(part.InstanceId) || FollowsCompoundRoot(part)) continue;
            var spec = PartCatalog.Resolve(part);
            if (spec is null) continue;
            var (w, h) = PartPlacement.RotatedMetres(spec, part);
            _groupScaleMinX = Math.Max(_groupScaleMinX, SelectionScale.MinScale(w, minMetres));
            _groupScaleMinY = Math.Max(_groupScaleMinY, SelectionScale.MinScale(h, minMetres));
            // A twin that is selected itself is scaled directly, so only unselected twins are
            // recorded to follow.
            if (MirrorTwinOf(part) is { } twin && !_selectedInstanceIds.Contains(twin.InstanceId))
                _groupScaleTwins[part.InstanceId] = twin;
        }
        return true;
    }

    /// <summary>One drag tick from the gesture's start state: scale factors from the drag, snapped, applied
    /// about the opposite anchor; mirrored twins follow their scaled parts and compound followers their roots.
    /// The undo checkpoint is pushed on the first real change. `true` when the blueprint changed this tick.</summary>
    public bool ScaleGroupLive(int hx, int hy, double dragDx, double dragDy, double toleranceMetres)
    {
        if (HasLockedImportSelection)
        {
            RejectLockedImportEdit();
            return false;
        }
        var start = _groupScaleStart;
        var twins = _groupScaleTwins;
        if (start is null || twins is null) return false;
        var (bx0, by0, bx1, by1) = _groupScaleBox;
        var (sx, sy) = SelectionScale.FromDrag(bx0, by0, bx1, by1, hx, hy, dragDx, dragDy, _groupScaleMinX, _groupScaleMinY);
        (sx, sy) = SnapGroupScale(hx, hy, sx, sy, bx1 - bx0, by1 - by0, toleranceMetres);
        // An untouched gesture at factor one does nothing. Once the blueprint has left the start
        // state, a return to one is still applied so that it goes back.
        if (sx == 1d && sy == 1d && ReferenceEquals(_blueprint, start)) return false;
        // Only one checkpoint is pushed per gesture. A gesture that never changes anything leaves
        // no undo entry.
        if (!_groupScaleUndoPushed)
        {
            PushUndo();
            _groupScaleUndoPushed = true;
        }
        var (ax, ay) = SelectionScale.Anchor(bx0, by0, bx1, by1, hx, hy);
        var parts = new List<GridPart>(start.Parts.Count);
        var mirrored = new Dictionary<string, GridPart>();
        List<string>? compoundRoots = null;
        foreach (var part in start.Parts)
        {
            if (!_selectedInstanceIds.Contains(part.InstanceId) || FollowsCompoundRoot(part)
                || PartCatalog.Resolve(part) is not { } spec)
            { parts.Add(part); continue; }
            var scaled = BuilderGroupScale.ScaledPart(part, spec, ax, ay, sx, sy);
            parts.Add(scaled);
            if (part.CompoundRootId is not null) (compoundRoots ??= []).Add(part.InstanceId);
            if (twins.TryGetValue(part.InstanceId, out var twin))
            {
                // Twins are collected by their own id and swapped in after the loop, because a
                // twin may come before its partner in the list.
                mirrored[twin.InstanceId] = MirrorImageOf(scaled, twin);
                // A twin that is its own compound root has followers, and those must move with it.
                if (twin.CompoundRootId == twin.InstanceId) (compoundRoots ??= []).Add(twin.InstanceId);
            }
        }
        if (mirrored.Count > 0)
            for (var i = 0; i < parts.Count; i++)
                if (mirrored.TryGetValue(parts[i].InstanceId, out var twin)) parts[i] = twin;
        if (compoundRoots is not null)
            parts = [.. FollowCompoundRoots(
                start, start.With(parts: parts), compoundRoots).Parts];
        // Each tick's result is assigned over the start state, not over the previous tick's
        // blueprint.
        _blueprint = start;
        _blueprint = start.With(parts: parts, decals: DecalsFollowing(parts));
        RefreshForDrag();
        _refreshSolidBurnPreview?.Invoke();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>Snaps the scale on the engaged axis: within tolerance of the start size it stays at one;
    /// otherwise, with measure snap on, the final size rounds to whole measures. A corner handle scales
    /// both axes alike.</summary>
    private (double X, double Y) SnapGroupScale(int hx, int hy, double sx, double sy,
        double boxW, double boxH, double toleranceMetres)
    {
        // A corner handle follows the longer side of the box. A ties goes to horizontal.
        bool horizontal = hx != 0 && (hy == 0 || boxW >= boxH);
        double dim = horizontal ? boxW : boxH, factor = horizontal ? sx : sy;
        // This also catches NaN, not only zero.
        if (!(dim > 0)) return (sx, sy);
        double final = dim * factor;
        // For example, with a 2.0 m box, a factor of 1.02 and a 0.05 m tolerance, the 0.04 m
        // change snaps back to factor 1.
        if (Math.Abs(final - dim) <= toleranceMetres) factor = 1;
        else
        {
            // The measure is the precision step in fine mode, else one grid cell.
            double measure = FineMode ? PrecisionStepMetres : CellMetres;
            // The final size rounds to the nearest whole measure, with halves rounding up. It is
            // never less than one measure and never below the axis minimum. For example, with a
            // 0.5 m measure, a 2.0 m box dragged to 2.3 m rounds to 2.5 m, giving a factor of
            // 1.25.
            if (_transformMeasureSnap && measure > 0)
                factor = Math.Max(Math.Max(measure, Math.Round(final / measure, MidpointRounding.AwayFromZero) * measure) / dim,
                    horizontal ? _groupScaleMinX : _groupScaleMinY);
        }
        // Both axes take one factor, at least the larger axis minimum, so neither axis drops below
        // its own limit.
        if (hx != 0 && hy != 0) { factor = Math.Max(factor, Math.Max(_groupScaleMinX, _groupScaleMinY)); return (factor, factor); }
        return horizontal ? (factor, sy) : (sx, factor);
    }

    public void CancelGroupScale()
    {
        var start = _groupScaleStart;
        // Without a pushed checkpoint no tick changed anything, so the blueprint is still the
        // start state and nothing is restored.
        if (start is not null && _groupScaleUndoPushed) { RestoreGestureStart(start); DropUnusedUndo(); }
        EndGroupScale();
    }

    /// <summary>Whether the selected parts include a section part.</summary>
    public bool SelectionHasSection
    {
        get
        {
            if (!_blueprint.HasFrames) return false;
            foreach (var id in _selectedInstanceIds)
            { var part = FindByInstanceId(id); if (part is not null && IsSectionPart(part)) return true; }
            return false;
        }
    }

    /// <summary>Turning is offered in transform mode for a part selection without a decal; a selection that
    /// holds crew cannot be turned.</summary>
    public bool SelectionTurnAvailable
    {
        get
        {
            if (!_transformMode || _selectedDecalInstanceId is not null || _selectedInstanceIds.Count == 0) return false;
            foreach (var id in _selectedInstanceIds)
            {
                var part = FindByInstanceId(id);
                if (part is not null && CrewSpecies.IsSpecies(part.CatalogId)) return false;
            }
            return true;
        }
    }

    /// <summary>The angle of the frame the selection shares, or zero when the selected parts sit on
    /// different frames.</summary>
    public double SelectionAngleDeg
    {
        get
        {
            string? framePart = null;
            bool first = true;
            foreach (var id in _selectedInstanceIds)
            {
                var part = FindByInstanceId(id);
                if (part is null) continue;
                // The first resolvable part fixes the frame, and unresolved ids are skipped. When
                // none resolve, the null frame gives the main body's angle.
                if (first) { framePart = part.FrameId; first = false; continue; }
                if (part.FrameId != framePart) return 0d;
            }
            return _blueprint.PoseOfFrame(framePart).AngleDeg;
        }
    }

    /// <summary>Turns the selection about the pivot by the given angle, keeping imported art within reach,
    /// then activates the frame of the selection.</summary>
    public bool TurnSelection(GarleZa.Core.Maths.Vec2D pivotMetres, double angleDeg)
    {
        // Near-zero angles are ignored, so they push no undo entry.
        if (!SelectionTurnAvailable || Math.Abs(angleDeg) < 1e-9) return false;
        if (!PlaceSelection(FramePose.TurnAbout(pivotMetres, angleDeg), keepImportsInReach: true)) return false; // pushes its own undo checkpoint
        ActivateFrameOfSelection();
        return true;
    }

    /// <summary>Moves the whole selection along the WORLD axes as one gesture, with its own undo checkpoint
    /// (see <see cref="PlaceSelection"/>).</summary>
    public bool MoveSelectionOnCraft(double dxMetres, double dyMetres)
    {
        if (_selectedInstanceIds.Count == 0 || (dxMetres == 0 && dyMetres == 0)) return false;
        return PlaceSelection(FramePose.Of(0, dxMetres, dyMetres));
    }

    /// <summary>The mirrored counterparts of an id set about the placement axis: mirror twins of main-body
    /// parts, and the parts of the twin frames of framed parts. Null when a counterpart is itself in the set
    /// — no partial mirror.</summary>
    private HashSet<string>? MirrorTwinsOf(HashSet<string> ids)
    {
        var axisMetres = MirrorPlacementAxisX * CellMetres;
        HashSet<string>? others = null;
        HashSet<string>? otherFrames = null;
        foreach (var id in ids)
        {
            var part = FindByInstanceId(id);
            if (part is null) continue;
            if (part.FrameId is null)
            {
                var def = PartCatalog.Resolve(part);
                if (def is not null && TryFindMirrorCounterpart(part, def, out var twin, out _, out _) && twin is not null)
                {
                    if (ids.Contains(twin.InstanceId)) return null; // a whole mirrored pair selected both twins
                    (others ??= []).Add(twin.InstanceId);
                }
            }
            else if (PartFrameOps.MirrorTwinFrame(_blueprint, part.FrameId, axisMetres) is { } twinFrame)
                (otherFrames ??= []).Add(twinFrame);
        }
        if (otherFrames is not null)
            foreach (var part in _blueprint.Parts)
                if (part.FrameId is not null && otherFrames.Contains(part.FrameId))
                {
                    if (ids.Contains(part.InstanceId)) return null; // a whole mirrored craft selected both twins
                    (others ??= []).Add(part.InstanceId);
                }
        return others;
    }

    /// <summary>Moves the selection along the active frame's axes, turned into world space. No undo checkpoint
    /// is pushed here. `true` when the move was accepted.</summary>
    private bool MoveSelectionOnActiveGrid(double dxMetres, double dyMetres)
    {
        // The local delta is turned into world space first, so the zero check applies to the world
        // delta.
        var d = _blueprint.PoseOfFrame(_activeFrameId).Turn(new Vec2D(dxMetres, dyMetres));
        if (_selectedInstanceIds.Count == 0 || (d.X == 0 && d.Y == 0)) return false;
        // Callers of this method push their own undo checkpoint.
        if (!PlaceSelection(FramePose.Of(0, d.X, d.Y), pushUndo: false)) return false;
        ReportSelectionMoved();
        return true;
    }

    /// <summary>Moves the selection by whole grid cells on the active frame.</summary>
    private bool MoveSelectionByCells(long dx, long dy) =>
        MoveSelectionOnActiveGrid(dx * CellMetres, dy * CellMetres);

    /// <summary>Applies a frame move to a copy of the selected ids, plus their mirrored counterparts in
    /// mirror mode.</summary>
    private bool PlaceSelection(FramePose motion, bool pushUndo = true, bool keepImportsInReach = false)
        => PlaceGroups([(new HashSet<string>(_selectedInstanceIds), motion)], pushUndo, keepImportsInReach);

    /// <summary>Moves every (part set, frame motion) group; in mirror mode, and when the group holds no locked
    /// import, its mirrored counterparts move by the motion mirrored about the placement axis.
    /// `pushUndo: false` leaves the undo checkpoint to the caller.</summary>
    private bool PlaceGroups(List<(HashSet<string> Ids, FramePose Motion)> groups,
        bool pushUndo = true, bool keepImportsInReach = false)
    {
        // The mirror axis is the placement axis, in metres.
        var axisMetres = MirrorPlacementAxisX * CellMetres;
        // Twin sets are taken from the unmoved blueprint before any group is placed, so earlier
        // groups cannot shift the lookups of later ones.
        var twinSets = new List<HashSet<string>?>(groups.Count);
        foreach (var (ids, _) in groups)
            twinSets.Add(_mirrorMode && !ContainsLockedImport(ids) ? MirrorTwinsOf(ids) : null);
        var state = _blueprint;
        for (var i = 0; i < groups.Count; i++)
        {
            var (ids, motion) = groups[i];
            state = PartFrameOps.Place(state, ids, motion);
            // The twins receive the motion mirrored about the placement axis, not the motion
            // itself.
            if (twinSets[i] is { } oids) state = PartFrameOps.Place(state, oids, motion.MirroredAboutX(axisMetres));
        }
        return CommitPlacedSelection(state, pushUndo, keepImportsInReach);
    }

    /// <summary>Checks the reach constraints, then commits the new blueprint with the shared
    /// undo/selection/redraw updates.</summary>
    private bool CommitPlacedSelection(GridBlueprint next, bool pushUndo, bool keepImportsInReach)
    {
        // The same reference means nothing changed. In that case nothing is committed and no undo
        // is pushed.
        if (ReferenceEquals(next, _blueprint)) return false;
        // This may adjust next in place before the embedded reach check sees it.
        if (keepImportsInReach && !KeepImportTransformWithinReach(ref next)) return false;
        if (!AcceptEmbeddedReachEdit(_blueprint, next)) return false;
        // The flag stays set only around the locked-import check and the commit. The finally block
        // also clears it on the early false return.
        _movingLockedImportArt = true;
        try
        {
            if (keepImportsInReach && !AcceptLockedImportEdit(_blueprint, next)) return false;
            // The checkpoint is pushed only after every reach check passes, so a rejected edit
            // leaves no undo entry.
            if (pushUndo) PushUndo();
            _blueprint = next;
        }
        finally { _movingLockedImportArt = false; }
        PruneSelectionToBlueprint();
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    /// <summary>Flips the selection about the centre of its bounds, snapped to the grid, and in mirror mode
    /// its mirrored counterparts about the mirrored centre.</summary>
    private bool FlipSelectionOnCraft(bool vertical)
    {
        var ids = new HashSet<string>(_selectedInstanceIds);
        if (PartFrameOps.CraftBounds(_blueprint, ids) is not (var mn, var mx)) return false;
        // This is twice the centre of the bounds, mn + mx. Flipping about the centre maps each
        // coordinate x to d − x. For example, bounds 1.0–3.5 m with 0.5 m cells give 4.5 m, so d
        // is 9 cells and the centre is 2.25 m.
        var dMetres = vertical ? mn.Y + mx.Y : mn.X + mx.X;
        var cell = CellMetres;
        var d = (long)Math.Round(dMetres / cell);
        var twins = _mirrorMode && !HasLockedImportSelection ? MirrorTwinsOf(ids) : null;
        var next = PartFrameOps.Flip(_blueprint, ids, vertical, d);
        if (twins is not null)
        {
            // Twice the mirrored centre, in cells.
            long dc = vertical ? d : (long)Math.Round(4 * MirrorPlacementAxisX) - d;
            next = PartFrameOps.Flip(next, twins, vertical, dc);
        }
        return CommitPlacedSelection(next, pushUndo: true, keepImportsInReach: true);
    }

    /// <summary>The gimbal centre and its limit of the first selected engine that supports it, or null when
    /// the selection has none.</summary>
    private (double Rad, double LimitRad)? SelectedGimbalCentre()
    {
        foreach (var id in _selectedInstanceIds)
            if (FindByInstanceId(id) is { } part && PartCatalog.Resolve(part) is { } spec
                && EngineGimbal.SupportsToggle(spec))
                return (EngineGimbal.CentreRad(part, spec), EngineGimbal.CentreLimitRad(spec));
        return null;
    }

    /// <summary>
    /// Values below 1e-6 rad read as straight. Other values show a sign and one decimal in degrees,
    /// so 0.1 rad shows as "+5.7°".
    /// </summary>
    private static string FormatGimbalCentre(double rad) => Math.Abs(rad) < 1e-6 ? Loc.T("Straight")
        : $"{rad * 180d / Math.PI:+0.#;-0.#}°";

    /// <summary>The gimbal centre slider with its header and an explanatory note.</summary>
    private void AddGimbalCentreSetting(VBoxContainer root, double centreRad, double limitRad, string? labelOverride = null)
    {
        var limitDeg = limitRad * 180d / Math.PI;
        var row = SettingRow();
        var valueLabel = AddSliderHeader(row, labelOverride ?? Loc.T("Gimbal center"),
            FormatGimbalCentre(centreRad), AppTheme.TextPrimary);
        var slider = new ScrollFriendlySlider
        {
            MinValue = -limitDeg, MaxValue = limitDeg, Step = MagnetMaxMetres,
            CustomMinimumSize = AppTheme.Size(0f, 28f), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        // Setting the value without a signal keeps building the panel from triggering an edit.
        slider.SetValueNoSignal(centreRad * 180d / Math.PI);
        AttachSliderUndoGesture(slider);
        valueLabel.Bind(slider, centreRad * 180d / Math.PI, v =>
        {
            var rad = v * Math.PI / 180d;
            valueLabel.Text = FormatGimbalCentre(rad);
            SetSelectedGimbalCentre(rad);
        }, canCommit: SliderSelectionGuard());
        row.AddChild(slider);
        var note = UiKit.SansLabel(Loc.T("Where the nozzle rests with no steering. It still swings only within the engine's own gimbal range."),
            11, AppTheme.TextSecondary);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        row.AddChild(note);
        root.AddChild(row);
    }

    /// <summary>Sets the gimbal centre of every selected engine and of their mirrored counterparts, which get
    /// the opposite angle. One undo checkpoint when anything changed.</summary>
    private bool SetSelectedGimbalCentre(double radians)
    {
        if (_selectedInstanceIds.Count == 0) return false;
        var moving = new HashSet<string>(_selectedInstanceIds);
        // moving covers whole compound bodies. toMove is built from the plain selection plus
        // mirror counterparts. Parts in toMove but not in moving get the negated angle.
        CompoundParts.ExpandSelection(_blueprint, moving); // one part of a body — the whole body
        var toMove = ExpandPartIdsWithMirrorCounterparts(_selectedInstanceIds);
        bool changed = false;
        var parts = new List<GridPart>(_blueprint.Parts.Count);
        foreach (var part in _blueprint.Parts)
        {
            // Counterparts outside the expanded selection take the negated angle so the pair stays mirrored.
            PartDef? def = toMove.Contains(part.InstanceId) ? PartCatalog.Resolve(part) : null;
            if (!EngineGimbal.SupportsToggle(def)) { parts.Add(part); continue; }
            // Each engine clamps the angle against its own limit, so a pair with different specs
            // can end up at different magnitudes.
            var clamped = EngineGimbal.ClampCentre(moving.Contains(part.InstanceId) ? radians : -radians, def);
            // When every value is already equal, changed stays false and no undo entry is pushed.
            if (part.GimbalCentreRad == clamped) { parts.Add(part); continue; }
            changed = true;
            parts.Add(new GridPart(part) { GimbalCentreRad = clamped });
        }
        if (!changed) return false;
        PushUndo();
        _blueprint = _blueprint.With(parts: parts);
        RefreshAll(); _canvas.QueueRedraw();
        return true;
    }

    /// <summary>Group stretching is unavailable once any selected part is turned to a free angle.</summary>
    public bool GroupStretchAvailable
    {
        get
        {
            foreach (var id in _selectedInstanceIds)
            {
                var part = FindByInstanceId(id);
                if (part is not null && part.FreeAngleDeg != 0) return false;
            }
            return true;
        }
    }
}
