/*
 * Builds and restyles Godot controls for menus, settings forms, dialogs, tab strips and list rows,
 * scaling every size through AppTheme.S, AppTheme.FontSize or AppTheme.TouchMin. Most public
 * factories create a node and hand it to a matching Apply* method, and scene-built nodes can call
 * that Apply* method directly, so each widget's geometry and colors live in one place. Colors and
 * styleboxes go through UiThemeBinding overrides rather than raw theme overrides, while fonts,
 * font sizes and constants use Godot's own override calls. Several builders attach handlers
 * (Resized, Toggled, MinimumSizeChanged, Draw) that recompute sizes or styles later. The handlers
 * close over per-call locals, and the class has no mutable static fields; its static state is
 * constants and read-only arrays.
 */
using System;
using System.Text.RegularExpressions;
using GarleZa.Core.Bodies;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>Small imperative Godot widget builder for reusable application and
/// presentation UI surfaces.</summary>
public static class UiKit
{
    /// <summary>The floor every tap target respects.</summary>
    public const float CompactTouchDp = 44f;

    /// <summary>Every input-height surface uses the same fixed value.</summary>
    private const float SearchClearKeyHeight = 40f;

    /// <summary>
    /// Node name under which the search field's clear key is stored on its LineEdit; SearchClearKey
    /// looks the name up so a second ApplySearchField call restyles the existing key instead of
    /// adding another.
    /// </summary>
    private const string SearchClearKeyName = "SearchClear";
    /// <summary>
    /// Unscaled height of a label stacked above its control; it is also the desktop floor for
    /// ApplyIconButton and the size given to the search clear key's plain icon style.
    /// </summary>
    private const float StackedLabelHeight = 32f;

    /// <summary>Left-aligned form labels get a fixed column; controls own the rest.</summary>
    private const float FormLabelWidth = 130f;

    /// <summary>A slider column tracks the requested width until a stacked row forces height.</summary>
    internal const float ControlColumnWidth = 320f;

    /// <summary>Known fixed-width readouts; covers every slider's real endpoints with room to spare.</summary>
    private const int ReadoutWidthSamples = 16;

    /// <summary>The tightest inset at which tab labels still feel separated.</summary>
    private const float TabMinInset = 5;

    /// <summary>Node name of a detail row's trailing icon.</summary>
    public const string DetailRowTrailingIcon = "TrailingIcon";

    /// <summary>
    /// Name of the MarginContainer that ApplyActionRow adds; a later call on the same button finds
    /// it by this name and replaces it.
    /// </summary>
    private const string ActionRowContentName = "ActionRowContent";

    /// <summary>
    /// Unscaled width of a gauge's label column; Gauge passes it through AppTheme.S.
    /// </summary>
    private const float GaugeLabelWidth = 112;

    /// <summary>
    /// Unscaled width of a gauge's right-aligned value column.
    /// </summary>
    private const float GaugeValueWidth = 44;

    /// <summary>
    /// Unscaled track height that Gauge passes as the ProgressBar height.
    /// </summary>
    private const float GaugeTrackHeight = 6;

    /// <summary>
    /// Glyph size passed to EditorTopBarChrome.StyleIconButton for the standalone screen header's
    /// back button.
    /// </summary>
    private const int ScreenHeaderBackGlyph = 20;
    /// <summary>
    /// Child name of the hairline that ApplyDimRule adds; the lookup by this name keeps a
    /// re-applied rule to one hairline.
    /// </summary>
    private const string DeckRuleName = "DeckHairline";

    /// <summary>
    /// Read from AppTheme on each access, so the value is never held by this class.
    /// </summary>
    private static Font MonoFont => AppTheme.MonoFont;

