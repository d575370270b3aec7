using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.Tests.Persistence;

namespace GarleZa.Tests.Net;

/// <summary>A world hosted on a loopback port and joined by address, as `--mp-host PORT` and `--mp-join ADDR` do.</summary>
[Collection("PartCatalog")]
public class SessionJobTests
{
    private static bool Lists(GameSession session, string name) => session.Players().Any(row => row.Name == name);

    [Fact]
    public void ClientJoinsByAddressAndBothSeeEachOtherInThePlayerList()
    {
        using var room = new LoopbackRoom();
        var bob = room.Join("Bob");
        room.StepUntil(() => Lists(room.Hostess.Session!, "Bob") && Lists(bob.Session!, "Hostess"),
            () => "players: " + string.Join(", ", bob.Session!.Players().Select(p => p.Name)) + " / "
                + string.Join(", ", room.Hostess.Session!.Players().Select(p => p.Name)));
        Assert.Equal(2, room.World.Host.ConnectedPeerCount);
        Assert.Contains(bob.Session!.Players(), row => row.IsSelf && row.Name == "Bob");
        // The server simulates every player's craft: the world it hands a joiner is a shared one.
        Assert.True(bob.Session.World.SharedWorld);
    }

    [Fact]
    public void ChatArrivesBothWaysAndALineInsideTheThrottleGapIsRefused()
    {
        using var room = new LoopbackRoom();
        var bob = room.Join("Bob");
        var host = room.Hostess.Session!;
        bob.Session!.SendChat("hello host");
        Assert.NotNull(bob.Session.SendChat("too soon")); // inside ChatThrottle.MinGapSeconds of the first
        host.SendChat("hello bob");
        room.StepUntil(() => bob.Session.Chat.Snapshot().Any(e => e.Text == "hello bob")
                && host.Chat.Snapshot().Any(e => e.Text == "hello host"),
            () => "host chat: " + string.Join(" | ", host.Chat.Snapshot().Select(e => e.Text)));
        room.StepFor(0.3);
        Assert.DoesNotContain(host.Chat.Snapshot(), e => e.Text == "too soon");
        Assert.DoesNotContain(bob.Session.Chat.Snapshot(), e => e.Text == "too soon");
        Assert.Contains(bob.Session.Chat.Snapshot(), e => e.Text == "hello host" && e.FromName == "Bob");
    }

    [Fact]
    public void VesselLaunchedByTheClientReplicatesToTheHost()
    {
        using var room = new LoopbackRoom();
        var bob = room.Join("Bob");
        bob.RequestLaunch(TestData.Rocket("Bob's lifter"), "earth", null!);
        room.StepUntil(() => bob.LastLaunchedVesselId is { } id && room.World.Session.World.ById(id) != null,
            () => $"launched {bob.LastLaunchedVesselId}, error {bob.LastLaunchError}");
        var craft = room.World.Session.World.ById(bob.LastLaunchedVesselId!)!;
        Assert.Equal(bob.PeerId, room.World.Host.LeaseOwner(craft.Id));
        Assert.NotNull(bob.Session!.World.ById(craft.Id));
    }

    /// <summary>The flight scene opens a save with <c>singleActivePlayer: false</c>: its focus stays on its own
    /// craft and never falls back onto one flown elsewhere (a copy another domain flies), as a session that is
    /// the world's single active player may.</summary>
    [Fact]
    public void AFlightLoadKeepsItsFocusOnItsOwnCraft()
    {
        using var data = new TestData();
        var save = TestData.Save(TestData.World(out var pad, out var orbiter), "Voyage");
        foreach (bool single in new[] { true, false })
        {
            var world = GameSession.LoadSavegame(save, default, "Pilot", singleActivePlayer: single).World;
            world.ById(orbiter.Id)!.Remote = true;
            world.RemoveVessel(world.ById(pad.Id)!);
            Assert.Equal(single, world.HasActiveVessel);
        }
    }

    /// <summary>The hosted world opens its diagnostics as its host attaches, and its ticks write the host's samples.</summary>
    [Fact]
    public void AHostedSessionOpensItsDiagnosticsAndATickWritesASample()
    {
        using var room = new LoopbackRoom();
        var diagnostics = room.World.Session.Diagnostics!;
        Assert.Same(diagnostics, room.World.Host.Diagnostics);
        int samples = diagnostics.Recent(true).Length;
        room.StepFor(NetDiagnostics.SampleSeconds + 0.2);
        Assert.Contains(diagnostics.Recent(true).Skip(samples), line => line.Contains(" host world "));
    }

