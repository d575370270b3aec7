namespace GarleZa.Core.Assets;

/// <summary>Sorted, ordinal-compared directory listings.</summary>
public static class OrdinalListing
{
    /// <summary>Copies a name list into an array sorted with ordinal comparison.</summary>
    public static string[] Sort(IEnumerable<string> names)
    {
        // Sorts a copy, and ordinal comparison gives the same order on every machine and culture.
        string[] array = names.ToArray();
        Array.Sort(array, StringComparer.Ordinal);
        return array;
    }

    /// <summary>Sorted file paths in <paramref name="directory"/>.</summary>
    public static string[] Files(string directory, string pattern = "*",
        SearchOption option = SearchOption.TopDirectoryOnly)
        => Sort(Directory.EnumerateFiles(directory, pattern, option));

    /// <summary>Sorted subdirectory paths in <paramref name="directory"/>.</summary>
    public static string[] Directories(string directory)
        => Sort(Directory.EnumerateDirectories(directory));

    /// <summary>Sorted file and subdirectory paths in <paramref name="directory"/>.</summary>
    public static string[] Entries(string directory)
        => Sort(Directory.EnumerateFileSystemEntries(directory));
}
