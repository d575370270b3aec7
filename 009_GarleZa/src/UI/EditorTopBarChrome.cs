using Godot;
using GarleZa.Core.Hud;

namespace GarleZa.UI;

/// <summary>Docked bar chrome shared by Master Editor and Map Editor: bar, dock,
/// button and title styling helpers.</summary>
public static class EditorTopBarChrome
{
    /// <summary>
    /// The edge of the screen a panel docks against. DockStyle draws its rule on the opposite side,
    /// the one facing the content.
    /// </summary>
    public enum DockEdge
    {
        Left,
        Right,
        Bottom,
        Top,
    }

    public const float BasePanelHeight = 52;

    /// <summary>Editor top bars — 52px at 1280×720, uniform HUD scale around it.</summary>
    public const float BaseHeight = 52;

    /// <summary>Lucide chevron-left: left-weighted ink inset, px / font size.</summary>
    private const float ChevronLeftInkInset = 0.375f;

    public static float Height => AppTheme.S(BaseHeight);

    /// <summary>Attach desktop drag-to-scroll without changing mobile swipe scroll.</summary>
    public static DragScroll BindScroll(Node host, string path)
    {
        var scroll = host.GetNode<DragScroll>(path);
        scroll.MouseDragScroll = AppTheme.IsDesktop;
        return scroll;
    }

