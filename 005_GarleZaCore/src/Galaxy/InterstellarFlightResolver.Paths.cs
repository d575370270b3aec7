using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Galaxy;

public static partial class InterstellarFlightResolver
{
    private readonly partial struct ArrivalPath
    {
        /// <summary>The proper velocity's component along the burn direction: negative while the burn still opposes the motion.</summary>
        public double Along(Vec2D properVelocity) => properVelocity.Dot(Burn.Direction);
    }

    private readonly partial struct RendezvousPath
    {
        /// <summary>
        /// The path at proper time <paramref name="tau"/>, advanced from <paramref name="known"/>: on
        /// the burn schedule when there is one, else under <see cref="Thrust"/> until
        /// <see cref="BurnTime"/> and coasting after.
        /// </summary>
        public PathSample At(in PathSample known, double tau)
        {
            if (!(tau > known.Tau)) return known;
            RelativisticMotion.Step step;
            if (Burn.Burns)
            {
                step = Burn.Advance(known.Velocity, known.Tau, tau - known.Tau);
            }
            else
            {
                double burning = Math.Clamp(BurnTime - known.Tau, 0, tau - known.Tau);
                var thrusting = RelativisticMotion.Advance(known.Velocity, Thrust, burning);
                var coast = RelativisticMotion.Advance(thrusting.ProperVelocity, Vec2D.Zero, tau - known.Tau - burning);
                step = new RelativisticMotion.Step(coast.ProperVelocity, thrusting.Displacement + coast.Displacement,
                    thrusting.CoordinateTime + coast.CoordinateTime);
            }
            return new PathSample(tau, step.ProperVelocity, known.Displacement + step.Displacement,
                known.CoordinateTime + step.CoordinateTime);
        }
    }
}

public static partial class InterstellarFlightResolver
{
    /// <summary>
    /// Moves a parked formation along its rails to universe time <paramref name="now"/>. Each stretch
    /// of up to <see cref="FormationArrivalChunkLightYears"/> is checked for a star's sphere entered on
    /// the way (the departed system's only once the formation has cleared it); there the formation
    /// stops (<see cref="DormantFormation.StopAt"/>). A real-time tick checks at most
    /// <see cref="FormationArrivalChunksPerTick"/> stretches, advances that far and resumes next tick.
    /// </summary>
    internal static void AdvanceDormantFormation(WorldState world, DormantFormation formation, PreciseTime now,
        bool realTimeContext = false, bool emitLifecycle = true)
    {
        Vec2D velocity = formation.CoordinateVelocity;
        double speed = velocity.Length;
        PreciseTime until = now;
        if (formation.StopAt is null && speed > 0)
        {
            Vec2D direction = velocity / speed;
            GalacticCatalog catalog = GalacticCatalog.Default;
            PreciseTime from = formation.ArrivalCheckedUntil.Minus(formation.Epoch) > 0 ? formation.ArrivalCheckedUntil : formation.Epoch;
            if (!formation.HasClearedDepartureBoundary
                && (catalog.TryById(formation.DepartedSystemId) is not { } departed
                    || (formation.OriginAt(from).Value - departed.PositionLightYears).Length > StellarSoiBoundary.RadiusLightYears(departed)))
                formation.HasClearedDepartureBoundary = true;
            double chunkSeconds = FormationArrivalChunkLightYears * MetresPerLightYear / speed;
            for (int chunk = 0; now.Minus(from) > 0; chunk++)
            {
                if (realTimeContext && chunk >= FormationArrivalChunksPerTick) { until = from; break; }
                double seconds = Math.Min(chunkSeconds, now.Minus(from));
                Vec2D start = formation.OriginAt(from).Value;
                double length = seconds * speed / MetresPerLightYear;
                if (catalog.NearestStar(start + direction * (0.5 * length), 0.5 * length + 1.0) is { } star
                    && (star.Id != formation.DepartedSystemId || formation.HasClearedDepartureBoundary)
                    && StellarSoiBoundary.TryRayEntryDistanceLightYears(start, direction, star.PositionLightYears,
                        StellarSoiBoundary.RadiusLightYears(star), out double entry)
                    && entry >= 0 && entry <= length)
                {
                    formation.StopAt = from.Add(entry * MetresPerLightYear / speed);
                    formation.ArrivalCheckedUntil = formation.StopAt.Value;
                    break;
                }
                from = from.Add(seconds);
                formation.ArrivalCheckedUntil = from;
            }
        }
        formation.AdvanceTo(until);
    }
}

public static partial class InterstellarFlightResolver
{
    /// <summary>
    /// Whether a craft still inside its own star's sphere stands where a neighbouring star's sphere
    /// overlaps it and that star pulls harder; <paramref name="overlap"/> is that neighbour.
    /// </summary>
    private static bool TryFindOverlappingSoi(WorldState world, Vessel vessel, StarSystemDef current, out StarSystemDef? overlap)
    {
        overlap = null;
        var neighbours = OverlapCache.GetOrCreateValue(world);
        if (neighbours.SystemId != current.Id || !ReferenceEquals(neighbours.Overlay, GalaxyOverlay.Current)
            || !ReferenceEquals(neighbours.DeepSky, DeepSkyCatalog.Current))
            GatherOverlapNeighbours(neighbours, current);
        Vec2D offset = vessel.State.Position / MetresPerLightYear;
        // Nearer its star than the nearest neighbour's shell, the craft is in no other sphere.
        if (offset.LengthSquared < neighbours.MinimumDistanceSquared) return false;
        Vec2D position = current.PositionLightYears + offset;
        foreach (var star in neighbours.Candidates)
        {
            if ((offset - star.OffsetLightYears).Length > star.Radius
                || !StellarSoiBoundary.StrongerAt(position, current.PositionLightYears + star.OffsetLightYears, star.Mass,
                    current.PositionLightYears, current.Star.MassSolar)) continue;
            var cache = GeneratedStarMapCache.For(GalaxyOverlay.Current);
            overlap = star.System ?? (star.Member is { } member
                ? cache.Resolve(StarClusterMembers.For(member.Cluster), member.Rank) : cache.Resolve(star.Sample));
            return true;
        }
        return false;
    }

