namespace GarleZa.Persistence;

/// <summary>
/// Android SAF destination names are selected by the user. The native bridge
/// cannot rename a content URI, so content URIs are returned unchanged; other
/// paths without the required suffix receive it, and already suffixed
/// filenames are returned unchanged.
/// </summary>
public static class ExportDestination
{
    public static string WithExtension(string path, string extension)
    {
        // Both tests ignore case, so ("a.SAVE", ".save") stays "a.SAVE" while ("a", ".save") gives
        // "a.save"; an empty extension always matches.
        if (path.StartsWith("content://", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }
        return path + extension;
    }
}
