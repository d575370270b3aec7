using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>
/// An <see cref="IRtcPacketPeer"/> whose packets meet the same impairment the
/// signals did.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="ImpairedPeerLink"/> on purpose instead of being a
/// second serialisation inside it: packets are one datagram each and never
/// batch, so delaying one neither delays its neighbours nor asks the receiver to
/// split — and the reliable lane's own ordering is its own business.
/// </remarks>
public sealed class ImpairedPacketPeer : IRtcPacketPeer
{
    /// <summary>
    /// The most reliable data the delay lane can hold; beyond it a reliable send
    /// would block. Motion is never held back by this bound.
    /// </summary>
    private const int MaxHeldReliableBytes = 64 * 1024;

    private readonly IRtcPacketPeer _inner;
    private readonly NetConditions.Direction _up, _down;
    private readonly Func<double> _now;

    private readonly List<(double Due, PacketLane Lane, byte[] Bytes)> _outgoing = new();
    private readonly List<(double Due, PacketLane Lane, byte[] Bytes)> _incoming = new();

    /// <summary>Scratch for pulling packets off the inner peer.</summary>
    private readonly byte[] _scratch = new byte[1200];
    private int _heldReliableBytes;

    public ImpairedPacketPeer(IRtcPacketPeer inner, NetConditions.Direction up,
                              NetConditions.Direction down, Func<double> now)
    {
        _inner = inner;
        _up = up;
        _down = down;
        _now = now;
    }

    /// <summary>Motion packets that the inner peer did not accept on release.</summary>
    public long MotionDroppedOnRelease { get; private set; }

    public PacketPeerState State => _inner.State;
    public string? FailureReason => _inner.FailureReason;
    public PacketPeerStatistics Statistics => _inner.Statistics;

    public void StartOffer() => _inner.StartOffer();
    public bool TryTakeSignal(out RtcSignal signal) => _inner.TryTakeSignal(out signal);
    public bool ApplySignal(RtcSignal signal) => _inner.ApplySignal(signal);

    public PacketSendResult TrySend(PacketLane lane, ReadOnlySpan<byte> packet)
    {
        // The 1200-byte limit matches the receive scratch buffer.
        if (packet.Length < 1 || packet.Length > 1200)
            return PacketSendResult.InvalidSize;

        // Until the inner peer is open, packets bypass impairment and the inner peer gives its own
        // result.
        if (_inner.State != PacketPeerState.Open)
            return _inner.TrySend(lane, packet);

        double now = _now();
        // Held packets that are already due go out before this one is scheduled.
        Flush(now);

        bool motion = lane == PacketLane.Motion;
        // Only reliable lanes are bounded. Example: with 60000 bytes held, a 6000-byte reliable
        // send makes 66000, which is over 65536, so it returns WouldBlock.
        if (!motion && _heldReliableBytes + packet.Length > MaxHeldReliableBytes)
            return PacketSendResult.WouldBlock;

        // Zero copies drops the packet, and two copies duplicate it with a separate due time.
        int copies = _up.Schedule(now, packet.Length, motion,
                                  out double due, out double dupDue);
        // Copied because the span belongs to the caller.
        if (copies >= 1) _outgoing.Add((due, lane, packet.ToArray()));
        if (copies == 2) _outgoing.Add((dupDue, lane, packet.ToArray()));
        if (!motion) _heldReliableBytes += packet.Length;

        // Release anything already past due, so zero delay costs nothing.
        Flush(now);

        return PacketSendResult.Sent;
    }

    public bool TryReceive(Span<byte> destination, out PacketLane lane, out int length)
    {
        double now = _now();
        Flush(now);

        // Pull everything that has arrived off the inner peer, schedule it, and
        // then hand back only what is due.
        while (_inner.TryReceive(_scratch, out var l, out int n))
        {
            int copies = _down.Schedule(now, n, l == PacketLane.Motion,
                                        out double due, out double dupDue);
            // Copied out because the next read overwrites the shared scratch.
            if (copies >= 1) _incoming.Add((due, l, _scratch.AsSpan(0, n).ToArray()));
            if (copies == 2) _incoming.Add((dupDue, l, _scratch.AsSpan(0, n).ToArray()));
        }

        for (int i = 0; i < _incoming.Count; i++)
        {
            var held = _incoming[i];
            // The list is in arrival order, not due order, so different delays can reorder
            // packets.
            if (held.Due > now) continue;
            // A due packet too large for the destination stops delivery for this call; it stays
            // held, and so does everything behind it.
            if (held.Bytes.Length > destination.Length) break;

            _incoming.RemoveAt(i);
            held.Bytes.CopyTo(destination);
            lane = held.Lane;
            length = held.Bytes.Length;
            return true;
        }

        lane = PacketLane.Control;
        length = 0;
        return false;
    }

    /// <summary>
    /// Sends what is due. Motion the inner peer does not accept is dropped and
    /// counted; reliable data that would block stays held, in order, for the
    /// next pass.
    /// </summary>
    private void Flush(double now)
    {
        int i = 0;
        while (i < _outgoing.Count)
        {
            var p = _outgoing[i];
            if (p.Due > now)
            {
                i++;
                continue;
            }

            var result = _inner.TrySend(p.Lane, p.Bytes);
            // A blocked reliable packet ends the whole pass, so nothing behind it overtakes it.
            // This holds back motion too.
            if (result == PacketSendResult.WouldBlock && p.Lane != PacketLane.Motion)
                return; // Try the rest next pass, in order.

            // Motion is never retried: any result but Sent drops it.
            if (result != PacketSendResult.Sent && p.Lane == PacketLane.Motion)
                MotionDroppedOnRelease++;

            // Reliable bytes are released on any result except WouldBlock.
            if (p.Lane != PacketLane.Motion) _heldReliableBytes -= p.Bytes.Length;
            _outgoing.RemoveAt(i);
        }
    }

    public void Dispose() => _inner.Dispose();
}