    /// <summary>
    /// The catalogued, generated and cluster-member stars whose spheres reach into the current star's,
    /// kept for the current star, overlay and deep-sky catalog.
    /// </summary>
    private static void GatherOverlapNeighbours(OverlapNeighbours neighbours, StarSystemDef current)
    {
        neighbours.SystemId = current.Id;
        neighbours.Overlay = GalaxyOverlay.Current;
        neighbours.DeepSky = DeepSkyCatalog.Current;
        neighbours.MinimumDistanceSquared = double.PositiveInfinity;
        neighbours.Candidates.Clear();
        double ownRadius = StellarSoiBoundary.RadiusLightYears(current);
        Vec2D centre = current.PositionLightYears;
        // Widened by the largest sphere, so every star whose shell reaches the current one is found.
        double reach = ownRadius + GalacticCatalog.Default.LargestSoiRadiusLightYears;
        var stars = new List<StarSystemDef>();
        GalacticCatalog.Default.QueryCircleInto(centre, reach, stars);
        foreach (var star in stars)
            if (star.Id != current.Id)
                AddOverlapNeighbour(neighbours, current, ownRadius, star, default, star.PositionLightYears,
                    star.Star.MassSolar, StellarSoiBoundary.RadiusLightYears(star));
        if (!GalacticCatalog.Default.GeneratesStars) return;
        // A generated or member current star is left out by its position.
        var samples = new List<ProceduralStarSample>();
        ProceduralGalaxySampler.QueryInteractiveInto(centre - new Vec2D(reach, reach), centre + new Vec2D(reach, reach), samples);
        foreach (var sample in samples)
            if (!sample.PositionLightYears.Equals(centre))
                AddOverlapNeighbour(neighbours, current, ownRadius, null, sample, sample.PositionLightYears,
                    CaptureMass(sample), StellarSoiBoundary.RadiusLightYears(sample));
        var members = new List<StarClusterMembers.Member>();
        StarClusterMembers.QuerySegmentInto(centre, centre, ownRadius, members, new HashSet<long>());
        foreach (var member in members)
            if (!member.PositionLightYears.Equals(centre))
                AddOverlapNeighbour(neighbours, current, ownRadius, null, default, member.PositionLightYears,
                    MemberMass(member), member.SoiLightYears, member);
    }
}

public static partial class InterstellarFlightResolver
{
    /// <summary>
    /// How much of a <paramref name="dt"/> step the active interstellar craft may take: while a brake
    /// toward the selected star runs, the step ends where the brake goal is met, the speed along the
    /// burn bottoms out or the ship starts to recede; and it ends at the first entry into a capture
    /// zone reached slowly enough, which sets <paramref name="arrives"/>.
    /// </summary>
    private static double SearchArrival(WorldState world, double dt, out bool arrives, out double brakeGoal)
    {
        arrives = false;
        brakeGoal = 0;
        if (!(dt > 0) || world.Vessels.Count == 0) return dt;
        var vessel = world.ById(world.ActiveVesselId);
        if (vessel is null || world.Galaxy.StateFor(vessel.Id) is not { } galactic) return dt;
        CruiseBurn burn = PredictCruiseBurn(world, vessel, dt, out _, false);
        Vec2D position = galactic.PositionAt(world.SimTime);
        Vec2D velocity = NavigationProperVelocity(world, vessel);
        brakeGoal = ArrivalBrakeGoal(world, vessel, in burn, position, velocity, dt);
        StarSystemDef? target = SelectedTarget(world);
        var path = new ArrivalPath(velocity, position, burn, dt, brakeGoal, target);
        int count = (burn.Burns ? ArrivalSlices : 1) + 1;
        Span<double> times = stackalloc double[ArrivalSlices + 1];
        Span<Vec2D> velocities = stackalloc Vec2D[ArrivalSlices + 1];
        Span<Vec2D> points = stackalloc Vec2D[ArrivalSlices + 1];
        path.Sample(0, dt, times[..count], velocities[..count], points[..count]);
        double limit = dt;
        if (brakeGoal > 0 && target is not null)
        {
            double acceleration = MaximumProperAcceleration(vessel);
            foreach (BrakeCheck check in (ReadOnlySpan<BrakeCheck>)[BrakeCheck.AtGoal, BrakeCheck.PastLowest, BrakeCheck.Receding])
                limit = Math.Min(limit, FirstMoment(in path, times[..count], velocities[..count], points[..count],
                    limit, check, target, brakeGoal, acceleration));
        }
        if (FirstArrival(world, galactic, in path, 0, limit, burn.Burns, out double at)
            && SlowAt(in path, times[..count], velocities[..count], points[..count], at))
        {
            arrives = true;
            limit = Math.Min(limit, Overshoot(at, dt));
        }
        return limit;
    }
}
