using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// A column buffer over the silhouette's width: one lane per bin, two empty bins of padding either
/// side, one point sample per bin holding the front-most along, the part the front came from, its
/// facing, and the deepest along any edge reached in that lane. Building scans edges once into
/// columns, making probes constant time.
/// </summary>
public sealed class AirstreamDepthMap
{
    /// <summary>512 bins across the map, PerpMin to PerpMax.</summary>
    public const int Lanes = 512;
    /// <summary>Two empty lanes either side.</summary>
    private const int MarginLanes = 2;
    /// <summary>Nothing there: further back than anything, so any along beats it.</summary>
    public const float EmptyFront = -1e9f;
    /// <summary>Nothing there from the back either.</summary>
    public const float EmptyBack = 1e9f;

    /// <summary>
    /// The smallest along among the scanned geometry. Infinity when <see cref="IsEmpty"/>.
    /// </summary>
    public double AlongMin { get; private set; } = double.PositiveInfinity;
    /// <summary>
    /// The largest along among the scanned geometry. Negative infinity when <see cref="IsEmpty"/>.
    /// </summary>
    public double AlongMax { get; private set; } = double.NegativeInfinity;

    /// <summary>Metres across one bin, PerpMax less PerpMin over <see cref="Lanes"/>.</summary>
    public double LaneWidth { get; private set; } = 1.0;
    /// <summary>The lower edge of the bottom lane, margin included.</summary>
    public double PerpMin { get; private set; }
    /// <summary>One past the top bin, margin included.</summary>
    public double PerpMax { get; private set; }
    /// <summary>True before any silhouette is scanned: every probe then defers.</summary>
    public bool IsEmpty { get; private set; } = true;

    /// <summary>
    /// The front-most along the geometry projects into each bin; <see cref="EmptyFront"/> where nothing does.
    /// </summary>
    public readonly float[] Front = new float[Lanes];
    /// <summary>
    /// The deepest along any edge reaches into each bin. <see cref="EmptyBack"/> where nothing reaches.
    /// </summary>
    public readonly float[] Back = new float[Lanes];
    /// <summary>
    /// The index of the part owning the front in each bin, else -1. A float like <see cref="Front"/>:
    /// exact for any index, and readers take both in one loop.
    /// </summary>
    public readonly float[] Owner = new float[Lanes];

    /// <summary>
    /// The owning edge's facing in the flow frame: its perpendicular extent over its length, 0 where
    /// empty.
    /// </summary>
    public readonly float[] Facing = new float[Lanes];

    /// <summary>
    /// This is reused across indexed builds and only grown, so a steady vertex count allocates
    /// once.
    /// </summary>
    private Vec2D[] _flowScratch = Array.Empty<Vec2D>();

    /// <summary>
    /// Scans every part's flow-frame edges into the columns, keeping per bin the front-most along and
    /// its owner.
    /// </summary>
    public void Build(WindwardExposure.Result exposure)
    {
        double boundsMin = double.PositiveInfinity, boundsMax = double.NegativeInfinity;
        double alongMin = double.PositiveInfinity, alongMax = double.NegativeInfinity;
        foreach (WindwardExposure.ExposedPart part in exposure.Parts)
        {
            // Edge-less parts neither widen the bounds nor rasterise.
            if (part.Edges.Count == 0) continue;
            if (part.PerpMin < boundsMin) boundsMin = part.PerpMin;
            if (part.PerpMax > boundsMax) boundsMax = part.PerpMax;
            if (part.AlongMin < alongMin) alongMin = part.AlongMin;
            if (part.AlongMax > alongMax) alongMax = part.AlongMax;
        }
        // This runs even with no edges, so the previous build's lanes are always cleared.
        Initialize(boundsMin, boundsMax, alongMin, alongMax);
        if (IsEmpty) return;
        // Owner is the index into exposure.Parts, with edge-less parts counted, so it matches that
        // list.
        for (int p = 0; p < exposure.Parts.Count; p++)
        {
            System.Collections.Generic.IReadOnlyList<WindwardExposure.ExposedEdge> edges =
                exposure.Parts[p].Edges;
            for (int e = 0; e < edges.Count; e++)
            {
                WindwardExposure.ExposedEdge edge = edges[e];
                RasterizeEdge(edge.A, edge.B, p);
            }
        }
    }

    /// <summary>
    /// Scans indexed triangles in draw space, with <paramref name="flowX"/> and <paramref name="flowY"/>
    /// the flow direction, normalised here.
    /// </summary>
    public void Build(ReadOnlySpan<Vec2D> vertices, ReadOnlySpan<int> indices, double flowX, double flowY)
        => BuildIndexed(vertices, indices, flowX, flowY, triangles: true);

