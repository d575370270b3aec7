using System.Collections.Generic;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// A part's command capability: whether it needs crew or a battery, and what it draws while
/// otherwise idle.
/// </summary>
public sealed class CommandSpec
{
    /// <summary>
    /// Default continuous draw of 0.01 kW, that is 10 W, for a command part that does not author
    /// one.
    /// </summary>
    public const double DefaultIdleDrawKw = 0.01;

    /// <summary>True when command needs crew to operate.</summary>
    public bool RequiresCrew { get; init; }

    /// <summary>True when command needs a battery.</summary>
    public bool RequiresBattery { get; init; }

    /// <summary>Continuous draw from the network while merely present.</summary>
    public double IdleDrawKw { get; init; } = DefaultIdleDrawKw;
}

/// <summary>
/// Tunable engine behaviour. Kept here so engines stay data-driven.
/// </summary>
public sealed class EngineSpec
{
    public const double DefaultAirFailurePressureKpa = 0.1;
    /// <summary>
    /// By default a solid grain may scale to at most twice the reference grain.
    /// </summary>
    public const double DefaultMaxGrainScale = 2.0;

    /// <summary>
    /// Declared explicitly because the copy constructor would otherwise remove the implicit
    /// parameterless one that object initializers rely on.
    /// </summary>
    public EngineSpec()
    {
    }

    /// <summary>Copy of <paramref name="source"/>.</summary>
    public EngineSpec(EngineSpec source)
    {
        // Every property is assigned here. A property added to the class must be added here too,
        // or copies lose it.
        MaxThrust = source.MaxThrust;
        IspVacuum = source.IspVacuum;
        IspSeaLevel = source.IspSeaLevel;
        FuelFlowRate = source.FuelFlowRate;
        FuelType = source.FuelType;
        FlameLengthCells = source.FlameLengthCells;
        FlameWidthCells = source.FlameWidthCells;
        Flame = source.Flame;
        MaxGimbalAngleRad = source.MaxGimbalAngleRad;
        GimbalOnByDefault = source.GimbalOnByDefault;
        ElectricDrawKw = source.ElectricDrawKw;
        AirBehaviour = source.AirBehaviour;
        AirFailure = source.AirFailure;
        AirFailurePressureKpa = source.AirFailurePressureKpa;
        CustomFuel = source.CustomFuel;
        FuelFeed = source.FuelFeed;
        FuelTag = source.FuelTag;
        NoShutdown = source.NoShutdown;
        FullThrottleOnly = source.FullThrottleOnly;
        ReferenceGrainKg = source.ReferenceGrainKg;
        MaxGrainScale = source.MaxGrainScale;
        ThrustCurve = source.ThrustCurve;
    }

    public double MaxThrust { get; init; }
    public double IspVacuum { get; init; }
    public double IspSeaLevel { get; init; }
    public double FuelFlowRate { get; init; }
    public FuelType FuelType { get; init; }

    /// <summary>Exhaust plume dimensions in grid cells (length, width).</summary>
    public double FlameLengthCells { get; init; }
    public double FlameWidthCells { get; init; }

    /// <summary>Exhaust plume style.</summary>
    public FlameStyle Flame { get; init; }

    /// <summary>Maximum gimbal deflection in radians.</summary>
    public double MaxGimbalAngleRad { get; init; }

    /// <summary>
    /// Default gimbal state. Null means the engine's default: on, except for solid motors.
    /// </summary>
    public bool? GimbalOnByDefault { get; init; }

    /// <summary>
    /// An authored value wins. When it is unset, solid motors default to gimbal off and all other
    /// engines to on.
    /// </summary>
    public bool GimbalEnabledByDefault => GimbalOnByDefault ?? !IsSolidMotor;

    /// <summary>Continuous electric draw.</summary>
    public double ElectricDrawKw { get; init; }

    /// <summary>How this engine uses air (<see cref="EngineAirBehaviour"/>).</summary>
    public EngineAirBehaviour AirBehaviour { get; init; }

    /// <summary>True when thrust scales with atmospheric pressure.</summary>
    public bool ThrustScalesWithPressure => AirBehaviour == EngineAirBehaviour.NeedsAir;

