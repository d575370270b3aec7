/*
 * Turns a `GraphEdit` into a bare pan-and-zoom canvas. Mouse, touch, trackpad and pinch input are
 * sorted into panning, zooming, marquee selection and taps on empty space. The results go out
 * through delegate properties that the owner sets. Drag-and-drop is handed to those delegates too,
 * and the view scrolls on its own while a drag nears an edge. `_panning` and `_marqueeTracking`
 * are shared between the input handlers and `_Process`, which stays enabled only while a pan,
 * mouse marquee or GUI drag is active. A nested overlay draws a single arrow used as a snap guide.
 */
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

// Figma-style infinite canvas for program authoring. The chrome (the Zoom and
// Layout `GraphEdit` strip) is hidden: navigation is pan and mouse-wheel or
// gesture zoom within the graph's zoom limits. Blocks are positioned manually.
// `UserNavigated` latches once the player pans or zooms.
public partial class ProgramCanvas : GraphEdit
{
    /// <summary>
    /// One wheel notch multiplies the zoom by this and the opposite notch divides by it, so two
    /// notches up from 1.0 give 1.3225 before clamping. It is also the base for pan-gesture zoom.
    /// </summary>
    private const float ZoomStepFactor = 1.15f;
    /// <summary>
    /// A lone finger held at least this long before moving past the slop starts a touch marquee; a
    /// quicker move pans instead.
    /// </summary>
    private const ulong TouchLassoHoldMs = 250;
    /// <summary>
    /// Unscaled distance, always passed through `AppTheme.S` before comparing. Movement below it
    /// keeps a press counted as a tap and leaves a marquee unmoved.
    /// </summary>
    private const float TouchSlop = 6f;
    /// <summary>
    /// Set by a left or right mouse press or by a one-finger touch pan; `_Process` reads it to
    /// follow the mouse.
    /// </summary>
    private bool _panning;
    private Vector2 _leftPressAt;
    private bool _marqueeTracking;
    private bool _marqueeMoved;
    private Vector2 _marqueeStart;
    private Vector2 _marqueeCurrent;
    /// <summary>
    /// Lasso mode taken from the modifiers at press time; a mouse release combines it with the
    /// release-time mode.
    /// </summary>
    private BuilderLassoMode _marqueePressMode;
    private bool _marqueeByTouch;
    /// <summary>
    /// Index of a lone finger whose gesture is still undecided between tap, pan and lasso; -1 means
    /// none.
    /// </summary>
    private int _pendingTouchIndex = -1;
    private Vector2 _pendingTouchStart;
    private ulong _pendingTouchMs;
    /// <summary>
    /// Active touch points by index; a count of two or more switches to pinch handling.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, Vector2> _touches = new();
    private Vector2 _lastPointer;
    /// <summary>
    /// Pinch baseline: the start distance and zoom give the zoom ratio, and the last focal point
    /// gives the pan delta.
    /// </summary>
    private float _pinchStartDistance;
    private float _pinchStartZoom;
    private Vector2 _pinchLastFocal;
    /// <summary>
    /// Keeps `_Process` from cancelling the same drag more than once after it sees the left button
    /// up.
    /// </summary>
    private bool _programDragReleaseHandled;
    private SnapGuideOverlay _snapGuide;

    /// <summary>
    /// The callbacks are null-checked at each use, so when unset, drops are refused and the events
    /// are dropped. `KeyShortcut` returning true consumes the key.
    /// </summary>
    public System.Func<Vector2, Variant, bool> CanDropProgramData { get; set; }
    public System.Action<Vector2, Variant> DropProgramData { get; set; }
    public System.Action ProgramDragEnded { get; set; }
    public System.Action<Rect2, BuilderLassoMode> MarqueeCompleted { get; set; }
    public System.Action EmptyTapped { get; set; }
    public System.Func<InputEventKey, bool> KeyShortcut { get; set; }
    /// <summary>
    /// Set to true by `ZoomAround` and `PanBy` whenever they change the view; nothing in this class
    /// sets it back to false.
    /// </summary>
    public bool UserNavigated { get; set; }

