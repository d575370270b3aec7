using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Thrust-vectoring steering. A gimballed engine can deflect its whole thrust line off the rocket's centre of mass,
/// torquing the body without any RCS.
/// Sim-layer rotational equation: τ = Σ F_i × (r_i − com), α = τ / I, with the lever arm taken relative to the COM.
/// </summary>
public static class ThrustGimbal
{
    /// <summary>
    /// Default rate-damping coefficient K (seconds). A rotating stack is steered against its own spin by a damping
    /// angle proportional to K·ω.
    /// </summary>
    public const double DefaultDamping = 10.0;

    /// <summary>
    /// Angular-velocity deadband for the damping term: |ω| must be above this before the damping angle is added, so
    /// essentially zero spin doesn't distort the trim.</summary>
    private const double AngularVelocityDampingDeadband = 0.003;

    /// <summary>Angular rate (rad/s) below which, while engines are firing and the pilot gives no input, ω snaps to
    /// exact 0.</summary>
    private const double SnapAngularVelocityBelow = 0.010;

    /// <summary>Gimbal angle magnitude (rad) below which the trimmed, damped output is treated as exactly 0.</summary>
    private const double NeutralGimbalDeadband = 0.00075;

    /// <summary>Default budget for the pilot steering law (rad/s^2), the angular acceleration a full pilot command maps to.</summary>
    public const double DefaultMaxPilotAngularAccel = 1.5;

    /// <summary>
    /// True when a firing vessel's angular velocity should be hard-snapped to 0.
    /// Only applies while <paramref name="engineFiring"/>; any pilot input above a tiny threshold suppresses it.
    /// </summary>
    public static bool ShouldSnapAngularVelocityToZero(
        bool engineFiring,
        double pilotRotationInput,
        double angularVelocity)
    {
        // Snapping applies only while engines fire.
        if (!engineFiring)
            return false;
        // This uses the same 0.001 input threshold that switches PredictTorqueCancel to pilot
        // steering.
        if (Math.Abs(pilotRotationInput) > 0.001)
            return false;
        return Math.Abs(angularVelocity) < SnapAngularVelocityBelow;
    }

    /// <summary>
    /// The gimbal angle that cancels a vessel's thrust-lever-arm torque about its centre of mass, for <c>vessel</c>'s
    /// current blueprint and commanded <paramref name="throttle"/>, with optional rate damping and pilot steering.
    /// <c>null</c> when the vessel can't be steered this way (no blueprint or physics, no thrust, no gimballed engine,
    /// or no gimbal range).
    /// </summary>
    /// <remarks>
    /// <param name="angularVelocity">Current body angular velocity (rad/s) used for the rate-damping term applied
    /// <b>on top of</b> the geometric trim, with the result clamped to the engine gimbal range.</param>
    /// <param name="angularVelocityDamping">The rate-damping coefficient K in seconds (default <see cref="DefaultDamping"/> = 10 s).
    /// 0 gives the pure offset-torque cancel.</param>
    /// <param name="pilotInput">Rotation pilot command, clamped to [-1, 1]. 0 = no steering,
    /// the trim just cancels the offset torque. Nonzero steers.</param>
    /// <param name="pilotAngularAccelCap">Angular-acceleration budget (rad/s^2) a full pilot command maps to, default
    /// <see cref="DefaultMaxPilotAngularAccel"/> (1.5 rad/s^2).</param>
    /// <param name="pilotBlendsWithTrim">When true the pilot's angle is added to the geometric trim.</param>
    /// </remarks>
    public static double? PredictTorqueCancel(
        Vessel vessel,
        double throttle,
        double angularVelocity,
        double angularVelocityDamping = DefaultDamping,
        double pilotInput = 0.0,
        double pilotAngularAccelCap = DefaultMaxPilotAngularAccel,
        bool pilotBlendsWithTrim = false)
    {
        var bp = vessel.Blueprint;
        // Lit solid motors keep thrusting at zero throttle, so a zero throttle alone doesn't rule
        // out steering.
        if (bp == null || vessel.Physics == null || (throttle <= 0.0 && vessel.State.LitSolidIds.Count == 0))
            return null;
        var pose = VesselPoseSnapshot.For(vessel);
        var runtime = VesselRuntimePhysics.Of(vessel);
        return PredictTorqueCancel(
            vessel,
            bp,
            VesselBlueprintRuntimeInfo.Of(bp),
            pose,
            in runtime,
            throttle,
            angularVelocity,
            angularVelocityDamping,
            pilotInput,
            pilotAngularAccelCap,
            pilotBlendsWithTrim);

    }

