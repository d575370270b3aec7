/*
 * Holds the mutable physical state of one vessel during a run: pose and motion, control flags,
 * power, thermal and per-part runtime maps keyed by part InstanceId. The constructor joins most
 * versioned collections to one MutationClock, and the scorch map keeps its own
 * PartScorchVisualVersion counter through SetPartScorch, RemovePartScorch and ClearPartScorch.
 * Rewind frames start as NewRewindFrameShell, a shallow clone with a fresh clock that owns none of
 * its plain collections. ShareOrCopyRewindCollections then fills each collection by preferring the
 * previous frame's equal copy, then its own equal copy, then refilling one it owns, and otherwise
 * allocating. Versioned collections go through Pick and hold counts; plain ones go through Choose
 * and the _rewindOwnedPlain bitmask.
 */
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Everything that changes during a run lives here.
/// The blueprint is what the player designed and never changes in-run;
/// this is the evolving physical state of the vessel.
/// </summary>
public sealed class VesselState
{
    /// <summary>
    /// Clock joined by every versioned collection of this state; each
    /// rewind frame shell gets a fresh one.
    /// </summary>
    public MutationClock ConfigClock { get; private set; } = new();

    // Position is kept as a plain precise value; Position is its Vec2D view.
    public PreciseVec2 PrecisePosition;

    /// <summary>
    /// Reads convert the precise value to a Vec2D, and writes rebuild it with PreciseVec2.From, so
    /// any extra precision the old value held is replaced.
    /// </summary>
    public Vec2D Position { get => PrecisePosition.Value; set => PrecisePosition = PreciseVec2.From(value); }

    /// <summary>
    /// Adds the delta to the precise value directly instead of reading and writing Position, so
    /// each step avoids a round trip through Vec2D.
    /// </summary>
    public void MoveBy(Vec2D delta) => PrecisePosition = PrecisePosition.Add(delta);
    public Vec2D Velocity;
    public double Angle;
    public double AngularVelocity;
    public bool EngineOn;
    /// <summary>
    /// Starts at full throttle; StopPropulsion sets it to zero.
    /// </summary>
    public double Throttle = 1.0;

    /// <summary>
    /// The constructor never assigns this, so it stays null until set elsewhere, and a rewind
    /// shell's MemberwiseClone shares the same instance.
    /// </summary>
    internal Dictionary<string, FlightTerminationRequestedEvent> FlightTerminationRequests;

    /// <summary>
    /// Like FlightTerminationRequests: null until assigned, and never copied or reset by the rewind
    /// code in this class.
    /// </summary>
    internal Dictionary<string, BombImpactDetonationRequestedEvent> BombImpactRequests;

    public bool RcsEnabled;
    public bool SasEnabled;
    public bool SasTargetValid;
    public double SasTargetAngle;
    public double SasAngleOffset;
    public double SasCalibration;
    public double SasAscentAltitudeMetres;
    public double LiftGraceSeconds;
    public double LiftGraceImpactMps;
    public double? SasReferenceAngle;
    public bool SasRcsDeadbandActive;
    public SasHoldMode SasMode;

    public bool OverheatScannedSettled;
    public bool AtmosphericEntryHeatingActive;
    /// <summary>
    /// Starts as NaN, not zero, so every ordered comparison against it is false until a real value
    /// is stored.
    /// </summary>
    public double ThermalSettledFluxWPerM2 = double.NaN;
    public double GimbalAngle;
    public int BatteryIsolationVersion;
    public double ChargeKwh;
    public double MaxChargeKwh;
    public double LastElectricNetKw;
    public double LastFuelCellKw;
    public double LastRopeTensionNewtons;
    public double ReactionWheelTorqueUsedNm;
    public double WheelDriveTorqueUsedNm;
    public string ServoJointId;
    public double ServoJointDrawKw;
    public bool WheelDriveActive;
    public bool WheelDriving;
    public double WheelDriveInput;
    public string ActiveJointId;
    public AstronautRuntimeState Astronaut;

    /// <summary>Per-nozzle command intensity.</summary>
    public Dictionary<string, List<double>> RcsNozzleIntensity { get; private set; } = new();
    /// <summary>
    /// Versioned map that joins ConfigClock in the constructor and is copied per frame through
    /// Pick.
    /// </summary>
    public VersionedDictionary<string, double> TankFuelKg { get; private set; } = new();

    // Chute state keyed by the parachute part's InstanceId, with the
    // clock time the current state began.
    public VersionedDictionary<string, ParachuteState> ParachuteState { get; private set; } = new();
    /// <summary>
    /// Versioned and copied through Pick alongside ParachuteState, so the two maps are always
    /// refreshed together in a frame.
    /// </summary>
    public VersionedDictionary<string, double> ParachuteDeployedAt { get; private set; } = new();
    /// <summary>
    /// Plain map; a frame shares the previous frame's map only while both it and the source are
    /// empty, and otherwise copies entries under the PlainRigging bit.
    /// </summary>
    public Dictionary<string, ParachuteRigging> ParachuteRigging { get; private set; } = new();

    // Thermal runtime state per part.
    public VersionedDictionary<string, double> PartTemperatureK { get; private set; } = new();

    // Scorch marker per part, by InstanceId. Insertions, removals and
    // changes to the visible intensity step or direction advance
    // PartScorchVisualVersion.
    public int PartScorchVisualVersion { get; private set; }
    /// <summary>
    /// Written only through SetPartScorch, RemovePartScorch, ClearPartScorch and the scorch
    /// initialisers, so PartScorchVisualVersion stays in step; writing the dictionary directly
    /// skips the counter.
    /// </summary>
    public Dictionary<string, PartScorchState> PartScorch { get; private set; } = new();

