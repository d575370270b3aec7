/*
 * Caches the pause overlay's scene nodes and rebuilds the whole menu from the current world,
 * session and screen shape. BuildContent runs only after EnsureBound has the node references. It
 * first picks a wide or rail layout from the viewport, then sizes the shell, header and
 * navigation, clears the page slot and hands off to one section builder. Process runs each frame
 * and compares the live shared settings and craft-action availability with the values captured at
 * build time, calling RebuildLater when they differ. The exit path asks for confirmation when
 * networked, then returns to the builder, to the program, or to the main menu.
 */
using System;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Orbit;
using GarleZa.Net;
using GarleZa.Engine;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

internal sealed partial class PauseOverlayController
{
    private void BindNodes()
    {
        // Each lookup is relative to a node fetched on an earlier line, so these lines must stay
        // in this order, and renaming or moving a scene node breaks every lookup below it in the
        // chain.
        _backdrop = _host.GetNode<ColorRect>("Backdrop");
        _buttonLayer = _host.GetNode<CanvasLayer>("MenuLayer");
        _safeMargin = _buttonLayer.GetNode<MarginContainer>("SafeMargin");
        _shell = _safeMargin.GetNode<PanelContainer>("Shell");
        _frame = _shell.GetNode<VBoxContainer>("Frame");
        _header = _frame.GetNode<HBoxContainer>("Header");
        _titleBlock = _header.GetNode<VBoxContainer>("TitleBlock");
        _title = _titleBlock.GetNode<Label>("Title");
        _context = _titleBlock.GetNode<Label>("Context");
        _running = _titleBlock.GetNode<Label>("Running");
        _headerActions = _header.GetNode<HBoxContainer>("Actions");
        _roomCode = _headerActions.GetNode<Button>("RoomCode");
        _resume = _header.GetNode<Button>("Resume");
        _tabsScroll = _frame.GetNode<DragScroll>("TabsScroll");
        _tabsRule = _frame.GetNode<ColorRect>("TabsRule");
        _tabs = _tabsScroll.GetNode<HBoxContainer>("Tabs");
        _body = _frame.GetNode<HBoxContainer>("Body");
        _navScroll = _body.GetNode<DragScroll>("NavScroll");
        _nav = _navScroll.GetNode<VBoxContainer>("Nav");
        _railRule = _body.GetNode<ColorRect>("RailRule");
        _pageColumn = _body.GetNode<VBoxContainer>("PageColumn");
        _pageFooter = _pageColumn.GetNode<VBoxContainer>("PageFooter");
        _scrollPad = _pageColumn.GetNode<MarginContainer>("ScrollPad");
        _scroll = _scrollPad.GetNode<DragScroll>("Scroll");
        _contentPad = _scroll.GetNode<MarginContainer>("ContentPad");
        _content = _contentPad.GetNode<VBoxContainer>("Content");
        _headerRule = _frame.GetNode<ColorRect>("HeaderRule");
        _flightPage = _content.GetNode<VBoxContainer>("FlightPage");
        _flightTitle = _flightPage.GetNode<Label>("PageHeading/PageTitle");
        _flightSummary = _flightPage.GetNode<Label>("PageHeading/PageSummary");
        _groups = _flightPage.GetNode<GridContainer>("Groups");
        _craftStatus = _flightPage.GetNode<VBoxContainer>("CraftStatus");
        _pageSlot = _content.GetNode<VBoxContainer>("PageSlot");
        // _menuColumn and _pageSlot refer to the same node, so content added through either one
        // lands in the same page slot.
        _menuColumn = _pageSlot;
        _exitButton = _groups.GetNode<Button>("Side/Leave/MainMenu");
        _rewind10 = _groups.GetNode<Button>("Side/Session/Recovery/Undo10");
        _rewind30 = _groups.GetNode<Button>("Side/Session/Recovery/Undo30");
        // _bound is set only after every lookup above has run without throwing.
        _bound = true;
    }

