using System;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Drives a ship from its present orbit to a Lagrange point or another craft:
/// plan the transfer, wait for the window, burn, coast, then match the
/// target's own velocity.
///
/// A Lagrange point is not an orbit around anything - it rides along the two
/// bodies it is balanced against. So "arrive" means two things: reach the
/// point's position, and end up sitting at rest on it. The end is therefore
/// judged on the ship's speed relative to the point as well as on distance.
/// </summary>
internal sealed class LagrangeNavigation
{
    internal const double ArrivalSpeed = 1.0;
    const double MatchedSpeed = 1.0;
    const double RematchSpeed = 10.0;
    internal const double RcsCruiseSpeed = 5.0;
    const double ReplanSeconds = 10.0;

    NavDestination? _destination;
    string _pilotId;
    GravityParameters _gravity;
    /// <summary>
    /// Negative infinity makes the first attempt and the first prediction due at once.
    /// </summary>
    double _lastAttempt = double.NegativeInfinity;
    double _lastPrediction = double.NegativeInfinity;
    /// <summary>
    /// NaN means the ship is not on a transfer.
    /// </summary>
    double _transferArrival = double.NaN;

    LagrangeRoute _route;
    // Each burn is committed once it is started: the burn holds a direction,
    // re-aimed only when the remaining error is large, until its remaining
    // delta-v is spent.
    bool _burnStarted, _burnComplete;
    Vec2D _heldDirection;
    bool _approaching, _arrived;
    string _failure;
    long _pendingId;
    LagrangePlanMode _pendingMode;
    bool _pendingThrust;
    // Whether the ship, having arrived, has strayed far or fast enough from
    // the point that it must be brought back onto it.
    bool _holdDue;

    // Hysteresis latch for matching the point's velocity: set below
    // MatchedSpeed, cleared above RematchSpeed.
    bool _matched;

    // The held preparation burn for an orbit that must be entered or raised
    // before a transfer can be planned.
    PreparationBurn? _preparation;

    internal static string NounLabel(string noun) { return noun == "point" ? Loc.T("point") : Loc.T("target"); }

    internal LagrangeRoute Route => _route;
    internal bool BurnStarted => _burnStarted;
    internal bool Approaching => _approaching;
    internal bool Matched => _matched;
    internal bool Holding => _arrived && _holdDue;
    /// <summary>
    /// True once a transfer's arrival time is recorded: the ship is coasting
    /// toward the target.
    /// </summary>
    internal bool OnTransfer => !double.IsNaN(_transferArrival);
    internal LagrangeNavigation Copy() { return (LagrangeNavigation)MemberwiseClone(); }

    /// <summary>
    /// Everything the navigation state holds, so it can be saved and restored.
    /// </summary>
    internal readonly record struct Checkpoint(
        NavDestination? Destination, string PilotId, GravityParameters Gravity,
        LagrangeRoute Route, bool BurnStarted, bool BurnComplete,
        Vec2D HeldDirection, bool Approaching, bool Arrived,
        double LastAttempt, double LastPrediction, double TransferArrival, string Failure,
        bool HoldDue, bool Matched,
        PreparationBurn? Preparation = null);

    /// <summary>
    /// A burn that prepares the orbit, held with its phase, the body it is
    /// made around, its time, position and window.
    /// </summary>
    internal readonly record struct PreparationBurn(
        ManeuverPhase Phase, string PrimaryId, double Time, Vec2D Position, double WindowSeconds);

    internal Checkpoint Capture()
    {
        return new(_destination, _pilotId, _gravity, _route, _burnStarted, _burnComplete,
            _heldDirection, _approaching, _arrived, _lastAttempt, _lastPrediction,
            _transferArrival, _failure, _holdDue, _matched, _preparation);
    }

    internal static LagrangeNavigation Restore(Checkpoint saved)
    {
        return new LagrangeNavigation
        {
            _destination = saved.Destination, _pilotId = saved.PilotId, _gravity = saved.Gravity,
            _route = saved.Route, _burnStarted = saved.BurnStarted, _burnComplete = saved.BurnComplete,
            _heldDirection = saved.HeldDirection, _approaching = saved.Approaching, _arrived = saved.Arrived,
            _lastAttempt = saved.LastAttempt, _lastPrediction = saved.LastPrediction,
            _transferArrival = saved.TransferArrival, _failure = saved.Failure,
            _holdDue = saved.HoldDue, _matched = saved.Matched, _preparation = saved.Preparation,
        };
    }

