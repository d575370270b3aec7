/*
 * A Godot control that hands all of its lifecycle and input callbacks to one
 * PauseOverlayController, which the constructor builds with a reference back to this node so that
 * it exists before _Ready runs.
 */
using Godot;

namespace GarleZa.UI;

/// <summary>Presentation shell for pause commands and realtime note/ping actions.</summary>
public partial class PauseOverlay : Control
{
    internal PauseOverlayController Controller { get; }

    public PauseOverlay()
    {
        Controller = new PauseOverlayController(this);
    }

    public override void _Ready() => Controller.Ready();
    public override void _Process(double delta) => Controller.Process(delta);
    public override void _Input(InputEvent @event) => Controller.Input(@event);
    public override void _UnhandledInput(InputEvent @event) => Controller.UnhandledInput(@event);
    public void RefreshResponsiveLayout() => Controller.RefreshResponsiveLayout();
}