    /// <summary>Shared header row height with zeroed margins for player and map editors.</summary>
    public static void LayoutSlot(MarginContainer slot, bool includeSafeTop)
    {
        // Only pixel insets are added here. The safe top sits on top of the scaled bar height, so
        // the slot still gets the full bar below a notch.
        var safeTop = includeSafeTop ? UiSafeArea.TopPx() : 0;
        slot.CustomMinimumSize = new Vector2(0, Height + safeTop);
        foreach (var margin in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            slot.AddThemeConstantOverride(margin, 0);
    }

    /// <summary>Shared full-width editor bar chrome — Master, Map, and In-game.</summary>
    public static void StylePanel(PanelContainer panel)
    {
        panel.CustomMinimumSize = new Vector2(0, AppTheme.S(BaseHeight));
        // Top dock style gives a full-width bar one rule, along its bottom edge.
        UiThemeBinding.AddUiStyleboxOverride(panel, "panel", DockStyle(DockEdge.Top));
        TooltipPlacement.MarkBand(panel);
    }

    /// <summary>Bar padding; a visible leading Back adds its chrome inset to the gutters.</summary>
    public static void StylePad(
        MarginContainer pad,
        bool includeSafeTop,
        Button leadingBack = null,
        bool includeSafeSides = true)
    {
        // The same vertical padding goes above and below. A safe top inset is added only to the
        // top margin.
        var vertical = Mathf.RoundToInt(AppTheme.S(4f));
        var safeTop = includeSafeTop ? UiSafeArea.TopPx() : 0;
        if (leadingBack is not null)
            leadingBack.Alignment = HorizontalAlignment.Left;

        // Gutters owns the horizontal math, so StylePad and callers that need the numbers alone
        // agree.
        var (left, right) = Gutters(leadingBack, includeSafeSides);
        pad.AddThemeConstantOverride("margin_left", left);
        pad.AddThemeConstantOverride("margin_right", right);
        pad.AddThemeConstantOverride("margin_top", vertical + safeTop);
        pad.AddThemeConstantOverride("margin_bottom", vertical);
    }

    /// <summary>Resolved left/right content margins after Back inset and optional safe sides.</summary>
    public static (int Left, int Right) Gutters(
        Button leadingBack = null,
        bool includeSafeSides = true)
    {
        // Compact layouts use tighter gutters, 6 against 10 before scaling.
        var horizontal = Mathf.RoundToInt(AppTheme.S(AppTheme.IsCompact ? 6f : 10f));
        var left = horizontal;
        // A hidden Back takes no space, so it adds no inset.
        if (leadingBack is not null && leadingBack.Visible)
        {
            // The inset is the stylebox's left margin plus the chevron's empty ink. For example, a
            // 20 px font adds 20 × 0.375 = 7.5 px before rounding. A missing stylebox counts as 0.
            var strip = leadingBack.GetThemeStylebox("normal");
            left += Mathf.RoundToInt((strip?.GetMargin(Side.Left) ?? 0f)
                                     + leadingBack.GetThemeFontSize("font_size") * ChevronLeftInkInset);
        }

        if (!includeSafeSides)
            return (horizontal, left);

        // Safe insets are already in pixels, so they are added after scaling.
        var (safeLeft, _, safeRight, _) = UiSafeArea.InsetsPx();
        return (horizontal + safeLeft, left + safeRight);
    }

    /// <summary>Safe-area insets for a dock: only the side it touches the screen edge on.</summary>
    public static (int Left, int Right) SafeSides(DockEdge edge)
    {
        var (left, _, right, _) = UiSafeArea.InsetsPx();
        // Top and Bottom docks span the full width, so they take both side insets.
        return edge switch
        {
            DockEdge.Left => (left, 0),
            DockEdge.Right => (0, right),
            _ => (left, right),
        };
    }

    /// <summary>Dockable side panels: loose inner padding + edge rule; optional notch clearance.</summary>
    public static void StyleDock(
        PanelContainer panel,
        DockEdge edge,
        float marginX = 14,
        float marginY = 12,
        bool safeSides = false)
    {
        var box = DockStyle(edge, marginX, marginY);
        // The insets are added after DockStyle has scaled the margins, because they are already
        // pixels.
        if (safeSides)
        {
            var (left, right) = SafeSides(edge);
            box.ContentMarginLeft += left;
            box.ContentMarginRight += right;
        }

        UiThemeBinding.AddUiStyleboxOverride(panel, "panel", box);
    }

    public static StyleBoxFlat DockStyle(DockEdge edge, float marginX = 0, float marginY = 0)
    {
        // Clamped to at least 1 px, so the rule never rounds away at small scales.
        var line = System.Math.Max(1, Mathf.RoundToInt(AppTheme.S(1f)));
        var box = new UiStyleBox
        {
            BgColor = AppTheme.Surface,
            BorderColor = AppTheme.SolidEdge(AppTheme.Surface, AppTheme.EdgeColor()),
            ContentMarginLeft = AppTheme.S(marginX),
            ContentMarginRight = AppTheme.S(marginX),
            ContentMarginTop = AppTheme.S(marginY),
            ContentMarginBottom = AppTheme.S(marginY),
        };

        switch (edge)
        {
            case DockEdge.Top:
                box.BorderWidthBottom = line;
                break;
            case DockEdge.Bottom:
                box.BorderWidthTop = line;
                break;
            case DockEdge.Left:
                box.BorderWidthRight = line;
                break;
            case DockEdge.Right:
                box.BorderWidthLeft = line;
                break;
        }

        return box;
    }

    public static void StyleIconButton(
        Button button,
        UiColor tint,
        int fontSize,
        float side = 40,
        bool applyFontColors = true)
    {
        // A null button is a no-op. Callers may pass optional nodes.
        if (button is null)
            return;

        button.Flat = true;
        button.FocusMode = Control.FocusModeEnum.None;
        // On desktop the default 40 is capped to 36 before scaling. On mobile it is raised to at
        // least 40.
        var d = ToolSide(side);
        button.CustomMinimumSize = new Vector2(d, d);
        button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        button.AddThemeFontOverride("font", LucideIcons.Font);
        button.AddThemeFontSizeOverride("font_size",
            AppTheme.FontSize(System.Math.Min(fontSize, 20)));
        button.AddThemeConstantOverride("h_separation", 0);
        // Normal and disabled share the plate, so a disabled key differs only by its font colour.
        UiThemeBinding.AddUiStyleboxOverride(button, "normal", IconStyle(tint, 0f));
        UiThemeBinding.AddUiStyleboxOverride(button, "hover", HoverPlate());
#if GARLEZA_OTHER_VERSION // a lit box's halo (glow) is another version's
        UiThemeBinding.AddUiStyleboxOverride(button, "pressed", AppTheme.LitBox(AppTheme.Accent, fill: true, glow: false));
        UiThemeBinding.AddUiStyleboxOverride(button, "hover_pressed", AppTheme.LitBox(AppTheme.Accent, fill: true, glow: false));
#else
        UiThemeBinding.AddUiStyleboxOverride(button, "pressed", AppTheme.LitBox(AppTheme.Accent, fill: true));
        UiThemeBinding.AddUiStyleboxOverride(button, "hover_pressed", AppTheme.LitBox(AppTheme.Accent, fill: true));
#endif
        UiThemeBinding.AddUiStyleboxOverride(button, "disabled", IconStyle(tint, 0f));
        UiThemeBinding.AddUiStyleboxOverride(button, "focus", AppTheme.EmptyFocus());
        if (applyFontColors)
        {
            UiThemeBinding.AddUiColorOverride(button, "font_color", tint);
            UiThemeBinding.AddUiColorOverride(button, "font_hover_color", AppTheme.TextPrimary);
            UiThemeBinding.AddUiColorOverride(button, "font_pressed_color", AppTheme.Accent);
            UiThemeBinding.AddUiColorOverride(button, "font_disabled_color", AppTheme.DisabledColor(AppTheme.TextSecondary));
        }

        UiFocus.DisableFor(button);
    }

    public static void StylePrimaryButton(Button button, int fontSize = 18)
    {
        if (button is null)
            return;

        // One glyph = Lucide icon key; longer text = labelled key.
        var bare = string.IsNullOrEmpty(button.Text) || button.Text.Length <= 1;
        var d = ToolSide(40);
        button.FocusMode = Control.FocusModeEnum.None;
        button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        button.AutowrapMode = TextServer.AutowrapMode.Off;
        if (bare)
        {
            button.AddThemeFontOverride("font", LucideIcons.Font);
            button.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
            button.CustomMinimumSize = new Vector2(d, d);
        }
        else
        {
            button.Text = DeckLegendCase.Apply(button.Text);
            button.AddThemeFontOverride("font", AppTheme.HudBoldFont);
            button.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(13));
            button.CustomMinimumSize = new Vector2(AppTheme.S(88), d);
        }

        Keycap.Attach(button, KeycapChrome.Variant.Primary, 2f, bare ? 0 : 16);
        // Every non-disabled state keeps the Cta colour, so the label does not shift colour on
        // hover or press.
        foreach (var color in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color", })
            UiThemeBinding.AddUiColorOverride(button, color, AppTheme.Cta);
        UiThemeBinding.AddUiColorOverride(button, "font_disabled_color", AppTheme.TextDisabled);

        UiFocus.DisableFor(button);
    }

    /// <summary>Dock-header filter chip. <paramref name="ruleSide"/> is the side that draws the rule line.</summary>
    public static void StyleDockHeaderButton(Button button, Side ruleSide = Side.Bottom)
    {
        // Every state uses the same side margins and draws the rule only on ruleSide. Even the
        // transparent normal plate shows the line, and the text does not move between states.
        StyleBoxFlat Plate(UiColor fill)
        {
            var line = System.Math.Max(1, Mathf.RoundToInt(AppTheme.S(1f)));
            var box = new UiStyleBox
            {
                BgColor = fill,
                BorderColor = AppTheme.EdgeColor(),
                ContentMarginLeft = AppTheme.S(8f),
                ContentMarginRight = AppTheme.S(8f),
            };
            box.SetBorderWidth(ruleSide, line);
            return box;
        }

        button.FocusMode = Control.FocusModeEnum.None;
        button.AutowrapMode = TextServer.AutowrapMode.Off;
        button.AddThemeFontOverride("font", AppTheme.HeadingFont);
        button.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(13));

        UiThemeBinding.AddUiStyleboxOverride(button, "normal", Plate((UiColor)Colors.Transparent));
        UiThemeBinding.AddUiStyleboxOverride(button, "hover", Plate(AppTheme.PressLift));
        UiThemeBinding.AddUiStyleboxOverride(button, "pressed", Plate(AppTheme.AccentMuted));
        UiThemeBinding.AddUiStyleboxOverride(button, "hover_pressed", Plate(AppTheme.AccentMuted));
        UiThemeBinding.AddUiStyleboxOverride(button, "focus", AppTheme.EmptyFocus());
        UiThemeBinding.AddUiColorOverride(button, "font_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(button, "font_hover_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(button, "font_pressed_color", AppTheme.AccentBright);

        UiFocus.DisableFor(button);
    }

    public static void StyleTitle(Label label)
    {
        label.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(14));
        UiThemeBinding.AddUiColorOverride(label, "font_color", AppTheme.TextPrimary);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    }

