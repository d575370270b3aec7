using System.IO;
using System.Text.Json;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// The community creators this player has blocked, by creator id, kept on this device only. Their
/// rockets, mods and previews stay out of the Community lists. The file is read once; each change
/// rewrites it, and a failed write throws so the caller can say so.
/// </summary>
public sealed class CommunityBlocklist
{
    private const string FileName = "blocked_creators.json";
    private readonly string _path;
    private readonly SortedSet<string> _ids = new(StringComparer.Ordinal);

    public CommunityBlocklist(string? rootOverride = null)
    {
        _path = Path.Combine(rootOverride ?? AppPaths.Root, FileName);
        try
        {
            if (File.Exists(_path))
                foreach (string? id in JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path)) ?? [])
                    if (!string.IsNullOrWhiteSpace(id)) _ids.Add(id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Nothing is hidden then, and the list says why; the file is left as it is until the
            // next change rewrites it.
            LoadError = Loc.Mark("Blocked creators could not be read, so nobody is hidden right now.");
        }
    }

    /// <summary>Why the stored list could not be read (a key for <see cref="Loc.T"/>), or null.</summary>
    public string? LoadError { get; }

    public int Count => _ids.Count;

    public IReadOnlyCollection<string> Ids => _ids;

    public bool Contains(string? creatorId) => creatorId != null && _ids.Contains(creatorId);

    public void Block(string creatorId)
    {
        if (_ids.Add(creatorId)) Save();
    }

    public void Unblock(string creatorId)
    {
        if (_ids.Remove(creatorId)) Save();
    }

    private void Save() => AppPaths.WriteAllTextAtomic(_path, JsonSerializer.Serialize(_ids));
}