    /// <summary>
    /// The short line of RCS advice the navigation panel can show while a
    /// Lagrange point is targeted: which way to thrust to close on it at
    /// cruising speed and come to rest there.
    /// </summary>
    internal static string RcsAdvice(WorldState world, ManeuverPlan plan)
    {
        var target = world.Navigation.LagrangeTarget;
        OrbitState relative;
        if (target == null || plan.ActiveVesselId == null) return "";
        var pilot = world.ById(plan.ActiveVesselId);
        // Returns empty text, not null, when there is no target, no active vessel or no relative
        // state.
        if (pilot == null || !target.TryRelativeState(world, pilot, out relative)) return "";

        var g = RcsGuide(world, target, relative);
        string text;
        switch (g.Cue)
        {
            case LagrangeRcsCue.Push:
                text = Loc.F("RCS: thrust toward the point until you close at about {0:0.0} m/s.", g.WantedClosing); break;
            case LagrangeRcsCue.Sideways:
                text = Loc.T("RCS: cancel the sideways drift so you head straight for the point."); break;
            case LagrangeRcsCue.Brake:
                text = Loc.F("RCS: thrust against the arrows to slow to about {0:0.0} m/s.", g.WantedClosing); break;
            case LagrangeRcsCue.Stop:
                text = Loc.F("RCS: thrust against the arrows until under {0:0} m/s.", ArrivalSpeed); break;
            default:
                text = Loc.F("Coast toward the point at about {0:0.0} m/s.", g.WantedClosing); break;
        }
        return text;
    }

    internal static LagrangeRcsGuide RcsGuide(WorldState world, LagrangeTarget target, OrbitState relative)
    {
        var destination = NavDestination.ToPoint(target);
        var arrival = destination.ArrivalRadius(world);
        var distance = relative.Position.Length;
        // At zero distance the radial is zero rather than a division by zero. Closing is then 0
        // and all motion counts as crossing.
        var radial = distance > 0 ? relative.Position / distance : Vec2D.Zero;
        var toward = -relative.Velocity;
        var closing = toward.Dot(radial);
        // Crossing is the part of the motion perpendicular to the radial.
        var crossing = (toward - radial * closing).Length;
        bool arrived = distance < arrival;

        // Cruising speed shrinks approaching the arrival radius, so the
        // cruise slows near the point.
        double period = System.Math.Clamp(destination.Period(world) * 0.01, 5.0, 120.0);
        // A 3600 s period gives a 36 s scale. With a 100 m arrival radius, cruise is 5 m/s beyond
        // about 230 m, 150/36 ≈ 4.2 m/s at 200 m, and reaches 0 at half the radius.
        double cruise = arrived ? 0.0 : System.Math.Min(RcsCruiseSpeed, (distance - arrival * 0.5) / period);
        // Tolerance is 30% of cruise with a 0.5 m/s floor. At 5 m/s cruise, Push is below 3.5 and
        // Brake above 6.5.
        double tolerance = System.Math.Max(0.5, cruise * 0.3);
        // The order sets priority: inside the radius it is always Stop, overspeed is braked before
        // sideways drift is fixed, and pushing comes last.
        var cue = arrived ? LagrangeRcsCue.Stop
            : closing > cruise + tolerance ? LagrangeRcsCue.Brake
            : crossing > tolerance ? LagrangeRcsCue.Sideways
            : closing < cruise - tolerance ? LagrangeRcsCue.Push
            : LagrangeRcsCue.Coast;
        // The last vector equals the radial at cruise speed plus the relative velocity.
        return new LagrangeRcsGuide(cue, closing, cruise, radial * cruise - toward);
    }

    /// <summary>
    /// The mission's next stop: the planned burn while it has not started,
    /// or, on a coast toward anything but a body, the moment the end-game
    /// match must begin. The chart gates time warp on this, the way it does
    /// on a planned manoeuvre, so a fast-forward cannot fly past the window.
    /// </summary>
    internal double? NextManeuverTime(Vessel pilot, double now)
    {
        // While the hold is due the next stop is now, so warp halts at once.
        if (Holding) return now;
        if (_approaching || _arrived || _route is not { } route) return null;
        if (route.Burn is { } burn)
        {
            // A burn already started schedules nothing further.
            if (!_burnStarted) return burn.Time;
        }
        else if (_destination is not { IsBody: true })
        {
            // Matching 100 m/s at 2 m/s² leads by 100 / 2 × 0.5 + 6 = 31 s before arrival. Body
            // destinations have no match, so they schedule nothing.
            return route.ArrivalTime - MatchLead(route.MatchDeltaVelocity.Length, Acceleration(pilot));
        }
        return null;
    }

