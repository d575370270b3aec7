/*
 * Frames payloads behind a 14-byte header and parses them back, and wraps a packet peer in a route
 * that numbers and checks packets per lane. The header holds a marker byte, a byte packing kind
 * and lane, and a 32-bit session tag, generation and sequence. PacketRoute.TrySend takes the
 * lane's next sequence number and writes through PacketEnvelope.Write. TryReceive parses with
 * TryRead, drops packets from another session or generation, then enforces per-lane ordering.
 * PacketQueue is a separate lock-guarded ring of fixed-size slots holding packet bytes with
 * timestamps.
 */
using System.Net.Sockets;
using System.Buffers.Binary;

namespace GarleZa.Net.Transport;

public readonly record struct PacketHeader(Guid Session, uint Generation, ulong Sequence, PacketLane Lane, PacketKind Kind)
{
    /// <summary>
    /// Computed from the Guid rather than stored, so a header rebuilt by TryRead from a bare tag
    /// still reports that same tag.
    /// </summary>
    public uint SessionTag => PacketEnvelope.SessionTag(Session);
}

public static class PacketEnvelope
{
    public const ushort Version = 9;
    /// <summary>
    /// Marker byte, kind/lane byte, then three little-endian 32-bit fields: session tag, generation
    /// and sequence.
    /// </summary>
    public const int HeaderBytes = 1 + 1 + 4 + 4 + 4;
    public const int MaxPayloadBytes = 1160;
    private const byte Mark = 169;

    /// <summary>
    /// Takes the first four bytes of the Guid's big-endian form as a big-endian integer.
    /// </summary>
    public static uint SessionTag(Guid session)
    {
        Span<byte> bytes = stackalloc byte[16];
        session.TryWriteBytes(bytes, bigEndian: true, out _);
        uint tag = BinaryPrimitives.ReadUInt32BigEndian(bytes);
        // Zero becomes 1 because TryRead rejects a zero tag, so every real session must map to a
        // nonzero one.
        return tag == 0 ? 1u : tag;
    }

    public static int Write(Span<byte> destination, PacketHeader header, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayloadBytes || destination.Length < HeaderBytes + payload.Length)
            throw new ArgumentException("Packet buffer size is invalid.");
        // The sequence is written as 32 bits, so anything above uint.MaxValue would be truncated
        // and is refused instead.
        if (header.Session == Guid.Empty || header.Generation == 0 || header.Sequence == 0
            || header.Sequence > uint.MaxValue || !ValidLane(header.Kind, header.Lane))
            throw new ArgumentException("Packet header is invalid.");

        destination[0] = Mark;
        // Kind sits in the low four bits and lane in the high four, which TryRead splits again
        // with a mask and a shift.
        destination[1] = (byte)((byte)header.Kind | ((byte)header.Lane << 4));
        BinaryPrimitives.WriteUInt32LittleEndian(destination[2..], header.SessionTag);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[6..], header.Generation);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[10..], (uint)header.Sequence);
        payload.CopyTo(destination[HeaderBytes..]);
        return HeaderBytes + payload.Length;
    }

    public static bool TryRead(
        ReadOnlySpan<byte> packet, PacketLane receivedLane, out PacketHeader header)
    {
        header = default;
        // The packet needs at least one payload byte and at most 14 + 1160 = 1174 bytes in all,
        // and its lane bits must match the lane it actually arrived on.
        if (packet.Length <= HeaderBytes || packet.Length > HeaderBytes + MaxPayloadBytes
            || packet[0] != Mark || (packet[1] >> 4) != (byte)receivedLane)
            return false;
        var kind = (PacketKind)(packet[1] & 0x0F);
        if (!ValidLane(kind, receivedLane)) return false;
        uint sessionTag = BinaryPrimitives.ReadUInt32LittleEndian(packet[2..]);
        uint generation = BinaryPrimitives.ReadUInt32LittleEndian(packet[6..]);
        uint sequence = BinaryPrimitives.ReadUInt32LittleEndian(packet[10..]);
        if (sessionTag == 0 || generation == 0 || sequence == 0) return false;
        // Only the tag travels on the wire, so the header carries a Guid rebuilt from it, not the
        // sender's full session.
        header = new(StandIn(sessionTag), generation, sequence, receivedLane, kind);
        return true;
    }

    /// <summary>
    /// Places the tag big-endian in the first four bytes with twelve zero bytes after, so
    /// SessionTag returns the same tag. For example, 0x12345678 gives 12 34 56 78 then zeros.
    /// </summary>
    private static Guid StandIn(uint tag)
    {
        Span<byte> bytes = stackalloc byte[16];
        bytes.Clear();
        BinaryPrimitives.WriteUInt32BigEndian(bytes, tag);
        return new(bytes, bigEndian: true);
    }

    /// <summary>
    /// Shared by writer, reader and TrySend, so a kind sent on the wrong lane fails on both ends;
    /// unknown kinds match no lane.
    /// </summary>
    public static bool ValidLane(PacketKind kind, PacketLane lane) => kind switch
    {
        PacketKind.Game => lane is PacketLane.Control or PacketLane.Motion or PacketLane.Bulk,
        PacketKind.Checkpoint => lane == PacketLane.Bulk,
        PacketKind.RouteOffer or PacketKind.RouteReady or PacketKind.RouteCommit or PacketKind.RouteAck
            or PacketKind.Ping or PacketKind.Pong or PacketKind.CheckpointCredit => lane == PacketLane.Control,
        _ => false,
    };
}

