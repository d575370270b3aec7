using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// The slim sibling of DeckKey for a COMPACT CONTROL GROUP: at least 48dt tall (the touch minimum) with a short caption in the upper part
/// of the key and a direction glyph (e.g. UP/DOWN) below it. It is at least as wide as it is tall, and wider when the caption needs it.
/// </summary>
public partial class DeckStackKey : DeckKey
{
    private DeckChrome.Direction _glyph;

    public DeckChrome.Direction Glyph
    {
        get => _glyph;
        // Redraws only on a real change.
        set { if (_glyph != value) { _glyph = value; QueueRedraw(); } }
    }

    public override Vector2 _GetMinimumSize()
    {
        float h = AppTheme.TouchMin(new Vector2(0, 48)).Y;
        // Measured with the same font and size that _Draw uses, plus S(8) of padding, so the
        // measured width matches the drawn caption.
        float w = AppTheme.HudBoldFont.GetStringSize(Text, HorizontalAlignment.Left, -1, AppTheme.Deck.FontSize(11)).X + AppTheme.Deck.S(8);
        // Never narrower than tall: at height 48, a 30-wide caption gives 48, and a 60-wide
        // caption gives 68.
        return new Vector2(Mathf.Ceil(Mathf.Max(h, w)), Mathf.Ceil(h));
    }

    public override void _Draw()
    {
        Color face = default;
        var r = DrawKeyFace(out face);
        var font = AppTheme.HudBoldFont;
        int size = AppTheme.Deck.FontSize(11);
        var ink = Disabled ? AppTheme.Deck.Unit : AppTheme.Deck.Ink;

        // Caption centered in a band starting 14% down the key; the direction glyph sits below it at 70% of the height.
        float textW = font.GetStringSize(Text, HorizontalAlignment.Left, -1, size).X;
        float gapTop = r.Position.Y + r.Size.Y * 0.14f;
        // The band is 40% of the height, so the caption spans 14% to 54% of the key. On a 48 key
        // that is about 6.7 to 25.9, with the glyph centred at 33.6.
        float baseline = DeckChrome.CenteredBaseline(font, size, gapTop, r.Size.Y * 0.4f);
        DrawString(font, new Vector2(Mathf.Round(r.GetCenter().X - textW * 0.5f), Mathf.Round(baseline)), Text, HorizontalAlignment.Left, -1, size, ink);
        DeckChrome.Triangle(this, new Vector2(r.GetCenter().X, r.Position.Y + r.Size.Y * 0.70f), AppTheme.Deck.S(8), _glyph, ink);
    }
}
