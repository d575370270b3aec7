using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Dev;
using GarleZa.Engine.Audio;
using GarleZa.Engine.Telemetry;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Engine;

public partial class Bootstrap : Node, IFrontendHost
{
    /// <summary>
    /// Marshal.SizeOf&lt;Vector2&gt;() must equal this: two 4-byte floats. A GodotSharp package
    /// built with a different layout makes the check in EnsureOfficialFloatBindings fail.
    /// </summary>
    private const int OfficialVector2Bytes = 8;
    /// <summary>
    /// Set by the first RequestQuit. A later call skips cleanup and only queues the exit again.
    /// </summary>
    private bool _quitRequested;
    /// <summary>
    /// Guards CleanupForQuit, which both RequestQuit and _ExitTree call, so the cleanup runs once.
    /// </summary>
    private bool _quitCleanupDone;
    /// <summary>
    /// Never reset, so any further close requests after the first one are dropped.
    /// </summary>
    private bool _windowCloseQueued;

    // Manual FPS cap, used when the desktop pacing mode asks for it (see FramePacing).
    // Stopwatch ticks meter each frame at the end of _Process. Mobile keeps
    // Engine.MaxFps instead of this path.
    private int _manualFpsCap;
    /// <summary>
    /// Zero means no frame has been metered yet. Every pacing change resets it, so a new cap starts
    /// a fresh schedule.
    /// </summary>
    private long _lastFrameTicks;

    // The desktop pacing mode depends on the screen the window sits on, so it is
    // recomputed when the window moves between screens or the refresh rate changes.
    private int _pacingScreen = -1;
    private double _pacingRefreshHz;
    /// <summary>
    /// Counts down. It starts at zero, so the first watch after desktop pacing is applied checks at
    /// once.
    /// </summary>
    private double _pacingScreenCheckIn;
    private const double PacingScreenCheckSeconds = 0.5;

    // Last viewport size (rounded to 4 px) used for responsive layout.
    private Vector2 _lastResponsiveViewportSize;

    // Android's notch and navigation-bar inset is the display safe area. It is
    // polled ~2/s on mobile, and a change re-runs the same responsive pass a
    // viewport resize does.
    private const double SafeAreaPollIntervalSeconds = 0.5;
    private double _safeAreaPollSeconds;
    /// <summary>
    /// Starts as the default rect, so the first mobile poll that sees a non-empty safe area
    /// triggers a refresh.
    /// </summary>
    private Rect2I _lastBroadcastSafeArea;

    // The visual root for one top-level scene. Its TreeExiting signal is the scene
    // boundary for decoded texture pixels.
    private Node _textureCacheScene;
    private string _trackedScenePath;

    /// <summary>
    /// Ordinal match on the exact scene file path. Only these screens get a back step when they
    /// return to the main menu.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ForwardReopenableScenes =
        new(System.StringComparer.Ordinal)
        {
            "res://scenes/settings.tscn", "res://scenes/mods.tscn", "res://scenes/community.tscn",
            "res://scenes/engine_lab.tscn", "res://scenes/planet_lab.tscn", "res://scenes/ui_lab.tscn"
        };

    // libSystem exit, used on macOS to bypass Godot's quit path.
    [DllImport("libSystem.dylib", EntryPoint = "_exit")]
    private static extern void MacOsExit(int status);

    // The singleton crosses the GarleZa.UI boundary through this class.
    Node IFrontendHost.Node => this;
    GarleZa.Net.GameSession IFrontendHost.Session => Session;

    void IFrontendHost.BeginFlightLoad()
    {
        GarleZa.Engine.Telemetry.TelemetryClient.Instance?.BeginFlightLoad();
    }

    void IFrontendHost.CancelFlightLoad()
    {
        GarleZa.Engine.Telemetry.TelemetryClient.Instance?.CancelFlightLoad();
    }

    void IFrontendHost.QueueApplicationQuit()
        => CallDeferred(MethodName.RequestQuit);

    void IFrontendHost.RecordJit(string phase) => JitProbe.RecordIfRequested(phase);
    void IFrontendHost.RecordScreen(string screen)
        => GarleZa.Engine.Telemetry.TelemetryClient.Instance?.RecordScreen(screen);

    public string SaveName { get; set; }
    public UserSettings Settings { get; private set; } = new();
    public static GameSession Session
    {
        get => FrontendHost.Session;
        set => FrontendHost.Session = value;
    }

    /// <summary>
    /// The local player's display name, held by FrontendHost.
    /// </summary>
    public static string PlayerName
    {
        get => FrontendHost.PlayerName;
        set => FrontendHost.PlayerName = value;
    }

    /// <summary>
    /// Host-select requests a brand-new sandboxed universe by assigning the current
    /// shared-world rule draft here before switching to the flight scene.
    /// </summary>
    public static SharedWorldRules PendingHostRules { get; set; }

    /// <summary>The same host-select request adds Everyone as a second host.</summary>
    public static bool PendingEveryoneCoHost { get; set; }

    private readonly UserSettingsStore _settingsStore = new();

    /// <summary>
    /// Does nothing when the value is unchanged. A failed save keeps the new value in memory and
    /// only warns.
    /// </summary>
    public void SetJoinWithDifferentContent(bool value)
    {
        if (Settings.JoinWithDifferentContent == value)
        {
            return;
        }
        Settings.JoinWithDifferentContent = value;
        try
        {
            _settingsStore.Save(Settings);
        }
        catch (Exception ex)
        {
            GD.PushWarning("Could not save the join setting: " + ex.Message);
        }
    }

    public string SetPlayerName(string name)
        => PlayerProfileHost.Rename(name);

    public static Bootstrap Instance { get; private set; }

    private static void DisableTextContextMenu(Node node)
    {
        if (node is LineEdit line)
        {
            line.ContextMenuEnabled = false;
        }
        else if (node is TextEdit textEdit)
        {
            textEdit.ContextMenuEnabled = false;
        }
    }

