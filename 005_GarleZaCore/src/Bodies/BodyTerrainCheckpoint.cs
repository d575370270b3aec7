namespace GarleZa.Core.Bodies;

/// <summary>
/// Terrain state of one surface at a specific terrain version (internal form).
/// </summary>
internal sealed record BodyTerrainCheckpoint
{
    /// <summary>The body the terrain state belongs to.</summary>
    internal required string BodyId { get; init; }

    internal string? ParentId { get; init; }

    /// <summary>
    /// TerrainVersion is not fingerprinted, so states differing only here compare equal.
    /// </summary>
    internal int TerrainVersion { get; init; }

    /// <summary>
    /// Null means no crater state, and it fingerprints differently from an empty one.
    /// </summary>
    internal CraterTerrainCheckpoint? Craters { get; init; }

    internal MaterialFieldCheckpoint? Material { get; init; }

    /// <summary>
    /// The base sphere's radius in metres. Only fingerprinted while <see cref="Material"/> holds
    /// changes.
    /// </summary>
    internal double SeabedRadius { get; init; }
}
