/*
 * Resolves rigid vessel contact against a planet's terrain and structures, and answers whether a
 * vessel or given parts touch the surface. FindSurfaceContact samples hull polygon vertices and
 * edge points near the lowest point, or a flat base line when the vessel has no polygons. It
 * measures how far each sample sits below the solid radius at its own polar angle and builds a
 * SurfaceContact from the deepest band of samples; a deep hit may be handed to TryWallContact
 * instead. CorrectPenetration, LiftOutOfGround and PlaybackSurfaceCorrection turn a contact into a
 * move along its normal, ApplyGroundImpulse applies bounce and friction, and ResolveImpactResponse
 * routes hard hits to sounds, bombs and breakup. Two pieces of state are shared across calls: a
 * per-vessel Workspace of scratch lists reused by every FindSurfaceContact call, and the DeckTops
 * cache behind MaxStructureDeckTop.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

// Rigid hull contact against planet terrain and structure surfaces: every part polygon that reaches
// the surface can stand on it, slide along it or press into it.
public static partial class SurfaceContactResolver
{
    /// <summary>
    /// Maps a blueprint point through the part's current pose into body space, then rotates by the
    /// supplied heading cosine and sine and offsets by the supplied position; the caller passes
    /// cosA and sinA so one pair serves many points.
    /// </summary>
    static Vec2D StaticPolygonWorldPoint(
        VesselPoseSnapshot pose,
        string partInstanceId,
        Vec2D blueprintPoint,
        Vec2D position,
        double cosA,
        double sinA)
    {
        Vec2D bodyPoint = pose.TransformBodyPoint(
            partInstanceId,
            VesselCollisionGeometry.BlueprintLocalToBodyLocal(blueprintPoint));
        return position + VesselCollisionGeometry.BodyLocalToWorld(bodyPoint, cosA, sinA);
    }

    // True when the point lies strictly below the solid surface at its own angle.
    static bool PointTouchesSolidSurface(WorldState world, Vessel vessel, Vec2D point)
    {
        // Positions are measured from the body centre, so the polar angle picks the surface column
        // and the point's length is its radius in that column.
        double theta = Math.Atan2(point.Y, point.X);
        return SolidContactRadiusAt(world, vessel, theta) - point.Length > 0.0;
    }

    /// <summary>
    /// Returns null when no sample penetrates, or when no sample can be taken at all. Otherwise
    /// returns a contact whose offset is relative to the vessel centre and whose penetration is the
    /// deepest sample's depth. The caller passes the local up direction as radial and a surface
    /// normal that may be degenerate.
    /// </summary>
    static SurfaceContact? FindSurfaceContact(WorldState world, Vessel vessel, Vec2D radial, Vec2D normal)
    {
        // A squared length of 1e-12 corresponds to a normal shorter than 1e-6.
        if (normal.LengthSquared <= 1e-12)
        {
            // Degenerate surface normal: fall back to the local radial.
            normal = radial;
        }
        normal = normal.Normalized();
        // Keep the normal on the outward side of the local radial.
        if (normal.Dot(radial) < 0.0)
        {
            normal = -normal;
        }

        // The tangent is the normal turned a quarter turn. It is flipped to agree with the radial
        // turned the same way, so "along the surface" has the same sense for any slope. On flat
        // ground the normal equals the radial and no flip happens.
        Vec2D tangent = new(-normal.Y, normal.X);
        Vec2D upTangent = new(-radial.Y, radial.X);
        if (tangent.Dot(upTangent) < 0.0)
        {
            tangent = -tangent;
        }

        Vec2D position = vessel.State.Position;
        // The vessel's distance from the body centre, used below to turn a length into an angular
        // span.
        double bodyRadius = position.Length;
        List<VesselCollisionGeometry.WorldPolygon> worldParts =
            VesselCollisionGeometry.BuildWorldPolygons(vessel, vessel.State.Position, vessel.State.Angle);
        // With no collision polygons the code falls back to a flat sampled base line under the
        // vessel.
        bool usePartContactGeometry = worldParts.Count > 0;
        VesselBlueprintRuntimeInfo? wheelPartInfo = WheelPartInfo(vessel);
        List<Vec2D> deployedLegFeet = DeployedLegFootWorldPoints(vessel);
        Vessel sweepWork = vessel;
        // The workspace is created on first use and stored on the vessel, then cleared here. Its
        // lists stay valid only until the next call for the same vessel. candidates and
        // candidateParts are parallel, and the penetrations array filled later uses the same
        // index.
        Workspace sweepScratch = sweepWork.SurfaceContactWork ?? (sweepWork.SurfaceContactWork = new Workspace());
        List<Vec2D> candidates = sweepScratch.Candidates;
        List<string?> candidateParts = sweepScratch.CandidateParts;
        candidates.Clear();
        candidateParts.Clear();
        if (usePartContactGeometry)
        {
            // Root capsules are long; a circular filter centered on the root can prune a buried
            // cylinder. Use the deepest transformed polygon sample as the containing point, then
            // keep every boundary or tip close enough to reach that touching component.
            const double PartRetainDepth = 8.0;
            // First pass: the smallest projection onto the radial is the lowest point of the hull
            // and feet, measured along the vessel's local up.
            double deepestRadial = double.PositiveInfinity;
            foreach (VesselCollisionGeometry.WorldPolygon polygon in worldParts)
            {
                if (wheelPartInfo is not null && wheelPartInfo.IsWheelPart(polygon.PartInstanceId))
                {
                    continue;
                }

                foreach (Vec2D sample in polygon.Vertices)
                {
                    double candidateRadial = sample.Dot(radial);
                    if (candidateRadial < deepestRadial)
                    {
                        deepestRadial = candidateRadial;
                    }
                }
            }

            foreach (Vec2D foot in deployedLegFeet)
            {
                double candidateRadial = foot.Dot(radial);
                if (candidateRadial < deepestRadial)
                {
                    deepestRadial = candidateRadial;
                }
            }

            // This stays infinite only when every polygon was skipped as a wheel and no leg foot
            // was deployed.
            if (!double.IsFinite(deepestRadial))
            {
                return null;
            }

            // Example: with the deepest sample at 100.0 along the radial, the cut is 108.0, so a
            // vertex at 107.5 is kept and one at 108.5 is not.
            double retainedRadial = deepestRadial + PartRetainDepth;
            foreach (VesselCollisionGeometry.WorldPolygon polygon in worldParts)
            {
                if (wheelPartInfo is not null && wheelPartInfo.IsWheelPart(polygon.PartInstanceId))
                {
                    // Wheel parts get their floor response from the wheel solver, not from here.
                    continue;
                }

                Vec2D[] poly = polygon.Vertices;
                for (int i = 0; i < poly.Length; i++)
                {
                    Vec2D a = poly[i];
                    Vec2D b = poly[(i + 1) % poly.Length];
                    // An edge is subdivided when either end is retained. An edge rising from a low
                    // vertex to a high one therefore still contributes interior points, even
                    // though only its start vertex is added here.
                    bool hasA = a.Dot(radial) <= retainedRadial;
                    bool hasB = b.Dot(radial) <= retainedRadial;

                    if (hasA)
                    {
                        candidates.Add(a);
                        candidateParts.Add(polygon.PartInstanceId);
                    }

                    if (hasA || hasB)
                    {
                        Vec2D edge = b - a;
                        // Roughly one sample per 0.35 m, capped per edge. A 1.2 m edge gives 3
                        // steps, adding points at one third and two thirds. An edge shorter than
                        // 0.7 m adds no interior point, and the end vertex is added when the next
                        // edge starts at it.
                        int steps = Math.Min(
                            (int)(edge.Length / 0.35),
                            ContactEdgeMaxSamplesPerEdge);
                        for (int step = 1; step < steps; step++)
                        {
                            candidates.Add(a + edge * (step / (double)steps));
                            candidateParts.Add(polygon.PartInstanceId);
                        }
                    }
                }
            }

            foreach (Vec2D foot in deployedLegFeet)
            {
                if (foot.Dot(radial) > retainedRadial)
                {
                    continue;
                }

                candidates.Add(foot);
                // Feet carry no part id, so they add nothing to the joint sweep.
                candidateParts.Add(null);
            }
        }
        else
        {
            // The base line is centred half the vessel height below its position. Example:
            // halfWidth 1.0 gives 2.0 / 0.35 = 5.7, so 5 segments and 6 points at -1, -0.6, -0.2,
            // 0.2, 0.6 and 1.0 along the tangent. The clamp guarantees at least 3 points.
            Vec2D center = vessel.State.Position - radial * (vessel.Height * 0.5);
            double halfWidth = ContactBaseHalfWidth(vessel);
            int segments = Math.Clamp((int)(halfWidth * 2.0 / 0.35), 2, ContactEdgeMaxSamplesPerEdge);
            for (int i = 0; i <= segments; i++)
            {
                double offset = -halfWidth + (halfWidth * 2.0) * (i / (double)segments);
                candidates.Add(center + tangent * offset);
                candidateParts.Add(null);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // The vessel's own polar angle. The bounding radius divided by the distance from the
        // centre approximates the angular half-span the hull can cover.
        double theta = Math.Atan2(vessel.State.Position.Y, vessel.State.Position.X);
        double angularRadius = VesselCollisionGeometry.BoundingRadius(vessel);
        StructureSurfaceQuery structureQuery = StructuresWithin(world, vessel, theta, angularRadius / Math.Max(bodyRadius, 1.0));
        // Upper bounds on the solid terrain radius over the vessel's angular span.
        double slope = Math.Asin(Math.Min(1.0, angularRadius / Math.Max(bodyRadius, 1.0)));
        double terrainAnyBound = SolidTerrainRadiusBound(vessel.PrimaryBody, theta, slope) + 0.1;
        // Structure faces never exceed the structure maximum over the same span, so a candidate
        // above that bound need not be tested against the face list at all.
        double faceBound = structureQuery.IsEmpty ? 0.0 : MaxStructureRadiusWithin(world, vessel, theta, slope) + 0.1;
        sweepScratch.EnsurePenetrationCapacity(candidates.Count);
        double[] penetrations = sweepScratch.Penetrations;
        TerrainHeightMemo terrainMemo = sweepScratch.TerrainHeights;
        // The memo is primed for the same angular span the terrain bound covers.
        terrainMemo.Begin(vessel.PrimaryBody, theta, slope);
        double maxPenetration = 0.0;
        int normalIndex = -1;

        // For each sample, topDiff ends up as the solid surface radius at that sample's angle. The
        // branches run cheapest first and fall back to the full lookup.
        for (int i = 0; i < candidates.Count; i++)
        {
            Vec2D p = candidates[i];
            double localTheta = Math.Atan2(p.Y, p.X);
            double localRadius = p.Length;
            double topDiff;
            if (localRadius >= terrainAnyBound && localRadius >= faceBound)
            {
                // Neither the solid terrain nor any structure face can reach this radius: skip both lookups.
                topDiff = localRadius - 0.1;
            }
            else if (localRadius >= terrainAnyBound)
            {
                // The terrain cannot reach here; only structure faces remain.
                var hit = !structureQuery.IsEmpty
                    ? StructureSurfaceAt(world, vessel, localTheta, structureQuery)
                    : null;
                // Without a face hit, terrainAnyBound - 0.1 is still below localRadius, so the
                // penetration stays negative.
                topDiff = hit.HasValue ? hit.Value.Radius : terrainAnyBound - 0.1;
            }
            else if (terrainMemo.Usable && terrainMemo.Clears(localTheta, localRadius - 0.1 - vessel.PrimaryBody.Radius))
            {
                // The terrain memo shows the terrain stays below this sample; only faces can win.
                var hit = !structureQuery.IsEmpty && localRadius < faceBound
                    ? StructureSurfaceAt(world, vessel, localTheta, structureQuery)
                    : null;
                topDiff = hit.HasValue ? hit.Value.Radius : localRadius - 0.1;
            }
            else if (terrainMemo.Usable)
            {
                // Terrain height from the memo, then structure faces.
                topDiff = vessel.PrimaryBody.Radius + terrainMemo.HeightAt(localTheta);
                if (!structureQuery.IsEmpty)
                {
                    var hit = StructureSurfaceAt(world, vessel, localTheta, structureQuery);
                    if (hit.HasValue) topDiff = Math.Max(topDiff, hit.Value.Radius);
                }
            }
            else
            {
                // No usable memo: query terrain and faces directly for this angle.
                topDiff = SolidContactRadiusAt(world, vessel, localTheta, structureQuery);
            }
            // A positive value means the sample is below the surface. Only the strictly deepest
            // sample moves normalIndex, so the first of several equal maxima wins.
            penetrations[i] = topDiff - localRadius;
            if (penetrations[i] > maxPenetration)
            {
                maxPenetration = penetrations[i];
                normalIndex = i;
            }
        }

        // Past this check, maxPenetration is positive and normalIndex refers to a real candidate.
        if (maxPenetration <= 0.0)
        {
            return null;
        }

        // The flag is recorded on the workspace. It is true only for polygon contacts whose
        // deepest sample is not a hull corner.
        sweepScratch.FaceContact =
            usePartContactGeometry && !IsHullCorner(worldParts, deployedLegFeet, candidates[normalIndex]);
        // Deep overlap may be a lateral cave wall rather than ground below.
        if (maxPenetration > 1.0 && normalIndex >= 0)
        {
            SurfaceContact? wallContact = TryWallContact(world, vessel, candidates[normalIndex], radial);
            if (wallContact.HasValue)
            {
                return wallContact;
            }
        }

        Vec2D weightedCentroid = Vec2D.Zero;
        int weightedCount = 0;
        // Samples within three centimetres (scaled by vessel size) of the deepest penetration form
        // the supporting set.
        double lengthScale = ContactLengthScale(angularRadius);
        // Example: with a maximum of 0.20 and a length scale of 1, the limit is 0.17, and every
        // sample at 0.17 or deeper is averaged.
        double supportLimit = maxPenetration - 0.03 * lengthScale;
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!(penetrations[i] < supportLimit))
            {
                weightedCentroid += candidates[i];
                weightedCount++;
            }
        }

        if (weightedCount == 0)
        {
            return null;
        }

        // A plain mean of the supporting samples' positions.
        Vec2D centroid = weightedCentroid * (1.0 / weightedCount);
        // The joint sweep uses the same supporting set and count, so it describes the same patch
        // as the centroid.
        Vec2D jointSweep = SupportJointSweep(vessel, candidates, candidateParts, penetrations, supportLimit, weightedCount);
        // The tangential extent of the deepest samples gives the contact patch centre and half width.
        double minTangent = double.PositiveInfinity;
        double maxTangent = double.NegativeInfinity;
        for (int i = 0; i < candidates.Count; i++)
        {
            // A tighter 0.02 band selects the samples whose tangential spread becomes the patch.
            if (!(penetrations[i] < maxPenetration - 0.02 * lengthScale))
            {
                Vec2D p = candidates[i];
                double along = p.Dot(tangent);
                if (along < minTangent)
                {
                    minTangent = along;
                }

                if (along > maxTangent)
                {
                    maxTangent = along;
                }
            }
        }

        // With no sample in the band, the patch collapses to the centroid's tangential position
        // with zero half width.
        if (double.IsFinite(minTangent) == false)
        {
            minTangent = maxTangent = centroid.Dot(tangent);
        }
        // The patch centre is passed as an absolute coordinate along the tangent, not one relative
        // to the vessel.
        return new SurfaceContact(
            normal,
            radial,
            tangent,
            centroid - vessel.State.Position,
            maxPenetration,
            (minTangent + maxTangent) * 0.5,
            Math.Max(0.0, (maxTangent - minTangent) * 0.5),
            usePartContactGeometry,
            jointSweep);
    }

    /// <summary>
    /// Averages the hinge-driven velocity of supporting samples that belong to a part and returns
    /// it in the world frame. The divisor is the full support count, so feet and part-less samples
    /// dilute the average. Example: 4 supporting samples, 2 of them on parts moving at 1 m/s, give
    /// 0.5 m/s.
    /// </summary>
    static Vec2D SupportJointSweep(
        Vessel vessel,
        List<Vec2D> candidates,
        List<string?> candidateParts,
        double[] penetrations,
        double supportLimit,
        int supportCount)
    {
        VesselState state = vessel.State;
        // With no joint velocities or no structure, nothing can sweep the contact.
        if (state.JointAngularVelocity.Count == 0 || vessel.Structure == null)
        {
            return Vec2D.Zero;
        }

        // Candidate rows are already in world space; the per-body pose workspace turns each touching
        // candidate back into its part's hinge-local arm without rebuilding polygons for this tick.
        VesselPoseWorkspace poses = VesselPoseWorkspace.For(vessel);
        double cosA = Math.Cos(state.Angle);
        double sinA = Math.Sin(state.Angle);
        Vec2D velocity = Vec2D.Zero;
        for (int i = 0; i < candidates.Count; i++)
        {
            // Same support test as the centroid, inverted. Samples without a part id are skipped
            // here but still counted in supportCount.
            if (penetrations[i] < supportLimit || candidateParts[i] is not { } partId)
            {
                continue;
            }

            Vec2D offset = candidates[i] - state.Position;
            // Inverse of BodyLocalToWorld's heading rotation.
            Vec2D blueprintLocal = new(offset.X * cosA + offset.Y * sinA, -offset.X * sinA + offset.Y * cosA);
            velocity += poses.JointVelocityAtBodyPoint(partId, blueprintLocal);
        }

        // Near-zero sums snap to zero. Otherwise the mean is rotated back by the heading into
        // world space.
        return velocity.LengthSquared <= 1.0e-18
            ? Vec2D.Zero
            : VesselCollisionGeometry.BodyLocalToWorld(velocity * (1.0 / supportCount), cosA, sinA);
    }

    // Cave wall: when the deepest hull point is buried far below the surface, the deficit may be
    // LATERAL (a vessel pressed against a cave wall) rather than radial. Bisect the angle between the
    // vessel's heading and the buried point to find the wall boundary, and push along the tangent
    // only when the wall rises well above the buried point at the boundary and past it.
    static SurfaceContact? TryWallContact(WorldState world, Vessel vessel, Vec2D buried, Vec2D radial)
    {
        VesselState state = vessel.State;
        double hullTheta = Math.Atan2(state.Position.Y, state.Position.X);
        double hullRadius = buried.Length;
        // Guards the divisions by hullRadius below.
        if (hullRadius <= 1e-6)
        {
            return null;
        }

        if (SolidContactRadiusAt(world, vessel, hullTheta) > hullRadius - SurfaceSeparationSlopMetres)
        {
            // The surface at the vessel's own heading already reaches the buried point's radius:
            // this is not a wall case; keep the ordinary grounded correction.
            return null;
        }

        double buriedTheta = Math.Atan2(buried.Y, buried.X);
        double outsideTheta = buriedTheta;
        double insideTheta = hullTheta;
        // Bisection keeps outsideTheta on angles where the solid rises above the buried radius,
        // inside the wall, and insideTheta on open angles. Each step halves the gap. WrapPi takes
        // the shorter arc, so the midpoint stays between the two ends across the ±π seam.
        for (int i = 0; i < CaveWallBisectIterations; i++)
        {
            double midTheta = outsideTheta + Angles.WrapPi(insideTheta - outsideTheta) * 0.5;
            if (SolidContactRadiusAt(world, vessel, midTheta) > hullRadius)
            {
                outsideTheta = midTheta;
            }
            else
            {
                insideTheta = midTheta;
            }
        }

        // The sign points from the found boundary toward the buried point, into the wall.
        double signAlpha = Angles.WrapPi(buriedTheta - outsideTheta) >= 0.0 ? 1.0 : -1.0;
        // 0.5 / hullRadius is the angle of a 0.5 m arc, so the probe sits half a metre inside the
        // wall from the boundary.
        double boundaryTheta = outsideTheta + signAlpha * (0.5 / hullRadius);
        double wallTravel = SolidContactRadiusAt(world, vessel, boundaryTheta) - hullRadius;
        if (wallTravel < 1.5)
        {
            // The wall barely rises above the buried point: a low step, not a cave wall. Keep
            // the ordinary behavior.
            return null;
        }

        // Probes 1.2 m of arc beyond the buried point on the same side.
        double pastTheta = buriedTheta + signAlpha * (1.2 / hullRadius);
        if (SolidContactRadiusAt(world, vessel, pastTheta) - hullRadius < 1.0)
        {
            // Beyond the buried point the terrain drops away almost immediately: a slope, not a
            // wall -- never convert an ordinary grounded contact into a wall here.
            return null;
        }

        // The arc from the wall boundary to the buried point plus 2 cm becomes the push distance.
        // Example: 0.01 rad at radius 500 gives 5.02 m.
        double handoffTravel = Math.Abs(Angles.WrapPi(outsideTheta - buriedTheta)) * hullRadius + 0.02;
        Vec2D tangent = new(-radial.Y, radial.X);
        double signRadial = Angles.WrapPi(hullTheta - buriedTheta) >= 0.0 ? 1.0 : -1.0;
        // The push direction is the tangent toward the vessel's own heading.
        Vec2D travelTangent = tangent * signRadial;
        // Normal and radial are both the travel tangent, so their dot product is 1 and later
        // corrections move exactly the push distance. The radial fills the tangent slot, and the
        // joint sweep is zero.
        return new SurfaceContact(
            travelTangent,
            travelTangent,
            radial,
            buried - state.Position,
            handoffTravel,
            buried.Dot(tangent),
            ContactBaseHalfWidth(vessel),
            true,
            default);
    }

    /// <summary>
    /// Gap between the bottom of the vessel's bounding circle and the contact radius below its
    /// centre, counting water and structures. It is negative when overlapping, and infinite at the
    /// centre, for a non-finite position, or when above any possible contact.
    /// </summary>
    public static double SurfaceClearance(WorldState world, Vessel vessel)
    {
        Vec2D position = vessel.State.Position;
        double radius = position.Length;
        if (radius <= 1.0 || !double.IsFinite(radius))
        {
            return double.PositiveInfinity;
        }

        CelestialBody body = vessel.PrimaryBody;
        double boundingRadius = VesselCollisionGeometry.BoundingRadius(vessel);
        // No terrain point or structure deck can reach above the body's maximum contact radius
        // plus the tallest deck top.
        if (radius - boundingRadius > body.MaxContactRadius + MaxStructureDeckTop(world, body))
        {
            return double.PositiveInfinity;
        }

        return radius - boundingRadius - ContactRadiusAt(world, vessel, Math.Atan2(position.Y, position.X));
    }

    /// <summary>
    /// Returns the displacement that would lift the vessel out of the surface, without applying it;
    /// zero when no correction applies.
    /// </summary>
    public static Vec2D PlaybackSurfaceCorrection(WorldState world, Vessel vessel)
    {
        Vec2D position = vessel.State.Position;
        double radius = position.Length;
        if (radius <= 1.0 || !double.IsFinite(radius))
        {
            return Vec2D.Zero;
        }

        CelestialBody body = vessel.PrimaryBody;
        double theta = Math.Atan2(position.Y, position.X);
        double boundingRadius = VesselCollisionGeometry.BoundingRadius(vessel);
        if (radius - boundingRadius > body.MaxContactRadius + MaxStructureDeckTop(world, body))
        {
            return Vec2D.Zero;
        }

        // No correction for bodies with an authored material mask, or for a vessel in free space
        // below the nominal terrain height at its angle.
        if (body.AuthoredMaterialMask != null
            || (FreeSpaceAround(vessel, boundingRadius) && radius < body.Radius + body.Terrain.HeightAt(theta, 0.0)))
        {
            return Vec2D.Zero;
        }

        Vec2D radial = position / radius;
        StructureSurfaceHit? structureHit = StructureSurfaceAt(world, vessel, theta);
        // A structure under the centre supplies the normal; otherwise the terrain normal at the
        // position is used.
        Vec2D normal = structureHit.HasValue
            ? structureHit.Value.Normal
            : SurfaceNormalAt(body, position, 0.0);
        SurfaceContact? found = FindSurfaceContact(world, vessel, radial, normal);
        if (!found.HasValue)
        {
            return Vec2D.Zero;
        }

        SurfaceContact contact = found.Value;
        // Depth beyond the scaled slop is divided by how closely the normal faces up. Example:
        // depth 0.3 with normal·radial 0.5 moves 0.6 along the normal, raising the vessel 0.3
        // along the radial, unless TerrainPropMinApproach is larger than 0.5.
        double depth = Math.Max(0.0, contact.Penetration - SurfaceSeparationSlopMetres * ContactLengthScale(boundingRadius));
        return contact.Normal * (depth / Math.Max(TerrainPropMinApproach, contact.Normal.Dot(contact.Radial)));
    }

    /// <summary>
    /// Pushes the vessel along the contact normal by the depth beyond slop divided by the approach,
    /// the same rule as PlaybackSurfaceCorrection.
    /// </summary>
    static void CorrectPenetration(Vessel vessel, SurfaceContact contact, bool capped = false, bool substep = false)
    {
        double approach = Math.Max(TerrainPropMinApproach, contact.Normal.Dot(contact.Radial));
        double move = Math.Max(0.0, contact.Penetration - SurfaceSeparationSlopMetres * ContactLengthScale(vessel)) / approach;
        // A capped call, or a substep asking for more than 0.35 m, draws on a per-tick budget kept
        // in ContactCorrectionUsedMetres. Example: a budget of 1.0 with 0.8 used allows at most
        // 0.2, and MaxPenetrationCorrectionMetres also caps the move.
        if (capped || (substep && move > 0.35))
        {
            double remainingBudget = Math.Max(0.0, TickCorrectionBudgetMetres - vessel.State.ContactCorrectionUsedMetres);
            move = Math.Min(move, Math.Min(MaxPenetrationCorrectionMetres, remainingBudget));
            vessel.State.ContactCorrectionUsedMetres += move;
        }

        vessel.State.MoveBy(contact.Normal * move);
    }

    /// <summary>
    /// Unlike CorrectPenetration, this multiplies by the clamped approach, so on slanted normals it
    /// moves less than the depth instead of more.
    /// </summary>
    static void LiftOutOfGround(Vessel vessel, SurfaceContact contact)
    {
        double approach = Math.Clamp(contact.Normal.Dot(contact.Radial), TerrainPropMinApproach, 1.0);
        double move = Math.Max(0.0, contact.Penetration - SurfaceSeparationSlopMetres * ContactLengthScale(vessel)) * approach;
        vessel.State.MoveBy(contact.Normal * move);
    }

    /// <summary>
    /// Returns true when a breakup outcome took over the contact, either a full shatter or a
    /// partial breakup; otherwise false after the ordinary contact sound. The surface sound, the
    /// bomb request and the settle-grace check happen first and always run.
    /// </summary>
    static bool ResolveImpactResponse(
        WorldState world,
        Vessel vessel,
        SurfaceContact contact,
        double impactSpeed,
        double closing,
        bool cappedCorrection = false)
    {
        Vec2D impactPoint = vessel.State.Position + contact.OffsetFromCenter;
        AstronautContactSound.EmitSurface(world, vessel, impactPoint, impactSpeed);
        bool bombsRequested = BombImpactResolver.RequestArmedBombs(world, vessel, impactSpeed);
        bool settleGrace = LiftSettleGrace.Covers(world, vessel, impactSpeed);
        if (!settleGrace && !world.IndestructibleFor(vessel) && ImpactBreakupResolver.ShouldConsider(vessel, impactSpeed))
        {
            // For a partial breakup the vessel is first pushed out, and the impact point is
            // recomputed at the corrected position before breakup is applied.
            if (ImpactBreakupResolver.Classify(vessel, impactPoint, contact.Normal, impactSpeed, null)
                == ImpactBreakupResolver.Outcome.Partial)
            {
                CorrectPenetration(vessel, contact, cappedCorrection, false);
                impactPoint = vessel.State.Position + contact.OffsetFromCenter;
            }

            ImpactBreakupResolver.Outcome outcome = ImpactBreakupResolver.Apply(
                world, vessel, impactPoint, contact.Normal, impactSpeed, false, null, null);
            if (outcome == ImpactBreakupResolver.Outcome.FullShatter)
            {
                // The closing speed is forwarded only when no armed bombs were requested.
                double? closingSpeed = bombsRequested ? null : closing;
                ShatterOrSignal(world, vessel, impactSpeed, contact, closingSpeed);
                return true;
            }

            if (outcome == ImpactBreakupResolver.Outcome.Partial)
            {
                return true;
            }
        }
        else if (!settleGrace)
        {
            // Reached when breakup is not considered here, for an indestructible vessel or a
            // gentle hit, and no grace applies; HoldForAuthority rechecks its own conditions.
            HoldForAuthority(world, vessel, impactPoint, contact.Normal, impactSpeed);
        }

        if (!bombsRequested)
        {
            MetalContactSound.EmitSurface(world, vessel, impactPoint, closing);
        }

        return false;
    }

    // While impacts wait for the authority's verdict, a vessel that would break up is held still.
    static void HoldForAuthority(WorldState world, Vessel vessel, Vec2D impactPoint, Vec2D normal, double impactSpeed)
    {
        // Holds only while impacts await the authority, for vessels that can break, and only when
        // the classification predicts some breakup.
        if (!world.ImpactsAwaitAuthority
            || world.IndestructibleByItsPlayer(vessel)
            || !ImpactBreakupResolver.ShouldConsider(vessel, impactSpeed)
            || ImpactBreakupResolver.Classify(vessel, impactPoint, normal, impactSpeed, null) == ImpactBreakupResolver.Outcome.None)
        {
            return;
        }

        vessel.State.Velocity = Vec2D.Zero;
        vessel.State.AngularVelocity = 0.0;
    }

    /// <summary>
    /// Uses restitution 0.02 and ground friction. The grip fallback is the resting grip
    /// acceleration times dt, and it is zero when the grip is released or dt is not positive.
    /// </summary>
    static double ApplyGroundImpulse(Vessel vessel, SurfaceContact contact, double dt, bool gripHolds = true)
    {
        return ApplyGroundImpulse(
            vessel,
            contact,
            0.02,
            GroundFriction,
            gripHolds ? GroundRestingGripAcceleration * Math.Max(0.0, dt) : 0.0);
    }

    /// <summary>
    /// Applies a normal impulse that stops or slightly reverses approach, then a friction impulse
    /// along the tangent. It returns the approach speed along the normal, which is 0 when
    /// separating.
    /// </summary>
    static double ApplyGroundImpulse(
        Vessel vessel,
        SurfaceContact contact,
        double restitution,
        double friction,
        double fallbackDeltaV)
    {
        VesselState state = vessel.State;
        // Mass is floored at 0.001 so the inverse stays finite.
        double invMass = 1.0 / Math.Max(0.001, vessel.Mass);
        double invInertia = InverseInertia(vessel);
        Vec2D arm = state.Position + contact.OffsetFromCenter - state.Position;
        Vec2D contactVelocity = VelocityAtOffset(vessel, contact.OffsetFromCenter);
        double normalSpeed = contactVelocity.Dot(contact.Normal);
        double impactSpeed = Math.Max(0.0, -normalSpeed);
        // Contacts slower than 0.5 m/s get no bounce, so resting contact does not jitter.
        double bounce = impactSpeed >= 0.5 ? restitution : 0.0;
        double normalImpulse = 0.0;
        if (normalSpeed < 0.0)
        {
            double normalArm = arm.Cross(contact.Normal);
            double normalEffective = invMass + normalArm * normalArm * invInertia;
            if (normalEffective > 1e-12)
            {
                // Standard impulse j = -(1+e)v / (1/m + (r×n)²/I). Example: m = 1000 with the arm
                // along the normal, v = -2 and e = 0.02 give j = 2040, so the velocity becomes
                // +0.04.
                normalImpulse = -(1.0 + bounce) * normalSpeed / normalEffective;
                ApplyImpulse(vessel, contact.OffsetFromCenter, contact.Normal * normalImpulse, invMass, invInertia);
            }
        }

        // Wheel-driving astronauts get only the normal response, with no friction.
        if (vessel.Kind == VesselKind.Astronaut && vessel.State.WheelDriving)
        {
            return impactSpeed;
        }

        // The velocity is re-read after the normal impulse, and the hinge-driven sweep is added so
        // moving legs can push against the ground.
        contactVelocity = VelocityAtOffset(vessel, contact.OffsetFromCenter) + contact.JointSweep;
        double tangentSpeed = contactVelocity.Dot(contact.Tangent);
        if (Math.Abs(tangentSpeed) <= 1e-6)
        {
            return impactSpeed;
        }

        double tangentArm = arm.Cross(contact.Tangent);
        double tangentEffective = invMass + tangentArm * tangentArm * invInertia;
        if (tangentEffective <= 1e-12)
        {
            return impactSpeed;
        }

        double stopImpulse = -tangentSpeed / tangentEffective;
        // The grip impulse is mass times the fallback delta-v, scaled down on low-gravity bodies.
        // Friction can therefore hold a resting vessel even when the normal impulse is zero.
        double gripImpulse = 1.0 / invMass * fallbackDeltaV * Math.Min(1.0, SweepGravityRatio(vessel));
        double maxFrictionImpulse = Math.Max(normalImpulse * friction, gripImpulse);
        // The impulse that would cancel tangential slip is clamped to the larger of Coulomb
        // friction and grip.
        double frictionImpulse = Math.Clamp(stopImpulse, -maxFrictionImpulse, maxFrictionImpulse);
        ApplyImpulse(vessel, contact.OffsetFromCenter, contact.Tangent * frictionImpulse, invMass, invInertia);
        return impactSpeed;
    }

    // Local surface gravity relative to standard gravity.
    static double SweepGravityRatio(Vessel vessel)
    {
        // Gravity is mu / r² divided by standard gravity. Within 1 m of the centre the ratio is 1.
        double radiusSq = vessel.State.Position.LengthSquared;
        if (!(radiusSq <= 1.0))
        {
            return vessel.PrimaryBody.Mu / radiusSq / 9.80665;
        }

        return 1.0;
    }

    /// <summary>
    /// Linear change is J/m. Angular change is the 2D cross product of the arm and J, times the
    /// inverse inertia.
    /// </summary>
    static void ApplyImpulse(Vessel vessel, Vec2D offsetFromCenter, Vec2D impulse, double invMass, double invInertia)
    {
        vessel.State.Velocity += impulse * invMass;
        vessel.State.AngularVelocity += offsetFromCenter.Cross(impulse) * invInertia;
    }

    /// <summary>
    /// The highest of the body's contact radius, sea level plus the wave envelope, and any
    /// structure surface at this angle. It differs from SolidContactRadiusAt, which ignores water.
    /// </summary>
    public static double ContactRadiusAt(WorldState world, Vessel vessel, double theta)
    {
        CelestialBody body = vessel.PrimaryBody;
        double radius = body.ContactRadiusAt(theta);
        Water? water = body.Water;
        if (water != null)
        {
            radius = Math.Max(radius, body.Radius + water.SeaLevel + water.WaveEnvelopeMetres);
        }

        StructureSurfaceHit? hit = StructureSurfaceAt(world, vessel, theta);
        if (hit.HasValue)
        {
            return Math.Max(radius, hit.Value.Radius);
        }

        return radius;
    }

    public static double MaxStructureDeckTop(WorldState world, CelestialBody body)
    {
        IReadOnlyList<StructureDef> structures = world.Structures.ByBody(body.Id);
        if (structures.Count == 0)
        {
            return 0.0;
        }

        Terrain terrain = body.Terrain;
        double terrainBound = terrain.MaxAbsHeightUpperBound;
        double carved = terrain.MaxCarvedDepressionMetres;
        // The cache is keyed by the structure list instance and reused only while the terrain
        // object, radius, height bound and carved depth are all unchanged.
        if (DeckTops.TryGetValue(structures, out DeckTop? cached)
            && ReferenceEquals(cached.Terrain, terrain)
            && cached.Radius == body.Radius
            && cached.Bound == terrainBound
            && cached.Carved == carved)
        {
            return cached.Top;
        }

        double top = ComputeMaxStructureDeckTop(structures, body.Radius, terrainBound, carved);
        DeckTops.AddOrUpdate(structures, new DeckTop(terrain, body.Radius, terrainBound, carved, top));
        return top;
    }

    internal static double ComputeMaxStructureDeckTop(
        IReadOnlyList<StructureDef> defs,
        double radius,
        double terrainBound,
        double carved)
    {
        // An empty list yields 0.
        double top = 0.0;
        for (int i = 0; i < defs.Count; i++)
        {
            StructureDef def = defs[i];
            StructureCollisionGeometry.Geometry geometry = StructureCollisionGeometry.Of(def);
            // The lowest radius any base could sit at: terrain at its deepest bound and carving,
            // with only negative offsets lowering it. It is floored at 1.
            double baseRadius = Math.Max(
                1.0,
                radius - terrainBound - carved + Math.Min(0.0, def.TerrainOffsetMetres) + geometry.Top);
            double halfWidthSq = geometry.HalfWidth * geometry.HalfWidth;
            // Rise of the flat deck's far corners above the curved surface at the lowest base radius.
            double cornerRise = halfWidthSq / (Math.Sqrt(baseRadius * baseRadius + halfWidthSq) + baseRadius);
            // Only positive terrain offsets raise the top.
            top = Math.Max(top, geometry.Top + Math.Max(0.0, def.TerrainOffsetMetres) + cornerRise);
        }

        return top;
    }

    /// <summary>
    /// With spanLimited, only structures within the vessel's angular span are considered, as in
    /// FindSurfaceContact.
    /// </summary>
    internal static double DebugSolidContactRadiusAt(WorldState world, Vessel vessel, double theta, bool spanLimited)
    {
        if (!spanLimited)
        {
            return SolidContactRadiusAt(world, vessel, theta);
        }

        double bodyRadius = vessel.State.Position.Length;
        StructureSurfaceQuery query = StructuresWithin(
            world,
            vessel,
            Math.Atan2(vessel.State.Position.Y, vessel.State.Position.X),
            VesselCollisionGeometry.BoundingRadius(vessel) / Math.Max(bodyRadius, 1.0));
        return SolidContactRadiusAt(world, vessel, theta, query);
    }

    public static bool PartTouchesSurface(WorldState world, Vessel vessel, string partInstanceId)
    {
        return HullTouchesSurface(world, vessel, partInstanceId, null);
    }

    public static bool HasSurfaceContact(WorldState world, Vessel vessel)
    {
        // Vessels not in the world never touch.
        if (!world.ContainsVessel(vessel))
        {
            return false;
        }

        Vec2D position = vessel.State.Position;
        double theta = Math.Atan2(position.Y, position.X);
        // In free space below the nominal terrain height, contact means support within 5 cm.
        if (FreeSpaceAround(vessel, VesselCollisionGeometry.BoundingRadius(vessel))
            && position.Length < vessel.PrimaryBody.Radius + vessel.PrimaryBody.Terrain.HeightAt(theta, 0.0))
        {
            return SupportClearance(world, vessel, theta, position.Length) <= 0.05;
        }

        // Feet are tested first. Then every hull polygon is tested, wheels included.
        StructureSurfaceQuery query = StructureSurfaceQuery.All(world, vessel);
        List<Vec2D> feet = DeployedLegFootWorldPoints(vessel);
        for (int i = 0; i < feet.Count; i++)
        {
            if (PointNearSolid(world, vessel, feet[i], query))
            {
                return true;
            }
        }

        return HullTouchesSurface(world, vessel, null, null);
    }

    public static bool PartsTouchSurface(WorldState world, Vessel vessel, IReadOnlySet<string> partInstanceIds)
    {
        Vec2D position = vessel.State.Position;
        // Unlike HasSurfaceContact, free space below the nominal terrain counts as no contact at
        // all.
        if (FreeSpaceAround(vessel, VesselCollisionGeometry.BoundingRadius(vessel))
            && position.Length < vessel.PrimaryBody.Radius
                + vessel.PrimaryBody.Terrain.HeightAt(Math.Atan2(position.Y, position.X), 0.0))
        {
            return false;
        }

        return HullTouchesSurface(world, vessel, null, partInstanceIds);
    }

    /// <summary>
    /// Filters polygons to one part id or to a set. With a set, polygons without an id are skipped.
    /// Each vertex and interior edge point, at the same 0.35 m spacing as FindSurfaceContact, is
    /// tested, and the first near point returns true.
    /// </summary>
    static bool HullTouchesSurface(
        WorldState world,
        Vessel vessel,
        string? partInstanceId,
        IReadOnlySet<string>? partInstanceIds = null)
    {
        if (!world.ContainsVessel(vessel))
        {
            return false;
        }

        List<VesselCollisionGeometry.WorldPolygon> polygons =
            VesselCollisionGeometry.BuildWorldPolygons(vessel, vessel.State.Position, vessel.State.Angle);
        StructureSurfaceQuery query = StructureSurfaceQuery.All(world, vessel);
        for (int p = 0; p < polygons.Count; p++)
        {
            VesselCollisionGeometry.WorldPolygon polygon = polygons[p];
            if (partInstanceId != null && polygon.PartInstanceId != partInstanceId)
            {
                continue;
            }

            if (partInstanceIds != null
                && (polygon.PartInstanceId == null || !partInstanceIds.Contains(polygon.PartInstanceId)))
            {
                continue;
            }

            Vec2D[] vertices = polygon.Vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vec2D a = vertices[i];
                if (PointNearSolid(world, vessel, a, query))
                {
                    return true;
                }

                Vec2D edge = vertices[(i + 1) % vertices.Length] - a;
                int steps = Math.Min((int)(edge.Length / 0.35), ContactEdgeMaxSamplesPerEdge);
                for (int step = 1; step < steps; step++)
                {
                    if (PointNearSolid(world, vessel, a + edge * (step / (double)steps), query))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    static bool PointNearSolid(WorldState world, Vessel vessel, Vec2D point, StructureSurfaceQuery query)
    {
        double theta = Math.Atan2(point.Y, point.X);
        // Counts a point as touching when it is below the surface or within 5 cm above it.
        return SolidContactRadiusAt(world, vessel, theta, query) - point.Length > -0.05;
    }

    static double SolidContactRadiusAt(WorldState world, Vessel vessel, double theta)
    {
        // Considers every structure around the vessel.
        return SolidContactRadiusAt(world, vessel, theta, StructureSurfaceQuery.All(world, vessel));
    }

    /// <summary>
    /// The higher of the solid terrain and a structure face at this angle, with water excluded.
    /// </summary>
    static double SolidContactRadiusAt(WorldState world, Vessel vessel, double theta, StructureSurfaceQuery structureQuery)
    {
        double terrainRadius = SolidTerrainRadiusAt(vessel.PrimaryBody, theta);
        StructureSurfaceHit? hit = !structureQuery.IsEmpty
            ? StructureSurfaceAt(world, vessel, theta, structureQuery)
            : null;
        if (hit.HasValue)
        {
            return Math.Max(terrainRadius, hit.Value.Radius);
        }

        return terrainRadius;
    }
}
