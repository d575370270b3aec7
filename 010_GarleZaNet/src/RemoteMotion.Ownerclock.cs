/*
 * Draws a vessel from an estimate of the owner's simulated clock instead of from the delayed
 * playback lag. TrackOwnerClock builds that estimate from a ring of arrival times set against a
 * local real-time clock and a reported or measured owner rate. It moves _ownerClock toward a
 * lagged target while keeping it from stepping back or running too far past the newest arrival.
 * DrawOwnerClock then places the vessel at that clock on the current conic, a past conic, at rest,
 * or on dead-reckoned or played-back history. It smooths between frames and falls back to
 * unsmoothed states when the drawn one lies below the ground. OnNewClock carries the shown state
 * across when a vessel switches between the two kinds of drawing.
 */
using System;
using System.Numerics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Net.Presentation;

namespace GarleZa.Net;

public sealed partial class RemoteMotion
{
    /// <summary>Advances the owner clock and draws the vessel at it.</summary>
    public void ApplyOwnerClock(Vessel v, double realDt, double reportedRate = double.NaN, double lagSeconds = double.NaN,
        bool ahead = false, double reportedAt = double.NaN)
    {
        // Nothing is drawn until an arrival has anchored the clock.
        if (!AdvanceOwnerClock(realDt, reportedRate, lagSeconds, ahead, reportedAt)) return;
        DrawOwnerClock(v, realDt, _ownerClock);
    }

    public bool AdvanceOwnerClock(double realDt, double reportedRate = double.NaN,
        double lagSeconds = double.NaN, bool ahead = false, double reportedAt = double.NaN)
    {
        // A non-finite or negative frame time counts as zero, so a bad frame adds no time.
        if (!double.IsFinite(realDt) || realDt < 0) realDt = 0;
        TrackOwnerClock(realDt, reportedRate, lagSeconds, ahead, reportedAt);
        if (_count == 0 || double.IsNaN(_ownerClock)) return false;
        // The published clock is set only once an estimate exists; Apply resets it to NaN.
        _ownerPlaybackClock = _ownerClock;
        return true;
    }

