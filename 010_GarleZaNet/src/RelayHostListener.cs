using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>The host's view of a relayed room: one socket to the server carrying many guests.</summary>
/// <remarks>
/// The handshake payloads are the same JSON the direct path uses, so the session's existing
/// accept path serves both unchanged.  Everything about keeping the room when the relay's
/// connection blips lives here: reopening the connection invisibly is the whole game.
/// </remarks>
public sealed class RelayHostListener : IPeerListener
{
    /// <summary>How long one outage is bridged before the room is given up on.</summary>
    public const double ReconnectWindowSeconds = 120;

    /// <summary>The first and longest wait between reopen attempts.</summary>
    public const double FirstRetrySeconds = 1, MaxRetrySeconds = 10;

    /// <summary>
    /// How much a guest may offer while the relay is down, waiting to be sent.  Bounding it
    /// keeps a long outage from silently eating memory as rooms send word every 50 ms; a guest
    /// whose frames no longer fit is given up, and <i>named</i>.
    /// </summary>
    public const int MaxQueuedCharacters = 8 * 1024 * 1024;

    /// <summary>The relay's own largest message.</summary>
    public const int MaxFrameCharacters = 4 * 1024 * 1024;

    /// <summary>The send-coalescing window, published to the session through <see cref="IPeerLink.BatchSeconds"/>.</summary>
    public const double BatchSeconds = 0.05;

    /// <summary>
    /// The framing protocol both ends speak once this host's relay greeting is seen — the host
    /// learns its client's version from that greeting's own <c>v</c> field, so guest messages
    /// posted before it arrives are sent exactly as before.
    /// <see cref="BinaryFramingVersion"/> adds a binary frame from either end.
    /// </summary>
    public const int FramingVersion = 2;

    public const int BinaryFramingVersion = 3;

    /// <summary>Heartbeat and liveness limits applied to indefinite client sockets.</summary>
    public const double KeepAliveSeconds = 15, KeepAliveTimeoutSeconds = 15;

    /// <summary>Applies the heartbeat limits to a client socket's options.</summary>
    public static void ConfigureKeepAlive(ClientWebSocketOptions options)
    {
        options.KeepAliveInterval = TimeSpan.FromSeconds(KeepAliveSeconds);
        options.KeepAliveTimeout = TimeSpan.FromSeconds(KeepAliveTimeoutSeconds);
    }

    /// <summary>Where reconnect timing comes from; the host's stopwatch, swapped for a fake in tests.</summary>
    public Func<double>? RealTime { get; set; }

    /// <summary>Where the transport writes its diagnostics.</summary>
    public Action<string>? Log { get; set; }

    private IPeerLink _relay;
    private readonly Func<Task<IPeerLink>>? _reconnect;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly Dictionary<string, RelayPeerLink> _peers = new();
    private readonly ConcurrentQueue<IPeerLink> _accepted = new();
    private readonly Queue<(RelayPeerLink Peer, string Message)> _outbox = new();
    /// <summary>The host's one binary frame; grows on demand, like the link beneath it.</summary>
    private byte[] _binaryFrame = new byte[2048];
    /// <summary>Guest ids already kicked, bounded by <see cref="MaximumKickedStrangers"/>.</summary>
    private readonly System.Collections.Generic.HashSet<string> _kickedStrangers = new(StringComparer.Ordinal);
    internal const int MaximumKickedStrangers = 256;
    private double _downSince = double.NaN;
    private double _retrySeconds = FirstRetrySeconds;
    private long _outboxCharacters;
    private bool _framing, _binary, _closed;
    private Task<IPeerLink>? _attempt;
    private double _nextAttemptAt;

    /// <summary>
    /// The host behind the relay: every guest arrives as its own <see cref="IPeerLink"/>, in one
    /// <see cref="TryAccept"/> the session's invite loop already polls, while the guests' sends
    /// and clocks are refused locally (<see cref="Reconnecting"/> / <see cref="DownSeconds"/>)
    /// exactly as a blipping direct link reports them.  The first socket is handed over already
    /// open.
    /// </summary>
    public RelayHostListener(IPeerLink relayLink, Func<Task<IPeerLink>>? reconnect = null)
    {
        _relay = relayLink;
        _reconnect = reconnect;
        RealTime = () => _stopwatch.Elapsed.TotalSeconds;
    }