    /// <summary>
    /// Copied per frame through Pick like the other versioned maps, although the constructor does
    /// not join it to ConfigClock.
    /// </summary>
    public VersionedDictionary<string, double> BatteryChargeKwh { get; private set; } = new();
    public VersionedSet<string> IsolatedBatteryIds { get; private set; } = new();
    public VersionedSet<string> ElectricallyStarvedEngineIds { get; private set; } = new();
    public double CrewHealth = 1.0;
    public VersionedSet<string> DisabledEngineIds { get; private set; } = new();
    public VersionedSet<string> LitSolidIds { get; private set; } = new();
    public VersionedSet<string> DisabledWheelIds { get; private set; } = new();
    public VersionedSet<string> GeneratorOffIds { get; private set; } = new();
    /// <summary>
    /// Whatever this holds, ShareOrCopyRewindCollections leaves a frame with an empty map here.
    /// </summary>
    public VersionedDictionary<string, double> ElectricNetKwByGroup { get; private set; } = new();
    public VersionedSet<string> DisabledControlSurfaceIds { get; private set; } = new();

    // Per-part runtime state keyed by the wheel's InstanceId, same
    // pattern as ParachuteState above.
    public Dictionary<string, double> WheelSpinAngle { get; private set; } = new(); // radians
    public Dictionary<string, double> WingControlDeflection { get; private set; } = new();
    /// <summary>
    /// Plain map copied per frame by PickEntries under the PlainWheelCompression bit.
    /// </summary>
    public Dictionary<string, double> WheelCompression { get; private set; } = new(); // metres

    public double ContactCorrectionUsedMetres;

    public VersionedSet<string> ActiveDrillIds { get; private set; } = new();
    public VersionedSet<string> PistonOutIds { get; private set; } = new();
    /// <summary>
    /// Always empty in a frame after ShareOrCopyRewindCollections, like ElectricNetKwByGroup.
    /// </summary>
    public VersionedSet<string> DiggingDrillIds { get; private set; } = new();
    public VersionedSet<string> DeployedDeployableIds { get; private set; } = new();

    public VersionedSet<string> CabinLightsOnIds { get; private set; } = new();

    // Per-weapon firing start clock time, keyed by weapon InstanceId.
    public VersionedDictionary<string, double> WeaponStartedAt { get; private set; } = new();

    /// <summary>Shots currently fired by the vessel's weapons.</summary>
    public List<WeaponShot> WeaponShots { get; private set; } = new();
    /// <summary>
    /// Frames store each anchor's Snapshot() result, not the source's anchor object.
    /// </summary>
    public Dictionary<string, GrabberAnchor> GrabberAnchors { get; private set; } = new();

    public VersionedSet<string> UnlockedJointIds { get; private set; } = new();

    // Per-joint rotation state: angle, angular velocity and target angle.
    public VersionedDictionary<string, double> JointAngle { get; private set; } = new();
    public VersionedDictionary<string, double> JointAngularVelocity { get; private set; } = new();
    public VersionedDictionary<string, double> JointTargetAngle { get; private set; } = new();
    /// <summary>
    /// Runtime-only map that starts empty in each frame, like WingControlDeflection.
    /// </summary>
    public Dictionary<string, double> GimbalCentreRad { get; private set; } = new();

    // Deployable's extension as a fraction of full extension, not an angle.
    public VersionedDictionary<string, double> DeployableFraction { get; private set; } = new();

    // Cargo bay open/close state.
    public VersionedSet<string> CargoBayOpenIds { get; private set; } = new();
    /// <summary>
    /// Versioned and copied through Pick, next to CargoBayOpenIds.
    /// </summary>
    public VersionedDictionary<string, double> CargoBayFraction { get; private set; } = new();

    // Planned burns.
    public List<Orbit.ManeuverNode> ManeuverNodes { get; private set; } = new();

    // Crew currently assigned to a storage part, keyed by the part's InstanceId.
    public VersionedDictionary<string, IReadOnlyList<CrewMember>> CrewByPart { get; private set; } = new();

    // Rock samples and inventory items currently stored in a part.
    public VersionedDictionary<string, IReadOnlyList<RockSample>> StoredRocksByPart { get; private set; } = new();
    /// <summary>
    /// Values are read-only lists, and Pick handles them like every other versioned map, so a frame
    /// may reference the same list instances as the source.
    /// </summary>
    public VersionedDictionary<string, IReadOnlyList<InventoryItem>> InventoryByPart { get; private set; } = new();

    // Shared-control owner by part; value is a controller identity.
    public Dictionary<string, string> ControlClaimByPart { get; private set; } = new();

    // Builder attribution, keyed by the consumer part.
    public Dictionary<string, string> BuilderByPart { get; private set; } = new();

    /// <summary>
    /// One bit per plain collection, passed to Choose and kept in _rewindOwnedPlain; the ten bits
    /// run from 1 (bit 0) to 512 (bit 9), so each new plain collection needs an unused bit.
    /// </summary>
    private const int PlainWheelSpin = 1 << 0;
    private const int PlainWheelCompression = 1 << 1;
    private const int PlainControlClaims = 1 << 2;
    private const int PlainBuilders = 1 << 3;
    private const int PlainManeuverNodes = 1 << 4;
    private const int PlainRcsNozzles = 1 << 5;
    private const int PlainScorch = 1 << 6;
    private const int PlainRigging = 1 << 7;
    private const int PlainWeaponShots = 1 << 8;
    private const int PlainGrabberAnchors = 1 << 9;

