using Godot;

namespace GarleZa.Engine;

/// <summary>
/// The flame ribbon: a triangle strip along a path, three vertices per node (left edge, centre, right edge), textured across its width and along its length.
/// The caller writes <see cref="Path"/> and <see cref="Reach"/>, then calls <see cref="Commit"/> or <see cref="Refit"/>; a repaint is queued only when something changed since the last paint.
/// <see cref="End"/> cuts the strip short at a fraction of its length.
/// </summary>
public sealed partial class FlameRibbonNode : Node2D
{
    /// <summary>
    /// Changes at or below this in half-width, end, reach or path-point distance do not queue a
    /// repaint.
    /// </summary>
    private const float RepaintEpsilon = 0.0005f;

    public const int RowsPerSegment = 2;
    public const int MaxFootprintRows = 47;

    /// <summary>
    /// Holds up to 24 rows, so reach needs 2·23+1 = 47 nodes; the row count must stay within 2..24.
    /// </summary>
    private readonly Vector2[] _path = new Vector2[24];
    private readonly Vector2[] _paintedPath = new Vector2[24];
    private readonly float[] _reach = new float[MaxFootprintRows];
    private readonly float[] _paintedReach = new float[MaxFootprintRows];
    /// <summary>
    /// Indexed by sample count, which never exceeds the 47 reach nodes.
    /// </summary>
    private readonly Strip[] _strips = new Strip[49];

    private int _rows;
    private float _halfWidth;
    private int _paintedRows;
    /// <summary>End parameter in [0,1] along the fitted polygon.</summary>
    private float _end = 1f;
    /// <summary>
    /// NaN never compares equal, so the first Commit always repaints.
    /// </summary>
    private float _paintedHalfWidth = float.NaN;
    private float _paintedEnd = float.NaN;

    /// <summary>
    /// Every node is full width until the caller writes Reach.
    /// </summary>
    public FlameRibbonNode() => System.Array.Fill(_reach, 1f);

    /// <summary>The path rows, written by the caller before <see cref="Commit"/> or <see cref="Refit"/>.</summary>
    public Vector2[] Path => _path;

    /// <summary>Per-node width factor, clamped to [0,1] when painted: two nodes per path segment plus one.</summary>
    public float[] Reach => _reach;

    /// <summary>End parameter along the fitted polygon, clamped to [0.001, 1].</summary>
    public float End
    {
        get => _end;
        set => _end = System.Math.Clamp(value, 0.001f, 1f);
    }

    /// <summary>Repaints with the geometry already in the buffers.</summary>
    public void Refit() => Commit(_rows, _halfWidth);

    /// <summary>
    /// Adopts the row count and half-width and queues a repaint only when the rows, half-width, end, path or reach differ from the last paint.
    /// </summary>
    public void Commit(int rows, float halfWidth)
    {
        _rows = rows;
        _halfWidth = halfWidth;
        if (rows == _paintedRows
            && Mathf.Abs(halfWidth - _paintedHalfWidth) <= RepaintEpsilon
            && Mathf.Abs(_end - _paintedEnd) <= RepaintEpsilon)
        {
            bool same = true;
            for (int r = 0; r < rows && same; r++)
            {
                same = (_path[r] - _paintedPath[r]).LengthSquared() <= 0.0005f * 0.0005f;
            }

            // One node per row plus one midway between each pair of rows; for example, 4 rows give
            // 7 nodes.
            int nodes = (rows - 1) * 2 + 1;
            for (int i = 0; i < nodes && same; i++)
            {
                same = Mathf.Abs(_reach[i] - _paintedReach[i]) <= RepaintEpsilon;
            }

            if (same)
            {
                return;
            }
        }

        QueueRedraw();
    }

