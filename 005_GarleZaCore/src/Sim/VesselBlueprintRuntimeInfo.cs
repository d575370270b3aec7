using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Blueprint derived runtime information which can never change while a vessel is loaded
/// </summary>
public sealed class VesselBlueprintRuntimeInfo
{
    static readonly BlueprintMemo<VesselBlueprintRuntimeInfo> Cache = new(Build, false, false);
    VesselBlueprintRuntimeInfo.ThermalPart[] _thermalParts;
    VesselBlueprintRuntimeInfo.ThermalClassMap _thermalClasses;

    const double WeathervaneAxisTieMetres = 1e-6;
    internal const double DefaultTravelRadiusFraction = 0.25;
    const double DefaultWheelTargetSpeed = 14.0;
    const double DefaultWheelDampingRatio = 0.8;

    /// <summary>
    /// The blueprint parts paired with resolved definition
    /// </summary>
    /// <remarks>
    /// The fixed-step simulation factory needs to iterate all parts of a blueprint and compute physical properties such as mass etc.
    /// This precomputed array lets it skip tons of catalog lookups on almost every launch
    /// </remarks>
    public IReadOnlyList<PartEntry> Parts { get; }

    /// <summary>
    /// Projected cross-section and heat capacity of every part's tank hull, aligned to <see cref="Parts"/>.
    /// </summary>
    public ThermalPart[] ThermalParts
    {
        // Built on first read and kept. Each entry lines up with the same index in Parts.
        get { return _thermalParts ??= BuildThermalParts(Parts); }
    }

    static ThermalPart[] BuildThermalParts(IReadOnlyList<PartEntry> parts)
    {
        var arr = new ThermalPart[parts.Count];
        for (int i = 0; i < parts.Count; i++)
        {
            PartEntry entry = parts[i];
            GridPart part = entry.Part;
            PartDef def = entry.Def;
            (double width, double height) = PartOrientation.EffectiveMetres(def, part);
            // Projected area is width times height in metres. Heat capacity is the def's
            // ThermalMass scaled by the part's taper mass ratio.
            arr[i] = new ThermalPart(width * height, def.ThermalMass * TankTaperResolver.OverrideMassRatio(def, part));
        }
        return arr;
    }

    /// <summary>
    /// Parts grouped by <c>(Def, ProjectedArea, HeatCapacity)</c> - two compatible parts race to the same temperature within a class, so the heat exchange is per class not per part.
    /// </summary>
    public ThermalClassMap ThermalClasses
    {
        // This reads ThermalParts, so it also forces that array to be built first.
        get { return _thermalClasses ??= BuildThermalClasses(Parts, ThermalParts); }
    }

    static ThermalClassMap BuildThermalClasses(IReadOnlyList<PartEntry> parts, ThermalPart[] thermal)
    {
        var classOf = new int[parts.Count];
        var representative = new List<int>();
        // The key carries the def reference plus the exact area and heat capacity. Two parts share
        // a class only when all three match bit for bit.
        var index = new Dictionary<(PartDef Def, double Area, double Heat), int>(ReferenceKeyComparer.Instance);
        for (int i = 0; i < parts.Count; i++)
        {
            var key = (parts[i].Def, thermal[i].ProjectedArea, thermal[i].HeatCapacity);
            if (!index.TryGetValue(key, out int cls))
            {
                // Class ids are handed out in order of first appearance, so class c's
                // representative is the earliest part with that key.
                cls = representative.Count;
                index.Add(key, cls);
                representative.Add(i);
            }
            classOf[i] = cls;
        }
        return new ThermalClassMap(classOf, representative.ToArray(), parts);
    }

    /// <summary>
    /// Every engine part with its resolved authored thrust-per-throttle and local thrust direction
    /// </summary>
    /// <remarks>
    /// Those two don't move when the vessel is loaded, but the per-step thrust aggregation
    /// used to recompute them every iteration
    /// </remarks>
    public EngineThrustUnit[] EngineThrustUnits { get; }

    /// <summary>
    /// Alias for <see cref="EngineThrustUnits"/>
    /// </summary>
    public IReadOnlyList<EngineThrustUnit> PropulsionParts { get { return EngineThrustUnits; } }

    int _breakableAirFailureEngines;

    /// <summary>
    /// True if at least one breakable engine carries an atmospheric failure mode
    /// </summary>
    public bool HasBreakableAirFailureEngine
    {
        get
        {
            // This field is a three-state cache: 0 means not yet computed, 1 means no such engine,
            // 2 means at least one. A plain bool could not tell "false" apart from "not computed".
            if (_breakableAirFailureEngines == 0)
            {
                bool any = false;
                // The loop stops at the first match, because `!any` is part of the loop condition.
                for (int i = 0; i < EngineThrustUnits.Length && !any; i++)
                {
                    EngineThrustUnit u = EngineThrustUnits[i];
                    EngineSpec spec = u.Def.Engine;
                    // A null Engine spec, a None failure mode or an Unbreakable part each rule the
                    // unit out.
                    any = spec is not null && spec.AirFailure != EngineAirFailure.None && !u.Part.Unbreakable;
                }
                _breakableAirFailureEngines = any ? 2 : 1;
            }
            return _breakableAirFailureEngines == 2;
        }
    }

    /// <summary>
    /// Every RCS part that authored nozzles, in blueprint order
    /// </summary>
    public IReadOnlyList<PartEntry> RcsParts { get; }

    /// <summary>
    /// Every deployable part, a panel, antenna, dish, or any other part whose <see cref="PartDef.Deploy"/>
    /// has motion configured, in blueprint order
    /// </summary>
    /// <remarks>
    /// Per-frame deploy progression only needs to walk this list - most rockets carry none
    /// </remarks>
    public IReadOnlyList<PartEntry> DeployableParts { get; }

    /// <summary>
    /// Every part that authored a <b>positive</b> <see cref="PartDef.ElectricGenerationKw"/> (solar, thermo, steam, fission ...),
    /// power NOT gated by thrust, in blueprint order
    /// </summary>
    public IReadOnlyList<PartEntry> ElectricGenerators { get; }

    /// <summary>
    /// Every part that authored a positive <see cref="PartDef.Radioisotope"/> output, blueprint order
    /// </summary>
    public IReadOnlyList<PartEntry> RadioisotopeGenerators { get; }

    /// <summary>
    /// Every electric thruster (<see cref="PartDef.IsElectricEngine"/>), blueprint order
    /// </summary>
    public IReadOnlyList<PartEntry> IonEngines { get; }

    /// <summary>
    /// The ids of every engine part that statically draws from a mounted tank stack (computed once against this blueprint)
    /// </summary>
    /// <remarks>
    /// Spares the per step coverage BFS; the reachable fuel is resolved against current fuel state per step
    /// </remarks>
    public IReadOnlySet<string> CoveredEngineIds { get; }

    /// <summary>
    /// The combined capacity of the authored battery fleet in kWh
    /// </summary>
    public double MaxChargeKwh { get; }

