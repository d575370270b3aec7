/*
 * Stores a body-local byte density grid and the spatial structures used to query material
 * boundaries. MaterialMask2D validates a mask definition, keeps its own copy of the density and
 * samples it bilinearly through a metres-to-pixel mapping. MaterialRenderGeometry2D caches solid
 * and empty triangle indexes and a segment index for each body and detail level; coarser levels
 * are built from boundaries simplified to a tolerance that doubles per level.
 * MaterialSegmentIndex2D is a bounding-volume hierarchy over boundary segments that answers
 * nearest-point, first-hit sweep and wedge radius queries. MaterialRegionClip2D cuts a
 * triangulated region against a convex polygon and keeps its work buffers between calls.
 */
using System.Runtime.CompilerServices;
using Clipper2Lib;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Immutable body-local material field; density 0 is void and 255 is solid.
/// </summary>
public sealed partial class MaterialMask2D
{
    public const int MaximumSampleCount = 16_777_216;

    /// <summary>
    /// Row-major samples, indexed y * Width + x; only this class holds the array.
    /// </summary>
    private readonly byte[] _density;

    public MaterialMask2D(int width, int height, double metresPerPixel, double originPixelX, double originPixelY,
        byte[] density,
        double? chainSmoothingPixels = null, double? chainMaxDeviationPixels = null,
        double? chainVertexSpacingPixels = null)
    {
        // The draft exists only so the constructor runs the same parameter checks as FromDef
        // before any property is set; density is checked separately below.
        MaterialMaskDef draft=new() { Width=width, Height=height, MetresPerPixel=metresPerPixel,
            OriginPixelX=originPixelX, OriginPixelY=originPixelY,
            ChainSmoothingPixels=chainSmoothingPixels, ChainMaxDeviationPixels=chainMaxDeviationPixels,
            ChainVertexSpacingPixels=chainVertexSpacingPixels };
        ValidateParameters(in draft);
        int count = width * height;
        // A null or wrongly sized array throws ArgumentException, while bad parameters throw
        // InvalidDataException from ValidateParameters.
        if (density == null || density.Length != count) throw new ArgumentException("Material sample count is invalid.");
        Width = width;
        Height = height;
        MetresPerPixel = metresPerPixel;
        OriginPixelX = originPixelX;
        OriginPixelY = originPixelY;
        ChainSmoothingPixels = chainSmoothingPixels;
        ChainMaxDeviationPixels = chainMaxDeviationPixels;
        ChainVertexSpacingPixels = chainVertexSpacingPixels;
        // Cloning means later writes to the caller's array cannot change this mask.
        _density = (byte[])density.Clone();
    }

    public int Width { get; }
    public int Height { get; }
    public double MetresPerPixel { get; }
    public double OriginPixelX { get; }
    public double OriginPixelY { get; }
    /// <summary>
    /// Uses Width only; for example, 512 samples at 0.5 metres per pixel gives 128 metres.
    /// </summary>
    public double HalfExtentMetres => Width * 0.5 * MetresPerPixel;
    public double? ChainSmoothingPixels { get; }
    public double? ChainMaxDeviationPixels { get; }
    public double? ChainVertexSpacingPixels { get; }

    /// <summary>
    /// Validates, fills a fresh width * height buffer through ReadDensity, then hands it to the
    /// constructor, which validates again and clones it.
    /// </summary>
    public static MaterialMask2D FromDef(in MaterialMaskDef def)
    {
        ValidateParameters(in def);
        var density = new byte[def.Width * def.Height];
        ReadDensity(in def, density);
        return new(def.Width, def.Height, def.MetresPerPixel, def.OriginPixelX, def.OriginPixelY,
            density, def.ChainSmoothingPixels, def.ChainMaxDeviationPixels, def.ChainVertexSpacingPixels);
    }

    /// <summary>
    /// Runs the same parameter and density checks as FromDef but passes no destination buffer, so
    /// nothing is allocated here.
    /// </summary>
    internal static void ValidateDensity(in MaterialMaskDef def)
    {
        ValidateParameters(in def);
        ReadDensity(in def, null);
    }

    private static void ValidateParameters(in MaterialMaskDef def)
    {
        // Any non-null issue text becomes the end of the exception message after "Material mask ".
        string? issue = BodyTerrainValidation.MaskIssue(def);
        if (issue is not null) throw new InvalidDataException("Material mask " + issue);
    }

