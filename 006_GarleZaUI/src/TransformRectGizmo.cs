using System.Linq;
using Godot;
using GarleZa.UI;

namespace GarleZa.UI;

// The move / resize / rotate drag handles drawn around an SVG element when it's selected, so a selected
// shape can be moved, scaled and turned by grabbing its outline. One geometry / hit-test / draw helper
// shared by every build surface, so the gizmo behaves identically wherever there's an element to move —
// kept as plain globals so no caller pulls in another scene script.
public static class TransformRectGizmo
{
    // The four corner handles and the four edge-midpoint handles. The rotate handle is separate and only
    // drawn / hit-tested when a caller asks for it.
    private static readonly RectGizmoHandle[] Corners =
    {
        RectGizmoHandle.TopLeft, RectGizmoHandle.TopRight,
        RectGizmoHandle.BottomLeft, RectGizmoHandle.BottomRight,
    };
    private static readonly RectGizmoHandle[] Edges =
    {
        RectGizmoHandle.Top, RectGizmoHandle.Right,
        RectGizmoHandle.Bottom, RectGizmoHandle.Left,
    };
    /// <summary>
    /// Corners come before edges here. The hit-tests keep a handle on `&lt;=`, so an edge exactly
    /// as near as a corner wins the tie.
    /// </summary>
    private static readonly RectGizmoHandle[] Handles =
    {
        RectGizmoHandle.TopLeft, RectGizmoHandle.TopRight,
        RectGizmoHandle.BottomLeft, RectGizmoHandle.BottomRight,
        RectGizmoHandle.Top, RectGizmoHandle.Right,
        RectGizmoHandle.Bottom, RectGizmoHandle.Left,
    };

    public static bool IsCorner(RectGizmoHandle h) =>
        h is RectGizmoHandle.TopLeft or RectGizmoHandle.TopRight
          or RectGizmoHandle.BottomRight or RectGizmoHandle.BottomLeft;

    /// The handle positions: the four corners, the four edge midpoints, and the center for any other handle.
    public static Vector2 HandlePosition(Rect2 r, RectGizmoHandle h)
    {
        var c = r.Position + r.Size * 0.5f;
        switch (h)
        {
            case RectGizmoHandle.TopLeft: return r.Position;
            case RectGizmoHandle.Top: return new Vector2(c.X, r.Position.Y);
            case RectGizmoHandle.TopRight: return new Vector2(r.End.X, r.Position.Y);
            case RectGizmoHandle.Right: return new Vector2(r.End.X, c.Y);
            case RectGizmoHandle.BottomRight: return r.End;
            case RectGizmoHandle.Bottom: return new Vector2(c.X, r.End.Y);
            case RectGizmoHandle.BottomLeft: return new Vector2(r.Position.X, r.End.Y);
            case RectGizmoHandle.Left: return new Vector2(r.Position.X, c.Y);
            default: return c; // None — the whole-rect move target is the inside
        }
    }

    // The shortest of the basis vectors' on-canvas lengths × rect size — the on-canvas size of the short side
    // under the current view.
    private static float MinSidePx(Rect2 localRect, Transform2D basis) =>
        Mathf.Min(basis.X.Length() * localRect.Size.X, basis.Y.Length() * localRect.Size.Y);

