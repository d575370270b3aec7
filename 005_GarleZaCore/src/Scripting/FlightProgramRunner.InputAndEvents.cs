using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Runs one sampled flight programme. Inactive event stacks remain dormant until their event fires.
/// Each active stack follows a single coroutine-like pc; a later event cannot run concurrently with it.
/// </summary>
public sealed partial class FlightProgramRunner : IPilotFlightAutomation
{
    static void ReleaseRepeats(Fiber fiber, int depth)
    {
        // Slots at and above depth are reset to -1 and 0 before the stack top drops to depth.
        for (var index = depth; index < fiber.RepeatDepth; index++)
        {
            fiber.RepeatPc[index] = -1;
            fiber.RepeatRemaining[index] = 0;
        }

        fiber.RepeatDepth = depth;
    }

    void ApplyWaitWarpGuard(WorldState world, Execution execution)
    {
        if (!execution.Pilot.OwnsWarp)
            return;
        var requestedWarp = execution.Pilot.TimeWarp;
        if (requestedWarp.CommandedIndex <= 0)
            return;

        // The nearest end of a plain timed wait on any fiber.
        var delta = double.PositiveInfinity;
        for (var fi = 0; fi < _fibers.Length; fi++)
        {
            var fiber = _fibers[fi];
            // The unsigned cast also rejects a negative pc. Only plain WaitSeconds waits count
            // here. ASK waits also set WaitUntil but are excluded by the opcode check, as are
            // fibers under guidance.
            if (!fiber.Active || fiber.Guidance is not null || double.IsNaN(fiber.WaitUntil) ||
                (uint)fiber.Pc >= (uint)_compiled.Instructions.Count ||
                _compiled.Instructions[fiber.Pc].Opcode != FlightOpcode.WaitSeconds)
                continue;
            // A wait whose end has already passed counts as 0 remaining.
            delta = Math.Min(delta, Math.Max(0.0, fiber.WaitUntil - world.SimTime));
        }
        if (double.IsPositiveInfinity(delta))
            return;

        // Never advance past the wait's end, and keep the highest warp level whose one-frame advance
        // stays within the remaining wait less the lead time.
        execution.Simulator.LimitAutomationAdvanceTo(world.SimTime + delta);
        // The 1.0 floor keeps a budget even when the remaining wait is shorter than the lead time.
        // For a budget of 3 s, any level whose rate times the frame time exceeds 3 is stepped
        // past.
        var framesAllowed = Math.Max(delta - WaitWarpGuardLeadSeconds, 1.0);
        var level = requestedWarp.TopIndex;
        while (level > 0 && requestedWarp.RateAt(level) * WaitWarpGuardFrameSeconds > framesAllowed) level--;
        while (requestedWarp.CommandedIndex > level) requestedWarp.StepDown();
        execution.Simulator.LimitAutomationWarpTo(level);
    }

    bool AnyOtherGuidance(Fiber current)
    {
        for (var fi = 0; fi < _fibers.Length; fi++)
            if (!ReferenceEquals(_fibers[fi], current) && _fibers[fi].Guidance is not null) return true;
        return false;
    }

    void PreemptOtherGuidance(Fiber current, WorldState world, Execution execution, string blockId)
    {
        for (var fi = 0; fi < _fibers.Length; fi++)
        {
            var fiber = _fibers[fi];
            // Other guidance fibers are stopped outright: deactivated and their waits cleared, not
            // merely stripped of guidance. Fibers are parallel to events, so fi also indexes the
            // label.
            if (ReferenceEquals(fiber, current) || fiber.Guidance is null) continue;
            fiber.Guidance = null;
            fiber.Active = false;
            fiber.WaitUntil = double.NaN;
            AppendLog(world.SimTime, Loc.F("guidance preempted: {0} stopped", _compiled.Events[fi].Label), blockId, ProgramColor.Default);
        }
        // Held steering is cleared even when no other fiber held guidance.
        GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
    }

    bool AnyGuidance()
    {
        for (var fi = 0; fi < _fibers.Length; fi++)
            if (_fibers[fi].Guidance is not null) return true;
        return false;
    }