    /// <summary>Bilinear material density, zero outside the mask.</summary>
    public double DensityAt(double x, double y)
    {
        // Metres become sample coordinates; at 0.5 metres per pixel with origin 100, x = 2 metres
        // maps to sample 104.
        double sampleX = x / MetresPerPixel + OriginPixelX;
        double sampleY = y / MetresPerPixel + OriginPixelY;
        int x0 = (int)Math.Floor(sampleX), y0 = (int)Math.Floor(sampleY);
        // The four-sample stencil needs x0 + 1 and y0 + 1 inside the grid, so points in the last
        // row or column also read as 0.
        if (x0 < 0 || y0 < 0 || x0 >= Width - 1 || y0 >= Height - 1) return 0;
        double fx = sampleX - x0;
        double fy = sampleY - y0;
        int row = y0 * Width + x0;
        byte a=_density[row], b=_density[row+1];
        byte c=_density[row+Width], d=_density[row+Width+1];
        // With a = 0, b = 255 and fx = 0.25, top is 63.75; if c = d = 255 and fy = 0.5, the result
        // is 159.375 / 255 = 0.625.
        double top=a+(b-a)*fx, bottom=c+(d-c)*fx;
        return (top+(bottom-top)*fy)/255.0;
    }

    /// <summary>
    /// Casting to uint turns negative coordinates into huge values, so one comparison per axis
    /// rejects both sides; out-of-grid samples read as void.
    /// </summary>
    internal byte DensityAtSample(int x, int y) =>
        (uint)x < (uint)Width && (uint)y < (uint)Height ? _density[y * Width + x] : (byte)0;
    /// <summary>
    /// Inverse of the mapping used in DensityAt.
    /// </summary>
    public double PixelXToMetres(double x) => (x - OriginPixelX) * MetresPerPixel;
    public double PixelYToMetres(double y) => (y - OriginPixelY) * MetresPerPixel;
}

/// <summary>
/// Grows its candidate and triangle buffers when a query needs more room and keeps them for later
/// calls.
/// </summary>
internal sealed class MaterialRegionClip2D
{
    private int[] _candidates = new int[16];
    private MaterialTriangle2D[] _triangles = new MaterialTriangle2D[16];

    /// <summary>
    /// The part of a triangulated region inside a convex polygon (either winding), as a triangle
    /// list: every three points are one triangle. Each region triangle the polygon's box touches is
    /// clipped against the polygon's edges and the convex piece left is fanned into triangles.
    /// </summary>
    internal Vec2D[] Clip(MaterialTriangleIndex2D region, ReadOnlySpan<Vec2D> convex)
    {
        // Fewer than three vertices enclose no area, so nothing is returned.
        if (convex.Length < 3) return [];
        Vec2D min = convex[0], max = convex[0];
        double area = 0;
        // A single pass gathers the polygon's bounding box and twice its signed area by the
        // shoelace sum, whose sign gives the winding.
        for (int i = 0; i < convex.Length; i++)
        {
            Vec2D p = convex[i], q = convex[(i + 1) % convex.Length];
            min = new Vec2D(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y));
            max = new Vec2D(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y));
            area += p.X * q.Y - q.X * p.Y;
        }
        // Inside lies left of each edge for a counter-clockwise polygon, right of it otherwise.
        double side = area >= 0 ? 1 : -1;
        int count = region.Query(min, max, _candidates);
        // A count above the buffer length means the buffer was too small, so it grows to at least
        // that count and the query runs again.
        if (count > _candidates.Length)
        {
            _candidates = new int[Math.Max(count, _candidates.Length * 2)];
            count = region.Query(min, max, _candidates);
        }
        // Candidates are copied into triangles first so the clipping loop works from a local
        // array.
        if (_triangles.Length < count) _triangles = new MaterialTriangle2D[Math.Max(count, _triangles.Length * 2)];
        for (int i = 0; i < count; i++) _triangles[i] = region.TriangleAt(_candidates[i]);
        var output = new List<Vec2D>();
        var piece = new List<Vec2D>(8);
        var next = new List<Vec2D>(8);
        // Each triangle is clipped edge by edge in Sutherland–Hodgman fashion, with piece holding
        // the polygon that survives so far.
        for (int t = 0; t < count; t++)
        {
            MaterialTriangle2D triangle = _triangles[t];
            piece.Clear();
            piece.Add(triangle.A);
            piece.Add(triangle.B);
            piece.Add(triangle.C);
            // Stops early once a piece has been clipped away entirely.
            for (int e = 0; e < convex.Length && piece.Count > 0; e++)
            {
                Vec2D a = convex[e], b = convex[(e + 1) % convex.Length];
                // Positive on the inside of edge a→b for either winding, zero on the edge itself.
                double Inside(Vec2D p) => side * ((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X));
                next.Clear();
                for (int k = 0; k < piece.Count; k++)
                {
                    Vec2D p = piece[k], q = piece[(k + 1) % piece.Count];
                    double dp = Inside(p), dq = Inside(q);
                    // A vertex on the edge counts as inside, so shared edges are kept rather than
                    // dropped.
                    if (dp >= 0) next.Add(p);
                    // The edge crosses the clip line: keep the crossing point.
                    if (dp >= 0 != dq >= 0) next.Add(p + (q - p) * (dp / (dp - dq)));
                }
                (piece, next) = (next, piece);
            }
            // Fans from the first point: a four-point piece gives two triangles, and pieces with
            // fewer than three points add none.
            for (int k = 1; k + 1 < piece.Count; k++)
            {
                output.Add(piece[0]);
                output.Add(piece[k]);
                output.Add(piece[k + 1]);
            }
        }
        return output.ToArray();
    }
}

