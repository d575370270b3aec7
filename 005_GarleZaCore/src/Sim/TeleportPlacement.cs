using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Where a teleported craft stands: a place on some body, an exact orbit, or a point in deep
/// space. The movement is deliberately not rocket flight - nothing is fuelled, burnt or stressed -
/// so these are the positions the physics then carries on from as normal.
/// </summary>
public static class TeleportPlacement
{
    /// <summary>Clear air between two craft, far enough to read as two craft rather than one hull.</summary>
    public const double GapMetres = 3.0;

    /// <summary>
    /// Clear air between a craft set down on terrain and the ground beneath it, measured at the
    /// lowest point of its hull. A hull can be wider at its belly, in which case the standing
    /// position moves out until this holds all along.
    /// </summary>
    public const double SurfaceClearanceMetres = 0.05;

    /// <summary>How many slots along an orbit are tried before the orbit counts as occupied.</summary>
    private const int OrbitSlotAttempts = 24;

    /// <summary>
    /// How many alternating sides a beside-placement tries beyond the optimal slot.
    /// Enough to reach past a cluster of neighbours; beyond it the target is amid wreckage, which is a legitimate "no".
    /// </summary>
    private const int BesideSlotAttempts = 32;

    /// <summary>
    /// How many alternating sides a planned set-down tries beyond the requested spot.
    /// Enough to reach past a cluster of neighbours; beyond it the body is crowded and the move says so.
    /// </summary>
    private const int SurfaceSlotAttempts = 32;

    /// <summary>The gap placed between craft in orbit.</summary>
    public const double OrbitGapMetres = 15.0;

    /// <summary>How far a ground-side arrival may reach for free ground, capped at a quarter of the
    /// target's distance from the body's centre.</summary>
    private const double BesideGroundReachMetres = 150.0;
    private const double BesideGroundReachOfRadius = 0.25;

    /// <summary>How many points across a footprint are sampled for support, and how far their
    /// heights may differ for the footprint still to count as resting on one level.</summary>
    private const int FootprintSamples = 5;
    private const double DeckStepToleranceMetres = 0.25;

    /// <summary>How fast a craft still counts as being at rest for it to stand on a surface made of
    /// craft. A craft that is merely slow may be an aircraft still flying; one that has stopped is
    /// taken at its word.</summary>
    private const double StackedRestSpeed = 1.0;

    /// <summary>
    /// How fast a craft may go along the surface and still count as standing still. Above this its
    /// span is swept along the way it is going.
    /// </summary>
    public const double GroundMovingSpeed = 0.5;

    /// <summary>
    /// How many seconds of a moving craft's travel are kept clear behind it.
    /// </summary>
    public const double MovingGapSeconds = 1.0;

    /// <summary>
    /// How soon a craft over a surface body must be due to come down for it to count as flying low.
    /// </summary>
    public const double LowFlightFallSeconds = 20.0;

    /// <summary>
    /// How many times the outer system radius a deep-space arrival is placed out.
    /// </summary>
    public const double DeepSpaceFactor = 1.5;

    /// <summary>How far apart two craft sit when a group is placed side by side on a surface: the
    /// gap between their widest extents, in metres. Tight by design, so a launch site does not have
    /// to be board-wide to hold its preloaded crew properly shoulder to shoulder.</summary>
    public const double GroupRowGapMetres = 0.5;

    /// <summary>How far a unit of a group is slid along the row per step while looking for level footing.</summary>
    private const double RowShiftStepMetres = 0.5;

    /// <summary>How far a unit may be slid along the row in all.</summary>
    private const double RowShiftMaxMetres = 100.0;

    /// <summary>
    /// Stands <paramref name="mover"/>'s craft a gap from <paramref name="target"/> on its own body, travelling with
    /// it: on free ground when the target is sat on a surface, otherwise in orbit beside it, or at
    /// the same velocity a gap to its side.
    /// Nothing crosses a body's edge - a craft beside another is still on that body.
    /// </summary>
    public static bool PlaceBeside(WorldState world, Vessel mover, Vessel target) =>
        TryPlaceBeside(world, mover, target) == BesideOutcome.Placed;

    /// <summary>
    /// The words for a refused placement, or null when the outcome needs none.
    /// </summary>
    public static string? BesideRefusalText(BesideOutcome outcome) => outcome switch
    {
        BesideOutcome.NoRoom => Loc.T("There is no free ground beside that craft."),
        BesideOutcome.MovingNoRoom => Loc.T(
            "Nobody can arrive beside a craft that is moving with no free ground behind it. " +
            "Try again once it stops."),
        BesideOutcome.FlyingLow => Loc.T(
            "Nobody can arrive beside a craft flying low over the ground. " +
            "Try again once it lands or reaches orbit."),
        _ => null,
    };

    /// <summary>
    /// Places <paramref name="mover"/>'s craft beside <paramref name="target"/> as <see cref="PlaceBeside"/> does, saying why not when it cannot. A craft flying
    /// low and one moving with nothing to land on get their own reasons, since "no room" is
    /// the wrong thing to say about either.
    /// </summary>
    public static BesideOutcome TryPlaceBeside(
        WorldState world,
        Vessel mover,
        Vessel target)
    {
        // The same craft, or a target whose body is not in this system, cannot be stood beside.
        if (ReferenceEquals(mover, target) || mover.Id == target.Id ||
            !world.SolarSystem.Owns(target.PrimaryBody))
        {
            return BesideOutcome.Unreachable;
        }
        // A target in orbital vacuum first gets a slot in orbit beside it.
        if (!world.Galaxy.IsInterstellar(target.Id) &&
            OrbitalContactResolver.IsOrbitalVacuum(target) &&
            PlaceBesideInOrbit(world, mover, target))
        {
            return BesideOutcome.Placed;
        }
        // Reached only when the target is not in orbital vacuum, or no orbit slot was free.
        if (StandsOnGround(world, target))
        {
            return PlaceBesideOnGround(world, mover, target);
        }
        if (FliesLow(world, target))
        {
            // "No room" would be the wrong thing to tell somebody whose target is in the air.
            return BesideOutcome.FlyingLow;
        }

        // Fallback: a slot to either side at the target's own velocity. Radii of 5 and 8 with a 3
        // m gap give 16 m out, and steps of 13 m.
        double gap = VesselCollisionGeometry.BoundingRadius(mover)
                   + VesselCollisionGeometry.BoundingRadius(target) + GapMetres;
        Vec2D from = target.State.Position;
        Vec2D outward = from.Length > 1e-6 ? from.Normalized() : new Vec2D(0, -1);
        Vec2D along = new(-outward.Y, outward.X);
        double step = 2.0 * VesselCollisionGeometry.BoundingRadius(mover) + GapMetres;
        Vec2D at = from + along * gap;
        for (int i = 0; i < BesideSlotAttempts; i++)
        {
            // i / 2 is integer division, so slots run +gap, −gap, +(gap+step), −(gap+step), and so
            // on.
            double distance = gap + step * (i / 2);
            Vec2D wanted = from + along * (i % 2 == 0 ? distance : -distance);
            if (Crowded(world, mover, target, wanted))
            {
                continue;
            }
            at = wanted;
            break;
        }
        // Never inside the ground or a deck: the slot is lifted to where the mover would stand there.
        if (HasTeleportSurface(target.PrimaryBody) && at.Length > 1e-6)
        {
            CelestialBody body = target.PrimaryBody;
            double bearing = Math.Atan2(at.Y, at.X);
            double floor = GroundedPosition(
                mover,
                body,
                bearing,
                target.State.Angle,
                SupportRadiusAt(world, body, bearing) - body.SurfaceRadiusAt(bearing)).Length;
            if (at.Length < floor)
            {
                // This scales the slot straight outward to the floor, keeping its bearing.
                at *= floor / at.Length;
            }
        }

        Detach(world, mover);
        mover.PrimaryBody = target.PrimaryBody;
        mover.State.Position = at;
        // Matching the target's velocity keeps the mover beside it afterwards.
        mover.State.Velocity = target.State.Velocity;
        mover.State.Angle = target.State.Angle;
        mover.State.AngularVelocity = 0;
        return BesideOutcome.Placed;
    }

    /// <summary>
    /// Whether <paramref name="target"/> is flying low over its body: above the highest support
    /// beneath it and, under the net pull of gravity less what its sideways speed holds up, due
    /// to fall to it within <see cref="LowFlightFallSeconds"/>. Engines and atmosphere bend the
    /// path after every beat, so this is an estimate rather than a promise.
    /// </summary>
    private static bool FliesLow(WorldState world, Vessel target)
    {
        CelestialBody body = target.PrimaryBody;
        if (!HasTeleportSurface(body) || world.Galaxy.IsInterstellar(target.Id))
        {
            return false;
        }
        Vec2D position = target.State.Position;
        double radius = position.Length;
        if (radius <= 1e-6)
        {
            return false;
        }
        Vec2D straight = position / radius;
        // Measured from the highest support below the target, not from the body's centre.
        double altitude = radius - SupportRadiusAt(world, body, Math.Atan2(straight.Y, straight.X));
        // At or below the highest support means standing or sunk, not flying.
        if (altitude <= 0)
        {
            return false;
        }
        double outward = target.State.Velocity.Dot(straight);
        double tangential = target.State.Velocity.Dot(new Vec2D(-straight.Y, straight.X));

        // When the sideways speed holds the craft up against gravity, there is no fall to wait for.
        double kineticEnergy = world.EffectiveMu(body) / (radius * radius) - tangential * tangential / radius;
        // kineticEnergy holds an acceleration: gravity's pull μ/r² less the tangential term t²/r.
        // The negated test also returns false for NaN, so an undefined pull never reads as flying
        // low.
        if (!(kineticEnergy > 0))
        {
            return false;
        }
        // The positive root of the fall under that constant net pull, whichever way the craft
        // is moving along the line.
        double time = (outward + Math.Sqrt(outward * outward + 2.0 * kineticEnergy * altitude)) / kineticEnergy;
        // With outward speed v, height h above support and net inward pull a, the craft reaches
        // support when a·t²/2 − v·t − h = 0, and this is its positive root. For example, a = 10, h
        // = 125 and v = 0 give 5 s, which counts as flying low; v = 50 outward gives (50 + 70.7) /
        // 10, about 12.1 s, which is still low.
        return time < LowFlightFallSeconds;
    }

