using System;
using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// A deck toggle: a DeckToggleRow that lights while on, clicks and reports
/// each change made by the user.
/// </summary>
public partial class DeckToggle : DeckToggleRow
{
    public Action<bool> Changed { get; set; }

    public DeckToggle()
    {
        ToggleMode = true;
        Touch = AppTheme.IsMobile;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Runs only for changes that emit the signal; SetOn changes state without the click or
        // Changed.
        Toggled += (on) =>
        {
            Lit = on; // the light tracks the press
            Engine.Audio.UiAudio.Instance?.PlayClick();
            Changed?.Invoke(on);
        };
    }

    public void SetOn(bool on)
    {
        // The Toggled handler does not run here, so Lit is set by hand.
        SetPressedNoSignal(on);
        Lit = on;
    }

    public static DeckToggle Create(string text, bool on, Action<bool> changed)
    {
        var t = new DeckToggle { Text = text };
        t.SetOn(on);
        t.Changed = changed;
        return t;
    }
}
