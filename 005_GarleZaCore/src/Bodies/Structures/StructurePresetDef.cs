/*
 * Holds a named template of deck height, width, ground-station flag and pieces; Pieces defaults to
 * an empty list rather than null.
 */
namespace GarleZa.Core.Bodies.Structures;

/// <summary>A named composite structure template.</summary>
public sealed class StructurePresetDef
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public double DeckHeightMetres { get; init; }
    public double Width { get; init; }
    public bool GroundStation { get; init; }
    public IReadOnlyList<StructurePieceSpec> Pieces { get; init; } = Array.Empty<StructurePieceSpec>();
}