    /// <summary>
    /// Callers pass snapshots they have already built. The blueprint, physics and throttle checks
    /// of the public overload are not repeated here.
    /// </summary>
    internal static double? PredictTorqueCancel(
        Vessel vessel,
        GridBlueprint bp,
        VesselBlueprintRuntimeInfo runtimeInfo,
        VesselPoseSnapshot pose,
        in VesselRuntimePhysicsSnapshot runtime,
        double throttle,
        double angularVelocity,
        double angularVelocityDamping,
        double pilotInput,
        double pilotAngularAccelCap,
        bool pilotBlendsWithTrim = false)
    {
        if (!runtimeInfo.HasGimballedEngines)
            return null;
        // One engine sum feeds both the pilot angle and the offset-torque trim.
        bool usePilot = pilotBlendsWithTrim || Math.Abs(pilotInput) > 0.001;
        // When the pilot steers without blending, the offset torque is left at 0 and not summed,
        // because only the pilot angle is returned.
        var steering = MeasureSteering(
            vessel,
            bp,
            runtimeInfo,
            pose,
            runtime.CentreOfMassBodyLocal,
            throttle,
            includeOffsetTorque: !usePilot || pilotBlendsWithTrim);
        // Every gimballed engine may be filtered out, being covered, disabled or without thrust,
        // even when the blueprint has some.
        if (steering.MaxGimbalAngleRad <= 0.0)
            return null;

        double gimbalAngleRad;
        if (usePilot)
        {
            // The pilot angle uses the clamped input. The threshold for entering pilot mode uses
            // the raw value.
            double input = Math.Clamp(pilotInput, -1.0, 1.0);
            // Arcsine steering law: gimbal sin = input × the sin that realizes the pilot's angular-acceleration budget
            // about the vessel's mass axis, capped by the engine's gimbal range.
            double sinAtFull = PilotSinAtFullInput(steering.SteeringTorquePerSin, steering.MaxGimbalAngleRad,
                runtime.MomentOfInertia, pilotAngularAccelCap);
            // sinAtFull lies in [0, 1] and |input| ≤ 1, so Asin always gets a valid argument. The
            // result's magnitude never exceeds asin(sinAtFull).
            double line = Math.Asin(input * sinAtFull);
            // Flip the command when the steering geometry's torque sign is positive so the input direction stays consistent.
            if (steering.SteeringTorquePerSin > 0)
                line = -line;
            // blend: the geometric trim (cancels the thrust-offset torque) plus the pilot's angle, clamped to the range.
            return pilotBlendsWithTrim
                ? Math.Clamp(TrimAngle(steering) + line, -steering.MaxGimbalAngleRad, steering.MaxGimbalAngleRad)
                : line;
        }

        double steerTorquePerSin = steering.SteeringTorquePerSin;
        double maxGimbalAngleRad = steering.MaxGimbalAngleRad;

        // From here this variable holds an angle in radians: trim, then damping, then the
        // deadband, then the clamp.
        double totalTorque = TrimAngle(steering);

        // Rate damping on top of the geometric trim so the vessel settles its own spin; only once |ω| clears a deadband.
        if (angularVelocityDamping != 0
            && Math.Abs(angularVelocity) > AngularVelocityDampingDeadband)
        {
            // Damping angle = ω·K / rate_gain, with rate_gain = |steerTorquePerSin| / I. No inertia → fall back to the bare K·ω.
            double inertiaForRate = runtime.MomentOfInertia;
            double rateGainAbs = inertiaForRate > 0 ? Math.Abs(steerTorquePerSin) / inertiaForRate : 0.0;
            if (rateGainAbs > 0)
            {
                double inverseDamping = 1.0 / Math.Max(angularVelocityDamping, 0.001);
                // This equals ω·K / rate_gain. For example, ω = 0.1 rad/s, K = 10 s and rate_gain
                // = 2 rad/s² per unit sin give 0.5 rad. A negative K is floored to 0.001 here.
                double dampingAngle = angularVelocity / (rateGainAbs * inverseDamping);
                // Flipping with the sign of the steering torque keeps the damping angle opposed to
                // the spin whichever way the geometry points.
                if (steerTorquePerSin < 0) dampingAngle = -dampingAngle;
                totalTorque -= dampingAngle;
            }
            else
            {
                // Reached when inertia is zero or no gimballed engine gives steering torque. The
                // raw K is used here, with no floor.
                totalTorque += angularVelocityDamping * angularVelocity;
            }
        }

        // Treat a tiny resulting angle as exactly 0 so small geometric changes don't show up as gimbal drift.
        if (Math.Abs(totalTorque) < NeutralGimbalDeadband)
            totalTorque = 0.0;

        // Clamp to the hardware gimbal range.
        if (totalTorque > maxGimbalAngleRad)
            return maxGimbalAngleRad;
        if (totalTorque < -maxGimbalAngleRad)
            return -maxGimbalAngleRad;
        return totalTorque;

    }

