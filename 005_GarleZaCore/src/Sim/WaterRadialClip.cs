/*
 * Measures how much of a vessel shape, given as a polygon or a circle, lies in a body's water,
 * working in a frame centred on the body. Both public entry points forward to one shared Measure
 * call. A zero radius marks the polygon case, the same test SubtractMaterial uses. The helpers
 * classify a polygon against a disc about the body centre, give the water's outer and inner radii
 * at an angle, and remove material triangles from an already measured region using area-moment
 * arithmetic. The scratch arrays are instance fields that are reused and swapped, so calls on one
 * instance must not overlap.
 */
namespace GarleZa.Core.Sim;

using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

/// <summary>
/// The sea-side of a vessel's submerged cross-section.
/// </summary>
internal sealed partial class WaterRadialClip
{
    /// <summary>
    /// Passes a radius of zero, which selects the polygon path.
    /// </summary>
    internal Result MeasurePolygon(
        CelestialBody body,
        Vec2D position,
        ReadOnlySpan<Vec2D> polygon,
        Vec2D centre,
        double simTime,
        bool movingSurface = false,
        WaterSurfaceSampler? surface = null,
        bool openMaterialRegion = false)
        => Measure(body, position, polygon, centre, 0.0, simTime, movingSurface, surface, openMaterialRegion);

    /// <summary>
    /// Passes an empty polygon span, so only the centre and radius describe the shape.
    /// </summary>
    internal Result MeasureCircle(
        CelestialBody body,
        Vec2D position,
        Vec2D centre,
        double radius,
        double simTime,
        bool movingSurface = false,
        WaterSurfaceSampler? surface = null,
        bool openMaterialRegion = false)
        => Measure(
            body,
            position,
            ReadOnlySpan<Vec2D>.Empty,
            centre,
            radius,
            simTime,
            movingSurface,
            surface,
            openMaterialRegion);

    private const double BoundaryToleranceMetres = 0.001;
    private const double WaveBandRelativeTolerance = 0.05;
    private const int MaximumSubdivisionDepth = 16;
    /// <summary>
    /// MaximumSectorAngle is a quarter of pi, that is 45 degrees, and WideToleranceFraction is one
    /// part per million.
    /// </summary>
    private const double MaximumSectorAngle = Math.PI / 4.0;
    private const double WideShapeMetres = 15000.0;
    private const int WideSubdivisionDepth = 6;
    private const double WideToleranceFraction = 1.0 / 1_000_000.0;
    /// <summary>
    /// Scratch buffers with a starting length of 16. SubtractMaterial swaps _solidFirst and
    /// _solidSecond after each clip, so neither name keeps a fixed role.
    /// </summary>
    private Vec2D[] _first = new Vec2D[16];
    private Vec2D[] _second = new Vec2D[16];
    private Vec2D[] _solidFirst = new Vec2D[16];
    private Vec2D[] _solidSecond = new Vec2D[16];
    /// <summary>
    /// Holds index positions into a MaterialTriangleIndex2D; SubtractMaterial reads only the first
    /// candidateCount entries.
    /// </summary>
    private int[] _materialCandidates = new int[16];
    private readonly BoundaryFreeDiscs _freeDiscs = new();

    /// <summary>
    /// Whole means the body centre lies inside the polygon, or the clipped edges span at least pi
    /// about it. Empty means no edge reaches the disc. Bounded means the centre, bound and angles
    /// have been filled in.
    /// </summary>
    private enum ReachRegion
    {
        Whole,
        Empty,
        Bounded,
    }

