using Godot;
using System.Collections.Generic;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// The pressed face of a deck strip's button.  The chosen button's face draws the selection bar
/// (or the lit legend when <see cref="Framed"/>), fades in and out, and glides over from the face
/// that held the run's selection before it.  The other faces frame their button's hover and press.
/// </summary>
public partial class DeckSelectionFace : Control
{
    /// <summary>Whether this face shows its strip's selection.  Inside the tree the change
    /// registers or releases the run's holder, then fades when on screen and settles otherwise.</summary>
    public bool Selected { get => _selected; set
    {
        // Reassigning the same value neither re-registers nor restarts a fade.
        if (_selected == value) return;
        _selected = value;
        if (IsInsideTree())
        {
            if (value) Gain();
            else Release();
            // Gaining fades from 0 to 1 and losing fades from 1 to 0.
            if (SelectionGlide.OnScreen(this)) FadeTo(value ? 1 : 0, value ? 0 : 1);
            else Settle();
        }
        else QueueRedraw();
    } }

    public override void _Ready()
    {
        // The faces are drawings: the button already catches the press.
        MouseFilter = MouseFilterEnum.Ignore;
        // The face decorates its OWN button, so it stays behind it.
        ShowBehindParent = true;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var button = GetParent() as BaseButton;
        if (button != null)
        {
            button.MouseEntered += () => SetHover(true);
            button.MouseExited += () => SetHover(false);
            button.ButtonDown += () => SetHeld(true);
            button.ButtonUp += () => SetHeld(false);
        }
        Resized += QueueRedraw;
        // Processing runs only while a glide is in flight.
        SetProcess(false);
        // Setters can assign the selection before _Ready, so register the live chosen face here.
        if (Key is null && _selected)
        {
            var g = GroupId();
            if (g is not null) Holders[g] = this;
        }
        EnterFromLastSelection();
    }

    public override void _EnterTree() => AppTheme.Deck.Changed += QueueRedraw;
    public override void _ExitTree()
    {
        AppTheme.Deck.Changed -= QueueRedraw;
        // Leaving the tree releases the selection, so the registries keep no face that is no
        // longer in the tree.
        if (_selected) Release();
    }

    public override void _Notification(int what)
    {
        // Recording the frame makes Seen false for a face shown this frame.
        if (what == NotificationEnterTree || what == NotificationVisibilityChanged)
            _shownSince = Godot.Engine.GetProcessFrames();
    }

    /// <summary>Whether the user actually saw this face: on screen, and shown before this frame.</summary>
    private bool Seen() => SelectionGlide.OnScreen(this) && _shownSince < Godot.Engine.GetProcessFrames();

    /// <summary>Registry key for the run this face selects within: the shared <see cref="Group"/>
    /// when set, otherwise the instance id of the button's parent.</summary>
    private string GroupId()
    {
        var id = Group;
        if (id is null)
        {
            var host = GetParent();
            // The run is the button's parent; a button with no parent joins no run.
            if (host?.GetParent() is not Node slot) return null;  // unplaced: no run to join
            id = slot.GetInstanceId().ToString();
        }
        return id;
    }

    /// <summary>A strip's selection face gained: register as its run's holder, and start the
    /// glide from the live holder it replaces or from a face released a moment ago.</summary>
    private bool Gain()
    {
        var id = GroupId();
        if (id is null) return false;
        Godot.Rect2? from = null;
        Holders.TryGetValue(id, out var mine);
        // Only a face the user actually saw can be a glide's start; a holder that appeared this
        // same frame has no place on screen worth gliding from.
        if (mine is not null && mine != this && GodotObject.IsInstanceValid(mine) && mine.Seen())
            from = mine.GetGlobalRect();
        else if (Released.TryGetValue(id, out var rel) && Godot.Engine.GetProcessFrames() - rel.frame <= ReleaseReachFrames)
            from = rel.rect;
        // The holder changes and the release is consumed whether or not a glide starts, so a later
        // gain never glides from a stale rect.
        Holders[id] = this;
        Released.Remove(id);
        if (from is { } head && SelectionGlide.OnScreen(this) && _glide.Start(head))
        {
            Gliders[id] = this;
            SetProcess(true);
            return true;
        }
        return false;
    }

