using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

/// <summary>
/// Deletion policy for this game's Godot-Mono embedded-publish cache. Godot
/// extracts the published bundle into a per-project, per-platform,
/// per-architecture folder and keeps it, so a stale extraction can outlive an
/// update. The folder name is recomputed from its parts on every call.
/// </summary>
public static class EmbeddedDotnetCache
{
    /// <summary>
    /// The marker written alongside the extracted bundle. Read only to prove
    /// Godot created the folder: a folder without it is never deleted.
    /// </summary>
    public const string ManifestFileName = ".dotnet-publish-manifest";

    /// <summary>
    /// The extraction folder name: <c>data_{project}_{platform}_{arch}</c>.
    /// </summary>
    public static string FolderName(string project, string platform, string arch)
        => $"data_{project}_{platform}_{arch}";

    /// <summary>
    /// The parent directory of the cache, or null. Windows uses
    /// <c>%LOCALAPPDATA%</c>, falling back to <paramref name="tempPath"/> when
    /// the variable is unset or empty. Every other platform uses
    /// <c>$XDG_CACHE_HOME</c> when it is a fully qualified path, else
    /// <c>$HOME/.cache</c>, else null.
    /// </summary>
    public static string? CacheRoot(bool windows, Func<string, string?> environment, string? tempPath)
    {
        if (windows)
        {
            string? localAppData = environment("LOCALAPPDATA");
            if (string.IsNullOrEmpty(localAppData))
            {
                // An empty temp path is returned as null, never as an empty string.
                return string.IsNullOrEmpty(tempPath) ? null : tempPath;
            }
            return localAppData;
        }

        string? cacheHome = environment("XDG_CACHE_HOME");
        // A relative XDG_CACHE_HOME is ignored and falls through to HOME/.cache, while HOME itself
        // is not checked for being fully qualified.
        if (!string.IsNullOrEmpty(cacheHome) && Path.IsPathFullyQualified(cacheHome))
        {
            return cacheHome;
        }
        string? home = environment("HOME");
        return string.IsNullOrEmpty(home)
            ? null
            : Path.Combine(home, ".cache");
    }

    /// <summary>
    /// Remove <paramref name="folder"/> only when it is precisely a Godot
    /// EmbeddedCache extraction: a real directory (links are never followed
    /// or deleted), containing the manifest Godot writes, and with none of
    /// <paramref name="runtimeDirectories"/> inside it.
    /// </summary>
    public static Outcome Remove(string folder, IEnumerable<string> runtimeDirectories)
    {
        try
        {
            var info = new DirectoryInfo(folder);
            // Exists is also false when the path names a file, so a file there reports Absent.
            if (!info.Exists)
            {
                return Outcome.Absent;
            }
            // Checked before the manifest so a link is never followed into its target and never
            // deleted.
            if (info.LinkTarget is not null)
            {
                return Outcome.NotGodotCopy;
            }
            string manifest = Path.Combine(info.FullName, ManifestFileName);
            if (!File.Exists(manifest))
            {
                return Outcome.NotGodotCopy;
            }
            foreach (string openedDirectory in runtimeDirectories)
            {
                // Empty entries are skipped; any runtime directory that may lie inside the folder
                // blocks removal.
                if (!string.IsNullOrEmpty(openedDirectory)
                    && StoragePaths.MayBeInside(openedDirectory, info.FullName))
                {
                    return Outcome.InUse;
                }
            }

            // The manifest goes first, so if the recursive delete then fails partway, the remains
            // no longer qualify and later calls report NotGodotCopy.
            File.Delete(manifest);
            info.Delete(recursive: true);
            return Outcome.Removed;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            // Only these exception types become Failed; any other propagates to the caller.
            return Outcome.Failed;
        }
    }

    public enum Outcome
    {
        Absent,
        NotGodotCopy,
        InUse,
        Removed,
        Failed,
    }
}
