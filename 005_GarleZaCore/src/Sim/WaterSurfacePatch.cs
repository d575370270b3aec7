/*
 * Builds a polyline of water-surface samples for one vessel, spanning the angular cone its bound
 * subtends from the body centre. The samples are stored in a local frame: x runs along the tangent
 * and y along the radial from the vessel's position. Prepare must run first; it fills the shared
 * sample buffer, height range and frame vectors. Small bounds get closed-form samples spaced to
 * meet a sagitta tolerance, and larger bounds read grid radii at the given time. TryMaximumDepth
 * intersects rays from the centre through polygon edge points with that polyline, and
 * ClassifyBounds gives an above, below or straddling verdict from the height range alone.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// The water-height patch spanning one vessel's sampling cone. Large hulls sample the water grid
/// at the simulation time; smaller ones sample the analytic surface directly.
/// </summary>
internal sealed partial class WaterSurfacePatch
{
    /// <summary>
    /// Largest allowed gap between a chord and the curved surface it replaces; it sets the analytic
    /// sample spacing.
    /// </summary>
    internal const double SurfaceToleranceMetres = 0.00025;
    private const double LargeHullBoundMetres = 250.0;
    private const int MaximumSegments = 4096;
    private const int MaximumGridNodes = 8192;
    private const double MaximumReach = 0.25;   // about 14 degrees
    /// <summary>
    /// Samples ordered from the −reach edge to the +reach edge; the buffer grows but never shrinks,
    /// so only the first _count entries are current.
    /// </summary>
    private Vec2D[] _surface = new Vec2D[16];
    private Vec2D[] _polygon = new Vec2D[16];
    private readonly WaterSurfaceGrid _grid = new();
    /// <summary>
    /// Grid radius scratch, one entry per node, read back when building local points.
    /// </summary>
    private double[] _radii = new double[16];
    private int _count;
    private Vec2D _radial;
    private Vec2D _tangent;
    private double _minimumHeight;
    private double _maximumHeight;
    private double _originRadius;
    private bool _depthUsable;
    private double _angularReach;
    /// <summary>
    /// Converts an angle offset from −reach into a sample index; 21 samples over reach 0.01 give 20
    /// / 0.02 = 1000 per radian.
    /// </summary>
    private double _angleToIndex;
    private double _maximumDepthScale;
    private double _depthRounding;

    internal bool Prepare(Water water, in WaterSurfaceSampler sampler, Vec2D position, double bound, double simTime = 0.0)
    {
        // Cleared first, so any false return leaves an empty patch that TryMaximumDepth refuses.
        _count = 0;
        _depthUsable = false;
        if (bound > LargeHullBoundMetres)
            return PrepareGridded(water, sampler, position, bound, simTime);

        double amplitude = sampler.ConstantWaveAmplitude;
        double distance = position.Length;
        if (!double.IsFinite(amplitude))
            return false;
        // Lowest radius the constant wave reaches; measuring asin(bound/offset) against it gives
        // the widest cone.
        double offset = sampler.SeaRadius - amplitude;
        if (offset <= bound || distance <= bound || bound <= 0.0)
            return false;
        double reach = Math.Asin(bound / offset);
        if (reach > MaximumReach)
            return false;
        double contactSlope = sampler.ConstantSlopePerRadian;
        double denominator = offset * Math.Cos(reach) - contactSlope * Math.Sin(reach);
        if (denominator <= 0.0)
            return false;
        double contactVariation = ((sampler.SeaRadius + amplitude) * Math.Sin(reach) + contactSlope) / denominator;
        double curvatureBound = sampler.SeaRadius + amplitude + 2.0 * contactSlope + sampler.ConstantCurvaturePerRadian2;
        // Sagitta rule: a chord of angle h over curvature k strays by about k·h²/8, so h =
        // sqrt(8·tol/k), with k widened by the contact variation term.
        double angularStep = Math.Sqrt(8.0 * SurfaceToleranceMetres / (curvatureBound * Math.Sqrt(1.0 + contactVariation * contactVariation)));
        // With reach 0.01 and step 0.001, this asks for 20 segments, giving 21 samples.
        double requested = Math.Ceiling(2.0 * reach / angularStep);
        if (!double.IsFinite(requested) || requested > MaximumSegments)
            return false;
        _count = Math.Max(1, (int)requested) + 1;
        if (_surface.Length < _count)
            Array.Resize(ref _surface, _count);

        _radial = position / distance;
        _tangent = new Vec2D(-_radial.Y, _radial.X);
        _originRadius = distance;
        _angularReach = reach;
        _angleToIndex = (_count - 1) / (2.0 * reach);
        // Bound on 1/cos of any in-cone angle, raised one ulp so the depth shortcut never
        // underestimates.
        _maximumDepthScale = Math.BitIncrement(1.0 / Math.Cos(reach));
        _depthRounding = 16.0 * (Math.BitIncrement(distance) - distance);
        // Only this path enables depth queries; the gridded path leaves this false.
        _depthUsable = (Math.Cos(reach) - contactVariation * Math.Sin(reach)) >= 0.5;

        double angle = Math.Atan2(position.Y, position.X);
        _minimumHeight = double.PositiveInfinity;
        _maximumHeight = double.NegativeInfinity;
        for (int i = 0; i < _count; i++)
        {
            double delta = reach * (2.0 * i / (_count - 1) - 1.0);
            double radius = sampler.SurfaceRadiusAt(angle + delta);
            double half = Math.Sin(delta * 0.5);
            // y uses r − 2r·sin²(δ/2), equal to r·cos δ without cancellation for small δ, minus
            // the vessel's own radius.
            Vec2D point = new(radius * Math.Sin(delta), radius - distance - 2.0 * radius * half * half);
            _surface[i] = point;
            _minimumHeight = Math.Min(_minimumHeight, point.Y);
            _maximumHeight = Math.Max(_maximumHeight, point.Y);
        }
        return true;
    }

    private bool PrepareGridded(Water water, in WaterSurfaceSampler sampler,
                                Vec2D position, double bound, double simTime)
    {
        double distance = position.Length;
        double offset = sampler.SeaRadius - water.WaveEnvelopeMetres;
        if (offset <= bound || distance <= bound || bound <= 0.0)
            return false;
        double reach = Math.Asin(bound / offset);
        if (reach > MaximumReach || !_grid.Configure(water, sampler.SeaRadius))
            return false;
        double step = _grid.Step;
        double angle = Math.Atan2(position.Y, position.X);
        double low = angle - reach, high = angle + reach;
        // Floor and ceiling widen the range to whole grid nodes, so the nodes cover the full cone.
        long first = (long)Math.Floor(low / step);
        long last = (long)Math.Ceiling(high / step);
        long count = last - first + 1L;
        // Fewer than two nodes form no segment; the cap bounds both buffers.
        if (count < 2L || count > MaximumGridNodes)
            return false;
        _count = (int)count;
        if (_surface.Length < _count) Array.Resize(ref _surface, _count);
        if (_radii.Length < _count) Array.Resize(ref _radii, _count);
        _grid.Fill(first, _radii.AsSpan(0, _count), simTime);

        _radial = position / distance;
        _tangent = new Vec2D(-_radial.Y, _radial.X);
        _minimumHeight = double.PositiveInfinity;
        _maximumHeight = double.NegativeInfinity;

        // Advance the sine and cosine of the node angle and of its half by rotation, so each
        // node needs no transcendental calls.
        double baseAngle = first * step - angle;
        // The first node's angle relative to the vessel direction, at or below −reach.
        double sine = Math.Sin(baseAngle), cosine = Math.Cos(baseAngle);
        double half = Math.Sin(baseAngle * 0.5), halfCosine = Math.Cos(baseAngle * 0.5);
        double stepSine = Math.Sin(step), stepCosine = Math.Cos(step);
        double stepHalf = Math.Sin(step * 0.5), stepHalfCosine = Math.Cos(step * 0.5);
        for (int i = 0; i < _count; i++)
        {
            double radius = _radii[i];
            Vec2D point = new(radius * sine, radius - distance - 2.0 * radius * half * half);
            _surface[i] = point;
            if (point.Y < _minimumHeight) _minimumHeight = point.Y;
            if (point.Y > _maximumHeight) _maximumHeight = point.Y;
            // Angle-addition formulas rotate sine and cosine by one step, so rounding error
            // accumulates from node to node.
            double nextSine = sine * stepCosine + cosine * stepSine;
            cosine = cosine * stepCosine - sine * stepSine;
            sine = nextSine;
            double nextHalf = half * stepHalfCosine + halfCosine * stepHalf;
            halfCosine = halfCosine * stepHalfCosine - half * stepHalf;
            half = nextHalf;
        }
        return true;
    }

    /// <summary>Greatest signed distance above the folded local water surface.</summary>
    internal bool TryMaximumDepth(Vec2D position, ReadOnlySpan<Vec2D> polygon, out double depth)
    {
        depth = 0.0;
        // Gridded patches never set _depthUsable, so they return false here.
        if (!_depthUsable || _count < 2 || polygon.Length < 3)
            return false;

        Vec2D previous = polygon[^1];
        Vec2D start = Vec2D.Zero, end = Vec2D.Zero;
        for (int v = 0; v < polygon.Length; v++)
        {
            Vec2D next = polygon[v], edge = next - previous;
            // Clamped projection of −position onto the edge, giving the edge point nearest
            // −position as the candidate origin.
            Vec2D origin = previous + edge * Math.Clamp(-(position + previous).Dot(edge) /
                                                        Math.Max(edge.LengthSquared, 1e-20), 0.0, 1.0);
            previous = next;
            // Skips an origin equal to the last one or to the first, as when neighbouring edges
            // share their nearest vertex.
            if (v > 0 && (origin.Equals(end) || origin.Equals(start)))
                continue;
            if (v == 0) start = origin;
            end = origin;

            double vertical = origin.Dot(_radial);
            double radius = _originRadius + vertical;
            if (radius <= 0.0) return false;
            // Tangent of the origin's angle from the vessel radial, seen from the centre.
            double slope = origin.Dot(_tangent) / radius;

            // Reject origins outside the sampled cone.
            double topX = _surface[0].X, topY = _surface[0].Y;
            double lowX = _surface[_count - 1].X, lowY = _surface[_count - 1].Y;
            // The origin's angle must lie between those of the first and last samples, or no
            // segment brackets its ray.
            if (topX > slope * (_originRadius + topY) || lowX < slope * (_originRadius + lowY))
                return false;

            // Skip origins whose depth bound cannot exceed the current maximum.
            if ((_maximumHeight - vertical) * _maximumDepthScale + _depthRounding <= depth)
                continue;

            // Start from a series estimate of the arctangent, then walk to the bracketing segment.
            int segment = Math.Clamp((int)((slope * (1.0 - slope * slope / 3.0) + _angularReach) * _angleToIndex),
                                     0, _count - 2);
            // slope − slope³/3 approximates atan(slope); the walks then leave p before the ray and
            // q past it.
            while (segment > 0 && _surface[segment].X > slope * (_originRadius + _surface[segment].Y))
                segment--;
            while (segment < _count - 2)
            {
                Vec2D candidate = _surface[segment + 1];
                if (candidate.X > slope * (_originRadius + candidate.Y)) break;
                segment++;
            }
            Vec2D p = _surface[segment], q = _surface[segment + 1];
            double denominator = q.X - p.X - slope * (q.Y - p.Y);
            if (denominator <= 0.0) return false;
            // Solves for p + t(q−p) on the ray x = slope·(R + y). With R 9, p (0,1), q (2,1) and
            // slope 0.1, t = 1/2 = 0.5 and external = 1.
            double parameter = Math.Clamp((slope * (_originRadius + p.Y) - p.X) / denominator, 0.0, 1.0);
            double external = p.Y + (q.Y - p.Y) * parameter;
            // Scaling by sqrt(1+slope²), the secant of the angle, measures the gap along the ray;
            // depth starts at zero, so only origins below the surface raise it.
            depth = Math.Max(depth, (external - vertical) * Math.Sqrt(1.0 + slope * slope));
        }
        return true;
    }

    /// <summary>
    /// Classifies a rotated box against the patch: 1 when it lies wholly above the highest surface
    /// sample, 2 when wholly below the lowest, and 0 when it straddles or leaves the patch sideways.
    /// </summary>
    internal byte ClassifyBounds(Vec2D centre, Vec2D extent, double c, double s, double rounding)
    {
        // Rotating by (c, −s) expresses the patch axes in the box's frame, where extent is
        // axis-aligned.
        Vec2D radial = _radial.Rotated(c, -s);
        Vec2D tangent = _tangent.Rotated(c, -s);

        {
            double slope = centre.Dot(tangent);
            // Half-width of the box projected on the tangent, plus rounding; the box must fit
            // between the first and last sample x.
            double span = Math.Abs(tangent.X) * extent.X + Math.Abs(tangent.Y) * extent.Y +
                          rounding;
            if (slope - span < _surface[0].X || slope + span > _surface[_count - 1].X)
                return 0;
        }
        {
            double vertical = centre.Dot(radial);
            double span = Math.Abs(radial.X) * extent.X + Math.Abs(radial.Y) * extent.Y + rounding;
            if (vertical - span >= _maximumHeight) return 1;
            if (vertical + span <= _minimumHeight) return 2;
        }
        return 0;
    }

    private int SegmentAt(double x)
    {
        // Binary search for the last segment whose start does not exceed x.
        int low = 0, high = _count - 2;
        while (low < high)
        {
            // Taking the upper middle keeps the loop from stalling when high = low + 1. For x
            // values −2, −1, 0, 1, 2 and x 0.5, the search ends at segment 2; an x below every
            // start yields 0.
            int mid = (low + high + 1) / 2;
            if (_surface[mid].X > x) high = mid - 1;
            else low = mid;
        }
        return low;
    }

    /// <summary>
    /// Linear interpolation at x; a and b must have different x.
    /// </summary>
    private static double Height(Vec2D a, Vec2D b, double x) =>
        a.Y + (b.Y - a.Y) * ((x - a.X) / (b.X - a.X));

    private static void AddCrossing(double a, double b, Span<double> cuts, ref int count)
    {
        // Ends of the same sign have no crossing, with zero counted as non-positive.
        if ((a > 0.0) == (b > 0.0)) return;
        // Zero of the line from a at 0 to b at 1; a 3 and b −1 give 0.75. Only strictly interior
        // values are appended, so cuts needs room for them.
        double value = a / (a - b);
        if (value > 0.0 && value < 1.0) cuts[count++] = value;
    }
}
