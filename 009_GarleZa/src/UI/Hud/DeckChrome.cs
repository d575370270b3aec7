using Godot;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>
/// Screen-space instrument primitives drawn through the <see cref="AppTheme.Deck"/> metrics.
/// All drawing is immediate: call from <c>_Draw</c> only.
/// </summary>
public static class DeckChrome
{
    /// <summary>
    /// Scratch buffers shared by every call, so all drawing must stay on one thread. FramePolygon
    /// holds 4 arcs × CornerPoints (12). BandPolygon holds 2 arcs plus 2 square corners (8).
    /// CornerArc holds CornerPoints. Resize them if CornerPoints changes.
    /// </summary>
    static readonly Vector2[] FramePolygon = new Vector2[12];

    static readonly Vector2[] BandPolygon = new Vector2[8];

    static readonly Vector2[] CornerArc = new Vector2[3];

    const int CornerPoints = 3;

    /// <summary>Interior fill of a lit hardware legend (alpha of its outline color).</summary>
    public const float LitFillAlpha = 0.14f;

    /// <summary>Snaps an item-local rect onto whole device pixels, keeping edges exact.</summary>
    public static Rect2 Snap(CanvasItem item, Rect2 local)
    {
        // Snapping happens in canvas space, where the device-pixel grid is, and the result is
        // converted back to item-local coordinates.
        Vector2 origin = item.GetGlobalTransformWithCanvas().Origin;
        (float left, float right) xs = PixelSnap.Inside(origin.X + local.Position.X,
            origin.X + local.End.X, AppTheme.Deck.PhysicalPerLogicalX);
        (float top, float bottom) ys = PixelSnap.Inside(origin.Y + local.Position.Y,
            origin.Y + local.End.Y, AppTheme.Deck.PhysicalPerLogical);
        return new Rect2(xs.left - origin.X, ys.top - origin.Y,
            xs.right - xs.left, ys.bottom - ys.top);
    }

    /// <summary>Alias of <see cref="Snap"/>; always inside.</summary>
    public static Rect2 SnapInside(CanvasItem item, Rect2 local) => Snap(item, local);

    /// <summary>Precision frame: rounded fill with a hairline outline; corner radius 2 u, capped at half the shorter side.</summary>
    public static void Frame(CanvasItem item, Rect2 rect, Color fill, Color stroke)
    {
        // Capping at half the shorter side keeps opposite corner arcs from overlapping. Example: a
        // 3×10 rect gets a radius of at most 1.5.
        float radius = Mathf.Min(AppTheme.Deck.S(2f), Mathf.Min(rect.Size.X, rect.Size.Y) * 0.5f);
        if (fill.A > 0f)
        {
            BuildRounded(rect, radius);
            item.DrawColoredPolygon(FramePolygon, fill);
        }
        if (stroke.A <= 0f) return;

        float hair = AppTheme.Deck.Hairline;
        float x = rect.Position.X, y = rect.Position.Y, x1 = rect.End.X, y1 = rect.End.Y;

        // Straight edges stop short of each corner by the radius. The corner arcs close those
        // gaps.
        item.DrawRect(new Rect2(x + radius, y, rect.Size.X - 2f * radius, hair), stroke);
        item.DrawRect(new Rect2(x + radius, y1 - hair, rect.Size.X - 2f * radius, hair), stroke);
        item.DrawRect(new Rect2(x, y + radius, hair, rect.Size.Y - 2f * radius), stroke);
        item.DrawRect(new Rect2(x1 - hair, y + radius, hair, rect.Size.Y - 2f * radius), stroke);

        if (radius <= hair) return;

        // The arc path is pulled in by half a hairline so its centred stroke stays inside the rect
        // and lines up with the straight edges.
        float cornerRadius = radius - hair * 0.5f;
        // Each start angle opens a clockwise quarter on screen: π = top-left, −π/2 = top-right, 0
        // = bottom-right, π/2 = bottom-left.
        DrawCorner(item, new Vector2(x + radius, y + radius), cornerRadius, Mathf.Pi, stroke, hair);
        DrawCorner(item, new Vector2(x1 - radius, y + radius), cornerRadius, -Mathf.Pi * 0.5f, stroke, hair);
        DrawCorner(item, new Vector2(x1 - radius, y1 - radius), cornerRadius, 0f, stroke, hair);
        DrawCorner(item, new Vector2(x + radius, y1 - radius), cornerRadius, Mathf.Pi * 0.5f, stroke, hair);
    }

