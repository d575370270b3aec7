using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// Wires an attitude dial to the vessel's SAS hold modes: clicking a dot commands
/// that mode, and clicking outside the dial cancels tracking.
/// </summary>
public static class SasDialInput
{
    /// <summary>
    /// The getters run on each click or query, not at bind time, so a replaced simulator or vessel
    /// is picked up.
    /// </summary>
    public static void Bind(AttitudeDial dial, System.Func<Simulator?> sim, System.Func<Vessel?> activeVessel,
        System.Func<bool> locked, System.Action<SasHoldMode>? request = null)
    {
        dial.DotClicked = mode =>
        {
            if (request == null) Request(sim(), activeVessel(), locked(), mode);
            else
            {
                // Same guard as Request, so a custom callback never fires without a simulator or
                // vessel, or while locked. The click sound plays only after it passes.
                if (sim() == null || activeVessel() == null || locked()) return;
                UiAudio.Instance?.PlayClick();
                request(mode);
            }
        };
        dial.OutsideClicked = () => CancelTracking(sim(), activeVessel(), locked());
        // Null when there is no simulator.
        dial.TargetDirectionGetter = () => sim() is { } s ? NavTargetDirection.Of(s.State) : null;
        // The target pair is shown only while the next planned move is the circularize burn.
        dial.ShowTargetPairGetter = () => sim()?.State.ManeuverPlan?.NextMove == ManeuverPhase.EstablishOrbit;
        dial.AscentDirectionGetter = () => sim()?.State.AscentHoldDirection;
    }

    /// <summary>Request a hold mode from the flight controls, with a click sound.</summary>
    public static void Request(Simulator? sim, Vessel? vessel, bool locked, SasHoldMode mode)
    {
        if (sim == null || vessel == null || locked) return;
        UiAudio.Instance?.PlayClick();
        sim.Input.SasModeRequest = mode;
    }

    /// <summary>
    /// Cancel tracking: when SAS is on but not on stability hold, command stability
    /// hold. SAS itself stays on. With SAS off or already on stability hold nothing
    /// happens and no sound plays.
    /// </summary>
    public static void CancelTracking(Simulator? sim, Vessel? vessel, bool locked)
    {
        if (sim == null || vessel == null || locked) return;
        var state = vessel.State;
        // SAS stays on. Only a tracking mode falls back to stability hold.
        if (!state.SasEnabled || state.SasMode == SasHoldMode.Hold) return;
        UiAudio.Instance?.PlayClick();
        sim.Input.SasModeRequest = SasHoldMode.Hold;
    }
}
