/*
 * Holds the mutable simulation world and, in this part, moves whole worlds between staging,
 * checkpoint and admitted-environment forms. It also keeps one clock relation consistent across
 * every time-stamped value. AdoptEvaDraftBatch merges a staged copy into this world and moves
 * autopilots between craft. InstallAdmittedEnvironment checks a snapshot completely, builds a
 * detached copy, and only then replaces this world's state. The clock methods keep UniverseTime
 * and body positions continuous while SimTime is pulled back toward zero. ShiftClock and
 * RebaseSystemClock fold the removed seconds into ClockShiftTotal and Galaxy.UniverseTimeOffset,
 * and RebaseSystemClock also folds them into SystemClockEpoch through RelabelClock.
 */
using System.Collections;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

public sealed partial class WorldState
{
    public const double ClearDebrisBoosterProtectionDistanceMetres = 5000.0;

    private readonly List<Vessel> _vessels;
    private Vessel? _clearDebrisActive;

    /// <summary>
    /// Seconds on this world's clock. ShiftClock and RebaseSystemClock lower it and record the
    /// removed amount elsewhere, so it is not a monotonic total.
    /// </summary>
    public double SimTime;

    /// <summary>
    /// Added to SimTime to give EvalTime. InstallAdmittedEnvironment refuses a snapshot whose value
    /// differs from this world's.
    /// </summary>
    public double EpochSimTime;

    /// <summary>
    /// Total seconds moved out of <see cref="SimTime"/> by
    /// <see cref="ShiftClock"/> and <see cref="RebaseSystemClock"/>, so that
    /// SimTime + ClockShiftTotal stays continuous.
    /// </summary>
    public double ClockShiftTotal;

    /// <summary>
    /// ShiftClock and RelabelClock move this by the same delta as SimTime, so a pending warp target
    /// keeps its distance from the present.
    /// </summary>
    public double? OrbitTapWarpTargetEvalTime;
    public Vec2D? OrbitTapWarpTargetPrimaryRel;
    public string? OrbitTapWarpTargetPrimaryId;
    internal DockingResolver.Workspace DockingWork;
    public FuelTransfer FuelTransfer;
    internal string? ScenarioDiscoveryMissionId;
    internal string? ScenarioDiscoverySourceBodyId;
    internal IReadOnlyList<string>? ScenarioDiscoveryBodyIds;
    public Vec2D? AscentHoldDirection;
    public bool PendingTerrainRestore;
    public bool InfiniteFuel;
    public bool IndestructibleParts;
    public bool ImpactsAwaitAuthority;
    public bool SharedWorld;
    public bool PrivateTimeline;
    internal bool PrivateInterstellarAuthority;
    public bool SurveyFromHost;
    public bool InfiniteOxygen;
    public bool NoGravity;
    public bool NoHeatDamage;
    public bool NoScorchMarks;
    public bool FreeEvaParts;
    public bool UnlimitedResources;
    public bool RevealDeposits;
    public bool ProbesAlwaysConnected;
    public DebrisMode DebrisMode;
    public int NextCrewOrdinal;
    public int NextFlagOrdinal;
    internal EncounterSpawnIds? SpawnIds;
    public int NextLaunchOrdinal;
    public int NextRockOrdinal;
    public RockGrabCandidate RockGrabCandidate;
    public EvaBoardCandidate EvaBoardCandidate;
    public EvaBoardBlock EvaBoardBlocked;
    public bool DebugWeights;
    public bool DebugColliders;
    public bool DebugWindward;
    public IFlightAutomation? ActiveScript;

    private const double ForecastReanchorSeconds = 120.0;
    private const double ForecastReanchorTicks = 30.0;
    private double _forecastTick;
    private BodyForecast? _forecast;
    private SolarSystem? _forecastSystem;
    private GravityParameters _forecastGravity;

    /// <summary>
    /// Returned by CheckpointActiveVessel after its bodies are remapped. The checkpoint constructor
    /// sets it directly rather than resolving it from ActiveVesselId.
    /// </summary>
    private Vessel? _lastResolvedActive;
    private bool _stickyFromFocus;
    public bool OwnFocusOnly;
    private Vessel? _noCraftStandIn;

    internal HardwareCensus AnchorCensus;
    internal HardwareCensus SurveyCensus;

    private const double ArrivalMinimumSemiLatusRectumMetres = 1000.0;
    private const double SharedArrivalTolerance = 1e-09;
    private const double BarycenterArrivalPeriapsisShare = 0.25;

    /// <summary>
    /// With [ThreadStatic], each thread sees its own field, which starts null on every thread, so
    /// the pool is never shared across threads.
    /// </summary>
    [ThreadStatic]
    private static Stack<List<double>>? _recycledRcsLists;

