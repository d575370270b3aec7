/*
 * Exposes small steps that let an outside driver work the vessel page in a headless flight scene.
 * Resume queues a save to load, FlightReady polls until the controller has a dev session, and
 * OpenVessels opens the page and times it. Check, Grow and Query act on the opened page; before
 * OpenVessels they do nothing, and Check reports "no page".
 */
using System.Diagnostics;
using Godot;
using GarleZa.Engine;
using GarleZa.UI;

namespace GarleZa.Dev;

/// <summary>
/// Opens the real vessel page in an actual headless scene: the whole path a
/// player takes, except drawing.
/// </summary>
public partial class VesselPageSmoke : Node
{
    private PauseOverlayController _page;

    private static bool Headless() =>
        DisplayServer.GetName() == "headless" &&
        !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT"));

    public bool Resume(string saveName)
    {
        if (!Headless()) return false;
        SaveHandoff.PendingSaveName = saveName;
        return true;
    }

    public bool FlightReady()
    {
        FlightScene scene = GetTree().CurrentScene as FlightScene;
        return scene != null && scene.Controller.DevSession != null;
    }

    /// <summary>
    /// Returns the milliseconds the opening call took, or -1 when the current scene is not a flight
    /// scene.
    /// </summary>
    public double OpenVessels()
    {
        FlightScene scene = GetTree().CurrentScene as FlightScene;
        if (scene == null) return -1;
        Stopwatch watch = Stopwatch.StartNew();
        _page = scene.Controller.DevOpenVessels();
        return watch.Elapsed.TotalMilliseconds;
    }

    public string Check() => _page?.DevVesselRowsCheck() ?? "no page";

    public void Grow() => _page?.DevVesselRowsGrow();

    public void Query(string query) => _page?.DevVesselQuery(query);
}
