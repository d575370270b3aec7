// STAND-IN for the rendezvous relay (the service's "/v1/relay/rooms" namespace that the game's
// RelayClient and RelayHostListener talk to), which cannot be had here. It serves the same routes
// over HttpListener on 127.0.0.1: POST makes a room and answers its six-character code, and a
// WebSocket to /v1/relay/rooms/{code}?role=host|guest joins it. The host is greeted with the
// framing version it asked for (v, at most 3) and told of each guest's join and leave; guest
// messages reach it framed as "@id\n" + payload (or as {"relay":"msg"} before v=2), and its own
// "@id\n" frames, {"to","data"} messages and {"relay":"kick"} go to the guests. There are no TURN
// leases (the turn route answers 404), no request signatures are checked, and nothing survives a
// restart.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace GarleZa.Stubs;

public sealed class RelayServer : IDisposable
{
    const string RoomsPath = "/v1/relay/rooms";
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    const int MaxFrameBytes = 4 * 1024 * 1024;
    readonly HttpListener _listener = new();
    readonly ConcurrentDictionary<string, Room> _rooms = new();

    sealed class Peer(WebSocket socket, string id, string name, int version = 0)
    {
        public readonly WebSocket Socket = socket;
        public readonly string Id = id, Name = name;
        public readonly int Version = version;
        readonly SemaphoreSlim _send = new(1);

        public async Task SendAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type)
        {
            await _send.WaitAsync();
            try { if (Socket.State == WebSocketState.Open) await Socket.SendAsync(data, type, true, default); }
            catch (Exception) { }
            finally { _send.Release(); }
        }

        public Task SendText(string text) => SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);
    }

    sealed class Room
    {
        public readonly object Gate = new();
        public Peer? Host;
        public readonly Dictionary<string, Peer> Guests = new();
        public int Next;
    }

    public RelayServer(int port) => BaseUrl = $"http://127.0.0.1:{port}/";

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public void Dispose() { if (_listener.IsListening) _listener.Stop(); _listener.Close(); }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath.TrimEnd('/');
        try
        {
            if (request.HttpMethod == "POST" && path == RoomsPath)
            {
                string created;
                do created = string.Concat(Enumerable.Range(0, 6).Select(_ => Alphabet[Random.Shared.Next(Alphabet.Length)]));
                while (!_rooms.TryAdd(created, new Room()));
                Reply(context.Response, 200, new JsonObject { ["code"] = created });
                return;
            }
            string code = path.StartsWith(RoomsPath + "/", StringComparison.Ordinal) ? path[(RoomsPath.Length + 1)..] : "";
            if (!_rooms.TryGetValue(code, out var room) || !request.IsWebSocketRequest)
            {
                Reply(context.Response, 404, new JsonObject { ["error"] = "no such room" });
                return;
            }
            string role = request.QueryString["role"] ?? "", name = request.QueryString["name"] ?? "";
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            if (role == "host")
                await ServeHost(room, new Peer(socket, "host", name, int.TryParse(request.QueryString["v"], out int v) ? Math.Min(v, 3) : 0));
            else if (role == "guest")
                await ServeGuest(room, socket, name);
            else
                socket.Abort();
        }
        catch (Exception) { try { context.Response.Abort(); } catch (Exception) { } }
    }

    static void Reply(HttpListenerResponse response, int status, JsonObject body)
    {
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
        response.Close();
    }

    static string Join(Peer guest) => new JsonObject { ["relay"] = "join", ["id"] = guest.Id, ["name"] = guest.Name }.ToJsonString();

    /// <summary>A (re)opened host replaces the last one and is offered every guest still in the room.</summary>
    async Task ServeHost(Room room, Peer host)
    {
        Peer? old;
        List<Peer> guests;
        lock (room.Gate) { old = room.Host; room.Host = host; guests = room.Guests.Values.ToList(); }
        old?.Socket.Abort();
        var hello = new JsonObject { ["relay"] = "hello" };
        if (host.Version > 0) hello["v"] = host.Version;
        await host.SendText(hello.ToJsonString());
        foreach (var guest in guests) await host.SendText(Join(guest));
        while (await Receive(host.Socket) is { } message)
        {
            if (message.Data is null) { await host.SendText("{\"relay\":\"too_large\"}"); continue; }
            byte[] data = message.Data;
            if (data.Length > 0 && data[0] == '@')
            {
                int newline = Array.IndexOf(data, (byte)'\n');
                if (newline > 1 && Guest(room, Encoding.ASCII.GetString(data, 1, newline - 1)) is { } to)
                    await to.SendAsync(data.AsMemory(newline + 1), message.Type);
                continue;
            }
            if (message.Type != WebSocketMessageType.Text || JsonNode.Parse(Encoding.UTF8.GetString(data)) is not JsonObject o) continue;
            if (o["relay"]?.GetValue<string>() == "kick")
            {
                if (Guest(room, o["id"]?.GetValue<string>() ?? "") is { } kicked) kicked.Socket.Abort();
            }
            else if (Guest(room, o["to"]?.GetValue<string>() ?? "") is { } to && o["data"]?.GetValue<string>() is { } text)
                await to.SendText(text);
        }
        lock (room.Gate) if (room.Host == host) room.Host = null;
    }

    async Task ServeGuest(Room room, WebSocket socket, string name)
    {
        Peer guest;
        Peer? host;
        lock (room.Gate)
        {
            guest = new Peer(socket, "g" + ++room.Next, name);
            room.Guests[guest.Id] = guest;
            host = room.Host;
        }
        if (host is not null) await host.SendText(Join(guest));
        byte[] prefix = Encoding.ASCII.GetBytes("@" + guest.Id + "\n");
        while (await Receive(socket) is { } message)
        {
            lock (room.Gate) host = room.Host;
            if (message.Data is null) { await guest.SendText("{\"relay\":\"too_large\"}"); continue; }
            if (host is null) continue;
            bool binary = message.Type == WebSocketMessageType.Binary;
            // Binary payloads travel as one character per byte wherever they become text.
            string Text() => binary ? Encoding.Latin1.GetString(message.Data) : Encoding.UTF8.GetString(message.Data);
            if (host.Version >= 3 && binary)
                await host.SendAsync(prefix.Concat(message.Data).ToArray(), WebSocketMessageType.Binary);
            else if (host.Version >= 2)
                await host.SendText("@" + guest.Id + "\n" + Text());
            else
                await host.SendText(new JsonObject { ["relay"] = "msg", ["from"] = guest.Id, ["data"] = Text() }.ToJsonString());
        }
        lock (room.Gate) { room.Guests.Remove(guest.Id); host = room.Host; }
        if (host is not null) await host.SendText(new JsonObject { ["relay"] = "leave", ["id"] = guest.Id }.ToJsonString());
    }

    static Peer? Guest(Room room, string id) { lock (room.Gate) return room.Guests.GetValueOrDefault(id); }

    /// <summary>The next whole message, null Data when it was over the relay's limit, or null once the socket ends.</summary>
    static async Task<(byte[]? Data, WebSocketMessageType Type)?> Receive(WebSocket socket)
    {
        var buffer = new byte[16384];
        using var assembly = new MemoryStream();
        bool tooLarge = false;
        while (true)
        {
            WebSocketReceiveResult result;
            try { result = await socket.ReceiveAsync(buffer, default); }
            catch (Exception) { return null; }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default); } catch (Exception) { }
                return null;
            }
            tooLarge |= assembly.Length + result.Count > MaxFrameBytes;
            if (!tooLarge) assembly.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return (tooLarge ? null : assembly.ToArray(), result.MessageType);
        }
    }
}
