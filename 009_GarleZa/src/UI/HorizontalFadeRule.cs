using Godot;

namespace GarleZa.UI;

/// <summary>Glowing horizontal rule: transparent at both ends, saturated through the
/// middle. Color + center alpha are settable; polygon gradient resizes with the node.</summary>
public partial class HorizontalFadeRule : Control
{
    /// <summary>Rule color; Accent by default.</summary>
    public UiColor Tint { get; set; } = AppTheme.Accent;

    /// <summary>Alpha at the midpoint (ends stay transparent).</summary>
    public float Alpha { get; set; } = 0.5f;

    /// <summary>
    /// Decorative only; it must not swallow clicks meant for controls beneath it.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Notification(int what)
    {
        // _Draw reruns only on request, so the gradient is redrawn whenever the size changes.
        if (what == NotificationResized)
            QueueRedraw();
        base._Notification(what);
    }

    public override void _Draw()
    {
        var width = Size.X;
        // A zero-height rule still draws 1 px tall. Widths under 2 px draw nothing.
        var height = System.Math.Max(1f, Size.Y);
        if (width < 2f)
            return;
        var mid = width * 0.5f;
        var clear = (Color)AppTheme.WithA(Tint, 0f);
        var glow = (Color)AppTheme.WithA(Tint, Alpha);
        // Two quads meet at the midpoint. Vertex colours interpolate from clear at each end to the
        // full Alpha in the centre.
        DrawPolygon(
            new[] { new Vector2(0, 0), new Vector2(mid, 0), new Vector2(mid, height), new Vector2(0, height) },
            new[] { clear, glow, glow, clear });
        DrawPolygon(
            new[] { new Vector2(mid, 0), new Vector2(width, 0), new Vector2(width, height), new Vector2(mid, height) },
            new[] { glow, clear, clear, glow });
    }
}
