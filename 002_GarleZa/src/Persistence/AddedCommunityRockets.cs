/*
 * Keeps a map from rocket ID to saved name and optional content fingerprint. The map is loaded
 * from a JSON file under the storage root at construction and rewritten whole after each change.
 * Mark and Unmark change the map and then save, while lookups read only memory. Load accepts
 * either a bare string or an object per ID, but Save writes the object form for every entry.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleZa.Persistence;

/// <summary>Remembers community rockets that were added, by rocket ID, with their saved name and content fingerprint.</summary>
public sealed class AddedCommunityRockets
{
    private const string FileName = "added_community_rockets.json";
    private readonly string _path;
    private readonly Dictionary<string, Entry> _byId = new();

    public AddedCommunityRockets(string? rootOverride = null)
    {
        _path = Path.Combine(rootOverride ?? AppPaths.Root, FileName);
        Load();
    }

    private void Load()
    {
        if (!File.Exists(_path)) return;
        try
        {
            var obj = JsonNode.Parse(File.ReadAllText(_path))?.AsObject();
            if (obj == null) return;
            foreach (var (k, v) in obj)
            {
                // A bare string is taken as the name with no fingerprint. A non-string value
                // throws and ends loading, keeping the entries already read.
                if (v is JsonValue jv)
                {
                    _byId[k] = new Entry(jv.GetValue<string>(), null);
                }
                else if (v is JsonObject entryObj)
                {
                    var name = entryObj["name"]?.GetValue<string>();
                    // Object entries with a missing or blank name are skipped.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    _byId[k] = new Entry(name, entryObj["contentFingerprint"]?.GetValue<string>());
                }
            }
        }
        catch { /* corrupt file: start fresh */ }
    }

    private void Save()
    {
        var obj = new JsonObject();
        foreach (var (k, v) in _byId)
            obj[k] = new JsonObject { ["name"] = v.Name, ["contentFingerprint"] = v.ContentFingerprint };
        AppPaths.WriteAllTextAtomic(_path, obj.ToJsonString());
    }

    public bool Contains(string rocketId) => _byId.ContainsKey(rocketId);
    public string? SavedNameFor(string rocketId) =>
        _byId.TryGetValue(rocketId, out var entry) ? entry.Name : null;
    public string? ContentFingerprintFor(string rocketId) =>
        _byId.TryGetValue(rocketId, out var entry) ? entry.ContentFingerprint : null;

    public void Mark(string rocketId, string savedName, string? contentFingerprint = null)
    {
        _byId[rocketId] = new Entry(savedName, contentFingerprint);
        Save();
    }

    public void Unmark(string rocketId)
    {
        // Saves only when an entry was actually removed, so unmarking an unknown ID leaves the
        // file untouched.
        if (_byId.Remove(rocketId)) Save();
    }

    private sealed record Entry(string Name, string? ContentFingerprint);
}
