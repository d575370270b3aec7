/*
 * Turns a byte density mask into boundary line segments with marching squares, and separately
 * caches sampled crater floor radii by angle around a body. Build walks every cell of the mask,
 * passing the four corner densities, scaled to 0..1, to AddCell. AddCell passes them to BuildCell,
 * which thresholds each corner at 0.5 and places interpolated crossing points on the cell edges.
 * Add then attaches an outward normal to each segment. MaterialCraterCut answers floor-radius
 * queries by linear interpolation between cached samples, using a lock-guarded chunk dictionary
 * and a lock-free last-chunk shortcut.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

public static class MaterialContour2D
{
    public static MaterialBoundary2D[] Build(MaterialMask2D mask)
    {
        // The initial capacity is a guess at a perimeter-sized boundary, twice width plus height,
        // with a floor of 64.
        var result = new List<MaterialBoundary2D>(Math.Max(64, (mask.Width + mask.Height) * 2));
        // Starting at -1 adds an extra row and column of cells, so sample index -1 is read on the
        // top and left sides.
        for (int y = -1; y < mask.Height; y++)
            for (int x = -1; x < mask.Width; x++)
            {
                AddCell(result, mask.PixelXToMetres(x), mask.PixelYToMetres(y), mask.MetresPerPixel,
                    mask.DensityAtSample(x, y) / 255d, mask.DensityAtSample(x + 1, y) / 255d,
                    mask.DensityAtSample(x + 1, y + 1) / 255d, mask.DensityAtSample(x, y + 1) / 255d,
                    MaterialBoundaryKind.Surface);
            }

        return result.ToArray();
    }

    public static void AddCell(List<MaterialBoundary2D> output, double x, double y, double step,
        double topLeft, double topRight, double bottomRight, double bottomLeft, MaterialBoundaryKind kind)
    {
        // A single square yields at most two segments, in the saddle cases 5 and 10, so two stack
        // slots are always enough.
        Span<MaterialBoundary2D> segments = stackalloc MaterialBoundary2D[2];
        int count = BuildCell(segments, x, y, step, topLeft, topRight, bottomRight, bottomLeft, kind);
        for (int i = 0; i < count; i++)
            output.Add(segments[i]);
    }

    internal static int BuildCell(Span<MaterialBoundary2D> output, double x, double y, double step, double topLeft,
        double topRight, double bottomRight, double bottomLeft, MaterialBoundaryKind kind)
    {
        int written = 0;
        // Corner bits are top-left 1, top-right 2, bottom-right 4 and bottom-left 8. For example,
        // only the two top corners solid gives 3, so the segment runs from left to right. Codes 0
        // and 15 mean the cell is wholly empty or wholly solid, so no boundary crosses it.
        int code = (topLeft >= .5 ? 1 : 0) | (topRight >= .5 ? 2 : 0) | (bottomRight >= .5 ? 4 : 0) | (bottomLeft >= .5 ? 8 : 0);
        if (code == 0 || code == 15) return 0;
        // Edge points sit where the interpolated density crosses 0.5. The y coordinate grows
        // toward the bottom corners, since bottom points use y + step.
        var top = new Vec2D(x + step * EdgeFraction(topLeft, topRight), y);
        var right = new Vec2D(x + step, y + step * EdgeFraction(topRight, bottomRight));
        var bottom = new Vec2D(x + step * EdgeFraction(bottomLeft, bottomRight), y + step);
        var left = new Vec2D(x, y + step * EdgeFraction(topLeft, bottomLeft));
        switch (code)
        {
            case 1: Add(output, ref written, left, top, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 2: Add(output, ref written, top, right, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 3: Add(output, ref written, left, right, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 4: Add(output, ref written, right, bottom, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 5:
                // In a saddle, the average of the four corners decides whether the two solid
                // corners join through the centre. This changes which pair of edges each of the
                // two segments connects.
                if (BilinearCentre(topLeft, topRight, bottomRight, bottomLeft) >= .5)
                {
                    Add(output, ref written, right, top, kind, topLeft, topRight, bottomRight, bottomLeft, step);
                    Add(output, ref written, left, bottom, kind, topLeft, topRight, bottomRight, bottomLeft, step);
                }
                else
                {
                    Add(output, ref written, left, top, kind, topLeft, topRight, bottomRight, bottomLeft, step);
                    Add(output, ref written, right, bottom, kind, topLeft, topRight, bottomRight, bottomLeft, step);
                }
                break;
            case 6: Add(output, ref written, top, bottom, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 7: Add(output, ref written, left, bottom, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 8: Add(output, ref written, bottom, left, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 9: Add(output, ref written, bottom, top, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 10:
                if (BilinearCentre(topLeft, topRight, bottomRight, bottomLeft) >= .5)
                {
                    Add(output, ref written, top, left, kind, topLeft, topRight, bottomRight, bottomLeft, step);
                    Add(output, ref written, bottom, right, kind, topLeft, topRight, bottomRight, bottomLeft, step);
                }
                else
                {
                    Add(output, ref written, top, right, kind, topLeft, topRight, bottomRight, bottomLeft, step);
                    Add(output, ref written, bottom, left, kind, topLeft, topRight, bottomRight, bottomLeft, step);
                }
                break;
            case 11: Add(output, ref written, bottom, right, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 12: Add(output, ref written, right, left, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 13: Add(output, ref written, right, top, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
            case 14: Add(output, ref written, top, left, kind, topLeft, topRight, bottomRight, bottomLeft, step); break;
        }
        return written;
    }

    /// <summary>
    /// This is the value of bilinear interpolation at the cell centre, which equals the plain mean
    /// of the corners.
    /// </summary>
    private static double BilinearCentre(double a, double b, double c, double d) => (a + b + c + d) * .25;
    private static double EdgeFraction(double a, double b)
    {
        double denominator = b - a;
        // The result is the fraction along the edge from a toward b. For example, a = 0.25 and b =
        // 1 gives 0.25 / 0.75 = 1/3. Equal ends would divide by zero, so they fall back to the
        // midpoint. Clamping keeps the point on the edge when neither end crosses 0.5.
        return Math.Abs(denominator) < 1e-12 ? .5 : Math.Clamp((.5 - a) / denominator, 0d, 1d);
    }

    private static void Add(Span<MaterialBoundary2D> output, ref int count, Vec2D a, Vec2D b, MaterialBoundaryKind kind,
        double tl, double tr, double br, double bl, double step)
    {
        // Segments shorter than 1e-8 of the cell size are dropped. This happens when crossing
        // points coincide, such as at a corner that lies exactly on 0.5.
        if ((b - a).LengthSquared < step * step * 1e-16) return;

        // The negated bilinear density gradient is the outward material normal.
        double nx = -((tr + br) - (tl + bl)) / step;
        double ny = -((bl + br) - (tl + tr)) / step;
        var normal = new Vec2D(nx, ny).Normalized();
        // A flat density gradient gives no usable direction. In that case the normal is taken
        // perpendicular to the segment instead, so it depends on the a-to-b order chosen in
        // BuildCell.
        if (normal.LengthSquared < .5)
        {
            var tangent = b - a;
            normal = new Vec2D(tangent.Y, -tangent.X).Normalized();
        }
        output[count++] = new MaterialBoundary2D(a, b, normal, kind);
    }
}

internal sealed class MaterialCraterCut
{
    internal const double SampleSpacingMetres = .25d;
    private const int ChunkSamples = 256;
    private const int MaxCachedChunks = 1024;

    private readonly CelestialBody _body;
    private readonly double _sampleRad;
    private CraterTerrain? _sampled;
    private int _sampledCount;
    private Chunk? _last;
    private readonly object _gate = new();
    private Dictionary<long, Chunk> _chunks = new();

    internal MaterialCraterCut(CelestialBody body)
    {
        _body = body;
        // This is the angle in radians between samples that are 0.25 m apart along the surface.
        // Radii below 1 are treated as 1.
        _sampleRad = SampleSpacingMetres / Math.Max(body.Radius, 1d);
    }

    internal bool Any => _body.HasCraters;

    internal bool TryFloorRadius(double theta, out double radius)
    {
        radius = 0d;
        var craters = _body.CraterTerrainOrNull;
        if (craters == null || craters.Count == 0) return false;
        // Position is measured in sample units. The fractional part becomes the interpolation
        // weight between sample index and index + 1.
        double position = PositiveAngle(theta) / _sampleRad;
        if (!double.IsFinite(position)) return false;
        long index = (long)Math.Floor(position);
        // Each chunk covers 256 samples, so shifting right by 8 gives the chunk key. For example,
        // position 513.4 gives index 513, key 2 and local 1, and the result is Floors[1] + 0.4 *
        // (Floors[2] - Floors[1]).
        var chunk = ChunkFor(craters, index >> 8);
        int local = (int)(index - (chunk.Key << 8));
        double a = chunk.Floors[local], b = chunk.Floors[local + 1];
        // NaN marks a sample outside any crater depression. A query with either neighbour outside
        // a crater therefore reports no floor.
        if (double.IsNaN(a) || double.IsNaN(b)) return false;
        radius = a + (b - a) * (position - index);
        return true;
    }

    private Chunk ChunkFor(CraterTerrain craters, long key)
    {
        var last = Volatile.Read(ref _last);
        // The shortcut runs without the lock, so it reuses the last chunk only after checking that
        // it came from the same crater set with the same crater count.
        if (last != null && last.Key == key && ReferenceEquals(last.Source, craters) && last.Count == craters.Count)
            return last;

        Chunk chunk;
        lock (_gate)
        {
            // Cached chunks are discarded when the crater set instance or its count changes. The
            // whole dictionary is also dropped once 1024 chunks have piled up.
            if (!ReferenceEquals(_sampled, craters) || _sampledCount != craters.Count || _chunks.Count >= MaxCachedChunks)
            {
                _chunks = new Dictionary<long, Chunk>();
                _sampled = craters;
                _sampledCount = craters.Count;
            }
            if (!_chunks.TryGetValue(key, out chunk!))
            {
                chunk = Sample(craters, key);
                _chunks[key] = chunk;
            }
        }
        // The published chunk is complete, because Sample has filled it before it is stored or
        // returned.
        Volatile.Write(ref _last, chunk);
        return chunk;
    }

    private Chunk Sample(CraterTerrain craters, long key)
    {
        var chunk = new Chunk(craters, craters.Count, key);
        long first = key << 8;
        // The loop runs to 256 inclusive, so the extra 257th sample lets the last local index
        // interpolate without reading the next chunk.
        for (int i = 0; i <= ChunkSamples; i++)
        {
            double angle = (first + i) * _sampleRad;
            // Inside a depression, the stored floor is the body radius plus the height before
            // digging.
            chunk.Floors[i] = craters.CraterDepressionAt(angle) < 0d
                ? _body.Radius + craters.PreDigHeightAt(angle)
                : double.NaN;
        }
        return chunk;
    }

    private static double PositiveAngle(double angle)
    {
        // This maps any finite angle into the range 0 to 2π, so sample indices are never negative.
        angle %= Math.PI * 2d;
        return angle < 0d ? angle + Math.PI * 2d : angle;
    }

    private sealed class Chunk
    {
        internal readonly CraterTerrain Source;
        internal readonly int Count;
        internal readonly long Key;
        internal readonly double[] Floors = new double[ChunkSamples + 1];
        internal Chunk(CraterTerrain source, int count, long key) { Source = source; Count = count; Key = key; }
    }
}
/// <summary>
/// Holds a block of edited mask samples. X and Y are the block's coordinates, paired with sample
/// index and density arrays that must all be set at creation.
/// </summary>
public sealed class MaterialEditChunk2D
{
    public required int X { get; init; }
    public required int Y { get; init; }
    public required ushort[] SampleIndices { get; init; }
    public required byte[] Densities { get; init; }
}