    /// Which handle the point `pos` press-touches, else <see cref="RectGizmoHandle.None"/>. The rotate
    /// handle (top, offset outward) is included only when `showRotationHandle` is true — pass that so a
    /// caller that doesn't draw a rotate handle gets None out of its own hit-test too rather than silently
    /// winning the click. Plain Rect2 overload: uses the identity transform.
    ///
    /// `allowEdges` = false drops edge handles from the hit surface (corners + rotate + inside-move stay), for a
    /// value that is not itself a rectangle.
    public static RectGizmoHandle HitTest(Rect2 rect, Vector2 pos, float grabPx,
        bool showRotationHandle = false, float rotationOffsetPx = 30f)
        => HitTest(rect, Transform2D.Identity, pos, grabPx, showRotationHandle, rotationOffsetPx);
    public static RectGizmoHandle HitTest(Rect2 localRect, Transform2D localToCanvas, Vector2 pos, float grabPx,
        bool showRotationHandle = false, float rotationOffsetPx = 30f, bool allowEdges = true)
    {
        // The grab radius and edge visibility come from the layout for the on-canvas short side,
        // not straight from `grabPx`. That keeps edge handles under the same policy the
        // arbitrary-basis Draw uses to show them. Dot radius plays no part in hitting, hence 0.
        var layout = GizmoLayoutPolicy.LayoutFor(MinSidePx(localRect, localToCanvas), 0f, grabPx, AppTheme.S(1f));
        // Squared distances throughout avoid a square root: a 12 px grab radius compares against
        // 144.
        var pad2 = layout.GrabPx * layout.GrabPx;

        var best = RectGizmoHandle.None;
        // Starting the best distance at the grab radius means nothing farther away than that can
        // win.
        var bestDist2 = pad2;
        if (showRotationHandle)
        {
            var rot = RotationHandlePosition(localRect, localToCanvas, rotationOffsetPx);
            var d2 = rot.DistanceSquaredTo(pos);
            // Rotate is checked first, but because of `<=` any resize handle at an equal or
            // smaller distance replaces it.
            if (d2 <= bestDist2) { best = RectGizmoHandle.Rotate; bestDist2 = d2; }
        }
        // Corners are always hittable; edges only when both the layout and the caller allow them.
        foreach (var h in (layout.ShowEdges && allowEdges) ? Handles : Corners)
        {
            // Handles are placed in local space and then mapped, so grabs follow a rotated or
            // scaled element.
            var p = localToCanvas * HandlePosition(localRect, h);
            var d2 = p.DistanceSquaredTo(pos);
            if (d2 <= bestDist2) { best = h; bestDist2 = d2; }
        }
        // No explicit Move handle — a press nearer the center than any handle moves it,
        // computed from the same local rect + basis.
        var c = localToCanvas * HandlePosition(localRect, RectGizmoHandle.None);
        // Strict `<`: the center takes the press only when it is strictly nearer than the best
        // handle. A press out of reach of every handle also yields None, so None alone does not
        // tell a move grab from a miss.
        return c.DistanceSquaredTo(pos) < bestDist2 ? RectGizmoHandle.None : best;
    }

    private static void DrawCornerHandle(CanvasItem canvas, Godot.Vector2 p, Godot.Color accent, float dotRadius)
    {
        // A square handle: fill the whole grab square, then a canvas-colored outline so the
        // handle reads against busy artwork (the rotate handle stays a circle).
        float size = dotRadius * 2f;
        // A square of side 2·dotRadius centered on the handle point: dotRadius 5 gives a 10×10
        // square starting at p − (5, 5).
        var refRect = new Rect2(p - new Godot.Vector2(dotRadius, dotRadius), new Godot.Vector2(size, size));
        canvas.DrawRect(refRect, AppTheme.WithA(accent, 1f), filled: true);
        canvas.DrawRect(refRect, AppTheme.Canvas, filled: false, width: 1f); // canvas ring
    }

    // An edge-midpoint handle: a smaller filled circle with a canvas-colored hole, so it reads as
    // a handle but stays distinct from the (larger, square) corner handles.
    private static void DrawEdgeHandle(CanvasItem canvas, Godot.Vector2 p, Godot.Color accent, float dotRadius)
    {
        // Radius 0.9·dotRadius stays just inside the corner square's half-width. Example:
        // dotRadius 5 gives a 4.5 px dot with a 1.9 px hole.
        canvas.DrawCircle(p, dotRadius * 0.9f, AppTheme.WithA(accent, 1f));
        canvas.DrawCircle(p, dotRadius * 0.38f, AppTheme.Canvas); // hole — reads as a ring
    }

