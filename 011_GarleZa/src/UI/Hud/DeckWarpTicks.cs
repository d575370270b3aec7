using System;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Engine;

namespace GarleZa.UI.Hud;

/// <summary>The warp throttle's scale: one notch per tier, the current tier tallest. Flat ticks on
/// the rail, no knob, no glow. Major milestone tiers tick taller, the current tier turns amber while
/// capped, and a selection past the flight's cap (the dim locked ticks) flashes them amber and
/// reports back once per crossing. Interactive switches pointer input on: a press or drag maps x
/// straight to the nearest tier, the wheel steps tiers, and hover lifts a notch in cyan as a
/// preview (suppressed mid-drag).</summary>
public partial class DeckWarpTicks : Control, ITouchHitArea
{
    private const float TickPitch = 3f;          // native px between tick lefts
    private const float InteractivePitch = 4f;   // wider while the ladder takes pointer input
    private const float TickHeight = 6f;         // native height of a selectable tick
    private const float LockedHeight = 3f;       // ticks past the cap — a dim fixed mark
    private const float MajorExtra = 4f;         // milestone tiers tick taller
    private const float HoverHeight = 20f;       // a hovered notch (interactive) — taller for the wider pitch
    private const float CurrentHeight = 20f;     // the current tier — full height, most luminous
    private const float LeadInset = 8f;          // native px before the first tick while interactive
    private const float HitGrowX = 4f;           // native px the hover target extends right past the last tick
    private const double CapFlashSeconds = 0.6;  // the flight's-warp-cap flash when demand reaches past it
    private const int MaxTicks = 40;             // most tiers the ladder draws

    private int _count = 1;
    private int _index;
    private int _cap;
    private bool _capped;
    private ulong _majors;
    private bool _interactive;
    private int _hover = -1;
    private bool _dragging;
    private int _lastPicked = -1;
    private bool _pastCapReported;
    private double _capFlash;
    private float _wheel;
    private int _touchIndex = -1;
    private readonly MouseDrag _mouseDrag = new();
    private float _hitGrowY;
    private float _pressOriginX;

    /// <summary>Lets a pick through? The throttle checks its gesture arbiter — claimed by another
    /// gesture in progress, the press does nothing here.</summary>
    public Func<bool> BeginPick { get; set; }

    /// <summary>Requests a tier (already the nearest selectable — cap or below) through the throttle's
    /// debounced slew; the throttle echoes the reconciled tier back through SetLadder.</summary>
    public Action<int> PickTier { get; set; }

    /// <summary>The user reached past the flight's cap.</summary>
    public Action PickedPastCap { get; set; }

    /// <summary>Whole wheel steps taken over the ladder.</summary>
    public Action<int> WheelSteps { get; set; }

    /// <summary>Formats the hover tooltip for a tier.</summary>
    public Func<int, string> TooltipFor { get; set; }

    public bool Interactive
    {
        get => _interactive;
        set
        {
            if (_interactive == value) return;
            _interactive = value;
            MouseFilter = value ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            MouseDefaultCursorShape = value ? CursorShape.PointingHand : CursorShape.Arrow;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// <summary>Native px the hit target grows vertically each way beyond the ticks, for an
    /// easier-to-hit scale that still draws just the ticks. Doesn't change the minimum size.</summary>
    public float HitGrowY
    {
        get => _hitGrowY;
        // Negative values clamp to zero, so the hit target never shrinks inside the drawn row.
        set => _hitGrowY = Mathf.Max(0f, value);
    }

    /// <summary>Native px floor for the row height, or <=0 for none (the tallest tick then sets
    /// it).</summary>
    public float RowHeight { get; set; }

    public override void _Ready()
    {
        MouseFilter = _interactive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // the cap flash expires on its own clock (no event fires at the end of the fade) — _Process
        // runs only then and while a drag is live, never a per-frame callback otherwise
        SetProcess(false);
    }

    /// <summary>
    /// Subscribing and unsubscribing are paired with tree entry and exit, so a detached control
    /// gets no theme callbacks.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;

    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        UpdateMinimumSize();
        QueueRedraw();
    }

    public void SetLadder(int count, int index, int cap, bool capped, ulong majors)
    {
        // Count stays within 1..40, which keeps count - 1 from going negative. For example, count
        // 50 with index 45 becomes 40 and 39.
        count = Mathf.Clamp(count, 1, MaxTicks);
        index = Mathf.Clamp(index, 0, count - 1);
        cap = Mathf.Clamp(cap, 0, count - 1);
        // The comparison runs after clamping, so repeated out-of-range input that clamps to the
        // same state causes no redraw.
        if (count == _count && index == _index && cap == _cap && capped == _capped && majors == _majors) return;
        var widthChanged = count != _count;
        _count = count;
        _index = index;
        _cap = cap;
        _capped = capped;
        _majors = majors;
        if (widthChanged) UpdateMinimumSize();
        QueueRedraw();
    }

    private float Pitch => AppTheme.Deck.S(_interactive ? InteractivePitch : TickPitch);
    private float Pad => _interactive ? AppTheme.Deck.S(LeadInset) : 0f;

    /// <summary>
    /// Width is pitch × (count - 1) plus one tick width plus the lead inset. At scale 1 with a
    /// hairline of 1, ten non-interactive ticks give 3 × 9 + 2 = 29 px.
    /// </summary>
    public override Vector2 _GetMinimumSize() => new(
        Mathf.Ceil(Pitch * (_count - 1) + AppTheme.Deck.Hairline * 2f + Pad),
        Mathf.Ceil(Mathf.Max(AppTheme.Deck.S(CurrentHeight), RowHeight)));

    /// <summary>
    /// The target extends _hitGrowY above and below the row, and HitGrowX past the right edge while
    /// interactive.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => new Rect2(0f, -_hitGrowY,
        Size.X + (_interactive ? AppTheme.Deck.S(HitGrowX) : 0f), Size.Y + 2f * _hitGrowY).HasPoint(point);

