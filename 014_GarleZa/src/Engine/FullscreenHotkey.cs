/*
 * Flips the window between fullscreen and windowed on the fullscreen_toggle action, through the
 * Bootstrap singleton, then marks the key handled.
 */
using Godot;

namespace GarleZa.Engine;

[ScriptPath("res://scripts/engine/FullscreenHotkey.cs")]
public partial class FullscreenHotkey : Node
{
    static readonly StringName ToggleAction = "fullscreen_toggle";

    public override void _Ready()
    {
        // Must keep receiving input while the game is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (!@event.IsActionPressed(ToggleAction))
            return;
        Bootstrap? bootstrap = Bootstrap.Instance;
        // Without a Bootstrap instance the event is left unhandled and passes on.
        if (bootstrap == null)
            return;
        bootstrap.SetFullscreen(!bootstrap.IsWindowFullscreen);
        GetViewport().SetInputAsHandled();
    }
}
