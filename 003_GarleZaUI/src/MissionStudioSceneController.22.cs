using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

/// <summary>Mission Studio: design a playthrough visually — chart events, conditions, and actions as blocks — then hand off to the program. Scripting & programming, with a pictorial interface.</summary>
internal sealed partial class MissionStudioSceneController
{
    private static string SensorLabel(ProgramSensorKind sensor) => sensor switch
    {
        ProgramSensorKind.MissionTime => Loc.T("Mission time"), ProgramSensorKind.MessageValue => Loc.T("Received message data"),
        ProgramSensorKind.AltitudeTerrain => Loc.T("Altitude above ground"), ProgramSensorKind.AltitudeSeaLevel => Loc.T("Altitude above sea level"),
        ProgramSensorKind.Speed => Loc.T("Speed"), ProgramSensorKind.VerticalSpeed => Loc.T("Vertical speed (+ up)"),
        ProgramSensorKind.HorizontalSpeed => Loc.T("Horizontal speed (+ right)"), ProgramSensorKind.DynamicPressure => Loc.T("Dynamic pressure"),
        ProgramSensorKind.Apoapsis => Loc.T("Apoapsis altitude"), ProgramSensorKind.Periapsis => Loc.T("Periapsis altitude"),
        ProgramSensorKind.TimeToApoapsis => Loc.T("Time to apoapsis"), ProgramSensorKind.TimeToPeriapsis => Loc.T("Time to periapsis"),
        ProgramSensorKind.Eccentricity => Loc.T("Orbit eccentricity"), ProgramSensorKind.HasOrbit => Loc.T("Has orbit solution"), ProgramSensorKind.IsElliptic => Loc.T("Orbit is elliptic"),
        ProgramSensorKind.FuelRemaining => Loc.T("Fuel remaining"), ProgramSensorKind.BatteryRemaining => Loc.T("Battery remaining"), ProgramSensorKind.Mass => Loc.T("Mass"),
        ProgramSensorKind.ThrustToWeight => Loc.T("Thrust-to-weight now"), ProgramSensorKind.Heading => Loc.T("Inertial angle"),
        ProgramSensorKind.Pitch => Loc.T("Pitch (0 up · + right)"), ProgramSensorKind.VelocityPitch => Loc.T("Velocity pitch (0 up · + right)"),
        ProgramSensorKind.AngularVelocity => Loc.T("Angular velocity"), ProgramSensorKind.Throttle => Loc.T("Throttle"),
        ProgramSensorKind.InAtmosphere => Loc.T("In atmosphere"), ProgramSensorKind.Landed => Loc.T("Landed"), ProgramSensorKind.EngineOn => Loc.T("Engine on"),
        ProgramSensorKind.FuelExhausted => Loc.T("Engines flamed out"), ProgramSensorKind.RcsEnabled => Loc.T("RCS enabled"), ProgramSensorKind.SasEnabled => Loc.T("SAS enabled"),
        ProgramSensorKind.ThrustNow => Loc.T("Thrust now"), ProgramSensorKind.MaxThrust => Loc.T("Thrust at full throttle"), ProgramSensorKind.MaxTwr => Loc.T("Thrust-to-weight at full throttle"),
        ProgramSensorKind.PropellantRemaining => Loc.T("Fuel the lit engines can burn"), ProgramSensorKind.DryMass => Loc.T("Mass without fuel"),
        ProgramSensorKind.Gravity => Loc.T("Local gravity"), ProgramSensorKind.Pressure => Loc.T("Atmospheric pressure"), ProgramSensorKind.AtmosphereDensity => Loc.T("Air density"),
        ProgramSensorKind.HasTarget => Loc.T("Has target"), ProgramSensorKind.Distance => Loc.T("Target distance"), ProgramSensorKind.Bearing => Loc.T("Target bearing"),
        ProgramSensorKind.RelativeSpeed => Loc.T("Target relative speed"), ProgramSensorKind.ClosingSpeed => Loc.T("Target closing speed (+ closer)"),
        ProgramSensorKind.TargetCrossSpeed => Loc.T("Target relative horizontal speed (+ right)"), ProgramSensorKind.TargetVerticalSpeed => Loc.T("Target relative vertical speed (+ up)"),
        ProgramSensorKind.TargetEngineOn => Loc.T("Target engine firing"), ProgramSensorKind.TargetLanded => Loc.T("Target landed"),
        ProgramSensorKind.TargetInAtmosphere => Loc.T("Target in atmosphere"), ProgramSensorKind.TargetAltitude => Loc.T("Target altitude above sea level"),
        ProgramSensorKind.TargetIsBody => Loc.T("Target is a body"), ProgramSensorKind.TargetIsAstronaut => Loc.T("Target is an astronaut"), ProgramSensorKind.TargetBody => Loc.T("Target's body is"),
        ProgramSensorKind.DeltaV => Loc.T("Delta-v remaining"),
        ProgramSensorKind.BurnTimeLeft => Loc.T("Burn time left"),
        ProgramSensorKind.OrbitalPeriod => Loc.T("Orbital period"),
        ProgramSensorKind.Heat => Loc.T("Heat"),
        ProgramSensorKind.CrewAboard => Loc.T("Crew aboard"),
        ProgramSensorKind.CabinCondition => Loc.T("Cabin condition"),
        ProgramSensorKind.SuitOxygen => Loc.T("Suit oxygen"),
        ProgramSensorKind.WarpRate => Loc.T("Time warp rate"),
        ProgramSensorKind.PartCount => Loc.T("Part count"),
        ProgramSensorKind.PiloterBodyId => Loc.T("Current body is"),
        ProgramSensorKind.SasModeId => Loc.T("SAS mode is"),
        ProgramSensorKind.GuidanceOutcomeId => Loc.T("Guidance outcome is"),
        ProgramSensorKind.BodyRadius => Loc.T("Body radius"),
        ProgramSensorKind.BodyGm => Loc.T("Body GM"),
        ProgramSensorKind.AtmosphereHeight => Loc.T("Atmosphere height"),
        ProgramSensorKind.SphereOfInfluenceRadius => Loc.T("Sphere of influence radius"),
        ProgramSensorKind.DistanceFromCenter => Loc.T("Distance from body center"),
        ProgramSensorKind.AngleAround => Loc.T("Angle around body"),
        ProgramSensorKind.TrueAnomaly => Loc.T("True anomaly"),
        ProgramSensorKind.PeriapsisDirection => Loc.T("Periapsis direction"),
        ProgramSensorKind.SemiMajorAxis => Loc.T("Semi-major axis"),
        ProgramSensorKind.CircularSpeedHere => Loc.T("Circular orbit speed here"),
        ProgramSensorKind.EscapeSpeed => Loc.T("Escape speed here"),
        ProgramSensorKind.WorldTime => Loc.T("World time"),
        ProgramSensorKind.EnginesDry => Loc.T("Dry engines"),
        ProgramSensorKind.BodyHasLiquid => Loc.T("Body has liquid"),
        ProgramSensorKind.SeaLevelHeight => Loc.T("Sea level height"),
        ProgramSensorKind.LiquidDensity => Loc.T("Liquid density"),
        ProgramSensorKind.BodyHasSurface => Loc.T("Body has solid ground"),
        ProgramSensorKind.SurfacePressure => Loc.T("Surface air pressure"),
        ProgramSensorKind.HighestSurface => Loc.T("Highest ground"),
        ProgramSensorKind.IsBreathable => Loc.T("Breathable air here"),
        ProgramSensorKind.IsSunlit => Loc.T("Sunlight"),
        ProgramSensorKind.Connected => Loc.T("Connected"),
        ProgramSensorKind.HasTargetTransmission => Loc.T("Target transmits"),
        ProgramSensorKind.TargetTransmissionValue => Loc.T("Target transmission value"),
        ProgramSensorKind.TargetTransmissionAge => Loc.T("Target transmission age"),
        ProgramSensorKind.TargetTransmissionDistance => Loc.T("Target transmission distance"),
        ProgramSensorKind.TargetTransmissionBearing => Loc.T("Target transmission bearing"),
        ProgramSensorKind.Piloted => Loc.T("Piloted"),
        ProgramSensorKind.TransferActive => Loc.T("Fuel transfer running"),
        ProgramSensorKind.TargetInContact => Loc.T("Target in contact"),
        _ when ProgramSensorTypes.IsPartSensor(sensor) => PartSensorLabel(sensor),
        _ => sensor.ToString() };