    /// <summary>Evaluates the call's arguments and local initializers into a new frame and jumps to the operation.</summary>
    bool PushCall(Fiber fiber, in FlightInstruction instruction)
    {
        var depth = fiber.CallDepth;
        fiber.ReturnPc[depth] = fiber.Pc + 1;
        var arguments = instruction.Arguments!;
        var baseIndex = depth * 16;
        for (var i = 0; i < arguments.Count; i++)
        {
            var value = Evaluate(arguments[i], fiber, false);
            // Evaluate can halt the runner. On any failure this returns false with CallDepth
            // unchanged, so the ReturnPc and slots already written are simply never used.
            if (Halted || !RequireFiniteValue(value, arguments[i], instruction.SourceId)) return false;
            fiber.CallArguments[baseIndex + i] = value;
        }
        var operation = _compiled.Operations[instruction.A];
        if (operation.LocalInitializers is { } initializers)
        {
            // Locals follow the operation's parameters in the frame.
            for (var i = 0; i < initializers.Count; i++)
            {
                var value = Evaluate(initializers[i], fiber, false);
                if (Halted || !RequireFiniteValue(value, initializers[i], instruction.SourceId)) return false;
                fiber.CallArguments[baseIndex + operation.ParameterCount + i] = value;
            }
        }
        fiber.CallArgumentBase[depth] = baseIndex;
        fiber.CallRepeatBase[depth] = fiber.RepeatDepth;
        fiber.CallDepth++;
        fiber.Pc = _compiled.Operations[instruction.A].Start;
        return true;
    }

    void StoreDestination(Fiber fiber, int code, double value)
    {
        // Code 0 means the result has no destination and is dropped.
        if (code == 0) return;
        if (FlightProgramCompiler.Destination.IsVariable(code))
            _variables[FlightProgramCompiler.Destination.VariableIndex(code)] = value;
        else if (fiber.CallDepth != 0)
            fiber.CallArguments[fiber.CallArgumentBase[fiber.CallDepth - 1] +
                                FlightProgramCompiler.Destination.LocalSlot(code)] = value;
    }

    double ReadDestination(Fiber fiber, int code) =>
        FlightProgramCompiler.Destination.IsVariable(code)
            ? _variables[FlightProgramCompiler.Destination.VariableIndex(code)]
            : fiber.CallDepth == 0
                ? 0d
                : fiber.CallArguments[fiber.CallArgumentBase[fiber.CallDepth - 1] +
                                      FlightProgramCompiler.Destination.LocalSlot(code)];

    /// <summary>
    /// Starts the stacks whose events fired. A WHEN that fires while its stack is still running stays
    /// latched until the stack is free again.
    /// </summary>
    void ArmEvents()
    {
        for (var eventIndex = 0; eventIndex < _compiled.Events.Count; eventIndex++)
        {
            if (Completed) return;
            var evt = _compiled.Events[eventIndex];
            var risingCondition = false;
            if (evt.Kind == ProgramEventKind.When)
            {
                // A faulting WHEN condition counts as true, so it cannot create a hot restart loop.
                var wasTrue = _eventWasTrue[eventIndex];
                _runningFiber = eventIndex;
                _quietFault = wasTrue;
                try { risingCondition = RisingCondition(eventIndex, evt); }
                finally { _runningFiber = -1; _quietFault = false; }
                if (_fiberFault)
                {
                    _fiberFault = false;
                    // Recording the faulted condition as true means only a later false-to-true
                    // edge can start the stack. A fault that persists never restarts it.
                    _eventWasTrue[eventIndex] = true;
                    continue;
                }
            }

            // OnStart runs once: its latch stays set after the first start. Message, signal and
            // key stacks are started only by message delivery. Every other kind starts from a
            // latch set by the detectors.
            var shouldStart = evt.Kind switch
            {
                ProgramEventKind.OnStart => !_eventLatched[eventIndex],
                ProgramEventKind.When => risingCondition || _eventLatched[eventIndex],
                ProgramEventKind.OnMessage or ProgramEventKind.OnPlayerSignal or ProgramEventKind.OnPlayerKey =>
                    false,
                _ => _eventLatched[eventIndex]
            };
            if (!shouldStart) continue;

            if (_fibers[eventIndex].Active)
            {
                // Only WHEN must be latched here, because its trigger was an edge, not a latch.
                // Other kinds keep whatever latch they already had and start once the stack is
                // free.
                if (evt.Kind == ProgramEventKind.When) _eventLatched[eventIndex] = true;
                continue;
            }
            // Keeps the OnStart latch as its "already run" mark and clears the latch for every
            // other kind.
            _eventLatched[eventIndex] = evt.Kind == ProgramEventKind.OnStart;
            StartFiber(eventIndex, evt.Start);
            _fibers[eventIndex].LastGuidanceOutcome = _eventGuidanceOutcomes[eventIndex];
            // The saved guidance outcome goes to exactly one start and then resets to -1.
            _eventGuidanceOutcomes[eventIndex] = -1;
            AppendLog(_lastTickSimTime, evt.Label, evt.Id, ProgramColor.Default);
        }
    }