    /// <summary>
    /// The count of docking ports carried
    /// </summary>
    public int DockingPortCount { get; }

    /// <summary>
    /// The count of base parts carried (launch pads and warehouses)
    /// </summary>
    public int BasePartCount { get; init; }

    /// <summary>
    /// <c>True</c> if the blueprint carries any command pod
    /// </summary>
    public bool HasCommandPod { get; }

    /// <summary>
    /// <c>True</c> if the blueprint carries any uncrewed command pod, for probe-control policy
    /// </summary>
    public bool HasCrewlessCommand { get; init; }

    /// <summary>
    /// <c>True</c> if it carries some always-on, non-switchable uncrewed command pod
    /// </summary>
    public bool HasFixedCrewlessCommand { get; init; }

    /// <summary>
    /// <c>True</c> if the blueprint carries command pods and every one of them needs battery
    /// </summary>
    public bool CommandNeedsBattery { get; init; }

    /// <summary>
    /// The designated control pod's part id (crewed preferred)
    /// </summary>
    public string ControlPartId { get; init; }

    /// <summary>
    /// <c>True</c> if a fixed (immobile) antenna dish is carried, always able to link signal to mission control
    /// </summary>
    public bool HasFixedCommDish { get; init; }

    /// <summary>
    /// <c>True</c> if it carries any comm dish, fixed or deployable
    /// </summary>
    public bool HasCommDish
    {
        // A dish with motion counts here even before it has deployed.
        get { return HasFixedCommDish || DeployableCommDishIds.Count > 0; }
    }

    /// <summary>
    /// <c>True</c> if carrying a launch pad
    /// </summary>
    public bool CarriesLaunchPad { get; init; }

    /// <summary>
    /// <c>True</c> if it carries crew seats
    /// </summary>
    public bool CarriesCrewSeats { get; init; }

    /// <summary>
    /// The control pod's up axis blueprint heading in radians, measured for wheel steering
    /// </summary>
    /// <remarks>
    /// <c>0</c> if there is no control pod
    /// </remarks>
    public double ControlPartAngle { get; init; }

    /// <summary>
    /// <c>True</c> if it carries at least one fairing part
    /// </summary>
    public bool HasFairings { get; init; }

    /// <summary>
    /// <c>True</c> if the blueprint has any RCS, whether or not a nozzle is authored
    /// </summary>
    public bool HasRcsCategory { get; init; }

    /// <summary>
    /// <c>True</c> if some part carries a wheel, so the wheel contact path engages and contact + grip can slow the vessel
    /// </summary>
    public bool HasWheels { get; init; }

    /// <summary>
    /// The combined <c>DriveTorqueNm</c> of every live driven wheel - the drive control scales throttle authority against this
    /// </summary>
    public double TotalWheelDriveTorqueNm { get; init; }

    /// <summary>
    /// The <c>InstanceId</c> of every live wheel part, so the stage mapper can take a tipped part's wheel offline
    /// </summary>
    public IReadOnlySet<string> WheelPartIds { get; init; }

    /// <summary>
    /// <c>True</c> if some part carries a drill bit, so the drilling path engages (tip contact, gated feed, abrasion)
    /// </summary>
    public bool HasDrills
    {
        get { return Drills.Count > 0; }
    }

    /// <summary>
    /// The laser unit for an <c>InstanceId</c>
    /// </summary>
    public LaserUnit? LaserById(string instanceId)
    {
        // A linear scan that returns the first match by id, or null when none matches.
        for (int i = 0; i < Lasers.Count; i++)
        {
            if (Lasers[i].InstanceId == instanceId)
            {
                return Lasers[i];
            }
        }
        return null;
    }

    /// <summary>
    /// <c>True</c> if the given <c>InstanceId</c> is one of this vessel's live wheel parts
    /// </summary>
    public bool IsWheelPart(string instanceId)
    {
        // Null when no wheel unit was built, so this returns false rather than throwing.
        return WheelPartIds is not null && WheelPartIds.Contains(instanceId);
    }

    /// <summary>
    /// <c>True</c> if ANY part on this vessel is a structural plate (<see cref="GridPart.Unbreakable"/>)
    /// </summary>
    public bool AnyPartUnbreakable { get; init; }

    /// <summary>
    /// <c>True</c> if EVERY part on this vessel is a structural plate
    /// </summary>
    public bool AllPartsUnbreakable { get; init; }

    /// <summary>
    /// Every wing part, in blueprint order
    /// </summary>
    public IReadOnlyList<PartEntry> WingParts { get; init; } = Array.Empty<PartEntry>();

    /// <summary>
    /// <c>True</c> if the vessel carries any wing
    /// </summary>
    public bool HasWings
    {
        get { return WingParts.Count > 0; }
    }

    /// <summary>
    /// <c>True</c> if the vessel flies along its blueprint up axis: no wings, and either a heat shield mounted upright or more thrust
    /// from upright engines than from sideways ones
    /// </summary>
    public bool FliesBlueprintUp { get; init; }

    /// <summary>
    /// <c>True</c> if the vessel carries any engine
    /// </summary>
    public bool HasEngines => EngineThrustUnits.Length != 0;

    /// <summary>
    /// <c>True</c> if some engine with thrust has a positive gimbal range
    /// </summary>
    public bool HasGimballedEngines { get; init; }

    /// <summary>
    /// Empty when no drill is carried
    /// </summary>
    public IReadOnlyList<DrillUnit> Drills { get; init; } = Array.Empty<DrillUnit>();

    /// <summary>
    /// Every laser part, in blueprint order
    /// </summary>
    public IReadOnlyList<LaserUnit> Lasers { get; init; } = Array.Empty<LaserUnit>();

    /// <summary>
    /// The global minimum impact tolerance in m/s carried by any part, or <c>+infinity</c> if only structural plates are carried
    /// </summary>
    /// <remarks>
    /// The single number the collision detector compares a contact fall speed against first
    /// </remarks>
    public double MinImpactToleranceMps { get; init; } = 8;

    /// <summary>
    /// Every heat shield part, in blueprint order
    /// </summary>
    public IReadOnlyList<PartEntry> HeatShieldParts { get; init; } = Array.Empty<PartEntry>();

    /// <summary>
    /// Every sail-authored part, in blueprint order
    /// </summary>
    public SailUnit[] Sails { get; init; } = Array.Empty<SailUnit>();

    /// <summary>
    /// True if at least one sail is authored on this vessel
    /// </summary>
    public bool HasSails => Sails.Length != 0;

    /// <summary>
    /// The sign of the blueprint x axis the nose points along: <c>-1</c> when the command parts sit on the low-x half of the span, else <c>+1</c>
    /// </summary>
    public double NoseSignX { get; init; } = 1;