    /// <summary>Tool title: title styling with the heading font and legend casing.</summary>
    public static void StyleToolTitle(Label label)
    {
        // The heading font must be set after StyleTitle, or StyleTitle's font would win.
        StyleTitle(label);
        label.AddThemeFontOverride("font", AppTheme.HeadingFont);
        label.Text = DeckLegendCase.Apply(label.Text);
    }

    public static void StyleSubtitle(Label label, UiColor? color = null)
    {
        label.AddThemeFontOverride("font", AppTheme.MonoFont);
        label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
        UiThemeBinding.AddUiColorOverride(label, "font_color", color ?? AppTheme.TextSecondary);
        label.VerticalAlignment = VerticalAlignment.Center;
        // No wrapping plus an ellipsis trim keeps long titles on one line inside the fixed bar
        // height.
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    }

    // ------------------------------------------------------------------ mobile

    /// <summary>Key footprint on a docked bar: 48px on mobile, tool size elsewhere.</summary>
    public static float BarKeySide(float side = 40f) =>
        AppTheme.IsMobile ? AppTheme.S(48f) : ToolSide(side);

    /// <summary>The bar's keys are tools: Lucide glyphs only, no words. On mobile the
    /// key grows to the touch footprint and the glyph gets bigger.</summary>
    public static void StyleBarTool(
        Button button,
        UiColor tint,
        int fontSize,
        float side = 40f,
        bool applyFontColors = true,
        bool thinGlyph = false)
    {
        // The base styling must run first so the mobile size and font set after it override it.
        // This also lifts the 20 font cap for bar tools.
        StyleIconButton(button, tint, fontSize, side, applyFontColors);
        if (button is null || !AppTheme.IsMobile)
            return;
        // Square touch key, 48 before scaling on mobile.
        button.CustomMinimumSize = Vector2.One * BarKeySide(side);
        // Bigger Lucide source — widening the key only pads the ink inside it.
        button.AddThemeFontSizeOverride("font_size",
            AppTheme.FontSize(thinGlyph ? MobileThinGlyph : MobileToolGlyph));
    }

