/*
 * Runs one simulation turn of a compiled flight program. TickCore measures the sim time since the
 * last turn, handles pausing, binds sensors, drains pending edges and arms events. It then gives
 * each active fiber, in round-robin order, a share of one instruction budget. RunFiber interprets
 * a fiber's instructions until it waits, uses up the budget or stops, and hands guided flight to
 * StepGuidance. StepGuidance advances the guidance task one step and routes the fiber on its
 * outcome. Fibers share the runner's variables, log, button and display tables and one pilot
 * input, so only one fiber at a time may own guidance or an open ask.
 */
using System.Globalization;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

public sealed partial class FlightProgramRunner : IPilotFlightAutomation, IFlightAutomation
{
    /// <summary>
    /// Called once per turn. The order of steps matters: variables are first initialized only after
    /// FillSensors has run, and events are armed only after pending edges are drained. The method
    /// returns early whenever the program has failed or completed.
    /// </summary>
    private void TickCore(WorldState world, Execution execution)
    {
        if (Completed) return;
        // Elapsed is 0 before the mission starts and whenever sim time has not moved forward, as
        // ElapsedSinceLastTick enforces.
        var elapsed = ElapsedSinceLastTick(world.SimTime);
        // The flag holds the pause state from the end of the previous turn, so the first turn
        // after a pause still treats the gap as paused. Example: a pause is first seen on a turn
        // at t=100, and later turns come at 110 and at 120, the last one unpaused. Each of those
        // later turns shifts fiber clocks by 10 s, and the 120 turn runs with elapsed 0.
        var interrupted = _pausedDuringLastInterval;
        _pausedDuringLastInterval = _paused;
        if (interrupted)
        {
            // Time that passed while paused is not charged to waits or guidance timeouts.
            ShiftClocks(elapsed);
            // Zeroing elapsed stops HoldVoyage, which adds execution.Elapsed, from shifting the
            // same gap a second time.
            elapsed = 0;
        }
        if (_paused)
        {
            // While paused: one engine cut, then steering and held axes are released every turn.
            if (_pauseCutPending)
            {
                _pauseCutPending = false;
                GuidanceKit.SetEngineOff(execution.Pilot.Input);
            }
            GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
            ZeroHeldAxes(execution.Pilot.Input);
            // Guidance tasks only let go of their warp hold here. They stay attached to their
            // fibers and carry on after the pause.
            for (var i = 0; i < _fibers.Length; i++) _fibers[i].Guidance?.ReleaseWarpHold();
            // Stamping the time on every paused turn makes the next turn measure elapsed from this
            // point.
            _lastTickSimTime = world.SimTime;
            return;
        }
        var vessel = execution.Pilot.Vessel;
        // VesselId is captured from the first vessel ticked and kept from then on.
        VesselId ??= vessel.Id;
        // The record copy carries this turn's elapsed down to RunFiber and HoldVoyage. The
        // caller's value is left unchanged.
        execution = execution with { Elapsed = elapsed };
        _lastTickSimTime = world.SimTime;
        // The sensor reader is rebound to the flown vessel every turn.
        _reader.Bind(world, vessel, execution.Pilot.Navigation, execution.Pilot.TimeWarp);
        _reader.Piloted = execution.Pilot.OwnsWarp;
        _reader.FuelTransferRunning = _fuelTransfer != null;
        // MissionStartSimTime stays NaN until the first unpaused turn. That marks the first turn,
        // and it is also why ElapsedSinceLastTick returns 0 before then.
        var firstTick = double.IsNaN(MissionStartSimTime);
        if (firstTick)
        {
            MissionStartSimTime = world.SimTime;
            // Gives DetectBodyChange, called below, the body the flight started around.
            _previousBodyId = vessel.PrimaryBody.Id;
            AppendLog(world.SimTime, Loc.T("program started"), null);
        }
        FillSensors(world, vessel);
        // If initialization fails, the flag stays false and the turn ends before any fiber runs.
        if (!_variablesInitialized)
        {
            InitializeVariables();
            if (Failed) return;
            _variablesInitialized = true;
        }
        DetectBodyChange(vessel);
        if (_compiled.NeedsLink) DetectLinkChange(firstTick);
        DetectTargetLost(world, vessel, execution.Pilot.Navigation);
        // This is sampled before draining. If commands were pending at the start of the turn, no
        // fiber runs a plain instruction this turn, though guidance still steps.
        var warpQueued = _pending.Count > 0;
        DrainPendingEdges(world, execution);
        ArmEvents();
        ArmMessageEvents();
        if (Failed) return; // An event body faulted while arming.

        // There is one budget for all fibers this turn, not one per fiber. A fiber that uses it
        // all up leaves nothing for the fibers after it.
        var remaining = InstructionsPerTick;
        var ranInternally = false;
        for (var offset = 0; offset < _fibers.Length && remaining > 0; offset++)
        {
            // Example: with three fibers and _roundRobinStart 2, the fibers run in the order 2, 0,
            // 1.
            var number = (_roundRobinStart + offset) % _fibers.Length;
            var fiber = _fibers[number];
            if (!fiber.Active) continue;
            // Attribution target for any fault a call through host callbacks raises this turn; see _runningFiber.
            _runningFiber = number;
            try
            {
                ranInternally |= RunFiber(fiber, world, execution, ref remaining, ref warpQueued);
            }
            finally
            {
                _runningFiber = -1;
            }
            // A fault raised while the fiber ran is handled only after the finally block has
            // cleared _runningFiber.
            if (_fiberFault) StopFaultedFiber(fiber, execution);
            if (Completed) break;
        }
        // The starting fiber rotates by one every turn, even when the budget ran out part way.
        if (_fibers.Length > 0) _roundRobinStart = (_roundRobinStart + 1) % _fibers.Length;
        // Pitch hold steers only when no fiber owns guidance. Its target is either prograde
        // rotated by the hold angle or the nose direction for that pitch at the current position.
        if (!Completed && _pitchHoldEnabled && !AnyGuidance())
            GuidanceKit.HoldNose(vessel, execution.Pilot.Input, _pitchHoldFromPrograde
                ? GuidanceKit.Prograde(vessel, world).Rotated(_pitchHoldRadians)
                : GuidanceKit.NoseForPitch(vessel.State.Position, _pitchHoldRadians));
        // Held axes and the wait warp guard are applied after every fiber has run, on the inputs
        // as the fibers left them.
        if (!Completed) ApplyHeldAxes(vessel, execution.Pilot.Input);
        if (!Completed) ApplyWaitWarpGuard(world, execution);
        // A turn counts toward a runaway only when the budget reached zero and instructions
        // actually ran. A fiber still steering guidance returns before using the budget.
        // RunawayTickLimit such turns in a row fail the program, and any turn that yields resets
        // the count.
        if (!Completed && remaining == 0 && ranInternally)
        {
            _runawayTicks++;
            if (_runawayTicks >= RunawayTickLimit)
                Fail(world.SimTime, Loc.T("program stopped: a loop ran without ever pausing, so it was halted to keep the game from freezing. Add a \"wait 0.1 seconds\" or \"wait until\" block inside the loop so each pass lets the flight move on."), LastBlockId);
        }
        else
        {
            _runawayTicks = 0;
        }
    }