    private bool _anyPlayerCheats;
    public string? LocalPlayerKey;

    private ResourceSurvey? _surveyView;
    private string? _surveyViewSystem;
    private SolarSystem? _surveyViewBodies;

    public const int MaximumRecoveredCrafts = 4096;

    /// <summary>
    /// Merges a staged world into this one and returns the ids of craft it added or refilled. Craft
    /// missing from staged are removed and new ones are cloned in. Existing craft are refilled only
    /// when forced or when their tank fuel differs. Rope pairs and collision suppressions are
    /// replaced wholesale, while splits and events are appended. Autopilots listed in
    /// automationTransfers move from each donor (key) to its receiver (value).
    /// </summary>
    internal IReadOnlyList<string> AdoptEvaDraftBatch(
        WorldState staged,
        IReadOnlySet<string> forcedIds,
        IReadOnlyDictionary<string, string>? automationTransfers = null)
    {
        var adopted = new List<string>();
        // Keyed by receiver id, so two donors naming the same receiver make Dictionary.Add throw.
        var handoffs =
            new Dictionary<string, (IFlightAutomation Automation, ControlInput? Input)>();
        if (automationTransfers != null) {
            // Donor automations are captured before any craft is removed or refilled, because
            // later steps may delete the donor or clear its autopilot.
            foreach (var (donorId, receiverId) in automationTransfers) {
                var donor = ById(donorId);
                if (donor?.Autopilot is { } automation) {
                    handoffs.Add(receiverId, (automation, donor.AutopilotInput));
                }
            }
        }
        // Iterates an array copy, so the loop stays valid if RemoveVessel changes the list.
        foreach (var vessel in _vessels.ToArray()) {
            if (staged.ById(vessel.Id) == null) RemoveVessel(vessel);
        }
        foreach (var source in staged.Vessels) {
            var existing = ById(source.Id);
            if (existing == null) {
                var clone = CloneVessel(source, true, null);
                // Split provenance is copied explicitly onto the fresh clone.
                clone.SplitSourceId = source.SplitSourceId;
                clone.SplitStaged = source.SplitStaged;
                AddVessel(clone);
                adopted.Add(source.Id);
                continue;
            }
            var sourceFuel = source.State.TankFuelKg;
            // True when the key counts differ, or when any existing tank is missing from source or
            // holds a different mass. For example, {A:10} against {A:9} and {A:10} against
            // {A:10,B:0} both count as changed.
            bool fuelChanged =
                existing.State.TankFuelKg.Count != sourceFuel.Count ||
                existing.State.TankFuelKg.Any(p =>
                    !sourceFuel.TryGetValue(p.Key, out double kg) || kg != p.Value);
            if (!forcedIds.Contains(source.Id) && !fuelChanged) continue;
            // These three values are held across the refill below and put back afterward, so
            // refilling does not drop a running autopilot or the astronaut state.
            var autopilot = existing.Autopilot;
            var autopilotInput = existing.AutopilotInput;
            var astronaut = existing.State.Astronaut;
            FillVesselState(existing.State, source.State, true, true);
            existing.RecycleAsCloneOf(source);
            FillVesselClone(existing, source, true, null, null, null, null, null);
            // A craft that is a donor key in automationTransfers gives up its autopilot; its
            // automation is installed on the receiver further down.
            bool handedOff = automationTransfers?.ContainsKey(existing.Id) ?? false;
            existing.Autopilot = handedOff ? null : autopilot;
            existing.AutopilotInput = handedOff ? null : autopilotInput;
            // The saved astronaut is restored only when there was one, so a null never overwrites
            // what the refill produced.
            if (astronaut != null) existing.State.Astronaut = astronaut;
            // Physics is rebuilt last, after state, clone data and autopilot are all in place.
            existing.RebuildPhysics();
            adopted.Add(existing.Id);
        }
        // Rope pairs and collision suppressions are replaced outright from staged, whereas splits
        // and events below are appended to what already exists.
        RopePairs.Clear();
        foreach (var pair in staged.RopePairs) RopePairs.Add(CloneRopePair(pair));
        VesselCollisionSuppressionUntil.Clear();
        foreach (var entry in staged.VesselCollisionSuppressionUntil) {
            VesselCollisionSuppressionUntil.Add(entry.Key, entry.Value);
        }
        SpawnIds = staged.SpawnIds?.Copy();
        foreach (var split in staged.VesselSplits) VesselSplits.Add(split);
        // Handoffs run after every staged craft exists, so a newly cloned receiver can take one. A
        // receiver that cannot be found is skipped, and that automation is dropped.
        foreach (var (receiverId, handoff) in handoffs) {
            var receiver = ById(receiverId);
            if (receiver == null) continue;
            receiver.Autopilot = handoff.Automation;
            // The receiver gets a snapshot of the donor's input, or a fresh ControlInput when the
            // donor had none.
            receiver.AutopilotInput = handoff.Input?.Snapshot() ?? new ControlInput();
            (handoff.Automation as IPilotFlightAutomation)?.BindVessel(receiverId);
        }
        foreach (var simEvent in staged.SimEvents) SimEvents.Add(simEvent);
        ColonyStocks.RestoreFrom(staged.ColonyStocks);
        return adopted;
    }

