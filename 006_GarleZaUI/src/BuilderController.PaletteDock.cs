/*
 * Ends a DRAW decal session and builds and lays out the builder's palette dock. Finishing a
 * session commits the paint, then shares LeaveDrawCategory with the confirmed discard path.
 * BuildPaletteDock records the orientation it was built for and builds a category key (portrait or
 * landscape phone) or a tab strip (other landscape), then the palette. LayoutPaletteDock rebuilds
 * the whole dock whenever those recorded flags stop matching the theme, and otherwise only adjusts
 * padding, size and visibility. Tab-strip scroll keys and revealing the active tab are driven by
 * scrollbar and resize callbacks and a deferred retry guarded by a pending flag.
 */
namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using GarleZa.Engine;
using GarleZa.Core.Rocket.Decal;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Engine.Audio;
using Label = Godot.Label;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Commits the paint when there is content, a curve or a decal being edited, then leaves DRAW
    /// and offers a toast whose KEEP DRAWING action reopens the resulting decal.
    /// </summary>
    internal void FinishDrawSession()
    {
        // Counted before the commit so a newly added decal shows up as growth of the list.
        int beforeCount = _blueprint.Decals.Count;
        bool editedExisting = _editingDrawTemplate is not null;
        // A failed commit returns at once, so the user stays in DRAW with the paint intact. With
        // no paint object the commit is skipped and the session just closes.
        if (_paint is { } paint && (paint.HasContent || paint.HasCurve || editedExisting)
            && !CommitDrawDecal())
            return;

        LeaveDrawCategory();

        // An edit counts even though the decal count stays the same; a new drawing needs the count
        // to grow, for example from 4 before to 5 after.
        bool newDrawingAddedOrUpdated = editedExisting || _blueprint.Decals.Count > beforeCount;
        if (SelectedDecal() is { } added && newDrawingAddedOrUpdated && CanEditDrawing(added))
        {
            // The action keeps only the instance id, so the decal is looked up again when the
            // toast is tapped.
            string instanceId = added.InstanceId;
            ShowBuilderToast(editedExisting ? Loc.T("Drawing updated") : Loc.T("Drawing added"),
                Loc.T("KEEP DRAWING"), LucideIcons.Pencil,
                () => TryEditDecalOnDoubleTap(instanceId));
        }
    }

    /// <summary>
    /// Leaves DRAW at once when nothing would be lost; otherwise asks first, and the confirmation
    /// text depends on whether an existing decal was being edited.
    /// </summary>
    private void DiscardDrawSession()
    {
        bool hasContent = _paint is { } paint && (paint.HasContent || paint.HasCurve);
        bool hasExisting = _editingDrawTemplate is not null;
        if (!hasContent && !hasExisting)
        {
            LeaveDrawCategory();
            return;
        }

        UiModal.Confirm(_host,
            hasExisting ? Loc.T("Discard changes?") : Loc.T("Discard drawing?"),
            hasExisting
                ? Loc.T("The decal goes back to how it was before you started editing it.")
                : Loc.T("Everything drawn since you opened DRAW will be removed."),
            Loc.T("DISCARD"), () =>
            {
                // Runs only if the user confirms DISCARD; cancelling the dialog leaves the session
                // and its paint untouched.
                _paint?.Clear();
                RestoreEditedDrawing();
                UiAudio.Instance?.PlayDelete();
                LeaveDrawCategory();
            }, destructive: true);
    }

    /// <summary>DONE’s tail: back to the category DRAW was opened from, palette and FAB
    /// rebuilt, overlay cleared - shared with the discard path.</summary>
    private void LeaveDrawCategory()
    {
        // A stored category of 3 is not reselected and maps to 0 instead; any other stored value
        // is selected again as it is.
        int category = _decalCategoryBeforeDraw == 3
            ? 0
            : _decalCategoryBeforeDraw;
        SelectDecalCategory(category);
        // Rebuilt after the category switch so the palette shows that category's contents rather
        // than the drawing tools.
        RebuildPalette();
        RefreshFabVisibility();
        _canvas?.QueueRedraw();
    }


