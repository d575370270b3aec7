/*
 * Builds the host's room-rule controls, the two join screens (room code and direct address), and
 * the launcher that turns performance or benchmark requests into a staged world and a deferred
 * scene change. The host controls write straight into one SharedWorldRules held in
 * Bootstrap.PendingHostRules and hand back a closure that checks the optional port only when
 * called. Both join screens clean up the input through JoinInput, show any problem in
 * _multiplayerStatus, and drop any earlier attempt before starting a new one. The launcher checks
 * its requests in a fixed order and returns after the first match, so at most one launch path runs
 * per call.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

public partial class MainMenu : Control
{
    /// <summary>
    /// The port is returned as a closure rather than a value, so the field's text is read only when
    /// the caller invokes it. The closure gives (port, null) on success, (null, error) for bad
    /// input, and (null, null) when the field is blank or was never created.
    /// </summary>
    private Func<(int? HostPort, string? Error)> AddHostRoomSettings(VBoxContainer parent)
    {
        parent.AddChild(UiKit.Spacer(8));
        parent.AddChild(UiKit.SectionLabel(Loc.T("ROOM RULES")));
        // Reusing the pending rules keeps earlier choices, and storing the object back means every
        // toggle lambda below changes the same instance Bootstrap holds.
        var rules = Bootstrap.PendingHostRules ?? new SharedWorldRules();
        Bootstrap.PendingHostRules = rules;
        parent.AddChild(HostRuleToggle(Loc.T("Anyone may take unattended craft"), rules.AllowTakeover,
            on => rules.AllowTakeover = on));
        parent.AddChild(HostRuleToggle(Loc.T("Everyone who joins is a co-host"), rules.EveryoneCoHost,
            on => rules.EveryoneCoHost = on));
        parent.AddChild(HostRuleToggle(Loc.T("Allow drilling"), rules.AllowDrills,
            on => rules.AllowDrills = on));
        parent.AddChild(HostRuleToggle(Loc.T("Allow bombs and weapon damage"), rules.AllowBombs,
            on => rules.AllowBombs = on));
        var network = HostRuleToggle(Loc.T("Communication network"), rules.CommNetwork,
            on => rules.CommNetwork = on);
        network.TooltipText = Loc.T(PauseOverlayController.CommNetworkRuleHint);
        parent.AddChild(network);
        // The starting choice is the preset nearest the current lifetime, so a stored value that
        // matches no preset still selects a row. The chosen index is used in
        // DebrisLifetimePresets, so that array must line up index for index with
        // DebrisLifetimeLabels.
        parent.AddChild(UiKit.ChoiceRow(Loc.T("Debris cleanup"),
            Array.ConvertAll(SharedWorldRules.DebrisLifetimeLabels, s => Loc.T(s)),
            SharedWorldRules.NearestDebrisLifetimePreset(rules.DebrisLifetimeSeconds),
            i => rules.DebrisLifetimeSeconds = SharedWorldRules.DebrisLifetimePresets[i]));
        // This row follows the same nearest-preset rule, with MaxHingeSpeedPresets indexed in step
        // with MaxHingeSpeedLabels.
        var hingeSpeedRow = UiKit.ChoiceRow(Loc.T("Max hinge speed"),
            Array.ConvertAll(SharedWorldRules.MaxHingeSpeedLabels, s => Loc.T(s)),
            SharedWorldRules.NearestMaxHingeSpeedPreset(rules.MaxHingeSpeedRadPerSec),
            i => rules.MaxHingeSpeedRadPerSec = SharedWorldRules.MaxHingeSpeedPresets[i]);
        hingeSpeedRow.TooltipText = Loc.T(PauseOverlayController.HingeSpeedRuleHint);
        parent.AddChild(hingeSpeedRow);
        var cheats = UiKit.Disclosure(Loc.T("CHEATS PLAYERS MAY USE"), false);
        parent.AddChild(cheats);
        cheats.Body.AddChild(UiKit.BodyLabel(Loc.T(PauseOverlayController.AllowedCheatsHint), fontSize: 11,
            color: AppTheme.TextSecondary));
        foreach (var cheat in WorldCheats.Names)
        {
            if (cheat == "evaparts")
            {
                // Hidden from player-facing rules.
                continue;
            }
            // The toggle assigns the result of With back to rules.AllowedCheats, so the change
            // only takes effect through that assignment.
            cheats.Body.AddChild(HostRuleToggle(Loc.T(WorldCheats.Label(cheat)),
                rules.AllowedCheats.Get(cheat),
                on => rules.AllowedCheats = rules.AllowedCheats.With(cheat, on)));
        }
        parent.AddChild(UiKit.BodyLabel(Loc.T(
            "Change these any time from the pause menu. Drilling and bombs reshape the ground on one player's screen only, so they start off."),
            fontSize: 11, color: AppTheme.TextSecondary));
        if (AppTheme.IsMobile)
        {
            parent.AddChild(UiKit.BodyLabel(Loc.T(
                "Keep GarleZa open while friends play: leaving the app or locking the screen pauses the world for everyone."),
                fontSize: 11, color: AppTheme.Warning));
        }
        // Off desktop, portEdit stays null, and the closure then treats the port as empty and
        // returns (null, null).
        LineEdit? portEdit = null;
        if (AppTheme.IsDesktop)
        {
            var advanced = UiKit.Disclosure(Loc.T("ADVANCED"), false);
            parent.AddChild(advanced);
            advanced.Body.AddChild(UiKit.SansLabel(Loc.T("Direct port (optional)"), fontSize: 14, color: AppTheme.TextPrimary));
            // MaxLength 5 allows any five digits, so values such as 99999 still reach the range
            // check in the closure.
            portEdit = new LineEdit
            {
                PlaceholderText = Loc.T("Also accept friends on a forwarded port, e.g. 8801"),
                MaxLength = 5,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            UiFocus.DisableFor(portEdit);
            // FocusMode is set after UiFocus.DisableFor, so the field still ends up with
            // FocusModeEnum.All.
            portEdit.FocusMode = FocusModeEnum.All;
            UiKit.ApplyLineEdit(portEdit, minSize: new Vector2(0, 44), fontSize: 14);
            advanced.Body.AddChild(portEdit);
        }
        return () =>
        {
            var port = portEdit?.Text.Trim() ?? "";
            if (port.Length == 0)
            {
                return (null, null);
            }
            // NumberStyles.None rejects signs, spaces and group separators, so "+8801" and "8 801"
            // fail. "0" parses but fails the lower bound, and "70000" fails the upper bound, which
            // leaves 1 to 65535.
            if (!int.TryParse(port, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var hostPort) ||
                hostPort <= 0 || hostPort >= 65536)
            {
                return ((int?)null, Loc.T("The direct port is a number from 1 to 65535. Clear it to host with a room code only."));
            }
            return (hostPort, null);
        };
    }

    /// <summary>
    /// _multiplayerStatus is replaced each time this screen is built, so SetMultiplayerStatus
    /// writes to the label on the screen now showing.
    /// </summary>
    private void BuildJoinRoom()
    {
        ClearStack(true);
        UiKit.AddScreenHeader(_stack, Loc.T("JOIN A FRIEND"), () => { ClackFx(); PopScreen(); }, backDestination: "MAIN MENU");
        var page = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        };
        page.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding)));
        _stack.AddChild(page);
        page.AddChild(UiKit.BodyLabel(Loc.T("Type the six-character room code your friend sees in their pause menu."),
            fontSize: 13, color: AppTheme.TextSecondary));
        page.AddChild(UiKit.SectionLabel(Loc.T("ROOM CODE")));
        var codeEdit = new LineEdit { PlaceholderText = "ABCDEF", MaxLength = 6, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        UiFocus.DisableFor(codeEdit);
        codeEdit.FocusMode = FocusModeEnum.All;
        UiKit.ApplyLineEdit(codeEdit, minSize: new Vector2(0, 56), fontSize: MenuItemMobileFontSize);
        page.AddChild(codeEdit);
        page.AddChild(HostRuleToggle(Loc.T("Join even if my game differs from the host's"),
            Bootstrap.Instance?.Settings.JoinWithDifferentContent ?? false,
            on => Bootstrap.Instance?.SetJoinWithDifferentContent(on)));
        var join = UiKit.DialogButton(Loc.T("JOIN"), () =>
        {
            ClickFx();
            // When NormalizeRoomCode returns null, the code relies on problem holding the message,
            // which the null-forgiving operator assumes.
            var room = JoinInput.NormalizeRoomCode(codeEdit.Text, out var problem);
            if (room == null)
            {
                SetMultiplayerStatus(Loc.T(problem!), true);
                return;
            }
            // Any earlier multiplayer attempt is dropped first, so only the new join proceeds.
            AbandonMultiplayerAttempt();
            BeginJoinRoom(room);
        }, primary: true);
        join.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 52));
        join.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        page.AddChild(join);
        _multiplayerStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        page.AddChild(_multiplayerStatus);
    }

    /// <summary>
    /// Mirrors BuildJoinRoom, but runs the text through JoinInput.NormalizeAddress and starts with
    /// BeginJoin instead of BeginJoinRoom.
    /// </summary>
    private void BuildJoinAddress()
    {
        ClearStack(true);
        UiKit.AddScreenHeader(_stack, Loc.T("JOIN BY ADDRESS"), () => { ClackFx(); PopScreen(); }, backDestination: "MAIN MENU");
        var page = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        };
        page.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(UtilityTileMinInnerPadding)));
        _stack.AddChild(page);
        page.AddChild(UiKit.BodyLabel(Loc.T(
            "On the same Wi-Fi, enter the address and port from the host's SHARE SESSION menu, for example 192.168.1.20:8801. On another network, use a room code unless the host has set up port forwarding."),
            fontSize: 13, color: AppTheme.TextSecondary));
        page.AddChild(UiKit.SectionLabel(Loc.T("HOST ADDRESS")));
        var addressEdit = new LineEdit
        {
            PlaceholderText = "host:port",
            MaxLength = 128,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        UiFocus.DisableFor(addressEdit);
        addressEdit.FocusMode = FocusModeEnum.All;
        UiKit.ApplyLineEdit(addressEdit, minSize: new Vector2(0, 52), fontSize: 14);
        page.AddChild(addressEdit);
        page.AddChild(HostRuleToggle(Loc.T("Join even if my game differs from the host's"),
            Bootstrap.Instance?.Settings.JoinWithDifferentContent ?? false,
            on => Bootstrap.Instance?.SetJoinWithDifferentContent(on)));
        var join = UiKit.DialogButton(Loc.T("JOIN"), () =>
        {
            ClickFx();
            var address = JoinInput.NormalizeAddress(addressEdit.Text, out var problem);
            if (address == null)
            {
                SetMultiplayerStatus(Loc.T(problem!), true);
                return;
            }
            AbandonMultiplayerAttempt();
            BeginJoin(address);
        }, primary: true);
        join.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 52));
        join.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        page.AddChild(join);
        _multiplayerStatus = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        page.AddChild(_multiplayerStatus);
    }

    /// <summary>
    /// Multiplayer auto-start is checked every time. After that the order is: deep-space bench,
    /// binary-orbit bench, saved-game auto-start, planet lab, builder perf, blueprint request, then
    /// named scenario. Each branch returns, so later requests are not looked at once one fires.
    /// </summary>
    private void AutoStartPerfScenarioIfRequested()
    {
        AutoStartMultiplayerIfRequested();
        var benchBlueprint = OS.GetEnvironment("RF_DEEP_SPACE_BP");
        // _deepSpaceBenchStarted makes sure later calls skip this bench once it has been set up.
        if (benchBlueprint.Length > 0 && !_deepSpaceBenchStarted)
        {
            _deepSpaceBenchStarted = true;
            // A missing or unparsable value falls back to 1.0 light years and a 40 metre gap. For
            // example, RF_DEEP_SPACE_LY="abc" gives 1.0, and Float style with invariant culture
            // accepts "2.5" or "1e3".
            var lightYears = double.TryParse(OS.GetEnvironment("RF_DEEP_SPACE_LY"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 1.0;
            var gapMetres = double.TryParse(OS.GetEnvironment("RF_DEEP_SPACE_GAP"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var g) ? g : 40.0;
            var blueprint = new BlueprintStore().Load(benchBlueprint);
            // The world is passed as a factory lambda, so the scenario is built by whoever runs
            // the staged factory, not at this point.
            DebugHandoff.StageScenario(() => DebugScenarios.DeepSpacePairFromBlueprint(
                blueprint.Name, blueprint, lightYears, gapMetres), null);
            // The scene change is deferred, so it runs after this call returns instead of in the
            // middle of it.
            Callable.From(ChangeToFlightDeferred).CallDeferred();
            return;
        }
        var binaryBench = OS.GetEnvironment("RF_BINARY_ORBIT_BP");
        if (binaryBench.Length > 0 && !_binaryOrbitBenchStarted)
        {
            _binaryOrbitBenchStarted = true;
            var systemId = OS.GetEnvironment("RF_BINARY_ORBIT_SYSTEM");
            // When RF_BINARY_ORBIT_SYSTEM is empty, a fixed system id is used.
            if (systemId.Length == 0) systemId = "cns5-4473";
            var blueprint = new BlueprintStore().Load(binaryBench);
            DebugHandoff.StageScenario(() => DebugScenarios.BinaryStarOrbit(systemId, blueprint), null);
            Callable.From(ChangeToFlightDeferred).CallDeferred();
            return;
        }
        if (PerfProbe.AutoStartSave)
        {
            SaveHandoff.PendingSaveName = PerfProbe.SaveName;
            Callable.From(ChangeToFlightDeferred).CallDeferred();
            return;
        }
        if (PerfProbe.PlanetLabPerf)
        {
            Callable.From(() => GetTree().ChangeSceneToFile("res://scenes/planet_lab.tscn")).CallDeferred();
            return;
        }
        if (PerfProbe.BuilderPerf)
        {
            var raw = PerfProbe.BuilderPerfPreset;
            // A leading '@' marks the rest as a file path, and the file's trimmed contents replace
            // the preset. For example, "@bp.txt" reads bp.txt.
            if (raw.StartsWith('@'))
            {
                raw = FileAccess.GetFileAsString(raw[1..]).Trim();
            }
            // Text starting with the ordinal "SG1:" is decoded as a share code; anything else is
            // looked up as a preset name.
            BuilderHandoff.PendingBlueprint = raw.StartsWith("SG1:", StringComparison.Ordinal)
                ? BlueprintShareCode.Decode(raw)
                : PresetBlueprintByName(raw);
            CallDeferred(nameof(ChangeToBuilderDeferred));
            return;
        }
        if (PerfProbe.ConsumeBlueprintRequest(out var bpNameOrFile, out var bodyId))
        {
            try
            {
                // "@path" loads a share code from that file.
                var blueprint = bpNameOrFile.StartsWith('@')
                    ? BlueprintShareCode.DecodeCraft(
                        FileAccess.GetFileAsString(bpNameOrFile[1..]).Trim(), long.MaxValue)
                    : new BlueprintStore().LoadCraft(bpNameOrFile);
                var gridBlueprint = blueprint.Blueprint;
                // The craft's program is handed to PerfProbe.LaunchProgram only when
                // ProgramSignalFrame is positive.
                if (PerfProbe.ProgramSignalFrame > 0)
                {
                    PerfProbe.LaunchProgram = blueprint.Program;
                }
                // Reentry wins over orbit, orbit wins over a structure launch, and a surface
                // rocket is the fallback. A non-empty structure id is also passed to
                // StageScenario; an empty one is passed as null.
                var structureId = PerfProbe.BlueprintStructureId;
                DebugHandoff.StageScenario(() =>
                {
                    WorldState world;
                    if (PerfProbe.BlueprintReentry)
                    {
                        world = DebugScenarios.ReentryFromBlueprint(gridBlueprint.Name, gridBlueprint);
                    }
                    else if (PerfProbe.BlueprintOrbit)
                    {
                        world = DebugScenarios.LowEarthOrbitFromBlueprint(gridBlueprint.Name, gridBlueprint);
                    }
                    else if (structureId.Length > 0)
                    {
                        world = SavegameAdapter.FreshLaunchWorld(
                            gridBlueprint, bodyId, structureId, terrainGeneration: TerrainGeneration.ContinuousSeams);
                    }
                    else
                    {
                        world = DebugScenarios.SurfaceRocketFromBlueprint(
                            gridBlueprint.Name, bodyId, gridBlueprint);
                    }
                    ApplyPerfLaunchOptions(world);
                    return world;
                }, structureId.Length > 0 ? structureId : null);
                Callable.From(ChangeToFlightDeferred).CallDeferred();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed. The return below still runs, so a failed
                // blueprint request never falls through to the scenario request.
                GD.PrintErr("Perf blueprint launch failed: " + ex.Message);
            }
            return;
        }
        // With no scenario request pending, the method ends without changing scene.
        if (!PerfProbe.ConsumeScenarioRequest())
        {
            return;
        }
        try
        {
            var scenario = PerfProbe.ScenarioName;
            DebugHandoff.StageScenario(() =>
            {
                // A preset-backed scenario takes priority, and DebugScenarios.ByName is used only
                // when the preset lookup returns null.
                var world = PresetBackedPerfScenario(scenario) ?? DebugScenarios.ByName(scenario);
                ApplyPerfLaunchOptions(world);
                return world;
            }, null);
            Callable.From(ChangeToFlightDeferred).CallDeferred();
        }
        catch (Exception ex)
        {
            GD.PrintErr("Perf scenario launch failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Names are compared after normalization, so "Big Station" and "big_station" both match
    /// "bigstation". Unknown names return null so the caller can fall back.
    /// </summary>
    private static WorldState? PresetBackedPerfScenario(string scenario)
    {
        var name = NormalizePerfScenarioName(scenario);
        if (name is "pocketorbit" or "pocketworldorbit")
        {
            return GarleZa.Mods.PocketWorldDebugScenario.CreateOrbit();
        }

        if (name is "bigrocket" or "bigrocketpad")
        {
            return SavegameAdapter.FreshLaunchWorld(PresetBlueprintByName("Big Rocket"), "earth");
        }
        if (name is "starterpad" or "newplayer")
        {
            return SavegameAdapter.FreshLaunchWorld(DefaultBlueprints.Starter(), "earth");
        }
        if (name is "bigstation" or "bigspacestation")
        {
            return BigSpaceStationDebugScenario();
        }
        if (name is "grabberstation" or "grabberasteroidstation")
        {
            return GrabberAsteroidStationDebugScenario();
        }
        if (name is "pocket" or "pocketdepart")
        {
            // Capture runs twice with separate timings. Only the second result is kept, then
            // resolved and activated, and each step's milliseconds are printed.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var mods = GarleZa.Mods.WorldContent.Capture(
                new[] { "spacegame.fun-nbody" });
            Godot.GD.Print("PERF pocket capture ms=", clock.Elapsed.TotalMilliseconds);
            clock.Restart();
            mods = GarleZa.Mods.WorldContent.Capture(
                new[] { "spacegame.fun-nbody" });
            Godot.GD.Print("PERF pocket capture2 ms=", clock.Elapsed.TotalMilliseconds);
            clock.Restart();
            mods = GarleZa.Mods.WorldContent.Resolve(mods.Mods);
            Godot.GD.Print("PERF pocket resolve ms=", clock.Elapsed.TotalMilliseconds);
            clock.Restart();
            GarleZa.Mods.WorldContent.Activate(mods);
            Godot.GD.Print("PERF pocket activate ms=", clock.Elapsed.TotalMilliseconds);
            clock.Restart();
            var world = SavegameAdapter.FreshLaunchWorld(
                DefaultBlueprints.Starter(), "pip", contentMods: mods.Mods,
                orbit: name == "pocketdepart" ? new OrbitSpawn(3000, 0) : null);
            // Both pocket variants switch the world to n-body gravity after the launch world is
            // built.
            world.SetGravityModel(GravityModel.NBody);
            if (name == "pocketdepart")
            {
                var body = world.SolarSystem.Sun;
                var vessel = world.ActiveVessel;
                vessel.PrimaryBody = body;
                // Rails is cleared before the state is written, so the position and velocity set
                // below are the vessel's own.
                vessel.Rails = null;
                vessel.State.Position = new Vec2D(10_000_000.0, 0);
                // This is the vis-viva escape speed plus an excess: v² = 1,000,000 + 2μ/r, with r
                // = 10,000,000 from the sun. The specific energy v²/2 − μ/r = 500,000 is positive,
                // so the vessel leaves on a hyperbolic path with speed 1000 far from the sun,
                // moving radially outward along +x.
                vessel.State.Velocity = new Vec2D(
                    System.Math.Sqrt(1_000_000.0 + 2.0 * world.EffectiveMu(body) / 10_000_000.0), 0);
            }
            Godot.GD.Print("PERF pocket world ms=", clock.Elapsed.TotalMilliseconds);
            return world;
        }
        // All six spellings reach the same stress scenario once punctuation and case are removed.
        if (name is "bigstationstress100" or "bigstationstressx100" or "bigstation100"
            or "bigspacestationstress100" or "bigspacestationstressx100" or "bigspacestation100")
        {
            return BigSpaceStationStressDebugScenario();
        }

        return null;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased invariantly, so "Big-Station_x100" becomes
    /// "bigstationx100". An empty name gives an empty string.
    /// </summary>
    private static string NormalizePerfScenarioName(string name)
    {
        var chars = new List<char>(name.Length);
        foreach (var c in name)
        {
            if (char.IsLetterOrDigit(c))
            {
                chars.Add(char.ToLowerInvariant(c));
            }
        }
        return new string(chars.ToArray());
    }

    /// <summary>
    /// A null world is ignored. Otherwise only the active vessel is changed, with its engine on at
    /// full throttle when PerfProbe.StartWithEnginesOn is set.
    /// </summary>
    private static void ApplyPerfLaunchOptions(WorldState? world)
    {
        if (world == null)
        {
            return;
        }
        if (PerfProbe.StartWithEnginesOn)
        {
            var vessel = world.ActiveVessel;
            vessel.State.EngineOn = true;
            vessel.State.Throttle = 1.0;
        }
    }

    public void ChangeToFlightDeferred()
    {
        // The load mark is recorded before the tree check, so it is logged even if the node has
        // left the tree and no scene change follows.
        PerfProbe.LoadMark("menu -> flight");
        if (!IsInsideTree()) return;
        GetTree().ChangeSceneToFile("res://scenes/flight.tscn");
    }

    public void ChangeToBuilderDeferred()
    {
        // The tree check stops the deferred call from changing scene after this menu has been
        // removed.
        if (!IsInsideTree()) return;
        GetTree().ChangeSceneToFile("res://scenes/builder.tscn");
    }

    /// <summary>
    /// Adds a centred, word-wrapped danger-coloured label to the end of _stack, below whatever the
    /// screen already shows.
    /// </summary>
    private void ShowError(string message)
    {
        var label = UiKit.MonoLabel(message, 12, AppTheme.Danger);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _stack.AddChild(label);
    }

    private void ShowMessage(string title, string message, string? detail = null)
    {
        var modal = OpenNotice(title, message, detail);
        modal.AddAction(Loc.T("OK"), () => { ClickFx(); modal.Close(); }, primary: true);
        // Called after the OK action is added, so the fitting covers the full set of actions.
        FitNoticeActions(modal);
    }

    private UiModal OpenNotice(string title, string message, string? detail = null)
    {
        // Opens the modal with a width argument of 440. Callers add their own actions afterwards,
        // and the detail block is added only when it holds more than whitespace.
        var modal = UiModal.Open(this, title, 440);
        modal.Content.AddChild(UiKit.BodyLabel(message, 13));
        if (!string.IsNullOrWhiteSpace(detail))
        {
            modal.Content.AddChild(NoticeDetail(detail));
        }
        return modal;
    }
}
