/*
 * Matches simulation events against the program's event stacks, reads part sensors, turns program
 * actions into runner state or vessel commands, and keeps the runner's fault, log, message and
 * pending-command bookkeeping. Events are matched by exact vessel id and, for role-scoped kinds,
 * by whether the event's part belongs to the stack's role through RoleContains. Some actions
 * change runner state directly: player control, targeting, held levers, pitch hold and handoff.
 * The rest go through ProgramAction.TryApply, and a refused command is queued as a pending edge
 * that DrainPendingEdges retries. The log, message array, pending list and fibers may be shared
 * with another holder and are copied before their first write here. A fault either fails the whole
 * program or stops only the running fiber and latches the OnError stacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>Runs compiled flight programs as deterministic cooperative fibers.</summary>
public sealed partial class FlightProgramRunner : IPilotFlightAutomation
{
    /// <summary>
    /// Decides whether one simulation event fires the event stack evt. Most kinds need the event's
    /// vessel id to equal this runner's VesselId in an ordinal comparison. Role-scoped kinds also
    /// need the event's part to be in evt.Role, and an empty role accepts any part. OnUndocked and
    /// OnDocked fire when this vessel is on either side. OnSplashdown filters by body only when
    /// BodyId is set. Any other kind never fires.
    /// </summary>
    private bool MatchesEvent(CompiledEventStack evt, SimEvent simEvent) => evt.Kind switch
    {
        ProgramEventKind.OnSeparation => simEvent is StageSeparatedEvent separated &&
            string.Equals(separated.OriginVesselId, VesselId, StringComparison.Ordinal) &&
            RoleContains(evt.Role, separated.SeparatorInstanceId),
        ProgramEventKind.OnSeparationBlocked => simEvent is SeparatorFireBlockedEvent blocked &&
            IsEventVessel(blocked.VesselId) && RoleContains(evt.Role, blocked.SeparatorInstanceId),
        ProgramEventKind.OnUndocked => simEvent is UndockedEvent undocked &&
            (IsEventVessel(undocked.SourceVesselId) || IsEventVessel(undocked.FreedVesselId)),
        ProgramEventKind.OnPartLost => MatchesPartLoss(evt.Role, simEvent),
        ProgramEventKind.OnPartCrushed => simEvent is PartsCrushedEvent crushed && MatchesPartLoss(evt.Role, crushed),
        ProgramEventKind.OnPartOverheated => simEvent is PartDestroyedByOverheatEvent burnt && MatchesPartLoss(evt.Role, burnt),
        ProgramEventKind.OnPartShot => simEvent is PartShotEvent shot && MatchesPartLoss(evt.Role, shot),
        ProgramEventKind.OnParachuteDeployed => simEvent is ParachuteDeployedEvent deployed && IsEventVessel(deployed.VesselId) && RoleContains(evt.Role, deployed.PartInstanceId),
        ProgramEventKind.OnParachuteCut => simEvent is ParachuteCutEvent cut && IsEventVessel(cut.VesselId) && RoleContains(evt.Role, cut.PartInstanceId),
        ProgramEventKind.OnParachuteRefused => simEvent is ParachuteDeployRefusedEvent refused && IsEventVessel(refused.VesselId) && RoleContains(evt.Role, refused.PartInstanceId),
        ProgramEventKind.OnAbort => simEvent is LaunchEscapeActivatedEvent abort && IsEventVessel(abort.OriginVesselId),
        ProgramEventKind.OnCrewBoarded => simEvent is EvaBoardedEvent boarded && IsEventVessel(boarded.TargetVesselId),
        ProgramEventKind.OnCrewExited => simEvent is EvaExitedEvent exited && IsEventVessel(exited.SourceVesselId),
        ProgramEventKind.OnCrewDied => simEvent is CrewDiedEvent crewDied && IsEventVessel(crewDied.VesselId),
        ProgramEventKind.OnLifeSupportCritical => simEvent is CrewLifeSupportCriticalEvent critical && IsEventVessel(critical.VesselId),
        ProgramEventKind.OnCargoCaptured => simEvent is CargoCapturedEvent captured && IsEventVessel(captured.OriginVesselId),
        ProgramEventKind.OnCargoReleased => simEvent is CargoReleasedEvent released && IsEventVessel(released.OriginVesselId),
        ProgramEventKind.OnCargoCloseBlocked => simEvent is CargoBayCloseBlockedEvent blockedClose && IsEventVessel(blockedClose.OriginVesselId),
        ProgramEventKind.OnSplashdown => simEvent is SplashdownEvent splash &&
            string.Equals(splash.VesselId, VesselId, StringComparison.Ordinal)
            && (string.IsNullOrWhiteSpace(evt.BodyId) || string.Equals(evt.BodyId, splash.BodyId, StringComparison.Ordinal)),
        ProgramEventKind.OnDocked => simEvent is DockedEvent joined &&
            (string.Equals(joined.HostVesselId, VesselId, StringComparison.Ordinal) ||
             string.Equals(joined.GuestVesselId, VesselId, StringComparison.Ordinal)),
        ProgramEventKind.OnCollision => simEvent is VesselCollisionEvent collision &&
            string.Equals(collision.VesselId, VesselId, StringComparison.Ordinal),
        _ => false
    };

    /// <summary>
    /// Exact, case-sensitive comparison against the runner's own vessel id.
    /// </summary>
    private bool IsEventVessel(string id) => string.Equals(id, VesselId, StringComparison.Ordinal);

    /// <summary>
    /// Only crushed, overheated and shot events of this vessel count as a loss; any other event
    /// yields false. A crush can list several parts, and one match in the role is enough.
    /// </summary>
    private bool MatchesPartLoss(string role, SimEvent simEvent)
        => simEvent switch
        {
            PartsCrushedEvent crushed when IsEventVessel(crushed.VesselId) =>
                crushed.CrushedPartIds.Any(id => RoleContains(role, id)),
            PartDestroyedByOverheatEvent burnt when IsEventVessel(burnt.VesselId) =>
                RoleContains(role, burnt.PartInstanceId),
            PartShotEvent shot when IsEventVessel(shot.VesselId) =>
                RoleContains(role, shot.PartInstanceId),
            _ => false
        };

    /// <summary>
    /// Tests whether a part instance belongs to a named role of the program.
    /// </summary>
    private bool RoleContains(string role, string instanceId)
    {
        // A blank role places no filter on the event, so every part matches.
        if (string.IsNullOrWhiteSpace(role)) return true;
        int index = Program.RoleIndex(role);
        // A role name the program does not define matches nothing, rather than everything.
        if (index < 0) return false;
        var ids = Program.Roles[index].PartInstanceIds;
        for (int i = 0; i < ids.Count; i++) if (string.Equals(ids[i], instanceId, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Thermal state is settled before the reader runs, so heat sensors read this tick's values.
    /// The compiled program's Needs flags tell the reader which costlier groups to fill.
    /// </summary>
    private void FillSensors(WorldState world, Vessel vessel)
    {
        if (_compiled.NeedsHeat)
            ThermalRails.Settle(world, vessel);
        _reader.Fill(world, vessel, MissionStartSimTime, _compiled.NeedsApsides, _compiled.NeedsFuel,
            _compiled.NeedsBurnBudget, _compiled.NeedsHeat, _compiled.NeedsLink);
    }

    /// <summary>
    /// A fresh host binds each evaluation to this runner and the given fiber, and all evaluations
    /// share one _expressionStack. programGuidanceOutcome is passed through to the host unchanged.
    /// </summary>
    private double Evaluate(CompiledProgramExpression expression, Fiber fiber, bool programGuidanceOutcome = false)
    {
        var host = new ExpressionHost(this, fiber, programGuidanceOutcome);
        return ProgramExpressionEvaluator.Evaluate(expression, _expressionStack, ref host);
    }

    /// <summary>
    /// NaN and both infinities count as unavailable. They raise a fault tagged with the
    /// expression's source id, and the false return lets the caller skip using the value. A null
    /// blockId falls back to the last block run.
    /// </summary>
    private bool RequireFiniteValue(double value, CompiledProgramExpression expression, string blockId)
    {
        if (double.IsFinite(value)) return true;
        LastExpressionId = expression.SourceId;
        RaiseFault(Loc.F("expression '{0}' is unavailable or non-finite", expression.SourceId), blockId ?? LastBlockId);
        return false;
    }

    /// <summary>
    /// Records which expression failed and raises the fault against the last block. When the
    /// instruction has no source id, a generic word takes its place in the message.
    /// </summary>
    private void ExpressionFault(ExpressionInstruction instruction, string message)
    {
        LastExpressionId = instruction.SourceId;
        RaiseFault(Loc.F("expression '{0}': {1}", instruction.SourceId ?? Loc.T("expression"), message), LastBlockId);
    }

    /// <summary>
    /// True once the whole program has failed or the running fiber has faulted. Callers check it
    /// after each evaluation to stop early.
    /// </summary>
    private bool Halted => Failed || _fiberFault;

    /// <summary>Cuts a label to the 24 characters of a button cell. A label that fits is returned whole.</summary>
    internal static string FitButtonText(string label)
    {
        if (label.Length <= 24) return label;
        // For example, a 30-character label whose 24th character is a high surrogate is cut to 23
        // characters, so its surrogate pair is dropped whole.
        int cut = 24;
        if (char.IsHighSurrogate(label[cut - 1])) cut--; // never strand half an emoji
        return label[..cut];
    }

    private void RaiseFault(string message, string blockId)
    {
        // While a trace condition is evaluated, an error is only stored for the trace and never
        // stops the program.
        if (_evaluatingTrace)
        {
            _traceConditionError = message;
            return;
        }
        // The whole program fails when no fiber is running, when no OnError stack exists, or when
        // the fault comes from an OnError stack itself. The last case keeps a faulting handler
        // from latching itself again.
        if (_runningFiber < 0 || !_compiled.HasErrorHandler
            || _compiled.Events[_runningFiber].Kind == ProgramEventKind.OnError)
        {
            Fail(_lastTickSimTime, message, blockId);
            return;
        }
        // A fiber-local failure leaves unrelated fibers running; it is reported once per episode so a
        // broken loop does not flood the log.
        if (_fiberFault)
            return;
        _fiberFault = true;
        // A quiet fault still marks the fiber as faulted but writes no log line and latches no
        // handler.
        if (_quietFault)
            return;
        AppendLog(_lastTickSimTime,
            Loc.F("error in {0}: {1}", _compiled.Events[_runningFiber].Label, message), blockId, ProgramColor.Red);
        // Every OnError stack is latched, so each one runs on a later pass.
        for (int i = 0; i < _compiled.Events.Count; i++)
            if (_compiled.Events[i].Kind == ProgramEventKind.OnError)
                _eventLatched[i] = true;
    }

    /// <summary>
    /// Clearing _fiberFault first lets the next fault be reported again. Repeats, call depth and
    /// any wait are reset so the fiber restarts cleanly. A fiber that owned guidance also cuts the
    /// engine and drops held steering, so the craft is not left thrusting under a dead program.
    /// </summary>
    private void StopFaultedFiber(Fiber fiber, Execution execution)
    {
        _fiberFault = false;
        ReleaseRepeats(fiber, 0);
        fiber.CallDepth = 0;
        fiber.WaitUntil = double.NaN;
        fiber.Active = false;
        if (fiber.Guidance != null)
        {
            fiber.Guidance = null;
            GuidanceKit.SetEngineOff(execution.Pilot.Input);
            GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
        }
    }

    // Lazily seeded from the vessel, the mission start and the program name.
    private ref ulong RandomState()
    {
        // Zero means not yet seeded. The ref return lets callers advance the generator in place.
        if (_randomState == 0)
            _randomState = ProgramRandom.Seed(VesselId, MissionStartSimTime, Program.Name);
        return ref _randomState;
    }

    private void InitializeVariables()
    {
        // Initial values are evaluated on fiber 0, or on a throwaway fiber when the program has
        // none. The first failure stops the loop, and later variables keep whatever they held.
        var fiber = _fibers.Length > 0 ? _fibers[0] : new Fiber();
        for (int i = 0; i < _variables.Length; i++)
        {
            _variables[i] = Evaluate(_compiled.InitialValues[i], fiber);
            if (Failed) return;
        }
    }

    /// <summary>
    /// Returns true only for a staging action, or for a part action whose role lists at least one
    /// part. Actions that change runner state return false.
    /// </summary>
    private bool ApplyOrQueueAction(WorldState world, Execution execution, Fiber fiber,
        ProgramAction action, double value, int roleIndex)
    {
        if (action.Kind is ActionKind.PlayerControlOff or ActionKind.PlayerControlOn)
        {
            _playerControlLocked = action.Kind == ActionKind.PlayerControlOff;
            AppendLog(world.SimTime,
                _playerControlLocked ? Loc.T("player control off") : Loc.T("player control on"),
                LastBlockId);
            return false;
        }
        if (action.Kind == ActionKind.SetTargetVessel)
        {
            SetTargetVessel(world, execution, action, fiber.MessageSender);
            TrackTarget(world, execution.Pilot.Vessel, execution.Pilot.Navigation);
            return false;
        }
        if (ProgramActionTypes.IsLatchedAxis(action.Kind))
        {
            // Slot map: wheel drive 0, RCS forward 1, rotation 3, RCS yaw 4, and any other latched
            // axis 2, which ApplyHeldAxes writes as RcsTranslateX.
            int axis = action.Kind switch
            {
                ActionKind.SetWheelDrive => 0,
                ActionKind.SetRcsForward => 1,
                ActionKind.SetRotation => 3,
                ActionKind.SetRcsYaw => 4,
                _ => 2
            };
            // A lever value is stored clamped, so 1.7 is held as 1.0 and -3 as -1.0. The unclamped
            // value is still passed to TryApply.
            _heldAxes[axis] = Math.Clamp(value, -1.0, 1.0);
            // Rotation and yaw levers wait while guidance or a pitch hold owns steering; the held value
            // is applied again every tick once they release it.
            if (axis < 3 || !(AnyGuidance() || _pitchHoldEnabled))
                action.TryApply(world, execution.Pilot, null, value);
            return false;
        }
        if (action.Kind is ActionKind.HoldPitch or ActionKind.HoldPitchFromPrograde)
        {
            _pitchHoldEnabled = true;
            _pitchHoldFromPrograde = action.Kind == ActionKind.HoldPitchFromPrograde;
            // The angle is kept in radians after normalizing, and the log line shows degrees. The
            // hold takes effect whether or not guidance owns steering now.
            _pitchHoldRadians = GuidanceKit.NormalizeAngle(value);
            AppendLog(world.SimTime,
                AnyGuidance()
                    ? Loc.T("pitch hold queued; guidance owns steering")
                    : Loc.F("pitch hold: {0:0.##}°", _pitchHoldRadians * 180.0 / Math.PI),
                LastBlockId);
            return false;
        }
        if (action.Kind == ActionKind.ReleasePitch)
        {
            // Held steering is cleared only when no guidance owns it.
            _pitchHoldEnabled = false;
            if (!AnyGuidance())
                GuidanceKit.ClearHeldSteering(execution.Pilot.Input);
            AppendLog(world.SimTime, Loc.T("pitch hold released"), LastBlockId);
            return false;
        }
        if (action.Kind is ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff)
        {
            // An unknown role name is ignored without a log line.
            int index = Program.RoleIndex(action.Role);
            if (index < 0) return false;
            bool arm = action.Kind == ActionKind.ArmProgramHandoff;
            _handoffRoles[index] = arm;
            AppendLog(world.SimTime,
                arm ? Loc.F("program handoff armed: {0}", action.Role)
                    : Loc.F("program handoff cancelled: {0}", action.Role), LastBlockId);
            return false;
        }
        // A vessel-wide action that is refused is queued with an empty instance id and retried
        // later.
        if (!action.TargetsPart)
        {
            if (!action.TryApply(world, execution.Pilot, null, value))
                QueueEdge(action, "", value);
            return action.Kind is ActionKind.StageNext or ActionKind.StageRow;
        }
        if (roleIndex < 0 || roleIndex >= Program.Roles.Count) return false;
        var ids = Program.Roles[roleIndex].PartInstanceIds;
        // Each part of the role gets its own TryApply, and only the parts that refuse are queued.
        for (int i = 0; i < ids.Count; i++)
            if (!action.TryApply(world, execution.Pilot, ids[i], value))
                QueueEdge(action, ids[i], value);
        return ids.Count > 0;
    }

    private void SetTargetVessel(WorldState world, Execution execution, ProgramAction action,
        string messageSender)
    {
        var vessel = execution.Pilot.Vessel;
        var navigation = execution.Pilot.Navigation;
        // The message sender is only offered when it is another vessel; a message from this
        // vessel's own id is treated as having no sender.
        string choice = ProgramTargeting.Choose(world, vessel, action.Target, action.TargetName,
            messageSender == vessel.Id ? null : messageSender);
        if (choice == null || !navigation.TrySetTrackedVessel(world, vessel, choice))
        {
            // A failed choice also clears any target body. The log line explains the miss from the
            // kind of choice that was asked for.
            navigation.SetTargetBody(null);
            string line = action.Target switch
            {
                ProgramTargetChoice.None => Loc.T("target cleared"),
                ProgramTargetChoice.MessageSender => Loc.T("target: none (no rocket sent this event's message)"),
                ProgramTargetChoice.Named => Loc.F("target: none (no rocket named {0})", action.TargetName),
                _ => Loc.T("target: none (no rocket in range)")
            };
            AppendLog(world.SimTime, line, LastBlockId);
            return;
        }

        var target = world.ById(choice);
        // The id is logged when the world cannot resolve a name for it.
        AppendLog(world.SimTime, Loc.F("target: {0}", target?.Name ?? choice), LastBlockId);
    }

    /// <summary>
    /// parts holds one more entry than values, and text and formatted values alternate. For
    /// example, parts ["alt ", " m"] with one value of 120 gives "alt ", then the formatted 120,
    /// then " m". An empty string comes back when an evaluation halts the program.
    /// </summary>
    private string InlineLogText(IReadOnlyList<string> parts,
        IReadOnlyList<CompiledProgramExpression> values, Fiber fiber)
    {
        var text = new StringBuilder(parts[0]);
        for (int i = 0; i < values.Count; i++)
        {
            double v = Evaluate(values[i], fiber);
            if (Halted) return "";
            text.Append(FormatLogValue(v, values[i].Type)).Append(parts[i + 1]);
        }
        return text.ToString();
    }

    private void LogBlockedJoint(double simTime, JointBlockedEvent blocked)
    {
        // The first role that holds the part names it in the line. Radians are shown as degrees
        // with one decimal in invariant culture, so 0.5 rad prints as 28.6.
        for (int i = 0; i < Program.Roles.Count; i++)
            if (RoleContains(Program.Roles[i].Name, blocked.PartInstanceId))
            {
                AppendLog(simTime, Loc.F("{0} blocked at {1}° (asked for {2}°): it would hit the craft",
                    Program.Roles[i].Name, (blocked.AngleRadians * 180.0 / Math.PI).ToString("0.#", CultureInfo.InvariantCulture),
                    (blocked.TargetRadians * 180.0 / Math.PI).ToString("0.#", CultureInfo.InvariantCulture)), LastBlockId,
                    ProgramColor.Orange);
                return;
            }
    }

    private void LogBlockedPiston(double simTime, PistonNoticeEvent blocked)
    {
        // Same lookup as for joints, with the length printed to one or two decimals in invariant
        // culture.
        for (int i = 0; i < Program.Roles.Count; i++)
            if (RoleContains(Program.Roles[i].Name, blocked.PistonInstanceId))
            {
                AppendLog(simTime, Loc.F("{0} blocked at {1} m: it would hit the craft",
                    Program.Roles[i].Name, blocked.LengthMetres.ToString("0.0#", CultureInfo.InvariantCulture)), LastBlockId,
                    ProgramColor.Orange);
                return;
            }
    }

    // Named sensor/action arguments are typed as parts in validation, but the role index still
    // arrives as an ordinary number after block parameters are substituted.
    private bool TryPartArgument(Fiber fiber, int slot, string sourceId, out int roleIndex)
    {
        // Arguments come from the innermost call frame; at depth 0, frame 0 is read.
        int callIndex = Math.Max(0, fiber.CallDepth - 1);
        double value = fiber.CallArguments[fiber.CallArgumentBase[callIndex] + slot];
        roleIndex = (int)value;
        // The number must be a whole role index in range: 2.0 passes, while 2.5 or -1 fails the
        // whole program through Fail rather than RaiseFault.
        if (roleIndex == value && roleIndex >= 0 && roleIndex < Program.Roles.Count) return true;
        Fail(_lastTickSimTime, Loc.T("part argument does not name a part role"), sourceId);
        return false;
    }

    // Reads a part sensor over the parts of a role on the bound vessel.
    private double PartSensorValue(ProgramSensorKind sensor, int roleIndex)
    {
        var vessel = _reader.BoundVessel;
        var blueprint = vessel?.Blueprint;
        // An unbound vessel, a missing blueprint or a bad role reads as 0.
        if (vessel == null || blueprint == null || roleIndex < 0 || roleIndex >= Program.Roles.Count)
            return 0;
        var state = vessel.State;
        var ids = Program.Roles[roleIndex].PartInstanceIds;
        // Each part of the role that supports the sensor is asked in turn.
        for (int i = 0; i < ids.Count; i++)
        {
            string id = ids[i];
            var part = blueprint.ByInstanceId(id);
            if (part == null) continue;
            var def = PartCatalog.Resolve(part);
            if (def == null || !ProgramPartSensors.Supports(sensor, def, part))
                continue;

            // A trigger reading returns unless it is a false boolean, which leaves the answer to the
            // role's other parts.
            if (ProgramPartSensors.TryRead(sensor, vessel, part, def, out double triggerValue))
            {
                // Non-boolean readings and true booleans return at once.
                if (ProgramSensorTypes.TypeOf(sensor).Kind != ProgramValueKind.Boolean || triggerValue != 0.0)
                    return triggerValue;
                continue;
            }

            switch (sensor)
            {
                case ProgramSensorKind.JointAngle:
                {
                    // Pistons are read by length, never as a hinge angle.
                    if (ArticulatedJointControl.PistonPart(vessel, id).HasValue)
                        continue;
                    // A hinge with no recorded angle ends the read at 0 without asking the role's
                    // other parts.
                    if (!state.JointAngle.TryGetValue(id, out double a)) return 0;
                    return a;
                }
                case ProgramSensorKind.PistonLength:
                    if (!ArticulatedJointControl.PistonPart(vessel, id).HasValue)
                        continue;
                    return PistonControl.Length(vessel, id);
                case ProgramSensorKind.DeployProgress:
                    if (!state.DeployableFraction.TryGetValue(id, out double f))
                        return state.DeployedDeployableIds.Contains(id) ? 1 : 0;
                    return f;
                case ProgramSensorKind.PartOnCraft:
                    // The first part that is in the blueprint and supports the sensor answers yes.
                    return 1;
                case ProgramSensorKind.PartMoving:
                    if (PartMoving(state, id)) return 1;
                    continue;
                case ProgramSensorKind.GrabberHolding:
                    if (state.GrabberAnchors.ContainsKey(id)) return 1;
                    continue;
                case ProgramSensorKind.PartTouchingGround:
                    // Never true for an interstellar craft or without a bound world.
                    if (_reader.BoundWorld is { } world
                        && !world.Galaxy.IsInterstellar(vessel.Id)
                        && GarleZa.Core.Sim.SurfaceContactResolver.PartTouchesSurface(world, vessel, id))
                        return 1;
                    continue;
                case ProgramSensorKind.WinchRopeLength:
                    // Rope length returns on the first part that reached this case: its pair's
                    // maximum length, or 0 when it has no pair.
                    return _reader.BoundWorld is { } ws && WinchResolver.FindPair(ws, vessel.Id, id) is { } pair
                        ? pair.MaxLength : 0;
                case ProgramSensorKind.WinchAttached:
                    if (_reader.BoundWorld is { } ws2 && WinchResolver.FindPair(ws2, vessel.Id, id) != null)
                        return 1;
                    continue;
            }
        }
        // No part gave an answer, so the sensor reads 0.
        return 0;
    }

    // A part moves while its joint has a target angle or its deployable or cargo bay sits between endpoints.
    private static bool PartMoving(VesselState state, string id)
    {
        // For example, a deployable at fraction 0.4 is moving, while one at 1.0 that is marked
        // deployed is still. A cargo bay is tested the same way against its open set.
        if (state.JointTargetAngle.ContainsKey(id))
            return true;
        if (state.DeployableFraction.TryGetValue(id, out double fraction)
            && fraction != (state.DeployedDeployableIds.Contains(id) ? 1.0 : 0.0))
            return true;
        if (state.CargoBayFraction.TryGetValue(id, out double fraction2)
            && fraction2 != (state.CargoBayOpenIds.Contains(id) ? 1.0 : 0.0))
            return true;
        return false;
    }

    // Writes the held levers into the control input every tick while the program runs.
    private void ApplyHeldAxes(Vessel vessel, ControlInput input)
    {
        // A zero lever leaves the channel for other writers instead of forcing it to 0.
        if (_heldAxes[0] != 0)
            input.WheelDrive = _heldAxes[0];

        // Rotation and yaw belong to a pitch hold or guidance while either is active.
        if (!AnyGuidance() && !_pitchHoldEnabled)
        {
            if (_heldAxes[3] != 0)
                input.Rotation = _heldAxes[3];
            if (_heldAxes[4] != 0)
                input.RcsYaw = _heldAxes[4];
        }

        double forward = _heldAxes[1], right = _heldAxes[2];
        // Translation is written only while either RCS lever is off zero. Both channels are set
        // together, and the screen rotation is set from the craft's nose angle alongside them.
        if (forward == 0 && right == 0)
            return;
        input.RcsTranslateY = forward;
        input.RcsTranslateX = right;
        input.RcsScreenRotation = VesselControlFrame.NoseAngle(vessel);
    }

    // Zeroes the input channels that a held lever wrote, so a released lever does not keep acting.
    private void ZeroHeldAxes(ControlInput input)
    {
        // Only channels whose lever is held are zeroed, so input written by others for never-held
        // levers is left alone.
        if (input == null) return;
        if (_heldAxes[0] != 0)
            input.WheelDrive = 0;
        if (_heldAxes[3] != 0)
            input.Rotation = 0;
        if (_heldAxes[4] != 0)
            input.RcsYaw = 0;
        if (_heldAxes[1] != 0)
            input.RcsTranslateY = 0;
        if (_heldAxes[2] != 0)
            input.RcsTranslateX = 0;
    }

    private void ReleaseHeldAxes(ControlInput input)
    {
        // This must run before the clear, because ZeroHeldAxes reads the held values to pick the
        // channels.
        ZeroHeldAxes(input);
        Array.Clear(_heldAxes);
    }

    private void QueueEdge(ProgramAction action, string instanceId, double value)
    {
        // A full queue drops the command. Because AppendLog merges a repeat into one counted line,
        // repeated drops do not flood the log.
        if (_pending.Count >= PendingEdgeCapacity)
        {
            AppendLog(_lastTickSimTime, Loc.T("part-command queue full"), null);
            return;
        }

        PendingForWrite().Add(new PendingEdge(action, instanceId, value));
    }

    private void StartFiber(int index, int pc)
    {
        UnshareFiber(index);
        _fibers[index].Start(pc);
    }

    // A fiber marked as shared is copied before its first write.
    private void UnshareFiber(int index)
    {
        // The shared mask has 64 bits, so fibers at index 64 or above are never treated as shared.
        if (index >= 64 || (_sharedFibers & (1UL << index)) == 0)
            return;
        _fibers[index] = new Fiber(_fibers[index]);
        _sharedFibers &= ~(1UL << index);
    }

    private void UnshareFibers()
    {
        // The loop stops early once no shared bit is left.
        for (int i = 0; i < _fibers.Length && _sharedFibers != 0; i++)
            UnshareFiber(i);
    }

    private List<PendingEdge> PendingForWrite()
    {
        // The shared empty list is replaced by an owned list before anything is added to it.
        if (ReferenceEquals(_pending, NoPendingEdges))
            _pending = new List<PendingEdge>(64);
        return _pending;
    }

    private QueuedMessage[] MessagesForWrite()
    {
        if (_messagesShared)
        {
            // The array is cloned so writes here do not reach other holders of the old array.
            _messages = (QueuedMessage[])_messages.Clone();
            _messagesShared = false;
        }
        return _messages;
    }

    private LogEntry[] LogForWrite()
    {
        if (_logShared)
        {
            // Cloned on first write for the same reason as the message queue.
            _log = (LogEntry[])_log.Clone();
            _logShared = false;
        }
        return _log;
    }

    private void DrainPendingEdges(WorldState world, Execution execution)
    {
        // Refused edges are compacted to the front in their original order, and applied ones are
        // removed. For example, A, B, C with only B applied leaves A, C.
        int kept = 0;
        for (int i = 0; i < _pending.Count; i++)
        {
            var edge = _pending[i];
            if (!edge.Action.TryApply(world, execution.Pilot, edge.InstanceId, edge.Value))
                PendingForWrite()[kept++] = edge;
        }
        if (kept < _pending.Count)
            _pending.RemoveRange(kept, _pending.Count - kept);
    }

    private void EnqueueMessage(string message, double data, string senderVesselId)
    {
        // A full queue drops the message, and only the first drop is logged while the overflow
        // flag stays set.
        if (_messageCount >= MessageQueueCapacity)
        {
            if (!_messageOverflowLogged)
            {
                _messageOverflowLogged = true;
                AppendLog(_lastTickSimTime, Loc.F("message queue full: dropped {0}", message), null);
            }
            return;
        }
        // Ring slot after the last queued message: with read at 5 and 3 messages queued, the write
        // lands at 8 modulo the capacity.
        int write = (_messageRead + _messageCount) % MessageQueueCapacity;
        MessagesForWrite()[write] = new QueuedMessage(message, data, senderVesselId);
        _messageCount++;
    }

    /// <summary>
    /// Messages from outside join the same bounded queue as local ones.
    /// </summary>
    public void ReceiveExternalMessage(string message, double data, string senderVesselId)
        => EnqueueMessage(message, data, senderVesselId);

    /// <summary>
    /// The log is a 64-entry ring. A line equal in text, block and color to the newest entry
    /// updates that entry's time and count instead of taking a new slot.
    /// </summary>
    private void AppendLog(double simTime, string text, string blockId,
        ProgramColor color = ProgramColor.Default)
    {
        var log = LogForWrite();
        if (_logCount > 0)
        {
            // Index of the newest entry; with _logNext at 0 this is 63.
            int last = (_logNext - 1 + 64) % 64;
            var previous = log[last];
            if (previous.Text == text && previous.BlockId == blockId && previous.Color == color)
            {
                log[last] = previous with
                {
                    SimTime = simTime,
                    Count = previous.Count < int.MaxValue ? previous.Count + 1 : previous.Count
                };
                LogVersion++;
                return;
            }
        }
        log[_logNext] = new(simTime, text, blockId, 1, color);
        _logNext = (_logNext + 1) % 64;
        if (_logCount < 64) _logCount++;
        // LogVersion rises on every append or merge, so a reader can see that the log changed.
        LogVersion++;
    }

    // Booleans print as words and unbounded values as "unbounded"; all else goes through the unit display.
    private static string FormatLogValue(double value, ProgramType type)
    {
        // Any nonzero value prints as true.
        if (type.Kind == ProgramValueKind.Boolean) return value == 0 ? "false" : "true";
        // Values whose magnitude reaches UnboundedSensorValue print as signed words instead of
        // numbers.
        if (Math.Abs(value) >= UnboundedSensorValue)
            return value > 0 ? "unbounded" : "-unbounded";
        return ProgramUnitDisplay.Format(value, type.Unit);
    }

    // Two runners belong to the same flight when they are the same object, or share the vessel id,
    // the program and the mission start time.
    public bool SameFlightAs(FlightProgramRunner other)
    {
        // A null other throws instead of returning false.
        ArgumentNullException.ThrowIfNull(other);
        // With a null vessel id or a NaN mission start, only the same object counts as the same
        // flight. The program must be the same instance, not just an equal one.
        return ReferenceEquals(this, other) ||
               (VesselId is not null &&
                VesselId == other.VesselId &&
                ReferenceEquals(Program, other.Program) &&
                !double.IsNaN(MissionStartSimTime) &&
                MissionStartSimTime.Equals(other.MissionStartSimTime));
    }
}
