using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// The stock rock's orbit (the body studio's default placement: periapsis 1,000 km, apoapsis
/// 50,000 km, prograde), entered at apoapsis.
/// </summary>
public static class StockAsteroidOrbit
{
    public const string VesselName = "Asteroid";

    public static readonly AsteroidOrbit Orbit = new(1.0e6, 5.0e7, 0, Math.PI, true);

    /// <summary>Position and velocity about <paramref name="body"/> at apoapsis.</summary>
    public static (Vec2D Position, Vec2D Velocity) StateAtApogee(CelestialBody body)
        => AsteroidSpawn.StateAt(Orbit, body, body.Mu);
}
