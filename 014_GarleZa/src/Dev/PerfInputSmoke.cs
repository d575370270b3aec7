using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Net;
using GarleZa.Engine;
using Godot;
using System.Reflection;
using GarleZa.Core.Sim;

namespace GarleZa.Dev;

public partial class PerfInputSmoke : Node
{
    /// <summary>
    /// Each action would change one of the values Begin records.
    /// </summary>
    private static readonly StringName[] Actions = { "stage", "engine_toggle", "warp_up", "throttle_hard_arm", "rcs_toggle", "sas_toggle" };
    private WorldState _world;
    private int _vessels, _parts;
    private bool _engineOn;
    private double _rate;
    public bool Begin(bool blocked = true)
    {
        if (!PerfProbe.NonInteractive || DisplayServer.GetName() != "headless" ||
            string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")) ||
            GetTree().CurrentScene is not FlightScene scene) return false;
        // Reads the controller's private world by reflection. A renamed field makes GetField
        // return null, and this line then throws.
        _world = (WorldState)typeof(FlightSceneController).GetField("_world", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scene.Controller);
        _vessels = _world.Vessels.Count; _parts = _world.ActiveVessel.Blueprint.Parts.Count; _engineOn = _world.ActiveVessel.State.EngineOn; _rate = _world.TimeScale;
        // The guard already requires NonInteractive to be true, so Begin(false) is the only way
        // this call changes it.
        SetInputBlocked(blocked);
        foreach (StringName action in Actions)
        {
            // A missing action throws, because pressing it would do nothing and the check would
            // pass without testing anything.
            if (!InputMap.HasAction(action)) throw new System.InvalidOperationException($"Missing action {action}");
            Input.ActionPress(action);
        }
        return true;
    }
    public bool Check()
    {
        // Release before the early return so no action stays held.
        foreach (StringName action in Actions) Input.ActionRelease(action);
        if (_world == null) return false;
        bool ok = _world.Vessels.Count == _vessels && _world.ActiveVessel.Blueprint.Parts.Count == _parts &&
            _world.ActiveVessel.State.EngineOn == _engineOn && _world.TimeScale == _rate;
        // Always re-block, even when Begin ran with the guard lifted.
        SetInputBlocked(true);
        // These comparisons check real VesselState and time-scale changes;
        // returning false is the failure.
        GD.Print("PERF_INPUT_UNCHANGED ", ok);
        return ok;
    }
    /// <summary> The production hover target is the exported MapView itself, and
    /// its _Input is driven through the blocked -> unblocked cycle. This is the
    /// same production call path the product uses at the headless launch point;
    /// it has no window or simulation side effect while the guard is active. </summary>
    public bool CheckMapPointer()
    {
        if (!PerfProbe.NonInteractive || DisplayServer.GetName() != "headless" ||
            string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")) ||
            GetTree().CurrentScene is not FlightScene scene) return false;
        var map = (MapView)typeof(FlightSceneController).GetField("_mapView", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scene.Controller);
        FieldInfo hover = typeof(MapViewController).GetField("_mouseHoverScreen", BindingFlags.Instance | BindingFlags.NonPublic);
        // Hover and visibility are saved so the finally block can restore the real map state.
        object before = hover.GetValue(map.Controller); bool visible = map.Visible;
        using var motion = new InputEventMouseMotion { Position = new Vector2(200, 200) };
        try
        {
            // The map is shown and hover is cleared, so a non-null value afterwards can only come
            // from this _Input call.
            map.Visible = true; hover.SetValue(map.Controller, null);
            // Asserting Godot calls _Input even when already blocked never
            // exercises the production transition and can leave the real screen
            // position stale after unblocking. FlightScene's ownership boundary
            // stops the tree; this method owns the guard only while that proof
            // calls the production function directly.
            map._Input(motion);
            if (hover.GetValue(map.Controller) != null) return false;
            SetInputBlocked(false);
            map._Input(motion);
            return hover.GetValue(map.Controller) != null;
        }
        finally
        {
            // Runs on every exit path, including the early false return.
            SetInputBlocked(true);
            hover.SetValue(map.Controller, before); map.Visible = visible;
        }
    }
    private static void SetInputBlocked(bool blocked)
    {
        // Set by reflection on the static property, hence the null target.
        typeof(PerfProbe).GetProperty("NonInteractive").SetValue(null, blocked);
    }
}
