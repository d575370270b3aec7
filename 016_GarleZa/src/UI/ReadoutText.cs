using System;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Core.Galaxy;

namespace GarleZa.UI;

/// <summary>
/// The cockpit readout banks: the catalogue of text stats (the canonical enum lives in
/// Core.Sim.Readout.ReadoutStat), each one's change-key, its row text and its tone. Pure of
/// UI code so the change-key, the formatting, and the tones are unit-testable.
/// </summary>
/// <remarks>
/// The catalogue holds KEYS (<see cref="Key"/>: primitive-only, never allocates), not strings.
/// <see cref="Row"/> is authored English and is meant to be called only when the key changes.
/// No globals, time or app state.
/// </remarks>
public static class ReadoutText
{
    /// <summary>
    /// The change-key returned for a stat whose row would be blank. Never an applied value.
    /// </summary>
    public const long Hidden = long.MinValue;

    /// <summary>Frame-rate tone thresholds: good at/above, warn below these.</summary>
    public const double GoodFps = 55;
    /// <summary>
    /// Between 45 and 55 fps the row warns; below 45 it reads danger.
    /// </summary>
    public const double PoorFps = 45;

    /// <summary>Low-fuel warn tone: below this fraction the row warns; empty is critical.</summary>
    public const double LowFuelFraction = 0.10;

    /// <summary>Power-stress warn tone: below this fraction the row warns.</summary>
    public const double LowPowerFraction = 0.20;

    /// <summary>Power-stress critical tone: below this fraction the row is critical.</summary>
    public const double CriticalPowerFraction = 0.05;

    /// <summary>The space between a row's label and its value.</summary>
    const string Gap = "  ";

    /// <summary>The largest magnitude a quantized key takes, leaving the two top bits free for form tags.</summary>
    const long KeyLimit = (1L << 61) - 1;

    /// <summary>
    /// True for the slow-changing interstellar time stats: time dilation and the ship and
    /// galaxy clocks.
    /// </summary>
    public static bool IsSlowChanging(ReadoutStat stat)
        => stat is ReadoutStat.Gamma or ReadoutStat.ShipClock or ReadoutStat.UniverseClock;