    /// <summary>
    /// Seconds from now until the ship is predicted to enter the named body's
    /// sphere on its coast, nothing while no coasting route or entry still
    /// lies ahead. The chart steps the time rate down through the last warp
    /// step as this runs out, so the warp cannot carry the crossing unseen.
    /// </summary>
    internal double? SecondsUntilEntry(string bodyId, double now)
    {
        if (_route is not { } route || route.Burn is { Kind: LagrangeBurnKind.Departure }) return null;
        var path = route.CoastPath;
        int index = LagrangeRoute.SphereEntryIndex(path, bodyId);
        if (index < 0) return null;
        // The entry time is read from the sample before the entry index.
        double entryTime = path[index - 1].Time;
        // An entry already passed reports zero rather than a negative time.
        return entryTime >= now ? entryTime - now : 0.0;
    }

    internal ManeuverPlan Resolve(WorldState world, Vessel pilot, NavDestination destination, bool update, LagrangePlanWorker worker = null)
    {
        CelestialBody frame = destination.Frame(world);
        if (!VesselKindPolicy.IsControllable(pilot))
        {
            return Plan(pilot, frame, ManeuverPhase.TargetUnavailable,
                Loc.T("This craft cannot execute navigation burns."));
        }
        if (frame == null || !destination.TryRelativeState(world, pilot, out var relative))
        {
            return Plan(pilot, frame, ManeuverPhase.TargetUnavailable,
                destination.Point == null ? Loc.T("The target is no longer available.") : Loc.T("This pair no longer defines a Lagrange point."));
        }

        // A call without update works on a shallow copy, so resets and flags set by the preview
        // leave the held state alone. Reference fields such as the route are shared with the copy,
        // not duplicated.
        var state = update ? this : Copy();
        return state.Step(world, pilot, destination, frame, relative, update, worker);
    }

