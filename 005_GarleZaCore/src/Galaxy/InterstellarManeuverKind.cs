namespace GarleZa.Core.Galaxy;

/// <summary>What an interstellar leg is currently doing.</summary>
public enum InterstellarManeuverKind
{
    /// <summary>
    /// None is zero, so a default-initialised leg reports no maneuver.
    /// </summary>
    None = 0,
    AimForStellarSoi = 1,
    ReturnToCourse = 2,
    Coast = 3,
    Arriving = 4,
}
