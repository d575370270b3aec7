using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// The pilot's controls for one sim step: held axes (kept until changed), the axes SAS writes
/// each substep, and one-shot edges (a button or key press, cleared by <see cref="ClearEdges"/>).
/// </summary>
public sealed class ControlInput
{
    // Held pilot axes, each in [-1, 1].
    public double Rotation, JointRotation, WheelDrive, RcsTranslateX, RcsTranslateY, RcsYaw;
    /// <summary>Camera rotation the RCS translation axes are given in (held, set each frame).</summary>
    public double RcsScreenRotation;
    // Axes written by SAS each substep.
    public double SasRotation, SasRcsYaw;
    /// <summary>
    /// Null means SAS sets no rate target this substep.
    /// </summary>
    public double? SasTargetAngularVelocity;

    // One-shot edges.
    public double ThrottleDelta;
    public double? ThrottleAbsolute;
    public bool EngineToggle, EngineForceOff, RcsToggle, SasToggle;
    public SasHoldMode? SasModeRequest;
    public double? SasAngleOffsetRequest, SasCalibrationRequest, SasAscentAltitudeRequest, SasAimAngleRequest;
    /// <summary>
    /// Per-part requests carry the part's instance id; null means none is pending.
    /// </summary>
    public string? FireSeparatorInstanceId, ActivateLaunchEscapeInstanceId, ActivateFlightTerminationInstanceId, DetonateBombInstanceId;
    public bool StageNextSeparator;
    public int? ActivateStageIndex;
    public bool AdvanceParachutes, DeployParachutes, CutAllParachutes;
    public ParachuteDeployment? ParachuteDeploymentRequest;
    public string? ParachuteDeploymentPartId, AdvanceParachuteInstanceId, DeployParachuteInstanceId, CutParachuteInstanceId;
    public string? JettisonFairingInstanceId, ToggleDeployableInstanceId, ToggleCabinLightsInstanceId, ToggleCargoBayInstanceId,
        ToggleEngineInstanceId, ToggleWheelInstanceId, ToggleControlSurfaceInstanceId, ToggleDrillInstanceId, ToggleLaserInstanceId,
        ToggleGeneratorInstanceId, ToggleGrabberInstanceId, ToggleJointInstanceId, DrainBatteryInstanceId, ReactivateBatteryInstanceId;
    public string? CrossfeedPartInstanceId;
    /// <summary>
    /// Read only with CrossfeedPartInstanceId. The edge tests check the id alone, so this flag
    /// alone is no edge.
    /// </summary>
    public bool CrossfeedOpen;
    public string? WinchPartInstanceId;
    /// <summary>
    /// Read with WinchPartInstanceId; the id alone marks the edge.
    /// </summary>
    public WinchCommand WinchAction;
    public string? JointTargetInstanceId;
    public double JointTargetAngle;
    public string? HingeSettingPartInstanceId;
    public HingeSetting HingeSettingKind;
    public double HingeSettingValue;
    public string? UndockPortInstanceId;
    public StationCommand? StationCommand;
    /// <summary>
    /// Only the part id counts as an edge; the crew id rides along with it.
    /// </summary>
    public string? EvaExitPartInstanceId, EvaExitCrewMemberId;
    public bool BoardRequested, BoardAsPassenger, JumpRequested, PlantFlagRequested;
    public string? PlantFlagDecalId, RemoveFlagId;
    public bool GrabRockRequested, ThrowRockRequested, TakeRockRequested;
    /// <summary>
    /// The edge tests check EvaBuildCommand and ColonyRefuelVesselId; the vessel id and player key
    /// travel with them.
    /// </summary>
    public string? EvaBuildVesselId, EvaBuildCommand, ColonyRefuelVesselId, ColonyRefuelPlayerKey;
    public bool ToggleSidearmRequested, ToggleClipRequested, MirrorVesselRequested;
    /// <summary>
    /// A count, not a flag, so several presses in one step are all kept.
    /// </summary>
    public int FireSidearmPresses;
    public string? RenameCrewMemberId, RenameCrewName, CrewSidearmDamageMemberId;
    public bool CrewSidearmDamage;
    public string? ProgramSignalName, ProgramParameterName;
    public double ProgramSignalValue, ProgramParameterValue;
    public bool? ProgramPauseRequest;
    public bool ProgramTakeOverRequested;

