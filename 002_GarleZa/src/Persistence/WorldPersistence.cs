using System.Collections.Generic;

namespace GarleZa.Persistence;

/// <summary>The terrain cells on one body whose rocks have been collected.</summary>
public sealed class CollectedRocksRecord
{
    public required string BodyId { get; init; }
    public required IReadOnlyList<long> Cells { get; init; }
}

/// <summary>One crater cut into a body's surface.</summary>
public sealed class CraterRecord
{
    public required string BodyId { get; init; }
    public required double CentreAngle { get; init; }
    /// <summary>
    /// The crater spans CentreAngle ± HalfWidthRad; a half-width of 0.01 covers 0.02 rad in all.
    /// </summary>
    public required double HalfWidthRad { get; init; }
    public required double DepthMetres { get; init; }
}

/// <summary>A dug surface profile on one body: depths sampled at a fixed angular step.</summary>
public sealed class DigRecord
{
    public required string BodyId { get; init; }
    public required double StartAngle { get; init; }
    /// <summary>
    /// Depth i sits at StartAngle + i × StepRad. For example, StartAngle 1.0 and StepRad 0.001
    /// place three depths at 1.000, 1.001 and 1.002 rad.
    /// </summary>
    public required double StepRad { get; init; }
    public required IReadOnlyList<double> DepthsMetres { get; init; }
    /// <summary>
    /// Void data is optional and stays null in saves without it.
    /// </summary>
    public IReadOnlyList<double>? VoidRoofDepths { get; init; }
    public IReadOnlyList<double>? VoidFloorDepths { get; init; }
    public IReadOnlyList<double[]>? VoidBands { get; init; }
}

/// <summary>Edited material chunks on one body.</summary>
public sealed class MaterialEditRecord
{
    public required string BodyId { get; init; }
    public required IReadOnlyList<MaterialEditChunkRecord> Chunks { get; init; }
}

/// <summary>One edited material chunk and its samples, base64-encoded.</summary>
public sealed class MaterialEditChunkRecord
{
    public required int X { get; init; }
    public required int Y { get; init; }
    /// <summary>
    /// Base64 turns every 3 bytes into 4 characters, so 48 sample bytes encode as 64 characters.
    /// </summary>
    public required string SamplesBase64 { get; init; }
}
