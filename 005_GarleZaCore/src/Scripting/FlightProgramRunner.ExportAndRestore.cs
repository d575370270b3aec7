using System;
using System.Collections.Generic;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

public sealed partial class FlightProgramRunner : IPilotFlightAutomation, IFlightAutomation
{
    /// <summary>
    /// Inherits the older program's diagnostics before the player takes over. The older
    /// runner's entries are the history from liftoff through <paramref name="earlier"/>'s
    /// latest tick; this runner's own entries are appended after them. Any earlier entry dated
    /// at or after this runner's oldest entry is dropped rather than shown a second time.
    /// </summary>
    public void CarryLogFrom(FlightProgramRunner earlier)
    {
        ArgumentNullException.ThrowIfNull(earlier);
        // Self-inheritance would duplicate every line with each application and run the
        // history out of the fixed 64-line buffer.
        if (ReferenceEquals(earlier, this))
        {
            return;
        }
        // Both histories are captured before the buffer is cleared and refilled below, because the
        // copies are the only surviving record of either log.
        var ourHistory = new List<LogEntry>(_logCount);
        CopyLog(ourHistory);
        var earlierHistory = new List<LogEntry>(earlier._logCount);
        earlier.CopyLog(earlierHistory);

        // Earlier entries from this runner's oldest entry onward are already part of its own
        // history; carrying them would show them twice.
        var sharedBoundary = ourHistory.Count > 0
            ? ourHistory[0].SimTime
            : double.PositiveInfinity;

        System.Array.Clear(LogForWrite());
        _logNext = 0;
        _logCount = 0;
        // Earlier entries go in first so they end up older in the ring. If the two histories
        // together exceed 64 entries, the oldest earlier entries are the ones overwritten.
        for (var i = 0; i < earlierHistory.Count; i++)
        {
            if (earlierHistory[i].SimTime < sharedBoundary)
            {
                PushLog(earlierHistory[i]);
            }
        }
        for (var i = 0; i < ourHistory.Count; i++)
        {
            PushLog(ourHistory[i]);
        }
        // Copying only the entries does not advance the log version, so the next publication
        // would otherwise carry the previous version number with the new slice.
        LogVersion++;
        CarryTraceFrom(earlier);
    }

    /// <summary>
    /// Takeover hand-off: <paramref name="authoritative"/> is a render snapshot's whole log,
    /// the run from liftoff through that slice's end, already displayed. This runner may have
    /// logged beyond that instant while the program outruns the render simulation, and those
    /// entries are appended. Keeping our own history instead would duplicate or scramble it.
    /// </summary>
    public void MergeLog(IReadOnlyList<LogEntry> authoritative)
    {
        ArgumentNullException.ThrowIfNull(authoritative);
        var ourHistory = new List<LogEntry>(_logCount);
        CopyLog(ourHistory);
        // An empty authoritative log gives negative infinity, so every entry of ours is kept.
        var lastAuthoritative = authoritative.Count > 0
            ? authoritative[^1].SimTime
            : double.NegativeInfinity;
        System.Array.Clear(LogForWrite());
        _logNext = 0;
        _logCount = 0;
        for (var i = 0; i < authoritative.Count; i++)
        {
            PushLog(authoritative[i]);
        }
        for (var i = 0; i < ourHistory.Count; i++)
        {
            // Strictly after: an entry of ours stamped exactly at the authoritative end is treated
            // as already shown and is dropped.
            if (ourHistory[i].SimTime > lastAuthoritative)
            {
                PushLog(ourHistory[i]);
            }
        }
        // The refill does not advance the version by itself, so this bump lets readers see that
        // the log changed.
        LogVersion++;
    }

    private void PushLog(LogEntry entry)
    {
        LogForWrite()[_logNext] = entry;
        // Once 64 entries are held the cursor wraps and overwrites the oldest entry, and the count
        // stays at 64.
        _logNext = (_logNext + 1) % 64;
        if (_logCount < 64)
        {
            _logCount++;
        }
    }

    /// <summary>
    /// The available log in chronological order, copied into <paramref name="into"/> after
    /// clearing it. Never mutates the runner.
    /// </summary>
    public void CopyLog(List<LogEntry> into)
    {
        into.Clear();
        // The oldest entry sits _logCount slots behind the write cursor, wrapping round the 64
        // slots. For example, next 5 and count 64 give start 5; next 10 and count 10 give start 0.
        // The +64 keeps the operand non-negative before the modulo.
        var start = (_logNext - _logCount + 64) % 64;
        for (var i = 0; i < _logCount; i++)
        {
            into.Add(_log[(start + i) % 64]);
        }
    }

    private void Fail(double simTime, string message, string blockId)
    {
        // Failure drops the transfer, pitch hold and all guidance, releases the held axes and cuts
        // the engine before the message is logged.
        Failed = true;
        _fuelTransfer = null;
        EndMessage = message;
        _pitchHoldEnabled = false;
        CancelGuidance();
        ReleaseHeldAxes(_currentInput);
        // Engine and steering are cleared only when an input is present. The flags above are
        // cleared in every case.
        if (_currentInput != null)
        {
            GuidanceKit.SetEngineOff(_currentInput);
            GuidanceKit.ClearHeldSteering(_currentInput);
        }
        AppendLog(simTime, message, blockId, ProgramColor.Default);
    }

