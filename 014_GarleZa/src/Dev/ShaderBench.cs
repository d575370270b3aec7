using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Godot;

namespace GarleZa.Dev;

/// <summary>
/// Shader cost comparison. Measures the GPU cost of EACH space shader under a representative FULLSCREEN
/// overdraw, one stack at a time, so every shader is compared at an identical coverage.
///
/// WHY FULLSCREEN OVERDRAW. Each stack is drawn as N stacked fullscreen quads. A shader that is cheap once
/// is still cheap at full coverage; one that is expensive per pixel now shows in frametime.
///
/// METHOD. Each shader runs its stack alone (all others hidden) so frametime is attributable. The wall-clock
/// delta BETWEEN consecutive `_Process` calls is the frame interval; V-sync and the FPS limiter are turned
/// off for the run. The reported cost is (stack avg frameMs − baseline avg frameMs) / overdraw = the added
/// GPU cost of ONE fullscreen coverage of that shader.
///
/// Run alone:
///   godot_res --scene scenes/MainMenu.tscn -- --shader-bench --shader-bench-quit
///   godot_res --scene scenes/MainMenu.tscn -- --shader-bench --shader-bench-frames 600 --shader-bench-overdraw 60 --shader-bench-size 2560x1440 --shader-bench-quit
/// </summary>
public partial class ShaderBench : Node
{
    private const string ShaderDir = "res://assets/shaders/";

    /// <summary>
    /// The shader inventory under test. Names are the resource basenames; a shader that fails to load is
    /// reported rather than crashing the run.
    /// </summary>
    private static readonly string[] ShaderNames =
    {
        "engine_plume",
        "engine_glow",
        "entry_fx_ribbon",
        "entry_fx_glow",
        "entry_fx_particle",
        "planet_terrain",
        "planet_water",
        "sun_corona",
        "explosion",
        "surface_plume",
        "surface_plume_fountain",
        "plume_splash",
        "menu_starfield",
        "glass_panel",
        "builder_grid"
    };

    /// <summary>Frames measured per stage (after warmup).</summary>
    private static int _measureFrames = 240;

    /// <summary>Warmup frames discarded per stage: show/hide of hundreds of quads and shader compilation
    /// for the freshly-visible materials.</summary>
    private static int _warmupFrames = 30;

    /// <summary>Window size for the run (also the reporting resolution).</summary>
    private static Vector2I _size = new Vector2I(1920, 1080);

    /// <summary>
    /// Stacked fullscreen quads per shader. Cost scales linearly with coverage, so the result is normalised
    /// to PER-COVERAGE and comparable across shaders regardless of the count chosen.
    /// </summary>
    private static int _overdraw = 40;

    private static bool _parsed;
    private static bool _active;
    private static bool _autoQuit;

    /// <summary>Whether the shader bench was requested on the command line.</summary>
    public static bool IsActive { get { ParseArgsOnce(); return _active; } }

    /// <summary>Plain quads at the same overdraw with no shader: the cost floor every stack is measured
    /// against.</summary>
    private Entry _baseline;

    private int _frameInStage;
    private readonly List<Entry> _entries = new();
    private int _index = -1;            // -1 = baseline stage, then one per shader
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private CanvasLayer _layer;
    private ColorRect _cover;
    private bool _done;
    private double _lastFrameStartMs;

    /// <summary>One shader under test: a stack of quads + its accumulated frame-interval samples.</summary>
    private sealed class Entry
    {
        public string Name = "";
        public List<ColorRect> Rects = new List<ColorRect>();
        public double FrameMsSum;
        public double FrameMsMax;
        public int Samples;
        /// <summary>False when the .gdshader failed to load; such a stage is skipped and left out of the
        /// results.</summary>
        public bool Loaded;

        /// <summary>
        /// A stage with no samples averages to 0 instead of dividing by zero.
        /// </summary>
        public double AvgMs => Samples > 0 ? FrameMsSum / Samples : 0;
    }

