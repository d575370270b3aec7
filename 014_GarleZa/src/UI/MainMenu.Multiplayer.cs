/*
 * Builds the main menu's debug test screens and starts multiplayer sessions. Career-mission and
 * category screens add rows whose click handlers stage a world-building closure (or builder
 * handoff values) and then change scene. The multiplayer half creates, hosts or joins worlds from
 * menu actions or from MultiplayerArgs, going through a relay room and falling back to a direct
 * port when one is given. Async host and join attempts share _multiplayerAttempt as a ticket: each
 * captures it and stops after any await once it has changed, and _multiplayerBusy is cleared only
 * by the attempt that still owns the ticket. The chosen start system, body and name are set by the
 * start picker and later read by WithChosenStart when a new world is created.
 */
using System;
using System.Linq;
using GarleZa.Core.Galaxy;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;
using Godot;

namespace GarleZa.UI
{
    public partial class MainMenu
    {
        /// <summary>
        /// Lists non-side missions with CriticalOrder above zero first, in catalog order, then a
        /// rule, then every side mission; a non-side mission with CriticalOrder zero or below gets
        /// no row.
        /// </summary>
        private void BuildDebugCareerMissionList()
        {
            ClearStack(true);
            // Compact applies only to mobile in landscape, choosing the short intro text and font
            // size 10 instead of 12.
            bool compact = AppTheme.IsMobile && !AppTheme.IsPortrait;
            UiKit.AddScreenHeader(_stack, "CAREER MISSIONS",
                () => { ClackFx(); PopScreen(); }, "TEST SCENARIOS");
            var intro = UiKit.SansLabel(compact
                    ? "Exact career prerequisites; saves stay untouched."
                    : "Starts any mission without touching a save. Prerequisite XP, exact part rewards, badges, and mission loans are seeded exactly as they would be at that point in the career.",
                compact ? 10 : 12, AppTheme.TextSecondary);
            intro.AutowrapMode = TextServer.AutowrapMode.WordSmart; _stack.AddChild(intro);
            _stack.AddChild(UiKit.Spacer(4));
            var rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
            rows.AddThemeConstantOverride("separation", 8); _stack.AddChild(rows);
            var missions = GarleZa.Core.Career.CareerCatalog.Stock.Missions.All;
            foreach (var mission in missions) if (!mission.SideMission && mission.CriticalOrder > 0)
                AddDebugCareerMission(rows, mission);
            rows.AddChild(UiKit.DimRule());
            foreach (var mission in missions) if (mission.SideMission)
                AddDebugCareerMission(rows, mission);
        }

        private void AddDebugCareerMission(VBoxContainer parent, GarleZa.Core.Missions.MissionDef mission)
        {
            // Prefix is the two-digit order, so CriticalOrder 3 gives "03  "; an order of zero or
            // below shows "Side  ".
            string order = mission.CriticalOrder > 0 ? $"{mission.CriticalOrder:00}  " : "Side  ";
            // A supplied rocket takes precedence over the start kind when choosing the subtitle.
            string origin = mission.SuppliedRocket ? "Training scenario"
                : mission.StartKind switch { GarleZa.Core.Missions.MissionStartKind.GuidedBuild => "Builder",
                    GarleZa.Core.Missions.MissionStartKind.Scenario => "Scenario", _ => "Live world" };
            // ChapterId "deep_space" becomes "DEEP SPACE" before SentenceCase is applied.
            string chapter = SentenceCase(mission.ChapterId.Replace('_', ' ').ToUpperInvariant());
            parent.AddChild(UiKit.ActionRow(LucideIcons.Trophy, order + mission.Title,
                () => { ClickFx(); LaunchDebugCareerMission(mission); }, false, chapter + ". " + origin));
        }

