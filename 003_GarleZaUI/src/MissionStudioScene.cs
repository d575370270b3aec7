/*
 * A Godot Control that hands its ready, unhandled-input and per-frame callbacks, plus layout
 * refresh requests, to a MissionStudioSceneController it builds in its constructor.
 */
using Godot;

namespace GarleZa.UI;

public partial class MissionStudioScene : Control
{
    internal MissionStudioSceneController Controller { get; }

    public MissionStudioScene()
    {
        Controller = new MissionStudioSceneController(this);
    }

    public override void _Ready()
    {
        Controller.Ready();
    }

    public override void _UnhandledInput(InputEvent inputEvent)
    {
        Controller.UnhandledInput(inputEvent);
    }

    public override void _Process(double delta)
    {
        Controller.Process(delta);
    }

    public void RefreshResponsiveLayout()
    {
        Controller.RefreshResponsiveLayout();
    }
}
