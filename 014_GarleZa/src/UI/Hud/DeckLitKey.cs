using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// A toggle key that lights from within. The lamp is the colour the label carries when the key
/// is on; off, the key is the plain instrument key of <see cref="DeckKey"/>.
/// </summary>
public partial class DeckLitKey : DeckKey
{
    private Color? _lit;

    /// <summary>The colour the label carries when lit; clear it to read as a plain key.</summary>
    public Color? Lit
    {
        get => _lit;
        set
        {
            // Setting the same colour again skips the redraw.
            if (_lit == value) { return; }
            _lit = value;
            QueueRedraw();
        }
    }

    /// <summary>
    /// A disabled key never lights, even with Lit set. Its text falls back to the plain key colour.
    /// </summary>
    protected override Color LampColor => _lit is { } c && !Disabled ? c : Colors.Transparent;

    protected override Color TextColor => _lit is { } c && !Disabled ? c : base.TextColor;
}