    /// <summary>Rotation the craft gets: the pilot's, or SAS's while the pilot lets go (SAS clears its axes while the pilot steers).</summary>
    public double EffectiveRotation => Math.Clamp(Rotation + SasRotation, -1.0, 1.0);

    /// <summary>RCS yaw the craft gets, pilot plus SAS, as <see cref="EffectiveRotation"/>.</summary>
    public double EffectiveRcsYaw => Math.Clamp(RcsYaw + SasRcsYaw, -1.0, 1.0);

    /// <summary>A throttle change is waiting.</summary>
    public bool HasThrottleEdge => ThrottleDelta != 0 || ThrottleAbsolute != null;

    /// <summary>An edge that needs physical controls (engines, RCS, SAS, staging, separation, crossfeed).</summary>
    public bool HasPhysicalControlEdge =>
        EngineToggle || EngineForceOff || RcsToggle || SasToggle || SasModeRequest != null || SasAngleOffsetRequest != null
        || SasCalibrationRequest != null || SasAscentAltitudeRequest != null || SasAimAngleRequest != null
        || FireSeparatorInstanceId != null || ActivateLaunchEscapeInstanceId != null || StageNextSeparator
        || ActivateStageIndex != null || CrossfeedPartInstanceId != null || ToggleEngineInstanceId != null
        || ToggleDrillInstanceId != null || StationCommand != null;

    /// <summary>An edge that acts on the craft or the world even without physical controls.</summary>
    public bool HasWorldEdge =>
        ActivateFlightTerminationInstanceId != null || DetonateBombInstanceId != null || AdvanceParachutes || DeployParachutes
        || CutAllParachutes || ParachuteDeploymentRequest != null || AdvanceParachuteInstanceId != null
        || DeployParachuteInstanceId != null || CutParachuteInstanceId != null || JettisonFairingInstanceId != null
        || ToggleDeployableInstanceId != null || ToggleCabinLightsInstanceId != null || ToggleCargoBayInstanceId != null
        || ToggleWheelInstanceId != null || ToggleControlSurfaceInstanceId != null || ToggleLaserInstanceId != null
        || ToggleGeneratorInstanceId != null || ToggleGrabberInstanceId != null || ToggleJointInstanceId != null
        || DrainBatteryInstanceId != null || ReactivateBatteryInstanceId != null || WinchPartInstanceId != null
        || JointTargetInstanceId != null || HingeSettingPartInstanceId != null || UndockPortInstanceId != null
        || EvaExitPartInstanceId != null || BoardRequested || JumpRequested || PlantFlagRequested || RemoveFlagId != null
        || GrabRockRequested || ThrowRockRequested || TakeRockRequested || EvaBuildCommand != null
        || ColonyRefuelVesselId != null || ToggleSidearmRequested || ToggleClipRequested || FireSidearmPresses != 0
        || MirrorVesselRequested;

    /// <summary>An edge that only changes records: crew names, sidearm damage, flight-program signals.</summary>
    public bool HasBookkeepingEdge =>
        RenameCrewMemberId != null || CrewSidearmDamageMemberId != null || ProgramSignalName != null
        || ProgramParameterName != null || ProgramPauseRequest != null || ProgramTakeOverRequested;

    /// <summary>An edge that commands the vessel itself (throttle, controls or parts), not just records.</summary>
    public bool HasVesselCommand => HasThrottleEdge || HasPhysicalControlEdge || HasWorldEdge;

    /// <summary>Any edge at all is waiting, throttle included.</summary>
    public bool HasPendingEdge => HasThrottleEdge || HasPhysicalControlEdge || HasWorldEdge || HasBookkeepingEdge;