    private void CancelGuidance()
    {
        for (var i = 0; i < _fibers.Length; i++)
        {
            _fibers[i].Guidance = null;
        }
    }

    public FlightProgramRunnerState ExportState()
    {
        // Every array is cloned so that later ticks on this runner cannot change an exported
        // state.
        var state = new FlightProgramRunnerState
        {
            VesselId = VesselId,
            MissionStartSimTime = MissionStartSimTime,
            VariablesInitialized = _variablesInitialized,
            Paused = _paused,
            PauseCutPending = _pauseCutPending,
            PausedDuringLastInterval = _pausedDuringLastInterval,
            TakenOver = TakenOver,
            Succeeded = Succeeded,
            Failed = Failed,
            EndMessage = EndMessage,
            LastBlockId = LastBlockId,
            LastExpressionId = LastExpressionId,
            PreviousBodyId = _previousBodyId,
            LastTickSimTime = _lastTickSimTime,
            RoundRobinStart = _roundRobinStart,
            RunawayTicks = _runawayTicks,
            LogVersion = LogVersion,
            FuelTransfer = CloneTransfer(_fuelTransfer),
            LastGuidanceOutcome = _lastGuidanceOutcome,
            EventGuidanceOutcomes = (int[])_eventGuidanceOutcomes.Clone(),
            PitchHoldEnabled = _pitchHoldEnabled,
            PitchHoldFromPrograde = _pitchHoldFromPrograde,
            HeldAxes = (double[])_heldAxes.Clone(),
            ButtonColors = ButtonColorBytes(),
            ButtonTexts = (string[])_buttonTexts.Clone(),
            PitchHoldRadians = _pitchHoldRadians,
            RandomState = _randomState,
            PlayerControlLocked = _playerControlLocked,
            Parameters = (double[])_parameters.Clone(),
            Variables = (double[])_variables.Clone(),
            EventWasTrue = (bool[])_eventWasTrue.Clone(),
            EventLatched = (bool[])_eventLatched.Clone(),
            HandoffRoles = (bool[])_handoffRoles.Clone(),
            BackgroundTarget = ExportBackgroundTarget()
        };
        ExportDisplays(state);
        for (var i = 0; i < _fibers.Length; i++)
        {
            var fiber = _fibers[i];
            var fiberState = new FlightProgramFiberState
            {
                Active = fiber.Active,
                ProgramCounter = fiber.Pc,
                WaitUntil = fiber.WaitUntil,
                RepeatProgramCounters = (int[])fiber.RepeatPc.Clone(),
                RepeatRemaining = (int[])fiber.RepeatRemaining.Clone(),
                RepeatDepth = fiber.RepeatDepth,
                CallRepeatBases = (int[])fiber.CallRepeatBase.Clone(),
                ReturnProgramCounters = (int[])fiber.ReturnPc.Clone(),
                CallArgumentBases = (int[])fiber.CallArgumentBase.Clone(),
                CallArguments = (double[])fiber.CallArguments.Clone(),
                CallDepth = fiber.CallDepth,
                Guidance = fiber.Guidance?.Spec,
                GuidanceStartedAt = fiber.GuidanceStartedAt,
                LastGuidanceOutcome = fiber.LastGuidanceOutcome,
                MessageData = fiber.MessageData,
                MessageSenderVesselId = fiber.MessageSender
            };
            // Guidance saves its numeric state and then its text state. Restore loads both, text
            // first.
            fiber.Guidance?.SaveState(fiberState.GuidanceState);
            fiber.Guidance?.SaveTextState(fiberState.GuidanceTextState);
            state.Fibers.Add(fiberState);
        }
        for (var i = 0; i < _messageCount; i++)
        {
            var index = (_messageRead + i) % MessageQueueCapacity;
            var message = _messages[index];
            // Slots with no name are skipped, so the save holds only real messages, in read order.
            if (message.Name != null)
            {
                state.Messages.Add(new FlightProgramMessageState(message.Name, message.Data, message.SenderVesselId));
            }
        }
        // Oldest first, so a restore rewrites the same diagnostic order.
        var logStart = (_logNext - _logCount + 64) % 64;
        for (var i = 0; i < _logCount; i++)
        {
            var entry = _log[(logStart + i) % 64];
            state.Log.Add(new FlightProgramLogState(entry.SimTime, entry.Text, entry.BlockId,
                entry.Count, entry.Color));
        }
        for (var i = 0; i < _pending.Count; i++)
        {
            var pending = _pending[i];
            state.PendingActions.Add(new FlightProgramPendingActionState(
                pending.Action.Kind,
                pending.Value,
                pending.Action.Role,
                pending.Action.BodyId,
                pending.Action.SasMode,
                pending.InstanceId));
        }
        return state;
    }

