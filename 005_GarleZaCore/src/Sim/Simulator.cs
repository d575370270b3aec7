/*
 * Advances a world one frame at a time. Tick sets a body forecast scope, and TickCore binds the
 * clock, runs mission scripts and autopilots, delivers their messages, and applies player control
 * edges and SAS. It then lowers warp for burns, air, surfaces, hazards, SOI entries and body
 * dynamics before handing one step to AdvancePhysicalWorld. After the step it resolves docks and
 * splits, evaluates missions, notifies observers, refreshes plans and routes, and pushes rewind
 * frames. TimeWarp, the message queue, automation limits, the dormancy set, the clock carry and
 * planning caches persist across ticks. Copies, restores and checkpoints carry that state.
 */
using System.Diagnostics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Training;

namespace GarleZa.Core.Sim;

// Orchestrates the high-level simulation loop
public sealed partial class Simulator
{
    /// <summary>
    /// Threshold RebaseClockBetweenStars uses outside an arrival: once SimTime reaches it and every
    /// vessel is between stars, the whole clock reading is shifted away.
    /// </summary>
    public const double ClockRebaseThresholdSeconds = 1099511627776D;
    /// <summary>
    /// TickCore compares SimTime with this before asking the host whether a system rebase is
    /// allowed, and RebaseSystemClock hands the same value to the world state.
    /// </summary>
    public const double SystemClockRebaseThresholdSeconds = 4294967296D;
    /// <summary>
    /// While a gravity-assist proposal, stage or search is live, RebaseSystemClock holds off until
    /// SimTime reaches this larger limit, so the search is only interrupted once the clock has
    /// grown well past the ordinary threshold.
    /// </summary>
    public const double SystemClockRebaseLimitSeconds = 68719476736D;
    /// <summary>
    /// Smaller than ClockRebaseThresholdSeconds; AdvanceInterstellarWorld switches to it when the
    /// step is arriving at a star, so an arrival rebases at a lower clock reading.
    /// </summary>
    public const double ArrivalClockRebaseThresholdSeconds = 1073741824D;

    internal const double MaximumEncounterStepSeconds = 1.0 / 30.0;

    /// <summary>
    /// Thread-static, so each thread sets it on its own; when true, CoastUnderNBody captures full
    /// rails right after an N-body coast instead of deferring the capture to the vessel.
    /// </summary>
    [ThreadStatic]
    internal static bool t_eagerCoastRails;

    /// <summary>
    /// Written by UpdateBodyFreeze each tick: the flag is cleared first and set only after the two
    /// vectors below hold the active craft's absolute state, which TickCore then passes to
    /// FreezeApproachAdvance.
    /// </summary>
    private bool _freezeCraftValid;
    private Vec2D _freezeCraftPosition;
    private Vec2D _freezeCraftVelocity;

    /// <summary>
    /// A queued program message. A null target makes it a broadcast to every addressed program
    /// except the sender's; a null sender skips the listening-range test during delivery.
    /// </summary>
    readonly record struct AutomationMessage(string? SenderVesselId, string? TargetVesselId, string Name, double Data);
    /// <summary>
    /// Result of SoonestNonActiveHazard: seconds until the nearest future hazard of a vessel that
    /// may interrupt warp, and that vessel's id.
    /// </summary>
    readonly record struct NextHazard(double SecondsUntil, string VesselId);
    /// <summary>
    /// A candidate boundary crossing; the default value, with a null Time and no body, stands for
    /// no crossing within the searched span.
    /// </summary>
    readonly record struct SoiCrossing(double? Time, CelestialBody Body);

    /// <summary>
    /// Snapshot of the four physical edge fields of a background program's input, taken before the
    /// program ticks, so StepDownForBackgroundEdge can compare it with what the program left
    /// behind.
    /// </summary>
    private readonly record struct BackgroundEdges(bool StageNext, string? Separator, bool EngineToggle, int? StageIndex)
    {
        /// <summary>
        /// Staging, separator id, engine toggle and stage index are the only edges sampled; other
        /// input fields are not compared.
        /// </summary>
        public static BackgroundEdges Of(ControlInput input) =>
            new(input.StageNextSeparator, input.FireSeparatorInstanceId, input.EngineToggle, input.ActivateStageIndex);
    }

    /// <summary>
    /// Identifies a sleeping vessel whose thermal state has not been written since capture: the
    /// blueprint and temperature dictionary are kept by reference together with the dictionary's
    /// stamp.
    /// </summary>
    internal readonly record struct CleanSleeper(
        GridBlueprint Blueprint, VersionedDictionary<string, double> Temperatures, long Stamp)
    {
        internal static CleanSleeper Of(Vessel vessel) =>
            new(vessel.Blueprint, vessel.State.PartTemperatureK, vessel.State.PartTemperatureK.Stamp);

        /// <summary>
        /// True only while the vessel still holds the very same blueprint and temperature
        /// dictionary objects and the dictionary's stamp equals the captured one; a replaced
        /// blueprint, a new dictionary or a moved stamp ends the match.
        /// </summary>
        internal bool Holds(Vessel vessel) =>
            ReferenceEquals(Blueprint, vessel.Blueprint) &&
            ReferenceEquals(Temperatures, vessel.State.PartTemperatureK) &&
            Stamp == Temperatures.Stamp;
    }

    /// <summary>
    /// Returned by Profile when no profiler is attached, so every using block disposes one shared
    /// instance and allocates nothing.
    /// </summary>
    private sealed class NoopProfileScope : IDisposable
    {
        public static readonly NoopProfileScope Instance = new();
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Background planning claim for a non-active vessel: the navigation state its flying program
    /// exposes and a planner built over that navigation. UpdateBackgroundRoutes sets Flown when the
    /// claim is renewed in the current pass.
    /// </summary>
    private sealed class BackgroundRoute(
        string vesselId,
        PilotNavigationState navigation,
        PilotTransferPlanner planner)
    {
        public readonly string VesselId = vesselId;
        public readonly PilotNavigationState Navigation = navigation;
        public readonly PilotTransferPlanner Planner = planner;
        public bool Flown;
    }

    /// <summary>
    /// Bounds the automation message queue; TryQueueAutomationMessage refuses once it is full, and
    /// a checkpoint holding more messages is rejected both on read and on write.
    /// </summary>
    private const int AutomationMessageCapacity = 64;

    private readonly List<BackgroundRoute> _backgroundRoutes = [];

    internal int BackgroundRouteCount => _backgroundRoutes.Count;

    // Route claims are declared by flown programs only; passengers must not keep sleeping vessels awake.
    private void UpdateBackgroundRoutes()
    {
        // Mark-and-sweep over the routes: every mark is cleared, each qualifying flown vessel
        // renews or creates its route and ticks its planner, then unmarked routes are retired and
        // removed. In a shared world nothing is claimed, so every route is retired in the same
        // call.
        for (int i = 0; i < _backgroundRoutes.Count; i++)
            _backgroundRoutes[i].Flown = false;

        if (!State.SharedWorld)
        {
            var vessels = State.Vessels;
            DormantOrbits? dormant = _dormantThisTick;
            for (int i = 0; i < vessels.Count; i++)
            {
                // A vessel skipped as dormant this tick renews no claim, so its route is swept
                // below and the planner work it held is dropped.
                if (dormant?.Skips(i) == true)
                    continue;
                var vessel = vessels[i];
                // The active vessel is planned by the main transfer planner, and vessels between
                // stars take no part in this planning.
                if (vessel.Id == State.ActiveVesselId || State.Galaxy.IsInterstellar(vessel.Id))
                    continue;
                var runner = FlightProgramRunner.Flying(State, vessel);
                // Only a runner that flies a voyage counts; a vessel merely carrying a program
                // does not claim a route.
                if (runner is not { FliesVoyage: true })
                    continue;
                PilotNavigationState? navigation = runner.BackgroundNavigation;
                if (navigation == null)
                    continue;
                // Renewing keeps the existing planner, and with it the planning done on earlier
                // ticks, as long as the navigation object is the same.
                var route = RouteFor(vessel.Id, navigation);
                route.Flown = true;
                // The planner is ticked on every tick the claim is renewed and never on a tick it
                // is not.
                route.Planner.Tick(vessel);
            }
        }

        // Only discarding routes make space for another claimant; kept routes retain their planning work.
        for (int i = _backgroundRoutes.Count - 1; i >= 0; i--)
        {
            // Walking backwards keeps the indices of routes not yet visited valid while RemoveAt
            // shifts later entries.
            if (_backgroundRoutes[i].Flown)
                continue;
            Retire(_backgroundRoutes[i]);
            _backgroundRoutes.RemoveAt(i);
        }
    }

    /// <summary>
    /// Linear search by vessel id. The same navigation object returns the existing route with its
    /// planner intact; a different object for the same id retires the old route and replaces it at
    /// the same index; no match appends a new route.
    /// </summary>
    private BackgroundRoute RouteFor(string vesselId, PilotNavigationState navigation)
    {
        for (int i = 0; i < _backgroundRoutes.Count; i++)
        {
            var route = _backgroundRoutes[i];
            if (route.VesselId != vesselId)
                continue;
            // A new navigation delegate is a new claimant, even for the same vessel id.
            if (ReferenceEquals(route.Navigation, navigation))
                return route;
            Retire(route);
            return _backgroundRoutes[i] = NewRoute(vesselId, navigation);
        }
        var created = NewRoute(vesselId, navigation);
        _backgroundRoutes.Add(created);
        return created;
    }

    /// <summary>
    /// Each route gets its own planner over the program's navigation rather than over the world's
    /// shared navigation.
    /// </summary>
    private BackgroundRoute NewRoute(string vesselId, PilotNavigationState navigation) =>
        new(vesselId, navigation, new PilotTransferPlanner(State, navigation));

    // A discarded claim must not keep a navigation node or cancel the player's later retry.
    private static void Retire(BackgroundRoute route)
    {
        // Clearing the planner and the navigation's maneuver plan leaves the program's navigation
        // without a plan left over from this claim.
        route.Planner.Clear();
        route.Navigation.ManeuverPlan = null;
    }

    /// <summary>
    /// Retires every route before emptying the list, so no navigation keeps a stale plan;
    /// ResetAfterRewind relies on this.
    /// </summary>
    private void ClearBackgroundRoutes()
    {
        for (int i = 0; i < _backgroundRoutes.Count; i++)
            Retire(_backgroundRoutes[i]);
        _backgroundRoutes.Clear();
    }

    /// <summary>
    /// Only an N-body world without canonical bodies freezes bodies around the craft. The valid
    /// flag is dropped first, so every early return leaves TickCore without a freeze anchor for
    /// this tick.
    /// </summary>
    private void UpdateBodyFreeze()
    {
        _freezeCraftValid = false;
        // Patched-conic worlds and canonical worlds return here without changing any freeze.
        if (State.GravityModel != GravityModel.NBody || State.CanonicalBodies != null)
            return;
        var bodies = State.Bodies;
        // Freezing applies only once the ephemeris is seeded and current.
        if (!bodies.IsSeededFor(State.SolarSystem))
            return;
        // Example: if the ephemeris stands 0.5 s away from EvalTime and its TimeEpsilon is
        // smaller, nothing is frozen or thawed this tick and the last freeze stays as it was.
        if (Math.Abs(bodies.CurrentTime - State.EvalTime) > bodies.TimeEpsilon)
            return;

        Vessel? active = State.Vessels.Count > 0 ? State.ActiveVessel : null;
        // Without a usable active vessel that is still in the world and inside a system there is
        // no anchor, so every body is thawed instead of keeping an old freeze.
        if (active == null || !State.ContainsVessel(active) || State.Galaxy.IsInterstellar(active.Id))
        {
            bodies.ThawAll();
            return;
        }
        // The active craft's absolute state anchors the freeze.
        var craft = active.PrimaryBody.StateAtTime(State.EvalTime, State.BodyMotion);
        // Absolute position and velocity are the primary's state at EvalTime plus the vessel's
        // primary-relative state.
        _freezeCraftPosition = craft.Position + active.State.Position;
        _freezeCraftVelocity = craft.Velocity + active.State.Velocity;
        _freezeCraftValid = true;
        // A vessel about a root body passes radius zero; otherwise its distance from its primary
        // is passed.
        double craftRadius = active.PrimaryBody.Parent != null ? active.State.Position.Length : 0.0;
        bodies.UpdateFreeze(_freezeCraftPosition, active.PrimaryBody.Id, craftRadius);
    }

    // === Checkpoint ===

    internal void WriteCheckpoint(StateCheckpointArchive archive)
    {
        // Write order is TimeWarp, SleepResolver, then this simulator's own fields, and the
        // reading constructor visits them in exactly this order. An archive in reading mode is
        // refused, since restoring goes through ReadCheckpoint and a fresh simulator.
        if (archive.IsReading) throw new ArgumentException("Use a fresh simulator to restore a checkpoint.");
        TimeWarp.VisitCheckpoint(TimeWarp, archive);
        SleepResolver.VisitCheckpoint(archive);
        VisitCheckpoint(archive);
    }

    internal static Simulator ReadCheckpoint(
        WorldState world, MissionCatalog missions, ControlInput input, StateCheckpointArchive archive)
    {
        // Only a reading archive is accepted; the private constructor consumes it.
        if (!archive.IsReading) throw new ArgumentException("Checkpoint reader required.");
        return new Simulator(world, missions, input, archive);
    }

    /// <summary>
    /// Builds without activating the body ephemeris, takes the caller's input object, and replaces
    /// the default TimeWarp with one produced from the archive before reading the sleep resolver
    /// and own fields in write order.
    /// </summary>
    private Simulator(WorldState world, MissionCatalog missions, ControlInput input, StateCheckpointArchive archive)
        : this(world, missions, activateBodyEphemeris: false)
    {
        Input = input;
        TimeWarp = TimeWarp.VisitCheckpoint(null, archive);
        SleepResolver.VisitCheckpoint(archive);
        VisitCheckpoint(archive);
    }

    /// <summary>
    /// One routine both writes and reads: each archive call writes the passed value when writing
    /// and returns the stored value when reading, so the order of calls here is the checkpoint
    /// format and must change for both directions together.
    /// </summary>
    private void VisitCheckpoint(StateCheckpointArchive a)
    {
        // Rest-window fields come first, then the last active id, the hazard flag, the two flag
        // maps, navigation gravity, the planner and finally the message queue.
        _activeRest.VesselId = a.Text(_activeRest.VesselId);
        _activeRest.Seconds = a.Number(_activeRest.Seconds);
        _activeRest.AnchorPosition = new Vec2D(
            a.Number(_activeRest.AnchorPosition.X), a.Number(_activeRest.AnchorPosition.Y));
        _activeRest.AnchorAngle = a.Number(_activeRest.AnchorAngle);
        _activeRest.HeadingSum = a.Number(_activeRest.HeadingSum);
        _activeRest.FractionSum = a.Number(_activeRest.FractionSum);
        _activeRest.Count = a.Integer(_activeRest.Count);
        _lastActiveVesselId = a.Text(_lastActiveVesselId);
        _hazardsInitialized = a.Boolean(_hazardsInitialized);
        a.Map(_wasInAtmosphere.Map, static (archive, value) => archive.Boolean(value));
        a.Map(_wasSubmerged.Map, static (archive, value) => archive.Boolean(value));
        // Reading fills the two flag maps through their underlying dictionaries, after which Touch
        // is called on each map.
        if (a.IsReading)
        {
            _wasInAtmosphere.Touch();
            _wasSubmerged.Touch();
        }
        // A null multiplier reference reads back as default gravity parameters; otherwise the
        // parameters are rebuilt from the stored multipliers.
        var multipliers = a.Reference(_navigationGravity.CheckpointMultipliers);
        if (a.IsReading)
            _navigationGravity = multipliers == null ? default : new GravityParameters(multipliers);
        _transferPlanner.VisitCheckpoint(a);
        // The count goes first; reading then expects exactly that many messages, each as sender,
        // target, name and data.
        int count = a.Count(_automationMessages.Count);
        if (count > AutomationMessageCapacity)
            throw new ArgumentException("Checkpoint automation message limit exceeded.");
        if (a.IsReading)
        {
            // Sender and target may be null, but a message without a name makes the checkpoint
            // invalid.
            for (int i = 0; i < count; i++) _automationMessages.Add(new(a.Text(null), a.Text(null),
                a.Text(null) ?? throw new ArgumentException("Missing checkpoint automation message name."), a.Number(0)));
            // Returning here keeps the writing loop below from running on a read.
            return;
        }
        foreach (var message in _automationMessages)
        {
            a.Text(message.SenderVesselId);
            a.Text(message.TargetVesselId);
            a.Text(message.Name);
            a.Number(message.Data);
        }
    }

    public WorldState State { get; }
    public ControlInput Input { get; }
    public MissionCatalog MissionCatalog { get; }
    public TimeWarp TimeWarp { get; } = new(null);
    /// <summary>
    /// When false, SecondsUntilBodyBurn ignores the transfer intercept burn and the capture marker,
    /// so warp slows only for a manual maneuver node or a Lagrange schedule.
    /// </summary>
    public bool SlowForPlannedBurns { get; set; } = true;
    /// <summary>
    /// Frames are pushed at the end of each TickCore for a controllable or bare active vessel
    /// outside a shared world; its keys are moved whenever the clock is shifted.
    /// </summary>
    public RewindHistory RewindHistory { get; } = new();
    private readonly List<Vessel> _overheatSnapshotScratch = [];
    private readonly HashSet<Vessel> _thermalNoOverLimit = [];
    private readonly List<Vessel> _integrationSnapshotScratch = [];
    /// <summary>
    /// Preallocated at the capacity, so queueing up to the limit never grows the list.
    /// </summary>
    private readonly List<AutomationMessage> _automationMessages =
        new(AutomationMessageCapacity);
    private readonly CommListening _commListening = new();
    /// <summary>
    /// An absolute sim time, not a duration. ResetAutomationAdvanceLimit sets it to infinity at the
    /// start of each moving tick, programs lower it through LimitAutomationAdvanceTo, and TickCore
    /// shortens the step so the clock does not pass it.
    /// </summary>
    private double _automationAdvanceLimit = double.PositiveInfinity;
    /// <summary>
    /// Lowest warp rung any program requested this tick; TickCore passes it to
    /// MaybeAdjustForOrbitTapWarp.
    /// </summary>
    private int _automationWarpLimit = int.MaxValue;
    /// <summary>
    /// Per-vessel atmosphere and submersion flags from earlier frames; checkpoints carry them,
    /// encounter copies copy them, and ResetAfterRewind rebuilds them from the current positions.
    /// </summary>
    private readonly VesselFlagMap _wasInAtmosphere = new();
    private readonly VesselFlagMap _wasSubmerged = new();
    public SleepResolver SleepResolver { get; } = new();
    private readonly FlightLogRecorder _flightLog = new();
    /// <summary>
    /// One-slot output buffer reused by FollowPlayerThroughSplits, so each call to
    /// SplitControlPolicy.Assign needs no new array.
    /// </summary>
    private readonly SplitControlPolicy.Assignment[] _localAssignment = new SplitControlPolicy.Assignment[1];
    /// <summary>
    /// Reused sets for UpdateRailsHazardAlerts; both are left empty whenever that method returns.
    /// </summary>
    private readonly HashSet<string> _hazardAlertKeep = [];
    private readonly List<string> _hazardAlertDrop = [];

    public System.Action<string>? DebugLog { get; set; }
    /// <summary>
    /// Invoked with the clock displacement after a rebase, where it is negative, or after a restore
    /// alignment, so listeners can move their own time keys by the same amount.
    /// </summary>
    public System.Action<double>? ClockShifted { get; set; }
    /// <summary>
    /// Only an explicit true lets TickCore rebase the system clock; a null callback or false leaves
    /// the clock alone.
    /// </summary>
    public Func<bool>? SystemClockRebaseAllowed { get; set; }

    // Reports autopilot headings, periods, and non-fatal guidance requests.
    public System.Action<string>? GuidanceLog { get; set; }
    /// <summary>
    /// When null, Profile hands out the shared no-op scope and ProfileCount does nothing.
    /// </summary>
    public ISimProfiler? Profiler { get; set; }
    /// <summary>
    /// Rounding remainder that TakeClockStep still owes the clock; it is zeroed whenever the clock
    /// is shifted, aligned or rewound, since a remainder measured against the old reading no longer
    /// applies.
    /// </summary>
    double _clockCarrySeconds;
    // Clocks whose last place is at most this fine take steps exactly; coarser
    // clocks carry the rounding remainder into the next step.
    const double ExactClockLastPlaceSeconds = 2e-9;

    /// <summary>
    /// Planner for the active vessel over the world's shared navigation; encounter copies and
    /// checkpoints carry its state.
    /// </summary>
    PilotTransferPlanner _transferPlanner;
    /// <summary>
    /// Gravity parameters the current plans were made under; when State.Gravity differs, TickCore
    /// drops the transfer, maneuver and capture plans and resets the workers.
    /// </summary>
    GravityParameters _navigationGravity;
    /// <summary>
    /// Active vessel id as of the previous moving tick, used to detect a switch of active vessel.
    /// </summary>
    string? _lastActiveVesselId;
    /// <summary>
    /// False until the first moving tick has refreshed every vessel's hazard; ResetAfterRewind sets
    /// it false again.
    /// </summary>
    bool _hazardsInitialized;
    /// <summary>
    /// Rest-window state of the active vessel, advanced by reference in PilotRestResolver.Step and
    /// exposed through ActiveParkWindow.
    /// </summary>
    PilotRestState _activeRest;

    /// <summary>
    /// Share of the smoothed frame length used as the measured step when N-body dynamics and body
    /// approach limit warp.
    /// </summary>
    const double BodyTierFrameShare = 0.75;
    /// <summary>
    /// Weight given to each new frame in the smoothed frame length.
    /// </summary>
    const double NominalFrameSmoothing = 0.05;
    double _nominalFrameSeconds;

    /// <summary>
    /// Caps the handoffs ResolveSoi applies to one vessel in one substep.
    /// </summary>
    const int MaxSoiHandoffsPerTick = 8;
    /// <summary>
    /// After a handoff the next search starts this far past the crossing, so the boundary just
    /// crossed is not found again at its own time.
    /// </summary>
    const double SoiHandoffStepSeconds = 0.001;

