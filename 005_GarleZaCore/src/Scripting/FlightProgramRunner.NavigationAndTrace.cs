using static GarleZa.Core.Scripting.ExpressionOpcode;
using System.Text;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Executes compiled flight programs one fibre instruction at a time. Guidance actions are
/// entered when first reached in program flow; every event edge is evaluated in the same
/// slice as every runnable fibre; control transfers to an active guidance task and a new
/// event slice resumes afterward; exceeding the fixed per-tick budget suspends the current
/// fibre until the next simulation step.
///
/// The runner still owns whole-vessel control inputs and one-shot executable actions
/// (staging, separation, throttle, and attitude hold), serialized as part of that
/// patched vessel's flight-program state.
/// </summary>
public sealed partial class FlightProgramRunner : IPilotFlightAutomation
{
    /// <summary>
    /// Returns the instance id of the first part of the given role that is a battery
    /// (<paramref name="charge"/>) or a tank, or null when the role or blueprint is missing.
    /// </summary>
    private string? FirstStore(Vessel vessel, int role, bool charge)
    {
        // Out-of-range roles and a vessel without a blueprint both yield null.
        if (role < 0 || role >= Program.Roles.Count || vessel.Blueprint is not { } bp)
        {
            return null;
        }
        IReadOnlyList<string> roleParts = Program.Roles[role].PartInstanceIds;
        for (int i = 0; i < roleParts.Count; i++)
        {
            // Role ids absent from the blueprint are skipped.
            if (bp.ByInstanceId(roleParts[i]) is not { } part)
            {
                continue;
            }
            PartDef? def = PartCatalog.Resolve(part);
            // A battery is any part with positive charge capacity, and a store is any part with a
            // tank. The first match in role order wins.
            if (def is not null && (charge ? def.MaxChargeKwh > 0.0 : def.Tank is not null))
            {
                return part.InstanceId;
            }
        }
        return null;
    }

    /// <summary>
    /// Advances this pilot's active fuel transfer by <paramref name="dt"/>, unless the same
    /// pools are already being moved by the given pilot transfer or by a background transfer.
    /// The transfer is dropped when its vessel is gone or the resolver reports it finished.
    /// </summary>
    public void AdvanceResources(WorldState world, double dt, FuelTransfer? pilotTransfer = null)
    {
        // A zero or negative step is a no-op and leaves the transfer in place.
        if (!HasActiveFuelTransfer || dt <= 0.0)
        {
            return;
        }
        Vessel? vessel = VesselId == null ? null : world.ById(VesselId);
        // The transfer is discarded when the runner has no vessel, or the vessel no longer matches
        // the transfer's vessel.
        if (vessel is null || vessel.Id != _fuelTransfer!.VesselId)
        {
            _fuelTransfer = null;
            return;
        }
        // The transfer is kept but not stepped, so it can continue later.
        if (vessel.Pinned || vessel.Remote)
        {
            // Pinned and remote vessels are not advanced here.
            return;
        }
        // An unfinished transfer over exactly the same pools takes precedence, so the same fuel is
        // not moved twice in one step.
        if (pilotTransfer is not null && !pilotTransfer.Completed && SameFuelPools(_fuelTransfer!, pilotTransfer))
        {
            return;
        }
        foreach (FuelTransfer transfer in world.BackgroundFuelTransfers)
        {
            if (!transfer.Completed && SameFuelPools(_fuelTransfer!, transfer))
            {
                return;
            }
        }
        // Any non-default result from the resolver ends the transfer.
        if (FuelTransferResolver.Advance(world, vessel, _fuelTransfer!, dt) != default)
        {
            _fuelTransfer = null;
        }
    }

    private static bool SameFuelPools(FuelTransfer a, FuelTransfer b)
    {
        // A null destination never matches, even against another null destination.
        return a.VesselId == b.VesselId && a.Kind == b.Kind && a.SourcePartIds.SetEquals(b.SourcePartIds)
            && a.DestPartIds is not null && b.DestPartIds is not null && a.DestPartIds.SetEquals(b.DestPartIds);
    }

