using System;
using System.Globalization;
using System.Text;

namespace GarleZa.Net;

/// <summary>
/// Keeps a few minutes of sampled loop history for runtime diagnostics.
/// </summary>
/// <remarks>
/// <para>
/// Read back, the spikes say whether the loop paused, and a spike always says
/// how slow the pass was.
/// </para>
/// <para>
/// <b>Aggregates, to a second.</b> One line per pass would be far too much, and
/// the interesting passes are the slow ones, which per-second lines carry
/// exactly -- count, worst, mean. The ring covers <see cref="HistorySeconds"/>
/// seconds.
/// </para>
/// </remarks>
public sealed class ServerLagWatch
{
    public const int HistorySeconds = 180;

    private readonly long[] _second = new long[HistorySeconds];
    private readonly int[] _passes = new int[HistorySeconds];
    private readonly double[] _worstMs = new double[HistorySeconds];
    private readonly double[] _totalMs = new double[HistorySeconds];

    /// <summary>A pass this slow on its own is a spike, whatever the rate around it says.</summary>
    public double SpikeMs { get; init; } = 250.0;

    /// <summary>Below this, and for the whole window: a starved loop.</summary>
    public double SlowPassesPerSecond { get; init; } = 40.0;

    public int SlowWindowSeconds { get; init; } = 5;

    /// <summary>The least time between two findings of the same kind.</summary>
    public double CooldownSeconds { get; init; } = 120.0;

    /// <summary>The bound the cooldown cannot give: findings of any kind in one hour.</summary>
    public int MaxPerHour { get; init; } = 30;

    private readonly double[] _lastFired = [double.NegativeInfinity, double.NegativeInfinity];
    private readonly double[] _hourFired = new double[64];
    private int _hourFiredCount;

    /// <summary>The last second whose slow window was examined, so each is examined once.</summary>
    private long _lastSlowCheckSecond = -1;

    /// <summary>Findings made and then held back by the cooldown or the hourly bound.</summary>
    public int Suppressed { get; private set; }

    /// <summary>Which finding the cooldown and the hourly bound are counted against.</summary>
    public enum Kind { Spike = 0, Slow = 1 }

    /// <summary>
    /// Record one loop pass at <paramref name="now"/> seconds and say what, if
    /// anything, it amounts to. Exactly one finding per pass at most: a spike is a
    /// finding about one pass, while a slow loop is about the seconds before it.
    /// </summary>
    /// <remarks>
    /// Every pass records, whether or not a finding comes of it -- a starvation
    /// window is built of passes that were not slow.
    /// </remarks>
    public string? Observe(double now, double passMs, bool judged = true)
    {
        // Each second owns one ring slot, reused every 180 seconds.
        var second = (long)Math.Floor(now);
        var slot = (int)(second % HistorySeconds);
        // Example: second 365 takes slot 5; if the slot still holds second 185, it is stale and
        // reset.
        if (_second[slot] != second)
        {
            _second[slot] = second;
            _passes[slot] = 0;
            _worstMs[slot] = 0;
            _totalMs[slot] = 0;
        }

        _passes[slot]++;
        _totalMs[slot] += passMs;
        if (passMs > _worstMs[slot])
        {
            _worstMs[slot] = passMs;
        }

        // The history above is recorded regardless; only the finding is withheld
        // when the caller says this pass is not to be judged.
        if (!judged)
        {
            return null;
        }

        // A spike held back by the bounds falls through, so the same pass may still report a slow
        // loop.
        if (passMs >= SpikeMs && Allow(Kind.Spike, now))
        {
            return FormattableString.Invariant($"spike: one loop pass took {passMs:0} ms");
        }

        // The slow window is judged once per second, not once per pass.
        if (second == _lastSlowCheckSecond)
        {
            return null;
        }

        // Set before the window is checked, so a second that ends on a gap is not examined again.
        _lastSlowCheckSecond = second;

        // SlowWindowSeconds *before* this one, not ending with it: the current
        // second is still filling. The comparison is strict so exactly 40 passes
        // per second does not log a slow interval.
        var passes = 0;
        // Example: at second 100 with a 5 s window, seconds 95 to 99 are summed; 190 passes is 38
        // a second, below 40, so the loop is slow.
        for (var offset = 1; offset <= SlowWindowSeconds; offset++)
        {
            var checkedSecond = second - offset;
            // In the first seconds after zero the window cannot be complete, so nothing is judged.
            if (checkedSecond < 0)
            {
                return null;
            }

            // A slot recycled for another second counts as a gap.
            var checkedSlot = (int)(checkedSecond % HistorySeconds);
            if (_second[checkedSlot] != checkedSecond || _passes[checkedSlot] == 0)
            {
                // A gap inside the window is more likely the process stopped
                // outright than that many slow passes went uncounted.
                return null;
            }

            passes += _passes[checkedSlot];
        }

        var rate = (double)passes / SlowWindowSeconds;
        if (rate < SlowPassesPerSecond && Allow(Kind.Slow, now))
        {
            return FormattableString.Invariant(
                $"slow: {rate:0.#} loop passes a second for {SlowWindowSeconds} s (target 60)");
        }

        return null;
    }