/// <summary>Draw-mode tooltip hint for the active paint tool: tap vs drag, the point
/// choices for paths, the hold-to-snap escape, and - on desktop - the modifier keys and
/// the [ ] brush size.</summary>
private static string PaintHint(PaintTool tool, int anchors)
{
    // Desktop hints say Click where mobile hints say Tap; the desktop flag also adds modifier-key
    // advice.
    string tap = AppTheme.IsMobile ? Loc.T("Tap") : Loc.T("Click");
    bool desktop = !AppTheme.IsMobile;
    // For the curve tool the hint follows the anchor count: 0 asks for points, 1 or 2 asks for
    // more, and 3 or more offers closing the path. The default arm covers the brush and any tool
    // not listed.
    return tool switch
    {
        PaintTool.Eraser => Loc.T("Drag over paint to erase it."),
        PaintTool.Fill => Loc.F("{0} an area to fill it with color.", tap),
        PaintTool.Line => desktop ? Loc.T("Drag to draw a line. Shift snaps the angle.")
                                  : Loc.T("Drag to draw a line."),
        PaintTool.Rectangle => desktop
            ? Loc.T("Drag to draw a rectangle. Shift makes a square.")
            : Loc.T("Drag to draw a rectangle."),
        PaintTool.Ellipse => desktop
            ? Loc.T("Drag to draw an ellipse. Shift makes a circle.")
            : Loc.T("Drag to draw an ellipse."),
        PaintTool.Curve => anchors == 0
            ? Loc.F("{0} to place points. Drag a point to move it.", tap)
            : anchors >= 3
                ? Loc.F("{0} the first point to close the path, or paint it.", tap)
                : Loc.F("{0} to add more points, then paint the path.", tap),
        PaintTool.Eyedropper => Loc.F("{0} anywhere on the rocket to pick its color.", tap),
        _ => desktop
            ? Loc.T("Drag to paint. [ and ] change the size. Hold still to snap a shape.")
            : Loc.T("Drag to paint. Hold still to snap a shape."),
    };
}


