using System.Numerics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class RemoteMotion
{
    /// <summary>
    /// Continue in a ship's current local frame when its shape changes (staging, or
    /// docking). Every remembered and shown state is reframed by the same rigid
    /// displacement, so history stays valid and nothing jumps.
    /// </summary>
    public bool ContinueWithNewShape(Vessel v, double snapshotTime)
    {
        // Any pending unshaped shift is discarded, because the new shape's own snapshot has
        // arrived.
        _unshapedTopology = 0;
        // The old shape's pose at the snapshot time is the pivot for the reframe.
        if (!TryPoseAt(snapshotTime, out var pivotPosition, out _, out var pivotAngle, out _)) return false;
        Vec2D matched = v.State.PrecisePosition - pivotPosition;
        // A shift this large is not a shape change; keep the old shape.
        if (matched.Length > DiscontinuityMetres) return false;
        // Reframing before Observe puts the history in the new frame, so the new record does not
        // look like a discontinuity.
        Reframe(pivotAngle, matched, Angles.WrapPi(v.State.Angle - pivotAngle));
        Observe(v, snapshotTime, v.Rails);
        return true;
    }

    /// <summary>
    /// Keep a motion whose new shape's snapshot is still in flight: the state is
    /// brought back into the old shape's frame by the shift measured when the
    /// topology first changed.
    /// </summary>
    public bool ObserveUnshaped(ulong topology, double time, PreciseVec2 position, Vec2D velocity, double angle, double angularVelocity)
    {
        // Works only on an off-rails, awake history with a real topology value and a newer time.
        if (_count == 0 || Rails is not null || Resting || topology == 0 || time <= Newest.Time) return false;
        double matchedAngle;
        Vec2D localShift;
        // The shift is measured once per topology value. Later arrivals reuse it.
        if (topology != _unshapedTopology)
        {
            if (!TryPoseAt(time, out var oldPivot, out _, out var oldPivotAngle, out _)) return false;
            Vec2D joint = position - oldPivot;
            if (joint.Length > DiscontinuityMetres) return false;
            _unshapedTopology = topology;
            _unshapedShift = joint;
            _unshapedPivot = oldPivotAngle;
            _unshapedTurn = Angles.WrapPi(angle - oldPivotAngle);
        }
        // The shift is rotated with the current heading, so it stays fixed in the body frame.
        matchedAngle = angle - _unshapedTurn;
        localShift = _unshapedShift.Rotated(matchedAngle - _unshapedPivot);
        // This moves the state back into the old frame, including the spin velocity at the offset.
        Record current = new()
        {
            Time = time,
            Position = position - localShift,
            Velocity = velocity - Vec2D.SpinVelocity(angularVelocity, localShift),
            Angle = matchedAngle,
            AngularVelocity = angularVelocity,
            ClockRate = double.NaN,
        };
        // Stored as played, so it feeds the gap estimate like a normal arrival.
        AddRecord(in current, played: true);
        return true;
    }

    /// <summary>
    /// A piece shed by this vessel at the snapshot time. It keeps the parent's
    /// earlier arrivals and presentation state, reframed onto the piece, so it does
    /// not jump while its own first packet is still in flight.
    /// </summary>
    public static RemoteMotion? SplitFrom(RemoteMotion parent, Vessel piece, double snapshotTime)
    {
        // A parent on rails or at rest has no playback pose to split from.
        if (parent.Rails is not null || parent.Resting
            || !parent.TryPoseAt(snapshotTime, out var pivotPosition, out _, out var pivotAngle, out _)) return null;
        RemoteMotion motion = new();
        // Copies the parent's records older than the snapshot, oldest first, into a fresh ring.
        for (int back = parent._count - 1; back >= 0; back--)
        {
            ref var record = ref parent.At(back);
            if (record.Time >= snapshotTime) break;
            motion._head = motion._count == 0 ? 0 : (motion._head + 1) % Capacity;
            motion._records[motion._head] = record;
            motion._count++;
        }
        // Without earlier history, there is nothing to carry.
        if (motion._count == 0) return null;
        // From here, the acceleration pairs never span the split.
        motion._splitTime = snapshotTime;
        motion._delay = parent._delay;
        motion._latenessPeak = parent._latenessPeak;
        motion._gapEma = parent._gapEma;
        motion._lastRecordPlayed = parent._lastRecordPlayed;
        motion._resumeDelayPending = parent._resumeDelayPending;
        motion._measuredNewest = parent._measuredNewest;
        motion._lastApplied = parent._lastApplied;
        motion._simDelay = parent._simDelay;
        motion._hasShown = parent._hasShown;
        motion._shownPosition = parent._shownPosition;
        motion._shownVelocity = parent._shownVelocity;
        motion._shownAngle = parent._shownAngle;
        motion._shownAngularVelocity = parent._shownAngularVelocity;
        motion._offset = parent._offset;
        motion._angleOffset = parent._angleOffset;
        motion._drawnByPlayback = parent._drawnByPlayback;
        motion._lastDrawnPosition = parent._lastDrawnPosition;
        motion._lastCorrection = parent._lastCorrection;
        // The copied records and shown state are moved onto the piece before its own arrival is
        // added.
        motion.Reframe(
            pivotAngle,
            piece.State.PrecisePosition - pivotPosition,
            Angles.WrapPi(piece.State.Angle - pivotAngle));
        motion.Observe(piece, snapshotTime, piece.Rails);
        return motion;
    }

    /// <summary>
    /// A piece seeded from a prediction before its own history arrived; its projection
    /// ramps in from the split time.
    /// </summary>
    public static RemoteMotion SeededPiece(Vessel piece, double snapshotTime)
    {
        RemoteMotion motion = Seeded(piece, snapshotTime);
        // Playback and projection of the piece start at the split time.
        motion._splitTime = snapshotTime;
        motion._fromPrediction = true;
        return motion;
    }

    /// <summary>
    /// The state this motion's playback gives at the time, within the stored history
    /// or up to a quarter second past it.
    /// </summary>
    private bool TryPoseAt(double time, out PreciseVec2 position, out Vec2D velocity, out double angle, out double angularVelocity)
    {
        position = PreciseVec2.Zero; velocity = Vec2D.Zero; angle = angularVelocity = 0;
        // The time must lie within the stored history, or at most 0.25 s past the newest record.
        if (_count == 0 || !double.IsFinite(time) || time < At(_count - 1).Time || time > Newest.Time + 0.25) return false;
        Playback(time, 1.0, out position, out velocity, out angle, out angularVelocity);
        return true;
    }

    /// <summary>Moves every stored and shown state by the same rigid displacement.</summary>
    private void Reframe(double pivotAngle, Vec2D shift, double turn)
    {
        // Each record moves by the shift rotated into its own heading, plus the spin velocity at
        // that offset.
        for (int back = 0; back < _count; back++) ReframeRecord(ref At(back), pivotAngle, shift, turn);
        if (_hasShown)
        {
            Vec2D moved = shift.Rotated(_shownAngle - pivotAngle);
            _shownPosition += moved;
            _shownVelocity += Vec2D.SpinVelocity(_shownAngularVelocity, moved);
            _shownAngle += turn;
            // The last drawn position moves with the shown state, so the next jump check compares
            // like with like.
            if (_drawnByPlayback) _lastDrawnPosition += moved;
        }
        else if (_drawnByPlayback)
        {
            _lastDrawnPosition += shift;
        }
    }

    private static void ReframeRecord(ref Record record, double pivotAngle, Vec2D shift, double turn)
    {
        Vec2D moved = shift.Rotated(record.Angle - pivotAngle);
        Vec2D spin = Vec2D.SpinVelocity(record.AngularVelocity, moved);
        record.Position += moved;
        record.Velocity += spin;
        record.Angle += turn;
        if (record.AnchorId is not null)
        {
            // Anchor-relative values move with the record, so anchored playback stays consistent.
            record.AnchorRel += moved;
            record.AnchorRelVel += spin;
        }
    }
}
