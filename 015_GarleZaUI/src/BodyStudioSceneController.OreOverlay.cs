/*
 * Draws and edits resource-region arcs over the surface preview on the Resources tab.
 * RefreshOreOverlay builds the arc list from either the authored regions or the generated deposit
 * layout, then passes it to the overlay with the camera and the current selection.
 * HandleOrePreviewInput drives a small gesture state machine held in _oreGesture. A press picks a
 * region or edge handle, and motion past a dead zone moves or resizes the authored region live.
 * Release commits one undo step, while cancel restores the original region. Gestures that hit
 * nothing, or happen outside manual mode, fall through to the preview's own handling.
 */
using Godot;
using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    private void AttachOreOverlay(Control host)
    {
        // The overlay starts with the tab's visibility; RefreshOreOverlay also hides it outside
        // the surface preview.
        var overlay = new OreRegionOverlay { Name = "OreRegions", Visible = OnResourcesTab };
        overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        host.AddChild(overlay);
        _oreOverlay = overlay;
    }

    private void RefreshOreOverlay()
    {
        if (_oreOverlay == null || !GodotObject.IsInstanceValid(_oreOverlay)) return;
        // Arcs are drawn against solid ground, so the overlay shows only in surface preview mode
        // on a body that has ground.
        bool visible = OnResourcesTab
            && (_previewMode is PreviewMode.Surface)
            && !EditingGroundless();
        if (_oreOverlay.Visible != visible) _oreOverlay.Visible = visible;
        if (!visible) return;
        var body = _planet?.Controller.Body;
        CollectOreArcs(body);
        // Edge handles are requested only while a manual region is selected, since gestures on
        // generated deposits never edit them.
        _oreOverlay.SetRegions(body, CurrentPreviewCamera(), _oreArcs, _oreSelected,
            _oreMode == ResourceRegionMode.Manual && _oreSelected >= 0);
    }

    private void CollectOreArcs(CelestialBody body)
    {
        _oreArcs.Clear();
        // The negated comparison also rejects a NaN radius, leaving the arc list empty.
        if (body == null || !(body.Radius > 0)) return;
        // Manual mode reads the authored regions, normalising their angles and turning metre
        // widths into half-angles in radians; otherwise arcs come from the generated layout, which
        // already carries angles.
        if (_oreMode == ResourceRegionMode.Manual)
            foreach (AuthoredResourceRegion region in _oreList)
                _oreArcs.Add(new OreRegionOverlay.Arc(
                    GarleZa.Core.Colony.ResourceDeposits.Normalize(region.Angle),
                    ResourceRegionEditing.HalfRad(region, body.Radius),
                    region.Resource, region.Richness));
        else
            foreach (ResourceDeposit deposit in OreLayout())
                _oreArcs.Add(new OreRegionOverlay.Arc(deposit.CenterAngle,
                    deposit.HalfWidthRad(body.Radius), deposit.Kind, deposit.Richness));
    }

    private double ViewCenterAngle(CelestialBody body)
    {
        var container = _previewContainer;
        if (container == null || _planet == null) return LaunchAngleOr(0);
        BodyStudioPreviewCamera camera = CurrentPreviewCamera();
        Vec2D origin = camera.Center;
        // When the camera centre lies farther from the body centre than half the radius, its own
        // bearing is used; closer in, the bearing of the world point under the horizontal middle
        // of the ground line is used instead.
        if (origin.Length > 0.5 * body.Radius)
            return Math.Atan2(origin.Y, origin.X);
        Vec2D surface = camera.ScreenToWorld(new Vec2D(container.Size.X * 0.5d,
                container.Size.Y * PreviewGroundLineFraction),
            new Vec2D(container.Size.X, container.Size.Y));
        // A zero vector has no bearing, so the launch angle, or 0, is used.
        return surface.LengthSquared > 0 ? Math.Atan2(surface.Y, surface.X)
            : LaunchAngleOr(0);
    }

    private double LaunchAngleOr(double fallback)
    {
        double angle = LaunchAngle();
        return double.IsFinite(angle) ? angle : fallback;
    }

    private void FocusPreviewOnOreRegion(double angle, double widthMeters)
    {
        _terrainFocusAngle = GarleZa.Core.Colony.ResourceDeposits.Normalize(angle);
        double viewWidth = _previewViewport is { Size: { X: > 1 } size }
            ? size.X : 853.3333333333334;
        // Zoom makes the region plus a 60% margin span the viewport width, with a 200 m floor on
        // the span. Example: viewWidth 800 and widthMeters 1000 give 800/1600 = 0.5; widthMeters
        // 50 gives 800/200 = 4. The result is then clamped to PreviewMinZoom..200.
        double zoom = Math.Clamp(viewWidth / Math.Max(widthMeters * 1.6, 200),
            PreviewMinZoom, 200);
        // Outside a ready surface preview, switching mode opens it at the computed zoom with
        // _terrainFocusAngle already set; an existing surface preview is zoomed in place.
        if (_previewMode != PreviewMode.Surface || _previewViewport == null || _previewContainer == null)
        {
            _stackedPreviewOpen = true;
            SetPreviewMode(PreviewMode.Surface, zoom);
            RevealPreview();
            return;
        }
        RevealPreview();
        // The second argument converts the ground line's pixel offset in the viewport into world
        // units at the new zoom.
        DevZoomPreviewGround(zoom, PreviewGroundLineFraction * PreviewViewportHeightPx / zoom,
            _terrainFocusAngle);
    }

    private void OnOrePreviewBodyChanged()
    {
        // The form is rebuilt only when the previewed body reference actually changes; while a
        // text field has focus only the overlay is redrawn, leaving the form in place.
        if (!OnResourcesTab || ReferenceEquals(_previewBody, _oreFormBody)) return;
        _oreFormBody = _previewBody;
        if (_host.GetViewport()?.GuiGetFocusOwner() is LineEdit) RefreshOreOverlay();
        else RebuildForm();
    }

    private bool HandleOrePreviewInput(InputEvent @event)
    {
        // Returns true when an ore gesture consumes the event; false lets the preview handle it.
        if (!OnResourcesTab || _oreOverlay is not { Visible: true } || OreBody() == null) return false;
        switch (@event)
        {
            // The mouse uses touch id -1, so mouse and finger gestures share one code path and
            // never match each other.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
                return button.Pressed
                    ? BeginOreGesture(-1, button.Position)
                    : EndOreGesture(-1, button.Position);
            case InputEventMouseMotion motion when _oreGesture is { Touch: -1 }:
                return MoveOreGesture(-1, motion.Position);
            case InputEventScreenTouch touch when touch.Pressed:
                // A second finger during a gesture ends it and restores any dragged region. A
                // claimed first finger was hidden from the preview, so it is registered in
                // _previewTouches now and the preview sees both fingers. Pass-through touches were
                // never consumed, so the preview already tracks them.
                if (_oreGesture != null && touch.Index != _oreGesture.Touch)
                {
                    OreGesture abandoned = _oreGesture;
                    CancelOreGesture();
                    if (!abandoned.PassThrough) _previewTouches[abandoned.Touch] = abandoned.Last;
                    return false;
                }
                // A new gesture starts only when the preview has no touches of its own in
                // progress.
                return _previewTouches.Count == 0 && BeginOreGesture(touch.Index, touch.Position);
            case InputEventScreenTouch touch:
                return EndOreGesture(touch.Index, touch.Position);
            case InputEventScreenDrag drag:
                return MoveOreGesture(drag.Index, drag.Position);
            default: return false;
        }
    }

    private bool BeginOreGesture(int touch, Vector2 position)
    {
        CancelOreGesture();
        var gesture = new OreGesture { Touch = touch, Start = position, Last = position };
        int index = PickOre(position, out double pointer, out ResourceRegionEdge edge, touch >= 0);
        gesture.StartPointer = pointer;
        gesture.Index = index;
        gesture.Edge = edge;
        // Picks that hit nothing, or any pick outside manual mode, still create a gesture so the
        // release can toggle selection, but the events go on to the preview.
        gesture.PassThrough = index < 0 || _oreMode != ResourceRegionMode.Manual;
        if (!gesture.PassThrough)
        {
            gesture.Original = _oreList[index];
            // The snapshot is taken at press time, so the whole drag becomes one undo step on
            // release.
            gesture.Before = ResourcesSnapshot();
            if (index != _oreSelected) SelectOreRegion(index, true);
        }
        _oreGesture = gesture;
        return !gesture.PassThrough;
    }

    private bool MoveOreGesture(int touch, Vector2 position)
    {
        OreGesture gesture = _oreGesture;
        if (gesture == null || gesture.Touch != touch) return false;
        gesture.Last = position;
        if (gesture.PassThrough) return false;
        if (!gesture.Dragging)
        {
            // Movement under 8 scaled pixels counts as a tap, so small jitter neither edits
            // anything nor breaks history coalescing.
            if (position.DistanceTo(gesture.Start) < AppTheme.S(8)) return true;
            gesture.Dragging = true;
            _resourceHistory.BreakCoalescing();
        }
        CelestialBody body = OreBody();
        // The list may have shrunk since the press, so the index is checked before use.
        if (body == null || gesture.Index >= _oreList.Count) return true;
        Vec2D local = _oreOverlay.ToWorld(position);
        double current = Math.Atan2(local.Y, local.X);
        AuthoredResourceRegion region = _oreList[gesture.Index];
        // A move adds the wrapped pointer travel to the original centre. A resize takes the
        // original edge as centre ± half-width in radians and keeps the pointer's offset from it.
        // Example: centre 1.0 rad, width 60000 m and radius 600000 m put the end edge at 1.05;
        // grabbing at 1.04 and dragging to 1.10 moves the edge to 1.11.
        _oreList[gesture.Index] = gesture.Edge == ResourceRegionEdge.None
            ? ResourceRegionEditing.Moved(region, gesture.Original.Angle
                + GarleZa.Core.Colony.ResourceDeposits.Delta(gesture.StartPointer, current))
            : ResourceRegionEditing.Resized(region, body.Radius, gesture.Edge.Value, current
                + GarleZa.Core.Colony.ResourceDeposits.Delta(gesture.StartPointer,
                    gesture.Original.Angle + (gesture.Edge == ResourceRegionEdge.Start ? -1 : 1)
                        * gesture.Original.WidthMeters / (2d * body.Radius)));
        RefreshOreRowDetails();
        RefreshOreOverlay();
        return true;
    }

    private bool EndOreGesture(int touch, Vector2 position)
    {
        OreGesture gesture = _oreGesture;
        if (gesture == null || gesture.Touch != touch) return false;
        _oreGesture = null;
        bool tap = position.DistanceTo(gesture.Start) < AppTheme.S(8);
        if (gesture.PassThrough)
        {
            // A tap on a region outside manual mode toggles its selection; the release still
            // returns false so the preview can finish its own gesture.
            if (tap && gesture.Index >= 0)
                SelectOreRegion(gesture.Index == _oreSelected ? -1 : gesture.Index, true);
            return false;
        }
        if (!gesture.Dragging) return true;    // a plain tap selects; nothing was recorded
        // The undo entry and plan write happen only when the drag left the region different from
        // its starting state.
        if (gesture.Index < _oreList.Count && _oreList[gesture.Index] != gesture.Original)
        {
            _resourceHistory.Record(gesture.Before);
            RefreshResourceHistoryButtons();
            WriteOrePlan();
            RebuildOreList();
        }
        return true;
    }

    private void CancelOreGesture()
    {
        OreGesture gesture = _oreGesture;
        if (gesture == null) return;
        _oreGesture = null;
        // Only a claimed, dragged gesture can have changed the list, so only then is the original
        // written back and the views refreshed.
        if (!gesture.PassThrough && gesture.Dragging && gesture.Original != null
            && gesture.Index < _oreList.Count)
        {
            _oreList[gesture.Index] = gesture.Original;
            RefreshOreRowDetails();
            RefreshOreOverlay();
        }
    }

    // Pixel tolerance converts to angular/radial tolerance at the current zoom.
    private int PickOre(Vector2 position, out double pointer,
        out ResourceRegionEdge edge, bool touch = false)
    {
        edge = ResourceRegionEdge.None; pointer = 0;
        CelestialBody body = OreBody();
        if (body == null || _oreOverlay == null) return -1;
        double zoom = CurrentPreviewCamera().Zoom;
        if (!(zoom > 0) || !(body.Radius > 0)) return -1;
        Vec2D local = _oreOverlay.ToWorld(position);
        pointer = Math.Atan2(local.Y, local.X);
        // The selected region's handles take priority over everything else, but only in manual
        // mode.
        edge = _oreOverlay.PickSelectedHandle(position, touch);
        if (edge != ResourceRegionEdge.None && _oreMode == ResourceRegionMode.Manual) return _oreSelected;
        // The pixel pad is larger on mobile, and dividing by zoom turns pixels into world units.
        // Desktop example at scale 1: pad 8 and zoom 0.5 give a band from 16 below the surface to
        // 50 above it.
        float pad = AppTheme.S(AppTheme.IsMobile ? 20 : 8);
        double radius = body.SurfaceRadiusAt(pointer);
        double outer = (AppTheme.S(10) + pad + AppTheme.S(7)) / zoom;
        double inner = pad / zoom;
        double radial = local.Length;
        // Points outside that band around the local surface radius hit no region.
        if (radial < radius - inner || radial > radius + outer) return -1;
        CollectOreArcs(body);
        // Angular tolerance is the pad in radians, and every arc counts as at least 6 scaled
        // pixels wide so very narrow regions stay pickable.
        double angle = pad / zoom / body.Radius;
        double ring = AppTheme.S(6) / zoom / body.Radius;
        _orePickCenters.Clear(); _orePickHalves.Clear();
        foreach (OreRegionOverlay.Arc arc in _oreArcs)
        {
            _orePickCenters.Add(arc.Center);
            _orePickHalves.Add(Math.Max(arc.HalfRad, ring));
        }
        return ResourceRegionEditing.Pick(_orePickCenters, _orePickHalves, pointer, angle);
    }

    public void DevOpenOreRegions(string mode, int count)
    {
        SelectTab(ResourcesTab);
        // Deferred so the tab switch has run before the mode is applied.
        Callable.From(() => DevApplyOreMode(mode, count)).CallDeferred();
    }

    private void DevApplyOreMode(string mode, int count, int attempt = 0)
    {
        // Waits for the body, retrying on a timer of PreviewGroundLineFraction seconds up to 600
        // times, then proceeds even if the body never appeared.
        if (OreBody() == null && attempt < 600)
        {
            _host.GetTree().CreateTimer(PreviewGroundLineFraction).Timeout
                += () => DevApplyOreMode(mode, count, attempt + 1);
            return;
        }
        switch (mode)
        {
            case "manual":
                if (_oreMode != ResourceRegionMode.Manual || _oreList.Count == 0) CopyLayoutToManual();
                SelectOreRegion(_oreList.Count > 0 ? 0 : -1, true);
                break;
            case "authored":
                // Recorded before the list is replaced, so the fixed three-region example can be
                // undone.
                RecordResourceEdit();
                _oreMode = ResourceRegionMode.Manual;
                _oreList.Clear();
                _oreList.Add(new AuthoredResourceRegion(ResourceKind.Rare, 1, 120000, 3));
                _oreList.Add(new AuthoredResourceRegion(ResourceKind.Metal, 1.6, 60000, 2,
                    null, DepositDetection.DeepSpace));
                _oreList.Add(new AuthoredResourceRegion(ResourceKind.Fuel, 2.6, 30000, 1,
                    5));
                _oreSelected = -1;
                WriteOrePlan();
                Apply();
                SelectOreRegion(0, true);
                break;
            case "random":
                if (_oreMode != ResourceRegionMode.Manual) SetOreMode(ResourceRegionMode.Manual);
                // A count below 0 leaves the count unchanged; a new count is capped at 32 and
                // recorded as one undo step.
                if (count >= 0 && count != (_oreCount ?? -1))
                {
                    RecordResourceEdit();
                    _oreCount = Math.Min(count, 32);
                    WriteOrePlan();
                }
                break;
        }
        // Runs for every mode, including an unrecognised one.
        RebuildOreHost();
    }
}
