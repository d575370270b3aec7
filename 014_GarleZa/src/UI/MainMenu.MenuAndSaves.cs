/*
 * Builds the main menu and the career or sandbox saves list, and keeps the Continue button pointed
 * at the newest save. ClearStack chooses where each screen is built: the scrolling root stack or
 * the fixed page body. It also empties that container and counts each build. Save listings either
 * run on the spot or in a background Task that PollContinueLookup later collects.
 * PollContinueLookup discards the result if the app root or the cache revision moved while the
 * task ran. PublishSavegameCache is the single place the shared cache, the last-played map and the
 * Continue target are set. The build counter and the tile batch counter let awaited tile building
 * stop once a newer screen replaces its list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>Command center main menu: coin monogram, wordmark, tagline, then Continue / Play / More.</summary>
public partial class MainMenu : Control
{
    #region Layout

    /// <summary>
    /// Each call bumps _screenBuildCount, which AddSaveTiles compares after awaiting, so tiles from
    /// an older build stop appending. Visibility and margins change only when switching between
    /// page mode and scroll mode. The target is _page.Body for pages and _rootStack otherwise.
    /// Children are detached with RemoveChild before QueueFree: QueueFree alone frees them only at
    /// the end of the frame, so the old nodes would still sit in the container beside the new
    /// screen.
    /// </summary>
    private void ClearStack(bool page = true)
    {
        _screenBuildCount++;
        if (_pageMode != page)
        {
            _pageMode = page;
            _scroll.Visible = !page;
            _page.Visible = page;
            ApplyRootMargins();
        }
        // Page screens use the standard gap and the root stack uses the compact gap; callers such
        // as BuildMainMenu may override this afterwards.
        _stack = page ? _page.Body : _rootStack;
        if (page) _page.Clear();
        _stack.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(page ? MenuMetrics.StackGapStandard : MenuMetrics.StackGapCompact)));
        foreach (Node child in _stack.GetChildren())
        {
            _stack.RemoveChild(child);
            child?.QueueFree();
        }
    }

    /// <summary>The page's fixed footer row: landscape secondary actions (Back first).</summary>
    private HBoxContainer Footer => _page.Footer;
    #endregion

    #region Main menu

    /// <summary>
    /// In short landscape the menu becomes one row: the title column on the left and the button
    /// tiles on the right. Otherwise menu and utilityTiles both stay as _stack and everything
    /// stacks in one column. _menuSplit must be set before any buttons are added, because
    /// MenuItemHeight, AddMenuItem and AddSmallButton read it.
    /// </summary>
    private void BuildMainMenu()
    {
        ClearStack(false);
        // Zero separation replaces the gap ClearStack set, so the explicit spacers below control
        // all vertical spacing.
        _stack.AddThemeConstantOverride("separation", 0);
        var split = MenuPage.IsShortLandscape;
        _menuSplit = split;
        _rootStack.CustomMinimumSize = new Vector2(split ? SplitRowWidth() : ColumnWidth, 0);
        VBoxContainer menu = _stack;
        VBoxContainer utilityTiles = _stack;
        if (split)
        {
            var row = new HBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                Alignment = BoxContainer.AlignmentMode.Center,
            };
            row.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(AppTheme.S(24f)));
            menu = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            }; // Title/wordmark, tagline, version, and the update chip
            utilityTiles = new VBoxContainer
            {
                CustomMinimumSize = new Vector2(AppTheme.S(SplitMenuWidth), 0f),
                SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            }; // PLAY/MULTIPLAYER/HANGAR and MORE/MODS/SETTINGS
            row.AddChild(menu);
            row.AddChild(utilityTiles);
            _stack.AddChild(row);
        }

        // Split layouts count as compact for spacing and font choices even when the theme itself
        // is not compact.
        bool compact = split || AppTheme.IsCompact;

        // Title block: wordmark over tagline and version.
        var titleGroup = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // A negative separation pulls FOUNDRY up under the wordmark: S(10) rounded on full
        // layouts, S(4) on compact ones.
        titleGroup.AddThemeConstantOverride(
            "separation",
            -Mathf.RoundToInt(AppTheme.S(compact ? 4f : 10f)));
        menu.AddChild(titleGroup);

        Label wordmark = UiKit.HeadingLabel(
            "R O C K E T",
            split ? MenuItemMobileFontSize : AppTheme.IsCompact ? 22 : 30,
            AppTheme.TextOnArtwork,
            false);
        wordmark.Name = "RocketWordmark";
        wordmark.HorizontalAlignment = HorizontalAlignment.Center;
        // A fully transparent fill plus a coloured outline draws the wordmark as hollow outline
        // letters.
        UiThemeBinding.AddUiColorOverride(
            wordmark,
            "font_color",
            AppTheme.WithA(AppTheme.TextOnArtwork, 0f));
        UiThemeBinding.AddUiColorOverride(
            wordmark, "font_outline_color", AppTheme.TextOnArtwork);
        // The outline never drops below 2 px, even when S(2) rounds to less on a small scale.
        wordmark.AddThemeConstantOverride(
            "outline_size",
            Mathf.Max(2, Mathf.RoundToInt(AppTheme.S(2f))));
        titleGroup.AddChild(wordmark);
        Label foundry = UiKit.HeadingLabel(
            "FOUNDRY",
            split ? 34 : AppTheme.IsCompact ? 44 : 66,
            AppTheme.TextOnArtwork,
            true);
        foundry.Name = "FoundryWordmark";
        foundry.HorizontalAlignment = HorizontalAlignment.Center;
        // FOUNDRY gets a wide, 10%-alpha accent outline that reads as a soft glow around solid
        // text.
        UiThemeBinding.AddUiColorOverride(
            foundry,
            "font_outline_color",
            AppTheme.WithA(AppTheme.AccentOnArtwork, 0.1f));
        foundry.AddThemeConstantOverride(
            "outline_size",
            Mathf.Max(2, Mathf.RoundToInt(AppTheme.S(10f))));
        titleGroup.AddChild(foundry);
        // Spacer sizes: 10 in split, MenuItemMobileFontSize when compact, 14 otherwise. The same
        // choice is repeated after the rule.
        menu.AddChild(UiKit.Spacer(split ? 10 : compact ? MenuItemMobileFontSize : 14));
        HorizontalFadeRule rule = UiKit.FadeRule(
            AppTheme.AccentOnArtwork,
            0.34f);
        // The rule's height is clamped to at least 1 so it stays visible when S(1) scales below
        // one pixel.
        rule.CustomMinimumSize = new Vector2(AppTheme.S(120f),
                                             Math.Max(1f, AppTheme.S(1f)));
        rule.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        menu.AddChild(rule);
        menu.AddChild(UiKit.Spacer(split ? 10 : compact ? MenuItemMobileFontSize : 14));
        Label tagline = UiKit.MonoLabel(Loc.T("THE ULTIMATE 2D SPACE GAME"),
                                        compact ? 9 : 11,
                                        AppTheme.SecondaryOnArtwork);
        tagline.Name = "Tagline";
        tagline.AddThemeFontOverride("font",
                                     UiKit.TrackedFont(
                                         AppTheme.MonoFont,
                                         compact
                                             ? 2f
                                             : 3f));
        tagline.HorizontalAlignment = HorizontalAlignment.Center;
        tagline.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        menu.AddChild(tagline);
        menu.AddChild(UiKit.Spacer(4f));
        Label version = UiKit.MonoLabel(
            AppVersion.Label(UpdateChecker.CurrentVersion),
            11,
            AppTheme.SecondaryOnArtwork);
        version.Name = "Version";
        version.HorizontalAlignment = HorizontalAlignment.Center;
        version.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        menu.AddChild(version);
        // The chip starts with empty text; SyncUpdateChip decides its label and whether it shows.
        _updateChip = UiKit.OutlinedButton("", ShowUpdateDialog);
        _updateChip.Name = "UpdateAvailable";
        _updateChip.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        menu.AddChild(_updateChip);
        _updateChipText = null; // force the chip text/hidden state to land on the fresh node
        SyncUpdateChip();
        if (!split)
        {
            _stack.AddChild(UiKit.Spacer(compact ? 24 : 32));
        }

        // Zero width on split or compact layouts lets ExpandFill size the column. Full layouts use
        // a fixed S(420) column centred with ShrinkCenter.
        float buttonColumn = split ? 0f : AppTheme.IsCompact ? 0f : AppTheme.S(420f);

        // Button column: centered, max 420 on expanded layouts.
        var box = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(buttonColumn, 0),
            SizeFlagsHorizontal = (split || AppTheme.IsCompact) ? SizeFlags.ExpandFill : SizeFlags.ShrinkCenter,
        };
        box.AddThemeConstantOverride(
            "separation",
            Mathf.RoundToInt(AppTheme.S(
                split ? 6f : 10f)));
        // Without the split layout utilityTiles is _stack, so the buttons sit below the title
        // block.
        utilityTiles.AddChild(box);
        // The lambda reads _continueSave when pressed, not when built, so it resumes whatever a
        // later lookup publishes. The null guard covers presses before any save is known.
        _continueButton = AddMenuItem(box,
                                      Loc.T("CONTINUE"),
                                      () => { if (_continueSave != null) Resume(_continueSave, true); },
                                      true);
        // Syncing before the lookup starts applies the file-existence hint, so the button can show
        // while the scan runs. BeginContinueLookup skips a rescan when _reuseSaveList is set and a
        // result is already resolved.
        SyncContinueButton();
        BeginContinueLookup(refresh: !_reuseSaveList);
        AddMenuItem(box, Loc.T("PLAY"), () => PushScreen(BuildPlay));
        AddMenuItem(box, Loc.T("MISSION LAB"), () => PushScreen(BuildMissionLab));
        AddMenuItem(box, Loc.T("MULTIPLAYER"), () => PushScreen(BuildMultiplayer));
        // Unlike the other items, this leaves the menu by switching scenes instead of pushing a
        // screen.
        AddMenuItem(box, Loc.T("COMMUNITY HANGAR"),
                    () => GetTree().ChangeSceneToFile("res://scenes/community.tscn"));
        utilityTiles.AddChild(UiKit.Spacer(split
                                                ? 10
                                                : MenuItemFontSize));
        var utilRow = new HBoxContainer
        {
            CustomMinimumSize = new Vector2(buttonColumn, 0),
            SizeFlagsHorizontal = (split || AppTheme.IsCompact) ? SizeFlags.ExpandFill : SizeFlags.ShrinkCenter,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        utilRow.AddThemeConstantOverride(
            "separation",
            Mathf.RoundToInt(AppTheme.S(
                split ? 6f
                : compact ? 8f
                : 12f)));
        utilityTiles.AddChild(utilRow);
        AddSmallButton(utilRow, Loc.T("MORE"), IconMore, () => PushScreen(BuildMoreHub));
        AddSmallButton(
            utilRow,
            Loc.T("MODS"),
            IconExtension,
            OnModsPressed);
        AddSmallButton(utilRow, Loc.T("SETTINGS"), IconSettings, OpenSettingsScreen);
        // Label-or-glyph fitting depends on the row's width, so it reruns on every resize. A
        // zero-width first pass is ignored by FitUtilityRow.
        utilRow.Resized += () => FitUtilityRow(utilRow);
    }

    /// <summary>Tall buttons on expanded menus; split landscape uses a shorter row so titles fit.</summary>
    private float MenuItemHeight => AppTheme.S(
        _menuSplit
            ? 40f
            : AppTheme.IsCompact
                ? 46f
                : 52f);

    /// <summary>Centred heading face at a menu size and colour, with a lightly tracked heading font.</summary>
    private static void StyleMenuLabel(
        Label label,
        int size,
        Color color)
    {
        UiKit.ApplyHeadingLabel(label, size, color, false);
        label.AddThemeFontOverride(
            "font",
            UiKit.TrackedFont(
                AppTheme.HeadingFont,
                1f));
        label.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Each item is a BracketButton with a full-rect row inside it holding a centred label. The row
    /// ignores the mouse so clicks reach the button. The button is returned so the caller can keep
    /// it, as BuildMainMenu does for Continue.
    /// </summary>
    private Button AddMenuItem(Container parent, string label, Action action,
                               bool primary = false)
    {
        var chrome = new BracketButton
        {
            ChromeVariant = primary ? KeycapChrome.Variant.MenuPrimary
                                    : KeycapChrome.Variant.Menu,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, MenuItemHeight),
        };
        var row = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride(
            "separation",
            Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding)));
        // The row fills the button, inset by S(18) from the left and right edges.
        row.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        int motifPad = Mathf.RoundToInt(AppTheme.S(18f));
        row.OffsetLeft = motifPad;
        row.OffsetRight = -motifPad;
        chrome.AddChild(row);

        var labelControl = new Label { Text = label };
        // Mobile size wins first, then the compact size for split or compact layouts, then the
        // full size. Primary items take the call-to-action colour.
        StyleMenuLabel(
            labelControl,
            AppTheme.IsMobile
                ? MenuItemMobileFontSize
                : _menuSplit || AppTheme.IsCompact
                ? MenuItemCompactFontSize
                : MenuItemFontSize,
            primary ? AppTheme.CtaOnArtwork : AppTheme.TextOnArtwork);
        labelControl.HorizontalAlignment = HorizontalAlignment.Center;
        labelControl.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(labelControl);
        // The click sound plays before the action, which may rebuild or leave the screen.
        chrome.Pressed += () =>
        {
            ClickFx();
            action();
        };
        parent.AddChild(chrome);
        return chrome;
    }

    /// <summary>
    /// The child nodes are named UtilityLineName, UtilityLabelName and UtilityIconName because
    /// FitUtilityRow finds them by those paths. The icon starts hidden, so the text label shows
    /// until a fit pass says otherwise.
    /// </summary>
    private void AddSmallButton(Control parent,
                                string label,
                                string icon,
                                Action action)
    {
        var chrome = new BracketButton
        {
            ChromeVariant = KeycapChrome.Variant.Menu,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, MenuItemHeight),
        };
        var row = new HBoxContainer
        {
            Name = UtilityLineName,
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        int motifPad = Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding));
        row.OffsetLeft = motifPad;
        row.OffsetRight = -motifPad;
        chrome.AddChild(row);
        var labelControl = new Label { Name = UtilityLabelName, Text = label };
        StyleMenuLabel(
            labelControl,
            13,
            AppTheme.TextOnArtwork);
        labelControl.HorizontalAlignment = HorizontalAlignment.Center;
        row.AddChild(labelControl);

        // The icon uses MenuItemFontSize in split layouts, 19 when compact and 20 otherwise.
        int iconSize = _menuSplit ? MenuItemFontSize : AppTheme.IsCompact ? 19 : 20;
        Label iconControl = UiKit.IconLabel(icon, iconSize, AppTheme.SecondaryOnArtwork);
        iconControl.Name = UtilityIconName;
        iconControl.HorizontalAlignment = HorizontalAlignment.Center;
        iconControl.VerticalAlignment = VerticalAlignment.Center;
        iconControl.Visible = false;
        row.AddChild(iconControl);
        chrome.Pressed += () =>
        {
            ClickFx();
            action();
        };
        parent.AddChild(chrome);
    }

    /// <summary>
    /// Keep the OSD monikers whole in narrow landscape: when the row cannot hold
    /// labels, show the matching glyph in the same cell (hover still names the tile).
    /// </summary>
    private static void FitUtilityRow(HBoxContainer row)
    {
        // Before layout the row's width is zero. Fitting then would wrongly switch every tile to
        // its glyph.
        if (row.Size.X <= 0f)
        {
            return;
        }
        // Every tile is treated as being as wide as the widest visible label plus inner padding on
        // both sides. Example: three tiles, widest 80, separation 8 → 3×80 + 2×8 = 256, so labels
        // show only if the row is at least 256 wide.
        int count = 0;
        float widest = 0f;
        foreach (Node child in row.GetChildren())
        {
            if (child is not Control tile || !tile.Visible)
                continue;
            var line = tile.GetNodeOrNull<Label>(UtilityLineName + "/" + UtilityLabelName);
            if (line == null)
                continue;
            float textWidth = line.GetThemeFont("font")
                .GetStringSize(line.Text, HorizontalAlignment.Left, -1,
                               line.GetThemeFontSize("font_size"))
                .X;
            widest = Mathf.Max(widest, textWidth + 2f * AppTheme.S(UtilityTileMinInnerPadding));
            count++;
        }
        if (count == 0)
            return;
        // count tiles have count − 1 gaps between them.
        int separation = row.GetThemeConstant("separation") * (count - 1);
        bool labels = widest * count + separation <= row.Size.X;
        // This pass skips the Visible check on purpose, so hidden tiles are switched the same way
        // and stay consistent if shown later.
        foreach (Node child in row.GetChildren())
        {
            if (child is not Control tile)
                continue;
            var line = tile.GetNodeOrNull<Label>(UtilityLineName + "/" + UtilityLabelName);
            if (line == null)
                continue;
            // Each property is written only when it differs, so a resize pass that changes nothing
            // leaves the tiles untouched.
            if (line.Visible != labels)
            {
                line.Visible = labels;
            }
            var glyph = tile.GetNodeOrNull<Control>(UtilityLineName + "/" + UtilityIconName);
            if (glyph != null && glyph.Visible == labels)
            {
                glyph.Visible = !labels;
            }
            // When only the glyph shows, the tooltip carries the tile's name; otherwise the
            // tooltip is cleared.
            string tip = labels ? "" : line.Text;
            if (tile.TooltipText != tip)
            {
                tile.TooltipText = tip;
            }
        }
    }
    #endregion

    #region Saves list

    private void BuildSavesList() => BuildSavesList(null);

    /// <summary>
    /// A null saveLimit shows every save of the current mode. The build number, owning screen and
    /// limit are recorded, and the box and shown list are cleared, so nothing about a previous list
    /// is read as describing this one.
    /// </summary>
    private void BuildSavesList(int? saveLimit)
    {
        ClearStack(true);
        UiKit.AddScreenHeader(_stack,
                              _flowMode == GameMode.Story ? Loc.T("CAREER SAVES") : Loc.T("SANDBOX SAVES"),
                              () => { ClackFx(); PopScreen(); },
                              "MAIN MENU");
        VBoxContainer root = _stack;
        _saveListScreen = _screenBuildCount;
        _saveListOwner = _screens.Count > 0 ? _screens.Peek() : null;
        _saveListLimit = saveLimit;
        _saveListBox = null;
        _shownSaves = null;
        var store = new SavegameStore(null);
        // With _loadSavesNow the listing runs right here and any failure is kept as text.
        // Otherwise a background scan starts unless the cached list is being reused.
        if (_loadSavesNow)
        {
            try { PublishSavegameCache(store.ListWithLastWrite()); }
            catch (Exception ex) { _saveListError = ex.Message; }
        }
        else if (!_reuseSaveList) BeginContinueLookup(refresh: true);

        // An error aborts only when no cache exists; an older cached list is still shown despite a
        // later failure.
        if (_savegameCache == null && _saveListError != null)
        {
            ShowError(Loc.F<string>("Couldn't load saves: {0}", _saveListError));
            return;
        }

        bool careerMode = _flowMode == GameMode.Story;
        // No cache yet means a background scan is pending, so a placeholder is shown.
        if (_savegameCache == null)
            root.AddChild(UiKit.SansLabel(Loc.T("Loading saves"),
                                          12,
                                          AppTheme.TextSecondary));
        else
        {
            List<(Savegame save, DateTime modified)> saves = SavesForList(saveLimit);
            _shownSaves = saves;
            if (saves.Count == 0)
            {
                _page.AddCentered(UiKit.EmptyState(
                                      careerMode ? IconWorld : IconRocket,
                                      Loc.T("No saves yet"),
                                      _flowMode == GameMode.Story
                                          ? Loc.T("Start a career to begin your program.")
                                          : Loc.T("Create a save to start building.")));
            }
            else
            {
                var list = new VBoxContainer
                {
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    MouseFilter = MouseFilterEnum.Pass,
                };
                list.AddThemeConstantOverride("separation",
                                              Mathf.RoundToInt(AppTheme.S(8f)));
                root.AddChild(list);
                _saveListBox = list;
                // Tiles are added across frames only when the list was not loaded synchronously.
                AddSaveTiles(list, saves, store, progressive: !_loadSavesNow);
            }
        }

        // Import is offered only for sandbox saves.
        if (_flowMode == GameMode.Sandbox)
            Footer.AddChild(MenuPage.FooterKey(UiKit.DialogButton(
                Loc.T("IMPORT"), () => { ClickFx(); OpenImportSaveDialog(); })));
        Footer.AddChild(MenuPage.FooterKey(UiKit.DialogButton(
            Loc.T("NEW SAVE"),
            () =>
            {
                ClickFx();
                // Career saves reset the new-save defaults: scale 0.05, _scaleBeforePocketWorlds
                // cleared to NaN, Forgiving vehicle balance. Sandbox keeps whatever was chosen
                // last.
                if (_flowMode == GameMode.Story)
                {
                    _newSaveSolarSystemScale = 0.05;
                    _scaleBeforePocketWorlds = double.NaN;
                    _newVehicleBalance = VehicleBalance.Forgiving;
                }
                PushScreen(BuildNewSave);
            },
            primary: true)));
    }

    /// <summary>
    /// The answer is cached after the first check. A failed check counts as true, which keeps
    /// Continue visible until the real scan resolves.
    /// </summary>
    private bool SaveFilesLikelyExist()
    {
        if (_saveFilesHint is { } hint) return hint;
        bool found;
        try { found = SavegameStore.HasAnySaveFile(AppPaths.Root); }
        catch (Exception) { found = true; }
        _saveFilesHint = found;
        return found;
    }

    /// <summary>
    /// Does nothing while a lookup is running, or when one has resolved and no refresh is asked
    /// for. The cleared state is synced first, so the button shows the searching tooltip. The root
    /// and cache revision are captured so PollContinueLookup can tell whether the result is stale.
    /// The task lists and sorts newest-first off the calling thread, and turns exceptions into an
    /// error string.
    /// </summary>
    private void BeginContinueLookup(bool refresh = false)
    {
        if (_continueLookup != null || (_continueResolved && !refresh)) return;
        _continueResolved = false;
        _continueSave = null;
        _continueError = null;
        SyncContinueButton();
        _continueLookupRevision = _saveCacheRevision;
        string root = AppPaths.Root;
        _continueLookupRoot = root;
        _continueLookup = Task.Run(() =>
        {
            try
            {
                List<(Savegame save, DateTime modified)> saves
                    = new SavegameStore(root).ListWithLastWrite();
                saves.Sort((a, b) => b.modified.CompareTo(a.modified));
                return new ContinueLookupResult(saves, null);
            }
            catch (Exception ex)
            {
                return new ContinueLookupResult(null, ex.Message);
            }
        });
    }

    private void PollContinueLookup()
    {
        Task<ContinueLookupResult>? lookup = _continueLookup;
        // A running, faulted or cancelled task leaves all state unchanged; only a successful
        // result is consumed and cleared.
        if (lookup is not { IsCompletedSuccessfully: true }) return;
        ContinueLookupResult result = lookup.Result;
        _continueLookup = null;
        // If the app root changed, the result describes the old directory, so it is thrown away
        // and a fresh scan starts.
        if (_continueLookupRoot != AppPaths.Root)
        {
            BeginContinueLookup(refresh: true);
            return;
        }
        // A revision change means PublishSavegameCache ran while the task worked, so this older
        // result must not overwrite the newer cache.
        if (_continueLookupRevision != _saveCacheRevision)
        {
            BeginContinueLookup(refresh: true);
            return;
        }
        // On failure Continue counts as resolved with an error. SyncContinueButton then keeps it
        // visible but disabled, with the error tooltip.
        if (result.Saves != null) PublishSavegameCache(result.Saves);
        else
        {
            _continueResolved = true;
            _continueError = result.Error;
            _continueSave = null;
            _saveListError = result.Error;
            SyncContinueButton();
            GD.PushWarning("Continue unavailable: " + result.Error);
        }
        OnSaveScanLanded();
    }

    /// <summary>
    /// Sorts the caller's list in place, newest first. Bumping the revision invalidates any running
    /// lookup. The last-played map is rebuilt keyed by Savegame. Continue targets the newest save
    /// of either mode.
    /// </summary>
    private void PublishSavegameCache(
        List<(Savegame save, DateTime modified)> saves)
    {
        saves.Sort((a, b) => b.modified.CompareTo(a.modified));
        _savegameCache = saves;
        _saveListError = null;
        _saveCacheRevision++;
        _lastPlayedUtc.Clear();
        foreach ((Savegame save, DateTime modified) in saves)
            _lastPlayedUtc[save] = modified;
        _continueSave = saves.Count > 0 ? saves[0].save : null;
        _continueResolved = true;
        _continueError = null;
        SyncContinueButton();
    }

    private void SyncContinueButton()
    {
        // The button may already be freed by a rebuilt menu, so the validity check guards every
        // later access.
        if (_continueButton == null || !GodotObject.IsInstanceValid(_continueButton)) return;
        // Before resolving, visibility follows the file hint. After resolving, the button shows
        // when a save or an error exists and hides only when there are no saves at all.
        bool visible = _continueResolved
            ? _continueSave != null || _continueError != null
            : SaveFilesLikelyExist();
        if (_continueButton.Visible != visible) _continueButton.Visible = visible;
        _continueButton.Disabled = _continueSave == null;
        _continueButton.TooltipText = !_continueResolved
            ? Loc.T("Finding your latest world")
            : _continueError != null ? Loc.T("Your saves could not be read. Open PLAY for details.")
            : _continueSave == null ? Loc.T("Create a world from PLAY to continue here.")
            : Loc.F<string>("Continue {0}", _continueSave.Name);
        // This path matches AddMenuItem's structure: the button's first child is the row, and the
        // row's first child is the label. A disabled button gets a dimmed call-to-action colour.
        Label? label = _continueButton.GetChildOrNull<HBoxContainer>(0)?.GetChildOrNull<Label>(0);
        if (label != null)
            UiThemeBinding.AddUiColorOverride(
                label,
                "font_color",
                _continueButton.Disabled
                    ? AppTheme.DisabledColor(AppTheme.CtaOnArtwork, 0.35f)
                    : AppTheme.CtaOnArtwork);
    }

    private List<Savegame> LoadSavegames(SavegameStore store)
    {
        // Rescans unless reuse is requested and a cache exists. The rescan goes through
        // PublishSavegameCache, so Continue and the revision update as well.
        if (!_reuseSaveList || _savegameCache == null)
            PublishSavegameCache(store.ListWithLastWrite());
        var saves = new List<Savegame>(_savegameCache!.Count);
        foreach ((Savegame save, _) in _savegameCache)
            saves.Add(save);
        return saves;
    }

    /// <summary>
    /// Walks the newest-first cache keeping saves whose Mode matches the flow: "story" for career,
    /// anything else for sandbox. It stops once the limit is reached. Example: limit 3 in career
    /// mode returns the three newest story saves. A missing cache gives an empty list.
    /// </summary>
    private List<(Savegame save, DateTime modified)> SavesForList(int? saveLimit)
    {
        var saves = new List<(Savegame save, DateTime modified)>();
        if (_savegameCache == null) return saves;
        bool careerMode = _flowMode == GameMode.Story;
        foreach ((Savegame save, DateTime modified) in _savegameCache)
        {
            if (saveLimit is { } limit && saves.Count >= limit) break;
            if ((save.Mode == "story") == careerMode) saves.Add((save, modified));
        }
        return saves;
    }

    /// <summary>
    /// The batch and build numbers are taken up front. Tiles 0–7 are added at once; after that the
    /// method yields one frame before tiles 8, 10, 12…, so two tiles arrive per frame. With 12
    /// saves: 0–7 immediately, 8–9 next frame, 10–11 the frame after.
    /// </summary>
    private async void AddSaveTiles(VBoxContainer list,
                                    List<(Savegame save, DateTime modified)> saves,
                                    SavegameStore store,
                                    bool progressive)
    {
        int batch = ++_saveTileBatch;
        int screen = _screenBuildCount;
        for (int i = 0; i < saves.Count; i++)
        {
            if (progressive && i >= 8 && (i - 8) % 2 == 0)
            {
                // GetTree needs the node in the tree, so a detached menu stops before awaiting.
                if (!IsInsideTree()) return;
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // Stops if a newer AddSaveTiles call started, ClearStack rebuilt the screen, or
                // the list node was freed during the wait.
                if (batch != _saveTileBatch || screen != _screenBuildCount || !GodotObject.IsInstanceValid(list))
                    return;
            }
            list.AddChild(BuildSaveTile(saves[i].save, store));
        }
    }
    #endregion
}
