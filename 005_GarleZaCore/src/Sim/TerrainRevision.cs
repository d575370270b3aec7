/*
 * Identifies a terrain state by its journal object and a sequence number.
 */
namespace GarleZa.Core.Sim;

internal readonly record struct TerrainRevision(object Journal, ulong Sequence);
