/*
 * Sets the crossfeed flag on one valve part in two copies kept side by side: the structure segment
 * that holds the part and the vessel's whole blueprint. Both are rebuilt as new lists with only
 * that part replaced, and the new structure is passed to the compiler together with the new
 * blueprint.
 */
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Changes one cluster member's powered crossfeed valve while flying. The replacement assembly is
/// primed before the new blueprint is installed.
/// </summary>
public static class CrossfeedControl {
    /// <summary>
    /// True when the valve ends in the requested state, including when it already was; false when
    /// there is no blueprint, no such part, no crossfeed support, or no segment holding the part.
    /// </summary>
    public static bool SetOpen(Vessel vessel, string partId, bool open) {
        if (vessel.Blueprint is not { } blueprint
            || blueprint.ByInstanceId(partId) is not { } valve
            || !CrossfeedValve.Supports(PartCatalog.Resolve(valve))) return false;
        if (valve.CrossfeedOpen == open) return true;

        var structure = vessel.Structure;
        var chunkIndex = structure.SegmentOf(partId);
        if (chunkIndex < 0) return false;
        var oldChunk = structure.Chunks[chunkIndex];
        var parts = new List<GridPart>(oldChunk.Parts.Count);
        foreach (var old in oldChunk.Parts) {
            // Only the matching part becomes a new instance with the flag set; every other part
            // object is reused as it stands.
            parts.Add(old.InstanceId == partId ? new GridPart(old) { CrossfeedOpen = open } : old);
        }
        var chunks = new List<GridBlueprint>(structure.Chunks);
        chunks[chunkIndex] = oldChunk.With(parts: parts);
        var nextStructure = new Assembly {
            Segments = chunks, Bonds = structure.Bonds, Links = structure.Links, ChunkIds = structure.ChunkIds
        };
        var allParts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var old in blueprint.Parts) {
            // The same edit is applied to the full blueprint so that it matches the rebuilt
            // segment.
            allParts.Add(old.InstanceId == partId ? new GridPart(old) { CrossfeedOpen = open } : old);
        }
        var next = blueprint.With(parts: allParts);
        AssemblyCompiler.Prime(next, nextStructure);
        vessel.SetBlueprint(next);
        return true;
    }
}