    private static FuelTransfer? CloneTransfer(FuelTransfer? source)
    {
        if (source is null)
        {
            return null;
        }
        // The id sets are copied so editing the clone's sets leaves the source's untouched.
        return new FuelTransfer(source)
        {
            SourcePartIds = new HashSet<string>(source.SourcePartIds),
            DestPartIds = source.DestPartIds is null ? null : new HashSet<string>(source.DestPartIds),
        };
    }

    /// <summary>
    /// Stored as an int where -1 means no outcome recorded yet.
    /// </summary>
    public GuidanceOutcome? LastGuidanceOutcome => _lastGuidanceOutcome >= 0 ? (GuidanceOutcome)(byte)_lastGuidanceOutcome : null;

    /// <summary>
    /// Records a guidance termination both on the fibre itself and on the pilot's
    /// last-outcome record, and latches every guidance-failure event matching the outcome.
    /// </summary>
    private void RecordGuidanceOutcome(Fiber fiber, GuidanceOutcome outcome)
    {
        fiber.LastGuidanceOutcome = (byte)outcome;
        _lastGuidanceOutcome = (byte)outcome;
        // Normal endings are still recorded but latch no failure event.
        if (outcome is GuidanceOutcome.Done or GuidanceOutcome.EndedEarly)
        {
            return;
        }
        // Latch every failure event that this outcome satisfies and remember the outcome for it.
        for (int e = 0; e < _compiled.Events.Count; e++)
        {
            // OnGuidanceFailed accepts every failure, so one outcome can latch both it and a
            // specific failure event.
            bool routed = _compiled.Events[e].Kind switch
            {
                ProgramEventKind.OnGuidanceFailed => true,
                ProgramEventKind.OnGuidanceTimedOut => outcome == GuidanceOutcome.TimedOut,
                ProgramEventKind.OnGuidanceOutOfFuel => outcome == GuidanceOutcome.InsufficientFuel,
                ProgramEventKind.OnGuidanceLostControl => outcome == GuidanceOutcome.LostControl,
                ProgramEventKind.OnGuidanceUnreachable => outcome == GuidanceOutcome.TargetUnreachable,
                _ => false,
            };
            if (routed)
            {
                _eventLatched[e] = true;
                _eventGuidanceOutcomes[e] = (byte)outcome;
            }
        }
    }

    private static void ValidateGuidanceOutcome(int value)
    {
        // Only -1 (none) or 1 to 7 are accepted, so 0 is rejected.
        if (value != -1 && (value < 1 || value > 7))
        {
            throw new ArgumentException("Invalid saved guidance outcome.");
        }
    }

