using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>The part's collider footprints as convex point rings, ready to be hit-tested in the part's own metre
/// space. Click selection asks how far a point lies from the part, so that a click beside a part can still grab it
/// (SPC-010.4).</summary>
public sealed class PartPickShape
{
    /// <summary>
    /// An empty shape has no regions, so Distance on it always returns PositiveInfinity and its
    /// bounds stay inverted (MinX +inf, MaxX -inf).
    /// </summary>
    public static readonly PartPickShape Empty = new(Array.Empty<Vec2D[]>());

    private readonly Vec2D[][] _regions;

    // Each region's bounding box, four doubles apiece (minX, minY, maxX, maxY), which Distance prunes by before
    // testing a region's edges.
    private readonly double[] _bounds;

    public PartPickShape(Vec2D[][] regions)
    {
        _regions = regions;
        _bounds = new double[regions.Length * 4];
        // The bounds start inverted so the first region's box replaces them. With no regions they
        // stay that way.
        MinX = MinY = double.PositiveInfinity;
        MaxX = MaxY = double.NegativeInfinity;
        for (var r = 0; r < regions.Length; r++)
        {
            // A ring with no points keeps an inverted box. Distance then finds it infinitely far
            // off and skips it.
            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            var points = regions[r];
            for (var i = 0; i < points.Length; i++)
            {
                minX = Math.Min(minX, points[i].X);
                minY = Math.Min(minY, points[i].Y);
                maxX = Math.Max(maxX, points[i].X);
                maxY = Math.Max(maxY, points[i].Y);
            }
            _bounds[r * 4]     = minX;
            _bounds[r * 4 + 1] = minY;
            _bounds[r * 4 + 2] = maxX;
            _bounds[r * 4 + 3] = maxY;
            MinX = Math.Min(MinX, minX);
            MinY = Math.Min(MinY, minY);
            MaxX = Math.Max(MaxX, maxX);
            MaxY = Math.Max(MaxY, maxY);
        }
    }

    /// <summary>The point rings, each convex (part-local metres).</summary>
    public IReadOnlyList<Vec2D[]> Regions => _regions;

    public bool IsEmpty => _regions.Length == 0;

    public double MinX { get; }

    public double MinY { get; }

    public double MaxX { get; }

    public double MaxY { get; }

    /// <summary>The distance from a point in the part's own space to the nearest region, or
    /// <see cref="double.PositiveInfinity"/> past <paramref name="maxDistance"/>. Regions are tested through their
    /// bounding boxes and skipped once a nearer one is already known. The scales convert the part's metres into the
    /// units the distance is measured in.</summary>
    public double Distance(Vec2D point, double scaleX, double scaleY, double maxDistance)
    {
        var best = double.PositiveInfinity;
        var bestSquared = maxDistance * maxDistance;
        for (var i = 0; i < _regions.Length; i++)
        {
            // How far the point lies outside the box along X, zero when within its X span, then
            // scaled. Example: box X 0..2, point X 3, scaleX 10 gives 10.
            var overX = Math.Max(0d, Math.Max(_bounds[i * 4] - point.X, point.X - _bounds[i * 4 + 2])) * scaleX;
            var overY = Math.Max(0d, Math.Max(_bounds[i * 4 + 1] - point.Y, point.Y - _bounds[i * 4 + 3])) * scaleY;
            var boxSquared = overX * overX + overY * overY;
            // The box distance never exceeds the ring's own distance. So a region whose box lies
            // past maxDistance, or no nearer than the best so far, cannot win.
            if (boxSquared > bestSquared || boxSquared >= best * best)
            {
                continue;
            }
            var region = _regions[i];
            // Containment is only tested when the point is inside the box. A point inside any ring
            // returns zero at once, since nothing can be nearer.
            if (boxSquared == 0d && ConvexContains(region, point))
            {
                return 0d;
            }
            // With a maxDistance of zero only containment counts, and edge distances are not
            // worked out.
            if (maxDistance <= 0d)
            {
                continue;
            }
            var distance = EdgeDistance(region, point, scaleX, scaleY);
            if (distance < best)
            {
                best = distance;
            }
        }
        // An edge can lie past maxDistance even when its box does not, so the result is checked
        // again here.
        return best <= maxDistance ? best : double.PositiveInfinity;
    }

    /// <summary>Whether a convex ring holds a point, boundary included: the point lies on the same side of every
    /// edge.</summary>
    internal static bool ConvexContains(Vec2D[] polygon, Vec2D p)
    {
        // Fewer than three points enclose no area, so a segment or lone point never contains a
        // point.
        if (polygon.Length < 3)
        {
            return false;
        }
        var sign = 0;
        for (var i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            var b = polygon[i + 1 == polygon.Length ? 0 : i + 1];
            var cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            // A point on an edge's line is skipped rather than counted as outside, which keeps
            // boundaries inside. The sign is taken from the first nonzero edge, so either winding
            // works.
            if (cross == 0d)
            {
                continue;
            }
            var s = cross > 0d ? 1 : -1;
            if (sign == 0)
            {
                sign = s;
            }
            else if (s != sign)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The scaled distance from a point in the part's own space to a ring's nearest edge.</summary>
    private static double EdgeDistance(Vec2D[] polygon, Vec2D p, double scaleX, double scaleY)
    {
        var best = double.PositiveInfinity;
        for (var i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            var b = polygon[i + 1 == polygon.Length ? 0 : i + 1];
            // Shifting by the point and then scaling puts the point at the origin. The distance
            // comes out in scaled units even when the X and Y scales differ.
            var distance = SegmentDistance(
                (a.X - p.X) * scaleX, (a.Y - p.Y) * scaleY,
                (b.X - p.X) * scaleX, (b.Y - p.Y) * scaleY);
            if (distance < best)
            {
                best = distance;
            }
        }
        return best;
    }

    /// <summary>The distance from the origin to a segment, its end points <paramref name="ax"/>,<paramref name="ay"/>
    /// and <paramref name="bx"/>,<paramref name="by"/>.</summary>
    internal static double SegmentDistance(double ax, double ay, double bx, double by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var lengthSquared = dx * dx + dy * dy;
        // Coincident end points would divide by zero, so t falls back to zero and the distance is
        // to a. Example: a (-1,2), b (1,2) gives t 0.5, nearest (0,2), distance 2.
        var t = lengthSquared <= 1.0e-24 ? 0d : Math.Clamp(-(ax * dx + ay * dy) / lengthSquared, 0d, 1d);
        var x = ax + dx * t;
        var y = ay + dy * t;
        return Math.Sqrt(x * x + y * y);
    }
}
