/*
 * Batches copies, writes and deletes of files under one data folder and applies them so that a
 * crash leaves either the old or the new state. Add queues changes; Commit first runs Recover,
 * then copies each existing target into a per-operation "before" folder and each new content into
 * "after", writes a durable manifest, installs the targets, and writes a commit marker. Recover
 * handles folders left by a crash: committed ones are just removed, and the rest are rolled back
 * from their "before" copies. Every path goes through SafePath, and both Commit and recovery hold
 * the static Sync lock.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GarleZa.Core.Assets;
using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

/// <summary>
/// First-party world-file batch. Saved worlds must remain valid across a power loss during the batch,
/// so an intent journal either commits a complete new state or restores the original one.
/// </summary>
sealed class WorldSaveTransaction
{
    /// <summary>
    /// Source set means copy, Text set means write, and both null means delete. Overwrite allows
    /// replacing a file that already exists, so Delete always sets it.
    /// </summary>
    private sealed record Change(string Target, string? Source, string? Text, bool Overwrite);

    /// <summary>
    /// Static, so commits and recoveries from every instance run one at a time.
    /// WorldSystemsChange.SaveChange also holds it around its load, compare and save.
    /// </summary>
    internal static readonly object Sync = new();
    private const string FolderName = ".world_operations";
    private const string ManifestName = "operation.json";
    private const string CommitName = "committed";
    private const string FinishedSuffix = ".finished";
    private readonly string _root;
    /// <summary>
    /// Called as (staged file, target, overwrite) and defaults to CopyAtomic.
    /// </summary>
    private readonly Action<string, string, bool> _install;
    private readonly List<Change> _changes = new();

    internal WorldSaveTransaction(string root, Action<string, string, bool>? install = null)
    {
        // Normalized once so that GetRelativePath and SameSpelling compare against the same
        // spelling that SafePath uses.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        _install = install ?? CopyAtomic;
    }

    internal void Copy(string source, string target, bool overwrite = false) => Add(new Change(target, source, null, overwrite));

    internal void Write(string target, string text, bool overwrite = false) => Add(new Change(target, null, text, overwrite));

    internal void Delete(string target) => Add(new Change(target, null, null, true));

    private void Add(Change change)
    {
        // Resolved against the root and checked before queueing. Each target may appear only once,
        // so journal entry i and slots before/i and after/i describe that one file.
        string target = SafePath(_root, Path.GetRelativePath(_root, Path.GetFullPath(change.Target)));
        foreach (Change previous in _changes)
        {
            if (StoragePaths.SameFile(previous.Target, target)) throw new InvalidOperationException("Duplicate world-operation target.");
        }
        _changes.Add(change with { Target = target });
    }

    internal void Commit()
    {
        lock (Sync)
        {
            // A leftover operation must be finished or rolled back first, or this operation's
            // "before" copies could capture half-installed files.
            Recover(_root);
            // The GUID "N" name is the only folder form RecoverCore accepts.
            string folder = Path.Combine(_root, FolderName, Guid.NewGuid().ToString("N"));
            JsonArray journal = new();
            bool renamed = false;
            bool committed = false;
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "before"));
                Directory.CreateDirectory(Path.Combine(folder, "after"));
                for (int i = 0; i < _changes.Count; i++)
                {
                    Change change = _changes[i];
                    // Checked again at commit time, because a link may have appeared since Add.
                    SafePath(_root, Path.GetRelativePath(_root, change.Target));
                    if (Directory.Exists(change.Target)) throw new IOException(Loc.F("A folder occupies '{0}'.", change.Target));
                    bool existed = File.Exists(change.Target);
                    if (existed && !change.Overwrite) throw new IOException(Loc.F("A saved file already exists at '{0}'.", change.Target));
                    // The original is flushed to disk before anything else happens, so a power
                    // loss can never leave a rollback without it.
                    if (existed) { File.Copy(change.Target, Slot(folder, "before", i)); Flush(Slot(folder, "before", i)); }
                    bool wanted = change.Source is not null || change.Text is not null;
                    if (change.Source is not null)
                    {
                        // Validate the source inside the data folder before copying it.
                        SafePath(_root, Path.GetRelativePath(_root, Path.GetFullPath(change.Source)));
                        File.Copy(change.Source, Slot(folder, "after", i));
                        Flush(Slot(folder, "after", i));
                    }
                    else if (change.Text is not null) { File.WriteAllText(Slot(folder, "after", i), change.Text); Flush(Slot(folder, "after", i)); }
                    // The entry's index matches the slot index. "before" records whether the
                    // target existed, and "after" records whether new content is staged, which is
                    // false for a delete.
                    AotJson.Add(journal, new JsonObject
                    {
                        ["path"] = Path.GetRelativePath(_root, change.Target),
                        ["before"] = existed,
                        ["after"] = wanted,
                    });
                }
                // Once this manifest exists, recovery treats the operation as started, and from
                // here on a failure must roll back rather than just delete the staging folder.
                AppPaths.WriteAllTextAtomic(Path.Combine(folder, ManifestName),
                    new JsonObject { ["schemaVersion"] = 1, ["changes"] = journal }.ToJsonString(), durable: true);
                renamed = true;

                // The journal is durable; install each staged file or delete its target.
                for (int i = 0; i < _changes.Count; i++)
                {
                    Change change = _changes[i];
                    if (change.Source is not null || change.Text is not null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(change.Target)!);
                        _install(Slot(folder, "after", i), change.Target, change.Overwrite);
                    }
                    else if (File.Exists(change.Target)) File.Delete(change.Target);
                }

                // Recovery reads this marker with the text "complete" as proof that every target
                // was installed, so the new state is kept.
                AppPaths.WriteAllTextAtomic(Path.Combine(folder, CommitName), "complete", durable: true);
                committed = true;
            }
            catch (Exception failure)
            {
                // Any install failure rolls every target back before the commit marker exists.
                if (renamed)
                {
                    // If the rollback itself fails, the folder is left unfinished, so a later
                    // Recover tries again. The original failure is kept as the inner exception.
                    try { RollBack(_root, folder, journal); }
                    catch (Exception recovery)
                    {
                        throw new IOException(Loc.F("The world operation could not finish or roll back. Original files are preserved in '{0}'. {1}", folder, recovery.Message), failure);
                    }
                }
                // A rolled-back operation is marked finished. A failure before the manifest
                // touched no target, so its staging folder is simply removed.
                if (renamed) Finish(folder);
                else TryRemove(folder);
                throw;
            }
            finally { if (committed) Finish(folder); }
        }
    }

    /// <summary>Finish or roll back an operation after a crash. Unknown external changes are preserved.</summary>
    internal static void Recover(string root)
    {
        // Any of these failures becomes one IOException that names the journal folder, which
        // blocks further use of saved worlds until recovery succeeds.
        try { RecoverCore(root); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or
            InvalidDataException or System.Text.Json.JsonException or InvalidOperationException or FormatException or OverflowException)
        {
            string journal = Path.Combine(root, FolderName);
            throw new IOException(Loc.F("A previous world operation needs recovery before saved worlds can be used. Its original files are kept in '{0}'. {1}", journal, problem.Message), problem);
        }
    }

    private static void RecoverCore(string root)
    {
        lock (Sync)
        {
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            string operations = SafePath(root, FolderName);
            if (!Directory.Exists(operations)) return;
            foreach (string folder in OrdinalListing.Directories(operations))
            {
                SafePath(root, Path.GetRelativePath(root, folder));
                string name = Path.GetFileName(folder);
                bool finished = name.EndsWith(FinishedSuffix, StringComparison.Ordinal);
                string id = finished ? name[..^FinishedSuffix.Length] : name;
                // An unexpected folder name stops recovery instead of being deleted or ignored.
                if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Unknown world-operation recovery folder '" + folder + "'.");
                if (finished) TryRemove(folder);
                else
                {
                    string manifestPath = SafePath(root, Path.GetRelativePath(root, Path.Combine(folder, ManifestName)));
                    // Targets are installed only after the manifest is durable, so without a
                    // manifest nothing needs undoing.
                    if (!File.Exists(manifestPath)) TryRemove(folder); // crash before intent was durable
                    else
                    {
                        if (JsonNode.Parse(File.ReadAllText(manifestPath)) is not JsonObject manifest
                            || manifest["schemaVersion"]?.GetValue<int>() != 1
                            || manifest["changes"] is not JsonArray changes)
                            throw new InvalidDataException("Unsupported operation journal.");
                        string commit = SafePath(root, Path.GetRelativePath(root, Path.Combine(folder, CommitName)));
                        // With a valid receipt, the installed state is final and only cleanup
                        // remains; otherwise the operation is undone.
                        if (File.Exists(commit))
                        {
                            if (File.ReadAllText(commit) != "complete") throw new InvalidDataException("Invalid commit receipt.");
                        }
                        else RollBack(root, folder, changes);
                        Finish(folder);
                    }
                }
            }
        }
    }

    private static void RollBack(string root, string folder, JsonArray changes)
    {
        // Entries are undone in the reverse of the order they were installed.
        for (int i = changes.Count - 1; i >= 0; i--)
        {
            if (changes[i] is not JsonObject entry || entry["path"] is null || entry["before"] is null || entry["after"] is null)
                throw new InvalidDataException("Invalid world-operation recovery entry.");
            string target = SafePath(root, entry["path"]!.GetValue<string>());
            bool existed = entry["before"]!.GetValue<bool>();
            bool wanted = entry["after"]!.GetValue<bool>();
            string before = Slot(folder, "before", i);
            string after = Slot(folder, "after", i);
            // Never let a journal path escape the data folder.
            SafePath(root, Path.GetRelativePath(root, before));
            SafePath(root, Path.GetRelativePath(root, after));
            if (Directory.Exists(target)) throw new IOException(Loc.F("A folder now occupies recovery target '{0}'.", target));
            // Example for a Write to a new file (before false, after true): if the target matches
            // after/i it is deleted below; if it differs, the change came from outside and the
            // method throws. For an overwritten file, a target that matches before/i is already
            // restored and is skipped.
            if (File.Exists(target))
            {
                // Never discard a change made outside the operation; it is reported instead.
                if (existed && EqualFiles(target, before)) continue;
                // For a delete, wanted is false, so the method throws here without opening the
                // after/i slot, which does not exist.
                if (!wanted || !EqualFiles(target, after)) throw new IOException(Loc.F("'{0}' changed outside the world operation; it was preserved.", target));
            }
            // An original that is missing from disk is also copied back from its "before" slot.
            if (existed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                CopyAtomic(before, target, overwrite: true);
            }
            else if (File.Exists(target)) File.Delete(target);
        }
    }

    /// <summary>
    /// Compares the files by their SHA-256 digests. Both files must exist, or OpenRead throws.
    /// </summary>
    private static bool EqualFiles(string first, string second)
    {
        using FileStream a = File.OpenRead(first); using FileStream b = File.OpenRead(second);
        return Convert.ToHexString(SHA256.HashData(a)) == Convert.ToHexString(SHA256.HashData(b));
    }

    /// <summary>
    /// Slot file name is folder/phase/index, with the index written in invariant digits.
    /// </summary>
    private static string Slot(string folder, string phase, int index) => Path.Combine(folder, phase, index.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Resolves relative against root. A result that climbs out of root or lands on another root is
    /// rejected; for example "..\x" gives back "..\x".
    /// </summary>
    private static string SafePath(string root, string relative)
    {
        string path = Path.GetFullPath(Path.Combine(root, relative));
        string back = Path.GetRelativePath(root, path);
        if (Path.IsPathRooted(back) || back == ".." || back.StartsWith(".." + Path.DirectorySeparatorChar))
            throw new InvalidDataException("World-operation path escapes the data folder.");
        // Walks from the path up to the root and rejects any existing component that is a reparse
        // point. Components that do not exist yet are skipped.
        for (string detector = path; !StoragePaths.SameSpelling(detector, root); detector = Path.GetDirectoryName(detector)!)
        {
            try { if ((File.GetAttributes(detector) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("World-operation path is a link: '" + detector + "'."); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
        return path;
    }

    /// <summary>
    /// Lets callers check a path against the same rules without queueing a change.
    /// </summary>
    internal static void ValidatePath(string root, string path)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        SafePath(root, Path.GetRelativePath(root, Path.GetFullPath(path)));
    }

    /// <summary>
    /// The target is replaced in one move, so it is either the old file or a complete flushed copy.
    /// The finally block removes the temporary file if any step fails.
    /// </summary>
    private static void CopyAtomic(string source, string target, bool overwrite)
    {
        string temporary = target + ".tmp" + Guid.NewGuid().ToString("N");
        try { File.Copy(source, temporary); Flush(temporary); File.Move(temporary, target, overwrite); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void Flush(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.ReadWrite);
        // Forces the written bytes to the device, not just the OS cache.
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Best effort: a folder that cannot be removed now is retried by a later Recover.
    /// </summary>
    private static void TryRemove(string folder) { try { Directory.Delete(folder, recursive: true); } catch (Exception pre) when (pre is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// Renaming to ".finished" first means a folder that is only partly deleted is later removed
    /// rather than rolled back. If the rename fails, the folder stays for Recover to handle.
    /// </summary>
    private static void Finish(string folder)
    {
        string marked = folder + FinishedSuffix;
        try { Directory.Move(folder, marked); }
        catch (Exception pre) when (pre is IOException or UnauthorizedAccessException) { return; }
        TryRemove(marked);
    }
}