    /// <summary>
    /// Offers each queued message to its listeners. A message whose listener is still busy stays pending,
    /// first-in order preserved; one with no listener at all is dropped.
    /// </summary>
    void ArmMessageEvents()
    {
        var count = _messageCount;
        if (count == 0) return;
        var messages = MessagesForWrite();
        var kept = 0;
        for (var offset = 0; offset < count; offset++)
        {
            var queued = messages[(_messageRead + offset) % MessageQueueCapacity];
            if (TryDeliverMessage(queued))
                continue;
            // Stays pending (first-in order preserved).
            messages[(_messageRead + kept) % MessageQueueCapacity] = queued;
            kept++;
        }
        // Clear the vacated ring slots so their payload strings become collectable at once.
        for (var offset = kept; offset < count; offset++)
            messages[(_messageRead + offset) % MessageQueueCapacity] = default;
        _messageCount = kept;
        // An emptied ring restarts at slot 0.
        if (kept == 0) _messageRead = 0;
        // Drained below capacity: the next overflow burst may warn once again.
        if (kept < MessageQueueCapacity) _messageOverflowLogged = false;
    }

    /// <summary>Delivers one queued message if no listening stack is busy. Returns true when it was consumed.</summary>
    bool TryDeliverMessage(QueuedMessage queued)
    {
        var heard = false;
        for (var e = 0; e < _compiled.Events.Count; e++)
            if (Handles(_compiled.Events[e], queued.Name))
            {
                heard = true;
                // Delivery is all-or-nothing. If any listener is busy, no listener starts and the
                // message stays queued. Otherwise every listener starts with the same data and
                // sender.
                if (_fibers[e].Active) return false; // busy listener: keep this message pending and try later
            }
        if (!heard)
        {
            // No listener: the message leaves the queue with a log line.
            AppendLog(_lastTickSimTime,
                IsPlayerSignal(queued.Name)
                    ? Loc.F("signal ignored: {0}", queued.Name.Substring(PlayerSignalPrefix.Length))
                    : Loc.F("message ignored: {0}", queued.Name),
                null, ProgramColor.Default);
            return true;
        }

        for (var e = 0; e < _compiled.Events.Count; e++)
        {
            var evt = _compiled.Events[e];
            if (!Handles(evt, queued.Name)) continue;
            StartFiber(e, evt.Start);
            _fibers[e].MessageData = queued.Data;
            _fibers[e].MessageSender = queued.SenderVesselId;
            AppendLog(_lastTickSimTime, evt.Label, evt.Id, ProgramColor.Default);
        }

        return true;
    }

    /// <summary>Whether a queued name carries the player-signal prefix.</summary>
    static bool IsPlayerSignal(string name) => name.StartsWith(PlayerSignalPrefix, StringComparison.Ordinal);

    /// <summary>Whether a stack listens for the exact queued name.</summary>
    static bool Handles(CompiledEventStack evt, string queuedName)
    {
        if (evt.Message is null) return false;
        if (evt.Kind == ProgramEventKind.OnMessage) return string.Equals(evt.Message, queuedName, StringComparison.Ordinal);
        if (evt.Kind == ProgramEventKind.OnPlayerKey)
        {
            // "player#key:<name>" — the canonical key-signal form; other button signals do not match.
            var keyIndex = PlayerSignalPrefix.Length + "key:".Length;
            // For a key named "fire", the queued name must be exactly the player-signal prefix
            // followed by "key:fire". The length test comes first so the ordinal compares stay in
            // range.
            return queuedName.Length == keyIndex + evt.Message.Length && IsPlayerSignal(queuedName)
                   && string.CompareOrdinal(queuedName, PlayerSignalPrefix.Length, "key:", 0, "key:".Length) == 0
                   && string.CompareOrdinal(queuedName, keyIndex, evt.Message, 0, evt.Message.Length) == 0;
        }
        if (evt.Kind != ProgramEventKind.OnPlayerSignal) return false;
        var nameIndex = PlayerSignalPrefix.Length;
        // A signal matches only the prefix followed by exactly the declared name.
        return queuedName.Length == nameIndex + evt.Message.Length && IsPlayerSignal(queuedName)
               && string.CompareOrdinal(queuedName, nameIndex, evt.Message, 0, evt.Message.Length) == 0;
    }

