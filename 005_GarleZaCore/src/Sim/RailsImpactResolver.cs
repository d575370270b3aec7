/*
 * Finds on-rails vessels that have reached a body's surface during a tick and turns each contact
 * into its outcome: a splashdown, a bounce for debris and asteroids, a soft landing, a crash that
 * shatters the vessel, or consumption by a black hole. Apply walks the vessels and tries cheap
 * tests first: a dormant-orbit bound, a material-clearance lower bound cached on the rails, and a
 * conservative radius shell per body. Only then does it sample the surface at the vessel's angle.
 * For vessels that may be touching, FindRailsImpact sweeps the rails conic from the tick start in
 * steps sized to the remaining clearance and bisects to the crossing time, and WriteRailsStateAt
 * puts the vessel at that instant before the outcome is applied. The material bound is shared
 * state on the RailsState: it is cached when measured positive, shrunk by periapsis speed times
 * elapsed time, and valid only while its terrain version and timestamp match.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim
{
    public static class RailsImpactResolver
    {
        /// <summary>
        /// Fraction of the inward normal speed that debris keeps as outward rebound when it strikes
        /// terrain. DebrisBounceVelocity applies it.
        /// </summary>
        private const double DebrisTerrainRestitution = 0.08;
        /// <summary>
        /// Fraction of the tangential speed that debris keeps after striking terrain.
        /// </summary>
        private const double DebrisTerrainTangentKeep = 0.75;

        // Swept sampling must resolve the same surface detail that the live contact tests use. A fixed
        // ten-second sample can tunnel across a small notch or hill before the next tick notices contact,
        // so the step is scaled to the time needed to cross the remaining clearance.
        private const double ImpactScanMinStepSeconds = 0.25;
        /// <summary>
        /// Cap on samples per FindRailsImpact call. When it is reached, the scan stops short of the
        /// target time and reports no impact.
        /// </summary>
        private const int ImpactScanMaxSamples = 20000;

        /// <summary>
        /// Uses the current sim time as the tick start. The in-tick sweep then has an empty window
        /// and never moves the vessel, so contact is judged only at the present position.
        /// </summary>
        public static void Apply(WorldState state)
        {
            Apply(state, state.SimTime);
        }

        /// <summary>
        /// Runs without dormant-orbit bounds, so every awake, unpinned vessel on rails goes through
        /// the full per-vessel checks.
        /// </summary>
        public static void Apply(WorldState state, double tickStartSimTime)
        {
            Apply(state, tickStartSimTime, null);
        }

        /// <summary>
        /// Resolves surface contact for each awake, unpinned vessel on rails. The window searched
        /// for a crossing runs from tickStartSimTime to state.SimTime.
        /// </summary>
        internal static void Apply(WorldState state, double tickStartSimTime, DormantOrbits dormant)
        {
            CelestialBody prepBody = null;
            double prepBound = 0.0;
            // Dormant impact bounds are only used while they still hold for this state.
            if (dormant != null && !dormant.ImpactBoundsHold(state))
            {
                // Dropping the helper sends every vessel through the ordinary per-vessel checks
                // below.
                dormant = null;
            }
            // Walking from the end means that if the vessel at index i is removed, the lower
            // indices still to be visited keep their positions. Index i also keys the dormant
            // lookup.
            for (int i = state.Vessels.Count - 1; i >= 0; i--)
            {
                Vessel v = state.Vessels[i];
                if (v.Sleeping || v.Pinned || !v.OnRails)
                {
                    continue;
                }

                // A vessel is skipped here when the dormant helper returns a rails record for this
                // index and either the body has no material field, or the rails' material bound is
                // current and can be advanced with the value returned alongside the record.
                if (dormant != null &&
                    dormant.ImpactClearRails(i, out double dormantAltitude) is { } dormantRails &&
                    (dormantRails.Parent.MaterialField == null ||
                     (MaterialBoundCurrent(dormantRails, dormantRails.Parent, tickStartSimTime) &&
                      AdvanceMaterialBound(state, dormantRails, dormantAltitude, out _))))
                {
                    continue;
                }

                // A vessel exactly at the body centre has no direction to sample, so it is left
                // alone.
                double altitude = v.State.Position.Length;
                if (altitude <= 0.0)
                {
                    continue;
                }

                // The angle is computed lazily below unless the fast paths are disabled.
                double theta = SimFastPaths.Disabled
                    ? Math.Atan2(v.State.Position.Y, v.State.Position.X)
                    : double.NaN;

                // half is added to every surface radius below, so clearances are measured from the
                // hull's extent rather than its centre.
                double half = VesselRuntimePhysics.SurfaceClearanceHalfExtent(v);
                // The conservative bound depends only on the body, so it is recomputed only when
                // the primary changes between consecutive vessels. Vessels on bodies A, A, B, A
                // cost three computations.
                if (!ReferenceEquals(prepBody, v.PrimaryBody))
                {
                    prepBody = v.PrimaryBody;
                    prepBound = ConservativeContactBound(state, v);
                }
                double sampledAltitude = double.NaN;
                bool materialAdvanced = false;
                double? materialClearance;
                bool insideEnvelope;
                // A current bound advanced without any terrain query is preferred. Otherwise the
                // exact material clearance is measured, and a positive result is cached on the
                // rails for the next tick to advance.
                if (v.PrimaryBody.MaterialField != null &&
                    TryAdvanceMaterialClearanceBound(state, v, tickStartSimTime, out double advancedClearance))
                {
                    materialClearance = advancedClearance;
                    materialAdvanced = true;
                }
                else
                {
                    materialClearance = MaterialClearance(v.PrimaryBody, v.State.Position, half);
                    // Only positive clearances are cached, because an advanced bound only shrinks
                    // and is refused once it no longer exceeds the distance travelled.
                    if (materialClearance is > 0.0)
                    {
                        CacheMaterialClearance(state, v, materialClearance.Value);
                    }
                }

                // A material answer, when present, decides alone. The radius shell and angle
                // sampling are used only when no material field lies near the vessel.
                if (materialClearance != null)
                {
                    insideEnvelope = materialClearance > 0.0;
                }
                else if (altitude >= prepBound + half)
                {
                    // Above the conservative shell, no terrain, sea or structure can touch the
                    // hull, so no sampling is needed.
                    insideEnvelope = true;
                }
                else
                {
                    if (double.IsNaN(theta))
                    {
                        theta = Math.Atan2(v.State.Position.Y, v.State.Position.X);
                    }
                    // Below the shell, the surface at this angle decides. A vessel beneath it
                    // still counts as clear when it sits inside a cave or pocket with room around
                    // the hull.
                    sampledAltitude = SurfaceContactResolver.ContactRadiusAt(state, v, theta) + half;
                    insideEnvelope = altitude >= sampledAltitude
                        || (v.PrimaryBody.HasFreeSpace && VoidClearance(v.PrimaryBody, theta, altitude, half) > 0.0);
                }

                // The material path left sampledAltitude unset, and the contact branches below
                // need it as the pin radius.
                if (!insideEnvelope && double.IsNaN(sampledAltitude))
                {
                    if (double.IsNaN(theta))
                    {
                        theta = Math.Atan2(v.State.Position.Y, v.State.Position.X);
                    }
                    sampledAltitude = SurfaceContactResolver.ContactRadiusAt(state, v, theta) + half;
                }

                // Clear vessels, and all vessels over water, are swept back through the tick. A
                // swept impact moves the vessel to the crossing, and its position, angle and
                // contact radius are then recomputed.
                if (insideEnvelope || v.PrimaryBody.Water != null)
                {
                    // A material clearance bound is deliberately coarser than the regional angle plus
                    // sea-level/wave tests. A stale, non-current bound cannot be authoritative: propagate
                    // to the same crossing the ordinary expression would reveal, then retain the existing
                    // clamp for a genuine submersion. Water is also retained for its submersion event.
                    bool usedImpactClearTimeline = (!materialAdvanced || v.PrimaryBody.Water != null)
                        && TryPropagateToInTickImpact(state, v, tickStartSimTime, prepBound);
                    // A clear vessel with no crossing found stays on its rails. A vessel over
                    // water that is not clear proceeds with its current position.
                    if (!usedImpactClearTimeline && insideEnvelope)
                    {
                        continue;
                    }
                    // The vessel may now hold the state written at the impact time, so the earlier
                    // altitude and angle are stale.
                    altitude = v.State.Position.Length;
                    if (altitude <= 0.0)
                    {
                        continue;
                    }
                    theta = Math.Atan2(v.State.Position.Y, v.State.Position.X);
                    sampledAltitude = SurfaceContactResolver.ContactRadiusAt(state, v, theta)
                        + VesselRuntimePhysics.SurfaceClearanceHalfExtent(v);
                }

                if (v.PrimaryBody.IsBlackHole)
                {
                    // Crossing a singularity's event horizon is consumption, not an impact: the vessel is removed whole.
                    BlackHoleResolver.Swallow(state, v);
                    continue;
                }

                // Asteroids follow the debris branch and bounce rather than land or shatter.
                bool isDebris = v.Kind == VesselKind.Debris || v.Kind == VesselKind.Asteroid;
                double impactSpeed = v.State.Velocity.Length;
                // An impact speed at or above this smashes a destructible vessel. Below it, the
                // vessel is set down with zero velocity.
                const double smashSpeed = 8.0;

                var body = v.PrimaryBody;
                var water = body.Water;
                if (water != null)
                {
                    // Measure how much of the hull actually lies below the (wave-displaced) waterline and let that
                    // decide. The terrain arm is base relief only, so a hull that clears the ground counts as in water.
                    double w = water.SeaLevel + water.WaveEnvelopeMetres;
                    // The hull must lie within the wave-displaced water layer and also be clear of
                    // solid ground. The 1e-6 tolerance admits a hull resting exactly at the wave
                    // top.
                    bool submerged = altitude <= body.Radius + w + half + 1e-6
                                     && (body.MaterialField != null
                                         ? MaterialClearance(body, v.State.Position, half) is > 0.0
                                         : altitude - half > body.Radius + body.Terrain.HeightAt(theta));
                    // Either the measured hull immersion or the radial test alone is enough to
                    // take the vessel off its rails.
                    var measured = WaterDisplacement.Measure(v, state.EvalTime);
                    if (measured.IsSubmerged || submerged)
                    {
                        v.Rails = null;
                        v.HazardPoint = null;
                        // When only the radial test holds, the vessel leaves the rails with no
                        // splashdown event and no contact resolution.
                        if (!measured.IsSubmerged) continue;
                        state.SimEvents.Add(new SplashdownEvent
                        {
                            VesselId = v.Id,
                            BodyId = body.Id,
                            WorldPosition = v.State.Position + measured.SurfaceOffset,
                            WasActive = v.Id == state.ActiveVesselId
                        });
                        SurfaceContactResolver.Resolve(state, v);
                        continue;
                    }
                    // Touching the seabed: rest on the solid ground beneath the water.
                    sampledAltitude = SurfaceContactResolver.SolidSurfaceRadiusAt(state, v, theta) + half;
                }

                // sampledAltitude already includes half, so the radial fallback pin leaves the
                // hull just touching the surface.
                Vec2D pos = ImpactPinPosition(v, theta, sampledAltitude, half);
                // `max(0, …)` guards a pinned position whose normal numerically tips uphill.
                double normalVelocity = Math.Max(0.0, -v.State.Velocity.Dot(pos.Normalized()));
                AstronautContactSound.EmitSurface(state, v, pos, impactSpeed);
                v.State.Position = pos;
                // An armed bomb on impact suppresses the metallic contact sound in the debris and
                // soft-landing branches.
                bool bombArmedImpact = BombImpactResolver.RequestArmedBombs(
                    state, v, impactSpeed);
                if (isDebris)
                {
                    if (!bombArmedImpact)
                    {
                        MetalContactSound.EmitSurface(state, v, pos, normalVelocity);
                    }
                    // Debris bounces off the surface and leaves the rails.
                    v.State.Velocity = DebrisBounceVelocity(v.State.Velocity, pos.Normalized());
                    // Debris leaves the rails and is handed to the contact resolver with its
                    // bounced velocity.
                    v.Rails = null;
                    v.HazardPoint = null;
                    SurfaceContactResolver.Resolve(state, v);
                }
                else
                {
                    v.Rails = null;
                    v.HazardPoint = null;
                    // Indestructible vessels take the soft-landing branch at any speed.
                    if (!state.IsIndestructible(v) && impactSpeed >= smashSpeed)
                    {
                        Vec2D normalForDebris = pos.Normalized();
                        // The blast is centred half an extent below the pinned centre along the
                        // surface normal, where the hull meets the ground.
                        Vec2D blastCenter = pos - normalForDebris * half;
                        var blast = TankExplosionImpulse.MeasureImpact(
                            v, VesselPoseSnapshot.For(v), blastCenter, impactSpeed);
                        // Position was already set to pos, so this offset equals -normal * half.
                        Vec2D offsetFromCommandedCenter = blastCenter - v.State.Position;
                        // This is the velocity of the contact point on the rigid hull, v + ω×r in
                        // 2D. For example, ω = 1 and an offset of (0, -2) add (2, 0). It must be
                        // taken before velocity and spin are zeroed.
                        Vec2D rigidPointVelocity = v.State.Velocity
                            + new Vec2D(-offsetFromCommandedCenter.Y,
                                offsetFromCommandedCenter.X) * v.State.AngularVelocity;
                        v.State.Velocity = Vec2D.Zero;
                        v.State.AngularVelocity = 0.0;
                        // The wreck is put to sleep as persistent debris, so later passes of Apply
                        // skip it at the sleeping check.
                        v.Sleeping = true;
                        v.Kind = VesselKind.Debris;
                        v.ContactPersistent = true;
                        state.Incidents.Add(state.EvalTime, v.Name, WorldIncidentKind.Crashed, body.Id, body.DisplayName);
                        state.SimEvents.Add(new VesselShatteredEvent
                        {
                            OriginVesselId = v.Id,
                            FragmentIds = new List<string>(),
                            WorldPosition = pos,
                            WasActive = v.Id == state.ActiveVesselId,
                            ExplosionSound = VesselExplosionSoundClassifier.ForTankBlast(
                                v, blast, pos, state.EvalTime),
                            ExplodingFuelMassKg = blast.FuelMassKg,
                            ImpactSpeed = impactSpeed,
                            ImpactVelocity = rigidPointVelocity,
                            SpanMetres = Math.Max(v.Width, v.Height),
                            SurfaceNormal = normalForDebris
                        });
                        TankExplosionImpulse.Apply(blast, v);
                        CrewCasualties.KillAll(state, v, "impact", v.Id == state.ActiveVesselId);
                        if (VesselKindPolicy.HasCommandPod(v))
                        {
                            state.SimEvents.Add(new VesselSignalLostEvent
                            {
                                VesselId = v.Id,
                                WasActive = v.Id == state.ActiveVesselId,
                                Cause = new ImpactWithBody { BodyName = v.PrimaryBody.DisplayName }
                            });
                        }
                    }
                    else
                    {
                        if (!bombArmedImpact)
                        {
                            MetalContactSound.EmitSurface(state, v, pos, normalVelocity);
                        }
                        // A slow or indestructible impact zeroes velocity and lets the contact
                        // resolver settle the vessel on the surface.
                        v.State.Velocity = Vec2D.Zero;
                        SurfaceContactResolver.Resolve(state, v);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when a crossing is found in the tick window and a finite state at that
        /// time is written to the vessel. Otherwise, no vessel state is written.
        /// </summary>
        private static bool TryPropagateToInTickImpact(WorldState state, Vessel vessel, double tickStartSimTime,
            double bodyContactBound)
        {
            return FindRailsImpact(state, vessel, tickStartSimTime, state.SimTime, bodyContactBound,
                    out double impactTime, out _)
                && WriteRailsStateAt(vessel, vessel.Rails, impactTime);
        }

        /// <summary>
        /// Sweeps the rails orbit from fromSimTime to untilSimTime and returns the first time the
        /// hull's clearance reaches zero. scannedTo reports how far the search got.
        /// </summary>
        private static bool FindRailsImpact(WorldState state, Vessel vessel, double fromSimTime,
            double untilSimTime, double bodyContactBound, out double impactTime, out double scannedTo)
        {
            impactTime = double.NaN;
            scannedTo = untilSimTime;
            vessel.TryRailsConic(out KeplerianElements elements, out CelestialBody body,
                out double railsStart);

            double half = VesselRuntimePhysics.SurfaceClearanceHalfExtent(vessel);
            double contactBound = bodyContactBound + half;
            // An orbit whose periapsis stays above the conservative shell plus the hull can never
            // reach the surface, so no sampling is done.
            if (elements.PeriapsisRadius >= contactBound)
            {
                return false;
            }

            var rails = vessel.Rails;
            // The window starts no earlier than the rails segment itself.
            double startTime = Math.Max(fromSimTime, railsStart);
            double targetTime = untilSimTime;
            if (targetTime <= startTime)
            {
                return false;
            }

            // The minimum speed at the unchecked apse gives the time to travel from the proven clear
            // radius back to any lower contact point. The floor is only for a singular near-degenerate
            // orbit; ordinary bodies do not rely on a numerical cap to keep samples marginally useful.
            double minimumRadius = Math.Max(contactBound, 1.0);
            // Vis-viva at the contact radius, v² = μ(2/r − 1/a), with the 1/a term dropped for
            // ellipses and added as μ/|a| for hyperbolas, gives at least the orbit's speed at that
            // radius. The result converts clearance in metres into seconds of travel.
            double minimumSpeedSq = 2.0 * elements.Mu / minimumRadius;
            if (elements.SemiMajorAxis < 0.0)
            {
                minimumSpeedSq += elements.Mu / -elements.SemiMajorAxis;
            }
            if (!double.IsFinite(minimumSpeedSq) || minimumSpeedSq <= 0.0)
            {
                scannedTo = startTime;
                return false;
            }
            double travelRate = Math.Sqrt(minimumSpeedSq);

            body = vessel.PrimaryBody;
            // A material field is treated like free space here, which enables the solid-field
            // chord sweep near the shell.
            bool hasFreeSpace = body.HasFreeSpace || body.HasMaterialField;
            double leftTime = startTime;
            // RadiusAt returns the signed clearance at a time, not a radius. The radius and
            // position come back through its out parameters.
            double leftPositionTime = RadiusAt(leftTime, out double leftRadius, out Vec2D leftPosition);
            if (!double.IsFinite(leftPositionTime))
            {
                scannedTo = startTime;
                return false;
            }
            double leftClearance = leftPositionTime;
            // If the hull is already touching at the window start, the impact time is the start
            // itself.
            if (leftClearance <= 0.0)
            {
                scannedTo = impactTime = leftTime;
                return true;
            }

            for (int iteration = 0; iteration < ImpactScanMaxSamples && leftTime < targetTime; iteration++)
            {
                // Radial height above the shell, clamped at zero once the vessel is inside it.
                double leftAltitude = Math.Max(leftRadius - contactBound, 0.0);
                double surplus = Math.Max(leftAltitude, leftClearance);
                // The step is half the time needed to close the larger of the two margins at
                // travelRate. It is floored at 0.25 s, or at 0.05 s when the measured clearance is
                // below the shell height. For example, 10 km at 2 km/s gives 2.5 s, while 400 m
                // gives 0.1 s, which is raised to the floor.
                double step = Math.Max(
                    leftClearance < leftAltitude ? 0.05 : ImpactScanMinStepSeconds,
                    0.5 * surplus / travelRate);
                double rightTime = Math.Min(leftTime + step, targetTime);
                double rightPositionTime = RadiusAt(rightTime, out double rightRadius,
                    out Vec2D rightPosition);
                if (!double.IsFinite(rightPositionTime))
                {
                    scannedTo = leftTime;
                    return false;
                }
                if (rightPositionTime <= 0.0)
                {
                    // Bisect the root instead of treating the first failed sample as the impact time.
                    double bisectLow = leftTime;
                    double bisectHigh = rightTime;
                    // Each pass halves the bracket, and bisectHigh only moves to times whose
                    // clearance is not positive. A 0.25 s bracket falls below 1e-6 s after 18
                    // halvings.
                    for (int step2 = 0; step2 < 40; step2++)
                    {
                        double mid = 0.5 * (bisectLow + bisectHigh);
                        if (RadiusAt(mid, out _, out _) > 0.0)
                        {
                            bisectLow = mid;
                        }
                        else
                        {
                            bisectHigh = mid;
                        }
                        if (bisectHigh - bisectLow < 1e-6)
                        {
                            break;
                        }
                    }
                    scannedTo = impactTime = bisectHigh;
                    return true;
                }

                // Between two clear samples, the chord can still pass through a thin material
                // feature. A hit there is timed by linear interpolation along the step.
                Vec2D segmentDelta = rightPosition - leftPosition;
                MaterialField2D materialField = body.MaterialFieldNear(leftPosition,
                    segmentDelta.Length + half);
                if (materialField != null &&
                    materialField.SweepSegment(leftPosition, rightPosition, out double materialFraction,
                        out _))
                {
                    double onRails = leftTime + (rightTime - leftTime) * materialFraction;
                    scannedTo = impactTime = onRails;
                    return true;
                }
                // The solid field is swept only when the chord dips below the shell, where caves
                // and overhangs can lie.
                if (hasFreeSpace &&
                    (leftRadius < contactBound || rightRadius < contactBound))
                {
                    if (body.SolidField.SweepSegment(leftPosition.X, leftPosition.Y,
                            rightPosition.X, rightPosition.Y, out double fraction, out _))
                    {
                        double onRails = leftTime + (rightTime - leftTime) * fraction;
                        scannedTo = impactTime = onRails;
                        return true;
                    }
                }

                leftTime = rightTime;
                leftClearance = rightPositionTime;
                leftRadius = rightRadius;
                leftPosition = rightPosition;
            }

            // Reached when the window ends clear or the sample cap runs out. scannedTo then shows
            // where scanning stopped.
            scannedTo = leftTime;
            return false;

            // Local function that shares rails, body, half, vessel and state with the sweep.
            double RadiusAt(double t, out double radius, out Vec2D position)
            {
                position = rails.StateAt(t).Position;
                radius = position.Length;
                // A position at the body centre counts as contact.
                if (radius <= 0.0) return 0.0;
                // A material field near the position decides. Over water, the clearance is also
                // limited by the top of the wave envelope.
                double? clearance = MaterialClearance(body, position, half);
                if (clearance is { } materialClearance)
                {
                    Water waterField = body.Water;
                    if (waterField == null) return materialClearance;
                    double waterClearance = radius - body.Radius - waterField.SeaLevel
                        - waterField.WaveEnvelopeMetres - half;
                    return Math.Min(materialClearance, waterClearance);
                }
                double theta = Math.Atan2(position.Y, position.X);
                double profile = radius - SurfaceContactResolver.ContactRadiusAt(state, vessel, theta) - half;
                // Above the terrain profile, or on a body without free space, the profile
                // clearance stands. Below it, a cave or pocket can still give positive room.
                if (profile > 0.0 || !hasFreeSpace) return profile;
                double cavity = VoidClearance(body, theta, radius, half);
                return double.IsNegativeInfinity(cavity) ? profile : cavity;
            }
        }

        // Clearance to the nearest edge of the free region (cave or pocket) containing the radius, or negative
        // infinity when the radius is not inside one. An open-sky roof does not limit the clearance.
        private static double VoidClearance(CelestialBody body, double theta, double radius, double half)
        {
            // The envelope is the terrain surface at this angle, and free regions are looked up
            // beneath it.
            double envelope = body.Radius + body.Terrain.HeightAt(theta);
            if (!body.SolidField.TryFreeRegionAt(theta, radius, envelope, out double floorR, out double roofR, out int body2))
            {
                return double.NegativeInfinity;
            }
            // Example with floor 100, roof 115, radius 110 and half 3: min(10, 5) − 3 = 2. With an
            // open-sky roof, the result is 10 − 3 = 7.
            double outside = RoofIsOpenSky(roofR, envelope) ? double.PositiveInfinity : roofR - radius;
            return Math.Min(radius - floorR, outside) - half;
        }

        /// <summary>
        /// Signed clearance from the hull to the nearest material boundary. It is positive in free
        /// space, negative inside solid, and null when no field lies near the position.
        /// </summary>
        private static double? MaterialClearance(CelestialBody body, Vec2D position, double half)
        {
            MaterialField2D field = body.MaterialFieldNear(position, half);
            if (field == null) return null;
            // Above the highest possible surface, the radial height is a valid clearance and saves
            // the boundary search.
            double envelopeClearance = position.Length - body.MaxSurfaceRadiusUpperBound - half;
            if (envelopeClearance > 0.0) return envelopeClearance;
            double searchRadius = body.MaxSurfaceRadiusUpperBound * 2.1 + half;
            if (!field.TryNearestBoundary(position, searchRadius, out TerrainContact contact))
            {
                return double.PositiveInfinity;
            }
            double distance = (position - contact.Point).Length;
            // Example with half 2: a point 5 from the boundary gives 3 in free space and −7 inside
            // solid.
            return field.IsSolidAt(position) ? -distance - half : distance - half;
        }

        // Advance a current clearance lower bound to the present without a body query, reducing it by the
        // orbit's maximum speed times the elapsed time.
        private static bool TryAdvanceMaterialClearanceBound(WorldState state, Vessel vessel,
            double tickStartSimTime, out double clearance)
        {
            // Deferred rails are never advanced, so their clearance is measured directly.
            clearance = 0.0;
            if (vessel.RailsDeferred)
            {
                return false;
            }
            var rails = vessel.Rails;
            // Uses the periapsis speed, the fastest point of the conic, so the shrunken bound
            // stays a lower bound for any motion during the elapsed time.
            return MaterialBoundCurrent(rails, vessel.PrimaryBody, tickStartSimTime)
                && AdvanceMaterialBound(state, rails, MaterialBoundSpeed(rails.Elements), out clearance);
        }

        /// <summary>
        /// The bound is usable only when it exists, the body's terrain version is unchanged, and it
        /// was stamped at exactly this tick's start time. Any gap or terrain edit forces a fresh
        /// query.
        /// </summary>
        private static bool MaterialBoundCurrent(RailsState rails, CelestialBody body,
            double tickStartSimTime) =>
            rails.HasMaterialClearanceBound
            && rails.MaterialClearanceTerrainVersion == body.TerrainVersion
            && rails.MaterialClearanceSimTime == tickStartSimTime;

        /// <summary>
        /// Shrinks the stored bound by maxSpeed × elapsed and restamps it at the present sim time,
        /// so a tick starting at that time can advance it again. For example, 500 m at 100 m/s for
        /// 2 s gives 300 m, while a 150 m bound is refused and left unchanged.
        /// </summary>
        private static bool AdvanceMaterialBound(WorldState state, RailsState rails, double maxSpeed,
            out double clearance)
        {
            clearance = 0.0;
            double elapsed = state.SimTime - rails.MaterialClearanceSimTime;
            // A zero, negative, NaN or infinite elapsed time gives no advance.
            if (!(elapsed > 0.0) || !double.IsFinite(elapsed))
            {
                return false;
            }
            if (double.IsNaN(maxSpeed))
            {
                return false;
            }
            double travel = maxSpeed * elapsed;
            if (!(rails.MaterialClearanceLowerBound > travel))
            {
                return false;
            }
            clearance = rails.MaterialClearanceLowerBound - travel;
            rails.MaterialClearanceLowerBound = clearance;
            rails.MaterialClearanceSimTime = state.SimTime;
            return true;
        }

        /// <summary>
        /// Returns the vis-viva speed at periapsis. For example, μ 4e14, periapsis 8e6 and a 1e7
        /// give v² = 4e14 × 1.5e-7 = 6e7, about 7746. A non-finite a is treated like a parabola,
        /// and bad inputs or results give NaN.
        /// </summary>
        internal static double MaterialBoundSpeed(KeplerianElements elements)
        {
            double r = elements.PeriapsisRadius;
            if (!(r > 0.0) || !double.IsFinite(r)) return double.NaN;
            double inverseA = double.IsFinite(elements.SemiMajorAxis) ? 1.0 / elements.SemiMajorAxis : 0.0;
            double vSq = elements.Mu * (2.0 / r - inverseA);
            return vSq > 0.0 && double.IsFinite(vSq) ? Math.Sqrt(vSq) : double.NaN;
        }

        /// <summary>
        /// Records a measured clearance with the time and terrain version it holds for, which
        /// MaterialBoundCurrent later checks.
        /// </summary>
        private static void CacheMaterialClearance(WorldState state, Vessel vessel, double clearance)
        {
            var rails = vessel.Rails;
            rails.MaterialClearanceLowerBound = clearance;
            rails.MaterialClearanceSimTime = state.SimTime;
            rails.MaterialClearanceTerrainVersion = vessel.PrimaryBody.TerrainVersion;
            rails.HasMaterialClearanceBound = true;
        }

        // Whether a free region's outer ceiling is the sky rather than rock. The bracketed ceiling may sit
        // slightly beneath the sampled envelope, so compare with a tolerance that is relative to the envelope
        // rather than a fixed number of metres, so very large bodies are not misread as rock.
        private static bool RoofIsOpenSky(double roofR, double envelope) =>
            roofR >= envelope - 1e-9 * Math.Max(1.0, envelope);

        // Chooses where a vessel is pinned on contact: the nearest material boundary if there is one, otherwise
        // the nearer edge of a free region below the envelope, otherwise the contact radius along the position.
        private static Vec2D ImpactPinPosition(Vessel vessel, double theta, double contactR, double half)
        {
            var body = vessel.PrimaryBody;
            Vec2D position = vessel.State.Position;
            double altitude = position.Length;
            var materialField = body.MaterialFieldNear(position, half);
            if (materialField != null &&
                materialField.TryNearestBoundary(position,
                    body.MaxSurfaceRadiusUpperBound * 2.1, out TerrainContact materialContact))
            {
                // The hull centre sits half an extent out along the boundary normal, so the hull
                // rests on the boundary.
                return materialContact.Point + materialContact.Normal * half;
            }
            if (body.HasFreeSpace)
            {
                double envelope = body.Radius + body.Terrain.HeightAt(theta);
                if (altitude < envelope)
                {
                    // Inside a free region, snap to the floor when the roof is open sky or the floor is
                    // nearer; otherwise snap just below the roof.
                    if (body.SolidField.TryFreeRegionAt(theta, altitude, envelope, out double floorR, out double roofR, out _))
                    {
                        Vec2D dir = position.Normalized();
                        if (RoofIsOpenSky(roofR, envelope) || altitude - floorR <= roofR - altitude)
                        {
                            // Example with floor 100, roof 140 and altitude 115: the floor is 15
                            // away and the roof 25, so the vessel is pinned at 100 + half.
                            return dir * (floorR + half);
                        }
                        return dir * (roofR - half);
                    }

                    // Fall back to the nearest solid boundary.
                    if (body.SolidField.TryNearestBoundary(position.X, position.Y, half * 2 + 5, out TerrainContact solidContact))
                    {
                        // This search reaches only a few metres beyond the hull, so a distant
                        // boundary falls through to the radial pin.
                        return solidContact.Point + solidContact.Normal * half;
                    }
                }
            }
            // When Apply supplies contactR as sampledAltitude, it already includes the half
            // extent.
            return position.Normalized() * contactR;
        }

        /// <summary>
        /// Writes the rails state at simTime onto the vessel, but only when position and velocity
        /// are finite. Otherwise it returns false having written nothing.
        /// </summary>
        private static bool WriteRailsStateAt(Vessel vessel, RailsState rails, double simTime)
        {
            PreciseOrbitState state = rails.PreciseStateAt(simTime);
            if (!state.Position.IsFinite ||
                !double.IsFinite(state.Velocity.X) || !double.IsFinite(state.Velocity.Y))
            {
                return false;
            }
            vessel.State.PrecisePosition = state.Position;
            vessel.State.Velocity = state.Velocity;
            // Orientation advances linearly from the rails epoch at constant spin and is then
            // wrapped.
            vessel.State.Angle = Angles.WrapPi(rails.Angle0 + rails.AngularVelocity0 * (simTime - rails.Epoch));
            vessel.State.AngularVelocity = rails.AngularVelocity0;
            return true;
        }

        internal static double ConservativeContactBound(WorldState state, Vessel vessel)
        {
            return ConservativeContactBound(state, vessel.PrimaryBody);
        }

        /// <summary>
        /// Radius below which contact is possible anywhere on the body. Gas bodies use their core
        /// radius. Otherwise it is the highest terrain, raised to the wave-displaced sea top if
        /// that is higher, plus the tallest structure deck. For example, radius 600000 with terrain
        /// 3000 and sea plus waves 25 gives 603000 plus the deck.
        /// </summary>
        internal static double ConservativeContactBound(WorldState state, CelestialBody body)
        {
            if (body.Gas != null)
            {
                return body.Gas.CoreRadius;
            }
            double contactHeight = body.Radius + body.Terrain.MaxAbsHeightUpperBound;
            if (body.Water != null)
            {
                contactHeight = Math.Max(contactHeight,
                    body.Radius + body.Water.SeaLevel + body.Water.WaveEnvelopeMetres);
            }
            return contactHeight + SurfaceContactResolver.MaxStructureDeckTop(state, body);
        }

        /// <summary>
        /// Example with normal (0, 1): a velocity of (3, −10) keeps a tangent of 3 × 0.75 = 2.25
        /// and rebounds at 10 × 0.08 = 0.8, giving (2.25, 0.8). A vessel already moving outward
        /// keeps its normal speed.
        /// </summary>
        private static Vec2D DebrisBounceVelocity(Vec2D velocity, Vec2D normal)
        {
            // The terrain is locally planar for the rebound: most of the normal component is lost on
            // impact and the part along the tangent is largely kept, so a glancing hit skips along the
            // slope instead of stopping dead.
            if (normal.LengthSquared <= 1e-12) return velocity;
            // Normalising again keeps a non-unit normal from scaling the components.
            normal = normal.Normalized();

            double normalSpeed = velocity.Dot(normal);
            Vec2D tangentVelocity = velocity - normal * normalSpeed;
            double reboundSpeed = normalSpeed < 0.0 ? -normalSpeed * DebrisTerrainRestitution : normalSpeed;
            return tangentVelocity * DebrisTerrainTangentKeep + normal * reboundSpeed;
        }
    }
}
