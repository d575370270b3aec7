/*
 * Describes script sensors to the type system: whether a sensor carries a selection string, what
 * that string defaults to and which values are valid, whether it reads a part, and what value type
 * it yields. The selection helpers agree on the same four sensors. The two body sensors accept any
 * non-blank name, while the other two accept only exact enum member names. TypeOf gives each
 * sensor either Boolean or a number with a unit, and falls back to a scalar number for any sensor
 * it does not list.
 */
namespace GarleZa.Core.Scripting;

using GarleZa.Core.Sim;

public static class ProgramSensorTypes
{
    /// <summary>
    /// DefaultSelection returns non-null for exactly these four sensors.
    /// </summary>
    public static bool HasSelection(ProgramSensorKind sensor) =>
        sensor is ProgramSensorKind.PrimaryBodyIs or
               ProgramSensorKind.SasModeIs or
               ProgramSensorKind.GuidanceOutcomeIs or
               ProgramSensorKind.TargetPrimaryBodyIs;

    /// <summary>
    /// These are the selection sensors whose text names a body rather than an enum member.
    /// </summary>
    public static bool SelectsBody(ProgramSensorKind sensor) =>
        sensor is ProgramSensorKind.PrimaryBodyIs or ProgramSensorKind.TargetPrimaryBodyIs;

    /// <summary>
    /// The enum defaults come from ToString, so they are member names in the exact form
    /// IsValidSelection compares against. Sensors without a selection get null.
    /// </summary>
    public static string? DefaultSelection(ProgramSensorKind sensor) => sensor switch
    {
        ProgramSensorKind.PrimaryBodyIs or ProgramSensorKind.TargetPrimaryBodyIs => "earth",
        ProgramSensorKind.SasModeIs => SasHoldMode.Hold.ToString(),
        ProgramSensorKind.GuidanceOutcomeIs => GuidanceOutcome.Done.ToString(),
        _ => null,
    };

    /// <summary>
    /// Body names are only checked for being non-blank here, not against any list of bodies.
    /// Enum.TryParse also accepts numeric text and surrounding whitespace, so the ToString
    /// round-trip requires the canonical name: " Hold " or a number parses, but its ToString no
    /// longer equals the input. IsDefined rejects numbers with no member. The literal "None" is
    /// accepted before any parsing, and Running is refused even though it parses. Sensors without a
    /// selection accept any text.
    /// </summary>
    public static bool IsValidSelection(ProgramSensorKind sensor, string selection) => sensor switch
    {
        ProgramSensorKind.PrimaryBodyIs or ProgramSensorKind.TargetPrimaryBodyIs =>
            !String.IsNullOrWhiteSpace(selection),
        ProgramSensorKind.SasModeIs =>
            Enum.TryParse(selection, out SasHoldMode mode) && Enum.IsDefined(mode) && SasAimRule.ProgramSelectable(mode)
            && mode.ToString() == selection,
        ProgramSensorKind.GuidanceOutcomeIs =>
            selection is "None" || Enum.TryParse(selection, out GuidanceOutcome outcome)
            && Enum.IsDefined(outcome) && outcome != GuidanceOutcome.Running && outcome.ToString() == selection,
        _ => true,
    };

    /// <summary>
    /// Relies on the declaration order of ProgramSensorKind: two contiguous ranges count as part
    /// sensors. Inserting or moving a member inside or next to those bounds changes the result
    /// without any other edit. The pattern "and" binds tighter than "or", so the two ranges are
    /// tested separately.
    /// </summary>
    public static bool IsPartSensor(ProgramSensorKind sensor) =>
        sensor is >= ProgramSensorKind.JointAngle and <= ProgramSensorKind.BatteryConnected or
                  >= ProgramSensorKind.CrossfeedOpen and <= ProgramSensorKind.BatteryCharge;