    /// <summary>The player-signal buttons this programme declares, in declaration order.</summary>
    public IReadOnlyList<string> PlayerSignals => _compiled.PlayerSignals;

    /// <summary>Indexed player-signal colours, resolved once at compile time and parallel to <see cref="PlayerSignals"/>.</summary>
    public IReadOnlyList<ProgramColor> PlayerSignalColors => _compiled.PlayerSignalColors;

    public ProgramColor ButtonColor(int index) => _buttonColors[index];

    public string? ButtonText(int index) => _buttonTexts[index];

    /// <summary>The menu-key names this programme declares on ON PLAYER KEY handlers, in first-declaration order.</summary>
    public IReadOnlyList<string> PlayerKeys => _compiled.PlayerKeys;

    /// <summary>Whether each KEY's handlers all carry the INTERCEPT keyword (parallel to <see cref="PlayerKeys"/>).</summary>
    public IReadOnlyList<bool> PlayerKeyIntercepts => _compiled.PlayerKeyIntercepts;

    #region Feedback ring

    /// <summary>Highest notice serial printed so far (0 before the first PRINT).</summary>
    public int NoticeSerial { get; private set; }

    /// <summary>
    /// Exposes the notice at <paramref name="serial"/> while it is among the 8 newest. A false return
    /// means the notice is no longer held.
    /// </summary>
    public bool TryGetNotice(int serial, out string? text, out ProgramColor color)
    {
        // On a false return, text is empty and not null.
        text = "";
        color = ProgramColor.Default;
        // Serials are 1-based and the ring holds 8. With NoticeSerial at 10, serials 3 to 10 are
        // held, and serial 3 sits in slot 2.
        if (serial <= 0 || serial > NoticeSerial || NoticeSerial - serial >= 8) return false;
        var line = _notices[(serial - 1) % 8];
        text = line.Text;
        color = line.Color;
        return true;
    }

    void PushNotice(string text, ProgramColor color)
    {
        // The slot is taken before the serial increments, so serial n lands in slot (n - 1) % 8,
        // matching TryGetNotice.
        _notices[NoticeSerial % 8] = new NoticeLine(text, color);
        NoticeSerial++;
    }

    void ResetButtonStyles()
    {
        for (var i = 0; i < _buttonColors.Length; i++)
        {
            _buttonColors[i] = _compiled.PlayerSignalColors[i];
            _buttonTexts[i] = null;
        }
    }

    #endregion

    #region External input

    /// <summary>
    /// The player's intake: a declared signal button, or a declared KEY key-signal. Undeclared names are ignored.
    /// </summary>
    public void ReceivePlayerSignal(string name, double value)
    {
        // An empty name skips the identifier check but must still match a declared handler to be
        // queued.
        if (Completed || (name.Length > 0 && !FlightProgram.IsIdentifier(name))) return;
        var keySignal = ProgramHotkeys.IsKeySignal(name);
        var declaired = false;
        for (var e = 0; e < _compiled.Events.Count && !declaired; e++)
        {
            var evt = _compiled.Events[e];
            declaired = keySignal
                ? evt.Kind == ProgramEventKind.OnPlayerKey && evt.Message is not null
                  && name.Length == "key:".Length + evt.Message.Length
                  && string.CompareOrdinal(name, "key:".Length, evt.Message, 0, evt.Message.Length) == 0
                : evt.Kind == ProgramEventKind.OnPlayerSignal
                   && string.Equals(evt.Message, name, StringComparison.Ordinal);
        }
        if (!declaired) return;
        // A non-finite value is queued as 0.
        EnqueueMessage(PlayerSignalPrefix + name, double.IsFinite(value) ? value : 0.0, null);
        AppendLog(_lastTickSimTime,
            keySignal ? Loc.F("player key: {0}", name.Substring("key:".Length)) : Loc.F("player signal: {0}", name),
            null, ProgramColor.Default);
    }

