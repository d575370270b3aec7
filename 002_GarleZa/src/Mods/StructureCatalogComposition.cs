using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;

namespace GarleZa.Mods;

public static class StructureCatalogComposition
{
    public const string StockSource = "stock";

    public static IReadOnlyList<Entry> Resolve(
        IReadOnlyList<InstalledMod> installed,
        IReadOnlyList<string> enabledIds,
        string? excludedModId)
    {
        // Ordinal keys make ids case-sensitive, and each later assignment to an id replaces the
        // earlier entry, so the last mod in load order wins.
        var resolved = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var ordered = BodyCatalogComposition.Ordered(installed, enabledIds);
        // A mod that replaces the solar system starts from no stock structures.
        IEnumerable<StructureDef> stock = ordered.Any(mod => mod.Manifest.ReplaceSolarSystem)
            ? Array.Empty<StructureDef>()
            : Catalogs.StockStructures.All;
        foreach (var def in stock)
            resolved[def.Id] = new Entry(def, StockSource);
        foreach (var mod in ordered)
        {
            // The excluded mod is skipped entirely: its removals and its structures are both
            // ignored.
            if (string.Equals(mod.Manifest.Id, excludedModId, StringComparison.Ordinal))
                continue;
            // This mod may drop compiled-in structures. Removal is a
            // one-hop instruction: an already-retained pre-removal copy of
            // the same id must not survive this pass.
            foreach (var id in mod.Manifest.RemovedStructureIds)
                resolved.Remove(id);
            var errors = new CodecErrors();
            // This mod's presets resolve the references in its own
            // structure defs.
            var presets = StructurePresets.DecodeModPresets(mod.Manifest, errors);
            foreach (var structure in mod.Manifest.Structures)
            {
                if (structure is not System.Text.Json.Nodes.JsonObject obj)
                    continue;
                // Each structure gets its own error sink, so one bad definition is dropped without
                // affecting its siblings.
                var structureErrors = new CodecErrors();
                var def = Codec.StructureDefCodec.TryFromJson(obj, "structures[]",
                    structureErrors, presets);
                // A def that decodes but reports any error is still rejected, and nothing is
                // recorded for it.
                if (def is null || structureErrors.IsNotEmpty)
                    continue;
                // Whole-definition replacement: identity, modes, properties,
                // descriptions, and visual overrides travel together.
                resolved[def.Id] = new Entry(def, mod.Manifest.Id);
            }
        }
        return [.. resolved.Values];
    }

    /// <summary>One catalog row. <c>SourceModId</c> is <see cref="StockSource"/>
    /// for compiled-in definitions; otherwise the supplying mod's id.</summary>
    public sealed record Entry(StructureDef Def, string SourceModId);
}