    ManeuverPlan Step(WorldState world, Vessel pilot, NavDestination destination, CelestialBody frame, OrbitState relative, bool update, LagrangePlanWorker worker)
    {
        double now = world.EvalTime;

        // A different destination, pilot or gravity, or a clock set back
        // before the route was planned, starts afresh.
        if (_destination != destination || _pilotId != pilot.Id || GravityChanged(world)
            || _route is { } alive && now < alive.PlannedAt - 1e-6)
        {
            Reset(destination, pilot.Id, world.Gravity);
        }

        var pilotBurning = ManeuverSystem.EnginesActive(pilot);
        var radius = destination.ArrivalRadius(world);
        var approachRadius = destination.ApproachRadius(world);
        var acceleration = Acceleration(pilot);
        double distance = relative.Position.Length;
        double speed = relative.Velocity.Length;

        // A delivered plan is taken before anything below reads the route. Engines lit while
        // waiting mark that plan stale.
        if (update) Collect(worker, pilotBurning, now);

        if (destination.IsVessel)
        {
            // A ship is docked with once close and slow enough; a point is
            // arrived at inside its arrival radius at rest.
            var target = destination.Vessel(world);
            // Docking readiness skips arrival and hold, and drops the route and any pending plan.
            if (ReadyToDock(pilot, target, distance, speed))
            {
                _approaching = true;
                EndTransfer();
                _pendingId = 0L;
                return Plan(pilot, frame, ManeuverPhase.FinalApproach);
            }
        }
        else if (destination.Point != null && distance < radius && speed < ArrivalSpeed)
        {
            _arrived = _approaching = true;
            EndTransfer();
            _pendingId = 0L;
        }

        if (_arrived)
        {
            // Hysteresis: the hold falls due once the ship strays beyond three
            // arrival radii or drifts faster than 2 m/s, and stays due until it
            // is back within one and a half radii and under 0.8 m/s.
            _holdDue = _holdDue ? !(distance < radius * 1.5 && speed < 0.8) : distance > radius * 3.0 || speed > 2.0;
            if (!_holdDue)
                return Plan(pilot, frame, ManeuverPhase.Arrived);
            return Approach(pilot, frame, relative, null, destination);
        }

        var pending = _route?.Burn;
        // A burn counts as ahead only while it is unstarted and still in the future. Once it is
        // flown, coming close does not cut over to the approach.
        bool burnAhead = pending != null && !_burnStarted && pending.Time > now;
        // Close to the target with no route, or with only a burn still ahead, the ship approaches
        // directly instead of flying the transfer.
        if (!_approaching && distance < approachRadius && (_route == null || burnAhead))
        {
            _approaching = true;
            _pendingId = 0L;
        }

        if (_approaching)
        {
            // The approach is abandoned only when coasting beyond six approach radii or 120 s of
            // travel at the current speed, whichever is larger. For example, 1000 m and 20 m/s
            // give 6000 m.
            if (distance > Math.Max(approachRadius * 6.0, speed * 120.0) && !pilotBurning)
            {
                _approaching = _matched = false;
                EndTransfer();
            }
            else
            {
                return Approach(pilot, frame, relative, null, destination);
            }
        }

        // With no transfer in hand, a ship not yet in a usable orbit first
        // gets the move that puts it in one.
        if (!OnTransfer && _route == null)
        {
            var preparation = PreparationMove(world, pilot, frame);
            if (preparation != null) { HoldPreparation(world, pilot, preparation.NextMove); return preparation; }
        }
        // A held preparation burn is cleared as soon as it is no longer the next move.
        _preparation = null;

        // A planned burn starts only when the engines light within its
        // window; a burn missed altogether drops the route.
        if ((_route?.Burn) is { } burn)
        {
            if (!_burnStarted && pilotBurning)
            {
                // Engines lit more than the window away from the planned time, early or late, void
                // the burn. A correction keeps the transfer and replans the coast; a departure
                // ends it.
                if (Math.Abs(now - burn.Time) > burn.WindowSeconds)
                {
                    DropRoute(burn.Kind == LagrangeBurnKind.Correction);
                }
                else
                {
                    _burnStarted = true;
                }
            }
            else if (!_burnStarted && now > burn.Time + burn.WindowSeconds)
            {
                DropRoute(burn.Kind == LagrangeBurnKind.Correction);
            }
        }
        else if (_route is { } onTransfer)
        {
            if (pilotBurning)
            {
                // Thrust close to the arrival is the start of the end-game
                // match; thrust earlier on the coast spoils the route.
                if (!destination.IsBody && now >= onTransfer.ArrivalTime - MatchLead(onTransfer.MatchDeltaVelocity.Length, acceleration) - Window(onTransfer))
                {
                    return BeginApproach(pilot, frame, relative, destination);
                }
                // Keeping the transfer makes the replan a coast plan for the same arrival.
                DropRoute(true);
            }
            else if (now > onTransfer.ArrivalTime + Window(onTransfer))
            {
                // The arrival window has passed without a match: the
                // transfer is over.
                EndTransfer();
            }
        }

        if (_route == null)
        {
            if (pilotBurning)
                return Plan(pilot, frame, ManeuverPhase.Planning, Loc.T("Cut thrust to calculate the next maneuver."));
            // At most one job is outstanding, and attempts are spaced by ReplanSeconds, 10 s.
            if (update && _pendingId == 0L && now - _lastAttempt >= ReplanSeconds)
            {
                _lastAttempt = _lastPrediction = now;
                // On a transfer the coast is replanned; otherwise a departure
                // is looked for.
                var mode = OnTransfer ? LagrangePlanMode.Coast : LagrangePlanMode.Departure;
                Request(world, pilot, destination, mode, _transferArrival, worker);
            }
            // This is checked again because a request made without a worker adopts its result
            // synchronously.
            if (_route == null)
                return _pendingId != 0L || _failure == null
                    ? Plan(pilot, frame, ManeuverPhase.Planning)
                    : Unreachable(world, pilot, frame, destination);
        }

        if (_route.Burn is { } flown)
        {
            var phase = flown.Kind == LagrangeBurnKind.Departure
                ? ManeuverPhase.TransferBurn
                : ManeuverPhase.CorrectApproach;
            if (!_burnStarted)
            {
                return Plan(pilot, frame, phase, _route.Note, flown.DeltaVelocity, flown.DeltaVelocity.Length);
            }
            if (!_burnComplete)
            {
                // The route's expected velocity is compared with the ship's absolute velocity,
                // which is the primary's velocity at now plus the ship's own state velocity. The
                // difference is the delta-v still to fly.
                var expected = _route.ExpectedVelocity(now) - (pilot.PrimaryBody.StateAtTime(now, world.BodyMotion).Velocity + pilot.State.Velocity);
                // Floor plus a share of the burn's own size: the held
                // direction is re-aimed only while the remaining error is
                // significant.
                double tolerance = Math.Max(1.0, flown.DeltaVelocity.Length * 0.03);
                // A zero held direction means nothing is aimed yet, so the first pass always takes
                // an aim.
                if (expected.Length > tolerance || _heldDirection.Equals(Vec2D.Zero)) _heldDirection = expected.Normalized();
                // Remaining is measured along the held direction, so it reaches zero or goes
                // negative once that component is delivered, even if a small sideways error is
                // left.
                double remaining = expected.Dot(_heldDirection);
                // Once the window has closed with the engines off, the burn counts as complete
                // even with delta-v left, so an idle ship moves on to the coast.
                if (remaining > 0.05 && (pilotBurning || now <= flown.Time + flown.WindowSeconds))
                {
                    return Plan(pilot, frame, phase, null, _heldDirection * remaining, remaining);
                }
                _burnComplete = true;
            }
            if (pilotBurning)
            {
                return Plan(pilot, frame, phase, Loc.T("Burn complete: cut the engines."), null, 0.0);
            }
            // The burn is done: the ship is now coasting the transfer.
            _transferArrival = _route.ArrivalTime;
            ClearRoute();
            if (update)
            {
                // The coast is worth a fresh look now the old route's
                // impulses are spent.
                _lastAttempt = _lastPrediction = now;
                Request(world, pilot, destination, LagrangePlanMode.Coast, _transferArrival, worker);
            }
            // Without a worker the request above adopts its result at once, so a route may already
            // be in hand here.
            if (_route == null)
                return Plan(pilot, frame, ManeuverPhase.Planning);
            if (_route.Burn is { } next)
                return Plan(pilot, frame, ManeuverPhase.CorrectApproach, _route.Note, next.DeltaVelocity, next.DeltaVelocity.Length);
        }

        // Predictions come at least five seconds apart, and otherwise every tenth of the time
        // left. At 2000 s before arrival they are 200 s apart; inside 50 s they are 5 s apart.
        if (update && _pendingId == 0L && now - _lastPrediction >= Math.Max(5.0, (_route.ArrivalTime - now) * 0.1))
        {
            _lastPrediction = now;
            Request(world, pilot, destination, LagrangePlanMode.Coast, _route.ArrivalTime, worker);
            // A synchronous prediction may deliver a route with a correction burn, which is shown
            // at once.
            if (_route.Burn is { } drifted)
                return Plan(pilot, frame, ManeuverPhase.CorrectApproach, _route.Note, drifted.DeltaVelocity, drifted.DeltaVelocity.Length);
        }

        if (destination.IsBody)
        {
            return Plan(pilot, frame, ManeuverPhase.Encounter, _route.Note);
        }

        var match = _route.MatchDeltaVelocity;
        if (now >= _route.ArrivalTime - MatchLead(match.Length, acceleration))
        {
            return BeginApproach(pilot, frame, relative, destination);
        }

        return Plan(pilot, frame, ManeuverPhase.MatchVelocity, _route.Note, match, match.Length);
    }

