using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// The thing the autopilot is driving at: a <see cref="LagrangeTarget"/>, another vessel or a
/// celestial body. <see cref="For"/> names a vessel or a body only under the N-body gravity model;
/// a Lagrange point is accepted under any model.
/// </summary>
internal readonly record struct NavDestination(
    LagrangeTarget Point, string VesselId, string BodyId = null)
{
    /// <summary>How far behind a target vessel the destination is held, and the arrival radius of
    /// any destination that is not a Lagrange point.</summary>
    internal const double StandoffMeters = 1_000;

    /// <summary>
    /// This multiplier of the arrival radius sets the non-body correction threshold.
    /// </summary>
    private const double CorrectionRadii = 5;

    internal static NavDestination ToPoint(LagrangeTarget point) => new(point, null, null);
    internal static NavDestination ToVessel(string vesselId) => new(null, vesselId, null);
    internal static NavDestination ToBody(string bodyId) => new(null, null, bodyId);
    internal bool IsVessel => VesselId != null;
    internal bool IsBody => BodyId != null;
    internal string Noun => Point is null ? "target" : "point";

    /// <summary>The destination recorded by the autopilot, or <c>null</c> when it flies to none.</summary>
    internal static NavDestination? For(WorldState world, PilotNavigationState navigation, Vessel pilot)
    {
        // A Lagrangian target is a place in inertial space, so it exists under the patched conic
        // just as well as under the N-body solar system.
        LagrangeTarget point = navigation.LagrangeTarget;
        // A Lagrange point takes precedence over any target vessel or body recorded alongside it.
        if (point is not null)
            return ToPoint(point);
        // Another vessel or body is only piloted to under the N-body model.
        if (world.GravityModel != GravityModel.NBody || pilot is null)
            return null;
        string vesselId = navigation.TargetVesselId;
        // The vessel id is checked before the body id. An unusable vessel target returns null
        // without falling back to the body.
        if (vesselId != null)
        {
            Vessel target = world.ById(vesselId);
            return target != null && Flies(world, pilot, target) ? ToVessel(vesselId) : null;
        }
        string bodyId = navigation.TargetBodyId;
        if (bodyId != null)
        {
            CelestialBody target = world.SolarSystem.TryById(bodyId);
            return target != null && Reaches(world, pilot, target) ? ToBody(bodyId) : null;
        }
        return null;
    }

    /// <summary>A body is flown to only when it has a parent, is not a barycenter, has a finite
    /// positive sphere of influence, the pilot's primary is not within it, and the pilot is not in
    /// interstellar flight.</summary>
    private static bool Reaches(WorldState world, Vessel pilot, CelestialBody body) =>
        body.Parent != null && !body.IsBarycenter && body.SoiRadius > 0 &&
        double.IsFinite(body.SoiRadius) &&
        !LagrangeRoutePlanner.IsWithin(pilot.PrimaryBody, body) &&
        !world.Galaxy.IsInterstellar(pilot.Id);

    /// <summary>Pilots another vessel only when it is not the pilot itself, neither of its sleep
    /// states is set, and neither craft is in interstellar flight.</summary>
    private static bool Flies(WorldState world, Vessel pilot, Vessel target) =>
        !ReferenceEquals(target, pilot) &&
        !target.Sleeping && !target.SleepingOnVessel &&
        !world.Galaxy.IsInterstellar(pilot.Id) && !world.Galaxy.IsInterstellar(target.Id);

    internal Vessel Vessel(WorldState world) => VesselId is null ? null : world.ById(VesselId);
    internal CelestialBody Body(WorldState world) => BodyId is null ? null : world.SolarSystem.TryById(BodyId);

    /// <summary>The body the destination hangs on: the Lagrange point's own frame, the body itself,
    /// or the target vessel's primary body.</summary>
    internal CelestialBody Frame(WorldState world)
    {
        if (Point is LagrangeTarget lagrangeTarget)
            return lagrangeTarget.Frame(world.SolarSystem);
        return BodyId is null ? Vessel(world)?.PrimaryBody : Body(world);
    }

    /// <summary>
    /// The destination's position and velocity relative to <paramref name="pilot"/> at the current
    /// evaluation time.
    ///
    /// A <strong>Lagrange point</strong> resolves itself through <see cref="LagrangeTarget"/>.
    ///
    /// A <strong>body</strong> is evaluated through <c>CelestialBody.StateAtTime(EvalTime)</c> and
    /// taken relative to the pilot's primary and the pilot's own state.
    ///
    /// A <strong>vessel</strong> is bridged from its primary's state plus its own, less the pilot's
    /// primary and the pilot.
    ///
    /// Returns false under the patched-conic model, or when the result is not finite.
    /// </summary>
    internal bool TryRelativeState(WorldState world, Vessel pilot, out OrbitState relative)
    {
        if (Point is LagrangeTarget lagrangeTarget)
            return lagrangeTarget.TryRelativeState(world, pilot, out relative);
        relative = default;
        if (world.GravityModel != GravityModel.NBody)
            return false;
        double time = world.EvalTime;
        OrbitState pilotState = pilot.PrimaryBody.StateAtTime(time, world.BodyMotion);
        if (Body(world) is CelestialBody body)
        {
            OrbitState bodyState = body.StateAtTime(time, world.BodyMotion);
            relative = new OrbitState(
                bodyState.Position - pilotState.Position - pilot.State.Position,
                bodyState.Velocity - pilotState.Velocity - pilot.State.Velocity);
            // A NaN or infinite component makes the squared length non-finite, so such a result is
            // refused.
            return double.IsFinite(relative.Position.LengthSquared) &&
                   double.IsFinite(relative.Velocity.LengthSquared);
        }
        Vessel target = Vessel(world);
        if (target is null)
            return false;
        OrbitState targetState = target.PrimaryBody.StateAtTime(time, world.BodyMotion);
        // Both craft are taken to absolute positions through their primaries before the
        // difference, so the two may orbit different bodies.
        relative = new OrbitState(
            targetState.Position - pilotState.Position + target.State.Position - pilot.State.Position,
            targetState.Velocity - pilotState.Velocity + target.State.Velocity - pilot.State.Velocity);
        return double.IsFinite(relative.Position.LengthSquared) &&
               double.IsFinite(relative.Velocity.LengthSquared);
    }

    /// <summary>
    /// How close is close enough to hold. A Lagrange point takes the planner's arrival radius for
    /// the separation of its two bodies; any other destination uses the fixed standoff.
    /// </summary>
    internal double ArrivalRadius(WorldState world) =>
        Point is null ? StandoffMeters : LagrangeRoutePlanner.ArrivalRadius(Separation(world, Point));

    /// <summary>
    /// The error above which stationkeeping is worth a maneuver at all. A body uses half the gap
    /// between its periapsis radius and its minimum safe maneuver radius; anything else uses the
    /// larger of several arrival radii and a quarter of the approach radius.
    /// </summary>
    internal double CorrectionThreshold(WorldState world)
    {
        // For example, a floor of 1000 km and a periapsis of 1500 km give a threshold of 250 km.
        if (Body(world) is CelestialBody body)
            return 0.5 * (PeriapsisRadius(body) - body.MinSafeManeuverRadius);
        // For a vessel this is max(1000 * 5, 10000 * 0.25) = 5000 m.
        return Math.Max(ArrivalRadius(world) * CorrectionRadii, ApproachRadius(world) * 0.25);
    }

    /// <summary>
    /// The circular-orbit radius a body destination is flown to: 1.5 minimum-safe radii, or 30% of
    /// the way from there into the sphere of influence, whichever is smaller.
    /// </summary>
    internal static double PeriapsisRadius(CelestialBody body)
    {
        double floor = body.MinSafeManeuverRadius;
        // Floor 600 km with SOI 2000 km gives min(900, 1020) = 900 km. With SOI 800 km it gives
        // 660 km. The inner Max keeps the result at least the floor when the SOI lies inside it.
        return Math.Min(floor * 1.5, floor + 0.3 * Math.Max(body.SoiRadius - floor, 0.0));
    }

    /// <summary>
    /// The station-keeping perimeter around the destination. Zero for a body and 10 km for a
    /// vessel; for a Lagrange point, 1% of the bodies' separation capped at 50 km, but never less
    /// than twenty arrival radii.
    /// </summary>
    internal double ApproachRadius(WorldState world)
    {
        if (BodyId != null)
            return 0;
        if (Point is not LagrangeTarget point)
            return 10_000;
        double separation = Separation(world, point);
        // A separation of 1e9 gives 1e7, capped at 50 km, unless twenty arrival radii come out
        // larger.
        return Math.Max(Math.Min(separation * 0.01, 50_000), LagrangeRoutePlanner.ArrivalRadius(separation) * 20);
    }

    /// <summary>The period of whatever the destination moves in: the two-body rotation for a
    /// Lagrange point, the circular-orbit equivalent of the body's distance from its parent, the
    /// vessel's elliptic orbit or its circular-orbit equivalent. NaN when there is no destination.</summary>
    internal double Period(WorldState world)
    {
        if (Point is LagrangeTarget point)
        {
            double separation = Separation(world, point);
            double mu = world.EffectiveMu(world.SolarSystem.ById(point.PrimaryId)) +
                        world.EffectiveMu(world.SolarSystem.ById(point.SecondaryId));
            // Kepler's third law on the combined mu of both bodies. The 1e-9 floor keeps a zero mu
            // from dividing by zero.
            return Math.Tau * Math.Sqrt(separation * separation * separation / Math.Max(mu, 1e-9));
        }
        if (Body(world) is { } body)
        {
            CelestialBody parent = body.Parent;
            OrbitState bodyState = body.StateAtTime(world.EvalTime, world.BodyMotion);
            OrbitState parentState = parent.StateAtTime(world.EvalTime, world.BodyMotion);
            // The body's parent is dereferenced directly; For only yields bodies that have one.
            // The 1 m floor keeps the period above zero.
            double distance = Math.Max((bodyState.Position - parentState.Position).Length, 1.0);
            return Math.Tau * Math.Sqrt(distance * distance * distance / Math.Max(world.EffectiveMu(parent), 1e-9));
        }
        if (Vessel(world) is not { } target)
            return double.NaN;
        double gravity = Math.Max(world.EffectiveMu(target.PrimaryBody), 1e-9);
        // A null result or a non-elliptic orbit falls through to the circular-orbit period at the
        // current radius.
        KeplerianElements elements = OrbitSolver.FromStateVector(target.State.Position, target.State.Velocity, gravity);
        if (elements is { IsElliptic: true })
            return elements.Period;
        double radius = Math.Max(target.State.Position.Length, 1.0);
        return Math.Tau * Math.Sqrt(radius * radius * radius / gravity);
    }

    private static double Separation(WorldState world, LagrangeTarget point)
    {
        Vec2D primary = world.SolarSystem.ById(point.PrimaryId).PositionAtTime(world.EvalTime, world.BodyMotion);
        Vec2D secondary = world.SolarSystem.ById(point.SecondaryId).PositionAtTime(world.EvalTime, world.BodyMotion);
        return (primary - secondary).Length;
    }
}