    /// <summary>
    /// The engine master key: toggles the engines, and an ignition (engines off) also sets the
    /// throttle, full when <paramref name="ignitionFullThrottle"/>, else kept where it is, unless a
    /// throttle is already requested.
    /// </summary>
    public void PressEngineToggle(VesselState state, bool ignitionFullThrottle)
    {
        EngineToggle = true;
        // Only an ignition (engines off) sets a throttle. ??= keeps a throttle already requested
        // this step.
        if (!state.EngineOn) ThrottleAbsolute ??= ignitionFullThrottle ? 1.0 : state.Throttle;
    }

    /// <summary>Drops every one-shot edge; held and SAS axes stay.</summary>
    public void ClearEdges()
    {
        // Starting from a fresh instance clears every edge field, new ones included, with no edit
        // here; only the fields named are kept.
        var kept = new ControlInput
        {
            Rotation = Rotation, JointRotation = JointRotation, WheelDrive = WheelDrive, RcsTranslateX = RcsTranslateX,
            RcsTranslateY = RcsTranslateY, RcsYaw = RcsYaw, RcsScreenRotation = RcsScreenRotation,
            SasRotation = SasRotation, SasRcsYaw = SasRcsYaw, SasTargetAngularVelocity = SasTargetAngularVelocity,
        };
        // Relies on CopyTo listing every field.
        kept.CopyTo(this);
    }

    /// <summary>Zeroes the pilot's held axes.</summary>
    public void ClearPilotAxes() => Rotation = JointRotation = WheelDrive = RcsTranslateX = RcsTranslateY = RcsYaw = 0;

    /// <summary>Clears what SAS wrote for the last substep.</summary>
    public void ClearSasAxes()
    {
        SasRotation = SasRcsYaw = 0;
        // The pilot's axes and RcsScreenRotation stay.
        SasTargetAngularVelocity = null;
    }

    /// <summary>An independent copy.</summary>
    public ControlInput Snapshot() => (ControlInput)MemberwiseClone();

