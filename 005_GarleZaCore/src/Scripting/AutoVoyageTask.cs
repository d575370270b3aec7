/*
 * Flies a vessel to another body or to another craft and reports each step as a guidance outcome.
 * In body mode, StepCore ticks an inner TransferLandingGuidance route machine and maps its failure
 * and completion flags to outcomes. In craft mode (Spec.VoyageToCraft), StepCraft resolves a
 * manoeuvre phase from the two live vessels on every step. It then either burns, coasts or hands
 * control to one child task (ascent, circularize or powered landing) chosen through
 * SelectCraftOperation. The craft fields persist through three channels: the checkpoint archive,
 * the numeric state dictionary (child keys prefixed "craftChild_") and the text state that holds
 * the two ids. Because NewCraftChild reads the restored operation and launch fields, those fields
 * must be loaded before any child is rebuilt.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>An inter-body voyage declared as one step.</summary>
/// <remarks>Adapts <see cref="TransferLandingGuidance"/> to <see cref="GuidanceTask"/>: the
/// ballistic transfer, the labelled mid-course burns and the landing come from the inner
/// route machine, which is built for the destination when the task is constructed.</remarks>
public sealed class AutoVoyageTask : GuidanceTask
{
    /// <summary>
    /// Latched true on the first craft step, so the navigation target is read only once; a later
    /// change of navigation target does not redirect the voyage.
    /// </summary>
    private bool _craftBound;
    private string? _craftTargetId;
    /// <summary>
    /// Id of the primary body seen on the previous craft step; a change here resets the child, the
    /// operation and any burn commitment.
    /// </summary>
    private string? _craftFrameId;
    /// <summary>
    /// Last resolved manoeuvre phase; StepCraft clears the burn commitment whenever the plan's
    /// phase differs from it.
    /// </summary>
    private ManeuverPhase _craftPhase;
    /// <summary>
    /// Chooses which child task NewCraftChild builds; None and Approach build no child.
    /// </summary>
    private CraftOperation _craftOperation;
    /// <summary>
    /// Replaced with a fresh task on every operation change, so a child's progress never survives a
    /// switch of operation.
    /// </summary>
    private GuidanceTask? _craftChild;
    /// <summary>
    /// The launch direction, hop flag and child altitude are inputs to NewCraftChild, so they must
    /// be set before SelectCraftOperation(Launch) is called.
    /// </summary>
    private LaunchDirection _craftDirection;
    private bool _craftHop;
    private double _craftChildAltitude;
    /// <summary>
    /// Surface angle of the landing site, fixed once when the Land operation is selected.
    /// </summary>
    private double _craftSiteAngle;
    /// <summary>
    /// Absolute simulation time before which TryStageDry will not stage again; ShiftTimeline moves
    /// it with the clock.
    /// </summary>
    private double _craftStageCooldownUntil;
    /// <summary>
    /// Once true, the lead-time gate in TransferBurn and MatchVelocity is skipped, so a started
    /// burn keeps firing even after the node's eta drops below the lead.
    /// </summary>
    private bool _craftBurnCommitted;
    private readonly TransferLandingGuidance _inner;
    private readonly string _targetBodyId;
    /// <summary>
    /// Exposes the route machine and destination id to checkpoint code outside the class.
    /// </summary>
    internal TransferLandingGuidance CheckpointInner { get { return _inner; } }
    internal string CheckpointTargetBodyId { get { return _targetBodyId; } }

    /// <summary>
    /// The same sequence of calls serves both writing and reading, each call returning the value to
    /// keep, so the fields must be visited in this exact order. Archives older than schema 8 carry
    /// no craft fields and leave them untouched.
    /// </summary>
    internal void VisitCheckpoint(StateCheckpointArchive a)
    {
        if (a.SchemaVersion < 8) return;
        _craftBound = a.Boolean(_craftBound);
        _craftTargetId = a.Text(_craftTargetId);
        _craftFrameId = a.Text(_craftFrameId);
        _craftPhase = a.Enumeration(_craftPhase);
        _craftOperation = a.Enumeration(_craftOperation);
        _craftDirection = a.Enumeration(_craftDirection);
        _craftHop = a.Boolean(_craftHop);
        _craftChildAltitude = a.Number(_craftChildAltitude);
        _craftSiteAngle = a.Number(_craftSiteAngle);
        _craftStageCooldownUntil = a.Number(_craftStageCooldownUntil);
        _craftBurnCommitted = a.Boolean(_craftBurnCommitted);
        _craftBurnTime = a.Number(_craftBurnTime);
        // Records whether a child exists. On read, the child is rebuilt from the operation and
        // launch fields restored above, and only then visits its own fields. A CaptureApoapsis
        // child is also a CircularizeTask and takes the circularize branch.
        var hasChild = a.Boolean(_craftChild is not null);
        if (a.IsReading) _craftChild = hasChild ? NewCraftChild() : null;
        switch (_craftChild)
        {
            case AscentProfileTask ascent: ascent.VisitCheckpoint(a); break;
            case CircularizeTask circularize: circularize.VisitCheckpoint(a); break;
            case PoweredLandingTask landing: landing.VisitCheckpoint(a); break;
        }
    }

    /// <summary>
    /// NaN means no transfer burn time has been committed; the value is compared with the
    /// intercept's burn time to detect a moved node.
    /// </summary>
    private double _craftBurnTime = double.NaN;

    /// <summary>Builds a voyage around an already-configured
    /// <see cref="TransferLandingGuidance"/> (mechanical use: headless sims, tests).</summary>
    /// <param name="targetBodyId">Should match the configuration's destination.</param>
    internal AutoVoyageTask(GuidanceTaskSpec spec, TransferLandingGuidance inner, string targetBodyId)
        : base(spec)
    {
        _inner = inner;
        _targetBodyId = targetBodyId;
    }

    /// <summary>
    /// Flies the vessel in stages until it reaches the remembered target craft; each stage
    /// follows the manoeuvre phase resolved from the two live vessels.
    /// </summary>
    private GuidanceOutcome StepCraft(WorldState world, FlightGuidanceContext context)
    {
        var pilot = context.Vessel;
        var input = context.Input;
        // Held steering and RCS translation are cleared on every step, so only what this step sets
        // stays applied.
        GuidanceKit.ClearHeldSteering(input);
        input.RcsTranslateX = input.RcsTranslateY = 0;
        if (!_craftBound)
        {
            _craftBound = true;
            _craftTargetId = context.Navigation.TargetVesselId;
        }
        Vessel? target = null;
        // The target must still exist and the navigation must accept it as target; otherwise, or
        // when no target id was latched, the voyage stops as TargetUnreachable on every step.
        if (_craftTargetId != null)
        {
            target = world.ById(_craftTargetId);
            if (target == null || !context.Navigation.TrySetTargetVessel(world, pilot, _craftTargetId))
                return CraftStop(input, GuidanceOutcome.TargetUnreachable);
        }
        else return CraftStop(input, GuidanceOutcome.TargetUnreachable);
        // When no frame has been recorded yet, as after construction, this branch also runs on the
        // first step.
        if (_craftFrameId != pilot.PrimaryBody.Id)
        {
            // A frame change always discards the old child goal and any committed burn: the
            // next maneuver belongs to the new sphere of influence, never to a stale node.
            _craftFrameId = pilot.PrimaryBody.Id;
            _craftChild = null;
            _craftOperation = CraftOperation.None;
            _craftBurnCommitted = false;
            _craftBurnTime = double.NaN;
        }
        // The resolved plan is stored on the navigation context on each step before any phase
        // handling.
        var plan = ManeuverSystem.Resolve(world, pilot, context.Navigation);
        context.Navigation.ManeuverPlan = plan;
        if (plan.Phase != _craftPhase)
        {
            _craftPhase = plan.Phase;
            _craftBurnCommitted = false;
            _craftBurnTime = double.NaN;
        }
        // A running launch child pre-empts the phase switch until it reports Done, whatever phase
        // the plan now shows.
        if (_craftOperation == CraftOperation.Launch && _craftChild != null)
            return StepCraftChild(world, context);
        // While approaching a moving target around the same body, any range under 50 km forces
        // FinalApproach. This keeps the approach engaged even when the plan reports another phase.
        if (_craftOperation == CraftOperation.Approach && pilot.PrimaryBody == target!.PrimaryBody
            && !NavigationTargetPolicy.IsStationaryOnSurface(world, target))
        {
            var range = target.State.Position - pilot.State.Position;
            if (range.Length < 50_000)
            {
                _craftPhase = ManeuverPhase.FinalApproach;
                return ApproachCraft(world, context, target);
            }
        }
        switch (plan.Phase)
        {
            case ManeuverPhase.TargetUnavailable:
            case ManeuverPhase.NoRoute:
                return CraftStop(input, GuidanceOutcome.TargetUnreachable);
            case ManeuverPhase.EstablishOrbit:
                // Launches to orbit in the target's orbital sense; hop is off and the child
                // altitude is set to 0.
                _craftDirection = CraftLaunchDirection(pilot, target!);
                _craftHop = false;
                _craftChildAltitude = 0;
                SelectCraftOperation(CraftOperation.Launch);
                return StepCraftChild(world, context);
            case ManeuverPhase.EnterOrbit:
            case ManeuverPhase.TightenOrbit:
                return CaptureCraftOrbit(world, context);
            case ManeuverPhase.StabilizeOrbit:
            case ManeuverPhase.CorrectApproach:
            {
                // The body's solved manoeuvre floor with a safety margin above it.
                var safe = pilot.PrimaryBody.MinSafeManeuverRadius * 1.05;
                // A null correction means no tangential burn can lift the periapsis to the safe
                // radius, so the voyage gives up; otherwise the correction's length serves as the
                // delta-v.
                var correction = CraftPeriapsisCorrection(pilot.State.Position,
                    pilot.State.Velocity, world.EffectiveMu(pilot.PrimaryBody), safe);
                return correction is { } c
                    ? CraftBurn(world, context, c, c.Length)
                    : CraftStop(input, GuidanceOutcome.TargetUnreachable);
            }
            case ManeuverPhase.MatchOrbitDirection:
            case ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch:
            {
                // Burn along the plan's own direction; no separate solver runs here.
                if (plan.BurnDirection is not { } direction)
                    return CraftStop(input, GuidanceOutcome.TargetUnreachable);
                // A fixed 100 is passed as delta-v; the burn keeps going until the plan leaves
                // these phases.
                return CraftBurn(world, context, direction, 100);
            }
            case ManeuverPhase.CutEngineAfterDirectionMatch:
            case ManeuverPhase.CutEngineForDirectionEscape:
                // The engine is cut and warp dropped to zero while the task stays Running, leaving
                // the next step to the following phase.
                GuidanceKit.SetWarpIndex(context, 0);
                return CraftStop(input, GuidanceOutcome.Running);
            case ManeuverPhase.TransferBurn:
            {
                // With the engine off, a node burn time that moved by more than 1e-6 s from the
                // committed one drops the commitment, so the new node is timed afresh.
                var intercept = context.Navigation.Transfer?.BodyIntercept;
                if (intercept is not null && !pilot.State.EngineOn
                    && double.IsFinite(_craftBurnTime)
                    && Math.Abs(intercept.BurnTime - _craftBurnTime) > 1e-6) _craftBurnCommitted = false;
                // The plan's remaining delta-v takes precedence, then the intercept's burn
                // delta-v. A non-finite value or one of 0.05 or less means nothing is left to
                // burn, and the task coasts to the next pass.
                var deltaV = Math.Abs(plan.RemainingDeltaV ?? intercept?.BurnDeltaV ?? double.NaN);
                if (plan.BurnDirection is not { } direction
                    || !double.IsFinite(deltaV) || deltaV <= 0.05)
                    return CraftCoast(context, NextCraftPassEta(world, context));
                // Example: with 5 m/s² available and 200 m/s to burn, the lead is 200/5×0.5+10 =
                // 30 s. At an eta of 100 s the task holds attitude and coasts with a warp lead of
                // 60 s.
                if (intercept != null && !_craftBurnCommitted)
                {
                    var eta = intercept.BurnTime - world.EvalTime;
                    var lead = CraftBurnLead(pilot, deltaV);
                    if (eta > lead)
                    {
                        // Not yet due: hold the burn attitude and coast toward the node.
                        GuidanceKit.HoldNose(pilot, input, direction);
                        return CraftCoast(context, eta, lead + 30);
                    }
                    // Records the node time and commits, so later steps burn even after the eta
                    // falls below the lead.
                    _craftBurnTime = intercept.BurnTime;
                    _craftBurnCommitted = true;
                }
                return CraftBurn(world, context, direction, deltaV);
            }
            case ManeuverPhase.MatchVelocity:
            {
                // Velocity matching needs both vessels around the same body. Without a predicted
                // velocity-match encounter the eta is 0, so the burn starts at once.
                if (pilot.PrimaryBody != target!.PrimaryBody) return CraftStop(input, GuidanceOutcome.TargetUnreachable);
                var burn = RendezvousGuidance.BurnVector(pilot.State.Position, pilot.State.Velocity,
                    target.State.Position, target.State.Velocity);
                var eta = (context.Navigation.Transfer?.VelocityMatch?.EncounterTime - world.EvalTime) ?? 0;
                if (!_craftBurnCommitted && eta > CraftBurnLead(pilot, burn.Length))
                {
                    GuidanceKit.HoldNose(pilot, input, burn);
                    return CraftCoast(context, eta, CraftBurnLead(pilot, burn.Length) + 30);
                }
                _craftBurnCommitted = true;
                return CraftBurn(world, context, burn, burn.Length);
            }
            case ManeuverPhase.FinalApproach:
                SelectCraftOperation(CraftOperation.Approach);
                return ApproachCraft(world, context, target!);
            case ManeuverPhase.Deorbit:
            case ManeuverPhase.SurfaceApproach:
            case ManeuverPhase.SurfaceTraverse:
                return StepSurfaceCraft(world, context, target!, plan.Phase);
            case ManeuverPhase.Arrived:
                GuidanceKit.SetEngineOff(input);
                return GuidanceOutcome.Done;
            case ManeuverPhase.Encounter:
                // Coast to the predicted encounter, or 60 s when none is predicted.
                return CraftCoast(context, (context.Navigation.Transfer?.Encounter?.EncounterTime - world.EvalTime) ?? 60);
            case ManeuverPhase.LeaveSoi:
                // Coast to the predicted sphere-of-influence exit, or 60 s when none is known.
                return CraftCoast(context, (ManeuverSystem.SoiExitTime(world, pilot) - world.EvalTime) ?? 60);
            case ManeuverPhase.ClosestPass:
                return CraftCoast(context, NextCraftPassEta(world, context));
            // Any other phase leaves the engine off at warp 0 and keeps running.
            default:
                GuidanceKit.SetWarpIndex(context, 0);
                return CraftStop(input, GuidanceOutcome.Running);
        }
    }

    /// <summary>
    /// Around the same body, a negative cross product of the target's position and velocity maps to
    /// Counterclockwise, anything else to Clockwise. Otherwise the loop walks up the target's body
    /// chain to the body that orbits the pilot's primary and uses its Prograde flag. If no such
    /// ancestor has orbit elements, the result is Clockwise.
    /// </summary>
    private static LaunchDirection CraftLaunchDirection(Vessel pilot, Vessel target)
    {
        if (pilot.PrimaryBody == target.PrimaryBody)
            return target.State.Position.Cross(target.State.Velocity) < 0 ? LaunchDirection.Counterclockwise : LaunchDirection.Clockwise;
        for (var ancestor = target.PrimaryBody; ancestor.Parent != null; ancestor = ancestor.Parent)
            if (ancestor.Parent == pilot.PrimaryBody && ancestor.Orbit is { } elements)
                return elements.Prograde ? LaunchDirection.Clockwise : LaunchDirection.Counterclockwise;
        return LaunchDirection.Clockwise;
    }

    private GuidanceOutcome CaptureCraftOrbit(WorldState world, FlightGuidanceContext context)
    {
        // The capture prediction runs only until the periapsis circularize child is selected.
        // After that child finishes, the operation returns to None and the prediction runs again.
        if (_craftOperation != CraftOperation.CapturePeriapsis)
        {
            var pilotVessel = context.Vessel;
            var capturingMu = world.EffectiveMu(pilotVessel.PrimaryBody);
            var capture = OrbitSolver.FromStateVector(pilotVessel.State.Position, pilotVessel.State.Velocity, capturingMu);
            if (capture != null && CaptureBurnMarkerResolver.TryPredict(capture, pilotVessel.PrimaryBody,
                world.EvalTime, out _, out var captureTime))
            {
                var periapsis = capture.PeriapsisRadius;
                // Vis-viva speed at periapsis minus circular speed there. Example: mu 1e12,
                // periapsis 1e6 and semi-major axis -1e6 give sqrt(3e6) ≈ 1732 against 1000, a
                // delta-v of about 732.
                var speed = Math.Sqrt(capturingMu * (2 / periapsis - 1 / capture.SemiMajorAxis));
                var target = Math.Sqrt(capturingMu / periapsis);
                var deltaV = Math.Abs(speed - target);
                var lead = CraftBurnLead(pilotVessel, deltaV);
                // Hold retrograde while coasting to the capture burn so the speed is shed
                // along the track.
                if (captureTime - world.EvalTime > lead)
                {
                    GuidanceKit.HoldNose(pilotVessel, context.Input, GuidanceKit.Retrograde(pilotVessel));
                    return CraftCoast(context, captureTime - world.EvalTime, lead + 30);
                }
            }
            // Reached when the capture burn is due, or when no orbit or capture time could be
            // predicted; both cases circularize at periapsis straight away.
            SelectCraftOperation(CraftOperation.CapturePeriapsis);
        }
        return StepCraftChild(world, context);
    }

    /// <summary>
    /// The tangential burn that raises a predicted low periapsis; null when no tangential
    /// burn can do it. Thin adapter over the shared <see cref="PeriapsisCorrection"/>.
    /// </summary>
    internal static Vec2D? CraftPeriapsisCorrection(Vec2D position, Vec2D velocity,
        double mu, double periapsis)
    {
        return PeriapsisCorrection.TangentialDeltaV(position, velocity, mu, periapsis);
    }

    /// <summary>
    /// Warp goes to zero first, then dry stages are dropped, then the rendezvous approach runs. A
    /// step spent on staging returns Running without approaching.
    /// </summary>
    private GuidanceOutcome ApproachCraft(WorldState world, FlightGuidanceContext context, Vessel target)
    {
        // The approach may burn again at any time, so never leave it at high warp.
        GuidanceKit.SetWarpIndex(context, 0);
        // Drop spent boosters while still outside the stand-off range.
        var stage = (target.State.Position - context.Vessel.State.Position).Length
            > CraftRendezvousApproach.StandOffMetres(context.Vessel, target) + 5;
        if (stage && GuidanceKit.TryStageDry(world, context.Input, context.Vessel, ref _craftStageCooldownUntil))
            return GuidanceOutcome.Running;
        return CraftRendezvousApproach.Step(world, context, target);
    }

    private GuidanceOutcome StepSurfaceCraft(WorldState world, FlightGuidanceContext context,
        Vessel target, ManeuverPhase phase)
    {
        var pilot = context.Vessel;
        if (pilot.PrimaryBody != target.PrimaryBody)
            return CraftStop(context.Input, GuidanceOutcome.TargetUnreachable);
        // Both angles are polar angles around the body's centre, and the normalized difference
        // becomes an arc length. Example: 0.01 rad on a 600 km radius is 6 km.
        var targetAngle = Math.Atan2(target.State.Position.Y, target.State.Position.X);
        var pilotAngle = Math.Atan2(pilot.State.Position.Y, pilot.State.Position.X);
        var angle = GuidanceKit.NormalizeAngle(targetAngle - pilotAngle);
        var surfaceDistance = Math.Abs(angle) * pilot.PrimaryBody.Radius;
        var stopDistance = CraftRendezvousApproach.StandOffMetres(pilot, target);
        // Only treat the pilot as a surface craft when the surface is really supporting it.
        if (NavigationTargetPolicy.IsStationaryOnSurface(world, pilot)
            && (pilot.Sleeping || SurfaceContactResolver.HasSurfaceContact(world, pilot)
                || LandingAssessment.IsAtRestAfloat(world, pilot)))
        {
            // Within the stand-off range plus 10 m of arc, the surface leg is finished.
            if (surfaceDistance <= stopDistance + 10)
                return CraftStop(context.Input, GuidanceOutcome.Done);
            // Targets under 20 km away are reached by a hop with a child altitude of a quarter of
            // the distance, clamped to 300–5,000. Example: 6 km gives 1,500; 1 km gives 250,
            // raised to 300. Longer distances launch with altitude 0.
            _craftHop = surfaceDistance < 20_000;
            _craftChildAltitude = _craftHop ? Math.Clamp(surfaceDistance / 4, 300, 5_000) : 0;
            _craftDirection = angle < 0 ? LaunchDirection.Counterclockwise : LaunchDirection.Clockwise;
            SelectCraftOperation(CraftOperation.Launch);
            return StepCraftChild(world, context);
        }
        if (phase == ManeuverPhase.Deorbit && _craftOperation != CraftOperation.Land)
        {
            // Coast until the point where braking toward the site has to begin.
            var accel = GuidanceKit.AvailableThrust(pilot) / Math.Max(1, VesselFuel.LiveMass(pilot));
            // A zero or NaN acceleration stops the voyage, using the vessel's no-thrust outcome
            // when there is one, else LostControl.
            if (!(accel > 0))
                return CraftStop(context.Input,
                    GuidanceKit.NoThrustOutcome(pilot) ?? GuidanceOutcome.LostControl);
            // Lead by the signed arc traveled after the node toward the site (CW positive),
            // not by the wrapped separation magnitude.
            var traveled = pilot.State.Position.Cross(pilot.State.Velocity) >= 0
                ? angle : -angle;
            // Wraps the signed arc into [0, 2π), so a site just behind the vessel counts as almost
            // a full revolution ahead.
            if (traveled < 0)
                traveled += 2 * Math.PI;
            var speed = pilot.State.Velocity.Length;
            var atmosphere = AmbientAir.At(pilot.PrimaryBody, pilot.State.Position);
            VesselFuel.FullThrottleBurn(pilot, atmosphere, out _, out var flow);
            var thrust = accel * VesselFuel.LiveMass(pilot);
            var brakingDistance = CraftBrakingDistance(speed, VesselFuel.LiveMass(pilot),
                thrust, flow);
            var radius = Math.Max(0, pilot.State.Position.Length - pilot.PrimaryBody.Radius);
            var localGravity = world.EffectiveMu(pilot.PrimaryBody) / pilot.State.Position.LengthSquared;
            // Fifty times the free-fall time from the current height. Example: 10 km at 1.6 m/s²
            // gives sqrt(12,500) ≈ 112 s, so about 5.6 km.
            var freefallDistance = 50 * Math.Sqrt(2 * radius / Math.Max(1e-6, localGravity));
            var arrivalAngle = Math.Min(Math.PI / 3,
                (brakingDistance + freefallDistance) / pilot.PrimaryBody.Radius);
            // The arrival angle is capped at π/3. While more arc than that remains (at least 0.01
            // rad), the task coasts for the remaining arc converted to time at the current radius
            // and speed.
            if (traveled > Math.Max(arrivalAngle, 0.01))
            {
                var toNode = traveled - arrivalAngle;
                return CraftCoast(context, toNode * pilot.State.Position.Length / Math.Max(1, speed));
            }
        }
        if (_craftOperation != CraftOperation.Land)
        {
            // The site is set back from the target by the stand-off arc on the pilot's side.
            // Example: a stand-off of 600 m on a 600 km body moves it 0.001 rad toward the pilot.
            _craftSiteAngle = targetAngle - Math.CopySign(stopDistance / pilot.PrimaryBody.Radius, angle);
            SelectCraftOperation(CraftOperation.Land);
        }
        var outcome = _craftChild!.Step(world, context);
        // A landing child that reports Done while still farther than the stand-off range plus 15 m
        // from the target turns into TargetUnreachable.
        if (outcome == GuidanceOutcome.Done && (target.State.Position - pilot.State.Position).Length > stopDistance + 15)
            return GuidanceOutcome.TargetUnreachable;
        return outcome;
    }

    /// <summary>Distance to burn off <paramref name="speed"/> with the mass-drain law shared
    /// by first-principles powered-descent programs. A zero-flow engine remains a fixed-mass
    /// burn. <c>+Infinity</c> means the stage has no thrust.</summary>
    internal static double CraftBrakingDistance(double speed, double mass, double thrust, double flow)
    {
        // No speed needs no distance; missing mass or thrust gives +Infinity.
        if (!(speed > 0))
            return 0;
        if (!(mass > 0) || !(thrust > 0))
            return double.PositiveInfinity;
        // Braking distance at constant mass, v²m/(2T).
        var fixedMass = speed * speed * mass / (2 * thrust);
        if (!(flow > 0))
            return fixedMass;
        // thrust/flow feeds massRatio = speed divided by that quotient. The correction factor
        // (x−1+e^−x)/x² falls back to its series 0.5−x/6+x²/24 below 0.001, where the closed form
        // cancels badly. Both forms tend to 0.5, so x→0 returns the fixed-mass distance.
        var burnTime = thrust / flow;
        var massRatio = speed / burnTime;
        var series = massRatio < 0.001
            ? 0.5 - massRatio / 6 + massRatio * massRatio / 24
            : (massRatio - 1 + Math.Exp(-massRatio)) / (massRatio * massRatio);
        // Example: speed 100, mass 1000, thrust 10,000, flow 10 give a fixed-mass distance of 500
        // and x = 0.1. The factor is about 0.4837, so the result is about 483.7.
        return fixedMass * (2 * series);
    }

    /// <summary>Seconds before a node at which a burn of <paramref name="deltaV"/> starts:
    /// half the burn time plus ten seconds, clamped.</summary>
    private static double CraftBurnLead(Vessel pilot, double deltaV)
    {
        var accel = GuidanceKit.AvailableThrust(pilot) / Math.Max(1, VesselFuel.LiveMass(pilot));
        // Example: 100 m/s at 2 m/s² gives 100/2×0.5+10 = 35 s. With no thrust, the 0.001 floor on
        // acceleration pushes the lead to the 600 s cap.
        return Math.Clamp(deltaV / Math.Max(0.001, accel) * 0.5 + 10, 10, 600);
    }

    /// <summary>Starts a burn only after the ship's actual aft axis agrees with the target.</summary>
    private GuidanceOutcome CraftBurn(WorldState world, FlightGuidanceContext context, Vec2D direction, double deltaV)
    {
        // Selecting None drops any child task, so a manual burn never runs alongside an ascent,
        // capture or landing child.
        SelectCraftOperation(CraftOperation.None);
        GuidanceKit.SetWarpIndex(context, 0);
        // Once at most 0.05 of delta-v is left, the engine is cut and the task keeps running.
        if (deltaV <= 0.05) return CraftStop(context.Input, GuidanceOutcome.Running);
        if (GuidanceKit.TryStageDry(world, context.Input, context.Vessel, ref _craftStageCooldownUntil))
            return GuidanceOutcome.Running;
        if (GuidanceKit.NoThrustOutcome(context.Vessel) is { } outcome)
            return CraftStop(context.Input, outcome);
        GuidanceKit.EnsureRcs(context.Vessel, context.Input);
        GuidanceKit.HoldNose(context.Vessel, context.Input, direction);
        // The engine ignites only once the attitude check passes with a 0.1 tolerance; until then
        // the task steers with the engine off.
        if (!GuidanceKit.CanIgniteForAttitude(context.Vessel, direction, 0.1))
            return CraftStop(context.Input, GuidanceOutcome.Running);
        GuidanceKit.SetEngineOn(context.Vessel, context.Input);
        // deltaV/3 is the value requested from SetThrottleForAccel, so the request shrinks as the
        // remaining delta-v shrinks.
        GuidanceKit.SetThrottleForAccel(context.Vessel, context.Input, deltaV / 3, 0);
        return GuidanceOutcome.Running;
    }

    private static double NextCraftPassEta(WorldState world, FlightGuidanceContext context)
    {
        var passes = context.Navigation.Transfer?.RendezvousPasses;
        // The first listed rendezvous pass sets the eta; with no passes the task coasts 60 s.
        return passes is { Count: > 0 } ? passes[0].EncounterTime - world.EvalTime : 60;
    }

    /// <summary>Coasts toward a predicted node with the engine off, warping while it is far.</summary>
    private static GuidanceOutcome CraftCoast(FlightGuidanceContext context, double eta, double lead = 60)
    {
        GuidanceKit.SetEngineOff(context.Input);
        // Engine off, then warp chosen from the eta and lead; the lead defaults to 60 s.
        GuidanceKit.WarpForEta(context, eta, lead);
        return GuidanceOutcome.Running;
    }

    private static GuidanceOutcome CraftStop(ControlInput input, GuidanceOutcome outcome)
    {
        GuidanceKit.SetEngineOff(input);
        return outcome;
    }

    private void SelectCraftOperation(CraftOperation operation)
    {
        // Re-selecting the current operation keeps the running child; any change builds a new
        // child, or null for None and Approach.
        if (_craftOperation == operation) return;
        _craftOperation = operation;
        _craftChild = NewCraftChild();
    }

    private GuidanceTask? NewCraftChild()
    {
        // Launch, capture and landing children are configured from the fields set before
        // selection; the landing body is the current frame id.
        return _craftOperation switch
        {
            CraftOperation.Launch => new AscentProfileTask(new GuidanceTaskSpec
            {
                Kind = GuidanceTaskKind.AscentProfile,
                AscentDirection = _craftDirection,
                TargetAltitudeM = _craftChildAltitude,
                AscentStopAtApoapsis = _craftHop
            }),
            CraftOperation.CapturePeriapsis => new CircularizeTask(new GuidanceTaskSpec
            {
                Kind = GuidanceTaskKind.Circularize,
                At = CircularizeAt.Periapsis
            }),
            CraftOperation.CaptureApoapsis => new CircularizeTask(new GuidanceTaskSpec
            {
                Kind = GuidanceTaskKind.Circularize,
                At = CircularizeAt.Apoapsis
            }),
            CraftOperation.Land => new PoweredLandingTask(new GuidanceTaskSpec
            {
                Kind = GuidanceTaskKind.PoweredLanding,
                LandingSite = LandingSiteKind.SurfaceAngle,
                LandingBodyId = _craftFrameId,
                LandingAngleRadians = _craftSiteAngle
            }),
            _ => null
        };
    }

    private GuidanceOutcome StepCraftChild(WorldState world, FlightGuidanceContext context)
    {
        var outcome = _craftChild!.Step(world, context);
        // A finished child resets the operation to None and reports Running, so the next step
        // resolves the plan again instead of ending the voyage.
        if (outcome != GuidanceOutcome.Done) return outcome;
        SelectCraftOperation(CraftOperation.None);
        return GuidanceOutcome.Running;
    }

    // Keys for the text part of the craft voyage state.
    private const string CraftTargetState = "craftTarget";
    private const string CraftFrameState = "craftFrame";

    public override void SaveTextState(IDictionary<string, string> state)
    {
        // Only ids that are set are written; LoadTextState restores a missing key as null.
        if (_craftTargetId != null) state[CraftTargetState] = _craftTargetId;
        if (_craftFrameId != null) state[CraftFrameState] = _craftFrameId;
    }

    public override void LoadTextState(IReadOnlyDictionary<string, string> state)
    {
        _craftTargetId = state.TryGetValue(CraftTargetState, out var target) ? target : null;
        _craftFrameId = state.TryGetValue(CraftFrameState, out var frame) ? frame : null;
    }

    private void SaveCraftState(IDictionary<string, double> state)
    {
        // In body mode nothing craft-related is written to the shared dictionary.
        if (!Spec.VoyageToCraft) return;
        state["craftBound"] = _craftBound ? 1 : 0;
        state["craftPhase"] = (double)_craftPhase;
        state["craftOperation"] = (double)_craftOperation;
        state["craftDirection"] = (double)_craftDirection;
        state["craftHop"] = _craftHop ? 1 : 0;
        state["craftChildAltitude"] = _craftChildAltitude;
        state["craftSiteAngle"] = _craftSiteAngle;
        state["craftStageCooldownUntil"] = _craftStageCooldownUntil;
        state["craftBurnCommitted"] = _craftBurnCommitted ? 1 : 0;
        // An unset burn time is left out, so a load reads NaN back through the default.
        if (double.IsFinite(_craftBurnTime)) state["craftBurnTime"] = _craftBurnTime;
        if (_craftChild == null) return;
        var childState = new Dictionary<string, double>();
        _craftChild.SaveState(childState);
        // Child keys are prefixed so they cannot collide with the craft or route keys in the same
        // dictionary.
        foreach (var entry in childState) state["craftChild_" + entry.Key] = entry.Value;
    }

    private void LoadCraftState(IReadOnlyDictionary<string, double> state)
    {
        // Values above 0.5 restore as true, so the stored 1 and 0 map back to the boolean flags.
        _craftBound = GuidanceTask.Get(state, "craftBound") > 0.5;
        _craftPhase = (ManeuverPhase)(int)GuidanceTask.Get(state, "craftPhase");
        _craftOperation = (CraftOperation)(int)GuidanceTask.Get(state, "craftOperation");
        _craftDirection = (LaunchDirection)(byte)(int)GuidanceTask.Get(state, "craftDirection");
        _craftHop = GuidanceTask.Get(state, "craftHop") > 0.5;
        _craftChildAltitude = GuidanceTask.Get(state, "craftChildAltitude");
        _craftSiteAngle = GuidanceTask.Get(state, "craftSiteAngle");
        _craftStageCooldownUntil = GuidanceTask.Get(state, "craftStageCooldownUntil");
        _craftBurnCommitted = GuidanceTask.Get(state, "craftBurnCommitted") > 0.5;
        _craftBurnTime = GuidanceTask.Get(state, "craftBurnTime", double.NaN);
        // Enum values stored as doubles are validated after the cast; an undefined value rejects
        // the whole continuation.
        if (!Enum.IsDefined(_craftPhase) || !Enum.IsDefined(_craftOperation) || !Enum.IsDefined(_craftDirection))
            throw new ArgumentException("Invalid craft voyage continuation.");
        // The child is rebuilt only after every field it reads has been restored.
        _craftChild = NewCraftChild();
        if (_craftChild == null) return;
        var childState = new Dictionary<string, double>();
        foreach (var entry in state)
            if (entry.Key.StartsWith("craftChild_", StringComparison.Ordinal))
                childState[entry.Key[11..]] = entry.Value;
        _craftChild.LoadState(childState);
    }

    public override void ShiftTimeline(double delta)
    {
        // Every absolute time moves by the delta; an unset NaN burn time is left as NaN.
        _inner.ShiftTimeline(delta);
        _craftChild?.ShiftTimeline(delta);
        _craftStageCooldownUntil += delta;
        if (double.IsFinite(_craftBurnTime)) _craftBurnTime += delta;
    }

    /// <summary>
    /// Only the route machine's held clock moves; the craft fields are not touched.
    /// </summary>
    public override void ShiftClock(double seconds)
    {
        _inner.ShiftHeldClock(seconds);
    }

    public AutoVoyageTask(GuidanceTaskSpec spec) : base(spec)
    {
        _targetBodyId = ResolveTargetBodyId(spec);
        // Without a supplied configuration, a default one is built that only names the
        // destination.
        var config = spec.VoyageConfig ?? new TransferLandingGuidanceConfig { TargetBodyId = _targetBodyId };
        _inner = new TransferLandingGuidance(config) { PreserveEdges = true };
    }

    private AutoVoyageTask(GuidanceTaskSpec spec, TransferLandingGuidance inner) : base(spec)
    {
        _inner = inner;
        _inner.PreserveEdges = true;
        _targetBodyId = ResolveTargetBodyId(spec);
    }

    private static string ResolveTargetBodyId(GuidanceTaskSpec spec)
    {
        // The configuration's destination wins over the spec's; the result is trimmed. With both
        // blank the id is empty, which StepCore reports as TargetUnreachable.
        var id = spec.VoyageConfig?.TargetBodyId;
        if (string.IsNullOrWhiteSpace(id)) id = spec.TargetBodyId;
        return string.IsNullOrWhiteSpace(id) ? "" : id!.Trim();
    }

    public override GuidanceTask Clone()
    {
        // The route machine is snapshotted and the child is cloned, so the copy can run without
        // changing this task's state.
        var clone = new AutoVoyageTask(Spec, (TransferLandingGuidance)_inner.Snapshot())
        {
            _craftBound = _craftBound,
            _craftTargetId = _craftTargetId,
            _craftFrameId = _craftFrameId,
            _craftPhase = _craftPhase,
            _craftOperation = _craftOperation,
            _craftChild = _craftChild?.Clone(),
            _craftDirection = _craftDirection,
            _craftHop = _craftHop,
            _craftChildAltitude = _craftChildAltitude,
            _craftSiteAngle = _craftSiteAngle,
            _craftStageCooldownUntil = _craftStageCooldownUntil,
            _craftBurnCommitted = _craftBurnCommitted,
            _craftBurnTime = _craftBurnTime
        };
        return clone;
    }

    public override void SaveState(IDictionary<string, double> state)
    {
        // The route and craft values share one dictionary, route first.
        _inner.ExportState(state);
        SaveCraftState(state);
    }

    public override void LoadState(IReadOnlyDictionary<string, double> state)
    {
        _inner.ImportState(state);
        LoadCraftState(state);
    }

    /// <summary>Only the active vessel is flown; any other vessel means control is lost.</summary>
    public override GuidanceOutcome Step(WorldState world, Simulator simulator, Vessel vessel)
    {
        // Guidance runs only for the active vessel.
        if (vessel.Id != world.ActiveVesselId) return GuidanceOutcome.LostControl;
        return base.Step(world, simulator, vessel);
    }

    /// <summary>
    /// Craft mode uses the base warp request; body mode follows the route machine's warp index.
    /// </summary>
    public override int? WantedWarpIndex => Spec.VoyageToCraft ? base.WantedWarpIndex : _inner.GuidanceWarpIndex;

    protected override GuidanceOutcome StepCore(WorldState world, FlightGuidanceContext context)
    {
        if (Spec.VoyageToCraft) return StepCraft(world, context);
        var vessel = context.Vessel;

        // An empty or unknown destination stops the task before the route machine ticks.
        if (_targetBodyId.Length == 0 || world.SolarSystem.TryById(_targetBodyId) == null)
        {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.TargetUnreachable;
        }

        // During a burn, stop at once when the vessel can no longer thrust.
        if (_inner.InBurnPhase && GuidanceKit.NoThrustOutcome(vessel)
            is { } noThrust)
        {
            GuidanceKit.SetEngineOff(context.Input);
            return noThrust;
        }

        // The route machine's failure is checked right after its tick, before completion.
        _inner.Tick(world, context);
        if (_inner.RouteFailed)
        {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.TargetUnreachable;
        }
        return _inner.Completed ? GuidanceOutcome.Done : GuidanceOutcome.Running;
    }

    /// <summary>The inner route's phase list, for the script progress view.</summary>
    public IReadOnlyList<FlightScriptProgressItem> InnerProgressItems(WorldState world)
    {
        // Craft mode shows a single active row with the target name and phase.
        if (Spec.VoyageToCraft)
        {
            return new[]
            {
                new FlightScriptProgressItem(
                    Loc.T("Craft rendezvous"),
                    CraftDetail(world),
                    FlightScriptProgressState.Active)
            };
        }
        return _inner.ProgressItems(world);
    }

    private string CraftDetail(WorldState world)
    {
        // Without a latched target the detail asks for one to be chosen; with a vanished target it
        // says so.
        if (_craftTargetId != null)
        {
            var target = world.ById(_craftTargetId);
            if (target != null)
                return target.Name + ": " + ManeuverGuide.BaseTitleFor(_craftPhase);
            return Loc.T("target craft unavailable");
        }
        return Loc.T("choose a craft with Set target");
    }

    /// <summary>The running phase's lower-case HUD caption; empty when no phase is active.</summary>
    public override string StatusDetail(WorldState world, Vessel vessel)
    {
        if (Spec.VoyageToCraft) return CraftDetail(world);
        if (_targetBodyId.Length == 0) return Loc.T("no destination chosen");
        if (world.SolarSystem.TryById(_targetBodyId) == null)
            return Loc.F<string>("unknown destination {0}", _targetBodyId);
        var items = _inner.ProgressItems(world);
        // The first active row's label, lower-cased, becomes the caption.
        foreach (var item in items)
            if (item.State == FlightScriptProgressState.Active) return item.Label.ToLowerInvariant();
        return "";
    }

    /// <summary>
    /// None and Approach have no child task; the other members map one-to-one to children in
    /// NewCraftChild.
    /// </summary>
    private enum CraftOperation { None, Launch, CapturePeriapsis, CaptureApoapsis, Land, Approach }
}