    /// <summary>Gimbal angle that zeroes the offset torque, folded into [−π/2, π/2]. Returns 0 when both the offset
    /// torque and the steering torque are negligible.</summary>
    private static double TrimAngle(in SteeringGeometry steering)
    {
        double offsetTorque = steering.OffsetTorque;
        double torquePerSin = steering.SteeringTorquePerSin;
        // Atan2 of two near-zero values would give an arbitrary angle, so exact 0 is returned
        // instead.
        bool trivialRadius = Math.Abs(offsetTorque) < 1e-9 && Math.Abs(torquePerSin) < 1e-9;
        if (trivialRadius)
            return 0.0;
        // Angle whose tangent is −offset / steering torque, folded back into the forward half-plane.
        double trim = Math.Atan2(-offsetTorque, torquePerSin);
        if (trim > Math.PI / 2.0)
            trim -= Math.PI;
        else if (trim < -Math.PI / 2.0)
            trim += Math.PI;
        return trim;
    }

    /// <summary>
    /// Angular acceleration a full (±1) pilot command applies about the rocket's mass axis, with the steering sin
    /// capped by the pilot's angular-acceleration budget and the engine's gimbal range.
    /// </summary>
    internal static double PilotAngularAccelerationPerInput(Vessel vessel, VesselBlueprintRuntimeInfo runtimeInfo,
        VesselPoseSnapshot pose, in VesselRuntimePhysicsSnapshot runtime, double throttle, double pilotAngularAccelCap = DefaultMaxPilotAngularAccel)
    {
        var bp = vessel.Blueprint;
        if (bp == null || (throttle <= 0.0 && vessel.State.LitSolidIds.Count == 0) || !runtimeInfo.HasGimballedEngines)
            return 0.0;
        var steering = MeasureSteering(vessel, bp, runtimeInfo, pose, runtime.CentreOfMassBodyLocal, throttle, includeOffsetTorque: false);
        if (steering.MaxGimbalAngleRad <= 0.0)
            return 0.0;
        // The floor keeps the division finite when inertia is zero or negative.
        double inertia = Math.Max(1e-6, runtime.MomentOfInertia);
        // The result is the cap when the budget limits the sin, otherwise below it. With the
        // numbers above, 1000·0.3/200 = 1.5.
        return Math.Abs(steering.SteeringTorquePerSin)
               * PilotSinAtFullInput(steering.SteeringTorquePerSin, steering.MaxGimbalAngleRad, inertia, pilotAngularAccelCap)
               / inertia;
    }

