/*
 * Holds one chunk's edited samples as parallel arrays of in-chunk positions and density bytes.
 */
namespace GarleZa.Core.Bodies;

public readonly struct MaterialEditChunk2D
{
    public MaterialEditChunk2D()
    {
    }

    public int X { get; init; }
    public int Y { get; init; }
    public ushort[] SampleIndices { get; init; } = [];
    public byte[] Densities { get; init; } = [];
}
