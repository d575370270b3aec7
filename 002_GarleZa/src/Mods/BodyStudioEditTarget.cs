namespace GarleZa.Mods;

using System.Text.Json.Nodes;

/// <summary>
/// Apply-time optimistic concurrency for Body Studio: apply revalidates the edit-time
/// identity and the editable patch before splicing, so an edit staged against a body that
/// has since changed or moved is refused rather than silently clobbering newer work.
/// </summary>
public static class BodyStudioEditTarget
{
    /// <summary>String value of a JSON node, or null when not a string value.</summary>
    public static string? String(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>The patch's declared body id; null on a missing/empty id.</summary>
    public static string? Id(JsonObject? patch)
    {
        // A non-string id is treated as missing, the same as an empty one.
        var text = String(patch?["id"]);
        return text is { Length: > 0 } ? text : null;
    }

    /// <summary>
    /// Is this editor a valid edit of its target? <paramref name="targetId"/> is the id
    /// edited (null for a new body); the candidate must still carry it; the patch must be
    /// unchanged since open (null original = an add requires the id still to be unused).
    /// </summary>
    public static bool TryLocate(JsonArray bodies, string? targetId,
        JsonObject? original, string? candidateId, out int index, out string reason)
    {
        index = -1;
        reason = "";
        // An existing body cannot be renamed here. For a new body (null target), any candidate id
        // passes this check.
        if (targetId != null && candidateId != targetId)
        {
            reason = Loc.T("The draft identity no longer matches the body opened for editing.");
            return false;
        }
        for (var i = 0; i < bodies.Count; i++)
        {
            // A null candidate matches every entry with a missing or empty id.
            if (Id(bodies[i] as JsonObject) != candidateId) continue;
            if (index >= 0)
            {
                reason = Loc.T("Several body entries use this id. Resolve the duplicate entries before applying.");
                return false;
            }
            index = i;
        }
        // Deep equality means any value change since open refuses the apply.
        if (original != null && (index < 0 || !JsonNode.DeepEquals(original, bodies[index])))
        {
            reason = Loc.T("This body changed or was removed while the editor was open. Save Draft, then reopen it before applying.");
            return false;
        }
        // On a successful add, index stays -1.
        if (original == null && index >= 0)
        {
            reason = Loc.T("Another body in this mod already uses this id. Reopen that body to edit it.");
            return false;
        }
        return true;
    }
}
