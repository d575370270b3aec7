/*
 * Gathers anonymous frame-rate, load-time, screen and mission events inside a Godot node and posts
 * them as small JSON batches. _Ready decides whether this environment is eligible and opens a run
 * marker. _Process adds up per-frame timing and, after each 60 seconds of active time, turns it
 * into summary events and flushes. The public Record, Begin and End methods add one-off events,
 * and each of them first calls EnsureSessionStarted so that session_start comes before anything
 * else. Flush sends only while CanSend holds, then clears the buffer and posts without awaiting.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Godot;
using GarleZa.Persistence;

namespace GarleZa.Engine.Telemetry;

/// <summary>Anonymous production-only product telemetry.</summary>
public partial class TelemetryClient : Node
{
    /// <summary>
    /// Set in _EnterTree and cleared in _ExitTree, but only if it still points at this node.
    /// </summary>
    public static TelemetryClient Instance { get; private set; }

    /// <summary>Whether collection has been released for this build.</summary>
    public static bool CollectionReleased => true;

    private const string Endpoint = "https://api.telemetry.example/v1/telemetry";
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Positions matter: _scene and the slots of _sceneSeconds index into this array, and index 0
    /// ("main_menu") is the starting scene.
    /// </summary>
    private static readonly string[] Scenes =
    {
        "main_menu", "builder", "flight", "map", "mission_studio", "mods", "settings", "community", "labs",
    };

    private readonly record struct Event(string Name, string Context, string Outcome, int Count, double Value);

    /// <summary>
    /// Capacity matches MaxBatch, because Add flushes once twenty events are queued.
    /// </summary>
    private readonly List<Event> _events = new(MaxBatch);
    /// <summary>
    /// Seconds spent in each scene during the current summary interval; DominantScene picks the
    /// largest.
    /// </summary>
    private readonly double[] _sceneSeconds = new double[Scenes.Length];
    private double _elapsed;
    private double _frameSeconds;
    private int _frames;
    private int _scene;
    private int _missedFrames;
    private int _hitches;
    private double _targetFrameSeconds = 1.0 / 60.0;
    /// <summary>
    /// Zero means no flight load is in progress; while it is non-zero, frames are left out of the
    /// FPS figures.
    /// </summary>
    private ulong _flightLoadStartMs;
    /// <summary>
    /// Static, so only one startup load time is recorded per process even if the node is recreated.
    /// </summary>
    private static bool _startupRecorded;
    private const double SummaryIntervalSeconds = 60.0;
    private const int MaxBatch = 20;
    private const double HitchSeconds = 0.25;
    private const double PauseSeconds = 5.0;
    private const int SettleFrames = 10;
    private int _settleFrames;
    private bool _away;
    private bool _impactRecorded;
    private bool _startupPending;
    /// <summary>
    /// Screen of an earlier run that did not close its marker, kept only when that run had the same
    /// app version.
    /// </summary>
    private string _previousUncleanScreen;
    private const ulong FlightLoadExpiryMs = 120_000;
    private TelemetryRunMarker _runMarker;
    private bool _sessionStarted;
    private bool _eligibleEnvironment;
    private string _appVersion = "1.0.0";
    private string _releaseChannel = "beta";
    private string _platform = "unknown";

    public override void _EnterTree()
    {
        Instance = this;
    }

    public override void _Ready()
    {
        _eligibleEnvironment = CollectionReleased
            && !OS.HasFeature("editor")
            && !GarleZa.Dev.UiInspectionHarness.HasScratchDataRoot();
        _appVersion = TelemetryBuildInfo.NormalizeVersion(ProjectSettings.GetSetting("application/config/version", "1.0.0").AsString());
        _releaseChannel = TelemetryBuildInfo.NormalizeChannel(ProjectSettings.GetSetting("application/config/release_channel", "beta").AsString());
        _platform = TelemetryBuildInfo.PlatformFamily(OS.GetName());
        _targetFrameSeconds = TargetFrameSeconds();
        if (_eligibleEnvironment)
        {
            _runMarker = new TelemetryRunMarker(AppPaths.Root, _appVersion);
            var previous = _runMarker.PreviousUnclean();
            // Item1 is the screen name and Item2 the version of the unclean run.
            if (previous is { } marker && marker.Item2 == _appVersion) _previousUncleanScreen = marker.Item1;
            _runMarker.Open(Scenes[_scene]);
        }
    }

    public override void _Notification(int what)
    {
        switch (what)
        {
            // Pausing the app also closes the marker, and resuming reopens it through
            // MoveInBackground with the current scene.
            case (int)NotificationPredelete:
            case (int)NotificationWMCloseRequest:
                _runMarker?.Close();
                break;
            case (int)NotificationApplicationPaused:
                _away = true;
                _runMarker?.Close();
                break;
            case (int)NotificationApplicationResumed:
                _away = false;
                // Resume and focus-in both start a settle period, so the first frames after
                // returning are not counted.
                _settleFrames = SettleFrames;
                _runMarker?.MoveInBackground(Scenes[_scene]);
                break;
            case (int)NotificationApplicationFocusOut:
                _away = true;
                break;
            case (int)NotificationApplicationFocusIn:
                _away = false;
                _settleFrames = SettleFrames;
                break;
        }
    }

    // Falls back to 60 Hz when the display does not report a refresh rate.
    private static double TargetFrameSeconds()
    {
        // Example: a 144 Hz screen with MaxFps 60 gives 1/60; a reported refresh of -1 falls back
        // to 60; 360 Hz is clamped to 240.
        var refresh = DisplayServer.ScreenGetRefreshRate();
        var rate = refresh > 1f ? refresh : 60.0;
        if (Godot.Engine.MaxFps > 0) rate = Math.Min(rate, Godot.Engine.MaxFps);
        return 1.0 / Math.Clamp(rate, 30.0, 240.0);
    }

    public override void _ExitTree()
    {
        _runMarker?.Close();
        _events.Clear();
        if (Instance == this) Instance = null;
    }

    public override void _Process(double delta)
    {
        if (!CanSend()) return;
        // Returns true only on the first call of the session, so session_start is sent on this
        // frame rather than waiting for the interval.
        if (EnsureSessionStarted()) Flush();
        // A frame of 5 seconds or more, such as a stall after suspend, is dropped entirely,
        // including from _elapsed.
        if (_away || delta >= PauseSeconds) return;
        _elapsed += delta;
        _sceneSeconds[_scene] += delta;
        // Expires a load that never ended after 120 seconds, so it cannot suppress sampling
        // forever.
        if (_flightLoadStartMs != 0 && Time.GetTicksMsec() - _flightLoadStartMs > FlightLoadExpiryMs)
            _flightLoadStartMs = 0;
        if (_settleFrames > 0) _settleFrames--;
        else if (_flightLoadStartMs == 0)
        {
            _frameSeconds += delta;
            _frames++;
            // At a 60 Hz target the missed threshold is 25 ms, so a 30 ms frame counts as missed,
            // but a hitch needs 250 ms.
            if (delta > _targetFrameSeconds * 1.5) _missedFrames++;
            if (delta >= HitchSeconds) _hitches++;
        }
        if (_elapsed < SummaryIntervalSeconds) return;
        // When every frame in the interval was settling or loading, nothing is reported; only the
        // elapsed time and scene seconds need resetting, because the other counters are already
        // zero.
        if (_frames == 0) { _elapsed = 0; Array.Clear(_sceneSeconds); return; }

        // Example: 3000 frames over 58 seconds gives about 51.7 fps, which falls in "fps_45_55".
        var fps = Math.Clamp(_frames / _frameSeconds, 0.0, 1000.0);
        var context = Scenes[DominantScene()];
        Add("session_summary", context, FpsBand(fps), 1, fps);
        // The value is the percentage of counted frames that were missed, for example 150 of 3000
        // gives 5.
        Add("frame_pacing", context, DisplayClass(_targetFrameSeconds, AndroidDisplayRate.PowerSaveMode()), 1, _frames > 0 ? Math.Clamp(100.0 * _missedFrames / _frames, 0.0, 100.0) : 0.0);
        if (_hitches > 0) Add("frame_hitches", context, "completed", 1, Math.Min(_hitches, 240));
        // launch_impacted is sent at most once per node, and low FPS takes precedence over
        // freezes.
        if (!_impactRecorded && _frames > 0 && (fps < 20.0 || _hitches > 0))
        {
            _impactRecorded = true;
            Add("launch_impacted", context, fps < 20.0 ? "low_fps" : "freeze");
        }
        _elapsed = 0;
        _frameSeconds = 0;
        _frames = 0;
        _missedFrames = 0;
        _hitches = 0;
        Array.Clear(_sceneSeconds);
        _targetFrameSeconds = TargetFrameSeconds(); // Re-learn the refresh rate once per interval.
        Flush();
    }

    private int DominantScene()
    {
        var best = _scene;
        // Uses a strict comparison, so the current scene wins ties.
        for (var i = 0; i < _sceneSeconds.Length; i++) if (_sceneSeconds[i] > _sceneSeconds[best]) best = i;
        return best;
    }

    internal static string DisplayClass(double targetFrameSeconds, bool powerSave)
    {
        var hz = 1.0 / targetFrameSeconds;
        // Example: 1/90 gives 90 Hz, which is "hz90"; 1/240 gives 240 Hz, which falls in the top
        // band "hz144".
        string rate = hz < 45 ? "hz30" : hz < 75 ? "hz60" : hz < 105 ? "hz90" : hz < 135 ? "hz120" : "hz144";
        return powerSave ? $"{rate}_saver" : rate;
    }

    /// <summary>
    /// The lower edge of the 20–30 band's upper neighbour sits at 28.5, so 29 fps already counts as
    /// "fps_30_45".
    /// </summary>
    internal static string FpsBand(double fps) =>
        fps < 20 ? "fps_lt20" : fps < 28.5 ? "fps_20_30" : fps < 45 ? "fps_30_45" :
        fps < 55 ? "fps_45_55" : "fps_55_plus";

    public void SetScene(string context)
    {
        // Unknown contexts are ignored, and re-selecting the current scene does not restart the
        // settle period.
        var scene = Array.IndexOf(Scenes, context);
        if (scene < 0 || scene == _scene) return;
        _scene = scene;
        _settleFrames = SettleFrames;
        _runMarker?.MoveInBackground(context);
    }

    /// <summary>
    /// Example: 7.3 seconds gives "load_5_10".
    /// </summary>
    internal static string LoadBand(double seconds) =>
        seconds < 5 ? "load_lt5" : seconds < 10 ? "load_5_10" :
        seconds < 20 ? "load_10_20" : seconds < 40 ? "load_20_40" : "load_40_plus";

    // Startup time is taken once the first frame has been drawn.
    public void RecordStartupLoaded()
    {
        // The pending flag stops a second FramePostDraw subscription before the first one fires.
        if (_startupRecorded || _startupPending) return;
        _startupPending = true;
        RenderingServer.FramePostDraw += StartupFrameDrawn;
    }

    private void StartupFrameDrawn()
    {
        RenderingServer.FramePostDraw -= StartupFrameDrawn;
        _startupPending = false;
        _startupRecorded = true;
        // Engine ticks since process start serve as the startup time; values above 600 seconds are
        // discarded.
        var seconds = Time.GetTicksMsec() / 1000.0;
        if (!CanSend() || seconds <= 0 || seconds > 600) return;
        EnsureSessionStarted();
        Add("load_time", "startup", LoadBand(seconds), value: seconds);
        Flush();
    }

    public void BeginFlightLoad()
    {
        var now = Time.GetTicksMsec();
        // A repeated Begin within 120 seconds keeps the earlier start; an older, stale start is
        // replaced.
        if (_flightLoadStartMs != 0 && now - _flightLoadStartMs < FlightLoadExpiryMs) return;
        _flightLoadStartMs = now;
    }

    public void CancelFlightLoad() => _flightLoadStartMs = 0;

    public void EndFlightLoad()
    {
        if (_flightLoadStartMs == 0) return;
        var seconds = (Time.GetTicksMsec() - _flightLoadStartMs) / 1000.0;
        _flightLoadStartMs = 0;
        if (!CanSend() || seconds <= 0 || seconds > 600) return;
        EnsureSessionStarted();
        _settleFrames = SettleFrames;
        Add("load_time", "flight", LoadBand(seconds), value: seconds);
        Flush();
    }

    public void PreferenceChanged()
    {
        // Timing started under the previous consent setting does not span the change. Discard it.
        if (!CanSend())
        {
            _events.Clear();
            // Clearing the flag makes a later re-enable emit a fresh session_start.
            _sessionStarted = false;
            _elapsed = _frameSeconds = 0;
            _frames = _missedFrames = _hitches = 0;
            Array.Clear(_sceneSeconds);
            return;
        }
        EnsureSessionStarted();
        Flush();
    }

    public void RecordScreen(string context)
    {
        SetScene(context);
        // SetScene runs even without consent, so scene timing and the run marker stay current.
        if (!CanSend() || !AllowedContext(context)) return;
        EnsureSessionStarted();
        Add("screen_view", context, "shown");
        Flush();
    }

    public void RecordMissionCompleted()
    {
        if (!CanSend()) return;
        EnsureSessionStarted();
        Add("mission_outcome", "career", "completed");
        Flush();
    }

    private bool EnsureSessionStarted()
    {
        if (_sessionStarted) return false;
        _sessionStarted = true;
        Add("session_start", "startup", "tracked");
        if (_previousUncleanScreen is { } previous)
        {
            _previousUncleanScreen = null;
            // An unrecognised earlier screen is reported as "main_menu".
            Add("session_end", Array.IndexOf(Scenes, previous) >= 0 ? previous : "main_menu", "abnormal");
        }
        return true;
    }

    private bool CanSend()
    {
        var settings = Bootstrap.Instance?.Settings;
        // A null settings object or bootstrap fails the pattern and returns false; the notice
        // version must be at least 2.
        return settings is { AnonymousAnalyticsEnabled: true, AnalyticsNoticeVersion: >= 2 } && _eligibleEnvironment;
    }

    private void Add(string name, string context, string outcome, int count = 1, double value = 0)
    {
        // When twenty events are queued, they are sent before the twenty-first is appended.
        if (_events.Count >= MaxBatch) Flush();
        _events.Add(new Event(name, context, outcome, count, value));
    }

    private void Flush()
    {
        if (!CanSend() || _events.Count == 0) return;
        // The payload is built before clearing, because BuildPayload reads the same list.
        var payload = BuildPayload(_events);
        _events.Clear();
        // The task is discarded, so the game thread never waits on the network.
        _ = SendAsync(payload);
    }

    private static async Task SendAsync(string payload)
    {
        try
        {
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            // The response status is not inspected; only exceptions, including the 5-second
            // timeout, end up in the catch.
            using var response = await Http.PostAsync(Endpoint, content).ConfigureAwait(false);
        }
        catch { } // Losing a few aggregated events is acceptable; retry storms are not.
    }

    private string BuildPayload(List<Event> events)
    {
        var builder = new StringBuilder(640);
        builder.Append("{\"schemaVersion\":1,\"source\":\"game\",\"appVersion\":\"");
        builder.Append(_appVersion);
        builder.Append("\",\"platform\":\"").Append(_platform).Append("\",\"channel\":\"").Append(_releaseChannel).Append("\",\"events\":[");
        for (var i = 0; i < events.Count; i++)
        {
            if (i > 0) builder.Append(',');
            var e = events[i];
            builder.Append("{\"name\":\"").Append(e.Name).Append("\",\"context\":\"").Append(e.Context)
                .Append("\",\"outcome\":\"").Append(e.Outcome).Append("\",\"count\":").Append(e.Count)
                .Append(",\"value\":").Append(e.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append('}');
        }
        return builder.Append("]}").ToString();
    }

    /// <summary>
    /// Accepts the same names as Scenes.
    /// </summary>
    private static bool AllowedContext(string value) =>
        value is "main_menu" or "community" or "builder" or "flight" or "map" or "mission_studio" or "mods" or "labs" or "settings";
}
