/*
 * Turns the pilot's manual control axes into numbered input frames, keeps the newest four for
 * resending, and applies progress reports from the authority. CaptureAxes gives each frame the
 * next sequence number. It also carries the throttle forward, tagged with the sequence of the
 * frame that last followed a SetThrottle call. WriteRecent serializes the retained frames oldest
 * first. Progress reports are accepted only if they acknowledge nothing newer than what was
 * captured and do not move backwards. Once progress is revoked, capturing and throttle edits throw
 * and WriteRecent writes nothing.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

public sealed class PilotInputPublisher
{
    /// <summary>
    /// Frames in capture order with the oldest at index 0; only the first _count slots hold frames.
    /// </summary>
    private readonly PilotInputFrame[] _frames = new PilotInputFrame[4];
    private int _count;
    /// <summary>
    /// Starts at 1, so a LastSequence of 0 means nothing has been captured yet.
    /// </summary>
    private ulong _nextSequence = 1;
    private PilotInputFrame _lastFrame;
    private double _throttle;
    /// <summary>
    /// Set between SetThrottle and the next capture, which then takes its own sequence as
    /// ThrottleSequence.
    /// </summary>
    private bool _throttleEdited;

    public PilotInputPublisher(PilotInputAddress address)
    {
        if (!address.IsValid)
            throw new ArgumentException("Input binding is invalid.", nameof(address));
        Address = address;
    }

    public PilotInputAddress Address { get; }
    public ulong LastSequence => _lastFrame.Sequence;
    internal PilotInputFrame? LastFrame => _count == 0 ? null : _lastFrame;
    public bool HasProgress { get; private set; }
    public PilotAuthorityProgress Progress { get; private set; }
    internal double ArrivalSlackSeconds { get; private set; }
    internal long ArrivalSlackReports { get; private set; }

    public void SetThrottle(double value)
    {
        if (!double.IsFinite(value) || value is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(value));
        if (Progress.Revoked)
            throw new InvalidOperationException("Input binding has been revoked.");
        _throttle = value;
        _throttleEdited = true;
    }

    public PilotInputFrame CaptureAxes(ulong tick, ControlInput manualAxes)
    {
        ArgumentNullException.ThrowIfNull(manualAxes);
        // Refusing at ulong.MaxValue keeps _nextSequence++ from wrapping to 0.
        if (Progress.Revoked || _nextSequence == ulong.MaxValue)
            throw new InvalidOperationException("Replace the input binding before capturing more input.");
        // Ticks may repeat between captures but never go backwards.
        if (_count > 0 && tick < _lastFrame.Tick)
            throw new ArgumentOutOfRangeException(nameof(tick));
        // An unedited throttle inherits the last frame's ThrottleSequence: SetThrottle before
        // frame 5 gives frames 5, 6 and 7 ThrottleSequence 5. Before any edit the value is 0.
        var frame = new PilotInputFrame(
            tick, _nextSequence,
            manualAxes.Rotation, manualAxes.RcsTranslateX,
            manualAxes.RcsTranslateY, manualAxes.RcsYaw,
            manualAxes.WheelDrive, Angles.WrapPi(manualAxes.RcsScreenRotation),
            _throttle, _throttleEdited ? _nextSequence : _lastFrame.ThrottleSequence,
            manualAxes.JointRotation);
        frame = PilotInputCodec.Canonicalize(frame);
        // When full, frames 1..3 shift down to 0..2 and the new frame lands at index 3.
        if (_count == _frames.Length)
            Array.Copy(_frames, 1, _frames, 0, _frames.Length - 1);
        else
            _count++;
        _frames[_count - 1] = frame;
        _lastFrame = frame;
        _nextSequence++;
        _throttleEdited = false;
        return frame;
    }

    public int WriteRecent(Span<byte> destination) =>
        _count > 0 && !Progress.Revoked
            ? PilotInputCodec.Write(destination, Address, _frames.AsSpan(0, _count))
            : 0;

    public bool TryApplyProgressPacket(ReadOnlySpan<byte> packet)
    {
        // Arrival slack is recorded only when the progress itself was accepted.
        if (!PilotProgressCodec.TryRead(packet, Address, out var progress, out double? slack) ||
            !TryApplyProgress(progress))
            return false;
        if (slack is double value)
        {
            ArrivalSlackSeconds = value;
            ArrivalSlackReports++;
        }
        return true;
    }

    public bool TryApplyProgress(in PilotAuthorityProgress progress)
    {
        // The authority cannot acknowledge an input or throttle edit this publisher never
        // produced.
        if (!PilotProgressCodec.IsValid(progress) ||
            progress.InputSequence > LastSequence ||
            progress.ThrottleSequence > _lastFrame.ThrottleSequence)
            return false;
        if (!HasProgress)
        {
            Progress = progress;
            HasProgress = true;
            return true;
        }

        var current = Progress;
        // A report from an older tick is ignored but still counts as success.
        if (progress.Tick < current.Tick)
            return true;
        // Revocation is permanent; no later report can undo it.
        if (current.Revoked && !progress.Revoked)
            return false;
        // At the same tick the only allowed change is the current progress becoming revoked and
        // neutral.
        if (progress.Tick == current.Tick)
        {
            if (progress != current)
            {
                var revoked = current with { Revoked = true, Neutral = true };
                if (progress != revoked)
                    return false;
            }
        }
        else if (progress.InputSequence < current.InputSequence ||
            progress.ThrottleSequence < current.ThrottleSequence ||
            progress.TopologyRevision < current.TopologyRevision)
            return false;

        Progress = progress;
        HasProgress = true;
        return true;
    }
}
