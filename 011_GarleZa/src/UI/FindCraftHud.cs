using System;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>
/// The HUD chip that puts the map back on the player's craft. It shows only while
/// the craft is out of view; a tap, or the desktop hotkey, raises
/// <see cref="FindRequested"/>.
/// </summary>
[Godot.ScriptPath("res://scripts/ui/FindCraftHud.cs")]
public sealed partial class FindCraftHud : Control
{
    /// <summary>The default input action whose binding the chip shows as its hint.</summary>
    public const string HotkeyAction = "map_find_craft";

    /// <summary>The input action whose binding the chip shows as its hint.</summary>
    public string HintAction { get; set; } = HotkeyAction;

    /// <summary>True while the craft is out of view — the chip shows only then.</summary>
    public Func<bool> IsCraftLost;

    /// <summary>True while something else is open over this chip; the chip hides
    /// for as long as it is set.</summary>
    public bool Suppressed = false;

    public string Tooltip = Mark("Center the map on your craft");

    private static readonly string ButtonText = Mark("MY CRAFT");

    /// <summary>Fired by a tap on the chip — the map centres on the craft.</summary>
    public Action FindRequested;

    /// <summary>The craft's map glyph, shown on the chip.</summary>
    public Func<VesselMapIcon> CraftIcon;

    /// <summary>Whether the chip is drawn lit. Absent, its lit state is left as it is.</summary>
    public Func<bool> IsLit;

    /// <summary>The direction to the craft, shown on the chip. Absent, the bearing
    /// is left as it is.</summary>
    public Func<Vector2> CraftBearing;

    /// <summary>Metres to the craft — shown under the bearing while above zero.</summary>
    public Func<double> CraftDistanceMetres;

    public bool MatchCentrePadWidth;

    private MarginContainer _host;
    private FindCraftKey _button;
    private bool _lastShown = false;
    private double _shownDistance = -1.0;
    private float _padWidth = -1f;
    private bool _occupying;

    /// <summary>A screen band the hosting screen announces as taken; the chip sits
    /// above it and centres on it. Null = nothing announced.</summary>
    public System.Nullable<Godot.Rect2> DockArea { get; set; }

    /// <summary>The height the chip takes up above its base while it shows, so other
    /// elements can stack above it. 0 while the chip is hidden.</summary>
    public static float OccupiedHeightPx { get; private set; } = 0f;

    /// <summary>The button's rect in screen space while the chip is on screen; null
    /// while hidden.</summary>
    public System.Nullable<Rect2> ButtonGlobalRect =>
        IsNodeReady() && Visible && _button.Visible ? _button.GetGlobalRect() : null;

    public override void _Ready()
    {
        // Fills the screen but ignores the mouse, so only the button takes presses.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        _host = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_host);
        _host.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        // Grows upward from the bottom edge, so the bottom margin lifts the chip.
        _host.GrowVertical = GrowDirection.Begin;
        // The host ignores the mouse, so the button has to stop it itself to
        // claim presses that land on it.
        _button = new FindCraftKey
        {
            Text = T(ButtonText), Touch = AppTheme.IsMobile,
            MouseFilter = MouseFilterEnum.Stop,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkEnd,
        };
        TouchTapHandler.Attach(_button, () =>
        {
            FindRequested?.Invoke();
        });
        _host.AddChild(_button);
        // Starts hidden to match _lastShown being false, so the first lost frame fades it in.
        Visible = false;
        AddToGroup("responsive_ui");
        RefreshResponsiveLayout();
    }
    public override void _ExitTree()
    {
        // Clears the shared height only if this instance set it, so a chip that never showed
        // leaves another chip's value alone.
        if (_occupying)
            OccupiedHeightPx = 0f;
        _occupying = false;
    }

    // Scale factors are read every frame already, so this only refreshes the
    // touch mode and hint text and forces one reflow of the margins.
    public void RefreshResponsiveLayout()
    {
        if (_button == null) return;
        _button.Touch = AppTheme.IsMobile;
        RefreshHint();
        // Resetting the cached margins forces the next shown frame to rewrite the left and right
        // overrides, which are never negative, and in practice the bottom one too.
        _lastBottomMargin = _lastLeftMargin = _lastRightMargin = -1;
    }

    // The hint names the key bound to HintAction; only the desktop HUD shows it.
    private void RefreshHint()
    {
        // The hint is empty off the desktop HUD, without settings, or when the action has no
        // binding.
        string key = AppTheme.UseDesktopFlightHud && FrontendHost.Current?.Settings is { } s
            ? GameKeyMap.BindingLabelFor(s, HintAction) ?? "" : "";
        _button.Hint = key;
        _button.TooltipText = TooltipKeys.Compose(T(Tooltip), key);
    }

