/*
 * Builds an in-game catalogue screen that shows the shared UI component kit in a hero strip and
 * three scene-authored cards, with four tabs choosing which demos fill the cards. _Ready opens a
 * theme-preview handle, resolves fixed scene nodes, wires the back, reset and light-preview
 * controls, then builds content and lays it out. _ExitTree releases the handle. BuildContent
 * clears all four card bodies and refills them from the Build methods picked by _selectedTab, so
 * tab switches, resets and layout-mode changes rebuild from the lab's own fields rather than from
 * earlier widgets. Demo callbacks report through SetActivity into one shared label.
 */
using System.Linq;
using System.Text;
using Godot;
using GarleZa.Engine.Telemetry;
using SystemMath = System.Math;

namespace GarleZa.UI;

/// <summary>
/// In-game visual workbench for the shared component kit. Reachable from the top bar and the main
/// menu, it renders the same factories used by mission controls and menus, replaces all modal content
/// from one place (proving reuse), and exposes responsive and state examples without adding a prototype
/// or test-only architecture.
/// </summary>
public partial class UiLabScene : Control
{
    /// <summary>
    /// Resolved in _Ready from fixed scene paths. The null! initialisers mean they hold real nodes
    /// only after _Ready, so any method here that runs earlier would dereference null.
    /// </summary>
    private MarginContainer _rootMargin = null!;
    /// <summary>
    /// Content column. Its minimum width drives the grid's column widths and the width of the
    /// header and its rule.
    /// </summary>
    private VBoxContainer _content = null!;
    /// <summary>
    /// Holds the three cards. Columns is set on every RefreshResponsiveLayout to 1, 2 or 3.
    /// </summary>
    private GridContainer _componentGrid = null!;
    /// <summary>
    /// The card bodies below are emptied and refilled by BuildContent, so no widget placed in them
    /// survives a tab switch, reset or layout rebuild.
    /// </summary>
    private VBoxContainer _heroBody = null!;
    private VBoxContainer _actionsBody = null!;
    private VBoxContainer _inputsBody = null!;
    private VBoxContainer _statusBody = null!;
    /// <summary>
    /// Recreated by each BuildHero, which frees the previous label. It is nullable for that reason,
    /// and SetActivity checks validity before writing.
    /// </summary>
    private Label? _activity;

    // Responsive detection: the scene repositions on resize without a full rebuild.
    private bool _lastCompact;
    /// <summary>
    /// Scale at the last build. RefreshResponsiveLayout rebuilds only when the live value drifts
    /// from this by more than 0.005.
    /// </summary>
    private float _lastUiScale;
    // While this screen is up it holds a theme preview. Its toggle shows the *previewed* theme;
    // leaving the screen releases the preview and the app's own theme applies again.
    private long _themePreview;
    /// <summary>
    /// Tab index. BuildContent and BuildHero treat every value other than 1, 2 or 3 as the
    /// primitives tab, and DevSelectTab clamps to 0..3.
    /// </summary>
    private int _selectedTab;
    /// <summary>
    /// Demo form values are kept outside the widgets so a rebuild shows the last choice. ResetLab
    /// writes these same literals back, so the two places must agree.
    /// </summary>
    private int _guidanceMode = 1;
    private bool _powerSaving = true;
    private double _displayDensity = 0.64;
    /// <summary>
    /// Share of the viewport width given to the content column in compact landscape. For example, a
    /// 900 px wide viewport gives floor(900 × 0.86) = 774 px.
    /// </summary>
    private const float LandscapeContentShare = 0.86f;

    /// <summary>
    /// Recomputed on every read. The cached _lastCompact is what lets a change of this value be
    /// detected.
    /// </summary>
    private static bool UseCompactLayout => AppTheme.IsCompact || AppTheme.IsMobile;
    /// <summary>
    /// Kept as returned by Loc.Mark and passed through Loc.T each time they are shown, so the
    /// current language applies at build time.
    /// </summary>
    private static readonly string[] LabChipLabels =
        [Loc.Mark("SELECTED"), Loc.Mark("AVAILABLE"), Loc.Mark("FILTER")];
    /// <summary>
    /// Translated with Loc.T when the chip is created, like the labels above.
    /// </summary>
    private static readonly string LabFilterChipLabel = Loc.Mark("ONLY READY");
    /// <summary>
    /// Index into LabChipLabels for the segmented choice. It outlives rebuilds, and ResetLab sets
    /// it back to 0.
    /// </summary>
    private int _selectedChip;
    /// <summary>
    /// Filter chip state. Because the chip draws its state only when it is created, this flag must
    /// change before the chip is recreated.
    /// </summary>
    private bool _filterChipOn;
    /// <summary>
    /// Last left margin applied to ScrollPad. It starts at 0, matching no override, and lets
    /// BalanceScrollGutter skip redundant writes.
    /// </summary>
    private int _scrollGutter;

