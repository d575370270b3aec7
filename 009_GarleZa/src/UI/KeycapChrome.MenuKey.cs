using Godot;
using AppDeck = GarleZa.UI.Hud.DeckChrome;

namespace GarleZa.UI;

public static partial class KeycapChrome
{
    /// <summary>Logical depth of the raised menu key: the band of its side shown under the cap.</summary>
    private const float MenuKeyDepth = 3f;

    /// <summary>
    /// The settings-menu key: a cap raised by a positive depth over its own darker side, the
    /// surface lifted a little more than a plain key. Pressing sinks the cap into the side; the
    /// primary key takes the call-to-action colour for its rim and side.
    /// </summary>
    private static void DrawMenuKey(CanvasItem node, Rect2 rect, float hoverT, float pressT, bool disabled, bool primary)
    {
        var bounds = AppDeck.SnapInside(node, rect);
        // Disabled keys stay flat and faded; they neither hover nor press.
        float fade = disabled ? 0.45f : 1f;
        if (disabled) { hoverT = 0f; pressT = 0f; }
        float depth = Mathf.Round(AppTheme.S(MenuKeyDepth) * (1f - pressT));
        Color rim = primary ? (Color)AppTheme.Cta : AppTheme.RuleStrong.Value.Lerp(AppTheme.Rule.Value, 1f - hoverT);
        Color face = AppTheme.SurfaceRaised.Value.Lerp(AppTheme.SurfaceBright.Value, 0.25f + 0.35f * hoverT);
        face.A = MenuFillAlpha * fade;
        Color side = (primary ? (Color)AppTheme.Cta : AppTheme.SurfaceBright.Value).Darkened(0.45f);
        side.A = MenuFillAlpha * fade;
        rim.A *= fade;

        // The side fills the whole key; the cap sits on top of it, lowered by the press.
        var cap = new Rect2(bounds.Position.X, bounds.Position.Y + (AppTheme.S(MenuKeyDepth) - depth),
            bounds.Size.X, bounds.Size.Y - AppTheme.S(MenuKeyDepth));
        if (depth > 0f) AppDeck.Frame(node, bounds, side, Colors.Transparent);
        AppDeck.Frame(node, cap, face, rim);
        if (pressT > 0.001f)
        {
            Color lift = AppTheme.PressLift;
            AppDeck.Frame(node, cap, new Color(lift) { A = lift.A * pressT }, Colors.Transparent);
        }
    }
}
