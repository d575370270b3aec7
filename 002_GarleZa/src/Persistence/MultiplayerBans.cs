using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

/// <summary>
/// mp8.2.4: the host's deny list. An entry stores the player's stable identity
/// (mp8.2.6), so a rename cannot escape it - the reason the list cannot be a
/// config name list. Persisted like every other per-profile JSON list, as
/// <c>{"bans": [...]}</c>, so the host can edit it by hand.
/// </summary>
public sealed class MultiplayerBans
{
    public const string FileName = "multiplayer_bans.json";

    private readonly List<Entry> _entries = [];

    public IReadOnlyList<Entry> Entries => _entries;

    public bool IsBanned(string? identityId, string name, string? address = null,
                         string? provenKey = null)
    {
        foreach (var b in _entries)
        {
            if (identityId is not null && b.IdentityId == identityId) return true;
            // A proven key matches an entry keyed on it or one listing it among its keys, whatever
            // identity or name was offered alongside.
            if (provenKey is not null && (b.IdentityId == provenKey || Lists(b, provenKey))) return true;
            // Names only decide the match when one side has no identity. Two identified players
            // who share a name never ban each other.
            if ((identityId is null || b.IdentityId is null) &&
                string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Address bans survive identity-only admission, but never as the identity of a keyed
            // player - that one is banned by whatever it offered.
            if (address is not null && provenKey is null && identityId is null && b.Address == address)
            {
                return true;
            }
        }
        return false;
    }

    // A key is banned when an entry is keyed on it or lists it among its proven keys, so a
    // banned player cannot walk back in under a new name on the same key.
    public bool IsKeyBanned(string keyIdentity)
    {
        foreach (var b in _entries)
        {
            if (b.IdentityId == keyIdentity || Lists(b, keyIdentity)) return true;
        }
        return false;
    }

    private static bool Lists(Entry entry, string keyIdentity)
    {
        var keys = entry.Keys;
        if (keys is null) return false;
        for (int i = 0; i < keys.Count; i++) if (keys[i] == keyIdentity) return true;
        return false;
    }

    /// <summary>mp8.8: an entry can carry keys too, and a key may be the ONLY identity a
    /// player has, so a ban must be able to list keys beside its identity.</summary>
    public void Add(string? identityId, string name, string? address = null,
                    IReadOnlyList<string>? keys = null)
    {
        for (int i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];
            // This match is stricter than IsBanned. With an identity given, only the identity
            // counts, so an identity-less entry with the same name stays a separate entry.
            if (identityId is not null ? e.IdentityId == identityId
                : e.IdentityId is null && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                // Adding again is how an entry GAINS its already-proven keys: new keys are merged
                // into the existing entry rather than creating a second one.
                if (keys is not null && keys.Count > 0)
                {
                    var merged = new List<string>(e.Keys ?? []);
                    foreach (var k in keys)
                    {
                        if (!merged.Contains(k)) merged.Add(k);
                    }
                    // Entry is an immutable record, so the slot gets a copy. The list is touched
                    // only when at least one new key was actually added.
                    if (merged.Count != (e.Keys?.Count ?? 0)) _entries[i] = e with { Keys = merged };
                }
                // Re-adding keeps the existing name, address and ban time, even if different ones
                // were passed.
                return;
            }
        }
        // An empty key list is stored as null, the same as LoadKeys and Save treat it: banned on
        // identity alone.
        _entries.Add(new Entry(identityId, name, DateTime.UtcNow.ToString("o"), address,
            keys is { Count: > 0 } ? new List<string>(keys) : null));
    }

    public bool Remove(Entry entry) => _entries.Remove(entry);

    public static MultiplayerBans Load(string root)
    {
        var bans = new MultiplayerBans();
        string path = Path.Combine(root, FileName);
        if (!File.Exists(path)) return bans;
        try
        {
            var doc = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            // Valid JSON without a "bans" array is treated as damaged, not as an empty list.
            if (doc?["bans"] is not JsonArray list) { SetAsideDamaged(path); return bans; }
            foreach (var node in list)
            {
                if (node is not JsonObject o) continue;
                string name = o["name"]?.GetValue<string>() ?? "";
                // A nameless entry is dropped quietly. A name that is present but not a string
                // throws instead, and that sends the whole file to the catch below.
                if (name.Length == 0) continue;
                bans._entries.Add(new Entry(o["identity"]?.GetValue<string>(), name,
                    o["at"]?.GetValue<string>() ?? "", o["address"]?.GetValue<string>(),
                    LoadKeys(o["keys"])));
            }
        }
        catch
        {
            // Unreadable is "not banned": the server keeps starting, and the file is set aside
            // rather than destroyed before the host can restore it.
            SetAsideDamaged(path);
            // Bans read before the failure are discarded, so a half-read file never yields a
            // partial list.
            bans._entries.Clear();
        }
        return bans;
    }

    /// <summary>Only non-empty strings from an ARRAY count as keys - anything else is not a keys
    /// list at all rather than "an empty one", so the entry keeps meaning "banned on identity
    /// alone".</summary>
    private static List<string>? LoadKeys(JsonNode? node)
    {
        if (node is not JsonArray array) return null;
        List<string>? read = null;
        foreach (var k in array)
        {
            // Non-string or empty elements are skipped instead of throwing. One bad key does not
            // cost the entry.
            if (k is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0)
            {
                (read ??= []).Add(s);
            }
        }
        return read;
    }

    public const string DamagedSuffix = ".corrupt-";

    private static void SetAsideDamaged(string path)
    {
        try
        {
            // The millisecond timestamp plus 8 random hex characters keeps two set-asides from
            // colliding on the same name. A failed move is ignored.
            File.Move(path, path + DamagedSuffix
                + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8]);
        }
        catch { }
    }

    /// <summary>mp8.2.4: atomic, so a server dying mid-save cannot leave half a ban list behind.</summary>
    public void Save(string root)
    {
        var list = new JsonArray();
        foreach (var e in _entries)
        {
            // "at" is always written, even when it loaded as an empty string.
            var o = new JsonObject { ["name"] = e.Name, ["at"] = e.BannedAtUtc };
            if (e.IdentityId is not null) o["identity"] = e.IdentityId;
            if (e.Address is not null) o["address"] = e.Address;
            if (e.Keys is { Count: > 0 })
            {
                var keys = new JsonArray();
                foreach (var k in e.Keys) AotJson.Add(keys, k);
                o["keys"] = keys;
            }
            AotJson.Add(list, o);
        }
        var doc = new JsonObject { ["bans"] = list };
        Directory.CreateDirectory(root);
        AppPaths.WriteAllTextAtomic(Path.Combine(root, FileName), doc.ToJsonString());
    }

    // `Keys` is the set of identities already PROVEN to be this entry - an account's other
    // installations (8.9P2), or the key of a moved ancestor.
    public sealed record Entry(string? IdentityId, string Name, string BannedAtUtc,
                               string? Address = null, IReadOnlyList<string>? Keys = null);
}
