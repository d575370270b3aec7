/*
 * Draws screen-space boxes around locked import groups that are selected or contain embedded-error
 * parts, and routes canvas GUI events to zoom, pan, touch, lasso, paint and press handlers. The
 * box comes from the group's outline hull. That hull is placed by the first member's pose plus any
 * live drag offset, taken into the active frame, and then mapped to pixels with the shared pan and
 * zoom state. GuiInput dispatches by event type, and in launch-only mode it hands every event to a
 * reduced handler that only pans and zooms. Both input paths update the same _panning, _panLast,
 * _panMoved and touch-tracking fields.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using Godot;
using GColor = Godot.Color;
using GFont = Godot.Font;
using GRect = Godot.Rect2;
using GVector2 = Godot.Vector2;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>Infinite grid builder canvas.</summary>
internal sealed partial class GridCanvasController
{
    /// <summary>
    /// Returns false in snapshot mode, when there are no locked import groups, when partId belongs
    /// to no group, or when the outline has no parts or hull. Otherwise min and max are a padded
    /// axis-aligned box in canvas pixels.
    /// </summary>
    bool TryImportedSelectionBoundsExact(string partId, out GarleZa.Core.Maths.Vec2D min, out GarleZa.Core.Maths.Vec2D max)
    {
        // The out values must be set before any early return.
        min = max = default;
        if (SnapshotMode || Builder.LockedImportGroups is not { } set || !set.TryGroup(partId, out var group))
            return false;
        // Refreshed first so the outline read next matches the current groups.
        RefreshImportOutlines();
        var outline = ImportOutlineOf(group);
        if (outline.Parts.Length == 0 || outline.Hull.Length == 0)
            return false;
        // The first part's pose anchors the whole hull, so only that part's drag offset is
        // applied.
        var part = outline.Parts[0];
        (double x, double y) fine = _partDragPreview.FineActive
            ? _partDragPreview.FineOffsetFor(part.InstanceId)
            : (_partDragPreview.OffsetFor(part.InstanceId).Item1 * CellMetresD, _partDragPreview.OffsetFor(part.InstanceId).Item2 * CellMetresD);
        var worldPose = Builder.Blueprint.PoseOf(part).Turn(new Vec2D(fine.x, fine.y));
        var screenPose = Builder.Blueprint.PoseOfFrame(ActiveFrame).Inverse();
        // Starting at opposite infinities lets the first hull point set both corners.
        min = new(double.PositiveInfinity, double.PositiveInfinity);
        max = new(double.NegativeInfinity, double.NegativeInfinity);
        double px = BasePxPerCell * (double)_zoom;
        for (int i = 0; i < outline.Hull.Length; i++)
        {
            var world = screenPose.Apply(outline.Hull[i] + worldPose);
            // The canvas centre shows _panCells, and screen Y grows downward, so world Y is
            // subtracted. A point exactly at the pan position lands at Size * 0.5.
            var p = new Vec2D(Size.X * 0.5 + (world.X / CellMetresD - _panCells.X) * px,
                Size.Y * 0.5 - (world.Y / CellMetresD - _panCells.Y) * px);
            // While a section preview is live, selected parts are drawn through _sectionPreviewXf,
            // so the box applies the same affine transform by hand.
            if (SectionPreviewLive && Builder.IsSelectedInstance(part.InstanceId))
                p = new(_sectionPreviewXf.X.X * p.X + _sectionPreviewXf.Y.X * p.Y + _sectionPreviewXf.Origin.X,
                        _sectionPreviewXf.X.Y * p.X + _sectionPreviewXf.Y.Y * p.Y + _sectionPreviewXf.Origin.Y);
            min = new(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y));
            max = new(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y));
        }
        // The padding keeps the stroke off the hull's outermost pixels.
        float pad = AppTheme.S(3f);
        min -= new Vec2D(pad, pad);
        max += new Vec2D(pad, pad);
        return true;
    }

    void DrawImportedSelections()
    {
        // Nothing is drawn unless something is selected or some embedded part is in error.
        if (SnapshotMode || Builder.LockedImportGroups is not { } groups || (Builder.SelectedInstanceIds.Count == 0 && Builder.EmbeddedErrorPartIds.Count == 0))
            return;
        RefreshImportOutlines();
        for (int g = 0; g < groups.Groups.Count; g++)
        {
            var group = groups.Groups[g];
            var members = ImportMembers(group);
            if (members.Length == 0)
                continue;
            // Selection is read from the first member only, because a locked group is selected as
            // one.
            bool selected = Builder.IsSelectedInstance(members[0]);
            bool error = false;
            // The group counts as in error if any member is in the error set.
            if (Builder.EmbeddedErrorPartIds.Count > 0)
                for (int i = 0; i < members.Length; i++)
                    error |= Builder.EmbeddedErrorPartIds.Contains(members[i]);
            if (!selected && !error)
                continue;
            if (TryImportedSelectionBoundsExact(members[0], out var exactMin, out var exactMax))
            {
                // The danger colour takes precedence when a group is both selected and in error.
                var colour = error ? (GColor)AppTheme.Danger : (GColor)AttachEdgeColour;
                // An identity basis is used because the bounds are already in canvas pixels.
                var basis = new PartScreenBasis(1,0,0,1,0,0);
                DrawExactSegment(in basis, exactMin.X, exactMin.Y, exactMax.X, exactMin.Y, colour, 2.5f);
                DrawExactSegment(in basis, exactMax.X, exactMin.Y, exactMax.X, exactMax.Y, colour, 2.5f);
                DrawExactSegment(in basis, exactMax.X, exactMax.Y, exactMin.X, exactMax.Y, colour, 2.5f);
                DrawExactSegment(in basis, exactMin.X, exactMax.Y, exactMin.X, exactMin.Y, colour, 2.5f);
            }
        }
    }
    /// <summary>
    /// Order matters. A UI scroll block wins first, then launch-only mode. Emulated mouse events
    /// are swallowed so touch input is not handled twice, and touch events are handled before any
    /// mouse event.
    /// </summary>
    public void GuiInput(InputEvent @event)
    {
        if (UiScrollInput.BlocksWorldScroll(_host.GetViewport(), @event, _host.GetGlobalTransformWithCanvas())) return;
        if (Builder.LaunchOnly) { HandleLaunchOnlyNavigation(@event); return; }
        if (PointerInput.IsEmulatedMouse(@event)) { _host.AcceptEvent(); return; }
        if (@event is InputEventScreenTouch touch) { HandleTouch(touch); return; }
        if (@event is InputEventScreenDrag touchDrag) { HandleTouchDrag(touchDrag); return; }
        if (@event is InputEventMagnifyGesture trackpadZoom &&
            trackpadZoom.Factor > 0)
        {
            ZoomAround(GesturePosition(trackpadZoom), (float)trackpadZoom.Factor);
            _host.AcceptEvent();
            return;
        }
        if (@event is InputEventPanGesture wheelZoom)
        {
            // Pan-gesture scroll becomes a zoom factor of ZoomStep to the power of -Delta.Y, so
            // Delta.Y = -1 zooms in by ZoomStep. A factor within 0.0001 of one is ignored, and
            // that event is left unaccepted.
            float factor = Mathf.Pow(ZoomStep, -wheelZoom.Delta.Y);
            if (factor > 0 && Math.Abs(factor - 1f) > 0.0001f)
            {
                ZoomAround(GesturePosition(wheelZoom), factor);
                _host.AcceptEvent();
                return;
            }
        }

        if (@event is InputEventMouseMotion mouseMotion)
        {
            // Pressure and tilt are recorded before painting so the paint handler can use them.
            NotePenPressure(mouseMotion.Pressure, mouseMotion.Tilt);
            // Motion that painting consumes is accepted. Otherwise it only moves the pointer and
            // is left unaccepted.
            if (HandlePaintMotionEvent(mouseMotion)) { _host.AcceptEvent(); return; }
            HandlePointerMotion(mouseMotion.Position);
            return;
        }

        if (@event is not InputEventMouseButton mouseButton) return;
        if (mouseButton.ButtonIndex == MouseButton.WheelUp && mouseButton.Pressed) ZoomAround(mouseButton.Position, ZoomStep);
        else if (mouseButton.ButtonIndex == MouseButton.WheelDown && mouseButton.Pressed) ZoomAround(mouseButton.Position, 0.86956525f);
        else if (mouseButton.ButtonIndex == MouseButton.Middle)
        {
            // Any size gesture or section gesture is finished before the middle button takes over
            // the camera.
            if (mouseButton.Pressed) { EndPartSizeGesture(); FinishSectionGestureForCamera(); }
            _panning = mouseButton.Pressed; _panMoved = false; _panLast = mouseButton.Position;
        }
        else if (mouseButton.ButtonIndex == MouseButton.Right && AppTheme.IsDesktop)
        {
            // The right-button lasso exists only on desktop. The mode is read on both press and
            // release.
            if (mouseButton.Pressed) StartRightLasso(mouseButton.Position, LassoModeFor(mouseButton));
            else FinishRightLasso(mouseButton.Position, LassoModeFor(mouseButton));
        }
        else if (mouseButton.ButtonIndex == MouseButton.Left)
        {
            if (mouseButton.Pressed)
            {
                HandleLeftPress(mouseButton.Position, AppTheme.MobileSimulated,
                    BuilderLassoSelection.LeftDragMode(mouseButton.ShiftPressed, mouseButton.CtrlPressed || mouseButton.MetaPressed));
            }
            else
            {
                // Modifiers held when a left lasso is released are merged into the mode chosen at
                // press time.
                if (_lassoing && !_lassoIsRight)
                    _lassoMode = BuilderLassoSelection.Combine(_lassoMode, LassoModeFor(mouseButton));
                HandleLeftRelease(mouseButton.Position);
            }
        }
    }
        /// <summary>
        /// Allows only camera navigation: one-finger or any-button panning, pinch, trackpad and
        /// wheel zoom. Almost every event is accepted.
        /// </summary>
        void HandleLaunchOnlyNavigation(InputEvent @event)
    {
        if (PointerInput.IsEmulatedMouse(@event)) { _host.AcceptEvent(); return; }
        if (@event is InputEventScreenTouch touch)
        {
            if (touch.Pressed)
            {
                // A second simultaneous touch switches from panning to pinching.
                _touchPoints[touch.Index] = touch.Position;
                _firstTouchSelected = false;
                if (_touchPoints.Count >= 2)
                    BeginTouchPinch();
                else
                {
                    _touchActive = true;
                    _touchIndex = touch.Index;
                    _panning = true;
                    _panMoved = false;
                    _panLast = touch.Position;
                }
            }
            else
            {
                // Lifting any finger ends both pinch and pan. If exactly one finger remains, it
                // resumes panning from its last recorded position without resetting _panMoved.
                _touchPoints.Remove(touch.Index);
                _touchPinching = false;
                _panning = false;
                _touchActive = false;
                _touchIndex = -1;
                if (_touchPoints.Count == 1)
                    foreach ((int index, var position) in _touchPoints)
                    {
                        _touchActive = true;
                        _touchIndex = index;
                        _panning = true;
                        _panLast = position;
                        break;
                    }
            }
            _host.AcceptEvent(); return;
        }
        if (@event is InputEventScreenDrag touchDrag)
        {
            // Drags from touches that were never registered are ignored and left unaccepted.
            if (!_touchPoints.ContainsKey(touchDrag.Index)) return;
            _touchPoints[touchDrag.Index] = touchDrag.Position;
            if (_touchPinching && _touchPoints.Count >= 2) UpdateTouchPinch();
            else if (_touchActive && touchDrag.Index == _touchIndex) HandlePointerMotion(touchDrag.Position);
            _host.AcceptEvent(); return;
        }
        if (@event is InputEventMagnifyGesture trackpadZoom && trackpadZoom.Factor > 0)
        { ZoomAround(GesturePosition(trackpadZoom), (float)trackpadZoom.Factor); _host.AcceptEvent(); return; }
        if (@event is InputEventPanGesture wheelZoom)
        {
            float factor = Mathf.Pow(ZoomStep, -wheelZoom.Delta.Y);
            // Unlike GuiInput, a near-unity pan gesture is still accepted here.
            if (factor > 0 && Math.Abs(factor - 1f) > 0.0001f) ZoomAround(GesturePosition(wheelZoom), factor);
            _host.AcceptEvent(); return;
        }
        if (@event is InputEventMouseMotion mouseMotion)
        { HandlePointerMotion(mouseMotion.Position); _host.AcceptEvent(); return; }
        if (@event is not InputEventMouseButton button) return;
        if (button.ButtonIndex == MouseButton.WheelUp && button.Pressed) ZoomAround(button.Position, ZoomStep);
        else if (button.ButtonIndex == MouseButton.WheelDown && button.Pressed) ZoomAround(button.Position, 0.86956525f);
        else if (button.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle)
        { _panning = button.Pressed; _panMoved = false; _panLast = button.Position; }
        // Other mouse button events, including wheel releases, are accepted so they do not reach
        // other controls.
        _host.AcceptEvent();
    }
}
