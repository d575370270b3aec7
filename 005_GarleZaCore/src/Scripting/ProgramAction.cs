/*
 * Turns one program action into flight intent for a single vessel, mostly by writing fields on
 * that vessel's control input, and sometimes by changing the vessel, world events, navigation or
 * time warp directly. The overloads all lead to the four-argument context method: the simulator
 * overload builds a guidance context from the simulator's automation input for the vessel, the
 * world's navigation, the shared time warp and whether the vessel is active, and the overloads
 * without a value pass Value. The boolean result tells whether the action was accepted. Per-part
 * actions claim single-id slots on the input, and a slot that another action already filled makes
 * the claim fail with false. An unspecified part id, or a part already in the wanted state,
 * returns true and leaves the input untouched.
 */
using System;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>A solver action. Per-instance actions use <see cref="Role"/>.</summary>
public sealed class ProgramAction
{
    /// <summary>
    /// The constructor only stores its arguments. Unset options default to a value of 0, the Hold
    /// SAS mode, the Click sound and the Nearest target choice.
    /// </summary>
    public ProgramAction(
        ActionKind kind,
        double value = 0,
        string? role = null,
        string? bodyId = null,
        SasHoldMode sasMode = SasHoldMode.Hold,
        ProgramSound sound = ProgramSound.Click,
        ProgramTargetChoice target = ProgramTargetChoice.Nearest,
        string? targetName = null)
    {
        Kind = kind;
        Value = value;
        Role = role;
        BodyId = bodyId;
        SasMode = sasMode;
        Sound = sound;
        Target = target;
        TargetName = targetName;
    }

    /// <summary>
    /// Kind chooses the branch taken in TryApply, and Value is the runtime value used by the
    /// overloads that are not given one.
    /// </summary>
    public ActionKind Kind { get; }
    public double Value { get; }
    public string? Role { get; }
    public string? BodyId { get; }
    public SasHoldMode SasMode { get; }
    public ProgramSound Sound { get; }
    /// <summary>
    /// All properties are get-only, so changing the role means building a copy that keeps every
    /// other field; passing null gives a copy with no role.
    /// </summary>
    public ProgramAction WithRole(string? role)
        => new(Kind, Value, role, BodyId, SasMode, Sound, Target, TargetName);

    // Signal-driven target-picking (DESIGN.md §10.11).
    public ProgramTargetChoice Target { get; }
    public string? TargetName { get; }

    /// <summary>True for every part-targeted action — the main window's filter reads this
    /// so a newly added part-targeted action is never omitted (DESIGN.md §10.11).</summary>
    public bool TargetsPart
        => ProgramPartCommands.AlwaysTargetsPart(Kind)
        || ((Kind is ActionKind.SetGimbalCentre or ActionKind.JettisonFairing) && Role is not null);

    /// <summary>
    /// Uses the stored Value as the runtime value, so an action with a constant body applies the
    /// same way each time.
    /// </summary>
    public bool TryApply(
        WorldState world,
        Simulator simulator,
        Vessel vessel,
        string? instanceId) => TryApply(world, simulator, vessel, instanceId, Value);

    /// <summary>Provider-aware evaluation entry point.</summary>
    public bool TryApply(
        WorldState world,
        Simulator simulator,
        Vessel vessel,
        string? instanceId,
        double runtimeValue)
        => TryApply(world, new FlightGuidanceContext(vessel,
            simulator.AutomationInputFor(vessel.Id),
            world.Navigation,
            simulator.TimeWarp,
            vessel.Id == world.ActiveVesselId,
            null,
            null),
            instanceId,
            runtimeValue);

    /// <summary>Apply through an exclusively owned vessel/input context in one world.</summary>
    public bool TryApply(
        WorldState world,
        FlightGuidanceContext context,
        string? instanceId) => TryApply(world, context, instanceId, Value);

