/*
 * Runs the per-frame drawing of a remote vessel. StepCanopies advances its parachute canopies
 * under gravity. Apply advances the owner clock tracker by the owner time elapsed, then chooses a
 * path: the conic with smoothing while on rails, the held newest record once playback has reached
 * a rest, or playback behind an adaptive lag. Playback projects ahead by a share scaled for ground
 * clearance and history confidence, and can follow an anchor vessel. The result is smoothed,
 * pushed out of the surface, checked for jumps and traced.
 */
using System;
using System.Numerics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class RemoteMotion
{
    /// <summary>
    /// Steps the moving canopies of a remote vessel's parachutes under gravity.
    /// </summary>
    public static void StepCanopies(WorldState world, Vessel v, double simDt)
    {
        // No step when the time is not positive, the vessel is a ghost, or it has no moving
        // canopies.
        if (simDt <= 0 || v.Ghost || !ParachuteDynamics.HasMovingCanopies(v)) return;
        var gravity = PoweredFlightIntegrator.GravityApplies(world, v)
            ? Gravity.AccelerationAtPoint(v.State.Position, world.EffectiveMu(v.PrimaryBody), v.PrimaryBody.Radius)
            : Vec2D.Zero;
        Vec2D unassigned = Vec2D.Zero; double torque = 0;
        // The step is capped at 0.1 s, and the mass is taken as at least 1.
        ParachuteDynamics.Accumulate(
            world, v, Math.Min(simDt, 0.1), gravity, Math.Max(1, v.Mass), 1.0,
            ref unassigned, ref torque);
    }

    /// <summary>
    /// Draws the vessel for this frame: on its conic, at rest, or from its playback
    /// history, optionally relative to an anchor vessel.
    /// </summary>
    public void Apply(Vessel v, double ownerNow, double localNow, double rate,
        Func<string, Vessel?>? resolveAnchor = null, WorldState? world = null, double leadSeconds = 0)
    {
        // The lag ceiling is 0.5 s plus the presentation lead clamped to 0..1 s.
        _delayCeiling = MaxInterpolationDelaySeconds + Math.Clamp(leadSeconds, 0.0, MaxPresentationLeadSeconds);
        // Clearing the owner clocks marks the vessel as not drawn by the owner clock this frame.
        _ownerPlaybackClock = double.NaN;
        _ownerDrawnClock = double.NaN;
        double simScale = Math.Max(rate, 1.0);
        // Owner seconds since the last Apply, clamped to 0..0.5 × scale and zero on the first
        // call; at rate 4 a 3 s step becomes 2.
        double simDt = double.IsNaN(_lastApplied) ? 0 : Math.Clamp(ownerNow - _lastApplied, 0, 0.5 * simScale);
        _lastApplied = ownerNow;
        VesselState state = v.State;
        // Dividing by the scale gives the real seconds the tracker expects.
        TrackOwnerClock(simDt / simScale);
        // ── rails: the vessel is travelling on its own conic ───────────────────
        RailsState? rails = Rails;
        if (rails is not null)
        {
            // Moving parts are sampled 0.1 s × scale behind owner time.
            MovingParts.Sample(v, ownerNow - InterpolationDelaySeconds * simScale, simDt);
            VesselWire.EvaluateRails(v, rails, ownerNow);
            // Above 10× warp the conic is drawn without smoothing.
            if (simScale > 10.0) { ForgetShown(); Trace(v, ownerNow, "rails", null); return; }
            // With nothing shown, or after a non-playback draw whose offset has decayed, the shown
            // state is dropped and the conic is drawn unsmoothed; a live offset or a playback pose
            // is eased from instead.
            if (!_hasShown || !_drawnByPlayback && _offset.LengthSquared <= 1e-8 && Math.Abs(_angleOffset) <= 1e-8) ForgetShown();
            PreciseVec2 railsPosition = state.PrecisePosition;
            double railsAngle = state.Angle;
            Smooth(simDt, simScale, ref railsPosition, ref railsAngle, state.Velocity, state.AngularVelocity);
            state.PrecisePosition = railsPosition;
            state.Angle = railsAngle;
            rails.PositionSignature = railsPosition;
            rails.AngleSignature = railsAngle;
            _drawnByPlayback = false;
            // Playback resumes later with a freshly measured lag.
            _resumeDelayPending = true;
            Trace(v, ownerNow, "rails", null);
            return;
        }
        if (_count == 0)
        {
            // An empty history keeps the state carried by OnNewClock until the first arrival.
            if (!_carriedShown) ForgetShown();
            Trace(v, ownerNow, "none", null);
            return;
        }
        _carriedShown = false;
        if (Resting)
        {
            // At rest the newest record is held, unless playback has not yet reached the rest.
            if (!_drawnByPlayback || double.IsNaN(_simDelay) || !(ownerNow - _simDelay < _restSince))
            {
                MovingParts.Sample(v, ownerNow - InterpolationDelaySeconds * simScale, simDt);
                PreciseVec2 restingPosition = Newest.Position;
                double restingAngle = Newest.Angle;
                Smooth(simDt, simScale, ref restingPosition, ref restingAngle, Vec2D.Zero, 0);
                state.PrecisePosition = restingPosition;
                state.Velocity = Vec2D.Zero;
                state.Angle = restingAngle;
                state.AngularVelocity = 0;
                Trace(v, ownerNow, "resting", null);
                return;
            }
        }
        // ── playback ───────────────────────────────────────────────────────────
        PreciseVec2 before = _lastDrawnPosition;
        bool wasDrawn = _drawnByPlayback;
        UpdateDelay(ownerNow, simScale, simDt);
        double delayBy = _delay * simScale;
        // The simulated lag follows lag × scale with a 0.3 s time constant, and takes it at once
        // when unset or for a local controllable vessel.
        _simDelay = double.IsNaN(_simDelay) || !v.Remote && VesselKindPolicy.IsControllable(v)
            ? delayBy
            : _simDelay + (delayBy - _simDelay) * (1 - Math.Exp(-(simDt / simScale) / DelayRescaleSeconds));
        double playTime = ownerNow - _simDelay;
        // A predicted piece never plays before its split.
        if (_fromPrediction && playTime < _splitTime) playTime = _splitTime;
        MovingParts.Sample(v, playTime, simDt);
        double share = ProjectionShare(v, world);
        _turnChangeShare = ClearShare(v, world);
        // Projection covers the lag times share times confidence: a 0.2 s lag with share 0.5 and
        // confidence 1 projects 0.1 s.
        double ahead = (ownerNow - playTime) * share * RecordConfidence(v, world, share);
        double target = playTime + ahead;
        PreciseVec2 position;
        Vec2D velocity;
        double angle;
        double angularVelocity;
        if (target > Newest.Time) DeadReckon(target - Newest.Time, share, out position, out velocity, out angle, out angularVelocity);
        else Playback(target, simScale, out position, out velocity, out angle, out angularVelocity);
        string path = target >= Newest.Time ? "extrapolate" : "interpolate";
        Vessel? anchor = null;
        if (Newest.AnchorId is { } anchorId && resolveAnchor is not null)
        {
            Vessel? candidate = resolveAnchor(anchorId);
            // An anchor is used only if it resolves, is not a ghost, shares the body, is asleep or
            // on rails, and the history supports it.
            if (candidate is not null && !candidate.Ghost && SameBody(candidate.PrimaryBody, v.PrimaryBody)
                && (candidate.Sleeping || candidate.Rails is not null)
                && AnchoredPlayback(playTime, simScale, out Vec2D rel, out Vec2D relVel))
            {
                // The offset is projected by the same amount as the free pose.
                rel += relVel * ahead;
                position = candidate.State.PrecisePosition + rel;
                velocity = candidate.State.Velocity + relVel;
                anchor = candidate;
                path = "anchored";
            }
            else
            {
                // The free pose stands, and the path notes the lost anchor.
                path += "/anchor-lost";
            }
        }
        Smooth(simDt, simScale, ref position, ref angle, velocity, angularVelocity);
        state.PrecisePosition = position;
        state.Velocity = velocity;
        state.Angle = angle;
        state.AngularVelocity = angularVelocity;
        if (world is not null)
        {
            // Keep the drawn vessel out of the surface and stop the shown motion into it.
            Vec2D push = SurfaceContactResolver.PlaybackSurfaceCorrection(world, v);
            if (push.LengthSquared > 0)
            {
                // The push moves the shown pose and the offset with it, and removes any shown
                // velocity into the surface.
                state.MoveBy(push);
                _shownPosition = state.PrecisePosition;
                _offset += push;
                Vec2D normal = push.Normalized();
                double into = _shownVelocity.Dot(normal);
                if (into < 0) _shownVelocity -= normal * into;
            }
        }
        if (wasDrawn && JumpDebug is not null && simDt > 0)
        {
            double jump = (state.PrecisePosition - before).Length;
            double travel = state.Velocity.Length * simDt;
            // A jump counts when it exceeds the frame's travel by more than 2 m.
            if (jump > travel + JumpDebugMetres)
            {
                JumpDebug($"REMOTE JUMP {v.Id} {jump:0.00} m in one frame (travel explains {travel:0.00} m) "
                    + $"path={path} correction={_lastCorrection:0.00} t={ownerNow:0.00}");
            }
        }
        // Recorded so the next frame can smooth from it and measure jumps.
        _drawnByPlayback = true;
        _lastDrawnPosition = state.PrecisePosition;
        Trace(v, ownerNow, path, anchor);
    }
}