    /// <returns>False, and counts the finding as suppressed, if either bound holds it back; records the firing when it allows one.</returns>
    private bool Allow(Kind kind, double now)
    {
        // Firings older than an hour are dropped first.
        var live = 0;
        // Compacts in place, keeping the firings from the last 3600 s, oldest first.
        for (var i = 0; i < _hourFiredCount; i++)
        {
            if (now - _hourFired[i] < 3600.0)
            {
                _hourFired[live++] = _hourFired[i];
            }
        }

        _hourFiredCount = live;

        // The fixed array of 64 caps the hourly bound, so a MaxPerHour above 64 acts as 64.
        if (now - _lastFired[(int)kind] < CooldownSeconds || _hourFiredCount >= Math.Min(MaxPerHour, _hourFired.Length))
        {
            Suppressed++;
            return false;
        }

        // The cooldown is per kind, while the hourly count is shared by both kinds.
        _lastFired[(int)kind] = now;
        _hourFired[_hourFiredCount++] = now;
        return true;
    }

    /// <summary>Start the count of suppressed findings again.</summary>
    public void ResetSuppressed() => Suppressed = 0;

    /// <summary>
    /// The recent seconds, oldest first, for a <c>lag</c> command. A second the
    /// loop did not run in is listed with no passes.
    /// </summary>
    public string History(double now, int seconds)
    {
        var builder = new StringBuilder();
        var end = (long)Math.Floor(now);
        // Example: a request for 0 seconds lists 1, and one for 500 lists 180.
        seconds = Math.Clamp(seconds, 1, HistorySeconds);

        builder.Append("second(rel)  passes  worst_ms  mean_ms\n");
        for (var second = end - seconds + 1; second <= end; second++)
        {
            // Seconds before zero are left out, so an early reading has fewer rows.
            if (second < 0)
            {
                continue;
            }

            var slot = (int)(second % HistorySeconds);

            // Relative to now rather than absolute, so two readings can be put
            // against each other without arithmetic.
            builder.Append((second - end).ToString(CultureInfo.InvariantCulture).PadLeft(11)).Append("  ");
            // A stale slot is shown as a second with no passes, not as old data.
            if (_second[slot] != second || _passes[slot] == 0)
            {
                builder.Append("     0         -        -\n");
            }
            else
            {
                builder
                    .Append(_passes[slot].ToString(CultureInfo.InvariantCulture).PadLeft(6)).Append("  ")
                    .Append(_worstMs[slot].ToString("0.0", CultureInfo.InvariantCulture).PadLeft(8)).Append("  ")
                    .Append((_totalMs[slot] / _passes[slot])
                        .ToString("0.00", CultureInfo.InvariantCulture).PadLeft(7)).Append('\n');
            }
        }

        // Drops the final newline, so the caller decides how the block ends.
        return builder.ToString().TrimEnd();
    }
}
