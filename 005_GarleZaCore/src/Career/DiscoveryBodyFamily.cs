namespace GarleZa.Core.Career;

/// <summary>The family a discovered body is grouped under.</summary>
public enum DiscoveryBodyFamily
{
    /// <summary>
    /// Explicit values keep each family's number fixed when members are added or reordered.
    /// </summary>
    RockyPlanets = 0,
    GiantPlanets = 1,
    DwarfPlanets = 2,
    NearEarthAsteroids = 3,
    MainBeltAsteroids = 4,
    Centaurs = 5,
    KuiperBeltObjects = 6,
    DetachedObjects = 7,
    Comets = 8,
    OtherAsteroids = 9,
    Star = 10,
    OtherBodies = 11,
}