    void Request(WorldState world, Vessel pilot, NavDestination destination, LagrangePlanMode mode, double arrival, LagrangePlanWorker worker)
    {
        var capture = destination.CorrectionThreshold(world);
        double period = destination.Period(world);
        // The step is 5% of the destination's period, clamped to 30-1800 s. A 3600 s period gives
        // 180 s, a non-finite period gives 30 s, and 100000 s gives 1800 s.
        double step = Math.Clamp(double.IsFinite(period) ? period * 0.05 : 30.0, 30.0, 1800.0);
        // Without a worker the id is 0, the same value that marks nothing pending, so a
        // synchronous plan never leaves a job outstanding.
        long id = worker == null ? 0L : worker.NextId();
        LagrangePlanRequest request;
        try { request = LagrangePlanRequest.Capture(id, world, pilot, destination, mode, arrival, capture, step); }
        catch (InvalidOperationException)
        {
            // A capture that throws records the failure and leaves nothing pending. The next
            // attempt waits the usual replan interval.
            _failure = Loc.T("Route planning needs N-body gravity and a target in this system.");
            return;
        }
        // Mode and thrust flag belong to the new job. Adopt reads the mode to decide what the
        // result may replace.
        _pendingMode = mode;
        _pendingThrust = false;
        if (worker == null)
        {
            Adopt(LagrangeRoutePlanner.Run(request), world.EvalTime);
            return;
        }
        _pendingId = id;
        worker.Submit(request);
        // Collecting at once picks up a job the worker has already finished.
        Collect(worker, false, world.EvalTime);
    }

    void Collect(LagrangePlanWorker worker, bool engines, double now)
    {
        if (_pendingId == 0L || worker == null) return;
        // Thrust while a plan is computed changes the state it was planned from, so the result is
        // discarded when it arrives.
        if (engines) _pendingThrust = true;
        if (!worker.TryTake(_pendingId, out var result))
        {
            // A job the worker no longer knows answers nothing: forget it
            // rather than hold the navigation silent, and allow the next
            // attempt at once.
            if (!worker.Knows(_pendingId)) { _pendingId = 0L; _lastAttempt = double.NegativeInfinity; }
            return;
        }
        // The id is cleared before the thrust check, so a stale result is consumed rather than
        // collected again.
        _pendingId = 0L;
        if (_pendingThrust)
        {
            _pendingThrust = false;
            // The replan is still owed once the thrust is gone: forgetting
            // the attempt schedules the next one rather than parking forever.
            _lastAttempt = double.NegativeInfinity;
            return;
        }
        Adopt(result, now);
    }