    private static void ParseArgsOnce()
    {
        // IsActive and _Ready both call this; the static flag makes the arguments parse only once
        // per process.
        if (_parsed) return;
        _parsed = true;
        string[] argv = OS.GetCmdlineUserArgs();
        for (int i = 0; i < argv.Length; i++)
        {
            switch (argv[i])
            {
                case "--shader-bench": _active = true; break;
                case "--shader-bench-frames":
                    // At least 30 measured frames per stage, so one slow frame cannot dominate the
                    // average.
                    if (int.TryParse(Next(ref argv, ref i), out int f)) _measureFrames = Math.Max(30, f);
                    break;
                case "--shader-bench-warmup":
                    // At least one warmup frame, so the interval that spans a stage switch never
                    // counts toward a stage.
                    if (int.TryParse(Next(ref argv, ref i), out int w)) _warmupFrames = Math.Max(1, w);
                    break;
                case "--shader-bench-size":
                    string sz = Next(ref argv, ref i);
                    if (sz != null)
                    {
                        // Accepts "2560x1440" or "2560X1440"; anything not exactly two integers
                        // keeps the previous size.
                        string[] ab = sz.Split('x', 'X');
                        if (ab.Length == 2 && int.TryParse(ab[0], out int sw) && int.TryParse(ab[1], out int sh))
                            _size = new Vector2I(sw, sh);
                    }
                    break;
                case "--shader-bench-overdraw":
                    if (int.TryParse(Next(ref argv, ref i), out int o)) _overdraw = Math.Max(1, o);
                    break;
                case "--shader-bench-quit": _autoQuit = true; break;
            }
        }
    }

    /// <summary>The argument after <paramref name="i"/>, or null if there is none. Never throws.</summary>
    private static string Next(ref string[] argv, ref int i) =>
        i + 1 < argv.Length ? argv[++i] : null;

    public override void _Ready()
    {
        ParseArgsOnce();
        // Without --shader-bench this node removes itself and leaves the scene untouched.
        if (!_active) { QueueFree(); return; }
        DisplayServer.WindowSetSize(_size);
        // Deferred so the quads are set up after the tree is fully constructed.
        CallDeferred(MethodName.Setup);
    }

    /// <summary>
    /// Builds the baseline stack and one stack per shader, all on one canvas layer under this node. The
    /// shader quads stay hidden until their stage runs.
    /// </summary>
    private void Setup()
    {
        // The current scene is not needed for the measurement: free it and detach it as current scene.
        Node mainMenu = GetTree().CurrentScene;
        // The bench may itself be the current scene; it must not free itself.
        if (mainMenu != null && mainMenu != this)
        {
            mainMenu.QueueFree();
            GetTree().CurrentScene = null;
        }

        // A saved V-sync or FPS-limiter setting must not change the measured frame interval.
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        // Fully qualified because Engine in this file also names another type, used in
        // SeedUniforms.
        Godot.Engine.MaxFps = 0;
        // Zero means no FPS limit, for both the runtime value and the project setting.
        ProjectSettings.SetSetting("application/run/max_fps", 0);
        // A high layer draws the stacks above any lower canvas layers.
        _layer = new CanvasLayer { Layer = 100 };
        AddChild(_layer);

        // An opaque black backdrop is added first so it draws beneath every stack and each stage
        // blends over the same pixels.
        _cover = MakeFullscreenRect(new Color(0, 0, 0, 1));
        _layer.AddChild(_cover);

        // Baseline stack: empty materials → identical overdraw, no shader. Net cost ≡ 0 by construction.
        _baseline = new Entry { Name = "baseline", Loaded = true };
        for (int i = 0; i < _overdraw; i++)
        {
            // Semi-transparent, so every baseline quad is blended.
            ColorRect r = MakeFullscreenRect(new Color(0.02f, 0.02f, 0.05f, 0.5f));
            _layer.AddChild(r);
            _baseline.Rects.Add(r);
        }

        foreach (string name in ShaderNames)
        {
            Shader shader = ResourceLoader.Load<Shader>(ShaderDir + name + ".gdshader");
            var e = new Entry { Name = name, Loaded = shader != null };
            if (shader == null) GD.Print("SHADERBENCH: failed to load " + name);
            var noise = MakeNoiseTexture(128);

            for (int i = 0; i < _overdraw; i++)
            {
                // White base so a shader's default hue is representative.
                ColorRect r = MakeFullscreenRect(new Color(1, 1, 1, 1));
                // Only the active stage's stack is drawn; others stay hidden so frame time belongs
                // to one shader.
                r.Visible = false;                 // stage-gated
                if (shader != null)
                {
                    var mat = new ShaderMaterial { Shader = shader };
                    SeedUniforms(mat, shader, name);
                    r.Material = mat;
                }
                _layer.AddChild(r);
                e.Rects.Add(r);
            }
            _entries.Add(e);
        }

        GD.Print($"SHADERBENCH: start size={_size.X}x{_size.Y} overdraw={_overdraw} warmup={_warmupFrames} measure={_measureFrames} shaders={_entries.Count}");
        StartStage();
    }

