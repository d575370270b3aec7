using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

/// <summary>
/// Copies the new release over the old one.
/// </summary>
/// <remarks>
/// Each installed entry is moved into the backup folder and replaced by the
/// release's copy, one entry at a time. A step that fails with an I/O or access
/// error is retried briefly; if it still fails, everything this attempt placed
/// is removed and everything it moved aside is put back.
/// </remarks>
public sealed class DesktopUpdateInstaller {
    readonly DesktopUpdatePlan _plan;
    readonly Action<string> _log;

    public DesktopUpdateInstaller(DesktopUpdatePlan plan, Action<string>? log = null) {
        _plan = plan;
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Replaces a whole folder. Without one, a plain CopyTree is used.
    /// </summary>
    public Func<string, string, bool>? CopyDirectory { get; init; }

    /// <summary>Waits between attempts. Tests pass a no-op.</summary>
    public Action<int> Sleep { get; init; } = Thread.Sleep;

    /// <summary>
    /// How many times to try one step before giving up.
    /// </summary>
    public int Attempts { get; init; } = 40;

    /// <summary>Milliseconds between attempts.</summary>
    public int RetryDelayMs { get; init; } = 250;

    public DesktopUpdateResult Apply() {
        var moved = new List<(string Live, string Saved)>();
        var placed = new List<string>();
        try {
            var entries = Entries();
            if (entries.Count == 0) throw new IOException("The downloaded release is empty.");
            // Relaunch is mapped into the payload by its path relative to Target. For example,
            // Target /g and Relaunch /g/bin/game checks Payload/bin/game. This runs before
            // anything is moved, so a bad release fails with nothing to roll back.
            if (!File.Exists(Path.Combine(_plan.Payload, Path.GetRelativePath(_plan.Target, _plan.Relaunch)))) {
                throw new IOException("The downloaded release has no game executable.");
            }

            // A backup left by an earlier run would make the moves into it fail.
            Retry(() => DeleteEntry(_plan.Backup), "clear the old backup");
            // macOS: the whole old .app becomes the backup (one move below).
            if (_plan.Platform != DesktopPlatform.MacOS) Directory.CreateDirectory(_plan.Backup);

            foreach (var (source, live, saved) in entries) {
                if (Exists(live)) {
                    Retry(() => MoveEntry(live, saved), "move " + live + " aside");
                    // Recorded only after the move succeeds. A failed move leaves the live entry
                    // where it was, so rollback has nothing to put back.
                    moved.Add((live, saved));
                }
                // Recorded before the copy, so a copy that fails partway still has its partial
                // output removed on rollback.
                placed.Add(live);
                Retry(() => CopyEntry(source, live), "install " + live);
            }

            // Confirms the executable is present in its live location, not just in the payload.
            if (!File.Exists(_plan.Relaunch)) {
                throw new IOException("The new game executable is missing after install: " + _plan.Relaunch);
            }
            _log("installed " + _plan.ToVersion + " over " + _plan.FromVersion);
            return new DesktopUpdateResult(true, _plan.FromVersion, _plan.ToVersion);
        } catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidOperationException) {
            _log("install failed: " + exc.Message);
            var restored = Restore(moved, placed);
            var message = restored ? exc.Message : exc.Message + " The previous version could not be fully restored.";
            return new DesktopUpdateResult(false, _plan.FromVersion, _plan.ToVersion, message);
        }
    }

    /// <summary>
    /// What makes up the install. Other platforms replace entry by entry;
    /// macOS replaces the whole .app as one entry.
    /// </summary>
    List<(string Source, string Live, string Saved)> Entries() {
        var entries = new List<(string Source, string Live, string Saved)>();
        if (_plan.Platform == DesktopPlatform.MacOS) {
            // On macOS the payload folder becomes the new .app and the whole Target moves to
            // Backup. A missing payload yields no entries, which Apply reports as an empty
            // release.
            if (Directory.Exists(_plan.Payload)) entries.Add((_plan.Payload, _plan.Target, _plan.Backup));
            return entries;
        }
        if (!Directory.Exists(_plan.Payload)) return entries;
        foreach (var info in new DirectoryInfo(_plan.Payload).EnumerateFileSystemInfos()) {
            // The update's own staging folder never belongs in an install.
            if (string.Equals(info.Name, ".rf-update", StringComparison.OrdinalIgnoreCase)) continue;
            entries.Add((info.FullName, Path.Combine(_plan.Target, info.Name), Path.Combine(_plan.Backup, info.Name)));
        }
        return entries;
    }

