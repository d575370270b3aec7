using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// A deck step key: draws an arrow or a small bold label, with a frame only
/// while it is not in its normal state.
/// </summary>
public partial class DeckStepKey : DeckKey
{
    public override void _Draw()
    {
        var box = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
        var mode = GetDrawMode();

        // Disabled keys never get a frame, even while hovered or pressed.
        if (!Disabled && mode != DrawMode.Normal)
            DeckChrome.Frame(this, box, AppTheme.Deck.PressLift, Colors.Transparent);

        var color = Disabled ? AppTheme.Deck.Unit : AppTheme.Deck.Ink;
        if (Arrow is { } dir)
            DeckChrome.Triangle(this, box.GetCenter(), AppTheme.Deck.S(5 + (Touch ? 5 : 1)), dir, color);
        else
        {
            var font = AppTheme.HudBoldFont;
            int fontSize = AppTheme.Deck.FontSize(11);
            float w = font.GetStringSize(Text, HorizontalAlignment.Left, -1, fontSize).X;
            // Baseline that centers the cap height in the box.
            float topped = DeckChrome.CapCenteredBaseline(fontSize, box.Position.Y, box.Size.Y);
            // Centered by measured width, with both coordinates rounded to whole pixels.
            DrawString(font, new Vector2(Mathf.Round(box.GetCenter().X - w * 0.5f), Mathf.Round(topped)), Text, HorizontalAlignment.Left, -1f, fontSize, color);
        }
    }
}