    /// <summary>Draws the vessel at the given owner clock.</summary>
    public void DrawOwnerClock(Vessel v, double realDt, double clock,
        bool followWorldClock = false)
    {
        if (!(double.IsFinite(realDt) && realDt >= 0)) realDt = 0;
        if (_count == 0 || !double.IsFinite(clock)) return;
        // Off rails the clock is capped. Example: newest at 100 with an owner rate of 4 gives a
        // cap of 104, raised to the owner clock when that is already higher.
        if (followWorldClock && Newest.Rails is null)
        {
            // A world clock may not run past the newest arrival by more than the overshoot allowance.
            double world = Newest.Time + OwnerClockOvershootSeconds * Math.Min(Math.Max(OwnerRateOrOne(), 1.0), 10.0);
            if (double.IsFinite(_ownerClock)) world = Math.Max(world, _ownerClock);
            clock = Math.Min(clock, world);
        }
        VesselState state = v.State;
        // The last drawn owner clock, or, on the first draw after OnNewClock, the clock adopted
        // from the old motion.
        double previous = !double.IsNaN(_ownerDrawnClock) ? _ownerDrawnClock : _adoptedClock;
        // A world clock that went backwards drops the shown state, so nothing is smoothed across
        // the rewind.
        if (followWorldClock && double.IsFinite(previous) && clock < previous) ForgetShown();
        // Owner seconds advanced since the last draw, never negative and zero on a first draw.
        double realDelta = double.IsFinite(previous) ? Math.Max(clock - previous, 0) : 0;
        _adoptedClock = double.NaN;
        double scale = Math.Max(OwnerRateOrOne(), 1.0);
        // No smoothing above 10× warp or when the clock jumps more than 15 frame times, for
        // example 1 s within a 1/60 s frame.
        bool blend = scale > 10.0 || (realDt > 0 && realDelta > 15.0 * realDt);
        _ownerDrawnClock = clock;
        _lastApplied = double.NaN;
        // Playback stands down, so its lag is measured afresh if it resumes.
        StopPlayback();
        // The conic owns this motion once the clock is past the start of its coast.
        RailsState? rails = Rails;
        // The conic takes over from the oldest of the unbroken run of newest records that lie on
        // it, never later than its epoch.
        if (rails is not null && clock >= CoastStart(rails.Epoch))
        {
            // Moving parts are sampled no later than the newest arrival.
            MovingParts.Sample(v, Math.Min(clock, Newest.Time), double.NaN);
            VesselWire.EvaluateRails(v, rails, clock);
            // Past the newest arrival the conic may lead below the ground; hold it at the surface.
            bool beyond = clock > Newest.Time && BelowGround(v);
            // Search between the newest arrival and the clock for the last moment above the
            // ground.
            if (beyond) HoldAtGround(v, rails, Newest.Time, clock);
            if (blend || beyond) ForgetShown();
            else
            {
                PreciseVec2 pRails = state.PrecisePosition;
                double aRails = state.Angle;
                Smooth(realDelta, scale, ref pRails, ref aRails, state.Velocity, state.AngularVelocity);
                state.PrecisePosition = pRails;
                state.Angle = aRails;
                // The smoothed pose is stored on the conic as well as on the vessel.
                rails.PositionSignature = pRails;
                rails.AngleSignature = aRails;
                // If smoothing pulled the vessel into the ground, the unsmoothed conic state is
                // drawn again and smoothing is dropped.
                if (BelowGround(v))
                {
                    VesselWire.EvaluateRails(v, rails, clock);
                    ForgetShown();
                }
            }
            Trace(v, clock, "owner-rails", null);
            return;
        }
        // Only when blending is a past conic used, and only if it circles the vessel's current
        // primary body.
        RailsState? conic = blend ? ConicAt(clock) : null;
        if (conic is not null && SameBody(conic.Parent, v.PrimaryBody))
        {
            MovingParts.Sample(v, Math.Min(clock, Newest.Time), double.NaN);
            VesselWire.EvaluateRails(v, conic, clock);
            ForgetShown();
            Trace(v, clock, "owner-past-rails", null);
            return;
        }
        // elapsed holds the newest arrival time.
        double elapsed = Newest.Time;
        MovingParts.Sample(v, Math.Min(clock, elapsed), double.NaN);
        PreciseVec2 pos;
        Vec2D vel;
        double angle;
        double angularVelocity;
        // Once the clock reaches the start of the rest, the newest record is held still.
        if (Resting && clock >= _restSince)
        {
            pos = Newest.Position;
            vel = Vec2D.Zero;
            angle = Newest.Angle;
            angularVelocity = 0;
        }
        else if (clock > elapsed) DeadReckon(clock - elapsed, 1.0, out pos, out vel, out angle, out angularVelocity);
        else Playback(clock, 1.0, out pos, out vel, out angle, out angularVelocity);
        // The unsmoothed pose is kept for the ground fallback below.
        PreciseVec2 owner = pos;
        double ownerAngle = angle;
        if (blend) ForgetShown();
        else Smooth(realDelta, scale, ref pos, ref angle, vel, angularVelocity);
        state.PrecisePosition = pos;
        state.Velocity = vel;
        state.Angle = Angles.WrapPi(angle);
        state.AngularVelocity = angularVelocity;
        // Never draw the vessel below the ground: fall back to the unsmoothed owner state.
        if (BelowGround(v))
        {
            ForgetShown();
            // Past the history the newest record itself is drawn, because the dead reckoning led
            // underground; within the history the unsmoothed playback pose is drawn.
            if (clock > elapsed)
            {
                state.PrecisePosition = Newest.Position;
                state.Velocity = Newest.Velocity;
                state.Angle = Angles.WrapPi(Newest.Angle);
                state.AngularVelocity = Newest.AngularVelocity;
            }
            else
            {
                state.PrecisePosition = owner;
                state.Angle = Angles.WrapPi(ownerAngle);
            }
        }
        Trace(v, clock, "owner-clock", null);
    }

    /// <summary>The conic of the newest record not later than the clock, or of the oldest record.</summary>
    private RailsState? ConicAt(double clock)
    {
        // Walks from the newest record back and returns the first at or before the clock, or the
        // oldest when all are later; that record's conic may be null.
        for (int back = 0; back < _count; back++)
        {
            ref var record = ref At(back);
            if (record.Time <= clock || back == _count - 1) return record.Rails;
        }
        return null;
    }

    private static bool BelowGround(Vessel v)
    {
        Vec2D position = v.State.Position;
        CelestialBody body = v.PrimaryBody;
        double reach = body.MaxContactRadius;
        // A cheap squared test against the largest contact radius comes first; only inside it is
        // the exact radius at the vessel's bearing computed.
        return position.LengthSquared < reach * reach
            && position.Length < body.ContactRadiusAt(Math.Atan2(position.Y, position.X));
    }

    /// <summary>Places the vessel on its conic at the last moment between the two times that is above the ground.</summary>
    private static void HoldAtGround(Vessel v, RailsState rails, double above, double below)
    {
        // If even the earlier time is below the ground, the vessel is left at that earlier state.
        VesselWire.EvaluateRails(v, rails, above);
        if (BelowGround(v)) return;
        // Bisection: 16 halvings narrow the span to 1/65536, so a 1 s span ends within about 15
        // µs.
        for (int step = 0; step < GroundSearchSteps; step++)
        {
            double middle = 0.5 * (above + below);
            VesselWire.EvaluateRails(v, rails, middle);
            if (BelowGround(v)) below = middle;
            else above = middle;
        }
        // Ends at the latest time found above the ground.
        VesselWire.EvaluateRails(v, rails, above);
    }

