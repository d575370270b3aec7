using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// A LIVE vessel that ended a round of the continuous solver below the terrain it was
/// resting on — the one visible aftermath of an impact penetration must never leave (a
/// geologically-scale entr'acte healing already placed a Vehicle Assembly Building under the
/// crew's feet). The artifact was born of a lander that fell from orbit onto a crater it
/// altered beneath itself mid-brace — but the roll-back is shared by every design that
/// happens: a SINGLE overcompressed sample hands the whole body to the resolver, which
/// restores the round-start snapshot and re-enters settling at finer steps. The resolver
/// clamps only the settled POSE, never the rolled-back articulation, so the next live
/// round's proposed depths are clean articulations of a sound stance again. A broken-up
/// fragment is NEVER reseated: its parts stand free in space on rails — the normal debris
/// state whatever remains of them underneath.
/// </summary>
public static class BuriedVesselReseat
{
    /// <summary>Largest uplift treated as a roll-back artifact rather than a rule change;
    /// deeper burial sits in the breach-record-and-clear lane.</summary>
    public const double MaxLiftMetres = 400;

    /// <summary>No lift under this depth: the lingering sub-millimetre settle brace (which
    /// rails a resting vessel after a few imperceptible nudges, by design) is never
    /// re-opened.</summary>
    public const double ToleranceMetres = 0.5;

    /// <summary>Same meaning and bound as the retired BodyScene-only Reseat: negligible rigid
    /// sink once the rendered body is lower than the sim body, bounded by the rolled-back live
    /// depth. The free-corner test, resting-speed gate, strict burial depth and exact maximum
    /// distributed lift are retained.</summary>
    private const double RestingSpeedMetresPerSecond = 1.0;
    private const double RestClearanceMetres = 0.05;

    /// <returns>True when the state was lifted to the surface.</returns>
    public static bool Reseat(WorldState world, Vessel vessel)
    {
        // Vessels on rails or moving faster than 1 m/s are never lifted.
        if (vessel.OnRails || vessel.State.Velocity.Length > RestingSpeedMetresPerSecond)
        {
            return false;
        }

        CelestialBody body = vessel.PrimaryBody;
        if (body.Gas != null)                       // a gas giant has no ground to rest on
        {
            return false;
        }

        Vec2D position = vessel.State.Position;
        double angle = Math.Atan2(position.Y, position.X);
        // Only a vessel whose centre lies in solid rock is considered.
        if (!body.IsSolidRockAt(angle, position.Length))
        {
            return false;
        }

        // The depth is the lowest vertex's height over the surface, so the most negative value is
        // the deepest buried corner. With no polygons it stays +∞ and nothing is lifted.
        double depthMetres = double.PositiveInfinity;
        List<VesselCollisionGeometry.WorldPolygon> polygons = VesselCollisionGeometry.BuildWorldPolygons(
            vessel, position, vessel.State.Angle);
        foreach (VesselCollisionGeometry.WorldPolygon polygon in polygons)
        {
            foreach (Vec2D vertex in polygon.Vertices)
            {
                double vertexAngle = Math.Atan2(vertex.Y, vertex.X);
                double surface = SurfaceContactResolver.DebugSolidContactRadiusAt(
                    world, vessel, vertexAngle, spanLimited: false);
                depthMetres = Math.Min(depthMetres, vertex.Length - surface);
            }
        }

        // A lift happens only for depths strictly between -400 and -0.5 m.
        if (!(depthMetres < -ToleranceMetres) || depthMetres < -MaxLiftMetres)
        {
            return false;
        }

        // Exactly the retired rest clearance, distributed through the vehicle's common body
        // frame rather than applied as a visual correction. This accepts a positive depth only
        // after the strict burial predicate above.
        Vec2D outward = position / position.Length;
        // This is a radial lift that leaves the angle unchanged. For example, a depth of -2 m
        // moves the vessel 2.05 m outward, leaving the deepest corner 5 cm above ground.
        vessel.State.Position = position + outward * (RestClearanceMetres - depthMetres);
        // Any rails assignment is cleared once the vessel has been moved.
        vessel.Rails = null;
        return true;
    }
}
