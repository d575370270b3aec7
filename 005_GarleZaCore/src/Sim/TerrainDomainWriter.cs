/*
 * Domain and Epoch are fixed at construction, while Owner and LastPublication stay writable
 * fields.
 */
namespace GarleZa.Core.Sim;

internal sealed class TerrainDomainWriter {
    internal CanonicalTerrainJournal? Owner;
    internal readonly ulong Domain;
    internal readonly ulong Epoch;
    internal TerrainCommitSource? LastPublication;

    internal TerrainDomainWriter(CanonicalTerrainJournal? owner, ulong domain, ulong epoch) {
        Owner = owner; Domain = domain; Epoch = epoch;
    }
}
