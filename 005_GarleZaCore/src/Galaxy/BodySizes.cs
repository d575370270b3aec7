using System.Collections.Generic;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// One of a body's broad size classes. For planets Small is Mercury or Mars; Medium is
/// Earth-sized; Large a super-Earth or Neptune-like; Giant the largest worlds. Moons use the
/// first three.
/// </summary>
public enum BodySize : byte
{
    /// <summary>
    /// Declaration order sets each Bit value and the smallest-to-largest filter order, so
    /// reordering changes both.
    /// </summary>
    Small,
    Medium,
    Large,
    Giant,
}

/// The size vocabulary every filter, label and description reads from, and the
/// boundaries that assign a body to one of its classes.
public static class BodySizes
{
    /// Below this, like Mars and Mercury.
    private const double SmallPlanetMaximumEarthRadii = 0.8;
    /// From there to here, an Earth-sized world.
    private const double EarthSizedMaximumEarthRadii = 1.6;
    /// Super-Earths through the ice giants.
    private const double LargePlanetMaximumEarthRadii = 6.0;
    /// Below 500 kilometres, like Phobos and Mimas.
    private const double SmallMoonMaximumMetres = 500_000.0;
    /// From there to here, like Europa and our Moon; above is Ganymede and Titan.
    private const double MediumMoonMaximumMetres = 1_800_000.0;

    /// The planet labels in filter order, smallest to largest.
    public static readonly IReadOnlyList<BodySize> PlanetSizes = [
        BodySize.Small, BodySize.Medium, BodySize.Large, BodySize.Giant];

    /// The moon labels in filter order, smallest to largest.
    public static readonly IReadOnlyList<BodySize> MoonSizes = [
        BodySize.Small, BodySize.Medium, BodySize.Large];

    /// One size's bit in a filter's selection mask, by the enum's declaration order.
    public static int Bit(BodySize size) => 1 << (byte)size;

    /// The size class a planet's radius falls into.
    public static BodySize OfPlanet(double radiusMetres)
    {
        // Divides by Earth's mean radius. Each class includes its lower bound: Mars at 3,390 km is
        // 0.53 (Small), exactly 0.8 is Medium, and Neptune at 24,622 km is 3.86 (Large).
        double radiusEarthRadii = radiusMetres / 6_371_000.0;
        if (radiusEarthRadii < SmallPlanetMaximumEarthRadii)
            return BodySize.Small;
        if (radiusEarthRadii < EarthSizedMaximumEarthRadii)
            return BodySize.Medium;
        if (radiusEarthRadii < LargePlanetMaximumEarthRadii)
            return BodySize.Large;
        return BodySize.Giant;
    }

    /// The size class a moon's radius falls into.
    public static BodySize OfMoon(double radiusMetres)
    {
        // Exactly 500 km is Medium, and exactly 1,800 km is Large.
        if (radiusMetres < SmallMoonMaximumMetres)
            return BodySize.Small;
        if (radiusMetres < MediumMoonMaximumMetres)
            return BodySize.Medium;
        return BodySize.Large;
    }

    public static string PlanetLabel(BodySize size) => size switch
    {
        BodySize.Small => Loc.T("Small"),
        BodySize.Medium => Loc.T("Earth-sized"),
        BodySize.Large => Loc.T("Large"),
        _ => Loc.T("Giant"),
    };

    /// <summary>
    /// These texts repeat the boundary constants, so they must be changed together.
    /// </summary>
    public static string PlanetDescription(BodySize size) => size switch
    {
        BodySize.Small => Loc.T("Under 0.8 Earth radii, like Mars and Mercury."),
        BodySize.Medium => Loc.T("0.8 to 1.6 Earth radii."),
        BodySize.Large => Loc.T("1.6 to 6 Earth radii: super-Earths and Neptunes."),
        _ => Loc.T("Over 6 Earth radii: Saturn and Jupiter class."),
    };

    /// <summary>
    /// OfMoon never returns Giant, so any Giant passed here reads as Large.
    /// </summary>
    public static string MoonLabel(BodySize size) => size switch
    {
        BodySize.Small => Loc.T("Small"),
        BodySize.Medium => Loc.T("Medium"),
        _ => Loc.T("Large"),
    };

    public static string MoonDescription(BodySize size) => size switch
    {
        BodySize.Small => Loc.T("Under 500 km radius, like Phobos and Mimas."),
        BodySize.Medium => Loc.T("500 to 1,800 km, like Europa and our Moon."),
        _ => Loc.T("Over 1,800 km, like Ganymede and Titan."),
    };
}