    const double ConicSpeedBoundTolerance = 1e-6;
    /// <summary>
    /// Above rung 8 a sail-only burn's step must stay within this share of the warped burn period.
    /// </summary>
    const double SailWarpPeriodShare = 0.9375;
    /// <summary>
    /// A rung is allowed only when this many steps' worth of travel still fits in the distance to
    /// the burn shell; for a 40 km distance, one step may move at most 5 km.
    /// </summary>
    const double VacuumBurnShellMargin = 8.0;
    /// <summary>
    /// A vessel that fails the quiet test is marked awake without testing for this many following
    /// checks.
    /// </summary>
    const long DormancyRetryChecks = 30L;
    /// <summary>
    /// Extra height added over the contact radius in the dormancy floor, the burn shell and the
    /// near-surface warp test.
    /// </summary>
    const double DormantClearanceMeters = 1000.0;
    const double DormantClearanceFraction = 1e-6;

    /// <summary>
    /// System id the active vessel was in on the last tick it was inside a system, or null while it
    /// is between stars; UpdateWarpAtStars compares it with the current system.
    /// </summary>
    string? _warpSystemId;

    /// <summary>
    /// Read-only view of the active rest window for callers outside the class.
    /// </summary>
    internal (double Seconds, Vec2D AnchorPosition, double AnchorAngle, double HeadingSum, double FractionSum, int Count)
        ActiveParkWindow => (_activeRest.Seconds, _activeRest.AnchorPosition, _activeRest.AnchorAngle,
            _activeRest.HeadingSum, _activeRest.FractionSum, _activeRest.Count);

    /// <summary>
    /// Public entry: runs the full setup, including the gravity model, the body ephemeris and the
    /// career cheat rules.
    /// </summary>
    public Simulator(WorldState state, MissionCatalog? missionCatalog = null)
        : this(state, missionCatalog, activateBodyEphemeris: true)
    {
    }

    /// <summary>
    /// With activateBodyEphemeris false, as for checkpoint restore and encounter copies, the
    /// gravity model and ephemeris are left as the world has them, the planner comes from the
    /// checkpoint factory, and navigation gravity stays default until the restore or copy sets it.
    /// </summary>
    private Simulator(WorldState state, MissionCatalog? missionCatalog, bool activateBodyEphemeris)
    {
        State = state;
        if (activateBodyEphemeris)
            State.InitializeGravityModel(State.GravityModel);
        _transferPlanner = activateBodyEphemeris
            ? new PilotTransferPlanner(State, State.Navigation)
            : PilotTransferPlanner.CreateForCheckpoint(State, State.Navigation);
        // An explicit catalog wins; otherwise training, then assignment, then the default catalog.
        MissionCatalog = missionCatalog ?? (state.Progression.IsTraining
            ? TrainingCatalog.Stock.Missions
            : state.Progression.IsAssignment
                ? SponsoredAssignment.Missions
                : MissionCatalog.Default);
        Input = new ControlInput();
        if (activateBodyEphemeris)
            State.ActivateBodyEphemeris();
        _navigationGravity = activateBodyEphemeris ? State.Gravity : default;
        if (activateBodyEphemeris)
            State.EnforceCareerCheatRestrictions();
    }

    private Simulator(Simulator source, SolarSystem? system)
        : this(source, source.State.CopySimulationState(system))
    {
    }

    /// <summary>
    /// Copy constructor: the world state passed in is already a copy; input, warp and sleep
    /// resolver are snapshots of the source, and CopyEncounterContinuation brings over planner and
    /// flag state.
    /// </summary>
    private Simulator(Simulator source, WorldState state)
        : this(state, source.MissionCatalog, activateBodyEphemeris: false)
    {
        Input = source.Input.Snapshot();
        TimeWarp = source.TimeWarp.Snapshot();
        SleepResolver = source.SleepResolver.Snapshot();
        CopyEncounterContinuation(source);
    }

    /// <summary>
    /// Brings over everything a copy needs to continue the source's next tick: a planner copy bound
    /// to this world, navigation gravity, rest window, active id, hazard flag, queued messages and
    /// per-vessel flags.
    /// </summary>
    private void CopyEncounterContinuation(Simulator source)
    {
        _transferPlanner = source._transferPlanner.CopyForSimulation(State, State.Navigation, null, true);
        _navigationGravity = source._navigationGravity;
        _activeRest = source._activeRest;
        _lastActiveVesselId = source._lastActiveVesselId;
        _hazardsInitialized = source._hazardsInitialized;
        _automationMessages.Clear();
        _automationMessages.AddRange(source._automationMessages);
        _wasInAtmosphere.Clear();
        _wasSubmerged.Clear();
        // A subset copy keeps only the flags of vessels it still holds.
        bool subset = State.Vessels.Count != source.State.Vessels.Count;
        // A copy holding a different number of vessels is treated as a subset and keeps only flags
        // of vessels it contains; an equal count copies every flag.
        foreach (var entry in source._wasInAtmosphere.Map)
            if (!subset || State.ById(entry.Key) != null)
                _wasInAtmosphere.Add(entry.Key, entry.Value);
        foreach (var entry in source._wasSubmerged.Map)
            if (!subset || State.ById(entry.Key) != null)
                _wasSubmerged.Add(entry.Key, entry.Value);
    }

    /// <summary>
    /// Rewinds this simulator onto the source's state: pending planner work is discarded and
    /// dormant vessels are woken before the world is overwritten, then input, warp, sleep and
    /// continuation state follow and derived caches are cleared.
    /// </summary>
    internal void RestoreEncounterStateFrom(Simulator source)
    {
        DiscardEncounterWork();
        WakeAllDormant();
        State.RestoreSimulationStateFrom(source.State);
        source.Input.CopyTo(Input);
        TimeWarp.RestoreFrom(source.TimeWarp);
        SleepResolver.RestoreFrom(source.SleepResolver);
        CopyEncounterContinuation(source);
        ClearEncounterDerivedCaches();
    }

    /// <summary>
    /// Like RestoreEncounterStateFrom, but the source's world refills this world through the
    /// supplied scratch; ClearEncounterDerivedCaches wakes dormant vessels afterwards.
    /// </summary>
    internal void RefillEncounterCheckpoint(Simulator source, RewindFrameScratch scratch)
    {
        DiscardEncounterWork();
        source.State.RefillSimulationCheckpoint(State, scratch);
        source.Input.CopyTo(Input);
        TimeWarp.RestoreFrom(source.TimeWarp);
        SleepResolver.RestoreFrom(source.SleepResolver);
        CopyEncounterContinuation(source);
        ClearEncounterDerivedCaches();
    }

    /// <summary>
    /// Drops state derived from the previous world: dormancy marks, scratch snapshots and the
    /// flight log's working state.
    /// </summary>
    internal void ClearEncounterDerivedCaches()
    {
        WakeAllDormant();
        _overheatSnapshotScratch.Clear();
        _integrationSnapshotScratch.Clear();
        _flightLog.Clear();
    }

    /// <summary>
    /// Full copy of this simulator for encounter work, optionally with a different solar system.
    /// </summary>
    internal Simulator CopyForEncounter(SolarSystem? system = null) => new(this, system);

    internal Simulator CopySubsetForEncounter(IReadOnlySet<string> vesselIds) =>
        new(this, State.CopySimulationSubset(vesselIds));

    internal Simulator CopySubsetForEncounter(IReadOnlySet<string> vesselIds, string activeVesselId, bool withSurvey = true) =>
        new(this, State.CopySimulationSubset(vesselIds, activeVesselId, withSurvey, null));

    /// <summary>
    /// Resets only the active planner's worker; background route planners keep theirs.
    /// </summary>
    internal void DiscardEncounterWork() => _transferPlanner.ResetWorker();

    internal void UseGravityAssistWorker(GravityAssistPlanWorker worker) =>
        _transferPlanner.UseGravityAssistWorker(worker);

    /// <summary>
    /// Rules in order: assignments never allow EVA, a career program asks its policy, any other
    /// non-story mode allows it, and in a story the accepted mission may forbid it, the first_eva
    /// mission itself allows it, and otherwise EVA opens only once first_eva has ever been
    /// completed.
    /// </summary>
    public bool EvaExitAllowed
    {
        get
        {
            if (State.Progression.IsAssignment)
                return false;
            if (State.Progression.Program != null)
                return ProgramPolicy.Allows(State.Progression, ProgramCapability.Eva);
            if (!State.Progression.IsStory)
                return true;
            string? accepted = State.Progression.AcceptedMissionId;
            if (accepted != null && MissionCatalog.TryById(accepted)?.AllowEva == false)
                return false;
            if (accepted == "first_eva")
                return true;
            return State.MissionStates.TryGetValue("first_eva", out var state) && state.HasEverCompleted;
        }
    }

    public string? SplitClaimKey { get; set; }

    /// <summary>
    /// Without a SplitClaimKey the claimant gets an empty key and one pattern of the three flags;
    /// with a key it carries that key and the opposite setting of the last two flags.
    /// </summary>
    private SplitControlPolicy.Claimant LocalClaimant(string? vesselId)
    {
        string? key = SplitClaimKey;
        if (string.IsNullOrEmpty(key))
            return new SplitControlPolicy.Claimant("local", vesselId, "", true, true, false);
        return new SplitControlPolicy.Claimant("local", vesselId, key, true, false, true);
    }

    /// <summary>
    /// Each dock event involving the active vessel is recorded as a claim for the local player
    /// before splits are resolved.
    /// </summary>
    private void FollowPlayerThroughTopologyChanges()
    {
        var events = State.SimEvents;
        for (int i = 0; i < events.Count; i++)
            if (events[i] is DockedEvent docked && docked.WasActive)
                SplitControlPolicy.RecordDockClaim(State, docked, LocalClaimant(State.ActiveVesselId),
                    docked.ActiveWasGuest);
        FollowPlayerThroughSplits();
    }

    private void FollowPlayerThroughSplits()
    {
        // Nothing to resolve when no vessel has split; the active vessel then stays as it is.
        if (!SplitControlPolicy.AnySplits(State))
            return;
        SplitControlPolicy.Claimant[] local = [LocalClaimant(State.ActiveVesselId)];
        SplitControlPolicy.Assign(State, local, _localAssignment);
        var assignment = _localAssignment[0];
        // The active vessel switches only when the policy decided and the chosen vessel still
        // exists.
        if (assignment.Decided && State.ById(assignment.VesselId) != null)
            State.ActiveVesselId = assignment.VesselId;
    }

    /// <summary>
    /// Tells which integrator the vessel would take right now; the player's input is considered
    /// only when the warp rate allows physical controls.
    /// </summary>
    public string DebugPath(Vessel vessel) =>
        PoweredFlightIntegrator.RequiresNumericIntegration(State, vessel,
            PhysicalInputFor(vessel, TimeWarp.PhysicalControlsAvailable ? Input : null))
            ? "NUMERIC"
            : "RAILS";

    // A smoothed frame length; a single long frame moves it by at most one nominal frame.
    private double NominalFrameSeconds(double frameDt)
    {
        // Non-positive or non-finite frames leave the average untouched. Example: with a 0.016 s
        // average and a 0.5 s frame, the frame is clipped to 0.032 s and the average becomes 0.016
        // + 0.016 × 0.05 = 0.0168 s. The first valid frame seeds the average directly.
        if (!(frameDt > 0.0) || !double.IsFinite(frameDt))
            return _nominalFrameSeconds > 0.0 ? _nominalFrameSeconds : frameDt;
        _nominalFrameSeconds = _nominalFrameSeconds > 0.0
            ? _nominalFrameSeconds +
              (Math.Min(frameDt, 2.0 * _nominalFrameSeconds) - _nominalFrameSeconds) * NominalFrameSmoothing
            : frameDt;
        return _nominalFrameSeconds;
    }

    /// <summary>
    /// Set once TickCore has run the dormancy check; the three fields after it remember the
    /// flight-log, discovery and catalog inputs the last check ran under.
    /// </summary>
    bool _dormancyCheckedThisTick;
    bool _dormancyFlightLog;
    bool _dormancyDiscovery;
    int _dormancyGeneration = -1;
    /// <summary>
    /// One-entry cache of the last primary's bounds in front of _dormancyBodies, both filled by
    /// OnQuietConic.
    /// </summary>
    CelestialBody? _dormancyBody;
    DormancyBounds _dormancyBounds;
    /// <summary>
    /// Keys of the cached stellar departure: the rails object, vessel, target system and cruise
    /// speed it was solved for; ClearStellarDepartureCache resets them.
    /// </summary>
    RailsState? _stellarDepartureRails;
    string? _stellarDepartureVesselId;
    string? _stellarDepartureTargetId;
    double _stellarDepartureCruise = double.NaN;
    StellarDepartureSolution? _stellarDepartureCache;

    // Physical surface floors are cached per primary for one dormancy check.
    private readonly Dictionary<CelestialBody, DormancyBounds> _dormancyBodies =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Per-body dormancy floors: clear radius, minimum speed, whether discovery records are kept
    /// with the approach record, and the contact bound used for impacts.
    /// </summary>
    private readonly record struct DormancyBounds(
        double ClearRadius, double MinSpeed, bool RecordsKept, double ApproachRecord, double ImpactBound);

    /// <summary>
    /// Scratch arrays for encounter pilots, replaced when a larger one is needed.
    /// </summary>
    private Vessel[] _encounterPilotsScratch = Array.Empty<Vessel>();
    private bool[] _encounterAutonomousScratch = Array.Empty<bool>();
    private readonly ThermalBodyMotionCache _thermalBodyMotion = new();
    private Dictionary<Vessel, CleanSleeper> _cleanSleepers = new(ReferenceEqualityComparer.Instance);
    private Dictionary<Vessel, CleanSleeper> _cleanSleepersNext = new(ReferenceEqualityComparer.Instance);
    private readonly NBodyCoast _nbodyCoast = new();
    private Vessel[] _flownScratch = Array.Empty<Vessel>();

    /// <summary>
    /// Created on first use through Dormancy; _dormantThisTick points to it only when the current
    /// check left at least one vessel dormant, and null means every vessel runs normally.
    /// </summary>
    private DormantOrbits? _dormancy;
    private DormantOrbits? _dormantThisTick;
    internal DormantOrbits Dormancy => _dormancy ??= new DormantOrbits(State);
    internal int DormantCount => _dormantThisTick?.Count ?? 0;

    /// <summary>
    /// Clears all dormant marks and the per-tick view, so every vessel counts as awake until
    /// CheckDormancy runs again.
    /// </summary>
    private void WakeAllDormant()
    {
        _dormancy?.WakeAll();
        _dormantThisTick = null;
    }

    // Dormancy is only sound in a patched-conic world without interstellar
    // travel, infinite fuel, cheats or disabled scorch marks.
    private bool WorldAllowsDormancy() =>
        State.GravityModel != GravityModel.NBody &&
        State.CanonicalBodies == null &&
        State.Galaxy.InterstellarVessels.Count == 0 &&
        !State.AnyInfiniteFuel &&
        !State.HasPlayerCheats &&
        !State.NoScorchMarks;

    // Marks every vessel that stays on a quiet conic as dormant for this tick.
    // A vessel that fails the check is not retried for a number of checks.
    private void CheckDormancy(ReadOnlySpan<VesselControl> controls, bool explicitPilots)
    {
        // The per-tick view is cleared first; if dormancy is disabled or the world rules it out,
        // every vessel is woken and the tick runs without skips.
        _dormantThisTick = null;
        if (DormantOrbits.Disabled || !WorldAllowsDormancy())
        {
            _dormancy?.WakeAll();
            return;
        }

        var dormancy = Dormancy;
        // stamp is the check number before this check begins and probe the one after; a record
        // stamped with the former comes from the previous check.
        long stamp = dormancy.Check;
        dormancy.BeginCheck();
        long probe = dormancy.Check;
        Vessel? active = State.ActiveVesselId is { } id ? State.ById(id) : null;
        // Without explicit pilots both inputs are on; with explicit pilots they follow program
        // progression.
        bool log = !explicitPilots || ProgramProgressionConfigured;
        bool discovery = !explicitPilots || (ProgramProgressionConfigured && ProgramProgressionEnabled);
        int generation = PartCatalog.Generation;
        // A record stays settled only while the logging, discovery and catalog inputs are unchanged.
        bool unchanged = log == _dormancyFlightLog && discovery == _dormancyDiscovery &&
            generation == _dormancyGeneration;
        _dormancyFlightLog = log;
        _dormancyDiscovery = discovery;
        _dormancyGeneration = generation;
        // Body bounds are rebuilt on every check, so a change to structures or records takes
        // effect at the next check.
        _dormancyBody = null;
        _dormancyBodies.Clear();
        var vessels = State.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            Vessel vessel = vessels[i];
            VesselCaches? cache = vessel.Caches;
            // A vessel without caches has no dormancy record and stays awake.
            if (cache == null)
            {
                dormancy.MarkAwake(i, null);
                continue;
            }
            // Settled means the inputs are unchanged and this dormancy set made the record in the
            // previous check; such a vessel takes the StaysQuiet test and bypasses the retry
            // window.
            bool settled = unchanged && ReferenceEquals(cache.Dormancy.Owner, dormancy) &&
                cache.Dormancy.Stamp == stamp;
            // Example: a vessel failing at check 100 gets RetryCheck 130, so checks 101 to 129
            // mark it awake untested and check 130 tests it again.
            if (!settled && cache.Dormancy.RetryCheck > probe)
            {
                dormancy.MarkAwake(i, cache);
                continue;
            }
            bool quiet = settled ? StaysQuiet(vessel, cache, active, controls) :
                Quiet(vessel, cache, active, controls);
            // The last argument is true only when the record's lowest impact is at or above this
            // body's contact bound and its impact speed is finite.
            if (quiet)
                dormancy.MarkDormant(i, vessel, cache,
                    cache.Dormancy.ImpactLowest >= _dormancyBounds.ImpactBound &&
                    double.IsFinite(cache.Dormancy.ImpactMaxSpeed));
            else
            {
                dormancy.MarkAwake(i, cache);
                cache.Dormancy.RetryCheck = probe + DormancyRetryChecks;
            }
        }
        dormancy.EndCheck();
        // Only a non-empty set becomes visible to the rest of the tick.
        if (dormancy.Count > 0)
            _dormantThisTick = dormancy;
    }

