using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The deep-sky half of an editing layer's file:
/// <code>
/// "nebulae":  { "patches": [ {id + changed fields} ], "removed": [ ids ], "added": [ entries ] },
/// "clusters": { … }, "galaxies": { … }
/// </code>
/// A patch carries only what it changes, and a <c>null</c> field removes
/// the field. An added entry is a full catalog entry. A section may omit
/// any of the three lists.
/// </summary>
public static class DeepSkyLayerCodec
{
    public static readonly DeepSkyKind[] Kinds = [DeepSkyKind.Nebula, DeepSkyKind.Cluster, DeepSkyKind.Galaxy];
    public const string PatchesKey = "patches";
    public const string RemovedKey = "removed";
    public const string AddedKey = "added";

    /// <summary>The most entries — patches, ids and additions together — one section may hold.</summary>
    public const int MaximumEntriesPerSection = 1024;

    /// <summary>The layer file's section key for a kind.</summary>
    public static string SectionKey(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => "nebulae",
        DeepSkyKind.Cluster => "clusters",
        _ => "galaxies",
    };

    /// <summary>What a thing of a kind is called, for messages.</summary>
    public static string Noun(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => Loc.T("nebula"),
        DeepSkyKind.Cluster => Loc.T("star cluster"),
        _ => Loc.T("galaxy"),
    };

    /// <summary>
    /// Reads one kind's section, collecting every problem into
    /// <paramref name="errors"/>; returns <c>null</c> when the section
    /// could not be read.
    /// </summary>
    public static DeepSkyEdits? TryRead(JsonNode? section, DeepSkyKind kind, string path, CodecErrors errors)
    {
        // A missing section or a JSON null reads as empty edits, with no error.
        if (section is null)
        {
            return DeepSkyEdits.Empty;
        }

        if (section is not JsonObject holder)
        {
            errors.Add(Loc.F<string, string, string, string>("{0} must be an object with '{1}', '{2}' and '{3}'", path, PatchesKey, RemovedKey, AddedKey));
            return null;
        }

        // errors is shared with other sections, so only errors added from here on decide this
        // section's result.
        int errorsBefore = errors.Count;
        // Unknown fields are reported, but reading goes on so every problem is collected in one
        // pass.
        foreach ((string name, _) in holder)
        {
            if (name is not (PatchesKey or RemovedKey or AddedKey))
            {
                errors.Add(Loc.F<string, string>("{0}: unknown field '{1}'", path, name));
            }
        }

        // Entries reports bad items into errors and returns only the accepted ones. The counts and
        // checks below see valid entries only.
        var patches = Entries(holder[PatchesKey], kind, path + "/patches", errors);
        var added = Entries(holder[AddedKey], kind, path + "/added", errors);
        var removed = new List<string>();
        // A JSON null removed list counts as absent.
        if (holder[RemovedKey] is JsonNode node)
        {
            if (node is not JsonArray ids)
            {
                errors.Add(Loc.F<string, string>("{0}/{1} must be an array of ids", path, RemovedKey));
            }
            else
            {
                // Ordinal comparison: each extra occurrence of an id is reported once and not
                // added again.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < ids.Count; i++)
                {
                    if (ids[i] is not JsonValue value || !value.TryGetValue(out string? id))
                    {
                        errors.Add(Loc.F<string, string, int>("{0}/{1}[{2}] must be an id", path, RemovedKey, i));
                    }
                    else if (IdProblem(id, kind) is { } problem)
                    {
                        errors.Add(Loc.F<string, string, int, string>("{0}/{1}[{2}]: {3}", path, RemovedKey, i, problem));
                    }
                    else if (!seen.Add(id))
                    {
                        errors.Add(Loc.F<string, string, string>("{0}/{1}: '{2}' is listed twice", path, RemovedKey, id));
                    }
                    else
                    {
                        removed.Add(id);
                    }
                }
            }
        }

        // Counts accepted entries across all three lists. For example, 600 patches plus 425
        // removals is 1025 and fails.
        if (patches.Count + added.Count + removed.Count > MaximumEntriesPerSection)
        {
            errors.Add(Loc.F<string, int>("{0} lists more than {1} entries", path, MaximumEntriesPerSection));
        }

        var changed = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonObject patch in patches)
        {
            // Patch ids were already checked as strings, so IdOf returns the real id here.
            changed.Add(IdOf(patch));
        }