    /// Draw the accent outline, resize handles, and (when `showRotationHandle` is true) a rotate handle on a
    /// stick up from the top-middle handle, around the rect.
    public static void Draw(CanvasItem canvas, Rect2 rect, Godot.Color accent, float dotRadius,
        bool showRotationHandle = false, float rotationOffsetPx = 30f)
    {
        // This overload applies no layout policy: it always draws all eight handles at the given
        // dotRadius, in the rect's own axis-aligned space.
        canvas.DrawRect(rect, accent, filled: false, width: 2f);

        foreach (var h in Corners)
        {
            DrawCornerHandle(canvas, HandlePosition(rect, h), accent, dotRadius);
        }
        foreach (var h in Edges)
        {
            DrawEdgeHandle(canvas, HandlePosition(rect, h), accent, dotRadius);
        }
        if (showRotationHandle)
        {
            DrawRotationHandle(canvas, rect, Transform2D.Identity, accent, dotRadius, rotationOffsetPx);
        }
    }

    public static void Draw(CanvasItem canvas, Rect2 localRect, Transform2D localToCanvas, Godot.Color accent,
        float dotRadius, bool showRotationHandle = false, float rotationOffsetPx = 30f, bool allowEdges = true)
    {
        // The grab radius is irrelevant for drawing, hence 0; only the layout's dot radius and
        // edge visibility are used.
        var layout = GizmoLayoutPolicy.LayoutFor(MinSidePx(localRect, localToCanvas), dotRadius, 0f, AppTheme.S(1f));

        var c0 = localToCanvas * localRect.Position;
        var c1 = localToCanvas * new Godot.Vector2(localRect.End.X, localRect.Position.Y);
        var c2 = localToCanvas * localRect.End;
        var c3 = localToCanvas * new Godot.Vector2(localRect.Position.X, localRect.End.Y);
        // The four corners are mapped one by one and closed back to c0. Under rotation or shear
        // the outline is no longer an axis-aligned rectangle that DrawRect could draw.
        canvas.DrawPolyline(new[] { c0, c1, c2, c3, c0 }, accent, 2f, true);

        foreach (var h in Corners)
        {
            DrawCornerHandle(canvas, localToCanvas * HandlePosition(localRect, h), accent, layout.DotRadius);
        }
        if (layout.ShowEdges && allowEdges)
        {
            foreach (var h in Edges)
            {
                DrawEdgeHandle(canvas, localToCanvas * HandlePosition(localRect, h), accent, layout.DotRadius);
            }
        }
        if (showRotationHandle)
        {
            DrawRotationHandle(canvas, localRect, localToCanvas, accent, dotRadius, rotationOffsetPx);
        }
    }

    /// The rotate handle's canvas position: `offsetPx` past the top-middle handle, along the outward normal
    /// (away from the rect's center), so it is recomputable with no rotation-center field threaded anywhere.
    public static Godot.Vector2 RotationHandlePosition(Rect2 localRect, Transform2D localToCanvas, float offsetPx)
    {
        var center = localToCanvas * HandlePosition(localRect, RectGizmoHandle.None);
        var topMid = localToCanvas * HandlePosition(localRect, RectGizmoHandle.Top);
        // The normal points from the mapped center through the top midpoint, so the handle stays
        // outside the shape even when the basis rotates or flips it. Example: identity rect (0, 0,
        // 100, 40) with offset 30 gives center (50, 20), top mid (50, 0) and handle at (50, −30).
        var normal = (topMid - center).Normalized();
        // Zero on-canvas height puts the top midpoint on the center. Normalizing that zero vector
        // gives zero, so fall back to straight up.
        if (normal.LengthSquared() < 1e-6f)
        {
            normal = Vector2.Up;
        }
        return topMid + normal * offsetPx;
    }

    /// Draw JUST the rotate handle (the stick from the top-middle handle + its circular knob) — no rectangle
    /// outline, no corner handles — for a surface whose rotate handle is a separate overlay on top of a
    /// selection outline the surface already draws itself (<see cref="Draw(CanvasItem, Rect2, Godot.Color, float,
    /// bool, float)"/> always draws its own accent rectangle outline over whatever `rect` is passed).
    public static void DrawRotationHandleOnly(CanvasItem canvas, Rect2 localRect, Transform2D localToCanvas,
        Godot.Color accent, float dotRadius, float offsetPx)
    {
        DrawRotationHandle(canvas, localRect, localToCanvas, accent, dotRadius, offsetPx);
    }

