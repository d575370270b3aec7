/*
 * Turns a pilot's navigation state into a ManeuverPlan: ordered route steps, the current move
 * (phase), a status, an optional burn direction and a delta-v readout. ResolveCore picks one path
 * in a fixed order: keep the current plan through an off-plan burn, Lagrange navigation, an
 * interstellar stellar target, a deep-space vessel approach, or an in-system route. The in-system
 * path has several stages. The Workspace finds waypoints through the body hierarchy. BuildSteps
 * lays out preparation, transfer, capture and rendezvous steps, and later passes edit that list
 * for gravity assists and protected burns. Classify then reads the first step to choose the move,
 * ResolveDeltaV and BurnDirection fill in the readout, and Publish returns the previous instance
 * when nothing changed. Much of the logic compares against the plan already stored on the
 * navigation state, so a move stays stable while the engines are firing.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Resolves the pilot's navigation target into a planned transfer route.
/// </summary>
public static class ManeuverSystem
{
    /// <summary>
    /// Speed threshold in velocity units. Below it, no burn direction is taken from the velocity
    /// vector. It is also the along-tangent speed that separates "still reversing" from "reversed"
    /// in orbit-direction matching.
    /// </summary>
    private const double MinBurnSpeed = 1.0;

    /// <summary>
    /// Remaining ΔV below which a tracked burn counts as complete.
    /// </summary>
    internal const double BurnCompletionToleranceMps = 0.05;

    /// <summary>
    /// Remaining ΔV below which a burn counts as flown.
    /// </summary>
    internal const double BurnFlownToleranceMps = 0.1;

    internal const double MinimumCorrectionMps = 0.2;

    /// <summary>
    /// Final rendezvous-approach range.
    /// </summary>
    internal const double FinalApproachDistanceMetres = 10_000.0;

    /// <summary>
    /// Highest relative speed at which the final approach begins.
    /// </summary>
    internal const double FinalApproachMaxRelativeSpeedMetresPerSecond = 25.0;

    /// <summary>
    /// The body whose sphere-of-influence size, relative to its radius, is
    /// the yardstick for whether a target body's orbit direction must be
    /// matched.
    /// </summary>
    private const string DirectionMatchReferenceBodyId = "europa";

    /// <summary>
    /// Used in BrakingGuidance. When braking is already under way, it becomes "brake now" once the
    /// distance left beyond the arrival margin is within 1.5 times the brake-start distance beyond
    /// that margin.
    /// </summary>
    private const double EarlyBrakeReachShare = 1.5;
    /// <summary>
    /// Seconds added to an estimated burn duration in EarlyBurnLeadSeconds, so an off-plan burn is
    /// tolerated only while it ends at least this long before the planned burn window.
    /// </summary>
    private const double EarlyBurnMarginSeconds = 60.0;
    /// <summary>
    /// LiftGoal aims the corrected periapsis 1% above the safe floor, unless half the gap to the
    /// current radius is smaller.
    /// </summary>
    private const double StabilizedPeriapsisMargin = 1.01;
    /// <summary>
    /// Relative tolerance on position·velocity. It works as a cosine threshold, so nearly circular
    /// motion does not count as falling toward periapsis.
    /// </summary>
    private const double ApsisDotTolerance = 1e-9;

    /// <summary>
    /// The idle answer. Shared and immutable, so handing it out never
    /// allocates.
    /// </summary>
    private static readonly ManeuverPlan NoTarget = new(
        activeVesselId: null,
        finalBodyId: null,
        finalVesselId: null,
        destinationBody: null,
        steps: [],
        phase: ManeuverPhase.None,
        status: ManeuverPlanStatus.NoTarget,
        warning: null,
        burnDirection: null,
        objective: default,
        remainingDeltaV: null,
        deltaVSource: null,
        tracksLiveDeltaV: false,
        null,
        null,
        null,
        false);

    /// <summary>
    /// Linear search for the first step with this kind, body and vessel target, or -1. targetId
    /// defaults to null, so without it only steps that carry no vessel target match. The preserve
    /// passes use the index to decide whether to trim leading steps or insert a step.
    /// </summary>
    private static int FindStep(List<ManeuverStep> steps, ManeuverStepKind kind, string bodyId, string? targetId = null)
    {
        for (int i = 0; i < steps.Count; i++)
        {
            if (steps[i].Kind == kind && steps[i].BodyId == bodyId && steps[i].TargetVesselId == targetId)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns the previous plan when nothing about it changed, so an
    /// unchanged answer keeps its identity.
    /// </summary>
    private static ManeuverPlan Publish(
        ManeuverSystem.Context context,
        string? activeId,
        string? finalBodyId,
        string? finalVesselId,
        CelestialBody? destination,
        IReadOnlyList<ManeuverStep> steps,
        ManeuverPhase phase,
        ManeuverPlanStatus status,
        string? warning,
        Vec2D? burn,
        BurnObjective objective = default,
        double? remaining = null,
        BodyInterceptPrediction? source = null,
        bool tracksLive = false)
    {
        var navigation = context.Navigation;
        // The workspace is created on first use and kept on the navigation state, so the last
        // published plan survives between calls.
        var work = navigation.Workspace ??= new ManeuverSystem.Workspace();
        var last = work.LastPlan;
        // Bodies and the delta-v source marker are compared by reference. Burn direction and
        // remaining delta-v use Nullable.Equals, so two nulls count as equal. The objective is
        // compared field by field, and the step lists through SameSteps. Any difference produces a
        // new plan.
        if (last != null
            && last.ActiveVesselId == activeId
            && last.FinalBodyId == finalBodyId
            && last.FinalVesselId == finalVesselId
            && ReferenceEquals(last.DestinationBody, destination)
            && last.NextMove == phase
            && last.Status == status
            && last.Warning == warning
            && Nullable.Equals(last.BurnDirection, burn)
            && last.Objective.Kind == objective.Kind
            && last.Objective.Parameter.Equals(objective.Parameter)
            && Nullable.Equals(last.RemainingDeltaV, remaining)
            && ReferenceEquals(last.DeltaVSource, source)
            && last.TracksLiveDeltaV == tracksLive
            && ManeuverPlan.SameSteps(last.Steps, steps))
        {
            // Returning the very same instance lets callers detect "nothing changed" with a
            // reference check.
            return last;
        }

        // The previous plan is passed to the constructor as well. The remaining trailing arguments
        // are left null/false for in-system plans.
        var plan = new ManeuverPlan(
            activeId, finalBodyId, finalVesselId, destination, steps, phase, status, warning,
            burn, objective, remaining, source, tracksLive, last, null, null, false);
        // Empty plans also pass through here, so repeated failure answers are deduplicated the
        // same way.
        work.LastPlan = plan;
        return plan;
    }

    /// <summary>
    /// Uses the world's own navigation state. Pilot is null when the world has no active vessel,
    /// and later branches treat that as "no pilot".
    /// </summary>
    public static ManeuverPlan Resolve(WorldState world)
    {
        ArgumentNullException.ThrowIfNull(world);
        return ResolveCore(new ManeuverSystem.Context(
            world, world.HasActiveVessel ? world.ActiveVessel : null, world.Navigation));
    }

    /// <summary>
    /// This overload lets a caller resolve for a specific vessel and navigation state. The vessel
    /// must be registered in the world, which is checked before any resolution work.
    /// </summary>
    public static ManeuverPlan Resolve(WorldState world, Vessel pilot, PilotNavigationState navigation)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(navigation);
        if (!world.ContainsVessel(pilot))
            throw new ArgumentException("Navigation vessel must belong to the simulated world.", nameof(pilot));
        return ResolveCore(new ManeuverSystem.Context(world, pilot, navigation));
    }

    private static ManeuverPlan ResolveCore(ManeuverSystem.Context context)
    {
        var pilot = context.Pilot;
        // This check runs first, so an unplanned burn keeps the previous plan (marked as held)
        // instead of rebuilding the route every frame while thrust changes the orbit.
        if (pilot != null && HoldsThroughOffPlanBurn(context.World, pilot, context.Navigation))
            return context.Navigation.ManeuverPlan!.HeldForBurn();
        // A Lagrange target with no pilot has nothing to navigate from, so the shared idle answer
        // is returned.
        if (context.Navigation.LagrangeTarget != null && context.Pilot == null)
            return NoTarget;

        // Lagrange-point destinations are delegated to a LagrangeNavigation kept on the navigation
        // state, so its internal state persists across calls.
        if (NavDestination.For(context.World, context.Navigation, context.Pilot) is { } navDestination)
        {
            var lagrangeNavigation = context.Navigation;
            return (lagrangeNavigation.LagrangeNavigation ??= new LagrangeNavigation())
                .Resolve(context.World, context.Pilot, navDestination, false, null);
        }

        // A stellar target takes precedence over any body or vessel target.
        var stellarTarget = context.Navigation.StellarTarget;
        if (stellarTarget is not null)
            return ResolveInterstellar(context, stellarTarget);

        var interstellarPilot = context.Pilot;
        // Once the pilot is in interstellar space, only a vessel target is meaningful.
        // TryRelativeTarget supplies the offset and relative velocity to it, and DeepSpaceApproach
        // builds the plan directly from those without Publish.
        if (interstellarPilot != null && context.World.Galaxy.IsInterstellar(interstellarPilot.Id))
        {
            var deepTargetId = context.Navigation.TargetVesselId;
            if (deepTargetId == null)
                return NoTarget;
            if (!InterstellarFlightResolver.TryRelativeTarget(
                    context.World, interstellarPilot, deepTargetId, out var toTarget, out var relative, out _))
            {
                return Empty(context, ManeuverPlanStatus.TargetUnavailable, ManeuverPhase.TargetUnavailable,
                    GarleZa.Loc.T("The target is no longer available."), null, deepTargetId, null);
            }
            return DeepSpaceApproach(interstellarPilot, deepTargetId, toTarget, relative,
                context.Navigation.ManeuverPlan);
        }

        var targetBodyId = context.Navigation.TargetBodyId;
        var targetVesselId = context.Navigation.TargetVesselId;
        // With neither a body nor a vessel target there is no route, and the allocation-free idle
        // plan is returned.
        if (targetBodyId == null && targetVesselId == null)
            return NoTarget;
        if (context.World.Vessels.Count == 0)
        {
            return Empty(context, ManeuverPlanStatus.TargetUnavailable, ManeuverPhase.TargetUnavailable,
                GarleZa.Loc.T("No active vessel is available."), targetBodyId, targetVesselId, null);
        }
        // The two target kinds are mutually exclusive. Having both set yields a NoRoute answer
        // rather than guessing which one wins.
        if (targetBodyId != null && targetVesselId != null)
        {
            return Empty(context, ManeuverPlanStatus.NoRoute, ManeuverPhase.NoRoute,
                GarleZa.Loc.T("Body and vessel navigation targets cannot both be active."),
                targetBodyId, targetVesselId, null);
        }

        var work = context.Navigation.Workspace ??= new ManeuverSystem.Workspace();
        var active = context.Pilot!;
        Vessel? targetVessel = null;
        bool surfaceTarget = false;
        CelestialBody destination;
        if (targetVesselId != null)
        {
            targetVessel = context.World.ById(targetVesselId);
            if (targetVessel == null)
            {
                return Empty(context, ManeuverPlanStatus.TargetUnavailable, ManeuverPhase.TargetUnavailable,
                    GarleZa.Loc.T("The target vessel is no longer available."),
                    targetBodyId, targetVesselId, null);
            }
            // Policy decides whether this vessel may be navigated to. The airborne-target
            // rejection gets a fixed tracked-target message in place of the policy's own text.
            var policy = NavigationTargetPolicy.Evaluate(context.World, active, targetVessel);
            if (!policy.Allowed)
            {
                return Empty(context, ManeuverPlanStatus.TargetUnavailable, ManeuverPhase.TargetUnavailable,
                    policy.Reason == NavigationTargetReason.AtmosphericTargetNotStationaryOnSurface
                        ? NavigationTargetPolicy.TrackedAirborneTargetMessage
                        : policy.Message,
                    targetBodyId, targetVesselId, targetVessel.PrimaryBody);
            }
            // A surface target changes the final step to SurfaceRendezvous. The destination body
            // is the target vessel's current primary.
            surfaceTarget = policy.IsSurfaceTarget;
            destination = targetVessel.PrimaryBody;
        }
        else
        {
            var body = context.World.SolarSystem.TryById(targetBodyId!);
            if (body == null)
            {
                return Empty(context, ManeuverPlanStatus.TargetUnavailable, ManeuverPhase.TargetUnavailable,
                    work.UnknownDestinationWarning(targetBodyId!), targetBodyId, targetVesselId, null);
            }
            destination = body;
        }

        // Waypoints are cached in the workspace and recomputed only when the source or destination
        // body changes.
        if (!work.TryWaypoints(active.PrimaryBody, destination, out var waypoints, out var routeWarning))
        {
            return Empty(context, ManeuverPlanStatus.NoRoute, ManeuverPhase.NoRoute,
                routeWarning, targetBodyId, targetVesselId, destination);
        }

        // Clears the reused step list and drops pooled steps when the target vessel changes, so
        // steps for the old target are not reused.
        work.PrepareSteps(targetVesselId);
        // The order matters. BuildSteps lays out the nominal route, the gravity-assist pass
        // removes and inserts steps, and the three preserve passes may then trim leading steps or
        // reinsert a capture. Classification must see the final first step.
        var steps = BuildSteps(context, active, destination, targetVessel, surfaceTarget, waypoints);
        ApplyGravityAssistRoute(context, active, steps);
        PreserveProtectedCapture(context, steps);
        PreserveProtectedRendezvous(context, steps);
        PreserveDirectionChangeThroughZero(context, active, targetVessel, steps);
        var step = steps.Count == 0 ? null : steps[0];
        // Only the first step drives the move. Classify returns Arrived when no steps remain.
        var phase = Classify(context, active, targetVessel, step);
        var transfer = MatchingTransfer(context.Navigation.Transfer, step);
        // A transfer warning is surfaced only when the move is NoRoute, and only if the transfer
        // matched the first step.
        string? warning = phase != ManeuverPhase.NoRoute ? null : transfer?.Warning;
        // Example: an empty step list classifies as Arrived, which falls to the default arm and
        // gives status Arrived. A non-empty list with a move such as TransferBurn gives Ready.
        var status = phase switch
        {
            ManeuverPhase.Planning => ManeuverPlanStatus.Planning,
            ManeuverPhase.NoRoute => ManeuverPlanStatus.NoRoute,
            _ => steps.Count == 0 ? ManeuverPlanStatus.Arrived : ManeuverPlanStatus.Ready,
        };
        var (objective, remaining, source, tracksLive) = ResolveDeltaV(context, active, step, phase, transfer);
        var burnDirection = BurnDirection(context, active, step, phase, transfer, remaining);
        return Publish(context, active.Id, targetBodyId, targetVesselId, destination, steps, phase, status,
            warning, burnDirection, objective, remaining, source, tracksLive);
    }

    /// <summary>
    /// Returns the burn objective, the remaining delta-v, the marker it came from, and whether the
    /// residual is tracked live against the vessel's current state. The default tuple means "no
    /// readout".
    /// </summary>
    private static (BurnObjective Objective, double? Remaining, BodyInterceptPrediction? Source, bool TracksLive) ResolveDeltaV(
        ManeuverSystem.Context context,
        Vessel active,
        ManeuverStep? step,
        ManeuverPhase phase,
        TransferSolution? transfer)
    {
        // Velocity matching uses the rendezvous burn vector's length as the remaining delta-v,
        // recomputed each call from both vessels' states. It needs the target to share the active
        // vessel's primary body.
        if (phase == ManeuverPhase.MatchVelocity && step?.TargetVesselId is { } matchVesselId)
        {
            // A velocity match has no separate coast marker. The residual
            // is the rendezvous burn vector itself; only finite readouts
            // survive.
            if (context.World.ById(matchVesselId) is not { } matchVessel
                || matchVessel.PrimaryBody != active.PrimaryBody)
            {
                return default;
            }

            Vec2D matchBurn = RendezvousGuidance.BurnVector(
                active.State.Position,
                active.State.Velocity,
                matchVessel.State.Position,
                matchVessel.State.Velocity);
            double matchDeltaV = matchBurn.Length;
            return (default(BurnObjective),
                    double.IsFinite(matchDeltaV) ? matchDeltaV : null,
                    null,
                    false);
        }

        // Only departure-type moves carry a marker-based readout. Every other move returns the
        // empty default.
        bool departure = phase is ManeuverPhase.TransferBurn
            or ManeuverPhase.GravityAssistPeriapsisBurn
            or ManeuverPhase.Encounter;
        if (!departure)
            return default;

        // The previous plan counts only when it belongs to the same vessel and its active step is
        // the same operation as the current first step.
        ManeuverPlan? previous = PreviousPlanFor(context, active, step);
        var fresh = transfer?.BodyIntercept;
        bool engines = EnginesActive(active);
        // Without a fresh marker, a burning vessel (or an encounter that was
        // tracking live) keeps the marker the previous plan tracked.
        if (fresh == null && (engines || (phase == ManeuverPhase.Encounter
                                          && previous is { TracksLiveDeltaV: true })))
            fresh = previous?.DeltaVSource;
        // "Preserved" means the marker is the same object the previous plan tracked, not merely an
        // equal one.
        bool preserved = fresh != null && ReferenceEquals(fresh, previous?.DeltaVSource);
        var objective = fresh?.Objective ?? default;
        // Live tracking needs an objective, plus either running engines or a continuation of a
        // marker that was already tracked live. Example: engines off and a newly computed marker
        // object give preserved false, so tracking is off and the remaining delta-v is null.
        bool tracksLive = objective.HasValue
                          && (engines || (preserved && previous!.TracksLiveDeltaV));
        // The residual is computed only for the two burn moves. An Encounter keeps the source and
        // tracking flag but reports no remaining delta-v.
        return (objective,
                (phase is ManeuverPhase.TransferBurn or ManeuverPhase.GravityAssistPeriapsisBurn)
                && tracksLive
                    ? LiveResidual(context.World, active, objective) : null,
                fresh,
                tracksLive);
    }

    /// <summary>
    /// The burn is complete only when all of these hold: engines are off, the plan tracks this same
    /// marker live, and its residual is finite and within the completion tolerance.
    /// </summary>
    internal static bool IsTrackedBurnComplete(
        ManeuverPlan? plan,
        BodyInterceptPrediction? marker,
        bool enginesActive) =>
        !enginesActive
        && plan is { TracksLiveDeltaV: true, RemainingDeltaV: { } residual }
        && ReferenceEquals(plan.DeltaVSource, marker)
        && double.IsFinite(residual)
        && Math.Abs(residual) <= BurnCompletionToleranceMps;

    /// <summary>
    /// Whether the marker's burn has been flown: engines are off, the burn
    /// window has opened, and the live residual is within tolerance.
    /// </summary>
    internal static bool IsBurnFlown(WorldState world, Vessel active, BodyInterceptPrediction marker,
        double protectionSeconds, bool enginesActive)
    {
        if (enginesActive || !marker.Objective.HasValue)
            return false;
        // The window opens protectionSeconds before the burn time. Example: BurnTime 1000 and
        // protection 60 give a window from EvalTime 940 onward. After that, a finite residual
        // within 0.1 counts as flown.
        bool window = world.EvalTime >= marker.BurnTime - protectionSeconds;
        return window
               && LiveResidual(world, active, marker.Objective) is { } r
               && Math.Abs(r) <= BurnFlownToleranceMps;
    }

    /// <summary>
    /// Returns the stored plan only if it belongs to this vessel and its active step is the same
    /// kind, body and target as the step now being resolved. Otherwise it returns null, so nothing
    /// carries over across step changes.
    /// </summary>
    private static ManeuverPlan? PreviousPlanFor(ManeuverSystem.Context context, Vessel active, ManeuverStep? step)
    {
        var candidate = context.Navigation.ManeuverPlan;
        if (candidate is null
            || candidate.ActiveVesselId != active.Id
            || candidate.ActiveStep is not { } activeStep
            || step is null
            || !SameRouteOperation(activeStep, step))
            return null;
        return candidate;
    }

    private static ManeuverPlan ResolveInterstellar(
        ManeuverSystem.Context context,
        InterstellarTarget targetIntent)
    {
        var world = context.World;
        // The stellar target is looked up in the default galactic catalog. A missing system, or a
        // missing pilot, gives a TargetUnavailable plan built directly rather than through
        // Publish.
        var target = GalacticCatalog.Default.TryById(targetIntent.StarSystemId);
        if (target == null || context.Pilot == null)
        {
            return new ManeuverPlan(
                activeVesselId: context.Pilot?.Id,
                finalBodyId: null,
                finalVesselId: null,
                destinationBody: null,
                steps: [],
                phase: ManeuverPhase.TargetUnavailable,
                status: ManeuverPlanStatus.TargetUnavailable,
                warning: GarleZa.Loc.T("The stellar target is no longer available."),
                burnDirection: null,
                objective: default,
                remainingDeltaV: null,
                deltaVSource: null,
                tracksLiveDeltaV: false,
                null,
                targetIntent.StarSystemId,
                targetIntent.ObjectId,
                false);
        }
        var vessel = context.Pilot;
        // A null galaxy state means the vessel is still flown inside a star system's frame. Only
        // then can source-orbit preparation be owed before departure.
        var state = world.Galaxy.StateFor(vessel.Id);
        if (state == null)
        {
            var preparation = StellarDeparturePreparation(
                context, vessel, context.Navigation.StellarDeparture);
            if (preparation is { } departurePreparation)
            {
                // The preparation step is classified and given a readout like any in-system step.
                // It is published with the stellar-SOI aim as a second step, so the pilot sees
                // what follows.
                var step = new ManeuverStep(departurePreparation, vessel.PrimaryBody.Id, null);
                var departurePhase = Classify(context, vessel, null, step);
                var (departureObjective, departureRemaining, departureSource, departureTracksLive) =
                    ResolveDeltaV(context, vessel, step, departurePhase, null);
                var departureBurnDirection = BurnDirection(
                    context, vessel, step, departurePhase, null, departureRemaining);
                return new ManeuverPlan(
                    activeVesselId: vessel.Id,
                    finalBodyId: null,
                    finalVesselId: null,
                    destinationBody: null,
                    steps:
                    [
                        step,
                        new ManeuverStep(ManeuverStepKind.AimForStellarSoi, target.Id, null),
                    ],
                    phase: departurePhase,
                    status: ManeuverPlanStatus.Ready,
                    warning: null,
                    burnDirection: departureBurnDirection,
                    objective: departureObjective,
                    remainingDeltaV: departureRemaining,
                    deltaVSource: departureSource,
                    tracksLiveDeltaV: departureTracksLive,
                    null,
                    target.Id,
                    targetIntent.ObjectId,
                    false);
            }
        }

        // Stays null when the vessel is already interstellar. A non-null value marks a departure
        // from the current system and later gates the Planning fallback.
        StarSystemDef? sourceSystemDef = null;
        Vec2D position;
        Vec2D relativeVelocity;
        if (state != null)
        {
            // For an interstellar vessel, the galaxy state already gives its light-year position
            // at the current sim time and its velocity.
            position = state.PositionAt(world.SimTime);
            relativeVelocity = state.VelocityMetresPerSecond;
        }
        else
        {
            // The current system falls back to Sol when the catalog has no entry for it.
            sourceSystemDef = GalacticCatalog.Default.TryById(world.Galaxy.CurrentSystemId)
                              ?? GalacticCatalog.Default.Sol;
            // The vessel's offset from its system's sun (primary body position plus the vessel's
            // local position) is divided by the constant to move into the catalog's light-year
            // frame, then added to the system's catalog position. Velocity is likewise made
            // relative to the sun.
            var sourcePrimary = world.SolarSystem.Sun.StateAtTime(world.EvalTime, null);
            var sourcePilot = vessel.PrimaryBody.StateAtTime(world.EvalTime, null);
            position = sourceSystemDef.PositionLightYears + (
                sourcePilot.Position + vessel.State.Position - sourcePrimary.Position)
                / 9.4607304725808e15;
            relativeVelocity = sourcePilot.Velocity
                + vessel.State.Velocity - sourcePrimary.Velocity;
        }
        // The final flag tells the solver whether the vessel is already in interstellar flight.
        var coursePick = InterstellarCourseSolver.Solve(
            position, relativeVelocity, target.PositionLightYears,
            StellarSoiBoundary.RadiusLightYears(target), state != null);

        // Maps the solver's suggested manoeuvre to a step kind and move. Any unlisted kind becomes
        // a coast.
        var maneuverPick = coursePick.Maneuver switch
        {
            InterstellarManeuverKind.AimForStellarSoi =>
                (ManeuverStepKind.AimForStellarSoi, ManeuverPhase.AimForStellarSoi),
            InterstellarManeuverKind.ReturnToCourse =>
                (ManeuverStepKind.CorrectInterstellarCourse,
                    ManeuverPhase.ReturnToInterstellarCourse),
            InterstellarManeuverKind.Arriving =>
                (ManeuverStepKind.EnterStellarSoi,
                    ManeuverPhase.EnterStellarSoi),
            _ => (ManeuverStepKind.InterstellarCruise,
                ManeuverPhase.InterstellarCoast),
        };
        var targetStepKind = maneuverPick.Item1;
        var nextPhase = maneuverPick.Item2;
        // A departure solution is used only while still inside a system, and only if it was
        // computed for this vessel and this target system.
        var headingDeparture = sourceSystemDef != null
            && context.Navigation.StellarDeparture is { } stellarHeading
            && stellarHeading.ActiveVesselId == vessel.Id
            && stellarHeading.TargetSystemId == target.Id
                ? stellarHeading : null;
        // When leaving a system without a matching departure solution, the move stays Planning,
        // and the status becomes Planning further down.
        if (sourceSystemDef != null && headingDeparture == null)
            nextPhase = ManeuverPhase.Planning;

        // Course correction points along the correction vector when it is non-negligible (squared
        // length above 1e-12). An off-course departure uses the departure guidance for the current
        // velocity. Otherwise there is no direction.
        Vec2D? stellarDirection =
            nextPhase == ManeuverPhase.ReturnToInterstellarCourse
                && coursePick.CorrectionDeltaVMetresPerSecond.LengthSquared > 1e-12
                ? coursePick.CorrectionDeltaVMetresPerSecond.Normalized()
                : nextPhase == ManeuverPhase.AimForStellarSoi
                    && headingDeparture != null
                    && !headingDeparture.IsOnCourse
                        ? headingDeparture.GuidanceFor(vessel.State.Velocity)
                        : null;
        // The miss distance shown is the closest approach minus the target's stellar-SOI radius.
        string? phaseWarning = nextPhase == ManeuverPhase.ReturnToInterstellarCourse
            ? GarleZa.Loc.F<string>(
                "Current line misses the stellar SOI by {0}.",
                InterstellarReadout.FormatLightYears(
                    coursePick.ClosestApproachLightYears
                    - StellarSoiBoundary.RadiusLightYears(target)))
            : null;
        double? phaseDeltaV = nextPhase == ManeuverPhase.ReturnToInterstellarCourse
            ? coursePick.CorrectionDeltaVMetresPerSecond.Length : null;
        // Braking guidance applies only in interstellar flight with a readout available.
        if (state != null && InterstellarReadout.TryFor(world, vessel, out var currentReadout))
        {
            var brake = BrakingGuidance(
                world, vessel, currentReadout, target, position);
            // Braking replaces the direction and warning, except while returning to course when
            // braking is not yet due. Braking now also overrides the move itself.
            if (brake is { } braking
                && (braking.BrakingNow
                    || nextPhase != ManeuverPhase.ReturnToInterstellarCourse))
            {
                stellarDirection = braking.Direction;
                phaseWarning = braking.Warning;
                if (braking.BrakingNow)
                {
                    nextPhase = ManeuverPhase.BrakeForStar;
                    // Remaining delta-v while braking is the current speed minus the brake goal
                    // speed, floored at zero.
                    phaseDeltaV = Math.Max(0, currentReadout.Speed
                        - InterstellarFlightResolver.BrakeGoalSpeed(
                            InterstellarFlightResolver.MaximumProperAcceleration(vessel)));
                }
            }
        }

        var steps = new[] { new ManeuverStep(targetStepKind, target.Id, null) };
        var targetStatus = nextPhase == ManeuverPhase.Planning
            ? ManeuverPlanStatus.Planning
            : ManeuverPlanStatus.Ready;
        return new ManeuverPlan(
            activeVesselId: vessel.Id,
            finalBodyId: null,
            finalVesselId: null,
            destinationBody: null,
            steps: steps,
            phase: nextPhase,
            status: targetStatus,
            warning: phaseWarning,
            burnDirection: stellarDirection,
            objective: default,
            remainingDeltaV: phaseDeltaV,
            deltaVSource: null,
            tracksLiveDeltaV: false,
            null,
            target.Id,
            targetIntent.ObjectId,
            false);
    }

    /// <summary>
    /// Braking guidance toward the target star: whether to brake now, and
    /// the warning that tells the pilot when to.
    /// </summary>
    private static (Vec2D? Direction, string? Warning, bool BrakingNow)? BrakingGuidance(
        WorldState world, Vessel active, InterstellarReadout readout,
        StarSystemDef target, Vec2D positionLightYears)
    {
        // Returns null when there is no braking advice. Otherwise it returns a direction (null
        // when the pilot should only wait or coast), a warning, and whether to brake now.
        var maximumAcceleration =
            InterstellarFlightResolver.MaximumProperAcceleration(active);
        // "Frontier" means the readout says the vessel cannot arrive at its present speed.
        // Warnings then read "stop at the star" instead of "stop near the star".
        bool frontier = !readout.CanArrive;
        // A vessel that can arrive and is already at or below the brake goal speed needs no
        // braking advice.
        if (!frontier
            && readout.Speed <= InterstellarFlightResolver.BrakeGoalSpeed(maximumAcceleration))
            return null;
        // The negated comparison also catches NaN acceleration. With no thrust, only the frontier
        // case gets a warning, and it has no direction.
        if (!(maximumAcceleration > 0.0))
            return frontier
                ? (null, GarleZa.Loc.T(
                    "Too fast to stop at a star, and no thrust left to brake."), false)
                : null;

        // Retrograde is the reverse of proper velocity. A zero velocity has no retrograde, so the
        // direction is null.
        var retrograde = readout.ProperVelocity.LengthSquared > 0
            ? -readout.ProperVelocity.Normalized() : (Vec2D?)null;

        var toStar = target.PositionLightYears - positionLightYears;
        var towardStar = toStar.Normalized();
        // Dot product of proper velocity with the unit vector toward the star, i.e. the closing
        // speed. A positive value means the vessel approaches.
        var alongStar = readout.ProperVelocity.X * towardStar.X
                        + readout.ProperVelocity.Y * towardStar.Y;
        var distance = toStar.Length;
        var brakeStartLightYears =
            InterstellarFlightResolver.BrakeStartLightYears(
                target, readout.ProperVelocity, maximumAcceleration);
        // Distance still to fly before the brake point, converted from light-years with the same
        // factor used above. A value of zero or less means the brake point is reached or passed.
        var remainingMeters =
            (distance - brakeStartLightYears) * 9.4607304725808e15;
        var arrivalMarginLightYears = 0.01581250740982066;
        // Brake now when approaching and either the brake point is reached, or braking is already
        // under way and the distance left beyond the arrival margin is within EarlyBrakeReachShare
        // times the brake distance beyond it.
        if (alongStar > 0.0
            && (remainingMeters <= 0
                || (distance - arrivalMarginLightYears) <= EarlyBrakeReachShare * (brakeStartLightYears - arrivalMarginLightYears)
                    && InterstellarFlightResolver.IsBraking(world, active)))
        {
            return (retrograde, frontier
                ? GarleZa.Loc.T("Brake now to stop at the star.")
                : GarleZa.Loc.T("Brake now to stop near the star."),
                true);
        }
        // Braking that started earlier than needed is still reported as braking now. The warning
        // shows the ship time left to the brake point, computed as remaining metres divided by
        // closing speed.
        if (alongStar > 0.0 && InterstellarFlightResolver.IsBraking(world, active))
        {
            return (retrograde, GarleZa.Loc.F<string>(
                "Braking early: the brake point is {0} of ship time ahead.",
                InterstellarReadout.FormatDuration(remainingMeters / alongStar)), true);
        }
        // When receding from the star or not closing at all, only a vessel that cannot arrive gets
        // a warning, asking it to slow below a fixed speed.
        if (!(alongStar > 0.0))
        {
            var slowBelow = InterstellarReadout.FormatSpeed(1.49896229e7);
            return frontier
                ? (null, GarleZa.Loc.F<string>(
                    "Too fast to stop at a star: slow below {0} to arrive.", slowBelow), false)
                : null;
        }

        // Approaching but not yet at the brake point: the warning gives the countdown, and no
        // direction is offered.
        var eta = InterstellarReadout.FormatDuration(remainingMeters / alongStar);
        return ((Vec2D?)null, frontier
            ? GarleZa.Loc.F<string>("Too fast to stop at a star. Brake in {0} of ship time.", eta)
            : GarleZa.Loc.F<string>("Brake in {0} of ship time to stop near the star.", eta), false);
    }

    /// <summary>
    /// The step the vessel must take before it can leave its current body:
    /// leaving <i>from</i> the body always starts from an elliptic orbit
    /// comfortably above its surface.
    /// </summary>
    private static ManeuverStepKind? SourceOrbitPreparation(
        ManeuverSystem.Context context,
        Vessel active,
        KeplerianElements? conic)
    {
        // Surface, sleeping, degenerate-conic and in-atmosphere vessels must first establish an
        // orbit before any transfer.
        if (IsSurfaceOrDegenerate(context, active, conic)
            || NavigationTargetPolicy.IsInsideAtmosphere(active))
            return ManeuverStepKind.EstablishOrbit;
        // An elliptic orbit whose periapsis dips below the safe manoeuvre radius needs a capture
        // (periapsis raise) first. A hyperbolic or safe orbit needs no preparation.
        return conic != null && conic.IsElliptic
                              && conic.PeriapsisRadius < active.PrimaryBody.MinSafeManeuverRadius
            ? ManeuverStepKind.CaptureBody
            : null;
    }

    /// <summary>
    /// Convenience check against the world's own navigation state, used outside plan resolution.
    /// </summary>
    internal static bool RequiresDeparturePreparation(
        WorldState world, Vessel active, StellarDepartureSolution? burn) =>
        StellarDeparturePreparation(new ManeuverSystem.Context(
            world, active, world.Navigation), active, burn) != null;

    /// <summary>
    /// Source-orbit preparation before a stellar departure. An unsafe
    /// orbit needs none while the departure burn for this vessel and target
    /// is already under way and the vessel is climbing.
    /// </summary>
    private static ManeuverStepKind? StellarDeparturePreparation(
        ManeuverSystem.Context context,
        Vessel active,
        StellarDepartureSolution? burn)
    {
        var step = SourceOrbitPreparation(context, active, CurrentConic(context, active));
        // Only a CaptureBody requirement can be waived. It is dropped while a matching,
        // not-yet-on-course departure burn is firing now with engines on and the vessel climbing
        // (position·velocity positive). EstablishOrbit and null pass through unchanged.
        if (step != ManeuverStepKind.CaptureBody
            || burn == null
            || !burn.BurnNow
            || burn.IsOnCourse
            || burn.ActiveVesselId != active.Id
            || burn.TargetSystemId != context.Navigation.StellarTarget?.StarSystemId
            || !EnginesActive(active) || !(active.State.Position.Dot(active.State.Velocity) > 0.0))
            return step;
        return null;
    }

    private static List<ManeuverStep> BuildSteps(
        ManeuverSystem.Context context,
        Vessel active,
        CelestialBody destination,
        Vessel? targetVessel,
        bool surfaceTarget,
        IReadOnlyList<CelestialBody> waypoints)
    {
        // Steps are appended to the workspace's reused list, which PrepareSteps has already
        // cleared. Steps come from the pool, so identical steps are the same instances from call
        // to call.
        var work = context.Navigation.Workspace;
        var steps = work.Steps;
        var conic = CurrentConic(context, active);
        // Preparation at the source body matters only when the route actually leaves it, i.e.
        // there is at least one waypoint.
        if (waypoints.Count > 0)
        {
            var sourcePreparation = SourceOrbitPreparation(context, active, conic);
            bool sourceNeedsCapture = sourcePreparation == ManeuverStepKind.CaptureBody;
            if (sourcePreparation == ManeuverStepKind.EstablishOrbit)
            {
                steps.Add(work.Step(
                    ManeuverStepKind.EstablishOrbit,
                    active.PrimaryBody.Id));
            }
            else if (sourceNeedsCapture
                     || (conic != null && !conic.IsElliptic
                         && !MatchingDepartureInProgress(context, waypoints[0])))
            {
                // The source capture is skipped when the current orbit already carries the vessel
                // out of the SOI toward the first waypoint, or when the vessel reaches the heading
                // waypoint first.
                if (!LeavesSoiToward(context, active, conic, waypoints[0])
                    && !ArrivesFirst(context, active, waypoints, sourceNeedsCapture))
                {
                    steps.Add(work.Step(ManeuverStepKind.CaptureBody, active.PrimaryBody.Id));
                }
            }
        }

        // Each waypoint gets a transfer step. When the next waypoint is a child of this one, the
        // route is descending, so this body is captured before moving to its child. Example: from
        // planet A to moon M of planet P gives Transfer P, Capture P, Transfer M, then Capture M
        // below.
        for (var i = 0; i < waypoints.Count; i++)
        {
            steps.Add(work.Step(ManeuverStepKind.TransferToBody, waypoints[i].Id));
            if (i + 1 < waypoints.Count && waypoints[i + 1].Parent == waypoints[i])
                steps.Add(work.Step(ManeuverStepKind.CaptureBody, waypoints[i].Id));
        }

        // Arriving at another body always ends with capturing it, plus a rendezvous step when a
        // vessel is the target.
        if (active.PrimaryBody != destination)
        {
            steps.Add(work.Step(ManeuverStepKind.CaptureBody, destination.Id));
            AppendFinalStep(work, steps, destination, targetVessel, surfaceTarget);
            return steps;
        }

        // Suborbital also covers an orbital-vessel target while the active vessel is still inside
        // the atmosphere.
        bool suborbital = IsSurfaceOrDegenerate(context, active, conic)
                          || (targetVessel != null && !surfaceTarget
                              && NavigationTargetPolicy.IsInsideAtmosphere(active));
        // A landing surface counts only for a body target whose id is the destination, and only on
        // a body that is neither a black hole nor a barycenter.
        bool hasLandingSurface = targetVessel == null &&
                                 context.Navigation.TargetBodyId == destination.Id &&
                                 HasLandingSurface(destination);
        if (surfaceTarget && targetVessel != null)
        {
            // For a surface target on the same body, a hyperbolic pass with a safe periapsis is
            // captured before the surface rendezvous step.
            if (conic != null && !conic.IsElliptic
                && conic.PeriapsisRadius >= destination.MinSafeManeuverRadius)
            {
                steps.Add(work.Step(ManeuverStepKind.CaptureBody, destination.Id));
            }
            steps.Add(work.Step(ManeuverStepKind.SurfaceRendezvous, destination.Id,
                                targetVessel.Id));
            return steps;
        }

        // A suborbital vessel captures when it is heading to a landable body and otherwise
        // establishes an orbit. When not suborbital, the conic is known to be non-null and
        // drawable, so NeedsCapture can use it. A body target always ends with a capture.
        if (suborbital)
            steps.Add(work.Step(hasLandingSurface ? ManeuverStepKind.CaptureBody : ManeuverStepKind.EstablishOrbit,
                                destination.Id));
        else if (targetVessel == null || NeedsCapture(conic!, destination))
            steps.Add(work.Step(ManeuverStepKind.CaptureBody, destination.Id));

        if (targetVessel != null)
            steps.Add(work.Step(ManeuverStepKind.Rendezvous, destination.Id, targetVessel.Id));
        return steps;
    }

    /// <summary>
    /// Adds the closing rendezvous step for a vessel target. A body target needs nothing after its
    /// capture.
    /// </summary>
    private static void AppendFinalStep(
        ManeuverSystem.Workspace work,
        List<ManeuverStep> steps,
        CelestialBody destination,
        Vessel? targetVessel,
        bool surfaceTarget)
    {
        if (targetVessel == null)
            return;
        steps.Add(work.Step(
            surfaceTarget ? ManeuverStepKind.SurfaceRendezvous : ManeuverStepKind.Rendezvous,
            destination.Id, targetVessel.Id));
    }

    private static void ApplyGravityAssistRoute(ManeuverSystem.Context context, Vessel active, List<ManeuverStep> steps)
    {
        var proposal = context.Navigation.GravityAssistProposal;
        // The assist edits apply only while an assist stage is set, and only if the proposal
        // belongs to this vessel and leads to the current target body.
        if (!context.Navigation.GravityAssistStage.HasValue
            || proposal == null
            || proposal.ActiveVesselId != active.Id
            || proposal.FinalBodyId != context.Navigation.TargetBodyId)
            return;

        // Iterates backwards so RemoveAt does not shift the indices still to be visited. A flyby
        // body must not be captured.
        for (int i = steps.Count - 1; i >= 0; i--)
        {
            if (steps[i].Kind == ManeuverStepKind.CaptureBody && steps[i].BodyId == proposal.AssistBodyId)
                steps.RemoveAt(i);
        }

        // While waiting for the flyby encounter, an escape (non-elliptic) trajectory makes the
        // leading capture of the current primary pointless, so it is dropped.
        if (context.Navigation.GravityAssistStage == GravityAssistStage.AwaitingEncounter
            && steps.Count > 0
            && steps[0].Kind == ManeuverStepKind.CaptureBody
            && steps[0].BodyId == active.PrimaryBody.Id)
        {
            var conic = CurrentConic(context, active);
            if (conic != null && !conic.IsElliptic)
                steps.RemoveAt(0);
        }

        // The flyby goes right after a leading establish-orbit or capture step at the current
        // primary, and otherwise becomes the first step.
        int insertAt = steps.Count > 0
                       && steps[0].BodyId == active.PrimaryBody.Id
                       && steps[0].Kind is ManeuverStepKind.EstablishOrbit or ManeuverStepKind.CaptureBody
            ? 1 : 0;
        steps.Insert(insertAt, context.Navigation.Workspace.Step(ManeuverStepKind.FlybyBody, proposal.AssistBodyId));
    }

    private static ManeuverPlan DeepSpaceApproach(
        Vessel pilot, string targetId, Vec2D toTarget, Vec2D relative, ManeuverPlan? previous)
    {
        double maximumAcceleration = InterstellarFlightResolver.MaximumProperAcceleration(pilot);
        bool thrusting = VesselFuel.IsThrusting(pilot);
        // The burn counts as braking only when the vessel is thrusting along a direction that
        // reduces relative velocity.
        bool braking = thrusting && DeepSpaceRendezvous.Brakes(
            InterstellarFlightResolver.ThrustDirection(pilot), relative);
        var guidance = DeepSpaceRendezvous.Evaluate(toTarget, relative, maximumAcceleration, braking);
        // While thrusting, a previous intercept, brake or coast move toward the same target is
        // kept. Re-evaluating mid-burn could otherwise flip the move.
        if (thrusting && HeldDeepSpaceBurn(pilot, targetId, previous) is { } held)
        {
            // The desired change is either cancelling the relative velocity or reaching the
            // intercept velocity. The remaining delta-v is its projection on the held direction,
            // which turns negative once the burn overshoots. HeldDeepSpaceBurn only returns plans
            // with a direction, so Value is present.
            Vec2D wanted = held.NextMove == ManeuverPhase.BrakeForCraft
                ? -relative
                : DeepSpaceRendezvous.InterceptVelocity(toTarget, relative, maximumAcceleration) - relative;
            return new ManeuverPlan(
                activeVesselId: pilot.Id,
                finalBodyId: null,
                finalVesselId: targetId,
                destinationBody: null,
                steps: [new ManeuverStep(ManeuverStepKind.Rendezvous, pilot.PrimaryBody.Id, targetId)],
                phase: held.NextMove,
                status: ManeuverPlanStatus.Ready,
                warning: DeepSpaceWarning(guidance),
                burnDirection: held.BurnDirection,
                objective: default,
                remainingDeltaV: wanted.Dot(held.BurnDirection!.Value),
                deltaVSource: null,
                tracksLiveDeltaV: false,
                previous,
                null,
                null,
                false);
        }

        // Both Match and Brake are presented as BrakeForCraft. Any unlisted move, including
        // NoThrust, is shown as coasting.
        var phase = guidance.Move switch
        {
            DeepSpaceRendezvous.Move.Intercept => ManeuverPhase.InterceptCraft,
            DeepSpaceRendezvous.Move.Match or DeepSpaceRendezvous.Move.Brake => ManeuverPhase.BrakeForCraft,
            DeepSpaceRendezvous.Move.FinalApproach => ManeuverPhase.FinalApproach,
            _ => ManeuverPhase.CoastToCraft,
        };
        return new ManeuverPlan(
            activeVesselId: pilot.Id,
            finalBodyId: null,
            finalVesselId: targetId,
            destinationBody: null,
            steps: [new ManeuverStep(ManeuverStepKind.Rendezvous, pilot.PrimaryBody.Id, targetId)],
            phase: phase,
            status: ManeuverPlanStatus.Ready,
            warning: DeepSpaceWarning(guidance),
            burnDirection: guidance.BurnDirection,
            objective: default,
            remainingDeltaV: guidance.Move != DeepSpaceRendezvous.Move.NoThrust
                ? guidance.DeltaVMetresPerSecond : null,
            deltaVSource: null,
            tracksLiveDeltaV: false,
            null,
            null,
            null,
            false);
    }

    /// <summary>
    /// A held plan must have a burn direction, belong to the same pilot and target vessel, and be
    /// in one of the three deep-space moves.
    /// </summary>
    private static ManeuverPlan? HeldDeepSpaceBurn(Vessel pilot, string targetId, ManeuverPlan? previous)
    {
        if (previous is not { BurnDirection: not null }
            || previous.ActiveVesselId != pilot.Id
            || previous.FinalVesselId != targetId)
            return null;
        return previous.NextMove is ManeuverPhase.InterceptCraft
            or ManeuverPhase.BrakeForCraft
            or ManeuverPhase.CoastToCraft
            ? previous : null;
    }

    /// <summary>
    /// Only the no-thrust case gets a warning, and it reports the closest pass the coast will
    /// reach.
    /// </summary>
    private static string? DeepSpaceWarning(DeepSpaceRendezvous.Guidance guidance)
    {
        if (guidance.Move != DeepSpaceRendezvous.Move.NoThrust)
            return null;
        return GarleZa.Loc.F<string>(
            "No thrust left: you can only coast. Closest pass {0}.",
            InterstellarReadout.FormatDistanceMetres(guidance.ClosestApproachMetres));
    }

    private static bool HasLandingSurface(CelestialBody body) =>
        !body.IsBlackHole && !body.IsBarycenter;

    private static ManeuverPhase Classify(
        ManeuverSystem.Context context, Vessel active, Vessel? targetVessel, ManeuverStep? step)
    {
        if (step == null)
            return ManeuverPhase.Arrived;

        switch (step.Kind)
        {
            case ManeuverStepKind.EstablishOrbit:
                return ManeuverPhase.EstablishOrbit;
            case ManeuverStepKind.SurfaceRendezvous:
                return SurfacePhase(context, active);
            case ManeuverStepKind.CaptureBody:
            {
                // A capture is treated as a landing only for a body target with a landable surface
                // and no vessel target.
                bool landing = targetVessel == null
                               && context.Navigation.TargetBodyId == step.BodyId
                               && context.World.SolarSystem.TryById(step.BodyId) is { } landingBody
                               && HasLandingSurface(landingBody);
                var conic = CurrentConic(context, active);
                // Without a drawable conic, a landing starts by decelerating, and anything else
                // must first establish orbit.
                if (conic == null || !conic.IsDrawable)
                    return landing ? ManeuverPhase.Decelerate : ManeuverPhase.EstablishOrbit;
                // A landing whose periapsis is already below the body's surface radius only needs
                // to keep decelerating.
                if (landing && conic.PeriapsisRadius < active.PrimaryBody.Radius)
                    return ManeuverPhase.Decelerate;
                // A hyperbolic pass that is falling toward a periapsis below the safe radius is
                // corrected before any capture burn.
                if (!conic.IsElliptic && FallingIntoSurface(active, conic))
                    return ManeuverPhase.CorrectApproach;
                // An elliptic orbit with an unsafe periapsis is stabilized first, unless the
                // vessel is landing anyway.
                if (conic.IsElliptic && !landing
                    && conic.PeriapsisRadius < active.PrimaryBody.MinSafeManeuverRadius)
                    return ManeuverPhase.StabilizeOrbit;
                // A protected capture burn for this body keeps the move it already had, so the
                // readout does not switch between EnterOrbit and TightenOrbit mid-burn.
                if (ProtectedCapture(context) is { } protectedCapture
                    && protectedCapture.Step.BodyId == step.BodyId)
                    return protectedCapture.Phase;
                // A hyperbolic orbit, or an ellipse whose apoapsis reaches the SOI boundary, needs
                // EnterOrbit. A bound orbit inside the SOI is tightened.
                return !conic.IsElliptic || LeavesBeforeApoapsis(conic, active.PrimaryBody)
                    ? ManeuverPhase.EnterOrbit
                    : ManeuverPhase.TightenOrbit;
            }
            case ManeuverStepKind.TransferToBody:
            case ManeuverStepKind.FlybyBody:
            {
                // A flyby step follows assist logic only while the assist is waiting for or inside
                // its encounter.
                bool assist = step.Kind == ManeuverStepKind.FlybyBody
                              && context.Navigation.GravityAssistStage
                                  is GravityAssistStage.AwaitingEncounter or GravityAssistStage.InsideFlyby;
                if (assist)
                {
                    // Inside the flyby body's SOI, a pass headed below the safe radius overrides
                    // the assist moves.
                    if (step.BodyId == active.PrimaryBody.Id
                        && CurrentConic(context, active) is { IsDrawable: true } approach
                        && FallingIntoSurface(active, approach))
                        return ManeuverPhase.CorrectApproach;
                    // The periapsis burn is shown only inside the flyby and only when the matching
                    // transfer has an intercept marker. Otherwise the vessel coasts.
                    return context.Navigation.GravityAssistStage == GravityAssistStage.InsideFlyby
                           && MatchingTransfer(context.Navigation.Transfer, step)?.BodyIntercept != null
                        ? ManeuverPhase.GravityAssistPeriapsisBurn
                        : ManeuverPhase.GravityAssistCoast;
                }

                // Orbit-direction matching against a small moon's orbit comes before any transfer
                // move.
                if (OrbitDirectionMove(context, active, targetVessel, step) is { } directionMove)
                    return directionMove;
                var fresh = ClassifyTransfer(MatchingTransfer(context.Navigation.Transfer, step));
                // An Encounter reading is turned back into TransferBurn while the engines run and
                // the tracked live residual still exceeds the flown tolerance.
                if (fresh == ManeuverPhase.Encounter && BurnStillOwed(context, active, step))
                    fresh = ManeuverPhase.TransferBurn;
                var held = HoldTransferMoveDuringBurn(context, active, step, fresh);
                // An unroutable transfer is still usable when the current conic leaves the
                // primary's SOI toward the waypoint.
                if (held == ManeuverPhase.NoRoute
                    && context.World.SolarSystem.TryById(step.BodyId) is { } waypoint
                    && LeavesSoiToward(context, active, CurrentConic(context, active), waypoint))
                    return ManeuverPhase.LeaveSoi;
                return held;
            }
            case ManeuverStepKind.Rendezvous:
            {
                var transfer = MatchingTransfer(context.Navigation.Transfer, step);
                // Close and slow relative to a target vessel on the same primary switches to final
                // approach, whatever the transfer says.
                if (targetVessel != null
                    && targetVessel.PrimaryBody == active.PrimaryBody
                    && ReadyForFinalApproach(active, targetVessel))
                    return ManeuverPhase.FinalApproach;
                // While the stored plan is on a rendezvous step and its transfer marker is
                // protected, the transfer's own classification wins over direction matching.
                if (context.Navigation.ManeuverPlan?.ActiveStep?.Kind == ManeuverStepKind.Rendezvous
                    && TransferPlanner.IsManeuverMarkerProtected(transfer, context.World.EvalTime, EnginesActive(active)))
                    return ClassifyTransfer(transfer);
                if (targetVessel != null
                    && OrbitDirectionMove(context, active, targetVessel, step) is { } rendezvousDirection)
                    return rendezvousDirection;
                if (transfer?.VelocityMatch != null)
                    return ManeuverPhase.MatchVelocity;
                return HoldTransferMoveDuringBurn(context, active, step, ClassifyTransfer(transfer));
            }
            default:
                return ManeuverPhase.NoRoute;
        }
    }

    /// <summary>
    /// Sleeping or stationary vessels traverse the surface. A safe elliptic orbit must deorbit.
    /// Anything else is already on an approach.
    /// </summary>
    private static ManeuverPhase SurfacePhase(ManeuverSystem.Context context, Vessel active)
    {
        if (active.Sleeping || NavigationTargetPolicy.IsStationaryOnSurface(context.World, active))
            return ManeuverPhase.SurfaceTraverse;
        var conic = CurrentConic(context, active);
        if (conic != null && conic.IsElliptic
            && conic.PeriapsisRadius >= active.PrimaryBody.MinSafeManeuverRadius)
            return ManeuverPhase.Deorbit;
        return ManeuverPhase.SurfaceApproach;
    }

    /// <summary>
    /// Both range and relative speed must be finite and within limits. Example: 8 km away at 20 m/s
    /// qualifies. At 12 km, or at 30 m/s, it does not.
    /// </summary>
    private static bool ReadyForFinalApproach(Vessel active, Vessel target)
    {
        double range = (target.State.Position - active.State.Position).Length;
        if (!double.IsFinite(range) || range > FinalApproachDistanceMetres)
            return false;
        double relativeSpeed = (target.State.Velocity - active.State.Velocity).Length;
        return double.IsFinite(relativeSpeed) && relativeSpeed <= FinalApproachMaxRelativeSpeedMetresPerSecond;
    }

    /// <summary>
    /// While the engines burn, a transfer that momentarily reads as planning
    /// or unroutable keeps the move the same step already had.
    /// </summary>
    private static ManeuverPhase HoldTransferMoveDuringBurn(
        ManeuverSystem.Context context, Vessel active, ManeuverStep step, ManeuverPhase fresh)
    {
        // Only Planning or NoRoute readings are candidates for holding. Any definite fresh move
        // passes straight through.
        if (fresh is not (ManeuverPhase.Planning or ManeuverPhase.NoRoute))
            return fresh;
        if (!EnginesActive(active))
            return fresh;
        var activeStep = context.Navigation.ManeuverPlan?.ActiveStep;
        if (activeStep == null)
            return fresh;
        // The stored plan's active step must be the same kind, body and target vessel as this
        // step. Otherwise the fresh reading stands.
        if (activeStep.Kind != step.Kind
            || activeStep.BodyId != step.BodyId
            || activeStep.TargetVesselId != step.TargetVesselId)
            return fresh;
        // Only the transfer-family moves are carried over. A previous move such as EnterOrbit is
        // not resurrected.
        var previous = context.Navigation.ManeuverPlan!.NextMove;
        return previous is ManeuverPhase.TransferBurn
            or ManeuverPhase.Encounter
            or ManeuverPhase.MatchVelocity
            or ManeuverPhase.ClosestPass
            or ManeuverPhase.LeaveSoi
            ? previous : fresh;
    }

    /// <summary>
    /// True only while the engines run on a protected marker the previous plan tracked live, and
    /// that marker's residual is still above the flown tolerance.
    /// </summary>
    private static bool BurnStillOwed(ManeuverSystem.Context context, Vessel active, ManeuverStep step)
    {
        if (!EnginesActive(active))
            return false;
        var transfer = MatchingTransfer(context.Navigation.Transfer, step);
        var marker = transfer?.BodyIntercept;
        if (marker == null || !marker.Objective.HasValue)
            return false;
        var previous = PreviousPlanFor(context, active, step);
        if (previous is not { TracksLiveDeltaV: true }
            || !ReferenceEquals(previous.DeltaVSource, marker)
            || !TransferPlanner.IsManeuverMarkerProtected(transfer, context.World.EvalTime, true))
            return false;
        return LiveResidual(context.World, active, marker.Objective) is { } residual
               && Math.Abs(residual) > BurnFlownToleranceMps;
    }

    /// <summary>
    /// Precedence runs: no transfer, unreachable, velocity match, encounter inside the SOI,
    /// intercept burn, rendezvous passes. A transfer with none of these is NoRoute.
    /// </summary>
    private static ManeuverPhase ClassifyTransfer(TransferSolution? transfer)
    {
        if (transfer == null)
            return ManeuverPhase.Planning;
        if (transfer.Kind == TransferKind.Unreachable)
            return ManeuverPhase.NoRoute;
        if (transfer.VelocityMatch != null)
            return ManeuverPhase.MatchVelocity;
        if (transfer.Encounter is { InSoi: true })
            return ManeuverPhase.Encounter;
        if (transfer.BodyIntercept != null)
            return ManeuverPhase.TransferBurn;
        if (transfer.RendezvousPasses is { Count: > 0 })
            return ManeuverPhase.ClosestPass;
        return ManeuverPhase.NoRoute;
    }

    /// <summary>
    /// A transfer applies to a rendezvous step only when its target vessel matches. It applies to a
    /// transfer or flyby step only when it targets that body and no vessel. Other step kinds never
    /// use it.
    /// </summary>
    private static TransferSolution? MatchingTransfer(TransferSolution? transfer, ManeuverStep? step)
    {
        if (transfer == null || step == null)
            return null;
        if (step.Kind == ManeuverStepKind.Rendezvous)
            return transfer.TargetVesselId == step.TargetVesselId ? transfer : null;
        if (step.Kind is ManeuverStepKind.TransferToBody or ManeuverStepKind.FlybyBody)
        {
            return transfer.TargetVesselId == null && transfer.TargetBodyId == step.BodyId
                ? transfer : null;
        }
        return null;
    }

    private static Vec2D? BurnDirection(
        ManeuverSystem.Context context,
        Vessel active,
        ManeuverStep? step,
        ManeuverPhase phase,
        TransferSolution? transfer,
        double? remainingDeltaV)
    {
        // Final approach is flown without a suggested direction, and an empty route has nothing to
        // burn.
        if (step == null || phase == ManeuverPhase.FinalApproach)
            return null;

        // The approach correction is the minimum delta-v vector that lifts periapsis to the lift
        // goal. It is suppressed when the vessel is nearly at rest or when the correction is below
        // the completion tolerance.
        if (phase == ManeuverPhase.CorrectApproach)
        {
            if (active.State.Velocity.Length < MinBurnSpeed)
                return null;
            return LiftingDeltaV(active, context.World.EffectiveMu(active.PrimaryBody)) is { } lift
                   && lift.Length >= BurnCompletionToleranceMps
                ? lift : null;
        }

        // The pattern binds as "phase is (A or B)". The direction is the tangent for the target
        // orbit's sense at the vessel's current radius.
        if (phase is ManeuverPhase.MatchOrbitDirection or ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch
            && TryTargetOrbitDirection(context, active, step, out var prograde))
            return TargetTangent(active.State.Position, prograde);

        if (phase == ManeuverPhase.MatchVelocity
            && step.Kind == ManeuverStepKind.Rendezvous
            && transfer?.VelocityMatch != null
            && step.TargetVesselId != null
            && context.World.ById(step.TargetVesselId) is { } matchTarget
            && matchTarget.PrimaryBody == active.PrimaryBody)
        {
            // The match burn is the full rendezvous vector. Below 0.05 of residual it is treated
            // as done and no direction is given.
            Vec2D burn = RendezvousGuidance.BurnVector(
                active.State.Position, active.State.Velocity,
                matchTarget.State.Position, matchTarget.State.Velocity);
            return burn.Length < BurnCompletionToleranceMps ? null : burn;
        }

        if (phase is ManeuverPhase.TransferBurn or ManeuverPhase.GravityAssistPeriapsisBurn)
            return TransferBurnDirection(context, active, step, transfer, remainingDeltaV);

        // The expression groups as "capture OR (surface rendezvous AND (Deorbit or
        // SurfaceApproach))". All capture moves start from the velocity axis, and
        // surface-rendezvous moves do so only in those two moves.
        bool alongVelocity = step.Kind == ManeuverStepKind.CaptureBody
                             || step.Kind == ManeuverStepKind.SurfaceRendezvous
                             && phase is ManeuverPhase.Deorbit or ManeuverPhase.SurfaceApproach;
        if (!alongVelocity)
            return null;

        Vec2D velocity = active.State.Velocity;
        if (velocity.Length < MinBurnSpeed)
            return null;
        // While stabilizing, a climbing vessel burns prograde. A falling one gets the stabilizing
        // correction vector, unless it is below tolerance.
        if (phase == ManeuverPhase.StabilizeOrbit)
        {
            if (!FallingTowardPeriapsis(active))
                return velocity;
            return StabilizingDeltaV(active, CurrentConic(context, active),
                       context.World.EffectiveMu(active.PrimaryBody)) is { } stabilizing
                   && stabilizing.Length >= BurnCompletionToleranceMps
                ? stabilizing : null;
        }
        if (phase == ManeuverPhase.Decelerate)
            return null;
        var conic = CurrentConic(context, active);
        // Other capture moves burn retrograde, and only when the periapsis clears the surface.
        // With no conic, or a periapsis below the radius, there is no direction.
        if (conic == null || conic.PeriapsisRadius < active.PrimaryBody.Radius)
            return null;
        return -velocity;
    }

    private static Vec2D? TransferBurnDirection(
        ManeuverSystem.Context context,
        Vessel active,
        ManeuverStep step,
        TransferSolution? transfer,
        double? remainingDeltaV)
    {
        Vec2D velocity = active.State.Velocity;
        if (velocity.Length < MinBurnSpeed)
            return null;

        var marker = transfer?.BodyIntercept;
        // The live residual takes priority, with the marker's planned delta-v as the fallback. Its
        // sign picks the side: a residual of -3.2 gives retrograde, 3.2 gives prograde, and 0.03
        // gives no direction.
        double? deltaV = remainingDeltaV is { } remaining && double.IsFinite(remaining)
            ? remaining
            : marker?.BurnDeltaV;
        if (deltaV is { } signed && double.IsFinite(signed))
        {
            if (Math.Abs(signed) < BurnCompletionToleranceMps)
                return null;
            return signed > 0.0 ? velocity : -velocity;
        }

        // Without a finite delta-v, the marker geometry decides. Burning below the encounter
        // radius means raising the orbit, so prograde. This applies to rendezvous and to transfers
        // to a child of the current primary. Other marker cases default to prograde.
        if (marker != null)
        {
            bool prograde = true;
            if (step.Kind == ManeuverStepKind.Rendezvous)
            {
                prograde = marker.BurnPosition.Length < marker.EncounterPosition.Length;
            }
            else if (step.Kind is ManeuverStepKind.TransferToBody or ManeuverStepKind.FlybyBody
                     && context.World.SolarSystem.TryById(step.BodyId)?.Parent == active.PrimaryBody)
            {
                prograde = marker.BurnPosition.Length < marker.EncounterPosition.Length;
            }
            return prograde ? velocity : -velocity;
        }

        // With no marker at all, a burn already under way for the same operation stays on
        // whichever velocity side its previous direction pointed.
        if (EnginesActive(active)
            && context.Navigation.ManeuverPlan is
                { NextMove: ManeuverPhase.TransferBurn, ActiveStep: { } activeStep, BurnDirection: { } previousDirection } plan
            && plan.ActiveVesselId == active.Id
            && SameRouteOperation(activeStep, step))
        {
            return previousDirection.Dot(velocity) >= 0.0 ? velocity : -velocity;
        }
        return null;
    }

    private static void PreserveProtectedCapture(ManeuverSystem.Context context, List<ManeuverStep> steps)
    {
        if (ProtectedCapture(context) is not { } captured)
            return;
        int index = FindStep(steps, ManeuverStepKind.CaptureBody, captured.Step.BodyId);
        // A protected capture found later in the list becomes the first step by trimming the steps
        // ahead of it. If it is missing, it is reinserted at the front. At index 0 nothing
        // changes.
        if (index > 0)
        {
            steps.RemoveRange(0, index);
            return;
        }
        if (index < 0)
            steps.Insert(0, captured.Step);
    }

    private static (ManeuverStep Step, ManeuverPhase Phase)? ProtectedCapture(ManeuverSystem.Context context)
    {
        var plan = context.Navigation.ManeuverPlan;
        var activeStep = plan?.ActiveStep;
        // A capture is protected only while the stored plan is entering or tightening orbit on a
        // capture step, and a capture burn marker exists.
        if (activeStep is not { Kind: ManeuverStepKind.CaptureBody }
            || plan!.NextMove is not (ManeuverPhase.EnterOrbit or ManeuverPhase.TightenOrbit)
            || context.Navigation.CaptureBurnMarker is not { } marker)
            return null;
        var pilot = context.Pilot!;
        // The marker must name the same body, match the current pilot, primary and targets, and
        // still be protected at this time with the current engine state.
        if (activeStep.BodyId != marker.BodyId
            || !marker.MatchesContext(pilot.Id, pilot.PrimaryBody.Id,
                context.Navigation.TargetBodyId, context.Navigation.TargetVesselId)
            || !marker.IsProtected(context.World.EvalTime, EnginesActive(pilot)))
            return null;
        return (activeStep, plan.NextMove);
    }

    private static void PreserveProtectedRendezvous(ManeuverSystem.Context context, List<ManeuverStep> steps)
    {
        var activeStep = context.Navigation.ManeuverPlan?.ActiveStep;
        // Applies only while the stored plan is on a rendezvous step whose target the current
        // transfer still targets, and the transfer's marker is protected.
        if (activeStep == null
            || activeStep.Kind != ManeuverStepKind.Rendezvous
            || activeStep.TargetVesselId == null
            || context.Navigation.Transfer?.TargetVesselId != activeStep.TargetVesselId
            || !TransferPlanner.IsManeuverMarkerProtected(
                context.Navigation.Transfer, context.World.EvalTime, EnginesActive(context.Pilot!)))
            return;

        int index = -1;
        for (int i = 0; i < steps.Count; i++)
        {
            if (steps[i].Kind == ManeuverStepKind.Rendezvous && steps[i].TargetVesselId == activeStep.TargetVesselId)
            {
                index = i;
                break;
            }
        }
        // Steps before the protected rendezvous are trimmed away. If the rendezvous step is
        // absent, the list is left unchanged.
        if (index > 0)
            steps.RemoveRange(0, index);
    }

    private static ManeuverPhase? OrbitDirectionMove(
        ManeuverSystem.Context context, Vessel active, Vessel? targetVessel, ManeuverStep step)
    {
        if (!TryTargetOrbitDirection(context, active, step, out var prograde, targetVessel))
            return null;
        if (TargetTangent(active.State.Position, prograde) is not { } tangent)
            return null;
        // Speed along the tangent of the target orbit's sense. Positive means the vessel already
        // circles the same way as the target.
        double along = active.State.Velocity.Dot(tangent);
        var plan = context.Navigation.ManeuverPlan;
        // A direction change already in progress for the same vessel and same step operation is
        // continued rather than re-judged from the orbit.
        bool continuing = plan?.ActiveVesselId == active.Id
                          && plan.NextMove is ManeuverPhase.MatchOrbitDirection
                              or ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch
                              or ManeuverPhase.CutEngineAfterDirectionMatch
                              or ManeuverPhase.CutEngineForDirectionEscape
                          && plan.ActiveStep is { } activeStep
                          && SameRouteOperation(activeStep, step);
        if (continuing)
        {
            // While thrusting, the match continues until the along-tangent speed exceeds
            // MinBurnSpeed. After that, an escape conic or a safe bound orbit calls for cutting
            // the engine, and anything else must restore a safe orbit.
            if (EnginesActive(active))
            {
                if (along <= MinBurnSpeed)
                    return ManeuverPhase.MatchOrbitDirection;
                var conic = CurrentConic(context, active);
                if (conic is { IsDrawable: true, IsElliptic: false })
                    return ManeuverPhase.CutEngineForDirectionEscape;
                return conic is { IsDrawable: true, IsElliptic: true } && !NeedsCapture(conic, active.PrimaryBody)
                    ? ManeuverPhase.CutEngineAfterDirectionMatch
                    : ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch;
            }
            // With the engines off, an unfinished reversal stays in matching. A finished one
            // returns null so normal classification resumes.
            return along <= MinBurnSpeed ? ManeuverPhase.MatchOrbitDirection : null;
        }

        var current = CurrentConic(context, active);
        if (current == null || !current.IsElliptic || !current.IsDrawable)
            return null;
        // A new match starts only from a drawable ellipse that circles opposite to the target
        // orbit.
        return current.Prograde == prograde ? null : ManeuverPhase.MatchOrbitDirection;
    }

    private static void PreserveDirectionChangeThroughZero(
        ManeuverSystem.Context context, Vessel active, Vessel? targetVessel, List<ManeuverStep> steps)
    {
        // Runs only while the stored plan is in one of the four direction-change moves for this
        // vessel.
        if (context.Navigation.ManeuverPlan?.NextMove is not (ManeuverPhase.MatchOrbitDirection
            or ManeuverPhase.RestoreSafeOrbitAfterDirectionMatch
            or ManeuverPhase.CutEngineAfterDirectionMatch
            or ManeuverPhase.CutEngineForDirectionEscape))
            return;
        var plan = context.Navigation.ManeuverPlan!;
        if (plan.ActiveVesselId != active.Id)
            return;
        var activeStep = plan.ActiveStep;
        if (activeStep == null)
            return;
        int index = FindStep(steps, activeStep.Kind, activeStep.BodyId, activeStep.TargetVesselId);
        // The direction step must still be in the list and not already first. Otherwise there is
        // nothing to keep.
        if (index <= 0)
            return;
        if (!TryTargetOrbitDirection(context, active, steps[index], out var prograde, targetVessel))
            return;
        if (TargetTangent(active.State.Position, prograde) is not { } tangent)
            return;
        // Leading steps are trimmed, keeping the direction step first, while thrusting or while
        // the tangent speed has not yet passed MinBurnSpeed. That covers the point where the speed
        // goes through zero.
        if (EnginesActive(active) || active.State.Velocity.Dot(tangent) <= MinBurnSpeed)
            steps.RemoveRange(0, index);
    }

    private static Vec2D? TargetTangent(Vec2D position, bool prograde)
    {
        // Rotates the unit radial by +90° for prograde and -90° otherwise. Example: radial (1, 0)
        // gives (0, 1) prograde and (0, -1) retrograde. A zero-length radial gives null.
        var radial = position.Normalized();
        if (radial.Length == 0.0)
            return null;
        return prograde ? new Vec2D(-radial.Y, radial.X) : new Vec2D(radial.Y, -radial.X);
    }

    internal static bool EnginesActive(Vessel vessel) => VesselFuel.IsThrusting(vessel);

    /// <summary>
    /// Whether a burn the plan did not call for leaves the current plan in
    /// place instead of re-resolving it.
    /// </summary>
    internal static bool HoldsThroughOffPlanBurn(WorldState world, Vessel active, PilotNavigationState navigation)
    {
        // Only an in-system vessel with its engines firing can hold a plan through a burn.
        if (!EnginesActive(active) || world.Galaxy.IsInterstellar(active.Id))
            return false;
        var plan = navigation.ManeuverPlan;
        if (plan == null || plan.ActiveVesselId != active.Id)
            return false;

        // Once held, the plan stays held as long as the body, vessel and stellar targets are
        // unchanged.
        if (plan.HeldThroughBurn)
        {
            return plan.FinalBodyId == navigation.TargetBodyId
                   && plan.FinalVesselId == navigation.TargetVesselId
                   && plan.FinalStarSystemId == navigation.StellarTarget?.StarSystemId;
        }

        var stellarTarget = navigation.StellarTarget;
        if (stellarTarget is not null)
        {
            // With a stellar target, only an off-course departure whose burn is not yet due is
            // held. The hold lasts until the early-burn lead before the departure burn time.
            if (plan.NextMove == ManeuverPhase.AimForStellarSoi
                && navigation.StellarDeparture is { } departure
                && !departure.IsOnCourse
                && !departure.BurnNow
                && departure.ActiveVesselId == active.Id
                && departure.TargetSystemId == stellarTarget.StarSystemId)
            {
                return world.EvalTime < departure.BurnTime - EarlyBurnLeadSeconds(
                    world, active, departure.ProtectionSeconds, departure.DeltaVMetresPerSecond);
            }
            return false;
        }

        // No hold without a target, with a Lagrange target or destination, or when the plan was
        // made for different targets.
        if ((navigation.TargetBodyId == null && navigation.TargetVesselId == null)
            || navigation.LagrangeTarget != null
            || NavDestination.For(world, navigation, active).HasValue
            || plan.FinalBodyId != navigation.TargetBodyId
            || plan.FinalVesselId != navigation.TargetVesselId)
            return false;

        var transfer = navigation.Transfer;
        // A transfer planned around a different parent body means the vessel has changed frames,
        // so the plan is rebuilt.
        if (transfer != null && transfer.SharedParentId != active.PrimaryBody.Id)
            return false;
        double now = world.EvalTime;
        // Thrust during a protected marker is the planned burn itself, not an off-plan one, so the
        // plan is re-resolved.
        if (TransferPlanner.IsManeuverMarkerProtected(navigation.Transfer, now, true))
            return false;

        switch (plan.NextMove)
        {
            // Coasting and unroutable moves always hold while the engines fire.
            case ManeuverPhase.Encounter:
            case ManeuverPhase.GravityAssistCoast:
            case ManeuverPhase.NoRoute:
            case ManeuverPhase.LeaveSoi:
                return true;
            case ManeuverPhase.TransferBurn:
            {
                var marker = plan.DeltaVSource;
                if (marker == null)
                    return false;
                // The protection window comes from the transfer when its marker is the plan's
                // source, and is 3600 seconds otherwise.
                double window = navigation.Transfer != null
                                && ReferenceEquals(navigation.Transfer.BodyIntercept, marker)
                    ? navigation.Transfer.ManeuverProtectionSeconds
                    : 3600.0;
                return now < marker.BurnTime - EarlyBurnLeadSeconds(
                    world, active, window, plan.RemainingDeltaV ?? marker.BurnDeltaV);
            }
            case ManeuverPhase.MatchVelocity:
            {
                var matchTransfer = navigation.Transfer;
                if (matchTransfer?.VelocityMatch is not { } match)
                    return false;
                // A velocity match holds until the lead time before the encounter. Delta-v falls
                // back to the match vector's length.
                return now < match.EncounterTime - EarlyBurnLeadSeconds(
                    world, active, matchTransfer.ManeuverProtectionSeconds,
                    plan.RemainingDeltaV ?? RendezvousGuidance.BurnVector(match).Length);
            }
            case ManeuverPhase.EnterOrbit:
            case ManeuverPhase.TightenOrbit:
            {
                var captureMarker = navigation.CaptureBurnMarker;
                // A capture move holds only with a capture marker, and only before its burn time
                // minus the lead.
                return captureMarker != null
                       && now < captureMarker.BurnTime - EarlyBurnLeadSeconds(
                           world, active, captureMarker.ProtectionSeconds, plan.RemainingDeltaV);
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// The lead is the larger of the protection window and the burn duration plus 60 s. Example:
    /// window 60 s with a 120 s burn gives max(60, 180) = 180 s.
    /// </summary>
    internal static double EarlyBurnLeadSeconds(WorldState world, Vessel active, double windowSeconds, double? deltaV) =>
        Math.Max(windowSeconds, BurnSeconds(world, active, deltaV) + EarlyBurnMarginSeconds);

    /// <summary>
    /// Burn time is |Δv| · mass / thrust, with thrust scaled by the master throttle and ambient
    /// air. Example: 100 m/s at 10 000 kg and 50 000 N gives 20 s. An unknown delta-v, no thrust or
    /// no mass gives 0.
    /// </summary>
    private static double BurnSeconds(WorldState world, Vessel active, double? deltaV)
    {
        if (deltaV is not { } burn || !double.IsFinite(burn))
            return 0.0;
        double thrust = VesselFuel.MasterThrottle(active.State)
                        * VesselFuel.EffectiveThrust(active, AmbientAir.At(active.PrimaryBody, active.State.Position));
        double mass = VesselFuel.LiveMass(active);
        if (!(thrust > 0.0) || !(mass > 0.0))
            return 0.0;
        return Math.Abs(burn) * mass / thrust;
    }

    private static bool TryTargetOrbitDirection(
        ManeuverSystem.Context context,
        Vessel active,
        ManeuverStep step,
        out bool prograde,
        Vessel? knownTargetVessel = null)
    {
        prograde = false;
        if (step.Kind == ManeuverStepKind.Rendezvous)
        {
            // Reuses the already-resolved target vessel when its id matches, and avoids a lookup
            // otherwise.
            var target = knownTargetVessel?.Id == step.TargetVesselId
                ? knownTargetVessel
                : step.TargetVesselId == null ? null : context.World.ById(step.TargetVesselId);
            if (target == null || target.PrimaryBody != active.PrimaryBody)
                return false;
            var targetConic = CurrentConic(context, target);
            if (targetConic == null || !targetConic.IsElliptic || !targetConic.IsDrawable)
                return false;
            prograde = targetConic.Prograde;
            return true;
        }

        if (step.Kind is not (ManeuverStepKind.TransferToBody or ManeuverStepKind.FlybyBody))
            return false;
        var body = context.World.SolarSystem.TryById(step.BodyId);
        var orbit = body?.Orbit;
        // Body steps need direction matching only for children of the current primary with a
        // drawable elliptic orbit and a relatively small SOI.
        if (body == null
            || body.Parent != active.PrimaryBody
            || orbit == null
            || !orbit.IsElliptic
            || !orbit.IsDrawable
            || !RequiresOrbitDirectionMatch(context, body))
            return false;
        prograde = orbit.Prograde;
        return true;
    }

    private static bool RequiresOrbitDirectionMatch(ManeuverSystem.Context context, CelestialBody body)
    {
        var reference = context.World.SolarSystem.TryById(DirectionMatchReferenceBodyId);
        if (reference == null
            || !TryRelativeSoiSize(reference, out var referenceSize)
            || !TryRelativeSoiSize(body, out var bodySize))
            return false;
        // A body whose SOI-to-radius ratio is at or below the reference body's must have its orbit
        // sense matched. If either ratio is unavailable, no match is required.
        return bodySize <= referenceSize;
    }

    private static bool TryRelativeSoiSize(CelestialBody body, out double relativeSize)
    {
        relativeSize = 0.0;
        // Non-finite or non-positive SOI or radius makes the ratio meaningless, so the body is
        // excluded.
        if (!double.IsFinite(body.SoiRadius) || body.SoiRadius <= 0.0
            || !double.IsFinite(body.Radius) || body.Radius <= 0.0)
            return false;
        relativeSize = body.SoiRadius / body.Radius;
        return double.IsFinite(relativeSize);
    }

    private static bool SameRouteOperation(ManeuverStep first, ManeuverStep second) =>
        first.Kind == second.Kind
        && first.BodyId == second.BodyId
        && first.TargetVesselId == second.TargetVesselId;

    /// <summary>
    /// On-rails elements are trusted only when their parent and gravitational parameter agree with
    /// the current primary. Otherwise the conic comes from the cache using the current effective
    /// mu.
    /// </summary>
    private static KeplerianElements? CurrentConic(ManeuverSystem.Context context, Vessel vessel)
    {
        if (vessel.Rails != null
            && vessel.Rails.Parent == vessel.PrimaryBody
            && vessel.Rails.Elements.Mu == context.World.EffectiveMu(vessel.PrimaryBody))
            return vessel.Rails.Elements;
        return VesselConicCache.Read(vessel, context.World.EffectiveMu(vessel.PrimaryBody));
    }

    private static bool IsSurfaceOrDegenerate(ManeuverSystem.Context context, Vessel active, KeplerianElements? conic) =>
        active.Sleeping
        || NavigationTargetPolicy.IsStationaryOnSurface(context.World, active)
        || conic == null
        || !conic.IsDrawable;

    /// <summary>
    /// Capture is needed for a hyperbolic orbit, an unsafe periapsis, or an apoapsis reaching the
    /// SOI boundary.
    /// </summary>
    private static bool NeedsCapture(KeplerianElements conic, CelestialBody destination) =>
        !conic.IsElliptic
        || conic.PeriapsisRadius < destination.MinSafeManeuverRadius
        || LeavesBeforeApoapsis(conic, destination);

    /// <summary>
    /// Only a finite, positive SOI can be reached. Example: SOI 50 000 km and apoapsis 55 000 km
    /// means the orbit leaves before apoapsis.
    /// </summary>
    private static bool LeavesBeforeApoapsis(KeplerianElements conic, CelestialBody primary) =>
        double.IsFinite(primary.SoiRadius)
        && primary.SoiRadius > 0.0
        && conic.ApoapsisRadius >= primary.SoiRadius;

    private static bool LeavesSoiToward(
        ManeuverSystem.Context context, Vessel active, KeplerianElements? conic, CelestialBody waypoint)
    {
        var primary = active.PrimaryBody;
        // Leaving the SOI toward a waypoint requires several conditions. The primary must have a
        // parent, and the waypoint must lie outside the current primary. The orbit must reach the
        // SOI boundary. The vessel must be flying rather than resting or degenerate, and must not
        // be falling into the surface.
        return conic != null
               && conic.IsDrawable
               && primary.Parent != null
               && !LagrangeRoutePlanner.IsWithin(waypoint, primary)
               && LeavesBeforeApoapsis(conic, primary)
               && !IsSurfaceOrDegenerate(context, active, conic)
               && !FallingIntoSurface(active, conic);
    }

    internal static bool FallingIntoSurface(Vessel active, KeplerianElements conic) =>
        conic.PeriapsisRadius < active.PrimaryBody.MinSafeManeuverRadius && FallingTowardPeriapsis(active);

    internal static double? LiveResidual(WorldState world, Vessel active, BurnObjective objective) =>
        objective.RemainingDeltaV(active.State.Position, active.State.Velocity, world.EffectiveMu(active.PrimaryBody));

    internal static bool FallingTowardPeriapsis(Vessel active)
    {
        var position = active.State.Position;
        var velocity = active.State.Velocity;
        // Falling means position·velocity is below -1e-9 times |r||v|. A circular orbit, where the
        // dot product is about zero, does not count.
        return position.Dot(velocity) < -ApsisDotTolerance * position.Length * velocity.Length;
    }

    internal static double? SoiExitTime(WorldState world, Vessel active)
    {
        // Builds a fresh conic from the state vector rather than the cache, then asks the
        // patched-conics predictor when the vessel leaves its primary.
        var conic = OrbitSolver.FromStateVector(
            active.State.Position, active.State.Velocity, world.EffectiveMu(active.PrimaryBody));
        if (conic == null)
            return null;
        return PatchedConicsPredictor.PredictExit(conic, active.PrimaryBody, world.EvalTime, world.Gravity)?.ExitEvalTime;
    }

    internal static bool StabilizesNow(ManeuverPlan plan, Vessel? pilot) =>
        plan.NextMove == ManeuverPhase.StabilizeOrbit && pilot != null && FallingTowardPeriapsis(pilot);

    /// <summary>
    /// Capturing now requires EnterOrbit, no world capture marker, and a vessel that is not falling
    /// toward periapsis.
    /// </summary>
    internal static bool CapturesNow(WorldState world, ManeuverPlan plan, Vessel? pilot) =>
        plan.NextMove == ManeuverPhase.EnterOrbit
        && pilot != null
        && world.CaptureBurnMarker == null
        && !FallingTowardPeriapsis(pilot);

    internal static Vec2D? LiftingDeltaV(Vessel active, double mu) =>
        PeriapsisCorrection.MinimumDeltaV(
            active.State.Position, active.State.Velocity, mu,
            LiftGoal(active.PrimaryBody.MinSafeManeuverRadius, active.State.Position.Length));

    /// <summary>
    /// The goal is the floor plus the smaller of 1% of the floor and half the gap to the current
    /// radius. Example: a floor of 7000 km at a radius of 7100 km gives 7000 + min(70, 50) = 7050
    /// km.
    /// </summary>
    private static double LiftGoal(double floor, double radius) =>
        floor + Math.Min(floor * (StabilizedPeriapsisMargin - 1.0), 0.5 * (radius - floor));

    internal static Vec2D? StabilizingDeltaV(Vessel active, KeplerianElements? conic, double mu)
    {
        // A falling vessel corrects from where it is. A climbing one is planned at apoapsis (true
        // anomaly π), using the state there and that radius for the goal.
        if (FallingTowardPeriapsis(active))
            return LiftingDeltaV(active, mu);
        if (conic == null || !conic.IsElliptic || !conic.IsDrawable)
            return null;
        var apoapsis = OrbitSolver.PositionAtTrueAnomaly(conic, Math.PI);
        return PeriapsisCorrection.MinimumDeltaV(
            apoapsis, OrbitSolver.VelocityAtTrueAnomaly(conic, Math.PI), mu,
            LiftGoal(active.PrimaryBody.MinSafeManeuverRadius, apoapsis.Length));
    }

    private static bool MatchingDepartureInProgress(ManeuverSystem.Context context, CelestialBody waypoint)
    {
        var transfer = context.Navigation.Transfer;
        // A non-unreachable body transfer to this waypoint with an intercept or encounter counts
        // as a departure in progress.
        if (transfer != null
            && transfer.Kind != TransferKind.Unreachable
            && transfer.TargetVesselId == null
            && transfer.TargetBodyId == waypoint.Id
            && (transfer.BodyIntercept != null || transfer.Encounter != null))
            return true;
        // With no transfer computed yet, the stored plan already working on a transfer or flyby to
        // this waypoint also counts.
        return transfer == null
               && context.Navigation.ManeuverPlan?.ActiveStep is
                   { Kind: ManeuverStepKind.TransferToBody or ManeuverStepKind.FlybyBody } activeStep
               && activeStep.BodyId == waypoint.Id;
    }

    /// <summary>
    /// The bodies passed on the way from <paramref name="current"/> to
    /// <paramref name="destination"/> through the body hierarchy.
    /// </summary>
    private static bool TryBodyWaypoints(
        CelestialBody current,
        CelestialBody destination,
        out List<CelestialBody> waypoints,
        out string? warning)
    {
        waypoints = new List<CelestialBody>();
        warning = null;
        if (current == destination)
            return true;

        // Both walks to the root must be free of repeated bodies or ids. Otherwise the hierarchy
        // is reported as cyclic.
        if (!TryPathToRoot(current, out var currentPath) || !TryPathToRoot(destination, out var destinationPath))
        {
            warning = GarleZa.Loc.T("The celestial-body hierarchy contains a cycle.");
            return false;
        }

        // The lowest common ancestor is the first body on the destination's path that also lies on
        // the current body's path.
        var currentAncestors = new HashSet<CelestialBody>(currentPath);
        CelestialBody? common = null;
        for (int i = 0; i < destinationPath.Count; i++)
        {
            if (currentAncestors.Contains(destinationPath[i]))
            {
                common = destinationPath[i];
                break;
            }
        }
        if (common == null)
        {
            warning = GarleZa.Loc.T("The current and destination bodies are disconnected.");
            return false;
        }

        // When the destination is an ancestor, every parent up to and including it is a waypoint.
        // Example: from moon M of planet P orbiting star S to S gives [P, S].
        if (common == destination)
        {
            for (var body = current.Parent; body != null; body = body.Parent)
            {
                waypoints.Add(body);
                if (body == destination)
                    return true;
            }
            warning = GarleZa.Loc.T("The destination ancestor could not be reached.");
            waypoints.Clear();
            return false;
        }

        // Otherwise the route descends from just below the common ancestor down to the
        // destination. Climbing out of the current body's branch needs no listed waypoints.
        // Example: from planet A to moon M of planet P gives [P, M].
        var descent = new List<CelestialBody>();
        for (var body = destination; body != common; body = body.Parent!)
            descent.Add(body);
        for (int i = descent.Count - 1; i >= 0; i--)
            waypoints.Add(descent[i]);
        return true;
    }

    private static bool TryPathToRoot(CelestialBody start, out List<CelestialBody> path)
    {
        path = new List<CelestialBody>();
        var seen = new HashSet<CelestialBody>();
        // Ids are checked as well as references, so two distinct bodies sharing an id are also
        // treated as a cycle.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        for (var body = start; body != null; body = body.Parent)
        {
            if (!seen.Add(body) || !seenIds.Add(body.Id))
                return false;
            path.Add(body);
        }
        return true;
    }

    /// <summary>
    /// Failure answers carry no active vessel id or steps but keep the requested targets, and are
    /// deduplicated through Publish.
    /// </summary>
    private static ManeuverPlan Empty(
        ManeuverSystem.Context context,
        ManeuverPlanStatus status,
        ManeuverPhase phase,
        string? warning = null,
        string? finalBodyId = null,
        string? finalVesselId = null,
        CelestialBody? destination = null) =>
        Publish(context, null, finalBodyId, finalVesselId, destination, [], phase, status, warning, null);

    private static CelestialBody? HeadingWaypoint(
        ManeuverSystem.Context context, Vessel active, IReadOnlyList<CelestialBody> waypoints)
    {
        var navigation = context.Navigation;
        // While waiting for a gravity-assist encounter, the assist body stands in for the first
        // waypoint.
        if (navigation.GravityAssistStage == GravityAssistStage.AwaitingEncounter
            && navigation.GravityAssistProposal is { } proposal
            && proposal.ActiveVesselId == active.Id
            && context.World.SolarSystem.TryById(proposal.AssistBodyId) is { } assistBody)
            return assistBody;
        return waypoints.Count > 0 ? waypoints[0] : null;
    }

    private static bool ReachesWaypointFirst(ManeuverSystem.Context context, Vessel active, CelestialBody? waypoint)
    {
        if (waypoint == null)
            return false;
        var primary = active.PrimaryBody;
        // The waypoint is promoted as seen from the primary. Only a direct child of the primary
        // can be reached by this check.
        var promoted = NavTargetSoiEntry.PromoteTarget(waypoint, primary);
        if (promoted.Parent != primary)
            return false;
        var navigation = context.Navigation;
        var reach = (navigation.Workspace ??= new ManeuverSystem.Workspace())
            .WaypointReach(context.World, active, promoted);
        if (reach.Reaches)
            return true;
        // Around a barycenter, a clear path counts as reaching either member of the binary pair
        // even when no entry was predicted.
        return reach.NothingInTheWay
               && primary.IsBarycenter
               && (primary.BinaryPrimary == promoted || primary.BinarySecondary == promoted);
    }

    /// <summary>
    /// Groups as "reaches first OR (unsafe orbit AND (transfer meets it first OR transfer burn
    /// under way))". The unsafe-orbit shortcuts therefore apply only when capture was being
    /// demanded.
    /// </summary>
    private static bool ArrivesFirst(
        ManeuverSystem.Context context, Vessel active, IReadOnlyList<CelestialBody> waypoints, bool unsafeOrbit) =>
        ReachesWaypointFirst(context, active, HeadingWaypoint(context, active, waypoints))
        || unsafeOrbit
        && (TransferMeetsWaypointFirst(context, active, waypoints[0])
            || TransferBurnUnderWay(context, active, waypoints[0]));

    private static bool TransferMeetsWaypointFirst(ManeuverSystem.Context context, Vessel active, CelestialBody waypoint)
    {
        if (waypoint.Parent != active.PrimaryBody)
            return false;
        var transfer = context.Navigation.Transfer;
        if (transfer == null || transfer.TargetVesselId != null || transfer.TargetBodyId != waypoint.Id)
            return false;

        var conic = OrbitSolver.FromStateVector(
            active.State.Position, active.State.Velocity, context.World.EffectiveMu(active.PrimaryBody));
        if (conic == null || !conic.IsElliptic)
            return false;

        // Around a barycenter, the transfer must meet the waypoint before the first predicted
        // entry into anything else. An intercept burn still inside its protection window counts.
        if (active.PrimaryBody.IsBarycenter)
        {
            var navigation = context.Navigation;
            double firstEntry = (navigation.Workspace ??= new ManeuverSystem.Workspace())
                .WaypointReach(context.World, active, waypoint).FirstEntryTime;
            if (transfer.Encounter is { InSoi: true } encounter && encounter.EncounterTime < firstEntry)
                return true;
            var intercept = transfer.BodyIntercept;
            return intercept != null
                   && intercept.InSoi
                   && intercept.BurnTime >= context.World.EvalTime - transfer.ManeuverProtectionSeconds
                   && intercept.BurnTime < firstEntry;
        }

        // Around a normal body, the encounter, or the intercept's burn and encounter, must come
        // before the next periapsis. That keeps the vessel from passing the unsafe low point
        // first.
        double periapsisTime = context.World.EvalTime
                               + OrbitSolver.TimeForwardFromTheta(conic, conic.TrueAnomalyAtEpoch, 0.0);
        if (!double.IsFinite(periapsisTime))
            return false;
        if (transfer.Encounter is { InSoi: true } soiEncounter && soiEncounter.EncounterTime < periapsisTime)
            return true;
        var bodyIntercept = transfer.BodyIntercept;
        return bodyIntercept != null
               && bodyIntercept.InSoi
               && bodyIntercept.BurnTime < periapsisTime
               && bodyIntercept.EncounterTime < periapsisTime;
    }

    private static bool TransferBurnUnderWay(ManeuverSystem.Context context, Vessel active, CelestialBody waypoint)
    {
        var plan = context.Navigation.ManeuverPlan;
        // The stored plan must be live-tracking a transfer burn to this very waypoint, using the
        // same marker object the current transfer holds.
        if (plan is not
            {
                NextMove: ManeuverPhase.TransferBurn,
                TracksLiveDeltaV: true,
                ActiveStep: { Kind: ManeuverStepKind.TransferToBody } activeStep,
                DeltaVSource: { } marker,
            }
            || plan.ActiveVesselId != active.Id
            || activeStep.BodyId != waypoint.Id
            || context.Navigation.Transfer is not { } transfer
            || !ReferenceEquals(transfer.BodyIntercept, marker))
            return false;

        if (EnginesActive(active))
            return true;
        // With the engines off, the burn still counts as under way while its marker is protected
        // and the residual exceeds the flown tolerance.
        return TransferPlanner.IsManeuverMarkerProtected(transfer, context.World.EvalTime, false)
               && LiveResidual(context.World, active, marker.Objective) is { } residual
               && Math.Abs(residual) > BurnFlownToleranceMps;
    }

    internal static CelestialBody? LookAheadWaypoint(Vessel active, ManeuverPlan plan)
    {
        // Only a stabilizing plan whose first step captures the current primary and whose second
        // step transfers away has a look-ahead waypoint.
        if (plan.NextMove != ManeuverPhase.StabilizeOrbit || plan.Steps.Count <= 1)
            return null;
        var first = plan.Steps[0];
        if (first == null || first.Kind != ManeuverStepKind.CaptureBody || first.BodyId != active.PrimaryBody.Id)
            return null;
        var second = plan.Steps[1];
        if (second == null || second.Kind != ManeuverStepKind.TransferToBody)
            return null;
        var destination = plan.DestinationBody;
        if (destination == null)
            return null;
        return FindChild(active.PrimaryBody, second.BodyId, destination);
    }

    /// <summary>
    /// Walks up from the destination to find the body with this id. It is returned only when it is
    /// a direct child of the primary.
    /// </summary>
    private static CelestialBody? FindChild(CelestialBody primary, string id, CelestialBody destination)
    {
        for (var body = destination; body != null; body = body.Parent)
        {
            if (body.Id == id)
                return body.Parent == primary ? body : null;
        }
        return null;
    }

    /// <summary>
    /// Per-navigation scratch state: the cached route, pooled steps, the
    /// last published plan and the last waypoint-reach walk.
    /// </summary>
    internal sealed class Workspace
    {
        /// <summary>
        /// Source and destination bodies of the cached route. They are compared by reference to
        /// decide whether to recompute it.
        /// </summary>
        private CelestialBody? _source;
        private CelestialBody? _destination;
        private string? _routeWarning;
        private bool _hasRoute;
        private string? _targetVessel;
        private string? _unknownBody;
        private string? _unknownWarning;
        internal ManeuverPlan? LastPlan;
        /// <summary>
        /// The inputs of the last reach walk. A walk is reused only while all of them match and
        /// time stays in the valid window.
        /// </summary>
        private RailsState? _reachRails;
        private Vec2D _reachPosition;
        private Vec2D _reachVelocity;
        private CelestialBody? _reachPrimary;
        private CelestialBody? _reachBoundary;
        private GravityParameters _reachGravity;
        private WaypointReachResult _reach;
        private List<CelestialBody> _waypoints = new();
        /// <summary>
        /// Step pool keyed by kind, body and target, so an unchanged route hands back the same step
        /// instances each call.
        /// </summary>
        private readonly Dictionary<StepKey, ManeuverStep> _stepPool = new();
        internal readonly List<ManeuverStep> Steps = new();
        /// <summary>
        /// The NaN starting values make both time comparisons in WaypointReach fail, which forces a
        /// walk on the first call.
        /// </summary>
        private double _reachEvalTime = double.NaN;
        private double _reachValidUntil = double.NaN;

        internal bool TryWaypoints(
            CelestialBody source,
            CelestialBody destination,
            out List<CelestialBody> waypoints,
            out string? warning)
        {
            // A route change drops the pooled steps too, so steps from the old route are not
            // handed out.
            if (_source != source || _destination != destination)
            {
                _source = source;
                _destination = destination;
                _stepPool.Clear();
                // The route walk writes its result straight into the cached waypoint list, warning
                // and success flag, so later calls with the same endpoints reuse all three.
                _hasRoute = TryBodyWaypoints(source, destination, out _waypoints, out _routeWarning);
            }
            waypoints = _waypoints;
            warning = _routeWarning;
            return _hasRoute;
        }

        internal void PrepareSteps(string? targetVessel)
        {
            // The step list is cleared every call. Pooled steps survive unless the target vessel
            // changed.
            Steps.Clear();
            if (_targetVessel != targetVessel)
                _stepPool.Clear();
            _targetVessel = targetVessel;
        }

        /// <summary>
        /// Returns a pooled instance when one exists for the key, and otherwise creates and stores
        /// it.
        /// </summary>
        internal ManeuverStep Step(ManeuverStepKind kind, string bodyId, string? targetId = null)
        {
            var key = new StepKey(kind, bodyId, targetId);
            if (!_stepPool.TryGetValue(key, out var step))
            {
                step = new ManeuverStep(kind, bodyId, targetId);
                _stepPool.Add(key, step);
            }
            return step;
        }

        /// <summary>
        /// Formats the warning only when the unknown id changes, and reuses the same string
        /// otherwise.
        /// </summary>
        internal string UnknownDestinationWarning(string id)
        {
            if (_unknownBody != id)
            {
                _unknownBody = id;
                _unknownWarning = GarleZa.Loc.F<string>("Unknown destination body '{0}'.", id);
            }
            return _unknownWarning!;
        }

        internal WaypointReachResult WaypointReach(WorldState world, Vessel active, CelestialBody boundary)
        {
            var rails = active.Rails;
            // Off rails, the cached walk applies only at the same time with the exact same state.
            // On rails, an unchanged conic is enough.
            bool sameState = rails == null
                ? _reachRails == null
                  && world.EvalTime == _reachEvalTime
                  && active.State.Position.Equals(_reachPosition)
                  && active.State.Velocity.Equals(_reachVelocity)
                : RailsState.SameConic(rails, _reachRails);
            // The negated comparisons recompute when time moves backwards, reaches the valid-until
            // time, or either bound is NaN.
            if (!sameState
                || active.PrimaryBody != _reachPrimary
                || boundary != _reachBoundary
                || _reachGravity != world.Gravity
                || !(world.EvalTime >= _reachEvalTime)
                || !(world.EvalTime < _reachValidUntil))
            {
                var (reach, validUntil) = Walk(world, active, boundary);
                _reach = reach;
                _reachValidUntil = validUntil;
                _reachRails = rails;
                _reachPosition = active.State.Position;
                _reachVelocity = active.State.Velocity;
                _reachPrimary = active.PrimaryBody;
                _reachBoundary = boundary;
                _reachGravity = world.Gravity;
                _reachEvalTime = world.EvalTime;
            }
            return _reach;
        }

        /// <summary>
        /// Looks ahead from now to see whether the boundary body's SOI is entered first. Returns
        /// the result and the time until which it stays valid.
        /// </summary>
        private static (WaypointReachResult Result, double ValidUntil) Walk(
            WorldState world, Vessel active, CelestialBody boundary)
        {
            var primary = active.PrimaryBody;
            double now = world.EvalTime;
            var conic = OrbitSolver.FromStateVector(
                active.State.Position, active.State.Velocity, world.EffectiveMu(primary));
            if (conic == null || !conic.IsDrawable)
                return (WaypointReachResult.Unknown, now);

            var exit = PatchedConicsPredictor.PredictExit(conic, primary, now, world.Gravity);
            // The look-ahead horizon is the time to SOI exit. It is shortened to the next
            // periapsis when a non-barycenter periapsis is unsafe and the orbit is bound or
            // falling. A bound orbit with no exit looks one period ahead.
            double? horizon = exit == null ? null : exit.ExitEvalTime - now;
            if (!primary.IsBarycenter
                && conic.PeriapsisRadius < primary.MinSafeManeuverRadius
                && (conic.IsElliptic || FallingTowardPeriapsis(active)))
            {
                double toPeriapsis = OrbitSolver.TimeForwardFromTheta(conic, conic.TrueAnomalyAtEpoch, 0.0);
                if (double.IsFinite(toPeriapsis) && toPeriapsis > 0.0
                    && (!horizon.HasValue || toPeriapsis < horizon.Value))
                    horizon = toPeriapsis;
            }
            if (!horizon.HasValue && conic.IsElliptic)
                horizon = conic.Period;
            if (horizon is not { } span || !double.IsFinite(span) || span <= 0.0)
                return (WaypointReachResult.Unknown, now);

            double end = now + span;
            var entry = PatchedConicsPredictor.PredictEntry(
                conic, primary, now, world.SolarSystem.Bodies, span, world.Gravity);
            // An entry into the boundary body itself is not an obstacle. Only other SOIs set the
            // first-entry time.
            double firstEntry = entry != null && entry.EntryPrimary != boundary
                ? entry.EntryEvalTime
                : double.PositiveInfinity;
            var targetEntry = NavTargetSoiEntry.Find(
                conic, primary, boundary, now, world.SolarSystem.Bodies, world.Gravity);
            // Reaching the boundary's SOI within the horizon keeps the result valid until that
            // entry time.
            if (targetEntry != null && targetEntry.EntryEvalTime < end)
                return (new WaypointReachResult(true, false, firstEntry), targetEntry.EntryEvalTime);

            var impact = PatchedConicsPredictor.PredictImpact(conic, primary, now);
            if (impact is { } hit && hit.ImpactEvalTime < end)
                firstEntry = Math.Min(firstEntry, hit.ImpactEvalTime);
            // The path is clear only with no other SOI entry and no impact within the horizon.
            bool nothingInTheWay = entry == null && (!impact.HasValue || impact.Value.ImpactEvalTime >= end);
            // A non-reaching result stays valid until the next predicted entry, or until the
            // horizon ends.
            return (new WaypointReachResult(false, nothingInTheWay, firstEntry), entry?.EntryEvalTime ?? end);
        }
    }

    private readonly record struct StepKey(ManeuverStepKind Kind, string BodyId, string? TargetId);

    private readonly record struct Context(WorldState World, Vessel? Pilot, PilotNavigationState Navigation);

    /// <summary>
    /// Outcome of a reach walk: whether the boundary is entered first, whether nothing else
    /// intervenes, and when the first other entry or impact happens.
    /// </summary>
    internal readonly record struct WaypointReachResult(
        bool Reaches,
        bool NothingInTheWay,
        double FirstEntryTime = double.PositiveInfinity)
    {
        /// <summary>
        /// A first-entry time of negative infinity means no encounter time can compare as earlier
        /// than it.
        /// </summary>
        internal static readonly WaypointReachResult Unknown = new(false, false, double.NegativeInfinity);
    }
}