    /// <summary>
    /// Adjusts a declared ADJUSTABLE parameter from the player menu. Clamped and stepped through
    /// <see cref="NormalizeParameter"/>; non-adjustable parameters are refused.
    /// </summary>
    public bool AdjustParameter(string name, double value)
    {
        if (Completed) return false;
        // The pending ASK is answered or cancelled through the same entry point.
        if (string.Equals(name, "ask:answer", StringComparison.Ordinal)) return AnswerAsk(value);
        if (string.Equals(name, "ask:cancel", StringComparison.Ordinal)) return CancelAsk();
        var index = Program.ParameterIndex(name);
        if (index < 0 || !Program.Parameters[index].Adjustable || !double.IsFinite(value)) return false;
        var parameter = Program.Parameters[index];
        _parameters[index] = NormalizeParameter(parameter, value);
        AppendLog(_lastTickSimTime, Loc.F("{0} set to {1}", parameter.Label, FormatLogValue(_parameters[index], parameter.Type)),
            null, ProgramColor.Default);
        return true;
    }

    /// <summary>
    /// The input request a suspended ASK presents, for the renderer to draw and the player to answer.
    /// Found only from the waiting ASK instruction.
    /// </summary>
    public bool TryGetPendingAsk(out AskRequest request)
    {
        request = default;
        if (Completed || Paused) return false;
        var fiber = PendingAskFiber(out var instruction);
        if (fiber is null) return false;
        // Bit 0 of B selects a remembered variable over a parameter. Bit 1 is passed through to
        // the request.
        var remembered = (instruction.B & 1) != 0;
        string label;
        ProgramType type;
        double minimum, maximum, defaultValue;
        if (remembered)
        {
            var variable = Program.Variables[instruction.A];
            label = variable.Name;
            type = variable.Type;
            defaultValue = _variables[instruction.A];
            minimum = double.NegativeInfinity;
            maximum = double.PositiveInfinity;
            // A variable prompt is unbounded unless its type declares a number range.
            if (ProgramTypeConstraints.TryGetNumberRange(type, out var range))
            {
                minimum = range.Minimum;
                maximum = range.Maximum;
            }
        }
        else
        {
            var parameter = Program.Parameters[instruction.A];
            label = parameter.Label;
            type = parameter.Type;
            defaultValue = _parameters[instruction.A];
            minimum = parameter.Minimum;
            maximum = parameter.Maximum;
        }
        request = new AskRequest(instruction.Text!, label, type, minimum, maximum, defaultValue,
            remembered, (instruction.B & 2) != 0, instruction.SourceId, fiber.WaitUntil);
        return true;
    }

    /// <summary>
    /// Accepts the pending ASK: stores the value into the remembered variable, or normalizes it into the
    /// parameter, logs the change, then releases the fiber. False when nothing is pending or the value is not finite.
    /// </summary>
    public bool AnswerAsk(double value)
    {
        var fiber = PendingAskFiber(out var instruction);
        if (fiber is null || !double.IsFinite(value)) return false;
        double stored;
        if ((instruction.B & 1) != 0)
        {
            var variable = Program.Variables[instruction.A];
            // Coerce by type at the variable boundary, exactly as a SET to the same name would.
            stored = variable.Type.Kind == ProgramValueKind.Boolean
                ? value == 0.0 ? 0.0 : 1.0
                : ProgramTypeConstraints.ClampLiteral(variable.Type, value);
            _variables[instruction.A] = stored;
            AppendLog(_lastTickSimTime, Loc.F("{0} set to {1}", variable.Name,
                    FormatLogValue(stored, variable.Type)), instruction.SourceId, ProgramColor.Default);
        }
        else
        {
            var parameter = Program.Parameters[instruction.A];
            stored = NormalizeParameter(parameter, value);
            _parameters[instruction.A] = stored;
            AppendLog(_lastTickSimTime, Loc.F("{0} set to {1}", parameter.Label,
                    FormatLogValue(stored, parameter.Type)), instruction.SourceId, ProgramColor.Default);
        }
        ReleaseAsk(fiber);
        return true;
    }

    /// <summary>Cancels the pending ASK, leaving the remembered value or parameter as it was, and releases the fiber.</summary>
    public bool CancelAsk()
    {
        var fiber = PendingAskFiber(out var instruction);
        if (fiber is null) return false;
        AppendLog(_lastTickSimTime, Loc.F("{0} left as it was", AskLabel(instruction)),
            instruction.SourceId, ProgramColor.Default);
        ReleaseAsk(fiber);
        return true;
    }