    /// <summary>
    /// Scans indexed edges in draw space, a pair of indices per edge, rasterised exactly as the triangle scan's.
    /// </summary>
    public void BuildEdges(ReadOnlySpan<Vec2D> vertices, ReadOnlySpan<int> edges, double flowX, double flowY)
        => BuildIndexed(vertices, edges, flowX, flowY, triangles: false);

    /// <summary>
    /// The shared draw→flow conversion and indexed rasterisation under both public scans; <paramref name="triangles"/>
    /// gives a triple per step and rasterises each of its three edges, else a pair per step and the edge itself.
    /// </summary>
    private void BuildIndexed(ReadOnlySpan<Vec2D> vertices, ReadOnlySpan<int> indices,
        double flowX, double flowY, bool triangles)
    {
        int stride = triangles ? 3 : 2;
        // Fewer indices than one primitive leave the map empty.
        if (indices.Length < stride)
        {
            Initialize(0, 0, double.PositiveInfinity, double.NegativeInfinity);
            return;
        }
        double length = Math.Sqrt(flowX * flowX + flowY * flowY);
        // A zero flow vector falls back to flowing along +x.
        double vx = length > 1e-9 ? flowX / length : 1.0;
        double vy = length > 1e-9 ? flowY / length : 0.0;
        double boundsMin = double.PositiveInfinity, boundsMax = double.NegativeInfinity;
        double alongMin = double.PositiveInfinity, alongMax = double.NegativeInfinity;
        // Converted once into the scratch the rasterisation reads, rather than per visit of a shared vertex.
        Vec2D[] flow = _flowScratch;
        // Old contents need not survive, since every entry up to vertices.Length is rewritten
        // below.
        if (flow.Length < vertices.Length)
            _flowScratch = flow = new Vec2D[Math.Max(vertices.Length, flow.Length * 2)];
        for (int i = 0; i < vertices.Length; i++)
        {
            // With flow (1, 0), draw point (3, 2) maps to along 3 and perp -2.
            Vec2D point = ToFlow(vertices[i], vx, vy);
            flow[i] = point;
            // The bounds cover every vertex, whether indexed or not.
            boundsMin = Math.Min(boundsMin, point.Y);
            boundsMax = Math.Max(boundsMax, point.Y);
            alongMin = Math.Min(alongMin, point.X);
            alongMax = Math.Max(alongMax, point.X);
        }
        Initialize(boundsMin, boundsMax, alongMin, alongMax);
        if (IsEmpty) return;
        // A trailing group shorter than the stride is ignored.
        for (int i = 0; i + stride - 1 < indices.Length; i += stride)
        {
            Vec2D a = flow[indices[i]], b = flow[indices[i + 1]];
            // Indexed scans have a single owner, so Owner reads 0 in every filled lane.
            RasterizeEdge(a, b, 0);
            if (triangles)
            {
                Vec2D c = flow[indices[i + 2]];
                RasterizeEdge(b, c, 0);
                RasterizeEdge(c, a, 0);
            }
        }
    }

    /// <summary>
    /// Draw to flow, with the flow axis unit: x = dx*vx - dy*vy, y = -dx*vy - dy*vx.
    /// </summary>
    private static Vec2D ToFlow(Vec2D draw, double vx, double vy) =>
        new(draw.X * vx - draw.Y * vy, -draw.X * vy - draw.Y * vx);

    /// <summary>
    /// Clears every lane and lays the lanes over the perpendicular bounds with
    /// <see cref="MarginLanes"/> empty lanes either side; bounds with no width leave the map empty.
    /// </summary>
    private void Initialize(double perpMin, double perpMax, double alongMin, double alongMax)
    {
        for (int lane = 0; lane < Lanes; lane++)
        {
            Front[lane] = EmptyFront;
            Back[lane] = EmptyBack;
            Owner[lane] = -1f;
            Facing[lane] = 0f;
        }
        // This also catches the infinite defaults from a scan with no geometry, and NaN bounds,
        // since every comparison with NaN is false.
        if (!(perpMax > perpMin))
        {
            IsEmpty = true;
            AlongMin = double.PositiveInfinity;
            AlongMax = double.NegativeInfinity;
            // Finite bounds and a nonzero width keep LaneOf free of division by zero while the map
            // is empty.
            PerpMin = 0.0;
            PerpMax = 1.0;
            LaneWidth = 1.0 / Lanes;
            return;
        }
        IsEmpty = false;
        AlongMin = alongMin;
        AlongMax = alongMax;
        int innerLanes = Lanes - 2 * MarginLanes;
        // Bounds span the 508 inner lanes, e.g. perp 0 to 5.08 gives LaneWidth 0.01, PerpMin -0.02
        // and PerpMax 5.10.
        LaneWidth = (perpMax - perpMin) / innerLanes;
        PerpMin = perpMin - MarginLanes * LaneWidth;
        PerpMax = PerpMin + Lanes * LaneWidth;
    }

