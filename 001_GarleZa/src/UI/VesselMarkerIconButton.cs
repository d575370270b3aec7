using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// A picker button that draws its own marker instead of a text label, so each shape option
/// shows what it will look like on the map.
/// </summary>
public sealed partial class VesselMarkerIconButton : Button
{
    public VesselMapIcon MarkerIcon { get; set; }

    /// <summary>Whether this option is the one currently applied to the vessel.</summary>
    public bool Selected { get; set; }

    /// <summary>
    /// When set, the marker is drawn in this colour instead of the neutral one. Lets the
    /// picker show what the current colour choice actually produces while still choosing the
    /// shape.
    /// </summary>
    public Color? GlyphTint { get; set; }

    public override void _Draw()
    {
        base._Draw();
        // Example: a 52 by 46 button gives a radius of 46 × 0.24 ≈ 11.
        var centre = Size * 0.5f;
        // Large enough that every shape draws at a real presentation size.
        var radius = Mathf.Min(Size.X, Size.Y) * 0.24f;
        // A tint overrides the selected highlight colour. The dialog always sets one, so there the
        // ring alone marks the selection.
        var fill = GlyphTint ?? (Selected ? AppTheme.AccentBright : AppTheme.TextPrimary);
        VesselMarkerGlyphPainter.Draw(this, MarkerIcon, centre, Vector2.Up, radius,
            fill: fill, outline: true, strokeWidth: 1.2f);

        if (Selected)
        {
            // The ring is drawn after the marker so it sits on top, as an unfilled 2-pixel frame
            // around the whole button.
            DrawRect(new Rect2(Vector2.Zero, Size), AppTheme.Accent, false, 2f);
        }
    }
}
