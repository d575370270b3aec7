using System;
using Godot;
using Godot.Collections;
using GarleZa.Core;

namespace GarleZa.UI;

/// The keycap buttons (action pad / inventory / close). Attach() gives a real
/// Button empty content styleboxes — the pressed ones shifted down by
/// PressShift — and installs a KeycapBg behind its children that paints the
/// keycap art and runs the hover/press easing.
public static class Keycap
{
    /// How far the content moves down on press: one scaled pixel, at least 1.
    public static float PressShift => MathF.Max(1f, MathF.Round(AppTheme.S(1f)));

    /// Styles the button as a keycap and returns its background, reusing one
    /// already attached to the button. Margins left out keep the content flush.
    public static KeycapBg Attach(Button button, KeycapChrome.Variant variant,
                                  float radius = 2f, float marginX = 0f, float marginY = 0f)
    {
        // Whatever is added to the top margin is taken from the bottom, so the content height
        // stays the same. For example, with a margin of 4 and a shift of 1, the margins become top
        // 5 and bottom 3.
        StyleBoxEmpty ButtonStyle(float topShift) => new()
        {
            ContentMarginLeft = AppTheme.S(marginX),
            ContentMarginRight = AppTheme.S(marginX),
            ContentMarginTop = AppTheme.S(marginY) + topShift,
            ContentMarginBottom = AppTheme.S(marginY) - topShift,
        };

        button.AddUiStyleboxOverride("normal", ButtonStyle(0));
        button.AddUiStyleboxOverride("hover", ButtonStyle(0));
        button.AddUiStyleboxOverride("pressed", ButtonStyle(PressShift));
        button.AddUiStyleboxOverride("hover_pressed", ButtonStyle(PressShift));
        button.AddUiStyleboxOverride("disabled", ButtonStyle(0));
        // Focus draws nothing, so the keycap art is the only visual state.
        button.AddUiStyleboxOverride("focus", AppTheme.EmptyFocus());

        // Reuse a keycap bg already attached to this button.
        foreach (var child in button.GetChildren())
        {
            // Reusing the background avoids a second one being added and a second set of signal
            // handlers from AttachTo.
            if (child is KeycapBg existing)
            {
                existing.StyleVariant = variant;
                existing.RadiusLogical = radius;
                existing.RefreshStyle();
                return existing;
            }
        }
        var bg = new KeycapBg { StyleVariant = variant, RadiusLogical = radius };
        button.AddChild(bg);
        // As the first child, it draws before the button's other children.
        button.MoveChild(bg, 0);
        bg.AttachTo(button);
        return bg;
    }
}