    /// <summary>
    /// Stretches a moving craft's span along the surface: behind it by the ground it covers in
    /// <see cref="MovingGapSeconds"/>, and ahead of it out past the search. Returns whether the
    /// craft counted as moving.
    /// </summary>
    private static bool Sweep(SurfaceHullSpan hull, double along, double reach)
    {
        // For example, 3 m/s along the surface keeps 3 m clear behind. Ahead, the span runs to
        // four times the search half-width, past the far end of the search.
        if (Math.Abs(along) <= GroundMovingSpeed)
        {
            return false;
        }
        double size = Math.Abs(along) * MovingGapSeconds;
        // Far enough to cover the whole search span ahead of it.
        double range = 4.0 * reach;
        // Positive speed is toward +tangent, so the minimum side is behind.
        if (along > 0)
        {
            hull.MinTangent -= size;
            hull.MaxTangent = Math.Max(hull.MaxTangent, range);
        }
        else
        {
            hull.MaxTangent += size;
            hull.MinTangent = Math.Min(hull.MinTangent, -range);
        }

        return true;
    }

    /// <summary>
    /// Whether <paramref name="target"/> is stood somewhere that can support another craft beside it.
    /// A sleeping craft or one on the surface counts, and so does a craft at rest on some
    /// support, such as one standing on another craft.
    /// </summary>
    private static bool StandsOnGround(WorldState world, Vessel target)
    {
        if (!HasTeleportSurface(target.PrimaryBody) || world.Galaxy.IsInterstellar(target.Id))
        {
            return false;
        }
        if (target.Sleeping || SleepResolver.IsOnSurface(world, target, 2.0))
        {
            return true;
        }
        return target.State.Velocity.Length <= StackedRestSpeed &&
               SleepResolver.HasSupport(world, target, 2.0);
    }

    /// <summary>
    /// Stands <paramref name="mover"/>'s craft on free ground beside <paramref name="target"/>,
    /// searching along the surface to either side of it within reach. Craft already there, and
    /// the ground swept by moving ones, are kept clear; a spot without level footing is skipped.
    /// </summary>
    private static BesideOutcome PlaceBesideOnGround(
        WorldState world,
        Vessel mover,
        Vessel target)
    {
        CelestialBody body = target.PrimaryBody;
        Vec2D targetPosition = target.State.Position;
        double targetRadius = targetPosition.Length;
        if (targetRadius <= 1e-6)
        {
            return BesideOutcome.Unreachable;
        }
        Vec2D outward = targetPosition / targetRadius;
        Vec2D tangent = new(-outward.Y, outward.X);
        double bearing = Math.Atan2(outward.Y, outward.X);

        // The mover's own extent along the tangent, measured at the origin, is what Choose fits
        // into free ground.
        SurfaceHullSpan mover0 = SurfaceHullSpan.Of(
            mover, Vec2D.Zero, bearing + Math.PI / 2, Vec2D.Zero, tangent, outward);
        PadLaunchSpot.Span moverBody = mover0.Along;

        // The stretch of surface searched, centred on the target.
        double searchHalf = Math.Min(BesideGroundReachMetres, targetRadius * BesideGroundReachOfRadius);
        PadLaunchSpot.Span searchSpan = new(-searchHalf, searchHalf);

        List<SurfaceHullSpan> blockers = [];
        foreach (Vessel vessel in world.Vessels)
        {
            if (ReferenceEquals(vessel, mover) ||
                ReferenceEquals(vessel, target) ||
                vessel.Blueprint == null ||
                vessel.PrimaryBody != body)
            {
                continue;
            }
            SurfaceHullSpan span = SurfaceHullSpan.Of(vessel, targetPosition, tangent, outward);
            // Spans that are invalid or lie wholly outside ±searchHalf cannot block the search.
            if (!span.IsValid || span.MaxTangent <= -searchHalf || span.MinTangent >= searchHalf)
            {
                continue;
            }
            // Sleeping craft keep their span as is. Moving ones have it widened in place by Sweep.
            if (!vessel.Sleeping)
            {
                Sweep(span, vessel.State.Velocity.Dot(tangent), searchHalf);
            }
            blockers.Add(span);
        }

        // The target's own span is swept too, and whether it counted as moving picks MovingNoRoom
        // over NoRoom.
        SurfaceHullSpan target0 = SurfaceHullSpan.Of(target, targetPosition, tangent, outward);
        // A moving target with no free ground left gets its own reason.
        BesideOutcome blockedOutcome = !target.Sleeping &&
                                       Sweep(target0, target.State.Velocity.Dot(tangent), searchHalf)
            ? BesideOutcome.MovingNoRoom
            : BesideOutcome.NoRoom;
        List<PadLaunchSpot.Span> touchdown = [target0.Along];
        // Each pass adds one span to touchdown: either an unlevel spot or a blocker moved out of
        // blockers. The bound therefore lets every blocker be met once, plus BesideSlotAttempts
        // unlevel spots.
        int attempts = blockers.Count + BesideSlotAttempts;
        for (int i = 0; i < attempts; i++)
        {
            // Choose yields nothing once no free stretch inside the search span fits the mover.
            // The reason chosen above is then returned.
            if (PadLaunchSpot.Choose(moverBody, searchSpan, touchdown, GapMetres) is not
                { } deflection)
            {
                return blockedOutcome;
            }
            // This turns metres along the surface into an angle: 30 m on a 600 m radius is 0.05
            // rad.
            double at = bearing + deflection / targetRadius;
            double facing = at + Math.PI / 2;
            if (!TryStandingPosition(world, mover, body, at, facing, moverBody, out Vec2D position))
            {
                // An unlevel spot is marked as taken, so Choose never offers it again.
                touchdown.Add(new PadLaunchSpot.Span(
                    moverBody.Min + deflection, moverBody.Max + deflection));
                continue;
            }
            SurfaceHullSpan mover1 = SurfaceHullSpan.Of(mover, position, facing, targetPosition, tangent, outward);
            SurfaceHullSpan? matchedBlocker = null;
            for (int j = 0; j < blockers.Count && matchedBlocker == null; j++)
            {
                if (mover1.Near(blockers[j], GapMetres))
                {
                    matchedBlocker = blockers[j];
                }
            }
            if (matchedBlocker == null)
            {
                PlaceAt(world, mover, body, position, Vec2D.Zero, facing);
                return BesideOutcome.Placed;
            }
            // A blocker met here moves into touchdown, so Choose keeps clear of it and it is not
            // tested again.
            blockers.Remove(matchedBlocker);
            touchdown.Add(matchedBlocker.Along);
        }
        return blockedOutcome;
    }

    /// <summary>
    /// Whether the mover's footprint at this angle rests on one level, and if so where it stands.
    /// It stands on the highest support sampled under the footprint.
    /// </summary>
    private static bool TryStandingPosition(
        WorldState world,
        Vessel mover,
        CelestialBody body,
        double at,
        double facing,
        PadLaunchSpot.Span footprint,
        out Vec2D position)
    {
        double floor = body.SurfaceRadiusAt(at);
        // This converts metres along the surface into radians at this radius. The Max keeps a zero
        // or tiny radius from blowing it up.
        double asTangent = 1.0 / Math.Max(1, floor);
        double reach = floor;
        double highest = double.PositiveInfinity;
        double lowest = double.NegativeInfinity;
        double rim = double.PositiveInfinity;
        for (int i = 0; i < FootprintSamples; i++)
        {
            double d = footprint.Min + (footprint.Max - footprint.Min) * i / (FootprintSamples - 1);
            double ground = at + d * asTangent;
            double terrain = body.SurfaceRadiusAt(ground);
            double support = SupportRadiusAt(world, body, ground);
            reach = Math.Max(reach, support);
            if (support > terrain)
            {
                // highest keeps the least deck height sampled and lowest the greatest, so lowest −
                // highest is their spread. rim keeps the lowest bare ground.
                highest = Math.Min(highest, support);
                lowest = Math.Max(lowest, support);
            }
            else
            {
                rim = Math.Min(rim, terrain);
            }
        }
        // The footprint must rest on one level: its decks within a quarter metre of each other
        // and of any bare ground under it.
        position = default;
        // With no deck samples, lowest is −∞ and both tests pass, so bare ground alone always
        // counts as level. With no bare samples, rim is +∞ and only the spread matters.
        if (lowest - highest > 0.25 || lowest - rim > 0.25)
        {
            return false;
        }

        // reach − floor is how far the highest support sits above the terrain at the centre.
        // Terrain at 600 m and a deck at 603 m stand the craft 3 m up.
        position = GroundedPosition(mover, body, at, facing, reach - floor);
        return true;
    }

    private static double SupportRadiusAt(WorldState world, CelestialBody body, double theta)
    {
        double terrain = body.SurfaceRadiusAt(theta);
        // A deck counts only where it rises above the terrain. Otherwise the terrain is the
        // support.
        return SurfaceContactResolver.StructureDeckRadiusAt(world, body, theta) is { } deck &&
            deck > terrain
                ? deck
                : terrain;
    }

