namespace GarleZa.Core.Sim;

/// <summary>The clock that bills a bounded work budget: real wall time, or fixed declared costs.</summary>
public abstract class WorkBudgetClock
{
    internal abstract long Start();
    internal abstract double ElapsedMilliseconds(long started, int ticks, int bodySteps);
}
