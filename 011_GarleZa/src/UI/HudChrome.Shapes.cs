using System;
using Godot;

namespace GarleZa.UI;

public static partial class HudChrome
{
    /// <summary>
    /// The outline of a rounded rectangle, clockwise from the top-left corner, each corner a
    /// quarter arc of <see cref="CornerSegments"/> steps. The radius is capped at half the shorter
    /// side; a zero radius gives the four plain corners.
    /// </summary>
    public static Vector2[] RoundedRect(Rect2 rect, float radius)
    {
        float r = Math.Clamp(radius, 0f, Math.Min(rect.Size.X, rect.Size.Y) * 0.5f);
        float x0 = rect.Position.X, y0 = rect.Position.Y, x1 = rect.End.X, y1 = rect.End.Y;
        Span<Vector2> vertices = stackalloc Vector2[4 * (CornerSegments + 1)];
        int count = 0;
        AddCorner(vertices, ref count, new Vector2(x0 + r, y0 + r), r, Math.PI,
            new Vector2(x0, y0 + r), new Vector2(x0 + r, y0));
        AddCorner(vertices, ref count, new Vector2(x1 - r, y0 + r), r, Math.PI * 1.5,
            new Vector2(x1 - r, y0), new Vector2(x1, y0 + r));
        AddCorner(vertices, ref count, new Vector2(x1 - r, y1 - r), r, 0.0,
            new Vector2(x1, y1 - r), new Vector2(x1 - r, y1));
        AddCorner(vertices, ref count, new Vector2(x0 + r, y1 - r), r, Math.PI * 0.5,
            new Vector2(x0 + r, y1), new Vector2(x0, y1 - r));
        return vertices[..count].ToArray();
    }
}