    /// <summary>The body's identity dot: its palette color with a halo chosen by
    /// kind; stars, worlds holding an atmosphere or gas, and black holes each
    /// take their own halo.</summary>
    public static UiBodyDot BodyDot(CelestialBody body) => new UiBodyDot
    {
        Tint = BodyPalette.Identity(body),
        Halo = body.IsBlackHole
            ? UiBodyDot.HaloKind.BlackHole
            : UiBodyDot.HaloOfKind(body.Kind) ?? (BodyClass.IsStellar(body)
                ? UiBodyDot.HaloKind.Star
                : body.Atmosphere != null || body.Gas != null
                    ? UiBodyDot.HaloKind.Atmosphere
                    : UiBodyDot.HaloKind.None),
        CustomMinimumSize = AppTheme.Size(10, 10),
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    /// <summary>
    /// Wraps the base font in a new FontVariation whose per-glyph spacing is the scaled spacing
    /// rounded to whole pixels; for example, a spacing of 1 at a UI scale of 2 adds 2 pixels
    /// between glyphs.
    /// </summary>
    public static Font TrackedFont(Font baseFont, float spacing) =>
        new FontVariation
        {
            BaseFont = baseFont,
            SpacingGlyph = Mathf.RoundToInt(AppTheme.S(spacing)),
        };

    /// <summary>
    /// Builds one stylebox with the same border width on all four sides, the same radius on all
    /// four corners, and scaled content margins (marginX left and right, marginY top and bottom);
    /// the fill color is used unchanged.
    /// </summary>
    public static UiStyleBox RoundBox(UiColor fill, UiColor border, int borderWidth = 0,
        float marginX = 12, float marginY = 8, UiColor? shadow = null,
        float shadowSize = 0, float cornerRadius = 2)
    {
        // A zero or negative borderWidth means no border; any positive width is kept at least 1
        // pixel after scaling, so a thin border at a small UI scale does not round away.
        int scaledBorder = borderWidth <= 0 ? 0
            : Math.Max(1, Mathf.RoundToInt(AppTheme.S(borderWidth)));
        // The requested radius is capped at 2 before scaling, so a caller asking for 8 gets the
        // same corners as one asking for 2.
        int scaledRadius = Mathf.RoundToInt(
            AppTheme.S(Math.Min(cornerRadius, 2)));
        // Only a box that has both a border and rounded corners gets its border color passed
        // through AppTheme.SolidEdge together with the fill.
        if (scaledBorder > 0 && scaledRadius > 0)
            border = AppTheme.SolidEdge(fill, border);
        return new UiStyleBox
        {
            BgColor = fill,
            BorderColor = border,
            BorderWidthLeft = scaledBorder,
            BorderWidthTop = scaledBorder,
            BorderWidthRight = scaledBorder,
            BorderWidthBottom = scaledBorder,
            CornerRadiusTopLeft = scaledRadius,
            CornerRadiusTopRight = scaledRadius,
            CornerRadiusBottomLeft = scaledRadius,
            CornerRadiusBottomRight = scaledRadius,
            ContentMarginLeft = AppTheme.S(marginX),
            ContentMarginRight = AppTheme.S(marginX),
            ContentMarginTop = AppTheme.S(marginY),
            ContentMarginBottom = AppTheme.S(marginY),
        };
    }

    /// <summary>
    /// Raises the control's minimum height to the scaled 44 touch floor. It raises the width only
    /// when square is set or the control already has a positive minimum width, so a zero width that
    /// lets the container decide stays zero. Example at scale 1: (0, 30) becomes (0, 44), (60, 20)
    /// becomes (60, 44), and (0, 30) with square becomes (44, 44).
    /// </summary>
    public static T EnsureTouchMin<T>(T control, bool square = false)
        where T : Control
    {
        // On a desktop layout that is not compact the control is returned unchanged.
        if (!AppTheme.IsMobile && !AppTheme.IsCompact) return control;
        float min = AppTheme.S(CompactTouchDp);
        var size = control.CustomMinimumSize;
        control.CustomMinimumSize = new Vector2(
            square || size.X > 0 ? Math.Max(size.X, min) : size.X,
            Math.Max(size.Y, min));
        return control;
    }

    /// <summary>
    /// The icon string becomes the button's text and is drawn in the lucide icon font that
    /// ApplyIconButton sets; without an action the caller wires Pressed itself.
    /// </summary>
    public static Button IconButton(string icon, Action action = null,
        float size = CompactTouchDp)
    {
        var btn = new Button { Text = icon };
        ApplyIconButton(btn, size);
        if (action != null) btn.Pressed += () => action();
        return btn;
    }

    public static void ApplyIconButton(Button btn, float size = CompactTouchDp)
    {
        // On mobile the square side comes from AppTheme.TouchMin. Elsewhere it is 82% of the
        // requested size but never under StackedLabelHeight, then scaled: a size of 44 gives
        // S(36.08), and a size of 20 gives S(32).
        float touch = AppTheme.IsMobile
            ? AppTheme.TouchMin(new Vector2(size, size)).Y
            : AppTheme.S(Math.Max(size * 0.82f, StackedLabelHeight));
        // ApplyBaseButton sets the square minimum and removes focus; the vertical flag keeps the
        // button square instead of stretching in a tall row.
        ApplyBaseButton(btn, new Vector2(touch, touch));
        btn.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        btn.AddThemeFontOverride("font", LucideIcons.Font);
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(18));
        UiThemeBinding.AddUiColorOverride(btn, "font_color", AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(btn, "font_hover_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(btn, "font_pressed_color", AppTheme.Accent);
        // The keycap chrome is attached in its Default variant; font_disabled_color is set after
        // it.
        Keycap.Attach(btn, KeycapChrome.Variant.Default, 2, 8, 8);
        UiThemeBinding.AddUiColorOverride(btn, "font_disabled_color", AppTheme.TextDisabled);
    }

    /// <summary>Unbacked icon tool used by compact rows and editor bars.</summary>
    public static Button PlainIconButton(string icon, Action action = null,
        float size = CompactTouchDp)
    {
        var btn = new Button { Text = icon };
        ApplyPlainIconButton(btn, size);
        if (action != null) btn.Pressed += () => action();
        return btn;
    }

    /// <summary>
    /// An icon button with no keycap. Normal and disabled states are transparent, hover shows a 6%
    /// white or black wash picked by AppTheme.ForModes, and pressed shows a 4% wash with the glyph
    /// moved down S(2) through PlainPlate's topShift.
    /// </summary>
    public static void ApplyPlainIconButton(Button btn, float size = CompactTouchDp)
    {
        var target = new Vector2(size, size);
        // Mobile goes through TouchMin; other platforms use the scaled square directly, with no
        // floor.
        ApplyBaseButton(btn, AppTheme.IsMobile ? AppTheme.TouchMin(target) : AppTheme.Size(size, size));
        btn.AddThemeFontOverride("font", LucideIcons.Font);
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(18));
        UiThemeBinding.AddUiColorOverride(btn, "font_color", AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(btn, "font_hover_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(btn, "font_pressed_color", AppTheme.Accent);
        UiThemeBinding.AddUiColorOverride(btn, "font_disabled_color", AppTheme.TextDisabled);
        UiThemeBinding.AddUiStyleboxOverride(btn, "normal", PlainPlate(Colors.Transparent));
        UiThemeBinding.AddUiStyleboxOverride(btn, "hover",
            PlainPlate(AppTheme.ForModes(AppTheme.WithA(Colors.White, 0.06f), AppTheme.WithA(Colors.Black, 0.06f))));
        UiThemeBinding.AddUiStyleboxOverride(btn, "pressed",
            PlainPlate(AppTheme.ForModes(AppTheme.WithA(Colors.White, 0.04f), AppTheme.WithA(Colors.Black, 0.04f)), AppTheme.S(2)));
        UiThemeBinding.AddUiStyleboxOverride(btn, "disabled", PlainPlate(Colors.Transparent));
    }

    /// <summary>
    /// With an icon the native text is cleared and a full-rect row of icon plus text labels draws
    /// the caption instead; the icon keeps TextSecondary while the text uses the given color.
    /// Without an icon the plain button text is used.
    /// </summary>
    public static Button TextButton(string text, Action action = null, string icon = null,
        UiColor? color = null)
    {
        var btn = new Button();
        ApplyTextButton(btn, color);
        if (icon != null)
        {
            // Cleared so the button's own caption does not draw underneath the overlay row.
            btn.Text = "";
            var row = new HBoxContainer
            {
                Alignment = BoxContainer.AlignmentMode.Center,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(5)));
            // The row fills the button; its Ignore mouse filter lets clicks fall through to the
            // button.
            row.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            btn.AddChild(row);

            var iconLabel = IconLabel(icon, AppTheme.IsCompact ? 13 : 14,
                AppTheme.TextSecondary);
            iconLabel.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(iconLabel);

            var textLabel = SansLabel(text, AppTheme.IsCompact ? 13 : 14,
                color ?? AppTheme.TextSecondary);
            textLabel.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(textLabel);
        }
        else btn.Text = text;
        if (action != null) btn.Pressed += () => action();
        return btn;
    }

    /// <summary>
    /// Normal, hover and pressed share one transparent box with S(8) by S(6) margins, so state
    /// changes show only as font color changes; the minimum comes from TouchMin(80, 36).
    /// </summary>
    public static void ApplyTextButton(Button btn, UiColor? color = null)
    {
        ApplyBaseButton(btn, AppTheme.TouchMin(new Vector2(80, 36)));
        btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var flat = new UiStyleBox { BgColor = new UiColor(0, 0, 0, 0) };
        flat.ContentMarginLeft = flat.ContentMarginRight = AppTheme.S(8);
        flat.ContentMarginTop = flat.ContentMarginBottom = AppTheme.S(6);
        UiThemeBinding.AddUiStyleboxOverride(btn, "normal", flat);
        UiThemeBinding.AddUiStyleboxOverride(btn, "hover", flat);
        UiThemeBinding.AddUiStyleboxOverride(btn, "pressed", flat);
        UiThemeBinding.AddUiColorOverride(btn, "font_color", color ?? AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(btn, "font_hover_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(btn, "font_pressed_color", AppTheme.Accent);
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(AppTheme.IsCompact ? 13 : 14));
    }

    public static Button NavigationButton(string destination, Action action = null,
        bool onArtwork = false)
    {
        var btn = new Button();
        ApplyNavigationButton(btn, destination, onArtwork);
        if (action != null) btn.Pressed += () => action();
        return btn;
    }

    /// <summary>
    /// Builds a left-aligned back button that reads as an arrow followed by the destination in
    /// upper case (invariant culture), in tracked mono.
    /// </summary>
    public static void ApplyNavigationButton(Button btn, string destination,
        bool onArtwork = false)
    {
        string label = destination;

        string text = "←  " + label.ToUpperInvariant();
        int fontSize = AppTheme.FontSize(11);
        // The caption is measured at the final font size in scaled pixels.
        float wide = AppTheme.MonoFont.GetStringSize(text,
            HorizontalAlignment.Left, -1.0f, fontSize).X;
        // The measured width is divided by AppTheme.UiScale to put it back in the unscaled units
        // that the literal 36 beside it uses, and 20 units of padding are added before TouchMin.
        ApplyBaseButton(btn, AppTheme.TouchMin(new Vector2(wide / AppTheme.UiScale + 20, 36)));
        btn.Text = text;
        btn.Alignment = HorizontalAlignment.Left;
        btn.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        btn.AutowrapMode = TextServer.AutowrapMode.Off;
        btn.AddThemeFontOverride("font", TrackedFont(AppTheme.MonoFont, 1));
        btn.AddThemeFontSizeOverride("font_size", fontSize);
        UiThemeBinding.AddUiColorOverride(btn, "font_color", onArtwork
            ? AppTheme.SecondaryOnArtwork : AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(btn, "font_hover_color", onArtwork
            ? AppTheme.AccentBrightOnArtwork : AppTheme.AccentBright);
        UiThemeBinding.AddUiColorOverride(btn, "font_pressed_color", onArtwork
            ? AppTheme.AccentOnArtwork : AppTheme.Accent);
        // The normal box is transparent with 8 by 6 margins; hover uses a mode-dependent faint
        // wash, and pressed uses a 14% accent fill.
        var plain = RoundBox(Colors.Transparent, Colors.Transparent, 0, 8, 6);
        var hover = RoundBox(AppTheme.ForModes(
            AppTheme.WithA(AppTheme.SurfaceBright, 0.42f),
            AppTheme.WithA(AppTheme.TextOnArtwork, 0.12f)), Colors.Transparent, 0, 8, 6);
        var pressed = RoundBox(AppTheme.WithA(AppTheme.AccentOnArtwork, 0.14f),
            Colors.Transparent, 0, 8, 6);
        // The pressed caption sinks S(2) by moving margin from the bottom to the top; the bottom
        // is clamped at zero so the margin never goes negative.
        pressed.ContentMarginTop += AppTheme.S(2);
        pressed.ContentMarginBottom = Math.Max(0, pressed.ContentMarginBottom - AppTheme.S(2));
        UiThemeBinding.AddUiStyleboxOverride(btn, "normal", plain);
        UiThemeBinding.AddUiStyleboxOverride(btn, "hover", hover);
        UiThemeBinding.AddUiStyleboxOverride(btn, "pressed", pressed);
        // The disabled state reuses the transparent normal box.
        UiThemeBinding.AddUiStyleboxOverride(btn, "disabled", plain);
    }

    /// <summary>
    /// A navigation header pairs the back button with a second element in a
    /// <c>GridContainer</c>: two columns on a landscape compact or mobile
    /// window, one column otherwise.
    /// </summary>
    public static void ApplyNavigationHeader(GridContainer header, Button backButton,
        string destination, bool onArtwork = false)
    {
        // Two columns only on a compact or mobile window in landscape; portrait and desktop
        // windows stack the header in one column.
        bool wrapWhenNarrow = (AppTheme.IsCompact || AppTheme.IsMobile)
            && !AppTheme.IsPortrait;
        header.Columns = wrapWhenNarrow ? 2 : 1;
        header.AddThemeConstantOverride("h_separation",
            Mathf.RoundToInt(AppTheme.S(12)));
        header.AddThemeConstantOverride("v_separation",
            Mathf.RoundToInt(AppTheme.S(2)));
        // The back button is fully restyled here, so a header applied twice still ends with one
        // consistent style.
        ApplyNavigationButton(backButton, destination, onArtwork);
        // Side by side, the button centers on the neighbor's height; stacked, it hugs the top.
        backButton.SizeFlagsVertical = wrapWhenNarrow
            ? Control.SizeFlags.ShrinkCenter : Control.SizeFlags.ShrinkBegin;
    }

    /// <summary>Dialog-styled button; the icon argument is not drawn.</summary>
    public static Button OutlinedButton(string text, Action action = null, string icon = null,
        bool primary = false, bool destructive = false, bool accent = false, bool selected = false)
    {
        // BaseButton starts with a zero minimum; ApplyDialogButton then sets the real minimum from
        // the text and the touch floor.
        var btn = BaseButton(Vector2.Zero);
        btn.Text = text;
        ApplyDialogButton(btn, primary, destructive, accent, selected);
        if (action != null) btn.Pressed += () => action();
        return btn;
    }

    /// <summary>
    /// Dialog action with a leading lucide glyph inside a full-rect margin:
    /// the margin's left inset places the glyph, and the button's text is
    /// pushed past the glyph so the pair never overlaps.
    /// </summary>
    public static Button LeadIconDialogButton(string text, string icon, Action action = null,
        bool selected = false, int iconFontSize = 16)
    {
        // The base is an ordinary dialog button; the glyph's color follows the selected state the
        // same way the dialog text color does.
        var btn = DialogButton(text, action, selected: selected);
        var textColor = selected ? AppTheme.AccentBright : AppTheme.TextPrimary;

        // Scaled distance from the button's left edge to the glyph.
        int lead = Mathf.RoundToInt(AppTheme.S(14));
        var slot = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        slot.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        slot.AddThemeConstantOverride("margin_left", lead);
        btn.AddChild(slot);
        var glyph = IconLabel(icon, iconFontSize, textColor);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        slot.AddChild(glyph);

        // Natural-width floor: without it a longer translation would run
        // under the glyph.
        float glyphWidth = LucideIcons.Font.GetStringSize(icon,
            HorizontalAlignment.Left, -1.0f, AppTheme.FontSize(iconFontSize)).X;
        // The caption's left inset is the lead, plus the glyph's measured width, plus a S(6) gap;
        // for example, at scale 1 a 16-pixel glyph gives 14 + 16 + 6 = 36.
        float textInset = lead + glyphWidth + AppTheme.S(6);
        // Only states whose current stylebox is a StyleBoxEmpty receive the inset; states with any
        // other box type keep their margins.
        foreach (var state in LeadIconStyleStates)
        {
            if (btn.GetThemeStylebox(state) is StyleBoxEmpty box)
                box.ContentMarginLeft = textInset;
        }
        // The floor is the caption's width in the HUD bold font at size 13, plus the inset, plus
        // one more lead as right padding. A 60-pixel caption with a 36 inset and a 14 lead needs
        // 110.
        float floor = ButtonFont.GetStringSize(btn.Text, HorizontalAlignment.Left, -1.0f,
            AppTheme.FontSize(13)).X + textInset + lead;

        // The button keeps whichever width is larger, its existing minimum or the floor, and its
        // height is unchanged.
        btn.CustomMinimumSize = new Vector2(Math.Max(btn.CustomMinimumSize.X, floor), btn.CustomMinimumSize.Y);
        return btn;
    }

    /// <summary>
    /// Flat, token-colored Deck command button for modal and inspector
    /// actions; [KeycapBg] owns the key silhouette, move, and shadow.
    /// </summary>
    public static Button DialogButton(string text, Action action = null,
        bool primary = false, bool destructive = false, bool selected = false)
    {
        var btn = BaseButton(Vector2.Zero);
        btn.Text = text;
        ApplyDialogButton(btn, primary, destructive, selected: selected);
        if (action != null) btn.Pressed += () => action();
        return btn;
    }

    /// <summary>
    /// Paints the Deck command coat: width fits the text, never below the
    /// touch minimum.
    /// </summary>
    public static void ApplyDialogButton(Button btn, bool primary = false,
        bool destructive = false, bool accent = false, bool selected = false)
    {
        // Wrapping and clipping are turned off so the legend stays on one line at the width
        // computed below.
        btn.AutowrapMode = TextServer.AutowrapMode.Off;
        btn.ClipText = false;
        // The text is turned into its deck legend before it is measured, so the width matches what
        // is drawn.
        if (!string.IsNullOrEmpty(btn.Text)) btn.Text = DeckLegend(btn.Text);
        var touchMin = AppTheme.TouchMin(new Vector2(96, 44));
        // The natural width is the legend in HUD bold at size 13 plus S(28) of side padding; an
        // empty text contributes zero.
        float naturalWidth = string.IsNullOrEmpty(btn.Text)
            ? 0f
            : AppTheme.HudBoldFont.GetStringSize(btn.Text, HorizontalAlignment.Left, -1.0f,
                AppTheme.FontSize(13)).X + AppTheme.S(28);
        // Each axis keeps the largest of the natural size, the touch minimum and any existing
        // minimum. Example at scale 1: a 50-pixel legend gives 78, which the 96 touch width
        // overrides.
        btn.CustomMinimumSize = new Vector2(
            Math.Max(naturalWidth, Math.Max(touchMin.X, btn.CustomMinimumSize.X)),
            Math.Max(touchMin.Y, btn.CustomMinimumSize.Y));
        // Dialog buttons never take keyboard focus.
        btn.FocusMode = Control.FocusModeEnum.None;
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(13));

        // Destructive outranks Primary, Accent and Selected.
        if (destructive)
        {
            Keycap.Attach(btn, KeycapChrome.Variant.Danger, 2, 14, 8);
            ApplyStableButtonTextColor(btn, AppTheme.DangerText);
        }
        else if (primary)
        {
            Keycap.Attach(btn, KeycapChrome.Variant.Primary, 2, 14, 8);
            ApplyStableButtonTextColor(btn, AppTheme.Cta);
        }
        else if (accent)
        {
            Keycap.Attach(btn, KeycapChrome.Variant.Accent, 2, 14, 8);
            ApplyStableButtonTextColor(btn, AppTheme.Accent);
        }
        else if (selected)
        {
            Keycap.Attach(btn, KeycapChrome.Variant.Segment, 2, 14, 8);
            ApplyStableButtonTextColor(btn, AppTheme.AccentBright);
        }
        else
        {
            // The plain branch sets only the normal and hover font colors, leaving the pressed
            // colors unset here.
            Keycap.Attach(btn, KeycapChrome.Variant.Default, 2, 14, 8);
            UiThemeBinding.AddUiColorOverride(btn, "font_color", AppTheme.TextPrimary);
            UiThemeBinding.AddUiColorOverride(btn, "font_hover_color", AppTheme.TextPrimary);
        }
        UiThemeBinding.AddUiColorOverride(btn, "font_disabled_color", AppTheme.TextDisabled);
    }

    /// <summary>
    /// Every printed legend in this class (buttons, tabs, nav items, badges, screen titles) goes
    /// through this one helper, so their casing stays consistent.
    /// </summary>
    private static string DeckLegend(string text) =>
        DeckLegendCase.Apply(text);

    /// <summary>Scene buttons already carry the HUD bold font.</summary>
    private static Font ButtonFont => AppTheme.HudBoldFont;

    /// <summary>Section voice: HUD sentence case.</summary>
    public static string SectionText(string text) =>
        HudSentenceCase.Apply(text);

    /// <summary>Pins every button state to one color: Godot's per-state
    /// color overrides would otherwise leak through selection and theme resets.</summary>
    private static void ApplyStableButtonTextColor(Button btn, UiColor color)
    {
        UiThemeBinding.AddUiColorOverride(btn, "font_color", color);
        UiThemeBinding.AddUiColorOverride(btn, "font_hover_color", color);
        UiThemeBinding.AddUiColorOverride(btn, "font_pressed_color", color);
        // font_disabled_color is not part of the pinned set; ApplyDialogButton sets it separately
        // after pinning.
        UiThemeBinding.AddUiColorOverride(btn, "font_hover_pressed_color", color);
    }

    /// <summary>
    /// A general keycap button. The tint applies only to the normal font color; hover and pressed
    /// use the theme's primary and accent colors, and the disabled color is derived from the tint
    /// through AppTheme.DisabledColor at 0.35.
    /// </summary>
    public static void ApplyButton(Button btn, UiColor? tint = null,
        Vector2? minSize = null, int fontSize = 14)
    {
        UiColor color = tint ?? AppTheme.TextPrimary;
        btn.AutowrapMode = TextServer.AutowrapMode.Off;
        btn.ClipText = false;
        // The minimum size is touched only when one is given, so a scene-set minimum survives a
        // call without minSize.
        if (minSize.HasValue) btn.CustomMinimumSize = AppTheme.TouchMin(minSize.Value);
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        UiThemeBinding.AddUiColorOverride(btn, "font_color", color);
        UiThemeBinding.AddUiColorOverride(btn, "font_hover_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(btn, "font_pressed_color", AppTheme.Accent);
        UiThemeBinding.AddUiColorOverride(btn, "font_disabled_color",
            AppTheme.DisabledColor(color, 0.35f));

        // Key chrome rests at the flat Normal face rung.
        Keycap.Attach(btn, KeycapChrome.Variant.Default, 2, 12, 7);
        // UiFocus.DisableFor runs last, after the keycap chrome is attached.
        UiFocus.DisableFor(btn);
    }

    public static Button Button(string text, Vector2 minSize, UiColor? tint = null,
        int fontSize = 14)
    {
        var btn = new Button { Text = text };
        // Unlike ApplyButton, this factory always passes a minimum size, so the new button always
        // gets TouchMin of minSize.
        ApplyButton(btn, tint, minSize, fontSize);
        return btn;
    }

    public static void ApplyLineEdit(LineEdit edit, Vector2? minSize = null,
        int fontSize = 14, bool outlined = false, bool monospace = false)
    {
        // The minimum goes through TouchMin, the same as buttons, so a field is never shorter than
        // the touch floor.
        if (minSize.HasValue) edit.CustomMinimumSize = AppTheme.TouchMin(minSize.Value);
        edit.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        // Codes (share codes, ids) read in the mono face.
        if (monospace) edit.AddThemeFontOverride("font", AppTheme.MonoFont);
        // Outlined replaces only the normal stylebox; the focus, read-only and other states keep
        // whatever the theme gives them.
        if (outlined)
        {
            var box = AppTheme.Box(AppTheme.InputFill,
                AppTheme.ForModes(AppTheme.WithA(AppTheme.TextSecondary, 0.3f),
                    AppTheme.InputBorder),
                2, 1, 10, 6);
            UiThemeBinding.AddUiStyleboxOverride(edit, "normal", box);
        }
    }

    /// <summary>
    /// Search field: trims a trailing ellipsis from the placeholder, draws a
    /// leading magnifier glyph, and replaces the native clear button with a
    /// clear key of matching height.
    /// </summary>
    public static void ApplySearchField(LineEdit edit, Vector2? minSize = null,
        int fontSize = 14)
    {
        // ApplyLineEdit runs first because the minimum height it sets is read below as the clear
        // key's side.
        ApplyLineEdit(edit, minSize, fontSize);
        // The native clear button is turned off; the custom clear key below replaces it.
        edit.ClearButtonEnabled = false;

        // A trailing ellipsis is stripped whether it is written as dots or a single character,
        // with surrounding spaces: "Search…" and "Find ... " become "Search" and "Find".
        edit.PlaceholderText = edit.PlaceholderText.TrimEnd('.', '…', ' ');
        // The key's side equals the field's minimum height, or, when no height is set, the touch
        // minimum of the fixed input height.
        float side = edit.CustomMinimumSize.Y > 0
            ? edit.CustomMinimumSize.Y
            : AppTheme.TouchMin(new Vector2(0, SearchClearKeyHeight)).Y;
        // The key is created on the first call and only restyled on later ones.
        var key = SearchClearKey(edit, side, fontSize);

        // The magnifier is also found by name, so repeated calls reuse one glyph label.
        var glyphLabel = edit.GetNodeOrNull<Label>("SearchGlyph");
        if (glyphLabel == null)
        {
            glyphLabel = IconLabel(LucideIcons.Search, fontSize, AppTheme.TextDim);
            glyphLabel.Name = "SearchGlyph";
            edit.AddChild(glyphLabel);
        }
        glyphLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        glyphLabel.VerticalAlignment = VerticalAlignment.Center;
        glyphLabel.HorizontalAlignment = HorizontalAlignment.Center;
        float glyphGap = AppTheme.S(10);
        float glyphWidth = LucideIcons.Font.GetStringSize(LucideIcons.Search,
            HorizontalAlignment.Left, -1.0f, AppTheme.FontSize(fontSize)).X;
        // LeftWide anchors pin the glyph to the left edge at full height; the offsets then place
        // it from one gap to one gap plus its measured width.
        glyphLabel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.LeftWide);
        glyphLabel.OffsetTop = 0;
        glyphLabel.OffsetBottom = 0;
        glyphLabel.OffsetLeft = glyphGap;
        glyphLabel.OffsetRight = glyphGap + glyphWidth;

        // Each input state's box reserves room on both sides: the left margin is two gaps plus the
        // glyph width, so text starts one gap after the glyph, and the right margin is the key's
        // side. At scale 1, font 14, a 14-pixel glyph gives a left margin of 34.
        foreach (string state in AppTheme.InputStates)
        {
            var glyphBox = AppTheme.InputBox(state);
            glyphBox.ContentMarginLeft = glyphGap * 2 + glyphWidth;
            glyphBox.ContentMarginRight = side;
            UiThemeBinding.AddUiStyleboxOverride(edit, state, glyphBox);
        }
        UiThemeBinding.AddUiColorOverride(edit, "font_placeholder_color",
            AppTheme.TextDim);
        // The key's starting visibility matches the current text and editability; from here on the
        // handlers keep it in step.
        key.Visible = edit.Text.Length > 0 && edit.Editable;
    }

    /// <summary>
    /// The search field's clear key, created once and restyled on every call.
    /// </summary>
    private static Button SearchClearKey(LineEdit edit, float side, int fontSize)
    {
        // Lookup by name ties the key to this one LineEdit; the handlers below are attached only
        // when the key is first created.
        var key = edit.GetNodeOrNull<Button>(SearchClearKeyName);
        if (key == null)
        {
            key = new Button
            {
                Name = SearchClearKeyName,
                Text = LucideIcons.X,
                TooltipText = Loc.T("Clear"),
                FocusMode = Control.FocusModeEnum.None,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            };
            edit.AddChild(key);

            // The key's press and the tap action below share this body. It does nothing on an
            // empty field, plays the clack if a UiAudio instance exists, clears the text, hides
            // the key, and on non-mobile platforms returns focus to the field.
            void ClearQuery()
            {
                if (edit.Text.Length == 0) return;
                UiAudio.Instance?.PlayClack();
                edit.Clear();
                key.Visible = false;
                if (!AppTheme.IsMobile) edit.GrabFocus();
            }

            key.Pressed += ClearQuery;
            // TextChanged handles typing; changes that raise no TextChanged, such as a change to
            // Editable, are caught by the Draw handler below.
            edit.TextChanged += text =>
                key.Visible = text.Length > 0 && edit.Editable;

            // Visibility changes during the edit's own Draw are deferred.
            edit.Draw += () =>
            {
                // Each redraw compares the key's visibility with the field's state and corrects it
                // only when the two differ.
                bool shows = edit.Text.Length > 0 && edit.Editable;
                // The change is deferred because it happens while the field is drawing.
                if (key.Visible != shows)
                    key.CallDeferred(CanvasItem.MethodName.SetVisible, shows);
            };

            // Registered only when no other tap action exists. A reader of this meta gets true
            // when the key is visible and the tap's local X falls inside the key's width at the
            // right edge; for a 300-wide field with a 40-wide key, that means X of 260 or more. In
            // that case the query is cleared.
            if (!edit.HasMeta("drag_scroll_tap_action")) edit.SetMeta(
                "drag_scroll_tap_action",
                Callable.From((Vector2 local) =>
                {
                    if (!key.Visible || local.X < edit.Size.X - key.Size.X) return false;
                    ClearQuery();
                    return true;
                }));
        }
        // The styling runs on every call. The plain icon style comes first because the font size
        // and dim color set after it replace the size and color it applies.
        ApplyPlainIconButton(key, StackedLabelHeight);
        key.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        UiThemeBinding.AddUiColorOverride(key, "font_color", AppTheme.TextDim);
        // Only the width is fixed; the height comes from the anchors.
        key.CustomMinimumSize = new Vector2(side, 0);
        // RightWide anchors with these offsets make the key fill the rightmost side-wide strip at
        // full height, the same strip that the input boxes' right margin leaves free.
        key.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.RightWide);
        key.OffsetTop = 0;
        key.OffsetBottom = 0;
        key.OffsetLeft = -side;
        key.OffsetRight = 0;
        return key;
    }

    public static Button Chip(string text, bool selected, Action action = null,
        float horizontalPadding = 14)
    {
        // A toggle button, so Godot keeps the pressed state that marks the chip as selected.
        var btn = new Button
        {
            Text = text,
            ToggleMode = true,
            ButtonPressed = selected,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(80, 42)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FocusMode = Control.FocusModeEnum.None,
        };
        // Keycap.Attach returns the chrome node; it is kept so the Toggled handler can switch its
        // variant.
        var bg = Keycap.Attach(btn, selected
            ? KeycapChrome.Variant.Segment
            : KeycapChrome.Variant.Default, 2, horizontalPadding, 8);
        ApplyChipTextColor(btn, selected);
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));

        // On every toggle the chrome switches between the Segment and Default variants and
        // redraws, the text color follows, and the chip joins or leaves the selection glide group.
        btn.Toggled += on =>
        {
            bg.StyleVariant = on ? KeycapChrome.Variant.Segment : KeycapChrome.Variant.Default;
            bg.QueueRedraw();
            ApplyChipTextColor(btn, on);

            // Selected indicator: one glide marker under the key.
            if (on) SelectionGlideGroup.Lit(btn, bg);
            else SelectionGlideGroup.Out(btn);
        };
        // The action runs on Pressed, independent of the toggle handler.
        if (action != null) btn.Pressed += () => action();
        return btn;
    }

