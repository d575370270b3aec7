using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Galaxy;

public static partial class InterstellarFlightResolver
{
    /// <summary>
    /// Ends a warp step toward the selected star where the brake calls for the pilot: a coasting
    /// craft at its brake point (or once it starts to recede), a braking one at the brake goal or
    /// at its lowest speed along the burn. <paramref name="stop"/> says which.
    /// </summary>
    public static double LimitStepToBrake(WorldState world, double dt, out WarpBrakeStop stop)
    {
        stop = WarpBrakeStop.None;
        if (!(dt > 0) || world.Vessels.Count == 0) return dt;
        var vessel = world.ById(world.ActiveVesselId);
        if (vessel is null || world.Galaxy.StateFor(vessel.Id) is not { } galactic
            || SelectedTarget(world) is not { } target) return dt;
        CruiseBurn burn = CanCruiseBurn(world) ? PredictCruiseBurn(world, vessel, dt, out _, false) : default;
        Vec2D position = galactic.PositionAt(world.SimTime);
        Vec2D velocity = NavigationProperVelocity(world, vessel);
        // Only a craft closing on the star has a brake to watch.
        if (!Closing(target, position, velocity)) return dt;
        double acceleration = MaximumProperAcceleration(vessel);
        double goal = BrakeGoalSpeed(acceleration);
        bool braking = burn.Burns && Brakes(burn.Direction, velocity) && Speed(velocity) > goal;
        // A coasting craft already past its brake point is not stopped again every step.
        if (!braking && BrakePointReached(target, velocity, position, acceleration)) return dt;
        var path = new ArrivalPath(velocity, position, burn, dt, goal, target);
        int count = (burn.Burns ? ArrivalSlices : 1) + 1;
        Span<double> times = stackalloc double[ArrivalSlices + 1];
        Span<Vec2D> velocities = stackalloc Vec2D[ArrivalSlices + 1];
        Span<Vec2D> points = stackalloc Vec2D[ArrivalSlices + 1];
        path.Sample(0, dt, times[..count], velocities[..count], points[..count]);
        double limit = dt;
        ReadOnlySpan<BrakeCheck> checks = braking
            ? [BrakeCheck.AtGoal, BrakeCheck.PastLowest, BrakeCheck.Receding]
            : [BrakeCheck.PointOrPassed];
        foreach (BrakeCheck check in checks)
        {
            double at = FirstMoment(in path, times[..count], velocities[..count], points[..count],
                limit, check, target, goal, acceleration);
            if (!(at < limit)) continue;
            limit = at;
            stop = check switch
            {
                BrakeCheck.AtGoal => WarpBrakeStop.BrakeDone,
                BrakeCheck.PointOrPassed => WarpBrakeStop.BrakePoint,
                _ => WarpBrakeStop.LowestSpeed,
            };
        }
        return limit;
    }

    /// <summary>
    /// Ends a warp step between the stars at the first rendezvous stop on the path flown: a
    /// dormant formation within capture range, the end of a brake or approach burn toward the
    /// navigation target, its brake point, a course gone wrong or arrival. A coasting step also
    /// ends at the closest approach (<see cref="RendezvousStop.Closing"/>), so arrival is tested
    /// there, and on entering the final approach distance (<see cref="RendezvousStop.Approach"/>).
    /// </summary>
    public static double LimitStepToRendezvous(WorldState world, double dt, bool warping, out RendezvousStop stop)
    {
        stop = RendezvousStop.None;
        // Steps at physical rates are short, and the pilot flies them by hand.
        if (!warping || !(dt > 0) || world.Vessels.Count == 0) return dt;
        var pilot = world.ById(world.ActiveVesselId);
        if (pilot is null || !world.Galaxy.IsInterstellar(pilot.Id)) return dt;
        var formations = world.Galaxy.DormantFormationMap;
        Vec2D toTarget = Vec2D.Zero, relative = Vec2D.Zero;
        bool hasTarget = HasRendezvousTarget(world)
            && TryRelativeTarget(world, pilot, world.NavTargetVesselId!, out toTarget, out relative, out _);
        if (!hasTarget && formations.Count == 0) return dt;

        Vec2D velocity = NavigationProperVelocity(world, pilot);
        Vec2D nose = ThrustDirection(pilot);
        double acceleration = MaximumProperAcceleration(pilot);
        CruiseBurn burn = CanCruiseBurn(world) ? PredictCruiseBurn(world, pilot, dt, out _, false) : default;
        // Without a cruise schedule the craft is pushed along its nose at its present acceleration.
        Vec2D thrust = !burn.Burns && VesselFuel.IsThrusting(pilot) ? nose * acceleration : Vec2D.Zero;
        var path = new RendezvousPath(velocity, burn, thrust, dt);
        bool burning = path.BurnTime > 0;
        bool braking = hasTarget && burning && DeepSpaceRendezvous.Brakes(nose, relative);
        bool approaching = hasTarget && burning && !braking;
        Vec2D approachGoal = approaching
            ? DeepSpaceRendezvous.InterceptVelocity(toTarget, relative, acceleration) : Vec2D.Zero;

        double limit = dt;
        if (hasTarget && !burning)
        {
            double closest = ClosestCoastMoment(toTarget, relative, path.StartGamma, dt);
            if (closest > 0 && closest < limit) { limit = closest; stop = RendezvousStop.Closing; }
            double entry = EntryTime(-toTarget, relative, DeepSpaceRendezvous.FinalApproachDistanceMetres)
                / path.StartGamma;
            if (entry > 0 && entry < limit) { limit = entry; stop = RendezvousStop.Approach; }
        }

        // Each watch starts only where its stop does not already hold, so a stop is not met again
        // at the start of every step.
        double distance = toTarget.Length;
        bool watchBrakePoint = hasTarget && !burning
            && !DeepSpaceRendezvous.BrakeDue(toTarget, relative, acceleration, DeepSpaceRendezvous.BrakeLeadSeconds);
        bool watchCourse = hasTarget && !burning && DeepSpaceRendezvous.OnCourse(toTarget, relative, acceleration);
        bool watchArrival = hasTarget && distance > DeepSpaceRendezvous.ArrivalWarpStopMetres;
        PreciseVec2 pilotAt = world.Galaxy.FramePointPrecise(InterstellarFrame.LocalOffset(pilot.State.Position));
        var context = new RendezvousContext(formations, world.UniverseTime, pilotAt, hasTarget, toTarget,
            GalaxyVelocity(world, pilot) - relative, acceleration, nose, watchBrakePoint, watchCourse,
            watchArrival, DeepSpaceRendezvous.BrakeLeadSeconds, braking, approaching, approachGoal);

        Span<PathSample> samples = stackalloc PathSample[RendezvousSlices + 1];
        path.Sample(samples, limit);
        for (int i = 1; i < samples.Length; i++)
        {
            bool burns = samples[i - 1].Tau < path.BurnTime;
            var found = context.Holds(in samples[i], burns);
            if (found == RendezvousStop.None) continue;
            double at = Bisect(in path, in context, samples[i - 1], samples[i], burns, ref found);
            stop = found;
            return Math.Min(at, limit);
        }
        return limit;
    }
}