    internal void InstallAdmittedEnvironment(
        WorldState snapshot,
        bool privateTimeline,
        EncounterSpawnIds? spawnIds,
        Action? beforeLoadedSystemChanged = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // ReferenceEquals rules out installing a world into itself, which would copy from the
        // state being overwritten.
        if (ReferenceEquals(this, snapshot) || CanonicalBodies != null ||
            snapshot.CanonicalBodies != null ||
            GravityModel != GravityModel.PatchedConics ||
            snapshot.GravityModel != GravityModel.PatchedConics) {
            throw new InvalidOperationException(
                "Environment installation requires independent noncanonical patched-conics worlds.");
        }
        if (privateTimeline && spawnIds == null) {
            throw new InvalidOperationException(
                "A private environment requires its granted spawn namespace.");
        }
        if (Galaxy.HomeSystemId != snapshot.Galaxy.HomeSystemId ||
            EpochSimTime != snapshot.EpochSimTime ||
            !SolarSystem.Scale.Equals(snapshot.SolarSystem.Scale) ||
            SolarSystem.TerrainGeneration != snapshot.SolarSystem.TerrainGeneration ||
            Progression.Mode != snapshot.Progression.Mode ||
            Progression.VehicleBalance != snapshot.Progression.VehicleBalance ||
            ContentMods.Count != snapshot.ContentMods.Count) {
            throw new InvalidOperationException(
                "Environment differs from the admitted session.");
        }
        // Mods are compared by index, so the same set in a different order is still rejected.
        for (int i = 0; i < ContentMods.Count; i++) {
            if (ContentMods[i] != snapshot.ContentMods[i]) {
                throw new InvalidOperationException(
                    "Environment requires different exact mod releases.");
            }
        }
        snapshot.ValidateBodyBindings();
        snapshot.ValidateCompletedPhysicalWork();
        if (snapshot.PendingTerrainRestore || snapshot.PendingStrikes.Count > 0) {
            throw new InvalidOperationException(
                "Drain pending world commands before environment installation.");
        }
        if (!double.IsFinite(snapshot.SimTime) ||
            !double.IsFinite(snapshot.EpochSimTime)) {
            throw new InvalidOperationException("Environment has an invalid clock.");
        }
        // With craft present, ActiveVesselId must resolve to one of them. With none, it must be
        // empty. Here && binds tighter than ||.
        if (snapshot.Vessels.Count > 0 && snapshot.ById(snapshot.ActiveVesselId) == null ||
            snapshot.Vessels.Count == 0 && snapshot.ActiveVesselId.Length > 0) {
            throw new InvalidOperationException("Environment has no valid active craft.");
        }

        // Maps each source SolarSystem to its detached copy. Detached fills it, so a system shared
        // by several owners is copied once and formation lookups below can find it.
        var catalogs = new Dictionary<SolarSystem, SolarSystem>();
        var environment = snapshot.CopySimulationState(Detached(snapshot.SolarSystem));
        var identities = new HashSet<string>(StringComparer.Ordinal);
        // identities spans loaded, dormant and formation craft, so a duplicate id anywhere in the
        // snapshot throws.
        foreach (var vessel in environment.Vessels) ValidateVessel(vessel);

        foreach (var (systemId, dormant) in snapshot.Galaxy.DormantSystems) {
            var pendingBuild = dormant.PendingBuild;
            // A dormant system that has a pending build and no craft or ropes is stored as its
            // build description. Every other dormant system gets a detached copy with cloned,
            // validated residents.
            if (pendingBuild != null && dormant.Vessels.Count == 0 &&
                dormant.RopePairs.Count == 0) {
                environment.Galaxy.StoreDormant(new DormantStellarSystem {
                    SystemId = systemId,
                    BuildSystem = pendingBuild,
                    SavedFingerprint = dormant.SavedFingerprint,
                    Structures = dormant.Structures,
                    Vessels = new List<Vessel>(),
                    StoredAtSimTime = dormant.StoredAtSimTime,
                    StoredAtUniverseOffset = dormant.StoredAtUniverseOffset
                });
            } else {
                var system = Detached(dormant.System);
                var residents = new List<Vessel>(dormant.Vessels.Count);
                foreach (var vessel in dormant.Vessels) {
                    ValidateVessel(vessel);
                    residents.Add(CloneVessel(vessel, true, system));
                }
                environment.Galaxy.StoreDormant(new DormantStellarSystem {
                    SystemId = systemId,
                    System = system,
                    Structures = dormant.Structures,
                    Vessels = residents,
                    RopePairs = dormant.RopePairs.ConvertAll(CloneRopePair),
                    StoredAtSimTime = dormant.StoredAtSimTime,
                    StoredAtUniverseOffset = dormant.StoredAtUniverseOffset
                });
            }
        }

        foreach (var formation in snapshot.Galaxy.DormantFormations.Values) {
            var copy = formation.Snapshot();
            copy.Vessels.Clear();
            copy.RopePairs.Clear();
            foreach (var vessel in formation.Vessels) {
                ValidateVessel(vessel);
                SolarSystem? owner = null;
                // Owners are searched only among catalogs registered so far, meaning the loaded
                // system and the detached dormant systems. A placeholder whose primary body none
                // of them owns throws.
                foreach (var (original, replacement) in catalogs) {
                    if (original.Owns(vessel.PrimaryBody)) {
                        owner = replacement;
                        break;
                    }
                }
                if (owner == null) {
                    throw new InvalidOperationException(
                        "Formation placeholder is outside its admitted catalogs.");
                }
                copy.Vessels.Add(CloneVessel(vessel, true, owner));
            }
            foreach (var pair in formation.RopePairs) {
                copy.RopePairs.Add(CloneRopePair(pair));
            }
            environment.Galaxy.StoreFormation(copy);
        }

        // Each picture is claimed against the environment's planted flags here, so a claim failure
        // is reported before this world is touched.
        foreach (string hash in snapshot.FlagPictures.Hashes) {
            if (snapshot.FlagPictures.TryGet(hash, out var picture) &&
                !environment.FlagPictures.TryAddClaimed(
                    hash, picture, environment.PlantedFlags, out var error)) {
                throw new InvalidOperationException(error);
            }
        }

        // Commit point: every check has passed, and from here on this world is overwritten.
        SolarSystem = environment.SolarSystem;
        environment.CopySimulationStateCore(SolarSystem, null, this, null, true, null);
        // Pending strikes, terrain restore and clipped suits are cleared, and grab groups are
        // rebuilt from the newly installed craft.
        PendingStrikes.Clear();
        PendingTerrainRestore = false;
        ClippedSuitIds.Clear();
        GrabGroups.Build(this);
        GrabGroups.IndexVessels(this);
        SharedWorld = true;
        PrivateTimeline = privateTimeline;
        PrivateInterstellarAuthority = false;
        SpawnIds = spawnIds?.Copy();
        // Pictures are reloaded from the environment copy. Their claims already succeeded there,
        // so the result is discarded.
        FlagPictures.Clear();
        foreach (string hash in environment.FlagPictures.Hashes) {
            if (environment.FlagPictures.TryGet(hash, out var picture)) {
                FlagPictures.TryAddClaimed(hash, picture, PlantedFlags, out _);
            }
        }
        // The caller's hook runs before LoadedSystemChanged subscribers see the new system.
        beforeLoadedSystemChanged?.Invoke();
        LoadedSystemChanged?.Invoke();

        SolarSystem Detached(SolarSystem source)
        {
            // Memoised per source instance: terrain state is captured and a system built once,
            // then reused on every later lookup.
            if (!catalogs.TryGetValue(source, out var detached)) {
                catalogs[source] = detached =
                    source.CaptureTerrainState().CreateSystem(null);
            }
            return detached;
        }

        void ValidateVessel(Vessel vessel)
        {
            // Throws on a repeated id, or, in a private timeline, on any remote craft. The parse
            // is !Add(...) || (privateTimeline && Remote).
            if (!identities.Add(vessel.Id) || privateTimeline && vessel.Remote) {
                throw new InvalidOperationException(
                    "Environment has duplicated or nonowned private craft.");
            }
        }
    }

