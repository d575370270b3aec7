/*
 * Turns scripting enum values into display text for Mission Studio and adds a few small editor
 * helpers. SensorLabel, ActionLabel, EventKindTitle and EventTitle each map a value to a string
 * through a switch, and each has a fallback for values it does not list. SplitPascal spaces out
 * PascalCase identifiers, and MiniButton builds a compact icon button. FindContainer walks the
 * nested block tree to find the list that holds a given block, and Clear queues every child of a
 * node for deletion. Every member here is static and reads no shared state, so the methods can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

/// <summary>Mission Studio: design a playthrough visually — chart events, conditions, and actions as blocks — then hand off to the program. Scripting & programming, with a pictorial interface.</summary>
internal sealed partial class MissionStudioSceneController
{
    /// <summary>
    /// Listed sensors come first, so a sensor that is both listed and a part sensor gets its listed
    /// label. Only unlisted sensors reach the IsPartSensor guard, which sends them to
    /// PartSensorLabel. Anything left over shows its raw enum name, so adding a new enum member
    /// never throws here.
    /// </summary>
    private static string SensorLabel(ProgramSensorKind sensor) => sensor switch
    {
        ProgramSensorKind.MissionElapsed => Loc.T("Mission time"), ProgramSensorKind.MessageData => Loc.T("Received message data"),
        ProgramSensorKind.AltitudeAgl => Loc.T("Altitude above ground"), ProgramSensorKind.AltitudeAsl => Loc.T("Altitude above sea level"),
        ProgramSensorKind.Speed => Loc.T("Speed"), ProgramSensorKind.VerticalSpeed => Loc.T("Vertical speed (+ up)"),
        ProgramSensorKind.HorizontalSpeed => Loc.T("Horizontal speed (+ right)"), ProgramSensorKind.DynamicPressure => Loc.T("Dynamic pressure"),
        ProgramSensorKind.ApoapsisAltitude => Loc.T("Apoapsis altitude"), ProgramSensorKind.PeriapsisAltitude => Loc.T("Periapsis altitude"),
        ProgramSensorKind.TimeToApoapsis => Loc.T("Time to apoapsis"), ProgramSensorKind.TimeToPeriapsis => Loc.T("Time to periapsis"),
        ProgramSensorKind.Eccentricity => Loc.T("Orbit eccentricity"), ProgramSensorKind.HasOrbit => Loc.T("Has orbit solution"), ProgramSensorKind.OrbitIsElliptic => Loc.T("Orbit is elliptic"),
        ProgramSensorKind.FuelFraction => Loc.T("Fuel remaining"), ProgramSensorKind.ElectricChargeFraction => Loc.T("Battery remaining"), ProgramSensorKind.Mass => Loc.T("Mass"),
        ProgramSensorKind.ThrustToWeight => Loc.T("Thrust-to-weight now"), ProgramSensorKind.Angle => Loc.T("Inertial angle"),
        ProgramSensorKind.Pitch => Loc.T("Pitch (0 up · + right)"), ProgramSensorKind.VelocityPitch => Loc.T("Velocity pitch (0 up · + right)"),
        ProgramSensorKind.AngularVelocity => Loc.T("Angular velocity"), ProgramSensorKind.Throttle => Loc.T("Throttle"),
        ProgramSensorKind.InAtmosphere => Loc.T("In atmosphere"), ProgramSensorKind.Landed => Loc.T("Landed"), ProgramSensorKind.EngineOn => Loc.T("Engine on"),
        ProgramSensorKind.EnginesFlamedOut => Loc.T("Engines flamed out"), ProgramSensorKind.RcsEnabled => Loc.T("RCS enabled"), ProgramSensorKind.SasEnabled => Loc.T("SAS enabled"),
        ProgramSensorKind.Thrust => Loc.T("Thrust now"), ProgramSensorKind.MaxThrust => Loc.T("Thrust at full throttle"), ProgramSensorKind.MaxThrustToWeight => Loc.T("Thrust-to-weight at full throttle"),
        ProgramSensorKind.StageFuelMass => Loc.T("Fuel the lit engines can burn"), ProgramSensorKind.DryMass => Loc.T("Mass without fuel"),
        ProgramSensorKind.LocalGravity => Loc.T("Local gravity"), ProgramSensorKind.AtmosphericPressure => Loc.T("Atmospheric pressure"), ProgramSensorKind.AirDensity => Loc.T("Air density"),
        ProgramSensorKind.HasTarget => Loc.T("Has target"), ProgramSensorKind.TargetDistance => Loc.T("Target distance"), ProgramSensorKind.TargetBearing => Loc.T("Target bearing"),
        ProgramSensorKind.TargetRelativeSpeed => Loc.T("Target relative speed"), ProgramSensorKind.TargetClosingSpeed => Loc.T("Target closing speed (+ closer)"),
        ProgramSensorKind.TargetRelativeHorizontalSpeed => Loc.T("Target relative horizontal speed (+ right)"), ProgramSensorKind.TargetRelativeVerticalSpeed => Loc.T("Target relative vertical speed (+ up)"),
        ProgramSensorKind.TargetEngineFiring => Loc.T("Target engine firing"), ProgramSensorKind.TargetLanded => Loc.T("Target landed"),
        ProgramSensorKind.TargetInAtmosphere => Loc.T("Target in atmosphere"), ProgramSensorKind.TargetAltitude => Loc.T("Target altitude above sea level"),
        ProgramSensorKind.TargetIsBody => Loc.T("Target is a body"), ProgramSensorKind.TargetIsAstronaut => Loc.T("Target is an astronaut"), ProgramSensorKind.TargetPrimaryBodyIs => Loc.T("Target's body is"),
        ProgramSensorKind.DeltaVRemaining => Loc.T("Delta-v remaining"),
        ProgramSensorKind.BurnTimeRemaining => Loc.T("Burn time left"),
        ProgramSensorKind.OrbitalPeriod => Loc.T("Orbital period"),
        ProgramSensorKind.HeatFraction => Loc.T("Heat"),
        ProgramSensorKind.CrewAboard => Loc.T("Crew aboard"),
        ProgramSensorKind.CabinCondition => Loc.T("Cabin condition"),
        ProgramSensorKind.SuitOxygen => Loc.T("Suit oxygen"),
        ProgramSensorKind.TimeWarpRate => Loc.T("Time warp rate"),
        ProgramSensorKind.PartCount => Loc.T("Part count"),
        ProgramSensorKind.PrimaryBodyIs => Loc.T("Current body is"),
        ProgramSensorKind.SasModeIs => Loc.T("SAS mode is"),
        ProgramSensorKind.GuidanceOutcomeIs => Loc.T("Guidance outcome is"),
        ProgramSensorKind.BodyRadius => Loc.T("Body radius"),
        ProgramSensorKind.BodyGravParameter => Loc.T("Body GM"),
        ProgramSensorKind.AtmosphereHeight => Loc.T("Atmosphere height"),
        ProgramSensorKind.SoiRadius => Loc.T("Sphere of influence radius"),
        ProgramSensorKind.DistanceFromCenter => Loc.T("Distance from body center"),
        ProgramSensorKind.PositionAngle => Loc.T("Angle around body"),
        ProgramSensorKind.TrueAnomaly => Loc.T("True anomaly"),
        ProgramSensorKind.PeriapsisAngle => Loc.T("Periapsis direction"),
        ProgramSensorKind.SemiMajorAxis => Loc.T("Semi-major axis"),
        ProgramSensorKind.CircularOrbitSpeed => Loc.T("Circular orbit speed here"),
        ProgramSensorKind.EscapeSpeed => Loc.T("Escape speed here"),
        ProgramSensorKind.WorldTime => Loc.T("World time"),
        ProgramSensorKind.DryEngines => Loc.T("Dry engines"),
        ProgramSensorKind.HasLiquid => Loc.T("Body has liquid"),
        ProgramSensorKind.SeaLevel => Loc.T("Sea level height"),
        ProgramSensorKind.LiquidDensity => Loc.T("Liquid density"),
        ProgramSensorKind.HasSolidGround => Loc.T("Body has solid ground"),
        ProgramSensorKind.SurfacePressure => Loc.T("Surface air pressure"),
        ProgramSensorKind.HighestGround => Loc.T("Highest ground"),
        ProgramSensorKind.BreathableAir => Loc.T("Breathable air here"),
        ProgramSensorKind.Sunlight => Loc.T("Sunlight"),
        ProgramSensorKind.Connected => Loc.T("Connected"),
        ProgramSensorKind.TargetTransmits => Loc.T("Target transmits"),
        ProgramSensorKind.TargetTransmitValue => Loc.T("Target transmission value"),
        ProgramSensorKind.TargetTransmitAge => Loc.T("Target transmission age"),
        ProgramSensorKind.TargetTransmitDistance => Loc.T("Target transmission distance"),
        ProgramSensorKind.TargetTransmitAngle => Loc.T("Target transmission bearing"),
        ProgramSensorKind.Piloted => Loc.T("Piloted"),
        ProgramSensorKind.FuelTransferRunning => Loc.T("Fuel transfer running"),
        ProgramSensorKind.TargetInContact => Loc.T("Target in contact"),
        _ when ProgramSensorTypes.IsPartSensor(sensor) => PartSensorLabel(sensor),
        _ => sensor.ToString() };

    /// <summary>
    /// Labels come out in the order Enum.GetValues returns, which is sorted by underlying value.
    /// Index i of this array therefore lines up with index i of Enum.GetValues&lt;ActionKind&gt;(),
    /// and a caller can map a chosen position back to an ActionKind that way.
    /// </summary>
    private static string[] ActionNames() => Enum.GetValues<ActionKind>().Select(ActionLabel).ToArray();

    /// <summary>
    /// Any action not listed falls through to PartCommandLabel rather than to ToString. Unlike
    /// SensorLabel, this switch has no raw-name fallback of its own.
    /// </summary>
    private static string ActionLabel(ActionKind action) => action switch
    {
        ActionKind.SetThrottle => Loc.T("Set throttle"), ActionKind.EngineOn => Loc.T("Engine on"), ActionKind.EngineOff => Loc.T("Engine off"), ActionKind.StageNext => Loc.T("Stage next"), ActionKind.StageRow => Loc.T("Fire staging row"),
        ActionKind.HoldPitch => Loc.T("Hold pitch"), ActionKind.HoldPitchFromPrograde => Loc.T("Hold pitch from prograde"), ActionKind.ReleasePitch => Loc.T("Release pitch"), ActionKind.SetRotation => Loc.T("Set rotation"), ActionKind.SetRcsYaw => Loc.T("Set RCS rotate"),
        ActionKind.SetSasMode => Loc.T("Set SAS mode"), ActionKind.SetSasAscentAltitude => Loc.T("Set SAS ascent altitude"), ActionKind.SasOff => Loc.T("SAS off"), ActionKind.RcsOn => Loc.T("RCS on"), ActionKind.RcsOff => Loc.T("RCS off"),
        ActionKind.SetWarpIndex => Loc.T("Set time-warp level"), ActionKind.SetTargetVessel => Loc.T("Set navigation target"), ActionKind.PlaySound => Loc.T("Play sound"),
        ActionKind.ArmProgramHandoff => Loc.T("Arm stage program"), ActionKind.CancelProgramHandoff => Loc.T("Cancel stage handoff"),
        ActionKind.DeployParachutes => Loc.T("Advance parachutes one stage"), ActionKind.DeployParachutesReefed => Loc.T("Deploy parachutes reefed"), ActionKind.DeployParachutesFull => Loc.T("Deploy parachutes fully"), ActionKind.CutParachutes => Loc.T("Cut parachutes"),
        ActionKind.StopTransmitting => Loc.T("Stop transmitting"),
        _ => PartCommandLabel(action) };

    /// <summary>"SetThrottle" → "Set Throttle"</summary>
    private static string SplitPascal(string value)
    {
        // The extra 8 characters are only an initial capacity guess, and the builder grows if more
        // spaces are needed.
        var result = new System.Text.StringBuilder(value.Length + 8);
        // An empty string skips the loop and returns empty. A null value throws on the Length read
        // above.
        for (var index = 0; index < value.Length; index++)
        {
            // A space goes in only at a lower-to-upper boundary. For example, "SetThrottle" gets a
            // space before the 'T' at index 3. A run of capitals stays joined, so "RCSOn" is
            // returned unchanged. A digit counts as not upper, so "Stage2Row" becomes "Stage2
            // Row".
            if (index > 0 && char.IsUpper(value[index]) && !char.IsUpper(value[index - 1])) result.Append(' ');
            // Each original character is copied exactly once, after any space has been inserted
            // before it.
            result.Append(value[index]);
        }

        return result.ToString();
    }

    /// <summary>
    /// The color parameter is nullable, so one helper serves both plain and tinted buttons.
    /// </summary>
    private static Button MiniButton(string icon, Action action, UiColor? color = null)
    {
        // CompactSearchHeight sets the icon button's size hint, so mini buttons match the height
        // of the compact search row.
        var button = UiKit.PlainIconButton(icon, action, CompactSearchHeight);
        // The same square size is passed through AppTheme.TouchMin before it becomes the minimum
        // size, so the final size is whatever TouchMin returns for that square.
        button.CustomMinimumSize = AppTheme.TouchMin(new Vector2(CompactSearchHeight, CompactSearchHeight));
        // The "font_color" override is applied only when a tint is given. Without one, the button
        // keeps its theme color.
        if (color is { } tint) button.AddUiColorOverride("font_color", tint);
        return button;
    }

    /// <summary>Find the block — top level or nested — and its container, so Remove/Duplicate work inside ELSE too.</summary>
    private static bool FindContainer(List<DraftBlock> blocks, DraftBlock target, out List<DraftBlock> container, out int index)
    {
        // The search is a depth-first pre-order walk. Each block is compared to the target, then
        // its Body and ElseBody are searched in full before the next sibling is checked.
        for (var i = 0; i < blocks.Count; i++)
        {
            // ReferenceEquals matches object identity, so two blocks with the same contents are
            // never confused. The list returned is the live one, so Remove or Insert on it changes
            // the tree directly.
            if (ReferenceEquals(blocks[i], target)) { container = blocks; index = i; return true; }
            // The recursion reads Count on Body and ElseBody, so both must be non-null lists, even
            // if empty. A failed nested call overwrites the out values, but they are reassigned
            // before any true return.
            if (FindContainer(blocks[i].Body, target, out container, out index) || FindContainer(blocks[i].ElseBody, target, out container, out index)) return true;
        }

        // On failure the container is null and the index is -1. Callers must check the bool before
        // using either value.
        container = null!; index = -1; return false;
    }

    private static void Clear(Node node)
    {
        // QueueFree defers deletion to the end of the frame, so the children remain under the node
        // until then.
        foreach (var child in node.GetChildren()) child.QueueFree();
    }

    /// <summary>
    /// OperationBody takes precedence over Kind, so an operation shows its Label whatever its event
    /// kind. Null messages fall back to defaults: "signal" for messages, "Go" for player buttons
    /// and "A" for keys. For player buttons, an empty string is checked separately from null and
    /// gets its own title. Key names and generic kind titles are upper-cased with the invariant
    /// culture, so the result does not depend on the user's locale.
    /// </summary>
    private static string EventTitle(DraftEvent evt) => evt.OperationBody
        ? Loc.F("OPERATION {0}", evt.Label)
        : evt.Kind switch
        {
            ProgramEventKind.OnMessage => Loc.F("WHEN MESSAGE “{0}”", evt.Message ?? "signal"),
            ProgramEventKind.OnPlayerSignal => evt.Message == "" ? Loc.T("WHEN PLAYER PRESSES THE BLANK BUTTON") : Loc.F("WHEN PLAYER PRESSES “{0}”", evt.Message ?? "Go"),
            ProgramEventKind.OnPlayerKey => Loc.F("WHEN PLAYER PRESSES KEY {0}", (evt.Message ?? "A").ToUpperInvariant()),
            _ => EventKindTitle(evt.Kind).ToUpperInvariant()
        };

    /// <summary>
    /// Part-loss and guidance-failure variants share a prefix and use " · " to name the specific
    /// cause. Unlisted kinds show their raw enum name, and EventTitle then upper-cases that name
    /// too.
    /// </summary>
    private static string EventKindTitle(ProgramEventKind kind) => kind switch
    {
        ProgramEventKind.OnStart => Loc.T("On launch"), ProgramEventKind.OnHandoff => Loc.T("On program handoff"), ProgramEventKind.When => Loc.T("When condition"), ProgramEventKind.OnMessage => Loc.T("On message"),
        ProgramEventKind.OnSeparation => Loc.T("On separation"), ProgramEventKind.OnPartLost => Loc.T("On part lost · any damage"), ProgramEventKind.OnPartCrushed => Loc.T("On part lost · crushed"),
        ProgramEventKind.OnPartOverheated => Loc.T("On part lost · overheated"), ProgramEventKind.OnPartShot => Loc.T("On part lost · shot"), ProgramEventKind.OnParachuteDeployed => Loc.T("On parachute deployed"), ProgramEventKind.OnParachuteCut => Loc.T("On parachute cut"), ProgramEventKind.OnParachuteRefused => Loc.T("On parachute refused"),
        ProgramEventKind.OnGuidanceFailed => Loc.T("On guidance failed · any failure"), ProgramEventKind.OnGuidanceTimedOut => Loc.T("On guidance failed · timed out"), ProgramEventKind.OnGuidanceOutOfFuel => Loc.T("On guidance failed · out of fuel"),
        ProgramEventKind.OnGuidanceLostControl => Loc.T("On guidance failed · lost control"), ProgramEventKind.OnGuidanceUnreachable => Loc.T("On guidance failed · unreachable"), ProgramEventKind.OnAbort => Loc.T("On abort"), ProgramEventKind.OnCrewBoarded => Loc.T("On crew boarded"), ProgramEventKind.OnCrewExited => Loc.T("On crew exited"), ProgramEventKind.OnCrewDied => Loc.T("On crew died"),
        ProgramEventKind.OnLifeSupportCritical => Loc.T("On life support critical"), ProgramEventKind.OnCargoCaptured => Loc.T("On cargo captured"), ProgramEventKind.OnCargoReleased => Loc.T("On cargo released"), ProgramEventKind.OnCargoCloseBlocked => Loc.T("On cargo close blocked"),
        ProgramEventKind.OnDocked => Loc.T("On docked"), ProgramEventKind.OnUndocked => Loc.T("On undocked"), ProgramEventKind.OnSplashdown => Loc.T("On splashdown"), ProgramEventKind.OnSeparationBlocked => Loc.T("On separation blocked"),
        ProgramEventKind.OnCollision => Loc.T("On collision"), ProgramEventKind.OnSoiChanged => Loc.T("On sphere-of-influence change"), ProgramEventKind.OnPlayerSignal => Loc.T("On player button"), ProgramEventKind.OnPlayerKey => Loc.T("On player hotkey"),
        ProgramEventKind.OnPlayerStage => Loc.T("On player stage"), ProgramEventKind.OnPlayerAbort => Loc.T("On player abort"), ProgramEventKind.OnError => Loc.T("On error"),
        ProgramEventKind.OnLinkLost => Loc.T("On link lost"), ProgramEventKind.OnLinkRestored => Loc.T("On link restored"), ProgramEventKind.OnTargetLost => Loc.T("On target lost"),
        _ => kind.ToString() };
}