        /// <summary>
        /// Guided-build missions go to the builder scene through the static handoffs; every other
        /// start kind stages a world for flight. Any exception in either path is reported with a
        /// message box instead of propagating.
        /// </summary>
        private void LaunchDebugCareerMission(GarleZa.Core.Missions.MissionDef mission)
        {
            try
            {
                if (mission.StartKind == GarleZa.Core.Missions.MissionStartKind.GuidedBuild)
                {
                    // Falls back to the starter blueprint when no guided start exists for this
                    // mission.
                    var blueprint = GarleZa.Core.Career.CareerBlueprints.GuidedStart(mission.Id)
                        ?? GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter();
                    var world = GarleZa.Persistence.SavegameAdapter.FreshLaunchWorld(
                        blueprint.Parts.Count == 0 ? GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter() : blueprint,
                        "earth", null, null, null, true, 0.05);
                    // Apply runs before the snapshot below, so the progression handed to the
                    // builder is taken from the seeded world.
                    GarleZa.Core.Career.CareerDebugStart.Apply(world,
                        GarleZa.Core.Career.CareerCatalog.Stock, mission.Id);
                    BuilderHandoff.PendingBlueprint = blueprint;
                    BuilderHandoff.PendingProgression = ProgressionSnapshot.FromWorld(world, null);
                    BuilderHandoff.PendingActiveMissionId = mission.Id;
                    // Both save names are cleared, and sandbox mode, standard balance and the same
                    // 0.05 scale used for the world above are set for the builder.
                    SaveHandoff.PendingSaveName = null; SaveHandoff.PendingNewSaveName = null;
                    SaveHandoff.PendingNewSaveMode = GarleZa.Core.Sim.GameMode.Sandbox;
                    SaveHandoff.PendingNewVehicleBalance = GarleZa.Core.Sim.VehicleBalance.Standard;
                    SaveHandoff.PendingNewSolarSystemScale = 0.05;
                    BuilderScene.SceneRequestedAtMs = (long)Time.GetTicksMsec();
                    LoadingCurtain.ChangeScene(this, "res://scenes/builder.tscn", mission.Title);
                    return;
                }

                // The world is built inside the closure given to StageScenario, not here: Scenario
                // missions use the career scenario factory at CompactTwenty scale, and any other
                // kind gets a fresh Earth launch world from the starter blueprint at 0.05.
                DebugHandoff.StageScenario(() =>
                {
                    var world = mission.StartKind == GarleZa.Core.Missions.MissionStartKind.Scenario
                        ? GarleZa.Core.Career.CareerScenarioFactory.Create(
                            mission.ScenarioId, GarleZa.Core.Bodies.SolarSystemScale.CompactTwenty)
                        : GarleZa.Persistence.SavegameAdapter.FreshLaunchWorld(
                            GarleZa.Core.Rocket.Blueprint.DefaultBlueprints.Starter(),
                            "earth", null, null, null, true, 0.05);
                    GarleZa.Core.Career.CareerDebugStart.Apply(world,
                        GarleZa.Core.Career.CareerCatalog.Stock, mission.Id);
                    return world;
                });
                // The scene change is queued with CallDeferred, so it runs after the current
                // callback returns.
                Callable.From(ChangeToFlightDeferred).CallDeferred();
            }
            catch (Exception ex) { ShowMessage("Mission launch failed", ex.Message); }
        }

        /// <summary>
        /// Child categories come before scenarios; each scenario row may be followed by its
        /// instructions text.
        /// </summary>
        private void BuildDebugCategory(DebugScenarioCategory category)
        {
            ClearStack(true);
            UiKit.AddScreenHeader(_stack, category.Title,
                () => { ClackFx(); PopScreen(); }, "TEST SCENARIOS");

            var intro = UiKit.SansLabel(category.Description, 12, AppTheme.TextSecondary);
            intro.AutowrapMode = TextServer.AutowrapMode.WordSmart; _stack.AddChild(intro);
            _stack.AddChild(UiKit.Spacer(4));

            var rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
            rows.AddThemeConstantOverride("separation", 8);
            _stack.AddChild(rows);

            foreach (var child in category.Children)
                AddDebugCategory(rows, child);
            foreach (var scenario in category.Scenarios)
            {
                AddScenario(rows, scenario.Label, scenario.Build);
                if (scenario.Instructions != null)
                    rows.AddChild(UiKit.BodyLabel(scenario.Instructions, 11, AppTheme.TextSecondary));
            }
        }

