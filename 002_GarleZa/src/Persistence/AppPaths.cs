using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

/// <summary>
/// Per-OS storage root:
///   macOS:   ~/Library/Application Support/garleza
///   Windows: %APPDATA%\garleza
///   Linux:   ~/.local/share/garleza  (or $XDG_DATA_HOME/garleza)
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Storage root override: while set, <see cref="Root"/> returns it instead of the per-OS default.
    /// </summary>
    private static string? _overrideRoot;

    public static string? OverrideRoot
    {
        get => _overrideRoot;
        // Normalized once here so Root returns the override in the same form as the default path.
        set => _overrideRoot = value == null ? null : StoragePaths.Normalize(value);
    }

    public static string Root
    {
        get
        {
            if (OverrideRoot != null)
            {
                // Created on every read, so callers can write into Root without checking that it
                // exists.
                Directory.CreateDirectory(OverrideRoot);
                return OverrideRoot;
            }

            var p = StoragePaths.Normalize(ResolveDefaultRoot());
            Directory.CreateDirectory(p);
            return p;
        }
    }

    private static string ResolveDefaultRoot()
    {
        if (OperatingSystem.IsMacOS())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "garleza");

        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "garleza");

        // On Linux .NET maps LocalApplicationData to $XDG_DATA_HOME, or ~/.local/share when that
        // is unset.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "garleza");
    }

    /// <summary>
    /// Write a file atomically: stream everything into a unique temp file in the same
    /// directory, then move it over the destination in one step. A shutdown or crash
    /// therefore either leaves the previous complete file or the new complete file —
    /// never a truncated one.
    /// </summary>
    /// <param name="durable">Flushes the temp file to the disk before the swap, so the file survives a power loss.</param>
    public static void WriteAllTextAtomic(string path, string contents, bool overwrite = true, bool durable = false)
        => WriteAtomic(path, tmp =>
        {
            if (!durable) { File.WriteAllText(tmp, contents); return; }
            using var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write);
            file.Write(System.Text.Encoding.UTF8.GetBytes(contents));
            file.Flush(flushToDisk: true);
        }, overwrite);

    /// <summary>Stream-based variant for large files (saves): copy/write into the temp file.</summary>
    public static void WriteStreamAtomic(string path, Action<Stream> write)
        => WriteAtomic(path, tmp =>
        {
            // CreateNew throws if the temp name already exists instead of writing into someone
            // else's temp file.
            using var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 64 * 1024, FileOptions.SequentialScan);
            write(fs);
        });

    /// <summary>Byte-array variant for small payloads (icons).</summary>
    public static void WriteAllBytesAtomic(string path, byte[] bytes)
        => WriteAtomic(path, tmp => File.WriteAllBytes(tmp, bytes));

    private static void WriteAtomic(string path, Action<string> writeTmp, bool overwrite = true)
    {
        // The temp file sits beside the destination so the move stays on one volume. The
        // 32-hex-digit GUID gives concurrent writers to the same path separate temp files.
        var tmp = path + ".tmp" + Guid.NewGuid().ToString("N");
        try
        {
            writeTmp(tmp);
            // With overwrite false this throws when the destination exists, and the finally block
            // removes the temp file.
            File.Move(tmp, path, overwrite);
        }
        finally
        {
            // Only when the write or the swap failed; on success the temp is gone already.
            if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { /* best effort */ } }
        }
    }
}
