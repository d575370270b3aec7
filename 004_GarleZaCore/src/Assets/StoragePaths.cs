using System.Text;

namespace GarleZa.Core.Assets;

/// <summary>
/// Working-folder path comparisons and reference rewrites.
/// </summary>
public static class StoragePaths
{
    /// <summary>Absolute path with the final separator trimmed.</summary>
    public static string Normalize(string path)
    {
        // Relative paths resolve against the current directory; "x/" and "x" normalize alike, and
        // a bare root keeps its separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>
    /// True when both resolve to one file after Unicode NFC normalization
    /// and folded Windows case sensitivity.
    /// </summary>
    public static bool SameFile(string a, string b)
    {
        string left = Normalize(a);
        string right = Normalize(b);
        // An identical spelling needs no disk access.
        if (string.Equals(left, right, StringComparison.Ordinal))
            return true;
        if (!string.Equals(Fold(left), Fold(right), StringComparison.Ordinal))
            return false;
        // Spellings differ only by case or Unicode form, so the disk decides whether they are one
        // entry.
        return FoldedOnDisk(left, right);
    }

    /// <summary>True when raw spellings are identical.</summary>
    public static bool SameSpelling(string a, string b)
    {
        return string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="folder"/> or below it, on component boundaries.</summary>
    public static bool IsInside(string path, string folder)
    {
        string candidate = Normalize(path);
        string root = Normalize(folder);
        if (string.Equals(candidate, root, StringComparison.Ordinal))
            return true;
        // A root such as "C:\" already ends in a separator. The separator stops "/data2" from
        // counting as inside "/data".
        string rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(rootWithSeparator, StringComparison.Ordinal);
    }

    /// <summary>
    /// Case-insensitive, Unicode-normalized containment on component boundaries.
    /// </summary>
    public static bool MayBeInside(string path, string folder)
    {
        // Only folding is applied, with no disk check, so this can report true on a case-sensitive
        // file system.
        string candidate = Fold(Normalize(path));
        string root = Fold(Normalize(folder));
        if (string.Equals(candidate, root, StringComparison.Ordinal))
            return true;
        string rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(rootWithSeparator, StringComparison.Ordinal);
    }

    /// <summary>Deterministic identity and sort key for a runtime path.</summary>
    public static string Key(string path)
    {
        return Normalize(path);
    }

    /// <summary>Separator-normalized, NFC reference text without classifying its type or rejecting suffixes.</summary>
    public static string CanonicalRelative(string reference)
    {
        // Backslashes count as separators, and empty and "." segments are dropped: "a\\b//./c"
        // gives "a/b/c". ".." stays as it is.
        string[] rawParts = reference.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var parts = new List<string>(rawParts.Length);
        foreach (string part in rawParts)
            if (part != ".")
                parts.Add(part);
        return string.Join('/', parts).Normalize(NormalizationForm.FormC);
    }

    /// <summary>Same canonical reference form, using the case-insensitive comparison expected on Windows.</summary>
    public static bool MaySameRelativeFile(string a, string b)
    {
        return string.Equals(CanonicalRelative(a), CanonicalRelative(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path relative to <paramref name="folder"/> (forward slashes), or null when the
    /// reference is not below it. The folder prefix is compared case-insensitively.
    /// </summary>
    public static string? RelativeBelow(string reference, string folder)
    {
        string candidate = CanonicalRelative(reference);
        string root = CanonicalRelative(folder);
        // An empty folder holds every reference.
        if (root.Length == 0)
            return candidate;
        root += "/";
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return null;
        // The remainder keeps the reference's own casing.
        return candidate[root.Length..];
    }

    private static string Fold(string path)
    {
        // Windows file systems compare case-insensitively, so fold before comparing.
        return path.Normalize(NormalizationForm.FormC).ToUpperInvariant();
    }

    private static bool Exists(string path)
    {
        return File.Exists(path) || Directory.Exists(path);
    }

    private static bool FoldedOnDisk(string left, string right)
    {
        if (!Exists(left) || !Exists(right))
            return false;
        string? leftParent = Path.GetDirectoryName(left);
        string? rightParent = Path.GetDirectoryName(right);
        // GetDirectoryName returns null only for roots, so a root can only match another root.
        if (leftParent == null || rightParent == null)
            return leftParent == null && rightParent == null;
        // Parents are compared through SameFile, which recurses toward the root and may touch the
        // disk at each level.
        if (!string.Equals(leftParent, rightParent, StringComparison.Ordinal) && !SameFile(leftParent, rightParent))
            return false;

        string needle = Fold(Path.GetFileName(left));
        int matches = 0;
        foreach (string entry in Directory.EnumerateFileSystemEntries(leftParent))
        {
            if (!string.Equals(Fold(Path.GetFileName(entry)), needle, StringComparison.Ordinal))
                continue;
            // A second folded match means the directory holds distinct entries that differ only by
            // case.
            if (++matches > 1)
                return false;
        }
        return matches == 1;
    }

}