    /// <summary>
    /// Makes two passes over the edges, which are closed by starting from the last vertex, so the
    /// polygon must not be empty. The first pass tests whether the origin is inside by ray-crossing
    /// parity and averages the endpoints of every edge clipped to the reach disc. The second pass
    /// measures the clipped endpoints' angles about the direction to that average. For example,
    /// with reach 10 and angles from -0.3 to 0.5, half is 0.4 and the arc term is 20·sin(0.2),
    /// about 3.97.
    /// </summary>
    private static ReachRegion WaterReachRegion(
        ReadOnlySpan<Vec2D> polygon,
        Vec2D position,
        double reach,
        out Vec2D centre,
        out double bound,
        out double left,
        out double right)
    {
        centre = default;
        bound = 0.0;
        left = double.PositiveInfinity;
        right = double.NegativeInfinity;

        bool contains = false;
        Vec2D sum = Vec2D.Zero;
        int points = 0;
        Vec2D previous = position + polygon[^1];
        for (int i = 0; i < polygon.Length; i++)
        {
            Vec2D vertex = position + polygon[i];
            // The edge straddles the X axis and crosses it at positive X, so the ray from the
            // origin along +X passes through it.
            if ((vertex.Y > 0.0) != (previous.Y > 0.0)
                && vertex.X + (previous.X - vertex.X) * (-vertex.Y / (previous.Y - vertex.Y)) > 0.0)
                contains = !contains;

            if (EdgeInsideDisc(previous, vertex, reach, out Vec2D from, out Vec2D to))
            {
                sum += from + to;
                points += 2;
            }

            previous = vertex;
        }

        if (contains)
            return ReachRegion.Whole;
        if (points == 0)
            return ReachRegion.Empty;

        centre = sum / points;
        // If the average lands exactly on the origin, +X is used as the reference direction to
        // avoid dividing by zero.
        Vec2D radial = centre.Length > 0.0 ? centre / centre.Length : new Vec2D(1.0, 0.0);
        previous = position + polygon[^1];
        double boundedPoints = 0.0;
        for (int i = 0; i < polygon.Length; i++)
        {
            Vec2D vertex = position + polygon[i];
            if (EdgeInsideDisc(previous, vertex, reach, out Vec2D from, out Vec2D to))
            {
                left = Math.Min(left, Math.Min(AngleAbout(radial, from), AngleAbout(radial, to)));
                right = Math.Max(right, Math.Max(AngleAbout(radial, from), AngleAbout(radial, to)));
                boundedPoints = Math.Max(
                    boundedPoints,
                    Math.Max((from - centre).Length, (to - centre).Length));
            }
            previous = vertex;
        }
        // A span of pi or more cannot be bounded on one side of the origin, so it is reported as
        // Whole.
        if (right - left >= Math.PI)
            return ReachRegion.Whole;

        double half = (right - left) * 0.5;
        Vec2D mid = Direction(radial, (left + right) * 0.5) * reach;
        // The bound covers the farthest clipped endpoint, and also the reach-circle arc between
        // the extreme angles. That arc lies within its midpoint's distance plus the chord from the
        // midpoint to an arc end.
        bound = Math.Max(boundedPoints, (mid - centre).Length + 2.0 * reach * Math.Sin(half * 0.5));
        // The centre is returned relative to position, while left and right stay relative to the
        // unshifted direction.
        centre -= position;
        return ReachRegion.Bounded;
    }

    /// <summary>
    /// Gives the signed angle from radial to point, in the range -pi to pi.
    /// </summary>
    private static double AngleAbout(Vec2D radial, Vec2D point)
        => Math.Atan2(radial.Cross(point), radial.Dot(point));

    /// <summary>
    /// Solves |a + t·delta|² = radius² for t and clamps the roots to [0, 1]. For example,
    /// a=(-20,0), b=(20,0) and radius 10 give linearTerm -0.5 and discriminant 0.0625. That yields
    /// t from 0.25 to 0.75, so from=(-10,0) and to=(10,0). A zero-length edge falls back to a
    /// point-in-disc test, with both outputs equal to a.
    /// </summary>
    private static bool EdgeInsideDisc(Vec2D a, Vec2D b, double radius, out Vec2D from, out Vec2D to)
    {
        from = a;
        to = b;
        Vec2D delta = b - a;
        double deltaSquared = delta.LengthSquared;
        double radiusSquared = radius * radius;
        if (deltaSquared <= 0.0)
            return a.LengthSquared <= radiusSquared;

        double linearTerm = a.Dot(delta) / deltaSquared;
        double discriminant = linearTerm * linearTerm - (a.LengthSquared - radiusSquared) / deltaSquared;
        if (discriminant < 0.0)
            return false;

        double square = Math.Sqrt(discriminant);
        double enter = Math.Max(0.0, -linearTerm - square);
        double leave = Math.Min(1.0, -linearTerm + square);
        if (enter > leave)
            return false;

        from = a + delta * enter;
        to = a + delta * leave;
        return true;
    }

    /// <summary>
    /// The water outer limit at water angle <paramref name="angle"/> (the sampled
    /// surface, or sea level plus the wave envelope when moving).
    /// </summary>
    private static double OuterRadius(
        in WaterSurfaceSampler surface,
        double angle,
        bool movingSurface,
        double envelope)
    {
        return movingSurface
            ? surface.SeaRadius + envelope * surface.CoverageAt(angle)
            : surface.SurfaceRadiusAt(angle);
    }