    public override void _Ready()
    {
        // `GraphEdit` pads its content with a Zoom and Layout strip; Program
        // has no reason to zoom or rearrange through widgets. The blocks stay
        // freely positioned where the player put them.
        GetZoomHBox().Visible = false;
        // Both the menu strip and its parent container are hidden, so none of that chrome shows.
        var menuHBox = GetMenuHBox();
        menuHBox.Visible = false;
        if (menuHBox.GetParent() is Control parent)
        {
            parent.Visible = false;
        }

        MinimapEnabled = false;
        AddThemeStyleboxOverride("panel_focus", AppTheme.EmptyFocus());
        HideScrollChrome();

        // The guide sits on canvas layer 100, above the default layer. It ignores the mouse so it
        // never takes input from the blocks under it.
        var overlay = new CanvasLayer { Layer = 100 };
        AddChild(overlay);
        _snapGuide = new SnapGuideOverlay { MouseFilter = MouseFilterEnum.Ignore };
        _snapGuide.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        overlay.AddChild(_snapGuide);
        // Processing stays off until a pan, marquee or drag switches it on.
        SetProcess(false);
    }

    public override void _GuiInput(InputEvent inputEvent)
    {
        // Events that `PointerInput.IsEmulatedMouse` flags are consumed without handling, so they
        // reach neither the switch below nor `GraphEdit`.
        if (PointerInput.IsEmulatedMouse(inputEvent))
        {
            AcceptEvent();
            return;
        }
        if (inputEvent is InputEventKey key && (KeyShortcut?.Invoke(key) == true))
        {
            AcceptEvent();
            return;
        }
        // While a drag is active, a left-button or touch release cancels it here and is consumed.
        if (GetViewport().GuiIsDragging() && IsProgramDragRelease(inputEvent))
        {
            GetViewport().GuiCancelDrag();
            AcceptEvent();
            return;
        }

        switch (inputEvent)
        {
            case InputEventMouseButton mouse:
                HandleMouseButton(mouse);
                break;
            // Motion is only consumed here; the pan and the mouse marquee read the pointer
            // position in `_Process` instead.
            case InputEventMouseMotion when _marqueeTracking || _panning:
                AcceptEvent();
                break;
            case InputEventMagnifyGesture gesture when gesture.Factor > 0f:
                ZoomAround(GesturePosition(gesture), gesture.Factor);
                AcceptEvent();
                break;
            case InputEventPanGesture gesture:
                // A two-axis pan gesture zooms. A Delta.Y of -1 gives a factor of 1.15 and +1
                // gives about 0.87; factors within 0.0001 of 1 are skipped.
                float factor = Mathf.Pow(ZoomStepFactor, -gesture.Delta.Y);
                if (factor > 0f && Mathf.Abs(factor - 1f) > 0.0001f)
                    ZoomAround(GesturePosition(gesture), factor);
                AcceptEvent();
                break;
            case InputEventScreenTouch touch:
                HandleTouch(touch);
                break;
            case InputEventScreenDrag drag:
                HandleTouchDrag(drag);
                break;
        }
    }

    // A release while a drag is active cancels that drag explicitly, for mouse
    // and touch alike.
    private static bool IsProgramDragRelease(InputEvent inputEvent) =>
        inputEvent is InputEventMouseButton mouse
            ? mouse.ButtonIndex == MouseButton.Left && !mouse.Pressed
            : inputEvent is InputEventScreenTouch touch && !touch.Pressed;

    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        CanDropProgramData?.Invoke(atPosition, data) == true;

    public override void _DropData(Vector2 atPosition, Variant data) =>
        DropProgramData?.Invoke(atPosition, data);

    public override void _Notification(int what)
    {
        // Drag begin switches processing on for edge auto-scroll and release detection; drag end
        // switches it off and tells the owner.
        if (what == NotificationDragBegin)
        {
            _programDragReleaseHandled = false;
            SetProcess(true);
        }
        else if (what == NotificationDragEnd)
        {
            _programDragReleaseHandled = false;
            SetProcess(false);
            ProgramDragEnded?.Invoke();
        }
    }

