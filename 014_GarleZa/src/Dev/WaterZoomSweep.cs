using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;

namespace GarleZa.Dev;

/// <summary>
/// Zoom/pan sweep, recording screenshots + water state per frame.
/// Built to reproduce user-reported images; kept as a regression/verification aid.
///
/// Camera path (use ONE of zoom modes or WheelEvery):
///  - From>0        : geometric ramp From→To over all Frames (frame f zoom=From·(To/From)^(f/Frames)).
///  - WheelEvery>0  : synthesize a real mouse wheel every WheelEvery frames (PanY>0 also pans:
///                    the user-style recording: sweep → wheel → sweep → wheel …).
///  - Neither       : no zoom change; only the PanY pan, if set.
/// </summary>
public partial class WaterZoomSweep : Node
{
    public double From = 0;
    public double To = 0;
    public int Frames = 60;
    public int WheelEvery = 0; // >0: synthesize a mouse wheel every N frames (each click = one real zoom step)
    public float PanY = 0;    // >0: circle-pan the free camera while zooming
    public string Directory = "";

    private int _frame = -1;
    private string _lastState = "";

    public override void _Process(double delta)
    {
        // Until a FlightScene is in the tree, nothing advances, so the sweep waits for flight to
        // load.
        var flight = FindFlight(GetTree().Root);
        if (flight == null)
            return;

        // Phase A: record frame _frame (it has now rendered at the prescribed zoom).
        if (_frame >= 0)
        {
            // Captures show the step taken on the previous _Process, once it has rendered; the
            // first call (_frame -1) only steps.
            Snapshot();
            var img = GetViewport().GetTexture().GetImage();
            img.SavePng($"{Directory}/frame_{_frame:D3}.png");
            GD.Print($"[sweep] frame={_frame} {_lastState}");
        }

        _frame++;

        // Phase B: step out for the next one.
        if (_frame > Frames)
        {
            GD.Print("[sweep] done");
            QueueFree();
            return;
        }
        if (PanY != 0)
            flight.Controller.DevFreeCamera(true, 0f, PanY);
        if (WheelEvery > 0)
        {
            // Frame 0 also fires, so the first wheel click comes before any capture.
            if (_frame % WheelEvery == 0)
            {
                // A real user wheel tick at the view centre: One click = one ladder step.
                // Runs for the whole sweep to reproduce the multi-click state too.
                var centre = GetViewport().GetVisibleRect().Size * 0.5f;
                // In wheel mode To only picks direction: 1 or more zooms in, below 1 zooms out.
                var wheel = To >= 1 ? MouseButton.WheelUp : MouseButton.WheelDown;
                // Press and release are both sent so input handling sees a complete click.
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = wheel, Pressed = true, Position = centre, GlobalPosition = centre });
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = wheel, Pressed = false, Position = centre, GlobalPosition = centre });
            }
        }
        else if (From > 0)
        {
            // Frames=0 holds zoom at From. Example: From=1, To=100, Frames=60, frame 30 gives
            // t=0.5, zoom=10.
            double t = Frames > 0 ? (double)_frame / Frames : 0;
            flight.Controller.DevSetEffectiveZoom(From * Math.Pow(To / From, t));
        }
    }

    private void Snapshot()
    {
        var visuals = new List<WaterPlanetVisual>();
        Collect(GetTree().Root, visuals);
        string s = "";
        foreach (var v in visuals)
            if (v.IsVisibleInTree())
                s += $"[{v.GetParent()?.GetParent()?.Name}: {v.DevState} " +
                     (v.GetParent() is PlanetVisual pv ? $"paints={pv.Controller.PaintCount} zoom={pv.CameraZoom:G5}" : "") + "] ";
        _lastState = s;
    }

    private static FlightScene FindFlight(Node node)
    {
        if (node is FlightScene flight)
            return flight;

        foreach (Node child in node.GetChildren())
        {
            FlightScene result = FindFlight(child);
            if (result != null)
                return result;
        }

        return null;
    }

    private static void Collect(Node node, List<WaterPlanetVisual> results)
    {
        if (node is WaterPlanetVisual wv) results.Add(wv);
        foreach (var c in node.GetChildren())
            Collect(c, results);
    }
}