internal sealed class MaterialRenderGeometry2D
{
    private const double MaximumScreenErrorPixels = 0.1;
    /// <summary>
    /// Each body keeps at most four levels; the level inserted earliest is evicted first, however
    /// recently it was used.
    /// </summary>
    private const int MaximumCachedLevels = 4;
    /// <summary>
    /// A weak table ties each cache slot to its body, so the cached geometry does not keep a body
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<CelestialBody, Slot> Cache = new();

    private sealed class Slot
    {
        internal readonly Dictionary<int, MaterialRenderGeometry2D> Levels = new();
        internal readonly Queue<int> LevelOrder = new();
    }

    private readonly MaterialBoundary2D[] _boundaries;

    internal MaterialTriangleIndex2D Solid { get; }
    internal MaterialTriangleIndex2D Empty { get; }
    internal MaterialSegmentIndex2D Boundary { get; }
    internal ReadOnlySpan<MaterialBoundary2D> Boundaries => _boundaries;
    internal double ToleranceMetres { get; }

    internal static MaterialRenderGeometry2D For(CelestialBody body, double metresPerPixel)
    {
        if (!double.IsFinite(metresPerPixel) || metresPerPixel <= 0)
            throw new ArgumentOutOfRangeException(nameof(metresPerPixel));
        // Level is floor(log2(metresPerPixel * 100)) clamped to 0..46; for example, 0.04 metres
        // per pixel gives log2(4) = 2, and 0.005 gives -1, which becomes level 0.
        int level = (int)Math.Clamp(Math.Floor(
            Math.Log2(metresPerPixel) + Math.Log2(100.0)), 0, 46);
        // The slot is created once per body, and its lock serialises lookups and builds for that
        // body only.
        Slot slot = Cache.GetValue(body, static _ => new());
        lock (slot)
        {
            // A build happens inside the lock, so two callers asking for the same missing level
            // build it once.
            if (slot.Levels.TryGetValue(level, out var existing)) return existing;
            var rendered = new MaterialRenderGeometry2D(body, level);
            if (slot.Levels.Count == MaximumCachedLevels) slot.Levels.Remove(slot.LevelOrder.Dequeue());
            slot.Levels.Add(level, rendered);
            slot.LevelOrder.Enqueue(level);
            return rendered;
        }
    }

