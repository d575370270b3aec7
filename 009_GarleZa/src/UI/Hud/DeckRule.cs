using Godot;

namespace GarleZa.UI.Hud;

/// <summary>Thin rule between rail sections.</summary>
public partial class DeckRule : Control
{
    /// <summary>True = vertical line centred across the width; false = horizontal line
    /// centred down the height.</summary>
    public bool Vertical { get; set; } = true;

    public override void _Ready()
    {
        // Taps pass through to whatever lies beneath the divider.
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    /// <summary>
    /// Minimum size comes from Deck.S, so it is re-queried on every Deck change while in the tree.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += UpdateMinimumSize;
    public override void _ExitTree() => AppTheme.Deck.Changed -= UpdateMinimumSize;

    public override Vector2 _GetMinimumSize()
    {
        return Vertical ? new Vector2(AppTheme.Deck.S(9), 0) : new Vector2(0, AppTheme.Deck.S(5));
    }

    public override void _Draw()
    {
        // Measured from the window origin so the line lands on a device pixel even when
        // the column's global position lands on a fractional local one.
        var gp = GetGlobalTransformWithCanvas().Origin;
        if (Vertical)
        {
            // With gp.X 10.3 and width 9, the centre 14.8 is snapped in window space, then 10.3 is
            // subtracted to make it local again.
            float x = AppTheme.Deck.SnapToPixel(gp.X + Size.X * 0.5f) - gp.X;
            // Spans the middle 70%: height 100 draws from 15 to 85.
            DeckChrome.VLine(this, x, Size.Y * 0.15f, Size.Y * 0.85f, AppTheme.Deck.Line);
            return;
        }
        float y = AppTheme.Deck.SnapToPixel(gp.Y + Size.Y * 0.5f) - gp.Y;
        DeckChrome.HLine(this, 0, Size.X, y, AppTheme.Deck.Line);
    }
}