    // Recheck dormant vessels whose record may have been invalidated since the check.
    private void RecheckDormancy()
    {
        // Re-tests each vessel marked dormant this tick and wakes any whose record no longer
        // holds, for example after a control or automation change made since the check.
        DormantOrbits? dormant = _dormantThisTick;
        if (dormant == null)
            return;
        Vessel? active;
        active = State.ActiveVesselId is { } id ? State.ById(id) : null;
        var vessels = State.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            if (!dormant.Skips(i))
                continue;
            Vessel vessel = vessels[i];
            if (!StillOnRecord(vessel, vessel.Caches!, active))
                dormant.Wake(vessel);
        }
    }

    /// <summary>
    /// A dormant record holds only while nothing that could move the vessel off its conic has
    /// changed: it is local, awake, unheld, not active, not automated or script-bound, on the same
    /// rails with matching signatures, with the same kind and blueprint object, and its engine is
    /// off.
    /// </summary>
    private bool StillOnRecord(Vessel v, VesselCaches c, Vessel? active)
    {
        ref readonly var record = ref c.Dormancy;
        return !v.Remote && !v.Ghost && !v.FrozenByHost && !v.SuspendedByWarp &&
            !v.Sleeping && !v.RestHeld && !v.ClearingAfterSync &&
            v.Kind == record.Kind && ReferenceEquals(v.Blueprint, record.Blueprint) &&
            !ReferenceEquals(v, active) && v.Autopilot == null && v.AutopilotInput == null &&
            !ScriptBoundTo(v) && !v.RailsDeferred &&
            ReferenceEquals(v.Rails, record.Rails) && RailsSignaturesMatch(v) &&
            !v.State.EngineOn;
    }

    /// <summary>
    /// A vessel is quiet when its lowest radius clears the body's floor and its slowest speed
    /// squared reaches the speed floor squared; a body with a zero speed floor, such as a gas body
    /// or black hole, never passes.
    /// </summary>
    private bool OnQuietConic(Vessel v, double lowest, double slowestSquared)
    {
        var body = v.PrimaryBody;
        // Bounds are computed once per body per check and cached; consecutive vessels about the
        // same body reuse the last entry without a dictionary lookup.
        if (!ReferenceEquals(body, _dormancyBody))
        {
            if (!_dormancyBodies.TryGetValue(body, out _dormancyBounds))
            {
                DormancyFloors(body, out double clearRadius, out double minSpeed);
                bool kept = DiscoveryLog.RecordsKeptAround(State, body, out double approach);
                double impact = double.PositiveInfinity;
                // The contact bound is computed only for bodies that have a speed floor, and it is
                // also noted on the dormancy set for that body.
                if (minSpeed > 0.0)
                {
                    impact = RailsImpactResolver.ConservativeContactBound(State, body);
                    Dormancy.NoteImpactBound(body, impact);
                }
                _dormancyBounds = new(clearRadius, minSpeed, kept, approach, impact);
                _dormancyBodies[body] = _dormancyBounds;
            }
            _dormancyBody = body;
        }
        var bounds = _dormancyBounds;
        // The negated comparisons make a NaN radius or speed fail the test instead of passing it.
        if (!(bounds.MinSpeed > 0.0) || !(lowest >= bounds.ClearRadius) ||
            !(slowestSquared >= bounds.MinSpeed * bounds.MinSpeed))
            return false;
        // With discovery active, the default vessel kind stays dormant only
        // above the body's kept approach record.
        return !_dormancyDiscovery || v.Kind != default(VesselKind) ||
            bounds.RecordsKept && Math.Max(0.0, lowest - body.MaxContactRadius) >= bounds.ApproachRecord;
    }

    // Gas bodies and black holes give no floor; otherwise the floor clears the
    // surface, structures and atmosphere, and the speed floor covers surface rest.
    private void DormancyFloors(CelestialBody body, out double clearRadius, out double minSpeed)
    {
        // An infinite clear radius with a zero speed floor is the no-floor result that
        // OnQuietConic always rejects.
        clearRadius = double.PositiveInfinity;
        minSpeed = 0.0;
        if (body.Gas != null || body.IsBlackHole)
            return;
        // The clear radius starts at the higher of the surface bound and contact radius, plus the
        // clearance and the tallest structure deck, and rises to the atmosphere's outer radius
        // when the body has one.
        clearRadius = Math.Max(body.MaxSurfaceRadiusUpperBound, body.MaxContactRadius) +
            DormantClearanceMeters + SurfaceContactResolver.MaxStructureDeckTop(State, body);
        if (body.Atmosphere != null)
            clearRadius = Math.Max(clearRadius, body.AtmosphereOuterRadius);
        // Example: on a dry body the base speed is 1.5 m/s, so the speed floor is 2 × 1.5 + 1 = 4
        // m/s; water whose quiet speed is 3 m/s raises it to 7 m/s.
        double speed = Math.Max(1.0, 1.5);
        if (body.Water is { } water)
            speed = Math.Max(speed, FloatingRest.MaxQuietSpeed(water));
        minSpeed = 2 * speed + 1.0;
    }

    /// <summary>
    /// True when the world's active script is a pilot automation bound to this vessel.
    /// </summary>
    private bool ScriptBoundTo(Vessel v) => State.ActiveScript is IPilotFlightAutomation p &&
        p.VesselId == v.Id;

    /// <summary>
    /// Checks the foreground transfer first, then every background transfer.
    /// </summary>
    private bool InFuelTransfer(Vessel v)
    {
        if (State.FuelTransfer is { } active && active.VesselId == v.Id)
            return true;
        var transfers = State.BackgroundFuelTransfers;
        for (int i = 0; i < transfers.Count; i++)
            if (transfers[i].VesselId == v.Id)
                return true;
        return false;
    }

    /// <summary>
    /// Rebuilds grab groups and starts a carry for each movable group whose members can all move
    /// together this step; FinishGrabCarry closes the carried groups.
    /// </summary>
    private void PrepareGrabCarry(double preTickSimTime, double effRate,
        ControlInput? activePhysicalInput, ReadOnlySpan<VesselControl> controls, bool explicitPilots)
    {
        var graph = State.GrabGroups;
        graph.ResetCarry();
        graph.Build(State);
        if (graph.GroupCount == 0)
            return;
        // Above 10× the step counts as warped, and a member's numeric integration no longer keeps
        // its group out of the carry.
        bool warpedStep = effRate > 10.0;
        for (int g = 0; g < graph.GroupCount; g++)
        {
            if (graph.IsFixed(g))
                continue;
            bool ordinary = true;
            for (int m = graph.GroupSize(g), j = 0; j < m && ordinary; j++)
            {
                Vessel member = graph.Member(g, j);
                if (member.Sleeping)
                    // A sleeping member is owned by the sleeper's own guards.
                    ordinary = false;
                else if (!warpedStep &&
                         PoweredFlightIntegrator.RequiresNumericIntegration(State, member,
                             PhysicalInputFor(member, activePhysicalInput, controls, explicitPilots)))
                    // Outside a warped step, a numerically integrated member keeps its own cadence.
                    ordinary = false;
            }
            if (ordinary)
                graph.BeginCarry(State, g, preTickSimTime);
        }
    }

    /// <summary>
    /// Closes each carried group and applies its outcome to the members still in the world.
    /// </summary>
    private void FinishGrabCarry(double preTickSimTime)
    {
        var graph = State.GrabGroups;
        for (int g = 0; g < graph.GroupCount; g++)
        {
            if (!graph.IsCarried(g))
                continue;
            Vessel leader = graph.Root(g);
            var outcome = graph.EndCarry(State, g);
            for (int m = graph.GroupSize(g), j = 0; j < m; j++)
            {
                Vessel member = graph.Member(g, j);
                if (!State.ContainsVessel(member))
                    continue;
                switch (outcome)
                {
                    case GrabGroupGraph.CarryOutcome.Moved:
                        // A moved member's hazard is refreshed only when the group relents for it.
                        if (!graph.CarryRelent(g))
                            continue;
                        RefreshHazard(member);
                        continue;
                    // The leader keeps its state; only followers are frozen.
                    case GrabGroupGraph.CarryOutcome.Frozen:
                        if (ReferenceEquals(member, leader))
                            continue;
                        // The group stopped; members other than the leader are suspended in place.
                        if (!member.SuspendedByWarp)
                            FloatingRest.MarkFrozen(member, State.EvalTime,
                                FloatingRest.IsAfloat(member));
                        // Rails and hazard are dropped because the frozen member no longer follows
                        // a conic.
                        member.SuspendedByWarp = true;
                        member.Rails = null;
                        member.HazardPoint = null;
                        continue;
                    case GrabGroupGraph.CarryOutcome.LeaderLost:
                        // Without a leader, each member falls back to its own rails.
                        if (member.Rails == null || !RailsSignaturesMatch(member))
                            member.Rails = PoweredFlightIntegrator.CaptureRails(member, preTickSimTime,
                                State.EffectiveMu(member.PrimaryBody));
                        // Rails are recaptured at the pre-tick time only when missing or no longer
                        // matching the vessel's state, and are then propagated to the current sim
                        // time.
                        if (member.Rails != null)
                            PropagateOnRails(member, State.SimTime);
                        member.HazardPoint = null;
                        continue;
                }
            }
        }
    }

    private bool ActiveIsInterstellar() => InterstellarAnchor() != null;

    // The active vessel when it is between stars; with no active vessel, the
    // first vessel between stars.
    private Vessel? InterstellarAnchor()
    {
        // Quick exit when no vessel is between stars. An existing active vessel decides alone:
        // when it is inside a system the result is null even if other vessels are between stars.
        if (State.Galaxy.InterstellarVessels.Count == 0)
            return null;
        var active = State.ById(State.ActiveVesselId);
        if (active != null)
            return State.Galaxy.IsInterstellar(active.Id) ? active : null;
        var vessels = State.Vessels;
        for (int i = 0; i < vessels.Count; i++)
            if (State.Galaxy.IsInterstellar(vessels[i].Id))
                return vessels[i];
        return null;
    }

    // Once every vessel is between stars and the clock passes the threshold,
    // the clock is shifted back to zero.
    private void RebaseClockBetweenStars(double threshold)
    {
        // Any vessel still inside a system blocks the rebase. The clock reading itself is the
        // shift, so rewind keys and listeners move back by it and the rounding carry is dropped.
        if (State.SimTime < threshold) return;
        for (int i = 0; i < State.Vessels.Count; i++)
            if (!State.Galaxy.IsInterstellar(State.Vessels[i].Id)) return;
        double shift = State.SimTime;
        State.ShiftClock(shift);
        _clockCarrySeconds = 0.0;
        RewindHistory.ShiftKeys(-shift);
        ClockShifted?.Invoke(-shift);
    }

    /// <summary>
    /// While a gravity-assist search is live the rebase waits for the larger limit; when it then
    /// happens the search is reset and its generation counter advanced.
    /// </summary>
    private void RebaseSystemClock()
    {
        bool activeSearch = State.GravityAssistProposal != null || State.GravityAssistStage != null ||
            State.GravityAssistSearchStatus == GravityAssistSearchStatus.Searching;
        if (activeSearch && State.SimTime < SystemClockRebaseLimitSeconds)
            return;
        // Read before the world rebases and used as the shift for rewind keys and listeners.
        double shift = State.SimTime;
        // The world may decline the rebase; then nothing else is touched.
        if (!State.RebaseSystemClock(SystemClockRebaseThresholdSeconds))
            return;
        _clockCarrySeconds = 0.0;
        // Plans computed against the old clock are dropped and every transfer worker is reset.
        State.Transfer = null;
        State.StellarDeparture = null;
        State.ManeuverPlan = null;
        State.CaptureBurnMarker = null;
        if (activeSearch)
        {
            State.ResetGravityAssist(GravityAssistSearchStatus.None);
            State.Navigation.GravityAssistSearchGeneration++;
        }
        ResetTransferWorker();
        RewindHistory.ShiftKeys(-shift);
        ClockShifted?.Invoke(-shift);
    }

    /// <summary>
    /// Example: if this world has shifted its clock by 1000 s in total and the frame by 400 s,
    /// rewind keys and listeners move by +600 s. Zero or non-finite displacements change nothing.
    /// </summary>
    public void AlignClockForRestore(WorldState frame)
    {
        double displacement = State.ClockShiftTotal - frame.ClockShiftTotal;
        if (displacement == 0.0 || !double.IsFinite(displacement)) return;
        _clockCarrySeconds = 0.0;
        RewindHistory.ShiftKeys(displacement);
        ClockShifted?.Invoke(displacement);
    }

    public double LastPhysicsWallSeconds { get; private set; }
    public bool LastTickWarpedBurn { get; private set; }

    /// <summary>
    /// Per-tick outputs are reset before anything can return early, and the body forecast scope
    /// stays in force for the whole tick.
    /// </summary>
    public void Tick(double frameDt, double maxSimAdvance = double.PositiveInfinity)
    {
        LastPhysicsWallSeconds = 0.0;
        LastTickWarpedBurn = false;
        using var forecastScope = BodyForecast.Use(State.Forecast?.Conic);
        TickCore(frameDt, maxSimAdvance);
    }

    /// <summary>
    /// The tick runs in phases: clock and mode checks, automation and messages, player input, warp
    /// selection, one physics step, then missions, observers, maintenance and rewind. Control edges
    /// are cleared once after every consumer, and every warp reduction happens before the effective
    /// rate is read.
    /// </summary>
    private void TickCore(double frameDt, double maxSimAdvance)
    {
        // Any active cheat override in an assignment disqualifies it; the flag is never cleared
        // here.
        if (State.Progression.IsAssignment)
        {
            var overrides = WorldCheats.Capture(State);
            if (!overrides.IsNone)
                State.Progression.AssignmentDisqualified = true;
        }
        // Canonical worlds are advanced by their encounter timeline; ticking one here is an error.
        if (State.CanonicalBodies != null)
            throw new InvalidOperationException(
                "Canonical worlds advance through their encounter timeline.");
        State.EnforceCareerCheatRestrictions();
        State.BindSystemClock();
        FollowPlayerThroughSplits();
        // A non-positive frame still enforces cheat rules, binds the clock and follows splits, but
        // nothing else runs and last tick's events are not cleared.
        if (frameDt <= 0.0) return;
        // Limits are reset before any program runs, so this tick's scripts set fresh ones.
        ResetAutomationAdvanceLimit();
        if (State.SimTime >= SystemClockRebaseThresholdSeconds)
        {
            // The system clock is rebased only when the host explicitly allows it.
            if (SystemClockRebaseAllowed?.Invoke() == true)
                RebaseSystemClock();
        }
        // A zero advance budget clears last tick's events and stops before any input is consumed.
        if (maxSimAdvance <= 0.0)
        {
            State.ClearEvents();
            return;
        }

        var gravity = State.Gravity;
        // A change in gravity parameters invalidates every plan computed under the old ones.
        if (_navigationGravity != gravity)
        {
            _navigationGravity = gravity;
            State.Transfer = null;
            State.ManeuverPlan = null;
            State.CaptureBurnMarker = null;
            ClearOrbitTapWarpTarget();
            ResetTransferWorker();
        }

        // Paused: events cleared, time scale zero and no physics, but input still reaches the
        // active vessel and plans still refresh.
        if (TimeWarp.EffectiveRate == 0.0)
        {
            State.ClearEvents();
            State.TimeScale = 0.0;
            ClearOrbitTapWarpTarget();
            // A paused game still accepts pilot input, and that input must
            // reach the rocket. The physics step below is the only thing
            // that is skipped.
            if (State.HasActiveVessel)
            {
                var activeVessel0 = State.ActiveVessel;
                if (activeVessel0 is { Remote: false } && State.ContainsVessel(activeVessel0))
                {
                    // The ground station only chooses a degraded command source; it must
                    // not pause a program that the local vessel can fly on its own.
                    var pauseRequest = Input.ProgramPauseRequest;
                    // The pause and takeover requests are saved and put back around GatePilot, so
                    // gating cannot drop them.
                    bool takeover = Input.ProgramTakeOverRequested;
                    CommNetwork.GatePilot(State, activeVessel0, Input,
                        activeVessel0.Autopilot ?? ScriptFlying(activeVessel0));
                    Input.ProgramPauseRequest = pauseRequest;
                    Input.ProgramTakeOverRequested = takeover;
                    ProgramInputEdges.ApplyHalt(activeVessel0, activeVessel0.Autopilot ?? ScriptFlying(activeVessel0), Input);
                    PilotCommandResolver.ApplyPausedControlSetpoints(activeVessel0, Input);
                    PilotCommandResolver.ApplyEvaBuild(State, activeVessel0, Input);
                }
            }
            Input.ClearEdges();
            // Maneuver plan and transfer solution keep updating while paused.
            State.ManeuverPlan = ManeuverSystem.Resolve(State);
            UpdateTransferSolution();
            return;
        }

        // The body freeze is updated before vessels are validated, from the current active vessel.
        UpdateBodyFreeze();

        // Invalid vessels are removed, and rails fitted with a stale gravity
        // parameter are recaptured before the tick uses them.
        for (int i = State.Vessels.Count - 1; i >= 0; i--)
        {
            // Walking backwards lets invalid vessels be removed without skipping the next one.
            Vessel courier0 = State.Vessels[i];
            if (!VesselValidity.IsValid(courier0))
            {
                State.RemoveVessel(courier0);
                continue;
            }
            // Rails whose mu no longer equals the primary's effective mu are recaptured at
            // SimTime; for the active vessel the tap-warp target, found from the old rails, is
            // cleared.
            if (courier0.TryRailsConic(out var stale, out var body, out double epoch) &&
                stale.Mu != State.EffectiveMu(courier0.PrimaryBody))
            {
                courier0.Rails = PoweredFlightIntegrator.CaptureRails(courier0, State.SimTime,
                    State.EffectiveMu(courier0.PrimaryBody));
                RefreshHazard(courier0);
                if (courier0.Id == State.ActiveVesselId)
                    ClearOrbitTapWarpTarget();
            }
        }

        // With no vessels the clock still advances under warp; only body
        // dynamics limit the step.
        if (State.Vessels.Count == 0)
        {
            State.ClearEvents();
            TimeWarp.SetInterstellarLadder(false);
            // With no vessel to protect, only the plain gameplay clamp applies, and N-body
            // dynamics may still cap the rate.
            TimeWarp.ClampForGameplay(false, false, false, false, 3);
            if (State.GravityModel == GravityModel.NBody && double.IsFinite(State.Bodies.MaxAdvanceSeconds))
                TimeWarp.ApplyBodyDynamicsLimit(State.Bodies.MaxAdvanceSeconds, frameDt);
            double emptyRate = TimeWarp.EffectiveRate;
            State.TimeScale = emptyRate;
            // The step still goes through TakeClockStep so rounding is carried.
            State.SimTime += TakeClockStep(Math.Min(frameDt * emptyRate, maxSimAdvance));
            if (State.GravityModel == GravityModel.NBody)
                State.Bodies.StepTo(State.EvalTime, false);
            return;
        }

        // Events are cleared here, so every event added later belongs to this tick.
        State.ClearEvents();
        MetalContactSound.AdvanceTick(State);

        var active = State.ActiveVessel;
        var pilot = active.Autopilot;
        var background = ScriptFlying(active);
        if (State.HasActiveVessel && !active.Remote && State.ContainsVessel(active))
            CommNetwork.GatePilot(State, active, Input, pilot ?? background);
        // With a comm network, each non-active vessel's autopilot is subject to its fail-safe
        // before automation runs.
        if (CommNetwork.Enabled(State))
        {
            foreach (var unFlown in State.Vessels)
                if (unFlown.Id != State.ActiveVesselId)
                    CommNetwork.ApplyUnflownFailSafe(State, unFlown, unFlown.Autopilot);
        }
        bool hasAutomation = ProgramPolicy.Allows(State.Progression, ProgramCapability.FlightAutomation);
        // Player control edges are captured for the autopilot before scripts tick and delivered
        // after messages; the script gets its own capture only when it is a different object, so
        // one program is not handed the same edges twice.
        PlayerControlEdges pilotEdges = hasAutomation
            ? ProgramInputEdges.CapturePlayerControls(active, pilot, Input)
            : PlayerControlEdges.None;
        PlayerControlEdges flownEdges = hasAutomation && !ReferenceEquals(background, pilot)
            ? ProgramInputEdges.CapturePlayerControls(active, background, Input)
            : PlayerControlEdges.None;
        // The pilot's physical edges are sampled before automation runs, so
        // AutomationIssuedPhysicalEdge can tell which edges automation added.
        bool hadStageNextEdge = Input.StageNextSeparator;
        var hadActivateStageIndex = Input.ActivateStageIndex;
        string? hadSeparatorId = Input.FireSeparatorInstanceId;
        bool hadEngineToggle = Input.EngineToggle;
        RunMissionScript(frameDt);
        RunBackgroundAutopilots(frameDt);
        DeliverAutomationMessages();
        ProgramInputEdges.DeliverPlayerControls(pilot, pilotEdges);
        ProgramInputEdges.DeliverPlayerControls(background, flownEdges);
        // If warp forbids physical controls but automation added a staging, separation or ignition
        // edge, warp steps down to where those controls work.
        if (!TimeWarp.PhysicalControlsAvailable && AutomationIssuedPhysicalEdge(
                hadStageNextEdge, hadSeparatorId, hadEngineToggle, hadActivateStageIndex))
        {
            TimeWarp.StepDownToPhysicalControls();
        }

        // Late-bind crew for any vessel whose blueprint changed since it was seeded.
        foreach (var v in State.Vessels)
        {
            // Compared by reference, so any replaced blueprint object triggers crew seeding even
            // when its content matches.
            if (!ReferenceEquals(v.CrewSeededBlueprint, v.Blueprint))
            {
                CrewSeats.SeedIfNeeded(v, State);
                v.CrewSeededBlueprint = v.Blueprint;
            }
        }

        var activeVessel = State.ActiveVessel;

        // Sidearm presses counted by the interaction edges are kept across the later ClearEdges
        // and written back after it.
        int activeEngineHoldLimit = 0;
        if (State.ContainsVessel(activeVessel))
        {
            ProgramInputEdges.Apply(activeVessel, activeVessel.Autopilot ?? ScriptFlying(activeVessel), Input);
            var interaction = PilotCommandResolver.ApplyInteractionEdges(
                State, activeVessel, Input, EvaExitAllowed,
                State.EvaBoardCandidate, State.RockGrabCandidate);
            // Boarding from EVA drops warp to real time.
            if (interaction.BoardedEva)
                TimeWarp.DropToRealTime();
            if (interaction.Boarded)
                State.EvaBoardCandidate = null;
            if (interaction.HeldRock)
                State.RockGrabCandidate = null;
            activeEngineHoldLimit = interaction.FireSidearmPresses;
        }
        else
            Input.ClearEdges();
        // Formation vessels are registered here and again after the part edges have run.
        InterstellarFlightResolver.RegisterLocalFormationVessels(State);
        var active2 = State.ActiveVessel;
        // If no active vessel remains, edges are discarded and the tick ends without physics.
        if (active2 == null)
        {
            Input.ClearEdges();
            return;
        }
        // The node update is told whether the active planner considers the node burned.
        ManualManeuverNode.Update(State, active2, _transferPlanner.ManeuverNodeBurned(active2));

        // On the first moving tick every vessel gets a hazard prediction.
        if (!_hazardsInitialized)
        {
            foreach (var v in State.Vessels) RefreshHazard(v);
            _hazardsInitialized = true;
        }
        // On a switch, the former vessel's hazard is refreshed, since hazards are only predicted
        // for non-active vessels; the transfer and maneuver plan are dropped and the new active
        // vessel's hazard point cleared.
        if (_lastActiveVesselId != State.ActiveVesselId)
        {
            bool previousActive = _lastActiveVesselId != null;
            if (previousActive)
            {
                var formerVessel = State.ById(_lastActiveVesselId!);
                if (formerVessel != null)
                    RefreshHazard(formerVessel);
                ClearTransferSolution();
                State.ManeuverPlan = null;
            }
            active2.HazardPoint = null;
            _lastActiveVesselId = State.ActiveVesselId;
            // Switching to a vessel inside an atmosphere drops warp.
            if (previousActive && IsInsideAtmosphere(active2))
                TimeWarp.DropToRealTime();
        }

        // === Player input phase ===
        var preludeScope = Profile("Sim.InputWarpPrelude");
        // Sampled once for the input phase, so every consumer below sees the same answer.
        bool physicalControlsAvailable = TimeWarp.PhysicalControlsAvailable;
        bool hasCraftControls = State.ContainsVessel(active2) &&
            PilotCommandResolver.ApplyControlEdges(State, SleepResolver, active2, Input,
                physicalControlsAvailable, default);
        // Without craft controls every edge is dropped so nothing reaches the vessel later.
        if (!hasCraftControls)
            Input.ClearEdges();

        State.ManeuverPlan = ManeuverSystem.Resolve(State);
        // The SAS target is sampled before the hold runs, so HasRestWakeInput can detect a change
        // made this tick.
        var sasTarget = PilotCommandResolver.SasTargetSample.Of(active2);
        if (hasCraftControls)
        {
            State.AscentHoldDirection = AscentGuidance.SasDirection(State, active2);
            ApplySasAttitudeHold(active2, physicalControlsAvailable,
                frameDt * TimeWarp.EffectiveRate);
        }
        else
            Input.ClearSasAxes();
        if (hasCraftControls)
        {
            using (Profile("Sim.PartEdges"))
                PilotCommandResolver.ApplyPartEdges(State, SleepResolver, active2, Input,
                    physicalControlsAvailable, default);
        }
        InterstellarFlightResolver.RegisterLocalFormationVessels(State);
        NormalizeEngineAvailability();
        // waitingOnSas flags input that should wake the rest window; sasOnlyHold flags a hold
        // where SAS is the only output.
        bool waitingOnSas = hasCraftControls && PilotCommandResolver.HasRestWakeInput(State.ActiveVessel, Input,
            physicalControlsAvailable, sasTarget);
        bool sasOnlyHold = hasCraftControls && !waitingOnSas &&
            PilotCommandResolver.HasOnlySasOutput(State.ActiveVessel, Input,
                physicalControlsAvailable);
        // Clear control edges once per frame, after every consumer has run.
        Input.ClearEdges();
        Input.FireSidearmPresses = activeEngineHoldLimit;
        // Background pilots' edges are applied after the active vessel's.
        DrainAutopilotEdges(physicalControlsAvailable);

        bool activeInterstellar = State.Galaxy.IsInterstellar(active2.Id);
        // Near the surface means under half a metre between the contact radius and the vessel's
        // lower edge, taken as its centre minus half its height.
        bool activeNearSurface = !activeInterstellar &&
            active2.State.Position.Length - active2.PrimaryBody.MaxContactRadius
                - active2.Height * 0.5 <= 0.5;
        // Rest detection is skipped between stars; its step length is the warped frame.
        bool waitingAtRest = !activeInterstellar
            && PilotRestResolver.Step(State, active2, waitingOnSas, frameDt * TimeWarp.EffectiveRate,
                ref _activeRest, sasOnlyHold);

        using (Profile("Sim.PreludeHazards")) RefreshExpiredHazards();
        using (Profile("Sim.PreludeAlerts")) UpdateRailsHazardAlerts();

        if (waitingAtRest)
            active2.State.AtmosphericEntryHeatingActive = false;

        bool activeInAtmosphere;
        using (Profile("Sim.PreludeAtmoScan"))
            activeInAtmosphere = !activeInterstellar && !waitingAtRest && IsInsideAtmosphere(active2);

        // This check runs with no explicit pilots, so flight-log and discovery inputs are both on.
        using (Profile("Sim.DormancyCheck"))
            CheckDormancy(ReadOnlySpan<VesselControl>.Empty, explicitPilots: false);
        _dormancyCheckedThisTick = true;

        bool activeNeedsNumeric;
        using (Profile("Sim.PreludeNumericScan"))
        {
            // Outside an atmosphere the numeric cap applies when the vessel is inside a system and
            // either it needs forced integration while not resting or some non-active vessel needs
            // the cap, or when oxygen or a program's wait needs a warp guard; between stars the
            // program test uses its coasting form unless the vessel is thrusting.
            activeNeedsNumeric = !activeInAtmosphere &&
                (!(activeInterstellar ||
                   (waitingAtRest || !PoweredFlightIntegrator.RequiresForcedIntegration(State, active2, null, false)) &&
                   !AnyNonActiveVesselNeedsNumericWarpCap()) ||
                 OxygenResolver.RequiresWarpGuard(State, active2) ||
                 ProgramWaitNeedsWarpGuard(State, active2, activeInterstellar && !VesselFuel.IsThrusting(active2)));
        }
        // A burn that cannot be stopped counts as sailing for the warp clamp, as does a solar sail
        // drive.
        bool activeEngineUnstoppable = VesselFuel.IsThrusting(active2);
        bool activeSailDrive = !activeInterstellar && !waitingAtRest &&
            SolarSail.Drives(State, active2);
        bool activeSailing = activeEngineUnstoppable || activeSailDrive;
        bool activeDrilling = active2.State.ActiveDrillIds.Count > 0 && DrillResolver.AnyEngaged(State, active2);

        // Star arrival and the interstellar ladder are settled before the clamp reads the ladder.
        UpdateWarpAtStars(activeInterstellar);

        // An interstellar cruise burn does not hold warp down the way sailing does.
        if (activeSailing && activeInterstellar && InterstellarFlightResolver.CanCruiseBurn(State))
            activeSailing = false;
        // Drilling skips the vacuum rung search and keeps rung 3 with the drill limit.
        BurnWarpLimit authoredLimit = activeDrilling ? BurnWarpLimit.Drill : default;
        int activeBurnIndex = (activeSailing && !activeDrilling)
            ? VacuumBurnWarpIndex(active2, frameDt, sailOnly: activeSailDrive && !activeEngineUnstoppable,
                out authoredLimit)
            : 3;
        TimeWarp.BurnLimit = authoredLimit;
        TimeWarp.ClampForGameplay(
            activeSailing || activeDrilling,
            activeNearSurface && !waitingAtRest,
            activeInAtmosphere,
            activeNeedsNumeric,
            activeBurnIndex);
        TimeWarp.ApplyRailsWarpGate(
            activeSailing || activeDrilling,
            !activeInterstellar && !waitingAtRest && BelowTimewarpRadius(active2),
            activeBurnIndex);

        // Any engine, unstoppable burn or sail drive cancels a tap-warp target.
        if ((active2.State.EngineOn || VesselFuel.HasUnstoppableBurn(active2) || activeSailDrive) &&
            State.OrbitTapWarpTargetEvalTime.HasValue)
            ClearOrbitTapWarpTarget();

        double? orbitTapTargetEvalTime = State.OrbitTapWarpTargetEvalTime;
        // Planned burns slow warp only when no tap-warp target is set.
        if (orbitTapTargetEvalTime == null)
            TimeWarp.MaybeReduceForBodyBurn(SecondsUntilBodyBurn(), frameDt);

        double? railsHazardEvalDt = SecondsUntilActiveRailsHazard(active2);
        double bodyDynamicsAdvanceSeconds = double.PositiveInfinity;
        if (!activeInterstellar && State.GravityModel == GravityModel.NBody)
        {
            if (State.CanonicalBodies == null)
            {
                // The advance cap is the smaller of the ephemeris and coast limits; the freeze
                // approach limit can lower it further.
                bodyDynamicsAdvanceSeconds = Math.Min(
                    State.Bodies.MaxAdvanceSeconds,
                    _nbodyCoast.MaxAdvanceSeconds);
                double measuredStep = NominalFrameSeconds(frameDt) * BodyTierFrameShare;
                if (double.IsFinite(bodyDynamicsAdvanceSeconds))
                    TimeWarp.ApplyBodyDynamicsLimit(bodyDynamicsAdvanceSeconds, measuredStep);
                if (_freezeCraftValid)
                {
                    double freezeAdvance = State.Bodies.FreezeApproachAdvance(
                        _freezeCraftPosition, _freezeCraftVelocity, out string? approachBodyId);
                    if (freezeAdvance < bodyDynamicsAdvanceSeconds)
                    {
                        bodyDynamicsAdvanceSeconds = freezeAdvance;
                        TimeWarp.ApplyBodyApproachLimit(freezeAdvance, measuredStep, approachBodyId);
                    }
                }
            }
            else
                TimeWarp.ApplyBodyDynamicsLimit(State.Bodies.MaxAdvanceSeconds, frameDt);
        }

        // Null unless a tap-warp target is set: lifted comparisons with null are false, so the
        // rails and non-active hazards below only lower an existing value. Example: target in 60
        // s, rails hazard in 40 s and another vessel's hazard in 25 s give 25 s.
        double? hazardEvalDt = orbitTapTargetEvalTime - State.EvalTime;
        if (railsHazardEvalDt < hazardEvalDt)
            hazardEvalDt = railsHazardEvalDt;
        NextHazard? nextHazard = SoonestNonActiveHazard();
        if (nextHazard is { } hz && hz.SecondsUntil < hazardEvalDt)
            hazardEvalDt = hz.SecondsUntil;

        TimeWarp.MaybeAdjustForOrbitTapWarp(hazardEvalDt, frameDt, _automationWarpLimit);
        // The target is dropped once reached or once warp has been commanded down to rung 0.
        if (orbitTapTargetEvalTime != null &&
            (State.EvalTime >= orbitTapTargetEvalTime.Value || TimeWarp.CommandedIndex == 0))
            ClearOrbitTapWarpTarget();

        if (orbitTapTargetEvalTime == null)
        {
            var navTargetSoiEntry = PredictNavTargetSoiEntry(active2);
            TimeWarp.MaybeReduceForSoiEntry(navTargetSoiEntry?.SoiEvalTime, navTargetSoiEntry?.BodyId, frameDt);
            double? upcomingHazardSecondsUntil = nextHazard?.SecondsUntil;
            string? upcomingHazardBodyId = nextHazard?.VesselId;
            // The active vessel's own rails hazard takes over when it is nearer;
            // an atmospheric body gets a shorter lookahead and a protected rung.
            double upcomingHazardLookaheadSeconds = 5.0;
            int upcomingHazardProtectedIndex = 0;
            // Example on an atmospheric body: own hazard in 20 s and another vessel's in 30 s; 20
            // − 1 = 19 is under 30 − 5 = 25, so the own hazard wins with a 1 s lookahead and
            // protected rung 3.
            if (railsHazardEvalDt is { } airFall)
            {
                bool atmosphere = active2.PrimaryBody.AtmosphereTopAltitude > 0.0;
                double arrivalMargin = atmosphere ? 1.0 : 5.0;
                if (upcomingHazardSecondsUntil == null || airFall - arrivalMargin <
                    upcomingHazardSecondsUntil.Value - upcomingHazardLookaheadSeconds)
                {
                    upcomingHazardSecondsUntil = airFall;
                    upcomingHazardBodyId = active2.Id;
                    upcomingHazardLookaheadSeconds = arrivalMargin;
                    if (atmosphere)
                        upcomingHazardProtectedIndex = 3;
                }
            }
            TimeWarp.MaybeReduceForRailsHazard(upcomingHazardSecondsUntil, upcomingHazardBodyId, frameDt,
                upcomingHazardLookaheadSeconds, upcomingHazardProtectedIndex);
            // Crew wake times are looked up within this frame's ramp lookahead.
            double? crewWakeSeconds = ElectricSource.SecondsUntilCrewWakes(State, active2,
                TimeWarp.RampLookaheadSeconds(frameDt));
            TimeWarp.MaybeReduceForCrewWake(crewWakeSeconds, active2.Id, frameDt);
        }

        // Read only after every reduction above and published as the time scale.
        double effRate = TimeWarp.EffectiveRate;
        State.TimeScale = effRate;
        bool warpedBurn = PoweredFlightIntegrator.WarpedBurn(State, active2);
        // A warped active-vessel burn holds its aim instead of integrating the turn.
        if (warpedBurn)
            AimWarpedBurn(active2);
        // Reported only for burns inside a star system.
        LastTickWarpedBurn = warpedBurn && !activeInterstellar;
        // The step is the warped frame, capped by the caller's budget and the body-dynamics limit.
        double scaled = Math.Min(Math.Min(frameDt * effRate, maxSimAdvance), bodyDynamicsAdvanceSeconds);
        // Physical input reaches the physics step only when craft controls were applied and the
        // final rate still allows them.
        ControlInput? activePhysicalInput =
            hasCraftControls && TimeWarp.AllowsPhysicalControlsAt(effRate) ? Input : null;
        // An orbit-tap target stops the step five seconds short of the nearest hazard.
        if (State.OrbitTapWarpTargetEvalTime.HasValue && hazardEvalDt is { } hazardSeconds)
        {
            // Uses the target as it stands after the clearing above. Example: a hazard in 12 s and
            // a 30 s step shrink the step to 7 s; a hazard within 5 s gives zero.
            double hazardLimit = hazardSeconds - 5.0;
            if (scaled > hazardLimit)
                scaled = Math.Max(hazardLimit, 0.0);
        }
        // A limit already reached leaves a non-positive remainder and no cap. Example: limit at
        // 500 s, clock at 480 s and a 60 s step give 20 s.
        double automationLimit = _automationAdvanceLimit - State.SimTime;
        if (automationLimit > 0.0 && scaled > automationLimit)
            scaled = automationLimit;
        // Rounding carry is applied last, to the step actually taken.
        scaled = TakeClockStep(scaled);
        // The prelude scope spans several blocks, so it is disposed by hand.
        preludeScope.Dispose();

        long physicsStart = Stopwatch.GetTimestamp();
        // Only the active vessel's input is passed; no explicit pilot controls are given.
        AdvancePhysicalWorld(scaled, effRate, activePhysicalInput, default, false, null);
        // Wall time of the physics step alone.
        LastPhysicsWallSeconds = Stopwatch.GetElapsedTime(physicsStart).TotalSeconds;
        // Dock claims and splits are resolved after physics, since the step may dock or split
        // vessels.
        FollowPlayerThroughTopologyChanges();
        TryCaptureInterstellarDeparture();
        using (Profile("Sim.Missions"))
        {
            // The dormant set is passed along so the log can tell which vessels were skipped this
            // tick.
            DiscoveryLog.Tick(State, MissionCatalog, _dormantThisTick);
            AdvanceProgramProgression(scaled);

            // Training, assignments and story without a program evaluate missions here; career
            // programs progress through AdvanceProgramProgression instead.
            if (State.Progression.IsTraining || State.Progression.IsAssignment ||
                (State.Progression.IsStory && State.Progression.Program == null))
            {
                // Training and assignments track mission state only: no parts, research or bonus
                // awards.
                bool stateOnly = State.Progression.IsTraining || State.Progression.IsAssignment;
                var progress = State.Progression.IsTraining
                    ? MissionEvaluator.EvaluateTraining(State, MissionCatalog,
                        State.MissionStates, State.SimEvents, scaled)
                    : State.Progression.IsAssignment
                        ? MissionEvaluator.EvaluateAssignment(State, MissionCatalog,
                            State.MissionStates, State.SimEvents, scaled)
                    : MissionEvaluator.Evaluate(State, MissionCatalog.All, State.MissionStates,
                        State.SimEvents, scaled);
                State.MissionStates = progress.Updated;
                foreach (var completedId in progress.JustCompletedIds)
                {
                    var def = MissionCatalog.TryById(completedId);
                    if (def == null) continue;
                    // A first completion leaves the count at one after this evaluation; repeats
                    // grant nothing.
                    bool firstCompletion = progress.Updated.TryGetValue(completedId, out var completedState) &&
                        completedState.CompletionCount == 1;
                    IReadOnlyList<string> newlyGranted = firstCompletion && !stateOnly
                        ? GrantMissionReward(def)
                        : Array.Empty<string>();
                    int researchFromMission = firstCompletion && !stateOnly ? def.Reward?.ResearchXp ?? 0 : 0;
                    State.Progression.AwardResearch(researchFromMission);
                    // The accepted mission is cleared once it completes.
                    if (State.Progression.AcceptedMissionId == completedId)
                        State.Progression.AcceptedMissionId = null;
                    State.SimEvents.Add(new MissionCompletedEvent
                    {
                        MissionId = completedId,
                        Title = def.Title,
                        NewlyGrantedPartIds = newlyGranted,
                        ResearchAwarded = researchFromMission,
                    });
                }
                // Bonus research is awarded only outside the state-only modes.
                foreach (var bonus in progress.JustCompletedBonuses)
                {
                    if (stateOnly) continue;
                    State.Progression.AwardResearch(bonus.ResearchXp);
                    State.SimEvents.Add(new MissionBonusCompletedEvent
                    {
                        MissionId = bonus.MissionId,
                        MissionTitle = bonus.MissionTitle,
                        BonusLabel = bonus.BonusLabel,
                        ResearchAwarded = bonus.ResearchXp,
                    });
                }
                // Failures are reported only for missions the catalog knows.
                foreach (var failedId in progress.JustFailedIds)
                {
                    var def = MissionCatalog.TryById(failedId);
                    if (def != null)
                        State.SimEvents.Add(new MissionFailedEvent { MissionId = failedId, Title = def.Title });
                }
            }
        }
        using (Profile("Sim.FlightLog")) _flightLog.Tick(State, _dormantThisTick);
        // Observers see this tick's events after missions have added theirs; dormant vessels'
        // autopilots are not notified.
        State.ActiveScript?.ObserveEvents(State);
        for (int i = 0; i < State.Vessels.Count; i++)
        {
            if (_dormantThisTick?.Skips(i) == true)
                continue;
            State.Vessels[i].Autopilot?.ObserveEvents(State);
        }

        using (Profile("Sim.EndMaintenance"))
        {
            // Maintenance order: rope pairs, engines with dormant skips, the active transfer
            // solution, then background routes.
            RopePairResolver.PruneInvalidPairs(State);
            NormalizeEngineAvailability(_dormantThisTick);
            UpdateTransferSolution();
            UpdateBackgroundRoutes();
        }

        using (Profile("Sim.RewindBuffer"))
        {
            // The rewind buffer takes frames only for a controllable or bare active vessel, and
            // never in a shared world.
            var activeBuffered = State.ById(State.ActiveVesselId);
            // Only controllable vessels (or bare ones) are buffered, and never in a shared world.
            if (activeBuffered is not null
                && (activeBuffered.Blueprint is null || VesselKindPolicy.IsControllable(activeBuffered))
                && !State.SharedWorld)
                RewindHistory.MaybePush(State, frameDt);
        }

        using (Profile("Sim.ProximityDiagnostics")) LogProximityDiagnostics();
    }

    /// <summary>
    /// The active vessel takes the selected input, which may be null; another vessel takes its
    /// automation input unless its command switch is dark.
    /// </summary>
    private ControlInput? PhysicalInputFor(Vessel vessel, ControlInput? selectedInput)
    {
        // Only the active vessel reads the selected input; any other vessel
        // reads its own automation input unless its command switch is dark.
        if (vessel.Id != State.ActiveVesselId)
            return CommandSwitch.IsDark(vessel) ? null : vessel.AutopilotInput;
        return selectedInput;
    }

    /// <summary>
    /// A null from Measure also falls back to the shared no-op scope.
    /// </summary>
    private IDisposable Profile(string name) => Profiler?.Measure(name) ?? NoopProfileScope.Instance;

    private void ProfileCount(string name, double value) => Profiler?.Count(name, value);

    // Logs every pair of vessels within 100 m of each other about the same primary.
    private void LogProximityDiagnostics()
    {
        // Positions are primary-relative, so only vessels with the same primary are compared; each
        // unordered pair is checked once.
        if (DebugLog == null)
            return;
        var vessels = State.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            Vessel a = vessels[i];
            for (int j = i + 1; j < vessels.Count; j++)
            {
                Vessel b = vessels[j];
                if (!ReferenceEquals(a.PrimaryBody, b.PrimaryBody))
                    continue;
                double distance = (a.State.Position - b.State.Position).Length;
                if (distance > 100.0)
                    continue;
                double relativeSpeed = (a.State.Velocity - b.State.Velocity).Length;
                DebugLog($"PROX a={a.Id}({(a.Rails != null ? "rail" : "numeric")}) " +
                         $"b={b.Id}({(b.Rails != null ? "rail" : "numeric")}) " +
                         $"dist={distance:0.###}m relVel={relativeSpeed:0.####} " +
                         $"aOmega={a.State.AngularVelocity:0.#####} " +
                         $"bOmega={b.State.AngularVelocity:0.#####} " +
                         $"warp={TimeWarp.EffectiveRate:0.#} " +
                         $"sim={State.SimTime:0.000}");
            }
        }
    }

    /// <summary>
    /// Only lowers the limit: requests for 500 s then 300 s leave 300 s, and a later 400 s is
    /// ignored until the next tick's reset.
    /// </summary>
    internal void LimitAutomationAdvanceTo(double simTime)
    {
        if (simTime < _automationAdvanceLimit)
            _automationAdvanceLimit = simTime;
    }

    /// <summary>
    /// Only lowers the rung limit, like the time limit above.
    /// </summary>
    internal void LimitAutomationWarpTo(int index)
    {
        if (index < _automationWarpLimit)
            _automationWarpLimit = index;
    }

    /// <summary>
    /// Called at the start of each moving tick.
    /// </summary>
    internal void ResetAutomationAdvanceLimit()
    {
        _automationAdvanceLimit = double.PositiveInfinity;
        _automationWarpLimit = int.MaxValue;
    }

    // Returns the step the clock actually takes; rounding lost at a coarse
    // clock is carried into the next step.
    private double TakeClockStep(double seconds)
    {
        // Zero, negative and NaN steps pass through unchanged and leave the carry. Where one unit
        // in the last place is at most 2e-9 s steps are exact: at 1e6 s it is about 1.2e-10 s, but
        // at 1e8 s it is about 1.5e-8 s, so the addition rounds and the difference is carried.
        if (!(seconds > 0.0))
            return seconds;
        double now = State.SimTime;
        if (Math.BitIncrement(now) - now <= ExactClockLastPlaceSeconds)
        {
            _clockCarrySeconds = 0.0;
            return seconds;
        }
        // The carry can be negative after a step was rounded up; if it outweighs the request,
        // nothing is applied and the deficit waits for the next step.
        double requested = seconds + _clockCarrySeconds;
        if (!(requested > 0.0))
        {
            _clockCarrySeconds = requested;
            return 0.0;
        }
        // The step the clock can actually represent from now: the rounded sum minus now, whose gap
        // to the request becomes the new carry.
        double applied = now + requested - now;
        _clockCarrySeconds = requested - applied;
        return applied;
    }

    /// <summary>
    /// Checks every vessel, with no dormant skips.
    /// </summary>
    internal void NormalizeEngineAvailability() => NormalizeEngineAvailability(null);

    // An engine left on without any propulsion is switched off.
    private void NormalizeEngineAvailability(DormantOrbits? dormant)
    {
        // The index follows the vessel list so dormant vessels can be skipped by position.
        int index = -1;
        foreach (var vessel in State.Vessels)
        {
            index++;
            if (dormant?.Skips(index) == true)
                continue;
            if (vessel.State.EngineOn && !VesselFuel.HasAnyPropulsion(vessel))
                vessel.State.EngineOn = false;
        }
    }

    /// <summary>
    /// After a rewind state is rebuilt from the restored world: dormancy woken, carry zeroed,
    /// navigation gravity taken from the world, planner timeline restored, routes retired, sleep
    /// and flight log reset, per-vessel flags recomputed, rest window cleared, and hazards and
    /// switch detection start over.
    /// </summary>
    public void ResetAfterRewind()
    {
        WakeAllDormant();
        _clockCarrySeconds = 0.0;
        _navigationGravity = State.Gravity;
        _transferPlanner.RestoreTimeline();
        ClearBackgroundRoutes();
        SleepResolver.Reset();
        _flightLog.Reset(State);
        _wasSubmerged.Clear();
        _wasInAtmosphere.Clear();
        foreach (var v in State.Vessels)
        {
            _wasSubmerged.Set(v.Id, IsSubmerged(v));
            var atmo = v.PrimaryBody.Atmosphere;
            if (atmo is not null)
                _wasInAtmosphere.Set(v.Id, AtmosphereAltitude(v) < atmo.TopAltitude);
        }
        _activeRest.Seconds = 0.0;
        _activeRest.VesselId = null;
        _hazardsInitialized = false;
        _lastActiveVesselId = null;
    }

    private bool IsSubmerged(Vessel vessel) =>
        WaterDisplacement.Measure(vessel, State.EvalTime).IsSubmerged;

    /// <summary>
    /// Unlock choices and part ids are added to the progression; only additions not already present
    /// count as new, and choices are listed once per catalog id. Badges are added unconditionally,
    /// and an event is raised only when something new was unlocked.
    /// </summary>
    private IReadOnlyList<string> GrantMissionReward(MissionDef def)
    {
        var reward = def.Reward;
        if (reward is null) return [];
        var progression = CareerCatalog.Stock.Progression;
        var newly = new List<string>();
        foreach (var choice in progression.ExpandUnlockPartChoices(reward.UnlockPartChoices))
        {
            if (State.Progression.UnlockedPartChoices.Add(choice) && !newly.Contains(choice.CatalogId))
                newly.Add(choice.CatalogId);
        }
        var expanded = progression.ExpandUnlockPartIds(reward.UnlockPartIds);
        for (int i = 0; i < expanded.Count; i++)
        {
            if (State.Progression.UnlockedPartIds.Add(expanded[i]))
                newly.Add(expanded[i]);
        }
        State.Progression.EarnedBadgeIds.UnionWith(reward.BadgeIds);
        if (newly.Count > 0)
            State.SimEvents.Add(new PartsUnlockedEvent { PartIds = newly });
        return newly;
    }

    // === Sphere-of-influence handoffs ===

    // Hands a railed vessel across every sphere-of-influence boundary it
    // crosses within the substep, earliest first.
    private void ResolveSoi(Vessel vessel, double substepStartTime, double substepEndTime)
    {
        // Each round takes the earlier of the exit and entry crossings, with entry winning a tie,
        // hands off there and searches again from just past it; rounds stop at the cap, when rails
        // are lost, or when the search start reaches the substep end.
        double fromTime = substepStartTime;
        bool handedOff = false;
        for (int iter = 0; iter < MaxSoiHandoffsPerTick; iter++)
        {
            var exit = DetectRailsExit(vessel, fromTime, substepEndTime);
            var entry = DetectRailsEntry(vessel, fromTime, substepEndTime);
            double crossTime;
            CelestialBody target;
            if (exit.Time is { } exitTime && entry.Time is { } entryTime)
                (crossTime, target) = entryTime <= exitTime ? (entryTime, entry.Body) : (exitTime, exit.Body);
            else if (entry.Time is { } entryOnly) (crossTime, target) = (entryOnly, entry.Body);
            else if (exit.Time is { } exitOnly) (crossTime, target) = (exitOnly, exit.Body);
            else break;

            ApplyHandoff(vessel, target, crossTime);
            handedOff = true;
            if (vessel.Rails == null) break;
            fromTime = crossTime + SoiHandoffStepSeconds;
            if (fromTime >= substepEndTime) break;
        }

        // With rails, the vessel is moved to the substep end when a handoff happened, the rails
        // anchor was measured, or fast paths are off; otherwise it is left as is. Without rails,
        // the general SOI resolver decides its primary.
        if (vessel.Rails != null)
        {
            if (handedOff || vessel.Rails.AnchorMeasured || SimFastPaths.Disabled)
                PropagateOnRails(vessel, substepEndTime);
            return;
        }
        SoiResolver.Resolve(State.SolarSystem, vessel, State.EvalTime, State.BodyMotion);
    }

    // The vessel is propagated to the crossing in the exiting frame, rebased
    // into the entered frame, and its rails are refitted there.
    private void ApplyHandoff(Vessel vessel, CelestialBody target, double crossTime)
    {
        // Body states are taken at the crossing's sim time plus the epoch offset.
        var exiting = vessel.PrimaryBody;
        PropagateOnRails(vessel, crossTime);
        ConvertFrameAt(vessel, exiting, target, crossTime + State.EpochSimTime);
        vessel.Rails = PoweredFlightIntegrator.CaptureRails(vessel, crossTime, State.EffectiveMu(vessel.PrimaryBody));
        // The new rails need a new hazard prediction.
        RefreshHazard(vessel);
    }

    /// <summary>
    /// Returns the exit into the parent, or none. A vessel without rails, about a root body, or
    /// whose primary has an invalid SOI has no exit.
    /// </summary>
    private SoiCrossing DetectRailsExit(Vessel vessel, double substepStartTime, double substepEndTime)
    {
        var rails = vessel.Rails;
        if (rails == null)
            return default;
        var exiting = vessel.PrimaryBody;
        var parent = exiting.Parent;
        if (parent == null)
            return default;
        double soi = exiting.SoiRadius;
        if (!double.IsFinite(soi) || soi <= 0.0)
            return default;
        var elements = rails.Elements;
        // Fast path: an ellipse whose apoapsis stays slightly inside the SOI can never leave.
        if (!SimFastPaths.Disabled && !elements.IsRadialRail && elements.IsElliptic &&
            elements.ApoapsisRadius < soi * (1 - SoiExitApoapsisMargin))
            return default;

        var state0 = rails.StateAt(substepStartTime);
        double r0 = state0.Position.Length;
        double radialRate0 = state0.Position.Dot(state0.Velocity);
        // Already beyond the boundary and its rounding margin, or just beyond it and not falling
        // back, counts as an exit at the substep start.
        if (r0 > soi + SoiResolver.BoundaryRoundingMargin(exiting) || (r0 > soi && radialRate0 >= 0.0))
            return new(substepStartTime, parent);

        if (elements.IsRadialRail)
        {
            // Radial rails have a direct crossing-time solver; elapsed time is measured from the
            // rails epoch.
            if (OrbitSolver.NextRadialRadiusCrossingTime(
                    elements, soi, true, substepStartTime - rails.Epoch) is not { } eventElapsed)
                return default;
            double eventTime = rails.Epoch + eventElapsed;
            return eventTime <= substepEndTime ? new(eventTime, parent) : default;
        }
        if (elements.IsElliptic && elements.ApoapsisRadius <= soi)
            return default;

        double e = elements.Eccentricity;
        if (!(e > 0.0))
            return default;
        // cos(theta) where the conic meets the SOI radius; no crossing when it
        // falls outside [-1, 1].
        double u = (elements.SemiLatusRectum / soi - 1.0) / e;
        // From r = p / (1 + e cos θ). Example: p = 2e8 m, an SOI of 1e8 m and e = 1.5 give u ≈
        // 0.667 and θ ≈ 0.841 rad.
        if (u < -1.0 || u > 1.0)
            return default;
        // The sign of the angle follows the direction of travel.
        double targetTheta = Math.Acos(u) * (elements.Prograde ? 1 : -1);
        // Sitting on the boundary within a relative tolerance while moving outward also exits now.
        if (radialRate0 >= 0.0 &&
            Math.Abs(r0 - soi) <= soi * SoiExitRadiusRelativeTolerance)
            return new(substepStartTime, parent);
        // Current angle from periapsis, measured from the position vector.
        double theta0 = Math.Atan2(state0.Position.Y, state0.Position.X) - elements.ArgumentOfPeriapsis;
        double dt = OrbitSolver.TimeForwardFromTheta(elements, theta0, targetTheta);
        double crossingTime = substepStartTime + dt;
        // A non-finite time or one past the substep end means no exit in this substep.
        return double.IsFinite(crossingTime) && crossingTime <= substepEndTime ? new(crossingTime, parent) : default;
    }

    /// <summary>
    /// Tolerances and caps of the crossing searches below.
    /// </summary>
    const double SoiExitRadiusRelativeTolerance = 1e-12;
    const double SoiExitApoapsisMargin = 1e-9;
    const double SoiEntryMaxSampleSpanSeconds = 10.0;
    const int SoiEntryMaxSamples = 20000;
    const int RailsEncounterMaxCandidates = 20000;
    const int RailsEncounterMaxScans = 64;
    const int WindowClearSamples = 16;

    /// <summary>
    /// Children of the primary whose orbits the rails can come near; DetectRailsEntry caches the
    /// result on the rails object.
    /// </summary>
    private string[] ComputeApproachableChildren(RailsState rails, CelestialBody primary)
    {
        List<string>? ids = null;
        foreach (var child in State.SolarSystem.Bodies)
        {
            if (!CanApproachChild(State, rails.Elements, primary, child))
                continue;
            (ids ??= [])!.Add(child.Id);
        }
        return ids?.ToArray() ?? [];
    }

    /// <summary>
    /// A cached list decides by emptiness; otherwise bodies are tested until one passes.
    /// </summary>
    internal static bool CanApproachAnyChild(
        WorldState state, KeplerianElements elements, CelestialBody primary, string[]? cachedChildIds)
    {
        if (cachedChildIds != null)
            return cachedChildIds.Length > 0;
        var bodies = state.SolarSystem.Bodies;
        for (int i = 0; i < bodies.Count; i++)
            if (CanApproachChild(state, elements, primary, bodies[i]))
                return true;
        return false;
    }

    private static bool CanApproachChild(
        WorldState state, KeplerianElements vesselElements, CelestialBody primary, CelestialBody child)
    {
        // Only direct children with an orbit and a finite positive SOI qualify.
        if (!ReferenceEquals(child.Parent, primary))
            return false;
        var childElements = child.Orbit;
        if (childElements is null)
            return false;
        double soi = child.SoiRadius;
        if (!double.IsFinite(soi) || soi <= 0.0)
            return false;
        // Under N-body gravity the reach widens by 2% of the child's apoapsis. Example: an SOI of
        // 60,000 km and an apoapsis of 400,000 km give 68,000 km.
        double reach = soi;
        if (state.GravityModel == GravityModel.NBody)
            reach += 0.02 * childElements.ApoapsisRadius;
        // Whenever either curve is not an ellipse a close approach is assumed; two ellipses are
        // tested against the reach.
        return !vesselElements.IsElliptic || !childElements.IsElliptic ||
            OrbitProximity.CurvesCanApproach(vesselElements, childElements, reach);
    }

    /// <summary>
    /// Returns the earliest SOI entry across the approachable children, or none.
    /// </summary>
    private SoiCrossing DetectRailsEntry(Vessel vessel, double substepStartTime, double substepEndTime)
    {
        var rails = vessel.Rails;
        if (rails == null)
            return default;
        var exiting = vessel.PrimaryBody;
        if (substepEndTime - substepStartTime <= 0.0)
            return default;

        CelestialBody? childBody = null;
        double earliestEntry = double.PositiveInfinity;
        double epochOffset = State.EpochSimTime;
        // The minimum sample span is scaled by the system's orbital-period factor.
        double childCandidateScanSpan = SoiEntryMaxSampleSpanSeconds *
            State.SolarSystem.Scale.OrbitalPeriodFactor;
        var childIds = rails.ApproachableChildIds ??= ComputeApproachableChildren(rails, exiting);
        if (childIds.Length == 0)
            return default;
        foreach (var childId in childIds)
        {
            var child = State.SolarSystem.TryById(childId);
            if (child == null)
                continue;
            var childElements = child.Orbit;
            if (childElements is null)
                continue;
            double soi = child.SoiRadius;
            if (!double.IsFinite(soi) || soi <= 0.0)
                continue;
            // A vessel already inside a child's SOI, beyond the rounding margin, enters at the
            // substep start.
            if (RailsChildSeparation(rails, childElements, epochOffset, substepStartTime) <
                soi - SoiResolver.BoundaryRoundingMargin(child))
            {
                if (substepStartTime < earliestEntry)
                {
                    earliestEntry = substepStartTime;
                    childBody = child;
                }
                continue;
            }
            double? entry = FirstRailsEntry(rails, childElements, soi, epochOffset, substepStartTime, substepEndTime,
                childCandidateScanSpan);
            if (entry is { } t && t < earliestEntry)
            {
                earliestEntry = t;
                childBody = child;
            }
        }

        return childBody is null ? default : new(earliestEntry, childBody);
    }

    // First SOI entry of the vessel's rails against one child's orbit. Encounter
    // windows narrow the scan when usable; otherwise the whole span is scanned.
    internal static double? FirstRailsEntry(
        RailsState rails, KeplerianElements childOrbit, double soi, double epochOffset,
        double from, double to, double maxSampleSpanSeconds, bool useWindows = true)
    {
        // Usable windows from RailsEncounterWindows limit where ScanForEntry runs. Each window
        // scans from the start up to the best candidate so far, so later windows can only find
        // earlier entries, and the first hit in a window ends that window.
        double? candidate = null;
        var windows = useWindows
            ? RailsEncounterWindows.PlanFor(rails.Elements, rails.Epoch, childOrbit, epochOffset, soi)
            : default;
        if (!windows.Usable)
        {
            candidate = ScanForEntry(rails, childOrbit, soi, epochOffset, from, to, maxSampleSpanSeconds);
            return candidate;
        }
        for (int i = 0; i < windows.Count; i++)
        {
            double scan = from;
            int candidateCount = 0, scans = 0;
            double end = System.Math.Min(to, candidate ?? double.PositiveInfinity);
            while (scan < end &&
                   RailsEncounterWindows.NextCandidate(windows, i, scan, end,
                       out double overlapStart, out double overlapEnd))
            {
                double windowStart = System.Math.Max(overlapStart, scan);
                // Each window may offer at most RailsEncounterMaxCandidates overlaps and
                // RailsEncounterMaxScans full scans.
                if (++candidateCount > RailsEncounterMaxCandidates)
                    break; // Malformed overlap cannot starve the next window.
                double windowEnd = System.Math.Min(overlapEnd, end);
                double? intervalCandidate = null;
                // Overlaps proven clear by sampling skip the costlier scan.
                if (!WindowStaysClear(rails, childOrbit, soi, epochOffset, windowStart, windowEnd))
                {
                    if (++scans > RailsEncounterMaxScans)
                        break;
                    intervalCandidate = ScanForEntry(rails, childOrbit, soi, epochOffset, windowStart, windowEnd,
                        maxSampleSpanSeconds);
                }
                if (intervalCandidate is { } t)
                {
                    if (!(t < candidate.GetValueOrDefault(double.PositiveInfinity)))
                        break;
                    candidate = t;
                    break;
                }
                // Advances at least one unit in the last place, so a zero-length or backward
                // overlap still makes progress.
                scan = System.Math.Max(overlapEnd, System.Math.BitIncrement(scan));
            }
        }
        return candidate;
    }

    // Samples the interval and bounds the separation between samples by the
    // relative speed plus a curvature term; false when the SOI may be reached.
    private static bool WindowStaysClear(
        RailsState rails, KeplerianElements childOrbit, double soi, double epochOffset, double from, double to)
    {
        // An empty interval is clear. An unusable radius or mu returns false, which forces a full
        // scan.
        if (!(to > from)) return true;
        double mu = childOrbit.Mu;
        double radius = System.Math.Min(rails.Elements.PeriapsisRadius, childOrbit.PeriapsisRadius);
        if (!(radius > 0.0) || !double.IsFinite(mu)) return false;
        // Curvature term: twice the child orbit's mu over the square of the smaller periapsis
        // radius.
        double curvature = 2 * mu / (radius * radius);
        double h = (to - from) / WindowClearSamples;
        double previousSeparation = 0.0, previousSpeed = 0.0;
        // Sixteen equal intervals plus the end point; the last sample is pinned to the end so
        // rounding cannot stop short.
        for (int sample = 0; sample <= WindowClearSamples; sample++)
        {
            double t = sample == WindowClearSamples ? to : from + sample * h;
            var vessel = OrbitSolver.StateAtTime(rails.Elements, t - rails.Epoch);
            var child = OrbitSolver.StateAtTime(childOrbit, t + epochOffset);
            double separation = (vessel.Position - child.Position).Length;
            double relativeSpeed = (vessel.Velocity - child.Velocity).Length;
            if (separation < soi) return false;
            if (sample > 0)
            {
                double speed = System.Math.Max(previousSpeed, relativeSpeed);
                // Lowest separation allowed between two samples. Example: separations of 1,000 km
                // at both ends, 1 km/s and h = 100 s with negligible curvature give 950 km.
                double lowest = (previousSeparation + separation - (speed + curvature * h) * h) / 2;
                if (lowest < soi) return false;
            }
            previousSeparation = separation;
            previousSpeed = relativeSpeed;
        }
        return true;
    }

    /// <summary>
    /// Steps forward in legs sized from the current gap to the SOI, returns null when no entry
    /// turns up, and otherwise bisects to the boundary.
    /// </summary>
    private static double? ScanForEntry(
        RailsState rails, KeplerianElements childOrbit, double soi, double epochOffset, double from, double to,
        double maxSampleSpanSeconds)
    {
        // Both conics are bounded by their vis-viva speed at periapsis.
        double relativeSpeed = ConicSpeedBound(rails.Elements) + ConicSpeedBound(childOrbit);
        // The relative speed bound is used only when both conics give a finite bound.
        bool haveBound = double.IsFinite(relativeSpeed) && relativeSpeed > 0.0;
        double radius = System.Math.Min(rails.Elements.PeriapsisRadius, childOrbit.PeriapsisRadius);
        double relativeCurvature = 2 * childOrbit.Mu / (radius * radius);
        bool haveCurvature = haveBound && double.IsFinite(relativeCurvature) &&
            relativeCurvature > 0.0;

        double legStart = from;
        double separation = RailsChildSeparationAndSpeed(
            rails, childOrbit, epochOffset, legStart, out double speedAtLeg);
        // With a speed bound but no curvature, the bound replaces the sampled speed.
        if (haveBound && !haveCurvature)
            speedAtLeg = relativeSpeed;
        bool inside = separation < soi;
        double? firstEntry = null;
        // A scan starting inside has no clear time until it is seen outside.
        double? lastClear = inside ? null : legStart;
        int samples = 0;
        // At most SoiEntryMaxSamples legs per scan.
        while (legStart < to && firstEntry == null && samples++ < SoiEntryMaxSamples)
        {
            // Each leg is as long as the separation gap allows without crossing
            // the SOI, but never shorter than the sample span.
            double gap = System.Math.Abs(separation - soi);
            // With curvature the step solves gap = v t + ½ a t² in a form that avoids
            // cancellation. Example: a 1,000 km gap, 1,000 m/s and 0.01 m/s² give about 995 s,
            // well above a 10 s minimum.
            double step = haveCurvature
                ? System.Math.Max(maxSampleSpanSeconds,
                    2 * gap / (speedAtLeg + System.Math.Sqrt(speedAtLeg * speedAtLeg + 2 * relativeCurvature * gap)))
                : haveBound
                    ? System.Math.Max(maxSampleSpanSeconds, gap / relativeSpeed)
                    : System.Math.Max(maxSampleSpanSeconds,
                        0.5 * System.Math.Max(separation - soi, 0.0) / System.Math.Max(speedAtLeg, 1e-6));
            double nextScan = System.Math.Min(legStart + step, to);
            double nextSeparation = RailsChildSeparationAndSpeed(
                rails, childOrbit, epochOffset, nextScan, out double nextSpeed);
            if (haveBound && !haveCurvature)
                nextSpeed = relativeSpeed;
            bool nextInside = nextSeparation < soi;
            // Going from outside to inside ends the scan with the leg end as the first time
            // inside.
            if (nextInside && !inside)
            {
                firstEntry = nextScan;
                break;
            }
            if (!nextInside && !inside)
            {
                // A leg clear at both ends may still dip inside; bound its minimum
                // and search for the closest approach when the bound allows a dip.
                double elapsed = nextScan - legStart;
                // The same kind of bound as WindowStaysClear, per leg; without a speed bound a
                // cruder minimum uses twice the larger sampled speed.
                double lowest = haveCurvature
                    ? 0.5 * (separation + nextSeparation -
                        (System.Math.Max(speedAtLeg, nextSpeed) + 0.5 * relativeCurvature * elapsed) * elapsed)
                    : haveBound
                        ? 0.5 * (separation + nextSeparation - relativeSpeed * elapsed)
                        : System.Math.Min(separation, nextSeparation) -
                          2 * System.Math.Max(speedAtLeg, nextSpeed) * elapsed;
                if (lowest < soi)
                {
                    // Golden-section search within the leg, fifty iterations.
                    var (closest, closestSeparation) =
                        ClosestApproachMin(rails, childOrbit, epochOffset, legStart, nextScan, 50);
                    if (closestSeparation < soi)
                    {
                        firstEntry = closest;
                        // Bisection then runs from the leg start to the closest point.
                        lastClear = legStart;
                        break;
                    }
                }
            }
            if (!nextInside)
                lastClear = nextScan;
            legStart = nextScan;
            speedAtLeg = nextSpeed;
            separation = nextSeparation;
            inside = nextInside;
        }
        // Both a clear time and an inside time are needed to bisect.
        if (firstEntry is not { } entrySearchEnd || lastClear is not { } result)
            return null;
        // Bisect between the last clear time and the first time found inside.
        double a = result, b = entrySearchEnd;
        // Up to 40 halvings or until the bracket is under 1e-6 s; a 1,000 s bracket stops after
        // 30.
        for (int i = 0; i < 40; i++)
        {
            double mid = 0.5 * (a + b);
            if (RailsChildSeparation(rails, childOrbit, epochOffset, mid) > soi) a = mid; else b = mid;
            if (System.Math.Abs(b - a) < 1e-6) break;
        }
        // The midpoint of the final bracket is returned.
        return 0.5 * (a + b);
    }

    // Golden-section minimiser of separation over [lo, hi].
    private static (double t, double separation) ClosestApproachMin(
        RailsState rails, KeplerianElements childOrbit, double epochOffset,
        double lo, double hi, int iters)
    {
        // Each iteration keeps the side with the smaller separation and shrinks the bracket by the
        // golden factor, reusing one evaluation; fifty iterations leave about 3.5e-11 of the
        // original length. With several minima in the interval it settles on one of them.
        const double phi = 0.6180339887498949; // (√5 - 1) / 2
        double a = lo, b = hi;
        double c = b - phi * (b - a), d = a + phi * (b - a);
        double fc = RailsChildSeparation(rails, childOrbit, epochOffset, c);
        double fd = RailsChildSeparation(rails, childOrbit, epochOffset, d);
        for (int i = 0; i < iters; i++)
        {
            if (fc < fd) { b = d; d = c; fd = fc; c = b - phi * (b - a); fc = RailsChildSeparation(rails, childOrbit, epochOffset, c); }
            else { a = c; c = d; fc = fd; d = a + phi * (b - a); fd = RailsChildSeparation(rails, childOrbit, epochOffset, d); }
        }
        double t = 0.5 * (a + b);
        return (t, RailsChildSeparation(rails, childOrbit, epochOffset, t));
    }

    /// <summary>
    /// Vessel state is taken at the time elapsed since the rails epoch, the child's at sim time
    /// plus the epoch offset.
    /// </summary>
    private static double RailsChildSeparationAndSpeed(
        RailsState rails, KeplerianElements childOrbit, double epochOffset, double simTime, out double relativeSpeed)
    {
        double railsElapsed = simTime - rails.Epoch;
        var vessel = OrbitSolver.StateAtTime(rails.Elements, railsElapsed);
        var child = OrbitSolver.StateAtTime(childOrbit, simTime + epochOffset);
        relativeSpeed = (vessel.Velocity - child.Velocity).Length;
        return (vessel.Position - child.Position).Length;
    }

    private static double RailsChildSeparation(RailsState rails, KeplerianElements childOrbit, double epochOffset, double simTime)
    {
        double railsElapsed = simTime - rails.Epoch;
        var rp = OrbitSolver.StateAtTime(rails.Elements, railsElapsed).Position;
        var cp = OrbitSolver.StateAtTime(childOrbit, simTime + epochOffset).Position;
        return (rp - cp).Length;
    }

    /// <summary>
    /// Radial rails or an invalid periapsis or mu give infinity, meaning no bound. Example: mu
    /// 3.986e14 and a circular 7,000 km orbit give about 7.55 km/s.
    /// </summary>
    private static double ConicSpeedBound(KeplerianElements elements)
    {
        double rp = elements.PeriapsisRadius;
        if (elements.IsRadialRail || !(rp > 0.0) || !(elements.Mu > 0.0))
            return double.PositiveInfinity;
        // Vis-viva speed at periapsis, the conic's fastest point, padded slightly.
        double bound = Math.Sqrt(elements.Mu * (2 / rp - 1 / elements.SemiMajorAxis));
        return double.IsFinite(bound) ? bound * 1.000001 : double.PositiveInfinity;
    }

    /// <summary>
    /// Relative speed only, with the same time bases as the separation helpers.
    /// </summary>
    private static double RailsChildRelativeSpeed(RailsState rails, KeplerianElements childOrbit, double epochOffset, double simTime)
    {
        double railsElapsed = simTime - rails.Epoch;
        var rv = OrbitSolver.StateAtTime(rails.Elements, railsElapsed).Velocity;
        var cv = OrbitSolver.StateAtTime(childOrbit, simTime + epochOffset).Velocity;
        return (rv - cv).Length;
    }

    // The vessel's state is sampled in the exiting frame and rebased into the
    // entered frame by the difference of the two frames' positions and velocities.
    private void ConvertFrameAt(Vessel vessel, CelestialBody from, CelestialBody to, double evalTime)
    {
        // The parachute is rebased with the same offsets before the vessel's own state moves.
        var fs = from.StateAtTime(evalTime, State.BodyMotion);
        var ts = to.StateAtTime(evalTime, State.BodyMotion);
        var v = vessel.State;
        var absoluteVelocity = fs.Velocity + v.Velocity;
        ParachuteDynamics.RebaseFrame(vessel, fs.Position - ts.Position,
            fs.Velocity - ts.Velocity, to.Id);
        v.MoveBy(fs.Position - ts.Position);
        // Velocity is rebuilt from the absolute value taken before the move.
        v.Velocity = absoluteVelocity - ts.Velocity;
        vessel.PrimaryBody = to;
    }

    /// <summary>
    /// Earliest planned burn for the active vessel, in seconds from EvalTime; it turns negative
    /// once the burn time has passed, and null means no burn.
    /// </summary>
    private double? SecondsUntilBodyBurn()
    {
        // A Lagrange destination has its own manoeuvre schedule.
        var destination = NavDestination.For(State, State.Navigation, State.HasActiveVessel ? State.ActiveVessel : null);
        if (destination != null)
            return SecondsUntilLagrangeManeuver();
        // Transfer intercept and capture burns count only when SlowForPlannedBurns is on.
        double? bestBurnTime = SlowForPlannedBurns ? State.Transfer?.BodyIntercept?.BurnTime : null;

        var capture = SlowForPlannedBurns ? State.CaptureBurnMarker : null;
        var activeBody = State.HasActiveVessel ? State.ActiveVessel : null;
        // The capture marker counts only while the plan's active step captures the current
        // primary, the next move enters orbit or decelerates, and the marker matches the vessel,
        // body and targets.
        if (activeBody != null && capture != null &&
            State.ManeuverPlan is { ActiveStep: { Kind: ManeuverStepKind.CaptureBody } active } planCapture &&
            planCapture.NextMove is ManeuverPhase.EnterOrbit or ManeuverPhase.Decelerate &&
            active.BodyId == activeBody.PrimaryBody.Id &&
            capture.MatchesContext(activeBody.Id, activeBody.PrimaryBody.Id, State.NavTargetBodyId, State.NavTargetVesselId) &&
            (bestBurnTime == null || capture.BurnTime < bestBurnTime.Value))
            bestBurnTime = capture.BurnTime;

        var nodeVessel = activeBody;
        var node = nodeVessel == null ? null : ManualManeuverNode.Active(nodeVessel);
        // A manual node counts regardless of SlowForPlannedBurns.
        if (node != null && (bestBurnTime == null || node.ExecutionTime < bestBurnTime.Value))
            bestBurnTime = node.ExecutionTime;

        if (bestBurnTime == null) return null;
        return bestBurnTime.Value - State.EvalTime;
    }

    /// <summary>
    /// Earlier of the Lagrange schedule's next maneuver and a manual node, as seconds from
    /// EvalTime.
    /// </summary>
    private double? SecondsUntilLagrangeManeuver()
    {
        if (!State.HasActiveVessel) return null;
        var vessel = State.ActiveVessel;
        double? dt = State.Navigation.LagrangeNavigation?.NextManeuverTime(vessel, State.EvalTime);
        var node = ManualManeuverNode.Active(vessel);
        if (node != null && (dt == null || node.ExecutionTime < dt.Value)) dt = node.ExecutionTime;
        double now = State.EvalTime;
        return dt is { } executionTime ? executionTime - now : null;
    }

    private void ClearOrbitTapWarpTarget()
    {
        State.OrbitTapWarpTargetEvalTime = null;
        State.OrbitTapWarpTargetPrimaryRel = null;
        State.OrbitTapWarpTargetPrimaryId = null;
    }

    /// <summary>
    /// Null with a tap-warp target or between stars. A Lagrange destination uses its own entry
    /// time; otherwise the maneuver plan's planning target, or the nav target, goes to the planner.
    /// </summary>
    private (double SoiEvalTime, string BodyId)? PredictNavTargetSoiEntry(Vessel active)
    {
        if (State.OrbitTapWarpTargetEvalTime != null || State.Galaxy.IsInterstellar(active.Id))
            return null;
        if (NavDestination.For(State, State.Navigation, active) is { BodyId: { } lagrangeBodyId })
        {
            if (State.Navigation.LagrangeNavigation?.SecondsUntilEntry(lagrangeBodyId, State.EvalTime) is { } lt)
                return (lt, lagrangeBodyId);
            return null;
        }
        string? navTargetBodyId = State.ManeuverPlan is { } plan ? plan.PlanningTargetBodyId : State.NavTargetBodyId;
        return _transferPlanner.PredictEntry(active, navTargetBodyId);
    }

    /// <summary>
    /// The world's script counts only when unbound or bound to this vessel. Between stars only the
    /// coasting guard is asked; otherwise the coast-reach test applies with air holding warp.
    /// </summary>
    internal static bool ProgramWaitNeedsWarpGuard(
        WorldState state, Vessel active, bool coastingBetweenStars)
    {
        FlightProgramRunner? script = state.ActiveScript as FlightProgramRunner;
        if (script?.VesselId != null && script.VesselId != active.Id)
            script = null;
        FlightProgramRunner? pilot = active.Autopilot as FlightProgramRunner;
        if (coastingBetweenStars)
        {
            return script?.RequiresTriggerWarpGuardWhileCoasting == true ||
                pilot?.RequiresTriggerWarpGuardWhileCoasting == true;
        }
        return WaitNeedsWarpGuardOnCoast(state, active, script, pilot, airHoldsWarp: true);
    }

    /// <summary>
    /// Unlike the active form, the script must be bound to this vessel. A sleeping vessel uses the
    /// coasting guard; otherwise air does not hold warp in the reach test.
    /// </summary>
    internal static bool BackgroundProgramNeedsWarpGuard(WorldState state, Vessel vessel)
    {
        FlightProgramRunner? script = state.ActiveScript is FlightProgramRunner active &&
            active.VesselId == vessel.Id ? active : null;
        FlightProgramRunner? pilot = vessel.Autopilot as FlightProgramRunner;
        if (vessel.Sleeping)
            return script?.RequiresTriggerWarpGuardWhileCoasting == true ||
                pilot?.RequiresTriggerWarpGuardWhileCoasting == true;
        return WaitNeedsWarpGuardOnCoast(state, vessel, script, pilot, airHoldsWarp: false);
    }

    // A program waiting on a trigger needs a warp guard only if the trigger
    // could fire within the vessel's coast reach.
    private static bool WaitNeedsWarpGuardOnCoast(
        WorldState state, Vessel vessel, FlightProgramRunner? script, FlightProgramRunner? autopilot,
        bool airHoldsWarp)
    {
        // Coast reach is computed only when one of the programs asks for a guard.
        bool scriptNeeds = script?.RequiresTriggerWarpGuard == true;
        bool autopilotNeeds = autopilot?.RequiresTriggerWarpGuard == true;
        if (!scriptNeeds && !autopilotNeeds)
            return false;
        var coast = ProgramCoastReach.For(state, vessel, airHoldsWarp);
        return scriptNeeds && script!.RequiresTriggerWarpGuardOver(coast) ||
            autopilotNeeds && autopilot!.RequiresTriggerWarpGuardOver(coast);
    }

    /// <summary>
    /// A stellar target takes over and clears the active planner; without a usable active vessel
    /// inside a system, plans are cleared and the maneuver plan re-resolved; otherwise the planner
    /// ticks.
    /// </summary>
    private void UpdateTransferSolution()
    {
        if (UpdateStellarDeparture())
        {
            _transferPlanner.Clear();
            return;
        }
        if (!State.HasActiveVessel || !State.ContainsVessel(State.ActiveVessel) || State.Galaxy.IsInterstellar(State.ActiveVesselId))
        {
            State.ManeuverPlan = ManeuverSystem.Resolve(State);
            State.Transfer = null;
            State.CaptureBurnMarker = null;
            _transferPlanner.Clear();
            return;
        }
        _transferPlanner.Tick(State.ActiveVessel);
    }

    /// <summary>
    /// Clears the planner, the stellar departure and its cache.
    /// </summary>
    private void ClearTransferSolution()
    {
        _transferPlanner.Clear();
        State.StellarDeparture = null;
        ClearStellarDepartureCache();
    }

    /// <summary>
    /// Resets the active planner's worker and every background route's.
    /// </summary>
    private void ResetTransferWorker()
    {
        _transferPlanner.ResetWorker();
        for (int i = 0; i < _backgroundRoutes.Count; i++)
            _backgroundRoutes[i].Planner.ResetWorker();
    }

    /// <summary>
    /// Only non-active, railed, local vessels inside a system whose fate should be predicted get a
    /// hazard; every other vessel has it cleared.
    /// </summary>
    private void RefreshHazard(Vessel vessel)
    {
        if (vessel.Id == State.ActiveVesselId ||
            !vessel.TryRailsConic(out var elements, out var primary, out double epoch) ||
            State.Galaxy.IsInterstellar(vessel.Id) ||
            vessel.Remote ||
            !VesselKindPolicy.ShouldPredictFate(vessel, State.NavTargetVesselId))
        {
            vessel.HazardPoint = null;
            return;
        }
        // The rails epoch is moved onto the eval-time scale before prediction.
        vessel.HazardPoint = RailsHazardPredictor.Predict(
            elements, primary, epoch + State.EpochSimTime, State.EvalTime);
    }

    /// <summary>
    /// Rotation is propagated linearly from the rails' initial angle and rate. The written state is
    /// also stored as signatures, so RailsSignaturesMatch can tell whether anything else changed it
    /// since.
    /// </summary>
    private static void PropagateOnRails(Vessel v, double evalTime)
    {
        var rails = v.Rails!;
        double railsElapsed = evalTime - rails.Epoch;
        var s = rails.AdvanceTo(evalTime);
        var state = v.State;
        state.PrecisePosition = s.Position;
        state.Velocity = s.Velocity;
        state.Angle = Angles.WrapPi(rails.Angle0 + rails.AngularVelocity0 * railsElapsed);
        state.AngularVelocity = rails.AngularVelocity0;
        rails.PositionSignature = state.PrecisePosition;
        rails.VelocitySignature = state.Velocity;
        rails.AngleSignature = state.Angle;
        rails.AngularVelocitySignature = state.AngularVelocity;
    }

    // True while the vessel's state is exactly what its rails last wrote.
    private bool RailsSignaturesMatch(Vessel vessel)
    {
        // Exact comparisons: any change after the last propagation, however small, or a different
        // primary or mu, ends the match.
        var rails = vessel.Rails!;
        var state = vessel.State;
        if (!ReferenceEquals(rails.Parent, vessel.PrimaryBody))
            return false;
        if (rails.Elements.Mu != State.EffectiveMu(vessel.PrimaryBody))
            return false;
        return state.PrecisePosition.Equals(rails.PositionSignature) &&
            state.Velocity.X == rails.VelocitySignature.X &&
            state.Velocity.Y == rails.VelocitySignature.Y &&
            state.Angle == rails.AngleSignature &&
            state.AngularVelocity == rails.AngularVelocitySignature;
    }

    /// <summary>
    /// Writes nothing unless a debug log is attached.
    /// </summary>
    private void LogRailsCapture(Vessel vessel, bool fromPhysical, double preTickSimTime, double simTime)
    {
        if (DebugLog == null)
            return;

        var r = vessel.Rails;
        DebugLog($"rails-capture id={vessel.Id} name=\"{vessel.Name}\" " +
                 $"kind={vessel.Kind} fromPhysical={fromPhysical} " +
                 $"epoch={r?.Epoch.ToString("0.000") ?? "-"} " +
                 $"pre={preTickSimTime:0.000} sim={simTime:0.000} " +
                 $"dt={simTime - preTickSimTime:0.000000} " +
                 $"warp={TimeWarp.EffectiveRate:0.###} " +
                 $"pos={FormatVec(vessel.State.Position)} " +
                 $"vel={FormatVec(vessel.State.Velocity)} " +
                 $"speed={vessel.State.Velocity.Length:0.###} " +
                 $"pe={r?.Elements.PeriapsisRadius.ToString("0.###") ?? "-"} " +
                 $"ap={r?.Elements.ApoapsisRadius.ToString("0.###") ?? "-"}");
    }

    private static string FormatVec(Vec2D v) => $"({v.X:0.###},{v.Y:0.###})";

    // === Warp during burns ===

    // The highest warp rung at which a vacuum burn cannot travel into the
    // body's burn shell within one planning frame.
    private int VacuumBurnWarpIndex(
        Vessel active, double frameDt, bool sailOnly, out BurnWarpLimit limit)
    {
        // Checks run in order, setting the limit reason before each so an early return reports it:
        // between stars rung 6; a sleeping or automation-driven burn, flight near surface or air,
        // an open sail in a grab group, forced integration, or another vessel needing numeric
        // integration give rung 3. Otherwise the highest rung keeping clear of the burn shell
        // wins.
        if (State.Galaxy.IsInterstellar(active.Id))
        {
            limit = BurnWarpLimit.Formation;
            return 6;
        }

        limit = BurnWarpLimit.Automation;
        if (active.Sleeping || AutomationCommandsBurn(active))
            return 3;

        limit = BurnWarpLimit.Surface;
        if (BelowTimewarpRadius(active))
            return 3;

        limit = BurnWarpLimit.CraftPhysics;
        if (SolarSail.HasOpenSail(active))
        {
            // Groups are rebuilt so membership reflects this tick.
            State.GrabGroups.Build(State);
            if (State.GrabGroups.TryGroupOf(active, out _))
                return 3;
        }

        if (PoweredFlightIntegrator.RequiresForcedIntegration(State, active, null, true))
            return 3;

        // A nearby non-active vessel that needs numeric integration keeps 1×.
        limit = BurnWarpLimit.NearbyCraft;
        if (AnyNonActiveVesselNeedsNumericWarpCap())
            return 3;

        limit = BurnWarpLimit.Surface;
        var state = active.State;
        var body = active.PrimaryBody;
        // Distance to the burn shell, gravity and approach speed; about a
        // barycentre, the nearer binary member bounds each.
        double gravityToBody, gravityMu, approachSpeed;
        // About a barycentre each binary member is measured from the vessel: the distance takes
        // the nearer shell limit, gravity sums both members, and approach speed takes the larger
        // closing speed.
        if (body.IsBarycenter && body.BinaryPrimary is { } first && body.BinarySecondary is { } second)
        {
            double simTime = State.EvalTime;
            var motion = State.BodyMotion;
            var barycenter = body.StateAtTime(simTime, motion);
            var firstState = first.StateAtTime(simTime, motion);
            var secondState = second.StateAtTime(simTime, motion);
            var fromFirst = state.Position - (firstState.Position - barycenter.Position);
            var fromSecond = state.Position - (secondState.Position - barycenter.Position);
            double firstDistance = fromFirst.Length, secondDistance = fromSecond.Length;
            double firstShell = BurnShell(first), secondShell = BurnShell(second);
            double firstLimit = firstDistance - firstShell, secondLimit = secondDistance - secondShell;
            gravityToBody = Math.Min(firstLimit, secondLimit);
            gravityMu = first.Mu / (firstDistance * firstDistance) + second.Mu / (secondDistance * secondDistance);
            var firstClosing = state.Velocity - (firstState.Velocity - barycenter.Velocity);
            var secondClosing = state.Velocity - (secondState.Velocity - barycenter.Velocity);
            approachSpeed = Math.Max(firstClosing.Length, secondClosing.Length);
        }
        else
        {
            double distance = state.Position.Length;
            gravityToBody = distance - BurnShell(body);
            gravityMu = State.EffectiveMu(body) / (distance * distance);
            approachSpeed = state.Velocity.Length;
        }
        // At or inside the shell, or with a NaN distance, no vacuum warp is allowed.
        if (!(gravityToBody > 0.0)) return 3;
        // The planning frame is never shorter than the current frame.
        double planningFrameSeconds = Math.Max(NominalFrameSeconds(frameDt), frameDt);
        // A sail-only craft about a root body may search up to rung 13; all others start at 8.
        int floor = sailOnly && body.Parent == null ? 13 : 8;
        double sailAcceleration = sailOnly ? PoweredFlightIntegrator.SailAcceleration(State, active) : 0.0;
        double periodCap = double.PositiveInfinity;
        double soiCap = double.PositiveInfinity;
        // Above rung 8, steps must also stay within the share of the warped burn period and clear
        // of child SOIs.
        if (floor > 8)
        {
            periodCap = PoweredFlightIntegrator.WarpedBurnPeriod(State, active) * SailWarpPeriodShare;
            soiCap = ChildSoiClearance(active);
        }
        for (int i = floor; i > 3; i--)
        {
            double step = TimeWarp.RateAt(i) * planningFrameSeconds;
            // Distance one step can cover at current speed plus constant acceleration. Example:
            // rate 1000 and a 0.02 s frame give a 20 s step; at 2,000 m/s and 5 m/s² that is 40 +
            // 1 = 41 km, so the shell must be at least 328 km away.
            double travel = step * approachSpeed + 0.5 * (gravityMu + sailAcceleration) * step * step;
            if (travel * VacuumBurnShellMargin > gravityToBody)
                continue;
            // Above the ordinary ladder, a sail also stays within its period
            // share and clear of child SOIs.
            if (i <= 8 || (!(step > periodCap) && !(travel * VacuumBurnShellMargin > soiCap)))
            {
                // Rungs 8 and up report a sail or vacuum limit; lower rungs report the surface
                // limit.
                limit = i >= 8 ? (sailOnly
                    ? BurnWarpLimit.Sail
                    : BurnWarpLimit.Vacuum) : BurnWarpLimit.Surface;
                return i;
            }
        }
        return 3;
    }

    /// <summary>
    /// True only with active automation that commands the craft.
    /// </summary>
    private static bool AutomationCommandsBurn(Vessel active)
    {
        return active.HasActiveAutomation && active.Autopilot.CommandsCraft;
    }

    // Distance to the nearest child SOI of the vessel's primary.
    private double ChildSoiClearance(Vessel active)
    {
        // Negative inside a child SOI; infinity when the primary has no child with an SOI.
        var parent = active.PrimaryBody;
        var bodies = State.SolarSystem.Bodies;
        double simTime = State.EvalTime;
        var motion = State.BodyMotion;
        var parentState = parent.PositionAtTime(simTime, motion);
        var craftPosition = active.State.Position;
        double clearance = double.PositiveInfinity;
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (!ReferenceEquals(body.Parent, parent) || body.SoiRadius <= 0.0)
                continue;
            double distance = (craftPosition - (body.PositionAtTime(simTime, motion) - parentState)).Length -
                body.SoiRadius;
            if (distance < clearance)
                clearance = distance;
        }
        return clearance;
    }

    /// <summary>
    /// The larger of MinSafeManeuverRadius and the contact radius plus the clearance.
    /// </summary>
    private static double BurnShell(CelestialBody body) => Math.Max(
        body.MinSafeManeuverRadius, body.MaxContactRadius + DormantClearanceMeters);

    // Inside the atmosphere, or within the clearance margin of the surface of a
    // body that has one.
    private bool BelowTimewarpRadius(Vessel active)
    {
        // A sleeping vessel never counts, and a body without atmosphere never gives this limit,
        // even close to its surface.
        if (active.Sleeping)
            return false;
        var body = active.PrimaryBody;
        if (body.AtmosphereTopAltitude <= 0.0)
            return false;
        if (!IsInsideAtmosphere(active))
            return active.State.Position.Length < body.MaxContactRadius + DormantClearanceMeters;
        return true;
    }

    /// <summary>
    /// Null for sleeping, interstellar or rail-less vessels; the prediction accounts for half the
    /// vessel's height.
    /// </summary>
    private double? SecondsUntilActiveRailsHazard(Vessel active)
    {
        if (active.Sleeping || State.Galaxy.IsInterstellar(active.Id))
            return null;
        var rails = active.Rails;
        if (rails == null)
            return null;
        var point = RailsHazardPredictor.PredictEvalTime(
            rails.Elements, rails.Parent, rails.Epoch + State.EpochSimTime, State.EvalTime, active.Height * 0.5);
        return point is { } p ? p - State.EvalTime : null;
    }

    /// <summary>
    /// Returns the world's script unless it is a pilot program bound to another vessel; null when
    /// there is no script.
    /// </summary>
    private IFlightAutomation? ScriptFlying(Vessel vessel)
    {
        if (State.ActiveScript is IPilotFlightAutomation pilot && pilot.VesselId != null &&
            pilot.VesselId != vessel.Id)
            return null;
        return State.ActiveScript;
    }

    /// <summary>
    /// The active vessel and unbound programs share the player's Input; other vessels get their
    /// automation input, created on first use. Unknown ids give null.
    /// </summary>
    public ControlInput? AutomationInputFor(string? vesselId)
    {
        if (vesselId == null || vesselId == State.ActiveVesselId)
            return Input;
        var vessel = State.ById(vesselId);
        return vessel == null ? null : (vessel.AutopilotInput ??= new ControlInput());
    }

    /// <summary>
    /// Fails without queuing when the queue is full; queued messages wait for the next delivery.
    /// </summary>
    public bool TryQueueAutomationMessage(string? senderVesselId, string? targetVesselId,
        string message, double data)
    {
        if (_automationMessages.Count >= AutomationMessageCapacity)
            return false;
        _automationMessages.Add(new(senderVesselId, targetVesselId, message, data));
        return true;
    }

    // Delivers queued messages to the given recipients that are addressed and
    // within listening range of the sender, then clears the queue.
    internal void DeliverAutomationMessages(ReadOnlySpan<IPilotFlightAutomation> recipients)
    {
        // Delivers only to running flight programs addressed by target, or by broadcast excluding
        // the sender, and within hearing. The queue is emptied afterwards, undelivered messages
        // included.
        _commListening.Reset();
        for (int i = 0; i < _automationMessages.Count; i++)
        {
            var message = _automationMessages[i];
            var sender = MessageSender(message);
            for (int j = 0; j < recipients.Length; j++)
            {
                if (recipients[j] is not FlightProgramRunner receiver || receiver.Completed)
                    continue;
                if (message.TargetVesselId is { } target ? receiver.VesselId != target : receiver.VesselId == message.SenderVesselId)
                    continue;
                if (Hears(sender, receiver.VesselId))
                    receiver.ReceiveExternalMessage(message.Name, message.Data, message.SenderVesselId);
            }
        }
        _automationMessages.Clear();
    }

    // The vessel a message came from, which is what radio range measures from.
    private Vessel? MessageSender(AutomationMessage message) =>
        message.SenderVesselId is { } id ? State.ById(id) : null;

    // Whether a program aboard that vessel gets to hear the message.
    private bool Hears(Vessel? sender, string? receiverVesselId)
    {
        // A message with no sender, a receiver with no vessel id, or a receiver id not found is
        // always heard; otherwise the listening model decides.
        if (sender == null || receiverVesselId == null)
            return true;
        var receiver = State.ById(receiverVesselId);
        return receiver == null || _commListening.Delivers(State, sender, receiver);
    }

    // Delivers queued messages to every vessel autopilot and the mission script,
    // then clears the queue.
    private void DeliverAutomationMessages()
    {
        // Each message goes first to every addressed vessel autopilot within range, then to the
        // world's script if addressed and not already reached as an autopilot. Undelivered
        // messages are dropped with the queue.
        _commListening.Reset();
        for (int i = 0; i < _automationMessages.Count; i++)
        {
            var message = _automationMessages[i];
            var sender = MessageSender(message);
            for (int j = 0; j < State.Vessels.Count; j++)
            {
                var vessel = State.Vessels[j];
                // Ordinal id comparison; broadcasts skip the sender's own vessel.
                bool addressed = message.TargetVesselId != null
                    ? string.Equals(vessel.Id, message.TargetVesselId, StringComparison.Ordinal)
                    : !string.Equals(vessel.Id, message.SenderVesselId, StringComparison.Ordinal);
                if (!addressed)
                    continue;
                if (vessel.Autopilot is FlightProgramRunner runner && !runner.Completed &&
                    (sender == null || _commListening.Delivers(State, sender, vessel)))
                    runner.ReceiveExternalMessage(message.Name, message.Data, message.SenderVesselId);
            }
            if (State.ActiveScript is FlightProgramRunner script && !script.Completed &&
                (message.TargetVesselId == null
                    ? !string.Equals(script.VesselId, message.SenderVesselId, StringComparison.Ordinal)
                    : string.Equals(script.VesselId, message.TargetVesselId, StringComparison.Ordinal)))
            {
                // A script already serving as its vessel's autopilot was reached above.
                var flown = script.VesselId == null ? null : State.ById(script.VesselId)?.Autopilot;
                if (!ReferenceEquals(script, flown) && Hears(sender, script.VesselId))
                    script.ReceiveExternalMessage(message.Name, message.Data, message.SenderVesselId);
            }
        }
        _automationMessages.Clear();
    }

    /// <summary>
    /// The script is removed when the progression disallows automation. A script bound to the
    /// active vessel, or unbound, ticks directly; one bound to another vessel writes that vessel's
    /// automation input, which may then step warp down and gets the SAS hold.
    /// </summary>
    private void RunMissionScript(double frameDt)
    {
        var script = State.ActiveScript;
        if (script == null)
            return;
        if (!ProgramPolicy.Allows(State.Progression, ProgramCapability.FlightAutomation))
        {
            State.ActiveScript = null;
            return;
        }
        var owner = MissionScriptVessel(script);
        if (owner == null || owner.Id == State.ActiveVesselId)
        {
            script.Tick(State, this);
            return;
        }
        // Edges are sampled before the tick so only edges the script adds count.
        var input = owner.AutopilotInput ??= new ControlInput();
        var before = BackgroundEdges.Of(input);
        script.Tick(State, this);
        StepDownForBackgroundEdge(owner, input, before);
        ApplyBackgroundSasHold(owner, input, frameDt * TimeWarp.EffectiveRate, NavigationOf(script));
    }

    private void StepDownForBackgroundEdge(Vessel vessel, ControlInput input, BackgroundEdges before)
    {
        if (!TimeWarp.PhysicalControlsAvailable && AutomationIssuedPhysicalEdge(vessel, input,
                before.StageNext, before.Separator, before.EngineToggle, before.StageIndex))
        {
            TimeWarp.StepDownToPhysicalControls();
        }
    }

    // Outside a shared world, a program with its own background navigation uses it.
    private PilotNavigationState NavigationOf(IFlightAutomation automation) => State.SharedWorld
        ? State.Navigation
        : (automation as FlightProgramRunner)?.BackgroundNavigation ?? State.Navigation;

    /// <summary>
    /// Null when the script is not a bound pilot program or its vessel is gone.
    /// </summary>
    private Vessel? MissionScriptVessel(IFlightAutomation script) =>
        script is IPilotFlightAutomation { VesselId: { } id } ? State.ById(id) : null;

    /// <summary>
    /// The count is taken up front and also checked against the live list, so vessels added by a
    /// tick are not run this pass and removals cannot overrun the list.
    /// </summary>
    private void RunBackgroundAutopilots(double frameDt)
    {
        for (int count = State.Vessels.Count, i = 0; i < count && i < State.Vessels.Count; i++)
        {
            var vessel = State.Vessels[i];
            var autopilot = vessel.Autopilot;
            if (autopilot is null || autopilot.Completed)
                continue;
            if (!ProgramPolicy.Allows(State.Progression, ProgramCapability.FlightAutomation))
            {
                vessel.Autopilot = null;
                continue;
            }
            if (vessel.Id == State.ActiveVesselId)
            {
                // The active vessel's autopilot writes into the player's Input, which the input
                // phase handles.
                autopilot.Tick(State, this);
                continue;
            }
            var input = vessel.AutopilotInput ??= new ControlInput();
            var before = BackgroundEdges.Of(input);
            autopilot.Tick(State, this);
            StepDownForBackgroundEdge(vessel, vessel.AutopilotInput!, before);
            ApplyBackgroundSasHold(vessel, vessel.AutopilotInput!, frameDt * TimeWarp.EffectiveRate,
                NavigationOf(autopilot));
        }
    }

    /// <summary>
    /// Active-vessel form, comparing the player's Input with the sampled pilot edges.
    /// </summary>
    private bool AutomationIssuedPhysicalEdge(
        bool pilotStageNext, string? pilotSeparatorId, bool pilotEngineToggle,
        int? pilotStageIndex = null) => State.ActiveVessel is { } active &&
        State.ContainsVessel(active) &&
        AutomationIssuedPhysicalEdge(active, Input, pilotStageNext, pilotSeparatorId, pilotEngineToggle,
            pilotStageIndex);

    // Whether automation issued a staging, separation or ignition edge that the
    // pilot's own sampled input did not.
    internal static bool AutomationIssuedPhysicalEdge(Vessel vessel, ControlInput input,
        bool pilotStageNext, string? pilotSeparatorId, bool pilotEngineToggle, int? pilotStageIndex = null)
    {
        // A vessel that does not accept commands never counts. Each edge counts only when
        // automation set it and the pilot did not; a stage index counts when non-negative and
        // different from the pilot's; an engine toggle counts only when it would ignite a stopped
        // engine with propulsion and is not forced off.
        if (!PilotCommandResolver.AcceptsCommands(vessel))
            return false;
        if (input.StageNextSeparator && !pilotStageNext)
            return true;
        if (input.ActivateStageIndex is >= 0 && input.ActivateStageIndex != pilotStageIndex)
            return true;
        if (input.FireSeparatorInstanceId != null && pilotSeparatorId == null)
            return true;
        return input.EngineToggle && !pilotEngineToggle &&
            !input.EngineForceOff && !vessel.State.EngineOn && VesselFuel.HasAnyPropulsion(vessel);
    }

    /// <summary>
    /// Background SAS: axes are cleared first, and with SAS off or no target the RCS deadband is
    /// dropped too. Without physical controls under warp nothing further is done.
    /// </summary>
    private void ApplyBackgroundSasHold(Vessel vessel, ControlInput input,
        double controlStepSeconds, PilotNavigationState navigation)
    {
        var state = vessel.State;
        input.ClearSasAxes();
        if (!state.SasEnabled || !state.SasTargetValid)
        {
            state.SasRcsDeadbandActive = false;
            return;
        }
        if (!TimeWarp.PhysicalControlsAvailable)
            return;

        if (state.SasMode == SasHoldMode.Node)
            ManualManeuverNode.Update(State, vessel);

        double noseOffset = VesselControlFrame.NoseOffset(vessel);
        // The command angle depends on the hold mode; Maneuver uses the program's own navigation
        // only when it differs from the world's.
        double? commandAngle = state.SasMode switch
        {
            SasHoldMode.Prograde => GuidanceAttitudeController.SasVelocityTrackingAngle(
                state.Velocity, retrograde: false, SasTracking.ReferenceHint(state, noseOffset)),
            SasHoldMode.Retrograde => GuidanceAttitudeController.SasVelocityTrackingAngle(
                state.Velocity, retrograde: true, SasTracking.ReferenceHint(state, noseOffset)),
            SasHoldMode.RadialOut => GuidanceAttitudeController.BurnAngle(state.Position, 1.0),
            SasHoldMode.RadialIn => GuidanceAttitudeController.BurnAngle(-state.Position, 1.0),
            SasHoldMode.Ascent => SasControlResolver.NavigationAngle(AscentGuidance.SasDirection(State, vessel)),
            SasHoldMode.SailAccelerate or SasHoldMode.SailBrake => SolarSail.AimNoseAngle(
                State, vessel, state.Velocity, state.SasMode == SasHoldMode.SailBrake,
                SasTracking.ReferenceHint(state, noseOffset), noseOffset),
            SasHoldMode.Node => SasControlResolver.NavigationAngle(ManualManeuverNode.Direction(vessel)),
            SasHoldMode.Maneuver => navigation != State.Navigation
                ? SasControlResolver.NavigationAngle(navigation.ManeuverPlan?.BurnDirection)
                : null,
            SasHoldMode.Target or SasHoldMode.AntiTarget =>
                SasControlResolver.NavigationAngle(NavTargetDirection.Of(
                    State, vessel, navigation.TargetVesselId, navigation.TargetBodyId,
                    navigation.LagrangeTarget), toward: state.SasMode == SasHoldMode.Target),
            _ => null
        };
        // The target is updated even with a null angle; SasTracking decides what that means.
        SasTracking.UpdateTarget(state, commandAngle, noseOffset);

        // The command for one control step is written into the input's SAS axes.
        var command = SasControlResolver.CommandFor(State, vessel, controlStepSeconds);
        input.SasTargetAngularVelocity = command.TargetAngularVelocity;
        input.SasRotation = command.Rotation;
        input.SasRcsYaw = command.RcsYaw;
    }

    // Applies background pilots' edges. While physical controls are unavailable,
    // pending staging, separation and ignition stay queued for a later tick.
    private void DrainAutopilotEdges(bool physicalControlsAvailable)
    {
        // Control and part edges are applied under the program-driven policy; afterwards every
        // edge is cleared and the held ones are written back.
        for (int count = State.Vessels.Count, i = 0; i < count && i < State.Vessels.Count; i++)
        {
            var vessel = State.Vessels[i];
            if (vessel.AutopilotInput is not { } background || vessel.Id == State.ActiveVesselId)
                continue;
            PilotCommandResolver.ApplyControlEdges(
                State, SleepResolver, vessel, background, physicalControlsAvailable,
                PilotCommandResolver.EdgePolicy.ProgramDriven);
            PilotCommandResolver.ApplyPartEdges(
                State, SleepResolver, vessel, background, physicalControlsAvailable,
                PilotCommandResolver.EdgePolicy.ProgramDriven);
            string? pendingSeparator = !physicalControlsAvailable ? background.FireSeparatorInstanceId : null;
            bool pendingStage = !physicalControlsAvailable && background.StageNextSeparator;
            // An ignition is held only while the engine is still off.
            bool pendingEngine = !physicalControlsAvailable && background.EngineToggle && !vessel.State.EngineOn;
            background.ClearEdges();
            background.FireSeparatorInstanceId = pendingSeparator;
            background.StageNextSeparator = pendingStage;
            if (pendingEngine)
                background.EngineToggle = true;
        }
    }

    /// <summary>
    /// Snaps the vessel to the SAS target angle with no spin; modes without a computed angle keep
    /// the existing target, and a non-finite target leaves the attitude untouched.
    /// </summary>
    private void AimWarpedBurn(Vessel active)
    {
        var state = active.State;
        if (!state.SasEnabled || !state.SasTargetValid)
            return;

        double noseOffset = VesselControlFrame.NoseOffset(active);
        double? commandAngle = state.SasMode switch
        {
            SasHoldMode.Prograde => GuidanceAttitudeController.SasVelocityTrackingAngle(
                state.Velocity, false, SasTracking.ReferenceHint(state, noseOffset)),
            SasHoldMode.Retrograde => GuidanceAttitudeController.SasVelocityTrackingAngle(
                state.Velocity, true, SasTracking.ReferenceHint(state, noseOffset)),
            SasHoldMode.RadialOut => GuidanceAttitudeController.BurnAngle(state.Position, 1.0),
            SasHoldMode.RadialIn => GuidanceAttitudeController.BurnAngle(-state.Position, 1.0),
            SasHoldMode.SailAccelerate or SasHoldMode.SailBrake => SolarSail.AimNoseAngle(
                State, active, state.Velocity, state.SasMode == SasHoldMode.SailBrake,
                SasTracking.ReferenceHint(state, noseOffset), noseOffset),
            // SAS holds the designated angle through warp.
            SasHoldMode.Aim => state.SasReferenceAngle,
            _ => null
        };
        if (commandAngle is not null)
            SasTracking.UpdateTarget(state, commandAngle.Value, noseOffset);

        if (!double.IsFinite(state.SasTargetAngle))
            return;
        state.Angle = Angles.WrapPi(state.SasTargetAngle);
        state.AngularVelocity = 0.0;
    }

    /// <summary>
    /// A navigation direction is computed only when the SAS resolver needs one for the current
    /// mode.
    /// </summary>
    private void ApplySasAttitudeHold(Vessel vessel, bool physicalControlsAvailable,
        double controlStepSeconds)
    {
        Vec2D? navigationDirection = null;
        if (SasControlResolver.NeedsNavigationDirection(vessel, Input, physicalControlsAvailable))
            navigationDirection = vessel.State.SasMode switch
            {
                SasHoldMode.Maneuver => ManeuverDirection.Of(State),
                SasHoldMode.Node => ManualManeuverNode.Direction(vessel),
                SasHoldMode.Target or SasHoldMode.AntiTarget => NavTargetDirection.Of(State),
                SasHoldMode.Ascent => State.AscentHoldDirection,
                _ => null
            };
        SasControlResolver.Tick(State, vessel, Input, physicalControlsAvailable, controlStepSeconds, navigationDirection, State.Navigation);
    }

    // A powered or program-guarded non-active vessel caps the shared clock, just
    // as the active vessel's own burn does.
    private bool AnyNonActiveVesselNeedsNumericWarpCap()
    {
        // Dormant, active and remote vessels are skipped. Then, in order: program guards count
        // even while sleeping or in air, sleeping and atmospheric vessels are skipped, thrusting
        // counts, and an off-rails warp-protected vessel needing forced integration counts.
        string? activeId = State.ActiveVesselId;
        var dormant = _dormantThisTick;
        for (int index = 0, count = State.Vessels.Count; index < count; index++)
        {
            var vessel = State.Vessels[index];
            if (dormant?.Skips(index) == true)
                continue;
            if (vessel.Id == activeId || vessel.Remote)
                continue;
            if (BackgroundProgramNeedsWarpGuard(State, vessel))
                return true;
            if (vessel.Sleeping || IsInsideAtmosphere(vessel))
                continue;
            if (VesselFuel.IsThrusting(vessel))
                return true;
            if (!vessel.OnRails &&
                WarpFidelityPolicy.IsWarpProtected(State, vessel) &&
                PoweredFlightIntegrator.RequiresForcedIntegration(State, vessel, vessel.AutopilotInput, false))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A body without an atmosphere top never counts.
    /// </summary>
    private static bool IsInsideAtmosphere(Vessel vessel)
    {
        double top = vessel.PrimaryBody.AtmosphereTopAltitude;
        if (top <= 0.0)
            return false;
        return AtmosphereAltitude(vessel) < top;
    }

    private static double AtmosphereAltitude(Vessel vessel)
    {
        return vessel.PrimaryBody.AtmosphereAltitudeAt(vessel.State.Position);
    }

    // An existing atmosphere alert is kept while the vessel is inside the
    // atmosphere and more than 100 m above the surface.
    private static bool ShouldKeepInAtmosphereAlert(Vessel vessel)
    {
        // Example: a vessel whose lower edge is 80 m above the contact radius loses a kept alert.
        if (!IsInsideAtmosphere(vessel))
            return false;
        return SurfaceClearance(vessel) > 100.0;
    }

    /// <summary>
    /// Distance from the contact radius to the vessel's lower edge, taking half its height.
    /// </summary>
    private static double SurfaceClearance(Vessel vessel) => vessel.State.Position.Length -
        vessel.PrimaryBody.MaxContactRadius - vessel.Height * 0.5;

    /// <summary>
    /// Hazards whose time has come or passed are recomputed for vessels that still qualify.
    /// </summary>
    private void RefreshExpiredHazards()
    {
        string? activeVesselId = State.ActiveVesselId;
        double now = State.EvalTime;
        foreach (var vessel in State.Vessels)
        {
            var hazard = vessel.HazardPoint;
            if (hazard is not null && vessel.Rails is not null && !(hazard.EvalTime > now) &&
                vessel.Id != activeVesselId && !vessel.Remote &&
                VesselKindPolicy.ShouldPredictFate(vessel, State.NavTargetVesselId))
                RefreshHazard(vessel);
        }
    }

    /// <summary>
    /// Alerts cover hazards due within 5.1 s for non-active, local, awake vessels that should show
    /// one; an existing atmosphere alert also stays while ShouldKeepInAtmosphereAlert holds. An
    /// alert is replaced only when kind, body or vessel name changed, and any alert not kept is
    /// removed.
    /// </summary>
    internal void UpdateRailsHazardAlerts()
    {
        var alerts = State.RailsHazardAlerts;
        string? activeVesselId = State.ActiveVesselId;
        double simTime = State.EvalTime;
        const double HazardAlertLookaheadSeconds = 5.1;
        var keep = _hazardAlertKeep;
        keep.Clear();
        foreach (var vessel in State.Vessels)
        {
            // With no alerts at all, vessels without an imminent hazard are skipped early.
            if (alerts.Count == 0)
            {
                var tracked = vessel.HazardPoint;
                if (tracked == null || !(tracked.EvalTime - simTime > 0.0) ||
                    !(tracked.EvalTime - simTime <= HazardAlertLookaheadSeconds))
                    continue;
            }
            if (vessel.Id == activeVesselId || vessel.Remote || !VesselKindPolicy.ShouldShowHazardAlert(vessel, State.NavTargetVesselId) || vessel.Sleeping)
                continue;

            var hazard = vessel.HazardPoint;
            RailsHazardKind? kind = null;
            if (hazard is not null)
            {
                double secondsUntil = hazard.EvalTime - simTime;
                if (secondsUntil > 0.0 && secondsUntil <= HazardAlertLookaheadSeconds)
                    kind = hazard.Kind;
            }
            if (kind == null && alerts.ContainsKey(vessel.Id) && ShouldKeepInAtmosphereAlert(vessel))
                kind = RailsHazardKind.Atmosphere;

            if (kind != null)
            {
                keep.Add(vessel.Id);
                string bodyName = vessel.PrimaryBody.DisplayName;
                if (!alerts.TryGetValue(vessel.Id, out var existing) ||
                    existing.Kind != kind || existing.BodyName != bodyName ||
                    existing.VesselName != vessel.Name)
                    alerts[vessel.Id] = new RailsHazardAlert
                    {
                        VesselId = vessel.Id,
                        VesselName = vessel.Name,
                        BodyName = bodyName,
                        Kind = kind.Value
                    };
            }
        }
        if (alerts.Count == 0)
            return;
        if (keep.Count == 0)
        {
            alerts.Clear();
            return;
        }
        // Every kept id has an alert, so equal counts mean nothing to remove.
        if (alerts.Count == keep.Count)
        {
            keep.Clear();
            return;
        }
        var stale = _hazardAlertDrop;
        foreach (string id in alerts.Keys)
            if (!keep.Contains(id))
                stale.Add(id);
        for (int i = 0; i < stale.Count; i++)
            alerts.Remove(stale[i]);
        stale.Clear();
        keep.Clear();
    }

    /// <summary>
    /// Only future hazards of non-active, local vessels that may interrupt warp count; ties keep
    /// the first vessel in list order.
    /// </summary>
    private NextHazard? SoonestNonActiveHazard()
    {
        string? activeVesselId = State.ActiveVesselId;
        double now = State.EvalTime;
        double? soonest = null;
        string? soonestById = null;
        foreach (var vessel in State.Vessels)
        {
            var hp = vessel.HazardPoint;
            if (hp is null)
                continue;
            double dt = hp.EvalTime - now;
            if (dt <= 0)
                continue;
            if (vessel.Id == activeVesselId || vessel.Remote || !VesselKindPolicy.ShouldInterruptWarp(vessel, State.NavTargetVesselId))
                continue;
            if (soonest == null || dt < soonest.Value)
            {
                soonest = dt;
                soonestById = vessel.Id;
            }
        }
        if (soonest == null || soonestById == null) return null;
        return new NextHazard(soonest.Value, soonestById);
    }

    // === Interstellar travel ===

    private void AdvanceInterstellarWorld(double scaled, double effRate, ControlInput? activePhysicalInput)
    {
        // Step limits apply in turn, each only shortening: power, fuel transfer, burn schedule,
        // brake (under warp without a rendezvous target), rendezvous, then arrival.
        bool warping = !TimeWarp.AllowsPhysicalControlsAt(effRate);
        if (warping)
            InterstellarFlightResolver.HoldSasAttitudeAtWarp(State);
        scaled = InterstellarFlightResolver.LimitStepToPower(State, scaled);
        scaled = InterstellarFlightResolver.LimitStepToFuelTransfer(State, scaled);
        scaled = InterstellarFlightResolver.LimitStepToBurnSchedule(State, scaled);
        var brakeStop = WarpBrakeStop.None;
        bool rendezvousTarget = InterstellarFlightResolver.HasRendezvousTarget(State);
        if (warping && !rendezvousTarget)
            scaled = InterstellarFlightResolver.LimitStepToBrake(State, scaled, out brakeStop);
        double beforeRendezvous = scaled;
        scaled = InterstellarFlightResolver.LimitStepToRendezvous(State, scaled, warping, out var rendezvousStop);
        // A brake stop stands only when no later limit shortened the step further.
        if (scaled < beforeRendezvous)
            brakeStop = WarpBrakeStop.None;
        double beforeArrival = scaled;
        scaled = InterstellarFlightResolver.LimitStepToArrival(State, scaled, out bool arriving, out double arrivalLimit);
        // A stop is only reported when its own limit was the one that shortened the step.
        if (scaled < beforeRendezvous)
            brakeStop = WarpBrakeStop.None;
        if (scaled < beforeArrival)
            rendezvousStop = RendezvousStop.None;
        // An arriving step uses the smaller arrival threshold.
        RebaseClockBetweenStars(arriving ? ArrivalClockRebaseThresholdSeconds : ClockRebaseThresholdSeconds);

        // Infinite fuel tops off every unpinned vessel entitled to it before resources tick.
        if (State.AnyInfiniteFuel)
        {
            for (int i = 0; i < State.Vessels.Count; i++)
            {
                var vessel = State.Vessels[i];
                if (!vessel.Pinned && State.InfiniteFuelFor(vessel))
                    VesselFuel.TopOffAllTanks(vessel);
            }
        }
        using (Profile("Sim.ElectricSource"))
        {
            ElectricSource.Tick(State, scaled);
            ColonyProduction.Tick(State, scaled);
        }
        using (Profile("Sim.FuelTransfer"))
        {
            FuelTransferResolver.Tick(State, scaled);
            AdvanceAutomationResources(scaled);
        }
        using (Profile("Sim.DeployableTween")) DeployableTweenResolver.Step(State, scaled);
        using (Profile("Sim.CargoBays")) CargoBayResolver.Step(State, scaled);
        using (Profile("Sim.PistonIgnition")) PistonIgnitionResolver.Tick(State);
        using (Profile("Sim.Joints"))
        {
            // Joints step only for unpinned vessels between stars; arm input applies only to the
            // active one, and only when physical input was passed.
            for (int i = 0; i < State.Vessels.Count; i++)
            {
                var vessel = State.Vessels[i];
                if (!vessel.Pinned && State.Galaxy.IsInterstellar(vessel.Id))
                {
                    PoweredFlightIntegrator.StepFreeSpaceJoints(State, vessel, scaled);
                    if (activePhysicalInput != null && vessel.Id == State.ActiveVesselId)
                        ArticulatedJointControl.StepFromArmInput(vessel, activePhysicalInput, scaled,
                            ArticulatedJointControl.HingeSpeedCap(State));
                }
            }
        }
        WinchResolver.SampleApproach(State);
        bool trimming = InterstellarFlightResolver.TrimsOutsideMatchRange(State);
        using (Profile("Sim.Interstellar"))
        {
            // The anchor is the interstellar vessel followed; physical input is passed only when
            // it is the active vessel.
            Vessel anchor = InterstellarAnchor() ?? State.ActiveVessel;
            bool anchorActive = anchor.Id == State.ActiveVesselId;
            string? targetSystemId = State.StellarTarget?.StarSystemId;
            bool passesThrough = InterstellarFlightResolver.PassesThroughStars(State);
            // When the tick brings the active vessel into a system, warp settles at the star;
            // passing through toward another target is capped at the close-pass rung.
            if (InterstellarFlightResolver.TickActive(State, anchor, scaled,
                    anchorActive && TimeWarp.AllowsPhysicalControlsAt(effRate),
                    anchorActive ? activePhysicalInput : null, DebugLog, arrivalLimit) &&
                State.HasActiveVessel && !State.Galaxy.IsInterstellar(State.ActiveVesselId))
            {
                bool atTarget = targetSystemId != null && targetSystemId == State.Galaxy.CurrentSystemId;
                TimeWarp.ArriveAtStar(atTarget,
                    !passesThrough || atTarget ? null : (int?)ClosePassTopIndex(true));
            }
        }
        using (Profile("Sim.DormantFormations"))
            InterstellarFlightResolver.ResolveDormantFormations(State);
        // A trim begun outside match range ends once in range under warp.
        if (trimming && warping)
            InterstellarFlightResolver.EndTrimInMatchRange(State);
        using (Profile("Sim.RopeConstraint")) RopeConstraintResolver.Step(State, scaled);
        using (Profile("Sim.Eva"))
        {
            OxygenResolver.Tick(State, scaled);
            LifeSupportResolver.Tick(State, scaled);
            if (State.Vessels.Count > 0)
            {
                EvaResolver.UpdateBoardCandidate(State, State.ActiveVessel);
                RockResolver.UpdateGrabCandidate(State, State.ActiveVessel);
            }
            RockResolver.TickThrown(State, scaled);
        }
        using (Profile("Sim.FlightTermination")) FlightTerminationResolver.ConsumeRequests(State);
        using (Profile("Sim.BombDetonation")) BombDetonationResolver.ConsumeImpactRequests(State);
        using (Profile("Sim.Weapons")) WeaponResolver.Tick(State, scaled);
        // Warp hands back to the player after a brake or rendezvous stop.
        HandBackAfterBrake(brakeStop);
        HandBackAfterRendezvous(rendezvousStop);
        UpdateTransferSolution();
    }

    // The top warp rung for passing the current star, optionally announcing the pass.
    private int ClosePassTopIndex(bool announce)
    {
        // Without catalog data a fixed radius is used and no event is raised.
        var system = GalacticCatalog.Default.TryById(State.Galaxy.CurrentSystemId);
        double radius = system == null ? 2.83821914177424e15 : StellarSoiBoundary.RadiusMetres(system);
        if (announce && system != null)
            State.SimEvents.Add(new StarPassedEvent
            {
                StarSystemId = system.Id,
                StarName = system.Name,
                ClosePass = true
            });
        return TimeWarp.PassingTopIndex(State.ActiveVessel.State.Velocity.Length, radius);
    }

    /// <summary>
    /// When the active vessel is in a different system than last tick, warp arrives at the star,
    /// capped for a pass-through. The ladder follows interstellar state, and a resume event is
    /// raised when it switched.
    /// </summary>
    private void UpdateWarpAtStars(bool activeInterstellar)
    {
        string? current = State.Galaxy.CurrentSystemId;
        if (!activeInterstellar && _warpSystemId != null &&
            !string.Equals(current, _warpSystemId, StringComparison.Ordinal))
        {
            string? target = State.StellarTarget?.StarSystemId;
            bool arrived = target == null || target == current;
            TimeWarp.ArriveAtStar(arrived, arrived ? null : (int?)ClosePassTopIndex(false));
        }
        _warpSystemId = activeInterstellar ? null : current;
        if (TimeWarp.SetInterstellarLadder(activeInterstellar))
            State.SimEvents.Add(new WarpResumedEvent { Rate = TimeWarp.CommandedRate });
    }

    private void HandBackAfterBrake(WarpBrakeStop stop)
    {
        if (stop == WarpBrakeStop.None || State.Vessels.Count == 0)
            return;
        var active = State.ActiveVessel;
        // Stops other than the brake point hand back only once the brake has finished.
        if (stop != WarpBrakeStop.BrakePoint && !InterstellarFlightResolver.BrakeFinished(State, active))
            return;
        if (stop == WarpBrakeStop.BrakeDone)
            active.State.EngineOn = false;
        TimeWarp.DropToRealTime();
        TimeWarp.NoteAutoSlow(stop switch
        {
            WarpBrakeStop.BrakeDone => WarpAutoSlowCause.BrakeDone,
            WarpBrakeStop.LowestSpeed => WarpAutoSlowCause.LowestSpeed,
            _ => WarpAutoSlowCause.BrakePoint
        }, active.Id);
    }

    private void HandBackAfterRendezvous(RendezvousStop stop)
    {
        if (State.Vessels.Count == 0)
            return;
        if (stop is RendezvousStop.None or RendezvousStop.Closing)
            return;
        var active = State.ActiveVessel;
        // Approach and course correction only cap warp.
        if (stop is RendezvousStop.Approach or RendezvousStop.CourseCorrection)
        {
            // Approach caps at rung 3 and course correction at rung 6, only ever lowering the
            // commanded rung.
            int cap = stop == RendezvousStop.CourseCorrection ? 6 : 3;
            if (TimeWarp.CommandedIndex > cap)
                TimeWarp.SetCommandedIndex(cap);
            return;
        }
        // Finished brakes and burns switch the engine off before warp drops.
        if (stop is RendezvousStop.BrakeDone or RendezvousStop.BurnDone)
            active.State.EngineOn = false;
        TimeWarp.DropToRealTime();
        TimeWarp.NoteAutoSlow(stop switch
        {
            RendezvousStop.BrakeDone => WarpAutoSlowCause.BrakeDone,
            RendezvousStop.BurnDone => WarpAutoSlowCause.BurnDone,
            _ => WarpAutoSlowCause.BrakePoint
        }, active.Id);
    }

    /// <summary>
    /// A successful capture clears the departure cache and the navigation workspace.
    /// </summary>
    private bool TryCaptureInterstellarDeparture()
    {
        if (!InterstellarPolicy.Allows(State) || State.Vessels.Count == 0)
            return false;
        var active = State.ActiveVessel;
        if (!State.ContainsVessel(active) || !InterstellarFlightResolver.TryCaptureDeparture(State, active))
            return false;
        ClearStellarDepartureCache();
        State.Navigation.Workspace = null;
        return true;
    }

    // Returns true while a stellar target owns navigation, which then replaces
    // the ordinary transfer solution.
    private bool UpdateStellarDeparture()
    {
        // The stellar target is dropped if interstellar travel is no longer allowed.
        if (State.StellarTarget != null && !InterstellarPolicy.Allows(State))
            State.ClearInterstellarTarget();
        var target = State.StellarTarget;
        if (target is null)
        {
            if (_stellarDepartureCache != null || State.StellarDeparture != null)
            {
                ClearStellarDepartureCache();
                State.StellarDeparture = null;
            }
            return false;
        }
        State.Transfer = null;
        State.CaptureBurnMarker = null;
        var system = GalacticCatalog.Default.TryById(target.StarSystemId);
        Vessel? active = State.HasActiveVessel ? State.ActiveVessel : null;
        // During an off-plan burn the departure is dropped and the plan held for the burn.
        if (active != null && ManeuverSystem.HoldsThroughOffPlanBurn(State, active, State.Navigation))
        {
            State.StellarDeparture = null;
            State.ManeuverPlan = State.ManeuverPlan!.HeldForBurn();
            return true;
        }
        // No departure without a known system and an active vessel inside a system, or while
        // departure preparation is needed.
        if (system == null || active == null || State.Galaxy.IsInterstellar(active.Id) ||
            ManeuverSystem.RequiresDeparturePreparation(State, active, State.StellarDeparture))
        {
            ClearStellarDepartureCache();
            State.StellarDeparture = null;
        }
        else
        {
            bool enginesActive = ManeuverSystem.EnginesActive(active);
            State.StellarDeparture = ResolveStellarDeparture(active, system, enginesActive);
        }
        State.ManeuverPlan = ManeuverSystem.Resolve(State);
        return true;
    }

    // Reuses the cached departure while the rails, target and cruise speed are
    // unchanged and its burn is still ahead or its window still open.
    private StellarDepartureSolution? ResolveStellarDeparture(Vessel active, StarSystemDef target, bool enginesActive)
    {
        // Reuse needs the same rails object, vessel, target and cruise speed, and a cache not
        // already marked to burn now.
        var cached = _stellarDepartureCache;
        double cruise = State.StellarCruiseSpeed;
        if (active.Rails != null && ReferenceEquals(active.Rails, _stellarDepartureRails) &&
            _stellarDepartureVesselId == active.Id && _stellarDepartureTargetId == target.Id &&
            _stellarDepartureCruise.Equals(cruise) && cached != null && !cached.BurnNow)
        {
            if (cached.BurnTime >= State.EvalTime ||
                !enginesActive && !cached.IsOnCourse && cached.InWindow(State.EvalTime))
            {
                // Example: burn 100 s away, protection 120 s, engines on: BurnNow becomes true,
                // and on the next tick the departure is solved again.
                bool burnNow = enginesActive && cached.BurnTime - State.EvalTime <= cached.ProtectionSeconds;
                if (burnNow != cached.BurnNow)
                {
                    cached = cached with { BurnNow = burnNow };
                    _stellarDepartureCache = cached;
                }
                return cached;
            }
        }
        using (Profile("Sim.StellarDeparturePlan"))
        {
            // The previous solution goes to the planner when vessel, target and cruise still
            // match, even if the rails changed.
            var previous = _stellarDepartureVesselId == active.Id && _stellarDepartureTargetId == target.Id &&
                _stellarDepartureCruise.Equals(cruise) ? cached : null;
            var solution = StellarDeparturePlanner.Solve(State, target, enginesActive, cruise, previous);
            _stellarDepartureRails = active.Rails;
            _stellarDepartureVesselId = active.Id;
            _stellarDepartureTargetId = target.Id;
            _stellarDepartureCruise = cruise;
            _stellarDepartureCache = solution;
            return solution;
        }
    }

    /// <summary>
    /// Null keys keep the cache from matching any vessel until it is solved again.
    /// </summary>
    private void ClearStellarDepartureCache()
    {
        _stellarDepartureRails = null;
        _stellarDepartureVesselId = null;
        _stellarDepartureTargetId = null;
        _stellarDepartureCruise = double.NaN;
        _stellarDepartureCache = null;
    }

    /// <summary>
    /// An autopilot that is also the world's script is skipped so its resources advance only once.
    /// </summary>
    private void AdvanceAutomationResources(double dt)
    {
        State.ActiveScript?.AdvanceResources(State, dt, State.FuelTransfer);
        for (int i = 0; i < State.Vessels.Count; i++)
        {
            var vessel = State.Vessels[i];
            if (!vessel.Pinned && !vessel.Remote && !ReferenceEquals(vessel.Autopilot, State.ActiveScript))
                vessel.Autopilot?.AdvanceResources(State, dt, State.FuelTransfer);
        }
    }

    // === Encounter physics ===

    internal double NBodyCoastMaxAdvanceSeconds => _nbodyCoast.MaxAdvanceSeconds;

    /// <summary>
    /// One encounter step at time scale 1 with explicit pilot controls; the pilot step is closed in
    /// finally even if physics throws. Progression runs only when configured and not suppressed,
    /// while the flight log runs whenever progression is configured.
    /// </summary>
    internal void AdvanceEncounterPhysics(double stepSeconds, ReadOnlySpan<VesselControl> controls,
        System.Action<double>? advancePilotTransfers = null)
    {
        ValidateEncounterPhysicsStep(stepSeconds, controls);
        State.TimeScale = 1.0;
        State.BeginPilotStep(LivePilots(controls), _encounterAutonomousScratch);
        try
        {
            AdvancePhysicalWorld(stepSeconds, 1.0, null, controls, true, advancePilotTransfers);
            if (ProgramProgressionConfigured)
            {
                if (ProgramProgressionEnabled)
                {
                    DiscoveryLog.Tick(State, MissionCatalog, _dormantThisTick);
                    AdvanceProgramProgression(stepSeconds);
                }
                _flightLog.Tick(State, _dormantThisTick);
            }
        }
        finally
        {
            State.EndPilotStep();
        }
    }

    /// <summary>
    /// Scratch doubles from at least 4 slots; trailing slots are cleared so removed vessels are not
    /// kept referenced. The span is valid until the next call.
    /// </summary>
    private ReadOnlySpan<Vessel> FlownVessels()
    {
        int count = 0;
        for (int i = 0; i < State.Vessels.Count; i++)
        {
            var vessel = State.Vessels[i];
            if (!State.IsFlownByPlayer(vessel))
                continue;
            if (_flownScratch.Length <= count)
                Array.Resize(ref _flownScratch, Math.Max(4, 2 * _flownScratch.Length));
            _flownScratch[count++] = vessel;
        }
        Array.Clear(_flownScratch, count, _flownScratch.Length - count);
        return _flownScratch.AsSpan(0, count);
    }

    // Whole thermal slots (one second each) that a sleeping step spans.
    internal static long SleepingThermalSlots(double start, double dt)
    {
        // Counts one-second boundaries crossed. Example: start 2.7 s and dt 1.5 s give floor(4.2)
        // − floor(2.7) = 2.
        if (!(dt > 0.0))
            return 0L;
        const double slotSeconds = 1.0;
        return (long)Math.Floor((start + dt) / slotSeconds) - (long)Math.Floor(start / slotSeconds);
    }

    /// <summary>
    /// Returns false when the N-body coast does not advance the vessel. Otherwise the vessel is
    /// unsuspended, turned by its spin and resolved for SOI, and its rails are captured now,
    /// deferred, or removed when no conic fits; the active vessel passes a larger value to Advance.
    /// </summary>
    private bool CoastUnderNBody(Vessel vessel, ControlInput? input, double scaled)
    {
        bool active = vessel.Id == State.ActiveVesselId;
        if (!_nbodyCoast.Advance(vessel, active, active ? 2048 : 512))
            return false;
        vessel.SuspendedByWarp = false;
        vessel.State.Angle = Angles.WrapPi(vessel.State.Angle + vessel.State.AngularVelocity * scaled);
        vessel.State.ClearRcsNozzleIntensities();
        SoiResolver.Resolve(State.SolarSystem, vessel, State.EvalTime, State.BodyMotion);
        var fit = PoweredFlightIntegrator.FitRails(vessel.State.PrecisePosition, vessel.State.Velocity,
            State.EffectiveMu(vessel.PrimaryBody));
        if (fit is null)
            vessel.Rails = null;
        else if (t_eagerCoastRails)
            vessel.Rails = PoweredFlightIntegrator.CaptureRails(vessel, State.SimTime,
                State.EffectiveMu(vessel.PrimaryBody));
        else
            vessel.DeferRailsCapture(fit, State.SimTime);
        RefreshHazard(vessel);
        PoweredFlightIntegrator.ApplyRotationalCoast(State, vessel, input, scaled);
        return true;
    }

    /// <summary>
    /// A non-active, local, unfrozen, awake, unpinned vessel inside an atmospheric encounter and
    /// still in the world.
    /// </summary>
    private bool IsBackgroundEncounterShare(Vessel vessel) =>
        vessel.Id != State.ActiveVesselId && !vessel.Remote && !vessel.FrozenByHost &&
        !vessel.Sleeping && !vessel.Pinned &&
        BackgroundAtmosphericEntryResolver.IsInsideEncounter(vessel) && State.ContainsVessel(vessel);

    /// <summary>
    /// Exposes the clock carry so callers can save it and put it back.
    /// </summary>
    internal double CaptureMembershipClockCarry() => _clockCarrySeconds;

    internal void RestoreMembershipClockCarry(double carry) => _clockCarrySeconds = carry;

    // === Program progression ===

    internal bool SuppressProgramProgression { get; set; }

    /// <summary>
    /// Program progression runs outside training and assignments, for a host survey only with a
    /// private timeline, and only when the program has research, funding or contract rules.
    /// </summary>
    private bool ProgramProgressionConfigured =>
        !State.Progression.IsTraining && !State.Progression.IsAssignment &&
        (!State.SurveyFromHost || State.PrivateTimeline) &&
        State.Progression.Program is { } program &&
        (program.Rules.Research || program.Rules.Funding || program.Rules.Contracts);

    private bool ProgramProgressionEnabled => ProgramProgressionConfigured && !SuppressProgramProgression;

    /// <summary>
    /// Milestones first, then contracts; both are skipped when progression is disabled or
    /// suppressed.
    /// </summary>
    internal void AdvanceProgramProgression(double simSeconds)
    {
        if (!ProgramProgressionEnabled)
            return;
        var program = State.Progression.Program!;
        PublishProgramCompletions(ProgramMilestones.Tick(State, program, simSeconds, null));
        PublishProgramCompletions(ProgramContracts.Tick(State, program, simSeconds, null));
    }

    /// <summary>
    /// Each completion becomes a mission completed event carrying its science award and no granted
    /// parts.
    /// </summary>
    private void PublishProgramCompletions(IReadOnlyList<ProgramCompletion> completions)
    {
        foreach (var completion in completions)
            State.SimEvents.Add(new MissionCompletedEvent
            {
                MissionId = completion.Id,
                Title = completion.Title,
                ResearchAwarded = completion.ScienceAwarded,
                NewlyGrantedPartIds = Array.Empty<string>(),
            });
    }
}
