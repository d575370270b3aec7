using System.Collections.Generic;
using Godot;

namespace GarleZa.UI;

/// <summary>A control's guidance focus, wherever the control lives: an accent wash riding the
/// control's own frame, faded in with the guidance feedback alpha (2.6 ticks/s). A native button is
/// lit in place by tinting duplicates of its styleboxes; other buttons get a drawn face instead.
/// It tracks <see cref="GuidanceOverlay.FocusVisible"/> and the button's <see cref="BaseButton.Disabled"/>.</summary>
public partial class GuidanceButtonPulse : Control
{
    public GuidanceOverlay Guide;
    public BaseButton Button;
    private double _elapsed;
    private UiStyleBox _face;
    private float _alpha = -1f;
    private bool _wasFlat;

    /// <summary>The native states whose styleboxes are lit; disabled buttons aren't painted.</summary>
    private static readonly StringName[] NativeStates = ["normal", "hover", "pressed", "hover_pressed"];
    /// <summary>The native stylebox overrides this attached to (reverted on exit, if still ours).</summary>
    private readonly List<(StringName State, StyleBox Original, StyleBoxFlat Override, Color Base, bool HadOverride)>
        _nativeStyles = [];

    /// <summary>The pulse's host on this button: a keycap or HUD button background child when there
    /// is one, else the button itself. On a toggle the pulse moves to the first child slot, so it
    /// draws beneath the host's other children.</summary>
    public static GuidanceButtonPulse Attach(GuidanceOverlay guide, BaseButton button)
    {
        Node host = button;
        foreach (Node child in button.GetChildren())
            if (child is KeycapBg or HudButtonBg) { host = child; break; }
        var r = new GuidanceButtonPulse { Guide = guide, Button = button };
        host.AddChild(r);
        // Slot 0 draws first, so on a toggle the pulse sits beneath the host's other children.
        if (button is UiToggle) host.MoveChild(r, 0);
        return r;
    }

    public override void _EnterTree()
    {
        // Native routing: a native button hosting the pulse directly is lit in place. Each flat
        // stylebox of its states (its override if set, its theme value if not) is replaced by a
        // duplicate that PaintNative tints. Leaving the tree reverts the overrides still ours.
        if (GetParent() != Button || Button is not Godot.Button b)
            return;
        _wasFlat = b.Flat;
        // Flat buttons skip their stylebox backgrounds, so the tint would not show; the old value
        // is restored on exit.
        b.Flat = false;
        foreach (StringName state in NativeStates)
        {
            StyleBox sb = b.GetThemeStylebox(state);
            if (sb is not StyleBoxFlat f) continue;
            // Tint a shallow copy, never the theme's shared stylebox, so other buttons using that
            // theme keep their colour.
            var dup = (StyleBoxFlat)f.Duplicate(false);
            // Keep the original and whether it was an override, so exit can put the override back
            // or drop it to fall back to the theme.
            _nativeStyles.Add((state, sb, dup, f.BgColor, b.HasThemeStyleboxOverride(state)));
            b.AddThemeStyleboxOverride(state, dup);
        }
    }

    public override void _Ready()
    {
        // Let clicks pass through to the button underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        // Under its own button the wash draws behind the face so the label stays readable; a deck
        // key's magenta frame draws on top.
        ShowBehindParent = GetParent() == Button && Button is not Hud.DeckKey;
        // Start invisible so nothing flashes before the first fade step sets the alpha.
        Modulate = Colors.Transparent;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Resized += QueueRedraw;
    }

    public override void _Process(double delta)
    {
        // A freed overlay counts as off rather than being read.
        bool on = IsInstanceValid(Guide) && Guide.FocusVisible && !Button.Disabled;
        if (Visible != on) Visible = on;
        // Alpha 0 returns each tracked stylebox to its base colour while hidden.
        if (!on || !IsVisibleInTree()) { PaintNative(0f); return; }
        _elapsed += delta;
        float a = GuidanceFeedbackStyle.Alpha(_elapsed, 0.08f, 1f, 2.6);
        // Only touch Modulate when the fade value actually moves.
        if (_alpha != a)
        {
            _alpha = a;
            Modulate = new Color(1f, 1f, 1f, a); // the fade-in
        }
        PaintNative(a);
    }