    public override void _Process(double delta)
    {
        bool lost = !Suppressed && (IsCraftLost?.Invoke() ?? false);
        // Fades run only on a change of state, not every frame.
        if (lost != _lastShown)
        {
            _lastShown = lost;
            if (lost) UiFade.Show(this);
            else UiFade.Hide(this);
            // Re-read on each appearance so a key rebound while hidden is picked up.
            if (lost) RefreshHint();
        }
        if (!lost)
        {
            if (_occupying)
                OccupiedHeightPx = 0f;
            _occupying = false;
            return;
        }
        _occupying = true;

        if (CraftIcon != null) _button.Icon = CraftIcon();
        // On mobile, optionally pad the button to the centre cluster's width so the
        // two line up; rounded to whole pixels, and cleared otherwise.
        float padW = MatchCentrePadWidth && !AppTheme.UseDesktopFlightHud
            ? Mathf.Round(2f * FlightControls.ShownCentreClusterHalfWidthPx()) : 0f;
        // Set only on change to avoid a relayout every frame.
        if (padW != _padWidth)
        {
            _padWidth = padW;
            _button.CustomMinimumSize = new Vector2(padW, 0f);
        }

        if (IsLit != null) _button.Lit = IsLit();
        if (CraftBearing != null) _button.Bearing = CraftBearing();
        if (CraftDistanceMetres != null
            && FreeCamera.RoundedDistance(CraftDistanceMetres()) is double fine && fine != _shownDistance)
        {
            _shownDistance = fine;
            // A distance of zero or less shows no detail text.
            _button.Detail = fine > 0 ? FreeCamera.DistanceText(fine) : "";
        }

        // Sit it just above the central control cluster, its actions and the
        // astronaut HUD, and above an announced dock band if there is one.
        bool desktop = AppTheme.UseDesktopFlightHud;
        float edge = desktop ? AppTheme.Deck.S(12f) : AppTheme.S(8f);
        int bottom = Mathf.RoundToInt(FlightControls.CentralControlBaseClearancePx()
            + FlightControlsController.CentreActionsHeightPx + AstronautHud.OccupiedHeightPx
            + edge);
        // Keeps the chip's base at least edge above the band's lower edge. Example: viewport 1080,
        // band bottom 1000, edge 8 gives 88; the larger of this and the cluster stack wins.
        if (DockArea is Rect2 band) bottom = Mathf.Max(bottom,
            Mathf.RoundToInt(GetViewportRect().Size.Y - band.End.Y + edge));
        if (bottom != _lastBottomMargin)
        {
            _lastBottomMargin = bottom;
            _host.AddThemeConstantOverride(MarginBottom, bottom);
        }

        // Centre the chip on the announced dock band, or on desktop on the deck
        // strip, by offsetting the host's side margins.
        int left = 0;
        // A strip one pixel wide or less is treated as absent.
        Rect2 strip = FlightControlsController.DeckStripRectPx;
        if (DockArea is Rect2 band1)
            left = Mathf.RoundToInt((band1.GetCenter().X - GetGlobalRect().GetCenter().X) * 2f);
        else if (desktop && strip.Size.X > 1f)
            left = Mathf.RoundToInt((strip.GetCenter().X - GetGlobalRect().GetCenter().X) * 2f);
        // A negative offset becomes a right margin instead, so neither margin is ever below zero.
        int leftW = Mathf.Max(left, 0), rightW = Mathf.Max(-left, 0);
        if (leftW != _lastLeftMargin) { _lastLeftMargin = leftW; _host.AddThemeConstantOverride(MarginLeft, leftW); }
        if (rightW != _lastRightMargin) { _lastRightMargin = rightW; _host.AddThemeConstantOverride(MarginRight, rightW); }

        // Static and shared by every instance; it covers the button plus the edge gap, not the
        // bottom margin, and is refreshed every shown frame.
        OccupiedHeightPx = _button.GetCombinedMinimumSize().Y + edge;
    }

    // HUD hit-test: true while the point lies on the visible button.
    public bool IsPointOverControls(Vector2 point) =>
        ButtonGlobalRect is Rect2 r && r.HasPoint(point);

    private static readonly StringName MarginBottom = "margin_bottom";
    private static readonly StringName MarginLeft = "margin_left";
    private static readonly StringName MarginRight = "margin_right";
    private int _lastBottomMargin = -1, _lastLeftMargin = -1, _lastRightMargin = -1;
}
