using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

/// <summary>
/// mp8.2.9: the co-host list. The host is implicit - the identity that created
/// the world - the rest are next to it here. Identity, not name: a co-host
/// who renames keeps the access.
/// </summary>
public sealed class MultiplayerCoHosts
{
    public const string FileName = "multiplayer_cohosts.json";

    private readonly List<Entry> _entries = [];

    public IReadOnlyList<Entry> Entries => _entries;
    public bool IsEmpty => _entries.Count == 0;

    /// <summary>True when the file existed but could not be read - the set is then EMPTY, which is
    /// indistinguishable from "this server has no admins". The owner must not be demoted off the
    /// back of that.</summary>
    public bool Damaged { get; private set; }

    public Entry? Find(string? identityId, string name)
    {
        foreach (var e in _entries)
        {
            if (Matches(e, identityId, name)) return e;
        }
        return null;
    }

    public bool Add(string? identityId, string name, bool owner = false)
    {
        foreach (var e in _entries)
        {
            // This is stricter than Matches. Given an identity, an identity-less entry with the
            // same name does not count, so a second entry is added.
            if (identityId is not null ? e.IdentityId == identityId
                : e.IdentityId is null && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return false; // already a co-host - this answers the second /cohost
            }
        }
        // Owner is set only on creation. Adding an existing co-host again never promotes it.
        _entries.Add(new Entry(identityId, name, owner, DateTime.UtcNow.ToString("o")));
        return true;
    }

    /// <summary>False for the owner: the creator stays a co-host until the world dies.</summary>
    public bool Remove(string? identityId, string name)
    {
        bool found = false;
        foreach (var e in _entries)
        {
            if (Matches(e, identityId, name))
            {
                // If any matching entry is the owner, nothing is removed, not even the other
                // non-owner matches.
                if (e.Owner) return false;
                found = true;
            }
        }
        if (!found) return false;
        // Removes every match: the identity entry and also any identity-less entry under the same
        // name.
        _entries.RemoveAll(e => Matches(e, identityId, name));
        return true;
    }

    /// <summary>
    /// mp8.9P2: moves a co-host entry from one identity to another. When the target identity
    /// already has an entry, the old one is folded into it (carrying ownership over).
    /// Returns false when there is nothing to move.
    /// </summary>
    public bool ReplaceIdentity(string from, string to)
    {
        int i = _entries.FindIndex(e => e.IdentityId == from);
        // from == to returns false even when the entry exists.
        if (i < 0 || from == to) return false;
        var old = _entries[i];
        int existing = _entries.FindIndex(e => e.IdentityId == to);
        if (existing >= 0)
        {
            // Folding can grant ownership but never take it away. The target keeps its own name
            // and since time.
            if (old.Owner && !_entries[existing].Owner) _entries[existing] = _entries[existing] with { Owner = true };
            _entries.RemoveAt(i);
        }
        else
        {
            // The moved entry keeps its name, owner flag and since time.
            _entries[i] = old with { IdentityId = to };
        }
        return true;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. Identity equality, or name equality for an identity-less
    /// entry.
    /// </summary>
    private static bool Matches(Entry entry, string? identityId, string name) =>
        identityId is not null && entry.IdentityId == identityId
        || entry.IdentityId is null && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase);

    public static MultiplayerCoHosts Load(string root)
    {
        var list = new MultiplayerCoHosts();
        string path = Path.Combine(root, FileName);
        if (!File.Exists(path)) return list;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject doc ||
                doc["cohosts"] is not JsonArray array)
            {
                SetAsideDamaged(path);
                // Callers read Damaged to tell an unreadable file apart from a server with no
                // co-hosts.
                list.Damaged = true;
                return list;
            }
            foreach (var node in array)
            {
                if (node is not JsonObject o) continue;
                string name = o["name"]?.GetValue<string>() ?? "";
                if (name.Length == 0) continue;
                list._entries.Add(new Entry(o["identity"]?.GetValue<string>(), name,
                    o["owner"]?.GetValue<bool>() ?? false, o["since"]?.GetValue<string>() ?? ""));
            }
        }
        catch
        {
            // Set the bad file aside rather than overwrite it on the next save.
            SetAsideDamaged(path);
            // Entries read before the failure are dropped, so the set is either complete or empty.
            list._entries.Clear();
            list.Damaged = true;
        }
        return list;
    }

    private static void SetAsideDamaged(string path)
    {
        try
        {
            File.Move(path, path + ".corrupt-"
                + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8]);
        }
        catch { }
    }

    public void Save(string root)
    {
        var array = new JsonArray();
        foreach (var e in _entries)
        {
            var o = new JsonObject { ["name"] = e.Name, ["since"] = e.SinceUtc };
            if (e.IdentityId is not null) o["identity"] = e.IdentityId;
            // Owner is written only when true. An absent field reads back as false.
            if (e.Owner) o["owner"] = true;
            AotJson.Add(array, o);
        }
        var doc = new JsonObject { ["cohosts"] = array };
        Directory.CreateDirectory(root);
        AppPaths.WriteAllTextAtomic(Path.Combine(root, FileName), doc.ToJsonString());
    }

    /// <summary>Null identity = the 8.2.6 name-only fallback the host may have hand-written.</summary>
    public sealed record Entry(string? IdentityId, string Name, bool Owner, string SinceUtc);
}
