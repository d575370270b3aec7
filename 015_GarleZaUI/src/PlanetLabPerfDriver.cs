using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Instrumented runs only: scripts a steady drag of the lab's planet so its frame cost can be
/// measured.
/// </summary>
public partial class PlanetLabPerfDriver : Node
{
    private const float DragPixelsPerFrame = 6f;
    private const float PitchPixelsPerFrame = 1.5f;
    private const int FramesPerLeg = 150;

    private readonly PlanetLabScene _scene;
    private int _frame;

    public PlanetLabPerfDriver(PlanetLabScene scene)
    {
        _scene = scene;
        // Godot runs lower priorities first, so this driver processes after the other nodes each
        // frame.
        ProcessPriority = int.MaxValue;
    }

    /// <summary>
    /// Mostly horizontal, with a slower vertical drift; reverses direction each leg.
    /// </summary>
    public override void _Process(double delta)
    {
        PerfProbe.BeginFrame(delta);
        using (PerfProbe.Measure(nameof(PlanetLabPerfDriver)))
        {
            _frame++;
            // _frame is incremented first, so frames 1–149 drag positive, 150–299 drag negative,
            // then 300 flips back.
            var sign = (_frame / FramesPerLeg) % 2 == 0 ? 1f : -1f;
            // Both axes flip together: 6 px horizontal and 1.5 px vertical per frame.
            _scene.PerfDrag(new Vector2(DragPixelsPerFrame * sign, PitchPixelsPerFrame * sign));
        }
        PerfProbe.EndFrame(this);
    }
}
