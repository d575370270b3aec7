using System;
using System.Diagnostics;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// <summary>
/// Owns the host's world for a multiplayer session and steps it every frame, with frame times
/// capped so one slow frame cannot hand the simulation a single giant step.
/// <para>
/// Players join through a direct port, a relay room, or both. Closing ends the session and frees
/// the port.
/// </para></summary>
public partial class LocalServer : Node
{
    /// <summary>
    /// A long frame — a hitch, a debugger pause, a window drag — would otherwise be one enormous
    /// simulation step.
    /// </summary>
    private const double MaxFrameDelta = 1.0 / 15.0;

    /// <summary>
    /// A monotonic clock started when the class loads. Now is seconds since then and is the time
    /// passed to the world.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static HostedWorld World { get; private set; }
    public static SessionHost Host => World?.Host;

    /// <summary>Set when a named port could not be opened while a room is open too; the error is kept rather than raised.</summary>
    public static string PortError { get; private set; }

    private static double Now => Clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Always keeps the hosted world stepping and saving while the scene tree is paused.
    /// </summary>
    public override void _Ready() => ProcessMode = ProcessModeEnum.Always;

    /// <summary>
    /// Opens a save to shared play: on the direct port when there is one, and in a relay room when a
    /// relay listener is given. The host's own link is returned. A port that cannot be opened is
    /// reported rather than raised when the room still works; with no room it is raised.
    /// </summary>
    public static IPeerLink Start(
        string saveName, int? directPort, IPeerListener relay, string roomCode, SharedWorldRules rules, bool everyoneCoHost)
    {
        // Any earlier session is closed first so its port is free before a new listener binds.
        Stop();

        var store = new SavegameStore();
        var save = store.Load(saveName);
        WorldContent.EnsureActive(save);
        var world = HostedWorld.Open(store, saveName, Bootstrap.PlayerName, AppPaths.Root, rules, everyoneCoHost,
            line => GD.Print("MP server: " + line), line => GD.PushWarning("MP server: " + line), save);
        world.Host.IdentityId = MultiplayerRelay.IdentityIdOrNull();
        world.Host.RoomCode = roomCode;
        // Cleared on every start so an old port failure is not reported for a new session.
        PortError = null;

        if (directPort != null)
        {
            try
            {
                // The listener is registered only after Start succeeds, so a failed bind adds
                // nothing to the host.
                var listener = new WebSocketListener(directPort.Value);
                listener.Start();
                world.Host.AddListener(listener);
                world.Host.DirectPort = directPort.Value;
                GD.Print($"MP host: sharing '{saveName}' on port {directPort.Value}");
            }
            catch (Exception ex)
            {
                GD.PrintErr($"MP server: could not open port {directPort.Value}: {ex.Message}");
                PortError = Loc.F("Port {0} could not be opened ({1}). Friends can still join with the room code.", directPort.Value, ex.Message);

                // Without a relay nobody could join. World is not yet assigned, so Stop could not
                // close it; the world is closed here before throwing.
                if (relay == null)
                {
                    world.Close(Time.GetTicksMsec() / 1000.0);
                    throw new InvalidOperationException(
                        Loc.F("Port {0} could not be opened: {1}. Try another port, or host with a room code.", directPort.Value, ex.Message));
                }
            }
        }
        if (relay != null)
        {
            world.Host.AddListener(relay);
            GD.Print("MP host: sharing '" + saveName + "' in room " + roomCode);
        }

        string hostName = Bootstrap.PlayerName;
        // Makes a new room with a new code. The listener's reconnect callback reopens the same
        // code with a 10 s timeout. hostName is captured once, so a later rename does not affect
        // it.
        world.ReopenRoom = new RelayRoomReopener(async () =>
        {
            var client = await MultiplayerRelay.CreateAsync();
            string code = await client.CreateRoomAsync();
            var link = await client.OpenHostAsync(code, hostName, TimeSpan.FromSeconds(10));
            var listener = new RelayHostListener(link, async () => await client.OpenHostAsync(code, hostName, TimeSpan.FromSeconds(10)))
            { Log = GD.Print };
            return (code, listener);
        }, () => Now) { Log = line => GD.Print(line) };

        // Assigned only once every listener is in place. A throw above leaves World null because
        // Stop already cleared it.
        World = world;
        return world.LocalLink;
    }

    /// <summary>Ends hosting and frees the port. Idempotent.</summary>
    public static void Stop()
    {
        // World is cleared before Close, so a throw or a re-entrant call cannot reach the closing
        // world again.
        var world = World;
        World = null;
        if (world == null)
            return;
        try { world.Close(Now); }
        catch (Exception ex) { GD.PrintErr($"MP server: closing failed: {ex}"); }
        GD.Print("MP server: closed");
    }

    public override void _Process(double delta)
    {
        var world = World;
        if (world == null)
            return;
        if (world.LocalPlayerLeftAt(Now))
        {
            Stop();
            return;
        }
        // A 0.5 s hitch becomes one step of 1/15 ≈ 0.067 s. The simulation falls behind real time
        // rather than jumping, while Now still reports real time.
        world.Tick(Math.Min(delta, MaxFrameDelta), Now);
    }

    public override void _Notification(int what)
    {
        // Closing the window and deleting the node both end hosting so the port is freed.
        if (what == (int)NotificationWMCloseRequest || what == (int)NotificationPredelete)
        {
            Stop();
            return;
        }
        // Autosaves when the app is paused, unless the world has already closed.
        if (what == (int)NotificationApplicationPaused && World is { Closed: false } world)
            world.Session.Autosave(true, Now);
    }
}
