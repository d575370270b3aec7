using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Surface normal, point of contact, terrain height, and contact lever-arm.
/// </summary>
public static partial class SurfaceContactResolver
{
    /// <summary>
    /// Order matters. The deepest point is found first, then impact response may end the step. Only
    /// after that come the floor re-seat, penetration correction, settle or impulse, and the floor
    /// finish.
    /// </summary>
    private static void ResolveMaterialContact(
        WorldState world, Vessel vessel, MaterialField2D field, double dt)
        // The boundary search reaches past the hull by four samples of the coarser grid plus 2 m.
        // For example, a 10 m radius with 0.5 m spacing and 1 m pixels gives 10 + 4 + 2 = 16 m.
        => ResolveFieldContact(world, vessel, VesselCollisionGeometry.BoundingRadius(vessel)
            + Math.Max(field.SampleSpacing, field.BaseMask?.MetresPerPixel ?? 0) * 4 + 2,
            (Vec2D point, double reach, out TerrainContact contact) =>
            {
                contact = default;
                return field.IsSolidAt(point) && field.TryNearestBoundary(point, reach, out contact);
            }, dt);

    /// <summary>A hull point inside solid ground and the nearest boundary it is pushed out through.</summary>
    private delegate bool SolidProbe(Vec2D point, double searchRadius, out TerrainContact contact);

    /// <summary>
    /// The contact sequence of <see cref="ResolveMaterialContact"/> against any field that can say
    /// where a point is solid and which boundary is nearest.
    /// </summary>
    private static void ResolveFieldContact(
        WorldState world, Vessel vessel, double searchRadius, SolidProbe probe, double dt)
    {
        // Resolves the static envelope — polygons, stability, lean switch are shared verbatim;
        // depth and boundary come from the raster, and a boundary switch re-seats the contact
        // point on the hit and its body material there before resolving.
        var state = vessel.State;
        Vec2D position = state.Position;
        double length = position.Length;
        Vec2D radial = position / length;
        Vec2D tangent = new(-radial.Y, radial.X);

        List<VesselCollisionGeometry.WorldPolygon> polygons =
            VesselCollisionGeometry.BuildWorldPolygons(vessel, position, state.Angle);
        // This is a shared scratch list that is cleared before filling. Its contents are valid
        // only until the next probe clears it.
        List<Vec2D> candidates = FreeSpaceCandidateScratch;
        candidates.Clear();
        if (polygons.Count > 0)
        {
            AddMaterialContactCandidates(vessel, polygons, candidates);
        }
        else
        {
            // No footprint geometry yet — hull-box corners and end midpoints (the polygons
            // can be momentarily empty after a part change that only dirtied a sub-graph root).
            double half = ContactBaseHalfWidth(vessel);
            double halfHeight = vessel.Height * 0.5;
            candidates.Add(position - radial * halfHeight - tangent * half);
            candidates.Add(position - radial * halfHeight + tangent * half);
            candidates.Add(position + radial * halfHeight - tangent * half);
            candidates.Add(position + radial * halfHeight + tangent * half);
            candidates.Add(position - radial * halfHeight);
            candidates.Add(position + radial * halfHeight);
        }

        double penetrationDepth = 0;
        Vec2D deepest = Vec2D.Zero;
        TerrainContact deepestContact = default;
        for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
        {
            Vec2D point = candidates[candidateIndex];
            if (!probe(point, searchRadius, out TerrainContact contact))
            {
                continue;
            }

            Vec2D into = point - contact.Point;
            double depth = into.Length;
            // Only a strictly deeper point wins, so on a tie the earliest candidate is kept.
            // Points with zero depth never count.
            if (depth <= penetrationDepth)
            {
                continue;
            }

            penetrationDepth = depth;
            deepest = point;
            deepestContact = contact;
        }

        if (penetrationDepth <= 0)
        {
            return;
        }

        // FaceContact is updated only when footprints exist. Otherwise it keeps its previous value
        // for the topple probe.
        if (polygons.Count > 0)
        {
            // Real footprints: a corner point reads as a blocky corner bite; a face
            // contact (pad flush on the floor, flat roof on a ceiling) is tested against
            // the chosen hull polygon instead via `IsHullCorner`.
            (vessel.SurfaceContactWork ??= new Workspace()).FaceContact = !IsHullCorner(
                polygons, DeployedLegFootWorldPoints(vessel), deepest);
        }

        Vec2D normal = deepestContact.Normal;
        Vec2D tan = new(-normal.Y, normal.X);
        var surface = new SurfaceContact(
            Normal: normal,
            Radial: normal,
            Tangent: tan,
            OffsetFromCenter: deepest - position,
            Penetration: penetrationDepth,
            SupportMidTangent: deepest.Dot(tan),
            SupportHalfWidth: ContactBaseHalfWidth(vessel),
            UsesCollider: polygons.Count > 0);

        // A biased spawn seat is not terrain; once the vessel is grounded these probes own the
        // pose. `vessel.State.Position` is the authority, not the off-path gameplay plan.
        vessel.Rails = null;

        Vec2D vPoint = VelocityAtOffset(vessel, surface.OffsetFromCenter);
        double normalImpactSpeed = Math.Max(0, -vPoint.Dot(surface.Normal));
        // While the wheel drive is active only the normal approach counts. Otherwise sliding speed
        // along the surface also feeds the impact test.
        double closingSpeed = state.WheelDriveActive
            ? normalImpactSpeed
            : Math.Max(normalImpactSpeed, vPoint.Length);

        // A handled impact ends the step here, so no penetration correction or impulse is applied
        // on top of it.
        if (ResolveImpactResponse(world, vessel, surface, closingSpeed, normalImpactSpeed, true))
        {
            return;
        }

        // A floor is a normal within 60° of the outward radial (cos 60° = 0.5). Walls and ceilings
        // take the plain impulse path.
        bool floorResponse = normal.Dot(radial) > 0.5;
        if (floorResponse)
        {
            // The floor contact is re-seated on the seat pivot before correction, so the
            // correction and the impulse both act at that point.
            surface = ContactAtSeatPivot(world, vessel, surface, false);
        }

        CorrectPenetration(vessel, surface, true, dt > 0);

        // On a floor, normal friction applies only when nothing would make an unheld body slide.
        bool normalFriction = !floorResponse
            || UnheldSlideAcceleration(world, vessel) <= 0;
        // SettleBase runs only for floors. When it declines to settle, the ordinary impulse is
        // applied instead.
        if (!floorResponse || !SettleBase(vessel, surface, dt, normalFriction))
        {
            ApplyGroundImpulse(vessel, surface, dt, normalFriction);
        }

        if (floorResponse)
        {
            FinishFloorContact(world, vessel, surface, dt, true, !normalFriction);
            return;
        }

        if (!state.WheelDriving && dt > 0)
        {
            // Plain ground contact (a body resting on terrain): bleed some spin, so a tipping body
            // settles rather than skating forever on residual angular motion.
            state.AngularVelocity = SpinSettling.Damped(state.AngularVelocity, Math.Exp(-2.5 * dt));
        }
    }