/// <summary>
/// A FIFO ring in which each slot owns _packetBytes of one flat array. It grows by doubling up to a
/// fixed capacity, then either refuses new packets or overwrites the oldest.
/// </summary>
internal sealed class PacketQueue
{
    /// <summary>
    /// _lengths and _timestamps are indexed by slot, and _storage holds that slot's bytes at slot *
    /// _packetBytes.
    /// </summary>
    private byte[] _storage;                 // stores slots x packet bytes
    private int[] _lengths; private long[] _timestamps;
    private readonly int _capacity, _packetBytes;
    private readonly bool _replaceOldest;
    /// <summary>
    /// _head is the oldest slot, _bytes the sum of stored lengths, and _dropped counts packets
    /// overwritten in replace-oldest mode.
    /// </summary>
    private int _head, _count, _bytes; private long _dropped;
    private readonly object _gate = new();

    public PacketQueue(int capacity, int packetBytes, bool replaceOldest,
        int initialCapacity = int.MaxValue)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(packetBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialCapacity);
        // Starting below capacity defers allocation; Grow later enlarges the arrays.
        int slots = Math.Min(capacity, initialCapacity);
        _storage = new byte[checked(slots * packetBytes)]; _lengths = new int[slots]; _timestamps = new long[slots];
        _capacity = capacity; _packetBytes = packetBytes; _replaceOldest = replaceOldest;
    }
    public int Count { get { lock (_gate) return _count; } }
    /// <summary>
    /// A replace-oldest queue never reports full, because its enqueue evicts instead of failing.
    /// </summary>
    public bool IsFull { get { lock (_gate) return !_replaceOldest && _count == _capacity; } }
    internal int AllocatedSlots { get { lock (_gate) return _lengths.Length; } }
    public int Bytes { get { lock (_gate) return _bytes; } }
    public long Dropped { get { lock (_gate) return _dropped; } }
    public long OldestTimestamp { get { lock (_gate) return _count == 0 ? 0 : _timestamps[_head]; } }

    public bool TryEnqueue(ReadOnlySpan<byte> packet, long timestamp)
    {
        // Checked outside the lock, since _packetBytes is readonly.
        if (packet.Length == 0 || packet.Length > _packetBytes) return false;
        lock (_gate)
        {
            // Growth is tried first, so eviction or refusal happens only once the arrays already
            // reach capacity.
            if (_count == _lengths.Length && _lengths.Length < _capacity) Grow();
            if (_count == _lengths.Length)
            {
                if (!_replaceOldest) return false;
                RemoveHead(); _dropped++;
            }
            // The slot just past the newest, wrapping at the allocated slot count. For example,
            // head 3 and count 2 with 4 slots gives slot 1.
            int slot = (_head + _count) % _lengths.Length;
            packet.CopyTo(_storage.AsSpan(slot * _packetBytes, packet.Length));
            _lengths[slot] = packet.Length; _timestamps[slot] = timestamp; _count++; _bytes += packet.Length;
            return true;
        }
    }

    public bool TryDequeue(Span<byte> destination, out int length, out long timestamp)
    {
        lock (_gate)
        {
            length = 0; timestamp = 0;
            if (_count == 0) return false;
            length = _lengths[_head];
            // Throwing here leaves the packet at the head, so a retry with a larger buffer still
            // gets it.
            if (destination.Length < length) throw new ArgumentException("Packet destination is too small.", nameof(destination));
            _storage.AsSpan(_head * _packetBytes, length).CopyTo(destination);
            timestamp = _timestamps[_head]; RemoveHead(); return true;
        }
    }

    /// <summary>
    /// Only resets the indices and byte total; stored bytes and the dropped count are left as they
    /// are.
    /// </summary>
    public void Clear() { lock (_gate) { _head = 0; _count = 0; _bytes = 0; } }

    private void Grow()
    {
        // Doubles up to capacity. For example, initial 4 and capacity 10 grows 4 → 8 → 10.
        int slots = (int)Math.Min(_capacity, _lengths.Length * 2L);
        var storage = new byte[checked(slots * _packetBytes)]; var lengths = new int[slots]; var timestamps = new long[slots];
        // Copies in queue order into the new arrays, unwrapping the ring so the head becomes slot
        // 0.
        for (int i = 0; i < _count; i++)
        {
            int old = (_head + i) % _lengths.Length;
            _storage.AsSpan(old * _packetBytes, _lengths[old]).CopyTo(storage.AsSpan(i * _packetBytes));
            lengths[i] = _lengths[old]; timestamps[i] = _timestamps[old];
        }
        _storage = storage; _lengths = lengths; _timestamps = timestamps; _head = 0;
    }

    private void RemoveHead()
    {
        _bytes -= _lengths[_head];
        _head = (_head + 1) % _lengths.Length; _count--;
    }
}

