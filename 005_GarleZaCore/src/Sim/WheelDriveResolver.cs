/*
 * Resolves wheel contact for one vessel per simulation step. Each wheel gets a support distance;
 * the overlap with its radius is turned into a suspension normal force, clipped by a stability
 * limit and a separation-speed limit. Drive, rolling-resistance or parking-brake traction is then
 * added along the surface, and everything is accumulated into the caller's force and torque
 * totals, with the opposite impulse sent to any deck carrying the wheel. Wheels out of contact go
 * through SpinFree, where only driven spin advances and stored compression decays. Accumulate
 * clears the drive flags on entry and sets them on exit, HasGroundedDriveWheel reads those flags,
 * and SeedRestCompression runs Accumulate once and restores the state it should not change.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static class WheelDriveResolver
{
    /// <summary>Optional diagnostics sink.</summary>
    public static System.Action<string>? DebugTrace;

    /// <summary>
    /// Dead-zone for drive input; also the floor applied to mass before dividing by it.
    /// </summary>
    private const double DriveInputEpsilon = 0.001;
    /// <summary>
    /// Drive gain falls linearly to zero over the last 2 m/s below a wheel's target speed.
    /// </summary>
    private const double CruiseRolloffMetresPerSecond = 2.0;
    /// <summary>
    /// restingK is sized so a wheel's weight share compresses it by 35% of its travel; with 0.2 m
    /// of travel it sits about 0.07 m deep at rest.
    /// </summary>
    private const double RestSagFraction = 0.35;
    /// <summary>
    /// Beyond the travel, extra compression is eight times stiffer, still capped by the stability
    /// limit.
    /// </summary>
    private const double BottomOutStiffnessFactor = 8.0;
    /// <summary>
    /// Caps spring ω·dt so the explicit step stays stable; the same factor scales the tilt cutoff
    /// for grounded damping.
    /// </summary>
    private const double MaxSpringOmegaDt = 0.9;
    /// <summary>
    /// Coasting traction is 1.5% of the normal load, opposing slip.
    /// </summary>
    private const double RollingResistanceMu = 0.015;
    /// <summary>
    /// The parking brake tries to cancel 70% of the contact slip each tick, scaled by the wheel
    /// share.
    /// </summary>
    private const double BrakeSlipRemovalFraction = 0.7;
    /// <summary>
    /// The parking brake never exceeds 25% of the normal load.
    /// </summary>
    private const double ParkingBrakeMuFraction = 0.25;
    private const double MaxPushOutSpeed = 0.5;
    /// <summary>Rim-stop recovery authority (s⁻¹).</summary>
    private const double RimStopRecoveryPerSecond = 10.0;
    /// <summary>Spin cap (ω ≤ v/r + cap).</summary>
    internal const double MaxVisualSpinRadiansPerSecond = 50.26548245743669 /* 8.0·2π */;
    /// <summary>Dt-equivalent seed for <see cref="SeedRestCompression"/>.</summary>
    private const double RestSeedStepSeconds = 1.0 / 60.0;
    /// <summary>Grounded chassis angular damping (s⁻¹) — ~277 ms half-life.</summary>
    private const double GroundedAngularDampingPerSecond = 2.5;
    /// <summary>Render margin (m).</summary>
    private const double VisualContactMarginMetres = 0.008;
    /// <summary>Pre-tip gain starts here.</summary>
    private const double DriveTipFadeStartFraction = 0.4;
    /// <summary>Pre-tip gain zero here.</summary>
    private const double DriveTipFadeEndFraction = 0.7;
    /// <summary>Wheelie handoff tilt fraction.</summary>
    private const double WheelieTorqueMargin = 0.85;
    /// <summary>Grounded damping cutoff (rad). Lower = gentle tumble.</summary>
    private const double GroundedDampingMaxTiltRad = 0.45;

    /// <summary>Seed compression at rest equilibrium; no-op when compression already exists or the vessel has no suspension.</summary>
    public static void SeedRestCompression(WorldState world, Vessel vessel)
    {
        var state = vessel.State;
        // Returns early when the map already holds entries, so this never overwrites live
        // compression.
        if (state.WheelCompression.Count > 0 || !HasSuspension(vessel))
        {
            return;
        }

        var wheels = VesselBlueprintRuntimeInfo.Of(vessel.Blueprint).Wheels;
        // Records which wheels already had a spin angle, so the spin written by the seeding pass
        // can be undone afterwards.
        var spinWasSeeded = new bool[wheels.Count];
        var spinBefore = new double[wheels.Count];
        for (var i = 0; i < wheels.Count; i++)
        {
            spinWasSeeded[i] = state.WheelSpinAngle.TryGetValue(wheels[i].InstanceId, out spinBefore[i]);
        }

        // Snapshots the values Accumulate will overwrite; they are put back once the seeding pass
        // is done.
        var velocity = state.Velocity;
        var angularVelocity = state.AngularVelocity;
        var driveActive = state.WheelDriveActive;
        var driving = state.WheelDriving;
        var driveInput = state.WheelDriveInput;
        var driveUsed = state.WheelDriveTorqueUsedNm;
        var totalForce = Vec2D.Zero;
        var totalTorque = 0.0;
        var mass = vessel.Mass;
        // A default ControlInput and a 1/60 s step give one rest pass; the force and torque totals
        // are locals and are discarded.
        Accumulate(world, vessel, new ControlInput(), RestSeedStepSeconds, mass, mass,
            ref totalForce, ref totalTorque, world.SimTime);

        state.Velocity = velocity;
        state.AngularVelocity = angularVelocity;
        state.WheelDriveActive = driveActive;
        state.WheelDriving = driving;
        state.WheelDriveInput = driveInput;
        state.WheelDriveTorqueUsedNm = driveUsed;

        for (var i = 0; i < wheels.Count; i++)
        {
            // Prior spin is restored, and entries created by the pass are removed, so only
            // compression (and any deck reactions) remains.
            if (spinWasSeeded[i])
            {
                state.WheelSpinAngle[wheels[i].InstanceId] = spinBefore[i];
            }
            else
            {
                state.WheelSpinAngle.Remove(wheels[i].InstanceId);
            }
        }
    }

    /// <summary>
    /// True only when there is a blueprint, the policy treats wheels as suspension, and at least
    /// one wheel exists.
    /// </summary>
    public static bool HasSuspension(Vessel vessel) =>
        vessel.Blueprint != null
        && VesselKindPolicy.WheelsAreSuspension(vessel)
        && VesselBlueprintRuntimeInfo.Of(vessel.Blueprint).Wheels.Count > 0;

    /// <summary>
    /// Suspension + propulsion with Newton's third law: drive reaction on the chassis; torque uses chassis inertia.
    /// </summary>
    public static void Accumulate(
        WorldState world,
        Vessel vessel,
        ControlInput input,
        double dt,
        double mass,
        double inertia,
        ref Vec2D totalForce,
        ref double totalTorque,
        double simTime = double.NaN)
    {
        var state = vessel.State;
        // Cleared on every call so that each early return leaves the vessel reported as not
        // grounded and not driving.
        state.WheelDriveActive = false;
        state.WheelDriving = false;
        state.WheelDriveInput = 0;
        if (dt <= 0)
        {
            return;
        }

        var blueprint = vessel.Blueprint;
        if (blueprint == null)
        {
            return;
        }

        if (!VesselKindPolicy.WheelsAreSuspension(vessel))
        {
            // Non-suspension vessels that still hold compression let it decay with zero drive.
            if (state.WheelCompression.Count > 0)
            {
                SpinFreeAll(state, VesselBlueprintRuntimeInfo.Of(blueprint).Wheels, 0, false, dt);
            }

            return;
        }

        var runtime = VesselBlueprintRuntimeInfo.Of(blueprint);
        var wheels = runtime.Wheels;
        if (wheels.Count == 0)
        {
            return;
        }

        var centerDistance = state.Position.Length;
        // The radial direction is built by dividing by this distance, so zero or non-finite values
        // end the step.
        if (centerDistance <= 1e-6 || !double.IsFinite(centerDistance))
        {
            return;
        }

        // Winged or unpowered vessels get zero drive; otherwise input is clamped to [-1, 1].
        var driveInput = runtime.HasWings || !VesselPower.HasElectricPower(vessel)
            ? 0.0
            : System.Math.Clamp(input.WheelDrive, -1.0, 1.0);
        state.WheelDriveInput = driveInput;
        var hasDriveInput = System.Math.Abs(driveInput) > DriveInputEpsilon;

        var decks = SurfaceContactResolver.CollectWheelDeckVessels(world, vessel);
        var body = vessel.PrimaryBody;
        // Outermost possible support radius: rim + deck height + the chassis’s own height.
        var supportReach = body.MaxContactRadius + SurfaceContactResolver.MaxStructureDeckTop(world, body) +
            vessel.Height + vessel.Width;
        // Beyond the furthest reachable surface with no deck to land on, every wheel is treated as
        // airborne.
        if (centerDistance > supportReach && decks.Count == 0)
        {
            SpinFreeAll(state, wheels, driveInput, hasDriveInput, dt);
            return;
        }
        // A second check: with no decks and the bounding radius plus extents clear of ground, skip
        // contact work.
        if (decks.Count == 0
            && SurfaceContactResolver.ClearOfGround(
                world, vessel, VesselCollisionGeometry.BoundingRadius(vessel) + vessel.Height + vessel.Width))
        {
            SpinFreeAll(state, wheels, driveInput, hasDriveInput, dt);
            return;
        }

        var ca = System.Math.Cos(state.Angle);
        var sa = System.Math.Sin(state.Angle);

        // Radial-outward unit; its perpendicular orients each contact's tangent
        // so the lateral direction below keeps a stable sign.
        var radial = state.Position / centerDistance;
        var uprightTimes = System.Math.Max(vessel.Width, 2.0);
        // Radial rotated 90° counter-clockwise; every wheel's tangent is flipped to agree with it.
        var rawLateral = new Vec2D(-radial.Y, radial.X);

        var pose = VesselPoseSnapshot.For(vessel);
        var articulated = pose.HasArticulation;

        // Per-wheel share of the chassis mass.
        var com = VesselCollisionGeometry.CentreOfMassBodyLocal(vessel);
        var comParent = com.Rotated(ca, sa);
        var n = wheels.Count;
        // Each wheel carries an equal share; slice is that share of mass, with mass floored at
        // 0.001.
        var share = 1.0 / n;

        var slice = System.Math.Max(DriveInputEpsilon, mass) * share;
        var invMass = 1.0 / System.Math.Max(DriveInputEpsilon, mass);
        // Tiny or non-finite inertia gives zero, which drops the rotational term from every
        // effective-mass sum below.
        var invInertia = inertia > 1e-9 && double.IsFinite(inertia) ? 1.0 / inertia : 0.0;
        // Surface gravity μ/r²; when gravity does not apply it is zero, restingK becomes zero, and
        // only the rim stop can push.
        var gMu = PoweredFlightIntegrator.GravityApplies(world, vessel) ? world.EffectiveMu(body) / (centerDistance * centerDistance) : 0.0;
        var engineFiring = VesselFuel.IsThrusting(vessel);

        // Wheelie handoff depends only on the blueprint extents; hoist out of the loop.
        var sinAngle = System.Math.Sin(state.Angle);
        // Negated so that (sinAngle, cosAngle) is the chassis up direction used in the tilt and
        // leg-tilt dot products.
        var cosAngle = -System.Math.Cos(state.Angle);
        var minWheelAxleX = double.PositiveInfinity;
        var maxWheelAxleX = double.NegativeInfinity;
        var maxWheelAxleY = double.NegativeInfinity;
        for (var i = 0; i < wheels.Count; i++)
        {
            var axle = wheels[i].AxleRestBodyLocal;
            if (axle.X < minWheelAxleX) minWheelAxleX = axle.X;
            if (axle.X > maxWheelAxleX) maxWheelAxleX = axle.X;
            if (axle.Y > maxWheelAxleY) maxWheelAxleY = axle.Y;
        }
        // Height of the highest axle above the centre of mass, floored at 0.3 m.
        var wheelbase = System.Math.Max(0.30, maxWheelAxleY - com.Y);
        var wheelHalfTrack = System.Math.Max((maxWheelAxleX - minWheelAxleX) * 0.5, 0.15 * wheelbase);
        // Example: half-track 0.6 and wheelbase 0.8 give tipAngle 0.6435 rad, a fade from 0.257 to
        // 0.451 rad, and torqueMarginLoad 0.6375.
        var tipAngle = System.Math.Atan2(wheelHalfTrack, wheelbase);
        var driveFadeStart = tipAngle * DriveTipFadeStartFraction;
        var driveFadeEnd = tipAngle * DriveTipFadeEndFraction;
        var torqueMarginLoad = WheelieTorqueMargin * wheelHalfTrack / wheelbase;

        // Wheel-frame accumulators.
        var prevForce = totalForce;
        var prevTorque = totalTorque;
        var anyGrounded = false;
        var anyDriving = false;
        var peakDriveTorqueUsed = 0.0;

        var grSum = Vec2D.Zero;   // Σ contactNormal · Fn (for chassis leg direction)
        var grWSum = 0.0;            // Σ Fn (for chassis leg direction)
        var ownAngSum = 0.0;         // Σ deckAngularVelocity · Fn (pin ω toward average)

        for (var i = 0; i < wheels.Count; i++)
        {
            var w = wheels[i];
            // Articulated vessels move the axle through the current pose; otherwise the rest
            // position is used.
            var axleBody = articulated ? pose.TransformBodyPoint(w.InstanceId, w.AxleRestBodyLocal) : w.AxleRestBodyLocal;
            var axleParent = axleBody.Rotated(ca, sa);
            var axle = state.Position + axleParent;
            var axleC = axle.Length;
            // An axle at the body centre has no distance to divide by, so the wheel is skipped.
            if (axleC <= 1e-6)
            {
                continue;
            }

            // 0.7 of the wheel radius divided by the axle's distance from the centre.
            var wheelRayLimit = 0.7 * w.Radius / axleC;
            var surfaceHalf = SurfaceContactResolver.WheelSupportDistanceAt(world, vessel, axle, wheelRayLimit, uprightTimes, decks, simTime, out var contactNormal, out var carryDeck);

            var deckSurfaceUp = new Vec2D(-contactNormal.Y, contactNormal.X);
            // Aligns the tangent with rawLateral so that slip has the same sign convention for
            // every wheel.
            if (deckSurfaceUp.Dot(rawLateral) < 0)
            {
                deckSurfaceUp = -deckSurfaceUp;
            }

            // Positive when the support lies within the wheel radius.
            var compression = w.Radius - surfaceHalf;

            var rParent = axleParent - comParent;
            var contactPoint = axle - contactNormal * surfaceHalf;
            var deckVelocity = carryDeck != null ? WheelDecks.PointVelocity(carryDeck, contactPoint, simTime) : Vec2D.Zero;
            // Chassis velocity at the axle (v + ω×r), relative to the deck.
            var contactVelocity = new Vec2D(
                state.Velocity.X - state.AngularVelocity * rParent.Y,
                state.Velocity.Y + state.AngularVelocity * rParent.X) - deckVelocity;
            var normalVelocity = contactVelocity.Dot(contactNormal);

            if (compression <= 0)
            {
                SpinFree(state, w, driveInput, hasDriveInput, dt);
                // Prime the compression for next frame so a wheel that lands this step doesn’t snap from 0.
                var predicted = PredictVisualCompression(compression, normalVelocity, dt, w.Radius);
                if (predicted > 0)
                {
                    state.WheelCompression[w.InstanceId] = predicted;
                }

                continue;
            }

            anyGrounded = true;
            var tilt = System.Math.Asin(System.Math.Clamp(
                contactNormal.X * cosAngle - contactNormal.Y * sinAngle, -1.0, 1.0));
            // Positive when the chassis tilts against the drive direction. handoffScale is 1 up to
            // driveFadeStart and 0 at driveFadeEnd; with the numbers above, a tiltPath of 0.354
            // gives 0.5.
            var tiltPath = -System.Math.Sign(driveInput) * tilt;
            var handoffScale =
                System.Math.Clamp((driveFadeEnd - tiltPath) / System.Math.Max(1e-6, driveFadeEnd - driveFadeStart),
                    0, 1);

            // Hard impacts may break the vessel apart.
            if (!world.IndestructibleFor(vessel)
                && ImpactBreakupResolver.ShouldConsider(vessel, -normalVelocity)
                && !LiftSettleGrace.Covers(world, vessel, -normalVelocity)
                && SurfaceContactResolver.ShatterFromWheelImpact(world, vessel, -normalVelocity,
                    axleParent - contactNormal * surfaceHalf))
            {
                // After a shatter the rest of the step is abandoned.
                return;
            }

            var rCrossN = rParent.Cross(contactNormal);
            var carryInvHit = carryDeck != null ? WheelDecks.InverseMassAlong(carryDeck, contactPoint, contactNormal) : 0.0;
            // Effective mass at the contact along the normal: 1/(1/m + (r×n)²/I + deck term).
            var groundInvMassAlong = 1.0 / (invMass + (rCrossN * rCrossN) * invInertia + carryInvHit);

            var targetDwellMetres = System.Math.Max(w.SuspensionTravel, 0.02);
            // Example: slice 250 kg, g 9.81, travel 0.2, scale 1 gives about 35,000 N/m.
            var restingK = slice * gMu / (RestSagFraction * targetDwellMetres) * w.SuspensionScale;
            var maxK = MaxSpringOmegaDt / dt;
            // Keeps sqrt(k/m_eff)·dt ≤ 0.9; at dt 1/60 and m_eff 250 the ceiling is 729,000 N/m.
            var maxKStable = groundInvMassAlong * maxK * maxK;
            if (restingK > maxKStable)
            {
                restingK = maxKStable;
            }

            var compressionInTravel = System.Math.Min(compression, targetDwellMetres);
            var compressionPastTravel = compression - targetDwellMetres;
            // Despite its name, k is a force: the linear spring up to the travel plus the stiffer
            // bottom-out part.
            var k = restingK * compressionInTravel
                    + (compressionPastTravel > 0
                        ? System.Math.Min(restingK * BottomOutStiffnessFactor, maxKStable) * compressionPastTravel
                        : 0);
            // Damping coefficient 2ζ·sqrt(k·m_eff), so DampingRatio 1 is critical damping.
            var dampingPerMetreSecondCriticallyDamped = 2.0 * w.DampingRatio *
                                                        System.Math.Sqrt(restingK * groundInvMassAlong);
            var u = k - dampingPerMetreSecondCriticallyDamped * normalVelocity;
            // The suspension only pushes; it never pulls the chassis down.
            if (u < 0)
            {
                u = 0;
            }

            double stiffnessTarget;
            if (carryDeck == null)
            {
                stiffnessTarget = 0;
            }
            else
            {
                // Only outward deck acceleration counts, so a rising deck can carry the wheel
                // along.
                stiffnessTarget = System.Math.Max(0,
                    WheelDecks.PointAcceleration(carryDeck, contactPoint).Dot(contactNormal));
            }

            var loadAlongContact = System.Math.Max(0.0,
                -(prevForce.Dot(contactNormal) * invMass + prevTorque * invInertia * rCrossN));
            // Largest force that leaves the contact separating at no more than 0.5 m/s this step,
            // plus what is needed to follow deck acceleration and existing load.
            var maxOutwardAccel = groundInvMassAlong * (0.5 - normalVelocity) / dt + slice *
                                  (stiffnessTarget + loadAlongContact);
            if (maxOutwardAccel < 0)
            {
                maxOutwardAccel = 0;
            }

            if (u > maxOutwardAccel)
            {
                u = maxOutwardAccel;
            }

            // Rim stop: once compression reaches the radius, push back out.
            if (compression >= w.Radius)
            {
                // A floor applied after the cap, so it wins: push out at 10/s × overshoot, up to
                // 0.5 m/s; 0.02 m past the rim gives 0.2 m/s.
                var rimPushOut = System.Math.Min(0.5, (compression - w.Radius) * RimStopRecoveryPerSecond);
                var loadVerticalRim = gMu * System.Math.Max(0, radial.Dot(contactNormal));
                var minRimAccel = groundInvMassAlong * (rimPushOut - normalVelocity) / dt + slice *
                    (stiffnessTarget + loadVerticalRim + loadAlongContact);
                if (u < minRimAccel)
                {
                    u = minRimAccel;
                }
            }

            totalForce = totalForce + contactNormal * u;
            totalTorque = totalTorque + rCrossN * u;
            grSum += contactNormal * u;
            grWSum += u;
            // Static decks add weight to grWSum but no spin, so they pull the resting spin toward
            // zero.
            if (carryDeck != null && WheelDecks.Moves(carryDeck))
            {
                // Deck avg angular velocity, weighted by F_z.
                ownAngSum += carryDeck.State.AngularVelocity * u;
            }

            // Tangential slip at the contact.
            var surfaceContactPointOffset = rParent - contactNormal * surfaceHalf;
            // Velocity at the ground contact point rather than the axle, used for slip.
            var surfaceContactVelocity = new Vec2D(
                state.Velocity.X - state.AngularVelocity * surfaceContactPointOffset.Y,
                state.Velocity.Y + state.AngularVelocity * surfaceContactPointOffset.X) - deckVelocity;
            var lateralSlip = surfaceContactVelocity.Dot(deckSurfaceUp);
            var maxTractionForce = w.GripMu * u;
            var metLoad = false;
            // Disabled wheels never drive; they fall through to coasting or braking.
            var driveLock = state.DisabledWheelIds.Contains(w.InstanceId);
            double tractionForce;
            if (hasDriveInput && !driveLock && w.DriveTorqueNm > 0)
            {
                anyDriving = true;
                metLoad = true;
                var sgn = System.Math.Sign(driveInput);
                // Gain tapers near target speed so wheels don't add energy.
                var excessSpeed = System.Math.Max(0, (sgn * w.TargetSpeed - lateralSlip) * sgn);
                var cruiseRolloff = System.Math.Clamp(excessSpeed / CruiseRolloffMetresPerSecond, 0.0, 1.0);
                // Torque over radius (floored at 1 cm), tapered by the cruise rolloff and the tilt
                // handoff.
                var drive = driveInput * (w.DriveTorqueNm / System.Math.Max(w.Radius, 0.01)) * cruiseRolloff *
                            handoffScale;

                // Wheelie cap: tangential force limited in proportion to the normal load.
                var torqueMargin = torqueMarginLoad * u;
                // With torqueMarginLoad 0.6375, traction is held to 63.75% of this wheel's normal
                // force.
                drive = System.Math.Clamp(drive, -torqueMargin, torqueMargin);

                // Optional acceleration cap (MaxDriveAccel = 0 disables).
                if (w.MaxDriveAccel > 0)
                {
                    // A force cap: acceleration times the wheel's mass share.
                    var maxImpulseCap = w.MaxDriveAccel * slice;
                    drive = System.Math.Clamp(drive, -maxImpulseCap, maxImpulseCap);
                }

                tractionForce = drive;
            }
            else if (hasDriveInput || engineFiring)
            {
                // Rolling coast OR engine-driven cruise: flat coefficient opposed along slip.
                var coastLoss =
                    -System.Math.Sign(lateralSlip) * RollingResistanceMu * u;
                tractionForce = coastLoss;
            }
            else
            {
                // Parking brake: cap as BrakeSlipRemovalFraction of slip per tick.
                var brakeArm = surfaceContactPointOffset.Cross(deckSurfaceUp);
                var brakeInvMassAlong = carryDeck != null ? WheelDecks.InverseMassAlong(carryDeck, contactPoint, deckSurfaceUp) : 0.0;
                var brakeInvMassAtContact = invMass + (brakeArm * brakeArm) * invInertia + brakeInvMassAlong;
                // Example: slip 0.3 m/s, inverse mass 0.001, dt 1/60, share 0.25 gives −3150 N
                // before the 25% load ceiling.
                var requiredBrakeForce = -lateralSlip / brakeInvMassAtContact / dt *
                                         BrakeSlipRemovalFraction * share;
                var parkingMuCeiling = ParkingBrakeMuFraction * u;
                requiredBrakeForce = System.Math.Clamp(requiredBrakeForce, -parkingMuCeiling, parkingMuCeiling);
                tractionForce = requiredBrakeForce;
            }

            // Final Coulomb ceiling.
            tractionForce = System.Math.Clamp(tractionForce, -maxTractionForce, maxTractionForce);

            if (metLoad)
            {
                // Sum of |Ft|·r over driving wheels; the state value is only raised here, never
                // lowered by this method.
                peakDriveTorqueUsed += (tractionForce < 0 ? -tractionForce : tractionForce) * w.Radius;
            }

            totalForce = totalForce + deckSurfaceUp * tractionForce;
            // Traction acts at the ground contact, so its torque uses the contact offset, not the
            // axle.
            totalTorque = totalTorque + surfaceContactPointOffset.Cross(deckSurfaceUp * tractionForce);

            if (carryDeck != null)
            {
                // Equal and opposite impulse on the carrying deck.
                WheelDecks.ApplyReaction(carryDeck, contactPoint, -(contactNormal * u + deckSurfaceUp * tractionForce) * dt);
            }

            // The null-conditional call skips evaluating the interpolated string when no sink is
            // attached.
            DebugTrace?.Invoke(
                $"{w.InstanceId} c={compression:F3} vN={normalVelocity:F2} " +
                $"Fn={u:F0} Ft={tractionForce:F0} vSlip={lateralSlip:F2} " +
                $"rxN={rCrossN:F2} tqN={rCrossN * u:F0} " +
                $"tqT={surfaceContactPointOffset.Cross(deckSurfaceUp * tractionForce):F0} " +
                $"tilt={tilt:F3} tip={tipAngle:F3} " +
                $"scale={handoffScale:F2}");

            // Visual bookkeeping: rolling spin and predicted compression.
            state.WheelSpinAngle.TryGetValue(w.InstanceId, out var priorSpin);
            // Rolling rate −slip/r (radius floored at 5 cm), clamped to ±8 turns per second and
            // wrapped to [−π, π].
            var rollingSpinVelocity = System.Math.Clamp(-lateralSlip / System.Math.Max(w.Radius, 0.05),
                -MaxVisualSpinRadiansPerSecond, MaxVisualSpinRadiansPerSecond);
            state.WheelSpinAngle[w.InstanceId] = Angles.WrapPi(priorSpin + rollingSpinVelocity * dt);
            state.WheelCompression[w.InstanceId] =
                PredictVisualCompression(compression, normalVelocity, dt, w.Radius);
        }

        state.WheelDriveActive = anyGrounded;
        state.WheelDriving = anyGrounded && anyDriving;
        if (peakDriveTorqueUsed > state.WheelDriveTorqueUsedNm)
        {
            state.WheelDriveTorqueUsedNm = peakDriveTorqueUsed;
        }

        // Grounded chassis damping: pull spin toward the supporting decks' average.
        if (anyGrounded)
        {
            // Normal-force-weighted mean of the contact normals; falls back to radial when the
            // forces cancel.
            var averageNormal = grSum.LengthSquared > 1e-12 ? grSum.Normalized() : radial;
            var legTilt = System.Math.Acos(System.Math.Clamp(
                sinAngle * averageNormal.X + cosAngle * averageNormal.Y, -1.0, 1.0));
            // Example: tipAngle 0.6435 gives 0.579, so the 0.45 rad ceiling applies.
            var verticalRestTilt = System.Math.Min(GroundedDampingMaxTiltRad,
                tipAngle * MaxSpringOmegaDt);
            if (legTilt < verticalRestTilt)
            {
                var restingSpin = grWSum > 0 ? ownAngSum / grWSum : 0.0;
                // Exponential relaxation toward the deck spin; at dt 1/60 the difference keeps
                // about 95.9% per step.
                state.AngularVelocity = restingSpin
                    + (state.AngularVelocity - restingSpin)
                    * System.Math.Exp(-GroundedAngularDampingPerSecond * dt);
            }
        }
    }

    /// <summary>Compression expected next step plus the render margin, clamped to the wheel radius.</summary>
    internal static double PredictVisualCompression(double compression, double normalVelocity, double dt, double radius) =>
        System.Math.Clamp(compression - normalVelocity * dt + VisualContactMarginMetres, 0.0,
            System.Math.Max(0.0, radius));

    /// <summary>
    /// True when the vessel's wheels act as suspension and its blueprint has wheels.
    /// </summary>
    public static bool HasEnabledWheel(Vessel vessel) =>
        VesselKindPolicy.WheelsAreSuspension(vessel)
        && vessel.Blueprint is { } blueprint
        && VesselBlueprintRuntimeInfo.Of(vessel, blueprint).Wheels.Count > 0;

    /// <summary>
    /// True when the wheels are in ground contact on a wingless vessel and at
    /// least one wheel has drive torque.
    /// </summary>
    public static bool HasGroundedDriveWheel(WorldState world, Vessel vessel)
    {
        // Relies on the flag set by the latest Accumulate call; it does not check disabled wheels
        // or power.
        if (!vessel.State.WheelDriveActive)
        {
            return false;
        }

        var blueprint = vessel.Blueprint;
        if (blueprint == null)
        {
            return false;
        }

        var runtime = VesselBlueprintRuntimeInfo.Of(blueprint);
        if (runtime.HasWings)
        {
            return false;
        }

        var wheels = runtime.Wheels;
        for (var i = 0; i < wheels.Count; i++)
        {
            if (wheels[i].DriveTorqueNm > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Airborne wheel: only driven spin persists; compression decays.</summary>
    private static void SpinFree(
        VesselState state,
        in VesselBlueprintRuntimeInfo.WheelUnit w,
        double driveInput,
        bool hasDriveInput,
        double dt)
    {
        if (hasDriveInput && w.DriveTorqueNm > 0 &&
            !state.DisabledWheelIds.Contains(w.InstanceId))
        {
            state.WheelSpinAngle.TryGetValue(w.InstanceId, out var prior);
            // Same sign convention as grounded rolling spin (−slip/r), with the radius floored at
            // 5 cm and no spin clamp.
            var target = -driveInput * w.TargetSpeed / System.Math.Max(w.Radius, 0.05);
            state.WheelSpinAngle[w.InstanceId] = Angles.WrapPi(prior + target * dt);
        }

        if (!state.WheelCompression.TryGetValue(w.InstanceId, out var compression))
        {
            return;
        }

        // Keeps a (1 − min(1, 8·dt)) fraction: about 86.7% at 1/60 s, and nothing once dt reaches
        // 0.125 s.
        var relax = compression - compression * System.Math.Min(1.0, dt * 8.0);
        if (relax < 0.0001)
        {
            // Entries below 0.1 mm are removed instead of being kept as tiny values.
            state.WheelCompression.Remove(w.InstanceId);
        }
        else
        {
            state.WheelCompression[w.InstanceId] = relax;
        }
    }

    /// <summary>
    /// Applies SpinFree to each wheel with the same drive input and step.
    /// </summary>
    private static void SpinFreeAll(
        VesselState state,
        IReadOnlyList<VesselBlueprintRuntimeInfo.WheelUnit> wheels,
        double driveInput,
        bool hasDriveInput,
        double dt)
    {
        for (var i = 0; i < wheels.Count; i++)
        {
            SpinFree(state, wheels[i], driveInput, hasDriveInput, dt);
        }
    }
}
