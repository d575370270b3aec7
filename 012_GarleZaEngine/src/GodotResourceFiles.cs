/*
 * Lists resource paths found in one directory (InDirectory) or in a whole tree (Recursive through
 * Scan), naming each file by ImportedResourceName.LogicalName instead of its name on disk. A file
 * is kept when its logical name ends with one of the given extensions, ignoring case, so an empty
 * extension list returns no paths. Paths are deduplicated ordinally while they are collected, and
 * the list is sorted ignoring case only at the end. A directory that DirAccess cannot open adds
 * nothing.
 */
using Godot;
using GarleZa.Core.Assets;

namespace GarleZa.Engine;

/// <summary>
/// Virtual resource paths listed by their logical name (<c>ImportedResourceName.LogicalName</c>), without duplicates and sorted case-insensitively.
/// </summary>
public static class GodotResourceFiles
{
    /// <summary>
    /// <paramref name="extensions"/>: with dot — file comparison is case-insensitive.
    /// The result is sorted ordinally, ignoring case.
    /// </summary>
    public static System.Collections.Generic.List<string> InDirectory(string directory, params string[] extensions)
    {
        var result = new System.Collections.Generic.List<string>();
        // When the directory cannot be opened, the caller gets an empty list.
        using var dir = DirAccess.Open(directory);
        if (dir is null)
        {
            return result;
        }

        // Needed when two names on disk give the same logical name: the first one found is kept
        // and later ones are dropped.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (string fileName in dir.GetFiles())
        {
            string logicalName = ImportedResourceName.LogicalName(fileName);
            if (HasExtension(logicalName, extensions))
            {
                string path = directory.TrimEnd('/') + "/" + logicalName;
                if (seen.Add(path))
                {
                    result.Add(path);
                }
            }
        }

        result.Sort(System.StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// A subpath scan: <paramref name="rootDirectory"/> and every directory below it.
    /// </summary>
    public static System.Collections.Generic.List<string> Recursive(string rootDirectory, params string[] extensions)
    {
        var result = new System.Collections.Generic.List<string>();
        var seenFiles = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var seenDirs = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        // Trimming the root once keeps every joined path to a single slash, so the seen sets
        // compare consistent strings.
        Scan(rootDirectory.TrimEnd('/'), extensions, result, seenFiles, seenDirs);
        result.Sort(System.StringComparer.OrdinalIgnoreCase);
        return result;
    }

    private static void Scan(
        string directory,
        string[] extensions,
        System.Collections.Generic.List<string> result,
        System.Collections.Generic.HashSet<string> seenFiles,
        System.Collections.Generic.HashSet<string> seenDirectories)
    {
        // Each directory is scanned once.
        if (!seenDirectories.Add(directory))
        {
            return;
        }

        using var dir = DirAccess.Open(directory);
        if (dir is null)
        {
            return;
        }

        foreach (string fileName in dir.GetFiles())
        {
            string logicalName = ImportedResourceName.LogicalName(fileName);
            if (HasExtension(logicalName, extensions))
            {
                string path = directory + "/" + logicalName;
                if (seenFiles.Add(path))
                {
                    result.Add(path);
                }
            }
        }

        foreach (string subdirectory in dir.GetDirectories())
        {
            // If "." or ".." were followed, each call would build a longer path string that
            // seenDirectories never matches, and the scan would not end.
            if (subdirectory is not ("." or ".."))
            {
                Scan(directory + "/" + subdirectory, extensions, result, seenFiles, seenDirectories);
            }
        }
    }

    private static bool HasExtension(string path, string[] extensions)
    {
        foreach (string extension in extensions)
        {
            // This is a plain suffix test, so ".png" accepts "icon.PNG".
            if (path.EndsWith(extension, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
