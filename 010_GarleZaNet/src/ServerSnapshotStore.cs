using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace GarleZa.Net;

/// <summary>
/// State kept for a server that stops responding, so "why did it stop?" is answerable after the
/// fact. Each snapshot is a folder holding a text report and, when a save exists, a
/// gzip-compressed copy of the world. Folders are bounded by count, and only the newest keep
/// their world copy, so stalls that keep coming cannot fill the disk.
/// </summary>
public static class ServerSnapshotStore
{
    public const string ReportFile = "report.txt";
    public const string WorldFile  = "world.json.gz";

    /// <summary>What started the snapshot. Carried into the folder name so a listing can be read
    /// without opening the report.</summary>
    public enum Kind
    {
        Spike,
        Slow,
        Stuck,
        Manual,
        Skip,
    }

    /// <summary>
    /// The folder a snapshot is written to: UTC, to the second, then the kind. The name has to
    /// sort into chronological order on its own, because that is how <see cref="Prune"/> decides
    /// what is oldest, without reading a timestamp out of the report.
    /// </summary>
    public static string FolderName(DateTime utc, Kind kind) =>
        utc.ToUniversalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) +
        "-" + kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Writes one snapshot: <paramref name="report"/> as <see cref="ReportFile"/>, and the world at
    /// <paramref name="worldSavePath"/> gzip-compressed as <see cref="WorldFile"/> in the same
    /// folder, then prunes the older snapshots.
    /// </summary>
    /// <param name="root">The snapshots directory.</param>
    /// <param name="utc">The time to name the folder by.</param>
    /// <param name="report">The human-readable report, as written by the server.</param>
    /// <param name="worldSavePath">The last save file the server wrote, or <c>null</c>.</param>
    /// <param name="keepSnapshots">How many folders to keep at all, oldest deleted first.</param>
    /// <param name="keepWorldCopies">How many of the newest folders keep their world copy; the rest keep only their report.</param>
    /// <returns>The folder the snapshot was written to.</returns>
    /// <remarks>
    /// The live save is read through a handle that shares reading, writing and deletion, so the
    /// server is never kept from overwriting it. A failed copy is recorded in the report.
    /// </remarks>
    public static string Write(string root, DateTime utc, Kind kind, string report, string? worldSavePath,
        int keepSnapshots, int keepWorldCopies)
    {
        Directory.CreateDirectory(root);

        // The second is enough to name a folder, not to be unique: two snapshots can fire in the
        // same second.
        string dir = Path.Combine(root, FolderName(utc, kind));
        for (int n = 2; Directory.Exists(dir); n++)
        {
            // A same-second repeat gets "-2", "-3" and so on, which sorts after the name without a
            // suffix.
            dir = Path.Combine(root, FolderName(utc, kind) + "-" + n);
        }
        Directory.CreateDirectory(dir);

        // The report is written first, so it exists even when the world copy fails.
        File.WriteAllText(Path.Combine(dir, ReportFile), report);

        if (worldSavePath is not null && File.Exists(worldSavePath))
        {
            try
            {
                // FileShare.Delete also lets the server delete or replace the save while it is
                // being read.
                using var src = new FileStream(worldSavePath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var dst = new FileStream(Path.Combine(dir, WorldFile), FileMode.CreateNew,
                    FileAccess.Write);
                // Declared last so it is disposed first, writing the gzip trailer before the file
                // is closed.
                using var gz = new GZipStream(dst, CompressionLevel.Fastest);
                src.CopyTo(gz);
            }
            // A missing copy is not worth losing the report over; the report says why.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Starts with a newline, so the marker is on its own line even when the report has
                // no trailing newline.
                const string Marker = "\n(world copy failed: ";
                File.AppendAllText(Path.Combine(dir, ReportFile), Marker + ex.Message + ")\n");
            }
        }

        // Runs after the write, so the new folder counts toward the limits; at keepSnapshots 0 or
        // below it is deleted as well.
        Prune(root, keepSnapshots, keepWorldCopies);
        return dir;
    }

    /// <summary>
    /// The snapshot folders in <paramref name="root"/>, oldest first. A folder counts when its
    /// name has the date and the time in it; anything else is not treated as one of these.
    /// </summary>
    public static List<string> Folders(string root)
    {
        var folders = new List<string>();
        if (!Directory.Exists(root)) return folders;

        // A real name starts with the date and then a hyphen; anything placed by hand is left
        // out of the ordering and out of the count rather than deleted.
        foreach (string dir in Directory.EnumerateDirectories(root))
        {
            string name = Path.GetFileName(dir);
            // The form is 8 date digits, a hyphen, 6 time digits, a hyphen and the kind, so any
            // real name has at least 17 characters, and position 8 is the first hyphen.
            if (name.Length > 16 && char.IsAsciiDigit(name[0]) && name[8] == '-')
            {
                folders.Add(dir);
            }
        }
        // Ordinal order of the fixed-form names is date and time order, then kind.
        folders.Sort(static (a, b) => string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b)));
        return folders;
    }

    /// <summary>
    /// Removes all but the newest <paramref name="keepSnapshots"/> folders under
    /// <paramref name="root"/>, and of those kept, all but the newest
    /// <paramref name="keepWorldCopies"/> lose their world copy. A folder that cannot be
    /// deleted is skipped; the next write prunes again.
    /// </summary>
    public static void Prune(string root, int keepSnapshots, int keepWorldCopies)
    {
        // Folders oldest first; anything older than the newest keepSnapshots is deleted in full.
        List<string> kept = Folders(root);
        for (int i = 0; i < kept.Count; i++)
        {
            // 0 is the newest. With 5 folders, keepSnapshots 3 and keepWorldCopies 1, the two
            // oldest are deleted, the next two lose their world copy, and the newest keeps both.
            int distanceFromNewest = kept.Count - 1 - i;
            string dir = kept[i];
            try
            {
                if (distanceFromNewest >= keepSnapshots)
                {
                    Directory.Delete(dir, recursive: true);
                    // The folder is gone, so the world-copy step is skipped.
                    continue;
                }
                // When keepWorldCopies is at least keepSnapshots, every kept folder keeps its
                // copy.
                if (distanceFromNewest >= keepWorldCopies)
                {
                    string world = Path.Combine(dir, WorldFile);
                    if (File.Exists(world))
                    {
                        File.Delete(world);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