/// <summary>
/// The destination's path as a function of time in the flight model: a Lagrange point from the
/// model itself, a target vessel propagated on demand from its captured state and held a standoff
/// behind its motion, or a point on a circular orbit around a target body.
/// </summary>
internal sealed class NavDestinationTrack
{
    private const double Precision = 48;

    private readonly LagrangeFlightModel _model;
    private readonly CelestialBody _primary;
    private readonly CelestialBody _secondary;
    private readonly int _number;
    private readonly CelestialBody _craftPrimary;
    private readonly List<FlightNode> _craft;
    private readonly double _chunk;
    private bool _lost;

    internal double Tolerance { get; }
    internal string Noun { get; }
    internal bool IsVessel => _craft != null;
    internal bool IsPoint => _primary != null;

    private NavDestinationTrack(LagrangeFlightModel model, LagrangeTarget point)
    {
        _model = model;
        _primary = model.System.ById(point.PrimaryId);
        _secondary = model.System.ById(point.SecondaryId);
        _number = point.Number;
        model.TryBody(_primary, model.CaptureTime, out OrbitState a);
        model.TryBody(_secondary, model.CaptureTime, out OrbitState b);
        // Tolerance is a millionth of the two bodies' separation at capture, held to between 0.05
        // and 1. A separation of 3.8e8 gives 380, clamped to 1.0; one of 2e4 gives 0.02, raised to
        // 0.05.
        Tolerance = Math.Clamp((b.Position - a.Position).Length * 1e-6, 0.05, 1.0);
        Noun = "point";
    }