    public override void _Ready()
    {
        Instance = this;
        FrontendHost.Current = this;
        // When the update helper runs, nothing else starts up. Processing stops and the quit is
        // deferred until the tree is ready for it.
        if (DesktopUpdateHelper.TryRun())
        {
            SetProcess(false);
            CallDeferred(MethodName.QuitDeferred);
            return;
        }
        ModImageAssets.Backend = new GodotModImageBackend();
        // Test harness flag; kept out of Settings so it never leaks into a saved profile.
        if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--mobile") >= 0)
        {
            AppTheme.EnableMobileSimulation();
        }

        AddChild(new SwipeBack { Name = "SwipeBack" });
        AddChild(new SoftKeyboardAvoidance { Name = "SoftKeyboard" });
        try
        {
            AndroidCertificateStore.Configure();
        }
        catch (Exception ex)
        {
            GD.PushWarning("Could not point .NET at the system CA store: " + ex);
        }
        ProcessCulture.UseInvariant();
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            GD.PushError("Unhandled exception: " + e.ExceptionObject);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            GD.PushError("Unobserved task exception: " + e.Exception);
        // Runs before any Vector2-based work. A mismatched binding pushes an error and asks the
        // tree to exit with code 1.
        EnsureOfficialFloatBindings();
        GameSession.SurfaceWarmupRunner = work => System.Threading.Tasks.Task.Run(work);
        // Desktop warms up unless RF_JIT_WARMUP is exactly "0". Android only turns on profiled
        // warmup when the runtime compiles code and none of the JIT record or probe flags are
        // given.
        if (!OS.HasFeature("mobile") && OS.GetEnvironment("RF_JIT_WARMUP") != "0")
        {
            JitWarmup.StartInBackground();
        }
        else if (OS.HasFeature("android") && JitWarmup.RuntimeCompilesCode
            && !HasUserArg("--no-jit-warmup")
            && !HasUserArgPrefix("--jit-record") && !HasUserArg("--jit-probe"))
        {
            JitWarmup.ProfiledWarmupEnabled = true;
        }
        JitProbe.StartIfRequested();
        // Desktop leaves two cores free. For example, 8 processors give 6 workers, and 2 or fewer
        // give 1.
        PlanetArtBaker.Parallelism = OS.HasFeature("mobile")
            ? 1
            : Math.Max(1, System.Environment.ProcessorCount - 2);
        GetTree().NodeAdded += DisableTextContextMenu;
        TooltipPlacement.Install(GetTree());
        // --simulate-mobile turns on the mobile layout on desktop.
        foreach (string arg in OS.GetCmdlineArgs())
        {
            if (arg == "--simulate-mobile")
            {
                AppTheme.EnableMobileSimulation();
                break;
            }
        }
        // When the export audit runs, the rest of startup is skipped.
        if (ExportResourceAudit.TryRun(this))
        {
            return;
        }
        StockBodyCatalogLoader.InstallGenerated();
        // Relative mouse motion is the right source for framed keyboard-look cameras.
        // Mobile keeps Godot's default: Android delivers relative and absolute motion as
        // duplicate InputEventMouseMotion records unless accumulation is left on.
        if (!OS.HasFeature("mobile"))
        {
            Input.UseAccumulatedInput = false;
        }
        AddChild(new ShaderBench());           // self-gates on --shader-bench
        AddChild(new ShaderProbe());           // self-gates on --shader-probe
        AddChild(new ShaderVisualProbe());
        // User data lives in the Android media store when that shared path exists (see
        // AndroidUserData). Desktop keeps Godot's user:// sandbox.
        string appDataRoot = ProjectSettings.GlobalizePath("user://");
        string root = appDataRoot;
        string andRoot = AndroidUserData.ResolveMediaRoot();
        if (andRoot != null)
        {
            // Data is migrated into the media root before the root is switched to it. The
            // migration only runs when that shared path exists.
            foreach (string done in GarleZa.Persistence.UserDataMigration
                         .MigrateIfNeeded(appDataRoot, andRoot))
            {
                GD.Print("User data migration: " + done);
            }
            root = andRoot;
        }
        // Debug builds may redirect the data root through RF_DATA_ROOT.
        if (OS.IsDebugBuild())
        {
            string scratchRoot = OS.GetEnvironment("RF_DATA_ROOT");
            // An empty RF_DATA_ROOT is ignored and the resolved root is kept.
            if (scratchRoot is { Length: > 0 })
            {
                root = scratchRoot;
            }
        }
        AppPaths.OverrideRoot = root;
        // Everything below uses the root as AppPaths now holds it.
        root = AppPaths.OverrideRoot;   // after migration — the new home
        CrashReporter.Install(root);
        DesktopDotnetRuntime.StartCacheCleanup();
        DesktopUpdater.ReadLastResult();
        // The disk painted-art cache lives under the OS cache dir.
        GarleZa.Core.Rocket.Decal.PaintedDecalArt.DiskCache =
            new PaintedArtDiskCache(Path.Combine(OS.GetCacheDir(), "painted_decals"), 256L * 1024 * 1024);
        // Phones get a smaller in-memory budget.
        if (OS.HasFeature("mobile"))
        {
            GarleZa.Core.Rocket.Decal.PaintedDecalArt.MaxCachedBytes = 32L * 1024 * 1024;
        }
        EngineLogRing.Install();
        PartSizeFileMigration.Run(root, m => GD.PushWarning("Part size migration: " + m));
        // Settings hold only defaults until this load. Everything that reads them must come after
        // it.
        Settings = _settingsStore.Load();
        LocalizationService.Apply(Settings.Language);
        AppTheme.SetPreferredLightMode(Settings.LightMode);
        if (_settingsStore.RecoveryWarning is { } recoveryWarning)
        {
            GD.PushWarning(recoveryWarning);
        }
        GameKeyMap.Apply(Settings);
        AppTheme.SetUserUiScale(Settings.UiScale);
        // Forced pass with the loaded UI scale. The resize hook is attached only after this, so
        // startup does not broadcast twice.
        RefreshResponsiveUiScale(true);
        Viewport viewport = GetViewport();
        if (viewport != null)
        {
            viewport.SizeChanged += OnViewportSizeChanged;
        }
        PerfProbe.InitializeFromCommandLine();
        if (PerfProbe.NonInteractive)
        {
            // A non-interactive profiling run never takes focus or input.
            GetWindow().Unfocusable = true;
            GetWindow().GuiDisableInput = true;
        }
        // Frame cap, graphics and audio are applied before the window mode, so the pacing is
        // picked for the startup screen.
        ApplyFpsCap();
        ApplyGraphics();
        ApplyAudio();
        ApplyStartupWindowMode();
        ApplyScreenOrientation();
        ApplySimulatedMobileWindow();
        if (!OS.HasFeature("mobile"))
        {
            AddChild(new FullscreenHotkey { Name = "FullscreenHotkey" });
        }
        AddChild(new LagSnapshotHotkey { Name = "LagSnapshotHotkey" });
        AddChild(new TouchHoverReset { Name = "TouchHoverReset" });
        AddChild(new TelemetryClient { Name = "TelemetryClient" });
        AddChild(new SessionPump { Name = "SessionPump" });
        AddChild(new LocalServer { Name = "LocalServer" });
        MultiplayerArgs.Parse();
        // The stored name is applied first so that --name can override it just below.
        if (Settings.PlayerName is { Length: > 0 })
        {
            PlayerName = Settings.PlayerName;
        }
        // --name wins over the stored name.
        if (MultiplayerArgs.PlayerName is { Length: > 0 } cliPlayerName)
        {
            PlayerName = cliPlayerName;
        }
        // Deferred so the dialog attaches to a root that has finished its own setup.
        CallDeferred(MethodName.ShowAnalyticsNotice);
        // Audio engine.
        WorldAudioBus.Initialize();
        AddChild(new UiAudio { Name = "UiAudio" });
        AddChild(new MusicAudio { Name = "MusicAudio" });

        // Runs without being awaited. MaintainModLibraryAsync catches its own failures and only
        // warns.
        _ = MaintainModLibraryAsync();
        StockPartFolderLoader.LoadAll();
        StockSkinFolderLoader.LoadAll();
        StockAppearanceStyleFolderLoader.LoadAll();
        StockStructureFolderLoader.LoadAll();
        PartArtBinder.Install();
        BodyArtBinder.Install();
        StructureArtBinder.Install();
        // Textures live in the engine; the rocket code stays Godot-free.
        DerivedWaterMap.PngDecoder = DecodePictureRgba;
        WorldContent.ActivateStock();
        EvaResolver.BoardDebug = text => GD.Print(text);
        ClientEncounterPrediction.CorrectionDebug = text => GD.Print(text);
        ClientEncounterPrediction.FaultLog = (title, body) =>
            CrashLog.Append(AppPaths.Root, title, body);
        GameSession.DiagnosticsConsole = text => GD.Print(text);
        RemoteMotion.JumpDebug = text => GD.Print(text);
        ShaderOverrides.ApplyAtStartup(this);
        GD.Print("Bootstrap ready  (data: " + AppPaths.Root + ")");
        if (MovingPartPresentationSmoke.Requested)
        {
            AddChild(new MovingPartPresentationSmoke());
        }
        if (TransportSmoke.Requested)
        {
            AddChild(new TransportSmoke());
        }
        if (PartAlphaSmoke.Requested)
        {
            AddChild(new PartAlphaSmoke());
        }
        if (PartPickSmoke.Requested)
        {
            AddChild(new PartPickSmoke());
        }
        // The layer and paint smokes open the builder through the inspection harness, which
        // serves only a DEBUG session on a scratch data root.
        if ((LayerVisibilitySmoke.Requested || PaintRecipeSmoke.Requested) && UiInspectionHarness.HasScratchDataRoot())
        {
            AddChild(new UiInspectionHarness { Name = "UiInspectionHarness" });
        }
        if (LayerVisibilitySmoke.Requested)
        {
            AddChild(new LayerVisibilitySmoke());
        }
        if (PaintRecipeSmoke.Requested)
        {
            AddChild(new PaintRecipeSmoke());
        }
        if (DecalClipSmoke.Requested)
        {
            AddChild(new DecalClipSmoke());
        }
        DesktopRenderer.BeginLaunch(GetTree());
    }