    /// <summary>Applies one action through an owned vessel/input context.</summary>
    public bool TryApply(
        WorldState world,
        FlightGuidanceContext context,
        string? instanceId,
        double runtimeValue)
    {
        // Precondition checked before any input is touched: a vessel outside this world makes the
        // method throw ArgumentException naming the context.
        if (!world.ContainsVessel(context.Vessel))
            throw new ArgumentException("Action vessel must belong to the simulated world.",
                nameof(context));
        var vessel = context.Vessel;
        var input = context.Input;
        // Each case either writes intent and returns true, claims a slot and returns whether the
        // claim succeeded, or returns true without writing because the action has nothing left to
        // do.
        switch (Kind)
        {
            case ActionKind.SetThrottle:
                // Throttle is a fraction, so 1.3 becomes 1 and -0.2 becomes 0.
                input.ThrottleAbsolute = Math.Clamp(runtimeValue, 0, 1);
                return true;
            case ActionKind.EngineOn:
                // The toggle is requested only when the engine is currently off, so EngineOn on a
                // running engine sets the toggle to false and the engine stays running.
                input.EngineToggle = !vessel.State.EngineOn;
                return true;
            case ActionKind.EngineOff:
                input.EngineForceOff = true;
                return true;
            case ActionKind.StageNext:
                // Clearing the row index keeps this request from standing alongside a row
                // activation written earlier on the same input.
                input.ActivateStageIndex = null;
                input.StageNextSeparator = true;
                return true;
            case ActionKind.StageRow:
                input.StageNextSeparator = false;
                // The value is read as a 1-based row number: 3.0 gives index 2, while 0, 2.5 or
                // NaN fail the checks and give -1.
                input.ActivateStageIndex = runtimeValue is >= 1
                    and <= int.MaxValue
                    && runtimeValue == Math.Truncate(runtimeValue)
                        ? (int)runtimeValue - 1
                        : -1;
                return true;
            case ActionKind.FireSeparator:
                // A null id is satisfied without changing intent, so the option stays on the
                // menu: nothing is wanted, and nothing will fire - as on the manual Separation
                // popup, which only offers the separators still connected (DESIGN.md).
                if (instanceId is null)
                    return true;
                // Only one separator can be fired per input, so a second part-specific fire loses
                // to the first.
                if (input.FireSeparatorInstanceId is not null)
                    return false;
                input.FireSeparatorInstanceId = instanceId;
                return true;
            case ActionKind.DeployParachutes:
                // A null id sets the vessel-wide deploy flag, which leaves the single-part slot
                // free for another action.
                if (instanceId is null) { input.DeployParachutes = true; return true; }
                if (input.DeployParachuteInstanceId is not null) return false;
                input.DeployParachuteInstanceId = instanceId;
                return true;
            case ActionKind.DeployParachutesReefed:
            case ActionKind.DeployParachutesFull:
                // Reefed and full deployment share one request. The first of them wins, and an
                // empty or null id stores a null part id.
                if (input.ParachuteDeploymentRequest is not null) return false;
                input.ParachuteDeploymentRequest = Kind is ActionKind.DeployParachutesFull
                    ? ParachuteDeployment.Full
                    : ParachuteDeployment.Reefed;
                input.ParachuteDeploymentPartId = string.IsNullOrEmpty(instanceId)
                    ? null
                    : instanceId;
                return true;
            case ActionKind.CutParachutes:
                // Cutting every canopy (null id) must not claim the single cut slot.
                if (instanceId is null) { input.CutAllParachutes = true; return true; }
                if (input.CutParachuteInstanceId is not null) return false;
                input.CutParachuteInstanceId = instanceId;
                return true;
            case ActionKind.JettisonFairing:
                if (instanceId is null) return true;
                if (input.JettisonFairingInstanceId is not null) return false;
                input.JettisonFairingInstanceId = instanceId;
                return true;
            case ActionKind.OpenCargoBay:
            case ActionKind.CloseCargoBay:
                // Unspecified, or a cargo bay already in the wanted state, satisfies without claiming.
                if (instanceId is null) return true;
                // The bay's current state is compared with the wanted one. For example,
                // OpenCargoBay on a bay listed as open gives true == true, so it is satisfied and
                // requests no toggle.
                bool open = vessel.State.CargoBayOpenIds.Contains(instanceId);
                if (open == (Kind is ActionKind.OpenCargoBay)) return true;
                if (input.ToggleCargoBayInstanceId is not null) return false;
                input.ToggleCargoBayInstanceId = instanceId;
                return true;
            case ActionKind.DeployPart:
            case ActionKind.RetractPart:
                if (instanceId is null) return true;
                // This uses the same compare-then-toggle pattern as the cargo bays, with the
                // deployed set as the state.
                bool deployed = vessel.State.DeployedDeployableIds.Contains(instanceId);
                if (deployed == (Kind is ActionKind.DeployPart)) return true;
                if (input.ToggleDeployableInstanceId is not null) return false;
                input.ToggleDeployableInstanceId = instanceId;
                return true;
            case ActionKind.EnableEngine:
            case ActionKind.DisableEngine:
                if (instanceId is null) return true;
                // The comparison is inverted because the state set lists disabled engines:
                // DisableEngine on an engine already in the set is satisfied.
                bool disabled = vessel.State.DisabledEngineIds.Contains(instanceId);
                if (disabled == (Kind is ActionKind.DisableEngine)) return true;
                if (input.ToggleEngineInstanceId is not null) return false;
                input.ToggleEngineInstanceId = instanceId;
                return true;
            case ActionKind.RcsOn:
                // RcsOn requests a toggle only when RCS is off, and RcsOff in the next case
                // requests one only when it is on, so neither flips a system already in the wanted
                // state.
                input.RcsToggle = !vessel.State.RcsEnabled;
                return true;
            case ActionKind.RcsOff:
                input.RcsToggle = vessel.State.RcsEnabled;
                return true;
            case ActionKind.SetSasMode:
                // The mode is requested even when SAS is off, and only SAS that is already on in
                // this very mode skips the request.
                if (vessel.State.SasEnabled && vessel.State.SasMode == SasMode)
                    return true;
                input.SasModeRequest = SasMode;
                return true;
            case ActionKind.SasOff:
                // SasOff toggles only when SAS is on, so it never turns SAS back on.
                input.SasToggle = vessel.State.SasEnabled;
                return true;
            case ActionKind.SetSasAscentAltitude:
                // Held altitude target — terametre ceiling keeps it inside double bounds.
                input.SasAscentAltitudeRequest = Math.Clamp(runtimeValue, 0, 1e12);
                return true;
            case ActionKind.HoldPitch:
            case ActionKind.ReleasePitch:
            case ActionKind.ArmProgramHandoff:
            case ActionKind.CancelProgramHandoff:
                // Solved onset/readiness/hold-up conditions are consumed by the block state
                // machine. These actions request no flight intent and always accept the solve.
                return true;
            case ActionKind.StopTransmitting:
                // No-op on a vessel already silent - the Archive beacon model's
                // satisfied set (DESIGN.md §4) - and never claimed twice.
                vessel.Beacon = null;
                return true;
            case ActionKind.SetWarpIndex:
                // A spectator, or a selected vessel without a TimeWarp context, never owns
                // warp. The step is a no-op, and the action completes, rather than poking
                // the shared instance.
                if (!context.OwnsWarp) return true;
                var warp = context.TimeWarp;
                // The value is truncated and bounded. For example, with LastLevelIndex 7, a value
                // of 9.8 truncates to 9 and clamps to 7, and -6 clamps to -4.
                int target = Math.Clamp((int)runtimeValue, -4, warp.LastLevelIndex);
                // Step level-by-level to the table entry - the vertical slider moves through
                // exactly the manual ladder it reads from (DESIGN.md §10.9).
                while (warp.CommandedIndex > target) warp.StepDown();
                while (warp.CommandedIndex < target && warp.CanStepUp) warp.StepUp();
                return true;
            case ActionKind.PlaySound:
                // The sound is queued as a world event rather than as input, and it records
                // whether the vessel was the active one at that moment.
                world.SimEvents.Add(new ProgramSoundEvent
                {
                    VesselId = vessel.Id,
                    Sound = Sound,
                    WasActive = vessel.Id == world.ActiveVesselId
                });
                return true;
            case ActionKind.SetNavTarget:
                // A blank or whitespace body id passes null, which clears the navigation target.
                context.Navigation.SetTargetBody(
                    string.IsNullOrWhiteSpace(BodyId) ? null : BodyId);
                return true;
            case ActionKind.MoveJoint:
            {
                if (instanceId is null) return true;
                // A joint move competes for the shared joint-target slot with pistons, gimbals and
                // other joint moves.
                return TrySetJointTarget(input, instanceId, runtimeValue);
            }
            case ActionKind.StopJoint:
            {
                // Stopping applies only to a joint that has a target set. It holds the current
                // angle, which falls back to 0 when the vessel has no angle recorded for the
                // joint.
                if (instanceId is null
                    || !vessel.State.JointTargetAngle.ContainsKey(instanceId))
                {
                    return true;
                }
                vessel.State.JointAngle.TryGetValue(instanceId, out double heldAngle);
                return TrySetJointTarget(input, instanceId, heldAngle);
            }
            case ActionKind.ExtendPiston:
            case ActionKind.RetractPiston:
            case ActionKind.SetPistonLength:
            {
                // An id that does not resolve to a piston is treated as satisfied.
                if (instanceId is null
                    || ArticulatedJointControl.PistonPart(vessel, instanceId) is not { } found)
                {
                    return true;
                }
                (GridPart piston, PartDef def) = found;
                (double low, double high) = PistonTravel.Range(def, piston);
                // Extend and Retract go to the ends of the travel range. SetPistonLength turns a
                // total length into an extension, so 2.5 m with a built length of 1.0 m gives 1.5.
                // A non-finite length holds the current extension.
                double extension = Kind switch
                {
                    ActionKind.ExtendPiston => high,
                    ActionKind.RetractPiston => low,
                    _ => double.IsFinite(runtimeValue)
                        ? runtimeValue - PistonTravel.BuiltLength(def, piston)
                        : PistonControl.Extension(vessel, instanceId)
                };
                return TrySetPistonTarget(input, instanceId, extension);
            }
            case ActionKind.StopPiston:
            {
                // A piston is stopped only when it has a joint target, and it is held at its
                // current extension.
                if (instanceId is not null
                    && vessel.State.JointTargetAngle.ContainsKey(instanceId)
                    && ArticulatedJointControl.PistonPart(vessel, instanceId) is not null)
                {
                    return TrySetPistonTarget(input, instanceId,
                        PistonControl.Extension(vessel, instanceId));
                }
                return true;
            }
            case ActionKind.SetGimbalCentre:
            {
                // An unspecified id, an unknown part, an unresolved definition or a gimbal without
                // toggle support is satisfied without claiming anything.
                if (instanceId is null
                    || vessel.Blueprint?.ByInstanceId(instanceId) is not { } part
                    || PartCatalog.Resolve(part) is not { } def
                    || !EngineGimbal.SupportsToggle(def))
                {
                    return true;
                }
                // A NaN or infinite centre becomes 0 before clamping. A centre already within 1e-9
                // rad of the wanted one is satisfied, so repeated solves do not keep taking the
                // joint slot.
                double wanted = EngineGimbal.ClampCentre(
                    double.IsFinite(runtimeValue) ? runtimeValue : 0, def);
                double current = EngineGimbal.CentreFor(
                    vessel.State.GimbalCentreRad, part, def);
                if (Math.Abs(current - wanted) < 1e-9) return true;
                return TrySetJointTarget(input, instanceId, wanted);
            }
            case ActionKind.GrabWithGrabber:
            case ActionKind.ReleaseGrabber:
            {
                if (instanceId is null) return true;
                // Grab is satisfied once the grabber has an anchor, and Release is satisfied once
                // it has none.
                bool anchored = vessel.State.GrabberAnchors.ContainsKey(instanceId);
                if (anchored == (Kind is ActionKind.GrabWithGrabber)) return true;
                return TrySlot(ref input.ToggleGrabberInstanceId, instanceId);
            }
            case ActionKind.Undock:
                if (instanceId is null) return true;
                // No state check is made here, so every evaluation with an id tries to claim the
                // undock slot.
                return TrySlot(ref input.UndockPortInstanceId, instanceId);
            case ActionKind.LaserOn:
            case ActionKind.LaserOff:
            {
                if (instanceId is null) return true;
                // A laser counts as firing while it has a start time recorded.
                bool firing = vessel.State.WeaponStartedAt.ContainsKey(instanceId);
                if (firing == (Kind is ActionKind.LaserOn)) return true;
                return TrySlot(ref input.ToggleLaserInstanceId, instanceId);
            }
            case ActionKind.DrillOn:
            case ActionKind.DrillOff:
            {
                if (instanceId is null) return true;
                bool cutting = vessel.State.ActiveDrillIds.Contains(instanceId);
                if (cutting == (Kind is ActionKind.DrillOn)) return true;
                return TrySlot(ref input.ToggleDrillInstanceId, instanceId);
            }
            case ActionKind.EnableWheel:
            case ActionKind.DisableWheel:
            {
                if (instanceId is null) return true;
                bool wheelDisabled = vessel.State.DisabledWheelIds.Contains(instanceId);
                if (wheelDisabled == (Kind is ActionKind.DisableWheel)) return true;
                return TrySlot(ref input.ToggleWheelInstanceId, instanceId);
            }
            case ActionKind.LightsOn:
            case ActionKind.LightsOff:
            {
                if (instanceId is null) return true;
                bool lit = vessel.State.CabinLightsOnIds.Contains(instanceId);
                if (lit == (Kind is ActionKind.LightsOn)) return true;
                return TrySlot(ref input.ToggleCabinLightsInstanceId, instanceId);
            }
            case ActionKind.WinchReelIn:
            case ActionKind.WinchPayOut:
            case ActionKind.WinchHold:
            case ActionKind.WinchDetach:
            {
                if (instanceId is null) return true;
                // The slot claim gates the command write, so a failed claim leaves the winch
                // command of the action that holds the slot unchanged.
                if (!TrySlot(ref input.WinchPartInstanceId, instanceId)) return false;
                input.WinchAction = Kind switch
                {
                    ActionKind.WinchReelIn => WinchCommand.ReelIn,
                    ActionKind.WinchPayOut => WinchCommand.PayOut,
                    ActionKind.WinchDetach => WinchCommand.Detach,
                    _ => WinchCommand.Hold
                };
                return true;
            }
            case ActionKind.IsolateBattery:
            {
                // An already isolated battery is satisfied; otherwise the isolation claims the
                // drain slot.
                if (instanceId is null || vessel.State.IsolatedBatteryIds.Contains(instanceId))
                    return true;
                return TrySlot(ref input.DrainBatteryInstanceId, instanceId);
            }
            case ActionKind.ReconnectBattery:
            {
                // Only an isolated battery needs reconnecting, through the reactivate slot.
                if (instanceId is null || !vessel.State.IsolatedBatteryIds.Contains(instanceId))
                    return true;
                return TrySlot(ref input.ReactivateBatteryInstanceId, instanceId);
            }
            case ActionKind.OpenCrossfeed:
            case ActionKind.CloseCrossfeed:
            {
                // Unlike the other toggles, the valve state is read from the blueprint part's
                // CrossfeedOpen flag, not from vessel state.
                bool wantOpen = Kind is ActionKind.OpenCrossfeed;
                if (instanceId is null
                    || vessel.Blueprint?.ByInstanceId(instanceId) is not { } valvePart
                    || !CrossfeedValve.Supports(PartCatalog.Resolve(valvePart))
                    || valvePart.CrossfeedOpen == wantOpen)
                {
                    // An unspecified or unresolved part, a part without a valve, or a valve
                    // already in the wanted state is satisfied without claiming — the valve
                    // stays on player control (DESIGN.md §10.7).
                    return true;
                }
                if (!TrySlot(ref input.CrossfeedPartInstanceId, instanceId))
                {
                    return false;
                }
                // The open flag is written only after the slot claim succeeds, so it always
                // belongs to the part held in the slot.
                input.CrossfeedOpen = wantOpen;
                return true;
            }
            case ActionKind.SetHingeTurnsTo:
            case ActionKind.SetHingeCwLimit:
            case ActionKind.SetHingeCcwLimit:
            case ActionKind.SetHingeTurnSpeed:
            case ActionKind.SetHingeReturnSpeed:
            {
                // The hinge tunable comes from the action kind. A non-finite value or a part that
                // is not a revolute joint is satisfied without writing.
                HingeSetting setting = ProgramActionTypes.HingeSettingOf(Kind);
                if (instanceId is null || !double.IsFinite(runtimeValue)
                    || ArticulatedJointControl.RevoluteJointDef(vessel, instanceId) is null)
                {
                    return true;
                }
                // Clamping uses the world's hinge speed cap, so the same value can clamp
                // differently from one world to another.
                double clamped = HingeTravel.ClampSetting(
                    setting, runtimeValue,
                    ArticulatedJointControl.HingeSpeedCap(world));
                var hinge = vessel.Blueprint!.ByInstanceId(instanceId);
                // Unchanged, or a stop past its travel layer's structural limit
                // (no engine), is satisfied without claiming the slot.
                if (HingeTravel.With(hinge, setting, clamped) is not { } updated
                    || HingeTravel.SameSettings(hinge, updated))
                {
                    return true;
                }
                // Kind and value are written only after the claim succeeds, so they always
                // describe the hinge held in the slot.
                if (!TrySlot(ref input.HingeSettingPartInstanceId, instanceId))
                    return false;
                input.HingeSettingKind = setting;
                input.HingeSettingValue = clamped;
                return true;
            }
            case ActionKind.EnableControlSurface:
            case ActionKind.DisableControlSurface:
            {
                if (instanceId is null) return true;
                bool surfaceDisabled = vessel.State.DisabledControlSurfaceIds.Contains(instanceId);
                if (surfaceDisabled == (Kind is ActionKind.DisableControlSurface)) return true;
                return TrySlot(ref input.ToggleControlSurfaceInstanceId, instanceId);
            }
            case ActionKind.DetonateBomb:
            {
                // Detonation has no state check; each evaluation with an id tries to claim the
                // slot.
                if (instanceId is null) return true;
                return TrySlot(ref input.DetonateBombInstanceId, instanceId);
            }
            case ActionKind.FireLaunchEscape:
            {
                if (instanceId is null) return true;
                return TrySlot(ref input.ActivateLaunchEscapeInstanceId, instanceId);
            }
            case ActionKind.TerminateFlight:
            {
                // Range Safety destruct module (DESIGN.md §11.14).
                if (instanceId is null) return true;
                return TrySlot(ref input.ActivateFlightTerminationInstanceId, instanceId);
            }
            case ActionKind.SetRotation:
                // The latched axes are clamped to -1..1, so for example 1.7 becomes 1 and -3
                // becomes -1.
                input.Rotation = Math.Clamp(runtimeValue, -1, 1);
                return true;
            case ActionKind.SetRcsYaw:
                input.RcsYaw = Math.Clamp(runtimeValue, -1, 1);
                return true;
            case ActionKind.SetWheelDrive:
                input.WheelDrive = Math.Clamp(runtimeValue, -1, 1);
                return true;
            case ActionKind.SetRcsForward:
                // Forward maps to the Y translation axis and right to the X axis, and both store
                // the nose angle read at this evaluation.
                input.RcsTranslateY = Math.Clamp(runtimeValue, -1, 1);
                // RCS rides the navball frame (DESIGN.md §10.14): re-evaluation under a new
                // heading applies the new frame.
                input.RcsScreenRotation = VesselControlFrame.NoseAngle(vessel);
                return true;
            case ActionKind.SetRcsRight:
                input.RcsTranslateX = Math.Clamp(runtimeValue, -1, 1);
                input.RcsScreenRotation = VesselControlFrame.NoseAngle(vessel);
                return true;
            default:
                // Kinds not listed here are accepted without writing any intent.
                return true;
        }
    }