    /// <summary>
    /// The water inner limit: the solid surface (terrain included) at
    /// angle <paramref name="angle"/>, raised to the wave trough when moving.
    /// </summary>
    private static double InnerRadius(
        CelestialBody body,
        in WaterSurfaceSampler surface,
        double angle,
        bool movingSurface,
        bool material,
        double envelope)
    {
        // With material set, the solid floor drops to zero. Otherwise Max(0) keeps a negative
        // terrain height from placing it past the centre.
        double solid = material ? 0.0 : Math.Max(0.0, body.Radius + body.Terrain.HeightAt(angle, 0.0));
        return movingSurface
            ? Math.Max(solid, surface.SeaRadius - envelope * surface.CoverageAt(angle))
            : solid;
    }

    /// <summary>
    /// Converts the whole region into raw sums: area, first moment, and second moment about the
    /// origin via the parallel-axis shift. It subtracts each candidate triangle's overlap and
    /// converts back. Each overlap is subtracted on its own, so candidate triangles must not
    /// overlap or shared area is removed twice.
    /// </summary>
    private (double Area, Vec2D Centre, double SecondMoment) SubtractMaterial(
        MaterialTriangleIndex2D index,
        int candidateCount,
        Vec2D origin,
        ReadOnlySpan<Vec2D> polygon,
        double circleRadius,
        Vec2D circleCentre,
        ReadOnlySpan<CircleHalfPlaneClip.Plane> seaPlanes,
        (double Area, Vec2D Centre, double SecondMoment) whole)
    {
        double area = whole.Area;
        Vec2D first = whole.Centre * area;
        double moment = whole.SecondMoment + area * whole.Centre.LengthSquared;
        // Three triangle planes are appended after the sea planes in a seven-slot buffer, so
        // seaPlanes may hold at most four planes.
        Span<CircleHalfPlaneClip.Plane> triangle = stackalloc CircleHalfPlaneClip.Plane[7];
        seaPlanes.CopyTo(triangle);
        for (int j = 0; j < candidateCount; j++)
        {
            MaterialTriangle2D material = index.TriangleAt(_materialCandidates[j]);
            Vec2D a = material.A - origin;
            Vec2D b = material.B - origin;
            Vec2D c = material.C - origin;
            // The sign flips each edge normal toward the triangle's interior, whatever the winding
            // order.
            double orientation = (b - a).Cross(c - a) >= 0.0 ? 1.0 : -1.0;
            triangle[seaPlanes.Length] = TrianglePlane(a, b, orientation);
            triangle[seaPlanes.Length + 1] = TrianglePlane(b, c, orientation);
            triangle[seaPlanes.Length + 2] = TrianglePlane(c, a, orientation);

            (double Area, Vec2D Centre, double SecondMoment) piece;
            if (circleRadius > 0.0)
            {
                // The circle path clips against the sea planes and the triangle planes together.
                // The result is then shifted by circleCentre into the frame of the whole region.
                piece = CircleHalfPlaneClip.Measure(circleRadius, triangle[..(seaPlanes.Length + 3)]);
                piece.Centre += circleCentre;
            }
            else
            {
                polygon.CopyTo(_solidFirst);
                int pieceCount = polygon.Length;
                // The polygon path clips the polygon against the triangle's three edge planes
                // only.
                for (int plane = 0; plane < 3; plane++)
                {
                    CircleHalfPlaneClip.Plane edgePlane = triangle[seaPlanes.Length + plane];
                    pieceCount = Clip(_solidFirst.AsSpan(..pieceCount), _solidSecond, edgePlane.Normal, edgePlane.Offset);
                    (_solidFirst, _solidSecond) = (_solidSecond, _solidFirst);
                }
                piece = WaterDisplacement.Moments(_solidFirst.AsSpan(..pieceCount));
            }
            area -= piece.Area;
            first -= piece.Centre * piece.Area;
            moment -= piece.SecondMoment + piece.Area * piece.Centre.LengthSquared;
        }

        // A remainder at or below 1e-10 returns all zeros, which also avoids dividing by a
        // near-zero area.
        if (area <= 1e-10)
            return default;
        Vec2D centre = first / area;
        // The clamp absorbs rounding that would otherwise give a slightly negative moment.
        return (area, centre, Math.Max(0.0, moment - area * centre.LengthSquared));
    }

