/*
 * Drives one RTC peer through its offer/answer exchange over an existing peer link. Construction
 * starts fetching peer options in the background; Pump, called repeatedly with a monotonic clock,
 * builds the peer once options arrive or the deadline passes, replays signals that arrived early,
 * and forwards the peer's outgoing signals as link messages. ApplySignal feeds in incoming
 * messages, and TryTakeOpen hands the open peer over once, after which Dispose leaves it alone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Net.Transport;
namespace GarleZa.Net;
/// <summary>Owns one RTC route setup attempt and its offer/answer.</summary>
internal sealed class SessionRtcRouteSetup : IDisposable
{
    /// <summary>Message type of the route-control signal.</summary>
    internal const string SignalMessage = "packet_rtc";
    /// <summary>
    /// Bounds both directions: going past it on send disposes the setup, while on receive the extra
    /// signal is just ignored.
    /// </summary>
    private const int MaximumSignals = 96;
    /// <summary>Whole-setup deadline.</summary>
    internal const double SetupTimeoutSeconds = 20d;
    private readonly Guid _id;
    private readonly uint _generation;
    private readonly Func<RtcPeerOptions, IRtcPacketPeer> _factory;
    private readonly Task<RtcPeerOptions> _options;
    private readonly Queue<RtcSignal> _pending = new();
    private readonly double _started;
    private readonly bool _offer;
    private IRtcPacketPeer? _peer;
    private bool _taken;
    private bool _disposed;
    private int _signalsSent;
    private int _signalsReceived;
    internal double RenewAfterSeconds { get; private set; } = double.PositiveInfinity;
    internal SessionRtcRouteSetup(
        Guid id,
        uint generation,
        IPeerLink link,
        Func<RtcPeerOptions, IRtcPacketPeer> factory,
        double now,
        bool offer)
    {
        // Times are measured from now, so it must be finite and non-negative; generations below 2
        // are rejected.
        if (id == Guid.Empty || generation < 2u || !double.IsFinite(now) || now < 0d)
            throw new ArgumentException("Native route setup requires an id, generation and monotonic time.");
        _id = id; _generation = generation; _factory = factory;
        _started = now; _offer = offer; _options = Prepare(link);
    }
    internal Guid Id => _id;
    internal uint Generation => _generation;
    /// <summary>
    /// Reads false after Dispose and before any peer has been created.
    /// </summary>
    internal bool Failed => !_disposed && _peer?.State is PacketPeerState.Failed or PacketPeerState.Closed;
    internal void Pump(IPeerLink link, double now)
    {
        if (_disposed || !link.IsOpen) return;
        if (_peer == null && !_taken)
        {
            // Waits until options finish or the deadline passes; started at 5 and pumped at 25, it
            // proceeds anyway.
            if (!_options.IsCompleted && now - _started < SetupTimeoutSeconds) return;
            // Faulted or still-pending options fall back to defaults.
            var options = _options.IsCompletedSuccessfully ? _options.Result : new RtcPeerOptions();
            try
            {
                _peer = _factory(options);
                RenewAfterSeconds = options.RenewAfterSeconds;
                // Signals queued before the peer existed are applied in arrival order before any
                // offer starts; one rejected signal ends the setup.
                while (_pending.TryDequeue(out var pending))
                    if (!_peer.ApplySignal(pending)) { Dispose(); return; }
                if (_offer) _peer.StartOffer();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Dispose();
                return;
            }
        }
        if (_peer == null) return;
        while (_peer.TryTakeSignal(out var signal))
        {
            // The 97th outgoing signal disposes the setup instead of being sent.
            if (++_signalsSent > MaximumSignals) { Dispose(); return; }
            var message = NetProtocol.Message(SignalMessage);
            message["route"] = _id.ToString("N");
            message["generation"] = _generation;
            message["kind"] = (int)signal.Kind;
            message["value"] = signal.Value;
            message["mid"] = signal.Mid;
            link.Send(message.ToJsonString());
        }
        // The same deadline from start also ends a created peer that has not opened and was not
        // taken.
        if (!_taken && now - _started >= SetupTimeoutSeconds && _peer.State != PacketPeerState.Open)
            Dispose();
    }
    internal void ApplySignal(JsonObject message)
    {
        if (_disposed ||
            NetProtocol.Str(message, "route") != _id.ToString("N") ||
            NetProtocol.Int(message, "generation", 0) != _generation ||
            message["kind"] is not JsonValue kindValue || !kindValue.TryGetValue<int>(out var kind) ||
            kind is < 0 or > 2 || ++_signalsReceived > MaximumSignals) return;
        var signal = new RtcSignal((RtcSignalKind)(byte)kind,
            NetProtocol.Str(message, "value"), NetProtocol.Str(message, "mid"));
        // Held until Pump creates the peer.
        if (_peer == null) { _pending.Enqueue(signal); return; }
        if (!_peer.ApplySignal(signal)) Dispose();
    }
    internal bool TryTakeOpen(out IRtcPacketPeer? peer)
    {
        peer = null;
        // Only an open, not yet taken peer is handed out.
        if (_disposed || _taken || _peer is not { State: PacketPeerState.Open }) return false;
        _taken = true; peer = _peer;
        return true;
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // After TryTakeOpen the caller owns the peer, so it is not disposed here.
        if (!_taken) _peer?.Dispose();
        _pending.Clear();
    }
    private static async Task<RtcPeerOptions> Prepare(IPeerLink link)
    {
        // Any failure other than running out of memory yields default options, so Pump can still
        // build a peer.
        try { return await link.PrepareRtcAsync().ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return new RtcPeerOptions(); }
    }
}
