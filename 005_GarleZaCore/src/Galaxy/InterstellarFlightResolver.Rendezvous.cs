/*
 * Folds dormant formations into the live world when the interstellar pilot comes within capture
 * reach of them, and resolves any rendezvous target, live or dormant, into an offset and a
 * relative velocity from the pilot. ResolveDormantFormations advances every dormant formation to
 * the current universe time before measuring it. It merges those in reach, then hands the active
 * vessel to the world's split of distant members. TrimPass backs the two match-range queries, and
 * small geometric helpers give entry times, coast moments and bisected stop times along a
 * rendezvous path. InsideAnyZone refills the per-thread arrival candidate buffers shared with the
 * main resolver, so any earlier contents are lost.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Galaxy;

public static partial class InterstellarFlightResolver
{
    /// <summary>
    /// Returns false straight away when there is no active vessel or it is not interstellar.
    /// Otherwise it returns true only when a merge succeeded for a formation that holds the current
    /// navigation target. A merge of any other formation still happens but does not count as
    /// arrival.
    /// </summary>
    public static bool ResolveDormantFormations(WorldState world)
    {
        var active = world.ById(world.ActiveVesselId);
        if (active is null || !world.Galaxy.IsInterstellar(active.Id)) return false;
        var dormant = world.Galaxy.DormantFormationMap;
        bool arrived = false;
        if (dormant.Count > 0)
        {
            PreciseTime now = world.UniverseTime;
            // A per-thread list, created once with room for four entries. It is cleared before and
            // after use, so no formation reference outlives the call.
            var nearby = _formationsInReach ??= new List<DormantFormation>(4);
            nearby.Clear();

            // The pilot's local offset is placed in precise galactic coordinates, so it can be
            // differenced against formation origins without losing the metre-scale detail.
            PreciseVec2 pilotAt = world.Galaxy.FramePointPrecise(
                InterstellarFrame.LocalOffset(active.State.Position));
            foreach (var formation in dormant.Values)
            {
                // Each formation is advanced to now before its distance is measured, so the
                // capture test sees where it is at this moment and not where it last stood.
                AdvanceDormantFormation(world, formation, now, realTimeContext: true);
                // A formation is in reach when any single member lies within
                // FormationCaptureRadiusMetres (100,000 m) of the pilot, not its origin.
                if (NearestMemberMetres(formation, pilotAt, now) <= FormationCaptureRadiusMetres)
                    nearby.Add(formation);
            }

            // Capture is decided for every dormant formation first, and only then are the
            // collected ones merged.
            for (int i = 0; i < nearby.Count; i++)
            {
                var formation = nearby[i];
                // Whether the formation holds the navigation target is read before the merge call.
                bool navigationBody = world.NavTargetVesselId is { } id
                    && formation.Contains(id);
                if (world.MergeDormantFormation(formation) && navigationBody)
                    arrived = true;
            }
            nearby.Clear();
        }
        // This runs on every call that passed the opening check, even when no dormant formation
        // exists. It receives the 200,000 m split radius and the 100,000 m capture radius.
        world.SplitDistantFormationMembers(active,
            SplitRadiusMetres, FormationCaptureRadiusMetres);
        return arrived;
    }

    /// <summary>
    /// Distance in metres from the pilot to the closest member. The origin gap is taken in precise
    /// light years, scaled to metres, and then each member's local offset is added. An empty
    /// formation gives positive infinity, so it is never captured. Example: an origin 1e-10 ly
    /// (about 946,073 m) east of the pilot and a member 900,000 m west of that origin put the
    /// member about 46,073 m away.
    /// </summary>
    private static double NearestMemberMetres(DormantFormation formation, PreciseVec2 pilot, PreciseTime now)
    {
        PreciseVec2 origin = formation.OriginAt(now);
        // The subtraction happens in precise light years before scaling, so two nearly equal
        // galactic positions still give an exact metre offset.
        Vec2D formationFromPilot = origin.Minus(pilot) * MetresPerLightYear;
        double nearest = double.PositiveInfinity;
        var members = formation.Vessels;
        for (int i = 0; i < members.Count; i++)
        {
            nearest = Math.Min(nearest,
                (formationFromPilot + InterstellarFrame.LocalOffset(members[i].State.Position)).Length);
        }
        return nearest;
    }

    /// Resolves a live or dormant interstellar vessel relative to the pilot:
    /// offset to it and relative velocity.
    public static bool TryRelativeTarget(WorldState world, Vessel pilot, string targetId,
        out Vec2D toTarget, out Vec2D relativeVelocity, out bool live)
    {
        // All outputs are reset first, so every false return leaves zero vectors and live set to
        // false.
        toTarget = Vec2D.Zero;
        relativeVelocity = Vec2D.Zero;
        live = false;
        if (!world.Galaxy.IsInterstellar(pilot.Id)) return false;
        // A live target must also be interstellar. Its offset is then a plain difference of local
        // positions, because both craft share the local frame.
        if (world.ById(targetId) is { } vessel)
        {
            if (!world.Galaxy.IsInterstellar(vessel.Id)) return false;
            toTarget = vessel.State.Position - pilot.State.Position;
            // Relative velocity is the pilot's galaxy velocity minus the target's, so it is
            // positive along the direction in which the pilot gains on it.
            relativeVelocity = GalaxyVelocity(world, pilot) - GalaxyVelocity(world, vessel);
            live = true;
            return true;
        }
        // With no live vessel of that id, the target must be a member of a dormant formation, or
        // the call fails.
        if (world.FormationVesselById(targetId, out var formation) is not { } held)
            return false;
        PreciseTime now = world.UniverseTime;
        PreciseVec2 pilotAt = world.Galaxy.FramePointPrecise(
            InterstellarFrame.LocalOffset(pilot.State.Position));
        // The member's precise position at universe time now, less the pilot's, is scaled from
        // light years to metres.
        toTarget = formation.MemberAt(held, now).Minus(pilotAt) * MetresPerLightYear;
        relativeVelocity = GalaxyVelocity(world, pilot) - DormantVelocity(formation, now);
        return true;
    }

    /// <summary>
    /// A dormant formation moves at its constant coordinate velocity until its stop time. From that
    /// moment on, or with the stop time already past, its velocity is zero. A formation with no
    /// stop time keeps moving.
    /// </summary>
    private static Vec2D DormantVelocity(DormantFormation formation, PreciseTime now)
        => formation.StopAt is { } stop && stop.Minus(now) <= 0
            ? Vec2D.Zero : formation.CoordinateVelocity;

    /// <summary>
    /// True while a thrusting, non-braking approach is headed for a pass whose range is still
    /// beyond SplitRadiusMetres (200,000 m).
    /// </summary>
    public static bool TrimsOutsideMatchRange(WorldState world)
    {
        return TrimPass(world) is { } range && range > SplitRadiusMetres;
    }

    /// <summary>
    /// Cuts the active vessel's engine once the predicted pass range falls to 200,000 m or less.
    /// With no pass prediction nothing changes.
    /// </summary>
    public static void EndTrimInMatchRange(WorldState world)
    {
        if (TrimPass(world) is { } range && range <= SplitRadiusMetres)
            world.ActiveVessel.State.EngineOn = false;
    }

    /// <summary>
    /// Gives null when there is no rendezvous target, the pilot is not thrusting, the target cannot
    /// be resolved, or the thrust counts as braking against the relative velocity. It also gives
    /// null when DeepSpaceRendezvous.Pass yields no pass. Otherwise it gives the pass range.
    /// </summary>
    private static double? TrimPass(WorldState world)
    {
        if (!HasRendezvousTarget(world)) return null;
        Vessel pilot = world.ActiveVessel;
        // The null-forgiving target id is backed by HasRendezvousTarget above, which requires a
        // non-null navigation target.
        if (!VesselFuel.IsThrusting(pilot) || !TryRelativeTarget(
                world, pilot, world.NavTargetVesselId!,
                out var toTarget, out var relative, out _)
            || DeepSpaceRendezvous.Brakes(ThrustDirection(pilot), relative))
            return null;
        var (pass, range) = DeepSpaceRendezvous.Pass(toTarget, relative);
        return pass.HasValue ? range : null;
    }

    /// <summary>
    /// Needs a navigation target id, at least one vessel and an interstellar active vessel. The
    /// target must then be a live interstellar vessel or a member of a dormant formation. A live
    /// target that is not interstellar fails even if a dormant member has the same id.
    /// </summary>
    public static bool HasRendezvousTarget(WorldState world) =>
        world.NavTargetVesselId is { } id && world.Vessels.Count > 0
        && world.Galaxy.IsInterstellar(world.ActiveVesselId)
            && (world.ById(id) is { } vessel
                ? world.Galaxy.IsInterstellar(vessel.Id)
                : world.FormationVesselById(id, out _) is not null);

    // Bisects to the earliest moment a rendezvous stop condition holds.
    private static double Bisect(in RendezvousPath path, in RendezvousContext context,
        PathSample low, PathSample high, bool burning, ref RendezvousStop stop)
    {
        // Halving stops after ArrivalBisections (60) rounds, or once the bracket is narrower than
        // the larger of 1e-9 and 1e-13 times high. At high = 1e6 that floor is 1e-7.
        for (int i = 0; i < ArrivalBisections
            && high.Tau - low.Tau > Math.Max(1e-9, 1e-13 * high.Tau); i++)
        {
            var middle = path.At(low, (low.Tau + high.Tau) * 0.5);
            // Any stop other than None pulls high down and records which stop fired. If no
            // midpoint ever holds, high and stop keep their incoming values.
            if (context.Holds(in middle, burning) is { } residual and not RendezvousStop.None)
            {
                high = middle;
                stop = residual;
            }
            else low = middle;
        }
        // The result is the earliest proper time known to satisfy a stop condition, never one
        // known to fail.
        return high.Tau;
    }

    /// <summary>
    /// Time at which a point starting at start and moving by drift first reaches the circle of the
    /// given radius. The answer is zero when it starts inside or on the circle. It is positive
    /// infinity when it does not move, is not heading inward, or its closest approach stays
    /// outside.
    /// </summary>
    private static double EntryTime(Vec2D start, Vec2D drift, double radius)
    {
        // Already inside.
        if (start.LengthSquared - radius * radius <= 0) return 0;
        double denominator = drift.LengthSquared;
        double numerator = start.Dot(drift);
        if (denominator <= 0 || numerator >= 0) return double.PositiveInfinity;
        var closest = -numerator / denominator;
        // Closest approach outside the radius means the path never enters.
        double closestDistance = (start + drift * closest).LengthSquared;
        if (closestDistance > radius * radius) return double.PositiveInfinity;
        // Subtracts the half-chord time from the closest-approach time. Example: start (10, 0),
        // drift (-1, 0), radius 2 gives closest = 10 and closestDistance = 0, so the entry time is
        // 10 - sqrt(4) = 8.
        return closest - Math.Sqrt((radius * radius - closestDistance) / denominator);
    }

    /// <summary>
    /// Time of closest approach on a straight coast: the projection of toTarget onto
    /// relativeVelocity, divided by the squared speed and then by gamma, capped at dt. The answer
    /// is zero when the relative velocity is zero or the target is already behind. Example:
    /// toTarget (1000, 0), relativeVelocity (10, 0) and gamma 1 give 100, or dt if that is smaller.
    /// </summary>
    private static double ClosestCoastMoment(Vec2D toTarget, Vec2D relativeVelocity,
        double gamma, double dt)
    {
        double speed2 = relativeVelocity.LengthSquared;
        if (speed2 <= 0) return 0;
        double delta = toTarget.Dot(relativeVelocity) / speed2;
        if (delta <= 0) return 0;
        return Math.Min(delta / gamma, dt);
    }

    /// <summary>
    /// True only when the readout says the vessel cannot arrive at its speed while its galactic
    /// position already lies inside some capture shell. A missing readout or galactic state gives
    /// false.
    /// </summary>
    public static bool TooFastForStarlight(WorldState world, Vessel vessel)
    {
        if (!InterstellarReadout.TryFor(world, vessel, out var readout) || readout.CanArrive)
            return false;
        var galactic = world.Galaxy.StateFor(vessel.Id);
        return galactic is not null && InsideAnyZone(galactic, galactic.PositionLightYears);
    }

    /// <summary>
    /// Tests the point against full capture shells, without the passing-through cap, for catalog,
    /// generated and cluster-member stars. It skips the departed star until its boundary has been
    /// cleared. The shared candidate buffers are rewritten for this single point.
    /// </summary>
    private static bool InsideAnyZone(InterstellarVesselState galactic, Vec2D position)
    {
        // A zero radius still finds every star whose shell covers the point, because
        // GatherCaptureCandidates widens the query by the largest shell radius in the catalog.
        GatherCaptureCandidates(position, 0);
        // A one-element path makes GatherMemberCandidates query the point as a zero-length
        // segment.
        ReadOnlySpan<Vec2D> at = [position];
        GatherMemberCandidates(at, 0);
        var candidates = _arrivalCandidates!;
        var radii = _arrivalCandidateRadii!;
        for (int i = 0; i < candidates.Count; i++)
        {
            if ((candidates[i].PositionLightYears - position).LengthSquared < Square(radii[i])
                && !IsUnclearedDeparture(galactic, candidates[i].Id))
                return true;
        }
        var proceduralCandidates = _proceduralArrivalCandidates!;
        var proceduralRadii = _proceduralArrivalRadii!;
        for (int i = 0; i < proceduralCandidates.Count; i++)
        {
            if ((proceduralCandidates[i].PositionLightYears - position).LengthSquared
                    < Square(proceduralRadii[i])
                && !IsUnclearedDeparture(galactic, proceduralCandidates[i]))
                return true;
        }
        var memberSystems = _memberArrivalCandidates!;
        var memberRadii = _memberArrivalRadii!;
        for (int i = 0; i < memberSystems.Count; i++)
        {
            if ((memberSystems[i].PositionLightYears - position).LengthSquared
                    < Square(memberRadii[i])
                && !IsUnclearedDeparture(galactic, memberSystems[i].PositionLightYears))
                return true;
        }
        return false;
    }
}
