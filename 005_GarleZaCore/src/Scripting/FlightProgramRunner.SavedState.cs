/*
 * Plain mutable holders for a flight program runner's saved state: one runner object with
 * program-wide flags, timers, display arrays and variables, plus lists of per-fiber, message, log,
 * pending-action and target records. The classes have no behaviour of their own, so whatever fills
 * and reads them decides how the arrays line up. The record types keep their values in positional
 * properties and compare equal when those values match.
 */
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

public sealed partial class FlightProgramRunner : IPilotFlightAutomation
{
    public readonly partial record struct TraceEntry
    {
    }
}

public sealed class FlightProgramRunnerState
{
    /// <summary>
    /// The four lists are get-only and start empty, so they are filled in place and never null,
    /// while the scalar and array members are public fields that can be reassigned.
    /// </summary>
    public List<FlightProgramFiberState> Fibers { get; } = [];
    public List<FlightProgramMessageState> Messages { get; } = [];
    public List<FlightProgramLogState> Log { get; } = [];
    public List<FlightProgramPendingActionState> PendingActions { get; } = [];
    public string? VesselId;
    public bool VariablesInitialized;
    public bool Paused;
    public bool PauseCutPending;
    public bool? PausedDuringLastInterval;
    public bool TakenOver;
    public bool Succeeded;
    public bool Failed;
    public string? EndMessage;
    public string? LastBlockId;
    public string? LastExpressionId;
    public string? PreviousBodyId;
    public double LastTickSimTime;
    /// <summary>
    /// Starts as NaN rather than 0, so every &lt;, &gt; or == comparison against it is false until
    /// a real time is stored.
    /// </summary>
    public double MissionStartSimTime = double.NaN;
    public int RoundRobinStart;
    public int RunawayTicks;
    public int LogVersion;
    public FuelTransfer? FuelTransfer;
    public bool PitchHoldEnabled;
    public double PitchHoldRadians;
    public bool PitchHoldFromPrograde;
    public ulong RandomState;
    /// <summary>
    /// Starts at -1, not the 0 an int field would otherwise get.
    /// </summary>
    public int LastGuidanceOutcome = -1;
    /// <summary>
    /// Array fields start as empty arrays, not null.
    /// </summary>
    public int[] EventGuidanceOutcomes = [];
    public bool? PlayerControlLocked;
    public int DisplayVersion;
    public double[] HeldAxes = [];
    public byte[] ButtonColors = [];
    public string[] ButtonTexts = [];
    public int[] DisplaySources = [];
    public double[] DisplayValues = [];
    public double[] DisplayMaxima = [];
    public FlightProgramTargetState? BackgroundTarget;
    public double[] Parameters = [];
    public double[] Variables = [];
    public bool[] EventWasTrue = [];
    public bool[] EventLatched = [];
    public bool[] HandoffRoles = [];
}

public sealed class FlightProgramFiberState
{
    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive and do not depend on the current
    /// culture.
    /// </summary>
    public Dictionary<string, double> GuidanceState { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> GuidanceTextState { get; } = new(StringComparer.Ordinal);
    public bool Active;
    public int ProgramCounter;
    public int? RepeatDepth;
    public int CallDepth;
    public GuidanceTaskSpec? Guidance;
    public double GuidanceStartedAt;
    /// <summary>
    /// NaN by default, so comparisons against it are false until a time is set.
    /// </summary>
    public double WaitUntil = double.NaN;
    public double MessageData;
    public string? MessageSenderVesselId;
    public int LastGuidanceOutcome = -1;
    public int[] RepeatProgramCounters = [];
    public int[] RepeatRemaining = [];
    public int[] CallRepeatBases = [];
    public int[] ReturnProgramCounters = [];
    public int[] CallArgumentBases = [];
    public double[] CallArguments = [];
}

/// <summary>
/// Count defaults to 1 and Color to ProgramColor.Default when they are omitted.
/// </summary>
public readonly record struct FlightProgramLogState(
    double SimTime,
    string Text,
    string BlockId,
    int Count = 1,
    ProgramColor Color = ProgramColor.Default);

public readonly record struct FlightProgramMessageState(
    string Name,
    double Data,
    string SenderVesselId);

/// <summary>
/// Unlike the other records here this is a reference type, which lets BackgroundTarget hold null
/// without a Nullable wrapper.
/// </summary>
public sealed record FlightProgramTargetState(
    string VesselId,
    string BodyId,
    LagrangeTarget Point);

public readonly record struct FlightProgramPendingActionState(
    ActionKind Kind,
    double Value,
    string? Role,
    string? BodyId,
    SasHoldMode SasMode,
    string InstanceId);
