using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// One vessel's full persisted state. Collection-valued side tables are created empty on first
/// read, so a save that lacks them restores as "nothing engaged".
/// </summary>
public sealed class VesselSnapshot
{
    /// <summary>
    /// Each backing field stays null until its property is first read or set. The getter then
    /// stores a new empty collection, so changes made through the property persist, and a save that
    /// omits the field or writes null never hands null to callers.
    /// </summary>
    private List<string>? _launchLineageIds;
    private List<FlightLogLineSnapshot>? _flightLog;
    private Dictionary<string, double>? _parachuteDeployedAt;
    private Dictionary<string, ParachuteRigging>? _parachuteRigging;
    private List<string>? _disabledEngineIds;
    private List<string>? _litSolidIds;
    private List<string>? _disabledWheelIds;
    private List<string>? _disabledControlSurfaceIds;
    private List<string>? _activeDrillIds;
    private List<string>? _pistonOutIds;
    private Dictionary<string, double>? _partTemperatureK;
    private Dictionary<string, PartScorchState>? _partScorch;
    private Dictionary<string, double>? _deployableFraction;
    private Dictionary<string, double>? _cargoBayFraction;
    private List<GrabberAnchorSnapshot>? _grabberAnchors;
    private List<string>? _unlockedJointIds;
    private Dictionary<string, double>? _jointAngle;
    private Dictionary<string, double>? _jointAngularVelocity;
    private Dictionary<string, double>? _jointTargetAngle;
    private Dictionary<string, double>? _gimbalCentreRad;
    private List<ManeuverNode>? _maneuverNodes;

