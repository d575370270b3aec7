namespace GarleZa.Core.Sim;

/// <summary>The vessel's current motion envelope.</summary>
public enum VesselSituationKind
{
    /// <summary>
    /// Landed is the first member, so a default VesselSituationKind is Landed.
    /// </summary>
    Landed,

    Flying,

    Orbiting,

    Escaping,
}
