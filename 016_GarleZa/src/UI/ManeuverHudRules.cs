/*
 * Turns flight telemetry into short HUD strings: signed countdowns, thrust-to-weight ratios,
 * lengths, speeds and durations. NaN and infinite lengths and speeds show as "--", and very long
 * lengths or durations are passed to InterstellarReadout. ThrustToWeightDisplayCap doubles as the
 * metres-per-kilometre divisor in the length and speed formatters.
 */
using GarleZa.Core.Galaxy;

namespace GarleZa.UI;

public static class ManeuverHudRules
{
    public static string SignedCountdown(double seconds)
    {
        if (!double.IsFinite(seconds))
        {
            return "–";
        }

        // Zero counts as pending and shows "T-0s". For example, -90 gives "T+1m 30s".
        string prefix = seconds >= 0 ? "T-" : "T+";
        return prefix + FormatDuration(Math.Abs(seconds));
    }

    private static string FormatDuration(double seconds)
    {
        if (seconds >= 86400)
        {
            // Day and hour parts are truncated, not rounded: 90061 s gives "1d 1h".
            int days = (int)(seconds / 86400);
            int h = (int)(seconds % 86400 / 3600);
            return $"{days}d {h}h";
        }

        if (seconds >= 3600)
        {
            int h = (int)(seconds / 3600);
            int m = (int)((seconds % 3600) / 60);
            return $"{h}h {m:D2}m";
        }

        if (seconds >= 60)
        {
            int m = (int)(seconds / 60);
            int s = (int)(seconds % 60);
            return $"{m}m {s:D2}s";
        }

        // F0 rounds, so 59.6 shows as "60s".
        return $"{seconds:F0}s";
    }
}

public static class TelemetryText
{
    public const double ThrustToWeightDisplayCap = 1000;

    public const string OverCapThrustToWeight = ">999";

    /// <summary>
    /// Rounding to two places before the cap check sends 999.996 to "&gt;999" instead of "1000.00".
    /// Positive infinity also gives "&gt;999".
    /// </summary>
    public static string ThrustToWeight(double twr)
        => double.IsNaN(twr)
            ? "--"
            : Math.Round(twr, 2) >= ThrustToWeightDisplayCap
                ? OverCapThrustToWeight
                : $"{twr:F2}";

    private const double MetresPerAu = 149_597_870_700;

    private const double MetresPerLightYear = 9.4607304725808e15;

    public static string ShortLength(double m)
    {
        if (double.IsNaN(m) || double.IsInfinity(m))
        {
            return "--";
        }

        double a = Math.Abs(m);
        // The light-year form starts at a tenth of a light year. It gets the magnitude, so the
        // sign is prefixed here.
        if (a >= MetresPerLightYear / 10)
        {
            return (m < 0 ? "-" : "") + InterstellarReadout.FormatLightYears(a / MetresPerLightYear);
        }

        if (a >= 100 * MetresPerAu)
        {
            return $"{m / MetresPerAu:#,0} AU";
        }

        // Unlike Length, there is no band for decimal AU, and everything below 1e6 m shows as
        // kilometres: 500 m gives "0.5 km".
        return a >= 1e9 ? $"{m / 1e9:F2} Gm"
            : a >= 1e6 ? $"{m / 1e6:F2} Mm"
            : $"{m / ThrustToWeightDisplayCap:F1} km";
    }

    public static string Length(double m)
    {
        if (double.IsNaN(m) || double.IsInfinity(m))
        {
            return "--";
        }

        double a = Math.Abs(m);
        if (a >= MetresPerLightYear / 10)
        {
            return (m < 0 ? "-" : "") + InterstellarReadout.FormatLightYears(a / MetresPerLightYear);
        }

        if (a >= 100 * MetresPerAu)
        {
            return $"{m / MetresPerAu:#,0} AU";
        }

        // From 1e12 m up to 100 AU, values show in AU with two decimals: 1.5e12 m gives "10.03
        // AU".
        return a >= 1e12 ? $"{m / MetresPerAu:F2} AU"
            : a >= 1e9 ? $"{m / 1e9:F2} Gm"
            : a >= 1e6 ? $"{m / 1e6:F2} Mm"
            : a >= ThrustToWeightDisplayCap ? $"{m / ThrustToWeightDisplayCap:F2} km"
            : $"{m:F0} m";
    }

    public static string Speed(double mps)
    {
        if (double.IsNaN(mps) || double.IsInfinity(mps))
        {
            return "--";
        }

        // Negative speeds always take the m/s branch, so -2000 gives "-2000.0 m/s".
        return mps >= ThrustToWeightDisplayCap ? $"{mps / ThrustToWeightDisplayCap:F2} km/s" : $"{mps:F1} m/s";
    }

    public static string Duration(double seconds)
    {
        if (seconds >= 86400)
        {
            return InterstellarReadout.FormatDuration(seconds);
        }

        // Halves round away from zero before the split: 119.5 becomes 120, which shows as "2:00".
        // Values below 120 show as plain seconds, such as "90 s".
        long s = (long)Math.Round(seconds, MidpointRounding.AwayFromZero);
        return s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : s >= 120 ? $"{s / 60}:{s % 60:00}" : $"{s} s";
    }
}
