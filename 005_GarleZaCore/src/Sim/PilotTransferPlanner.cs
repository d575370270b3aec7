#nullable disable
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

public sealed class PilotTransferPlanner
{
    private readonly WorldState _world;
    private readonly PilotNavigationState _navigation;
    private TransferPlanWorker _worker;
    private GravityAssistPlanWorker _gravityAssistWorker = new();
    private readonly LagrangePlanWorker _lagrangeWorker = new();
    private readonly ManeuverNodeAnchor _nodeAnchor = new();
    private readonly NavTargetSoiEntryCache _entryCache = new();
    private Vessel _pilot;
    private bool _needsPilotRebind;
    private string _contextKey;
    private TransferSolution _assistDepartureSeed;
    private double? _invalidatedAtEvalTime;
    private double _lastEvalTime = double.NegativeInfinity;
    private bool _restorePending;
    private GravityParameters _gravity;
    /// <summary>
    /// Cleared in simulation copies made without assist search; such a copy never sets it back.
    /// </summary>
    private bool _searchesGravityAssists = true;
    // Clock ratio of the vessel target the plan was last solved against.
    private double _targetClockRatio = 1;
    private TransferPlanPublication _publication;
    private string _gravityAssistContextKey;
    private KeplerianElements _gravityAssistOrbit;
    private int _gravityAssistStaleRetries;
    private string _autoRequestVesselId;
    private CelestialBody _autoRequestPrimary;
    private string _autoRequestTargetId;
    private SyncPlanKey? _syncPlanKey;
    private TransferSolution _syncPlan;
    // The rails the plan was solved from. Coasting moves those by the exact deltas being
    // compared here, so a dead-on plan may be reused with no solver call at all.
    private RailsState _syncPlanRails;
    private RailsState _syncPlanTargetRails;
    private double _syncPlanEvalTime;
    private const double CoastingPlanReuseSeconds = 0.25;
    private const int MaxStaleGravityAssistRetries = 2;
    private const double NavArrivalAltitudeMargin = 2.0;
    private const double NavArrivalSpeedThreshold = 2.0;
    private const double NavSurfaceTargetArrivalDistance = 50.0;
    private KeplerianElements _flybyCheckOrbit;
    // The teleport counter at the last sounded tick. A new pilot arriving with a new generation
    // discards every plan solved for the vessel it displaced (see Tick).
    private int _pilotTeleportGeneration;

    public PilotTransferPlanner(WorldState world, PilotNavigationState navigation)
        : this(world, navigation, new TransferPlanWorker())
    {
    }

    /// <summary>
    /// Gravity stays default so VisitCheckpoint can supply it.
    /// </summary>
    internal static PilotTransferPlanner CreateForCheckpoint(
        WorldState world, PilotNavigationState navigation) =>
        new(world, navigation, new TransferPlanWorker(), false);