    /// <summary>
    /// Enum.GetValues returns values sorted by their numeric value, so index i of this array is the
    /// label of the i-th such value; renumbering ActionKind shifts these indices.
    /// </summary>
    private static string[] ActionNames() => Enum.GetValues<ActionKind>().Select(ActionLabel).ToArray();

    private static string ActionLabel(ActionKind action) => action switch
    {
        ActionKind.SetThrottle => Loc.T("Set throttle"), ActionKind.EngineOn => Loc.T("Engine on"), ActionKind.EngineOff => Loc.T("Engine off"), ActionKind.StageNext => Loc.T("Stage next"), ActionKind.FireStagingRow => Loc.T("Fire staging row"),
        ActionKind.HoldPitch => Loc.T("Hold pitch"), ActionKind.HoldPitchFromVelocity => Loc.T("Hold pitch from prograde"), ActionKind.ReleasePitch => Loc.T("Release pitch"), ActionKind.SetRotation => Loc.T("Set rotation"), ActionKind.SetRcsRotate => Loc.T("Set RCS rotate"),
        ActionKind.SetSasMode => Loc.T("Set SAS mode"), ActionKind.SetSasAscentAltitude => Loc.T("Set SAS ascent altitude"), ActionKind.SasOff => Loc.T("SAS off"), ActionKind.RcsOn => Loc.T("RCS on"), ActionKind.RcsOff => Loc.T("RCS off"),
        ActionKind.SetWarp => Loc.T("Set time-warp level"), ActionKind.SetTarget => Loc.T("Set navigation target"), ActionKind.PlaySound => Loc.T("Play sound"),
        ActionKind.ArmStage => Loc.T("Arm stage program"), ActionKind.CancelStageHandoff => Loc.T("Cancel stage handoff"),
        ActionKind.ChuteStage => Loc.T("Advance parachutes one stage"), ActionKind.ChuteDeploy => Loc.T("Deploy parachutes reefed"), ActionKind.ChuteDeployFull => Loc.T("Deploy parachutes fully"), ActionKind.ChuteCut => Loc.T("Cut parachutes"),
        ActionKind.SendStop => Loc.T("Stop transmitting"),
        _ => PartCommandLabel(action) };

