/*
 * A horizontal slider that does not move its value on mouse wheel input: a wheel press is turned
 * into a scroll offset on the nearest ancestor ScrollContainer and then accepted. A touch drag
 * starts only when the press lands near the current handle, so touches elsewhere on the track are
 * left unaccepted and do not reach the base slider. Touch state is one tracked index plus a
 * dragging flag: drag events with that index set the value, while release, leaving the tree or a
 * visibility change clear it. GestureStarted and GestureEnded wrap mouse drags (through the base
 * DragStarted/DragEnded), touch drags and EditExact calls. Each instance joins a group on entering
 * the tree, so the static AnyHandleHit and AnyTrackHit can hit-test all of them against one
 * viewport position.
 */
using System;
using Godot;
namespace GarleZa.UI;
/// <summary>
/// An HSlider the containing scroll's wheel passes through while the drag grabber stays usable.
/// </summary>
public partial class ScrollFriendlySlider : HSlider
{
    private const string GroupName = "scroll_friendly_sliders";
    private const int MouseWheelPixels = 64;
    private const double MinHandleHitPadPx = 18.0;
    private const double PreferredHandleHitPadPx = 24.0;

    private bool _touchDragging;
    /// <summary>
    /// -1 means no touch is tracked; screen drag events are matched against this index.
    /// </summary>
    private int _touchIndex = -1;

    public event System.Action? GestureStarted;

    public event System.Action? GestureEnded;

    public ScrollFriendlySlider()
    {
        // With focus mode None the slider never takes keyboard focus.
        FocusMode = FocusModeEnum.None;
        DragStarted += () => GestureStarted?.Invoke();
        // The bool argument of DragEnded is ignored, so mouse drags raise the same pair of events
        // as touch drags.
        DragEnded += _ => GestureEnded?.Invoke();
    }

    /// Edit this slider's own value/min/max as a gesture — notifies the gesture listener, and always clears it even if the edit throws.
    public void EditExact(System.Action edit)
    {
        GestureStarted?.Invoke();
        try { edit(); }
        finally { GestureEnded?.Invoke(); }
    }

    public override void _EnterTree()
        => AddToGroup(GroupName);

    public override void _GuiInput(InputEvent @event)
    {
        // Only presses of the four wheel buttons are intercepted here; wheel releases and other
        // buttons reach base._GuiInput.
        if (@event is InputEventMouseButton { Pressed: true } mb && IsWheelButton(mb.ButtonIndex))
        {
            // Pass the wheel through so the containing scroll still works.
            ForwardWheelToScroll(mb);
            AcceptEvent();
            return;
        }
        // Every touch event returns here without reaching the base slider, whether it was accepted
        // or not.
        if (@event is InputEventScreenTouch touch)
        {
            if (HandleTouch(touch))
                AcceptEvent();
            return;
        }
        // Drags from any other finger fall through to base._GuiInput.
        if (@event is InputEventScreenDrag drag && drag.Index == _touchIndex)
        {
            SetValueFromLocalPosition(drag.Position);
            AcceptEvent();
            return;
        }
        base._GuiInput(@event);
    }

    public override void _Notification(int what)
    {
        // Any tracked touch is dropped here, and GestureEnded is raised on these notifications
        // even when no gesture is running, so a listener can get it without a matching
        // GestureStarted.
        if (what == NotificationExitTree || what == NotificationVisibilityChanged)
        {
            _touchIndex = -1;
            _touchDragging = false;
            GestureEnded?.Invoke();
        }
        base._Notification(what);
    }

