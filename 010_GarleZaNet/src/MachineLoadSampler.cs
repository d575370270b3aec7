/*
 * Samples machine-wide CPU use from /proc/stat, the one-minute load average from /proc/loadavg and
 * this process's CPU time. Counters become percentages by differencing against the previous call.
 * Take reads the current values, compares them with the counters and timestamp kept from the last
 * call, then stores the new ones. As a result the first sample has NaN CPU and process figures,
 * and each later sample covers the interval since the one before. Where the files are absent or
 * unreadable, the machine figures stay NaN.
 */
using System.Diagnostics;

namespace GarleZa.Net;

/// <summary>
/// Machine load at one instant, read from the kernel.
///
/// Tick timings show the game's own cost; this shows everything else sharing
/// the CPU.
/// </summary>
public sealed class MachineLoadSampler
{
    /// <summary>A copy of the aggregate /proc/stat CPU counters.</summary>
    public readonly record struct CpuTimes(
        long User, long Nice, long System, long Idle, long IoWait,
        long Irq, long SoftIrq, long Steal)
    {
        public long Total => User + Nice + System + Idle + IoWait + Irq + SoftIrq + Steal;
    }

    /// <summary>A utilisation sample; CPU and process figures are NaN until two samples exist.</summary>
    public readonly record struct Sample(
        double UserPct, double SystemPct, double IdlePct,
        double IoWaitPct, double StealPct, double ProcessPct,
        double LoadAverage1)
    {
        public string Describe()
            => FormattableString.Invariant($"cpu user={UserPct:0.#}% sys={SystemPct:0.#}% idle={IdlePct:0.#}% iowait={IoWaitPct:0.#}% steal={StealPct:0.#}% server_process={ProcessPct:0.#}% load1={LoadAverage1:0.00}");
    }

    /// <summary>
    /// Readings kept from the previous Take, replaced on every call without locking.
    /// </summary>
    CpuTimes? _last;
    TimeSpan _lastProcess;
    DateTime _lastAt;

    /// <summary>Parses the aggregate "cpu " line of /proc/stat.</summary>
    public static CpuTimes? ParseProcStat(string text)
    {
        foreach (var line in text.Split('\n'))
        {
            if (!line.StartsWith("cpu ", StringComparison.Ordinal)) continue;
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A missing or unparsable field reads as zero rather than failing the whole line.
            long At(int i) => i < f.Length
                && long.TryParse(f[i], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
            // The label plus at least four counters are required; later counters absent from the
            // line count as zero.
            if (f.Length < 5) return null;
            return new CpuTimes(At(1), At(2), At(3), At(4), At(5), At(6), At(7), At(8));
        }
        return null;
    }

    /// <summary>Splits the interval between two readings into percentages.</summary>
    public static (double user, double system, double idle, double iowait, double steal)
        Split(CpuTimes before, CpuTimes now)
    {
        double total = now.Total - before.Total;
        double Pct(long a, long b) => (b - a) * 100.0 / total;
        // A zero or negative tick delta, as when two readings are identical, yields NaN for every
        // share instead of dividing by zero.
        if (total <= 0)
            return (double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
        // User time includes nice time, and system time includes both interrupt counters; for
        // example, a total delta of 200 ticks with idle rising by 150 gives idle 75%.
        return (
            Pct(before.User + before.Nice, now.User + now.Nice),
            Pct(before.System + before.Irq + before.SoftIrq,
                now.System + now.Irq + now.SoftIrq),
            Pct(before.Idle, now.Idle),
            Pct(before.IoWait, now.IoWait),
            Pct(before.Steal, now.Steal));
    }

    /// <summary>Takes one sample; machine figures are NaN where unreadable.</summary>
    public Sample Take()
    {
        var now = DateTime.UtcNow;
        CpuTimes? cpu = null;
        double load = double.NaN;
        try
        {
            if (File.Exists("/proc/stat")) cpu = ParseProcStat(File.ReadAllText("/proc/stat"));
            if (File.Exists("/proc/loadavg"))
                double.TryParse(File.ReadAllText("/proc/loadavg").Split(' ')[0],
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out load);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        var split = (user: double.NaN, system: double.NaN, idle: double.NaN,
                     iowait: double.NaN, steal: double.NaN);
        if (cpu is { } now2 && _last is { } before)
            split = Split(before, now2);
        // An unreadable reading is stored as null, so the next sample has no baseline and reports
        // NaN.
        _last = cpu;

        double process = double.NaN;
        try
        {
            var usage = Process.GetCurrentProcess().TotalProcessorTime;
            if (_lastAt != default && (now - _lastAt).TotalSeconds is var dt and > 0)
                process = (usage - _lastProcess).TotalSeconds / dt / Environment.ProcessorCount * 100;
            _lastProcess = usage;
        }
        catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException or NotSupportedException) { }
        _lastAt = now;

        return new Sample(split.user, split.system, split.idle, split.iowait, split.steal,
            process, load);
    }
}