    /// <summary>Until when, in real time, one relay outage is bridged.</summary>
    public double ReconnectWindow { get; init; } = ReconnectWindowSeconds;

    // ---- IPeerListener -----------------------------------------------------------------------

    public bool IsOpen => !_closed;

    /// <summary>
    /// Half of int.MaxValue reads as full to any backlog check, yet leaves room for a caller to add
    /// another count without overflowing int.
    /// </summary>
    public int QueuedSendCharacters => _relay.IsOpen ? _relay.QueuedSendCharacters : int.MaxValue / 2;

    /// <summary>
    /// While the relay is down nothing drains, so the wait is reported as unbounded.
    /// </summary>
    public double QueuedSendSeconds => _relay.IsOpen ? _relay.QueuedSendSeconds : double.MaxValue;

    public bool Reconnecting => !_closed && !_relay.IsOpen;

    /// <summary>
    /// Zero until Maintain has recorded the loss, because _downSince stays NaN between the drop and
    /// the next TryAccept.
    /// </summary>
    public double DownSeconds => Reconnecting && !double.IsNaN(_downSince)
        ? RealTime!.Invoke() - _downSince
        : 0;

    /// <summary>Whether the relay's greeting agreed on the framed form.</summary>
    public bool Framing => _framing;

    /// <summary>One text that says, whenever anything is waiting, what and how much.</summary>
    public string DescribeBacklog() => _relay.IsOpen
        ? $"relay queue={_relay.QueuedSendCharacters / 1024}K/{_relay.QueuedSendSeconds * 1000:0}ms{(_framing ? " framed" : "")}"
        : $"relay down {DownSeconds:0}s, {_outbox.Count} frames ({_outboxCharacters / 1024}K) waiting";

    /// <remarks>The reopen work runs first, since it is also what notices the relay has answered.</remarks>
    public bool TryAccept(out IPeerLink? link)
    {
        // Drain also runs Maintain, so a socket reopened here is read in this same call.
        Drain();
        return _accepted.TryDequeue(out link);
    }

    // ---- Room management ---------------------------------------------------------------------

    /// <summary>
    /// One message out to one guest, framed for how the <i>relay</i> speaks.  Sent before the
    /// opening greeting has been seen it is a direct message in the old schema, which the relay
    /// forwards and a current client passes straight through: a pre-framing relay is never shown
    /// a frame it would glue together.  While the relay is down the message is written to a
    /// <i>bounded</i> outbox instead.
    /// </summary>
    private void Send(RelayPeerLink peer, string message)
    {
        if (_closed) return;
        // 64 characters are kept back for what Frame wraps around the message. A guest dropped
        // here has nothing queued for this message.
        if (message.Length > MaxFrameCharacters - 64)
        {
            // Over the relay's wire limit, so it would be discarded as too large - a permanently
            // wedged guest.  The peer is the one at fault and the only one involved; name it and
            // let the link layer evict it.
            DropGuest(peer, $"a {message.Length / 1024}K message is over the relay's limit");
        }
        else if (_relay.IsOpen)
        {
            _relay.Send(Frame(peer.PeerId, message));
        }
        else if (_outboxCharacters + message.Length <= MaxQueuedCharacters)
        {
            // The peer object, not its id: the id can be re-offered during the outage, and the
            // old connection's late join must then not be delivered to the new one.
            _outbox.Enqueue((peer, message));
            // Counted in characters, the same unit as MaxQueuedCharacters. It is reset only by a
            // successful flush, GiveUp or Close.
            _outboxCharacters += message.Length;
        }
        else
        {
            // Frames this guest already queued stay in the outbox, and the flush skips them
            // because the dropped link no longer reports open.
            DropGuest(peer, $"its frames do not fit the {MaxQueuedCharacters / (1024 * 1024)} MB kept while reconnecting");
        }
    }

