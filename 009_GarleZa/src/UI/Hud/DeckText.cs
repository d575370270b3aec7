using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// One deck row. Nothing wraps: the line holds the canonical DECK type size and
/// the container hands it its whole height, so the word is placed in the
/// baseline every other line of the readout uses.
/// </summary>
public partial class DeckText : Control
{
    private string _text = "";
    private Color _color = AppTheme.Deck.Label;
    private int _token = 12;
    private bool _bold;

    /// <summary>Lay the word out against the right-hand edge.</summary>
    public bool AlignRight { get; set; }

    /// <summary>Lay the word out centred in the row.</summary>
    public bool AlignCenter { get; set; }

    /// <summary>Set the line in the bold HUD face.</summary>
    public bool Bold
    {
        get => _bold;
        set
        {
            if (_bold == value) return;
            _bold = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// <summary>The measure is the widest reading a line has held, never one it
    /// currently shows: a value that shrinks then keeps the width it had.</summary>
    public bool HoldWidth { get; set; }
    private float _heldWidth;

    public string Text
    {
        get => _text;
        set { if (_text == value) return; _text = value; UpdateMinimumSize(); QueueRedraw(); }
    }

    public Color Color
    {
        get => _color;
        set { if (_color == value) return; _color = value; QueueRedraw(); }
    }

    public int FontToken
    {
        get => _token;
        set { if (_token == value) return; _token = value; UpdateMinimumSize(); QueueRedraw(); }
    }

    /// <summary>
    /// Ignore means the label never takes pointer input, so clicks fall through to the controls
    /// behind it.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        // Deck sizes have changed, so a width held at the old size would be stale. It restarts
        // from zero and is rebuilt at the new size.
        _heldWidth = 0;
        UpdateMinimumSize();
        QueueRedraw();
    }

    private Font Font => _bold ? AppTheme.HudBoldFont : AppTheme.HudFont;

    public override Vector2 _GetMinimumSize()
    {
        int px = AppTheme.Deck.FontSize(_token);
        float width = Font.GetStringSize(_text, HorizontalAlignment.Left, -1, px).X;
        if (HoldWidth)
        {
            // The held width only grows. It is updated only when the minimum size is recomputed,
            // and nowhere else.
            _heldWidth = Mathf.Max(_heldWidth, width);
            width = _heldWidth;
        }
        // The layout font's vertical metrics are the ones this label resolves, so
        // the holder and the paint agree on every display class.
        return new Vector2(Mathf.Ceil(width), Mathf.Ceil(AppTheme.LayoutFont(Font).GetHeight(px)));
    }

    public override void _Draw()
    {
        int px = AppTheme.Deck.FontSize(_token);
        Font font = Font;
        // The baseline is rounded to a whole pixel so glyphs don't blur between rows.
        float baseline = Mathf.Round(DeckChrome.CenteredBaseline(font, px, 0, Size.Y));
        float x = 0;
        if (AlignRight || AlignCenter)
        {
            float width = font.GetStringSize(_text, HorizontalAlignment.Left, -1, px).X;
            // Slack goes negative when the text is wider than the row, and the text then overflows
            // to the left. For example, Size.X 100 and width 60 give x 40 for right alignment and
            // x 20 for centre.
            float slack = Size.X - width;
            x = AlignCenter ? slack * 0.5f : slack;
        }
        DrawString(font, new Vector2(Mathf.Round(x), baseline), _text,
            HorizontalAlignment.Left, -1, px, _color);
    }
}
