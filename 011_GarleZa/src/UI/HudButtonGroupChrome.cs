/*
 * Draws a pixel-snapped frame over the control's whole rectangle, then divider lines at the
 * interior seams of a Columns by Rows grid. It redraws whenever it is resized or either count
 * changes.
 */
using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// HUD dial group chrome — a snapped frame with divider lines drawn at the interior
/// seams between columns/rows. Pure draw — never intercepts touches.
/// </summary>
internal partial class HudButtonGroupChrome : Control
{
    private int _columns = 1;
    private int _rows = 1;

    public int Columns
    {
        get => _columns;
        // Redraw is queued only when the value actually changes; counts below 2 draw no dividers
        // because the seam loops start at 1.
        set { if (_columns != value) { _columns = value; QueueRedraw(); } }
    }

    public int Rows
    {
        get => _rows;
        set { if (_rows != value) { _rows = value; QueueRedraw(); } }
    }

    public override void _Ready()
    {
        // The control takes no mouse input, so touches reach the controls beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        // Nothing is drawn while the width or height is under one pixel.
        if (Size.X < 1f || Size.Y < 1f)
        {
            return;
        }

        var frame = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
        DeckChrome.Frame(this, frame, AppTheme.Deck.Glass, AppTheme.Deck.Line);

        // The canvas origin lets each seam be snapped to a whole canvas pixel and then converted
        // back to local coordinates.
        var origin = GetGlobalTransformWithCanvas().Origin;
        var inset = AppTheme.Deck.S(6f);
        for (int ci = 1; ci < Columns; ci++)
        {
            // With Columns = 3 and a 300 px frame at x = 0, the seams fall at 100 and 200 before
            // snapping; each line is shortened by the scaled inset at both ends.
            float x = AppTheme.Deck.SnapToPixel(origin.X + frame.Position.X + frame.Size.X * ci / Columns) - origin.X;
            DeckChrome.VLine(this, x, frame.Position.Y + inset, frame.End.Y - inset, AppTheme.Deck.Line);
        }

        for (int ri = 1; ri < Rows; ri++)
        {
            float y = AppTheme.Deck.SnapToPixel(origin.Y + frame.Position.Y + frame.Size.Y * ri / Rows) - origin.Y;
            DeckChrome.HLine(this, frame.Position.X + inset, frame.End.X - inset, y, AppTheme.Deck.Line);
        }
    }
}