private void BuildPaletteDock()
{
    // These two flags record the layout this dock was built for; LayoutPaletteDock compares them
    // with the current theme to decide whether to rebuild.
    _builtForPortrait = AppTheme.IsPortrait;
    _builtForLandscapePhone = LandscapePhonePalette;
    var dock = new PanelContainer();
    _paletteDock = dock;
    // Any resize re-centers the BACK grip over the portrait dock.
    dock.Resized += CenterBackOverPortraitDock;
    // Stop consumes pointer input over the dock so it does not reach controls behind it.
    dock.MouseFilter = Control.MouseFilterEnum.Stop;
    var chrome = EditorTopBarChrome.DockStyle(
        _builtForPortrait ? EditorTopBarChrome.DockEdge.Top : EditorTopBarChrome.DockEdge.Left);
    chrome.BgColor = AppTheme.Surface;
    dock.AddUiStyleboxOverride("panel", chrome);
    TooltipPlacement.MarkBand(dock, _builtForPortrait);
    AttachPaletteDockToParent(dock);

    var column = new VBoxContainer();
    column.AddThemeConstantOverride("separation", 0);
    column.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    column.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
    dock.AddChild(column);

    // Top and bottom padding apply only to the landscape dock; the portrait dock gets none.
    int topPad = _builtForPortrait ? 0 : Mathf.RoundToInt(AppTheme.S(4));
    var pad = new MarginContainer();
    _paletteDockPad = pad;
    // Needs _paletteDockPad assigned just above; the same helper reruns on every layout pass to
    // follow safe-area changes.
    ApplyPaletteDockSidePadding();
    pad.AddThemeConstantOverride("margin_top", topPad);
    pad.AddThemeConstantOverride("margin_bottom", topPad);
    pad.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    pad.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
    column.AddChild(pad);

    // A landscape phone lays the category key and palette side by side; the other layouts stack
    // them.
    BoxContainer layout = _builtForLandscapePhone
        ? new HBoxContainer()
        : new VBoxContainer();
    layout.AddThemeConstantOverride("separation",
        Mathf.RoundToInt(AppTheme.S(_builtForLandscapePhone ? 8 : 2)));
    layout.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    layout.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
    pad.AddChild(layout);

    List<PaletteTab> tabs;
    using (PerfProbe.Measure("Builder.Palette.Tabs")) tabs = ActiveTabs();
    // Falls back to the first tab when none is active or the active one is no longer offered; with
    // zero tabs the active tab stays as it was.
    if (tabs.Count > 0 && (_activeTab == default || !tabs.Contains(_activeTab)))
        _activeTab = tabs[0];

    // Clears references left by an earlier build and closes its popup, since each layout below
    // fills in only some of these fields.
    _categoryButton = null;
    _categoryIcon = null;
    _partSearchKey = null;
    _categoryPopup?.Close();
    _categoryPopup = null;
    _tabsScroll = null;
    _tabs = null;
    _tabsScrollBack = null;
    _tabsScrollForward = null;
    if (_builtForPortrait || _builtForLandscapePhone)
        BuildCategoryKey(layout, tabs);
    else
        BuildLandscapeTabsRow(layout, tabs);

    var scroll = new ScrollContainer();
    _paletteScroll = scroll;
    // Portrait scrolls only vertically and landscape only horizontally; landscape phones, and
    // mobile portrait, hide the bar but still scroll.
    scroll.HorizontalScrollMode = _builtForPortrait
        ? ScrollContainer.ScrollMode.Disabled
        : _builtForLandscapePhone
            ? ScrollContainer.ScrollMode.ShowNever
            : ScrollContainer.ScrollMode.Auto;
    scroll.VerticalScrollMode = !_builtForPortrait
        ? ScrollContainer.ScrollMode.Disabled
        : AppTheme.IsMobile
            ? ScrollContainer.ScrollMode.ShowNever
            : ScrollContainer.ScrollMode.Auto;
    scroll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    scroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
    layout.AddChild(scroll);
    // Only Auto mode can show a bar, so only then is room reserved for it.
    if (scroll.HorizontalScrollMode == ScrollContainer.ScrollMode.Auto)
        ReserveScrollBarRoom(layout, scroll);

    _palette = new VBoxContainer();
    _palette.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
    _palette.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
    _palette.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    scroll.AddChild(_palette);
    if (_builtForPortrait)
        ScrollEdgeFade.Attach(scroll, _palette, 28f);
    else
        ScrollEdgeFade.AttachHorizontal(scroll, _palette, FabSideTouch);

    // Must run after _palette exists, since the rebuild fills that container.
    using (PerfProbe.Measure("Builder.Palette.Rebuild")) RebuildPalette();
    _shownPaletteTab = _activeTab;
    HighlightActiveTab();
    // Only the landscape tab strip needs scrolling to the active tab; on a landscape phone there
    // is no strip and the deferred attempt returns early.
    if (!_builtForPortrait)
        RevealActiveTab();

    LayoutPaletteDock();
}

/// <summary>
/// Portrait puts the dock first in the middle row at full height; otherwise it is appended to the
/// canvas column and shrinks to its minimum height at the end.
/// </summary>
private void AttachPaletteDockToParent(Control dock)
{
    if (_builtForPortrait)
    {
        _middleRow.AddChild(dock);
        _middleRow.MoveChild(dock, 0);
        dock.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        dock.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        return;
    }

    _canvasColumn.AddChild(dock);
    dock.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    dock.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
}

/// <summary>
/// Skips a pad that is missing or already freed. Left margin is the outer gap plus the left safe
/// inset, for example 8 + 20 = 28; the right margin is 0 while the right inspector is docked.
/// </summary>
private void ApplyPaletteDockSidePadding()
{
    if (_paletteDockPad is null || !GodotObject.IsInstanceValid(_paletteDockPad)) return;
    int outer = _builtForPortrait ? 0 : Mathf.RoundToInt(AppTheme.S(8));
    var (leftSafe, rightSafe) = EditorTopBarChrome.SafeSides(_builtForPortrait
        ? EditorTopBarChrome.DockEdge.Top
        : EditorTopBarChrome.DockEdge.Left);
    SetMarginIfChanged(_paletteDockPad, "margin_left", outer + leftSafe);
    SetMarginIfChanged(_paletteDockPad, "margin_right",
        RightInspectorDocked ? 0 : rightSafe);
}