    private static void ApplyChipTextColor(Button btn, bool on) =>
        ApplyStableButtonTextColor(btn, on ? AppTheme.AccentBright : AppTheme.TextPrimary);

    public static Label SectionLabel(string text, bool onArtwork = false)
    {
        var label = new Label { Text = text };
        ApplySectionLabel(label, onArtwork);
        return label;
    }

    /// <summary>Bold mono section heading.</summary>
    public static void ApplySectionLabel(Label label, bool onArtwork = false)
    {
        // The mono label style sets size and color; its font is replaced at once by HUD bold,
        // which is the font that remains.
        ApplyMonoLabel(label, 12,
            onArtwork ? AppTheme.SecondaryOnArtwork : AppTheme.TitleText);
        label.AddThemeFontOverride("font", AppTheme.HudBoldFont);
        // The text is rewritten through SectionText, so a scene label gets the same sentence case
        // as a built one.
        label.Text = SectionText(label.Text);
    }

    /// <summary>
    /// Below 560 logical pixels of width, form rows stack their label above the controls.
    /// </summary>
    internal static bool StackFormFields => AppTheme.LogicalWidth < 560;

    /// <summary>Height shared by form rows and their labels.</summary>
    internal static float FormRowHeight =>
        AppTheme.TouchMin(new Vector2(0, SearchClearKeyHeight)).Y;