/// <summary>
/// Binds a peer to one session and generation and tracks sequence numbers per lane. After a failure
/// or dispose it stops sending and receiving.
/// </summary>
public sealed class PacketRoute : IDisposable
{
    public const int MaxReceiveAttempts = 32;
    private readonly IPacketPeer _peer;
    private readonly uint _sessionTag;
    /// <summary>
    /// Indexed by the lane's integer value; each holds the last sequence sent or accepted on that
    /// lane, so 0 means none yet.
    /// </summary>
    private readonly ulong[] _sent = new ulong[3], _received = new ulong[3];
    /// <summary>
    /// 1200 bytes covers the largest valid packet of 1174.
    /// </summary>
    private readonly byte[] _receive = new byte[1200];
    /// <summary>
    /// Bit i set means the Motion packet with sequence highest − i was already accepted.
    /// </summary>
    private ulong _motionWindow;
    private bool _disposed;
    private string _failure;

    public PacketRoute(IPacketPeer peer, Guid session, uint generation)
    {
        ArgumentNullException.ThrowIfNull(peer);
        if (session == Guid.Empty || generation == 0) throw new ArgumentException("A route needs a session and generation.");
        _peer = peer; Session = session; _sessionTag = PacketEnvelope.SessionTag(session); Generation = generation;
    }

    public Guid Session { get; }
    public uint Generation { get; }
    public long RejectedPackets { get; private set; }
    /// <summary>
    /// Dispose takes precedence over a recorded failure, which takes precedence over the peer's own
    /// state.
    /// </summary>
    public PacketPeerState State => _disposed ? PacketPeerState.Closed : _failure is null ? _peer.State : PacketPeerState.Failed;
    public string FailureReason => _failure ?? _peer.FailureReason;
    public PacketPeerStatistics Statistics => _peer.Statistics;