    /// <summary>
    /// Takes a delivered plan. A route replaces the held one; a failure is
    /// kept only while no route is held.
    /// </summary>
    void Adopt(LagrangePlanResult result, double now)
    {
        // Committed to riding it in: nothing deferred may replace it.
        if (_approaching || _arrived) return;
        // Already on a transfer: a departure plan may not replace it.
        if (_pendingMode == LagrangePlanMode.Departure && OnTransfer) return;
        if (result.Route is { } route)
        {
            ClearRoute();
            _route = route;
            // Only a coast plan sets the transfer arrival. After a departure plan the ship is not
            // on a transfer until its burn is flown.
            if (_pendingMode == LagrangePlanMode.Coast) _transferArrival = route.ArrivalTime;
            _failure = null;
        }
        else if (_route == null)
        {
            _failure = result.Failure;
        }
    }

    /// <summary>
    /// The move that makes a transfer plannable at all: launching from the
    /// surface or out of the atmosphere, building up speed for an orbit, or
    /// raising a periapsis that dips into the body. Null when the orbit is
    /// already usable.
    /// </summary>
    static ManeuverPlan PreparationMove(WorldState world, Vessel pilot, CelestialBody frame)
    {
        var primary = pilot.PrimaryBody;
        if (NavigationTargetPolicy.IsStationaryOnSurface(world, pilot)
            || NavigationTargetPolicy.IsInsideAtmosphere(pilot))
        {
            return Plan(pilot, frame, ManeuverPhase.EstablishOrbit,
                Loc.F("Launch into a stable orbit around {0} first.", primary.DisplayName));
        }
        var path = OrbitSolver.FromStateVector(pilot.State.Position, pilot.State.Velocity, world.EffectiveMu(primary));
        if (path == null || !path.IsDrawable)
        {
            return Plan(pilot, frame, ManeuverPhase.EstablishOrbit,
                Loc.F("Build up speed for a stable orbit around {0}.", primary.DisplayName));
        }
        // For a low elliptic orbit not yet falling, the advice is prograde at apoapsis, shown
        // along the velocity. Already falling, it uses the stabilizing delta-v now.
        if (path.PeriapsisRadius < primary.MinSafeManeuverRadius && path.IsElliptic)
        {
            var raise = ManeuverSystem.StabilizingDeltaV(pilot, path, world.EffectiveMu(primary));
            if (!ManeuverSystem.FallingTowardPeriapsis(pilot))
            {
                return Plan(pilot, frame, ManeuverPhase.StabilizeOrbit,
                    Loc.T("The orbit dips into the surface or atmosphere. Burn prograde at apoapsis to raise periapsis."),
                    pilot.State.Velocity, null);
            }
            return Plan(pilot, frame, ManeuverPhase.StabilizeOrbit,
                Loc.T("The orbit dips into the surface or atmosphere, and the craft is already falling toward it. Burn toward MANEUVER now to raise periapsis."),
                raise, null);
        }
        // Only an open path reaches this check, since every low elliptic orbit returned above.
        if (path.PeriapsisRadius < primary.MinSafeManeuverRadius && ManeuverSystem.FallingTowardPeriapsis(pilot))
        {
            // An open path falling into the body: burn along the lifting
            // vector until the periapsis clears the floor.
            return Plan(pilot, frame, ManeuverPhase.CorrectApproach,
                Loc.F("This path hits {0}. Burn toward MANEUVER to raise the closest approach.", primary.DisplayName),
                ManeuverSystem.LiftingDeltaV(pilot, world.EffectiveMu(primary)), null);
        }
        return null;
    }

    /// <summary>
    /// No transfer was found for the current orbit. When the ship is on an
    /// escape path around a body that is not within the target's frame,
    /// entering orbit about that body is the one move that can help, and it is
    /// named; otherwise the failure is reported.
    /// </summary>
    ManeuverPlan Unreachable(WorldState world, Vessel pilot, CelestialBody frame, NavDestination destination)
    {
        var primary = pilot.PrimaryBody;
        var path = OrbitSolver.FromStateVector(pilot.State.Position, pilot.State.Velocity, world.EffectiveMu(primary));
        // Orbit-entry advice is given only on an escape path around a body with a parent that lies
        // outside the target's frame.
        if (path != null && !path.IsElliptic && primary.Parent != null && !LagrangeRoutePlanner.IsWithin(frame, primary))
        {
            // Retrograde at periapsis turns the escape path into an ellipse.
            HoldPreparation(world, pilot, ManeuverPhase.EnterOrbit);
            return Plan(pilot, frame, ManeuverPhase.EnterOrbit,
                Loc.F("No transfer from this escape path. Burn retrograde at periapsis to enter orbit around {0}, then plan again.",
                    primary.DisplayName),
                -pilot.State.Velocity, null);
        }
        _preparation = null;
        return Plan(pilot, frame, ManeuverPhase.NoRoute, _failure != null
            ? _failure + Loc.T(" Change the orbit to try again.")
            : Loc.F("No transfer to this {0} was found. Change the orbit to try again.",
                NounLabel(destination.Noun)));
    }

