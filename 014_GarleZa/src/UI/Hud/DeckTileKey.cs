using Godot;

namespace GarleZa.UI.Hud;

/// <summary>A <see cref="DeckAnnunciator"/> module face. Single-line state words
/// keep the wide module plate the flight computer draws behind the mode legend;
/// executive verbs may use two lines because one wide ALL CAPS call-to-action is
/// wider than the phone execution rail. The second line is centred and still
/// state-lit like the MFD legend.</summary>
public partial class DeckTileKey : DeckAnnunciator
{
    public DeckTileKey()
    {
        InkWhenOff = true;
        Touch = true;
    }

    /// <summary>Dynamic verb faces (Launch window, Countdown) are variable length;
    /// the width grows with the longest line while the height stays the touch minimum.</summary>
    public override Vector2 _GetMinimumSize()
    {
        var font = AppTheme.HudBoldFont;
        int size = AppTheme.Deck.FontSize(11);
        float height = AppTheme.TouchMin(new Vector2(0, 48)).Y;
        float width = 0;
        foreach (string line in Text.Split('\n'))
            width = Mathf.Max(width, font.GetStringSize(line, fontSize: size).X);
        // The key is never narrower than it is tall. At a 48 px height, a 20 px line plus 16 px
        // padding gives 36, so the key stays 48 wide.
        return new Vector2(Mathf.Ceil(Mathf.Max(height, width + 2 * AppTheme.Deck.S(8))), Mathf.Ceil(height));
    }

    public override void _Draw()
    {
        var frame = DrawKeyFace(out var plate);

        var font = AppTheme.HudBoldFont;
        int size = AppTheme.Deck.FontSize(11);
        var ink = TextColor;
        string text = Text;
        // Only the first newline splits the text, so the drawing uses at most two lines.
        int separator = text.IndexOf('\n');
        float lineHeight = AppTheme.LayoutFont(font).GetHeight(size);
        int lines = separator < 0 ? 1 : 2;
        float textHeight = lines * lineHeight;
        var legendPlate = LegendRect(frame, plate, textHeight);
        // Y starts at the first baseline: the line block is centred in the legend plate, then
        // shifted down by the ascent.
        float y = legendPlate.Position.Y + (legendPlate.Size.Y - textHeight) * 0.5f
            + AppTheme.LayoutFont(font).GetAscent(size);
        for (int line = 0; line < lines; line++)
        {
            string part = lines == 1 ? text
                : line == 0 ? text[..separator] : text[(separator + 1)..];
            float width = font.GetStringSize(part, fontSize: size).X;
            // Each line is centred on the whole frame, not the legend plate, and rounded to whole
            // pixels.
            DrawString(font, new Vector2(
                Mathf.Round(frame.GetCenter().X - width * 0.5f),
                Mathf.Round(y)), part, fontSize: size, modulate: ink);
            y += lineHeight;
        }
    }
}
