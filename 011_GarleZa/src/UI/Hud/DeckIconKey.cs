using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// A DeckKey that draws a Lucide glyph (see LucideIcons) as its face instead of
/// a text legend.
///
/// The glyph is sized from the face's shorter side (GlyphFraction × GlyphScale)
/// rather than from one line of text height.
/// </summary>
public partial class DeckIconKey : DeckKey
{
    private string _glyph = "";
    /// One codepoint of LucideIcons.Font; "" draws no glyph (a Key kept for its
    /// place while its icon is still being settled).
    public string Glyph
    {
        get => _glyph;
        set { if (_glyph == value) return; _glyph = value; QueueRedraw(); }
    }

    private DeckAnnunciator.Lamp _lamp = DeckAnnunciator.Lamp.Off;
    public DeckAnnunciator.Lamp Lamp
    {
        get => _lamp;
        set { if (_lamp == value) return; _lamp = value; QueueRedraw(); }
    }

    /// <summary>
    /// Off is drawn as transparent and is never passed to ColorOf.
    /// </summary>
    protected override Color LampColor => _lamp == DeckAnnunciator.Lamp.Off ? Colors.Transparent : DeckAnnunciator.ColorOf(_lamp);

    private Color? _glyphColor;
    /// Overrides the glyph's ink; null leaves the deck's Ink. A disabled Key
    /// draws its glyph in Unit regardless.
    public Color? GlyphColor
    {
        get => _glyphColor;
        set { if (_glyphColor == value) return; _glyphColor = value; QueueRedraw(); }
    }

    /// <summary>
    /// Width as a share of the key's height on desktop; 1 keeps the Key square.
    /// Touch, dense and mobile layouts stay square regardless.
    /// </summary>
    public float DesktopWidthFactor { get; set; } = 1f;

    /// <summary>Multiplier on GlyphFraction for a larger or smaller glyph.</summary>
    public float GlyphScale { get; set; } = 1f;

    public override Vector2 _GetMinimumSize()
    {
        var side = KeyHeightPx;
        return new Vector2(
            Mathf.Ceil(Touch || DenseHeight > 0f || AppTheme.IsMobile ? side : side * DesktopWidthFactor),
            Mathf.Ceil(side));
    }

    /// Share of the face's shorter side the glyph's font size takes.
    private const float GlyphFraction = 0.46f;

    public override void _Draw()
    {
        var legend = default(Color);
        // The face is drawn even with no glyph, so an empty key still shows in its place. The
        // legend colour comes back through the out parameter.
        var face = DrawKeyFace(out legend);
        if (_glyph.Length == 0) return;
        // the glyph is centred horizontally on the face and vertically in its legend row
        var font = LucideIcons.Font;
        // Never below 8. With a 40×36 face and a scale of 1, 36 × 0.46 = 16.56 rounds to 17. A 10
        // px face gives 5, which is raised to 8.
        var fontSize = Mathf.Max(8, Mathf.RoundToInt(Mathf.Min(face.Size.X, face.Size.Y) * GlyphFraction * GlyphScale));
        var glyphLegend = LegendRect(face, legend, fontSize);
        var top = glyphLegend.Position.Y;
        var advance = font.GetStringSize(_glyph, HorizontalAlignment.Left, -1f, fontSize).X;
        var baseline = DeckChrome.CenteredBaseline(font, fontSize, top, glyphLegend.Size.Y);
        // Disabled wins over GlyphColor.
        var color = Disabled ? AppTheme.Deck.Unit : _glyphColor ?? AppTheme.Deck.Ink;
        // Centred on the glyph's advance width and rounded to whole pixels. With a face at x = 0
        // that is 40 wide and an advance of 16, x = 12.
        DrawString(font, new Vector2(Mathf.Round(face.Position.X + (face.Size.X - advance) * 0.5f), Mathf.Round(baseline)), _glyph, HorizontalAlignment.Left, -1f, fontSize, color);
    }
}
