namespace GarleZa.Core.Galaxy;

/// <summary>A nebula's morphology or ionization class.</summary>
public enum NebulaKind
{
    /// <summary>
    /// Emission is zero, so an unset nebula kind reads as Emission.
    /// </summary>
    Emission = 0,
    Reflection = 1,
    Dark = 2,
    Planetary = 3,
    SupernovaRemnant = 4,
    Superbubble = 5,
    MolecularCloud = 6,
    BowShock = 7,
}