    private MaterialRenderGeometry2D(CelestialBody body, int level)
    {
        MaterialField2D field = body.MaterialField;
        // Tolerance is 0.001 * 2^level metres; because 2^level ≤ 100 * metresPerPixel, this stays
        // at most a tenth of a pixel, e.g. 0.004 metres at 0.04 metres per pixel.
        ToleranceMetres = level == 0 ? 0 : 0.001 * Math.Pow(2.0, level);

        // Level 0 reuses the immutable bake curve and its index. Coarser levels
        // are simplified from it and cached per level.
        var boundaries = field.Boundaries.ToArray();
        if (level > 0)
        {
            PathsD paths = WaterMaterialBoundary.PathsFrom(boundaries);
            // Ramer–Douglas–Peucker simplification uses half the level tolerance.
            paths = Clipper.RamerDouglasPeucker(paths, ToleranceMetres * 0.5);
            // A self-union cleans up crossings introduced by the simplification before
            // the boundaries are re-derived from the resulting polygons.
            paths = Clipper.BooleanOp(ClipType.Union, paths, null, FillRule.EvenOdd, 4);
            boundaries = WaterMaterialBoundary.BoundariesFrom(paths);
        }
        Solid = level == 0 ? field.BaseFillIndex
            : new MaterialTriangleIndex2D(MaterialBoundaryChain.Triangulate(boundaries, field.BaseMask.MetresPerPixel), true);
        // The empty region is triangulated at every level, bounded by the body radius plus sea
        // level plus the wave envelope.
        Empty = new MaterialTriangleIndex2D(MaterialBoundaryChain.TriangulateComplement(
            boundaries, body.Radius + body.Water.SeaLevel + body.Water.WaveEnvelopeMetres), true);
        Boundary = new MaterialSegmentIndex2D(boundaries);
        _boundaries = boundaries;
    }
}

/// <summary>
/// A binary bounding-volume hierarchy over boundary segments; leaves hold up to LeafSize
/// consecutive entries of _order, and node 0 is always the root.
/// </summary>
public sealed class MaterialSegmentIndex2D
{
    private const int LeafSize = 8;
    /// <summary>
    /// Two closest points count as the same vertex when their squared separation is within 1e-8 of
    /// the squared distance, i.e. within 1e-4 of the distance.
    /// </summary>
    private const double VertexTieRelativeSquared = 1e-8;
    private readonly MaterialBoundary2D[] _segments;
    private readonly int[] _order;
    private readonly Node[] _nodes;
    /// <summary>
    /// Next free slot in _nodes; both build methods fill slots in pre-order starting from 0.
    /// </summary>
    private int _nodeCount;

    public MaterialSegmentIndex2D(MaterialBoundary2D[] segments)
    {
        // A null array is treated as empty, and every query then returns its no-hit result.
        _segments = segments ?? Array.Empty<MaterialBoundary2D>();
        _order = new int[_segments.Length];
        for (int i = 0; i < _order.Length; i++) _order[i] = i;
        // Leaves double until leaves * LeafSize covers the segments, and the node array holds a
        // full tree of that size; for example, 100 segments give 16 leaves and 31 nodes.
        int leaves = 1;
        while ((long)leaves * LeafSize < _segments.Length) leaves *= 2;
        _nodes = new Node[leaves * 2 - 1];
        if (_segments.Length != 0)
        {
            // Centres are stored as A + B without halving, because only their order matters to the
            // partition.
            var cx=new double[_segments.Length];var cy=new double[_segments.Length];
            for(int i=0;i<_segments.Length;i++){cx[i]=_segments[i].A.X+_segments[i].B.X;cy[i]=_segments[i].A.Y+_segments[i].B.Y;}
            Build(0,_segments.Length,cx,cy);
        }
    }

    public int SegmentCount => _segments.Length;
    /// <summary>
    /// Exposes the permutation chosen by Build so it can be stored and handed to the second
    /// constructor.
    /// </summary>
    internal ReadOnlySpan<int> BakedOrder => _order;

    /// <summary>
    /// Rebuilds the tree from a stored permutation without re-sorting it; any repeated or
    /// out-of-range index throws InvalidDataException.
    /// </summary>
    internal MaterialSegmentIndex2D(MaterialBoundary2D[] segments, ReadOnlySpan<int> order)
    {
        if (order.Length != segments.Length) throw new InvalidDataException("Material index has the wrong segment count.");
        _segments = segments;
        _order = order.ToArray();
        var seen = new bool[segments.Length];
        foreach (int value in order)
        {
            if ((uint)value >= (uint)segments.Length || seen[value])
                throw new InvalidDataException("Material index is not a segment permutation.");
            seen[value] = true;
        }
        int leaves = 1; while ((long)leaves * LeafSize < segments.Length) leaves *= 2;
        _nodes = new Node[leaves * 2 - 1];
        if (segments.Length != 0) BuildOrdered(0, segments.Length);
    }

