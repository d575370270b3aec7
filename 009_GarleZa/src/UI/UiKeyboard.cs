using Godot;

namespace GarleZa.UI;

/// <summary>On-screen keyboard helpers. Applies only on native mobile builds
/// (the OS "mobile" feature) whose display server supports a virtual keyboard.</summary>
public static class UiKeyboard
{
    private static readonly bool NativeMobile = OS.HasFeature("mobile");
    private static readonly bool NativeKeyboard = DisplayServer.HasFeature(DisplayServer.Feature.VirtualKeyboard);

    public static bool Applies => NativeMobile && NativeKeyboard;
    public static bool Simulated => false;

    public static bool IsTextField(Control control)
    {
        return control is LineEdit le && le.Editable && le.VirtualKeyboardEnabled
            || control is TextEdit te && te.Editable && te.VirtualKeyboardEnabled;
    }

    public static void CommitComposition(Control field)
    {
        if (field is LineEdit line)
        {
            if (line.HasImeText())
            {
                line.ApplyIme();
            }
        }
        else if (field is TextEdit edit && edit.HasImeText())
        {
            edit.ApplyIme();
        }
    }

    // Keyboard height in UI units (screen pixels divided by the root's
    // stretch scale); 0 when not mobile or no keyboard is shown.
    public static int HeightPx()
    {
        if (!AppTheme.IsMobile)
        {
            return 0;
        }
        if (!NativeKeyboard)
        {
            return 0;
        }
        int raw = DisplayServer.VirtualKeyboardGetHeight();
        if (raw <= 0)
        {
            return 0;
        }
        float scale = (Godot.Engine.GetMainLoop() as SceneTree)?.Root is { } root
            ? root.GetStretchTransform().Scale.Y
            : 1f;
        // Example: 900 raw pixels at stretch scale 1.5 gives 600 UI units. Max keeps a zero scale
        // from dividing by zero.
        return Mathf.RoundToInt(raw / Mathf.Max(scale, 0.0001f));
    }

    // A keyboard overlaps only the viewport's bottom edge; a panel not reaching
    // into the keyboard's area fits and gets 0.
    public static int CoveredPx(Control host, int keyboardPx)
    {
        if (keyboardPx <= 0 || !host.IsInsideTree())
        {
            return 0;
        }
        // Canvas transform puts the panel's bottom edge in viewport coordinates, matching
        // viewportBottom.
        float bottom = (host.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, host.Size)).End.Y;
        float viewportBottom = host.GetViewportRect().Size.Y;
        // Example: viewport 1000, panel bottom 800, keyboard 300 gives 300 - 200 = 100 covered.
        // Panel bottom 500 gives 0, and a bottom past the viewport is capped at keyboardPx.
        return Mathf.Clamp(Mathf.RoundToInt(keyboardPx - (viewportBottom - bottom)), 0, keyboardPx);
    }
}