    /// <summary>
    /// The first claim wins. A filled slot is never overwritten here, so a second part-specific
    /// action on the same input gets false.
    /// </summary>
    private static bool TrySlot(ref string? slot, string instanceId)
    {
        if (slot is not null)
        {
            return false;
        }

        slot = instanceId;
        return true;
    }

    /// <summary>
    /// Hinges, gimbals and pistons share one joint-target slot, so only one of them can be claimed
    /// per input.
    /// </summary>
    private static bool TrySetJointTarget(ControlInput input, string instanceId, double angle)
    {
        if (input.JointTargetInstanceId is not null)
            return false;

        input.JointTargetInstanceId = instanceId;
        // Finite ±2π covers every authored range (≤180°) and all part rotation
        // (≤π) even as a two-segment sum (DESIGN.md §11.1).
        input.JointTargetAngle = Math.Clamp(
            double.IsFinite(angle) ? angle : 0, -2 * Math.PI, 2 * Math.PI);
        return true;
    }

    /// <summary>Claims the shared joint-target slot for a piston (DESIGN.md §10.15) with an
    /// extension in metres, which the ±2π hinge clamp would cut short. The slot is
    /// mutually exclusive with hinge and gimbal claims within a vessel.</summary>
    private static bool TrySetPistonTarget(
        ControlInput input, string instanceId, double extension)
    {
        if (input.JointTargetInstanceId is not null)
            return false;

        input.JointTargetInstanceId = instanceId;
        // Finite ±20 km covers every authored travel (≤3 m) and plugin ranges
        // with ample headroom while rejecting NaN/∞ (DESIGN.md §10.15, §11.1).
        input.JointTargetAngle = Math.Clamp(
            double.IsFinite(extension) ? extension : 0, -20_000, 20_000);
        return true;
    }
}