    /// <summary>A world its host closed while a journey between stars ran opens again as the host screen opens it
    /// (LocalServer.Start: the save loaded, its content made active, HostedWorld.Open), on the host that holds the journey
    /// for its traveller.</summary>
    [Fact]
    public void AWorldSavedDuringAJourneyBetweenStarsReopensWithTheJourney()
    {
        using var room = new LoopbackRoom("Voyage");
        var bob = room.Join("Bob");
        bob.RequestLaunch(TestData.Rocket("Bob's lifter"), "earth", null!);
        room.StepUntil(() => bob.LastLaunchedVesselId is { } id && bob.Session!.World.ActiveVesselId == id,
            () => $"launched {bob.LastLaunchedVesselId}, error {bob.LastLaunchError}");
        var sol = GalacticCatalog.Default.TryById(bob.Session!.World.Galaxy.CurrentSystemId)!;
        var star = GalacticCatalog.Default.QueryCircle(sol.PositionLightYears, 12, 30).First(s => s.IsNavigable && s.Id != sol.Id);
        Assert.True(bob.Session.TrySetInterstellarTarget(star.Id, StarSystemContent.BuildCatalog(star).First().Id, double.NaN,
            out var rejection), rejection);
        room.StepUntil(() => room.World.Host.InJourney(bob.PeerId!), () => $"Bob is {bob.SyncState}");
        room.World.Close(100);

        var store = new SavegameStore(room.Data.Root);
        var save = store.Load("Voyage");
        WorldContent.EnsureActive(save);
        var log = new List<string>();
        var reopened = HostedWorld.Open(store, "Voyage", "Hostess", room.Data.Root, null!, false, log.Add, log.Add, save);
        Assert.Equal(1, reopened.Host.HeldJourneyCount);
        reopened.Close(200);
    }

    /// <summary>A world its host closed with no journey running reopens through HostedWorld.Open on the host its
    /// checkpoint restores: the spawn session, which only the checkpoint carries, is the closed host's own.</summary>
    [Fact]
    public void AHostedWorldReopensOnTheSessionItsCheckpointSaved()
    {
        using var room = new LoopbackRoom("Voyage");
        room.StepFor(0.2);
        var spawnSession = room.World.Session.World.SpawnIds!.Session;
        room.World.Close(100);

        var store = new SavegameStore(room.Data.Root);
        var save = store.Load("Voyage");
        Assert.NotNull(save.AuthorityRestart);
        WorldContent.EnsureActive(save);
        var log = new List<string>();
        var reopened = HostedWorld.Open(store, "Voyage", "Hostess", room.Data.Root, null!, false, log.Add, log.Add, save);
        Assert.Equal(spawnSession, reopened.Session.World.SpawnIds!.Session);
        reopened.Close(200);
    }

    /// <summary>The server's bug report for a player it no longer lists, such as one who has left, carries only the
    /// redacted log lines about them; the full log is the host's and co-hosts' alone.</summary>
    [Fact]
    public void ABugReportForAPlayerWhoHasLeftGetsTheRedactedLog()
    {
        using var room = new LoopbackRoom();
        room.StepFor(0.2);
        string report = room.World.Host.BugReportSnapshot("gone");
        Assert.Contains("--- server log (lines about you and server failures) ---", report);
        Assert.Contains("--- server log ---", room.World.Host.BugReportSnapshot("host"));
    }

    [Fact]
    public void ClientLeavesAndTheHostSeesItGo()
    {
        using var room = new LoopbackRoom();
        var bob = room.Join("Bob");
        room.StepUntil(() => Lists(room.Hostess.Session!, "Bob"), () => "Bob never listed");
        bob.Leave();
        room.StepUntil(() => !Lists(room.Hostess.Session!, "Bob") && room.World.Host.ConnectedPeerCount == 1,
            () => $"{room.World.Host.ConnectedPeerCount} peers still joined");
        Assert.Equal(SessionClient.Phase.Disconnected, bob.State);
    }
}
