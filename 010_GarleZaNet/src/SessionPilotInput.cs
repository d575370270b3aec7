/*
 * Turns each frame's pilot ControlInput and navigation state into two outbound streams. Throttle
 * and axes go to a latest-wins publisher (Inputs). Discrete edges, target changes, gravity-assist
 * steps and fuel transfers go to an outbox (Commands) as PilotAction entries stamped with the
 * current tick, axis sequence and topology revision. Capture is the per-frame entry point: it
 * folds throttle into the stored value, publishes axes, then compares navigation and control
 * requests against what was last authored. An edge is cleared, or a remembered value advanced,
 * only when its enqueue is accepted, so a refused enqueue is tried again on a later capture.
 * SynchronizeNavigation and ObserveAuthorityThrottle take in received state, so values the
 * authority already holds are not sent again.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Core.Orbit;
using GarleZa.Net.Authority;
using System.Collections.Generic;

namespace GarleZa.Net;

/// <summary>A pilot's ordinary host: axes → latest-wins publisher,
/// edges/engine/targets → dependency-ordered outbox, with retry throttling and
/// interactive identity shared by both tables. The Game keeps only what it
/// needs for intent/rendering.</summary>
internal sealed class SessionPilotInput
{
    internal readonly PilotInputPublisher Inputs;
    internal readonly PilotCommandOutbox Commands;
    internal System.Action<ulong, ulong, PilotAction>? ActionQueued { get; set; }      // (tick, id, action)
    internal System.Action<PilotAction>? ActionRefused { get; set; }                    // range-invalid, never queued
    private double _throttle;
    /// <summary>
    /// Every enqueued action is stamped with these three values. _tick only moves forward (see
    /// Capture), _sequence is the last axis capture's sequence, and _topology stays at 1 until the
    /// publisher reports progress.
    /// </summary>
    private ulong _tick, _sequence, _topology = 1;
    /// <summary>
    /// The last target that was authored or synchronized; Capture enqueues a target action only
    /// when navigation differs from these three fields.
    /// </summary>
    private string? _targetBody;
    private string? _targetVessel;
    private LagrangeTarget? _targetLagrange;
    /// <summary>
    /// The last gravity-assist state that was authored or synchronized; CaptureGravityAssist
    /// compares navigation against it to pick at most one action per capture.
    /// </summary>
    private long _gravityAssistGeneration;
    private GravityAssistStage? _gravityAssistStage;
    private GravityAssistSearchStatus _gravityAssistStatus;
    /// <summary>
    /// Built once, so each Capture hands CaptureActions the same delegate instead of a new lambda;
    /// the lambda is needed because Enqueue takes its argument by in.
    /// </summary>
    private readonly System.Func<PilotAction, bool> _enqueue;
    /// <summary>
    /// The transfer whose StartTransfer was last accepted, or null when none; CaptureTransfer
    /// compares each frame's desired transfer against it.
    /// </summary>
    private (string From, string Dest, TransferResource Kind)? _transfer;

    internal SessionPilotInput(PilotInputAddress address, double throttle)
    {
        _enqueue = action => Enqueue(in action);
        Inputs = new PilotInputPublisher(address);
        Commands = new PilotCommandOutbox(address);
        _throttle = throttle;
    }

    /// <summary>Adopt received navigation state as already authored, so that no
    /// target or gravity-assist selection is sent again for it.</summary>
    internal void SynchronizeNavigation(PilotNavigationState navigation)
    {
        _targetBody = navigation.TargetBodyId;
        _targetVessel = navigation.TargetVesselId;
        _targetLagrange = navigation.LagrangeTarget;
        _gravityAssistGeneration = navigation.GravityAssistSearchGeneration;
        _gravityAssistStage = navigation.GravityAssistStage;
        _gravityAssistStatus = navigation.GravityAssistSearchStatus;
    }

    /// <summary>A granted durable throttle set may be below—or identical to—the
    /// optimistic mutation already performed at the ordinary input boundary.
    /// Adopt only newly contiguous authority; frame acknowledgement still owns
    /// axis provenance and stale-input release.</summary>
    internal void ObserveAuthorityThrottle(double throttle)
    {
        // A non-finite value, or a publisher with no progress yet, gives nothing to compare, so
        // the local throttle is kept.
        if (!double.IsFinite(throttle) || !Inputs.HasProgress)
        {
            return;
        }
        var progress = Inputs.Progress;
        if (progress.Neutral || progress.Revoked)
        {
            return;
        }
        // Progress older than the last frame sent predates a local change, and adopting it would
        // roll back the pilot's newer throttle. For example, with last frame throttle sequence 7
        // and progress sequence 5, the value is ignored.
        if (Inputs.LastFrame is { } last && progress.ThrottleSequence < last.ThrottleSequence)
        {
            return;
        }
        // Clamped to [0, 1], so 1.3 becomes 1. The value is only stored here; RefreshRoute or the
        // next throttle change publishes it.
        _throttle = System.Math.Clamp(throttle, 0, 1);
    }

    /// <summary>
    /// Republishes the stored throttle and resets the outbox retry schedule, so a new route starts
    /// with the current throttle and no leftover retry delay.
    /// </summary>
    internal void RefreshRoute()
    {
        // The new continuation must carry the current pilot decision without
        // blocking ordinary frame authority behind old receipt backoff.
        Inputs.SetThrottle(_throttle);
        Commands.ResetRetrySchedule();
    }

    internal void Capture(ulong tick, ControlInput input, PilotNavigationState? navigation = null)
    {
        // Max keeps _tick monotonic: an older tick passed in does not move the stamp on later
        // actions backwards.
        _tick = System.Math.Max(_tick, tick);
        // Read before the throttle fields are cleared below, which would otherwise hide that an
        // absolute throttle came with the engine toggle.
        var ignitionKeepsThrottle = input.EngineToggle && input.ThrottleAbsolute.HasValue;
        if (input.ThrottleAbsolute.HasValue || input.ThrottleDelta != 0)
        {
            // An absolute value wins over a delta. For example, _throttle 0.9 with delta 0.25
            // gives 1.15, clamped to 1.
            _throttle = System.Math.Clamp(input.ThrottleAbsolute ?? _throttle + input.ThrottleDelta, 0, 1);
            Inputs.SetThrottle(_throttle);
            // Cleared once folded into _throttle, so the same change is not applied again if this
            // input is captured again.
            input.ThrottleAbsolute = null;
            input.ThrottleDelta = 0;
        }
        // Axes are captured before any action is enqueued, so actions from this frame carry this
        // frame's axis sequence.
        _sequence = Inputs.CaptureAxes(_tick, input).Sequence;
        if (Inputs.HasProgress)
        {
            _topology = Inputs.Progress.TopologyRevision;
        }
        if (navigation is not null && (navigation.TargetBodyId != _targetBody
            || navigation.TargetVesselId != _targetVessel || navigation.LagrangeTarget != _targetLagrange))
        {
            // Precedence is Lagrange point, then vessel, then body; if all three are null the
            // action is ClearTarget.
            var navigationAction = navigation.LagrangeTarget is { } lagrange
                ? new PilotAction(PilotActionKind.TargetLagrange, lagrange.PrimaryId,
                    lagrange.SecondaryId, lagrange.Number)
                : navigation.TargetVesselId is not null
                ? new PilotAction(PilotActionKind.TargetVessel, navigation.TargetVesselId, null, 0)
                : navigation.TargetBodyId is not null
                ? new PilotAction(PilotActionKind.TargetBody, navigation.TargetBodyId, null, 0)
                : new PilotAction(PilotActionKind.ClearTarget, null, null, 0);
            // The target is remembered only when accepted, so a refused enqueue retries on the
            // next capture. An invalid action also returns true, so it is not retried.
            if (Enqueue(in navigationAction))
            {
                _targetBody = navigation.TargetBodyId;
                _targetVessel = navigation.TargetVesselId;
                _targetLagrange = navigation.LagrangeTarget;
            }
        }
        if (navigation is not null)
        {
            CaptureGravityAssist(navigation);
        }
        // Control edges are enqueued after the target and gravity-assist actions, which sets their
        // order in the outbox.
        CaptureActions(input, ignitionKeepsThrottle, _enqueue);
        input.ClearSasAxes();
    }

    /// <summary>Each authored control edge is cleared only once it has been
    /// accepted; a refused enqueue leaves it in place to be tried again.</summary>
    internal static void CaptureActions(ControlInput input, bool ignitionKeepsThrottle,
        System.Func<PilotAction, bool> enqueue)
    {
        // The action value is 1 when an absolute throttle came with the toggle, and 0 otherwise.
        if (input.EngineToggle && enqueue(new PilotAction(PilotActionKind.ToggleEngineMaster, null, null,
            ignitionKeepsThrottle ? 1 : 0)))
        {
            input.EngineToggle = false;
        }
        // Bool sends a payload-free action for a set flag, and Part sends the id as the action's
        // first argument; each clears its field only on acceptance.
        Bool(enqueue, ref input.EngineForceOff, PilotActionKind.ForceEngineOff);
        Bool(enqueue, ref input.RcsToggle, PilotActionKind.ToggleRcs);
        Bool(enqueue, ref input.SasToggle, PilotActionKind.ToggleSas);
        if (input.SasModeRequest is { } sasMode && enqueue(new PilotAction(
            PilotActionKind.SasMode, null, null, (double)sasMode)))
        {
            input.SasModeRequest = null;
        }
        if (input.SasAngleOffsetRequest is { } sasAngleOffset && enqueue(new PilotAction(
            PilotActionKind.SasOffset, null, null, sasAngleOffset)))
        {
            input.SasAngleOffsetRequest = null;
        }
        if (input.SasCalibrationRequest is { } sasCalibration && enqueue(new PilotAction(
            PilotActionKind.SasCalibration, null, null, sasCalibration)))
        {
            input.SasCalibrationRequest = null;
        }
        if (input.SasAscentAltitudeRequest is { } sasAscentAltitude && enqueue(new PilotAction(
            PilotActionKind.SasAscentAltitude, null, null, sasAscentAltitude)))
        {
            input.SasAscentAltitudeRequest = null;
        }
        if (input.SasAimAngleRequest is { } sasAimAngle && enqueue(new PilotAction(
            PilotActionKind.SasAimAngle, null, null, sasAimAngle)))
        {
            input.SasAimAngleRequest = null;
        }

        Part(enqueue, ref input.FireSeparatorInstanceId, PilotActionKind.FireSeparator);
        Part(enqueue, ref input.ActivateLaunchEscapeInstanceId,
            PilotActionKind.LaunchEscape);
        Part(enqueue, ref input.ActivateFlightTerminationInstanceId,
            PilotActionKind.FlightTermination);
        Part(enqueue, ref input.DetonateBombInstanceId, PilotActionKind.DetonateBomb);
        Bool(enqueue, ref input.StageNextSeparator, PilotActionKind.StageNext);
        if (input.ActivateStageIndex is { } stage && enqueue(new PilotAction(
            PilotActionKind.ActivateStage, null, null, stage)))
        {
            input.ActivateStageIndex = null;
        }
        Bool(enqueue, ref input.AdvanceParachutes, PilotActionKind.AdvanceParachutes);
        Bool(enqueue, ref input.DeployParachutes, PilotActionKind.DeployParachutes);
        Bool(enqueue, ref input.CutAllParachutes, PilotActionKind.CutParachutes);
        Part(enqueue, ref input.AdvanceParachuteInstanceId,
            PilotActionKind.AdvanceParachute);
        Part(enqueue, ref input.DeployParachuteInstanceId,
            PilotActionKind.DeployParachute);
        // With no part id, this becomes the all-parachutes kind. Request and part id are cleared
        // together so a later request does not reuse a stale part.
        if (input.ParachuteDeploymentRequest is { } parachuteDeployment && enqueue(new PilotAction(
            input.ParachuteDeploymentPartId is null
            ? PilotActionKind.SetParachutesDeployment
            : PilotActionKind.SetParachuteDeployment,
            input.ParachuteDeploymentPartId,
            null,
            (double)parachuteDeployment)))
        {
            input.ParachuteDeploymentRequest = null;
            input.ParachuteDeploymentPartId = null;
        }
        Part(enqueue, ref input.CutParachuteInstanceId, PilotActionKind.CutParachute);
        Part(enqueue, ref input.JettisonFairingInstanceId, PilotActionKind.JettisonFairing);
        Part(enqueue, ref input.ToggleDeployableInstanceId, PilotActionKind.ToggleDeployable);
        Part(enqueue, ref input.ToggleCabinLightsInstanceId, PilotActionKind.ToggleCabinLights);
        Part(enqueue, ref input.ToggleCargoBayInstanceId, PilotActionKind.ToggleCargoBay);
        Part(enqueue, ref input.ToggleEngineInstanceId, PilotActionKind.ToggleEngine);
        Part(enqueue, ref input.ToggleWheelInstanceId, PilotActionKind.ToggleWheel);
        Part(enqueue, ref input.ToggleControlSurfaceInstanceId,
            PilotActionKind.ToggleControlSurface);
        Part(enqueue, ref input.ToggleGeneratorInstanceId, PilotActionKind.ToggleGenerator);
        Part(enqueue, ref input.ToggleDrillInstanceId, PilotActionKind.ToggleDrill);
        Part(enqueue, ref input.ToggleLaserInstanceId, PilotActionKind.ToggleLaser);
        if (input.CrossfeedPartInstanceId is { } crossfeedPart && enqueue(new PilotAction(
            PilotActionKind.SetCrossfeed, crossfeedPart, null, input.CrossfeedOpen ? 1 : 0)))
        {
            input.CrossfeedPartInstanceId = null;
            input.CrossfeedOpen = false;
        }
        if (input.WinchPartInstanceId is { } winchPart && enqueue(new PilotAction(
            PilotActionKind.Winch, winchPart, null, (double)input.WinchAction)))
        {
            input.WinchPartInstanceId = null;
            // Reset to Hold together with the part id, so the next winch request starts from a
            // neutral action.
            input.WinchAction = WinchCommand.Hold;
        }
        Part(enqueue, ref input.DrainBatteryInstanceId, PilotActionKind.DrainBattery);
        Part(enqueue, ref input.ReactivateBatteryInstanceId, PilotActionKind.ReactivateBattery);
        Part(enqueue, ref input.ToggleGrabberInstanceId, PilotActionKind.ToggleGrabber);
        Part(enqueue, ref input.ToggleJointInstanceId, PilotActionKind.ToggleJoint);
        if (input.JointTargetInstanceId is { } jointTarget && enqueue(new PilotAction(
            PilotActionKind.JointTarget, jointTarget, null, input.JointTargetAngle)))
        {
            input.JointTargetInstanceId = null;
            input.JointTargetAngle = 0;
        }
        if (input.HingeSettingPartInstanceId is { } hingeSetting && enqueue(new PilotAction(
            PilotAction.HingeSettingAction(input.HingeSettingKind), hingeSetting, null,
            input.HingeSettingValue)))
        {
            input.HingeSettingPartInstanceId = null;
            input.HingeSettingKind = default;
            input.HingeSettingValue = 0;
        }
        Part(enqueue, ref input.UndockPortInstanceId, PilotActionKind.Undock);
        if (input.StationCommand is { } station && enqueue(new PilotAction(
            PilotActionKind.Station, null, null, (double)station)))
        {
            input.StationCommand = null;
        }
        // Both ids are required; if either is missing nothing is sent and neither field is
        // cleared.
        if (input.EvaExitPartInstanceId is { } evaPart && input.EvaExitCrewMemberId is { } evaCrew
            && enqueue(new PilotAction(PilotActionKind.ExitEva, evaPart, evaCrew, 0)))
        {
            input.EvaExitPartInstanceId = null;
            input.EvaExitCrewMemberId = null;
        }
        Bool(enqueue, ref input.BoardRequested, PilotActionKind.Board);
        Bool(enqueue, ref input.JumpRequested, PilotActionKind.Jump);
        // The decal id may be null and is sent as it stands.
        if (input.PlantFlagRequested && enqueue(new PilotAction(
            PilotActionKind.PlantFlag, input.PlantFlagDecalId, null, 0)))
        {
            input.PlantFlagRequested = false;
            input.PlantFlagDecalId = null;
        }
        Part(enqueue, ref input.RemoveFlagId, PilotActionKind.RemoveFlag);
        Bool(enqueue, ref input.GrabRockRequested, PilotActionKind.GrabRock);
        Bool(enqueue, ref input.ThrowRockRequested, PilotActionKind.ThrowRock);
        Bool(enqueue, ref input.TakeRockRequested, PilotActionKind.TakeRock);
        if (input.EvaBuildVesselId is { } buildVessel && input.EvaBuildCommand is { } buildCommand
            && enqueue(new PilotAction(PilotActionKind.EvaBuild, buildVessel, buildCommand, 0)))
        {
            input.EvaBuildVesselId = null;
            input.EvaBuildCommand = null;
        }
        if (input.ColonyRefuelVesselId is { } colonyVessel
            && enqueue(new PilotAction(PilotActionKind.ColonyRefuel,
                colonyVessel, input.ColonyRefuelPlayerKey, 0)))
        {
            input.ColonyRefuelVesselId = null;
            input.ColonyRefuelPlayerKey = null;
        }
        Bool(enqueue, ref input.ToggleSidearmRequested, PilotActionKind.ToggleSidearm);
        Bool(enqueue, ref input.ToggleClipRequested, PilotActionKind.ToggleClip);
        // One action per press. For example, with 3 presses and an outbox that accepts 2, presses
        // is left at 1 for the next capture.
        Count(enqueue, ref input.FireSidearmPresses, PilotActionKind.FireSidearm);
        Bool(enqueue, ref input.MirrorVesselRequested, PilotActionKind.MirrorVessel);
        if (input.RenameCrewMemberId is { } renameMember)
        {
            var normalizedName = CrewRoster.NormalizeName(input.RenameCrewName);
            // A name that normalizes to null drops the rename request without sending anything.
            if (normalizedName is null || enqueue(new PilotAction(
                PilotActionKind.RenameCrew, renameMember, normalizedName, 0)))
            {
                input.RenameCrewMemberId = null;
                input.RenameCrewName = null;
            }
        }
        if (input.CrewSidearmDamageMemberId is { } damageMember && enqueue(new PilotAction(
            PilotActionKind.SetCrewSidearmDamage, damageMember, null,
            input.CrewSidearmDamage ? 1 : 0)))
        {
            input.CrewSidearmDamageMemberId = null;
            input.CrewSidearmDamage = false;
        }
        if (input.ProgramSignalName is { } programSignal && enqueue(new PilotAction(
            PilotActionKind.ProgramSignal, programSignal, null, input.ProgramSignalValue)))
        {
            input.ProgramSignalName = null;
            input.ProgramSignalValue = 0;
        }
        if (input.ProgramParameterName is { } programParameter && enqueue(new PilotAction(
            PilotActionKind.SetProgramParameter, programParameter, null, input.ProgramParameterValue)))
        {
            input.ProgramParameterName = null;
            input.ProgramParameterValue = 0;
        }
        if (input.ProgramPauseRequest is { } programPause && enqueue(new PilotAction(
            PilotActionKind.ProgramPause, null, null, programPause ? 1 : 0)))
        {
            input.ProgramPauseRequest = null;
        }
        Bool(enqueue, ref input.ProgramTakeOverRequested, PilotActionKind.ProgramTakeOver);
    }

    /// <summary>Remote fuel control uses one journaled desired-state edge and an
    /// ordinary decision/completion answer; the host's automatic background
    /// search remains intent while its locally selected policy does not.</summary>
    internal void CaptureTransfer(string vesselId, FuelTransfer? selected,
        System.Collections.Generic.IReadOnlyList<FuelTransfer> background)
    {
        // A transfer is desired only when the selection has a destination, is not completed, names
        // both tanks and belongs to vesselId; otherwise desired is null.
        var desired = selected is { HasDest: true, Completed: false, SourceTankInstanceId: { } from,
                DestTankInstanceId: { } dest, VesselId: var vessel } && vessel == vesselId
            ? (from, dest, selected.Kind)
            : ((string, string, TransferResource)?)null;
        // No change, including when both are null, so nothing is sent.
        if (desired == _transfer)
        {
            return;
        }
        PilotAction action;
        if (desired is { } requested)
        {
            action = new PilotAction(PilotActionKind.StartTransfer,
                requested.Item1, requested.Item2, (double)requested.Item3);
            // The transfer is remembered only when accepted, so a refused start is retried on the
            // next call.
            if (Enqueue(in action))
            {
                _transfer = requested;
            }
            return;
        }
        // desired is null here and differs from _transfer, so _transfer holds a value.
        var released = _transfer!.Value;
        // If the background search still runs the same transfer for this vessel, it is forgotten
        // without StopTransfer, so the background transfer keeps running.
        for (var i = 0; i < background.Count; i++)
        {
            if (background[i].VesselId == vesselId
                && background[i].SourceTankInstanceId == released.Item1
                && background[i].DestTankInstanceId == released.Item2
                && background[i].Kind == released.Item3)
            {
                _transfer = null;
                return;
            }
        }
        // Otherwise the released transfer is stopped, and _transfer stays set until the stop is
        // accepted.
        action = new PilotAction(PilotActionKind.StopTransfer, null, null, 0);
        if (Enqueue(in action))
        {
            _transfer = null;
        }
    }

    /// <summary>One stage-control request through the ordinary authored-control
    /// outbox.</summary>
    internal bool EnqueueStageEdit(in StageEdit edit, out ulong id)
    {
        id = 0;
        var queuedId = id;
        // Unlike Enqueue, this path does no IsValid check and never raises ActionRefused; the
        // outbox result decides alone.
        var queued = Commands.TryEnqueue(
            _tick, _sequence, _topology, PilotAction.ForStageEdit(edit), out queuedId);
        id = queuedId;
        if (queued)
        {
            ActionQueued?.Invoke(_tick, id, PilotAction.ForStageEdit(edit));
        }
        return queued;
    }

    private bool Enqueue(in PilotAction action)
    {
        // Invalid actions are reported and return true, so callers clear the edge instead of
        // retrying it every capture.
        if (!action.IsValid)
        {
            ActionRefused?.Invoke(action);
            return true; // nothing to retry, never queued
        }
        ulong id = 0;
        // All actions from one Capture share the same tick, sequence and topology stamp.
        var enqueued = Commands.TryEnqueue(_tick, _sequence, _topology, in action, out id);
        if (enqueued)
        {
            ActionQueued?.Invoke(_tick, id, action);
        }
        return enqueued;
    }

    private void CaptureGravityAssist(PilotNavigationState navigation)
    {
        var desired = default(PilotActionKind?);
        // Clear is sent only on the transition into no stage (inactive), not on every capture while
        // the stage stays inactive.
        if (navigation.GravityAssistStage == null
            && navigation.GravityAssistStage != _gravityAssistStage)
        {
            desired = PilotActionKind.DismissGravityAssist;
        }
        else if (navigation.GravityAssistSearchGeneration != _gravityAssistGeneration)
        {
            // After a generation change, Searching or AwaitingStableOrbit becomes a begin; any
            // other status becomes a cancel.
            desired = navigation.GravityAssistSearchStatus is GravityAssistSearchStatus.Searching
                or GravityAssistSearchStatus.AwaitingStableOrbit
                ? PilotActionKind.BeginGravityAssistSearch
                : PilotActionKind.CancelGravityAssistSearch;
        }
        // A local selection starts the stage (AwaitingEncounter).
        else if (navigation.GravityAssistStage != null && _gravityAssistStage == null)
        {
            desired = PilotActionKind.SelectGravityAssist;
        }
        // On a refused enqueue the old state is kept, so the same comparison picks the action
        // again on the next capture.
        if (desired is { } kind && !Enqueue(new PilotAction(kind, null, null, 0)))
        {
            return;
        }
        // Reached when the action is accepted or none was needed; either way the current state
        // becomes the new baseline.
        _gravityAssistGeneration = navigation.GravityAssistSearchGeneration;
        _gravityAssistStage = navigation.GravityAssistStage;
        _gravityAssistStatus = navigation.GravityAssistSearchStatus;
    }

    private static void Bool(System.Func<PilotAction, bool> enqueue, ref bool edge,
        PilotActionKind kind)
    {
        if (edge && enqueue(new PilotAction(kind, null, null, 0)))
        {
            edge = false;
        }
    }

    /// <summary>
    /// Stops at the first refused enqueue, so the presses not yet sent carry over to the next
    /// capture.
    /// </summary>
    private static void Count(System.Func<PilotAction, bool> enqueue, ref int presses,
        PilotActionKind kind)
    {
        while (presses > 0 && enqueue(new PilotAction(kind, null, null, 0)))
        {
            presses--;
        }
    }

    private static void Part(System.Func<PilotAction, bool> enqueue, ref string? edge,
        PilotActionKind kind)
    {
        if (edge is not null && enqueue(new PilotAction(kind, edge, null, 0)))
        {
            edge = null;
        }
    }
}
