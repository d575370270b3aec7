using System;
using System.Collections.Generic;
using System.IO;
using Clipper2Lib;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// One side of an exposed material body boundary. <see cref="Normal"/> points into the material.
/// <see cref="Kind"/> carries the boundary's nature.
/// </summary>
public readonly struct MaterialBoundary2D(Vec2D a, Vec2D b, Vec2D normal, MaterialBoundaryKind kind)
{
    public Vec2D A { get; } = a;
    public Vec2D B { get; } = b;
    public Vec2D Normal { get; } = normal;
    public MaterialBoundaryKind Kind { get; } = kind;
}

/// <summary>
/// Orders a material's directed boundary segments into loops, then resamples and smooths the closed ones into a
/// regular boundary with consistently oriented normals, and triangulates such a boundary.
///
/// Segment endpoints are welded on a quantised grid: every endpoint is quantised to 1e-5 pixel, and a segment's
/// tip is joined to a segment whose tail lies in the same or a neighbouring cell. A walk that dead-ends is kept as
/// an open chain of the raw segments. Closed loops below a minimum perimeter are dropped and reported as
/// <see cref="DroppedRegion"/>s. The normal of an emitted segment is perpendicular(b - a), flipped when the
/// density field shows the material on the other side.
/// </summary>
public static class MaterialBoundaryChain
{
    /// <summary>
    /// All three are in pixels and are scaled by metres per pixel in Build. A smoothing of 0 makes
    /// SmoothClosed return its input unchanged.
    /// </summary>
    public const double DefaultSmoothingPixels = 0.0;
    public const double DefaultMaxDeviationPixels = 1.5;
    public const double DefaultVertexSpacingPixels = 0.6;

    /// <summary>
    /// A closed loop below this perimeter, in pixels, is dropped rather than emitted.
    /// </summary>
    private const double MinLoopPerimeterPixels = 6.0;

    /// <summary>
    /// Sample spacing, in pixels, ahead of smoothing.
    /// </summary>
    private const double PreSmoothSpacingPixels = 0.5;

    /// <summary>
    /// Triangulates the region a boundary chain encloses after a union with even-odd fill.
    /// </summary>
    /// <returns>The triangles of the region.</returns>
    public static MaterialTriangle2D[] Triangulate(MaterialBoundary2D[] chain, double metresPerPixel)
    {
        if (chain.Length == 0)
        {
            return [];
        }

        var paths = WaterMaterialBoundary.PathsFrom(chain);

        // The even-odd union resolves overlapping and nested loops into one region, so holes stay
        // holes when triangulated. The 4 is the decimal rounding precision.
        paths = Clipper.BooleanOp(ClipType.Union, paths, null, FillRule.EvenOdd, 4);

        var status = Clipper.Triangulate(paths, 4, out var triangles, false);
        if (status != TriangulateResult.success)
        {
            // A failure throws rather than returning a partial mesh.
            throw new InvalidDataException($"Material triangulation failed: {status}.");
        }

        var triangles2D = new MaterialTriangle2D[triangles.Count];
        for (var i = 0; i < triangles.Count; i++)
        {
            var t = triangles[i];
            triangles2D[i] = new MaterialTriangle2D(
                new Vec2D(t[0].x, t[0].y),
                new Vec2D(t[1].x, t[1].y),
                new Vec2D(t[2].x, t[2].y));
        }

        return triangles2D;
    }

    /// <summary>
    /// Triangulates the empty space inside a disc of <paramref name="radius"/> around the body's centre:
    /// the disc less the material that <paramref name="chain"/> bounds.
    /// </summary>
    public static MaterialTriangle2D[] TriangulateComplement(MaterialBoundary2D[] chain, double radius)
    {
        // A 256-gon whose edges touch the circle, so the whole disc is covered.
        const int sides = 256;
        double reach = radius / Math.Cos(Math.PI / sides);
        var disc = new PathD(sides);
        for (var i = 0; i < sides; i++)
        {
            double angle = 2 * Math.PI * i / sides;
            disc.Add(new PointD(reach * Math.Cos(angle), reach * Math.Sin(angle)));
        }
        var material = chain.Length == 0 ? new PathsD() : WaterMaterialBoundary.PathsFrom(chain);
        var empty = Clipper.BooleanOp(ClipType.Difference, new PathsD { disc }, material, FillRule.EvenOdd, 4);
        return empty.Count == 0 ? [] : Triangulate(WaterMaterialBoundary.BoundariesFrom(empty), 0);
    }

