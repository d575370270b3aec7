namespace GarleZa.Core.Galaxy;

/// <summary>
/// MapWidth and PictureSize are in pixels, as the hints state. Phone marks the rungs that For(true)
/// keeps.
/// </summary>
public sealed record PlanetLabQuality(string Id, string Label, string Hint, int MapWidth, int PictureSize, bool Phone)
{
    public const string DefaultId = "standard";

    /// <summary>
    /// Order matters: Find falls back to All[1], meaning Standard, so inserting a rung ahead of it
    /// changes the fallback. The picker shows rungs in this order too.
    /// </summary>
    public static IReadOnlyList<PlanetLabQuality> All { get; } = new[]
    {
        new PlanetLabQuality("fast",     Loc.Mark("Fast"),     Loc.Mark("1024 px map, 512 px picture. Quickest edits."),                  1024, 512,  true),
        new PlanetLabQuality(DefaultId,  Loc.Mark("Standard"), Loc.Mark("2048 px map, 1024 px picture."),                                 2048, 1024, true),
        new PlanetLabQuality("high",     Loc.Mark("High"),     Loc.Mark("4096 px map, 2048 px picture. Craters and coasts stay sharp up close."), 4096, 2048, false),
        new PlanetLabQuality("ultra",    Loc.Mark("Ultra"),    Loc.Mark("4096 px map, 4096 px picture. Slow to export and large on disk."),      4096, 4096, false),
    };

    /// <summary>The rung named by <paramref name="id"/>, or Standard when the id names none - a saved id from a build whose ladder differs.</summary>
    public static PlanetLabQuality Find(string? id) => All.FirstOrDefault(q => q.Id == id) ?? All[1];

    /// <summary>The rungs worth offering on a platform: the big pictures cost their bytes in time on a phone.</summary>
    public static IReadOnlyList<PlanetLabQuality> For(bool phone) =>
        phone ? All.Where(q => q.Phone).ToArray() : All;
}