    /// <summary>
    /// Splits the range in half in the given order and gives each parent the union of its
    /// children's boxes.
    /// </summary>
    private int BuildOrdered(int start, int count)
    {
        int slot = _nodeCount++;
        if (count <= LeafSize)
        {
            Node leaf = Bounds(start, count); leaf.Start=start; leaf.Count=count; _nodes[slot]=leaf; return slot;
        }
        int half=count/2,left=BuildOrdered(start,half),right=BuildOrdered(start+half,count-half);
        ref Node a=ref _nodes[left], b=ref _nodes[right];
        _nodes[slot]=new Node{ MinX=Math.Min(a.MinX,b.MinX), MinY=Math.Min(a.MinY,b.MinY),
            MaxX=Math.Max(a.MaxX,b.MaxX), MaxY=Math.Max(a.MaxY,b.MaxY), Left=left, Right=right };
        return slot;
    }

    /// <summary>
    /// Nearest boundary segment to <paramref name="point"/>, rejecting only spans
    /// that can no longer be the minimum. Near-ties at a shared vertex prefer the
    /// span whose normal accounts for more of the offset to the point.
    /// </summary>
    public bool TryNearest(Vec2D point, double maxDistance, out TerrainContact contact,
        Func<Vec2D, bool>? excludePoint = null)
    {
        contact = default;
        // A negative search radius finds nothing.
        if (_segments.Length == 0 || maxDistance < 0) return false;
        // The best distance starts at the search radius, so a segment exactly at maxDistance is
        // rejected by the >= test below.
        double bestSquared = maxDistance * maxDistance;
        bool found = false;
        MaterialBoundary2D bestSegment = default;
        Vec2D bestPoint = default;
        // A fixed 128-entry stack; a tree deep enough to overflow it throws rather than writing
        // past the end.
        Span<int> stack = stackalloc int[128];
        int used = 0; stack[used++] = 0;
        while (used > 0)
        {
            int slot = stack[--used];
            ref readonly Node node = ref _nodes[slot];
            // A box farther away than the current best cannot hold a closer segment.
            if (DistanceToBoxSquared(point, in node) > bestSquared) continue;
            if (node.Leaf)
            {
                for (int i = 0; i < node.Count; i++)
                {
                    ref readonly MaterialBoundary2D segment = ref _segments[_order[node.Start + i]];
                    Vec2D closest = ClosestPoint(point, segment.A, segment.B);
                    double distanceSquared = (point - closest).LengthSquared;
                    // When the candidate's closest point nearly coincides with the best one, as at
                    // a shared vertex, it wins only if its normal covers strictly more of the
                    // offset to the point; otherwise it must be strictly closer.
                    if (found && (closest - bestPoint).LengthSquared <= Math.Max(bestSquared, distanceSquared) * VertexTieRelativeSquared
                            ? Math.Abs((point - closest).Dot(segment.Normal)) <= Math.Abs((point - bestPoint).Dot(bestSegment.Normal))
                            : distanceSquared >= bestSquared) continue;
                    // An excluded point is skipped and the search continues, so a farther segment
                    // can still be chosen.
                    if (excludePoint?.Invoke(closest) == true) continue;
                    bestSquared = distanceSquared; bestPoint = closest; bestSegment = segment; found = true;
                }
            }
            else
            {
                if (used + 2 > stack.Length) throw new InvalidOperationException("Material BVH too deep.");
                double leftDistance = DistanceToBoxSquared(point, in _nodes[node.Left]);
                double rightDistance = DistanceToBoxSquared(point, in _nodes[node.Right]);
                // The nearer child is pushed last so it is popped first, which tightens
                // bestSquared before the other child is tested.
                if (leftDistance < rightDistance)
                {
                    if (rightDistance <= bestSquared) stack[used++] = node.Right;
                    if (leftDistance <= bestSquared) stack[used++] = node.Left;
                }
                else
                {
                    if (leftDistance <= bestSquared) stack[used++] = node.Left;
                    if (rightDistance <= bestSquared) stack[used++] = node.Right;
                }
            }
        }
        if (!found) return false;
        contact = new TerrainContact(bestPoint, bestSegment.Normal, bestSegment.Kind, -2);
        return true;
    }

