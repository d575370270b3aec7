/*
 * Turns a readout sample into HUD slot text. Label picks a stat's caption, and Value returns the
 * number and its unit as separate strings. Value either formats a figure itself or takes a
 * combined string from TelemetryText, ReadoutText or InterstellarReadout and cuts it with
 * SplitUnit. Split values pass through WithMinus, and vertical speed through Signed, so their
 * negatives show the true minus sign.
 */
using System;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;

namespace GarleZa.UI.Hud;

/// <summary>
/// What a readout slot reads and what its value means, words only. How a number draws lives in
/// TelemetryText; this says what the number is.
/// </summary>
public static class DeckReadoutText
{
    /// <summary>The true minus sign every signed number here is set with.</summary>
    public const char Minus = '−';

    /// <summary>
    /// Altitude is the only caption that depends on the sample: a departed star's name wins over
    /// ground-relative altitude, which wins over plain altitude. A stat not listed gets an empty
    /// string.
    /// </summary>
    public static string Label(ReadoutStat stat, in ReadoutSample s) => stat switch
    {
        ReadoutStat.Altitude => s.DepartedStarName is not null ? Loc.F("From {0}", s.DepartedStarName) : s.AltitudeAboveGround ? Loc.T("Altitude AGL") : Loc.T("Altitude"),
        ReadoutStat.Speed => Loc.T("Speed"),
        ReadoutStat.VerticalSpeed => Loc.T("Vertical speed"),
        ReadoutStat.HorizontalSpeed => Loc.T("Horizontal speed"),
        ReadoutStat.Throttle => Loc.T("Throttle"),
        ReadoutStat.ThrustToWeight => Loc.T("TWR now / max"),
        ReadoutStat.Acceleration => Loc.T("Accel now / max"),
        ReadoutStat.Thrust => Loc.T("Thrust"),
        ReadoutStat.Sail => Loc.T("Sail"),
        ReadoutStat.Mass => Loc.T("Mass"),
        ReadoutStat.Fuel => Loc.T("Fuel"),
        ReadoutStat.DeltaV => Loc.T("Stage Δv"),
        ReadoutStat.BurnTime => Loc.T("Burn time"),
        ReadoutStat.Apoapsis => Loc.T("Apoapsis"),
        ReadoutStat.TimeToApoapsis => Loc.T("Time to Ap"),
        ReadoutStat.Periapsis => Loc.T("Periapsis"),
        ReadoutStat.TimeToPeriapsis => Loc.T("Time to Pe"),
        ReadoutStat.Period => Loc.T("Period"),
        ReadoutStat.Eccentricity => Loc.T("Eccentricity"),
        ReadoutStat.DynamicPressure => Loc.T("Dynamic pressure"),
        ReadoutStat.AirPressure => Loc.T("Air pressure"),
        ReadoutStat.Gravity => Loc.T("Gravity"),
        ReadoutStat.Body => Loc.T("Body"),
        ReadoutStat.Power => Loc.T("Battery"),
        ReadoutStat.Heat => Loc.T("Hottest part"),
        ReadoutStat.Parts => Loc.T("Parts"),
        ReadoutStat.Warp => Loc.T("Warp"),
        ReadoutStat.Clock => Loc.T("Clock"),
        ReadoutStat.Gamma => Loc.T("Time dilation"),
        ReadoutStat.ShipClock => Loc.T("Ship time"),
        ReadoutStat.UniverseClock => Loc.T("Galaxy time"),
        ReadoutStat.StopWarning => Loc.T("Arrival"),
        ReadoutStat.Fps => Loc.T("Frame rate"),
        ReadoutStat.FrameTime => Loc.T("Frame time"),
        ReadoutStat.Objects => Loc.T("Objects"),
        _ => "",
    };

