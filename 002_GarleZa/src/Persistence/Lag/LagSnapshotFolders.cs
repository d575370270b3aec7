using System.Globalization;

namespace GarleZa.Persistence.Lag;

/// <summary>Where profiling snapshots go, and how many are kept.</summary>
public static class LagSnapshotFolders
{
    public const string DirectoryName = "lag_snapshots";

    /// <summary>How many snapshot folders are kept.</summary>
    public const int KeepNewest = 20;

    /// <summary>Sorts by the name, so the digits must already be fixed width.</summary>
    private const string StampFormat = "yyyyMMdd-HHmmss";

    public static string RootIn(string dataRoot) => Path.Combine(dataRoot, DirectoryName);

    /// <summary>A new folder named by the time it was taken. Takes the value rather than asking the clock.</summary>
    public static string Create(string snapshotsRoot, DateTime now)
    {
        Directory.CreateDirectory(snapshotsRoot);
        // Invariant culture and 24-hour fields keep every stamp exactly 15 characters.
        string stamp = now.ToString(StampFormat, CultureInfo.InvariantCulture);

        // Two captures in one second are disambiguated rather than one of them being lost.
        string folder = Path.Combine(snapshotsRoot, stamp);
        // Suffixes start at 2, so repeats become stamp-2, stamp-3 and so on.
        for (int suffix = 2; Directory.Exists(folder); suffix++)
            folder = Path.Combine(snapshotsRoot, $"{stamp}-{suffix}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Deletes all but the newest <paramref name="keep"/> snapshot folders; returns how many were removed.
    /// Only folders this class would have named are touched, so other folders in the directory are left alone.</summary>
    public static int Prune(string snapshotsRoot, int keep)
    {
        if (!Directory.Exists(snapshotsRoot)) return 0;
        List<string> snapshots = new();
        // Ordinal, never the culture: invariant collation folds hyphens and case, and with them the component
        // that is supposed to be significant. Two captures that disambiguate to 20260811-101530 and
        // 20260811-101530-2 could then sort the other way round, and the wrong one would be deleted.
        foreach (string path in Directory.GetDirectories(snapshotsRoot).OrderBy(d => d, StringComparer.Ordinal))
        {
            string name = Path.GetFileName(path);
            if (LooksLikeSnapshot(name)) snapshots.Add(name);
        }
        snapshots.Sort(StringComparer.Ordinal);

        int removed = 0;
        // A negative keep counts as zero and removes every snapshot; keeping 20 of 25 removes the
        // 5 lowest names.
        for (int i = 0; i < snapshots.Count - Math.Max(0, keep); i++)
        {
            // Failed deletions are not counted and are tried again on the next prune.
            try { Directory.Delete(Path.Combine(snapshotsRoot, snapshots[i]), true); removed++; }
            catch (IOException) { }                 // a capture may still be writing into it
            catch (UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>
    /// Only the first 15 characters must parse as a stamp, so suffixed names count as snapshots
    /// too.
    /// </summary>
    public static bool LooksLikeSnapshot(string name) => name.Length >= 15 && name[8] == '-' &&
        DateTime.TryParseExact(name[..15], StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>Writes the file, or replaces it with a line saying why it is not here, so a snapshot is
    /// always readable in full.</summary>
    public static bool WriteCapped(string path, string text, long maxBytes)
    {
        // Measured in UTF-8 bytes, the encoding File.WriteAllText uses by default.
        int bytes = System.Text.Encoding.UTF8.GetByteCount(text);
        if (bytes <= maxBytes)
        {
            File.WriteAllText(path, text);
            return true;
        }
        // Returns false whenever the note replaces the text.
        File.WriteAllText(path, $"omitted: {bytes} bytes exceeds the {maxBytes} byte cap\n");
        return false;
    }
}
