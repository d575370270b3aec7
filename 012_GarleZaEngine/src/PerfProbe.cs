using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Godot;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Debug;

namespace GarleZa.Engine;

/// <summary>
/// The profiling probe of instrumented runs. Every setting is read once from the user command
/// line (<c>--perf</c>, <c>--perf-frames=600</c>, <c>--perf-hide=hull,rocks</c>, …) by
/// <see cref="InitializeFromCommandLine"/>; with no <c>--perf</c> argument the probe is off and
/// its scopes and counters cost nothing. Scopes and counters go to one main-thread
/// <see cref="ScopeTimeProfiler"/> (also the simulation's and <see cref="HostProfile"/>'s sink)
/// and to a stall profile when one is attached; after the warm-up the frame window is measured
/// and reported as PERF lines.
/// </summary>
public static class PerfProbe
{
    /// <summary>One step of a perf script: at probe frame <see cref="Frame"/>, run a verb with its argument.</summary>
    public readonly record struct ScriptStep(int Frame, string Verb, string Arg);

    /// <summary>A measured section; disposing it closes every profiler it was opened on.</summary>
    public readonly struct Scope : IDisposable
    {
        private readonly IDisposable? _probe;
        private readonly IDisposable? _stall;
        private readonly bool _traced;

        internal Scope(IDisposable? probe, IDisposable? stall, bool traced)
        {
            _probe = probe;
            _stall = stall;
            _traced = traced;
        }

        public void Dispose()
        {
            _stall?.Dispose();
            _probe?.Dispose();
            if (_traced) AndroidATrace.End();
        }
    }

    /// <summary>Bytes a worker thread allocated inside one named section, summed per name.</summary>
    public readonly struct WorkerAllocation : IDisposable
    {
        private readonly string? _name;
        private readonly long _bytesAtStart;
        private readonly long _startTicks;

        internal WorkerAllocation(string name)
        {
            _name = name;
            _bytesAtStart = GC.GetAllocatedBytesForCurrentThread();
            _startTicks = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            if (_name == null) return;
            long bytes = GC.GetAllocatedBytesForCurrentThread() - _bytesAtStart;
            long ticks = Stopwatch.GetTimestamp() - _startTicks;
            lock (WorkerTotals)
            {
                WorkerTotals.TryGetValue(_name, out var total);
                WorkerTotals[_name] = (total.Bytes + bytes, total.Ticks + ticks, total.Calls + 1);
            }
        }
    }

    private static readonly Dictionary<string, (long Bytes, long Ticks, int Calls)> WorkerTotals = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> Args = new(StringComparer.Ordinal);
    private static readonly HashSet<string> HiddenLayers = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<double> WindowFrameSeconds = new();
    private static ScopeTimeProfiler? _profiler;
    private static bool _blueprintRequestPending;
    private static bool _scenarioRequestPending;
    private static string _lastLoadMark = "";
    private static bool _reported;
    private static double _minZoom = double.PositiveInfinity;
    private static double _maxZoom = double.NegativeInfinity;

    /// <summary>True when any <c>--perf</c> argument was given.</summary>
    public static bool Enabled { get; private set; }
    /// <summary>Probe frames counted by <see cref="BeginFrame"/>.</summary>
    public static int Frame { get; private set; }
    public static bool DeepScopes { get; private set; }
    public static bool NonInteractive { get; private set; }
    public static int WarmupFrames { get; private set; }
    public static int WindowFrames { get; private set; }
    public static bool QuitAfterWindow { get; private set; }
    /// <summary>Free text printed with each window trace and with the report.</summary>
    public static string WindowNote { get; set; } = "";
    public static bool TextureInventory { get; private set; }
    public static bool InstantiateBench { get; private set; }

    // Start-up requests.
    public static bool AutoStartSave { get; private set; }
    public static string SaveName { get; private set; } = "";
    public static string ScenarioName { get; private set; } = "";
    public static string StartBodyId { get; private set; } = "earth";
    public static string BlueprintStructureId { get; private set; } = "";
    public static bool BlueprintReentry { get; private set; }
    public static bool BlueprintOrbit { get; private set; }
    public static bool StartWithEnginesOn { get; private set; }
    public static bool StartAtMaxWarp { get; private set; }
    public static double WarpRate { get; private set; }
    public static bool StartInMapMode { get; private set; }
    public static double MapZoom { get; private set; }
    public static string? MapFocusBody { get; private set; }
    public static double MapFocusRadiusPx { get; private set; }
    public static double MapFocusLimb { get; private set; }
    public static double FlightZoom { get; private set; }
    public static double PinAltitude { get; private set; } = double.NaN;
    /// <summary>The program of the launched craft, taken once by the flight scene.</summary>
    public static FlightProgram? LaunchProgram { get; set; }