    /// <summary>
    /// Tries slots straight above and below the target in turn, each on the target's orbital
    /// energy and clear of the atmosphere. False when every attempt fails, in which case nothing
    /// has been moved.
    /// </summary>
    private static bool PlaceBesideInOrbit(WorldState world, Vessel mover, Vessel target)
    {
        CelestialBody body = target.PrimaryBody;
        double mu = world.EffectiveMu(body);
        Vec2D targetPosition = target.State.Position;
        double targetRadius = targetPosition.Length;
        double targetSpeed = target.State.Velocity.Length;
        // These guards cover dividing by the target's radius and speed, and a μ that is not
        // finite.
        if (targetRadius <= 1e-6 || targetSpeed <= 1e-9 || !double.IsFinite(mu))
        {
            return false;
        }
        Vec2D outward = targetPosition / targetRadius;
        // This is the target's specific orbital energy, v²/2 − μ/r, which every slot shares.
        double targetEnergy = 0.5 * targetSpeed * targetSpeed - mu / targetRadius;
        double reach = VesselCollisionGeometry.BoundingRadius(mover);
        double gap = reach + VesselCollisionGeometry.BoundingRadius(target) + OrbitGapMetres;
        double step = 2.0 * reach + OrbitGapMetres;
        for (int i = 0; i < BesideSlotAttempts; i++)
        {
            // Slots alternate above and below: with gap 20 and step 25 they sit at +20, −20, +45,
            // −45 and so on.
            double distance = gap + step * (i / 2);
            Vec2D position = targetPosition + outward * (i % 2 == 0 ? distance : -distance);
            double radius = position.Length;
            double altitude = body.AtmosphereAltitudeAt(position);
            // The atmosphere test applies only to a body that has one.
            if (body.AtmosphereTopAltitude > 0 && altitude < body.AtmosphereTopAltitude)
            {
                continue;
            }
            // The slot's lowest reach must clear the body's highest contact radius by at least
            // RowShiftMaxMetres, 100 m.
            if (radius - body.MaxContactRadius - mover.Height * 0.5 < RowShiftMaxMetres)
            {
                continue;
            }
            if (Crowded(world, mover, target, position))
            {
                continue;
            }
            // Vis-viva at the slot's radius: v² = 2(E + μ/r). With μ = 1e12, a target at 1e6 m
            // doing 1000 m/s has E = −5e5. A slot 100 m higher needs v² ≈ 999 800, about 999.9
            // m/s.
            double speedSquared = 2.0 * (targetEnergy + mu / radius);
            // A non-positive square means the target's energy cannot reach this radius.
            if (speedSquared <= 0)
            {
                continue;
            }
            Detach(world, mover);
            mover.PrimaryBody = body;
            mover.State.Position = position;
            // The direction is the target's own, so the slot travels alongside it at the speed its
            // radius needs.
            mover.State.Velocity = target.State.Velocity * (Math.Sqrt(speedSquared) / targetSpeed);
            mover.State.Angle = target.State.Angle;
            mover.State.AngularVelocity = 0;
            return true;
        }
        return false;
    }

    // ----- Choosing the arrival point itself ------------------------------------------

    /// <summary>
    /// Moves <paramref name="mover"/>'s craft, and whatever it carries with it, to
    /// <paramref name="destination"/>: an orbit or a spot on a surface.
    /// </summary>
    public static TeleportOutcome Place(
        WorldState world, Vessel mover, TeleportDestination destination,
        Func<Vessel, bool>? mayCarry = null)
    {
        CelestialBody? body = world.SolarSystem.TryById(destination.BodyId);
        if (body == null || body.IsBarycenter)
        {
            return TeleportOutcome.UnknownBody;
        }

        // The mover is always the first of its group, so more than one means something is carried.
        List<Vessel> group = CarriedGroup(world, mover, mayCarry);
        if (group.Count > 1)
        {
            return destination.Orbit is { } groupOrbit
                ? PlaceGroupInOrbit(world, group, mover, body, groupOrbit)
                : PlaceGroupOnSurface(world, group, body, destination.StructureId, destination.SurfaceAngleRad);
        }

        return destination.Orbit is { } solo
            ? PlaceInOrbit(world, mover, body, solo)
            : PlaceOnSurface(world, mover, body, destination.StructureId, destination.SurfaceAngleRad);
    }

    /// <summary>
    /// Whether a teleport to <paramref name="destination"/> would succeed right now, by the same
    /// slot search as <see cref="Place"/>, against <paramref name="others"/> in place of the
    /// world's own vessel list. Nothing is moved, and the answer does not say where.
    /// </summary>
    public static TeleportOutcome Check(
        WorldState world,
        Vessel mover,
        TeleportDestination destination,
        SolarSystem system,
        StructureCatalog structures,
        IReadOnlyList<Vessel> others)
    {
        CelestialBody? body = system.TryById(destination.BodyId);
        if (body == null || body.IsBarycenter)
        {
            return TeleportOutcome.UnknownBody;
        }

        // The group is gathered from this world, while the slot is held against others.
        List<Vessel> group = CarriedGroup(world, mover);
        if (group.Count > 1)
        {
            return CheckGroup(world, group, destination, body, structures, others);
        }

        Vessel[] movers = [mover];
        if (destination.Orbit is { } orbit)
        {
            return TryOrbitSlot(world, movers, mover, body, orbit, others, out _)
                ? TeleportOutcome.Placed
                : TeleportOutcome.Occupied;
        }

        TeleportOutcome rejected = SurfaceSpot(
            structures,
            body,
            destination.StructureId,
            destination.SurfaceAngleRad,
            out double angle,
            out double deck);
        if (rejected != TeleportOutcome.Placed)
        {
            return rejected;
        }
        return TrySurfaceSlot(
            others,
            mover,
            body,
            angle,
            deck,
            destination.StructureId == null,
            out _,
            out _)
                ? TeleportOutcome.Placed
                : TeleportOutcome.Occupied;
    }

    /// <summary>
    /// Whether <paramref name="body"/> has sites you can be set down on: it is not a star, a white
    /// dwarf, a neutron star or a black hole.
    /// </summary>
    public static bool HasSurfaceSites(CelestialBody body)
    {
        return !body.IsBlackHole && body.Kind is not ("star" or "white dwarf" or "neutron star");
    }

    /// <summary>
    /// Whether this body has the simple body–terrain ground footing used by placement, resting and
    /// missile impact. Gas giants do not.
    /// </summary>
    public static bool HasTeleportSurface(CelestialBody body) =>
        HasSurfaceSites(body) && body.Gas == null;

    public static string RefusalText(TeleportOutcome outcome) => outcome switch
    {
        TeleportOutcome.Occupied => Loc.T("Another craft is already there."),
        TeleportOutcome.NoSurface => Loc.T("That body has no surface to stand on."),
        TeleportOutcome.UnknownBody or TeleportOutcome.UnknownSite => Loc.T("That place is not in this world."),
        _ => Loc.T("Could not place your craft there."),
    };

    /// <summary>
    /// Stands <paramref name="mover"/>'s craft on <paramref name="body"/>, on a named structure's
    /// deck or at a point of open ground.
    /// </summary>
    public static TeleportOutcome PlaceOnSurface(
        WorldState world,
        Vessel mover,
        CelestialBody body,
        string? structureId,
        double? surfaceAngle = null)
    {
        TeleportOutcome rejected = SurfaceSpot(
            world.Structures,
            body,
            structureId,
            surfaceAngle,
            out double angle,
            out double deck);
        if (rejected != TeleportOutcome.Placed)
        {
            return rejected;
        }
        // Only open ground steps aside. A structure's deck is tried at its exact angle alone.
        return StandAt(world, mover, body, angle, deck, stepAside: structureId == null);
    }

    /// <summary>
    /// The angle and deck height a surface request names: those of a structure on the body, or a
    /// bare point of ground at the requested angle or the body's default.
    /// </summary>
    private static TeleportOutcome SurfaceSpot(
        StructureCatalog structures,
        CelestialBody body,
        string? structureId,
        double? surfaceAngle,
        out double angle,
        out double deck)
    {
        // The outputs are zeroed so every refusal leaves them defined.
        angle = 0;
        deck = 0;
        if (!HasTeleportSurface(body))
        {
            return TeleportOutcome.NoSurface;
        }
        StructureDef? structure = null;
        if (structureId != null)
        {
            structure = structures.TryById(structureId);
            if (structure == null || structure.BodyId != body.Id)
            {
                return TeleportOutcome.UnknownSite;
            }
        }
        // Without a structure, a requested angle must be a finite point on the ground.
        if (structure == null && surfaceAngle is { } requestedAngle && !double.IsFinite(requestedAngle))
        {
            return TeleportOutcome.UnknownSite;
        }
        angle = structure == null
            ? surfaceAngle ?? SurfaceSpawnSite.DefaultAngle(body)
            : structure.Angle;
        // The deck is the structure's terrain offset plus the top of its collision shape: an
        // offset of 2 and a top of 5 stand the craft 7 m above the terrain.
        deck = structure == null
            ? 0
            : structure.TerrainOffsetMetres +
              StructureCollisionGeometry.Of(structure).Top;
        return TeleportOutcome.Placed;
    }

    /// <summary>
    /// Stands <paramref name="mover"/>'s craft at exactly a named angle out on <paramref name="body"/>'s open ground.
    /// No structure is involved.
    /// </summary>
    public static TeleportOutcome PlaceOnSurfaceAt(
        WorldState world, Vessel mover, CelestialBody body, double angle)
    {
        if (body.IsBarycenter || !HasTeleportSurface(body))
        {
            return TeleportOutcome.NoSurface;
        }
        return StandAt(world, mover, body, angle, 0, stepAside: false);
    }

