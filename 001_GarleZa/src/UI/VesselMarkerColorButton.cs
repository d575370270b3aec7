using Godot;

namespace GarleZa.UI;

/// <summary>
/// One chip in <see cref="VesselAppearanceDialog"/>'s colour presets. Paints its own
/// fill, a crossed-out swatch when it holds no colour, and a frame when selected.
/// </summary>
public sealed partial class VesselMarkerColorButton : Button
{
    public uint? Argb { get; set; }

    public bool Selected { get; set; }

    public override void _Draw()
    {
        base._Draw();
        // The swatch is the centred middle 52% of the chip, with a 24% margin on each side. A
        // 40×40 chip gets a 20.8×20.8 box at (9.6, 9.6).
        var box = new Rect2(new Vector2(Size.X * 0.24f, Size.Y * 0.24f), new Vector2(Size.X * 0.52f, Size.Y * 0.52f));
        if (Argb is { } argb)
        {
            DrawRect(box, VesselAppearanceDialog.ColorFromArgb(argb), filled: true);
        }
        else
        {
            DrawRect(box, AppTheme.Deck.SheetFace, filled: true);
            // With no colour, a diagonal runs from bottom-left to top-right, inset 3 px from the
            // swatch corners.
            DrawLine(box.Position + new Vector2(3f, box.Size.Y - 3f), box.Position + new Vector2(box.Size.X - 3f, 3f),
                     AppTheme.TextSecondary, width: 1.4f, antialiased: true);
        }
        DrawRect(box, AppTheme.WithA(AppTheme.TextPrimary, 0.65f), filled: false, width: 1f);
        if (Selected)
        {
            // The selection frame spans the whole button, not just the swatch.
            DrawRect(new Rect2(Vector2.Zero, Size), AppTheme.Deck.Cyan, filled: false, width: 2f);
        }
    }
}