    /// <summary>A guest that cannot be made to carry its session any more is closed and said about.</summary>
    private void DropGuest(RelayPeerLink peer, string why)
    {
        Log?.Invoke("MP relay: dropping guest " + peer.PeerId + ": " + why);
        // Dropped first, so this link refuses further sends even when another link now holds its
        // id.
        peer.Drop();
        // Only this link's own entry, and only if it is still in the peer list: the host's
        // projection may already have invited the same guest back on a fresh connection.
        if (_peers.TryGetValue(peer.PeerId, out var current) && ReferenceEquals(current, peer))
            _peers.Remove(peer.PeerId);
        // While the relay is down it is not told, but the guest is already closed locally.
        if (_relay.IsOpen)
            _relay.Send(new JsonObject { ["relay"] = "kick", ["id"] = peer.PeerId }.ToJsonString());
    }

    /// <summary>
    /// Asks the relay to drop a guest this host has no link for — one its server re-offered
    /// to a restarted host while the guest was still connected.  The guest rejoins on its own a
    /// moment later.  A message that does not even name a possible guest is ignored.
    /// </summary>
    private void KickStranger(string guestId)
    {
        // An empty id or one over 64 characters is taken as naming no guest. With the relay down a
        // kick could not be sent anyway.
        if (guestId.Length == 0 || guestId.Length > 64 || !_relay.IsOpen) return;
        // Bounded, and cleared whenever it reaches its cap: this keeps a long-running host from
        // growing the set forever across an opponent's restarts.  At the cap the only cost is a
        // rare repeated log line if a guest id ever recurred.
        if (_kickedStrangers.Count >= MaximumKickedStrangers)
            _kickedStrangers.Clear();
        // A repeated id is neither logged nor kicked again until the set is next cleared.
        if (!_kickedStrangers.Add(guestId))
            return;
        Log?.Invoke("MP relay: guest " + guestId + " is not known to this host (it restarted); asking it to rejoin");
        _relay.Send(new JsonObject { ["relay"] = "kick", ["id"] = guestId }.ToJsonString());
    }

    private string Frame(string peerId, string message)
        => _framing
            ? "@" + peerId + "\n" + message
            : new JsonObject { ["to"] = peerId, ["data"] = message }.ToJsonString();

    /// <summary>One binary frame to one guest: the guest id rides as an ASCII prefix.</summary>
    private void SendBinary(RelayPeerLink peer, ReadOnlySpan<byte> frame)
    {
        if (_closed) return;
        if (frame.Length > MaxFrameCharacters - 64)
        {
            DropGuest(peer, $"a {frame.Length / 1024}K message is over the relay's limit");
            return;
        }
        // The two extra bytes are '@' and '\n', and ASCII gives one byte per id character. Id "ab"
        // with a 10-byte frame needs 14.
        var needed = 2 + peer.PeerId.Length + frame.Length;
        // The buffer grows to at least double its size, so 2048 bytes needing 3000 becomes 4096
        // and small overruns do not reallocate every time.
        if (_binaryFrame.Length < needed)
            _binaryFrame = new byte[Math.Max(needed, _binaryFrame.Length * 2)];
        _binaryFrame[0] = (byte)'@';
        // Bytes written plus the '@' at index 0, which gives 3 for "ab".
        var idLength = 1 + Encoding.ASCII.GetBytes(peer.PeerId, _binaryFrame.AsSpan(1));
        // The newline lands at index 3 and idLength moves to 4, where the payload starts.
        _binaryFrame[idLength++] = (byte)'\n';
        frame.CopyTo(_binaryFrame.AsSpan(idLength));
        // Only the used slice goes out, because the buffer is reused by the next call.
        _relay.SendBytes(_binaryFrame.AsSpan(0, idLength + frame.Length));
    }

