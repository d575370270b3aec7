/*
 * Turns each pointer-motion event on the build grid canvas into progress on whatever gesture is
 * active: a section gesture, a size-arrow press, a pending part or decal press, an empty-canvas
 * press, panning, lasso, a free part resize, group scaling, corner distortion, decal move, rotate
 * or resize, and painting. Press handlers elsewhere in the class set the gesture fields; this code
 * reads them and turns a pending press into a drag, pan or lasso once the pointer moves far
 * enough. Most edits push one undo entry, on the first change that actually differs from the start
 * state. Part drags go through `_partDragPreview`, and a candidate move the builder rejects is
 * rolled back. Last, each event sets the hover state and cursor and picks the cheapest redraw that
 * covers what changed.
 */
using System;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

internal sealed partial class GridCanvasController
{
    /// <summary>
    /// The blocks run in a fixed order within one event. Promoting a press to a pan happens before
    /// the pan block, so that pan applies on the same event. Example: a press at (100,100) turns
    /// into a pan at (110,100) with `_panLast` set to the press point, so the first pan step
    /// already covers the whole 10 px move.
    /// </summary>
    void HandlePointerMotion(Vector2 position)
    {
        // Drop duplicate coords (some platforms deliver the same position twice).
        if (position == _lastHandledPointerPosition)
        {
            return;
        }

        // The position is recorded before any early return, so a repeat of this event is dropped
        // even when a section gesture consumed it.
        _lastHandledPointerPosition = position;
        _hoverPos = position;

        // An active section gesture takes over the event completely. Hover, cursor and redraw
        // handling below are skipped for it.
        if (_sectionGesture != SectionGesture.None)
        {
            UpdateSectionGesture(position);
            return;
        }

        if (_sizeArrowPress != 0)
        {
            // The pointer is mapped to viewport pixels and compared with the press point stored in
            // viewport space. That makes the slop test independent of canvas zoom.
            var movedPx = (_host.GetGlobalTransformWithCanvas() * position)
                .DistanceTo(_sizeArrowPressViewportPos);
            if (movedPx > _sizeArrowSlopPx)
            {
                // The arrow press is abandoned and becomes a pan from the current position. The
                // first pan delta is therefore zero and the view does not jump.
                _sizeArrowPress = 0;
                _panning = true; _panMoved = true; _panLast = position;
            }
        }

        // Moving past the slop dismisses the part info popup.
        if (_pendingPartPressId != null && _pendingPartInfoShown
            && position.DistanceSquaredTo(_pendingPartPressPos)
                >= InfoDismissSlopPx * InfoDismissSlopPx)
        {
            Builder.HidePartInfo();
            _pendingPartInfoShown = false;
            // When the pressed part is already in the selection, it becomes the primary selected
            // part once the info popup is dismissed.
            if (Builder.IsSelectedInstance(_pendingPartPressId))
            {
                Builder.PromoteSelectionPrimary(_pendingPartPressId);
            }
        }

        // In transform mode, dragging a part that was not selected before the touch pans the
        // canvas instead of moving the part. Clearing `_pendingPartPressId` keeps the next block
        // from starting a part drag. The pan starts from the press point, so no movement is lost.
        if (_pendingPartPressId != null && !_pendingPartInfoShown
            && !_pendingPartMoved
            && Builder.TransformMode
            && !_preTouchSelection.Contains(_pendingPartPressId)
            && BuilderPartDragGate.CrossedThreshold(
                position.X - _pendingPartPressPos.X,
                position.Y - _pendingPartPressPos.Y,
                _pendingPartDragThresholdPx))
        {
            _pendingPartPressId = null;
            _panning = true;
            _panMoved = true;
            _panLast = _pendingPartPressPos;
        }

        // This block is where a part drag starts, on the first event past the threshold. Later
        // events only keep `_pendingPartMoved` and `_movingPart` set, and the actual movement goes
        // through `UpdatePartDragPreview`.
        if (_pendingPartPressId != null && !_pendingPartInfoShown
            && BuilderPartDragGate.CrossedThreshold(
                position.X - _pendingPartPressPos.X,
                position.Y - _pendingPartPressPos.Y,
                _pendingPartDragThresholdPx))
        {
            if (!_pendingPartMoved)
            {
                if (!Builder.CanSelectEmbeddedPart(_pendingPartPressId))
                {
                    // A part that cannot be selected cancels the press outright, and the return
                    // skips all remaining gesture, hover and redraw handling for this event.
                    _pendingPartPressId = null;
                    ClearPartDragPreview();
                    return;
                }
                // A press on a part of another grid begins the drag on that grid.
                if (!_preTouchSelection.Contains(_pendingPartPressId))
                {
                    var pressedPart = Builder.Blueprint.ByInstanceId(_pendingPartPressId);
                    if (pressedPart is not null && IsOffGrid(pressedPart))
                    {
                        // `BeginDragOnOtherGrid` may return a different position, and the rest of
                        // this event uses that one.
                        position = BeginDragOnOtherGrid(pressedPart, position);
                    }
                    else
                    {
                        Builder.Select(_pendingPartPressId);
                    }
                }

                // A selection holding a section drags the whole section.
                if (Builder.SelectionHasSection)
                {
                    // The press point is copied before the part-press state is reset, because the
                    // section move starts from where the press began. The following
                    // `UpdateSectionGesture` then applies the motion made so far.
                    var pressPos = _pendingPartPressPos;
                    _pendingPartPressId = null;
                    _pendingPartMoved = false;
                    _pendingPartInfoShown = false;
                    _movingPart = false;
                    _moveUndoPushed = false;
                    ClearPartDragPreview();
                    UiAudio.Instance?.PlayClick();
                    BeginSectionGesture(SectionGesture.Move, pressPos, 0f);
                    UpdateSectionGesture(position);
                    return;
                }

                UiAudio.Instance?.PlayClick();
                // The builder supplies the ids that move and the anchor ids. The preview starts
                // with them, and overlaps are computed once before any delta is applied.
                var (movedIds, movedAnchorIds) = Builder.MovePreviewParts();
                _partDragPreview.Begin(movedIds, movedAnchorIds);
                RefreshPartDragOverlaps();
            }

            _pendingPartMoved = true;
            _movingPart = true;
        }

        // Dragging an empty-canvas press either pans or starts a selection box
        // (on mobile after holding long enough).
        if (_pendingEmptyPress
            && position.DistanceSquaredTo(_pendingEmptyPressPos) >= 36f)
        {
            // While the staging editor is open and not assigning, an empty-canvas drag always
            // pans.
            if (Builder.StagingEditorOpen && !Builder.StagingAssignActive)
            {
                _panning = true; _panMoved = true; _panLast = _pendingEmptyPressPos;
            }
            else
            {
                // A lasso mode chosen at press time wins. Otherwise, on mobile, holding at least
                // `LassoHoldMs` before moving promotes to a Replace lasso, and anything else pans.
                // The lasso keeps the blueprint it started on and begins at the press point.
                var heldForMarquee = Time.GetTicksMsec() - _pendingEmptyPressTickMs;
                var promoteMode = _pendingEmptyPressLasso;
                if (promoteMode is null && AppTheme.IsMobile
                    && heldForMarquee >= LassoHoldMs)
                {
                    promoteMode = BuilderLassoMode.Replace;
                }

                if (promoteMode is { } mode)
                {
                    _lassoing = true;
                    _lassoIsRight = false;
                    _lassoMode = mode;
                    _lassoMoved = true;
                    _lassoBlueprint = Builder.Blueprint;
                    _lassoStart = _pendingEmptyPressPos;
                    _lassoCurrent = position;
                }
                else
                {
                    _panning = true; _panMoved = true; _panLast = _pendingEmptyPressPos;
                }
            }

            // The pending flag is cleared on every branch, so only the first motion past 6 px
            // decides between pan and lasso.
            _pendingEmptyPress = false;
        }

        if (_panning)
        {
            // Pixel deltas are divided by on-screen pixels per cell, with X negated and Y kept.
            // Example: at 32 px per cell, a 64 px drag right gives `PanByCells(-2, 0)` and a 32 px
            // drag down gives `PanByCells(0, 1)`. `_panMoved` is set once a single step exceeds 2
            // px.
            var delta = position - _panLast;
            _panLast = position;
            if (delta.LengthSquared() > 4f)
            {
                _panMoved = true;
            }

            PanByCells(
                -(double)delta.X / (BasePxPerCell * _zoom),
                (double)delta.Y / (BasePxPerCell * _zoom));
        }

        if (_lassoing)
        {
            _lassoCurrent = position;
        }

        if (_resizingPartFree)
        {
            // The pointer is mapped into part-local space with the basis captured at press, plus
            // the grab offset, so the handle does not jump to the pointer. The start rect is
            // centred on the origin. Local space keeps screen orientation, which is why
            // `LocalHandleFor` is used.
            var local = _partFreeResizeBasisStart.AffineInverse() * position + _partFreeResizeGrabOffset;
            var startLocal = new Rect2(
                (float)(-_partFreeResizeStartW * 0.5),
                (float)(-_partFreeResizeStartH * 0.5),
                (float)_partFreeResizeStartW,
                (float)_partFreeResizeStartH);
            var gridHandle = LocalHandleFor(_partFreeResizeHandle);
            var floor = GridPart.FreeSizeFloorMetres(Builder.FineMode || _partFreeResizeStartPrecise);
            // Aspect lock applies only to corner handles. The minimum size is finer in fine mode
            // or when the part started out precise.
            var locked = AspectLockHeld() && GridRectResize.IsCorner(gridHandle);
            var applied = locked
                ? GridRectResize.ApplyFreeProportional(
                    startLocal.Position.X,
                    startLocal.Position.Y,
                    startLocal.Size.X,
                    startLocal.Size.Y,
                    gridHandle,
                    local.X,
                    local.Y,
                    minExtent: floor)
                : GridRectResize.ApplyFreeIndependent(
                    startLocal.Position.X,
                    startLocal.Position.Y,
                    startLocal.Size.X,
                    startLocal.Size.Y,
                    gridHandle,
                    local.X,
                    local.Y,
                    minExtent: floor);
            // `gestureFloor` is a quarter of a screen pixel expressed in metres. It is passed to
            // the builder when turning the raw size into the gesture size.
            var gestureFloor = 0.25 / PxPerMetre;
            double gestureW, gestureH;
            if (!locked)
            {
                gestureW = Builder.GestureSizeMetres(applied.w, _partFreeResizeStartW, gestureFloor);
                gestureH = Builder.GestureSizeMetres(applied.h, _partFreeResizeStartH, gestureFloor);
            }
            else
            {
                (gestureW, gestureH) = BuilderFinePlacement.LockedGestureSize(
                    applied.w, applied.h, _partFreeResizeStartW, _partFreeResizeStartH,
                    gestureFloor, floor);
            }
            // These are the new left and top edges, with the opposite edge held. Example: startW=2
            // and a left handle producing gestureW=3 give a left edge of 1-3=-2 and a centre of
            // -2+1.5=-0.5, so the right edge stays at +1.
            double freeFloorW = FreeHandleIsLeft(_partFreeResizeHandle)
                ? _partFreeResizeStartW * 0.5 - gestureW
                : -_partFreeResizeStartW * 0.5;
            double freeFloorH = FreeHandleIsTop(_partFreeResizeHandle)
                ? _partFreeResizeStartH * 0.5 - gestureH
                : -_partFreeResizeStartH * 0.5;
            var freeFinalX = freeFloorW + gestureW * 0.5;
            var freeFinalY = freeFloorH + gestureH * 0.5;
            var centreLocal = new Vector2((float)freeFinalX, (float)freeFinalY);
            // Subtracting the basis origin turns the transformed centre into a screen-space offset
            // vector rather than a point.
            var centreDelta = _partFreeResizeBasisStart * centreLocal - _partFreeResizeBasisStart.Origin;
            var drawPxPerCell = BasePxPerCell * _zoom;
            // An odd quarter-turn rotation swaps footprint width and height, both for the start
            // footprint and for the snapped cell counts.
            var finalFootW = _partFreeResizeRotation % 2 == 0 ? _partFreeResizeStartFootW : _partFreeResizeStartFootH;
            var finalFootH = _partFreeResizeRotation % 2 == 0 ? _partFreeResizeStartFootH : _partFreeResizeStartFootW;
            var cellSnapX = BuilderController.FootprintCells(null, gestureW, 1);
            var cellSnapY = BuilderController.FootprintCells(null, gestureH, 1);
            var footLx = _partFreeResizeRotation % 2 == 0 ? cellSnapX : cellSnapY;
            var footLy = _partFreeResizeRotation % 2 == 0 ? cellSnapY : cellSnapX;
            // Start grid position plus half the start footprint gives the start centre in cells.
            // The screen offset is added with Y subtracted because screen Y points down. Example:
            // start X=4, footprint 2, a 32 px offset at 32 px per cell, and a new footprint of 3
            // give 4+1+1-1.5=4.5, which rounds away from zero to 5.
            var freeCx = _partFreeResizeStartGridX + finalFootW * 0.5 + centreDelta.X / drawPxPerCell;
            var freeCy = _partFreeResizeStartGridY + finalFootH * 0.5 - centreDelta.Y / drawPxPerCell;
            var freeGridX = (long)Math.Round(freeCx - footLx * 0.5, MidpointRounding.AwayFromZero);
            var freeGridY = (long)Math.Round(freeCy - footLy * 0.5, MidpointRounding.AwayFromZero);
            // The fine, precise and aspect-locked cases go through the float path. Otherwise the
            // part is resized on whole cells.
            var floatDirect = (Builder.FineMode || _partFreeResizeStartPrecise) || locked;
            if (floatDirect)
            {
                ApplyFineFreeResize(freeFinalX, freeFinalY, gestureW, gestureH);
            }
            if (!floatDirect)
            {
                bool sizeChanged = Math.Abs(gestureW - _partFreeResizeStartW) > 1e-6
                    || Math.Abs(gestureH - _partFreeResizeStartH) > 1e-6
                    || freeGridX != _partFreeResizeStartGridX
                    || freeGridY != _partFreeResizeStartGridY;
                // Undo is pushed lazily on the first real change, so a press without movement
                // records nothing. After that, every event applies even if the size returns to its
                // start value, so dragging back undoes the resize live. The blueprint captured at
                // gesture start is passed on each call.
                if (!_moveUndoPushed && sizeChanged)
                {
                    Builder.PushUndoForMove();
                    _moveUndoPushed = true;
                }

                if (_moveUndoPushed)
                {
                    Builder.ResizeSelectedPartFree(
                        gestureW,
                        gestureH,
                        freeGridX,
                        freeGridY,
                        _partFreeResizeStartBlueprint);
                }
            }
        }

        if (_scalingGroup)
        {
            // The pointer offset from the press point, in metres, is passed with the grabbed
            // handle's direction values each event, rather than a per-event step.
            var pointerM = ScreenToMetres(position);
            Builder.ScaleGroupLive(
                _groupScaleHx,
                _groupScaleHy,
                pointerM.x - _groupScalePressMetres.X,
                pointerM.y - _groupScalePressMetres.Y,
                0.25 / PxPerMetre);
        }

        if (_distortingPart)
        {
            // This is the corner's displacement in part-local space since the press. Y is negated
            // because stored offsets treat up as positive while local Y points down.
            var local = _partDistortBasisStart.AffineInverse() * position - _partDistortStartLocal;
            double dx = local.X;
            double dySq = -local.Y;
            bool cornerMoved = Math.Abs(dx) > 1e-4 || Math.Abs(dySq) > 1e-4;
            if (!_moveUndoPushed && cornerMoved)
            {
                Builder.PushUndoForMove();
                _moveUndoPushed = true;
            }

            if (_moveUndoPushed)
            {
                // The start offsets are cloned, so every event recomputes from the same baseline.
                var offsets = (double[])_partDistortStartOffsets.Clone();
                int i = _partDistortCornerIndex * 2;
                // `cornerBase` is where the corner would sit with zero offset. The X offset is
                // subtracted and the Y offset added to match the flipped Y convention.
                var cornerBase = new Vector2(
                    _partDistortStartCornerLocal.X - (float)offsets[i],
                    _partDistortStartCornerLocal.Y + (float)offsets[i + 1]);
                var moved = _partDistortStartCornerLocal + local;
                var cellF = ScreenToCellF(_partDistortBasisStart * moved);
                var precision = Builder.Precision;
                // The moved corner goes local to screen to fractional cell, is snapped to the
                // builder precision, and then goes back to screen and to local. The new offsets
                // are the snapped point minus the base, rounded to 6 decimals.
                var unflipped = _partDistortBasisStart.AffineInverse()
                    * CellPointToScreen(
                        BuilderFinePlacement.SnapCornerCells(cellF.X, precision),
                        BuilderFinePlacement.SnapCornerCells(cellF.Y, precision));
                offsets[i] = Math.Round(unflipped.X - cornerBase.X, 6);
                offsets[i + 1] = Math.Round(-(unflipped.Y - cornerBase.Y), 6);
                Builder.SetSelectedPartCornerOffsets(offsets);
            }
        }

        UpdatePartDragPreview(position);

        if (_pendingDecalPressId != null
            && !_pendingDecalMoved
            && BuilderPartDragGate.CrossedThreshold(
                position.X - _pendingDecalPressPos.X,
                position.Y - _pendingDecalPressPos.Y,
                _pendingPartDragThresholdPx))
        {
            // A decal that was not selected before the touch is selected now. An already-selected
            // decal keeps the whole selection, so a group drag is possible.
            if (!_preTouchSelection.ContainsDecal(_pendingDecalPressId))
            {
                Builder.SelectDecal(_pendingDecalPressId);
            }

            _pendingDecalMoved = true;
            _movingDecal = true;
            // The blueprint before the drag is kept, and `_moveUndoPushed` is reset so the first
            // real decal move pushes its own undo entry.
            _decalDragStartBlueprint = Builder.Blueprint;
            Builder.BeginDecalDrag();
            _decalGestureAutoTargets = Builder.SelectedDecalAutoTargets();
            _moveUndoPushed = false;
            UiAudio.Instance?.PlayClick();
        }

        if (_movingDecal)
        {
            UpdateDecalDragMove(position);
        }

        if (_distortingDecal)
        {
            var local = _distortBasisStart.AffineInverse() * position - _distortStartLocal;
            // As with parts, offsets are rebuilt from the start copy each event instead of
            // accumulating.
            var offsets = (double[])_distortStartOffsets.Clone();
            int i = _distortCornerIndex * 2;
            // In snap mode the dragged corner lands on snapped grid points.
            if (Builder.DecalSnap && _distortStartDecal is not null)
            {
                var moved = _distortStartCornerLocal + local;
                var cellF = ScreenToCellF(_distortBasisStart * moved);
                (offsets[i], offsets[i + 1]) = DecalCornerOffsetAt(
                    _distortStartDecal,
                    _distortCornerIndex,
                    Builder.SnapDecalCornerCells(cellF.X),
                    Builder.SnapDecalCornerCells(cellF.Y));
            }
            else
            {
                // Undo the decal's rotation first so a push along it moves the corner along its own axes.
                var unrotated = new Transform2D(-_distortRotationQuarter * (float)System.Math.PI * 0.5f, Vector2.Zero) * local;
                // Pixels are converted to cells with Y negated, and X is also negated for a
                // mirrored decal. Example: at 32 px per cell an unrotated offset of (16,-32) adds
                // (0.5, 1) to the corner offset.
                float px = BasePxPerCell * _zoom;
                float ddx = unrotated.X / px;
                float ddy = -unrotated.Y / px;
                if (_distortMirrored)
                {
                    ddx = -ddx;
                }
                offsets[i] += ddx;
                offsets[i + 1] += ddy;
            }

            bool changed = System.Math.Abs(offsets[i] - _distortStartOffsets[i]) > 1e-4
                || System.Math.Abs(offsets[i + 1] - _distortStartOffsets[i + 1]) > 1e-4;
            if (!_moveUndoPushed && changed)
            {
                Builder.PushUndoForMove();
                _moveUndoPushed = true;
            }

            if (_moveUndoPushed)
            {
                Builder.SetSelectedDecalCornerOffsets(offsets);
            }
        }

        if (_rotatingDecal)
        {
            // The angle is how far the pointer has swept around the decal centre since the press,
            // added to the start angle. Example: start 10° plus a 0.5 rad sweep is about 38.65°.
            // With Ctrl held, 38.65/90 rounds to 0, so the result is 0°.
            var cur = Math.Atan2(position.Y - _decalRotateCentre.Y, position.X - _decalRotateCentre.X);
            double degrees = (cur - _decalRotatePointerStartRad) * 180.0 / Math.PI;
            double angle = _decalRotateStartAngleDeg + degrees;
            // While Ctrl or Meta is held, rounds to the nearest quarter turn.
            if (Input.IsKeyPressed(Key.Ctrl) || Input.IsKeyPressed(Key.Meta))
            {
                angle = Math.Round(angle / 90.0) * 90.0;
            }

            bool rotationChanged = Math.Abs(angle - _decalRotateStartAngleDeg) > 1e-4;
            if (!_moveUndoPushed && rotationChanged)
            {
                Builder.PushUndoForMove();
                _moveUndoPushed = true;
            }

            if (_moveUndoPushed)
            {
                Builder.SetSelectedDecalFreeAngle(angle);
            }
        }

        if (_resizingDecal && _decalResizeGroup)
        {
            var cell = ScreenToCellF(position);
            // Group decal scaling uses the cell offset from the press point. The undo flag follows
            // the builder's result, and no `PushUndoForMove` is called here.
            if (Builder.ScaleDecalGroupLive(_decalGroupHx, _decalGroupHy,
                cell.X - _decalGroupPressCells.X, cell.Y - _decalGroupPressCells.Y,
                0.25 / (BasePxPerCell * _zoom)))
            {
                _moveUndoPushed = true;
            }
        }
        else if (_resizingDecal)
        {
            // Oriented decals resize along their own axes, so the opposite edge stays put.
            bool oriented = _decalResizeOriented;
            // The grab offset is converted from pixels to cells with Y flipped. Oriented decals
            // apply it in their own local space instead.
            var box = ScreenToCellD(position);
            bool locked = AspectLockHeld() && GridRectResize.IsCorner(CellHandleFor(_decalResizeHandle));
            if (_decalResizeGrabOffset != Vector2.Zero && !oriented)
            {
                float bpx = BasePxPerCell * _zoom;
                box += new Vec2D(_decalResizeGrabOffset.X / bpx, -_decalResizeGrabOffset.Y / bpx);
            }

            if (oriented)
            {
                var local = _decalResizeBasisStart.AffineInverse() * position + _decalResizeGrabOffset;
                var half = _decalResizeLocalRectStart.Size * 0.5f;
                bool affectsW = FreeHandleAffectsWidth(_decalResizeHandle);
                bool affectsH = FreeHandleAffectsHeight(_decalResizeHandle);
                bool left = FreeHandleIsLeft(_decalResizeHandle);
                bool top = FreeHandleIsTop(_decalResizeHandle);
                float w = _decalResizeLocalRectStart.Size.X;
                float h = _decalResizeLocalRectStart.Size.Y;
                if (affectsW)
                {
                    // Width is measured from the fixed opposite edge. Example: with a 64 px start
                    // width (half 32), a left handle at local X=-48 gives w=32+48=80.
                    w = left ? half.X - local.X : local.X + half.X;
                }

                if (affectsH)
                {
                    h = top ? half.Y - local.Y : local.Y + half.Y;
                }

                float px = BasePxPerCell * _zoom;
                if (locked)
                {
                    double lockScale = GridRectResize.ProportionalScale(
                        _decalResizeLocalRectStart.Size.X,
                        _decalResizeLocalRectStart.Size.Y,
                        w,
                        h,
                        ReachRedrawCells * px);
                    w = (float)(_decalResizeLocalRectStart.Size.X * lockScale);
                    h = (float)(_decalResizeLocalRectStart.Size.Y * lockScale);
                }

                // Sizes are converted to cells and held at or above `ReachRedrawCells`. Extents
                // are snapped only when unlocked, so a locked resize keeps its proportion.
                double newW = Math.Max(ReachRedrawCells, w / px);
                double newH = Math.Max(ReachRedrawCells, h / px);
                if (!locked)
                {
                    newW = Builder.SnapDecalExtentCells(newW);
                    newH = Builder.SnapDecalExtentCells(newH);
                }

                bool sizeChanged = Math.Abs(newW - _decalResizeStartF.W) > 1e-4
                    || Math.Abs(newH - _decalResizeStartF.H) > 1e-4;
                if (!_moveUndoPushed && sizeChanged)
                {
                    Builder.PushUndoForMove();
                    _moveUndoPushed = true;
                }

                if (_moveUndoPushed)
                {
                    // The centre moves by half the size change toward the dragged side. Example:
                    // 80 px new width and half 32 give shiftX=8, so a left handle moves the centre
                    // 8 px left and the right edge stays at +32.
                    float shiftX = affectsW ? (float)(newW * px * 0.5) - half.X : 0f;
                    float shiftY = affectsH ? (float)(newH * px * 0.5) - half.Y : 0f;
                    var centreLocal = new Vector2(left ? -shiftX : shiftX, top ? -shiftY : shiftY);
                    var centreDelta = _decalResizeBasisStart * centreLocal - _decalResizeBasisStart.Origin;
                    Builder.ResizeSelectedDecalAroundCentre(
                        _decalResizeGridCentreStart.X + centreDelta.X / px,
                        _decalResizeGridCentreStart.Y - centreDelta.Y / px,
                        newW,
                        newH,
                        snapExtents: !locked);
                }
            }
            else if (Builder.DecalCellSnap && !locked)
            {
                // Cell-snap decals keep the integer-only resize the move drag uses.
                var applied = GridRectResize.Apply(
                    _decalResizeStart.X,
                    _decalResizeStart.Y,
                    _decalResizeStart.W,
                    _decalResizeStart.H,
                    CellHandleFor(_decalResizeHandle),
                    box.X,
                    box.Y);
                bool bounds = applied.x != _decalResizeStart.X
                    || applied.y != _decalResizeStart.Y
                    || applied.w != _decalResizeStart.W
                    || applied.h != _decalResizeStart.H;
                if (!_moveUndoPushed && bounds)
                {
                    Builder.PushUndoForMove();
                    _moveUndoPushed = true;
                }

                if (_moveUndoPushed)
                {
                    Builder.ResizeSelectedDecal(applied.x, applied.y, applied.w, applied.h);
                }
            }
            else
            {
                // The free path works on fractional cell bounds. When unlocked, the pointer
                // coordinates are snapped before the handle is applied.
                var (startX, startY, startW, startH) = _decalResizeStartF;
                var handle = CellHandleFor(_decalResizeHandle);
                var (freeX, freeY, freeW, freeH) = locked
                    ? GridRectResize.ApplyFreeProportional(
                        startX, startY, startW, startH, handle, box.X, box.Y, ReachRedrawCells)
                    : GridRectResize.ApplyFreeIndependent(
                        startX, startY, startW, startH, handle,
                        Builder.SnapDecalCells(box.X), Builder.SnapDecalCells(box.Y), ReachRedrawCells);
                bool rectChanged = Math.Abs(freeX - startX) > 1e-4
                    || Math.Abs(freeY - startY) > 1e-4
                    || Math.Abs(freeW - startW) > 1e-4
                    || Math.Abs(freeH - startH) > 1e-4;
                if (!_moveUndoPushed && rectChanged)
                {
                    Builder.PushUndoForMove();
                    _moveUndoPushed = true;
                }

                if (_moveUndoPushed)
                {
                    Builder.ResizeSelectedDecalFree(freeX, freeY, freeW, freeH);
                }
            }
        }

        if (_paintPointerDown)
        {
            HandlePaintMotion(position);
        }

        // 16 is a 4 px radius, squared. A lasso created by promotion is already marked as moved.
        if (_lassoing && position.DistanceSquaredTo(_lassoStart) >= 16f)
        {
            _lassoMoved = true;
        }

        // Hover feedback is computed only when no drag is active, and the overlay is redrawn only
        // when the hovered size arrow changes.
        bool hovering = !_movingPart && !_panning && !_lassoing && !_resizingPartFree && !_scalingGroup
            && !_resizingDecal && !_rotatingDecal && !_paintPointerDown;
        int sizeArrowHit = hovering ? HitTestSizeArrow(position) : 0;
        if (sizeArrowHit != _hoveredSizeArrow)
        {
            _hoveredSizeArrow = sizeArrowHit;
            QueueOverlayRedraw();
        }

        bool overSizeHandle = hovering
            && (sizeArrowHit != 0
                || HitTestPartSizeGizmo(position) != RectGizmoHandle.None
                || HitTestGroupScaleGizmo(position) != RectGizmoHandle.None
                || HitTestDecalGroupScaleGizmo(position) != RectGizmoHandle.None
                || HitTestDecalGizmo(position) != RectGizmoHandle.None);
        // Any resize handle under the pointer shows a pointing hand. Decal draw mode with a brush
        // tool or an armed eyedropper shows a cross, and otherwise the cursor is an arrow.
        _host.MouseDefaultCursorShape = overSizeHandle ? Control.CursorShape.PointingHand
            : (Builder.IsDecalDrawModeActive && !_paintPointerDown
                && Builder.PaintLayerIfCreated is { } paintLayer
                && (paintLayer.Tools.ToolUsesBrush || Builder.EyedropperArmed)
                    ? Control.CursorShape.Cross
                    : Control.CursorShape.Arrow);

        // There are three redraw levels. Pan only, part drag or pending part press, and everything
        // else redraws the whole host.
        bool resizingDrag = _movingDecal || _resizingDecal || _rotatingDecal
            || _distortingDecal || _resizingPartFree || _distortingPart || _scalingGroup || _paintPointerDown
            || _pendingDecalPressId != null;
        if (!resizingDrag && !_movingPart && _pendingPartPressId is null)
        {
            // Only the pan just dirties the overlay; part moves still need more.
            QueuePanRedraw();
        }
        else if (!resizingDrag)
        {
            // Part drags only touch the overlay-drawn parts.
            QueueDragRedraw();
        }
        else
        {
            _host.QueueRedraw();
        }
    }