/// <summary>
/// After a rebuild, BuildPaletteDock calls back here with freshly recorded flags, so the second
/// pass goes on to sizing instead of rebuilding again.
/// </summary>
private void LayoutPaletteDock()
{
    if (_paletteDock is null) return;
    if (_builtForPortrait != AppTheme.IsPortrait
        || _builtForLandscapePhone != LandscapePhonePalette)
    {
        _paletteDock.QueueFree();
        _paletteDock = null;
        _tabsScroll = null;
        _tabs = null;
        _paletteScroll = null;
        _palette = null;
        _categoryButton = null;
        _categoryIcon = null;
        _categoryPopup?.Close();
        _categoryPopup = null;
        BuildPaletteDock();
        return;
    }

    ApplyPaletteDockSidePadding();

    // Portrait fixes the dock's width and landscape its height; the focused draw dock takes the
    // launch-stat width as its height.
    _paletteDock.CustomMinimumSize = AppTheme.IsPortrait
        ? new Vector2(PaletteDockWidthPortrait, 0f)
        : new Vector2(0f, FocusedDrawDock ? AppTheme.S(DesktopLaunchStatWidth) : PaletteDockHeight);
    // Hides the tab row (the strip's parent) while the focused draw dock is shown and restores it
    // afterwards, writing only when the visibility actually changes.
    if (_tabsScroll?.GetParent() is Control tabsReserve
        && tabsReserve.Visible == FocusedDrawDock)
        tabsReserve.Visible = !FocusedDrawDock;
    // The landscape-phone category key and search key follow the same rule, each checked for
    // having been freed first.
    if (_builtForLandscapePhone && _categoryButton is not null
        && GodotObject.IsInstanceValid(_categoryButton)
        && _categoryButton.Visible == FocusedDrawDock)
        _categoryButton.Visible = !FocusedDrawDock;
    if (_builtForLandscapePhone && _partSearchKey is not null
        && GodotObject.IsInstanceValid(_partSearchKey)
        && _partSearchKey.Visible == FocusedDrawDock)
        _partSearchKey.Visible = !FocusedDrawDock;
}

/// <summary>
/// True only in draw mode on mobile in landscape, where the dock shows nothing but drawing tools.
/// </summary>
private bool FocusedDrawDock => IsDecalDrawModeActive && AppTheme.IsMobile && !AppTheme.IsPortrait;

private void BuildLandscapeTabsRow(Control parent, List<PaletteTab> tabs)
{
    // Landscape row: search key, a rule, then the tab strip between two sticky scroll keys.
    _tabsScroll = new DragScroll { Horizontal = true, HideBar = true };
    _tabsScroll.CustomMinimumSize = new Vector2(0f, PaletteTabHeight);
    _tabsScroll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

    var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
    row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
    parent.AddChild(row);
    row.AddChild(MakePartSearchKey(false));
    row.AddChild(MakeTabStripRule());
    _tabsScrollBack = MakeTabStripKey(LucideIcons.ChevronLeft, -1);
    row.AddChild(_tabsScrollBack);
    row.AddChild(_tabsScroll);
    _tabsScrollForward = MakeTabStripKey(LucideIcons.ChevronRight, +1);
    row.AddChild(_tabsScrollForward);
    // Bar range changes, scrolling and row resizes all recompute whether the end keys show and
    // whether each is greyed.
    var strip = _tabsScroll.GetHScrollBar();
    strip.Changed += RefreshTabStripKeys;
    strip.ValueChanged += _ => RefreshTabStripKeys();
    row.Resized += RefreshTabStripKeys;

    _tabs = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
    _tabs.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
    _tabsScroll.AddChild(_tabs);
    ScrollEdgeFade.AttachHorizontal(_tabsScroll, _tabs, 28f);
    // One style serves every state: the active tab is marked by its selection face.
    UiStyleBox tabStyle = PaletteTabStyle(false);
    foreach (var t in tabs)
    {
        var tab = new Button();
        tab.Text = LabelFor(t);
        tab.FocusMode = Control.FocusModeEnum.None;
        tab.MouseFilter = Control.MouseFilterEnum.Stop;
        tab.AddThemeFontOverride("font", AppTheme.HeadingFont);
        tab.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
        tab.AddThemeConstantOverride("h_separation", 0);
        tab.AddUiStyleboxOverride("normal", tabStyle);
        tab.AddUiStyleboxOverride("hover", tabStyle);
        tab.AddUiStyleboxOverride("pressed", tabStyle);
        tab.AddUiStyleboxOverride("focus", AppTheme.EmptyFocus());
        tab.AddUiStyleboxOverride("disabled", tabStyle);
        tab.AddChild(new DeckSelectionFace
        {
            Selected = t == _activeTab,
            Framed = false,
            ShowsHover = false,
            Unit = AppTheme.S(1f),
            Group = PaletteTabGroup,
        });
        // Each tab's handler activates the tab it was built for.
        PaletteTab captured = t;
        tab.Pressed += () => SetActiveTab(captured);
        _tabs.AddChild(tab);
    }
}