    private static SteeringGeometry MeasureSteering(
        Vessel vessel,
        GridBlueprint bp,
        VesselBlueprintRuntimeInfo runtimeInfo,
        VesselPoseSnapshot pose,
        Vec2D comBody,
        double throttle,
        bool includeOffsetTorque)
    {
        var engines = runtimeInfo.EngineThrustUnits;
        double offsetTorque = 0.0;
        double steerTorquePerSin = 0.0;
        double maxGimbalAngleRad = 0.0;
        for (int i = 0; i < engines.Length; i++)
        {
            ref readonly var e = ref engines[i];
            if (e.ThrustPerThrottle <= 0.0) continue;
            string partId = e.Part.InstanceId;
            if (VesselFuel.IsEngineCovered(bp, vessel.State, partId, e.StaticallyCovered, runtimeInfo.HasFairings)) continue;
            // A disabled engine contributes nothing.
            if (vessel.State.DisabledEngineIds.Contains(partId)) continue;
            // A non-gimballed engine still torques the thrust line's offset from the COM, but adds nothing to the steering line.
            bool gimballed = e.GimbalRangeRad > 0.0;
            // With the offset term off, non-gimballed engines have nothing to contribute. With it
            // on, they still add offset torque.
            if (!gimballed && !includeOffsetTorque) continue;
            // Only engines that pass the covered and disabled checks can raise the range. A range
            // ≤ 0 never raises it.
            if (e.GimbalRangeRad > maxGimbalAngleRad) maxGimbalAngleRad = e.GimbalRangeRad;
            double centre = CentreFor(vessel.State, e);
            var (thrustPoint, thrustLine) = pose.TransformBodyPose(partId, e.RestBodyPosition, EngineGimbal.Rotate(e.RestBodyDirection, centre));

            var leverArm = thrustPoint - comBody;
            // Y is negated for the torque products.
            double rx = leverArm.X;
            double ry = -leverArm.Y;
            double hx = thrustLine.X;
            double hy = -thrustLine.Y;
            double baseSumThrust = e.ThrustPerThrottle * VesselFuel.EngineLevel(vessel, i, partId, e.Def, throttle);
            if (includeOffsetTorque)
                offsetTorque += baseSumThrust * (rx * hy - ry * hx);
            if (gimballed)
                steerTorquePerSin += baseSumThrust * (rx * hx + ry * hy);
        }
        return new SteeringGeometry(offsetTorque, steerTorquePerSin, maxGimbalAngleRad);
    }

    /// <summary>
    /// The centre an engine's thrust line swings about: resolved from the vessel state's gimbal-centre map when it
    /// holds any entries, otherwise the engine's own default centre.
    /// </summary>
    public static double CentreFor(VesselState state, in VesselBlueprintRuntimeInfo.EngineThrustUnit engine)
    {
        // A non-empty map takes over for every engine. An empty map falls back to each engine's
        // own centre.
        if (state.GimbalCentreRad.Count > 0)
            return EngineGimbal.CentreFor(state.GimbalCentreRad, engine.Part, engine.Def);
        return engine.GimbalCentreRad;
    }

    /// <summary>Gimbal sin (magnitude only — the sign comes from the geometry) that realizes the pilot's
    /// angular-acceleration budget about the mass axis, capped at the engine's max gimbal angle.</summary>
    private static double PilotSinAtFullInput(double steeringTorquePerSin, double maxGimbal, double inertia,
        double angularAccelerationCap)
    {
        double full = Math.Sin(maxGimbal);
        double leverAbs = Math.Abs(steeringTorquePerSin);
        if (leverAbs > 1e-9)
        {
            // The budget may lower the sin below sin(maxGimbal). For example, cap 1.5 rad/s², I =
            // 200 and |torquePerSin| = 1000 give 0.3. A negative cap becomes 0, which means no
            // pilot steering.
            double budgetLimited = Math.Max(0.0, angularAccelerationCap) * inertia / leverAbs;
            if (budgetLimited < full) full = budgetLimited;
        }
        return full;
    }

    /// <summary>
    /// True iff at least one enabled, uncovered engine can swing its thrust line, regardless of whether it is lit.
    /// </summary>
    public static bool HasSteerableThrust(Vessel vessel)
        => HasSteerableThrust(vessel, litOnly: false);

    /// <summary>
    /// True iff at least one engine can swing its thrust line; when the master throttle is down only lit engines count.
    /// </summary>
    public static bool HasSteerableFiringThrust(Vessel vessel)
        => HasSteerableThrust(vessel, litOnly: VesselFuel.MasterThrottle(vessel.State) <= 0);

