using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Scripting;

/// <summary>The editor's typed value choices for action bodies (DESIGN.md §10.3, §10.4).</summary>
public static class ProgramActionTypes
{
    /// <summary>The value type an action's body must resolve to. Null for pure
    /// intent-toggle actions (engine, RCS, SAS modes, stage, hold/release pitch),
    /// which the editor renders with no value input at all.</summary>
    public static ProgramType? ValueType(ActionKind action) => action switch
    {
        ActionKind.SetThrottle => ProgramType.Number(ProgramUnit.Fraction),
        ActionKind.HoldPitch or ActionKind.HoldPitchFromPrograde
            => ProgramType.Number(ProgramUnit.Radians),
        ActionKind.SetWarpIndex or ActionKind.StageRow => ProgramType.Number(ProgramUnit.Scalar),
        ActionKind.MoveJoint => ProgramType.Number(ProgramUnit.Radians),
        ActionKind.SetGimbalCentre => ProgramType.Number(ProgramUnit.Radians),
        ActionKind.SetPistonLength => ProgramType.Number(ProgramUnit.Metres),
        ActionKind.SetSasAscentAltitude => ProgramType.Number(ProgramUnit.Metres),
        ActionKind.SetHingeTurnsTo or ActionKind.SetHingeCwLimit
            or ActionKind.SetHingeCcwLimit => ProgramType.Number(ProgramUnit.Radians),
        ActionKind.SetHingeTurnSpeed or ActionKind.SetHingeReturnSpeed
            => ProgramType.Number(ProgramUnit.RadiansPerSecond),
        ActionKind.SetWheelDrive or ActionKind.SetRcsForward or ActionKind.SetRcsRight
            or ActionKind.SetRotation or ActionKind.SetRcsYaw => ProgramType.Number(ProgramUnit.Scalar),
        _ => null
    };

    /// <summary>Actions that retask a part whose state persists afterwards, so "Wait"
    /// can mean "until it has finished" (DESIGN.md §10.1) rather than stalling for a
    /// single tick. Every other action is instantaneous.</summary>
    public static bool CanWaitForCompletion(ActionKind action)
        => action is ActionKind.StageNext
        or ActionKind.CloseCrossfeed
        or ActionKind.LightsOff
        or ActionKind.IsolateBattery
        or ActionKind.ReconnectBattery
        or ActionKind.MoveJoint
        or ActionKind.SetHingeReturnSpeed
        or ActionKind.StopTransmitting;

    /// <summary>The tunable a hinge-settings action names (DESIGN.md §10.14).</summary>
    public static HingeSetting HingeSettingOf(ActionKind action) => action switch
    {
        ActionKind.SetHingeTurnsTo => HingeSetting.TurnsTo,
        ActionKind.SetHingeCwLimit => HingeSetting.CwLimit,
        ActionKind.SetHingeCcwLimit => HingeSetting.CcwLimit,
        ActionKind.SetHingeTurnSpeed => HingeSetting.TurnSpeed,
        ActionKind.SetHingeReturnSpeed => HingeSetting.ReturnSpeed,
        _ => HingeSetting.None
    };

    /// <summary>True for the control levers the runner latches and holds, each value
    /// clamped to -1..1 and applied again every tick.</summary>
    public static bool IsLatchedAxis(ActionKind action)
        => action is ActionKind.SetWheelDrive or ActionKind.SetRcsForward
            or ActionKind.SetRcsRight or ActionKind.SetRotation or ActionKind.SetRcsYaw;
}