    /// <summary>
    /// The C# compiler rejects a switch arm that an earlier arm already covers, so each sensor
    /// constant can appear in only one arm even though several types repeat across arms. The four
    /// selection sensors are Boolean. Any sensor not listed falls to the last arm and is typed as a
    /// plain scalar number, with no error.
    /// </summary>
    public static ProgramType TypeOf(ProgramSensorKind sensor) => sensor switch
    {
        ProgramSensorKind.PrimaryBodyIs or ProgramSensorKind.SasModeIs or
            ProgramSensorKind.GuidanceOutcomeIs or ProgramSensorKind.HasLiquid or
            ProgramSensorKind.HasSolidGround or ProgramSensorKind.BreathableAir or
            ProgramSensorKind.TargetEngineFiring or ProgramSensorKind.TargetLanded or
            ProgramSensorKind.TargetInAtmosphere or ProgramSensorKind.TargetIsBody or
            ProgramSensorKind.TargetIsAstronaut or ProgramSensorKind.TargetPrimaryBodyIs or
            ProgramSensorKind.CrossfeedOpen or ProgramSensorKind.PortDocked or
            ProgramSensorKind.WinchAttached or ProgramSensorKind.Connected or
            ProgramSensorKind.TargetTransmits or ProgramSensorKind.Piloted or
            ProgramSensorKind.FuelTransferRunning or ProgramSensorKind.TargetInContact =>
            ProgramType.Boolean,

        ProgramSensorKind.TargetTransmitValue or ProgramSensorKind.CrewAboard or
            ProgramSensorKind.CabinCrew or ProgramSensorKind.TimeWarpRate or
            ProgramSensorKind.PartCount or ProgramSensorKind.DryEngines or
            ProgramSensorKind.MessageData or ProgramSensorKind.BodyGravParameter =>
            ProgramType.Number(ProgramUnit.Scalar),
        ProgramSensorKind.TargetTransmitAge or ProgramSensorKind.BurnTimeRemaining or
            ProgramSensorKind.OrbitalPeriod or ProgramSensorKind.WorldTime or
            ProgramSensorKind.MissionElapsed or ProgramSensorKind.TimeToApoapsis or
            ProgramSensorKind.TimeToPeriapsis =>
            ProgramType.Number(ProgramUnit.Seconds),
        ProgramSensorKind.TargetTransmitDistance or ProgramSensorKind.BodyRadius or
            ProgramSensorKind.AtmosphereHeight or ProgramSensorKind.SoiRadius or
            ProgramSensorKind.DistanceFromCenter or ProgramSensorKind.SemiMajorAxis or
            ProgramSensorKind.SeaLevel or ProgramSensorKind.HighestGround or
            ProgramSensorKind.TargetAltitude or ProgramSensorKind.WinchRopeLength or
            ProgramSensorKind.PistonLength or ProgramSensorKind.AltitudeAgl or
            ProgramSensorKind.AltitudeAsl or ProgramSensorKind.ApoapsisAltitude or
            ProgramSensorKind.PeriapsisAltitude or ProgramSensorKind.TargetDistance =>
            ProgramType.Number(ProgramUnit.Metres),
        ProgramSensorKind.TargetTransmitAngle or ProgramSensorKind.HingeTurnsTo or
            ProgramSensorKind.HingeCwLimit or ProgramSensorKind.HingeCcwLimit or
            ProgramSensorKind.GimbalCenter or ProgramSensorKind.GimbalAngle or
            ProgramSensorKind.PositionAngle or ProgramSensorKind.TrueAnomaly or
            ProgramSensorKind.PeriapsisAngle or ProgramSensorKind.Angle or
            ProgramSensorKind.Pitch or ProgramSensorKind.VelocityPitch or
            ProgramSensorKind.JointAngle or ProgramSensorKind.TargetBearing =>
            ProgramType.Number(ProgramUnit.Radians),

        ProgramSensorKind.LiquidDensity or ProgramSensorKind.AirDensity =>
            ProgramType.Number(ProgramUnit.KilogramsPerCubicMetre),
        ProgramSensorKind.SurfacePressure or ProgramSensorKind.DynamicPressure or
            ProgramSensorKind.AtmosphericPressure =>
            ProgramType.Number(ProgramUnit.Pascals),
        ProgramSensorKind.Sunlight or
            ProgramSensorKind.Eccentricity or ProgramSensorKind.ThrustToWeight or
            ProgramSensorKind.MaxThrustToWeight =>
            ProgramType.Number(ProgramUnit.Scalar),
        ProgramSensorKind.StageFuelMass or
            ProgramSensorKind.DryMass or ProgramSensorKind.Mass =>
            ProgramType.Number(ProgramUnit.Kilograms),
        ProgramSensorKind.Thrust or ProgramSensorKind.MaxThrust =>
            ProgramType.Number(ProgramUnit.Newtons),
        ProgramSensorKind.SuitOxygen =>
            ProgramType.Number(ProgramUnit.Seconds),
        ProgramSensorKind.HingeTurnSpeed or ProgramSensorKind.HingeReturnSpeed or
            ProgramSensorKind.AngularVelocity =>
            ProgramType.Number(ProgramUnit.RadiansPerSecond),
        ProgramSensorKind.BatteryCharge or ProgramSensorKind.FuelFraction or
            ProgramSensorKind.ElectricChargeFraction or ProgramSensorKind.Throttle or
            ProgramSensorKind.HeatFraction or ProgramSensorKind.PartFuelFraction or
            ProgramSensorKind.PartTemperatureFraction or
            ProgramSensorKind.EngineThrustLevel or
            ProgramSensorKind.DeployProgress or ProgramSensorKind.CabinCondition =>
            ProgramType.Number(ProgramUnit.Fraction),
        ProgramSensorKind.DeltaVRemaining or ProgramSensorKind.TargetRelativeSpeed or
            ProgramSensorKind.TargetClosingSpeed or
            ProgramSensorKind.TargetRelativeHorizontalSpeed or
            ProgramSensorKind.TargetRelativeVerticalSpeed or
            ProgramSensorKind.CircularOrbitSpeed or ProgramSensorKind.EscapeSpeed or
            ProgramSensorKind.Speed or ProgramSensorKind.VerticalSpeed or
            ProgramSensorKind.HorizontalSpeed =>
            ProgramType.Number(ProgramUnit.MetresPerSecond),
        ProgramSensorKind.LocalGravity =>
            ProgramType.Number(ProgramUnit.MetresPerSecondSquared),
        ProgramSensorKind.EngineHasFuel or ProgramSensorKind.EngineFiring or
            ProgramSensorKind.EngineEnabled or ProgramSensorKind.SolidBurning or
            ProgramSensorKind.ParachuteStowed or ProgramSensorKind.ParachuteReefed or
            ProgramSensorKind.ParachuteFull or ProgramSensorKind.ParachuteCut or
            ProgramSensorKind.LightsOn or ProgramSensorKind.DrillOn or
            ProgramSensorKind.LaserOn or ProgramSensorKind.WheelEnabled or
            ProgramSensorKind.ControlSurfaceEnabled or ProgramSensorKind.BatteryConnected or
            ProgramSensorKind.PartMoving or ProgramSensorKind.PartTouchingGround or
            ProgramSensorKind.GrabberHolding or ProgramSensorKind.PartOnCraft or
            ProgramSensorKind.HasOrbit or ProgramSensorKind.OrbitIsElliptic or
            ProgramSensorKind.InAtmosphere or ProgramSensorKind.Landed or
            ProgramSensorKind.EngineOn or ProgramSensorKind.EnginesFlamedOut or
            ProgramSensorKind.RcsEnabled or ProgramSensorKind.SasEnabled or
            ProgramSensorKind.HasTarget =>
            ProgramType.Boolean,
        _ => ProgramType.Number(ProgramUnit.Scalar),
    };
}
