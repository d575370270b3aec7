using System;
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Scroll container that scrolls on a drag gesture, by touch or by mouse.
/// It reads InputEventScreenTouch, InputEventScreenDrag and left
/// InputEventMouseButton presses itself. A drag that reaches the scroll limit
/// carries the rest over to an enclosing scroller of the same axis. Motion
/// under the threshold is a tap, passed on to the children as usual.
/// </summary>
public partial class DragScroll : ScrollContainer
{
    const float DragThresholdPx = 10f;
    const float DragThresholdLogical = 8;
    /// <summary>
    /// The larger of the two applies. If AppTheme.S(8) returns 16 the threshold is 16; if it
    /// returns 6, the 10 px floor holds.
    /// </summary>
    static double DragThreshold => Math.Max(DragThresholdPx, AppTheme.S(DragThresholdLogical));
    /// <summary>
    /// Also scroll on a left-mouse-button drag, not only on touch. On by default.
    /// </summary>
    public bool MouseDragScroll { get; set; } = true;
    [Export] public bool Horizontal { get; set; }
    /// <summary>
    /// Draw no scrollbar (touch-friendly gesture scrollers).
    /// </summary>
    [Export] public bool HideBar { get; set; }
    /// <summary>
    /// Vertical: keep the scrollbar's space reserved even while nothing overflows.
    /// </summary>
    [Export] public bool ReserveBar { get; set; }

    public override void _Ready()
    {
        if (Horizontal)
        {
            VerticalScrollMode = ScrollMode.Disabled;
            HorizontalScrollMode = HideBar ? ScrollMode.ShowNever : ScrollMode.Auto;
            // Keys are created once; a repeated _Ready doesn't add a second pair.
            if (OverflowKeys && _keyBack is null)
                AddOverflowKeys();
        }
        else
        {
            HorizontalScrollMode = ScrollMode.Disabled;
            VerticalScrollMode = HideBar ? ScrollMode.ShowNever : ReserveBar ? ScrollMode.Reserve : ScrollMode.Auto;
        }
        MouseFilter = MouseFilterEnum.Pass;
    }

    /// <summary>
    /// Keep the scrollbar inside the padding: while the bar shows, the pad's right
    /// margin shrinks by the bar's width, and the bar–content gap is narrowed so
    /// the total text→bar gap stays `padding`px.
    /// </summary>
    public void KeepBarInPadding(MarginContainer pad, int padding)
    {
        var vBar = GetVScrollBar();
        // _barPad is null only before the first call, so repeated calls subscribe to
        // VisibilityChanged once.
        if (_barPad is null)
            vBar.VisibilityChanged += SyncBarPad;
        _barPad = pad;
        _barPadding = Math.Max(0, padding);
        int barWidth = Mathf.RoundToInt(vBar.GetCombinedMinimumSize().X);
        // Example: padding 12 and bar width 8 give gap 4, capped at the theme's gap. With padding
        // 4 and bar 8 the gap is 0.
        int gap = Math.Clamp(_barPadding - barWidth, 0, AppTheme.ScrollBarContentGapPx());
        AddThemeConstantOverride(BarGapConstant, gap);
        // Forces the next sync to write the margin, because the gap just changed even if the
        // resulting margin value matches.
        _barPadRight = -1;
        SyncBarPad();
    }

    static readonly StringName BarGapConstant = "scrollbar_v_separation";
    static readonly StringName MarginRightConstant = "margin_right";
    MarginContainer? _barPad;
    int _barPadding;
    int _barPadRight = -1;

    void SyncBarPad()
    {
        if (_barPad is null || !GodotObject.IsInstanceValid(_barPad))
            return;
        var vBar = GetVScrollBar();
        // With padding 12, bar 8 and gap 4, the margin is 0 while the bar shows and 12 when it is
        // hidden.
        int right = vBar.Visible
            ? Math.Max(0, _barPadding - Mathf.RoundToInt(vBar.GetCombinedMinimumSize().X)
                - GetThemeConstant(BarGapConstant))
            : _barPadding;
        // Skips re-applying an unchanged override on every visibility toggle.
        if (right == _barPadRight)
            return;
        _barPadRight = right;
        _barPad.AddThemeConstantOverride(MarginRightConstant, right);
    }