    private static TeleportOutcome StandAt(
        WorldState world,
        Vessel mover,
        CelestialBody body,
        double angle,
        double deck,
        bool stepAside)
    {
        if (!TrySurfaceSlot(
                world.Vessels,
                mover,
                body,
                angle,
                deck,
                stepAside,
                out Vec2D position,
                out double facing))
        {
            return TeleportOutcome.Occupied;
        }
        PlaceAt(world, mover, body, position, Vec2D.Zero, facing);
        return TeleportOutcome.Placed;
    }

    private static bool TrySurfaceSlot(
        IReadOnlyList<Vessel> others,
        Vessel mover,
        CelestialBody body,
        double angle,
        double deck,
        bool stepAside,
        out Vec2D position,
        out double facing)
    {
        Vessel[] movers = [mover];
        double reach = VesselCollisionGeometry.BoundingRadius(mover);
        double alongSurface = (2.0 * reach + GapMetres) /
            Math.Max(1, body.SurfaceRadiusAt(angle) + deck);
        // Without stepping aside, only the exact angle is tried.
        int attempts = stepAside ? SurfaceSlotAttempts : 1;
        for (int i = 0; i < attempts; i++)
        {
            // (i + 1) / 2 is integer division, so slots run 0, −1, +1, −2, +2 steps. A 5 m reach
            // with a 3 m gap on a 600 m radius makes each step 13/600, about 0.022 rad.
            double step = alongSurface * ((i + 1) / 2);
            double at = angle + (i % 2 == 0 ? step : -step);
            facing = at + Math.PI / 2;
            position = GroundedPosition(mover, body, at, facing, deck);
            if (!Occupied(others, movers, body, position, reach))
            {
                return true;
            }
        }
        position = Vec2D.Zero;
        facing = 0;
        return false;
    }

    /// <summary>
    /// Where the craft must stand with its feet on the ground at <paramref name="angle"/>, because
    /// placement decides where it stands rather than where it is asked for.
    /// </summary>
    public static Vec2D GroundedPosition(
        Vessel vessel, CelestialBody body, double angle, double facing, double deck = 0)
    {
        double ground = body.SurfaceRadiusAt(angle) + deck;
        Vec2D outward = new(Math.Cos(angle), Math.Sin(angle));
        double lowest = LowestReach(vessel, facing, outward);
        // Terrain at 600 m, a hull reaching 1.2 m below its origin and 0.05 m of clearance put the
        // origin at 601.25 m.
        return outward * (ground + lowest + SurfaceClearanceMetres);
    }

    /// <summary>
    /// Position and velocity for a circular orbit of <paramref name="radius"/> at the phase, and
    /// pointing the way, given; prograde unless <paramref name="retrograde"/>.
    /// </summary>
    public static (Vec2D Position, Vec2D Velocity, double Angle) CircularOrbitState(
        double radius, double mu, double angle, bool retrograde = false)
    {
        // With μ = 1e12 and r = 1e6, the speed is 1000 m/s. A μ of zero or less leaves the craft
        // at rest.
        double speed = mu > 0 ? Math.Sqrt(mu / radius) : 0;
        Vec2D outward = new(Math.Cos(angle), Math.Sin(angle));
        // Counter-clockwise is prograde; retrograde flips the heading.
        Vec2D heading = new Vec2D(-outward.Y, outward.X) * (retrograde ? -1 : 1);
        return (outward * radius, heading * speed, heading.NoseAngle());
    }

    /// <summary>
    /// Detaches first, so rails, sleep and ties to craft left behind cannot pull the craft back. It
    /// then stands still with its engines off and its lit solids cleared.
    /// </summary>
    public static void PlaceAt(
        WorldState world, Vessel mover, CelestialBody body, Vec2D position, Vec2D velocity, double angle)
    {
        Detach(world, mover);
        mover.PrimaryBody = body;
        mover.State.Position = position;
        mover.State.Velocity = velocity;
        mover.State.Angle = angle;
        mover.State.AngularVelocity = 0;
        mover.State.EngineOn = false;
        mover.State.LitSolidIds.Clear();
    }

    // ----- Lift: height above the ground --------------------------------------------

    /// <summary>
    /// The lift heights offered as presets, in metres.
    /// </summary>
    public static readonly double[] LiftPresetsMetres = [2.0, 10.0, 50.0, 250.0];

    public const double LiftMinMetres = 1.0;
    public const double LiftMaxMetres = 10_000.0;
    public const int LiftDefaultPreset = 1;

    /// <summary>
    /// How far out the outermost planet (apoapsis plus its own sphere of influence) lies, or the
    /// star's radius times <see cref="LiftMaxMetres"/> when no planet orbits it. Public so a client
    /// can pick a deep space start far enough out that it is truly clear of every planet.
    /// </summary>
    public static double OuterSystemRadius(SolarSystem system)
    {
        CelestialBody star = system.Sun;
        double outermost = 0;
        foreach (CelestialBody body in system.Bodies)
        {
            // Only bodies orbiting the star directly count, and only those with an orbit.
            if (!ReferenceEquals(body.Parent, star) || body.Orbit is not { } orbit)
            {
                continue;
            }
            // An infinite sphere of influence is counted as zero.
            double sphere = double.IsFinite(body.SoiRadius) ? body.SoiRadius : 0;
            outermost = Math.Max(outermost, orbit.ApoapsisRadius + sphere);
        }
        // With no planet, a star of radius 7e8 m gives 7e12 m, ten thousand radii.
        return outermost > 0 ? outermost : star.Radius * LiftMaxMetres;
    }

    /// <summary>
    /// A deep space position at <paramref name="direction"/> radians around the star. How far out
    /// is the same whichever way is chosen.
    /// </summary>
    public static Vec2D DeepSpacePosition(SolarSystem system, double direction) =>
        new Vec2D(Math.Cos(direction), Math.Sin(direction)) * (OuterSystemRadius(system) * DeepSpaceFactor);

    /// <summary>
    /// The landable bodies of a solar system, in the system's own order: every body
    /// <see cref="HasGround"/> accepts.
    /// </summary>
    public static List<CelestialBody> SolidWorlds(SolarSystem system)
    {
        List<CelestialBody> others = [];
        foreach (CelestialBody body in system.Bodies)
        {
            if (HasGround(body))
            {
                others.Add(body);
            }
        }
        return others;
    }

    /// <summary>Whether a body is land a craft can stand on and be placed in orbit of: a planet,
    /// dwarf planet or moon. Never the barycenter, a star, a black hole nor any gas giant.</summary>
    public static bool HasGround(CelestialBody body) =>
        !body.IsBarycenter && !body.IsBlackHole && body.Gas == null &&
        body.Parent != null && body.Kind is not "star";

    // ----- Orbits --------------------------------------------------------------------

    /// <summary>
    /// Puts <paramref name="mover"/>'s craft on the requested circular orbit of
    /// <paramref name="body"/>.
    /// </summary>
    public static TeleportOutcome PlaceInOrbit(
        WorldState world, Vessel mover, CelestialBody body, OrbitSpawn orbit)
    {
        Vessel[] movers = [mover];
        return PlaceGroupInOrbit(world, movers, mover, body, orbit);
    }

    /// <summary>
    /// Puts <paramref name="group"/> on the requested circular orbit together, with
    /// <paramref name="anchor"/> on the free slot and the rest in the same configuration
    /// around it.
    /// </summary>
    public static TeleportOutcome PlaceGroupInOrbit(
        WorldState world,
        IReadOnlyList<Vessel> group,
        Vessel anchor,
        CelestialBody body,
        OrbitSpawn orbit)
    {
        if (!TryOrbitSlot(world, group, anchor, body, orbit, world.Vessels, out var slot))
        {
            return TeleportOutcome.Occupied;
        }
        PlaceGroupAt(world, group, anchor, body, slot.Position, slot.Velocity, slot.Angle);
        return TeleportOutcome.Placed;
    }

    /// <summary>
    /// The first free slot on the requested orbit for a group, starting at the requested phase and
    /// stepping along the direction of travel, held against <paramref name="others"/>; none free
    /// means the orbit is occupied.
    /// </summary>
    private static bool TryOrbitSlot(
        WorldState world,
        IReadOnlyList<Vessel> group,
        Vessel anchor,
        CelestialBody body,
        OrbitSpawn orbit,
        IReadOnlyList<Vessel> others,
        out (Vec2D Position, Vec2D Velocity, double Angle) slot)
    {
        double altitude = OrbitSpawn.ClampAltitude(body, orbit.AltitudeMetres);
        double radius = body.Radius + altitude;
        double mu = world.EffectiveMu(body);
        double extent = GroupExtent(group, anchor);
        // Slots are twice the group's extent plus the gap apart, capped at 22.5°. An extent of 20
        // m on a 700 km orbit gives 46/700 000, about 6.6e-5 rad. At the cap, 24 slots run 517.5°,
        // more than a full turn.
        double angularKeepOut = Math.Min(22.5 * Math.PI / 180, 2.0 * (extent + GapMetres) / radius);
        double bearingSign = orbit.Retrograde ? -1 : 1;
        for (int i = 0; i < OrbitSlotAttempts; i++)
        {
            // Slots step along the direction of travel.
            double angle = orbit.AngleRad + bearingSign * angularKeepOut * i;
            slot = CircularOrbitState(radius, mu, angle, retrograde: orbit.Retrograde);
            if (!Occupied(others, group, body, slot.Position, extent))
            {
                return true;
            }
        }
        slot = default;
        return false;
    }

