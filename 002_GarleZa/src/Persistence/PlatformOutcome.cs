using System.Text.Json;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// Persists the player's launch-site choice in a manual save without advancing the launch.
/// </summary>
public static class PickedLaunchSite
{
    /// <summary>
    /// Stores the selected launch site in the named manual save.  Story saves, saves with a
    /// rejected authority restart and ground pad sites are left untouched.
    /// </summary>
    public static bool Keep(SavegameStore store, string saveName, TeleportDestination site)
    {
        // A site with no orbit at a colony pad is never stored.
        if (site.Orbit == null && GarleZa.Core.Colony.ColonyPad.IsPadSite(site.StructureId))
            return false;
        if (!store.Exists(saveName)) return false;
        var save = store.Load(saveName);
        if (save.Mode == "story" || save.RejectedAuthorityRestart != null) return false;
        // An orbital site clears the structure, so only surface sites keep one.
        var structure = site.Orbit == null ? site.StructureId : null;
        // An unchanged choice returns false without writing.
        if (save.StartBodyId == site.BodyId && save.StartStructureId == structure &&
            Equals(save.StartOrbit, site.Orbit))
            return false;
        store.Save(save with
        {
            StartBodyId = site.BodyId,
            StartStructureId = structure,
            StartOrbit = site.Orbit,
            StartChosen = save.StartChosen || save.IsPreFlight
        });
        return true;
    }
}

/// <summary>
/// A platform-agnostic downloadable-content file: name, SHA-256, size and the commit it came from.
/// </summary>
public sealed record PlatformDownload(string FileName, string Sha256, long SizeBytes, string Commit)
{
    /// <summary>
    /// Parse an entry from a JSON payload.  Unknown fields are tolerated, malformed input is
    /// rejected outright.
    /// </summary>
    public static PlatformDownload? Parse(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object) return null;
        var fileName = Text(entry, "fileName");
        // Trimming and lowercasing let uppercase or padded hashes pass.
        var sha = Text(entry, "sha256")?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(fileName) || !IsSha256(sha)) return null;
        // The size must be a JSON number that fits in Int64 and is above zero.
        if (!entry.TryGetProperty("sizeBytes", out var sizeElement) ||
            sizeElement.ValueKind != JsonValueKind.Number || !sizeElement.TryGetInt64(out var size) || size <= 0) return null;
        // A missing commit becomes an empty string.
        return new PlatformDownload(fileName, sha, size, Text(entry, "commit") ?? "");
    }

    private static string? Text(JsonElement entry, string key) =>
        entry.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool IsSha256(string? hex) =>
        hex != null && hex.Length == 64 && hex.All(ch => ch is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}

/// <summary>
/// A preserved in-flight continuation: the program JSON plus the optional armed autopilot JSON.
/// </summary>
public sealed record PreservedFlightProgram(string ProgramJson, string? ArmedJson = null);
