/*
 * Measures the wet area, centroid, second moment and depth of one polygon or disc lying in the
 * band between a body's outer water limit and its inner limit, which is either the floor or
 * subtracted solid material. Measure first finds an angular range about a radial direction and
 * decides whether material or the terrain floor sets the inner limit. It then seeds a stack of
 * sectors and halves them adaptively. Each accepted sector is clipped by its side lines and chord
 * lines, and its moments are added into _sum. _sectors, _sum and the scratch buffers are instance
 * state that every call resets and reuses. RadialRange supplies the radial extent used to skip or
 * split a sector.
 */
namespace GarleZa.Core.Sim;

using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

internal sealed partial class WaterRadialClip
{
    private readonly Stack<Sector> _sectors = new();
    private (double Area, Vec2D First, double Moment) _sum;

    /// <summary>
    /// The part of a polygon (vertices relative to <paramref name="position"/>) or of a disc of
    /// <paramref name="radius"/> at <paramref name="centre"/> that lies between the water's inner
    /// and outer limits. The angular extent is cut into sectors of at most π/4 about the body
    /// centre; in each sector both limits are taken as chords and the sector is halved while a
    /// chord misses its limit at mid-sector by more than the tolerance where the shape reaches
    /// it. With material on, solid triangles are subtracted instead of the terrain floor. Centre
    /// and second moment are about the shape's own centroid, relative to position.
    /// </summary>
    private Result Measure(
        CelestialBody body,
        Vec2D position,
        ReadOnlySpan<Vec2D> polygon,
        Vec2D centre,
        double radius,
        double simTime,
        bool movingSurface,
        WaterSurfaceSampler? surface,
        bool openMaterialRegion)
    {
        Water? water = body.Water;
        bool circle = radius > 0.0;
        // A disc is signalled by a positive radius. A non-disc needs at least three vertices.
        if (water is null || !circle && polygon.Length < 3)
            return default;
        // The bound is the farthest vertex from the centre, starting at the radius. For a disc
        // with no vertices it is just the radius.
        double bound = radius;
        for (int i = 0; i < polygon.Length; i++)
            bound = Math.Max(bound, (polygon[i] - centre).Length);
        Vec2D shapeCentre = position + centre;
        double distance = shapeCentre.Length;
        // A sampler built here is centred on the shape's bearing with half-width
        // asin(bound/distance). Example: distance 1000 and bound 10 give about 0.01 rad. When the
        // body centre is within the bound, the half-width is π instead.
        WaterSurfaceSampler sampler = surface ?? new WaterSurfaceSampler(
            water, body.Radius, Math.Atan2(shapeCentre.Y, shapeCentre.X),
            distance > bound ? Math.Asin(bound / distance) : Math.PI, simTime);
        double reach = sampler.MaximumRadius;
        // Even the shape's nearest possible point is above the highest water radius, so the shape
        // is dry.
        if (distance - bound >= reach)
            return default;

        // Angular extent about `radial`.
        Vec2D radial;
        double left, right;
        if (circle)
        {
            // A disc exactly at the body centre has no bearing, so +x is used.
            radial = distance > 0.0 ? shapeCentre / distance : new Vec2D(1.0, 0.0);
            // Example: radius 5 at distance 10 gives π/6 on each side. A disc that covers the body
            // centre spans the full circle.
            double half = distance > radius ? Math.Asin(radius / distance) : Math.PI;
            (left, right) = (-half, half);
        }
        else
        {
            ReachRegion region = WaterReachRegion(polygon, position, reach, out Vec2D reachCentre, out _, out left, out right);
            if (region == ReachRegion.Empty)
                return default;
            Vec2D mean = reachCentre + position;
            // Only a bounded region takes its mean direction as the axis. A whole region spans ±π
            // about +x.
            radial = region == ReachRegion.Bounded && mean.Length > 0.0 ? mean / mean.Length : new Vec2D(1.0, 0.0);
            if (region == ReachRegion.Whole)
                (left, right) = (-Math.PI, Math.PI);
        }

        // Material: triangles of solid are subtracted; proven open water subtracts nothing and
        // proven rock holds none. Without a tiling near, the terrain floor decides.
        bool material = openMaterialRegion;
        MaterialTriangleIndex2D? index = null;
        int candidates = 0;
        MaterialField2D? field = body.MaterialField;
        if (!openMaterialRegion && field is { BaseMask: not null })
        {
            // When no solid boundary lies near the shape, it is either wholly in rock, which makes
            // it dry, or wholly in open water. In open water material is switched on with no
            // index, so nothing is subtracted.
            if (!_freeDiscs.MayHaveBoundaryWithin(field, shapeCentre, bound + BoundaryToleranceMetres))
            {
                if (field.IsSolidAt(shapeCentre))
                    return default;
                material = true;
            }
            else if (field.BaseFillIndexNear(shapeCentre, bound) is { } found)
            {
                material = true;
                index = found;
                Vec2D extent = new(bound, bound);
                // Query returns the full count. If that count exceeds the buffer, the buffer is
                // grown and the query is repeated so every candidate is stored.
                candidates = found.Query(shapeCentre - extent, shapeCentre + extent, _materialCandidates);
                if (candidates > _materialCandidates.Length)
                {
                    _materialCandidates = new int[candidates];
                    found.Query(shapeCentre - extent, shapeCentre + extent, _materialCandidates);
                }
            }
        }

        bool wide = bound > WideShapeMetres;
        // Wide shapes use a tolerance proportional to their size, never below the base tolerance.
        double tolerance = wide ? Math.Max(BoundaryToleranceMetres, bound * WideToleranceFraction) : BoundaryToleranceMetres;
        // A moving surface widens the tolerance to a share of the wave envelope.
        if (movingSurface)
            tolerance = Math.Max(tolerance, water.WaveEnvelopeMetres * WaveBandRelativeTolerance);
        int maximumDepth = wide ? WideSubdivisionDepth : MaximumSubdivisionDepth;
        double envelope = water.WaveEnvelopeMetres;
        double baseAngle = Math.Atan2(radial.Y, radial.X);
        // Planes are expressed relative to the disc centre for a disc, and relative to the vessel
        // position for a polygon, since polygon vertices are given relative to that position.
        Vec2D origin = circle ? shapeCentre : position;
        // The scratch buffers leave room for the vertices that clipping can add beyond the input
        // polygon.
        int buffer = polygon.Length + 8;
        if (_first.Length < buffer)
        {
            _first = new Vec2D[buffer];
            _second = new Vec2D[buffer];
            _solidFirst = new Vec2D[buffer];
            _solidSecond = new Vec2D[buffer];
        }

        double Outer(double angle) => OuterRadius(sampler, Wrap(baseAngle + angle), movingSurface, envelope);
        double Inner(double angle) => InnerRadius(body, sampler, Wrap(baseAngle + angle), movingSurface, material, envelope);

        // Example: a full range of 2π with sectors of at most π/4 gives 8 sectors. A narrow range
        // gives 1.
        int initial = Math.Max(1, (int)Math.Ceiling((right - left) / MaximumSectorAngle));
        double width = (right - left) / initial;
        _sectors.Clear();
        // Sectors are pushed from right to left so the leftmost sector is popped first.
        for (int i = initial - 1; i >= 0; i--)
        {
            double a = left + i * width, b = a + width;
            _sectors.Push(new Sector(a, b, Outer(a), Outer(b), Inner(a), Inner(b), 0));
        }

        _sum = default;
        Span<CircleHalfPlaneClip.Plane> planes = stackalloc CircleHalfPlaneClip.Plane[4];
        while (_sectors.Count > 0)
        {
            Sector sector = _sectors.Pop();
            Vec2D from = Direction(radial, sector.Left), to = Direction(radial, sector.Right);
            // The first side's direction is rotated forward and the second's backward, so both
            // normals face into the wedge between them.
            Vec2D fromNormal = new(-from.Y, from.X), toNormal = new(to.Y, -to.X);
            planes[0] = new CircleHalfPlaneClip.Plane(fromNormal, fromNormal.Dot(origin));
            planes[1] = new CircleHalfPlaneClip.Plane(toNormal, toNormal.Dot(origin));

            // Radial reach of the shape inside the sector's wedge.
            double nearest, farthest;
            int count = 0;
            if (circle)
                (nearest, farthest) = (Math.Max(0.0, distance - radius), distance + radius);
            else
            {
                polygon.CopyTo(_first);
                count = polygon.Length;
                // Only the two side planes are applied here, and the buffers are swapped so _first
                // holds the result. Fewer than three vertices means the shape misses this wedge.
                for (int p = 0; p < 2 && count >= 3; p++)
                {
                    count = Clip(_first.AsSpan(0, count), _second, planes[p].Normal, planes[p].Offset);
                    (_first, _second) = (_second, _first);
                }
                if (count < 3)
                    continue;
                (nearest, farthest) = RadialRange(_first.AsSpan(0, count), position);
            }

            double mid = (sector.Left + sector.Right) * 0.5, half = (sector.Right - sector.Left) * 0.5;
            // Each limit is sampled at mid-sector, and together with the two ends this brackets
            // its low and high.
            double seaMid = Outer(mid), floorMid = Inner(mid);
            double seaLow = Math.Min(seaMid, Math.Min(sector.SeaLeft, sector.SeaRight));
            double seaHigh = Math.Max(seaMid, Math.Max(sector.SeaLeft, sector.SeaRight));
            double floorLow = Math.Min(floorMid, Math.Min(sector.FloorLeft, sector.FloorRight));
            double floorHigh = Math.Max(floorMid, Math.Max(sector.FloorLeft, sector.FloorRight));
            // Wholly above the water or wholly inside the floor: nothing here.
            if (nearest >= seaHigh + tolerance || farthest <= floorLow - tolerance || seaHigh <= floorLow)
                continue;
            bool splitSea = nearest < seaHigh + tolerance && farthest > seaLow - tolerance
                && Math.Abs(seaMid - ChordRadius(sector.SeaLeft, sector.SeaRight, half)) > tolerance;
            // A floor radius of zero means this sector has no floor, so there is nothing to
            // refine.
            bool splitFloor = floorHigh > 0.0 && nearest < floorHigh + tolerance && farthest > floorLow - tolerance
                && Math.Abs(floorMid - ChordRadius(sector.FloorLeft, sector.FloorRight, half)) > tolerance;
            // At the depth cap the chords are accepted whatever their error.
            if ((splitSea || splitFloor) && sector.Depth < maximumDepth)
            {
                // The right half is pushed first so the left half is processed next, keeping the
                // left-to-right order.
                _sectors.Push(new Sector(mid, sector.Right, seaMid, sector.SeaRight, floorMid, sector.FloorRight, sector.Depth + 1));
                _sectors.Push(new Sector(sector.Left, mid, sector.SeaLeft, seaMid, sector.FloorLeft, floorMid, sector.Depth + 1));
                continue;
            }

            // The sea chord is always applied. A floor chord is added only when both ends have a
            // positive floor radius.
            planes[2] = ChordPlane(from * sector.SeaLeft - origin, to * sector.SeaRight - origin, true);
            int planeCount = 3;
            if (sector.FloorLeft > 0.0 && sector.FloorRight > 0.0)
                planes[planeCount++] = ChordPlane(from * sector.FloorLeft - origin, to * sector.FloorRight - origin, false);

            (double Area, Vec2D Centre, double SecondMoment) piece;
            ReadOnlySpan<Vec2D> pieceVertices = default;
            if (circle)
            {
                piece = CircleHalfPlaneClip.Measure(radius, planes[..planeCount]);
                // The clip result is relative to the disc centre, and adding the centre moves it
                // to position-relative.
                piece.Centre += centre;
            }
            else
            {
                // The remaining chord planes are applied to the polygon already clipped to the
                // wedge.
                for (int p = 2; p < planeCount && count >= 3; p++)
                {
                    count = Clip(_first.AsSpan(0, count), _second, planes[p].Normal, planes[p].Offset);
                    (_first, _second) = (_second, _first);
                }
                if (count < 3)
                    continue;
                pieceVertices = _first.AsSpan(0, count);
                piece = WaterDisplacement.Moments(pieceVertices);
            }
            if (piece.Area <= 0.0)
                continue;
            // Material is subtracted only when there is a triangle index with candidates. A disc
            // passes its clip planes and a polygon passes its vertices.
            if (index is not null && candidates > 0)
                piece = SubtractMaterial(
                    index, Math.Min(candidates, _materialCandidates.Length), origin, pieceVertices,
                    circle ? radius : 0.0, centre,
                    circle ? planes[..planeCount] : ReadOnlySpan<CircleHalfPlaneClip.Plane>.Empty, piece);
            _sum.Area += piece.Area;
            _sum.First += piece.Centre * piece.Area;
            // By the parallel-axis rule each piece adds its own second moment plus area times
            // squared centre distance, all about position.
            _sum.Moment += piece.SecondMoment + piece.Area * piece.Centre.LengthSquared;
        }

        if (_sum.Area <= 1e-10)
            return default;
        Vec2D wetCentre = _sum.First / _sum.Area;
        // Example for a disc: surface radius 1000, distance 1003 and radius 5 give a nearest point
        // at 998 and a depth of 2.
        double depth = circle
            ? Math.Max(0.0, sampler.SurfaceRadiusAt(Math.Atan2(shapeCentre.Y, shapeCentre.X)) - (distance - radius))
            : MaximumDepth(sampler, position, polygon);
        // Shifts the summed moment back to the wet centroid. It is clamped at zero against
        // rounding.
        return new Result(_sum.Area, wetCentre, Math.Max(0.0, _sum.Moment - _sum.Area * wetCentre.LengthSquared), depth);
    }