        foreach (string id in removed)
        {
            if (changed.Contains(id))
            {
                errors.Add(Loc.F<string, string>("{0}: '{1}' is both changed and removed; keep one", path, id));
            }
        }

        foreach (JsonObject entry in added)
        {
            // An id added in this section cannot also be patched in it. Its changes belong in the
            // added entry.
            if (changed.Contains(IdOf(entry)))
            {
                errors.Add(Loc.F<string, string>("{0}: '{1}' is added here, so write its changes into the added entry", path, IdOf(entry)));
            }
        }

        // All or nothing: any new error discards the whole section, even when every list parsed.
        if (errors.Count > errorsBefore)
        {
            return null;
        }

        return new DeepSkyEdits { Patches = patches, Removed = removed, Added = added };
    }

    /// <summary>The JSON section for one kind's edits — omitting empty lists and an empty section — or <c>null</c>.</summary>
    public static JsonObject? ToJson(DeepSkyEdits edits)
    {
        // An empty section yields null, so the layer file leaves the section key out.
        if (edits.IsEmpty)
        {
            return null;
        }

        var json = new JsonObject();
        if (edits.Patches.Count > 0)
        {
            json[PatchesKey] = Array(edits.Patches);
        }

        if (edits.Removed.Count > 0)
        {
            var ids = new JsonArray();
            foreach (string id in edits.Removed)
            {
                AotJson.Add(ids, JsonValue.Create(id));
            }

            json[RemovedKey] = ids;
        }

        if (edits.Added.Count > 0)
        {
            json[AddedKey] = Array(edits.Added);
        }

        return json;
    }

    /// <summary>The entry's <c>id</c> as text, or "" when it has none.</summary>
    public static string IdOf(JsonObject entry) =>
        (entry["id"] as JsonValue)?.ToString() ?? "";

    /// <summary>
    /// The reason an id may not be named — in its own right, or here —
    /// or <c>null</c> when it is fine. The Milky Way is built into the
    /// app, not merely catalogued: no file may change, move or remove it.
    /// </summary>
    public static string? IdProblem(string id, DeepSkyKind kind)
    {
        if (!DeepSkyJson.ValidId(id))
        {
            return Loc.F<string, string>("'{0}': {1}", id, DeepSkyJson.IdRule);
        }

        // Only the galaxy kind protects "milky-way". The same id as a nebula or cluster passes.
        return kind == DeepSkyKind.Galaxy && id == "milky-way"
            ? Loc.T("the Milky Way is built in and cannot be changed or removed")
            : null;
    }

    private static List<JsonObject> Entries(JsonNode? node, DeepSkyKind kind, string path, CodecErrors errors)
    {
        var list = new List<JsonObject>();
        if (node is null)
        {
            return list;
        }

        if (node is not JsonArray items)
        {
            errors.Add(Loc.F<string>("{0} must be an array of objects", path));
            return list;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] is not JsonObject entry)
            {
                errors.Add(Loc.F<string, int>("{0}[{1}] must be an object", path, i));
            }
            else if (entry["id"] is not JsonValue idValue || !idValue.TryGetValue(out string? id))
            {
                errors.Add(Loc.F<string, int>("{0}[{1}] needs an 'id'", path, i));
            }
            else if (IdProblem(id, kind) is { } problem)
            {
                errors.Add(Loc.F<string, int, string>("{0}[{1}]: {2}", path, i, problem));
            }
            else if (!seen.Add(id))
            {
                errors.Add(Loc.F<string, string>("{0}: '{1}' is listed twice", path, id));
            }
            else
            {
                // Cloned so the stored edits share no nodes with the parsed document and cannot be
                // re-parented out of it.
                list.Add(entry.DeepClone().AsObject());
            }
        }

        return list;
    }

    private static JsonArray Array(IReadOnlyList<JsonObject> entries)
    {
        var items = new JsonArray();
        foreach (JsonObject entry in entries)
        {
            // Cloned because the entries may already belong to another tree. Adding them directly
            // would throw.
            items.Add(entry.DeepClone());
        }

        return items;
    }
}