    /// <summary>This runner's button colors, one persisted byte per button.</summary>
    private byte[] ButtonColorBytes()
    {
        // One byte per button, in button order. Restore accepts a byte only when it is a defined
        // color.
        var bytes = new byte[_buttonColors.Length];
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)_buttonColors[i];
        }
        return bytes;
    }

    public static FlightProgramRunner Restore(FlightProgram program, FlightProgramRunnerState state)
    {
        var runner = new FlightProgramRunner(program)
        {
            VesselId = state.VesselId,
            MissionStartSimTime = state.MissionStartSimTime,
            _variablesInitialized = state.VariablesInitialized,
            _paused = state.Paused,
            _pauseCutPending = state.Paused && state.PauseCutPending,
            _pausedDuringLastInterval = state.PausedDuringLastInterval ?? state.Paused,
            TakenOver = state.TakenOver,
            Succeeded = state.Succeeded,
            Failed = state.Failed,
            EndMessage = state.EndMessage,
            LastBlockId = state.LastBlockId,
            LastExpressionId = state.LastExpressionId,
            _previousBodyId = state.PreviousBodyId,
            _lastTickSimTime = state.LastTickSimTime,
            _roundRobinStart = Math.Clamp(state.RoundRobinStart, 0,
                Math.Max(0, program.EventStacks.Count - 1)),
            _runawayTicks = Math.Clamp(state.RunawayTicks, 0, RunawayTickLimit),
            LogVersion = Math.Max(0, state.LogVersion),
            _fuelTransfer = CloneTransfer(state.FuelTransfer),
            _lastGuidanceOutcome = state.LastGuidanceOutcome,
            _pitchHoldEnabled = state.PitchHoldEnabled,
            _pitchHoldFromPrograde = state.PitchHoldFromPrograde,
            _pitchHoldRadians = double.IsFinite(state.PitchHoldRadians)
                ? GuidanceKit.NormalizeAngle(state.PitchHoldRadians)
                : 0,
            _randomState = state.RandomState,
            _playerControlLocked = state.PlayerControlLocked ?? program.CinematicLock
        };
        ValidateGuidanceOutcome(state.LastGuidanceOutcome);
        // An empty saved array is accepted and leaves the constructor's outcomes. Any other length
        // must match the program's event count exactly.
        if (state.EventGuidanceOutcomes.Length != 0
            && state.EventGuidanceOutcomes.Length != runner._eventGuidanceOutcomes.Length)
        {
            throw new System.ArgumentException("Invalid saved guidance-event count.");
        }
        for (var i = 0; i < state.EventGuidanceOutcomes.Length; i++)
        {
            ValidateGuidanceOutcome(state.EventGuidanceOutcomes[i]);
            runner._eventGuidanceOutcomes[i] = state.EventGuidanceOutcomes[i];
        }
        // Older saves stored only the three axes. Only those two lengths are accepted, and
        // non-finite values are reset rather than restored.
        if (state.HeldAxes.Length is 3 or 5)
        {
            for (var i = 0; i < state.HeldAxes.Length; i++)
            {
                var value = state.HeldAxes[i];
                runner._heldAxes[i] = double.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0;
            }
        }
        for (var i = 0; i < runner._buttonColors.Length; i++)
        {
            // An undefined saved color byte leaves that button's default color in place. Texts are
            // copied only where the save has them.
            if (i < state.ButtonColors.Length
                && Enum.IsDefined((ProgramColor)state.ButtonColors[i]))
            {
                runner._buttonColors[i] = (ProgramColor)state.ButtonColors[i];
            }
            if (i < state.ButtonTexts.Length)
            {
                runner._buttonTexts[i] = state.ButtonTexts[i];
            }
        }
        // A checkpoint's arrays are uncoupled from the program's tables: copy and coerce
        // both so a saved Number cannot hand arithmetic a non-finite value and a saved
        // Yes/No is always exactly 0 or 1.
        Copy(state.Parameters, runner._parameters);
        for (var i = 0; i < runner._parameters.Length; i++)
        {
            // A Yes/No becomes 0 or 1. A non-finite Number falls back to the default and is then
            // clamped to its range: for example, with a range of 0 to 10, a saved 12 becomes 10.
            runner._parameters[i] = NormalizeParameter(program.Parameters[i], runner._parameters[i]);
        }
        Copy(state.Variables, runner._variables);
        for (var i = 0; i < runner._variables.Length; i++)
        {
            var value = runner._variables[i];
            runner._variables[i] = program.Variables[i].Type.Kind == ProgramValueKind.Boolean
                ? (value == 0 ? 0 : 1)
                : double.IsFinite(value) ? value : 0;
        }
        runner.RestoreDisplays(state);
        runner.RestoreBackgroundTarget(state.BackgroundTarget);
        Copy(state.EventWasTrue, runner._eventWasTrue);
        Copy(state.EventLatched, runner._eventLatched);
        Copy(state.HandoffRoles, runner._handoffRoles);
        {
            // Saved fibers beyond the program's count are ignored, and fibers with no saved entry
            // keep their constructor state.
            var assigned = Math.Min(state.Fibers.Count, runner._fibers.Length);
            for (var i = 0; i < assigned; i++)
            {
                var source = state.Fibers[i];
                var fiber = runner._fibers[i];
                // Validation runs before any field is assigned, so a bad fiber throws and no
                // runner is returned.
                ValidateFiberState(source, runner._compiled.Instructions, fiber.CallArguments.Length);
                fiber.Active = source.Active;
                fiber.Pc = source.ProgramCounter;
                fiber.WaitUntil = source.WaitUntil;
                Copy(source.ReturnProgramCounters, fiber.ReturnPc);
                Copy(source.CallArgumentBases, fiber.CallArgumentBase);
                Copy(source.CallArguments, fiber.CallArguments);
                // Validation has already bounded the depth to 0 through 8, so this clamp does not
                // change a value that reaches it.
                fiber.CallDepth = Math.Clamp(source.CallDepth, 0, 8);
                if (source.RepeatDepth is { } repeatDepth)
                {
                    Copy(source.RepeatProgramCounters, fiber.RepeatPc);
                    Copy(source.RepeatRemaining, fiber.RepeatRemaining);
                    Copy(source.CallRepeatBases, fiber.CallRepeatBase);
                    fiber.RepeatDepth = repeatDepth;
                }
                else
                {
                    runner.RestoreLegacyRepeatSlots(source, fiber);
                }
                fiber.GuidanceStartedAt = source.GuidanceStartedAt;
                fiber.LastGuidanceOutcome = source.LastGuidanceOutcome;
                fiber.MessageData = double.IsFinite(source.MessageData) ? source.MessageData : 0;
                fiber.MessageSender = source.MessageSenderVesselId;
                // Guidance of a kind this build does not implement is dropped rather than
                // restored.
                if (source.Guidance != null && GuidanceTaskFactory.IsImplemented(source.Guidance.Kind))
                {
                    fiber.Guidance = GuidanceTask.Create(source.Guidance);
                    fiber.Guidance.LoadTextState(source.GuidanceTextState);
                    fiber.Guidance.LoadState(source.GuidanceState);
                }
            }
        }
        // The queue keeps at most its capacity of messages, oldest first, in the order they were
        // saved.
        for (var i = 0; i < state.Messages.Count && i < MessageQueueCapacity; i++)
        {
            var message = state.Messages[i];
            runner.EnqueueMessage(message.Name, message.Data, message.SenderVesselId);
        }
        runner._logCount = Math.Min(state.Log.Count, 64);
        // Only the newest 64 saved entries are kept and they are written from slot 0, so the next
        // push lands just after them. For example, 70 saved entries give first = 6, count 64 and
        // next 0, so the next push overwrites the oldest kept entry; 10 saved entries give first =
        // 0 and next 10.
        runner._logNext = runner._logCount % 64;
        var first = Math.Max(0, state.Log.Count - runner._logCount);
        for (var i = 0; i < runner._logCount; i++)
        {
            var entry = state.Log[first + i];
            runner.LogForWrite()[i] = new LogEntry(entry.SimTime, entry.Text, entry.BlockId,
                Math.Max(1, entry.Count), entry.Color);
        }
        // Pending actions beyond the edge capacity are discarded.
        for (var i = 0; i < state.PendingActions.Count && i < PendingEdgeCapacity; i++)
        {
            var pending = state.PendingActions[i];
            // Only these fields survive a save; the sound and target choice are restored with
            // fixed defaults.
            runner.PendingForWrite().Add(new PendingEdge(
                new ProgramAction(pending.Kind, pending.Value, pending.Role,
                    pending.BodyId, pending.SasMode, ProgramSound.Click,
                    ProgramTargetChoice.Nearest, null),
                pending.InstanceId, pending.Value));
        }
        return runner;
    }

    /// <summary>
    /// Repeat frames from a save without a saved repeat depth. Reconstructed best-effort: for
    /// each call frame, a saved loop is kept when its RepeatBegin lies before that frame's end
    /// and its body still contains it; anything else is dropped.
    /// </summary>
    private void RestoreLegacyRepeatSlots(FlightProgramFiberState source, Fiber fiber)
    {
        var calls = source.RepeatProgramCounters;
        var remaining = source.RepeatRemaining;
        var instructions = _compiled.Instructions;
        fiber.RepeatDepth = 0;
        // Scope 0 is the outermost body and scope CallDepth is the body running now. Loops are
        // appended in that order, so each callee's loops sit above its callers' loops.
        for (var scope = 0; scope <= fiber.CallDepth; scope++)
        {
            // Outermost first: a caller's frame ends at its Call instruction, just before the
            // saved return counter; the active body ends at the current counter.
            var end = scope < fiber.CallDepth ? fiber.ReturnPc[scope] - 1 : fiber.Pc;
            if (scope > 0)
            {
                // This records where the callee frame's loops begin in the flattened stack, which
                // is the depth reached by the enclosing frames.
                fiber.CallRepeatBase[scope - 1] = fiber.RepeatDepth;
            }
            for (var counter = 0; counter < instructions.Count; counter++)
            {
                var instruction = instructions[counter];
                var header = instruction.B;
                // B indexes the saved arrays, and the saved counter must name this very
                // instruction. The frame's end must fall strictly inside the loop, between its
                // RepeatBegin and A, and a full stack drops any further loops.
                if (instruction.Opcode != FlightOpcode.RepeatBegin
                    || header < 0 || header >= calls.Length || header >= remaining.Length
                    || calls[header] != counter || remaining[header] <= 0
                    || end <= counter || end >= instruction.A
                    || fiber.RepeatDepth >= fiber.RepeatPc.Length)
                {
                    continue;
                }
                fiber.RepeatPc[fiber.RepeatDepth] = counter;
                fiber.RepeatRemaining[fiber.RepeatDepth] = remaining[header];
                fiber.RepeatDepth++;
            }
        }
    }

    private static void ValidateFiberState(FlightProgramFiberState source,
        IReadOnlyList<FlightInstruction> instructions,
        int callArgumentCapacity)
    {
        var instructionCount = instructions.Count;
        // A counter equal to the instruction count means the fiber ran off the end. That is
        // accepted only for an inactive fiber.
        if (source.ProgramCounter < 0 || source.ProgramCounter > instructionCount
            || (source.Active && source.ProgramCounter == instructionCount))
        {
            throw new System.ArgumentException("invalid flight-program counter");
        }
        if (source.CallDepth < 0 || source.CallDepth > 8
            || source.CallDepth > source.CallArgumentBases.Length
            || source.CallDepth > source.ReturnProgramCounters.Length)
        {
            throw new System.ArgumentException("invalid flight-program call depth");
        }
        for (var i = 0; i < source.CallDepth; i++)
        {
            // A saved return counter must point just past a Call instruction.
            var returnCounter = source.ReturnProgramCounters[i];
            var argumentBase = source.CallArgumentBases[i];
            // The return counter must be at least 1 so that the instruction before it can be read.
            if (returnCounter < 1 || returnCounter > instructionCount
                || instructions[returnCounter - 1].Opcode != FlightOpcode.Call
                || argumentBase < 0
                || argumentBase > callArgumentCapacity - 16)
            {
                throw new System.ArgumentException("invalid flight-program call frame");
            }
        }
        for (var i = 0; i < source.RepeatProgramCounters.Length; i++)
        {
            var counter = source.RepeatProgramCounters[i];
            // A saved counter of -1 is accepted in the repeat arrays. Only values below -1 or past
            // the end are rejected.
            if (counter < -1 || counter > instructionCount)
            {
                throw new System.ArgumentException("invalid flight-program repeat frame");
            }
        }
        for (var i = 0; i < source.RepeatRemaining.Length; i++)
        {
            if (source.RepeatRemaining[i] < 0 || source.RepeatRemaining[i] > MaxRepeatCount)
            {
                throw new System.ArgumentException("invalid flight-program repeat count");
            }
        }
        // Saved repeat frames must fit their arrays, and the per-call window starts must be
        // non-decreasing and within the depth; no saved depth falls back to legacy
        // reconstruction.
        int? repeatDepth = source.RepeatDepth;
        if (repeatDepth is int depth)
        {
            if (depth < 0 || depth > RepeatStackCapacity
                || depth > source.RepeatProgramCounters.Length
                || depth > source.RepeatRemaining.Length
                || source.CallDepth > source.CallRepeatBases.Length)
            {
                throw new System.ArgumentException("invalid flight-program repeat depth");
            }
            for (var i = 0; i < depth; i++)
            {
                // Slots below the saved depth must be live loops, with a real counter and at least
                // one pass left.
                if (source.RepeatProgramCounters[i] < 0 || source.RepeatRemaining[i] <= 0)
                {
                    throw new System.ArgumentException("invalid flight-program repeat frame");
                }
            }
            var base0 = 0;
            // Window starts must not decrease and must not exceed the depth. For example, starts
            // [0, 2, 2] with depth 3 pass, while [2, 1] throws.
            for (var i = 0; i < source.CallDepth; i++)
            {
                var windowStart = source.CallRepeatBases[i];
                if (windowStart < base0 || windowStart > depth)
                {
                    throw new System.ArgumentException("invalid flight-program repeat frame");
                }
                base0 = windowStart;
            }
        }
        // NaN means the fiber is not waiting; any other wait time must be finite.
        if (!double.IsNaN(source.WaitUntil) && !double.IsFinite(source.WaitUntil))
        {
            throw new System.ArgumentException("invalid flight-program wait time");
        }
        ValidateGuidanceOutcome(source.LastGuidanceOutcome);
        if (!double.IsFinite(source.GuidanceStartedAt))
        {
            throw new System.ArgumentException("invalid flight-program guidance time");
        }
    }

    private static void Copy<T>(T[] source, T[] target)
        => System.Array.Copy(source, target, Math.Min(source.Length, target.Length));

    public IFlightAutomation Snapshot() => new FlightProgramRunner(this);

    /// <summary>
    /// The program's flowchart rendered for the flight timeline: one row per event stack that
    /// is not hidden in flight, in editor order, with its state and status detail. A failed run
    /// appends a terminal "Stopped" row with the failure message.
    /// </summary>
    public IReadOnlyList<FlightScriptProgressItem> ProgressItems(WorldState world)
    {
        // The same list is reused on every call, so a caller that keeps the returned list sees it
        // overwritten on the next call.
        _progress.Clear();
        for (var i = 0; i < _compiled.Events.Count; i++)
        {
            var stack = _compiled.Events[i];
            if (stack.HideInFlight)
            {
                continue;
            }
            // Events, fibers and latches share one index. A running fiber shows as Active even
            // when its event is also latched.
            var state = _fibers[i].Active ? FlightScriptProgressState.Active
                : _eventLatched[i] ? FlightScriptProgressState.Complete
                : FlightScriptProgressState.Pending;
            // Without an assigned craft, the world's active craft is described.
            var vessel = VesselId is null ? world.ActiveVessel : world.ById(VesselId);
            var detail = FiberStatusDetail(_fibers[i], world, vessel);
            _progress.Add(new FlightScriptProgressItem(stack.Label, detail, state));
        }
        if (Failed)
        {
            // The stopped row is flagged Active.
            _progress.Add(new FlightScriptProgressItem(Loc.T("Stopped"), EndMessage ?? "",
                FlightScriptProgressState.Active));
        }
        return _progress;
    }

    private string FiberStatusDetail(Fiber fiber, WorldState world, Vessel vessel)
    {
        // Only an active fiber has a status to describe.
        if (!fiber.Active)
        {
            return "";
        }
        // A voyage that is waiting holds until this craft is selected.
        if (fiber.Guidance is AutoVoyageTask && !double.IsNaN(fiber.WaitUntil))
        {
            return Loc.T("on hold until this craft is selected");
        }
        if (fiber.Guidance != null)
        {
            return vessel == null ? "" : fiber.Guidance.StatusDetail(world, vessel);
        }
        // A waiting fiber parked on a Guidance instruction is waiting for guidance to start.
        if (double.IsNaN(fiber.WaitUntil) || fiber.Pc < 0
            || fiber.Pc >= _compiled.Instructions.Count
            || _compiled.Instructions[fiber.Pc].Opcode != FlightOpcode.Guidance)
        {
            return "";
        }
        return Loc.T("waiting for guidance");
    }

    private static double NormalizeParameter(ProgramParameter parameter, double value)
    {
        if (parameter.Type.Kind == ProgramValueKind.Boolean)
        {
            return value == 0 ? 0 : 1;
        }
        if (!double.IsFinite(value))
        {
            value = parameter.DefaultValue;
        }
        return Math.Clamp(value, parameter.Minimum, parameter.Maximum);
    }

    private static bool IsTrue(double value) => value != 0;

    private static bool UsesLiveSensor(CompiledProgramExpression? expression, bool coasting = false)
    {
        if (expression == null)
        {
            return false;
        }
        var instructions = expression.Instructions;
        for (var i = 0; i < instructions.Count; i++)
        {
            var instruction = instructions[i];
            // Link sensors never count as live sensors here.
            if (instruction.Opcode == ExpressionOpcode.Sensor && ReadsTheLink(instruction.Sensor))
            {
                continue;
            }
            // When not coasting, any sensor or part sensor counts as live. When coasting, only the
            // sensors that change on a coast count.
            if (instruction.Opcode is ExpressionOpcode.Sensor or ExpressionOpcode.PartSensor
                && (!coasting || ChangesOnACoast(instruction.Sensor)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Deliberately a closed switch, not a coincidence of the enum's order.</summary>
    private static bool ReadsTheLink(ProgramSensorKind sensor)
        => sensor is ProgramSensorKind.Connected or ProgramSensorKind.TargetInContact;

    /// <summary>
    /// True for the sensors whose answer can still change while the craft coasts. Deliberately
    /// a closed list: a sensor added later is not treated as changing until it is listed here.
    /// </summary>
    private static bool ChangesOnACoast(ProgramSensorKind sensor) => sensor switch
    {
        ProgramSensorKind.MissionElapsed or ProgramSensorKind.MessageData
        or ProgramSensorKind.ElectricChargeFraction
        or ProgramSensorKind.Angle or ProgramSensorKind.Pitch
        or ProgramSensorKind.AngularVelocity
        or ProgramSensorKind.TargetDistance or ProgramSensorKind.TargetBearing
        or ProgramSensorKind.TargetClosingSpeed
        or ProgramSensorKind.JointAngle or ProgramSensorKind.PartMoving
        or ProgramSensorKind.DeployProgress or ProgramSensorKind.PistonLength
        or ProgramSensorKind.EngineHasFuel
        or ProgramSensorKind.PartFuelFraction
        or ProgramSensorKind.PartTemperatureFraction
        or ProgramSensorKind.LaserOn or ProgramSensorKind.HeatFraction
        or ProgramSensorKind.CabinCondition or ProgramSensorKind.SuitOxygen
        or ProgramSensorKind.DistanceFromCenter or ProgramSensorKind.PositionAngle
        or ProgramSensorKind.TrueAnomaly
        or ProgramSensorKind.CircularOrbitSpeed or ProgramSensorKind.EscapeSpeed
        or ProgramSensorKind.WorldTime
        or ProgramSensorKind.TargetEngineFiring or ProgramSensorKind.TargetAltitude
        or ProgramSensorKind.GimbalAngle or ProgramSensorKind.WinchRopeLength
        or ProgramSensorKind.BatteryCharge or ProgramSensorKind.FuelTransferRunning => true,
        _ => false,
    };

    private static string GuidanceOutcomeText(GuidanceOutcome outcome) => outcome switch
    {
        GuidanceOutcome.TimedOut => Loc.T("guidance timed out"),
        GuidanceOutcome.InsufficientFuel => Loc.T("guidance stopped: out of fuel"),
        GuidanceOutcome.LostControl => Loc.T("guidance stopped: lost control"),
        GuidanceOutcome.PlayerOverrode => Loc.T("player took over"),
        GuidanceOutcome.TargetUnreachable => Loc.T("guidance target unreachable"),
        _ => Loc.T("guidance stopped")
    };

    public int DisplayCount => _displayCount;

    /// <summary>
    /// Bumps with every displayed change, like LogVersion, so a publication check can compare
    /// the integer instead of the table.
    /// </summary>
    public int DisplayVersion { get; private set; }

    /// <summary>
    /// One row of the display table for the readout: name, value type, value, gauge flag,
    /// and maximum (0 unless the row is a gauge). False past the end.
    /// </summary>
    public bool TryGetDisplay(int index, out string name, out ProgramType type,
        out double value, out bool gauge, out double max)
    {
        // The unsigned comparison rejects negative indices as well as indices past the end.
        if ((uint)index >= (uint)_displayCount)
        {
            name = "";
            type = default;
            value = 0;
            gauge = false;
            max = 0;
            return false;
        }
        var instruction = _compiled.Instructions[_displaySources[index]];
        name = instruction.Text ?? "";
        type = instruction.Expression?.Type ?? ProgramType.Number(ProgramUnit.Scalar);
        value = _displayValues[index];
        gauge = instruction.B != 0;
        max = gauge ? _displayMaxima[index] : 0;
        return true;
    }

    /// <summary>
    /// Render one display value the way log entries render theirs.
    /// </summary>
    public static string FormatDisplayValue(double value, ProgramType type)
        => FormatLogValue(value, type);

    private void ShowDisplay(int source, in FlightInstruction instruction,
        double value, double max, double simTime)
    {
        var text = instruction.Text!;
        var instructions = _compiled.Instructions;
        for (var row = 0; row < _displayCount; row++)
        {
            // Rows are keyed by label text, not by instruction. Two ShowDisplay instructions with
            // the same label share one row, and the last one written takes over the row's source.
            if (string.Equals(instructions[_displaySources[row]].Text, text,
                StringComparison.Ordinal))
            {
                // double.Equals treats NaN as equal to NaN, so a row that keeps showing NaN counts
                // as unchanged and does not bump the version every tick.
                if (_displaySources[row] == source
                    && _displayValues[row].Equals(value)
                    && _displayMaxima[row].Equals(max))
                {
                    return; // steady state: an unchanged row must not bump the version
                }
                _displaySources[row] = source;
                _displayValues[row] = value;
                _displayMaxima[row] = max;
                DisplayVersion++;
                return;
            }
        }
        // The table holds at most 12 rows. A new label beyond that is not shown.
        if (_displayCount >= 12)
        {
            if (_displayOverflowLogged)
            {
                return;
            }
            // One log line until the table is cleared again: an unbounded label stream in a
            // loop would otherwise flood the 64-line log.
            _displayOverflowLogged = true;
            AppendLog(simTime, Loc.F("too many displays: \"{0}\" is not shown (a program shows at most {1})",
                    text, 12),
                instruction.SourceId, ProgramColor.Default);
            return;
        }
        _displaySources[_displayCount] = source;
        _displayValues[_displayCount] = value;
        _displayMaxima[_displayCount] = max;
        _displayCount++;
        DisplayVersion++;
    }

    private void ClearDisplayTable()
    {
        // The overflow flag is reset even when the table is already empty, so the next overflow
        // logs again. The version moves only when rows were actually removed.
        _displayOverflowLogged = false;
        if (_displayCount == 0)
        {
            return;
        }
        _displayCount = 0;
        Array.Clear(_displaySources);
        Array.Clear(_displayValues);
        Array.Clear(_displayMaxima);
        DisplayVersion++;
    }

    /// Copies the whole display table and its counters, so a snapshot shows the same displays.
    private void CopyDisplays(FlightProgramRunner source)
    {
        Array.Copy(source._displaySources, _displaySources, 12);
        Array.Copy(source._displayValues, _displayValues, 12);
        Array.Copy(source._displayMaxima, _displayMaxima, 12);
        _displayCount = source._displayCount;
        _displayOverflowLogged = source._displayOverflowLogged;
        DisplayVersion = source.DisplayVersion;
    }

    /// Rejects a restored table whose count is out of range or whose rows do not point at a
    /// ShowDisplay instruction.
    private void ValidateDisplays()
    {
        if (_displayCount is < 0 or > 12)
        {
            throw new ArgumentException("Invalid saved program display count.");
        }
        var instructions = _compiled.Instructions;
        for (var row = 0; row < _displayCount; row++)
        {
            var source = _displaySources[row];
            if ((uint)source >= (uint)instructions.Count
                || instructions[source].Opcode != FlightOpcode.ShowDisplay)
            {
                throw new ArgumentException("Invalid saved program display row.");
            }
        }
    }

    private void RestoreDisplays(FlightProgramRunnerState state)
    {
        // The row count is the shortest of the three saved arrays, capped at 12, so a ragged save
        // cannot index past any of them.
        var rows = Math.Min(12,
            Math.Min(state.DisplaySources.Length,
                Math.Min(state.DisplayValues.Length, state.DisplayMaxima.Length)));
        _displayCount = rows;
        for (var i = 0; i < rows; i++)
        {
            _displaySources[i] = state.DisplaySources[i];
            _displayValues[i] = state.DisplayValues[i];
            _displayMaxima[i] = state.DisplayMaxima[i];
        }
        DisplayVersion = Math.Max(0, state.DisplayVersion);
        // The table is validated only after it is filled, so a saved row pointing at anything but
        // a ShowDisplay instruction makes the whole restore throw.
        ValidateDisplays();
    }

    private void ExportDisplays(FlightProgramRunnerState state)
    {
        // Only the live rows are exported, as copies that later ticks cannot alter.
        state.DisplaySources = _displaySources[.._displayCount];
        state.DisplayValues = _displayValues[.._displayCount];
        state.DisplayMaxima = _displayMaxima[.._displayCount];
        state.DisplayVersion = DisplayVersion;
    }

    /// One field order for both directions of the checkpoint archive.
    private void VisitDisplays(StateCheckpointArchive archive)
    {
        // The read and write paths share this exact field order. Reordering or inserting a field
        // breaks existing checkpoints.
        DisplayVersion = archive.Integer(DisplayVersion);
        _displayCount = archive.Integer(_displayCount);
        archive.Fixed(_displaySources);
        archive.Fixed(_displayValues);
        archive.Fixed(_displayMaxima);
        if (archive.IsReading)
        {
            ValidateDisplays();
        }
    }

    /// <summary>
    /// Whether a flight program's transfer is genuinely moving fuel: a transfer is set and the
    /// program is neither paused nor completed.
    /// </summary>
    public bool HasActiveFuelTransfer => _fuelTransfer != null && !Paused && !Completed;

    /// <summary>
    /// The transfer this program is running this instant, for rendering its flow marks. Null
    /// while paused or completed, even though the transfer itself is kept.
    /// </summary>
    public GarleZa.Core.Sim.FuelTransfer? ActiveFuelTransfer
        => HasActiveFuelTransfer ? _fuelTransfer : null;

    private void StartFuelTransfer(Vessel vessel, int sourceRole, int destinationRole, double simTime)
    {
        // Cleared first so a refused request leaves no stale transfer behind.
        _fuelTransfer = null;
        // Fuel takes precedence; switches to electric only when no fuel store pair is found.
        string? sourceName = FirstStore(vessel, sourceRole, false);
        // The destination fuel store is searched only when a source fuel store was found. A source
        // without a matching destination still falls back to batteries.
        string? destinationName = sourceName != null
            ? FirstStore(vessel, destinationRole, false)
            : null;
        if (destinationName != null)
        {
            // The resolver can still refuse the chosen pair, which leaves the transfer null and
            // logs the refusal below.
            _fuelTransfer = FuelTransferResolver.Select(vessel, TransferResource.Fuel,
                sourceName!, destinationName);
        }
        else
        {
            // No fuel stores for both roles: fall back to batteries.
            string? sourceBattery = FirstStore(vessel, sourceRole, true);
            if (sourceBattery != null)
            {
                string? destinationBattery = FirstStore(vessel, destinationRole, true);
                if (destinationBattery != null)
                {
                    _fuelTransfer = FuelTransferResolver.Select(vessel, TransferResource.Electric,
                        sourceBattery, destinationBattery);
                }
            }
        }
        if (_fuelTransfer == null)
        {
            AppendLog(simTime, Loc.T("transfer refused: pick tanks in separate compatible fuel pools, or batteries in separate groups"), LastBlockId, ProgramColor.Default);
        }
    }
}