    private static void DrawRotationHandle(CanvasItem canvas, Rect2 localRect, Transform2D localToCanvas,
        Godot.Color accent, float dotRadius, float offsetPx)
    {
        var topMid = localToCanvas * HandlePosition(localRect, RectGizmoHandle.Top);
        var handle = RotationHandlePosition(localRect, localToCanvas, offsetPx);

        // The stick — a line from the shape's top edge midpoint out to the handle, so the handle reads as
        // rotate-specific rather than another resize handle.
        canvas.DrawLine(topMid, handle, accent, 2f, true);

        DrawRotationKnob(canvas, handle, accent, dotRadius);
    }

    // The rotate handle's own mark: a filled, canvas-colored circle with an accent ring and a rotate-clockwise
    // glyph on top, so it reads as a round "turn" control next to the square resize handles.
    internal static void DrawRotationKnob(CanvasItem canvas, Godot.Vector2 p, Godot.Color accent, float dotRadius)
    {
        // Knob radius is 1.8·dotRadius so the round control stands apart from the square handles:
        // dotRadius 5 gives 9.
        var knobRadius = dotRadius * 1.8f;
        canvas.DrawCircle(p, knobRadius, AppTheme.Canvas); // fill, so the glyph reads on top of artwork
        canvas.DrawArc(p, knobRadius, 0f, Mathf.Tau, 24, accent, 2f, true); // ring, matching the other handles

        // The mark: a rotate-clockwise glyph, centered on the circle. Font size tracks the handle's radius,
        // so the glyph scales with the other handles. Vertical centering uses the font's ascent/descent
        // (`p.Y + (ascent - descent) / 2`), since drawing at `p.Y` itself would land the glyph above center.
        int glyphFont = Mathf.RoundToInt(dotRadius * 2.2f);
        // Half the measured width shifts the glyph left to center it horizontally. The font size
        // 2.2·dotRadius rounds to 11 at dotRadius 5.
        var glyphSize = LucideIcons.Font.GetStringSize(LucideIcons.RotateCw,
            fontSize: glyphFont, alignment: HorizontalAlignment.Left);
        float glyphAscent = LucideIcons.Font.GetAscent(glyphFont);
        float glyphDescent = LucideIcons.Font.GetDescent(glyphFont);
        canvas.DrawString(LucideIcons.Font,
            p + new Godot.Vector2(-glyphSize.X * 0.5f, (glyphAscent - glyphDescent) / 2f),
            LucideIcons.RotateCw, fontSize: glyphFont, modulate: accent);
    }

    /// Draw JUST the accent outline + the four corner drag handles around a 4-corner quad (4 canvas points,
    /// in the order TopLeft, TopRight, BottomRight, BottomLeft) — for a surface that warps, which has no
    /// rectangle to hand a corner gizmo. Each corner is a filled diamond with a
    /// <see cref="AppTheme.Canvas"/>-colored outline.
    public static void DrawWarped(CanvasItem canvas, Godot.Vector2[] corners, Godot.Color accent, float dotRadius)
    {
        // Indexes 0 to 3 are read directly, so `corners` needs at least four points.
        var outline = new[] { corners[0], corners[1], corners[2], corners[3], corners[0] };
        canvas.DrawPolyline(outline, accent, 2f, true);

        // Alpha is forced to 1 so the diamonds stay opaque even with a translucent accent.
        var fill = new Godot.Color(accent, 1f);
        var ring = AppTheme.Canvas;
        foreach (var p in corners)
        {
            // The diamond's tips sit `size` away from the point: dotRadius 4 puts them 5 px out on
            // each axis.
            float size = dotRadius * 1.25f;
            var half = size;
            var quad = new[] { p + new Godot.Vector2(0f, -half), p + new Godot.Vector2(half, 0f), p + new Godot.Vector2(0f, half), p + new Godot.Vector2(-half, 0f) };
            canvas.DrawColoredPolygon(quad, fill);
            canvas.DrawPolyline(new[] { quad[0], quad[1], quad[2], quad[3], quad[0] }, ring, 1f, true);
        }
    }