    public override void _Process(double delta)
    {
        // Fallback release detection: if a GUI drag is still active with the left button up, it is
        // cancelled once.
        if (GetViewport().GuiIsDragging() && !_programDragReleaseHandled &&
            !Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _programDragReleaseHandled = true;
            GetViewport().GuiCancelDrag();
            return;
        }

        if (_panning || _marqueeTracking)
        {
            Vector2 pointer = GetLocalMousePosition();
            if (_panning && pointer != _lastPointer)
            {
                PanBy(pointer - _lastPointer);
                _lastPointer = pointer;
            }
            // A touch marquee is updated by `HandleTouchDrag`, not from the mouse position.
            if (_marqueeTracking && !_marqueeByTouch && pointer != _marqueeCurrent)
            {
                _marqueeCurrent = pointer;
                if (pointer.DistanceTo(_marqueeStart) >= AppTheme.S(TouchSlop))
                    _marqueeMoved = true;
                QueueRedraw();
            }
        }
        // With no drag running, processing turns itself off once neither a pan nor a marquee needs
        // it.
        if (!GetViewport().GuiIsDragging())
        {
            if (!_panning && !_marqueeTracking)
                SetProcess(false);
            return;
        }

        var local = GetLocalMousePosition();
        float margin = AppTheme.S(42f);
        var edge = Vector2.Zero;
        // Each axis gets a strength from -1 to 1 by how deep the pointer sits in the edge band.
        // With a margin of 42 and local.X at 21, edge.X is -0.5. A pointer outside the control
        // gives 0.
        if (local.X >= 0f && local.X < margin)
            edge.X = -((margin - local.X) / margin);
        else if (local.X <= Size.X && local.X > Size.X - margin)
            edge.X = (local.X - (Size.X - margin)) / margin;

        if (local.Y >= 0f && local.Y < margin)
            edge.Y = -((margin - local.Y) / margin);
        else if (local.Y <= Size.Y && local.Y > Size.Y - margin)
            edge.Y = (local.Y - (Size.Y - margin)) / margin;

        if (edge.IsZeroApprox())
            return;

        const float speed = 460f;
        // `PanBy` subtracts, so edge.X of -0.5 lowers `ScrollOffset.X` by 230 scaled pixels per
        // second and shows content further left.
        PanBy(-edge * AppTheme.S(speed) * (float)delta);
        // The content under a still pointer has moved, so `CanDropProgramData` is called again
        // with the current drag data; its result is discarded.
        CanDropProgramData?.Invoke(local, GetViewport().GuiGetDragData());
    }

    // Draws the marquee rectangle in the canvas's own space, so it is not
    // affected by pan and zoom.
    public override void _Draw()
    {
        if (_marqueeTracking && _marqueeMoved)
        {
            // Taking the min and max corners lets the rectangle grow up or left of the press
            // point.
            var min = new Vector2(Mathf.Min(_marqueeStart.X, _marqueeCurrent.X), Mathf.Min(_marqueeStart.Y, _marqueeCurrent.Y));
            var max = new Vector2(Mathf.Max(_marqueeStart.X, _marqueeCurrent.X), Mathf.Max(_marqueeStart.Y, _marqueeCurrent.Y));
            var rect = new Rect2(min, max - min);
            DrawRect(rect, AppTheme.WithA(AppTheme.Accent, 0.12f));
            DrawRect(rect, AppTheme.WithA(AppTheme.AccentBright, 0.9f), false, AppTheme.S(1.5f));
        }
    }

    /// <summary>
    /// Relies on `_Ready` having created `_snapGuide`, while `HideSnapGuide` allows it to be null.
    /// Both points are in global coordinates.
    /// </summary>
    public void ShowSnapGuide(Vector2 globalStart, Vector2 globalEnd) =>
        _snapGuide.ShowGuide(globalStart, globalEnd);

    public void HideSnapGuide() => _snapGuide?.HideGuide();

    private sealed partial class SnapGuideOverlay : Control
    {
        private bool _visible;
        private Vector2 _start;
        private Vector2 _end;

        public void ShowGuide(Vector2 globalStart, Vector2 globalEnd)
        {
            // Store the geometry in the overlay's own coordinates.
            Transform2D toOverlay = GetGlobalTransformWithCanvas().AffineInverse();
            _start = toOverlay * globalStart;
            _end = toOverlay * globalEnd;
            _visible = true;
            QueueRedraw();
        }

        public void HideGuide()
        {
            if (!_visible) return;
            _visible = false;
            QueueRedraw();
        }