    /// <summary>The vessel id (guid string).</summary>
    public required string Id { get; init; }
    /// <summary>The star system the vessel belongs to.</summary>
    public string StarSystemId { get; init; } = "sol";
    public double? TimelineTime { get; init; }
    /// <summary>Stable presentation/lineage ids below the live vessel instance id.</summary>
    public string Name { get; init; } = "";
    public List<string> LaunchLineageIds { get => _launchLineageIds ??= []; init => _launchLineageIds = value; }
    public string? FormationId { get; init; }
    public string? MapIcon { get; init; }
    public uint? MapColorArgb { get; init; }
    /// <summary>The vessel's frame-of-reference (gravitating) body id.</summary>
    public required string PrimaryBodyId { get; init; }
    /// <summary>World position in metres from the primary.</summary>
    public required Vec2D Position { get; init; }
    /// <summary>The residual below the fixed-point position grain. Default zero.</summary>
    public Vec2D PositionRemainder { get; init; }
    /// <summary>Inertial linear velocity.</summary>
    public required Vec2D Velocity { get; init; }
    /// <summary>Body angle, radians.</summary>
    public required double Angle { get; init; }
    /// <summary>Angular rate, rad/s.</summary>
    public required double AngularVelocity { get; init; }
    /// <summary>Engine on flag.</summary>
    public required bool EngineOn { get; init; }
    /// <summary>Throttle position 0..1.</summary>
    public required double Throttle { get; init; }
    /// <summary>RCS enabled flag.</summary>
    public required bool RcsEnabled { get; init; }
    /// <summary>SAS enabled flag. Default false for older saves.</summary>
    public bool SasEnabled { get; init; }
    /// <summary>Last SAS heading-hold target.</summary>
    public double? SasTargetAngle { get; init; }
    /// <summary>Learned per-vessel pitch-trim bias.</summary>
    public double SasCalibration { get; init; }
    /// <summary>Learned altitude at which pitch-trim is fully engaged.</summary>
    public double SasAscentAltitudeMetres { get; init; }
    // The launch lift-grace state.
    public double LiftGraceSeconds { get; init; }
    public double LiftGraceImpactMps { get; init; }
    /// <summary>Ordered recent flight-log entries.</summary>
    public List<FlightLogLineSnapshot> FlightLog { get => _flightLog ??= []; init => _flightLog = value; }
    /// <summary>Whether the vessel's flight has been actuated. Defaults to <see langword="false"/>
    /// for saves from before this field existed.</summary>
    public bool HasFlown { get; init; }
    /// <summary>The vessel beacon's fields, carried verbatim.</summary>
    public VesselBeacon Beacon { get; init; }
    /// <summary>The part-geometry "kind" identifier.</summary>
    public required string Kind { get; init; }
    /// <summary>The vessel's blueprint.</summary>
    public required GridBlueprint Blueprint { get; init; }
    /// <summary>Flight program, its warning, and its armed flag.</summary>
    public FlightProgram? FlightProgram { get; init; }
    public string? FlightProgramWarning { get; init; }
    /// <summary>
    /// Defaults to true, unlike the other flags here, so a save lacking this field restores with
    /// the program armed.
    /// </summary>
    public bool FlightProgramArmed { get; init; } = true;
    /// <summary>The part-graph serialisation: chunk ownership plus bonds.</summary>
    public SavedStructure? Structure { get; init; }
    /// <summary>PartInstance id → kg fill level. Empty for an unfuelled vessel.</summary>
    public required Dictionary<string, double> TankFuelKg { get; init; }
    /// <summary>Per-canopy deploy time, keyed by part-instance id.</summary>
    public Dictionary<string, double> ParachuteDeployedAt { get => _parachuteDeployedAt ??= []; init => _parachuteDeployedAt = value; }
    /// <summary>Per-canopy rigging.</summary>
    public Dictionary<string, ParachuteRigging> ParachuteRigging { get => _parachuteRigging ??= []; init => _parachuteRigging = value; }
    /// <summary>True when <see cref="DisabledEngineIds"/> was saved deliberately, so an empty list
    /// can be told apart from a save that never carried the field.</summary>
    public bool DisabledEngineIdsPresent { get; init; }
    /// <summary>
    /// Never null on read, so an absent field and a saved empty list look the same here; check
    /// DisabledEngineIdsPresent to tell them apart.
    /// </summary>
    public List<string> DisabledEngineIds { get => _disabledEngineIds ??= []; init => _disabledEngineIds = value; }
    /// <summary>Solid motors that have been lit.</summary>
    public List<string> LitSolidIds { get => _litSolidIds ??= []; init => _litSolidIds = value; }
    /// <summary>Wheel on-off.</summary>
    public bool DisabledWheelIdsPresent { get; init; }
    /// <summary>
    /// Same pairing as the engine list: DisabledWheelIdsPresent is the only way to tell a
    /// deliberately empty list from an absent one.
    /// </summary>
    public List<string> DisabledWheelIds { get => _disabledWheelIds ??= []; init => _disabledWheelIds = value; }
    /// <summary>Control-surface on-off.</summary>
    public bool DisabledControlSurfaceIdsPresent { get; init; }
    /// <summary>
    /// Read DisabledControlSurfaceIdsPresent alongside this list; the lazy getter hides whether the
    /// field was ever saved.
    /// </summary>
    public List<string> DisabledControlSurfaceIds { get => _disabledControlSurfaceIds ??= []; init => _disabledControlSurfaceIds = value; }
    /// <summary>
    /// Drill and piston lists have no presence flag, so absent and empty both restore as nothing
    /// engaged.
    /// </summary>
    public List<string> ActiveDrillIds { get => _activeDrillIds ??= []; init => _activeDrillIds = value; }
    public List<string> PistonOutIds { get => _pistonOutIds ??= []; init => _pistonOutIds = value; }
    /// <summary>
    /// These crew, control and builder maps are plain nullable properties with no lazy default; an
    /// absent field stays null and callers must check for it.
    /// </summary>
    public Dictionary<string, List<CrewMemberSnapshot>>? CrewByPart { get; init; }
    public Dictionary<string, string>? ControlClaimByPart { get; init; }
    public Dictionary<string, string>? BuilderByPart { get; init; }
    /// <summary>The on-foot astronaut stored on this vessel, if any.</summary>
    public AstronautSnapshot? Astronaut { get; init; }
    /// <summary>Last reported enclosed-crew health.</summary>
    public double? CrewHealth { get; init; }
    /// <summary>Stored rocks, keyed by host part-instance id.</summary>
    public Dictionary<string, List<RockSample>>? StoredRocksByPart { get; init; }
    /// <summary>
    /// Stays null when absent, unlike the lazily created collections.
    /// </summary>
    public Dictionary<string, List<InventoryItem>>? StoredItemsByPart { get; init; }
    /// <summary>Stored charge (kWh); <see cref="BatteryChargeKwh"/> carries the per-battery
    /// charge keyed by part-instance id, including <c>0</c> entries.</summary>
    public double? ChargeKwh { get; init; }
    public Dictionary<string, double>? BatteryChargeKwh { get; init; }
    /// <summary>
    /// These lists stay null rather than empty when absent, so null and empty remain
    /// distinguishable.
    /// </summary>
    public List<string>? IsolatedBatteryIds { get; init; }
    public List<string>? GeneratorOffIds { get; init; }
    /// <summary>Per-part thermal state and scorch colour.</summary>
    public Dictionary<string, double> PartTemperatureK { get => _partTemperatureK ??= []; init => _partTemperatureK = value; }
    /// <summary>
    /// Created empty on first read, like the temperature map, so a part with no entry simply has no
    /// scorch recorded.
    /// </summary>
    public Dictionary<string, PartScorchState> PartScorch { get => _partScorch ??= []; init => _partScorch = value; }
    public bool AtmosphericEntryHeatingActive { get; init; }
    /// <summary>
    /// Nullable, like the cargo-bay and cabin-light lists, while the matching fraction maps are
    /// created empty on read.
    /// </summary>
    public List<string>? DeployedDeployableIds { get; init; }
    public Dictionary<string, double> DeployableFraction { get => _deployableFraction ??= []; init => _deployableFraction = value; }
    public List<string>? CargoBayOpenIds { get; init; }
    public List<string>? CabinLightsOnIds { get; init; }
    /// <summary>Charge-seconds already served per charging weapon.</summary>
    public Dictionary<string, double>? WeaponStartedAt { get; init; }
    public Dictionary<string, double> CargoBayFraction { get => _cargoBayFraction ??= []; init => _cargoBayFraction = value; }
    /// <summary>
    /// Kept as a raw JSON object, so this type fixes none of its shape; null when the save carries
    /// none.
    /// </summary>
    public JsonObject? Autopilot { get; init; }
    public List<GrabberAnchorSnapshot> GrabberAnchors { get => _grabberAnchors ??= []; init => _grabberAnchors = value; }
    public List<string> UnlockedJointIds { get => _unlockedJointIds ??= []; init => _unlockedJointIds = value; }
    public string? ActiveJointId { get; init; }
    /// <summary>
    /// The joint and gimbal maps are keyed by id and created empty on first read; an id missing
    /// from a map has no saved value for that quantity.
    /// </summary>
    public Dictionary<string, double> JointAngle { get => _jointAngle ??= []; init => _jointAngle = value; }
    public Dictionary<string, double> JointAngularVelocity { get => _jointAngularVelocity ??= []; init => _jointAngularVelocity = value; }
    public Dictionary<string, double> JointTargetAngle { get => _jointTargetAngle ??= []; init => _jointTargetAngle = value; }
    public Dictionary<string, double> GimbalCentreRad { get => _gimbalCentreRad ??= []; init => _gimbalCentreRad = value; }
    /// <summary>The orbital-planner node chain, oldest first. Saves without it read as an empty list.</summary>
    public List<ManeuverNode> ManeuverNodes { get => _maneuverNodes ??= []; init => _maneuverNodes = value; }
    /// <summary>Staging definition.</summary>
    public List<StageSpec>? Stages { get; init; }
    /// <summary>Whether <see cref="Sleeping"/> came from persisted state.</summary>
    public bool RestHeld { get; init; }
    /// <summary>
    /// These flags default to false when absent from a save.
    /// </summary>
    public bool ContactPersistent { get; init; }
    public bool HazardAlertsMuted { get; init; }
    public bool Abandoned { get; init; }

