using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Validated stock celestial catalog. A malformed catalog rejects as a whole,
/// so no partial body lists can leak.
/// </summary>
public static class StockBodyCatalogCodec
{
    /// <summary>The one catalog schema this runtime understands.</summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Full strict read of a stock catalog object: schemaVersion 1, each entry
    /// carrying a body source path and one definition object whose file-backed
    /// sidecars resolve from that entry's sidecar map. Body ids must be unique.
    /// </summary>
    public static IReadOnlyList<BodyDef> FromJson(JsonObject root, string path = "stock_bodies.json")
    {
        // Errors accumulate across all entries and are thrown together only at the end, so one
        // report lists every problem.
        var e = new CodecErrors();
        var bodies = new System.Collections.Generic.List<BodyDef>();

        // A missing, non-numeric or different version is reported, but the entries are still
        // checked.
        if (root["schemaVersion"] is not JsonValue version
            || !version.TryGetValue(out int versionValue)
            || versionValue != SchemaVersion)
            e.Add($"{path} schemaVersion must be {SchemaVersion}");

        if (root["entries"] is not JsonArray entries)
        {
            e.Add(path + " entries must be an array");
        }
        else
        {
            var ids = new System.Collections.Generic.HashSet<string>();
            for (int i = 0; i < entries.Count; i++)
            {
                string ep = $"{path}.entries[{i}]";
                // Each continue drops only this entry; later entries are still validated.
                if (entries[i] is not JsonObject entry) { e.Add(ep + " must be an object"); continue; }
                if (entry["source"] is not JsonValue src || !src.TryGetValue<string>(out var sourcePath)
                    || string.IsNullOrWhiteSpace(sourcePath))
                { e.Add(ep + ".source must be a path"); continue; }
                if (entry["definition"] is not JsonObject definition)
                { e.Add(ep + ".definition must be an object"); continue; }

                // Sidecars are optional. When they are absent or not an object, every lookup
                // yields null.
                JsonObject? sidecars = entry["sidecars"] as JsonObject;
                // Resolving works on a copy, so the caller's tree keeps its unresolved
                // definitions.
                var resolved = definition.DeepClone().AsObject();
                BodyDefCodec.ResolveSidecarNodes(resolved, f => sidecars?[f], sourcePath, e);
                var body = BodyDefCodec.TryFromJson(resolved, sourcePath, e);
                if (body is null) continue;
                // The later entry is reported as the duplicate, and the first keeps the id.
                if (!ids.Add(body.Id)) e.Add(ep + " duplicates body id '" + body.Id + "'");
                else bodies.Add(body);
            }
        }

        if (e.IsNotEmpty) throw new ModCodecException(e.ToList());
        // An error-free catalog with an empty entries array is still rejected.
        if (bodies.Count == 0) throw new ModCodecException(new[] { path + " contains no bodies" });
        return bodies;
    }
}
