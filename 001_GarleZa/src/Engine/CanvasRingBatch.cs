using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Strokes many identical rings as one triangle-array call: the straight-edge overlay draws a marker per target, and a
/// draw call apiece was the cost, not the geometry.
/// </summary>
internal sealed class CanvasRingBatch
{
    private const float FeatherPx = 1f;  // extent of the coverage fade either side of the ring's own edge
    private const float ChordPx = 5f;    // widest polygon segment allowed to show as an angle at the picture's scale
    private const int MinSegments = 16;  // keeps the smallest ring near a circle
    private const int MaxSegments = 96;  // keeps the large target's ring smooth
    // Four circles per segment: the outer feather, the body's outer edge, the body's inner edge, and the inner feather.
    private const int Circles = 4;

    private const int IndicesPerSegment = 18; // three bands between the four circles, two triangles each
    private int _segments;
    private int _rings;        // rings stored since the last "Begin"
    private float _radius;
    private float _halfWidth;
    private Color _color;
    private Vector2[] _unit = Array.Empty<Vector2>();
    private Vector2[] _points = Array.Empty<Vector2>();
    private Color[] _colors = Array.Empty<Color>();
    private int[] _indices = Array.Empty<int>();

    /// <summary>Start a batch of rings of one radius, stroke width, and stroke colour.</summary>
    public void Begin(float radius, float width, Color color)
    {
        _rings = 0;
        _radius = radius;
        // Half width is at least 0.5 px, so any stroke narrower than 1 px is drawn 1 px wide.
        _halfWidth = Mathf.Max(0.5f, width * 0.5f);
        _color = color;
        // The chord is fixed in picture pixels, not as a divisor of the ring, so the segment shows no angle wherever
        // it appears.
        int segments = Math.Clamp(Mathf.CeilToInt(Mathf.Tau * radius / ChordPx), MinSegments, MaxSegments);
        // The unit-circle table is rebuilt only when the segment count changes. Rings of similar
        // size reuse it.
        if (segments == _segments)
            return;
        _segments = segments;
        _unit = new Vector2[segments];
        for (int i = 0; i < segments; i++)
        {
            float angle = Mathf.Tau * i / segments;
            _unit[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
    }

    /// <summary> Add one ring centred at the given drawing position; shared by every ring this begins. </summary>
    public void Add(Vector2 centre)
    {
        int segments = _segments;
        // Add before any Begin draws nothing.
        if (segments == 0)
            return;
        int ring = _rings * segments * Circles;
        Reserve((_rings + 1) * segments * Circles, (_rings + 1) * segments * IndicesPerSegment);
        float outer = _radius + _halfWidth + FeatherPx; // past the edge, the full feather is the only stroke
        float body = _radius + _halfWidth;     // the body's own outer edge, at full alpha across the stroke
        // Inner radii stop at the centre, so a stroke wider than the ring fills a disc instead of
        // turning inside out.
        float inner = Mathf.Max(0, _radius - _halfWidth); // the body's inner edge, still at full alpha
        float fade = Mathf.Max(0, inner - FeatherPx);     // and here it starts feathering inward
        Color clear = new Color(_color, 0); // the same hue with no alpha, which is why the tint survives the fade
        for (int i = 0; i < segments; i++)
        {
            Vector2 at = _unit[i];
            int p = ring + i * Circles;
            _points[p] = centre + at * outer;
            _points[p + 1] = centre + at * body;
            _points[p + 2] = centre + at * inner;
            _points[p + 3] = centre + at * fade;
            _colors[p] = clear;
            _colors[p + 1] = _colors[p + 2] = _color;
            _colors[p + 3] = clear;
            // The last segment wraps to the first one, closing the ring.
            int next = ring + (i + 1) % segments * Circles;
            int j = _rings * segments * IndicesPerSegment + i * IndicesPerSegment;
            for (int k = 0; k < Circles - 1; k++)
            {
                // Each band between circle k and k+1 is a quad split into (a, b, a+1) and (a+1, b,
                // b+1).
                int a = p + k, b = next + k;
                _indices[j++] = a;
                _indices[j++] = b;
                _indices[j++] = a + 1;
                _indices[j++] = a + 1;
                _indices[j++] = b;
                _indices[j++] = b + 1;
            }
        }
        _rings++;
    }

    /// <summary> Draw every ring added since the last "Begin". </summary>
    public void Submit(CanvasItem item)
    {
        if (_rings == 0)
            return;
        int vertices = _rings * _segments * Circles, indices = _rings * _segments * IndicesPerSegment;
        // The arrays grow by doubling and hold spare space, so only the used prefix is passed.
        RenderingServer.CanvasItemAddTriangleArray(item.GetCanvasItem(), _indices[..indices],
            _points[..vertices], _colors[..vertices]);
    }

    /// <summary>Grows the arrays to at least these sizes, by doubling.</summary>
    private void Reserve(int vertices, int indices)
    {
        if (_points.Length < vertices)
        {
            // Doubling keeps growth amortised when many rings are added one at a time.
            int size = Math.Max(vertices, _points.Length * 2);
            Array.Resize(ref _points, size);
            Array.Resize(ref _colors, size);
        }
        if (_indices.Length < indices)
            Array.Resize(ref _indices, Math.Max(indices, _indices.Length * 2));
    }
}