    /// <summary>Resolve each tracked stylebox again (a theme or preset rebuild may have replaced it)
    /// and re-tint it base-to-accent at the given alpha.</summary>
    private void PaintNative(float alpha)
    {
        for (int i = 0; i < _nativeStyles.Count; i++)
        {
            var (state, _, f, color, _) = _nativeStyles[i];
            StyleBox sb = Button.GetThemeStylebox(state);
            // A different stylebox here means the override was replaced since we set it; only a
            // flat replacement is taken over.
            if (!ReferenceEquals(sb, f))
            {
                if (sb is StyleBoxFlat nf)
                {
                    // The theme got rebuilt: copy the new face and run it lit.
                    f.Dispose();
                    _nativeStyles[i] = (state, sb, (StyleBoxFlat)nf.Duplicate(false), nf.BgColor,
                        Button.HasThemeStyleboxOverride(state));
                    Button.AddThemeStyleboxOverride(state, _nativeStyles[i].Override);
                    (_, _, f, color, _) = _nativeStyles[i];
                }
            }
            Color ring = color.Lerp(AppTheme.Accent, alpha);
            // Skip unchanged colours; each assignment marks the stylebox changed.
            if (f.BgColor != ring) f.BgColor = ring;
        }
    }

    public override void _Draw()
    {
        if (_nativeStyles.Count > 0) return; // lit in place: the button's own native paint
        // Fallback for buttons without a flat native stylebox: a deck key gets a double magenta
        // frame, any other an accent face with the host's corner radii.
        float r;
        if (Button is Hud.DeckKey)
        {
            // Snap the rect so the frames land on whole pixels.
            Rect2 a = Hud.DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
            Hud.DeckChrome.Frame(this, a, Colors.Transparent, AppTheme.Deck.Magenta);
            // The second frame, inset by one hairline, makes the double frame.
            Hud.DeckChrome.Frame(this, a.Grow(-AppTheme.Deck.Hairline), Colors.Transparent, AppTheme.Deck.Magenta);
            return;
        }
        // Radius comes from the keycap, else the HUD button's cut, else 2.
        r = GetParent() is KeycapBg kb ? kb.RadiusLogical : (Button as HudButton)?.Cut ?? 2f;
        _face ??= UiKit.RoundBox(AppTheme.Accent, Colors.Transparent, 0, 12f, 8f, null, 0f, 2f);
        _face.BgColor = AppTheme.Accent;
        // Group cell corners, when set, override the radius per corner: X top-left, Y top-right, Z
        // bottom-right, W bottom-left.
        var g = (Button as HudButton)?.GroupCellCorners;
        _face.CornerRadiusTopLeft = Mathf.RoundToInt(AppTheme.S(g?.X ?? r));
        _face.CornerRadiusTopRight = Mathf.RoundToInt(AppTheme.S(g?.Y ?? r));
        _face.CornerRadiusBottomRight = Mathf.RoundToInt(AppTheme.S(g?.Z ?? r));
        _face.CornerRadiusBottomLeft = Mathf.RoundToInt(AppTheme.S(g?.W ?? r));
        DrawStyleBox(_face, new Rect2(Vector2.Zero, Size));
    }

    public override void _ExitTree()
    {
        if (IsInstanceValid(Button))
        {
            if (GetParent() == Button && Button is Godot.Button b) b.Flat = _wasFlat;
            foreach (var (state, original, f, _, hadOverride) in _nativeStyles)
                if (ReferenceEquals(Button.GetThemeStylebox(state), f))
                {
                    if (hadOverride) Button.AddThemeStyleboxOverride(state, original);
                    else Button.RemoveThemeStyleboxOverride(state);
                }
        }
        // Dispose the copies only after the button has stopped using them.
        foreach (var (_, _, f, _, _) in _nativeStyles) f.Dispose();
        _nativeStyles.Clear();
        _face?.Dispose();
        _face = null;
    }
}
