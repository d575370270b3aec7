/*
 * Classifies fluid-collider boxes against a water surface patch through a tree of boxes, so that
 * one box test can stand for many colliders. Classify reads the boxes again only when the
 * workspace's BodyVersion changes. It rebuilds the tree when the collider count differs from the
 * last build, and otherwise refits the existing tree around the moved boxes. Each call then clears
 * the per-collider results and walks the tree from the root. A node the patch classifies as a
 * whole gives its result to all of its colliders. The returned span covers the first count entries
 * of a buffer that the next call reuses.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Median-split tree over fluid-collider bounds.  A subtree whose bounds the
/// surface patch classifies as a whole shares that result with every collider
/// in it.  The tree is rebuilt when the collider count changes and refitted
/// when only the bodies moved.
/// </summary>
internal sealed class WaterGeometryGroups {
    /// <summary>
    /// Axis-aligned box stored as a centre and half-size. Start and Count select a range of _order,
    /// and Left and Right stay -1 on leaves.
    /// </summary>
    private struct Node {
        internal Vec2D Centre;
        internal Vec2D Extent;
        internal int Start, Count, Left, Right;
    }

    /// <summary>
    /// Orders collider indices by centre along one axis and breaks ties by index, so the sort is
    /// deterministic. It reads the owner's current _centres, so it still works after the arrays are
    /// reallocated.
    /// </summary>
    private sealed class Comparer : IComparer<int> {
        private readonly WaterGeometryGroups owner;
        private readonly bool y;
        public Comparer(WaterGeometryGroups owner, bool y) { this.owner = owner; this.y = y; }
        public int Compare(int a, int b) {
            int r = (y ? owner._centres[a].Y : owner._centres[a].X)
                .CompareTo(y ? owner._centres[b].Y : owner._centres[b].X);
            return r == 0 ? a.CompareTo(b) : r;
        }
    }

    private ulong _version;
    private int _nodeCount;
    private readonly Comparer _x;
    private readonly Comparer _y;

    private Vec2D[] _centres = Array.Empty<Vec2D>();
    private Vec2D[] _extents = Array.Empty<Vec2D>();
    private int[] _order = Array.Empty<int>();
    private Node[] _nodes = Array.Empty<Node>();
    private byte[] _classification = Array.Empty<byte>();
    /// <summary>
    /// Starts at -1 so the first call always builds, even when the count is zero.
    /// </summary>
    private int _count = -1;

    internal WaterGeometryGroups() { _x = new(this, false); _y = new(this, true); }

    internal ReadOnlySpan<byte> Classify(
        VesselColliderWorkspace colliders, int count, WaterSurfacePatch patch,
        double c, double s, double rounding) {
        // Tree work happens only when the bodies changed; otherwise the existing tree is reused
        // and only the patch test runs again.
        if (_version != colliders.BodyVersion) {
            // Reallocates when the arrays are too small, or when they are more than four times the
            // needed size, e.g. capacity 100 for a count of 20.
            if (_centres.Length < count || count < _centres.Length / 4) {
                _centres = new Vec2D[count]; _extents = new Vec2D[count]; _order = new int[count];
                _classification = new byte[count]; _nodes = new Node[count];
            }
            colliders.FluidBounds(_centres, _extents);
            // A count change needs a fresh order and topology; with the same count, the sorted
            // order and node links stay valid and only the boxes are updated.
            if (count != _count) {
                for (int i = 0; i < count; i++) _order[i] = i;
                _nodeCount = 0; if (count > 0) Build(0, count);
                _count = count;
            } else if (count > 0) Refit(0);
            _version = colliders.BodyVersion;
        }
        // Colliders that no nonzero node result reaches stay 0.
        Array.Clear(_classification, 0, count);
        if (count > 0) Visit(0, patch, c, s, rounding);
        return _classification.AsSpan(0, count);
    }

    /// <summary>
    /// Returns the new node's index. A range of four or fewer is kept as a leaf; a larger one is
    /// sorted along its longer axis and split at the median. For example, 9 colliders split into 4
    /// and 5, and the 5 split again into 2 and 3.
    /// </summary>
    private int Build(int start, int count) {
        var lo = new Vec2D(double.PositiveInfinity, double.PositiveInfinity);
        var hi = new Vec2D(double.NegativeInfinity, double.NegativeInfinity);
        for (int i = start; i < start + count; i++) {
            int index = _order[i];
            Vec2D low = _centres[index] - _extents[index], up = _centres[index] + _extents[index];
            lo = new(Math.Min(lo.X, low.X), Math.Min(lo.Y, low.Y));
            hi = new(Math.Max(hi.X, up.X), Math.Max(hi.Y, up.Y));
        }
        int k = _nodeCount++; var extent = (hi - lo) * 0.5;
        _nodes[k] = new() { Centre = (lo + hi) * 0.5, Extent = extent,
                            Start = start, Count = count, Left = -1, Right = -1 };
        if (count <= 4) return k;
        Array.Sort(_order, start, count, extent.X > extent.Y ? _x : _y);
        int middle = count / 2;
        _nodes[k].Left = Build(start, middle);
        _nodes[k].Right = Build(start + middle, count - middle);
        return k;
    }

    /// <summary>
    /// Works children-first, so each inner box is the union of its two children's freshly refitted
    /// boxes, while leaves are recomputed from their own colliders.
    /// </summary>
    private void Refit(int index) {
        ref Node node = ref _nodes[index];
        var lo = new Vec2D(double.PositiveInfinity, double.PositiveInfinity);
        var hi = new Vec2D(double.NegativeInfinity, double.NegativeInfinity);
        if (node.Left >= 0) {
            Refit(node.Left); Refit(node.Right);
            ref Node left = ref _nodes[node.Left]; ref Node right = ref _nodes[node.Right];
            Vec2D low = left.Centre - left.Extent, up = right.Centre - right.Extent;
            lo = new(Math.Min(low.X, up.X), Math.Min(low.Y, up.Y));
            low = left.Centre + left.Extent; up = right.Centre + right.Extent;
            hi = new(Math.Max(low.X, up.X), Math.Max(low.Y, up.Y));
        } else {
            for (int i = node.Start; i < node.Start + node.Count; i++) {
                int p = _order[i];
                Vec2D low = _centres[p] - _extents[p], up = _centres[p] + _extents[p];
                lo = new(Math.Min(lo.X, low.X), Math.Min(lo.Y, low.Y));
                hi = new(Math.Max(hi.X, up.X), Math.Max(hi.Y, up.Y));
            }
        }
        node.Centre = (lo + hi) * 0.5; node.Extent = (hi - lo) * 0.5;
    }

    /// <summary>
    /// A nonzero result is written to every collider in the subtree without visiting it. A zero
    /// result descends into the children, and at a zero leaf its colliders keep 0.
    /// </summary>
    private void Visit(int index, WaterSurfacePatch patch, double c, double s, double rounding) {
        ref Node node = ref _nodes[index];
        byte r = patch.ClassifyBounds(node.Centre, node.Extent, c, s, rounding);
        if (r != 0) {
            for (int i = node.Start; i < node.Start + node.Count; i++) _classification[_order[i]] = r;
        } else if (node.Left >= 0) { Visit(node.Left, patch, c, s, rounding); Visit(node.Right, patch, c, s, rounding); }
    }
}
