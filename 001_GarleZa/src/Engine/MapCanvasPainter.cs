/*
 * Sends each draw call either to the host CanvasItem's own draw methods or, while Target holds a
 * valid RID, straight to RenderingServer canvas item commands on that RID. Every method checks
 * Target first, so the same painting code can fill the host or another canvas item just by setting
 * or clearing Target. Arcs and unfilled rectangles are turned into point lists and passed through
 * DrawPolyline, so they follow the same routing. The painter keeps a reusable arc point buffer and
 * a one-element colour array, shared by every call on one instance.
 */
using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Draws onto <see cref="Target"/> through the rendering server when it is set,
/// and onto the host item otherwise.
/// </summary>
internal sealed class MapCanvasPainter(CanvasItem host)
{
    /// <summary>
    /// A default Rid is not valid, so until this is set every call draws on the host; setting it
    /// back to default returns drawing to the host.
    /// </summary>
    internal Rid Target;
    /// <summary>
    /// Grows on demand and never shrinks; DrawArc reads only its first pointCount entries.
    /// </summary>
    private Vector2[] _arcPoints = [];
    /// <summary>
    /// Reused by DrawColoredPolygon so a single colour needs no new array each call.
    /// </summary>
    private readonly Color[] _polygonColor = new Color[1];

    /// <summary>
    /// Used only when Target is not valid, and in DrawTriangles for the host's own canvas item RID.
    /// </summary>
    private CanvasItem _host = host;

