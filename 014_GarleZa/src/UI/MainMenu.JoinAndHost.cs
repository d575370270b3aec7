using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using PersistedGameMode = GarleZa.Core.Sim.GameMode;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Community;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// Title screen and main hub. This part holds the multiplayer join and host screens.
public partial class MainMenu : Control
{
    /// Commits a typed name to the saved profile, after which the join flows can run.
    /// Returns the policy's message when the name is not usable, null otherwise.
    /// Also refreshes the hint: it shows that message in the warning color while the
    /// name is not usable, and the usual hint once it is.
    string CommitPlayerName(string text)
    {
        // A whitespace-only entry also returns null, as if the name were accepted, so callers rely
        // on the placeholder check.
        if (string.IsNullOrWhiteSpace(text))
            return null;                 // an empty box never clobbers the saved name
        string problem = Bootstrap.Instance?.SetPlayerName(text);
        // The hint label belongs to the multiplayer screen and may already be freed when a late
        // focus-exit commits.
        if (_playerNameHint != null && GodotObject.IsInstanceValid(_playerNameHint))
        {
            _playerNameHint.Text = problem == null
                ? Loc.T(PlayerNameHint)
                : Loc.T(problem);
            UiThemeBinding.AddUiColorOverride(_playerNameHint, "font_color",
                problem == null ? AppTheme.TextSecondary : AppTheme.Warning);
        }
        return problem;
    }

    /// Make sure a usable name is committed before a connection starts. A name typed but
    /// never committed (focus still in the box) commits here; otherwise the saved name
    /// must not be a placeholder, and with nothing usable the typing box is refocused
    /// instead of connecting.
    bool EnsurePlayerName()
    {
        if (_playerNameEdit != null && GodotObject.IsInstanceValid(_playerNameEdit))
        {
            // An empty box commits nothing and returns null, so the check falls through to the
            // saved name below.
            string commit = CommitPlayerName(_playerNameEdit.Text);
            if (commit != null)
            {
                SetMultiplayerStatus(Loc.T(commit), true);
                _playerNameEdit.GrabFocus();
                return false;
            }
        }
        // A name counts as usable only when the saved one is not a placeholder. A name rejected
        // earlier by the policy leaves the previous saved name in place.
        if (!PlayerNames.IsPlaceholder(Bootstrap.PlayerName))
            return true;
        SetMultiplayerStatus(Loc.T("Type your name first. Other players see it above your craft."), true);
        _playerNameEdit?.GrabFocus();
        return false;
    }

    async Task BeginJoin(string address)
    {
        if (_multiplayerBusy)
            return;
        _multiplayerBusy = true;
        // The attempt counter is captured here. If `_multiplayerAttempt` changes while this method
        // awaits, the attempt is stale: it must not touch the status line, start a join or clear
        // the busy flag.
        int ticket = _multiplayerAttempt;
        try
        {
            // A host that just started needs a moment to bind its port, so a failed
            // attempt waits and tries again.
            for (int attempt = 1; attempt <= 15; attempt++)
            {
                try
                {
                    SetMultiplayerStatus(Loc.F("Connecting to {0}...", address));
                    WebSocketLink link = await WebSocketLink.ConnectAsync(
                        new Uri("ws://" + address + "/"), "host", TimeSpan.FromSeconds(5));
                    // The await can finish after the menu has left the tree or after a newer
                    // attempt has started. In either case this link is closed and no join starts,
                    // so it does not stay open.
                    if (!IsInsideTree() || ticket != _multiplayerAttempt)
                    {
                        link.Close();
                        return;
                    }
                    // The reconnect callback dials the same address with the same timeout. The
                    // session can call it later without knowing how the first link was made.
                    StartJoin(link, address, async () => await WebSocketLink.ConnectAsync(
                        new Uri("ws://" + address + "/"), "host", TimeSpan.FromSeconds(5)),
                        directAddress: address);
                    return;
                }
                catch (Exception e)
                {
                    // A stale attempt drops its failure quietly, so an old error does not
                    // overwrite the status of the attempt that replaced it.
                    if (ticket != _multiplayerAttempt)
                        return;
                    GD.Print($"MP join attempt {attempt} to {address} failed: {e.Message}");
                    SetMultiplayerStatus(Loc.F("{0} is not answering yet, retrying...", address));
                    // This pause runs after the last failed try too, so the final message appears
                    // about 2 s after that try fails.
                    await ToSignal(GetTree().CreateTimer(2.0), Timer.SignalName.Timeout);
                    if (!IsInsideTree() || ticket != _multiplayerAttempt)
                        return;
                }
            }
            if (ticket != _multiplayerAttempt)
                return;
            SetMultiplayerStatus(Loc.T("Could not reach the host."), true);
        }
        finally
        {
            // Only the attempt that still owns the counter clears the busy flag. A newer attempt
            // has already set it for itself and must keep it.
            if (ticket == _multiplayerAttempt)
                _multiplayerBusy = false;
        }
    }

