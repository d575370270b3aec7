using Godot;

namespace GarleZa.UI;

/// <summary>A drawn colour cell for the palette strip.</summary>
/// <remarks>
/// A palette entry is drawn as a filled cell in its exact colour. A colour that is not
/// fully opaque sits on a faint checkerboard. A slot without a colour is a plain cell,
/// with a cross when <see cref="EmptyGlyph"/> is set. Every cell gets a thin outline, and
/// the selected one a frame around the whole button.
/// </remarks>
public partial class ColorSwatchButton : Button
{
    /// <summary>The entry's ARGB, or null for a slot without a colour.</summary>
    public uint? Argb { get; set; }

    public bool Selected { get; set; }
    public bool EmptyGlyph { get; set; }

    public override void _Draw()
    {
        // The base button is drawn first, so the swatch sits on top of it. The cell spans 18% to
        // 82% of each side, so a 50 px button gets a 32 px cell at 9 px.
        base._Draw();
        // Inset so the cell does not butt against its neighbours.
        var cell = new Rect2(new Vector2(Size.X * 0.18f, Size.Y * 0.18f),
            new Vector2(Size.X * 0.64f, Size.Y * 0.64f));
        uint argb;
        if (Argb is uint a)
        {
            argb = a;
            var color = GarleZa.Engine.DecalDraw.ColorFromArgb(argb);
            // Any alpha below 0.999 counts as translucent and gets the checkerboard.
            if (color.A < 0.999f)
            {
                // A faint CHECKERBOARD behind the colour marks transparency.
                var half = cell.Size * 0.5f;
                // Two diagonal quarters in one colour and the other two in another make a 2×2
                // checker. It is drawn before the fill so the translucent colour blends over it.
                DrawRect(new Rect2(cell.Position, half), AppTheme.TextSecondary, true);
                DrawRect(new Rect2(cell.Position + half, half), AppTheme.TextSecondary, true);
                DrawRect(new Rect2(cell.Position + new Vector2(half.X, 0f), half), AppTheme.Surface, true);
                DrawRect(new Rect2(cell.Position + new Vector2(0f, half.Y), half), AppTheme.Surface, true);
            }
            DrawRect(cell, color, true);
        }
        else
        {
            DrawRect(cell, AppTheme.Surface, true);
            if (EmptyGlyph)
            {
                // A CROSS inside an empty hole, so the slot reads as an empty HOLE and
                // not as a missing button.
                var c = cell.Position + cell.Size * 0.5f;
                // Each arm reaches 24% of the shorter side, so the cross stays square and inside a
                // cell that is not square.
                var half = Mathf.Min(cell.Size.X, cell.Size.Y) * 0.24f;
                DrawLine(c - new Vector2(half, 0f), c + new Vector2(half, 0f),
                    AppTheme.TextSecondary, 1.6f, true);
                DrawLine(c - new Vector2(0f, half), c + new Vector2(0f, half),
                    AppTheme.TextSecondary, 1.6f, true);
            }
        }

        DrawRect(cell, AppTheme.WithA(AppTheme.TextPrimary, 0.55f), false, 1f);
        // The frame uses the whole button rather than the cell, so it sits outside the outline.
        if (Selected)
            DrawRect(new Rect2(Vector2.Zero, Size), AppTheme.Accent, false, 2f);
    }
}
