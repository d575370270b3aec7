/*
 * Holds the immutable result of compiling a flight program: a flat instruction array, event and
 * operation records, initial value expressions, sizing counts for repeat slots and the expression
 * stack, flags for which sensor readings are used, and player signal and key data. The internal
 * constructor stores each argument as given, deriving only HasErrorHandler from the event list.
 * Everything is exposed through read-only properties and list interfaces.
 */
using System.Collections.Generic;

namespace GarleZa.Core.Scripting;

public sealed class CompiledFlightProgram
{
    internal CompiledFlightProgram(
        FlightProgram source,
        FlightInstruction[] instructions,
        CompiledEventStack[] events,
        CompiledOperation[] operations,
        CompiledProgramExpression[] initialValues,
        int repeatSlotCount,
        int expressionStackSize,
        bool needsApsides,
        bool needsFuel,
        bool needsBurnBudget,
        bool needsHeat,
        bool needsLink,
        string[] playerSignals,
        ProgramColor[] playerSignalColors,
        string[] playerKeys,
        bool[] playerKeyIntercepts)
    {
        Source = source;
        Instructions = instructions;
        // HasErrorHandler becomes true if at least one event has kind OnError; with an empty event
        // array it stays false.
        for (var index = 0; index < events.Length; index++)
        {
            HasErrorHandler |= events[index].Kind == ProgramEventKind.OnError;
        }
        Events = events;
        Operations = operations;
        InitialValues = initialValues;
        RepeatSlotCount = repeatSlotCount;
        ExpressionStackSize = expressionStackSize;
        NeedsApsides = needsApsides;
        NeedsFuel = needsFuel;
        NeedsBurnBudget = needsBurnBudget;
        NeedsHeat = needsHeat;
        NeedsLink = needsLink;
        // Signals and their colors, like keys and their intercept flags, are stored without any
        // length check between them, so pairing them by index relies on the caller passing
        // matching lengths.
        PlayerSignals = playerSignals;
        PlayerSignalColors = playerSignalColors;
        PlayerKeys = playerKeys;
        PlayerKeyIntercepts = playerKeyIntercepts;
    }

    public FlightProgram Source { get; }
    public IReadOnlyList<FlightInstruction> Instructions { get; }
    public IReadOnlyList<CompiledEventStack> Events { get; }
    public IReadOnlyList<CompiledOperation> Operations { get; }
    public bool HasErrorHandler { get; }
    public IReadOnlyList<CompiledProgramExpression> InitialValues { get; }
    public int RepeatSlotCount { get; }
    public int ExpressionStackSize { get; }
    public bool NeedsApsides { get; }
    public bool NeedsFuel { get; }
    public bool NeedsBurnBudget { get; }
    public bool NeedsHeat { get; }
    public bool NeedsLink { get; }
    public IReadOnlyList<string> PlayerSignals { get; }
    public IReadOnlyList<ProgramColor> PlayerSignalColors { get; }
    public IReadOnlyList<string> PlayerKeys { get; }
    public IReadOnlyList<bool> PlayerKeyIntercepts { get; }
}

public readonly record struct CompiledEventStack(
    string Id,
    string Label,
    ProgramEventKind Kind,
    int Start,
    CompiledProgramExpression? Condition,
    string? Message,
    string? Role,
    string? BodyId,
    bool Intercept = false,
    bool HideInFlight = false);

/// <summary>
/// LocalInitializers defaults to null when omitted, so it can be absent rather than an empty list.
/// </summary>
public readonly record struct CompiledOperation(
    string Name,
    int Start,
    int ParameterCount,
    IReadOnlyList<CompiledProgramExpression>? LocalInitializers = null);

/// <summary>
/// Link defaults to false, so the four-argument form leaves it off.
/// </summary>
public readonly record struct ProgramSensorNeeds(bool Apsides, bool Fuel, bool BurnBudget, bool Heat, bool Link = false);