    private bool EnsureBound()
    {
        // _safeMargin and _scroll act as sentinels: if either has been freed, all cached
        // references are treated as stale and bound again.
        if (_bound && GodotObject.IsInstanceValid(_safeMargin) && GodotObject.IsInstanceValid(_scroll)) return true;
        // A binding failure is logged and reported as false, and BuildContent then skips the whole
        // build.
        try
        {
            GD.PushWarning("PauseOverlay: scene nodes were unbound; binding them again.");
            BindNodes();
            return true;
        }
        catch (Exception bindError)
        {
            GD.PushError("PauseOverlay: could not bind its scene nodes: " + bindError.Message);
            return false;
        }
    }

    // Every actionable control carries the shared UI sound: one wrapper so no
    // button is ever silent.
    private static void BindButton(Node parent, string path, Action action)
    {
        // The handler is attached permanently and never removed. The click plays before the
        // action, and when no UiAudio instance exists the action still runs, silently.
        parent.GetNode<Button>(path).Pressed += () =>
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            action();
        };
    }
    private void RequestExit()
    {
        var session = Bootstrap.Session;
        // With no session or an offline one, nothing can be lost by others, so the exit runs at
        // once without a dialog.
        if (session == null || !session.IsNetworked) { ExitToMenuOrProgram(); return; }
        bool hosting = session.Hosting;
        // ExitToMenuOrProgram is passed as the dialog's confirm action. Only the wording differs
        // between host and client, and it is marked destructive in both cases.
        UiModal.Confirm(_buttonLayer,
            hosting ? Loc.T("END MULTIPLAYER SESSION?") : Loc.T("LEAVE MULTIPLAYER WORLD?"),
            hosting ? Loc.T("Returning to the main menu will end the multiplayer session and disconnect everyone.")
                    : Loc.T("Returning to the main menu will disconnect you from the multiplayer world. Your craft will remain in the host's world."),
            hosting ? Loc.T("END SESSION") : Loc.T("LEAVE WORLD"),
            ExitToMenuOrProgram, destructive: true);
    }

    private void ExitToMenuOrProgram()
    {
        // A builder test flight skips autosave, unpausing and the scene change, and hands control
        // to OnReturnToBuilderTest.
        if (IsBuilderTestFlight) { OnReturnToBuilderTest?.Invoke(); return; }
        bool networked = Bootstrap.Session?.IsNetworked == true;
        // A return to the program happens only offline, and only when OnReturnToProgram is set.
        // Otherwise execution falls through to the main menu path even if the program would be
        // available.
        if (!networked && (IsIsolatedMission
            || World?.Progression.IsStory == true
            || (World != null && ProgramAccess.CanOpen(World, false, SaveName?.Invoke())))
            && OnReturnToProgram != null) { OnReturnToProgram(); return; }
        // The save is synchronous so it finishes before the flight scene is replaced. When no
        // flight scene is found, no save is made.
        FindFlightScene()?.Controller.Autosave(synchronous: true);
        // The overlay's paused state is cleared before leaving, so the menu scene does not start
        // paused.
        SetPaused(false);
        _host.GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
    }

    // Screen size, orientation or UI scale changed. BuildContent reconstructs
    // the whole page, so the scroll position is saved and re-applied on the
    // next idle frame, after the new scrollbar maximum exists.
    public void RefreshResponsiveLayout()
    {
        ApplyTheme();
        // The scroll offset is read before BuildContent replaces the page, because the rebuild
        // resets the scroll range.
        int scroll = _scroll.ScrollVertical;
        TextEntryKeeper.Preserve(_host, BuildContent);
        Callable.From(() => SettleLayout(scroll)).CallDeferred();
    }

    private void ApplyTheme()
    {
        AppTheme.ApplyTo(_host);
        AppTheme.ApplyTo(_safeMargin);
    }

    /// <summary>
    /// Any rebuild queued on an earlier frame runs first. Rewind buttons and the live page tick
    /// only while paused, and debris clearing and the journey roster advance every frame.
    /// </summary>
    public void Process(double delta)
    {
        SectionSwipeProcess(delta);
        if (_rebuildQueued) { _rebuildQueued = false; if (_host.IsInsideTree()) RebuildInPlace(); }

        if (_pausedState) UpdateRewindButtons();
        AdvanceClearDebris();
        if (_pausedState) TickLivePage(delta);
        TickWaitingJourneyRoster();

        // A settings check is skipped when a rebuild is already queued, so one frame never queues
        // twice. Offline this value is null at build time and now, so it never triggers a rebuild.
        if (_pausedState && !_rebuildQueued)
        {
            var live = SharedSettingsNow();
            if (live != _shownSettings) RebuildLater();
        }

        // Craft actions are compared the same way, so gaining or losing an active vessel mid-pause
        // redraws the menu.
        if (_pausedState && !_rebuildQueued && CraftActionsNow() != _shownCraftActions)
            RebuildLater();
    }

    /// <summary>
    /// This is false with no world or no active vessel. When MayRebuildOrRelaunch is not set,
    /// actions count as allowed.
    /// </summary>
    private bool CraftActionsNow() =>
        World != null && World.HasActiveVessel && (MayRebuildOrRelaunch?.Invoke(World.ActiveVessel) ?? true);

    private SharedSettings? SharedSettingsNow()
    {
        var session = Bootstrap.Session;
        // Offline or worldless play yields null, so there are no shared settings to watch.
        if (World == null || session == null || !session.IsNetworked) return null;
        var r = World.SharedRules;
        return new SharedSettings(session.MyCheats, r.AllowedCheats, r.AllowDrills, r.AllowBombs,
            r.AllowTakeover, r.AllowTeleport, r.EveryoneCoHost, session.IsAdmin);
    }

    private void BuildContent()
    {
        if (!EnsureBound()) return;
        // The snapshot taken here is what Process compares against on later frames.
        _shownSettings = SharedSettingsNow();
        // The size is measured in unscaled UI units. For example, a 1920×1080 viewport at UiScale
        // 1.5 gives 1280×720, and that is what is checked against the wide minimums; mobile is
        // never wide.
        var vp = AppTheme.ViewportSize / AppTheme.UiScale;
        _wide = !AppTheme.IsMobile && vp.X >= WideMinWidth && vp.Y >= WideMinHeight;
        // The side rail is used when wide or in landscape. Only a narrow portrait screen falls
        // back to the top tab strip.
        _rail = _wide || !AppTheme.IsPortrait;
        var session = Bootstrap.Session;
        bool networked = session != null && session.IsNetworked;
        // If the remembered section is no longer offered, for example after a session change, the
        // Flight page is shown instead.
        if (!SectionAvailable(_section)) _section = Section.Flight;

        _backdrop.Color = AppTheme.WithA(AppTheme.DimBackdrop, _wide ? 0.55f : 0.62f);

        // Desktop uses one stable page width. Extra width means a larger outer
        // gutter, not a wider document.
        if (_wide)
        {
            // Worked example with S(x)=x and no safe-area insets: a 1920-wide viewport gives
            // gutter (1920−1000)/2 = 460, so each side margin is max(32, 460) = 460 and the page
            // stays 1000 wide. A 900-wide viewport gives gutter 0, so the 32 inset applies.
            var (sl, st, sr, sb) = UiSafeArea.InsetsPx();
            int inset  = Mathf.RoundToInt(AppTheme.S(32f));
            int top    = Mathf.RoundToInt(AppTheme.S(36f));
            float usableW = AppTheme.ViewportSize.X - sl - sr;
            int gutter = Mathf.RoundToInt(Mathf.Max(0f, (usableW - AppTheme.S(1000f)) / 2f));
            int narrowH = Mathf.Max(inset, gutter);
            _safeMargin.AddThemeConstantOverride("margin_left", sl + narrowH);
            _safeMargin.AddThemeConstantOverride("margin_right", sr + narrowH);
            int marginTop = st + top;
            int marginBottom = sb + top;
            float availableH = AppTheme.ViewportSize.Y;
            // The shell is capped at the scaled ShellHeight, and leftover height goes to the
            // bottom margin. With a viewport 1080 high, 36 top and bottom, and a scaled shell
            // height of 800, the bottom margin is max(36, 1080−36−800) = 244, which keeps the
            // shell anchored to the top.
            float shellH = Mathf.Min(availableH - marginTop - marginBottom, AppTheme.S(ShellHeight));
            int extraBottom = Mathf.RoundToInt(Mathf.Max(marginBottom, availableH - marginTop - shellH));
            _safeMargin.AddThemeConstantOverride("margin_top", marginTop);
            _safeMargin.AddThemeConstantOverride("margin_bottom", extraBottom);
        }
        else
        {
            // On narrow screens the sheet is full-bleed, and safe areas are handled by the shell's
            // own padding below.
            _safeMargin.AddThemeConstantOverride("margin_left", 0);
            _safeMargin.AddThemeConstantOverride("margin_top", 0);
            _safeMargin.AddThemeConstantOverride("margin_right", 0);
            _safeMargin.AddThemeConstantOverride("margin_bottom", 0);
        }

        var shellBox = AppTheme.Box(
            AppTheme.SurfaceFill(AppTheme.Surface, 1f),
            AppTheme.EdgeColor(0.10f, 0.16f),
            _wide ? 2 : 0,
            _wide ? 1 : 0,
            _wide ? 24f : 12f, _wide ? 16f : 8f);
        // The right padding is tracked separately so ApplyScrollPads can place the scrollbar
        // inside it. On narrow screens the sheet inset is added to both values.
        float shellPadRight = shellBox.ContentMarginRight;
        if (!_wide)
        {
            var (bl, bt, br, bb) = MenuPage.SheetInsets();
            shellBox.ContentMarginLeft += bl;
            shellBox.ContentMarginTop += bt;
            shellBox.ContentMarginRight += br;
            shellBox.ContentMarginBottom += bb;
            shellPadRight += br;
        }
        UiThemeBinding.AddUiStyleboxOverride(_shell, "panel", shellBox);

        // Keep the visual gutter outside the scrollbar.
        ApplyScrollPads(shellPadRight);

        _frame.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(_wide ? 12f : 8f)));
        _header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
        _pageSlot.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
        // The wordmark and its context are one heading block, joined flush.
        _titleBlock.AddThemeConstantOverride("separation", 0);

        // _worldFrozen selects PAUSED or MENU, and the same flag drives the resume label, its
        // primary styling and the "keeps running" note.
        _title.Text = _worldFrozen ? Loc.T("PAUSED") : Loc.T("MENU");
        UiKit.ApplyHeadingLabel(_title, _wide ? 18 : 14, AppTheme.TitleText, true);
        _context.Text = ContextLine();
        UiKit.ApplyBodyLabel(_context, 12, AppTheme.TextSecondary);
        // The context line stays on one row, trims with an ellipsis and is hidden when empty, such
        // as when there is no active vessel.
        _context.AutowrapMode = TextServer.AutowrapMode.Off;
        _context.ClipText = true;
        _context.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _context.Visible = !string.IsNullOrEmpty(_context.Text);
        _running.Text = Loc.T("The world keeps running while this menu is open.");
        UiKit.ApplyBodyLabel(_running, 11, AppTheme.TextSecondary);
        _running.AutowrapMode = TextServer.AutowrapMode.Off;
        _running.Visible = !_worldFrozen && _wide;
        _resume.Text = _worldFrozen ? Loc.T("RESUME") : (_wide ? Loc.T("CLOSE MENU") : Loc.T("CLOSE"));
        // Clearing the size first stops a minimum from the previous build from carrying into this
        // one. The wide minimum width and narrow height are applied after the button is dressed.
        _resume.CustomMinimumSize = Vector2.Zero;    // the theme minimum is applied at build time
        UiKit.ApplyDialogButton(_resume, primary: _worldFrozen);
        DressResumeHint();
        if (_wide) _resume.CustomMinimumSize = new Vector2(Mathf.Max(AppTheme.S(168f), _resume.CustomMinimumSize.X), _resume.CustomMinimumSize.Y);
        else _resume.CustomMinimumSize = new Vector2(_resume.CustomMinimumSize.X, EditorTopBarChrome.ToolSide(40f));

        _headerActions.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        _headerActions.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(8f)));
        // These two calls must run before the next line, because BuildRoomCode decides
        // _roomCode.Visible.
        BuildExitButton(session);
        BuildRoomCode(session);
        _headerActions.Visible = _roomCode.Visible;

        // The pair is one affordance: same height.
        if (_roomCode.Visible)
        {
            // Both buttons take the taller minimum, rounded up. For example, 38.4 and 40 both
            // become 40.
            float rowH = Mathf.Ceil(Mathf.Max(
                _resume.GetCombinedMinimumSize().Y,
                _roomCode.GetCombinedMinimumSize().Y));
            _resume.CustomMinimumSize = new Vector2(_resume.CustomMinimumSize.X, rowH);
            _roomCode.CustomMinimumSize = new Vector2(_roomCode.CustomMinimumSize.X, rowH);
        }

        // The rule is at least one pixel thick even when the scaled 1 rounds to 0.
        int ruleT = System.Math.Max(1, Mathf.RoundToInt(AppTheme.S(1f)));
        UiKit.ApplyDimRule(_headerRule, 0.18f);
        _headerRule.CustomMinimumSize = new Vector2(0, ruleT);

        // The tab strip and the side rail are mutually exclusive, and _rail decides which one
        // shows.
        _tabsRule.Visible = !_rail;
        UiKit.ApplyDimRule(_tabsRule, 0.18f);
        _tabsRule.CustomMinimumSize = new Vector2(0, ruleT);
        _navScroll.Visible = _rail;
        _nav.Visible = _rail;
        _tabsScroll.Visible = !_rail;
        // In the non-wide rail layout, such as a landscape phone, the rail narrows to 80% of
        // NavWidth.
        _navScroll.CustomMinimumSize = new Vector2(AppTheme.S(_wide ? NavWidth : NavWidth * 0.8f), 0);
        _body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(_wide ? 16f : 12f)));
        _pageColumn.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _nav.AddThemeConstantOverride("separation", _wide ? Mathf.RoundToInt(AppTheme.S(4f)) : 0);
        _railRule.Visible = _rail;
        UiKit.ApplyDimRule(_railRule, 0.18f);
        _railRule.CustomMinimumSize = new Vector2(System.Math.Max(1, Mathf.RoundToInt(AppTheme.S(1f))), 0);
        _railRule.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        _railRule.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _tabsScroll.HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever;
        _tabs.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _tabs.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));

        BuildNavigation(session);

        // The Flight page is a fixed scene node that is only shown or hidden. Every other section
        // is built fresh into _pageSlot.
        _flightPage.Visible = _section == Section.Flight;
        _pageSlot.Visible = _section != Section.Flight;
        BuildFlightPage(session, networked);
        // Per-page state and references into the old page are cleared before its nodes are
        // removed, so live updates never touch freed nodes.
        _playerRows.Clear();
        _livePageKey = null;
        _pageEndsAtBottom = false;
        _worldClockLabel = null;
        // Chat focus is captured before the page slot, which may hold the chat input, is emptied.
        CaptureChatFocus();
        ClearChildren(_pageSlot);
        ClearChildren(_pageFooter);
        _pageFooter.Visible = false;
        // Only Teleport stretches vertically to fill the page, while other sections take their
        // natural height.
        var pageFlags = _section == Section.Teleport ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill;
        _contentPad.SizeFlagsVertical = pageFlags;
        _content.SizeFlagsVertical = pageFlags;
        _pageSlot.SizeFlagsVertical = pageFlags;
        _pageFooter.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _clearDebris = null;
        _mirrorVessel = null;
        _restoreTerrain = null;
        // Flight has no case because it was built above. Any section without a case leaves the
        // slot empty.
        switch (_section)
        {
            case Section.Tools:    BuildToolsContent(); break;
            case Section.Cheats:   BuildCheatsContent(); break;
            case Section.Vessels:  BuildVesselsContent(); break;
            case Section.Teleport: BuildTeleportContent(); break;
            case Section.Players:  BuildPlayersContent(); break;
            case Section.Everyone: BuildEveryoneContent(); break;
            case Section.World:    BuildWorldContent(); break;
            case Section.Chat:     BuildChatContent(); break;
            case Section.Bans:     BuildBansContent(); break;
            case Section.Log:      BuildLogContent(); break;
            case Section.Settings:
                AddPageHeading(Loc.T("SETTINGS"), Loc.T("Graphics, sound, controls and gameplay."));
                SettingsDialog.Populate(PageGroup(null), _buttonLayer, World);
                break;
        }
        _enteredSection = false;
        // The live page key is set only after the section builder has run, so builders always see
        // it as null.
        _livePageKey = session is { IsNetworked: true } ? LivePageKey(session) : null;
        // Clearing the last known rewind states forces UpdateRewindButtons to reapply both
        // buttons.
        _lastCanRewind10 = _lastCanRewind30 = null;

        UpdateRewindButtons();
    }

    private void ApplyScrollPads(float shellPadRight)
    {
        // The content's right padding is the shell's right padding minus a 4-unit lane, never
        // below zero. For a shell padding of 16, this gives 12.
        int lane = Mathf.RoundToInt(AppTheme.S(4f));
        int contentPadRight = Mathf.Max(0, Mathf.RoundToInt(shellPadRight) - lane);
        _scrollPad.AddThemeConstantOverride("margin_left", 0);
        _scrollPad.AddThemeConstantOverride("margin_top", 0);
        _scrollPad.AddThemeConstantOverride("margin_bottom", 0);
        // A negative right margin pushes the scroll area out into the shell padding by that
        // amount, so the scrollbar sits in the padding and not over the content.
        _scrollPad.AddThemeConstantOverride("margin_right", -contentPadRight);
        _contentPad.AddThemeConstantOverride("margin_left", 0);
        // Extra top space is added only in the tab layout, where the page sits directly under the
        // tab strip.
        _contentPad.AddThemeConstantOverride("margin_top", _rail ? 0 : Mathf.RoundToInt(AppTheme.S(8f)));
        _contentPad.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(36f)));
        _scroll.KeepBarInPadding(_contentPad, contentPadRight);
    }

    private string ContextLine()
    {
        // Priority runs from test flight, to sponsored flight, to the active vessel's position.
        // Only the last includes the vessel name and save name.
        if (IsBuilderTestFlight)
            return Loc.T("Test flight · no cost, rewards or saved world changes");
        if (World?.Progression.IsAssignment == true)
            return World.Progression.AssignmentDisqualified
                ? Loc.T("Sponsored flight · this attempt cannot pay")
                : Loc.T("Sponsored flight · 10,000 credits on safe return");
        // An empty string hides the context label in BuildContent.
        if (World == null || !World.HasActiveVessel) return "";
        var v = World.ActiveVessel;
        var scale = World.SolarSystem.Scale;
        string place = World.Galaxy.IsInterstellar(v.Id)
            ? Loc.T("Between stars") : Loc.T(v.PrimaryBody.DisplayName);
        return PauseContextText.Compose(v.Name, place,
            scale != SolarSystemScale.Full ? scale.RatioLabel : null,
            ContextSaveName(), AppTheme.IsCompact || AppTheme.IsMobile);
    }

    private string ContextSaveName()
    {
        // Isolated missions and demos show no save name.
        if (IsIsolatedMission || IsDemoSession) return null;
        var session = Bootstrap.Session;
        // Remote players load a host save, but this controller knows only the
        // local path.
        if (session is { IsNetworked: true, Hosting: false }) return null;
        return SaveName?.Invoke();
    }

    private void BuildExitButton(GameSession session)
    {
        // Label priority runs from builder test flight, to remote client, to host, to training, to
        // sponsored flight, to demo, to Program HQ, and finally to main menu. The tooltip chain
        // below follows the same order, with an isolated-mission case added.
        bool arcade = World?.Progression.Mode == GameMode.Training;
        bool assignment = World?.Progression.IsAssignment == true;
        // Payment is offered only when the sponsored mission entry exists, is completed and the
        // attempt is not disqualified.
        bool lessonReady = assignment
            && World.MissionStates.TryGetValue("sponsored_research_flight", out var lessonMission)
            && lessonMission.IsCompleted && !World.Progression.AssignmentDisqualified;
        bool arcadeReturn = IsIsolatedMission
            || World?.Progression.IsStory == true
            || (World != null && ProgramAccess.CanOpen(World, session?.IsNetworked == true, SaveName?.Invoke()));
        // A demo return needs the program to be reachable and the flight not to be an isolated
        // mission.
        bool demoReturn = arcadeReturn && !IsIsolatedMission && IsDemoSession;
        bool host = session is { IsNetworked: true, Hosting: true };
        bool remote = session is { IsNetworked: true, Hosting: false };
        string exit = IsBuilderTestFlight ? Loc.T("Return to builder")
            : remote ? Loc.T("Leave world")
            : host ? Loc.T("End session")
            : arcade ? Loc.T("Training")
            : assignment ? (lessonReady ? Loc.T("Collect payment") : Loc.T("Program HQ"))
            : demoReturn ? Loc.T("Mission list")
            : arcadeReturn ? Loc.T("Program HQ")
            : Loc.T("Main menu");
        // Only networked exits are styled as destructive, matching the confirmation that
        // RequestExit shows for them.
        UiKit.ApplyActionRow(_exitButton, LucideIcons.LogOut, exit,
            destructive: remote || host);
        if (!remote && !host) NeutralActionTile(_exitButton);
        _exitButton.TooltipText = IsBuilderTestFlight ? Loc.T("Ends this simulation and restores your unchanged builder design.")
            : remote ? Loc.T("Your craft stay in the host's world.")
            : host ? Loc.T("Saves the world. Everyone else is disconnected.")
            : arcade ? Loc.T("Saves this lesson checkpoint and returns to Training.")
            : assignment ? (lessonReady ? Loc.T("Credits this completed flight once and returns to your program.")
                : Loc.T("Saves this sponsored-flight checkpoint and returns to your program."))
            : IsIsolatedMission ? Loc.T("Saves this mission attempt and returns to Program HQ.")
            : demoReturn ? Loc.T("Leaves this demo flight and returns to the mission list.")
            : arcadeReturn ? Loc.T("Saves your open world and returns to Program HQ.")
            : Loc.T("Autosaves and returns to the main menu.");
    }

    // An exit action is navigation, not an option, so it never carries a state
    // hue.
    private static void NeutralActionTile(Button button)
    {
        // This walks the action row's expected child layout. If any level is missing, the tile
        // keeps its default look.
        var tile = button.GetNodeOrNull("ActionRowContent")?.GetChildOrNull<HBoxContainer>(0)?.GetChildOrNull<PanelContainer>(0);
        if (tile == null) return;
        UiThemeBinding.AddUiStyleboxOverride(tile, "panel",
            UiKit.RoundBox(AppTheme.ControlTrack, Colors.Transparent, 0));
        var glyph = tile.GetChildOrNull<Label>(0);
        if (glyph != null) UiKit.ApplyIconLabel(glyph, ActionTileGlyph, AppTheme.TextSecondary);
    }

    private void BuildRoomCode(GameSession session)
    {
        // Both fields are reset on every build, so going offline hides the button and leaves no
        // stale code to copy.
        _roomCodeToCopy = null;
        _roomCode.Visible = false;
        if (session == null || !session.IsNetworked) return;
        // A room code can be copied. Without one, the button offers options for a direct
        // connection.
        if (session.RoomCode is { } code)
        {
            _roomCodeToCopy = code;
            // The rail layout has room for the "ROOM" prefix, while the tab layout shows the bare
            // code.
            DressRoomCode(LucideIcons.Copy, _rail ? Loc.F("ROOM {0}", code) : code);
            _roomCode.TooltipText = Loc.T("Copy the room code for a friend.");
        }
        else
        {
            DressRoomCode(LucideIcons.Send, ShareCaption);
            _roomCode.TooltipText = Loc.T("Connection options for this direct session.");
        }
        _roomCode.Visible = true;
    }

    /// <summary>
    /// This reads _rail, so it is correct only after BuildContent has set the layout.
    /// </summary>
    private string ShareCaption => _rail ? Loc.T("SHARE SESSION") : Loc.T("SHARE");
}
