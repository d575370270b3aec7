using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

public sealed class GridPart
{
    /// <summary>Explosive yield bounds (kt TNT).</summary>
    public const double BombYieldMinKt = 1e-06;
    public const double BombYieldMaxKt = 50_000.0;
    public const double BombYieldDefaultKt = 15.0;

    /// <summary>Fixed ballast mass bounds (kg).</summary>
    public const double BallastMassMinKg = 1.0;
    public const double BallastMassMaxKg = 1e9;

    /// <summary>Per-part separation push strength (0 = no push .. 500). Scales this part's own separation impulse.</summary>
    public const double SeparationImpulseScaleMin = 0.0;
    /// <summary>
    /// A value of 0 removes this part's push, and the default of 1 leaves its separation impulse
    /// unscaled.
    /// </summary>
    public const double SeparationImpulseScaleMax = 500.0;
    /// <summary>Coupler fairing separation push ceiling.</summary>
    public const double FairingSeparationImpulseScaleMax = 2.0;

    /// <summary>Winch gear reduction: 1 = catalog default.</summary>
    public const double WinchGearDefault = 1.0;
    /// <summary>
    /// The minimum equals the default, so the catalog gear is the lowest setting and only higher
    /// reductions are allowed.
    /// </summary>
    public const double WinchGearMin = 1.0;
    public const double WinchGearMax = 100.0;
    /// <summary>Winch motor power multiplier: 1 = catalog default.</summary>
    public const double WinchPowerDefault = 1.0;
    /// <summary>
    /// As with the gear, the catalog power is the floor, and the multiplier can only rise, up to
    /// ten times.
    /// </summary>
    public const double WinchPowerMin = 1.0;
    public const double WinchPowerMax = 10.0;

    /// <summary>Default hinge rotor speed (rad/s).</summary>
    public const double HingeSpeedDefaultRadPerSec = 0.6;
    public const double HingeSpeedMinRadPerSec = 1.7453292519943294e-06;
    /// <summary>
    /// This bound of π is twice the slider ceiling of π/2, so a speed beyond the slider's range
    /// still fits within the bounds.
    /// </summary>
    public const double HingeSpeedMaxRadPerSec = System.Math.PI;
    /// <summary>Max hinge limit angle (rad).</summary>
    public const double HingeLimitMaxRad = System.Math.PI;

    /// <summary>The hinge-speed slider's ceiling (rad/s).</summary>
    public const double HingeSpeedSliderMaxRadPerSec = System.Math.PI / 2;

    /// <summary>Canopies per deployment system.</summary>
    public const int ParachuteCanopyCountMin = 1;
    public const int ParachuteCanopyCountMax = 4;

    /// <summary>Wheel suspension spring strength multiplier bounds: 1 = catalog default.</summary>
    public const double WheelSuspensionScaleMin = 0.25;
    public const double WheelSuspensionScaleMax = 4.0;

    /// <summary>Per-wheel drive torque multiplier bounds: 1 = catalog default, 0 = no drive.</summary>
    public const double WheelTorqueScaleMin = 0.0;
    public const double WheelTorqueScaleMax = 10.0;

    /// <summary>Default collision group mask.</summary>
    public const byte CollisionGroupsDefault = 1;

    /// <summary>Number of collision groups.</summary>
    public const int CollisionGroupCount = 8;

    /// <summary>Layer clamp magnitude.</summary>
    public const int LayerLimit = 16;

    /// <summary>Crew count value meaning "derive automatically".</summary>
    public const int CrewCountAuto = -1;

    /// <summary>Maximum length of the made-on body id.</summary>
    public const int MaxMadeOnBodyIdLength = 128;

    /// <summary>Min/max tank cells per axis.</summary>
    public const int TankCellMin = 1;
    public const int TankCellMax = 200;

    /// <summary>Free-size minimum (m).</summary>
    public const double FreeSizeMinMetres = 0.05;
    /// <summary>The free-size floor for a part in precise-placement mode (m).</summary>
    public const double PreciseFreeSizeMinMetres = 0.01;

    /// <summary>Balloon fill floor.</summary>
    public const double BalloonFillMin = 0.01;

    /// <summary>Opacity storage precision, decimal places.</summary>
    private const int OpacityDecimals = 3;