/// <summary>One sticky end key of the tab strip: invisible until the strip really
/// overflows.</summary>
private Button MakeTabStripKey(string glyph, int direction)
{
    // Starts hidden; RefreshTabStripKeys shows it once the tabs overflow.
    var key = new Button { Text = glyph };
    key.TooltipText = direction < 0 ? Loc.T("Previous categories") : Loc.T("More categories");
    key.Visible = false;
    EditorTopBarChrome.StyleIconButton(key, AppTheme.TextSecondary,
        14, 28f);
    key.Pressed += () =>
    {
        if (_tabsScroll is null) return;
        // A step: 60% of the visible window.
        int step = Mathf.RoundToInt(_tabsScroll.Size.X * 0.6f);
        _tabsScroll.ScrollHorizontal += direction * Math.Max(1, step);
    };
    return key;
}

/// <summary>Scrolls the tab strip onto the active tab. Deferred because the strip's
/// layout settles after it is built; the strip's callbacks retry while the target tab
/// is still unsized.</summary>
private void RevealActiveTab()
{
    // The pending flag keeps retries going until one attempt succeeds, and clears only then.
    _revealActiveTabPending = true;
    Callable.From(TryRevealActiveTab).CallDeferred();
}

private void TryRevealActiveTab()
{
    if (!_revealActiveTabPending || _tabsScroll is null || _tabs is null
        || !GodotObject.IsInstanceValid(_tabsScroll)) return;
    // The index counts only Button children, so any other child of the strip does not shift the
    // match.
    int index = ActiveTabIndex();
    Button? target = null;
    int i = 0;
    for (int c = 0; c < _tabs.GetChildCount(); c++)
        if (_tabs.GetChild(c) is Button b)
            if (i++ == index) target = b;
    float width = _tabsScroll.Size.X;
    // A missing or still unsized target returns with the flag still set, so the next
    // RefreshTabStripKeys call tries again.
    if (target is null || target.Size.X <= 0 || width <= 0) return;
    _revealActiveTabPending = false;
    // Keeps a margin around the tab. For a tab at x 400 and 100 wide, a 28 pad, scroll 0 and a 300
    // window, right is 528, past 300, so scroll becomes 228.
    float pad = AppTheme.S(28f);
    float left = target.Position.X - pad;
    float right = target.Position.X + target.Size.X + pad;
    int sx = _tabsScroll.ScrollHorizontal;
    if (left < sx) _tabsScroll.ScrollHorizontal = Math.Max(0, Mathf.FloorToInt(left));
    else if (right > sx + width) _tabsScroll.ScrollHorizontal = Mathf.CeilToInt(right - width);
}

/// <summary>Keys show only while the tabs overflow the room left in the row, and each
/// is greyed at its end of the scroll range. Fed by the strip's Changed and ValueChanged
/// callbacks and the row's Resized.</summary>
private void RefreshTabStripKeys()
{
    // Every strip callback first retries a pending reveal, since these fire once the layout
    // settles.
    TryRevealActiveTab();
    if (_tabsScroll is null || _tabs is null || _tabsScrollBack is null
        || _tabsScrollForward is null || !GodotObject.IsInstanceValid(_tabsScrollBack)) return;
    // Room for the strip: the row's width minus every other visible child and its gap.
    var row = (Control)_tabsScroll.GetParent();
    float available = row.Size.X;
    int separation = row.GetThemeConstant("separation");
    foreach (Node child in row.GetChildren())
        if (child is Control c && c.Visible && c != _tabsScroll
            && c != _tabsScrollBack && c != _tabsScrollForward)
            available -= c.GetCombinedMinimumSize().X + separation;
    float need = _tabs.GetCombinedMinimumSize().X;
    // The half-pixel tolerance stops rounding from flickering the keys on and off at an exact fit.
    bool active = need > available + 0.5f;
    if (_tabsScrollBack.Visible != active) _tabsScrollBack.Visible = active;
    if (_tabsScrollForward.Visible != active) _tabsScrollForward.Visible = active;
    if (!active) return;
    var bar = _tabsScroll.GetHScrollBar();
    // The range ends at MaxValue minus Page, so the forward key greys once the last window is in
    // view.
    bool atStart = bar.Value <= 0.5;
    bool atEnd = bar.Value >= bar.MaxValue - bar.Page - 0.5;
    if (_tabsScrollBack.Disabled != atStart) _tabsScrollBack.Disabled = atStart;
    if (_tabsScrollForward.Disabled != atEnd) _tabsScrollForward.Disabled = atEnd;
}

