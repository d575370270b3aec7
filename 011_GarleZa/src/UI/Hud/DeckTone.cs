using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// The deck's colour classes, read through AppTheme.Deck.
/// </summary>
public static class DeckTone
{
    /// <summary>A colour's class on the deck: a saturated colour is mapped by its hue onto the deck's
    /// palette; a pale or dark one carries no class and reads as ink.</summary>
    public static Color Of(Color color)
    {
        // Checked before hue, because a grey or near-black colour has no meaningful hue.
        if (color.S < 0.25f || color.V < 0.2f) return AppTheme.Deck.Ink; // pale -- no class

        // Godot's 0..1 hue -> degrees.
        float h = color.H * 360f;

        // Red wraps across 0/360, so it takes both ends of the hue circle. Hues from 200 to 275
        // fall back to ink.
        if (h < 20f || h >= 335f) return AppTheme.Deck.Red;
        if (h < 65) return AppTheme.Deck.Amber;
        if (h < 165) return AppTheme.Deck.Green;
        if (h < 200) return AppTheme.Deck.Cyan;
        if (h < 275) return AppTheme.Deck.Ink;
        return AppTheme.Deck.Magenta;
    }
}
