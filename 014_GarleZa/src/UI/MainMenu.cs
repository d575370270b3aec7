/*
 * Runs the game's main menu in Godot. On entry it resets engine and session state, starts update
 * checks and warm-ups, binds the layout to scene nodes and shows the root menu. It then applies
 * any handoffs left by other scenes: pending new-world mods, a load error, or a return to training
 * or to the debug mission list. Navigation keeps a stack of screen-builder delegates next to a
 * stack of swipe-back snapshots. PushScreen, PopScreen and ShowMainMenu keep the two stacks in
 * step, and each one redraws the column by invoking the top builder. Debug scenario categories are
 * assembled from the bench lists in DebugScenarios, and the update chip and dialog follow
 * UpdateChecker and DesktopUpdater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Dev;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Engine.Telemetry;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

public partial class MainMenu : Control
{
    private DragScroll _scroll;
    private VBoxContainer _rootStack;
    private MenuPage _page;
    /// <summary>
    /// When true, ApplyRootMargins hands margins to MenuPage.ApplyHostMargins instead of computing
    /// pads and sheet insets itself.
    /// </summary>
    private bool _pageMode;
    private bool _menuSplit;
    /// <summary>
    /// Set to _rootStack in BuildLayout; this is the node AnimateStack fades in after each
    /// navigation step.
    /// </summary>
    private VBoxContainer _stack;
    private MarginContainer _rootMargin;

    private CenterContainer _verticalCenter;
    /// <summary>
    /// _Ready resets this to its default before it pushes the new-save screen for pending mods.
    /// </summary>
    private GameMode _flowMode;
    private VehicleBalance _newVehicleBalance;
    private Button _updateChip;
    /// <summary>
    /// Last text written to the chip, so SyncUpdateChip leaves the label alone when the version
    /// string has not changed.
    /// </summary>
    private string _updateChipText;
    /// <summary>
    /// Live easter-egg node; PlayUfoEasterEgg adds no second one while IsInstanceValid still holds
    /// for this.
    /// </summary>
    private MenuUfoEasterEgg _ufo;
    /// <summary>
    /// Held so AnimateStack can kill a running fade before starting another, which stops two tweens
    /// from fighting over the same alpha.
    /// </summary>
    private Tween _stackTween;

    private const float SplitMenuWidth = 300f;

    /// <summary>
    /// Caps the theme's column width at the width left between the root pads and sheet insets. For
    /// example, a 520 theme width with 400 free gives 400.
    /// </summary>
    private static float ColumnWidth =>
        Mathf.Min(UiKit.MenuColumnWidth(), SplitRowWidth());
    private const int MenuItemFontSize = 18;
    private const int MenuItemCompactFontSize = 17;
    private const int MenuItemMobileFontSize = 16;
    internal const float UtilityTileMinInnerPadding = 12f;
    private const string UtilityLineName = "UtilityLine";
    private const string UtilityLabelName = "UtilityLabel";
    private const string UtilityIconName = "UtilityIcon";

    // One screen build: true = save list is the same save set as last build.
    private bool _reuseSaveList;
    private List<(Savegame Save, DateTime When)> _savegameCache;
    private Button _continueButton;
    private Savegame _continueSave;
    private bool _continueResolved;
    private string _continueError;

    private int _saveCacheRevision;
    private int _continueLookupRevision;
    private string _continueLookupRoot;
    private Task<ContinueLookupResult> _continueLookup;
    private bool? _saveFilesHint;

    private int _screenBuildCount;
    private Action _saveListOwner;
    private int? _saveListLimit;
    private VBoxContainer _saveListBox;
    private List<(Savegame Save, DateTime When)> _shownSaves;
    private string _saveListError;
    private int _saveTileBatch;
    private bool _loadSavesNow;
    private const int FirstSaveTiles = 8;

    private const int SaveTilesPerFrame = 2;
    private const float SaveActionsKeySize = 48f;
    private int _missionLabTab;
    private const float GuideMeasure = 660f;

    private SessionClient _joinClient;
    private Label _multiplayerStatus;
    private bool _multiplayerBusy;
    private int _multiplayerAttempt;
    private string _newStartSystemId;
    private string _newStartBodyId;
    private string _newStartName;
    private LineEdit _playerNameEdit;
    private Label _playerNameHint;
    private bool _joinLocal;
    private string _shownJoinStatus;
    private ulong? _joinedAtMs;

    private const string PrivacyUrl = "https://studio.example/privacy/";
    private LicensePages _licenses;

    private string _hostWorldName;
    private static bool _deepSpaceBenchStarted;
    private static bool _binaryOrbitBenchStarted;

    // ---------------------------------------------------------------- debug

    // Parachute lab scenarios, grouped by model scale.
    private static DebugScenarioCategory ParachuteCategory()
    {
        // Builds one child category for each of the scale denominators 1, 10 and 20, in that
        // order. A bench whose Scale.IntegerDenominator is some other value lands in no group.
        var groups = new List<DebugScenarioCategory>();
        foreach (int scaleDenominator in new[] { 1, 10, 20 })
        {
            var entries = new List<DebugScenarioEntry>();
            foreach (var bench in DebugScenarios.ParachuteBenches)
            {
                // A bench at scale 1:10 has IntegerDenominator 10, so it goes only into the "1:10"
                // group.
                if (bench.Scale.IntegerDenominator != scaleDenominator) continue;
                entries.Add(new DebugScenarioEntry(bench.MenuLabel, bench.Build, bench.Instructions));
            }
            groups.Add(new DebugScenarioCategory(
                $"1:{scaleDenominator}",
                "Deployment, splash, powered reversal, clusters, planetary atmospheres and stress.",
                entries.ToArray()));
        }
        // The top category has no direct entries, so every parachute bench is reached through
        // Children.
        return new DebugScenarioCategory(
            "PARACHUTE LAB", "Canopy motion, slack ropes, cuts and recovery at every world scale.",
            Array.Empty<DebugScenarioEntry>())
        { Children = groups.ToArray() };
    }

    // Charted star systems, grouped by stellar architecture. Groups keep catalog order;
    // unknown groups (a catalog row added without updating this menu) still appear.
    private static DebugScenarioCategory[] StarSystemCategories()
    {
        var categories = new List<DebugScenarioCategory>();
        // Group names are gathered in first-seen order so that the categories follow catalog
        // order. A group name appears once even when many benches share it.
        var groups = new List<string>();
        foreach (var bench in DebugScenarios.StarSystemBenches)
            if (!groups.Contains(bench.Group)) groups.Add(bench.Group);
        foreach (var group in groups)
        {
            var entries = new List<DebugScenarioEntry>();
            foreach (var bench in DebugScenarios.StarSystemBenches)
                if (bench.Group == group)
                    entries.Add(new DebugScenarioEntry(
                        bench.MenuLabel, bench.Build, null));
            // Four known group names get their own summary. Any other name gets the default
            // summary, which is how unlisted groups still appear.
            string summary = group switch
            {
                "Charted systems" => "The two-stage rocket around real exoplanets: orbits, landings, flybys.",
                "Binary and multiple stars" => "Pairs, companions and circumbinary orbits.",
                "Remnants and brown dwarfs" => "White dwarfs, brown dwarfs and the coldest known substellar object.",
                "Black holes" => "Sagittarius A* and its S-stars, event horizons, tidal disruption, stellar black holes.",
                _ => "Generated planets around real catalog stars.",
            };
            // The category title is the group name in upper case. For example, "Black holes"
            // becomes "BLACK HOLES".
            categories.Add(new DebugScenarioCategory(group.ToUpperInvariant(), summary, entries.ToArray()));
        }
        return categories.ToArray();
    }

    // Re-entry and heatshield scenarios.
    private static DebugScenarioCategory ReentryCategory()
    {
        var children = new List<DebugScenarioCategory>();
        // The group order is fixed by this array. A re-entry bench whose Group matches none of
        // these four names is not listed.
        foreach (string group in new[] { "Small craft", "Heavy rocket", "Planet palettes", "Moving parts" })
        {
            var entries = new List<DebugScenarioEntry>();
            foreach (var bench in DebugScenarios.ReentryBenches)
                if (bench.Group == group)
                    entries.Add(new DebugScenarioEntry(bench.MenuLabel, bench.Build, null));
            // "Small craft" has no case of its own, so it takes the default summary.
            string summary = group switch
            {
                "Heavy rocket" => "A connected core and twin boosters: attitudes, heating levels, tumbling, and separation.",
                "Planet palettes" => "The same rotating craft in eight atmospheric compositions.",
                "Moving parts" => "Heat and scorch attachment during gimbal, joint, and deployable motion.",
                _ => "Upper, peak, and late entry, a fast ascent, and compact solar systems.",
            };
            children.Add(new DebugScenarioCategory(group.ToUpperInvariant(), summary, entries.ToArray()));
        }
        // Heatshields are added after the four re-entry groups, so they appear as the last child.
        children.Add(HeatshieldCategory());

        // Two scenarios sit directly on the RE-ENTRY category, above its child groups.
        return new DebugScenarioCategory(
            "RE-ENTRY", "Atmospheric heating, plasma, particles, and separation across craft sizes.",
            new[]
            {
                new DebugScenarioEntry("MULTIPLE VESSELS", DebugScenarios.ReentryMulti, null),
                new DebugScenarioEntry("SPACE STATION", BigSpaceStationReentryDebugScenario, null),
            })
        { Children = children.ToArray() };
    }

    private static DebugScenarioCategory HeatshieldCategory()
    {
        var benches = DebugScenarios.HeatshieldBenches;
        // One entry for each heatshield bench, in array order, with no grouping and no
        // instructions.
        var entries = new DebugScenarioEntry[benches.Length];
        for (int i = 0; i < entries.Length; i++)
            entries[i] = new DebugScenarioEntry(benches[i].MenuLabel, benches[i].Build, null);
        return new DebugScenarioCategory(
            "HEATSHIELDS",
            "Capsule + shield stacks entering six target atmospheres: sizes, speeds, and entry angles for thermal tuning.",
            entries);
    }

    // ---------------------------------------------------------------- lifecycle

    public override void _ExitTree()
    {
        // UpdateChecker.Changed is static, so it would keep this menu alive and call it after it
        // leaves the tree unless it is removed here.
        UpdateChecker.Changed -= SyncUpdateChip;
        // Releases every swipe-back snapshot still held, so none outlives the menu.
        ReleaseScreenBeneath();
    }

    private void SyncUpdateChip()
    {
        // The chip may be missing or freed when the static event fires, so the method returns
        // early instead of touching a dead node.
        if (_updateChip == null || !IsInstanceValid(_updateChip)) return;
        bool available = UpdateChecker.UpdateAvailable;
        // Visibility is written only when it differs, which avoids extra layout work on repeated
        // events.
        if (_updateChip.Visible != available) _updateChip.Visible = available;
        if (!available) return;
        string text = Loc.F("UPDATE AVAILABLE: v{0}", UpdateChecker.Latest.Version);
        // Returns when the text is unchanged. As a result, the test hook below opens the dialog
        // once for each new version text, not on every Changed event.
        if (text == _updateChipText) return;
        _updateChipText = text;
        _updateChip.Text = text;
        if (DesktopUpdater.TestOpenDialog) ShowUpdateDialog();
    }

    private void ShowUpdateDialog()
    {
        ClackFx();
        LatestBuildInfo latest = UpdateChecker.Latest;
        // The click sound has already played, but with no latest build there is nothing to show,
        // so no modal opens.
        if (latest == null) return;

        UiModal modal = UiModal.Open(this, Loc.T("UPDATE AVAILABLE"), 460f, true);
        Label summary = UiKit.SansLabel(
            Loc.F("You are on {0}. The latest build is v{1}.",
                AppVersion.Label(UpdateChecker.CurrentVersion), latest.Version),
            13, AppTheme.TextPrimary);
        summary.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(summary);

        if (!string.IsNullOrWhiteSpace(latest.Changelog))
        {
            Label changelog = UiKit.SansLabel(latest.Changelog.Trim(), 11, AppTheme.SecondaryOnArtwork);
            changelog.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            modal.Content.AddChild(changelog);
        }

        // Unavailable returns a reason when installing in place is not possible. A non-empty
        // reason is shown as its own label.
        string unavailable = DesktopUpdater.Unavailable(latest);
        if (!string.IsNullOrEmpty(unavailable))
        {
            Label reason = UiKit.SansLabel(unavailable, 11, AppTheme.TextSecondary);
            reason.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            modal.Content.AddChild(reason);
        }

        // Installing requires the reason to be exactly null. Any other value leaves only LATER and
        // DOWNLOAD.
        bool canInstall = unavailable == null;
        var progress = new UpdateProgressView { Name = "UpdateProgress" };
        modal.Content.AddChild(progress);

        Button later = modal.AddAction(Loc.T("LATER"), () =>
        {
            // Dismissing tells UpdateChecker about the choice before the modal closes.
            UpdateChecker.Dismiss();
            modal.Close();
        }, false, false);
        Button download = modal.AddAction(Loc.T("DOWNLOAD"), () =>
        {
            OS.ShellOpen(UpdateChecker.DownloadUrl);
            modal.Close();
        }, !canInstall, false);
        // Without in-place install, the dialog ends here, and the download link is the only way to
        // update.
        if (!canInstall) return;

        Button cancel = modal.AddAction(Loc.T("CANCEL"), DesktopUpdater.Cancel, false, false);
        // Cancel stays hidden until a busy phase arrives through PhaseChanged.
        cancel.Visible = false;
        Button install = modal.AddAction(Loc.T("UPDATE AND RESTART"), () => DesktopUpdater.Start(latest), true, false);

        // Downloading, Verifying and Unpacking show only Cancel. Starting hides every button. Failed
        // renames the install button to TRY AGAIN so the same action retries.
        progress.PhaseChanged += phase =>
        {
            bool busy = phase is DesktopUpdater.Phase.Downloading
                or DesktopUpdater.Phase.Verifying
                or DesktopUpdater.Phase.Unpacking;
            // Starting hides everything, including Cancel, because busy is false for that phase.
            bool starting = phase == DesktopUpdater.Phase.Starting;
            later.Visible = !busy && !starting;
            download.Visible = !busy && !starting;
            install.Visible = !busy && !starting;
            cancel.Visible = busy;
            install.Text = phase == DesktopUpdater.Phase.Failed ? Loc.T("TRY AGAIN") : Loc.T("UPDATE AND RESTART");
        };
        // Closing the modal by any route cancels a running update through DesktopUpdater.Cancel.
        modal.Closing += DesktopUpdater.Cancel;
    }

    private void ShowUpdateResult()
    {
        DesktopUpdateResult result = DesktopUpdater.TakeLastResult();
        // A null result means no earlier install attempt needs reporting, so no dialog opens.
        if (result == null) return;

        UiModal modal = UiModal.Open(this,
            result.Installed ? Loc.T("UPDATED") : Loc.T("UPDATE NOT INSTALLED"), 460f, true);
        // The success and failure messages both show versions. On failure, the error text from the
        // result follows the version numbers.
        Label message = UiKit.SansLabel(
            result.Installed
                ? Loc.F("GarleZa is now on v{0}. Your saves, rockets and settings are unchanged.", result.ToVersion)
                : Loc.F("v{0} could not be installed, so you are still on v{1}. {2}",
                    result.ToVersion, result.FromVersion, result.Error),
            13, AppTheme.TextPrimary);
        message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(message);

        // A failed install offers a manual download as the main action next to CLOSE.
        if (!result.Installed)
        {
            modal.AddAction(Loc.T("CLOSE"), modal.Close, false, false);
            modal.AddAction(Loc.T("DOWNLOAD"), () =>
            {
                OS.ShellOpen(UpdateChecker.DownloadUrl);
                modal.Close();
            }, true, false);
            return;
        }
        modal.AddAction(Loc.T("OK"), modal.Close, true, false);
    }

    public override void _Ready()
    {
        // When the process belongs to the resource audit or the update helper, the menu sets
        // nothing up, not even the update subscription.
        if (ExportResourceAudit.OwnsProcess || DesktopUpdateHelper.OwnsProcess) return;

        UpdateChecker.Changed += SyncUpdateChip;
        UpdateChecker.CheckIfDue();
        DesktopUpdater.CleanUpAfterStart();
        // Deferred so the result modal opens after _Ready has built the layout and shown the root
        // menu.
        Callable.From(ShowUpdateResult).CallDeferred();
        JitWarmup.StartProfiledAfterNextFrame();
        WorldContent.ActivateStock();
        TelemetryClient.Instance?.RecordScreen("main_menu");
        TelemetryClient.Instance?.RecordStartupLoaded();

        AppTheme.SetMenuContext(true);
        // Resets the time scale, pause state, session and mission hand-back left by a previous
        // scene, so the menu always starts unpaused at normal speed with no live session.
        global::Godot.Engine.TimeScale = 1d;
        GetTree().Paused = false;
        Bootstrap.Session?.Disconnect();
        Bootstrap.Session = null;
        MissionLabHandoff.ReturnToStudioMission = null;

        AddToGroup("responsive_ui");
        AppTheme.ApplyTo(this);
        MouseFilter = MouseFilterEnum.Stop;
        // BuildLayout must bind the scene nodes before ShowMainMenu builds into _stack. Focus is
        // disabled after the layout exists, so it covers the built tree.
        BuildLayout();
        UiFocus.DisableForTree(this);
        ShowMainMenu();

        IReadOnlyList<WorldModReference> pendingMods = SaveHandoff.PendingNewWorldMods;
        if (pendingMods != null)
        {
            // Each handoff is cleared before it is acted on, so a later return to the menu does
            // not replay it.
            SaveHandoff.PendingNewWorldMods = null;
            _newWorldMods = pendingMods;
            _flowMode = default;
            PushScreen(BuildNewSave);
        }

        string loadError = SaveHandoff.PendingLoadError;
        if (loadError != null)
        {
            SaveHandoff.PendingLoadError = null;
            ShowMessage(Loc.T("World could not open"),
                Loc.T("The game returned to the menu because this world could not be loaded."), loadError);
        }

        if (TrainingHandoff.ConsumeOpenPlayOnMenu())
            PushScreen(BuildPlay);

        // Rebuilds a three-deep path without drawing the middle screens. BuildMoreHub and
        // BuildDebugList are pushed with null snapshots, and only the mission list is built by
        // PushScreen. Stepping back then runs each builder in turn.
        if (DebugHandoff.ConsumeReturnToMissionList())
        {
            _screens.Push(BuildMoreHub);
            _screenBeneath.Push(null);
            _screens.Push(BuildDebugList);
            _screenBeneath.Push(null);
            PushScreen(BuildDebugCareerMissionList);
        }

        MusicAudio.Instance?.StartMenuMusic();
        new ModStore(null, "mods").Prefetch();
        // Starts the continue-save lookup with false as its argument, so the continue data can be
        // ready when the menu needs it.
        BeginContinueLookup(false);

        // The screen types are warmed in several batches. Each call receives one array of types to
        // hand to JitWarmup.
        JitWarmup.WarmScreens(UiKit.WarmTypes);
        JitWarmup.WarmScreens(new[]
        {
            typeof(MainMenu), typeof(BuilderScene), typeof(BuilderController), typeof(GridCanvas),
            typeof(GridCanvasController), typeof(PaletteTile), typeof(PartPalette), typeof(PartSearch),
            typeof(PartSearchPanel), typeof(PartSearchRow), typeof(PartSearchList), typeof(PartSearchListLayout),
            typeof(BuilderInspectorDock), typeof(BuilderPartDragPreview), typeof(SettingsDialog), typeof(SettingsScreen),
        });
        JitWarmup.WarmScreens(new[]
        {
            typeof(ModsScreen), typeof(ModsScreenController), typeof(PartPreviewCanvas), typeof(PartEditorModel),
            typeof(PartEditSnapChips), typeof(MovingPartsEditor), typeof(ColliderEditor), typeof(PicturePicker),
            typeof(CommunityScene),
        });
        JitWarmup.WarmScreens(new[]
        {
            typeof(ProceduralUniverse), typeof(UniverseNames), typeof(UniverseBodyScale),
        });

        AutoStartPerfScenarioIfRequested();
        RunInstantiateBenchIfRequested();
    }

    private void RunInstantiateBenchIfRequested()
    {
        if (!PerfProbe.InstantiateBench) return;

        // The whole bench runs on a worker task and only prints timings; it changes no menu state.
        Task.Run(() =>
        {
            var watch = new Stopwatch();

            watch.Restart();
            // Times Godot's method list for BuilderScene first, then the same methods through
            // plain reflection with their attributes, parameter types and return types.
            var godotMethods = BuilderScene.GetGodotMethodList();
            GD.Print("PERF instbench BuilderScene.GetGodotMethodList: ", watch.ElapsedMilliseconds,
                "ms (", godotMethods.Count, " methods)");

            watch.Restart();
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic;
            int methodCount = 0;
            int attributeCount = 0;
            foreach (var method in typeof(BuilderScene).GetMethods(flags))
            {
                methodCount++;
                attributeCount += method.GetCustomAttributes(false).Length;
                foreach (var parameter in method.GetParameters())
                    _ = parameter.ParameterType;
                _ = method.ReturnType;
            }
            GD.Print("PERF instbench reflection GetMethods+attrs: ", watch.ElapsedMilliseconds,
                "ms (", methodCount, " methods, ", attributeCount, " attrs)");

            // Generated Godot glue methods are looked up by name. Any that are absent are reported
            // instead of timed.
            string[] generatedMethods =
            {
                "InvokeGodotClassMethod", "HasGodotClassMethod", "GetGodotClassPropertyValue",
                "SetGodotClassPropertyValue", "SaveGodotObjectData", "RestoreGodotObjectData",
            };
            foreach (string name in generatedMethods)
            {
                var method = typeof(BuilderScene).GetMethod(name, flags);
                if (method == null)
                {
                    GD.Print("PERF instbench jit ", name, ": not found");
                    continue;
                }
                watch.Restart();
                try
                {
                    // PrepareMethod forces the method to compile now, so the elapsed time
                    // approximates the JIT cost of that method.
                    RuntimeHelpers.PrepareMethod(method.MethodHandle);
                    GD.Print("PERF instbench jit ", name, ": ", watch.ElapsedMilliseconds, "ms");
                }
                catch (Exception ex)
                {
                    GD.Print("PERF instbench jit ", name, " failed: ", ex.Message);
                }
            }

            string[] scenes =
            {
                "res://scenes/community.tscn", "res://scenes/mods.tscn", "res://scenes/mission_studio.tscn",
                "res://scenes/flight.tscn", "res://scenes/builder.tscn",
            };
            foreach (string path in scenes)
            {
                try
                {
                    watch.Restart();
                    var scene = GD.Load<PackedScene>(path);
                    long loadMs = watch.ElapsedMilliseconds;
                    // The instance is created twice. Round 1 carries first-time costs, and load
                    // time is printed only for that round because the scene is loaded once; round
                    // 2 prints 0 for it.
                    for (int round = 1; round <= 2; round++)
                    {
                        watch.Restart();
                        Node instance = scene.Instantiate();
                        long instantiateMs = watch.ElapsedMilliseconds;
                        // The instance is freed by a deferred call instead of being freed at once
                        // on this thread.
                        instance.CallDeferred(GodotObject.MethodName.Free);
                        GD.Print("PERF instbench ", path, " round=", round,
                            " loadMs=", round == 1 ? loadMs : 0L, " instantiateMs=", instantiateMs);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one scene is printed, and the loop goes on to the next path.
                    GD.Print("PERF instbench ", path, " FAILED: ", ex.Message);
                }
            }

            GD.Print("PERF instbench done");
        });
    }

    // ---------------------------------------------------------------- input

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Acts only on fresh key presses; held-key repeats are ignored.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo) return;

        if (key.Keycode == Key.Escape)
        {
            HandleEscape();
            return;
        }
        if (key.Keycode == Key.A)
        {
            PlayUfoEasterEgg();
            return;
        }
        if (key.Keycode != Key.D) return;
        // D opens the debug list only from the root menu with no modal blocking. Deeper screens
        // ignore it.
        if (UiModal.IsBlockingInput || _screens.Count > 1) return;

        GetViewport().SetInputAsHandled();
        ClickFx();
        PushScreen(BuildDebugList);
    }

    private void PlayUfoEasterEgg()
    {
        // The easter egg has the same root-only, no-modal rule as the debug key.
        if (UiModal.IsBlockingInput || _screens.Count > 1) return;
        GetViewport().SetInputAsHandled();
        if (IsInstanceValid(_ufo)) return;
        _ufo = new MenuUfoEasterEgg();
        AddChild(_ufo);
    }

    private void HandleEscape()
    {
        // When a modal blocks input, Escape is left to that modal.
        if (UiModal.IsBlockingInput) return;
        GetViewport().SetInputAsHandled();
        ClickFx();
        // On a deeper screen, Escape goes back one screen. On the root menu, it asks for
        // confirmation before quitting.
        if (_screens.Count > 1)
        {
            PopScreen();
            return;
        }
        UiModal.Confirm(this, Loc.T("Quit game?"), Loc.T("GarleZa will close."), Loc.T("QUIT"),
            () => Bootstrap.Instance?.RequestQuit(), false);
    }

    // ---------------------------------------------------------------- layout

    public void RefreshResponsiveLayout()
    {
        AppTheme.ApplyTo(this);
        ApplyRootMargins();
        _rootStack.CustomMinimumSize = new Vector2(ColumnWidth, 0f);
        // The flag is on only while Repaint runs, so screen builders reuse the cached save list.
        // The finally clears it even if repaint throws.
        _reuseSaveList = true;
        try
        {
            TextEntryKeeper.Preserve(this, Repaint);
        }
        finally
        {
            _reuseSaveList = false;
        }
    }

    private void ApplyRootMargins()
    {
        if (_pageMode)
        {
            MenuPage.ApplyHostMargins(_rootMargin, true);
            return;
        }
        // Top and bottom margins add the vertical pad to the sheet insets. Left and right use the
        // insets alone, because the horizontal pad is accounted for in SplitRowWidth. For example,
        // pad 48 plus top inset 20 gives margin_top 68.
        int verticalPad = RootPads().Vertical;
        var (left, top, right, bottom) = MenuPage.SheetInsets();
        _rootMargin.AddThemeConstantOverride("margin_left", left);
        _rootMargin.AddThemeConstantOverride("margin_right", right);
        _rootMargin.AddThemeConstantOverride("margin_top", verticalPad + top);
        _rootMargin.AddThemeConstantOverride("margin_bottom", verticalPad + bottom);
    }

    private static (int Horizontal, int Vertical) RootPads()
    {
        // Three tiers, checked in order: short landscape, then compact, then default. Before
        // scaling, the default is 64 horizontal and 48 vertical.
        bool shortLandscape = MenuPage.IsShortLandscape;
        return (
            Mathf.RoundToInt(AppTheme.S(shortLandscape ? 24 : AppTheme.IsCompact ? 22 : 64)),
            Mathf.RoundToInt(AppTheme.S(shortLandscape ? 8 : AppTheme.IsCompact ? 28 : 48)));
    }

    private static float SplitRowWidth()
    {
        int horizontalPad = RootPads().Horizontal;
        var (left, _, right, _) = MenuPage.SheetInsets();
        // The viewport width minus the horizontal pad on both sides and the side insets. For
        // example, 1280 − 2×64 − 0 − 0 = 1152. The result is clamped at 0 on very narrow screens.
        return Math.Max(0f, AppTheme.ViewportSize.X - 2f * horizontalPad - left - right);
    }

    private void BuildLayout()
    {
        _rootMargin = GetNode<MarginContainer>("RootMargin");
        _scroll = GetNode<DragScroll>("RootMargin/Frame/Scroll");
        _verticalCenter = GetNode<CenterContainer>("RootMargin/Frame/Scroll/VerticalCenter");
        _rootStack = GetNode<VBoxContainer>("RootMargin/Frame/Scroll/VerticalCenter/Stack");
        // Both fields point at the same node here; _stack is the one that is built into and faded.
        _stack = _rootStack;
        _page = GetNode<MenuPage>("RootMargin/Frame/Page");
        // The page is told that swipe-back snapshots are managed here, through SyncPageBeneath.
        _page.ManagesSwipeBackSnapshots = true;

        ApplyRootMargins();
        _rootStack.CustomMinimumSize = new Vector2(ColumnWidth, 0f);
        _stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        ScrollEdgeFade.Attach(_scroll, _verticalCenter, 28f);
    }

    // ---------------------------------------------------------------- navigation

    private void Repaint()
    {
        // An empty stack falls back to the root menu. Otherwise the top builder runs again,
        // redrawing the current screen.
        if (_screens.Count == 0)
        {
            ShowMainMenu();
            return;
        }
        _screens.Peek()();
    }

    private void PushScreen(Action build)
    {
        // A new forward move drops any forward history left from earlier back steps.
        NavigationHistory.Clear();
        // The snapshot is taken before the new screen is built, so it shows the screen being left.
        // When leaving the root (one screen on the stack), it also becomes the menu root.
        ScreenSnapshot beneath = SwipeBack.Capture(this);
        if (_screens.Count == 1) SwipeBack.SetMenuRoot(beneath);
        _screens.Push(build);
        _screenBeneath.Push(beneath);
        // The builder runs after both pushes, so the stacks are already in step when
        // SyncPageBeneath reads them.
        build();
        SyncPageBeneath();
        SwipeBack.PlayForward(_page, beneath);
        AnimateStack();
    }

    private void SyncPageBeneath()
    {
        // The beneath snapshot is set only when there is exactly one fewer snapshot than screens.
        // For example, 3 screens with 2 snapshots gives the top snapshot, while 1 screen with 0
        // snapshots gives null.
        _page.SwipeBackBeneath = _screenBeneath.Count > 0 && _screenBeneath.Count == _screens.Count - 1
            ? _screenBeneath.Peek()
            : null;
    }

    private void ReleaseScreenBeneath()
    {
        if (_page != null) _page.SwipeBackBeneath = null;
        // Entries can be null (the debug handoff pushes null), so the release call is guarded.
        while (_screenBeneath.Count > 0)
            _screenBeneath.Pop()?.Release();
    }

    private void PopScreen()
    {
        AbandonMultiplayerAttempt();
        // At the root there is nothing to pop, so the root menu is rebuilt instead.
        if (_screens.Count <= 1)
        {
            ShowMainMenu();
            return;
        }
        Action left = _screens.Pop();
        if (_screenBeneath.Count > 0) _screenBeneath.Pop()?.Release();
        // The popped builder is recorded, so navigating forward pushes the same screen again.
        NavigationHistory.RecordBack("menu-screen", () => PushScreen(left));
        // The screen below is rebuilt by running its builder again; no earlier view is restored.
        _screens.Peek()();
        SyncPageBeneath();
        AnimateStack();
    }

    public void DevNavigateBack() => HandleEscape();

    public void DevNavigateForward() => NavigationHistory.Forward();

    private void ShowMainMenu()
    {
        AbandonMultiplayerAttempt();
        ReleaseScreenBeneath();
        // Both stacks are cleared, and only the root builder remains. That matches zero snapshots
        // for one screen.
        _screens.Clear();
        _screens.Push(BuildMainMenu);
        BuildMainMenu();
        AnimateStack();
    }

    private void AnimateStack()
    {
        _stackTween?.Kill();
        // During a swipe-back page transition, the stack is shown at full opacity straight away
        // instead of fading.
        if (SwipeBack.SuppressPageFade)
        {
            _stack.Modulate = Colors.White;
            return;
        }
        // A new screen starts transparent and fades to full alpha over 0.16 seconds.
        _stack.Modulate = new Color(1f, 1f, 1f, 0f);
        _stackTween = CreateTween();
        _stackTween.TweenProperty(_stack, "modulate:a", 1f, 0.16f).SetTrans(Tween.TransitionType.Sine);
    }
}