    internal PilotTransferPlanner(
        WorldState world, PilotNavigationState navigation,
        TransferPlanWorker worker, bool initializeGravity = true)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(navigation);
        ArgumentNullException.ThrowIfNull(worker);
        _world = world;
        _navigation = navigation;
        _worker = worker;
        _gravity = initializeGravity ? world.Gravity : default;
    }

    /// <summary>
    /// Reads and writes share one call sequence. Every field must be visited in the same order in
    /// both directions, or later values shift.
    /// </summary>
    internal void VisitCheckpoint(StateCheckpointArchive archive)
    {
        var pilotPresent = _pilot != null && _world.ContainsVessel(_pilot);
        var pilotId = archive.Text(pilotPresent ? _pilot.Id : null);
        // A pilot no longer in the world is saved as no id plus a rebind flag, so the next tick
        // discards its plans.
        var needsRebind = archive.Boolean(_needsPilotRebind || (_pilot != null && !pilotPresent));
        if (archive.IsReading)
        {
            _pilot = pilotId is null
                ? null
                : _world.ById(pilotId) ?? throw new ArgumentException("Checkpoint planner vessel is missing.");
            _needsPilotRebind = needsRebind;
        }
        _contextKey = archive.Text(_contextKey);
        _invalidatedAtEvalTime = archive.Boolean(_invalidatedAtEvalTime.HasValue)
            ? archive.Number(_invalidatedAtEvalTime.GetValueOrDefault())
            : null;
        _lastEvalTime = archive.Number(_lastEvalTime);
        _restorePending = archive.Boolean(_restorePending);
        var multipliers = archive.Reference<IReadOnlyDictionary<string, double>>(_gravity.CheckpointMultipliers);
        var solution = archive.Reference<TransferSolution>(_publication.Solution);
        double? requestEvalTime = archive.Boolean(_publication.RequestEvalTime.HasValue)
            ? archive.Number(_publication.RequestEvalTime.GetValueOrDefault())
            : null;
        var requestEnginesActive = archive.Boolean(_publication.RequestEnginesActive);
        // Writing stops here; only reading rebuilds gravity and the publication.
        if (!archive.IsReading) return;
        // Without saved multipliers, gravity stays default. The first Tick then differs from the
        // world's gravity and resets the plans.
        _gravity = multipliers is null ? default : new GravityParameters(multipliers);
        _publication = new TransferPlanPublication(solution, requestEvalTime, requestEnginesActive);
        // Only an empty worker takes the restored publication.
        _worker.SeedPublicationIfEmpty(in _publication);
    }

    /// <summary>Runs Lagrange plans and maneuver-node anchoring synchronously.</summary>
    internal bool LagrangePlansInline
    {
        get => _lagrangeWorker.Inline;
        // Both are switched together, so Lagrange plans and node anchoring are never run in
        // different modes.
        set { _lagrangeWorker.Inline = _nodeAnchor.Inline = value; }
    }

    /// <summary>Did the pilot's flown burn take this node? <c>null</c>: no node tracked.</summary>
    internal bool? ManeuverNodeBurned(Vessel pilot) =>
        _nodeAnchor.BurnedSince(ManualManeuverNode.Active(pilot));

    /// <summary>The world timeline moved, so no persistent search state remains valid.</summary>
    public void RestoreTimeline()
    {
        _lagrangeWorker.Clear();
        _nodeAnchor.Clear();  // refires on this tick's first Update
        ResetWorker();
        ResetGravityAssistWorker();
        // Makes the next Tick treat the timeline as moved backward.
        _restorePending = true;
    }

    /// <summary>
    /// The copy maps the pilot into the target world by id. A pilot absent from this world becomes
    /// a pending rebind.
    /// </summary>
    internal PilotTransferPlanner CopyForSimulation(
        WorldState world, PilotNavigationState navigation,
        TransferPlanWorker worker = null,
        bool searchGravityAssists = true)
    {
        var copy = new PilotTransferPlanner(world, navigation, worker ?? new TransferPlanWorker(), false)
        {
            _pilot = _pilot != null && _world.ContainsVessel(_pilot) ? world.ById(_pilot.Id) : null,
            _needsPilotRebind = _needsPilotRebind ||
                                (_pilot != null && !_world.ContainsVessel(_pilot)),
            _contextKey = _contextKey,
            _invalidatedAtEvalTime = _invalidatedAtEvalTime,
            _lastEvalTime = _lastEvalTime,
            _restorePending = _restorePending,
            _gravity = _gravity,
            _publication = _publication,
            _assistDepartureSeed = _assistDepartureSeed,
            _flybyCheckOrbit = _flybyCheckOrbit,
        };
        copy._worker.SeedPublicationIfEmpty(in _publication);
        copy.LagrangePlansInline = LagrangePlansInline;
        // A copy without assist search never shares this planner's assist worker and never
        // searches again.
        if (!searchGravityAssists || !_searchesGravityAssists)
        {
            copy._searchesGravityAssists = false;
            return copy;
        }

        // The same worker instance is shared. ReleaseGravityAssistSearch checks this sharing
        // before clearing.
        copy._gravityAssistWorker = _gravityAssistWorker;
        copy._gravityAssistContextKey = _gravityAssistContextKey;
        copy._gravityAssistOrbit = _gravityAssistOrbit;
        copy._gravityAssistStaleRetries = _gravityAssistStaleRetries;
        copy._autoRequestVesselId = _autoRequestVesselId;
        // The primary is remapped into the copy's own solar system, so ReferenceEquals against its
        // bodies can match.
        copy._autoRequestPrimary = _autoRequestPrimary is null
            ? null
            : world.SolarSystem.TryById(_autoRequestPrimary.Id);
        copy._autoRequestTargetId = _autoRequestTargetId;
        return copy;
    }

    internal void ContinueTransferPlanFrom(PilotTransferPlanner predecessor)
    {
        ArgumentNullException.ThrowIfNull(predecessor);
        if (ReferenceEquals(predecessor, this)) return;
        // The background worker is adopted only for the same non-null context and gravity.
        // Otherwise the predecessor's search is stopped.
        if (predecessor._contextKey is not null &&
            predecessor._contextKey == _contextKey &&
            predecessor._gravity == _gravity)
        {
            _worker = predecessor._worker;
            return;
        }

        predecessor._worker.Clear();
    }

    /// <summary>
    /// The search is stopped only if no successor planner has taken over this worker instance.
    /// </summary>
    internal void ReleaseGravityAssistSearch(ReadOnlySpan<EncounterPilot> successors)
    {
        for (var i = 0; i < successors.Length; i++)
            if (ReferenceEquals(successors[i].Planner._gravityAssistWorker, _gravityAssistWorker))
                return;

        _gravityAssistContextKey = null;
        _gravityAssistWorker.Clear();
    }

    /// <summary>Time until the pilot next enters <paramref name="bodyId"/>'s sphere of influence,
    /// with the host body id. <c>null</c> when no contact exists or the body is the pilot's
    /// current parent.</summary>
    public (double Seconds, string HostBodyId)? PredictEntry(Vessel pilot, string bodyId)
    {
        if (bodyId is null || !_world.ContainsVessel(pilot)) return null;
        using var forecast = BodyForecast.Use(_world.Forecast?.Computed);
        var body = _world.SolarSystem.TryById(bodyId);
        if (body is null || ReferenceEquals(pilot.PrimaryBody, body)) return null;
        var contact = _entryCache.Get(pilot, body, _world.EvalTime,
            _world.SolarSystem.Bodies, _world.Gravity);
        // The cache returns an absolute entry time, which is converted to seconds from now.
        return contact is { } value
            ? (value.Item1 - _world.EvalTime, value.Item2) : null;
    }

    public void Tick(Vessel active) => Tick(active, out _);

    /// <summary>Updates persistent search state, then snapshots everything the result depends on.
    /// This adds no physics calculations beyond the one normal planner tick being prepared.</summary>
    internal PilotPlanObservation TickAndObserve(Vessel active)
    {
        Tick(active, out var observed);
        return observed.WithGravityAssist(_navigation);
    }

    private void Tick(Vessel active, out PilotPlanObservation observed)
    {
        if (!_world.ContainsVessel(active))
            throw new ArgumentException("Planning vessel must belong to the simulated world.", nameof(active));
        using var forecast = BodyForecast.Use(_world.Forecast?.Computed);
        // The default observation, for ticks that run no background transfer search.
        observed = new PilotPlanObservation(
            active.Id, _world.EvalTime, _world.Gravity, null, default, null, null, null,
            GravityAssistSearchStatus.None, 0);
        // A pending restore counts as moving backward even if EvalTime did not decrease, so the
        // first tick after RestoreTimeline skips the forward-only clears below.
        var movedBackward = _restorePending || _world.EvalTime < _lastEvalTime;
        // A gravity change makes every solved transfer and derived marker invalid, so all of them
        // are dropped before anything else uses them.
        if (_gravity != _world.Gravity) { _gravity = _world.Gravity; ResetWorker(); _navigation.Transfer = null; _navigation.ManeuverPlan = null; _navigation.CaptureBurnMarker = null; }
        // A different vessel or a pending rebind normally drops the old plans. On a rewind they
        // are kept, because the restored navigation state already belongs to the restored
        // timeline.
        if (_needsPilotRebind || (_pilot is not null && !ReferenceEquals(_pilot, active)))
        {
            if (!movedBackward)
            {
                Clear();
                _navigation.ManeuverPlan = null;
                _navigation.CaptureBurnMarker = null;
            }
        }
        // Speed and frame changes do not expire a timeline: live search continues with the new
        // rate. A different vehicle still discards that vehicle's plan.
        // Teleport discontinuity: this exact vehicle is present, but it was moved to a
        // different state. The timeline has not moved backward, yet every plan is dropped,
        // because none of them is valid for the new state.
        var teleported = ReferenceEquals(_pilot, active)
                         && active.TeleportGeneration != _pilotTeleportGeneration;
        _pilot = active; _pilotTeleportGeneration = active.TeleportGeneration;
        if (teleported && !movedBackward) ForgetPlansAfterTeleport(active);
        _needsPilotRebind = false;
        _restorePending = false;
        // The worker is reset here, after the teleport check, so results solved on the later
        // timeline are never published after a rewind.
        if (movedBackward) { ResetWorker(); ResetGravityAssistWorker(); }  // rewinding must not carry forward results
        _lastEvalTime = _world.EvalTime;

        // Anchor a fired maneuver node BEFORE the plan resolves.
        if (_world.GravityModel == GravityModel.NBody) _nodeAnchor.Update(_world, active);

        // A Lagrange destination overrides every other target and all assist and transfer state.
        var lagrangeDestination = NavDestination.For(_world, _navigation, active);
        if (lagrangeDestination is { } lagrange)
        {
            Clear();
            _navigation.CaptureBurnMarker = null;
            var lagrangePlan = _navigation.LagrangeNavigation ??= new();
            _navigation.ManeuverPlan = lagrangePlan.Resolve(_world, active, lagrange,
                true, _lagrangeWorker);
            return;
        }
        _lagrangeWorker.Clear();
        _navigation.LagrangeNavigation = null;
        _navigation.HandOffBinarySystemTarget(_world.SolarSystem, active.PrimaryBody);
        var targetBodyId = _navigation.TargetBodyId;
        var targetVesselId = _navigation.TargetVesselId;
        // With no target, only the ordinary resolver runs and all transfer state is dropped.
        if (targetBodyId is null && targetVesselId is null)
        {
            _navigation.ManeuverPlan = ManeuverSystem.Resolve(_world, active, _navigation);
            _navigation.CaptureBurnMarker = null;
            Clear();
            return;
        }

        // A vessel that cannot be controlled may be followed, but it cannot execute a departure.
        // Keep the requested target and show its track from the ordinary resolver.
        if (!VesselKindPolicy.IsControllable(active))
        {
            _navigation.ManeuverPlan = ManeuverSystem.Resolve(_world, active, _navigation);
            _navigation.CaptureBurnMarker = null;
            // An uncontrollable vessel cannot fly an assist, so a running search waits for a
            // stable orbit again.
            if (_searchesGravityAssists) PauseGravityAssistSearch();
            Clear();
            return;
        }

        using (HostProfile.Measure("Plan.AssistStage")) UpdateGravityAssistStage(active);
        // Arrival drops the body target, so later ticks fall into the no-target branch above.
        if (HasArrivedAtTarget(active, targetBodyId, targetVesselId))
        {
            _navigation.SetTargetBody(null);
            _navigation.ManeuverPlan = ManeuverSystem.Resolve(_world, active, _navigation);
            Clear();
            return;
        }
        var enginesActive = ManeuverSystem.EnginesActive(active);

        // While an off-plan burn runs, the plan holds steady until the burn finishes.
        if (enginesActive && ManeuverSystem.HoldsThroughOffPlanBurn(
                _world, active, _navigation))
        {
            _navigation.ManeuverPlan = _navigation.ManeuverPlan.HeldForBurn();
            _navigation.Transfer = null;
            _navigation.CaptureBurnMarker = null;
            _invalidatedAtEvalTime = _world.EvalTime;  // refresh the coast once the burn ends
            _worker.ForgetPrevious();
            if (_searchesGravityAssists) PauseGravityAssistSearch();
            return;
        }

        // A selected assist is part of navigation: its stage is resolved before direct targeting.
        using (HostProfile.Measure("Plan.SelectedAssist"))
            if (ResolveSelectedGravityAssist(active, enginesActive)) return;

        ManeuverPlan plan;
        using (HostProfile.Measure("Plan.Resolve"))
            plan = ManeuverSystem.Resolve(_world, active, _navigation);
        _navigation.ManeuverPlan = plan;
        if (_searchesGravityAssists)
            using (HostProfile.Measure("Plan.AssistProposal"))
                UpdateGravityAssistProposal(active, targetBodyId);
        using (HostProfile.Measure("Plan.CaptureMarker"))
            UpdateCaptureBurnMarker(active, plan, enginesActive);

        // A look-ahead waypoint is planned as a body target before the plan is resolved again.
        var lookAheadWaypoint = ManeuverSystem.LookAheadWaypoint(
            active, plan);
        if (lookAheadWaypoint is not null)
        {
            // A look-ahead waypoint is solved inline, so any background context is dropped.
            if (_contextKey is not null) ResetWorker();
            var landingTarget = NavTarget.Body(lookAheadWaypoint);
            // The previous transfer seeds this solve only if it already aims at this waypoint
            // body.
            _navigation.Transfer = TransferPlanner.Plan(
                active.State.Position, active.State.Velocity, active.PrimaryBody, landingTarget,
                _world.EvalTime, _world.SolarSystem.Bodies,
                _navigation.Transfer is { TargetVesselId: null } carried
                && carried.TargetBodyId == lookAheadWaypoint.Id
                    ? carried
                    : null,
                enginesActive, _world.Gravity, default(CancellationToken),
                VesselFuel.StageDeltaV(active));
            plan = ManeuverSystem.Resolve(_world, active, _navigation);
            _navigation.ManeuverPlan = plan;
            if (plan.PlanningTargetBodyId is null &&
                plan.PlanningTargetVesselId is null)
                return;  // no successor yet
        }
        if (plan.PlanningTargetBodyId is null &&
            plan.PlanningTargetVesselId is null)
        { Clear(); return; }

        NavTarget target = null;
        Vessel targetVessel = null;
        // Set when a retimed vessel target's pass is already being aimed at by tap warp,
        // so the aim is moved after this tick's solve.
        var clockRatioChanged = false;
        var retargetedBody = plan.PlanningTargetBodyId;
        if (retargetedBody is not null)
        {
            var planned = _world.SolarSystem.TryById(retargetedBody);
            if (planned is not null) target = NavTarget.Body(planned);
        }
        else if (plan.PlanningTargetVesselId is { } retargetedVessel)
        {
            var planned = _world.ById(retargetedVessel);
            if (planned is not null && !ReferenceEquals(planned, active) &&
                NavigationTargetPolicy.Evaluate(_world, active, planned).Allowed)
            {
                targetVessel = planned;
                var clockRatio = NavTargetClock.Ratio(_world, planned);
                // True only if some clock is or was retimed and tap warp is aimed at one of the
                // carried passes. A ratio of 1 on both sides never re-aims.
                clockRatioChanged = (clockRatio != 1 || _targetClockRatio != 1) && TapWarpAimsAtPass();
                // A change of clock ratio moves every pass the worker finished, so the
                // previous transfer is dropped.
                if (clockRatio != _targetClockRatio)
                {
                    // The new ratio is stored even when tap warp is not aimed, so the next tick
                    // sees no change.
                    _targetClockRatio = clockRatio;
                    _navigation.Transfer = null;
                }
                // A retimed target is sampled at the time its clock was last observed.
                target = clockRatio == 1
                    ? NavTarget.Vessel(planned, _world.EvalTime, _world.Gravity)
                    : NavTarget.Vessel(planned,
                        double.IsFinite(planned.ClockSampledEvalTime)
                            ? planned.ClockSampledEvalTime : _world.EvalTime,
                        _world.Gravity, clockRatio);
            }
        }
        // A target that is gone, is the pilot itself, or is no longer allowed drops all plans.
        if (target is null) { Clear(); _navigation.ManeuverPlan = ManeuverSystem.Resolve(_world, active, _navigation); return; }
        // The assist departure leg takes priority over both inline and background targeting.
        if (ResolveAssistDeparture(active, target, enginesActive)) return;
        // Cross-frame body targets go to the background worker; everything else is solved inline
        // below.
        if (TransferPlanner.IsCrossFrameBodyPlan(active.PrimaryBody, target))
        {
            var originId = targetBodyId is null
                ? "vessel:" + targetVesselId
                : "body:" + targetBodyId;
            // For example, pilot "A" around "P" targeting body "T" gives "A|P|body:T|body:T". Any
            // change of pilot, frame or target starts a new worker context.
            var contextKey = active.Id + "|" + active.PrimaryBody.Id + "|" + originId +
                             "|body:" + target.TargetId;
            // After a rewind the published transfer for this same target may seed the worker.
            var carried = movedBackward
                && plan.ActiveVesselId == active.Id
                && _navigation.Transfer is { TargetVesselId: null } control
                && control.TargetBodyId == target.TargetId
                ? _navigation.Transfer
                : null;
            if (_contextKey != contextKey)
            {
                if (!movedBackward) ResetWorker();
                _contextKey = contextKey;
                // Seed order: a transfer carried across a rewind, then a cached assist departure
                // for the same body. With neither, the stale published transfer is cleared.
                if (carried is not null) _worker.SeedIfEmpty(carried);
                else if (_assistDepartureSeed is { } cachedAssist &&
                    cachedAssist.TargetBodyId == target.TargetId)
                    _worker.SeedIfEmpty(cachedAssist);
                else _navigation.Transfer = null;
            }
            // Lets the worker start from the last publication, which VisitCheckpoint and
            // CopyForSimulation also restore.
            _worker.SeedPublicationIfEmpty(in _publication);
            _worker.Submit(new TransferPlanWorker.PlanRequest(
                active.State.Position, active.State.Velocity, active.PrimaryBody, target,
                _world.EvalTime, _world.SolarSystem.Bodies, enginesActive, _world.Gravity,
                _world.Forecast));
            var observation = _worker.Observe();
            // Kept so checkpoints and simulation copies can reseed a fresh worker with the same
            // publication.
            _publication = observation;
            observed = new PilotPlanObservation(
                active.Id, _world.EvalTime, _world.Gravity, contextKey, observation, null,
                null, null, GravityAssistSearchStatus.None, 0);
            var worker = observation.LatestFor(target.TargetId);
            // The worker's result for this target wins. The currently published transfer is only
            // the fallback for judging the burn window.
            var integrated = worker ?? _navigation.Transfer;
            var burnTime = integrated?.VelocityMatch?.EncounterTime
                ?? integrated?.BodyIntercept?.BurnTime;
            // A burn that leaves the protected marker window invalidates the plan it started from.
            if (enginesActive && (_invalidatedAtEvalTime is not null ||
                (burnTime.HasValue &&
                 !TransferPlanner.IsManeuverMarkerProtected(integrated, _world.EvalTime, enginesActive))))
            {
                _invalidatedAtEvalTime = _world.EvalTime;
                _worker.ForgetPrevious();
            }
            // ??= keeps the earliest expiry time. LatestStableCoastFor then searches back from
            // that moment, not from the current tick.
            if (TransferGuidanceExpired(integrated, _world.EvalTime, enginesActive))
                _invalidatedAtEvalTime ??= _world.EvalTime;

            if (_invalidatedAtEvalTime is { } expired)
            {
                if (enginesActive)
                    // A burn is changing the orbit: the pre-burn marker is stale, so no
                    // transfer is published until the worker proves a successor.
                    _navigation.Transfer = null;
                else
                {
                    // While coasting, the newest coast solution recorded after the expiry replaces
                    // the stale one. Finding it ends the invalidation.
                    var stable = observation.LatestStableCoastFor(target.TargetId, expired);
                    if (stable is not null &&
                        !TransferGuidanceExpired(stable, _world.EvalTime, false))
                    {
                        _navigation.Transfer = stable;
                        _invalidatedAtEvalTime = null;
                    }
                    else
                    {
                        // With no stable successor, the live trajectory's own entry is published,
                        // or null when there is none.
                        _navigation.Transfer = CurrentTrajectoryEncounterSolution(active, target);
                    }
                }
            }
            else
                _navigation.Transfer = worker;
            // A coasting transfer with a body intercept but no encounter publishes the live
            // trajectory's own sphere-of-influence entry when one exists.
            if (!enginesActive && _navigation.Transfer is { Encounter: null, BodyIntercept: not null })
            {
                var impact = CurrentTrajectoryEncounterSolution(active, target);
                if (impact is not null) _navigation.Transfer = impact;
            }
            _navigation.ManeuverPlan = ManeuverSystem.Resolve(_world, active, _navigation);
            return;
        }
        // A same-frame target is solved inline, so any background context is dropped.
        if (_contextKey is not null) ResetWorker();
        var key = new SyncPlanKey(active.Id, active.PrimaryBody.Id, target.TargetId);
        // Reuse is limited to a coasting pilot chasing a vessel, with no clock-ratio re-aim
        // pending. Body targets and burns always re-solve.
        if (!clockRatioChanged && !enginesActive && targetVessel is not null &&
            CanReuseSyncPlan(key, active, targetVessel))
        {
            _navigation.ManeuverPlan = ManeuverSystem.Resolve(_world, active, _navigation);
            return;
        }
        using (HostProfile.Measure("Plan.Sync"))
        {
            _navigation.Transfer = TransferPlanner.Plan(
                active.State.Position, active.State.Velocity, active.PrimaryBody, target,
                _world.EvalTime, _world.SolarSystem.Bodies, _navigation.Transfer,
                enginesActive, _world.Gravity, default(CancellationToken),
                VesselFuel.StageDeltaV(active));
        }
        // Snapshot everything CanReuseSyncPlan compares. The target rails stay null for body
        // targets, but reuse also requires a target vessel.
        _syncPlanKey = key;
        _syncPlan = _navigation.Transfer;
        _syncPlanRails = active.Rails;
        _syncPlanTargetRails = targetVessel?.Rails;
        _syncPlanEvalTime = _world.EvalTime;
        // A retimed vessel target's plan must re-aim tap warp BEFORE resolving.
        if (clockRatioChanged) ReaimTapWarp(active);
        using (HostProfile.Measure("Plan.ResolveAfter"))
            _navigation.ManeuverPlan = ManeuverSystem.Resolve(_world, active, _navigation);
    }

    /// <summary>Whether the plan computed last tick still matches the world, so this tick can
    /// be answered by resolving the SAME plan instead of running the solver again. Only a
    /// short coast on unchanged conics for both vessels, with the target's engines off,
    /// reuses the plan.</summary>
    private bool CanReuseSyncPlan(in SyncPlanKey key, Vessel active, Vessel target)
    {
        // A negative value means the clock moved backward; such a plan is never reused.
        var coastedSeconds = _world.EvalTime - _syncPlanEvalTime;
        // ReferenceEquals requires that nothing replaced the published transfer since it was
        // recorded. With no solver call, a replaced transfer would otherwise go unnoticed.
        return _syncPlan is not null
               && ReferenceEquals(_navigation.Transfer, _syncPlan)
               && _syncPlanKey == key
               && coastedSeconds >= 0
               && coastedSeconds < CoastingPlanReuseSeconds
               && RailsState.SameConic(active.Rails, _syncPlanRails)
               && RailsState.SameConic(target.Rails, _syncPlanTargetRails)
               && !ManeuverSystem.EnginesActive(target);
    }

    /// <summary>Whether tap warp is aimed at one of this plan's vessel-target passes.</summary>
    private bool TapWarpAimsAtPass()
    {
        // Exact equality is required: only an aim set from one of these pass times counts.
        if (_world.OrbitTapWarpTargetEvalTime is not { } aimed || _navigation.Transfer is not { } carried) return
            false;
        if (carried.VelocityMatch is { } head && head.EncounterTime == aimed) return true;
        if (carried.RendezvousPasses is { } passes)
            for (var i = 0; i < passes.Count; i++)
                if (passes[i].EncounterTime == aimed) return true;
        return false;
    }

    /// <summary>Re-points tap warp at the plan's next pass after a vessel target's clock was
    /// retimed. If no future pass is found the previous aim is kept.</summary>
    private void ReaimTapWarp(Vessel active)
    {
        var carried = _navigation.Transfer;
        if (carried is null) return;
        var head = carried.VelocityMatch;
        // With no velocity match, the first future pass whose MinDistance is at most 25,000 is
        // taken, in list order.
        if (head is null && carried.RendezvousPasses is { } all)
            for (var i = 0; i < all.Count && head is null; i++)
                if (all[i].EncounterTime > _world.EvalTime && all[i].MinDistance <= 25_000.0)
                    head = all[i];
        // A pass at or before the current time is never aimed at; the previous aim stays.
        if (head is null || head.EncounterTime <= _world.EvalTime) return;
        _world.OrbitTapWarpTargetEvalTime = head.EncounterTime;
        _world.OrbitTapWarpTargetPrimaryRel = head.VesselPosition;
        _world.OrbitTapWarpTargetPrimaryId = active.PrimaryBody.Id;
    }

    /// <summary>Transition a selected assist when its persisted stage has reached the correct side of
    /// the final body's orbit. Completion is deliberately enough to resume ordinary direct
    /// targeting.</summary>
    private void UpdateGravityAssistStage(Vessel active)
    {
        var proposal = _navigation.GravityAssistProposal;
        if (_navigation.GravityAssistStage is null || proposal is null) return;
        // A proposal for another vessel or another final body cannot apply, so the search restarts
        // from waiting for a stable orbit.
        if (proposal.ActiveVesselId != active.Id || proposal.FinalBodyId != _navigation.TargetBodyId)
        {
            // The player retasked or re-contexted after the plan. Release its key and search
            // again instead of forever treating the stage as a burden on a later mission.
            _navigation.ResetGravityAssist(GravityAssistSearchStatus.AwaitingStableOrbit);
            return;
        }

        if (_navigation.GravityAssistStage is GravityAssistStage.AwaitingEncounter &&
            active.PrimaryBody.Id == proposal.DepartureBodyId &&
            proposal.DepartureSolution.BodyIntercept is { } assistBurn)
        {
            // The departure is abandoned in two cases. Either the burn window has not opened and
            // the stable orbit no longer keeps this departure, or the window passed while coasting
            // without the burn being tried.
            if ((_world.EvalTime < assistBurn.BurnTime -
                                   proposal.DepartureSolution.ManeuverProtectionSeconds &&
                    !_navigation.KeepGravityAssistDeparture(
                        PilotNavigationState.StableDepartureOrbit(_world, active), _world.EvalTime)) ||
                AssistDepartureCoastedPast(active, proposal.DepartureSolution, assistBurn))
            {
                // Tap warp is cleared only for the active vessel and only when it is aimed at this
                // exact burn time.
                if (_world.ActiveVesselId == active.Id &&
                    _world.OrbitTapWarpTargetEvalTime == assistBurn.BurnTime)
                {
                    _world.OrbitTapWarpTargetEvalTime = null;
                    _world.OrbitTapWarpTargetPrimaryRel = null;
                    _world.OrbitTapWarpTargetPrimaryId = null;
                }
                // The nominal departure moved with the live stable orbit: stop chasing the
                // stale marker and let a fresh stable-orbit request search again.
                ResetWorker();
                ResetGravityAssistWorker();
                _navigation.ResetGravityAssist(GravityAssistSearchStatus.AwaitingStableOrbit);
                _navigation.Transfer = null;
                _navigation.ManeuverPlan = null;
                _navigation.CaptureBurnMarker = null;
                return;
            }
        }

        // Reaching the assist body's sphere starts the flyby stage. The departure transfer is
        // dropped so the flyby logic solves afresh.
        if (_navigation.GravityAssistStage is GravityAssistStage.AwaitingEncounter &&
            active.PrimaryBody.Id == proposal.AssistBodyId)
        {
            _navigation.GravityAssistStage = GravityAssistStage.InsideFlyby;
            _navigation.Transfer = null;
            ResetWorker();
            return;
        }

        // Leaving the assist body after the flyby completes the program and returns to direct
        // targeting.
        if (_navigation.GravityAssistStage is GravityAssistStage.InsideFlyby or
                GravityAssistStage.FlybyCorrectionComplete &&
            active.PrimaryBody.Id != proposal.AssistBodyId)
        {
            _navigation.ResetGravityAssist(GravityAssistSearchStatus.Completed);
            _navigation.Transfer = null;
            _navigation.ManeuverPlan = null;
            ResetWorker();
            ResetGravityAssistWorker();
        }
    }

    /// <summary>Run neither direct targeting nor ordinary heliocentric alternatives once a
    /// gravity-assist program has a stage. While the ship sits inside the assist body only the
    /// flyby periapsis correction is meaningful; the stage releases to direct targeting the
    /// moment the ship exits.</summary>
    private bool ResolveSelectedGravityAssist(Vessel active, bool enginesActive)
    {
        if (_navigation.GravityAssistStage is GravityAssistStage.InsideFlyby &&
            _navigation.GravityAssistProposal is { } proposal &&
            _world.SolarSystem.TryById(proposal.FinalBodyId) is { } finalBody)
        {
            // No path is built while the engines burn, so no flyby check runs mid-burn.
            var path = enginesActive ? null : OrbitSolver.FromStateVector(
                active.State.Position, active.State.Velocity, _world.EffectiveMu(active.PrimaryBody));
            // A path into the surface gets no correction. Forgetting the checked orbit makes the
            // next distinct path be judged again.
            if (path is { IsDrawable: true } &&
                ManeuverSystem.FallingIntoSurface(active, path))
            {
                _navigation.Transfer = null;
                _flybyCheckOrbit = null;
            }
            // A changed path means the flyby's deflection has not been judged yet: check
            // whether it reaches the final target, otherwise plan a periapsis correction.
            else if (path is not null && _navigation.Transfer is null && FlybyNeedsCheck(path))
            {
                if (GravityAssistPeriapsisPlanner.ReachesFinalTarget(
                        active.State.Position, active.State.Velocity, active.PrimaryBody,
                        finalBody, _world.EvalTime, _world.SolarSystem.Bodies, _world.Gravity))
                {
                    _navigation.GravityAssistFinalEncounterConfirmed = true;
                    _navigation.GravityAssistStage = GravityAssistStage.FlybyCorrectionComplete;
                }
                else
                {
                    _navigation.Transfer = GravityAssistPeriapsisPlanner.Plan(
                        active.State.Position, active.State.Velocity, active.PrimaryBody,
                        finalBody, _world.EvalTime, _world.SolarSystem.Bodies, proposal, _world.Gravity);
                    _navigation.GravityAssistFinalEncounterConfirmed = false;
                }
            }
            var assistPlan = ManeuverSystem.Resolve(_world, active, _navigation);
            // A correction that needs no meaningful burn, or whose burn was flown, completes
            // the flyby correction.
            if (_navigation.Transfer?.BodyIntercept is { } correction &&
                ((correction.BurnDeltaV is { } deltaV &&
                       double.IsFinite(deltaV) && Math.Abs(deltaV) <= 0.05) ||
                    ManeuverSystem.IsTrackedBurnComplete(
                        assistPlan, correction, enginesActive)))
            {
                _navigation.GravityAssistStage = GravityAssistStage.FlybyCorrectionComplete;
                _navigation.Transfer = null;
                assistPlan = ManeuverSystem.Resolve(_world, active, _navigation);
            }
            else if (!enginesActive && TransferPlanner.IsManeuverWindowOver(
                         _navigation.Transfer, _world.EvalTime))
            {
                // Flown through the window: the correction is stale. Reset so the next
                // frame's live solve recomputes where the ship actually is.
                _navigation.Transfer = null;
                // The plan is resolved again so this tick already shows no correction.
                assistPlan = ManeuverSystem.Resolve(_world, active, _navigation);
            }
            _navigation.ManeuverPlan = assistPlan;
            _navigation.CaptureBurnMarker = null;
            return true;
        }
        // A completed assist's correction burn is already delivered; the generic planner below
        // must not re-solve it into a second attempt.
        if (_navigation.GravityAssistStage is GravityAssistStage.FlybyCorrectionComplete)
        {
            _navigation.Transfer = null;
            _navigation.ManeuverPlan = ManeuverSystem.Resolve(_world, active, _navigation);
            _navigation.CaptureBurnMarker = null;
            return true;
        }
        return false;
    }

    /// <summary>Whether a flyby's deflected path still needs its correction judged. One check
    /// per DISTINCT path, not per frame.</summary>
    private bool FlybyNeedsCheck(KeplerianElements path)
    {
        // Paths within HasChanged's tolerance of the last checked one are skipped, so the costly
        // reach test runs once per distinct path.
        if (_flybyCheckOrbit is not null && !GravityAssistDepartureOrbit.HasChanged(_flybyCheckOrbit, path)) return false;
        _flybyCheckOrbit = path;
        return true;
    }

    /// <summary>Keep a hidden, declarative gravity-assist program alive while its mission target is known.</summary>
    private void UpdateGravityAssistProposal(Vessel active, string finalBodyId)
    {
        // A search is requested automatically only while none exists.
        if (_navigation.GravityAssistSearchStatus is GravityAssistSearchStatus.None)
            AutoRequestGravityAssistSearch(active, finalBodyId);
        if (!_navigation.GravityAssistsEnabled || _navigation.GravityAssistSearchStatus
                is GravityAssistSearchStatus.None or GravityAssistSearchStatus.Completed)
        {
            ResetGravityAssistWorker();
            return;
        }
        if (_world.GravityModel is not GravityModel.NBody ||
            _navigation.GravityAssistStage is not null ||
            finalBodyId is null ||
            _world.SolarSystem.TryById(finalBodyId) is not { } finalTarget)
        {
            ResetGravityAssistWorker();
            // Without N-body gravity, no assist can help. The status reads NoAdvantage whenever a
            // final body is set and no stage runs.
            if (_world.GravityModel is not GravityModel.NBody && _navigation.GravityAssistStage is null && finalBodyId is not null)
                _navigation.GravityAssistSearchStatus = GravityAssistSearchStatus.NoAdvantage;
            return;
        }
        // The proposal is planning state, not an execution stage. Refresh it only from a clean
        // departure orbit; otherwise the program pauses.
        var departureOrbit = PilotNavigationState.StableDepartureOrbit(_world, active);
        if (departureOrbit is null)
        {
            PauseGravityAssistSearch();
            return;
        }

        // A waiting search starts only if the navigation state allows it. Otherwise it falls back
        // to None, and the auto request may start it later.
        if (_navigation.GravityAssistSearchStatus is GravityAssistSearchStatus.AwaitingStableOrbit)
        {
            if (!_navigation.CanBeginGravityAssistSearch(_world, active))
            {
                _navigation.ResetGravityAssist(GravityAssistSearchStatus.None);
                return;
            }
            _navigation.ResetGravityAssist(GravityAssistSearchStatus.Searching);
        }
        else if (_gravityAssistOrbit is not null &&
                 GravityAssistDepartureOrbit.HasChanged(_gravityAssistOrbit, departureOrbit))
        {
            // The departure orbit changed beyond tolerance: search again.
            ResetGravityAssistWorker();
            _navigation.ResetGravityAssist(GravityAssistSearchStatus.Searching);
        }
        else if (_navigation.GravityAssistSearchStatus is GravityAssistSearchStatus.Available &&
                 _navigation.GravityAssistProposal is { } retainedProposal &&
                 (retainedProposal.DepartureSolution.BodyIntercept is not { } retainedBurn ||
                  retainedBurn.BurnTime <= _world.EvalTime || !_navigation.KeepGravityAssistDeparture(
                      departureOrbit, _world.EvalTime)))
        {
            // A published proposal whose departure has been flown past is stale: search again.
            ResetGravityAssistWorker();
            _navigation.ResetGravityAssist(GravityAssistSearchStatus.Searching);
        }
        // The direct transfer is passed as the baseline only when it already aims at the final
        // body.
        var direct = _navigation.Transfer?.TargetBodyId == finalBodyId
            ? _navigation.Transfer : null;
        // The request generation identifies the search; the live orbit and request are value
        // inputs below.
        var contextKey = active.Id + "|" + active.PrimaryBody.Id + "|" + finalBodyId +
                         "|request:" + _navigation.GravityAssistSearchGeneration.ToString(
                             System.Globalization.CultureInfo.InvariantCulture);
        // A new search generation, vessel, frame or destination restarts the worker. The departure
        // orbit seen at that moment is what later changes are measured against.
        if (_gravityAssistContextKey != contextKey)
        {
            ResetGravityAssistWorker();
            _gravityAssistContextKey = contextKey;
            _gravityAssistOrbit = departureOrbit;
            _navigation.ResetGravityAssist(GravityAssistSearchStatus.Searching);
        }
        // Rails are used only if they are parented to the current primary. Otherwise the request
        // falls back to EvalTime with no elements.
        var currentRails = active.Rails is { } rails &&
                           ReferenceEquals(rails.Parent, active.PrimaryBody)
            ? rails : null;
        _gravityAssistWorker.Submit(new GravityAssistPlanWorker.PlanRequest(
            contextKey, active.Id,
            active.State.Position, active.State.Velocity, active.PrimaryBody,
            finalTarget, _world.EvalTime, _world.SolarSystem.Bodies,
            direct,
            currentRails?.Elements,
            currentRails?.Epoch + _world.EpochSimTime ?? _world.EvalTime,
            _world.Gravity));
        // Until the worker finishes this context, the previous status and proposal stay as they
        // are.
        if (!_gravityAssistWorker.TryGetCompleted(contextKey, out var completed))
        {
            return;
        }

        if (!completed.Finished)
        {
            // An unfinished search is presented as such, never as proof that no profile exists.
            _navigation.GravityAssistProposal = null;
            _navigation.GravityAssistSearchStatus = GravityAssistSearchStatus.Unfinished;
            return;
        }
        var proposal = completed.Proposal;
        // A proposal whose departure is already behind the clock, or no longer matches the
        // live departure orbit, cannot guide. Retry a bounded number of times, then report
        // that no advantage was found.
        if (proposal?.DepartureSolution.BodyIntercept is { } stalePublished &&
            (stalePublished.BurnTime <= _world.EvalTime ||
             !GravityAssistDepartureOrbit.MatchesDeparture(
                 departureOrbit, proposal.DepartureSolution, _world.EvalTime)))
        {
            // Each stale completion clears the worker so it re-solves on the next submit. With a
            // limit of 2, the first and second stale results retry and the third publishes
            // NoAdvantage. The counter resets only in ResetGravityAssistWorker.
            if (++_gravityAssistStaleRetries <= MaxStaleGravityAssistRetries)
            {
                _gravityAssistWorker.Clear();
                return;
            }
            proposal = null;
        }
        _navigation.GravityAssistProposal = proposal;
        _navigation.GravityAssistSearchStatus = proposal is null
            ? GravityAssistSearchStatus.NoAdvantage
            : GravityAssistSearchStatus.Available;
    }

    /// <summary>Requesting a destination is enough for its assist program to exist. Keyed by the
    /// (vessel, frame, destination) triple, so only a NEW triple runs this — never while a
    /// script is active, and never before the ship's departure orbit is stable.</summary>
    private void AutoRequestGravityAssistSearch(Vessel active, string finalBodyId)
    {
        // Skipped for a repeat of the last (vessel, primary, destination) triple, so a search the
        // player ended is not restarted every tick.
        if (finalBodyId is null || !_navigation.GravityAssistsEnabled ||
            _navigation.GravityAssistStage.HasValue || _world.ActiveScript is not null ||
            _world.GravityModel is not GravityModel.NBody ||
            (_autoRequestVesselId == active.Id &&
             ReferenceEquals(_autoRequestPrimary, active.PrimaryBody) &&
             _autoRequestTargetId == finalBodyId) ||
            PilotNavigationState.StableDepartureOrbit(_world, active) is null) return;
        _autoRequestVesselId = active.Id;
        _autoRequestPrimary = active.PrimaryBody;
        _autoRequestTargetId = finalBodyId;
        _navigation.BeginGravityAssistSearch(_world, active);
    }

    /// <summary>
    /// With no stage, any search or its result must wait for a stable orbit before counting again.
    /// </summary>
    private void PauseGravityAssistSearch()
    {
        ResetGravityAssistWorker();
        // Without a stage, a search or its result waits for a stable orbit again.
        if (_navigation.GravityAssistStage is null && _navigation.GravityAssistSearchStatus is
                GravityAssistSearchStatus.Searching or GravityAssistSearchStatus.NoAdvantage or
                GravityAssistSearchStatus.Available or GravityAssistSearchStatus.Unfinished)
            _navigation.ResetGravityAssist(GravityAssistSearchStatus.AwaitingStableOrbit);
    }

    /// <summary>Guides the selected proposal's departure leg toward the assist body while the
    /// assist awaits its encounter. Returns false when ordinary targeting should continue.</summary>
    private bool ResolveAssistDeparture(Vessel active, NavTarget target, bool enginesActive)
    {
        // Applies only to the proposal's own vessel, departing its departure body and still
        // targeting the assist body.
        if (_navigation.GravityAssistStage is not GravityAssistStage.AwaitingEncounter ||
            _navigation.GravityAssistProposal is not { } assist ||
            assist.ActiveVesselId != active.Id ||
            assist.DepartureBodyId != active.PrimaryBody.Id ||
            assist.AssistBodyId != target.TargetId) return false;
        var assistBody = _world.SolarSystem.TryById(assist.AssistBodyId);
        var departure = assist.DepartureSolution;
        // The live encounter is read only while coasting; during a burn the trajectory is still
        // changing.
        var finalEncounter = !enginesActive && assistBody is not null
            ? CurrentTrajectoryEncounterSolution(active, NavTarget.Body(assistBody))
            : null;
        // A direct transfer toward the assist body that is a course correction takes over from the
        // stored departure.
        var correcting = CorrectingAssistDeparture(assist, departure);
        // No live encounter yet: a course correction or a tried departure burn is handed to
        // ordinary targeting, seeded with the departure.
        if (finalEncounter is null &&
            (correcting || (!enginesActive && AssistDepartureBurnTried(active, departure))))
        {
            // A tried burn publishes the departure for ordinary targeting to seed from. A
            // correction keeps its own transfer.
            if (!correcting) _navigation.Transfer = departure;
            _assistDepartureSeed = departure;
            return false;
        }

        _assistDepartureSeed = null;
        if (_contextKey is not null) ResetWorker();
        var burn = departure.BodyIntercept;
        // The departure is complete once its burn is tracked as done or flown, or once a
        // final-encounter verdict exists while coasting.
        var departureComplete = burn is not null && (
            ManeuverSystem.IsTrackedBurnComplete(_navigation.ManeuverPlan, burn, enginesActive) ||
            ManeuverSystem.IsBurnFlown(
                _world, active, burn, departure.ManeuverProtectionSeconds, enginesActive) ||
            (!enginesActive && _navigation.GravityAssistFinalEncounterConfirmed.HasValue));
        var finalEncounterComplete =
            finalEncounter is not null && TransferPlanner.IsManeuverWindowOver(
                departure, _world.EvalTime);
        // Whether the live encounter reaches the final target is judged once, after the
        // departure, and forgotten while the engines burn.
        if (enginesActive)
            _navigation.GravityAssistFinalEncounterConfirmed = null;
        else if ((departureComplete || finalEncounterComplete) && finalEncounter is not null &&
                 assistBody is not null &&
                 !_navigation.GravityAssistFinalEncounterConfirmed.HasValue &&
                 _world.SolarSystem.TryById(assist.FinalBodyId) is { } finalBody)
            _navigation.GravityAssistFinalEncounterConfirmed =
                GravityAssistPeriapsisPlanner.ReachesFinalTarget(
                    active.State.Position, active.State.Velocity, active.PrimaryBody,
                    finalBody, _world.EvalTime, _world.SolarSystem.Bodies, _world.Gravity,
                    assistBody);
        // After the departure, the live encounter is published if one exists; before it, the
        // stored departure is.
        _navigation.Transfer = departureComplete || finalEncounterComplete
            ? finalEncounter ?? departure
            : departure;
        _navigation.ManeuverPlan = ManeuverSystem.Resolve(_world, active, _navigation);
        return true;
    }

    private bool CorrectingAssistDeparture(GravityAssistProposal assist, TransferSolution departure) =>
        _navigation.Transfer is { TargetVesselId: null } direct &&
        !ReferenceEquals(direct, departure) &&
        direct.TargetBodyId == assist.AssistBodyId &&
        (direct.BodyIntercept?.IsCourseCorrection == true || direct.CorrectionSearchedOrbit is not null);

    /// <summary>
    /// True once the window is over and the live orbit shows the burn was tried.
    /// AssistDepartureCoastedPast is its complement while coasting.
    /// </summary>
    private bool AssistDepartureBurnTried(Vessel active, TransferSolution departure)
    {
        if (departure.BodyIntercept is not { } burn ||
            !TransferPlanner.IsManeuverWindowOver(departure, _world.EvalTime)) return false;
        var live = LiveOrbit(active);
        return live is not null && TransferPlanner.MarkerBurnTried(
            burn, live, _world.EvalTime, departure.ManeuverProtectionSeconds);
    }

    private bool AssistDepartureCoastedPast(
        Vessel active, TransferSolution departure, BodyInterceptPrediction burn)
    {
        if (ManeuverSystem.EnginesActive(active) ||
            !TransferPlanner.IsManeuverWindowOver(departure, _world.EvalTime)) return false;
        var live = LiveOrbit(active);
        return live is not null && !TransferPlanner.MarkerBurnTried(
            burn, live, _world.EvalTime, departure.ManeuverProtectionSeconds);
    }

    private KeplerianElements LiveOrbit(Vessel active) =>
        OrbitSolver.FromStateVector(
            active.State.Position, active.State.Velocity, _world.EffectiveMu(active.PrimaryBody));

    /// <summary>Adopt the session's single gravity-assist worker (checkpoint restore).</summary>
    internal void UseGravityAssistWorker(GravityAssistPlanWorker worker)
    {
        ArgumentNullException.ThrowIfNull(worker);
        // The current worker is cleared before it is replaced, so its search does not keep running
        // unowned.
        ResetGravityAssistWorker();
        _gravityAssistWorker.Clear();
        _gravityAssistWorker = worker;
    }

    private void ResetGravityAssistWorker()
    {
        _gravityAssistOrbit = null;
        _flybyCheckOrbit = null;
        _gravityAssistStaleRetries = 0;
        // The worker is only cleared when a search context was submitted. The orbit snapshots and
        // retry count always reset.
        if (_gravityAssistContextKey is null) return;
        _gravityAssistContextKey = null;
        _gravityAssistWorker.Clear();
    }

    private void UpdateCaptureBurnMarker(Vessel active, ManeuverPlan plan, bool enginesActive)
    {
        var burningCapture = plan.ActiveStep is { Kind: ManeuverStepKind.CaptureBody } &&
                             plan.ActiveStep.BodyId == active.PrimaryBody.Id &&
                             plan.NextMove is ManeuverPhase.EstablishOrbit or ManeuverPhase.TightenOrbit;
        // Falls back to the rails elements when no orbit can be built from the state vector.
        var orbit = OrbitSolver.FromStateVector(
            active.State.Position, active.State.Velocity, _world.EffectiveMu(active.PrimaryBody))
                    ?? active.Rails?.Elements;
        _navigation.CaptureBurnMarker = CaptureBurnMarkerResolver.Resolve(
            _navigation.CaptureBurnMarker, active.Id, active.PrimaryBody,
            plan.FinalBodyId, plan.FinalVesselId, burningCapture, orbit,
            _world.EvalTime, enginesActive, _world.SolarSystem.Bodies, _world.Gravity);
    }

    private static bool TransferGuidanceExpired(TransferSolution solution, double evalTime, bool enginesActive)
    {
        // During a burn, a protected marker never expires, even past its window.
        if (enginesActive && TransferPlanner.IsManeuverMarkerProtected(solution, evalTime, true)) return false;
        return TransferPlanner.IsManeuverWindowOver(solution, evalTime);
    }

    /// <summary>A predicted transfer built from the live trajectory's next sphere-of-influence
    /// entry into a body target, or <c>null</c> when there is none.</summary>
    private TransferSolution CurrentTrajectoryEncounterSolution(Vessel active, NavTarget target)
    {
        if (!target.IsBody) return null;
        var body = _world.SolarSystem.TryById(target.TargetId);
        if (body is null || ReferenceEquals(body, active.PrimaryBody)) return null;
        var contact = _entryCache.Get(active, body, _world.EvalTime,
            _world.SolarSystem.Bodies, _world.Gravity);
        if (contact is not { } entry) return null;
        var orbit = OrbitSolver.FromStateVector(
            active.State.Position, active.State.Velocity, _world.EffectiveMu(active.PrimaryBody));
        if (orbit is null) return null;
        // A synthetic prediction: only the entry time is real. The point, distance and InSoi flag
        // are fixed values.
        return new TransferSolution
        {
            Gravity = _world.Gravity,
            TargetBodyId = target.TargetId,
            SharedParentId = active.PrimaryBody.Id,
            Kind = TransferKind.Predicted,
            PredictedOrbit = orbit,
            Encounter = new EncounterPrediction
            {
                EncounterTime = entry.Item1,
                EncounterPointParentFrame = Vec2D.Zero,
                MinDistance = 0,
                InSoi = true,
            },
        };
    }

    internal void StopBackgroundWork()
    {
        ResetGravityAssistWorker();
        if (_contextKey is not null) ResetWorker();
    }

    /// <summary>Drops persistent planning state: the pilot model's active transfer, the
    /// gravity-assist search and the worker's search state.</summary>
    public void Clear()
    {
        _navigation.Transfer = null;
        _invalidatedAtEvalTime = null;
        ResetGravityAssistWorker();
        // The background worker is reset only when it holds a context.
        if (_contextKey is null) return;
        ResetWorker();
    }

    /// <summary>Drops every plan computed before the pilot was teleported. Called when <see cref="Tick(Vessel)"/>
    /// sees the SAME vessel again after a new teleport generation: the committed transfer,
    /// the node anchor and the assist program all describe a state that no longer exists.</summary>
    private void ForgetPlansAfterTeleport(Vessel active)
    {
        // Also drops the sync snapshot, node anchor, Lagrange state and auto-request key, because
        // all of them describe the state before the teleport.
        Clear();
        _nodeAnchor.Clear();
        _lagrangeWorker.Clear();
        _navigation.LagrangeNavigation = null;
        _navigation.ManeuverPlan = null;
        _navigation.CaptureBurnMarker = null;
        _navigation.StellarDeparture = null;
        _assistDepartureSeed = null;
        _syncPlanKey = null;
        _syncPlan = null;
        _syncPlanRails = null;
        _syncPlanTargetRails = null;
        _worker.ForgetPrevious();
        // The assist program was built on a conic that no longer exists; its proposal, stage and
        // any in-flight search are all retired, and the auto-request key must clear so the new
        // state may ask for a fresh one.
        _navigation.ResetGravityAssist(GravityAssistSearchStatus.None);
        _autoRequestVesselId = null;
        _autoRequestPrimary = null;
        _autoRequestTargetId = null;
        // A tap-warp aim pinned to the old state's encounter would slew against a pass that
        // no longer exists.
        if (_world.ActiveVesselId == active.Id)
        {
            _world.OrbitTapWarpTargetEvalTime = null;
            _world.OrbitTapWarpTargetPrimaryRel = null;
            _world.OrbitTapWarpTargetPrimaryId = null;
        }
    }

    /// <summary>
    /// Drops the context, any invalidation and the publication along with the worker, so nothing
    /// from the old search is republished.
    /// </summary>
    internal void ResetWorker()
    {
        _contextKey = null;
        _invalidatedAtEvalTime = null;
        _publication = default;
        _worker.Clear();
    }

    /// <summary>A body target is reached while the pilot is landed on it. A surface vessel
    /// target is reached by standing on the same body close to that vessel and moving with it.</summary>
    private bool HasArrivedAtTarget(Vessel active, string bodyId, string vesselId)
    {
        // A body target is reached only by landing on that very body.
        if (bodyId is not null) return active.PrimaryBody.Id == bodyId && IsLandedForNavigation(active);
        if (vesselId is null) return false;
        var target = _world.ById(vesselId);
        if (target is null || ReferenceEquals(target, active)) return false;
        var policy = NavigationTargetPolicy.Evaluate(_world, active, target);
        if (!policy.Allowed || !policy.IsSurfaceTarget) return false;
        if (!ReferenceEquals(active.PrimaryBody, target.PrimaryBody)) return false;
        if (!IsLandedForNavigation(active)) return false;
        // Arrival at a surface vessel requires both ships on the same body, landed, within 50 of
        // each other and moving under 2 relative to each other.
        if ((target.State.Position - active.State.Position).Length > NavSurfaceTargetArrivalDistance) return false;
        return (target.State.Velocity - active.State.Velocity).Length < NavArrivalSpeedThreshold;
    }

    /// <summary>Whether the pilot vessel stands on its parent body's surface: its contact sits
    /// within a small margin of the terrain and it barely moves.</summary>
    private bool IsLandedForNavigation(Vessel active)
    {
        var pos = active.State.Position;
        // A position at the parent's centre has no defined angle, so it never counts as landed.
        if (pos.LengthSquared <= 1e-9) return false;
        var angle = Math.Atan2(pos.Y, pos.X);
        var surface = SurfaceContactResolver.ContactRadiusAt(_world, active, angle);
        // For example, a distance of 1000.5, a contact radius of 998 and a half height of 1 give a
        // clearance of 1.5. That is within the margin of 2, so the ship counts as landed if its
        // speed is under 2.
        var clearance = pos.Length - surface - SurfaceContactResolver.EffectiveContactHalfHeight(active);
        if (clearance > NavArrivalAltitudeMargin) return false;
        return active.State.Velocity.Length < NavArrivalSpeedThreshold;
    }

    internal bool IsBoundTo(WorldState world) => ReferenceEquals(_world, world);

    /// <summary>
    /// Value equality lets a stored key match a freshly built one.
    /// </summary>
    private readonly record struct SyncPlanKey(string VesselId, string PrimaryId, string TargetId);
}