    /// <summary>
    /// The change-key the catalogue compares: equal means same row text. Never allocates,
    /// never formats; branch and arithmetic only.
    /// </summary>
    public static long Key(ReadoutStat stat, in ReadoutSample s)
    {
        // Keys of one stat must differ whenever its row text differs. Different forms of one stat
        // are kept apart by tag bits 61 and 62, which Quantize keeps clear for non-negative
        // values.
        switch (stat)
        {
            case ReadoutStat.Altitude:
                // The departed-star form wins over altitude, as in Row. A NaN altitude gets Hidden
                // + 1, which is a shown key distinct from Hidden. Doubling frees the low bit for
                // the AGL/ALT label, so 12,400 m AGL keys as (12400 × 1024 + 404) × 2 + 1 =
                // 25,396,009.
                return s.DepartedStarName != null ? Significant(s.DepartedLightYears, 7)
                    : double.IsNaN(s.Altitude) ? Hidden + 1 : Significant(s.Altitude, 5) * 2 + (s.AltitudeAboveGround ? 1 : 0);
            case ReadoutStat.Speed:
                // This is the same test Row uses, so the key and the text switch forms together.
                if (ShowsFractionOfLight(in s))
                    return Significant(s.Relativity.OneMinusBeta, 6) | (1L << 62);  // near-c: the "1 - β" form
                // From 1 km/s up the key steps by 10 m/s, and below it by 0.1 m/s. So 842 m/s keys
                // as 8420, and 3140 m/s keys as 314 tagged with bit 61.
                return s.Speed >= 1000 ? Quantize(s.Speed, 0.10) | (1L << 61)       // ≥ 1 km/s: the km/s form
                    : Quantize(s.Speed, 10);
            case ReadoutStat.VerticalSpeed: return Quantize(s.VerticalSpeed, 1);
            case ReadoutStat.HorizontalSpeed: return Quantize(s.HorizontalSpeed, 1);
            case ReadoutStat.Throttle:
                // -1 is the "THR OFF" key. A running engine keys whole throttle percent, so a
                // throttle of 1.0 gives 100.
                return s.Situation == FlightSituation.Astronaut ? Hidden
                    : s.EngineOn ? Quantize(s.Throttle, 100) : -1;
            case ReadoutStat.ThrustToWeight:
                if (!s.HasEngines || double.IsNaN(s.MaxThrustToWeight)) return Hidden;
                // Capping at 1000 keeps each half at most 100,000, below the 1,000,000 multiplier,
                // so current and max never overlap: 1.42/1.42 packs to 142,000,142.
                const double twrCap = 1000;
                return Quantize(Math.Min(s.ThrustToWeight, twrCap), 100) * 1_000_000L
                     + Quantize(Math.Min(s.MaxThrustToWeight, twrCap), 100);
            case ReadoutStat.Acceleration:
                // The pair stays separable only while the max key is under 10,000,000, that is,
                // below 1,000,000 m/s².
                return s.HasEngines
                    ? Quantize(s.Acceleration, 10) * 10_000_000L + Quantize(s.MaxAcceleration, 10)
                    : Hidden;
            // The ×16 leaves four bits for the condition, so condition values must stay below 16.
            case ReadoutStat.Sail:
                // The force at 4 significant figures, the sail condition and the too-fast flag, packed.
                return s.SailCondition != SolarSail.Condition.None
                    ? ((Significant(s.SailForceNewtons, 4) * 16L + (int)s.SailCondition) * 2L
                       + (s.TooFastForStarlight ? 1 : 0))
                    : Hidden;
            case ReadoutStat.Thrust:
                return s.HasEngines ? Significant(s.ThrustNewtons, 6) : Hidden;
            case ReadoutStat.Mass:
                return s.MassKg > 0 ? Significant(s.MassKg, 6) : Hidden;
            // A NaN fraction hides the row through Quantize.
            case ReadoutStat.Fuel: return Quantize(s.FuelFraction, 100);
            case ReadoutStat.DeltaV: return Quantize(s.DeltaV, 1);
            case ReadoutStat.BurnTime: return Quantize(s.BurnSeconds, 1);
            case ReadoutStat.Apoapsis:
                // The key steps by 100 m, so 182,400 m keys as 1,824. NaN is hidden first;
                // QuantizeOpen then gives an infinite apoapsis one shared key instead of hiding
                // it.
                return !s.Moving || double.IsNaN(s.ApoapsisAltitude) ? Hidden : QuantizeOpen(s.ApoapsisAltitude, 0.01);
            case ReadoutStat.Periapsis:
                return !s.Moving ? Hidden : Quantize(s.PeriapsisAltitude, 0.01);
            case ReadoutStat.TimeToApoapsis:
                return !s.Moving ? Hidden : Quantize(s.SecondsToApoapsis, 1);
            case ReadoutStat.TimeToPeriapsis:
                return !s.Moving ? Hidden : Quantize(s.SecondsToPeriapsis, 1);
            case ReadoutStat.Period:
                return !s.Moving ? Hidden : Quantize(s.PeriodSeconds, 1);
            case ReadoutStat.Eccentricity:
                return !s.Moving ? Hidden : Quantize(s.Eccentricity, 1000);
            case ReadoutStat.DynamicPressure:
                return !s.InAtmosphere ? Hidden : Quantize(s.DynamicPressurePa, 0.01);
            case ReadoutStat.AirPressure:
                return !s.InAtmosphere ? Hidden : Significant(s.AirPressurePa, 7);
            case ReadoutStat.Gravity: return Quantize(s.Gravity, 100);
            case ReadoutStat.Body:
                // String hashes are stable only within one process, so this key must never be
                // stored across runs.
                return string.IsNullOrEmpty(s.BodyName) || s.Interstellar ? Hidden : s.BodyName.GetHashCode();
            case ReadoutStat.Power: return Quantize(s.PowerFraction, 100);
            case ReadoutStat.Heat:
                return s.Situation == FlightSituation.Astronaut ? Hidden : Quantize(s.HeatFraction, 100);
            case ReadoutStat.Parts:
                return s.Situation == FlightSituation.Astronaut ? Hidden : s.PartCount;
            case ReadoutStat.Warp:
                // Sub-real-time slowdown gets an extra decimal and the open tag (0.97x and
                // 0.95x would otherwise both read 1x).
                return s.WarpRate < 1 ? Quantize(s.WarpRate, 100) | (1L << 61) : Quantize(s.WarpRate, 10);
            // This is the raw minute of day. Row splits it into hours and minutes, so 1307 reads
            // 21:47.
            case ReadoutStat.Clock: return s.ClockMinuteOfDay;
            case ReadoutStat.Gamma:
                // A gamma below 1.0001 hides the row.
                return s.Interstellar && s.Relativity.Gamma >= 1.0001 ? Significant(s.Relativity.Gamma, 6) : Hidden;
            case ReadoutStat.ShipClock:
                return s.Interstellar ? Significant(s.Relativity.ShipElapsedSeconds, 9) : Hidden;
            case ReadoutStat.UniverseClock:
                return s.Interstellar ? Significant(s.Relativity.UniverseElapsedSeconds, 9) : Hidden;
            // The warning text never varies, so a constant key is enough.
            case ReadoutStat.StopWarning: return s.Interstellar && !s.Relativity.CanArrive ? 1 : Hidden;
            case ReadoutStat.Fps: return Quantize(s.FramesPerSecond, 1);
            case ReadoutStat.FrameTime: return Quantize(s.FrameMilliseconds, 10);
            case ReadoutStat.Objects: return s.ObjectCount;
            // This matches Row's empty default.
            default: return Hidden;
        }
    }

