using GarleZa.Core.Bodies;

namespace GarleZa.Core.Bodies.Structures;

/// <summary>One authored structure placement on a body (<see cref="Id"/>, <see cref="Name"/>, <see cref="BodyId"/>
/// plus the optional flags and <c>pieces</c> list). The pad is placed by angle, with <see cref="TiltRad"/> and
/// <see cref="TerrainOffsetMetres"/> adjusting how it sits on the surface.</summary>
public sealed class StructureDef
{
    public const double MaxTiltRad = Math.PI;

    /// <summary>
    /// Every property must also be copied in WithAngle, or projected placements lose it.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string BodyId { get; init; }
    /// <summary>Radians, body-space.</summary>
    public required double Angle { get; init; }
    /// <summary>Optional additive metres applied on top of the terrain-derived elevation; 0 (the default) for the common case.</summary>
    public double TerrainOffsetMetres { get; init; } = 0.0;
    /// <summary>
    /// This rotates the collision polygons about the anchor. A value of 0 or a non-finite value
    /// leaves them unrotated.
    /// </summary>
    public double TiltRad { get; init; } = 0.0;
    /// <summary>Pad deck height above the anchor contact.</summary>
    public double DeckHeightMetres { get; init; } = 0.0;
    /// <summary>Authored main-sprite footprint width in metres.</summary>
    public double Width { get; init; } = 0.0;
    /// <summary>True for the spawnable launch pad on a body.</summary>
    public bool IsSpawnPad { get; init; }
    public bool ShowOnMap { get; init; }
    public bool GroundStation { get; init; }
    /// <summary>
    /// Placements on one body that share this value are projected about their mean angle on scaled
    /// maps. A blank value means the placement is ungrouped.
    /// </summary>
    public string? MapGroup { get; init; }
    public MapImportance MapImportance { get; init; } = MapImportance.Notable;
    public string? PresetId { get; init; }
    /// <summary>
    /// WithAngle passes this list on by reference.
    /// </summary>
    public IReadOnlyList<StructurePieceSpec> Pieces { get; init; } = Array.Empty<StructurePieceSpec>();

    /// <summary>A same-id placement with only its body-space anchor replaced.</summary>
    public StructureDef WithAngle(double angle) => new()
    {
        Id = Id,
        Name = Name,
        BodyId = BodyId,
        Angle = angle,
        TerrainOffsetMetres = TerrainOffsetMetres,
        TiltRad = TiltRad,
        DeckHeightMetres = DeckHeightMetres,
        Width = Width,
        IsSpawnPad = IsSpawnPad,
        ShowOnMap = ShowOnMap,
        GroundStation = GroundStation,
        MapGroup = MapGroup,
        MapImportance = MapImportance,
        PresetId = PresetId,
        Pieces = Pieces,
    };
}
