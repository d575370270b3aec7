using System;

namespace GarleZa.Net;

/// <summary>
/// Pure arithmetic of the authority tick clock and the arrival-slack meter.
///
/// Kept free of sockets, timers and the value model so it can be driven deterministically, and so
/// the producer and the meter agree on what an offset and a measured slack are.
/// </summary>
internal sealed class AuthorityTickClock
{
    /// <summary>
    /// How fast a remembered offset decays, in seconds of lead per second elapsed since the last
    /// frame. Two hundredths is two milliseconds of caution per tenth of a second.
    /// </summary>
    internal const double LeakSecondsPerSecond = 0.02;

    /// <summary>The most the remembered offset may lead the newest measurement.</summary>
    internal const double MaximumLeadSeconds = 0.05;

    /// <summary>
    /// The longest silence that still carries a remembered offset into the next tick. Authority
    /// traffic is continuous, so a longer gap is a new authority rather than a pause, and an offset
    /// earned under one would be charged for the other.
    /// </summary>
    internal const double MaximumSilenceSeconds = 1;

    private double _heardAt;
    private double _offset = double.NaN;

    internal ulong Tick { get; private set; }

    /// <summary>When the current tick was heard here, or when the producer last stamped one.</summary>
    internal double TickHeardAt { get; private set; }

    /// <summary>Restart on a hand-off or a reconnect, the way the authority clock restarts at zero.</summary>
    internal void Reset(ulong tick, double now)
    {
        Tick = tick;
        TickHeardAt = now;
        _offset = double.NaN;
    }

    /// <summary>
    /// Records an arrival of tick at local time now. The measured offset is the tick's time minus
    /// now, so tick 600 heard at now 9.9 gives 10 minus 9.9, which is 0.1 seconds.
    /// </summary>
    internal void Hear(ulong tick, double now)
    {
        // Sixty physics ticks a second.
        double measured = tick * (1.0 / 60) - now;
        // NaN means nothing has been heard since construction or Reset, so the first measurement
        // is taken as it stands.
        if (double.IsNaN(_offset))
        {
            _offset = measured;
        }
        else
        {
            // The offset keeps the most cautious recent measurement, leaking toward newer ones at a
            // bounded rate; the ceiling keeps a single outlier from carrying more than the maximum
            // lead.
            double allowed = _offset - LeakSecondsPerSecond * Math.Max(0, now - _heardAt);
            // With an offset of 0.03 and 0.1 seconds since the last frame, allowed is 0.028. A
            // measurement of 0.01 leaves the offset at 0.028, and one of -0.04 caps it at 0.01.
            _offset = Math.Min(Math.Max(allowed, measured), measured + MaximumLeadSeconds);
        }
        _heardAt = now;
        Tick = tick;
        TickHeardAt = now;
    }

    /// <summary>
    /// The tick to stamp now, given what has been heard: the newest tick, extrapolated by the
    /// elapsed time and offset by the caller's invoke-ahead lead. The extrapolation follows the
    /// last arrival rather than a locally fabricated clock, and carries nothing once the authority
    /// goes silent for too long.
    /// </summary>
    internal ulong TickAhead(double now, double leadSeconds)
    {
        // The clamp at zero keeps a local clock that steps backwards from subtracting ticks. The
        // clamp at one second keeps a long silence from adding more than sixty.
        double silence = Math.Clamp(now - TickHeardAt, 0, MaximumSilenceSeconds);
        // Tick 100 with 0.05 seconds of silence and a 0.02 lead gives 4.2 tick lengths, rounded up
        // to 105.
        ulong elapsed = Tick
            + (ulong)Math.Ceiling((silence + leadSeconds) / (1.0 / 60));

        if (double.IsNaN(_offset))
        {
            return elapsed;
        }

        // The offset extends the last confirmed arrival, not the silence on top of it: applying
        // both would count one stretch of gap twice.
        double carried = Math.Ceiling(
            (Math.Min(now, TickHeardAt + MaximumSilenceSeconds) + _offset + leadSeconds)
                / (1.0 / 60));
        // The larger stamp wins, so the offset can only move a stamp later than plain
        // extrapolation.
        return carried > elapsed ? (ulong)carried : elapsed;
    }
}

/// <summary>
/// How much slack arriving frames are really being granted.
///
/// Traffic that stops does not repeat an ancient minimum: once two windows pass without a
/// measurement, nothing is reported. This is a steady-state observable, not a substitute for the
/// correction domain.
/// </summary>
internal sealed class ArrivalSlackMeter
{
    /// <summary>Half a second: long enough for a stable minimum.</summary>
    internal const double WindowSeconds = 0.5;

    private readonly double _window;
    private double _windowStart = double.NaN;
    /// <summary>
    /// Positive infinity stands for a window with no sample, so Math.Min needs no special case and
    /// Report turns it into null.
    /// </summary>
    private double _current = double.PositiveInfinity;
    private double _previous = double.PositiveInfinity;

    internal ArrivalSlackMeter(double windowSeconds = WindowSeconds)
    {
        // The negated comparison also rejects NaN.
        if (!(windowSeconds > 0) || !double.IsFinite(windowSeconds))
        {
            throw new ArgumentOutOfRangeException(nameof(windowSeconds));
        }

        _window = windowSeconds;
    }

    internal long Samples { get; private set; }
    internal long Late { get; private set; }

    internal void Observe(double slackSeconds, bool late, double now)
    {
        // Non-finite samples carry no measurement and are ignored.
        if (!double.IsFinite(slackSeconds) || !double.IsFinite(now))
        {
            return;
        }

        Roll(now);
        _current = Math.Min(_current, slackSeconds);
        Samples++;
        if (late)
        {
            Late++;
        }
    }

    /// <summary>The minimum over the current and previous window, or <c>null</c> when neither holds a sample.</summary>
    internal double? Report(double now)
    {
        if (!double.IsFinite(now))
        {
            return null;
        }

        // Rolling here as well lets an old minimum age out when no new samples arrive.
        Roll(now);
        double value = Math.Min(_current, _previous);
        return double.IsFinite(value) ? (double?)value : null;
    }

    internal void Reset()
    {
        Samples = 0;
        Late = 0;
        _windowStart = double.NaN;
        _current = double.PositiveInfinity;
        _previous = double.PositiveInfinity;
    }

    private void Roll(double now)
    {
        // A first sample, or a clock that steps backwards, only re-anchors the window and keeps
        // the minimum so far.
        if (double.IsNaN(_windowStart) || now < _windowStart)
        {
            _windowStart = now;
            return;
        }

        if (now - _windowStart < _window)
        {
            return;
        }

        // The finished window becomes the previous one only if fewer than two windows have passed
        // since it began. With a half-second window, 0.7 seconds keeps it and 1.2 seconds clears
        // it.
        _previous = now - _windowStart < 2 * _window ? _current : double.PositiveInfinity;
        _current = double.PositiveInfinity;
        _windowStart = now;
    }
}