    /// <summary>
    /// A row's text for its current sample. Authored English; allocates, so it is meant
    /// to be evaluated only when the row's key changes.
    /// </summary>
    public static string Row(ReadoutStat stat, in ReadoutSample s)
    {
        // Cases must match Key's. Callers skip stats whose key is Hidden: the CurrentBody case
        // dereferences BodyName, which Key hides when it is null or empty.
        switch (stat)
        {
            case ReadoutStat.Altitude:
                return s.DepartedStarName != null
                    ? Loc.T("FROM ") + s.DepartedStarName.ToUpperInvariant() + Gap + InterstellarReadout.FormatLightYears(s.DepartedLightYears)
                    : (s.AltitudeAboveGround ? Loc.T("AGL") : Loc.T("ALT")) + Gap + TelemetryText.Length(s.Altitude);
            case ReadoutStat.Speed:
                return Loc.T("SPD") + Gap + (ShowsFractionOfLight(in s)
                    ? s.Relativity.FormatFractionOfLight() : TelemetryText.Speed(s.Speed));
            case ReadoutStat.VerticalSpeed:
                // Key steps by 1 m/s in both forms, so the km/s form may rebuild with unchanged
                // text. The third format section prints zero without a sign.
                return Math.Abs(s.VerticalSpeed) >= 10000
                    ? Loc.F("VS  {0:+#,0.0;-#,0.0} km/s", s.VerticalSpeed / 1000)
                    : Loc.F("VS  {0:+0;-0;0} m/s", s.VerticalSpeed);
            case ReadoutStat.HorizontalSpeed:
                return s.HorizontalSpeed >= 10000
                    ? Loc.F("HS  {0:#,0.0} km/s", s.HorizontalSpeed / 1000)
                    : Loc.F("HS  {0:0} m/s", s.HorizontalSpeed);
            case ReadoutStat.Throttle:
                return s.EngineOn ? Loc.F("THR  {0:0}%", s.Throttle * 100) : Loc.T("THR  OFF");
            case ReadoutStat.ThrustToWeight:
                return Loc.T("TWR") + Gap + TelemetryText.ThrustToWeight(s.ThrustToWeight) + "/" + TelemetryText.ThrustToWeight(s.MaxThrustToWeight);
            case ReadoutStat.Acceleration:
                return Loc.F("ACC  {0:0.0}/{1:0.0} m/s²", s.Acceleration, s.MaxAcceleration);
            case ReadoutStat.Sail:
                string label = Loc.T("SAIL");
                // Key hides the None condition, and any condition not listed here shows the force.
                string state = s.SailCondition switch
                {
                    SolarSail.Condition.Stowed => Loc.T("STOWED / COVERED"),
                    SolarSail.Condition.InAir => Loc.T("NEEDS VACUUM"),
                    SolarSail.Condition.Dark => s.TooFastForStarlight
                        ? Loc.T("TOO FAST FOR STARLIGHT") : Loc.T("NO STARLIGHT"),
                    SolarSail.Condition.Shadow => Loc.T("IN SHADOW"),
                    SolarSail.Condition.EdgeOn => Loc.T("EDGE ON"),
                    _ => SailForce(s.SailForceNewtons),
                };
                return label + Gap + state;
            case ReadoutStat.Thrust:
                return Loc.T("THRUST") + Gap + Force(s.ThrustNewtons);
            case ReadoutStat.Mass:
                return Loc.T("MASS") + Gap + Mass(s.MassKg);
            case ReadoutStat.Fuel:
                return Loc.F("FUEL  {0:0}%", s.FuelFraction * 100);
            case ReadoutStat.DeltaV:
                return Loc.F("DV  {0:#,0} m/s", s.DeltaV);
            case ReadoutStat.BurnTime:
                return Loc.T("BURN") + Gap + TelemetryText.Duration(s.BurnSeconds);
            case ReadoutStat.Apoapsis:
                return Loc.T("AP") + Gap + TelemetryText.ShortLength(s.ApoapsisAltitude);
            case ReadoutStat.Periapsis:
                return Loc.T("PE") + Gap + TelemetryText.ShortLength(s.PeriapsisAltitude);
            case ReadoutStat.TimeToApoapsis:
                return Loc.T("T-AP") + Gap + TelemetryText.Duration(s.SecondsToApoapsis);
            case ReadoutStat.TimeToPeriapsis:
                return Loc.T("T-PE") + Gap + TelemetryText.Duration(s.SecondsToPeriapsis);
            case ReadoutStat.Period:
                return Loc.T("PERIOD") + Gap + TelemetryText.Duration(s.PeriodSeconds);
            case ReadoutStat.Eccentricity:
                return Loc.F("ECC  {0:0.000}", s.Eccentricity);
            case ReadoutStat.DynamicPressure:
                // Key steps by 100 Pa, matching one text step of 0.1 kPa: 24,600 Pa keys as 246
                // and reads 24.6 kPa.
                return Loc.F("Q  {0:F1} kPa", s.DynamicPressurePa / 1000);
            case ReadoutStat.AirPressure:
                return s.AirPressurePa >= 1000
                    ? Loc.F("PRES  {0:F1} kPa", s.AirPressurePa / 1000)
                    : Loc.F("PRES  {0:0} Pa", s.AirPressurePa);
            case ReadoutStat.Gravity:
                return Loc.F("GRAV  {0:F2} m/s²", s.Gravity);
            case ReadoutStat.Body:
                return Loc.T("AT") + Gap + s.BodyName.ToUpperInvariant();
            case ReadoutStat.Power:
                return Loc.F("PWR  {0:0}%", s.PowerFraction * 100);
            case ReadoutStat.Heat:
                return Loc.F("HEAT  {0:0}%", s.HeatFraction * 100);
            case ReadoutStat.Parts:
                return Loc.F("PARTS  {0}", s.PartCount);
            case ReadoutStat.Warp:
                return Loc.T("WARP") + Gap + Warp(s.WarpRate);
            case ReadoutStat.Clock:
                return Loc.F("TIME  {0:00}:{1:00}", s.ClockMinuteOfDay / 60, s.ClockMinuteOfDay % 60);
            case ReadoutStat.Gamma:
                return Loc.T("GAMMA") + Gap + InterstellarReadout.FormatGamma(s.Relativity.Gamma);
            case ReadoutStat.ShipClock:
                return Loc.T("SHIP") + Gap + InterstellarReadout.FormatDuration(s.Relativity.ShipElapsedSeconds);
            case ReadoutStat.UniverseClock:
                return Loc.T("GALAXY") + Gap + InterstellarReadout.FormatDuration(s.Relativity.UniverseElapsedSeconds);
            case ReadoutStat.StopWarning:
                return Loc.T("TOO FAST TO STOP");
            case ReadoutStat.Fps:
                return Loc.F("FPS  {0:F0}", s.FramesPerSecond);
            case ReadoutStat.FrameTime:
                return Loc.F("FRAME  {0:F1} ms", s.FrameMilliseconds);
            case ReadoutStat.Objects:
                return Loc.F("OBJ  {0}", s.ObjectCount);
            default:
                return "";
        }
    }

