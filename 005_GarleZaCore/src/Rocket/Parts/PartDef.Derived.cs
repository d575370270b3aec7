namespace GarleZa.Core.Rocket.Parts;

/// <summary>What a <see cref="PartDef"/> is and does, read off its component blocks.</summary>
public sealed partial record PartDef
{
    /// <summary>Smallest and largest side a part may have, metres.</summary>
    public const double MinSizeMetres = 0.01, MaxSizeMetres = 1e13;

    /// <summary>Relative density of a part that authors none (neutral in water).</summary>
    public const double DefaultRelativeDensity = 1.0;

    /// <summary>True when <paramref name="metres"/> is a usable part side.</summary>
    public static bool IsValidSize(double metres) => double.IsFinite(metres) && metres is >= MinSizeMetres and <= MaxSizeMetres;

    /// <summary>
    /// The part's main category. The roles that must be a part's main type and that parts carry on their own
    /// (joint, rope, grabber, bomb) come first; then the order the part editor sorts its probe in (command, crew,
    /// engine, RCS, generators, tank, solar, sail, battery, parachute, wheel, docking, heat shield, fairing, wing);
    /// then the remaining single-purpose blocks. A part with none of them is <see cref="PartCategory.Generic"/>.
    /// </summary>
    public PartCategory Category =>
        Hinge != null || Piston != null ? PartCategory.Joint
        : Rope != null ? PartCategory.Rope
        : Grabber != null ? PartCategory.Grabber
        : Bomb != null ? PartCategory.Bomb
        : Command != null ? PartCategory.Command
        : Crew != null ? PartCategory.Habitation
        : Engine != null || LaunchEscape != null ? PartCategory.Propulsion
        : Rcs != null ? PartCategory.Rcs
        : Radioisotope != null || FuelCell != null ? PartCategory.Power
        : Tank != null ? PartCategory.Fuel
        : Solar != null ? PartCategory.SolarPanel
        : Sail != null ? PartCategory.Sail
        : Battery != null || ReactionWheelTorque > 0 ? PartCategory.Power
        : Parachute != null ? PartCategory.Recovery
        : Wheel != null ? PartCategory.Wheel
        : Docking != null ? PartCategory.Docking
        : HeatShield != null ? PartCategory.HeatShield
        : Fairing != null ? PartCategory.Fairing
        : Wing != null ? PartCategory.Aero
        : Separator != null ? PartCategory.Separator
        : Winch != null ? PartCategory.Winch
        : Drill != null ? PartCategory.Drill
        : Laser != null ? PartCategory.Laser
        : FlightTermination != null ? PartCategory.FlightTermination
        : Fin != null ? PartCategory.Fin
        : PartCategory.Generic;

    public bool ActsAsSeparator => Separator != null;
    public double SeparationForce => Separator?.Force ?? 0;
    /// <summary>Hinges turn, pistons slide, everything else is welded.</summary>
    public JointKind JointKind => Hinge != null ? JointKind.Revolute : Piston != null ? JointKind.Prismatic : JointKind.Weld;
    /// <summary>Hinge limits, radians from the rest angle; null is unbounded.</summary>
    public double? JointMinAngle => Hinge?.MinAngle;
    public double? JointMaxAngle => Hinge?.MaxAngle;
    public double JointRestAngle => Hinge?.RestAngle ?? 0;
    public double JointServoDrawKw => Hinge?.ServoDrawKw ?? Piston?.ServoDrawKw ?? 0;

