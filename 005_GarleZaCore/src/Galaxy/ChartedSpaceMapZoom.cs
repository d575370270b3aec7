using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// How far the charted space map may zoom out: the map is centred on Sol and the farthest
/// charted system's reach is the yardstick the outermost zoom is built on.
/// </summary>
public static class ChartedSpaceMapZoom
{
    /// <summary>
    /// The farthest reach of any charted system, its distance from Sol plus its sphere of
    /// influence, in light-years.
    /// </summary>
    public static double ExtentLightYears(GalacticCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        Vec2D sol = catalog.Sol.PositionLightYears;
        // With no systems the extent stays 0; Sol's own reach counts when it is listed among the
        // systems.
        double extent = 0.0;
        foreach (StarSystemDef system in catalog.Systems)
            extent = Math.Max(extent, (system.PositionLightYears - sol).Length
                + StellarSoiBoundary.RadiusLightYears(system));
        return extent;
    }

    /// How many times the extent the outermost zoom may frame beyond it.
    public const double ReachMultiple = 2.5;

    /// The outermost zoom: the extent times the reach multiple on each side, over the short
    /// side of the view.
    public static double MaximumLightYearsPerPixel(double extentLightYears, double shortSidePx)
    {
        // For a 100 ly extent on a 1,000 px short side: 2.5*2*100/1000 = 0.5 ly per pixel. The
        // side is floored at 1 px so a zero or negative size cannot divide.
        return (ReachMultiple * 2.0) * extentLightYears / Math.Max(1.0, shortSidePx);
    }
}
