namespace GarleZa.Core.Audio;

/// <summary>
/// The resolved selector state. Producers must store numeric defaults (0) in scalar fields
/// alongside clear flags. Never pass a -1 sentinel into this contract.
/// </summary>
public readonly record struct MusicFlightSample(
    bool HasVessel,
    bool Landed,
    bool RootBody,
    double Altitude,
    double AtmosphereTop,
    double ApproachHeight,
    double VerticalSpeed,
    double DynamicPressure,
    bool Escaping,
    double? AtmosphereAltitude = null);