    /// <summary>True when the engine depends on a surrounding medium.</summary>
    public bool NeedsMedium => AirBehaviour is EngineAirBehaviour.NeedsAir
        or EngineAirBehaviour.NeedsWater;

    /// <summary>What happens when the engine loses its air supply.</summary>
    public EngineAirFailure AirFailure { get; init; }

    /// <summary>
    /// Ambient pressure at which an air-dependent engine flames out, 0.1 kPa by default.
    /// </summary>
    public double AirFailurePressureKpa { get; init; } = DefaultAirFailurePressureKpa;

    /// <summary>Custom propellant name; overrides <see cref="FuelType"/> when set.</summary>
    public string? CustomFuel { get; init; }

    /// <summary>Where the engine draws its propellant from.</summary>
    public EngineFuelFeed FuelFeed { get; init; }

    /// <summary>Fuel tag group this engine's flow is drained from.</summary>
    public string? FuelTag { get; init; }

    /// <summary>True when the engine cannot be shut down once lit.</summary>
    public bool NoShutdown { get; init; }

    /// <summary>True when the engine has no partial throttle: any nonzero command is full thrust.</summary>
    public bool FullThrottleOnly { get; init; }

    /// <summary>Thrust level actually commanded for a <paramref name="throttle"/> setting.</summary>
    public double CommandedLevel(double throttle)
    {
        // Written as !(throttle > 0) so that NaN, zero and negative settings all give 0. With
        // FullThrottleOnly, 0.3 gives 1; otherwise the setting passes through unchanged, including
        // values above 1.
        if (!(throttle > 0))
            return 0;
        return FullThrottleOnly ? 1 : throttle;
    }

    /// <summary>Reference grain mass of a solid motor.</summary>
    public double ReferenceGrainKg { get; init; }

    /// <summary>Largest grain scale relative to the reference grain.</summary>
    public double MaxGrainScale { get; init; } = DefaultMaxGrainScale;
    public SolidThrustCurve? ThrustCurve { get; init; }

    /// <summary>True for solid fuel.</summary>
    public bool IsSolidMotor => FuelType == FuelType.Solid;
}

/// <summary>A fuel tank.</summary>
public sealed class TankSpec
{
    /// <summary>Whether the tank's capacity is tapered automatically with its shape; on by default.</summary>
    public bool AutoTaper { get; init; } = true;

    /// <summary>Capacity → a copy carrying it (used when a tank part runs at a non-stock sizing).</summary>
    public TankSpec WithCapacity(double capacity) =>
        new() { Capacity = capacity, FuelType = FuelType, CustomFuel = CustomFuel,
                FuelTag = FuelTag, AutoTaper = AutoTaper };

    /// <summary>Total contained fuel capacity.</summary>
    public double Capacity { get; init; }
    public FuelType FuelType { get; init; }

    /// <summary>Custom propellant name; overrides <see cref="FuelType"/>.</summary>
    public string? CustomFuel { get; init; }

    /// <summary>Fuel tag group the tank joins.</summary>
    public string? FuelTag { get; init; }
}

/// <summary>
/// Jettison tuning for a launch escape part. Unless authored, it uses 8 m/s sideways, 6 m/s
/// jettison speed and an empty plume-nozzle list.
/// </summary>
public sealed class LaunchEscapeSpec
{
    /// <summary>Sideways kick on jettison, in m/s.</summary>
    public double LateralKickMetresPerSecond { get; init; } = 8.0;

    /// <summary>Jettison speed, in m/s.</summary>
    public double JettisonSpeedMetresPerSecond { get; init; } = 6.0;

    /// <summary>Nozzles that show the escape motor's plume.</summary>
    public IReadOnlyList<RcsNozzle> PlumeNozzles { get; init; } = [];
}

/// <summary>A reaction-control thruster block.</summary>
public sealed class RcsSpec
{
    /// <summary>Default effective specific impulse in seconds.</summary>
    public const double DefaultIsp = 780d;