    // ---------- arbitrary 4-corner quad gizmo ----------

    /// A handle's canvas position for an arbitrary 4-point quad in canvas space, in the same TopLeft, TopRight,
    /// BottomRight, BottomLeft order <see cref="DrawWarped"/> uses — corners are the four points themselves,
    /// each edge midpoint is its two adjacent corners' midpoint, and <see cref="RectGizmoHandle.None"/> (the
    /// Move target) is the quad's centroid. Not <see cref="HandlePosition"/> — that one is tied to
    /// <see cref="Rect2"/>'s Position+Size, which a rotated quad has no equivalent of.
    public static Godot.Vector2 QuadHandlePosition(Godot.Vector2[] quad, RectGizmoHandle h) => h switch
    {
        RectGizmoHandle.TopLeft => quad[0],
        RectGizmoHandle.TopRight => quad[1],
        RectGizmoHandle.BottomRight => quad[2],
        RectGizmoHandle.BottomLeft => quad[3],
        RectGizmoHandle.Top => (quad[0] + quad[1]) * 0.5f,
        RectGizmoHandle.Right => (quad[1] + quad[2]) * 0.5f,
        RectGizmoHandle.Bottom => (quad[2] + quad[3]) * 0.5f,
        RectGizmoHandle.Left => (quad[3] + quad[0]) * 0.5f,
        _ => (quad[0] + quad[1] + quad[2] + quad[3]) * 0.25f,
    };

    /// The quad gizmo's rotate handle position — `offsetPx` past the quad's top-edge midpoint along the
    /// outward normal (away from the centroid). The caller already holds the quad points in canvas space,
    /// so no local-space center / inverse transform round-trip is needed.
    public static Godot.Vector2 QuadRotationHandlePosition(Godot.Vector2[] quad, float offsetPx)
    {
        var topMid = QuadHandlePosition(quad, RectGizmoHandle.Top);
        var center = QuadHandlePosition(quad, RectGizmoHandle.None);
        var normal = (topMid - center).Normalized();
        // Same zero-length fallback as the rect version: a quad whose top midpoint equals its
        // centroid gets a straight-up handle.
        if (normal.LengthSquared() < 1e-6f)
        {
            normal = Vector2.Up;
        }
        return topMid + normal * offsetPx;
    }

    /// Draw a quad's outline, 4 corner handles, 4 edge-midpoint handles, and — when
    /// `showRotationHandle` — the stick + knob, mirroring <see cref="Draw(CanvasItem, Rect2, Transform2D,
    /// Godot.Color, float, bool, float, bool)"/>'s arbitrary-basis overload but taking a caller-supplied
    /// quad directly. Same handle positions as <see cref="HitTestQuad"/>'s hit-test, so a grab lands
    /// where the handle draws even on a heavily sheared quad.
    public static void DrawQuad(CanvasItem canvas, Godot.Vector2[] quad, Godot.Color accent, float dotRadius,
        bool showRotationHandle = false, float rotationOffsetPx = 30f)
    {
        canvas.DrawPolyline(new[] { quad[0], quad[1], quad[2], quad[3], quad[0] }, accent, 2f, true);

        // No layout policy here: all eight handles are drawn at the given dotRadius, and
        // HitTestQuad likewise tests all eight.
        foreach (var h in Corners)
        {
            DrawCornerHandle(canvas, QuadHandlePosition(quad, h), accent, dotRadius);
        }
        foreach (var h in Edges)
        {
            DrawEdgeHandle(canvas, QuadHandlePosition(quad, h), accent, dotRadius);
        }
        if (showRotationHandle)
        {
            var topMid = QuadHandlePosition(quad, RectGizmoHandle.Top);
            var handle = QuadRotationHandlePosition(quad, rotationOffsetPx);
            canvas.DrawLine(topMid, handle, accent, 2f, true);
            DrawRotationKnob(canvas, handle, accent, dotRadius);
        }
    }

