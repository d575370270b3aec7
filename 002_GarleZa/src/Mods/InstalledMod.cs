namespace GarleZa.Mods;

/// <summary>One mod found in the library: its manifest and the version folder it was read from.</summary>
public sealed class InstalledMod
{
    public required ModManifest Manifest { get; init; }
    public string Directory { get; init; } = "";

    /// <summary>Why the manifest's id or version is not admissible, or null; such a mod is listed but not loaded.</summary>
    public string? IdentityError { get; init; }
}

/// <summary>One pass over the mods folder: the listable mods and, per problem folder, why.</summary>
public sealed record LibraryScan(IReadOnlyList<InstalledMod> Mods, IReadOnlyList<(string Id, string Reason)> Unreadable);