    /// <summary>
    /// Declared explicitly because the copy constructor would otherwise remove the implicit
    /// parameterless one.
    /// </summary>
    public RcsSpec()
    {
    }

    /// <summary>Copy of <paramref name="source"/>.</summary>
    public RcsSpec(RcsSpec source)
    {
        // The nozzle and index lists are assigned by reference, so the copy shares them with the
        // source. A property added to the class must be added here too.
        Nozzles = source.Nozzles;
        ActiveNozzleIndices = source.ActiveNozzleIndices;
        Flame = source.Flame;
        FuelType = source.FuelType;
        CustomFuel = source.CustomFuel;
        Isp = source.Isp;
        ElectricDrawKw = source.ElectricDrawKw;
        FlameLengthCells = source.FlameLengthCells;
        FlameWidthCells = source.FlameWidthCells;
    }

    /// <summary>
    /// Pitch/yaw/roll nozzles.
    /// </summary>
    public IReadOnlyList<RcsNozzle> Nozzles { get; init; } = [];

    /// <summary>Indices into <see cref="Nozzles"/> that may fire.</summary>
    public IReadOnlyList<int> ActiveNozzleIndices { get; init; } = [];

    /// <summary>RCS fuel type.</summary>
    public FuelType FuelType { get; init; }

    /// <summary>Custom propellant name; overrides <see cref="FuelType"/>.</summary>
    public string? CustomFuel { get; init; }

    /// <summary>Continuous electric draw.</summary>
    public double ElectricDrawKw { get; init; }

    /// <summary>
    /// Effective specific impulse in seconds.
    /// </summary>
    public double Isp { get; init; } = DefaultIsp;

    public double FlameLengthCells { get; init; }
    public double FlameWidthCells { get; init; }

    /// <summary>
    /// Plume style for the nozzle flame effect.
    /// </summary>
    public FlameStyle Flame { get; init; }
}

/// <summary>A battery.</summary>
public sealed class BatterySpec
{
    public double CapacityKwh { get; init; }
}

/// <summary>A solar panel.</summary>
public sealed class SolarSpec
{
    public double GenerationKw { get; init; }
}

/// <summary>A radioisotope generator.</summary>
public sealed class RadioisotopeSpec
{
    public double Kw { get; init; }

    /// <summary>
    /// Half-life of the output, 87.7 years by default.
    /// </summary>
    public double HalfLifeYears { get; init; } = 87.7;

    /// <summary>
    /// Half-life while switched off; a positive value makes the generator switchable.
    /// </summary>
    public double? OffHalfLifeYears { get; init; }

    /// <summary>True when the generator can be switched off.</summary>
    public bool Switchable => OffHalfLifeYears is > 0;
}

/// <summary>A fuel cell.</summary>
public sealed class FuelCellSpec
{
    public double Kw { get; init; }
    public double KgPerKwh { get; init; }

    /// <summary>Custom reactant name.</summary>
    public string? CustomFuel { get; init; }
}

/// <summary>A solar sail.</summary>
public sealed class SailSpec
{
    /// <summary>Tear pressure in Pa.</summary>
    public double TearPressurePa { get; init; } = DefaultTearPressurePa;
    public const double DefaultTearPressurePa = 1d;

    /// <summary>
    /// Thrust (N) at 1 AU.
    /// </summary>
    public double ThrustAt1Au { get; init; }
}

/// <summary>A parachute.</summary>
public sealed class ParachuteSpec
{
    /// <summary>Highest safe deploy speed (m/s).</summary>
    public double SafeDeploySpeed { get; init; } = 250d;

    /// <summary>
    /// Minimum deploy airspeed (m/s).
    /// </summary>
    public double MinDeploySpeed { get; init; } = 3d;

    /// <summary>Partial-deploy scale-height fraction.</summary>
    public double PartialDeployScaleHeights { get; init; } = 0.82;

    /// <summary>Full-deploy scale-height fraction.</summary>
    public double FullDeployScaleHeights { get; init; } = 0.35;

    /// <summary>
    /// Canopy drag coefficient.
    /// </summary>
    public double DragCoefficient { get; init; } = 1.5;