    /// <summary>
    /// A slot's number and, split off it, the unit.
    /// </summary>
    public static void Value(ReadoutStat stat, in ReadoutSample s, out string value, out string unit)
    {
        // Cleared first so that cases setting only a value, such as Eccentricity or Body, report
        // no unit.
        unit = "";
        switch (stat)
        {
            case ReadoutStat.Altitude:
                // After leaving a star, the slot shows the light-year distance from it in place of
                // altitude.
                if (s.DepartedStarName is not null) { SplitUnit(InterstellarReadout.FormatLightYears(s.DepartedLightYears), out value, out unit); return; }
                SplitUnit(TelemetryText.Length(s.Altitude), out value, out unit);
                return;
            // In interstellar flight, once the relativity speed reaches the threshold, speed is
            // shown as a fraction of light; otherwise ordinary telemetry speed is used.
            case ReadoutStat.Speed: SplitUnit(s.Interstellar && s.Relativity.Speed >= 2.99792458e6 ? s.Relativity.FormatFractionOfLight() : TelemetryText.Speed(s.Speed), out value, out unit); return;
            case ReadoutStat.VerticalSpeed:
                // At 10,000 m/s or more in either direction this switches to km/s with one
                // decimal, so −12,345 m/s reads −12.3 km/s. Below that the speed is rounded to
                // whole m/s and signed, so 4.6 reads +5 and 0 reads 0 with no sign.
                if (Math.Abs(s.VerticalSpeed) >= 10000) { value = Signed(s.VerticalSpeed / 1000.0, "#,0.0"); unit = "km/s"; return; }
                value = Signed(Math.Round(s.VerticalSpeed), "0");
                unit = "m/s";
                return;
            case ReadoutStat.HorizontalSpeed:
                // Same 10,000 m/s switch as vertical speed but unsigned, so 25,000 reads 25.0
                // km/s.
                if (s.HorizontalSpeed >= 10000) { value = (s.HorizontalSpeed / 1000.0).ToString("#,0.0"); unit = "km/s"; return; }
                value = s.HorizontalSpeed.ToString("0");
                unit = "m/s";
                return;
            case ReadoutStat.Throttle:
                // With the engine off the slot reads Off with no unit; otherwise the throttle
                // fraction becomes a whole percent, so 0.456 reads 46.
                if (!s.EngineOn) { value = Loc.T("Off"); return; }
                value = (s.Throttle * 100).ToString("0");
                unit = "%";
                return;
            // Current and maximum share one slot as now / max, matching the label; thrust to
            // weight has no unit.
            case ReadoutStat.ThrustToWeight: value = TelemetryText.ThrustToWeight(s.ThrustToWeight) + " / " + TelemetryText.ThrustToWeight(s.MaxThrustToWeight); return;
            case ReadoutStat.Acceleration: value = s.Acceleration.ToString("0.0") + " / " + s.MaxAcceleration.ToString("0.0"); unit = "m/s²"; return;
            case ReadoutStat.Sail:
                value = s.SailCondition switch
                {
                    GarleZa.Core.Sim.SolarSail.Condition.Stowed => Loc.T("Stowed"),
                    GarleZa.Core.Sim.SolarSail.Condition.InAir => Loc.T("Needs vacuum"),
                    GarleZa.Core.Sim.SolarSail.Condition.Dark => s.TooFastForStarlight ? Loc.T("Too fast for starlight") : Loc.T("No starlight"),
                    GarleZa.Core.Sim.SolarSail.Condition.Shadow => Loc.T("In shadow"),
                    GarleZa.Core.Sim.SolarSail.Condition.EdgeOn => Loc.T("Edge on"),
                    _ => "",
                };
                // Only a sail condition outside the listed cases leaves value empty, and then the
                // slot shows the sail's force instead.
                if (value.Length == 0) SplitUnit(SailForce(s.SailForceNewtons), out value, out unit);
                return;
            case ReadoutStat.Thrust: SplitUnit(ReadoutText.Force(s.ThrustNewtons), out value, out unit); return;
            case ReadoutStat.Mass: SplitUnit(ReadoutText.Mass(s.MassKg), out value, out unit); return;
            case ReadoutStat.Fuel: value = (s.FuelFraction * 100).ToString("0"); unit = "%"; return;
            case ReadoutStat.DeltaV: value = s.DeltaV.ToString("#,0"); unit = "m/s"; return;
            case ReadoutStat.BurnTime: SplitUnit(TelemetryText.Duration(s.BurnSeconds), out value, out unit); return;
            case ReadoutStat.Apoapsis: SplitUnit(TelemetryText.ShortLength(s.ApoapsisAltitude), out value, out unit); return;
            case ReadoutStat.Periapsis: SplitUnit(TelemetryText.ShortLength(s.PeriapsisAltitude), out value, out unit); return;
            case ReadoutStat.TimeToApoapsis: SplitUnit(TelemetryText.Duration(s.SecondsToApoapsis), out value, out unit); return;
            case ReadoutStat.TimeToPeriapsis: SplitUnit(TelemetryText.Duration(s.SecondsToPeriapsis), out value, out unit); return;
            case ReadoutStat.Period: SplitUnit(TelemetryText.Duration(s.PeriodSeconds), out value, out unit); return;
            case ReadoutStat.Eccentricity: value = s.Eccentricity.ToString("0.000"); return;
            // Always in kPa with one decimal, so 850 Pa reads 0.9 kPa, unlike air pressure below.
            case ReadoutStat.DynamicPressure: value = (s.DynamicPressurePa / 1000).ToString("F1"); unit = "kPa"; return;
            case ReadoutStat.AirPressure:
                // Air pressure switches units at 1000 Pa: 101,325 Pa reads 101.3 kPa, while 850 Pa
                // reads 850 Pa.
                if (s.AirPressurePa >= 1000) { value = (s.AirPressurePa / 1000).ToString("F1"); unit = "kPa"; return; }
                value = s.AirPressurePa.ToString("0");
                unit = "Pa";
                return;
            case ReadoutStat.Gravity: value = s.Gravity.ToString("F2"); unit = "m/s²"; return;
            case ReadoutStat.Body: value = s.BodyName; return;
            case ReadoutStat.Power: value = (s.PowerFraction * 100).ToString("0"); unit = "%"; return;
            case ReadoutStat.Heat: value = (s.HeatFraction * 100).ToString("0"); unit = "%"; return;
            case ReadoutStat.Parts: value = s.PartCount.ToString(); return;
            case ReadoutStat.Warp:
                // A NaN, infinite, zero or negative rate reads Paused with no unit.
                if (!double.IsFinite(s.WarpRate) || s.WarpRate <= 0) { value = Loc.T("Paused"); return; }
                // Slow rates keep up to two decimals (0.25 reads 0.25); fast ones keep up to one,
                // with group separators (1000 reads 1,000).
                value = s.WarpRate < 1 ? s.WarpRate.ToString("0.##") : s.WarpRate.ToString("#,0.#");
                unit = "×";
                return;
            // Hours and minutes come from the minute of day, each padded to two digits.
            case ReadoutStat.Clock: value = $"{s.ClockMinuteOfDay / 60:00}:{s.ClockMinuteOfDay % 60:00}"; return;
            case ReadoutStat.Gamma: value = InterstellarReadout.FormatGamma(s.Relativity.Gamma); return;
            case ReadoutStat.ShipClock: SplitUnit(InterstellarReadout.FormatDuration(s.Relativity.ShipElapsedSeconds), out value, out unit); return;
            case ReadoutStat.UniverseClock: SplitUnit(InterstellarReadout.FormatDuration(s.Relativity.UniverseElapsedSeconds), out value, out unit); return;
            case ReadoutStat.StopWarning: value = Loc.T("Too fast to stop"); return;
            case ReadoutStat.Fps: value = s.FramesPerSecond.ToString("F0"); unit = "fps"; return;
            case ReadoutStat.FrameTime: value = s.FrameMilliseconds.ToString("F1"); unit = "ms"; return;
            case ReadoutStat.Objects: value = s.ObjectCount.ToString(); return;
            default: value = ""; return;
        }
    }

