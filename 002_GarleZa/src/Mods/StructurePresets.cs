using System.Reflection;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;

namespace GarleZa.Mods;

/// <summary>
/// The compiled-in structure preset catalog — the shape-vocabulary
/// palette the editor's Presets affordance instantiates from. Preset
/// JSON files are build artifacts: any <c>structure_presets/*.json</c>
/// under the app root is embedded at build and reflected here, the same
/// shape <see cref="Catalogs.StockStructures"/> uses.
/// </summary>
public static class StructurePresets
{
    /// <summary>The compiled-in palette, loaded on first use.</summary>
    public static IReadOnlyDictionary<string, StructurePresetDef> Stock => LazyStock.Value;

    /// <summary>
    /// Decode one installed mod's preset entries. Failures are
    /// diagnosed, not fatal; assigns nothing.
    /// </summary>
    public static IReadOnlyDictionary<string, StructurePresetDef>? DecodeModPresets(
        ModManifest manifest, CodecErrors errors)
    {
        // Returns null rather than an empty map when the mod declares no presets; the result is
        // passed straight to the structure codec.
        if (manifest.StructurePresets.Count == 0) return null;
        var result = new Dictionary<string, StructurePresetDef>(StringComparer.Ordinal);
        for (var i = 0; i < manifest.StructurePresets.Count; i++)
        {
            if (manifest.StructurePresets[i] is not JsonObject obj)
            {
                errors.Add($"{manifest.Id}: structurePresets[{i}] not an object");
                continue;
            }
            var preset = Codec.StructurePresetDefCodec.TryFromJson(obj,
                $"{manifest.Id}/structurePresets[{i}]", errors);
            // A later entry with the same id overwrites an earlier one. A map holding only the
            // entries that decoded is returned even when errors were added.
            if (preset is not null) result[preset.Id] = preset;
        }
        return result;
    }

    /// <summary>
    /// Unlike mod presets, a malformed embedded preset throws rather than being skipped, because it
    /// ships with the build.
    /// </summary>
    private static IReadOnlyDictionary<string, StructurePresetDef> LoadStock()
    {
        var result = new Dictionary<string, StructurePresetDef>(StringComparer.Ordinal);
        var assembly = typeof(StructurePresets).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!IsPresetResource(name)) continue;
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null) continue;
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            JsonNode? root;
            try
            {
                root = JsonNode.Parse(text);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"embedded structure preset '{name}' is not " +
                    $"valid JSON: {ex.Message}");
            }
            if (root is not JsonObject obj)
                throw new InvalidOperationException(
                    $"embedded structure preset '{name}' root must be an object");
            var errors = new CodecErrors();
            var preset = Codec.StructurePresetDefCodec.TryFromJson(obj, name, errors);
            // A preset that decoded but reported any error is rejected too.
            if (preset is null || errors.IsNotEmpty)
                throw new InvalidOperationException(
                    $"embedded structure preset failed to parse: " +
                    string.Join("; ", errors.ToList()));
            // If two resources share a preset id, the one enumerated last is kept.
            result[preset.Id] = preset;
        }
        return result;
    }

    /// <summary>
    /// Resource names are dotted paths: prefix and extension are the
    /// reliable filter that survives the embedder's underscore rewrite.
    /// </summary>
    private static bool IsPresetResource(string resourceName) =>
        resourceName.StartsWith("GarleZa.structure_presets.", StringComparison.Ordinal) &&
        resourceName.EndsWith(".json", StringComparison.Ordinal);

    /// <summary>
    /// Lazy's default thread-safe mode runs LoadStock once. If it throws, the exception is cached
    /// and rethrown on every later access to Stock.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, StructurePresetDef>> LazyStock =
        new(LoadStock);
}
