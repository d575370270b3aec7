using System;
using Godot;

namespace GarleZa.UI;

/// Supplies a HudButton's keycap as a node BEHIND its text, so the control stays a
/// drop-in Button (theme + wiring inherit; no duplicated _Draw/hover math). Never
/// eats input; self-ticks only until its local lerp state converges.
public partial class HudButtonBg : Control
{
    /// <summary>
    /// When null, no gesture is tracked, content is never shifted, and the keycap draws as enabled
    /// with no custom accent.
    /// </summary>
    public HudButton? Btn;

    // Default: a button that doesn't declare otherwise. Matches HudButton.Style's effective default.
    public float Cut = 2f;
    public bool IsOutlined;
    public KeycapChrome.Variant? StyleVariant;

    /// <summary>
    /// Rates are per second: hover eases fully in or out in about 0.17 s, press in about 0.08 s,
    /// hold in about 0.07 s.
    /// </summary>
    private float _hoverT, _pressT;
    private bool _gesturePressed;
    private bool _gestureCancelled;

    // Cached from the button's stylebox states at _Ready, before UiThemeBinding
    // forces flat per-state overrides that hide a part's normal/pressed split.
    // A button with no explicit hover stylebox inherits button_pressed, so
    // hover_pressed must be cached independently from pressed.
    private StyleBox? _restStyle;
    private StyleBox? _pressedStyle;
    private StyleBox? _hoverPressedStyle;

    // Physical press shift (0..1) — child content travels down by PressShift,
    // the base descends to meet it while the key face stays put.
    private float _heldT;
    /// <summary>
    /// Holds the shift already applied, so each sync moves children only by the difference and
    /// never stacks shifts.
    /// </summary>
    private float _contentOffsetY;   // current child shift, undone before re-apply
    private StyleBoxFlat? _cellSb;

    public void Wake() => SetProcess(true);

    /// Re-apply the current theme/color to this button's owned content labels.
    public void RefreshContentStyles()
    {
        if (Btn == null) return;
        _restStyle = Btn.GetThemeStylebox("normal");
        _pressedStyle = Btn.GetThemeStylebox("pressed");
        _hoverPressedStyle = Btn.GetThemeStylebox("hover_pressed");
        // A refresh must not drop the cancelled look while the pointer is still held off the
        // button.
        if (_gestureCancelled)
            SetCancelledContentState(true);
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ShowBehindParent = true; // belt & braces: draw before minimum-size siblings too
        if (Btn != null)
        {
            RefreshContentStyles();
            Btn.ButtonDown += () =>
            {
                _gesturePressed = true;
                _gestureCancelled = false;
                // Input is watched only during a gesture, so a release anywhere can end it, even
                // off the button.
                SetProcessInput(true);
                Wake();
            };
            Btn.ButtonUp += ResetGesturePress;
            Btn.MouseExited += () =>
            {
                if (!_gesturePressed) return;
                _gestureCancelled = true;
                // Dragging off while pressed swaps the pressed styleboxes for the rest one, so the
                // button looks normal.
                SetCancelledContentState(true);
                Wake();
            };
        }
        SetProcess(true);
    }

