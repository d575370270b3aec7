/*
 * Builds vessel markers into shared vertex, colour and index buffers and hands them to the
 * rendering server as one triangle array per flush. Add works out the icon's corners in a scratch
 * array, appends a triangle fan for the fill and, when asked, a two-ring halo pushed outward along
 * capped miters. Flush submits whatever is queued and resets the counts. Add also flushes on its
 * own when the next marker would pass the vertex ceiling, so one frame's markers can span several
 * submissions.
 */
using System;
using System.Runtime.InteropServices.Marshalling;
using Godot;
using GarleZa.Core.Sim;
using static GarleZa.UI.AppTheme;

namespace GarleZa.UI;

/// <summary>
/// Collects vessel markers into vertex, colour and index arrays and submits them with
/// one <see cref="RenderingServer.CanvasItemAddTriangleArray"/> per flush instead of a draw call
/// per vessel. <see cref="VesselMapIcon.Circle"/> is approximated with a 16-gon. Outlines are
/// joined miter strips with a transparent outer edge.
/// </summary>
public sealed class VesselMarkerBatch
{
    /// <summary>
    /// Alpha of the dimmed halo behind a marker, as a fraction of the fill's own alpha.
    /// </summary>
    public const float OutlineAlpha = 0.45f;

    /// <summary>
    /// Also sizes the _shape and _miter scratch arrays, so no icon can have more corners than this.
    /// </summary>
    private const int CircleSegments = 16;

    /// <summary>Cap on a miter's length, as a multiple of the halo thickness. A miter grows
    /// without bound as a corner gets sharper.</summary>
    private const float MaxMiter = 2.5f;

    /// <summary>
    /// A 16-corner outlined marker adds 64 vertices, so the ceiling is reached only with very many
    /// markers queued.
    /// </summary>
    private const int MaxVerticesPerCall = 60_000;

    /// <summary>
    /// Starting capacities. Ensure at least doubles them when needed, and nothing ever shrinks
    /// them.
    /// </summary>
    private Vector2[] _points = new Vector2[1024];
    private Color[] _colors = new Color[1024];
    private int[] _indices = new int[2048];

    /// <summary>
    /// Rewritten by every Add call. Only the first `corners` entries belong to the current marker.
    /// </summary>
    private readonly Vector2[] _shape = new Vector2[CircleSegments];
    private readonly Vector2[] _miter = new Vector2[CircleSegments];

    /// <summary>
    /// Indices are counted from the start of the current batch, which is why both counts go back to
    /// zero after a flush.
    /// </summary>
    private int _vertexCount;
    private int _indexCount;

    public bool IsEmpty => _indexCount == 0;