    /// <summary>Ends the wait and moves the fiber past the ASK.</summary>
    static void ReleaseAsk(Fiber fiber)
    {
        // A NaN WaitUntil means the fiber is not waiting. Advancing pc moves it past the ASK.
        fiber.WaitUntil = double.NaN;
        fiber.Pc++;
    }

    /// <summary>The waiting ASK's target, for log lines.</summary>
    string AskLabel(in FlightInstruction instruction) =>
        (instruction.B & 1) == 0
            ? Program.Parameters[instruction.A].Label
            : Program.Variables[instruction.A].Name;

    /// <summary>The first fiber waiting at an ASK, or null when none is.</summary>
    Fiber? PendingAskFiber(out FlightInstruction instruction)
    {
        for (var i = 0; i < _fibers.Length; i++)
        {
            var fiber = _fibers[i];
            // A fiber waits at an ASK when it is active, has no guidance, has a set WaitUntil and
            // sits on an Ask opcode. When several do, the first in event order wins.
            if (!fiber.Active || fiber.Guidance is not null || double.IsNaN(fiber.WaitUntil)) continue;
            if (fiber.Pc is < 0 || fiber.Pc >= _compiled.Instructions.Count) continue;
            instruction = _compiled.Instructions[fiber.Pc];
            if (instruction.Opcode == FlightOpcode.Ask) return fiber;
        }
        instruction = default;
        return null;
    }

    /// <summary>Another fiber currently waiting at an ASK — the fiber being suspended never counts.</summary>
    bool AnyOtherAsk(Fiber current)
    {
        for (var i = 0; i < _fibers.Length; i++)
        {
            var fiber = _fibers[i];
            if (ReferenceEquals(fiber, current) || !fiber.Active || fiber.Guidance is not null ||
                double.IsNaN(fiber.WaitUntil))
                continue;
            if (fiber.Pc is < 0 || fiber.Pc >= _compiled.Instructions.Count) continue;
            if (_compiled.Instructions[fiber.Pc].Opcode == FlightOpcode.Ask) return true;
        }
        return false;
    }

    #endregion

    #region Event detectors

    bool RisingCondition(int index, CompiledEventStack evt)
    {
        LastBlockId = evt.Id;
        var value = IsTrue(Evaluate(evt.Condition, _fibers[index], true));
        // Halting leaves the edge state untouched, so the condition is judged again on the next
        // check.
        if (Halted) return false;
        var fired = value && !_eventWasTrue[index];
        _eventWasTrue[index] = value;
        return fired;
    }

    /// <summary>An SOI crossing latches every OnSoiChanged(any) or matching OnSoiChanged(body).</summary>
    void DetectBodyChange(Vessel vessel)
    {
        var bodyId = vessel.PrimaryBody.Id;
        // The first observation only records the body. An empty or whitespace BodyId matches any
        // body.
        if (_previousBodyId is not null && !string.Equals(_previousBodyId, bodyId, StringComparison.Ordinal))
            for (var i = 0; i < _compiled.Events.Count; i++)
            {
                var evt = _compiled.Events[i];
                if (evt.Kind != ProgramEventKind.OnSoiChanged) continue;
                if (string.IsNullOrWhiteSpace(evt.BodyId) ||
                    string.Equals(evt.BodyId, bodyId, StringComparison.Ordinal))
                    _eventLatched[i] = true;
            }
        _previousBodyId = bodyId;
    }

    void DetectLinkChange(bool starting)
    {
        var connected = _reader!.Context.Connected;
        for (var i = 0; i < _compiled.Events.Count; i++)
        {
            var evt = _compiled.Events[i];
            if (evt.Kind is not (ProgramEventKind.OnLinkLost or ProgramEventKind.OnLinkRestored)) continue;
            var value = evt.Kind == ProgramEventKind.OnLinkRestored ? connected : !connected;
            // The opening snapshot is a state, not a transition into that state.
            if (value && !_eventWasTrue[i] && !starting) _eventLatched[i] = true;
            _eventWasTrue[i] = value;
        }
    }

