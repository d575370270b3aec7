/*
 * Raises the client's playback margin quickly when a reported arrival slack falls below 1/60 s,
 * and lowers it slowly after four seconds of steadily generous slack. Observe picks a target and
 * then ignores reports until the ramp, a round trip and the meter's memory have passed. Advance,
 * driven by wall time, moves the applied adjustment toward that target, and Margin adds it to the
 * caller's default.
 */
namespace GarleZa.Net;

/// <summary>
/// Adjusts the client's local playback margin from server observations. <see cref="Margin(double)"/>
/// is local policy and is not serialised: a save or snapshot never commands a peer's latency.
/// </summary>
internal sealed class InputLeadController
{
    internal const double LowSlackSeconds = 1.0 / 60.0;
    internal const double TargetSlackSeconds = 1.0 / 30.0;
    internal const double HighSlackSeconds = 1.0 / 20.0;
    internal const double MaximumMarginSeconds = 0.15;
    private const double RaiseSecondsPerSecond = 0.25;
    private const double LowerSecondsPerSecond = 0.04;
    private const double LowerGain = 0.5;
    private const double ReportMemorySeconds = 1.0;
    private const double SettleSeconds = 0.1;
    private const double LowerEvidenceSeconds = 4.0;

    private readonly ArrivalSlackMeter _recent = new(2.0);
    private double _evidenceSince = double.NaN;
    private double _adjustment, _target;
    private double _holdUntil = double.NegativeInfinity;

    internal double AdjustmentSeconds => _adjustment;
    internal int Moves { get; private set; }

    internal double Margin(double defaultMargin)
        => Math.Clamp(defaultMargin + _adjustment, 0, MaximumMarginSeconds);

    internal void Observe(double slackSeconds, double now, double roundTripSeconds,
                                 double defaultMargin)
    {
        // Reports that arrive during the hold describe a margin that is still ramping, so they are
        // discarded rather than recorded.
        if (!double.IsFinite(slackSeconds) || !double.IsFinite(now) || now < _holdUntil)
            return;

        _recent.Observe(slackSeconds, late: false, now);
        if (double.IsNaN(_evidenceSince)) _evidenceSince = now;

        bool insufficient = slackSeconds < LowSlackSeconds;
        double step;
        if (insufficient)
        {
            // Low slack raises the target at once by enough to reach the target slack: a slack of
            // 0.005 s gives a step of about 0.028 s.
            step = TargetSlackSeconds - slackSeconds;
        }
        else if (now - _evidenceSince < LowerEvidenceSeconds
                 || _recent.Report(now) is not { } report || !(report > HighSlackSeconds))
        {
            // Lowering needs four seconds of evidence and a report above 1/20 s, so otherwise this
            // observation only feeds the meter.
            return;
        }
        else
        {
            // Only half the excess is removed: a report of 0.073 s lowers the target by 0.02 s.
            step = -LowerGain * (report - TargetSlackSeconds);
        }

        // The bounds are relative to the default, so default plus adjustment stays between 0 and
        // MaximumMarginSeconds.
        double floor = -Math.Max(defaultMargin, 0);
        double ceiling = MaximumMarginSeconds - Math.Max(defaultMargin, 0);
        double target = Math.Clamp(_target + step, Math.Min(floor, ceiling), ceiling);

        // A request already at a bound produces no adjustment and no waiting.
        if (Math.Abs(target - _target) < 0.0001) return;

        double applied = target - _adjustment;
        _target = target;
        Moves++;
        double speed = applied >= 0 ? RaiseSecondsPerSecond : LowerSecondsPerSecond;
        // A 0.028 s raise at 0.25 s per second takes about 0.11 s, so with a 0.1 s round trip the
        // hold lasts about 1.31 s.
        _holdUntil = now + Math.Abs(applied) / speed
            + (double.IsFinite(roundTripSeconds) ? Math.Max(roundTripSeconds, 0) : 0)
            + ReportMemorySeconds + SettleSeconds;
        // The meter and the evidence clock restart, so the next decision uses only slack measured
        // after this move.
        _recent.Reset();
        _evidenceSince = double.NaN;
    }

    internal void Advance(double wallDt)
    {
        // A step that is zero, negative or NaN does nothing, and the last partial step lands
        // exactly on the target instead of overshooting it.
        if (!(wallDt > 0) || _adjustment == _target) return;
        double speed = _target > _adjustment ? RaiseSecondsPerSecond : LowerSecondsPerSecond;
        double move = speed * wallDt;
        _adjustment = Math.Abs(_target - _adjustment) <= move
            ? _target
            : _adjustment + Math.Sign(_target - _adjustment) * move;
    }

    internal void Reset()
    {
        _recent.Reset();
        _evidenceSince = double.NaN;
        // The margin returns to the default at once, with no ramp.
        _adjustment = _target = 0;
        _holdUntil = double.NegativeInfinity;
        Moves = 0;
    }
}