    public void Add(Rid canvasItem, VesselMapIcon icon, Vector2 centre, Vector2 direction, float size,
        Color fill, bool outline, float strokeWidth)
    {
        // A near-zero direction falls back to Up, so Normalized has a real length to work with and
        // directional icons still point somewhere.
        if (direction.LengthSquared() < 0.001f) direction = Vector2.Up;
        var forward = direction.Normalized();
        // The forward vector turned a quarter turn. It sets the width of the triangle and arrow
        // icons.
        var side = new Vector2(-forward.Y, forward.X);
        var shape = _shape;
        int corners;
        float halo;
        switch (icon)
        {
            case VesselMapIcon.Circle:
                var ring = size * 0.72f;
                for (var i = 0; i < CircleSegments; i++)
                {
                    var angle = Mathf.Tau * i / CircleSegments;
                    shape[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ring;
                }
                corners = CircleSegments;
                // The circle's halo gets a size-scaled margin on top of half the stroke. The other
                // icons use half the stroke alone.
                halo = size * 0.04f + strokeWidth * 0.5f;
                break;
            case VesselMapIcon.Diamond:
                var radius = size * 0.82f;
                shape[0] = centre + Vector2.Up * radius;
                shape[1] = centre + Vector2.Right * radius;
                shape[2] = centre + Vector2.Down * radius;
                shape[3] = centre + Vector2.Left * radius;
                corners = 4;
                halo = strokeWidth * 0.5f;
                break;
            case VesselMapIcon.Square:
                var half = size * 0.68f;
                shape[0] = centre + new Vector2(-half, -half);
                shape[1] = centre + new Vector2(half, -half);
                shape[2] = centre + new Vector2(half, half);
                shape[3] = centre + new Vector2(-half, half);
                corners = 4;
                halo = strokeWidth * 0.5f;
                break;
            case VesselMapIcon.Triangle:
                shape[0] = centre + forward * size;
                shape[1] = centre + side * (size * 0.78f) - forward * (size * 0.9f);
                shape[2] = centre - side * (size * 0.78f) - forward * (size * 0.9f);
                corners = 3;
                halo = strokeWidth * 0.5f;
                break;
            // Any other icon value draws a four-point arrowhead: the tip, two wings, and a notch
            // 0.3 of size behind the centre.
            default:
                shape[0] = centre + forward * size;
                shape[1] = centre + side * (size * 0.75f) - forward * (size * 0.8f);
                shape[2] = centre - forward * (size * 0.3f);
                shape[3] = centre - side * (size * 0.75f) - forward * (size * 0.8f);
                corners = 4;
                halo = strokeWidth * 0.5f;
                break;
        }

        // An outline adds three rings of corners to the fill, so an outlined square needs 16
        // vertices and an outlined circle 64.
        var bodyVertices = outline ? corners * 4 : corners;
        if (_vertexCount + bodyVertices > MaxVerticesPerCall)
        {
            // Stay inside the 16-bit index range by submitting what is already queued.
            Flush(canvasItem);
        }
        // The fan needs (corners-2)*3 indices and the halo corners*12. The reservation of
        // corners*15 covers both.
        Ensure(bodyVertices, outline ? corners * 3 * 5 : corners * 3);

        var baseIndex = _vertexCount;
        for (var i = 0; i < corners; i++)
        {
            _points[_vertexCount] = shape[i];
            _colors[_vertexCount] = fill;
            _vertexCount++;
        }
        // Every convex marker is a fan from its first corner: 2 tris at 4 corners, 14 at the ring.
        for (var i = 1; i < corners - 1; i++)
        {
            _indices[_indexCount++] = baseIndex;
            _indices[_indexCount++] = baseIndex + i;
            _indices[_indexCount++] = baseIndex + i + 1;
        }
        if (!outline) return;

        // Per-corner miters from the edge normals (shoelace sign picks the outward side, so the
        // same strip serves either winding), then a two-rung halo: the dimmed colour out to the
        // inner ring, fully transparent at the outer ring.
        var area = 0f;
        for (var i = 0; i < corners; i++)
        {
            var a = shape[i];
            var b = shape[(i + 1) % corners];
            area += a.X * b.Y - b.X * a.Y;
        }
        // A positive shoelace sum keeps EdgeNormal's raw rotation as the outward direction; a
        // negative one flips it. This works whichever way the corners wind.
        var sign = area >= 0f ? 1f : -1f;
        for (var i = 0; i < corners; i++)
        {
            var previous = shape[(i + corners - 1) % corners];
            var here = shape[i];
            var next = shape[(i + 1) % corners];
            var outNormal = EdgeNormal(previous, here, sign);
            var outNext = EdgeNormal(here, next, sign);
            var summed = outNormal + outNext;
            // Dividing the summed normals by 1 plus their dot gives a vector whose projection on
            // each normal is 1, so the offset keeps the halo width along both edges. For a square
            // corner the normals are (1,0) and (0,1), the dot is 1, and the miter is (1,1).
            var dot = 1f + outNormal.Dot(outNext);
            // When the two edges nearly double back, the sum is close to zero and the division
            // would blow up, so the next edge's normal is used instead.
            var miter = dot > 0.001f ? summed / dot : outNext;
            var miterLength = miter.Length();
            if (miterLength > MaxMiter) miter *= MaxMiter / miterLength;
            _miter[i] = miter;
        }
        // The halo fades from the dim backdrop colour, at 45% of the fill's alpha, down to the
        // same colour fully transparent.
        var inner = AppTheme.WithA(DimBackdrop, fill.A * OutlineAlpha);
        var outer = AppTheme.WithA(inner, 0f);
        // The fading band is never narrower than half a unit, even when the stroke width is zero.
        var stroke = Mathf.Max(strokeWidth * 0.75f, 0.5f);
        var shapeBase = _vertexCount;
        // The shape's corners are added again as new vertices so they can carry the halo colour
        // instead of the fill colour.
        for (var i = 0; i < corners; i++)
        {
            _points[_vertexCount] = shape[i];
            _colors[_vertexCount] = inner;
            _vertexCount++;
        }
        var innerBase = _vertexCount;
        for (var i = 0; i < corners; i++)
        {
            _points[_vertexCount] = shape[i] + _miter[i] * halo;
            _colors[_vertexCount] = inner;
            _vertexCount++;
        }
        var outerBase = _vertexCount;
        for (var i = 0; i < corners; i++)
        {
            _points[_vertexCount] = shape[i] + _miter[i] * (halo + stroke);
            _colors[_vertexCount] = outer;
            _vertexCount++;
        }
        // Each edge gets two quads: a solid band from the shape to the inner ring, then a band
        // fading out to the outer ring.
        for (var i = 0; i < corners; i++)
        {
            var next = (i + 1) % corners;
            Quad(shapeBase + i, innerBase + i, innerBase + next, shapeBase + next);
            Quad(innerBase + i, outerBase + i, outerBase + next, innerBase + next);
        }
    }

    public void Flush(Rid canvasItem)
    {
        // Nothing is submitted when no triangles are queued.
        if (_indexCount == 0)
        {
            _vertexCount = 0;
            return;
        }
        // The range slices pass only the filled part of each oversized buffer.
        RenderingServer.CanvasItemAddTriangleArray(canvasItem, _indices[.._indexCount],
            _points[.._vertexCount], _colors[.._vertexCount]);
        _vertexCount = 0;
        _indexCount = 0;
    }

    /// <summary>
    /// Splits corners a, b, c, d into the triangles a-b-c and a-c-d.
    /// </summary>
    private void Quad(int a, int b, int c, int d)
    {
        _indices[_indexCount++] = a;
        _indices[_indexCount++] = b;
        _indices[_indexCount++] = c;
        _indices[_indexCount++] = a;
        _indices[_indexCount++] = c;
        _indices[_indexCount++] = d;
    }

    private static Vector2 EdgeNormal(Vector2 a, Vector2 b, float sign)
    {
        var edge = b - a;
        var length = edge.Length();
        if (length < 1e-6f) return Vector2.Zero;
        // The edge is turned a quarter turn, scaled to unit length and given the winding sign.
        // Coincident corners return zero rather than dividing by zero.
        return new Vector2(edge.Y, -edge.X) * (sign / length);
    }

    private void Ensure(int vertices, int indices)
    {
        if (_vertexCount + vertices > _points.Length)
        {
            // The points and colour arrays always grow together, so a vertex index is valid in
            // both.
            var grown = Math.Max(_points.Length * 2, _vertexCount + vertices);
            Array.Resize(ref _points, grown);
            Array.Resize(ref _colors, grown);
        }
        if (_indexCount + indices > _indices.Length) Array.Resize(ref _indices, Math.Max(_indices.Length * 2, _indexCount + indices));
    }
}