    /// <summary>
    /// Builds the regularised boundary of a material mask, using the mask's own chain settings where set and the
    /// defaults otherwise.
    /// </summary>
    public static MaterialBoundary2D[] Build(MaterialMask2D mask, out DroppedRegion[] dropped)
    {
        var boundary = MaterialContour2D.Build(mask);
        var metersPerPixel = mask.MetresPerPixel;
        var smoothingMeters = (mask.ChainSmoothingPixels ?? DefaultSmoothingPixels) * metersPerPixel;
        var maxDeviationMeters = (mask.ChainMaxDeviationPixels ?? DefaultMaxDeviationPixels) * metersPerPixel;
        // The spacing is floored at 1e-6 m so that ResampleClosed never divides by zero.
        var vertexSpacingMeters = Math.Max(
            1e-6,
            (mask.ChainVertexSpacingPixels ?? DefaultVertexSpacingPixels) * metersPerPixel);
        return Build(
            boundary,
            metersPerPixel,
            smoothingMeters,
            maxDeviationMeters,
            vertexSpacingMeters,
            p => mask.DensityAt(p.X, p.Y),
            out dropped);
    }

    /// <summary>
    /// Builds a regularised chain from raw boundary segments. Open chains keep their raw segments; closed loops
    /// below the minimum perimeter are dropped; every other closed loop is resampled, smoothed, resampled to the
    /// vertex spacing and emitted with normals recovered from <paramref name="rawDensity"/>.
    /// </summary>
    public static MaterialBoundary2D[] Build(
        MaterialBoundary2D[] rawSegments,
        double metresPerPixel,
        double smoothingMetres,
        double maxDeviationMetres,
        double vertexSpacingMetres,
        Func<Vec2D, double> rawDensity,
        out DroppedRegion[] dropped)
    {
        var loops = WeldLoops(rawSegments, metresPerPixel);
        var output = new List<MaterialBoundary2D>(rawSegments.Length);
        var droppedRegions = new List<DroppedRegion>();
        var minLoopPerimeter = MinLoopPerimeterPixels * metresPerPixel;
        foreach (var loop in loops)
        {
            if (!loop.Closed)
            {
                for (var i = 0; i + 1 < loop.Points.Count; i++)
                {
                    // An open chain has one more point than source indices, because its tip was
                    // appended. The loop therefore visits each source segment exactly once.
                    output.Add(rawSegments[loop.SourceIndices[i]]);
                }

                continue;
            }

            if (LoopPerimeter(loop.Points) < minLoopPerimeter)
            {
                droppedRegions.Add(DroppedLoopRegion(loop.Points, metresPerPixel, rawDensity));
                continue;
            }

            // The pre-smooth sampling is at most half a pixel, which is the spacing SmoothClosed
            // is told to assume.
            var dense = ResampleClosed(loop.Points, Math.Min(vertexSpacingMetres, 0.5 * metresPerPixel));
            var smooth = SmoothClosed(
                dense,
                smoothingMetres,
                maxDeviationMetres,
                0.5 * metresPerPixel);
            var sampled = ResampleClosed(smooth, vertexSpacingMetres);
            // A loop this degenerate is discarded silently and is not reported as dropped.
            if (sampled.Count < 3)
            {
                continue;
            }

            EmitLoop(sampled, rawDensity, metresPerPixel, output);
        }

        dropped = [.. droppedRegions];
        return [.. output];
    }

    /// <remarks>Orders the segments loop by loop; an open contour is an error.</remarks>
    internal static MaterialBoundary2D[] Order(MaterialBoundary2D[] segments, double spacing)
    {
        var loops = WeldLoops(segments, spacing);
        var output = new List<MaterialBoundary2D>(segments.Length);
        foreach (var loop in loops)
        {
            if (!loop.Closed)
            {
                // Unlike Build, ordering demands that every contour close.
                throw new InvalidDataException(
                    $"Water mask has an open contour: {loop.Points[0]} to {loop.Points[^1]} ({loop.Points.Count} points).");
            }

            foreach (var sourceIndex in loop.SourceIndices)
            {
                output.Add(segments[sourceIndex]);
            }
        }

        return [.. output];
    }