    /// <summary>"SetThrottle" → "Set Throttle"</summary>
    private static string SplitPascal(string value)
    {
        // The extra 8 characters leave room for a few inserted spaces without regrowing.
        var result = new System.Text.StringBuilder(value.Length + 8);
        for (var index = 0; index < value.Length; index++)
        {
            // A space goes in only where a capital follows a non-capital, so runs of capitals stay
            // joined: "SetRcsRotate" → "Set Rcs Rotate", but "SASMode" stays "SASMode". Digits
            // count as non-capitals, so "Stage2Next" → "Stage2 Next". An empty string comes back
            // empty.
            if (index > 0 && char.IsUpper(value[index]) && !char.IsUpper(value[index - 1])) result.Append(' ');
            result.Append(value[index]);
        }

        return result.ToString();
    }

    private static Button MiniButton(string icon, Action action, UiColor? color = null)
    {
        var button = UiKit.PlainIconButton(icon, action, CompactSearchHeight);
        // The minimum size is widened by TouchMin after creation, starting from a square of
        // CompactSearchHeight.
        button.CustomMinimumSize = AppTheme.TouchMin(new Vector2(CompactSearchHeight, CompactSearchHeight));
        // Without a color the button keeps the theme's font color.
        if (color is { } tint) button.AddUiColorOverride("font_color", tint);
        return button;
    }