    /// <summary>
    /// Carries <paramref name="group"/> onto <paramref name="body"/> as one: moves the anchor to
    /// <paramref name="position"/>, <paramref name="facing"/> and <paramref name="velocity"/>, and
    /// the rest to where their own offset and heading from it put them, so a group that was the
    /// same shape and direction relative to the anchor before is that afterwards.
    ///
    /// The offset is rotated together with the heading, around the anchor, which is also where the
    /// heading is measured from. So the whole is rigid: where one hull was relative to another is
    /// where they still are.
    /// </summary>
    private static void MoveGroup(
        WorldState world,
        IReadOnlyList<Vessel> group,
        Vessel anchor,
        CelestialBody body,
        Vec2D position,
        double facing,
        Vec2D velocity)
    {
        // from and turn are read once, before the loop moves anything. The anchor is in the group
        // too, so reading them inside the loop after it had moved would give every later craft an
        // offset from the anchor's new place and a turn of zero.
        Vec2D from = anchor.State.Position;
        double turn = facing - anchor.State.Angle;
        double cos = Math.Cos(turn);
        double sin = Math.Sin(turn);
        for (int i = 0; i < group.Count; i++)
        {
            Vessel vessel = group[i];
            Vec2D offset = vessel.State.Position - from;
            Detach(world, vessel, group);
            vessel.PrimaryBody = body;
            vessel.State.Position = position + offset.Rotated(cos, sin);
            vessel.State.Velocity = velocity;
            vessel.State.Angle = Angles.WrapPi(vessel.State.Angle + turn);
            vessel.State.AngularVelocity = 0;
        }
    }

    /// <summary>
    /// The lowest point of <paramref name="vessel"/> at <paramref name="angle"/>, measured from
    /// its own origin along <paramref name="outward"/>, or its bounding radius when it has no
    /// hull polygons.
    /// </summary>
    private static double LowestReach(Vessel vessel, double angle, Vec2D outward)
    {
        List<VesselCollisionGeometry.WorldPolygon> corpses = VesselCollisionGeometry.BuildWorldPolygons(
            vessel, Vec2D.Zero, angle);
        double lowest = double.PositiveInfinity;
        for (int j = 0; j < corpses.Count; j++)
        {
            VesselCollisionGeometry.WorldPolygon corpse = corpses[j];
            foreach (Vec2D point in corpse.Vertices)
            {
                double sphere = point.X * outward.X + point.Y * outward.Y;
                if (sphere < lowest)
                {
                    lowest = sphere;
                }
            }
            // A wheel reaches below its centre by its radius, beyond what its vertices show.
            if (corpse.IsCircularWheel)
            {
                double sphere = corpse.Center.X * outward.X + corpse.Center.Y * outward.Y;
                if (sphere - corpse.Radius < lowest)
                {
                    lowest = sphere - corpse.Radius;
                }
            }
        }
        // The least projection along outward is the lowest point. It is negated so the result is a
        // depth below the origin.
        return double.IsFinite(lowest) ? -lowest : VesselCollisionGeometry.BoundingRadius(vessel);
    }

    /// <summary>
    /// The farthest any of a group's craft reaches from the anchor, in metres: its distance from
    /// the anchor plus its own bounding radius.
    /// </summary>
    private static double GroupExtent(IReadOnlyList<Vessel> group, Vessel anchor)
    {
        double extent = 0;
        for (int i = 0; i < group.Count; i++)
        {
            double mass = (group[i].State.Position - anchor.State.Position).Length +
                          VesselCollisionGeometry.BoundingRadius(group[i]);
            if (mass > extent)
            {
                extent = mass;
            }
        }
        return extent;
    }

    /// <summary>
    /// Whether anything that is not part of the group has a craft this close to the point the
    /// group's craft root would be standing at. <paramref name="reach"/> is the group's own extent.
    /// </summary>
    private static bool Occupied(
        IReadOnlyList<Vessel> others,
        IReadOnlyList<Vessel> movers,
        CelestialBody body,
        Vec2D at,
        double reach)
    {
        for (int i = 0; i < others.Count; i++)
        {
            Vessel other = others[i];
            // Members of the moving group are matched by reference and never count against it.
            if (Contains(movers, other) || !VesselKindPolicy.ParticipatesInVesselContact(other))
            {
                continue;
            }
            // A craft on a different world is not nearby however close in space; asking the
            // question per body is what stops it reading as a collision.
            if (other.PrimaryBody.Id != body.Id)
            {
                continue;
            }
            // A group extent of 20, another craft's radius of 8 and a 3 m gap keep root positions
            // at least 31 m apart.
            double apart = reach + VesselCollisionGeometry.BoundingRadius(other) + GapMetres;
            if ((other.State.Position - at).Length < apart)
            {
                return true;
            }
        }
        return false;
    }

    private static bool Contains(IReadOnlyList<Vessel> vessels, Vessel vessel)
    {
        for (int i = 0; i < vessels.Count; i++)
        {
            if (ReferenceEquals(vessels[i], vessel))
            {
                return true;
            }
        }
        return false;
    }

    // ----- Carrying a group ----------------------------------------------------------

