/*
 * Hosts the flight controls as a Godot Control by creating a FlightControlsController in its
 * constructor and forwarding the engine's ready, per-frame process and exit-tree callbacks, plus
 * on-demand layout refreshes, to it. The static members expose the controller's static layout
 * measurements (insets, clearances, cluster widths and tile sizes) so other UI code can read them
 * through this type.
 */
using Godot;

namespace GarleZa.UI;

public partial class FlightControls : Control
{
    internal const float DisabledOpacity = 0.35f;

    public static float BottomEdgeInsetPx()
    {
        return FlightControlsController.BottomEdgeInsetPx();
    }

    public static float CentralControlBottomInsetPx()
    {
        return FlightControlsController.CentralControlBottomInsetPx();
    }

    public static float CentralControlTopClearancePx(bool rcsExpanded)
    {
        // The RCS expanded flag is passed through unchanged, so callers choose which clearance
        // variant they get.
        return FlightControlsController.CentralControlTopClearancePx(rcsExpanded);
    }

    public static float CentreBlockTopClearancePx(bool rcsExpanded)
    {
        return FlightControlsController.CentreBlockTopClearancePx(rcsExpanded);
    }

    public static float CentralControlBaseClearancePx()
    {
        return FlightControlsController.CentralControlBaseClearancePx();
    }

    public static bool CentreClusterIsTwoRows => FlightControlsController.CentreClusterIsTwoRows;

    public static bool RcsPadShown => FlightControlsController.RcsPadShown;

    public static float CentreClusterHalfWidthPx() { return FlightControlsController.CentreClusterHalfWidthPx(); }

    public static float ShownCentreClusterHalfWidthPx() { return FlightControlsController.ShownCentreClusterHalfWidthPx(); }

    public static float HudControlPx() { return FlightControlsController.HudControlPx(); }

    public static float RightStackTilePx() { return FlightControlsController.RightStackTilePx(); }

    public static float StagingDrawerBottomInsetPx() { return FlightControlsController.StagingDrawerBottomInsetPx(); }

    internal FlightControlsController Controller { get; }

    public FlightControls()
    {
        // Built in the constructor rather than in _Ready, so Controller is set before any engine
        // callback runs; the controller receives this node.
        Controller = new FlightControlsController(this);
    }

    public override void _Ready()
    {
        Controller.Ready();
    }

    public void RefreshResponsiveLayout()
    {
        Controller.RefreshResponsiveLayout();
    }

    public override void _Process(double delta)
    {
        // The frame delta is forwarded as given, in seconds.
        Controller.Process(delta);
    }

    public override void _ExitTree()
    {
        Controller.ExitTree();
    }
}