    private ColorRect MakeFullscreenRect(Color c)
    {
        var r = new ColorRect { Color = c };
        r.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        return r;
    }

    /// <summary>The stage currently on screen (baseline for -1, else the indexed shader).</summary>
    private Entry Current => _index < 0 ? _baseline : _entries[_index];

    /// <summary>Shows or hides every quad of one stack.</summary>
    private void SetStackVisible(Entry e, bool vis)
    {
        foreach (ColorRect r in e.Rects) r.Visible = vis;
    }

    private void StartStage()
    {
        _cover.Visible = true;
        // Exactly one stack is visible: the baseline while the index is -1, otherwise the indexed
        // shader.
        SetStackVisible(_baseline, _index < 0);
        for (int i = 0; i < _entries.Count; i++) SetStackVisible(_entries[i], i == _index);
        _frameInStage = 0;
    }

    private void AdvanceStage()
    {
        Entry done = Current;
        // Example: stack 12.0 ms, baseline 4.0 ms, overdraw 40 gives 0.2 ms per coverage. Clamped
        // at zero so jitter below the baseline never prints a negative cost; the baseline stage
        // itself always prints 0.
        double net = Math.Max(0, done.AvgMs - _baseline.AvgMs) / _overdraw;
        GD.Print($"SHADERBENCH: {done.Name,-16} frameAvg={done.AvgMs:0.000}ms net/quad={net:0.0000}ms n={done.Samples} loaded={done.Loaded}");
        _index++;
        // Unloaded shaders have no material, so their stages are skipped instead of timing plain
        // quads under a shader name.
        while (_index >= 0 && _index < _entries.Count && !_entries[_index].Loaded)
        {
            GD.Print($"SHADERBENCH: {_entries[_index].Name,-16} SKIPPED (not loaded)");
            _index++;
        }
        // Past the last entry, all stages are done and the table is printed.
        if (_index >= _entries.Count) Finish();
        else StartStage();
    }

    public override void _Process(double delta)
    {
        // Nothing is sampled when the bench is off or after the results are printed.
        if (!_active || _done) return;
        // Wall-clock frame interval between consecutive _Process calls: the rate the visible stack
        // sustains. The first frames of each stage are discarded as warmup.
        double now = _clock.Elapsed.TotalMilliseconds;
        // The first interval of the run is measured from clock start, and the first of each stage
        // spans the stack switch; both fall in warmup and are never sampled.
        double dt = now - _lastFrameStartMs;
        _lastFrameStartMs = now;

        _frameInStage++;
        // With warmup 30 and measure 240, frames 1 to 30 are dropped and frames 31 to 270 give
        // exactly 240 samples.
        if (_frameInStage <= _warmupFrames) return;                 // discard warmup

        Entry e = Current;
        e.FrameMsSum += dt;
        e.Samples++;
        if (dt > e.FrameMsMax) e.FrameMsMax = dt;

        if (_frameInStage >= _warmupFrames + _measureFrames) AdvanceStage();
    }

    private void Finish()
    {
        _done = true;
        double baseMs = _baseline.AvgMs;
        var sorted = new List<Entry>(_entries);
        // Every entry shares the same baseline and overdraw, so ordering by frame time gives the
        // same order as net cost.
        sorted.Sort((a, b) => b.AvgMs.CompareTo(a.AvgMs));   // expensive -> cheap

        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendLine("========== SHADERBENCH RESULTS ==========");
        sb.AppendLine($"resolution: {_size.X}x{_size.Y}   overdraw: {_overdraw}x fullscreen quads");
        sb.AppendLine($"baseline({_overdraw} plain quads): {baseMs:0.000} ms/frame");
        sb.AppendLine($"net/quad = (shader stack frametime - baseline frametime) / overdraw");
        sb.AppendLine($"        = added GPU cost of ONE fullscreen coverage of this shader");
        sb.AppendLine();
        sb.AppendLine($"{"shader",-18}{"frame(ms)",11}{"net/quad(ms)",14}{"relative",10}");
        sb.AppendLine(new string('-', 53));

        // The most expensive loaded shader sets the 1.0 mark for the relative column.
        double maxCost = 0;
        foreach (Entry e in sorted)
            if (e.Loaded) maxCost = Math.Max(maxCost, Math.Max(0, e.AvgMs - baseMs) / _overdraw);

        foreach (Entry e in sorted)
        {
            if (!e.Loaded) continue;
            double net = Math.Max(0, e.AvgMs - baseMs) / _overdraw;
            // If every net cost is zero, all rows show 0 rather than dividing by zero.
            double rel = maxCost > 0 ? net / maxCost : 0;
            // The bar is 20 characters at relative 1.0; 0.5 gives 10.
            string bar = new string('#', (int)Math.Round(rel * 20));
            sb.AppendLine($"{e.Name,-18}{e.AvgMs,11:0.00}{net,14:0.0000}{rel,8:0.00}  {bar}");
        }
        sb.AppendLine("=========================================");

        GD.Print(sb.ToString());
        // Without --shader-bench-quit the process keeps running after the results.
        if (_autoQuit) GetTree().Quit(0);
    }

