/*
 * Routes a vessel's control input into its flight automation. CapturePlayerControls turns staging
 * and abort inputs into edge flags, which DeliverPlayerControls forwards to the automation. Apply
 * handles the reboot signal, player signals and parameter changes, then calls ApplyHalt to apply
 * pause and take-over requests.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

public static class ProgramInputEdges
{
    public static PlayerControlEdges CapturePlayerControls(Vessel vessel, IFlightAutomation? automation, ControlInput input)
    {
        // No edges are reported for remote or pinned vessels, for finished automation, for
        // automation holding player control, or when the same input requests a take-over.
        if (vessel.Remote || vessel.Pinned || automation == null || automation.Completed ||
            automation.LocksPlayerControl || input.ProgramTakeOverRequested)
            return PlayerControlEdges.None;
        // A pilot automation bound to another vessel's id sees none of this vessel's controls; one
        // with no vessel id passes.
        if (automation is IPilotFlightAutomation { VesselId: { } ownerId } && ownerId != vessel.Id) return PlayerControlEdges.None;
        var edges = PlayerControlEdges.None;
        // Any of the three staging inputs produces a single Stage edge.
        if (input.StageNextSeparator ||
            input.ActivateStageIndex.HasValue ||
            input.FireSeparatorInstanceId != null)
            edges |= PlayerControlEdges.Stage;
        if (input.ActivateLaunchEscapeInstanceId != null) edges |= PlayerControlEdges.Abort;
        return edges;
    }

    public static void DeliverPlayerControls(IFlightAutomation? automation, PlayerControlEdges edges)
    {
        if (automation != null && !automation.Completed && edges != PlayerControlEdges.None)
            automation.ObservePlayerControls(edges);
    }

    public static void Apply(Vessel vessel, IFlightAutomation? automation, ControlInput input)
    {
        if (vessel.Remote || automation == null)
            return;

        // The reboot signal is consumed here, with its name and value cleared, whatever the
        // automation type. It is handled before the Completed check, so a finished flight program
        // can restart; other automation types ignore it.
        if (input.ProgramSignalName == "rf:reboot")
        {
            input.ProgramSignalName = null;
            input.ProgramSignalValue = 0;
            if (automation is FlightProgramRunner flightProgram)
            {
                flightProgram.Reboot();
                vessel.FlightProgramArmed = true;
            }
            return;
        }
        if (automation.Completed) return;

        if (input.ProgramSignalName is { } programSignal)
            automation.ReceivePlayerSignal(programSignal, input.ProgramSignalValue);
        if (input.ProgramParameterName is { } programParameter)
            automation.AdjustParameter(programParameter, input.ProgramParameterValue);
        ApplyHalt(vessel, automation, input);
    }

    /// <summary>Applies requested pause and Take Control changes to the running program.</summary>
    public static void ApplyHalt(Vessel vessel, IFlightAutomation? automation, ControlInput input)
    {
        if (vessel.Remote || automation == null || automation.Completed) return;
        // Only the two runner types react; any other automation ignores pause and take-over.
        if (input.ProgramPauseRequest is { } paused)
        {
            switch (automation)
            {
                case FlightProgramRunner flight:
                    flight.Paused = paused;
                    // Arming follows the pause: pausing disarms the flight program and resuming
                    // arms it.
                    vessel.FlightProgramArmed = !paused;
                    break;
                case ProgramRunner basic:
                    basic.Paused = paused;
                    break;
            }
        }
        // Take-over runs after pause, so an input carrying both leaves a flight program disarmed.
        if (input.ProgramTakeOverRequested)
        {
            switch (automation)
            {
                case FlightProgramRunner flight:
                    flight.TakeOver(input);
                    vessel.FlightProgramArmed = false;
                    break;
                case ProgramRunner basic:
                    basic.TakeOver(input);
                    break;
            }
        }
    }
}