    void DetectTargetLost(WorldState world, Vessel vessel, PilotNavigationState navigation)
    {
        // An explicit target change does not raise this event; the tracked vessel must have become untrackable.
        var targetId = navigation.TargetVesselId;
        // The event fires only when the target is unchanged or cleared and the tracked vessel can
        // no longer be tracked. Switching to another target never raises it.
        if (_trackedTargetId is not null && (targetId is null || targetId == _trackedTargetId) &&
            !Trackable(world, vessel, _trackedTargetId))
            for (var i = 0; i < _compiled.Events.Count; i++)
                if (_compiled.Events[i].Kind == ProgramEventKind.OnTargetLost) _eventLatched[i] = true;
        TrackTarget(world, vessel, navigation);
    }

    void TrackTarget(WorldState world, Vessel vessel, PilotNavigationState navigation)
    {
        var targetId = navigation.TargetVesselId;
        // A target that cannot be tracked is not tracked at all, so it can never later count as
        // lost.
        _trackedTargetId = targetId is not null && Trackable(world, vessel, targetId) ? targetId : null;
    }

    static bool Trackable(WorldState world, Vessel vessel, string targetId)
    {
        var target = world.ById(targetId);
        return target is not null && NavigationTargetPolicy.CanTrack(vessel, target);
    }

    public void ObservePlayerControls(PlayerControlEdges edges)
    {
        if (Completed) return;
        for (var i = 0; i < _compiled.Events.Count; i++)
        {
            var evt = _compiled.Events[i];
            if ((evt.Kind == ProgramEventKind.OnPlayerStage && (edges & PlayerControlEdges.Stage) != 0) ||
                (evt.Kind == ProgramEventKind.OnPlayerAbort && (edges & PlayerControlEdges.Abort) != 0))
                _eventLatched[i] = true;
        }
    }

    public void ObserveEvents(WorldState world)
    {
        if (VesselId is null || Completed) return;
        // Hand-off runs before this tick's events are matched. Matches latch even when the stack
        // is busy.
        HandOffProgram(world);
        var events = world.SimEvents;
        for (var i = 0; i < events.Count; i++)
        {
            if (events[i] is JointBlockedEvent blocked &&
                string.Equals(blocked.VesselId, VesselId, StringComparison.Ordinal))
                LogBlockedJoint(world.SimTime, blocked);
            if (events[i] is PistonNoticeEvent { Notice: PistonNotice.Blocked } blockedPiston &&
                string.Equals(blockedPiston.VesselId, VesselId, StringComparison.Ordinal))
                LogBlockedPiston(world.SimTime, blockedPiston);
            for (var e = 0; e < _compiled.Events.Count; e++)
            {
                var evt = _compiled.Events[e];
                if (MatchesEvent(evt, events[i])) _eventLatched[e] = true;
            }
        }
    }

    #endregion

    /// <summary>
    /// Hands the program to pieces split off this vessel this tick that hold a role still awaiting hand-off.
    /// Each handed role is handed only once.
    /// </summary>
    void HandOffProgram(WorldState world)
    {
        var splits = world.TickSplits;
        // With no role awaiting hand-off, the split log is not walked at all.
        if (splits.Count == 0 || Array.IndexOf(_handoffRoles, true) < 0) return;
        // This vessel's family so far; membership grows to a fixpoint, so descendants of other
        // descendants carry this vessel's program too.
        var family = SplitFamily(splits, VesselId);
        if (family is null) return;
        // Allocated only for holders that actually receive a role, so a split that moves none stays garbage-free.
        bool[]? transferred = null;
        for (var p = 0; p < family.Count; p++)
        {
            var piece = world.ById(family[p]);
            // Debris and pieces that already run a program are skipped. Roles they hold stay
            // pending for a later split.
            if (piece is null || piece.Kind == VesselKind.Debris || CarriesRunningProgram(world, piece)) continue;
            int firstRole = -1;
            for (var r = 0; r < _handoffRoles.Length; r++)
            {
                if (!_handoffRoles[r] || !VesselContainsRole(piece, Program.Roles[r])) continue;
                // The log line names only the first role, but every matching pending role is
                // marked as transferred.
                if (firstRole < 0) firstRole = r;
                (transferred ??= new bool[_handoffRoles.Length])[r] = true;
            }
            if (firstRole < 0) continue;
            // The piece gets its own runner for the same program.
            var receiver = CreateHandoffRunner(piece);
            piece.FlightProgram = Program;
            piece.FlightProgramArmed = true;
            piece.Autopilot = receiver;
            piece.AutopilotInput = new ControlInput();
            AppendLog(_lastTickSimTime,
                Loc.F("program handed to {0}: {1}", piece.Name, Program.Roles[firstRole].Name), null, ProgramColor.Default);
        }
        if (transferred is null) return;
        // Roles are cleared only after every piece is visited. Several pieces split in the same
        // tick can therefore each receive a role that is still pending.
        for (var r = 0; r < transferred.Length; r++) if (transferred[r]) _handoffRoles[r] = false;
    }