    /// <summary>First local-material segment hit by the body-local segment, visiting only
    /// boxes whose entry interval can still beat the best crossing found so far.
    /// Exact fraction ties are resolved by leaf order so the answer does not depend on
    /// traversal order.</summary>
    public bool Sweep(Vec2D a, Vec2D b, out double fraction, out TerrainContact contact,
        Func<Vec2D, bool>? excludePoint = null, double maxFraction = 1)
    {
        fraction = 1.0; contact = default;
        if (_segments.Length == 0) return false;
        // Starting the best fraction at maxFraction ignores any crossing beyond it.
        fraction = maxFraction;
        bool found = false;
        int bestOrder = -1, bestLocal = -1;
        Span<int> stack = stackalloc int[128];
        // entries runs parallel to stack and holds each queued node's entry fraction along a→b.
        Span<double> entries = stackalloc double[128];
        int used = 0;
        // If the root box is missed, fraction is reset to 1 and no crossing is reported.
        if (!SegmentIntersectsBox(a, b, in _nodes[0], fraction, out entries[0]))
        {
            fraction = 1.0;
            return false;
        }
        stack[used++] = 0;
        while (used > 0)
        {
            int slot = stack[--used];
            ref readonly Node node = ref _nodes[slot];
            // After the pop, entries[used] is the popped node's entry; a node entered after the
            // best crossing cannot improve it.
            if (entries[used] > fraction) continue;
            if (node.Leaf)
            {
                for (int i = 0; i < node.Count; i++)
                {
                    ref readonly MaterialBoundary2D segment = ref _segments[_order[node.Start + i]];
                    if (!SegmentsIntersect(a, b, segment.A, segment.B, out double hit, out Vec2D point)) continue;
                    if (hit > fraction) continue;
                    // An exact tie replaces the best only from a leaf with a larger start, or from
                    // an earlier index in the same leaf; a hit exactly at maxFraction with nothing
                    // found yet is dropped.
                    if (hit == fraction && (!found || node.Start < bestOrder || (node.Start == bestOrder && i >= bestLocal))) continue;
                    // An excluded crossing is skipped without ending the sweep.
                    if (excludePoint?.Invoke(point) == true) continue;
                    fraction=hit; bestOrder=node.Start; bestLocal=i;
                    contact = new TerrainContact(point, segment.Normal, segment.Kind, -2);
                    found = true;
                }
            }
            else
            {
                if (used + 2 > stack.Length) throw new InvalidOperationException("Material BVH too deep.");
                bool leftHit = SegmentIntersectsBox(a, b, in _nodes[node.Left], fraction, out double leftEntry);
                bool rightHit = SegmentIntersectsBox(a, b, in _nodes[node.Right], fraction, out double rightEntry);
                // The child entered later is pushed first so the earlier one is examined first.
                if (leftEntry < rightEntry)
                {
                    if (rightHit) { entries[used]=rightEntry; stack[used++]=node.Right; }
                    if (leftHit) { entries[used]=leftEntry; stack[used++]=node.Left; }
                }
                else
                {
                    if (leftHit) { entries[used]=leftEntry; stack[used++]=node.Left; }
                    if (rightHit) { entries[used]=rightEntry; stack[used++]=node.Right; }
                }
            }
        }
        // With no accepted crossing the fraction is reported as 1, not maxFraction.
        if (!found) fraction = 1.0;
        return found;
    }

    /// <summary>Farthest material radius inside the wedge between <paramref name="low"/> and
    /// <paramref name="high"/>, never less than <paramref name="floor"/>.</summary>
    public double MaxRadiusInWedge(Vec2D low, Vec2D high, double floor) =>
        MaxRadiusInWedge(low, high, floor, null);

    /// <summary>
    /// The wedge holds points p where the cross product of low and p is non-negative and that of p
    /// and high is non-negative; ignoreSpan may veto a segment's clipped span.
    /// </summary>
    public double MaxRadiusInWedge(Vec2D low, Vec2D high, double floor,
        Func<Vec2D, Vec2D, bool>? ignoreSpan)
    {
        // A non-positive floor contributes nothing.
        double best = floor > 0 ? floor * floor : 0;
        if (_segments.Length == 0) return Math.Sqrt(best);
        Span<int> stack = stackalloc int[128];
        int used = 0; stack[used++] = 0;
        while (used > 0)
        {
            ref readonly Node node = ref _nodes[stack[--used]];
            // A box is pruned when its farthest corner from the origin cannot beat the best, or
            // when it lies wholly outside either bounding ray.
            if (FarthestCornerSquared(in node) <= best || !BoxMayEnterWedge(in node, low, high)) continue;
            if (node.Leaf)
                for (int i = 0; i < node.Count; i++)
                {
                    ref readonly MaterialBoundary2D segment = ref _segments[_order[node.Start + i]];
                    double value = SegmentRadiusSquaredInWedge(segment.A, segment.B, low, high, out Vec2D from, out Vec2D to);
                    // A span clipped away entirely returns -1, which never beats a best of zero or
                    // more.
                    if (value > best && ignoreSpan?.Invoke(from, to) != true) best = value;
                }
            else
            {
                if (used + 2 > stack.Length) throw new InvalidOperationException("Material BVH too deep.");
                // Visit the child with the farther corner first so the other can be pruned sooner.
                if (FarthestCornerSquared(in _nodes[node.Left]) > FarthestCornerSquared(in _nodes[node.Right]))
                { stack[used++] = node.Right; stack[used++] = node.Left; }
                else { stack[used++] = node.Left; stack[used++] = node.Right; }
            }
        }
        return Math.Sqrt(best);
    }

