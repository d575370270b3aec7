/*
 * Wraps a native WebRTC peer connection into a packet peer with one data channel per packet lane,
 * held in _channels. Signaling leaves through native callbacks that queue descriptions and
 * candidates for TryTakeSignal, and enters through StartOffer and ApplySignal. The callbacks find
 * this instance through a GCHandle passed as their user pointer. They copy incoming messages into
 * per-lane inboxes drained by TryReceive, and update the native state, the open-channel bits and
 * the counters with interlocked or volatile writes. The first failure is kept as a reason string,
 * which turns State to Failed and makes ApplySignal and TryReceive return false; _lifetime
 * serializes negotiation, queries and Dispose, and _signalGate guards the outbound signal queue.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace GarleZa.Net.Transport;

/// <summary>libdatachannel transport for WebRTC native targets.</summary>
public sealed partial class RtcPacketPeer : IRtcPacketPeer, IContinuationAwarePacketPeer
{
    /// <summary>
    /// LaneCount sizes the channel and inbox arrays and the open-channel bitmask; MaxSignals caps
    /// both the outbound signal queue and the candidates buffered before a remote description.
    /// </summary>
    private const int LaneCount = 3, MaxSignals = 96;
    private const int MaxDescriptionCharacters = 64 * 1024;
    private const int MaxCandidateCharacters = 4 * 1024;
    private readonly object _lifetime = new(), _signalGate = new();
    private readonly Queue<RtcSignal> _signals = new();
    /// <summary>
    /// Remote candidates that arrive before any remote description are held here in arrival order
    /// and applied once it is set.
    /// </summary>
    private readonly List<RtcSignal> _earlyCandidates = new();
    private readonly int[] _channels;
    private readonly PacketQueue[] _inboxes;
    private readonly RtcPeerOptions _options;
    /// <summary>
    /// Its pointer is what every native callback receives; FromPointer turns it back into this
    /// instance, so it must stay allocated while native objects can still call back.
    /// </summary>
    private GCHandle _self;
    private int _peer, _disposed;
    /// <summary>
    /// _nativeState holds the raw value written by OnState; _openChannels gets bit i set when lane
    /// i's channel opens.
    /// </summary>
    private int _nativeState, _openChannels;
    private bool _remoteDescription, _offerStarted;
    private string? _failureReason;
    private long _sentPackets, _sentBytes, _receivedPackets, _receivedBytes;

    public PacketPeerState State
    {
        get
        {
            // Disposal takes precedence over a recorded failure, which takes precedence over the
            // native state.
            if (Volatile.Read(ref _disposed) != 0) return PacketPeerState.Closed;
            if (FailureReason != null) return PacketPeerState.Failed;
            // Native state 2 reads as Open only when every lane bit is set: with three lanes the
            // mask is 7, so channels 0 and 2 open (mask 5) still report Connecting; 3, 4 and 5 map
            // to Disconnected, Failed and Closed, and anything else to Connecting.
            return Volatile.Read(ref _nativeState) switch
            {
                2 when Volatile.Read(ref _openChannels) == (1 << LaneCount) - 1 => PacketPeerState.Open,
                3 => PacketPeerState.Disconnected, 4 => PacketPeerState.Failed, 5 => PacketPeerState.Closed,
                _ => PacketPeerState.Connecting
            };
        }
    }
    public string? FailureReason => Volatile.Read(ref _failureReason);

    /// <summary>Creates the local offer.</summary>
    public void StartOffer()
    {
        lock (_lifetime)
        {
            ThrowIfDisposed();
            // Only one side may start: after a local offer or an applied remote description, a
            // further offer throws instead of being sent.
            if (_offerStarted || _remoteDescription) throw new InvalidOperationException("Negotiation has already started.");
            _offerStarted = true;
            // Auto-negotiation is disabled in CreatePeer, so the offer is produced only by this
            // call and comes back through OnDescription into the signal queue.
            Check(RtcNative.rtcSetLocalDescription(_peer, "offer"));
        }
    }
    public bool TryTakeSignal(out RtcSignal signal) { lock (_signalGate) return _signals.TryDequeue(out signal); }

    public bool ApplySignal(RtcSignal signal)
    {
        lock (_lifetime)
        {
            // Signals after disposal or failure are refused without touching the failure reason;
            // every other bad input goes through FailSignal, so one invalid signal fails the whole
            // peer.
            if (_disposed != 0 || FailureReason != null) return false;
            // Null characters are refused because the values go to native code as C strings.
            if (string.IsNullOrEmpty(signal.Value) || signal.Value.IndexOf('\0') >= 0) return FailSignal();
            if (signal.Kind == RtcSignalKind.Candidate)
            {
                if (signal.Value.Length > MaxCandidateCharacters || signal.Mid == null ||
                    signal.Mid.Length > 256 || signal.Mid.IndexOf('\0') >= 0) return FailSignal();
                // Without a remote description the native side gets no candidates yet; they are
                // buffered, and a 97th buffered candidate fails the peer.
                if (!_remoteDescription)
                {
                    if (_earlyCandidates.Count >= MaxSignals) return FailSignal();
                    _earlyCandidates.Add(signal);
                    return true;
                }
                return RtcNative.rtcAddRemoteCandidate(_peer, signal.Value, signal.Mid) >= 0 || FailSignal();
            }
            // A description is accepted once, and its kind must answer the local role: an Answer
            // if StartOffer ran, otherwise an Offer.
            if (signal.Value.Length > MaxDescriptionCharacters || _remoteDescription ||
                signal.Kind != (_offerStarted ? RtcSignalKind.Answer : RtcSignalKind.Offer)) return FailSignal();
            if (RtcNative.rtcSetRemoteDescription(_peer, signal.Value, signal.Kind == RtcSignalKind.Offer ? "offer" : "answer") < 0) return FailSignal();
            _remoteDescription = true;
            // Buffered candidates are applied only after the remote description succeeded; the
            // first rejected one fails the peer and the rest stay unapplied.
            foreach (RtcSignal candidate in _earlyCandidates)
                if (RtcNative.rtcAddRemoteCandidate(_peer, candidate.Value, candidate.Mid) < 0) return FailSignal();
            _earlyCandidates.Clear();
            // For a remote offer the local answer has to be created explicitly because
            // auto-negotiation is off; for a remote answer negotiation is complete and true is
            // returned.
            return signal.Kind != RtcSignalKind.Offer || RtcNative.rtcSetLocalDescription(_peer, "answer") >= 0 || FailSignal();
        }
    }

    public bool SendingContinuation { get; set; }

    public bool TryReceive(Span<byte> destination, out PacketLane lane, out int length)
    {
        lane = PacketLane.Control;
        length = 0;
        PacketPeerState currentState = State;
        // Once failed or closed, no packet is handed out even if inboxes still hold some.
        if (currentState == PacketPeerState.Failed || currentState == PacketPeerState.Closed) return false;
        // Each call takes one packet from the first non-empty inbox in lane order, so lower lanes
        // always drain before higher ones.
        for (int i = 0; i < LaneCount; i++)
            if (_inboxes[i].TryDequeue(destination, out length, out _)) { lane = (PacketLane)i; return true; }
        return false;
    }

    public PacketPeerStatistics Statistics
    {
        get
        {
            lock (_lifetime)
            {
                // Inbox bytes are summed, and oldest ends as the smallest non-zero timestamp; a
                // zero timestamp is treated as an empty inbox.
                int reliable = 0; long oldest = long.MaxValue;
                foreach (PacketQueue queue in _inboxes)
                {
                    reliable += queue.Bytes;
                    long age = queue.OldestTimestamp; if (age != 0) oldest = Math.Min(oldest, age);
                }
                // Age is elapsed ticks over Stopwatch.Frequency, e.g. 5,000,000 ticks at
                // 10,000,000 per second gives 0.5 s; native buffered bytes are queried only before
                // disposal, and the -1 failure result is clamped to 0.
                return new(Interlocked.Read(ref _sentPackets), Interlocked.Read(ref _sentBytes),
                    Interlocked.Read(ref _receivedPackets), Interlocked.Read(ref _receivedBytes),
                    _inboxes[1].Dropped, reliable, _disposed == 0 ? Math.Max(0, BufferedBytes()) : 0,
                    oldest == long.MaxValue ? 0 : (Stopwatch.GetTimestamp() - oldest) / (double)Stopwatch.Frequency);
            }
        }
    }

    public (string Local, string Remote)? SelectedCandidates()
    {
        lock (_lifetime)
        {
            ThrowIfDisposed();
            // Buffers match the candidate size limit; ReadCString cuts at the first zero byte, and
            // a negative native result yields null instead of an exception.
            var local = new byte[MaxCandidateCharacters]; var remote = new byte[MaxCandidateCharacters];
            return RtcNative.rtcGetSelectedCandidatePair(_peer, local, local.Length, remote, remote.Length) < 0
                ? null : (ReadCString(local), ReadCString(remote));
        }
    }

    internal RtcNative.Reliability ChannelReliability(PacketLane lane)
    {
        // The lane is checked before locking because it indexes _channels.
        if ((int)lane >= LaneCount) throw new ArgumentOutOfRangeException(nameof(lane));
        lock (_lifetime)
        {
            ThrowIfDisposed();
            Check(RtcNative.rtcGetDataChannelReliability(_channels[(int)lane], out RtcNative.Reliability r));
            return r;
        }
    }

    public void Dispose()
    {
        lock (_lifetime)
        {
            // Exchange makes repeated calls return at once; the flag set here also makes OnMessage
            // and EnqueueSignal ignore later callbacks.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Channels and the peer are deleted before the handle is freed, because every callback
            // resolves this instance through that handle; zero ids are skipped.
            for (int i = 0; i < LaneCount; i++) if (_channels[i] != 0) RtcNative.rtcDeleteDataChannel(_channels[i]);
            if (_peer != 0) RtcNative.rtcDeletePeerConnection(_peer);
            if (_self.IsAllocated) _self.Free();
            foreach (PacketQueue queue in _inboxes) queue.Clear();
            // Cleared under the same gate EnqueueSignal takes, and EnqueueSignal checks the
            // disposed flag inside it, so nothing is queued afterwards.
            lock (_signalGate) _signals.Clear();
            _earlyCandidates.Clear();
        }
    }

    private unsafe void CreatePeer()
    {
        // The array starts zero-filled, so if marshaling throws partway the finally frees the
        // strings already made and passes zero for the rest.
        var ice = new IntPtr[_options.IceServers.Length];
        IntPtr bind = IntPtr.Zero;
        try
        {
            for (int i = 0; i < ice.Length; i++) ice[i] = Marshal.StringToCoTaskMemUTF8(_options.IceServers[i]);
            if (_options.BindAddress != null) bind = Marshal.StringToCoTaskMemUTF8(_options.BindAddress);
            // The pointer array is pinned so the configuration can hand its address to the native
            // create call.
            fixed (IntPtr* servers = ice)
            {
                // MaxMessageSize 1200 matches the size cap in OnMessage, RelayOnly selects
                // transport policy 1, and the port range is all zero when RtcPortRange found no
                // valid setting.
                var configuration = new RtcNative.Configuration
                {
                    IceServers = (IntPtr)servers, IceServersCount = ice.Length, BindAddress = bind,
                    IceTransportPolicy = _options.RelayOnly ? 1 : 0, DisableAutoNegotiation = 1,
                    MaxMessageSize = 1200, PortRangeBegin = RtcPortRange.Current.Begin, PortRangeEnd = RtcPortRange.Current.End
                };
                _peer = Check(RtcNative.rtcCreatePeerConnection(in configuration));
            }
        }
        finally
        {
            // Runs even when Check throws, so the marshaled strings never outlive the create call.
            foreach (IntPtr pointer in ice) Marshal.FreeCoTaskMem(pointer);
            Marshal.FreeCoTaskMem(bind);
        }
    }

    private bool BufferedBytes(out int motion, out int others)
    {
        motion = others = 0;
        for (int i = 0; i < LaneCount; i++)
        {
            int buffered = RtcNative.rtcGetBufferedAmount(_channels[i]);
            if (buffered < 0) { Fail("WebRTC channel unavailable."); return false; }
            if (i == (int)PacketLane.Motion) motion = buffered; else others += buffered;
        }
        return true;
    }

    private int BufferedBytes()
    {
        int result = 0;
        for (int i = 0; i < LaneCount; i++)
        {
            int buffered = RtcNative.rtcGetBufferedAmount(_channels[i]);
            // A negative amount for any channel records a failure and returns -1 without summing
            // the remaining lanes.
            if (buffered < 0) { Fail("WebRTC channel unavailable."); return -1; }
            result += buffered;
        }
        return result;
    }

    private void EnqueueSignal(RtcSignal signal)
    {
        lock (_signalGate)
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            // A full queue fails the peer instead of dropping the signal, so signals are never
            // lost silently.
            if (_signals.Count >= MaxSignals) { Fail("WebRTC signaling queue full."); return; }
            _signals.Enqueue(signal);
        }
    }

    private static string ReadCString(byte[] bytes)
    {
        int length = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, length < 0 ? bytes.Length : length);
    }
    private static int Check(int result) { if (result < 0) throw new InvalidOperationException($"WebRTC operation failed ({result})."); return result; }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed != 0, this);
    /// <summary>
    /// Only the first reason is kept; later calls leave it unchanged.
    /// </summary>
    private void Fail(string reason) => Interlocked.CompareExchange(ref _failureReason, reason, null);
    private bool FailSignal() { Fail("Invalid WebRTC signaling."); return false; }
    private static RtcPacketPeer FromPointer(IntPtr pointer) => (RtcPacketPeer)GCHandle.FromIntPtr(pointer).Target!;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnDescription(int id, IntPtr sdp, IntPtr type, IntPtr pointer)
    {
        RtcPacketPeer peer = FromPointer(pointer);
        // Exceptions must not leave an UnmanagedCallersOnly method into native code, so callbacks
        // that can throw record a failure instead.
        try
        {
            string offer = Marshal.PtrToStringUTF8(sdp) ?? "";
            string? kind = Marshal.PtrToStringUTF8(type);
            // A null SDP becomes an empty string and is still queued; a type other than offer or
            // answer, or an oversized SDP, fails the peer.
            if (offer.Length > MaxDescriptionCharacters || kind != "offer" && kind != "answer") { peer.FailSignal(); return; }
            peer.EnqueueSignal(new(kind == "offer" ? RtcSignalKind.Offer : RtcSignalKind.Answer, offer));
        }
        catch { peer.Fail("WebRTC description callback failed."); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnCandidate(int id, IntPtr candidate, IntPtr mid, IntPtr pointer)
    {
        RtcPacketPeer peer = FromPointer(pointer);
        try
        {
            // A missing mid falls back to "0", the same default RtcSignal uses.
            string value = Marshal.PtrToStringUTF8(candidate) ?? "", kind = Marshal.PtrToStringUTF8(mid) ?? "0";
            if (value.Length > MaxCandidateCharacters || kind.Length > 256) { peer.FailSignal(); return; }
            peer.EnqueueSignal(new(RtcSignalKind.Candidate, value, kind));
        }
        catch { peer.Fail("WebRTC candidate callback failed."); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnState(int id, int state, IntPtr pointer) => Volatile.Write(ref FromPointer(pointer)._nativeState, state);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnOpen(int id, IntPtr pointer)
    {
        RtcPacketPeer peer = FromPointer(pointer);
        // The callback's channel id is matched to a lane and that lane's bit is set; an id outside
        // the lanes leaves the mask unchanged.
        for (int i = 0; i < LaneCount; i++) if (peer._channels[i] == id) Interlocked.Or(ref peer._openChannels, 1 << i);
    }

    /// <summary>
    /// Any channel closing or reporting an error fails the whole peer, since State needs every lane
    /// open.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnClosed(int id, IntPtr pointer) => FromPointer(pointer).Fail("WebRTC channel closed.");

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnError(int id, IntPtr error, IntPtr pointer) => FromPointer(pointer).Fail("WebRTC channel error.");

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnUnexpectedChannel(int id, int channel, IntPtr pointer)
    {
        // A channel opened by the remote side is not one of the lanes, so the peer is failed and
        // that channel is deleted.
        FromPointer(pointer).Fail("Unexpected WebRTC channel.");
        RtcNative.rtcDeleteDataChannel(channel);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnMessage(int id, IntPtr message, int size, IntPtr pointer)
    {
        RtcPacketPeer peer = FromPointer(pointer);
        try
        {
            if (Volatile.Read(ref peer._disposed) != 0) return;
            // The 1200-byte cap equals MaxMessageSize from CreatePeer; empty or larger messages
            // fail the peer.
            if (size <= 0 || size > 1200) { peer.Fail("Invalid WebRTC packet size."); return; }
            for (int i = 0; i < LaneCount; i++)
            {
                if (peer._channels[i] != id) continue;
                // Counters rise before enqueuing, so a packet refused by a full inbox is still
                // counted as received.
                Interlocked.Increment(ref peer._receivedPackets);
                Interlocked.Add(ref peer._receivedBytes, size);
                // The message is copied out of the native buffer with its arrival timestamp, which
                // Statistics uses for the age of the oldest queued packet.
                if (!peer._inboxes[i].TryEnqueue(new ReadOnlySpan<byte>((void*)message, size), Stopwatch.GetTimestamp()))
                    peer.Fail("Reliable WebRTC receive queue full.");
                return;
            }
            peer.Fail("Unknown WebRTC channel.");
        }
        catch { peer.Fail("WebRTC receive callback failed."); }
    }
}
