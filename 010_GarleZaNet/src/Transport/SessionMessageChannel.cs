using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleZa.Net.Transport;

// Reliable, ordered delivery of complete session messages.
//
// A packet starts with the Mark sentinel followed by a message or
// acknowledgement mark. Each message fragment carries the message's sequence,
// length, fragment index and fragment count; fragments of one message are sent
// in order and contiguously. The receiver delivers each complete message once,
// in order, and acknowledges the last sequence it completed on each reliable
// lane. Sent messages stay retained until acknowledged, so a resumed route can
// send them again.
internal sealed class SessionMessageChannel
{
    private const int MaximumHeaderBytes = 33;
    private const int MaximumAckBytes = 22;
    internal const int MaximumRetainedBytes = 2 * 1024 * 1024;
    internal const int MaximumRetainedMessages = 512;

    private const byte Mark = 82;
    private const byte MessageMark = 74;
    private const byte AckMark = 75;
    private const byte PackedFlag = 0x01;

    // Payload bytes per fragment; with the largest header a fragment fills a
    // 1160-byte datagram.
    internal const int FragmentBytes = 1127;
    internal const int MaximumMessageBytes = 256 * 1024;
    internal const int MaximumUnacknowledgedBytes = 384 * 1024;
    internal const int MaximumUnacknowledgedMessages = 256;
    internal int MaximumSendBytes { get; init; } = MaximumMessageBytes;
    internal int MaximumReceiveBytes { get; init; } = MaximumMessageBytes;
    private const int MaximumQueuedMessages = 128;
    internal const int MaximumQueuedBytes = 1024 * 1024;

    /// <summary>
    /// This is cleared when retained history overflows. While it is false, a resume cannot replay
    /// everything sent.
    /// </summary>
    internal bool CanResume { get; private set; } = true;

    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    private int _queuedBytes;
    private int _queuedMessages;
    private int _retainedBytes;
    private int _retainedMessages;
    private bool _ackDue;

    private sealed class Outgoing
    {
        internal readonly ulong Sequence;
        internal readonly byte[] Bytes;
        internal readonly bool Packed;
        internal int Index;
        public Outgoing(ulong sequence, byte[] bytes, bool packed)
        {
            Sequence = sequence;
            Bytes = bytes;
            Packed = packed;
        }
    }

    private sealed class Incoming
    {
        internal readonly ulong Sequence;
        internal readonly byte[] Bytes;
        internal readonly int Count;
        internal readonly bool Packed;
        internal int NextIndex;
        internal int Offset;
        public Incoming(ulong sequence, int length, int count, bool packed)
        {
            Sequence = sequence;
            Bytes = new byte[length];
            Count = count;
            Packed = packed;
        }
    }

    /// <summary>
    /// Per-lane arrays are indexed by the lane's byte value.
    /// </summary>
    private readonly Queue<Outgoing>[] _outgoing = [new(), new(), new()];
    private readonly Queue<Outgoing>[] _retained = [new(), new(), new()];
    private readonly Incoming?[] _incoming = new Incoming?[3];
    /// <summary>
    /// This is the last sequence completed on each lane; anything at or below it is a duplicate.
    /// </summary>
    private readonly ulong[] _lastReceived = new ulong[3];
    private readonly byte[] _fragment = new byte[MaximumHeaderBytes + FragmentBytes];
    /// <summary>
    /// One counter serves all lanes, so each lane sees increasing but gapped sequences, e.g.
    /// control 1 and 3, bulk 2. The receiver only needs them to increase per lane.
    /// </summary>
    private ulong _nextSequence = 1;

    internal int QueuedBytes => _queuedBytes;
    internal int RetainedBytes => _retainedBytes;
    internal long DuplicatesDropped { get; private set; }
    internal long CompletedReceived { get; private set; }
    internal long InvalidReceived { get; private set; }

    internal ulong LastCompletedSequence { get; private set; }

    internal ulong CaptureFullRefreshFloor()
    {
        // The last sequence queued so far. Without retained history a resume
        // cannot replay what came before it, so no floor is given.
        if (!CanResume)
        {
            throw new InvalidOperationException(
                "The metadata stream requires reconnect recovery.");
        }
        return _nextSequence - 1;
    }

    // ---------------------------------------------------------------- send

