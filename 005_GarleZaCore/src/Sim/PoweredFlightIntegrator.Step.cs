using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// The numeric step: thrust and fuel, gravity, air, water, chutes, wheels, suits, RCS and the
/// surface, summed over sub-steps of at most <see cref="MaxSubstepSeconds"/>.
/// </summary>
public static partial class PoweredFlightIntegrator
{
    private const double MaxSubstepSeconds = 0.02;
    private const int MaxSubsteps = 4096;
    private static readonly ControlInput NoInput = new();

    /// <summary>
    /// The air met at this instant: the hull and fin sums for the flow (<see cref="Aero"/>), the
    /// dynamic pressure ½ρv² (Pa), the unit direction drag acts in (world), and the flow and the
    /// centre of mass in the blueprint's flow frame.
    /// </summary>
    public readonly record struct AeroEval(AeroModel.Result Aero, double Pressure, Vec2D DragDir,
        double ComAlongFlow, double PrincipalAxisPerpFlow);

    /// <summary>
    /// The air on the vessel now, with its nose at <paramref name="angle"/> (its own angle when null), or null
    /// outside the atmosphere, at rest in it, or with no blueprint.
    /// </summary>
    public static AeroEval? EvaluateAero(Vessel vessel, double? angle = null)
    {
        var state = vessel.State;
        if (vessel.PrimaryBody.Atmosphere is not { } atmosphere || vessel.Blueprint is not { } blueprint) return null;
        double altitude = AtmosphereAltitude(vessel), speed = state.Velocity.Length;
        if (!(altitude < atmosphere.TopAltitude) || speed <= 1e-6) return null;
        double density = atmosphere.DensityAtAltitude(altitude);
        if (!(density > 0)) return null;
        Vec2D dragDir = state.Velocity * (-1.0 / speed);
        // Body frame is the blueprint's with Y flipped; the flow is the air's motion past the hull.
        Vec2D body = dragDir.Rotated(-(angle ?? state.Angle)), flow = new(body.X, -body.Y);
        var work = vessel.WindwardWork ??= new WindwardExposure.Workspace();
        var exposure = WindwardExposure.ComputeReusable(blueprint, flow.X, flow.Y, work, vessel,
            static (v, id) => AtmosphericHull.Includes(v, id), AtmosphericHull.GeometryVersion(vessel));
        var aero = AeroModel.Compute(exposure, blueprint, static (bp, id) => CdFor(bp, id), static (bp, id) => FinAxisFor(bp, id));
        Vec2D com = VesselCollisionGeometry.CentreOfMassBodyLocal(vessel);
        double comAlong = com.X * exposure.VHatX - com.Y * exposure.VHatY;
        var physics = vessel.Physics;
        bool alongX = physics is not null && VesselBlueprintRuntimeInfo.WeathervaneAlongX(blueprint, physics.Width, physics.Height);
        // The principal axis points upstream, so the couple turns it into the flow.
        double axisAlong = alongX ? exposure.VHatX : exposure.VHatY, axisPerp = alongX ? exposure.PHatX : exposure.PHatY;
        if (axisAlong > 0) axisPerp = -axisPerp;
        return new AeroEval(aero, 0.5 * density * speed * speed, dragDir, comAlong, axisPerp);
    }

    private static double CdFor(GridBlueprint bp, string id)
    {
        var part = bp.ByInstanceId(id);
        var def = part is null ? null : PartCatalog.Resolve(part);
        return def is null || def.Wing is not null ? 0.0 : BalloonGas.BluffDragCoefficient(def, part!);
    }

    private static Vec2D? FinAxisFor(GridBlueprint bp, string id)
    {
        var part = bp.ByInstanceId(id);
        if (part is null || PartCatalog.Resolve(part)?.Fin is null) return null;
        var (x, y) = ThrustGimbal.TransformLocalDir(0.0, 1.0, part.Rotation, part.Mirrored, part.FreeAngleDeg);
        return new Vec2D(x, y);
    }

    /// <summary>
    /// The spin the air alone gives the vessel (rad/s²): the fins' and hull's weathervane couple
    /// over the moment of inertia, with aerodynamic damping, held so that one step of
    /// <paramref name="step"/> seconds cannot more than stop the spin.
    /// </summary>
    public static double PassiveAeroAngularAcceleration(Vessel vessel, AeroEval? aero, double step)
    {
        if (aero is not { } air) return 0.0;
        double inertia = vessel.Physics?.MomentOfInertia ?? 0;
        if (!(inertia > 0)) return 0.0;
        double alpha = AeroCouple(air, inertia);
        double omega = vessel.State.AngularVelocity;
        // Pitch damping: the drag of a hull turning at ω through air at speed v, q·S·L²/(4·I·v).
        double speed = Math.Max(1e-3, vessel.State.Velocity.Length);
        double damping = air.Pressure * (air.Aero.DragArea + air.Aero.FinStabilityArea) * vessel.Height * vessel.Height / (4.0 * inertia * speed);
        double damp = step > 0 ? Math.Min(damping, 1.0 / step) : damping;
        alpha -= omega * damp;
        return double.IsFinite(alpha) ? alpha : 0.0;
    }