    /// <summary>Splits at a trailing unit's space. Only a space with no digit after it splits.</summary>
    public static void SplitUnit(string text, out string value, out string unit)
    {
        // Trimming first means any space found can be neither first nor last, so the index checks
        // below fail only when there is no space at all.
        text = text.Trim();
        int i = text.LastIndexOf(' ');
        // A digit after the space means the space belongs to the number rather than marking a
        // unit, so "12.5 km" splits into 12.5 and km, while "1 234" stays whole. Text with no
        // space, like --, becomes the value with no unit.
        if (i > 0 && i < text.Length - 1 && !HasDigit(text, i + 1))
        {
            // TrimEnd drops extra spaces before the unit, and WithMinus swaps in the true minus
            // for a leading hyphen.
            value = WithMinus(text[..i].TrimEnd());
            unit = text[(i + 1)..];
            return;
        }
        value = WithMinus(text);
        unit = "";
    }

    /// <summary>Every built-up number here carries a true minus sign.</summary>
    public static string WithMinus(string value) => value.Length > 1 && value[0] == '-' && char.IsDigit(value[1])
        ? Minus + value[1..] : value;

    /// <summary>
    /// Positive values get a plus, and negative ones the true minus on their absolute value. Exact
    /// zero, including negative zero, prints unsigned.
    /// </summary>
    private static string Signed(double value, string format)
        => value > 0 ? '+' + value.ToString(format) : value < 0 ? Minus + (-value).ToString(format) : ((0.0).ToString(format));

    private static bool HasDigit(string text, int from)
    {
        for (int i = from; i < text.Length; i++) if (char.IsDigit(text[i])) return true;
        return false;
    }

    /// <summary>
    /// Steps the force down through N, mN, µN and nN so that two decimals stay meaningful: 0.0025 N
    /// reads 2.50 mN.
    /// </summary>
    private static string SailForce(double newtons)
    {
        // Non-finite input gives -- with no space, so SplitUnit returns it as the value with no
        // unit.
        if (!double.IsFinite(newtons)) return "--";
        if (newtons >= 1) return $"{newtons:0.00} N";
        if (newtons >= 0.001) return $"{newtons * 1000:0.00} mN";
        if (newtons >= 0.000001) return $"{newtons * 1000000:0.00} µN";
        if (newtons >= 0.000000001) return $"{newtons * 1000000000:0.00} nN";
        // Below a nanonewton, including zero and any negative force, it falls to scientific
        // notation: 3e-12 reads 3.00E-12 N.
        return $"{newtons:0.00E+0} N";
    }
}