    /// <summary>Releases update the holder; only a seen face records its rect as the way home.</summary>
    private void Release()
    {
        var id = GroupId();
        if (id is null) return;
        if (Seen())
        {
            // The whole map is dropped at the cap rather than evicting one entry, which keeps it
            // bounded at 64 runs.
            if (Released.Count >= MaxRememberedStrips) Released.Clear();
            Released[id] = (GetGlobalRect(), Godot.Engine.GetProcessFrames());
        }
        else Released.Remove(id);
        // Another face may already have taken over as holder; only clear the entry when it still
        // points at this face.
        if (Holders.TryGetValue(id, out var mine) && mine == this) Holders.Remove(id);
        StopGlide();
    }

    /// <summary>End the glide in place.</summary>
    private void StopGlide()
    {
        if (!_glide.Active) return;
        _glide.Stop();
        EndGlide();
    }

    private void EndGlide()
    {
        var id = GroupId();
        if (id is not null && Gliders.TryGetValue(id, out var mine) && mine == this) Gliders.Remove(id);
        SetProcess(false);
        // A glide can end while a fade is still running; the alpha then resumes from the fade's
        // level instead of staying at full opacity.
        SelfModulate = float.IsNaN(_lit) ? Godot.Colors.White : AppTheme.WithA(Godot.Colors.White, _lit);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // Step returns false once the glide has landed, which ends processing.
        if (_glide.Step(delta)) { QueueRedraw(); return; }
        EndGlide();
    }

    /// <summary>Whether ANOTHER live face of this run is mid-glide.</summary>
    private bool AnotherGlides()
    {
        var id = GroupId();
        return id is not null && Gliders.TryGetValue(id, out var g) && g != this
            && GodotObject.IsInstanceValid(g) && g.IsInsideTree();
    }

    /// <summary>On entry, compare this face with the selection remembered on the root for its run:
    /// a newly chosen face records itself and glides in, a face that lost the selection fades out.</summary>
    private void EnterFromLastSelection()
    {
        if (Key is null || GetTree()?.Root is not { } root) return;
        var id = GroupId();
        if (id is null) return;
        // string.GetHashCode is randomised per process, so these root keys only match within one
        // run of the program; the uint cast keeps a minus sign out of the key.
        var mk = $"_deck_sel_{(uint)id.GetHashCode()}_c";
        var pk = $"_deck_sel_{(uint)id.GetHashCode()}_p";
        var fk = $"_deck_sel_{(uint)id.GetHashCode()}_f";
        var shown = root.HasMeta(mk) ? root.GetMeta(mk).AsString() : null;
        var frame = Godot.Engine.GetProcessFrames();
        if (_selected)
        {
            if (shown == Key)
            {
                // Same key: the page remembers this selection already.
                var gid = GroupId();
                if (gid is not null) Holders[gid] = this;
                return;
            }
            root.SetMeta(pk, shown ?? "");
            root.SetMeta(mk, Key);
            root.SetMeta(fk, frame);
            // Glide and fade in only when some selection was shown before; a first selection on
            // the page appears without animation.
            if (shown is not null && Gain()) FadeTo(1, 0);
            else { var gid = GroupId(); if (gid is not null) Holders[gid] = this; }
            return;
        }
        // A face rebuilt in the same frame the selection moved still finds the old key under the
        // previous-key entry, because the current key was already overwritten.
        var pressedThisFrame = root.HasMeta(fk) && root.GetMeta(fk).AsUInt64() == frame;
        var previous = root.HasMeta(pk) ? root.GetMeta(pk).AsString() : null;
        // && binds tighter than ||: fade out when this key is still recorded as current, or when
        // it was the previous one and the press happened this frame.
        if (shown == Key || pressedThisFrame && previous == Key)
        {
            if (SelectionGlide.OnScreen(this)) FadeTo(0, 1);
        }
    }

    /// <summary>Set the resting pose directly, with no tween.</summary>
    private void Settle()
    {
        _fade?.Kill(); _fade = null;
        _lit = float.NaN;   // the floor reads the SELECTION again
        StopGlide();
        SelfModulate = Godot.Colors.White;
        ApplyInk(_selected ? 1 : 0);
        QueueRedraw();
    }

    private void FadeTo(float target, float from)
    {
        _fade?.Kill();
        SetLit(from);
        _fade = CreateTween();
        // Fading in takes 0.16 s, fading out 0.12 s.
        _fade.TweenMethod(Callable.From<float>(SetLit), from, target, target > from ? 0.16 : 0.12);
        // Once the fade lands the selection alone drives the face again.
        _fade.TweenCallback(Callable.From(() => { _lit = float.NaN; SelfModulate = Godot.Colors.White; ApplyInk(_selected ? 1 : 0); QueueRedraw(); }));
    }

