/*
 * Keeps the pilot's navigation and gravity-assist state, resolves which vessel is active and which
 * ones are flown in a pilot step, owns the gravity model and body ephemeris, and starts
 * interstellar transits. Most navigation members only forward to the PilotNavigationState in
 * Navigation, so changing a target also throws away plans that were built for the old target.
 * Pilot-step tracking relies on a call order: BeginPilotStep fills the step pilot buffers, IsFlown
 * and IsFlownByPlayer read them, and EndPilotStep returns those two queries to plain active-vessel
 * checks. When a canonical body window is installed, it takes priority over the private N-body
 * ephemeris for motion, mu and captures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

public sealed partial class WorldState
{
    /// <summary>
    /// Only forwards to Navigation. No copy is kept here, so this status and Navigation's status
    /// are the same value.
    /// </summary>
    public GravityAssistSearchStatus GravityAssistSearchStatus
    {
        get => Navigation.GravityAssistSearchStatus;
        set => Navigation.GravityAssistSearchStatus = value;
    }

    /// <summary>
    /// The setter is private, so code outside WorldState can read the generation through this
    /// property but cannot write it here.
    /// </summary>
    public long GravityAssistSearchGeneration
    {
        get => Navigation.GravityAssistSearchGeneration;
        private set => Navigation.GravityAssistSearchGeneration = value;
    }

    public bool GravityAssistsEnabled => Navigation.GravityAssistsEnabled;

    internal ManeuverSystem.Workspace NavigationWork
    {
        get => Navigation.Workspace;
        set => Navigation.Workspace = value;
    }

    public ManeuverPlan? ManeuverPlan
    {
        get => Navigation.ManeuverPlan;
        set => Navigation.ManeuverPlan = value;
    }

    public CaptureBurnMarker? CaptureBurnMarker
    {
        get => Navigation.CaptureBurnMarker;
        set => Navigation.CaptureBurnMarker = value;
    }

    /// <summary>
    /// True when IndestructibleFor says so. Otherwise true only when the vessel has a blueprint and
    /// every part of it is unbreakable. A vessel with no blueprint falls back to IndestructibleFor
    /// alone.
    /// </summary>
    public bool IsIndestructible(Vessel vessel)
    {
        if (IndestructibleFor(vessel)) return true;
        GridBlueprint? blueprint = vessel.Blueprint;
        return blueprint != null && VesselBlueprintRuntimeInfo.Of(vessel, blueprint).AllPartsUnbreakable;
    }

    public static string PrivateTimelineEditNotice =>
        Loc.T("You are out of sync with the other players. Press SYNC first to change the world.");

    public Func<Vessel, Vessel, bool>? JoinRefused { get; set; }

    public Func<Vessel, IReadOnlyList<string>>? CommOwners { get; set; }

    public WorldState? CommPathWorld { get; set; }

    /// <summary>
    /// Story progression always overrides the flag: with UnlimitedResources set and
    /// Progression.IsStory true, this is false.
    /// </summary>
    public bool ResourcesUnlimited => UnlimitedResources && !Progression.IsStory;

    /// <summary>
    /// The two buffers are reused across steps and only grow. Passing no autonomous span marks
    /// every pilot as player-flown. For example, 3 pilots with autonomous = [true] gives flags
    /// [true, false, false].
    /// </summary>
    internal void BeginPilotStep(ReadOnlySpan<Vessel> pilots, ReadOnlySpan<bool> autonomous = default)
    {
        if (_stepPilots.Length < pilots.Length)
        {
            // Both arrays are reallocated together so an index means the same pilot in each.
            _stepPilots = new Vessel[pilots.Length];
            _stepPilotAutonomous = new bool[pilots.Length];
        }
        pilots.CopyTo(_stepPilots);
        // Entries past the end of the autonomous span get false. Stale flags after _stepPilotCount
        // are never read.
        for (int i = 0; i < pilots.Length; i++)
            _stepPilotAutonomous[i] = i < autonomous.Length && autonomous[i];
        _stepPilotCount = pilots.Length;
    }

    internal void EndPilotStep()
    {
        // Drops the vessel references held by the buffer. A count of -1 tells IsFlown and
        // IsFlownByPlayer that no step is running.
        Array.Clear(_stepPilots);
        _stepPilotCount = -1;
    }

    /// <summary>
    /// Outside a step, only the active vessel counts as flown. Inside a step, only the vessels
    /// passed to BeginPilotStep count, matched by ordinal ID, even if the active vessel is not
    /// among them.
    /// </summary>
    public bool IsFlown(Vessel vessel)
    {
        if (_stepPilotCount < 0) return ActiveVesselId == vessel.Id;
        for (int i = 0; i < _stepPilotCount; i++)
            if (string.Equals(_stepPilots[i].Id, vessel.Id, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Same test as IsFlown, except that pilots flagged autonomous in BeginPilotStep do not count.
    /// </summary>
    public bool IsFlownByPlayer(Vessel vessel)
    {
        if (_stepPilotCount < 0) return ActiveVesselId == vessel.Id;
        for (int i = 0; i < _stepPilotCount; i++)
            if (!_stepPilotAutonomous[i] && string.Equals(_stepPilots[i].Id, vessel.Id, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// In story progression, per-player cheats are cleared and each world-wide cheat flag is forced
    /// off. Outside story progression, nothing is changed.
    /// </summary>
    public void EnforceCareerCheatRestrictions()
    {
        if (Progression.IsStory && _playerCheats.Count > 0)
            ClearPlayerCheats();
        if (!Progression.IsStory) return;
        InfiniteFuel = false;
        InfiniteOxygen = false;
        IndestructibleParts = false;
        NoGravity = false;
        NoHeatDamage = false;
        NoScorchMarks = false;
        FreeEvaParts = false;
        UnlimitedResources = false;
        RevealDeposits = false;
        ProbesAlwaysConnected = false;
    }

    /// <summary>
    /// Collected cells are kept per body. A body with no entry has no collected cells.
    /// </summary>
    public bool IsRockCollected(string bodyId, long cell) =>
        CollectedRockCells.TryGetValue(bodyId, out var cells) && cells.Contains(cell);

    /// <summary>
    /// The set for a body is created on first use. Marking the same cell twice is a no-op.
    /// </summary>
    public void MarkRockCollected(string bodyId, long cell)
    {
        if (!CollectedRockCells.TryGetValue(bodyId, out var cells))
        {
            cells = new HashSet<long>();
            CollectedRockCells[bodyId] = cells;
        }
        cells.Add(cell);
    }

    /// <summary>
    /// Returns the stored set itself, so changing it changes the world. Returns null when the body
    /// has none.
    /// </summary>
    public HashSet<long>? CollectedRockCellsFor(string bodyId) =>
        CollectedRockCells.TryGetValue(bodyId, out var cells) ? cells : null;

    /// <summary>
    /// Plans derived from the old target are cleared only when the body changes or a vessel was
    /// targeted. Re-selecting the same body keeps them. The clearing runs before Navigation changes
    /// the target.
    /// </summary>
    public void SetNavTargetBody(string? bodyId)
    {
        if (NavTargetBodyId != bodyId || NavTargetVesselId != null)
        {
            Transfer = null;
            StellarDeparture = null;
            ManeuverPlan = null;
            CaptureBurnMarker = null;
            ResetGravityAssist(GravityAssistSearchStatus.None);
        }
        Navigation.SetTargetBody(bodyId);
    }

    /// <summary>
    /// Discards the success result of TrySetNavTargetVessel.
    /// </summary>
    public void SetNavTargetVessel(string? vesselId) => TrySetNavTargetVessel(vesselId);

    public bool TrySetNavTargetLagrange(LagrangeTarget target) => Navigation.TrySetLagrangeTarget(this, target);

    /// <summary>
    /// A null ID means "no target": the body target is cleared and the call succeeds. The call
    /// fails with an empty world or when Navigation refuses the vessel, and in that case existing
    /// plans are kept.
    /// </summary>
    public bool TrySetNavTargetVessel(string? vesselId)
    {
        if (vesselId == null)
        {
            SetNavTargetBody(null);
            return true;
        }
        // Captured before TrySetTrackedVessel so the comparison is against the previous target.
        bool changed = NavTargetVesselId != vesselId || NavTargetBodyId != null;
        if (_vessels.Count == 0 || !Navigation.TrySetTrackedVessel(this, ActiveVessel, vesselId))
            return false;
        if (changed)
        {
            Transfer = null;
            StellarDeparture = null;
            ManeuverPlan = null;
            CaptureBurnMarker = null;
            ResetGravityAssist(GravityAssistSearchStatus.None);
        }
        return true;
    }

    /// <summary>
    /// With no active vessel, this returns false without calling Navigation.
    /// </summary>
    public bool BeginGravityAssistSearch() =>
        HasActiveVessel && Navigation.BeginGravityAssistSearch(this, ActiveVessel);

    public bool CanBeginGravityAssistSearch() =>
        HasActiveVessel && Navigation.CanBeginGravityAssistSearch(this, ActiveVessel);

    public void SetGravityAssistsEnabled(bool enabled) => Navigation.SetGravityAssistsEnabled(enabled);

    /// <summary>
    /// Fails for an unknown ID, for a vessel VesselKindPolicy cannot watch, or when the selection
    /// policy denies it. In a non-shared world, switching to a different vessel hands the flight
    /// program's selection from the old vessel to the new one, around the ID change.
    /// </summary>
    public bool TrySetActiveVessel(string vesselId)
    {
        Vessel? vessel = ById(vesselId);
        if (vessel == null || !VesselKindPolicy.CanWatch(vessel)) return false;
        if (!ActiveVesselSelectionPolicy.Evaluate(this, vessel).Allowed) return false;
        bool handOver = !SharedWorld && ActiveVesselId != vesselId;
        if (handOver)
            FlightProgramRunner.Flying(this, ById(ActiveVesselId))?.LeaveSelection(this);
        // A vessel cannot stay its own nav target once it is selected, so that target is cleared
        // even when the selection does not change.
        if (NavTargetVesselId == vesselId)
            SetNavTargetVessel(null);
        if (ActiveVesselId == vesselId) return true;
        var status = GravityAssistSearchStatus;
        bool searchWasLive = status is GravityAssistSearchStatus.Searching;
        ActiveVesselId = vesselId;
        // Runs after ActiveVesselId changes, so CanBeginGravityAssistSearch checks the new vessel.
        // A live search continues only if it can start for that vessel, and any other status is
        // reset to None.
        ResetGravityAssist(searchWasLive && CanBeginGravityAssistSearch()
            ? GravityAssistSearchStatus.Searching
            : GravityAssistSearchStatus.None);
        if (handOver)
            FlightProgramRunner.Flying(this, vessel)?.TakeSelection(this);
        return true;
    }

    public bool SelectGravityAssist() =>
        HasActiveVessel && Navigation.SelectGravityAssist(this, ActiveVessel);

    public void DismissGravityAssistProposal() => Navigation.DismissGravityAssistProposal();

    public bool CancelGravityAssistSearch() => Navigation.CancelGravityAssistSearch();

    internal void ResetGravityAssist(GravityAssistSearchStatus status) => Navigation.ResetGravityAssist(status);

    public InterstellarTarget? StellarTarget => Navigation.StellarTarget;

    public StellarDepartureSolution? StellarDeparture
    {
        get => Navigation.StellarDeparture;
        set => Navigation.StellarDeparture = value;
    }

    public bool TrySetInterstellarTarget(string starSystemId, string objectId, out string? rejection)
    {
        if (!TryResolveInterstellarTarget(starSystemId, objectId, out var target, out rejection))
            return false;
        Navigation.SetStellarTarget(target);
        return true;
    }

    /// <summary>
    /// Returns null when the target would resolve, and otherwise the reason it would be rejected.
    /// No target is set.
    /// </summary>
    public string? InterstellarTargetRejection(string starSystemId, string objectId) =>
        TryResolveInterstellarTarget(starSystemId, objectId, out _, out var rejection) ? null : rejection;

    /// <summary>
    /// The policy rejection is checked first. After that, the target is resolved against the active
    /// vessel's galactic position at SimTime, or against no position when the world has no vessels.
    /// </summary>
    bool TryResolveInterstellarTarget(string starSystemId, string objectId, out InterstellarTarget? target, out string? rejection)
    {
        target = null;
        string? policyRejection = InterstellarPolicy.Rejection(this);
        if (policyRejection != null)
        {
            rejection = policyRejection;
            return false;
        }
        InterstellarVesselState? state = Vessels.Count == 0 ? null : Galaxy.StateFor(ActiveVesselId);
        return Galaxy.TryResolveTarget(GalacticCatalog.Default, starSystemId, objectId, out target, out rejection,
            state?.PositionAt(SimTime));
    }

    public void ClearInterstellarTarget() => Navigation.SetStellarTarget(null);

    public double StellarCruiseSpeed => Navigation.StellarCruiseSpeed;

    public void SetStellarCruiseSpeed(double metresPerSecond) => Navigation.SetStellarCruiseSpeed(metresPerSecond);

    public GravityModel GravityModel { get; private set; }

    /// <summary>
    /// Set by SetGravityModel and RestoreGravityState. InitializeGravityModel applies its default
    /// only while this is false.
    /// </summary>
    public bool GravityModelInitialized { get; private set; }

    GarleZa.Core.Colony.ColonySharing _colonySharing = GarleZa.Core.Colony.ColonySharing.None;

    public GarleZa.Core.Colony.ColonyStockBook ColonyStocks { get; } = new();

    internal readonly GarleZa.Core.Colony.ColonyProductionPass ColonyProductionWork = new();

    readonly List<ClearDebrisCandidate> _clearDebrisPending = new();
    int _clearDebrisCursor = -1;

    /// <summary>Content mods active with this save.</summary>
    public IReadOnlyList<WorldModReference> ContentMods { get; private set; } = Array.Empty<WorldModReference>();

    public GarleZa.Core.Galaxy.GalacticWorldState Galaxy { get; private set; } = new();

    public GarleZa.Core.Bodies.Structures.StructureCatalog ContentStructures { get; set; } =
        GarleZa.Core.Bodies.Structures.StructureCatalog.Empty;

    GarleZa.Core.Bodies.Structures.StructureCatalog _structures =
        GarleZa.Core.Bodies.Structures.StructureCatalog.Empty;

    string _activeVesselId = "";

    public double TimeScale = 1;

    public List<SimEvent> SimEvents { get; } = new();

    public List<VesselSplit> VesselSplits { get; } = new();

    public List<VesselSplit> TickSplits { get; } = new();

    public WorldIncidentLog Incidents { get; } = new();

    public Dictionary<string, RailsHazardAlert> RailsHazardAlerts { get; } = new();

    public Dictionary<DockingResolver.PortPair, double> DockSuppressionUntil { get; } = new();

    public Dictionary<string, double> VesselCollisionSuppressionUntil { get; } = new();

    internal List<string> ClippedSuitIds { get; } = new();

    public HashSet<string> VesselPassThroughPairs { get; } = new();

    public Dictionary<string, HashSet<string>> VesselContactPartExclusions { get; } = new();

    public readonly List<FuelTransfer> BackgroundFuelTransfers = new();

    public PilotNavigationState Navigation { get; } = new();

    public IReadOnlyDictionary<string, MissionState> MissionStates = new Dictionary<string, MissionState>();

    public HashSet<string> FlightGuidanceCompletedStepIds { get; } = new();

    public ProgressionState Progression { get; } = new();

    public List<RopePair> RopePairs { get; } = new();

    public List<string> PendingStrikes { get; } = new();

    public SharedWorldRules SharedRules { get; } = new();

    public VersionedDictionary<string, string> CrewOwners { get; } = new();

    public VersionedDictionary<string, string> PartOwners { get; } = new();

    public Dictionary<string, string> PlayerNames { get; } = new(StringComparer.Ordinal);

    public double DebrisKeepFraction = 1;

    /// <summary>
    /// The first _stepPilotCount entries are the vessels flown in the current step. A count of -1
    /// means no pilot step is in progress.
    /// </summary>
    Vessel[] _stepPilots = Array.Empty<Vessel>();
    bool[] _stepPilotAutonomous = Array.Empty<bool>();
    int _stepPilotCount = -1;

    public List<PlantedFlag> PlantedFlags { get; } = new();

    public FlagPictureStore FlagPictures { get; } = new();

    public GrabGroupGraph GrabGroups { get; } = new();

    public Dictionary<string, HashSet<string>> LandedBodyIdsByCrewId { get; } = new();

    public string VesselIdSalt = "";

    public Dictionary<string, HashSet<long>> CollectedRockCells { get; } = new();

    public List<DroppedRock> DroppedRocks { get; } = new();

    public List<ThrownRock> ThrownRocks { get; } = new();

    public GarleZa.Core.Colony.ResourceSurvey Survey { get; } = new();

    public string HomeBodyId = "earth";

    public BodyEphemeris Bodies { get; } = new();

    /// <summary>
    /// Mirrors _vessels for ID lookups and membership. AddVessel and InsertVessel add to both
    /// collections.
    /// </summary>
    readonly VesselMembership _vesselSet = new();
    /// <summary>
    /// Keyed by ordinal string comparison. Cleared by EnforceCareerCheatRestrictions in story
    /// progression.
    /// </summary>
    readonly Dictionary<string, WorldCheats> _playerCheats = new(StringComparer.Ordinal);
    int _surveyViewVersion = -1;
    readonly Dictionary<string, RecoveredCraft> _recoveredCrafts = new(StringComparer.Ordinal);

    /// <summary>
    /// The vessel list passed in is stored as the world's own list, and the membership set is
    /// filled from it.
    /// </summary>
    public WorldState(SolarSystem solarSystem, List<Vessel> vessels, string activeVesselId)
    {
        SolarSystem = solarSystem;
        SystemClockEpoch = solarSystem.ClockEpoch;
        _vessels = vessels;
        Vessels = new WorldVesselCollection(vessels);
        _vesselSet.EnsureCapacity(vessels.Count);
        foreach (var v in vessels) _vesselSet.Add(v);
        ActiveVesselId = activeVesselId;
    }

    internal CanonicalBodyWindow? CanonicalBodies { get; private set; }

    /// <summary>
    /// Ephemeris used for this simulation frame.
    /// </summary>
    public IBodyMotionSource? BodyMotion => CanonicalBodies as IBodyMotionSource ??
        (GravityModel == GravityModel.NBody ? Bodies : null);

    /// <summary>
    /// Validated at EvalTime first. A window that does not match throws, and the previous window
    /// stays installed.
    /// </summary>
    internal void InstallBodyWindow(CanonicalBodyWindow window)
    {
        ValidateBodyWindow(window, EvalTime, EvalTime);
        CanonicalBodies = window;
    }

    /// <summary>
    /// Throws unless the world uses N-body gravity, the window is for the same system definition,
    /// any installed window uses the same catalog, and the window covers the time range in order.
    /// Each body's mu scale must then exactly equal the catalog multiplier, with 1.0 for a body
    /// that has no entry. For example, a private scale of 2 with no catalog entry throws.
    /// </summary>
    internal void ValidateBodyWindow(CanonicalBodyWindow window, double startTime, double endTime)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (GravityModel != GravityModel.NBody || !SolarSystem.SharesDefinition(window.Catalog.System) ||
            CanonicalBodies != null && !ReferenceEquals(CanonicalBodies.Catalog, window.Catalog) ||
            !window.Contains(startTime) || !window.Contains(endTime) || endTime < startTime)
            throw new InvalidOperationException("Canonical body window does not match the encounter boundary.");
        for (int i = 0; i < SolarSystem.Bodies.Count; i++)
        {
            string id = SolarSystem.Bodies[i].Id;
            double expected = window.Catalog.Multipliers.TryGetValue(id, out double multiplier) ? multiplier : 1.0;
            if (Bodies.MuScale(id) != expected)
                throw new InvalidOperationException("Gravity edits require a new canonical environment revision.");
        }
    }

    /// <summary>
    /// With a canonical window, returns its snapshot at EvalTime. Under patched conics, returns
    /// null. Otherwise, captures the private N-body ephemeris.
    /// </summary>
    public BodyEphemerisSnapshot? CaptureBodyDynamics()
    {
        if (CanonicalBodies is { } canonical)
        {
            ValidateBodyWindow(canonical, EvalTime, EvalTime);
            return canonical.Capture(EvalTime);
        }
        if (GravityModel != GravityModel.NBody)
            return null;
        // Applies only when interstellar vessels exist and the private ephemeris is not at
        // EvalTime.
        if (Galaxy.InterstellarVessels.Count > 0 && Bodies.CurrentTime != EvalTime)
        {
            // Durable dynamics are homogenised to EvalTime. When the only private
            // N-body ephemeris is far-future interstellar host state, preserve the
            // canonical schema by serialising a fresh authored projection for the
            // local system rather than its distant cursor.
            var local = new BodyEphemeris();
            // The multipliers are copied before seeding so the projection carries the same gravity
            // edits as the world.
            local.RestoreMuScales(SolarSystem, Bodies.CaptureMuScales());
            local.Seed(SolarSystem, EvalTime);
            return local.Capture();
        }
        return Bodies.Capture();
    }

    public IReadOnlyDictionary<string, double> CaptureGravityMultipliers()
    {
        // Without a canonical window, the private multipliers are returned. With one, the
        // catalog's multipliers are returned after validating the window.
        if (CanonicalBodies is not { } canonical)
            return Bodies.CaptureMuScales();
        ValidateBodyWindow(canonical, EvalTime, EvalTime);
        return canonical.Catalog.Multipliers;
    }

    /// <summary>
    /// Seeds only under N-body gravity, with no canonical window, when not yet seeded for this
    /// system. Calling it again changes nothing.
    /// </summary>
    public void ActivateBodyEphemeris()
    {
        if (CanonicalBodies == null && GravityModel == GravityModel.NBody && !Bodies.IsSeededFor(SolarSystem))
            Bodies.Seed(SolarSystem, EvalTime);
    }

    /// <summary>
    /// The canonical catalog takes priority. Patched conics use the raw mu. Under N-body,
    /// barycentres pull with zero mu and other bodies are scaled: a mu of 3.986e14 with a scale of
    /// 2 gives 7.972e14.
    /// </summary>
    public double EffectiveMu(CelestialBody body)
    {
        if (CanonicalBodies != null)
            return CanonicalBodies.Catalog.Gravity.Mu(body);
        if (GravityModel != GravityModel.NBody) return body.Mu;
        if (body.IsBarycenter) return 0;
        return body.Mu * Bodies.MuScale(body.Id);
    }

    /// <summary>
    /// Starts as NaN, so the first query does not set _forecastTick, because any comparison with
    /// NaN is false.
    /// </summary>
    double _forecastLastQuery = double.NaN;

    /// <summary>
    /// Returns null under patched conics, with a canonical window, or before seeding. The cached
    /// forecast is rebuilt when missing, when the system or gravity changes, when time moves
    /// backwards, or when it is older than the span.
    /// </summary>
    public BodyForecast? Forecast
    {
        get
        {
            if (GravityModel != GravityModel.NBody || CanonicalBodies != null || !Bodies.IsSeededFor(SolarSystem)) return null;
            var gravity = Gravity;
            double now = Bodies.CurrentTime;
            // The tick is measured only when time has advanced, so repeated queries at the same
            // time keep the last tick.
            if (now > _forecastLastQuery) _forecastTick = now - _forecastLastQuery;
            _forecastLastQuery = now;
            // The span scales with the observed tick. With a tick of 0.5 s and
            // ForecastReanchorTicks of 100, the span is max(ForecastReanchorSeconds, 50).
            double span = Math.Max(ForecastReanchorSeconds, ForecastReanchorTicks * _forecastTick);
            if (_forecast == null || !ReferenceEquals(_forecastSystem, SolarSystem) || _forecastGravity != gravity ||
                now < _forecast.AnchorTime || now - _forecast.AnchorTime > span)
            {
                _forecast = BodyForecast.Capture(SolarSystem, Bodies, now, EffectiveMu, 8);
                _forecastSystem = SolarSystem;
                _forecastGravity = gravity;
            }
            return _forecast;
        }
    }

    /// <summary>
    /// Immutable gravity environment visible to this world.
    /// </summary>
    public GravityParameters Gravity => CanonicalBodies != null
        ? CanonicalBodies.Catalog.Gravity
        : GravityModel != GravityModel.NBody
            ? default
            : new GravityParameters(Bodies.CaptureMuScales());

    /// <summary>
    /// A canonical window blocks any model change, and only the two listed models are accepted. The
    /// world is marked initialized even when the model does not change.
    /// </summary>
    public void SetGravityModel(GravityModel model)
    {
        if (CanonicalBodies != null && model != GravityModel)
            throw new InvalidOperationException("Gravity model edits require a new canonical environment revision.");
        if (model != GravityModel.PatchedConics && model != GravityModel.NBody)
            throw new ArgumentOutOfRangeException(nameof(model));
        GravityModelInitialized = true;
        if (model == GravityModel) return;
        GravityModel = model;
        // Lagrange targets are dropped when leaving N-body gravity.
        if (model != GravityModel.NBody && Navigation.LagrangeTarget != null)
            Navigation.SetTargetBody(null);
        if (model == GravityModel.NBody)
            Bodies.Seed(SolarSystem, EvalTime);
        // Under patched conics this changes nothing, because ActivateBodyEphemeris only seeds
        // under N-body gravity.
        ActivateBodyEphemeris();
        // Each vessel's rails are discarded because they were built under the previous model.
        foreach (var v in _vessels) v.Rails = null;
    }

    /// <summary>Embedders set the default gravity before the first observation.
    /// Explicit world state, reset, import, and transport edits are not overridden.</summary>
    public void InitializeGravityModel(GravityModel defaultModel)
    {
        // Any earlier SetGravityModel or RestoreGravityState sets the flag, so the default applies
        // at most once and never replaces an explicit choice.
        if (!GravityModelInitialized) SetGravityModel(defaultModel);
    }

    /// <summary>
    /// N-body state needs an ephemeris captured at the current EvalTime, while patched conics must
    /// come with none. The multipliers are restored before the ephemeris.
    /// </summary>
    public void RestoreGravityState(GravityModel model, BodyEphemerisSnapshot? ephemeris, IReadOnlyDictionary<string, double> multipliers)
    {
        if (CanonicalBodies != null)
            throw new InvalidOperationException("Canonical environments cannot restore private body dynamics.");
        if (model != GravityModel.PatchedConics && model != GravityModel.NBody)
            throw new ArgumentOutOfRangeException(nameof(model));
        if (model == GravityModel.NBody && (ephemeris == null || ephemeris.EvalTime != EvalTime))
            throw new ArgumentException("Saved N-body dynamics are missing or have a different epoch.");
        if (model != GravityModel.NBody && ephemeris != null)
            throw new ArgumentException("Integrated body dynamics require the N-body gravity model.");
        Bodies.RestoreMuScales(SolarSystem, multipliers);
        if (ephemeris != null) Bodies.Restore(SolarSystem, ephemeris);
        GravityModel = model;
        GravityModelInitialized = true;
    }

    public Vessel ActiveVessel => ResolveActiveVessel() ?? NoCraftStandIn();

    public bool HasActiveVessel => _vessels.Count > 0 && ResolveActiveVessel() != null;

    public bool ShowsNoCraft => ResolveActiveVessel() == null;

    /// <summary>
    /// Resolution order: the vessel with the active ID if flyable; then any other flyable vessel in
    /// the list with that ID; then the last resolved vessel if still flyable and allowed by
    /// OwnFocusOnly; then a preferred fallback. Reading this updates _lastResolvedActive and
    /// _stickyFromFocus.
    /// </summary>
    Vessel? ResolveActiveVessel()
    {
        Vessel? byId = _vesselSet.ById(_vessels, _activeVesselId);
        if (byId != null && VesselKindPolicy.IsFlyableKind(byId))
        {
            _stickyFromFocus = true;
            return _lastResolvedActive = byId;
        }
        if (byId != null)
        {
            foreach (var v in _vessels)
            {
                if (v.Id == _activeVesselId && VesselKindPolicy.IsFlyableKind(v))
                {
                    _stickyFromFocus = true;
                    return _lastResolvedActive = v;
                }
            }
        }
        // Under OwnFocusOnly, the last vessel is kept only if it is local and was chosen from
        // local focus.
        if (_lastResolvedActive != null && VesselKindPolicy.IsFlyableKind(_lastResolvedActive) &&
            (!OwnFocusOnly || !_lastResolvedActive.Remote && _stickyFromFocus))
            return _lastResolvedActive;
        if (_vessels.Count == 0) return null;
        if (OwnFocusOnly)
        {
            Vessel? own = VesselKindPolicy.PreferredActiveFallback(_vessels,
                v => !v.Remote && VesselKindPolicy.IsFlyableKind(v));
            if (own == null) return null;
            _stickyFromFocus = true;
            return _lastResolvedActive = own;
        }
        // The final fallback can return _vessels[0] even when no vessel is flyable.
        return _lastResolvedActive =
            VesselKindPolicy.PreferredActiveFallback(_vessels, VesselKindPolicy.IsFlyableKind) ?? _vessels[0];
    }

    /// <summary>
    /// Cached per first body and rebuilt when that body changes. It is a remote ghost debris vessel
    /// placed three radii below the body's centre, at least 3 units. A radius of 6.371e6 puts it at
    /// y = -1.9113e7.
    /// </summary>
    Vessel NoCraftStandIn()
    {
        CelestialBody body = SolarSystem.Bodies[0];
        if (_noCraftStandIn != null && ReferenceEquals(_noCraftStandIn.PrimaryBody, body))
            return _noCraftStandIn;
        var standIn = new Vessel("", body,
            new VesselState { Position = new Vec2D(0, -3 * Math.Max(body.Radius, 1)) }, null, null);
        standIn.Kind = VesselKind.Debris;
        standIn.Remote = true;
        standIn.Ghost = true;
        return _noCraftStandIn = standIn;
    }

    /// <summary>
    /// Checks loaded vessels, vessels in dormant systems and formations, so an ID is not reused for
    /// any of them.
    /// </summary>
    public bool IsVesselIdInUse(string id)
    {
        if (ById(id) != null) return true;
        foreach (var system in Galaxy.DormantSystems.Values)
            foreach (var v in system.Vessels)
                if (v.Id == id) return true;
        return Galaxy.FormationOf(id) != null;
    }

    public Vessel? ById(string id) => _vesselSet.ById(_vessels, id);

    public bool ContainsVessel(Vessel v) => _vesselSet.Contains(v);

    internal int MembershipVersion => _vesselSet.Version;

    public void AddVessel(Vessel v)
    {
        _vessels.Add(v);
        _vesselSet.Add(v);
    }

    /// <summary>
    /// An index outside 0..Count is treated as an append, so -1 adds the vessel at the end.
    /// </summary>
    public void InsertVessel(int index, Vessel v)
    {
        if (index < 0 || index > _vessels.Count) index = _vessels.Count;
        _vessels.Insert(index, v);
        _vesselSet.Add(v);
    }

    /// <summary>
    /// Companions must already belong to the world and are counted once. Each companion keeps its
    /// offset from the travelling vessel but is moved into the interstellar frame, with its rails
    /// and hazard point cleared and the vessel woken.
    /// </summary>
    public void BeginInterstellarTransit(Vessel travelling, IReadOnlyList<Vessel>? companions = null)
    {
        var travellers = new HashSet<Vessel> { travelling };
        if (companions != null)
        {
            foreach (var companion in companions)
            {
                if (ContainsVessel(companion) && travellers.Add(companion))
                {
                    // Uses the travelling vessel's position before it is moved to the anchor at
                    // the end of this method.
                    companion.State.PrecisePosition = PreciseVec2.From(InterstellarFrame.Anchor) +
                        (companion.State.PrecisePosition - travelling.State.PrecisePosition);
                    companion.Rails = null;
                    companion.HazardPoint = null;
                    companion.Sleeping = false;
                }
            }
        }
        ArchiveLoadedSystem(travellers);
        // Read before the loop below rewrites any velocity.
        Vec2D departureVelocity = travelling.State.Velocity;
        Galaxy.TransitProperVelocity = RelativisticMotion.ProperVelocity(departureVelocity);
        // The travelling vessel defines the transit frame, so its velocity becomes zero. Each
        // companion's velocity is re-expressed relative to the stored proper velocity.
        foreach (var v in travellers)
            v.State.Velocity = ReferenceEquals(v, travelling)
                ? Vec2D.Zero
                : RelativisticMotion.LocalVelocity(Galaxy.TransitProperVelocity, v.State.Velocity);
        Galaxy.TransitDepartureSimTime = SimTime;
        Galaxy.TransitDepartureUniverseTime = UniverseTime;
        if (Navigation.TargetBodyId != null)
            Navigation.SetTargetBody(null);
        // Moved last, because the companion offsets above depend on the old position.
        travelling.State.Position = InterstellarFrame.Anchor;
    }
}
