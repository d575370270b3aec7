/*
 * Estimates re-entry heating. Speeds are rescaled by the scale's orbital speed factor to a
 * full-scale equivalent, and density comes from the body's atmosphere, with a trace value beyond
 * it. Stagnation heat flux follows the Sutton–Graves form. Flux and speed each pass through a
 * smoothstep band, and their product is a 0–1 luminous intensity. Non-positive or non-finite
 * inputs give zero rather than throwing.
 */
namespace GarleZa.Core.Sim;

public static class ReentryHeatingModel
{
    public const double ReferenceNoseRadiusMetres = 1.0d;

    public const double LuminousFluxOnsetWPerM2 = 75_000.0d;
    public const double LuminousFluxFullWPerM2 = 2_500_000.0d;
    public const double AtmosphericTraceExitScaleHeights = 2.0d;
    public const double EntryArmCircularSpeedFraction = 0.35d;

    private const double SuttonGravesCoefficient = 1.83e-4d;
    private const double LuminousSpeedOnsetMps = 1500.0d;
    private const double LuminousSpeedFullMps = 3500.0d;

    /// <summary>
    /// Divides by OrbitalSpeedFactor, so with a factor of 0.5 a speed of 3,000 m/s reads as 6,000
    /// m/s. A non-positive or non-finite speed, factor or result gives 0.
    /// </summary>
    public static double EquivalentFullScaleEntrySpeedMps(double speedMps, GarleZa.Core.Bodies.SolarSystemScale scale)
    {
        if (speedMps <= 0.0d || !double.IsFinite(speedMps))
        {
            return 0.0d;
        }

        double divisor = scale.OrbitalSpeedFactor;
        if (!double.IsFinite(divisor) || divisor <= 0.0d)
        {
            return 0.0d;
        }

        double equivalent = speedMps / divisor;
        return double.IsFinite(equivalent) && equivalent > 0.0d ? equivalent : 0.0d;
    }

    /// <summary>
    /// Falls back to 1 when the factor is non-positive or non-finite, so the rate is never zeroed
    /// or made NaN.
    /// </summary>
    public static double HeatLoadRateFactor(GarleZa.Core.Bodies.SolarSystemScale scale)
    {
        double factor = scale.OrbitalSpeedFactor;
        return double.IsFinite(factor) && factor > 0.0d ? factor : 1.0d;
    }

    public static double AtmosphericTraceDensity(
        GarleZa.Core.Bodies.Atmosphere? atmosphere,
        double altitudeMetres)
    {
        if (atmosphere is null)
        {
            return 0.0d;
        }

        double modelled = atmosphere.DensityAtAltitude(altitudeMetres);
        // Where the modelled density is zero or below, the atmosphere's trace density is used
        // instead.
        return modelled > 0.0d ? modelled : atmosphere.TraceDensityAtAltitude(altitudeMetres);
    }

    public static double AtmosphericTraceExitAltitude(GarleZa.Core.Bodies.CelestialBody body)
    {
        GarleZa.Core.Bodies.Atmosphere? atmosphere = body.Atmosphere;
        if (atmosphere is null)
        {
            return body.AtmosphereTopAltitude;
        }

        // For example, a 70,000 m top with a 5,000 m trace scale height exits at 80,000 m.
        return body.AtmosphereTopAltitude
            + atmosphere.TraceScaleHeight * AtmosphericTraceExitScaleHeights;
    }

    public static bool HasOrbitalEntryEnergy(
        GarleZa.Core.Bodies.CelestialBody body,
        double radiusMetres,
        double speedMps)
    {
        if (radiusMetres <= 0.0d
            || speedMps <= 0.0d
            || !double.IsFinite(radiusMetres)
            || !double.IsFinite(speedMps))
        {
            return false;
        }

        // Circular speed is sqrt(mu/r). A circular speed of 7,800 m/s arms entry at 2,730 m/s or
        // faster.
        double circular = System.Math.Sqrt(body.Mu / radiusMetres);
        return double.IsFinite(circular)
            && speedMps >= circular * EntryArmCircularSpeedFraction;
    }

    public static double StagnationHeatFluxWPerM2(
        double densityKgPerM3,
        double speedMps,
        double noseRadiusMetres = ReferenceNoseRadiusMetres)
    {
        if (densityKgPerM3 <= 0.0d || speedMps <= 0.0d || noseRadiusMetres <= 0.0d)
        {
            return 0.0d;
        }

        double sqrtRho = System.Math.Sqrt(densityKgPerM3 / noseRadiusMetres);
        // Sutton–Graves gives k·sqrt(ρ/r)·v³. With ρ = 1e-4 kg/m³, 7,000 m/s and r = 1 m, the flux
        // is about 628 kW/m².
        double flux = SuttonGravesCoefficient * sqrtRho * speedMps * speedMps * speedMps;
        return double.IsFinite(flux) && flux > 0.0d ? flux : 0.0d;
    }

    public static double LuminousIntensity(double densityKgPerM3, double speedMps)
    {
        double flux = StagnationHeatFluxWPerM2(densityKgPerM3, speedMps, ReferenceNoseRadiusMetres);
        return LuminousIntensityFromFlux(flux, speedMps);
    }

    public static double LuminousIntensityFromFlux(double stagnationFluxWPerM2, double speedMps)
    {
        // That 628 kW/m² flux gives t ≈ 0.23 and a band of about 0.13. At 7,000 m/s the speed band
        // is 1, so the intensity is about 0.13.
        double fluxBand = Smoothstep(LuminousFluxOnsetWPerM2, LuminousFluxFullWPerM2, stagnationFluxWPerM2);
        double speedBand = Smoothstep(LuminousSpeedOnsetMps, LuminousSpeedFullMps, speedMps);
        return fluxBand * speedBand;
    }

    private static double Smoothstep(double low, double high, double value)
    {
        if (value <= low)
        {
            return 0.0d;
        }

        if (value >= high)
        {
            return 1.0d;
        }

        // This line is reached only when low < value < high, so high − low is positive even if the
        // bounds were equal.
        double t = (value - low) / (high - low);
        // This is the Hermite cubic 3t² − 2t³, which has zero slope at both ends and gives 0.5 at
        // the midpoint.
        return t * t * (3.0d - (2.0d * t));
    }
}