    internal PilotNavigationState? BackgroundNavigation => _backgroundNavigation;
    internal bool FliesVoyage
    {
        get
        {
            for (int i = 0; i < _fibers.Length; i++)
            {
                if (_fibers[i].Guidance is AutoVoyageTask)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Resolves the program runner that currently flies a vessel: the world's active script
    /// when it flies this vessel and has not completed, otherwise the vessel's own autopilot
    /// runner when it has not completed; null when neither applies.
    /// </summary>
    internal static FlightProgramRunner? Flying(WorldState world, Vessel vessel)
    {
        if (vessel is null)
        {
            return null;
        }
        // The world's active script takes precedence over the vessel's own autopilot.
        if (world.ActiveScript is FlightProgramRunner pilot
            && !pilot.Completed
            && pilot.VesselId == vessel.Id)
        {
            return pilot;
        }
        FlightProgramRunner? background = vessel.Autopilot as FlightProgramRunner;
        return background is not null && !background.Completed ? background : null;
    }

    /// <summary>
    /// Returns the navigation state this runner steers by. A shared world and the active vessel
    /// use the world's navigation (the active vessel first hands back any saved background
    /// target); any other vessel uses this runner's own background navigation.
    /// </summary>
    internal PilotNavigationState NavigationFor(WorldState world, Vessel vessel)
    {
        // In a shared world the background navigation is neither created nor handed back.
        if (world.SharedWorld)
        {
            return world.Navigation;
        }
        if (vessel.Id == world.ActiveVesselId)
        {
            // Any saved background target is pushed back into the world before the world's
            // navigation is returned.
            TakeSelection(world);
            return world.Navigation;
        }
        LeaveSelection(world);
        // Never null here, because LeaveSelection has just ensured it exists.
        return _backgroundNavigation!;
    }

    internal void LeaveSelection(WorldState world)
    {
        // Already in the background, so the world's current target must not overwrite the saved
        // one.
        if (_backgroundNavigation is not null)
        {
            return;
        }
        _backgroundNavigation = NewBackgroundNavigation();
        CopyTarget(world.Navigation, _backgroundNavigation);
    }

    /// <summary>
    /// A child runner keeps the exact target its parent was flying in the background when
    /// the child was started.
    /// </summary>
    private void InheritBackgroundTarget(FlightProgramRunner parent)
    {
        PilotNavigationState? parentNavigation = parent._backgroundNavigation;
        if (parentNavigation is null)
        {
            return;
        }
        _backgroundNavigation = NewBackgroundNavigation();
        CopyTarget(parentNavigation, _backgroundNavigation);
    }

    private static PilotNavigationState NewBackgroundNavigation()
        => new() { GravityAssistsEnabled = false };

    internal void TakeSelection(WorldState world)
    {
        PilotNavigationState? saved = _backgroundNavigation;
        if (saved is null)
        {
            return;
        }
        // Cleared first, so the runner counts as foreground even if every setter below reports
        // failure.
        _backgroundNavigation = null;
        LagrangeTarget? lagrange = saved.LagrangeTarget;
        // Priority is Lagrange point, then vessel, then body. A target the world refuses falls
        // through to the next.
        if (lagrange is not null && world.TrySetNavTargetLagrange(lagrange))
        {
            return;
        }
        if (saved.TargetVesselId is { } vessel && world.TrySetNavTargetVessel(vessel))
        {
            return;
        }
        // The body target is the unconditional fallback.
        world.SetNavTargetBody(saved.TargetBodyId);
    }

    private static void CopyTarget(PilotNavigationState from, PilotNavigationState to)
    {
        to.SetTargetBody(from.TargetBodyId);
        to.TargetVesselId = from.TargetVesselId;
        to.LagrangeTarget = from.LagrangeTarget;
    }

    private void CopyBackgroundNavigation(FlightProgramRunner source)
    {
        PilotNavigationState? navigation = source._backgroundNavigation;
        if (navigation is null)
        {
            _backgroundNavigation = null;
            return;
        }
        (_backgroundNavigation ??= NewBackgroundNavigation()).CopyFrom(navigation);
    }

    /// <summary>
    /// The target fields of this runner's background navigation: target vessel, target body
    /// and Lagrange target. Null means this runner is in the foreground.
    /// </summary>
    private FlightProgramTargetState? ExportBackgroundTarget()
    {
        PilotNavigationState? navigation = _backgroundNavigation;
        return navigation is null
            ? null
            : new(navigation.TargetVesselId, navigation.TargetBodyId, navigation.LagrangeTarget);
    }

    private void RestoreBackgroundTarget(FlightProgramTargetState? target)
    {
        // A null target leaves the current navigation untouched rather than clearing it.
        if (target is null)
        {
            return;
        }
        _backgroundNavigation = NewBackgroundNavigation();
        _backgroundNavigation.TargetVesselId = target.VesselId;
        _backgroundNavigation.TargetBodyId = target.BodyId;
        _backgroundNavigation.LagrangeTarget = target.Point;
    }

    /// <summary>
    /// Writes or reads this runner's program log ring through the checkpoint archive and
    /// validates the restored cursor and entries.
    /// </summary>
    internal void VisitRestartLog(StateCheckpointArchive archive)
    {
        // Writing and reading share this one sequence of archive calls. Reordering, adding or
        // removing a call changes the saved layout in both directions at once.
        LogVersion = archive.Integer(LogVersion);
        _logNext = archive.Integer(_logNext);
        _logCount = archive.Integer(_logCount);
        // The cursor is checked before any entry is read. _logNext must be a valid slot, so it can
        // never equal the length; a full ring has it pointing at the oldest entry.
        if (_logNext < 0 || _logNext >= _log.Length || _logCount < 0 || _logCount > _log.Length)
        {
            throw new ArgumentException("Invalid saved program log cursor.");
        }
        // The whole fixed-size ring is archived, empty slots included, so a saved log only fits a
        // runner whose ring has the same length.
        archive.RequireLength(_log.Length);
        for (int i = 0; i < _log.Length; i++)
        {
            LogEntry current = _log[i];
            // When reading, these return the archived values; when writing, they store the current
            // entry's values.
            double time = archive.Number(current.SimTime);
            string text = archive.Text(current.Text);
            string blockId = archive.Text(current.BlockId);
            int count = archive.Integer(current.Count);
            if (archive.IsReading)
            {
                LogForWrite()[i] = new LogEntry(
                    time,
                    text,
                    blockId,
                    count,
                    RestartLogColor(text, blockId));
            }
        }
        for (int i = 0; i < _logCount; i++)
        {
            // Walks the ring oldest first. The oldest entry sits _logCount slots behind _logNext,
            // and adding _log.Length keeps the left operand of % non-negative. For example, length
            // 8, next 2 and count 5 visit slots 5, 6, 7, 0, 1.
            LogEntry entry = _log[(_logNext - _logCount + _log.Length + i) % _log.Length];
            if (!double.IsFinite(entry.SimTime) || entry.Text is null || entry.Count < 1)
            {
                throw new ArgumentException("Invalid saved program log entry.");
            }
        }
    }

    private ProgramColor RestartLogColor(string? text, string? blockId)
    {
        if (text is null || blockId is null)
        {
            return ProgramColor.Default;
        }
        IReadOnlyList<FlightInstruction> instructions = _compiled.Instructions;
        for (int i = 0; i < instructions.Count; i++)
        {
            FlightInstruction instruction = instructions[i];
            if (instruction.Opcode == FlightOpcode.Log
                && string.Equals(instruction.SourceId, blockId, StringComparison.Ordinal)
                && instruction.Text is { } template
                && text.StartsWith(template, StringComparison.Ordinal))
            {
                return instruction.Color;
            }
        }
        // Default is returned when no Log instruction matches, for example after the program was
        // edited.
        return ProgramColor.Default;
    }

    /// <summary>Edit token for the structural diagnostic ring; incremented on every change.</summary>
    public int TraceVersion { get; private set; }

    /// <summary>Number of distinct stored trace entries after consecutive collapse; at most
    /// <see cref="TraceCapacity"/>.</summary>
    public int TraceCount => _traceCount;

    /// <summary>Distinct entries that were rotated out of the ring.</summary>
    public long TraceOmitted => _traceOmitted;

    /// <summary>Copies the stored trace entries, oldest first, into a caller-owned list
    /// without changing the ring. The destination is cleared first.</summary>
    public void CopyTrace(List<TraceEntry> into)
    {
        into.Clear();
        // Index of the oldest stored entry. For example, capacity 4, next 1 and count 3 give start
        // 2, so slots 2, 3, 0 are copied.
        int start = (_traceNext - _traceCount + TraceCapacity) % TraceCapacity;
        for (int i = 0; i < _traceCount; i++)
        {
            into.Add(_trace[(start + i) % TraceCapacity]);
        }
    }

    /// <summary>Shares the source's structural trace with this runner. Both sides mark the
    /// storage as shared, so whichever writes next takes its own copy first.</summary>
    private void CopyTraceFrom(FlightProgramRunner source)
    {
        _traceBlocks = source._traceBlocks;
        _trace = source._trace;
        // Both runners are flagged, so whichever writes first clones the array and the other keeps
        // the untouched original.
        _traceShared = source._traceShared = true;
        _traceNext = source._traceNext;
        _traceCount = source._traceCount;
        _traceOmitted = source._traceOmitted;
        TraceVersion = source.TraceVersion;
    }

    /// <summary>Merges an earlier runner's trace in front of this runner's own: earlier entries
    /// older than this runner's first entry are kept, followed by this runner's entries. The
    /// omitted counter becomes the larger of both sides.</summary>
    private void CarryTraceFrom(FlightProgramRunner earlier)
    {
        // Captured before the reset below, which zeroes the counters this merge rebuilds.
        long omitted = _traceOmitted;
        var later = new List<TraceEntry>(_traceCount);
        CopyTrace(later);
        var prior = new List<TraceEntry>(earlier._traceCount);
        earlier.CopyTrace(prior);
        // With no entries of its own, the start is +infinity, so every earlier entry is kept.
        double overlapStart = later.Count > 0 ? later[0].SimTime : double.PositiveInfinity;

        // TraceForWrite clones a shared array before clearing, so a runner still sharing it keeps
        // its entries.
        Array.Clear(TraceForWrite());
        _traceNext = _traceCount = 0;
        // The larger count is taken rather than the sum, since both sides may count the same
        // rotated-out entries.
        _traceOmitted = long.Max(earlier._traceOmitted, omitted);
        for (int i = 0; i < prior.Count; i++)
        {
            if (prior[i].SimTime < overlapStart)
            {
                // Re-appending goes through collapse and rotation, so adjacent identical entries
                // merge and overflow beyond capacity is counted as omitted.
                AppendTrace(prior[i].SimTime, prior[i].Text, prior[i].BlockId, prior[i].Count);
            }
        }
        for (int i = 0; i < later.Count; i++)
        {
            AppendTrace(later[i].SimTime, later[i].Text, later[i].BlockId, later[i].Count);
        }
    }

    /// <summary>Gives this runner its own entry array only when it is about to write; until
    /// then a copied trace keeps sharing its source's storage.</summary>
    private TraceEntry[] TraceForWrite()
    {
        if (_traceShared)
        {
            _trace = (TraceEntry[])_trace.Clone();
            _traceShared = false;
        }
        return _trace;
    }

    private void AppendTrace(double simTime, string? text, string? blockId, int count = 1)
    {
        TraceEntry[] entries = TraceForWrite();
        if (_traceCount > 0)
        {
            int last = (_traceNext - 1 + TraceCapacity) % TraceCapacity;
            TraceEntry latest = entries[last];
            // String == compares by value, so equal texts from different sources still collapse.
            if (latest.Text == text && latest.BlockId == blockId)
            {
                // Collapse consecutive repeats into one entry, keeping the latest time and
                // summing the repetition count.
                entries[last] = latest with
                {
                    SimTime = simTime,
                    Count = (int)long.Min(int.MaxValue, latest.Count + (long)count),
                };
                // A collapse still bumps the version, because the latest entry's time and count
                // changed.
                TraceVersion++;
                return;
            }
        }
        // When the ring is full, the slot at _traceNext holds the oldest entry, which is
        // overwritten and counted as omitted.
        if (_traceCount == TraceCapacity)
        {
            _traceOmitted++;
        }
        else
        {
            _traceCount++;
        }
        entries[_traceNext] = new TraceEntry(simTime, text, blockId, count);
        _traceNext = (_traceNext + 1) % TraceCapacity;
        TraceVersion++;
    }

    /// <summary>True if any enclosing @trace(...) scope is true for the fiber's call stack.</summary>
    private bool TraceEnabled(in FlightInstruction instruction, Fiber fiber)
    {
        for (int d = 0; d < fiber.CallDepth; d++)
        {
            // ReturnPc holds the instruction after the call, so minus one is the call instruction
            // itself. Out-of-range values are skipped rather than indexed.
            int callSite = fiber.ReturnPc[d] - 1;
            if (callSite >= 0 && callSite < _compiled.Instructions.Count &&
                AnyTraceScope(_compiled.Instructions[callSite].TraceScopes, fiber, d))
            {
                return true;
            }
        }
        // The current instruction's own scopes are evaluated at the fibre's present depth.
        return AnyTraceScope(instruction.TraceScopes, fiber, fiber.CallDepth);
    }

    private bool AnyTraceScope(IReadOnlyList<FlightTraceScope>? scopes, Fiber fiber, int callDepth)
    {
        if (scopes is null)
        {
            return false;
        }
        for (int i = 0; i < scopes.Count; i++)
        {
            int saved = fiber.CallDepth;
            double cond;
            try
            {
                // The depth is temporarily set to the frame that owns the scope, so the condition
                // reads that frame's operation arguments. The finally block restores it even if
                // evaluation throws.
                fiber.CallDepth = callDepth;
                _evaluatingTrace = true;
                _traceConditionError = null;
                cond = Evaluate(scopes[i].Condition, fiber, false);
            }
            finally
            {
                _evaluatingTrace = false;
                fiber.CallDepth = saved;
            }
            // The error is read after the finally block. Evaluation records condition failures
            // here instead of halting while _evaluatingTrace is set.
            string? error = _traceConditionError;
            if (error is not null)
            {
                // Report the condition error and treat this scope as disabled.
                AppendTrace(_lastTickSimTime, Loc.F("Verbose condition: {0}", error), scopes[i].Id);
                continue;
            }
            // Checked after the error case, so a reported condition error continues with the next
            // scope even though no value was produced.
            if (Halted)
            {
                return false; // evaluating the condition halted the program
            }
            if (IsTrue(cond))
            {
                return true;
            }
        }
        return false;
    }

    private void Trace(double simTime, in FlightInstruction instruction, string text)
    {
        // Indentation is two spaces per depth level, capped at 8 levels (16 spaces).
        string message = _traceDepth == 0 ? text : new string(' ', (Math.Min(_traceDepth, 8)) * 2) + text;
        // Messages longer than 256 characters are cut to 253 plus "...", so a stored line is at
        // most 256 characters.
        AppendTrace(simTime, message.Length <= 256 ? message : message[..253] + "...",
            instruction.SourceId, 1);
    }

    private void IndexTraceBlocks(FlightProgram program)
    {
        void Walk(IReadOnlyList<ProgramBlock> blocks)
        {
            foreach (ProgramBlock block in blocks)
            {
                // The indexer overwrites, so a duplicate block id keeps the last block walked
                // instead of throwing.
                _traceBlocks[block.Id] = block;
                Walk(block.Body);
                Walk(block.ElseBody);
            }
        }
        foreach (ProgramEventStack stack in program.EventStacks)
        {
            Walk(stack.Blocks);
        }
        foreach (ProgramOperation operation in program.Operations)
        {
            Walk(operation.Blocks);
        }
    }

    /// <summary>Semantic label for a trace line. Compiled instructions carry only a SourceId,
    /// so the label is resolved through the ProgramBlock this runner indexed; without one the
    /// opcode name is used.</summary>
    private string TraceLabel(in FlightInstruction instruction)
    {
        if (instruction.SourceId is { } id && _traceBlocks.TryGetValue(id, out ProgramBlock? block))
        {
            return block.Kind switch
            {
                ProgramBlockKind.Action => block.Action?.Kind.ToString() ?? Loc.T("Action"),
                ProgramBlockKind.SetVariable => Loc.F("Set {0}", block.Name),
                ProgramBlockKind.CallOperation => Loc.F("Call {0}", block.Name),
                ProgramBlockKind.SendMessage => Loc.F("Send {0}", block.Message),
                ProgramBlockKind.BroadcastMessage => Loc.F("Broadcast {0}", block.Message),
                ProgramBlockKind.SendTargetMessage => Loc.F("Send to target {0}", block.Message),
                ProgramBlockKind.Guidance => block.Guidance?.Kind.ToString() ?? Loc.T("Guidance"),
                _ => block.Kind.ToString(),
            };
        }
        return instruction.Opcode.ToString();
    }

    /// <summary>Formats one operation invocation as a call with its named arguments.</summary>
    private void TraceCall(double simTime, in FlightInstruction instruction, Fiber fiber)
    {
        var line = new StringBuilder(TraceLabel(instruction));
        line.Append('(');
        IReadOnlyList<CompiledProgramExpression>? arguments = instruction.Arguments;
        if (arguments is not null)
        {
            // Requires CallDepth of at least 1. The innermost frame's base locates this call's
            // arguments in the shared argument array.
            int base_ = fiber.CallArgumentBase[fiber.CallDepth - 1];
            // Argument a is named by parameter a of operation A, so the operation needs at least
            // as many parameters as the call passes arguments.
            IReadOnlyList<ProgramParameter> parameters = _compiled.Source.Operations[instruction.A].Parameters;
            for (int a = 0; a < arguments.Count; a++)
            {
                if (a > 0)
                {
                    line.Append(", ");
                }
                line.Append(parameters[a].Name).Append('=')
                    .Append(FormatLogValue(fiber.CallArguments[base_ + a], parameters[a].Type));
            }
        }
        line.Append(')');
        Trace(simTime, instruction, line.ToString());
    }

    /// <summary>Evaluates an expression and, when tracing, collects the values it read into a
    /// bracketed suffix such as " [name=value, ...]"; otherwise the suffix is empty.</summary>
    private double EvaluateWithTraceValues(
        CompiledProgramExpression expression,
        Fiber fiber,
        bool tracing,
        out string values)
    {
        if (!tracing)
        {
            values = "";
            return Evaluate(expression, fiber, false);
        }
        // The previous collector is restored afterwards, so a traced evaluation nested inside
        // another does not leave the outer one writing into the inner list.
        StringBuilder? saved = _traceValues;
        var traced = new StringBuilder();
        try
        {
            _traceValues = traced;
            return Evaluate(expression, fiber, false);
        }
        finally
        {
            _traceValues = saved;
            // The suffix is empty when the expression read nothing nameable.
            values = traced.Length > 0 ? " [" + traced + "]" : "";
        }
    }

    private void TraceExpressionRead(ExpressionInstruction op, double value)
    {
        StringBuilder? values = _traceValues;
        // Null whenever no traced evaluation is in progress.
        if (values is null)
        {
            return;
        }
        (string? Name, ProgramType Type) read = op.Opcode switch
        {
            Parameter => (Program.Parameters[op.Index].Name, Program.Parameters[op.Index].Type),
            Variable => (Program.Variables[op.Index].Name, Program.Variables[op.Index].Type),
            Sensor or PartSensor => (op.Sensor.ToString(), ProgramSensorTypes.TypeOf(op.Sensor)),
            OperationArgument => (Loc.F("argument {0}", op.Index), ProgramType.Number(ProgramUnit.Scalar)),
            _ => (null, default),
        };
        // Constants and other opcodes are not listed among the values read.
        if (read.Name is null)
        {
            return;
        }
        if (values.Length > 0)
        {
            values.Append(", ");
        }
        values.Append(read.Name).Append('=').Append(FormatLogValue(value, read.Type));
    }

    /// <summary>Variables first (mutable by the program), then parameters (readable only).</summary>
    public int WatchCount { get { return Program.Variables.Count + Program.Parameters.Count; } }

    public bool TryGetWatch(int index, out string name, out string valueText)
    {
        name = "";
        valueText = "";
        IReadOnlyList<ProgramVariable> variables = Program.Variables;
        // Slots run variables first, then parameters. With 3 variables and 2 parameters, index 4
        // is parameter 1.
        if (index < 0)
        {
            return false;
        }
        if (index < variables.Count)
        {
            // The value array can be shorter than the declared list, and such slots report false
            // instead of throwing.
            if (index >= _variables.Length)
            {
                return false;
            }
            name = variables[index].Name;
            valueText = FormatLogValue(_variables[index], variables[index].Type);
            return true;
        }
        int parameter = index - variables.Count;
        IReadOnlyList<ProgramParameter> parameters = Program.Parameters;
        if (parameter >= parameters.Count || parameter >= _parameters.Length)
        {
            return false;
        }
        // Parameters are shown by their label.
        name = parameters[parameter].Label;
        valueText = FormatLogValue(_parameters[parameter], parameters[parameter].Type);
        return true;
    }

    /// <summary>Same slot addressing as <see cref="TryGetWatch"/>, but returns the semantic type
    /// and the raw value.</summary>
    public bool TryGetWatchValue(int index, out string name, out ProgramType type, out double value)
    {
        name = "";
        type = default;
        value = 0;
        IReadOnlyList<ProgramVariable> variables = Program.Variables;
        if (index < 0)
        {
            return false;
        }
        if (index < variables.Count)
        {
            if (index >= _variables.Length)
            {
                return false;
            }
            name = variables[index].Name;
            type = variables[index].Type;
            value = _variables[index];
            return true;
        }
        int parameter = index - variables.Count;
        IReadOnlyList<ProgramParameter> parameters = Program.Parameters;
        if (parameter >= parameters.Count || parameter >= _parameters.Length)
        {
            return false;
        }
        name = parameters[parameter].Label;
        type = parameters[parameter].Type;
        value = _parameters[parameter];
        return true;
    }

    public static string FormatWatchValue(double value, ProgramType type) =>
        FormatLogValue(value, type);

    /// <summary>
    /// Members are named with nameof, so a rename keeps these lists in step with the fields.
    /// </summary>
    internal static readonly IReadOnlyDictionary<Type, string[]> CheckpointMembers =
        new Dictionary<Type, string[]>
        {
            [typeof(FlightProgramRunner)] =
            [
                nameof(EndMessage), nameof(Failed), nameof(LastBlockId), nameof(LastExpressionId),
                nameof(MissionStartSimTime), nameof(_paused), nameof(_pauseCutPending),
                nameof(_pausedDuringLastInterval), nameof(Succeeded), nameof(TakenOver),
                nameof(VesselId), nameof(_eventLatched), nameof(_eventWasTrue), nameof(_fibers),
                nameof(_handoffRoles), nameof(_lastTickSimTime), nameof(_messageCount),
                nameof(_messageRead), nameof(_messages), nameof(_parameters), nameof(_pending),
                nameof(_pitchHoldEnabled), nameof(_pitchHoldRadians), nameof(_pitchHoldFromPrograde),
                nameof(_heldAxes), nameof(_buttonColors), nameof(_buttonTexts),
                nameof(_previousBodyId), nameof(_roundRobinStart), nameof(_runawayTicks),
                nameof(_variables), nameof(_variablesInitialized), nameof(_currentInput),
                nameof(_randomState), nameof(_playerControlLocked), nameof(_fuelTransfer),
                nameof(_lastGuidanceOutcome), nameof(_eventGuidanceOutcomes),
                nameof(_displaySources), nameof(_displayValues), nameof(_displayMaxima),
                nameof(_displayCount), nameof(DisplayVersion), nameof(_trackedTargetId),
            ],
            [typeof(Fiber)] =
            [
                nameof(Fiber.Active), nameof(Fiber.CallArgumentBase), nameof(Fiber.CallArguments), nameof(Fiber.CallDepth),
                nameof(Fiber.CallRepeatBase), nameof(Fiber.Guidance), nameof(Fiber.GuidanceStartedAt),
                nameof(Fiber.LastGuidanceOutcome), nameof(Fiber.MessageData), nameof(Fiber.MessageSender),
                nameof(Fiber.Pc), nameof(Fiber.RepeatDepth), nameof(Fiber.RepeatPc), nameof(Fiber.RepeatRemaining),
                nameof(Fiber.ReturnPc), nameof(Fiber.WaitUntil),
            ],
            [typeof(PendingEdge)] =
            [
                nameof(PendingEdge.Action), nameof(PendingEdge.InstanceId), nameof(PendingEdge.Value),
            ],
            [typeof(QueuedMessage)] =
            [
                nameof(QueuedMessage.Data), nameof(QueuedMessage.Name), nameof(QueuedMessage.SenderVesselId),
            ],
        };

    /// <summary>
    /// A shared empty list, so it must never be added to.
    /// </summary>
    private static readonly List<PendingEdge> NoPendingEdges = new(0);

    /// <summary>One notice line with its display colour.</summary>
    private readonly record struct NoticeLine(string Text, ProgramColor Color);

    /// <summary>
    /// One log entry. Count collapses a consecutive identical flood into one entry; Color is
    /// the colour of the logging block.
    /// </summary>
    public readonly partial record struct LogEntry(
        double SimTime,
        string? Text,
        string? BlockId,
        int Count = 1,
        ProgramColor Color = ProgramColor.Default);
}
