using Godot;

namespace GarleZa.UI.Hud;

/// <summary>A d-pad/transport key — the one deck surface that draws its own geometry rather than
/// taking a button-glyph texture, because the d-pad is not a set of glyph atlases.</summary>
public partial class DeckPadKey : DeckKey
{
    public enum Glyph
    {
        ChevronLeft, ChevronRight, ChevronUp, ChevronDown,
        ArrowLeft, ArrowRight,
        RotateCcw, RotateCw,
        TriangleLeft, TriangleRight
    }

    // Written once and overwritten on every call, so one shared array serves every key.
    private static readonly Vector2[] Arc = new Vector2[ArcPoints];
    private static readonly Vector2[] Stroke = new Vector2[3];
    private static readonly Vector2[] Head = new Vector2[3];
    private static readonly Color[] HeadColors = new Color[3];
    private const int ArcPoints = 20;

    private Glyph _glyph;
    /// <summary>
    /// Skip the redraw when the shape is unchanged.
    /// </summary>
    public Glyph Shape { get => _glyph; set { if (_glyph == value) return; _glyph = value; QueueRedraw(); } }

    public override Vector2 _GetMinimumSize() => Vector2.Zero;

    public override void _Draw()
    {
        var rect = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
        // The highlight is drawn first so the glyph stays on top of it.
        if (Held || IsPressed()) DrawRect(rect, AppTheme.Deck.PressLift);
        var ink = Disabled ? AppTheme.Deck.Unit : AppTheme.Deck.Ink;
        float extent = Mathf.Min(rect.Size.X, rect.Size.Y);
        // Floor the stroke weight at two device pixels so the glyph still reads on the lowest-scale panel.
        float stroke = Mathf.Max(AppTheme.Deck.Hairline * 2f, AppTheme.Deck.S(2f));
        var c = rect.GetCenter();
        // For a 100-pixel square key, half is 13.
        float half = extent * 0.13f;
        switch (_glyph)
        {
            case Glyph.ChevronLeft:  Chevron(c, new Vector2(-1, 0), half, stroke, ink); break;
            case Glyph.ChevronRight: Chevron(c, new Vector2( 1, 0), half, stroke, ink); break;
            case Glyph.ChevronUp:    Chevron(c, new Vector2(0, -1), half, stroke, ink); break;
            case Glyph.ChevronDown:  Chevron(c, new Vector2(0,  1), half, stroke, ink); break;
            case Glyph.ArrowLeft:    Arrow(c, -1, half, stroke, ink); break;
            case Glyph.ArrowRight:   Arrow(c,  1, half, stroke, ink); break;
            case Glyph.RotateCcw:    Rotation(c, extent * 0.17f, false, stroke, ink); break;
            case Glyph.RotateCw:     Rotation(c, extent * 0.17f, true, stroke, ink); break;
            // Triangles use a fixed scaled size and do not grow with the key.
            case Glyph.TriangleLeft:  DeckChrome.Triangle(this, c, AppTheme.Deck.S(9), DeckChrome.Direction.Left, ink); break;
            case Glyph.TriangleRight: DeckChrome.Triangle(this, c, AppTheme.Deck.S(9), DeckChrome.Direction.Right, ink); break;
        }
    }

    private void Chevron(Vector2 c, Vector2 dir, float half, float width, Color color)
    {
        var side = new Vector2(-dir.Y, dir.X);
        // The tip sits 0.55 × half ahead of the centre and the arms reach 1.1 × half back, so the
        // chevron spans ±0.55 × half and stays centred on c.
        Vector2 tip = c + dir * half * 0.55f;
        Stroke[0] = tip - dir * half * 1.1f + side * half * 1.1f;
        Stroke[1] = tip;
        Stroke[2] = tip - dir * half * 1.1f - side * half * 1.1f;
        DrawPolyline(Stroke, color, width, true);
    }

    private void Arrow(Vector2 c, float sign, float half, float width, Color color)
    {
        // The shaft spans ±1.3 × half, so the arrow is centred on c.
        var tip = c + new Vector2(sign * half * 1.3f, 0);
        DrawLine(c - new Vector2(sign * half * 1.3f, 0), tip, color, width, true);
        Stroke[0] = tip + new Vector2(-sign * half * 0.85f, -half * 0.85f);
        Stroke[1] = tip;
        Stroke[2] = tip + new Vector2(-sign * half * 0.85f, half * 0.85f);
        DrawPolyline(Stroke, color, width, true);
    }

    private void Rotation(Vector2 c, float radius, bool clockwise, float width, Color color)
    {
        float sweep = clockwise ? 1f : -1f;
        float start = -Mathf.Pi / 2 + sweep * Mathf.Pi / 6;
        // 14π/9 is 280°, which leaves an 80° gap in the ring.
        float arc = Mathf.Pi * 14f / 9f;
        float head = radius * 0.7f;
        // The drawn arc stops short of the full sweep so it does not poke through the arrowhead.
        float drawn = arc - head * 0.5f / radius;
        for (int i = 0; i < ArcPoints; i++)
        {
            // Dividing by ArcPoints − 1 puts the first point at start and the last exactly at the
            // trimmed end.
            float a = start + sweep * drawn * i / (ArcPoints - 1);
            Arc[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
        }
        DrawPolyline(Arc, color, width, true);
        // An arrowhead at the arc end, pointing along the direction of travel.
        float end = start + sweep * arc;
        var travel = new Vector2(Mathf.Cos(end), Mathf.Sin(end));
        var side = new Vector2(-travel.Y, travel.X) * sweep;
        var tip = c + travel * radius + side * head * 0.45f;
        Head[0] = tip;
        Head[1] = tip - side * head + travel * head * 0.55f;
        Head[2] = tip - side * head - travel * head * 0.55f;
        HeadColors[0] = HeadColors[1] = HeadColors[2] = color;
        DrawPrimitive(Head, HeadColors, null);
    }
}
