namespace GarleZa.Core.Assets;

/// <summary>Maps a listed resource name (may be a raw .remap/.import alias) to its logical name.</summary>
public static class ImportedResourceName
{
    private const string ImportSuffix = ".import";
    private const string RemapSuffix = ".remap";

    public static string LogicalName(string visibleName)
    {
        // Matching ignores case, and only one suffix is removed, so "a.remap.import" becomes
        // "a.remap".
        if (visibleName.EndsWith(ImportSuffix, StringComparison.OrdinalIgnoreCase))
            return visibleName[..^ImportSuffix.Length];
        if (visibleName.EndsWith(RemapSuffix, StringComparison.OrdinalIgnoreCase))
            return visibleName[..^RemapSuffix.Length];
        return visibleName;
    }
}
