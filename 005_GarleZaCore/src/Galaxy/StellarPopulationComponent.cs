namespace GarleZa.Core.Galaxy;

/// <summary>A public descriptive component of a continuous grey-body SED decomposition.</summary>
public enum StellarPopulationComponent : byte
{
    /// <summary>
    /// Backed by byte; the twelve explicit values 0 to 11 fit well within it.
    /// </summary>
    Supergiant = 0,
    HotMainSequence = 1,
    Giant = 2,
    A = 3,
    F = 4,
    G = 5,
    K = 6,
    M = 7,
    WhiteDwarf = 8,
    BrownDwarf = 9,
    NeutronStar = 10,
    BlackHole = 11,
}