        public override void _Draw()
        {
            if (!_visible) return;
            var color = AppTheme.WithA(AppTheme.AccentBright, 0.96f);
            float width = AppTheme.S(3f);
            var delta = _end - _start;
            float length = delta.Length();
            // A zero-length guide draws nothing, which also avoids dividing by zero below.
            if (length <= 0.000001f) return;
            var direction = delta / length;
            var normal = new Vector2(-direction.Y, direction.X);
            // The arrowhead is 12 scaled pixels but never more than half the line, so a 10-pixel
            // guide gets a 5-pixel head.
            float head = Mathf.Min(AppTheme.S(12f), length * 0.5f);
            float halfHead = AppTheme.S(7f);
            var headBase = _end - direction * head;
            DrawLine(_start, headBase, color, width, true);
            DrawColoredPolygon(new[] { _end, headBase + normal * halfHead, headBase - normal * halfHead }, color);
            DrawCircle(_start, AppTheme.S(4f), color);
        }
    }

    public void ZoomByAtCenter(float factor) =>
        ZoomAround(Size * 0.5f, factor);

    public void ResetZoomAtCenter()
    {
        // Dividing by the current zoom brings it back to 1, clamped to the limits; at Zoom 2 the
        // factor is 0.5.
        float factor = Zoom <= 0f ? 1f : 1f / Zoom;
        ZoomAround(Size * 0.5f, factor);
    }

    private void HandleMouseButton(InputEventMouseButton mouse)
    {
        // The middle button drives the marquee. Shift and Ctrl or Meta set the mode, both on press
        // and again on release.
        if (mouse.ButtonIndex == MouseButton.Middle)
        {
            var mode = BuilderLassoSelection.ModeFor(mouse.ShiftPressed, mouse.CtrlPressed || mouse.MetaPressed);
            if (mouse.Pressed)
            {
                BeginMarquee(mouse.Position, mode, byTouch: false);
                SetProcess(true);
            }
            else
            {
                _marqueeCurrent = mouse.Position;
                FinishMarquee(BuilderLassoSelection.Combine(_marqueePressMode, mode));
                // Processing stays on if a GUI drag still needs edge scrolling.
                if (!GetViewport().GuiIsDragging())
                    SetProcess(false);
            }
            AcceptEvent();
            return;
        }

        if (mouse.ButtonIndex == MouseButton.WheelUp && mouse.Pressed)
        {
            ZoomAround(mouse.Position, ZoomStepFactor);
            AcceptEvent();
            return;
        }
        if (mouse.ButtonIndex == MouseButton.WheelDown && mouse.Pressed)
        {
            ZoomAround(mouse.Position, 1f / ZoomStepFactor);
            AcceptEvent();
            return;
        }
        // Other buttons are left unaccepted, so they reach `GraphEdit`.
        if (mouse.ButtonIndex is not (MouseButton.Left or MouseButton.Right))
            return;

        if (mouse.ButtonIndex == MouseButton.Left)
        {
            if (mouse.Pressed)
            {
                _leftPressAt = mouse.Position;
            }
            else if (_panning)
            {
                // A left release counts as an empty tap only if the pointer stayed within the slop
                // and is not over a block.
                if (mouse.Position.DistanceTo(_leftPressAt) < AppTheme.S(TouchSlop) && !IsOverElement(mouse.Position))
                    EmptyTapped?.Invoke();
            }
        }

        // Both the left and right buttons pan while held; the release stops the pan.
        _panning = mouse.Pressed;
        _lastPointer = mouse.Position;
        SetProcess(mouse.Pressed || GetViewport().GuiIsDragging());
        AcceptEvent();
    }

    // True when the point lands on a visible graph element, so an empty canvas
    // can be told apart from blocks.
    private bool IsOverElement(Vector2 localPoint)
    {
        int count = GetChildCount();
        for (int i = 0; i < count; i++)
        {
            if (GetChild(i) is GraphElement element && element.Visible &&
                element.GetRect().HasPoint(localPoint))
                return true;
        }
        return false;
    }

    private void BeginMarquee(Vector2 at, BuilderLassoMode mode, bool byTouch)
    {
        // Nothing is drawn yet, because `_Draw` waits until `_marqueeMoved` is set.
        _marqueeTracking = true;
        _marqueeMoved = false;
        _marqueeByTouch = byTouch;
        _marqueePressMode = mode;
        _marqueeStart = at;
        _marqueeCurrent = at;
    }