    public override void _Input(InputEvent @event)
    {
        if (!_gesturePressed) return;
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false }
            || @event is InputEventScreenTouch { Pressed: false })
        {
            ResetGesturePress();
        }
    }

    public override void _Process(double delta)
    {
        var wasHover = _hoverT; var wasPress = _pressT; var wasHeld = _heldT;
        var hovered = Btn?.IsHovered() ?? false;
        var hover = hovered && Btn is { Disabled: false } ? 1f : 0f;
        var held = Btn?.Held ?? false;
        var press = held || (_gesturePressed && !_gestureCancelled) ? 1f : 0f;
        var heldT = held ? 1f : 0f;
        _hoverT = Mathf.MoveToward(_hoverT, hover, (float)delta * 6f);
        _pressT = Mathf.MoveToward(_pressT, press, (float)delta * 12f);
        _heldT = Mathf.MoveToward(_heldT, heldT, (float)delta * 14f);
        SyncContentOffset();
        // Redraws only while some state still moves by more than 0.001 per frame.
        if (Math.Abs(_hoverT - wasHover) > 0.001f || Math.Abs(_pressT - wasPress) > 0.001f || Math.Abs(_heldT - wasHeld) > 0.001f)
        {
            QueueRedraw();
            return;
        }
        // Steady-state: park idle keycaps in the tree. Self-heals next time the
        // button reports hover/press; only settle when no other wake hook held us.
        if (_hoverT == hover && _pressT == press && _heldT == heldT
            && !hovered && !held)
            SetProcess(false);
    }

    private void SyncContentOffset()
    {
        if (Btn == null) return;
        // Whole pixels only, so text stays crisp; a shift of 3 at half press gives a 2 px offset.
        var target = Mathf.Round(Keycap.PressShift * _pressT);
        var delta = target - _contentOffsetY;
        if (Math.Abs(delta) < 0.001f) return;
        foreach (Node child in Btn.GetChildren())
            if (child is Control c && c != this)
                c.Position += new Vector2(0f, delta);
        _contentOffsetY = target;
    }

    private void ResetGesturePress()
    {
        // A release may come from both ButtonUp and _Input; the second call does nothing.
        if (!_gesturePressed && !_gestureCancelled) return;
        _gesturePressed = false;
        _gestureCancelled = false;
        SetCancelledContentState(false);
        SetProcessInput(false);
        Wake();
    }

    private void SetCancelledContentState(bool cancelled)
    {
        if (Btn == null || _restStyle == null) return;
        // Without a cancel, the cached pressed style is used, falling back to the rest style.
        UiThemeBinding.AddUiStyleboxOverride(Btn, "pressed", cancelled ? _restStyle : _pressedStyle ?? _restStyle);
        UiThemeBinding.AddUiStyleboxOverride(Btn, "hover_pressed", cancelled ? _restStyle : _hoverPressedStyle ?? _restStyle);
    }

    public override void _Draw()
    {
        if (Size.X < 1 || Size.Y < 1) return;

        // DrawChrome=false: no keycap, but keep the tactile group feedback —
        // the shared pressed lift extends only when this button actually lights.
        if (Btn is { DrawChrome: false })
        {
            if (!Btn.DrawGroupFeedback) return;
            Color lift = AppTheme.PressLift;
            // Hover alone gives at most 60% of the lift alpha; pressing or holding gives the full
            // amount.
            var a = Mathf.Max(0.6f * _hoverT, Mathf.Max(_pressT, Mathf.Clamp(_heldT, 0f, 1f)));
            if (a > 0.004f)
            {
                var c = lift; c.A = lift.A * a;
                DrawCellOverlay(c);
            }
            return;
        }

        var variant = StyleVariant ?? (IsOutlined ? KeycapChrome.Variant.HudDefault : KeycapChrome.Variant.HudAccent);
        KeycapChrome.Draw(this, new Rect2(Vector2.Zero, Size), Cut,
            variant, _hoverT, _pressT,
            Btn is { Disabled: true }, Btn?.Accent);
    }

    private void DrawCellOverlay(Color color)
    {
        var corners = Btn?.GroupCellCorners;
        _cellSb ??= new StyleBoxFlat { AntiAliasing = true };
        _cellSb.BgColor = color;
        // Corners map X, Y, Z, W to top-left, top-right, bottom-right, bottom-left, each
        // defaulting to Cut before scaling.
        _cellSb.CornerRadiusTopLeft = Mathf.RoundToInt(AppTheme.S(corners?.X ?? Cut));
        _cellSb.CornerRadiusTopRight = Mathf.RoundToInt(AppTheme.S(corners?.Y ?? Cut));
        _cellSb.CornerRadiusBottomRight = Mathf.RoundToInt(AppTheme.S(corners?.Z ?? Cut));
        _cellSb.CornerRadiusBottomLeft = Mathf.RoundToInt(AppTheme.S(corners?.W ?? Cut));
        _cellSb.Draw(GetCanvasItem(), new Rect2(Vector2.Zero, Size));
    }
}