    // Queues one message on its lane. Returns false when the message cannot be
    // accepted — it fails to serialize, is more than 256 KB, or would exceed
    // 128 queued messages or 1 MB queued.
    internal bool TryQueue(PacketLane lane, JsonObject message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (lane == PacketLane.Motion) throw new ArgumentException(
            "Session messages use reliable lanes.", nameof(lane));
        byte[] bytes;
        byte[]? packed;
        try
        {
            bytes = StrictUtf8.GetBytes(
                message.ToJsonString());
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
        // MaximumSendBytes bounds the JSON text before packing; MaximumMessageBytes bounds the
        // bytes put on the wire after packing.
        if (bytes.Length > MaximumSendBytes) return false;
        packed = MessageCompression.TryPack(bytes);
        if (packed != null) bytes = packed;
        int length = bytes.Length;
        // The queue bound is checked by subtraction so the sum cannot overflow.
        if (length < 1 || length > MaximumMessageBytes ||
            _queuedMessages >= MaximumQueuedMessages ||
            _queuedBytes > MaximumQueuedBytes - bytes.Length ||
            _nextSequence == ulong.MaxValue) return false;
        // A sequence is taken only after every check passes, so a refused message uses none.
        _outgoing[(byte)lane].Enqueue(new Outgoing(
            _nextSequence++, bytes, packed != null));
        _queuedMessages++;
        _queuedBytes += bytes.Length;
        return true;
    }

    // Sends as much queued work as the route allows without blocking: an
    // acknowledgement first if one is due, then the control lane, then with
    // what remains of a 64-packet budget the bulk lane.
    internal void Pump(PacketSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!session.CanPlay) return;
        int sent = 0;
        // The acknowledgement goes first and counts against the shared 64-packet budget.
        if (_ackDue)
        {
            int length = WriteAck(_fragment);
            if (session.TrySendGame(PacketLane.Control,
                    _fragment.AsSpan(0, length)) == PacketSendResult.Sent)
            {
                _ackDue = false;
                sent++;
            }
        }
        sent += PumpLane(session, PacketLane.Control, 64 - sent);
        if (sent < 64) PumpLane(session, PacketLane.Bulk, 64 - sent);
    }

    // ---------------------------------------------------------------- receive