    /// <summary>The row's display colour for its current sample.</summary>
    public static ReadoutTone Tone(ReadoutStat stat, in ReadoutSample s) => stat switch
    {
        ReadoutStat.DynamicPressure => s.DynamicPressurePa > 35000 ? ReadoutTone.Warn : ReadoutTone.Normal,
        ReadoutStat.Fuel => s.FuelFraction <= 0 ? ReadoutTone.Danger
            : s.FuelFraction < LowFuelFraction ? ReadoutTone.Warn : ReadoutTone.Normal,
        ReadoutStat.Power => s.PowerFraction < CriticalPowerFraction ? ReadoutTone.Danger
            : s.PowerFraction < LowPowerFraction ? ReadoutTone.Warn : ReadoutTone.Normal,
        ReadoutStat.Heat => s.HeatFraction >= 0.9 ? ReadoutTone.Danger
            : s.HeatFraction >= 0.67 ? ReadoutTone.Warn : ReadoutTone.Normal,
        ReadoutStat.StopWarning => ReadoutTone.Warn,
        ReadoutStat.Fps => s.FramesPerSecond >= GoodFps ? ReadoutTone.Good
            : s.FramesPerSecond >= PoorFps ? ReadoutTone.Warn : ReadoutTone.Danger,
        _ => ReadoutTone.Normal,
    };