    /// <summary>
    /// The index into <see cref="Parts"/> of each blueprint part, or <c>-1</c> for a part whose def didn't resolve
    /// </summary>
    /// <remarks>
    /// <see cref="Array.Empty{T}"/> for infos built outside <see cref="Build"/>
    /// </remarks>
    public int[] PartIndexOfBlueprintIndex { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Nozzle metadata for every part that authored nozzles, in blueprint order
    /// </summary>
    public RcsPartUnit[] RcsNozzleParts { get; init; } = Array.Empty<RcsPartUnit>();

    /// <summary>
    /// Electric thrusters, those that authored negative electrical output (these draw their feed from the saved electric charge)
    /// </summary>
    public IReadOnlyList<PartEntry> PowerEngines { get; init; }
        = Array.Empty<PartEntry>();

    /// <summary>
    /// Every fuel cell, one that authored FuelCell
    /// </summary>
    public IReadOnlyList<PartEntry> FuelCells { get; init; }
        = Array.Empty<PartEntry>();

    /// <summary>
    /// Every docking part, one with Category == <see cref="PartCategory.Docking"/>, blueprint order
    /// </summary>
    public IReadOnlyList<PartEntry> DockingParts { get; init; }
        = Array.Empty<PartEntry>();

    /// <summary>
    /// Every mission survey instrument, in blueprint order
    /// </summary>
    public IReadOnlyList<PartEntry> SurveyParts { get; init; }
        = Array.Empty<PartEntry>();

    /// <summary>
    /// Every anchor part, in blueprint order
    /// </summary>
    public IReadOnlyList<AnchorUnit> AnchorParts { get; init; }
        = Array.Empty<AnchorUnit>();

    /// <summary>
    /// The <c>InstanceId</c> of every switchable command pod part
    /// </summary>
    public IReadOnlyList<string> SwitchableCommandIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The <c>InstanceId</c> of every deployable dish part with motion, for deciding the comm button appears
    /// </summary>
    /// <remarks>
    /// <c>EmptyList</c> for a blueprint with no deployable dish
    /// </remarks>
    public IReadOnlyList<string> DeployableCommDishIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// False if any solar part has emergency deploy turned off, derived from the blueprint at load
    /// </summary>
    public bool EmergencySolarDeployEnabled { get; init; } = true;

    /// <summary>
    /// Every live wheel with a positive radius
    /// </summary>
    public IReadOnlyList<WheelUnit> Wheels { get; init; } = Array.Empty<WheelUnit>();

    /// <summary>
    /// Private, so only Build creates instances. Build sets everything else through init.
    /// </summary>
    private VesselBlueprintRuntimeInfo(IReadOnlyList<PartEntry> parts,
                                       EngineThrustUnit[] engineThrustUnits,
                                       IReadOnlyList<PartEntry> rcsParts,
                                       IReadOnlyList<PartEntry> deployableParts,
                                       IReadOnlyList<PartEntry> electricGenerators,
                                       IReadOnlyList<PartEntry> radioisotopeGenerators,
                                       IReadOnlyList<PartEntry> ionEngines,
                                       IReadOnlySet<string> coveredEngineIds,
                                       double maxChargeKwh,
                                       int dockingPortCount,
                                       bool hasCommandPod)
    {
        Parts = parts;
        EngineThrustUnits = engineThrustUnits;
        RcsParts = rcsParts;
        DeployableParts = deployableParts;
        ElectricGenerators = electricGenerators;
        RadioisotopeGenerators = radioisotopeGenerators;
        IonEngines = ionEngines;
        CoveredEngineIds = coveredEngineIds;
        MaxChargeKwh = maxChargeKwh;
        DockingPortCount = dockingPortCount;
        HasCommandPod = hasCommandPod;
    }

    /// <summary>
    /// Logical info for a blueprint is memoized on its immutable identity
    /// </summary>
    /// <remarks>
    /// The collector, console, and simulation factory all construct this per step otherwise
    /// </remarks>
    public static VesselBlueprintRuntimeInfo Of(GridBlueprint blueprint) => Cache.Get(blueprint);

    /// <summary>
    /// The blueprint info for a vessel, slotted into its own <see cref="VesselCaches"/> so the per-step collect and console paths skip
    /// the blueprint memo's lookup
    /// </summary>
    internal static VesselBlueprintRuntimeInfo Of(Vessel vessel, GridBlueprint blueprint)
    {
        // The per-vessel cache object is created on first use.
        VesselCaches caches = vessel.Caches ??= new VesselCaches();
        int gen = PartCatalog.Generation;
        // The cached info is reused only when this exact blueprint instance was cached under the
        // current catalog generation. A catalog change bumps the generation and forces a fresh
        // memo lookup. Turning fast paths off always falls through to the memo.
        if (SimFastPaths.Disabled is false && ReferenceEquals(caches.InfoBlueprint, blueprint) && caches.InfoGeneration == gen)
        {
            return caches.Info;
        }
        VesselBlueprintRuntimeInfo info = Cache.Get(blueprint);
        // Blueprint, generation and info are stored together, so the check above never pairs an
        // info with the wrong blueprint.
        caches.InfoBlueprint = blueprint;
        caches.InfoGeneration = gen;
        caches.Info = info;
        return info;
    }

    /// <summary>
    /// <c>True</c> when a thrust free airframe presents its LONG axis to the air, so drag weathervanes it along that axis
    /// </summary>
    public static bool WeathervaneAlongX(GridBlueprint blueprint, double width, double height) =>
        width > height + WeathervaneAxisTieMetres && !Of(blueprint).FliesBlueprintUp;

    static VesselBlueprintRuntimeInfo Build(GridBlueprint blueprint)
    {
        // The physics bounding box computed here is the origin for every rest pose built below.
        GridBlueprintPhysics physics = GridBlueprintPhysics.Of(blueprint, null, null, null);

        // The static fuel graph (per engine, the nearest mounted stack)
        IReadOnlySet<string> covered = VesselFuel.StaticallyCoveredEngineIds(blueprint);

        var parts = new List<PartEntry>(blueprint.Parts.Count);
        var propulsion = new List<EngineThrustUnit>();
        var rcsParts = new List<PartEntry>();
        var deployableParts = new List<PartEntry>();
        var electricGenerators = new List<PartEntry>();
        var radioisotopeGenerators = new List<PartEntry>();
        var ionEngines = new List<PartEntry>();
        List<PartEntry> powerEngines = null;
        double maxCharge = 0.0;
        int dockingPortCount = 0;
        var dockingParts = new List<PartEntry>();
        List<PartEntry> surveyParts = null;
        List<PartEntry> fuelCells = null;
        List<AnchorUnit> anchorParts = null;
        int basePartCount = 0;
        bool hasCommandPod = false;
        bool hasCrewlessCommand = false;
        bool hasFixedCrewlessCommand = false;
        List<string> switchableCommandIds = null;
        bool commandNeedsBattery = false;
        bool hasFixedCommDish = false;
        List<string> deployableCommDishIds = null;
        bool hasLaunchPad = false;
        bool hasCrewSeats = false;
        bool hasFairings = false;
        bool hasRcsCategory = false;
        bool hasGimballedEngines = false;
        bool hasWheels = false;
        double totalWheelDriveTorqueNm = 0;
        bool emergencySolarDeployEnabled = true;
        List<WheelUnit> wheels = null;
        HashSet<string> wheelPartIds = null;
        List<DrillUnit> drills = null;
        List<LaserUnit> lasers = null;
        var wingParts = new List<PartEntry>();
        var heatShieldParts = new List<PartEntry>();
        List<SailUnit> sails = null;
        bool anyBodyLaneHasFlaps = false;
        double accumulatedPlumeX = 0.0;
        double accumulatedPlumeY = 0.0;

        // The designated control pod: crewed preferred, else the first probe controller
        // Where the command parts sit along the span tells which end is the nose
        double commandX = 0.0;
        int commandParts = 0;
        double minX = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double minImpactTolerance = double.PositiveInfinity;
        int unbreakableParts = 0;
        GridPart controlPart = null;
        GridPart probeControlPart = null;
        // On a blueprint spanning several frames, each part's pose is carried into the body frame
        bool isSpanningRef = PartFrames.SpansFrames(blueprint);
        // For a single-frame blueprint the identity pose is used, and the spanning branches below
        // are skipped.
        FramePose bodyFromRef = isSpanningRef ? PartFrames.BodyGrid(blueprint).Inverse().InCells() : FramePose.Identity;
        foreach (GridPart part in blueprint.Parts)
        {
            // A structural plate (Unbreakable) is counted, but excluded from the impact tolerance minimum
            if (part.Unbreakable)
            {
                // Plates are counted even when their def doesn't resolve, so this count compares
                // against the full blueprint part count.
                unbreakableParts++;
            }
            PartDef def = PartCatalog.Resolve(part);
            if (def is not null)
            {
                // The minimum impact tolerance is the weakest thing any part carries: +infinity means no part sets one
                if (!part.Unbreakable && def.ImpactToleranceMps < minImpactTolerance)
                {
                    minImpactTolerance = def.ImpactToleranceMps;
                }
                if (def.Fairing is not null)
                {
                    hasFairings = true;
                }
                var entry = new PartEntry(part, def);
                parts.Add(entry);
                // Every resolved part adds its effective battery capacity. Parts without a battery
                // are expected to add zero.
                maxCharge += BatteryNetwork.EffectiveMaxChargeKwh(part, def);

                if (def.Deploy is { HasMotion: true })
                {
                    deployableParts.Add(entry);
                }
                // A dish with configured motion counts as deployable. Any other dish counts as
                // fixed and can link at any time.
                if (CommNetwork.IsDish(def))
                {
                    if (def.Deploy is { HasMotion: true })
                    {
                        (deployableCommDishIds ??= new List<string>()).Add(part.InstanceId);
                    }
                    else
                    {
                        hasFixedCommDish = true;
                    }
                }
                if (def.ElectricGenerationKw > 0.0)
                {
                    electricGenerators.Add(entry);
                }
                if (def.Radioisotope is { Kw: > 0.0 })
                {
                    radioisotopeGenerators.Add(entry);
                }
                // A single solar part with emergency deploy off turns it off for the whole vessel.
                if (def.Solar is not null && !part.EmergencySolarDeployEnabled)
                {
                    emergencySolarDeployEnabled = false;
                }

                if (def.Engine is { } eng)
                {
                    (double dx, double dy) = ThrustGimbal.TransformLocalDir(0.0, 1.0, part.Rotation, part.Mirrored, part.FreeAngleDeg);
                    // Blueprint +y up is plume +y DOWN, negate dy on the way in

                    double range = EngineGimbal.RangeRad(part, def);
                    propulsion.Add(new EngineThrustUnit(
                        part, def, RestPartCentreBodyLocal(physics, part, def), new Vec2D(dx, -dy),
                        // Area taper scales authored thrust too (inert without overrides)
                        def.MaxThrust * part.EngineMultiplier * TankTaperResolver.OverrideAreaRatio(def, part) * SolidGrain.ScaleFor(blueprint, part.InstanceId),
                        range,
                        EngineGimbal.CentreRad(part, def),
                        covered.Contains(part.InstanceId)));
                    // Only an engine that has thrust and a positive gimbal range counts as
                    // gimballed.
                    if (def.MaxThrust > 0.0 && range > 0.0)
                    {
                        hasGimballedEngines = true;
                    }

                    // Split the engine's thrust between upright and sideways mounting, so the flight heading follows the dominant thrust
                    double thrust = def.MaxThrust * part.EngineMultiplier;
                    if (isSpanningRef)
                    {
                        FramePose partPose = blueprint.PoseOf(part);
                        FramePose materialised = bodyFromRef.After(partPose.InCells());
                        // An even Rotation means the engine sits upright within its own frame.
                        bool aligned = (part.Rotation & 1) == 0;
                        // The frame's rotation splits the thrust between the axes. Upright thrust
                        // of 100 in a frame turned 30° adds 86.6 to the x tally and 50 to the y
                        // tally.
                        accumulatedPlumeX += thrust * Math.Abs(aligned ? materialised.Cos : materialised.Sin);
                        accumulatedPlumeY += thrust * Math.Abs(aligned ? materialised.Sin : materialised.Cos);
                    }
                    else
                    {
                        // On a single frame the split is all or nothing: an even Rotation counts
                        // toward the upright (x) tally, an odd one toward the sideways (y) tally.
                        if ((part.Rotation & 1) == 0)
                        {
                            accumulatedPlumeX += thrust;
                        }
                        else
                        {
                            accumulatedPlumeY += thrust;
                        }
                    }

                    if (def.IsElectricEngine)
                    {
                        ionEngines.Add(entry);
                    }
                    // Only a negative ElectricDrawKw puts the engine on the stored-charge path.
                    // This is checked separately from IsElectricEngine.
                    if (eng.ElectricDrawKw < 0)
                    {
                        powerEngines ??= new List<PartEntry>();
                        powerEngines.Add(entry);
                    }
                }
                if (def.Rcs is not null)
                {
                    hasRcsCategory = true;
                    // An RCS part with no nozzles still sets HasRcsCategory but gets no entry in
                    // RcsParts.
                    if (def.RcsNozzles.Count > 0)
                    {
                        rcsParts.Add(entry);
                    }
                }
                // A wheel strut announced lost contributes nothing: absent from the wheel list and every wheel query below it
                if (def.Wheel is not null && part.WheelStrutLost is false)
                {
                    hasWheels = true;
                    // A wheel with zero radius still sets HasWheels, but it gets no WheelUnit, no
                    // id entry and no drive torque.
                    if (def.WheelRadius > 0.0)
                    {
                        wheels ??= new List<WheelUnit>();
                        wheelPartIds ??= new HashSet<string>();
                        WheelUnit u = BuildWheelUnit(physics, part, def);
                        wheels.Add(u);
                        wheelPartIds.Add(part.InstanceId);
                        totalWheelDriveTorqueNm += u.DriveTorqueNm;
                    }
                }
                // A drill with zero width counts as no drill at all, so HasDrills stays false for
                // it.
                if (def.Drill is not null && def.DrillWidthMetres > 0.0)
                {
                    drills ??= new List<DrillUnit>();
                    drills.Add(BuildDrillUnit(physics, part, def));
                }
                // Every Laser part gets a fire entry, Armed AND Unarmed
                if (def.Laser is { } laserSpec)
                {
                    lasers ??= new List<LaserUnit>();
                    lasers.Add(BuildLaserUnit(physics, part, def, laserSpec));
                }
                if (def.HeatShield != null)
                {
                    heatShieldParts.Add(entry);
                    // Lane flap detection: a vertically mounted shield means this rocket has lane flaps
                    if ((part.Rotation & 1) == 0)
                    {
                        anyBodyLaneHasFlaps = true;
                    }
                }
                if (def.Wing != null)
                {
                    wingParts.Add(entry);
                }
                // A sail with no positive thrust at 1 AU gets no unit.
                if (def.Sail is { ThrustAt1Au: > 0.0 } sailSpec)
                {
                    (double sx, double sy) = ThrustGimbal.TransformLocalDir(0.0, 1.0, part.Rotation, part.Mirrored, part.FreeAngleDeg);
                    sails ??= new List<SailUnit>();
                    sails.Add(new SailUnit(
                        part, def, RestPartCentreBodyLocal(physics, part, def), new Vec2D(sx, -sy),
                        sailSpec.ThrustAt1Au * TankTaperResolver.OverrideAreaRatio(def, part)));
                }

                // Track the vessel's horizontal extent for command location
                (long eW, long eH) = PartOrientation.EffectiveCells(def, part);
                bool rotated = (part.Rotation & 1) == 1;
                // The x footprint is the cell height when the part is rotated by an odd quarter
                // turn, otherwise the cell width.
                double pivot = rotated ? eH : eW;
                double partX = part.GridX;
                if (part.Precise)
                {
                    // A precisely placed part's left edge and extent come from its fractional rect
                    (double rx, double ry, double rw, double rh) = PartPlacement.RectCells(def, part);
                    partX = rx;
                    pivot = rw;
                }
                if (isSpanningRef)
                {
                    // The horizontal extent is the swept span of all four body-frame corners of the part's rect
                    double depth = rotated ? eW : eH;
                    double partY = part.GridY;
                    if (part.Precise)
                    {
                        (_, double ry, _, double rh) = PartPlacement.RectCells(def, part);
                        partY = ry;
                        depth = rh;
                    }
                    FramePose transform = bodyFromRef.After(blueprint.PoseOf(part).InCells());
                    double spanLo = double.PositiveInfinity;
                    double spanHi = double.NegativeInfinity;
                    // Bit 0 of corner picks the far x edge and bit 1 picks the far y edge, so all
                    // four corners are visited.
                    for (int corner = 0; corner < 4; corner++)
                    {
                        double cornerX = transform.Apply(new Vec2D(
                            partX + ((corner & 1) == 0 ? 0.0 : pivot),
                            partY + ((corner & 2) == 0 ? 0.0 : depth))).X;
                        if (cornerX < spanLo)
                        {
                            spanLo = cornerX;
                        }
                        if (cornerX > spanHi)
                        {
                            spanHi = cornerX;
                        }
                    }
                    // After this, partX and pivot describe the part's x span in the body frame,
                    // just as in the single-frame case.
                    partX = spanLo;
                    pivot = spanHi - spanLo;
                }
                if (partX < minX)
                {
                    minX = partX;
                }
                if (partX + pivot > maxX)
                {
                    maxX = partX + pivot;
                }
                if (def.Command != null)
                {
                    // Each command part adds the x of its span's midpoint, which is averaged at
                    // the end.
                    commandX += partX + pivot * 0.5;
                    commandParts++;
                }
                if (def.Docking != null)
                {
                    dockingPortCount++;
                }
                if (def.Category == PartCategory.Docking)
                {
                    dockingParts.Add(entry);
                }
                if (def.Telescope != null || def.GeoScanner != null || def.Extractor != null)
                {
                    (surveyParts ??= new List<PartEntry>()).Add(entry);
                }
                if (def.FuelCell is not null && def.FuelCell.Kw > 0.0)
                {
                    (fuelCells ??= new List<PartEntry>()).Add(entry);
                }
                if (def.Anchor != null)
                {
                    (anchorParts ??= new List<AnchorUnit>()).Add(BuildAnchorUnit(physics, part, def));
                }
                // A part that is both a launch pad and a warehouse counts once.
                if (def.LaunchPad != null || def.Warehouse != null)
                {
                    basePartCount++;
                }
                if (def.LaunchPad != null)
                {
                    hasLaunchPad = true;
                }
                if (def.Crew is { Capacity: > 0 })
                {
                    hasCrewSeats = true;
                }
                if (def.Command != null)
                {
                    hasCommandPod = true;
                    if (!def.Command.RequiresCrew)
                    {
                        hasCrewlessCommand = true;
                    }
                    // A switchable pod never sets HasFixedCrewlessCommand, even when it is
                    // crewless.
                    if (CommandSwitch.IsSwitchable(def))
                    {
                        (switchableCommandIds ??= new List<string>()).Add(part.InstanceId);
                    }
                    else if (!def.Command.RequiresCrew)
                    {
                        hasFixedCrewlessCommand = true;
                    }
                    // This local flag is inverted: it records that some pod does NOT require
                    // battery. The final CommandNeedsBattery is hasCommandPod && !flag.
                    if (!def.Command.RequiresBattery)
                    {
                        commandNeedsBattery = true;
                    }
                    if (def.Crew is { Capacity: > 0 })
                    {
                        // The first crewed pod in blueprint order wins. The first crewless pod is
                        // kept only as a fallback.
                        controlPart ??= part;
                    }
                    else
                    {
                        probeControlPart ??= part;
                    }
                }
            }
        }
        // When there are no command pods, this is null, so ControlPartId is null and
        // ControlPartAngle is 0.
        GridPart coloc = controlPart ?? probeControlPart;
        // Blueprint parts whose def didn't resolve are absent from the part list and map to -1
        var partIndexOfBlueprintIndex = new int[blueprint.Parts.Count];
        int nextPart = 0;
        // This is a merge walk. It relies on parts being in blueprint order with each resolved
        // part appearing once. For example, blueprint [A, B, C] with B unresolved maps to [0, -1,
        // 1].
        for (int i = 0; i < partIndexOfBlueprintIndex.Length; i++)
        {
            if (nextPart < parts.Count && ReferenceEquals(parts[nextPart].Part, blueprint.Parts[i]))
            {
                partIndexOfBlueprintIndex[i] = nextPart;
                nextPart++;
            }
            else
            {
                partIndexOfBlueprintIndex[i] = -1;
            }
        }
        var info = new VesselBlueprintRuntimeInfo(ToArray(parts), ToArray(propulsion),
            ToArray(rcsParts), ToArray(deployableParts),
            ToArray(electricGenerators), ToArray(radioisotopeGenerators), ToArray(ionEngines),
            VesselFuel.CoveredEngineIds(blueprint),
            maxCharge, dockingPortCount, hasCommandPod)
        {
            DockingParts = ToArray(dockingParts),
            PartIndexOfBlueprintIndex = partIndexOfBlueprintIndex,
            // To arrays once per blueprint, and the per step loop stops allocating
            SurveyParts = surveyParts?.ToArray() ?? Array.Empty<PartEntry>(),
            FuelCells = fuelCells?.ToArray() ?? Array.Empty<PartEntry>(),
            BasePartCount = basePartCount,
            AnchorParts = anchorParts?.ToArray() ?? Array.Empty<AnchorUnit>(),
            PowerEngines = powerEngines?.ToArray() ?? Array.Empty<PartEntry>(),
            HasCrewlessCommand = hasCrewlessCommand,
            SwitchableCommandIds = switchableCommandIds?.ToArray() ?? Array.Empty<string>(),
            HasFixedCrewlessCommand = hasFixedCrewlessCommand,
            CommandNeedsBattery = hasCommandPod && !commandNeedsBattery,
            HasRcsCategory = hasRcsCategory,
            HasFairings = hasFairings,
            HasGimballedEngines = hasGimballedEngines,
            RcsNozzleParts = BuildRcsNozzleParts(physics, rcsParts),

            HasWheels = hasWheels,
            TotalWheelDriveTorqueNm = totalWheelDriveTorqueNm,
            EmergencySolarDeployEnabled = emergencySolarDeployEnabled,
            Wheels = wheels?.ToArray() ?? Array.Empty<WheelUnit>(),
            WheelPartIds = wheelPartIds,
            Drills = drills?.ToArray() ?? Array.Empty<DrillUnit>(),
            Lasers = lasers?.ToArray() ?? Array.Empty<LaserUnit>(),
            WingParts = ToArray(wingParts),
            HeatShieldParts = ToArray(heatShieldParts),
            Sails = sails?.ToArray() ?? Array.Empty<SailUnit>(),
            ControlPartId = coloc?.InstanceId, HasFixedCommDish = hasFixedCommDish,
            DeployableCommDishIds = deployableCommDishIds?.ToArray() ?? Array.Empty<string>(),
            CarriesLaunchPad = hasLaunchPad, CarriesCrewSeats = hasCrewSeats,
            ControlPartAngle = coloc is not null ? UpAxisAngle(coloc.Rotation, coloc.Mirrored) : 0.0,
            // The nose points toward the half of the span the command parts sit on; ties point positive x
            NoseSignX = commandParts > 0 && double.IsFinite(minX) && (commandX / commandParts) < (minX + maxX) * 0.5 ? -1.0 : 1.0,
            // Wingless vessels fly along the blueprint up axis when they carry lane flaps or upright thrust dominates
            FliesBlueprintUp = wingParts.Count == 0 && (anyBodyLaneHasFlaps || accumulatedPlumeX > accumulatedPlumeY),
            // Unbreakable (structural plate) parts set no impact tolerance; a blueprint of only plates gets +infinity
            MinImpactToleranceMps = double.IsFinite(minImpactTolerance) ? minImpactTolerance : (unbreakableParts > 0 ? double.PositiveInfinity : 8.0),
            // Any part which has been made a plate (Unbreakable)
            AnyPartUnbreakable = unbreakableParts > 0,
            // Every part is a plate
            AllPartsUnbreakable = unbreakableParts > 0 && unbreakableParts == blueprint.Parts.Count
        };

        return info;
    }

    /// <summary>
    /// The blueprint heading of a part's up axis, in radians
    /// </summary>
    internal static double UpAxisAngle(int rotation, bool mirrored)
    {
        (double x, double y) = ThrustGimbal.TransformLocalDir(0.0, 1.0, rotation, mirrored);
        // The heading is measured from +y toward +x and wrapped by Angles.WrapPi. Unlike engines,
        // it ignores FreeAngleDeg.
        return Angles.WrapPi(Math.Atan2(x, y));
    }

    /// <summary>
    /// Every RCS part's active nozzles resolved to vessel body-local (centred) rest poses
    /// </summary>
    static RcsPartUnit[] BuildRcsNozzleParts(GridBlueprintPhysics physics, List<PartEntry> parts)
    {
        if (parts.Count == 0)
        {
            return Array.Empty<RcsPartUnit>();
        }
        var list = new List<RcsPartUnit>(parts.Count);
        for (int p = 0; p < parts.Count; p++)
        {
            GridPart part = parts[p].Part;
            PartDef def = parts[p].Def;
            // Nozzle activity is keyed on the part's first attachment id, or on null when the def
            // has none.
            string att = def.Attachments.Count > 0 ? def.Attachments[0].Id : null;
            Vec2D rest = RestPartCentreBodyLocal(physics, part, def);
            // Nozzle thrust scales with both the area taper and the part's EngineMultiplier.
            double areaRatio = TankTaperResolver.OverrideAreaRatio(def, part) * part.EngineMultiplier;
            var unitNozzles = new List<RcsNozzleUnit>(def.RcsNozzles.Count);
            for (int n = 0; n < def.RcsNozzles.Count; n++)
            {
                if (!def.IsNozzleActive(att, n))
                {
                    continue;
                }
                RcsNozzle nozzle = def.RcsNozzles[n];
                (Vec2D bodyPosition, Vec2D bodyDirection) =
                    RcsAllocator.NozzlePartLocalPose(part, def, nozzle.Position, nozzle.ThrustDirection);
                unitNozzles.Add(new RcsNozzleUnit(
                    n,
                    rest + bodyPosition,
                    bodyDirection,
                    nozzle.MaxThrust * areaRatio));
            }
            if (unitNozzles.Count > 0)
            {
                list.Add(new RcsPartUnit(part.InstanceId, unitNozzles.ToArray()));
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// One wheel part reduced to its FIXED rest pose relative to the body
    /// </summary>
    static WheelUnit BuildWheelUnit(GridBlueprintPhysics physics, GridPart part, PartDef def)
    {
        (double effectiveWidthMetres, double effectiveLengthMetres) = PartOrientation.EffectiveMetres(def, part);
        (double widthMultiplier, double lengthMultiplier) = PartOrientation.ScaleFactors(def, part);
        // The radius scales with the length factor only.
        double radius = def.WheelRadius * lengthMultiplier;

        Vec2D rest = RestPartCentreBodyLocal(physics, part, def);
        // The axle sits one radius in from the part's far end along its up axis
        double hubDistance = effectiveLengthMetres * 0.5 - radius;
        // Only quarter-turn Rotation sets this axis; Mirrored and FreeAngleDeg play no part here.
        double angle = part.Rotation * Math.PI / 2.0;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        Vec2D axleRest = new Vec2D(rest.X + hubDistance * -sin, rest.Y + hubDistance * cos);

        // Without authored travel, the default is a quarter of the unscaled radius. A 0.4 m radius
        // gives 0.1 m before the length scaling.
        double travel = def.WheelSuspensionTravel > 0 ? def.WheelSuspensionTravel : def.WheelRadius * DefaultTravelRadiusFraction;
        double travelMetres = travel * lengthMultiplier;
        // The suspension scale is held in the range [0.25, 4].
        double suspensionScale = Math.Clamp(part.WheelSuspensionScale, DefaultTravelRadiusFraction, 4);
        return new WheelUnit(part.InstanceId, radius, BatteryNetwork.EffectiveWheelDriveTorqueNm(part, def), travelMetres, suspensionScale,
                             def.WheelGripMu > 0 ? def.WheelGripMu : 1.2,
                             def.WheelTuning?.TargetSpeedMetresPerSec ?? DefaultWheelTargetSpeed, def.WheelTuning?.MaxDriveAccel ?? 0.0, def.WheelTuning?.DampingRatio ?? DefaultWheelDampingRatio, axleRest);
    }

    /// <summary>
    /// One drill part reduced to its fixed rest pose
    /// </summary>
    static DrillUnit BuildDrillUnit(GridBlueprintPhysics physics, GridPart part, PartDef def)
    {
        (_, double effectiveLength) = PartOrientation.EffectiveMetres(def, part);
        Vec2D rest = RestPartCentreBodyLocal(physics, part, def);

        double halfLength = effectiveLength * 0.5;
        double angle = part.Rotation * Math.PI / 2.0;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        // The tip sits half the effective length out along the quarter-turn up axis, and the bit
        // points along (-sin, cos).
        Vec2D tipRest = new Vec2D(rest.X + halfLength * -sin, rest.Y + halfLength * cos);

        // The bite rate scales with the part's area taper, the power draw with its power taper
        double widthMultiplier = PartOrientation.ScaleFactors(def, part).Item1;
        double baseMirror = TankTaperResolver.OverrideAreaRatio(def, part);
        // Width uses the magnitude of the width factor, so a negative factor still gives a
        // positive width. Rate takes the area taper and power takes the power taper.
        return new DrillUnit(part.InstanceId, def.DrillWidthMetres * Math.Abs(widthMultiplier), effectiveLength,
                             def.DrillRateMetresPerSecond * baseMirror,
                             def.DrillPowerDrawKw * TankTaperResolver.OverridePowerRatio(def, part), tipRest, new Vec2D(-sin, cos));
    }

    /// <summary>
    /// One anchor part reduced to its fixed rest pose
    /// </summary>
    static AnchorUnit BuildAnchorUnit(GridBlueprintPhysics physics, GridPart part, PartDef def)
    {
        (_, double effectiveLength) = PartOrientation.EffectiveMetres(def, part);
        double lengthMultiplier = PartOrientation.ScaleFactors(def, part).Item2;

        (double spikeX, double spikeY) = ThrustGimbal.TransformLocalDir(0.0, -1.0, part.Rotation, part.Mirrored, part.FreeAngleDeg);
        var spike = new Vec2D(spikeX, -spikeY);
        Vec2D rest = RestPartCentreBodyLocal(physics, part, def);
        // Reach is the authored reach times the magnitude of the length factor, clamped at 0. The
        // foot sits half the effective length out along the spike.
        return new AnchorUnit(part.InstanceId, def.Deploy is { HasMotion: true }, Math.Max(0.0, def.Anchor.ReachMetres * Math.Abs(lengthMultiplier)),
                              rest + spike * (effectiveLength * 0.5), spike);
    }

    /// <summary>
    /// Builds the unit for a laser part: its muzzle and firing direction at rest in body-local coordinates
    /// </summary>
    static LaserUnit BuildLaserUnit(GridBlueprintPhysics physics, GridPart part, PartDef def, LaserSpec spec)
    {
        Vec2D rest = RestPartCentreBodyLocal(physics, part, def);

        (Vec2D bodyMuzzle, Vec2D direction) = RcsAllocator.NozzlePartLocalPose(part, def, new Vec2D(spec.MuzzleX, -spec.MuzzleY), new Vec2D(spec.DirectionX, -spec.DirectionY));

        double length = direction.Length;
        // A direction of near-zero length falls back to straight down, (0, -1), so the unit
        // direction is never NaN.
        Vec2D unitDirection = length > 1e-12 ? direction / length : new Vec2D(0.0, -1.0);

        Vec2D muzzleRest = rest + bodyMuzzle;
        // Unarmed lasers also get a unit. The Armed flag comes from the part's WeaponDamage.
        return new LaserUnit(part.InstanceId, spec, muzzleRest, unitDirection, part.WeaponDamage, spec.BoltColorFor(part.WeaponColorRgb));
    }

    /// <summary>
    /// The rest position of a single part's centre relative to the blueprint's bounding box centre
    /// </summary>
    static Vec2D RestPartCentreBodyLocal(GridBlueprintPhysics physics, GridPart part, PartDef def)
    {
        // The centre is taken from the physics bounding box, so every rest pose shares one origin.
        double bboxCentreX = (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5;
        double bboxCentreY = (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5;
        (double effectiveWidthMetres, double effectiveHeightMetres) = PartOrientation.EffectiveMetres(def, part);

        // An odd quarter turn swaps the footprint's width and height before the half-extent is
        // added to the origin.
        bool rotated = (part.Rotation & 1) == 1;
        double footprintWidth = rotated ? effectiveHeightMetres : effectiveWidthMetres;
        double footprintHeight = rotated ? effectiveWidthMetres : effectiveHeightMetres;
        // For example, origin x 3 m, bbox centre 5 m and footprint width 2 m give a centred x of
        // -1 m.
        double centredX = part.OriginXMetres - bboxCentreX + footprintWidth * 0.5;
        double centredY = part.OriginYMetres - bboxCentreY + footprintHeight * 0.5;
        // Blueprint y down to body y up

        return new Vec2D(centredX, -centredY);
    }

    /// <summary>
    /// The list as an array, sharing <see cref="Array.Empty{T}"/> when empty
    /// </summary>
    static T[] ToArray<T>(List<T> entries)
        => entries.Count == 0 ? Array.Empty<T>() : entries.ToArray();

    /// <summary>
    /// One throttled engine: the part, its resolved def, the authored thrust-per-throttle, its authored gimbal range (half-angle
    /// and centre), and its rest position, all immutable per blueprint
    /// </summary>
    /// <remarks>
    /// The per-step thrust aggregation needs exactly these, nothing post-load mutates them while loaded
    /// </remarks>
    public readonly record struct EngineThrustUnit(GridPart Part, PartDef Def,
        Vec2D RestBodyPosition, Vec2D RestBodyDirection, double ThrustPerThrottle,
        double GimbalRangeRad, double GimbalCentreRad, bool StaticallyCovered)
    {
    }

    /// <summary>
    /// One part's heat model: its projected area and its heat capacity
    /// </summary>
    public readonly record struct ThermalPart(double ProjectedArea, double HeatCapacity);

    /// <summary>
    /// A blueprint part paired with its resolved definition
    /// </summary>
    public readonly record struct PartEntry(GridPart Part, PartDef Def);

    /// <summary>
    /// One RCS part's nozzles, rest-pose nozzle positions and firing directions resolved to vessel body-local (centred) coordinates
    /// for static couple/worst-axis analysis
    /// </summary>
    public readonly record struct RcsPartUnit(string InstanceId, RcsNozzleUnit[] Nozzles);

    /// <summary>
    /// Index is the authored nozzle index, so it still names the right nozzle after inactive
    /// nozzles have been skipped.
    /// </summary>
    public readonly record struct RcsNozzleUnit(int Index, Vec2D RestBodyPosition, Vec2D RestBodyDirection,
        double Thrust);

    /// <summary>
    /// Blueprint parts grouped into <c>(Def, ProjectedArea, HeatCapacity)</c> classes - the heat exchange races the classes rather than the parts, so a hundred identical bricks do one comparison, not a hundred
    /// </summary>
    public sealed class ThermalClassMap
    {
        /// <summary>
        /// The class a blueprint part belongs to, by blueprint index
        /// </summary>
        public int[] ClassOf { get; }

        /// <summary>
        /// The blueprint index of one representative part per class
        /// </summary>
        public int[] Representative { get; }

        /// <summary>
        /// Blueprint indices grouped contiguously by class
        /// </summary>
        public int[] Members { get; }

        /// <summary>
        /// Offsets into <see cref="Members"/>: class <c>c</c>'s members are <c>Members[MemberStart[c] .. MemberStart[c + 1]]</c>
        /// </summary>
        public int[] MemberStart { get; }

        /// <summary>
        /// True for a class containing a breakable part. Only these can break - an unbreakable part can't break from heat, so
        /// a class of only plates can be skipped outright
        /// </summary>
        public bool[] Breakable { get; }

        public int Count { get { return Representative.Length; } }

        /// <summary>
        /// ClassOf and parts are both indexed by position in Parts, not by raw blueprint position;
        /// unresolved blueprint parts have no entry.
        /// </summary>
        internal ThermalClassMap(int[] classOf, int[] representative, IReadOnlyList<PartEntry> parts)
        {
            ClassOf = classOf;
            Representative = representative;
            MemberStart = new int[representative.Length + 1];
            // Counting sort, first pass: tally each class's size one slot to the right. For
            // example, ClassOf [0, 1, 0] gives MemberStart [0, 2, 1].
            for (int i = 0; i < classOf.Length; i++) MemberStart[classOf[i] + 1]++;
            // Prefix sum turns the counts into start offsets, so [0, 2, 1] becomes [0, 2, 3], and
            // the last entry equals the part count.
            for (int c = 0; c < representative.Length; c++) MemberStart[c + 1] += MemberStart[c];
            Members = new int[classOf.Length];
            Breakable = new bool[representative.Length];
            // A copy is used as the write cursor so MemberStart keeps the class starts. With
            // ClassOf [0, 1, 0], Members becomes [0, 2, 1].
            var fill = (int[])MemberStart.Clone();
            for (int i = 0; i < classOf.Length; i++)
            {
                Members[fill[classOf[i]]++] = i;
                // One breakable member is enough to mark its whole class breakable.
                if (parts[i].Part.Unbreakable is false)
                {
                    Breakable[classOf[i]] = true;
                }
            }
        }
    }

    // Reference identity on the def so two authored defs that happen to carry identical numbers stay separate classes

    sealed class ReferenceKeyComparer : IEqualityComparer<(PartDef Def, double Area, double Heat)>
    {
        public static readonly ReferenceKeyComparer Instance = new();

        /// <summary>
        /// Doubles are compared by their bits, so a NaN area matches another NaN with the same
        /// bits, while +0 and -0 count as different keys. Equals and GetHashCode must keep using
        /// the same rule.
        /// </summary>
        public bool Equals((PartDef Def, double Area, double Heat) a, (PartDef Def, double Area, double Heat) b)
            => ReferenceEquals(a.Def, b.Def)
            && BitConverter.DoubleToInt64Bits(a.Area) == BitConverter.DoubleToInt64Bits(b.Area)
            && BitConverter.DoubleToInt64Bits(a.Heat) == BitConverter.DoubleToInt64Bits(b.Heat);

        /// <summary>
        /// RuntimeHelpers.GetHashCode hashes the def by identity, which matches the ReferenceEquals
        /// test in Equals.
        /// </summary>
        public int GetHashCode((PartDef Def, double Area, double Heat) key)
            => HashCode.Combine(RuntimeHelpers.GetHashCode(key.Def),
                                BitConverter.DoubleToInt64Bits(key.Area),
                                BitConverter.DoubleToInt64Bits(key.Heat));
    }

    /// <summary>
    /// One anchor part reduced to its fixed rest pose, the spike pointing along the part's down axis
    /// </summary>
    public readonly record struct AnchorUnit(string InstanceId, bool Deploys,
        double ReachMetres, Vec2D FootRestBodyLocal, Vec2D SpikeDirRestBodyLocal);

    /// <summary>
    /// One wheel part reduced to its fixed rest pose
    /// </summary>
    public readonly record struct WheelUnit(string InstanceId, double Radius, double DriveTorqueNm,
        double SuspensionTravel, double SuspensionScale, double GripMu,
        double TargetSpeed, double MaxDriveAccel, double DampingRatio, Vec2D AxleRestBodyLocal);

    /// <summary>
    /// One drill part reduced to its fixed rest pose
    /// </summary>
    public readonly record struct DrillUnit(string InstanceId,
        double WidthMetres, double LengthMetres, double RateMetresPerSecond, double PowerDrawKw,
        Vec2D TipRestBodyLocal, Vec2D BitDirRestBodyLocal);

    /// <summary>
    /// One laser part: its authored spec, the muzzle / firing direction reduced to a fixed rest pose for casting, the per instance
    /// gate (<see cref="Armed"/>), and the bolt color chosen per instance
    /// </summary>
    public readonly record struct LaserUnit(string InstanceId, LaserSpec Spec, Vec2D MuzzleRestBodyLocal, Vec2D DirectionRestBodyLocal, bool Armed, FlameColor BoltColor);

    /// <summary>
    /// One sail's per part pose
    /// </summary>
    public readonly record struct SailUnit(GridPart Part, PartDef Def, Vec2D RestCentreBodyLocal, Vec2D RestAxisBody, double ThrustAt1Au);
}