    private void SetLit(float lit)
    {
        _lit = lit;
        // A face in flight keeps full opacity.
        SelfModulate = _glide.Active ? Godot.Colors.White : AppTheme.WithA(Godot.Colors.White, lit);
        ApplyInk(lit);
        QueueRedraw();
    }

    private static readonly Godot.StringName FontColor = "font_color",
        FontHoverColor = "font_hover_color", FontPressedColor = "font_pressed_color",
        FontHoverPressedColor = "font_hover_pressed_color";

    private void ApplyInk(float lit)
    {
        if (RestInk is not { } rest || LitInk is not { } litInk || GetParent() is not Button host) return;
        // At lit 0.5 the ink sits halfway between the rest and lit colours.
        var quiet = rest.Lerp(litInk, lit);
        UiThemeBinding.AddUiColorOverride(host, FontColor, (UiColor)quiet);
        if (!StableInk) return;   // a pack tracks its own hover and press ink
        UiThemeBinding.AddUiColorOverride(host, FontHoverColor, (UiColor)quiet);
        UiThemeBinding.AddUiColorOverride(host, FontPressedColor, (UiColor)quiet);
        UiThemeBinding.AddUiColorOverride(host, FontHoverPressedColor, (UiColor)quiet);
    }

    private void SetHover(bool hovered)
    {
        if (_hovered == hovered) return;
        _hovered = hovered;
        QueueRedraw();
    }

    private void SetHeld(bool held)
    {
        if (_held == held) return;
        _held = held;
        QueueRedraw();
    }

    private bool _selected;
    private bool _hovered;
    private bool _held;
    /// <summary>The fade's current level; NaN when the selection alone drives the face.</summary>
    private float _lit = float.NaN;
    private Tween _fade;
    /// <summary>This face's glide from the run's previous head.</summary>
    private SelectionGlideFrom _glide;

    private const ulong ReleaseReachFrames = 2;
    private const int MaxRememberedStrips = 64;

    /// <summary>Per-run holder: the face that carries the run's selection.</summary>
    private static readonly Dictionary<string, DeckSelectionFace> Holders = new();
    /// <summary>Per-run rect and frame of the face that last released the selection.</summary>
    private static readonly Dictionary<string, (Godot.Rect2 rect, ulong frame)> Released = new();
    /// <summary>Per-run face whose glide is in flight.</summary>
    private static readonly Dictionary<string, DeckSelectionFace> Gliders = new();

    /// <summary>Frame this face entered the tree or changed visibility.</summary>
    private ulong _shownSince;

    public DeckChrome.BarEdge Edge { get; set; }
    public float Unit { get; set; } = 1;
    public bool Framed { get; set; } = true;
    public bool ShowsHover { get; set; } = true;
    public string Key { get; set; }
    public string Group { get; set; }
    /// <summary>The host button's idle ink; with <see cref="LitInk"/> unset the button keeps its theme.</summary>
    public Godot.Color? RestInk { get; set; }
    /// <summary>The host button's ink while this face is fully lit.</summary>
    public Godot.Color? LitInk { get; set; }
    public bool StableInk { get; set; } = true;

    public override void _Draw()
    {
        var rect = DeckChrome.Snap(this, new Godot.Rect2(Godot.Vector2.Zero, Size));
        if (_selected || !float.IsNaN(_lit))
        {
            // While another face glides in, the losing face stops drawing its fade-out, so the bar
            // never shows in two places.
            if (!_selected && AnotherGlides()) return;
            if (_selected && _glide.Active) rect = DeckChrome.Snap(this, _glide.Place(this, rect));
            var ink = (Godot.Color)AppTheme.Accent;
            var bar = DeckChrome.SelectionBarThickness(AppTheme.IsMobile, Unit);
            if (Framed) DeckChrome.LitLegend(this, rect, ink, bar, Edge);
            else
            {
                // A face with no decorative frame still wears a faint ring around the bar.
                var halo = ink;
                halo.A = 0.14f;
                DeckChrome.Frame(this, rect, halo, Godot.Colors.Transparent);
                DeckChrome.SelectionBar(this, rect, ink, bar, Edge);
            }
            return;
        }
        if (!ShowsHover) return;
        if (_held) DeckChrome.Frame(this, rect, AppTheme.PressLift.Value, Godot.Colors.Transparent);
        else if (_hovered)
        {
            // The press-lift at a reduced alpha, outlined with the rule colour.
            var soft = AppTheme.PressLift.Value;
            soft.A *= 0.6f;
            DeckChrome.Frame(this, rect, soft, AppTheme.Rule.Value);
        }
    }
}
