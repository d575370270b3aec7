/*
 * Records each arrival from the owner in a fixed ring of records, and starts a new history when an
 * arrival lands too far from where the previous record leads. Observe drops stale arrivals and may
 * first insert a rest record when a sleeping vessel wakes. It then updates the rest and conic
 * state, builds a record from the vessel's current state and hands it to AddRecord. AddRecord also
 * keeps the arrival gap average used by the playback lag, and restarts it when played records
 * resume after unplayed ones.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class RemoteMotion
{
    /// <summary>
    /// Short form for arrivals without an anchor: a null anchor id, zero offsets, and heldUntil and
    /// clockRate left as NaN.
    /// </summary>
    public void Observe(Vessel v, double simTime, RailsState? rails)
        => Observe(v, simTime, rails, null, Vec2D.Zero, Vec2D.Zero);

    /// <summary>Stores one arrival. Arrivals no newer than the newest stored one are ignored.</summary>
    public void Observe(Vessel v, double simTime, RailsState? rails, string? anchorId, Vec2D anchorRel, Vec2D anchorRelVel,
        double heldUntil = double.NaN, double clockRate = double.NaN)
    {
        // Moving parts see every arrival, including the stale ones rejected on the next line.
        MovingParts.Observe(v, simTime, heldUntil);
        // Arrival times must strictly increase, so an equal or older time never enters the ring.
        if (_count > 0 && simTime <= Newest.Time) return;
        // heldUntil must lie strictly between the newest record and this arrival; NaN fails both
        // comparisons, so no rest record is added without a reported hold. Example: newest at
        // 10.0, heldUntil 10.6, arrival at 11.0 adds a still copy of the newest record at 10.6.
        if (Resting && !v.Sleeping && _count > 0 && heldUntil > Newest.Time && heldUntil < simTime)
        {
            // The vessel woke: its rest lasts until the moment it was held until.
            Record held = Newest;
            held.Time = heldUntil;
            held.Velocity = Vec2D.Zero;
            held.AngularVelocity = 0;
            held.ClockRate = double.NaN;
            // Added as unplayed, so the played arrival that follows restarts the gap average and
            // the lag in AddRecord.
            AddRecord(in held, played: false);
        }
        // The conic follows the newest arrival; a null conic also clears the vessel's own.
        Rails = rails;
        if (rails is null) v.Rails = null;
        // _restSince keeps the time of the first sleeping arrival across the later ones of the
        // same rest.
        if (v.Sleeping && !Resting) _restSince = simTime;
        Resting = v.Sleeping;
        VesselState state = v.State;
        // A vessel frozen by the host keeps its position and angle but is recorded with zero
        // linear and angular velocity.
        bool frozen = v.FrozenByHost;
        Record record = new()
        {
            Time = simTime,
            Position = state.PrecisePosition,
            Velocity = frozen ? Vec2D.Zero : state.Velocity,
            Angle = state.Angle,
            AngularVelocity = frozen ? 0 : state.AngularVelocity,
            AnchorId = anchorId,
            AnchorRel = anchorRel,
            AnchorRelVel = anchorRelVel,
            Rails = rails,
            ClockRate = PlausibleRate(clockRate) ? clockRate : double.NaN,
        };
        // Only awake arrivals that are off rails count as played and feed the gap average.
        AddRecord(in record, played: rails is null && !v.Sleeping);
    }

    /// <summary>Where the newest record puts the vessel at the given time.</summary>
    private PreciseVec2 CarriedNewest(double time)
    {
        // The newest record's straight-line motion, or its conic when it has one; the conic is
        // used unless its position is not finite.
        ref var newest = ref Newest;
        PreciseVec2 carried = newest.Position + newest.Velocity * (time - newest.Time);
        RailsState? rails = newest.Rails;
        if (rails is null) return carried;
        PreciseVec2 onRails = rails.PreciseStateAt(time).Position;
        return onRails.IsFinite ? onRails : carried;
    }

    /// <summary>
    /// The allowed distance grows with the square of the gap: 1000 m at no gap, 1060 m after 1 s,
    /// 1240 m after 2 s.
    /// </summary>
    private static double DiscontinuityReach(double gap) => DiscontinuityMetres + 60.0 * gap * gap;

    private void AddRecord(in Record record, bool played)
    {
        double time = record.Time;
        if (_count > 0 && (record.Position - CarriedNewest(time)).Length > DiscontinuityReach(time - Newest.Time))
        {
            // Too far from where the history leads: start a new history.
            _count = 0;
            // Clock estimates tied to the old history are cleared, so TrackOwnerClock re-anchors
            // on the next arrival.
            _ownerClock = double.NaN;
            _ownerEstimate = double.NaN;
            _arrivalCount = 0;
            ForgetShown();
        }
        // Exponential average with weight 0.2: an average of 0.05 and a gap of 0.1 give 0.06.
        if (_count > 0 && played && _lastRecordPlayed)
            _gapEma += (time - Newest.Time - _gapEma) * 0.2;
        // The first played record after unplayed ones resets the gap average, lateness peak and
        // lag to their starting values.
        if (played && !_lastRecordPlayed)
        {
            _gapEma = 0.05;
            _latenessPeak = 0;
            _delay = InterpolationDelaySeconds;
        }
        _lastRecordPlayed = played;
        // An empty ring starts at slot 0. Past 32 records the head wraps and overwrites the
        // oldest.
        _head = _count == 0 ? 0 : (_head + 1) % Capacity;
        _records[_head] = record;
        if (_count < Capacity) _count++;
    }

    /// <summary>
    /// The rate must lie within 0 to TimeWarp.MaxDefaultRate; NaN fails both comparisons.
    /// </summary>
    internal static bool PlausibleRate(double rate) => rate >= 0 && rate <= TimeWarp.MaxDefaultRate;
}