    // the touch hit test shares _HasPoint, grown target included
    bool ITouchHitArea.HitsLocal(Vector2 local) => _HasPoint(local);

    /// <summary>Tier under a LOCAL x: each notch takes the pitch-wide segment containing it,
    /// clamped to the row — the stretched track flanks the pointer wherever it is.</summary>
    private int TierAtLocal(float x) => WarpLadder.TierAt(x - Pad, Pitch, _count);

    // the position is local; a non-interactive ladder shows no tooltip
    public override string _GetTooltip(Vector2 atPosition) => _interactive && TooltipFor != null
        ? TooltipFor(TierAtLocal(atPosition.X))
        : "";

    public override void _GuiInput(InputEvent @event)
    {
        if (!_interactive) return;
        // These events are accepted but never acted on. Touch is handled only through the
        // ScreenTouch and ScreenDrag cases below.
        if (PointerInput.IsEmulatedMouse(@event))
        {
            AcceptEvent();
            return;
        }

        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp } or
                 InputEventMouseButton { ButtonIndex: MouseButton.WheelDown } when @event.IsPressed():
            {
                // The direction is scaled by the event's Factor, or 1 when Factor is not positive.
                // The remainder collects in _wheel and only whole steps are reported.
                var raw = (@event is InputEventMouseButton { ButtonIndex: MouseButton.WheelUp } ? 1f : -1f)
                          * (@event is InputEventMouseButton { Factor: > 0f } m ? m.Factor : 1f);
                var steps = WarpLadder.TakeWheelSteps(ref _wheel, raw);
                if (steps != 0) WheelSteps?.Invoke(steps);
                AcceptEvent();
                break;
            }
            // a left press arms a drag and picks the tier under it at once; the release ends the drag
            case InputEventMouseButton button when button.ButtonIndex == MouseButton.Left:
                if (button.Pressed) { if (StartPick(button.Position.X)) _mouseDrag.Begin(GetGlobalMousePosition()); }
                else { _mouseDrag.End(); EndPick(); }
                AcceptEvent();
                break;
            case InputEventMouseMotion motion:
                // without a drag the motion previews the tier under the pointer; a mouse drag
                // follows it (a touch drag arrives as ScreenDrag instead)
                if (!_dragging) SetHover(TierAtLocal(motion.Position.X));
                else if (_touchIndex < 0) DragTo(motion.Position.X + OriginX);
                break;
            // Only one finger drives the ladder. A second press while one is tracked falls through
            // unaccepted.
            case InputEventScreenTouch touch when touch.Pressed && _touchIndex < 0:
                if (StartPick(touch.Position.X)) _touchIndex = touch.Index;
                AcceptEvent();
                break;
            case InputEventScreenTouch touch when !touch.Pressed && touch.Index == _touchIndex:
                _touchIndex = -1;
                EndPick();
                AcceptEvent();
                break;
            case InputEventScreenDrag drag when drag.Index == _touchIndex:
                DragTo(drag.Position.X + OriginX);
                AcceptEvent();
                break;
        }
    }

    public override void _Notification(int what)
    {
        // MOUSE_EXIT ends the hover (a tick would otherwise stay lit after the pointer left);
        // EXIT_TREE, WM_WINDOW_FOCUS_OUT and APPLICATION_FOCUS_OUT end any live drag, mouse or
        // touch, since its release may never arrive.
        if (what == NotificationMouseExit) SetHover(-1);
        else if (what == NotificationExitTree || what == NotificationWMWindowFocusOut ||
                 what == NotificationApplicationFocusOut)
        {
            _mouseDrag.End();
            _touchIndex = -1;
            EndPick();
        }
    }

    public override void _Process(double delta)
    {
        // Touch drags are not polled. They advance only through ScreenDrag events.
        if (_dragging && _touchIndex < 0)
        {
            // poll the live cursor so a drag keeps tracking with no motion events; a released
            // button ends it
            var p = _mouseDrag.Poll(GetGlobalMousePosition());
            if (p is null) EndPick();
            else DragTo(GetGlobalMousePosition().X);
        }

        if (_capFlash > 0)
        {
            _capFlash = Math.Max(0, _capFlash - delta);
            // Redraw once when the flash runs out, so the locked ticks return from amber to Line.
            if (_capFlash <= 0) QueueRedraw();
        }

        // processing stops once neither a drag nor the flash is live
        if (!_dragging && _capFlash <= 0) SetProcess(false);
    }

    private bool StartPick(float x)
    {
        // the arbiter may refuse the press while another gesture holds the screen
        if (BeginPick?.Invoke() == false) return false;
        _dragging = true;
        // Resetting to -1 makes the press always request its tier, even when it matches the last
        // tier picked in an earlier gesture.
        _lastPicked = -1;
        _pastCapReported = false;
        // no hover tooltip mid-drag
        SetHover(-1);
        SetProcess(true);
        // freeze the global origin at the press; the whole drag maps against it
        _pressOriginX = OriginX;
        DragTo(x + _pressOriginX);
        return true;
    }

    private float OriginX => GetGlobalTransform().Origin.X;

    private void DragTo(float globalX)
    {
        if (!_dragging) return;
        // map against the origin frozen at the press
        var tier = TierAtLocal(globalX - _pressOriginX);
        var picked = WarpLadder.Selectable(tier, _cap, _count);
        // The flag is reported once per crossing. It clears as soon as the pointer returns within
        // the cap, so leaving and reaching past again flashes and reports again.
        if (WarpLadder.IsPastCap(tier, _cap, _count))
        {
            if (!_pastCapReported)
            {
                _pastCapReported = true;
                FlashCap();
                PickedPastCap?.Invoke();
            }
        }
        else _pastCapReported = false;
        // Picks past the cap all collapse to the same selectable tier, so this check stops
        // repeated PickTier calls while the pointer wanders through locked ticks.
        if (picked == _lastPicked) return;
        _lastPicked = picked;
        PickTier?.Invoke(picked);
    }

    private void EndPick()
    {
        // This guard makes a second end a no-op, for example a release arriving after a focus-out
        // already ended the drag.
        if (!_dragging) return;
        _dragging = false;
        _lastPicked = -1;
        QueueRedraw();
    }

    private void FlashCap()
    {
        _capFlash = CapFlashSeconds;
        SetProcess(true);
        QueueRedraw();
    }

    private void SetHover(int tier)
    {
        if (_hover == tier) return;
        _hover = tier;
        QueueRedraw();
    }

    public override void _Draw()
    {
        float pitch = Pitch, width = AppTheme.Deck.Hairline * 2f, mid = Size.Y * 0.5f, pad = Pad;
        var origin = GetGlobalTransformWithCanvas().Origin;
        bool flash = _capFlash > 0;
        for (var i = 0; i < _count; i++)
        {
            // Hover is never shown on the current tier or on ticks past the cap.
            bool current = i == _index, hovered = !current && i == _hover && i <= _cap;
            // The i < 64 test keeps the shift inside a ulong. C# masks a ulong shift count to its
            // low six bits, so 1UL << 64 would alias bit 0. MaxTicks keeps i below 40 today.
            bool major = i < 64 && (_majors & (1UL << i)) != 0;
            // Native heights are 20 for current or hovered ticks, 6 for selectable ticks (10 if
            // major), and 3 for locked ticks (7 if major).
            float height = current ? AppTheme.Deck.S(CurrentHeight)
                : hovered ? AppTheme.Deck.S(HoverHeight)
                : AppTheme.Deck.S((i > _cap ? LockedHeight : TickHeight) + (major ? MajorExtra : 0f));
            // Tiers below the current one draw filled in Ink, tiers up to the cap draw LineStrong,
            // and locked ticks draw Line, or Amber while the flash lasts.
            var color = current
                ? (_capped ? AppTheme.Deck.Amber : AppTheme.Deck.Ink)
                : hovered ? AppTheme.Deck.Cyan
                : i < _index ? AppTheme.Deck.Ink
                : i <= _cap ? AppTheme.Deck.LineStrong
                : flash ? AppTheme.Deck.Amber
                : AppTheme.Deck.Line;
            DrawTick(origin, pad + i * pitch, mid, width, height, color);
        }
    }

    private void DrawTick(Vector2 origin, float x, float mid, float width, float height, Color color)
    {
        // Snap in canvas space and convert back, so ticks land on whole pixels even when the
        // control sits at a fractional position.
        float left = AppTheme.Deck.SnapToPixel(origin.X + x) - origin.X;
        float top = AppTheme.Deck.SnapToPixel(origin.Y + mid - height * 0.5f) - origin.Y;
        float bottom = AppTheme.Deck.SnapToPixel(origin.Y + mid + height * 0.5f) - origin.Y;
        // After snapping, a short tick could collapse to zero rows. Its height never drops below
        // one hairline.
        DrawRect(new Rect2(left, top, width, Mathf.Max(AppTheme.Deck.Hairline, bottom - top)), color);
    }
}