    /// <summary>
    /// Welds segment endpoints on a quantised grid, walks each into an ordered loop, and keeps every segment's own
    /// orientation. Chains join tip to tail; starts are indexed by quantised tail so the walk is a lookup. A walk
    /// that dead-ends — a tip nothing else begins, or one whose continuation is already used — is an open polyline.
    /// </summary>
    private static List<Loop> WeldLoops(MaterialBoundary2D[] segments, double metresPerPixel)
    {
        var loops = new List<Loop>();
        if (segments.Length == 0)
        {
            return loops;
        }

        // The weld tolerance is 1e-5 pixel. At 2 m per pixel, eps is 2e-5 m.
        var eps = metresPerPixel * 1e-5;
        var starts = new Dictionary<(long X, long Y), int>(segments.Length);
        for (var i = 0; i < segments.Length; i++)
        {
            var key = Quantise(segments[i].A, eps);
            // The first segment with a given tail wins. A later segment with the same tail is
            // never found as a continuation and can only seed its own walk.
            if (!starts.ContainsKey(key))
            {
                starts[key] = i;
            }
        }

        var used = new bool[segments.Length];
        for (var seedIndex = 0; seedIndex < segments.Length; seedIndex++)
        {
            if (used[seedIndex])
            {
                continue;
            }

            var loop = new Loop();
            var current = seedIndex;
            while (true)
            {
                used[current] = true;
                loop.Points.Add(segments[current].A);
                loop.SourceIndices.Add(current);
                // Reaching an already-used segment other than the seed leaves the chain open.
                // Reaching the seed closes it.
                if (!TryFindStart(starts, segments[current].B, eps, out var next) || (used[next] && next != seedIndex))
                {
                    // Blocked at this tip: an open chain.
                    loop.Points.Add(segments[current].B);
                    loop.Closed = false;
                    break;
                }

                if (next == seedIndex)
                {
                    loop.Closed = true;
                    break;
                }

                current = next;
            }

            loops.Add(loop);
        }

        return loops;
    }

    private static bool TryFindStart(
        Dictionary<(long X, long Y), int> starts,
        Vec2D point,
        double eps,
        out int index)
    {
        var (qx, qy) = Quantise(point, eps);
        // Searching the 3×3 neighbourhood joins endpoints that round into adjacent cells. The
        // first hit in scan order wins.
        for (long dy = -1; dy <= 1; dy++)
        {
            for (long dx = -1; dx <= 1; dx++)
            {
                if (starts.TryGetValue((qx + dx, qy + dy), out index))
                {
                    return true;
                }
            }
        }

        index = -1;
        return false;
    }

    private static (long X, long Y) Quantise(Vec2D p, double eps)
    {
        return ((long)Math.Round(p.X / eps), (long)Math.Round(p.Y / eps));
    }

    private sealed class Loop
    {
        public List<Vec2D> Points { get; } = [];
        public List<int> SourceIndices { get; } = [];
        public bool Closed;
    }

    /// <summary>
    /// A closed loop's perimeter, summed over the loop's own order.
    /// </summary>
    private static double LoopPerimeter(List<Vec2D> points)
    {
        var sum = 0.0;
        for (var i = 0; i < points.Count; i++)
        {
            // The modulo adds the closing edge from the last point back to the first.
            sum += (points[(i + 1) % points.Count] - points[i]).Length;
        }

        return sum;
    }