    /// <summary>
    /// Builds a craft-free world that shares the admitted world's structures, mods and home ids but
    /// takes its own gravity model, clock and body state. The sum simTime + epoch is checked
    /// separately because two finite values can overflow, for example 1e308 + 1e308 gives infinity.
    /// N-body gravity additionally needs an ephemeris seeded for the system.
    /// </summary>
    internal static WorldState CreateCheckpointEnvironment(
        WorldState admitted,
        SolarSystem system,
        BodyEphemeris bodies,
        GravityModel gravity,
        bool initialized,
        double simTime,
        double epoch,
        CanonicalBodyWindow? window)
    {
        if (!system.SharesDefinition(admitted.SolarSystem) ||
            gravity is not (GravityModel.PatchedConics or GravityModel.NBody) ||
            !double.IsFinite(simTime) || !double.IsFinite(epoch) ||
            !double.IsFinite(simTime + epoch) ||
            gravity == GravityModel.NBody && !bodies.IsSeededFor(system)) {
            throw new ArgumentException(
                "Checkpoint environment does not match the admitted catalog.");
        }
        var environment = new WorldState(system, new List<Vessel>(), "") {
            _structures = admitted._structures,
            ContentMods = admitted.ContentMods,
            GravityModel = gravity,
            GravityModelInitialized = initialized,
            SimTime = simTime,
            EpochSimTime = epoch,
            ContentStructures = admitted.ContentStructures,
            HomeBodyId = admitted.HomeBodyId,
            SurveyFromHost = admitted.SurveyFromHost
        };
        environment.Galaxy.CurrentSystemId = admitted.Galaxy.CurrentSystemId;
        environment.Galaxy.HomeSystemId = admitted.Galaxy.HomeSystemId;
        // Restoring the epoch also binds it to the new system's clock.
        environment.RestoreSystemClockEpoch(admitted.SystemClockEpoch);
        environment.Bodies.CopyCheckpointStateFrom(bodies);
        // A body window is installed only when one is supplied.
        if (window != null) environment.InstallBodyWindow(window);
        return environment;
    }

