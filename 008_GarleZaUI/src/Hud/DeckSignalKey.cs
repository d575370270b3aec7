using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// A deck key whose own label takes its lamp's color while the lamp is lit.
/// Muted shows the stood-down state: the lamp goes dark and the word takes
/// the unit color.
/// </summary>
public partial class DeckSignalKey : DeckKey
{
    private Color _lamp = Colors.Transparent;

    /// <summary>The lamp color; transparent means unlit.</summary>
    public Color Lamp
    {
        get => _lamp;
        set { if (_lamp == value) return; _lamp = value; QueueRedraw(); }
    }

    private bool _muted;

    public bool Muted
    {
        get => _muted;
        set { if (_muted == value) return; _muted = value; QueueRedraw(); }
    }

    /// <summary>
    /// Disabled or muted wins; otherwise a lit lamp colors the word, and alpha 0 counts as unlit.
    /// </summary>
    protected override Color TextColor => Disabled || _muted ? AppTheme.Deck.Unit
        : _lamp.A > 0f ? _lamp : AppTheme.Deck.Ink;
    /// <summary>
    /// Muting darkens only the drawn lamp; Lamp keeps its color, so unmuting restores it.
    /// </summary>
    protected override Color LampColor => _muted ? Colors.Transparent : _lamp;
}
