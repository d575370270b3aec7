using Godot;
using Godot.Collections;

namespace GarleZa.UI;

public partial class KeycapBg : Control, ISelectionGlider
{
    private static readonly StringName FillAlphaName = "fill_alpha";
    private const string MenuFrostShaderPath = "res://assets/shaders/menu_key_frost.gdshader";
    private static ShaderMaterial _menuFrost;
    private static bool _menuFrostMissing;

    public KeycapChrome.Variant StyleVariant = KeycapChrome.Variant.Default;
    public float RadiusLogical = 2;

    private Button _button;
    private float _hoverT, _pressT, _hoverTarget, _pressTarget;
    private bool _gesturePressed, _gestureCancelled;
    private StyleBox _restStyle, _pressedStyle, _hoverPressedStyle;
    private SelectionGlideFrom _glide;
    private float _contentOffsetY;
    // Last disabled state the art was drawn with — set in _Draw and compared
    // when the button draws, so the bg only redraws when the state actually
    // changes, not every frame.
    private bool _drawnDisabled;

    public void AttachTo(Button button)
    {
        _button = button;
        _restStyle = button.GetThemeStylebox("normal");
        _pressedStyle = button.GetThemeStylebox("pressed");
        _hoverPressedStyle = button.GetThemeStylebox("hover_pressed");
        // Built-in disabled/cooldown change — the art goes parchment or back.
        // A handler, not a poll: _Process never reads button state.
        button.Draw += () =>
        {
            if (button.Disabled != _drawnDisabled) QueueRedraw();
        };
        button.MouseEntered += () => SetHover(1);
        button.MouseExited += () =>
        {
            SetHover(0);
            // Leaving only cancels when a pointer press started on this button.
            if (!_gesturePressed) return;
            _gestureCancelled = true;
            SetCancelledContentState(true);
            Wake();
        };
        button.ButtonDown += () =>
        {
            _gesturePressed = true;
            _gestureCancelled = false;
            SetProcessInput(true);
            Wake();
        };
        button.ButtonUp += ResetGesturePress;
    }

    /// Re-pick the stylebox refs after the button's theme is swapped and
    /// queue a redraw so the new theme is picked up.
    public void RefreshStyle()
    {
        if (_button == null) return;
        _restStyle = _button.GetThemeStylebox("normal");
        _pressedStyle = _button.GetThemeStylebox("pressed");
        _hoverPressedStyle = _button.GetThemeStylebox("hover_pressed");
        QueueRedraw();
    }

