/*
 * Paints engraved value/unit chips and plain name chips onto any CanvasItem while it draws.
 * Measure and MeasureName size a box from font string widths plus scaled padding. Draw and
 * DrawName call those same measurers, so the frame they paint matches the space layout reserved.
 * Each draw snaps the box, frames it in glass and line colours, and sets text on a vertically
 * centred baseline. All colours pass through Fade, so a single opacity value dims frame, fill and
 * text together.
 */
using Godot;

namespace GarleZa.UI.Hud;

/// <summary>Engraved value/unit pair for the execution fascia. The number is the
/// lit glass face; units are lower-case and graphite-dim. A pure static painter:
/// any CanvasItem's _Draw calls it.</summary>
public static class DeckValueChip
{
    private static Font Font => AppTheme.HudFont;
    private static int ValueSize => AppTheme.Deck.FontSize(14);
    private static int UnitSize => AppTheme.Deck.FontSize(11);
    private static int LabelSize => AppTheme.Deck.FontSize(12);
    private const float PadX = 5f, PadY = 2f;

    public static Vector2 Measure(string value, string unit)
    {
        float width = Font.GetStringSize(value, fontSize: ValueSize).X;
        // An empty unit adds neither its width nor the S(4) gap, so the chip then fits the value
        // alone.
        if (unit.Length > 0)
            width += AppTheme.Deck.S(4) + Font.GetStringSize(unit, fontSize: UnitSize).X;
        // Height comes from the value font size only, because the smaller unit text fits inside
        // that line.
        return new Vector2(
            Mathf.Ceil(width + 2 * AppTheme.Deck.S(PadX)),
            Mathf.Ceil(AppTheme.LayoutFont(Font).GetHeight(ValueSize) + 2 * AppTheme.Deck.S(PadY)));
    }

    public static void Draw(CanvasItem item, Vector2 at,
        string value, string unit, Color valueColor, float opacity)
    {
        // At opacity 0.01 or below nothing is drawn, not even the frame.
        if (opacity <= 0.01f) return;
        var size = Measure(value, unit);
        var frame = DeckChrome.Snap(item, new Rect2(at, size));
        DeckChrome.Frame(item, frame, Fade(AppTheme.Deck.Glass, opacity), Fade(AppTheme.Deck.Line, opacity));
        float baseline = Mathf.Round(DeckChrome.CenteredBaseline(Font, ValueSize, frame.Position.Y, frame.Size.Y));
        float x = Mathf.Round(frame.Position.X + AppTheme.Deck.S(PadX));
        item.DrawString(Font, new Vector2(x, baseline), value, fontSize: ValueSize,
            modulate: Fade(valueColor, opacity));
        if (unit.Length > 0)
        {
            // The unit starts after the value's width plus the same S(4) gap that Measure
            // reserved, so the unit ends inside the frame.
            x += Font.GetStringSize(value, fontSize: ValueSize).X + AppTheme.Deck.S(4);
            item.DrawString(Font, new Vector2(Mathf.Round(x), baseline), unit, fontSize: UnitSize,
                modulate: Fade(AppTheme.Deck.Label, opacity));
        }
    }

    public static Vector2 MeasureName(string text) => new(
        Mathf.Ceil(Font.GetStringSize(text, fontSize: LabelSize).X + 2 * AppTheme.Deck.S(PadX)),
        Mathf.Ceil(AppTheme.LayoutFont(Font).GetHeight(LabelSize) + 2 * AppTheme.Deck.S(PadY)));

    public static void DrawName(CanvasItem item, Vector2 at, string text, Color color, float opacity)
    {
        if (opacity <= 0.01f) return;
        var frame = DeckChrome.Snap(item, new Rect2(at, MeasureName(text)));
        DeckChrome.Frame(item, frame, Fade(AppTheme.Deck.Glass, opacity), Fade(AppTheme.Deck.Line, opacity));
        float baseline = Mathf.Round(DeckChrome.CenteredBaseline(Font, LabelSize, frame.Position.Y, frame.Size.Y));
        item.DrawString(Font, new Vector2(Mathf.Round(frame.Position.X + AppTheme.Deck.S(PadX)), baseline), text, fontSize: LabelSize,
            modulate: Fade(color, opacity));
    }

    private static Color Fade(Color color, float opacity)
    {
        // Opacity multiplies the colour's existing alpha rather than replacing it: alpha 0.5 at
        // opacity 0.5 ends at 0.25.
        color.A *= opacity;
        return color;
    }
}
