using Godot;

namespace GarleZa.UI.Hud;

/// <summary>A mark on the step ribbon: a square frame for a pending rung, a triangle for the
/// current one, or a tick for one done.</summary>
/// <remarks>Vector strokes rather than text.</remarks>
public partial class DeckStepMark : Control
{
    public enum Kind
    {
        Pending,
        /// <summary>The rung in play right now.</summary>
        Current,
        Done,
    }

    public Kind Mark
    {
        get => _kind;
        set
        {
            // An unchanged kind costs no redraw.
            if (_kind == value) return;
            _kind = value;
            QueueRedraw();
        }
    }

    private Kind _kind;

    public override void _Ready()
    {
        // Marks take no pointer input, so presses reach the controls beneath them.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _EnterTree()
    {
        // Pairing this with the removal in _ExitTree means a mark outside the tree gets no theme
        // updates, and the handler does not keep it reachable.
        AppTheme.Deck.Changed += UpdateMinimumSize;
    }

    public override void _ExitTree()
    {
        AppTheme.Deck.Changed -= UpdateMinimumSize;
    }

    public override Vector2 _GetMinimumSize()
    {
        return new Vector2(Mathf.Ceil(AppTheme.Deck.S(12)),
            Mathf.Ceil(AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(AppTheme.Deck.FontSize(12))));
    }

    public override void _Draw()
    {
        var e = AppTheme.Deck.S(7f);
        var line = AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(AppTheme.Deck.FontSize(12));
        // The height is clamped to one text line, so a taller control still centres the mark on
        // its first line.
        var centre = new Vector2(Size.X / 2, Mathf.Min(Size.Y, line) / 2);
        var width = AppTheme.Deck.Hairline * 1.5f;
        // The rung in play wears a cyan triangle.
        if (_kind == Kind.Current)
        {
            DeckChrome.Triangle(this, centre, e, DeckChrome.Direction.Right, AppTheme.Deck.Cyan);
            return;
        }
        if (_kind == Kind.Done)
        {
            // With e at 7, step is 3.5 and the tick runs from (-3.5, 0) to (-0.7, 2.8) to (3.85,
            // -3.15) around the centre.
            var step = e * 0.5f;
            DrawLine(centre + new Vector2(-step, 0), centre + new Vector2(-step * 0.2f, step * 0.8f),
                AppTheme.Deck.Green, width, true);
            DrawLine(centre + new Vector2(-step * 0.2f, step * 0.8f), centre + new Vector2(step * 1.1f, -step * 0.9f),
                AppTheme.Deck.Green, width, true);
            return;
        }
        // A pending rung is an empty square 0.7e on a side, snapped to whole pixels.
        var mark = DeckChrome.Snap(this, new Rect2(centre - new Vector2(e * 0.35f, e * 0.35f),
            new Vector2(e * 0.7f, e * 0.7f)));
        DeckChrome.Frame(this, mark, Colors.Transparent, AppTheme.Deck.Unit);
    }
}