    private void Drain()
    {
        if (_closed)
            return;
        if (!_relay.IsOpen)
        {
            // Maintain may install a new link, hence the second check.
            Maintain();
            if (!_relay.IsOpen)
                return;
        }
        while (_relay.TryReceive(out var raw))
        {
            // This is a framed guest message in the form "@" + id + "\n" + payload.
            if (raw.Length > 0 && raw[0] == '@')
            {
                // A message from a guest, prefixed with its id.
                var newline = raw.IndexOf('\n');
                // At least one id character is required, so "@\n..." or a message with no newline
                // is discarded.
                if (newline > 1)
                {
                    var peerId = raw[1..newline];
                    if (_peers.TryGetValue(peerId, out var peer)) peer.Deliver(raw[(newline + 1)..]);
                    else KickStranger(peerId);
                }
                continue;
            }
            // Anything else is a JSON control message, and unparseable text is skipped.
            var msg = NetProtocol.Parse(raw);
            if (msg is null) continue;
            switch (NetProtocol.Str(msg, "relay"))
            {
                case "hello":
                    // The relay's greeting carries its framing version: every message this host
                    // sends from now on goes in the framed form a current relay both accepts and
                    // uses.  A relay that predates v=2 stays on the old schema for the whole session.
                    _framing = NetProtocol.Int(msg, "v", 0) >= FramingVersion;
                    // v=2 gives framing only, v=3 gives both, and a greeting without v gives
                    // neither.
                    _binary = NetProtocol.Int(msg, "v", 0) >= BinaryFramingVersion;
                    // The link carries the same answer to its own transmit path; the relay may be
                    // swapped out and come back an older server, so this is re-derived each time.
                    if (_relay is WebSocketLink relayLink) relayLink.AllowBinaryFrames = _binary;
                    break;
                case "join":
                    {
                        var id = NetProtocol.Str(msg, "id");
                        // A join that echoes a live entry is the relay confirming a re-offer this
                        // host already holds: assigning a second link would abandon the live one.
                        if (id.Length == 0 || _peers.ContainsKey(id)) break;
                        var peer = new RelayPeerLink(this, id, NetProtocol.Str(msg, "name"),
                            NetProtocol.OptStr(msg, "identity"));
                        // The link is registered before it is offered, so a message later in this
                        // same loop already reaches it.
                        _peers[id] = peer;
                        _accepted.Enqueue(peer);
                        break;
                    }
                case "msg":
                    {
                        var fromId = NetProtocol.Str(msg, "from");
                        // A known sender whose data is not a JSON value is skipped without a kick,
                        // because only unknown ids are kicked.
                        if (_peers.TryGetValue(fromId, out var fromPeer)
                            && msg["data"] is JsonValue data)
                            fromPeer.Deliver(data.GetValue<string>());
                        else if (!_peers.ContainsKey(fromId))
                            // The relay delivered a message from a guest this host has no link for:
                            // tell the relay that id is unknown and let the guest rejoin like a
                            // newly arrived player.
                            KickStranger(fromId);
                        break;
                    }
                case "leave":
                    // This removes whatever link holds the id, then stops it sending.
                    if (_peers.Remove(NetProtocol.Str(msg, "id"), out var left)) left.Drop();
                    break;
                case "too_large":
                    // The refusal names no guest, so nobody is dropped.
                    Log?.Invoke("MP relay: the relay refused a frame as too large");
                    break;
            }
        }
    }

    /// <summary>
    /// One step of keeping the room.  The first observed loss starts the window; until it
    /// closes, attempts are paced exponentially (the relay is restarting — hammering it helps
    /// nobody) and everything sent this way is held in a bounded buffer, not dropped.
    /// </summary>
    private void Maintain()
    {
        var now = RealTime!.Invoke();
        // NaN means no loss has been recorded yet, so this branch runs once per outage.
        if (double.IsNaN(_downSince))
        {
            _downSince = now;
            // The first reopen attempt goes out immediately.
            _nextAttemptAt = now;
            _retrySeconds = FirstRetrySeconds;
            var link = _relay as WebSocketLink;
            var reason = link?.EndedBecause ?? "no reason reported";
            var after = link is not null ? $" after {link.OpenSeconds / 60.0:0.#} min up" : "";
            Log?.Invoke($"MP relay: connection lost{after} ({reason}), {_peers.Count} guest(s) on it, reconnecting...");
        }
        // The window is measured from the first observed loss, not from the last attempt.
        if (_reconnect is null || now - _downSince > ReconnectWindow)
        {
            GiveUp(_reconnect is null ? "no way to reopen the room" : "could not reopen the room in time");
            return;
        }
        if (_attempt is null)
        {
            if (now < _nextAttemptAt) return;
            // Only one attempt is in flight at a time, and later calls poll it until it completes.
            _attempt = _reconnect();
            return;
        }
        if (!_attempt.IsCompleted) return;
        var done = _attempt;
        _attempt = null;
        // An attempt that completes with an already closed link counts as a failure.
        if (done.IsCompletedSuccessfully && done.Result.IsOpen)
        {
            _relay = done.Result;
            // Until the new hello arrives, the flushed outbox goes out in the old JSON schema,
            // which any relay accepts.
            _framing = false;       // the new greeting renegotiates both ways
            _binary = false;
            var waited = double.IsNaN(_downSince) ? 0 : now - _downSince;
            _downSince = double.NaN;
            var frames = _outbox.Count;
            while (_outbox.TryDequeue(out var entry))
                if (entry.Peer.IsOpen) _relay.Send(Frame(entry.Peer.PeerId, entry.Message));
            _outboxCharacters = 0;
            Log?.Invoke($"MP relay: reconnected after {waited:0.#}s, {frames} queued frames sent");
            return;
        }
        var why = done.Exception?.GetBaseException().Message ?? "socket closed at once";
        Log?.Invoke($"MP relay: reconnect failed: {why}; next try in {_retrySeconds:0}s");
        // Waits run 1, 2, 4 and 8 s, then 10 s each, capped by MaxRetrySeconds.
        _nextAttemptAt = now + _retrySeconds;
        _retrySeconds = Math.Min(_retrySeconds * 2, MaxRetrySeconds);
    }