    private static bool HasSteerableThrust(Vessel vessel, bool litOnly)
    {
        var bp = vessel.Blueprint;
        if (bp == null) return false;
        var runtimeInfo = VesselBlueprintRuntimeInfo.Of(bp);
        if (!runtimeInfo.HasGimballedEngines) return false;
        var engines = runtimeInfo.EngineThrustUnits;
        for (int i = 0; i < engines.Length; i++)
        {
            ref readonly var e = ref engines[i];
            if (e.ThrustPerThrottle <= 0.0) continue;
            // An engine with no gimbal range is skipped even when it has thrust.
            if (e.GimbalRangeRad <= 0.0) continue;       // non-gimballed — no steering authority of its own
            string partId = e.Part.InstanceId;
            // An unlit engine is skipped only when litOnly is set. Covered and disabled engines
            // are always skipped.
            if (litOnly && !VesselFuel.IsLit(vessel.State, partId, e.Def)) continue;
            if (vessel.State.DisabledEngineIds.Contains(partId)) continue;
            if (VesselFuel.IsEngineCovered(bp, vessel.State, partId, e.StaticallyCovered, runtimeInfo.HasFairings)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Largest gimbal range among enabled, uncovered engines with thrust.
    /// 0 when there is no blueprint or no gimballed engine.
    /// </summary>
    public static double MaxIdleDeflection(Vessel vessel)
    {
        var bp = vessel.Blueprint;
        if (bp == null) return 0.0;
        var runtimeInfo = VesselBlueprintRuntimeInfo.Of(bp);
        if (!runtimeInfo.HasGimballedEngines) return 0.0;
        var engines = runtimeInfo.EngineThrustUnits;
        double best = 0.0;
        for (int i = 0; i < engines.Length; i++)
        {
            ref readonly var e = ref engines[i];
            if (e.ThrustPerThrottle <= 0.0) continue;
            // Engines that can't beat the current best are skipped before the covered and disabled
            // lookups. The result doesn't depend on this order.
            if (e.GimbalRangeRad <= best) continue;
            string partId = e.Part.InstanceId;
            if (VesselFuel.IsEngineCovered(bp, vessel.State, partId, e.StaticallyCovered, runtimeInfo.HasFairings)) continue;
            if (vessel.State.DisabledEngineIds.Contains(partId)) continue;
            best = e.GimbalRangeRad;
        }
        return best;
    }

    /// <summary>
    /// A local-space direction vector → world frame, after applying a cell's rotation index (0/90/180/270°) and
    /// mirror flip. </summary>
    public static (double X, double Y) TransformLocalDir(double lx, double ly, int rotation, bool mirrored)
    {
        // The mirror is applied before the rotation. Swapping the two changes the result for 90°
        // and 270°.
        if (mirrored) lx = -lx;
        int r = rotation & 3;
        // Each pass maps (x, y) to (y, −x); `rotation & 3` keeps 0–3 passes, so 5 acts like 1 and
        // −1 like 3. For example, (1, 0) with one pass gives (0, −1).
        for (int i = 0; i < r; i++) { double t = ly; ly = -lx; lx = t; }
        return (lx, ly);
    }

    /// <summary>
    /// As <see cref="TransformLocalDir(double, double, int, bool)"/>, then, for a non-zero
    /// <paramref name="freeAngleDeg"/>, rotated clockwise by that angle via <see cref="RotateClockwiseBlueprint"/>.
    /// </summary>
    public static (double X, double Y) TransformLocalDir(double lx, double ly, int rotation, bool mirrored, double freeAngleDeg)
    {
        var (x, y) = TransformLocalDir(lx, ly, rotation, mirrored);
        if (freeAngleDeg != 0.0)
            return RotateClockwiseBlueprint(x, y, freeAngleDeg);
        return (x, y);
    }

    /// <summary>Clockwise rotation by <paramref name="angleDeg"/> in world space (x right, y down):
    /// (x, y) → (x·cos + y·sin, −x·sin + y·cos).</summary>
    public static (double X, double Y) RotateClockwiseBlueprint(double x, double y, double angleDeg)
    {
        double rad = angleDeg * Math.PI / 180.0;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);
        // 90° sends (1, 0) to (0, −1), the same result as one quarter step of TransformLocalDir.
        return (x * cos + y * sin, -x * sin + y * cos);
    }

    private readonly record struct SteeringGeometry(
        double OffsetTorque,
        double SteeringTorquePerSin,
        double MaxGimbalAngleRad);
}
