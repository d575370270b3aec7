using System;

namespace GarleZa.Net.Authority;

/// <summary>
/// Drift-free authority loop timing. The wall clock schedules <see cref="TargetTick"/>; the dense
/// physical simulation state advances contiguously one tick at a time.
/// </summary>
internal sealed class EncounterDomainClock
{
    // Absorb binary rounding only at the half-step schedule boundary; wall time can
    // never move a tick that is representably farther away than this tolerance.
    private const double TickBoundaryTolerance = 1e-7;

    private const double TickSeconds = 1.0 / 60;

    private double _anchorTime;
    private ulong _anchorTick;
    private double _anchorFraction;
    private double _fractionalTicks;

    internal readonly record struct RegistrationBoundary(
        double AnchorTime,
        ulong AnchorTick,
        double AnchorFraction,
        double FractionalTicks,
        ulong CompletedTick,
        ulong TargetTick,
        double NetworkTime);

    internal ulong CompletedTick { get; private set; }
    internal ulong TargetTick { get; private set; }
    internal double NetworkTime { get; private set; }
    // subtraction cannot overflow because target never precedes complete.
    internal ulong PendingTicks => TargetTick - CompletedTick;

    internal RegistrationBoundary CaptureRegistrationBoundary() => new(
        _anchorTime,
        _anchorTick,
        _anchorFraction,
        _fractionalTicks,
        CompletedTick,
        TargetTick,
        NetworkTime);

    internal EncounterDomainClock(ulong firstTick, double networkTime)
    {
        if (!double.IsFinite(networkTime) || networkTime < 0)
            throw new ArgumentOutOfRangeException(nameof(networkTime));

        TargetTick = _anchorTick = firstTick;
        CompletedTick = firstTick;
        NetworkTime = _anchorTime = networkTime;
    }

    /// <summary>
    /// Prove that <paramref name="networkTime"/> extends the clock's monotonic timeline without
    /// recording it. A no-op observation remains a no-op.
    /// </summary>
    internal void ValidateObservation(double networkTime) => Calculate(networkTime);

    /// <summary>Record service observation time; physics completion advances <see cref="CompletedTick"/>.</summary>
    internal void Observe(double networkTime)
    {
        var (target, fraction) = Calculate(networkTime);

        TargetTick = target;
        _fractionalTicks = fraction;
        NetworkTime = networkTime;
    }

    internal static void ValidateRate(double rate)
    {
        if (!double.IsFinite(rate) || rate < 0)
            throw new ArgumentOutOfRangeException(nameof(rate));
    }

    internal void CompleteTick(ulong tick)
    {
        // The max-value test comes first so CompletedTick + 1 cannot wrap to 0.
        if (CompletedTick == ulong.MaxValue || tick != CompletedTick + 1 || tick > TargetTick)
            throw new InvalidOperationException("Only the next scheduled physical tick can complete.");

        CompletedTick = tick;
    }

    internal void Reanchor(double networkTime)
    {
        if (!double.IsFinite(networkTime) || networkTime < NetworkTime)
            throw new ArgumentOutOfRangeException(nameof(networkTime));

        // The only stateful step is a forward resume from an intentional pause.
        // Discard wall time that passed while paused so resume does not catch up.
        NetworkTime = _anchorTime = networkTime;
        // Schedule from the last completed tick, so PendingTicks is zero right after a resume.
        TargetTick = _anchorTick = CompletedTick;
        _anchorFraction = _fractionalTicks = 0;
    }

    internal void WriteCheckpoint(CheckpointBinary.Writer writer)
    {
        writer.Double(_anchorTime);
        // Ticks above long.MaxValue are stored as negative longs and come back unchanged through
        // the reader's ulong cast.
        writer.Long((long)_anchorTick);
        writer.Double(_anchorFraction);
        writer.Double(_fractionalTicks);
        writer.Long((long)CompletedTick);
        writer.Long((long)TargetTick);
        writer.Double(NetworkTime);
        // The rate is always written as 1, though the reader validates and honours any finite,
        // non-negative rate.
        writer.Double(1);
    }