    // Bits of the plain collections this frame owns exclusively.
    private int _rewindOwnedPlain = -1;

    // Spare nozzle lists reused across refills on this thread.
    [System.ThreadStatic]
    private static Stack<List<double>> _spareNozzleLists;

    /// <summary>
    /// Joins the listed versioned collections to this state's ConfigClock.
    /// </summary>
    public VesselState()
    {
        var clock = ConfigClock;
        TankFuelKg.Join(clock);
        ParachuteState.Join(clock);
        ParachuteDeployedAt.Join(clock);
        IsolatedBatteryIds.Join(clock);
        ElectricallyStarvedEngineIds.Join(clock);
        DisabledEngineIds.Join(clock);
        LitSolidIds.Join(clock);
        DisabledWheelIds.Join(clock);
        GeneratorOffIds.Join(clock);
        DisabledControlSurfaceIds.Join(clock);
        ActiveDrillIds.Join(clock);
        PistonOutIds.Join(clock);
        DiggingDrillIds.Join(clock);
        DeployedDeployableIds.Join(clock);
        CabinLightsOnIds.Join(clock);
        WeaponStartedAt.Join(clock);
        UnlockedJointIds.Join(clock);
        JointAngle.Join(clock);
        JointAngularVelocity.Join(clock);
        JointTargetAngle.Join(clock);
        DeployableFraction.Join(clock);
        CargoBayOpenIds.Join(clock);
        CargoBayFraction.Join(clock);
        CrewByPart.Join(clock);
        StoredRocksByPart.Join(clock);
        InventoryByPart.Join(clock);
    }

    /// <summary>Zero every nozzle in place.</summary>
    public void ClearRcsNozzleIntensities()
    {
        // Writes into the existing lists, so keys and list lengths stay the same, and any frame
        // that shares this dictionary also sees the zeros.
        foreach (var intensities in RcsNozzleIntensity.Values)
            for (var i = 0; i < intensities.Count; i++)
                intensities[i] = 0.0;
    }

    /// <summary>
    /// Turns off the main engine, sets the throttle to zero and zeroes every RCS nozzle, leaving
    /// RCS and SAS flags untouched.
    /// </summary>
    public void StopPropulsion()
    {
        EngineOn = false;
        Throttle = 0.0;
        ClearRcsNozzleIntensities();
    }

    /// <summary>
    /// Installs a checkpoint into an empty scorch map and sets the stored version directly instead
    /// of counting changes; Dictionary.Add throws on a duplicate key in entries.
    /// </summary>
    internal void InitializeScorchCheckpoint(IReadOnlyList<KeyValuePair<string, PartScorchState>> entries, int version)
    {
        // A map that already has entries or a nonzero version would mix old and checkpoint state,
        // so it is rejected.
        if (PartScorch.Count != 0 || PartScorchVisualVersion != 0)
            throw new System.InvalidOperationException("Checkpoint installation requires fresh scorch state.");
        foreach (var entry in entries) PartScorch.Add(entry.Key, entry.Value);
        PartScorchVisualVersion = version;
    }

    /// <summary>
    /// Copies scorch entries through SetPartScorch, so without preserveVersion the version counts
    /// the entries whose visible step and sector differ from (0, 0).
    /// </summary>
    internal void InitializeScorchCopy(VesselState source, bool preserveVersion)
    {
        if (PartScorch.Count != 0 || PartScorchVisualVersion != 0)
            throw new System.InvalidOperationException("State copies require fresh scorch state.");

        foreach (var (partId, scorch) in source.PartScorch)
            SetPartScorch(partId, scorch);
        // With preserveVersion, the counted value is replaced by the source's own version.
        if (preserveVersion)
            PartScorchVisualVersion = source.PartScorchVisualVersion;
    }

    /// <summary>
    /// Clears the map and bumps the version by one first, so the clear is marked even when the
    /// refill adds no visible change; checked makes an int overflow throw instead of wrapping.
    /// </summary>
    internal void RecycleScorchCopy(VesselState source, bool preserveVersion = false)
    {
        PartScorch.Clear();
        PartScorchVisualVersion = checked(PartScorchVisualVersion + 1);
        foreach (var (partId, scorch) in source.PartScorch)
            SetPartScorch(partId, scorch);
        if (preserveVersion)
            PartScorchVisualVersion = source.PartScorchVisualVersion;
    }

    /// <summary>
    /// Only visual changes bump the version. Example: old step 2, visible, sector 3 gives (2, 3);
    /// new step 2, hidden, sector 3 gives (2, 0); they differ, so the version goes up by one. A
    /// missing entry counts as (0, 0).
    /// </summary>
    public void SetPartScorch(string instanceId, PartScorchState value)
    {
        var previous = PartScorch.TryGetValue(instanceId, out var old)
            ? (old.VisualIntensityStep, old.IsVisible ? old.DirectionSector : (byte)0)
            : (0, (byte)0);
        PartScorch[instanceId] = value;
        // When the scorch is hidden its sector is treated as 0, so turning a hidden mark to
        // another sector does not bump the version.
        var current = (value.VisualIntensityStep, value.IsVisible ? value.DirectionSector : (byte)0);
        if (previous != current) PartScorchVisualVersion++;
    }

    /// <summary>
    /// Returns false for an unknown id; removing a hidden entry returns true but leaves the version
    /// unchanged.
    /// </summary>
    public bool RemovePartScorch(string instanceId)
    {
        if (!PartScorch.Remove(instanceId, out var old)) return false;
        if (old.IsVisible) PartScorchVisualVersion++;
        return true;
    }

