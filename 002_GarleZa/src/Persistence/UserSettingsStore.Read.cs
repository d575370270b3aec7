using System.Text.Json.Nodes;

namespace GarleZa.Persistence;

public sealed partial class UserSettingsStore
{
    /// <summary>
    /// One scalar setting. An absent key or a JSON null answers false silently; a value of the
    /// wrong kind (a string where a number is expected) answers false and marks the file for backup.
    /// </summary>
    bool TryRead<T>(JsonObject root, string key, out T value)
    {
        value = default!;
        var node = root[key];
        if (node is null) return false;
        if (node is JsonValue leaf && leaf.TryGetValue(out T? read) && read is not null)
        {
            value = read;
            return true;
        }
        _invalidValues = true;
        return false;
    }
}
