/*
 * Decides which part actions a program may issue against a given part. For derives the offered
 * actions from the part definition's features and category and, for fairings, from how the placed
 * part is configured. Supports answers a single kind by searching that list, with program handoff
 * actions allowed on any part. AlwaysTargetsPart is a separate fixed set of kinds that need a part
 * target.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Scripting;

public static class ProgramPartCommands
{
    /// <summary>
    /// This is a fixed membership test that needs no part. StopFuelTransfer and the parachute kinds
    /// that For can offer are not in the set, while ArmProgramHandoff and CancelProgramHandoff are
    /// in it although For never lists them.
    /// </summary>
    public static bool AlwaysTargetsPart(ActionKind kind) => kind is
        ActionKind.FireSeparator or ActionKind.JettisonFairing or ActionKind.OpenCargoBay or
        ActionKind.CloseCargoBay or ActionKind.DeployPart or ActionKind.RetractPart or ActionKind.EnableEngine or
        ActionKind.DisableEngine or ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff or
        ActionKind.MoveJoint or ActionKind.StopJoint or ActionKind.GrabWithGrabber or ActionKind.ReleaseGrabber or
        ActionKind.Undock or ActionKind.LaserOn or ActionKind.LaserOff or ActionKind.DrillOn or ActionKind.DrillOff or
        ActionKind.EnableWheel or ActionKind.DisableWheel or ActionKind.LightsOn or ActionKind.LightsOff or
        ActionKind.WinchReelIn or ActionKind.WinchPayOut or ActionKind.WinchHold or ActionKind.WinchDetach or
        ActionKind.IsolateBattery or ActionKind.ReconnectBattery or ActionKind.FireLaunchEscape or
        ActionKind.TerminateFlight or ActionKind.ExtendPiston or ActionKind.RetractPiston or
        ActionKind.SetPistonLength or ActionKind.StopPiston or ActionKind.SetGimbalCentre or
        ActionKind.EnableControlSurface or ActionKind.DisableControlSurface or ActionKind.DetonateBomb or
        ActionKind.StartFuelTransfer or ActionKind.OpenCrossfeed or ActionKind.CloseCrossfeed or
        ActionKind.SetHingeTurnsTo or ActionKind.SetHingeCwLimit or ActionKind.SetHingeCcwLimit or
        ActionKind.SetHingeTurnSpeed or ActionKind.SetHingeReturnSpeed;

    /// <summary>
    /// Each feature is checked in turn, so a part with several features collects all their actions
    /// in this order. E.g. a propulsion part with a tank, a toggleable gimbal and no other listed
    /// feature yields StartFuelTransfer, StopFuelTransfer, EnableEngine, DisableEngine and
    /// SetGimbalCentre.
    /// </summary>
    public static IReadOnlyList<ActionKind> For(PartDef def, GridPart? placed = null)
    {
        var actions = new List<ActionKind>();
        if (def.Tank is not null) { actions.Add(ActionKind.StartFuelTransfer); actions.Add(ActionKind.StopFuelTransfer); }
        // Only revolute joints get the joint and hinge actions; other joint kinds add nothing
        // here.
        if (def.Category == PartCategory.Joint && def.JointKind == JointKind.Revolute)
        {
            actions.Add(ActionKind.MoveJoint);
            actions.Add(ActionKind.StopJoint);
            actions.Add(ActionKind.SetHingeTurnsTo);
            actions.Add(ActionKind.SetHingeCwLimit);
            actions.Add(ActionKind.SetHingeCcwLimit);
            actions.Add(ActionKind.SetHingeTurnSpeed);
            actions.Add(ActionKind.SetHingeReturnSpeed);
        }
        if (def.Piston is not null)
        {
            actions.Add(ActionKind.ExtendPiston);
            actions.Add(ActionKind.RetractPiston);
            actions.Add(ActionKind.SetPistonLength);
            actions.Add(ActionKind.StopPiston);
        }
        if (def.Deploy is { HasMotion: true })
        {
            actions.Add(ActionKind.DeployPart);
            actions.Add(ActionKind.RetractPart);
        }
        if (def.Category == PartCategory.Propulsion)
        {
            actions.Add(ActionKind.EnableEngine);
            actions.Add(ActionKind.DisableEngine);
            if (EngineGimbal.SupportsToggle(def)) actions.Add(ActionKind.SetGimbalCentre);
        }
        if (def.Category == PartCategory.Wheel)
        {
            actions.Add(ActionKind.EnableWheel);
            actions.Add(ActionKind.DisableWheel);
        }
        if (def.Category == PartCategory.Grabber)
        {
            actions.Add(ActionKind.GrabWithGrabber);
            actions.Add(ActionKind.ReleaseGrabber);
        }
        if (def.Drill is not null) { actions.Add(ActionKind.DrillOn); actions.Add(ActionKind.DrillOff); }
        if (def.Laser is not null) { actions.Add(ActionKind.LaserOn); actions.Add(ActionKind.LaserOff); }
        if (def.Winch is not null)
        {
            actions.Add(ActionKind.WinchReelIn);
            actions.Add(ActionKind.WinchPayOut);
            actions.Add(ActionKind.WinchHold);
            actions.Add(ActionKind.WinchDetach);
        }
        if (def.Category == PartCategory.Recovery)
        {
            actions.Add(ActionKind.DeployParachutes);
            actions.Add(ActionKind.DeployParachutesReefed);
            actions.Add(ActionKind.DeployParachutesFull);
            actions.Add(ActionKind.CutParachutes);
        }
        if (def.Category == PartCategory.Fairing)
        {
            // With no placed part, both fairing modes are offered. A placed fairing offers only
            // the cargo bay pair or only jettison, depending on FairingIsCargoBay.
            if (placed is null || placed.FairingIsCargoBay)
            {
                actions.Add(ActionKind.OpenCargoBay);
                actions.Add(ActionKind.CloseCargoBay);
            }
            if (placed is null || !placed.FairingIsCargoBay) actions.Add(ActionKind.JettisonFairing);
        }
        if (def.ActsAsSeparator) actions.Add(ActionKind.FireSeparator);
        if (def.Category == PartCategory.Docking) actions.Add(ActionKind.Undock);
        if (CrossfeedValve.Supports(def))
        {
            actions.Add(ActionKind.OpenCrossfeed);
            actions.Add(ActionKind.CloseCrossfeed);
        }
        if (def.TextureLitRef is not null) { actions.Add(ActionKind.LightsOn); actions.Add(ActionKind.LightsOff); }
        if (def.MaxChargeKwh > 0)
        {
            actions.Add(ActionKind.IsolateBattery);
            actions.Add(ActionKind.ReconnectBattery);
            // A part with charge gets the fuel transfer pair only when it has no tank, because the
            // tank check above already added them; without this guard the list would hold them
            // twice.
            if (def.Tank is null)
            {
                actions.Add(ActionKind.StartFuelTransfer);
                actions.Add(ActionKind.StopFuelTransfer);
            }
        }
        if (def.WingControlDeflectionRad > 0)
        {
            actions.Add(ActionKind.EnableControlSurface);
            actions.Add(ActionKind.DisableControlSurface);
        }
        if (def.Bomb is not null) actions.Add(ActionKind.DetonateBomb);
        if (def.LaunchEscape is not null) actions.Add(ActionKind.FireLaunchEscape);
        if (def.FlightTermination is not null) actions.Add(ActionKind.TerminateFlight);
        return actions;
    }

    public static bool Supports(
        PartDef def,
        ActionKind kind,
        GridPart? placed = null)
    {
        // Handoff actions are accepted before For is consulted, so they hold for any part. Every
        // other kind is accepted only if For lists it for this definition and placement, and the
        // list is rebuilt on each call.
        if (kind is ActionKind.ArmProgramHandoff or ActionKind.CancelProgramHandoff) return true;
        var actions = For(def, placed);
        for (var index = 0; index < actions.Count; index++)
            if (actions[index] == kind) return true;
        return false;
    }
}
