using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public static partial class SurfaceContactResolver
{
    /// <summary>
    /// Contact inside the solid field's free tracks (caves and tunnels): with the vessel's centre
    /// in a free interval below the surface, hull points in rock are pushed out through the
    /// nearest track floor, roof or wall. True when the vessel is in free space, so the surface
    /// contact below does not lift it out of the cave; false leaves contact to the surface.
    /// </summary>
    private static bool ResolveFreeSpaceContact(WorldState world, Vessel vessel, double theta, double radial, double dt)
    {
        CelestialBody body = vessel.PrimaryBody;
        RadialSolidField field = body.SolidField;
        double bound = VesselCollisionGeometry.BoundingRadius(vessel);
        if (!field.MightIntersectCircle(theta, radial, bound + MaterialContactHeadroomMetres)
            || !field.TryFreeRegionAt(theta, radial, body.Radius + body.Terrain.HeightAt(theta, 0.0), out _, out _, out _))
            return false;
        ResolveFieldContact(world, vessel, bound + MaterialContactHeadroomMetres,
            (Vec2D point, double reach, out TerrainContact contact) =>
            {
                contact = default;
                double angle = Math.Atan2(point.Y, point.X);
                return field.IsSolidAt(angle, point.Length, body.Radius + body.Terrain.HeightAt(angle, 0.0))
                    && field.TryNearestBoundary(point.X, point.Y, reach, out contact);
            }, dt);
        return true;
    }
}