    /// <summary>
    /// Bumps the version at most once, and only when at least one cleared entry was visible; an
    /// empty map returns at once.
    /// </summary>
    public void ClearPartScorch()
    {
        if (PartScorch.Count == 0) return;
        var visible = false;
        foreach (var (_, scorch) in PartScorch)
        {
            if (!scorch.IsVisible) continue;
            visible = true;
            break;
        }
        PartScorch.Clear();
        if (visible) PartScorchVisualVersion++;
    }
    /// <summary>
    /// Shallow clone: every collection property still references the same instance as this state
    /// until ShareOrCopyRewindCollections replaces it.
    /// </summary>
    internal VesselState NewRewindFrameShell()
    {
        var copy = (VesselState)MemberwiseClone();
        // The shell gets its own clock, so advancing it does not touch this state's ConfigClock.
        copy.ConfigClock = new MutationClock();
        // Owns none of the plain collections it shares with the original, so Choose never refills
        // one of them in place and allocates instead.
        copy._rewindOwnedPlain = 0;
        return copy;
    }

    /// <summary>
    /// Brings each collection in line with source, sharing the previous frame's copy where it is
    /// equal; previousFrame may be null. When shell is true, Pick never keeps or refills this
    /// state's own versioned collection and never releases its hold.
    /// </summary>
    internal void ShareOrCopyRewindCollections(VesselState source, VesselState previousFrame, bool shell)
    {
        // Advances this frame's clock before any collection is picked.
        ConfigClock.Advance();
        var previous = previousFrame;
        // Each line replaces the property with Pick's result, which may be previous's copy, this
        // frame's own, or a new copy of source.
        TankFuelKg = Pick(TankFuelKg, previous?.TankFuelKg, source.TankFuelKg, shell);
        BatteryChargeKwh = Pick(BatteryChargeKwh, previous?.BatteryChargeKwh, source.BatteryChargeKwh, shell);
        ParachuteState = Pick(ParachuteState, previous?.ParachuteState, source.ParachuteState, shell);
        ParachuteDeployedAt = Pick(ParachuteDeployedAt, previous?.ParachuteDeployedAt, source.ParachuteDeployedAt, shell);
        PartTemperatureK = Pick(PartTemperatureK, previous?.PartTemperatureK, source.PartTemperatureK, shell);
        IsolatedBatteryIds = Pick(IsolatedBatteryIds, previous?.IsolatedBatteryIds, source.IsolatedBatteryIds, shell);
        ElectricallyStarvedEngineIds = Pick(ElectricallyStarvedEngineIds, previous?.ElectricallyStarvedEngineIds, source.ElectricallyStarvedEngineIds, shell);
        DisabledEngineIds = Pick(DisabledEngineIds, previous?.DisabledEngineIds, source.DisabledEngineIds, shell);
        LitSolidIds = Pick(LitSolidIds, previous?.LitSolidIds, source.LitSolidIds, shell);
        DisabledWheelIds = Pick(DisabledWheelIds, previous?.DisabledWheelIds, source.DisabledWheelIds, shell);
        GeneratorOffIds = Pick(GeneratorOffIds, previous?.GeneratorOffIds, source.GeneratorOffIds, shell);
        DisabledControlSurfaceIds = Pick(DisabledControlSurfaceIds, previous?.DisabledControlSurfaceIds, source.DisabledControlSurfaceIds, shell);
        ActiveDrillIds = Pick(ActiveDrillIds, previous?.ActiveDrillIds, source.ActiveDrillIds, shell);
        PistonOutIds = Pick(PistonOutIds, previous?.PistonOutIds, source.PistonOutIds, shell);
        DeployedDeployableIds = Pick(DeployedDeployableIds, previous?.DeployedDeployableIds, source.DeployedDeployableIds, shell);
        CabinLightsOnIds = Pick(CabinLightsOnIds, previous?.CabinLightsOnIds, source.CabinLightsOnIds, shell);
        WeaponStartedAt = Pick(WeaponStartedAt, previous?.WeaponStartedAt, source.WeaponStartedAt, shell);
        UnlockedJointIds = Pick(UnlockedJointIds, previous?.UnlockedJointIds, source.UnlockedJointIds, shell);
        JointAngle = Pick(JointAngle, previous?.JointAngle, source.JointAngle, shell);
        JointAngularVelocity = Pick(JointAngularVelocity, previous?.JointAngularVelocity, source.JointAngularVelocity, shell);
        JointTargetAngle = Pick(JointTargetAngle, previous?.JointTargetAngle, source.JointTargetAngle, shell);
        DeployableFraction = Pick(DeployableFraction, previous?.DeployableFraction, source.DeployableFraction, shell);
        CargoBayOpenIds = Pick(CargoBayOpenIds, previous?.CargoBayOpenIds, source.CargoBayOpenIds, shell);
        CargoBayFraction = Pick(CargoBayFraction, previous?.CargoBayFraction, source.CargoBayFraction, shell);
        CrewByPart = Pick(CrewByPart, previous?.CrewByPart, source.CrewByPart, shell);
        StoredRocksByPart = Pick(StoredRocksByPart, previous?.StoredRocksByPart, source.StoredRocksByPart, shell);
        InventoryByPart = Pick(InventoryByPart, previous?.InventoryByPart, source.InventoryByPart, shell);
        // The result is always an empty map: keep this one if empty, else share the previous
        // frame's if that is empty, else allocate. Source is not consulted.
        ElectricNetKwByGroup = ElectricNetKwByGroup.Count == 0
            ? ElectricNetKwByGroup : previous != null && previous.ElectricNetKwByGroup.Count == 0
            ? previous.ElectricNetKwByGroup : new VersionedDictionary<string, double>();
        // Same rule as ElectricNetKwByGroup: a frame always ends with an empty set here.
        DiggingDrillIds = DiggingDrillIds.Count == 0 ? DiggingDrillIds
            : previous != null && previous.DiggingDrillIds.Count == 0
            ? previous.DiggingDrillIds : new VersionedSet<string>();

        // Runtime-only maps start empty in the frame: an empty map is kept
        // or shared with the previous frame instead of allocating.
        WingControlDeflection = WingControlDeflection.Count == 0 ? WingControlDeflection
            : previous != null && previous.WingControlDeflection.Count == 0
            ? previous.WingControlDeflection : new Dictionary<string, double>();
        GimbalCentreRad = GimbalCentreRad.Count == 0 ? GimbalCentreRad
            : previous != null && previous.GimbalCentreRad.Count == 0
            ? previous.GimbalCentreRad : new Dictionary<string, double>();

        // Plain maps of doubles or strings go through PickEntries, each with its own ownership
        // bit.
        WheelSpinAngle = PickEntries(WheelSpinAngle, previous, previous?.WheelSpinAngle,
            source.WheelSpinAngle, PlainWheelSpin);
        WheelCompression = PickEntries(WheelCompression, previous, previous?.WheelCompression,
            source.WheelCompression, PlainWheelCompression);
        ControlClaimByPart = PickEntries(ControlClaimByPart, previous, previous?.ControlClaimByPart,
            source.ControlClaimByPart, PlainControlClaims);
        BuilderByPart = PickEntries(BuilderByPart, previous, previous?.BuilderByPart,
            source.BuilderByPart, PlainBuilders);
        // previous is only dereferenced in TakePrevious, which Choose returns only when
        // previousEqual is true, and that needs previous to be non-null.
        switch (Choose(
            previous,
            previous != null && SameNodes(previous.ManeuverNodes, source.ManeuverNodes),
            SameNodes(ManeuverNodes, source.ManeuverNodes),
            PlainManeuverNodes))
        {
            case Choice.TakePrevious: ManeuverNodes = previous.ManeuverNodes; break;
            // Refills the list in place. KeepMine has no case because the current list already
            // matches source.
            case Choice.RefillMine: FillNodes(ManeuverNodes, source.ManeuverNodes); break;
            case Choice.New:
                ManeuverNodes = new List<GarleZa.Core.Orbit.ManeuverNode>(source.ManeuverNodes.Count);
                FillNodes(ManeuverNodes, source.ManeuverNodes);
                break;
        }

        // Nozzle lists compare bit for bit per element, so any changed intensity forces a refill
        // or a new map.
        switch (Choose(
            previous,
            previous != null && SameNozzles(previous.RcsNozzleIntensity, source.RcsNozzleIntensity),
            SameNozzles(RcsNozzleIntensity, source.RcsNozzleIntensity),
            PlainRcsNozzles))
        {
            case Choice.TakePrevious: RcsNozzleIntensity = previous.RcsNozzleIntensity; break;
            // reuse true sends this map's own lists to the spare stack before refilling, so
            // existing lists are reused instead of allocated.
            case Choice.RefillMine: FillNozzles(RcsNozzleIntensity, source.RcsNozzleIntensity, reuse: true); break;
            // A new map must not take lists from the old map, which other frames may still share,
            // so reuse is false.
            case Choice.New: RcsNozzleIntensity = new Dictionary<string, List<double>>(source.RcsNozzleIntensity.Count); FillNozzles(RcsNozzleIntensity, source.RcsNozzleIntensity, reuse: false); break;
        }

        // Scorch equality compares Intensity, DirectionSector and Pattern of each entry in order.
        switch (Choose(
            previous,
            previous != null && SameScorch(previous.PartScorch, source.PartScorch),
            SameScorch(PartScorch, source.PartScorch),
            PlainScorch))
        {
            case Choice.TakePrevious:
                PartScorch = previous.PartScorch;
                // The version is taken with the shared map so the count stays tied to the map it
                // describes.
                PartScorchVisualVersion = previous.PartScorchVisualVersion;
                break;
            // RecycleScorchCopy clears, bumps the version and refills, so this frame's version
            // also changes when the refill adds no visible entries.
            case Choice.RefillMine: RecycleScorchCopy(source); break;
            case Choice.New:
                PartScorch = new Dictionary<string, PartScorchState>(source.PartScorch.Count);
                // The new map starts at version 0, and SetPartScorch then counts its visible
                // entries.
                PartScorchVisualVersion = 0;
                foreach (var (partId, scorch) in source.PartScorch) SetPartScorch(partId, scorch);
                break;
        }

        // Counts as equal only when both sides are empty, so any rigging entries are always copied
        // into this frame.
        switch (Choose(
            previous,
            previous != null && previous.ParachuteRigging.Count == 0 && source.ParachuteRigging.Count == 0,
            ParachuteRigging.Count == 0 && source.ParachuteRigging.Count == 0,
            PlainRigging))
        {
            case Choice.TakePrevious: ParachuteRigging = previous.ParachuteRigging; break;
            case Choice.RefillMine:
                ParachuteRigging.Clear();
                foreach (var (partId, rigging) in source.ParachuteRigging) ParachuteRigging.Add(partId, rigging);
                break;
            case Choice.New:
                ParachuteRigging = new Dictionary<string, ParachuteRigging>(source.ParachuteRigging.Count);
                foreach (var (partId, rigging) in source.ParachuteRigging) ParachuteRigging.Add(partId, rigging);
                break;
        }

        // As with rigging, only two empty lists count as equal, so shots are always copied when
        // present.
        switch (Choose(
            previous,
            previous != null && previous.WeaponShots.Count == 0 && source.WeaponShots.Count == 0,
            WeaponShots.Count == 0 && source.WeaponShots.Count == 0,
            PlainWeaponShots))
        {
            case Choice.TakePrevious: WeaponShots = previous.WeaponShots; break;
            case Choice.RefillMine:
                WeaponShots.Clear();
                WeaponShots.AddRange(source.WeaponShots);
                break;
            case Choice.New:
                WeaponShots = new List<WeaponShot>(source.WeaponShots);
                break;
        }

        // Anchors compare field by field in SameAnchors, including the optional owner part point.
        switch (Choose(
            previous,
            previous != null && SameAnchors(previous.GrabberAnchors, source.GrabberAnchors),
            SameAnchors(GrabberAnchors, source.GrabberAnchors),
            PlainGrabberAnchors))
        {
            case Choice.TakePrevious: GrabberAnchors = previous.GrabberAnchors; break;
            case Choice.RefillMine:
                GrabberAnchors.Clear();
                // Stores the Snapshot() of each source anchor, not the anchor object itself.
                foreach (var (partId, anchor) in source.GrabberAnchors) GrabberAnchors.Add(partId, anchor.Snapshot());
                break;
            case Choice.New:
                GrabberAnchors = new Dictionary<string, GrabberAnchor>(source.GrabberAnchors.Count);
                foreach (var (partId, anchor) in source.GrabberAnchors) GrabberAnchors.Add(partId, anchor.Snapshot());
                break;
        }
    }

