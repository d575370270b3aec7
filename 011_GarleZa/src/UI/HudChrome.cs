using System;
using Godot;

namespace GarleZa.UI;

/// <summary>Shared painting for HUD panels and bars. Rounded corners are
/// approximated with short polygon arcs.</summary>
public static partial class HudChrome
{
    private const int CornerSegments = 24;
    /// <summary>
    /// One static quad shared by every DrawGrade call, refilled each time.
    /// </summary>
    private static readonly Vector2[] GradeQuad = new Vector2[4];
    private static readonly Color[] GradeColors = new Color[4];

    public const float WorldGlassAlpha = 0.26f;

    /// <summary>How far a grade edge leans toward its lighter/darker stop - the
    /// soft top-to-bottom trim that keeps flat bars from reading as slabs.</summary>
    private const float GradeTopLighten = 0.22f;
    private const float GradeBottomDarken = 0.20f;

    /// <summary>White haze along the top edge of a graded bar, like
    /// backlight catching its lip.</summary>
    private const float GradeHighlightAlpha = 0.45f;

    /// <summary>
    /// Emits the start point, the CornerSegments − 1 interior points of a quarter arc from
    /// startAngle, then the end point.
    /// </summary>
    private static void AddCorner(Span<Vector2> vertices, ref int count, Vector2 center, float radius,
        double startAngle, Vector2 start, Vector2 end)
    {
        AddVertex(vertices, ref count, start);
        for (int i = 1; i < CornerSegments; i++)
        {
            double angle = startAngle + (Math.PI / 2.0) * i / CornerSegments;
            AddVertex(vertices, ref count, new Vector2(
                center.X + (float)(Math.Cos(angle) * radius), center.Y + (float)(Math.Sin(angle) * radius)));
        }

        AddVertex(vertices, ref count, end);
    }

    private static void AddVertex(Span<Vector2> vertices, ref int count, Vector2 point)
    {
        // Repeated consecutive points are dropped, so a zero radius collapses each corner to a
        // single vertex.
        if (count == 0 || vertices[count - 1] != point)
        {
            vertices[count++] = point;
        }
    }

    /// <summary>Rounded panel with an inner stroke. Pass a distinct
    /// <paramref name="fillBottom"/> to grade the fill top-to-bottom.</summary>
    public static void DrawPanel(Control node, Rect2 rect, float radius, Color fill, Color stroke,
        float strokeWidth = 1f, Color? fillBottom = null)
    {
        // Insetting by half the stroke keeps the outline inside rect.
        float inset = strokeWidth * 0.5f;
        Rect2 body = rect.Grow(-inset);
        Vector2[] poly = RoundedRect(body, radius);
        if (fillBottom is { } bottom && bottom != fill)
        {
            Color[] colors = new Color[poly.Length];
            float height = Math.Max(1f, body.Size.Y);
            for (int i = 0; i < poly.Length; i++)
            {
                // t runs from 0 at the top edge to 1 at the bottom, so each vertex blends between
                // fill and bottom by its height.
                float t = (poly[i].Y - body.Position.Y) / height;
                colors[i] = fill.Lerp(bottom, t);
            }

            node.DrawPolygon(poly, colors);
        }
        else
        {
            node.DrawColoredPolygon(poly, fill);
        }

        // DrawPolyline leaves the shape open, so the first point is repeated to close the outline.
        Vector2[] closed = new Vector2[poly.Length + 1];
        poly.CopyTo(closed, 0);
        closed[^1] = closed[0];
        node.DrawPolyline(closed, stroke, strokeWidth, antialiased: true);
    }

    /// <summary>Filled bar graded top-to-bottom with a brighter top edge, drawn
    /// over a graded track so the empty part reads as part of the panel.</summary>
    public static void DrawGradedBar(Control node, Vector2 size, float fraction,
        Color fillColor, Color trackColor)
    {
        // The track always covers the full width, even when the fill is empty.
        DrawGrade(node, 0f, size.X, size.Y,
            trackColor.Lightened(0.06f), trackColor.Darkened(GradeBottomDarken * 1.25f));
        // Fraction is clamped to 0..1; for example, 0.4 of a 200-wide bar fills 80.
        float filled = size.X * Math.Clamp(fraction, 0f, 1f);
        if (filled <= 0f)
        {
            return;
        }

        DrawGrade(node, 0f, filled, size.Y,
            fillColor.Lightened(GradeTopLighten), fillColor.Darkened(GradeBottomDarken));

        // Top-edge highlight - a thin bright line along the fill,
        // so the bar reads lit from above rather than flat.
        node.DrawRect(new Rect2(0f, 0f, filled, 1f), AppTheme.WithA(Colors.White, GradeHighlightAlpha));
    }

    private static void DrawGrade(Control node, float x, float w, float h, Color top, Color bottom)
    {
        GradeQuad[0] = new Vector2(x, 0);
        GradeQuad[1] = new Vector2(x + w, 0);
        GradeQuad[2] = new Vector2(x + w, h);
        GradeQuad[3] = new Vector2(x, h);
        GradeColors[0] = top;
        GradeColors[1] = top;
        GradeColors[2] = bottom;
        GradeColors[3] = bottom;
        node.DrawPolygon(GradeQuad, GradeColors);
    }
}