    /// <summary>
    /// A fresh motion for a vessel whose clock changes, carrying what was shown so
    /// the switch eases in instead of jumping.
    /// </summary>
    public static RemoteMotion OnNewClock(RemoteMotion previous, Vessel v, double viewerNow, bool toOwnerClock, bool easeRejoin = true)
    {
        RemoteMotion motion = new();
        // A switch back to playback without easing starts with a fresh motion.
        if (!toOwnerClock && !easeRejoin) return motion;
        // Carrying needs a previous draw: a playback draw time when moving to the owner clock, or
        // a shown state or owner playback clock when moving back.
        if (toOwnerClock
                ? !double.IsFinite(previous._lastApplied)
                : !previous._hasShown && !double.IsFinite(previous._ownerPlaybackClock))
            return motion;
        motion.AdoptShown(v, viewerNow);
        motion._carriedShown = true;
        // Moving to the owner clock, the old draw time seeds the start clock for TrackOwnerClock's
        // first step and the adopted clock for DrawOwnerClock's first delta; moving back, the
        // rejoin eases in over at most 8 s.
        if (toOwnerClock) motion._ownerStartClock = motion._adoptedClock = previous._lastApplied;
        else motion._rejoinEaseLeft = RejoinEaseMaxSeconds;
        return motion;
    }

    /// <summary>
    /// The time from which the current conic describes the stored records: the oldest
    /// of the newest records that lie on it, never later than the fallback.
    /// </summary>
    private double CoastStart(double fallback)
    {
        RailsState? current = Rails;
        if (current is null || _count == 0) return fallback;
        double start = fallback;
        // Walks back from the newest record while records lie on the current conic; the first
        // record off it ends the run.
        for (int b = 0; b < _count; b++)
        {
            ref var record = ref At(b);
            if (record.Rails is { } conic && OnConic(current, conic, in record)) start = record.Time;
            else break;
        }
        return Math.Min(start, fallback);
    }

    private static bool OnConic(RailsState current, RailsState conic, in Record record)
    {
        // On the conic means the same body, an angle within 0.005 rad of the conic's steady spin,
        // and a position within 0.25 m.
        return SameBody(current.Parent, conic.Parent)
            && Math.Abs(Angles.WrapPi(current.Angle0 + current.AngularVelocity0 * (record.Time - current.Epoch) - record.Angle)) <= OnConicRadians
            && (current.PreciseStateAt(record.Time).Position - record.Position).LengthSquared <= OnConicMetres * OnConicMetres;
    }

    internal static bool SameBody(CelestialBody? a, CelestialBody? b)
    {
        // Distinct instances count as the same body when Id, Mu and Radius all match.
        return ReferenceEquals(a, b)
            || a is not null && b is not null && a.Id == b.Id && a.Mu == b.Mu && a.Radius == b.Radius;
    }

    /// <summary>
    /// A NaN rate reads as 1 and a negative rate as 0.
    /// </summary>
    private double OwnerRateOrOne() => !double.IsNaN(_ownerRate) ? Math.Max(_ownerRate, 0) : 1.0;

