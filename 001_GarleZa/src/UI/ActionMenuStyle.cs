/*
 * Builds the styled pieces of an action menu and returns each one new: a panel background, header
 * and note labels, item rows and separators. It offers two parallel looks. One draws with the
 * general AppTheme colours through UiKit and UiThemeBinding. The other, the Deck set, uses
 * AppTheme.Deck tokens and the Hud deck controls. A caller builds an item with ItemButton and may
 * then hand it to AddLeadingIcon, which reads the button's text and Disabled state once, so both
 * should be final before that call. No state is kept between calls.
 */
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Shared look of an action menu (the long-press one, with more verbs, and the plain tap-to-interact one): one panel treatment and one item-row treatment, common to both windows.
/// </summary>
internal static class ActionMenuStyle
{
    /// <summary>
    /// Fill alpha is 1 when opaque is requested, otherwise 0.78 on mobile and 0.985 elsewhere, so
    /// the panel is only noticeably see-through on mobile. The border is the accent colour at 0.34
    /// alpha.
    /// </summary>
    public static StyleBoxFlat ChromeBox(bool opaque = false) =>
        UiKit.RoundBox(AppTheme.SurfaceFill(AppTheme.Surface, opaque ? 1f : AppTheme.IsMobile ? 0.78f : 0.985f), AppTheme.WithA(AppTheme.Accent, 0.34f), 1, 12f, 10f, null, 0f, 8f);

    /// <summary>
    /// Header text is 15 on compact layouts and 16 otherwise, in a row 38 high, with the colour
    /// picked per theme mode by AppTheme.ForModes.
    /// </summary>
    public static Label HeaderLabel(string text, float width) =>
        MenuLabel(text, AppTheme.IsCompact ? 15 : 16, AppTheme.ForModes(AppTheme.WithA(AppTheme.TextPrimary, 0.68f), AppTheme.TextSecondary), width, 38f);

    /// <summary>
    /// The note font is 14 on compact layouts and 13 otherwise, the reverse of the header's order,
    /// in a row 34 high with a dimmed secondary-text colour.
    /// </summary>
    public static Label DisabledNoteLabel(string text, float width) =>
        MenuLabel(text, AppTheme.IsCompact ? 14 : 13, AppTheme.DisabledColor(AppTheme.TextSecondary, 0.74f), width, 34f);

    /// <summary>
    /// Labels stay on one line and end in an ellipsis when too long. Their width is the menu width
    /// minus 24, the same inset ItemButton uses, so a 300-wide menu gives 276-wide labels and
    /// buttons.
    /// </summary>
    private static Label MenuLabel(string text, int fontSize, UiColor color, float width, float height)
    {
        Label l = UiKit.SansLabel(text, fontSize, color);
        l.AutowrapMode = TextServer.AutowrapMode.Off;
        l.ClipText = true;
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        l.CustomMinimumSize = AppTheme.Size(width - 24f, height);
        l.VerticalAlignment = VerticalAlignment.Center;
        return l;
    }

    /// <summary>
    /// A destructive item swaps the text, border and hover/pressed fills to the danger colours. The
    /// normal and disabled states use fully transparent boxes, so a row only shows a highlight on
    /// hover or press.
    /// </summary>
    public static Button ItemButton(string text, bool enabled, bool destructive, float width)
    {
        UiColor fg = destructive ? AppTheme.DangerBright : AppTheme.TextPrimary;
        UiColor accent = destructive ? AppTheme.WithA(AppTheme.DangerBright, 0.46f) : AppTheme.WithA(AppTheme.Accent, 0.34f);
        UiColor hover = destructive ? AppTheme.WithA(AppTheme.Danger, 0.12f) : AppTheme.WithA(AppTheme.Accent, 0.13f);
        // Text is left-aligned and clipped. FocusMode None, together with the empty focus box
        // below, keeps keyboard focus and any focus ring off these rows.
        var b = new Button { Text = text, Disabled = !enabled, Alignment = HorizontalAlignment.Left, ClipText = true, FocusMode = Control.FocusModeEnum.None };
        b.CustomMinimumSize = AppTheme.Size(width - 24f, 40f);
        b.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(AppTheme.IsCompact ? 15 : 14));
        UiThemeBinding.AddUiColorOverride(b, "font_color", fg);
        UiThemeBinding.AddUiColorOverride(b, "font_hover_color", destructive ? AppTheme.DangerBright : AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(b, "font_pressed_color", destructive ? AppTheme.DangerBright : AppTheme.Accent);
        UiThemeBinding.AddUiColorOverride(b, "font_disabled_color", AppTheme.TextDim);
        UiThemeBinding.AddUiStyleboxOverride(b, "normal", UiKit.RoundBox(Colors.Transparent, Colors.Transparent, 0, 8f, 4f, null, 0f, 6f));
        UiThemeBinding.AddUiStyleboxOverride(b, "hover", UiKit.RoundBox(hover, accent, 1, 8f, 4f, null, 0f, 6f));
        // Pressed uses a stronger fill (0.20 alpha) and a brighter border than hover, so the press
        // reads as a step beyond hover.
        UiThemeBinding.AddUiStyleboxOverride(b, "pressed", UiKit.RoundBox(destructive ? AppTheme.WithA(AppTheme.Danger, 0.20f) : AppTheme.WithA(AppTheme.Accent, 0.20f), destructive ? AppTheme.WithA(AppTheme.DangerBright, 0.60f) : AppTheme.WithA(AppTheme.AccentBright, 0.56f), 1, 8f, 4f, null, 0f, 6f));
        UiThemeBinding.AddUiStyleboxOverride(b, "disabled", UiKit.RoundBox(Colors.Transparent, Colors.Transparent, 0, 8f, 4f, null, 0f, 6f));
        UiThemeBinding.AddUiStyleboxOverride(b, "focus", AppTheme.EmptyFocus());
        UiFocus.DisableFor(b);
        return b;
    }

