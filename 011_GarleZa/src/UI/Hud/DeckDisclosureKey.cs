using Godot;

namespace GarleZa.UI.Hud;

/// <summary>Disclosure key: wears the Selected lamp colour when open, and a chevron that tells
/// open from shut.</summary>
public partial class DeckDisclosureKey : DeckAnnunciator
{
    private bool _open;
    public bool Open
    {
        get => _open;
        set
        {
            if (_open == value) return;
            _open = value;
            // Opening makes this key the Selected cursor and closing sets Off, so the glide
            // follows the open key.
            State = value ? Lamp.Selected : Lamp.Off;
            QueueRedraw();
        }
    }

    protected override float LeadingWidth => AppTheme.Deck.S(14f);
    /// <summary>
    /// Chevron points up when open, down when shut.
    /// </summary>
    protected override void DrawLeading(Rect2 slot, Color color) =>
        DeckChrome.Triangle(this, slot.GetCenter(), AppTheme.Deck.S(5f), _open ? DeckChrome.Direction.Up : DeckChrome.Direction.Down, color);
}
