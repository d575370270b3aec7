namespace GarleZa.Core.Career;

/// <summary>The section a discovered body is listed in.</summary>
public enum DiscoveryBodySection
{
    /// <summary>
    /// Planets is zero, so an unset section reads as Planets.
    /// </summary>
    Planets = 0,
    DwarfPlanets = 1,
    SmallBodyPopulations = 2,
    Star = 3,
    Other = 4,
}