    /// <summary>
    /// Candidate hull-local points for a material-field contact: every polygon vertex
    /// plus hull-edge samples (deepest-penetration scan must not stop at coarse corners),
    /// then deployed-leg feet. Wheel parts are skipped.
    /// </summary>
    private static void AddMaterialContactCandidates(
        Vessel vessel,
        List<VesselCollisionGeometry.WorldPolygon> polygons,
        List<Vec2D> candidates)
    {
        // With no wheel info, every polygon is treated as hull.
        var wheelInfo = WheelPartInfo(vessel);
        for (int p = 0; p < polygons.Count; p++)
        {
            VesselCollisionGeometry.WorldPolygon polygon = polygons[p];
            if (wheelInfo != null && wheelInfo.IsWheelPart(polygon.PartInstanceId))
            {
                // The drive surface: wheels touch via the wheel-ground constraint,
                // not as hull contact.
                continue;
            }

            Vec2D[] polygonVertices = polygon.Vertices;
            for (int v = 0; v < polygonVertices.Length; v++)
            {
                Vec2D a = polygonVertices[v];
                // Wraps the last vertex to the first, so the closing edge is sampled too. Each end
                // vertex enters once, as the start of its own edge.
                Vec2D b = polygonVertices[(v + 1) % polygonVertices.Length];
                candidates.Add(a);
                Vec2D edge = b - a;
                // One sample every 0.35 m, capped per edge. A 1.4 m edge gives steps = 4 and
                // interior points at 0.35, 0.7 and 1.05 m. Edges under 0.7 m add no interior
                // points.
                int steps = (int)(edge.Length / 0.35);
                if (steps > ContactEdgeMaxSamplesPerEdge)
                {
                    steps = ContactEdgeMaxSamplesPerEdge;
                }

                for (int s = 1; s < steps; s++)
                {
                    candidates.Add(a + edge * ((double)s / steps));
                }
            }
        }

        // Leg feet go after the hull points, matching the probe index order used by the topple
        // probe.
        foreach (Vec2D foot in DeployedLegFootWorldPoints(vessel))
        {
            candidates.Add(foot);
        }
    }

