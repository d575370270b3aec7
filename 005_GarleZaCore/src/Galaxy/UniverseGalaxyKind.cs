namespace GarleZa.Core.Galaxy;

/// <summary>Public galaxy morphology class before Core's separate star and deep-sky carriers are built.</summary>
public enum UniverseGalaxyKind
{
    /// <summary>
    /// Numbers differ from GalaxyMorphology: Elliptical is 2 here but 3 there.
    /// </summary>
    Spiral = 0,
    BarredSpiral = 1,
    Elliptical = 2,
    Irregular = 3,
    Ring = 4,
}
