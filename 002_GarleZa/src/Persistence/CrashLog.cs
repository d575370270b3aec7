using System.Text;

namespace GarleZa.Persistence;

/// <summary>
/// A small persistent record of the app's most recent unexpected exceptions, so a player's bug
/// report can carry the one thing a screenshot cannot: the actual stack trace. Each entry is a
/// separator line with a title, followed by its body, durable across a restart.
/// </summary>
public static class CrashLog
{
    public const string FileName = "crash.log";

    /// <summary>Keep the log small enough to be pasted whole into a bug report.</summary>
    public const int MaxBytes = 64 * 1024;

    private const string Separator = "----- ";

    public static string PathFor(string root) => Path.Combine(root, FileName);

    /// <summary>
    /// Appends one entry, creating the data folder and file as needed. A log that cannot be
    /// written — a full disk, a read-only data folder — is swallowed: the crash log must never
    /// raise a second exception in the middle of the first one's handling.
    /// </summary>
    public static void Append(string root, string title, string body)
    {
        try
        {
            var path = PathFor(root);
            // Each entry is the separator and title, then the body without trailing whitespace,
            // each ending in a newline.
            var entry = new StringBuilder()
                .Append(Separator).Append(title).Append('\n')
                .Append(body.TrimEnd()).Append('\n')
                .ToString();
            var existing = File.Exists(path) ? File.ReadAllText(path) : "";
            var combined = existing + entry;
            // The cap is in UTF-8 bytes, not characters, so non-ASCII text counts by its encoded
            // size.
            if (Encoding.UTF8.GetByteCount(combined) > MaxBytes)
            {
                combined = Trim(combined, entry);
            }

            // File.Exists is simply false when the folder is missing. The folder is only needed
            // here, for the write.
            Directory.CreateDirectory(root);
            File.WriteAllText(path, combined);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every recorded entry, oldest first, without its separator. Empty when nothing has been
    /// recorded — or when the file cannot be read.
    /// </summary>
    public static IReadOnlyList<string> Read(string root)
    {
        try
        {
            var path = PathFor(root);
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>The most recent entry, or null when the log holds none.</summary>
    public static string? Latest(string root)
    {
        var entries = Read(root);
        return entries.Count == 0 ? null : entries[^1];
    }

    /// <summary>Removes every entry. A missing file, or one that cannot be removed, is ignored.</summary>
    public static void Clear(string root)
    {
        try
        {
            var path = PathFor(root);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static List<string> Parse(string text)
    {
        var result = new List<string>();
        // Text before the first separator is also returned as an entry.
        foreach (var piece in text.Split(Separator, StringSplitOptions.RemoveEmptyEntries))
        {
            var entry = piece.TrimEnd();
            if (entry.Length > 0)
            {
                result.Add(entry);
            }
        }

        return result;
    }

    /// <summary>
    /// Drops the oldest entries until the log fits, always keeping the newest one; when that
    /// single entry is itself over the cap, its tail is kept.
    /// </summary>
    private static string Trim(string combined, string newest)
    {
        var entries = Parse(combined);
        // The oldest entry is first, and the loop stops at one, so the newest entry is never
        // dropped here.
        while (entries.Count > 1)
        {
            entries.RemoveAt(0);
            var rebuilt = Rebuild(entries);
            if (Encoding.UTF8.GetByteCount(rebuilt) <= MaxBytes)
            {
                return rebuilt;
            }
        }

        // The raw newest entry is used here, separator included, rather than its parsed form.
        var kept = newest;
        while (Encoding.UTF8.GetByteCount(kept) > MaxBytes && kept.Length > 1)
        {
            // Each pass keeps the second half. A 150,000-byte ASCII entry becomes 75,000 and then
            // 37,500, which fits under 65,536. The result has no separator, but Parse still reads
            // it back as one entry.
            kept = kept[(kept.Length / 2)..];
        }

        return kept;
    }

    private static string Rebuild(List<string> entries)
    {
        var builder = new StringBuilder();
        foreach (var entry in entries)
        {
            builder.Append(Separator).Append(entry).Append('\n');
        }

        return builder.ToString();
    }
}
