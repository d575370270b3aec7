using System;

namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>Shared heat rules for a nozzle's emissive metal.
    /// <br/>1. while firing, the metal approaches the firing temperature with the time constant
    /// <see cref="NozzleGlowSpec.HeatUpSeconds"/>.
    /// <br/>2. after cutoff, radiation cools it so that T^-3 grows linearly, taking it from its peak down to
    /// <see cref="VisibleGlowK"/> in the spec's vacuum fade time. Air adds an exponential pull towards ambient with
    /// the time constant <see cref="SeaLevelAirCoolSeconds"/> at sea-level pressure.</summary>
    public static class NozzleGlowThermal
    {
        public const double DefaultPeakTemperatureK = 1450.0;
        public const double DefaultHeatUpSeconds = 1.60;
        public const double DefaultVacuumFadeSeconds = 14.0;
        public const double AmbientK = 290.0;
        public const double VisibleGlowK = 720.0;
        public const double SeaLevelAirCoolSeconds = 7.0;

        public static double FiringTemperatureK(double level, NozzleGlowSpec spec)
        {
            level = Math.Clamp(level, 0.0, 1.0);
            if (level <= 0.0) return AmbientK;
            // The fourth root makes low throttle already hot. With a 1450 K peak, level 0.5 gives
            // 290 + 1160 · 0.841 ≈ 1265 K.
            return AmbientK + (spec.PeakTemperatureK - AmbientK) * Math.Pow(level, 0.25);
        }

        /// <param name="airPressureRatio">Ambient pressure as a fraction of sea-level pressure (1 at the surface, 0 in
        /// vacuum), clamped to 0..4 — the convective term's driving force.</param>
        public static double Step(double temperatureK, double dt, double firingLevel, double airPressureRatio, NozzleGlowSpec spec)
        {
            // A non-finite temperature restarts from ambient.
            if (!double.IsFinite(temperatureK)) return AmbientK;

            // There is no time to cool.
            if (!(dt > 0.0)) return Math.Max(temperatureK, AmbientK);

            // A below-ambient input is raised first, so both branches start at or above ambient.
            temperatureK = Math.Max(temperatureK, AmbientK);
            if (firingLevel > 0)
            {
                var target = FiringTemperatureK(firingLevel, spec);
                // The 1 ms floor avoids dividing by a zero or negative spec value.
                var tauHeat = Math.Max(spec.HeatUpSeconds, 0.001);
                // This is the exact exponential over the step, so a long dt lands on the target
                // and never overshoots it.
                return target + (temperatureK - target) * Math.Exp(-dt / tauHeat);
            }

            // Radiative cooling solved exactly over the step: T^-3 grows by 3·rate·dt.
            temperatureK = Math.Pow(Math.Pow(temperatureK, -3.0) + 3.0 * RadiationRate(spec) * dt, -1.0 / 3.0);
            // Negative pressure acts as vacuum. Above four atmospheres, air cools no faster than
            // four times the sea-level rate.
            var scoop = Math.Clamp(airPressureRatio, 0.0, 4.0);
            if (scoop > 0.0) temperatureK = AmbientK + (temperatureK - AmbientK) * Math.Exp(-dt * scoop / SeaLevelAirCoolSeconds);
            return Math.Max(temperatureK, AmbientK);
        }

        /// <summary>Radiation rate that takes the peak temperature down to <see cref="VisibleGlowK"/> in the spec's
        /// vacuum fade time.</summary>
        public static double RadiationRate(NozzleGlowSpec spec)
        {
            // The peak is floored at 721 K so the rate stays positive.
            var peak = Math.Max(spec.PeakTemperatureK, VisibleGlowK + 1.0);
            var tauCool = Math.Max(spec.VacuumFadeSeconds, 0.001);
            // With a 1450 K peak and a 14 s fade: (2.679e-9 − 3.280e-10) / 42 ≈ 5.6e-11 per
            // second.
            return (Math.Pow(VisibleGlowK, -3.0) - Math.Pow(peak, -3.0)) / (3.0 * tauCool);
        }

        /// <summary>
        /// Strictly above 720 K. Exactly 720 K does not glow.
        /// </summary>
        public static bool Glows(double temperatureK) => temperatureK > VisibleGlowK;

        /// <summary>Two-kelvin wire quantisation.</summary>
        public static int Quantised(double temperatureK) => (int)Math.Round(temperatureK * 0.5);
    }
}