    /// <summary>Closing the room, named: every guest's next send and clock tell its own player.</summary>
    private void GiveUp(string why)
    {
        if (_closed) return;
        // GiveUp runs once, guarded by _closed. The relay socket itself is left for Close.
        _closed = true;
        Log?.Invoke("MP relay: room closed: " + why);
        foreach (var peer in _peers.Values) peer.Drop();
        _peers.Clear();
        _outbox.Clear();
        _outboxCharacters = 0;
    }

    public void Close()
    {
        // Close is not guarded by _closed, so calling it after GiveUp still shuts the relay
        // socket.
        _closed = true;
        foreach (var peer in _peers.Values) peer.Drop();
        _peers.Clear();
        _outbox.Clear();
        _outboxCharacters = 0;
        _relay.Close();
    }

    /// <summary>Only the relay's own socket needs its shutdown flushed; guests' came and went with it.</summary>
    public void WaitUntilClosed(TimeSpan timeout) => _relay.WaitUntilClosed(timeout);

    /// <summary>One guest of the relay, closing through the room that owns it rather than one socket.</summary>
    private sealed class RelayPeerLink(RelayHostListener owner, string peerId, string name, string? identity)
        : IPeerLink
    {
        public readonly string PeerId = peerId;
        private readonly ConcurrentQueue<string> _inbox = new();
        /// <summary>
        /// The field is volatile so a Drop made on one thread is seen by a sender on another.
        /// </summary>
        private volatile bool _open = true;
        public string Label { get; } = $"relay:{peerId}:{name}";
        public string? VerifiedIdentity { get; } = identity;
        /// <summary>
        /// A guest counts as open only while the room is.
        /// </summary>
        public bool IsOpen => _open && owner.IsOpen;
        public double BatchSeconds => RelayHostListener.BatchSeconds;

        public Task<RtcPeerOptions> PrepareRtcAsync() => owner._relay.PrepareRtcAsync();

        /// <summary>Delegates to the relay link's own consent, so the session encodes once only when the one connection it feeds supports it.</summary>
        public bool CarriesBinary => owner._binary;

        public void Send(string message)
        {
            if (!IsOpen) return;
            // A message that is already latin-1 text goes binary, one byte per character, and
            // the relay forwards the bytes untouched.
            if (owner._binary && owner._relay.IsOpen && LinkBytes.Is(message))
            {
                // The buffer is sized for one byte per character. Rent may return a longer array,
                // so only count bytes are sent.
                var scratch = ArrayPool<byte>.Shared.Rent(message.Length);
                try
                {
                    var count = LinkBytes.CopyTo(message, scratch);
                    owner.SendBinary(this, scratch.AsSpan(0, count));
                }
                finally { ArrayPool<byte>.Shared.Return(scratch); }
                return;
            }
            owner.Send(this, message);
        }

        public void SendBytes(ReadOnlySpan<byte> frame)
        {
            // While the relay is down or binary was not agreed, the bytes become Latin-1 text, one
            // character per byte, so the text outbox and its character count still apply.
            if (!IsOpen) return;
            // Reconnect buffering keeps text, exactly as a blipping direct link does.
            if (!owner._binary || !owner._relay.IsOpen)
                owner.Send(this, Encoding.Latin1.GetString(frame));
            else
                owner.SendBinary(this, frame);
        }

        public bool TryReceive(out string message) => _inbox.TryDequeue(out message!);

        // The relay's counters belong to the connection it feeds: every guest shares it and
        // travels exactly as fast.
        public int QueuedSendCharacters => owner.QueuedSendCharacters;
        public double QueuedSendSeconds => owner.QueuedSendSeconds;

        /// <summary>Every guest shares the one relay socket's send queue.</summary>
        public bool SharesSendQueue => true;

        public void Deliver(string message) => _inbox.Enqueue(message);
        /// <summary>Stops speaking to this guest and forgets it, if it is still the room's entry.</summary>
        public void Close()
        {
            _open = false;
            // Unlike Drop, this also removes the room's entry, but only while that entry is still
            // this link.
            if (owner._peers.TryGetValue(PeerId, out var current) && ReferenceEquals(current, this))
                owner._peers.Remove(PeerId);
        }

        /// <summary>The host's end closed the guest; its messages must not linger for a dead wire.</summary>
        public void Drop() => _open = false;
    }
}

