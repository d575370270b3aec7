/*
 * Holds one craft's identity, blueprint, runtime state and a large set of lazily built caches and
 * workspaces that the simulation reads and writes. Derived data is rebuilt on demand: Physics is
 * rebuilt when the part catalog generation moves, and Pose is recomputed when Structure or the
 * joint-angle version changes. Rails can be captured lazily: DeferRailsCapture stores conic
 * elements plus the motion at that moment, and the first read of Rails turns them into a
 * RailsState. SetBlueprint recompiles structure and physics when the blueprint reference changes,
 * then prunes per-part state to the parts still present. The clone constructors give rewind
 * previews their own physics values rather than the source's instance.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Scripting;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public sealed class Vessel
{
    public string Id { get; }
    public string Name
    {
        get => _name;
        // Blank or whitespace names fall back to Id and others are trimmed, so "  Probe " is
        // stored as "Probe".
        set => _name = string.IsNullOrWhiteSpace(value) ? Id : value.Trim();
    }
    private string _name;
    public CelestialBody PrimaryBody;
    /// <summary>
    /// Built through the private constructor, so it compiles no blueprint, seeds no part state,
    /// adds no lineage id and has a null primary body.
    /// </summary>
    internal static readonly Vessel CloneDefaults = new("", "", null!, new VesselState());
    public VesselState State { get; }
    public VesselKind Kind { get; set; }
    public VesselMapIcon? MapIconOverride { get; set; }
    public uint? MapColorArgb { get; set; }
    /// <summary>
    /// An explicit override always wins. Without one, asteroids and astronauts get a circle, player
    /// vessels lacking a command pod also get a circle, and everything else gets an arrow.
    /// </summary>
    public VesselMapIcon EffectiveMapIcon =>
        MapIconOverride
        ?? (Kind is VesselKind.Asteroid or VesselKind.Astronaut
            ? VesselMapIcon.Circle
            : Kind == VesselKind.Player && !VesselKindPolicy.HasCommandPod(this)
                ? VesselMapIcon.Circle
                : VesselMapIcon.Arrow);

    /// <summary>
    /// The public constructors seed this with the vessel's own id, and the lineage methods below
    /// refill it with Id whenever it would otherwise end up empty.
    /// </summary>
    public HashSet<string> LaunchLineageIds { get; } = new();
    public GridBlueprint? Blueprint { get; private set; }
    /// <summary>
    /// Bumped on every AssignBlueprint call, even when the same blueprint reference is assigned
    /// again.
    /// </summary>
    internal int BlueprintRevision { get; private set; }
    public GridBlueprintPhysics? Physics
    {
        get
        {
            // A catalog generation change makes the cached physics stale, so the read rebuilds it,
            // which also bumps PhysicsRevision.
            if (_physicsCatalogGeneration != PartCatalog.Generation) RebuildPhysics();
            return _physics;
        }
        private set
        {
            _physics = value;
            // Stamping the current generation on assignment keeps a freshly built value from being
            // rebuilt again on the next read.
            _physicsCatalogGeneration = PartCatalog.Generation;
        }
    }

    /// <summary>
    /// The constructor sets 0 without physics and 1 with it. RebuildPhysics and a shape change in
    /// SetBlueprint each add one.
    /// </summary>
    internal long PhysicsRevision { get; private set; }

    public const int ManeuverNodeLimit = 3;
    /// <summary>
    /// Pre-incremented by MintManeuverNodeId, so the first minted id is "mn-1".
    /// </summary>
    private int _nextManeuverNodeId;

    public const int MaxNameLength = 60;

    private GridBlueprintPhysics? _physics;
    private int _physicsCatalogGeneration;

    public Assembly Structure { get; private set; } = Assembly.Empty;

    /// <summary>The pose tree is runtime-only and recomputed when the assembly or its joint angles change.</summary>
    public AssemblyPose Pose
    {
        get
        {
            var state = State;
            // The cached pose is reused only while it was built from this exact Structure instance
            // and the joint-angle version is unchanged.
            if (_pose is not null && ReferenceEquals(_poseStructure, Structure) && _poseJointVersion == state.JointAngle.Version)
                return _pose;
            _pose = AssemblyPose.Compute(Structure, state.JointAngle);
            _poseStructure = Structure;
            _poseJointVersion = state.JointAngle.Version;
            return _pose;
        }
    }
    /// <summary>
    /// The -1 start differs from the joint-angle version a pose was built against, and
    /// RecycleAsCloneOf resets it to -1 to force a recompute.
    /// </summary>
    private int _poseJointVersion = -1;

    public List<FlightLogEntry> FlightLog = [];

    public string[] UnlockedBy = [];

    public string[] CommClosedBy = [];
    public List<StageSpec> Stages = [];
    internal double RestWaveHeightMetres = double.NaN;
    public bool FlightProgramArmed = true;
    public double TimelineTime = double.NaN;
    public double ClockRate = double.NaN;
    public double ClockSampledEvalTime = double.NaN;
    public RailsState? Rails
    {
        get
        {
            // A pending capture is turned into a RailsState on first read, so callers never see
            // the deferred form.
            if (_pendingRails.Elements is not null) MaterializeRails();
            return _rails;
        }
        set
        {
            // Waking happens when a different instance is assigned or a pending capture is
            // discarded. Reassigning the same instance with nothing pending leaves a dormant
            // vessel asleep.
            if (!ReferenceEquals(value, _rails) || _pendingRails.Elements is not null) WakeIfDormant();
            _rails = value;
            _pendingRails = default;
        }
    }
    private RailsState? _rails;

    /// <summary>
    /// Records the elements together with State's position, velocity, angle, angular velocity and
    /// PrimaryBody as read at this call. It then nulls _rails so that only the pending path answers
    /// until materialization.
    /// </summary>
    internal void DeferRailsCapture(KeplerianElements elements, double epoch)
    {
        WakeIfDormant();
        _pendingRails = new PendingRails
        {
            Elements = elements,
            PrecisePosition = State.PrecisePosition,
            Velocity = State.Velocity,
            Angle = State.Angle,
            AngularVelocity = State.AngularVelocity,
            Epoch = epoch,
            Parent = PrimaryBody,
        };
        _rails = null;
    }
    internal bool RailsDeferred => _pendingRails.Elements is not null;
    /// <summary>
    /// Reads the conic without materializing, and a pending capture takes precedence over _rails.
    /// With neither present it returns false, null outputs and an epoch of 0.
    /// </summary>
    internal bool TryRailsConic(out KeplerianElements elements, out CelestialBody parent, out double epoch)
    {
        if (_pendingRails.Elements is not null)
        {
            elements = _pendingRails.Elements;
            parent = _pendingRails.Parent;
            epoch = _pendingRails.Epoch;
            return true;
        }
        var rails = _rails;
        elements = rails?.Elements!;
        parent = rails?.Parent!;
        epoch = rails?.Epoch ?? 0d;
        return rails is not null;
    }
    private void MaterializeRails()
    {
        var pending = _pendingRails;
        // Builds the rails from the values recorded by DeferRailsCapture, then clears the pending
        // slot so OnRails depends only on _rails.
        _rails = PoweredFlightIntegrator.RailsFrom(pending.Elements, pending.PrecisePosition, pending.Velocity,
            pending.Angle, pending.AngularVelocity, pending.Parent, pending.Epoch);
        _pendingRails = default;
    }
    /// <summary>
    /// True in either form, so checking this never forces materialization.
    /// </summary>
    public bool OnRails => _pendingRails.Elements is not null || _rails is not null;
    private PendingRails _pendingRails;
    private AssemblyPose? _pose;
    private Assembly? _poseStructure;

    public RailsHazardPoint HazardPoint;

    public bool HasFlown;
    public VesselBeacon? Beacon;
    public bool Sleeping;
    internal bool SleepingOnVessel;
    internal bool SleepSupportChecked;
    internal bool RestHeld;
    internal double StateClock = double.NaN;
    internal double MotionSampleClock = double.NaN;
    internal Vec2D MotionSampleVelocity;
    internal double MotionSampleAngularVelocity;
    internal GridBlueprint? FuelSeededBlueprint;
    internal VesselFuel.FuelBurnScratch? FuelBurnWork;
    internal BeamExposure? BeamExposureState;
    internal string? AirFailureFiredEngineId;
    internal WindwardExposure.Workspace? WindwardWork;
    internal ThermalRails.Gate? ThermalRailsWork;
    internal PhysicalThermal.StoredTemperatures? ThermalStoredWork;
    internal AeroGeometryHistory? AeroHistoryWork;
    internal RcsAllocator.Workspace? RcsWork;
    internal RcsResources.Workspace? RcsResourceWork;
    internal VesselPoseWorkspace? PoseWork;
    internal VesselCaches? Caches;
    internal WaterDisplacement.Workspace? WaterWork;
    internal bool TouchingSurface;
    internal bool TouchedSurfaceLastTick;
    internal AtmosphericBuoyancy.Workspace? AtmosphericBuoyancyWork;
    internal WaterImpactResolver.Workspace? WaterImpactWork;
    internal ParachuteDynamics.Workspace? ParachuteWork;
    internal VesselColliderWorkspace? ColliderWork;
    internal Dictionary<string, DeployableGeometry.Workspace>? DeployGeometryWork;
    internal List<string>? JointIdWork, JointServoWork;
    internal SurfaceContactResolver.Workspace? SurfaceContactWork;
    internal DockingResolver.PortWorkspace? DockingPortWork;
    internal HashSet<string> ContactSoundPartners = new(StringComparer.Ordinal);
    internal HashSet<string> PreviousContactSoundPartners = new(StringComparer.Ordinal);
    internal double BackgroundDebrisIntegrationSeconds;
    internal Vec2D IntegratorHalfKick;
    internal double IntegratorStepSeconds;
    internal double IntegratorKickTime = double.NaN;
    internal PreciseVec2 IntegratorPublishedPosition;
    internal Vec2D IntegratorPublishedVelocity;
    internal string? IntegratorBodyId;
    internal double[]? ElectricWork, ElectricCapsWork;
    internal GridBlueprint? CrewSeededBlueprint;
    public bool ContactPersistent;
    public FlightProgram? FlightProgram;
    public IFlightAutomation? Autopilot;
    public ControlInput AutopilotInput;
    public bool HazardAlertsMuted;
    public bool Abandoned;
    public bool SuspendedByWarp;
    public bool Remote;
    public string? LeaseOwnerId;
    public string? CheatOwnerKey;
    public int TeleportGeneration;
    public bool Ghost;
    public bool ClearingAfterSync;
    public bool PresentationHidden;
    public string? SplitSourceId;
    public bool SplitStaged;
    public bool FrozenByHost;
    /// <summary>
    /// Any one of warp suspension, remote control or a host freeze pins the vessel.
    /// </summary>
    public bool Pinned => SuspendedByWarp || Remote || FrozenByHost;
    /// <summary>
    /// Mass, thrust and size fall back to fixed defaults of 5000, 250000, 4 and 2 when there is no
    /// blueprint physics.
    /// </summary>
    public double Mass => Physics?.TotalMass ?? 5000;
    public double ThrustNewtons => Physics?.MaxThrustVacuum ?? 250000;
    public double Height => Physics?.Height ?? 4;
    public double Width => Physics?.Width ?? 2;

    public bool HasDeployableInMotion
    {
        get
        {
            // Only fractions strictly between 0 and 1 count, so fully stowed or fully deployed
            // parts do not count as motion.
            foreach (var fraction in State.DeployableFraction.Values)
                if (fraction is > 0 and < 1) return true;
            return false;
        }
    }

    public bool HasActiveAutomation
    {
        get
        {
            var autopilot = Autopilot;
            // Automation counts as active only when an autopilot exists, has not completed, and is
            // not a paused ProgramRunner or FlightProgramRunner.
            return autopilot is { Completed: false } && (autopilot is not ProgramRunner { Paused: true }
                and not FlightProgramRunner { Paused: true });
        }
    }

    /// <summary>
    /// Any outstanding joint target angle counts as servo motion.
    /// </summary>
    public bool HasJointServoInMotion => State.JointTargetAngle.Count > 0;

    /// <summary>True while a cargo bay is between fully stowed (0) and fully open (1).</summary>
    public bool HasCargoBayInMotion
    {
        get
        {
            foreach (var fraction in State.CargoBayFraction.Values)
                if (fraction is > 0 and < 1) return true;
            return false;
        }
    }

    /// <summary>
    /// The anchor must be held and must have been taken against a blueprint equal to the current
    /// one, so changing the blueprint releases the anchor in effect.
    /// </summary>
    internal bool Anchored => Caches is { Anchor: { Held: true } a }
        && a.Blueprint == Blueprint;

    /// <summary>
    /// Does nothing when the vessel has no caches or its dormancy has no owner.
    /// </summary>
    internal void WakeIfDormant() { Caches?.Dormancy.Owner?.Wake(this); }
    /// <summary>
    /// Every blueprint assignment passes through here, so the revision counter and wake-up happen
    /// for each one.
    /// </summary>
    private void AssignBlueprint(GridBlueprint? blueprint)
    {
        Blueprint = blueprint;
        BlueprintRevision++;
        WakeIfDormant();
    }

    /// <summary>
    /// Reads _physics directly instead of Physics, so taking a checkpoint never triggers a rebuild.
    /// CatalogCurrent records whether the stored value matched the live generation.
    /// </summary>
    internal (GridBlueprintPhysics? Physics, bool CatalogCurrent, int NextManeuver) CaptureCheckpointInternals()
    {
        return (_physics, _physicsCatalogGeneration == PartCatalog.Generation, _nextManeuverNodeId);
    }

    private Vessel(string id, string name, CelestialBody primaryBody, VesselState state)
    {
        Id = id;
        _name = name;
        PrimaryBody = primaryBody;
        State = state;
    }

    internal static Vessel CreateCheckpoint(string id, string? name, CelestialBody primaryBody,
        VesselState state, GridBlueprint? blueprint, Assembly structure,
        GridBlueprintPhysics? physics, bool catalogCurrent, long physicsRevision, int nextManeuverId)
    {
        // Priming the compiler with the saved structure before constructing the vessel pairs the
        // blueprint with that structure.
        if (blueprint is not null && structure.PartCount > 0)
            AssemblyCompiler.Prime(blueprint, structure);
        // Setting _physics directly bypasses the Physics setter, so the generation stamp is chosen
        // explicitly below.
        var vessel = new Vessel(id, name!, primaryBody, state) {
            Structure = structure,
            _physics = physics,
        };
        // A stale checkpoint gets generation minus one, which makes the first Physics read rebuild
        // it.
        vessel._physicsCatalogGeneration = catalogCurrent
            ? PartCatalog.Generation : PartCatalog.Generation - 1;
        vessel.PhysicsRevision = physicsRevision;
        vessel._nextManeuverNodeId = nextManeuverId;
        // Assigned last, after the counters are restored. No caches exist yet, so the wake call
        // has no effect.
        vessel.AssignBlueprint(blueprint);
        return vessel;
    }

    public Vessel(string id, CelestialBody primaryBody, VesselState state, GridBlueprint? blueprint = null, string? name = null)
        : this(id, primaryBody, state, blueprint, seedRuntimePartState: true, name: name)
    {
    }

    internal Vessel(string id, CelestialBody primaryBody, VesselState state,
        GridBlueprint? blueprint, bool seedRuntimePartState, string? name = null)
    {
        Id = id;
        LaunchLineageIds.Add(id);
        _name = string.IsNullOrWhiteSpace(name) ? id : name.Trim();
        PrimaryBody = primaryBody;
        State = state;
        // Tapers are locked only for blueprints the compiler has not primed.
        if (blueprint is not null && !AssemblyCompiler.IsPrimed(blueprint))
            blueprint = TankTaperResolver.LockTapers(blueprint);
        AssignBlueprint(blueprint);
        // AssignBlueprint runs first because SeedRuntimePartState reads Blueprint, and physics is
        // built from the fuel, crew and inventory already in State.
        Physics = blueprint is not null ? GridBlueprintPhysics.Of(blueprint, State.TankFuelKg, State.CrewByPart, State.InventoryByPart) : null;
        PhysicsRevision = Physics is null ? 0 : 1;
        Structure = blueprint is not null ? AssemblyCompiler.Compile(blueprint) : Assembly.Empty;
        // When seeding is skipped, the state is kept as given and only orphaned fuel latches are
        // cleared.
        if (seedRuntimePartState)
            SeedRuntimePartState();
        else
            VesselFuel.ClearOrphanedLatches(this);
        // Stage lists are filtered to the instance ids actually present in the blueprint.
        if (blueprint is { Stages.Count: > 0 })
        {
            var blocks = new HashSet<string>();
            foreach (var part in blueprint.Parts) blocks.Add(part.InstanceId);
            Stages = Rocket.Blueprint.StageOps.FilterTo(blueprint.Stages, blocks, false);
        }
    }

    /// <summary>A rewind preview clone: same archived blueprint, state isolated from the original.</summary>
    internal Vessel(Vessel source, VesselState state, string id) : this(source, state)
    {
        Id = id;
    }

    /// <summary>
    /// Clones keep the source's id but add no lineage id and seed no part state. State comes from
    /// the caller.
    /// </summary>
    internal Vessel(Vessel source, VesselState state)
    {
        Id = source.Id;
        State = state;
        CopyCloneFieldsFrom(source);
    }

    internal void RecycleAsCloneOf(Vessel source)
    {
        // Recycling can only reuse a clone that was made for the same vessel id.
        if (!string.Equals(Id, source.Id, StringComparison.Ordinal))
            throw new InvalidOperationException("A recycled rewind vessel keeps its id.");
        CopyCloneFieldsFrom(source);
        // Structure may be a different instance now, so the pose cache is discarded.
        _pose = null;
        _poseStructure = null;
        _poseJointVersion = -1;
    }
    /// <summary>The physics lookup no longer returns a shared instance, so rewind clones copy the value.</summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_name))]
    private void CopyCloneFieldsFrom(Vessel source)
    {
        _name = source._name;
        PrimaryBody = source.PrimaryBody;
        AssignBlueprint(source.Blueprint);
        Structure = source.Structure;
        var sourcePhysics = source.Physics;
        if (sourcePhysics is null)
            Physics = null;
        else if (_physics is not null && !ReferenceEquals(_physics, sourcePhysics))
        {
            _physics.CopyValuesFrom(sourcePhysics);
            Physics = _physics;
        }
        else Physics = sourcePhysics.Snapshot();
        PhysicsRevision = source.PhysicsRevision;
        SleepingOnVessel = source.SleepingOnVessel;
        BeamExposureState = source.BeamExposureState?.Clone();
        SleepSupportChecked = source.SleepSupportChecked;
        RestHeld = source.RestHeld;
        StateClock = source.StateClock;
        MotionSampleClock = source.MotionSampleClock;
        MotionSampleVelocity = source.MotionSampleVelocity;
        MotionSampleAngularVelocity = source.MotionSampleAngularVelocity;
        FuelSeededBlueprint = source.FuelSeededBlueprint;
        CrewSeededBlueprint = source.CrewSeededBlueprint;
        _nextManeuverNodeId = source._nextManeuverNodeId;
        CheatOwnerKey = source.CheatOwnerKey;
    }

    /// <summary>
    /// Blank ids are skipped and duplicates collapse in the set. If nothing valid remains, the
    /// lineage becomes just this vessel's Id.
    /// </summary>
    public void ReplaceLaunchLineage(IEnumerable<string> lineageIds)
    {
        LaunchLineageIds.Clear();
        foreach (var id in lineageIds)
            if (!string.IsNullOrWhiteSpace(id)) LaunchLineageIds.Add(id);
        if (LaunchLineageIds.Count == 0) LaunchLineageIds.Add(Id);
    }

    /// <summary>
    /// Besides the lineage, this carries over the flown flag, cheat owner key and both lock arrays,
    /// and the arrays are assigned by reference.
    /// </summary>
    public void InheritLaunchLineage(Vessel source)
    {
        LaunchLineageIds.Clear();
        foreach (var id in source.LaunchLineageIds)
            if (!string.IsNullOrWhiteSpace(id)) LaunchLineageIds.Add(id);
        if (LaunchLineageIds.Count == 0) LaunchLineageIds.Add(Id);
        HasFlown = source.HasFlown;
        CheatOwnerKey = source.CheatOwnerKey;
        UnlockedBy = source.UnlockedBy;
        CommClosedBy = source.CommClosedBy;
    }
    /// <summary>
    /// True when no id is shared. Two empty sets also count as distinct.
    /// </summary>
    public bool HasDistinctLaunchLineage(Vessel other)
    {
        foreach (var id in LaunchLineageIds)
            if (other.LaunchLineageIds.Contains(id)) return false;
        return true;
    }

    /// <summary>
    /// Lineages are unioned, HasFlown becomes true if either vessel flew, and both lock lists are
    /// merged through CraftLockPolicy.
    /// </summary>
    public void MergeLaunchLineage(Vessel other)
    {
        LaunchLineageIds.UnionWith(other.LaunchLineageIds);
        HasFlown |= other.HasFlown;
        UnlockedBy = CraftLockPolicy.Union(UnlockedBy, other.UnlockedBy);
        CommClosedBy = CraftLockPolicy.Union(CommClosedBy, other.CommClosedBy);
    }

    /// <summary>
    /// Updates an existing physics instance in place when there is one, otherwise builds a new one.
    /// It stamps the generation and bumps the revision even when there is no blueprint.
    /// </summary>
    public void RebuildPhysics()
    {
        if (Blueprint is null) _physics = null;
        else if (_physics is null)
            _physics = GridBlueprintPhysics.Of(Blueprint, State.TankFuelKg,
                State.CrewByPart, State.InventoryByPart);
        else GridBlueprintPhysics.UpdateLive(_physics, Blueprint, State.TankFuelKg,
            State.CrewByPart, State.InventoryByPart);
        _physicsCatalogGeneration = PartCatalog.Generation;
        PhysicsRevision++;
    }

    public void SetBlueprint(GridBlueprint? next, bool pruneRuntimePartState = true)
    {
        // Change is judged by reference, so an edited blueprint passed in as the same object takes
        // the in-place RebuildPhysics path.
        var shapeChanged = !ReferenceEquals(Blueprint, next);
        if (shapeChanged)
            Structure = AssemblyCompiler.Compile(next);
        AssignBlueprint(next);
        if (shapeChanged)
        {
            Physics = GridBlueprintPhysics.Of(next, State.TankFuelKg, State.CrewByPart,
                State.InventoryByPart);
            // These workspaces were sized for the old part set and are rebuilt lazily after being
            // dropped.
            FuelBurnWork = null;
            WindwardWork = null;
            AeroHistoryWork = null;
            RcsWork = null;
            DeployGeometryWork = null;
            SurfaceContactWork = null;
            ElectricWork = null;
            ElectricCapsWork = null;
            PhysicsRevision++;
        }
        else RebuildPhysics();
        if (pruneRuntimePartState)
        {
            PruneRuntimePartState();
            // Orphaned fuel latches are cleared only when the part set can have changed.
            if (shapeChanged) VesselFuel.ClearOrphanedLatches(this);
        }
    }

    /// <summary>
    /// After ReserveManeuverNodeIdCounter(7), the next call returns "mn-8".
    /// </summary>
    public string MintManeuverNodeId() => $"mn-{++_nextManeuverNodeId}";

    /// <summary>Snapshot restore: a node restored with its original id must not collide with future ids.</summary>
    public void ReserveManeuverNodeIdCounter(int upTo)
    {
        // Only raises the counter, so restoring an older snapshot never reissues ids that were
        // already minted.
        if (upTo > _nextManeuverNodeId) _nextManeuverNodeId = upTo;
    }

    public void UpsertManeuverNode(ManeuverNode node)
    {
        // Clears every existing node, so the list holds only this node afterwards.
        State.ManeuverNodes.Clear();
        State.ManeuverNodes.Add(node);
    }

    public void RemoveManeuverNode(string id) =>
        State.ManeuverNodes.RemoveAll(n => n.Id == id);

    public ManeuverNode? NextManeuverNode(double now)
    {
        // Returns the first node in list order whose execution time is at or after now, or null
        // when none qualifies.
        foreach (var node in State.ManeuverNodes)
            if (node.ExecutionTime >= now) return node;
        return null;
    }

    private void SeedRuntimePartState()
    {
        if (Blueprint is null) return;
        foreach (var gridPart in Blueprint.Parts)
        {
            var part = PartCatalog.Resolve(gridPart);
            var deploySpec = part?.Deploy;
            // Parts that move and are flagged deployed at spawn start fully deployed.
            if (deploySpec is { HasMotion: true } && gridPart.DeployedAtSpawn)
            {
                State.DeployedDeployableIds.Add(gridPart.InstanceId);
                State.DeployableFraction[gridPart.InstanceId] = 1;
            }
            if (part?.TextureLitRef is not null && gridPart.CabinLightsOn)
                State.CabinLightsOnIds.Add(gridPart.InstanceId);
            if (part is { WingControlDeflectionRad: > 0 } && !gridPart.ControlSurfaceEnabled)
                State.DisabledControlSurfaceIds.Add(gridPart.InstanceId);
            if (gridPart.GeneratorOff && part is not null && GeneratorSwitch.IsSwitchable(part))
                State.GeneratorOffIds.Add(gridPart.InstanceId);
            if (part?.Category == PartCategory.Wheel && !gridPart.WheelEnabled)
                State.DisabledWheelIds.Add(gridPart.InstanceId);
            // Engines with a launch-escape spec start disabled regardless of their EngineEnabled
            // flag.
            if (part?.Engine is not null && (part.LaunchEscape is not null || !gridPart.EngineEnabled))
                State.DisabledEngineIds.Add(gridPart.InstanceId);
            // Parts already marked open are skipped. Otherwise every member of an open-at-spawn
            // cohort is opened fully, which keeps all members of a cohort in the same state.
            if (!State.CargoBayOpenIds.Contains(gridPart.InstanceId)
                && CargoBayResolver.OpenCohortAtSpawn(Blueprint, gridPart, part) is { } openCohort)
                foreach (var openMember in openCohort.MemberIds)
                {
                    State.CargoBayOpenIds.Add(openMember);
                    State.CargoBayFraction[openMember] = 1;
                }
        }
    }

    /// <summary>
    /// Drops runtime entries for instance ids no longer present in the blueprint and trims stages
    /// the same way. A null blueprint prunes everything.
    /// </summary>
    private void PruneRuntimePartState()
    {
        var valid = new HashSet<string>();
        if (Blueprint is not null)
            foreach (var part in Blueprint.Parts) valid.Add(part.InstanceId);
        VesselRuntimeState.Prune(State, valid);
        if (Stages.Count > 0)
            Stages = Rocket.Blueprint.StageOps.FilterTo(Stages, valid, false);
    }

    /// <summary>
    /// The default value has null Elements, which is how the rest of the class tells that nothing
    /// is pending.
    /// </summary>
    private struct PendingRails
    {
        public KeplerianElements? Elements;
        public PreciseVec2 PrecisePosition;
        public Vec2D Velocity;
        public double Angle;
        public double AngularVelocity;
        public double Epoch;
        public CelestialBody Parent;
    }
}

public sealed record VesselBeacon(string Name, double Value, double SimTime, string BodyId,
    Vec2D Position)
{
    /// <summary>
    /// Takes the body id and State.Position as they are at the moment of the call.
    /// </summary>
    public static VesselBeacon Of(Vessel vessel, string name, double value, double simTime)
        => new(name, value, simTime, vessel.PrimaryBody.Id, vessel.State.Position);

    /// <summary>
    /// Valid only when the value, the time and both position components are all finite numbers.
    /// </summary>
    public bool IsFinite => double.IsFinite(Value) && double.IsFinite(SimTime)
        && double.IsFinite(Position.X) && double.IsFinite(Position.Y);
}