    /// Backstop for a missed `button_up` — the engine's normal release path —
    /// which otherwise leaves the keycap stuck pressed.
    public override void _Input(InputEvent @event)
    {
        if (!_gesturePressed) return;
        if ((@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
            || (@event is InputEventScreenTouch { Pressed: false }))
            ResetGesturePress();
    }

    public void SetHover(float target)
    {
        // Near-equal targets are ignored, so repeated hover signals don't wake processing.
        if (Mathf.Abs(_hoverTarget - target) < 0.001f) return;
        _hoverTarget = target;
        Wake();
    }

    public void SetPress(float target)
    {
        if (Mathf.Abs(_pressTarget - target) < 0.001f) return;
        _pressTarget = target;
        // Input stays on while a keyboard press is held or a pointer gesture is in progress.
        SetProcessInput(target > 0.5f || _gesturePressed);
        Wake();
    }

    public void Wake() => SetProcess(true);

    /// SelectionGlider: dock this keycap in the overlay (at its layout rect
    /// reported in global coordinates) and glide it onto its real spot. No-ops
    /// — the keycap just paints in place — when it's off-tree or the owner
    /// doesn't support gliding.
    public void GlideFrom(Rect2 fromGlobal)
    {
        if (!IsInsideTree() || !_glide.Start(fromGlobal)) return;
        Wake();
        QueueRedraw();
    }

    public override void _Ready()
    {
        // The background must not take pointer events from the button it sits in.
        MouseFilter = MouseFilterEnum.Ignore;
        ShowBehindParent = true;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // _Input serves one gesture only (release-outside backstop), and must
        // be off otherwise — it's per-viewport, not coordinate-filtered like
        // touch, and is armed only by a press on this keycap.
        SetProcessInput(false);
        if (StyleVariant is KeycapChrome.Variant.Menu or KeycapChrome.Variant.MenuPrimary)
            Material = MenuFrost();
    }

    // _hoverT/_pressT ease toward their targets and advance every frame a
    // transition is in flight; once both have settled and no glide runs,
    // processing switches off until the next Wake().
    public override void _Process(double delta)
    {
        var prevHoverT = _hoverT;
        var prevPressT = _pressT;
        // A disabled button never eases into hover. With no button attached, hover is allowed.
        bool hovering = _hoverTarget > 0.5f && _button is not { Disabled: true };
        float hoverT = _hoverT = Mathf.MoveToward(_hoverT, hovering ? 1 : 0, (float)delta * 7);
        // A held pointer gesture forces the press to 1 unless it was cancelled by leaving the
        // button, so a cancelled press eases back up while the pointer is still down. A keyboard
        // target from SetPress still wins through Max.
        float pressTarget = System.Math.Max(_pressTarget, _gesturePressed && !_gestureCancelled ? 1 : 0);
        float pressT = _pressT = Mathf.MoveToward(_pressT, pressTarget, (float)delta * 12);
        SyncContentOffset();
        // Returns before the settle check, so processing stays on for the whole glide.
        if (_glide.Active)
        {
            _glide.Step(delta);
            QueueRedraw();
            return;
        }
        if (System.Math.Abs(_hoverT - prevHoverT) > 0.001f
            || System.Math.Abs(_pressT - prevPressT) > 0.001f)
        {
            QueueRedraw();
            return;
        }
        // This exact comparison holds because MoveToward lands exactly on its target. Processing
        // stops only after a frame with no visible change.
        if (hoverT == (hovering ? 1 : 0) && pressT == pressTarget)
            SetProcess(false);
    }

    private void ResetGesturePress()
    {
        // ButtonUp and the _Input backstop can both fire for one release, so a second call does
        // nothing.
        if (!_gesturePressed && !_gestureCancelled) return;
        _gesturePressed = false;
        _gestureCancelled = false;
        SetCancelledContentState(false);
        // Keep input on only if a keyboard ui_accept press is still held.
        SetProcessInput(_pressTarget > 0.5f);
        Wake();
    }

    private void SetCancelledContentState(bool cancelled)
    {
        if (_button == null || _restStyle == null) return;
        // Cancelling swaps the pressed styleboxes for the rest one, so the content margins stop
        // shifting the label down. Un-cancelling restores the pressed ones, falling back to rest
        // if the theme had none.
        _button.AddUiStyleboxOverride("pressed", cancelled ? _restStyle : _pressedStyle ?? _restStyle);
        _button.AddUiStyleboxOverride("hover_pressed", cancelled ? _restStyle : _hoverPressedStyle ?? _restStyle);
    }

    private void SyncContentOffset()
    {
        if (_button == null) return;
        // Rounded to whole pixels. For example, with PressShift 2 and _pressT 0.4, the offset is
        // 1. Only the change since the last offset is applied, so children are never shifted
        // twice.
        var offset = Mathf.Round(Keycap.PressShift * _pressT);
        var delta = offset - _contentOffsetY;
        if (Mathf.Abs(delta) < 0.001f) return;
        foreach (var node in _button.GetChildren())
        {
            // Skips this background, which stays anchored full-rect.
            if (node is Control c && c != this)
                c.Position += new Vector2(0, delta);
        }
        _contentOffsetY = offset;
    }

    // The shared frost material — one instance for every menu keycap,
    // parameters set once. A missing shader is reported once and then skipped.
    private static ShaderMaterial MenuFrost()
    {
        // Returns null once the shader is known to be missing, which leaves Material unset.
        if (_menuFrost != null || _menuFrostMissing) return _menuFrost;
        var shader = ResourceLoader.Exists(MenuFrostShaderPath)
            ? ResourceLoader.Load<Shader>(MenuFrostShaderPath) : null;
        if (shader == null)
        {
            GD.PushWarning("Menu key frost shader missing: " + MenuFrostShaderPath);
            _menuFrostMissing = true;
            return null;
        }
        _menuFrost = new ShaderMaterial { Shader = shader };
        _menuFrost.SetShaderParameter(FillAlphaName, 0.88f);
        return _menuFrost;
    }

    public override void _Draw()
    {
        _drawnDisabled = _button is { Disabled: true };
        var pos = Vector2.Zero;
        var rect = new Rect2(pos, Size);
        if (_glide.Active)
        {
            // Docked at the source (resting hover baked in); the real spot
            // fades in top-most as the glide decays.
            KeycapChrome.Draw(this, rect, RadiusLogical, KeycapChrome.Variant.Default,
                _hoverT, _pressT, _drawnDisabled);
            KeycapChrome.Draw(this, _glide.Place(this, rect), RadiusLogical,
                StyleVariant, 0, 0, _drawnDisabled);
        }
        else
        {
            KeycapChrome.Draw(this, rect, RadiusLogical, StyleVariant,
                _hoverT, _pressT, _drawnDisabled);
        }
    }
}
