using GarleZa.Net;
using GarleZa.Stubs;

namespace GarleZa.Tests.Net;

/// <summary>A room opened on the rendezvous relay (here its stand-in, on loopback) and joined by its code, as `--mp-host-room` and `--mp-join-room CODE` do.</summary>
[Collection("PartCatalog")]
public class RelayJobTests
{
    [Fact]
    public void GuestJoinsTheHostsRoomByCodeThroughTheRelay()
    {
        using var relayServer = new RelayServer(LoopbackRoom.FreePort());
        relayServer.Start();
        using var room = new LoopbackRoom();
        // MainMenu.BeginHostRoom: make a room, open its host end, and share the world through it.
        var relay = new RelayClient(relayServer.BaseUrl);
        string code = relay.CreateRoomAsync().WaitAsync(LoopbackRoom.Patience).GetAwaiter().GetResult();
        var hostEnd = relay.OpenHostAsync(code, "Hostess", TimeSpan.FromSeconds(10)).WaitAsync(LoopbackRoom.Patience).GetAwaiter().GetResult();
        room.World.Host.AddListener(new RelayHostListener(hostEnd,
            async () => await relay.OpenHostAsync(code, "Hostess", TimeSpan.FromSeconds(10))));
        room.World.Host.RoomCode = code;
        // MainMenu.BeginJoinRoom: open the guest end by the code and join through it.
        var guestEnd = new RelayClient(relayServer.BaseUrl).OpenGuestAsync(code, "Carol", TimeSpan.FromSeconds(5))
            .WaitAsync(LoopbackRoom.Patience).GetAwaiter().GetResult();
        var carol = room.Admit(new SessionClient(guestEnd, "Carol") { RoomCode = code });
        room.StepUntil(() => carol.Session!.Players().Any(p => p.Name == "Hostess")
                && room.Hostess.Session!.Players().Any(p => p.Name == "Carol"),
            () => "Carol sees " + string.Join(", ", carol.Session!.Players().Select(p => p.Name)));
        Assert.True(room.World.Host.RoomOpen);
    }
}
