using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using System.Collections.Generic;

namespace GarleZa.UI;

/// <summary>
/// The playing game's corner toast stack for a vessel whose control link has just dropped. It runs its own
/// <see cref="AlertStack"/> instance; ids carry the <c>signal-lost:</c> prefix so they can't collide with other alerts.
/// One 5-second toast per loss, never a persistent standing footprint.
/// </summary>
public partial class SignalLostOverlay : Control
{
    public WorldState World;
    public AlertStack Stack;

    // reads only the sim events raised since the previous frame
    readonly SimEventCursor _eventCursor = new();

    /// <summary>How long a single signal loss toast stays on screen.</summary>
    const float ChipLifetimeSeconds = 5f;

    const string ChipIdPrefix = "signal-lost:";

    public override void _Ready()
    {
        AddToGroup("responsive_ui");
        AppTheme.ApplyTo(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks pass through this full-rect layer to the game beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        // Always, so losses still raise a toast while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public void RefreshResponsiveLayout() => AppTheme.ApplyTo(this);

    public override void _Process(double delta)
    {
        if (World == null || Stack == null) return;

        for (int i = _eventCursor.ReadFrom(World); i < World.SimEvents.Count; i++)
        {
            if (World.SimEvents[i] is not VesselSignalLostEvent lost) continue;
            if (lost.WasActive) continue;

            string text = Loc.F("{0} signal lost: ", lost.VesselId) + SignalLossText.Describe(lost.Cause);
            // The id is built from the vessel id, so all toasts for one vessel share a single id
            // in the stack.
            Stack.Push(ChipIdPrefix + lost.VesselId, text, AppTheme.DangerBright, ChipLifetimeSeconds);
        }
    }
}
