using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GarleZa.Core.Assets;
using GarleZa.Core.Career;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// Manual savegames, kept in the player's local data folder. One JSON file per
/// save. Writes are atomic.
/// </summary>
public sealed class SavegameStore
{
    private const string FolderName = "saves";
    private const string FileExtension = ".json";
    private const string PreviewFileExtension = ".png";
    private readonly string? _rootOverride;
    private readonly Action<string, string, bool>? _install;

    /// Folder inside AppPaths.Root that save takes are copied into.
    public const string BackupFolderName = "saves-backup";
    private const string PreviewFolderName = "previews";

    private string Root => _rootOverride ?? AppPaths.Root;

    public SavegameStore(string? rootOverride = null)
    {
        // The override is normalized once so later path keys compare consistently.
        _rootOverride = rootOverride is null ? null : StoragePaths.Normalize(rootOverride);
    }

    /// <summary>Same as the public constructor, with an injected installer, so tests can simulate the
    /// process dying between the two renames by refusing one of them.</summary>
    internal SavegameStore(string root, Action<string, string, bool> install) : this(root)
    {
        // Passed to every WorldSaveTransaction this store creates.
        _install = install;
    }

    /// <summary>
    /// Reading this property creates the folder. HasAnySaveFile deliberately does not use it.
    /// </summary>
    public string Folder
    {
        get
        {
            var folder = Path.Combine(_rootOverride ?? AppPaths.Root, FolderName);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Where per-save preview images live, keyed by the same safe filename as the
    /// save itself so the two stay paired when a save is renamed or deleted. A
    /// separate folder rather than <see cref="BackupFolderName"/>.
    /// </summary>
    public string PreviewFolder
    {
        get
        {
            var folder = Path.Combine(_rootOverride ?? AppPaths.Root, PreviewFolderName);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// True if `root` already holds at least one manual save, without creating any
    /// folder and without interpreting a single file.
    /// </summary>
    public static bool HasAnySaveFile(string root)
    {
        // Checks only for a matching file name, so an unreadable file still counts.
        var folder = Path.Combine(root, FolderName);
        if (!Directory.Exists(folder)) return false;
        using var files = Directory.EnumerateFiles(folder, "*" + FileExtension).GetEnumerator();
        return files.MoveNext();
    }

    public List<string> ListNames()
    {
        // Decodes every file without the list cache.
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            var folder = Folder;
            var names = new List<string>();
            foreach (var file in OrdinalListing.Files(folder, "*" + FileExtension))
            {
                try
                {
                    var save = SavegameCodec.Decode(File.ReadAllText(file));
                    names.Add(save.Name);
                }
                catch { /* skip a file we cannot read rather than failing the whole listing */ }
            }

            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }
    }

    public List<Savegame> List()
    {
        var saves = ListWithLastWrite();
        var result = new List<Savegame>(saves.Count);
        foreach (var (save, _) in saves)
        {
            result.Add(save);
        }
        return result;
    }

    public List<(Savegame Save, DateTime LastWriteUtc)> ListWithLastWrite()
    {
        var result = new List<(Savegame Save, DateTime LastWriteUtc)>();
        var uncached = new List<(string Path, (DateTime LastWriteUtc, long Length) Stamp, string Json)>();
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var folder = Folder;
            foreach (var file in OrdinalListing.Files(folder, "*" + FileExtension))
            {
                var path = StoragePaths.Key(file);
                seen.Add(path);
                try
                {
                    var info = new FileInfo(path);
                    var stamp = (info.LastWriteTimeUtc, info.Length);
                    // A cache hit needs both last-write time and length to match. A rewrite that
                    // changes either one forces a fresh decode.
                    if (ListCache.TryGetValue(StoragePaths.Key(path), out var cached) &&
                        cached.Stamp == stamp)
                    {
                        result.Add((cached.Save, stamp.LastWriteTimeUtc));
                    }
                    else
                    {
                        uncached.Add((path, stamp, File.ReadAllText(path)));
                    }
                }
                catch
                {
                    // A file that cannot be stat'ed or read loses its cache entry and is left out
                    // of the result.
                    ListCache.Remove(StoragePaths.Key(path));
                }
            }

            // The cache is static and shared by every store. Only keys inside this folder that
            // were not listed this time are evicted, so other roots keep their entries. ToList
            // snapshots the keys because removing while enumerating Keys would throw.
            foreach (var key in ListCache.Keys
                .Where(key => StoragePaths.IsInside(key, folder) && !seen.Contains(key)).ToList())
            {
                ListCache.Remove(key);
            }
        }

        // Files are read under the lock but decoded outside it, so a slow decode does not hold up
        // other store operations. The cache is then updated under a second lock.
        if (uncached.Count > 0)
        {
            var decoded = new List<(string Path, (DateTime LastWriteUtc, long Length) Stamp, Savegame? Save)>(uncached.Count);
            foreach (var file in uncached)
            {
                Savegame? save;
                try { save = SavegameCodec.Decode(file.Json); }
                catch { save = null; /* skip a file we cannot read rather than failing the whole listing */ }
                decoded.Add((file.Path, file.Stamp, save));
                if (save is not null)
                    result.Add((save, file.Stamp.LastWriteUtc));
            }

            lock (WorldSaveTransaction.Sync)
            {
                foreach (var item in decoded)
                    if (item.Save is not null)
                        ListCache[StoragePaths.Key(item.Path)] = (item.Stamp, item.Save);
                    else
                        ListCache.Remove(StoragePaths.Key(item.Path));
            }
        }

        result.Sort((a, b) => string.Compare(a.Save.Name, b.Save.Name, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>Pinned mods over saves that are currently verified. Missing, normalized,
    /// deleted, tombstoned, or quarantined saves may still reserve a slot, so they cannot
    /// silently disable a required mod. Only a successful read that proves a save placed no
    /// slot request may release that slot.</summary>
    public List<(string ModId, string Version)> CollectRequiredModPins()
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            return SaveModRequirements.Collect(Root);
        }
    }

    public bool Exists(string name)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            // A save stored only under its legacy filename still counts as existing.
            return File.Exists(PathFor(name)) || LegacyFileHolds(name) is not null;
        }
    }

    /// <summary>Returns the path written.</summary>
    public string Save(Savegame save)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            var path = PathFor(save.Name);
            var isNew = !File.Exists(path);
            if (save.Program is not null)
            {
                // For a new path, the existing save can only be a legacy file.
                var existingPath = isNew ? LegacyFileHolds(save.Name) : path;
                // Turning a story save without a program into a career save first archives the old
                // file under the "career-upgrade" label.
                if (existingPath is not null && StoredSave(existingPath).Mode == "story" && StoredSave(existingPath).Program is null)
                    Archive(save.Name, "career-upgrade");
            }

            // The cache is refreshed with the save just written, so the next listing does not
            // decode it again.
            AppPaths.WriteStreamAtomic(path, stream => SavegameCodec.EncodeTo(stream, save));
            var info = new FileInfo(path);
            ListCache[StoragePaths.Key(path)] = ((info.LastWriteTimeUtc, info.Length), save);

            // A rename at the same spot: the legacy file is about to stop deciding the name.
            if (isNew)
            {
                var held = LegacyFileHolds(save.Name);
                if (held is not null && !StoragePaths.SameFile(held, path))
                {
                    File.Delete(held);
                }
            }

            return path;
        }
    }

    /// <summary>
    /// Uses the cached decode only when the file's fingerprint still matches.
    /// </summary>
    private static Savegame StoredSave(string path)
    {
        var info = new FileInfo(path);
        var stamp = (info.LastWriteTimeUtc, info.Length);
        if (ListCache.TryGetValue(StoragePaths.Key(path), out var cached) && cached.Stamp == stamp)
            return cached.Save;
        return SavegameCodec.Decode(File.ReadAllText(path));
    }

    public Savegame Load(string name)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            var path = PathFor(name);
            // Falls back to the legacy file when the current path is absent. With neither present,
            // the read throws.
            if (!File.Exists(path))
            {
                var held = LegacyFileHolds(name);
                if (held is not null) path = held;
            }

            return SavegameCodec.Decode(File.ReadAllText(path));
        }
    }

    /// <summary>Copies the current on-disk version of `name` into the backup folder and returns
    /// that copy's path, or null if the name does not hold a save here. A missing name is not a
    /// failure for the caller planning restore points: there is simply nothing yet to back up.</summary>
    /// <param name="label">
    /// Bakes an intentional-change marker into the file name, e.g. "before-vab-change", so a Vehicle
    /// Editor confirmation cannot be mistaken for an ordinary routine snapshot. Null keeps the plain
    /// timestamped behavior.
    /// </param>
    public string? Archive(string name, string? label = null)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            var sourcePath = PathFor(name);
            // Falls back to a legacy file that decodes to this name.
            if (!File.Exists(sourcePath)) sourcePath = LegacyFileHolds(name) ?? sourcePath;
            if (!File.Exists(sourcePath)) return null;

            var backupFolder = Path.Combine(Root, BackupFolderName);
            Directory.CreateDirectory(backupFolder);

            // Never overwrites an existing take, so a second archive at the same moment
            // (two mutations close together) keeps both rather than destroying one.
            var baseName = Path.GetFileNameWithoutExtension(sourcePath) + "." +
                (label is null ? "" : label + "-") +
                DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            var target = Path.Combine(backupFolder, baseName + FileExtension);
            for (var i = 2; File.Exists(target); i++)
            {
                target = Path.Combine(backupFolder, $"{baseName}-{i}{FileExtension}");
            }

            File.Copy(sourcePath, target);
            return target;
        }
    }

    /// <summary>Labelled archives of `name`, sorted oldest to newest.</summary>
    /// <remarks>Matches the exact `label` segment, never a prefix: "before-vab-change" must not also
    /// pick up "before-vab-change-again". Takes sort by their time, then by their number within
    /// that second (-2 … -10 …).</remarks>
    public List<(string Path, DateTime TakenUtc)> LabelledArchives(string name, string label)
    {
        lock (WorldSaveTransaction.Sync)
        {
            var archives = new List<(string Path, DateTime TakenUtc)>();
            var folder = Path.Combine(Root, BackupFolderName);
            if (!Directory.Exists(folder)) return archives;

            var stem = Path.GetFileNameWithoutExtension(PathFor(name));
            // The label must be followed directly by "-", eight digits, "T", six digits and "Z".
            // For label "before-vab-change", a file from "before-vab-change-again" fails because
            // "again" sits where the digits are expected. Unlabelled takes never match.
            var found = new List<(string Path, DateTime TakenUtc, int Take)>();
            var pattern = new Regex($"^{Regex.Escape(stem + "." + label + "-")}(\\d{{8}}T\\d{{6}}Z)(-\\d+)?{Regex.Escape(FileExtension)}$");
            foreach (var file in OrdinalListing.Files(folder))
            {
                var match = pattern.Match(Path.GetFileName(file));
                if (!match.Success) continue;

                // Both styles are set so the parsed value has Kind Utc.
                var taken = DateTime.ParseExact(match.Groups[1].Value, "yyyyMMdd'T'HHmmss'Z'",
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                // Within one second the takes are numbered: none is the first, then -2, -3, … -10.
                int take = match.Groups[2].Success ? int.Parse(match.Groups[2].ValueSpan[1..], CultureInfo.InvariantCulture) : 1;
                found.Add((file, taken, take));
            }

            found.Sort((a, b) => a.TakenUtc != b.TakenUtc ? a.TakenUtc.CompareTo(b.TakenUtc) : a.Take.CompareTo(b.Take));
            return found.ConvertAll(f => (f.Path, f.TakenUtc));
        }
    }

    /// <summary>True when the on-disk save for `name` is byte-for-byte the file at `path`.
    /// Backs CampaignController's ConfirmedWrite retry: a retry whose write had already succeeded
    /// is benign, while a retry into a world a newer request legitimately replaced is data loss
    /// and must stay refused.</summary>
    public bool StoredBytesEqual(string name, string path)
    {
        lock (WorldSaveTransaction.Sync)
        {
            var stored = PathFor(name);
            if (!File.Exists(stored)) stored = LegacyFileHolds(name) ?? stored;
            if (!File.Exists(stored) || !File.Exists(path)) return false;
            // A length mismatch answers without reading either file.
            if (new FileInfo(stored).Length != new FileInfo(path).Length) return false;
            return File.ReadAllBytes(stored).AsSpan().SequenceEqual(File.ReadAllBytes(path));
        }
    }

    // ----- per-save preview PNG -----

    /// <summary>Atomically replaces the preview image stored for `name`.</summary>
    /// <remarks>Throws rather than silently keeping a stale image when the value is empty,
    /// so a caller can tell a failed rewrite apart from "there was nothing to store".</remarks>
    public void SavePreview(string name, byte[] pngBytes)
    {
        // An empty image is rejected before taking the lock or touching the existing preview.
        if (pngBytes.Length == 0) throw new ArgumentException("preview image is empty", nameof(pngBytes));
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            AppPaths.WriteAllBytesAtomic(PreviewPathFor(name), pngBytes);
        }
    }

    /// <summary>Returns the stored preview image, or null if none has been saved for `name`.</summary>
    /// <remarks>Null is normal, not an error: saves that predate preview support, or whose
    /// preview was never written, simply have no image.</remarks>
    public byte[]? TryLoadPreview(string name)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            var path = PreviewPathFor(name);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }

    public bool HasPreview(string name)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            return File.Exists(PreviewPathFor(name));
        }
    }

    /// <summary>No-op when `name` has no stored preview, so callers can always pair this
    /// with a save deletion without checking first.</summary>
    public void DeletePreview(string name)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            var path = PreviewPathFor(name);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    public void Delete(string name)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            // Companions, the save, any legacy file for the name and the preview are removed in
            // one transaction. The now-empty companion folder is removed only after the commit.
            var operation = new WorldSaveTransaction(Root, _install);
            var companions = new WorldSaveCompanions(Root);
            companions.Delete(operation, name);
            var path = PathFor(name);
            if (File.Exists(path)) operation.Delete(path);
            var legacy = LegacyFileHolds(name);
            if (legacy is not null && !SameStoredFile(path, legacy)) operation.Delete(legacy);
            var previewPath = PreviewPathFor(name);
            if (File.Exists(previewPath)) operation.Delete(previewPath);
            operation.Commit();
            companions.RemoveEmptyFolder(name);
        }
    }

    public Savegame Rename(string from, string to)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            // An identical name is a no-op that returns the stored save without writing.
            if (from == to) return Load(from);
            var save = Load(from);
            var fromPath = PathFor(from);
            if (!File.Exists(fromPath)) fromPath = LegacyFileHolds(from) ?? throw new FileNotFoundException("The source save is no longer available.");
            var toPath = PathFor(to);
            // Two names can map to the same stored file. Then the write overwrites in place and
            // the source is not deleted, because it is the target.
            var sameFile = SameStoredFile(fromPath, toPath);
            var heldTo = LegacyFileHolds(to);
            // Fails before staging anything if `to` already belongs to a different save, either at
            // its own path or through a legacy file that decodes to it.
            if ((File.Exists(toPath) && !sameFile) || (heldTo is not null && !SameStoredFile(fromPath, heldTo)))
                throw new IOException($"a save named \"{to}\" already exists");

            var renamed = save with { Name = to };
            var operation = new WorldSaveTransaction(Root, _install);
            var companions = new WorldSaveCompanions(Root);
            // Companions, preview, new file and source deletion are staged together and applied by
            // one Commit.
            companions.Transfer(operation, from, to, move: true);
            TransferPreview(operation, from, to, move: true);
            operation.Write(toPath, SavegameCodec.Encode(renamed), sameFile);
            if (!sameFile) operation.Delete(fromPath);

            // An old legacy file held a different name than this save's filename, so the
            // switch planned above stops treating it as canonical. Only its own name's
            // loads needed it; `from` has been renamed away and is gone with this commit.
            var held = LegacyFileHolds(from);
            // The legacy file is deleted only when it is neither the source just moved nor the
            // target just written.
            if (held is not null && !SameStoredFile(fromPath, held) && !SameStoredFile(toPath, held))
                operation.Delete(held);

            operation.Commit();
            companions.RemoveEmptyFolder(from);
            return renamed;
        }
    }

    private static bool SameStoredFile(string sourcePath, string targetPath) =>
        StoragePaths.SameFile(sourcePath, targetPath);

    /// <summary>Creates `to` as an independent copy of `from` at the current
    /// moment and leaves `from` untouched. Fails if `to` already exists.</summary>
    public Savegame Duplicate(string from, string to)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            // Duplicate never overwrites. The source is left untouched.
            if (Exists(to)) throw new IOException($"a save named \"{to}\" already exists");
            var copy = Load(from) with { Name = to };
            var operation = new WorldSaveTransaction(Root, _install);
            new WorldSaveCompanions(Root).Transfer(operation, from, to, move: false);
            TransferPreview(operation, from, to, move: false);
            operation.Write(PathFor(to), SavegameCodec.Encode(copy), false);
            operation.Commit();
            return copy;
        }
    }

    /// <summary>Validates `jsonText` as a GarleZa savegame and writes it
    /// under a name that does not collide, returning the (possibly renamed) save.</summary>
    public Savegame Import(string jsonText)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            Savegame save;
            try
            {
                save = SavegameCodec.Decode(jsonText);
            }
            catch (SavegameCodecException)
            {
                throw;
            }
            catch (Exception)
            {
                throw new SavegameCodecException(Loc.T("this file is not a GarleZa savegame"));
            }

            return InstallImported(save);
        }
    }

    /// <summary>Writes an already-validated save under a non-colliding name, for a
    /// transport (such as a pairing push) that has already decoded the save and must not
    /// round-trip it through JSON text.</summary>
    public Savegame Import(Savegame save)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            return InstallImported(save);
        }
    }

    /// <summary>
    /// Save takes the same lock again, so this runs inside the caller's lock.
    /// </summary>
    private Savegame InstallImported(Savegame save)
    {
        var freeName = FreeImportName(save.Name);
        if (freeName != save.Name) save = save with { Name = freeName };
        Save(save);
        return save;
    }

    private string FreeImportName(string baseName)
    {
        // A blank or whitespace-only name becomes "imported". Taken names get " 2", " 3", ... so
        // "Orbit" becomes "Orbit 2" if "Orbit" exists.
        if (baseName.Trim().Length == 0) baseName = "imported";
        if (!Exists(baseName)) return baseName;

        for (var suffix = 2; ; suffix++)
        {
            var candidate = $"{baseName} {suffix}";
            if (!Exists(candidate)) return candidate;
        }
    }

    /// <summary>The legacy-named path holding a save that decodes to `name`, or null.
    /// A legacy name that merely sanitizes to the same filename as a different decoded name
    /// (say "A?" and "A!" both reading "A_") is not this save.</summary>
    private string? LegacyFileHolds(string name)
    {
        var legacy = LegacyPathFor(name);
        // When legacy and current sanitizing give the same file, there is no separate legacy file
        // to consult.
        if (StoragePaths.SameFile(legacy, PathFor(name))) return null;
        if (!File.Exists(legacy)) return null;
        // The decoded name must match exactly. A file that merely shares the sanitized filename
        // belongs to another save. An unreadable file holds nothing.
        try { return SavegameCodec.Decode(File.ReadAllText(legacy)).Name == name ? legacy : null; }
        catch { return null; }
    }

    internal string PathFor(string name) =>
        Path.Combine(Folder, BlueprintStore.SafeFilename(name));

    private string PreviewPathFor(string name)
    {
        // One sanitization rule shared with other named-object stores, so a given save
        // name never lands in different preview files depending on which path produced it.
        var safe = BlueprintStore.SafeFilename(name);
        // The preview uses the save's filename stem with ".png", so "X.json" pairs with "X.png".
        return Path.Combine(PreviewFolder,
            Path.GetFileNameWithoutExtension(safe) + PreviewFileExtension);
    }

    private void TransferPreview(WorldSaveTransaction operation, string from, string to, bool move)
    {
        var source = PreviewPathFor(from);
        var target = PreviewPathFor(to);
        // Refuses to overwrite another save's preview. Having no source preview is not an error
        // and stages nothing.
        if (File.Exists(target) && !SameStoredFile(source, target)) throw new IOException("a preview for \"" + to + "\" already exists");
        if (!File.Exists(source) || SameStoredFile(source, target)) return;
        operation.Copy(source, target, false);
        if (move) operation.Delete(source);
    }

    private string LegacyPathFor(string name) =>
        Path.Combine(Folder, BlueprintStore.LegacySafeFilename(name));

    private string LaunchCheckpointFolder(string name)
    {
        var manual = new ManualSaveStore(Root);
        var world = manual.ResolveWorldFolder(name);
        // A world folder that resolved with a warning is treated as unusable for checkpoints.
        if (manual.LoadWarning is not null) throw new IOException(manual.LoadWarning);
        return Path.Combine(world, ".launch");
    }

    /// <summary>Persists a branch-local checkpoint and launched World atomically.</summary>
    public Savegame SaveProgramLaunch(Savegame before, Savegame launched)
    {
        // A launch must keep the world name, have a program, be past pre-flight and strictly
        // advance NextLaunchOrdinal. For example, ordinal 4 after 3 is accepted, while 3 after 3
        // is rejected.
        if (before.Name != launched.Name || launched.Program is null || launched.IsPreFlight ||
            launched.NextLaunchOrdinal <= before.NextLaunchOrdinal)
            throw new ArgumentException("The launch checkpoint does not describe a new launch of this world.");
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            // A fresh id on every launch ties the world file to this exact checkpoint pair.
            // LoadProgramLaunch refuses the pair unless the loaded world carries the same id.
            launched = launched with
            {
                Program = launched.Program with { LaunchCheckpointId = Guid.NewGuid().ToString("N") }
            };
            var path = PathFor(launched.Name);
            // When the current path is absent, the existing save can only be a legacy file.
            var existingPath = File.Exists(path) ? path : LegacyFileHolds(launched.Name);
            if (existingPath is not null && StoredSave(existingPath).Mode == "story" && StoredSave(existingPath).Program is null)
                Archive(launched.Name, "career-upgrade");

            var folder = LaunchCheckpointFolder(launched.Name);
            var operation = new WorldSaveTransaction(Root, _install);
            var launchedJson = SavegameCodec.Encode(launched);
            // Both checkpoint files and the world itself go through one transaction, so a crash
            // leaves all three old or all three new.
            operation.Write(Path.Combine(folder, "before.json"), SavegameCodec.Encode(before), true);
            operation.Write(Path.Combine(folder, "launched.json"), launchedJson, true);
            operation.Write(path, launchedJson, true);
            if (existingPath is not null && !SameStoredFile(existingPath, path)) operation.Delete(existingPath);
            operation.Commit();
            // The world was written through the transaction rather than Save, so the cached decode
            // is dropped instead of refreshed.
            ListCache.Remove(StoragePaths.Key(path));
            return launched;
        }
    }

    /// <summary>Returns the checkpoint associated with the exact World the player is loading.</summary>
    public ProgramLaunchCheckpoint? LoadProgramLaunch(Savegame current)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            var folder = LaunchCheckpointFolder(current.Name);
            var beforePath = Path.Combine(folder, "before.json");
            var launchedPath = Path.Combine(folder, "launched.json");
            if (!File.Exists(beforePath) || !File.Exists(launchedPath)) return null;
            var before = SavegameCodec.Decode(File.ReadAllText(beforePath));
            var launched = SavegameCodec.Decode(File.ReadAllText(launchedPath));
            // Any mismatch means the loaded World is not the one this checkpoint was taken for, so
            // there is no checkpoint. The checkpoint ids must match, launch ordinal and count must
            // agree, and before must precede launched.
            if (current.Program is null || launched.Program is null ||
                current.Program.LaunchCheckpointId is null ||
                current.Program.LaunchCheckpointId != launched.Program.LaunchCheckpointId ||
                current.NextLaunchOrdinal != launched.NextLaunchOrdinal ||
                current.LaunchCount != launched.LaunchCount ||
                before.NextLaunchOrdinal >= launched.NextLaunchOrdinal) return null;
            var state = current.Program.Restore();
            // Every transaction in the launched save must still be recorded, unchanged, in the
            // current economy. A World that has rewritten or dropped one of them no longer matches
            // the checkpoint.
            foreach (var transaction in launched.Program.Transactions)
                if (!state.Economy.Transactions.TryGetValue(transaction.Id, out var recorded) || recorded != transaction)
                    return null;
            return new ProgramLaunchCheckpoint(before with { Name = current.Name }, launched with { Name = current.Name });
        }
    }

    /// <summary>
    /// Grants a fixed 10000 gross income once per receipt id. A retry whose receipt is already
    /// recorded returns true without writing again, whether the recorded entry matches exactly or
    /// is equivalent (same income, no science, no technology, debt not increased).
    /// </summary>
    internal bool CommitSponsoredAssignment(SponsoredAssignmentAttempt attempt)
    {
        lock (WorldSaveTransaction.Sync)
        {
            WorldSaveTransaction.Recover(Root);
            var store = new SponsoredAssignmentStore(Root);
            var save = Load(attempt.SponsoredSaveName);
            SponsoredAssignmentSession.RequireFunded(save);
            var state = save.Program!.Restore();
            var receipt = new ProgramTransaction(
                attempt.ReceiptId, 10000L, 0, null, 0, 0);
            if (state.Economy.Transactions.TryGetValue(receipt.Id, out var existing))
                return existing == receipt || existing.GrossIncome == 10000L &&
                    existing.ScienceDelta == 0 && existing.ResearchTechnologyId is null && existing.DebtDelta <= 0;
            store.RequireCurrent(attempt);
            // The reward needs an undisqualified, cheat-free checkpoint whose
            // sponsored_research_flight is completed, has an anchor vessel, and satisfied both
            // research_altitude and crew_return. Anything else returns false and writes nothing.
            if (attempt.Checkpoint.AssignmentDisqualified ||
                attempt.Checkpoint.Cheats is { IsNone: false } ||
                !attempt.Checkpoint.MissionStates.TryGetValue("sponsored_research_flight", out var flight) ||
                !flight.IsCompleted || flight.AnchorVesselId is null ||
                !flight.SatisfiedObjectiveIds.Contains("research_altitude") ||
                !flight.SatisfiedObjectiveIds.Contains("crew_return"))
                return false;
            // The attempt is stored before the award is applied. The commit below deletes that
            // stored attempt in the same transaction that writes the rewarded world, so the two
            // land together.
            store.Save(attempt);
            if (!state.Economy.TryAward(receipt.Id, 10000L,
                0, out _)) return false;
            var path = PathFor(save.Name);
            var operation = new WorldSaveTransaction(Root, _install);
            operation.Write(path, SavegameCodec.Encode(save with { Program = ProgramSave.Capture(state) }), true);
            operation.Delete(store.PathFor(save.Name));
            operation.Commit();
            ListCache.Remove(StoragePaths.Key(path));
            return true;
        }
    }

    // Key => file fingerprint and the decoded save. A Savegame is immutable, so a
    // cached instance is safe to hand to multiple readers.
    private static readonly Dictionary<string, ((DateTime LastWriteUtc, long Length) Stamp, Savegame Save)> ListCache =
        new(StringComparer.Ordinal);
}

public sealed record ProgramLaunchCheckpoint(Savegame Before, Savegame Launched);
