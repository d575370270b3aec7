namespace GarleZa.Persistence;

/// <summary>
/// 9.4.9: marks a data directory as media-scan-excluded so Android's MediaScanner doesn't pull
/// world-bearing config.xml into the gallery/music apps. Called lazily from every config write.
/// Idempotent.
/// </summary>
public static class MediaScanExclusion
{
    public const string FileName = ".nomedia";

    /// <summary>
    /// Ensures the marker exists in <paramref name="root"/>. TOCTOU-safe via FileMode.CreateNew;
    /// only IOException from CreateNew counts as "already there" — ACL/readonly gets swallowed by
    /// the outer best-effort catch instead.
    /// </summary>
    public static bool EnsureMarker(string root)
    {
        try
        {
            string marker = System.IO.Path.Combine(root, FileName);
            // Fast path only. Another instance can still create the file after this check, which
            // is why the create below uses CreateNew rather than trusting the check.
            if (System.IO.File.Exists(marker)) return true;
            try
            {
                // The stream is disposed at once. The marker is an empty file, and only its
                // existence matters.
                using var _ = new System.IO.FileStream(marker, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write);
            }
            catch (System.IO.IOException) when (System.IO.File.Exists(marker))
            {
                // another process/instance created it first — fine.
            }
            return true;
        }
        catch
        {
            return false; // best-effort: never throw from a config write path for a marker issue.
        }
    }
}
