/*
 * Turns left-button presses and releases, right-button lassos, wheel or pinch zoom and a scripted
 * long press on the builder canvas into builder actions. HandleLeftPress hit-tests targets in a
 * fixed priority order: staging taps, part size gizmo, group scale handles, size arrows, decal
 * gizmos, section gestures, decal painting, then a decal, a part or empty canvas. The first match
 * records its starting state in the class's fields and returns. HandleLeftRelease reads those
 * fields in its own fixed order to finish the gesture that was started. Every gesture start clears
 * _moveUndoPushed, so each gesture pushes its own undo step at most once. _lassoing and
 * _lassoIsRight keep the left and right lassos apart.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;
using Godot;

namespace GarleZa.UI {
internal sealed partial class GridCanvasController {
    // ---- Left-click: select/move swap for grid parts ----
    private void HandleLeftPress(Vector2 screenPos, bool touchFriendlyPartPick = false,
        BuilderLassoMode? shiftLasso = null) {
        // A right-button lasso in progress owns the pointer, so a left press is ignored until that
        // lasso finishes.
        if (_lassoing && _lassoIsRight) {
            return;
        }
        // NaN compares unequal to every value, so no check against this stored position can match
        // the next pointer position.
        _lastHandledPointerPosition = new Vector2(float.NaN, float.NaN);
        Builder.HidePartInfo();
        // With the staging editor open, only staging taps are handled: gizmos, decals and part
        // moves below are skipped. A hit part toggles its stage only while assignment is active;
        // any other press becomes a pending empty press.
        if (Builder.StagingEditorOpen) {
            GridPart hit = PickPartAtScreen(screenPos, touchFriendlyPartPick, staging: true);
            if (hit != null && Builder.StagingAssignActive) {
                Builder.ToggleStagePart(hit.InstanceId);
                _host.QueueRedraw();
                return;
            }
            // The press is deferred by storing its position, tick and lasso mode;
            // HandleLeftRelease clears the flag and drops the selection.
            _pendingEmptyPress = true;
            _pendingEmptyPressPos = screenPos;
            _pendingEmptyPressTickMs = Time.GetTicksMsec();
            _pendingEmptyPressLasso = shiftLasso;
            return;
        }

        // Free edge/corner handles resize compatible tank/command parts using basis x/y.
        RectGizmoHandle partSizeHandle = HitTestPartSizeGizmo(screenPos, touchFriendlyPartPick);
        if (partSizeHandle != RectGizmoHandle.None
            && TryPartSizeGizmo(out Rect2 sizeRect, out Transform2D sizeBasis)) {
            GridPart part = TransformPart();
            PartDef def = part == null ? null : PartCatalog.Resolve(part);
            // A missing transform target or catalog entry swallows the press instead of letting it
            // fall through to the targets below.
            if (part == null || def == null) {
                return;
            }
            if (Builder.PartDistortMode) {
                // Distort mode drags a single corner; CornerIndex returns a negative value for a
                // handle that is not a corner, and such a press is dropped.
                int distortCorner = CornerIndex(partSizeHandle);
                if (distortCorner < 0) {
                    return;
                }
                _distortingPart = true;
                _partDistortCornerIndex = distortCorner;
                _partDistortBasisStart = sizeBasis;
                // The press point goes into the gizmo's own basis through the inverse transform,
                // so later pointer positions can be compared in the same rotated frame.
                _partDistortStartLocal = sizeBasis.AffineInverse() * screenPos;
                // The starting offsets default to zeros and are copied from the part only when it
                // holds exactly eight values; null or any other count keeps the zeros.
                _partDistortStartOffsets = new double[8];
                IReadOnlyList<double> startOffsets = part.CornerOffsetsMetres;
                if (startOffsets != null && startOffsets.Count == 8) {
                    for (int i = 0; i < 8; i++) {
                        _partDistortStartOffsets[i] = startOffsets[i];
                    }
                }
                Vector2[] startCorners = PartWarpedScreenCorners(part, sizeRect, sizeBasis);
                // The grabbed corner's current warped position, mapped into the local basis,
                // records where that corner starts, which may differ from the click point.
                _partDistortStartCornerLocal = sizeBasis.AffineInverse() * startCorners[distortCorner];
                // Cleared at each gesture start; editing code pushes one undo step while this is
                // false and then sets it, as CommitPartDragPreviewCore does.
                _moveUndoPushed = false;
            } else {
                // Free resize records the part's starting size in metres, precise flag, blueprint,
                // grid cell, centre, footprint cells and rotation; the part itself is not changed
                // here.
                _resizingPartFree = true;
                _partFreeResizeHandle = partSizeHandle;
                (double widthM, double heightM) = PartOrientation.EffectiveMetres(def, part);
                _partFreeResizeStartW = widthM;
                _partFreeResizeStartH = heightM;
                _partFreeResizeStartPrecise = part.Precise;
                _partFreeResizeStartBlueprint = Builder.Blueprint;
                _partFreeResizeStartGridX = part.GridX;
                _partFreeResizeStartGridY = part.GridY;
                (double trueX, double trueY, double trueW, double trueH) =
                    BuilderFinePlacement.TrueRect(def, part);
                // The centre is the true rect's midpoint: trueX 2 and trueW 3 give a centre X of 2
                // + 1.5 = 3.5 metres.
                _partFreeResizeStartCentreMetres = (trueX + trueW * 0.5, trueY + trueH * 0.5);
                (long footW, long footH) = PartOrientation.EffectiveCells(def, part);
                _partFreeResizeStartFootW = footW;
                _partFreeResizeStartFootH = footH;
                _partFreeResizeRotation = part.Rotation;
                _partFreeResizeBasisStart = sizeBasis;
                Vector2 startLocal = sizeBasis.AffineInverse() * screenPos;
                // The grab offset is the handle position minus the local press point: a handle at
                // (10, 0) pressed at (9, 1) gives (1, -1). Adding it to a later local pointer
                // position puts the handle where it was rather than under the pointer.
                _partFreeResizeGrabOffset = TransformRectGizmo.HandlePosition(sizeRect, partSizeHandle)
                    - startLocal;
                _moveUndoPushed = false;
            }
            return;
        }

        // Selection-bounds scale handles (edges + corners).
        RectGizmoHandle groupScaleHandle = HitTestGroupScaleGizmo(screenPos, touchFriendlyPartPick);
        // Group scale starts only if BeginGroupScale agrees; when it refuses, the press falls
        // through to the size arrows and later targets.
        if (groupScaleHandle != RectGizmoHandle.None && Builder.BeginGroupScale()) {
            _scalingGroup = true;
            (_groupScaleHx, _groupScaleHy) = GroupHandleSides(groupScaleHandle);
            _groupScalePressMetres = ScreenToMetres(screenPos);
            return;
        }

        // Size arrows.
        int arrowIdx = HitTestSizeArrow(screenPos);
        // HitTestSizeArrow returns 0 when no arrow is hit; any other value is the arrow index
        // acted on at release.
        if (arrowIdx != 0) {
            _sizeArrowPress = arrowIdx;
            // GetGlobalTransformWithCanvas maps the control-local point into viewport coordinates,
            // and the slop threshold grows for touch picks and with UI scale.
            _sizeArrowPressViewportPos = _host.GetGlobalTransformWithCanvas() * screenPos;
            _sizeArrowSlopPx = BuilderPartDragGate.ThresholdPixels(
                touchFriendlyPartPick,
                AppTheme.UiScale);
            // Act on release (like a button) so a press-and-drag doesn't jump to a
            // neighbouring arrow.
            return;
        }

        // Decal group scale and decal gizmo.
        RectGizmoHandle decalGroupHandle =
            HitTestDecalGroupScaleGizmo(screenPos, touchFriendlyPartPick);
        // A decal group scale sets both _resizingDecal and _decalResizeGroup, so the release path
        // ends the group scale before the normal decal resize finish. The press point is kept in
        // fractional cells.
        if (decalGroupHandle != RectGizmoHandle.None && Builder.BeginDecalGroupScale()) {
            _resizingDecal = true;
            _decalResizeGroup = true;
            _decalResizeStartBlueprint = Builder.Blueprint;
            Builder.BeginDecalDrag();
            _decalGestureAutoTargets = Builder.SelectedDecalAutoTargets();
            (_decalGroupHx, _decalGroupHy) = GroupHandleSides(decalGroupHandle);
            Vec2D pressCells = ScreenToCellF(screenPos);
            _decalGroupPressCells = (pressCells.X, pressCells.Y);
            _moveUndoPushed = false;
            return;
        }
        RectGizmoHandle decalHandle = HitTestDecalGizmo(screenPos, touchFriendlyPartPick);
        // A decal handle hit with no selected decal falls through to the section, paint and pick
        // steps below.
        if (decalHandle != RectGizmoHandle.None) {
            Decal selectedDecal = Builder.SelectedDecal();
            if (selectedDecal != null) {
                // Rotation records the decal's free angle, its rect centre and the pointer's angle
                // about that centre. With screen Y pointing down, a pointer 10 px straight below
                // the centre gives Atan2(10, 0) = π/2.
                if (decalHandle == RectGizmoHandle.Rotate) {
                    _rotatingDecal = true;
                    Builder.BeginDecalDrag();
                    _decalGestureAutoTargets = Builder.SelectedDecalAutoTargets();
                    _decalRotateStartAngleDeg = selectedDecal.FreeAngleDeg;
                    Rect2 decalRect = DecalRectFor(selectedDecal);
                    _decalRotateCentre = decalRect.Position + decalRect.Size * 0.5f;
                    _decalRotatePointerStartRad = Math.Atan2(
                        screenPos.Y - _decalRotateCentre.Y,
                        screenPos.X - _decalRotateCentre.X);
                    _moveUndoPushed = false;
                    return;
                }
                // In distort mode only a corner under the pointer starts the gesture; a press
                // elsewhere on the gizmo is swallowed.
                if (Builder.DecalDistortMode) {
                    TryDecalTransformGizmo(selectedDecal, out Rect2 _, out Transform2D rectBasis);
                    int distortCorner = HitTestDecalDistortCorner(
                        selectedDecal,
                        rectBasis,
                        screenPos,
                        touchFriendlyPartPick);
                    if (distortCorner < 0) {
                        return;
                    }
                    _distortingDecal = true;
                    Builder.BeginDecalDrag();
                    _decalGestureAutoTargets = Builder.SelectedDecalAutoTargets();
                    _distortCornerIndex = distortCorner;
                    _distortBasisStart = rectBasis;
                    _distortStartLocal = rectBasis.AffineInverse() * screenPos;
                    // As with parts, the offsets stay zero unless the decal holds exactly eight
                    // values.
                    _distortStartOffsets = new double[8];
                    IReadOnlyList<double> startOffsets = selectedDecal.CornerOffsets;
                    if (startOffsets != null && startOffsets.Count == 8) {
                        for (int i = 0; i < 8; i++) {
                            _distortStartOffsets[i] = startOffsets[i];
                        }
                    }
                    // The decal's quarter-turn rotation, mirror flag and the decal object itself
                    // are kept with the offsets as the gesture's starting state.
                    _distortRotationQuarter = selectedDecal.Rotation;
                    _distortMirrored = selectedDecal.MirrorX;
                    _distortStartDecal = selectedDecal;
                    Vector2[] startCorners = DecalWarpedScreenCorners(selectedDecal, rectBasis);
                    _distortStartCornerLocal = rectBasis.AffineInverse() * startCorners[distortCorner];
                    _moveUndoPushed = false;
                    return;
                }
                // Any other decal handle is a resize. It records both the whole-cell rect and the
                // fractional rect, which adds the sub-cell offset and uses the effective size.
                _resizingDecal = true;
                _decalResizeStartBlueprint = Builder.Blueprint;
                Builder.BeginDecalDrag();
                _decalGestureAutoTargets = Builder.SelectedDecalAutoTargets();
                _decalResizeHandle = decalHandle;
                _decalResizeStart = (
                    selectedDecal.GridX,
                    selectedDecal.GridY,
                    selectedDecal.GridWidthCells,
                    selectedDecal.GridHeightCells);
                _decalResizeStartF = (
                    selectedDecal.GridX + selectedDecal.SubX,
                    selectedDecal.GridY + selectedDecal.SubY,
                    selectedDecal.GridEffW,
                    selectedDecal.GridEffH);
                // The 1e-9 tolerance treats both 0.0 and -0.0 as unrotated; any other free angle
                // marks the resize as oriented.
                _decalResizeOriented = Math.Abs(selectedDecal.FreeAngleDeg) > 1e-9;
                TryDecalTransformGizmo(
                    selectedDecal,
                    out _decalResizeLocalRectStart,
                    out _decalResizeBasisStart);
                // This is the same grab offset as the part resize, taken in the decal gizmo's
                // basis at press time.
                _decalResizeGrabOffset = TransformRectGizmo.HandlePosition(
                        _decalResizeLocalRectStart, decalHandle)
                    - _decalResizeBasisStart.AffineInverse() * screenPos;
                // The centre in cells is the position plus the sub-cell offset plus half the
                // effective size: GridX 4, SubX 0.25 and GridEffW 2 give X 5.25.
                _decalResizeGridCentreStart = new Vector2(
                    (float)(selectedDecal.GridX + selectedDecal.SubX
                        + selectedDecal.GridEffW * 0.5),
                    (float)(selectedDecal.GridY + selectedDecal.SubY
                        + selectedDecal.GridEffH * 0.5));
                _moveUndoPushed = false;
                return;
            }
        }

        // Section gestures run only outside decal draw mode. screenPos is passed by ref, so if the
        // call changes it and returns false, the changed value is used by the pick steps below.
        if (!Builder.IsDecalDrawModeActive
            && TryBeginSectionGesture(ref screenPos, touchFriendlyPartPick)) {
            _host.QueueRedraw();
            return;
        }

        // Decals are independent of grid parts; catch them before the grid picker.
        if (Builder.IsDecalDrawModeActive && TryBeginPaintGesture(screenPos)) {
            return;
        }

        (long gridX, long gridY) = ScreenToCell(screenPos);
        // Alt = grab the underlying feature, ignoring any decal over it.
        bool altPressed = Input.IsKeyPressed(Key.Alt);
        Decal pickedDecal = HitTestDecalAtScreen(screenPos, touchFriendlyPartPick);
        // A decal-only selection skips part picking, so only a decal or empty canvas can take the
        // press.
        GridPart overPart = Builder.DecalOnlySelection
            ? null
            : PickPartAtScreen(screenPos, touchFriendlyPartPick, altPressed, false, false);
        // Alt clicked a feature: that feature wins, the decal is not clicked through.
        if (altPressed && overPart != null) {
            pickedDecal = null;
        }
        // A decal under the cursor takes the press.
        if (pickedDecal != null) {
            // The decal press is deferred: its id, position and drag threshold are stored, and
            // _pendingDecalMoved starts false, so the release treats it as a tap unless that flag
            // has been set.
            _pendingDecalPressId = pickedDecal.InstanceId;
            _pendingDecalPressPos = screenPos;
            _pendingDecalMoved = false;
            _pendingPartDragThresholdPx = BuilderPartDragGate.ThresholdPixels(
                touchFriendlyPartPick,
                AppTheme.UiScale);
            // Remember any multi-selection so a grab can drag the whole lot; US-336.
            _preTouchSelection = Builder.CaptureSelection();
            // An already selected decal becomes primary without dropping the rest of the
            // multi-selection.
            if (Builder.IsSelectedDecal(pickedDecal.InstanceId)) {
                Builder.PromoteDecalSelectionPrimary(pickedDecal.InstanceId);
            }
            _movingDecal = false;
            _moveUndoPushed = false;
            _movePrevCell = (gridX, gridY);
            // The integer offset is the decal cell minus the press cell: a decal at X 5 pressed at
            // X 7 gives -2. The fractional offset below also includes the sub-cell offset.
            _moveGrabOffset = (pickedDecal.GridX - gridX, pickedDecal.GridY - gridY);
            // Sub-cell grab offset.
            Vec2D grabF = ScreenToCellF(screenPos);
            _moveGrabOffsetF = new Vector2(
                (float)(pickedDecal.GridX + pickedDecal.SubX - grabF.X),
                (float)(pickedDecal.GridY + pickedDecal.SubY - grabF.Y));
        }
        else if (overPart != null) {
            // A part that CanSelectEmbeddedPart rejects consumes the press without selecting it or
            // starting anything.
            if (!Builder.CanSelectEmbeddedPart(overPart.InstanceId, true)) {
                return;
            }
            _pendingPartPressId = overPart.InstanceId;
            _pendingPartPressPos = screenPos;
            _pendingPartDragThresholdPx = BuilderPartDragGate.ThresholdPixels(
                touchFriendlyPartPick,
                AppTheme.UiScale);
            // DevLongPressAtCell backdates this tick to simulate a long press having already
            // elapsed.
            _pendingPartPressTickMs = Time.GetTicksMsec();
            _pendingPartMoved = false;
            _pendingPartInfoShown = false;
            // Remember any selection to restore if this press turns out to be
            // a camera pan rather than a part grab; US-238.
            _preTouchSelection = Builder.CaptureSelection();
            // An already selected part becomes primary without dropping the
            // rest of the selection.
            if (Builder.IsSelectedInstance(overPart.InstanceId)) {
                Builder.PromoteSelectionPrimary(overPart.InstanceId);
            }
            _movingPart = false;
            _moveUndoPushed = false;
            // Any leftover drag preview is cleared before the new grab is anchored to the picked
            // part.
            ClearPartDragPreview();
            AnchorPartGrab(overPart, screenPos);
        } else {
            // Empty canvas gives the same deferred empty press as the staging branch, with the
            // shift lasso mode kept.
            _pendingEmptyPress = true;
            _pendingEmptyPressPos = screenPos;
            _pendingEmptyPressTickMs = Time.GetTicksMsec();
            _pendingEmptyPressLasso = shiftLasso;
        }
    }

    // ---- Left release: deferred single-click selection, or clear the gesture ----
    private void HandleLeftRelease(Vector2 screenPos) {
        // Release checks gesture state in a fixed priority order; the first active gesture is
        // finished and the method returns. Only states not caught here reach the general reset at
        // the end.
        if (_sectionGesture != SectionGesture.None) {
            EndSectionGesture();
            return;
        }
        if (_sizeArrowPress != 0) {
            int arrow = _sizeArrowPress;
            _sizeArrowPress = 0;
            // The arrow acts only if the release is still over the arrow that was pressed, so
            // dragging off cancels it. The click sound plays only when TryResizeSelected succeeds.
            if (HitTestSizeArrow(screenPos) == arrow
                && Builder.TryResizeSelected(arrow)) {
                UiAudio.Instance?.PlayClick();
            }
            _host.QueueRedraw();
            return;
        }
        if (_paintPointerDown) {
            HandlePaintRelease(screenPos);
            return;
        }
        // Free part resize, part distort and group scale all end through EndPartSizeGesture.
        if (_resizingPartFree || _distortingPart || _scalingGroup) {
            EndPartSizeGesture();
            return;
        }
        if (_resizingDecal) {
            _resizingDecal = false;
            // The group scale is ended before the geometry finish and EndDecalDrag, and the grab
            // offset is zeroed so the next resize starts clean.
            if (_decalResizeGroup) {
                _decalResizeGroup = false;
                Builder.EndDecalGroupScale();
            }
            _decalResizeGrabOffset = Vector2.Zero;
            FinishDecalGeometryGesture();
            EndDecalDrag();
            _host.QueueRedraw();
            return;
        }
        if (_distortingDecal) {
            _distortingDecal = false;
            FinishDecalGeometryGesture();
            EndDecalDrag();
            _host.QueueRedraw();
            return;
        }
        if (_rotatingDecal) {
            _rotatingDecal = false;
            FinishDecalGeometryGesture();
            EndDecalDrag();
            _host.QueueRedraw();
            return;
        }
        // A background tap also clears the active frame. The clack plays only when a part or decal
        // selection was actually dropped.
        if (_pendingEmptyPress) {
            _pendingEmptyPress = false;
            // Background touches clear the issue focus and the active frame.
            Builder.ClearIssueHighlight();
            Builder.ActivateFrame(null);
            if (Builder.SelectedInstanceId != null
                || Builder.SelectedDecalInstanceId != null) {
                Builder.Select(null);
                UiAudio.Instance?.PlayClack();
            }
            _host.QueueRedraw();
            return;
        }
        if (_lassoing && !_lassoIsRight) {
            _lassoCurrent = screenPos;
            // A left lasso that never set _lassoMoved counts as a click: it clears the issue
            // highlight and selection but, unlike the empty press, leaves the active frame alone.
            if (_lassoMoved) {
                CommitLasso(_lassoMode);
            } else {
                Builder.ClearIssueHighlight();
                if (Builder.SelectedInstanceId != null
                    || Builder.SelectedDecalInstanceId != null) {
                    Builder.Select(null);
                    UiAudio.Instance?.PlayClack();
                }
            }
            _lassoing = false;
            _lassoMode = BuilderLassoMode.Replace;
            _lassoMoved = false;
            QueueLassoEndRedraw();
            return;
        }
        if (_pendingPartPressId != null) {
            // The press flags are copied and every drag flag is cleared first, so each early
            // return below leaves no gesture state set.
            string instanceId = _pendingPartPressId;
            bool moved = _pendingPartMoved;
            bool infoShown = _pendingPartInfoShown;
            _pendingPartPressId = null;
            _pendingPartMoved = false;
            _movingPart = false;
            _resizingTank = false;
            _resizingPartFree = false;
            _movingDecal = false;
            _moveUndoPushed = false;
            _panning = false;

            // Dropping a dragged part on the palette deletes it: every id in the drag preview, or
            // just the pressed part when the preview holds none.
            if (moved && instanceId != null) {
                Vector2 palettePos = _host.GetGlobalTransformWithCanvas() * screenPos;
                if (Builder.PaletteDropAt(palettePos)) {
                    var deleteIds = new List<string>(_partDragPreview.InstanceIds);
                    if (deleteIds.Count == 0) {
                        deleteIds.Add(instanceId);
                    }
                    ClearPartDragPreview();
                    Builder.DeletePartsById(deleteIds);
                    Builder.Select(null);
                    return;
                }
            }

            // A press that moved or opened the info card is not a tap. A move commits the preview
            // when it has a delta, otherwise adds missing mirror twins in place. Either way the
            // selection from before the press is restored.
            if (moved || infoShown) {
                if (moved) {
                    if (_partDragPreview.HasDelta) {
                        CommitPartDragPreview();
                    } else {
                        Builder.GainMissingMirrorTwinsInPlace();
                    }
                    ClearPartDragPreview();
                    UiAudio.Instance?.PlayClack();
                    Builder.FlushDeferredRefresh();
                }
                Builder.RestoreSelection(_preTouchSelection);
            } else {
                ClearPartDragPreview();
                // A press with no movement and no info card is a plain tap, handled by TapPart.
                TapPart(instanceId);
            }
            return;
        }
        if (_pendingDecalPressId != null) {
            string instanceId = _pendingDecalPressId;
            bool moved = _pendingDecalMoved;
            _pendingDecalPressId = null;
            _pendingDecalMoved = false;
            if (!moved) {
                _movingDecal = false;
                _moveUndoPushed = false;
                Builder.RestoreSelection(_preTouchSelection);

                // A quick second click on the same decal opens its transform
                // dialog; a single click still just toggles the selection.
                ulong nowMs = Time.GetTicksMsec();
                bool doubleClick = instanceId == _lastDecalTapId
                    && nowMs - _lastDecalTapMs <= 400UL;
                _lastDecalTapId = doubleClick ? null : instanceId;
                _lastDecalTapMs = nowMs;
                if (doubleClick && Builder.TryEditDecalOnDoubleTap(instanceId)) {
                    _host.QueueRedraw();
                    return;
                }

                // Click plays when the toggle selects the decal; clack plays only when it
                // deselects a decal that was selected.
                bool wasSelected = Builder.IsSelectedDecal(instanceId);
                Builder.ToggleSelectDecal(instanceId);
                if (Builder.IsSelectedDecal(instanceId)) {
                    UiAudio.Instance?.PlayClick();
                } else if (wasSelected) {
                    UiAudio.Instance?.PlayClack();
                }
                _host.QueueRedraw();
                return;
            } else if (_movingDecal) {
                _movingDecal = false;
                GridBlueprint decalDragStart = _decalDragStartBlueprint;
                _decalDragStartBlueprint = null;
                Vector2 decalSlot = _host.GetGlobalTransformWithCanvas() * screenPos;
                // Dropping moved decals on the palette deletes them (S-3071).
                if (decalDragStart != null && Builder.PaletteDropAt(decalSlot)) {
                    Builder.DeleteDraggedDecals(decalDragStart, _moveUndoPushed);
                    _decalGestureAutoTargets = null;
                    _moveUndoPushed = false;
                    _host.QueueRedraw();
                    return;
                }
                // The normal finish adds missing mirror twins, finishes the geometry, ends the
                // drag and restores the selection from before the press.
                Builder.GainMissingDecalMirrorTwins(_moveUndoPushed);
                FinishDecalGeometryGesture();
                EndDecalDrag();
                UiAudio.Instance?.PlayClack();
                Builder.RestoreSelection(_preTouchSelection);
                _host.QueueRedraw();
                return;
            }
        }
        // The general reset covers pans and a moved decal press that never became a moving decal.
        // It clears every gesture flag; only a decal still moving gets its geometry finished.
        bool wasPanning = _panning;
        _panning = false;
        _movingPart = false;
        ClearPartDragPreview();
        _resizingTank = false;
        _resizingPartFree = false;
        _distortingPart = false;
        if (_movingDecal) {
            _movingDecal = false;
            FinishDecalGeometryGesture();
            EndDecalDrag();
        }
        _resizingDecal = false;
        _decalResizeGroup = false;
        _decalResizeGrabOffset = Vector2.Zero;
        _rotatingDecal = false;
        _distortingDecal = false;
        _decalGestureAutoTargets = null;
        _moveUndoPushed = false;
        // A pan that never moved is a tap on empty canvas: clear the issue
        // focus, the active frame and the selection (US-238).
        if (wasPanning && !_panMoved) {
            Builder.ClearIssueHighlight();
            Builder.ActivateFrame(null);
            if (Builder.SelectedInstanceId != null || Builder.SelectedDecalInstanceId != null) {
                Builder.Select(null);
                UiAudio.Instance?.PlayClack();
            }
        }
    }

    private bool CommitPartDragPreview() {
        bool moved = CommitPartDragPreviewCore();
        // The neighbour grid is adopted in the external world view only when the commit actually
        // moved parts.
        if (moved && Builder.ExternalWorldView) {
            Builder.AdoptNeighbourGridAfterMove();
        }
        return moved;
    }

    private bool CommitPartDragPreviewCore() {
        // False is returned when the preview has no delta or no selected part is found, with no
        // undo pushed in either case.
        if (!_partDragPreview.HasDelta) {
            return false;
        }
        GridPart resolved = SelectedPart();
        if (resolved == null) {
            return false;
        }
        // A fine drag moves by metres. Either path pushes the undo step before attempting the
        // move, once per gesture, even if the move then fails.
        if (_partDragPreview.FineActive) {
            if (!_moveUndoPushed) {
                Builder.PushUndoForMove();
                _moveUndoPushed = true;
            }
            return Builder.TryMoveSelectedByMetres(
                _partDragPreview.FineDeltaXMetres,
                _partDragPreview.FineDeltaYMetres,
                true);
        }
        if (!_moveUndoPushed) {
            Builder.PushUndoForMove();
            _moveUndoPushed = true;
        }
        // A coarse drag moves to the selected part's cell plus the whole-cell delta: a part at (3,
        // 4) with delta (2, -1) goes to (5, 3).
        return Builder.TryMoveSelected(
            resolved.GridX + _partDragPreview.DeltaX,
            resolved.GridY + _partDragPreview.DeltaY);
    }

    private void ClearPartDragPreview() {
        _partDragPreview.Clear();
        ClearFineDragCache();
        _partDragOverlapIds.Clear();
        _partDragTopologyPreview = null;
        // The shared topology preview is kept while a palette part topology preview still needs
        // it.
        if (!_palettePartTopologyPreview.HasValue) {
            _previewTopology.Clear();
        }
    }

    private void RefreshPartDragOverlaps(GridBlueprint candidate = null) {
        // The paint stamp is bumped on every refresh. The topology preview is built from the given
        // candidate, or from the blueprint moved by the current preview, and then requested.
        ++_dragPaintStamp;
        _partDragTopologyPreview = candidate
            ?? BuilderPartTopologyPreview.Move(Builder.Blueprint, _partDragPreview);
        _previewTopology.Request(_partDragTopologyPreview, Builder.Blueprint, ActiveFrame);
        // No overlaps are reported when nothing is being dragged or when clipping is enabled.
        if (_partDragPreview.Count == 0 || Builder.ClippingEnabled) {
            _partDragOverlapIds.Clear();
            return;
        }
        if (_partDragPreview.FineActive) {
            GridBlueprintOverlaps.ComputeMovedPreview(
                Builder.Blueprint,
                _partDragPreview.InstanceIds,
                _partDragPreview.MirrorInstanceIds,
                _partDragPreview.FineDeltaXMetres,
                _partDragPreview.FineDeltaYMetres,
                _partDragOverlapIds);
        } else {
            // Coarse deltas are turned into metres for the overlap check: a delta of 3 cells
            // becomes 3 × CellMetresD.
            GridBlueprintOverlaps.ComputeMovedPreview(
                Builder.Blueprint,
                _partDragPreview.InstanceIds,
                _partDragPreview.MirrorInstanceIds,
                _partDragPreview.DeltaX * CellMetresD,
                _partDragPreview.DeltaY * CellMetresD,
                _partDragOverlapIds);
        }
    }

    private (long dx, long dy) PartDragOffset(string instanceId) {
        return _partDragPreview.OffsetFor(instanceId);
    }

    private static BuilderLassoMode LassoModeFor(InputEventWithModifiers inputEvent) {
        // Ctrl or Meta both count as the second modifier, so the command key works the same as
        // Ctrl.
        return BuilderLassoSelection.ModeFor(
            inputEvent.ShiftPressed,
            inputEvent.CtrlPressed || inputEvent.MetaPressed);
    }

    private void StartRightLasso(Vector2 position, BuilderLassoMode mode) {
        // && binds tighter than ||, so the first test is an open staging editor without
        // assignment. A right lasso also never starts while any other press, pan, touch or gesture
        // is active.
        if (Builder.StagingEditorOpen && !Builder.StagingAssignActive
            || _lassoing || _panning || _movingPart || _pendingEmptyPress
            || _pendingPartPressId != null || _pendingDecalPressId != null || _touchActive
            || _resizingTank || _resizingPartFree || _scalingGroup
            || _resizingDecal
            || _distortingDecal || _rotatingDecal || _movingDecal || _paintPointerDown) {
            return;
        }
        _lassoing = true;
        _lassoIsRight = true;
        _lassoMode = mode;
        _lassoMoved = false;
        // The blueprint reference at lasso start decides later whether a selection-only redraw is
        // enough.
        _lassoBlueprint = Builder.Blueprint;
        _lassoStart = position;
        _lassoCurrent = position;
        QueueOverlayRedraw();
    }

    private void FinishRightLasso(Vector2 position, BuilderLassoMode mode) {
        if (!_lassoing || !_lassoIsRight) {
            return;
        }
        _lassoCurrent = position;
        // The 36 is a squared distance, so the lasso counts as moved once the pointer ends 6 px or
        // more from its start: an offset of (4, 5) gives 16 + 25 = 41. A move flagged earlier
        // stays set.
        _lassoMoved |= position.DistanceSquaredTo(_lassoStart) >= 36f;
        if (_lassoMoved) {
            // The mode from the press is combined with the mode from the release's modifiers.
            CommitLasso(BuilderLassoSelection.Combine(_lassoMode, mode));
        } else {
            // Right-click: part reference card, without clicking through to
            // the decal beneath (US-415).
            ShowPartInfoAt(position);
        }
        _lassoing = false;
        _lassoIsRight = false;
        _lassoMode = BuilderLassoMode.Replace;
        _lassoMoved = false;
        QueueLassoEndRedraw();
    }

    private void QueueLassoEndRedraw() {
        // If the blueprint object was replaced during the lasso, the whole canvas is redrawn;
        // otherwise only the selection is redrawn. The stored reference is then dropped.
        if (ReferenceEquals(Builder.Blueprint, _lassoBlueprint)) {
            QueueSelectionRedraw();
        } else {
            QueueRedrawAll();
        }
        _lassoBlueprint = null;
    }

    private void ShowPartInfoAt(Vector2 screenPos) {
        // A decal-only selection shows no part card. Picking uses touch tolerance, and a card
        // appears only when FindPartForInfo and the catalog both resolve the part.
        if (Builder.DecalOnlySelection) {
            return;
        }

        GridPart part = PickPartAtScreen(
            screenPos,
            touch: true);
        GridPart infoPart = part == null ? null : Builder.FindPartForInfo(part.InstanceId);
        PartDef def = infoPart == null ? null : PartCatalog.Resolve(infoPart);
        if (def == null) {
            return;
        }
        Builder.ShowPartInfo(
            def,
            _host.GetGlobalTransformWithCanvas() * screenPos,
            infoPart,
            null);
    }

    /// <summary>
    /// A long press opens the info card during touch input or on any non-desktop platform.
    /// </summary>
    private bool LongPressOpensPartInfo => _touchActive || !AppTheme.IsDesktop;

    private void CommitLasso(BuilderLassoMode mode = BuilderLassoMode.Replace) {
        // Both corners are converted to fractional cells and ordered with Min and Max, so a lasso
        // dragged in any direction gives the same rect: start (5, 2) and end (1, 6) give (1, 2) to
        // (5, 6).
        Vec2D start = ScreenToCellF(_lassoStart);
        Vec2D end = ScreenToCellF(_lassoCurrent);
        // A decal-only selection scopes the lasso to decals: it never reaches the
        // parts beneath (S-3071 Gap 1).
        if (Builder.DecalOnlySelection) {
            // LassoTouchSelectEnabled picks touching selection over fully-within selection, in
            // both the decal and part branches.
            if (BuilderController.LassoTouchSelectEnabled) {
                Builder.SelectDecalsTouchingCells(
                    Math.Min(start.X, end.X),
                    Math.Min(start.Y, end.Y),
                    Math.Max(start.X, end.X),
                    Math.Max(start.Y, end.Y),
                    mode);
            } else {
                Builder.SelectDecalsWithinCells(
                    Math.Min(start.X, end.X),
                    Math.Min(start.Y, end.Y),
                    Math.Max(start.X, end.X),
                    Math.Max(start.Y, end.Y),
                    mode);
            }
            return;
        }

        // S-3153: a staging assignment lasso never selects decals.
        bool lassoDecals = !Builder.StagingAssignActive;

        if (BuilderController.LassoTouchSelectEnabled) {
            Builder.LassoPartsTouchingCells(
                Math.Min(start.X, end.X),
                Math.Min(start.Y, end.Y),
                Math.Max(start.X, end.X),
                Math.Max(start.Y, end.Y),
                mode);
            // Decals are lassoed only when the lasso found no parts.
            if (lassoDecals && Builder.SelectedInstanceId == null) {
                Builder.SelectDecalsTouchingCells(
                    Math.Min(start.X, end.X),
                    Math.Min(start.Y, end.Y),
                    Math.Max(start.X, end.X),
                    Math.Max(start.Y, end.Y),
                    mode);
            }
        } else {
            Builder.LassoPartsWithinCells(
                Math.Min(start.X, end.X),
                Math.Min(start.Y, end.Y),
                Math.Max(start.X, end.X),
                Math.Max(start.Y, end.Y),
                mode);
            // As in the touching branch, decals are only lassoed when no part ended up selected.
            if (lassoDecals && Builder.SelectedInstanceId == null) {
                Builder.SelectDecalsWithinCells(
                    Math.Min(start.X, end.X),
                    Math.Min(start.Y, end.Y),
                    Math.Max(start.X, end.X),
                    Math.Max(start.Y, end.Y),
                    mode);
            }
        }
    }

    // ---- Manual part geometry gizmos ----

    private GridPart TransformPart() {
        // With no transform target, null is returned without touching the blueprint.
        string targetId = Builder.TransformTargetId;
        return targetId == null ? null : Builder.Blueprint.ByInstanceId(targetId);
    }

    private GridPart SelectedPart() {
        if (Builder.SelectedInstanceId == null) {
            return null;
        }
        // Parts are scanned in order and the first one with the selected id is returned; null when
        // none matches.
        foreach (GridPart part in Builder.Blueprint.Parts) {
            if (part.InstanceId == Builder.SelectedInstanceId) {
                return part;
            }
        }
        return null;
    }

    // ---- Zoom (keeps the point under the cursor/pinch centroid anchored) ----
    private void ZoomAround(Vector2 screenPos, float factor) {
        // Zoom is ignored during a lasso. It ends any part size gesture and section gesture first,
        // because both store positions in the old camera frame.
        if (_lassoing) {
            return;
        }
        EndPartSizeGesture();
        FinishSectionGestureForCamera();
        // The cell under the pointer is taken before and after the clamped zoom, and the pan moves
        // by the difference, so that same cell stays under the pointer.
        Vec2D anchor = ScreenToCellD(screenPos);
        _zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
        Vec2D now = ScreenToCellD(screenPos);
        _panCells += anchor - now;
        QueuePanRedraw();
    }

    public void EndPartSizeGesture() {
        // Does nothing unless a free resize, distort or group scale is active; the undo flag is
        // cleared so the next gesture pushes its own step.
        if (!_resizingPartFree && !_distortingPart && !_scalingGroup) {
            return;
        }
        _resizingPartFree = false;
        _distortingPart = false;
        _moveUndoPushed = false;
        if (_scalingGroup) {
            _scalingGroup = false;
            Builder.EndGroupScale();
        }
        // Resolve the final placement once the gesture releases.
        Builder.FlushDeferredRefresh();
        _host.QueueRedraw();
    }

    private Vector2 GesturePosition(InputEventGesture gesture) {
        // A gesture position outside the canvas falls back to the canvas centre (US-334).
        Vector2 position = gesture.Position;
        // A position inside the canvas is used as is; only an outside position falls back to the
        // centre.
        if (!IsInside(position)) {
            return Size * 0.5f;
        }
        return position;
    }

    /// <summary>Deterministic touch long-press for debug automation.</summary>
    public void DevLongPressAtCell(float cellX, float cellY, Vector2 dragDelta) {
        // Sets a fixed zoom, clamped to the allowed range, pans to the given cell and presses the
        // canvas centre. It then marks touch as active and backdates the press tick by 500 ms, 100
        // ms past the 400 ms hold.
        _zoom = Mathf.Clamp(0.6f, MinZoom, MaxZoom);
        _panCells = new Vec2D(cellX, cellY);
        Vector2 screen = new(Size.X * 0.5f, Size.Y * 0.5f);
        HandleLeftPress(screen);
        _touchActive = true;
        // Do not wait the real 400 ms in an automation frame.
        _pendingPartPressTickMs = Time.GetTicksMsec() - 400UL - 100UL;
        // A zero drag delta ends the scripted press here. Otherwise a 0.25 s timer that keeps
        // running while paused pushes a left-button mouse motion at centre plus delta, in viewport
        // coordinates.
        if (dragDelta == Vector2.Zero) {
            return;
        }
        _host.GetTree().CreateTimer(0.25, true, false, false).Timeout += () => {
            Vector2 p = _host.GetGlobalTransformWithCanvas() * (screen + dragDelta);
            Viewport vp = _host.GetViewport();
            var motion = new InputEventMouseMotion {
                Position = p,
                GlobalPosition = p,
                Relative = dragDelta,
                ButtonMask = MouseButtonMask.Left,
            };
            vp.PushInput(motion);
        };
    }

    /// <summary>Square aspect lock for decal width/height and part basis arrows.</summary>
    private static bool AspectLockHeld()
        => Input.IsKeyPressed(Key.Ctrl)
            || Input.IsKeyPressed(Key.Meta)
            || Input.IsKeyPressed(Key.Shift);
}
}