    /// <summary>Interstellar at or above 1% of light speed: the speed reads as a fraction of c.</summary>
    static bool ShowsFractionOfLight(in ReadoutSample s)
        => s.Interstellar && s.Relativity.Speed >= 2.99792458e6;

    /// <summary>A sail force in the largest unit that keeps it at or above one.</summary>
    static string SailForce(double newtons)
    {
        if (!double.IsFinite(newtons)) return "--";
        if (newtons >= 1) return $"{newtons:0.00} N";
        if (newtons >= 1e-3) return $"{newtons * 1e3:0.00} mN";
        if (newtons >= 1e-6) return $"{newtons * 1e6:0.00} µN";
        if (newtons >= 1e-9) return $"{newtons * 1e9:0.00} nN";
        // Below 1 nN, including zero and negative values, the force reads in scientific notation
        // in N.
        return $"{newtons:0.00E+0} N";
    }

    /// <summary>An engine force in kN, or MN from 100,000 kN up.</summary>
    public static string Force(double newtons)
    {
        if (!double.IsFinite(newtons)) return "--";
        double kiloNewtons = newtons / 1000;
        // 100,000 kN is 100 MN. 1,240,000 N reads 1,240 kN, and below 100 kN one decimal shows.
        if (kiloNewtons >= 100_000) return $"{kiloNewtons / 1000:#,0} MN";
        return kiloNewtons >= 100 ? $"{kiloNewtons:#,0} kN" : $"{kiloNewtons:0.0} kN";
    }

    /// <summary>A mass in kg below a tonne, in tonnes above.</summary>
    public static string Mass(double kg)
    {
        if (!double.IsFinite(kg)) return "--";
        // 86,200 kg reads 86.2 t. From 1,000,000 kg up, whole tonnes show.
        if (kg < 1000) return $"{kg:0} kg";
        double tonnes = kg / 1000;
        return tonnes >= 1000 ? $"{tonnes:#,0} t" : $"{tonnes:0.0} t";
    }

    /// <summary>A time-warp rate; zero or less reads as paused.</summary>
    public static string Warp(double rate)
    {
        if (!double.IsFinite(rate)) return "--";
        if (rate <= 0) return Loc.T("PAUSED");
        // 0.97 reads 0.97×, 2.5 reads 2.5× and 1200 reads 1,200×.
        return rate < 1 ? $"{rate:0.##}×" : $"{rate:#,0.#}×";
    }

    /// <summary>The value in steps of 1/<paramref name="perUnit"/>; NaN is <see cref="Hidden"/>.</summary>
    static long Quantize(double value, double perUnit)
        => double.IsNaN(value) ? Hidden : QuantizeOpen(value, perUnit);

    /// <summary>The value in steps of 1/<paramref name="perUnit"/>, clamped clear of the tag bits; non-finite is one key.</summary>
    static long QuantizeOpen(double value, double perUnit)
    {
        // Both infinities and NaN share long.MaxValue. Clamping to ±(2^61 − 1) keeps bits 61 and
        // 62 of a non-negative key free for the form tags. Halves round away from zero, as the
        // row texts' "0" and "F" formats do, so 0.5 keys as 1 and 1.5 as 2.
        if (!double.IsFinite(value)) return long.MaxValue;
        return Math.Clamp((long)Math.Round(value * perUnit, MidpointRounding.AwayFromZero), -KeyLimit, KeyLimit);
    }

    /// <summary>The value rounded to <paramref name="digits"/> significant figures, with its decade folded in.</summary>
    static long Significant(double value, int digits)
    {
        if (double.IsNaN(value)) return Hidden;
        if (!double.IsFinite(value)) return long.MaxValue;
        if (value == 0) return 0;
        int exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)));
        // The decade plus 400 fits in the low 10 bits for any exponent a double can have, so equal
        // mantissas in different decades never share a key. For example, 1.42 at 6 figures gives
        // 142,000 × 1024 + 400 = 145,408,400.
        return (long)Math.Round(value * Math.Pow(10, digits - 1 - exponent)) * 1024 + exponent + 400;
    }
}
