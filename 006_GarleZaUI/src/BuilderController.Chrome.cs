/*
 * Runs the builder's top bar. BuildTopBar looks up the scene's controls by fixed paths, sets their
 * icon glyphs and localized tooltips, and wires each press to a UI sound followed by the matching
 * action. RestyleTopBarControls later restyles and relabels those same nodes, skipping the work
 * when its layout key has not changed. The name field and a Label laid over it share the rocket
 * name: SyncNameDisplay decides which one shows the text, and FitNameEditWidth resizes the field
 * and schedules an overflow recheck. The overflow button opens a modal listing actions for the
 * top-bar buttons currently shown, built by a shared helper that closes the modal before running
 * the chosen action.
 */
using System;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Engine.Audio;
using Godot;

namespace GarleZa.UI
{
    /// <summary>
    /// The builder's top bar: back, rocket name, actions and launch. The
    /// controls come from the scene; everything here reads the controller's
    /// retained fields and restyles or relabels in place on a theme change,
    /// so no handler is rewired and no node rebuilt.
    /// </summary>
    internal sealed partial class BuilderController
    {
        #region Top bar

        /// <summary>
        /// Fills the fields the rest of this file reads. RestyleTopBarControls uses _backButton,
        /// _launchButton and _launchInset without null checks, and SyncNameDisplay uses _nameEdit
        /// and _nameDisplay the same way, so these lookups must have run before either is called.
        /// </summary>
        private void BuildTopBar()
        {
            _topBarSlot = _host.GetNode<MarginContainer>("RootMargin/RootColumn/TopBarSlot");
            _topBar = _host.GetNode<PanelContainer>(
                "RootMargin/RootColumn/TopBarSlot/TopBar");
            _topBarPad = _host.GetNode<MarginContainer>(
                "RootMargin/RootColumn/TopBarSlot/TopBar/Pad");
            _topBarScroll = EditorTopBarChrome.BindScroll(
                _host, "RootMargin/RootColumn/TopBarSlot/TopBar/Pad/Scroll");
            HBoxContainer row = _host.GetNode<HBoxContainer>(
                "RootMargin/RootColumn/TopBarSlot/TopBar/Pad/Scroll/Row");
            _desktopStatsSlot = row.GetNode<CenterContainer>("DesktopStats");
            _topBarRow = row;
            ScrollEdgeFade.AttachHorizontal(_topBarScroll, row, 28f);

            _backButton = row.GetNode<Button>("BackButton");
            _backButton.Text = LucideIcons.ChevronLeft;
            _backButton.TooltipText = Loc.T("Back");
            // The back button plays the clack sound, where the other buttons play a click. The
            // null-conditional call lets the press still work when no UiAudio instance exists.
            _backButton.Pressed += () => { UiAudio.Instance?.PlayClack(); OnBack(); };
            UiFocus.DisableFor(_backButton);

            _nameEdit = row.GetNode<LineEdit>("NameEdit");
            _nameDisplay = _nameEdit.GetNode<Label>("NameDisplay");
            _nameEdit.Text = _blueprint.Name;
            // In launch-only mode the name cannot be edited; StyleTopBarNameEdit gives the
            // read_only state the same transparent box as the normal state.
            _nameEdit.Editable = !_launchOnly;
            _nameEdit.FocusEntered += SyncNameDisplay;
            _nameEdit.FocusExited += SyncNameDisplay;
            // Each keystroke first refreshes the overlay label and width, then replaces _blueprint
            // with a copy from With(). The stored name comes from EffectiveRocketName(s) rather
            // than the raw text, so it can differ from what the field shows.
            _nameEdit.TextChanged += s =>
            {
                SyncNameDisplay();
                _blueprint = _blueprint.With(name: EffectiveRocketName(s));
            };

            _issuesSlot = row.GetNode<CenterContainer>("IssuesSlot");
            _issuesLabel = _issuesSlot.GetNode<Button>("IssuesButton");
            BuildIssuesChip();
            _issuesLabel.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                // Anchors the popup at the chip's bottom-left corner. For example, a chip at
                // global (500, 10) with height 42 opens its popup at (500, 52).
                ShowIssuesPopup(_issuesLabel.GetGlobalRect().Position
                    + new Vector2(0, _issuesLabel.Size.Y));
            };

