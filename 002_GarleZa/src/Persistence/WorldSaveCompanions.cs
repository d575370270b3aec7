/*
 * Carries a world's companion data when the world is renamed, duplicated or deleted: its
 * manual-save folder, its session rocket folder, and its career mission-attempt file at a primary
 * or a legacy path. Each change is queued on a WorldSaveTransaction rather than made directly, and
 * each path is checked against the storage root. Transfer refuses occupied destinations, rewrites
 * the sponsored-flight attempt and the mission attempt so they name the new world, and removes the
 * sources when moving. Delete copies records that do not clearly belong to the world into recovery
 * locations before removing them. RemoveEmptyFolder clears the empty directories that remain
 * afterwards.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core;
using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

internal sealed class WorldSaveCompanions
{
    /// <summary>
    /// File names longer than this are treated as absent by ScenarioExists without touching the
    /// file system.
    /// </summary>
    private const int LegacyFilenameMaxChars = 255;
    private readonly string _root;
    private readonly ManualSaveStore _manual;
    private readonly CareerScenarioRunStore _scenarios;

    internal WorldSaveCompanions(string root)
    {
        _root = StoragePaths.Normalize(root);
        _manual = new ManualSaveStore(root);
        _scenarios = new CareerScenarioRunStore(root);
    }

    /// <summary>
    /// move = true renames and move = false duplicates. The mission attempt is handled after the
    /// folders, whichever folder branch runs.
    /// </summary>
    internal void Transfer(WorldSaveTransaction operation, string from, string to, bool move)
    {
        var source = ResolveManualFolder(from);
        var destination = _manual.WorldFolder(to);
        // Keys hash the trimmed name, so names that differ only in leading or trailing whitespace
        // share a key. In that case no files are copied and only the sponsored attempt is
        // rewritten in place, with overwrite enabled.
        var keyOnly = WorldSaveStorage.Key(from) == WorldSaveStorage.Key(to);
        if (!keyOnly)
        {
            // A destination folder that is missing or empty is accepted; a file there, or any
            // entry inside it, aborts before anything is queued.
            RefuseOccupiedFolder(destination);
            RefuseOccupiedFolder(_manual.LegacyWorldFolder(to));
            foreach (var path in FilesIn(source))
            {
                var target = Path.Combine(destination, Path.GetRelativePath(source, path));
                // The sponsored attempt is re-encoded for the new world rather than copied, so its
                // saved name and checkpoint name follow the rename.
                if (IsSponsoredAttempt(source, path)) operation.Write(target, RebindSponsored(path, from, to), false);
                else operation.Copy(path, target, false);
                if (move) operation.Delete(path);
            }
            var localSource = SessionRocketLibrary.DirectoryFor(_root, from);
            var localDestination = SessionRocketLibrary.DirectoryFor(_root, to);
            RefuseOccupiedFolder(localDestination, Loc.T("shared rockets"));
            foreach (var path in FilesIn(localSource))
            {
                operation.Copy(path, Path.Combine(localDestination, Path.GetRelativePath(localSource, path)), false);
                if (move) operation.Delete(path);
            }
        }
        else
        {
            var assignment = Path.Combine(source, ".assignment", "attempt.json");
            if (File.Exists(assignment)) operation.Write(assignment, RebindSponsored(assignment, from, to), true);
        }

        var primary = _scenarios.PathFor(from);
        var legacy = _scenarios.LegacyPathFor(from);
        var destinationPath = _scenarios.PathFor(to);
        // Both possible mission-attempt destinations must be free unless the key is unchanged,
        // where the destination may be the source itself.
        if (!keyOnly) { RefuseOccupiedFile(destinationPath); RefuseOccupiedFile(_scenarios.LegacyPathFor(to)); }
        var hasPrimary = ScenarioExists(primary);
        var hasLegacy = ScenarioExists(legacy);
        // The primary path wins when both exist; with neither, there is no mission attempt to
        // carry over.
        var sourcePath = hasPrimary ? primary : hasLegacy ? legacy : null;
        if (sourcePath == null) return;
        string content;
        try
        {
            content = File.ReadAllText(sourcePath);
            var run = CareerScenarioRunCodec.Decode(content);
            // A run saved for another world is refused rather than relabelled; the catch below
            // turns this into an IOException that names the kept file.
            if (run.CareerSaveName != from) throw new InvalidDataException("The mission attempt belongs to a different world.");
            var node = JsonNode.Parse(content)!.AsObject();
            node["careerSaveName"] = to;
            var checkpoint = run.Checkpoint.Name;
            // Only a checkpoint named after the world is renamed. For example, moving "Alpha" to
            // "Beta" turns "Alpha · Launch" into "Beta · Launch", while "Alphabet · Launch" stays
            // unchanged because the separator must follow the exact name.
            if (checkpoint == from || checkpoint.StartsWith(from + " · ", StringComparison.Ordinal))
                node["checkpoint"]!["name"] = to + checkpoint.Substring(from.Length);
            content = node.ToJsonString();
        }
        catch (Exception error) when (error is SavegameCodecException or JsonException or InvalidOperationException or InvalidDataException or FormatException or OverflowException or IOException or UnauthorizedAccessException)
        {
            throw new IOException(Loc.F("The mission attempt needs recovery before this world can be renamed or duplicated. Its file has been kept at '{0}'. {1}", sourcePath, error.Message), error);
        }
        // Overwrite is allowed only when the destination is the very file being read.
        operation.Write(destinationPath, content, StoragePaths.SameFile(sourcePath, destinationPath));
        if (!move) return;
        // The primary file is kept when it is also the destination, otherwise the rename would
        // delete its own output.
        if (hasPrimary && !StoragePaths.SameFile(primary, destinationPath)) operation.Delete(primary);
        // When the primary was the source, the unused legacy file is archived under
        // scenario_recovery before deletion, so its content is not lost.
        if (hasLegacy) { if (!StoragePaths.SameFile(legacy, sourcePath)) Archive(operation, legacy, from); operation.Delete(legacy); }
    }

    /// <summary>
    /// Files are deleted one by one through the transaction. The sponsored attempt is copied to the
    /// recovery path first unless it decodes and names this world.
    /// </summary>
    internal void Delete(WorldSaveTransaction operation, string name)
    {
        var folder = ResolveManualFolder(name);
        foreach (var path in FilesIn(folder))
        {
            if (IsSponsoredAttempt(folder, path))
            {
                var matches = false;
                // Decode failures leave matches false, so an unreadable attempt is preserved
                // rather than silently dropped.
                try { matches = SponsoredAssignmentCodec.Decode(File.ReadAllText(path)).SponsoredSaveName == name; }
                catch (Exception error) when (error is SavegameCodecException or JsonException or InvalidOperationException or FormatException or OverflowException) { }
                if (!matches) operation.Copy(path, SponsoredAssignmentStore.RecoveryPath(_root, name), false);
            }
            operation.Delete(path);
        }
        foreach (var path in FilesIn(SessionRocketLibrary.DirectoryFor(_root, name))) operation.Delete(path);
        DeleteScenario(operation, _scenarios.PathFor(name), name);
        DeleteScenario(operation, _scenarios.LegacyPathFor(name), name);
    }

    private static bool IsSponsoredAttempt(string folder, string path) => StoragePaths.SameFile(path, Path.Combine(folder, ".assignment", "attempt.json"));

    /// <summary>
    /// Throws IOException, naming the kept file, when the attempt cannot be read or decoded or
    /// belongs to another world. The new checkpoint name is fixed as the target name plus " ·
    /// Sponsored flight".
    /// </summary>
    private static string RebindSponsored(string path, string from, string to)
    {
        try
        {
            var attempt = SponsoredAssignmentCodec.Decode(File.ReadAllText(path));
            if (attempt.SponsoredSaveName != from) throw new InvalidDataException("The sponsored flight belongs to another world.");
            return SponsoredAssignmentCodec.Encode(attempt with { SponsoredSaveName = to, Checkpoint = attempt.Checkpoint with { Name = to + " · Sponsored flight" } });
        }
        catch (Exception error) when (error is SavegameCodecException or JsonException or InvalidOperationException or InvalidDataException or FormatException or OverflowException or IOException or UnauthorizedAccessException)
        {
            throw new IOException(Loc.F("The sponsored flight needs recovery before this world can be renamed or duplicated. Its file has been kept at '{0}'. {1}", path, error.Message), error);
        }
    }
    private string ResolveManualFolder(string name)
    {
        var folder = _manual.ResolveWorldFolder(name);
        // A load warning from the manual store blocks every operation that goes through this
        // method, before any path is touched.
        if (_manual.LoadWarning != null)
            throw new IOException(Loc.F("Recover this world's older manual saves before renaming, duplicating or deleting it. {0}", _manual.LoadWarning));
        WorldSaveTransaction.ValidatePath(_root, folder);
        if (File.Exists(folder)) throw new IOException(Loc.F("A file occupies the manual-save folder '{0}'.", folder));
        return folder;
    }

    private void DeleteScenario(WorldSaveTransaction operation, string path, string name)
    {
        if (!ScenarioExists(path)) return;
        var current = false;
        try
        {
            var run = CareerScenarioRunCodec.Decode(File.ReadAllText(path));
            // Only a run that names this world and has template version 11 is deleted without an
            // archived copy; anything else, including undecodable files, is archived first.
            current = run.CareerSaveName == name && run.TemplateVersion == 11;
        }
        catch (Exception error) when (error is SavegameCodecException or JsonException or InvalidOperationException or FormatException or OverflowException) { }
        if (!current) Archive(operation, path, name);
        operation.Delete(path);
    }
    private void Archive(WorldSaveTransaction operation, string path, string name)
    {
        // A random GUID suffix lets repeated archives for the same world sit side by side under
        // scenario_recovery.
        var target = Path.Combine(_root, "scenario_recovery", WorldSaveStorage.Key(name) + "-" + Guid.NewGuid().ToString("N") + ".json");
        operation.Copy(path, target, false);
    }

    private bool ScenarioExists(string path)
    {
        if (Path.GetFileName(path).Length > LegacyFilenameMaxChars) return false;
        WorldSaveTransaction.ValidatePath(_root, path);
        if (Directory.Exists(path)) throw new IOException(Loc.F("A folder occupies the mission-attempt file '{0}'.", path));
        return File.Exists(path);
    }
    private void RefuseOccupiedFile(string path)
    {
        if (ScenarioExists(path)) throw new IOException(Loc.F("The destination already has a mission attempt at '{0}'. Its file was kept.", path));
    }

    private void RefuseOccupiedFolder(string path, string what = "")
    {
        WorldSaveTransaction.ValidatePath(_root, path);
        // An empty existing directory does not count as occupied; the default description is used
        // when none is supplied.
        var occupied = File.Exists(path) || Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
        if (occupied) throw new IOException(Loc.F("The destination already has {0} at '{1}'. They were kept.", what.Length == 0 ? Loc.T("manual-save files") : what, path));
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and returns files only, validating every
    /// directory and entry against the root. A missing folder yields an empty list.
    /// </summary>
    private List<string> FilesIn(string folder)
    {
        var files = new List<string>();
        var pending = new Stack<string>();
        if (Directory.Exists(folder)) pending.Push(folder);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            WorldSaveTransaction.ValidatePath(_root, current);
            foreach (var entry in OrdinalListing.Entries(current))
            {
                WorldSaveTransaction.ValidatePath(_root, entry);
                if (Directory.Exists(entry)) pending.Push(entry);
                else files.Add(entry);
            }
        }
        return files;
    }
    internal void RemoveEmptyFolder(string name)
    {
        var folder = _manual.WorldFolder(name);
        // Both removals share one try, so an exception from the manual folder skips the rocket
        // folder.
        try { RemoveEmptyTree(folder); RemoveEmptyTree(SessionRocketLibrary.DirectoryFor(_root, name)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    private void RemoveEmptyTree(string folder)
    {
        WorldSaveTransaction.ValidatePath(_root, folder);
        if (!Directory.Exists(folder)) return;
        foreach (var child in OrdinalListing.Directories(folder)) RemoveEmptyTree(child);
        // Directory.Delete without recursion throws IOException on a folder that still holds
        // entries. Children are removed first, and any folder that still contains files stops the
        // removal, and RemoveEmptyFolder ignores that exception.
        Directory.Delete(folder);
    }
}
