/*
 * Moves interstellar craft through the galaxy and decides when a flight ends inside a star's
 * capture shell. TickActive drives each step. It registers stray live vessels as interstellar and
 * rebases the local frame onto the active craft, then steps climbing suits, the controlled craft
 * and drifting companions. It advances the shared transit proper velocity through a relativistic
 * cruise burn, writes galactic positions back, runs the docking and contact resolvers, and tests
 * the segment flown for capture. The LimitStepTo methods cap a warp step in advance.
 * LimitStepToArrival leaves a brake goal in a per-thread slot that TickActive reads back only for
 * the same world, sim time and vessel.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Galaxy;

public static partial class InterstellarFlightResolver
{
    /// <summary>
    /// Every conversion between metre displacements and light-year galactic positions in this class
    /// divides or multiplies by this value.
    /// </summary>
    private const double MetresPerLightYear = 9.4607304725808e15;
    private const double LightSpeedMetresPerSecond = 299_792_458;

    /// <summary>
    /// DistanceToApproachMetres measures the remaining distance to a circle this far from the
    /// selected star, and BrakeStartLightYears adds this distance to the braking reach.
    /// </summary>
    public const double BrakeApproachLightYears = 0.01581250740982066;
    /// <summary>
    /// Seconds of flight at the present proper speed, added to the braking distance so braking
    /// starts this much earlier.
    /// </summary>
    public const double BrakeLeadSeconds = 120;
    /// <summary>
    /// The brake goal speed is BrakeGoalThrustSeconds of proper acceleration, clamped between the
    /// minimum and maximum below.
    /// </summary>
    private const double BrakeGoalThrustSeconds = 600;
    private const double MinimumBrakeGoalMetresPerSecond = 1000;
    private const double MaximumBrakeGoalMetresPerSecond = 20000;

    /// <summary>
    /// Brakes needs the dot product of the thrust direction and the proper velocity to be below
    /// -0.7 times the speed. For a unit direction that means the thrust lies more than about 134
    /// degrees from the direction of motion.
    /// </summary>
    public const double BrakeAlignment = -0.7;

    // The selected target is cached per thread and refreshed when its id or the
    // galaxy overlay changes.
    [ThreadStatic] private static string? _selectedTargetId;
    /// <summary>
    /// The star resolved from the cached id, or null when the catalog has no such id.
    /// </summary>
    [ThreadStatic] private static StarSystemDef? _selectedTarget;
    /// <summary>
    /// The target's capture radius, 98 percent of its SOI radius, or zero when the target is null.
    /// It is used as an entry radius that the passing-through cap never shrinks.
    /// </summary>
    [ThreadStatic] private static double _selectedTargetRadius;
    [ThreadStatic] private static GalaxyOverlay? _selectedTargetOverlay;

    /// <summary>
    /// BrakeFinished accepts a speed up to this many metres per second above the goal.
    /// </summary>
    private const double BrakeFinishedToleranceMetresPerSecond = 1;
    /// <summary>
    /// LimitStepToFuelTransfer leaves steps of this length or less alone. It also never returns
    /// less than this, and it returns exactly this when a pump cannot be mapped or would fill from
    /// an empty network.
    /// </summary>
    private const double FuelTransferStepSeconds = 1;

    // Reusable per-thread candidate buffers for arrival queries.
    [ThreadStatic] private static List<StarSystemDef>? _arrivalCandidates;
    /// <summary>
    /// Generated stars found by the last GatherCaptureCandidates call, index-aligned with
    /// _proceduralArrivalRadii.
    /// </summary>
    [ThreadStatic] private static List<ProceduralStarSample>? _proceduralArrivalCandidates;
    /// <summary>
    /// Capture radii for _arrivalCandidates, index for index, rebuilt on every gather.
    /// </summary>
    [ThreadStatic] private static List<double>? _arrivalCandidateRadii;
    [ThreadStatic] private static List<double>? _proceduralArrivalRadii;
    /// <summary>
    /// Cluster members found by the last GatherMemberCandidates call, index-aligned with
    /// _memberArrivalRadii.
    /// </summary>
    [ThreadStatic] private static List<StarClusterMembers.Member>? _memberArrivalCandidates;
    [ThreadStatic] private static List<double>? _memberArrivalRadii;
    /// <summary>
    /// Shared by every segment query of one GatherMemberCandidates call and cleared at its start.
    /// </summary>
    [ThreadStatic] private static HashSet<long>? _memberArrivalSeen;

    /// <summary>
    /// Scratch lists for TickActive, kept index-aligned: the formation's vessels, each vessel's
    /// displacement over the step, and whether it was stepped as a climbing suit.
    /// </summary>
    [ThreadStatic] private static List<Vessel>? _formationVessels;
    [ThreadStatic] private static List<Vec2D>? _formationDisplacements;
    [ThreadStatic] private static List<bool>? _formationClimbed;
    /// <summary>
    /// Scratch for SynchronizeGalacticFormation: ids of live interstellar vessels, and map keys
    /// that have no live vessel.
    /// </summary>
    [ThreadStatic] private static HashSet<string>? _liveFormationIds;
    [ThreadStatic] private static List<string>? _staleFormationIds;

    // Vessels within this range of a departing craft leave with it as one formation.
    public const double FormationCaptureRadiusMetres = 100_000;

    // Arrival at a star is only possible at or below this speed.
    public const double ArrivalMaximumSpeedMetresPerSecond = 14_989_622.9;

    // Entry radius cap used while stars are only passed through.
    public const double PassingCaptureRadiusLightYears = 0.0015812507409820658;

    /// <summary>
    /// GatherMemberCandidates prefetches 32 path lengths ahead, clamped to between 64 and 256 light
    /// years, plus the margin. Example: a 1 ly path prefetches 64 ly, and a 5 ly path prefetches
    /// 160 ly.
    /// </summary>
    private const double MemberPrefetchLightYears = 64;
    private const double MemberPrefetchPathLengths = 32;
    private const double MemberPrefetchMaximumLightYears = 256;
    /// <summary>
    /// Slack in light years that Overshoot adds on top of its relative nudge.
    /// </summary>
    private const double SamePlaceLightYears = 1e-9;

    /// <summary>
    /// Cache for DepartedPosition, keyed by departed system id and overlay reference.
    /// </summary>
    [ThreadStatic] private static string? _departedId;
    [ThreadStatic] private static Vec2D? _departedPosition;
    [ThreadStatic] private static GalaxyOverlay? _departedOverlay;
    /// <summary>
    /// The departed star's SOI radius, or 0.3 when the id is missing from the catalog. TickActive
    /// compares distance from the departed star against it to mark the boundary as cleared.
    /// </summary>
    [ThreadStatic] private static double _departedRadius;

    /// <summary>
    /// Number of slices a curved arrival stretch is sampled into.
    /// </summary>
    private const int ArrivalSlices = 48;
    /// <summary>
    /// Caps the rounds of every bisection and golden-section search in this class.
    /// </summary>
    private const int ArrivalBisections = 60;

    /// <summary>
    /// Key and result of the last LimitStepToArrival call: the world's identity hash, the sim time,
    /// the active vessel id and the brake goal it found.
    /// </summary>
    [ThreadStatic] private static (int WorldHash, double SimTime, string? VesselId, double BrakeGoal) _arrivalDecision;

    /// <summary>
    /// Capture shells are 98 percent of a star's SOI radius, for catalog, generated and member
    /// stars alike.
    /// </summary>
    private const double CaptureFraction = 0.98;
    /// <summary>
    /// LimitStepToPower ignores predicted starvation under one second and otherwise stops at 99
    /// percent of the predicted time.
    /// </summary>
    private const double MinimumPowerLimitedStepSeconds = 1;
    private const double PowerLimitMargin = 0.99;
    /// <summary>
    /// Size of the inline segment buffers in CruiseBurn. Add drops anything past this count.
    /// </summary>
    private const int MaximumBurnSegments = 8;
    private const double CancelledPushShare = 1e-9;
    /// <summary>
    /// A resultant push at or below this share of the summed engine thrust has no usable direction.
    /// Turns also treats a cross product above this share of the magnitude as a sideways turn.
    /// </summary>
    private const double TurnedPushSine = 1e-9;
    /// <summary>
    /// At most this many passed stars are recorded per step and published as events.
    /// </summary>
    private const int PassedStarsReportedPerStep = 4;

    /// <summary>
    /// Stars passed during the current step, filled by NotePassed and cleared by ForgetPassedStars.
    /// </summary>
    [ThreadStatic] private static StarSystemDef[]? _passedStars;
    [ThreadStatic] private static int _passedStarCount;

    /// <summary>
    /// CourseStarScan searches the course ahead in stretches of this length.
    /// </summary>
    private const double CourseSearchStretchLightYears = 4;
    public const double MergeRadiusMetres = 100_000;
    /// <summary>
    /// Members farther than this from the active vessel are split off by the world's split step,
    /// given together with the capture radius.
    /// </summary>
    public const double SplitRadiusMetres = 200_000;
    private const double FormationArrivalChunkLightYears = 8;
    private const int FormationArrivalChunksPerTick = 16;

    /// <summary>
    /// Per-thread list of dormant formations within capture reach, used by
    /// ResolveDormantFormations.
    /// </summary>
    [ThreadStatic] private static List<DormantFormation>? _formationsInReach;

    private const int RendezvousSlices = 48;

    private readonly partial struct ArrivalPath(Vec2D start, Vec2D from, CruiseBurn burn, double dt,
        double brakeGoal = 0, StarSystemDef? target = null)
    {
        /// <summary>
        /// Initial proper velocity at time zero of the path.
        /// </summary>
        public readonly Vec2D Start = start;
        /// <summary>
        /// Galactic position, in light years, at time zero of the path.
        /// </summary>
        public readonly Vec2D From = from;
        public readonly CruiseBurn Burn = burn;
        /// <summary>
        /// Time at which thrust ends within the step: the last segment's end clamped to [0, dt], or
        /// zero with no burn. Example: segments ending at 40 and at infinity with dt 10 give 10.
        /// </summary>
        public readonly double BurnTime = burn.Burns
            ? Math.Clamp(burn.Ends[burn.Count - 1], 0, dt)
            : 0;
        /// <summary>
        /// A brake goal is kept only when a target star is given, so Slow without a target always
        /// uses the plain arrival limit.
        /// </summary>
        public readonly double BrakeGoal = target is null ? 0 : brakeGoal;
        public readonly StarSystemDef? Target = target;

        /// <summary>
        /// When a brake goal exists, Along reports negative for this velocity, and the craft is
        /// closing on the target, slow means a coordinate speed at or below the brake goal. In
        /// every other case it means a speed at which arrival is allowed.
        /// </summary>
        public bool Slow(Vec2D properVelocity, Vec2D position)
        {
            var speed = RelativisticMotion.CoordinateVelocity(properVelocity).Length;
            return BrakeGoal > 0
                && Along(properVelocity) < 0
                && Closing(Target!, position, properVelocity)
                    ? speed <= BrakeGoal : CanArriveAt(speed);
        }

        /// <summary>
        /// The arrival speed test on its own, ignoring any brake goal.
        /// </summary>
        public static bool SlowCoasting(Vec2D properVelocity) =>
            CanArriveAt(RelativisticMotion.CoordinateVelocity(properVelocity).Length);

        // times[0] is from and times[last] is to; each sample is advanced from the previous one.
        public void Sample(double from, double to, Span<double> times, Span<Vec2D> velocities, Span<Vec2D> points)
        {
            // The first sample is advanced from time zero to from using the stored start state.
            // Later samples follow on from each other.
            int last = times.Length - 1;
            var (v0, p0) = At(0, Start, From, from);
            times[0] = from;
            velocities[0] = v0;
            points[0] = p0;
            for (int i = 1; i <= last; i++)
            {
                // The last time is set to to exactly, so rounding in the even spacing cannot leave
                // the final sample short.
                times[i] = i == last ? to : from + ((to - from) * i / last);
                var (v, p) = At(times[i - 1], velocities[i - 1], points[i - 1], times[i]);
                velocities[i] = v;
                points[i] = p;
            }
        }

        /// <summary>
        /// Advances a known state forward through the burn schedule. A time at or before knownTime
        /// returns the state unchanged, so the path is never run backward. The metre displacement
        /// is converted to light years before it is added to the position.
        /// </summary>
        public (Vec2D Velocity, Vec2D Position) At(double knownTime, Vec2D velocity, Vec2D position, double time)
        {
            if (time <= knownTime) return (velocity, position);
            var step = Burn.Advance(velocity, knownTime, time - knownTime);
            return (step.ProperVelocity, position + (step.Displacement / MetresPerLightYear));
        }

        /// <summary>
        /// Bisects for the earliest time in (lower, upper] at which the predicate holds, assuming
        /// it flips once. Every midpoint is advanced afresh from lower, so errors do not pile up
        /// over rounds. The result is high, a time at which the predicate was seen to hold, or
        /// upper.
        /// </summary>
        public double Bisect(double lower, Vec2D velocity, Vec2D position, double upper, Predicate predicate)
        {
            var low = lower;
            var high = upper;
            for (int i = 0; i < ArrivalBisections && high - low > Math.Max(1e-9, 1e-13 * high); i++)
            {
                var middle = 0.5 * (low + high);
                var (v, p) = At(lower, velocity, position, middle);
                var before = predicate switch
                {
                    Predicate.AlongPositive => Along(v) >= 0,
                    Predicate.Slow => Slow(v, p),
                    _ => !Slow(v, p),
                };
                if (before) high = middle;
                else low = middle;
            }
            return high;
        }

        /// <summary>
        /// AlongPositive tests Along(v) &gt;= 0, Slow tests Slow, and Fast tests its negation.
        /// </summary>
        public enum Predicate { AlongPositive, Slow, Fast }

    }

    /// <summary>
    /// The conditions FirstMoment can search for along a sampled path, evaluated by Holds.
    /// </summary>
    private enum BrakeCheck
    {
        /// <summary>
        /// Along the path has turned non-negative.
        /// </summary>
        PastLowest,
        /// <summary>
        /// Coordinate speed has fallen to the brake goal.
        /// </summary>
        AtGoal,
        /// <summary>
        /// Moving away from the target, or the brake point has been reached.
        /// </summary>
        PointOrPassed,
        /// <summary>
        /// Moving away from the target.
        /// </summary>
        Receding,
    }

    /// <summary>
    /// Fixed inline storage of MaximumBurnSegments doubles, so CruiseBurn stays a plain value type
    /// with no heap arrays.
    /// </summary>
    [InlineArray(MaximumBurnSegments)]
    private struct BurnValues
    {
        private double _element;
    }

    /// <summary>
    /// A piecewise burn from time zero. Segment i runs until Ends[i] with mass flow Flows[i] and
    /// thrust Thrusts[i] along Direction, and segments are added in increasing end order.
    /// ExactUntil marks how far the schedule can be trusted, and it is positive infinity when the
    /// whole schedule is exact. With Count zero it describes a pure coast.
    /// </summary>
    private struct CruiseBurn
    {
        public Vec2D Direction;
        public double StartMass;
        public int Count;
        public double ExactUntil;
        public BurnValues Ends;
        public BurnValues Flows;
        public BurnValues Thrusts;

        public readonly bool Burns => Count > 0;

        /// <summary>
        /// Past MaximumBurnSegments further segments are silently dropped.
        /// </summary>
        public void Add(double end, double flow, double thrust)
        {
            if (Count >= MaximumBurnSegments) return;
            Ends[Count] = end;
            Flows[Count] = flow;
            Thrusts[Count] = thrust;
            Count++;
        }

        /// <summary>
        /// Advances from time start for the given duration. Mass first loses the flow of every
        /// segment for the part of it that lies before start. Then each segment overlapping the
        /// interval is integrated relativistically, and any time left after the last segment is a
        /// coast with no acceleration.
        /// </summary>
        public readonly RelativisticMotion.Step Advance(Vec2D properVelocity, double start, double duration)
        {
            var stop = start + duration;
            double mass = StartMass, previous = 0, at = start;
            var velocity = properVelocity;
            var displacement = Vec2D.Zero;
            double coordinateTime = 0;
            for (int i = 0; i < Count && at < stop; i++)
            {
                double end = Ends[i];
                // Charges the mass burned before start. Example: segments ending at 10 (flow 2)
                // and 30 (flow 1), start mass 100, start 15: segment 0 removes 20 kg and segment 1
                // removes 5 kg, leaving 75 kg before integration begins at 15.
                if (Math.Min(end, start) - previous is var elapsed && elapsed > 0) mass -= Flows[i] * elapsed;
                previous = end;
                // A segment that ended before the current time only contributes its mass, already
                // counted above.
                if (end <= at) continue;
                double until = Math.Min(end, stop);
                RelativisticMotion.Step step = RelativisticMotion.AdvanceBurn(
                    velocity, Direction, Thrusts[i], mass, Flows[i], until - at);
                velocity = step.ProperVelocity;
                displacement += step.Displacement;
                coordinateTime += step.CoordinateTime;
                mass -= Flows[i] * (until - at);
                at = until;
            }
            // The burn schedule ran out before stop, so the rest of the interval is coasted at the
            // final velocity.
            if (at < stop)
            {
                RelativisticMotion.Step coast = RelativisticMotion.Advance(velocity, Vec2D.Zero, stop - at);
                velocity = coast.ProperVelocity;
                displacement += coast.Displacement;
                coordinateTime += coast.CoordinateTime;
            }
            return new RelativisticMotion.Step(velocity, displacement, coordinateTime);
        }
    }

    /// <summary>
    /// A zero proper velocity never counts as braking, since 0 &lt; 0 is false.
    /// </summary>
    public static bool Brakes(Vec2D direction, Vec2D properVelocity) =>
        direction.Dot(properVelocity) < BrakeAlignment * properVelocity.Length;

    /// <summary>
    /// 600 seconds of proper acceleration, clamped to 1,000 to 20,000 m/s. Example: 5 m/s² gives
    /// 3,000 m/s, 0.5 m/s² is raised to 1,000 m/s, and 50 m/s² is cut to 20,000 m/s. A negative
    /// acceleration counts as zero.
    /// </summary>
    public static double BrakeGoalSpeed(double properAcceleration) =>
        Math.Clamp(BrakeGoalThrustSeconds * Math.Max(properAcceleration, 0),
            MinimumBrakeGoalMetresPerSecond, MaximumBrakeGoalMetresPerSecond);

    /// <summary>
    /// True once the distance left is no more than the braking reach at this gamma and
    /// acceleration.
    /// </summary>
    public static bool ShouldBrake(double gamma, double remainingMetres, double properAcceleration) =>
        BrakeReachMetres(gamma, properAcceleration) >= remainingMetres;

    // Braking distance down to the goal speed plus the distance covered during the
    // brake lead time at the present speed.
    public static double BrakeReachMetres(double gamma, double properAcceleration) =>
        InterstellarReadout.BrakingDistanceMetres(gamma, properAcceleration,
            BrakeGoalSpeed(properAcceleration)) +
        LightSpeedMetresPerSecond * Math.Sqrt(Math.Max(gamma * gamma - 1, 0)) * BrakeLeadSeconds;

    /// <summary>
    /// Distance from the star at which braking should begin: the approach distance plus the braking
    /// reach. A craft already slow enough to arrive starts no later than the capture radius plus
    /// BrakeLeadSeconds of travel at its proper speed.
    /// </summary>
    public static double BrakeStartLightYears(StarSystemDef target, Vec2D properVelocity, double properAcceleration)
    {
        var gamma = RelativisticMotion.Gamma(properVelocity);
        var start = BrakeApproachLightYears + BrakeReachMetres(gamma, properAcceleration) / MetresPerLightYear;
        if (CanArriveAt(Speed(properVelocity)))
        {
            start = Math.Max(start,
                CaptureRadiusLightYears(target) + properVelocity.Length * BrakeLeadSeconds / MetresPerLightYear);
        }
        return start;
    }

    /// <summary>
    /// Distance in metres from the given position to the approach circle around the star, clamped
    /// to zero inside it.
    /// </summary>
    public static double DistanceToApproachMetres(StarSystemDef target, Vec2D positionLightYears) =>
        Math.Max(0, (target.PositionLightYears - positionLightYears).Length - BrakeApproachLightYears)
        * MetresPerLightYear;

    /// <summary>
    /// True only while thrusting toward a selected star that the craft is closing on, faster than
    /// its brake goal, with the thrust direction opposing the motion as Brakes defines it. Any
    /// missing piece gives false.
    /// </summary>
    public static bool IsBraking(WorldState world, Vessel vessel)
    {
        if (!VesselFuel.IsThrusting(vessel)) return false;
        var target = SelectedTarget(world);
        if (target is null) return false;
        var galactic = world.Galaxy.StateFor(vessel.Id);
        if (galactic is null) return false;
        var velocity = NavigationProperVelocity(world, vessel);
        if (Speed(velocity) <= BrakeGoalSpeed(MaximumProperAcceleration(vessel))) return false;
        if (!Closing(target, galactic.PositionLightYears, velocity)) return false;
        return Brakes(ThrustDirection(vessel), velocity);
    }

    /// <summary>
    /// A craft that is not interstellar, or whose thrust no longer opposes its velocity, counts as
    /// finished at once. Otherwise it needs a speed within the 1 m/s tolerance of the goal while
    /// still closing on a selected star. With no selected star the brake is never finished.
    /// </summary>
    public static bool BrakeFinished(WorldState world, Vessel vessel)
    {
        if (!world.Galaxy.IsInterstellar(vessel.Id)) return true;
        var velocity = NavigationProperVelocity(world, vessel);
        var speed = Speed(velocity);
        if (!Opposes(ThrustDirection(vessel), velocity)) return true;
        var goal = BrakeGoalSpeed(MaximumProperAcceleration(vessel));
        return speed <= goal + BrakeFinishedToleranceMetresPerSecond
            && SelectedTarget(world) is { } target
            && world.Galaxy.StateFor(vessel.Id) is { } galactic
            && Closing(target, galactic.PositionLightYears, velocity);
    }

    /// <summary>
    /// Requires the dot product to be below -(1 + 1e-9 times the speed). For a unit direction, a
    /// proper speed of about 1 m/s or less never counts as opposed.
    /// </summary>
    private static bool Opposes(Vec2D direction, Vec2D properVelocity)
    {
        const double ThrustSinePerRadian = 1;
        return direction.Dot(properVelocity) < -ThrustSinePerRadian - TurnedPushSine * properVelocity.Length;
    }

    /// <summary>
    /// True when SAS is on with a valid target and holds prograde or retrograde.
    /// </summary>
    private static bool TracksMotion(VesselState state) =>
        state.SasEnabled
        && state.SasTargetValid
        && state.SasMode is SasHoldMode.Prograde or SasHoldMode.Retrograde;

    /// Bounds a warp step while a fuel transfer is pumping, so a draining network is not overrun.
    public static double LimitStepToFuelTransfer(WorldState world, double dt)
    {
        // Steps no longer than one second, and a world with no vessels, pass through unchanged.
        if (dt <= FuelTransferStepSeconds || world.Vessels.Count == 0) return dt;
        var vessel = world.ActiveVessel;
        // With the throttle closed and no burn that cannot be stopped, transfers compete with no
        // engine draw, so the step is left as it is.
        if (VesselFuel.MasterThrottle(vessel.State) <= 0 && !VesselFuel.HasUnstoppableBurn(vessel))
            return dt;
        var blueprint = vessel.Blueprint;
        if (blueprint is null) return dt;
        var networks = FuelNetworkResolver.Of(blueprint);
        // At least one slot is allocated, so a blueprint with no fuel networks still gets valid
        // spans.
        Span<int> drains = stackalloc int[Math.Max(networks.Count, 1)];
        Span<bool> fills = stackalloc bool[Math.Max(networks.Count, 1)];
        drains.Clear();
        fills.Clear();
        int pumps = 0;
        // A pumping transfer whose ends cannot be mapped to this blueprint's networks forces a
        // one-second step.
        if (!TallyPump(world, networks, world.FuelTransfer, drains, fills, ref pumps)) return 1;
        var script = vessel.Autopilot as FlightProgramRunner;
        // The autopilot's transfer is counted, then the foreground script's only when it drives
        // this vessel and is a different runner, so one transfer is never tallied twice.
        if (!TallyPump(world, networks, script?.ActiveFuelTransfer, drains, fills, ref pumps)) return 1;
        if (world.ActiveScript is FlightProgramRunner foreground && foreground.VesselId == vessel.Id
            && !ReferenceEquals(foreground, script)
            && !TallyPump(world, networks, foreground.ActiveFuelTransfer, drains, fills, ref pumps)) return 1;
        foreach (FuelTransfer transfer in world.BackgroundFuelTransfers)
        {
            if (!TallyPump(world, networks, transfer, drains, fills, ref pumps)) return 1;
        }
        // Nothing is pumping, so nothing limits the step.
        if (pumps == 0) return dt;
        VesselFuel.FuelBurnScratch fuel =
            VesselFuel.ComputeFuelBurn(vessel, VesselFuel.MasterThrottle(vessel.State), dt, 1);
        double move = double.PositiveInfinity;
        for (int i = 0; i < networks.Count; i++)
        {
            if (!fills[i] && drains[i] == 0) continue;
            double contents = fuel.NetworkAvailableKg[i];
            // A network being filled whose source side is already empty forces a one-second step.
            if (fills[i] && contents <= 0) return 1;
            double demand = fuel.NetworkDemandKg[i] / dt;
            if (demand <= 0) continue;
            // Time until a network drains under engine demand plus a fixed 500 per pump draining
            // it. Example: 1,000 kg available, 2 kg/s demand and one draining pump give 1000 /
            // 502, about 1.99 s.
            move = Math.Min(move, contents / (demand + drains[i] * 500));
        }
        // The result stays between one second and dt.
        return Math.Min(dt, Math.Max(FuelTransferStepSeconds, move));
    }

    /// <summary>
    /// Counts one pumping transfer. A null or idle transfer counts as nothing and returns true.
    /// Unmappable ends return false. Otherwise the source network's drain count rises, the
    /// destination is marked as filled, and the pump total grows by one.
    /// </summary>
    private static bool TallyPump(WorldState world, IReadOnlyList<FuelNetwork> networks,
        FuelTransfer? transfer, Span<int> drains, Span<bool> fills, ref int pumps)
    {
        if (transfer is null || !FuelTransferResolver.IsPumping(world, transfer)) return true;
        if (!FuelTransferResolver.TryNetworkIndices(networks, transfer, out int from, out int to))
            return false;
        drains[from]++;
        fills[to] = true;
        pumps++;
        return true;
    }

    /// Snaps the active craft to its SAS target attitude during interstellar warp.
    public static void HoldSasAttitudeAtWarp(WorldState world)
    {
        // Does nothing unless the active vessel is interstellar, SAS is on with a valid target,
        // and the target angle is finite.
        if (world.Vessels.Count == 0 || !world.Galaxy.IsInterstellar(world.ActiveVesselId)) return;
        var state = world.ActiveVessel.State;
        if (!state.SasEnabled || !state.SasTargetValid) return;
        if (!double.IsFinite(state.SasTargetAngle)) return;
        state.Angle = Angles.WrapPi(state.SasTargetAngle);
        // Spin is zeroed so no rotation carries into the next step.
        state.AngularVelocity = 0;
    }

    /// <summary>
    /// Local velocities are relative to the transit frame, so the craft's proper velocity is the
    /// transit proper velocity boosted by its local velocity.
    /// </summary>
    private static Vec2D NavigationProperVelocity(WorldState world, Vessel vessel) =>
        RelativisticMotion.Boost(world.Galaxy.TransitProperVelocity, vessel.State.Velocity);

    /// <summary>
    /// Evaluates one BrakeCheck at a state on the path. PointOrPassed, the default arm, holds when
    /// moving away from the target or when the brake point has been reached.
    /// </summary>
    private static bool Holds(in ArrivalPath path, BrakeCheck check, StarSystemDef target, double goal,
        double acceleration, Vec2D velocity, Vec2D position) =>
        check switch
        {
            BrakeCheck.PastLowest => path.Along(velocity) >= 0,
            BrakeCheck.AtGoal => Speed(velocity) <= goal,
            BrakeCheck.Receding => Receding(target, position, velocity),
            _ => Receding(target, position, velocity)
                || BrakePointReached(target, velocity, position, acceleration),
        };

    /// <summary>
    /// First time, up to upTo, at which check holds along the sampled path. The first slice whose
    /// end satisfies it is bisected from its previous sample. If upTo cuts a slice and the check
    /// still fails there, or upTo is at or before a slice start, the answer is positive infinity,
    /// since nothing later can be reached.
    /// </summary>
    private static double FirstMoment(in ArrivalPath path, ReadOnlySpan<double> times,
        ReadOnlySpan<Vec2D> velocities, ReadOnlySpan<Vec2D> points, double upTo, BrakeCheck check,
        StarSystemDef target, double goal, double acceleration)
    {
        for (int i = 1; i < times.Length; i++)
        {
            // A slice that runs past upTo is evaluated at upTo, advanced from its previous sample.
            var until = Math.Min(times[i], upTo);
            if (until <= times[i - 1]) return double.PositiveInfinity;
            var (v, p) = until < times[i]
                ? path.At(times[i - 1], velocities[i - 1], points[i - 1], until)
                : (velocities[i], points[i]);
            if (!Holds(in path, check, target, goal, acceleration, v, p))
            {
                if (until < times[i]) return double.PositiveInfinity;
                continue;
            }
            var low = times[i - 1];
            var high = until;
            for (int n = 0; n < ArrivalBisections
                && high - low > Math.Max(1e-9, 1e-13 * high); n++)
            {
                var middle = 0.5 * (low + high);
                var (v2, p2) = path.At(times[i - 1], velocities[i - 1], points[i - 1], middle);
                if (Holds(in path, check, target, goal, acceleration, v2, p2)) high = middle;
                else low = middle;
            }
            return high;
        }
        return double.PositiveInfinity;
    }

    /// <summary>
    /// Positive when the state at the given time is moving toward the target, negative when moving
    /// away.
    /// </summary>
    private static double ClosingRate(in ArrivalPath path, double knownTime, Vec2D velocity,
        Vec2D position, double time, StarSystemDef target)
    {
        var (candidateVelocity, candidatePosition) = path.At(knownTime, velocity, position, time);
        return (target.PositionLightYears - candidatePosition).Dot(candidateVelocity);
    }

    /// <summary>
    /// Advances from the last sample not later than time. A time before the second sample uses the
    /// first sample, and a time at or before the first sample returns it unchanged.
    /// </summary>
    private static (Vec2D Velocity, Vec2D Position) StateAt(in ArrivalPath path,
        ReadOnlySpan<double> times, ReadOnlySpan<Vec2D> velocities, ReadOnlySpan<Vec2D> points, double time)
    {
        int at = 0;
        while (at + 1 < times.Length && times[at + 1] <= time) at++;
        return path.At(times[at], velocities[at], points[at], time);
    }

    /// <summary>
    /// True when closing on the target faster than the brake goal and already within the brake
    /// start distance.
    /// </summary>
    private static bool BrakePointReached(StarSystemDef target, Vec2D velocity, Vec2D position,
        double acceleration) =>
        Closing(target, position, velocity)
        && Speed(velocity) > BrakeGoalSpeed(acceleration)
        && (target.PositionLightYears - position).Length
            <= BrakeStartLightYears(target, velocity, acceleration);

    /// <summary>
    /// A velocity exactly perpendicular to the line of sight is neither closing nor receding.
    /// </summary>
    private static bool Closing(StarSystemDef target, Vec2D position, Vec2D velocity) =>
        (target.PositionLightYears - position).Dot(velocity) > 0;

    private static bool Receding(StarSystemDef target, Vec2D position, Vec2D velocity) =>
        (target.PositionLightYears - position).Dot(velocity) < 0;

    /// <summary>
    /// Coordinate speed in m/s derived from a proper velocity.
    /// </summary>
    private static double Speed(Vec2D properVelocity) =>
        RelativisticMotion.CoordinateVelocity(properVelocity).Length;

    /// <summary>
    /// Returns the catalog star chosen as stellar target, or null when none is chosen. The lookup
    /// and its capture radius are recomputed only when the id changes, compared ordinally, or when
    /// the current galaxy overlay is a different object. An unknown id caches null with radius
    /// zero.
    /// </summary>
    private static StarSystemDef? SelectedTarget(WorldState world)
    {
        var id = world.StellarTarget?.StarSystemId;
        if (id is null) return null;
        if (!string.Equals(id, _selectedTargetId, StringComparison.Ordinal)
            || !ReferenceEquals(_selectedTargetOverlay, GalaxyOverlay.Current))
        {
            _selectedTargetOverlay = GalaxyOverlay.Current;
            _selectedTarget = _selectedTargetOverlay.Catalog.TryById(id);
            _selectedTargetRadius = _selectedTarget is null
                ? 0 : CaptureRadiusLightYears(_selectedTarget);
            _selectedTargetId = id;
        }
        return _selectedTarget;
    }

    /// <summary>
    /// Starts interstellar flight for a vessel leaving its star system, taking nearby companions
    /// along. It returns false when the vessel is not departing.
    /// </summary>
    public static bool TryCaptureDeparture(WorldState world, Vessel vessel)
    {
        if (!TryResolveDeparture(world, vessel, out var current, out var overlap))
            return false;
        // Pending impact detonations are resolved before the frame changes. They can destroy or
        // replace the vessel, so it is looked up again, falling back to the active vessel, and the
        // departure is resolved afresh.
        if (ConsumeBombsBeforeFrameChange(world))
        {
            vessel = world.ById(vessel.Id) ?? world.ById(world.ActiveVesselId)!;
            if (vessel is null || !TryResolveDeparture(world, vessel, out current, out overlap))
                return false;
        }
        // A departure into a neighbouring star's overlapping shell goes straight to that star
        // instead of into interstellar flight.
        if (overlap is not null)
            return TransferOverlappingSoi(world, vessel, current!, overlap);
        VesselState state = vessel.State;
        var formation = new List<Vessel>();
        // Companions within 100,000 m that orbit the same primary join the formation. They are
        // picked before any state changes.
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            var companion = world.Vessels[i];
            if (companion == vessel || companion.PrimaryBody != vessel.PrimaryBody)
                continue;
            if ((companion.State.Position - state.Position).Length > FormationCaptureRadiusMetres)
                continue;
            formation.Add(companion);
        }
        // The departing vessel is registered first, then its companions, and only then does the
        // world begin the transit.
        PutDeparting(world, vessel, current!);
        foreach (var companion in formation)
            PutDeparting(world, companion, current!);
        world.BeginInterstellarTransit(vessel, formation);
        return true;
    }

    /// <summary>
    /// If any unconsumed impact detonation request is pending, all impact requests are resolved and
    /// true is returned.
    /// </summary>
    private static bool ConsumeBombsBeforeFrameChange(WorldState world)
    {
        foreach (var e in world.SimEvents)
        {
            if (e is BombImpactDetonationRequestedEvent { Consumed: false })
            {
                BombDetonationResolver.ConsumeImpactRequests(world);
                return true;
            }
        }
        return false;
    }

    /// True when a craft orbiting the sun would leave its current star system.
    public static bool WouldLeaveLoadedSystem(WorldState world, Vessel vessel)
        => TryResolveDeparture(world, vessel, out _, out _);

    /// <summary>
    /// Only vessels not yet interstellar and orbiting the sun can depart. The current system comes
    /// from the catalog, or Sol when the id is unknown. Inside the current star's SOI boundary,
    /// departure happens only through an overlapping neighbour shell. Outside it, the vessel
    /// departs when it moves outward and its specific orbital energy, v²/2 minus mu/r, is positive.
    /// </summary>
    private static bool TryResolveDeparture(WorldState world, Vessel vessel,
        out StarSystemDef? current, out StarSystemDef? overlap)
    {
        current = null;
        overlap = null;
        if (world.Galaxy.IsInterstellar(vessel.Id)
            || vessel.PrimaryBody != world.SolarSystem.Sun)
            return false;
        current = GalacticCatalog.Default.TryById(world.Galaxy.CurrentSystemId)
            ?? GalacticCatalog.Default.Sol;
        VesselState state = vessel.State;
        if (state.Position.Length < StellarSoiBoundary.RadiusMetres(current))
            return TryFindOverlappingSoi(world, vessel, current, out overlap);
        return state.Position.Dot(state.Velocity) > 0
            && 0.5 * state.Velocity.LengthSquared - vessel.PrimaryBody.Mu / state.Position.Length > 0;
    }

    /// <summary>
    /// Galactic position is the star's position plus the local offset converted to light years. The
    /// velocity is copied from the local velocity and the epoch is the current sim time.
    /// HasClearedDepartureBoundary starts false, so the star just left cannot capture the vessel
    /// again straight away.
    /// </summary>
    private static void PutDeparting(WorldState world, Vessel vessel, StarSystemDef current)
    {
        world.Galaxy.PutInterstellar(new InterstellarVesselState
        {
            VesselId = vessel.Id,
            DepartedSystemId = current.Id,
            PositionLightYears = current.PositionLightYears
                + vessel.State.Position / MetresPerLightYear,
            VelocityMetresPerSecond = vessel.State.Velocity,
            EpochSimTime = world.SimTime,
            HasClearedDepartureBoundary = false,
        });
        vessel.Rails = null;
        vessel.HazardPoint = null;
    }

    /// Registers every vessel that is not yet interstellar as part of the interstellar
    /// formation, placed by its position in the local frame.
    public static void RegisterLocalFormationVessels(WorldState world)
    {
        // Nothing happens unless some vessel is already interstellar. A missing local frame is
        // rebuilt first, so the new placements have an origin.
        if (world.Galaxy.InterstellarVessels.Count == 0) return;
        if (!world.Galaxy.HasInterstellarLocalFrame)
            RestoreLocalFrame(world);
        // The departed system id and cleared flag for new entries are copied from the first
        // interstellar state the map yields.
        InterstellarVesselState model = null!;
        foreach (var candidate in world.Galaxy.InterstellarVesselMap.Values)
        {
            model = candidate;
            break;
        }
        if (model is null) return;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel vessel = world.Vessels[i];
            if (world.Galaxy.IsInterstellar(vessel.Id)) continue;
            world.Galaxy.PutInterstellar(new InterstellarVesselState
            {
                VesselId = vessel.Id,
                DepartedSystemId = model.DepartedSystemId,
                PositionLightYears = world.Galaxy.FramePointLightYears(
                    InterstellarFrame.LocalOffset(vessel.State.Position)),
                VelocityMetresPerSecond = GalaxyVelocity(world, vessel),
                EpochSimTime = world.SimTime,
                HasClearedDepartureBoundary = model.HasClearedDepartureBoundary,
            });
            vessel.Rails = null;
            vessel.HazardPoint = null;
            // Newly registered vessels are woken and taken off rails, so TickActive steps them
            // with the formation.
            vessel.Sleeping = false;
        }
    }

    /// Rebuilds the local frame origin from the active vessel, or the first interstellar one.
    public static void RestoreLocalFrame(WorldState world)
    {
        // The anchor is the active vessel when it has an interstellar state, otherwise the first
        // vessel in the list that has one.
        if (world.Galaxy.InterstellarVessels.Count == 0) return;
        Vessel? active = world.ById(world.ActiveVesselId);
        InterstellarVesselState? model = active is null ? null : world.Galaxy.StateFor(active.Id);
        if (active is null || model is null)
        {
            for (int i = 0; i < world.Vessels.Count; i++)
            {
                Vessel vessel = world.Vessels[i];
                model = world.Galaxy.StateFor(vessel.Id);
                if (model is null) continue;
                active = vessel;
                break;
            }
        }
        if (active is null || model is null) return;
        // The state is brought up to sim time before the frame origin is derived from it.
        model.PropagateTo(world.SimTime);
        // The origin is placed so that the anchor's local offset maps back onto its own galactic
        // position. The rebase then moves the anchor onto the frame's anchor point.
        world.Galaxy.SetInterstellarLocalFrameOrigin(model.PositionLightYears
            - InterstellarFrame.LocalOffset(active.State.Position) / MetresPerLightYear);
        RebaseLocalFrameToActive(world);
    }

    /// Moves the local frame origin onto the active craft.
    public static void RebaseLocalFrameToActive(WorldState world)
    {
        // Nothing happens when the active id names no vessel.
        Vessel? anchor = world.ById(world.ActiveVesselId);
        if (anchor is not null) RebaseLocalFrameTo(world, anchor);
    }

    /// <summary>
    /// Moves the frame origin by the anchor's offset from InterstellarFrame.Anchor and every
    /// interstellar vessel by the opposite amount. Galactic positions stay the same while the
    /// anchor lands on the anchor point. Example: an anchor 500 m east of the anchor point moves
    /// the origin 500 m east and every vessel 500 m west.
    /// </summary>
    public static void RebaseLocalFrameTo(WorldState world, Vessel anchor)
    {
        if (!world.Galaxy.IsInterstellar(anchor.Id)) return;
        Vec2D correction = anchor.State.PrecisePosition - PreciseVec2.From(InterstellarFrame.Anchor);
        // A zero correction changes nothing, so positions and epochs are left alone.
        if (correction.LengthSquared <= 0) return;
        world.Galaxy.MoveInterstellarLocalFrameOrigin(correction / MetresPerLightYear);
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel vessel = world.Vessels[i];
            InterstellarVesselState? galactic = world.Galaxy.StateFor(vessel.Id);
            if (galactic is null) continue;
            vessel.State.MoveBy(-correction);
            galactic.PositionLightYears = world.Galaxy.FramePointLightYears(
                InterstellarFrame.LocalOffset(vessel.State.Position));
            // Each rewritten position is stamped with the current sim time as its epoch.
            galactic.EpochSimTime = world.SimTime;
        }
    }

    // Advances the interstellar formation one step around the active craft; true on arrival at a star.
    public static bool TickActive(WorldState world, Vessel vessel, double dt,
        bool physicalControlsAvailable, ControlInput? activeInput = null,
        Action<string>? debugLog = null, double arrivalBrakeGoal = double.NaN)
    {
        // Cruise eligibility is read before registration, so it reflects whether the active vessel
        // was already interstellar on entry.
        bool cruise = CanCruiseBurn(world);
        RegisterLocalFormationVessels(world);
        // The live active vessel replaces the passed one when it is interstellar.
        var liveVessel = world.ById(world.ActiveVesselId);
        if (liveVessel is not null && world.Galaxy.IsInterstellar(liveVessel.Id))
            vessel = liveVessel;
        var galactic = world.Galaxy.StateFor(vessel.Id);
        // A negative dt or a vessel with no galactic state ends the step with no change after
        // registration.
        if (galactic is null || dt < 0) return false;
        RebaseLocalFrameTo(world, vessel);
        var formation = _formationVessels ??= new List<Vessel>(8);
        var displacements = _formationDisplacements ??= new List<Vec2D>(8);
        var climbed = _formationClimbed ??= new List<bool>(8);
        formation.Clear();
        displacements.Clear();
        climbed.Clear();
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel companion = world.Vessels[i];
            InterstellarVesselState? state = world.Galaxy.StateFor(companion.Id);
            if (state is null) continue;
            // Each interstellar vessel's state is propagated to sim time and given its current
            // galaxy velocity before the step.
            state.PropagateTo(world.SimTime);
            state.VelocityMetresPerSecond = GalaxyVelocity(world, companion);
            formation.Add(companion);
        }
        galactic = world.Galaxy.StateFor(vessel.Id)!;
        world.Galaxy.SetInterstellarLocalFrameOrigin(galactic.PositionLightYears);
        Vec2D from = galactic.PositionLightYears;
        // The arrival speed test uses the galactic velocity from before the step.
        bool arrives = CanArriveAt(galactic.VelocityMetresPerSecond.Length);
        bool singleVessel = formation.Count == 1;
        // A lone craft folds its local velocity into the transit proper velocity and is left at
        // rest, so all of its motion goes through the relativistic cruise integration.
        if (singleVessel && vessel.State.Velocity.LengthSquared > 0)
        {
            world.Galaxy.TransitProperVelocity =
                RelativisticMotion.Boost(world.Galaxy.TransitProperVelocity, vessel.State.Velocity);
            vessel.State.Velocity = Vec2D.Zero;
        }
        Vec2D properVelocity = NavigationProperVelocity(world, vessel);
        // NaN unless LimitStepToArrival was just called for this world, sim time and vessel.
        double solvedGoal = SearchedBrakeGoal(world, vessel);
        Vec2D localDisplacement = Vec2D.Zero;
        CruiseBurn burn = default;
        // Climbing suits are stepped first, while the craft they hold on to still has its velocity
        // from before this step, which StepClimbingSuit reads.
        for (int i = 0; i < formation.Count; i++)
        {
            Vessel companion = formation[i];
            bool climbs = AstronautClimbResolver.IsClimbing(companion);
            Vec2D shift = Vec2D.Zero;
            if (climbs)
            {
                shift = StepClimbingSuit(world, companion, dt,
                    companion == vessel && physicalControlsAvailable ? activeInput : null);
                if (companion == vessel) localDisplacement = shift;
            }
            displacements.Add(shift);
            climbed.Add(climbs);
        }
        for (int i = 0; i < formation.Count; i++)
        {
            if (climbed[i]) continue;
            Vessel companion = formation[i];
            Vec2D shift;
            if (companion == vessel)
            {
                // Only a lone craft gets a cruise burn. In a formation, engine thrust goes into
                // the local Newtonian step instead.
                shift = StepControlledCraft(world, companion, dt, physicalControlsAvailable, activeInput,
                    singleVessel && cruise, out burn);
                localDisplacement = shift;
            }
            else
            {
                // Uncommanded companions drift and spin freely.
                shift = companion.State.Velocity * dt;
                companion.State.Angle = Angles.WrapPi(companion.State.Angle + companion.State.AngularVelocity * dt);
                companion.State.ClearRcsNozzleIntensities();
            }
            displacements[i] = shift;
        }

        // With no cruise burn, the default schedule has no segments, so this is a plain coast of
        // the transit velocity.
        RelativisticMotion.Step motion = burn.Advance(world.Galaxy.TransitProperVelocity, 0, dt);
        world.Galaxy.TransitProperVelocity = motion.ProperVelocity;
        // The universe time offset grows by the coordinate time elapsed minus the sim step.
        // Example: 10.5 s of coordinate time in a 10 s step adds 0.5 s.
        world.Galaxy.UniverseTimeOffset = world.Galaxy.UniverseTimeOffset.Add(motion.CoordinateTime - dt);
        double next = world.SimTime + dt;
        // The frame origin follows the cruise displacement plus the active craft's own local
        // displacement.
        world.Galaxy.MoveInterstellarLocalFrameOrigin((motion.Displacement + localDisplacement) / MetresPerLightYear);
        for (int i = 0; i < formation.Count; i++)
        {
            Vessel companion = formation[i];
            // Companions move by their own displacement minus the active craft's, since the frame
            // followed the active craft. The active craft is pinned to the anchor point.
            if (companion != vessel)
                companion.State.MoveBy(displacements[i] - localDisplacement);
            else
                companion.State.Position = InterstellarFrame.Anchor;
            InterstellarVesselState model = world.Galaxy.StateFor(companion.Id)!;
            model.PositionLightYears = world.Galaxy.FramePointLightYears(
                InterstellarFrame.LocalOffset(companion.State.Position));
            model.VelocityMetresPerSecond = GalaxyVelocity(world, companion);
            model.EpochSimTime = next;
        }
        // Sim time advances only after every model has been stamped with the new epoch.
        world.SimTime = next;
        // Docking, contact and grab resolution can change the active vessel, so it is looked up
        // again afterwards.
        ResolveLocalFormationInteractions(world, dt, debugLog);
        var active = world.ById(world.ActiveVesselId);
        if (active is null || !world.Galaxy.IsInterstellar(active.Id)) return false;
        vessel = active;
        galactic = world.Galaxy.StateFor(vessel.Id)!;
        Vec2D to = galactic.PositionLightYears;
        // The departure boundary counts as cleared once the craft is farther from the departed
        // star than the radius cached by DepartedPosition.
        if (!galactic.HasClearedDepartureBoundary
            && DepartedPosition(galactic) is { } departed)
        {
            var departedDistance = (to - departed).Length;
            // A small margin keeps a crossed boundary from re-entering through rounding.
            galactic.HasClearedDepartureBoundary = departedDistance > _departedRadius + 1e-6;
        }
        // Gliding means no cruise burn, engine off and no burn that cannot be stopped. Only a
        // gliding craft may arrive at the exact entry point of a shell.
        bool gliding = !burn.Burns && !vessel.State.EngineOn
            && !VesselFuel.HasUnstoppableBurn(vessel);
        // Brake goal priority: an explicit argument, then the goal found by LimitStepToArrival,
        // then one derived from this step's burn.
        if (double.IsNaN(arrivalBrakeGoal)) arrivalBrakeGoal = solvedGoal;
        double brakeGoal = double.IsNaN(arrivalBrakeGoal)
            ? ArrivalBrakeGoal(world, vessel, in burn, from, properVelocity, 0) : arrivalBrakeGoal;
        // A burn that lasts the whole step passes its direction to the arrival test. Otherwise a
        // zero direction disables the still-braking check.
        bool straight = burn.Burns
            && burn.Ends[burn.Count - 1] >= dt;
        // Passed stars are cleared before the arrival test. On arrival they are dropped, otherwise
        // they are published as events.
        ForgetPassedStars();
        if (TryCompleteArrival(world, vessel, galactic, from, to, arrives && gliding, brakeGoal,
               straight ? burn.Direction : Vec2D.Zero))
        {
            ForgetPassedStars();
            return true;
        }
        PublishPassedStars(world);
        return false;
    }

    /// <summary>
    /// Steps the commanded craft in the local frame and returns its displacement. Rotation and RCS
    /// come first. Main engines then either commit fuel for the cruise schedule, which is returned
    /// through cruiseBurn and not added here, or push the craft directly.
    /// </summary>
    private static Vec2D StepControlledCraft(WorldState world, Vessel vessel, double dt,
        bool physicalControlsAvailable, ControlInput? activeInput, bool cruise, out CruiseBurn cruiseBurn)
    {
        cruiseBurn = default;
        Vec2D start = vessel.State.Velocity;
        Vec2D acceleration = Vec2D.Zero;
        double initialAngle = vessel.State.Angle;
        double initialAngular = vessel.State.AngularVelocity;
        if (physicalControlsAvailable)
        {
            PoweredFlightIntegrator.ApplyRotationalCoast(world, vessel, activeInput!, dt);
            acceleration += PoweredFlightIntegrator.ApplyFreeSpaceRcs(world, vessel, activeInput!, dt);
        }
        bool firing = VesselFuel.IsThrusting(vessel);
        // Without controls a firing craft has its spin zeroed and keeps its angle for this step.
        if (firing && !physicalControlsAvailable)
            // Attitude cannot respond without manual input or flight automation.
            vessel.State.AngularVelocity = 0;
        else
        {
            // Trapezoidal rotation over the step.
            vessel.State.Angle = Angles.WrapPi(initialAngle
                + 0.5 * (initialAngular + vessel.State.AngularVelocity) * dt);
        }
        if (firing && dt > 0)
        {
            // Fuel is committed here, but the thrust stays out of acceleration. TickActive
            // integrates it relativistically through the returned schedule.
            if (cruise)
            {
                cruiseBurn = PredictCruiseBurn(world, vessel, dt, out VesselFuel.FuelBurnScratch? fuel,
                    false);
                if (fuel is not null)
                    VesselFuel.CommitBurn(vessel, fuel, !world.InfiniteFuelFor(vessel));
            }
            else
            {
                var blueprint = vessel.Blueprint!;
                var info = VesselBlueprintRuntimeInfo.Of(blueprint);
                var startMass = Math.Max(CruiseMass(vessel, info), 1e-3);
                VesselFuel.FuelBurnScratch fuel = VesselFuel.ComputeFuelBurn(
                    vessel, VesselFuel.MasterThrottle(vessel.State), dt, 1);
                VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
                Vec2D pushes = Vec2D.Zero;
                for (int i = 0; i < fuel.Topology.Engines.Length; i++)
                {
                    // Engines burning propellant deliver only the covered fraction of their thrust
                    // unless fuel is infinite for this vessel.
                    double covered = !world.InfiniteFuelFor(vessel)
                        && fuel.Topology.Engines[i].Def.BurnsPropellant
                            ? fuel.EngineFractions[i] : 1;
                    double thrust = EngineThrust(world, vessel, blueprint, info, fuel, i, 0) * covered;
                    if (thrust <= 0) continue;
                    pushes += EngineDirection(vessel, pose, in info.EngineThrustUnits[i]) * thrust;
                }
                VesselFuel.CommitBurn(vessel, fuel, !world.InfiniteFuelFor(vessel));
                double netMass = Math.Max(CruiseMass(vessel, info), 1e-3);
                // Thrust is divided by the logarithmic mean of the masses before and after the
                // burn, which gives the mean acceleration of a constant-thrust burn losing mass at
                // a steady rate.
                acceleration += pushes / RocketEquationMass(startMass, netMass);
            }
        }
        // Constant-acceleration kinematics over the step: displacement is v·dt plus a·dt²/2, and
        // velocity becomes v plus a·dt.
        Vec2D displacement = start * dt + acceleration * (0.5 * dt * dt);
        vessel.State.Velocity = start + acceleration * dt;
        return displacement;
    }

    /// <summary>
    /// Steps a suit climbing a ladder. Above one second the climb resolver carries it and the
    /// displacement is its velocity times dt. Otherwise it runs substeps of at most 1/60 s; for
    /// example, dt 0.05 gives three substeps of about 0.0167 s.
    /// </summary>
    private static Vec2D StepClimbingSuit(WorldState world, Vessel suit, double dt, ControlInput? input)
    {
        VesselState state = suit.State;
        if (dt > 1)
        {
            AstronautClimbResolver.Carry(world, suit, dt);
            return state.Velocity * dt;
        }
        // The ladder vessel's velocity is subtracted each substep, so the suit moves with the
        // carrier. Without a ladder vessel the suit's own velocity is used.
        Vec2D carrierVelocity = world.ById(state.Astronaut!.LadderVesselId)?.State.Velocity ?? state.Velocity;
        PreciseVec2 start = state.PrecisePosition;
        Vec2D displacement = Vec2D.Zero;
        int steps = (int)Math.Ceiling(dt / (1.0 / 60));
        double step = dt / steps;
        for (int i = 0; i < steps; i++)
        {
            Vec2D velocity = state.Velocity;
            double angularStart = state.AngularVelocity;
            Vec2D acceleration = PoweredFlightIntegrator.ApplyFreeSpaceClimb(
                world, suit, input, step);
            state.Angle = Angles.WrapPi(state.Angle + 0.5 * (angularStart + state.AngularVelocity) * step);
            state.Velocity = velocity + acceleration * step;
            Vec2D point = velocity * step + acceleration * (0.5 * step * step);
            displacement += point;
            state.MoveBy(point - carrierVelocity * step);
        }
        // The position is moved during the substeps and then put back at its start, because the
        // caller applies the returned displacement in the frame update.
        state.PrecisePosition = start;
        return displacement;
    }

    /// Logarithmic mean of the two masses; their midpoint when they nearly coincide.
    internal static double RocketEquationMass(double startMass, double endMass)
    {
        // Example: masses 100 and 50 give 50 / ln 2, about 72.1. A ratio within 1e-9 of one uses
        // the arithmetic mean, which avoids dividing by a logarithm near zero.
        var ratio = startMass / endMass;
        return Math.Abs(ratio - 1) < 1e-9
            ? 0.5 * (startMass + endMass)
            : (startMass - endMass) / Math.Log(ratio);
    }

    /// <summary>
    /// The galaxy-frame coordinate velocity in m/s: the transit proper velocity boosted by the
    /// vessel's local velocity, then converted to coordinate velocity.
    /// </summary>
    public static Vec2D GalaxyVelocity(WorldState world, Vessel vessel) =>
        RelativisticMotion.CoordinateVelocity(
            RelativisticMotion.Boost(world.Galaxy.TransitProperVelocity, vessel.State.Velocity));

    /// <summary>
    /// Effective thrust over cruise mass, or over live mass when there is no blueprint. Mass is
    /// floored at 1e-3 kg, so an empty craft cannot divide by zero.
    /// </summary>
    public static double MaximumProperAcceleration(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        return blueprint is null
            ? VesselFuel.EffectiveThrust(vessel, 0) / Math.Max(VesselFuel.LiveMass(vessel), 1e-3)
            : VesselFuel.EffectiveThrust(vessel, 0)
                / Math.Max(CruiseMass(vessel, VesselBlueprintRuntimeInfo.Of(blueprint)), 1e-3);
    }

    /// Proper acceleration expected over the given horizon, counting electric engines
    /// that would start or starve within it.
    internal static double ForecastProperAcceleration(WorldState world, Vessel vessel, double seconds)
    {
        // Starts from the present effective thrust and adds or removes the thrust of each usable
        // electric engine whose running state would change within the horizon. Disabled and
        // covered engines, and those without propellant, are skipped.
        double thrust = VesselFuel.EffectiveThrust(vessel, 0);
        var blueprint = vessel.Blueprint;
        if (blueprint is null)
            return thrust / Math.Max(VesselFuel.LiveMass(vessel), 1e-3);
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        VesselState state = vessel.State;
        VesselFuel.EngineUnit[] units = VesselFuel.FuelTopologyOf(blueprint).Engines;
        for (int i = 0; i < units.Length; i++)
        {
            ref readonly VesselFuel.EngineUnit unit = ref units[i];
            if (!unit.Def.IsElectricEngine) continue;
            string id = unit.Part.InstanceId;
            if (state.DisabledEngineIds.Contains(id)
                || VesselFuel.IsEngineCovered(blueprint, state, in unit)
                || !VesselFuel.HasPropellantFor(vessel, id, unit.Def)) continue;
            bool currentlyRuns = !state.ElectricallyStarvedEngineIds.Contains(id)
                && state.ChargeKwh > 0;
            bool runs = !ElectricSource.WillStarve(world, vessel, id, seconds);
            // Only engines whose running state changes within the horizon alter the thrust. Thrust
            // never falls below zero.
            if (currentlyRuns == runs) continue;
            double unitThrust = info.EngineThrustUnits[i].ThrustPerThrottle
                * unit.Def.AtmosphericThrustScale(0);
            thrust += runs ? unitThrust : -unitThrust;
        }
        return Math.Max(thrust, 0) / Math.Max(CruiseMass(vessel, info), 1e-3);
    }

    // Cruise burns are integrated only for a single interstellar craft.
    public static bool CanCruiseBurn(WorldState world)
        => world.Vessels.Count == 1 && world.Galaxy.IsInterstellar(world.ActiveVesselId);

    /// <summary>
    /// Local interactions run in a frame where the active vessel is at rest. Its velocity is
    /// subtracted from every interstellar vessel, the docking, winch, contact and grabber resolvers
    /// run, and the common velocity is added back afterwards.
    /// </summary>
    private static void ResolveLocalFormationInteractions(WorldState world, double dt,
        Action<string>? debugLog)
    {
        if (world.Vessels.Count == 0) return;
        var active = world.ById(world.ActiveVesselId);
        if (active is null || !world.Galaxy.IsInterstellar(active.Id)) return;
        Vec2D common = active.State.Velocity;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel vessel = world.Vessels[i];
            if (world.Galaxy.IsInterstellar(vessel.Id)) vessel.State.Velocity -= common;
        }
        DockingResolver.Tick(world, debugLog);
        DockingResolver.CaptureAssistStep(world, dt);
        WinchResolver.SeatReeledLoads(world);
        OrbitalContactResolver.Tick(world, dt, debugLog);
        GrabberResolver.Tick(world);
        for (int i = 0; i < world.Vessels.Count; i++) world.Vessels[i].State.Velocity += common;
        // A mechanical transfer can change the active vessel.
        RegisterLocalFormationVessels(world);
        RebaseLocalFrameToActive(world);
        SynchronizeGalacticFormation(world);
    }

    /// <summary>
    /// Rewrites the galactic position, velocity and epoch of every live interstellar vessel from
    /// its local state. It removes map entries with no live vessel; they are collected first and
    /// removed after the enumeration.
    /// </summary>
    private static void SynchronizeGalacticFormation(WorldState world)
    {
        var live = _liveFormationIds ??= new HashSet<string>(StringComparer.Ordinal);
        var stale = _staleFormationIds ??= new List<string>(8);
        live.Clear();
        stale.Clear();
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel vessel = world.Vessels[i];
            InterstellarVesselState? galactic = world.Galaxy.StateFor(vessel.Id);
            if (galactic is null) continue;
            live.Add(vessel.Id);
            galactic.PositionLightYears = world.Galaxy.FramePointLightYears(
                InterstellarFrame.LocalOffset(vessel.State.Position));
            galactic.VelocityMetresPerSecond = GalaxyVelocity(world, vessel);
            galactic.EpochSimTime = world.SimTime;
        }
        foreach (string id in world.Galaxy.InterstellarVesselMap.Keys)
            if (!live.Contains(id)) stale.Add(id);
        foreach (string id in stale) world.Galaxy.RemoveInterstellar(id);
    }

    /// <summary>
    /// Inclusive: a speed exactly at the limit may arrive.
    /// </summary>
    public static bool CanArriveAt(double speedMetresPerSecond) =>
        speedMetresPerSecond <= ArrivalMaximumSpeedMetresPerSecond;

    // With a selected star or rendezvous target, other stars are only passed through.
    public static bool PassesThroughStars(WorldState world) =>
        world.StellarTarget is not null || HasRendezvousTarget(world);

    /// <summary>
    /// While passing through, every shell except the selected target's shrinks to at most
    /// PassingCaptureRadiusLightYears.
    /// </summary>
    private static double EntryRadius(double radius, bool closePassesOnly) =>
        closePassesOnly ? Math.Min(radius, PassingCaptureRadiusLightYears) : radius;

    private static double Square(double value) => value * value;

    /// <summary>
    /// Candidates are gathered in a circle around the segment midpoint, half the segment long, and
    /// members along the segment. The earliest entry then decides the star.
    /// </summary>
    private static StarSystemDef? FindEarliestCapture(WorldState world, InterstellarVesselState galactic,
        Vec2D from, Vec2D segment, out double firstFraction)
    {
        GatherCaptureCandidates(from + segment * 0.5, segment.Length * 0.5);
        ReadOnlySpan<Vec2D> path = [from, from + segment];
        GatherMemberCandidates(path, 0);
        return EarliestEntry(world, galactic, from, segment,
            PassesThroughStars(world), out firstFraction);
    }

    // Gathers cluster members along the path, after prefetching the region ahead.
    private static void GatherMemberCandidates(ReadOnlySpan<Vec2D> path, double margin)
    {
        // All three member buffers are cleared first, so a galaxy that generates no stars ends
        // with empty candidate lists.
        var candidates = _memberArrivalCandidates
            ??= new List<StarClusterMembers.Member>(64);
        var seen = _memberArrivalSeen ??= new HashSet<long>(64);
        var radii = _memberArrivalRadii ??= new List<double>(64);
        candidates.Clear();
        seen.Clear();
        radii.Clear();
        if (!GalacticCatalog.Default.GeneratesStars) return;
        if (path.Length > 0)
        {
            // Example: a 3 ly path prefetches 96 ly plus the margin, and a 0.5 ly path is raised
            // to 64 ly.
            var reach = Math.Clamp(
                MemberPrefetchPathLengths * (path[^1] - path[0]).Length,
                MemberPrefetchLightYears, MemberPrefetchMaximumLightYears) + margin;
            StarClusterMembers.PrefetchNear(path[0], path[^1], reach);
        }
        // A single point is queried as a zero-length segment.
        if (path.Length == 1)
            StarClusterMembers.QuerySegmentInto(path[0], path[0], margin, candidates, seen);
        for (int i = 0; i + 1 < path.Length; i++)
            StarClusterMembers.QuerySegmentInto(path[i], path[i + 1], margin, candidates, seen);
        for (int i = 0; i < candidates.Count; i++)
            radii.Add(candidates[i].SoiLightYears * CaptureFraction);
    }

    /// <summary>
    /// Fills the catalog and generated candidate buffers for a circle. The radius is widened by the
    /// largest SOI radius in the catalog, so any star whose shell reaches the circle is included.
    /// Both queries are capped at 1,600 results, and the generated query uses the square that
    /// bounds the circle.
    /// </summary>
    private static void GatherCaptureCandidates(Vec2D centre, double radius)
    {
        var candidateRadius = radius + GalacticCatalog.Default.LargestSoiRadiusLightYears;
        var candidates = _arrivalCandidates ??= new List<StarSystemDef>(
            GalacticCatalog.Default.Systems.Count);
        GalacticCatalog.Default.QueryCircleInto(centre, candidateRadius, candidates,
            maximum: 1600);

        var radii = _arrivalCandidateRadii ??= new List<double>(candidates.Capacity);
        radii.Clear();
        for (int i = 0; i < candidates.Count; i++)
            radii.Add(CaptureRadiusLightYears(candidates[i]));

        var proceduralCandidates = _proceduralArrivalCandidates ??= new List<ProceduralStarSample>(64);
        if (GalacticCatalog.Default.GeneratesStars)
        {
            var query = new Vec2D(candidateRadius, candidateRadius);
            ProceduralGalaxySampler.QueryInteractiveInto(centre - query, centre + query,
                proceduralCandidates, maximum: 1600);
        }
        else
            proceduralCandidates.Clear();

        var proceduralRadii = _proceduralArrivalRadii ??= new List<double>(64);
        proceduralRadii.Clear();
        for (int i = 0; i < proceduralCandidates.Count; i++)
            proceduralRadii.Add(StellarSoiBoundary.RadiusLightYears(proceduralCandidates[i]) * CaptureFraction);
    }

    /// <summary>
    /// Maps the winning hit to a star definition. Cluster members and generated samples are
    /// resolved through the generated star cache of the current overlay, and catalog and target
    /// hits return the star directly.
    /// </summary>
    private static StarSystemDef? EarliestEntry(WorldState world, InterstellarVesselState galactic,
        Vec2D from, Vec2D segment, bool closePassesOnly, out double firstFraction)
    {
        if (!EarliestEntryHit(world, galactic, from, segment, closePassesOnly,
                out firstFraction, out var system, out var generated, out var member))
            return null;
        if (member >= 0)
        {
            var cluster = _memberArrivalCandidates![member].Cluster;
            var nth = _memberArrivalCandidates[member].Rank;
            return GeneratedStarMapCache.For(GalaxyOverlay.Current)
                .Resolve(StarClusterMembers.For(cluster), nth);
        }
        return generated < 0 ? system
            : GeneratedStarMapCache.For(GalaxyOverlay.Current)
                .Resolve(_proceduralArrivalCandidates![generated]);
    }

    // Finds the first entry along the segment into a catalog, generated, cluster member
    // or selected target shell.
    private static bool EarliestEntryHit(WorldState world, InterstellarVesselState galactic,
        Vec2D from, Vec2D segment, bool closePassesOnly, out double firstFraction,
        out StarSystemDef? system, out int generated, out int member)
    {
        // The categories are scanned in a fixed order, and a later hit replaces the best only with
        // a strictly smaller fraction. Catalog stars win ties, then generated stars, then members.
        // The selected target uses its full capture radius even while passing through.
        system = null;
        generated = -1;
        member = -1;
        firstFraction = double.PositiveInfinity;
        var candidates = _arrivalCandidates!;
        var radii = _arrivalCandidateRadii!;
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (IsUnclearedDeparture(galactic, candidate.Id)) continue;
            if (TryIntersectionFraction(from, segment, candidate.PositionLightYears,
                    EntryRadius(radii[i], closePassesOnly), out var fraction)
                && fraction < firstFraction)
            {
                system = candidate;
                firstFraction = fraction;
            }
        }

        var proceduralCandidates = _proceduralArrivalCandidates!;
        for (int i = 0; i < proceduralCandidates.Count; i++)
        {
            var candidate = proceduralCandidates[i];
            if (IsUnclearedDeparture(galactic, candidate)) continue;
            if (TryIntersectionFraction(from, segment, candidate.PositionLightYears,
                    EntryRadius(_proceduralArrivalRadii![i], closePassesOnly), out var fraction)
                && fraction < firstFraction)
            {
                system = null;
                generated = i;
                firstFraction = fraction;
            }
        }

        var memberSystems = _memberArrivalCandidates ??= new List<StarClusterMembers.Member>(64);
        var memberRadii = _memberArrivalRadii ??= new List<double>(64);
        for (int i = 0; i < memberSystems.Count; i++)
        {
            var center = memberSystems[i].PositionLightYears;
            if (IsUnclearedDeparture(galactic, center)) continue;
            if (TryIntersectionFraction(from, segment, center,
                    EntryRadius(memberRadii[i], closePassesOnly), out var fraction)
                && fraction < firstFraction)
            {
                system = null;
                generated = -1;
                member = i;
                firstFraction = fraction;
            }
        }

        var target = SelectedTarget(world);
        if (target is not null && !IsUnclearedDeparture(galactic, target.Id)
            && TryIntersectionFraction(from, segment, target.PositionLightYears,
                _selectedTargetRadius, out var targetFraction)
            && targetFraction < firstFraction)
        {
            system = target;
            generated = -1;
            member = -1;
            firstFraction = targetFraction;
        }

        if (system is not null || generated >= 0 || member >= 0)
        {
            // Where several shells cover the entry point, the ship belongs to the star
            // with the strongest field there.
            StrongestCaptureAt(world, galactic, from + segment * firstFraction,
                ref system, ref generated, ref member);
            return true;
        }

        // A miss reports a fraction of zero as well as false.
        firstFraction = 0;
        return false;
    }

    /// <summary>
    /// The departed star cannot capture until the vessel has cleared its boundary.
    /// </summary>
    private static bool IsUnclearedDeparture(InterstellarVesselState galactic, string systemId)
        => systemId == galactic.DepartedSystemId && !galactic.HasClearedDepartureBoundary;

    private static bool IsUnclearedDeparture(InterstellarVesselState galactic,
        in ProceduralStarSample sample) => IsUnclearedDeparture(galactic, sample.PositionLightYears);

    /// <summary>
    /// Generated and member stars have no catalog id, so they are matched to the departed star by
    /// position, within 1e-9 light years.
    /// </summary>
    private static bool IsUnclearedDeparture(InterstellarVesselState galactic,
        Vec2D position)
    {
        if (!galactic.HasClearedDepartureBoundary
            && DepartedPosition(galactic) is { } departed)
        {
            return (position - departed).LengthSquared < 1e-9 * 1e-9;
        }
        return false;
    }

    /// <summary>
    /// Returns the departed star's position from the per-thread cache, refreshed when the id or the
    /// overlay changes. An unknown id gives null, which turns the position-based departure checks
    /// off.
    /// </summary>
    private static Vec2D? DepartedPosition(InterstellarVesselState galactic)
    {
        var id = galactic.DepartedSystemId;
        if (!string.Equals(id, _departedId, StringComparison.Ordinal)
            || !ReferenceEquals(_departedOverlay, GalaxyOverlay.Current))
        {
            _departedOverlay = GalaxyOverlay.Current;
            StarSystemDef? system = _departedOverlay.Catalog.TryById(id);
            _departedPosition = system?.PositionLightYears;
            _departedRadius = system is null
                ? 0.3
                : StellarSoiBoundary.RadiusLightYears(system);
            _departedId = id;
        }
        return _departedPosition;
    }

    // Bounds a step to arrival at a star, so a long warp step does not overshoot the entry.
    public static double LimitStepToArrival(WorldState world, double dt) =>
        LimitStepToArrival(world, dt, out _);

    /// <summary>
    /// The overload without brakeGoal discards the goal, but the decision is still recorded.
    /// </summary>
    public static double LimitStepToArrival(WorldState world, double dt, out bool arrives)
        => LimitStepToArrival(world, dt, out arrives, out _);

    public static double LimitStepToArrival(WorldState world, double dt, out bool arrives,
        out double brakeGoal)
    {
        // SearchArrival finds the limited step, whether the craft arrives, and the brake goal.
        double limited = SearchArrival(world, dt, out arrives, out brakeGoal);
        // The key is the world's identity hash plus sim time and vessel id, which
        // SearchedBrakeGoal must match exactly.
        _arrivalDecision = (RuntimeHelpers.GetHashCode(world), world.SimTime,
            world.ActiveVesselId, brakeGoal);
        return limited;
    }

    /// <summary>
    /// TickActive reuses the goal only when it is called at the same sim time, for the same world
    /// and vessel, as the limiting call.
    /// </summary>
    private static double SearchedBrakeGoal(WorldState world, Vessel vessel)
    {
        var solved = _arrivalDecision;
        return solved.WorldHash == RuntimeHelpers.GetHashCode(world)
            && solved.SimTime == world.SimTime
            && solved.VesselId == vessel.Id
                ? solved.BrakeGoal : double.NaN;
    }

    /// <summary>
    /// Slowness is tested a hair past the requested time, but never past the end of the burn.
    /// </summary>
    private static bool SlowAt(in ArrivalPath path, ReadOnlySpan<double> times,
        ReadOnlySpan<Vec2D> velocities, ReadOnlySpan<Vec2D> points, double time)
    {
        var (v, p) = StateAt(in path, times, velocities, points, Overshoot(time, path.BurnTime));
        return path.Slow(v, p);
    }

    /// <summary>
    /// A nonzero goal only when this step burns, the burn brakes against the velocity, and the
    /// craft is closing on a selected star. The acceleration is forecast over the horizon when one
    /// is given, otherwise the present maximum.
    /// </summary>
    private static double ArrivalBrakeGoal(WorldState world, Vessel vessel, in CruiseBurn burn,
        Vec2D position, Vec2D velocity, double forecastSeconds)
    {
        if (burn.Burns && Brakes(burn.Direction, velocity)
            && SelectedTarget(world) is { } target && Closing(target, position, velocity))
        {
            return BrakeGoalSpeed(forecastSeconds > 0
                ? ForecastProperAcceleration(world, vessel, forecastSeconds)
                : MaximumProperAcceleration(vessel));
        }
        return 0;
    }

    /// <summary>
    /// Nudges a time forward by a relative 1e-9 plus SamePlaceLightYears, capped at dt. Example: at
    /// 100 with dt 500 gives 100 plus 1e-7 plus 1e-9.
    /// </summary>
    private static double Overshoot(double at, double dt) =>
        Math.Min(dt, at * (1 + 1e-9) + SamePlaceLightYears);

    // A curved stretch is sampled in slices so a crossing is tested on the path actually flown.
    private static bool FirstArrival(WorldState world, InterstellarVesselState galactic,
        in ArrivalPath path, double from, double to, bool curved, out double at)
    {
        // Returns false at once for an empty or reversed interval.
        at = 0;
        if (to < from) return false;
        // A straight stretch is tested as one chord.
        int chunks = curved ? ArrivalSlices : 1;
        Span<double> times = stackalloc double[ArrivalSlices + 1];
        Span<Vec2D> velocities = stackalloc Vec2D[ArrivalSlices + 1];
        Span<Vec2D> points = stackalloc Vec2D[ArrivalSlices + 1];
        path.Sample(from, to, times[..(chunks + 1)], velocities[..(chunks + 1)], points[..(chunks + 1)]);

        // Candidates are gathered once for the bounding box of all samples.
        var lowest = points[0];
        // The samples' bounding box is grown point by point from the first sample.
        var highest = points[0];
        for (int i = 1; i <= chunks; i++)
        {
            lowest = new Vec2D(Math.Min(lowest.X, points[i].X), Math.Min(lowest.Y, points[i].Y));
            highest = new Vec2D(Math.Max(highest.X, points[i].X), Math.Max(highest.Y, points[i].Y));
        }
        // The farthest distance flown in any slice is added to the query radius, so stars near the
        // curve between two samples are still gathered.
        var bulge = 0.0;
        if (curved)
        {
            for (int i = 0; i < chunks; i++)
            {
                var arc = Math.Max(velocities[i].Length, velocities[i + 1].Length)
                    * (times[i + 1] - times[i]) / MetresPerLightYear;
                bulge = Math.Max(bulge, arc);
            }
        }
        GatherCaptureCandidates((lowest + highest) * 0.5,
            (highest - lowest).Length * 0.5 + bulge);
        GatherMemberCandidates(points[..(chunks + 1)], bulge);

        bool closePassesOnly = PassesThroughStars(world);
        for (int i = 0; i < chunks; i++)
        {
            bool hit = EarliestEntryHit(world, galactic, points[i], points[i + 1] - points[i],
                closePassesOnly, out var fraction,
                out _, out _, out _);
            // On a straight stretch, the chord fraction maps linearly to time.
            if (hit && !curved)
            {
                at = times[i] + fraction * (times[i + 1] - times[i]);
                return true;
            }
            if (!curved) continue;
            // Already inside at the slice start.
            if (InsideZone(world, galactic, closePassesOnly, points[i])) { at = times[i]; return true; }
            // Arrival time within this slice, if one is found.
            double moment = double.NaN;
            if (hit)
            {
                // A chord entry only counts if the curved path is really inside at that moment.
                // Otherwise the slice end is tried.
                double first = times[i] + fraction * (times[i + 1] - times[i]);
                if (InsideZone(world, galactic, closePassesOnly,
                        path.At(times[i], velocities[i], points[i], first).Position)) moment = first;
                else if (InsideZone(world, galactic, closePassesOnly, points[i + 1])) moment = times[i + 1];
            }
            else if (InsideZone(world, galactic, closePassesOnly, points[i + 1])) moment = times[i + 1];
            if (double.IsNaN(moment))
            {
                // The chord may miss a shell the curved path grazes: test the closest
                // approach to the nearest candidate instead.
                var chunkReach = Math.Max(velocities[i].Length, velocities[i + 1].Length)
                    * (times[i + 1] - times[i]) / MetresPerLightYear;
                // With no candidate shell within the slice's reach, the slice is skipped.
                if (!NearestCandidate(world, galactic, closePassesOnly, points[i], chunkReach,
                        out var centre, out var radius)) continue;
                var nearest = ClosestApproach(in path, times[i], velocities[i], points[i],
                    times[i + 1], centre);
                // The curved path must come within the candidate's radius at its closest point, or
                // the slice is skipped.
                if ((path.At(times[i], velocities[i], points[i], nearest).Position - centre).Length
                    > radius) continue;
                moment = nearest;
            }
            // Outside at the head, inside at the moment: bisect to the surface.
            var low = times[i];
            // The bracket starts outside at the slice start and inside at moment. Each midpoint
            // keeps that order, so high converges on the shell surface.
            var high = moment;
            for (int n = 0; n < ArrivalBisections
                && high - low > Math.Max(1e-9, 1e-13 * high); n++)
            {
                double middle = 0.5 * (low + high);
                if (InsideZone(world, galactic, closePassesOnly,
                        path.At(times[i], velocities[i], points[i], middle).Position)) high = middle;
                else low = middle;
            }
            at = high;
            return true;
        }
        return false;
    }

    // The arrival candidate whose shell lies nearest to point within reach, with its entry
    // radius; false when nothing lies within reach.
    private static bool NearestCandidate(WorldState world, InterstellarVesselState galactic,
        bool closePassesOnly, Vec2D point, double reach, out Vec2D position, out double radius)
    {
        // Distances are measured to the shell surface and are negative inside. The selected target
        // is tried first with its full radius. Later candidates replace the best on an equal or
        // smaller distance.
        position = default;
        radius = 0;
        var found = false;
        var best = reach;
        var selected = SelectedTarget(world);
        if (selected is not null && !IsUnclearedDeparture(galactic, selected.Id))
        {
            var distance = (selected.PositionLightYears - point).Length - _selectedTargetRadius;
            if (distance <= best)
            {
                best = distance;
                position = selected.PositionLightYears;
                radius = _selectedTargetRadius;
                found = true;
            }
        }
        var candidates = _arrivalCandidates!;
        var radii = _arrivalCandidateRadii!;
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            var distance = (candidate.PositionLightYears - point).Length
                - EntryRadius(radii[i], closePassesOnly);
            if (distance > best || IsUnclearedDeparture(galactic, candidate.Id)) continue;
            best = distance;
            position = candidate.PositionLightYears;
            radius = EntryRadius(radii[i], closePassesOnly);
            found = true;
        }
        var proceduralCandidates = _proceduralArrivalCandidates!;
        for (int i = 0; i < proceduralCandidates.Count; i++)
        {
            var candidate = proceduralCandidates[i];
            var distance = (candidate.PositionLightYears - point).Length
                - EntryRadius(_proceduralArrivalRadii![i], closePassesOnly);
            if (distance > best || IsUnclearedDeparture(galactic, candidate)) continue;
            best = distance;
            position = candidate.PositionLightYears;
            radius = EntryRadius(_proceduralArrivalRadii![i], closePassesOnly);
            found = true;
        }
        var memberSystems = _memberArrivalCandidates ??= new List<StarClusterMembers.Member>(64);
        var memberRadii = _memberArrivalRadii ??= new List<double>(64);
        for (int i = 0; i < memberSystems.Count; i++)
        {
            var center = memberSystems[i].PositionLightYears;
            var distance = (center - point).Length - EntryRadius(memberRadii[i], closePassesOnly);
            if (distance > best || IsUnclearedDeparture(galactic, center)) continue;
            best = distance;
            position = center;
            radius = EntryRadius(memberRadii[i], closePassesOnly);
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Strictly inside: a point on a shell surface counts as outside. The selected target is
    /// checked last with its full radius.
    /// </summary>
    private static bool InsideZone(WorldState world, InterstellarVesselState galactic,
        bool closePassesOnly, Vec2D position)
    {
        var candidates = _arrivalCandidates!;
        var radii = _arrivalCandidateRadii!;
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if ((candidate.PositionLightYears - position).LengthSquared
                    < Square(EntryRadius(radii[i], closePassesOnly))
                && !IsUnclearedDeparture(galactic, candidate.Id))
                return true;
        }
        var proceduralCandidates = _proceduralArrivalCandidates!;
        var proceduralRadii = _proceduralArrivalRadii!;
        for (int i = 0; i < proceduralCandidates.Count; i++)
        {
            var candidate = proceduralCandidates[i];
            if ((candidate.PositionLightYears - position).LengthSquared
                    < Square(EntryRadius(proceduralRadii[i], closePassesOnly))
                && !IsUnclearedDeparture(galactic, candidate))
                return true;
        }
        var memberSystems = _memberArrivalCandidates ??= new List<StarClusterMembers.Member>(64);
        var memberRadii = _memberArrivalRadii ??= new List<double>(64);
        for (int i = 0; i < memberSystems.Count; i++)
        {
            var center = memberSystems[i].PositionLightYears;
            if ((center - position).LengthSquared
                    < Square(EntryRadius(memberRadii[i], closePassesOnly))
                && !IsUnclearedDeparture(galactic, center))
                return true;
        }
        var selected = SelectedTarget(world);
        if (selected is not null
            && (selected.PositionLightYears - position).LengthSquared
                < (_selectedTargetRadius * _selectedTargetRadius))
        {
            return !IsUnclearedDeparture(galactic, selected.Id);
        }
        return false;
    }

    /// <summary>
    /// Shell used for catalog star capture: 98 percent of the SOI radius.
    /// </summary>
    internal static double CaptureRadiusLightYears(StarSystemDef system) =>
        StellarSoiBoundary.RadiusLightYears(system) * CaptureFraction;

    // Golden-section search for the instant between from and to when the path passes closest to target.
    private static double ClosestApproach(in ArrivalPath path, double from, Vec2D velocity,
        Vec2D position, double to, Vec2D target)
    {
        // Assumes a single minimum between from and to. Each round keeps the lower of the two
        // interior distances and evaluates one new point, stopping after 60 rounds or once the
        // bracket is within 1e-12 of high.
        const double GoldenSection = 0.6180339887498949;
        double low = from, high = to;
        double left = high - GoldenSection * (high - low);
        double right = low + GoldenSection * (high - low);
        double leftDistance = (path.At(from, velocity, position, left).Position - target).LengthSquared;
        double rightDistance = (path.At(from, velocity, position, right).Position - target).LengthSquared;
        for (int i = 0; i < ArrivalBisections && high - low > Math.Max(1e-9, 1e-12 * high); i++)
        {
            if (leftDistance < rightDistance)
            {
                high = right; right = left; rightDistance = leftDistance;
                left = high - GoldenSection * (high - low);
                leftDistance = (path.At(from, velocity, position, left).Position - target).LengthSquared;
            }
            else
            {
                low = left; left = right; leftDistance = rightDistance;
                right = low + GoldenSection * (high - low);
                rightDistance = (path.At(from, velocity, position, right).Position - target).LengthSquared;
            }
        }
        return 0.5 * (low + high);
    }

    // Ends the step where the predicted cruise burn schedule stops being exact.
    public static double LimitStepToBurnSchedule(WorldState world, double dt)
    {
        // Forecasts power over the step, so electric engines that would starve within it are left
        // out.
        if (dt <= 0 || !CanCruiseBurn(world)) return dt;
        var vessel = world.ById(world.ActiveVesselId);
        if (vessel is null) return dt;
        var burn = PredictCruiseBurn(world, vessel, dt, out _, true);
        return burn.ExactUntil < dt ? burn.ExactUntil : dt;
    }

    /// Ends the step shortly before the grid's charge would starve the electric engines.
    public static double LimitStepToPower(WorldState world, double dt)
    {
        // Example: with dt 3,600 s and starvation predicted at 1,000 s, the step becomes 990 s. A
        // prediction beyond dt, or under one second, leaves dt unchanged.
        if (dt <= 0 || !CanCruiseBurn(world)) return dt;
        var vessel = world.ById(world.ActiveVesselId);
        if (vessel is null || world.InfiniteFuelFor(vessel)) return dt;
        double seconds = ElectricSource.CruisePowerSeconds(world, vessel, dt);
        if (seconds > dt || seconds < MinimumPowerLimitedStepSeconds) return dt;
        return seconds * PowerLimitMargin;
    }

    /// <summary>
    /// Builds the cruise schedule. Each engine's thrust is summed into one push. Engines without
    /// propellant add to a common push that never ends, and propellant engines add their mass flow
    /// and push to their network, split across a pool by available fuel. Segments then end as
    /// networks run dry one after another.
    /// </summary>
    private static CruiseBurn PredictCruiseBurn(WorldState world, Vessel vessel, double dt,
        out VesselFuel.FuelBurnScratch? fuel, bool forecastPower)
    {
        fuel = null;
        var schedule = new CruiseBurn { ExactUntil = double.PositiveInfinity };
        var blueprint = vessel.Blueprint;
        // No blueprint, a non-positive step, no throttle without an unstoppable burn, or no thrust
        // outside a power forecast all give an empty, exact schedule.
        if (dt <= 0 || blueprint is null || (VesselFuel.MasterThrottle(vessel.State) <= 0
                && !VesselFuel.HasUnstoppableBurn(vessel))
            || !forecastPower && !VesselFuel.IsThrusting(vessel))
            return schedule;
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        schedule.StartMass = Math.Max(CruiseMass(vessel, info), 1e-3);
        fuel = VesselFuel.ComputeFuelBurn(vessel, VesselFuel.MasterThrottle(vessel.State), dt, 1);
        var topology = fuel.Topology;
        int networks = topology.Networks.Count;
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
        Span<double> demand = stackalloc double[Math.Max(networks, 1)];
        Span<Vec2D> weighted = stackalloc Vec2D[Math.Max(networks, 1)];
        demand.Clear();
        weighted.Clear();
        Vec2D common = Vec2D.Zero;
        Vec2D pushes = Vec2D.Zero;
        double pushSum = 0;
        for (int i = 0; i < topology.Engines.Length; i++)
        {
            // In a forecast, electric engines that would starve within dt contribute nothing.
            double thrust = EngineThrust(world, vessel, blueprint, info, fuel, i,
                forecastPower ? dt : 0);
            if (thrust <= 0) continue;
            var direction = EngineDirection(vessel, pose, in info.EngineThrustUnits[i]);
            Vec2D push = direction * thrust;
            pushes += push;
            pushSum += thrust;
            if (!topology.Engines[i].Def.BurnsPropellant)
                common += push;
            else if (topology.Engines[i].PoolGroup >= 0)
            {
                // A pooled engine draws from each network of its group in proportion
                // to that network's available fuel.
                int[] group = topology.PoolGroups[topology.Engines[i].PoolGroup];
                double total = 0;
                for (int n = 0; n < group.Length; n++) total += fuel.NetworkAvailableKg[group[n]];
                if (total > 0) for (int n = 0; n < group.Length; n++)
                {
                    double share = fuel.NetworkAvailableKg[group[n]] / total;
                    demand[group[n]] += fuel.EngineDemandKg[i] / dt * share;
                    weighted[group[n]] += push * share;
                }
            }
            else
            {
                int network = topology.Engines[i].NetworkIndex;
                demand[network] += fuel.EngineDemandKg[i] / dt;
                weighted[network] += push;
            }
        }
        // The direction comes from all engines together, including those that burn no propellant.
        schedule.Direction = PushDirection(pushes, pushSum, vessel);
        double steerable = common.Dot(schedule.Direction);
        // With infinite fuel the whole push along the direction runs for ever as one segment with
        // no mass flow.
        if (world.InfiniteFuelFor(vessel))
        {
            double energized = pushes.Dot(schedule.Direction);
            if (energized > 0) schedule.Add(double.PositiveInfinity, 0, energized);
            return schedule;
        }

        double exhausted = 0;
        while (true)
        {
            double flow = 0;
            Vec2D push = Vec2D.Zero;
            double lowest = double.PositiveInfinity;
            double highest = 0;
            for (int i = 0; i < networks; i++)
            {
                if (demand[i] <= 0) continue;
                // Time at which this network runs dry at its present demand. Networks that ran dry
                // at or before the previous segment end are left out.
                double end = fuel.NetworkAvailableKg[i] / demand[i];
                if (end <= exhausted) continue;
                flow += demand[i];
                push += weighted[i];
                lowest = Math.Min(lowest, end);
                highest = Math.Max(highest, end);
            }
            if (flow <= 0) break;
            // Once a network has dropped out, if the remaining push turns away from the scheduled
            // direction, the schedule is exact only up to that moment.
            if (exhausted > 0 && Turns(common + push, schedule.Direction, pushSum)) {
                schedule.ExactUntil = exhausted;
                return schedule;
            }
            // Each segment ends when the first remaining network runs dry and carries only the
            // thrust component along the direction. Example: network A with 100 kg at 1 kg/s and
            // network B with 300 kg at 1 kg/s give a segment ending at 100 s with flow 2, then one
            // ending at 300 s with flow 1.
            schedule.Add(lowest, flow, steerable + push.Dot(schedule.Direction));
            // Out of segments while networks still run: the schedule is exact only up to here.
            if (schedule.Count >= MaximumBurnSegments - 1 && lowest < highest) {
                schedule.ExactUntil = lowest;
                return schedule;
            }
            exhausted = lowest;
        }
        if (exhausted > 0 && Turns(common, schedule.Direction, pushSum)) {
            schedule.ExactUntil = exhausted;
            return schedule;
        }
        // After every network is dry, engines that burn no propellant keep thrusting with no mass
        // flow.
        if (steerable > 0)
            schedule.Add(double.PositiveInfinity, 0, steerable);
        return schedule;
    }

    // World direction of an engine's thrust, including its gimbal and the vessel's pose.
    private static Vec2D EngineDirection(Vessel vessel, VesselPoseSnapshot pose,
        in VesselBlueprintRuntimeInfo.EngineThrustUnit unit) => VesselCollisionGeometry.BodyLocalToWorld(
        pose.TransformBodyPose(unit.Part.InstanceId, unit.RestBodyPosition,
            EngineGimbal.Rotate(unit.RestBodyDirection, ThrustGimbal.CentreFor(vessel.State, in unit))).direction,
        vessel.State.Angle);

    // A directionless resultant (opposing engines) has no axis to steer along;
    // fall back to the ship's nose.
    private static Vec2D PushDirection(Vec2D push, double pushSum, Vessel vessel)
    {
        // Example: two equal opposed engines give a near-zero resultant, so the nose direction is
        // used.
        double magnitude = push.Length;
        return magnitude > TurnedPushSine * pushSum
            ? push / magnitude
            : FlightOrientation.NoseDirection(VesselControlFrame.NoseAngle(vessel));
    }

    // True when the push points backward or sideways from the scheduled direction.
    private static bool Turns(Vec2D push, Vec2D direction, double pushSum)
    {
        // A near-zero push never counts as turned. Otherwise any sideways component above 1e-9 of
        // its magnitude, or any backward component, does.
        double magnitude = push.Length;
        return magnitude > TurnedPushSine * pushSum
            && (push.Dot(direction) < 0
                || Math.Abs(push.Cross(direction)) > TurnedPushSine * magnitude);
    }

    /// <summary>
    /// Weights each enabled, uncovered engine by its thrust per throttle, ignoring fuel and
    /// throttle. Without a blueprint the nose direction is used.
    /// </summary>
    public static Vec2D ThrustDirection(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint is null) return FlightOrientation.NoseDirection(vessel.State.Angle);
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        var engines = info.EngineThrustUnits;
        var state = vessel.State;
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
        Vec2D push = Vec2D.Zero;
        double pushSum = 0;
        for (int i = 0; i < engines.Length; i++)
        {
            ref readonly var unit = ref engines[i];
            string id = unit.Part.InstanceId;
            if (unit.ThrustPerThrottle <= 0 || state.DisabledEngineIds.Contains(id)
                || VesselFuel.IsEngineCovered(blueprint, state, id, unit.StaticallyCovered,
                    info.HasFairings))
                continue;
            push += EngineDirection(vessel, pose, in unit) * unit.ThrustPerThrottle;
            pushSum += unit.ThrustPerThrottle;
        }
        return PushDirection(push, pushSum, vessel);
    }

    /// <summary>
    /// Live mass plus, for each radioisotope generator tank with capacity, the gap between its
    /// capacity and its contents.
    /// </summary>
    private static double CruiseMass(Vessel vessel, VesselBlueprintRuntimeInfo info)
    {
        var state = vessel.State;
        double mass = VesselFuel.LiveMass(vessel);
        foreach (var generator in info.RadioisotopeGenerators)
        {
            TankSpec? tank = generator.Def.Tank;
            if (tank is not null && tank.Capacity > 0
                && state.TankFuelKg.TryGetValue(generator.Part.InstanceId, out var contents))
                mass += Math.Max(0, tank.Capacity - contents);
        }
        return mass;
    }

    /// <summary>
    /// Zero for a disabled or covered engine, an electric engine that is starved or would starve in
    /// the forecast, or a propellant engine with no demand. Propellant engines run at their
    /// fuel-limited level and the rest at the level commanded by the master throttle.
    /// </summary>
    private static double EngineThrust(WorldState world, Vessel vessel,
        GridBlueprint bp, VesselBlueprintRuntimeInfo info, VesselFuel.FuelBurnScratch fuel, int e,
        double forecastSeconds)
    {
        ref readonly var unit = ref fuel.Topology.Engines[e];
        var state = vessel.State;
        string id = unit.Part.InstanceId;
        if (state.DisabledEngineIds.Contains(id)
            || VesselFuel.IsEngineCovered(bp, state, in unit))
            return 0;
        if (unit.Def.IsElectricEngine && (forecastSeconds > 0
                ? ElectricSource.WillStarve(world, vessel, id, forecastSeconds)
                : state.ElectricallyStarvedEngineIds.Contains(id)))
            return 0;
        double level = unit.Def.Engine!.CommandedLevel(VesselFuel.MasterThrottle(state));
        if (unit.Def.BurnsPropellant)
        {
            if (fuel.EngineDemandKg[e] <= 0) return 0;
            level = fuel.EngineLevels[e];
        }
        return info.EngineThrustUnits[e].ThrustPerThrottle
            * unit.Def.AtmosphericThrustScale(0) * level;
    }

    /// <summary>
    /// Completes arrival at the star captured along from-to, shifting the whole formation to the
    /// arrival point. Fails when the craft is too fast, still braking above its goal toward the
    /// selected target, or not captured.
    /// </summary>
    private static bool TryCompleteArrival(WorldState world, Vessel vessel, InterstellarVesselState galactic,
        Vec2D from, Vec2D to, bool slowStraightCoast, double brakeGoal, Vec2D burnDirection)
    {
        if (!CanArriveAt(galactic.VelocityMetresPerSecond.Length)) return false;
        if (brakeGoal > 0 && SelectedTarget(world) is { } target)
        {
            var velocity = NavigationProperVelocity(world, vessel);
            // Still braking towards the selected target: arrive only once slow enough.
            if (burnDirection.Dot(velocity) < 0 && Closing(target, galactic.PositionLightYears, velocity)
                && Speed(velocity) > brakeGoal)
                return false;
        }
        var segment = to - from;
        // Passed stars are collected for the step even when there is no capture.
        var system = FindEarliestCapture(world, galactic, from, segment, out var fraction);
        CollectPassedStars(world, galactic, from, segment);
        if (system is null) return false;
        Vec2D arrival;
        // Only a slow straight coast arrives at the exact entry point. Otherwise the end point
        // itself must lie inside a shell.
        if (slowStraightCoast && fraction > 0)
            arrival = from + segment * fraction;
        else
        {
            system = FindEarliestCapture(world, galactic, to, Vec2D.Zero, out _);
            if (system is null) return false;
            arrival = to;
        }
        // Pending detonations are resolved first, then arrival is retried as a zero-length test at
        // the surviving vessel's position, with the straight-coast option off.
        if (ConsumeBombsBeforeFrameChange(world))
        {
            var survivor = world.ById(vessel.Id) ?? world.ById(world.ActiveVesselId);
            foreach (var candidate in world.Vessels)
            {
                var state = world.Galaxy.StateFor(candidate.Id);
                if (state is null) continue;
                state.VelocityMetresPerSecond = GalaxyVelocity(world, candidate);
                survivor ??= candidate;
            }
            var survivorState = survivor is null ? null : world.Galaxy.StateFor(survivor.Id);
            if (survivorState is null) return false;
            return TryCompleteArrival(world, survivor!, survivorState, survivorState.PositionLightYears,
                survivorState.PositionLightYears, false, brakeGoal, burnDirection);
        }
        // Every interstellar state and the frame origin move by the same shift, so the formation
        // keeps its shape around the arrival point.
        var shift = arrival - galactic.PositionLightYears;
        world.Galaxy.MoveInterstellarLocalFrameOrigin(shift);
        foreach (var state in world.Galaxy.InterstellarVesselMap.Values)
        {
            state.PositionLightYears = state.PositionLightYears + shift;
            state.EpochSimTime = world.SimTime;
        }
        galactic.PositionLightYears = arrival;
        return world.CompleteInterstellarArrival(vessel, system, arrival, galactic.VelocityMetresPerSecond);
    }

    // Fraction of the segment at which it enters the circle; a degenerate segment tests its start point.
    internal static bool TryIntersectionFraction(Vec2D from, Vec2D segment, Vec2D systemPosition,
        double radius, out double fraction)
    {
        // Example: from (0, 0), segment (10, 0), centre (5, 1), radius 2: along is 5, the
        // half-chord is sqrt(3), about 1.73, so the fraction is about 0.327. A start inside clamps
        // to zero. A circle wholly behind the start or past the end gives false.
        var toSystem = systemPosition - from;
        var lengthSquared = segment.LengthSquared;
        if (lengthSquared < 1e-30)
        {
            fraction = 0;
            return toSystem.Length < radius;
        }
        var length = Math.Sqrt(lengthSquared);
        var direction = segment / length;
        var along = toSystem.Dot(direction);
        var perpendicular = toSystem - direction * along;
        var missSquared = perpendicular.LengthSquared;
        if (missSquared > radius * radius)
        {
            fraction = 0;
            return false;
        }
        var halfChord = Math.Sqrt(radius * radius - missSquared);
        var enter = (along - halfChord) / length;
        if ((along + halfChord) / length < 0 || enter > 1)
        {
            fraction = 0;
            return false;
        }
        fraction = Math.Clamp(enter, 0, 1);
        return true;
    }

    /// <summary>
    /// Starts from the chosen hit and scans catalog, generated, member and target shells that
    /// contain the point. A candidate replaces the current best when StellarSoiBoundary.StrongerAt
    /// prefers its field.
    /// </summary>
    private static void StrongestCaptureAt(WorldState world, InterstellarVesselState galactic, Vec2D point,
        ref StarSystemDef? system, ref int generated, ref int member)
    {
        var strongestPosition = member >= 0 ? _memberArrivalCandidates![member].PositionLightYears
            : generated >= 0 ? _proceduralArrivalCandidates![generated].PositionLightYears
            : system!.PositionLightYears;
        var strongestMass = member >= 0 ? MemberMass(_memberArrivalCandidates![member])
            : generated >= 0 ? CaptureMass(_proceduralArrivalCandidates![generated])
            : system!.Star.MassSolar;
        var candidates = _arrivalCandidates!;
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (IsUnclearedDeparture(galactic, candidate.Id)
                || !ContainsCapture(point, candidate.PositionLightYears, _arrivalCandidateRadii![i])
                || !StellarSoiBoundary.StrongerAt(point, candidate.PositionLightYears,
                    candidate.Star.MassSolar, strongestPosition, strongestMass))
                continue;
            system = candidate;
            generated = -1;
            member = -1;
            strongestPosition = candidate.PositionLightYears;
            strongestMass = candidate.Star.MassSolar;
        }
        var proceduralCandidates = _proceduralArrivalCandidates!;
        for (int i = 0; i < proceduralCandidates.Count; i++)
        {
            var candidate = proceduralCandidates[i];
            if (IsUnclearedDeparture(galactic, candidate)
                || !ContainsCapture(point, candidate.PositionLightYears, _proceduralArrivalRadii![i]))
                continue;
            var mass = CaptureMass(candidate);
            if (!StellarSoiBoundary.StrongerAt(point, candidate.PositionLightYears, mass,
                    strongestPosition, strongestMass))
                continue;
            system = null;
            generated = i;
            member = -1;
            strongestPosition = candidate.PositionLightYears;
            strongestMass = mass;
        }
        var memberSystems = _memberArrivalCandidates!;
        for (int i = 0; i < memberSystems.Count; i++)
        {
            var candidate = memberSystems[i];
            if (IsUnclearedDeparture(galactic, candidate.PositionLightYears)
                || !ContainsCapture(point, candidate.PositionLightYears, _memberArrivalRadii![i]))
                continue;
            var mass = MemberMass(candidate);
            if (!StellarSoiBoundary.StrongerAt(point, candidate.PositionLightYears, mass,
                    strongestPosition, strongestMass))
                continue;
            system = null;
            generated = -1;
            member = i;
            strongestPosition = candidate.PositionLightYears;
            strongestMass = mass;
        }
        var target = SelectedTarget(world);
        if (target is not null && !IsUnclearedDeparture(galactic, target.Id)
            && ContainsCapture(point, target.PositionLightYears, _selectedTargetRadius)
            && StellarSoiBoundary.StrongerAt(point, target.PositionLightYears, target.Star.MassSolar,
                strongestPosition, strongestMass))
        {
            system = target;
            generated = -1;
            member = -1;
        }
    }

    /// <summary>
    /// An edited star's mass takes precedence over the sampled mass.
    /// </summary>
    private static double CaptureMass(ProceduralStarSample sample) =>
        GeneratedStarMapCache.For(GalaxyOverlay.Current).Edited(sample)?.Star.MassSolar
        ?? ProceduralGalaxySampler.MassSolar(sample);

    /// <summary>
    /// Mass lookup order: an edited member, then a charted system's primary star, then the
    /// population draw for its rank.
    /// </summary>
    private static double MemberMass(StarClusterMembers.Member member)
    {
        var table = StarClusterMembers.For(member.Cluster);
        var edited = GeneratedStarMapCache.For(GalaxyOverlay.Current).Edited(table, member.Rank);
        if (edited is not null) return edited.Star.MassSolar;
        var charted = table.ChartedSystem(member.Rank);
        if (charted is not null) return charted.PrimaryStar.MassSolar;
        var draw = table.Draw(member.Rank);
        return StellarPopulation.MassSolar(in draw);
    }

    /// <summary>
    /// Inclusive of the surface.
    /// </summary>
    private static bool ContainsCapture(Vec2D point, Vec2D centre, double radius) =>
        (point - centre).LengthSquared <= radius * radius;

    /// <summary>
    /// Departs as TryCaptureDeparture does, then arrives at once in the destination star. The
    /// galactic position and velocity are taken from the local state before the departure
    /// registration runs.
    /// </summary>
    private static bool TransferOverlappingSoi(WorldState world, Vessel vessel, StarSystemDef current,
        StarSystemDef destination)
    {
        var offset = vessel.State.Position / MetresPerLightYear;
        var position = current.PositionLightYears + offset;
        var velocity = vessel.State.Velocity;
        var formation = new List<Vessel>();
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            var companion = world.Vessels[i];
            if (companion == vessel || companion.PrimaryBody != vessel.PrimaryBody)
                continue;
            if ((companion.State.Position - vessel.State.Position).Length <= FormationCaptureRadiusMetres)
                formation.Add(companion);
        }
        PutDeparting(world, vessel, current);
        for (int i = 0; i < formation.Count; i++)
            PutDeparting(world, formation[i], current);
        world.BeginInterstellarTransit(vessel, formation);
        return world.CompleteInterstellarArrival(vessel, destination, position, velocity);
    }

    /// <summary>
    /// Adds a neighbour whose shell lies within ownRadius of the current star and keeps the
    /// smallest squared gap. Example: a neighbour 5 ly away with a 2 ly radius has a gap of 3 and
    /// is kept when ownRadius is at least 3.
    /// </summary>
    private static void AddOverlapNeighbour(OverlapNeighbours neighbours, StarSystemDef current,
        double ownRadius, StarSystemDef? system, ProceduralStarSample sample, Vec2D position, double mass,
        double radius, StarClusterMembers.Member? member = null)
    {
        var offset = position - current.PositionLightYears;
        var gap = Math.Max(0, offset.Length - radius);
        if (gap > ownRadius) return;
        neighbours.Candidates.Add(new OverlapCandidate(system, sample, member, offset, mass, radius));
        neighbours.MinimumDistanceSquared = Math.Min(neighbours.MinimumDistanceSquared, gap * gap);
    }

    /// <summary>
    /// Records up to four stars whose full capture shell the step's segment enters from outside. It
    /// only runs while passing through, and skips the target and the uncleared departed star.
    /// </summary>
    private static void CollectPassedStars(WorldState world, InterstellarVesselState galactic,
        Vec2D from, Vec2D segment)
    {
        ForgetPassedStars();
        if (!PassesThroughStars(world) || segment.LengthSquared <= 0) return;
        var target = SelectedTarget(world);
        var cache = GeneratedStarMapCache.For(GalaxyOverlay.Current);
        var candidates = _arrivalCandidates!;
        var radii = _arrivalCandidateRadii!;
        for (int i = 0; i < candidates.Count && _passedStarCount < PassedStarsReportedPerStep; i++)
        {
            var candidate = candidates[i];
            if (!IsTarget(target, candidate.PositionLightYears)
                && !IsUnclearedDeparture(galactic, candidate.Id)
                && EntersZone(from, segment, candidate.PositionLightYears, radii[i]))
                NotePassed(cache.Resolve(candidate));
        }
        var proceduralCandidates = _proceduralArrivalCandidates!;
        var proceduralRadii = _proceduralArrivalRadii!;
        for (int i = 0; i < proceduralCandidates.Count && _passedStarCount < PassedStarsReportedPerStep; i++)
        {
            var candidate = proceduralCandidates[i];
            if (!IsTarget(target, candidate.PositionLightYears)
                && !IsUnclearedDeparture(galactic, candidate)
                && EntersZone(from, segment, candidate.PositionLightYears, proceduralRadii[i]))
                NotePassed(cache.Resolve(candidate));
        }
        var memberSystems = _memberArrivalCandidates!;
        var memberRadii = _memberArrivalRadii!;
        for (int i = 0; i < memberSystems.Count && _passedStarCount < PassedStarsReportedPerStep; i++)
        {
            var candidate = memberSystems[i];
            if (!IsTarget(target, candidate.PositionLightYears)
                && !IsUnclearedDeparture(galactic, candidate.PositionLightYears)
                && EntersZone(from, segment, candidate.PositionLightYears, memberRadii[i]))
                NotePassed(cache.Resolve(StarClusterMembers.For(candidate.Cluster), candidate.Rank));
        }
    }

    private static void NotePassed(StarSystemDef? star)
    {
        // A null star is skipped, so it never takes a reported slot.
        if (star is null) return;
        (_passedStars ??= new StarSystemDef[PassedStarsReportedPerStep])[_passedStarCount++] = star;
    }

    /// <summary>
    /// The array is cleared, so no star reference stays in the per-thread buffer.
    /// </summary>
    private static void ForgetPassedStars()
    {
        if (_passedStars is not null) Array.Clear(_passedStars);
        _passedStarCount = 0;
    }

    /// <summary>
    /// Each recorded star becomes one StarPassedEvent, and the record is then cleared.
    /// </summary>
    private static void PublishPassedStars(WorldState world)
    {
        for (int i = 0; i < _passedStarCount; i++)
        {
            var star = _passedStars![i];
            world.SimEvents.Add(new StarPassedEvent { StarSystemId = star.Id, StarName = star.Name });
        }
        ForgetPassedStars();
    }

    /// <summary>
    /// Runs a course scan to completion in one call and copies its stars into the given list.
    /// </summary>
    public static void StarsOnCourse(WorldState world, double aheadLightYears, List<StarOnCourse> into,
        int maximum)
    {
        var scan = new CourseStarScan();
        scan.Begin(world, aheadLightYears, maximum);
        while (scan.Scanning) scan.Step(world, int.MaxValue);
        into.Clear();
        into.AddRange(scan.Stars);
    }

    /// <summary>
    /// A point on a rendezvous path: proper time Tau, proper velocity, displacement in metres from
    /// the start, and coordinate time elapsed.
    /// </summary>
    private readonly record struct PathSample(double Tau, Vec2D Velocity, Vec2D Displacement,
        double CoordinateTime);

    private readonly partial struct RendezvousPath
    {
        /// <summary>
        /// Schedule integrated along the path.
        /// </summary>
        public readonly CruiseBurn Burn;
        public readonly Vec2D Thrust;
        public readonly double BurnTime;
        public readonly double Dt;
        public readonly PathSample Start;
        public readonly double StartGamma;

        public RendezvousPath(Vec2D properVelocity, CruiseBurn burn, Vec2D thrust, double dt)
        {
            Burn = burn;
            Thrust = thrust;
            Dt = dt;
            // The burn time is the last segment's end clamped to [0, dt]. With no schedule but a
            // nonzero thrust vector it lasts the whole step.
            BurnTime = burn.Burns
                ? Math.Clamp(burn.Ends[burn.Count - 1], 0, dt)
                : thrust.LengthSquared > 0 ? dt : 0;
            // The path starts at rest in its own terms: zero proper time, zero displacement and
            // zero coordinate time.
            Start = new PathSample(0, properVelocity, Vec2D.Zero, 0);
            StartGamma = RelativisticMotion.Gamma(properVelocity);
        }

        public void Sample(Span<PathSample> samples, double to)
        {
            int last = samples.Length - 1;
            samples[0] = Start;
            for (int i = 1; i <= last; i++)
                samples[i] = At(samples[i - 1], i == last ? to : to * i / last);
        }
    }

    /// <summary>
    /// Holds the fixed inputs for testing rendezvous stop conditions at a path sample. Its
    /// precedence is a formation merge, then the end of a braking or approach burn, then brake
    /// point, course correction and arrival.
    /// </summary>
    private readonly ref struct RendezvousContext
    {
        private readonly Dictionary<string, DormantFormation> _formations;
        private readonly PreciseTime _now;
        private readonly PreciseVec2 _pilotAt;
        private readonly bool _hasTarget;
        private readonly Vec2D _targetStart;
        private readonly Vec2D _targetVelocity;
        private readonly double _acceleration;
        private readonly Vec2D _nose;
        private readonly bool _watchBrakePoint, _watchCourse, _watchArrival;
        private readonly double _lead;
        private readonly bool _braking, _approaching;
        private readonly Vec2D _approachGoal;

        public RendezvousContext(Dictionary<string, DormantFormation> formations, PreciseTime now,
            PreciseVec2 pilotAt, bool hasTarget, Vec2D targetStart, Vec2D targetVelocity, double acceleration,
            Vec2D nose, bool watchBrakePoint, bool watchCourse, bool watchArrival, double lead,
            bool braking, bool approaching, Vec2D approachGoal)
        {
            _formations = formations;
            _now = now;
            _pilotAt = pilotAt;
            _hasTarget = hasTarget;
            _targetStart = targetStart;
            _targetVelocity = targetVelocity;
            _acceleration = acceleration;
            _nose = nose;
            _watchBrakePoint = watchBrakePoint;
            _watchCourse = watchCourse;
            _watchArrival = watchArrival;
            _lead = lead;
            _braking = braking;
            _approaching = approaching;
            _approachGoal = approachGoal;
        }

        /// <summary>
        /// Formation positions drift by their velocity times the sample's coordinate time, and the
        /// pilot's displacement is subtracted. Any member coming within 100,000 m ends the search
        /// with Merge.
        /// </summary>
        public RendezvousStop Holds(in PathSample sample, bool burning)
        {
            foreach (var candidate in _formations.Values)
            {
                var drift = DormantVelocity(candidate, _now) * sample.CoordinateTime;
                var formation = candidate.OriginAt(_now).Minus(_pilotAt) * MetresPerLightYear;
                var members = candidate.Vessels;
                for (int i = 0; i < members.Count; i++)
                {
                    var offset = formation + InterstellarFrame.LocalOffset(members[i].State.Position)
                        + drift - sample.Displacement;
                    if (offset.LengthSquared <= FormationCaptureRadiusMetres * FormationCaptureRadiusMetres)
                        return RendezvousStop.Merge;
                }
            }
            if (!_hasTarget) return RendezvousStop.None;
            // Target offset at this sample: its start offset plus its drift over the elapsed
            // coordinate time, minus the pilot's displacement.
            var target = _targetStart + _targetVelocity * sample.CoordinateTime - sample.Displacement;
            var relative = RelativisticMotion.CoordinateVelocity(sample.Velocity) - _targetVelocity;
            // While braking, the burn is done once the relative velocity no longer points against
            // the nose.
            if (burning && _braking)
                return relative.Dot(_nose) >= 0 ? RendezvousStop.BrakeDone : RendezvousStop.None;
            // The approach burn is done once the gap to the goal velocity along the nose is
            // closed. The check is skipped at the very first sample.
            if (burning && _approaching && sample.Tau > 0)
                if ((_approachGoal - relative).Dot(_nose) <= 0)
                    return RendezvousStop.BurnDone;
            if (_watchBrakePoint
                && DeepSpaceRendezvous.BrakeDue(target, relative, _acceleration, _lead))
                return RendezvousStop.BrakePoint;
            if (_watchCourse && !burning && !DeepSpaceRendezvous.OnCourse(target, relative, _acceleration))
                return RendezvousStop.CourseCorrection;
            // Arrival is reported only while coasting and within 2,400 m of the target.
            if (_watchArrival && !burning
                && target.LengthSquared <= 2400.0 * 2400.0)
                return RendezvousStop.Arrival;
            return RendezvousStop.None;
        }
    }

    /// <summary>
    /// Per-world cache of nearby stars whose shells overlap the current star's, stamped with the
    /// system id, overlay and deep-sky catalog.
    /// </summary>
    private sealed class OverlapNeighbours
    {
        public string? SystemId;
        public GalaxyOverlay? Overlay;
        public DeepSkyCatalog? DeepSky;
        public double MinimumDistanceSquared;
        public readonly List<OverlapCandidate> Candidates = new();
    }

    /// <summary>
    /// Entries live as long as their world does, since a ConditionalWeakTable does not keep its
    /// keys alive.
    /// </summary>
    private static readonly ConditionalWeakTable<WorldState, OverlapNeighbours> OverlapCache = new();

    /// <summary>
    /// A neighbour's identity in one of its three forms, its offset from the current star, its mass
    /// and its shell radius.
    /// </summary>
    private readonly record struct OverlapCandidate(StarSystemDef? System, ProceduralStarSample Sample,
        StarClusterMembers.Member? Member, Vec2D OffsetLightYears, double Mass, double Radius);

    /// A star lying on the vessel's current course.
    public readonly record struct StarOnCourse(string Id, string Name, Vec2D PositionLightYears,
        double RadiusLightYears, double AheadLightYears, bool ClosePass);

    /// Scans the course ahead in fixed stretches for stars lying on it.
    public sealed class CourseStarScan
    {
        /// <summary>
        /// The scan runs only while stars are being passed through. Begin leaves this null
        /// otherwise.
        /// </summary>
        private InterstellarVesselState? _galactic;
        private StarSystemDef? _target;
        private Vec2D _from, _direction;
        private double _length, _cursor;
        private int _maximum;
        private readonly List<StarOnCourse> _found = new(16);
        private readonly List<StarOnCourse> _stars = new(16);

        public IReadOnlyList<StarOnCourse> Stars => _stars;
        /// True while the scan still has stretches to search.
        public bool Scanning { get; private set; }

        /// <summary>
        /// Prepares a straight-line scan from the vessel's position along its present velocity. The
        /// last results stay in Stars until the scan finishes, unless clearShown is set. No moving
        /// active vessel, a non-positive length or a non-positive maximum clears Stars and leaves
        /// no scan running.
        /// </summary>
        public void Begin(WorldState world, double aheadLightYears, int maximum, bool clearShown = false)
        {
            _found.Clear();
            if (clearShown) _stars.Clear();
            Scanning = false;
            _galactic = world.Vessels.Count == 0 || !PassesThroughStars(world)
                ? null : world.Galaxy.StateFor(world.ActiveVesselId);
            if (_galactic is null || _galactic.VelocityMetresPerSecond.LengthSquared <= 0
                || aheadLightYears <= 0 || maximum <= 0)
            {
                _stars.Clear();
                return;
            }
            _from = _galactic.PositionAt(world.SimTime);
            _direction = _galactic.VelocityMetresPerSecond.Normalized();
            _target = SelectedTarget(world);
            _length = aheadLightYears;
            _cursor = 0;
            _maximum = maximum;
            Scanning = true;
        }

        /// <summary>
        /// Searches up to the given number of stretches, stopping early once maximum stars are
        /// found. When the course is covered or the maximum is reached, results are sorted by
        /// distance ahead, cut to the maximum and published.
        /// </summary>
        public void Step(WorldState world, int stretches)
        {
            if (!Scanning) return;
            var cache = GeneratedStarMapCache.For(GalaxyOverlay.Current);
            Span<Vec2D> path = stackalloc Vec2D[2];
            for (int step = 0; step < stretches && _cursor < _length && _found.Count < _maximum; step++)
            {
                double start = _cursor, length = Math.Min(CourseSearchStretchLightYears, _length - start);
                _cursor += length;
                var from = _from + (_direction * start);
                var segment = _direction * length;
                GatherCaptureCandidates(from + (segment * 0.5), length * 0.5);
                path[0] = from; path[1] = from + segment;
                GatherMemberCandidates(path, 0);
                var candidates = _arrivalCandidates!;
                for (int i = 0; i < candidates.Count; i++)
                {
                    var candidate = candidates[i];
                    if (OnCourse(start, length, candidate.PositionLightYears,
                            _arrivalCandidateRadii![i], out var ahead, out var miss))
                        Add(cache.Resolve(candidate), candidate.PositionLightYears, _arrivalCandidateRadii[i],
                            ahead, miss);
                }
                var procedural = _proceduralArrivalCandidates!;
                for (int i = 0; i < procedural.Count; i++)
                {
                    var candidate = procedural[i];
                    if (OnCourse(start, length, candidate.PositionLightYears,
                            _proceduralArrivalRadii![i], out var ahead, out var miss))
                        Add(cache.Resolve(candidate), candidate.PositionLightYears, _proceduralArrivalRadii[i],
                            ahead, miss);
                }
                var members = _memberArrivalCandidates!;
                for (int i = 0; i < members.Count; i++)
                {
                    var candidate = members[i];
                    if (OnCourse(start, length, candidate.PositionLightYears,
                            _memberArrivalRadii![i], out var ahead, out var miss))
                        Add(cache.Resolve(StarClusterMembers.For(candidate.Cluster), candidate.Rank),
                            candidate.PositionLightYears, _memberArrivalRadii[i], ahead, miss);
                }
            }
            if (_cursor < _length && _found.Count < _maximum) return;
            // Sorting before the cut keeps the nearest stars when more than the maximum were
            // found.
            _found.Sort((left, right) => left.AheadLightYears.CompareTo(right.AheadLightYears));
            if (_found.Count > _maximum) _found.RemoveRange(_maximum, _found.Count - _maximum);
            _stars.Clear();
            _stars.AddRange(_found);
            Scanning = false;
        }

        private bool OnCourse(double start, double length, Vec2D position,
            double radius, out double ahead, out double miss) =>
            InterstellarFlightResolver.OnCourse(_galactic!,
                _target, _from, _direction, start, length, position, radius, _found,
                out ahead, out miss);

        /// <summary>
        /// A star counts as a close pass when the course misses its centre by no more than the
        /// passing capture radius.
        /// </summary>
        private void Add(StarSystemDef? star, Vec2D position, double radius, double ahead, double miss)
        {
            if (star is null) return;
            bool closePass = miss <= PassingCaptureRadiusLightYears;
            _found.Add(new StarOnCourse(star.Id, star.Name,
                position, radius, ahead, closePass));
        }
    }

    /// <summary>
    /// A star lies on course when the line passes within its radius and it is not the target, the
    /// uncleared departed star, or a star already found. Its distance ahead is clamped at zero to
    /// choose the stretch. Stars behind count only while the start lies inside their shell.
    /// Example: a star 5.5 ly ahead falls in the stretch from 4 to 8.
    /// </summary>
    private static bool OnCourse(InterstellarVesselState galactic,
        StarSystemDef? target, Vec2D from, Vec2D direction, double start, double length,
        Vec2D position, double radius, List<StarOnCourse> found,
        out double ahead, out double miss)
    {
        Vec2D relative = position - from;
        double along = relative.Dot(direction);
        miss = Math.Abs(relative.Cross(direction));
        ahead = along;
        if (miss >= radius || IsTarget(target, position)
            || IsUnclearedDeparture(galactic, position)) return false;
        double shown = Math.Max(along, 0);
        if (shown < start || shown >= start + length) return false;
        if (along < 0 && relative.LengthSquared >= radius * radius) return false;
        for (int i = 0; i < found.Count; i++)
            if ((found[i].PositionLightYears - position).LengthSquared < 1e-18) return false;
        return true;
    }

    /// <summary>
    /// Positions within 1e-9 light years count as the target.
    /// </summary>
    private static bool IsTarget(StarSystemDef? target, Vec2D position) =>
        target is not null && (target.PositionLightYears - position).LengthSquared < 1e-18;

    // True when the segment enters the star's shell from outside it.
    private static bool EntersZone(Vec2D from, Vec2D segment, Vec2D center, double radius)
    {
        // A segment that starts inside the shell does not enter it.
        if ((center - from).LengthSquared < Square(radius)) return false;
        // With the start outside, any intersection is an entry.
        return TryIntersectionFraction(from, segment, center, radius, out _);
    }
}