    /// <summary>Puts back what this attempt moved; true only if every step worked.</summary>
    bool Restore(List<(string Live, string Saved)> moved, List<string> placed) {
        var clean = true;
        // Placed entries are removed first, because restoring a moved entry needs its live path to
        // be free. Both lists are walked newest-first.
        for (var i = placed.Count - 1; i >= 0; i--) {
            var item = placed[i];
            try {
                // An entry whose copy failed before creating anything may not exist, so there is
                // nothing to remove.
                if (Exists(item)) Retry(() => DeleteEntry(item), "remove " + item);
            } catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) {
                _log("rollback could not remove " + item + ": " + exc.Message);
                clean = false;
            }
        }
        for (var i = moved.Count - 1; i >= 0; i--) {
            var (live, saved) = moved[i];
            try {
                Retry(() => MoveEntry(saved, live), "restore " + live);
            } catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) {
                _log("rollback could not restore " + live + ": " + exc.Message);
                clean = false;
            }
        }
        _log(clean ? "previous version restored" : "previous version only partly restored");
        return clean;
    }

    void Retry(Action action, string what) {
        for (var attempt = 1; ; attempt++) {
            try {
                action();
                return;
            } catch (Exception exc) when ((exc is IOException or UnauthorizedAccessException) && attempt < Attempts) {
                // Only the first failure of a step is logged, so up to 40 attempts do not flood
                // the log.
                if (attempt == 1) _log("retrying " + what + ": " + exc.Message);
                Sleep(RetryDelayMs);
            }
        }
    }

    /// <summary>True for a file, a directory or a link, even a dangling one.</summary>
    static bool Exists(string path) => File.Exists(path) || Directory.Exists(path) || IsLink(path);

    /// <summary>
    /// Whether the path is a symbolic link.
    /// </summary>
    static bool IsLink(string path) { try { return new FileInfo(path).LinkTarget is not null; } catch (IOException) { return false; } }

    /// <summary>
    /// A symlink moves as a rename of the link itself rather than through
    /// Directory.Move.
    /// </summary>
    static void MoveEntry(string from, string to) {
        if (Directory.Exists(from) && !IsLink(from)) Directory.Move(from, to);
        else File.Move(from, to);
    }

    static void DeleteEntry(string path) {
        if (Directory.Exists(path) && !IsLink(path)) {
            // This must run before the recursive delete, which would otherwise stop at the first
            // read-only file.
            ClearReadOnly(path);
            Directory.Delete(path, recursive: true);
        } else if (File.Exists(path) || IsLink(path)) {
            // A read-only file refuses to be deleted.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
    }

    /// <summary>Windows marks some installed files read-only, and Directory.Delete
    /// refuses to remove anything under one.</summary>
    static void ClearReadOnly(string folder) {
        if (!OperatingSystem.IsWindows()) return;
        foreach (var file in OrdinalListing.Files(folder, "*", SearchOption.AllDirectories)) File.SetAttributes(file, FileAttributes.Normal);
    }

    void CopyEntry(string source, string destination) {
        // CopyEntry runs under Retry. A failed attempt can leave a partial destination, which
        // File.Copy and CreateSymbolicLink would then refuse to overwrite.
        if (Exists(destination)) DeleteEntry(destination);
        if (Directory.Exists(source) && !IsLink(source)) {
            if (CopyDirectory is not null) {
                if (!CopyDirectory(source, destination)) throw new IOException("Could not copy " + source + " to " + destination + ".");
            } else {
                CopyTree(source, destination);
            }
            return;
        }
        CopyFile(source, destination);
    }

    /// <summary>
    /// Replicates a directory's structure, preserving symlinks.
    /// </summary>
    public static void CopyTree(string source, string destination) {
        Directory.CreateDirectory(destination);
        foreach (var info in new DirectoryInfo(source).EnumerateFileSystemInfos()) {
            var path = Path.Combine(destination, info.Name);
            // The link check comes first because a link to a folder also enumerates as a
            // DirectoryInfo. Recursing into it would copy the target's contents. The stored target
            // is reused as is, so relative links stay relative.
            if (info.LinkTarget is not null) File.CreateSymbolicLink(path, info.LinkTarget);
            else if (info is DirectoryInfo d) CopyTree(d.FullName, path);
            else CopyFile(((FileInfo)info).FullName, path);
        }
    }

    static void CopyFile(string source, string destination) {
        // A link has to stay a link: File.Copy would read it through to its
        // target and duplicate it as a file.
        if (new FileInfo(source).LinkTarget is { } link) { File.CreateSymbolicLink(destination, link); return; }
        File.Copy(source, destination);
        // Execute bits are mode bits and do not survive a plain File.Copy, which
        // would leave the game's own executable and its loaders unlaunchable.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(destination, File.GetUnixFileMode(source));
    }
}
