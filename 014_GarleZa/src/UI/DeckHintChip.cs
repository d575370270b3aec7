using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

public partial class DeckHintChip : Control
{
    /// <summary>The text to stamp. Changing it redraws; the room follows from it.</summary>
    public string Text
    {
        get => _text;
        set
        {
            if (_text == value)
                return;
            _text = value;
            QueueRedraw();
        }
    }

    /// <summary>Gap between the right-hand edge of the host and the chip.</summary>
    public float Inset { get; set; }

    /// <summary>
    /// How much room the chip needs (chip plus its gap on both sides).
    /// </summary>
    public float Room => DeckChrome.ChipSize(_text).X + 2f * Inset;

    private string _text = "";

    public override void _Ready()
    {
        // Ignore lets clicks pass through, so the full-rect overlay never blocks the host's own
        // controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Resized += QueueRedraw;
    }

    /// <summary>
    /// Subscribed only while in the tree and dropped on exit, so a detached chip is not redrawn and
    /// re-entering does not add a second handler.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += QueueRedraw;

    public override void _ExitTree() => AppTheme.Deck.Changed -= QueueRedraw;

    public override void _Draw()
    {
        if (_text.Length == 0)
            return;
        Vector2 size = DeckChrome.ChipSize(_text);
        // Right-aligned Inset from the edge and vertically centred. Host 200x40, chip 60x20, Inset
        // 8 gives x 132, y 10.
        Rect2 at = DeckChrome.Snap(this, new Rect2(Size.X - Inset - size.X, (Size.Y - size.Y) * 0.5f, size.X, size.Y));
        DeckChrome.Chip(this, at, _text, AppTheme.TextDim);
    }
}