    /// <summary>
    /// The start snapshot is cleared before the builder finishes the drag.
    /// </summary>
    void EndDecalDrag()
    {
        _decalDragStartBlueprint = null;
        Builder.EndDecalDrag();
    }

    /// <summary>
    /// In cell-snap mode the decal moves only when the pointer enters a new cell, keeping the grab
    /// offset. Undo is pushed before the first attempt even if the move is rejected.
    /// `_movePrevCell` advances only on success, so a rejected cell is retried on the next event.
    /// </summary>
    void UpdateDecalDragMove(Vector2 pointer)
    {
        if (Builder.DecalCellSnap)
        {
            var snapCell = ScreenToCell(pointer);
            if (snapCell != _movePrevCell)
            {
                if (!_moveUndoPushed)
                {
                    Builder.PushUndoForMove();
                    _moveUndoPushed = true;
                }

                var cand = (X: snapCell.X + _moveGrabOffset.X, Y: snapCell.Y + _moveGrabOffset.Y);
                if (Builder.TryMoveSelected(cand.X, cand.Y))
                {
                    _movePrevCell = snapCell;
                }
            }

            return;
        }

        // In free mode every call moves the decal. This runs only once a drag has crossed the
        // threshold, so pushing undo unconditionally on the first call matches a real move.
        if (!_moveUndoPushed)
        {
            Builder.PushUndoForMove();
            _moveUndoPushed = true;
        }

        var cell = ScreenToCellF(pointer);
        Builder.TryMoveSelectedDecalFree(
            Builder.SnapDecalCells(cell.X + _moveGrabOffsetF.X),
            Builder.SnapDecalCells(cell.Y + _moveGrabOffsetF.Y));
    }

