using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.Tests.Persistence;

namespace GarleZa.Tests.Net;

/// <summary>
/// A world shared as `--mp-host PORT` shares it (LocalServer.Start: the save opened and a dedicated SessionHost
/// attached as HostedWorld.Open does, a WebSocketListener on a free loopback port, the host's own player on
/// the local link, HostedWorld.Tick every frame), and clients that join as the main menu does
/// (WebSocketLink.ConnectAsync to ws://address/, SessionClient.Connect, then pumping), all stepped
/// from the test thread, every wait bounded by <see cref="Patience"/>.
/// </summary>
public sealed class LoopbackRoom : IDisposable
{
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<SessionClient> _clients = [];
    public readonly List<string> HostLog = [];

    public TestData Data { get; } = new();
    public HostedWorld World { get; }
    public int Port { get; } = FreePort();

    public LoopbackRoom(string saveName = "shared")
    {
        // HostedWorld.Open's first step: the saved world opened as a server opens it.
        var store = new SavegameStore(Data.Root);
        store.Save(TestData.Save(TestData.World(out _, out _), saveName));
        var session = DedicatedWorld.Open(store, saveName, DedicatedWorld.StartMode.Existing, "Hostess", Note)!;
        var host = new SessionHost(session, "Hostess") { Log = Note, Dedicated = true };
        session.Log = Note;
        World = HostedWorld.Attach(session, host);
        var listener = new WebSocketListener(Port, localOnly: true);
        listener.Start();
        World.Host.AddListener(listener);
        World.Host.DirectPort = Port;
        // MainMenu.HostAndJoin: the host's own player joins through the world's local link.
        Hostess = Admit(new SessionClient(World.LocalLink, "Hostess") { Log = Note });
        World.LocalPlayer = Hostess;
    }

    public SessionClient Hostess { get; }

    private void Note(string line) { lock (HostLog) HostLog.Add(line); }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Joins by address as MainMenu.BeginJoin does and steps until the client is in.</summary>
    public SessionClient Join(string name)
    {
        var link = WebSocketLink.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/"), "host", TimeSpan.FromSeconds(5))
            .WaitAsync(Patience).GetAwaiter().GetResult();
        return Admit(new SessionClient(link, name) { Log = Note });
    }

    public SessionClient Admit(SessionClient client)
    {
        client.Connect();
        _clients.Add(client);
        StepUntil(() => client.State == SessionClient.Phase.Joined && client.Session != null,
            () => $"{client.PlayerName} is {client.State}: {client.JoinStatus}");
        return client;
    }

    /// <summary>One frame on every side: the host's world tick, each client's session tick (or pump while joining).</summary>
    public void Step()
    {
        World.Tick(1.0 / 30, _clock.Elapsed.TotalSeconds);
        foreach (var client in _clients)
            if (client.State != SessionClient.Phase.Disconnected)
            {
                if (client.Session != null) client.Session.Tick(1.0 / 30);
                else client.Pump();
            }
        Thread.Sleep(5);
    }

    public void StepUntil(Func<bool> done, Func<string> what)
    {
        var deadline = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(deadline.Elapsed < Patience, "Timed out: " + what() + "\n" + string.Join("\n", HostLog.TakeLast(20)));
            Step();
        }
    }

    public void StepFor(double seconds)
    {
        var until = Stopwatch.StartNew();
        while (until.Elapsed.TotalSeconds < seconds) Step();
    }

    public void Dispose()
    {
        foreach (var client in _clients)
            if (client.State != SessionClient.Phase.Disconnected) client.Leave();
        try { World.Close(_clock.Elapsed.TotalSeconds); }
        finally { Data.Dispose(); }
    }
}
