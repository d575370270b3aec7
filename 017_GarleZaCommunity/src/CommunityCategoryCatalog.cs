namespace GarleZa.Community;

/// <summary>The moderated category vocabulary published by the portal.</summary>
public static class CommunityCategoryCatalog
{
    public const string BugPerformance = "bug-performance";

    public static IReadOnlyList<(string Label, string Code)> All { get; } =
    [
        (Loc.Mark("Launch vehicle"), "launch-vehicle"), (Loc.Mark("Lander"), "lander"), (Loc.Mark("Rover"), "rover"),
        (Loc.Mark("Station"), "station"), (Loc.Mark("Aircraft"), "aircraft"), (Loc.Mark("Replica"), "replica"),
        (Loc.Mark("Experimental"), "experimental"), (Loc.Mark("Bug / performance issue"), BugPerformance)
    ];

    /// <summary>
    /// Codes match exactly and case-sensitively, so "Rover" is not "rover".
    /// </summary>
    public static string DisplayName(string code)
    {
        // The label is marked for the `xgettext` scanner at the `All` definition above and
        // translated here; unknown codes fall back to a readable form of the code.
        foreach (var (label, value) in All)
            if (value == code) return Loc.T(label);
        return code.Replace('-', ' ');
    }
}

public sealed record CommunityRocket(
    string Id,
    string VersionId,
    string CreatorId,
    string Title,
    string AuthorName,
    IReadOnlyList<string> Tags,
    int PartCount,
    long WidthCells,
    long HeightCells,
    int Downloads,
    string PreviewUrl = "",
    string DownloadUrl = "",
    string BlueprintSha256 = "",
    string PreviewSha256 = "",
    bool Featured = false,
    bool HasFlightProgram = false,
    double? WidthMetres = null,
    double? HeightMetres = null,
    string? Description = null,
    IReadOnlyList<CommunityDependency>? Dependencies = null
)
{
    /// <summary>Size of the launch structure, preferring the exact metres when both are
    /// known over the grid estimate.</summary>
    public string SizeText()
    {
        // Both exact values are required. If only one is known, both sides use the grid estimate
        // so the two numbers never mix sources.
        if (WidthMetres is { } w && HeightMetres is { } h)
            return FormatMetres(w) + " × " + FormatMetres(h) + " m";
        // Grid estimate at 0.2 m per cell, one decimal at most: 12 × 35 cells gives "2.4 × 7 m".
        var w2 = WidthCells * 0.2;
        var h2 = HeightCells * 0.2;
        return $"{w2:0.#} × {h2:0.#} m";
    }

    /// <summary>
    /// Always at least one decimal, up to three: 3 gives "3.0", 2.12345 gives "2.123".
    /// </summary>
    static string FormatMetres(double metres) =>
        metres.ToString("0.0##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Legacy name for the same package dependency list.</summary>
    public IReadOnlyList<CommunityDependency> Mods => Dependencies ?? [];
}

public sealed record CommunityCatalogPage(
    IReadOnlyList<CommunityRocket> Items,
    string? NextCursor
);
