/*
 * Lists seventeen composition classes with explicit, contiguous values from 0 to 16, so reordering
 * members changes their integers.
 */
namespace GarleZa.Core.Galaxy;

/// <summary>A planet's composition class.</summary>
public enum PlanetArchetype
{
    LavaWorld = 0,
    HotRock = 1,
    Desert = 2,
    Greenhouse = 3,
    Temperate = 4,
    OceanWorld = 5,
    IceWorld = 6,
    SuperEarth = 7,
    MiniNeptune = 8,
    IceGiant = 9,
    WarmGiant = 10,
    ColdGiant = 11,
    HotJupiter = 12,
    PuffySaturn = 13,
    CarbonWorld = 14,
    IronWorld = 15,
    ChthonianCore = 16,
}
