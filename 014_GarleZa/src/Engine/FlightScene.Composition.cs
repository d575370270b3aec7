/*
 * Godot scene node for flight that builds a FlightSceneController in its constructor and hands it
 * the ready, per-frame process, unhandled input and notification callbacks. Because the controller
 * exists from construction, it is in place before the engine calls _EnterTree or _Ready. Entering
 * and leaving the tree switch the flight UI style scope, and leaving also releases the per-thread
 * comm network workspaces.
 */
using GarleZa.UI;
using Godot;

namespace GarleZa.Engine;

/// <summary>Composition scene for the playable physics view.</summary>
public partial class FlightScene : Node2D, ISwipeBackRestrictedScene, GarleZa.UI.IProfileQuitTarget
{
    void GarleZa.UI.IProfileQuitTarget.QueueProfileQuit()
    {
        // The quit request is deferred until the engine's idle time instead of running inside the
        // current callback.
        Callable.From(Controller.RequestApplicationQuit).CallDeferred();
    }

    internal FlightSceneController Controller { get; }

    internal const double TouchPinchZoomGain = 1.4850000000000003;

    public FlightScene()
    {
        // The telemetry flight-load measurement begins before the controller is constructed.
        GarleZa.Engine.Telemetry.TelemetryClient.Instance?.BeginFlightLoad();
        Controller = new FlightSceneController(this);
    }

    public override void _EnterTree() => UiStyleScope.EnterFlight(this);

    public override void _ExitTree()
    {
        UiStyleScope.ExitFlight(this);
        GarleZa.Core.Sim.CommNetwork.ReleaseThreadWorkspaces();
    }

    public override void _Ready()
    {
        // Flight audio is ensured before the controller's Ready runs.
        Bootstrap.Instance?.EnsureFlightAudio();
        Controller.Ready();
    }

    /// <summary>Reflows active flight instruments to the current safe area.</summary>
    public void RefreshResponsiveLayout() => Controller.RefreshResponsiveLayout();

    public override void _Process(double delta) => Controller.Process(delta);

    public override void _UnhandledInput(InputEvent @event) => Controller.UnhandledInput(@event);

    public override void _Notification(int what)
    {
        base._Notification(what);
        Controller?.Notification(what);
    }
}
