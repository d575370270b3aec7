using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;

namespace GarleZa.UI;

/// The transform widget for a selected section: a turn knob on an offset line, a pivot handle and a body move,
/// plus the hinge travel arcs and the outline cache of locked import groups. Shift snaps turns to 15°,
/// Ctrl/Meta to 90°; otherwise the builder's knob step applies (free turning snaps near right angles).
internal sealed partial class GridCanvasController
{
    // Which gesture a press on the canvas began.
    private enum SectionGesture
    {
        None,
        Turn,
        Move,
        Pivot
    }

    /// The decal rotation knob's offset from its box: the turn-knob offset, but never closer than two desktop
    /// handle radii plus a small gap.
    private static float DecalRotationOffsetPx =>
        Mathf.Max(AppTheme.S(TurnKnobOffsetPx), 2f * EditorHandleTargets.Radius(false) + AppTheme.S(4f));

    /// Draws the turn gizmo for the selection: a dashed halo around the box, a turn knob on its offset line, the
    /// pivot ring and (mid-turn) an angle readout. A live turn or move previews through `_sectionPreviewXf`.
    private void DrawTurnGizmo()
    {
        if (!TryTurnGizmo(out var box, out var pivot, out var turnKnob)) return;

        // A preview applies only once a turn or move has really moved. Pivot drags never move the
        // box.
        var boxP = _sectionGesture is SectionGesture.Turn or SectionGesture.Move && _sectionMoved
            ? _sectionPreviewXf
            : Transform2D.Identity;
        TurnKnobFor(box, out var turnKnobHandle);
        var tKH = boxP * turnKnobHandle;
        var tKP = boxP * turnKnob;
        // Mid-turn the pivot captured at press is drawn. It is fixed under the preview rotation
        // anyway.
        var pivotP = _sectionGesture == SectionGesture.Turn ? _turnPivotPx : boxP * pivot;
        var A = GizmoAccent;

        // Group scale draws its own handles; otherwise an unlocked selection gets the dashed box halo.
        if (Builder.GroupScaleHandlesActive && boxP == Transform2D.Identity)
            TransformRectGizmo.Draw(_host, box, Transform2D.Identity, A, AppTheme.S(5f), false,
                SizeArrowDesktopDiameter, Builder.GroupStretchAvailable);
        else if (!Builder.PartSizeHandlesActive || boxP != Transform2D.Identity)
            if (!Builder.HasLockedImportSelection)
            {
                // Dashed halo around the box, echoing the decal selected-border halo.
                var haloColor = AppTheme.WithA(A, 0.7f);
                float dash = AppTheme.S(6f);
                for (int k = 0; k < 4; k++)
                {
                    var u = boxP * BoxCorner(box, k);
                    // The (k + 1) & 3 wraps corner 3 back to 0, closing the outline.
                    var v = boxP * BoxCorner(box, (k + 1) & 3);
                    _host.DrawDashedLine(u, v, haloColor, SizeArrowHaloWidth, dash, true, true);
                }
            }

        // Turn knob on the offset line + a rotation glyph.
        _host.DrawLine(tKH, tKP, A, 2f, true);
        float knobRadius = AppTheme.S(TurnKnobRadiusPx);
        TransformRectGizmo.DrawRotationKnob(_host, tKP, A, knobRadius / 1.8f);

        // Pivot handle: a small ring at the current pivot.
        float pivotRadius = AppTheme.S(6f);
        _host.DrawCircle(pivotP, pivotRadius, AppTheme.WithA(AppTheme.Canvas, PistonGhostAlpha));
        _host.DrawArc(pivotP, pivotRadius, 0, Mathf.Tau, 20, A, 2f, true);
        _host.DrawCircle(pivotP, pivotRadius * 0.3f, A);

        // Angle readout (absolute degrees) while turning.
        if (_sectionGesture == SectionGesture.Turn && _sectionMoved)
        {
            string angle = (GarleZa.Core.Rocket.Blueprint.FramePose.NormalizeDeg(
                Builder.SelectionAngleDeg + _turnAppliedDeg)).ToString("0.#", CultureInfo.InvariantCulture) + "°";
            var font = AppTheme.SansMediumFont;
            int fs = AppTheme.FontSize(11);
            // Upright label: cancel the canvas rotation.
            _host.DrawSetTransform(tKP, -_host.GetGlobalTransform().Rotation, default);
            var at = new Vector2(knobRadius + AppTheme.S(6f), AppTheme.S(4f));
            // A canvas-coloured copy 1 scaled px lower is drawn first, as a shadow under the
            // accent text.
            _host.DrawString(font, at + new Vector2(0, AppTheme.S(1f)), angle, HorizontalAlignment.Left,
                -1, fs, AppTheme.Canvas, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
            _host.DrawString(font, at, angle, HorizontalAlignment.Left, -1, fs, A,
                TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
            _host.DrawSetTransformMatrix(Transform2D.Identity);
        }
    }

    /// <summary>
    /// Corners run top-left, top-right, bottom-right, bottom-left in screen space. Any index of 3
    /// or more gives bottom-left.
    /// </summary>
    private static Vector2 BoxCorner(Rect2 box, int corner) => corner switch
    {
        0 => box.Position,
        1 => new Vector2(box.End.X, box.Position.Y),
        2 => box.End,
        _ => new Vector2(box.Position.X, box.End.Y)
    };

    /// Starts a section gesture when the press lands on the turn knob, the pivot ring or an already-selected part
    /// of a section selection. Returns true when the press is consumed.
    private bool TryBeginSectionGesture(ref Vector2 screenPos, bool touch)
    {
        // A decal-only selection never starts a section gesture.
        if (Builder.DecalOnlySelection) return false;
        float moveThresholdPx = (float)BuilderPartDragGate.ThresholdPixels(touch, AppTheme.UiScale);
        float handleHitPx = EditorHandleTargets.Radius(touch);
        // The knob is tested before the pivot, so where the two overlap the press starts a turn.
        // The pivot's hit area is 0.8 of the handle radius.
        if (TryTurnGizmo(out _, out var p, out var k))
        {
            // The turn knob begins a turn around the gizmo's pivot.
            if (screenPos.DistanceTo(k) <= handleHitPx)
            {
                // Zero slop means the first motion already counts.
                BeginSectionGesture(SectionGesture.Turn, screenPos, 0f);
                _turnPivotPx = p;
                var (cx, cy) = ScreenToMetres(p); _turnPivotCells = new Vec2D(cx / CellMetresD, cy / CellMetresD);
                // Without a section in the selection, the turn carries the grid with it.
                _turnCarriesGrid = !Builder.SelectionHasSection;
                _turnDeltaDeg = 0; _turnAppliedDeg = 0;
                // Seeding the last angle at the press makes the first step measure from the press
                // point.
                _turnLastPointerRad = Math.Atan2(screenPos.Y - p.Y, screenPos.X - p.X);
                return true;
            }

            // The pivot ring begins a pivot drag.
            if (screenPos.DistanceTo(p) <= handleHitPx * 0.8f)
            {
                BeginSectionGesture(SectionGesture.Pivot, screenPos, 0f);
                return true;
            }
        }

        if (!Builder.Blueprint.HasFrames) return false;
        // Part grab: Alt picks through to the part underneath.
        var pressed = PickPartAtScreen(screenPos, touch, Input.IsKeyPressed(Key.Alt), false, false);
        if (pressed == null) return false;
        // The press is consumed even though nothing starts, so it doesn't fall through to other
        // handling.
        if (!Builder.CanSelectEmbeddedPart(pressed.InstanceId, true))
            return true;
        if (Builder.IsSelectedInstance(pressed.InstanceId) && Builder.SelectionHasSection)
        {
            // The grabbed part becomes the primary selection before the move starts.
            Builder.PromoteSelectionPrimary(pressed.InstanceId);
            // A move waits for the drag threshold, so a short press stays a tap.
            BeginSectionGesture(SectionGesture.Move, screenPos, moveThresholdPx);
            return true;
        }
        return false;
    }

    /// Switches the selection to a part on another grid mid-press, carrying the press points across any view change
    /// the new selection causes, and anchors the grab there. Returns the rebased pointer position.
    private Vector2 BeginDragOnOtherGrid(GridPart pressed, Vector2 position)
    {
        // The press points are held in global coordinates across the selection change, because
        // selecting may shift the view.
        var pressGlobal = ToGlobal(_pendingPartPressPos);
        var positionGlobal = ToGlobal(position);
        RebaseTouchPoints(true);
        Builder.Select(pressed.InstanceId);
        RebaseTouchPoints(false);
        _pendingPartPressPos = FromGlobal(pressGlobal);
        AnchorPartGrab(pressed, _pendingPartPressPos);
        return FromGlobal(positionGlobal);
    }

    /// Records where on the part the pointer grabbed it, in cells and in metres.
    private void AnchorPartGrab(GridPart hit, Vector2 screenPos)
    {
        var cell = ScreenToCell(screenPos);
        _movePrevCell = cell;
        // The offset is the part's grid origin minus the pointer cell.
        _moveGrabOffset = (hit.GridX - cell.Item1, hit.GridY - cell.Item2);
        var (mx, my) = ScreenToMetres(screenPos);
        var def = PartCatalog.Resolve(hit);
        // When the definition can't be resolved, the stored origin is used.
        var origin = def != null ? BuilderFinePlacement.TrueOrigin(hit, def) : (hit.OriginXMetres, hit.OriginYMetres);
        _fineGrabOffsetMetres = (origin.Item1 - mx, origin.Item2 - my);
    }

    private void BeginSectionGesture(SectionGesture gesture, Vector2 screenPos, float slopPx)
    {
        Builder.HidePartInfo();
        _sectionGesture = gesture;
        _sectionMoved = false;
        _sectionPressPos = screenPos;
        _sectionSlopPx = slopPx;
        _sectionPreviewXf = Transform2D.Identity;
        _moveAppliedPx = Vector2.Zero;
        _moveAppliedMetres = Vec2D.Zero;
    }

    private void UpdateSectionGesture(Vector2 position)
    {
        switch (_sectionGesture)
        {
            case SectionGesture.Turn:
            {
                double pointerRad = Math.Atan2(position.Y - _turnPivotPx.Y, position.X - _turnPivotPx.X);
                double stepRad = pointerRad - _turnLastPointerRad;
                // Wrapping the step through Atan2(sin, cos) keeps it in (-180°, 180°], so crossing
                // the ±180° seam of Atan2 doesn't jump a full turn. For example, going from 179°
                // to -179° gives a raw step of -358° but a wrapped step of +2°. Summed steps can
                // go past 360°.
                _turnDeltaDeg += Math.Atan2(Math.Sin(stepRad), Math.Cos(stepRad)) * 180.0 / Math.PI;
                _turnLastPointerRad = pointerRad;
                double snapDeg = Builder.TransformKnobStepDeg;
                if (Input.IsKeyPressed(Key.Ctrl) || Input.IsKeyPressed(Key.Meta))
                    snapDeg = 90.0;
                else if (Input.IsKeyPressed(Key.Shift))
                    snapDeg = TurnCoarseStepDeg;
                double startDeg = Builder.SelectionAngleDeg;
                double targetDeg = startDeg + _turnDeltaDeg;
                if (snapDeg > 0)
                {
                    // The absolute angle is snapped, not the delta. From a start of 7° with a 15°
                    // step, a 10° drag gives 17°, which rounds to 15°, so the applied turn is 8°.
                    targetDeg = Math.Round(targetDeg / snapDeg) * snapDeg;
                }
                else
                {
                    // Free turning still settles onto a right angle within 2°.
                    double rightAngle = Math.Round(targetDeg / 90.0) * 90.0;
                    // For example, 88.5° settles onto 90°, but 87.9° stays as it is.
                    if (Math.Abs(targetDeg - rightAngle) < 2.0) targetDeg = rightAngle;
                }
                _turnAppliedDeg = targetDeg - startDeg;
                _sectionMoved = Math.Abs(_turnAppliedDeg) > 0.0001;
                float rad = (float)(_turnAppliedDeg * Math.PI / 180.0);
                var rotation = new Transform2D(rad, Vector2.Zero);
                // This rotates about the pivot: x' = R·x + (p − R·p), so the pivot itself stays
                // still in the preview.
                _sectionPreviewXf = new Transform2D(rad, _turnPivotPx - rotation * _turnPivotPx);
                break;
            }
            case SectionGesture.Move:
            {
                var delta = position - _sectionPressPos;
                if (!_sectionMoved && delta.Length() < _sectionSlopPx) return;
                double snapMetres = Builder.ExternalWorldView ? Builder.PrecisionStepMetres
                    : SelectionHasGridPart() ? CellMetresD : 0.0;
                double pxPerMetre = PxPerMetre;
                // Written as !(x > 0) so that NaN is rejected as well as zero or negative values.
                // The preview then keeps its last state.
                if (!(pxPerMetre > 0) || !double.IsFinite(pxPerMetre)) return;
                var metres = new Vec2D(BuilderFinePlacement.Snap(delta.X / pxPerMetre, snapMetres),
                    BuilderFinePlacement.Snap(-delta.Y / pxPerMetre, snapMetres));
                // The constraint may adjust `metres`. When it refuses, the previous preview and
                // applied offset stay.
                if (!Builder.ConstrainEmbeddedDrag(ref metres, _moveAppliedMetres, true, snapMetres, default)) return;
                delta = new Vector2((float)(metres.X * pxPerMetre), (float)(-metres.Y * pxPerMetre));
                // If snapping or the constraint brings the offset back to zero, the gesture counts
                // as unmoved again, so a release then taps instead of moving.
                _sectionMoved = metres.X != 0 || metres.Y != 0;
                _moveAppliedMetres = metres;
                _moveAppliedPx = delta;
                _sectionPreviewXf = new Transform2D(0f, _moveAppliedPx);
                break;
            }
            case SectionGesture.Pivot:
            {
                // The pivot gesture has zero slop, so any motion counts as moved and the release
                // won't tap.
                _sectionMoved = true;
                // Near the box centre the pivot snaps back to the default (cleared).
                bool snapToCentre = TryTurnGizmo(out var box, out _, out _) &&
                                    position.DistanceTo(box.GetCenter()) <= AppTheme.S(PivotCenterSnapPx);
                _turnPivotMetres = snapToCentre ? null : ScreenToMetres(position);
                _turnPivotOwner = Builder.SelectedInstanceId;
                _turnPivotCount = Builder.SelectedInstanceIds.Count;
                QueueOverlayRedraw();
                // This returns early, so only the overlay redraws and the full QueueRedraw below
                // is skipped.
                return;
            }
        }
        _host.QueueRedraw();
    }

    /// Commits the gesture as one step; an unmoved move or pivot press taps the part under it instead.
    private void EndSectionGesture()
    {
        // Gesture state is cleared before the commit, so any redraw the Builder call triggers
        // draws without the preview transform.
        var gesture = _sectionGesture;
        bool moved = _sectionMoved;
        _sectionGesture = SectionGesture.None;
        _sectionMoved = false;
        _sectionPreviewXf = Transform2D.Identity;
        if (!moved)
        {
            if (gesture is SectionGesture.Move or SectionGesture.Pivot)
            {
                // The tap uses the press point with touch off and no pick-through.
                var tapped = PickPartAtScreen(_sectionPressPos, false, false, false, false);
                if (tapped != null) TapPart(tapped.InstanceId);
            }
            _host.QueueRedraw();
            return;
        }

        var pose = Builder.Blueprint.PoseOfFrame(ActiveFrame);
        switch (gesture)
        {
            case SectionGesture.Turn:
            {
                var (px, py) = ScreenToMetres(_turnPivotPx);
                Builder.TurnSelection(pose.Apply(new Vec2D(px, py)), _turnAppliedDeg);
                break;
            }
            case SectionGesture.Move:
                if (!(PxPerMetre <= 0))
                {
                    // The applied offset goes through pose.Turn, while the turn pivot, a point,
                    // goes through pose.Apply.
                    Vec2D craftMetres = pose.Turn(_moveAppliedMetres);
                    // A custom pivot rides along with the moved selection.
                    if (_turnPivotMetres is { } pivot)
                        _turnPivotMetres = (pivot.Item1 + _moveAppliedMetres.X, pivot.Item2 + _moveAppliedMetres.Y);
                    Builder.MoveSelectionOnCraft(PartPlacement.Quantize(craftMetres.X), PartPlacement.Quantize(craftMetres.Y));
                }
                break;
        }
        _host.QueueRedraw();
    }

    private bool SelectionHasGridPart()
    {
        foreach (GridPart part in Builder.Blueprint.Parts)
            if (Builder.IsSelectedInstance(part.InstanceId) && !IsOffGrid(part))
                return true;
        return false;
    }

    private void DrawHingeTravel(GridBlueprint bp, GridPart hinge, PartDef def, double gx, double gy)
    {
        // The arc centres on the hinge's footprint centre.
        (long fw, long fh) = VirtualFootprint(hinge, def);
        // For example, gx = 3 with a footprint width of 2 puts the centre at cell 4.
        double sx = gx + fw * 0.5;
        double sy = gy + fh * 0.5;
        var s = Size; float unit = BasePxPerCell * _zoom;
        // Cell Y grows upwards and screen Y downwards. The view centre sits at `_panCells`.
        var hingePos = new Vector2((float)(s.X * 0.5 + (sx - _panCells.X) * unit),
            (float)(s.Y * 0.5 - (sy - _panCells.Y) * unit));
        // Compact while the hinge's settings sheet is closed (or another part is selected); with its sheet open the arc
        // grows to the hinge's rest reach.
        bool compact = !Builder.PartSettingsOpen || Builder.SelectedInstanceId != hinge.InstanceId;
        float radiusPx = compact
            ? AppTheme.S(22f)
            : Mathf.Max(AppTheme.S(36f), (float)(HingeTravel.RestReachMetres(bp, hinge) / CellMetresD) * unit);
        var (lo, hi) = HingeTravel.Range(def, hinge);
        HingeTravelDrawing.Draw(_host, hingePos, HingeSwingDirection(bp, hinge, def), radiusPx, lo, hi,
            hinge.HingeFreeSwing ? double.NaN : HingeTravel.TurnsTo(def, hinge), 1f, compact);
    }

    /// The direction from the hinge's centre towards the summed centres of its child-side parts on the same frame;
    /// the hinge's top direction when there are none.
    private static Vector2 HingeSwingDirection(GridBlueprint bp, GridPart hinge, PartDef def)
    {
        var (anchorX, anchorY) = AnchorOf(hinge, def);
        var (fw, fh) = VirtualFootprint(hinge, def);
        double centreX = anchorX + fw * 0.5;
        double centreY = anchorY + fh * 0.5;
        double sumX = 0;
        double sumY = 0;
        foreach (string childId in JointTopology.ChildSideOf(bp, hinge.InstanceId))
        {
            var child = bp.ByInstanceId(childId);
            if (child == null || child.FrameId != hinge.FrameId) continue;
            var childDef = PartCatalog.Resolve(child);
            if (childDef == null) continue;
            var (childX, childY) = AnchorOf(child, childDef);
            var (childW, childH) = VirtualFootprint(child, childDef);
            // Offsets are summed rather than averaged, because only the direction is used after
            // normalising.
            sumX += childX + childW * 0.5 - centreX;
            sumY += childY + childH * 0.5 - centreY;
        }
        // The Y sign is flipped from cell space to screen space.
        var direction = new Vector2((float)sumX, -(float)sumY);
        // The fallback applies when there are no children or their offsets cancel out.
        if (direction.LengthSquared() > 1e-6f) return direction.Normalized();
        return HingeTravelDrawing.TopDirection(hinge);
    }

    private void RefreshImportOutlines()
    {
        var groups = Builder.LockedImportGroups;
        // A regrid rebuilds the alpha-silhouette art, so the cached outlines are dropped and re-resolved from the new art.
        int alphaGeneration = PartAlphaSilhouettes.Instance.Version;
        var paintTopology = PaintTopology(Builder.Blueprint);
        // The count check catches groups changed in place behind the same reference.
        if (ReferenceEquals(Builder.Blueprint, _importOutlineBlueprint) &&
            ReferenceEquals(groups, _importOutlineGroups) &&
            _importOutlineCount == (groups?.Groups.Count ?? 0) &&
            _importOutlineCatalog == PartCatalog.Generation &&
            _importOutlineAlpha == alphaGeneration)
        {
            // Only the paint changed: re-resolve just the outlines whose part tapers differ, updating
            // `_importOutlineTopology` either way.
            if (!ReferenceEquals(paintTopology, _importOutlineTopology))
            {
                _importOutlineInvalidated.Clear();
                foreach (var (id, outline) in _importOutlines)
                {
                    for (int i = 0; i < outline.Parts.Length; i++)
                    {
                        var part = outline.Parts[i];
                        // Warped parts are skipped in the taper comparison.
                        if (part.Warped) continue;
                        var def = PartCatalog.Resolve(part);
                        if (def is null) continue;
                        var taper = PartVisualHit.TaperFor(paintTopology, part, def);
                        var cached = outline.Tapers[i];
                        // A missing taper compares as all-zero insets, so null and a zero taper
                        // match.
                        if ((taper?.TopLeftInset ?? 0d) == (cached?.TopLeftInset ?? 0d)
                            && (taper?.TopRightInset ?? 0d) == (cached?.TopRightInset ?? 0d)
                            && (taper?.BottomLeftInset ?? 0d) == (cached?.BottomLeftInset ?? 0d)
                            && (taper?.BottomRightInset ?? 0d) == (cached?.BottomRightInset ?? 0d)) continue;
                        _importOutlineInvalidated.Add(id);
                        // One differing part is enough to drop the whole outline.
                        break;
                    }
                }
                // Removal happens after the loop because the dictionary can't change while it is
                // being enumerated.
                foreach (var id in _importOutlineInvalidated) _importOutlines.Remove(id);
                _importOutlineTopology = paintTopology;
            }
            return;
        }
        _importOutlineBlueprint = Builder.Blueprint;
        _importOutlineGroups = groups;
        _importOutlineCount = groups?.Groups.Count ?? 0;
        _importOutlineCatalog = PartCatalog.Generation;
        _importOutlineAlpha = alphaGeneration;
        _importOutlineTopology = paintTopology;
        // A full reset also drops the member lists, since they belong to the previous blueprint or
        // groups.
        _importOutlines.Clear();
        _importOutlineMembers.Clear();
    }

    /// The group's member parts still standing on the blueprint, resolved once per group per cache session.
    private string[] ImportMembers(EvaImportGroups.Group group)
    {
        // Cached member lists are only rebuilt after a full reset, so parts removed later stay
        // listed until then.
        if (_importOutlineMembers.TryGetValue(group.Id, out var ids)) return ids;
        var standing = new List<string>();
        foreach (string member in group.PartIds)
            if (Builder.Blueprint.ByInstanceId(member) != null) standing.Add(member);
        return _importOutlineMembers[group.Id] = standing.ToArray();
    }

    internal bool TryImportedSelectionBounds(string partId, out Rect2 bounds)
    {
        bounds = default;
        if (!TryImportedSelectionBoundsExact(partId, out Vec2D min, out Vec2D max)) return false;
        // Rect2 takes the minimum corner and the size, not the two corners.
        bounds = new Rect2(new Vector2((float)min.X, (float)min.Y),
            new Vector2((float)(max.X - min.X), (float)(max.Y - min.Y)));
        return true;
    }
}
