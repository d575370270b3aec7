/*
 * Stores manual saves per world under manual_saves/.worlds/<key>, moving an older
 * manual_saves/<safe name> folder there on first access. Every public operation takes the shared
 * WorldSaveTransaction lock and runs Recover before touching files, so listing, loading and
 * writing never interleave with an unfinished transaction. LoadWarning reports a failed legacy
 * move; the partitioned folder is used either way.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

public sealed class ManualSaveEntry
{
    public required string FileName { get; init; }
    public required Savegame Save { get; init; }
    public required DateTime Modified { get; init; }
    /// <summary>
    /// An empty save name falls back to the file name without its extension.
    /// </summary>
    public string DisplayName => Save.Name.Length > 0 ? Save.Name : Path.GetFileNameWithoutExtension(FileName);
}

public sealed class ManualSaveStore
{
    private const string FolderName = "manual_saves", FileExtension=".json";
    private readonly string? _rootOverride;
    public string? LoadWarning { get; private set; }
    public ManualSaveStore(string? rootOverride = null) { _rootOverride = rootOverride == null ? null : Core.Assets.StoragePaths.Normalize(rootOverride); }

    internal string WorldFolder(string worldName)
        => Path.Combine(Root, FolderName, ".worlds", WorldSaveStorage.Key(worldName));

    internal string LegacyWorldFolder(string worldName) => Path.Combine(Root, FolderName, SafeName(worldName));

    private string Root => _rootOverride ?? AppPaths.Root;

    /// <summary>
    /// The legacy folder is moved only when it is not a link, exactly one world save owns its name,
    /// and the partitioned folder does not exist yet. Any of the caught failures leaves the legacy
    /// folder in place, sets a localized LoadWarning, and still returns the partitioned path.
    /// </summary>
    internal string ResolveWorldFolder(string worldName)
    {
        LoadWarning = null;
        string partitioned = WorldFolder(worldName);
        string legacy = LegacyWorldFolder(worldName);
        if (!Directory.Exists(legacy)) return partitioned;
        try
        {
            if ((File.GetAttributes(legacy) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The old folder is a link.");
            if (!HasUniqueLegacyOwner(worldName))
                throw new InvalidDataException("Their original world cannot be identified uniquely.");
            if (Directory.Exists(partitioned))
                throw new InvalidDataException("This world already has a separate manual-save folder.");

            Directory.CreateDirectory(Path.GetDirectoryName(partitioned)!);
            Directory.Move(legacy, partitioned);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            LoadWarning = Loc.F("Older manual saves need recovery. {0} The original files have " +
                "been kept in manual_saves/{1}. New saves use this world's separate folder.", ex.Message,
                Path.GetFileName(legacy));
        }
        return partitioned;
    }

    /// <summary>
    /// Scans the top-level world saves, skipping career saves. Any other file must be an object
    /// with a string name and a vessels array, or the whole check throws. Example: worlds "My
    /// World" and "My/World" both map to "My_World", so the second match returns false. A match
    /// whose trimmed name differs from worldName also returns false.
    /// </summary>
    private bool HasUniqueLegacyOwner(string worldName)
    {
        string worldsRoot = Path.Combine(Root, "saves");
        if (!Directory.Exists(worldsRoot)) return false;
        bool found = false;
        string safe=SafeName(worldName);
        foreach (string file in Core.Assets.OrdinalListing.Files(worldsRoot, "*.json", SearchOption.TopDirectoryOnly))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("A saved world's ownership could not be inspected.");
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("careerSaveName", out _))
                continue;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("name", out JsonElement name) || name.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("vessels", out JsonElement vessels) || vessels.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("A saved world's ownership could not be inspected.");
            string saveName = name.GetString()!;
            if (!string.Equals(SafeName(saveName), safe, StringComparison.OrdinalIgnoreCase)) continue;
            if (found || !string.Equals(saveName.Trim(), worldName.Trim(), StringComparison.Ordinal)) return false;
            found = true;
        }
        return found;
    }

    public List<ManualSaveEntry> List(string worldName)
    {
        lock (WorldSaveTransaction.Sync)
        {
            try
            {
                WorldSaveTransaction.Recover(Root);
            }
            catch (IOException ex)
            {
                // If recovery fails, the list is empty and the folder is not resolved.
                LoadWarning = ex.Message; return new List<ManualSaveEntry>();
            }
            string folder = ResolveWorldFolder(worldName);
            var list = new List<ManualSaveEntry>();
            if (!Directory.Exists(folder)) return list;
            foreach (string file in Core.Assets.OrdinalListing.Files(folder, "*" + FileExtension,
                         SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var save = SavegameCodec.Decode(File.ReadAllText(file));
                    list.Add(new ManualSaveEntry
                    {
                        FileName = Path.GetFileName(file),
                        Save = save,
                        Modified = File.GetLastWriteTimeUtc(file)
                    });
                }
                catch { /* skip unreadable */ }
            }
            // Newest first by UTC write time.
            list.Sort((a, b) => b.Modified.CompareTo(a.Modified));
            return list;
        }
    }

    public bool Exists(string worldName, string saveName)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            string folder = ResolveWorldFolder(worldName);
            return File.Exists(SavePath(folder, saveName)) || LegacyFileHolds(folder, saveName) != null;
        }
    }

    /// Returns the written path.
    public string Save(string worldName, string saveName, Savegame save)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            string folder = ResolveWorldFolder(worldName);
            string path = SavePath(folder, saveName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // When the current-format file is absent but a legacy-named file holds this exact
            // save, that legacy file is overwritten, so no second copy is created.
            if (!File.Exists(path) && LegacyFileHolds(folder, saveName) is { } legacy) path = legacy;
            AppPaths.WriteAllTextAtomic(path, SavegameCodec.Encode(save), true);
            return path;
        }
    }

    private static string SavePath(string folder, string saveName) => Path.Combine(folder, BlueprintStore.SafeFilename(saveName));

    /// <summary>
    /// Returns the legacy path only when it is a different file from the current one and decodes to
    /// a save whose Name equals saveName exactly. Any decode failure yields null.
    /// </summary>
    private static string? LegacyFileHolds(string folder, string saveName)
    {
        string legacy = Path.Combine(folder, SafeName(saveName) + FileExtension);
        if (Core.Assets.StoragePaths.SameFile(legacy, SavePath(folder, saveName))) return null;
        if (!File.Exists(legacy)) return null;
        try { return SavegameCodec.Decode(File.ReadAllText(legacy)).Name == saveName ? legacy : null; }
        catch { return null; }
    }

    public Savegame? Load(string worldName, string fileName)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            // Path.GetFileName keeps only the last segment of fileName, so the lookup stays inside
            // the world folder.
            string path = Path.Combine(ResolveWorldFolder(worldName), Path.GetFileName(fileName));
            if (!File.Exists(path)) return null;
            try { return SavegameCodec.Decode(File.ReadAllText(path)); }
            catch { return null; }
        }
    }

    public void Delete(string worldName, string fileName)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            string path = Path.Combine(ResolveWorldFolder(worldName), Path.GetFileName(fileName));
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// The class from space through '/' plus backslash becomes '_'. Example: "My World!" becomes
    /// "My_World_". Spaces are already replaced, so Trim removes only other whitespace, such as
    /// tabs. An empty result becomes "untitled".
    /// </summary>
    internal static string SafeName(string name)
    {
        string cleaned = Regex.Replace(name, @"[ -/\\]", "_")
            .Trim();
        return cleaned.Length > 0 ? cleaned : "untitled";
    }
}