    // Engine.
    public double MaxThrust => Engine?.MaxThrust ?? 0;
    public double IspVacuum => Engine?.IspVacuum ?? 0;
    public double IspSeaLevel => Engine?.IspSeaLevel ?? 0;
    /// <summary>Authored flow, kg/s; negative for an engine that makes propellant.</summary>
    public double FuelFlowRate => Engine?.FuelFlowRate ?? 0;
    public FuelType FuelType => Engine?.FuelType ?? Tank?.FuelType ?? Rcs?.FuelType ?? default;
    public FlameStyle? Flame => Engine?.Flame ?? Rcs?.Flame;
    public double FlameLengthCells => Engine?.FlameLengthCells ?? 0;
    public double FlameWidthCells => Engine?.FlameWidthCells ?? 0;
    public double MaxGimbalAngleRad => Engine?.MaxGimbalAngleRad ?? 0;
    /// <summary>Engine draw, kW; negative for an engine that generates.</summary>
    public double ElectricDrawKw => Engine?.ElectricDrawKw ?? 0;
    public bool BurnsPropellant => Engine is { FuelFlowRate: > 0 };
    public bool MakesPropellant => Engine is { FuelFlowRate: < 0 };
    public bool IsElectricEngine => Engine is { ElectricDrawKw: > 0 };
    public bool IsPropeller => Engine is { AirBehaviour: EngineAirBehaviour.NeedsAir };
    /// <summary>Engines (and escape motors) can be clustered on one placement.</summary>
    public bool SupportsEngineMultiplier => Engine != null;
    /// <summary>True for an engine whose mount face is authored at the bottom, so it exhausts through its top.</summary>
    public bool ThrustWorksAtTopFace => Engine != null && FaceBottom == FaceKind.EngineTop && FaceTop != FaceKind.EngineTop;

    /// <summary>Propellant burned at full throttle, kg/s (0 for an engine that burns none).</summary>
    public double EffectiveMassFlow() => BurnsPropellant ? Engine!.FuelFlowRate : 0;

    /// <summary>Thrust against vacuum thrust at a pressure ratio (0 vacuum, 1 sea level): the Isp falls linearly
    /// from vacuum to sea level for an engine that loses thrust in air; other engines keep theirs.</summary>
    public double AtmosphericThrustScale(double pressureRatio)
    {
        if (Engine is not { AirBehaviour: EngineAirBehaviour.LosesThrust } e || e.IspVacuum <= 0 || e.IspSeaLevel <= 0)
            return 1;
        double p = Math.Max(0, pressureRatio);
        return Math.Max(0, (e.IspVacuum + (e.IspSeaLevel - e.IspVacuum) * p) / e.IspVacuum);
    }

    /// <summary>Thrust against vacuum thrust in <paramref name="air"/>; an air-breathing engine follows the live air.</summary>
    public double AtmosphericThrustScale(AmbientAir air) =>
        IsPropeller ? air.AirThrust : AtmosphericThrustScale(air.PressureRatio);

    /// <summary>Propellant flow against vacuum flow in <paramref name="air"/>: an engine that keeps its thrust in air
    /// burns more instead (vacuum Isp over the Isp at this pressure); an air-breathing one throttles with the air.</summary>
    public double AtmosphericFlowScale(AmbientAir air)
    {
        if (IsPropeller) return air.AirThrust;
        if (Engine is not { AirBehaviour: EngineAirBehaviour.KeepsThrust } e || e.IspVacuum <= 0 || e.IspSeaLevel <= 0)
            return 1;
        double isp = e.IspVacuum + (e.IspSeaLevel - e.IspVacuum) * Math.Max(0, air.PressureRatio);
        return isp > 0 ? e.IspVacuum / isp : 1;
    }

    /// <summary>The sea-level thrust the engine is designed at, against its vacuum thrust.</summary>
    public double DesignThrustScale() => AtmosphericThrustScale(AmbientAir.SeaLevel);

    // RCS.
    public IReadOnlyList<RcsNozzle> RcsNozzles => Rcs?.Nozzles ?? [];
    /// <summary>The nozzles that fire; empty means all of them.</summary>
    public IReadOnlyList<int> ActiveRcsNozzleIndices => Rcs?.ActiveNozzleIndices ?? [];
    /// <summary>
    /// Whether nozzle <paramref name="index"/> fires on the part placed by <paramref name="attachmentId"/>:
    /// the listed nozzles; with none listed every nozzle, save that a part mounted by an attachment
    /// keeps still those whose exhaust blows into its mount.
    /// </summary>
    public bool IsNozzleActive(string? attachmentId, int index)
    {
        if (ActiveRcsNozzleIndices.Count > 0) return ActiveRcsNozzleIndices.Contains(index);
        if (attachmentId is null || index < 0 || index >= RcsNozzles.Count) return true;
        foreach (var mount in Attachments)
            // The thrust pushes opposite the exhaust, so a nozzle pushing away from the mount blows into it.
            if (mount.Id == attachmentId) return RcsNozzles[index].ThrustDirection.Dot(mount.Facing) >= 0;
        return true;
    }