    /// <summary>Bottom-docked band: rounded top corners; the stroke traces the top and both sides, leaving the
    /// bottom edge open.</summary>
    public static void BottomDockedBand(CanvasItem item, Rect2 rect, Color fill, Color stroke)
    {
        // Only the top corners are rounded, so the radius may reach the full height. The width is
        // still halved so the two top arcs don't overlap.
        float radius = Mathf.Min(AppTheme.Deck.S(2f), Mathf.Min(rect.Size.X * 0.5f, rect.Size.Y));
        float x = rect.Position.X, y = rect.Position.Y;
        float x1 = rect.End.X, y1 = rect.End.Y;

        if (fill.A > 0f)
        {
            int index = 0;
            AddArc(BandPolygon, ref index, new Vector2(x + radius, y + radius), radius, Mathf.Pi);
            AddArc(BandPolygon, ref index, new Vector2(x1 - radius, y + radius), radius, -Mathf.Pi * 0.5f);
            // After the two top arcs, the polygon closes through the square bottom-right and
            // bottom-left corners.
            BandPolygon[index++] = new Vector2(x1, y1);
            BandPolygon[index] = new Vector2(x, y1);
            item.DrawColoredPolygon(BandPolygon, fill);
        }
        if (stroke.A <= 0f) return;

        float hair = AppTheme.Deck.Hairline;
        item.DrawRect(new Rect2(x + radius, y, rect.Size.X - 2f * radius, hair), stroke);
        // The sides run down to the bottom edge, and no bottom stroke is drawn.
        item.DrawRect(new Rect2(x, y + radius, hair, rect.Size.Y - radius), stroke);
        item.DrawRect(new Rect2(x1 - hair, y + radius, hair, rect.Size.Y - radius), stroke);
        if (radius <= hair) return;

        float cornerRadius = radius - hair * 0.5f;
        DrawCorner(item, new Vector2(x + radius, y + radius), cornerRadius, Mathf.Pi, stroke, hair);
        DrawCorner(item, new Vector2(x1 - radius, y + radius), cornerRadius, -Mathf.Pi * 0.5f, stroke, hair);
    }

    static void BuildRounded(Rect2 rect, float r)
    {
        float x = rect.Position.X, y = rect.Position.Y, x1 = rect.End.X, y1 = rect.End.Y;
        int index = 0;
        AddArc(FramePolygon, ref index, new Vector2(x + r, y + r), r, Mathf.Pi);
        AddArc(FramePolygon, ref index, new Vector2(x1 - r, y + r), r, -Mathf.Pi * 0.5f);
        AddArc(FramePolygon, ref index, new Vector2(x1 - r, y1 - r), r, 0f);
        AddArc(FramePolygon, ref index, new Vector2(x + r, y1 - r), r, Mathf.Pi * 0.5f);
    }

    static void AddArc(Vector2[] points, ref int index, Vector2 center, float r, float start)
    {
        for (int i = 0; i < CornerPoints; i++)
        {
            // With 3 points, each quarter arc is sampled at 0°, 45° and 90°.
            float a = start + (Mathf.Pi * 0.5f) * i / (CornerPoints - 1);
            points[index++] = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
        }
    }

    static void DrawCorner(CanvasItem item, Vector2 center, float r, float start, Color color, float width)
    {
        for (int i = 0; i < CornerPoints; i++)
        {
            float a = start + (Mathf.Pi * 0.5f) * i / (CornerPoints - 1);
            CornerArc[i] = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
        }
        item.DrawPolyline(CornerArc, color, width, true);
    }

    /// <summary>Instrument rule along a horizontal device-pixel run.</summary>
    public static void HLine(CanvasItem item, float x0, float x1, float y, Color color)
        => item.DrawRect(new Rect2(x0, y, x1 - x0, AppTheme.Deck.Hairline), color);

    /// <summary>Instrument rule along a vertical device-pixel run.</summary>
    public static void VLine(CanvasItem item, float x, float y0, float y1, Color color)
        => item.DrawRect(new Rect2(x, y0, AppTheme.Deck.Hairline, y1 - y0), color);

    public enum BarEdge { Bottom, Left, Right }

    /// <summary>Selection/lit indicator thickness for a key (touch indicates more).</summary>
    public static float KeyBarThickness(bool touch) => SelectionBarThickness(touch, AppTheme.Deck.S(1f));

