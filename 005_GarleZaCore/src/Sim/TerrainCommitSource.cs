/*
 * Identifies where a terrain commit came from: domain, epoch, tick and ordinal.
 */
namespace GarleZa.Core.Sim;

internal readonly record struct TerrainCommitSource(ulong Domain, ulong Epoch, ulong Tick, ulong Ordinal);