    /// <summary>
    /// Runs one fiber until it waits, fills its turn, or dies. Returns whether it did any internal
    /// work this turn. A fiber mid guided flight only advances the task one bounded step.
    /// </summary>
    private bool RunFiber(Fiber fiber, WorldState world, Execution execution, ref int remaining, ref bool commandsAwaitingConsumption)
    {
        var ranInternally = false;
        while (fiber.Active && remaining > 0 && !Completed)
        {
            // Each pass costs one unit of budget, including a guidance step. A fiber that finishes
            // guidance and then runs code draws on the same budget.
            remaining--;
            if (fiber.Guidance != null)
            {
                if (!StepGuidance(fiber, world, execution)) return ranInternally; // Still steering: keep the turn.
                ranInternally = true; // Finishing a flight is real work.
                continue;
            }
            // Checked after guidance, so a guided flight keeps stepping while commands are still
            // queued, but plain instructions wait.
            if (commandsAwaitingConsumption) return ranInternally; // Resume once the world has applied its last command.
            // Pc must stay within [0, Instructions.Count). Leaving that range is reported through
            // Fail.
            if (fiber.Pc < 0 || fiber.Pc >= _compiled.Instructions.Count)
            {
                Fail(world.SimTime, Loc.T("program counter left compiled code"), LastBlockId);
                return ranInternally;
            }
            var current = _compiled.Instructions[fiber.Pc];
            // Set before tracing so that trace output carries this fiber's call depth.
            _traceDepth = fiber.CallDepth;
            // LastBlockId keeps the most recent block that has a source id, so instructions
            // without one still attribute faults to a block.
            LastBlockId = current.SourceId ?? LastBlockId;
            // A Return is traced even when it has no source id.
            var trace = (current.SourceId != null || current.Opcode == FlightOpcode.Return) && TraceEnabled(in current, fiber);
            if (Halted) return ranInternally; // A host callback above ended this fiber.

            switch (current.Opcode)
            {
                case FlightOpcode.Action:
                {
                    // A fixed action value is used when there is no expression. Otherwise the
                    // expression is evaluated and must be finite.
                    var value = current.Expression == null ? current.Action.Value : Evaluate(current.Expression, fiber);
                    if (Halted) return ranInternally;
                    if (current.Expression != null && !RequireFiniteValue(value, current.Expression, current.SourceId)) return ranInternally;
                    // The part defaults to A. A positive B means the part is read from call
                    // argument B-1 instead, and a failed read ends the turn.
                    var part = current.A;
                    if (current.B > 0 && !TryPartArgument(fiber, current.B - 1, current.SourceId, out part)) return ranInternally;
                    // The SAS mode's angle offset and calibration are evaluated now and handed to the input.
                    if (current.Action.Kind == ActionKind.SetSasMode && current.Arguments is { } modeArguments)
                    {
                        var requestedOffset = Evaluate(modeArguments[0], fiber);
                        if (Halted || !RequireFiniteValue(requestedOffset, modeArguments[0], current.SourceId)) return ranInternally;
                        var requestedCalibration = Evaluate(modeArguments[1], fiber);
                        if (Halted || !RequireFiniteValue(requestedCalibration, modeArguments[1], current.SourceId)) return ranInternally;
                        execution.Pilot.Input.SasAngleOffsetRequest = requestedOffset;
                        execution.Pilot.Input.SasCalibrationRequest = requestedCalibration;
                    }
                    // Fuel transfer is run by the runner itself rather than through the command
                    // queue, so it never sets commandsAwaitingConsumption.
                    if (current.Action.Kind is ActionKind.StartFuelTransfer or ActionKind.StopFuelTransfer)
                    {
                        if (current.Action.Kind == ActionKind.StopFuelTransfer)
                        {
                            _fuelTransfer = null;
                        }
                        else
                        {
                            var ratio = Evaluate(current.Arguments![0], fiber);
                            if (Halted) return ranInternally;
                            // The int cast truncates toward zero, so a ratio of 2.7 becomes 2.
                            StartFuelTransfer(execution.Pilot.Vessel, part, (int)ratio, world.SimTime);
                        }
                        if (trace) Trace(world.SimTime, in current, TraceLabel(in current));
                        fiber.Pc++;
                        ranInternally = true;
                        break;
                    }
                    // ApplyOrQueueAction reports whether the command waits for the world to apply
                    // it. If so, the fiber yields after advancing Pc. The flag is passed by ref,
                    // so later fibers this turn also stop before their next plain instruction.
                    commandsAwaitingConsumption = ApplyOrQueueAction(world, execution, fiber, current.Action, value, part);
                    if (trace) Trace(world.SimTime, in current, current.Expression == null ? TraceLabel(in current) : TraceLabel(in current) + " ← " + FormatLogValue(value, current.Expression.Type));
                    fiber.Pc++;
                    ranInternally = true;
                    if (commandsAwaitingConsumption) return ranInternally;
                    break;
                }
                case FlightOpcode.SetVariable:
                {
                    var value = Evaluate(current.Expression!, fiber);
                    if (Halted || !RequireFiniteValue(value, current.Expression!, current.SourceId)) return ranInternally;
                    // Globals live in the shared _variables array, indexed by A, so every fiber
                    // sees the write at once.
                    _variables[current.A] = value;
                    if (trace) Trace(world.SimTime, in current, TraceLabel(in current) + " ← " + FormatLogValue(value, Program.Variables[current.A].Type));
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.JumpIfFalse:
                {
                    var value = EvaluateWithTraceValues(current.Expression!, fiber, trace, out var headerValues);
                    if (Halted) return ranInternally;
                    if (trace) Trace(world.SimTime, in current, TraceLabel(in current) + headerValues + " → " + (IsTrue(value) ? "true" : "false"));
                    // True falls through to the next instruction, and false jumps to A.
                    fiber.Pc = IsTrue(value) ? fiber.Pc + 1 : current.A;
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.Jump:
                    if (trace && current.SourceId != null) Trace(world.SimTime, in current, TraceLabel(in current));
                    fiber.Pc = current.A;
                    ranInternally = true;
                    break;
                case FlightOpcode.RepeatBegin:
                {
                    var count = EvaluateWithTraceValues(current.Expression!, fiber, trace, out var headerValues);
                    if (Halted || !RequireFiniteValue(count, current.Expression!, current.SourceId)) return ranInternally;
                    // The count is floored, then clamped to 0..10000. So 3.9 runs 3 times, -2 runs
                    // 0 times and 1e6 runs 10000 times.
                    var iterations = (int)Math.Clamp(Math.Floor(count), 0, 10_000);
                    if (trace) Trace(world.SimTime, in current, "Repeat" + headerValues + " → " + iterations.ToString(CultureInfo.InvariantCulture) + " times");
                    ranInternally = true;
                    if (iterations == 0)
                    {
                        // Zero iterations jump straight to A without claiming a repeat slot.
                        fiber.Pc = current.A;
                        break;
                    }
                    // A repeat begun again at the same block reuses its own slot.
                    var repeatSlot = fiber.RepeatDepth;
                    // Only the top slot of the current call frame is checked. Slots below
                    // FrameRepeatBase belong to callers.
                    if (repeatSlot > fiber.FrameRepeatBase && fiber.RepeatPc[repeatSlot - 1] == fiber.Pc) repeatSlot--;
                    // The slot arrays are fixed in size, so nesting deeper than their length
                    // raises a fiber fault.
                    if (repeatSlot >= fiber.RepeatPc.Length)
                    {
                        RaiseFault(Loc.T("repeat nesting exceeded"), current.SourceId);
                        return ranInternally;
                    }
                    fiber.RepeatPc[repeatSlot] = fiber.Pc;
                    fiber.RepeatRemaining[repeatSlot] = iterations;
                    fiber.RepeatDepth = repeatSlot + 1;
                    // The loop counter is stored at destination C and starts at 1.
                    StoreDestination(fiber, current.C, 1); // First pass of the counter.
                    fiber.Pc++;
                    break;
                }
                case FlightOpcode.RepeatEnd:
                {
                    var repeatSlot = fiber.RepeatDepth - 1;
                    // A on RepeatEnd is the Pc of its RepeatBegin. The top slot must belong to
                    // that loop and lie within the current frame.
                    if (repeatSlot < fiber.FrameRepeatBase || fiber.RepeatPc[repeatSlot] != current.A)
                    {
                        Fail(world.SimTime, Loc.T("repeat counter lost"), current.SourceId);
                        return ranInternally;
                    }
                    // Example with 3 iterations: begin sets remaining to 3 and the counter to 1.
                    // The ends then take remaining to 2 (counter 2), to 1 (counter 3), and to 0,
                    // which leaves the loop.
                    fiber.RepeatRemaining[repeatSlot]--;
                    if (fiber.RepeatRemaining[repeatSlot] > 0)
                    {
                        if (current.C != 0)
                            StoreDestination(fiber, current.C, ReadDestination(fiber, current.C) + 1);
                        // Looping goes to A+1, the first body instruction, so the repeat count is
                        // not evaluated again.
                        fiber.Pc = current.A + 1;
                    }
                    else
                    {
                        // On the last pass the slot is reset and popped.
                        fiber.RepeatPc[repeatSlot] = -1;
                        fiber.RepeatRemaining[repeatSlot] = 0;
                        fiber.RepeatDepth = repeatSlot;
                        fiber.Pc++;
                    }
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.WaitUntil:
                {
                    var value = EvaluateWithTraceValues(current.Expression!, fiber, trace, out var headerValues);
                    if (Halted) return ranInternally;
                    if (!IsTrue(value))
                    {
                        if (trace) Trace(world.SimTime, in current, "Wait until" + headerValues + " → false");
                        // Pc stays on this instruction, so the condition is evaluated again on the
                        // fiber's next pass.
                        return ranInternally; // Waiting yields.
                    }
                    if (trace) Trace(world.SimTime, in current, "Wait until" + headerValues + " → true");
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.WaitSeconds:
                    // A NaN WaitUntil means no wait is in progress. The first pass evaluates the
                    // duration and sets the deadline, and later passes compare sim time against
                    // it.
                    if (double.IsNaN(fiber.WaitUntil))
                    {
                        // A wait is clamped to at most ten years.
                        var duration = EvaluateWithTraceValues(current.Expression!, fiber, trace, out var headerValues);
                        if (Halted || !RequireFiniteValue(duration, current.Expression!, current.SourceId)) return ranInternally;
                        // 315,576,000 s is ten years of 365.25 days. A negative duration becomes
                        // 0, which still yields until the next pass.
                        var seconds = Math.Clamp(duration, 0, 315_576_000.0);
                        if (trace) Trace(world.SimTime, in current, "Wait" + headerValues + " → " + FormatLogValue(seconds, ProgramType.Number(ProgramUnit.Seconds)));
                        fiber.WaitUntil = world.SimTime + seconds;
                        // Setting the deadline always ends the fiber's turn, even for a zero wait.
                        return ranInternally;
                    }
                    // ShiftClocks and ShiftTimeline move this deadline when time is excluded from
                    // the flight.
                    if (world.SimTime < fiber.WaitUntil) return ranInternally;
                    fiber.WaitUntil = double.NaN;
                    if (trace) Trace(world.SimTime, in current, Loc.T("Wait complete"));
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                case FlightOpcode.Guidance:
                {
                    // An exit condition already true skips the guidance outright and touches no controls.
                    var exitMet = ExitConditionMet(in current, fiber);
                    if (Halted) return ranInternally;
                    if (exitMet)
                    {
                        fiber.WaitUntil = double.NaN;
                        RecordGuidanceOutcome(fiber, GuidanceOutcome.EndedEarly);
                        if (trace) Trace(world.SimTime, in current, TraceLabel(in current) + " → " + GuidanceOutcome.EndedEarly);
                        AppendLog(world.SimTime, Loc.T("guidance skipped: exit condition already true"), current.SourceId);
                        fiber.Pc = current.A;
                        ranInternally = true;
                        break;
                    }
                    // One guidance at a time: a preempting block takes over from another event's guidance, otherwise this one waits its turn.
                    if (current.B != 0 && AnyOtherGuidance(fiber)) PreemptOtherGuidance(fiber, world, execution, current.SourceId);
                    // While queued, WaitUntil holds the time the waiting began rather than a
                    // deadline. It only keeps the waiting log line from repeating.
                    if (AnyOtherGuidance(fiber))
                    {
                        if (double.IsNaN(fiber.WaitUntil))
                        {
                            fiber.WaitUntil = world.SimTime;
                            AppendLog(world.SimTime, Loc.T("guidance waiting: another event owns guidance"), current.SourceId);
                        }
                        return ranInternally;
                    }
                    // Cleared so the waiting marker does not outlast the queue.
                    fiber.WaitUntil = double.NaN;
                    // Arguments override the spec; missing trailing ones keep its turn shape, touchdown speed and landing angle.
                    var spec = current.Guidance;
                    var arguments = current.Arguments;
                    // When arguments are given, the first three (speed, hold, fuel) are always
                    // read. Later ones fall back to the spec.
                    if (arguments is { Count: > 0 })
                    {
                        var speed = Evaluate(arguments[0], fiber);
                        var hold = Evaluate(arguments[1], fiber);
                        var fuel = Evaluate(arguments[2], fiber);
                        var shape = arguments.Count > 3 ? Evaluate(arguments[3], fiber) : spec.AscentTurnShape;
                        var touchdownSpeed = arguments.Count > 4 ? Evaluate(arguments[4], fiber) : spec.TouchdownSpeedMps;
                        var landingAngle = arguments.Count > 5 ? Evaluate(arguments[5], fiber) : spec.LandingAngleRadians;
                        if (Halted) return ranInternally;
                        // Only the first three values are checked for sign. Shape and touchdown
                        // speed go through the GuidanceParameters range checks.
                        if (speed < 0 || hold < 0 || fuel < 0)
                        {
                            RaiseFault(Loc.T("guidance values cannot be negative"), current.SourceId);
                            return ranInternally;
                        }
                        if (!GuidanceParameters.ValidTurnShape(shape))
                        {
                            RaiseFault(Loc.T("ascent turn shape must be between 0.1 and 10"), current.SourceId);
                            return ranInternally;
                        }
                        if (!GuidanceParameters.ValidTouchdownSpeed(touchdownSpeed) || !double.IsFinite(landingAngle))
                        {
                            RaiseFault(Loc.T("landing speed must be between 0 and 10 m/s and site angle must be finite"), current.SourceId);
                            return ranInternally;
                        }
                        spec = GuidanceParameters.Resolve(spec, speed, hold, fuel, shape, touchdownSpeed, landingAngle);
                    }
                    // Pc stays on this instruction. Later passes go through StepGuidance, which
                    // reads this same instruction for its exit condition and its exit target A.
                    fiber.Guidance = GuidanceTask.Create(spec);
                    // This is the base time for the timeout check in StepGuidance.
                    fiber.GuidanceStartedAt = world.SimTime;
                    if (trace) Trace(world.SimTime, in current, TraceLabel(in current) + " started");
                    AppendLog(world.SimTime, Loc.F("guidance: {0}", current.Guidance.Kind), current.SourceId);
                    ranInternally = true;
                    break; // Run until an exit condition is true or guidance finishes.
                }
                case FlightOpcode.Call:
                    // A fiber may hold at most eight nested calls. The ninth raises a fault.
                    if (fiber.CallDepth >= 8)
                    {
                        RaiseFault(Loc.T("operation call depth exceeded"), current.SourceId);
                        return ranInternally;
                    }
                    // PushCall can refuse by returning false, and then the turn ends.
                    if (!PushCall(fiber, in current)) return ranInternally;
                    if (trace) TraceCall(world.SimTime, in current, fiber);
                    ranInternally = true;
                    break;
                case FlightOpcode.Return:
                    if (trace) Trace(world.SimTime, in current, Loc.T("Return"));
                    // A Return at depth zero ends the fiber.
                    if (fiber.CallDepth == 0)
                    {
                        fiber.Active = false;
                    }
                    else
                    {
                        fiber.CallDepth--;
                        // A repeat opened inside the operation dies at its return; the caller keeps its own.
                        ReleaseRepeats(fiber, fiber.CallRepeatBase[fiber.CallDepth]);
                        // ReturnPc holds the instruction after the call, where the caller resumes.
                        fiber.Pc = fiber.ReturnPc[fiber.CallDepth];
                    }
                    ranInternally = true;
                    break;
                case FlightOpcode.SendMessage:
                case FlightOpcode.BroadcastMessage:
                case FlightOpcode.SendTargetMessage:
                    {
                        // A message without a value expression carries 0.
                        var messageValue = current.Expression == null ? 0.0 : Evaluate(current.Expression, fiber);
                        if (Halted || current.Expression != null && !RequireFiniteValue(messageValue, current.Expression, current.SourceId)) return ranInternally;
                        string? recipient = null;
                        if (current.Opcode == FlightOpcode.SendTargetMessage)
                        {
                            // A target message goes to the vessel set as the navigation target.
                            // Without one it raises a fault.
                            recipient = execution.Pilot.Navigation.TargetVesselId;
                            if (recipient == null)
                            {
                                RaiseFault(Loc.T("target message needs a vessel navigation target"), current.SourceId);
                                return ranInternally;
                            }
                        }
                        // Plain messages go to this runner's own queue. Broadcast and target
                        // messages go through the simulator, which can refuse them when its queue
                        // is full.
                        if (current.Opcode == FlightOpcode.SendMessage)
                        {
                            EnqueueMessage(current.Text!, messageValue, VesselId);
                        }
                        else
                        {
                            if (!execution.Simulator.TryQueueAutomationMessage(VesselId, recipient, current.Text!, messageValue))
                            {
                                RaiseFault(Loc.T("inter-craft message queue full"), current.SourceId);
                                return ranInternally;
                            }
                            var sender = execution.Pilot.Vessel;
                            // Outside interstellar space, the sender's beacon is updated with the
                            // latest message text and value.
                            if (!world.Galaxy.IsInterstellar(sender.Id))
                                sender.Beacon = VesselBeacon.Of(sender, current.Text!, messageValue, world.SimTime);
                        }
                        AppendLog(world.SimTime, current.Opcode switch
                        {
                            FlightOpcode.BroadcastMessage => Loc.F("broadcast: {0} ({1:0.###})", current.Text!, messageValue),
                            FlightOpcode.SendTargetMessage => Loc.F("target message: {0} ({1:0.###})", current.Text!, messageValue),
                            _ => Loc.F("message: {0} ({1:0.###})", current.Text!, messageValue)
                        }, current.SourceId);
                        if (trace) Trace(world.SimTime, in current, TraceLabel(in current) + " (" + FormatLogValue(messageValue, ProgramType.Number(ProgramUnit.Scalar)) + ")");
                        fiber.Pc++;
                        ranInternally = true;
                    }
                    break;
                case FlightOpcode.Log:
                {
                    // Text with inline parts is built from evaluated arguments. Otherwise the
                    // fixed text, or a default, is used.
                    var message = current.TextParts is { } parts ? InlineLogText(parts, current.Arguments!, fiber) : current.Text ?? Loc.T("program log");
                    if (Halted) return ranInternally; // An in-text query's host callback above ended this fiber.
                    if (current.Expression != null)
                    {
                        var value = Evaluate(current.Expression, fiber);
                        if (Halted) return ranInternally;
                        message += ": " + FormatLogValue(value, current.Expression.Type);
                    }
                    AppendLog(world.SimTime, message, current.SourceId, current.Color);
                    if (trace) Trace(world.SimTime, in current, "Log: " + message);
                    // A nonzero B also pushes the message as a notice in its color.
                    if (current.B != 0) PushNotice(message, current.Color);
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.EndSuccess:
                    if (trace) Trace(world.SimTime, in current, Loc.T("End success"));
                    // Success ends the whole program, not just this fiber. Fuel transfer, pitch
                    // hold, all guidance and held inputs are released.
                    Succeeded = true;
                    _fuelTransfer = null;
                    EndMessage = current.Text ?? Loc.T("program complete");
                    // A held attitude is a persistent order; the authored ending releases it instead of leaving craft steered.
                    _pitchHoldEnabled = false;
                    CancelGuidance();
                    GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
                    ReleaseHeldAxes(execution.Pilot.Input);
                    AppendLog(world.SimTime, EndMessage, current.SourceId);
                    return true;
                case FlightOpcode.EndFailure:
                    if (trace) Trace(world.SimTime, in current, Loc.T("End failure"));
                    Fail(world.SimTime, current.Text ?? Loc.T("program failed"), current.SourceId);
                    return true;
                case FlightOpcode.Stop:
                    // Stop ends only this fiber. Pc still advances past the instruction.
                    fiber.Active = false;
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                case FlightOpcode.SetButtonColor:
                    if (trace) Trace(world.SimTime, in current, Loc.T("Set button color"));
                    // An unchosen color takes its signal's default.
                    _buttonColors[current.A] = current.Color == ProgramColor.Default ? _compiled.PlayerSignalColors[current.A] : current.Color;
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                case FlightOpcode.SetButtonText:
                {
                    var label = current.Text;
                    if (current.TextParts is { } labelSegments)
                    {
                        label = InlineLogText(labelSegments, current.Arguments!, fiber);
                        if (Halted) return ranInternally; // A host query inside the label raised its fault and ended the fiber.
                        // Only assembled labels are fitted. A fixed Text is stored as it is.
                        label = FitButtonText(label);
                    }
                    _buttonTexts[current.A] = label;
                    if (trace) Trace(world.SimTime, in current, "Set button text: " + label);
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.ShowDisplay:
                {
                    var value = Evaluate(current.Expression!, fiber);
                    if (Halted) return ranInternally;
                    double given = 0;
                    // A nonzero B means a second value is read from the first argument. Otherwise
                    // that value is 0.
                    if (current.B != 0)
                    {
                        given = Evaluate(current.Arguments![0], fiber);
                        if (Halted) return ranInternally;
                    }
                    if (trace) Trace(world.SimTime, in current, "Show " + current.Text + ": " + FormatLogValue(value, current.Expression!.Type));
                    ShowDisplay(fiber.Pc, in current, value, given, world.SimTime);
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.ClearDisplays:
                    if (trace) Trace(world.SimTime, in current, Loc.T("Clear displays"));
                    ClearDisplayTable();
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                case FlightOpcode.Ask:
                    // The fiber stays on Ask until WaitUntil is NaN again.
                    if (!double.IsNaN(fiber.WaitUntil)) return ranInternally; // Still waiting on the player's answer.
                    // Asks queue: a fresh one waits out another event's.
                    if (AnyOtherAsk(fiber)) return ranInternally;
                    fiber.WaitUntil = world.SimTime;
                    if (trace) Trace(world.SimTime, in current, Loc.T("Ask player"));
                    AppendLog(world.SimTime, current.Text == null
                        ? Loc.F("asking the player for {0}", AskLabel(in current))
                        : Loc.F("asking the player: {0}", current.Text), current.SourceId);
                    return true; // Yield the whole flight; the host completes this fiber's request.
                case FlightOpcode.SetLocal:
                {
                    var value = Evaluate(current.Expression!, fiber);
                    if (Halted || !RequireFiniteValue(value, current.Expression!, current.SourceId)) return ranInternally;
                    // Locals live in CallArguments at the frame's base offset plus A. At depth
                    // zero there is no frame, so the value is only traced.
                    if (fiber.CallDepth > 0)
                        fiber.CallArguments[fiber.CallArgumentBase[fiber.CallDepth - 1] + current.A] = value;
                    if (trace) Trace(world.SimTime, in current, TraceLabel(in current) + " ← " + FormatLogValue(value, current.Expression!.Type));
                    fiber.Pc++;
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.ReturnValue:
                {
                    var value = Evaluate(current.Expression!, fiber);
                    if (Halted || !RequireFiniteValue(value, current.Expression!, current.SourceId)) return ranInternally;
                    // At depth zero the result has no caller, and the fiber simply ends.
                    if (fiber.CallDepth == 0)
                    {
                        fiber.Active = false;
                        ranInternally = true;
                        break;
                    }
                    fiber.CallDepth--;
                    ReleaseRepeats(fiber, fiber.CallRepeatBase[fiber.CallDepth]);
                    fiber.Pc = fiber.ReturnPc[fiber.CallDepth];
                    // ReturnPc is the instruction after the Call, so Pc-1 is the Call itself. Its
                    // C names where the result is stored.
                    var callSite = _compiled.Instructions[fiber.Pc - 1]; // The call this result returns to
                    StoreDestination(fiber, callSite.C, value);
                    if (trace) Trace(world.SimTime, in current, "Return → " + FormatLogValue(value, current.Expression!.Type));
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.RepeatBreak:
                {
                    if (trace) Trace(world.SimTime, in current, Loc.T("Exit loop"));
                    // A break jumps past its RepeatEnd, so the loop it left behind is retired here.
                    var repeatSlot = fiber.RepeatDepth - 1;
                    // Only the innermost loop of the current frame is retired. With no loop open
                    // in this frame, only the jump happens.
                    if (repeatSlot >= fiber.FrameRepeatBase)
                    {
                        fiber.RepeatPc[repeatSlot] = -1;
                        fiber.RepeatRemaining[repeatSlot] = 0;
                        fiber.RepeatDepth = repeatSlot;
                    }
                    fiber.Pc = current.A;
                    ranInternally = true;
                    break;
                }
                case FlightOpcode.StopEvent:
                    if (trace) Trace(world.SimTime, in current, Loc.T("Stop this event"));
                    // The whole call stack is released too.
                    ReleaseRepeats(fiber, 0);
                    fiber.CallDepth = 0;
                    fiber.Active = false;
                    AppendLog(world.SimTime, Loc.T("event stopped"), current.SourceId);
                    ranInternally = true;
                    break;
            }
        }
        return ranInternally;
    }

    /// <summary>
    /// Advances a fiber's guidance by one step. It returns false while the task is still running or
    /// after a host callback halted the fiber, and true once the guidance has been resolved.
    /// EndedEarly and Done jump to the block's exit A. Other outcomes cut the engine and then
    /// either enter the block's inner steps or end the fiber.
    /// </summary>
    private bool StepGuidance(Fiber fiber, WorldState world, Execution execution)
    {
        var task = fiber.Guidance!;
        var instruction = _compiled.Instructions[fiber.Pc];
        GuidanceOutcome outcome;
        if (task is AutoVoyageTask && !execution.AllowVoyage)
        {
            // A voyage not allowed to run holds: no steering, no engines, and its clocks shift
            // until this craft is selected again.
            var exitMet = ExitConditionMet(in instruction, fiber);
            if (Halted) return false;
            if (!exitMet)
            {
                HoldVoyage(fiber, world, execution);
                return false;
            }
            // An exit condition that becomes true during a hold still ends the voyage early.
            outcome = GuidanceOutcome.EndedEarly;
        }
        else
        {
            // A non-NaN WaitUntil marks a hold that has just ended. It is cleared here, and the
            // resume is logged once.
            if (task is AutoVoyageTask && !double.IsNaN(fiber.WaitUntil))
            {
                fiber.WaitUntil = double.NaN;
                AppendLog(world.SimTime, Loc.T("auto voyage resumed"), LastBlockId);
            }
            // The timeout runs from GuidanceStartedAt. Example: with a start at 100 and a 60 s
            // timeout, at t=161 the 61 s elapsed exceeds 60, so guidance times out unless the exit
            // condition is true. A timeout of 0 or less disables the check.
            if (task.Spec.TimeoutSeconds > 0 && world.SimTime - fiber.GuidanceStartedAt > task.Spec.TimeoutSeconds)
            {
                outcome = ExitConditionMet(in instruction, fiber) ? GuidanceOutcome.EndedEarly : GuidanceOutcome.TimedOut;
                if (Halted) return false;
                // A timed-out task is not stepped again, so its engine and steering are released
                // here.
                if (outcome == GuidanceOutcome.TimedOut)
                {
                    GuidanceKit.SetEngineOff(execution.Pilot.Input);
                    GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
                }
            }
            else
            {
                var exitMet = ExitConditionMet(in instruction, fiber);
                if (Halted) return false;
                // The exit condition takes precedence. The task is stepped only when the condition
                // is false.
                outcome = exitMet ? GuidanceOutcome.EndedEarly : task.Step(world, execution.Pilot);
                if (Halted) return false;
            }
        }
        // While Running, the fiber keeps its task and Pc, so RunFiber calls back on the next pass.
        if (outcome == GuidanceOutcome.Running) return false;
        RecordGuidanceOutcome(fiber, outcome);
        fiber.Guidance = null;
        // Refreshed because RunFiber reaches StepGuidance before it sets _traceDepth itself.
        _traceDepth = fiber.CallDepth;
        if (instruction.SourceId != null && TraceEnabled(in instruction, fiber))
            Trace(world.SimTime, in instruction, TraceLabel(in instruction) + " → " + outcome);

        if (outcome == GuidanceOutcome.EndedEarly)
        {
            GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
            fiber.WaitUntil = double.NaN;
            AppendLog(world.SimTime, Loc.T("guidance ended early: exit condition true"), instruction.SourceId);
            fiber.Pc = instruction.A;
            return true;
        }
        if (outcome != GuidanceOutcome.Done)
        {
            // Other outcomes cut the engine and are reported; the fiber then runs the block's inner steps if it has any, or ends.
            var detail = GuidanceOutcomeText(outcome);
            GuidanceKit.SetEngineOff(execution.Pilot.Input);
            GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
            fiber.WaitUntil = double.NaN;
            AppendLog(world.SimTime, detail, instruction.SourceId);
            PushNotice(detail, ProgramColor.Default);
            // A greater than Pc+1 means the block has inner steps right after it, and the fiber
            // continues there. Example: guidance at 20 with A=24 continues at 21. With A=21 the
            // fiber ends, and its repeats and call stack are released.
            if (instruction.A > fiber.Pc + 1) fiber.Pc++;
            else
            {
                ReleaseRepeats(fiber, 0);
                fiber.CallDepth = 0;
                fiber.Active = false;
            }
            return true;
        }

        AppendLog(world.SimTime, Loc.T("guidance complete"), instruction.SourceId);
        fiber.Pc = instruction.A;
        return true;
    }

    /// <summary>
    /// With no exit expression, the condition is never met. Evaluate can reach host callbacks, so
    /// callers check Halted afterwards.
    /// </summary>
    private bool ExitConditionMet(in FlightInstruction instruction, Fiber fiber)
    {
        return instruction.Expression != null && IsTrue(Evaluate(instruction.Expression, fiber));
    }

    /// <summary>
    /// Called on each held turn. It pushes the guidance start and the task clock forward by this
    /// turn's elapsed, so the hold does not count toward the timeout. WaitUntil serves as a marker
    /// so the hold is logged only once.
    /// </summary>
    private void HoldVoyage(Fiber fiber, WorldState world, Execution execution)
    {
        fiber.GuidanceStartedAt += execution.Elapsed;
        fiber.Guidance!.ShiftClock(execution.Elapsed);
        fiber.Guidance.ReleaseWarpHold();
        GuidanceKit.SetEngineOff(execution.Pilot.Input);
        GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
        if (!double.IsNaN(fiber.WaitUntil)) return;
        fiber.WaitUntil = world.SimTime;
        AppendLog(world.SimTime, Loc.T("auto voyage on hold until this craft is selected"), LastBlockId);
    }

    /// <summary>
    /// Returns 0 before the mission starts and for NaN, infinite, zero or negative gaps, so clocks
    /// never move backward. Example: a last tick at 50 and now at 49.5 gives 0.
    /// </summary>
    private double ElapsedSinceLastTick(double simTime)
    {
        if (double.IsNaN(MissionStartSimTime)) return 0;
        var elapsed = simTime - _lastTickSimTime;
        if (!double.IsFinite(elapsed) || !(elapsed > 0)) return 0;
        return elapsed;
    }

    /// <summary>
    /// Host-driven shift of all recorded times by delta, which may be negative. It moves the
    /// mission start, the last tick, every logged entry, and each active fiber's deadline and
    /// guidance clocks. Unlike ShiftClocks, it accepts any delta and also shifts the log.
    /// </summary>
    public void ShiftTimeline(double delta)
    {
        if (!double.IsNaN(MissionStartSimTime)) MissionStartSimTime += delta;
        _lastTickSimTime += delta;
        if (_logCount > 0)
        {
            // Entries with null Text are empty and left untouched.
            var log = LogForWrite();
            for (var i = 0; i < log.Length; i++)
            {
                if (log[i].Text == null) continue;
                log[i] = log[i] with { SimTime = log[i].SimTime + delta };
            }
        }
        for (var i = 0; i < _fibers.Length; i++)
        {
            var fiber = _fibers[i];
            if (!fiber.Active) continue;
            if (!double.IsNaN(fiber.WaitUntil)) fiber.WaitUntil += delta;
            if (fiber.Guidance != null)
            {
                fiber.GuidanceStartedAt += delta;
                fiber.Guidance.ShiftTimeline(delta);
            }
        }
    }

    /// <summary>
    /// Used after a pause. It moves only fiber deadlines and guidance clocks, and it ignores zero
    /// or negative amounts.
    /// </summary>
    private void ShiftClocks(double elapsed)
    {
        if (elapsed <= 0) return;
        for (var i = 0; i < _fibers.Length; i++)
        {
            var fiber = _fibers[i];
            // Inactive fibers are skipped, so their WaitUntil values stay as they were.
            if (!fiber.Active) continue;
            if (!double.IsNaN(fiber.WaitUntil)) fiber.WaitUntil += elapsed;
            if (fiber.Guidance != null)
            {
                fiber.GuidanceStartedAt += elapsed;
                fiber.Guidance.ShiftClock(elapsed);
            }
        }
    }
}