    /// <summary>
    /// -1 means no gesture; the mouse uses -2, so it never collides with a touch index.
    /// </summary>
    int _pointerId = -1;
    bool _pressed;
    bool _dragging;
    double _pressStart;
    double _last;
    // Sub-pixel-exact scroll target; the scroll position itself is an integer.
    double _scrollAccum;
    /// <summary>
    /// Non-null only while a press over this input was swallowed and focus waits for the release.
    /// </summary>
    Control? _pendingFocusEdit;
    DragScroll? _outer;
    bool _fingerMouse;
    int _pairedTouch = -1;
    bool _pairedTouchDragged;
    /// <summary>
    /// Pointer id used for the mouse; touch indices are never negative.
    /// </summary>
    const int MousePointer = -2;
    /// <summary>
    /// Controls in this group own presses over their rect: the gesture does not
    /// start there.
    /// </summary>
    public const string OptOutGroup = "drag_scroll_opt_out";
    /// <summary>
    /// Meta on a text input holding a Callable that receives a tap's position
    /// in the input's coordinates; returning true keeps focus off the input.
    /// </summary>
    public const string TapActionMeta = "drag_scroll_tap_action";

    static bool OptOutRegionHit(SceneTree tree, Vector2 viewportPos)
    {
        foreach (Node node in tree.GetNodesInGroup(OptOutGroup))
            // Only opt-out controls that are on screen and can take input count.
            if (node is Control c && c.IsInsideTree() && c.IsVisibleInTree()
                && UiModal.OwnsTopmostBlockingInput(c) && c.GetGlobalRect().HasPoint(viewportPos))
                return true;
        return false;
    }

    internal static bool ChildOwnsPress(Control scope, Vector2 viewportPos, bool mouse, bool finger)
    {
        var tree = scope.GetTree();
        if (tree is null)
            return false;
        // A slider's handle (or, for the mouse, its track) owns the press first.
        if (ScrollFriendlySlider.AnyHandleHit(tree, viewportPos)
            || (mouse && ScrollFriendlySlider.AnyTrackHit(tree, viewportPos)))
            return true;
        if (OptOutRegionHit(tree, viewportPos))
            return true;
        if (finger && TextEditTouchScroll.OwnsPress(tree, viewportPos))
            return true;
        // A press on a scrollbar belongs to the scrollbar.
        return ScrollBarHit(scope, viewportPos);
    }

    internal bool IsMouseDragging => _pressed && _dragging && _pointerId == MousePointer;

    void HandleDown(bool pressed, int pointerId, Vector2 viewportPos, bool fingerPress = false)
    {
        if (pressed)
        {
            // While a gesture is under way, further presses never start a second one. At most they
            // pair with it or are swallowed.
            if (_pressed)
            {
                // A second finger landing during a touch-emulated mouse gesture
                // rides that gesture instead of starting its own.
                if (_fingerMouse && pointerId != MousePointer && _pairedTouch < 0)
                    _pairedTouch = pointerId;
                // A further press on the text input awaiting focus is swallowed.
                if (_pendingFocusEdit is not null && HitTextInput(viewportPos) == _pendingFocusEdit)
                    GetViewport().SetInputAsHandled();
                return;
            }
            if (!PointInside(viewportPos))
                return;
            // Only the topmost control at the point may take the drag.
            if (!TouchOcclusion.IsTopmostAt(this, viewportPos))
                return;
            // Mouse rules apply to the mouse pointer. Finger rules apply to real touches and to
            // touch-emulated mouse presses.
            if (ChildOwnsPress(this, viewportPos, pointerId == MousePointer,
                    pointerId != MousePointer || fingerPress))
                return;
            // An inner same-axis scroller that overflows takes the press, so this one stays idle
            // and doesn't scroll alongside it.
            if (NestedScrollHit(this, pointerId, viewportPos))
                return;
            _pressed = true;
            _dragging = false;
            _pointerId = pointerId;
            // Only a touch-emulated mouse press can pair with a second finger.
            _fingerMouse = pointerId == MousePointer && fingerPress;
            _pairedTouch = -1;
            _pairedTouchDragged = false;
            _pressStart = Axis(viewportPos);
            _last = _pressStart;
            // Starting from the current position makes every later step relative to where the
            // press began.
            _scrollAccum = Horizontal ? ScrollHorizontal : ScrollVertical;
            _outer = EnclosingScroll(viewportPos);
            _pendingFocusEdit = HitTextInput(viewportPos);
            // Over a text input, hold the press until the release decides:
            // a drag scrolls, a tap hands the input focus.
            if (_pendingFocusEdit is not null)
                GetViewport().SetInputAsHandled();
        }
        else if (pointerId != MousePointer && pointerId == _pairedTouch)
        {
            // A paired second finger lifting: swallowed if the gesture dragged.
            if (_dragging || _pairedTouchDragged)
                GetViewport().SetInputAsHandled();
            _pairedTouch = -1;
            _pairedTouchDragged = false;
        }
        else if (pointerId == _pointerId)
        {
            // The release's own position decides: no motion event may have
            // arrived between the last move and lift.
            HandleMove(pointerId, Axis(viewportPos));
            var was = _pendingFocusEdit;
            bool wasDragging = _dragging;
            // A paired finger lifting later still sees whether this gesture dragged.
            _pairedTouchDragged = wasDragging;
            _pendingFocusEdit = null;
            _pressed = false;
            _dragging = false;
            _pointerId = -1;
            _outer = null;
            // A drag's release is marked handled, so controls underneath don't treat it as a
            // click.
            if (wasDragging)
                GetViewport().SetInputAsHandled();
            else if (was is not null && GodotObject.IsInstanceValid(was) && was.IsVisibleInTree())
            {
                GetViewport().SetInputAsHandled();
                // A tap action on the input gets the release position in the
                // input's coordinates; returning true keeps focus off the input.
                if (was.HasMeta(TapActionMeta)
                    && was.GetMeta(TapActionMeta).AsCallable()
                        .Call(viewportPos - was.GlobalPosition).AsBool())
                    return;
                // Deferred: the tap's own click still has to dispatch first.
                was.CallDeferred(Control.MethodName.GrabFocus);
            }
        }
    }