    internal void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1.0f, bool antialiased = false)
    {
        if (!Target.IsValid)
        {
            _host.DrawLine(from, to, color, width, antialiased);
            return;
        }

        RenderingServer.CanvasItemAddLine(Target, from, to, color, width, antialiased);
    }

    internal void DrawCircle(Vector2 position, float radius, Color color)
    {
        if (!Target.IsValid)
        {
            _host.DrawCircle(position, radius, color);
            return;
        }

        RenderingServer.CanvasItemAddCircle(Target, position, radius, color);
    }

    internal void DrawPolyline(ReadOnlySpan<Vector2> points, Color color, float width = -1.0f, bool antialiased = false)
    {
        if (!Target.IsValid)
        {
            _host.DrawPolyline(points, color, width, antialiased);
            return;
        }

        // A one-element colour span, held on the stack, colours the whole line.
        RenderingServer.CanvasItemAddPolyline(Target, points, stackalloc[] { color }, width, antialiased);
    }

    internal void DrawMultiline(ReadOnlySpan<Vector2> points, Color color, float width = -1.0f, bool antialiased = false)
    {
        if (!Target.IsValid)
        {
            _host.DrawMultiline(points, color, width, antialiased);
            return;
        }

        RenderingServer.CanvasItemAddMultiline(Target, points, stackalloc[] { color }, width, antialiased);
    }

    internal void DrawPolylineColors(ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors, float width = -1.0f, bool antialiased = false)
    {
        if (!Target.IsValid)
        {
            _host.DrawPolylineColors(points, colors, width, antialiased);
            return;
        }

        RenderingServer.CanvasItemAddPolyline(Target, points, colors, width, antialiased);
    }

    /// <summary>
    /// <c>CanvasItem.DrawArc</c> with its point buffer kept between calls, so
    /// drawing arcs allocates nothing once the buffer is large enough.
    /// </summary>
    internal void DrawArc(Vector2 center, float radius, float startAngle, float endAngle,
        int pointCount, Color color, float width = -1.0f, bool antialiased = false)
    {
        if (!Target.IsValid)
        {
            _host.DrawArc(center, radius, startAngle, endAngle, pointCount, color, width, antialiased);
            return;
        }

        // Grows to the larger of pointCount and double the current length: a 32-point buffer asked
        // for 40 becomes 64, asked for 100 becomes 100.
        if (_arcPoints.Length < pointCount) Array.Resize(ref _arcPoints, Math.Max(pointCount, _arcPoints.Length * 2));
        // Clamping to a full turn either way keeps the arc from wrapping past a whole circle, for
        // example a sweep of 3π becomes 2π.
        var sweep = Mathf.Clamp(endAngle - startAngle, -Mathf.Tau, Mathf.Tau);

        for (var index = 0; index < pointCount; ++index)
        {
            // Point i sits at fraction i/(pointCount-1) of the sweep, so the first lands on
            // startAngle and the last on startAngle plus sweep; with 5 points over π the step is
            // π/4.
            var angle = index / (pointCount - 1.0f) * sweep + startAngle;
            _arcPoints[index] = center + new Vector2(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle));
        }

        // Going through DrawPolyline sends the arc to Target too; the slice leaves out stale
        // points beyond pointCount.
        DrawPolyline(_arcPoints.AsSpan(0, pointCount), color, width, antialiased);
    }

    internal void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1.0f, bool antialiased = false)
    {
        if (!Target.IsValid)
        {
            _host.DrawRect(rect, color, filled, width, antialiased);
            return;
        }

        // Negative sizes are made positive so the width comparisons and outline corners below work
        // on a real extent.
        rect = rect.Abs();

        // Filled or thick enough for the line to fill it is one rectangle;
        // otherwise a four segment outline, which the rect command has no
        // option for.
        if (filled || width >= rect.Size.X || width >= rect.Size.Y)
        {
            // A stroke wide enough to cover the rectangle is drawn as the rectangle grown by half
            // the width on each side: 10 by 4 with width 6 becomes 16 by 10.
            RenderingServer.CanvasItemAddRect(Target, filled ? rect : rect.Grow(width * 0.5f), color, antialiased);
            return;
        }

        // Five points, the last repeating the first, close the outline.
        Span<Vector2> outline =
        [
            rect.Position,
            rect.Position + new Vector2(rect.Size.X, 0.0f),
            rect.End,
            rect.Position + new Vector2(0.0f, rect.Size.Y),
            rect.Position,
        ];
        DrawPolyline(outline, color, width, antialiased);
    }

    internal void DrawSetTransformMatrix(Transform2D transform)
    {
        if (!Target.IsValid)
        {
            _host.DrawSetTransformMatrix(transform);
            return;
        }

        RenderingServer.CanvasItemAddSetTransform(Target, transform);
    }

    internal void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false)
    {
        if (!Target.IsValid)
        {
            _host.DrawTextureRect(texture, rect, tile, modulate, transpose);
            return;
        }

        texture.DrawRect(Target, rect, tile, modulate, transpose);
    }

    internal void DrawMesh(Mesh mesh, Texture2D texture, Transform2D? transform = null, Color? modulate = null)
    {
        if (!Target.IsValid)
        {
            _host.DrawMesh(mesh, texture, transform, modulate);
            return;
        }

        // A null texture becomes a default RID, so the mesh is drawn untextured.
        RenderingServer.CanvasItemAddMesh(Target, mesh.GetRid(), transform, modulate,
            texture?.GetRid() ?? default);
    }

    internal void DrawPrimitive(ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors,
        ReadOnlySpan<Vector2> uvs, Texture2D texture = null)
    {
        if (!Target.IsValid)
        {
            _host.DrawPrimitive(points, colors, uvs, texture);
            return;
        }

        RenderingServer.CanvasItemAddPrimitive(Target, points, colors, uvs, texture?.GetRid() ?? default);
    }

    /// <summary>
    /// Indexed triangles with one colour per vertex, handed to
    /// <see cref="DepositStripe.Submit"/> on the target item or the host's own.
    /// </summary>
    internal void DrawTriangles(ReadOnlySpan<int> indices, ReadOnlySpan<Vector2> points,
        ReadOnlySpan<Color> colors)
    {
        // Both cases go through the same submit call, differing only in which canvas item RID
        // receives the triangles.
        DepositStripe.Submit(
            Target.IsValid ? Target : _host.GetCanvasItem(), indices, points, colors);
    }

    internal void DrawColoredPolygon(Vector2[] points, Color color)
    {
        if (!Target.IsValid)
        {
            _host.DrawColoredPolygon(points, color);
            return;
        }

        _polygonColor[0] = color;
        RenderingServer.CanvasItemAddPolygon(Target, points, _polygonColor);
    }

    internal void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1.0f, int fontSize = 16, Color? modulate = null)
    {
        if (!Target.IsValid)
        {
            _host.DrawString(font, pos, text, alignment, width, fontSize, modulate);
            return;
        }

        // The font writes its glyphs straight into the target item rather than the host.
        font.DrawString(Target, pos, text, alignment, width, fontSize, modulate);
    }

    internal void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1.0f, int fontSize = 16, int size = 1, Color? modulate = null)
    {
        if (!Target.IsValid)
        {
            _host.DrawStringOutline(font, pos, text, alignment, width, fontSize, size, modulate);
            return;
        }

        font.DrawStringOutline(Target, pos, text, alignment, width, fontSize, size, modulate);
    }
}
