using Godot;
using GarleZa.Core.Navigation.Manual;

namespace GarleZa.UI.Hud;

/// <summary>
/// Godot renderer for the shared efficiency-to-color scale. Core owns the
/// percentage breakpoints and RGB formulas.
/// </summary>
public static class ManualNavColors
{
    public static Color Efficiency(double efficiency)
    {
        // A scale from 0 to 1 runs amber to ink, and above 1 runs ink to green. A scale of 1.5
        // lands halfway between ink and green.
        var scale = (float)ManualNavText.ColorScale(efficiency);
        return scale > 1f
            ? AppTheme.Deck.Ink.Lerp(AppTheme.Deck.Green, scale - 1f)
            : AppTheme.Deck.Amber.Lerp(AppTheme.Deck.Ink, scale);
    }
}
