using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Discrete ground-zone data of a body: a surface-latitude desert mask, either persisted
/// in a file or given inline as samples.
/// </summary>
public readonly struct GroundZonesDef
{
    /// <summary>Path to a persisted surface-latitude desert mask relative to the metadata
    /// folder, or null when the body authors none. Mirrors
    /// <see cref="TerrainDef.SamplesFile"/> at the ground-zone scope.</summary>
    public string? DesertMaskFile { get; init; }

    /// <summary>Inline surface-latitude desert samples; null on bodies with no desert zone.</summary>
    public System.Collections.Generic.IReadOnlyList<double>? DesertMaskSamples { get; init; }
}