    /// <summary>
    /// Clears whatever would keep <paramref name="mover"/>'s craft tied to where it was: its rails,
    /// sleep and timeline state, and the grabs and ropes that join it to craft outside
    /// <paramref name="group"/>. Its own state is otherwise left intact.
    /// </summary>
    private static void Detach(WorldState world, Vessel mover, IReadOnlyList<Vessel>? group = null)
    {
        if (world.Progression.IsAssignment)
        {
            // A teleport during an assignment disqualifies it.
            world.Progression.AssignmentDisqualified = true;
        }
        mover.Rails = null;
        mover.TeleportGeneration++;
        mover.HazardPoint = null;
        mover.Sleeping = false;
        mover.SuspendedByWarp = false;
        mover.TimelineTime = double.NaN;
        mover.ContactPersistent = false;

        // What this craft is itself holding onto is let go, unless it is a craft coming along.
        List<string>? dropped = null;
        // Hand ids are gathered first and removed after the loop, because removing from a
        // Dictionary while enumerating it throws.
        foreach (KeyValuePair<string, GrabberAnchor> held in mover.State.GrabberAnchors)
        {
            string handId = held.Key;
            GrabberAnchor anchor = held.Value;
            if (anchor.Kind != GrabberAnchorKind.Vessel ||
                !InGroup(
                    world,
                    group,
                    anchor.TargetVesselId))
            {
                (dropped ??= []).Add(handId);
            }
        }

        if (dropped != null)
        {
            foreach (string handId in dropped)
            {
                mover.State.GrabberAnchors.Remove(handId);
            }
        }
        // Only ropes between two different craft are considered, and of those the ones kept are
        // those whose far end is in the group. With no group, every rope from the mover to another
        // craft goes.
        world.RopePairs.RemoveAll(pair =>
            pair.VesselIdA != pair.VesselIdB &&
            ((pair.VesselIdA == mover.Id &&
                !InGroup(world, group, pair.VesselIdB)) ||
                (pair.VesselIdB == mover.Id &&
                    !InGroup(world, group, pair.VesselIdA))));
        // And any craft not coming along lets go of this one.
        foreach (Vessel other in world.Vessels)
        {
            if (ReferenceEquals(other, mover) || other.State.GrabberAnchors.Count == 0)
            {
                continue;
            }
            if (group != null && Contains(group, other))
            {
                continue;
            }
            dropped = null;
            // Another craft's grabs are collected before removal for the same reason as above.
            // Only grabs onto this mover are dropped, and the rest of that craft's grabs stay.
            foreach (KeyValuePair<string, GrabberAnchor> held in other.State.GrabberAnchors)
            {
                string handId = held.Key;
                GrabberAnchor anchor = held.Value;
                if (anchor.Kind == GrabberAnchorKind.Vessel &&
                    anchor.TargetVesselId == mover.Id)
                {
                    (dropped ??= []).Add(handId);
                }
            }

            if (dropped != null)
            {
                foreach (string handId in dropped)
                {
                    other.State.GrabberAnchors.Remove(handId);
                }
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="vesselId"/> names a craft that is coming along too rather than one
    /// left behind.
    /// </summary>
    private static bool InGroup(WorldState world, IReadOnlyList<Vessel>? group, string? vesselId)
    {
        if (group == null || vesselId == null)
        {
            return false;
        }
        Vessel? target = world.ById(vesselId);
        return target != null && Contains(group, target);
    }

    /// <summary>Whether another craft on the target's body, other than the mover and the target,
    /// is within the two craft's bounding radii of <paramref name="at"/>.</summary>
    private static bool Crowded(WorldState world, Vessel mover, Vessel target, Vec2D at)
    {
        double reach = VesselCollisionGeometry.BoundingRadius(mover);
        foreach (Vessel other in world.Vessels)
        {
            if (ReferenceEquals(other, mover) || ReferenceEquals(other, target))
            {
                continue;
            }
            if (!VesselKindPolicy.ParticipatesInVesselContact(other))
            {
                continue;
            }
            if (other.PrimaryBody.Id != target.PrimaryBody.Id)
            {
                continue;
            }
            // Unlike Occupied, no GapMetres is added here, so hulls need only not overlap.
            double apart = reach + VesselCollisionGeometry.BoundingRadius(other);
            if ((other.State.Position - at).Length < apart)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Everything that has to move together with <paramref name="mover"/>: the craft joined to it,
    /// directly or through others, by a rope, by its own grabbers or by grabbers holding onto it.
    /// The search follows every connection from each craft found, so the order craft are listed in
    /// does not matter.
    /// </summary>
    public static List<Vessel> CarriedGroup(
        WorldState world,
        Vessel mover,
        Func<Vessel, bool>? mayCarry = null)
    {
        List<Vessel> group = [mover];
        // The list grows while it is walked, so each craft added is examined by this same loop in
        // turn. TryJoin never adds a craft twice, so the loop ends. group[0] is always the mover,
        // and Layout and CheckGroup take it as the first craft.
        for (int i = 0; i < group.Count; i++)
        {
            Vessel vessel = group[i];
            List<RopePair> ropes = world.RopePairs;
            for (int j = 0; j < ropes.Count; j++)
            {
                RopePair rope = ropes[j];
                string? otherId =
                    vessel.Id == rope.VesselIdA ? rope.VesselIdB :
                    vessel.Id == rope.VesselIdB ? rope.VesselIdA : null;
                // Ropes that do not touch this craft, ropes joining a craft to itself, and ropes
                // of no length join nothing.
                if (otherId is null ||
                    otherId == vessel.Id ||
                    rope.MaxLength <= 0)
                {
                    continue;
                }
                Vessel? other = world.ById(otherId);
                // Both ends must name a part their craft still has. A craft without a blueprint
                // passes, per HasPart.
                if (other == null || !HasPart(
                        vessel,
                        vessel.Id == rope.VesselIdA
                            ? rope.PartInstanceIdA
                            : rope.PartInstanceIdB))
                {
                    continue;
                }
                if (!HasPart(
                        other,
                        other.Id == rope.VesselIdA
                            ? rope.PartInstanceIdA
                            : rope.PartInstanceIdB))
                {
                    continue;
                }
                TryJoin(world, group, mover, other, mayCarry);
            }
            // Craft this one holds with its grabbers.
            foreach (GrabberAnchor anchor in vessel.State.GrabberAnchors.Values)
            {
                if (anchor.Kind == GrabberAnchorKind.Vessel)
                {
                    string? targetId = anchor.TargetVesselId;
                    if (targetId != null)
                    {
                        TryJoin(world, group, mover, world.ById(targetId), mayCarry);
                    }
                }
            }

            // Craft holding this one with theirs.
            IReadOnlyList<Vessel> all = world.Vessels;
            for (int j = 0; j < all.Count; j++)
            {
                Vessel other = all[j];
                if (ReferenceEquals(other, vessel) || other.State.GrabberAnchors.Count == 0)
                {
                    continue;
                }
                foreach (GrabberAnchor anchor in other.State.GrabberAnchors.Values)
                {
                    if (anchor.Kind == GrabberAnchorKind.Vessel &&
                        anchor.TargetVesselId == vessel.Id)
                    {
                        TryJoin(world, group, mover, other, mayCarry);
                        break;
                    }
                }
            }
        }
        return group;
    }

    private static bool HasPart(Vessel vessel, string partId)
    {
        // A craft without a blueprint has no parts to check against.
        return vessel.Blueprint == null || vessel.Blueprint.ByInstanceId(partId) != null;
    }

    /// <summary>
    /// Adds <paramref name="other"/> to <paramref name="group"/> unless it already is, is not in
    /// the world, or may not be carried: an asteroid, a remote, ghost, host-frozen or anchored
    /// craft, one crossing between stars, one on a different body from <paramref name="mover"/>,
    /// or one <paramref name="mayCarry"/> refuses.
    /// </summary>
    private static void TryJoin(WorldState world, List<Vessel> group, Vessel mover, Vessel? other,
                                Func<Vessel, bool>? mayCarry)
    {
        if (other == null || Contains(group, other) || !world.ContainsVessel(other))
        {
            return;
        }
        // The same body is checked by reference against the mover's, so a craft on another body
        // never comes along, however it is tied.
        bool refusedFor =
            other.Kind == VesselKind.Asteroid ||
            other.Remote ||
            other.Ghost ||
            other.FrozenByHost ||
            other.Anchored ||
            world.Galaxy.IsInterstellar(other.Id) ||
            !ReferenceEquals(other.PrimaryBody, mover.PrimaryBody) ||
            (mayCarry != null && !mayCarry(other));
        if (refusedFor)
        {
            return;
        }
        group.Add(other);
    }

    /// <summary>
    /// A group laid out as a row along a surface: its units (craft held together by grabbers),
    /// each unit's root craft and span, each unit's offset along the row from the first craft's
    /// unit, and how far the whole row reaches.
    /// </summary>
    private sealed class RowLayout
    {
        public required int[] Units;
        public required Vessel[] Roots;
        public required SurfaceHullSpan[] Spans;
        public required double[] Offsets;
        public required double Reach;
    }

    /// <summary>
    /// Lays a group out as a row of units, with each unit's span measured in its root's pose, the
    /// root facing a quarter turn. Other units are packed flush to either side of the first unit
    /// with GroupRowGapMetres between them.
    /// </summary>
    private static RowLayout Layout(List<Vessel> group)
    {
        Vessel mover = group[0];
        int[] unit = Units(group);
        int units = 0;
        for (int i = 0; i < unit.Length; i++)
        {
            units = Math.Max(units, unit[i] + 1);
        }
        Vessel[] roots = new Vessel[units];
        for (int i = 0; i < group.Count; i++)
        {
            // The first craft of each unit, in group order, becomes its root. Since group[0] is
            // the mover and is in unit 0, the mover roots unit 0.
            ref Vessel root = ref roots[unit[i]];
            root ??= group[i];
        }

        Vec2D inward = new(1, 0);
        Vec2D tangent = new(0, 1);
        SurfaceHullSpan[] spans = new SurfaceHullSpan[units];
        for (int u = 0; u < units; u++)
        {
            spans[u] = new SurfaceHullSpan();
        }
        for (int i = 0; i < group.Count; i++)
        {
            (Vec2D v, double facing) = UnitPose(group[i], roots[unit[i]], Math.PI / 2);
            spans[unit[i]].Include(group[i], v, facing, Vec2D.Zero, tangent, inward);
        }
        // Each other unit goes to the side of the first craft it already lies on, nearest first.
        Vec2D targetPosition = mover.State.Position;
        Vec2D spacing = targetPosition.Length > 1e-6 ? targetPosition.Normalized() : new Vec2D(0, -1);
        Vec2D edge = new(-spacing.Y, spacing.X);
        double[] side = new double[units];
        for (int u = 0; u < units; u++)
        {
            // This is a unit's signed distance along the local tangent through the mover. The sign
            // picks its side of the row, and the size its place in the order.
            side[u] = (roots[u].State.Position - targetPosition).Dot(edge);
        }
        List<int> order = new(units);
        for (int u = 0; u < units; u++)
        {
            if (u != unit[0])
            {
                order.Add(u);
            }
        }
        order.Sort((a, b) => Math.Abs(side[a]).CompareTo(Math.Abs(side[b])));
        double[] offsets = new double[units];
        SurfaceHullSpan first = spans[unit[0]];
        // These are cursors for the next free edge on each side. For example, a first span of
        // −2..2 and a row gap of 0.5 give north = 2.5; a unit spanning −1..3 then gets offset 3.5,
        // and north moves to 3.5 + 3 + 0.5 = 7.
        double north = first.MaxTangent + GroupRowGapMetres;
        double south = first.MinTangent - GroupRowGapMetres;
        foreach (int u in order)
        {
            if (side[u] >= 0)
            {
                offsets[u] = north - spans[u].MinTangent;
                north = offsets[u] + spans[u].MaxTangent + GroupRowGapMetres;
            }
            else
            {
                offsets[u] = south - spans[u].MaxTangent;
                south = offsets[u] + spans[u].MinTangent - GroupRowGapMetres;
            }
        }
        double tangentReach = Math.Max(north, -south);
        double outwardReach = 0;
        for (int u = 0; u < units; u++)
        {
            outwardReach = Math.Max(outwardReach, spans[u].MaxOutward - spans[u].MinOutward);
        }
        // The row's reach is the diagonal of its length and its tallest unit's height; 8 m along
        // by 6 m tall gives 10 m. It sets the step between slots.
        double reach = Math.Sqrt(tangentReach * tangentReach + outwardReach * outwardReach);
        return new RowLayout
        {
            Units = unit,
            Roots = roots,
            Spans = spans,
            Offsets = offsets,
            Reach = reach,
        };
    }

    /// <summary>
    /// Looks for a spot for the row <paramref name="layout"/> describes at <paramref name="angle"/>
    /// on <paramref name="body"/>, stepping to either side when <paramref name="stepAside"/>. With a
    /// <paramref name="world"/> the units are also slid onto level footing; without one only
    /// clearance from <paramref name="others"/> is checked.
    /// </summary>
    private static bool TryGroupSurfaceSlot(
        WorldState? world,
        IReadOnlyList<Vessel> others,
        List<Vessel> group,
        RowLayout layout,
        CelestialBody body,
        double angle,
        double deck,
        bool stepAside,
        out double at,
        out double[] offsets)
    {
        Vessel mover = group[0];
        double floor = Math.Max(1, body.SurfaceRadiusAt(angle) + deck);
        // This is the angle between slots: twice the row's reach plus the gap, over the radius. A
        // 10 m reach with a 3 m gap on a 600 m radius gives 23/600, about 0.038 rad.
        double alongSurface = (2.0 * layout.Reach + GapMetres) / floor;
        int attempts = stepAside ? SurfaceSlotAttempts : 1;
        for (int i = 0; i < attempts; i++)
        {
            double step = alongSurface * ((i + 1) / 2);
            at = angle + (i % 2 == 0 ? step : -step);
            Vec2D here = GroundedPosition(mover, body, at, at + Math.PI / 2, deck);
            // Only the mover's own root is tried first, with its bounding radius, before the
            // per-unit test.
            if (Occupied(others, group, body, here, VesselCollisionGeometry.BoundingRadius(mover)))
            {
                continue;
            }
            // With no world, as in a check, the layout's own offsets are used and no footing is
            // looked for.
            offsets = world == null
                ? layout.Offsets
                : ClearDeckEdges(world, body, at, floor, layout);
            if (UnitsClear(world, others, group, layout, offsets, body, at, floor, deck))
            {
                return true;
            }
        }
        at = 0;
        offsets = layout.Offsets;
        return false;
    }

    private static bool UnitsClear(
        WorldState? world,
        IReadOnlyList<Vessel> others,
        List<Vessel> group,
        RowLayout layout,
        double[] offsets,
        CelestialBody body,
        double at,
        double radius,
        double deck)
    {
        for (int u = 0; u < layout.Roots.Length; u++)
        {
            SurfaceHullSpan span = layout.Spans[u];
            double angle = at + offsets[u] / radius;
            // The first unit stands on terrain plus the requested deck. Other units use the
            // highest support Footing finds under them. In a check, all of them use terrain plus
            // deck.
            double centre = world == null || u == layout.Units[0]
                ? body.SurfaceRadiusAt(angle) + deck
                : Footing(world, body, angle, span, radius).Radius;
            double whereAbout = at + (offsets[u] + 0.5 * (span.MinTangent + span.MaxTangent)) / radius;
            Vec2D direction = new(Math.Cos(whereAbout), Math.Sin(whereAbout));
            double along = 0.5 * (span.MaxTangent - span.MinTangent);
            double spin = 0.5 * (span.MaxOutward - span.MinOutward);
            Vec2D origin = direction * (centre + spin + SurfaceClearanceMetres);
            // Each unit is tested as a circle about its span's middle, with a radius of half the
            // span's diagonal. A span 4 m along and 3 m high is tested as a 2.5 m circle.
            double angular = Math.Sqrt(along * along + spin * spin);
            if (Occupied(others, group, body, origin, angular))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// <see cref="PlaceAt"/> for a group on a surface: finds a spot for its row, then stands each
    /// unit on its own footing along the row, each craft in its unit's pose.
    /// </summary>
    private static TeleportOutcome StandGroupAt(
        WorldState world,
        List<Vessel> group,
        CelestialBody body,
        double angle,
        double deck,
        bool stepAside)
    {
        RowLayout layout = Layout(group);
        if (!TryGroupSurfaceSlot(
                world,
                world.Vessels,
                group,
                layout,
                body,
                angle,
                deck,
                stepAside,
                out double at,
                out double[] offsets))
        {
            return TeleportOutcome.Occupied;
        }
        int units = layout.Roots.Length;
        int anchor = layout.Units[0];
        double floor = Math.Max(1, body.SurfaceRadiusAt(angle) + deck);

        // The whole group is detached before any of it is placed, and with the group passed in, so
        // grabs and ropes between craft that are coming along survive while those to craft left
        // behind are cut.
        for (int i = 0; i < group.Count; i++)
        {
            Detach(world, group[i], group);
        }

        // One centre per unit, where the grounded pose puts that unit's own span.
        Vec2D[] centre = new Vec2D[units];
        for (int u = 0; u < units; u++)
        {
            double whereAbout = at + offsets[u] / floor;
            Vec2D direction = new(Math.Cos(whereAbout), Math.Sin(whereAbout));
            double deckHere = u == anchor ? body.SurfaceRadiusAt(whereAbout) + deck : Footing(
                world,
                body,
                whereAbout,
                layout.Spans[u],
                floor).Radius;
            // Subtracting MinOutward puts the lowest point of the unit's span on its support, and
            // the clearance lifts it just off.
            centre[u] = direction * (deckHere - layout.Spans[u].MinOutward + SurfaceClearanceMetres);
        }

        // Every pose is worked out before any craft is settled. UnitPose reads the present
        // position and angle of both the craft and its root, so settling a root first would make
        // the rest of its unit measure from where it now stands.
        var pose = new (Vec2D Position, double Facing)[group.Count];
        for (int i = 0; i < group.Count; i++)
        {
            int u = layout.Units[i];
            pose[i] = UnitPose(group[i], layout.Roots[u], at + offsets[u] / floor + Math.PI / 2);
        }
        for (int i = 0; i < group.Count; i++)
        {
            Settle(group[i], body, centre[layout.Units[i]] + pose[i].Position, Vec2D.Zero, pose[i].Facing);
        }
        ReachAcross(world, group);
        return TeleportOutcome.Placed;
    }

    /// <summary>
    /// Slides each unit other than the first outward along the row, nearest first, by
    /// <see cref="RowShiftStepMetres"/> at a time until <see cref="Footing"/> finds it level
    /// footing or it has gone <see cref="RowShiftMaxMetres"/>, keeping it clear of the units laid
    /// before it.
    /// </summary>
    private static double[] ClearDeckEdges(
        WorldState world,
        CelestialBody body,
        double at,
        double floor,
        RowLayout layout)
    {
        // Cloned, so layout.Offsets stays as laid out for later attempts and for checks.
        double[] offsets = (double[])layout.Offsets.Clone();
        int anchor = layout.Units[0];
        List<int> order = new(offsets.Length);
        for (int u = 0; u < offsets.Length; u++)
        {
            if (u != anchor)
            {
                order.Add(u);
            }
        }
        order.Sort((a, b) => Math.Abs(offsets[a]).CompareTo(Math.Abs(offsets[b])));
        SurfaceHullSpan[] height = layout.Spans;
        double north = height[anchor].MaxTangent + GroupRowGapMetres;
        double south = height[anchor].MinTangent - GroupRowGapMetres;
        foreach (int u in order)
        {
            bool wingNorth = offsets[u] >= 0;
            // The start is no nearer than the unit's laid-out offset and past the edge of units
            // already laid on that side, so it never overlaps them.
            double delta = wingNorth
                ? Math.Max(offsets[u], north - height[u].MinTangent)
                : Math.Min(offsets[u], south - height[u].MaxTangent);
            // At most 200 steps of 0.5 m. Footing is widened by one step each side, so the half
            // metre beyond each end must also be level.
            for (double travel = 0; travel < RowShiftMaxMetres; travel += RowShiftStepMetres)
            {
                if (Footing(
                        world,
                        body,
                        at + delta / floor,
                        height[u],
                        floor,
                        RowShiftStepMetres).Tied)
                {
                    break;
                }
                delta += wingNorth ? RowShiftStepMetres : -RowShiftStepMetres;
            }
            offsets[u] = delta;
            // Move the cursor to this unit's far edge plus the row gap, for the next unit on this
            // side.
            if (wingNorth)
            {
                north = delta + height[u].MaxTangent + GroupRowGapMetres;
            }
            else
            {
                south = delta + height[u].MinTangent - GroupRowGapMetres;
            }
        }
        return offsets;
    }

    /// <summary>
    /// Samples support across a unit's span, widened by <paramref name="clearance"/> on each side:
    /// the highest support found, and whether the span rests on one level.
    /// </summary>
    private static (double Radius, bool Tied) Footing(
        WorldState world,
        CelestialBody body,
        double at,
        SurfaceHullSpan span,
        double radius,
        double clearance = 0)
    {
        double southStation = span.MinTangent - clearance;
        double northStation = span.MaxTangent + clearance;
        double tallest = double.NegativeInfinity;
        double shortest = double.PositiveInfinity;
        double tallestBonded = double.NegativeInfinity;
        double shortestBare = double.PositiveInfinity;
        for (int s = 0; s < FootprintSamples; s++)
        {
            // Stations are evenly spaced across the widened span. A span of −2..2 with 0.5
            // clearance is sampled at −2.5, −1.25, 0, 1.25 and 2.5.
            double slot = southStation + (northStation - southStation) * s / (FootprintSamples - 1);
            double station = at + slot / radius;
            double terrain = body.SurfaceRadiusAt(station);
            double support = SupportRadiusAt(world, body, station);
            tallest = Math.Max(tallest, support);
            if (support > terrain)
            {
                shortest = Math.Min(shortest, support);
                tallestBonded = Math.Max(tallestBonded, support);
            }
            else
            {
                shortestBare = Math.Min(shortestBare, terrain);
            }
        }
        // Tied means the deck samples lie within DeckStepToleranceMetres of each other and the
        // highest deck is within it of the lowest bare ground. With no deck samples, tallestBonded
        // is −∞ and both tests pass; with no bare samples, the second one passes. The radius is
        // the highest support of either kind.
        return (
            tallest,
            tallestBonded - shortest <= DeckStepToleranceMetres &&
            tallestBonded - shortestBare <= DeckStepToleranceMetres);
    }

    /// <summary>
    /// Where <paramref name="vessel"/> stands relative to its unit's <paramref name="root"/>, and
    /// which way it faces, when the root faces <paramref name="facing"/>: its present offset and
    /// heading from the root, turned together with the root.
    /// </summary>
    private static (Vec2D Position, double Facing) UnitPose(Vessel vessel, Vessel root, double facing)
    {
        if (ReferenceEquals(vessel, root))
        {
            return (Vec2D.Zero, facing);
        }
        double turn = facing - root.State.Angle;
        return (
            (vessel.State.Position - root.State.Position).Rotated(turn),
            Angles.WrapPi(vessel.State.Angle + turn));
    }

    /// <summary>
    /// The unit each craft of <paramref name="group"/> belongs to: craft joined by grabbers share
    /// one. Units are numbered from zero in the order their first craft appears.
    /// </summary>
    private static int[] Units(List<Vessel> group)
    {
        int[] parent = new int[group.Count];

        int Find(int x)
        {
            while (parent[x] != x)
            {
                // Path halving: each step points x at its grandparent, keeping chains short for
                // later finds.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }

        for (int i = 0; i < parent.Length; i++)
        {
            parent[i] = i;
        }
        for (int i = 0; i < group.Count; i++)
        {
            foreach (GrabberAnchor anchor in group[i].State.GrabberAnchors.Values)
            {
                if (anchor.Kind != GrabberAnchorKind.Vessel)
                {
                    continue;
                }
                // Only grabs onto craft inside the group join units. A grab onto a craft outside
                // it is ignored here.
                for (int j = 0; j < group.Count; j++)
                {
                    if (group[j].Id != anchor.TargetVesselId)
                    {
                        continue;
                    }
                    int a = Find(i);
                    int b = Find(j);
                    if (a != b)
                    {
                        // The union keeps the smaller index as the root, and the numbering below
                        // follows group order, so group[0] is always in unit 0.
                        parent[Math.Max(a, b)] = Math.Min(a, b);
                    }
                }
            }
        }

        int[] unit = new int[group.Count];
        Dictionary<int, int> numbers = new();
        for (int i = 0; i < group.Count; i++)
        {
            int root = Find(i);
            if (!numbers.TryGetValue(root, out int number))
            {
                numbers[root] = number = numbers.Count;
            }
            unit[i] = number;
        }
        return unit;
    }

    /// <summary>
    /// Stands every craft in <paramref name="group"/> on the ground together, side by side, on a
    /// named structure's deck or at a point of open ground.
    /// </summary>
    private static TeleportOutcome PlaceGroupOnSurface(
        WorldState world,
        List<Vessel> group,
        CelestialBody body,
        string? structureId,
        double? surfaceAngle)
    {
        TeleportOutcome rejected = SurfaceSpot(
            world.Structures,
            body,
            structureId,
            surfaceAngle,
            out double angle,
            out double deck);
        if (rejected != TeleportOutcome.Placed)
        {
            return rejected;
        }
        return StandGroupAt(world, group, body, angle, deck, stepAside: structureId == null);
    }

    /// <summary>
    /// Whether a group sent to <paramref name="destination"/> would find room: the same slot
    /// search <see cref="Place"/> runs for a group, against <paramref name="others"/> rather than
    /// this world's list.
    /// </summary>
    private static TeleportOutcome CheckGroup(
        WorldState world,
        List<Vessel> group,
        TeleportDestination destination,
        CelestialBody body,
        StructureCatalog structures,
        IReadOnlyList<Vessel> others)
    {
        if (destination.Orbit is { } orbit)
        {
            return TryOrbitSlot(world, group, group[0], body, orbit, others, out _)
                ? TeleportOutcome.Placed
                : TeleportOutcome.Occupied;
        }
        TeleportOutcome rejected = SurfaceSpot(
            structures,
            body,
            destination.StructureId,
            destination.SurfaceAngleRad,
            out double angle,
            out double deck);
        if (rejected != TeleportOutcome.Placed)
        {
            return rejected;
        }
        return TryGroupSurfaceSlot(null, others, group, Layout(group), body, angle, deck,
                destination.StructureId == null, out _, out _)
            ? TeleportOutcome.Placed
            : TeleportOutcome.Occupied;
    }


    // ----- After a move -------------------------------------------------------------

    /// <summary>
    /// Lengthens every rope between two craft of <paramref name="group"/> to at least the present
    /// distance between its anchors, so a move never leaves one drawn taut. It can raise a rope's
    /// length but never lower it.
    /// </summary>
    private static void ReachAcross(WorldState world, List<Vessel> group)
    {
        List<RopePair> ropes = world.RopePairs;
        for (int i = 0; i < ropes.Count; i++)
        {
            RopePair rope = ropes[i];
            // A rope between two parts of the same craft is left alone.
            if (rope.VesselIdA == rope.VesselIdB)
            {
                continue;
            }
            Vessel? a = world.ById(rope.VesselIdA);
            Vessel? b = world.ById(rope.VesselIdB);
            if (a == null || b == null)
            {
                continue;
            }
            if (!Contains(group, a) || !Contains(group, b))
            {
                continue;
            }
            if (!RopeConstraintResolver.TryAnchorOffset(a, rope.PartInstanceIdA, rope.AnchorLocalA, out Vec2D offsetA) ||
                !RopeConstraintResolver.TryAnchorOffset(b, rope.PartInstanceIdB, rope.AnchorLocalB, out Vec2D offsetB))
            {
                continue;
            }
            double length = (b.State.Position + offsetB - (a.State.Position + offsetA)).Length;
            // A length that is not finite is left alone, so a rope is only ever raised to a real
            // distance.
            if (double.IsFinite(length) && length > rope.MaxLength)
            {
                rope.MaxLength = length;
            }
        }
    }

    /// <summary>
    /// <see cref="PlaceAt"/> for every craft in the group - see
    /// <see cref="MoveGroup"/> for why all of it travels and not just the
    /// one this was asked about.
    /// </summary>
    public static void PlaceGroupAt(
        WorldState world, IReadOnlyList<Vessel> group, Vessel anchor, CelestialBody body,
        Vec2D position, Vec2D velocity, double angle)
    {
        MoveGroup(world, group, anchor, body, position, angle, velocity);
        for (int i = 0; i < group.Count; i++)
        {
            group[i].State.EngineOn = false;
            group[i].State.LitSolidIds.Clear();
        }
    }

    /// <summary>
    /// Does not detach, so callers must have detached the craft already.
    /// </summary>
    private static void Settle(
        Vessel vessel, CelestialBody body, Vec2D position, Vec2D velocity, double angle)
    {
        vessel.PrimaryBody = body;
        vessel.State.Position = position;
        vessel.State.Velocity = velocity;
        vessel.State.Angle = angle;
        vessel.State.AngularVelocity = 0;
        vessel.State.EngineOn = false;
        vessel.State.LitSolidIds.Clear();
    }

    /// <summary>
    /// Why <paramref name="mover"/>'s craft cannot be lifted <paramref name="metres"/> up right now, or
    /// null if it can. Checked before anything moves.
    /// </summary>
    public static string? LiftRejection(WorldState world, Vessel? mover, double metres)
    {
        if (mover == null || !world.ContainsVessel(mover))
        {
            return Loc.T("Fly a craft of your own first.");
        }
        // NaN and infinity fail IsFinite, and heights outside 1–10 000 m are refused.
        if (!double.IsFinite(metres) || metres is < LiftMinMetres or > LiftMaxMetres)
        {
            return Loc.F<double, double>("Pick a height from {0:0} to {1:0} m.", LiftMinMetres, LiftMaxMetres);
        }
        if (world.Galaxy.IsInterstellar(mover.Id))
        {
            return Loc.T("Teleporting is unavailable during a crossing between stars.");
        }
        // A barycenter names no up, and a craft at the very centre has no direction to be lifted
        // along; this guard also keeps the lift from dividing by a zero length.
        if (mover.PrimaryBody.IsBarycenter || mover.State.Position.Length <= 1e-6)
        {
            return Loc.T("There is no up to move this craft toward.");
        }
        return null;
    }

    /// <summary>
    /// Raises <paramref name="mover"/>'s craft, and everything it carries, <paramref name="metres"/>
    /// straight up, away from the centre of the body it is on. A craft near the ground is stopped
    /// there and given time to settle; one elsewhere keeps its speed.
    /// </summary>
    public static bool LiftUp(
        WorldState world, Vessel mover, double metres,
        Func<Vessel, bool>? mayCarry = null)
    {
        if (LiftRejection(world, mover, metres) != null)
        {
            return false;
        }
        List<Vessel> group = CarriedGroup(world, mover, mayCarry);
        Vec2D from = mover.State.Position;
        Vec2D straight = from / from.Length;
        // Decided once, before anything moves, from where the mover stands now.
        bool onSurface =
            mover.Sleeping ||
            from.Length <= SupportRadiusAt(
                world,
                mover.PrimaryBody,
                Math.Atan2(straight.Y, straight.X)) ||
            StandsOnGround(world, mover) ||
            FliesLow(world, mover);

        for (int i = 0; i < group.Count; i++)
        {
            // Lift divides by a craft's distance from the centre, so a member at the very centre
            // is not moved.
            if (group[i].State.Position.Length <= 1e-6)
            {
                continue;
            }
            Lift(world, group[i], metres, group, onSurface);
        }
        ReachAcross(world, group);
        return true;
    }

    private static void Lift(
        WorldState world, Vessel mover, double metres, List<Vessel> group, bool nearGround)
    {
        Vec2D from = mover.State.Position;
        double radius = from.Length;
        Vec2D outward = from / radius;
        // The climb is released before Detach, so the climber leaves what it held before its ties
        // are cleared.
        if (AstronautClimbResolver.IsClimbing(mover))
        {
            // A climber being lifted lets go of what it was climbing.
            AstronautClimbResolver.Release(world, mover);
        }

        Detach(world, mover, group);

        // The body is unchanged, and velocity is kept unless the craft was near the ground.
        mover.State.Position = from + outward * metres;
        mover.State.AngularVelocity = 0;
        if (nearGround)
        {
            mover.State.Velocity = Vec2D.Zero;
            // The fall back down gets a settling grace for the height lifted rather than a crash.
            LiftSettleGrace.Arm(world, mover, metres);
        }
        else
        {
            LiftSettleGrace.Clear(mover.State);
        }
    }
}