    /// <summary>
    /// Glyph, then a space, then the item's own text (which keeps its own newline for the long-press menu's second line).
    /// </summary>
    public static void AddLeadingIcon(Button button, string glyph, bool destructive)
    {
        // The text is taken out of the button and redrawn by a child label beside the icon.
        // Clearing button.Text stops the button from also drawing it underneath.
        string t = button.Text;
        button.Text = "";
        // Every added child ignores the mouse, so clicks and hover still reach the button itself.
        var margins = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // The margin container fills the button's rect, with 8 units of padding on each side.
        margins.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        margins.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(8f)));
        margins.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(AppTheme.S(8f)));
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        margins.AddChild(row);
        // Same 15/14 sizes as ItemButton's font, so icon rows match plain rows.
        int fontSize = AppTheme.IsCompact ? 15 : 14;
        // The colour is fixed here from button.Disabled. Enabling or disabling the button
        // afterwards does not recolour the icon or text.
        UiColor color = button.Disabled ? AppTheme.TextDim : (destructive ? AppTheme.DangerBright : AppTheme.TextPrimary);
        var icon = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        LucideIcons.ApplyTo(icon, glyph);
        icon.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        UiThemeBinding.AddUiColorOverride(icon, "font_color", color);
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(icon);
        // The text label expands to take whatever width the icon leaves and trims with an ellipsis
        // instead of wrapping.
        Label text = UiKit.SansLabel(t, fontSize, color);
        text.MouseFilter = Control.MouseFilterEnum.Ignore;
        text.AutowrapMode = TextServer.AutowrapMode.Off;
        text.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(text);
        button.AddChild(margins);
    }

    public static StyleBoxFlat DeckChromeBox()
    {
        // The Deck-scaled radius and margin are divided by the general scale AppTheme.S(1). For
        // example, Deck.S(8)=12 with S(1)=1.5 passes 8. The 0.01 floor keeps a zero scale from
        // dividing by zero.
        return UiKit.RoundBox(AppTheme.Deck.ScrimSolid, AppTheme.Deck.Line, 1, AppTheme.Deck.S(8f) / Mathf.Max(0.01f, AppTheme.S(1f)), AppTheme.Deck.S(6f) / Mathf.Max(0.01f, AppTheme.S(1f)), null, 0f, 2f);
    }

    /// <summary>
    /// Upper-casing uses the invariant culture, so the header's letters do not change with the
    /// user's locale.
    /// </summary>
    public static Control DeckHeader(string text) => new GarleZa.UI.Hud.DeckText { Text = text.ToUpperInvariant(), Bold = true, FontToken = 11, Color = AppTheme.Deck.Title };

    public static Control DeckNote(string text)
    {
        // Unlike the clipped DisabledNoteLabel, the deck note wraps at word boundaries and takes
        // no mouse input.
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", AppTheme.HudFont);
        l.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(12));
        UiThemeBinding.AddUiColorOverride(l, "font_color", AppTheme.Deck.Label);
        return l;
    }

    /// <summary>
    /// Touch follows AppTheme.IsMobile, and the item stretches across the menu width.
    /// </summary>
    public static BaseButton DeckItem(string text, bool enabled, bool destructive) =>
        new GarleZa.UI.Hud.DeckMenuItem { Text = text, Destructive = destructive, Disabled = !enabled, AlignStart = true, Touch = AppTheme.IsMobile, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };

    public static Control DeckSeparator() => new GarleZa.UI.Hud.DeckRule { Vertical = false };

    /// <summary>
    /// A rule one unit high stretching across the menu in primary text colour at 0.52 alpha. It
    /// ignores the mouse so it never blocks a row.
    /// </summary>
    public static ColorRect Separator() => UiThemeBinding.WithUiColor(new ColorRect
    {
        CustomMinimumSize = AppTheme.Size(0f, 1f),
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        MouseFilter = Control.MouseFilterEnum.Ignore
    }, AppTheme.WithA(AppTheme.TextPrimary, 0.52f));
}