    // Drives of the flight scene.
    public static double SimulationStepSeconds { get; private set; }
    public static bool ForceNBody { get; private set; }
    public static IReadOnlyList<ScriptStep> Script { get; private set; } = Array.Empty<ScriptStep>();
    public static IReadOnlyList<(int Frame, string Name)> Actions { get; private set; } = Array.Empty<(int, string)>();
    public static int ProgramSignalFrame { get; private set; }
    public static int EngineTogglePeriod { get; private set; }
    public static bool SteeringCycle { get; private set; }
    public static bool AscentDrive { get; private set; }
    public static bool ParachuteDrive { get; private set; }
    public static bool JointDrive { get; private set; }
    public static bool DeployCycle { get; private set; }
    public static double WheelDrive { get; private set; }
    public static int MapToggleFrame { get; private set; }
    public static double MapZoomSweepMin { get; private set; }
    public static double MapZoomSweepMax { get; private set; }
    public static bool MapZoomSweepActive => MapZoomSweepMin > 0d && MapZoomSweepMax > 0d;
    public static double FlightZoomSweepMin { get; private set; }
    public static double FlightZoomSweepMax { get; private set; }
    public static bool FlightZoomSweepActive => FlightZoomSweepMin > 0d && FlightZoomSweepMax > 0d;
    public static int GpuBallast { get; private set; }

    // Layers switched off for a measurement.
    public static bool DisablePlanetVisual { get; private set; }
    public static bool DisablePlanetFill { get; private set; }
    public static bool DisableBodyPicture { get; private set; }
    public static bool DisableCloudLayer { get; private set; }
    public static bool DisableSkyShell { get; private set; }
    public static bool DisableStarfield { get; private set; }
    public static bool DisableWaterSurface { get; private set; }
    public static bool DisableVolumetricPlumes { get; private set; }
    public static bool ForceVolumetricPlumes { get; private set; }
    public static bool ForceLegacyMapBodyDisc { get; private set; }
    public static bool BlankBackdrop { get; private set; }
    public static bool PlanetFrontFull { get; private set; }
    /// <summary>Set by the command line or a capture harness; read by the water visuals.</summary>
    public static bool FullOceanShading { get; set; }
    /// <summary>The planet layer scale forced for a run; NaN stands for no override.</summary>
    public static double PlanetScaleOverride { get; set; } = double.NaN;

    // Graphics.
    public static string? AntiAliasingMode { get; private set; }
    public static bool DisableAntiAliasing { get; private set; }
    public static bool KeepFrameCap { get; private set; }
    public static bool MailboxVsync { get; private set; }

    // The builder and the planet lab.
    public static bool BuilderPerf { get; private set; }
    public static string BuilderPerfPreset { get; private set; } = "";
    public static string BuilderShotDir { get; private set; } = "";
    public static int BuilderLaunchFrame { get; private set; }
    public static string BuilderHide { get; private set; } = "";
    public static bool BuilderNoLayer { get; private set; }
    public static bool PlanetLabPerf { get; private set; }
    public static string PlanetLabPerfArchetype { get; private set; } = "";

    /// <summary>The probe's profiler for the simulation; null while the probe is off.</summary>
    public static ISimProfiler? CoreProfiler => Enabled ? _profiler : null;

    /// <summary>A stall or lag profile attached for a while; it receives every scope and counter too.</summary>
    public static ScopeTimeProfiler? StallProfiler { get; set; }

    /// <summary>Reads every setting from the user command line. Call once, on the main thread.</summary>
    public static void InitializeFromCommandLine() => Initialize(OS.GetCmdlineUserArgs());

