namespace GarleZa.Mods;

using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

/// <summary>
/// Pure removal logic: the closure of a removed body family, the matching manifest edit
/// and catalog pruning.
/// </summary>
public static class BodyCatalogRemoval
{
    /// <summary>Home body. Removing it is refused.</summary>
    public const string RequiredHomeBodyId = "earth";

    /// <summary>
    /// Parentless bodies and the home body cannot be removed.
    /// </summary>
    public static bool IsProtected(BodyDef body, string homeBodyId = RequiredHomeBodyId) =>
        body.ParentId == null || body.Id == homeBodyId;

    /// <summary>
    /// Root plus every descendent; binaries go at once when either star goes (and that
    /// extends the set, which can drag in the binary's own children - hence the fixed
    /// point loop; terminates because the set only grows and is bounded).
    /// </summary>
    public static HashSet<string> Closure(IEnumerable<BodyDef> bodies, IEnumerable<string> rootIds)
    {
        // Ids match case-sensitively.
        var removed = new HashSet<string>(rootIds, StringComparer.Ordinal);
        var grew = true;
        while (grew)
        {
            grew = false;
            foreach (var body in bodies)
            {
                // Removing "a" pulls in its moon "b". A body paired with "b" in a binary joins on
                // the same or a later pass.
                if (removed.Contains(body.Id) || !GoesWithRemoved(body, removed)) continue;
                removed.Add(body.Id);
                grew = true;
            }
        }
        return removed;
    }

    private static bool GoesWithRemoved(BodyDef body, HashSet<string> removed)
    {
        if (body.ParentId != null && removed.Contains(body.ParentId)) return true;
        return body.Binary is { } binary
               && (removed.Contains(binary.PrimaryId) || removed.Contains(binary.SecondaryId));
    }

    /// <summary>
    /// Family removal as one mergeable edit: every edit-owned patch for the body or any
    /// transitive child/binary is dropped from the override (suppressed or not - a stray
    /// after the tombstone would only be dead data), and the tombstone list becomes every
    /// removed id. <paramref name="existsWithoutMod"/> (stock or a lower-order mod defines
    /// the body) adds the target's own tombstone; a created body removes without one.
    /// </summary>
    public static RemovalEdit RemoveWithFamily(
        JsonArray patches, IReadOnlyList<string> removedIds, IEnumerable<BodyDef> bodies,
        string bodyId, bool existsWithoutMod)
    {
        // Only bodies in the given catalog are found, so children missing from it stay in the
        // patches.
        var removed = Closure(bodies, [bodyId]);
        var kept = new JsonArray();
        var dropped = new List<string>();
        foreach (var node in patches)
        {
            // Non-object or id-less patches are always kept.
            var id = (node as JsonObject)?["id"] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
            if (id != null && removed.Contains(id))
            {
                // Each id appears once in Dropped, in first-seen order, even when several patches
                // share it.
                if (!dropped.Contains(id)) dropped.Add(id);
                continue;
            }
            // The copy keeps the new array from taking nodes that are still children of the source
            // array.
            AotJson.Add(kept, node?.DeepClone());
        }
        // Existing tombstones are kept. Only the target's own id is appended, and never twice.
        var ids = new List<string>(removedIds);
        if (existsWithoutMod && !ids.Contains(bodyId)) ids.Add(bodyId);
        return new RemovalEdit(kept, ids, dropped);
    }

    /// <summary>Value result of <see cref="RemoveWithFamily"/>.</summary>
    public sealed record RemovalEdit(JsonArray Patches, List<string> RemovedIds, List<string> Dropped);

    /// <summary>
    /// Removes the closure of <paramref name="rootIds"/> from the catalog. Returns the
    /// removed ids so callers can report them.
    /// </summary>
    public static HashSet<string> Remove(Dictionary<string, BodyDef> bodies, IEnumerable<string> rootIds)
    {
        // Root ids absent from the catalog still appear in the result.
        var removed = Closure(bodies.Values, rootIds);
        foreach (var id in removed) bodies.Remove(id);
        return removed;
    }

    /// <summary>
    /// Drops any entry whose parent is no longer in the catalog, to the same fixed point.
    /// Returns the orphaned ids so the caller can report them - silently
    /// deleting a moon because its planet vanished would be a nasty surprise.
    /// </summary>
    public static HashSet<string> PruneOrphans(Dictionary<string, BodyDef> bodies)
    {
        var orphaned = new HashSet<string>(StringComparer.Ordinal);
        var grew = true;
        while (grew)
        {
            grew = false;
            // Iterates over a copy so entries can be removed during the pass.
            foreach (var (id, body) in new List<KeyValuePair<string, BodyDef>>(bodies))
            {
                // Parentless bodies are never orphaned. A moon whose planet went this pass is
                // dropped on the next pass.
                if (body.ParentId is not { } parentId || bodies.ContainsKey(parentId)) continue;
                bodies.Remove(id);
                orphaned.Add(id);
                grew = true;
            }
        }
        return orphaned;
    }
}
