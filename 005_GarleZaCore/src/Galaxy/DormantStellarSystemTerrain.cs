/*
 * Builds a copy of a dormant stellar system in which chosen bodies get replacement terrain, while
 * vessels, rope pairs and stored times carry over. A temporary world state is made from the
 * dormant record, and its simulation state is copied onto a new system created from the source's
 * captured terrain. The prepared changes are then applied to that copy. When any change is
 * non-empty, the terrain wake resolver runs over it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Galaxy;

internal static class DormantStellarSystemTerrain
{
    internal static DormantStellarSystem WithTerrainReplacements(
        this DormantStellarSystem source,
        IReadOnlyDictionary<string, Bodies.BodyTerrainCheckpoint> replacements)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(replacements);
        // More replacements than bodies cannot each name a distinct body, so the count is rejected
        // before any lookup.
        if (replacements.Count > source.System.Bodies.Count)
            throw new ArgumentException("Archive replacement exceeds its body inventory.", nameof(replacements));

        var changes = new List<TerrainBodyChange>(replacements.Count);
        // Ordinal key order makes the change list independent of the dictionary's enumeration
        // order.
        foreach (var pair in replacements.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            var body = source.System.Bodies.FirstOrDefault(body => body.Id == pair.Key);
            // The key must name a body in the source system, and the checkpoint's BodyId must
            // equal that key.
            if (body is null || pair.Value is null || pair.Value.BodyId != pair.Key)
                throw new ArgumentException("Archive replacement requires an exact body identity.", nameof(replacements));
            // Changes are prepared against the source body, then applied later to the rebuilt
            // copy's body with the same id.
            changes.Add(new TerrainBodyChange(body.Id, body.PrepareTerrainReplacement(pair.Value)));
        }

        // Preserve every authored/simulated field while replacing terrain.
        var probe = new WorldState(source.System, new List<Vessel>(source.Vessels),
            source.Vessels.Count == 0 ? "" : source.Vessels[0].Id)
        {
            SimTime = source.StoredAtSimTime,
            Galaxy = { CurrentSystemId = source.SystemId, UniverseTimeOffset = source.StoredAtUniverseOffset }
        };
        // Rope pairs are added to the probe so that CopySimulationState can carry them into the
        // rebuilt state.
        probe.RopePairs.AddRange(source.RopePairs);
        var system = probe.CopySimulationState(source.System.CaptureTerrainState().CreateSystem(null));
        foreach (var change in changes)
            system.SolarSystem.ById(change.BodyId).ApplyTerrainChanges(change.Changes);

        // For example, if every change set is empty, the simulator is never built and the wake
        // resolver is skipped.
        if (changes.Any(static change => !change.Changes.IsEmpty))
            TerrainWakeResolver.Apply(new Simulator(system, null), changes.ToArray(), null);

        // Vessels and rope pairs come from the rebuilt state, while Structures is the same
        // reference as the source's.
        return new DormantStellarSystem
        {
            SystemId = source.SystemId,
            System = system.SolarSystem,
            Structures = source.Structures,
            Vessels = new List<Vessel>(system.Vessels),
            RopePairs = new List<RopePair>(system.RopePairs),
            StoredAtSimTime = source.StoredAtSimTime,
            StoredAtUniverseOffset = source.StoredAtUniverseOffset
        };
    }

}
