/*
 * Turns the ring of records into a pose for a chosen time. Playback interpolates between the
 * bracketing records with cubic Hermite curves, or blends their conic states. DeadReckon and
 * AttitudeAhead extrapolate past the newest record with bounded accelerations, and
 * AnchoredPlayback does the same for an offset from an anchor. UpdateDelay sets the playback lag
 * from measured lateness and arrival gaps. Smooth carries the difference between the last shown
 * pose and each new one as a decaying offset, and AdoptShown, StopPlayback and ForgetShown seed or
 * reset that shown state.
 */
using System;
using System.Globalization;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class RemoteMotion
{
    /// <summary>Takes over what the vessel shows now as the starting picture.</summary>
    public void AdoptShown(Vessel v, double ownerNow)
    {
        VesselState state = v.State;
        // The shown state is seeded with no offset, so the first Smooth eases from what is on
        // screen.
        _hasShown = true;
        _shownPosition = state.PrecisePosition;
        _shownVelocity = state.Velocity;
        _shownAngle = state.Angle;
        _shownAngularVelocity = state.AngularVelocity;
        _offset = Vec2D.Zero;
        _angleOffset = 0;
        _lastApplied = ownerNow;
        _drawnByPlayback = true;
        _lastDrawnPosition = state.PrecisePosition;
    }

    /// <summary>Stands playback down; the lag is measured afresh when it resumes.</summary>
    private void StopPlayback()
    {
        _drawnByPlayback = false;
        _simDelay = double.NaN;
        _resumeDelayPending = true;
        // The newest time is marked as measured, so UpdateDelay takes lateness only from later
        // arrivals.
        if (_count > 0) _measuredNewest = Newest.Time;
    }

    /// <summary>Stands playback down and forgets what was shown, so the next draw does not smooth from it.</summary>
    private void ForgetShown()
    {
        _drawnByPlayback = false;
        // With _hasShown cleared, the next Smooth records the new pose without correcting it.
        _hasShown = false;
        _simDelay = double.NaN;
        _offset = Vec2D.Zero;
        _angleOffset = 0;
        _resumeDelayPending = true;
        if (_count > 0) _measuredNewest = Newest.Time;
    }

    /// <summary>
    /// Moves the playback lag toward the larger of the decaying lateness peak plus one
    /// gap and the buffered gaps, at a bounded rate.
    /// </summary>
    private void UpdateDelay(double ownerNow, double scale, double elapsed)
    {
        double newest = Newest.Time;
        // Lateness is measured only when arrivals came in since the last measurement.
        if (newest != _measuredNewest)
        {
            int back = 0;
            while (back + 1 < _count && At(back + 1).Time > _measuredNewest) back++;
            // Lateness in real seconds: owner time past that record divided by the rate scale.
            // Example: owner at 10.3, record at 10.0, scale 1 gives 0.3.
            double lateness = (ownerNow - At(back).Time) / scale;
            _measuredNewest = newest;
            if (lateness > _latenessPeak) _latenessPeak = lateness;
        }
        double elapsedScaled = elapsed / scale;
        // The peak decays by 0.05 s per real second.
        _latenessPeak = Math.Max(_latenessPeak - LatenessDecayRate * elapsedScaled, 0);
        // The target is the larger of peak plus one gap and two gaps plus jitter, clamped to 0.03
        // s and the ceiling. Example: a peak of 0.2 and a gap of 0.05 give 0.25.
        double target = Math.Clamp(Math.Max(
            _latenessPeak + _gapEma,
            BufferedIntervals * _gapEma + JitterAllowanceSeconds), MinInterpolationDelaySeconds, _delayCeiling);
        // On resume the lag is set at once from the newest arrival's lateness; otherwise it slews
        // by at most 0.1 s per real second.
        if (_resumeDelayPending) { _resumeDelayPending = false; _latenessPeak = Math.Max(0.0, (ownerNow - newest) / scale); _delay = Math.Clamp(Math.Max(_latenessPeak + _gapEma, BufferedIntervals * _gapEma + JitterAllowanceSeconds), MinInterpolationDelaySeconds, _delayCeiling); }
        else { double elapsedSlew = DelaySlewRate * elapsedScaled; _delay += Math.Clamp(target - _delay, -elapsedSlew, elapsedSlew); }
    }

    private void Playback(double target, double scale, out PreciseVec2 position, out Vec2D velocity, out double angle, out double angularVelocity)
    {
        ref var newer = ref Newest;
        // With one record, or a target at or past the newest, the vessel is dead-reckoned at most
        // 0.25 s × scale past it.
        if (_count == 1 || target >= newer.Time)
        {
            DeadReckon(Math.Clamp(target - newer.Time, 0, MaxExtrapolationSeconds * scale), 1.0, out position, out velocity, out angle, out angularVelocity);
            return;
        }
        int bi = 1;
        while (bi < _count - 1 && At(bi).Time > target) bi++;
        ref var b = ref At(bi);
        ref var a = ref At(bi - 1);
        // A target at or before the older bracket can only happen at the oldest record, which is
        // then held.
        if (target <= b.Time) { position = b.Position; velocity = b.Velocity; angle = b.Angle; angularVelocity = b.AngularVelocity; return; }
        Hermite(ref b, ref a, target, out position, out velocity, out angle, out angularVelocity);
        // While both records are on conics around the same body, blend their exact
        // states instead of the Hermite curve.
        if (b.Rails is RailsState rb && a.Rails is RailsState ra && SameBody(rb.Parent, ra.Parent))
        {
            PreciseOrbitState sb = rb.PreciseStateAt(target);
            PreciseOrbitState sa = ra.PreciseStateAt(target);
            if (sb.Position.IsFinite && sa.Position.IsFinite)
            {
                // Smoothstep weight 3s² − 2s³: s = 0.5 gives 0.5 and s = 0.25 gives about 0.156.
                // The angle stays the Hermite one.
                double s = (target - b.Time) / (a.Time - b.Time);
                double cross = s * s * (3 - 2 * s);
                position = sb.Position + (sa.Position - sb.Position) * cross;
                velocity = sb.Velocity + (sa.Velocity - sb.Velocity) * cross;
            }
        }
    }

    private void DeadReckon(double ahead, double accelShare, out PreciseVec2 position, out Vec2D velocity, out double angle, out double angularVelocity)
    {
        ref var newest = ref Newest;
        AttitudeAhead(ahead, out angle, out angularVelocity);
        // Acceleration is taken from the two newest records and scaled by the share; it is zero at
        // rest or with a single record.
        Vec2D accel = _count >= 2 && !Resting ? PairAcceleration(1) * accelShare : Vec2D.Zero;
        double along = newest.Velocity.Dot(accel);
        // When braking, travel stops at −|v|²/(v·a). Example: 10 m/s against −5 m/s² along the
        // track stops after 2 s.
        if (along < 0)
        {
            // Braking stops where the vessel would come to rest along its track.
            double stop = -newest.Velocity.LengthSquared / along;
            if (ahead > stop) ahead = stop;
        }
        position = newest.Position + (newest.Velocity * ahead + accel * (0.5 * ahead * ahead));
        velocity = newest.Velocity + accel * ahead;
    }

    private void AttitudeAhead(double ahead, out double angle, out double angularVelocity)
    {
        ref var newest = ref Newest;
        double spin = newest.AngularVelocity;
        double turnAccel = 0;
        // A spin change is extrapolated only with two records, while awake and with a positive
        // clearance share.
        if (_count >= 2 && !Resting && _turnChangeShare > 0)
        {
            ref var previous = ref At(1);
            double gap = newest.Time - previous.Time;
            if (gap > 1e-6)
            {
                // Clamped to ±20 rad/s² and scaled by the clearance share.
                turnAccel = Math.Clamp((newest.AngularVelocity - previous.AngularVelocity) / gap,
                    -MaxExtrapolatedAngularAccel, MaxExtrapolatedAngularAccel) * _turnChangeShare;
            }
        }
        double lead = Math.Max(ahead, 0);
        // Lead beyond 0.25 s fades toward a total of 0.4 s: 1 s ahead gives about 0.399 s.
        if (lead > AttitudeLeadSeconds)
            lead = AttitudeLeadSeconds + AttitudeFadeSeconds * (1 - Math.Exp(-(lead - AttitudeLeadSeconds) / AttitudeFadeSeconds));
        // A slowing spin stops turning after −spin/turnAccel seconds.
        if (spin * turnAccel < 0)
        {
            double stop = -spin / turnAccel;
            if (lead > stop) lead = stop;
        }
        // The spin change acts only over the first 0.1 s of lead; after that the angle advances at
        // the changed spin.
        double change = Math.Min(lead, TurnChangeSeconds);
        angle = newest.Angle + spin * lead + turnAccel * (change * lead - 0.5 * change * change);
        angularVelocity = spin + turnAccel * change;
    }

    /// <summary>Cubic Hermite interpolation between an older and a newer record.</summary>
    private static void Hermite(ref Record older, ref Record newer, double t, out PreciseVec2 position, out Vec2D velocity, out double angle, out double angularVelocity)
    {
        double span = newer.Time - older.Time;
        double s = (t - older.Time) / span;
        double s2 = s * s;
        double s3 = s2 * s;
        double h10 = s3 - 2 * s2 + s;
        double h01 = -2 * s3 + 3 * s2;
        double h11 = s3 - s2;
        Vec2D delta = newer.Position - older.Position;
        // The tangents are the records' velocities scaled by the span, so the curve meets both
        // records with their velocities.
        position = older.Position + (delta * h01 + older.Velocity * (h10 * span) + newer.Velocity * (h11 * span));
        double d10 = 3 * s2 - 4 * s + 1;
        double d01 = -6 * s2 + 6 * s;
        double d11 = 3 * s2 - 2 * s;
        // Velocity is the time derivative of the same basis, divided by the span.
        velocity = delta * (d01 / span) + older.Velocity * d10 + newer.Velocity * d11;
        // The turn is unwrapped with Turn, so spins beyond half a revolution between records
        // survive.
        double turn = Turn(ref older, ref newer, span);
        angle = older.Angle + turn * h01 + older.AngularVelocity * (h10 * span) + newer.AngularVelocity * (h11 * span);
        angularVelocity = turn * (d01 / span) + older.AngularVelocity * d10 + newer.AngularVelocity * d11;
    }

    /// <summary>
    /// The offset and velocity relative to the newest record's anchor at <paramref name="time"/>, from
    /// the records that name that anchor; false when the bracketing history names another.
    /// </summary>
    private bool AnchoredPlayback(double time, double scale, out Vec2D rel, out Vec2D relVel)
    {
        ref var newest = ref Newest;
        rel = newest.AnchorRel; relVel = newest.AnchorRelVel;
        // Past the newest record the offset runs on for at most 0.25 s × scale, as playback does.
        if (_count == 1 || time >= newest.Time)
        {
            rel += relVel * Math.Clamp(time - newest.Time, 0, MaxExtrapolationSeconds * scale);
            return true;
        }
        int bi = 1;
        while (bi < _count - 1 && At(bi).Time > time) bi++;
        ref var b = ref At(bi);
        ref var a = ref At(bi - 1);
        // Both bracketing records must name the newest record's anchor.
        if (b.AnchorId != newest.AnchorId || a.AnchorId != newest.AnchorId) return false;
        if (time <= b.Time) { rel = b.AnchorRel; relVel = b.AnchorRelVel; return true; }
        // The same Hermite basis as Hermite, applied to the anchor offset.
        double span = a.Time - b.Time, s = (time - b.Time) / span, s2 = s * s, s3 = s2 * s;
        Vec2D delta = a.AnchorRel - b.AnchorRel;
        rel = b.AnchorRel + delta * (-2 * s3 + 3 * s2) + b.AnchorRelVel * ((s3 - 2 * s2 + s) * span) + a.AnchorRelVel * ((s3 - s2) * span);
        relVel = delta * ((-6 * s2 + 6 * s) / span) + b.AnchorRelVel * (3 * s2 - 4 * s + 1) + a.AnchorRelVel * (3 * s2 - 2 * s);
        return true;
    }

    /// <summary>The turn between two records, taking whole revolutions from their spin.</summary>
    private static double Turn(ref Record older, ref Record newer, double span)
    {
        double wrapped = Angles.WrapPi(newer.Angle - older.Angle);
        double spun = 0.5 * (older.AngularVelocity + newer.AngularVelocity) * span;
        // Adds the whole revolutions implied by the mean spin: a wrapped 0.1 rad with 6.4 rad spun
        // gives 0.1 + 2π.
        return wrapped + Math.Round((spun - wrapped) / Math.Tau) * Math.Tau;
    }

    /// <summary>How much of the projection ahead of playback a vessel gets.</summary>
    internal static double ProjectionShare(Vessel v, WorldState? world)
    {
        if (world is null) return 1.0;
        // Controllable vessels get the full share, unless they are remote leased astronauts that
        // neither stand on an awake craft nor climb its ladder.
        if (VesselKindPolicy.IsControllable(v)
            && (!v.Remote || v.LeaseOwnerId is null || v.Kind != VesselKind.Astronaut
                || AstronautLocomotionResolver.StandsOnAwakeCraft(world, v)
                || AstronautClimbResolver.ClimbsAwakeLadder(world, v)))
            return 1.0;
        return ClearShare(v, world);
    }

    private static double ClearShare(Vessel v, WorldState? world)
    {
        if (world is null) return 1.0;
        double clearance = SurfaceContactResolver.SurfaceClearance(world, v);
        // Infinite clearance gives a full share; otherwise clearance over 30 m, so 15 m gives 0.5.
        return double.IsPositiveInfinity(clearance) ? 1.0 : Math.Clamp(clearance / ProjectionClearanceMetres, 0, 1);
    }

    /// <summary>How far the stored history may be trusted for projecting ahead.</summary>
    private double RecordConfidence(Vessel v, WorldState? world, double share)
    {
        // Full confidence without a world, or for a controllable vessel already at full share.
        if (world is null || VesselKindPolicy.IsControllable(v) && share >= 1.0) return 1.0;
        if (_fromPrediction)
        {
            // A predicted piece ramps from its share to 1 over 0.3 s of history after the split.
            double ramp = Math.Clamp((Newest.Time - _splitTime) / ProjectionRampSeconds, 0, 1);
            return share + (1 - share) * ramp;
        }
        // Otherwise confidence is the length of the stored history over 0.3 s: 0.15 s of history
        // gives 0.5.
        return Math.Clamp((Newest.Time - At(_count - 1).Time) / ProjectionRampSeconds, 0, 1);
    }

    /// <summary>The acceleration between two adjacent records, never across a split.</summary>
    private Vec2D PairAcceleration(int back)
    {
        ref var older = ref At(back);
        ref var newer = ref At(back - 1);
        // A pair that straddles the split uses the next older pair when there is one.
        if (older.Time < _splitTime && newer.Time >= _splitTime && back + 1 < _count) return PairAcceleration(back + 1);
        double gap = newer.Time - older.Time;
        if (gap <= 1e-6) return Vec2D.Zero;
        Vec2D accel = (newer.Velocity - older.Velocity) * (1.0 / gap);
        double size = accel.Length;
        // The magnitude is capped at 120 m/s² with the direction kept.
        return size > MaxExtrapolatedAccel ? accel * (MaxExtrapolatedAccel / size) : accel;
    }

    /// <summary>
    /// Carries the difference between what was shown and the new position forward
    /// and lets it decay, so corrections do not show as jumps. Corrections too large
    /// to smooth are dropped at once.
    /// </summary>
    private void Smooth(double elapsed, double scale, ref PreciseVec2 position, ref double angle, Vec2D velocity, double angularVelocity)
    {
        // With no time elapsed the last shown pose is repeated unchanged.
        if (_hasShown && elapsed == 0)
        {
            position = _shownPosition;
            angle = _shownAngle;
            return;
        }
        if (_hasShown && elapsed > 0)
        {
            // The correction is the shown pose advanced by the mean of the old and new velocities,
            // minus the new pose.
            Vec2D correction = _shownPosition - position + (_shownVelocity + velocity) * (0.5 * elapsed);
            double turn = Angles.WrapPi(_shownAngle + (_shownAngularVelocity + angularVelocity) * (0.5 * elapsed) - angle);
            bool rejoining = !double.IsNaN(_rejoinEaseLeft);
            // Beyond the limit, 40 m or the speed times 1 s (3.5 s while rejoining), times scale,
            // the correction is dropped and the vessel snaps; 100 m/s allows 100 m.
            double limit = Math.Max(MaxSmoothedCorrectionMetres,
                velocity.Length * (rejoining ? RejoinEaseLimitSeconds : MaxSmoothedCorrectionSeconds)) * scale;
            _lastCorrection = correction.Length;
            if (correction.Length > limit)
            {
                _offset = Vec2D.Zero;
                _angleOffset = 0;
                _rejoinEaseLeft = double.NaN;
            }
            else if (rejoining)
            {
                double size = correction.Length;
                // Rejoining decays with a 1 s time constant, but shrinks by at least the larger of
                // half the speed and 40 m per second.
                double kept = size * Math.Exp(-elapsed / (MaxSmoothedCorrectionSeconds * scale));
                double paceLimit = Math.Max(velocity.Length * 0.5, MaxSmoothedCorrectionMetres);
                kept = Math.Max(kept, size - paceLimit * elapsed);
                _offset = size > 0 ? correction * (kept / size) : Vec2D.Zero;
                _angleOffset = turn * Math.Exp(-elapsed / (MaxSmoothedCorrectionSeconds * scale));
                _rejoinEaseLeft -= elapsed / scale;
                // The rejoin ends when its time runs out or both offsets are small.
                if (_rejoinEaseLeft <= 0 || kept < SmallCorrectionMetres && Math.Abs(_angleOffset) < SmallCorrectionRadians)
                    _rejoinEaseLeft = double.NaN;
            }
            else
            {
                _offset = correction * Keep(elapsed, scale, correction.Length / scale, SmallCorrectionMetres, LargeCorrectionMetres);
                _angleOffset = turn * Keep(elapsed, scale, Math.Abs(turn), SmallCorrectionRadians, LargeCorrectionRadians);
            }
            position = position + _offset;
            angle = angle + _angleOffset;
        }
        // The new pose becomes the shown state for the next call.
        _hasShown = true;
        _shownPosition = position;
        _shownVelocity = velocity;
        _shownAngle = angle;
        _shownAngularVelocity = angularVelocity;
    }

    /// <summary>The share of a correction kept after the elapsed time; large corrections decay faster.</summary>
    private static double Keep(double elapsed, double scale, double size, double small, double large)
    {
        // The time constant runs from 0.25 s for small corrections to 0.12 s for large ones: 0.6 m
        // gives a largeness of about 0.47 and about 0.19 s.
        double largeness = Math.Clamp((size - small) / (large - small), 0, 1);
        double seconds = SmallSmoothingSeconds + (SmoothingSeconds - SmallSmoothingSeconds) * largeness;
        return Math.Exp(-elapsed / (seconds * scale));
    }

    private void Trace(Vessel v, double ownerNow, string path, Vessel? anchor)
    {
        // Writes nothing unless Tracing is set.
        if (!Tracing) return;
        double newest = _count > 0 ? Newest.Time : double.NaN;
        // Invariant culture keeps the decimal separators the same on every machine.
        LastTrace = string.Create(CultureInfo.InvariantCulture,
            $"{ownerNow:0.000},{v.Id},{path},{v.State.Position.X:0.00},{v.State.Position.Y:0.00},{v.State.Velocity.Length:0.0},{_offset.Length:0.00},{_lastCorrection:0.00},{_delay:0.000},{_count},{ownerNow - newest:0.000},{Newest.AnchorId ?? "-"},{(anchor is not null ? anchor.Id : "-")}");
        _lastPath = path;
    }
}
