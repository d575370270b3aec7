using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// The advice panel: a padded shell holding one wrapped, centred <see cref="DeckParagraph"/>. The caller decides
/// where it sits.
/// </summary>
public static class DeckAdvice
{
    /// <summary>Horizontal padding (logical units) on each side of the text.</summary>
    public const float Inset = 12f;

    /// <summary>Top padding (logical units) above the text block.</summary>
    public const float Air = 4f;

    /// <summary>Builds the padded shell and its paragraph; the host places the shell.</summary>
    public static (MarginContainer shell, DeckParagraph paragraph) Create(float columnWidth, string text = "")
    {
        MarginContainer shell = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // Theme constants are integers, so the scaled padding is rounded to whole pixels.
        int inset = Mathf.RoundToInt(AppTheme.Deck.S(Inset));
        shell.AddThemeConstantOverride("margin_left", inset);
        shell.AddThemeConstantOverride("margin_right", inset);
        shell.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.Deck.S(Air)));
        // No bottom padding: spacing below the text is left to the host.
        shell.AddThemeConstantOverride("margin_bottom", 0);

        DeckParagraph paragraph = new()
        {
            WrapWidth = WrapFor(columnWidth),
            HorizontalAlignment = HorizontalAlignment.Center,
            Color = AppTheme.Deck.Ink,
        };
        // Empty text leaves the paragraph unset. SetText is called only for non-empty text.
        if (text.Length > 0) paragraph.SetText(text);
        shell.AddChild(paragraph);
        return (shell, paragraph);
    }

    /// <summary>Text wrap width for a given column width, less the insets on both sides.</summary>
    public static float WrapFor(float columnWidth) => columnWidth - 2f * Inset;
}
