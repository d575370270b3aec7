/*
 * Builds the main menu's "More" hub screen, plus small helpers for notice cards, buttons and menu
 * sounds. BuildMoreHub clears the shared _stack and adds a header whose back action pops the
 * screen. It then lays out group titles and action rows in one or two columns, depending on
 * orientation. A row either pushes another stack screen through PushScreen, switches the whole
 * scene by resource path, or opens the privacy page through the OS shell. Row presses play a click
 * sound and the back action plays a clack before acting.
 */
using Godot;
using System;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>Main menu: themed stack screens.</summary>
public partial class MainMenu : Control
{
    /// <summary>
    /// Created on first use and cached in _licenses. The lambdas give LicensePages a freshly
    /// cleared stack, screen pushing, a back action with its sound, the click sound and the current
    /// screen build counter.
    /// </summary>
    private LicensePages Licenses => _licenses ??= new LicensePages(
        () => { ClearStack(); return _stack; },
        PushScreen,
        () => { ClackFx(); PopScreen(); },
        ClickFx,
        () => _screenBuildCount);
    /// <summary>Error / notice card: a word-wrapped detail label so long messages
    /// never draw off the card edge.</summary>
    private static Control NoticeDetail(string detail)
    {
        // With its mouse filter set to Ignore, the card does not take mouse events itself.
        var card = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        UiThemeBinding.AddUiStyleboxOverride(card, "panel",
            AppTheme.Box(AppTheme.InputFill, AppTheme.InputBorder, 2, 1, UtilityTileMinInnerPadding, 8));
        var l = UiKit.MonoLabel(detail, 11, AppTheme.TextSecondary);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // ExpandFill gives the label the card's full width, which is the width word wrapping works
        // within.
        l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        card.AddChild(l);
        return card;
    }

    private static void FitNoticeActions(UiModal modal)
    {
        // On compact layouts the modal's actions stack in a single column; otherwise its own
        // column setting is left alone.
        if (AppTheme.IsCompact) modal.SetActionColumns(1);
    }

    /// <summary>
    /// The null-conditional call makes both sound helpers do nothing when no UiAudio instance
    /// exists.
    /// </summary>
    private static void ClickFx() => UiAudio.Instance?.PlayClick();
    private static void ClackFx() => UiAudio.Instance?.PlayClack();
    private static HudButton MakeHudBtn(string text, bool outlined, Action action, bool expand = false)
    {
        var b = new HudButton
        {
            Text = text, Outlined = outlined, Cut = 2,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(96, 40)),
            SizeFlagsHorizontal = expand ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin,
        };
        // Only expanded buttons stop clipping their text; shrinking buttons keep the default.
        if (expand) b.ClipText = false;
        b.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
        // The handler is a lambda wrapping action, so the caller's delegate runs on every press.
        b.Pressed += () => action();
        return b;
    }

    private void BuildMoreHub()
    {
        ClearStack();
        UiKit.AddScreenHeader(_stack, Loc.T("MORE"), () => { ClackFx(); PopScreen(); }, "MAIN MENU");
        bool twoCol = !AppTheme.IsPortrait;
        var columns = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        };
        columns.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(24)));
        _stack.AddChild(columns);
        var left = MoreColumn(columns);
        // In portrait, right is the same column as left. The LABS group then lands between LEARN
        // and TEST in one list.
        var right = twoCol ? MoreColumn(columns) : left;
        AddMoreGroup(left, Loc.T("LEARN"));
        AddMoreRow(left, LucideIcons.ScrollText, Loc.T("Guide"), Loc.T("Building, flying and navigating"),
            () => PushScreen(BuildGuideList));
        AddMoreGroup(right, Loc.T("LABS"));
        AddMoreRow(right, LucideIcons.Earth, Loc.T("Planet lab"), Loc.T("Generate a 3D planet and tune every setting"),
            () => GetTree().ChangeSceneToFile("res://scenes/planet_lab.tscn"));
        AddMoreRow(right, LucideIcons.Flame, Loc.T("Engine lab"), Loc.T("Tune engine flames live"),
            () => GetTree().ChangeSceneToFile("res://scenes/engine_lab.tscn"));
        AddMoreRow(right, LucideIcons.Sun, Loc.T("Lighting lab"), Loc.T("Day, night and relief"),
            () => GetTree().ChangeSceneToFile("res://scenes/lighting_lab.tscn"));
        AddMoreRow(right, LucideIcons.Sparkles, Loc.T("Shader lab"), Loc.T("Edit any shader live"),
            () => PushScreen(BuildShaderLab));
        AddMoreRow(right, LucideIcons.Layers, Loc.T("UI lab"), Loc.T("Shared interface components"),
            () => GetTree().ChangeSceneToFile("res://scenes/ui_lab.tscn"));
        AddMoreGroup(left, Loc.T("TEST"));
        AddMoreRow(left, LucideIcons.FlaskConical, Loc.T("Test scenarios"), Loc.T("Orbits, dives, docking, stress"),
            () => PushScreen(BuildDebugList));
        AddMoreGroup(left, Loc.T("ABOUT"));
        AddMoreRow(left, LucideIcons.Users, Loc.T("Credits"), Loc.T("Who made this"), () => PushScreen(BuildCredits));
        AddMoreRow(left, LucideIcons.ScrollText, Loc.T("Licenses"), Loc.T("Fonts, libraries and data we use"), () => PushScreen(Licenses.Index));
        AddMoreRow(left, LucideIcons.Shield, Loc.T("Privacy policy"), Loc.T("Data and your choices"), () => OS.ShellOpen(PrivacyUrl));
    }

    private static VBoxContainer MoreColumn(HBoxContainer columns)
    {
        var col = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        };
        col.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        columns.AddChild(col);
        return col;
    }

    private static void AddMoreGroup(VBoxContainer list, string title)
    {
        // A column's first group gets no spacer, so the gap only separates a title from content
        // above it.
        if (list.GetChildCount() > 0) list.AddChild(UiKit.Spacer(UtilityTileMinInnerPadding)); // gap, no divider
        list.AddChild(UiKit.SectionLabel(title));
    }

    private void AddMoreRow(VBoxContainer list, string icon, string title, string detail, Action onPressed)
    {
        // The click sound plays before the row's own callback runs.
        list.AddChild(UiKit.ActionRow(icon, title, () => { ClickFx(); onPressed(); }, false, detail));
    }
}