    /// <summary>
    /// Brings the angle into [-π, π].
    /// </summary>
    private static double Wrap(double angle) => Math.IEEERemainder(angle, Math.Tau);

    /// <summary>
    /// Nearest and farthest distance from the body centre of a convex piece given relative to
    /// <paramref name="position"/>: the farthest is a vertex, the nearest may lie along an edge.
    /// </summary>
    private static (double Nearest, double Farthest) RadialRange(ReadOnlySpan<Vec2D> piece, Vec2D position)
    {
        double nearest = double.PositiveInfinity, farthest = 0.0;
        bool positive = true, negative = true;
        Vec2D previous = position + piece[^1];
        for (int i = 0; i < piece.Length; i++)
        {
            Vec2D vertex = position + piece[i];
            Vec2D edge = vertex - previous;
            // The body centre is projected onto each edge and the projection is clamped to the
            // segment, giving that edge's nearest point.
            double t = Math.Clamp(-previous.Dot(edge) / Math.Max(edge.LengthSquared, 1e-20), 0.0, 1.0);
            nearest = Math.Min(nearest, (previous + edge * t).Length);
            farthest = Math.Max(farthest, vertex.Length);
            // The body centre lies inside a convex piece when it is on the same side of every edge.
            double side = edge.Cross(-previous);
            positive &= side >= 0.0;
            negative &= side <= 0.0;
            previous = vertex;
        }
        // When the piece contains the body centre, the nearest distance is 0. The farthest is
        // always a vertex.
        return (positive || negative ? 0.0 : nearest, farthest);
    }
}
