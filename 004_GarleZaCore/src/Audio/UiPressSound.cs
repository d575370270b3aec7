/*
 * Toggle-mode presses that end released get Clack; every other press gets Click.
 */
namespace GarleZa.Core.Audio;

/// <summary>Pure decision for ordinary presses.</summary>
public static class UiPressSound
{
    public enum Kind { Click, Clack }
    public static Kind For(bool toggleMode, bool pressedAfter)
        => toggleMode && !pressedAfter ? Kind.Clack : Kind.Click;
}
