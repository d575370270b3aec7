using System;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Sim;

/// <summary>
/// Optional bridge to a host <see cref="ISimProfiler"/>. Null keeps every
/// call a no-op; the codebase stays ignorant of any concrete profiler
/// while named timing seams stay cheap. Seams are meant for coarse work,
/// never per part or per vessel.
/// </summary>
public static class HostProfile
{
    /// <summary>
    /// Host sink; null disables profiling. Read per call, so late
    /// assignment works.
    /// </summary>
    public static ISimProfiler Sink { get; set; }

    /// <summary>
    /// Named elapsed-time scope; the shared no-op scope when no sink is
    /// attached. Callers wrap coarse work only.
    /// </summary>
    public static IDisposable Measure(string name)
        => Sink?.Measure(name) ?? Noop.Instance;

    /// <summary>
    /// Records a byte count under a name, scaled by 1000, on a
    /// <see cref="ScopeTimeProfiler"/> sink. No-op without one.
    /// </summary>
    public static void AddBytes(string name, long bytes)
    {
        // Bytes are stored as ticks ×1000, so 2048 bytes records 2,048,000.
        if (Sink is ScopeTimeProfiler profiler)
            profiler.AddTicks(name, bytes * 1000);
    }

    /// <summary>
    /// Adds elapsed stopwatch ticks under a name (batch timings where the
    /// measured section cannot be wrapped in a using scope).
    /// </summary>
    public static void AddElapsed(string name, long stopwatchTicks)
    {
        if (Sink is ScopeTimeProfiler profiler)
            profiler.AddTicks(name, stopwatchTicks);
    }

    /// <summary>
    /// Shared no-op scope (no allocation, no clock).
    /// </summary>
    private sealed class Noop : IDisposable
    {
        /// <summary>
        /// A single shared instance keeps the no-sink path free of allocations.
        /// </summary>
        public static readonly Noop Instance = new Noop();

        public void Dispose()
        {
        }
    }
}