    /// <summary>
    /// This runs every motion event but does nothing until the gate reports a live part drag. Fine
    /// mode takes its own path when the selected part resolves in the catalog.
    /// </summary>
    void UpdatePartDragPreview(Vector2 pointer)
    {
        if (!BuilderPartDragGate.CanMove(_movingPart, _pendingPartPressId is not null, _pendingPartMoved))
        {
            return;
        }

        if (Builder.FineMode)
        {
            var finePart = SelectedPart();
            if (finePart is not null && PartCatalog.Resolve(finePart) is not null)
            {
                UpdateFinePartDragPreview(pointer, finePart);
                return;
            }
        }

        var cell = ScreenToCell(pointer);
        // The grid path skips unchanged cells, except when the preview is currently in fine mode,
        // so switching back to grid recomputes.
        if (cell == _movePrevCell && !_partDragPreview.FineActive)
        {
            return;
        }

        var part = SelectedPart();
        if (part is null || PartCatalog.Resolve(part) is null)
        {
            return;
        }

        var (candX, candY) = BuilderPartDragAnchor.PlacedTargetCell(
            cell.X, cell.Y, _moveGrabOffset.X, _moveGrabOffset.Y);
        long gridDeltaX = candX - part.GridX;
        long gridDeltaY = candY - part.GridY;
        // The candidate offset is in metres relative to the part's current grid position. The
        // builder may clamp it or reject it, and it is then rounded back to whole cells.
        var delta = new Vec2D(gridDeltaX * CellMetresD, gridDeltaY * CellMetresD);
        var anchored = PartDragDeltaMetres;
        if (!Builder.ConstrainEmbeddedDrag(ref delta, anchored, false, CellMetresD, default))
        {
            return;
        }

        gridDeltaX = (long)Math.Round(delta.X / CellMetresD);
        gridDeltaY = (long)Math.Round(delta.Y / CellMetresD);
        if (ApplyPartDragPreviewDelta(delta, false, gridDeltaX, gridDeltaY))
        {
            _movePrevCell = cell;
        }
    }