    /// <summary>
    /// The plane passes through a, with a normal perpendicular to a-to-b. For example, a=(0,0),
    /// b=(1,0) and orientation 1 give normal (0,1) and offset 0.
    /// </summary>
    private static CircleHalfPlaneClip.Plane TrianglePlane(Vec2D a, Vec2D b, double orientation)
    {
        Vec2D edge = (b - a).Normalized();
        Vec2D normal = new Vec2D(-edge.Y, edge.X) * orientation;
        return new CircleHalfPlaneClip.Plane(normal, -normal.Dot(a));
    }

    private static Vec2D Direction(Vec2D radial, double angle)
    {
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        return radial.Rotated(cos, sin);
    }

    private readonly record struct Sector(
        double Left,
        double Right,
        double SeaLeft,
        double SeaRight,
        double FloorLeft,
        double FloorRight,
        int Depth);

    /// <summary>
    /// Multiplies the harmonic mean of the two radii by cos(halfAngle). For example, both radii 100
    /// and halfAngle 0.1 give about 99.5. The result is zero when the radii sum to zero or less.
    /// </summary>
    private static double ChordRadius(double left, double right, double halfAngle)
    {
        return left + right > 0.0
            ? 2.0 * left * right / (left + right) * Math.Cos(halfAngle)
            : 0.0;
    }

    internal readonly record struct Result(
        double Area,
        Vec2D Centre,
        double SecondMoment,
        double Depth);

    /// <summary>
    /// keepInside selects the left-hand normal of the left-to-right direction, and otherwise the
    /// opposite one. The offset puts the line through left.
    /// </summary>
    private static CircleHalfPlaneClip.Plane ChordPlane(
        Vec2D left,
        Vec2D right,
        bool keepInside)
    {
        Vec2D tangent = (right - left).Normalized();
        Vec2D inwardNormal = keepInside
            ? new Vec2D(-tangent.Y, tangent.X)
            : new Vec2D(tangent.Y, -tangent.X);
        return new CircleHalfPlaneClip.Plane(inwardNormal, -inwardNormal.Dot(left));
    }

    /// <summary>
    /// Returns the number of vertices written to output.
    /// </summary>
    private static int Clip(ReadOnlySpan<Vec2D> input, Span<Vec2D> output, Vec2D normal, double offset)
        => ConvexPolygonClip.HalfPlane(input, output, normal, offset);

    /// <summary>
    /// Maximum depth below the water surface over the point of each polygon edge
    /// nearest the body centre.
    /// </summary>
    internal static double MaximumDepth(
        in WaterSurfaceSampler surface,
        Vec2D position,
        ReadOnlySpan<Vec2D> polygon)
    {
        double maximum = 0.0;
        Vec2D previous = polygon[^1];
        Vec2D first = Vec2D.Zero;
        Vec2D last = Vec2D.Zero;
        for (int i = 0; i < polygon.Length; i++)
        {
            Vec2D vertex = polygon[i];
            Vec2D edge = vertex - previous;
            // Finds the clamped parameter of the point on the edge nearest the body centre; the
            // 1e-20 floor guards zero-length edges.
            double parameter = Math.Clamp(-(position + previous).Dot(edge) / Math.Max(edge.LengthSquared, 1e-20), 0.0, 1.0);
            Vec2D point = previous + edge * parameter;
            Vec2D imagePoint = position + point;
            previous = vertex;
            // Skip points identical to the last or the first measured point.
            if (i > 0
                && (SameDepthPoint(imagePoint, last) || SameDepthPoint(imagePoint, first)))
                continue;
            // The first point is recorded only at index zero, which the skip test never rejects.
            if (i == 0)
                first = imagePoint;
            last = imagePoint;
            double radius = imagePoint.Length;
            // The highest surface radius minus this point's radius is an upper bound on its depth.
            // If that cannot beat the current maximum, the surface sample is skipped.
            if (surface.MaximumRadius - radius <= maximum)
                continue;
            maximum = Math.Max(
                maximum,
                surface.SurfaceRadiusAt(Math.Atan2(imagePoint.Y, imagePoint.X)) - radius);
        }
        return maximum;
    }

    /// <summary>
    /// Compares bit patterns, so -0.0 and 0.0 count as different while equal NaN patterns match.
    /// </summary>
    private static bool SameDepthPoint(Vec2D a, Vec2D b)
        => BitConverter.DoubleToInt64Bits(a.X) == BitConverter.DoubleToInt64Bits(b.X)
            && BitConverter.DoubleToInt64Bits(a.Y) == BitConverter.DoubleToInt64Bits(b.Y);
}