    /// <summary>
    /// Validates completed work and body bindings, then remaps the last resolved craft's primary
    /// body and any rails parent onto the current SolarSystem before returning it. The result may
    /// be null.
    /// </summary>
    internal Vessel? CheckpointActiveVessel()
    {
        ValidateCompletedPhysicalWork();
        ValidateBodyBindings();
        if (_lastResolvedActive != null) {
            SolarSystem.RemapBody(_lastResolvedActive.PrimaryBody);
            if (_lastResolvedActive.Rails != null) {
                SolarSystem.RemapBody(_lastResolvedActive.Rails.Parent);
            }
        }
        return _lastResolvedActive;
    }

    internal static WorldState CreateCheckpoint(
        WorldState environment,
        List<Vessel> vessels,
        string activeId,
        PilotNavigationState navigation,
        Vessel? lastActive,
        int debrisPlanned,
        int debrisRemoved) =>
        new WorldState(environment, vessels, activeId, navigation, lastActive,
            debrisPlanned, debrisRemoved);

    /// <summary>
    /// Checkpoint constructor. It takes craft and navigation from the caller and shares structures,
    /// mods and gravity settings with environment by reference. Body checkpoint state is copied
    /// through Bodies.CopyCheckpointStateFrom.
    /// </summary>
    private WorldState(
        WorldState environment,
        List<Vessel> vessels,
        string activeId,
        PilotNavigationState navigation,
        Vessel? lastActive,
        int debrisPlanned,
        int debrisRemoved)
        : this(environment.SolarSystem, vessels, activeId)
    {
        // Requires 0 <= removed <= planned. For example, planned 3 with removed 4 throws, while
        // planned 0 with removed 0 is accepted.
        if (debrisPlanned < 0 || debrisRemoved < 0 || debrisRemoved > debrisPlanned) {
            throw new ArgumentException("Invalid completed cleanup counts.");
        }
        Navigation = navigation;
        _lastResolvedActive = lastActive;
        _stickyFromFocus = false;
        ClearDebrisPlannedCount = debrisPlanned;
        ClearDebrisRemovedCount = debrisRemoved;
        _structures = environment._structures;
        ContentMods = environment.ContentMods;
        ContentStructures = environment.ContentStructures;
        HomeBodyId = environment.HomeBodyId;
        SurveyFromHost = environment.SurveyFromHost;
        GravityModel = environment.GravityModel;
        GravityModelInitialized = environment.GravityModelInitialized;
        CanonicalBodies = environment.CanonicalBodies;
        Bodies.CopyCheckpointStateFrom(environment.Bodies);
        SystemClockEpoch = environment.SystemClockEpoch;
    }

    public ColonySharing ColonySharing {
        get => _colonySharing;
        // Assigning null stores ColonySharing.None, so the getter never yields null.
        set => _colonySharing = value ?? ColonySharing.None;
    }