    /// <summary>Find the block — top level or nested — and its container, so Remove/Duplicate work inside ELSE too.</summary>
    private static bool FindContainer(List<DraftBlock> blocks, DraftBlock target, out List<DraftBlock> container, out int index)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            // Matching is by reference, not value, so a duplicated block with identical content is
            // never mistaken for the original.
            if (ReferenceEquals(blocks[i], target)) { container = blocks; index = i; return true; }
            // A failed nested search overwrites the out values with null and -1, but the loop
            // keeps going, so only the final successful call's values reach the caller.
            if (FindContainer(blocks[i].Body, target, out container, out index) || FindContainer(blocks[i].ElseBody, target, out container, out index)) return true;
        }

        // On a miss container is null despite its type; callers must check the return value before
        // using it.
        container = null!; index = -1; return false;
    }

    private static void Clear(Node node)
    {
        // QueueFree deletes at the end of the frame, so the children still appear under node until
        // then; anything counting or looking up children right after Clear still sees them.
        foreach (var child in node.GetChildren()) child.QueueFree();
    }

    /// <summary>
    /// The operation flag wins over Kind, so an operation body always gets the OPERATION heading
    /// whatever its event kind. Null and empty Message differ for player buttons: empty means the
    /// blank button, while null falls back to the "Go" default. Only the format strings go through
    /// Loc; the defaults "signal", "Go" and "A" are inserted untranslated.
    /// </summary>
    private static string EventTitle(DraftEvent evt) => evt.OperationBody
        ? Loc.F("OPERATION {0}", evt.Label)
        : evt.Kind switch
        {
            ProgramEventKind.Message => Loc.F("WHEN MESSAGE “{0}”", evt.Message ?? "signal"),
            ProgramEventKind.PlayerButton => evt.Message == "" ? Loc.T("WHEN PLAYER PRESSES THE BLANK BUTTON") : Loc.F("WHEN PLAYER PRESSES “{0}”", evt.Message ?? "Go"),
            ProgramEventKind.PlayerHotkey => Loc.F("WHEN PLAYER PRESSES KEY {0}", (evt.Message ?? "A").ToUpperInvariant()),
            _ => EventKindTitle(evt.Kind).ToUpperInvariant()
        };

    private static string EventKindTitle(ProgramEventKind kind) => kind switch
    {
        ProgramEventKind.Liftoff => Loc.T("On launch"), ProgramEventKind.StageComplete => Loc.T("On program handoff"), ProgramEventKind.ConditionTrue => Loc.T("When condition"), ProgramEventKind.Message => Loc.T("On message"),
        ProgramEventKind.Separation => Loc.T("On separation"), ProgramEventKind.PartLost => Loc.T("On part lost · any damage"), ProgramEventKind.PartDestroyed => Loc.T("On part lost · crushed"),
        ProgramEventKind.PartOverheated => Loc.T("On part lost · overheated"), ProgramEventKind.PartCombust => Loc.T("On part lost · shot"), ProgramEventKind.ParachutesDeployed => Loc.T("On parachute deployed"), ProgramEventKind.ParachutesCut => Loc.T("On parachute cut"), ProgramEventKind.ParachutesDeployBlocked => Loc.T("On parachute refused"),
        ProgramEventKind.GuidanceFailed => Loc.T("On guidance failed · any failure"), ProgramEventKind.GuidanceTimedOut => Loc.T("On guidance failed · timed out"), ProgramEventKind.GuidanceOutOfFuel => Loc.T("On guidance failed · out of fuel"),
        ProgramEventKind.GuidanceLostControl => Loc.T("On guidance failed · lost control"), ProgramEventKind.GuidanceUnreachable => Loc.T("On guidance failed · unreachable"), ProgramEventKind.Abort => Loc.T("On abort"), ProgramEventKind.CrewBoarded => Loc.T("On crew boarded"), ProgramEventKind.CrewExited => Loc.T("On crew exited"), ProgramEventKind.CrewDeath => Loc.T("On crew died"),
        ProgramEventKind.LifeSupportLow => Loc.T("On life support critical"), ProgramEventKind.CargoCaptured => Loc.T("On cargo captured"), ProgramEventKind.CargoReleased => Loc.T("On cargo released"), ProgramEventKind.CargoLockFailed => Loc.T("On cargo close blocked"),
        ProgramEventKind.Docked => Loc.T("On docked"), ProgramEventKind.Undock => Loc.T("On undocked"), ProgramEventKind.Splashdown => Loc.T("On splashdown"), ProgramEventKind.SeparationDenied => Loc.T("On separation blocked"),
        ProgramEventKind.Collision => Loc.T("On collision"), ProgramEventKind.SoiChanged => Loc.T("On sphere-of-influence change"), ProgramEventKind.PlayerButton => Loc.T("On player button"), ProgramEventKind.PlayerHotkey => Loc.T("On player hotkey"),
        ProgramEventKind.PlayerStage => Loc.T("On player stage"), ProgramEventKind.PlayerAbort => Loc.T("On player abort"), ProgramEventKind.FlightComputerError => Loc.T("On error"),
        ProgramEventKind.LinkLost => Loc.T("On link lost"), ProgramEventKind.LinkRestored => Loc.T("On link restored"), ProgramEventKind.TargetLost => Loc.T("On target lost"),
        _ => kind.ToString() };
}