    private NavDestinationTrack(LagrangeFlightModel model, CelestialBody primary, OrbitState local)
    {
        _model = model;
        _craftPrimary = primary;
        model.TryBody(primary, model.CaptureTime, out OrbitState frame);
        _craft = new List<FlightNode>
        {
            new(model.CaptureTime, new OrbitState(frame.Position + local.Position, frame.Velocity + local.Velocity))
        };
        double gravity = Math.Max(model.Mu(primary), 1e-9);
        double radius = Math.Max(local.Position.Length, 1.0);
        // The chunk is half a circular period at the captured radius, never under 60 s. For
        // example, r = 7e6 and mu = 3.986e14 give pi * sqrt(3.43e20 / 3.986e14), about 2914 s.
        _chunk = Math.Max(60, Math.PI * Math.Sqrt(radius * radius * radius / gravity));
        Tolerance = 1.0;
        Noun = "target";
    }

    private NavDestinationTrack(LagrangeFlightModel model, CelestialBody body, CelestialBody origin, OrbitState local)
    {
        _model = model;
        _body = body;
        _periapsis = NavDestination.PeriapsisRadius(body);
        // Circular speed at the periapsis radius is sqrt(mu / r). A negative mu is floored at zero
        // rather than producing NaN.
        _circularSpeed = Math.Sqrt(Math.Max(model.Mu(body), 0.0) / _periapsis);
        CelestialBody primary = body.Parent;
        double now = model.CaptureTime;
        model.TryBody(primary, now, out OrbitState frame);
        model.TryBody(body, now, out OrbitState bodyState);
        model.TryBody(origin, now, out OrbitState originState);
        Vec2D craft = originState.Position + local.Position - frame.Position;
        Vec2D target = bodyState.Position - frame.Position;
        // Aim at the side of the periapsis circle the craft already occupies and spin in the way the
        // body orbits its parent.
        _fromInside = craft.Length < target.Length;
        // +1 when the body moves counterclockwise about its parent. A zero cross product also
        // counts as +1.
        _bodySense = target.Cross(bodyState.Velocity - frame.Velocity) >= 0 ? 1.0 : -1.0;
        Tolerance = 1.0;
        Noun = "target";
    }