    static Control HostRuleToggle(string label, bool value, Action<bool> onChange)
    {
        Control toggle = UiKit.ToggleRow(label, value, onChange, false);
        // A minimum height keeps the toggle large enough to tap on touch screens.
        toggle.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 44));
        return toggle;
    }

    /// Send the join and start waiting for the world. The session arrives later as packets.
    void StartJoin(IPeerLink link, string where, Func<Task<IPeerLink>> reconnect = null,
        string roomCode = null, bool local = false, string directAddress = null)
    {
        DevNetworkConditions conditions = local
            ? null : DevNetworkConditions.FromEnvironment(OS.IsDebugBuild(), GD.Print);
        if (!local)
        {
            // Local joins skip both test wrappers. The conditions wrapper goes on last, so it sits
            // outside the delay wrapper on both the link and the reconnect path.
            link = DevNetworkDelay.Wrap(link, OS.IsDebugBuild());
            reconnect = DevNetworkDelay.Wrap(reconnect, OS.IsDebugBuild());
        }
        if (conditions != null)
        {
            link = conditions.Wrap(link);
            reconnect = conditions.Wrap(reconnect);
        }
        // A resume key exists only for joins by address. Room-code and local joins start without
        // one.
        string sessionKey = directAddress != null
            ? MultiplayerRelay.ResumeKeyForAddress(directAddress) : null;
        var session = new SessionClient(link, Bootstrap.PlayerName)
        {
            Log = GD.Print,
            IdentityId = MultiplayerRelay.IdentityIdOrNull(),
            ResumeKey = sessionKey,
            Reconnect = reconnect,
            RoomCode = roomCode,
            AcceptContentDifferences = Bootstrap.Instance?.Settings.JoinWithDifferentContent == true,
            BackgroundWork = work => Task.Run(work),
            InstallWork = work => Task.Run(work),
            // Tell the host which build this device is.
            BuildVersion = UpdateChecker.CurrentVersion,
            // The waiting screen shows the host's own progress sentence.
            ReportsJoinProgress = true,
            // The world is built after the join lands, behind the waiting screen.
            DeferWorldBuild = true
        };
        // The relay-only check below runs after this and replaces the factory, so relay-only wins
        // over the wrapped one.
        if (conditions != null)
            session.RtcInputFactory = conditions.Wrap(session.RtcInputFactory);
        if (!local && DevNetworkConditions.RelayOnlyFromEnvironment(OS.IsDebugBuild()))
        {
            session.RtcInputFactory = DevNetworkConditions.RefuseNativeRoute;
            GD.Print("MP relay only: native packet routes are off");
        }
        session.Signer = MultiplayerRelay.JoinSignerOrNull();
        // The session is stored only after `Connect`. From the next frame, `_Process` pumps it.
        session.Connect();
        _joinClient = session;
        // Clear the landing timer and the last shown status so nothing from an earlier join
        // carries into this one.
        _joinedAtMs = null;
        _joinLocal = local;
        _shownJoinStatus = null;
        SetMultiplayerStatus(Loc.T("Connected. Receiving the world..."));
        GD.Print("MP join: connected to " + where + ", waiting for the world");
    }

    public override void _Process(double delta)
    {
        PollContinueLookup();
        // A local copy, because the branches below clear `_joinClient` while this session is still
        // in use.
        var session = _joinClient;
        if (session == null)
            return;
        // Pump first, so `State` and `JoinStatus` reflect packets that arrived since the last
        // frame.
        session.Pump();
        switch (session.State)
        {
            case SessionClient.Phase.Connecting:
                // A status is written only when it is non-empty and has changed, not on every
                // frame.
                if (session.JoinStatus.Length > 0 && session.JoinStatus != _shownJoinStatus)
                {
                    _shownJoinStatus = session.JoinStatus;
                    SetMultiplayerStatus(Loc.T(session.JoinStatus));
                }
                // No answer for two minutes means the host went quiet for good; stop
                // waiting on a room that is gone.
                if (session.SampleConnection().SecondsSinceHostMessage > 120d)
                {
                    // Drop the session before leaving it, so later frames stop pumping a session
                    // that is being torn down.
                    _joinClient = null;
                    session.Leave();
                    // A local join talks to a server on this device. Giving up also stops that
                    // server.
                    if (_joinLocal)
                        LocalServer.Stop();
                    SetMultiplayerStatus(Loc.T("The host stopped answering. Try again in a moment."), true);
                }
                break;

            case SessionClient.Phase.Joined:
                // The world has arrived. The landing is decided from how long ago the
                // join finished, so a saved craft has a moment to come back.
                _joinedAtMs ??= Time.GetTicksMsec();
                // The elapsed time is in seconds. For example, 2500 ms after the first Joined
                // frame gives 2.5.
                JoinLanding landing = NoCraftLanding.OnJoin(session,
                    (Time.GetTicksMsec() - _joinedAtMs.Value) / 1000d);
                // `_joinClient` is kept here, so the next frame asks again with a longer elapsed
                // time.
                if (landing == JoinLanding.Wait)
                {
                    // Do not dismiss yet: keep the waiting screen and say why.
                    if (_shownJoinStatus != RestoringJourneyStatus)
                    {
                        _shownJoinStatus = RestoringJourneyStatus;
                        SetMultiplayerStatus(Loc.T(RestoringJourneyStatus));
                    }
                    break;
                }
                _joinedAtMs = null;
                _joinClient = null;
                if (_joinLocal)
                    session.Session.HostedHere = LocalServer.Host;
                Bootstrap.Session = session.Session;
                // Clear both pending save names first. Only the new-craft branch sets one again,
                // to the host's save name.
                SaveHandoff.PendingSaveName = null;
                SaveHandoff.PendingNewSaveName = null;
                if (landing == JoinLanding.Flight)
                {
                    // The scene change is deferred, so it runs after this `_Process` call returns
                    // rather than in the middle of it.
                    Callable.From(ChangeToFlightDeferred).CallDeferred();
                }
                else // NewCraft: build the starter rocket, launching from the host's
                     // launch site.
                {
                    var here = session.Session;
                    BuilderHandoff.PendingBlueprint = DefaultBlueprints.Starter();
                    // The starter rocket spawns at the host's launch site for this player: body,
                    // structure and orbit are copied from it.
                    var site = here.PlayerLaunchSite;
                    BuilderHandoff.PendingSpawnBodyId = site.BodyId;
                    BuilderHandoff.PendingSpawnStructureId = site.StructureId;
                    BuilderHandoff.PendingSpawnOrbit = site.Orbit;
                    BuilderHandoff.PendingOpenedFromFlight = true;
                    SaveHandoff.PendingNewSaveName = here.SaveName;
                    BuilderScene.SceneRequestedAtMs = (long)Time.GetTicksMsec();
                    Callable.From(ChangeToBuilderDeferred).CallDeferred();
                }
                break;

            case SessionClient.Phase.Rejected:
                _joinClient = null;
                // As with the timeout, a refused local join also stops the local server.
                if (_joinLocal)
                    LocalServer.Stop();
                SetMultiplayerStatus(Loc.T(session.RejectReason ?? "The host turned the connection away."), true);
                break;

            case SessionClient.Phase.Disconnected:
                // The link died during the handshake, before the world arrived. (After
                // joining, the session screen owns the lost-connection flow.)
                _joinClient = null;
                SetMultiplayerStatus(Loc.T(session.RejectReason ?? "The connection to the host was lost."), true);
                break;
        }
    }

    // ---------- Multiplayer screens ----------

    void BuildMultiplayer()
    {
        ClearStack(true);
        UiKit.AddScreenHeader(_stack, Loc.T("MULTIPLAYER"), () => { ClackFx(); PopScreen(); }, "MAIN MENU");

        var primaryColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
        primaryColumn.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding)));
        var c = primaryColumn;
        // The two-column home layout (primary column + a side column for the server and
        // friends rows) only applies when there is room for it, i.e., the whole-app
        // fullscreen-on-phone path (see MenuPage.FullBleed). The desktop windowed menu
        // keeps its single-column look: an extra column there would just leave half the
        // wide window empty.
        if (MenuPage.FullBleed && MenuPage.IsShortLandscape)
        {
            var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(24f)));
            _stack.AddChild(row);
            row.AddChild(primaryColumn);
            c = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
            c.AddThemeConstantOverride("separation", 0);
            row.AddChild(c);
        }
        else
        {
            _stack.AddChild(primaryColumn);
        }
        primaryColumn.AddChild(UiKit.BodyLabel(Loc.T("Join the official server to fly with everyone, or share one of your sandbox worlds with friends. Everyone flies their own craft in the same world."), 13, AppTheme.TextSecondary));

        // Identity is resolved before the screen reads the profile, so the name box
        // opens onto the current name.
        PlayerProfileHost.ReconciledIdentity();
        // A placeholder name counts as a first visit. The box then opens empty rather than showing
        // the placeholder.
        bool firstVisit = PlayerNames.IsPlaceholder(Bootstrap.PlayerName);
        var nameSection = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        nameSection.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6f)));
        nameSection.AddChild(UiKit.SectionLabel(firstVisit ? Loc.T("First, pick your name") : Loc.T("Your name")));

        // The name the other players see above your craft. The field text commits the
        // moment the typing box loses focus, and each join below checks the box first
        // (EnsurePlayerName).
        var nameEdit = new LineEdit
        {
            Text = firstVisit ? "" : Bootstrap.PlayerName,
            PlaceholderText = Loc.T("Type your name"),
            MaxLength = 32,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        UiFocus.DisableFor(nameEdit);
        nameEdit.FocusMode = Control.FocusModeEnum.All;
        UiKit.ApplyLineEdit(nameEdit, new Vector2(0, 48), 14);
        _playerNameEdit = nameEdit;
        // Every keystroke that yields a clean name saves it.
        nameEdit.TextChanged += text =>
        {
            // Keystrokes save only names that clean up without error, and show no message.
            // Problems are reported on commit, when focus leaves or Enter is pressed.
            if (PlayerProfile.TryCleanName(text, out string cleaned, out _))
                Bootstrap.PlayerName = cleaned;
        };
        nameEdit.FocusExited += () => CommitPlayerName(nameEdit.Text);
        nameEdit.TextSubmitted += text => CommitPlayerName(text);
        nameSection.AddChild(nameEdit);
        _playerNameHint = UiKit.BodyLabel(Loc.T(PlayerNameHint), 11, AppTheme.TextSecondary);
        nameSection.AddChild(_playerNameHint);
        primaryColumn.AddChild(nameSection);

        var officialSection = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        officialSection.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6f)));
        officialSection.AddChild(UiKit.SectionLabel(Loc.T("Official server")));
        officialSection.AddChild(UiKit.BodyLabel(Loc.T("The public world, open to every player at any hour. No room code needed."), 11, AppTheme.TextSecondary));
        Button officialButton = UiKit.DialogButton(Loc.T("JOIN THE OFFICIAL SERVER"), JoinOfficialServer, true, false, false);
        officialButton.Name = "JoinOfficialServer";
        officialButton.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 52));
        officialButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        officialSection.AddChild(officialButton);
        // The attempt's last word, under the join button.
        _multiplayerStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        _multiplayerStatus.Visible = false;
        officialSection.AddChild(_multiplayerStatus);

        // The spacer is added only in the single-column layout. In two columns the official
        // section starts the side column.
        if (c == primaryColumn)
            primaryColumn.AddChild(UiKit.Spacer(4));
        c.AddChild(officialSection);

        c.AddChild(UiKit.Spacer(8));
        c.AddChild(UiKit.SectionLabel(Loc.T("Play with friends")));
        c.AddChild(UiKit.ActionRow(IconRocket, Loc.T("Host one of your worlds"),
            () => { ClickFx(); if (EnsurePlayerName()) PushScreen(BuildHostWorld); }));
        c.AddChild(UiKit.ActionRow(LucideIcons.Users, Loc.T("Join with a room code"),
            () => { ClickFx(); if (EnsurePlayerName()) PushScreen(BuildJoinRoom); }));
        c.AddChild(UiKit.ActionRow(LucideIcons.Globe, Loc.T("Join by address"),
            () => { ClickFx(); if (EnsurePlayerName()) PushScreen(BuildJoinAddress); }));
        c.AddChild(UiKit.ActionRow(LucideIcons.Activity, Loc.T("Test my connection"),
            () => { ClickFx(); PushScreen(BuildConnectionTest); }, false, Loc.T("See if this device can host well")));
    }

    void JoinOfficialServer()
    {
        ClickFx();
        if (!EnsurePlayerName())
            return;
        // Any attempt already in progress is abandoned before the official server is joined as a
        // fixed room code.
        AbandonMultiplayerAttempt();
        BeginJoinRoom("LBE3W7", true);
    }

    void BuildConnectionTest()
    {
        ClearStack(true);
        var panel = new ConnectionTestPanel(null);
        UiKit.AddScreenHeader(_stack, Loc.T("CONNECTION TEST"), () => { ClackFx(); panel.Stop(); PopScreen(); }, "MAIN MENU");
        _stack.AddChild(panel);
    }

    void BuildHostWorld()
    {
        ClearStack(true);
        UiKit.AddScreenHeader(_stack, Loc.T("HOST A WORLD"), () => { ClackFx(); PopScreen(); }, "MAIN MENU");
        List<Savegame> saves;
        try { saves = LoadSavegames(new SavegameStore(null)); }
        catch (Exception e) { ShowError(Loc.F("Couldn't load saves: {0}", e.Message)); return; }
        // Story saves and saves that have not flown yet are not shared.
        saves = saves.FindAll(s => s.Mode != "story" && !s.IsPreFlight);

        _stack.AddChild(UiKit.BodyLabel(Loc.T("Pick a sandbox world to share. Friends join with the room code shown in the pause menu."), 13, AppTheme.TextSecondary));
        if (saves.Count == 0)
            _page.AddCentered(UiKit.EmptyState(IconMultiplayer, Loc.T("No worlds to share yet"), Loc.T("Create a new world and the room opens when you launch.")));
        foreach (Savegame save in saves)
        {
            // Name and rules are copied into locals so each card's handler keeps the values of its
            // own save.
            string name = save.Name;
            SharedWorldRules savedRules = save.SharedRules;
            _stack.AddChild(HostWorldCard(save, () =>
            {
                ClickFx();
                // The rules are decoded when a card is picked, not when the list is built.
                SharedWorldRules rules = savedRules?.Copy() ?? new SharedWorldRules();
                Bootstrap.PendingHostRules = rules;
                _hostWorldName = name;
#if GARLEZA_OTHER_VERSION
                // A world that records required mods refuses joiners without them.
                // Say so while the host can still pick another world.
                string gate = ProfilePresenter.VetLine(ContentGateController.ClassifyRequiredModders(rules.RequiredModIds));
                // The mods gate only warns. The confirm screen still opens, and the host can go
                // back and pick another world.
                if (gate != null)
                    SetMultiplayerStatus(gate, true);
#endif
                PushScreen(BuildHostConfirm);
            }));
        }

        _multiplayerStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        _stack.AddChild(_multiplayerStatus);

        Button newWorldButton = UiKit.DialogButton(Loc.T("NEW WORLD"), () =>
        {
            ClickFx();
            // A new world starts from default rules: no required mods, so the room is open.
            Bootstrap.PendingHostRules = new SharedWorldRules();
            PushScreen(BuildHostNewWorld);
        }, true, false, false);
        Footer.AddChild(MenuPage.FooterKey(newWorldButton));
    }

    Control HostWorldCard(Savegame save, Action onPick)
    {
        PanelContainer card = UiKit.RowCard(onPick);
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        card.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 64));

        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding)));
        card.AddChild(row);

        Label icon = UiKit.IconLabel(IconRocket, MenuItemCompactFontSize, AppTheme.TextSecondary);
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(icon);

        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2f)));
        Label nameLabel = UiKit.HeadingLabel(save.Name, 14, AppTheme.TextPrimary, false);
        nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(nameLabel);
        int vesselCount = save.PlayerVesselCount;
        string scaleLabel = SolarSystemScale.FromLengthFactor(save.SolarSystemScale).RatioLabel;
        text.AddChild(UiKit.SansLabel(Loc.P(vesselCount, "{0} vessel · {1} · {2}", "{0} vessels · {1} · {2}", FormatSimAge(save.UniverseSeconds), scaleLabel), 12, AppTheme.TextSecondary));
        row.AddChild(text);
        return card;
    }

    void BuildHostConfirm()
    {
        ClearStack(true);
        // A missing world name becomes empty, so the header shows "HOST " rather than throwing on
        // `ToUpperInvariant`.
        string name = _hostWorldName ?? "";
        UiKit.AddScreenHeader(_stack, Loc.F("HOST {0}", name.ToUpperInvariant()), () => { ClackFx(); PopScreen(); }, Loc.T("HOST A WORLD"));

        // The port is read when HOST is pressed. The settings return either a port, which may be
        // null, or an error message, never both used.
        Func<(int? Port, string Error)> port = AddHostRoomSettings(_stack);

        _multiplayerStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        _stack.AddChild(_multiplayerStatus);

        Button go = UiKit.DialogButton(Loc.T("HOST"), () =>
        {
            ClickFx();
            var (chosenPort, portError) = port();
            // A port error stops hosting here and shows the message on this screen.
            if (portError != null) { SetMultiplayerStatus(Loc.T(portError), true); return; }
            BeginHostRoom(name, chosenPort, false, false);
        }, true, false, false);
        Footer.AddChild(MenuPage.FooterKey(go));
    }

    void BuildHostNewWorld()
    {
        // A new shared world is always sandbox. The starting-place picker reads and writes
        // `_flowMode` through the two callbacks.
        _flowMode = PersistedGameMode.Sandbox;
        ClearStack(true);
        UiKit.AddScreenHeader(_stack, Loc.T("NEW SHARED WORLD"), () => { ClackFx(); PopScreen(); }, Loc.T("HOST A WORLD"));

        var nameBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        nameBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6f)));
        nameBox.AddChild(UiKit.SectionLabel(Loc.T("World name")));
        var nameField = new LineEdit { PlaceholderText = Loc.T("Name your world"), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        UiFocus.DisableFor(nameField);
        nameField.FocusMode = Control.FocusModeEnum.All;
        UiKit.ApplyLineEdit(nameField, new Vector2(0, 48), 14);
        nameBox.AddChild(nameField);
        nameBox.AddChild(UiKit.BodyLabel(Loc.T("Build your first rocket next. The room opens right away, so friends can join while you build."), 11, AppTheme.TextSecondary));
        _stack.AddChild(nameBox);

        _stack.AddChild(UiKit.SectionLabel(Loc.T("WORLD SETUP")));
        // Both rows are declared first so their own click handlers can refer to them when
        // refreshing.
        Button startingPlaceRow = null;
        Button modsRow = null;
        startingPlaceRow = UiKit.ActionRow(LucideIcons.Globe, Loc.T("Starting place"), () =>
        {
            ClickFx();
            OpenStartPicker(() => UiKit.ApplyActionRow(startingPlaceRow, LucideIcons.Globe, Loc.T("Starting place"), false, NewStartLabel()));
        }, false, NewStartLabel());
        // Mods: which downloaded mods this world records, so a room joiner without them
        // is refused. None chosen is the default: no mods, open room.
        modsRow = UiKit.ActionRow(IconExtension, Loc.T("Mods"), () =>
        {
            ClickFx();
            WorldContentPicker.Open(this, _newWorldMods, selection =>
            {
                _newWorldMods = selection.Mods;
                UiKit.ApplyActionRow(modsRow, IconExtension, Loc.T("Mods"), false, WorldModsLabel());
            });
        }, false, WorldModsLabel());
        _stack.AddChild(modsRow);
        _stack.AddChild(startingPlaceRow);
        Func<(int? Port, string Error)> port = AddHostRoomSettings(_stack);

        _stack.AddChild(UiKit.Spacer(8));
        _stack.AddChild(UiKit.ActionRow(LucideIcons.Activity, Loc.T("Test my connection"),
            () => { ClickFx(); PushScreen(BuildConnectionTest); }, false, Loc.T("See if this device can host well")));

        _multiplayerStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        _stack.AddChild(_multiplayerStatus);

        Button go = UiKit.DialogButton(Loc.T("CREATE AND HOST"), () =>
        {
            ClickFx();
            var (chosenPort, portError) = port();
            if (portError != null) { SetMultiplayerStatus(Loc.T(portError), true); return; }
            CreateAndHostWorld(nameField.Text, chosenPort);
        }, true, false, false);
        Footer.AddChild(MenuPage.FooterKey(go));
    }

    string WorldModsLabel() => _newWorldMods.Count == 0
        ? Loc.T("No mods · open room")
        : string.Join(", ", _newWorldMods.Select(mod => mod.Id + " " + mod.Version));
}