    /// <summary>
    /// Builds a standalone world on an archived dormant system, with its residents. The first
    /// resident becomes active, or none when the list is empty. Clocks, sharing flags, mods, galaxy
    /// ids, progression and owner maps are copied from this world.
    /// </summary>
    internal WorldState PrepareDormantColonyWorld(
        DormantStellarSystem archive, List<Vessel> clonedResidents)
    {
        var world = new WorldState(
            archive.System,
            clonedResidents,
            clonedResidents.Count > 0 ? clonedResidents[0].Id : "") {
            SimTime = SimTime,
            EpochSimTime = EpochSimTime,
            HomeBodyId = HomeBodyId,
            SharedWorld = SharedWorld,
            SurveyFromHost = SurveyFromHost,
            PrivateTimeline = PrivateTimeline,
            PrivateInterstellarAuthority = PrivateInterstellarAuthority,
            ContentMods = ContentMods,
            ContentStructures = ContentStructures
        };
        world.Galaxy.CurrentSystemId = archive.SystemId;
        world.Galaxy.HomeSystemId = Galaxy.HomeSystemId;
        world.Galaxy.UniverseTimeOffset = Galaxy.UniverseTimeOffset;
        world.CopyPermanentStateFrom(this, true);
        // Assigned through the Structures setter, so the catalogue is rescaled to the archive
        // system's scale.
        world.Structures = archive.Structures;
        world.Progression.CopyFrom(Progression);
        foreach (var owner in PartOwners) world.PartOwners.Add(owner.Key, owner.Value);
        foreach (var owner in CrewOwners) world.CrewOwners.Add(owner.Key, owner.Value);
        return world;
    }

    public WorldVesselCollection Vessels { get; }

    public bool ClearDebrisInProgress { get; private set; }
    public int ClearDebrisPlannedCount { get; private set; }
    public int ClearDebrisRemovedCount { get; private set; }
    public SolarSystem SolarSystem { get; private set; }

