using Godot;

namespace GarleZa.UI;

/// <summary>
/// Deck field look for text entries: HUD font, deck colours, cyan caret and focus outline.
/// Colours are bound through the UI colour overrides so they follow theme changes.
/// </summary>
public static class DeckFieldStyle
{
    /// <summary>Style a LineEdit as a deck input of the given design width.</summary>
    public static void Apply(LineEdit edit, float designWidth)
    {
        // Touch devices get the touch minimum for a 48 design height, and desktop gets 24 deck
        // units. The height is rounded up to whole pixels.
        float hostHeight = AppTheme.IsMobile ? AppTheme.TouchMin(new Vector2(0f, 48f)).Y : AppTheme.Deck.S(24f);
        edit.CustomMinimumSize = new Vector2(AppTheme.Deck.S(designWidth), Mathf.Ceil(hostHeight));

        edit.AddThemeFontOverride("font", AppTheme.HudFont);
        edit.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(14));
        edit.AddUiColorOverride("font_color", AppTheme.Deck.Ink);
        edit.AddUiColorOverride("font_placeholder_color", AppTheme.Deck.Unit);
        edit.AddUiColorOverride("caret_color", AppTheme.Deck.Cyan);
        edit.AddUiColorOverride("selection_color", new Color(AppTheme.Deck.Cyan, 0.35f));

        // Corner radius follows the deck's scale relative to the UI scale.
        float scaleCompensation = AppTheme.Deck.S(8f) / Mathf.Max(0.01f, AppTheme.S(1f));
        edit.AddUiStyleboxOverride("normal", UiKit.RoundBox(AppTheme.Deck.Scrim, AppTheme.Deck.Line, 1, scaleCompensation, 0f, null, 0f, 2f));
        edit.AddUiStyleboxOverride("focus", UiKit.RoundBox(AppTheme.Deck.Scrim, AppTheme.Deck.Cyan, 1, scaleCompensation, 0f, null, 0f, 2f));
        // The read-only style matches the normal one, so a locked field keeps the same frame.
        edit.AddUiStyleboxOverride("read_only", UiKit.RoundBox(AppTheme.Deck.Scrim, AppTheme.Deck.Line, 1, scaleCompensation, 0f, null, 0f, 2f));
    }

    /// <summary>
    /// Frameless variant: no fill, no outline, and only a faint fill on focus - for a text entry that sits
    /// directly on an already-boxed host.  Keeps the deck type/caret/selection treatment.
    /// </summary>
    public static void ApplyFrameless(LineEdit edit, float designWidth)
    {
        // Apply runs first for font, colours and size. The three stylebox overrides below must
        // come after it or Apply would replace them.
        Apply(edit, designWidth);
        // Max guards against a zero UI scale. For example, Deck.S(8)=10 with S(1)=1.25 gives 8.
        float scaleCompensation = AppTheme.Deck.S(8f) / Mathf.Max(0.01f, AppTheme.S(1f));
        var empty = UiKit.RoundBox(Colors.Transparent, Colors.Transparent, 0, scaleCompensation, 0f, null, 0f, 2f);
        edit.AddUiStyleboxOverride("normal", empty);
        edit.AddUiStyleboxOverride("read_only", empty);
        edit.AddUiStyleboxOverride("focus", UiKit.RoundBox(AppTheme.Deck.PressLift, Colors.Transparent, 0, scaleCompensation, 0f, null, 0f, 2f));
    }
}
