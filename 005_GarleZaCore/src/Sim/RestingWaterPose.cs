/*
 * Capture takes a sleeping vessel's world-space colliders and finds their radial span from the
 * origin, which the sea-level test treats as the body centre. Only if that span lies wholly
 * outside sea level ± (wave reach + margin) does it record the collider workspace, its world
 * version, the body, the water and the terrain version. Holds then stays true while the vessel
 * sleeps and every recorded identity and version still matches. A default struct has _steady
 * false, so Holds is false until a Capture succeeds.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

internal struct RestingWaterPose
{
    /// <summary>
    /// Extra clearance added to the summed wave reach on each side of sea level.
    /// </summary>
    private const double BandMarginMetres = 0.01d;

    private VesselColliderWorkspace? _colliders;
    private ulong _worldVersion;
    private CelestialBody? _body;
    private Water? _water;
    private int _terrainVersion;
    private bool _steady;

    internal bool Holds(Vessel vessel)
    {
        if (!_steady || !vessel.Sleeping || vessel.Blueprint is null)
        {
            return false;
        }

        CelestialBody body = vessel.PrimaryBody;
        if (!ReferenceEquals(_body, body)
            || !ReferenceEquals(_water, body.Water)
            || _terrainVersion != body.TerrainVersion)
        {
            return false;
        }

        VesselColliderWorkspace colliders = VesselColliderWorkspace.For(vessel);
        if (!ReferenceEquals(colliders, _colliders))
        {
            return false;
        }

        // Re-posing at the current position and angle before reading WorldVersion makes the
        // comparison reflect the present pose.
        colliders.At(vessel.State.Position, vessel.State.Angle);
        return colliders.WorldVersion == _worldVersion;
    }

    internal void Capture(Vessel vessel)
    {
        // Cleared first so every early return leaves no stale capture.
        _steady = false;
        if (!vessel.Sleeping || vessel.Blueprint is null)
        {
            return;
        }

        Water? water = vessel.PrimaryBody.Water;
        if (water is null)
        {
            return;
        }

        CelestialBody body = vessel.PrimaryBody;
        VesselColliderWorkspace colliders = VesselColliderWorkspace.For(vessel);
        IReadOnlyList<VesselCollisionGeometry.WorldPolygon> polygons =
            colliders.At(vessel.State.Position, vessel.State.Angle);
        double minSquared = double.PositiveInfinity;
        double maxSquared = 0.0d;
        double minRadial = double.PositiveInfinity;
        double maxRadial = 0.0d;
        for (int polygonIndex = 0; polygonIndex < polygons.Count; polygonIndex++)
        {
            VesselCollisionGeometry.WorldPolygon polygon = polygons[polygonIndex];
            if (polygon.IsCircularWheel)
            {
                // Wheels count as discs: the centre distance minus and plus the radius.
                double radialCenter = polygon.Center.Length;
                minRadial = System.Math.Min(minRadial, radialCenter - polygon.Radius);
                maxRadial = System.Math.Max(maxRadial, radialCenter + polygon.Radius);
                continue;
            }

            ReadOnlySpan<Vec2D> vertices = polygon.Vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vec2D vertex = vertices[i];
                maxSquared = System.Math.Max(maxSquared, vertex.LengthSquared);
                // Uses the nearest point on each closing edge, not just the vertices, so an edge
                // that dips toward the centre between two vertices still counts.
                minSquared = System.Math.Min(
                    minSquared,
                    NearestSquared(vertex, vertices[(i + 1) % vertices.Length]));
            }
        }

        // With no polygons, minRadial stays infinite and maxRadial stays 0, so the band test
        // passes and the pose is captured.
        minRadial = System.Math.Min(minRadial, System.Math.Sqrt(minSquared));
        maxRadial = System.Math.Max(maxRadial, System.Math.Sqrt(maxSquared));
        double sea = body.Radius + water.SeaLevel;
        double band = WaveReachMetres(water) + BandMarginMetres;
        // Any overlap with the band rejects the capture. For example, with sea at 6,000,000 m and
        // a band of 1.51 m, a hull spanning 6,000,005–6,000,020 m is clear and is captured.
        if (minRadial < sea + band && maxRadial > sea - band)
        {
            return;
        }

        _colliders = colliders;
        _worldVersion = colliders.WorldVersion;
        _body = body;
        _water = water;
        _terrainVersion = body.TerrainVersion;
        _steady = true;
    }

    internal static double NearestSquared(Vec2D a, Vec2D b)
    {
        Vec2D edge = b - a;
        double lengthSquared = edge.LengthSquared;
        if (lengthSquared <= 0.0d)
        {
            return a.LengthSquared;
        }

        // Projects the origin onto segment ab and clamps t to [0,1]. For a=(3,4) and b=(3,−4), t
        // is 0.5, the point is (3,0) and the result is 9.
        double t = System.Math.Clamp(-(a.X * edge.X + a.Y * edge.Y) / lengthSquared, 0.0d, 1.0d);
        return (a + edge * t).LengthSquared;
    }

    internal static double WaveReachMetres(Water water)
    {
        double reach = 0.0d;
        for (int i = 0; i < water.WaveCount; i++)
        {
            WaveComponent wave = water.WaveAt(i);
            // An amplitude of 1 m with steepness 0.4 adds 1.2 m.
            reach += System.Math.Abs(wave.AmplitudeMetres)
                * (1.0d + 0.5d * System.Math.Abs(wave.Steepness));
        }

        return reach;
    }
}