    ManeuverPlan Approach(Vessel pilot, CelestialBody frame, OrbitState relative, string warning, NavDestination destination)
    {
        // A ship rendezvous steers by the rendezvous guidance burn vector; a
        // point is approached by matching its velocity.
        if (destination.IsVessel)
        {
            var burnVector = RendezvousGuidance.BurnVector(relative.Position, -relative.Velocity);
            return Plan(pilot, frame, ManeuverPhase.MatchVelocity, warning,
                burnVector, burnVector.Length);
        }

        double speed = relative.Velocity.Length;
        // Once under 1 m/s the ship counts as matched, and it stays so until it exceeds 10 m/s, so
        // small drift does not flip the phase back.
        if (_matched && speed > RematchSpeed) _matched = false;
        else if (!_matched && speed < MatchedSpeed) _matched = true;
        if (!_matched) return Plan(pilot, frame, ManeuverPhase.MatchVelocity, warning, relative.Velocity, speed);
        return Plan(pilot, frame, ManeuverPhase.FinalApproach, warning);
    }

    ManeuverPlan BeginApproach(Vessel pilot, CelestialBody frame, OrbitState relative, NavDestination destination)
    {
        _approaching = true;
        // A pending plan is of no further use once the approach begins.
        _pendingId = 0;
        return Approach(pilot, frame, relative, null, destination);
    }

    static bool ReadyToDock(Vessel pilot, Vessel target, double distance, double speed)
    {
        // Docking needs the same primary body, a distance within 10 km and a speed of at most 25
        // m/s.
        return target != null && ReferenceEquals(target.PrimaryBody, pilot.PrimaryBody)
            && distance <= 1.0e4 && speed <= 25.0;
    }

    /// <summary>
    /// The point's approach and arrival radii, named so the chart can gate
    /// warp against the same conditions navigation uses.
    /// </summary>
    internal static double ProximityRadius(WorldState world, LagrangeTarget target) => NavDestination.ToPoint(target).ApproachRadius(world);
    internal static double ArrivalRadiusFor(WorldState world, LagrangeTarget target) => NavDestination.ToPoint(target).ArrivalRadius(world);

    /// <summary>
    /// This leaves the burn flags and held direction as they are.
    /// </summary>
    void EndTransfer()
    {
        _route = null;
        _transferArrival = double.NaN;
    }

    /// <summary>
    /// This leaves the transfer arrival as it is.
    /// </summary>
    void ClearRoute()
    {
        _route = null;
        _burnStarted = _burnComplete = false;
        _heldDirection = Vec2D.Zero;
    }

    /// <summary>
    /// Drops the held route and schedules a replan at once. Keeping the
    /// transfer records the route's arrival, so the replan is for the coast.
    /// </summary>
    void DropRoute(bool keepTransfer)
    {
        if (!keepTransfer)
            _transferArrival = double.NaN;
        else if (_route != null && double.IsNaN(_transferArrival))
            _transferArrival = _route.ArrivalTime;
        ClearRoute();
        // Negative infinity makes the replan due on the next update. Clearing the id forgets any
        // job in flight.
        _lastAttempt = double.NegativeInfinity;
        _pendingId = 0L;
    }

    /// <summary>
    /// Starts afresh for a new destination, pilot or gravity: the route, the
    /// approach state and any pending plan are dropped.
    /// </summary>
    void Reset(NavDestination destination, string pilotId, GravityParameters gravity)
    {
        _destination = destination;
        _pilotId = pilotId;
        _gravity = gravity;
        ClearRoute();
        _approaching = _arrived = _holdDue = _matched = false;
        _lastAttempt = _lastPrediction = double.NegativeInfinity;
        _transferArrival = double.NaN;
        _failure = null; _pendingId = 0L; _pendingThrust = false;
    }

    /// <summary>
    /// How long around its arrival a transfer can still yield: five per cent
    /// of the transfer, floored at five seconds.
    /// </summary>
    static double Window(LagrangeRoute route) => Math.Max(5.0, (route.ArrivalTime - route.PlannedAt) * 0.05);