    /// <summary>
    /// The order matters here. The preview and menu context are set before ApplyTo so the first
    /// theme pass already uses them. Nodes are resolved before anything styles them. The _last
    /// fields are recorded before RefreshResponsiveLayout so the first refresh does not rebuild a
    /// second time.
    /// </summary>
    public override void _Ready()
    {
        // When no telemetry client exists, the null-conditional call skips recording.
        TelemetryClient.Instance?.RecordScreen("labs");
        bool lightMode = AppTheme.IsLightMode;
        // The preview is seeded with the current light-mode value, so opening the screen does not
        // change colours until the toggle is used.
        _themePreview = AppTheme.BeginThemePreview();
        AppTheme.SetThemePreview(_themePreview, lightMode);
        // Mark this a menu so the theme preview below is allowed to colour it.
        AppTheme.SetMenuContext(true);
        // Applied after SetMenuContext, so the first pass already treats this screen as a menu.
        AppTheme.ApplyTo(this);
        // Membership uses this exact group name, so renaming it detaches the screen from anything
        // that addresses that group.
        AddToGroup("responsive_ui");

        // The paths below must match the scene file exactly. GetNode throws if a node has moved or
        // been renamed.
        _rootMargin = GetNode<MarginContainer>("Chrome/RootMargin");
        _content = GetNode<VBoxContainer>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content");
        _componentGrid = GetNode<GridContainer>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/ComponentGrid");
        _heroBody = GetNode<VBoxContainer>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/HeroCard/HeroBody");
        _actionsBody = GetNode<VBoxContainer>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/ComponentGrid/ActionsCard/ActionsBody");
        _inputsBody = GetNode<VBoxContainer>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/ComponentGrid/InputsCard/InputsBody");
        _statusBody = GetNode<VBoxContainer>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/ComponentGrid/StatusCard/StatusBody");
        StyleStaticChrome();

        // The lambda receives the toggle's new pressed state and passes it to the preview this
        // screen holds.
        GetNode<UiToggle>("Chrome/RootMargin/Shell/Header/PreviewCard/LightModePreview").Toggled += light =>
        {
            // Only repaint when the preview actually changed.
            if (AppTheme.SetThemePreview(_themePreview, light)) UiThemeBinding.RefreshTree(this);
        };
        // Leaving by scene change frees this scene, which runs _ExitTree and releases the preview.
        var back = GetNode<Button>("Chrome/RootMargin/Shell/Header/BackButton");
        back.Pressed += () => GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
        // Esc closes the workbench, like every other screen.
        BackShortcut.Attach(this, back);
        // Reset restores the default demo values and rebuilds, keeping the current layout mode.
        GetNode<Button>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/Footer/ResetButton").Pressed += ResetLab;
        // Fades the page scroll's edges, using ContentCenter as the measured content.
        ScrollEdgeFade.Attach(GetNode<DragScroll>("Chrome/RootMargin/Shell/ScrollPad/Scroll"),
            GetNode<CenterContainer>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter"));
        var scroll = GetNode<DragScroll>("Chrome/RootMargin/Shell/ScrollPad/Scroll");
        // Both signals rebalance the left gutter, so appearing, hiding or resizing the scrollbar
        // keeps the content visually centred.
        scroll.GetVScrollBar().VisibilityChanged += BalanceScrollGutter;
        scroll.GetVScrollBar().Resized += BalanceScrollGutter;
        // The header follows every content resize, including ones caused by wrapping after a
        // rebuild.
        _content.Resized += SyncHeaderToContent;

        // Builds the first tab before the layout pass, so the grid children exist when their
        // widths are assigned.
        BuildContent();
        _lastCompact = UseCompactLayout;
        _lastUiScale = AppTheme.UiScale;
        RefreshResponsiveLayout();
        // Runs after BuildContent, so the tree it walks already holds the first tab's widgets.
        UiFocus.DisableForTree(this);
    }

    /// <summary>
    /// Releases the preview this screen opened.
    /// </summary>
    public override void _ExitTree()
    {
        // EndThemePreview reports whether colours changed. If they did, the whole root tree is
        // refreshed, because the remaining screens go back to the app's own theme.
        if (AppTheme.EndThemePreview(_themePreview)) UiThemeBinding.RefreshTree(GetTree().Root);
        // Cleared so this instance no longer refers to a released handle.
        _themePreview = 0;
    }

    /// <summary>
    /// Called from _Ready and the REFRESH LAYOUT button. It always reapplies the theme, safe area,
    /// grid columns and widths. It rebuilds content only when compact mode flips or the UI scale
    /// moves.
    /// </summary>
    public void RefreshResponsiveLayout()
    {
        AppTheme.ApplyTo(this);
        // The safe-area margin is 8 in compact layouts and 24 otherwise.
        UiSafeArea.ApplyToRoot(_rootMargin, UseCompactLayout ? 8 : 24, true);
        // For example, a scale change from 1.0 to 1.004 keeps the existing widgets, while a change
        // to 1.01 restyles and rebuilds.
        bool changed = _lastCompact != UseCompactLayout ||
                       Mathf.Abs(_lastUiScale - AppTheme.UiScale) > 0.005f;
        _lastCompact = UseCompactLayout;
        _lastUiScale = AppTheme.UiScale;
        // Restyling runs before the rebuild, so card padding (8 compact, 16 otherwise) matches the
        // new mode when the content is added.
        if (changed) { StyleStaticChrome(); BuildContent(); }

        // Compact landscape screens have width to spare, so the component catalogue becomes two
        // columns of cards and the content column grows with the viewport width.
        bool portraitTwoColumns = UseCompactLayout && !AppTheme.IsPortrait;
        // Compact non-portrait gets 2 columns, compact portrait 1, and non-compact 3.
        _componentGrid.Columns = portraitTwoColumns ? 2 : (UseCompactLayout ? 1 : 3);
        // Compact non-portrait uses 86 % of the viewport width, compact portrait uses the menu
        // column width, and non-compact uses a themed 1040-wide column.
        _content.CustomMinimumSize = portraitTwoColumns
            ? new Vector2(Mathf.Floor(GetViewportRect().Size.X * LandscapeContentShare), 0)
            : (UseCompactLayout ? new Vector2(UiKit.MenuColumnWidth(), 0) : AppTheme.Size(1040, 0));

        // Give each card of a multi-column grid an explicit column width so no card can widen
        // its column past the content column.
        Vector2 compactChildSize = new(_content.CustomMinimumSize.X, 0);
        // For example, a 774 px column, 2 columns and an 8 px h_separation give floor((774 - 8) /
        // 2) = 383 px per card. With one column the width is 0, leaving the card to size itself.
        int columns = _componentGrid.Columns;
        float columnWidth = columns > 1
            ? Mathf.Floor((compactChildSize.X - _componentGrid.GetThemeConstant("h_separation") * (columns - 1)) / columns)
            : 0f;
        // Only X is changed. Each card's own minimum height is kept.
        foreach (Node child in _componentGrid.GetChildren())
            if (child is Control control) control.CustomMinimumSize = new Vector2(columnWidth, control.CustomMinimumSize.Y);
        // Called directly so the header follows the new minimum width at once, without waiting for
        // a Resized signal.
        SyncHeaderToContent();
        // The back button's icon, translated tooltip and style are reapplied on every refresh, not
        // only in StyleStaticChrome.
        var back = GetNode<Button>("Chrome/RootMargin/Shell/Header/BackButton");
        LucideIcons.ApplyTo(back, LucideIcons.ChevronLeft);
        back.TooltipText = Loc.T("Back");
        EditorTopBarChrome.StyleIconButton(back, AppTheme.TextPrimary, 20);
        back.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        GetNode<VBoxContainer>("Chrome/RootMargin/Shell/Header/TitleColumn").Alignment = BoxContainer.AlignmentMode.Center;
        // The subtitle and footer note hide in compact layouts to save height.
        GetNode<Label>("Chrome/RootMargin/Shell/Header/TitleColumn/PageSubtitle").Visible = !UseCompactLayout;
        GetNode<Label>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/Footer/FooterNote").Visible = !UseCompactLayout;
    }

    /// <summary>
    /// Keeps the header and its rule exactly as wide as the content column.
    /// </summary>
    private void SyncHeaderToContent()
    {
        // Takes the larger of the actual and minimum widths, so before the first layout pass (Size
        // still 0) the minimum still applies.
        float width = SystemMath.Max(_content.Size.X, _content.CustomMinimumSize.X);
        foreach (string path in new[]
        {
            "Chrome/RootMargin/Shell/Header",
            "Chrome/RootMargin/Shell/HeaderRule",
        })
        {
            var node = GetNode<Control>(path);
            node.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            // The half-pixel tolerance skips writes on sub-pixel differences, since each write
            // changes the node's minimum size and causes another layout pass.
            if (Mathf.Abs(node.CustomMinimumSize.X - width) > 0.5f)
                node.CustomMinimumSize = new Vector2(width, node.CustomMinimumSize.Y);
        }
    }

    /// <summary>
    /// Mirrors the vertical scrollbar's width as a left margin on ScrollPad. For example, a 12 px
    /// bar with separations 4 and 6 gives 12 + 6 = 18 px. A hidden bar gives 0.
    /// </summary>
    private void BalanceScrollGutter()
    {
        var scroll = GetNode<DragScroll>("Chrome/RootMargin/Shell/ScrollPad/Scroll");
        var vertical = scroll.GetVScrollBar();
        int gutter = vertical.Visible
            ? Mathf.RoundToInt(vertical.GetCombinedMinimumSize().X) +
              SystemMath.Max(scroll.GetThemeConstant("scrollbar_h_separation"), scroll.GetThemeConstant("scrollbar_v_separation"))
            : 0;
        // Each signal can fire repeatedly with the same result, so unchanged values leave the
        // override alone.
        if (gutter == _scrollGutter) return;
        _scrollGutter = gutter;
        GetNode<MarginContainer>("Chrome/RootMargin/Shell/ScrollPad")
            .AddThemeConstantOverride("margin_left", gutter);
    }

    // Read from the live OS state, not a build-time snapshot.
    private static bool TouchKeys => AppTheme.IsMobile && AppTheme.IsPortrait;

    /// <summary>
    /// Styles scene-authored chrome that BuildContent never replaces. It runs from _Ready and again
    /// whenever compact mode or scale changes.
    /// </summary>
    private void StyleStaticChrome()
    {
        // An empty stylebox lets the preview card draw no panel behind the toggle.
        UiThemeBinding.AddUiStyleboxOverride(GetNode<PanelContainer>("Chrome/RootMargin/Shell/Header/PreviewCard"), "panel", AppTheme.Empty());
        var lightPreview = GetNode<UiToggle>("Chrome/RootMargin/Shell/Header/PreviewCard/LightModePreview");
        UiToggle.ApplyLabelStyle(lightPreview);
        UiFocus.DisableFor(lightPreview);
        lightPreview.Text = Loc.T("Light preview");
        lightPreview.AutowrapMode = TextServer.AutowrapMode.Off;
        // All four font states get the same primary ink, so toggling changes only the switch
        // visual, not the label colour.
        foreach (string color in new[]
                 {
                     "font_color", "font_pressed_color", "font_hover_color",
                     "font_hover_pressed_color",
                 })
            UiThemeBinding.AddUiColorOverride(lightPreview, color, AppTheme.TextPrimary);
        // Sets the state without raising Toggled, so restyling never reaches the preview handler.
        // SyncVisual then redraws the switch to match.
        lightPreview.SetPressedNoSignal(AppTheme.IsLightMode);
        lightPreview.SyncVisual();
        _ = GetNode<Button>("Chrome/RootMargin/Shell/Header/BackButton");
        // Title and subtitle sizes are fixed here (20 and 12). Only the subtitle's visibility
        // varies with layout.
        UiKit.ApplyHeadingLabel(GetNode<Label>("Chrome/RootMargin/Shell/Header/TitleColumn/PageTitle"), 20, AppTheme.TextPrimary);
        UiKit.ApplySansLabel(GetNode<Label>("Chrome/RootMargin/Shell/Header/TitleColumn/PageSubtitle"), 12, AppTheme.TextSecondary);
        UiThemeBinding.SetUiColor(GetNode<ColorRect>("Chrome/Backdrop"), AppTheme.Canvas);
        UiKit.ApplyDimRule(GetNode<ColorRect>("Chrome/RootMargin/Shell/HeaderRule"));
        // Cards are restyled here so their padding follows the current compact state.
        StyleCards();
        UiKit.ApplySansLabel(GetNode<Label>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/Footer/FooterNote"), 12, AppTheme.TextSecondary);
        UiKit.ApplyDialogButton(GetNode<Button>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/Footer/ResetButton"));
    }

    /// <summary>
    /// Takes a path relative to Content. It gives the card a panel with padding 8 in compact
    /// layouts and 16 otherwise.
    /// </summary>
    private void StyleCard(string relativePath)
    {
        UiThemeBinding.AddUiStyleboxOverride(GetNode<PanelContainer>($"Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/{relativePath}"),
            "panel", AppTheme.Panel(false, 1f, UseCompactLayout ? 8 : 16, UseCompactLayout ? 8 : 16));
    }

    private void StyleCards()
    {
        // The hero card has no panel, so its tabs sit directly on the page background.
        UiThemeBinding.AddUiStyleboxOverride(GetNode<PanelContainer>("Chrome/RootMargin/Shell/ScrollPad/Scroll/ContentCenter/Content/HeroCard"), "panel", AppTheme.Empty());
        StyleCard("ComponentGrid/ActionsCard");
        StyleCard("ComponentGrid/InputsCard");
        StyleCard("ComponentGrid/StatusCard");
    }

    /// <summary>
    /// Every body is emptied before any builder runs. Tab 0 fills actions, inputs and status, with
    /// the status card taking both surfaces and program blocks. Tabs 1 to 3 each fill one card per
    /// builder.
    /// </summary>
    private void BuildContent()
    {
        // Clear detaches the old children immediately, so the new widgets are never laid out
        // beside them.
        Clear(_heroBody); Clear(_actionsBody); Clear(_inputsBody); Clear(_statusBody);
        BuildHero();
        switch (_selectedTab)
        {
            case 1: BuildInputs(); BuildNavigation(); BuildOverflow(); break;
            case 2: BuildControlStates(); BuildFeedback(); BuildModalExamples(); break;
            case 3: BuildHudComponents(); BuildDataComponents(); BuildResponsiveContract(); break;
            default: BuildActions(); BuildTypography(); BuildSurfaces(); BuildProgramBlocks(); break;
        }
    }

    /// <summary>
    /// Rebuilds the tab row, activity label and tab description. compactHero is true only in
    /// compact non-portrait layouts, where the description is hidden.
    /// </summary>
    private void BuildHero()
    {
        bool compactHero = UseCompactLayout && !AppTheme.IsPortrait;

        var headerRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        headerRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        // Compact layouts use shorter tab labels so the row fits.
        var tabs = UiKit.TabRow(UseCompactLayout
            ? new[] { Loc.T("BASE"), Loc.T("FORMS"), Loc.T("STATES"), Loc.T("HUD") }
            : new[] { Loc.T("PRIMITIVES"), Loc.T("FORMS"), Loc.T("STATES"), Loc.T("HUD + DATA") }, _selectedTab,
            index => { _selectedTab = index; BuildContent(); });
        // The tab callback rebuilds everything, including this row, so the tapped row is removed
        // and queued for freeing while a new row shows the new selection.
        tabs.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        headerRow.AddChild(tabs);

        // A fresh label on each build means the activity text returns to its ready message on
        // every tab switch or reset.
        _activity = UiKit.MonoLabel(Loc.T("Workbench ready"), 12, AppTheme.TextSecondary);
        _activity.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // Hidden in compact layouts. SetActivity still writes to it there, so the text appears if
        // the layout later widens without a rebuild.
        _activity.Visible = !UseCompactLayout;
        headerRow.AddChild(_activity);
        _heroBody.AddChild(headerRow);

        // The description follows the same tab mapping as BuildContent, with any index other than
        // 1, 2 or 3 falling back to the primitives text.
        var description = UiKit.BodyLabel(_selectedTab == 1
            ? Loc.T("Forms, tabs and scrolling lists. Resize the window: the card grid reflows through containers, never hand-set offsets.")
            : _selectedTab == 2
                ? Loc.T("Enabled, selected, disabled, primary and destructive states, status colors and every dialog variant.")
                : _selectedTab == 3
                    ? Loc.T("The Flight Deck's own instruments and the app's data readouts, with fixture values instead of a live flight.")
                    : Loc.T("Every production button, type style, card and row, plus the Mission Lab blocks, as players see them."),
            13, AppTheme.TextSecondary);
        description.Visible = !compactHero;
        _heroBody.AddChild(description);
    }

    /// <summary>
    /// Fills the actions card on tab 0 with each button factory. Every callback only reports
    /// through SetActivity.
    /// </summary>
    private void BuildActions()
    {
        UiKit.AddCardHeading(_actionsBody, Loc.T("Command surface"), Loc.T("Every production button factory, using its real shared style."));
        // The compact layout uses a shorter label so the outlined button fits a narrow column.
        _actionsBody.AddChild(UiKit.OutlinedButton(UseCompactLayout ? Loc.T("RUN CHECK") : Loc.T("RUN SYSTEM CHECK"),
            () => SetActivity(Loc.T("SYSTEM CHECK COMPLETE"), AppTheme.Success), LucideIcons.RotateCw));
        _actionsBody.AddChild(UiKit.OutlinedButton(Loc.T("OPEN DETAIL"), OpenDetail, LucideIcons.Info));
        _actionsBody.AddChild(UiKit.OutlinedButton(Loc.T("PRIMARY ACTION"),
            () => SetActivity(Loc.T("PRIMARY ACTION PRESSED"), AppTheme.AccentBright), LucideIcons.Play, true));

        // The fill colour's alpha is set to 0, so the grouped rows show only the themed edge line.
        var row = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        UiThemeBinding.AddUiStyleboxOverride(row,
            "panel", AppTheme.Box(AppTheme.WithA(AppTheme.Surface, 0), AppTheme.EdgeColor(0.09f, 0.16f), 2, 1, 4, 4));
        var inner = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        inner.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        row.AddChild(inner);
        inner.AddChild(UiKit.LinkRow(Loc.T("Link row"), () => SetActivity(Loc.T("LINK ROW PRESSED"), AppTheme.TextPrimary), Loc.T("Opens a sub-page")));
        inner.AddChild(UiKit.NavItem(Loc.T("Selected nav item"), LucideIcons.Rocket, true,
            () => SetActivity(Loc.T("NAV ITEM PRESSED"), AppTheme.TextPrimary), true));
        inner.AddChild(UiKit.NavItem(Loc.T("Nav item"), LucideIcons.MapPin, false,
            () => SetActivity(Loc.T("NAV ITEM PRESSED"), AppTheme.TextPrimary), true));
        _actionsBody.AddChild(row);
        _actionsBody.AddChild(UiKit.EmptyState(LucideIcons.Package, Loc.T("Nothing here yet"), Loc.T("Empty lists explain what to do next.")));

        // A flow container wraps the icon buttons onto further lines when the card is narrower
        // than the row.
        var iconRow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        iconRow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        iconRow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
        iconRow.AddChild(UiKit.IconButton(LucideIcons.Settings, () => SetActivity(Loc.T("SETTINGS ICON PRESSED"), AppTheme.AccentBright), 44));
        iconRow.AddChild(UiKit.IconButton(LucideIcons.Save, () => SetActivity(Loc.T("SAVE ICON PRESSED"), AppTheme.Success), 44));
        iconRow.AddChild(UiKit.PlainIconButton(LucideIcons.Ellipsis, () => SetActivity(Loc.T("OVERFLOW PRESSED"), AppTheme.TextPrimary), 44));
        // A fixed 64×44 button, centred vertically so it lines up with the 44 px icon buttons.
        var tool = UiKit.Button(Loc.T("TOOL"), new Vector2(64, 44), null, 13);
        tool.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        tool.Pressed += () => SetActivity(Loc.T("TOOL BUTTON PRESSED"), AppTheme.TextPrimary);
        iconRow.AddChild(tool);
        iconRow.AddChild(UiKit.DialogButton(Loc.T("DIALOG BUTTON"), () => SetActivity(Loc.T("DIALOG BUTTON PRESSED"), AppTheme.AccentBright)));
        _actionsBody.AddChild(iconRow);

        // The only action row in this card. It reports in secondary ink rather than an accent.
        _actionsBody.AddChild(UiKit.ActionRow(LucideIcons.Trash, Loc.T("CLEAR ALERTS"), () => SetActivity(Loc.T("ALERT STACK CLEARED"), AppTheme.TextSecondary)));
    }

    /// <summary>
    /// Fills the inputs card on tab 0 with the type scale and an icon label.
    /// </summary>
    private void BuildTypography()
    {
        UiKit.AddCardHeading(_inputsBody, Loc.T("Typography"), Loc.T("B612 for every word and number, bold for titles; a true monospace only for code."));
        // The size is formatted into the text, so the label names the size it is drawn at.
        _inputsBody.AddChild(UiKit.HeadingLabel(Loc.F("Display {0}", 26), 26, AppTheme.TextPrimary));
        _inputsBody.AddChild(UiKit.HeadingLabel(Loc.F("Title {0}", 18), 18, AppTheme.TextPrimary, false));
        _inputsBody.AddChild(UiKit.MonoLabel(Loc.T("BODY TELEMETRY  184.2 km"), 13, AppTheme.TextPrimary));
        _inputsBody.AddChild(UiKit.SansLabel(Loc.T("Short interface label"), 13, AppTheme.TextPrimary));
        _inputsBody.AddChild(UiKit.BodyLabel(Loc.T("BodyLabel is the production component for sentences. It wraps instead of widening a narrow card, including deliberately long localized or user-authored content."), 13, AppTheme.TextSecondary));
        var iconLabel = UiKit.IconLabel(LucideIcons.Rocket, 18, AppTheme.TextSecondary);
        iconLabel.TooltipText = Loc.T("Lucide icon font");
        var iconRow = new HBoxContainer();
        iconRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        // Centres the glyph vertically against the taller text line beside it.
        iconLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        iconRow.AddChild(iconLabel);
        iconRow.AddChild(UiKit.SansLabel(Loc.T("Icon glyph in label ink"), 13, AppTheme.TextSecondary));
        _inputsBody.AddChild(iconRow);
        _inputsBody.AddChild(UiKit.Spacer(4));

        var header = new VBoxContainer();
        // The header's back action is an empty lambda, so its button does nothing on this screen.
        UiKit.AddScreenHeader(header, Loc.T("SCREEN HEADER"), () => { }, "MAIN MENU");
        _inputsBody.AddChild(header);
    }

    /// <summary>
    /// Fills the status card on tab 0, followed by BuildProgramBlocks in the same card.
    /// </summary>
    private void BuildSurfaces()
    {
        UiKit.AddCardHeading(_statusBody, Loc.T("Cards and rows"), Loc.T("Shared containers keep padding, borders, and touch behavior coherent."));
        _statusBody.AddChild(UiKit.SectionLabel(Loc.T("Segmented choice"), false));
        // The segment index is stored in _selectedChip, so the choice survives rebuilds. The
        // activity text translates the picked label again for the message.
        var segmented = UiMergedButtonRow.Choice(LabChipLabels.Select(Loc.T).ToArray(), _selectedChip,
            index => { _selectedChip = index; SetActivity(Loc.F("{0} SEGMENT", Loc.T(LabChipLabels[index])), AppTheme.AccentBright); });
        segmented.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _statusBody.AddChild(segmented);
        _statusBody.AddChild(UiKit.AccentRule());
        var chips = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        chips.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
        chips.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        // Recreates the single chip from _filterChipOn, since the chip shows its state only when
        // created.
        void RebuildChips()
        {
            Clear(chips);
            chips.AddChild(UiKit.Chip(Loc.T(LabFilterChipLabel), _filterChipOn,
                () =>
                {
                    _filterChipOn = !_filterChipOn;
                    SetActivity(_filterChipOn ? Loc.T("FILTER ON") : Loc.T("FILTER OFF"), AppTheme.AccentBright);
                    // Deferred, so the chip is not removed from the tree while its own press
                    // handler is still running.
                    Callable.From(RebuildChips).CallDeferred();
                }, 14));
        }
        // The first fill happens before the flow container is added to the status card.
        RebuildChips();
        _statusBody.AddChild(chips);
        _statusBody.AddChild(UiKit.DimRule());

        var rowCard = UiKit.RowCard(() => SetActivity(Loc.T("ROW CARD TAPPED"), AppTheme.AccentBright));
        rowCard.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        rowCard.AddChild(UiKit.BodyLabel(Loc.T("Interactive RowCard: drag gestures still reach the parent scroll.")));
        _statusBody.AddChild(rowCard);

        var detailRow = UiKit.DetailActionRow("", Loc.T("Two-line picker row"),
            Loc.T("Long details wrap safely and the entire card remains the tap target."),
            () => SetActivity(Loc.T("DETAIL ROW TAPPED"), AppTheme.AccentBright),
            Loc.T("READY"), AppTheme.Green);
        // Applies only when the factory returns a KeycapPanel. Otherwise the row stays as built.
        if (detailRow is KeycapPanel keyedDetailRow) keyedDetailRow.Configure(KeycapChrome.Variant.Card, 2f, 12f, 12f);
        _statusBody.AddChild(detailRow);

        var card = UiKit.Card(18f, 14f);
        card.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        card.AddChild(UiKit.BodyLabel(Loc.T("UiKit.Card: the shared modal and compact prompt surface.")));
        _statusBody.AddChild(card);

        // Fixture values. Nothing here reads live flight data.
        _statusBody.AddChild(UiKit.MetricTile(Loc.T("STAGE DELTA-V"), "3,412 m/s", Loc.T("left in the current stage")));
        var disclosure = UiKit.Disclosure(Loc.T("ANIMATED DISCLOSURE"));
        disclosure.SetStatus(Loc.T("SMOOTH REVEAL"), AppTheme.AccentBright);
        // The toggle callbacks are empty, so these rows change only their own visuals.
        disclosure.Body.AddChild(UiKit.ToggleRow(Loc.T("Keep guidance visible"), true, _ => { }));
        disclosure.Body.AddChild(UiKit.ToggleRow(Loc.T("Show debug vectors"), false, _ => { }));
        _statusBody.AddChild(disclosure);
    }

    /// <summary>
    /// Appends four block shapes to the status card after the surfaces on tab 0.
    /// </summary>
    private void BuildProgramBlocks()
    {
        UiKit.AddCardHeading(_statusBody, Loc.T("Flight-program blocks"), Loc.T("Production event, statement, flow, and terminal geometry."));
        var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // A 2 px gap, not scaled with the theme, keeps the blocks visually stacked.
        column.AddThemeConstantOverride("separation", 2);
        column.AddChild(LabProgramBlock(ProgramBlockShape.EventHat, ProgramBlockPalette.Event, Loc.T("ON LAUNCH")));
        column.AddChild(LabProgramBlock(ProgramBlockShape.Command, ProgramBlockPalette.Action,
            Loc.T("set throttle to   [ 100% ]")));
        var flow = LabProgramBlock(ProgramBlockShape.Flow, ProgramBlockPalette.Flow,
            Loc.T("if   < altitude above ground > 10 km >   then"));
        // A small inset card nested inside the flow block.
        var clause = UiKit.Card(5f, 3f);
        UiThemeBinding.AddUiStyleboxOverride(clause, "panel", UiKit.RoundBox(AppTheme.Canvas,
            AppTheme.WithA(ProgramBlockPalette.Flow, 0.65f), 1, 4f, 3f, null, 0f, 2f));
        clause.AddChild(UiKit.MonoLabel("stage", 11, AppTheme.TextPrimary));
        // Relies on LabProgramBlock adding its label stack as the surface's first child. A child
        // inserted before it would break this cast.
        flow.GetChild<VBoxContainer>(0).AddChild(clause);
        column.AddChild(flow);
        column.AddChild(LabProgramBlock(ProgramBlockShape.Terminal, ProgramBlockPalette.Success, Loc.T("END SUCCESS")));
        _statusBody.AddChild(column);
    }

    /// <summary>
    /// Returns a surface with a themed minimum height of 34, rounded S(8) side and S(4) vertical
    /// margins, and one VBox holding a mono label.
    /// </summary>
    private static ProgramBlockSurface LabProgramBlock(ProgramBlockShape shape, UiColor tint, string text)
    {
        var surface = new ProgramBlockSurface
        {
            Shape = shape,
            Tint = tint,
            CustomMinimumSize = AppTheme.Size(0, 34),
        };
        int side = Mathf.RoundToInt(AppTheme.S(8)), vertical = Mathf.RoundToInt(AppTheme.S(4));
        surface.AddThemeConstantOverride("margin_left", side);
        surface.AddThemeConstantOverride("margin_right", side);
        surface.AddThemeConstantOverride("margin_top", vertical);
        surface.AddThemeConstantOverride("margin_bottom", vertical);
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 2);
        stack.AddChild(UiKit.MonoLabel(text, 11, AppTheme.TextPrimary));
        surface.AddChild(stack);
        return surface;
    }

    /// <summary>
    /// Fills the inputs card on tab 1. Guidance, power saving and density are read from fields so
    /// they survive rebuilds. The callsign is not stored and returns to its default.
    /// </summary>
    private void BuildInputs()
    {
        UiKit.AddCardHeading(_inputsBody, Loc.T("Flight configuration"), Loc.T("Forms retain a readable label, a bounded control, and a live value at every supported width."));
        var callsign = new LineEdit
        {
            PlaceholderText = Loc.T("Vehicle callsign"),
            Text = "Peregrine",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        UiKit.ApplyLineEdit(callsign, new Vector2(0, 44));
        // Fires on Enter. The submitted text is upper-cased with invariant culture before it is
        // shown.
        callsign.TextSubmitted += text => SetActivity(
            Loc.F("CALLSIGN SET · {0}", text.ToUpperInvariant()), AppTheme.AccentBright);
        _inputsBody.AddChild(callsign);
        // _guidanceMode indexes the three labels, with 1 selecting Assist.
        _inputsBody.AddChild(UiKit.ChoiceRow(Loc.T("Guidance"),
            [Loc.T("Manual"), Loc.T("Assist"), Loc.T("Auto")], _guidanceMode, UpdateGuidance));
        _inputsBody.AddChild(UiKit.ToggleRow(Loc.T("Power-saving avionics"), _powerSaving, UpdatePowerSaving));
        _inputsBody.AddChild(UiKit.SliderRow(Loc.T("Display density"), _displayDensity, UpdateDensity));
        // Both the activity text and the formatter lambda print the value with no decimals.
        _inputsBody.AddChild(UiKit.RangedSliderRow(Loc.T("Orbit sections"), 320, 64, 512,
            value => SetActivity(Loc.F("ORBIT SECTIONS · {0:0}", value), AppTheme.AccentBright),
            16, value => $"{value:0}"));
    }

    /// <summary>
    /// Fills the actions card on tab 1. The tab row starts at index 1 and does not store its
    /// selection, so every rebuild returns it to the second tab.
    /// </summary>
    private void BuildNavigation()
    {
        UiKit.AddCardHeading(_actionsBody, Loc.T("Tabs and choices"), Loc.T("The same horizontal overflow behavior is used by real editors and menus."));
        _actionsBody.AddChild(UiKit.TabRow(
            [Loc.T("OVERVIEW"), Loc.T("SYSTEMS"), Loc.T("PAYLOAD"), Loc.T("APPEARANCE"), Loc.T("NOTES")], 1,
            index => SetActivity(Loc.F("TAB {0} SELECTED", index + 1), AppTheme.AccentBright)));

        // Each button gets its own callback. Only RESET reports in warning colour.
        var joined = new UiMergedButtonRow();
        joined.AddButton(Loc.T("UNDO"), () => SetActivity(Loc.T("UNDO PRESSED"), AppTheme.TextPrimary));
        joined.AddButton(Loc.T("REDO"), () => SetActivity(Loc.T("REDO PRESSED"), AppTheme.TextPrimary));
        joined.AddButton(Loc.T("RESET"), () => SetActivity(Loc.T("RESET PRESSED"), AppTheme.Warning));
        _actionsBody.AddChild(joined);
        _actionsBody.AddChild(UiKit.ChoiceRow(Loc.T("Control mode"),
            [Loc.T("Touch"), Loc.T("Pad"), Loc.T("Keys")], 0,
            index => SetActivity(Loc.F("CONTROL MODE · {0}", index + 1), AppTheme.AccentBright)));
    }

    /// <summary>
    /// Fills the status card on tab 1 with a scroll list nested inside the page scroll and a text
    /// editor long enough to scroll.
    /// </summary>
    private void BuildOverflow()
    {
        UiKit.AddCardHeading(_statusBody, Loc.T("Scrollable content"), Loc.T("Edge fades appear only while more content remains beyond the viewport."));
        var rows = new DragScroll { CustomMinimumSize = AppTheme.Size(0, 210), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var rowStack = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        rowStack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        for (int i = 1; i <= 8; i++)
        {
            // A C# for loop shares one i across iterations. Without this copy, every row's
            // callback would report 9, the value i holds after the loop.
            int index = i;
            var row = UiKit.RowCard(() => SetActivity(Loc.F("OVERFLOW ROW {0} TAPPED", index), AppTheme.AccentBright));
            row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // The {0:00} format pads the number, so the first row reads ROW 01.
            row.AddChild(UiKit.BodyLabel(Loc.F("ROW {0:00}  ·  Shared drag-to-scroll and tap cancellation", i)));
            rowStack.AddChild(row);
        }
        rows.AddChild(rowStack);
        // A separate fade for the inner list, measured against its own row stack.
        ScrollEdgeFade.Attach(rows, rowStack);
        _statusBody.AddChild(rows);
        var sample = new StringBuilder();
        // 24 generated lines are more than a 160-high editor shows, so it scrolls.
        for (int line = 1; line <= 24; line++)
            sample.AppendLine(Loc.F("\"line{0:00}\": \"Multi-line text keeps its own draggable scrollbar\",", line));
        var editor = new TextEdit
        {
            Text = sample.ToString(),
            CustomMinimumSize = AppTheme.Size(0, 160),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // Adds whatever Attach returns, not the editor itself.
        _statusBody.AddChild(TextEditTouchScroll.Attach(editor));
    }

    /// <summary>
    /// Stores the value so the next rebuild shows the same choice.
    /// </summary>
    private void UpdateGuidance(int value)
    {
        _guidanceMode = value;
        SetActivity(Loc.T("GUIDANCE MODE UPDATED"), AppTheme.AccentBright);
    }

    /// <summary>
    /// The colour follows the value: success when power saving is on, warning when it is off.
    /// </summary>
    private void UpdatePowerSaving(bool value)
    {
        _powerSaving = value;
        SetActivity(value ? Loc.T("POWER SAVING ENABLED") : Loc.T("FULL BUS POWER"),
            value ? AppTheme.Success : AppTheme.Warning);
    }

    /// <summary>
    /// Stores the value so the next rebuild restores the slider.
    /// </summary>
    private void UpdateDensity(double value)
    {
        _displayDensity = value;
        SetActivity(Loc.T("DISPLAY DENSITY UPDATED"), AppTheme.AccentBright);
    }

    /// <summary>
    /// Fills the actions card on tab 2 with one example of each control state.
    /// </summary>
    private void BuildControlStates()
    {
        UiKit.AddCardHeading(_actionsBody, Loc.T("Control states"), Loc.T("Enabled, selected, disabled, primary, and destructive states come from the shared factories."));
        _actionsBody.AddChild(UiKit.OutlinedButton(Loc.T("STANDARD"),
            () => SetActivity(Loc.T("STANDARD PRESSED"), AppTheme.TextPrimary)));
        _actionsBody.AddChild(UiKit.OutlinedButton(Loc.T("PRIMARY"),
            () => SetActivity(Loc.T("PRIMARY PRESSED"), AppTheme.AccentBright), null, true));
        _actionsBody.AddChild(UiKit.OutlinedButton(Loc.T("DESTRUCTIVE"),
            () => SetActivity(Loc.T("DESTRUCTIVE PRESSED"), AppTheme.Danger), LucideIcons.Trash, false, true));
        // Built without a callback and then disabled.
        var disabled = UiKit.OutlinedButton(Loc.T("DISABLED"));
        disabled.Disabled = true;
        _actionsBody.AddChild(disabled);
        var disabledToggleRow = UiKit.ToggleRow(Loc.T("Disabled toggle"), true, _ => { });
        // Disabled only when the row itself is a BaseButton. Otherwise the row stays interactive.
        if (disabledToggleRow is BaseButton disabledToggle)
            disabledToggle.Disabled = true;
        _actionsBody.AddChild(disabledToggleRow);
        // Not editable, so it shows the read-only field style.
        var readOnlyField = new LineEdit
        {
            Name = "ReadOnlyField",
            Text = Loc.T("Read-only vehicle identifier"),
            Editable = false,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        UiKit.ApplyLineEdit(readOnlyField, new Vector2(0, 44));
        _actionsBody.AddChild(readOnlyField);
    }

    /// <summary>
    /// Fills the inputs card on tab 2. The badge grid's column count is fixed at build time, and a
    /// compact-mode change triggers a rebuild anyway.
    /// </summary>
    private void BuildFeedback()
    {
        UiKit.AddCardHeading(_inputsBody, Loc.T("Semantic feedback"), Loc.T("Color communicates state while labels remain explicit."));
        var badges = new GridContainer
        {
            Columns = UseCompactLayout ? 1 : 2,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        badges.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        badges.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
        badges.AddChild(UiKit.StatusBadge(Loc.T("NOMINAL"), AppTheme.Success));
        badges.AddChild(UiKit.StatusBadge(Loc.T("IN PROGRESS"), AppTheme.AccentBright));
        badges.AddChild(UiKit.StatusBadge(Loc.T("CAUTION"), AppTheme.Warning));
        badges.AddChild(UiKit.StatusBadge(Loc.T("CRITICAL"), AppTheme.DangerBright));
        _inputsBody.AddChild(badges);
        // Bars use a 0 to 1 range, so 0.82 draws 82 % filled.
        _inputsBody.AddChild(UiKit.ProgressBar(0.82, 0, 1, 8, AppTheme.Success));
        _inputsBody.AddChild(UiKit.ProgressBar(0.55, 0, 1, 8, AppTheme.Warning));
        _inputsBody.AddChild(UiKit.ProgressBar(0.24, 0, 1, 8, AppTheme.Danger));
        _inputsBody.AddChild(UiKit.BodyLabel(Loc.T("Warnings use text plus color, never color alone."), 12, AppTheme.TextSecondary));
    }

    /// <summary>
    /// Fills the status card on tab 2 with buttons that open each modal variant.
    /// </summary>
    private void BuildModalExamples()
    {
        UiKit.AddCardHeading(_statusBody, Loc.T("Dialog behavior"), Loc.T("Open the real modal variants and test actions, Escape, backdrop, rotation, and focus blocking."));
        _statusBody.AddChild(UiKit.OutlinedButton(Loc.T("STANDARD MODAL"), OpenDetail, LucideIcons.Info));
        _statusBody.AddChild(UiKit.OutlinedButton(Loc.T("CONFIRM"), OpenConfirm, LucideIcons.Check, true));
        _statusBody.AddChild(UiKit.OutlinedButton(Loc.T("DESTRUCTIVE CONFIRM"), OpenDestructiveConfirm,
            LucideIcons.Trash, false, true));
        _statusBody.AddChild(UiKit.OutlinedButton(Loc.T("NON-BLOCKING PANEL"), OpenNonBlockingDetail, LucideIcons.Expand));
        _statusBody.AddChild(UiKit.OutlinedButton(Loc.T("CONTEXT MENU"), OpenContextMenu, LucideIcons.Ellipsis));
    }

    /// <summary>
    /// Builds a new menu on every call. Item ids are 0 to 2, item 1 is disabled, and only id 0
    /// reports. PopupHide queues the menu for freeing, so each close discards it.
    /// </summary>
    private void OpenContextMenu()
    {
        var menu = OverlayChrome.ActionMenu();
        menu.AddItem(Loc.T("Inspect component"), 0);
        menu.AddItem(Loc.T("Unavailable action"), 1);
        menu.SetItemDisabled(1, true);
        menu.AddSeparator();
        menu.AddItem(Loc.T("Close menu"), 2);
        menu.IdPressed += id =>
        {
            if (id == 0) SetActivity(Loc.T("CONTEXT ACTION SELECTED"), AppTheme.Accent);
        };
        menu.PopupHide += menu.QueueFree;
        // Positioned at the current mouse position.
        OverlayChrome.PopupAt(this, menu, GetGlobalMousePosition());
    }

    /// <summary>
    /// Fills the actions card on tab 3 with deck instruments inside one deck panel.
    /// </summary>
    private void BuildHudComponents()
    {
        UiKit.AddCardHeading(_actionsBody, Loc.T("Flight Deck"), Loc.T("The in-flight instruments. They draw their own dark Deck, which sits over the world in either theme."));

        var deck = new Hud.DeckPanel { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        deck.AddChild(stack);

        // Annunciator grid: four equal cells in two rows.
        var row = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // A 2-column grid with four annunciators fills two rows.
        row.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        row.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
        row.AddChild(LabAnnunciator("SAS", Hud.DeckAnnunciator.Lamp.On));
        row.AddChild(LabAnnunciator("RCS", Hud.DeckAnnunciator.Lamp.Off));
        row.AddChild(LabAnnunciator(Loc.T("TARGET"), Hud.DeckAnnunciator.Lamp.Selected));
        row.AddChild(LabAnnunciator(Loc.T("ABORT"), Hud.DeckAnnunciator.Lamp.Warning));
        stack.AddChild(row);

        // The key hint is omitted in compact layouts. Touch mode is read once, at build time.
        var map = new Hud.DeckKey
        {
            Text = Loc.T("MAP"), Hint = UseCompactLayout ? "" : "M", Touch = TouchKeys,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        map.Pressed += () => SetActivity(Loc.T("DECK MAP PRESSED"), AppTheme.AccentBright);
        stack.AddChild(map);

        // Two gauges, mirroring the flight HUD's engine/fuel readout.
        var fuel = new Hud.DeckBar { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // The fill fraction is given separately from the text, so the two values must be kept
        // consistent by hand.
        fuel.Set(Loc.T("Fuel"), "62 %", 0.62f, AppTheme.Deck.Ink);
        stack.AddChild(fuel);
        var heat = new Hud.DeckBar { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        heat.Set(Loc.T("Engine"), "812 K", 0.68f, AppTheme.Deck.Amber);
        stack.AddChild(heat);

        // Moves in 0.05 steps from 0.65. The P0 format turns 0.65 into 65 %.
        var throttle = new Hud.DeckTape
        {
            Horizontal = true, Interactive = true, Step = 0.05f, Value = 0.65f,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ValueChanged = value => SetActivity(Loc.F("THROTTLE {0:P0}", value), AppTheme.AccentBright),
        };
        stack.AddChild(throttle);

        _actionsBody.AddChild(deck);
    }

    /// <summary>
    /// The lamp captured at creation decides whether a press toggles. For example, SAS starts On,
    /// becomes Off, and keeps flipping, while TARGET and ABORT only report the press.
    /// </summary>
    private Hud.DeckAnnunciator LabAnnunciator(string text, Hud.DeckAnnunciator.Lamp lamp)
    {
        var key = new Hud.DeckAnnunciator
        {
            Text = text, State = lamp, Touch = TouchKeys,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        key.Pressed += () =>
        {
            // Only toggle keys flip; alarms and status lamps toggle nothing here.
            if (lamp is Hud.DeckAnnunciator.Lamp.On or Hud.DeckAnnunciator.Lamp.Off)
                key.State = key.State == Hud.DeckAnnunciator.Lamp.On
                    ? Hud.DeckAnnunciator.Lamp.Off : Hud.DeckAnnunciator.Lamp.On;
            SetActivity(Loc.F("DECK {0} PRESSED", text), AppTheme.AccentBright);
        };
        return key;
    }

    /// <summary>
    /// Fills the inputs card on tab 3 with fixture gauges and facts.
    /// </summary>
    private void BuildDataComponents()
    {
        UiKit.AddCardHeading(_inputsBody, Loc.T("Vehicle summary"), Loc.T("Reusable metric, gauge, and facts components use fixture data here."));
        _inputsBody.AddChild(UiKit.Gauge(Loc.T("Signal link"), 0.96, AppTheme.TextPrimary));
        _inputsBody.AddChild(UiKit.Gauge(Loc.T("Battery bus"), 0.72, AppTheme.Success));
        _inputsBody.AddChild(UiKit.Gauge(Loc.T("Thermal margin"), 0.43, AppTheme.Warning));
        _inputsBody.AddChild(UiKit.FactsGrid(
        [
            (Loc.T("APOAPSIS"), "184.2 km"), (Loc.T("TWR"), "1.34"), (Loc.T("CREW"), "3 / 3"), (Loc.T("NEXT EVENT"), "T− 02:18"),
        ]));
    }

    /// <summary>
    /// Fills the status card on tab 3. The viewport and flag facts are read when the card is built.
    /// </summary>
    private void BuildResponsiveContract()
    {
        UiKit.AddCardHeading(_statusBody, Loc.T("Responsive contract"), Loc.T("The same component tree is validated at every supported viewport."));
        _statusBody.AddChild(UiKit.FactsGrid(
        [
            (Loc.T("VIEWPORT"), $"{AppTheme.ViewportSize.X:0} × {AppTheme.ViewportSize.Y:0}"),
            (Loc.T("COMPACT"), UseCompactLayout ? Loc.T("YES") : Loc.T("NO")),
            (Loc.T("PORTRAIT"), AppTheme.IsPortrait ? Loc.T("YES") : Loc.T("NO")),
            (Loc.T("MOBILE"), AppTheme.IsMobile ? Loc.T("YES") : Loc.T("NO")),
        ]));
        _statusBody.AddChild(UiKit.BodyLabel(Loc.T("Sample paragraph: a long sentence wraps inside its card instead of widening it."), 13, AppTheme.TextSecondary));
        // The button calls RefreshResponsiveLayout, the same path used after a layout change.
        _statusBody.AddChild(UiKit.OutlinedButton(Loc.T("REFRESH LAYOUT"), RefreshResponsiveLayout, LucideIcons.RotateCw));
        _statusBody.AddChild(UiKit.StatusBadge(Loc.T("SAFE AREA APPLIED"), AppTheme.Success));
    }

    /// <summary>
    /// Returns without effect when the label is null or already freed. Otherwise the text passes
    /// through SectionText before display.
    /// </summary>
    private void SetActivity(string text, UiColor tint)
    {
        if (!GodotObject.IsInstanceValid(_activity)) return;
        _activity!.Text = UiKit.SectionText(text);
    }

    /// <summary>
    /// Opens a standard 500-wide modal. Its toggle and choice have empty callbacks. APPLY reports
    /// and then closes, while CLOSE only closes.
    /// </summary>
    private void OpenDetail()
    {
        var modal = UiModal.Open(this, Loc.T("COMPONENT DETAIL"), 500);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T("This dialog is the same UiModal used by the builder, menus, and flight HUD. Resize or rotate while it is open to test reflow.")));
        modal.Content.AddChild(UiKit.ToggleRow(Loc.T("Keep diagnostics visible"), true, _ => { }));
        modal.Content.AddChild(UiKit.ChoiceRow(Loc.T("Severity"), [Loc.T("Info"), Loc.T("Warn"), Loc.T("Critical")], 0, _ => { }));
        modal.AddAction(Loc.T("CLOSE"), modal.Close);
        modal.AddAction(Loc.T("APPLY"), () => { SetActivity(Loc.T("DETAIL SETTINGS APPLIED"), AppTheme.Success); modal.Close(); }, true);
    }

    /// <summary>
    /// The callback runs only when the confirm action is chosen.
    /// </summary>
    private void OpenConfirm()
    {
        UiModal.Confirm(this, Loc.T("CONFIRM ACTION"),
            Loc.T("This is the production confirmation component."), Loc.T("CONFIRM"),
            () => SetActivity(Loc.T("ACTION CONFIRMED"), AppTheme.Success));
    }

    /// <summary>
    /// Passes true as the final argument, unlike OpenConfirm, and reports in danger colour.
    /// </summary>
    private void OpenDestructiveConfirm()
    {
        UiModal.Confirm(this, Loc.T("DELETE COMPONENT STATE"),
            Loc.T("Destructive confirmations use explicit language and danger styling."), Loc.T("DELETE"),
            () => SetActivity(Loc.T("DESTRUCTIVE ACTION CONFIRMED"), AppTheme.Danger), true);
    }

    private void OpenNonBlockingDetail()
    {
        // A 420-wide non-blocking panel placed on the right, so input outside it still reaches the
        // screen.
        var modal = UiModal.OpenNonBlocking(this, Loc.T("NON-BLOCKING PANEL"), 420, true, UiModal.Placement.Right, null, 150);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Canvas input remains available outside this card.")));
        modal.AddAction(Loc.T("CLOSE"), modal.Close);
    }

    /// <summary>
    /// Restores the tab, segment and form defaults and rebuilds. The layout mode and cached scale
    /// are left untouched.
    /// </summary>
    private void ResetLab()
    {
        _selectedTab = 0;
        _selectedChip = 0;
        _guidanceMode = 1;
        _powerSaving = true;
        _displayDensity = 0.64;
        BuildContent();
    }

    /// <summary>
    /// Clamps the index, so 7 selects tab 3 and -1 selects tab 0, then rebuilds.
    /// </summary>
    public void DevSelectTab(int index) { _selectedTab = SystemMath.Clamp(index, 0, 3); BuildContent(); }

    /// <summary>
    /// Iterates the array GetChildren returns, so removing children inside the loop is fine.
    /// RemoveChild empties the parent at once, and QueueFree defers destruction to the end of the
    /// frame.
    /// </summary>
    private static void Clear(Node parent)
    {
        foreach (Node child in parent.GetChildren()) { parent.RemoveChild(child); child.QueueFree(); }
    }
}
