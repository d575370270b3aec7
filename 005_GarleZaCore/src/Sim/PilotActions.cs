/*
 * Defines the vocabulary for pilot input. A byte-coded action kind goes with an applied or
 * rejected result and one-shot stage and abort edge flags. It also defines the rest-tracking state
 * for one vessel, SAS hold modes, station-wide commands, separator blocking reasons, staging
 * sounds and navigation target refusals. Members are numbered in declaration order except where a
 * value is pinned.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public enum PilotActionKind : byte
{
    None,
    SetThrottle,
    AdjustThrottle,
    ToggleEngineMaster,
    Cutoff,
    ToggleRcs,
    ToggleSas,
    SasMode,
    SasOffset,
    FireSeparator,
    LaunchEscape,
    FlightTermination,
    StageNext,
    ActivateStage,
    AdvanceParachutes,
    CutParachutes,
    AdvanceParachute,
    CutParachute,
    JettisonFairing,
    ToggleDeployable,
    ToggleCabinLights,
    ToggleCargoBay,
    ToggleEngine,
    ToggleWheel,
    ToggleDrill,
    Winch,
    DrainBattery,
    ReactivateBattery,
    ToggleGrabber,
    ToggleJoint,
    Undock,
    Station,
    ExitEva,
    Board,
    Jump,
    PlantFlag,
    RemoveFlag,
    GrabRock,
    ThrowRock,
    TakeRock,
    TargetBody,
    TargetVessel,
    ClearTarget,
    ForceEngineOff,
    BeginGravityAssistSearch,
    SelectGravityAssist,
    DismissGravityAssist,
    CancelGravityAssistSearch,
    DeployParachutes,
    DeployParachute,
    SasCalibration,
    ToggleLaser,
    ProgramSignal,
    SetProgramParameter,
    StartTransfer,
    StopTransfer,
    JointTarget,
    ProgramPause,
    ProgramTakeOver,
    ToggleSidearm,
    FireSidearm,
    RenameCrew,
    SetCrewSidearmDamage,
    MirrorVessel,
    EditStages,
    ToggleControlSurface,
    /// <summary>
    /// Pinned to 67, so 66 has no named action, ToggleControlSurface stays 65, and later members
    /// count on from 68 up to ToggleGenerator at 82. Inserting or reordering members above this
    /// line shifts every implicit number before it.
    /// </summary>
    DetonateBomb = 67,
    SetParachutesDeployment,
    SetParachuteDeployment,
    ToggleClip,
    SasAscentAltitude,
    SetCrossfeed,
    TargetLagrange,
    EvaBuild,
    ColonyRefuel,
    HingeTurnsTo,
    HingeCwLimit,
    HingeCcwLimit,
    HingeTurnSpeed,
    HingeReturnSpeed,
    SasAimAngle,
    ToggleGenerator,
}

/// <summary>
/// None is 0, the default, so a result that is never set reads as neither applied nor rejected.
/// </summary>
public enum PilotActionResult : byte
{
    None,
    Applied,
    Rejected,
}

/// <summary>
/// Flags combine bitwise: Stage | Abort is 3, and each bit is tested on its own with HasFlag or a
/// mask.
/// </summary>
[System.Flags]
public enum PlayerControlEdges : byte
{
    None = 0,
    Stage = 1,
    Abort = 2,
}

/// <summary>
/// Mutable struct keyed by VesselId with a seconds counter, an anchor pose, two running sums and a
/// count, so updates must write the stored copy back.
/// </summary>
public struct PilotRestState
{
    public string VesselId;
    public double Seconds;
    public Vec2D AnchorPosition;
    public double AnchorAngle;
    public double HeadingSum;
    public double FractionSum;
    public int Count;
}

public enum SasHoldMode
{
    Hold,
    Prograde,
    Retrograde,
    Maneuver,
    RadialIn,
    RadialOut,
    Target,
    AntiTarget,
    Ascent,
    Node,
    SailAccelerate,
    SailBrake,
    Aim,
    /// <summary>SAS off: as a request it switches SAS off; the map stores it when a maneuver hold loses its node.</summary>
    Off,
}

public enum StationCommand
{
    OpenAllSolarPanels,
    CloseAllSolarPanels,
    EnableAllEngines,
    DisableAllEngines,
    EnableAllLights,
    DisableAllLights,
}

public enum SeparatorFireBlockedReason
{
    NoDetachableSection,
    NoCommandSection,
    StillAttached,
    SealedInShell,
}

public enum StagingSoundKind
{
    AxialSeparator,
    RadialSeparator,
    Fairing,
}

public enum NavigationTargetReason
{
    None,
    SelfTarget,
    NonNavigableKind,
    AtmosphericTargetNotStationaryOnSurface,
}