    /// <summary>
    /// The preview's current offset in metres, read from whichever mode the preview is in, with
    /// grid deltas scaled by `CellMetresD`.
    /// </summary>
    Vec2D PartDragDeltaMetres => _partDragPreview.FineActive
        ? new Vec2D(_partDragPreview.FineDeltaXMetres, _partDragPreview.FineDeltaYMetres)
        : new Vec2D(_partDragPreview.DeltaX * CellMetresD, _partDragPreview.DeltaY * CellMetresD);

    /// <summary>
    /// Returns true when the delta is accepted or unchanged. Unchanged means the setter reported no
    /// change, and then nothing is rebuilt. A candidate blueprint is built from the preview, and on
    /// rejection the previous mode and delta are restored and false is returned.
    /// </summary>
    bool ApplyPartDragPreviewDelta(Vec2D delta, bool fine, long gridX = 0, long gridY = 0)
    {
        // Remember the previous state so a rejected candidate can be restored.
        bool prevFine = _partDragPreview.FineActive;
        var prevDeltaMetres = PartDragDeltaMetres;
        long prevDeltaX = _partDragPreview.DeltaX;
        long prevDeltaY = _partDragPreview.DeltaY;
        if (!(fine ? _partDragPreview.SetFineDelta(delta.X, delta.Y)
            : _partDragPreview.SetGridDelta(gridX, gridY)))
        {
            return true;
        }

        var candidate = BuilderPartTopologyPreview.Move(Builder.Blueprint, _partDragPreview);
        if (!Builder.AcceptEmbeddedMovePreview(candidate))
        {
            if (prevFine)
            {
                _partDragPreview.SetFineDelta(prevDeltaMetres.X, prevDeltaMetres.Y);
            }
            else
            {
                _partDragPreview.SetGridDelta(prevDeltaX, prevDeltaY);
            }

            return false;
        }

        RefreshPartDragOverlaps(candidate);
        QueueDragRedraw();
        return true;
    }