    /// <summary>
    /// Estimates the owner's simulated clock from arrivals and reported rates, and
    /// moves <c>_ownerClock</c> toward it without running backwards.
    /// </summary>
    private void TrackOwnerClock(double realDt, double reportedRate = double.NaN, double lagSeconds = double.NaN,
        bool ahead = false, double reportedAt = double.NaN)
    {
        // A lag report counts when finite and positive, or when finite at all if the owner is
        // ahead.
        bool reportedLag = double.IsFinite(lagSeconds) && (lagSeconds > 0 || ahead);
        _realClock += realDt;
        if (_count == 0) return;
        // Ahead of the owner or on rails, the clock has no ceiling above the newest arrival.
        bool unbounded = ahead || Newest.Rails is not null;
        double newest = Newest.Time;
        // A new arrival means the newest record is later than the last entry in the arrival ring.
        bool arrived = _arrivalCount == 0 || newest > _arrivalTime[_arrivalHead];
        if (arrived)
        {
            // Two arrivals in the same real tick share one slot, and the later time replaces the
            // earlier one.
            if (_arrivalCount > 0 && _arrivalReal[_arrivalHead] == _realClock)
            {
                _arrivalTime[_arrivalHead] = newest;
            }
            else
            {
                _arrivalHead = _arrivalCount == 0 ? 0 : (_arrivalHead + 1) % ArrivalCapacity;
                _arrivalReal[_arrivalHead] = _realClock;
                _arrivalTime[_arrivalHead] = newest;
                if (_arrivalCount < ArrivalCapacity) _arrivalCount++;
            }
        }
        double lastReal = _arrivalReal[_arrivalHead];
        double lastTime = _arrivalTime[_arrivalHead];
        double previousRate = OwnerRateOrOne();
        int oldest = _arrivalHead;
        // Finds the oldest arrival within 2 s of real time before the latest.
        for (int back = 1; back < _arrivalCount; back++)
        {
            int index = (_arrivalHead - back + ArrivalCapacity) % ArrivalCapacity;
            if (lastReal - _arrivalReal[index] > OwnerRateWindowSeconds) break;
            oldest = index;
        }
        double span = lastReal - _arrivalReal[oldest];
        if (PlausibleRate(reportedRate)) _reportedOwnerRate = reportedRate;
        // The rate comes from the record's own clock rate unless a report is newer than it, then
        // from the last plausible report, then from the measured slope over at least 0.25 s.
        // Example: owner times 50 to 54 over 2 real seconds give 2.
        if (double.IsFinite(Newest.ClockRate) && !(reportedAt > newest)) _ownerRate = Newest.ClockRate;
        else if (double.IsFinite(_reportedOwnerRate)) _ownerRate = _reportedOwnerRate;
        else if (span >= 0.25) _ownerRate = (lastTime - _arrivalTime[oldest]) / span;
        double rate = OwnerRateOrOne();
        // On an arrival the estimate re-anchors to the newest time plus rate × real time since;
        // between arrivals it advances at the lower of the new and previous rates.
        if (arrived || double.IsNaN(_ownerEstimate)) _ownerEstimate = lastTime + rate * (_realClock - lastReal);
        else _ownerEstimate += Math.Min(rate, previousRate) * realDt;
        // The target trails the estimate by the reported lag, or by 0.25 s, times the rate.
        double target = _ownerEstimate - rate * (reportedLag ? lagSeconds : OwnerClockLagSeconds);
        double before = _ownerClock;
        if (double.IsNaN(_ownerClock))
        {
            // First step: the start clock from OnNewClock plus elapsed real time is used when it
            // is ahead of the target, so a switch does not jump back.
            double started = _ownerStartClock + _realClock;
            _ownerClock = double.IsFinite(started) && started > target ? started : target;
            _ownerStartClock = double.NaN;
        }
        else
        {
            // The clock advances at the rate and closes the gap to the target with a 1 s time
            // constant: a 0.1 s frame closes about 9.5 %.
            _ownerClock += rate * realDt + (target - _ownerClock) * (1 - Math.Exp(-realDt / OwnerClockSettleSeconds));
        }
        // The ceiling is the newest arrival plus 1 s × the rate clamped to 1..10.
        double ceiling = unbounded
            ? double.PositiveInfinity
            : newest + OwnerExtrapolationSeconds * Math.Min(Math.Max(rate, 1.0), 10.0);
        // The cap never pulls an existing clock below where it already was.
        if (_ownerClock > ceiling) _ownerClock = double.IsNaN(before) ? ceiling : Math.Max(ceiling, before);
        if (double.IsNaN(before)) return;
        // When the owner is ahead and an arrival leaves the clock short of the newest record, the
        // clock jumps straight to the target.
        if (ahead && reportedLag && arrived && _ownerClock < newest && target >= newest)
        {
            _ownerClock = target;
            return;
        }
        // A rate below half the previous one opens a 3 s window of catch-up rules.
        if (rate < previousRate * RateFellFraction)
        {
            _rateFellAt = _realClock;
            _rateBeforeFall = previousRate;
        }
        bool rateFell = _realClock - _rateFellAt <= RateFellWindowSeconds;
        // Within that window a clock more than half a second (at the new rate, at least 1) ahead
        // of the target snaps back to it.
        if (rateFell && before - target > Math.Max(rate, 1.0) * 0.5 * OwnerClockReplaySeconds)
        {
            _ownerClock = Math.Min(target, ceiling);
            return;
        }
        // Without a lag report, a clock left behind catches up at the old rate, or jumps when it
        // is more than one second at the old rate behind.
        if (!reportedLag && rateFell)
        {
            double gap = target - before;
            if (gap > _rateBeforeFall * OwnerClockReplaySeconds)
            {
                _ownerClock = target;
                return;
            }
            if (gap > 0) _ownerClock = Math.Min(target, before + _rateBeforeFall * realDt);
        }
        // The floor keeps the clock moving at least at half pace; off rails it never lifts the
        // clock above the ceiling unless the clock was already there.
        double floor = before + rate * realDt * MinimumOwnerClockPace;
        if (!unbounded) floor = Math.Min(floor, Math.Max(before, ceiling));
        if (_ownerClock < floor) _ownerClock = floor;
    }
}