    /// <summary>Rounds an opacity to storage precision and clamps it to [0, 1]. Null is default opaque, so only a value below 1 survives.</summary>
    public static double? NormalizeOpacity(double? opacity)
    {
        // A null, NaN or infinite opacity all count as the opaque default.
        if (opacity is not double value || !double.IsFinite(value)) return null;
        // The value is clamped first, then rounded to three places. For example, 1.7 gives 1.0,
        // -0.2 gives 0.0 and 0.4567 gives 0.457.
        double clamped = System.Math.Round(System.Math.Clamp(value, 0.0, 1.0), OpacityDecimals);
        // The comparison happens after rounding, so a value like 0.9996 that rounds to 1.0 is
        // stored as null. This method never returns 1.0, and fully opaque is always null.
        return clamped < 1.0 ? clamped : null;
    }

    /// <summary>
    /// The undock partition matches parts against a broken dock bond's mates by this id.
    /// </summary>
    public string InstanceId { get; init; } = "";
    public string CatalogId { get; init; } = "";

    public GridPart()
    {
    }

    /// <summary>
    /// This copies each member in turn. A property left out here silently takes its initializer in
    /// the copy (TankFillFraction would go back to 1.0), so every new property needs a line. List
    /// members such as CornerOffsetsMetres and Decals are shared with the source, not duplicated.
    /// </summary>
    public GridPart(GridPart source)
    {
        InstanceId = source.InstanceId;
        CatalogId = source.CatalogId;
        VariantId = source.VariantId;
        CompoundRootId = source.CompoundRootId;
        GridX = source.GridX;
        GridY = source.GridY;
        TankFillFraction = source.TankFillFraction;
        Propellant = source.Propellant;
        CustomTankFuel = source.CustomTankFuel;
        Grain = source.Grain;
        RcsDrainEnabled = source.RcsDrainEnabled;
        BatteryFillFraction = source.BatteryFillFraction;
        BombYieldKilotons = source.BombYieldKilotons;
        BombExplodesOnImpact = source.BombExplodesOnImpact;
        WeaponDamage = source.WeaponDamage;
        WeaponColorRgb = source.WeaponColorRgb;
        BallastMassKg = source.BallastMassKg;
        BalloonGas = source.BalloonGas;
        BalloonFillFraction = source.BalloonFillFraction;
        SeparationImpulseScale = source.SeparationImpulseScale;
        SleeveTopWidthMeters = source.SleeveTopWidthMeters;
        SleeveLengthMeters = source.SleeveLengthMeters;
        HotStaging = source.HotStaging;
        CrossfeedOpen = source.CrossfeedOpen;
        PriorityCommand = source.PriorityCommand;
        WinchCableLimitMetres = source.WinchCableLimitMetres;
        WinchGear = source.WinchGear;
        WinchPowerScale = source.WinchPowerScale;
        PistonTravelMetres = source.PistonTravelMetres;
        PistonExtendSpeed = source.PistonExtendSpeed;
        PistonRetractSpeed = source.PistonRetractSpeed;
        PistonDetach = source.PistonDetach;
        PistonHeadReleased = source.PistonHeadReleased;
        HingeTurnsToRad = source.HingeTurnsToRad;
        HingeCcwLimitRad = source.HingeCcwLimitRad;
        HingeCwLimitRad = source.HingeCwLimitRad;
        HingeTurnSpeed = source.HingeTurnSpeed;
        HingeReturnSpeed = source.HingeReturnSpeed;
        HingeFreeSwing = source.HingeFreeSwing;
        EngineEnabled = source.EngineEnabled;
        GimbalEnabled = source.GimbalEnabled;
        GimbalCentreRad = source.GimbalCentreRad;
        EngineMultiplier = source.EngineMultiplier;
        ParachuteCanopyCount = source.ParachuteCanopyCount;
        ParachuteAutoFullDeploy = source.ParachuteAutoFullDeploy;
        DeployedAtSpawn = source.DeployedAtSpawn;
        CabinLightsOn = source.CabinLightsOn;
        BeaconModeCode = source.BeaconModeCode;
        BeaconPeriodSeconds = source.BeaconPeriodSeconds;
        WheelEnabled = source.WheelEnabled;
        GeneratorOff = source.GeneratorOff;
        Opacity = source.Opacity;
        ControlSurfaceEnabled = source.ControlSurfaceEnabled;
        WheelSuspensionScale = source.WheelSuspensionScale;
        WheelTorqueScale = source.WheelTorqueScale;
        WheelStrutLost = source.WheelStrutLost;
        ReactionWheelEnabled = source.ReactionWheelEnabled;
        RcsEnabledAtSpawn = source.RcsEnabledAtSpawn;
        EmergencySolarDeployEnabled = source.EmergencySolarDeployEnabled;
        FairingIsCargoBay = source.FairingIsCargoBay;
        CargoBayHasSingleDoor = source.CargoBayHasSingleDoor;
        CargoBayHasHalfDoor = source.CargoBayHasHalfDoor;
        CargoBayHalfDoorFlipped = source.CargoBayHalfDoorFlipped;
        CargoBayOpenAtSpawn = source.CargoBayOpenAtSpawn;
        FairingWeldsContents = source.FairingWeldsContents;
        FairingKeptFaces = source.FairingKeptFaces;
        FairingStaysTogether = source.FairingStaysTogether;
        FairingSpent = source.FairingSpent;
        CornerOffsetsMetres = source.CornerOffsetsMetres;
        TaperDisabled = source.TaperDisabled;
        DetachedFairingTaper = source.DetachedFairingTaper;
        LockedTankTaper = source.LockedTankTaper;
        ColliderDisabled = source.ColliderDisabled;
        DisconnectedFaces = source.DisconnectedFaces;
        Unbreakable = source.Unbreakable;
        CollisionGroups = source.CollisionGroups;
        OverlapWeld = source.OverlapWeld;
        Layer = source.Layer;
        AboveFairings = source.AboveFairings;
        CrewCount = source.CrewCount;
        CrewSpeciesCodes = source.CrewSpeciesCodes;
        CrewNames = source.CrewNames;
        MissionRole = source.MissionRole;
        SkinId = source.SkinId;
        BaseStyleId = source.BaseStyleId;
        MarkingStyleId = source.MarkingStyleId;
        SurfaceStyleId = source.SurfaceStyleId;
        SurfacePackId = source.SurfacePackId;
        Rotation = source.Rotation;
        Mirrored = source.Mirrored;
        WidthMetres = source.WidthMetres;
        HeightMetres = source.HeightMetres;
        PresetWidthMetres = source.PresetWidthMetres;
        PresetHeightMetres = source.PresetHeightMetres;
        FreeAngleDeg = source.FreeAngleDeg;
        FrameId = source.FrameId;
        Precise = source.Precise;
        OffsetXMetres = source.OffsetXMetres;
        OffsetYMetres = source.OffsetYMetres;
        TintRgb = source.TintRgb;
        Decals = source.Decals;
        MadeOnBodyId = source.MadeOnBodyId;
        MadeOf = source.MadeOf;
    }