    // Returns NotMessage without touching the parser when the packet is not a
    // session message. Invalid reliability headers are rejected before
    // anything is allocated or parsed.
    internal SessionMessageReceive Receive(PacketLane lane,
        ReadOnlySpan<byte> fragment, out JsonObject? message)
    {
        message = null;
        if (fragment.Length < 2 || fragment[0] != Mark ||
            fragment[1] is not MessageMark
                and not AckMark) return SessionMessageReceive.NotMessage;
        if (fragment[1] == AckMark)
        {
            // Acknowledgements travel only on the control lane.
            if (lane != PacketLane.Control) return SessionMessageReceive.NotMessage;
            return ReceiveAck(fragment);
        }
        if (lane == PacketLane.Motion || fragment.Length <= 3 ||
            fragment.Length > MaximumHeaderBytes + FragmentBytes ||
            (fragment[2] & ~PackedFlag) != 0) return Invalid();
        bool packed = (fragment[2] & PackedFlag) != 0;
        int position = 3;
        if (!WireVarint.TryRead(fragment, ref position, out ulong sequence) ||
            // The length sizes the receiver's buffer, so it is checked before
            // anything is allocated or stored.
            !WireVarint.TryRead(fragment, ref position, out ulong lengthBig) ||
            lengthBig < 1 || lengthBig > (ulong)MaximumMessageBytes ||
            !WireVarint.TryRead(fragment, ref position, out ulong indexBig) ||
            indexBig > ushort.MaxValue ||
            !WireVarint.TryRead(fragment, ref position, out ulong countBig) ||
            countBig > ushort.MaxValue) return Invalid();
        int length = (int)lengthBig;
        int index = (int)indexBig;
        int count = (int)countBig;
        int payloadStart = position;
        // The header must match what Write produces. A 2500-byte message has count 3, with
        // payloads of 1127, 1127 and 246 bytes and no other sizes.
        if (sequence == 0 || count != Count(length) || index >= count ||
            fragment.Length - payloadStart !=
                Math.Min(FragmentBytes, length - index * FragmentBytes))
        {
            return Invalid();
        }
        int laneIndex = (byte)lane;
        if (sequence <= _lastReceived[laneIndex])
        {
            // Already delivered: the peer re-sent it because our acknowledgement
            // was lost. Acknowledge again and drop it.
            DuplicatesDropped++;
            _ackDue = true;
            return SessionMessageReceive.Consumed;
        }
        Incoming? incoming = _incoming[laneIndex];
        if (index == 0)
        {
            // A new first fragment while another message is still partial breaks contiguity.
            if (incoming != null) return Invalid();
            incoming = _incoming[laneIndex] =
                new Incoming(sequence, length, count, packed);
        }
        // Later fragments must continue the partial message exactly.
        if (incoming == null || incoming.Sequence != sequence ||
            incoming.NextIndex != index || incoming.Count != count ||
            incoming.Packed != packed) return Invalid();
        fragment[payloadStart..].CopyTo(
            incoming.Bytes.AsSpan(incoming.Offset));
        incoming.Offset += fragment.Length - payloadStart;
        incoming.NextIndex++;
        if (incoming.NextIndex != incoming.Count) return SessionMessageReceive.Partial;
        if (incoming.Offset != incoming.Bytes.Length) return Invalid();
        _incoming[laneIndex] = null;
        // The sequence counts as delivered and acknowledged before unpacking, so a message that
        // then fails to unpack or parse is not taken again.
        _lastReceived[laneIndex] = sequence;
        _ackDue = true;
        byte[] payload = incoming.Bytes;
        if (incoming.Packed && !MessageCompression.TryUnpack(payload,
                MaximumReceiveBytes, out payload)) return Invalid();
        // Decoding or parse exceptions leave message null and end as Invalid.
        try
        {
            message = NetProtocol.Parse(StrictUtf8.GetString(payload));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
        if (message == null) return Invalid();
        LastCompletedSequence = sequence;
        CompletedReceived++;
        return SessionMessageReceive.Complete;
    }

    // The route under these messages was replaced and the peer starts without
    // any partial message. Queued messages restart from their first fragment,
    // and retained ones are dropped because nothing in flight is coming back.
    //
    // Sequences are not rewound, so the peer never takes a new message for
    // one it already delivered.
    internal void ResetRoute()
    {
        SuspendRoute();
        Array.Clear(_lastReceived);
        DropRetained();
        CanResume = true;
        _ackDue = false;
    }

    /// <summary>
    /// Partly sent messages restart at fragment 0, and partial receives are dropped. Retained
    /// messages and delivery history are kept for a resume.
    /// </summary>
    internal void SuspendRoute()
    {
        foreach (var queue in _outgoing)
        {
            foreach (var outgoing in queue)
            {
                outgoing.Index = 0;
            }
        }
        Array.Clear(_incoming);
    }

    internal void ResumeRoute()
    {
        // Retained messages go before the queued ones on each lane, keeping sequences ascending:
        // retained 5 and 7 with queued 9 become 5, 7, 9. The queues are swapped rather than
        // copied.
        for (int i = 0; i < _outgoing.Length; i++)
        {
            var retained = _retained[i];
            if (retained.Count == 0) continue;
            var queued = _outgoing[i];
            while (queued.Count > 0) retained.Enqueue(queued.Dequeue());
            _retained[i] = queued;
            _outgoing[i] = retained;
        }
        // Retained messages are queued again, so their totals move to the queued counters.
        _queuedBytes += _retainedBytes;
        _queuedMessages += _retainedMessages;
        _retainedBytes = 0;
        _retainedMessages = 0;
        SuspendRoute();
        CanResume = true;
        // An acknowledgement is sent so the peer learns what this side has already delivered.
        _ackDue = true;
    }

    internal void Clear()
    {
        // _nextSequence is left alone, so sequences keep increasing across a clear.
        foreach (var queue in _outgoing) queue.Clear();
        Array.Clear(_incoming);
        Array.Clear(_lastReceived);
        DropRetained();
        CanResume = true;
        _ackDue = false;
        _queuedBytes = 0;
        _queuedMessages = 0;
    }

    private void DropRetained()
    {
        foreach (var queue in _retained) queue.Clear();
        _retainedBytes = 0;
        _retainedMessages = 0;
    }

    private void Retain(PacketLane lane, Outgoing outgoing)
    {
        if (!CanResume) return;
        // Past 512 messages or 2 MB of history, all history is dropped and resuming is disabled.
        // CaptureFullRefreshFloor then throws until ResetRoute, ResumeRoute or Clear sets
        // CanResume again.
        if (_retainedMessages >= MaximumRetainedMessages ||
            _retainedBytes > MaximumRetainedBytes - outgoing.Bytes.Length)
        {
            DropRetained();
            CanResume = false;
            return;
        }
        _retained[(byte)lane].Enqueue(outgoing);
        _retainedBytes += outgoing.Bytes.Length;
        _retainedMessages++;
    }

    // ---------------------------------------------------------------- internal

    // Called only for packets whose first two bytes were the sentinel and AckMark.
    private SessionMessageReceive ReceiveAck(ReadOnlySpan<byte> fragment)
    {
        int position = 2;
        if (fragment.Length > MaximumAckBytes ||
            !WireVarint.TryRead(fragment, ref position, out ulong control) ||
            !WireVarint.TryRead(fragment, ref position, out ulong bulk) ||
            position != fragment.Length) return Invalid();
        // The receiver must not have processed a message the sender has not queued.
        if (control >= _nextSequence || bulk >= _nextSequence) return Invalid();
        Acknowledge(PacketLane.Control, control);
        Acknowledge(PacketLane.Bulk, bulk);
        return SessionMessageReceive.Consumed;
    }

    // Cumulative: every retained message at or below the acknowledged
    // sequence is released.
    private void Acknowledge(PacketLane lane, ulong sequence)
    {
        var queue = _retained[(byte)lane];
        // This relies on each retained queue being in ascending sequence order.
        while (queue.TryPeek(out Outgoing? outgoing) &&
               outgoing.Sequence <= sequence)
        {
            queue.Dequeue();
            _retainedBytes -= outgoing.Bytes.Length;
            _retainedMessages--;
        }
    }

    private int WriteAck(Span<byte> destination)
    {
        destination[0] = Mark;
        destination[1] = AckMark;
        int position = 2;
        position += WireVarint.Write(destination[position..], _lastReceived[(byte)PacketLane.Control]);
        position += WireVarint.Write(destination[position..], _lastReceived[(byte)PacketLane.Bulk]);
        return position;
    }

    private int PumpLane(PacketSession session, PacketLane lane, int budget)
    {
        var queue = _outgoing[(byte)lane];
        int sent = 0;
        // A new message is not started while 256 messages or 384 KB are unacknowledged; one
        // already started is finished. This limit applies only while history is kept.
        while (sent < budget && queue.TryPeek(out Outgoing? outgoing) &&
               !(outgoing.Index == 0 && CanResume &&
                 (_retainedBytes >= MaximumUnacknowledgedBytes ||
                  _retainedMessages >= MaximumUnacknowledgedMessages)))
        {
            int length = Write(_fragment, outgoing);
            var result = session.TrySendGame(lane, _fragment.AsSpan(0, length));
            // Any result other than Sent stops the lane. Index is unchanged, so the same fragment
            // is written again next time.
            if (result == PacketSendResult.WouldBlock || result != PacketSendResult.Sent) break;
            sent++;
            outgoing.Index++;
            // A fully sent message moves from the queued totals to the retained ones.
            if (outgoing.Index == Count(outgoing.Bytes.Length))
            {
                queue.Dequeue();
                _queuedMessages--;
                _queuedBytes -= outgoing.Bytes.Length;
                Retain(lane, outgoing);
            }
        }
        return sent;
    }

    private static int Write(Span<byte> destination, Outgoing outgoing)
    {
        int offset = outgoing.Index * FragmentBytes;
        int length = Math.Min(FragmentBytes, outgoing.Bytes.Length - offset);
        destination[0] = Mark;
        destination[1] = MessageMark;
        destination[2] = outgoing.Packed ? PackedFlag : (byte)0;
        int position = 3;
        position += WireVarint.Write(destination[position..], outgoing.Sequence);
        position += WireVarint.Write(destination[position..], (ulong)outgoing.Bytes.Length);
        // A message of at most 256 KB has at most 233 fragments (262144 / 1127, rounded up), so
        // these checked casts do not throw.
        position += WireVarint.Write(destination[position..], checked((ushort)outgoing.Index));
        position += WireVarint.Write(destination[position..], checked((ushort)Count(outgoing.Bytes.Length)));
        outgoing.Bytes.AsSpan(offset, length).CopyTo(destination[position..]);
        return position + length;
    }

    /// <summary>
    /// This is the number of fragments needed, rounded up: 1127 bytes take 1, 1128 take 2.
    /// </summary>
    private static int Count(int length) => (length + FragmentBytes - 1) / FragmentBytes;

    private SessionMessageReceive Invalid()
    {
        InvalidReceived++;
        return SessionMessageReceive.Invalid;
    }
}

internal static class SharedSocketQueue
{
    internal const double ResponsiveSeconds = 1;

    // Folds in a path's queue estimate only when it is finite and the path
    // answered within the last second.
    internal static double Combine(double least, double queueSeconds, double secondsSinceReply)
    {
        // The negated comparison also rejects a NaN reply age.
        if (!double.IsFinite(queueSeconds) || !(secondsSinceReply < ResponsiveSeconds)) return least;
        return Math.Min(least, queueSeconds);
    }

    /// <summary>
    /// A non-finite least, as when no path lowered it, is reported as NaN.
    /// </summary>
    internal static double Result(double least) => double.IsFinite(least) ? least : double.NaN;
}
