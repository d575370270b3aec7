/*
 * Simulates a 33-point strand between a fixed origin and the chord end, for drawing only. Advance
 * pins both ends and re-seeds a straight line whenever the rope is or was taut. Otherwise it runs
 * fixed 1/60 s steps from an accumulated time budget: a damped Verlet move under the given
 * acceleration, then repeated passes of segment-length constraints followed by hull and floor
 * collision. Collide pushes interior points out of the vessels' polygons. Reset forces a re-seed
 * on the next Advance.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Visual elastic curve between joined rope-segment ends. It is cosmetic only:
/// the strand draws the slack/taut curve, relaxed with PBD at a fixed simulation
/// step independent of display rate against the vessels' collision polygons and
/// a floor line.
/// </summary>
public sealed class RopeStrand
{
    public const int PointCount = 33;
    const int ConstraintPasses = 10;
    const int MaxSteps = 8;
    const double StepSeconds = 1.0 / 60.0;
    const double VelocityRetention = 0.985;
    /// <summary>
    /// Gap kept between points and both the floor and hull edges.
    /// </summary>
    const double FloorClearance = 0.016;
    /// <summary>
    /// Polygons beyond this index in a hull are never tested.
    /// </summary>
    const int MaxContactPolygons = 64;

    readonly Vec2D[] _points = new Vec2D[PointCount];
    readonly Vec2D[] _previous = new Vec2D[PointCount];
    bool _initialized;
    /// <summary>
    /// Makes the first slack call after a taut one re-seed from a straight line.
    /// </summary>
    bool _wasTaut;
    double _remainder;

    public ReadOnlySpan<Vec2D> Points => _points;

    public void Reset()
    {
        _initialized = false;
        _remainder = 0;
    }

    /// <summary>Advance the strand by dt seconds. The strand runs from the origin
    /// to the chord; its points collide with the given hull polygons and are kept
    /// above the floor at floorDistance along down.</summary>
    public void Advance(Vec2D chord, double length, Vec2D acceleration, Vec2D down,
        double floorDistance, double dt, List<VesselCollisionGeometry.WorldPolygon>? hullA = null,
        List<VesselCollisionGeometry.WorldPolygon>? hullB = null)
    {
        // Non-finite input, a non-positive length or a negative dt leaves the strand untouched.
        if (!double.IsFinite(chord.LengthSquared) || !double.IsFinite(length) || length <= 0
            || !double.IsFinite(acceleration.LengthSquared) || !double.IsFinite(dt) || dt < 0)
            return;

        const int count = PointCount;
        double span = chord.Length;
        // Taut means the rope length exceeds the chord by no more than 1e-3.
        bool taut = length <= span + 1e-3;
        if (!_initialized || taut || _wasTaut)
        {
            for (int i = 0; i < count; i++)
            {
                double t = i / (double)(count - 1);
                // A slack re-seed adds a small sine bulge in x, 0.01 at the middle, so the points
                // start out non-collinear.
                double arch = length > span + 1e-3 ? Math.Sin(t * Math.PI) * 0.01 : 0;
                _previous[i] = _points[i] = chord * t + new Vec2D(arch, 0);
            }
            _initialized = true;
        }
        _points[0] = Vec2D.Zero; _points[count - 1] = chord;
        _wasTaut = taut;
        if (taut)
        {
            // A taut rope is drawn straight; once slack returns, the strand
            // re-seeds from this straight state.
            _remainder = 0;
            return;
        }
        // At most 8 steps are banked, so dt 0.5 runs 8 steps and discards the rest; dt 0.025 from
        // an empty remainder runs one step and carries about 0.0083 s. The 1e-12 slack stops
        // rounding from skipping a due step.
        _remainder = Math.Min(_remainder + dt, MaxSteps * StepSeconds);
        double segment = length / (count - 1);
        while (_remainder >= StepSeconds - 1e-12)
        {
            _remainder -= StepSeconds;
            // Velocity is the last displacement kept at 98.5 percent, plus acceleration times the
            // step squared; the pinned ends are never moved.
            for (int i = 1; i < count - 1; i++)
            {
                var current = _points[i]; var motion = (current - _previous[i]) * VelocityRetention;
                _points[i] += motion + acceleration * (StepSeconds * StepSeconds);
                _previous[i] = current;
            }
            for (int iteration = 0; iteration < ConstraintPasses; iteration++)
            {
                // Alternate the Gauss-Seidel sweep direction on each pass.
                for (int pair = 0; pair < count - 1; pair++)
                {
                    int a = (iteration & 1) == 0 ? pair : count - 2 - pair;
                    var delta = _points[a + 1] - _points[a];
                    double d = delta.Length;
                    // Coincident points get a fixed ±x direction alternating by index, so the
                    // correction still separates them.
                    var scale = d > 1e-9 ? delta / d
                        : new Vec2D((a & 1) == 0 ? 1 : -1, 0);
                    var correction = scale * (d - segment);
                    // An end point has zero weight, so the whole correction goes to its interior
                    // neighbour; two interior points share it equally.
                    double wa = a == 0 ? 0 : 1, wb = a == count - 2 ? 0 : 1;
                    _points[a] += correction * (wa / (wa + wb));
                    _points[a + 1] -= correction * (wb / (wa + wb));
                }
                for (int i = 1; i < count - 1; i++)
                {
                    Collide(i, hullA); Collide(i, hullB);
                    // Penetration turns positive once a point is within FloorClearance of the
                    // floor plane: with down (0, 1) and floorDistance 2, a point at y 2.0 is moved
                    // to 1.984.
                    double penetration = _points[i].Dot(down) - floorDistance + FloorClearance;
                    if (penetration <= 0) continue;
                    _points[i] -= down * penetration;
                    var motion = _points[i] - _previous[i];
                    // Rewriting _previous removes the velocity along down and keeps 70 percent of
                    // the sliding part, acting as friction.
                    _previous[i] = _points[i] - (motion - down * motion.Dot(down)) * 0.7;
                }
            }
        }
    }

    void Collide(int index, List<VesselCollisionGeometry.WorldPolygon>? hull)
    {
        if (hull is null) return;
        const double clearance = FloorClearance;
        for (int polygonIndex = 0; polygonIndex < Math.Min(hull.Count, MaxContactPolygons); polygonIndex++)
        {
            var polygon = hull[polygonIndex];
            var point = _points[index];
            // A bounding box padded by the clearance rejects distant polygons before the edge
            // loop.
            if (point.X < polygon.MinX - clearance || point.X > polygon.MaxX + clearance
                || point.Y < polygon.MinY - clearance || point.Y > polygon.MaxY + clearance)
                continue;
            var vertices = polygon.Vertices;
            bool inside = false;
            var closest = Vec2D.Zero;
            double closestDistanceSq = double.PositiveInfinity;
            for (int vertexIndex = 0; vertexIndex < vertices.Length; vertexIndex++)
            {
                var a = vertices[vertexIndex];
                var b = vertices[(vertexIndex + 1) % vertices.Length];
                var edge = b - a;
                double t = edge.LengthSquared > 1e-12
                    ? Math.Clamp((point - a).Dot(edge) / edge.LengthSquared, 0, 1) : 0;
                var projection = a + edge * t;
                double distanceSq = (point - projection).LengthSquared;
                if (distanceSq < closestDistanceSq)
                {
                    closestDistanceSq = distanceSq;
                    closest = projection;
                }
                // Even-odd ray cast: an edge whose ends straddle the point's y toggles inside when
                // the crossing lies to the right. Horizontal edges never straddle, so edge.Y is
                // never zero in the division.
                bool abovePoint = (a.Y > point.Y) != (b.Y > point.Y);
                if (abovePoint && point.X < a.X + (point.Y - a.Y) * edge.X / edge.Y)
                    inside = !inside;
            }
            if (!inside && closestDistanceSq >= clearance * clearance) continue;
            // The normal points away from the polygon: from the point towards the boundary when
            // inside, from the boundary towards the point when just outside, and from the polygon
            // centre when the distance is zero.
            var normal = closestDistanceSq > 1e-12
                ? (inside ? closest - point : point - closest) / Math.Sqrt(closestDistanceSq)
                : (closest - polygon.Center).Normalized();
            // The point is set a clearance outside its closest boundary point, and its velocity
            // gets the same normal removal and 0.7 sliding factor as on the floor. Later polygons
            // test this moved point.
            _points[index] = closest + normal * clearance;
            var motion = point - _previous[index];
            _previous[index] = _points[index] - (motion - normal * motion.Dot(normal)) * 0.7;
        }
    }
}