    /// <summary>
    /// The root's descendants through the split log, grown one pass at a time in split order until a pass
    /// adds nothing; null until one of them exists. Total-loss splits are excluded.
    /// </summary>
    static List<string>? SplitFamily(List<VesselSplit> splits, string vesselId)
    {
        List<string>? family = null;
        bool grew;
        do
        {
            grew = false;
            for (var s = 0; s < splits.Count; s++)
            {
                var split = splits[s];
                if (split.TotalLoss) continue;
                var member = InFamily(family, vesselId, split.SourceVesselId);
                // A split counts only when exactly one side is already in the family; that side
                // pulls the other in. If splits A→B and B→C are logged in the order B→C, A→B with
                // root A, the first pass adds B and the second adds C. The root itself is never in
                // the list.
                if (member == InFamily(family, vesselId, split.PieceVesselId)) continue; // already decided, both ways
                (family ??= []).Add(member ? split.PieceVesselId : split.SourceVesselId);
                grew = true;
            }
        } while (grew);
        return family;
    }

    static bool InFamily(List<string>? family, string vesselId, string id) =>
        string.Equals(id, vesselId, StringComparison.Ordinal) || (family is not null && family.Contains(id));
    /// <summary>
    /// A piece already driven by an unfinished program, either its own autopilot or the world's active
    /// script bound to it, keeps that program.
    /// </summary>
    static bool CarriesRunningProgram(WorldState world, Vessel vessel)
    {
        if (vessel.Autopilot is { Completed: false }) return true;
        var active = world.ActiveScript;
        if (active is null || active.Completed) return false;
        // The active script is bound to its own VesselId when it is a pilot automation, otherwise
        // to the world's active vessel.
        var activeVessel = (active as IPilotFlightAutomation)?.VesselId ?? world.ActiveVesselId;
        return string.Equals(activeVessel, vessel.Id, StringComparison.Ordinal);
    }

    /// <summary>Whether this vessel holds any of the role's part instances.</summary>
    static bool VesselContainsRole(Vessel vessel, RoleBinding role)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint is null) return false;
        var parts = blueprint.Parts;
        for (var pi = 0; pi < parts.Count; pi++)
            for (var ii = 0; ii < role.PartInstanceIds.Count; ii++)
                if (string.Equals(parts[pi].InstanceId, role.PartInstanceIds[ii], StringComparison.Ordinal))
                    return true;
        return false;
    }

    /// <summary>
    /// The successor runner. Parameters, variables, roles and condition states are copied, never shared, and
    /// the pitch hold carries over. OnStart counts as already run and OnHandoff is latched to fire on the receiver.
    /// </summary>
    FlightProgramRunner CreateHandoffRunner(Vessel vessel)
    {
        var receiver = new FlightProgramRunner(Program)
        {
            VesselId = vessel.Id,
            MissionStartSimTime = MissionStartSimTime,
            _variablesInitialized = true,
            _previousBodyId = vessel.PrimaryBody.Id,
            _lastTickSimTime = _lastTickSimTime,
            _pitchHoldEnabled = _pitchHoldEnabled,
            _pitchHoldRadians = _pitchHoldRadians,
            _pitchHoldFromPrograde = _pitchHoldFromPrograde,
        };
        Copy(_parameters, receiver._parameters);
        Copy(_variables, receiver._variables);
        Copy(_handoffRoles, receiver._handoffRoles);
        receiver.InheritBackgroundTarget(this);
        // Copying the condition states means a WHEN that is already true does not fire again on
        // the receiver.
        Copy(_eventWasTrue, receiver._eventWasTrue);
        // OnStart is latched, which ArmEvents reads as already run. OnHandoff is latched so it
        // fires on the receiver's first arming.
        for (var i = 0; i < receiver._compiled.Events.Count; i++)
            receiver._eventLatched[i] = receiver._compiled.Events[i].Kind
                is ProgramEventKind.OnStart or ProgramEventKind.OnHandoff;
        receiver.AppendLog(_lastTickSimTime, Loc.F("program received from {0}", VesselId), null, ProgramColor.Default);
        return receiver;
    }
}