        private void AddDebugCategory(VBoxContainer parent, DebugScenarioCategory category)
        {
            // TestCount 1 gives "1 scenario"; 0 or 2 give "0 scenarios" or "2 scenarios".
            string count = category.TestCount == 1 ? "1 scenario" : $"{category.TestCount} scenarios";
            parent.AddChild(UiKit.ActionRow(LucideIcons.FlaskConical, SentenceCase(category.Title),
                () =>
                {
                    ClickFx();
                    // The pushed builder captures this category, so nested categories can be
                    // drilled into one screen at a time.
                    PushScreen(() => BuildDebugCategory(category));
                }, false, count));
        }

        private void AddScenario(VBoxContainer parent, string label, Func<GarleZa.Core.Sim.WorldState> build)
        {
            // The build function is only handed to StageScenario on click, not invoked here,
            // followed by the same deferred change to flight.
            parent.AddChild(UiKit.ActionRow(LucideIcons.Play, SentenceCase(label), () =>
            {
                ClickFx();
                DebugHandoff.StageScenario(build);
                Callable.From(ChangeToFlightDeferred).CallDeferred();
            }));
        }

        /// <summary>
        /// These static factories build scenario worlds from the Big Space Station preset; each
        /// throws if that preset is missing or fails to decode.
        /// </summary>
        private static GarleZa.Core.Sim.WorldState GrabberAsteroidStationDebugScenario()
        {
            return GarleZa.Core.Sim.DebugScenarios.GrabberAsteroidStation(BigSpaceStationPresetBlueprint());
        }

        private static GarleZa.Core.Sim.WorldState BigSpaceStationDebugScenario()
        {
            var blueprint = BigSpaceStationPresetBlueprint();
            return GarleZa.Core.Sim.DebugScenarios.LowEarthOrbitFromBlueprint("Big Space Station", blueprint);
        }

        private static GarleZa.Core.Sim.WorldState BigSpaceStationReentryDebugScenario()
        {
            var blueprint = BigSpaceStationPresetBlueprint();
            return GarleZa.Core.Sim.DebugScenarios.ReentryFromBlueprint("Station Reentry", blueprint);
        }

        private static GarleZa.Core.Sim.WorldState BigSpaceStationStressDebugScenario()
        {
            var blueprint = BigSpaceStationPresetBlueprint();
            return GarleZa.Core.Sim.DebugScenarios.OrbitStress100FromBlueprint("Big Space Station", blueprint);
        }

        private static GarleZa.Core.Sim.WorldState LaunchpadPartsDebugScenario()
        {
            // This launchpad world uses scale 1 rather than the 0.05 used by the career launch
            // worlds.
            return GarleZa.Persistence.SavegameAdapter.FreshLaunchWorld(
                GarleZa.Persistence.DebugBlueprints.LaunchpadParts(),
                "earth", null, null, null, true, 1d);
        }

        private static GarleZa.Core.Rocket.Blueprint.GridBlueprint BigSpaceStationPresetBlueprint()
        {
            return PresetBlueprintByName("Big Space Station");
        }

        /// <summary>
        /// Returns the first preset with an exactly matching name; a missing preset and an
        /// undecodable one throw separate InvalidOperationExceptions.
        /// </summary>
        private static GarleZa.Core.Rocket.Blueprint.GridBlueprint PresetBlueprintByName(string name)
        {
            foreach (var preset in GarleZa.Persistence.PresetBlueprints.Catalog)
                if (preset.Name == name)
                    return GarleZa.Persistence.PresetBlueprints.TryDecode(preset)
                        ?? throw new InvalidOperationException(name + " preset failed to decode.");
            throw new InvalidOperationException(name + " preset is missing.");
        }

        private void OnModsPressed() => GetTree().ChangeSceneToFile("res://scenes/mods.tscn");

        /// <summary>
        /// Incrementing the ticket makes every running BeginHostRoom or BeginJoinRoom return at its
        /// next ticket check; the busy flag and join client are also cleared here.
        /// </summary>
        private void AbandonMultiplayerAttempt()
        {
            _multiplayerAttempt++; _multiplayerBusy = false; _joinClient?.Leave(); _joinClient = null;
        }