    /// <summary>Fill fraction for tank parts: 0 = empty, 1 = full.</summary>
    public double TankFillFraction { get; init; } = 1.0;

    public string? VariantId { get; init; }

    public string? CompoundRootId { get; init; }

    /// <summary>
    /// Grid coordinates count 0.2 m steps, and OriginXMetres and OriginYMetres turn them into
    /// metres.
    /// </summary>
    public long GridX { get; init; }
    public long GridY { get; init; }

    public TankPropellant Propellant { get; init; }
    public SolidGrainProfile Grain { get; init; }

    public bool RcsDrainEnabled { get; init; } = true;

    /// <summary>Battery state of charge (fraction 0..1).</summary>
    public double BatteryFillFraction { get; init; } = 1.0;

    /// <summary>Explosive parts' TNT-equivalent yield in kilotons.</summary>
    public double BombYieldKilotons { get; init; } = BombYieldDefaultKt;

    /// <summary>Explosive parts' impact trigger.</summary>
    public bool BombExplodesOnImpact { get; init; } = true;

    public bool WeaponDamage { get; init; }

    public int? WeaponColorRgb { get; init; }

    /// <summary>Fixed ballast mass (kg).</summary>
    public double? BallastMassKg { get; init; }

    /// <summary>Per-part separation push strength multiplier (see SeparationImpulseScaleMax).</summary>
    public double SeparationImpulseScale { get; init; } = 1.0;

    public double? SleeveTopWidthMeters { get; init; }

    public double? SleeveLengthMeters { get; init; }

    public bool HotStaging { get; init; }

    /// <summary>Whether a crossfeed valve starts open.</summary>
    public bool CrossfeedOpen { get; init; }

    public bool PriorityCommand { get; init; }

    /// <summary>Winch preset: initial cable payout limit (metres).</summary>
    public double? WinchCableLimitMetres { get; init; }

    /// <summary>Per-installation winch gear reduction (see WinchGearDefault).</summary>
    public double WinchGear { get; init; } = WinchGearDefault;

    /// <summary>Per-installation winch motor power multiplier (see WinchPowerDefault).</summary>
    public double WinchPowerScale { get; init; } = WinchPowerDefault;