    /// <summary>
    /// Outcome of Choose for one plain collection.
    /// </summary>
    private enum Choice
    {
        TakePrevious,
        KeepMine,
        RefillMine,
        New,
    }

    /// <summary>
    /// bit names the collection in _rewindOwnedPlain. Example: a shell starts with 0; for
    /// PlainScorch (64) with no match, bit 64 is clear, so it is set and New is returned; a later
    /// mismatch in this frame finds the bit set and returns RefillMine.
    /// </summary>
    private Choice Choose(
        VesselState previous,
        bool previousEqual,
        bool mineEqual,
        int bit)
    {
        // Sharing the previous frame's copy wins and releases both frames'
        // ownership of it; otherwise keep a matching copy, refill an owned
        // one, or take ownership of a new one.
        if (previousEqual)
        {
            // Clearing the bit on both frames means neither one refills the shared collection in
            // place from then on.
            previous._rewindOwnedPlain &= ~bit;
            _rewindOwnedPlain &= ~bit;
            return Choice.TakePrevious;
        }

        if (mineEqual)
            return Choice.KeepMine;
        // Only a collection this frame allocated itself may be cleared and refilled.
        if ((_rewindOwnedPlain & bit) != 0)
            return Choice.RefillMine;
        // A state not built as a shell starts with all bits set (-1), so it refills in place
        // rather than allocating.
        _rewindOwnedPlain |= bit;
        return Choice.New;
    }