    /// <summary>
    /// Does the vessel's material envelope touch the ground within <paramref name="bandMetres"/>?
    /// A candidate near a boundary counts unless that boundary is a ceiling; any candidate
    /// inside solid material counts.
    /// </summary>
    internal static bool TouchesMaterialGround(Vessel vessel, double bandMetres)
    {
        VesselState state = vessel.State;
        double radius = state.Position.Length;
        // Written as !(radius > 1e-6) so a NaN radius is also rejected.
        if (!(radius > 1e-6) || !double.IsFinite(radius))
        {
            return false;
        }

        double clearance = VesselCollisionGeometry.BoundingRadius(vessel) + bandMetres;
        MaterialField2D field = vessel.PrimaryBody.MaterialFieldNear(state.Position, clearance);
        if (field is null || !field.MightIntersectCircle(state.Position, clearance))
        {
            return false;
        }

        List<VesselCollisionGeometry.WorldPolygon> polygons =
            VesselCollisionGeometry.BuildWorldPolygons(vessel, state.Position, state.Angle);
        // With no footprint polygons this reports no contact, even when the centre lies in solid
        // material.
        if (polygons.Count == 0)
        {
            return false;
        }

        List<Vec2D> candidates = FreeSpaceCandidateScratch;
        candidates.Clear();
        AddMaterialContactCandidates(vessel, polygons, candidates);
        for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
        {
            Vec2D point = candidates[candidateIndex];
            if (field.TryNearestBoundary(point, bandMetres, out TerrainContact contact))
            {
                // A boundary whose normal points back toward the centre is a ceiling, not ground.
                if (contact.Normal.Dot(point.Normalized()) >= -0.5)
                {
                    return true;
                }
            }
            else if (field.IsSolidAt(point))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when every free interval, clipped to the surface, lies at or below `rp`.
    /// </summary>
    private static bool AllIntervalsBelow(
        Span<double> floors, Span<double> roofs, int n, double rp, double surfP)
    {
        for (int i = 0; i < n; i++)
        {
            // Intervals are clipped to the terrain surface first. One that collapses (roof at or
            // below floor) is ignored.
            double fExact = Math.Min(floors[i], surfP);
            double rExact = Math.Min(roofs[i], surfP);
            if (rExact > fExact && rExact > rp)
            {
                return false;
            }
        }

        return true;
    }

    private static MaterialField2D MaterialFieldAt(Vessel vessel, double theta, double radius)
        => vessel.PrimaryBody.MaterialFieldNear(
            new Vec2D(Math.Cos(theta), Math.Sin(theta)) * radius,
            VesselCollisionGeometry.BoundingRadius(vessel));

    /// <summary>
    /// Clearance between the vessel's contact base and the supporting surface along direction
    /// theta. With deployed landing legs, the lowest hull vertex gap can lower it further.
    /// Positive = clearance above the support.
    /// </summary>
    public static double SupportClearance(WorldState world, Vessel vessel, double theta, double r)
    {
        // Floating counts as resting at zero clearance before any ground probe runs.
        if (WaterDisplacement.SupportsWeight(vessel, WaterDisplacement.Measure(vessel, world.EvalTime), world.EvalTime))
        {
            return 0; // buoyancy is the support envelope: floating is a rest
        }
        double supportHalfHeight = EffectiveContactHalfHeight(vessel);
        double clearance = r
            - SolidContactRadiusAt(world, vessel, theta)
            - supportHalfHeight;
        CelestialBody body = vessel.PrimaryBody;
        MaterialField2D field = MaterialFieldAt(vessel, theta, r);
        if (field != null)
        {
            double materialRadius = MaterialSupportProbeAt(world, vessel, field, theta, r).Radius;
            return r - materialRadius - supportHalfHeight;
        }

        // The vessel pokes through the surface along this direction: reach for the
        // free region its CENTRE sits in.
        if (clearance <= 0 && body.HasFreeSpace)
        {
            double surf = body.Radius + body.Terrain.HeightAt(theta, 0);
            if (body.SolidField.TryFreeRegionAt(theta, r, surf, out double fLow, out double fHigh, out _))
            {
                return r - fLow - supportHalfHeight;
            }
        }

        // The lowest-hull refinement applies only within 6 m of positive clearance with legs
        // deployed, and the result is never larger than the plain clearance.
        if (clearance > 0 && clearance <= 6.0 && DeployedLegDownwardReach(vessel) > 0)
        {
            double? hullFootClearance = LowestHullGap(world, vessel);
            return hullFootClearance is { } hullGap ? Math.Min(clearance, hullGap) : clearance;
        }

        return clearance;
    }

    private static double? LowestHullGap(WorldState world, Vessel vessel)
    {
        List<VesselCollisionGeometry.WorldPolygon> polygons = VesselCollisionGeometry.BuildWorldPolygons(
            vessel, vessel.State.Position, vessel.State.Angle);
        if (polygons.Count == 0)
        {
            return null;
        }

        StructureSurfaceQuery structureQuery = StructureSurfaceQuery.All(world, vessel);
        // Stays infinite when the polygons hold no vertices, so the Min in the caller keeps the
        // plain clearance.
        double best = double.PositiveInfinity;
        for (int p = 0; p < polygons.Count; p++)
        {
            VesselCollisionGeometry.WorldPolygon polygon = polygons[p];
            foreach (Vec2D vertex in polygon.Vertices)
            {
                double surface = SolidContactRadiusAt(
                    world,
                    vessel,
                    Math.Atan2(vertex.Y, vertex.X),
                    structureQuery);
                // Negative when the vertex lies below the surface.
                double gap = vertex.Length - surface;
                if (gap < best)
                {
                    best = gap;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Surface radius ALONG direction theta for support, reporting where the air gap
    /// begins rather than where a downward raymarch finally lands.
    /// </summary>
    public static double SupportRadiusAt(
        WorldState world,
        Vessel vessel,
        double theta,
        double referenceR)
    {
        CelestialBody body = vessel.PrimaryBody;
        MaterialField2D field = MaterialFieldAt(vessel, theta, referenceR);
        if (field != null)
        {
            return MaterialSupportProbeAt(world, vessel, field, theta, referenceR).Radius;
        }

        if (body.HasFreeSpace)
        {
            double surface = body.Radius + body.Terrain.HeightAt(theta, 0);
            Span<double> floors = stackalloc double[8];
            Span<double> roofs = stackalloc double[8];
            Span<int> objectIds = stackalloc int[8];
            int count = body.SolidField.FreeIntervalsAt(theta, floors, roofs, objectIds);
            for (int index = 0; index < count; index++)
            {
                double floor = Math.Min(floors[index], surface);
                double roof = Math.Min(roofs[index], surface);
                // Picks the first interval holding the reference radius. The reference may sit up
                // to 2 m below the floor so that a slightly sunk body still finds its floor.
                if (roof > floor && referenceR < roof && referenceR > floor - 2.0)
                {
                    return floor;
                }
            }
        }

        return SolidSurfaceRadiusAt(world, vessel, theta);
    }

    /// <summary>
    /// Wheel support along arbitrary wheel axes: the off-centre axle's SHORTEST
    /// support, measured as the distance along the drive normal.
    /// </summary>
    internal static double WheelSupportDistanceAt(
        WorldState world,
        Vessel vessel,
        Vec2D axleWorld,
        double footprintDTheta,
        double slopeBaselineMetres,
        List<Vessel> deckVessels,
        out Vec2D normal)
        => WheelSupportDistanceAt(
            world,
            vessel,
            axleWorld,
            footprintDTheta,
            slopeBaselineMetres,
            deckVessels,
            double.NaN,
            out normal,
            out _);

    /// <summary>
    /// Wheel support along arbitrary wheel axes: the off-centre axle's SHORTEST
    /// support, measured as the distance along the drive normal. Reports the
    /// deck vessel whose surface won, for wheel-speed synchronisation.
    /// </summary>
    internal static double WheelSupportDistanceAt(
        WorldState world,
        Vessel vessel,
        Vec2D axleWorld,
        double footprintDTheta,
        double slopeBaselineMetres,
        List<Vessel> deckVessels,
        double simTime,
        out Vec2D normal,
        out Vessel deck)
    {
        deck = null;
        double referenceR = axleWorld.Length;
        // A degenerate axle has no direction, so it reports infinite distance with a placeholder
        // normal.
        if (referenceR <= 1e-6 || !double.IsFinite(referenceR))
        {
            normal = new Vec2D(0, -1);
            return double.PositiveInfinity;
        }

        // Deck shifts are prepared before any deck probe below reads them.
        PrepareDeckShifts(deckVessels, axleWorld, simTime);
        double theta = Math.Atan2(axleWorld.Y, axleWorld.X);
        SupportSurfaceProbe best = SupportProbeAt(world, vessel, theta, referenceR);
        double bestTheta = theta;
        // Samples each side of the footprint. The highest surface wins, which gives the shortest
        // support, and on a tie the centre bearing is kept.
        ConsiderWheelSupport(world, vessel, referenceR, theta - footprintDTheta, deckVessels, ref best, ref bestTheta);
        ConsiderWheelSupport(world, vessel, referenceR, theta + footprintDTheta, deckVessels, ref best, ref bestTheta);
        if (deckVessels.Count > 0)
        {
            // The deck layer is probed per vessel and can beat the shared rock layers.
            SupportSurfaceProbe deckProbe = DeckProbeAt(deckVessels, theta, referenceR);
            // The deck layer is probed only at the centre bearing here.
            if (deckProbe.Radius > best.Radius)
            {
                best = deckProbe;
                bestTheta = theta;
            }
        }

        deck = best.Deck;
        var direction = new Vec2D(Math.Cos(bestTheta), Math.Sin(bestTheta));
        Vec2D floorPoint = direction * best.Radius;
        normal = best.Normal;
        // A zero normal means the probe reported none, so it is derived from the terrain slope and
        // falls back to the radial direction.
        if (normal.LengthSquared <= 1e-12)
        {
            normal = SurfaceNormalAt(vessel.PrimaryBody, floorPoint, slopeBaselineMetres);
        }

        if (normal.LengthSquared <= 1e-12)
        {
            normal = direction;
        }
        else
        {
            normal = normal.Normalized();
        }

        // Drive normals point outward off the body, like every other surface
        // normal here.
        if (normal.Dot(direction) < 0)
        {
            normal = -normal;
        }
        // Signed distance along the normal. It is negative when the axle is below the floor point.
        return (axleWorld - floorPoint).Dot(normal);
    }

    private static void ConsiderWheelSupport(
        WorldState world,
        Vessel vessel,
        double referenceR,
        double theta,
        List<Vessel> deckVessels,
        ref SupportSurfaceProbe best,
        ref double bestTheta)
    {
        SupportSurfaceProbe probe = SupportProbeAt(world, vessel, theta, referenceR);
        if (deckVessels.Count > 0)
        {
            // The deck layer is probed per vessel and can beat the shared rock layers.
            SupportSurfaceProbe deckProbe = DeckProbeAt(deckVessels, theta, referenceR);
            if (deckProbe.Radius > probe.Radius)
            {
                probe = deckProbe;
            }
        }

        if (probe.Radius <= best.Radius)
        {
            return;
        }

        best = probe;
        bestTheta = theta;
    }

    private static SupportSurfaceProbe SupportProbeAt(
        WorldState world,
        Vessel vessel,
        double theta,
        double referenceR)
    {
        CelestialBody body = vessel.PrimaryBody;
        MaterialField2D field = MaterialFieldAt(vessel, theta, referenceR);
        if (field != null)
        {
            return MaterialSupportProbeAt(world, vessel, field, theta, referenceR);
        }

        if (body.HasFreeSpace)
        {
            double surface = body.Radius + body.Terrain.HeightAt(theta, 0);
            Span<double> floors = stackalloc double[8];
            Span<double> roofs = stackalloc double[8];
            Span<int> objectIds = stackalloc int[8];
            int count = body.SolidField.FreeIntervalsAt(theta, floors, roofs, objectIds);
            for (int index = 0; index < count; index++)
            {
                double floor = Math.Min(floors[index], surface);
                double roof = Math.Min(roofs[index], surface);
                if (roof > floor && referenceR < roof && referenceR > floor - 2.0)
                {
                    // Free-interval floors carry no normal, so the caller derives one.
                    return new SupportSurfaceProbe(floor, Vec2D.Zero, null);
                }
            }
        }

        double terrainRadius = SolidTerrainRadiusAt(body, theta);
        StructureSurfaceHit? structure = StructureSurfaceAt(world, vessel, theta);
        if (structure.HasValue && structure.Value.Radius > terrainRadius)
        {
            return new SupportSurfaceProbe(structure.Value.Radius, structure.Value.Normal, null);
        }

        return new SupportSurfaceProbe(terrainRadius, Vec2D.Zero, null);
    }

    private static SupportSurfaceProbe MaterialSupportProbeAt(
        WorldState world,
        Vessel vessel,
        MaterialField2D material,
        double theta,
        double referenceR)
    {
        double materialRadius = material.SupportRadiusAt(
            theta,
            referenceR,
            vessel.PrimaryBody.MaxSurfaceRadiusUpperBound);
        StructureSurfaceHit? structure = StructureSurfaceAt(world, vessel, theta);
        // A structure counts only if it is above the material and no more than 0.02 m above the
        // reference radius. A structure overhead is not support.
        if (structure.HasValue
            && structure.Value.Radius > materialRadius
            && structure.Value.Radius <= referenceR + 0.02)
        {
            return new SupportSurfaceProbe(structure.Value.Radius, structure.Value.Normal, null);
        }

        return new SupportSurfaceProbe(materialRadius, Vec2D.Zero, null);
    }

    /// <summary>
    /// True when the body's mass does NOT stabilise it: the CoM is outside the hull's base
    /// span, so gravity tips it about a contact vertex. False when airborne or when the CoM
    /// lies within the base span.
    /// </summary>
    public static bool IsToppling(WorldState world, Vessel vessel)
        => ToppleOffset(world, vessel, out _, out _) != 0;

    /// <summary>Forget the topple probe. Every physical transform calls this.</summary>
    internal static void ResetToppleProbe(Vessel vessel)
        => (vessel.SurfaceContactWork ??= new Workspace()).ResetToppleProbe();

    /// <summary>
    /// <see cref="IsToppling"/> as its fixed-step consumers use it: a topple in the glacial
    /// regime does not prevent rest.
    /// </summary>
    public static bool TopplePreventsRest(WorldState world, Vessel vessel)
        => IsToppling(world, vessel) && !IsGlacialToppleRegime(world, vessel);

    /// <summary>
    /// Whether the squared topple timescale is long enough for the lean to count as glacial.
    /// </summary>
    public static bool IsGlacialToppleRegime(WorldState world, Vessel vessel)
    {
        // 900 s² is a timescale above 30 s.
        return ToppleTimescaleSquared(world, vessel) > 900;
    }

    /// <summary>
    /// Squared topple timescale: the contact half-height (at least 0.5 m) over the local
    /// gravity. Positive infinity when gravity does not apply or is not positive; zero on-axis.
    /// </summary>
    public static double ToppleTimescaleSquared(WorldState world, Vessel vessel)
    {
        // Without gravity the timescale is infinite, which always counts as glacial.
        if (!PoweredFlightIntegrator.GravityApplies(world, vessel))
        {
            return double.PositiveInfinity;
        }
        double lengthSquared = vessel.State.Position.LengthSquared;
        if (lengthSquared <= 1e-12 || !double.IsFinite(lengthSquared))
        {
            // On-axis or non-finite positions give zero, which never counts as glacial.
            return 0;
        }

        double gravity = world.EffectiveMu(vessel.PrimaryBody) / lengthSquared;
        if (gravity <= 0)
        {
            return double.PositiveInfinity;
        }
        // For example, a 2 m lever at 9.81 m/s² gives about 0.2 s². Reaching 900 with a 0.5 m
        // lever needs gravity below about 0.00056 m/s².
        double lever = Math.Max(0.5, EffectiveContactHalfHeight(vessel));
        return lever / gravity;
    }

    /// <summary>
    /// Whether the topple that <see cref="IsToppling"/> reports would drive into a wall the
    /// prop already leans on: toppling is non-fatal when the gravity torque has nowhere to go.
    /// </summary>
    /// <param name="world">World state, for the altitude-interpolated gravity.</param>
    /// <param name="vessel">The vessel to test.</param>
    /// <returns>True if toppling and vertices on the fall side point strongly back at the wall.</returns>
    internal static bool TerrainPropsTopple(WorldState world, Vessel vessel)
    {
        // Reuses a recent probe when the pose has barely moved.
        double offset = ToppleOffset(world, vessel, out Vec2D pivot, out Vec2D tangent, true);
        if (offset == 0)
        {
            return false;
        }

        VesselState state = vessel.State;
        double searchRadius = VesselCollisionGeometry.BoundingRadius(vessel) + StabilityGroundBandMetres;
        MaterialField2D field = vessel.PrimaryBody.MaterialFieldNear(state.Position, searchRadius);
        if (field is null || !field.MightIntersectCircle(state.Position, searchRadius))
        {
            // No material boundary nearby means nothing can make the gravity torque harmless.
            return false;
        }

        Vec2D com = state.Position + VesselCollisionGeometry.BodyLocalToWorld(
            VesselCollisionGeometry.CentreOfMassBodyLocal(vessel), state.Angle);
        // The sign of the overhang gives the side the CoM falls toward.
        Vec2D fallDirection = tangent * Math.Sign(offset);
        int wholeSpin = ToppleSpin(pivot, com, fallDirection);
        if (wholeSpin == 0)
        {
            return false;
        }

        List<VesselCollisionGeometry.WorldPolygon> polygons = VesselCollisionGeometry.BuildWorldPolygons(
            vessel, state.Position, state.Angle);
        if (polygons.Count == 0)
        {
            return false;
        }

        List<Vec2D> candidates = FreeSpaceCandidateScratch;
        candidates.Clear();
        AddMaterialContactCandidates(vessel, polygons, candidates);
        for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
        {
            Vec2D point = candidates[candidateIndex];
            // Points inside the minimum lever are support, not wall.
            if ((point - pivot).LengthSquared < TerrainPropMinLeverMetres * TerrainPropMinLeverMetres)
            {
                // Points next to the pivot define support, not a wall to lean on.
                continue;
            }

            if (field.TryNearestBoundary(point, StabilityGroundBandMetres, out TerrainContact stoneContact)
                && ToppleDrivesIntoWall(pivot, wholeSpin, point, stoneContact.Normal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Spin sense decides WHICH point readings count — a point opposite it is
    /// carried toward the pivot, not into the wall, even on the same side of the pivot
    /// (a hull whose material seats over its top).</summary>
    internal static int ToppleSpin(Vec2D pivot, Vec2D com, Vec2D fall)
    {
        Vec2D lever = com - pivot;
        // The sign of the cross product of the lever and the fall direction. +1 means
        // counter-clockwise about the pivot, -1 clockwise, and 0 when the CoM is directly over the
        // pivot or the fall direction is zero.
        return Math.Sign(new Vec2D(-lever.Y, lever.X).Dot(fall));
    }

    /// <summary>
    /// A body point drives a topple into the wall its spin carries it toward.
    /// Judged per point, not on the net torque.
    /// </summary>
    internal static bool ToppleDrivesIntoWall(
        Vec2D pivot, int spin, Vec2D point, Vec2D wallNormal)
    {
        Vec2D lever = point - pivot;
        double dist = lever.Length;
        if (spin == 0 || dist < TerrainPropMinLeverMetres)
        {
            return false;
        }

        // This is the unit direction the point moves under the spin. A dot below -0.2 means it is
        // carried against the outward wall normal, into the wall.
        Vec2D velocityDir = new Vec2D(-lever.Y, lever.X) * (spin / dist);
        return velocityDir.Dot(wallNormal) < -0.2;
    }

    private static double ToppleOffset(
        WorldState world, Vessel vessel, out Vec2D pivot, out Vec2D tangent, bool reuseProbe = false)
        => ToppleOffset(world, vessel, out pivot, out tangent, out _, out _, reuseProbe);

    private static double ToppleOffset(
        WorldState world, Vessel vessel,
        out Vec2D pivot, out Vec2D tangent,
        out bool unseated, out Vec2D seatPivot,
        bool reuseProbe = false)
    {
        pivot = Vec2D.Zero;
        tangent = Vec2D.Zero;
        unseated = false;
        seatPivot = Vec2D.Zero;
        // A vessel outside the world never topples.
        if (!world.ContainsVessel(vessel))
        {
            return 0;
        }

        VesselState state = vessel.State;
        Vec2D centreOfMass = state.Position;
        double radius = centreOfMass.Length;
        if (radius <= 1e-6 || !double.IsFinite(radius))
        {
            return 0;
        }

        SurfaceContactResolver.Workspace work = vessel.SurfaceContactWork ??= new Workspace();

        // Hull extents gate the cache: pose-fingerprint invalidation already covers any
        // part/attachment edit, and the radius here is the gate's own circumradius.
        double boundingRadius = VesselCollisionGeometry.BoundingRadius(vessel);
        double across = ContactLengthScale(boundingRadius);
        double poseSlack = ToppleProbeReuseDisplacementMetres * across;
        // A cached probe is reused only under the same joint pose version, with the centre drifted
        // no more than the slack and the rotation, taken as an arc at the bounding radius, within
        // the slack too. For example, 0.01 rad at a 5 m radius counts as 0.05 m.
        if (reuseProbe && work.HasToppleProbe
            && work.ToppleProbePoseVersion == state.JointAngle.Version)
        {
            Vec2D drift = state.Position - work.ToppleProbePosition;
            double turned = Math.Abs(Angles.WrapPi(state.Angle - work.ToppleProbeAngle));
            if (drift.LengthSquared <= poseSlack * poseSlack
                && turned * boundingRadius <= poseSlack)
            {
                pivot = work.TopplePivot;
                tangent = work.ToppleTangent;
                unseated = work.ToppleUnseated;
                seatPivot = work.ToppleSeatPivot;
                return work.TopplePast;
            }
        }
        // Clears the probe state before a fresh probe so stale points cannot join this contact
        // line.
        work.ProbeCount = 0;
        work.ToppleHasSupport = false;

        // Half of width plus height is never less than half the hull diagonal, so this bounds the
        // hull's reach from the centre whatever the angle.
        double hullHalfHeight = 0.5 * (vessel.Width + vessel.Height);
        // The vessel counts as airborne only when it clears both the body's highest contact radius
        // and every structure within the hull's angular half-width. The Min keeps the Asin
        // argument inside its domain when the hull is larger than the radius.
        if (radius - hullHalfHeight - AirborneToppleClearanceMetres
                > vessel.PrimaryBody.MaxContactRadius
            && radius - hullHalfHeight - AirborneToppleClearanceMetres
                > MaxStructureRadiusWithin(
                    world,
                    vessel,
                    Math.Atan2(state.Position.Y, state.Position.X),
                    Math.Asin(Math.Min(1.0, hullHalfHeight / radius))))
        {
            return 0;
        }

        List<VesselCollisionGeometry.WorldPolygon> polygons = VesselCollisionGeometry.BuildWorldPolygons(
            vessel, state.Position, state.Angle);
        if (polygons.Count == 0)
        {
            return 0;
        }

        // The clamp advances exactly along the wheel line, so surface normals must share
        // that coordinate; conically sampling atan(y/x) can otherwise promote a nonadjacent
        // bearing from a local sink/avalanche and approve a base that will next be clamped.
        double probeTheta = Math.Atan2(state.Position.Y, state.Position.X);
        Vec2D radial = state.Position / radius;
        double footprintSupportDTheta = Math.Asin(Math.Min(1, boundingRadius / radius));
        StructureSurfaceQuery structureQuery = StructuresWithin(
            world,
            vessel,
            probeTheta,
            footprintSupportDTheta);
        StructureSurfaceHit? structureSurface = StructureSurfaceAt(world, vessel, probeTheta, structureQuery);
        Vec2D toppleNormal = structureSurface.HasValue
            ? structureSurface.Value.Normal
            : SurfaceNormalAt(vessel.PrimaryBody, state.Position, 0);
        toppleNormal = toppleNormal.Normalized();
        if (toppleNormal.Dot(radial) < 0)
        {
            toppleNormal = -toppleNormal;
        }
        var t = new Vec2D(-radial.Y, radial.X);
        tangent = t;

        double minT = double.PositiveInfinity;
        double maxT = double.NegativeInfinity;
        Vec2D minPoint = Vec2D.Zero;
        Vec2D maxPoint = Vec2D.Zero;
        bool anyGround = false;
        // Fresh per-iteration contact line: reuse the snapshot buffer.
        work.ProbeCount = 0;
        // Hull vertices farther out than this cannot reach any contact surface: the
        // footprint contact radius plus the ground band, the seat tolerance and half a metre.
        double gridFloor = FootprintContactRadius(
            world,
            vessel,
            probeTheta,
            footprintSupportDTheta,
            vessel.PrimaryBody.ContactRadiusAt(probeTheta));
        // A non-finite footprint radius disables the far-above skip.
        double farAbove = double.IsFinite(gridFloor)
            ? gridFloor + StabilityGroundBandMetres
              + 2.0 * boundingRadius * SeatToleranceRadians + 0.5
            : double.PositiveInfinity;
        // Per-vertex probes: anything further above the surface than the band is simply
        // not ground; anything at or below the band joins the contact line.
        List<Vec2D> legFeet = DeployedLegFootWorldPoints(vessel);

        MaterialField2D field = vessel.PrimaryBody.Gas == null
            ? vessel.PrimaryBody.MaterialField
            : null;
        // Per-vertex ceilings are used only with a base mask and no structures in range, since a
        // structure could ground a vertex below a material ceiling.
        bool useCeilings = field?.BaseMask != null && structureQuery.IsEmpty && !t_noVertexCeilings;
        double vesselCircumradius = boundingRadius;
        // Leg feet can reach beyond the hull, so the circumradius grows to cover them and the skip
        // gap stays conservative for the feet too.
        for (int f = 0; f < legFeet.Count; f++)
        {
            // The same per-vertex skip covers the deployed leg feet.
            double legRadius = (legFeet[f] - state.Position).Length;
            if (legRadius > vesselCircumradius)
            {
                vesselCircumradius = legRadius;
            }
        }

        // For example, a 1 m band, a 5 m circumradius and 0.01 rad tolerance give 1 + 0.1 + 1e-6
        // m.
        double ceilingSkipGap = StabilityGroundBandMetres + 2.0 * vesselCircumradius * SeatToleranceRadians + 1e-6;
        if (useCeilings)
        {
            work.PrepareCeilings(field, vessel.PrimaryBody.TerrainVersion);
        }

        int vertex = 0;
        void Consider(Vec2D bodyWorld)
        {
            // The index advances before any early return, so each hull vertex and leg foot keeps
            // the same index on every call and the per-vertex ceiling cache stays aligned with its
            // point.
            int index = vertex++;   // probe identity contract: hull/structure points first, leg feet appended below
            if (bodyWorld.LengthSquared > farAbove * farAbove)
            {
                return;
            }

            double directionTheta = Math.Atan2(bodyWorld.Y, bodyWorld.X);
            double r = bodyWorld.Length;

            // Below a vertex's cached material ceiling no overlap can ground it.
            int vertexCeiling = useCeilings ? work.CeilingFor(index, directionTheta, r, ceilingSkipGap) : 0;
            // A positive result means the point is under its cached ceiling and is skipped. A
            // negative result allows a refresh below.
            if (vertexCeiling > 0)
            {
                t_vertexCeilingSkips++;
                return;
            }

            // Solid radius along this vertex's direction, structures included.
            double baseRadius = r - SolidContactRadiusAt(world, vessel, directionTheta, structureQuery);
            work.AddProbePoint(bodyWorld, baseRadius);
            // Refresh the cached ceiling only when the measured gap stands at least 0.25 m
            // above the skip gap.
            if (useCeilings && vertexCeiling < 0 && baseRadius > ceilingSkipGap + 0.25)
            {
                work.RefreshCeiling(field, index, directionTheta, r, baseRadius - ceilingSkipGap);
            }
            // The ground band scales with hull size.
            if (baseRadius > StabilityGroundBandMetres * across)
            {
                return;   // clear air over a seeable surface
            }

            anyGround = true;
            // The extremes of projection along the local tangent bound the base span, and the hull
            // points that set them are kept as the pivots.
            double d = bodyWorld.Dot(t);
            if (d < minT)
            {
                minT = d;
                minPoint = bodyWorld;
            }
            if (d > maxT)
            {
                maxT = d;
                maxPoint = bodyWorld;
            }
        }

        foreach (VesselCollisionGeometry.WorldPolygon polygon in polygons)
        {
            foreach (Vec2D bodyWorld in polygon.Vertices)
            {
                Consider(bodyWorld);
            }
        }

        for (int footIndex = 0; footIndex < legFeet.Count; footIndex++)
        {
            Consider(legFeet[footIndex]);
        }

        if (!anyGround)
        {
            // Wall/ceiling contact: the hull does not reach the floor, but a vertical face
            // can still carry it.
            if (work.FaceContact
                && FaceSupport(
                    world,
                    vessel,
                    work,
                    polygons,
                    structureQuery,
                    t,
                    farAbove,
                    StabilityGroundBandMetres * across,
                    across,
                    out Vec2D lowBase,
                    out Vec2D highBase,
                    out double wallGrip,
                    out Vec2D wallNormal))
            {
                // Near a dig, a face seat only counts when it rests on a peak.
                if (!DigNear(vessel, boundingRadius) || FaceRestsOnPeak(lowBase, wallGrip, wallNormal, across))
                {
                    Vec2D wallCom = state.Position + VesselCollisionGeometry.BodyLocalToWorld(
                        VesselCollisionGeometry.CentreOfMassBodyLocal(vessel), state.Angle);
                    double smin = wallCom.Dot(t);
                    double wallTolerance = 0.03 * across;
                    // The CoM must pass a face-base edge by more than 3% of the hull scale to
                    // topple. The pivot is the edge it passed, and the result is signed.
                    if (smin < lowBase.Dot(t) - wallTolerance || smin > highBase.Dot(t) + wallTolerance)
                    {
                        bool pastLow = smin < lowBase.Dot(t);
                        pivot = pastLow ? lowBase : highBase;
                        seatPivot = pivot;
                        double wallU = smin - pivot.Dot(t);
                        work.ToppleHasSupport = true;
                        work.ToppleSupportLow = lowBase;
                        work.ToppleSupportHigh = highBase;
                        CacheToppleProbe(work, state, wallU, pivot, tangent, false, seatPivot);
                        return wallU;
                    }
                }
            }

            // A no-ground result is cached as well, so a reused probe skips this whole search.
            CacheToppleProbe(work, state, 0, pivot, tangent, false, seatPivot);
            return 0;
        }

        Vec2D com = VesselCollisionGeometry.CentreOfMassBodyLocal(vessel);
        Vec2D comWorld = state.Position + VesselCollisionGeometry.BodyLocalToWorld(com, state.Angle);
        double comS = comWorld.Dot(t);

        // Small tolerance for numerical noise at the edge of the base span.
        double tolerance = 0.03 * across;
        // Near a dig, face contacts may widen the span before the overhang is judged.
        if (comS < minT - tolerance || comS > maxT + tolerance)
        {
            // Near a dig, face contacts may widen the base span before the overhang is judged.
            if (work.FaceContact && DigNear(vessel, boundingRadius))
            {
                WidenBaseByFaces(
                    world,
                    vessel,
                    polygons,
                    structureQuery,
                    t,
                    farAbove,
                    across,
                    ref minT,
                    ref maxT,
                    ref minPoint,
                    ref maxPoint);
            }
        }

        work.ToppleHasSupport = true;
        work.ToppleSupportLow = minPoint;
        work.ToppleSupportHigh = maxPoint;
        double overhang;
        // The overhang is negative past the low edge and positive past the high edge. For example,
        // minT = -1 and comS = -1.2 give -0.2.
        if (comS < minT - tolerance)
        {
            pivot = minPoint;
            seatPivot = pivot;
            overhang = comS - minT;
        }
        else if (comS > maxT + tolerance)
        {
            pivot = maxPoint;
            seatPivot = pivot;
            overhang = comS - maxT;
        }
        else
        {
            // CoM within the base span: no overhang. Where seating applies, check whether
            // the hull has slid off its recorded seat.
            overhang = 0;
            if (SeatingApplies(vessel))
            {
                unseated = IsUnseated(work, t, toppleNormal, comWorld, across, out seatPivot);
            }
        }

        CacheToppleProbe(work, state, overhang, pivot, tangent, unseated, seatPivot);
        return overhang;
    }
}