    /// <summary>Overwrites every field of <paramref name="target"/> with this input's.</summary>
    public void CopyTo(ControlInput target)
    {
        // Every field must appear here; a field left out would be neither copied nor cleared by
        // ClearEdges.
        target.Rotation = Rotation; target.JointRotation = JointRotation; target.WheelDrive = WheelDrive;
        target.RcsTranslateX = RcsTranslateX; target.RcsTranslateY = RcsTranslateY; target.RcsYaw = RcsYaw;
        target.RcsScreenRotation = RcsScreenRotation; target.SasRotation = SasRotation; target.SasRcsYaw = SasRcsYaw;
        target.SasTargetAngularVelocity = SasTargetAngularVelocity; target.ThrottleDelta = ThrottleDelta;
        target.ThrottleAbsolute = ThrottleAbsolute; target.EngineToggle = EngineToggle; target.EngineForceOff = EngineForceOff;
        target.RcsToggle = RcsToggle; target.SasToggle = SasToggle; target.SasModeRequest = SasModeRequest;
        target.SasAngleOffsetRequest = SasAngleOffsetRequest; target.SasCalibrationRequest = SasCalibrationRequest;
        target.SasAscentAltitudeRequest = SasAscentAltitudeRequest; target.SasAimAngleRequest = SasAimAngleRequest;
        target.FireSeparatorInstanceId = FireSeparatorInstanceId; target.ActivateLaunchEscapeInstanceId = ActivateLaunchEscapeInstanceId;
        target.ActivateFlightTerminationInstanceId = ActivateFlightTerminationInstanceId; target.DetonateBombInstanceId = DetonateBombInstanceId;
        target.StageNextSeparator = StageNextSeparator; target.ActivateStageIndex = ActivateStageIndex;
        target.AdvanceParachutes = AdvanceParachutes; target.DeployParachutes = DeployParachutes; target.CutAllParachutes = CutAllParachutes;
        target.ParachuteDeploymentRequest = ParachuteDeploymentRequest; target.ParachuteDeploymentPartId = ParachuteDeploymentPartId;
        target.AdvanceParachuteInstanceId = AdvanceParachuteInstanceId; target.DeployParachuteInstanceId = DeployParachuteInstanceId;
        target.CutParachuteInstanceId = CutParachuteInstanceId; target.JettisonFairingInstanceId = JettisonFairingInstanceId;
        target.ToggleDeployableInstanceId = ToggleDeployableInstanceId; target.ToggleCabinLightsInstanceId = ToggleCabinLightsInstanceId;
        target.ToggleCargoBayInstanceId = ToggleCargoBayInstanceId; target.ToggleEngineInstanceId = ToggleEngineInstanceId;
        target.ToggleWheelInstanceId = ToggleWheelInstanceId; target.ToggleControlSurfaceInstanceId = ToggleControlSurfaceInstanceId;
        target.ToggleDrillInstanceId = ToggleDrillInstanceId; target.ToggleLaserInstanceId = ToggleLaserInstanceId;
        target.ToggleGeneratorInstanceId = ToggleGeneratorInstanceId; target.ToggleGrabberInstanceId = ToggleGrabberInstanceId;
        target.ToggleJointInstanceId = ToggleJointInstanceId; target.DrainBatteryInstanceId = DrainBatteryInstanceId;
        target.ReactivateBatteryInstanceId = ReactivateBatteryInstanceId; target.CrossfeedPartInstanceId = CrossfeedPartInstanceId;
        target.CrossfeedOpen = CrossfeedOpen; target.WinchPartInstanceId = WinchPartInstanceId; target.WinchAction = WinchAction;
        target.JointTargetInstanceId = JointTargetInstanceId; target.JointTargetAngle = JointTargetAngle;
        target.HingeSettingPartInstanceId = HingeSettingPartInstanceId; target.HingeSettingKind = HingeSettingKind;
        target.HingeSettingValue = HingeSettingValue; target.UndockPortInstanceId = UndockPortInstanceId;
        target.StationCommand = StationCommand; target.EvaExitPartInstanceId = EvaExitPartInstanceId;
        target.EvaExitCrewMemberId = EvaExitCrewMemberId; target.BoardRequested = BoardRequested;
        target.BoardAsPassenger = BoardAsPassenger; target.JumpRequested = JumpRequested; target.PlantFlagRequested = PlantFlagRequested;
        target.PlantFlagDecalId = PlantFlagDecalId; target.RemoveFlagId = RemoveFlagId; target.GrabRockRequested = GrabRockRequested;
        target.ThrowRockRequested = ThrowRockRequested; target.TakeRockRequested = TakeRockRequested;
        target.EvaBuildVesselId = EvaBuildVesselId; target.EvaBuildCommand = EvaBuildCommand;
        target.ColonyRefuelVesselId = ColonyRefuelVesselId; target.ColonyRefuelPlayerKey = ColonyRefuelPlayerKey;
        target.ToggleSidearmRequested = ToggleSidearmRequested; target.ToggleClipRequested = ToggleClipRequested;
        target.MirrorVesselRequested = MirrorVesselRequested; target.FireSidearmPresses = FireSidearmPresses;
        target.RenameCrewMemberId = RenameCrewMemberId; target.RenameCrewName = RenameCrewName;
        target.CrewSidearmDamageMemberId = CrewSidearmDamageMemberId; target.CrewSidearmDamage = CrewSidearmDamage;
        target.ProgramSignalName = ProgramSignalName; target.ProgramParameterName = ProgramParameterName;
        target.ProgramSignalValue = ProgramSignalValue; target.ProgramParameterValue = ProgramParameterValue;
        target.ProgramPauseRequest = ProgramPauseRequest; target.ProgramTakeOverRequested = ProgramTakeOverRequested;
    }
}