    // Crew, power, tanks.
    public int CrewCapacity => Crew?.Capacity ?? 0;
    /// <summary>Crew aboard at launch when none was chosen: the authored count, else every seat.</summary>
    public int CrewLaunchDefault => Crew is { } c ? Math.Min(c.LaunchCount ?? c.Capacity, c.Capacity) : 0;
    public double LifeSupportDrawKwPerSeat => Crew?.LifeSupportDrawKw ?? 0;
    public double IdleElectricDrawKw => Command?.IdleDrawKw ?? 0;
    public double MaxChargeKwh => Battery?.CapacityKwh ?? 0;
    public double ElectricGenerationKw => Solar?.GenerationKw ?? 0;
    public double FuelCapacity => Tank?.Capacity ?? 0;
    /// <summary>Heat capacity, J/K.</summary>
    public double ThermalMass => DryMass * SpecificHeat;
    public double EffectiveRelativeDensity => RelativeDensity ?? DefaultRelativeDensity;
    /// <summary>A part with a white base texture takes a tint colour.</summary>
    public bool SupportsTintColor => TextureWhiteRef != null;

    // Wheel, wing, parachute, drill, fairing.
    public double WheelRadius => Wheel?.Radius ?? 0;
    public double WheelDriveTorque => Wheel?.DriveTorque ?? 0;
    public double WheelSuspensionTravel => Wheel?.SuspensionTravel ?? 0;
    public double WheelGripMu => Wheel?.GripMu ?? 0;
    public WheelTuningSpec? WheelTuning => Wheel?.Tuning;
    public double WingLiftAreaM2 => Wing?.LiftAreaM2 ?? 0;
    public double WingControlDeflectionRad => Wing?.ControlDeflectionRad ?? 0;
    public double ParachuteCanopyRadius => Parachute?.CanopyRadius ?? 0;
    public double ParachuteSafeDeploySpeed => Parachute?.SafeDeploySpeed ?? 0;
    public double ParachuteMinDeploySpeed => Parachute?.MinDeploySpeed ?? 0;
    public double ParachuteDragCoefficient => Parachute?.DragCoefficient ?? 0;
    public double ParachuteCanopyMass => Parachute?.CanopyMass ?? 0;
    public double ParachutePartialDeployScaleHeights => Parachute?.PartialDeployScaleHeights ?? 0;
    public double ParachuteFullDeployScaleHeights => Parachute?.FullDeployScaleHeights ?? 0;
    public double DrillWidthMetres => Drill?.WidthMetres ?? 0;
    public double DrillRateMetresPerSecond => Drill?.RateMetresPerSecond ?? 0;
    public double DrillPowerDrawKw => Drill?.PowerDrawKw ?? 0;
    public FairingJettisonSpec? FairingJettison => Fairing?.Jettison;

    // Faces: 0 top, 1 right, 2 bottom, 3 left.
    public bool HasAuthoredFaceKinds => FaceKindsAuthored;
    public bool HasFaceSpans => FaceTopSpan != null || FaceRightSpan != null || FaceBottomSpan != null || FaceLeftSpan != null;
    public FaceSpan? FaceSpanOf(int face) => (face & 3) switch
    {
        0 => FaceTopSpan, 1 => FaceRightSpan, 2 => FaceBottomSpan, _ => FaceLeftSpan,
    };
    /// <summary>Length of a face's side, metres: the width for top and bottom, the height for the sides.</summary>
    public double FaceSideMetres(int face) => (face & 1) == 0 ? Width : Height;
}
