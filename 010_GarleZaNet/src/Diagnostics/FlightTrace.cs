/*
 * Keeps a fixed-size ring of recent frames and a ring of per-second summaries built from them.
 * Each added frame is measured against the previous accepted frame, stored (overwriting the oldest
 * once the ring is full), then folded into an open second. The open second moves into the seconds
 * ring when a frame arrives at least one wall-clock unit after its start. The copy methods unroll
 * both rings oldest first.
 */
namespace GarleZa.Net.Diagnostics;

/// <summary>
/// Ring buffers of accepted frames and of one-second summaries built from them.
/// </summary>
public sealed class FlightTrace
{
    public const int FrameCapacity = 7200;
    public const int SecondCapacity = 900;

    // The motion residual is only computed when the pair is at most this far apart in sim time.
    const float ComparableSimStep = 1f;

    readonly TraceFrame[] _frames;
    readonly TraceSecond[] _seconds;
    int _frameNext, _frameCount;     // ring write index / accepted count
    int _secondNext, _secondCount;   // seconds already rolled, not the open one
    TraceSecond _current;
    bool _hasCurrent, _hasPrevious;
    TraceFrame _previous;

    public double MarkWall { get; private set; } = double.NaN;
    public FlightTrace(int frameCapacity = FrameCapacity, int secondCapacity = SecondCapacity)
    {
        _frames = new TraceFrame[frameCapacity];
        _seconds = new TraceSecond[secondCapacity];
    }

    public int FrameCount => _frameCount;
    public string? MarkLabel { get; private set; }

    /// <summary>Records a labelled wall-clock timestamp.</summary>
    public void Mark(double wall, string label) { MarkWall = wall; MarkLabel = label; }

    public void Add(TraceFrame frame)
    {
        // Residual stays NaN and ScreenStep zero unless the previous frame has the same vessel and
        // body; Accumulate skips non-finite residuals when taking the maximum.
        frame.Residual = float.NaN;
        frame.ScreenStep = 0f;
        // This is computed even when vessel or body differ, so sim time across a switch still
        // counts toward SimAdvance, and it can be negative.
        var advanced = _hasPrevious ? frame.Sim - _previous.Sim : 0.0;
        if (_hasPrevious
            && frame.VesselId == _previous.VesselId
            && frame.BodyId == _previous.BodyId)
        {
            var dt = frame.Sim - _previous.Sim;
            if (dt >= 0.0 && dt <= ComparableSimStep)
            {
                // The position change minus the trapezoid-rule displacement from the two
                // velocities. Example: previous X 0 with VelX 10, new VelX 12, dt 0.5 gives an
                // expected 5.5, so a new X of 6 leaves ex = 0.5.
                var ex = frame.PosX - _previous.PosX - 0.5 * (frame.VelX + _previous.VelX) * dt;
                var ey = frame.PosY - _previous.PosY - 0.5 * (frame.VelY + _previous.VelY) * dt;
                frame.Residual = (float)Math.Sqrt(ex * ex + ey * ey);
            }

            var dx = frame.ScreenX - _previous.ScreenX;
            var dy = frame.ScreenY - _previous.ScreenY;
            frame.ScreenStep = MathF.Sqrt(dx * dx + dy * dy);
        }

        _previous = frame;
        _hasPrevious = true;

        _frames[_frameNext] = frame;
        // Once the ring is full, the next write overwrites the oldest frame, and the count stays
        // at capacity.
        _frameNext = (_frameNext + 1) % _frames.Length;
        if (_frameCount < _frames.Length) _frameCount++;

        Accumulate(in frame, advanced);
    }

    void Accumulate(in TraceFrame frame, double advanced)
    {
        // Example: an open second starting at 10.0 (a first frame at 10.4) rolls when a frame at
        // 11.0 arrives. A gap of several seconds still rolls only one summary, so no empty seconds
        // are recorded.
        if (_hasCurrent && frame.Wall - _current.Wall >= 1)
        {
            _seconds[_secondNext] = _current;
            _secondNext = (_secondNext + 1) % _seconds.Length;
            if (_secondCount < _seconds.Length) _secondCount++;
            _hasCurrent = false;
        }
        if (!_hasCurrent)
        {
            // Flooring aligns the second to a whole wall value, so rollover is measured from that
            // boundary, not from the first frame's own time.
            _current = new TraceSecond { Wall = Math.Floor(frame.Wall) };
            _hasCurrent = true;
        }

        _current.Frames++;
        _current.DtSum += frame.Dt;
        _current.DtMax = Math.Max(_current.DtMax, frame.Dt);
        _current.ScreenPath += frame.ScreenStep;
        _current.ScreenStepMax = Math.Max(_current.ScreenStepMax, frame.ScreenStep);
        if (float.IsFinite(frame.Residual))
            _current.ResidualMax = Math.Max(_current.ResidualMax, frame.Residual);
        var correction = MathF.Sqrt(frame.CorrectionX * frame.CorrectionX
                                  + frame.CorrectionY * frame.CorrectionY);
        _current.CorrectionMax = Math.Max(_current.CorrectionMax, correction);
        // Latest in the second.
        _current.RttMs = frame.RttMs;
        _current.LinkQueueMax = Math.Max(_current.LinkQueueMax, frame.LinkQueue);
        _current.SimAdvance += advanced;
        _current.Warp = frame.Warp;
        _current.Flags |= frame.Flags;
    }

    /// <summary>Accepted frames, oldest first. Copies out of the ring.</summary>
    public TraceFrame[] CopyFrames()
    {
        var n = _frameCount;
        // Example: capacity 7200, count 7200 and next 3 give begin 3, the oldest surviving slot.
        // Count 5 and next 5 give begin 0.
        var begin = (_frameNext - n + _frames.Length) % _frames.Length;
        var result = new TraceFrame[n];
        for (var i = 0; i < n; i++) result[i] = _frames[(begin + i) % _frames.Length];
        return result;
    }

    /// <summary>
    /// The rolled seconds oldest first, with the open second as the last element.
    /// </summary>
    public TraceSecond[] CopySeconds()
    {
        // The still-open second is included as an extra element.
        var n = _secondCount + (_hasCurrent ? 1 : 0);
        var result = new TraceSecond[n];
        var begin = (_secondNext - _secondCount + _seconds.Length) % _seconds.Length;
        for (var i = 0; i < _secondCount; i++) result[i] = _seconds[(begin + i) % _seconds.Length];
        if (_hasCurrent) result[n - 1] = _current;
        return result;
    }
}
