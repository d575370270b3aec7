using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Full-screen staging HUD: apogee, thrust, launch, burn time, remaining ΔV,
/// thrust-to-weight, and staging.
/// </summary>
public partial class StagingPanel : Control
{
    /// <summary>Extra px between content and panel edges each side (with outer margin; ~half of a tighter layout).</summary>
    public static float ColumnGutterPx() => StagingPanelController.ColumnGutterPx();

    /// <summary>
    /// Built once in the constructor and never replaced, so every forwarder below reaches the same
    /// controller, even before the node enters the scene tree.
    /// </summary>
    internal StagingPanelController Controller { get; }

    /// <summary>
    /// Godot creates the node through this parameterless constructor; the controller receives this
    /// panel as its host.
    /// </summary>
    public StagingPanel()
        => Controller = new StagingPanelController(this);

    /// <summary>
    /// These properties only forward; the panel keeps no state of its own.
    /// </summary>
    public Vessel? Vessel { get => Controller.Vessel; set => Controller.Vessel = value; }
    /// <summary>launchpad: activate the vessel's next-to-fire stage (clamps / quick-disconnects drop separately).</summary>
    public System.Action? OnStage { get => Controller.OnStage; set => Controller.OnStage = value; }
    /// <summary>
    /// In <b>design mode</b> (vehicle editing panel): fire a specific
    /// stage index from the drawer's ignition toggle. The game screen leaves
    /// it unset, so the toggle falls back to <see cref="OnStage"/> and the numbered strip reads idle.
    /// </summary>
    public System.Action<int>? OnFireStage { get => Controller.OnFireStage; set => Controller.OnFireStage = value; }
    public System.Action<bool>? OnDrawerToggled { get => Controller.OnDrawerToggled; set => Controller.OnDrawerToggled = value; }

    public override void _Ready() => Controller.Ready();

    public void RefreshResponsiveLayout() => Controller.RefreshResponsiveLayout();

    public override void _Process(double delta) => Controller.Process(delta);

    /// <summary>
    /// _Input runs before GUI controls receive the event, so the controller sees every input event,
    /// focused or not.
    /// </summary>
    public override void _Input(InputEvent @event) => Controller.HandleInput(@event);
}
