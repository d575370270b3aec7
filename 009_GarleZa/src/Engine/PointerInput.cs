using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Separates touch from the mouse events emulated from it. An emulated button
/// must not act a second time.
/// </summary>
public static class PointerInput
{
    /// <summary>
    /// Device -1 is Godot's id for mouse events emulated from touch.
    /// </summary>
    public static bool IsEmulatedMouse(InputEvent e) => e is InputEventMouse && e.Device == -1;

    /// <summary>A real primary press: left mouse, or a finger.</summary>
    public static Vector2? PrimaryTapPosition(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
            return IsEmulatedMouse(b) ? null : b.Position;

        if (e is InputEventScreenTouch t && t.Pressed)
            return t.Position;

        return null;
    }
}