/// <summary>ICE configuration for the relayed transport, fetched from the matchmaker.</summary>
/// <remarks>
/// The TURN lease cannot be known until a room exists, so this is fetched just before each
/// direct handshake (asked through <see cref="IPeerLink.PrepareRtcAsync"/>) rather than frozen
/// into the listener up front.  Kept out of <see cref="RelayHostListener"/> so the room-keeping
/// tests never see real ICE configuration.
/// </remarks>
internal sealed class RelayIceConfiguration
{
    internal const string StunServer = "stun:stun.cloudflare.com:3478";
    private const double RetrySeconds = 60;

    /// <summary>
    /// Timestamp ticks are converted to seconds.
    /// </summary>
    internal static double Now() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    private readonly Func<Task<TurnLease>> _fetch;
    private readonly Func<double> _now;
    /// <summary>
    /// One caller runs at a time, so concurrent handshakes share one fetch instead of each starting
    /// its own.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    private TurnLease? _lease;
    private double _retryAt;

    internal RelayIceConfiguration(Func<Task<TurnLease>> fetch, Func<double>? now = null)
    {
        _fetch = fetch;
        _now = now ?? Now;
    }

    /// <summary>
    /// A lease that needs refreshing is kept rather than discarded while a fresh one is fetched,
    /// and a failed fetch is retried at most once a minute.  The TURN server is offered only
    /// while the lease has not expired.
    /// </summary>
    internal async Task<RtcPeerOptions> PrepareAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var now = _now();
            if (_lease is null || _lease.NeedsRefresh(now))
            {
                if (now >= _retryAt)
                {
                    // A null answer keeps the previous lease.
                    try { _lease = await _fetch().ConfigureAwait(false) ?? _lease; }
                    catch (Exception error) when (error is not OutOfMemoryException) { }
                    // The time is read again after the await, because the fetch may take a while.
                    now = _now();
                    // This is set after success as well as failure, so there is no second fetch
                    // within 60 s either way.
                    _retryAt = now + RetrySeconds;
                }
            }
            // An expired lease leaves only STUN offered.
            var usable = _lease is not null && !_lease.IsExpired(now);
            string[] urls = usable
                ? [StunServer, _lease!.CreatePeerOptions(false, now).IceServers[0]]
                : [StunServer];
            // While the lease is still fresh it is renewed while idle, so a relayed session that
            // sits for a long time between joins still offers a route the moment it is wanted.
            var renewIn = usable && !_lease!.NeedsRefresh(now)
                ? Math.Max(RetrySeconds, _lease.RefreshInSeconds(now))
                : double.PositiveInfinity;
            // RenewAfterSeconds is never below 60 s. It is infinite when no lease is usable or the
            // lease already needs refreshing.
            return new RtcPeerOptions { IceServers = urls, RenewAfterSeconds = renewIn };
        }
        finally { _gate.Release(); }
    }
}