    /// <summary>Piston preset: travel in metres.</summary>
    public double? PistonTravelMetres { get; init; }

    /// <summary>Piston preset: extend speed m/s.</summary>
    public double? PistonExtendSpeed { get; init; }

    /// <summary>Piston preset: retract speed m/s.</summary>
    public double? PistonRetractSpeed { get; init; }

    public PistonDetachMode PistonDetach { get; init; }

    public bool PistonHeadReleased { get; init; }

    public double? HingeTurnsToRad { get; init; }

    /// <summary>Powered hinge preset: counterclockwise limit (null = the part's default limit).</summary>
    public double? HingeCcwLimitRad { get; init; }

    /// <summary>Powered hinge preset: clockwise limit (null = the part's default limit).</summary>
    public double? HingeCwLimitRad { get; init; }

    public double? HingeTurnSpeed { get; init; }

    public double? HingeReturnSpeed { get; init; }

    public bool EngineEnabled { get; init; } = true;

    public int EngineMultiplier { get; init; } = 1;

    public bool? GimbalEnabled { get; init; }

    public double GimbalCentreRad { get; init; }

    /// <summary>
    /// The default sits at ParachuteCanopyCountMin, one canopy per deployment system.
    /// </summary>
    public int ParachuteCanopyCount { get; init; } = 1;

    public bool ParachuteAutoFullDeploy { get; init; } = true;

    /// <summary>Deploy presets: the part is already deployed at spawn.</summary>
    public bool DeployedAtSpawn { get; init; }

    public bool CabinLightsOn { get; init; }

    public int BeaconModeCode { get; init; }

    public double BeaconPeriodSeconds { get; init; }

    public bool WheelEnabled { get; init; } = true;

    /// <summary>Crew cabin count; CrewCountAuto = derive automatically.</summary>
    public int CrewCount { get; init; } = CrewCountAuto;

    public string CrewSpeciesCodes { get; init; } = "";

    public string CrewNames { get; init; } = "";

    public bool ControlSurfaceEnabled { get; init; } = true;

    /// <summary>Wheel suspension spring strength multiplier (see WheelSuspensionScaleMin/Max).</summary>
    public double WheelSuspensionScale { get; init; } = 1.0;

    /// <summary>Per-wheel drive torque multiplier (see WheelTorqueScaleMin/Max).</summary>
    public double WheelTorqueScale { get; init; } = 1.0;

    public bool WheelStrutLost { get; init; }

    public bool ReactionWheelEnabled { get; init; } = true;

    public bool RcsEnabledAtSpawn { get; init; }

    public bool EmergencySolarDeployEnabled { get; init; } = true;

    public bool FairingIsCargoBay { get; init; }

    public bool CargoBayHasSingleDoor { get; init; }

    public bool CargoBayHasHalfDoor { get; init; }

    public bool CargoBayHalfDoorFlipped { get; init; }

    public bool CargoBayOpenAtSpawn { get; init; }

    public bool FairingWeldsContents { get; init; } = true;

    public FairingKeptFaces FairingKeptFaces { get; init; }

    public bool FairingStaysTogether { get; init; }

    public bool FairingSpent { get; init; }

    public bool TaperDisabled { get; init; }

    public FairingTaperInsets? DetachedFairingTaper { get; init; }

    public TankTaperInsets? LockedTankTaper { get; init; }

    public bool ColliderDisabled { get; init; }

    public PartFaces DisconnectedFaces { get; init; }

    /// <summary>Whether the face toward the given world direction is disconnected, taking rotation and mirroring into account.</summary>
    public bool DisconnectsWorldFace(int worldDir) => DisconnectedFaces != 0
        && DisconnectedFaces.HasLocalDir(PartOrientation.LocalDirOfWorldFace(Rotation, Mirrored, worldDir));

    public bool Unbreakable { get; init; }

    /// <summary>
    /// A byte holds one bit per group, which matches the CollisionGroupCount of 8. The default of 1
    /// sets only the lowest bit.
    /// </summary>
    public byte CollisionGroups { get; init; } = CollisionGroupsDefault;

    /// <summary>Stack-order value for overlapping parts: larger draws on top. Clamped at ±LayerLimit.</summary>
    public int Layer { get; init; }

    public bool AboveFairings { get; init; }

    /// <summary>
    /// The range here is -16 to 16, so 20 becomes 16 and -40 becomes -16.
    /// </summary>
    public static int ClampLayer(int layer) => System.Math.Clamp(layer, -LayerLimit, LayerLimit);

