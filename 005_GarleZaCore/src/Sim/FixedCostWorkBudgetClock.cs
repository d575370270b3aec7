namespace GarleZa.Core.Sim;

/// <summary>
/// The bounded clock model: every guaranteed-progress tick
/// (<see cref="Simulator.Step"/> body call) is billed a fixed, declared
/// cost and every per-body relaxation a separate fixed body-step cost,
/// making expirations/ladder outcome/time <b>identical across machines
/// and retries</b>. It exists so the promise “wall costs simulated-rate”
/// is a property, not a measurement reading.
/// </summary>
sealed class FixedCostWorkBudgetClock : WorkBudgetClock
{
    internal FixedCostWorkBudgetClock(double tickMilliseconds,
                                      double bodyStepMilliseconds)
    {
        // Rejects NaN, infinities, zero and negative costs, so every billed elapsed time is finite
        // and grows with each tick or body step.
        if (!double.IsFinite(tickMilliseconds) || tickMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(tickMilliseconds));
        if (!double.IsFinite(bodyStepMilliseconds) || bodyStepMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(bodyStepMilliseconds));
        TickMilliseconds = tickMilliseconds;
        BodyStepMilliseconds = bodyStepMilliseconds;
    }

    /// <summary>Declared cost of one guaranteed-progress tick (ms).</summary>
    internal double TickMilliseconds { get; }

    /// <summary>Declared cost of one per-body relaxation (ms).</summary>
    internal double BodyStepMilliseconds { get; }

    /// <summary>
    /// Elapsed time comes only from the counts, so the start stamp is always 0. Example: 3 ticks at
    /// 2 ms plus 10 body steps at 0.5 ms bill 3·2 + 10·0.5 = 11 ms on any machine.
    /// </summary>
    internal override long Start() => 0;

    internal override double ElapsedMilliseconds(long started, int ticks, int bodySteps)
        => ticks * TickMilliseconds + bodySteps * BodyStepMilliseconds;
}
