namespace GarleZa.Core.Bodies;

using System;

/// <summary>
/// The small exact bridge from a scaled simulation to real-sky reference distance and photometry, computed from the simulation's
/// own body data.
/// </summary>
public static class Photometry
{
    /// <summary>The astronomical unit, in metres.</summary>
    public const double AstronomicalUnitMetres = 1.495978707e+11;

    /// <summary>The apparent V magnitude of the Sun seen from a distance of exactly one astronomical unit.</summary>
    public const double SunApparentMagnitudeAt1Au = -26.74;

    /// <summary>The diameter constant relating an asteroid's diameter, albedo and absolute magnitude.</summary>
    private const double DiameterMagnitudeConstantKm = 1329.0;
    /// <summary>Low-distance numeric guards only.</summary>
    private const double MinObserverDistanceAu = 1e-9;
    /// <summary>
    /// This keeps ApparentMagnitude finite for a body at the star's position. Example: a 1329 km
    /// body with albedoSqrt 1 at one astronomical unit from both star and observer scores magnitude
    /// 0, and doubling both distances adds about 3.01.
    /// </summary>
    private const double MinSunDistanceAu = 1e-3;
    /// <summary>
    /// This keeps the logarithm finite for zero luminosity, which then reads 30 magnitudes fainter
    /// than the Sun. Example: a solar-luminosity star at 10 AU scores -21.74.
    /// </summary>
    private const double MinLuminositySolar = 1e-12;

    /// <summary>Simulated metres to reference astronomical units: exact inverse of the scale's own length factor.</summary>
    public static double ReferenceAstronomicalUnits(double simulatedDistanceMetres, SolarSystemScale scale)
        => simulatedDistanceMetres / (AstronomicalUnitMetres * scale.LengthFactor);

    /// <summary>Simulated radius to reference diameter in kilometres.</summary>
    public static double ReferenceDiameterKilometres(double simulatedRadiusMetres, SolarSystemScale scale) => simulatedRadiusMetres * 2 / (1000.0 * scale.LengthFactor);

    /// <summary>The Sun's apparent magnitude at one astronomical unit, brightened by <c>2.5*log10(L/Lsun)</c> and dimmed by the
    /// inverse-square distance, so a star brighter than the Sun scores a smaller magnitude.</summary>
    public static double StarApparentMagnitude(double observerDistanceAu, double luminositySolar = 1.0)
        => SunApparentMagnitudeAt1Au - 2.5 * Math.Log10(Math.Max(luminositySolar, MinLuminositySolar)) + 5 * Math.Log10(Math.Max(observerDistanceAu, MinObserverDistanceAu));

    /// <summary>The V magnitude of a reflective body of <paramref name="diameterKm"/> and <paramref name="albedoSqrt"/>
    /// (square root of the geometric albedo), lit from <paramref name="sunDistanceAu"/> and viewed from
    /// <paramref name="observerDistanceAu"/>.</summary>
    public static double ApparentMagnitude(double diameterKm, double albedoSqrt, double sunDistanceAu, double observerDistanceAu)
        => 5 * Math.Log10(DiameterMagnitudeConstantKm / (diameterKm * albedoSqrt) * Math.Max(sunDistanceAu, MinSunDistanceAu) * Math.Max(observerDistanceAu, MinObserverDistanceAu));
}