            _loadButton = row.GetNode<Button>("LoadButton");
            _loadButton.Text = LucideIcons.FolderOpen;
            _loadButton.TooltipText = TooltipKeys.Compose(
                Loc.T("Load saved rocket"),
                TooltipKeys.Command("O"));
            _loadButton.Pressed += () => { UiAudio.Instance?.PlayClick(); OpenLoadDialog(); };

            // Edit the build's launch body. Hidden in story missions.
            _spawnBodyButton = row.GetNode<Button>("SpawnBodyButton");
            _spawnBodyButton.Text = LucideIcons.Earth;
            // This visibility also gates the launch-site entry in the overflow menu, because that
            // entry is built only when IsShown(_spawnBodyButton) is true.
            _spawnBodyButton.Visible = !_storyMode;
            _spawnBodyButton.Pressed += () => { UiAudio.Instance?.PlayClick(); OpenSpawnBodyDialog(); };

            _saveButton = row.GetNode<Button>("SaveButton");
            _saveButton.Text = LucideIcons.Save;
            _saveButton.TooltipText = TooltipKeys.Compose(
                Loc.T("Save rocket"),
                TooltipKeys.Command("S"));
            _saveButton.Pressed += () => { UiAudio.Instance?.PlayClick(); SaveCurrent(); };

            _automationButton = row.GetNode<Button>("AutomationButton");
            _automationButton.Text = LucideIcons.Zap;
            _automationButton.TooltipText = Loc.T("Edit flight program");
            _automationButton.Pressed += () => { UiAudio.Instance?.PlayClick(); OpenAutomationStudio(); };
            // Set only here. RefreshAutomationButton changes the tint and tooltip but never the
            // visibility.
            _automationButton.Visible = BuilderAutomationAllowed;

            _clearButton = row.GetNode<Button>("ClearButton");
            _clearButton.Text = LucideIcons.Trash;
            _clearButton.TooltipText = Loc.T("Clear rocket");
            _clearButton.Pressed += () => { UiAudio.Instance?.PlayClick(); ConfirmClearRocket(); };

            _rocketInfoButton = row.GetNode<Button>("RocketInfoButton");
            _rocketInfoButton.Text = LucideIcons.Info;
            _rocketInfoButton.TooltipText = Loc.T("Rocket info");
            _rocketInfoButton.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                ToggleRocketInfoPopup();
            };