        /// <summary>
        /// Checked in order: a host port with a save name, then a join address, then a relay host
        /// room with a save name, then a relay join room. Only the first matching case runs.
        /// </summary>
        private void AutoStartMultiplayerIfRequested()
        {
            // Set regardless of which branch runs; HostAndJoin clears it after its one use.
            if (MultiplayerArgs.EveryoneCoHost)
                Bootstrap.PendingEveryoneCoHost = true;
            if (MultiplayerArgs.HostPort is int hostPort && MultiplayerArgs.SaveName is { } hostName)
            {
                // HostRoom and Fresh are copied into locals before Consume, and the branch below
                // works from the copies.
                bool hostRoom = MultiplayerArgs.HostRoom;
                bool fresh = MultiplayerArgs.Fresh;
                MultiplayerArgs.Consume();
                // With a port: host room plus fresh creates and hosts; host room alone hosts an
                // existing save; fresh alone creates a local-only world; otherwise the existing
                // save is hosted directly with no relay.
                if (hostRoom) { if (fresh) CreateAndHostWorld(hostName, hostPort); else BeginHostRoom(hostName, hostPort); }
                else if (fresh) CreateAndHostWorld(hostName, hostPort, true);
                else HostAndJoin(hostName, hostPort, null, null);
            }
            else if (MultiplayerArgs.JoinAddress is { } joinAddress)
            {
                MultiplayerArgs.Consume();
                BeginJoin(joinAddress);
            }
            else if (MultiplayerArgs.HostRoom && MultiplayerArgs.SaveName is { } saveName)
            {
                bool fresh = MultiplayerArgs.Fresh;
                MultiplayerArgs.Consume();
                // No port here, so hosting goes through the relay only, with no direct-port
                // fallback.
                if (fresh) CreateAndHostWorld(saveName, null); else BeginHostRoom(saveName, null);
            }
            else if (MultiplayerArgs.JoinRoom is { } room)
            {
                MultiplayerArgs.Consume();
                BeginJoinRoom(room);
            }
        }

        /// <summary>
        /// Returns the refusal text for a stored world, or null when it may be shared; a load
        /// failure also returns null, so an unreadable save is not refused here.
        /// </summary>
        private static string HostRefusal(string saveName)
        {
            try { return GarleZa.Net.HostedWorld.Refusal(new SavegameStore().Load(saveName)); }
            catch (Exception) { return null; }
        }

        private void SetMultiplayerStatus(string text, bool error = false)
        {
            // The label may be absent or already freed, so it is touched only when still valid;
            // empty text hides it, and the text is logged either way.
            if (_multiplayerStatus != null && GodotObject.IsInstanceValid(_multiplayerStatus))
            {
                _multiplayerStatus.Text = text;
                _multiplayerStatus.Visible = text.Length > 0;
                _multiplayerStatus.AddUiColorOverride("font_color", error ? AppTheme.Danger : AppTheme.TextSecondary);
            }
            GD.Print("MP: " + text);
        }

        private void OpenStartPicker(Action changed, string systemId = null)
        {
            GarleZa.Mods.WorldContentSelection selection;
            // Mod resolution failing shows a message and the picker is not opened.
            try { selection = GarleZa.Mods.WorldContent.Resolve(_newWorldMods); }
            catch (Exception ex) { ShowMessage(Loc.T("Mods cannot be used"), ex.Message); return; }
            var galaxy = selection.Catalog.Galaxy;
            // The current choice is passed to the picker only when both system and body are set.
            var chosen = _newStartSystemId is { } systemChoice && _newStartBodyId is { } bodyChoice
                ? (SystemId: systemChoice, LocationId: bodyChoice) : ((string SystemId, string LocationId)?)null;
            string homeName = GalacticIndexLookup.ReplacedHomeName(selection.Catalog.Bodies);
            // Given a system id the picker opens directly on that system; otherwise it opens
            // galaxy-wide. Both callbacks store the system, body id and name and then call
            // changed.
            if (systemId != null)
                StartLocationPicker.OpenSystem(this, systemId,
                    (sys, loc) => { _newStartSystemId = sys; _newStartBodyId = loc.Id; _newStartName = loc.Name; changed(); },
                    selection.Catalog.Bodies, galaxy, chosen, homeName);
            else
                StartLocationPicker.Open(this, Loc.F("Your first rocket launches from here. Pick {0} or any star in the galaxy, then a solid planet or moon.", homeName ?? Loc.T("the Solar System")),
                    (sys, loc) => { _newStartSystemId = sys; _newStartBodyId = loc.Id; _newStartName = loc.Name; changed(); }, selection.Catalog.Bodies, galaxy, chosen, homeName);
        }