    public override void _Input(InputEvent @event)
    {
        if (NavigationInput.HandleMouseNavigation(@event))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Follows top-level scene changes: tells the renderers, and records a back step
    /// when a forward-reopenable screen returns to the main menu.
    /// </summary>
    private void TrackSceneNavigation()
    {
        string path = GetTree()?.CurrentScene?.SceneFilePath;
        // A null path, or the same scene as last frame, leaves the history and renderers
        // untouched. On the first scene, previous is null.
        if (path == null || path == _trackedScenePath)
        {
            return;
        }
        string previous = _trackedScenePath;
        _trackedScenePath = path;
        AndroidRenderer.OnSceneChanged(path);
        DesktopRenderer.OnSceneChanged(path);
        // A scene reached by replaying a back step neither records nor clears history.
        if (NavigationHistory.Replaying)
        {
            NavigationHistory.EndDeferredReplay();
            return;
        }
        // Only a return to the main menu from a reopenable screen adds a back step. Every other
        // change clears the history.
        if (path == "res://scenes/main_menu.tscn" && previous != null
            && ForwardReopenableScenes.Contains(previous))
        {
            // Captured by value so the back action reopens the screen that was left.
            string reopen = previous;
            NavigationHistory.RecordBack(reopen, () =>
            {
                NavigationHistory.BeginDeferredReplay();
                GetTree().ChangeSceneToFile(reopen);
            });
            return;
        }
        NavigationHistory.Clear();
    }

    public override void _Process(double delta)
    {
        VisualClock.Advance(delta);
        TrackSceneNavigation();
        TrackSceneTextureLifetime();
        DiagnosticsCollector.Tick(delta);
        CrashReporter.Tick(delta);
        AndroidRenderer.Tick(delta);
        DesktopRenderer.Tick(delta);
        WatchPacingScreen(delta);
        DesktopDotnetRuntime.TickLaunchSmoke(GetTree());
        PaceManualFrameCap();
        WatchSafeArea(delta);
    }

    private void WatchSafeArea(double delta)
    {
        if (!OS.HasFeature("mobile"))
        {
            return;
        }
        _safeAreaPollSeconds += delta;
        if (_safeAreaPollSeconds < SafeAreaPollIntervalSeconds)
        {
            return;
        }
        _safeAreaPollSeconds = 0.0;
        // Rect2I equality. BroadcastResponsiveRefresh stores the baseline, so resizes on mobile
        // also update what this compares against.
        if (DisplayServer.GetDisplaySafeArea() == _lastBroadcastSafeArea)
        {
            return;
        }
        BroadcastResponsiveRefresh();
    }

    private void TrackSceneTextureLifetime()
    {
        Node scene = GetTree()?.CurrentScene;
        // Nothing happens while the same scene stays current.
        if (scene == _textureCacheScene)
        {
            return;
        }
        // If TreeExiting already handled the old scene, the field is null here, so textures are
        // not released twice. A freed scene is skipped too.
        if (_textureCacheScene != null && GodotObject.IsInstanceValid(_textureCacheScene))
        {
            _textureCacheScene.TreeExiting -= OnTrackedSceneExiting;
            ArtTextureMemory.ReleaseSceneTextures();
        }
        _textureCacheScene = scene;
        if (_textureCacheScene != null)
        {
            _textureCacheScene.TreeExiting += OnTrackedSceneExiting;
        }
    }

    private void OnTrackedSceneExiting()
    {
        // Unsubscribes itself so the release fires once per scene. The next scene is attached in
        // TrackSceneTextureLifetime.
        if (_textureCacheScene != null && GodotObject.IsInstanceValid(_textureCacheScene))
        {
            _textureCacheScene.TreeExiting -= OnTrackedSceneExiting;
        }
        _textureCacheScene = null;
        ArtTextureMemory.ReleaseSceneTextures();
    }

    private void OnViewportSizeChanged() => RefreshResponsiveUiScale(false);

    private void RefreshResponsiveUiScale(bool force = false)
    {
        Viewport viewport = GetViewport();
        if (viewport == null)
        {
            return;
        }
        Vector2 size = viewport.GetVisibleRect().Size;
        // Snaps to a 4 px grid. For example, 1281×719 becomes 1280×720, so small jitter does not
        // re-theme the UI.
        Vector2 rounded = new Vector2(Mathf.Round(size.X / 4f) * 4f, Mathf.Round(size.Y / 4f) * 4f);
        // Rounded sizes differ by multiples of 4, so a squared distance of 1 or less means the
        // rounded size is unchanged. The deck grid is still refreshed.
        if (!force && _lastResponsiveViewportSize.DistanceSquaredTo(rounded) <= 1f)
        {
            RefreshDeckPixelGrid();
            return;
        }
        _lastResponsiveViewportSize = rounded;
        // The theme gets the exact size, not the rounded one. It reports whether anything changed.
        bool changed = AppTheme.SetViewportSize(size);
        RefreshDeckPixelGrid();
        // Broadcasts only on a real theme change and once the node is in the tree. The forced call
        // in _Ready does not broadcast when nothing changed.
        if (changed && IsInsideTree())
        {
            BroadcastResponsiveRefresh();
        }
    }

    public void DevRefreshResponsive() => RefreshResponsiveUiScale(true);

    private void RefreshDeckPixelGrid()
    {
        if (IsInsideTree())
        {
            AppTheme.Deck.Refresh(GetTree().Root);
        }
    }

    private static bool HasUserArg(string arg)
        => System.Array.IndexOf(OS.GetCmdlineUserArgs(), arg) >= 0;

    private static bool HasUserArgPrefix(string prefix)
        => System.Array.Exists(OS.GetCmdlineUserArgs(),
            arg => arg.StartsWith(prefix, StringComparison.Ordinal));

    private void EnsureOfficialFloatBindings()
    {
        // Vector2 should be two single-precision floats, 8 bytes in total.
        if (Marshal.SizeOf<Vector2>() == OfficialVector2Bytes)
        {
            return;
        }
        string message = "The cached GodotSharp package is incompatible with the official Godot editor. "
            + "Clear the NuGet global-packages cache, restore GarleZa.csproj, and rebuild.";
        GD.PushError(message);
        GD.PrintErr(message);
        GetTree()?.Quit(1);
    }

    public override void _ExitTree()
    {
        try
        {
            CleanupForQuit();
        }
        catch (Exception ex)
        {
            GD.PrintErr("Exit cleanup failed: " + ex.Message);
        }
        // Static handles are cleared only if they still point at this node, so a newer instance
        // keeps its registration.
        if (Instance == this)
        {
            Instance = null;
        }
        if (FrontendHost.Current == this)
        {
            FrontendHost.Current = null;
        }
    }

    /// <summary>
    /// Window close, back button (Android BACK key arrives as a notification) and
    /// platform lifecycle events.
    /// </summary>
    public override void _Notification(int what)
    {
        // The close path and the back path are exclusive. The lifecycle checks below are separate,
        // so focus-in both invalidates the mod cache and refreshes the layout.
        if (what == NotificationWMCloseRequest)
        {
            DesktopRenderer.OnQuitting();
            RequestWindowClose();
        }
        else if (what == NotificationWMGoBackRequest)
        {
            NavigationInput.Back();
        }
        if (what == NotificationApplicationPaused)
        {
            AndroidRenderer.OnPaused();
        }
        if (what == NotificationApplicationResumed || what == NotificationApplicationFocusIn)
        {
            ModStore.InvalidateCache();
        }
        if (what == NotificationApplicationFocusIn || what == NotificationWMSizeChanged)
        {
            // Deferred and forced, so the refresh happens even when the rounded viewport size did
            // not change.
            CallDeferred(MethodName.ForceResponsiveRefresh);
        }
    }

    private void ForceResponsiveRefresh() => RefreshResponsiveUiScale(true);

    private void ShowAnalyticsNotice()
    {
        // No notice before collection is released, in the editor, or with a scratch data root.
        if (!TelemetryClient.CollectionReleased || OS.HasFeature("editor")
            || UiInspectionHarness.HasScratchDataRoot())
        {
            return;
        }
        AnalyticsNoticeDialog.Show(GetTree().Root, false);
    }

    /// <summary>
    /// Window close request: a flight scene runs its own quit flow first, otherwise
    /// the application quits directly.
    /// </summary>
    private void RequestWindowClose()
    {
        if (_windowCloseQueued)
        {
            return;
        }
        _windowCloseQueued = true;
        CallDeferred(MethodName.RequestWindowCloseDeferred);
    }

    public void RequestWindowCloseDeferred()
    {
        // A flight scene takes over the quit. This method then does nothing further itself.
        if (GetTree()?.CurrentScene is FlightScene flightScene)
        {
            flightScene.Controller.RequestApplicationQuit();
            return;
        }
        RequestQuit();
    }

    public void RequestQuit()
    {
        // A repeat request skips the disconnect and cleanup and only queues the exit again.
        if (_quitRequested)
        {
            CallDeferred(MethodName.QuitDeferred);
            return;
        }
        _quitRequested = true;
        try
        {
            Session?.Disconnect();
            CleanupForQuit();
        }
        catch (Exception ex)
        {
            GD.PrintErr("Quit cleanup failed: " + ex.Message);
        }
        CallDeferred(MethodName.QuitDeferred);
    }

    public void QuitDeferred()
    {
        // On macOS the process ends through libSystem _exit. _exit skips further shutdown, so
        // console output is flushed first.
        if (ShouldBypassGodotQuit())
        {
            ConsoleFlush();
            // If the native call cannot be made, for example because the entry point is missing,
            // the normal Godot quit runs instead.
            try { MacOsExit(0); }
            catch (Exception ex)
            {
                GD.PrintErr("Direct exit failed, quitting through Godot: " + ex.Message);
                if (IsInsideTree())
                {
                    GetTree().Quit();
                }
            }
        }
        else if (IsInsideTree())
        {
            GetTree().Quit();
        }
    }

    private static bool ShouldBypassGodotQuit() => OS.GetName() == "macOS";

    private static void ConsoleFlush()
    {
        try
        {
            Console.Out.Flush();
            Console.Error.Flush();
        }
        catch
        {
            // A flush failure must not block native exit.
        }
    }

    /// <summary>
    /// One-shot quit cleanup: audio, session and image caches.
    /// </summary>
    public void CleanupForQuit()
    {
        // One-shot: the flag is set before the work, so a throwing step is not retried by the next
        // caller.
        if (_quitCleanupDone)
        {
            return;
        }
        _quitCleanupDone = true;

        ShutdownAudioForQuit();
        Session?.Disconnect();
        DecalImageRegistry.Clear();
        PartSpriteCache.Clear();
        BodySpriteCache.Clear();
    }

    /// <summary>
    /// Stops JIT warmup and every audio player before shutdown.
    /// </summary>
    public void ShutdownAudioForQuit()
    {
        JitWarmup.Shutdown();
        EngineAudio.Instance?.Shutdown();
        UiAudio.Instance?.Shutdown();
        MusicAudio.Instance?.Shutdown();
        RcsAudio.Instance?.Shutdown();
        DrillAudio.Instance?.Shutdown();
        ActuatorAudio.Instance?.Shutdown();
        WheelAudio.Instance?.Shutdown();
        PropellerAudio.Instance?.Shutdown();
        ReentryAudio.Instance?.Shutdown();
        ColdWindAudio.Instance?.Shutdown();
        SurfaceAmbienceAudio.Instance?.Shutdown();
        // Only world sounds are silenced, not shut down like the players above.
        WorldSoundAudio.Instance?.Silence();
    }

    public void SaveSettings()
    {
        // Every caller also re-applies the frame cap, graphics and audio. Re-pacing restarts the
        // manual frame meter.
        _settingsStore.Save(Settings);
        // The settings menu writes through this, so a toggle takes effect immediately.
        ApplyFpsCap();
        ApplyGraphics();
        ApplyAudio();
    }

    /// <summary>
    /// The light-mode toggle: recolor the live tree immediately and persist the choice.
    /// </summary>
    public void SetLightMode(bool light)
    {
        Settings.LightMode = light;
        // The live tree is recolored only when the preference actually changed. The setting is
        // saved either way.
        if (AppTheme.SetPreferredLightMode(light))
        {
            UiThemeBinding.RefreshTree(GetTree().Root);
        }
        _settingsStore.Save(Settings);
    }

    /// <summary>
    /// Applies a UI scale preference to the live tree without persisting it.
    /// </summary>
    public void ApplyUiScaleLive(double preference)
    {
        // The value is clamped before it reaches the theme and Settings.
        Settings.UiScale = UserSettings.ClampUiScale(preference);
        if (AppTheme.SetUserUiScale(Settings.UiScale))
        {
            BroadcastResponsiveRefresh();
        }
    }

    /// <summary>
    /// The scale slider. Applies and persists its value.
    /// </summary>
    public void SetUiScale(double preference)
    {
        ApplyUiScaleLive(preference);
        // Persisting goes through SaveSettings, which also re-applies frame pacing, graphics and
        // audio.
        SaveSettings();
    }

    /// <summary>
    /// Re-themes every responsive control and asks each to re-run its layout pass.
    /// </summary>
    private void BroadcastResponsiveRefresh()
    {
        if (!IsInsideTree())
        {
            return;
        }
        if (OS.HasFeature("mobile"))
        {
            _lastBroadcastSafeArea = DisplayServer.GetDisplaySafeArea();
        }
        foreach (Node node in GetTree().GetNodesInGroup("responsive_ui"))
        {
            if (node is Control control)
            {
                AppTheme.ApplyTo(control);
            }
        }
        AppTheme.Deck.NotifyLayoutChanged();
        GetTree().CallGroup("responsive_ui", "RefreshResponsiveLayout");
    }

    /// <summary>
    /// Observes only this game window. ExclusiveFullscreen is included deliberately.
    /// </summary>
    public bool IsWindowFullscreen =>
        GetWindow().Mode is Window.ModeEnum.Fullscreen or Window.ModeEnum.ExclusiveFullscreen;

    public void SetFullscreen(bool on)
    {
        // Always borderless fullscreen, never exclusive. IsWindowFullscreen still reports either
        // mode.
        GetWindow().Mode = on ? Window.ModeEnum.Fullscreen : Window.ModeEnum.Windowed;
        Settings.Fullscreen = on;
        SaveSettings();
    }

    /// <summary>
    /// Mobile-only runtime request; desktop silently ignores it.
    /// </summary>
    public void SetScreenOrientation(ScreenOrientationMode mode)
    {
        Settings.ScreenOrientation = mode;
        ApplyScreenOrientation();
        SaveSettings();
    }

    private void ApplyScreenOrientation()
    {
        if (!OS.HasFeature("mobile"))
        {
            return;
        }
        // Any mode other than Landscape or Auto falls back to portrait.
        DisplayServer.ScreenOrientation orientation = Settings.ScreenOrientation switch
        {
            ScreenOrientationMode.Landscape => DisplayServer.ScreenOrientation.SensorLandscape,
            ScreenOrientationMode.Auto => DisplayServer.ScreenOrientation.Sensor,
            _ => DisplayServer.ScreenOrientation.Portrait,
        };
        DisplayServer.ScreenSetOrientation(orientation);
    }

    // Never for mobile (windows there are the OS's job) nor on the shader bench
    // (it wants a windowed surface).
    private void ApplyStartupWindowMode()
    {
        // Settings.Fullscreen is ignored on mobile, in mobile simulation, while profiling and on
        // the shader bench.
        if (!Settings.Fullscreen || OS.HasFeature("mobile")
            || AppTheme.MobileSimulated)
        {
            return;
        }
        if (PerfProbe.Enabled)
        {
            return;   // the profile fixes the window
        }
        foreach (string arg in OS.GetCmdlineArgs())
        {
            if (arg == "--shader-bench")
            {
                return;
            }
        }
        GetWindow().Mode = Window.ModeEnum.Fullscreen;
    }

    // Sizes a landscape desktop window like an upright phone: about 145 mm tall at the
    // screen's DPI (at least 600 px), 9:19.5, against the right edge of the usable area.
    private void ApplySimulatedMobileWindow()
    {
        if (!AppTheme.MobileSimulated)
        {
            return;
        }
        if (PerfProbe.Enabled)
        {
            return;   // the profile fixes the window
        }
        foreach (string arg in OS.GetCmdlineArgs())
        {
            if (arg == "--shader-bench")
            {
                return;
            }
        }
        Window window = GetWindow();
        window.Title = "GarleZa (MOBILE SIM)";
        Vector2I size = window.Size;
        // A window that is already taller than it is wide is left as it is.
        if (size.Y > size.X)
        {
            return;
        }
        Rect2I usable = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
        int dpi = 0;
        try
        {
            dpi = DisplayServer.ScreenGetDpi(window.CurrentScreen);
        }
        catch
        {
            // Some drivers cannot report DPI; use the conservative fallback below.
        }
        // The upper bound is the usable height minus 60 px, but never less than 600.
        int maximum = Math.Max(600, usable.Size.Y - 60);
        // A DPI of 0, which is the fallback when the query fails, or any DPI outside 72–400 uses
        // the full bound. For example, 160 DPI gives round(145 / 25.4 × 160) = 913 px.
        int height = dpi is >= 72 and <= 400
            ? (int)Math.Round(145.0 / 25.4 * dpi)
            : maximum;
        // For example, 96 DPI gives 548 px, which is raised to 600. A usable height of 1040 caps
        // height at 980.
        height = Math.Clamp(height, 600, maximum);
        // 9:19.5 aspect. For example, a height of 913 gives round(421.38) = 421 px wide.
        int width = (int)Math.Round(height * 9.0 / 19.5);
        window.Size = new Vector2I(width, height);
        // 40 px in from the right edge of the usable area, centred vertically.
        window.Position = new Vector2I(
            usable.Position.X + usable.Size.X - width - 40,
            usable.Position.Y + (usable.Size.Y - height) / 2);
    }

    /// <summary>Decodes PNG bytes to RGBA8 through Godot's Image.</summary>
    private static DerivedWaterMap.DecodedPicture? DecodePictureRgba(byte[] png)
    {
        using var image = new Image();
        // An undecodable buffer returns null rather than throwing.
        if (image.LoadPngFromBuffer(png) != Error.Ok)
        {
            return null;
        }
        // Converted to RGBA8, so the data holds width × height × 4 bytes. For example, 512×256
        // gives 524,288 bytes.
        image.Convert(Image.Format.Rgba8);
        return new DerivedWaterMap.DecodedPicture(image.GetWidth(), image.GetHeight(),
            image.GetData());
    }

    private void ApplyGraphics()
    {
        Viewport vp = GetViewport();
        if (vp == null)
        {
            return;
        }
        // The Compatibility renderer runs without 2D MSAA or SMAA.
        if (RenderingServer.GetCurrentRenderingMethod() == "gl_compatibility")
        {
            vp.Msaa2D = Viewport.Msaa.Disabled;
            vp.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled;
            ReportProfilingGraphics(vp);
            return;
        }
        // A profiling run may force one anti-aliasing mode.
        if (PerfProbe.AntiAliasingMode is { } capturedMode)
        {
            // Unknown mode names turn MSAA off. "smaa" alone gives SMAA without MSAA.
            vp.Msaa2D = capturedMode switch
            {
                "msaa4" or "msaa4smaa" => Viewport.Msaa.Msaa4X,
                "msaa2" => Viewport.Msaa.Msaa2X,
                _ => Viewport.Msaa.Disabled,
            };
            vp.ScreenSpaceAA = capturedMode is "smaa" or "msaa4smaa"
                ? Viewport.ScreenSpaceAAEnum.Fxaa
                : Viewport.ScreenSpaceAAEnum.Disabled;
            ReportProfilingGraphics(vp);
            if (GetTree().CurrentScene is FlightScene captured)
            {
                ShaderWarmup.Run(captured);
            }
            return;
        }
        // DisableAntiAliasing wins over the saved level.
        switch (PerfProbe.DisableAntiAliasing
            ? AntiAliasingLevel.Off : Settings.AntiAliasing)
        {
            case AntiAliasingLevel.Off:
                vp.Msaa2D = Viewport.Msaa.Disabled;
                vp.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled;
                break;
            case AntiAliasingLevel.Quality:
                // Phones get 2x MSAA under SMAA, and desktop gets 4x.
                vp.Msaa2D = OS.HasFeature("mobile")
                    ? Viewport.Msaa.Msaa2X : Viewport.Msaa.Msaa4X;
                vp.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Fxaa;
                break;
            // Every other level means 2x MSAA without SMAA.
            default:
                vp.Msaa2D = Viewport.Msaa.Msaa2X;
                vp.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled;
                break;
        }
        ReportProfilingGraphics(vp);
        // A live flight scene re-primes its shaders for the new setting.
        if (GetTree().CurrentScene is FlightScene flightScene)
        {
            ShaderWarmup.Run(flightScene);
        }
    }

    /// <summary>
    /// Logs the effective graphics settings during a profiled run.
    /// </summary>
    private void ReportProfilingGraphics(Viewport viewport)
    {
        if (!PerfProbe.Enabled)
        {
            return;
        }
        GD.Print("PERF graphics: renderer=" + RenderingServer.GetCurrentRenderingMethod()
            + " savedAA=" + Settings.AntiAliasing
            + " viewportMsaa2D=" + viewport.Msaa2D
            + " screenSpaceAA=" + viewport.ScreenSpaceAA
            + " viewport=" + viewport.GetVisibleRect().Size
            + " render=" + DisplayServer.WindowGetSize()
            + " savedVolumetricPlumes=" + Settings.ExperimentalVolumetricPlumes
            + " maxFps=" + Godot.Engine.MaxFps
            + " vsync=" + DisplayServer.WindowGetVsyncMode());
    }

    /// <summary>
    /// Re-targets the frame rate to the current setting: uncapped while profiling,
    /// screen-aware pacing on desktop, Engine.MaxFps on mobile.
    /// </summary>
    private void ApplyFpsCap()
    {
        // KeepFrameCap keeps normal pacing during a profiling run.
        bool profiling = PerfProbe.Enabled && !PerfProbe.KeepFrameCap;
        // While profiling, a rate of 0 is sent to AndroidDisplayRate.
        AndroidDisplayRate.Request(profiling ? 0 : Settings.FpsCap);
        // Only ApplyDesktopPacing sets this again, so the screen watch stays off on mobile and
        // while profiling.
        _pacingScreen = -1;   // desktop pacing re-picks the screen
        if (profiling)
        {
            // Profiling runs with the FPS cap removed entirely — both the manual
            // meter and Godot's MaxFps — so every graphics tier renders as fast as
            // the GPU goes.
            _manualFpsCap = 0;
            _lastFrameTicks = 0;
            Godot.Engine.MaxFps = 0;
            TrySetVsync(PerfProbe.MailboxVsync
                ? DisplayServer.VSyncMode.Mailbox : DisplayServer.VSyncMode.Disabled);
            return;
        }
        if (!OS.HasFeature("mobile"))
        {
            ApplyDesktopPacing();
        }
        else if (OS.HasFeature("mobile") && Settings.FpsCap >= 120)
        {
            // Mobile 120: vsync off so the display's current rate does not clamp the cap.
            _manualFpsCap = 0;
            _lastFrameTicks = 0;
            // A cap of 0 leaves Engine.MaxFps unlimited.
            Godot.Engine.MaxFps = Settings.FpsCap;
            TrySetVsync(DisplayServer.VSyncMode.Disabled);
            LogMobileRefreshRate();
        }
        else
        {
            // Below 120 on mobile: Engine.MaxFps caps the rate under vsync.
            _manualFpsCap = 0;
            _lastFrameTicks = 0;
            // With a cap of 0, only vsync limits the rate.
            Godot.Engine.MaxFps = Settings.FpsCap;
            TrySetVsync(DisplayServer.VSyncMode.Enabled);
        }
    }

    // Desktop pacing depends on the refresh rate of the screen the window sits on;
    // FramePacing picks vsync, Engine.MaxFps and the manual cap from it.
    private void ApplyDesktopPacing()
    {
        // Stores the screen and its rate so WatchPacingScreen can notice a change.
        _pacingScreen = DisplayServer.WindowGetCurrentScreen();
        _pacingRefreshHz = DisplayServer.ScreenGetRefreshRate(_pacingScreen);
        FramePacing pacing = FramePacing.Desktop(Settings.FpsCap, Settings.Vsync, _pacingRefreshHz);
        _manualFpsCap = pacing.ManualCap;
        _lastFrameTicks = 0;
        Godot.Engine.MaxFps = pacing.EngineMaxFps;
        TrySetVsync(pacing.Vsync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
    }

    /// <summary>
    /// Notices the window moving to another display, or the display changing its
    /// refresh rate, and re-applies the desktop pacing.
    /// </summary>
    private void WatchPacingScreen(double delta)
    {
        if (_pacingScreen < 0)
        {
            return;   // only desktop pacing depends on the screen
        }
        // Checks every 0.5 s instead of querying the display every frame.
        _pacingScreenCheckIn -= delta;
        if (_pacingScreenCheckIn > 0.0)
        {
            return;
        }
        _pacingScreenCheckIn = PacingScreenCheckSeconds;
        int screen = DisplayServer.WindowGetCurrentScreen();
        if (screen == _pacingScreen
            && DisplayServer.ScreenGetRefreshRate(screen) == _pacingRefreshHz)
        {
            return;
        }
        ApplyDesktopPacing();
    }

    /// <summary>
    /// Logs the display refresh rate and power-save mode behind the mobile 120 cap.
    /// </summary>
    private static void LogMobileRefreshRate()
    {
        try
        {
            float refresh = DisplayServer.ScreenGetRefreshRate();
            GD.Print("[fps] mobile 120 cap: display refresh ≈ " + refresh.ToString("0") + " Hz "
                + "(vsync disabled, MaxFps=120, power saving="
                + AndroidDisplayRate.PowerSaveMode() + ").");
        }
        catch (Exception ex)
        {
            GD.PushWarning("[fps] refresh-rate query failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Waits out the rest of the current frame period. Frames that arrive past their
    /// target get no wait; after a stall only the latest target is kept, so frames are
    /// never spun back-to-back to catch up.
    /// </summary>
    private void PaceManualFrameCap()
    {
        // A cap of 0 or less means pacing is left to Engine.MaxFps and vsync.
        if (_manualFpsCap <= 0)
        {
            return;
        }
        // Integer ticks per frame. For example, a frequency of 10,000,000 with a cap of 60 gives
        // 166,666 ticks, about 16.67 ms.
        long period = Stopwatch.Frequency / _manualFpsCap;
        long now = Stopwatch.GetTimestamp();
        // The first frame after a reset only sets the anchor and does not wait.
        if (_lastFrameTicks == 0)
        {
            _lastFrameTicks = now;
            return;
        }
        long target = _lastFrameTicks + period;
        long remaining = target - now;
        while (remaining > 0)
        {
            // Sleep while far from the target, yield when close, spin at the very end.
            double left = (double)remaining * 1000.0 / Stopwatch.Frequency;
            // Thread.Sleep(1) can overshoot, so it is only used with more than 2 ms left. Yield is
            // used above 0.5 ms, then a short spin.
            if (left > 2.0)
            {
                Thread.Sleep(1);
            }
            else if (left > 0.5)
            {
                Thread.Yield();
            }
            else
            {
                Thread.SpinWait(64);
            }
            remaining = target - Stopwatch.GetTimestamp();
        }
        now = Stopwatch.GetTimestamp();
        // A frame that is late by up to one period keeps the target as its anchor, so the average
        // rate holds. For example, 5 ms late at 60 fps means the next target is still the old
        // target plus 16.67 ms. A later frame re-anchors to now.
        _lastFrameTicks = now - target > period ? now : target;
    }

    private static void TrySetVsync(DisplayServer.VSyncMode mode)
    {
        try
        {
            DisplayServer.WindowSetVsyncMode(mode);
        }
        catch
        {
            // Not supported on every platform — the Engine.MaxFps cap still applies.
        }
    }

    /// <summary>Lazy: flight audio is created when a flight scene is entered.</summary>
    public void EnsureFlightAudio()
    {
        // The flight players are always added together, so EngineAudio existing stands for the
        // whole set.
        if (EngineAudio.Instance != null)
        {
            return;
        }
        AddChild(new EngineAudio { Name = "EngineAudio" });
        AddChild(new RcsAudio { Name = "RcsAudio" });
        AddChild(new DrillAudio { Name = "DrillAudio" });
        AddChild(new ActuatorAudio { Name = "ActuatorAudio" });
        AddChild(new WheelAudio { Name = "WheelAudio" });
        AddChild(new PropellerAudio { Name = "PropellerAudio" });
        AddChild(new ReentryAudio { Name = "ReentryAudio" });
        AddChild(new ColdWindAudio { Name = "ColdWindAudio" });
        AddChild(new SurfaceAmbienceAudio { Name = "SurfaceAmbienceAudio" });
        AddChild(new WorldSoundAudio { Name = "WorldSoundAudio" });
    }

    /// <summary>
    /// Maintains the mod library in the background and installs each bundled mod
    /// once; afterwards its state carries user intent.
    /// </summary>
    private async System.Threading.Tasks.Task MaintainModLibraryAsync()
    {
        // Worker-owned copy: the worker must never read Settings while the main
        // thread mutates it.
        var seen = new UserSettings
        {
            BundledModsSeen = new System.Collections.Generic.HashSet<string>(Settings.BundledModsSeen)
        };
        System.Collections.Generic.List<string> installed;
        try
        {
            // Only the snapshot reaches the worker. Settings is updated after the await.
            installed = await System.Threading.Tasks.Task.Run(() => MaintainModLibrary(seen));
        }
        catch (Exception ex)
        {
            GD.PushWarning("Bundled-mod auto-install failed: " + ex.Message);
            return;
        }
        // An empty result has nothing to persist. The node may have been freed while the worker
        // ran.
        if (installed.Count == 0 || !GodotObject.IsInstanceValid(this))
        {
            return;
        }
        foreach (string name in installed)
        {
            // A HashSet, so a name that is already recorded is not added twice.
            Settings.BundledModsSeen.Add(name);
        }
        _settingsStore.Save(Settings);
    }

    private static System.Collections.Generic.List<string> MaintainModLibrary(UserSettings seen)
    {
        var store = new ModStore(null, "mods");
        foreach (string note in store.ConvertLegacyInstalls())
        {
            GD.Print("Mod format conversion: " + note);
        }
        foreach (string swept in store.SweepTransientDirs())
        {
            GD.Print("Mod store: swept stale dir " + swept);
        }
        // GC only runs when some mod keeps more than 3 releases. Versions pinned by savegames are
        // passed in so they are kept.
        if (store.AnyModExceedsRetention(3))
        {
            try
            {
                System.Collections.Generic.List<(string Mod, string Sha256)> pins
                    = new SavegameStore(null).CollectRequiredModPins();
                foreach (string note in store.GcReleases(pins, 3))
                {
                    GD.Print("Mod release GC: " + note);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                                       or UnauthorizedAccessException)
            {
                GD.PushWarning("Retained mod versions were kept: " + ex.Message);
            }
        }
        // The loader returns null for a file that is missing.
        return BundledMods.InstallNewBundles(store, seen, LoadGodotResourceBytes);
    }

    private static byte[] LoadGodotResourceBytes(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal))
        {
            using Godot.FileAccess stream = Godot.FileAccess.Open(
                path, Godot.FileAccess.ModeFlags.Read);
            if (stream == null)
            {
                return null;
            }
            // Reads the whole file in one buffer.
            return stream.GetBuffer((long)stream.GetLength());
        }
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    private void ApplyAudio()
    {
        AudioVolume.Apply(Settings.VolumeMaster, Settings.VolumeEffects, Settings.VolumeMusic);
    }
}