    // ---- Parachute state, keyed by part-instance id.
    public required Dictionary<string, string> ParachuteState { get; init; }

    // ---- Snapshot-meta ------------------------------------------------------------------------
    /// <summary>True when the vessel is at rest on a celestial body.</summary>
    public bool Sleeping { get; init; }

    /// <summary>
    /// Defaults to a shared empty array rather than null, so an absent field reads as empty. That
    /// default is fixed-size, so assign a new list instead of casting and adding to it.
    /// </summary>
    public IReadOnlyList<string> UnlockedBy { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Same empty-array default as UnlockedBy.
    /// </summary>
    public IReadOnlyList<string> CommClosedBy { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// The part-graph extension of a <see cref="VesselSnapshot"/> — chunk ownership rows
/// (one list of part-instance ids per chunk) plus a flat bond list.
/// </summary>
public sealed class SavedStructure
{
    /// <summary>Chunk-ownership rows, one inner list per chunk, in order.</summary>
    public required List<List<string>> ChunkPartIds { get; init; }
    /// <summary>Bond list, in order.</summary>
    public required List<SavedBond> Bonds { get; init; }
}

/// <summary>
/// One graph edge: the <c>Kind</c> tag plus the parent + child part-instance ids and the
/// few attributes a bond might carry.
/// </summary>
public sealed class SavedBond
{
    /// <summary>Bond tag.</summary>
    public required string Kind { get; init; }
    /// <summary>Parent (A-side) part-instance id.</summary>
    public required string ParentPartId { get; init; }
    /// <summary>Child (B-side) part-instance id.</summary>
    public required string ChildPartId { get; init; }
    // Per-face tags (-1 = no face on that side).
    public int ParentFaceDir { get; init; } = -1;
    /// <summary>
    /// Also defaults to -1, so a bond saved without face data reads as having no face on either
    /// side.
    /// </summary>
    public int ChildFaceDir { get; init; } = -1;

    // --- Per-kind attributes. ---
    /// <summary>Joint reference angle (rad).</summary>
    public double RestAngle { get; init; }
    /// <summary>Pivot anchor on the parent body in parent-local metres.</summary>
    public double PivotParentX { get; init; }
    public double PivotParentY { get; init; }
    /// <summary>Pivot anchor on the child body in child-local metres.</summary>
    public double PivotChildX { get; init; }
    public double PivotChildY { get; init; }
    /// <summary>Slide-axis unit vector in parent-local metres.</summary>
    public double AxisX { get; init; }
    public double AxisY { get; init; }
    /// <summary>True once the bond has been clipped. Defaults false.</summary>
    public bool Clipped { get; init; }
}

/// <summary>One compact incident row for the world Incidents list.</summary>
public sealed class WorldIncidentSnapshot
{
    public required string Id { get; init; }
    public required double EvalTime { get; init; }
    public required string VesselName { get; init; }
    public required string Kind { get; init; }
    /// <summary>
    /// Optional; both body fields stay null when the save omits them.
    /// </summary>
    public string? BodyId { get; init; }
    public string? BodyName { get; init; }
}

/// <summary>Crew-member reference.</summary>
public sealed class CrewMemberSnapshot
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>True while this crew member's suit is punctured by a sidearm. Absent in
    /// older saves, which restore as a healthy suit.</summary>
    public bool SidearmDamage { get; init; }
    /// <summary>
    /// Optional; null when the save omits it.
    /// </summary>
    public string? Species { get; init; }
}

/// <summary>The on-foot astronaut's persisted state.</summary>
public sealed class AstronautSnapshot
{
    public required string CrewMemberId { get; init; }
    /// <summary>Seconds of on-foot oxygen remaining.</summary>
    public required double OxygenSeconds { get; init; }
    /// <summary>True once the astronaut has been lost.</summary>
    public bool IsDead { get; init; }
    /// <summary>The rock the astronaut is holding. <c>null</c> = hands empty.</summary>
    public RockSample? HeldRock { get; init; }

    /// <summary>The astronaut has the sidearm in hand. Absent in older saves → undrawn.</summary>
    public bool SidearmDrawn { get; init; }

    /// <summary>Whether the astronaut is clipped to a ladder, and which vessel and part hold it.
    /// Absent in older saves, which restore free-floating.</summary>
    public bool Clipped { get; init; }
    /// <summary>
    /// Both ladder ids are nullable and stay null when absent.
    /// </summary>
    public string? LadderVesselId { get; init; }
    public string? LadderPartId { get; init; }
}

/// <summary>One saved flight-log line.</summary>
public sealed class FlightLogLineSnapshot
{
    public required double T { get; init; }
    public required int Category { get; init; }
    public required string Text { get; init; }
}

/// <summary>One persisted grab point.</summary>
public sealed class GrabberAnchorSnapshot
{
    public required string PartInstanceId { get; init; }
    public required string Kind { get; init; }
    /// <summary>
    /// Optional, unlike OwnerLocalPoint below, which every anchor must carry.
    /// </summary>
    public GarleZa.Core.Maths.Vec2D? OwnerPartLocalPoint { get; init; }
    public required GarleZa.Core.Maths.Vec2D OwnerLocalPoint { get; init; }
    /// <summary>
    /// BodyId and TargetVesselId are nullable. The angle, radius, target point and angle offset
    /// default to zero when absent.
    /// </summary>
    public string? BodyId { get; init; }
    public double SurfaceAngle { get; init; }
    public double SurfaceRadius { get; init; }
    public string? TargetVesselId { get; init; }
    public GarleZa.Core.Maths.Vec2D TargetLocalPoint { get; init; }
    public double OwnerMinusTargetAngle { get; init; }
}
