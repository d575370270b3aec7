/*
 * Turns back and forward requests, including the mouse side buttons, into navigation: back is sent
 * as a synthetic Escape key press, and forward goes to the navigation history.
 */
using Godot;

namespace GarleZa.UI;

public static class NavigationInput
{
    public static void Back()
    {
        Input.ParseInputEvent(new InputEventKey
        {
            Keycode = Key.Escape,
            PhysicalKeycode = Key.Escape,
            Pressed = true,
        });
        // Sending the matching release keeps Escape from being recorded as still held.
        Input.ParseInputEvent(new InputEventKey
        {
            Keycode = Key.Escape,
            PhysicalKeycode = Key.Escape,
            Pressed = false,
        });
    }

    public static bool Forward() => NavigationHistory.Forward();

    public static bool HandleMouseNavigation(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { Pressed: true } mouse) return false;
        switch (mouse.ButtonIndex)
        {
            case MouseButton.Xbutton1:
                Back();
                return true;
            case MouseButton.Xbutton2:
                Forward();
                // The click counts as handled even when Forward had nowhere to go.
                return true;
            default:
                return false;
        }
    }
}