    /// <summary>
    /// Chooses, refills or copies one plain string-to-double map and returns the instance the
    /// caller should store.
    /// </summary>
    private Dictionary<string, double> PickEntries(
        Dictionary<string, double> mine,
        VesselState previous,
        Dictionary<string, double> previousCopy,
        Dictionary<string, double> source,
        int bit)
    {
        switch (Choose(previous, previousCopy != null && SameEntries(previousCopy, source), SameEntries(mine, source), bit))
        {
            case Choice.TakePrevious: return previousCopy;
            case Choice.KeepMine: return mine;
            case Choice.RefillMine:
                mine.Clear();
                foreach (var (key, value) in source) mine.Add(key, value);
                return mine;
            // Reached only for Choice.New; copying in source order keeps SameEntries' in-step walk
            // valid on the next frame.
            default:
                var copy = new Dictionary<string, double>(source.Count);
                foreach (var (key, value) in source) copy.Add(key, value);
                return copy;
        }
    }

    /// <summary>
    /// Same as the double overload, for string-to-string maps.
    /// </summary>
    private Dictionary<string, string> PickEntries(
        Dictionary<string, string> mine,
        VesselState previous,
        Dictionary<string, string> previousCopy,
        Dictionary<string, string> source,
        int bit)
    {
        switch (Choose(previous, previousCopy != null && SameEntries(previousCopy, source), SameEntries(mine, source), bit))
        {
            case Choice.TakePrevious: return previousCopy;
            case Choice.KeepMine: return mine;
            case Choice.RefillMine:
                mine.Clear();
                foreach (var (key, value) in source) mine.Add(key, value);
                return mine;
            default:
                var copy = new Dictionary<string, string>(source.Count);
                foreach (var (key, value) in source) copy.Add(key, value);
                return copy;
        }
    }

    /// <summary>
    /// Clears the list and adds a field-by-field copy of each source node from CopyNode, in source
    /// order.
    /// </summary>
    private static void FillNodes(List<GarleZa.Core.Orbit.ManeuverNode> nodes,
                                  List<GarleZa.Core.Orbit.ManeuverNode> source)
    {
        nodes.Clear();
        foreach (var node in source)
            nodes.Add(CopyNode(node));
    }

