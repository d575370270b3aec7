namespace GarleZa.Persistence;

/// <summary>
/// Keeps a verified download in the staging folder so a later run can reuse
/// it instead of downloading the same archive again.
/// </summary>
public static class DesktopUpdateStaging {
    /// <summary>
    /// The downloaded archive.
    /// </summary>
    public const string ArchiveName = "download.part";

    /// <summary>
    /// Which release <see cref="ArchiveName"/> is for, so an archive of a
    /// different release is never mistaken for the one already staged.
    /// </summary>
    public const string ArchiveReleaseName = "download.sha256";

    public static string ArchivePath(string staging) => Path.Combine(staging, ArchiveName);

    /// <summary>
    /// Records which release the archive is for, first deleting a left-over
    /// archive that belongs to a different one.
    /// </summary>
    public static void ClaimArchive(string staging, string sha256) {
        Directory.CreateDirectory(staging);
        var marker = Path.Combine(staging, ArchiveReleaseName);
        var archive = ArchivePath(staging);
        // Trimmed so a trailing newline in the marker does not make a matching hash look
        // different.
        var known = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "";
        // The hash comparison ignores case, so the same release written in different case keeps
        // its archive. The marker is written only after the stale archive is gone. A failure
        // between the two steps therefore never leaves a new marker labelling an old archive.
        if (!string.Equals(known, sha256, StringComparison.OrdinalIgnoreCase) && File.Exists(archive)) File.Delete(archive);
        File.WriteAllText(marker, sha256);
    }

    /// <summary>
    /// Removes the backup and the staging folder. An archive last written
    /// within <see cref="PartialLifetime"/> is kept, together with its
    /// marker; everything else in staging goes.
    /// </summary>
    public static void Clean(string staging, string backup, DateTime utcNow) {
        if (Directory.Exists(backup)) Directory.Delete(backup, recursive: true);
        if (!Directory.Exists(staging)) return;
        var archive = ArchivePath(staging);
        // Age counts from the last write, so a download resumed within the week stays. An archive
        // last written eight days before utcNow is deleted with the rest.
        var keepPartial = File.Exists(archive) && utcNow - File.GetLastWriteTimeUtc(archive) < PartialLifetime;
        foreach (var entry in new DirectoryInfo(staging).EnumerateFileSystemInfos()) {
            if (keepPartial && (string.Equals(entry.Name, ArchiveName, StringComparison.Ordinal) ||
                                string.Equals(entry.Name, ArchiveReleaseName, StringComparison.Ordinal))) continue;
            // The plan, result and anything else in staging are removed even when the archive is
            // kept.
            if (entry is DirectoryInfo d) d.Delete(recursive: true); else entry.Delete();
        }
        // A kept archive needs its folder, so staging itself goes only when nothing is kept.
        if (!keepPartial) Directory.Delete(staging, recursive: true);
    }

    /// <summary>How long after its last write an archive is still worth
    /// keeping for reuse.</summary>
    public static readonly TimeSpan PartialLifetime = TimeSpan.FromDays(7);
}