    /// Whether the handle of any editable, visible slider sits under `viewportPos`.
    public static bool AnyHandleHit(SceneTree? tree, Vector2 viewportPos)
    {
        if (tree is null) return false;
        foreach (Node node in tree.GetNodesInGroup(GroupName))
        {
            if (node is not ScrollFriendlySlider slider)
                continue;
            if (!slider.IsInsideTree() || !slider.IsVisibleInTree() || !slider.Editable)
                continue;
            // Sliders for which UiModal.OwnsTopmostBlockingInput returns false are skipped, as are
            // hidden or non-editable ones.
            if (!UiModal.OwnsTopmostBlockingInput(slider))
                continue;
            if (slider.IsHandleHitAtViewportPosition(viewportPos))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Same filters as AnyHandleHit, but the test is the slider's whole global rect rather than the
    /// padded band around the handle.
    /// </summary>
    public static bool AnyTrackHit(SceneTree? tree, Vector2 viewportPos)
    {
        if (tree is null) return false;
        foreach (Node node in tree.GetNodesInGroup(GroupName))
        {
            if (node is not ScrollFriendlySlider slider)
                continue;
            if (!slider.IsInsideTree() || !slider.IsVisibleInTree() || !slider.Editable)
                continue;
            if (!UiModal.OwnsTopmostBlockingInput(slider))
                continue;
            if (slider.GetGlobalRect().HasPoint(viewportPos))
                return true;
        }
        return false;
    }

    public bool IsHandleHitAtViewportPosition(Vector2 viewportPos)
    {
        // Viewport coordinates are mapped into local space with the inverse of the
        // canvas-inclusive global transform.
        Transform2D inverse = GetGlobalTransformWithCanvas().AffineInverse();
        return IsHandleHitAtLocalPosition(inverse * viewportPos);
    }

    private bool IsHandleHitAtLocalPosition(Vector2 position)
    {
        Rect2 rect = new(Vector2.Zero, Size);
        // A control 1 px or smaller on either axis never counts as a hit.
        if (rect.Size.X <= 1f || rect.Size.Y <= 1f)
            return false;
        // The hit area is the control rect grown by the pad on every side, then narrowed to ±pad
        // around the handle's x.
        double handleHitPad = HandleHitPad();
        Rect2 hitRect = new(
            rect.Position - new Vector2((float)handleHitPad, (float)handleHitPad),
            rect.Size + new Vector2((float)(handleHitPad * 2), (float)(handleHitPad * 2)));
        if (!hitRect.HasPoint(position))
            return false;

        double range = MaxValue - MinValue;
        // Example: Min 0, Max 100, Value 25 on a 200 px track gives ratio 0.25 and handleX 50;
        // with a pad of 24, x from 26 to 74 hits. A zero or negative range puts the handle at the
        // left edge.
        double ratio = range <= 0d ? 0d : (Value - MinValue) / range;
        ratio = System.Math.Clamp(ratio, 0d, 1d);
        float handleX = rect.Position.X + rect.Size.X * (float)ratio;
        return System.Math.Abs(position.X - handleX) <= handleHitPad;
    }

    private bool HandleTouch(InputEventScreenTouch touch)
    {
        if (touch.Pressed)
        {
            // A further press during a drag is accepted but does not change which touch is
            // tracked.
            if (_touchDragging)
                return true;
            if (!Editable || !IsHandleHitAtLocalPosition(touch.Position))
                return false;
            _touchIndex = touch.Index;
            _touchDragging = true;
            GestureStarted?.Invoke();
            SetValueFromLocalPosition(touch.Position);
            return true;
        }
        // Releases from any untracked touch are not accepted.
        if (touch.Index != _touchIndex)
            return false;
        _touchIndex = -1;
        _touchDragging = false;
        GestureEnded?.Invoke();
        return true;
    }

    private void SetValueFromLocalPosition(Vector2 position)
    {
        if (Size.X <= 1f)
            return;
        // Example: width 200 and x 60 give ratio 0.3. With Min 0, Max 10 and Step 1 that is 3.
        float ratio = position.X / Size.X;
        ratio = Mathf.Clamp(ratio, 0f, 1f);
        double next = MinValue + (MaxValue - MinValue) * ratio;
        if (Step > 0d)
            next = MinValue + System.Math.Round((next - MinValue) / Step) * Step;
        Value = System.Math.Clamp(next, MinValue, MaxValue);
    }

    private double HandleHitPad()
        => System.Math.Max(MinHandleHitPadPx, AppTheme.S(PreferredHandleHitPadPx));

    private static bool IsWheelButton(MouseButton button)
        => button is MouseButton.WheelUp or MouseButton.WheelDown
            or MouseButton.WheelLeft or MouseButton.WheelRight;

    private void ForwardWheelToScroll(InputEventMouseButton mb)
    {
        ScrollContainer? scroll = NearestScrollContainer();
        if (scroll is null)
            return;
        // The step is AppTheme.S of 64 pixels times the event Factor, with the factor floored at
        // 0.25, then rounded. For example, if S returns 64 and Factor is 0, the step is 16.
        int step = Mathf.RoundToInt(AppTheme.S((float)MouseWheelPixels) *
            (float)System.Math.Max(0.25, mb.Factor));
        switch (mb.ButtonIndex)
        {
            case MouseButton.WheelUp:
                scroll.ScrollVertical -= step;
                break;
            case MouseButton.WheelDown:
                scroll.ScrollVertical += step;
                break;
            case MouseButton.WheelLeft:
                scroll.ScrollHorizontal -= step;
                break;
            case MouseButton.WheelRight:
                scroll.ScrollHorizontal += step;
                break;
        }
    }

    private ScrollContainer? NearestScrollContainer()
    {
        // The search walks upward from the parent, and the first ScrollContainer found wins. With
        // none found, the wheel event is still accepted but has no effect.
        for (Node? n = GetParent(); n is not null; n = n.GetParent())
            if (n is ScrollContainer sc)
                return sc;
        return null;
    }
}
