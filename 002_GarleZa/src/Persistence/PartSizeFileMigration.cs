/*
 * Finds JSON and share-code files under fixed folders of a data root, plus last_launch.json, and
 * rewrites those whose part sizes need upgrading. Run holds the world-save lock for the whole pass
 * and recovers any interrupted save before it lists files. For each upgradable file it writes and
 * checks a backup keyed by the original bytes' SHA-256, then replaces the file atomically.
 * GuardPath keeps every read and write inside the root and off linked files and folders.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

/// <summary>
/// Migrates part sizes in blueprint, save, scenario, script and session documents across the
/// whole data root.  Documents that the cheap preflight rules out are never parsed.  Each
/// upgraded file gets a verified backup in <see cref="RecoveryFolder"/> before it is replaced.
/// The pass is serialized with every other world write.
/// </summary>
public static class PartSizeFileMigration
{
    public const string RecoveryFolder = "part_size_migration_v25";

    public static int Run(string root, Action<string>? report = null)
    {
        // Gives a full path with no trailing separator, so relative paths and the checks in
        // GuardPath compare like spellings.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        lock (WorldSaveTransaction.Sync)
        {
            // An interrupted world save transaction recovers before this policy decides anything.
            WorldSaveTransaction.Recover(root);
            var files = new List<string>();
            foreach (var folder in new[] { "blueprints", "saves", "manual_saves", "scenario_runs", "scripts",
                                           "session_rockets" })
            {
                var path = Path.Combine(root, folder);
                if (Directory.Exists(path))
                    files.AddRange(
                        OrdinalListing.Files(path, "*", SearchOption.AllDirectories).Where(p =>
                            p.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                            p.EndsWith(".code", StringComparison.OrdinalIgnoreCase)));
            }
            var last = Path.Combine(root, "last_launch.json");
            if (File.Exists(last)) files.Add(last);
            int upgraded = 0;
            // Ordinal order makes the processing order the same from run to run.
            foreach (var path in files.OrderBy(p => p, StringComparer.Ordinal))
            {
                GuardPath(root, path);
                var original = File.ReadAllBytes(path);
                var shareCode = path.EndsWith(".code", StringComparison.OrdinalIgnoreCase);
                // Share codes skip the byte preflight because their JSON is packed; they are
                // always unpacked and parsed.
                if (!shareCode && !LegacyPartSizeMigration.MayUpgrade(original)) continue;
                var text = Encoding.UTF8.GetString(original);
                JsonNode source;
                try
                {
                    source = JsonNode.Parse(shareCode ? Unpack(text) : text) ?? throw new InvalidDataException("Empty document.");
                    // A false result means nothing needed changing, so the file is left as it is
                    // and gets no backup.
                    if (!LegacyPartSizeMigration.UpgradeDocument(source)) continue;
                }
                catch (Exception error) when (error is JsonException or InvalidDataException or FormatException or InvalidOperationException or BlueprintCodecException)
                { report?.Invoke($"Could not upgrade '{Path.GetRelativePath(root, path)}'; original retained ({error.GetType().Name})."); continue; }
                // Share codes are packed back into the same format they were read in; plain
                // documents are written as indented JSON.
                var upgradedText = source.ToJsonString(JsonOptions.Indented());
                var upgradedBytes = Encoding.UTF8.GetBytes(shareCode ? Pack(upgradedText) : upgradedText);
                var relative = Path.GetRelativePath(root, path);
                var sha = Convert.ToHexString(SHA256.HashData(original)).ToLowerInvariant();
                // The backup lives at the recovery folder, then the original's hash, then the
                // file's relative path; for example, saves/a.json with hash h goes to
                // part_size_migration_v25/h/saves/a.json.
                var backup = Path.Combine(root, RecoveryFolder, sha, relative);
                GuardPath(root, backup);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                // The check runs again after the folders are created, because one of them might
                // now be a link.
                GuardPath(root, backup);
                if (!File.Exists(backup)) AppPaths.WriteAllBytesAtomic(backup, original);
                // An existing backup is kept, not overwritten, but it must still hold the original
                // bytes exactly.
                if (!File.ReadAllBytes(backup).AsSpan().SequenceEqual(original)) throw new IOException("Part migration backup verification failed; original retained.");
                // A rerun on identical bytes reuses the record an earlier run wrote with the backup.
                if (!File.Exists(backup + ".migration.json")) AppPaths.WriteAllTextAtomic(backup + ".migration.json", new JsonObject
                {
                    ["schemaVersion"] = 1, ["path"] = relative, ["beforeSha256"] = sha,
                    ["afterSha256"] = Convert.ToHexString(SHA256.HashData(upgradedBytes)).ToLowerInvariant()
                }.ToJsonString(), overwrite: false);
                // Reading the file again just before the overwrite stops a change made since the
                // first read from being lost.
                if (!File.ReadAllBytes(path).AsSpan().SequenceEqual(original))
                    throw new IOException("Part migration found a concurrent file change; original retained.");
                AppPaths.WriteAllBytesAtomic(path, upgradedBytes);
                upgraded++;
            }
            return upgraded;
        }
    }

    private static void GuardPath(string root, string path)
    {
        // Rejects the root itself and any path outside it.
        root = StoragePaths.Normalize(root);
        path = StoragePaths.Normalize(path);
        if (StoragePaths.SameSpelling(path, root) || !StoragePaths.IsInside(path, root))
            throw new IOException("Part migration path escapes its data root.");
        var file = new FileInfo(path);
        if (file.LinkTarget != null) throw new IOException("Part migration cannot follow linked files.");
        // The walk stops at the root, so folders above the data root may be links.
        for (var directory = file.Directory; directory != null; directory = directory.Parent)
        {
            if (directory.LinkTarget != null)
                throw new IOException("Part migration cannot follow linked folders.");
            if (StoragePaths.SameSpelling(directory.FullName, root)) break;
        }
    }

    private static string Unpack(string code)
    {
        // Share-code failures are turned into InvalidDataException so the catch filter in Run
        // reports the file and keeps it.
        try { return BlueprintShareCode.UnpackJson(code, long.MaxValue); }
        catch (BlueprintShareCodeException error) { throw new InvalidDataException(error.Message); }
    }

    private static string Pack(string json)
    {
        using var output = new MemoryStream();
        // The stream leaves its output open, and it must be disposed before ToArray so the gzip
        // trailer is written.
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Optimal, true))
            gzip.Write(Encoding.UTF8.GetBytes(json));
        return "SG1:" + Convert.ToBase64String(output.ToArray());
    }
}
