using System.Diagnostics;

namespace GarleZa.Core.Sim;

/// <summary>
/// The clock a bounded work budget is billed on: <see cref="Real"/> wall time, or declared fixed
/// costs (<see cref="FixedCostWorkBudgetClock"/>) where results must match across machines.
/// </summary>
public abstract class WorkBudgetClock
{
    /// <summary>Wall time from the high-resolution timer; the tick and body-step counts are ignored.</summary>
    public static readonly WorkBudgetClock Real = new RealClock();

    internal abstract long Start();
    internal abstract double ElapsedMilliseconds(long started, int ticks, int bodySteps);

    private sealed class RealClock : WorkBudgetClock
    {
        internal override long Start() => Stopwatch.GetTimestamp();
        internal override double ElapsedMilliseconds(long started, int ticks, int bodySteps)
            => Stopwatch.GetElapsedTime(started).TotalMilliseconds;
    }
}