    /// <summary>
    /// Rebuilds the nozzle map from source in source order. With reuse, the old lists are cleared
    /// and recycled through the thread-static spare stack.
    /// </summary>
    private static void FillNozzles(
        Dictionary<string, List<double>> nozzles,
        Dictionary<string, List<double>> source,
        bool reuse)
    {
        // spare stays null when reuse is off or the map is empty, and then every list is newly
        // allocated.
        Stack<List<double>> spare = null;
        if (reuse && nozzles.Count > 0)
        {
            // Created lazily per thread because the field is ThreadStatic and starts null on each
            // thread.
            spare = _spareNozzleLists ?? (_spareNozzleLists = new Stack<List<double>>());
            foreach (var (_, nozzle) in nozzles)
            {
                nozzle.Clear();
                spare.Push(nozzle);
            }
        }
        // The old lists were pushed before this clear, so clearing the map does not lose them.
        nozzles.Clear();
        foreach (var (partId, nozzle) in source)
        {
            List<double> values;
            // A popped list was cleared when pushed, so AddRange leaves it with exactly the source
            // values.
            if (spare != null && spare.Count > 0)
            {
                values = spare.Pop();
                values.AddRange(nozzle);
            }
            else
                values = new List<double>(nozzle);
            nozzles.Add(partId, values);
        }
        // Drops leftover lists when source has fewer entries than the old map, so the stack does
        // not keep them for later calls.
        spare?.Clear();
    }

    // Reuse a rewind copy that already matches source (the previous
    // frame's first, then this frame's own), else refill an exclusive
    // one, else make a new copy; then move the rewind hold to the pick.
    private static VersionedDictionary<TKey, TValue> Pick<TKey, TValue>(
        VersionedDictionary<TKey, TValue> mine,
        VersionedDictionary<TKey, TValue> previous,
        VersionedDictionary<TKey, TValue> source,
        bool shell)
    {
        // Tries the previous frame's copy first so frames share collections. The third branch
        // refills mine only when it is exclusive and not the previous frame's instance.
        VersionedDictionary<TKey, TValue> pick;
        if (previous != null && previous.HoldsRewindCopyOf(source)) pick = previous;
        else if (!shell && mine.HoldsRewindCopyOf(source)) pick = mine;
        else if (!shell && mine.RewindExclusive && !ReferenceEquals(mine, previous))
        {
            mine.RefillRewindCopy(source);
            pick = mine;
        }
        else
        {
            // Nothing reusable matched, so a new copy of source is made.
            pick = VersionedDictionary<TKey, TValue>.RewindCopyOf(source);
        }

        // A pick other than mine takes a hold, and mine gives up its hold unless this is a shell,
        // where mine belongs to the cloned state. Keeping mine calls CountConstructingHolder
        // instead.
        if (shell || !ReferenceEquals(pick, mine))
        {
            pick.AcquireRewindHold();
            if (!shell) mine.ReleaseRewindHold();
        }
        else mine.CountConstructingHolder();
        return pick;
    }
    /// <summary>
    /// Same selection and hold transfer as the dictionary overload, for versioned sets.
    /// </summary>
    private static VersionedSet<T> Pick<T>(VersionedSet<T> mine, VersionedSet<T> previous, VersionedSet<T> source, bool shell)
    {
        VersionedSet<T> pick;
        if (previous != null && previous.HoldsRewindCopyOf(source)) pick = previous;
        else if (!shell && mine.HoldsRewindCopyOf(source)) pick = mine;
        else if (!shell && mine.RewindExclusive && !ReferenceEquals(mine, previous))
        {
            mine.RefillRewindCopy(source);
            pick = mine;
        }
        else
        {
            pick = VersionedSet<T>.RewindCopyOf(source);
        }

        if (shell || !ReferenceEquals(pick, mine))
        {
            pick.AcquireRewindHold();
            if (!shell) mine.ReleaseRewindHold();
        }
        else mine.CountConstructingHolder();
        return pick;
    }

    /// <summary>
    /// Copies every node field listed here; a field added to ManeuverNode also needs adding here
    /// and in SameNodes.
    /// </summary>
    internal static GarleZa.Core.Orbit.ManeuverNode CopyNode(GarleZa.Core.Orbit.ManeuverNode node) => new()
    {
        Id = node.Id, ExecutionTime = node.ExecutionTime, Prograde = node.Prograde,
        Normal = node.Normal, PrimaryBodyId = node.PrimaryBodyId,
        PositionAtNode = node.PositionAtNode, VelocityAtNode = node.VelocityAtNode,
        Repeats = node.Repeats, RepeatPeriod = node.RepeatPeriod,
    };

    /// <summary>
    /// Returns true only when both maps have the same keys and bit-identical values in the same
    /// enumeration order; equal contents in a different order count as different.
    /// </summary>
    internal static bool SameEntries(Dictionary<string, double> copy, Dictionary<string, double> source)
    {
        if (copy.Count != source.Count) return false;
        // Two empty maps are equal without walking either.
        if (copy.Count == 0) return true;

        // These runtime maps are rebuilt in source order, so both are
        // walked in step.
        var it = copy.GetEnumerator();
        foreach (var (key, value) in source)
        {
            // Counts already match, so MoveNext always has an element here.
            it.MoveNext();
            var same = it.Current;
            if (!string.Equals(same.Key, key, System.StringComparison.Ordinal) ||
                System.BitConverter.DoubleToInt64Bits(same.Value) !=
                System.BitConverter.DoubleToInt64Bits(value)) return false;
        }
        return true;
    }