    private void FinishMarquee(BuilderLassoMode mode)
    {
        // The rectangle is in the control's local coordinates, not graph coordinates. A marquee
        // that never moved reports nothing, and tracking is reset either way.
        if (_marqueeTracking && _marqueeMoved)
        {
            var min = new Vector2(Mathf.Min(_marqueeStart.X, _marqueeCurrent.X),
                Mathf.Min(_marqueeStart.Y, _marqueeCurrent.Y));
            var max = new Vector2(Mathf.Max(_marqueeStart.X, _marqueeCurrent.X),
                Mathf.Max(_marqueeStart.Y, _marqueeCurrent.Y));
            MarqueeCompleted?.Invoke(new Rect2(min, max - min), mode);
        }
        CancelMarquee();
    }

    private void CancelMarquee()
    {
        _marqueeTracking = false;
        _marqueeMoved = false;
        _marqueeByTouch = false;
        // The redraw erases any rectangle left on screen.
        QueueRedraw();
    }

    private void HideScrollChrome() => HideScrollChrome(this);

    private static void HideScrollChrome(Node node)
    {
        // Recurses through internal children too. Scroll bars are made transparent and
        // click-through rather than removed, so `ScrollOffset` still scrolls.
        foreach (Node child in node.GetChildren(true))
        {
            if (child is ScrollBar scrollBar)
            {
                scrollBar.MouseFilter = MouseFilterEnum.Ignore;
                scrollBar.Modulate = Colors.Transparent;
            }
            HideScrollChrome(child);
        }
    }

    private void HandleTouch(InputEventScreenTouch touch)
    {
        if (touch.Pressed)
        {
            // The first finger becomes pending, and `HandleTouchDrag` later decides between tap,
            // pan or lasso.
            _touches[touch.Index] = touch.Position;
            if (_touches.Count == 1)
            {
                _panning = false;
                _pendingTouchIndex = touch.Index;
                _pendingTouchStart = touch.Position;
                _pendingTouchMs = Time.GetTicksMsec();
                _lastPointer = touch.Position;
            }
            else
            {
                // A second finger ends any pending decision and touch marquee, and starts a pinch.
                _pendingTouchIndex = -1;
                if (_marqueeByTouch)
                    CancelMarquee();
                BeginPinch();
                _panning = false;
            }
            AcceptEvent();
            return;
        }

        // Lifting the only finger of a touch marquee completes it in the mode chosen at its start,
        // which is Replace.
        if (_marqueeByTouch && _touches.Count == 1)
        {
            _touches.Remove(touch.Index);
            _marqueeCurrent = touch.Position;
            FinishMarquee(_marqueePressMode);
            _pendingTouchIndex = -1;
            AcceptEvent();
            return;
        }

        // A tap needs the lifted finger to still be pending, meaning it never passed the slop, and
        // to be the only touch.
        bool wasTap = touch.Index == _pendingTouchIndex && _touches.Count == 1;
        if (touch.Index == _pendingTouchIndex)
            _pendingTouchIndex = -1;
        _touches.Remove(touch.Index);
        if (wasTap && !IsOverElement(touch.Position))
            EmptyTapped?.Invoke();
        // After a lift, two or more remaining fingers restart the pinch baseline. A single
        // remaining finger pans from its current position so the view does not jump.
        if (_touches.Count >= 2)
        {
            BeginPinch();
            _panning = false;
        }
        else if (_touches.Count == 1)
        {
            foreach (var position in _touches.Values)
            {
                _panning = true;
                _lastPointer = position;
                break;
            }
        }
        else
        {
            _panning = false;
        }
        AcceptEvent();
    }