/// <summary>
/// Fully transparent fill and border; only the bottom border width, at least 1 pixel, and the
/// content margins shape the tab.
/// </summary>
private static UiStyleBox PaletteTabStyle(bool active) => new()
{
    BgColor = new Color(0, 0, 0, 0),
    BorderColor = new Color(0, 0, 0, 0),
    BorderWidthBottom = Math.Max(1, Mathf.RoundToInt(AppTheme.S(2.5f))),
    ContentMarginLeft = AppTheme.S(8),
    ContentMarginRight = AppTheme.S(8),
    ContentMarginTop = AppTheme.S(2),
    ContentMarginBottom = AppTheme.S(2),
};

private void BuildCategoryKey(Control parent, List<PaletteTab> tabs)
{
    // The popup keeps its own copy of the tab list, so later changes to the caller's list do not
    // reach it.
    _categoryPopupTabs = new List<PaletteTab>(tabs);
    _categoryButton = new Button
    {
        Name = "PartCategoryKey",
        FocusMode = Control.FocusModeEnum.None,
        TooltipText = Loc.F("Part category: {0}", LabelFor(PortraitCategoryButtonTab())),
    };
    // A landscape phone gets a fixed-width key against the left edge, styled for a right-hand
    // edge; portrait gets a full-width key 28 tall, styled for a bottom edge.
    if (_builtForLandscapePhone)
    {
        _categoryButton.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        _categoryButton.SizeFlagsVertical = Control.SizeFlags.Fill;
        _categoryButton.CustomMinimumSize = AppTheme.Size(PaletteCategoryKeyBaseWidth, 0f);
        EditorTopBarChrome.StyleDockHeaderButton(
            _categoryButton, Side.Right);
    }
    else
    {
        _categoryButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _categoryButton.CustomMinimumSize = AppTheme.Size(0, 28);
        EditorTopBarChrome.StyleDockHeaderButton(
            _categoryButton, Side.Bottom);
    }
    _categoryIcon = UiKit.IconLabel(PortraitCategoryButtonText(),
        AppTheme.IsMobile ? 24 : 16, AppTheme.TextPrimary);
    _categoryIcon.HorizontalAlignment = HorizontalAlignment.Center;
    _categoryIcon.VerticalAlignment = VerticalAlignment.Center;
    _categoryIcon.MouseFilter = Control.MouseFilterEnum.Ignore;
    _categoryIcon.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    _categoryButton.AddChild(_categoryIcon);
    _categoryButton.Pressed += OpenCategoryPopup;
    parent.AddChild(_categoryButton);
    parent.AddChild(MakePartSearchKey(true));
    // Height is synced first, then the key's label and context reflect the current category.
    SyncCategoryKeyHeight();
    RefreshCategoryContext();
}

/// <summary>Matches the category key's height to the launch-stats grip while that is
/// shown, never below the key's own minimum height.</summary>
private void SyncCategoryKeyHeight()
{
    // Not applied on landscape phones, whose key fills the row's height. With a visible grip 40
    // tall and S(28) = 28, the key becomes 40.
    if (_categoryButton is null || !GodotObject.IsInstanceValid(_categoryButton)
        || _builtForLandscapePhone) return;
    float grip = _launchStatsHost is not null && _launchStatsHost.Visible
        ? _launchStatsHost.Size.Y : 0f;
    float target = Mathf.Max(AppTheme.S(28f), grip);
    if (!Mathf.IsEqualApprox(_categoryButton.CustomMinimumSize.Y, target))
        _categoryButton.CustomMinimumSize = new Vector2(0, target);
}

