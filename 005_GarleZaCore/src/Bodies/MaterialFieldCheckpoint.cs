/*
 * Holds one saved state of a material field: a sample spacing in metres, a radius range, its edit
 * chunks and the column and row of each contour chunk.
 */
namespace GarleZa.Core.Bodies;

internal sealed record MaterialFieldCheckpoint
{
    internal required double SpacingMetres { get; init; }
    internal required double MinimumRadius { get; init; }
    internal required double MaximumRadius { get; init; }
    internal required IReadOnlyList<MaterialEditChunk2D> Chunks { get; init; }
    internal required IReadOnlyList<(int Column, int Row)> ContourChunks { get; init; }
}