    void HandleMove(int pointerId, double axis)
    {
        // Motion from any pointer other than the one that started the gesture is ignored.
        if (!_pressed || pointerId != _pointerId)
            return;
        if (!_dragging && Math.Abs(axis - _pressStart) >= DragThreshold)
        {
            _dragging = true;
            // Listeners learn that the gesture became a drag.
            UserDragged?.Invoke();
            // Tell the subtree a scroll began, as the built-in drag does.
            PropagateNotification((int)NotificationScrollBegin);
        }
        // Re-sync the accumulator if something else moved the scroll position.
        if (_dragging)
        {
            int committed = Horizontal ? ScrollHorizontal : ScrollVertical;
            // Round-trip check: 100.4 rounds to the committed 100 and is kept. If code elsewhere
            // set the position to 150, the accumulator restarts from 150 instead of snapping back.
            if (committed != (int)Math.Round(_scrollAccum))
                _scrollAccum = committed;
            // Content follows the pointer: a finger moving up 3 px (axis falling) raises the
            // scroll value by 3.
            _scrollAccum += _last - axis;
            int want = (int)Math.Round(_scrollAccum);
            if (Horizontal)
                ScrollHorizontal = want;
            else
                ScrollVertical = want;
            int got = Horizontal ? ScrollHorizontal : ScrollVertical;
            // The container clamps the assignment: asking for 1005 when the end is 1000 leaves got
            // = 1000, so 5 px go to the outer scroller. The accumulator drops to the clamp so the
            // overshoot doesn't build up.
            if (got != want)
            {
                // A drag that reaches the limit carries the rest over to the
                // enclosing scroller of the same axis.
                _scrollAccum = got;
                if (_outer is not null && GodotObject.IsInstanceValid(_outer))
                    _outer.CarryOver(want - got);
            }
            GetViewport().SetInputAsHandled();
        }
        // _last advances on every move, including before the threshold is reached. So when
        // dragging starts, only the latest step scrolls, and the distance travelled up to the
        // threshold is never applied.
        _last = axis;
    }

    double Axis(Vector2 viewportPos) => Horizontal ? viewportPos.X : viewportPos.Y;

    /// <summary>
    /// A touch event handed through from a child that handles it first, so
    /// _Input does not see it. Returns whether the event ended up handled.
    /// </summary>
    internal bool HandleChildTouch(InputEvent input)
    {
        if (!CanReceiveInput())
        {
            CancelGesture();
            return false;
        }
        if (input is InputEventScreenTouch touch)
            HandleDown(touch.Pressed, touch.Index, touch.Position);
        else if (input is InputEventScreenDrag drag)
            HandleMove(drag.Index, Axis(drag.Position));
        // Reports the viewport's handled flag, whichever step set it.
        return GetViewport().IsInputHandled();
    }