        public void DevOpenStartPicker(string chosenSystemId, string chosenBodyId, bool openSystem)
        {
            _flowMode = GarleZa.Core.Sim.GameMode.Sandbox;
            _newStartSystemId = chosenSystemId;
            // Without a system, body and name are cleared; otherwise the body id also stands in as
            // the display name.
            _newStartBodyId = chosenSystemId == null ? null : chosenBodyId;
            _newStartName = chosenSystemId == null ? null : chosenBodyId;
            // With openSystem set and no system given, the picker opens on "sol".
            OpenStartPicker(() => { }, openSystem ? chosenSystemId ?? "sol" : null);
        }

        private string NewStartLabel() =>
            _newStartName != null ? Loc.F("START · {0}", _newStartName.ToUpperInvariant()) : Loc.T("START · DEFAULT LAUNCH SITE");

        private Savegame WithChosenStart(Savegame draft, GarleZa.Mods.WorldContentSelection selection)
        {
            // Story mode, or a choice missing either system or body, keeps the draft's own start.
            if (_flowMode == GarleZa.Core.Sim.GameMode.Story || _newStartSystemId == null || _newStartBodyId == null)
                return draft;
            // Only a "sol" start is checked against the mod catalog's bodies here; the exception
            // is caught by CreateAndHostWorld and shown as a message.
            if (_newStartSystemId == "sol" && !selection.Catalog.Bodies.Any(body => body.Id == _newStartBodyId))
                throw new InvalidOperationException(Loc.T("The starting world is not in the solar system these mods use. Choose another starting place."));
            // The structure start is cleared and StartChosen set so the chosen system and body are
            // used.
            return draft with { HomeStarSystemId = _newStartSystemId, StartBodyId = _newStartBodyId, StartStructureId = null, StartChosen = true };
        }

        /// <summary>
        /// An empty name or a name taken by anything other than an unlaunched sandbox stops before
        /// any save work.
        /// </summary>
        private void CreateAndHostWorld(string name, int? directPort, bool localOnly = false)
        {
            if (HostAttemptRunning) return;
            if (name.Length == 0) { ShowMessage(Loc.T("Name the world"), Loc.T("Type a name for the new world first.")); return; }
            var savegames = new SavegameStore();
            // An unlaunched sandbox of the same name passes this check, and Save below writes a
            // world under that name.
            if (savegames.Exists(name) && !IsUnlaunchedSandbox(savegames, name))
            {
                ShowMessage(Loc.T("Name already used"), Loc.T("Choose a different name, or host the existing world from the list below."));
                return;
            }
            try
            {
                var selection = GarleZa.Mods.WorldContent.Resolve(_newWorldMods, startOfNewWorld: true);
                var fresh = WithChosenStart(GarleZa.Mods.WorldContent.WithContentStart(
                    Savegame.PreFlight(name, GarleZa.Core.Sim.GameMode.Sandbox, _newVehicleBalance, _newSaveSolarSystemScale)
                    with { RequiredMods = selection.Mods }, selection), selection);
                // Refuse before writing, so nothing is left behind
                string refusal = GarleZa.Net.HostedWorld.Refusal(fresh);
                if (refusal != null)
                    throw new InvalidOperationException(refusal);
                // Reference validation also happens before Save, so a failure here leaves nothing
                // on disk.
                GarleZa.Mods.WorldContent.ValidateSavedReferences(fresh, selection.Catalog);
                savegames.Save(fresh);
                // Mods are activated only after the save was written.
                GarleZa.Mods.WorldContent.Activate(selection);
                SaveHandoff.PrepareBuilderForSave(fresh);
            }
            catch (Exception ex) { ShowMessage(Loc.T("Could not create world"), ex.Message); return; }
            // fresh: true makes BeginHostRoom skip reloading the save for a refusal check;
            // localOnly sends it straight to direct hosting. The returned Task is not awaited.
            BeginHostRoom(name, directPort, fresh: true, localOnly: localOnly);
        }

