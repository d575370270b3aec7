using System.Linq;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI;
using Godot;

namespace GarleZa.Dev;

/// <summary> Drives the crew-boarding overlay across every presentation that can
/// exercise one class: all mobile width classes, and desktop text scales. The
/// smoke owns real labels, position, and stable Godot button identities. </summary>
public partial class PassengerFeedbackSmoke : Node
{
    private AlertStack _stack;
    private MultiplayerPresenceOverlay _overlay;
    private WorldState _world;
    private string _spectating;
    private bool _stopped;

    public bool Prepare(bool mobile)
    {
        // Nothing is built unless running headless with RF_DATA_ROOT set, so a false return leaves
        // the node without children.
        if (DisplayServer.GetName() != "headless" || string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT"))) return false;
        AppTheme.SetMobileSimulation(mobile);
        _world = SavegameAdapter.FreshLaunchWorld(DefaultBlueprints.Starter(), "earth");
        // Marking the active vessel remote puts the player aboard another player's craft, which is
        // what raises the "mp-spectate" banner.
        _world.ActiveVessel.Remote = true;
        _spectating = null;
        _stopped = false;
        var camera = new Camera2D { Enabled = false };
        AddChild(camera);
        var layer = new CanvasLayer();
        AddChild(layer);
        _stack = new AlertStack();
        layer.AddChild(_stack);
        _overlay = new MultiplayerPresenceOverlay
        {
            World = _world,
            Camera = camera,
            Stack = _stack,
            HasMyCrewAboard = _ => true,
            PilotName = _ => "Alice",
            // A function, so a later change to the field reaches the next poll.
            SpectatingName = () => _spectating,
            StopSpectating = () => _stopped = true,
        };
        layer.AddChild(_overlay);
        return true;
    }

    /// <summary>
    /// Search the whole subtree by text, skipping buttons queued for deletion: a dismissed card
    /// stays in the tree until the frame ends and would otherwise be matched again.
    /// </summary>
    private Button Button(string label) => _stack?.FindChildren("*", "Button", true, false)
            .OfType<Button>()
            .FirstOrDefault(b => b.Text == label && !b.IsQueuedForDeletion());

    public bool Dismiss()
    {
        Button button = Button("CLOSE");
        // Fails when there is no CLOSE button or no "mp-spectate" alert to close.
        if (button == null || !_stack.Has("mp-spectate")) return false;
        Rect2 rect = button.GetGlobalRect();
        // A button that is off screen or has zero size could still take a direct call, but a real
        // tap could never reach it.
        if (!GetViewport().GetVisibleRect().Encloses(rect) || rect.Size.X <= 0 || rect.Size.Y <= 0) return false;
        // The tap point must land on an action chip of the stack, or the touch would go to
        // something else.
        if (!_stack.IsPointOverActionChip(rect.GetCenter())) return false;
        // The product card, not a shortcut through the overlay's private method
        // list: the touch reaches the control only if the drawn target owns it.
        Tap(button);
        // 120 steps of 1/60 s give the overlay two simulated seconds to act on the dismissal
        // before the check.
        for (int i = 0; i < 120; i++) _overlay._Process(1 / 60d);
        return !_stack.Has("mp-spectate");
    }

    public bool Reboard()
    {
        // Leave the craft for one poll and then board again. The dismissed banner must come back
        // on the second poll.
        _world.ActiveVessel.Remote = false;
        _overlay._Process(0);
        _world.ActiveVessel.Remote = true;
        _overlay._Process(0);
        return _stack.Has("mp-spectate");
    }

    public void Spectate()
    {
        _spectating = "Alice";
        // One poll is enough for the overlay to read the new name through its SpectatingName
        // function.
        _overlay._Process(0);
    }

    public bool StopSpectating()
    {
        Button button = Button("STOP");
        if (button == null) return false;
        Tap(button);
        // True only if the tap reached the overlay's StopSpectating callback.
        return _stopped;
    }

    private void Tap(Button button)
    {
        Viewport viewport = GetViewport();
        Vector2 point = button.GetGlobalRect().GetCenter();
        // Use the transport the product presentation selected, and push it
        // through the viewport so the events take the same path as real input
        // instead of calling the control directly.
        void Send(InputEvent input)
        {
            // The event is disposed once the viewport has taken it.
            using (input) viewport.PushInput(input, false);
        }
        if (AppTheme.IsMobile)
        {
            // A press and a release at the same point form a single tap.
            Send(new InputEventScreenTouch { Index = 2, Position = point, Pressed = true });
            Send(new InputEventScreenTouch { Index = 2, Position = point, Pressed = false });
        }
        else
        {
            // Synthetic mouse events have no source device at all; adding one
            // compatibility flag would make this smoke prove unreal input.
            Send(new InputEventMouseMotion { Position = point });
            Send(new InputEventMouseButton { Position = point, ButtonIndex = MouseButton.Left, Pressed = true });
            Send(new InputEventMouseButton { Position = point, ButtonIndex = MouseButton.Left, Pressed = false });
        }
    }

    public void Clear()
    {
        // QueueFree defers the frees to the end of the frame, so the Button lookup filters these
        // out until then.
        foreach (Node child in GetChildren()) child.QueueFree();
    }

    /// <summary> End-to-end: deploy a deployable on a remote crew member's wire
    /// motion, and both sinks go quiet together the moment its path empties —
    /// before the deployable has finished moving, which is the whole point of
    /// reading `persistent` off the manifest rather than off retarding. </summary>
    public bool AudioStops()
    {
        // Needs a world from Prepare.
        if (_world == null) return false;
        GridBlueprint blueprint = new()
        {
            Parts = new[] { new GridPart { InstanceId = "leg", CatalogId = "landing_leg", WidthMetres = 0.4, HeightMetres = 0.4 } },
        };
        Vessel pilot = new("pilot", _world.SolarSystem.Earth, new VesselState(), blueprint);
        Vessel passenger = new("passenger", pilot.PrimaryBody, new VesselState(), blueprint) { Remote = true };
        ActuatorAudio actuator = ActuatorAudio.Instance;
        RcsAudio rcs = RcsAudio.Instance;
        DrillAudio drill = DrillAudio.Instance;
        // Single() throws unless each audio singleton owns exactly one player.
        AudioStreamPlayer actuatorPlayer = actuator.GetChildren().OfType<AudioStreamPlayer>().Single();
        AudioStreamPlayer rcsPlayer = rcs.GetChildren().OfType<AudioStreamPlayer>().Single();
        AudioStreamPlayer drillPlayer = drill.GetChildren().OfType<AudioStreamPlayer>().Single();

        // A path walks the whole remote visual branch: wire keyframes in, the
        // resolver's image out, then the same per-frame derivation FlightScene runs.
        void Drive()
        {
            VesselWire.ApplyMotion(passenger, VesselWire.EncodeMotion(pilot, 1), _world.SolarSystem);
            actuator.Update(DeployableTweenResolver.HasMotionPending(passenger) ? 1 : 0, false, 0.1);
            rcs.Update(passenger.State.RcsNozzleIntensity["rcs"][0], 0);
            drill.Update(passenger.State.DiggingDrillIds.Count > 0 ? 1 : 0);
        }

        pilot.State.DeployedDeployableIds.Add("leg");
        // Only the manifest (which arrives first) knows the leg never retracts;
        // without this the tween's flags say "will retract" and no hum rises.
        pilot.State.DeployableFraction["leg"] = 0.5;
        pilot.State.RcsEnabled = true;
        pilot.State.RcsNozzleIntensity["rcs"] = [1.0];
        pilot.State.DiggingDrillIds.Add("drill");
        Drive();
        // At -79 dB or lower a sink counts as silent. All three must be audible before the clear,
        // or the drop that follows proves nothing.
        if (!actuatorPlayer.Playing || rcsPlayer.VolumeDb <= -79f || drillPlayer.VolumeDb <= -79f) return false;

        pilot.State.DeployedDeployableIds.Clear();
        pilot.State.DeployableFraction.Clear();
        pilot.State.RcsEnabled = false;
        pilot.State.DiggingDrillIds.Clear();
        // The very next frame: the tween is still mid-deploy, so had we kept the
        // lingering-tween arming the actuator would play to the end of its bell.
        Drive();
        // The same single frame after the clear must silence all three sinks.
        return !actuatorPlayer.Playing && rcsPlayer.VolumeDb <= -79f && drillPlayer.VolumeDb <= -79f;
    }
}