    /// <summary>True when the destination is a celestial body.</summary>
    internal bool IsBody => _body != null;

    internal CelestialBody Body => _body;

    /// <summary>
    /// Only the body constructor assigns these, so a null _body marks a point or vessel track.
    /// </summary>
    private readonly CelestialBody _body;
    private readonly double _periapsis;
    private readonly double _circularSpeed;
    private readonly bool _fromInside;
    private readonly double _bodySense;

    internal static NavDestinationTrack Create(LagrangePlanRequest request)
    {
        LagrangeTarget point = request.Destination.Point;
        // A null point with a null body id builds the vessel track; a body id builds the periapsis
        // track.
        if (point is null)
            return request.Destination.BodyId is null
                ? new NavDestinationTrack(request.Model, request.DestinationPrimary, request.DestinationLocal)
                : new NavDestinationTrack(
                    request.Model,
                    request.Model.System.ById(request.Destination.BodyId),
                    request.Origin,
                    request.Local);
        return new NavDestinationTrack(request.Model, point);
    }

    internal bool TryState(double time, out OrbitState state) => TryState(time, null, out state);

    /// <summary>
    /// The destination's state at <paramref name="time"/>. For a body destination, if
    /// <paramref name="arriving"/> is provided, the approach direction and the sense of the
    /// periapsis circle are taken from that state rather than from the body's motion about its
    /// parent.
    /// </summary>
    internal bool TryState(double time, OrbitState? arriving, out OrbitState state)
    {
        // The body check comes first. A track with no craft list is a Lagrange point, and anything
        // else is a vessel.
        if (_body != null)
            return TryPeriapsis(time, arriving, out state);
        if (_craft is null)
            return _model.TryPoint(_primary, _secondary, _number, time, out state);
        state = default;
        // Written as a negated comparison so that NaN times are rejected, as well as times before
        // capture.
        if (!(time >= _craft[0].Time))
            return false;
        // Extend must run before Interpolate so that the node list reaches the requested time.
        if (!Extend(time))
            return false;
        OrbitState vessel = LagrangeFlightModel.Interpolate(_craft, time);
        if (!_model.TryBody(_craftPrimary, time, out OrbitState frame))
            return false;
        Vec2D from = vessel.Velocity - frame.Velocity;
        double speed = from.Length;
        // Holds the destination 1000 m behind the target along its velocity relative to its
        // primary. At zero relative speed it sits on the vessel. The velocity stays the vessel's
        // own.
        Vec2D back = speed > 0 ? from * (-NavDestination.StandoffMeters / speed) : Vec2D.Zero;
        state = new OrbitState(vessel.Position + back, vessel.Velocity);
        return true;
    }

