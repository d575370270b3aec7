using Godot;

namespace GarleZa.UI;

/// <summary>
/// The main menu's hidden UFO (the A key): a small saucer drawn in the theme's colours that drifts
/// across the top of the menu once, bobbing as it goes, and frees itself when it has left the screen.
/// </summary>
public partial class MenuUfoEasterEgg : Control
{
    private const float FlightSeconds = 6f;
    private float _elapsed;

    public MenuUfoEasterEgg()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public override void _Process(double delta)
    {
        _elapsed += (float)delta;
        if (_elapsed >= FlightSeconds)
        {
            QueueFree();
            return;
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        float s = AppTheme.S(1f);
        float width = 64f * s;
        float t = _elapsed / FlightSeconds;
        var centre = new Vector2(
            Mathf.Lerp(-width, Size.X + width, t),
            Size.Y * 0.18f + Mathf.Sin(_elapsed * 4f) * 6f * s);
        Color hull = AppTheme.TextSecondary;
        Color glow = AppTheme.Accent;
        // Dome, saucer and three lights blinking in turn.
        DrawCircle(centre + new Vector2(0f, -6f * s), 12f * s, new Color(glow, 0.55f));
        DrawColoredPolygon(new[]
        {
            centre + new Vector2(-width * 0.5f, 0f),
            centre + new Vector2(-width * 0.25f, -7f * s),
            centre + new Vector2(width * 0.25f, -7f * s),
            centre + new Vector2(width * 0.5f, 0f),
            centre + new Vector2(width * 0.25f, 7f * s),
            centre + new Vector2(-width * 0.25f, 7f * s),
        }, hull);
        int lit = (int)(_elapsed * 6f) % 3;
        for (int i = 0; i < 3; i++)
            DrawCircle(centre + new Vector2((i - 1) * width * 0.25f, 2f * s), 2.5f * s,
                i == lit ? glow : new Color(glow, 0.3f));
    }
}