    /// <summary>The left-aligned label of a settings form row.</summary>
    private static Label FormRowLabel(string text, bool forceStack = false)
    {
        // Stacked labels are S(32) tall and bottom-aligned so they sit just above their control;
        // side-by-side labels take a fixed S(130) column at the form row height and center
        // vertically.
        bool stacked = StackFormFields || forceStack;
        var label = SansLabel(text, 14, AppTheme.TextPrimary);
        label.CustomMinimumSize = stacked
            ? new Vector2(0, AppTheme.S(StackedLabelHeight))
            : new Vector2(AppTheme.S(FormLabelWidth), FormRowHeight);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.VerticalAlignment = stacked ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        return label;
    }

    /// <summary>Two columns: a left-aligned label, then the row's controls.
    /// A window below the 560-logical-pixel threshold, or a forced stack,
    /// puts the controls on the next line under their label.</summary>
    private static GridContainer FormGrid(bool forceStack = false)
    {
        // A stacked grid has one column and tighter vertical spacing (4 instead of 8) so each
        // label stays close to its controls.
        bool stacked = StackFormFields || forceStack;
        var grid = new GridContainer
        {
            Columns = stacked ? 1 : 2,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(stacked ? 4 : 8)));
        return grid;
    }

    public static Container ChoiceRow(string label, string[] options, int selected,
        Action<int> onChange, string[] optionTooltips = null, bool forceStack = false,
        UiChoiceRow.WrapGroup wrapGroup = null, bool fillColumn = false, bool allowReselect = false)
    {
        // Each choice plays the click sound before it reaches the caller's onChange.
        var buttons = UiMergedButtonRow.Choice(options, selected, i =>
        {
            UiAudio.Instance?.PlayClick();
            onChange(i);
        }, allowReselect);
        // Tooltips are assigned by index, one per entry in optionTooltips.
        if (optionTooltips != null)
            for (int i = 0; i < optionTooltips.Length; i++)
                buttons.SetCellTooltip(i, optionTooltips[i]);
        // The merged buttons take the same height as a form row's label.
        buttons.CustomMinimumSize = new Vector2(0, FormRowHeight);
        // The same stacking decision goes to the label and to the row so the two agree.
        bool stacked = StackFormFields || forceStack;
        return new UiChoiceRow(FormRowLabel(label, stacked), buttons, stacked, wrapGroup)
        {
            FillColumn = fillColumn,
        };
    }

    public static Control ToggleRow(string label, bool value, Action<bool> onChange,
        bool boxLeading = false)
    {
        // The label is the toggle's own text; UiToggle.ApplyLabelStyle styles it, and each toggle
        // forwards the new state to onChange.
        var toggle = new UiToggle
        {
            Text = label,
            ButtonPressed = value,
            BoxLeading = boxLeading,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        UiToggle.ApplyLabelStyle(toggle);
        toggle.Toggled += on => onChange(on);
        return toggle;
    }

    public static UiDisclosure Disclosure(string title, bool expanded = false) =>
        new UiDisclosure(title, expanded);

    public static UiDisclosureRegion DisclosureRegion(bool expanded = true, bool animateOnReady = false) =>
        new UiDisclosureRegion(expanded, animateOnReady);

    public static GridContainer SliderRow(string label, double initial,
        Action<double> onChange, double step = 0.01)
    {
        // A 0 to 1 range with the default percent readout.
        return RangedSliderRow(label, initial, 0, 1, onChange, step);
    }

    /// <summary>
    /// A label paired with a slider and a value field bound to it. [format]
    /// renders the readout; by default it is a percent readout.
    /// <para>
    /// [inputScale] converts the storage value to an editor value; left unset
    /// it is 100 with the default percent format and 1 otherwise.
    /// </para>
    /// </summary>
    public static GridContainer RangedSliderRow(string label, double initial,
        double min, double max, Action<double> onChange, double step = 0.01,
        Func<double, string> format = null, double? inputScale = null,
        Func<double, double> toInput = null, Func<double, double> fromInput = null,
        double typedStep = 0,
        Action<double> onExactChange = null, double? typedMin = null, double? typedMax = null)
    {
        // The input scale is resolved before format is defaulted on the next line, because after
        // that line format is never null. A call with neither argument gets scale 100 and the
        // percent format.
        double inputScaleValue = inputScale ?? (format == null ? 100 : 1);
        // The default readout rounds a fraction to a whole percent; 0.42 reads as "42%".
        format ??= v => $"{(int)Math.Round(v * 100)}%";
        var grid = FormGrid();
        grid.AddChild(FormRowLabel(label));
        // The same width test FormGrid used, so the controls' sizing matches the grid's column
        // count.
        bool stacked = StackFormFields;
        var controls = new HBoxContainer
        {
            Name = "Controls",
            SizeFlagsHorizontal = stacked
                ? Control.SizeFlags.ExpandFill
                : Control.SizeFlags.Fill,
        };
        controls.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        // The slider's value is clamped into the range before it is shown.
        var slider = new ScrollFriendlySlider
        {
            Name = "Slider",
            MinValue = min,
            MaxValue = max,
            Step = step,
            Value = Math.Clamp(initial, min, max),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        // Side by side, the slider keeps at least S(140); stacked, it has no width floor and
        // simply fills the row.
        slider.CustomMinimumSize = new Vector2(stacked ? 0 : AppTheme.S(140), 0);
        UiFocus.DisableFor(slider);

        // Sizing rule: a fixed-width readout must not change width as its
        // text does. [ReadoutWidthSamples] evenly spaced readings across the
        // range, plus both endpoints, set the width.
        var value = new SliderValueField { Name = "Value" };
        // The readout is measured in the sans font at size 13 for both endpoints, then for 15
        // evenly spaced readings. For 0 to 1, those are 0.0625 up to 0.9375, 17 readings in all,
        // and the widest one wins.
        int readoutSize = AppTheme.FontSize(13);
        float readoutWidth = Mathf.Max(
            AppTheme.SansFont.GetStringSize(format(min),
                HorizontalAlignment.Left, -1.0f, readoutSize).X,
            AppTheme.SansFont.GetStringSize(format(max),
                HorizontalAlignment.Left, -1.0f, readoutSize).X);
        for (int i = 1; i < ReadoutWidthSamples; i++)
        {
            double sample = min + (max - min) * i / (double)ReadoutWidthSamples;
            readoutWidth = Mathf.Max(readoutWidth, AppTheme.SansFont.GetStringSize(
                format(sample), HorizontalAlignment.Left, -1.0f, readoutSize).X);
        }
        // The field gets the rounded-up widest reading plus S(20), unless its existing minimum is
        // already wider.
        value.CustomMinimumSize = new Vector2(Mathf.Max(value.CustomMinimumSize.X,
            Mathf.Ceil(readoutWidth) + AppTheme.S(20)), value.CustomMinimumSize.Y);
        value.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        value.Bind(slider, initial, onChange, format, inputScaleValue, toInput,
            fromInput, typedStep, null, onExactChange, typedMin, typedMax);
        controls.AddChild(slider);
        controls.AddChild(value);
        grid.AddChild(controls);
        // Only the side-by-side layout tracks width. Each resize subtracts the label column and
        // the grid's spacing from the grid width and clamps the result to between 0 and S(320). At
        // scale 1, a 600-wide grid gives 320 and a 400-wide grid gives 262. The minimum is
        // reassigned only on a change over half a pixel, so tiny float differences from repeated
        // resizes do not rewrite it.
        if (!stacked)
        {
            // The control column follows the available width up to its cap.
            grid.Resized += () =>
            {
                float available = grid.Size.X - AppTheme.S(FormLabelWidth)
                    - grid.GetThemeConstant("h_separation");
                float want = Mathf.Max(0, Mathf.Min(AppTheme.S(ControlColumnWidth), available));
                if (Mathf.Abs(controls.CustomMinimumSize.X - want) > 0.5f)
                    controls.CustomMinimumSize = new Vector2(want, 0);
            };
        }
        return grid;
    }

    public static ScrollContainer TabRow(string[] labels, int selected, Action<int> onSelect,
        bool onArtwork = false, bool centered = false, bool prominent = false,
        int scrollOffset = 0)
    {
        // A horizontally dragged strip with its bar hidden; OverflowKeys is turned on.
        var scroll = new DragScroll
        {
            Horizontal = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            HideBar = true,
            OverflowKeys = true,
        };
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = centered
                ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin,
            Alignment = centered
                ? BoxContainer.AlignmentMode.Center : BoxContainer.AlignmentMode.Begin,
        };
        // The natural separation is set now; the Resized handler may later lower it.
        row.AddThemeConstantOverride("separation", TabSeparation(prominent));
        scroll.AddChild(row);

        // The strip is horizontal-only.
        ScrollEdgeFade.AttachHorizontal(scroll, row, 28);
        Control selectedButton = null;

        var textColor = onArtwork ? AppTheme.TextOnArtwork : AppTheme.TextPrimary;
        var dimColor = onArtwork ? AppTheme.SecondaryOnArtwork : AppTheme.TextSecondary;
        var selectColor = onArtwork ? AppTheme.AccentOnArtwork : AppTheme.Accent;
        int fontSize = TabFontSize(prominent);
        float inset = TabInset(prominent);
        var style = new UiStyleBox
        {
            BgColor = new UiColor(0, 0, 0, 0),
            ContentMarginLeft = inset,
            ContentMarginRight = inset,
            ContentMarginTop = 0,
            ContentMarginBottom = 0,
        };
        float knobUnit = AppTheme.S(1);
        string[] tabLabels = new string[labels.Length];
        // Labels are turned into deck legends before measuring, so widths, keys and the group name
        // all use the printed text.
        for (int i = 0; i < labels.Length; i++)
            tabLabels[i] = DeckLegend(labels[i]); // deck caps during layout
        labels = tabLabels;
        // The glide group is named from the joined labels, so two strips with the same labels
        // produce the same group string.
        string lightGroup = "tabs:" + string.Join("|", labels);
        var buttons = new Button[labels.Length];
        var textWidths = new float[labels.Length];
        float totalText = 0f;
        for (int i = 0; i < labels.Length; i++)
        {
            int index = i;
            bool selectedTab = i == selected;
            // BaseButton's height floor is provisional; the minimum is set again below from the
            // measured label width.
            var tab = BaseButton(AppTheme.TouchMin(new Vector2(0, prominent ? 52 : 38)));
            tab.Text = labels[i];
            float width = AppTheme.HeadingFont.GetStringSize(labels[i],
                HorizontalAlignment.Left, -1.0f, fontSize).X;
            buttons[i] = tab;
            textWidths[i] = width;
            // The total uses rounded-up widths, and the fitting step below takes it as the strip's
            // text width.
            totalText += Mathf.Ceil(width);
            // Each tab is its text width plus an inset on each side, at the touch height (52
            // prominent, 48 otherwise).
            tab.CustomMinimumSize = new Vector2(width + inset * 2,
                AppTheme.TouchMin(new Vector2(0, prominent ? 52 : 48)).Y);
            tab.ClipText = false;
            tab.AddThemeFontOverride("font", AppTheme.HeadingFont);
            tab.AddThemeFontSizeOverride("font_size", fontSize);
            UiThemeBinding.AddUiColorOverride(tab, "font_color", selectedTab ? selectColor : dimColor);
            UiThemeBinding.AddUiColorOverride(tab, "font_hover_color", textColor);
            UiThemeBinding.AddUiColorOverride(tab, "font_pressed_color", selectColor);
            // One style object is shared by every tab and state, so the fitting step changes all
            // tabs' margins by editing it once.
            UiThemeBinding.AddUiStyleboxOverride(tab, "normal", style);
            UiThemeBinding.AddUiStyleboxOverride(tab, "hover", style);
            UiThemeBinding.AddUiStyleboxOverride(tab, "pressed", style);
            UiThemeBinding.AddUiStyleboxOverride(tab, "disabled", style);
            UiThemeBinding.AddUiStyleboxOverride(tab, "focus", AppTheme.EmptyFocus());

            // The selected tab wears the glide-group marker.
            tab.AddChild(new DeckSelectionFace
            {
                Selected = selectedTab,
                Framed = false,   // no rectangle under a tab
                ShowsHover = false,
                Unit = knobUnit,
                Key = labels[i],
                Group = lightGroup,
                RestInk = dimColor,
                LitInk = selectColor,
                StableInk = false,
            });

            // The selected tab gets no press handler, so tapping it never calls onSelect.
            if (!selectedTab)
                tab.Pressed += () => onSelect(index);
            row.AddChild(tab);
            if (selectedTab) selectedButton = tab;
        }

        int naturalSeparation = TabSeparation(prominent);
        (float, float) fitted = (inset, naturalSeparation);
        // On each resize, TabStripFit.Fit picks an inset and separation for the strip's width
        // (minus one pixel), bounded below by S(5) for the inset. When the pair changes, the
        // shared style, the row's separation and each tab's minimum width (its text width plus two
        // insets) are updated together.
        scroll.Resized += () =>
        {
            var next = TabStripFit.Fit(totalText, labels.Length, scroll.Size.X - 1f,
                inset, naturalSeparation, AppTheme.S(TabMinInset), 0);
            // An unchanged fit returns early, so routine resizes do not rewrite the layout.
            if (next.Item1 == fitted.Item1 && next.Item2 == fitted.Item2) return;
            fitted = next;
            style.ContentMarginLeft = style.ContentMarginRight = next.Item1;
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(next.Item2));
            for (int i = 0; i < buttons.Length; i++)
                buttons[i].CustomMinimumSize = new Vector2(
                    textWidths[i] + next.Item1 * 2, buttons[i].CustomMinimumSize.Y);
        };

        // Reveal the selected tab once, after the row first lays out.
        if (selectedButton != null && !centered)
        {
            var target = selectedButton;
            var hScrollBar = scroll.GetHScrollBar();
            bool revealed = false;
            scroll.SortChildren += () => // after the row lays out
            {
                // SortChildren fires on each layout; the guard waits for a real width and a
                // non-zero scrollbar page, and the flag makes the reveal happen only once.
                if (revealed || scroll.Size.X <= 0 || hScrollBar.Page <= 0) return;
                revealed = true;
                // The reveal is deferred, and the deferred call checks that the scroll still
                // exists, because it may have been freed before the call runs.
                Callable.From(() =>
                {
                    if (GodotObject.IsInstanceValid(scroll))
                        scroll.RevealHorizontal(target, scrollOffset);
                }).CallDeferred();
            };
        }

        return scroll;
    }

    /// <summary>
    /// Prominent tabs use 13 on compact layouts and 14 elsewhere; ordinary tabs use 12.
    /// </summary>
    private static int TabFontSize(bool prominent) =>
        AppTheme.FontSize(prominent ? (AppTheme.IsCompact ? 13 : 14) : 12);

    /// <summary>
    /// The inset is 8 for prominent compact tabs, 16 for prominent regular ones, and 12 for
    /// ordinary tabs.
    /// </summary>
    private static float TabInset(bool prominent) =>
        AppTheme.S(prominent ? (AppTheme.IsCompact ? 8 : 16) : 12);

    /// <summary>
    /// The separation is 16 only for prominent tabs on a regular layout; all others use 4.
    /// </summary>
    private static int TabSeparation(bool prominent) =>
        Mathf.RoundToInt(AppTheme.S(prominent ? (AppTheme.IsCompact ? 4 : 16) : 4));

    /// <summary>The rendered width of a tab row, so [TabRow] and a caller
    /// share one measurement of the labels.</summary>
    public static float TabRowWidth(string[] labels, bool prominent = false,
        bool fitted = false)
    {
        // The labels go through the same deck legend, font and rounding as TabRow. A fitted
        // measure uses an S(8) inset and no separation. Example at scale 1 with two ordinary
        // labels 40 and 60 wide: 64 + 84 + 4 = 152.
        int fontSize = TabFontSize(prominent);
        float inset = fitted ? AppTheme.S(8) : TabInset(prominent);
        float width = 0f;
        for (int i = 0; i < labels.Length; i++)
            width += Mathf.Ceil(AppTheme.HeadingFont.GetStringSize(DeckLegend(labels[i]),
                HorizontalAlignment.Left, -1.0f, fontSize).X) + inset * 2;
        if (labels.Length > 1 && !fitted)
            width += TabSeparation(prominent) * (labels.Length - 1);
        return width;
    }

    /// <summary>
    /// A row card on a [KeycapPanel]. With [onPressed] the card is a
    /// [TapActionPanel]: the whole card is one target that lifts on hover,
    /// sinks while pressed and plays the tap sound when activated.
    /// </summary>
    public static PanelContainer RowCard(Action onPressed = null)
    {
        // With an action the card is a TapActionPanel; without one it is a plain KeycapPanel. Both
        // are configured with the RowCard variant.
        var keycapPanel = onPressed != null
            ? new TapActionPanel()
            : new KeycapPanel();
        // A plain card passes mouse events through; a tappable card stops them below so it can
        // take the tap itself.
        keycapPanel.MouseFilter = Control.MouseFilterEnum.Pass;
        keycapPanel.Configure(KeycapChrome.Variant.RowCard, 2, 12, 8);
        PanelContainer panel = keycapPanel;
        if (onPressed != null && panel is TapActionPanel pointer)
        {
            pointer.MouseFilter = Control.MouseFilterEnum.Stop;
            // Hover and press levels are driven by these events; leaving the card clears both, so
            // a press dragged off the card does not stay sunk.
            panel.MouseEntered += () => keycapPanel.SetHover(1f);
            panel.MouseExited += () =>
            {
                keycapPanel.SetHover(0f);
                keycapPanel.SetPress(0f);
            };
            pointer.PressStateChanged += (pressed, touch) =>
            {
                keycapPanel.SetPress(pressed ? 1f : 0f);

                // A mouse release re-reads the hover from the pointer position;
                // touch releases keep the current hover.
                if (!pressed && !touch)
                {
                    // After a mouse release, hover is re-read by testing the pointer against the
                    // card's global rect.
                    keycapPanel.SetHover(panel.GetGlobalRect().HasPoint(
                        panel.GetViewport().GetMousePosition()) ? 1f : 0f);
                }
            };
            // Activation plays the fallback tap sound and then runs the action.
            pointer.Activated += () =>
            {
                UiAudio.Instance?.PlayTapFallback();
                onPressed();
            };
        }

        return panel;
    }

    /// <summary>
    /// Row card with an icon (or a leading control), a title, a detail line
    /// and an optional status badge and trailing icon. A null [onPressed]
    /// dims the row.
    /// </summary>
    public static PanelContainer DetailActionRow(string icon, string title, string detail,
        Action onPressed, string status = null, UiColor? statusTint = null, bool selected = false,
        string trailingIcon = null, Control leading = null)
    {
        // A missing action both makes the card inert and switches the text to dimmer colors.
        bool enabled = onPressed != null;
        var row = (PanelContainer)RowCard(onPressed);
        // A selected row is reconfigured to the Segment variant with the same margins.
        if (selected && row is KeycapPanel selectedRow) selectedRow.Configure(KeycapChrome.Variant.Segment, 2, 12, 8);
        row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // The row is never shorter than the touch minimum of 68.
        row.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 68));
        var layout = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        layout.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        row.AddChild(layout);

        var text = enabled ? AppTheme.TextPrimary : AppTheme.TextDim;
        // A leading control takes the icon's place; the icon is drawn only when no leading control
        // is given.
        if (leading != null)
        {
            leading.MouseFilter = Control.MouseFilterEnum.Ignore;
            leading.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            layout.AddChild(leading);
        }
        else if (!string.IsNullOrEmpty(icon))
        {
            var iconLabel = IconLabel(icon, 18,
                enabled ? AppTheme.TextSecondary : AppTheme.TextDisabled);
            iconLabel.VerticalAlignment = VerticalAlignment.Center;
            layout.AddChild(iconLabel);
        }
        var textColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        textColumn.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        layout.AddChild(textColumn);
        var titleLabel = SansLabel(title, 14, text);
        // The row's name is its primary readout: medium weight.
        titleLabel.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        titleLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titleLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        textColumn.AddChild(titleLabel);
        var detailLabel = BodyLabel(detail, 11,
            enabled ? AppTheme.TextSecondary : AppTheme.TextDim);
        detailLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        textColumn.AddChild(detailLabel);
        // The status badge is added only when there is non-blank text, under the detail line.
        if (!string.IsNullOrWhiteSpace(status))
            textColumn.AddChild(StatusBadge(status, statusTint ?? AppTheme.TextSecondary));
        // A right chevron is never drawn as the trailing icon. Any other trailing icon is named so
        // callers can find it through DetailRowTrailingIcon.
        if (!string.IsNullOrEmpty(trailingIcon) && trailingIcon != LucideIcons.ChevronRight)
        {
            var trailing = IconLabel(trailingIcon, 18,
                enabled ? AppTheme.TextSecondary : AppTheme.TextDim);
            trailing.Name = DetailRowTrailingIcon;
            trailing.VerticalAlignment = VerticalAlignment.Center;
            trailing.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            trailing.MouseFilter = Control.MouseFilterEnum.Ignore;
            layout.AddChild(trailing);
        }
        return row;
    }

    /// <summary>
    /// Settings action row: icon, title and optional detail line on a row
    /// card key; destructive rows are tinted with the danger color.
    /// </summary>
    public static Button ActionRow(string icon, string label, Action onPressed,
        bool destructive = false, string detail = null)
    {
        var button = new Button();
        ApplyActionRow(button, icon, label, destructive, detail);
        // The handler is attached directly, with no click sound.
        button.Pressed += onPressed;
        return button;
    }

    /// <summary>
    /// Mutates [button] into the settings action row; used by the Godot
    /// scene builder so every row's geometry lives here.
    /// </summary>
    public static void ApplyActionRow(Button button, string icon, string label,
        bool destructive = false, string detail = null)
    {
        var tone = destructive ? AppTheme.Danger : AppTheme.TextPrimary;
        // The native caption is cleared; the content is drawn by the child layout.
        button.Text = "";
        button.FocusMode = Control.FocusModeEnum.None;
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        button.MouseFilter = Control.MouseFilterEnum.Pass;
        // The keycap's own margins are zero; the padding comes from the MarginContainer below.
        Keycap.Attach(button, KeycapChrome.Variant.RowCard, 2, 0, 0);

        // The removed content is freed on the next frame; it is detached first so layout sees only
        // the new content.
        if (button.GetNodeOrNull(ActionRowContentName) is Node existingContent)
        {
            // Applying the row twice rebuilds the content rather than
            // stacking a second layout over the first.
            button.RemoveChild(existingContent);
            existingContent.QueueFree();
        }

        // The right inset adds the border width.
        var padding = new MarginContainer
        {
            Name = ActionRowContentName,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The left margin is S(12); the right margin adds S(2) to it, each rounded separately.
        int contentEdge = Mathf.RoundToInt(AppTheme.S(12));
        padding.AddThemeConstantOverride("margin_left", contentEdge);
        padding.AddThemeConstantOverride("margin_right",
            contentEdge + Mathf.RoundToInt(AppTheme.S(2)));
        padding.AddThemeConstantOverride("margin_top", 0);
        padding.AddThemeConstantOverride("margin_bottom", 0);
        padding.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        button.AddChild(padding);
        var layout = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        layout.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        padding.AddChild(layout);
        // The base height is 48, or 54 when there is a detail line, floored by TouchMin.
        var rowMin = AppTheme.TouchMin(
            new Vector2(0, string.IsNullOrEmpty(detail) ? 48 : 54));
        button.CustomMinimumSize = rowMin;

        // A change of the content's minimum size does not raise the button's
        // own minimum, so the row grows to fit its content here.
        float breathing = 2 * AppTheme.S(4);
        // The handler returns for content that a re-apply has detached, so old content can no
        // longer resize the button. Otherwise the height becomes the larger of the base height and
        // the content's minimum plus S(8). Example at scale 1: a 60-tall content gives 68, and a
        // 30-tall content keeps 48.
        padding.MinimumSizeChanged += () =>
        {
            if (padding.GetParent() != button) return;
            float wanted = Mathf.Max(rowMin.Y,
                padding.GetCombinedMinimumSize().Y + breathing);
            if (!Mathf.IsEqualApprox(button.CustomMinimumSize.Y, wanted))
                button.CustomMinimumSize = new Vector2(rowMin.X, wanted);
        };
        // The icon sits in a fixed S(18) column and is centered in it.
        if (icon.Length > 0)
        {
            var iconLabel = IconLabel(icon, 13,
                destructive ? AppTheme.Danger : AppTheme.TextSecondary);
            iconLabel.VerticalAlignment = VerticalAlignment.Center;
            iconLabel.HorizontalAlignment = HorizontalAlignment.Center;
            iconLabel.CustomMinimumSize = new Vector2(AppTheme.S(18), 0);
            layout.AddChild(iconLabel);
        }
        var titleLabel = SansLabel(label, 13, tone);
        titleLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titleLabel.VerticalAlignment = VerticalAlignment.Center;
        // Long titles end in an ellipsis instead of widening the row.
        titleLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;

        // An optional detail second line under the title
        if (string.IsNullOrEmpty(detail))
        {
            layout.AddChild(titleLabel);
            return;
        }

        // With a detail line, the title and detail stack in a vertically centered column two
        // pixels apart.
        var textColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        textColumn.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(2)));
        textColumn.AddChild(titleLabel);
        var detailLabel = SansLabel(detail, 12, AppTheme.TextSecondary);
        detailLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        textColumn.AddChild(detailLabel);
        layout.AddChild(textColumn);
    }

    /// <summary>A flat, tappable settings text row with an optional
    /// right-aligned secondary value.</summary>
    public static Button LinkRow(string label, Action onPressed, string value = null)
    {
        // Plates have S(2) corners and no content margins; the padding comes from the
        // MarginContainer.
        UiStyleBox Plate(UiColor fill) => new UiStyleBox
        {
            BgColor = fill,
            CornerRadiusTopLeft = Mathf.RoundToInt(AppTheme.S(2)),
            CornerRadiusTopRight = Mathf.RoundToInt(AppTheme.S(2)),
            CornerRadiusBottomLeft = Mathf.RoundToInt(AppTheme.S(2)),
            CornerRadiusBottomRight = Mathf.RoundToInt(AppTheme.S(2)),
        };
        var button = new Button
        {
            Text = "",
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        // The normal plate is the surface color at zero alpha. Hover uses AppTheme.PressLift, and
        // pressed and hover_pressed use AppTheme.AccentMuted.
        UiThemeBinding.AddUiStyleboxOverride(button, "normal",
            Plate(AppTheme.WithA(AppTheme.Surface, 0)));
        UiThemeBinding.AddUiStyleboxOverride(button, "hover", Plate(AppTheme.PressLift));
        UiThemeBinding.AddUiStyleboxOverride(button, "pressed",
            Plate(AppTheme.AccentMuted));
        UiThemeBinding.AddUiStyleboxOverride(button, "hover_pressed",
            Plate(AppTheme.AccentMuted));
        UiThemeBinding.AddUiStyleboxOverride(button, "focus", AppTheme.EmptyFocus());

        var padding = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        padding.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        int margin = Mathf.RoundToInt(AppTheme.S(8));
        padding.AddThemeConstantOverride("margin_left", margin);
        padding.AddThemeConstantOverride("margin_right", margin);
        padding.AddThemeConstantOverride("margin_top", 0);
        padding.AddThemeConstantOverride("margin_bottom", 0);
        button.AddChild(padding);
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        var title = SansLabel(label, 14, AppTheme.TextPrimary);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        title.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(title);
        // The value label is added only when a value is given; an empty string still adds an empty
        // label.
        if (value != null)
        {
            var val = SansLabel(value, 13, AppTheme.TextSecondary);
            val.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(val);
        }
        padding.AddChild(row);
        button.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 44));
        // The click sound plays before the caller's action.
        button.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            onPressed();
        };
        UiFocus.DisableFor(button);
        return button;
    }

    /// <summary>Navigation item: a labelled Deck item, or a lucide icon when the
    /// label is empty; the current route gets <see cref="AppTheme.Accent"/>.</summary>
    public static Button NavItem(string label, string icon, bool selected,
        Action onPressed, bool rail = true)
    {
        // A non-empty label always takes the Deck text path; the icon path is used only for an
        // empty label.
        if (label.Length > 0)
            return DeckNavItem(label, selected, onPressed, rail);

        var btn = new Button
        {
            Text = icon,
            FocusMode = Control.FocusModeEnum.None,
            ClipText = false,
            SizeFlagsHorizontal = rail ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin,
        };
        // One empty stylebox serves every state, including hover_pressed, so the button draws no
        // background; only the color and the selection face show state.
        var transparent = new StyleBoxEmpty();
        foreach (string state in ButtonStyleboxStates)
            UiThemeBinding.AddUiStyleboxOverride(btn, state, transparent);
        UiThemeBinding.AddUiStyleboxOverride(btn, "hover_pressed", transparent);
        UiThemeBinding.AddUiStyleboxOverride(btn, "focus", AppTheme.EmptyFocus());
        btn.AddThemeFontOverride("font", LucideIcons.Font);
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(14));
        ApplyStableButtonTextColor(btn,
            selected ? AppTheme.Accent : AppTheme.TextSecondary);
        // The selection mark sits on the rail's left edge or the bar's bottom edge.
        void mark(bool on) => btn.AddChild(new DeckSelectionFace
        {
            Selected = on,
            Edge = rail ? DeckChrome.BarEdge.Left : DeckChrome.BarEdge.Bottom,
            Unit = AppTheme.S(1),
            Key = icon,
            RestInk = AppTheme.TextSecondary,
            LitInk = AppTheme.Accent,
        });
        mark(selected);
        float touchMin = AppTheme.TouchMin(new Vector2(0, 44)).Y;
        // On a rail the width is left to the container; on a bar the item is a touch-sized square.
        btn.CustomMinimumSize = new Vector2(rail ? 0 : touchMin, touchMin);
        btn.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            onPressed();
        };
        UiFocus.DisableFor(btn);
        return btn;
    }

    private static Button DeckNavItem(string label, bool selected, Action onPressed, bool rail)
    {
        string text = DeckLegend(label); // printed caps; the API label keeps its word case
        var btn = new Button
        {
            Text = text,
            FocusMode = Control.FocusModeEnum.None,
            ClipText = false,
            Alignment = rail ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            SizeFlagsHorizontal = rail ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin,
        };
        // The empty box still carries margins: 16 on the left on a rail, 12 elsewhere, and 12 on
        // the right.
        var transparent = new StyleBoxEmpty
        {
            ContentMarginLeft = AppTheme.S(rail ? 16 : 12),
            ContentMarginRight = AppTheme.S(12),
        };
        foreach (string state in ButtonStyleboxStates)
            UiThemeBinding.AddUiStyleboxOverride(btn, state, transparent);
        UiThemeBinding.AddUiStyleboxOverride(btn, "hover_pressed", transparent);
        UiThemeBinding.AddUiStyleboxOverride(btn, "focus", AppTheme.EmptyFocus());

        btn.AddThemeFontOverride("font", AppTheme.HudBoldFont);
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
        var textColor = selected
            ? AppTheme.Accent : AppTheme.TextPrimary;
        ApplyStableButtonTextColor(btn, textColor);
        void mark(bool on) => btn.AddChild(new DeckSelectionFace
        {
            Selected = on,
            Edge = rail ? DeckChrome.BarEdge.Left : DeckChrome.BarEdge.Bottom,
            Unit = AppTheme.S(1),
            Key = text,
            RestInk = AppTheme.TextPrimary,
            LitInk = AppTheme.Accent,
        });
        mark(selected);

        // On a bar the item is as wide as its label; on the rail it fills.
        var boldFont = AppTheme.HudBoldFont;
        int textFont = AppTheme.FontSize(12);
        float touchMin = AppTheme.TouchMin(new Vector2(0, SearchClearKeyHeight)).Y;
        // The width is the legend in HUD bold at size 12 plus both margins. At scale 1 on a bar, a
        // 50-pixel legend gives 74; a rail item ignores this and fills.
        float textWidth = boldFont.GetStringSize(
            text, HorizontalAlignment.Left, -1.0f, textFont).X
            + transparent.ContentMarginLeft
            + transparent.ContentMarginRight;
        btn.CustomMinimumSize = new Vector2(rail ? 0f : Mathf.Ceil(textWidth), touchMin);
        btn.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            onPressed();
        };
        UiFocus.DisableFor(btn);
        return btn;
    }

    /// <summary>Empty-state card: icon, title, supporting copy.</summary>
    public static Control EmptyState(string icon, string title, string body)
    {
        // Content is stacked and centered: a 24 spacer, a 52 by 52 tile holding the glyph, the
        // heading, then wrapping body text.
        var layout = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        layout.Alignment = BoxContainer.AlignmentMode.Center;
        layout.MouseFilter = Control.MouseFilterEnum.Ignore;
        layout.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        layout.AddChild(Spacer(24));
        var tile = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            CustomMinimumSize = AppTheme.Size(52, 52),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The tile's box is fully transparent with zero margins, so only the glyph shows.
        var glyphStyle = RoundBox(Colors.Transparent, Colors.Transparent, 0, 0, 0);
        UiThemeBinding.AddUiStyleboxOverride(tile, "panel", glyphStyle);
        var glyph = IconLabel(icon, 22, AppTheme.TextSecondary);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        tile.AddChild(glyph);
        layout.AddChild(tile);

        var heading = HeadingLabel(title, 16, AppTheme.TextPrimary, false);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        layout.AddChild(heading);
        var detail = BodyLabel(body, 13, AppTheme.TextSecondary);
        detail.HorizontalAlignment = HorizontalAlignment.Center;
        layout.AddChild(detail);
        return layout;
    }

    /// <summary>Mono tone-on-tone status chip.</summary>
    public static PanelContainer StatusBadge(string text, UiColor tint)
    {
        var badge = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        // The chip is filled with the tint at 14% and outlined in the full tint.
        UiThemeBinding.AddUiStyleboxOverride(badge, "panel", AppTheme.Box(
            AppTheme.WithA(tint, 0.14f), tint, 2, 1, 8, 2));

        // A bold HUD label is the tag; the rounded panel adds the chip edge.
        var label = MonoLabel(DeckLegend(text), 11, tint);
        label.AddThemeFontOverride("font", AppTheme.HudBoldFont);
        UiThemeBinding.AddUiColorOverride(label, "font_color", tint);
        badge.AddChild(label);
        return badge;
    }

    public static void AddCardHeading(VBoxContainer parent, string title, string description)
    {
        // Children are appended to the caller's column in order: a bold wrapping heading, the
        // description, then a 4 spacer.
        var heading = HeadingLabel(title, 16, AppTheme.TextPrimary, true);
        heading.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        heading.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        parent.AddChild(heading);
        parent.AddChild(BodyLabel(description, 12, AppTheme.TextSecondary));
        parent.AddChild(Spacer(4));
    }

    /// <summary>Outline metric tile; optional full-rect tap target.</summary>
    public static PanelContainer MetricTile(string label, string value,
        string note = null, Action onPressed = null)
    {
        var panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // The outline box fills with the raised surface at 0.55 and uses an edge color from
        // AppTheme.EdgeColor.
        UiThemeBinding.AddUiStyleboxOverride(panel, "panel", AppTheme.Box(
            AppTheme.SurfaceFill(AppTheme.SurfaceRaised, 0.55f),
            AppTheme.EdgeColor(0.09f, 0.16f),
            2, 1, 12, 8));
        var layout = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        layout.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
        panel.AddChild(layout);

        // The value is the large figure and is trimmed with an ellipsis rather than wrapped.
        var numeral = HeadingLabel(value, 26, AppTheme.TextPrimary, true);
        numeral.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        layout.AddChild(numeral);
        // The label is a section label, so it gets sentence case and the HUD bold face.
        var key = SectionLabel(label);
        key.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        key.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        layout.AddChild(key);
        if (!string.IsNullOrWhiteSpace(note))
            layout.AddChild(BodyLabel(note, 11, AppTheme.TextSecondary));
        // PanelContainer fits every child to its content area, so the flat button added last
        // covers the text and receives the tap.
        if (onPressed != null)
        {
            var button = new Button
            {
                Flat = true,
                FocusMode = Control.FocusModeEnum.None,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            };
            button.AddThemeStyleboxOverride("focus", AppTheme.EmptyFocus());
            button.Pressed += onPressed;
            panel.AddChild(button);
        }
        return panel;
    }

    public static ProgressBar ProgressBar(double value, double min = 0, double max = 1,
        float height = 8, UiColor? tint = null)
    {
        UiColor color = tint ?? AppTheme.Accent;
        // The range is set from the arguments; the height is scaled.
        var bar = new ProgressBar
        {
            MinValue = min,
            MaxValue = max,
            Value = value,
            ShowPercentage = false,
            CustomMinimumSize = AppTheme.Size(0, height),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The track uses the bright surface with a transparent border; the fill uses the tint for
        // both fill and border.
        UiThemeBinding.AddUiStyleboxOverride(bar, "background", AppTheme.Box(
            AppTheme.SurfaceBright, new UiColor(0, 0, 0, 0), 1, 0));
        UiThemeBinding.AddUiStyleboxOverride(bar, "fill", AppTheme.Box(color, color, 1, 0));
        return bar;
    }

    public static Control Gauge(string label, double value, UiColor tint)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        var labelLabel = MonoLabel(SectionText(label), 12, AppTheme.TextSecondary);
        labelLabel.CustomMinimumSize = new Vector2(AppTheme.S(GaugeLabelWidth), 0);
        labelLabel.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(labelLabel);
        // The bar's range is 0 to 1, so value is a fraction.
        var bar = ProgressBar(value, 0, 1, GaugeTrackHeight, tint);
        bar.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        bar.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(bar);
        // The value is printed as a whole percent in the current culture's format; 0.42 shows as
        // 42 percent.
        var valueLabel = MonoLabel($"{value:P0}", 12, AppTheme.TextPrimary);
        valueLabel.HorizontalAlignment = HorizontalAlignment.Right;
        valueLabel.CustomMinimumSize = new Vector2(AppTheme.S(GaugeValueWidth), 0);
        valueLabel.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(valueLabel);
        return row;
    }

    /// <summary>Two-column mono facts grid (label left, value right).</summary>
    public static GridContainer FactsGrid(params (string Label, string Value)[] facts)
    {
        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        // Each fact adds exactly two children, a label then a value, so every fact fills one grid
        // row; no facts give an empty grid.
        foreach (var f in facts)
        {
            var k = MonoLabel(SectionText(f.Label), 12, AppTheme.TextSecondary);
            k.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            grid.AddChild(k);
            var v = MonoLabel(f.Value, 12, AppTheme.TextPrimary);
            v.HorizontalAlignment = HorizontalAlignment.Right;
            grid.AddChild(v);
        }
        return grid;
    }

    /// <summary>
    /// A content card: a [KeycapPanel] wearing the card variant with the
    /// given content margins.
    /// </summary>
    public static PanelContainer Card(float marginX = 18, float marginY = 14)
    {
        // The card shrinks to its content and centers, and it carries the Card keycap variant.
        var panel = new KeycapPanel { SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        panel.Configure(KeycapChrome.Variant.Card, 2, marginX, marginY);
        return panel;
    }

    /// <summary>
    /// Mutates [panel] to the card chrome; used by the Godot scene builder
    /// so every card's geometry lives here.
    /// </summary>
    public static void ApplyCardStyle(PanelContainer panel,
        float marginX = 18, float marginY = 14)
    {
        // A KeycapPanel is reconfigured in place; any other PanelContainer gets a surface box with
        // a rule-colored border as its panel style.
        if (panel is KeycapPanel framed)
        {
            framed.Configure(KeycapChrome.Variant.Card, 2, marginX, marginY);
            return;
        }

        var card = AppTheme.Box(AppTheme.Surface, AppTheme.Rule, 2, 1, marginX, marginY);
        UiThemeBinding.AddUiStyleboxOverride(panel, "panel", card);
    }

    public static Label MonoLabel(string text, int fontSize, UiColor color)
    {
        var label = new Label { Text = text };
        ApplyMonoLabel(label, fontSize, color);
        return label;
    }

    public static Label HeadingLabel(string text, int fontSize, UiColor color, bool bold = false)
    {
        var label = new Label { Text = text };
        ApplyHeadingLabel(label, fontSize, color, bold);
        return label;
    }

    public static void ApplyHeadingLabel(Label label, int fontSize, UiColor color, bool bold = false)
    {
        // Headings ignore the mouse so they never block clicks on controls behind them.
        label.MouseFilter = Control.MouseFilterEnum.Ignore;

        // Bold headings use the display face.
        label.AddThemeFontOverride("font", bold ? AppTheme.DisplayFont : AppTheme.HeadingFont);
        label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        UiThemeBinding.AddUiColorOverride(label, "font_color", color);
        // The shadow color is set to transparent so no theme text shadow shows under the heading.
        UiThemeBinding.AddUiColorOverride(label, "font_shadow_color", new UiColor(0, 0, 0, 0));
    }

    /// <summary>
    /// The same pattern as headings, but in the mono font.
    /// </summary>
    public static void ApplyMonoLabel(Label label, int fontSize, UiColor color)
    {
        label.MouseFilter = Control.MouseFilterEnum.Ignore;

        label.AddThemeFontOverride("font", MonoFont);
        label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        UiThemeBinding.AddUiColorOverride(label, "font_color", color);
        UiThemeBinding.AddUiColorOverride(label, "font_shadow_color", new UiColor(0, 0, 0, 0));
    }

    /// <summary>Body/controls UI font.</summary>
    public static Label SansLabel(string text, int fontSize, UiColor color)
    {
        var label = new Label { Text = text };
        ApplySansLabel(label, fontSize, color);
        return label;
    }

    /// <summary>
    /// No font override is added, so the label keeps the theme's font; only size, color and the
    /// mouse filter are set.
    /// </summary>
    public static void ApplySansLabel(Label label, int fontSize, UiColor color)
    {
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        UiThemeBinding.AddUiColorOverride(label, "font_color", color);
    }

    /// <summary>Wrapping description text.</summary>
    public static Label BodyLabel(string text, int fontSize = 13, UiColor? color = null)
    {
        var label = new Label { Text = text };
        ApplyBodyLabel(label, fontSize, color);
        return label;
    }

    public static void ApplyBodyLabel(Label label, int fontSize = 13, UiColor? color = null)
    {
        ApplySansLabel(label, fontSize, color ?? AppTheme.TextPrimary);

        // Wrapping labels also expand, so they get the container's width to wrap within.
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    }

    public static Label IconLabel(string icon, int fontSize, UiColor color)
    {
        var label = new Label { Text = icon };
        ApplyIconLabel(label, fontSize, color);
        return label;
    }

    /// <summary>
    /// Glyph strings are drawn in the lucide icon font.
    /// </summary>
    public static void ApplyIconLabel(Label label, int fontSize, UiColor color)
    {
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
        label.AddThemeFontOverride("font", LucideIcons.Font);
        label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        UiThemeBinding.AddUiColorOverride(label, "font_color", color);
    }

    /// <summary>Fixed-height layout spacer (<paramref name="height"/> is scaled).</summary>
    public static Control Spacer(float height)
    {
        var spacer = new Control();
        ApplySpacer(spacer, height);
        return spacer;
    }

    public static void ApplySpacer(Control spacer, float height)
    {
        // Only the height is set; the width stays zero so the spacer never widens its container.
        spacer.CustomMinimumSize = new Vector2(0, AppTheme.S(height));
        spacer.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    /// <summary>Menu column width: the viewport less its edges, capped at 560 scaled units.</summary>
    public static float MenuColumnWidth()
    {
        // The side edges are 22 on compact layouts and 64 otherwise. The result is the viewport
        // width minus both edges, not below zero, capped at S(560). At scale 1, an 800 viewport
        // gives 560 and a compact 400 viewport gives 356.
        float edge = AppTheme.S(AppTheme.IsCompact ? 22 : 64);
        float available = AppTheme.ViewportSize.X - 2 * edge;
        return Math.Min(AppTheme.S(560), Math.Max(0, available));
    }

    public static void AddScreenHeader(Control parent, string title, Action onBack = null,
        string backDestination = "MAIN MENU", bool onArtwork = false)
    {
        // Inside a MenuPage the page draws its own header and the method stops; onArtwork is not
        // passed on.
        if (MenuPage.Of(parent) is MenuPage owningPage)
        {
            owningPage.SetHeader(title, onBack, backDestination);
            return;
        }

        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        // The back button exists only when there is a back action. Its tooltip localizes the
        // destination in lower case, so "MAIN MENU" is looked up as "main menu".
        if (onBack != null)
        {
            var back = new Button
            {
                TooltipText = Loc.F("Back to {0}", Loc.T(backDestination.ToLowerInvariant())),
            };
            LucideIcons.ApplyTo(back, LucideIcons.ChevronLeft);
            EditorTopBarChrome.StyleIconButton(back,
                onArtwork ? AppTheme.TextOnArtwork : AppTheme.TextPrimary,
                ScreenHeaderBackGlyph, SearchClearKeyHeight, true);
            back.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            back.Pressed += onBack;
            row.AddChild(back);
        }
        // The title is the bold 24 heading, printed as a deck legend.
        var label = HeadingLabel(DeckLegend(title), 24,
            onArtwork ? AppTheme.TextOnArtwork : AppTheme.TextPrimary, true);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);
        // The row, a 4 spacer, a dim rule and a 12 spacer are appended to the parent in that
        // order.
        parent.AddChild(row);
        parent.AddChild(Spacer(4));
        parent.AddChild(DimRule());
        parent.AddChild(Spacer(12));
    }

    /// <summary>
    /// Mutates [rule] to the title tick, a short leading-aligned accent bar;
    /// used by the Godot scene builder so the geometry lives here rather than
    /// as .tscn properties.
    /// </summary>
    public static void ApplyTitleTick(ColorRect rule, bool onArtwork = false)
    {
        // On artwork the tick uses the artwork accent; elsewhere it uses the hot accent.
        UiThemeBinding.SetUiColor(rule, onArtwork
            ? AppTheme.AccentOnArtwork : AppTheme.AccentHot);
        // The tick is S(38) wide, and its height is S(3) but never under 2 pixels, so at scale 0.5
        // it stays 2 rather than 1.5.
        rule.CustomMinimumSize = new Vector2(AppTheme.S(38),
            Math.Max(2f, AppTheme.S(3)));
        rule.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        rule.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    public static ColorRect AccentRule(float alpha = 0.2f)
    {
        var rule = new ColorRect();
        ApplyAccentRule(rule, alpha);
        return rule;
    }

    /// <summary>
    /// The accent rule is the accent color at the given alpha, 0.2 by default.
    /// </summary>
    public static void ApplyAccentRule(ColorRect rule, float alpha = 0.2f) =>
        ApplyRule(rule, AppTheme.WithA(AppTheme.Accent, alpha));

    public static ColorRect DimRule()
    {
        var rule = new ColorRect();
        ApplyDimRule(rule);
        return rule;
    }

    /// <summary>A horizontal fading rule in the given color.</summary>
    public static HorizontalFadeRule FadeRule(UiColor color, float alpha = .5f) => new HorizontalFadeRule
    {
        Tint = color,
        Alpha = alpha,
        CustomMinimumSize = new Vector2(0, Math.Max(1, AppTheme.S(1))),
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
    };

    /// <summary>Deck hairline: a transparent rule carrying a [DeckHairline] child.</summary>
    public static void ApplyDimRule(ColorRect rule, float alpha = 0.18f)
    {
        // The rule's own color is transparent; the visible line comes from the hairline child,
        // which is added only once per rule.
        ApplyRule(rule, Colors.Transparent);
        if (rule.GetNodeOrNull<DeckHairline>(DeckRuleName) == null)
            rule.AddChild(new DeckHairline { Name = DeckRuleName });
    }

    private static void ApplyRule(ColorRect rule, UiColor color)
    {
        UiThemeBinding.SetUiColor(rule, color);
        // The rule is one pixel tall, unscaled, and fills the width.
        rule.CustomMinimumSize = new Vector2(0, 1);
        rule.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        rule.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    public static void FitScrollHeight(Control host, ScrollContainer scroll,
        Control content, ref float lastHeight, float screenFraction)
    {
        // Null scroll or content makes the call a no-op.
        if (scroll == null || content == null) return;

        // The viewport rect is only read once the host is in the tree.
        if (!host.IsInsideTree() || !scroll.IsInsideTree()) return;
        // The ideal height is the content's minimum plus S(2). The cap is the viewport height
        // times screenFraction, and the smaller of the two is rounded.
        float idealHeight = content.GetCombinedMinimumSize().Y + AppTheme.S(2);
        float maximum = host.GetViewportRect().Size.Y * screenFraction;
        float fittedHeight = Mathf.Round(Math.Min(idealHeight, maximum));
        // The caller keeps lastHeight between calls; a result within one pixel of it changes
        // nothing, so repeated layout passes do not reassign the size. Example: content 300 tall,
        // viewport 720, fraction 0.6 gives a cap of 432 and a height of 302 with scrolling off;
        // content 500 tall gives 432 with scrolling on.
        if (Math.Abs(fittedHeight - lastHeight) < 1) return;

        lastHeight = fittedHeight;
        scroll.CustomMinimumSize = new Vector2(0, fittedHeight);
        scroll.VerticalScrollMode = idealHeight <= maximum
            ? ScrollContainer.ScrollMode.Disabled // never scroll a sheet that fits
            : ScrollContainer.ScrollMode.Auto;
    }

    private static Button BaseButton(Vector2 minSize)
    {
        var btn = new Button();
        ApplyBaseButton(btn, minSize);
        return btn;
    }

    /// <summary>
    /// Every button built here goes through this step, which sets its minimum size (replacing any
    /// earlier one), turns off wrapping and clipping, and removes focus both by mode and through
    /// UiFocus.
    /// </summary>
    private static void ApplyBaseButton(Button btn, Vector2 minSize)
    {
        btn.FocusMode = Control.FocusModeEnum.None;
        btn.CustomMinimumSize = minSize;
        btn.AutowrapMode = TextServer.AutowrapMode.Off;
        btn.ClipText = false;

        UiThemeBinding.AddUiStyleboxOverride(btn, "focus", AppTheme.EmptyFocus());
        UiFocus.DisableFor(btn);
    }

    /// <summary>Centered lucide glyph + sans caption.</summary>
    private static void AddIconLabel(Button btn, string text, string icon,
        int fontSize, UiColor textColor, UiColor iconColor)
    {
        var row = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
        row.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        btn.AddChild(row);

        if (icon != null)
            row.AddChild(IconLabel(icon, AppTheme.IsCompact ? 18 : 20, iconColor));

        var label = SansLabel(text, fontSize, textColor);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);
    }

    /// <summary>
    /// Types whose static state is initialized ahead of first use.
    /// </summary>
    public static readonly Type[] WarmTypes = new[]
    {
        typeof(UiKit), typeof(UiModal), typeof(DragScroll), typeof(ScrollEdgeFade), typeof(TapActionPanel),
        typeof(KeycapBg), typeof(HudButton), typeof(HudButtonBg),
        typeof(UiToggle), typeof(UiChoiceRow), typeof(UiMergedButtonRow),
        typeof(ScrollFriendlySlider), typeof(KeycapPanel), typeof(KeycapChrome), typeof(Keycap), typeof(MenuPage), typeof(UiThemeBinding), typeof(UiBodyDot),
    };

    /// <summary>
    /// The states whose empty styleboxes take the glyph inset in LeadIconDialogButton;
    /// hover_pressed is included.
    /// </summary>
    private static readonly StringName[] LeadIconStyleStates =
        { "normal", "hover", "pressed", "hover_pressed", "disabled" };

    /// <summary>
    /// The four basic button states; callers that need hover_pressed set it on its own.
    /// </summary>
    private static readonly StringName[] ButtonStyleboxStates =
        { "normal", "hover", "pressed", "disabled" };

    /// <summary>Borderless rounded plate; <paramref name="topShift"/> moves the
    /// content down by that amount.</summary>
    internal static StyleBoxFlat PlainPlate(UiColor fill, float topShift = 0f)
    {
        // The plate has no border and no margins. A positive topShift raises the top margin and
        // lowers the bottom margin by the same amount, so content moves down without changing the
        // total height; a shift of 2 gives a top margin of 2 and a bottom margin of -2.
        var plate = RoundBox(fill, Colors.Transparent, 0, 0, 0);
        plate.ContentMarginTop = topShift;
        plate.ContentMarginBottom = -topShift;
        return plate;
    }
}
