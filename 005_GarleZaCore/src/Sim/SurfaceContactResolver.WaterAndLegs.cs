using System;
using System.Collections.Generic;
using System.Linq;

using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class SurfaceContactResolver
{
    // Upper bound of the solid terrain radius over [theta - halfSpan, theta + halfSpan], or infinity when
    // no bound is known.
    private static double SolidTerrainRadiusBound(CelestialBody body, double theta, double halfSpan)
    {
        // A gas body has no solid terrain above its core.
        if (body.Gas is not null) return body.Gas.CoreRadius;
        return body.MaterialField is { } field && field.TryOuterSupportRadiusBound(theta, halfSpan, out var bound)
            ? bound : double.PositiveInfinity;
    }

    /// <summary>
    /// Upper bound of the ground radius over the span. It falls back to the analytic terrain only
    /// when no finite bound exists and the body has neither a material field nor gas. The span must
    /// also be non-negative (NaN fails) and stay inside (-π, π), so it never crosses the Atan2
    /// seam.
    /// </summary>
    private static double GroundRadiusBound(CelestialBody body, double theta, double halfSpan)
    {
        double surface = SolidTerrainRadiusBound(body, theta, halfSpan);
        if (double.IsFinite(surface) || body.MaterialField is not null || body.Gas is not null
            || !(halfSpan >= 0d) || !(Math.Abs(theta) + halfSpan < Math.PI)) return surface;
        // Analytic terrain: the height at the centre plus the steepest slope over the span.
        double slope = body.Terrain.MaxSlopePerRadianNear(theta, halfSpan);
        // A non-finite or negative slope bound gives no usable bound, so ClearOfGround reports
        // false and a contact query runs.
        if (!double.IsFinite(slope) || slope < 0d) return double.PositiveInfinity;
        // Example: radius 600000, centre height 100, slope 2000 m/rad, halfSpan 0.001 gives 600000
        // + 100 + 2 = 600102.
        return body.Radius + body.Terrain.HeightAt(theta, 0d) + slope * halfSpan;
    }

    /// <summary>True while the vessel, widened by <paramref name="reach"/>, lies above
    /// both the terrain bound and every structure within the subtended angle, so no
    /// contact query is needed.</summary>
    internal static bool ClearOfGround(WorldState world, Vessel vessel, double reach)
    {
        Vec2D p = vessel.State.Position;
        double r = p.Length;
        // r must exceed reach, or the Asin below gets an argument above 1 and returns NaN. A NaN
        // or infinite r also lands here.
        if (!double.IsFinite(r) || !(r > reach)) return false;
        double theta = Math.Atan2(p.Y, p.X);
        // Half the angle that a circle of radius reach subtends from the centre. Example: reach 10
        // at r 600000 gives about 1.67e-5 rad.
        double halfSpan = Math.Asin(reach / r);
        double clearance = r - reach;
        var body = vessel.PrimaryBody;
        // An infinite bound always fails this test, so an unknown ground bound forces the full
        // contact query.
        return clearance > GroundRadiusBound(body, theta, halfSpan)
            && clearance > MaxStructureRadiusWithin(world, vessel, theta, halfSpan);
    }
    /// <summary>
    /// Solid radius at one angle. For a gas body this is the core radius whatever the angle.
    /// </summary>
    private static double SolidTerrainRadiusAt(CelestialBody body, double theta)
    {
        if (body.Gas is not null) return body.Gas.CoreRadius;
        return body.MaterialField is null
            ? body.Radius + body.Terrain.HeightAt(theta)
            : body.MaterialField.OuterSupportRadiusAt(theta, body.MaxSurfaceRadiusUpperBound);
    }

    // The water's splashdown speed, with 25 m/s as the fallback when none is set.
    private static double SplashdownSpeedFor(Water water)
        => water.SplashdownSpeed > 0 ? water.SplashdownSpeed : 25d;

    // A contact at the displaced waterline, with the radial direction at that point as its normal.
    private static SurfaceContact WaterlineContact(Vessel vessel, WaterDisplacement.Result displacement)
    {
        // The displaced waterline point, in world coordinates relative to the body centre.
        Vec2D c = vessel.State.Position + displacement.SurfaceOffset;
        Vec2D n = c.Normalized();
        Vec2D tangent = new(-n.Y, n.X);
        return new SurfaceContact(n, n, tangent, displacement.SurfaceOffset,
            displacement.MaximumDepth, 0d, ContactBaseHalfWidth(vessel), false, default);
    }

    // A floating vessel rests only when nothing drives it, it is nearly still, nothing moving touches it,
    // the air does not keep it up and the water carries its weight.
    private static bool CanRestInWater(
        Vessel vessel,
        WaterDisplacement.Result displacement,
        double simTime)
    {
        // Set only inside ResolveAfterVesselContact, so a vessel-to-vessel contact never puts a
        // floating craft to rest.
        if (t_contactOnly) return false;
        VesselState state = vessel.State;
        if (VesselFuel.IsThrusting(vessel)) return false;
        if (vessel.HasDeployableInMotion) return false;
        if (vessel.HasCargoBayInMotion) return false;
        if (vessel.HasJointServoInMotion) return false;
        // A driven wheel is actively moving its craft.
        if (state.WheelDriving) return false;
        // 0.0625 is 0.25 squared, so the craft must be slower than 0.25 m/s.
        if (state.Velocity.LengthSquared > 0.0625) return false;
        if (Math.Abs(state.AngularVelocity) > 0.05) return false;
        foreach (double angular in state.JointAngularVelocity.Values)
        {
            if (Math.Abs(angular) > 0.05) return false;
        }
        using var movingScope = HostProfile.Measure("SC.WaterMovingSurface");
        if (WaterDisplacement.HasMovingSurfaceContact(vessel)) return false;

        using var restScope = HostProfile.Measure("SC.WaterAirRest");
        if (AtmosphericBuoyancy.PreventsRest(vessel, simTime)) return false;
        return WaterDisplacement.SupportsWeight(vessel, displacement, simTime);
    }

    /// <summary>
    /// The surface direction of the ground at a world position relative to the body centre,
    /// oriented to point outward from the body.
    /// </summary>
    /// <remarks>
    /// A nearby material field or a cavern boundary supplies its own normal. Otherwise the analytic
    /// <see cref="Terrain.SlopeAt"/> is used, optionally over a baseline of
    /// <paramref name="slopeBaselineMetres"/>; ocean surfaces are treated as level.
    /// </remarks>
    public static Vec2D SurfaceNormalAt(CelestialBody body, Vec2D position, double slopeBaselineMetres = 0d)
    {
        double distance = position.Length;
        // A position at or near the centre, or one that is not finite, has no usable direction, so
        // a fixed (0, -1) is returned.
        if (distance <= 1e-6 || !double.IsFinite(distance))
            return new Vec2D(0d, -1d);

        double theta = Math.Atan2(position.Y, position.X);

        // The boundary search reaches four sample spacings, and never less than 4 m. Example: 2 m
        // per pixel searches 8 m.
        var fieldNear = body.MaterialFieldNear(position, 4d);
        if (fieldNear is not null
            && fieldNear.TryNearestBoundary(position,
                Math.Max(4d, (fieldNear.BaseMask?.MetresPerPixel ?? fieldNear.SampleSpacing) * 4d), out var fieldNormal))
            return fieldNormal.Normal;

        // Bodies with enclosed caverns: inside the solid, take the boundary of the free region above.
        if (body.HasFreeSpace)
        {
            double localSolidRadius = body.Radius + body.Terrain.HeightAt(theta);
            const double preferredCushionMetres = 0.05;
            // This applies only below the local solid surface. The free-region probe starts 5 cm
            // above the position.
            if (distance < localSolidRadius
                && body.SolidField.TryFreeRegionAt(
                    theta, distance + preferredCushionMetres, localSolidRadius,
                    out double freeMin, out _, out _))
            {
                // Moves the position radially to just above the bottom of the free region, so the
                // boundary search starts from free space.
                Vec2D free = position / distance * (freeMin + SurfaceSeparationSlopMetres);
                // Only a solid-ground boundary is accepted. Anything else falls through to the
                // analytic slope below.
                if (body.SolidField.TryNearestBoundary(
                        free.X, free.Y, 4d, out TerrainContact boundary)
                    && boundary.Kind == GarleZa.Core.Bodies.RadialFreeTrack.BoundaryKind.Floor)
                    return boundary.Normal;
            }
        }

        // Over the ocean the surface is level.
        double r = body.SurfaceRadiusAt(theta);
        double g;
        if (body.IsOceanAt(theta))
        {
            g = 0d;
        }
        else if (slopeBaselineMetres > 0d && r > 1e-6)
        {
            // Slope measured over the requested baseline, converted to an angle at this radius.
            g = body.Terrain.SlopeAt(theta, slopeBaselineMetres / r);
        }
        else
        {
            // SlopeAt is per radian, which is why the baseline above is divided by r to give an
            // angle.
            g = body.Terrain.SlopeAt(theta);
        }

        // (g, r) in body-relative (radial, tangential) coordinates, rotated into world space and normalised;
        // its perpendicular, turned outward, is the surface normal.
        Vec2D normal = new Vec2D(g * Math.Cos(theta) - r * Math.Sin(theta),
            g * Math.Sin(theta) + r * Math.Cos(theta)).Normalized();
        // Example: at theta 0 with g 0, normal is (0, 1) and the tangent is (1, 0), the outward
        // radial.
        Vec2D tangent = new Vec2D(normal.Y, -normal.X).Normalized();
        Vec2D radial = position / distance;
        // Flips the result so it never points into the body.
        return tangent.Dot(radial) >= 0 ? tangent : -tangent;
    }

    // Holds a slowly moving craft on a gentle slope by removing its velocity along the contact tangent.
    // Skipped for a joint sweep with a tangential component, for driven wheels, for thrusting wheeled
    // craft, for slopes steeper than StaticHoldMaxSlopeTan, for tangential speeds above 2 m/s and while
    // the craft is toppling.
    private static void ApplySlopeHold(Vessel vessel, SurfaceContact contact, bool isToppling)
    {
        VesselState state = vessel.State;

        // A joint sweep along the tangent is deliberate motion, so the craft is not held.
        if (Math.Abs(contact.JointSweep.Dot(contact.Tangent)) > 1e-6) return;

        if (state.WheelDriving) return;
        if (IsThrustingWheeledCraft(vessel)) return;

        double theta = Math.Atan2(state.Position.Y, state.Position.X);
        double r = state.Position.Length;
        if (r <= 0) return;
        // Dividing the per-radian slope by r gives rise over run. Example: 600 m/rad at r 600000
        // is 0.001.
        double slopeTan = Math.Abs(vessel.PrimaryBody.Terrain.SlopeAt(theta)) / r;
        double tangentVelocity = state.Velocity.Dot(contact.Tangent);

        if (slopeTan > StaticHoldMaxSlopeTan || Math.Abs(tangentVelocity) > 2d) return;
        // A tipping body's sideways motion is part of its fall.
        if (isToppling) return;

        // Only the tangential component is removed. Motion along the normal is kept.
        state.Velocity -= contact.Tangent * tangentVelocity;
    }

    // A thrusting craft whose blueprint has wheels.
    private static bool IsThrustingWheeledCraft(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        return blueprint is not null
            && VesselBlueprintRuntimeInfo.Of(blueprint).HasWheels
            && VesselFuel.IsThrusting(vessel);
    }

    /// <summary>
    /// Runs the surface contact response after a vessel-to-vessel contact, with resting
    /// disabled for the duration of the call.
    /// </summary>
    public static void ResolveAfterVesselContact(WorldState world, Vessel vessel)
    {
        // The flag blocks both CanRest and CanRestInWater for the duration of Resolve.
        t_contactOnly = true;
        // finally clears the flag even if Resolve throws. A flag left set would block resting for
        // every later call.
        try
        {
            Resolve(world, vessel, 0d, true);
        }
        finally
        {
            t_contactOnly = false;
        }
    }

    /// <summary>
    /// A craft rests only when nothing drives or moves it, it is slow and not spinning, it is not
    /// sliding or held up by air, it is not toppling (unless in the glacial topple regime), and it
    /// is not a narrow support tilted off its normal.
    /// </summary>
    private static bool CanRest(WorldState world, Vessel vessel, SurfaceContact contact, bool? slides = null)
    {
        if (t_contactOnly) return false;
        VesselState state = vessel.State;
        // An active drive is a real reason this body is not at rest.
        if (VesselFuel.IsThrusting(vessel)) return false;
        if (vessel.HasDeployableInMotion) return false;
        if (vessel.HasCargoBayInMotion) return false;
        if (vessel.HasJointServoInMotion) return false;
        // A driven wheel is actively moving its craft.
        if (state.WheelDriving) return false;
        // An astronaut getting up is still moving.
        if (vessel.Kind == VesselKind.Astronaut
            && AstronautLocomotionResolver.IsGettingUp(world, vessel)) return false;
        if (state.DiggingDrillIds.Count > 0) return false;
        // 0.25 m/s, scaled by the vessel's contact length scale.
        double contactSpeedThreshold = 0.25 * ContactLengthScale(vessel);
        if (state.Velocity.LengthSquared > contactSpeedThreshold * contactSpeedThreshold) return false;
        if (Math.Abs(state.AngularVelocity) > 0.05) return false; // don't pin a still-spinning craft
        foreach (var angular in state.JointAngularVelocity.Values)
        {
            if (Math.Abs(angular) > 0.05) return false;
        }
        bool? moving = slides;
        // A caller-supplied slides value skips computing the unheld slide acceleration.
        if (moving ?? UnheldSlideAcceleration(world, vessel) > 0) return false;
        if (AtmosphericBuoyancy.PreventsRest(vessel, world.SimTime + world.EpochSimTime)) return false;
        // A topple offset or a missing support blocks rest, except in the glacial topple regime.
        if ((ToppleOffset(world, vessel, out _, out _, out bool unsupported, out _, false) != 0d | unsupported)
            && !IsGlacialToppleRegime(world, vessel)) return false;

        // A narrow support tilted away from its contact normal does not rest.
        if (IsNarrowSupport(vessel, contact) && TiltFromNormal(vessel, contact) > 0.08)
            return false;
        return true;
    }

    // Angle between the hull's up direction and the contact's normal.
    private static double TiltFromNormal(Vessel vessel, SurfaceContact contact)
    {
        // The hull's up direction is (sin angle, -cos angle), so angle 0 points along -Y.
        double theta = vessel.State.Angle;
        double ux = Math.Sin(theta);
        double uy = -Math.Cos(theta);
        // The clamp keeps rounding just outside [-1, 1] from making Acos return NaN. The 0.08 rad
        // limit in CanRest is about 4.6°.
        return Math.Acos(Math.Clamp(ux * contact.Normal.X + uy * contact.Normal.Y, -1d, 1d));
    }

    private static double ContactBaseHalfWidth(Vessel vessel)
    {
        var physics = vessel.Physics;
        // Without physics the half width defaults to 1 m.
        if (physics is null) return 1d;
        double hullHalfWidth = (physics.BboxMax.Item1 - physics.BboxMin.Item1) * 0.5;
        // Deployed legs widen the effective support.
        double legHalfWidth = DeployedLegExtent(vessel);
        return Math.Max(hullHalfWidth, legHalfWidth);
    }

    private static double DeployedLegExtent(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint is null || vessel.State.DeployableFraction.Count == 0) return 0d;
        double widest = 0d;
        foreach (var instance in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(instance);
            if (def?.Deploy is null) continue;
            double fraction = DeployableTweenResolver.FractionFor(vessel, instance.InstanceId);
            // The part's effective width scaled by how far it is deployed.
            if (!(fraction <= 0)) widest = Math.Max(widest, PartOrientation.EffectiveMetres(def, instance).Item1 * fraction);
        }
        return widest;
    }

    /// <summary>
    /// Half the hull height plus the downward reach of deployed legs.
    /// </summary>
    public static double EffectiveContactHalfHeight(Vessel vessel)
    {
        return vessel.Height * 0.5 + DeployedLegDownwardReach(vessel);
    }

    /// <summary>
    /// The cached value is reused in two cases. One is when the configuration clock instance and
    /// value are unchanged (unless fast paths are disabled). The other is when the deploy, joint
    /// and cargo versions all match. Both need the same blueprint, physics instance and catalog
    /// generation.
    /// </summary>
    public static double DeployedLegDownwardReach(Vessel vessel)
    {
        var physics = vessel.Physics;
        if (physics is null) return 0d;

        // The workspace is created on first use. Its lists are shared scratch with
        // DeployedLegFootWorldPoints.
        var work = vessel.SurfaceContactWork ??= new Workspace();
        var current = vessel.State;
        if (!SimFastPaths.Disabled
            && ReferenceEquals(work.ReachClock, current.ConfigClock)
            && work.ReachClockValue == current.ConfigClock.Value
            && ReferenceEquals(work.ReachBlueprint, vessel.Blueprint)
            && ReferenceEquals(work.ReachPhysics, physics)
            && work.ReachGeneration == PartCatalog.Generation)
            return work.ReachValue;
        if (ReferenceEquals(work.ReachBlueprint, vessel.Blueprint)
            && ReferenceEquals(work.ReachPhysics, physics)
            && work.ReachGeneration == PartCatalog.Generation
            && work.ReachDeployVersion == current.DeployableFraction.Version
            && work.ReachJointVersion == current.JointAngle.Version
            && work.ReachCargoVersion == current.CargoBayFraction.Version)
            return work.ReachValue;

        // Body-space distance from the bounding box centre to its bottom.
        double rest = 0.5 * (physics.BboxMax.Item2 + physics.BboxMin.Item2) - physics.BboxMin.Item2;
        double reach = rest;

        var bodyPoints = work.LegFootBodyPoints;
        bodyPoints.Clear();
        AppendDeployedLegFootBodyPoints(vessel, bodyPoints);
        for (int i = 0; i < bodyPoints.Count; i++)
        {
            var foot = bodyPoints[i];
            if (foot.Y > reach) reach = foot.Y;
        }
        // The lowest point of the collider's fixed shapes also counts as support.
        double fixedFootBound = VesselColliderWorkspace.For(vessel).FixedShapeBottom(vessel);
        // A fixed collider shape counts only when it reaches more than 5 mm past the hull's rest
        // bottom.
        if (fixedFootBound > rest + 0.005 && fixedFootBound > reach) reach = fixedFootBound;
        // Never negative. Example: rest 1.5 and lowest foot 2.1 give 0.6.
        double value = Math.Max(0d, reach - rest);
        // Every cache key is stored alongside the value, so either check above can hit on the next
        // call.
        work.ReachBlueprint = vessel.Blueprint;
        work.ReachPhysics = physics;
        work.ReachGeneration = PartCatalog.Generation;
        work.ReachDeployVersion = current.DeployableFraction.Version;
        work.ReachJointVersion = current.JointAngle.Version;
        work.ReachCargoVersion = current.CargoBayFraction.Version;
        work.ReachClock = current.ConfigClock;
        work.ReachClockValue = current.ConfigClock.Value;
        work.ReachValue = value;
        return value;
    }

    // Appends the body-local points of every deployed part's collision geometry to `result`: each polygon
    // vertex mapped through DeployableGeometry.MapAuthoredPoint and the part's axis basis, or the four
    // corners of the resolved piece when the collision has no polygons.
    private static void AppendDeployedLegFootBodyPoints(Vessel vessel, List<Vec2D> result)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint is null || vessel.State.DeployableFraction.Count == 0) return;
        var snapshot = VesselPoseSnapshot.For(vessel);
        int parts = blueprint.Parts.Count;
        for (int pi = 0; pi < parts; pi++)
        {
            var p = blueprint.Parts[pi];
            var def = PartCatalog.Resolve(p);
            if (def?.Deploy is null) continue;
            if (def.Deploy.Collision.Count == 0) continue;
            double t = DeployableTweenResolver.FractionFor(vessel, p.InstanceId);
            // A part that has not started deploying adds no points.
            if (t <= 0) continue;

            Vec2D origin = VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, p, def);
            var basis = PartBasis(p, def);
            var resolved = DeployableGeometry.Resolve(def.Deploy, t);
            var specPieces = DeployableGeometry.EffectivePieces(def.Deploy);
            var collision = DeployableGeometry.EffectiveCollision(def.Deploy);
            for (int i = 0; i < collision.Count; i++)
            {
                var coll = collision[i];
                bool found = false;
                DeployableGeometry.ResolvedPiece piece = default;
                for (int r = 0; r < resolved.Count; r++)
                    if (resolved[r].Id == coll.Piece) { piece = resolved[r]; found = true; break; }
                // A collision entry whose piece is not in the resolved set is skipped.
                if (!found) continue;
                if (coll.HasPolygons)
                {
                    // Each polygon maps through the rect of its own piece.
                    PartLocalRect? sourceRect = null;
                    for (int pj = 0; pj < specPieces.Count; pj++)
                        if (specPieces[pj].Id == coll.Piece) { sourceRect = specPieces[pj].Rect; break; }
                    if (sourceRect is null) continue;
                    var polygons = coll.Polygons;
                    for (int j = 0; j < polygons.Count; j++)
                    {
                        var poly = polygons[j];
                        // Fewer than three points do not form a polygon and are skipped.
                        if (poly.Points.Count < 3) continue;
                        for (int k = 0; k < poly.Points.Count; k++)
                        {
                            var local = poly.Points[k];
                            var local2 = DeployableGeometry.MapAuthoredPoint(sourceRect.Value, in piece, local);
                            result.Add(snapshot.TransformBodyPoint(p.InstanceId,
                                new Vec2D(origin.X + local2.X * basis.XAxis.X + local2.Y * basis.YAxis.X,
                                    origin.Y + local2.X * basis.XAxis.Y + local2.Y * basis.YAxis.Y)));
                        }
                    }
                }
                else
                {
                    for (int c = 0; c < 4; c++)
                    {
                        var local = c switch {0=>piece.TopLeft,1=>piece.TopRight,2=>piece.BottomRight,_=>piece.BottomLeft};
                        result.Add(snapshot.TransformBodyPoint(p.InstanceId,
                            new Vec2D(origin.X + local.X * basis.XAxis.X + local.Y * basis.YAxis.X,
                                origin.Y + local.X * basis.XAxis.Y + local.Y * basis.YAxis.Y)));
                    }
                }
            }
        }
    }

    /// <summary>
    /// The returned list is owned by the workspace and is overwritten by the next call. Callers
    /// must not hold on to it.
    /// </summary>
    private static List<Vec2D> DeployedLegFootWorldPoints(Vessel vessel)
    {
        var work = vessel.SurfaceContactWork ??= new Workspace();
        var bodyPoints = work.LegFootBodyPoints;
        bodyPoints.Clear();
        AppendDeployedLegFootBodyPoints(vessel, bodyPoints);
        var pixels = work.LegFootWorldPoints;
        pixels.Clear();
        // Rotates each body point by the vessel angle, then translates it to the vessel position.
        double c = Math.Cos(vessel.State.Angle), s = Math.Sin(vessel.State.Angle);
        Vec2D origin = vessel.State.Position;
        for (int i = 0; i < bodyPoints.Count; i++)
        {
            Vec2D p = bodyPoints[i];
            pixels.Add(new Vec2D(origin.X + p.X * c - p.Y * s, origin.Y + p.X * s + p.Y * c));
        }
        return pixels;
    }

    // This part's local axes in body-local space: rotated by its quarter turns, the X axis negated when
    // mirrored, each axis scaled by the part's orientation scale factors.
    private static PartAxisBasis PartBasis(GridPart p, PartDef def)
    {
        // Rotation counts quarter turns. Example: Rotation 1 turns the X axis to (0, ±xScale).
        // Mirroring negates only the X axis.
        double angle = p.Rotation * Math.PI / 2.0;
        double s = p.Mirrored ? -1d : 1d;
        double c = Math.Cos(angle), si = Math.Sin(angle);
        var (xScale, yScale) = PartOrientation.ScaleFactors(def, p);

        return new PartAxisBasis(
            new Vec2D(c * s * xScale, si * s * xScale),
            new Vec2D(-si * yScale, c * yScale));
    }

    /// <summary>
    /// Ground impact outcome. A multi-part awake vessel shatters into fragments. An astronaut may
    /// die but keeps its body. Debris and asteroids bounce. Anything else becomes sleeping debris
    /// in place, losing its crew and its signal if it has a command part.
    /// </summary>
    private static void ShatterOrSignal(
        WorldState world, Vessel vessel, double impactSpeed, SurfaceContact contact,
        double? debrisMetalContactSpeed = null)
    {
        // A null blueprint counts as zero parts, so such a vessel is never an active participant.
        bool activeParticipant = (vessel.Blueprint?.Parts.Count ?? 0) >= 2 && !vessel.Sleeping;
        if (activeParticipant)
        {
            CorrectPenetration(vessel, contact, false, false);
        }
        else
        {
            LiftOutOfGround(vessel, contact);
        }
        // Read after the penetration correction above, so the impact point and velocity use the
        // corrected pose.
        Vec2D impactPoint = vessel.State.Position + contact.OffsetFromCenter;
        Vec2D centreVelocity = VelocityAtOffset(vessel, contact.OffsetFromCenter);
        if (activeParticipant)
        {
            Vec2D fineNormal = GroundImpactDebrisVelocity(vessel, contact.Normal, impactSpeed);
            var records = BreakupResolver.Shatter(
                world, vessel, new ImpactWithBody { BodyName = vessel.PrimaryBody.DisplayName },
                impactSpeed >= 20d, fineNormal, 0d, true, impactSpeed, contact.Normal, impactPoint,
                false, false, true);
            ExplosionScatter.ApplyGroundImpact(vessel, records, contact.Normal, impactSpeed);
            foreach (var record in records)
            {
                // Each fragment keeps ground contact and gets rails captured at the current sim
                // time.
                record.Vessel.ContactPersistent = true;
                record.Vessel.Rails = PoweredFlightIntegrator.CaptureRails(record.Vessel, world.SimTime,
                    world.EffectiveMu(record.Vessel.PrimaryBody));
            }
            return;
        }
        if (vessel.Kind == VesselKind.Astronaut)
        {
            // An impact at 12 m/s or more kills the astronaut, but the body is kept.
            if (impactSpeed >= 12d && !world.IndestructibleFor(vessel)
                && !LiftSettleGrace.Covers(world, vessel, impactSpeed))
                OxygenResolver.Kill(world, vessel, "impact");
            ApplyGroundImpulse(vessel, contact, 0.08, 0.25, 0.08);
            vessel.Rails = null;
            vessel.HazardPoint = null;
            if (CanRest(world, vessel, contact))
            {
                vessel.State.Velocity = Vec2D.Zero;
                vessel.State.AngularVelocity = 0;
                vessel.Sleeping = true;
            }
            return;
        }
        // Captured before Kind changes below.
        bool wasActive = vessel.Id == world.ActiveVesselId;
        // Debris and asteroids bounce and keep their body.
        if (vessel.Kind == VesselKind.Debris || vessel.Kind == VesselKind.Asteroid)
        {
            if (debrisMetalContactSpeed is double contactSpeed)
                MetalContactSound.EmitSurface(world, vessel, impactPoint, contactSpeed);
            ApplyGroundImpulse(vessel, contact, 0.08, 0.25, 0.08);
            vessel.Rails = null;
            vessel.HazardPoint = null;
            if (CanRest(world, vessel, contact))
            {
                vessel.State.Velocity = Vec2D.Zero;
                vessel.State.AngularVelocity = 0;
                vessel.Sleeping = true;
            }
            return;
        }
        // Measured before the crew is removed and the vessel turns to debris. The blast is applied
        // only after the shatter event is queued.
        var blastEstimate = TankExplosionImpulse.MeasureImpact(vessel, VesselPoseSnapshot.For(vessel), impactPoint, impactSpeed);

        if (vessel.State.CrewByPart.Count > 0)
        {
            foreach (var (partId, crew) in vessel.State.CrewByPart)
                CrewCasualties.Announce(world, vessel.Id, crew, "impact", wasActive);
            // The keys are copied first, so the dictionary is not enumerated while its values are
            // replaced.
            foreach (var partId in vessel.State.CrewByPart.Keys.ToList())
                vessel.State.CrewByPart[partId] = Array.Empty<CrewMember>();
            // Physics is rebuilt after the crew is removed.
            vessel.RebuildPhysics();
        }

        vessel.Kind = VesselKind.Debris;
        vessel.ContactPersistent = true;
        vessel.State.Velocity = Vec2D.Zero;
        vessel.State.AngularVelocity = 0;
        vessel.Sleeping = true;
        vessel.Rails = null;
        vessel.HazardPoint = null;
        world.SimEvents.Add(new VesselShatteredEvent
        {
            OriginVesselId = vessel.Id,
            FragmentIds = [],
            WorldPosition = impactPoint,
            WasActive = wasActive,
            ExplosionSound = VesselExplosionSoundClassifier.ForTankBlast(vessel, blastEstimate, impactPoint, world.EvalTime),
            ExplodingFuelMassKg = blastEstimate.FuelMassKg,
            ImpactSpeed = impactSpeed,
            ImpactVelocity = centreVelocity,
            SpanMetres = Math.Max(vessel.Width, vessel.Height),
            SurfaceNormal = contact.Normal,
        });
        TankExplosionImpulse.Apply(blastEstimate, vessel);
        // Signal loss is reported only for a vessel with a command part.
        if (HasCommandPod(vessel))
        {
            world.SimEvents.Add(new VesselSignalLostEvent
            {
                VesselId = vessel.Id,
                WasActive = wasActive,
                Cause = new ImpactWithBody { BodyName = vessel.PrimaryBody.DisplayName },
            });
        }
    }

    // The blueprint's runtime info when the vessel's wheels act as suspension and it lists wheel parts.
    private static VesselBlueprintRuntimeInfo? WheelPartInfo(Vessel vessel)
    {
        if (!VesselKindPolicy.WheelsAreSuspension(vessel)) return null;
        var bp = vessel.Blueprint;
        if (bp is null) return null;
        var info = VesselBlueprintRuntimeInfo.Of(bp);
        return info.WheelPartIds is null ? null : info;
    }

    // The velocity of a body-space point on the rigid body, ignoring joint speeds.
    private static Vec2D VelocityAtOffset(Vessel vessel, Vec2D offsetFromCenter)
    {
        double angular = vessel.State.AngularVelocity;
        // Velocity of the body plus the spin term for the offset.
        return vessel.State.Velocity + Vec2D.SpinVelocity(angular, offsetFromCenter);
    }

    // Falls back to a solid rectangle of the vessel's size when no physics is built.
    private static double InverseInertia(Vessel vessel)
    {
        // Example for the rectangle fallback: mass 1200, width 2, height 4 gives 1200·20/12 =
        // 2000, so the inverse is 0.0005.
        double momentOfInertia = vessel.Physics is not null
            ? VesselRuntimePhysics.Of(vessel).MomentOfInertia
            : vessel.Mass * (vessel.Width * vessel.Width + vessel.Height * vessel.Height) / 12d;
        // A zero, tiny or non-finite inertia yields 0, so the body gets no rotational response.
        return momentOfInertia > 1e-9 && double.IsFinite(momentOfInertia) ? 1d / momentOfInertia : 0d;
    }

    // Debris velocity after a ground impact: the sideways velocity is kept at 35%, and the lift along the
    // normal is 4% of the impact speed when moving into the surface or 25% of the outward speed otherwise,
    // capped at 10 m/s.
    private static Vec2D GroundImpactDebrisVelocity(Vessel source, Vec2D normal, double impactSpeed)
    {
        Vec2D velocity = source.State.Velocity;
        double intoSurface = velocity.Dot(normal);
        Vec2D cast = velocity - normal * intoSurface;
        double lift = intoSurface < 0d
            ? Math.Min(impactSpeed * 0.04, 10d)
            : Math.Min(intoSurface * 0.25, 10d);
        // Example: velocity (3, -10), normal (0, 1), impact speed 10 gives (1.05, 0.4).
        return cast * 0.35 + normal * lift;
    }

    // True when the vessel has a part in the Command category.
    private static bool HasCommandPod(Vessel vessel)
    {
        var bp = vessel.Blueprint;
        if (bp is null) return false;
        foreach (var p in bp.Parts)
        {
            if (PartCatalog.Resolve(p)?.Category == PartCategory.Command)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Marks the structures whose angular cushion overlaps the queried span, using one bit per
    /// structure.
    /// </summary>
    private static StructureSurfaceQuery StructuresWithin(
        WorldState world, Vessel vessel, double centreTheta, double angularHalfSpan)
    {
        CelestialBody body = vessel.PrimaryBody;
        IReadOnlyList<StructureDef> all = world.Structures.ByBody(body.Id);
        // A 64-bit mask cannot index more structures, so every structure is returned.
        if (all.Count > 64)
            return StructureSurfaceQuery.All(world, vessel);

        ulong bits = 0UL;
        for (int index = 0; index < all.Count; index++)
        {
            StructureDef candidate = all[index];
            StructureCollisionGeometry.Geometry geometry = StructureCollisionGeometry.Of(candidate);
            if (!geometry.HasGeometry) continue;

            // The structure's half width seen from the lowest possible ground radius less its top,
            // gives an angular cushion around its position.
            double clearanceRadius = Math.Max(
                1d,
                body.Radius - body.Terrain.MaxAbsHeightUpperBound
                    - body.Terrain.MaxCarvedDepressionMetres
                    + Math.Min(0d, candidate.TerrainOffsetMetres)
                    - geometry.Top);
            // The clearance radius is floored at 1 m so the cushion stays below π/2 even for deep
            // carving or tall structures. Example: half width 20 at radius 600000 gives about
            // 3.3e-5 rad.
            double cushion = Math.Atan2(geometry.HalfWidth, clearanceRadius);
            // The 1e-9 keeps a structure exactly at the span edge included.
            if (Math.Abs(NormalisedDelta(centreTheta - candidate.Angle))
                <= angularHalfSpan + cushion + 1e-9)
                bits |= 1UL << index;
        }
        return StructureSurfaceQuery.Candidates(all, bits);
    }
}