    private static void Initialize(string[] arguments)
    {
        Args.Clear();
        foreach (string argument in arguments)
        {
            if (!argument.StartsWith("--", StringComparison.Ordinal)) continue;
            int equals = argument.IndexOf('=');
            // A bare flag is stored with an empty value.
            if (equals < 0) Args[argument[2..]] = "";
            else Args[argument[2..equals]] = argument[(equals + 1)..];
        }
        Enabled = false;
        foreach (string key in Args.Keys)
            if (key == "perf" || key.StartsWith("perf-", StringComparison.Ordinal)) Enabled = true;

        DeepScopes = Flag("perf-deep");
        NonInteractive = Flag("perf-noninteractive");
        WarmupFrames = Int("perf-warmup", 120);
        WindowFrames = Int("perf-frames", 0);
        QuitAfterWindow = Flag("perf-quit") || NonInteractive;
        TextureInventory = Flag("perf-texture-inventory");
        InstantiateBench = Flag("perf-instantiate-bench");
        HiddenLayers.Clear();
        foreach (string layer in Text("perf-hide").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            HiddenLayers.Add(layer);

        SaveName = Text("perf-save");
        AutoStartSave = SaveName.Length > 0;
        ScenarioName = Text("perf-scenario");
        _scenarioRequestPending = ScenarioName.Length > 0;
        _blueprintRequestPending = Text("perf-blueprint").Length > 0;
        StartBodyId = Text("perf-body", "earth");
        BlueprintStructureId = Text("perf-structure");
        BlueprintReentry = Flag("perf-reentry");
        BlueprintOrbit = Flag("perf-orbit");
        StartWithEnginesOn = Flag("perf-engines-on");
        StartAtMaxWarp = Flag("perf-max-warp");
        WarpRate = Number("perf-warp", 0d);
        StartInMapMode = Flag("perf-map");
        MapZoom = Number("perf-map-zoom", 0d);
        MapFocusBody = Args.TryGetValue("perf-map-focus", out string? focus) && focus.Length > 0 ? focus : null;
        MapFocusRadiusPx = Number("perf-map-focus-radius", 200d);
        MapFocusLimb = Number("perf-map-focus-limb", 0d);
        FlightZoom = Number("perf-zoom", 0d);
        PinAltitude = Number("perf-pin-altitude", double.NaN);

        SimulationStepSeconds = Number("perf-step", 0d);
        ForceNBody = Flag("perf-nbody");
        Script = ParseScript(Text("perf-script"));
        Actions = ParseActions(Text("perf-actions"));
        ProgramSignalFrame = Int("perf-program-signal", 0);
        EngineTogglePeriod = Int("perf-engine-toggle", 0);
        SteeringCycle = Flag("perf-steer");
        AscentDrive = Flag("perf-ascent");
        ParachuteDrive = Flag("perf-parachutes");
        JointDrive = Flag("perf-joint");
        DeployCycle = Flag("perf-deploy-cycle");
        WheelDrive = Number("perf-wheel", 0d);
        MapToggleFrame = Int("perf-map-toggle", 0);
        (MapZoomSweepMin, MapZoomSweepMax) = Range("perf-map-zoom-sweep");
        (FlightZoomSweepMin, FlightZoomSweepMax) = Range("perf-zoom-sweep");
        GpuBallast = Int("perf-gpu-ballast", 0);

        DisablePlanetVisual = Flag("perf-no-planet");
        DisablePlanetFill = Flag("perf-no-planet-fill");
        DisableBodyPicture = Flag("perf-no-body-picture");
        DisableCloudLayer = Flag("perf-no-clouds");
        DisableSkyShell = Flag("perf-no-sky");
        DisableStarfield = Flag("perf-no-stars");
        DisableWaterSurface = Flag("perf-no-water");
        DisableVolumetricPlumes = Flag("perf-no-plumes");
        ForceVolumetricPlumes = Flag("perf-plumes");
        ForceLegacyMapBodyDisc = Flag("perf-legacy-body-disc");
        BlankBackdrop = Flag("perf-blank-backdrop");
        PlanetFrontFull = Flag("perf-planet-front-full");
        FullOceanShading = Flag("perf-full-ocean");
        PlanetScaleOverride = Number("perf-planet-scale", double.NaN);

        AntiAliasingMode = Args.TryGetValue("perf-aa", out string? aa) && aa.Length > 0 ? aa.ToLowerInvariant() : null;
        DisableAntiAliasing = Flag("perf-no-aa");
        KeepFrameCap = Flag("perf-keep-fps-cap");
        MailboxVsync = Flag("perf-mailbox");

        BuilderPerf = Args.TryGetValue("perf-builder", out string? preset);
        BuilderPerfPreset = preset ?? "";
        BuilderShotDir = Text("perf-builder-shots");
        BuilderLaunchFrame = Int("perf-builder-launch", 0);
        BuilderHide = Text("perf-builder-hide");
        BuilderNoLayer = Flag("perf-builder-no-layer");
        PlanetLabPerf = Args.TryGetValue("perf-planet-lab", out string? archetype);
        PlanetLabPerfArchetype = archetype ?? "";

        Frame = 0;
        _reported = false;
        WindowFrameSeconds.Clear();
        if (!Enabled) return;
        _profiler = new ScopeTimeProfiler { TrackAllocations = Flag("perf-allocations") };
        HostProfile.Sink = _profiler;
        AndroidATrace.Initialize();
        PerfGcEvents.Start();
        GD.Print("PERF probe on: warmup=", WarmupFrames, " frames=", WindowFrames,
            " hidden=", string.Join(",", HiddenLayers), " args=", string.Join(" ", arguments));
    }

    /// <summary>Whether a named layer was switched off with <c>--perf-hide</c>.</summary>
    public static bool Hidden(string layer) => HiddenLayers.Count > 0 && HiddenLayers.Contains(layer);

    /// <summary>Times a section on the main thread; free while neither the probe nor a stall profile runs.</summary>
    public static Scope Measure(string name)
    {
        ScopeTimeProfiler? stall = StallProfiler;
        if (!Enabled && stall == null) return default;
        bool traced = Enabled && AndroidATrace.Active;
        if (traced) AndroidATrace.Begin(name);
        return new Scope(Enabled ? _profiler?.Measure(name) : null, stall?.Measure(name), traced);
    }

    /// <summary>A fine-grained section, timed only with <c>--perf-deep</c>.</summary>
    public static Scope MeasureDeep(string name) => DeepScopes ? Measure(name) : default;

    /// <summary>Counts what a worker thread allocates inside the section; off while the probe is off.</summary>
    public static WorkerAllocation MeasureWorkerAllocation(string name) => Enabled ? new WorkerAllocation(name) : default;

    /// <summary>Records a value under a name; each profiler keeps the largest one.</summary>
    public static void Count(string name, double value)
    {
        if (Enabled) _profiler?.Count(name, value);
        StallProfiler?.Count(name, value);
    }

    /// <summary>Notes the flight camera zoom, reported as the range the window covered.</summary>
    public static void ObserveFlightZoom(double zoom)
    {
        if (!Enabled || !double.IsFinite(zoom)) return;
        _minZoom = Math.Min(_minZoom, zoom);
        _maxZoom = Math.Max(_maxZoom, zoom);
        Count("Flight.zoom", zoom);
    }

    /// <summary>Prints a load milestone with the engine's time since start.</summary>
    public static void LoadMark(string label)
    {
        _lastLoadMark = label;
        if (!Enabled) return;
        GD.Print("PERF load mark=\"", label, "\" ms=", Time.GetTicksMsec());
    }

    /// <summary>Prints a milestone once the next frame has been drawn, so its first-render cost counts as load.</summary>
    public static void LoadMarkNextRender()
    {
        if (!Enabled) return;
        string after = _lastLoadMark;
        RenderingServer.Singleton.Connect(RenderingServer.SignalName.FramePostDraw,
            Callable.From(() => LoadMark("rendered after " + after)), (uint)GodotObject.ConnectFlags.OneShot);
    }

    /// <summary>Takes the blueprint launch asked for with <c>--perf-blueprint</c>, once.</summary>
    public static bool ConsumeBlueprintRequest(out string nameOrFile, out string bodyId)
    {
        nameOrFile = Text("perf-blueprint");
        bodyId = StartBodyId;
        if (!_blueprintRequestPending) return false;
        _blueprintRequestPending = false;
        return true;
    }

    /// <summary>Takes the scenario asked for with <c>--perf-scenario</c>, once.</summary>
    public static bool ConsumeScenarioRequest()
    {
        if (!_scenarioRequestPending) return false;
        _scenarioRequestPending = false;
        return true;
    }

    /// <summary>Opens a probe frame: counts it and, inside the window, keeps its length.</summary>
    public static void BeginFrame(double delta)
    {
        if (!Enabled) return;
        Frame++;
        if (Frame > WarmupFrames && (WindowFrames <= 0 || Frame <= WarmupFrames + WindowFrames))
            WindowFrameSeconds.Add(delta);
        if (Frame == WarmupFrames + 1) GD.Print("PERF window start frame=", Frame, " ms=", Time.GetTicksMsec());
    }

    /// <summary>Closes a probe frame; at the window's end prints the report and, when asked, quits.</summary>
    public static void EndFrame(Node host)
    {
        if (!Enabled) return;
        PerfGcEvents.Poll();
        MonoSampleSymbols.ResolveRequest();
        if (WindowFrames > 0 && Frame > WarmupFrames && Frame % 30 == 0 && WindowNote.Length > 0)
            GD.Print("PERF trace frame=", Frame, " ", WindowNote);
        if (_reported || WindowFrames <= 0 || Frame < WarmupFrames + WindowFrames) return;
        _reported = true;
        Report();
        if (TextureInventory) PerfTextureInventory.Dump(host, Frame);
        if (QuitAfterWindow && host.IsInsideTree()) host.GetTree().Quit();
    }

    private static void Report()
    {
        var invariant = CultureInfo.InvariantCulture;
        var frames = new List<double>(WindowFrameSeconds);
        frames.Sort();
        double total = 0d;
        foreach (double seconds in frames) total += seconds;
        double Percentile(double p) => frames.Count == 0 ? 0d : frames[Math.Min(frames.Count - 1, (int)(p * frames.Count))] * 1000d;
        var text = new StringBuilder();
        text.Append("PERF report frames=").Append(frames.Count)
            .Append(" avgMs=").Append((frames.Count == 0 ? 0d : total / frames.Count * 1000d).ToString("F2", invariant))
            .Append(" p50Ms=").Append(Percentile(0.5).ToString("F2", invariant))
            .Append(" p95Ms=").Append(Percentile(0.95).ToString("F2", invariant))
            .Append(" p99Ms=").Append(Percentile(0.99).ToString("F2", invariant))
            .Append(" maxMs=").Append((frames.Count == 0 ? 0d : frames[^1] * 1000d).ToString("F2", invariant))
            .Append(" fps=").Append((total > 0d ? frames.Count / total : 0d).ToString("F1", invariant));
        if (_minZoom <= _maxZoom)
            text.Append(" zoom=").Append(_minZoom.ToString("G4", invariant)).Append("..").Append(_maxZoom.ToString("G4", invariant));
        if (WindowNote.Length > 0) text.Append(' ').Append(WindowNote);
        text.Append('\n').Append(_profiler?.Summary(60) ?? "");
        lock (WorkerTotals)
        {
            foreach (var (name, worker) in WorkerTotals)
                text.Append("\nworker ").Append(name).Append(' ')
                    .Append((worker.Ticks * 1000d / Stopwatch.Frequency).ToString("0.0", invariant)).Append(" ms in ")
                    .Append(worker.Calls).Append(" calls, allocated ")
                    .Append((worker.Bytes / 1024d).ToString("0", invariant)).Append(" KB");
        }
        GD.Print(text.ToString());
    }

    private static bool Flag(string name) => Args.ContainsKey(name);

    private static string Text(string name, string fallback = "") =>
        Args.TryGetValue(name, out string? value) && value.Length > 0 ? value : fallback;

    private static int Int(string name, int fallback) =>
        int.TryParse(Text(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;

    private static double Number(string name, double fallback) =>
        double.TryParse(Text(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;

    /// <summary>"min:max" → both numbers; anything else → (0, 0), which leaves the sweep off.</summary>
    private static (double Min, double Max) Range(string name)
    {
        string[] parts = Text(name).Split(':');
        return parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double min)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double max)
            ? (min, max) : (0d, 0d);
    }

    /// <summary>"@path" reads the steps from a file, one a line; otherwise steps are separated by ';'.
    /// Each step is "frame:verb" or "frame:verb:arg".</summary>
    private static IReadOnlyList<ScriptStep> ParseScript(string text)
    {
        if (text.StartsWith('@')) text = FileAccess.GetFileAsString(text[1..]);
        var steps = new List<ScriptStep>();
        foreach (string line in text.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (line.StartsWith('#')) continue;
            string[] fields = line.Split(':', 3);
            if (fields.Length < 2 || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame))
            {
                GD.PushWarning("PERF script step ignored: " + line);
                continue;
            }
            steps.Add(new ScriptStep(frame, fields[1], fields.Length > 2 ? fields[2] : ""));
        }
        steps.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        return steps;
    }

    /// <summary>"frame:name,frame:name" → the scheduled actions.</summary>
    private static IReadOnlyList<(int Frame, string Name)> ParseActions(string text)
    {
        var actions = new List<(int Frame, string Name)>();
        foreach (string item in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] fields = item.Split(':', 2);
            if (fields.Length == 2 && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame))
                actions.Add((frame, fields[1]));
            else
                GD.PushWarning("PERF action ignored: " + item);
        }
        return actions;
    }
}
