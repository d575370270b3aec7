using System.Diagnostics;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Diagnostics;

/// <summary>Result of a host-only metric benchmark before any client rendering or packet capture is involved.</summary>
public sealed record HostBenchmarkResult(
    int Ticks,
    double MeanMs,
    double P95Ms,
    double RealtimeFactor,
    int Vessels)
{
    /// <summary>
    /// NaN fields mark a run with no samples, apart from a measured zero.
    /// </summary>
    public static readonly HostBenchmarkResult None = new(0, double.NaN, double.NaN, double.NaN, 0);
}

/// <summary>
/// Pure simulator metrics, measured directly against Core.Sim.
/// </summary>
public static class HostBenchmark
{
    public const double FrameSeconds = 1.0 / 60.0;

    /// <summary>
    /// Warmup runs in blocks of this many ticks until two consecutive blocks
    /// agree, bounded by a minimum and a maximum warmup time.
    /// </summary>
    const int WarmupBlockTicks = 20;
    static readonly TimeSpan MinimumWarmup = TimeSpan.FromSeconds(0.25);
    static readonly TimeSpan MaximumWarmup = TimeSpan.FromSeconds(1.50);

    /// <summary>
    /// Relative difference between consecutive warmup blocks below which the
    /// timing counts as settled.
    /// </summary>
    internal const double SettledShare = 0.10;

    public static HostBenchmarkResult Run(TimeSpan duration, CancellationToken cancellation)
    {
        var world = DebugScenarios.OrbitStress100();
        var sim = new Simulator(world, (MissionCatalog?)null);
        // Warmup ticks are counted too, so the reported Ticks and the 20 000 cap below include
        // them.
        var ticks = 0;
        var clock = Stopwatch.StartNew();
        var previousBlock = double.NaN;
        while (clock.Elapsed < MaximumWarmup)
        {
            var blockStart = Stopwatch.GetTimestamp();
            for (var i = 0; i < WarmupBlockTicks; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                sim.Tick(FrameSeconds, double.PositiveInfinity);
                ticks++;
            }

            // Mean milliseconds per tick over the block: a 40 ms block of 20 ticks gives 2 ms.
            var blockMs = (Stopwatch.GetTimestamp() - blockStart) * 1000.0
                / Stopwatch.Frequency / WarmupBlockTicks;
            // The first block never settles because previousBlock is still NaN. With a previous
            // block of 2.0 ms, anything from 1.8 to 2.2 ms counts as settled.
            if (clock.Elapsed >= MinimumWarmup && Settled(previousBlock, blockMs)) break;
            previousBlock = blockMs;
        }

        var samples = new List<double>(512);
        var sw = Stopwatch.StartNew();
        // Runs for at least the duration and at least 30 samples, but the tick cap can end it
        // sooner.
        while (sw.Elapsed < duration || samples.Count < 30)
        {
            cancellation.ThrowIfCancellationRequested();
            var start = Stopwatch.GetTimestamp();
            sim.Tick(FrameSeconds, double.PositiveInfinity);
            samples.Add((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency);
            if (++ticks > 20_000) break;
        }

        return Summarize(samples, ticks, world.Vessels.Count);
    }

    /// <summary>
    /// Two consecutive blocks that agree within ±10% count as settled.
    /// </summary>
    internal static bool Settled(double previousBlockMs, double blockMs)
        => double.IsFinite(previousBlockMs) && previousBlockMs > 0
           && Math.Abs(blockMs - previousBlockMs) <= SettledShare * previousBlockMs;

    internal static HostBenchmarkResult Summarize(IReadOnlyList<double> tickMs, int ticks, int vessels)
    {
        // Empty input returns None instead of dividing by zero.
        if (tickMs.Count == 0) return HostBenchmarkResult.None;
        var sorted = new double[tickMs.Count];
        var mean = 0.0;
        for (var i = 0; i < sorted.Length; i++) { sorted[i] = tickMs[i]; mean += tickMs[i]; }
        Array.Sort(sorted);
        mean /= sorted.Length;
        // Realtime factor is frame length over mean tick time: a 4 ms mean against 16.67 ms frames
        // gives about 4.2.
        return new HostBenchmarkResult(
            ticks,
            mean,
            LatencyStats.Percentile(sorted, 95),
            mean > 0 ? FrameSeconds * 1000.0 / mean : double.PositiveInfinity,
            vessels);
    }
}
