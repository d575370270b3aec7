/*
 * Shows the current maneuver guidance in a modal card: a title, a goal paragraph, up to eight step
 * rows and an optional route line. Show adds the panel to a parent, and _Ready builds a
 * full-screen dismiss surface, a centred card and a fixed pool of rows, then fills them once.
 * _Process re-reads the guidance every few frames but rewrites labels only when a text signature
 * changes, and it refits the scroll height whenever the viewport height changes. The panel fades
 * itself out when dismissed, or when the world has no body, vessel, Lagrange or stellar target.
 * MarqueeChrome holds shared colour constants.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

[Godot.ScriptPath("res://scripts/ui/ManeuverInfoPanel.cs")]
public partial class ManeuverInfoPanel : Godot.Control
{
    /// <summary>
    /// Unscaled card width; _Ready clamps the scaled value to the viewport width minus 56 scaled
    /// units.
    /// </summary>
    private const float CardWidth = 480f;
    /// <summary>
    /// Rows are created once, and RefreshCard loops over this pool, so guidance lines past the
    /// eighth are never shown.
    /// </summary>
    private const int StepRowPool = 8;

    private WorldState _world = null!;
    /// <summary>
    /// Concatenation of the last rendered guidance; it stays null until the first RefreshCard.
    /// </summary>
    private string? _guidanceSignature;
    private const int RefreshEveryFrames = 6;
    /// <summary>
    /// Starts at zero, so the first _Process frame runs a refresh. That refresh is not forced and
    /// returns early if nothing changed since _Ready.
    /// </summary>
    private int _framesUntilRefresh;
    private readonly List<(Control Row, Label Marker, Label Body)> _rows = new();
    /// <summary>
    /// Shared by all instances: it rises in _EnterTree and falls in _ExitTree, so AnyOpen is true
    /// while any panel is in the scene tree.
    /// </summary>
    private static int _openCount;

    private Label _title = null!;
    private Label _goal = null!;
    private Label _route = null!;
    private DragScroll _scroll = null!;
    private VBoxContainer _col = null!;
    private float _cardWidth;
    /// <summary>
    /// Viewport height used by the last FitHeight; _Process refits when the height differs from
    /// this by more than one pixel.
    /// </summary>
    private float _lastFitViewportY;
    /// <summary>
    /// Set by both Close and the no-target branch of _Process, so only one fade-out is ever
    /// started.
    /// </summary>
    private bool _closing;

    public static bool AnyOpen => _openCount > 0;
    public override void _EnterTree() => _openCount++;
    public override void _ExitTree() => _openCount--;

    public static ManeuverInfoPanel Show(WorldState world, Node parent)
    {
        // _world must be set before the node becomes ready, because _Ready calls RefreshCard,
        // which reads it.
        var panel = new ManeuverInfoPanel { _world = world };
        parent.AddChild(panel);
        return panel;
    }

    // click-catcher là full-rect, con kỷ luật anchor/offset — KHÔNG pivot-then-position.
    public override void _Ready()
    {
        AppTheme.ApplyTo(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Always mode keeps the panel refreshing and closable while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        MouseFilter = MouseFilterEnum.Stop;
        // This flat full-rect button sits behind the card and acts as the tap-outside-to-close
        // surface.
        var dismiss = new Button { Flat = true };
        dismiss.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        UiFocus.DisableFor(dismiss);
        AddChild(dismiss);
        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        center.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(center);
        var accent = AppTheme.Accent;
        // Example at scale 1: in a viewport 400 wide, cardW = min(480, 400 - 56) = 344.
        float cardW = Mathf.Min(AppTheme.S(CardWidth), GetViewportRect().Size.X - AppTheme.S(56f));
        var card = new PanelContainer { CustomMinimumSize = new Vector2(cardW, 0f) };
        UiThemeBinding.AddUiStyleboxOverride(card, "panel", UiKit.RoundBox(
            AppTheme.Deck.ScrimSolid, AppTheme.Deck.Line, 1, 4f, 4f, null, 0f, 2f));
        center.AddChild(card);
        // The predicate accepts only taps outside the card's global rect, so tapping the card
        // itself does not dismiss it.
        TouchTapHandler.Attach(dismiss, Close,
            pos => !card.GetGlobalRect().HasPoint(pos));

        var margin = new MarginContainer();
        foreach (var key in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            margin.AddThemeConstantOverride(key, Mathf.RoundToInt(AppTheme.S(18f)));
        card.AddChild(margin);
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        margin.AddChild(root);

        _scroll = new DragScroll();
        root.AddChild(_scroll);
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6f)));
        _col = col;
        _scroll.AddChild(col);
        ScrollEdgeFade.Attach(_scroll, col, 28f);

        // Deck register: font + size token + role colour.
        _title = UiKit.MonoLabel("", 20, AppTheme.Deck.Ink);
        Deck(_title, AppTheme.HudBoldFont, 16, AppTheme.Deck.Ink);
        col.AddChild(_title);
        col.AddChild(new GarleZa.UI.Hud.DeckRule { Vertical = false });
        col.AddChild(UiKit.Spacer(2f));
        _goal = UiKit.SansLabel("", 14, AppTheme.TextPrimary);
        Deck(_goal, AppTheme.HudFont, 14, AppTheme.Deck.Ink);
        _goal.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _goal.CustomMinimumSize = new Vector2(cardW - AppTheme.S(46f), 0f); // margins 18+18+border 2+buffer
        col.AddChild(_goal);
        col.AddChild(UiKit.Spacer(6f));
        // All rows start hidden; RefreshCard shows one row per guidance line.
        for (int i = 0; i < StepRowPool; i++)
        {
            var row = StepRow(accent, cardW, out var marker, out var body);
            row.Visible = false;
            col.AddChild(row);
            _rows.Add((row, marker, body));
        }
        col.AddChild(UiKit.Spacer(8f));
        _route = UiKit.SansLabel("", 11, AppTheme.WithA(AppTheme.TextSecondary, 0.85f));
        Deck(_route, AppTheme.HudFont, 12, AppTheme.Deck.Label);
        _route.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _route.CustomMinimumSize = new Vector2(cardW - AppTheme.S(46f), 0f);
        _route.Visible = false;
        col.AddChild(_route);

        // The footer key stays outside the scroll so a tall guidance card can scroll
        // without losing its visible CTA.
        var dismissKey = new GarleZa.UI.Hud.DeckKey
        {
            Text = Loc.T("GOT IT"),
            Touch = AppTheme.IsMobile,
        };
        TouchTapHandler.Attach(dismissKey, Close);
        dismissKey.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        root.AddChild(dismissKey);

        _cardWidth = cardW;
        RefreshCard(true);
        UiFade.Retrigger(this);
    }

    private void FitHeight()
    {
        // Returns early if the controls have not been built yet.
        if (_scroll == null || _col == null) return;
        float vh = GetViewportRect().Size.Y;
        _lastFitViewportY = vh;
        // The scroll height is the content height, capped at the viewport height minus 150, and
        // that cap is never below 80. With vh 600 and content 700 the height is 450; with vh 200
        // it is 80. The width subtracts 36 for the two 18-unit margins.
        float maxH = vh - AppTheme.S(150f);
        float contentH = _col.GetCombinedMinimumSize().Y;
        _scroll.CustomMinimumSize = new Vector2(_cardWidth - AppTheme.S(36f),
            Mathf.Min(contentH, Mathf.Max(AppTheme.S(80f), maxH)));
    }

    public override void _Process(double delta)
    {
        // The panel closes only when every kind of navigation target is null.
        if (_world.NavTargetBodyId == null && _world.NavTargetVesselId == null
            && _world.Navigation.LagrangeTarget == null
            && _world.StellarTarget == null)
        {
            if (_closing) return;
            _closing = true;
            UiFade.FreeFade(this);
            return;
        }
        // The guidance is re-read at most once every RefreshEveryFrames (6) frames.
        if (--_framesUntilRefresh <= 0)
        {
            _framesUntilRefresh = RefreshEveryFrames;
            RefreshCard(false);
        }
        if (Math.Abs(GetViewportRect().Size.Y - _lastFitViewportY) > 1f) FitHeight();
    }

    private void RefreshCard(bool force)
    {
        var g = ManeuverGuide.Of(_world);
        // Lines are joined with newlines, so any change in phase, title, goal, route or any line
        // produces a new signature.
        var signature = $"{g.Phase}|{g.Title}|{g.Goal}|{g.RouteLine}|{string.Join("\n", g.Lines)}";
        if (!force && signature == _guidanceSignature) return;
        _guidanceSignature = signature;

        _title.Text = Loc.T(g.Title);
        _goal.Text = Loc.T(g.Goal);
        int ordinalBase = 1;
        // Steps get numbers only for phases that have actionable moves; for None, coast, arrival,
        // planning or no route, every row shows a bullet.
        bool ordered = g.NextMove != ManeuverPhase.None
            && g.NextMove != ManeuverPhase.InterstellarCoast
            && g.NextMove != ManeuverPhase.Arrived
            && g.NextMove != ManeuverPhase.Planning
            && g.NextMove != ManeuverPhase.NoRoute;
        for (int i = 0; i < _rows.Count; i++)
        {
            var (row, marker, body) = _rows[i];
            if (i >= g.Lines.Count) { row.Visible = false; continue; }
            // Context lines precede the ordered plan, so they never consume step ordinals.
            bool contextual = i < g.ContextLineCount;
            // Example: with ContextLineCount 1, three lines and an ordered phase, the markers read
            // •, 1, 2.
            int ordinal = ordered && !contextual ? ordinalBase++ : 0;
            marker.Text = ordinal > 0 ? $"{ordinal}" : "•";
            body.Text = Loc.T(g.Lines[i]);
            row.Visible = true;
        }
        _route.Text = g.RouteLine != null ? Loc.T(g.RouteLine) : "";
        _route.Visible = g.RouteLine != null;
        // FitHeight is deferred so it runs after this call returns, once the new label text is in
        // place, and measures the column then.
        CallDeferred(nameof(FitHeight));
    }

    /// <summary>
    /// Replaces the font, the size (from the Deck size token) and the colour set by the UiKit
    /// constructors, so the token values win.
    /// </summary>
    private static void Deck(Label label, Font font, int token, Color color)
    {
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(token));
        UiThemeBinding.AddUiColorOverride(label, "font_color", color);
    }

    private void Close()
    {
        // Repeated taps, or a close that comes after the no-target fade, are ignored.
        if (_closing) return;
        _closing = true;
        UiAudio.Instance?.PlayClack();
        UiFade.FreeFade(this);
    }

    /// <summary>
    /// The marker is a fixed narrow column. The body's minimum width is the card width minus 70,
    /// and it wraps by word so long steps grow downward.
    /// </summary>
    private static Control StepRow(UiColor accent, float cardWidth,
        out Label marker, out Label body)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        marker = UiKit.MonoLabel("•", 13, accent);
        Deck(marker, AppTheme.HudBoldFont, 14, AppTheme.Deck.Magenta);
        marker.CustomMinimumSize = new Vector2(AppTheme.S(16f), 0f);
        marker.VerticalAlignment = VerticalAlignment.Top;
        marker.SizeFlagsVertical = SizeFlags.Fill;
        row.AddChild(marker);
        body = UiKit.SansLabel("", 13, AppTheme.TextPrimary);
        Deck(body, AppTheme.HudFont, 14, AppTheme.Deck.Title);
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.VerticalAlignment = VerticalAlignment.Top;
        body.SizeFlagsVertical = SizeFlags.Fill;
        body.CustomMinimumSize = new Vector2(cardWidth - AppTheme.S(70f), 0f);
        body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(body);
        return row;
    }
}

/// <summary>
/// Stroke width plus translucent cyan fill (alpha 0.16) and stroke (alpha 0.90) colours, for use
/// elsewhere.
/// </summary>
internal static class MarqueeChrome
{
    // Cold-cyan "draw window" chrome.
    public const float StrokeWidth = 1.5f;
    public static readonly Color Fill = new(0.20f, 0.70f, 1.00f, 0.16f);
    public static readonly Color Stroke = new(0.35f, 0.85f, 1.00f, 0.90f);
}
