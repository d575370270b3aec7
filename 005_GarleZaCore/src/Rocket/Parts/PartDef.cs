/*
 * Holds one part definition as init-only data: identity and builder flags, size presets and
 * variants, one optional block per behaviour, geometry, art references, face kinds and spans, and
 * drag, impact and thermal values. Nothing here computes; the record's derived members read these
 * values, so a null block means the part lacks that behaviour and its derived values fall back to
 * 0 or a fixed default. Heat capacity, for one, is DryMass times SpecificHeat: 100 kg at the
 * default 900 gives 90000 J/K. Instances come from object initializers or from the copy
 * constructor followed by an initializer for what differs.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// One part definition as the catalog holds it: size, mass, art, faces, thermal data and the optional
/// behaviour component blocks (engine, tank, crew, ...) that make it what it is.
/// </summary>
public sealed partial record PartDef
{
    /// <summary>
    /// Declaring the copy constructor removes the implicit parameterless one, so this keeps plain
    /// object-initializer creation working.
    /// </summary>
    public PartDef() { }

    /// <summary>A copy of <paramref name="o"/>; callers set what differs in the initializer.</summary>
    public PartDef(PartDef o)
    {
        // Each property is assigned from o by hand, so a property added to the record must be
        // added here too or copies silently get its default. The copy is shallow: spec blocks,
        // lists and other reference values are shared with o, not cloned. Being the record's copy
        // constructor, it is also what with expressions go through.
        Id = o.Id; Aliases = o.Aliases; Name = o.Name; Description = o.Description;
        AllowsPartOverlap = o.AllowsPartOverlap; Compound = o.Compound; RenderLayer = o.RenderLayer;
        Sizes = o.Sizes; Variants = o.Variants; Scaling = o.Scaling; ResizeAxis = o.ResizeAxis;
        PreserveHeightOnResize = o.PreserveHeightOnResize; VariantKey = o.VariantKey; IsResolved = o.IsResolved;
        SizePreset = o.SizePreset; TextureTilesAcross = o.TextureTilesAcross; StartingLook = o.StartingLook;
        Settings = o.Settings; Command = o.Command; Engine = o.Engine; Tank = o.Tank; LaunchEscape = o.LaunchEscape;
        Rcs = o.Rcs; Battery = o.Battery; Solar = o.Solar; Radioisotope = o.Radioisotope; FuelCell = o.FuelCell;
        Sail = o.Sail; Parachute = o.Parachute; Wheel = o.Wheel; Docking = o.Docking; Separator = o.Separator;
        HeatShield = o.HeatShield; Fairing = o.Fairing; Fin = o.Fin; Wing = o.Wing; Grabber = o.Grabber;
        Hinge = o.Hinge; Piston = o.Piston; Bomb = o.Bomb; Ballast = o.Ballast; Balloon = o.Balloon;
        FlightTermination = o.FlightTermination; Drill = o.Drill; Laser = o.Laser; Winch = o.Winch; Crew = o.Crew;
        Storage = o.Storage; Extractor = o.Extractor; Warehouse = o.Warehouse; Telescope = o.Telescope;
        GeoScanner = o.GeoScanner; Anchor = o.Anchor; LaunchPad = o.LaunchPad; Materials = o.Materials;
        Width = o.Width; Height = o.Height; DryMass = o.DryMass; RelativeDensity = o.RelativeDensity;
        Attachments = o.Attachments; Collider = o.Collider; CentreOfMassOffset = o.CentreOfMassOffset;
        TextureCellSize = o.TextureCellSize; TextureRef = o.TextureRef; LayeredArt = o.LayeredArt;
        InteriorTextureRef = o.InteriorTextureRef; SkinTag = o.SkinTag; TextureWhiteRef = o.TextureWhiteRef;
        TextureLitRef = o.TextureLitRef; TextureUntintedRef = o.TextureUntintedRef; LitGlowRgb = o.LitGlowRgb;
        LampGlassRef = o.LampGlassRef; LampShineRef = o.LampShineRef; TextureStyles = o.TextureStyles;
        AlwaysAvailable = o.AlwaysAvailable; Buildable = o.Buildable; NaturalObject = o.NaturalObject;
        Tags = o.Tags; BuilderCategory = o.BuilderCategory; FaceTop = o.FaceTop; FaceBottom = o.FaceBottom;
        FaceLeft = o.FaceLeft; FaceRight = o.FaceRight; FaceKindsAuthored = o.FaceKindsAuthored;
        FaceTopSpan = o.FaceTopSpan; FaceBottomSpan = o.FaceBottomSpan; FaceLeftSpan = o.FaceLeftSpan;
        FaceRightSpan = o.FaceRightSpan; DragCoefficient = o.DragCoefficient; ImpactToleranceMps = o.ImpactToleranceMps;
        SpecificHeat = o.SpecificHeat; HeatRetention = o.HeatRetention; SolarAbsorptivity = o.SolarAbsorptivity;
        InfraredEmissivity = o.InfraredEmissivity; RopeLengthMetres = o.RopeLengthMetres; Rope = o.Rope;
        SubBodySpawn = o.SubBodySpawn; Deploy = o.Deploy; MaxTemperatureK = o.MaxTemperatureK;
        ReactionWheelTorque = o.ReactionWheelTorque;
    }

    /// <summary>
    /// Empty by default; ladder detection matches this id against fixed values, alongside the tags.
    /// </summary>
    public string Id { get; init; } = "";
    /// <summary>Former ids that still resolve to this part.</summary>
    public IReadOnlyList<string> Aliases { get; init; } = [];
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public bool AllowsPartOverlap { get; init; }
    public CompoundPartSpec? Compound { get; init; }
    public int? RenderLayer { get; init; }
    public IReadOnlyList<PartSizePreset> Sizes { get; init; } = [];
    public IReadOnlyList<PartVariant> Variants { get; init; } = [];
    public PartScaling? Scaling { get; init; }
    /// <summary>"width" or "height": the axis the inspector's resize multiplies.</summary>
    public string ResizeAxis { get; init; } = "width";
    public bool PreserveHeightOnResize { get; init; }
    /// <summary>The variant this definition was built for, or null for the base.</summary>
    public string? VariantKey { get; init; }
    /// <summary>True once variant/size overrides have been applied.</summary>
    public bool IsResolved { get; init; }
    /// <summary>The size preset (width, height) this definition was built at, if any.</summary>
    public (double Width, double Height)? SizePreset { get; init; }
    public int? TextureTilesAcross { get; init; }
    public PartVariantLook? StartingLook { get; init; }
    /// <summary>The inspector settings the part exposes; null leaves the defaults for its components.</summary>
    public IReadOnlyList<PartSettingDescriptor>? Settings { get; init; }

    /// <summary>
    /// Each block is optional and null means the part lacks that behaviour. Several may be set at
    /// once; the category then takes the first match in a fixed precedence, so a part with both
    /// Engine and Tank counts as Propulsion, and one with Battery and Tank as Fuel.
    /// </summary>
    public CommandSpec? Command { get; init; }
    public EngineSpec? Engine { get; init; }
    public TankSpec? Tank { get; init; }
    public LaunchEscapeSpec? LaunchEscape { get; init; }
    public RcsSpec? Rcs { get; init; }
    public BatterySpec? Battery { get; init; }
    public SolarSpec? Solar { get; init; }
    public RadioisotopeSpec? Radioisotope { get; init; }
    public FuelCellSpec? FuelCell { get; init; }
    public SailSpec? Sail { get; init; }
    public ParachuteSpec? Parachute { get; init; }
    public WheelSpec? Wheel { get; init; }
    public DockingSpec? Docking { get; init; }
    public SeparatorSpec? Separator { get; init; }
    public HeatShieldSpec? HeatShield { get; init; }
    public FairingSpec? Fairing { get; init; }
    public FinSpec? Fin { get; init; }
    public WingSpec? Wing { get; init; }
    public GrabberSpec? Grabber { get; init; }
    /// <summary>
    /// With both Hinge and Piston set, the joint kind is revolute and the hinge's servo draw is
    /// used, since the hinge is checked first.
    /// </summary>
    public HingeSpec? Hinge { get; init; }
    public PistonSpec? Piston { get; init; }
    public BombSpec? Bomb { get; init; }
    public BallastSpec? Ballast { get; init; }
    public BalloonSpec? Balloon { get; init; }
    public FlightTerminationSpec? FlightTermination { get; init; }
    public DrillSpec? Drill { get; init; }
    public LaserSpec? Laser { get; init; }
    public WinchSpec? Winch { get; init; }
    /// <summary>
    /// The default launch crew is LaunchCount capped at Capacity: capacity 2 with LaunchCount 5
    /// gives 2, and with LaunchCount null also 2.
    /// </summary>
    public CrewSpec? Crew { get; init; }
    public StorageSpec? Storage { get; init; }
    public ExtractorSpec? Extractor { get; init; }
    public WarehouseSpec? Warehouse { get; init; }
    public TelescopeSpec? Telescope { get; init; }
    public GeoScannerSpec? GeoScanner { get; init; }
    public AnchorSpec? Anchor { get; init; }
    public LaunchPadSpec? LaunchPad { get; init; }
    public MaterialsSpec? Materials { get; init; }

    /// <summary>Width in metres.</summary>
    public double Width { get; init; }
    /// <summary>Height in metres.</summary>
    public double Height { get; init; }
    /// <summary>Mass without propellant, kg.</summary>
    public double DryMass { get; init; }
    /// <summary>
    /// Null falls back to the neutral density 1.0 when the effective density is read.
    /// </summary>
    public double? RelativeDensity { get; init; }
    /// <summary>
    /// RCS nozzle activity looks a mount up here by its Id and compares the nozzle's thrust
    /// direction with the mount's Facing; an id that matches no mount leaves the nozzle active.
    /// </summary>
    public IReadOnlyList<AttachmentPoint> Attachments { get; init; } = [];
    public PartColliderSpec? Collider { get; init; }
    /// <summary>Centre of mass relative to the part's centre, metres; null is the centre.</summary>
    public Vec2D? CentreOfMassOffset { get; init; }
    /// <summary>The texture's cell grid (columns, rows) for tiled parts.</summary>
    public (int Width, int Height)? TextureCellSize { get; init; }
    public string? TextureRef { get; init; }
    public LayeredArtRef? LayeredArt { get; init; }
    public string? InteriorTextureRef { get; init; }
    public string? SkinTag { get; init; }
    /// <summary>
    /// Any non-null value makes the part accept a tint colour.
    /// </summary>
    public string? TextureWhiteRef { get; init; }
    public string? TextureLitRef { get; init; }
    public string? TextureUntintedRef { get; init; }
    /// <summary>Glow colour of the lit texture, 0xRRGGBB.</summary>
    public int? LitGlowRgb { get; init; }
    public string? LampGlassRef { get; init; }
    public string? LampShineRef { get; init; }
    public IReadOnlyList<PartTextureStyleRef> TextureStyles { get; init; } = [];
    /// <summary>
    /// Both default to true, so a part is available and buildable unless its definition sets
    /// otherwise.
    /// </summary>
    public bool AlwaysAvailable { get; init; } = true;
    public bool Buildable { get; init; } = true;
    /// <summary>Terrain (a boulder), never builder stock.</summary>
    public bool NaturalObject { get; init; }
    /// <summary>
    /// A part also counts as a ladder when these tags contain "ladder" or "sideladder".
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
    public string? BuilderCategory { get; init; }
    /// <summary>
    /// An engine whose bottom face is EngineTop while its top face is not is treated as exhausting
    /// through its top.
    /// </summary>
    public FaceKind FaceTop { get; init; } = FaceKind.Structural;
    public FaceKind FaceBottom { get; init; } = FaceKind.Structural;
    public FaceKind FaceLeft { get; init; } = FaceKind.Structural;
    public FaceKind FaceRight { get; init; } = FaceKind.Structural;
    /// <summary>True when the file named face kinds; otherwise they are derived from the texture.</summary>
    public bool FaceKindsAuthored { get; init; }
    /// <summary>
    /// Face indices map 0 top, 1 right, 2 bottom, 3 left and are taken modulo 4, so face 5 reads
    /// the right span; any non-null span makes the part report face spans.
    /// </summary>
    public FaceSpan? FaceTopSpan { get; init; }
    public FaceSpan? FaceBottomSpan { get; init; }
    public FaceSpan? FaceLeftSpan { get; init; }
    public FaceSpan? FaceRightSpan { get; init; }
    public double DragCoefficient { get; init; } = 0.8;
    /// <summary>Impact speed the part survives, m/s.</summary>
    public double ImpactToleranceMps { get; init; } = 8;
    /// <summary>J/(kg·K).</summary>
    public double SpecificHeat { get; init; } = 900;
    public double HeatRetention { get; init; } = 1;
    public double SolarAbsorptivity { get; init; } = 0.6;
    public double InfraredEmissivity { get; init; } = 0.85;
    public double RopeLengthMetres { get; init; }
    /// <summary>
    /// A non-null Rope makes the category Rope unless the part is also a hinge or piston.
    /// </summary>
    public RopeSpec? Rope { get; init; }
    public SubBodySpawnSpec? SubBodySpawn { get; init; }
    public DeployableSpec? Deploy { get; init; }
    public double MaxTemperatureK { get; init; } = 1200;
    /// <summary>Reaction wheel torque, N·m; 0 for none.</summary>
    public double ReactionWheelTorque { get; init; }

}