    private void HandleTouchDrag(InputEventScreenDrag drag)
    {
        // Drags from fingers with no recorded press are ignored.
        if (!_touches.ContainsKey(drag.Index))
            return;
        _touches[drag.Index] = drag.Position;
        if (_touches.Count >= 2)
        {
            UpdatePinch();
        }
        else if (_marqueeByTouch)
        {
            _marqueeCurrent = drag.Position;
            if (_marqueeCurrent.DistanceTo(_marqueeStart) >= AppTheme.S(TouchSlop))
                _marqueeMoved = true;
            QueueRedraw();
        }
        else if (drag.Index == _pendingTouchIndex)
        {
            // The gesture is chosen once the slop is passed. For a press at 0 ms that passes 6
            // scaled pixels at 100 ms, it pans; at 300 ms it lassos from the press point. The
            // first pan step includes the slop distance, since `_lastPointer` is still the press
            // point.
            if (drag.Position.DistanceTo(_pendingTouchStart) >= AppTheme.S(TouchSlop))
            {
                _pendingTouchIndex = -1;
                if (Time.GetTicksMsec() - _pendingTouchMs >= TouchLassoHoldMs)
                {
                    BeginMarquee(_pendingTouchStart, BuilderLassoMode.Replace, byTouch: true);
                    _marqueeCurrent = drag.Position;
                    _marqueeMoved = true;
                    QueueRedraw();
                }
                else
                {
                    _panning = true;
                    PanBy(drag.Position - _lastPointer);
                    _lastPointer = drag.Position;
                }
            }
        }
        else if (_panning)
        {
            PanBy(drag.Position - _lastPointer);
            _lastPointer = drag.Position;
        }
        AcceptEvent();
    }

    private void BeginPinch()
    {
        if (!TryTouchPair(out var first, out var second))
            return;
        // The distance is floored at 1, so `UpdatePinch` never divides by zero.
        _pinchStartDistance = Mathf.Max(1f, first.DistanceTo(second));
        _pinchStartZoom = Zoom;
        _pinchLastFocal = (first + second) * 0.5f;
    }

    private void UpdatePinch()
    {
        if (!TryTouchPair(out var first, out var second))
            return;
        var focal = (first + second) * 0.5f;
        // Moving the midpoint pans the view, and the zoom then centres on the new midpoint.
        PanBy(focal - _pinchLastFocal);
        _pinchLastFocal = focal;
        float distance = Mathf.Max(1f, first.DistanceTo(second));
        // The zoom follows the total spread since the pinch began. With a start zoom of 1 at 100
        // px, a spread of 150 px targets 1.5; at a current zoom of 1.2 the factor is 1.25.
        float targetZoom = Mathf.Clamp(_pinchStartZoom * distance / _pinchStartDistance, ZoomMin, ZoomMax);
        ZoomAround(focal, targetZoom / Zoom);
    }

    private bool TryTouchPair(out Vector2 first, out Vector2 second)
    {
        first = Vector2.Zero;
        second = Vector2.Zero;
        int found = 0;
        // Takes the first two points in dictionary enumeration order.
        foreach (var position in _touches.Values)
        {
            if (found++ == 0)
                first = position;
            else
            {
                second = position;
                return true;
            }
        }
        return false;
    }

    private void ZoomAround(Vector2 screenPosition, float factor)
    {
        // Infinite, NaN and non-positive factors are ignored.
        if (!float.IsFinite(factor) || factor <= 0f)
            return;
        float previous = Zoom;
        float target = Mathf.Clamp(previous * factor, ZoomMin, ZoomMax);
        // At a zoom limit the call does nothing, so `UserNavigated` is not set.
        if (Mathf.IsEqualApprox(previous, target))
            return;

        UserNavigated = true;
        // Keeps the graph point under `screenPosition` fixed. With scroll (0,0), screen (100,100)
        // and zoom going from 1 to 1.15, the graph point is (100,100) and the new scroll is
        // (15,15).
        var graphPosition = (ScrollOffset + screenPosition) / previous;
        Zoom = target;
        ScrollOffset = graphPosition * target - screenPosition;
    }

    private Vector2 GesturePosition(InputEventGesture gesture)
    {
        var viewport = new Rect2(Vector2.Zero, Size);
        // A gesture reported outside the control zooms around its centre instead.
        return viewport.HasPoint(gesture.Position) ? gesture.Position : Size * 0.5f;
    }

    private void PanBy(Vector2 screenDelta)
    {
        if (screenDelta.IsZeroApprox())
            return;
        UserNavigated = true;
        // Subtracting makes a pointer moved right drag the content right with it.
        ScrollOffset -= screenDelta;
    }
}