    /// <summary>
    /// Distance from the origin to the farthest box corner, an upper bound for any segment inside
    /// the box.
    /// </summary>
    private static double FarthestCornerSquared(in Node n)
    {
        double x = Math.Max(Math.Abs(n.MinX), Math.Abs(n.MaxX)), y = Math.Max(Math.Abs(n.MinY), Math.Abs(n.MaxY));
        return x * x + y * y;
    }
    /// <summary>
    /// For each ray it tests only the box corner that lies farthest on the inside; if even that
    /// corner is outside, the box cannot enter the wedge, but a true result can still be a box that
    /// misses it.
    /// </summary>
    private static bool BoxMayEnterWedge(in Node n, Vec2D low, Vec2D high)
    {
        double xLow = low.X >= 0 ? n.MaxY : n.MinY, yLow = low.Y >= 0 ? n.MinX : n.MaxX;
        if (low.X*xLow - low.Y*yLow < 0) return false;
        double xHigh = high.Y >= 0 ? n.MaxX : n.MinX, yHigh = high.X >= 0 ? n.MinY : n.MaxY;
        return xHigh*high.Y - yHigh*high.X >= 0;
    }
    private static double SegmentRadiusSquaredInWedge(Vec2D a, Vec2D b, Vec2D low, Vec2D high,
        out Vec2D from, out Vec2D to)
    {
        // The segment is parametrised as a + d * t for t in 0..1, and each ray cuts that range.
        Vec2D d = b - a; double t0 = 0, t1 = 1; from = to = a;
        // The cross product of a ray and a + d * t is linear in t, so each side of the wedge
        // becomes one half-line in t.
        if (!ClipHalfPlane(low.Cross(a), low.Cross(d), ref t0, ref t1) ||
            !ClipHalfPlane(a.Cross(high), d.Cross(high), ref t0, ref t1)) return -1;
        from = a + d * t0; to = a + d * t1;
        // Squared distance from the origin along a line is convex, so its maximum over the clipped
        // span is at one end.
        return Math.Max(from.LengthSquared, to.LengthSquared);
    }
    /// <summary>
    /// Keeps the t where value + slope * t is non-negative; with zero slope the whole range stays
    /// or goes.
    /// </summary>
    private static bool ClipHalfPlane(double value, double slope, ref double t0, ref double t1)
    {
        if (slope == 0) return value >= 0;
        double t = -value / slope;
        if (slope > 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
        return t0 <= t1;
    }

    /// <summary>
    /// Splits along the longer side of the range's box so the children stay compact.
    /// </summary>
    private int Build(int start, int count, double[] centresX, double[] centresY)
    {
        int slot = _nodeCount++;
        Node node = Bounds(start, count);
        if (count <= LeafSize)
        {
            node.Start = start; node.Count = count; _nodes[slot] = node; return slot;
        }
        bool useX = node.MaxX - node.MinX >= node.MaxY - node.MinY;
        // Reorders this range of _order by the centres on the chosen axis before it is cut at
        // count / 2.
        SpatialMedianPartition.Select(_order, start, count, useX ? centresX : centresY);
        int half = count / 2;
        node.Left = Build(start, half, centresX, centresY);
        node.Right = Build(start + half, count - half, centresX, centresY);
        _nodes[slot] = node;
        return slot;
    }

    /// <summary>
    /// Union of the segment boxes in the range; a range with no segments keeps its infinite bounds.
    /// </summary>
    private Node Bounds(int start, int count)
    {
        var node = new Node { MinX = double.PositiveInfinity, MinY = double.PositiveInfinity,
            MaxX = double.NegativeInfinity, MaxY = double.NegativeInfinity };
        for (int i = 0; i < count; i++)
        {
            ref readonly MaterialBoundary2D segment = ref _segments[_order[start + i]];
            node.MinX = Math.Min(node.MinX, Math.Min(segment.A.X, segment.B.X));
            node.MinY = Math.Min(node.MinY, Math.Min(segment.A.Y, segment.B.Y));
            node.MaxX = Math.Max(node.MaxX, Math.Max(segment.A.X, segment.B.X));
            node.MaxY = Math.Max(node.MaxY, Math.Max(segment.A.Y, segment.B.Y));
        }
        return node;
    }

    private static double DistanceToBoxSquared(Vec2D p, in Node n)
    {
        // Per-axis gap to the box, zero on an axis where the point lies within the box.
        double dx = p.X < n.MinX ? n.MinX - p.X : p.X > n.MaxX ? p.X - n.MaxX : 0;
        double dy = p.Y < n.MinY ? n.MinY - p.Y : p.Y > n.MaxY ? p.Y - n.MaxY : 0;
        return dx * dx + dy * dy;
    }

    private static Vec2D ClosestPoint(Vec2D p, Vec2D a, Vec2D b)
    {
        Vec2D edge = b - a;
        double denominator = edge.LengthSquared;
        // A segment shorter than about 1e-12 is treated as its start point.
        if (denominator < 1e-24) return a;
        // Projection onto the segment, clamped so the result stays between a and b.
        double t = Math.Clamp((p - a).Dot(edge) / denominator, 0, 1);
        return a + edge * t;
    }

    /// <summary>
    /// Liang–Barsky clip of a→b against the box; entry becomes the first parameter inside it, and
    /// the exit is capped at maxFraction.
    /// </summary>
    private static bool SegmentIntersectsBox(Vec2D a, Vec2D b, in Node n, double maxFraction, out double entry)
    {
        entry = 0;
        double t1 = maxFraction;
        Vec2D d = b - a;
        return Clip(-d.X, a.X - n.MinX, ref entry, ref t1) && Clip(d.X, n.MaxX - a.X, ref entry, ref t1) &&
               Clip(-d.Y, a.Y - n.MinY, ref entry, ref t1) && Clip(d.Y, n.MaxY - a.Y, ref entry, ref t1);
    }

    /// <summary>
    /// Clips against one slab side; a direction component near zero keeps the whole range only if
    /// the start is inside that side.
    /// </summary>
    private static bool Clip(double p, double q, ref double t0, ref double t1)
    {
        // Only the sign of q decides the parallel case: a start outside the side rejects the whole
        // segment.
        if (Math.Abs(p) < 1e-24) return q >= 0;
        double r = q / p;
        if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
        else { if (r < t0) return false; if (r < t1) t1 = r; }
        return true;
    }

    private static bool SegmentsIntersect(Vec2D a, Vec2D b,Vec2D c,Vec2D d,out double t,out Vec2D point)
    {
        // Parallel or collinear segments, with a near-zero cross product, never report a crossing.
        t=0; point=default;Vec2D r=b-a,s=d-c;double denominator=r.Cross(s);
        if(Math.Abs(denominator)<1e-18)return false;
        Vec2D q=c-a;double u=q.Cross(s)/denominator,v=q.Cross(r)/denominator;
        // u is the parameter along a→b and v along c→d; a 1e-10 slack lets endpoint touches count
        // as hits.
        if(u<-1e-10||u>1+1e-10||v<-1e-10||v>1+1e-10)return false;
        // Clamping keeps a slightly out-of-range u inside 0..1 before the point is computed.
        t=Math.Clamp(u,0,1);point=a+r*t;return true;
    }

    private struct Node
    {
        public double MinX, MinY, MaxX, MaxY;
        public int Start, Count, Left, Right;
        /// <summary>
        /// Only leaves have a positive Count; internal nodes keep Count at 0 and use Left and Right
        /// instead.
        /// </summary>
        public bool Leaf => Count > 0;
    }
}

/// <summary>One triangle in local coordinates.</summary>
public readonly struct MaterialTriangle2D
{
    public MaterialTriangle2D(Vec2D a, Vec2D b, Vec2D c) { A = a; B = b; C = c; }
    public Vec2D A { get; }
    public Vec2D B { get; }
    public Vec2D C { get; }
}
