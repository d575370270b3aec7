/*
 * Smoke-tests builder camera framing by loading four column-shaped blueprints into the builder
 * scene, two through a scene change and two through direct adoption. After each frame is drawn it
 * records the canvas pan, zoom, free canvas rectangle and the craft's on-screen rectangle. Each
 * case passes only if every visible frame already shows the final pan and zoom, and keeps the
 * craft inside and centered in the free canvas. Callers start a run with Check, then poll Finished
 * and read Passed and ReportJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.UI;

namespace GarleZa.Dev;

public partial class BuilderFramingSmoke : Node
{
    private const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance
        | System.Reflection.BindingFlags.NonPublic;
    /// <summary>
    /// Number of post-draw samples each case waits for; screenshots are taken at the first and at
    /// this sample.
    /// </summary>
    private const int CaptureFrames = 12;
    private readonly JsonArray _results = new();
    private readonly List<Sample> _samples = [];
    private string? _targetName;
    private GridBlueprint? _target;
    /// <summary>
    /// Set by SampleChange and consumed once by _Process, so the blueprint change starts from a
    /// normal process frame.
    /// </summary>
    private Action? _pendingMutation;
    public bool Finished { get; private set; }
    public bool Passed { get; private set; }
    public string ReportJson() => _results.ToJsonString();
    public string CaptureDirectory { get; set; } = "";

    public override void _Ready()
        => ProcessPriority = int.MaxValue;

    public override void _Process(double delta)
    {
        // The field is cleared before invoking, so a mutation runs exactly once even if it queues
        // another.
        var mutation = _pendingMutation;
        _pendingMutation = null;
        mutation?.Invoke();
    }

    private static T Read<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, Private)!.GetValue(owner)!;

    /// <summary>
    /// Builds a one-cell-wide column of count parts spaced 4 cells apart, e.g. count 16 at y -150
    /// puts parts at -150, -146 … -90.
    /// </summary>
    private static GridBlueprint Craft(string name, int count, int x, int y)
        => new()
        {
            Name = name,
            Parts = Enumerable.Range(0, count).Select(i => new GridPart
            {
                InstanceId = "frame-part-" + i,
                CatalogId = "truss",
                GridX = x,
                GridY = y + i * 4,
                WidthMetres = 0.8,
                HeightMetres = 0.8,
            }).ToArray(),
        };

    private void Capture()
    {
        // Skips frames until the current builder scene has adopted the blueprint under test, so
        // frames drawn before the change are not sampled.
        if (_targetName is null || _target is null
            || GetTree().CurrentScene is not BuilderScene scene
            || scene.Controller.Blueprint.Name != _targetName)
            return;
        var controller = scene.Controller;
        var canvas = Read<GridCanvas>(controller, "_canvas");
        var state = canvas.Controller.ViewState;
        var free = controller.CanvasFreeGlobalRect;
        var first = _target.Parts[0];
        var a = canvas.Controller.DevCellToViewport(new(first.GridX, first.GridY));
        // The craft's far corner is 4 cells right of the first part and count×4 cells down, e.g.
        // 16 parts from y -150 reach y -86.
        var b = canvas.Controller.DevCellToViewport(new(
            first.GridX + 4, first.GridY + _target.Parts.Count * 4));
        // Abs normalises the rectangle if the viewport mapping flips an axis and gives a negative
        // size.
        var craft = new Rect2(a, b - a).Abs();
        // A frame counts as visible only if both canvas and scene are shown in the tree with
        // non-zero alpha.
        var visible = canvas.IsVisibleInTree()
            && canvas.Modulate.A > 0
            && scene.IsVisibleInTree()
            && scene.Modulate.A > 0;
        _samples.Add(new Sample(
            Godot.Engine.GetProcessFrames(), visible, state.Pan.X, state.Pan.Y,
            state.Zoom, free.Position.X, free.Position.Y,
            free.Size.X, free.Size.Y, craft.Position.X, craft.Position.Y,
            craft.Size.X, craft.Size.Y));
        if (CaptureDirectory.Length > 0
            && (_samples.Count == 1 || _samples.Count == CaptureFrames))
        {
            Directory.CreateDirectory(CaptureDirectory);
            using var image = GetViewport().GetTexture().GetImage();
            image.SavePng(Path.Combine(CaptureDirectory,
                $"{_targetName.Replace(' ', '-')}-{_samples.Count}.png"));
        }
    }

    private async Task SampleChange(string label, GridBlueprint craft, bool handoff)
    {
        _target = craft;
        _targetName = craft.Name;
        _samples.Clear();
        Exception? mutationError = null;
        // The change is deferred once more, to the idle point of that frame, where a scene change
        // or blueprint swap can run without interrupting processing.
        _pendingMutation = () => Callable.From(() =>
        {
            try
            {
                if (handoff)
                {
                    BuilderHandoff.PendingBlueprint = craft;
                    BuilderHandoff.PendingOpenedFromFlight = true;
                    BuilderHandoff.PendingProgression = null;
                    BuilderHandoff.PendingActiveMissionId = null;
                    // The static BuilderHandoff values are set first so that the new builder scene
                    // can pick up this blueprint when it loads.
                    var error = GetTree().ChangeSceneToFile("res://scenes/builder.tscn");
                    if (error != Error.Ok) throw new InvalidOperationException($"{error}");
                }
                else
                {
                    var scene = (BuilderScene)GetTree().CurrentScene;
                    // Calls the controller's private AdoptBlueprint on the live scene, passing the
                    // craft together with fixed null and true arguments.
                    typeof(BuilderController).GetMethod("AdoptBlueprint", Private)!.Invoke(
                        scene.Controller, [craft, null, true, null]);
                }
            }
            catch (Exception error) { mutationError = error; }
        }).CallDeferred();
        // Waits at most 180 frames, ending early once 12 samples exist or the mutation has failed.
        for (var frame = 0;
            frame < 180 && _samples.Count < CaptureFrames && mutationError is null;
            frame++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Clearing the name makes Capture stop sampling before the results are judged.
        _targetName = null;
        var error = mutationError?.ToString();
        if (error is null && _samples.Count < CaptureFrames)
            error = $"Only {_samples.Count} render samples; FramePostDraw is required.";
        var visible = _samples.Where(s => s.Visible).ToArray();
        // At least four visible frames are required, so a rocket that stays hidden for most
        // samples fails.
        if (error is null && visible.Length < 4)
            error = "The rocket did not become visible promptly.";
        if (error is null)
        {
            // Check every visible draw against the final frame, rather than
            // checking just the later settled state.
            var final = visible[^1];
            foreach (var sample in visible)
            {
                // Pan must match to within 0.0001 and zoom to within 0.000001.
                if (Math.Abs(sample.PanX - final.PanX) > 0.0001
                    || Math.Abs(sample.PanY - final.PanY) > 0.0001
                    || Math.Abs(sample.Zoom - final.Zoom) > 0.000001)
                {
                    error = "A visible render used a different pan/zoom "
                        + "from the final frame.";
                    break;
                }
                // The free rectangle is grown by 1 pixel on each side, which allows for rounding
                // at its edges.
                var free = new Rect2(
                    sample.FreeX, sample.FreeY, sample.FreeWidth, sample.FreeHeight)
                    .Grow(1);
                var part = new Rect2(
                    sample.CraftX, sample.CraftY, sample.CraftWidth, sample.CraftHeight);
                // The craft must lie inside that rectangle, and the two centers may be at most 2
                // pixels apart.
                if (!free.Encloses(part)
                    || free.GetCenter().DistanceTo(part.GetCenter()) > 2)
                {
                    error = "A visible render did not fit and center the "
                        + "rocket in its free canvas.";
                    break;
                }
            }
        }
        var passed = error is null;
        // A single failing case leaves Passed false for the whole run.
        Passed &= passed;
        var samples = new JsonArray();
        foreach (var sample in _samples) samples.Add(sample.ToJson());
        var result = new JsonObject
        {
            ["Case"] = label,
            ["Passed"] = passed,
            ["Error"] = error,
            ["Samples"] = samples,
        };
        _results.Add(result);
        GD.Print("BUILDER_FRAMING_CASE ", result.ToJsonString());
    }

    public async void Check(BuilderScene scene)
    {
        // Returns without doing anything while a run is still in progress and a case is being
        // sampled.
        if (!Finished && _targetName is not null) return;
        Finished = false;
        Passed = true;
        _results.Clear();
        try
        {
            // Refuses to run unless RF_DATA_ROOT is set to a non-empty value.
            if (OS.GetEnvironment("RF_DATA_ROOT").Length == 0)
                throw new InvalidOperationException(
                    "Use an isolated RF_DATA_ROOT scratch session.");
            if (scene != GetTree().CurrentScene)
                throw new InvalidOperationException("Pass the current builder scene.");
            // Sample once each frame has been drawn.
            RenderingServer.FramePostDraw += Capture;
            // The cases run one after another, and each one awaits its own sampling window.
            await SampleChange(
                "handoff-tall-offset", Craft("Framing tall handoff", 16, 73, -150),
                true);
            await SampleChange(
                "load-small-offset", Craft("Framing small load", 1, -120, 250), false);
            await SampleChange(
                "load-tall-offset", Craft("Framing tall load", 20, 300, 400), false);
            await SampleChange(
                "handoff-small-offset",
                Craft("Framing small handoff", 1, 33, -70), true);
        }
        catch (Exception error)
        {
            Passed = false;
            _results.Add(new JsonObject { ["Error"] = error.ToString() });
            GD.PushError("BUILDER_FRAMING_SMOKE " + error);
        }
        finally
        {
            // Always unsubscribes and clears the target, so Capture stops sampling once the run
            // ends.
            RenderingServer.FramePostDraw -= Capture;
            _targetName = null;
            _target = null;
            Finished = true;
            GD.Print("BUILDER_FRAMING_SMOKE_PASS ", Passed);
        }
    }

    /// <summary>
    /// One post-draw observation: the engine frame number, visibility, view state, free canvas
    /// rectangle and craft rectangle.
    /// </summary>
    private sealed record Sample(
        ulong Frame, bool Visible, double PanX, double PanY, float Zoom,
        float FreeX, float FreeY, float FreeWidth, float FreeHeight,
        float CraftX, float CraftY, float CraftWidth, float CraftHeight)
    {
        /// <summary>
        /// Each JSON key is the same as its property name, so reports can be matched to the
        /// recorded fields.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["Frame"] = Frame,
            ["Visible"] = Visible,
            ["PanX"] = PanX,
            ["PanY"] = PanY,
            ["Zoom"] = Zoom,
            ["FreeX"] = FreeX,
            ["FreeY"] = FreeY,
            ["FreeWidth"] = FreeWidth,
            ["FreeHeight"] = FreeHeight,
            ["CraftX"] = CraftX,
            ["CraftY"] = CraftY,
            ["CraftWidth"] = CraftWidth,
            ["CraftHeight"] = CraftHeight,
        };
    }
}