    /// <summary>The live area of a legend: all of <paramref name="rect"/> when the content still centres in the whole
    /// key clear of the bar, otherwise the rect shortened by the bar.</summary>
    public static Rect2 LegendArea(Rect2 rect, bool touch, float contentHeight)
    {
        // Adds a hairline because SelectionBar places the bar one hairline inside the frame edge.
        float bar = KeyBarThickness(touch) + AppTheme.Deck.Hairline;
        if (DeckLegendFit.CentresInWholeKey(rect.Size.Y, contentHeight, bar, LegendBarClearance()))
            return rect;
        // Clamped at zero, so a key shorter than the bar gets an empty area instead of a negative
        // height.
        return new Rect2(rect.Position, new Vector2(rect.Size.X, Mathf.Max(0f, rect.Size.Y - bar)));
    }

    /// <summary>Cap height for a legend font size.</summary>
    public static float CapHeight(int size) => size * CapHeightRatio;

    /// <summary>The 2 u clearance above a lit bar, snapped to a device pixel.</summary>
    static float LegendBarClearance() => AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(2f));

    /// <summary>Selection bar thickness for a parent-owned control, in logical units.</summary>
    public static float SelectionBarThickness(bool touch, float unit)
        => Mathf.Max(AppTheme.Deck.Hairline, AppTheme.Deck.SnapToPixel((touch ? 4f : 3f) * unit));

    /// <summary>Press indicator: a bar on one edge, in device pixels.</summary>
    public static void SelectionBar(CanvasItem item, Rect2 rect, Color color, float thickness, BarEdge edge)
    {
        float hair = AppTheme.Deck.Hairline;
        if (edge == BarEdge.Left)
        {
            // The bar is inset one hairline from the frame edges so it sits inside the outline.
            item.DrawRect(new Rect2(rect.Position.X + hair, rect.Position.Y + hair,
                thickness, rect.Size.Y - 2f * hair), color);
            return;
        }
        if (edge == BarEdge.Right)
        {
            // The Left bar mirrored onto the right edge.
            item.DrawRect(new Rect2(rect.End.X - hair - thickness, rect.Position.Y + hair,
                thickness, rect.Size.Y - 2f * hair), color);
            return;
        }
        item.DrawRect(new Rect2(rect.Position.X + hair, rect.Position.Y + rect.Size.Y - hair - thickness,
            rect.Size.X - 2f * hair, thickness), color);
    }

    /// <summary>Lit hardware legend: a frame with a faint fill of its color, plus the lit indicator bar in the same
    /// color (<paramref name="barThickness"/> chosen by the caller).</summary>
    public static void LitLegend(CanvasItem item, Rect2 rect, Color color, float barThickness,
                                 BarEdge edge = BarEdge.Bottom)
    {
        // The fill keeps the color's RGB and scales its existing alpha by LitFillAlpha, so a
        // translucent color gives a proportionally fainter fill.
        Frame(item, rect, color with { A = color.A * LitFillAlpha }, color);
        if (barThickness > 0f) SelectionBar(item, rect, color, barThickness, edge);
    }

    public enum Direction { Up, Down, Left, Right }

    static readonly Vector2[] TrianglePoints = new Vector2[3];
    static readonly Color[] TriangleColors = new Color[3];

    /// <summary>Triangle stepper arrow with a flat color; enabled vs disabled is the caller's call.</summary>
    public static void Triangle(CanvasItem item, Vector2 center, float size, Direction direction, Color color)
    {
        float half = size * 0.5f;
        // The arrow's depth is 0.62 of its base. Example: size 10 gives a base of 10 and a depth
        // of 6.2.
        float width = size * 0.62f * 0.5f;
        switch (direction)
        {
            case Direction.Down:
                TrianglePoints[0] = center + new Vector2(-half, -width);
                TrianglePoints[1] = center + new Vector2(half, -width);
                TrianglePoints[2] = center + new Vector2(0f, width);
                break;
            case Direction.Up:
                TrianglePoints[0] = center + new Vector2(-half, width);
                TrianglePoints[1] = center + new Vector2(0f, -width);
                TrianglePoints[2] = center + new Vector2(half, width);
                break;
            case Direction.Right:
                TrianglePoints[0] = center + new Vector2(-width, -half);
                TrianglePoints[1] = center + new Vector2(width, 0f);
                TrianglePoints[2] = center + new Vector2(-width, half);
                break;
            // Covers Direction.Left.
            default:
                TrianglePoints[0] = center + new Vector2(width, -half);
                TrianglePoints[1] = center + new Vector2(width, half);
                TrianglePoints[2] = center + new Vector2(-width, 0f);
                break;
        }
        TriangleColors[0] = color;
        TriangleColors[1] = color;
        TriangleColors[2] = color;
        // Three points with identical per-vertex colors give one flat-filled triangle.
        item.DrawPrimitive(TrianglePoints, TriangleColors, null);
    }

    /// <summary>Two-bar cross glyph; stroke 1.5 hairlines.</summary>
    public static void Cross(CanvasItem item, Rect2 rect, Color color)
    {
        Vector2 center = rect.GetCenter();
        float half = Mathf.Min(rect.Size.X, rect.Size.Y) * 0.5f;
        float stroke = AppTheme.Deck.Hairline * 1.5f;
        item.DrawLine(center + new Vector2(-half, -half), center + new Vector2(half, half), color, stroke, true);
        item.DrawLine(center + new Vector2(-half, half), center + new Vector2(half, -half), color, stroke, true);
    }

    /// <summary>Setpoint chip size for its current text (grows to fit its contents).</summary>
    public static Vector2 ChipSize(string text)
    {
        Font font = AppTheme.HudFont;
        int size = AppTheme.Deck.FontSize(10);
        float inset = AppTheme.Deck.S(3f);
        return new Vector2(
            Mathf.Ceil(font.GetStringSize(text, fontSize: size).X + 2f * inset),
            Mathf.Ceil(AppTheme.LayoutFont(font).GetHeight(size) + 2f * AppTheme.Deck.S(1f)));
    }

    public static void Chip(CanvasItem item, Rect2 rect, string text, Color color)
    {
        // The fill is transparent, so Frame skips the polygon and draws only the outline.
        Frame(item, rect, Colors.Transparent, AppTheme.Deck.Unit);
        Font font = AppTheme.HudFont;
        int size = AppTheme.Deck.FontSize(10);
        float baseline = rect.Position.Y
                         + (rect.Size.Y - AppTheme.LayoutFont(font).GetHeight(size)) * 0.5f
                         + AppTheme.LayoutFont(font).GetAscent(size);
        float textWidth = font.GetStringSize(text, fontSize: size).X;
        item.DrawString(font,
            new Vector2(rect.Position.X + (rect.Size.X - textWidth) * 0.5f, baseline),
            text, HorizontalAlignment.Left, -1f, size, color);
    }

    /// <summary>Baseline that centers a label's line box within <c>[top, top + height]</c>, by the bound font's own metrics.</summary>
    public static float CenteredBaseline(Font font, int size, float top, float height)
        => top + (height - AppTheme.LayoutFont(font).GetHeight(size)) * 0.5f + AppTheme.LayoutFont(font).GetAscent(size);

    /// <summary>Baseline that centers capital letters (no descenders) in <c>[top, top + height]</c>.</summary>
    public static float CapCenteredBaseline(int size, float top, float height)
        => top + (height + size * CapHeightRatio) * 0.5f;

    /// <summary>Cap height as a fraction of the font size.</summary>
    const float CapHeightRatio = 0.7f;

    /// <summary>Graduation ticks beside a track: each end and the middle longer, on strong-line color.</summary>
    public static void Ticks(CanvasItem item, Rect2 track, bool horizontal, float minor, float major)
    {
        float hair = AppTheme.Deck.Hairline;
        // Eleven ticks at tenths of the track. Indices 0, 5 and 10 (both ends and the middle) are
        // long.
        for (int i = 0; i <= 10; i++)
        {
            bool ends = i is 0 or 5 or 10;
            Color color = ends ? AppTheme.Deck.LineStrong : AppTheme.Deck.Unit;
            float length = ends ? major : minor;
            float t = i / 10f;

            if (horizontal)
            {
                // Spacing over Size − hair keeps the last tick's right edge on the track end
                // instead of one hairline past it.
                float tickX = AppTheme.Deck.SnapToPixel(track.Position.X + t * (track.Size.X - hair));
                // Horizontal ticks hang below the track, and vertical ticks sit to its left.
                item.DrawRect(new Rect2(tickX, track.End.Y, hair, length), color);
            }
            else
            {
                // Vertical ticks count from the bottom, so i = 0 is at the track's lower end.
                float tickY = AppTheme.Deck.SnapToPixel(track.End.Y - hair - t * (track.Size.Y - hair));
                item.DrawRect(new Rect2(track.Position.X - length, tickY, length, hair), color);
            }
        }
    }
}
