/*
 * Builds one summary row per star system that a mod manifest touches, with the Solar System always
 * listed first. Build collects the system ids, then calls the caller's resolve callback to get
 * each system's authored and inherited bodies. It sorts every body patch and removal id against
 * those bodies into added, changed or removed entries. For systems whose layer writes the whole
 * system, each removal also marks every listed body in the removal closure that the overlay
 * composer computes for it. The summary text and start-body fields come from the same layer and
 * change list.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;

namespace GarleZa.Mods;

/// <summary>What a mod system row represents and what its star system looks like after editing.</summary>
public static class ModSystemsModel
{
    public enum ChangeKind { Added, Changed, Removed }

    /// <summary>
    /// PatchIndex points into the system's override array. It is null for entries that come only
    /// from a removal id. RemovedById is set when another removal's closure takes in the body.
    /// </summary>
    public sealed record BodyChange(
        string Id,
        string Name,
        BodyDef? Body,
        ChangeKind Kind,
        int? PatchIndex,
        string? RemovedById = null);

    /// <summary>
    /// Build keys both lists by id with ordinal comparison, so a duplicate id within either list
    /// makes ToDictionary throw.
    /// </summary>
    public sealed record SystemContent(
        string Name,
        IReadOnlyList<BodyDef> Bodies,
        IReadOnlyList<BodyDef> InheritedBodies,
        string? HomeBodyId = null);

    public sealed record Row(
        string Id,
        string Name,
        string Summary,
        bool IsStart,
        bool IsDefaultStart,
        string? StartBodyId,
        string? StartBodyName,
        IReadOnlyList<BodyChange> Changes)
    {
        public bool IsHome => Id == "sol";
        /// <summary>
        /// Each count is recomputed from Changes on every read.
        /// </summary>
        public int AddedCount => Changes.Count(body => body.Kind == ChangeKind.Added);
        public int ChangedCount => Changes.Count(body => body.Kind == ChangeKind.Changed);
        public int RemovedCount => Changes.Count(body => body.Kind == ChangeKind.Removed);
    }

    public static IReadOnlyList<Row> Build(ModManifest manifest, Func<string, SystemContent> resolve)
    {
        // "sol" is always first. Later ids are added in manifest order, with duplicates and empty
        // or non-string values skipped.
        List<string> ids = ["sol"];
        foreach (JsonObject system in manifest.StarSystems.OfType<JsonObject>())
        {
            string? id = Text(system, "system");
            if (!string.IsNullOrEmpty(id) && !ids.Contains(id)) ids.Add(id);
        }

        string? startSystem = Text(manifest.Start, "system");
        // The start system gets a row even if it has no star-system entry, so its start body can
        // be shown.
        if (!string.IsNullOrEmpty(startSystem) && !ids.Contains(startSystem)) ids.Add(startSystem);

        List<Row> rows = [];
        foreach (string systemId in ids)
        {
            bool home = systemId == "sol";
            SystemContent content = resolve(systemId);
            // The home system reads the manifest's top-level bodies and removals. Other systems
            // read their own layer through StarSystemEditing.
            JsonObject? layer = home ? null : StarSystemEditing.Layer(manifest, systemId);
            JsonArray overrides = home ? manifest.Bodies : StarSystemEditing.GlobalBodies(manifest, systemId);
            IReadOnlyList<string> removed = home ? manifest.RemovedBodyIds : StarSystemEditing.GlobalRemoved(manifest, systemId);
            Dictionary<string, BodyDef> inherited = content.InheritedBodies.ToDictionary(body => body.Id, StringComparer.Ordinal);
            Dictionary<string, BodyDef> authored = content.Bodies.ToDictionary(body => body.Id, StringComparer.Ordinal);
            List<BodyChange> changes = [];
            HashSet<string> seen = new(StringComparer.Ordinal);
            bool replacement = !home && StarSystemEditing.WritesWholeSystem(layer);

            for (int index = 0; index < overrides.Count; index++)
            {
                if (overrides[index] is not JsonObject patch) continue;
                string? id = Text(patch, "id");
                // Only the first patch for an id counts. Seen also stops the removal loop below
                // from adding a second entry for the same id.
                if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue;
                // Removed applies only in a replacement system whose removal list has the id.
                // Otherwise a patch counts as Added if it targets a body that is not inherited, if
                // the Solar System is being replaced, or if the layer has a placement; anything
                // else is Changed.
                ChangeKind kind = replacement && removed.Contains(id) ? ChangeKind.Removed
                    : !inherited.ContainsKey(id) || home && manifest.ReplaceSolarSystem || layer?["placement"] is not null
                        ? ChangeKind.Added : ChangeKind.Changed;
                // The resolved authored body wins. Otherwise the patch is merged onto the
                // inherited body's JSON, or onto an empty object, and decoded. If decoding fails,
                // the inherited body is used, which may be null.
                authored.TryGetValue(id, out BodyDef? body);
                if (body is null)
                {
                    BodyDef? old = inherited.GetValueOrDefault(id);
                    body = BodyDefCodec.TryFromJson(BodyDefCodec.MergeBodyOverride(old is null ? new JsonObject() : BodyDefCodec.ToJson(old), patch), "body", new CodecErrors()) ?? old;
                }
                // The display name is the patch name, then the body name, then the id.
                changes.Add(new BodyChange(id!, Text(patch, "name") ?? body?.Name ?? id!, body, kind, index));
            }
            foreach (string id in removed)
            {
                // A removal id that already has a patch entry keeps that entry.
                if (!seen.Add(id)) continue;
                BodyDef? old = inherited.GetValueOrDefault(id) ?? authored.GetValueOrDefault(id);
                changes.Add(new BodyChange(id, old?.Name ?? id, old, ChangeKind.Removed, null));
            }

            if (replacement)
            {
                // The full body set is inherited bodies, overlaid by authored ones, then each
                // patched entry. A patched entry with no body becomes a stub holding only its id
                // and parentId.
                Dictionary<string, BodyDef> replaced = new(inherited, StringComparer.Ordinal);
                foreach (KeyValuePair<string, BodyDef> body in authored) replaced[body.Key] = body.Value;
                foreach (BodyChange added in changes)
                    if (added.PatchIndex is { } index)
                        replaced[added.Id] = added.Body ?? new BodyDef
                        {
                            Id = added.Id,
                            ParentId = Text(overrides[index] as JsonObject, "parentId"),
                        };
                // Each removal id gets its own closure. If closures overlap, a later id overwrites
                // RemovedById. Bodies missing from the change list are not marked.
                foreach (string id in removed)
                {
                    HashSet<string> closure = StarSystemOverlayComposer.RemovalClosure(replaced.Values.ToArray(), [id]);
                    for (int index = 0; index < changes.Count; index++)
                        if (closure.Contains(changes[index].Id))
                            changes[index] = changes[index] with { Kind = ChangeKind.Removed, RemovedById = id };
                }
            }

            string name = !home ? Text(layer, "name") ?? content.Name
                : !manifest.ReplaceSolarSystem ? Loc.T("The Solar System")
                : Text(manifest.Bodies.OfType<JsonObject>().FirstOrDefault(body => body["parentId"] is null), "name") ?? content.Name;
            // Home is the default start only when the manifest has no Start object.
            bool isStart = manifest.Start is null && home;
            bool startsHere = isStart || startSystem == systemId;
            // For system "x" with Start body "b", startId is GlobalId("x", "b"). On the home
            // system the raw "b" is used.
            string? startId = isStart ? manifest.HomeBodyId ?? content.HomeBodyId
                : startsHere && !isStart ? Text(manifest.Start, "body") is { } start ? home ? start : StarSystemEditing.GlobalId(systemId, start) : null : null;
            // The name comes from the authored body, then the change entry, then the raw start
            // text or the id.
            string? startName = startId is null ? null : authored.GetValueOrDefault(startId)?.Name
                ?? changes.FirstOrDefault(body => body.Id == startId)?.Name
                ?? (isStart ? startId : Text(manifest.Start, "body") ?? startId);

            string summary = Summary(layer, changes);
            // For example, "Replaces the Solar System, 3 bodies added", or just the prefix when
            // nothing else changed.
            if (home && manifest.ReplaceSolarSystem) summary = Loc.T("Replaces the Solar System") + (summary == NoChanges ? "" : ", " + summary);
            rows.Add(new Row(systemId, name, summary, startsHere, isStart, startId, startName, changes));
        }
        return rows;
    }

    static string NoChanges => Loc.T("No changes yet");

    /// <summary>
    /// Parts are joined in this order: layer flags, then changed, added and removed counts, then
    /// star, name and seed edits.
    /// </summary>
    static string Summary(JsonObject? layer, IReadOnlyList<BodyChange> changes)
    {
        List<string> parts = [];
        if (layer?["placement"] is not null) parts.Add(Loc.T("New star"));
        if (StarSystemEditing.IsFrozen(layer)) parts.Add(Loc.T("Frozen"));
        else if (layer?["placement"] is null && StarSystemEditing.WritesWholeSystem(layer)) parts.Add(Loc.T("Replaced"));

        foreach (ChangeKind kind in new[] { ChangeKind.Changed, ChangeKind.Added, ChangeKind.Removed })
        {
            int count = changes.Count(body => body.Kind == kind);
            if (count > 0) parts.Add(kind switch
            {
                ChangeKind.Added => Loc.P(count, "{0} body added", "{0} bodies added"),
                ChangeKind.Changed => Loc.P(count, "{0} body changed", "{0} bodies changed"),
                _ => Loc.P(count, "{0} body removed", "{0} bodies removed"),
            });
        }

        // Star and name edits are only reported when the layer has no placement.
        if (layer?["star"] is not null && layer["placement"] is null) parts.Add(Loc.T("Star changed"));
        if (layer?["name"] is not null && layer["placement"] is null) parts.Add(Loc.T("Renamed"));
        if (layer?["seed"] is not null) parts.Add(Loc.T("Rerolled"));
        return parts.Count == 0 ? NoChanges : string.Join(", ", parts);
    }

    /// <summary>
    /// Returns only a non-empty string value. Missing keys, nulls and non-string values give null.
    /// </summary>
    static string? Text(JsonObject? node, string key) => node?[key] is JsonValue value && value.TryGetValue<string>(out string? text) && text.Length > 0 ? text : null;
}
