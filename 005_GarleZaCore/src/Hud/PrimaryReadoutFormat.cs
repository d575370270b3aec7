using System;
using System.Globalization;

namespace GarleZa.Core.Hud;

/// <summary>
/// Formats the primary readouts as value and unit pairs, independent of any renderer's text layout.
/// </summary>
public static class PrimaryReadoutFormat
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Shows speed magnitude in metres per second below 100 km/s, in km/s from there.</summary>
    public static (string Value, string Unit) Speed(double metresPerSecond)
    {
        if (!double.IsFinite(metresPerSecond))
            return ("--", "m/s");
        double abs = Math.Abs(metresPerSecond);
        // The sign is dropped. For example, 123456 m/s reads "123.5 km/s" and −50 m/s reads "50.0
        // m/s".
        return abs >= 100_000.0
            ? ((abs / 1000.0).ToString("N1", Invariant), "km/s")
            : (abs.ToString("N1", Invariant), "m/s");
    }

    /// <summary>Signed length in m, km or Gm, with fewer decimals as the magnitude grows.</summary>
    public static (string Value, string Unit) Length(double metres)
    {
        if (!double.IsFinite(metres))
            return ("--", "m");
        // The sign is taken before Abs so each format below applies to the magnitude alone.
        string sign = metres < 0.0 ? "-" : "";
        double abs = Math.Abs(metres);
        if (abs < 1_000.0)
            return (sign + abs.ToString("N1", Invariant), "m");
        // For example, 99,999 m reads "99,999 m" and 100,000 m reads "100.00 km". The N formats
        // add invariant group separators.
        if (abs < 100_000.0)
            return (sign + abs.ToString("N0", Invariant), "m");
        if (abs < 10_000_000.0)
            return (sign + (abs / 1_000.0).ToString("N2", Invariant), "km");
        // For example, 1e7 m reads "10,000 km" and 1e10 m reads "10.0 Gm".
        if (abs < 10_000_000_000.0)
            return (sign + (abs / 1_000.0).ToString("N0", Invariant), "km");
        return (sign + (abs / 1_000_000_000.0).ToString("N1", Invariant), "Gm");
    }

    public static (string Value, string Unit) LightYears(double lightYears)
    {
        return double.IsFinite(lightYears)
            ? (lightYears.ToString(Math.Abs(lightYears) < 1_000_000.0 ? "N2" : "0.###e0", Invariant), "ly")
            : ("--", "ly");
    }

    /// <summary>Percentages round at the display boundary; 0.996 reads 100 and never 99.6.</summary>
    public static string Percent(double fraction)
        => double.IsFinite(fraction)
            ? Math.Round(Math.Clamp(fraction, 0.0, 1.0) * 100.0).ToString("0", Invariant)
            : "--";
}