    public string? MissionRole { get; init; }

    public string? MadeOnBodyId { get; init; }

    public MadeOfKinds MadeOf { get; init; }
    public string? SkinId { get; init; }
    public string? BaseStyleId { get; init; }
    public string? MarkingStyleId { get; init; }
    public string? SurfaceStyleId { get; init; }

    /// <summary>A pack of surface styles the part wears; a skin change clears it with the styles.</summary>
    public string? SurfacePackId { get; init; }

    /// <summary>Rotation steps of the part's footprint. Default 0.</summary>
    public int Rotation { get; init; }

    /// <summary>Horizontal mirror. Default false.</summary>
    public bool Mirrored { get; init; }

    /// <summary>Free size (null = default size).</summary>
    public double? WidthMetres { get; init; }

    public double? HeightMetres { get; init; }

    public double? PresetWidthMetres { get; init; }
    public double? PresetHeightMetres { get; init; }

    /// <summary>Free rotation angle in degrees.</summary>
    public double FreeAngleDeg { get; init; }

    public string FrameId { get; init; }

    public IReadOnlyList<double>? CornerOffsetsMetres { get; init; }

    /// <summary>
    /// This is recomputed from CornerOffsetsMetres on every read, so there is no stored flag to
    /// keep in step with the offsets.
    /// </summary>
    public bool Warped => PartWarp.HasWarp(CornerOffsetsMetres);

    /// <summary>Precise placement: the part keeps its offsets instead of snapping to the grid.</summary>
    public bool Precise { get; init; }

    public double OffsetXMetres { get; init; }
    public double OffsetYMetres { get; init; }

    /// <summary>Top-left on the metre grid: GridX * 0.2, plus Offset for a precisely placed part.</summary>
    public double OriginXMetres => GridX * 0.2 + (Precise ? OffsetXMetres : 0.0);
    /// <summary>
    /// The offsets are ignored unless Precise is set, even when they are non-zero. For example,
    /// GridX 7 with OffsetX 0.03 gives 1.43 m for a precise part and 1.4 m otherwise.
    /// </summary>
    public double OriginYMetres => GridY * 0.2 + (Precise ? OffsetYMetres : 0.0);

    /// <summary>Clamps a free-size axis into the spawn bounds; a non-finite size becomes the minimum.</summary>
    public static double NormalizeFreeSizeMetres(double metres)
    {
        // Any non-finite size, positive infinity included, drops to the minimum rather than the
        // maximum.
        if (!double.IsFinite(metres)) return FreeSizeMinMetres;
        // The upper bound is 1e13 m. For example, 0.01 becomes 0.05 and 3.0 stays 3.0.
        return System.Math.Clamp(metres, FreeSizeMinMetres, 1e13);
    }

    /// <summary>The free-size floor: the precise floor while the part is precisely placed, else the normal floor.</summary>
    public static double FreeSizeFloorMetres(bool precise) => precise ? PreciseFreeSizeMinMetres : FreeSizeMinMetres;

    /// <summary>
    /// This works like the one-argument overload, but the floor depends on precise placement. For
    /// example, 0.02 stays 0.02 for a precise part and becomes 0.05 otherwise. Non-finite input
    /// again gives the floor.
    /// </summary>
    public static double NormalizeFreeSizeMetres(double metres, bool precise)
    {
        if (!double.IsFinite(metres)) return FreeSizeFloorMetres(precise);
        return System.Math.Clamp(metres, FreeSizeFloorMetres(precise), 1e13);
    }

    public int? TintRgb { get; init; }

    public OverlapWeldMode OverlapWeld { get; init; }

    public string? CustomTankFuel { get; init; }

    public LiftingGas BalloonGas { get; init; }
    public double? BalloonFillFraction { get; init; }

    public bool GeneratorOff { get; init; }

    public bool HingeFreeSwing { get; init; }

    /// <summary>Per-part opacity 0..1: null means 1.0, the opaque default.</summary>
    public double? Opacity { get; init; }

    /// <summary>Effective opacity, default 1.0 when unset.</summary>
    public double EffectiveOpacity => NormalizeOpacity(Opacity) ?? 1.0;

    /// <summary>
    /// This defaults to an empty array, so a part built without decals never holds a null list.
    /// </summary>
    public IReadOnlyList<PartDecal> Decals { get; init; } = System.Array.Empty<PartDecal>();

    public override string ToString() => $"GridPart({InstanceId}: {CatalogId} @ ({GridX}, {GridY}))";
}