        /// <summary>A world that was never flown and is not a story save, so it may be replaced.</summary>
        private static bool IsUnlaunchedSandbox(SavegameStore store, string name)
        {
            // Any load failure returns false, so the name counts as already used.
            try { var save = store.Load(name); return save.IsPreFlight && save.Mode != "story"; }
            catch (Exception) { return false; }
        }

        /// <summary>Scriptable host entry. Creates the named world and shares it on the given port only.</summary>
        public void DevCreateAndHostWorld(string name, int port) =>
            CreateAndHostWorld(name, port, localOnly: true);

        /// <summary>
        /// Opens a relay, creates a room and opens the host link, checking the ticket after each
        /// await so an abandoned attempt stops without side effects.
        /// </summary>
        private async System.Threading.Tasks.Task BeginHostRoom(string saveName, int? directPort,
            bool fresh = false, bool localOnly = false)
        {
            if (HostAttemptRunning) return;
            // A freshly created world was already checked when it was made
            if (!fresh && HostRefusal(saveName) is { } refusal)
            { ShowMessage(Loc.T("Cannot share this world"), Loc.T(refusal)); return; }
            if (localOnly)
            {
                HostAndJoin(saveName, directPort, null, null);
                return;
            }
            _multiplayerBusy = true;
            int ticket = _multiplayerAttempt;
            try
            {
                SetMultiplayerStatus(Loc.T("Opening a room on the relay..."));
                var relay = await MultiplayerRelay.CreateAsync();
                // Checked after every await because the attempt may have been abandoned while
                // waiting.
                if (ticket != _multiplayerAttempt) return;
                string code = await relay.CreateRoomAsync();
                if (ticket != _multiplayerAttempt) return;
                var link = await relay.OpenHostAsync(code, Bootstrap.PlayerName, TimeSpan.FromSeconds(10));
                // A link that arrives after the menu left the tree or the attempt was abandoned is
                // closed rather than handed on.
                if (!IsInsideTree() || ticket != _multiplayerAttempt) { link.Close(); return; }
                string hostName = Bootstrap.PlayerName;
                // The reopen callback reuses the same room code and the player name captured above
                // when the listener needs a new host link.
                var listener = new RelayHostListener(link, async () =>
                    await relay.OpenHostAsync(code, hostName, TimeSpan.FromSeconds(10)))
                { Log = GD.Print };
                GD.Print("MP room code: " + code);
                HostAndJoin(saveName, directPort, listener, code);
            }
            catch (Exception ex)
            {
                // An abandoned attempt neither logs nor changes the status.
                if (ticket != _multiplayerAttempt) return;
                GD.PrintErr("MP host room failed: " + ex.Message);
                // With a direct port the world is still shared on that port alone; without one
                // only an error status is shown.
                if (directPort is int port && IsInsideTree())
                {
                    SetMultiplayerStatus(Loc.F("Relay unavailable. Sharing on port {0} only.", port));
                    HostAndJoin(saveName, port, null, null);
                }
                else SetMultiplayerStatus(Loc.T("Could not open a room on the relay. Check your connection and try again."), true);
            }
            finally { if (ticket == _multiplayerAttempt) _multiplayerBusy = false; }
        }

        /// <summary>
        /// A host attempt counts as running while an async attempt is busy or any join client
        /// exists.
        /// </summary>
        private bool HostAttemptRunning => _multiplayerBusy || _joinClient != null;

