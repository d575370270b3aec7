using Godot;

namespace GarleZa.UI;

/// <summary>
/// Shared geometry and breakpoint rules for the instrument deck.
/// </summary>
public static class HudRailLayout
{
    /// <summary>Mobile and compact windows use the staging drawer.</summary>
    public static bool UseStagingDrawer => AppTheme.IsMobile || AppTheme.IsCompact;

    /// <summary>Only mobile landscape splits into two columns.</summary>
    public static bool SplitColumns => AppTheme.IsMobile && !AppTheme.IsPortrait;

    /// <summary>Control height: the touch-minimum height of a 48 u control.</summary>
    public static float ControlPx() => AppTheme.TouchMin(new Vector2(0f, 48f)).Y;

    /// <summary>
    /// The rail is 124 u wide in split columns, otherwise 82 u, plus a 12 u gap. It is scaled, then
    /// the right safe-area inset in pixels is added.
    /// </summary>
    public static float InstrumentRightInsetPx()
        => AppTheme.S((SplitColumns ? 124f : 82f) + 12f) + UiSafeArea.InsetsPx().Right;

    public static float ActionColumnInsetPx()
        => AppTheme.S(68f) + UiSafeArea.InsetsPx().Right;

    /// <summary>
    /// The top row's bottom edge is the top edge plus one control height.
    /// </summary>
    public static float TopRowBottomPx() => TopEdgePx() + ControlPx();

    /// <summary>Top edge: the safe-area top inset or 12 u, whichever is larger.</summary>
    public static int TopEdgePx()
        => Mathf.Max(UiSafeArea.InsetsPx().Top, Mathf.RoundToInt(AppTheme.S(12f)));
}