    /// <summary>The fins' and hull's weathervane couple over the moment of inertia (rad/s²).</summary>
    private static double AeroCouple(AeroEval air, double inertia)
    {
        double couple = AeroModel.FinTorqueCoefficient(air.Aero, air.ComAlongFlow)
            + AeroModel.HullTorqueCoefficient(air.Aero, air.ComAlongFlow, air.PrincipalAxisPerpFlow);
        // The flow frame is the blueprint's, whose Y is flipped from the body: the turn reverses.
        return -air.Pressure * couple / inertia;
    }

    /// <summary>
    /// What the control surfaces turn the vessel with per full rotation input (rad/s²) with its nose at
    /// <paramref name="angle"/>: each enabled surface, swung its full <see cref="WingSpec.ControlDeflectionRad"/>,
    /// changes its wing's lift by q·S·a·δ, δ being what the stall angle leaves of the swing past the wing's
    /// angle of attack, at the surface's arm from the centre of mass along the flow, over the moment of inertia.
    /// </summary>
    public static double WingControlAcceleration(Vessel vessel, AeroEval? aero, double angle)
    {
        if (aero is not { } air || vessel.Blueprint is not { } blueprint
            || vessel.Physics is not { MomentOfInertia: > 0 } physics) return 0.0;
        // The air's direction in the body frame; the nose lies along the body's Y axis.
        Vec2D flow = air.DragDir.Rotated(-angle);
        double attack = Math.Atan2(Math.Abs(flow.X), Math.Abs(flow.Y));
        Vec2D com = VesselCollisionGeometry.CentreOfMassBodyLocal(vessel);
        double sum = 0.0;
        foreach (var part in blueprint.Parts)
        {
            if (PartCatalog.Resolve(part) is not { Wing: { ControlDeflectionRad: > 0 } wing } def
                || vessel.State.DisabledControlSurfaceIds.Contains(part.InstanceId)) continue;
            double swing = Math.Clamp(wing.StallAngleRad - attack, 0.0, wing.ControlDeflectionRad);
            double arm = Math.Abs((VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def) - com).Dot(flow));
            sum += wing.LiftAreaM2 * wing.LiftSlopePerRad * swing * arm;
        }
        double alpha = air.Pressure * sum / physics.MomentOfInertia;
        return double.IsFinite(alpha) ? alpha : 0.0;
    }

    /// <summary>
    /// Fires the RCS nozzles the pilot's translation and yaw ask for, for <paramref name="dt"/>
    /// seconds: spin from their torque, propellant drawn, and the linear acceleration returned (world, m/s²).
    /// </summary>
    public static Vec2D ApplyFreeSpaceRcs(WorldState world, Vessel vessel, ControlInput? input, double dt)
    {
        var state = vessel.State;
        // A nozzle that does not fire this step shows no puff and draws no power.
        state.ClearRcsNozzleIntensities();
        if (input is null || !state.RcsEnabled || vessel.Blueprint is null || !(dt > 0)) return Vec2D.Zero;
        if (Math.Abs(input.RcsTranslateX) <= AxisEpsilon && Math.Abs(input.RcsTranslateY) <= AxisEpsilon
            && Math.Abs(input.EffectiveRcsYaw) <= AxisEpsilon) return Vec2D.Zero;
        if (!RcsResources.CanFire(vessel)) return Vec2D.Zero;
        var result = RcsAllocator.AllocateReusable(vessel, state.Angle, input.RcsTranslateX, input.RcsTranslateY,
            input.EffectiveRcsYaw, state.AngularVelocity, input.RcsScreenRotation, null, vessel.RcsWork ??= new RcsAllocator.Workspace(),
            requireResources: true);
        double mass = Math.Max(1e-3, VesselFuel.LiveMass(vessel)), inertia = vessel.Physics?.MomentOfInertia ?? 0;
        RcsResources.Apply(world, vessel, result, dt);
        ArticulatedJointControl.StepFromRcs(vessel, result, dt);
        Vec2D force = Vec2D.Zero;
        double torque = 0;
        foreach (var fire in result.Fires)
        {
            force += fire.BodyForce;
            torque += fire.TorqueAboutCom;
        }
        // Each part's nozzles as they fired, scaled for power and propellant, by nozzle index.
        foreach (var (id, intensities) in result.Intensities)
        {
            if (!state.RcsNozzleIntensity.TryGetValue(id, out var nozzles)) state.RcsNozzleIntensity[id] = nozzles = new List<double>();
            nozzles.Clear();
            nozzles.AddRange(intensities);
        }
        AstronautLocomotionResolver.RecordJetpackDuty(vessel);
        if (result.SnapAngularVelocityToZero) state.AngularVelocity = 0;
        else if (inertia > 0) state.AngularVelocity += torque / inertia * dt;
        return VesselCollisionGeometry.BodyLocalToWorld(force, state.Angle) / mass;
    }

    /// <summary>
    /// One climbing sub-step of a suit on a ladder: the acceleration (world, m/s²) that keeps it on
    /// the rung under its carrier and moves it along the ladder at the climb input, its facing turned
    /// with the ladder.
    /// </summary>
    public static Vec2D ApplyFreeSpaceClimb(WorldState world, Vessel suit, ControlInput? input, double dt)
        => AstronautClimbResolver.Step(world, suit, input, dt);

    /// <summary>
    /// Integrates one awake vessel over the <paramref name="dt"/> seconds that end at the world's
    /// clock, under every force the step composes. <paramref name="recordPlayerVisualSpeed"/> keeps
    /// the motion sample (the step's start state and the state's clock) that decks and views read.
    /// </summary>
    public static void Integrate(WorldState world, Vessel vessel, ControlInput? input, double dt,
        bool recordPlayerVisualSpeed = true)
    {
        if (!(dt > 0)) return;
        double start = world.SimTime - dt;
        if (recordPlayerVisualSpeed)
        {
            vessel.MotionSampleClock = start;
            vessel.MotionSampleVelocity = vessel.State.Velocity;
            vessel.MotionSampleAngularVelocity = vessel.State.AngularVelocity;
            vessel.StateClock = world.SimTime;
        }
        int steps = (int)Math.Min(MaxSubsteps, Math.Ceiling(dt / MaxSubstepSeconds));
        double h = dt / steps;
        if (AstronautClimbResolver.IsClimbing(vessel))
        {
            Climb(world, vessel, input, steps, h);
            return;
        }
        var controls = input ?? NoInput;
        for (int k = 0; k < steps && world.ContainsVessel(vessel) && !vessel.Sleeping; k++)
        {
            double t = start + k * h, evalTime = world.EpochSimTime + t;
            var state = vessel.State;
            WaterImpactResolver.ResolveBeforeIntegration(world, vessel, evalTime);
            double inertia = Math.Max(1e-3, vessel.Physics?.MomentOfInertia ?? 1.0);
            Vec2D thrust = Thrust(world, vessel, controls.EffectiveRotation, h, out double thrustTorque);
            double mass = Math.Max(1e-3, VesselFuel.LiveMass(vessel));
            Vec2D gravity = GravityApplies(world, vessel)
                ? Gravity.AccelerationAtPoint(state.Position, world.EffectiveMu(vessel.PrimaryBody), vessel.PrimaryBody.Radius)
                  + ThirdBodyPerturbation(world, vessel)
                : Vec2D.Zero;
            var aero = EvaluateAero(vessel);
            Vec2D drag = Vec2D.Zero;
            if (aero is { } air)
            {
                double area = air.Aero.DragArea + ParachuteResolver.ParachuteDragArea(vessel);
                double speed = state.Velocity.Length, a = air.Pressure * area / mass;
                // Drag may stop the vessel within a sub-step but never reverse it.
                if (double.IsFinite(a) && a > 0) drag = air.DragDir * Math.Min(a, speed / h);
            }
            Vec2D force = Vec2D.Zero;
            double torque = thrustTorque;
            WaterDisplacement.Accumulate(vessel, gravity.Length, h, ref force, ref torque, evalTime);
            if (vessel.Blueprint is { } bp && FluidDisplacementParts.Of(bp).HasBalloons)
                AtmosphericBuoyancy.Accumulate(vessel, gravity.Length, h, ref force, ref torque, evalTime);
            ParachuteDynamics.Accumulate(world, vessel, h, gravity, mass, inertia, ref force, ref torque);
            if (WheelDriveResolver.HasSuspension(vessel))
                WheelDriveResolver.Accumulate(world, vessel, controls, h, mass, inertia, ref force, ref torque, t);
            if (vessel.Kind == VesselKind.Astronaut)
                AstronautLocomotionResolver.Accumulate(world, vessel, controls, vessel.TouchingSurface, h, mass, inertia, ref force, ref torque);
            Vec2D rcs = ApplyFreeSpaceRcs(world, vessel, input, h);
            ApplyRotationalCoast(world, vessel, input, h);
            double wings = controls.EffectiveRotation != 0 ? controls.EffectiveRotation * WingControlAcceleration(vessel, aero, state.Angle) : 0.0;
            Vec2D acceleration = gravity + drag + rcs + (thrust + force) / mass;
            state.AngularVelocity += (torque / inertia + wings + PassiveAeroAngularAcceleration(vessel, aero, h)) * h;
            // Semi-implicit Euler: the new velocity carries the move.
            state.Velocity += acceleration * h;
            state.MoveBy(state.Velocity * h);
            state.Angle = Angles.WrapPi(state.Angle + state.AngularVelocity * h);
            SurfaceContactResolver.Resolve(world, vessel, h, simTime: t + h);
            if (vessel.TouchingSurface) ArticulatedJointControl.StepSupportedGravity(vessel, gravity, h);
        }
        if (world.ContainsVessel(vessel))
            ThermalSource.Apply(vessel, dt, world.EvalTime, world.NoScorchMarksFor(vessel), world.BodyMotion,
                world.SolarSystem.LightSources, RadiationNeighbourhood.Of(vessel.PrimaryBody, world.SolarSystem.Bodies));
    }

    /// <summary>
    /// A climbing suit moves against its ladder as the carrier stood at the step's start (the
    /// simulator steps climbers before their carriers), then with the carrier's displacement.
    /// </summary>
    private static void Climb(WorldState world, Vessel suit, ControlInput? input, int steps, double h)
    {
        var state = suit.State;
        Vec2D carrier = AstronautClimbResolver.TryGetHeldFrame(world, suit, out var frame) ? frame.CarrierVelocity : state.Velocity;
        for (int k = 0; k < steps && AstronautClimbResolver.IsClimbing(suit); k++)
        {
            state.Velocity += AstronautClimbResolver.Step(world, suit, input, h) * h;
            state.MoveBy((state.Velocity - carrier) * h);
            state.Angle = Angles.WrapPi(state.Angle + state.AngularVelocity * h);
        }
        state.MoveBy(carrier * (steps * h));
    }

    /// <summary>
    /// Burns the firing engines for <paramref name="dt"/> seconds: the fuel is drawn and the push
    /// (world, N) returned, with its torque about the centre of mass.
    /// </summary>
    private static Vec2D Thrust(WorldState world, Vessel vessel, double rotation, double dt, out double torque)
    {
        torque = 0;
        var blueprint = vessel.Blueprint;
        if (blueprint is null || !VesselFuel.IsThrusting(vessel)) return Vec2D.Zero;
        var state = vessel.State;
        if (ThrustGimbal.ShouldSnapAngularVelocityToZero(ThrustGimbal.HasSteerableFiringThrust(vessel), rotation, state.AngularVelocity))
            state.AngularVelocity = 0;
        // The gimbal's steering is worked in the blueprint's frame, the body's mirror: its spin and swing turn the other way.
        state.GimbalAngle = -ThrustGimbal.PredictTorqueCancel(vessel, VesselFuel.MasterThrottle(state), -state.AngularVelocity,
            pilotInput: rotation) ?? 0;
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        var air = AmbientAir.At(vessel.PrimaryBody, state.Position);
        bool finite = !world.InfiniteFuelFor(vessel);
        var fuel = VesselFuel.ComputeFuelBurn(vessel, VesselFuel.MasterThrottle(state), dt, 1);
        var pose = VesselPoseSnapshot.For(vessel);
        Vec2D com = VesselCollisionGeometry.CentreOfMassBodyLocal(vessel), push = Vec2D.Zero;
        for (int e = 0; e < fuel.Topology.Engines.Length && e < info.EngineThrustUnits.Length; e++)
        {
            ref readonly var unit = ref info.EngineThrustUnits[e];
            var def = unit.Def;
            double level = VesselFuel.EngineFiringLevel(vessel, unit.Part.InstanceId, def);
            if (level <= 0) continue;
            // A propellant engine runs at the level its fuel allowed, scaled by the share it got.
            if (def.BurnsPropellant)
                level = fuel.EngineDemandKg[e] > 0 ? fuel.EngineLevels[e] * (finite ? fuel.EngineFractions[e] : 1) : 0;
            double newtons = unit.ThrustPerThrottle * def.AtmosphericThrustScale(air) * level;
            if (!(newtons > 0)) continue;
            var (position, direction) = pose.TransformBodyPose(unit.Part.InstanceId, unit.RestBodyPosition,
                EngineGimbal.Rotate(unit.RestBodyDirection,
                    EngineGimbal.TotalFor(state.GimbalAngle, unit.GimbalRangeRad, ThrustGimbal.CentreFor(state, in unit))));
            push += direction * newtons;
            torque += (position - com).Cross(direction * newtons);
        }
        VesselFuel.CommitBurn(vessel, fuel, finite);
        return VesselCollisionGeometry.BodyLocalToWorld(push, state.Angle);
    }
}