    /// <summary>
    /// Canopy mass.
    /// </summary>
    public double CanopyMass { get; init; } = 30d;

    /// <summary>
    /// Canopy radius, for the disc-area drag.
    /// </summary>
    public double CanopyRadius { get; init; }

    /// <summary>
    /// Texture shown once the parachute is spent.
    /// </summary>
    public string? ExpendedTexture { get; init; }
}

/// <summary>A wheel.</summary>
public sealed class WheelSpec
{
    public double Radius { get; init; }

    public double DriveTorque { get; init; }

    public double SuspensionTravel { get; init; }

    public double GripMu { get; init; } = 1.2;

    /// <summary>
    /// Wheel tuning values.
    /// </summary>
    public WheelTuningSpec Tuning { get; init; }
}

/// <summary>
/// A separator.
/// </summary>
public sealed class SeparatorSpec
{
    /// <summary>
    /// Sleeve body texture. Null/empty when the part has no sleeve.
    /// </summary>
    public string? SleeveTexture { get; init; }

    /// <summary>
    /// Sleeve cap texture. Null/empty = no cap.
    /// </summary>
    public string? SleeveCapTexture { get; init; }

    /// <summary>
    /// Short sleeve cap texture. Null/empty = no cap.
    /// </summary>
    public string? SleeveCapShortTexture { get; init; }

    /// <summary>
    /// White sleeve body texture.
    /// </summary>
    public string? SleeveTextureWhite { get; init; }

    /// <summary>White sleeve cap texture.</summary>
    public string? SleeveCapTextureWhite { get; init; }

    /// <summary>White short sleeve cap texture.</summary>
    public string? SleeveCapShortTextureWhite { get; init; }

    /// <summary>
    /// True when the sleeve stretches.
    /// </summary>
    public bool SleeveStretch { get; init; }

    /// <summary>
    /// True when the sleeve rests open.
    /// </summary>
    public bool SleeveOpen { get; init; }

    public double Force { get; init; } = 4.0;
}

/// <summary>
/// A heat shield.
/// </summary>
public sealed class HeatShieldSpec
{
}

/// <summary>
/// A fairing.
/// </summary>
public sealed class FairingSpec
{
    /// <summary>Jettison data. Null = no jettison.</summary>
    public FairingJettisonSpec? Jettison { get; init; }
}

/// <summary>
/// A fin.
/// </summary>
public sealed class FinSpec
{
}

/// <summary>
/// A wing.
/// </summary>
public sealed class WingSpec
{
    /// <summary>Lift area in m².</summary>
    public double LiftAreaM2 { get; init; }

    /// <summary>
    /// Control surface deflection in radians.
    /// </summary>
    public double ControlDeflectionRad { get; init; }

    /// <summary>Lift slope per radian; 4.5 by default.</summary>
    public double LiftSlopePerRad { get; init; } = 4.5;

    /// <summary>Stall angle in radians; 0.26 by default.</summary>
    public double StallAngleRad { get; init; } = 0.26;
}

/// <summary>
/// A grabber.
/// </summary>
public sealed class GrabberSpec
{
}

/// <summary>
/// A hinge joint.
/// </summary>
public sealed class HingeSpec
{
    /// <summary>
    /// Hinge servos draw 1 kW while moving unless authored, twice the piston default of 0.5 kW.
    /// </summary>
    public const double DefaultServoDrawKw = 1.0;

    /// <summary>
    /// Minimum angle in degrees; <see langword="null"/> when not authored.
    /// </summary>
    public double? MinAngle { get; init; }

    /// <summary>
    /// Maximum angle in degrees; <see langword="null"/> when not authored.
    /// </summary>
    public double? MaxAngle { get; init; }

    /// <summary>Rest angle in degrees.</summary>
    public double RestAngle { get; init; }

    /// <summary>Power (kW) drawn while the servo is moving.</summary>
    public double ServoDrawKw { get; init; } = DefaultServoDrawKw;
}

/// <summary>
/// A piston.
/// </summary>
public sealed class PistonSpec
{
    public const double DefaultServoDrawKw = 0.5;

