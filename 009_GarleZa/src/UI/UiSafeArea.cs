using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Reads the device safe area — the region not covered by the OS status bar,
/// the notch and the home indicator — so full-screen menus can keep their
/// title, their Back row and their edge buttons inside it on a notched phone.
/// When no real safe area can be read, fixed fallback bands are used instead.
/// </summary>
public static class UiSafeArea
{
    /// <summary>
    /// Simulated notch and home-indicator bands, as fractions of the viewport.
    /// </summary>
    private const float NotchBandFraction = 0.069248825f;
    private const float PortraitHomeFraction = 0.039906103f;
    private const float LandscapeHomeFraction = 0.053435113f;
    private const float SimulatedSideCutoutFraction = 0.087037034f;

    /// <summary>
    /// Device safe-area inset from the top of the viewport, in px.
    /// </summary>
    public static int TopPx()
    {
        // Desktop builds reserve no inset at all, so every edge is 0.
        if (!AppTheme.IsMobile) return 0;
        // The real inset wins on a device; a simulated phone skips the probe
        // and falls through.
        if (!AppTheme.MobileSimulated)
        {
            try
            {
                var safe = DisplayServer.GetDisplaySafeArea();
                // A zero-sized rect means the platform reported no safe area, so the fixed
                // fallback bands are used.
                if (safe.Size.X > 0 && safe.Size.Y > 0)
                    return ToCanvasUnits(Math.Max(0, safe.Position.Y));
            }
            catch
            {
                // No display: the fallback below still reserves a sensible band.
            }
        }

        // This goes through the same fallback as the four-edge read, so the top value agrees with
        // InsetsPx when no real area is found.
        return InsetsPx().Top;
    }

    /// <summary>
    /// Test-driver stand-in for the phone's device cutouts.
    /// </summary>
    public static bool SimulateNotchedPhone { get; set; }

    private static bool SimulatedLandscape => AppTheme.MobileSimulated && !AppTheme.IsPortrait;

    /// <summary>
    /// Safe-area insets in viewport px for all four edges.
    /// </summary>
    public static (int Left, int Top, int Right, int Bottom) InsetsPx()
    {
        if (!AppTheme.IsMobile) return (0, 0, 0, 0);

        // Reads the display server; a simulated phone skips this probe and
        // falls through.
        if (!AppTheme.MobileSimulated)
        {
            try
            {
                var safe = DisplayServer.GetDisplaySafeArea();
                var window = DisplayServer.WindowGetSize();
                if (safe.Size.X > 0 && safe.Size.Y > 0)
                {
                    // Window px -> viewport px through the stretch scale.
                    int left = Math.Max(0, safe.Position.X);
                    int top = Math.Max(0, safe.Position.Y);
                    // Right and bottom are what lies past the safe rect's far edge. For example, a
                    // 1080-wide window with a safe rect at x 0, width 1000 gives 80. Clamping
                    // keeps an oversized rect from giving a negative margin.
                    int right = Math.Max(0, window.X - (safe.Position.X + safe.Size.X));
                    int bottom = Math.Max(0, window.Y - (safe.Position.Y + safe.Size.Y));
                    return (ToCanvasUnits(left), ToCanvasUnits(top), ToCanvasUnits(right), ToCanvasUnits(bottom));
                }
            }
            catch
            {
                // No display: fall through to the fixed fallback below.
            }
        }

        // Test driver, or a probe that found nothing: fixed fallback bands.
        Vector2 viewport = AppTheme.ViewportSize;
        if (SimulateNotchedPhone)
        {
            if (!SimulatedLandscape)
                return (0,
                    Mathf.RoundToInt(viewport.Y * NotchBandFraction),
                    0,
                    Mathf.RoundToInt(viewport.Y * PortraitHomeFraction));
            // In landscape the notch band is reserved on both side edges and scaled by the
            // viewport width, and the top is left open.
            return (Mathf.RoundToInt(viewport.X * NotchBandFraction), 0,
                Mathf.RoundToInt(viewport.X * NotchBandFraction),
                Mathf.RoundToInt(viewport.Y * LandscapeHomeFraction));
        }

        // Without the notch flag, a simulated landscape phone reserves only a left band.
        if (SimulatedLandscape)
            return (Mathf.RoundToInt(AppTheme.ViewportSize.Y * SimulatedSideCutoutFraction), 0, 0, 0);

        // Otherwise only a small top band is reserved.
        return (0, Mathf.RoundToInt(AppTheme.S(18f)), 0, 0);
    }

    /// <summary>
    /// Scales a window-pixel measurement back into viewport units. The divisor
    /// is the current stretch scale, so this only does real work on a device
    /// that actually stretches.
    /// </summary>
    private static int ToCanvasUnits(int windowPx)
    {
        // Zero stays zero whatever the scale, so the tree lookup is skipped.
        if (windowPx == 0) return 0;
        // Without a running SceneTree root there is no stretch transform, so the value passes
        // through unscaled.
        if (Godot.Engine.GetMainLoop() is not SceneTree tree || tree.Root is not Window root)
            return windowPx;

        float scale = root.GetStretchTransform().Scale.Y;
        // This guards the division against a zero scale. For example, a scale of 2 turns 88 window
        // px into 44.
        return scale > 0.0001f ? Mathf.RoundToInt(windowPx / scale) : windowPx;
    }

    /// <summary>
    /// Convenience for full-screen menu roots: push the root's padding past the
    /// device cutouts, using <see cref="InsetsPx"/>.
    /// </summary>
    public static void ApplyToRoot(MarginContainer root, float baseMargin = 0f, bool includeTop = true)
    {
        var insets = InsetsPx();
        // The base margin is in design units and the insets are already in viewport px, so only
        // the base margin is scaled.
        int margin = Mathf.RoundToInt(AppTheme.S(baseMargin));
        root.AddThemeConstantOverride("margin_left", margin + insets.Left);
        // With includeTop false the base margin is still applied, but the cutout band is left to
        // the caller.
        root.AddThemeConstantOverride("margin_top", margin + (includeTop ? insets.Top : 0));
        root.AddThemeConstantOverride("margin_right", margin + insets.Right);
        root.AddThemeConstantOverride("margin_bottom", margin + insets.Bottom);
    }
}