    private bool TryPeriapsis(double time, OrbitState? arriving, out OrbitState state)
    {
        state = default;
        if (!_model.TryBody(_body, time, out OrbitState body))
            return false;

        // With an arriving state, the craft's velocity relative to the body gives the approach
        // direction and its position relative to the body gives the sense of the circle. Without
        // one, the body's motion about its parent decides, on the side the craft started on.
        bool hasArrival = arriving.HasValue;
        Vec2D approach = hasArrival ? arriving.GetValueOrDefault().Velocity - body.Velocity : Vec2D.Zero;
        // An approach velocity shorter than 1e-6 (squared length 1e-12) gives no usable direction,
        // so the parent's motion decides instead.
        bool honourArriving = hasArrival && approach.LengthSquared > 1e-12;
        Vec2D toward;
        double sense;
        if (honourArriving)
        {
            toward = approach.Normalized();
            Vec2D offset = arriving.GetValueOrDefault().Position - body.Position;
            sense = offset.Cross(approach) >= 0 ? 1.0 : -1.0;
        }
        else
        {
            if (!_model.TryBody(_body.Parent, time, out OrbitState central))
                return false;
            Vec2D from = body.Velocity - central.Velocity;
            // A zero or NaN relative velocity has no direction, so the state is refused.
            if (!(from.LengthSquared > 0))
                return false;
            // Flipping the direction also flips the side of the circle, so a craft starting inside
            // the body's orbit is aimed at the inner side.
            toward = from.Normalized() * (_fromInside ? -1.0 : 1.0);
            sense = _bodySense;
        }
        // Turns the velocity direction a quarter turn clockwise, scaled by sense. So toward (1,0)
        // with sense +1 gives offset (0,-1), and the point circles the body counterclockwise.
        Vec2D orbital = new Vec2D(toward.Y, -toward.X) * sense;
        state = new OrbitState(body.Position + orbital * _periapsis,
            body.Velocity + toward * _circularSpeed);
        return true;
    }

    private bool Extend(double time)
    {
        FlightNode last = _craft[^1];
        if (time <= last.Time)
            return true;
        if (_lost)
            return false;
        // The model's work counter is saved and zeroed while the target vessel is propagated, then
        // restored, so extending this track leaves the caller's count as it was.
        int saved = _model.Work;
        _model.Work = 0;
        List<FlightNode> chunk = new();
        // Propagates at least one chunk past the last node, so a run of slightly later queries is
        // served from stored nodes.
        double to = Math.Max(time, last.Time + _chunk);
        bool interior = _model.Propagate(last.State, last.Time, to, out _, chunk, Precision);
        _model.Work = saved;
        // The propagated chunk starts with the last stored node, so its first entry is skipped
        // instead of being stored twice.
        if (chunk.Count > 1)
            _craft.AddRange(chunk.GetRange(1, chunk.Count - 1));
        // Once a propagation does not stay interior, the track is lost for good: later calls past
        // the last stored node fail without propagating again.
        _lost = !interior;
        // Can still fall short of the requested time when propagation stopped early.
        return _craft[^1].Time >= time;
    }
}