    /// <summary>
    /// For both speed and length the defaults satisfy min ≤ default ≤ max: 0.001 ≤ 0.5 ≤ 5 m/s and
    /// 0.01 ≤ 1 ≤ 10,000 m.
    /// </summary>
    public const double DefaultSpeedMetresPerSecond = 0.5;
    public const double DefaultMinSpeedMetresPerSecond = 0.001;
    public const double DefaultMaxSpeedMetresPerSecond = 5.0;

    public const double DefaultMinLengthMetres = 0.01;

    public const double DefaultMaxLengthMetres = 10000.0;
    public const double DefaultLengthMetres = 1.0;

    /// <summary>Power (kW) drawn while the servo is moving.</summary>
    public double ServoDrawKw { get; init; } = DefaultServoDrawKw;

    /// <summary>
    /// Servo speed in m/s.
    /// </summary>
    public double SpeedMetresPerSecond { get; init; } = DefaultSpeedMetresPerSecond;

    /// <summary>Minimum servo speed in m/s.</summary>
    public double MinSpeedMetresPerSecond { get; init; } = DefaultMinSpeedMetresPerSecond;

    /// <summary>Maximum servo speed in m/s.</summary>
    public double MaxSpeedMetresPerSecond { get; init; } = DefaultMaxSpeedMetresPerSecond;

    /// <summary>Minimum length in metres.</summary>
    public double MinLengthMetres { get; init; } = DefaultMinLengthMetres;

    /// <summary>Maximum length in metres.</summary>
    public double MaxLengthMetres { get; init; } = DefaultMaxLengthMetres;
}

/// <summary>
/// A bomb.
/// </summary>
public sealed class BombSpec
{
    /// <summary>
    /// Nuclear yields span 1 kt to 50,000 kt (50 Mt) and default to 15 kt.
    /// </summary>
    public const double NuclearMinYieldKt = 1;
    public const double NuclearDefaultYieldKt = 15;
    public const double NuclearMaxYieldKt = 50_000;

    /// <summary>
    /// Yields are in kilotons. 1/100,000 kt is 10 kg, 1/10,000 kt is 100 kg and 0.9 kt is 900 t.
    /// The conventional maximum stays below the nuclear minimum of 1 kt, so the two ranges do not
    /// overlap.
    /// </summary>
    public const double ConventionalMinYieldKt = 1.0 / 100_000;
    public const double ConventionalDefaultYieldKt = 1.0 / 10_000;
    public const double ConventionalMaxYieldKt = 0.9;

    public BombKind Kind { get; init; }

    /// <summary>Minimum yield; null when not authored.</summary>
    public double? MinYieldKt { get; init; }

    /// <summary>Default yield; null when not authored.</summary>
    public double? DefaultYieldKt { get; init; }

    /// <summary>Maximum yield; null when not authored.</summary>
    public double? MaxYieldKt { get; init; }

    public bool IsConventional => Kind == BombKind.Conventional;
}

/// <summary>
/// Ballast.
/// </summary>
public sealed class BallastSpec
{
}

/// <summary>
/// A balloon.
/// </summary>
public sealed class BalloonSpec
{
    /// <summary>
    /// Envelope height fraction.
    /// </summary>
    public double EnvelopeHeightFraction { get; init; } = DefaultEnvelopeHeightFraction;
    public const double DefaultEnvelopeHeightFraction = 0.8;
}

/// <summary>
/// A cargo bay with <see cref="Slots"/> slots under the mass cap <see cref="MaxMassKg"/>.
/// </summary>
public sealed class StorageSpec
{
    /// <summary>
    /// Slot ceiling.
    /// </summary>
    public const int MaxSlots = 24;

    /// <summary>
    /// Mass cap ceiling.
    /// </summary>
    public const double MaxMassLimitKg = 50_000;

    /// <summary>Cargo mass cap in kg.</summary>
    public double MaxMassKg { get; init; } = 8000;

    /// <summary>
    /// Number of cargo slots.
    /// </summary>
    public int Slots { get; init; } = 12;
}

/// <summary>
/// Flight termination.
/// </summary>
public sealed class FlightTerminationSpec
{
}
