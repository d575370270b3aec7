/*
 * Builds a bounding-box tree over a triangle array once, then answers rectangle queries against
 * it. The constructor sizes the node array and fills _order with identity indices, and Build then
 * reorders _order so that each node covers one contiguous range of it. Query starts at node 0,
 * skips nodes whose boxes miss the rectangle, tests each leaf triangle's own box, and reports
 * original triangle indices, which TriangleAt maps back to geometry.
 */
namespace GarleZa.Core.Bodies;

using System;
using GarleZa.Core.Maths;

/// <summary>
/// Axis-aligned bounding volume hierarchy over material triangles. Queries invoke no callback and keep traversal in an inline local stack.
/// </summary>
public sealed class MaterialTriangleIndex2D
{
    /// <summary>
    /// Ranges of up to this many triangles become leaves; larger ranges are split in two.
    /// </summary>
    private const int LeafSize = 8;
    private readonly MaterialTriangle2D[] _triangles;
    /// <summary>
    /// Triangle indices permuted by Build; a leaf holds the triangles at _order[Start] through
    /// _order[Start+Count-1].
    /// </summary>
    private readonly int[] _order;
    private readonly Node[] _nodes;
    private int _nodeCount;

    /// <summary>Builds an index over a copy of <paramref name="triangles"/>.</summary>
    public MaterialTriangleIndex2D(ReadOnlySpan<MaterialTriangle2D> triangles)
        : this(triangles.ToArray(), takeOwnership: true)
    {
    }

    /// <summary>Adopts ownership when the caller has produced a private output buffer.</summary>
    internal MaterialTriangleIndex2D(MaterialTriangle2D[] triangles, bool takeOwnership)
    {
        _triangles = takeOwnership ? triangles : (MaterialTriangle2D[])triangles.Clone();
        _order = new int[triangles.Length];
        // Doubles the leaf count until full leaves could hold every triangle, then sizes a
        // complete binary tree: 20 triangles give 4 leaves and 7 nodes, matching Build's 20,
        // 10+10, 5+5+5+5 split; the long cast keeps the product from overflowing.
        int perfectLeaves = 1;
        while ((long)perfectLeaves * LeafSize < triangles.Length) perfectLeaves <<= 1;
        _nodes = new Node[(perfectLeaves * 2) - 1];
        for (int i = 0; i < _order.Length; i++) _order[i] = i;
        if (_order.Length != 0)
        {
            double[] centresX = new double[_triangles.Length];
            double[] centresY = new double[_triangles.Length];
            for (int i = 0; i < _triangles.Length; i++)
            {
                // Vertex sums stand in for centroids, since dividing all of them by three would
                // not change their order along an axis.
                centresX[i] = _triangles[i].A.X + _triangles[i].B.X + _triangles[i].C.X;
                centresY[i] = _triangles[i].A.Y + _triangles[i].B.Y + _triangles[i].C.Y;
            }
            Build(0, _order.Length, centresX, centresY);
        }
    }

    /// <summary>The geometric triangle at a query result index.</summary>
    public MaterialTriangle2D TriangleAt(int index)
    {
        return _triangles[index];
    }

    internal int TriangleCount => _triangles.Length;

    /// <summary>Writes intersecting triangle indices and returns the total count.</summary>
    public int Query(Vec2D minimum, Vec2D maximum, Span<int> output)
    {
        if (_order.Length == 0 || minimum.X > maximum.X || minimum.Y > maximum.Y) return 0;
        Span<int> stack = stackalloc int[128];
        int depth = 0, count = 0;
        stack[depth++] = 0;
        while (depth > 0)
        {
            ref readonly Node node = ref _nodes[stack[--depth]];
            if (!Overlaps(node.Minimum, node.Maximum, minimum, maximum)) continue;
            // Only leaves have a positive Count; inner nodes keep the default 0 and push both
            // children instead.
            if (node.Count > 0)
            {
                for (int offset = 0; offset < node.Count; offset++)
                {
                    int triangle = _order[node.Start + offset];
                    Bounds(_triangles[triangle], out Vec2D triangleMinimum, out Vec2D triangleMaximum);
                    if (!Overlaps(triangleMinimum, triangleMaximum, minimum, maximum)) continue;
                    // Counting continues after output is full, so a return value above
                    // output.Length tells the caller how many indices were dropped.
                    if (count < output.Length) output[count] = triangle;
                    count++;
                }
            }
            else
            {
                stack[depth++] = node.Left;
                stack[depth++] = node.Right;
            }
        }
        return count;
    }

    private int Build(int start, int count, double[] centresX, double[] centresY)
    {
        // The slot is claimed before recursing, so a parent precedes its children and the root
        // lands at 0, where Query starts.
        int index = _nodeCount++;
        Vec2D minimum = new(double.PositiveInfinity, double.PositiveInfinity), maximum = new(double.NegativeInfinity, double.NegativeInfinity);
        for (int i = start; i < start + count; i++)
        {
            Bounds(_triangles[_order[i]], out Vec2D triangleMinimum, out Vec2D triangleMaximum);
            minimum = new(Math.Min(minimum.X, triangleMinimum.X), Math.Min(minimum.Y, triangleMinimum.Y));
            maximum = new(Math.Max(maximum.X, triangleMaximum.X), Math.Max(maximum.Y, triangleMaximum.Y));
        }
        Node node = new() { Minimum = minimum, Maximum = maximum, Start = start };
        if (count <= LeafSize)
        {
            node.Count = count;
        }
        else
        {
            // Reorders this range by centre along the wider axis of the node box, X on a tie; the
            // range is then split at count/2, so 9 triangles become 4 and 5.
            SpatialMedianPartition.Select(_order, start, count, maximum.X - minimum.X >= maximum.Y - minimum.Y ? centresX : centresY);
            int leftCount = count / 2;
            node.Left = Build(start, leftCount, centresX, centresY);
            node.Right = Build(start + leftCount, count - leftCount, centresX, centresY);
        }
        // Node is a struct copy, so it is stored only after both child indices are filled in.
        _nodes[index] = node;
        return index;
    }

    /// <summary>
    /// Inclusive overlap of box a–b with box c–d, each given as minimum then maximum; boxes that
    /// only touch count as overlapping.
    /// </summary>
    private static bool Overlaps(Vec2D a, Vec2D b, Vec2D c, Vec2D d)
    {
        return a.X <= d.X && b.X >= c.X && a.Y <= d.Y && b.Y >= c.Y;
    }

    private static void Bounds(MaterialTriangle2D triangle, out Vec2D minimum, out Vec2D maximum)
    {
        minimum = new Vec2D(
            Math.Min(triangle.A.X, Math.Min(triangle.B.X, triangle.C.X)),
            Math.Min(triangle.A.Y, Math.Min(triangle.B.Y, triangle.C.Y)));
        maximum = new Vec2D(
            Math.Max(triangle.A.X, Math.Max(triangle.B.X, triangle.C.X)),
            Math.Max(triangle.A.Y, Math.Max(triangle.B.Y, triangle.C.Y)));
    }

    private struct Node
    {
        public Vec2D Minimum, Maximum;
        public int Start, Count, Left, Right;
    }
}
