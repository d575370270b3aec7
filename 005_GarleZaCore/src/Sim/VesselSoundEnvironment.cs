namespace GarleZa.Core.Sim;

using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

/// <summary>
/// World-rule queries about the environment at a vessel's position,
/// for presentation (audio) code that must not reach into
/// `PrimaryBody`/`Atmosphere`/`Water` directly.
/// </summary>
public static class VesselSoundEnvironment
{
    /// <summary>
    /// A body with no atmosphere always counts as vacuum. So does any point at or above the
    /// atmosphere's top altitude.
    /// </summary>
    public static bool IsVacuum(Vessel vessel, Vec2D worldPosition)
    {
        var body = vessel.PrimaryBody;
        var atmosphere = body.Atmosphere;
        return atmosphere is null || body.AtmosphereAltitudeAt(worldPosition) >= atmosphere.TopAltitude;
    }

    public static bool IsFullySubmerged(Vessel vessel, double simTime)
    {
        var primaryBody = vessel.PrimaryBody;
        // Bodies without water return false before any displacement is measured.
        return primaryBody.Water is not null
            && WaterDisplacement.Measure(vessel, simTime).IsFullySubmerged;
    }
}
