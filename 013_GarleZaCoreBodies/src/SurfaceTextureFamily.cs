using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Named surface-texture families and the mapping of free-text styles onto them.
/// </summary>
public static class SurfaceTextureFamily
{
    public const string RegolithCratered = "regolith_cratered";
    public const string IceCratered = "ice_cratered";
    public const string DustyPlains = "dusty_plains";
    public const string Rubble = "rubble";
    public const string IceFractured = "ice_fractured";
    public const string FrostPits = "frost_pits";
    public const string Desert = "desert";
    public const string Volcanic = "volcanic";
    public const string BasaltPlates = "basalt_plates";
    public const string Soil = "soil";

    /// <summary>
    /// Every family.
    /// </summary>
    public static readonly string[] All =
    [
        RegolithCratered, IceCratered, DustyPlains, Rubble, IceFractured,
        FrostPits, Desert, Volcanic, BasaltPlates, Soil,
    ];

    /// <summary>
    /// Texel size of one family picture tile, across and down.
    /// </summary>
    public const int TileTexelWidth = 4096;
    public const int TileTexelHeight = 768;

    /// <summary>
    /// Map a free-text style string to a family.
    /// </summary>
    /// <remarks>
    /// An exact family name maps to itself; otherwise keyword fallbacks
    /// apply. Anything unrecognised keeps the <c>regolith_cratered</c> picture.
    /// </remarks>
    public static string Resolve(string style)
    {
        // Null is treated as empty, which falls through to regolith_cratered.
        var lower = (style ?? "").Trim().ToLowerInvariant();
        // Exact names are checked first so ice_fractured, frost_pits and basalt_plates keep their
        // own family. The keyword tests would send the first two to ice_cratered, and
        // basalt_plates is reachable only by exact name.
        foreach (var family in All)
            if (lower == family)
                return family;
        // The first keyword match wins: "volcanic sand" gives volcanic, "icy dust" gives
        // dusty_plains, and "dusty plains" never reaches the plain test.
        if (lower.Contains("volcan") || lower.Contains("lava")) return Volcanic;
        if (lower.Contains("dune") || lower.Contains("sand")) return Desert;
        if (lower.Contains("dust")) return DustyPlains;
        if (lower.Contains(Rubble) || lower.Contains("boulder")) return Rubble;
        if (lower.Contains("ice") || lower.Contains("frost")) return IceCratered;
        if (lower.Contains("plain") || lower.Contains(Soil)) return Soil;
        return RegolithCratered;
    }

    /// <summary>
    /// Height in metres of one tile's worth of the picture: the band's v
    /// coordinate advances at this rate.
    /// </summary>
    public static double TileHeightMetres(double tileWidthMetres)
        => tileWidthMetres * TileTexelHeight / TileTexelWidth;

    /// <summary>
    /// The v coordinate of <c>depthMetres</c> below the surface of a band
    /// whose plan-view width is <c>tileWidthMetres</c>, clamped to [0, 1].
    /// Returns 1 when the tile height is not positive or the depth is not finite.
    /// </summary>
    public static double BandBottomV(double depthMetres, double tileWidthMetres)
    {
        var tileHeight = TileHeightMetres(tileWidthMetres);
        // The negated comparison also treats a NaN height as not positive. Example: a 10 m width
        // and 0.9375 m depth give v = 0.5.
        if (!(tileHeight > 0) || !Double.IsFinite(depthMetres))
            return 1.0;
        return Math.Clamp(depthMetres / tileHeight, 0.0, 1.0);
    }
}