    /// <summary>
    /// One edge rasterised into the bins, bin B's centre at PerpMin + LaneWidth*(B + 0.5): each bin
    /// whose centre the edge spans takes the edge's along there. The front test is strict, so on a tie
    /// the first edge keeps the bin; the smallest along is kept in <see cref="Back"/>.
    /// </summary>
    private void RasterizeEdge(Vec2D a, Vec2D b, int owner)
    {
        double y1 = a.Y, y2 = b.Y, x1 = a.X, x2 = b.X;
        // Ordering by perp lets lo and hi come from y1 and y2, and x moves with its y so the
        // interpolation stays on the edge.
        if (y2 < y1)
        {
            (y1, y2) = (y2, y1);
            (x1, x2) = (x2, x1);
        }
        double edgeY = y2 - y1;
        // An edge with no perpendicular extent lies along the flow and would divide by zero below.
        if (edgeY <= 1e-9) return;
        // lo and hi bound the lanes whose centres lie within [y1, y2], e.g. PerpMin 0, LaneWidth
        // 1, y1 2.3 and y2 4.6 give lanes 2 to 4, with centres 2.5, 3.5 and 4.5.
        int lo = (int)Math.Ceiling((y1 - PerpMin) / LaneWidth - 0.5);
        int hi = (int)Math.Floor((y2 - PerpMin) / LaneWidth - 0.5);
        if (lo < 0) lo = 0;
        if (hi > Lanes - 1) hi = Lanes - 1;
        // An edge falling between two lane centres touches no lane.
        if (lo > hi) return;
        // The edge's facing in the flow frame, computed at most once and only when this edge wins a lane.
        float alongNormal = float.NaN;
        for (int lane = lo; lane <= hi; lane++)
        {
            double perpCentre = PerpMin + (lane + 0.5) * LaneWidth;
            float along = (float)(x1 + (x2 - x1) * (perpCentre - y1) / edgeY);
            // A larger along is further forward. The test is strict, so an equal later edge leaves
            // owner and facing as they are.
            if (along > Front[lane])
            {
                if (float.IsNaN(alongNormal))
                {
                    double ex = b.X - a.X, ey = b.Y - a.Y;
                    double length = Math.Sqrt(ex * ex + ey * ey);
                    // This uses a and b as given, not the swapped order, so the sign follows the
                    // edge's direction and the magnitude stays within [0, 1].
                    alongNormal = length > 0 ? (float)(ey / length) : 0;
                }
                Front[lane] = along;
                Owner[lane] = owner;
                Facing[lane] = alongNormal;
            }
            // Back is updated whether or not the edge won the front.
            if (along < Back[lane]) Back[lane] = along;
        }
    }

    /// <summary>The lane a perpendicular coordinate falls in, clamped into range.</summary>
    public int LaneOf(double perp)
    {
        // This floors without the half-lane offset, so lane k covers PerpMin + k·LaneWidth up to
        // the next lane, the span around the centre that rasterisation samples.
        int lane = (int)Math.Floor((perp - PerpMin) / LaneWidth);
        return lane < 0 ? 0 : lane >= Lanes ? Lanes - 1 : lane;
    }

    /// <summary>True within the lanes, margins included.</summary>
    public bool InRange(double perp) => perp >= PerpMin && perp < PerpMax;

    /// <summary>
    /// Whether a surface point is at or forward of its lane's front, less <paramref name="biasMetres"/>.
    /// Off the map, or when it is empty, the map answers nothing and defers.
    /// </summary>
    public bool IsExposed(double along, double perp, double biasMetres)
    {
        if (IsEmpty || !InRange(perp)) return true;
        // A positive bias admits points just behind the front, e.g. front 2.0 and bias 0.01 expose
        // along 1.995.
        return along >= Front[LaneOf(perp)] - biasMetres;
    }

    /// <summary>
    /// Whether a surface point lies between its lane's back and front. Off the map, or when it is
    /// empty, it is false.
    /// </summary>
    public bool IsOverHull(double along, double perp)
    {
        if (IsEmpty || !InRange(perp)) return false;
        int lane = LaneOf(perp);
        // An empty lane holds Front -1e9 and Back 1e9, so no along satisfies both and the point is
        // off the hull.
        return along <= Front[lane] && along >= Back[lane];
    }
}
