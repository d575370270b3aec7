/*
 * Stores the recovered-craft inventory as a JSON array and reads it back. Encode and Decode both
 * enforce the MaxCraft cap, run Validate on every entry and reject a repeated Id. A save that
 * Encode accepts therefore passes the same checks when Decode reads it. Each vessel goes through
 * SavegameCodec's vessel encoding. Decode turns JSON access failures into SavegameCodecException,
 * so callers handle a single exception type.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>A recovered craft held in the persistent service inventory even when no session is active, with
/// enough system/body identity for a later scene to restore or discard it.</summary>
public sealed record RecoveredCraftSave(
    string Id,
    VesselSnapshot Craft,
    string BodyId,
    string StarSystemId,
    double RecoveredAtSimTime,
    string? OwnerKey = null,
    long ServiceRevision = 0);

public static class RecoveredCraftCodec
{
    public const int MaxCraft = 4096;

    /// <summary>The instant a stored craft's service began. Absent in older saves, where 0 stands in for it.</summary>
    internal static long ServiceSequence(JsonNode? node)
    {
        // A missing node reads as 0. A node that is present but not a whole number, or is
        // negative, throws instead of defaulting.
        if (node is null) return 0;
        if (node is not JsonValue v || !v.TryGetValue(out long n) || n < 0)
            throw new SavegameCodecException("Invalid recovered craft service sequence.");
        return n;
    }

    public static JsonArray Encode(IReadOnlyList<RecoveredCraftSave> entries)
    {
        // The count is checked before any entry is encoded.
        if (entries.Count > MaxCraft) throw new SavegameCodecException("Too many stored craft.");
        var a = new JsonArray();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in entries)
        {
            Validate(e);
            // Ids are compared ordinally, so "Craft" and "craft" are distinct entries.
            if (!ids.Add(e.Id)) throw new SavegameCodecException("Duplicate stored craft identity.");
            a.Add(new JsonObject
            {
                ["id"] = e.Id,
                ["body"] = e.BodyId,
                ["system"] = e.StarSystemId,
                ["owner"] = e.OwnerKey,
                ["at"] = e.RecoveredAtSimTime,
                ["revision"] = e.ServiceRevision,
                // The save's own wire encoding, so a stored craft round-trips exactly as a session one would.
                ["craft"] = SavegameCodec.EncodeVessel(e.Craft),
            });
        }
        return a;
    }

    public static IReadOnlyList<RecoveredCraftSave> Decode(JsonNode? node)
    {
        // An absent inventory reads as empty. Anything else that is not an array, or holds more
        // than MaxCraft entries, throws.
        if (node is null) return System.Array.Empty<RecoveredCraftSave>();
        if (node is not JsonArray a || a.Count > MaxCraft)
            throw new SavegameCodecException("Invalid stored craft inventory.");

        var result = new List<RecoveredCraftSave>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (var n in a)
            {
                if (n is not JsonObject o || o["craft"] is not JsonObject craft)
                    throw new SavegameCodecException("Invalid stored craft entry.");
                // id, body, system and at are required: a missing key fails the ! dereference, and
                // a wrongly typed value fails in GetValue. Both are caught below. owner is
                // optional, and revision defaults to 0.
                var entry = new RecoveredCraftSave(
                    o["id"]!.GetValue<string>(),
                    SavegameCodec.DecodeVessel(craft),
                    o["body"]!.GetValue<string>(),
                    o["system"]!.GetValue<string>(),
                    o["at"]!.GetValue<double>(),
                    o["owner"]?.GetValue<string>(),
                    o["revision"]?.GetValue<long>() ?? 0);
                Validate(entry);
                if (!ids.Add(entry.Id)) throw new SavegameCodecException("Duplicate stored craft identity.");
                result.Add(entry);
            }
        }
        catch (SavegameCodecException) { throw; }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.FormatException
            or System.NullReferenceException or System.ArgumentException)
        {
            throw new SavegameCodecException($"Invalid stored craft inventory: {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// Requires valid identities, including OwnerKey when it is set. The vessel's own Id,
    /// PrimaryBodyId and StarSystemId must match the record's fields, the recovery time must be
    /// finite and non-negative, and the revision must be non-negative.
    /// </summary>
    internal static void Validate(RecoveredCraftSave item)
    {
        if (!ValidIdentity(item.Id) || !ValidIdentity(item.BodyId) || !ValidIdentity(item.StarSystemId)
            || item.OwnerKey != null && !ValidIdentity(item.OwnerKey)
            || item.Craft.Id != item.Id || item.Craft.PrimaryBodyId != item.BodyId
            || item.Craft.StarSystemId != item.StarSystemId || !double.IsFinite(item.RecoveredAtSimTime)
            || item.RecoveredAtSimTime < 0 || item.ServiceRevision < 0)
            throw new SavegameCodecException("Invalid stored craft identity, location or service sequence.");
    }

    /// <summary>
    /// Rejects blank ids, ids over 512 characters, ids with leading or trailing whitespace, and ids
    /// containing CR, LF or NUL. For example, " ship" fails and "ship" passes.
    /// </summary>
    internal static bool ValidIdentity(string? id)
        => !string.IsNullOrWhiteSpace(id) && id.Length <= 512 && id == id.Trim() && id.IndexOfAny(['\r', '\n', '\0']) < 0;
}