    /// <summary>
    /// Accepts the list only if every entry is non-null, has a non-blank id and version and a valid
    /// content hash, and has an id not seen earlier (ordinal comparison). The first bad entry
    /// throws. A new array is wrapped, so later edits to the caller's list do not reach
    /// ContentMods.
    /// </summary>
    public void SetContentMods(IReadOnlyList<WorldModReference> mods)
    {
        var stored = new WorldModReference[mods.Count];
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < mods.Count; i++) {
            var mod = mods[i];
            if (mod == null || string.IsNullOrWhiteSpace(mod.Id) ||
                string.IsNullOrWhiteSpace(mod.Version) ||
                !mod.HasValidContentHash || !ids.Add(mod.Id)) {
                throw new ArgumentException(
                    "World content must contain unique, exact mod references.",
                    "mods");
            }
            stored[i] = mod;
        }
        ContentMods = Array.AsReadOnly(stored);
    }

    public event Action? LoadedSystemChanged;

    public StructureCatalog Structures {
        get => _structures;
        // Every assigned catalogue is converted to the current SolarSystem's scale.
        set => _structures = value.ForScale(SolarSystem.Scale);
    }

    public string ActiveVesselId {
        get => _activeVesselId;
        // An id that resolves to an asteroid is replaced by the preferred flyable fallback,
        // restricted to local craft when OwnFocusOnly is set, or by "" if there is none. Any other
        // value, including an unknown id, is stored as given. If the new active craft was the
        // navigation target, the target is cleared.
        set {
            var resolved = ById(value);
            _activeVesselId = resolved is { Kind: VesselKind.Asteroid }
                ? VesselKindPolicy.PreferredActiveFallback(
                    _vessels,
                    OwnFocusOnly
                        ? v => !v.Remote && VesselKindPolicy.IsFlyableKind(v)
                        : VesselKindPolicy.IsFlyableKind)?.Id ?? ""
                : value;
            if (_activeVesselId.Length > 0 &&
                Navigation.TargetVesselId == _activeVesselId) {
                SetNavTargetVessel(null);
            }
        }
    }

    /// <summary>Simulation plus host-relative galactic age.</summary>
    public double EvalTime => SimTime + EpochSimTime;

    /// <summary>Exact host-relative galactic time for authored traffic.</summary>
    public PreciseTime UniverseTime => Galaxy.UniverseTimeOffset.Add(SimTime);

    /// <summary>
    /// Absolute evaluation time corresponding to this world's SimTime zero.
    /// Every loaded-system body clock shares this one relation.
    /// </summary>
    public PreciseTime SystemClockEpoch { get; private set; } =
        PreciseTime.Zero;

    /// <summary>Binds this world's clock epoch to its current loaded
    /// system.</summary>
    public void BindSystemClock() => SolarSystem.BindClockEpoch(SystemClockEpoch);

    /// <summary>
    /// Both parts of the precise time must be finite. The epoch is then bound to the loaded system.
    /// </summary>
    public void RestoreSystemClockEpoch(PreciseTime epoch)
    {
        if (!double.IsFinite(epoch.Hi) || !double.IsFinite(epoch.Lo)) {
            throw new ArgumentException(
                "System clock epoch must be finite.", nameof(epoch));
        }
        SystemClockEpoch = epoch;
        BindSystemClock();
    }

    /// <summary>
    /// Removes <paramref name="shift"/> seconds from <see cref="SimTime"/> and
    /// from every deadline and timeline, adding them to the universe time
    /// offset, so relative timings are unchanged.
    /// </summary>
    public void ShiftClock(double shift)
    {
        // Zero and non-finite shifts do nothing. For example, with SimTime 1000 and shift 400,
        // SimTime becomes 600 while ClockShiftTotal and UniverseTimeOffset each grow by 400.
        // UniverseTime = offset + SimTime therefore stays the same, and every deadline below drops
        // by 400.
        if (shift == 0.0 || !double.IsFinite(shift)) return;
        double deadlineShift = -shift;
        SimTime += deadlineShift;
        ClockShiftTotal += shift;
        Galaxy.UniverseTimeOffset = Galaxy.UniverseTimeOffset.Add(shift);
        Galaxy.TransitDepartureSimTime += deadlineShift;
        // Each interstellar craft's epoch moves with the clock, so its elapsed flight time is
        // preserved.
        foreach (var state in Galaxy.InterstellarVesselMap.Values) {
            state.EpochSimTime += deadlineShift;
        }
        if (OrbitTapWarpTargetEvalTime is double target) {
            OrbitTapWarpTargetEvalTime = target + deadlineShift;
        }
        ShiftValues(DockSuppressionUntil, deadlineShift);
        ShiftValues(VesselCollisionSuppressionUntil, deadlineShift);
        Incidents.ShiftTimes(deadlineShift);
        ActiveScript?.ShiftTimeline(deadlineShift);
        for (int i = 0; i < _vessels.Count; i++) {
            var vessel = _vessels[i];
            ShiftVesselTimeline(vessel, deadlineShift);
            // Interstellar craft lose their rails, hazard point and thermal rails, which are tied
            // to the old clock.
            if (Galaxy.IsInterstellar(vessel.Id)) {
                vessel.Rails = null;
                vessel.HazardPoint = null;
                ThermalRails.Abandon(vessel);
            }
        }
    }

    /// <summary>
    /// Folds <see cref="SimTime"/> into <see cref="SystemClockEpoch"/> once it
    /// reaches <paramref name="threshold"/>. Refused for an N-body or canonical
    /// body frame and while any craft is in interstellar flight.
    /// </summary>
    public bool RebaseSystemClock(double threshold)
    {
        // !(SimTime >= threshold) also refuses a NaN SimTime. For example, with SimTime 5000 and
        // threshold 3600, all 5000 s are removed. SimTime becomes 0, SystemClockEpoch grows by
        // 5000 so bodies keep their positions, and ClockShiftTotal and UniverseTimeOffset also
        // grow by 5000.
        if (!(SimTime >= threshold) || !double.IsFinite(SimTime) ||
            GravityModel != GravityModel.PatchedConics ||
            CanonicalBodies != null || Galaxy.InterstellarVessels.Count > 0) {
            return false;
        }
        double removed = SimTime;
        RelabelClock(-removed);
        SystemClockEpoch = SystemClockEpoch.Add(removed);
        BindSystemClock();
        ClockShiftTotal += removed;
        Galaxy.UniverseTimeOffset = Galaxy.UniverseTimeOffset.Add(removed);
        Galaxy.TransitDepartureSimTime -= removed;
        return true;
    }

    /// <summary>
    /// Applies one SimTime offset to the clock, deadlines and every vessel's
    /// timeline-bound state.
    /// </summary>
    public void RelabelClock(double delta)
    {
        // Adds delta to SimTime and every SimTime-keyed value. ClockShiftTotal, UniverseTimeOffset
        // and SystemClockEpoch are left to the caller, as RebaseSystemClock does.
        if (delta == 0.0 || !double.IsFinite(delta)) return;
        SimTime += delta;
        if (OrbitTapWarpTargetEvalTime is double target) {
            OrbitTapWarpTargetEvalTime = target + delta;
        }
        ShiftValues(DockSuppressionUntil, delta);
        ShiftValues(VesselCollisionSuppressionUntil, delta);
        Incidents.ShiftTimes(delta);
        ActiveScript?.ShiftTimeline(delta);
        for (int i = 0; i < _vessels.Count; i++) {
            RelabelVessel(_vessels[i], delta);
        }
        // Propagation results are evaluation-time keyed; drop that cache.
        Navigation.Workspace = null;
    }

    /// <summary>Relabels one vessel's timeline-bound state.</summary>
    public static void RelabelVessel(Vessel vessel, double delta)
    {
        // Beyond the timeline shift, rails are relabelled to the new clock. The cached hazard
        // point and StateClock are invalidated (StateClock set to NaN).
        if (delta == 0.0 || !double.IsFinite(delta)) return;
        ShiftVesselTimeline(vessel, delta);
        vessel.Rails = vessel.Rails?.Relabelled(delta);
        ThermalRails.RailsRelabelled(vessel);
        vessel.HazardPoint = null;
        vessel.StateClock = double.NaN;
    }

    /// <summary>Relabels one vessel's timeline-bound state.</summary>
    public static void ShiftVesselTimeline(Vessel vessel, double delta)
    {
        // Moves parachute and weapon start times, maneuver execution times and flight-log stamps
        // by delta. Log entries are rebuilt rather than edited in place.
        if (delta == 0.0 || !double.IsFinite(delta)) return;
        var state = vessel.State;
        ShiftValues(state.ParachuteDeployedAt, delta);
        ShiftValues(state.WeaponStartedAt, delta);
        for (int i = 0; i < state.ManeuverNodes.Count; i++) {
            var node = state.ManeuverNodes[i];
            state.ManeuverNodes[i] = node.With(null, node.ExecutionTime + delta);
        }
        var log = vessel.FlightLog;
        for (int i = 0; i < log.Count; i++) {
            var entry = log[i];
            log[i] = new FlightLogEntry {
                SimTime = entry.SimTime + delta,
                Text = entry.Text,
                Category = entry.Category
            };
        }
        // A non-finite TimelineTime, such as NaN used as unset, is left as it is.
        if (double.IsFinite(vessel.TimelineTime)) vessel.TimelineTime += delta;
        vessel.Autopilot?.ShiftTimeline(delta);
        ThermalRails.ShiftTimeline(vessel, delta);
    }

    private static void ShiftValues<TKey>(
        Dictionary<TKey, double> map, double delta) where TKey : notnull
    {
        if (map.Count == 0) return;
        // Keys are copied first, so writing through the indexer never happens while the live key
        // collection is being enumerated.
        foreach (TKey key in new List<TKey>(map.Keys)) map[key] += delta;
    }

    private static void ShiftValues<TKey>(
        VersionedDictionary<TKey, double> map, double delta) where TKey : notnull
    {
        if (map.Count == 0) return;
        foreach (TKey key in new List<TKey>(map.Keys)) map[key] += delta;
    }

    /// <summary>World-frame velocity used by every navigation consumer,
    /// including solar traffic frozen in an interstellar vessel's frame.</summary>
    public Vec2D NavigationVelocity(Vessel vessel) =>
        Galaxy.IsInterstellar(vessel.Id)
            ? InterstellarFlightResolver.GalaxyVelocity(this, vessel)
            : vessel.State.Velocity;

    /// <summary>Incremented whenever recorded events are cleared. Callers
    /// cache per-event results and invalidate when the counter changes.</summary>
    public ulong SimEventGeneration { get; private set; }

    /// <summary>Clears recorded events without reusing an event-generation value.</summary>
    public void ClearEvents()
    {
        // Resolver requests are discarded together with the events, and the counter is bumped so
        // per-event caches notice the clear.
        FlightTerminationResolver.DiscardRequests(this);
        BombImpactResolver.DiscardRequests(this);
        SimEvents.Clear();
        VesselSplits.Clear();
        TickSplits.Clear();
        SimEventGeneration++;
    }

    internal void ContinueEventGeneration(WorldState previous)
    {
        // Continues from the previous world's counter; ClearEvents then increments it. For
        // example, 7 becomes 8, so a cache keyed on the old world's value never matches.
        SimEventGeneration = previous.SimEventGeneration;
        ClearEvents();
    }

    /// <summary>Nav target body id.</summary>
    public string? NavTargetBodyId {
        get => Navigation.TargetBodyId;
        set => Navigation.TargetBodyId = value;
    }
    /// <summary>
    /// These accessors read and write Navigation directly, so replacing Navigation, as the
    /// checkpoint constructor does, swaps all of them together.
    /// </summary>
    public string? NavTargetVesselId {
        get => Navigation.TargetVesselId;
        set => Navigation.TargetVesselId = value;
    }
    public TransferSolution? Transfer {
        get => Navigation.Transfer;
        set => Navigation.Transfer = value;
    }
    public GravityAssistProposal? GravityAssistProposal {
        get => Navigation.GravityAssistProposal;
        set => Navigation.GravityAssistProposal = value;
    }
    public GravityAssistStage? GravityAssistStage {
        get => Navigation.GravityAssistStage;
        set => Navigation.GravityAssistStage = value;
    }
    public bool? GravityAssistFinalEncounterConfirmed {
        get => Navigation.GravityAssistFinalEncounterConfirmed;
        set => Navigation.GravityAssistFinalEncounterConfirmed = value;
    }
}