    public override void _Draw()
    {
        int rows = _rows;
        // Fewer than two rows draws nothing and leaves the painted snapshot as it was, so the next
        // Commit compares against the last real paint.
        if (rows < 2)
        {
            return;
        }

        // The snapshot is taken here rather than in Commit, so Commit compares against what was
        // actually drawn.
        _paintedRows = rows;
        _paintedHalfWidth = _halfWidth;
        _paintedEnd = _end;
        System.Array.Copy(_path, _paintedPath, rows);
        int intervals = rows - 1;
        int nodes = intervals * 2 + 1;
        System.Array.Copy(_reach, _paintedReach, nodes);

        // Spacing of nodes along End: with 4 rows there are 3 intervals and a step of 1/6, so node
        // k sits at s = k/6.
        float step = 1f / (intervals * 2);
        // The 0.0001 slack stops an end that lands on a node, within float error, from adding a
        // near-duplicate sample.
        int lastWhole = System.Math.Min((int)Mathf.Floor(_end / step + 0.0001f), nodes - 1);
        // For example, end 0.6 with step 1/6 gives lastWhole 3 at s 0.5, and 0.5 < 0.6 adds a
        // fifth sample at 0.6. Because End is at least 0.001, count is always at least 2.
        int count = lastWhole + 1 + (lastWhole * step < _end - 0.0001f ? 1 : 0);
        Strip strip = _strips[count] ??= new Strip(count);
        var points = strip.Points;
        var uvs = strip.Uvs;
        for (int k = 0; k < count; k++)
        {
            float s = k <= lastWhole ? k * step : _end;
            // The cut-off sample reuses the width of the last whole node.
            float m = System.Math.Clamp(_reach[System.Math.Min(k, lastWhole)], 0f, 1f);
            // s·intervals maps [0,1] onto row parameter [0, intervals], so odd nodes fall midway
            // between path rows.
            var (p, t) = FullRow(s * intervals);
            int v = k * 3;
            points[v] = p - t * m;
            points[v + 1] = p;
            points[v + 2] = p + t * m;
            // U narrows with the width, so the texture is cropped, not squeezed; V is s rather
            // than s/End, so a shorter flame shows less of the texture instead of compressing it.
            uvs[v] = new Vector2(0.5f - 0.5f * m, s);
            uvs[v + 1] = new Vector2(0.5f, s);
            uvs[v + 2] = new Vector2(0.5f + 0.5f * m, s);
        }

        RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), strip.Indices, points, strip.Colors, uvs);
    }

    /// <summary>The point on the path at row parameter <paramref name="s"/> and the side vector interpolated between the neighbouring rows.</summary>
    private (Vector2 Point, Vector2 Side) FullRow(float s)
    {
        int rows = _rows;
        // Clamping to rows−2 keeps r+1 in range; s = intervals still lands on the last row with w
        // = 1.
        int r = System.Math.Clamp((int)Mathf.Floor(s), 0, rows - 2);
        float w = System.Math.Clamp(s - r, 0f, 1f);
        Vector2 a = _path[r];
        Vector2 b = _path[r + 1];
        return (a + (b - a) * w, NodeSide(r) * (1f - w) + NodeSide(r + 1) * w);
    }

    /// <summary>
    /// The row's side vector: the perpendicular of the direction between its neighbours, scaled by the half-width.
    /// </summary>
    private Vector2 NodeSide(int i)
    {
        int rows = _rows;
        // End rows use a one-sided difference, inner rows the difference between their two
        // neighbours.
        Vector2 before = _path[System.Math.Max(i - 1, 0)];
        Vector2 dir = _path[System.Math.Min(i + 1, rows - 1)] - before;
        float length = dir.Length();
        // Degenerate polyline (coincident points): fall back to +Y so <c>p ± t * reach</c> stays finite.
        dir = length > 1e-6f ? dir / length : Vector2.Down;
        return new Vector2(dir.Y, -dir.X) * _halfWidth;
    }

    /// <summary>Six indices per quad: (a0, a1, b0) and (a1, b1, b0).</summary>
    private static int Quad(int[] idx, int n, int a0, int a1, int b0, int b1)
    {
        // Both triangles share the a1–b0 diagonal.
        idx[n++] = a0;
        idx[n++] = a1;
        idx[n++] = b0;
        idx[n++] = a1;
        idx[n++] = b1;
        idx[n++] = b0;
        return n;
    }

    /// <summary>
    /// Vertex buffer, UV buffer, colour buffer and index buffer for one row count.
    /// One set is allocated lazily per row count and reused; the index set depends on the rows only, so it is built once per buffer set.
    /// </summary>
    private sealed class Strip
    {
        public readonly Godot.Vector2[] Points;
        public readonly Godot.Vector2[] Uvs;
        public readonly Godot.Color[] Colors;
        public readonly int[] Indices;

        public Strip(int rows)
        {
            Points = new Godot.Vector2[rows * 3];
            Uvs = new Godot.Vector2[rows * 3];
            Colors = new Godot.Color[rows * 3];
            // White vertex colours leave the texture unmodulated.
            System.Array.Fill(Colors, Godot.Colors.White);
            // Each interval gives two quads (left–centre and centre–right), which is four
            // triangles and twelve indices.
            Indices = new int[(rows - 1) * 4 * 3];
            int n = 0;
            for (int row = 0; row < rows - 1; row++)
            {
                int v = row * 3;
                int w = v + 3;
                n = FlameRibbonNode.Quad(Indices, n, v, v + 1, w, w + 1);
                n = FlameRibbonNode.Quad(Indices, n, v + 1, v + 2, w + 1, w + 2);
            }
        }
    }
}
