using Godot;

namespace GarleZa.UI;

/// <summary>
/// The "Custom color" tile that the dialog wires to the colour picker. It has no single
/// preset colour, so it keeps its own selected flag.
/// </summary>
public sealed partial class VesselMarkerRainbowButton : Button
{
    /// <summary>
    /// Whether the vessel's current colour does not match a preset swatch, meaning the
    /// picker owns the current choice.
    /// </summary>
    public bool Selected { get; set; }

    public override void _Draw()
    {
        base._Draw();
        // 0.24 + 0.52 + 0.24 = 1, so the strip is centred with equal margins on each side.
        var inner = new Rect2(
            new Vector2(Size.X * 0.24f, Size.Y * 0.24f),
            new Vector2(Size.X * 0.52f, Size.Y * 0.52f));

        // A hue strip, so the tile reads as "pick your own" rather than another preset.
        const int steps = 12;
        var segment = inner.Size.X / steps;
        for (int i = 0; i < steps; i++)
        {
            var cell = new Rect2(inner.Position + new Vector2(segment * i, 0f),
                new Vector2(segment + 0.6f, inner.Size.Y));
            // Hue runs from 0 to 11/12 and never reaches 1, which would repeat red at the end.
            var hue = (float)i / steps;
            DrawRect(cell, Color.FromHsv(hue, 0.85f, 0.95f), true);
        }
        // The outline is drawn after the strip so it frames the cells rather than being covered by
        // them.
        DrawRect(inner, AppTheme.WithA(AppTheme.TextPrimary, 0.65f), false, 1f);

        if (Selected)
        {
            DrawRect(new Rect2(Vector2.Zero, Size), AppTheme.Accent, false, 2f);
        }
    }
}