/// On mobile the category key toggles the category bar; elsewhere it toggles a modal
/// grid of category tiles.
private void OpenCategoryPopup()
{
    // Mobile flips the category bar's open flag; on desktop a second press closes the open popup
    // instead of stacking another.
    if (_categoryButton is null) return;
    if (AppTheme.IsMobile)
    {
        _categoryBarOpen = !_categoryBarOpen;
        RefreshCategoryContext();
        return;
    }
    if (_categoryPopup is not null)
    {
        _categoryPopup.Close();
        return;
    }
    UiModal? popup = null;
    // Tiles are built before the modal exists; their handlers read the popup variable when
    // pressed, after it is assigned below.
    var tiles = new List<Button>(_categoryPopupTabs!.Count);
    float tileWidth = 0f;
    foreach (PaletteTab displayed in _categoryPopupTabs)
    {
        PaletteTab target = displayed;
        Button tile = UiKit.LeadIconDialogButton(PortraitCategoryPopupText(displayed),
            IconFor(displayed), () =>
            {
                popup?.Close();
                SetActiveTab(target);
            }, displayed == _activeTab, 18);
        tile.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        tileWidth = Mathf.Max(tileWidth, tile.CustomMinimumSize.X);
        // Each tile's natural width is recorded and then cleared so the grid, not the tile,
        // decides the width.
        tile.CustomMinimumSize = new Vector2(0, tile.CustomMinimumSize.Y);
        tiles.Add(tile);
    }
    int gap = Mathf.RoundToInt(AppTheme.S(8));
    // Width for three columns. With tiles 120 wide and gap 8 that is 376; at UiScale 1 the modal
    // asks for 408 unless the base width is larger.
    float naturalWidth = 3 * tileWidth + 2 * gap;
    float width = Mathf.Max(CategoryPopupBaseWidth, naturalWidth / AppTheme.UiScale + 32f);
    popup = UiModal.Open(_host, Loc.T("PART CATEGORIES"), width);
    popup.CloseOnBackdropTap = true;
    _categoryPopup = popup;
    // Clears the field only if it still points at this popup, so closing an older modal cannot
    // drop a newer one.
    popup.Closing += () =>
    {
        if (ReferenceEquals(_categoryPopup, popup))
            _categoryPopup = null;
    };
    // Narrow modals collapse the same fixed-size tiles to fewer columns instead of
    // silently forcing the grid past the modal edge.
    var grid = new GridContainer
    {
        Columns = 1,
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
    };
    grid.AddThemeConstantOverride("h_separation", gap);
    grid.AddThemeConstantOverride("v_separation", gap);
    // Columns are recomputed on every resize, so the grid follows the modal's final width.
    grid.Resized += () => FitCategoryColumns(grid, tileWidth, gap);
    popup.Content.AddChild(grid);
    foreach (Button tile in tiles) grid.AddChild(tile);
}

/// Picks one to three columns: as many tiles as fit the grid's width.
private static void FitCategoryColumns(GridContainer grid, float tileWidth, int gap)
{
    // A 376 grid with 120 tiles and gap 8 gives (376 + 8 + 2) / 128 = 3.01, so 3 columns; the
    // extra 2 absorbs rounding. Results are clamped to 1 to 3.
    int columns = Mathf.Clamp(Mathf.FloorToInt((grid.Size.X + gap + 2f) / (tileWidth + gap)), 1, 3);
    if (grid.Columns != columns) grid.Columns = columns;
}

/// Adds a spacer right after the scroll container that follows its horizontal bar's
/// visibility.
private static void ReserveScrollBarRoom(Container parent, ScrollContainer scroll)
{
    var room = new Control { Name = "ScrollBarRoom", MouseFilter = Control.MouseFilterEnum.Ignore };
    parent.AddChild(room);
    // The spacer sits directly after the scroll container in the parent's order.
    parent.MoveChild(room, scroll.GetIndex() + 1);
    var bar = scroll.GetHScrollBar();
    bar.VisibilityChanged += SyncRoom;
    SyncRoom();
    // While the bar is visible the spacer's minimum width matches the bar's minimum width; when
    // the bar hides it drops to zero.
    void SyncRoom() => room.CustomMinimumSize = new Vector2(
        bar.Visible ? bar.GetCombinedMinimumSize().X : 0f, 0f);
}
}
