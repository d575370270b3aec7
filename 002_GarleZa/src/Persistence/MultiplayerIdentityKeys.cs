using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

/// <summary>
/// mp8.4: the key a connector proved ownership of, per identity. Read by the client when a
/// world's keyed-identity challenge arrives, so it answers with the right key instead of
/// making the player type one.
/// </summary>
public sealed class MultiplayerIdentityKeys
{
    public const string FileName = "multiplayer_identity_keys.json";
    public const string DamagedSuffix = ".corrupt-";

    private readonly Dictionary<string, string> _keys = new(StringComparer.Ordinal);

    public int Count => _keys.Count;

    /// <summary>True when the file existed but could not be read. Disarms Save - an empty map
    /// written over an unreadable file would destroy the keys it held.</summary>
    public bool Damaged { get; private set; }

    /// <summary>
    /// Upper bound on stored identities; keys for new identities beyond it are not recorded.
    /// </summary>
    public const int MaximumEntries = 20_000;

    /// <summary>The public key already associated with <paramref name="identityId"/> on this
    /// profile, or null.</summary>
    public string? KeyOf(string identityId) => _keys.GetValueOrDefault(identityId);

    /// <summary>Stores the key for an identity. An existing, different key is only overwritten when
    /// <paramref name="replace"/> is set; returns whether anything changed.</summary>
    public bool Record(string identityId, string publicKeySpki, bool replace = false)
    {
        // While damaged nothing is recorded, since Save will not write it anyway.
        if (Damaged) return false;
        if (_keys.TryGetValue(identityId, out var current))
        {
            // An unchanged key returns false, so callers can skip a save.
            if (current == publicKeySpki || !replace) return false;
        }
        else if (_keys.Count >= MaximumEntries)
        {
            // The cap only refuses new identities. Replacing the key of an existing identity still
            // works at the cap.
            return false;
        }
        _keys[identityId] = publicKeySpki;
        return true;
    }

    public static MultiplayerIdentityKeys Load(string root)
    {
        var list = new MultiplayerIdentityKeys();
        string path = Path.Combine(root, FileName);
        if (!File.Exists(path)) return list;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject doc ||
                doc["keys"] is not JsonArray array)
            {
                // A damaged file is not an empty one - set it aside so the next SAVE does not
                // replace it with `{"keys":[]}` before anyone reads it.
                list.SetAsideDamaged(path);
                return list;
            }
            foreach (var node in array)
            {
                if (node is not JsonObject o) continue;
                string identity = o["identity"]?.GetValue<string>() ?? "";
                string key = o["key"]?.GetValue<string>() ?? "";
                if (identity.Length == 0 || key.Length == 0) continue;
                // A duplicated identity in the file keeps its last key. Load does not apply
                // MaximumEntries, so a hand-edited file can exceed it.
                list._keys[identity] = key;
            }
        }
        catch
        {
            // Keys read before the failure are dropped, so a partial map is never kept.
            list._keys.Clear();
            list.SetAsideDamaged(path);
        }
        return list;
    }

    private void SetAsideDamaged(string path)
    {
        // Damaged is set before the move, so Save stays disarmed even if the move fails.
        Damaged = true;
        try
        {
            File.Move(path, path + DamagedSuffix
                + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8]);
        }
        catch { }
    }

    public void Save(string root)
    {
        if (Damaged) return;

        var array = new JsonArray();
        foreach (var (identity, key) in _keys)
        {
            AotJson.Add(array, new JsonObject { ["identity"] = identity, ["key"] = key });
        }
        var doc = new JsonObject { ["keys"] = array };
        Directory.CreateDirectory(root);
        AppPaths.WriteAllTextAtomic(Path.Combine(root, FileName), doc.ToJsonString());
    }
}
