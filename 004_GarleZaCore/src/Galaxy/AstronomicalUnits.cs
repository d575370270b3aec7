/*
 * Holds fixed conversion factors to metres and converts lengths between metres, light years and
 * parsecs; one parsec comes out near 3.26 light years.
 */
namespace GarleZa.Core.Galaxy;

public static class AstronomicalUnits
{
    public const double MetresPerLightYear = 9.4607304725808e15;
    /// <summary>
    /// 365.25 days of 86,400 seconds each.
    /// </summary>
    public const double SecondsPerJulianYear = 31_557_600.0;
    public const double MetresPerParsec = 3.085677581491367e16;
    public const double MetresPerAstronomicalUnit = 1.495978707e11;

    public static double LightYearsToMetres(double value) => value * MetresPerLightYear;

    public static double MetresToLightYears(double value) => value / MetresPerLightYear;

    public static double ParsecsToLightYears(double value) =>
        value * MetresPerParsec / MetresPerLightYear;
}
