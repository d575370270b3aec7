using Godot;

namespace GarleZa.UI;

/// Keycap chrome: maps each keycap variant onto the shared deck chrome face
/// and accent colour, with the menu keys drawn by their own raised-key path.
public static partial class KeycapChrome
{
    public enum Variant
    {
        Default,      // lit-channel default key (full lift + shadow glow)
        Menu,         // settings-menu variant: slightly more surface lift, same positive depth
        Primary,      // accent-lit key (Next/Play/Deploy/CTA/Finish)
        Accent,       // hot accent border + cap
        Danger,       // full 3D danger key
        Card,         // big info card (inset well + raised chamfered top face)
        RowCard,      // roster row: full cap with temper strip + hover rim glow
        Segment,      // accent-lit switcher segment — full relief (pill theme)
        MenuPrimary,  // accent-lit menu action with the same raised keycap geometry/depth as Menu
        HudDefault,   // HUD default outline
        HudAccent,    // HUD accent outline
    }

    internal const float MenuFillAlpha = 0.88f;

    /// <summary>
    /// Only these four variants count as lit; Danger and the menu keys do not.
    /// </summary>
    public static bool IsLit(Variant variant) =>
        variant is Variant.Primary or Variant.Accent or Variant.Segment or Variant.HudAccent;

    /// radiusLogical is the caller's logical corner size; the chrome does the
    /// one screen-scale conversion.
    public static void Draw(CanvasItem node, Rect2 rect, float radiusLogical, Variant variant,
        float hoverT = 0f, float pressT = 0f, bool disabled = false, Color? accent = null)
    {
        if (rect.Size.X < 4 || rect.Size.Y < 4) return; // degenerate — skip the math entirely

        // Little raised CTA: the same cap + depth math as the settings Menu key, tinted primary.
        if (variant is Variant.Menu or Variant.MenuPrimary)
        {
            DrawMenuKey(node, rect, hoverT, pressT, disabled, primary: variant == Variant.MenuPrimary);
            return;
        }

        // Only HudAccent honours the caller's accent; every other variant ignores it.
        var (face, accentColor) = variant switch
        {
            Variant.Primary => (DeckAppChrome.Face.Lit, (Color)AppTheme.Cta),
            Variant.Accent or Variant.Segment => (DeckAppChrome.Face.Lit, (Color)AppTheme.Accent),
            Variant.HudAccent => (DeckAppChrome.Face.Lit, accent ?? (Color)AppTheme.Accent),
            Variant.Danger => (DeckAppChrome.Face.LitNoBar, (Color)AppTheme.Danger),
            Variant.Card => (DeckAppChrome.Face.Card, Colors.Transparent),
            Variant.RowCard => (DeckAppChrome.Face.Row, Colors.Transparent),
            _ => (DeckAppChrome.Face.Key, Colors.Transparent),
        };
        // The scale passed is one logical unit, converted to screen pixels.
        DeckAppChrome.Draw(node, rect, face, accentColor, hoverT, pressT, disabled, AppTheme.S(1));
    }
}