        private void HostAndJoin(string saveName, int? directPort, GarleZa.Net.IPeerListener relay, string roomCode)
        {
            GarleZa.Net.IPeerLink link;
            try
            {
                // The pending host rules and co-host flag are passed in and then cleared in
                // finally, whether the start succeeds or throws.
                link = LocalServer.Start(saveName, directPort, relay, roomCode,
                    Bootstrap.PendingHostRules, Bootstrap.PendingEveryoneCoHost);
            }
            catch (Exception ex)
            {
                // On failure the relay listener is closed here, since the server never took it.
                relay?.Close();
                GD.PrintErr($"MP host failed: {ex}");
                SetMultiplayerStatus(Loc.T("Could not open the world."));
                ShowMessage(Loc.T("Could not share this world"), ex.Message);
                return;
            }
            finally { Bootstrap.PendingHostRules = null; Bootstrap.PendingEveryoneCoHost = false; }
            var world = LocalServer.World;
            // The host joins its own server through the returned link, with RejoinLocalAsync as
            // the reconnect path.
            StartJoin(link, Loc.T("your own server"), world.RejoinLocalAsync, roomCode, true);
            // LocalPlayer is read from _joinClient after StartJoin has run.
            world.LocalPlayer = _joinClient;
        }

        /// <summary>
        /// Only the busy flag blocks a new join; each failed attempt waits 2 seconds before the
        /// next, so 15 attempts using their full 5-second timeouts take about 105 seconds.
        /// </summary>
        private async System.Threading.Tasks.Task BeginJoinRoom(string code, bool official = false)
        {
            if (_multiplayerBusy) return;
            _multiplayerBusy = true;
            int ticket = _multiplayerAttempt;
            string place = official ? "the official server" : Loc.F("room {0}", code);
            try
            {
                SetMultiplayerStatus(Loc.F("Looking for {0}...", place));
                var relay = await MultiplayerRelay.CreateAsync();
                if (ticket != _multiplayerAttempt) return;
                const int Attempts = 15;
                for (int attempt = 1; attempt <= Attempts; attempt++)
                {
                    try
                    {
                        // Each attempt allows 5 seconds to open the guest link.
                        var link = await relay.OpenGuestAsync(code, Bootstrap.PlayerName, TimeSpan.FromSeconds(5));
                        if (!IsInsideTree() || ticket != _multiplayerAttempt) { link.Close(); return; }
                        string guestName = Bootstrap.PlayerName;
                        // The reconnect callback reopens a guest link to the same code under the
                        // captured player name.
                        StartJoin(link, place,
                            async () => await relay.OpenGuestAsync(code, guestName, TimeSpan.FromSeconds(5)), code, false);
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (ticket != _multiplayerAttempt) return;
                        GD.Print($"MP join attempt {attempt} for room {code} failed: {ex.Message}");
                        // Official joins use the official server's check and room joins the room
                        // check; a non-null result ends retrying with an error status.
                        string definitive = official ? OfficialServer.DefinitiveRefusal(ex) : JoinInput.DefinitiveRoomRefusal(ex, code);
                        if (definitive != null) { SetMultiplayerStatus(Loc.T(definitive), true); return; }
                        // Only the wording of the retry status depends on whether the host is
                        // reconnecting.
                        bool restarting = JoinInput.HostReconnecting(ex);
                        SetMultiplayerStatus(official
                            ? restarting ? Loc.T("The official server is restarting, retrying...")
                                         : Loc.T("The official server is not answering yet, retrying...")
                            : restarting ? Loc.F("The host of room {0} is reconnecting, retrying...", code)
                                         : Loc.F("Room {0} is not answering yet, retrying...", code), false);
                        // processAlways lets the wait timer run even while the tree is paused.
                        await ToSignal(GetTree().CreateTimer(2.0, processAlways: true), SceneTreeTimer.SignalName.Timeout);
                        // The wait may outlive the menu or the attempt, so both are checked again
                        // before retrying.
                        if (!IsInsideTree() || ticket != _multiplayerAttempt) return;
                    }
                }
                // Reached only after all 15 attempts failed without a definitive refusal.
                SetMultiplayerStatus(official
                    ? Loc.T("Could not reach the official server. Check your connection and try again in a few minutes.")
                    : Loc.T("Could not reach that room. Check the code and that your friend is still hosting."), true);
            }
            catch (Exception ex)
            {
                // This outer handler covers a failure to create the relay itself.
                if (ticket != _multiplayerAttempt) return;
                GD.PrintErr("MP join room failed: " + ex.Message);
                SetMultiplayerStatus(Loc.T("Could not reach the relay. Check your connection and try again."), true);
            }
            finally { if (ticket == _multiplayerAttempt) _multiplayerBusy = false; }
        }
    }
}
