using System.Collections.Generic;
using System.Globalization;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Hud;

/// <summary>
/// Mission, universe and countdown clocks for the HUD. A vessel's mission time is simulation time
/// since its earliest flight-log record.
/// </summary>
public static class MissionClock
{
    /// <summary>Seconds in one day.</summary>
    public const double SecondsPerDay = 86400.0;

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    // ---------------------------------------------------------------- mission stamp

    /// <summary>
    /// Simulation seconds since the vessel's earliest flight-log record; NaN for an empty log, or
    /// when the result is negative or not finite.
    /// </summary>
    public static double ElapsedSeconds(WorldState world, Vessel vessel)
    {
        List<FlightLogEntry> log = vessel.FlightLog;
        if (log.Count == 0)
            return double.NaN;

        // Min, not FlightLog[0]: the log's order is not relied on.
        double first = log[0].SimTime;
        for (int i = 1; i < log.Count; i++)
        {
            if (log[i].SimTime < first)
                first = log[i].SimTime;
        }

        double elapsed = world.SimTime - first;
        // NaN rather than zero when the current time is before the first record, so the caller can
        // tell "no valid time" from a mission that just started.
        return elapsed >= 0.0 && double.IsFinite(elapsed) ? elapsed : double.NaN;
    }

    /// <summary>
    /// Elapsed seconds with the missing cases coerced to zero: no vessel, or no elapsed time.
    /// </summary>
    public static double StampSeconds(WorldState world, Vessel vessel)
    {
        if (vessel == null)
            return 0.0;
        double elapsed = ElapsedSeconds(world, vessel);
        return double.IsNaN(elapsed) ? 0.0 : elapsed;
    }

    /// <summary>
    /// The mission stamp, signed as T+ or T−. Unlike <see cref="FormatElapsed"/>, days are
    /// unbounded and carry no group separator.
    /// </summary>
    public static string FormatStamp(double seconds)
    {
        if (!double.IsFinite(seconds))
            return "T+--:--:--";

        string sign = seconds < 0.0 ? "T−" : "T+";
        // The magnitude is floored, so −0.5 s reads T−00:00:00. For example, 90061 s gives T+1d
        // 01:01:01.
        long total = (long)System.Math.Floor(System.Math.Abs(seconds));
        long days = total / 86400L;
        long hours = total / 3600L % 24L;
        long minutes = total / 60L % 60L;
        long secs = total % 60L;
        return days == 0L
            ? $"{sign}{hours:00}:{minutes:00}:{secs:00}"
            : $"{sign}{days}d {hours:00}:{minutes:00}:{secs:00}";
    }

    /// <summary>Elapsed seconds as HH:MM:SS, with a day count once over a day; negative and
    /// non-finite values render as '--:--:--'. From 1000 days on, seconds are dropped.</summary>
    public static string FormatElapsed(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0.0)
            return "--:--:--";

        // The input is already known to be non-negative, so the floor truncates toward zero. For
        // example, 86,400,000 s (1000 days) reads "1,000d 00:00".
        long total = (long)System.Math.Floor(seconds);
        long days = total / 86400L;
        long hours = total / 3600L % 24L;
        long minutes = total / 60L % 60L;
        long secs = total % 60L;
        if (days == 0L)
            return $"{hours:00}:{minutes:00}:{secs:00}";
        return days < 1000L
            ? $"{days}d {hours:00}:{minutes:00}:{secs:00}"
            : $"{days.ToString("#,0", Invariant)}d {hours:00}:{minutes:00}";
    }

    /// <summary>Universe time as a one-based day number and time of day; from day 10,000 on,
    /// seconds are dropped. Negative and non-finite values render as '--'.</summary>
    public static string FormatUniverse(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0.0)
            return "--";

        double whole = System.Math.Floor(seconds);
        // Days are one-based: 0 s reads D1 00:00:00 and 86400 s reads D2 00:00:00.
        double day = System.Math.Floor(whole / SecondsPerDay) + 1.0;
        // The time of day is in [0, 86400), so hours never exceed 23 and need no modulo.
        long ofDay = (long)(whole - (day - 1.0) * SecondsPerDay);
        long hours = ofDay / 3600L;
        long minutes = ofDay / 60L % 60L;
        long secs = ofDay % 60L;
        return day < 10000.0
            ? $"D{day:0} {hours:00}:{minutes:00}:{secs:00}"
            : $"D{day.ToString("#,0", Invariant)} {hours:00}:{minutes:00}";
    }

    /// <summary>Time remaining, rounded up: plain seconds under a minute, then M:SS, H:MM:SS and
    /// days; from 1000 days on only the day count.</summary>
    public static string FormatCountdown(double seconds)
    {
        if (!double.IsFinite(seconds))
            return "--";

        // Rounding up means 0.2 s left reads "1 s", and "0 s" appears only at zero or after it.
        // Negative input clamps to zero.
        long total = (long)System.Math.Ceiling(System.Math.Max(0.0, seconds));
        if (total < 60L)
            return $"{total} s";
        if (total < 3600L)
            return $"{total / 60L}:{total % 60L:00}";
        if (total < 86400L)
            return $"{total / 3600L}:{total / 60L % 60L:00}:{total % 60L:00}";
        long days = total / 86400L;
        if (days >= 1000L)
            return days.ToString("#,0", Invariant) + "d";
        return $"{days}d {total / 3600L % 24L:00}:{total / 60L % 60L:00}";
    }

    /// <summary>A change key for <see cref="FormatCountdown"/>: it moves at the same resolution
    /// as the text.</summary>
    public static long CountdownKey(double seconds)
    {
        if (!double.IsFinite(seconds))
            return -long.MaxValue;

        long total = (long)System.Math.Ceiling(System.Math.Max(0.0, seconds));
        if (total < 86400L)
            return total;
        long days = total / 86400L;
        // Negated, so day-count keys never meet the positive second and minute keys.
        if (days >= 1000L)
            return -days;
        // Offset so minute keys sit above every per-second key. For example, exactly one day gives
        // 86400 + 1440 = 87840.
        return 86400L + total / 60L;
    }

    /// <summary>The earliest sim time in the log; null for an empty log or a non-finite result.</summary>
    public static double? MissionStart(IReadOnlyList<FlightLogEntry> log)
    {
        if (log.Count == 0)
            return null;

        // A NaN in the first entry survives the scan, because comparisons with NaN are false. That
        // case then returns null below.
        double first = log[0].SimTime;
        for (int i = 1; i < log.Count; i++)
        {
            if (log[i].SimTime < first)
                first = log[i].SimTime;
        }

        return double.IsFinite(first) ? first : null;
    }

    /// <summary>Whole seconds for change detection; zero for non-positive or non-finite input.</summary>
    public static long Key(double seconds)
    {
        if (!double.IsFinite(seconds) || !(seconds > 0.0))
            return 0L;
        return (long)System.Math.Floor(seconds);
    }

    /// <summary>Mission elapsed time from whole seconds, negatives clamped to zero.</summary>
    public static string Met(long seconds) => FormatElapsed(System.Math.Max(0L, seconds));

    /// <summary>Universe time from whole seconds, negatives clamped to zero.</summary>
    public static string Universal(long seconds) => FormatUniverse(System.Math.Max(0L, seconds));
}