    private static DroppedRegion DroppedLoopRegion(
        List<Vec2D> points,
        double metersPerPixel,
        Func<Vec2D, double> rawDensity)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var centroid = Vec2D.Zero;
        foreach (var p in points)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
            centroid += p;
        }

        // This is the mean of the vertices, not the area centroid.
        centroid /= points.Count;
        // One pixel of margin past the tight bounding box.
        var pad = metersPerPixel;
        // The region takes the opposite of the raw density at its centroid, thresholded at 0.5.
        var density = rawDensity(centroid) >= 0.5 ? 0.0 : 1.0;

        return new DroppedRegion(
            minX - pad,
            minY - pad,
            maxX + pad,
            maxY + pad,
            density);
    }

    private static List<Vec2D> ResampleClosed(List<Vec2D> points, double spacing)
    {
        var perimeter = LoopPerimeter(points);
        // There are at least 8 samples. A perimeter of 10 at spacing 0.6 gives 17 samples, 0.588
        // apart.
        var count = Math.Max(8, (int)Math.Round(perimeter / spacing));
        var step = perimeter / count;
        var output = new List<Vec2D>(count);
        var segmentIndex = 0;
        var a = points[0];
        var b = points[1 % points.Count];
        var length = (b - a).Length;
        var travelled = 0.0;
        output.Add(points[0]);
        var needed = step;
        while (output.Count < count)
        {
            // needed carries the distance still owed across segment boundaries.
            var remaining = length - travelled;
            if (remaining >= needed)
            {
                travelled += needed;
                // Guards against a zero-length segment.
                var t = length > 1e-12 ? travelled / length : 0.0;
                output.Add(a + (b - a) * t);
                needed = step;
                continue;
            }

            needed -= remaining;
            segmentIndex++;
            // A floating-point shortfall can end the walk early, so the output can hold fewer than
            // count points.
            if (segmentIndex >= points.Count)
            {
                break;
            }

            a = points[segmentIndex];
            b = points[(segmentIndex + 1) % points.Count];
            length = (b - a).Length;
            travelled = 0.0;
        }

        return output;
    }

    private static List<Vec2D> SmoothClosed(
        List<Vec2D> points,
        double smoothingMeters,
        double maxDeviationMeters,
        double sampleSpacingMeters)
    {
        if (smoothingMeters <= 0.0 || points.Count < 8)
        {
            return points;
        }

        var smoothingSamples = smoothingMeters / sampleSpacingMeters;
        // One [1,2,1]/4 pass has a variance of 0.5 sample², so 2s² passes give a Gaussian of σ ≈ s
        // samples. A smoothing of 1 pixel at 0.5-pixel spacing gives s = 2 and 8 passes.
        var passes = (int)Math.Clamp(Math.Round(2.0 * smoothingSamples * smoothingSamples), 1.0, 64.0);
        var n = points.Count;
        var current = new Vec2D[n];
        var next = new Vec2D[n];
        points.CopyTo(current);
        for (var pass = 0; pass < passes; pass++)
        {
            for (var i = 0; i < n; i++)
            {
                var prev = current[(i - 1 + n) % n];
                var nextPoint = current[(i + 1) % n];
                next[i] = (prev + current[i] * 2.0 + nextPoint) * 0.25;
            }

            (current, next) = (next, current);
        }

        var output = new List<Vec2D>(n);
        var maxDeviationSq = maxDeviationMeters * maxDeviationMeters;
        for (var i = 0; i < n; i++)
        {
            var delta = current[i] - points[i];
            // A point that moved further than maxDeviation is pulled back onto that radius along
            // its own direction of travel.
            if (!(delta.LengthSquared > maxDeviationSq))
            {
                output.Add(current[i]);
                continue;
            }

            output.Add(points[i] + delta.Normalized() * maxDeviationMeters);
        }

        return output;
    }

    private static void EmitLoop(
        List<Vec2D> points,
        Func<Vec2D, double> rawDensity,
        double metresPerPixel,
        List<MaterialBoundary2D> output)
    {
        var n = points.Count;
        var towardCount = 0;
        var sampled = 0;
        // Roughly 8 edges, spread round the loop, vote on the orientation.
        var stride = Math.Max(1, n / 8);
        for (var i = 0; i < n; i += stride)
        {
            var a = points[i];
            var b = points[(i + 1) % n];
            var edge = b - a;
            if (edge.LengthSquared < 1e-18)
            {
                continue;
            }

            // (y, −x) is the edge turned a quarter clockwise.
            var normal = new Vec2D(edge.Y, -edge.X).Normalized();
            var mid = (a + b) * 0.5;
            // Probes one pixel out on either side of the edge midpoint.
            var towardMaterial = rawDensity(mid + normal * metresPerPixel);
            var awayFromMaterial = rawDensity(mid - normal * metresPerPixel);
            if (towardMaterial > awayFromMaterial)
            {
                towardCount++;
            }

            sampled++;
        }

        // One flip decision applies to the whole loop. A tie, or no usable sample, keeps the (y,
        // −x) orientation.
        var hasWinding = sampled > 0 && towardCount * 2 > sampled;
        for (var i = 0; i < n; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % n];
            var edge = b - a;
            // Degenerate edges are skipped, so a loop can emit fewer than n segments.
            if (edge.LengthSquared < 1e-18)
            {
                continue;
            }

            var normal = new Vec2D(edge.Y, -edge.X).Normalized();
            if (hasWinding)
            {
                normal = -normal;
            }

            output.Add(new MaterialBoundary2D(a, b, normal, MaterialBoundaryKind.Surface));
        }
    }

    /// <summary>
    /// The padded bounding box of a closed loop that was dropped for being too small, with the density that the
    /// region takes in place of the loop: 0 where the raw field at the loop's centroid is material, 1 otherwise.
    /// </summary>
    public readonly struct DroppedRegion(
        double minX,
        double minY,
        double maxX,
        double maxY,
        double density)
    {
        public double MinX { get; } = minX;
        public double MinY { get; } = minY;
        public double MaxX { get; } = maxX;
        public double MaxY { get; } = maxY;
        public double Density { get; } = density;

        /// <summary>
        /// Inclusive on all four sides.
        /// </summary>
        public bool Contains(Vec2D p) => p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;
    }
}
