/*
 * Derives reentry wind, cold-wind and ambience gains from a vessel's dynamic pressure and its
 * altitude in the primary body's atmosphere, and slews the ambience gain over time. For computes
 * the pressure once and passes it to the wind and ambience curves. The cold-wind layer takes the
 * density gain and the wind gain before engine masking. A firing rocket engine scales each of the
 * three gains down.
 */
using Sim = GarleZa.Core.Sim;

namespace GarleZa.Engine.Audio;

public static class ReentryAudioMix
{
    public const double FullWindDynamicPressurePa = 25000;
    public const double AmbienceDuckReferencePressurePa = 150;
    public const double ColdWindStartAltitudeMetres = 500000;
    public const double EngineWindGain = 0.3;
    public const double EngineColdWindGain = 0.6;
    public const double FullWindColdWindGain = 0.8;
    public const double EngineAmbienceGain = 0.1;
    public const double AmbienceDuckFadeSeconds = 0.3;
    public const double AmbienceRestoreFadeSeconds = 1.25;

    public static Levels For(Sim.Vessel vessel, bool rocketEngineFiring)
    {
        double dynamicPressure = DynamicPressure(vessel);
        // Wind is taken unmasked here because ColdWindGain must see the real wind level; the
        // engine factor is applied afterwards to the wind output only.
        double wind = WindGain(dynamicPressure, rocketEngineFiring: false);
        return new Levels(
            dynamicPressure,
            wind * (rocketEngineFiring ? EngineWindGain : 1),
            ColdWindGain(
                ColdWindDensityGain(vessel),
                wind,
                rocketEngineFiring),
            AmbienceGain(dynamicPressure, rocketEngineFiring));
    }

    public static double DynamicPressure(Sim.Vessel vessel)
    {
        var body = vessel.PrimaryBody;
        var atmosphere = body.Atmosphere;
        if (atmosphere is null)
            return 0;
        double altitude = body.AtmosphereAltitudeAt(vessel.State.Position);
        // At or above the atmosphere's top altitude the pressure is zero, whatever the speed.
        return altitude >= atmosphere.TopAltitude
            ? 0
            : DynamicPressure(
                atmosphere.DensityAtAltitude(altitude),
                vessel.State.Velocity.Length);
    }

    public static double DynamicPressure(double densityKgPerM3, double speedMps)
    {
        if (!double.IsFinite(densityKgPerM3) || !double.IsFinite(speedMps) ||
            densityKgPerM3 <= 0 || speedMps <= 0)
        {
            return 0;
        }
        // Example: 1.2 kg/m³ at 100 m/s gives 0.5 × 1.2 × 10000 = 6000 Pa. An overflowing product
        // is reported as double.MaxValue rather than infinity.
        double value = 0.5 * densityKgPerM3 * speedMps * speedMps;
        return double.IsFinite(value) ? value : double.MaxValue;
    }

    public static double WindGain(double dynamicPressurePa, bool rocketEngineFiring)
    {
        if (!double.IsFinite(dynamicPressurePa) || dynamicPressurePa <= 0)
            return 0;

        double loudness = Math.Min(dynamicPressurePa / FullWindDynamicPressurePa, 1);
        // The square root lifts low pressures: 6000 Pa is 0.24 of full and gives about 0.49, while
        // 25000 Pa or more gives 1.
        return Math.Sqrt(loudness) * (rocketEngineFiring ? EngineWindGain : 1);
     }

    public static double ColdWindDensityGain(Sim.Vessel vessel)
    {
        var body = vessel.PrimaryBody;
        if (body.Gas is null || body.Atmosphere is not { } atmosphere)
            return 0;

        double altitude = body.AtmosphereAltitudeAt(vessel.State.Position);
        // The effect begins at 500 km, or at the atmosphere's top if that is lower, and is zero at
        // or above that height.
        double start = Math.Min(ColdWindStartAltitudeMetres, atmosphere.TopAltitude);
        if (!double.IsFinite(altitude) || start <= 0 || altitude >= start)
            return 0;

        double density = atmosphere.DensityAtAltitude(altitude);
        if (!double.IsFinite(density) || density <= 0 ||
            atmosphere.SurfaceDensity <= 0 ||
            atmosphere.ScaleHeight <= 0)
        {
            return 0;
        }

        double surfaceLog = Math.Log(atmosphere.SurfaceDensity);
        // The floor keeps the logarithm finite when the trace density is zero.
        double traceLog = Math.Log(Math.Max(
            1e-300,
            atmosphere.TraceDensityAtAltitude(start)));
        if (traceLog >= surfaceLog)
            return 0;

        // This is the log-scale position of the current density between the trace density at the
        // start height (0) and the surface density (1), then smoothstepped.
        double weight = Math.Clamp(
            (Math.Log(density) - traceLog) / (surfaceLog - traceLog),
            0,
            1);
        return weight * weight * (3 - 2 * weight);
    }

    public static double ColdWindGain(double densityGain, double unmaskedWindGain, bool rocketEngineFiring)
    {
        if (!double.IsFinite(densityGain) || densityGain <= 0)
            return 0;

        double density = Math.Clamp(densityGain, 0, 1);
        double wind = double.IsFinite(unmaskedWindGain)
            ? Math.Clamp(unmaskedWindGain, 0, 1)
            : 0;
        // Full wind leaves 80% of the cold wind: wind 1 gives 1 − 0.2 × 1 = 0.8, and no wind
        // leaves it untouched.
        double windPresence = 1 - (1 - FullWindColdWindGain) * wind;

        return density * windPresence *
            (rocketEngineFiring ? EngineColdWindGain : 1);
    }

    public static double AmbienceGain(double dynamicPressurePa, bool rocketEngineFiring)
    {
        if (!double.IsFinite(dynamicPressurePa))
            return 0;

        double duck = 1;
        if (dynamicPressurePa > 0)
        {
            double ratio = dynamicPressurePa / AmbienceDuckReferencePressurePa;
            // The duck falls with the square of pressure over 150 Pa: 0 Pa keeps 1, 150 Pa gives
            // 0.5 and 1500 Pa gives about 0.0099.
            duck = 1 / (1 + ratio * ratio);
        }
        return duck * (rocketEngineFiring ? EngineAmbienceGain : 1);
    }

    public static double AdvanceAmbienceGain(double current, double target, double deltaSeconds)
    {
        current = Math.Clamp(current, 0, 1);
        // Both gains are clamped to 0–1 first, so a bad or non-positive time step still returns a
        // clamped current gain.
        target = Math.Clamp(target, 0, 1);
        if (!double.IsFinite(deltaSeconds) || deltaSeconds <= 0)
            return current;

        return AudioGain.Slew(
            current,
            target,
            deltaSeconds,
            AmbienceRestoreFadeSeconds,
            AmbienceDuckFadeSeconds);
    }

    public readonly record struct Levels(
        double DynamicPressurePa,
        double WindGain,
        double ColdWindGain,
        double AmbienceGain);
}