            _builderSettingsButton = row.GetNode<Button>("BuilderSettingsButton");
            _builderSettingsButton.Text = LucideIcons.Settings;
            _builderSettingsButton.TooltipText = Loc.T("Builder settings");
            _builderSettingsButton.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                ToggleBuilderSettingsPopup();
            };

            _chatButton = row.GetNode<Button>("ChatButton");
            _chatButton.Text = LucideIcons.MessageSquare;
            // Outside embedded mode the tooltip comes from ChatOverlay. Embedded mode starts with
            // a plain "Chat", but the hover handler below replaces it with
            // ChatOverlay.ButtonTooltip() on every mouse entry, so the plain label only lasts
            // until the first hover.
            _chatButton.TooltipText = Embedded == null
                ? ChatOverlay.ButtonTooltip()
                : Loc.T("Chat");
            _chatButton.MouseEntered += () =>
                _chatButton.TooltipText = ChatOverlay.ButtonTooltip();
            _chatButton.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                // _chatOverlay may be null; a press then only plays the click.
                _chatOverlay?.Toggle();
            };
            // The unread badge starts hidden and is a child of the chat button, so it moves and
            // hides with it.
            _chatBadge = ChatOverlay.NewUnreadBadge(initiallyVisible: false);
            _chatButton.AddChild(_chatBadge);

            _ruleSetup = row.GetNode<Control>("RuleSetup");
            _ruleFile = row.GetNode<Control>("RuleFile");

            _topBarOverflow = row.GetNode<Button>("OverflowButton");
            _topBarOverflow.Text = LucideIcons.Ellipsis;
            _topBarOverflow.TooltipText = Loc.T("More builder actions");
            // Starts hidden; RefreshTopBarOverflow decides when it appears.
            _topBarOverflow.Visible = false;
            _topBarOverflow.Pressed += OpenTopBarOverflow;

            _launchInset = row.GetNode<MarginContainer>("LaunchInset");
            _launchButton = _launchInset.GetNode<Button>("LaunchButton");
            _launchButton.Text = LucideIcons.Rocket;
            _launchButton.TooltipText = Loc.T("Launch");
            _launchButton.Pressed += () => { UiAudio.Instance?.PlayClick(); OnLaunch(); };
            UiFocus.DisableFor(_launchButton);
            RefreshSpawnBodyButton();
            LayoutTopBar();
            // Resizes and minimum-size changes do not refresh the overflow during the signal. They
            // defer RefreshTopBarOverflow to idle time so it reads sizes after the change has
            // finished.
            _topBar.Resized += () => Callable.From(RefreshTopBarOverflow).CallDeferred();
            row.MinimumSizeChanged += () => Callable.From(RefreshTopBarOverflow).CallDeferred();
        }

        /// <summary>Restyles the top bar's controls in place.</summary>
        private void RestyleTopBarControls()
        {
            // Styling depends only on these inputs, so styling again when none
            // of them moved is skipped.
            var styleKey = (AppTheme.IsCompact, AppTheme.IsPortrait,
                AppTheme.IsMobile, Insets: UiSafeArea.InsetsPx(), AppTheme.UiScale);
            // The comparison runs field by field on the previous key. On the first call
            // _topBarStyleKey is null, so styling always runs once. Theme colors are not part of
            // the key, so they do not cause a restyle on their own.
            if (_topBarStyleKey is { } last
                && last.IsCompact == styleKey.IsCompact
                && last.IsPortrait == styleKey.IsPortrait
                && last.IsMobile == styleKey.IsMobile
                && last.Insets == styleKey.Insets
                && last.UiScale == styleKey.UiScale)
                return;
            // The key is stored before styling, so a call made again from inside the styling
            // returns early.
            _topBarStyleKey = styleKey;

            if (_topBar != null)
                StyleBuilderTopBarPanel();
            // KeyGap is rounded to a whole pixel because theme constants are integers.
            _topBarRow?.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(TopBarGap));
            StyleTopBarNameEdit();
            LayoutLaunchStats();

            // The back button uses FabIconSize with a thin glyph; the other tools use size 19.
            // This runs before CenterBackOverPortraitDock, which reads the back button's minimum
            // width.
            StyleTopBarIconButton(_backButton, AppTheme.TextSecondary,
                FabIconSize, thinGlyph: true);
            // Portrait only: align the back button over the centered dock below.
            if (_topBarPad != null)
            {
                // The pad's margins depend on this order. StylePad runs first, then the portrait
                // centering compares and overwrites margin_left and margin_right, then the mobile
                // key spacing is added.
                EditorTopBarChrome.StylePad(_topBarPad,
                    includeSafeTop: true, leadingBack: _backButton);
                CenterBackOverPortraitDock();
                EditorTopBarChrome.AddMobileKeyAir(_topBarPad, includeSafeTop: true);
                StylePaintSessionBar();
            }
            StyleTopBarIconButton(_loadButton, AppTheme.TextSecondary, 19);
            StyleTopBarIconButton(_spawnBodyButton, AppTheme.TextSecondary, 19);
            StyleTopBarIconButton(_saveButton, AppTheme.TextSecondary, 19);
            // force bypasses the program/armed cache inside RefreshAutomationButton so the tint is
            // applied again during a full restyle.
            RefreshAutomationButton(force: true);
            StyleTopBarIconButton(_clearButton, AppTheme.TextSecondary, 19);
            StyleTopBarIconButton(_rocketInfoButton, AppTheme.TextSecondary, 19);
            StyleTopBarIconButton(_builderSettingsButton, AppTheme.TextSecondary, 19);
            StyleTopBarIconButton(_chatButton, AppTheme.TextSecondary, 19);
            StyleTopBarIconButton(_topBarOverflow, AppTheme.TextSecondary, fontSize: 22,
                thinGlyph: true);

            // Embedded mode: the confirm button reads as a build or a position
            // edit instead of a launch.
            if (Embedded != null)
            {
                // In embedded mode the button reads BUILD or CONFIRM BUILD in an external world
                // view, and otherwise a map pin (compact) or POSITION. Its tooltip is left as it
                // was.
                _launchButton.Text = ExternalWorldView
                    ? AppTheme.IsCompact ? Loc.T("BUILD") : Loc.T("CONFIRM BUILD")
                    : AppTheme.IsCompact ? LucideIcons.MapPin : Loc.T("POSITION");
            }
            else
            {
                // A pending recovered craft turns the launch into applying a refit.
                bool refit = BuilderHandoff.PendingRecoveredCraftId != null;
                _launchButton.Text = AppTheme.IsCompact
                    ? (refit ? LucideIcons.Check : LucideIcons.Rocket)
                    : (refit ? Loc.T("APPLY REFIT") : Loc.T("LAUNCH"));
                _launchButton.TooltipText = refit
                    ? Loc.T("Review and apply refit")
                    : Loc.T("Launch");
            }
            RefreshLaunchEmphasis();
            // The scaled inset is rounded up. For example, if S(4f) returns 5.2, the left and
            // right margins are 6; top and bottom are held at 0.
            int launchInset = Mathf.CeilToInt(AppTheme.S(4f));
            _launchInset.AddThemeConstantOverride("margin_left", launchInset);
            _launchInset.AddThemeConstantOverride("margin_right", launchInset);
            _launchInset.AddThemeConstantOverride("margin_top", 0);
            _launchInset.AddThemeConstantOverride("margin_bottom", 0);
            if (_issuesLabel != null)
                ApplyIssuesChip();
        }

        /// <summary>
        /// Restyles the name field and its overlay label. It runs on each restyle that passes the
        /// key check.
        /// </summary>
        private void StyleTopBarNameEdit()
        {
            if (_nameEdit == null)
                return;
            // Hide the field where the name is not in the top bar, releasing
            // any held focus first.
            if (_nameEdit.Visible != NameInTopBar)
            {
                if (!NameInTopBar)
                    _nameEdit.ReleaseFocus();
                _nameEdit.Visible = NameInTopBar;
            }
            // The issues slot's fill depends on NameInTopBar, so it is synced right after the
            // field's visibility is settled.
            SyncIssuesSlot();
            bool standardStats = DesktopStatsInTopBar;
            // With desktop stats in the bar, the name sits left-aligned at its fitted width.
            // Otherwise it is centered and expands to take the free space.
            _nameEdit.Alignment = standardStats
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Center;
            _nameEdit.SizeFlagsHorizontal = standardStats
                ? Control.SizeFlags.Fill
                : Control.SizeFlags.ExpandFill;
            _nameEdit.AddThemeFontOverride("font", AppTheme.SansMediumFont);
            _nameEdit.AddThemeFontSizeOverride("font_size",
                AppTheme.FontSize(AppTheme.IsCompact ? 13 : 14));
            FitNameEditWidth();
            _nameEdit.AddUiColorOverride("font_color", AppTheme.Text);
            _nameEdit.AddUiColorOverride("font_placeholder_color",
                AppTheme.WithA(AppTheme.MutedText, 0.7f));
            _nameEdit.AddUiColorOverride("caret_color", AppTheme.Accent);
            // The same pad goes into all three styleboxes so the text does not shift between
            // states. Only focus gets a fill, a faint accent at 8% alpha.
            float editPad = standardStats ? 10f : 4f;
            _nameEdit.AddUiStyleboxOverride("normal", UiKit.RoundBox(
                new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 0, editPad));
            _nameEdit.AddUiStyleboxOverride("focus", UiKit.RoundBox(
                AppTheme.WithA(AppTheme.Accent, 0.08f), new Color(0, 0, 0, 0), 0, editPad));
            _nameEdit.AddUiStyleboxOverride("read_only", UiKit.RoundBox(
                new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 0, editPad));
            // The resting (non-focus) face is a Label over the edit.
            float textPad = AppTheme.S(editPad);
            _nameDisplay.OffsetLeft = textPad;
            _nameDisplay.OffsetRight = -textPad;
            _nameDisplay.HorizontalAlignment = _nameEdit.Alignment;
            _nameDisplay.AddThemeFontOverride("font", AppTheme.SansMediumFont);
            _nameDisplay.AddThemeFontSizeOverride("font_size",
                _nameEdit.GetThemeFontSize("font_size"));
            _nameDisplay.AddUiColorOverride("font_color", AppTheme.Text);
            // SyncNameDisplay calls FitNameEditWidth again. That second call returns early unless
            // the width has changed.
            SyncNameDisplay();
        }

        // On the desktop the name edit's width tracks its text between a
        // floor and a cap; elsewhere it is a fixed width.
        private void FitNameEditWidth()
        {
            if (_nameEdit == null)
                return;
            // Desktop: measures the text, or the placeholder when the field is empty, adds S(24)
            // of padding, and clamps between S(96) and S(NameEditMaxWidth). If S leaves values
            // unchanged, a 150 px name gives 174, and a 40 px name gives 64, which is raised to
            // 96.
            float fitWidth;
            if (DesktopStatsInTopBar)
            {
                const float NameEditMinWidth = 96f;
                string text = _nameEdit.Text.Length > 0
                    ? _nameEdit.Text : _nameEdit.PlaceholderText;
                // Padding around the text.
                fitWidth = Mathf.Clamp(
                    Mathf.Ceil(AppTheme.SansMediumFont.GetStringSize(text,
                        HorizontalAlignment.Left, -1f,
                        _nameEdit.GetThemeFontSize("font_size")).X
                        + AppTheme.S(24f)),
                    AppTheme.S(NameEditMinWidth), AppTheme.S(NameEditMaxWidth));
            }
            else
            {
                // Away from the desktop layout the width is fixed: 96 when compact, 190 otherwise,
                // scaled. The height is S(42) in both cases.
                fitWidth = AppTheme.S(AppTheme.IsCompact ? 96f : 190f);
            }
            var desired = new Vector2(fitWidth, AppTheme.S(42f));
            // Returning on an unchanged size avoids setting the minimum again and scheduling an
            // extra overflow refresh.
            if (_nameEdit.CustomMinimumSize == desired)
                return;
            _nameEdit.CustomMinimumSize = desired;
            // The fitted minimum changes the top bar's minimum width, which
            // the overflow chip must recheck.
            if (_topBarOverflow != null)
                Callable.From(RefreshTopBarOverflow).CallDeferred();
        }

        private void SyncNameDisplay()
        {
            // The label shows only while the field is unfocused and non-empty. The edit's own text
            // is then made fully transparent so only the label's copy is seen. When focused or
            // empty, the label hides and the edit's text or placeholder shows.
            bool display = !_nameEdit.HasFocus() && _nameEdit.Text.Length > 0;
            if (_nameDisplay.Text != _nameEdit.Text)
                _nameDisplay.Text = _nameEdit.Text;
            if (_nameDisplay.Visible != display)
                _nameDisplay.Visible = display;
            _nameEdit.AddUiColorOverride("font_color", display
                ? AppTheme.WithA(AppTheme.Text, 0f) : AppTheme.Text);
            // Refit the width after the display text is final and when the
            // edit gains or loses its placeholder-or-text content.
            FitNameEditWidth();
        }

        // Restyle a top-bar icon button in place — same node, new colors —
        // so its handler and focus behavior survive.
        private static void StyleTopBarIconButton(Button button, UiColor tint,
            int fontSize, float side = 42f, bool applyFontColors = true, bool thinGlyph = false)
        {
            // A thin wrapper that defaults the side to 42 and applies font colors. It restyles the
            // existing button, so any handler wired in BuildTopBar stays attached.
            EditorTopBarChrome.StyleBarTool(button, tint, fontSize, side,
                applyFontColors, thinGlyph);
        }

        // The name field sits in the top bar outside embedded mode and off mobile.
        private bool NameInTopBar => Embedded == null && !AppTheme.IsMobile;
        /// <summary>
        /// When neither the name field nor the desktop stats are in the bar, the slot expands into
        /// the freed space and stays visible even with the chip hidden. Otherwise it shows only
        /// while the chip does.
        /// </summary>
        private void SyncIssuesSlot()
        {
            if (_issuesSlot == null)
                return;
            bool standardStats = DesktopStatsInTopBar;
            bool labelFill = !NameInTopBar && !standardStats;
            Control.SizeFlags fill = labelFill ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill;
            if (_issuesSlot.SizeFlagsHorizontal != fill)
                _issuesSlot.SizeFlagsHorizontal = fill;
            bool visible = labelFill || _issuesLabel.Visible;
            if (_issuesSlot.Visible != visible)
                _issuesSlot.Visible = visible;
        }

        private static float TopBarGap => EditorTopBarChrome.KeyGap;

        /// <summary>
        /// In portrait only, centers the back button above the palette dock. Example: dock 120 px
        /// wide and button 42 px gives side margins of round(78 / 2) = 39, floored at 0.
        /// </summary>
        private void CenterBackOverPortraitDock()
        {
            if (!AppTheme.IsPortrait || _backButton == null)
                return;
            float buttonWidth = _backButton.CustomMinimumSize.X;
            // Uses the live dock width when the dock is valid and already laid out. Otherwise it
            // falls back to PaletteDockWidthPortrait.
            float dockWidth = _paletteDock != null
                && GodotObject.IsInstanceValid(_paletteDock) && _paletteDock.Size.X > 0f
                ? _paletteDock.Size.X
                : PaletteDockWidthPortrait;
            int sideMargin = Mathf.Max(0, Mathf.RoundToInt((dockWidth - buttonWidth) / 2f));
            // Returns when the margins and alignment already match, which skips the paint-session
            // restyle below.
            if (_topBarPad.GetThemeConstant("margin_left") == sideMargin
                && _topBarPad.GetThemeConstant("margin_right") == sideMargin
                && _backButton.Alignment == HorizontalAlignment.Center)
                return;
            _backButton.Alignment = HorizontalAlignment.Center;
            _topBarPad.AddThemeConstantOverride("margin_left", sideMargin);
            _topBarPad.AddThemeConstantOverride("margin_right", sideMargin);
            StylePaintSessionBar();
        }

        private static StyleBoxFlat TopBarIconStyle(UiColor tint, float fillAlpha)
        {
            return EditorTopBarChrome.IconStyle(tint, fillAlpha);
        }

        // Tints the automation button by state: no program, armed program,
        // or saved-but-paused program.
        private void RefreshAutomationButton(bool force = false)
        {
            if (_automationButton == null)
                return;
            int mode = _flightProgram == null
                ? 0
                : _flightProgramArmed ? 1 : 2;
            UiColor tint;
            if (!force && ReferenceEquals(_flightProgram, _automationButtonProgram)
                && _automationButtonArmedState == _flightProgramArmed)
                return;
            _automationButtonProgram = _flightProgram;
            _automationButtonArmedState = _flightProgramArmed;
            tint = mode switch
            {
                1 => AppTheme.Accent,
                2 => AppTheme.Warning,
                _ => AppTheme.TextSecondary
            };
            StyleTopBarIconButton(_automationButton, tint, fontSize: 19);
            // Mode 0 keeps the plain tool look. Modes 1 and 2 also get a tinted fill: 0.14 alpha
            // at rest and 0.22 on hover.
            if (mode != 0)
            {
                _automationButton.AddUiStyleboxOverride("normal",
                    TopBarIconStyle(tint, 0.14f));
                _automationButton.AddUiStyleboxOverride("hover",
                    TopBarIconStyle(tint, 0.22f));
            }
            _automationButton.TooltipText = mode switch
            {
                1 => Loc.T("Edit rocket automation"),
                2 => Loc.T("Review paused automation"),
                _ => Loc.T("Add automation to this rocket")
            };
            // The tint can change what the overflow menu needs, so in compact layouts the overflow
            // is refreshed right away rather than deferred.
            if (AppTheme.IsCompact && _topBarOverflow != null)
                RefreshTopBarOverflow();
        }

        /// <summary>
        /// Works as a toggle. A second press while the menu is open only closes it, with no click
        /// sound.
        /// </summary>
        private void OpenTopBarOverflow()
        {
            if (_topBarMenuPopup != null)
            {
                _topBarMenuPopup.Close();
                return;
            }
            UiAudio.Instance?.PlayClick();
            var popup = UiModal.Open(_host, Loc.T("BUILDER ACTIONS"),
                width: 340);
            popup.CloseOnBackdropTap = true;
            _topBarMenuPopup = popup;
            // The field is cleared only if it still holds this popup, so a late Closing from an
            // older popup cannot clear a newer one.
            popup.Closing += () =>
            {
                if (ReferenceEquals(_topBarMenuPopup, popup))
                    _topBarMenuPopup = null;
            };
            // "New build" appears only when its key is shown and the embedding host provides a
            // NewDraft action.
            if (IsShown(_embeddedNewKey))
            {
                var newDraft = Embedded?.NewDraft;
                if (newDraft != null)
                    AddBuilderMenuAction(popup, Loc.T("New build"), newDraft);
            }
            if (Embedded == null && WaitingJourneyAvailable)
                AddBuilderMenuAction(popup, Loc.T("Waiting journey"),
                    OpenWaitingJourney);
            if (TestFlightAvailable)
                AddBuilderMenuAction(popup,
                    Loc.T("Test flight · no cost or rewards"),
                    StartBuilderTestFlight);
            // Entries mirror the bar: most are added only when IsShown reports their button as
            // shown, so the menu offers what the bar would offer.
            if (IsShown(_saveButton))
                AddBuilderMenuAction(popup, Loc.T("Save"), () => SaveCurrent());
            if (IsShown(_loadButton))
                AddBuilderMenuAction(popup,
                    Embedded != null ? Loc.T("Import rocket") : Loc.T("Load"),
                    () => OpenLoadDialog());
            if (Embedded == null && !_storyMode)
            {
                if (IsShown(_automationButton))
                    AddBuilderMenuAction(popup, _flightProgram == null
                            ? Loc.T("Add rocket automation")
                            : _flightProgramArmed
                                ? Loc.T("Edit rocket automation")
                                : Loc.T("Review paused automation"),
                        OpenAutomationStudio);
                // Removal is also offered when only an unreadable program is present, so that
                // program can still be cleared.
                if (_flightProgram != null
                    || _unreadableProgram != null)
                {
                    AddBuilderMenuAction(popup,
                        Loc.T("Remove rocket automation"),
                        ConfirmRemoveAutomation);
                }
            }
            if (Embedded == null && IsShown(_rocketInfoButton))
                AddBuilderMenuAction(popup, Loc.T("Rocket info"),
                    ToggleRocketInfoPopup);
            if (IsShown(_builderSettingsButton))
                AddBuilderMenuAction(popup, Loc.T("Builder settings"),
                    ToggleBuilderSettingsPopup);
            if (Embedded == null && !_storyMode && IsShown(_spawnBodyButton))
                AddBuilderMenuAction(popup,
                    Loc.F("Launch site: {0}", SpawnBodyDisplayName()),
                    OpenSpawnBodyDialog);
            if (IsShown(_clearButton))
                AddBuilderMenuAction(popup, Loc.T("Clear rocket"),
                    ConfirmClearRocket);
        }

        /// <summary>
        /// Adapts a UiModal to the shared builder below by passing its Content and Close.
        /// </summary>
        private static Button AddBuilderMenuAction(UiModal popup, string text,
            System.Action action, bool selected = false) =>
            AddBuilderMenuAction(popup.Content, popup.Close, text, action, selected);

        /// <summary>
        /// Adapts a BuilderInspectorDock in the same way.
        /// </summary>
        private static Button AddBuilderMenuAction(BuilderInspectorDock popup, string text,
            System.Action action, bool selected = false) =>
            AddBuilderMenuAction(popup.Content, popup.Close, text, action, selected);

        /// <summary>
        /// The menu is closed before the action runs, so an action that opens its own dialog or
        /// popup does not open it under this menu. selected tints the row with the accent color.
        /// </summary>
        private static Button AddBuilderMenuAction(VBoxContainer content, System.Action close,
            string text, System.Action action, bool selected)
        {
            var button = new Button { Text = text, TooltipText = text };
            StyleRowCard(button, selected ? AppTheme.Accent : AppTheme.TextPrimary, fontSize: 13);
            button.CustomMinimumSize = AppTheme.Size(0f, 42f);
            button.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                close();
                action();
            };
            content.AddChild(button);
            return button;
        }
        #endregion

    }
}
