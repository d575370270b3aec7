namespace GarleZa.Core.Bodies;

/// <summary>The terms summed by procedural terrain height generation.</summary>
public enum TerrainGeneration
{
    /// <summary>Four explicit layers, two regional layers, and one deterministic random-layer budget.</summary>
    Legacy = 0,

    /// <summary>Two deterministic seam-safe global layers plus two regional layers and eight generated layers.</summary>
    ContinuousSeams = 1,

    /// <summary>Legacy layers with shared-boundary height repair before exact seam avoidance.</summary>
    ClosedSeams = 2,
}