    /// <summary>
    /// Seeds the sample inputs a shader needs so its full per-pixel path is exercised, mirroring a
    /// representative live state for each shader rather than relying on defaults alone.
    /// </summary>
    private void SeedUniforms(ShaderMaterial mat, Shader shader, string name)
    {
        void Set(string u, Variant v) => mat.SetShaderParameter(u, v);
        // Each call builds a new texture, identical to every other because of the fixed seed.
        var noise = MakeNoiseTexture(128);

        switch (name)
        {
            case "engine_plume":
                Set("perlin_tex", noise);
                Set("throttle", 1.0f);
                Set("intensity", 1.0f);
                Set("opacity", 0.8f);
                Set("exit_half_width", 0.58823526f);   // ≈ 10/17
                Set("plume_aspect", 8.0f);
                break;

            case "planet_terrain":
            case "planet_water":
                Set("water_map", noise);
                // Matches the 128x128 noise texture bound as water_map.
                Set("map_size", new Vector2I(128, 128));
                Set("distance_metres", 3200.0f);
                break;

            case "sun_corona":
                Set("sun_radius", 0.05f);
                Set("corona_size", 0.9f);
                Set("flare_detail", 4);
                Set("flare_intensity", 2.0f);
                break;

            case "entry_fx_ribbon":
                Set("noise_tex", noise);
                Set("entry_strength", 2800.0f);
                Set("fx_state", 1.0f);
                break;

            case "entry_fx_glow":
                Set("entry_strength", 2800.0f);
                Set("fx_state", 1.0f);
                break;

            case "entry_fx_particle":
                Set("noise_tex", noise);
                break;

            case "explosion":                // mid-life
                Set("perlin_tex", noise);
                Set("progress", 0.5f);
                Set("intensity", 2.0f);
                break;

            case "plume_splash":
                Set("perlin_tex", noise);
                Set("intensity", 1.5f);
                Set("surface_extent", 1.0f);
                break;

            case "surface_plume_fountain":
                Set("noise_tex", Engine.SurfacePlumeNoise.Texture);
                Set("frame", new Vector4(-3f, 1.6f, 3f, -0.2f));
                Set("shape", new Vector4(0.3f, 3.0f, 0.0f, 3.4f));
                Set("body", new Vector4(0f, -200f, 200f, 3f));
                break;

            case "surface_plume":
                Set("noise_tex", Engine.SurfacePlumeNoise.Texture);
                Set("frame", new Vector4(-2f, 1.2f, 2f, -0.3f));
                Set("shape", new Vector4(0.62f, 0.03f, 0.0f, 1.8f));
                Set("look", new Vector4(0.4f, 0.8f, 0.4f, 0.5f));
                Set("motion", new Vector4(0.6f, 0.4f, 0.0f, 0.2f));
                Set("body", new Vector4(0f, -5.5f, 5.5f, 3f));
                break;

            case "menu_starfield":
                Set("nebula_alpha", 1.0f);
                // Matches the window size set for the run.
                Set("viewport", new Vector2(_size.X, _size.Y));
                break;
        }
    }

    /// <summary>A deterministic NxN random-noise texture.</summary>
    private static ImageTexture MakeNoiseTexture(int n)
    {
        var img = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
        // Fixed seed: every call yields the same texture, so runs see identical shader inputs.
        uint seed = 12345;
        float Rand()
        {
            // 32-bit linear congruential step; the unsigned arithmetic wraps modulo 2^32.
            seed = seed * 1664525u + 1013904223u;
            // Uses the top 24 bits of the state, the better-mixed bits of this generator, divided
            // by 2^24 to give a value in [0, 1).
            return ((seed >> 8) & 0xFFFFFF) / 16777216f;
        }
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float r = Rand();
                img.SetPixel(x, y, new Color(r, Rand(), Rand(), 1f));
            }
        return ImageTexture.CreateFromImage(img);
    }
}
