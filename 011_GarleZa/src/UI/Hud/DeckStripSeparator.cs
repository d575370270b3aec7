using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// One quiet center rule between two DeckStackKeys paired side by side: the affordance that a pair is a single compact UNIT, never one full-size
/// button divided. Vertical, at least 9dt wide and 18dt tall; the hairline takes the Deck.Line token; MOUSE_FILTER_IGNORE passes presses through to
/// the neighbors.
/// </summary>
public partial class DeckStripSeparator : Control
{
    /// <summary>
    /// Ignore lets presses fall through to the paired keys beside it.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>
    /// Only the minimum size is refreshed on a theme change.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += UpdateMinimumSize;
    public override void _ExitTree() => AppTheme.Deck.Changed -= UpdateMinimumSize;

    /// <summary>
    /// Rounded up so the minimum stays a whole number of pixels at fractional scales.
    /// </summary>
    public override Vector2 _GetMinimumSize() => new Vector2(Mathf.Ceil(AppTheme.Deck.S(9)), Mathf.Ceil(AppTheme.Deck.S(18)));

    public override void _Draw()
    {
        // The rule sits on a device-pixel column at the horizontal center.
        float x = AppTheme.Deck.SnapToPixel(GetGlobalTransformWithCanvas().Origin.X + Size.X * 0.5f) - GetGlobalTransformWithCanvas().Origin.X;
        // The x is snapped in canvas space and mapped back to local, so the hairline stays one
        // device pixel sharp at any offset.
        DeckChrome.VLine(this, x, 0, Size.Y, AppTheme.Deck.Line);
    }
}
