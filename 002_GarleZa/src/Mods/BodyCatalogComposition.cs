/*
 * Builds one body's effective JSON by layering the enabled mods over the stock catalog, and tracks
 * which source set each leaf. Ordered puts the enabled mods into merge order. ResolveBody seeds
 * the body from stock, then applies each mod's removal and matching patches in turn. It merges
 * sidecar-resolved clones of those patches and records their leaf paths through RecordLeaves.
 * Provenance, errors and the applied-mod list are built fresh on each call.
 */
namespace GarleZa.Mods;

using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

/// <summary>
/// Composes one body's bytes across the ordered mod order plus stock and reports which mod
/// supplied each effective leaf.
/// </summary>
public static class BodyCatalogComposition
{
    public sealed class Result
    {
        public required JsonObject? Effective { get; init; }
        /// <summary>Leaf path → owning source (a mod id or "stock").</summary>
        public required IReadOnlyDictionary<string, string> Provenance { get; init; }
        /// <summary>Mod ids whose override actually applied, in merge order.</summary>
        public required IReadOnlyList<string> AppliedModIds { get; init; }
        /// <summary>
        /// Defaults to empty; ResolveBody fills it with codec errors collected while resolving
        /// sidecar references.
        /// </summary>
        public IReadOnlyList<string> Errors { get; init; } = [];
    }

    public static Result ResolveBody(
        IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds,
        string? excludedModId, string bodyId)
    {
        JsonObject? effective = null;
        var provenance = new Dictionary<string, string>();
        var ordered = Ordered(installed, enabledIds);

        // Stock seeds the body only when no enabled mod replaces the solar system; the check runs
        // before exclusion, so an excluded replacing mod still suppresses stock.
        if (!ordered.Any(mod => mod.Manifest.ReplaceSolarSystem))
            foreach (var body in SolarSystem.DefaultCatalog())
                if (body.Id == bodyId)
                {
                    effective = BodyDefCodec.ToJson(body);
                    RecordLeaves(effective, "", "stock", provenance);
                    break;
                }

        var applied = new List<string>();
        var errors = new CodecErrors();
        foreach (var mod in ordered)
        {
            // Skipping the excluded mod yields the body as it would be without that mod.
            if (mod.Manifest.Id == excludedModId) continue;
            var touched = false;
            if (mod.Manifest.RemovedBodyIds.Contains(bodyId))
            {
                // A removal resets the body; a same-id patch in this mod then merges onto
                // an empty body.
                effective = null;
                provenance.Clear();
                touched = true;
            }
            foreach (var node in mod.Manifest.Bodies)
            {
                // Non-object entries and entries whose id is not a string are ignored; several
                // patches for the same id in one mod merge in array order.
                if (node is not JsonObject patch || StringValue(patch["id"]) != bodyId) continue;
                // Leaf provenance follows the sidecar split, not the compact body file: an
                // author splitting terrain out of bodies.json still sees it attributed.
                var resolved = patch.DeepClone().AsObject();
                BodyDefCodec.ResolveSidecarRefs(resolved,
                    file => ModManager.ReadTextAsset(mod.Directory, file),
                    mod.Manifest.Id + "/bodies/" + bodyId, errors);
                // Merges onto an empty object when nothing was seeded or a removal cleared the
                // body.
                effective = BodyDefCodec.MergeBodyOverride(effective ?? new JsonObject(), resolved);
                // Only leaves present in this patch are reattributed; leaves from earlier sources
                // keep their owner.
                RecordLeaves(resolved, "", mod.Manifest.Id, provenance);
                if (DerivedWaterMap.ShouldDerive(resolved, effective) &&
                    DerivedWaterMap.Apply(effective, ModManager.ReadReferencedPicture(mod.Directory, resolved),
                        out _))
                {
                    // Once a derived water map is applied, the map is credited to this mod under
                    // water.map and the mapFile entry is dropped.
                    provenance.Remove("water.mapFile");
                    provenance["water.map"] = mod.Manifest.Id;
                }
                touched = true;
            }
            if (touched) applied.Add(mod.Manifest.Id);
        }
        return new Result { Effective = effective, Provenance = provenance, AppliedModIds = applied, Errors = errors.ToList() };
    }

    internal static IReadOnlyList<InstalledMod> Ordered(
        IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds)
    {
        // A later installed entry with the same id replaces an earlier one; enabled ids that are
        // not installed are skipped.
        var byId = new Dictionary<string, InstalledMod>();
        foreach (var mod in installed)
            byId[mod.Manifest.Id] = mod;
        var enabled = new List<(InstalledMod Mod, int Position)>();
        for (var position = 0; position < enabledIds.Count; position++)
            if (byId.TryGetValue(enabledIds[position], out var mod)) enabled.Add((mod, position));
        // Replacing mods come first, then ascending LoadOrder, then position in enabledIds. For
        // example, non-replacing a (LoadOrder 5, position 0) and b (LoadOrder 1, position 1) yield
        // b then a.
        return enabled
            .OrderBy(entry => entry.Mod.Manifest.ReplaceSolarSystem ? 0 : 1)
            .ThenBy(entry => entry.Mod.Manifest.LoadOrder)
            .ThenBy(entry => entry.Position)
            .Select(entry => entry.Mod)
            .ToList();
    }

    /// <summary>
    /// Flattens nested objects into dotted paths, so {"water":{"mapFile":"x"}} records
    /// "water.mapFile". Arrays and scalars count as single leaves, and an empty object records
    /// nothing.
    /// </summary>
    private static void RecordLeaves(JsonNode? node, string path, string source, Dictionary<string, string> destination)
    {
        if (node is JsonObject obj)
        {
            foreach (var pair in obj)
                RecordLeaves(pair.Value, path.Length == 0 ? pair.Key : path + "." + pair.Key, source, destination);
            return;
        }
        // New leaves and replaced scalars/arrays all attribute to the winner.
        if (path.Length > 0) destination[path] = source;
    }

    /// <summary>
    /// Returns null for a missing or non-string id, so such patches never match a body.
    /// </summary>
    private static string? StringValue(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