    /// Which handle the point `pos` (in the same canvas space as the quad) grabs, or
    /// <see cref="RectGizmoHandle.None"/> if none — checks the same positions <see cref="DrawQuad"/> draws,
    /// with the same priority order <see cref="HitTest(Rect2, Transform2D, Vector2, float, bool, float, bool)"/>
    /// uses (rotate first, then the nearest of corners/edges within `grabPx`), falling back to a Move grab
    /// when the centroid is nearer than any handle.
    public static RectGizmoHandle HitTestQuad(Godot.Vector2[] quad, Godot.Vector2 pos, float grabPx,
        bool showRotationHandle = false, float rotationOffsetPx = 30f)
    {
        // Uses the raw `grabPx` with no layout policy, and all eight handles are always hittable.
        float pad2 = grabPx * grabPx;
        var best = RectGizmoHandle.None;
        float bestDist2 = pad2;
        if (showRotationHandle)
        {
            var rot = QuadRotationHandlePosition(quad, rotationOffsetPx);
            float d2 = rot.DistanceSquaredTo(pos);
            if (d2 <= bestDist2) { best = RectGizmoHandle.Rotate; bestDist2 = d2; }
        }
        foreach (var h in Handles)
        {
            var p = QuadHandlePosition(quad, h);
            float d2 = p.DistanceSquaredTo(pos);
            if (d2 <= bestDist2) { best = h; bestDist2 = d2; }
        }
        // No explicit Move handle — a press nearer the centroid than any handle moves it,
        // same convention as the rect-based overloads.
        var c = QuadHandlePosition(quad, RectGizmoHandle.None);
        // Same None rule as the rect hit-test: a move grab and a miss both return None.
        return c.DistanceSquaredTo(pos) < bestDist2 ? RectGizmoHandle.None : best;
    }

    /// True if `pos` falls inside the quad's interior. Two triangles (TopLeft,TopRight,BottomRight) and
    /// (TopLeft,BottomRight,BottomLeft), each tested with a same-sign check — assumes the quad is convex.
    public static bool QuadHasPoint(Godot.Vector2[] quad, Godot.Vector2 pos)
        => TriangleHasPoint(quad[0], quad[1], quad[2], pos) || TriangleHasPoint(quad[0], quad[2], quad[3], pos);

    private static bool TriangleHasPoint(Godot.Vector2 a, Godot.Vector2 b, Godot.Vector2 c, Godot.Vector2 p)
    {
        // Each edge is crossed with the point; the sign says which side of that edge the point
        // lies on.
        float d1 = Cross(b - a, p - a);
        float d2 = Cross(c - b, p - b);
        float d3 = Cross(a - c, p - c);
        bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
        bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
        // Only mixed signs mean outside, so the test works for either winding. A point exactly on
        // an edge (a zero cross product) counts as inside.
        return !(hasNeg && hasPos);
    }

    private static float Cross(Godot.Vector2 a, Godot.Vector2 b) => a.X * b.Y - a.Y * b.X;

    // Returns the index (0..3, TopLeft/TopRight/BottomRight/BottomLeft order) of the quad corner the press
    // landed on, or -1 if none — a separate, corner-only hit-test for Warp mode, where a corner drag changes
    // the vector shape's warp instead of transforming a selection rect.
    public static int HitTestWarpedCorner(Godot.Vector2[] corners, Godot.Vector2 pos, float grabPx)
    {
        // Stays -1 unless some corner is within `grabPx`. Any number of points is accepted, and
        // `<=` gives ties to the later index.
        int best = -1;
        float bestDist2 = grabPx * grabPx;
        for (int i = 0; i < corners.Length; i++)
        {
            float d2 = corners[i].DistanceSquaredTo(pos);
            if (d2 <= bestDist2) { best = i; bestDist2 = d2; }
        }
        return best;
    }
}