    /// <summary>
    /// Touch presses, touch drags and left-mouse presses drive the gesture while
    /// this scroller can receive input; otherwise any gesture is cancelled.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (!CanReceiveInput())
        {
            CancelGesture();
            return;
        }
        if (@event is InputEventScreenTouch { Index: var pointerId } touch)
            HandleDown(touch.Pressed, pointerId, touch.Position);
        else if (@event is InputEventScreenDrag { Index: var dragIndex } drag)
            HandleMove(dragIndex, Axis(drag.Position));
        // Left mouse button: a touch-emulated press is flagged as a finger press.
        else if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse
                 && MouseDragScroll)
            HandleDown(mouse.Pressed, MousePointer, mouse.Position, PointerInput.IsEmulatedMouse(mouse));
    }

    /// <summary>
    /// Follows a mouse gesture by polling, so motion and a release this control
    /// never receives as events still move and end it.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_pressed)
            return;
        // Lost the ability to take input mid-gesture: end the gesture.
        if (!CanReceiveInput())
        {
            CancelGesture();
            return;
        }
        if (_pointerId != MousePointer)
            return;
        // A release that never arrives as an event still ends the gesture here, at the current
        // mouse position.
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
            HandleDown(false, MousePointer, GetGlobalMousePosition());
        else
            HandleMove(MousePointer, Axis(GetGlobalMousePosition()));
    }

    /// <summary>Actually on screen and interceptable — the _Input gate, factored out.</summary>
    bool CanReceiveInput()
        => DragEnabled && !SwipeBack.Claimed && IsVisibleInTree() && UiModal.OwnsTopmostBlockingInput(this);
    /// <summary>Turns the drag gesture on or off.</summary>
    public bool DragEnabled { get; set; } = true;
    public event Action? UserDragged;

    bool PointInside(Vector2 viewportPos)
        => CanReceiveInput() && GetGlobalRect().HasPoint(viewportPos);

    /// <summary>
    /// Ends any gesture under way, without scrolling or handing over focus.
    /// </summary>
    void CancelGesture()
    {
        _pressed = false;
        _dragging = false;
        _pointerId = -1;
        _pendingFocusEdit = null;
        _outer = null;
        _fingerMouse = false;
        _pairedTouch = -1;
        _pairedTouchDragged = false;
    }

    public override void _Notification(int what)
    {
        // A tree exit or visibility change mid-gesture would otherwise leave _pressed set, and
        // _Process would keep polling.
        if (what == (int)NotificationExitTree || what == (int)NotificationVisibilityChanged)
            CancelGesture();
        // Overflow keys track the scrollbar's range (Changed) and the container's
        // layout (sort children) — reposition on both.
        if (what == (int)NotificationSortChildren)
            SyncOverflowKeys();
        base._Notification(what);
    }

    DragScroll? EnclosingScroll(Vector2 viewportPos)
    {
        for (Node? node = GetParent(); node is not null; node = node.GetParent())
            if (node is DragScroll scroll && scroll.Horizontal == Horizontal)
                return scroll.PointInside(viewportPos) ? scroll : null;
        return null;
    }

    internal void CarryOver(int pixels)
    {
        // An outer scroller running its own gesture ignores carried pixels, so two gestures never
        // drive it at once.
        if (_pressed || !CanReceiveInput())
            return;
        if (Horizontal)
            ScrollHorizontal += pixels;
        else
            ScrollVertical += pixels;
    }

    /// <summary>
    /// Scroll horizontally just far enough to bring <paramref name="target"/> into
    /// view, clear of the overflow keys; <paramref name="from"/> is the starting
    /// position (the current one by default).
    /// </summary>
    public void RevealHorizontal(Control target, int? from = null)
    {
        if (!GodotObject.IsInstanceValid(target) || !target.IsInsideTree())
            return;
        // Keep the key affordances clear of the target edge: the scroll range ends
        // where the buttons' slots begin (nothing scrolls behind them), so an edge
        // target has to stop one slot short to land visibly inside the content.
        float keySlot = OverflowKeys ? OverflowKeySlotWidth : 0f;
        // Content coordinates: with the container at x 100, the target at 350 and scroll 200,
        // start is 450.
        float start = target.GetGlobalRect().Position.X - GetGlobalRect().Position.X
            + ScrollHorizontal;
        float end = start + target.Size.X;
        float desired = from ?? ScrollHorizontal;
        // Example: slot 44, width 300, current 200, target 220–320. Since 220 − 44 = 176 < 200, it
        // scrolls back to 176.
        if (start - keySlot < desired)
            desired = start - keySlot;
        else if (end + keySlot > desired + Size.X)
            desired = end + keySlot - Size.X;
        // The target is fully in view even past the leading slot: that margin is
        // redundant, so land flush instead.
        if (desired < keySlot && end + keySlot <= Size.X)
            desired = 0;
        // Never negative, because a leading slot can push desired below 0.
        ScrollHorizontal = Math.Max(0, Mathf.RoundToInt(desired));
    }

    bool Overflows
        => (Horizontal ? GetHScrollBar() : (ScrollBar)GetVScrollBar()) is var bar
            && bar.MaxValue - bar.Page > OverflowSlackPx;
    /// <summary>Sub-pixel jitter must not raise overflow keys that scroll nothing.</summary>
    const double OverflowSlackPx = 0.5;
    /// <summary>
    /// Horizontal: show previous/next keys over the edges that still have content
    /// beyond them.
    /// </summary>
    [Export] public bool OverflowKeys { get; set; }
    /// <summary>
    /// The widths of the overflow-key edge slots currently shown; hosted content that
    /// sizes against the scroll range must reserve them.
    /// </summary>
    public float OverflowSlotStart => _keyBack is { Visible: true } k ? k.Size.X : 0f;
    public float OverflowSlotEnd => _keyForward is { Visible: true } k ? k.Size.X : 0f;
    /// <summary>The key column's width.</summary>
    public static float OverflowKeySlotWidth => AppTheme.TouchMin(new Vector2(OverflowKeyWidth, 0)).X;

    const float OverflowKeyWidth = 24;
    const int OverflowKeyGlyph = 11;
    /// <summary>Fraction of the visible length one key press scrolls.</summary>
    const float OverflowKeyStep = 0.6f;
    Button? _keyBack;
    Button? _keyForward;

    void AddOverflowKeys()
    {
        _keyBack = OverflowKey(LucideIcons.ChevronLeft, -1, Loc.T("Scroll left"));
        _keyForward = OverflowKey(LucideIcons.ChevronRight, 1, Loc.T("Scroll right"));
        HScrollBar bar = GetHScrollBar();
        bar.Changed += SyncOverflowKeys;
        // Scrolling changes which edges have content beyond them, so every value change re-syncs.
        bar.ValueChanged += _ => SyncOverflowKeys();
        SyncOverflowKeys();
    }

    Button OverflowKey(string glyph, int direction, string tooltip)
    {
        var key = new Button { TooltipText = tooltip, Visible = false, Text = glyph };
        EditorTopBarChrome.StyleIconButton(key, AppTheme.TextDim, OverflowKeyGlyph, OverflowKeyWidth, false);
        // A clear box with a keyline on its inner side separates the key from the
        // content it sits over.
        var box = OverflowKeyBox(direction);
        // The same box for every state keeps the key's frame constant; only the glyph colour
        // changes.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            UiThemeBinding.AddUiStyleboxOverride(key, state, box);
        UiThemeBinding.AddUiColorOverride(key, "font_color", AppTheme.TextDim);
        UiThemeBinding.AddUiColorOverride(key, "font_hover_color", AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(key, "font_pressed_color", AppTheme.Accent);
        UiThemeBinding.AddUiColorOverride(key, "font_hover_pressed_color", AppTheme.Accent);
        key.CustomMinimumSize = new Vector2(OverflowKeySlotWidth, 0);
        key.SizeFlagsVertical = SizeFlags.Fill;
        // Added as an internal child, so plain GetChildren() calls, such as the nested-scroll and
        // text-input searches, don't see the keys.
        AddChild(key, false, InternalMode.Back);
        key.Pressed += () => ScrollHorizontal +=
            direction * Math.Max(1, Mathf.RoundToInt(Size.X * OverflowKeyStep));
        return key;
    }

    static UiStyleBox OverflowKeyBox(int direction)
    {
        int border = Math.Max(1, Mathf.RoundToInt(AppTheme.S(1)));
        return new UiStyleBox
        {
            BgColor = AppTheme.WithA(AppTheme.Surface, 0f),
            BorderColor = AppTheme.EdgeColor(0.14f, 0.2f),
            BorderWidthLeft = direction > 0 ? border : 0,
            BorderWidthRight = direction < 0 ? border : 0,
            ExpandMarginTop = -AppTheme.S(8f),
            ExpandMarginBottom = -AppTheme.S(8f),
        };
    }

    void SyncOverflowKeys()
    {
        if (_keyBack is null || _keyForward is null)
            return;
        var bar = GetHScrollBar();
        // Before layout gives a width and page, neither key shows.
        bool overflows = Size.X > 0 && bar.Page > 0;
        bool hasBack = overflows && bar.Value > OverflowSlackPx;
        // Max 1000 and page 300: at value 699.6 the forward key hides, at 699.4 it shows.
        bool hasForward = overflows && bar.Value < bar.MaxValue - bar.Page - OverflowSlackPx;
        if (_keyBack.Visible != hasBack)
            _keyBack.Visible = hasBack;
        if (_keyForward.Visible != hasForward)
            _keyForward.Visible = hasForward;
        PlaceOverflowKeys();
    }

    void PlaceOverflowKeys()
    {
        if (_keyBack is null || _keyForward is null)
            return;
        // One slot width, read from the back key, places both keys.
        float slot = _keyBack.GetCombinedMinimumSize().X;
        float height = Size.Y;
        var back = new Rect2(0, 0, slot, height);
        // Clamped to 0 so the forward key never sits at a negative x when the scroller is narrower
        // than a slot.
        var forward = new Rect2(Mathf.Max(0, Size.X - slot), 0, slot, height);
        // Assign only on change: each assignment re-lays the key out.
        if (_keyBack.Position != back.Position || _keyBack.Size != back.Size)
        {
            _keyBack.Position = back.Position;
            _keyBack.Size = back.Size;
        }
        if (_keyForward.Position != forward.Position || _keyForward.Size != forward.Size)
        {
            _keyForward.Position = forward.Position;
            _keyForward.Size = forward.Size;
        }
    }

    Control? HitTextInput(Vector2 viewportPos)
        => !PointInside(viewportPos) ? null : FindTextInput(this, viewportPos);

    /// <summary>
    /// A nested DragScroll of the same axis that overflows and lies under the point
    /// claims the press (for the mouse only if it takes mouse drags itself).
    /// </summary>
    bool NestedScrollHit(Node node, int pointerId, Vector2 viewportPos)
    {
        foreach (Node child in node.GetChildren())
        {
            // Hidden subtrees are skipped entirely.
            if (child is CanvasItem c && !c.IsVisibleInTree())
                continue;
            if (child is DragScroll s && s.Horizontal == Horizontal
                && (pointerId != MousePointer || s.MouseDragScroll)
                && s.Overflows && s.PointInside(viewportPos))
                return true;
            // Also descends into non-matching scrollers, so a matching one nested deeper still
            // claims the press.
            if (NestedScrollHit(child, pointerId, viewportPos))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A press on any visible, mouse-accepting ScrollBar in the subtree (internal
    /// children included) owns it.
    /// </summary>
    static bool ScrollBarHit(Node node, Vector2 viewportPos)
    {
        foreach (Node child in node.GetChildren(true))
        {
            if (child is CanvasItem c && !c.IsVisibleInTree())
                continue;
            if (child is ScrollBar bar && bar.MouseFilter != MouseFilterEnum.Ignore
                && bar.GetGlobalRect().HasPoint(viewportPos))
                return true;
            if (ScrollBarHit(child, viewportPos))
                return true;
        }
        return false;
    }

    /// <summary>
    /// First visible, unfocused text input under the point, depth first; a text
    /// input's own children are not searched.
    /// </summary>
    static Control? FindTextInput(Node node, Vector2 viewportPos)
    {
        if (node is CanvasItem c && !c.IsVisibleInTree())
            return null;
        // A focused input is skipped. A tap on a field that already has focus is therefore not
        // held back, and reaches the field at once.
        if (node is LineEdit or TextEdit)
        {
            var edit = (Control)node;
            return edit.GetGlobalRect().HasPoint(viewportPos)
                && !edit.HasFocus() && edit.MouseFilter != MouseFilterEnum.Ignore
                ? edit
                : null;
        }
        foreach (Node child in node.GetChildren())
            if (FindTextInput(child, viewportPos) is { } hit)
                return hit;
        return null;
    }
}
