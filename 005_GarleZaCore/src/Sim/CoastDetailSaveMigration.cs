using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Repositions an at-rest vessel that sits in the sea of the coast detail onto the nearest dry
/// ground, once, when a save first loads.
/// </summary>
public static class CoastDetailSaveMigration
{
    private const double RestingSpeedMetresPerSecond = 2.0;
    private const double OnGroundToleranceMetres = 3.0;
    private const double SearchStepMetres = 10.0;
    // Margin beyond the coast detail's band and cap for the test and the search.
    private const double SearchBeyondCapMetres = 500.0;

    /// <returns>True when the vessel was moved.</returns>
    public static bool Apply(WorldState world, Vessel vessel)
    {
        // A vessel faster than 2 m/s still counts as at rest when it is sleeping.
        if (vessel.State.Velocity.Length > RestingSpeedMetresPerSecond && !vessel.Sleeping)
            return false;
        var body = vessel.PrimaryBody;
        if (body.Gas is not null || body.Terrain is not WaterMappedTerrain
            { Map.Detail: { IsEnabled: true } detail } water)
            return false;
        var map = water.Map;
        var position = vessel.State.Position;
        var angle = System.Math.Atan2(position.Y, position.X);
        var padding = VesselCollisionGeometry.BoundingRadius(vessel);
        // The band is widened by the vessel's bounding radius plus the 500 m margin.
        var band = detail.BandMetres + padding + SearchBeyondCapMetres;
        // Only a vessel near the coarse coastline can be affected.
        if (System.Math.Abs(map.CoarseDistanceAtAngle(angle)) > band)
            return false;
        // It must rest on the coarse surface here while the fine grid shows sea.
        if (map.CoarseDistanceAtAngle(angle) > 0)
            return false;
        var coarseSurface = body.Radius + water.CoarseHeightAt(angle);
        // The vessel's lowest reach must be within 3 m of the coarse surface; anything higher is
        // treated as not resting here.
        if (position.Length - padding > coarseSurface + OnGroundToleranceMetres)
            return false;
        if (!body.IsOceanAt(angle))
            return false;
        var target = double.NaN;
        // Step is 10 m of arc in radians. For example, on a 600 000 m body it is about 1.67e-5
        // rad.
        var step = SearchStepMetres / body.Radius;
        // Steps per side. For example, a 1000 m cap gives (2000 + 500) / 10 = 250.
        var maxSteps = (detail.CapMetres * 2 + SearchBeyondCapMetres) / SearchStepMetres;
        for (var n = 1; n <= maxSteps && double.IsNaN(target); n++)
            foreach (var sign in Signs)
            {
                // Both sides are tried at each distance, so the nearest dry ground wins. An
                // equal-distance tie goes to the lower angle.
                var candidate = angle + sign * n * step;
                if (!body.IsOceanAt(candidate) && DryAcross(body, candidate, padding))
                {
                    target = candidate;
                    break;
                }
            }
        if (double.IsNaN(target))
            return false;
        vessel.State.Position = TeleportPlacement.GroundedPosition(
            vessel, body, target, vessel.State.Angle + (target - angle), 0);
        vessel.State.Angle += target - angle;
        vessel.State.Velocity = Vec2D.Zero;
        vessel.State.AngularVelocity = 0;
        // Any rails elements described the old position, so they are dropped.
        vessel.Rails = null;
        vessel.Sleeping = false;
        return true;
    }

    /// <summary>
    /// Samples nine points across ±reach of arc around the angle, so the whole footprint is dry,
    /// not just its centre.
    /// </summary>
    private static bool DryAcross(CelestialBody body, double angle, double reach)
    {
        var span = reach / body.Radius;
        for (var n = -4; n <= 4; n++)
            if (body.IsOceanAt(angle + span * n / 4))
                return false;
        return true;
    }

    private static readonly int[] Signs = [-1, 1];
}
