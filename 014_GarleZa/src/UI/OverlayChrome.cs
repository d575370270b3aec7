using Godot;

namespace GarleZa.UI;

/// <summary>
/// Shared chrome for "small panel over the playfield" surfaces. Centralises the
/// look so the surfaces cannot drift: a translucent dark rounded panel and
/// accent hover. Each caller keeps its own items, actions and hit testing; this
/// owns appearance and placement only.
/// </summary>
public static class OverlayChrome
{
    /// <summary>Builds a themed <see cref="PopupMenu"/> for the nav right-click menu.</summary>
    public static PopupMenu ActionMenu(string title = null)
    {
        var menu = new PopupMenu();
        // A null title becomes an empty string.
        menu.Title = title ?? string.Empty;
        // Keep theme lookups valid early in this node's lifecycle. The menu may
        // be built before it has joined the tree, so the shared theme is set
        // directly instead of relying on Theme inheritance.
        menu.ProcessMode = Node.ProcessModeEnum.Always;
        menu.Theme = AppTheme.Shared;
        ApplyActionMenu(menu);
        return menu;
    }

    /// <summary>Applies the shared nav-action-menu surface tokens without changing items or actions.</summary>
    public static void ApplyActionMenu(PopupMenu menu)
    {
        // Set here as well so menus not built by ActionMenu still get the shared theme.
        menu.Theme = AppTheme.Shared;
        menu.AddUiStyleboxOverride("panel",
            UiKit.RoundBox(AppTheme.SurfaceFill(AppTheme.Surface, 0.985f), AppTheme.WithA(AppTheme.Accent, 0.28f), 1,
                16f, 10f, null, 0f, 8f));
        menu.AddUiStyleboxOverride("hover",
            UiKit.RoundBox(AppTheme.WithA(AppTheme.Accent, 0.13f), AppTheme.WithA(AppTheme.Accent, 0.34f), 1,
                12f, 6f, null, 0f, 6f));
        menu.AddUiColorOverride("font_color", AppTheme.TextPrimary);
        menu.AddUiColorOverride("font_hover_color", AppTheme.TextPrimary);
        menu.AddUiColorOverride("font_disabled_color", AppTheme.DisabledColor(AppTheme.TextSecondary));
        menu.AddUiColorOverride("font_accelerator_color", AppTheme.TextSecondary);
        menu.AddUiColorOverride("font_separator_color", AppTheme.DisabledColor(AppTheme.TextSecondary));
        // Compact layouts get a larger font (15 against 14) and much taller rows (12 against 5
        // before scaling).
        menu.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(AppTheme.IsCompact ? 15 : 14));
        menu.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(AppTheme.IsCompact ? 12 : 5)));
        menu.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(12f)));
        menu.AddThemeConstantOverride("item_start_padding", Mathf.RoundToInt(AppTheme.S(10f)));
        menu.AddThemeConstantOverride("item_end_padding", Mathf.RoundToInt(AppTheme.S(18f)));
    }

    /// <summary>Header row: a disabled title line followed by a separator.</summary>
    public static void AddHeader(PopupMenu menu, string text)
    {
        menu.AddItem(text);
        // ItemCount - 1 addresses the item just added.
        menu.SetItemDisabled(menu.ItemCount - 1, true);
        menu.AddSeparator();
    }

    /// <summary>A greyed instructional line that never becomes a choice.</summary>
    public static void AddDisabledNote(PopupMenu menu, string text)
    {
        menu.AddItem(text);
        menu.SetItemDisabled(menu.ItemCount - 1, true);
        // Each note adds its own separator, so consecutive notes are separated from each other.
        menu.AddSeparator();
    }

    /// <summary>
    /// Parents <paramref name="menu"/> to <paramref name="parent"/> (once) and
    /// popups it at <paramref name="globalPos"/>. Selection of an enabled item is
    /// handled by the caller's <see cref="PopupMenu.IdPressed"/>; the menu's own
    /// close request handles Escape and outside clicks.
    /// </summary>
    public static void PopupAt(Node parent, PopupMenu menu, Vector2 globalPos)
    {
        // Reapplied on every popup, so compact mode and scale are read as they stand now, not as
        // they were when the menu was built.
        ApplyActionMenu(menu);
        // A menu is parented only once. On later calls the parent argument is ignored and the
        // first parent stays.
        if (menu.GetParent() == null) parent.AddChild(menu);
        UiFocus.DisableForTree(menu);
        // The position is rounded to whole pixels, e.g. (100.6, 40.4) becomes (101, 40). The
        // zero-size rect anchors the menu at that point.
        var p = new Vector2I(Mathf.RoundToInt(globalPos.X), Mathf.RoundToInt(globalPos.Y));
        menu.Popup(new Rect2I(p, Vector2I.Zero));
    }
}
