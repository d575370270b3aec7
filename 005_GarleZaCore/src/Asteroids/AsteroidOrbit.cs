namespace GarleZa.Core.Asteroids;

/// <summary>
/// A large asteroid's orbital elements.
/// </summary>
public sealed record AsteroidOrbit(
    double PeriapsisAltitudeMetres,
    double ApoapsisAltitudeMetres,
    double ArgumentOfPeriapsisRad = 0.0,
    double TrueAnomalyAtSpawnRad = Math.PI,
    bool Prograde = true);