    public PacketSendResult TrySend(PacketKind kind, PacketLane lane, ReadOnlySpan<byte> payload)
    {
        // A kind/lane mismatch throws as a caller error, while bad sizes and closed routes return
        // a result code.
        if (!PacketEnvelope.ValidLane(kind, lane)) throw new ArgumentException("Packet kind does not belong on this lane.");
        if (payload.Length == 0 || payload.Length > PacketEnvelope.MaxPayloadBytes) return PacketSendResult.InvalidSize;
        if (_disposed || _failure is not null) return PacketSendResult.Closed;
        ulong sequence = _sent[(int)lane];
        // The next number would not fit the 32-bit sequence field, so the route fails rather than
        // wrap.
        if (sequence >= uint.MaxValue)
        {
            Fail("Packet sequence exhausted.");
            return PacketSendResult.Closed;
        }
        Span<byte> packet = stackalloc byte[1200];
        int length = PacketEnvelope.Write(packet, new(Session, Generation, sequence + 1, lane, kind), payload);
        var result = _peer.TrySend(lane, packet[..length]);
        // The counter advances only on Sent, so a failed send reuses the same number and reliable
        // lanes see no gap.
        if (result == PacketSendResult.Sent) _sent[(int)lane] = sequence + 1;
        return result;
    }

    public bool TryReceive(Span<byte> destination, out PacketHeader header, out int length)
    {
        header = default; length = 0;
        // Requires room for any payload up front, since the copy happens only after a packet is
        // accepted.
        if (destination.Length < PacketEnvelope.MaxPayloadBytes)
            throw new ArgumentException("Packet destination is too small.", nameof(destination));
        var state = State;
        if (state is PacketPeerState.Failed or PacketPeerState.Closed) return false;
        // Caps how many rejected packets one call discards, bounding the work per call.
        for (int attempt = 0; attempt < MaxReceiveAttempts; attempt++)
        {
            if (!_peer.TryReceive(_receive, out var lane, out var packetLength)) return false;
            var packet = _receive.AsSpan(0, packetLength);
            // Tags are compared because only the tag survives parsing.
            if (!PacketEnvelope.TryRead(packet, lane, out var parsed)
                || parsed.SessionTag != _sessionTag || parsed.Generation != Generation)
            {
                RejectedPackets++;
                continue;
            }
            if (!AcceptSequence(parsed))
            {
                RejectedPackets++;
                // A sequence gap has failed the route and disposed the peer, so reading stops.
                if (_failure is not null) return false;
                continue;
            }
            header = parsed;
            length = packetLength - PacketEnvelope.HeaderBytes;
            packet[PacketEnvelope.HeaderBytes..].CopyTo(destination);
            return true;
        }
        return false;
    }

    /// <summary>
    /// On non-Motion lanes, stale or duplicate packets are rejected and a skipped number fails the
    /// route. Motion accepts out-of-order packets within a 64-packet window.
    /// </summary>
    private bool AcceptSequence(PacketHeader header)
    {
        ref var highest = ref _received[(int)header.Lane];
        if (header.Lane != PacketLane.Motion)
        {
            if (header.Sequence <= highest) return false;
            if (header.Sequence != highest + 1) { Fail("Reliable packet sequence gap."); return false; }
            highest = header.Sequence; return true;
        }
        if (header.Sequence > highest)
        {
            ulong shift = header.Sequence - highest;
            // Shifts of 64 or more reset the window, because C# masks a ulong shift count to six
            // bits. For example, highest 10 and window 1 receiving 13 gives 0b1001.
            _motionWindow = shift >= 64 ? 1UL : (_motionWindow << (int)shift) | 1UL;
            highest = header.Sequence; return true;
        }
        var age = highest - header.Sequence;
        // Continuing that example, 11 has age 2, its bit is clear, so it is accepted once and then
        // marked.
        if (age >= 64 || (_motionWindow & (1UL << (int)age)) != 0) return false;
        _motionWindow |= 1UL << (int)age; return true;
    }

    /// <summary>
    /// Disposing the peer stops further traffic; State then reports Failed with this reason.
    /// </summary>
    private void Fail(string reason) { _failure = reason; _peer.Dispose(); }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _peer.Dispose();
    }
}