    /// <summary>
    /// String overload of SameEntries; keys and values compare ordinally, in enumeration order.
    /// </summary>
    internal static bool SameEntries(Dictionary<string, string> copy, Dictionary<string, string> source)
    {
        if (copy.Count != source.Count) return false;
        if (copy.Count == 0) return true;

        var it = copy.GetEnumerator();
        foreach (var (key, value) in source)
        {
            it.MoveNext();
            var same = it.Current;
            if (!string.Equals(same.Key, key, System.StringComparison.Ordinal) ||
                !string.Equals(same.Value, value, System.StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares node by node at the same index, so a reordered list counts as different.
    /// </summary>
    internal static bool SameNodes(List<GarleZa.Core.Orbit.ManeuverNode> copy,
                                   List<GarleZa.Core.Orbit.ManeuverNode> source)
    {
        if (copy.Count != source.Count) return false;
        for (var i = 0; i < source.Count; i++)
        {
            var a = copy[i];
            var b = source[i];
            if (a.Id != b.Id || !Same(a.ExecutionTime, b.ExecutionTime) ||
                !Same(a.Prograde, b.Prograde) || !Same(a.Normal, b.Normal) ||
                !string.Equals(a.PrimaryBodyId, b.PrimaryBodyId,
                    System.StringComparison.Ordinal) ||
                !Same(a.PositionAtNode.X, b.PositionAtNode.X) ||
                !Same(a.PositionAtNode.Y, b.PositionAtNode.Y) ||
                !Same(a.VelocityAtNode.X, b.VelocityAtNode.X) ||
                !Same(a.VelocityAtNode.Y, b.VelocityAtNode.Y) ||
                a.Repeats != b.Repeats || !Same(a.RepeatPeriod, b.RepeatPeriod))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Equal only when keys match in order and each list has the same length and bit-identical
    /// elements.
    /// </summary>
    private static bool SameNozzles(Dictionary<string, List<double>> copy,
        Dictionary<string, List<double>> source)
    {
        if (copy.Count != source.Count) return false;
        if (copy.Count == 0) return true;
        var it = copy.GetEnumerator();
        foreach (var (key, list) in source)
        {
            it.MoveNext();
            var same = it.Current;
            if (!string.Equals(same.Key, key, System.StringComparison.Ordinal) ||
                same.Value.Count != list.Count) return false;
            for (var i = 0; i < list.Count; i++)
                if (!Same(same.Value[i], list[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares Intensity bit for bit rather than the visual step, so any intensity change makes
    /// the maps differ.
    /// </summary>
    private static bool SameScorch(Dictionary<string, PartScorchState> copy,
        Dictionary<string, PartScorchState> source)
    {
        if (copy.Count != source.Count) return false;
        if (copy.Count == 0) return true;
        var it = copy.GetEnumerator();
        foreach (var (key, scorch) in source)
        {
            it.MoveNext();
            var same = it.Current;
            if (!string.Equals(same.Key, key, System.StringComparison.Ordinal) ||
                !Same(same.Value.Intensity, scorch.Intensity) ||
                same.Value.DirectionSector != scorch.DirectionSector ||
                same.Value.Pattern != scorch.Pattern) return false;
        }
        return true;
    }

    /// <summary>
    /// Compares every anchor field in enumeration order; a present and an absent
    /// OwnerPartLocalPoint differ, and two present ones compare by value.
    /// </summary>
    private static bool SameAnchors(Dictionary<string, GrabberAnchor> copy,
        Dictionary<string, GrabberAnchor> source)
    {
        if (copy.Count != source.Count) return false;
        if (copy.Count == 0) return true;
        var it = copy.GetEnumerator();
        foreach (var (key, anchor) in source)
        {
            it.MoveNext();
            var same = it.Current;
            if (!string.Equals(same.Key, key, System.StringComparison.Ordinal) ||
                same.Value.Kind != anchor.Kind ||
                !string.Equals(same.Value.PartInstanceId, anchor.PartInstanceId, System.StringComparison.Ordinal) ||
                (same.Value.OwnerPartLocalPoint.HasValue != anchor.OwnerPartLocalPoint.HasValue) ||
                (same.Value.OwnerPartLocalPoint.HasValue &&
                    !Same(same.Value.OwnerPartLocalPoint.GetValueOrDefault(), anchor.OwnerPartLocalPoint.Value)) ||
                !Same(same.Value.OwnerLocalPoint, anchor.OwnerLocalPoint) ||
                !string.Equals(same.Value.BodyId, anchor.BodyId, System.StringComparison.Ordinal) ||
                !Same(same.Value.SurfaceAngle, anchor.SurfaceAngle) ||
                !Same(same.Value.SurfaceRadius, anchor.SurfaceRadius) ||
                !string.Equals(same.Value.TargetVesselId, anchor.TargetVesselId, System.StringComparison.Ordinal) ||
                !Same(same.Value.TargetLocalPoint, anchor.TargetLocalPoint) ||
                !Same(same.Value.OwnerMinusTargetAngle, anchor.OwnerMinusTargetAngle)) return false;
        }
        return true;
    }

    /// <summary>
    /// Component-wise bitwise comparison of both coordinates.
    /// </summary>
    private static bool Same(Vec2D a, Vec2D b) => Same(a.X, b.X) && Same(a.Y, b.Y);
    /// <summary>
    /// Bitwise equality: NaN equals an identical NaN, but 0.0 and -0.0 differ, because their bit
    /// patterns are 0 and long.MinValue.
    /// </summary>
    private static bool Same(double x, double y) =>
        System.BitConverter.DoubleToInt64Bits(x) == System.BitConverter.DoubleToInt64Bits(y);
}
