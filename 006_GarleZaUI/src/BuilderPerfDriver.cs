using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>Editor-perf measurement driver: after a warmup, pans the builder camera back and forth while
/// PerfProbe measures each frame, optionally triggers a launch at a configured frame, and, when a shot
/// directory is set, steps through fixed camera positions saving a screenshot after each.</summary>
public partial class BuilderPerfDriver : Node
{
    private const int FrameWarmup = 10;
    // Pan speed in cells per frame and the length of each back-and-forth leg in frames.
    private const float PanCellsPerFrame = 6f;
    private const int PanFramesPerLeg = 90;
    private const int ShotStepFrames = 6;

    // Shot camera steps: pan delta in cells (x, y), then zoom (0 = as is).
    private static readonly (float X, float Y, float Zoom)[] ShotSteps =
    {
        (0f, 0f, 0f),
        (40f, 15f, 0f),
        (-25f, 30f, 0f),
        (300f, 0f, 0f),
        (0f, -400f, 0f),
        (-300f, 400f, 0f),
        (0f, 0f, 0.7f),
        (60f, 20f, 0f),
        (0f, 0f, 2.2f),
        (500f, -200f, 0f),
        (-500f, 200f, 0.3f),
    };

    private readonly BuilderScene _scene;
    private int _frame;
    private int _shot;

    public BuilderPerfDriver(BuilderScene scene)
    {
        _scene = scene;
        // The highest priority makes this node run after every other node's _Process in the frame.
        ProcessPriority = int.MaxValue;
    }

    public override void _Process(double delta)
    {
        PerfProbe.BeginFrame(delta);
        using (PerfProbe.Measure("BuilderPerfDriver"))
        {
            _frame++;
            // Launch is checked first, so on its frame it replaces that frame's warmup, shot or
            // pan action.
            if (PerfProbe.BuilderLaunchFrame > 0 && _frame == PerfProbe.BuilderLaunchFrame)
            {
                GD.Print($"PERF builder launch at={Time.GetTicksMsec()}ms");
                _scene.Controller.PerfLaunch();
            }
            else if (_frame == FrameWarmup)
            {
                // One settling frame-for-pan so sampling starts from a steady state.
                _scene.Controller.PerfFrameForPan(0.15f);
            }
            else if (PerfProbe.BuilderShotDir.Length > 0)
            {
                // While a shot directory is set, the pan loop below never runs.
                StepShots();
            }
            else if (_frame > FrameWarmup)
            {
                // The direction flips every 90 frames: rel 1–89 pans forward, rel 90–179 pans
                // back. Each frame moves by (6, 3) cells.
                float sign = ((_frame - FrameWarmup) / PanFramesPerLeg) % 2 == 0 ? 1f : -1f;
                _scene.Controller.PerfPan(new Vector2(sign * PanCellsPerFrame, sign * PanCellsPerFrame * 0.5f));
            }
        }
        PerfProbe.EndFrame(this);
    }

    private void StepShots()
    {
        int rel = _frame - FrameWarmup;
        // Shots start at rel 24, the first multiple of 6 from 20, which is frame 34.
        if (rel < 20 || rel % ShotStepFrames != 0)
        {
            return;
        }
        // Rel 24 gives step 1, rel 84 gives step 11, and rel 90 gives step 12, which quits.
        int step = rel / ShotStepFrames - 3;
        if (step >= ShotSteps.Length + 1)
        {
            GetTree().Quit();
            return;
        }
        if (step > 0)
        {
            // Step is 1-based, so step 1 applies ShotSteps[0], a zero move.
            var s = ShotSteps[step - 1];
            if (s.Zoom > 0f)
                _scene.Controller.PerfSetZoom(s.Zoom);
            _scene.Controller.PerfPan(new Vector2(s.X, s.Y));
        }
        // Not awaited. The two-frame save finishes before the next step, which comes 6 frames
        // later.
        SaveShotAfterDraw(step);
    }

    // Waits two post-draw frames so the viewport texture holds the updated view, then saves it as a PNG.
    private async System.Threading.Tasks.Task SaveShotAfterDraw(int index)
    {
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        GetViewport().GetTexture().GetImage().SavePng($"{PerfProbe.BuilderShotDir}/shot_{index:00}.png");
    }
}
