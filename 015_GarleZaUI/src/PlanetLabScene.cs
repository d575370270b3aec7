/*
 * Hosts the planet lab as a Godot control and hands its lifecycle to a PlanetLabController. _Ready
 * records the screen and builds the controller before any frame runs. Per-frame work, scripted
 * drags, exit and layout refreshes are then forwarded to it.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Mods;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// The planet lab itself: a spinning planet graded by live sliders.
/// </summary>
public partial class PlanetLabScene : Control
{
    private PlanetLabController _controller;

    public override void _Ready()
    {
        FrontendHost.Current?.RecordScreen("labs");
        AppTheme.SetMenuContext(false);
        _controller = new PlanetLabController(this);
        _controller.Ready();
        if (PerfProbe.PlanetLabPerf)
        {
            AddChild(new PlanetLabPerfDriver(this));
        }
    }

    /// <summary>Instrumented runs only; see <see cref="PlanetLabPerfDriver"/>.</summary>
    internal void PerfDrag(Vector2 pixels)
    {
        _controller.PerfDrag(pixels);
    }

    public override void _Process(double delta)
    {
        _controller.Process(delta);
    }

    public override void _ExitTree()
    {
        // The null check covers an exit before _Ready has created the controller.
        _controller?.ExitTree();
    }

    public void RefreshResponsiveLayout()
    {
        _controller.RefreshResponsiveLayout();
    }
}