    /// <summary>Big Lucide source for the bar keys: the key's edge is the hitbox,
    /// so a bigger font fills the whole key instead of framing a small glyph.</summary>
    public const int MobileToolGlyph = 26;

    /// <summary>Thin-stroke Lucide glyphs (search/more) look small at the tool size,
    /// so they draw one notch bigger than <see cref="MobileToolGlyph"/>.</summary>
    public const int MobileThinGlyph = 32;

    /// <summary>The big green button on a mobile bar wears a Lucide glyph big
    /// enough to read at a thumb.</summary>
    public static void StyleBarPrimary(Button button)
    {
        if (button is null)
            return;
        if (!AppTheme.IsMobile)
        {
            StylePrimaryButton(button);
            return;
        }
        StylePrimaryButton(button, MobileToolGlyph);
        // Only bare glyph keys become the square touch key. Labelled keys keep the size
        // StylePrimaryButton gave them, and the glyph font size has no effect on their 13 pt
        // label.
        if (button.Text.Length <= 1)
            button.CustomMinimumSize = Vector2.One * BarKeySide();
    }

    /// <summary>Keys sit in air on a phone bar: breathing room above and below the row.</summary>
    public static void AddMobileKeyAir(MarginContainer pad, bool includeSafeTop)
    {
        // Desktop keeps the padding from StylePad untouched.
        if (!AppTheme.IsMobile)
            return;
        var air = Mathf.RoundToInt(AppTheme.S(8f));
        // This replaces the top and bottom margins StylePad set, so call it after StylePad with
        // the same includeSafeTop.
        pad.AddThemeConstantOverride("margin_top",
            air + (includeSafeTop ? UiSafeArea.TopPx() : 0));
        pad.AddThemeConstantOverride("margin_bottom", air);
    }

    /// <summary>Horizontal gap between edge-to-edge bar items: phones get air, desktop
    /// keeps its compact separation.</summary>
    public static float KeyGap => AppTheme.S(AppTheme.IsMobile ? 8f : 4f);

    /// <summary>Edge-to-edge tool sizing helper: desktop caps the key at 36px,
    /// mobile keeps it at least 40px.</summary>
    public static float ToolSide(float side) =>
        AppTheme.IsMobile
            ? AppTheme.S(System.Math.Max(side, 40f))
            : AppTheme.S(System.Math.Min(side, 36f));

    /// <summary>
    /// A fill alpha of 0, as used here, gives a plate with no visible fill or border.
    /// </summary>
    public static StyleBoxFlat IconStyle(UiColor tint, float fillAlpha) =>
        UiKit.RoundBox(AppTheme.WithA(tint, fillAlpha), (UiColor)Colors.Transparent, 0, 0, 0, null, 0, 2f);

    private static StyleBoxFlat HoverPlate() =>
        UiKit.RoundBox(AppTheme.PressLift, AppTheme.Rule, 1, 0, 0, null, 0, 2f);
}