    /// <summary>
    /// Screen top maps to MaxY because cell Y grows upward, the opposite of screen pixels.
    /// </summary>
    static GridRectHandle CellHandleFor(RectGizmoHandle h) => h switch
    {
        RectGizmoHandle.TopLeft => GridRectHandle.CornerMinXMaxY,
        RectGizmoHandle.TopRight => GridRectHandle.CornerMaxXMaxY,
        RectGizmoHandle.BottomLeft => GridRectHandle.CornerMinXMinY,
        RectGizmoHandle.BottomRight => GridRectHandle.CornerMaxXMinY,
        RectGizmoHandle.Left => GridRectHandle.EdgeMinX,
        RectGizmoHandle.Right => GridRectHandle.EdgeMaxX,
        RectGizmoHandle.Top => GridRectHandle.EdgeMaxY,
        RectGizmoHandle.Bottom => GridRectHandle.EdgeMinY,
        _ => GridRectHandle.None,
    };

    /// <summary>
    /// The part-local handle a screen-space part gizmo handle maps to; part-local space
    /// keeps the screen's orientation, unlike <see cref="CellHandleFor"/>.
    /// </summary>
    static GridRectHandle LocalHandleFor(RectGizmoHandle h) => h switch
    {
        RectGizmoHandle.TopLeft => GridRectHandle.CornerMinXMinY,
        RectGizmoHandle.TopRight => GridRectHandle.CornerMaxXMinY,
        RectGizmoHandle.BottomLeft => GridRectHandle.CornerMinXMaxY,
        RectGizmoHandle.BottomRight => GridRectHandle.CornerMaxXMaxY,
        RectGizmoHandle.Left => GridRectHandle.EdgeMinX,
        RectGizmoHandle.Right => GridRectHandle.EdgeMaxX,
        RectGizmoHandle.Top => GridRectHandle.EdgeMinY,
        RectGizmoHandle.Bottom => GridRectHandle.EdgeMaxY,
        _ => GridRectHandle.None,
    };
}
