using Godot;

namespace GarleZa.UI.Hud;

/// <summary>A status-lamp key: a button whose faceplate lamp carries a state colour and whose label
/// reads in that colour. Selected marks the list's cursor. Subclasses that read state from elsewhere
/// override <see cref="LitColor"/> (which state reads in).</summary>
public partial class DeckAnnunciator : DeckKey
{
    /// <summary>The lamp states; each lit state reads in its own deck colour (see <see cref="ColorOf"/>).</summary>
    public enum Lamp { Off, On, Caution, Warning, Selected }

    private Lamp _state;
    public Lamp State
    {
        get => _state;
        set
        {
            // An unchanged state returns early, so the selection glide is not restarted.
            if (_state == value) return;
            // Kept to tell whether the cursor is leaving this key.
            var previous = _state;
            _state = value;
            // Selected is the focus cursor: the shared selection glide slides it keycap to
            // keycap rather than cutting, and rests it lit otherwise.
            if (value == Lamp.Selected) SelectionGlideGroup.Lit(this, this);
            else if (previous == Lamp.Selected) SelectionGlideGroup.Out(this);
            QueueRedraw();
        }
    }

    public static Color ColorOf(Lamp state) => state switch
    {
        Lamp.On => AppTheme.Deck.Green,
        Lamp.Caution => AppTheme.Deck.Amber,
        Lamp.Warning => AppTheme.Deck.Red,
        Lamp.Selected => AppTheme.Deck.Cyan,
        _ => AppTheme.Deck.Unit,
    };

    /// <summary>Reads in ink when off, instead of unit grey.</summary>
    public bool InkWhenOff { get; set; }

    /// <summary>The colour the lit lamp and lit caption read in. Base class: <see cref="State"/>'s own colour.</summary>
    protected virtual Color LitColor => ColorOf(_state);

    protected override Color TextColor
    {
        get
        {
            // Disabled always reads unit grey, even while the lamp state is lit.
            if (Disabled) return AppTheme.Deck.Unit;
            if (_state != Lamp.Off) return LitColor;
            return InkWhenOff ? AppTheme.Deck.Ink : AppTheme.Deck.Unit;
        }
    }

    /// <summary>
    /// The lamp stays dark when off or disabled.
    /// </summary>
    protected override Color LampColor => _state != Lamp.Off && !Disabled ? LitColor : Colors.Transparent;
}