    /// <summary>
    /// The end of the window after its arrival in which a route may still
    /// yield.
    /// </summary>
    internal static double MatchWindowEnd(LagrangeRoute route) => route.ArrivalTime + Window(route);

    internal PreparationBurn? Preparation => _preparation;

    /// <summary>
    /// Holds the burn that enters or raises the orbit - at periapsis or
    /// apoapsis - so the chart can stop at it, keeping a burn already held
    /// for the same phase and body until its window has passed.
    /// </summary>
    void HoldPreparation(WorldState world, Vessel pilot, ManeuverPhase phase)
    {
        double now = world.EvalTime;
        var held = _preparation;
        // The same phase and body within the window keep the held burn, so its time does not move
        // on every update.
        if (held is { } burn && burn.Phase == phase && burn.PrimaryId == pilot.PrimaryBody.Id
            && now <= burn.Time + burn.WindowSeconds) return;
        _preparation = null;
        // Other phases hold nothing, and the preparation stays cleared.
        if (phase != ManeuverPhase.EnterOrbit && phase != ManeuverPhase.StabilizeOrbit) return;
        // A ship already falling toward periapsis is steered at once rather
        // than held for apoapsis.
        if (phase == ManeuverPhase.StabilizeOrbit && ManeuverSystem.FallingTowardPeriapsis(pilot)) return;
        var orbit = OrbitSolver.FromStateVector(pilot.State.Position, pilot.State.Velocity,
            world.EffectiveMu(pilot.PrimaryBody));
        if (orbit == null || !orbit.IsDrawable) return;
        bool raising = phase == ManeuverPhase.StabilizeOrbit;
        // An open orbit has no apoapsis to burn at.
        if (raising && !orbit.IsElliptic) return;
        var point = raising ? OrbitSolver.ApoapsisPoint(orbit) : OrbitSolver.PeriapsisPoint(orbit);
        if (point == null) return;
        // A true anomaly of π is apoapsis and 0 is periapsis.
        double warp = OrbitSolver.TimeForwardFromTheta(orbit, orbit.TrueAnomalyAtEpoch,
            raising ? Math.PI : 0.0);
        if (!double.IsFinite(warp)) return;
        _preparation = new PreparationBurn(phase, pilot.PrimaryBody.Id, now + warp,
            point.Value, ManeuverProtectionWindow.ForOrbit(orbit, 1.0));
    }

    /// <summary>
    /// How long before arrival the match burn must begin: half the burn's
    /// duration at the craft's acceleration plus six seconds, or nothing for
    /// a craft without thrust.
    /// </summary>
    internal static double MatchLead(double deltaV, double acceleration)
        => acceleration > 1.0e-6 ? deltaV / acceleration * 0.5 + 6.0 : 0.0;

    /// <summary>
    /// Mass is floored at 1 kg so the division never fails. For example, 20000 N on 10000 kg gives
    /// 2 m/s².
    /// </summary>
    static double Acceleration(Vessel pilot) => pilot.ThrustNewtons / Math.Max(1.0, VesselFuel.LiveMass(pilot));

    bool GravityChanged(WorldState world)
    {
        var current = world.Gravity;
        if (_gravity == current) return false;
        // A changed value that leaves every body's strength the same is
        // adopted; a change in any strength drops the held route.
        foreach (var body in world.SolarSystem.Bodies)
            if (_gravity.Mu(body) != current.Mu(body)) return true;
        // Adopting the new value stops the per-body comparison from running again until the
        // gravity changes.
        _gravity = current;
        return false;
    }

    /// <summary>
    /// Builds the plan the navigation panel shows, its status following the
    /// phase. A zero direction is reported as none.
    /// </summary>
    static ManeuverPlan Plan(Vessel pilot, CelestialBody frame, ManeuverPhase phase, string warning = null,
        Vec2D? direction = null, double? remaining = null)
    {
        var status = phase switch
        {
            ManeuverPhase.TargetUnavailable => ManeuverPlanStatus.TargetUnavailable,
            ManeuverPhase.NoRoute => ManeuverPlanStatus.NoRoute,
            ManeuverPhase.Planning => ManeuverPlanStatus.Planning,
            ManeuverPhase.Arrived => ManeuverPlanStatus.Arrived,
            _ => ManeuverPlanStatus.Ready,
        };
        Vec2D? directive = (!direction.HasValue || direction.Value.LengthSquared <= 0) ? null : direction.Value;
        return new ManeuverPlan(
            pilot.Id, null, null, frame, Array.Empty<ManeuverStep>(), phase, status, warning,
            directive, default(BurnObjective), remaining, null, false, null, null, null, false);
    }
}