    internal static EncounterDomainClock ReadCheckpoint(
        ref CheckpointBinary.Reader reader)
    {
        var anchorTime = reader.Double();
        var anchorTick = (ulong)reader.Long();
        var anchorFraction = reader.Double();
        var fractionalTicks = reader.Double();
        var complete = (ulong)reader.Long();
        var target = (ulong)reader.Long();
        var networkTime = reader.Double();
        var rate = reader.Double();
        ValidateRate(rate);
        // Both fractions must lie in [0, 1) and the anchor must not be later than the saved time
        // or tick.
        if (!double.IsFinite(anchorTime) ||
            anchorTime < 0 ||
            anchorTime > networkTime ||
            complete > target ||
            anchorTick > target ||
            !double.IsFinite(anchorFraction) ||
            anchorFraction < 0 ||
            anchorFraction >= 1 ||
            !double.IsFinite(fractionalTicks) ||
            fractionalTicks < 0 ||
            fractionalTicks >= 1)
            throw new ArgumentException("Invalid restart clock.");

        var observed = Calculate(
            networkTime,
            anchorTime,
            anchorTick,
            anchorFraction,
            rate);
        // The restored anchor must reproduce the saved target and fraction bit for bit, so a
        // checkpoint whose fields disagree with each other is rejected here rather than drifting
        // later.
        if (observed.Tick != target ||
            BitConverter.DoubleToInt64Bits(observed.Fraction) !=
            BitConverter.DoubleToInt64Bits(fractionalTicks))
            throw new ArgumentException("Restart clock has inconsistent scheduling state.");

        // Reanchor normalizes paused wall time. Preserve rate-1 bits exactly;
        // otherwise the restored calculation can land one hairline earlier than
        // the checkpointed authority state and reject the next observation.
        if (rate == 1)
        {
            return new(complete, networkTime)
            {
                _anchorTime = anchorTime,
                _anchorTick = anchorTick,
                _anchorFraction = anchorFraction,
                _fractionalTicks = fractionalTicks,
                TargetTick = target
            };
        }

        // At other rates the clock restarts at the saved time with the saved fraction as its
        // anchor, so the next rate-1 calculation at that same time yields exactly the saved target
        // and fraction.
        return new(complete, networkTime)
        {
            _anchorTime = networkTime,
            _anchorTick = target,
            _anchorFraction = fractionalTicks,
            _fractionalTicks = fractionalTicks,
            TargetTick = target
        };
    }

    private (ulong Tick, double Fraction) Calculate(double networkTime)
    {
        // Equal time is allowed and yields the current schedule; earlier time is rejected, keeping
        // observations monotonic.
        if (!double.IsFinite(networkTime) || networkTime < NetworkTime)
            throw new ArgumentOutOfRangeException(nameof(networkTime));

        return Calculate(
            networkTime,
            _anchorTime,
            _anchorTick,
            _anchorFraction,
            1);
    }

    private static (ulong Tick, double Fraction) Calculate(
        double networkTime,
        double anchorTime,
        ulong anchorTick,
        double anchorFraction,
        double rate)
    {
        // Example: anchor 10.0 s, fraction 0, time 10.05 s, rate 1 gives about 3 ticks; the snap
        // below makes it exactly 3, so the target is anchor tick + 3 and the fraction is 0.
        var ticks = (networkTime - anchorTime) * rate / TickSeconds +
            anchorFraction;
        if (!double.IsFinite(ticks))
            throw new OverflowException("Domain clock exceeded its tick range.");
        var nearestTick = Math.Round(ticks);
        if (Math.Abs(ticks - nearestTick) <= TickBoundaryTolerance)
            ticks = nearestTick;

        var floor = Math.Floor(ticks);
        // Floor is never negative because time never precedes the anchor; the checked add throws
        // instead of wrapping past ulong.MaxValue.
        return (checked(anchorTick + (ulong)floor), ticks - floor);
    }
}
