using System;

namespace GarleZa.Net;

/// <summary>A peer link that packs one tick's outgoing messages into fewer frames.</summary>
///
/// <remarks>
/// Sending fewer, larger frames lowers the per-packet cost that routers and NATs pay for every
/// packet they forward, independent of its size.
///
/// Capability-negotiated, because an old peer's receive loop decodes each frame as exactly one
/// message. The peer advertising the capability is the one that can unpack a batch, so a batch is
/// only ever emitted toward a peer that did.
///
/// The cost is latency: a pending batch waits up to the link's batch interval before it is sent.
/// </remarks>
public sealed class BatchingLink : IPeerLink
{
    /// <summary>Frame size cap: a batch larger than this is split.</summary>
    public const int MaxBatchCharacters = 65_536;

    /// <summary>
    /// The capability a peer advertises to receive batched frames. While PeerUnpacks is false,
    /// every message goes out alone.
    /// </summary>
    public const string Capability = "batch";

    /// <summary>The capability a peer advertises to receive compressed messages.</summary>
    public const string InflateCapability = "z";

    /// <summary>
    /// A message at least this long is compressed before it is sent: below it the fixed cost of
    /// the compression outweighs the saving.
    /// </summary>
    public const int InflateMinimumCharacters = 4096;

    // A newline separates batched messages; a message containing one is sent alone, and a batch of
    // one is sent unframed, so a frame that begins with the separator is always a real batch.
    private const char Separator = '\n';

    /// <summary>
    /// The text wrapper for a compressed message carried as Base64. IsPacked recognises a message
    /// by this prefix and suffix.
    /// </summary>
    private const string PackedPrefix = "{\"t\":\"z\",\"z\":\"";
    private const string PackedSuffix = "\"}";

    private readonly IPeerLink _inner;
    private System.Text.StringBuilder _pending = new();
    private int _pendingMessages;

    private readonly System.Buffers.ArrayBufferWriter<byte> _pendingBytes = new(4 * 1024);
    // The largest frame this link will accept. A frame past it is refused before it is split or
    // inflated. Unbounded until the owner sets a limit.
    private int _receiveLimit = int.MaxValue;
    private string _frame;
    private int _frameNext;
    private readonly System.Buffers.ArrayBufferWriter<byte> _received = new(4 * 1024);
    private bool _frameBinary;
    private int _heldTicks;

    // When the oldest pending message was queued: a hold is bounded by this duration as well as by
    // the count of flush attempts, and it is anchored where the hold begins rather than where the
    // wait is re-tested.
    double _pendingSince = Double.NaN;

    /// <summary>The most flush attempts a pending batch may wait through before it is sent as it stands.</summary>
    public const int MaxHeldTicks = 4;

    public BatchingLink(IPeerLink inner) => _inner = inner;

    public IPeerLink Inner => _inner;

    public string Label => _inner.Label;
    public bool IsOpen => _inner.IsOpen;
    public string VerifiedIdentity => _inner.VerifiedIdentity;
    public string RemoteAddress => _inner.RemoteAddress;

    /// <inheritdoc/>
    public bool CarriesBinary => _inner.CarriesBinary;

    /// <inheritdoc/>
    public void LimitReceive(int maximumBytes)
    {
        _receiveLimit = maximumBytes;
        _inner.LimitReceive(maximumBytes);
    }

    /// <summary>The length of the last message refused as too large or not inflatable, so the receive loop's error says what was refused.</summary>
    public int ReceivedOversized { get; private set; }

    /// <inheritdoc/>
    public double BatchSeconds => _inner.BatchSeconds;

    /// <inheritdoc/>
    public System.Threading.Tasks.Task<Transport.RtcPeerOptions> PrepareRtcAsync() =>
        _inner.PrepareRtcAsync();

    /// <summary>
    /// Pending text characters and pending binary bytes are summed into one figure.
    /// </summary>
    public int QueuedSendCharacters => _inner.QueuedSendCharacters + _pending.Length + _pendingBytes.WrittenCount;
    public double QueuedSendSeconds => _inner.QueuedSendSeconds;
    public bool SharesSendQueue => _inner.SharesSendQueue;

    // Set once the peer has advertised the matching capability; until then both are false, which
    // is what an old peer needs.
    public bool PeerUnpacks { get; set; }
    public bool PeerInflates { get; set; }

    /// <summary>
    /// The peer accepts binary batch frames and packed messages as bytes.
    /// </summary>
    public bool PeerTakesBinary { get; set; }

    // Diagnostics: how often a batch actually carried more than one message.
    public long BatchesSent { get; private set; }
    public long BatchedMessages { get; private set; }

    /// <summary>
    /// A batch interval of zero turns packing off, even toward a peer that unpacks.
    /// </summary>
    private bool Packing => PeerUnpacks && _inner.BatchSeconds > 0;

    public void Send(string message)
    {
        // Where the peer inflates, a large JSON message is compressed first: a binary peer takes it
        // as bytes, any other as a wrapped Base64 string.
        if (PeerInflates && message.Length >= InflateMinimumCharacters && message[0] == '{')
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(message);
            byte[] raw = Transport.MessageCompression.TryPack(data);
            if (raw is not null)
            {
                if (PeerTakesBinary)
                {
                    SendPacked(raw);
                    return;
                }
                message = PackedPrefix + System.Convert.ToBase64String(raw) + PackedSuffix;
            }
        }

        if (!Packing) { _inner.Send(message); return; }

        if (PeerTakesBinary)
        {
            if (LinkBytes.Is(message))
            {
                // Binary kinds hold one char per byte, so Latin1 maps them back to bytes one to
                // one. Frames of up to 4096 bytes go on the stack.
                Span<byte> frame = message.Length <= 4096 ? stackalloc byte[message.Length] : new byte[message.Length];
                System.Text.Encoding.Latin1.GetBytes(message, frame);
                AddBinary(frame);
                return;
            }

            int bytes = System.Text.Encoding.UTF8.GetByteCount(message);
            // Pending items are flushed first so the large message does not overtake them.
            if (bytes > 32_768) { Flush(); _inner.Send(message); return; }
            // Ten bytes are reserved for the item's length header.
            if (WillOverflow(bytes)) Flush();
            AppendItem(bytes);
            System.Text.Encoding.UTF8.GetBytes(message, _pendingBytes.GetSpan(bytes));
            _pendingBytes.Advance(bytes);
            _pendingMessages++;
            return;
        }

        // An enormous message, an empty one, or one containing the separator goes alone.
        if (message.Length > 32_768 || message.Length == 0 || message.Contains(Separator))
        {
            Flush();
            _inner.Send(message);
            return;
        }

        // The extra one is the separator that precedes every pending message.
        if (_pending.Length + 1 + message.Length > MaxBatchCharacters)
        {
            Flush();
        }

        _pending.Append(Separator).Append(message);
        _pendingMessages++;
    }

    public void SendBytes(System.ReadOnlySpan<byte> frame)
    {
        if (!Packing || !PeerTakesBinary)
        {
            // Pending messages go out before this frame so that order is kept.
            if (Packing) Flush();
            _inner.SendBytes(frame);
            return;
        }

        AddBinary(frame);
    }

    void SendPacked(byte[] packed)
    {
        byte[] frame = new byte[1 + packed.Length];
        frame[0] = 2; // Packed.
        packed.CopyTo(frame, 1);
        // A packed frame joins the batch under the same 32,768-byte cap as other binary items. A
        // larger one flushes the batch and goes alone.
        if (Packing && frame.Length <= 32_768)
        {
            AddBinary(frame);
            return;
        }
        if (Packing) Flush();
        _inner.SendBytes(frame);
    }

    // Each item is a varint length followed by its bytes, after a one-byte batch marker.
    void AddBinary(System.ReadOnlySpan<byte> frame)
    {
        if (frame.Length > 32_768)
        {
            Flush();
            _inner.SendBytes(frame);
            return;
        }

        if (WillOverflow(frame.Length)) Flush();
        AppendItem(frame.Length);
        frame.CopyTo(_pendingBytes.GetSpan(frame.Length));
        _pendingBytes.Advance(frame.Length);
        _pendingMessages++;
    }

    bool WillOverflow(int length) =>
        _pendingBytes.WrittenCount + 10 + length > MaxBatchCharacters;

    void AppendItem(int length)
    {
        if (_pendingBytes.WrittenCount == 0)
        {
            _pendingBytes.GetSpan(1)[0] = 3; // Binary batch.
            _pendingBytes.Advance(1);
        }
        _pendingBytes.Advance(Transport.WireVarint.Write(_pendingBytes.GetSpan(10), (ulong)length));
    }

    /// <summary>Send what is pending once it has waited the link's batch interval or <see cref="MaxHeldTicks"/> attempts, or at once when forced.</summary>
    public void FlushDue(double now, bool force = false)
    {
        if (_pendingMessages == 0) return;

        if (double.IsNaN(_pendingSince)) _pendingSince = now;
        // Only unforced calls count as held attempts. The hold ends on the fourth attempt, or once
        // the batch interval has passed since the first message was queued. The 1e-9 keeps
        // rounding from missing an interval that elapsed exactly. With an interval of 0.05, a
        // batch queued at 1.00 goes out no later than the first call at or after 1.05.
        if (!force && ++_heldTicks < MaxHeldTicks && !(now - _pendingSince >= _inner.BatchSeconds - 1e-9))
            return;
        Flush();
    }

    public void Flush()
    {
        if (_pendingMessages == 0) return;

        if (_pendingBytes.WrittenCount > 0)
        {
            FlushBinary();
        }
        else if (_pendingMessages == 1)
        {
            // A single message is sent without its leading separator, so it arrives as an
            // unbatched message and is not counted as a batch.
            _inner.Send(_pending.ToString(1, _pending.Length - 1));
        }
        else
        {
            _inner.Send(_pending.ToString());
            BatchesSent++;
            BatchedMessages += _pendingMessages;
        }
        _pending.Clear();
        _pendingMessages = 0;
        _pendingSince = Double.NaN;
        _heldTicks = 0;
    }

    void FlushBinary()
    {
        System.ReadOnlySpan<byte> items = _pendingBytes.WrittenSpan;
        if (_pendingMessages == 1)
        {
            // Skip the batch marker and the length header. A lone item then goes out as it would
            // have unbatched: as bytes for a binary kind, and as text otherwise.
            int position = 1;
            _ = Transport.WireVarint.TryRead(items, ref position, out ulong _);
            ReadOnlySpan<byte> message = items.Slice(position);
            if (LinkBytes.Is(message)) _inner.SendBytes(message);
            else _inner.Send(System.Text.Encoding.UTF8.GetString(message));
        }
        else
        {
            _inner.SendBytes(items);
            BatchesSent++;
            BatchedMessages += _pendingMessages;
        }
        // Resetting the count keeps the buffer's capacity for the next batch.
        _pendingBytes.ResetWrittenCount();
    }

    public bool TryReceive(out string message)
    {
        for (;;)
        {
            // A batch already opened: deliver its parts one at a time, so the caller's loop and
            // the character bound both apply to them as if they had arrived alone.
            if (_frame is not null)
            {
                // A failed cut has already cleared the frame, so the loop moves on to the next
                // inner message. A part that cannot be inflated is dropped the same way.
                if (!(_frameBinary ? TryCutBinary(out message) : TryCut(out message))) continue;
                if (!Unpack(ref message)) continue;
                return true;
            }

            if (!_inner.TryReceive(out message)) return false;

            // A refusal ends this call with false rather than moving on to the next message.
            if (message.Length > _receiveLimit)
            {
                // A frame past the receive limit is refused before it is split; the receive loop
                // reports it from ReceivedOversized.
                ReceivedOversized = message.Length;
                message = null;
                return false;
            }
            // A message that does not begin with the separator is delivered as it came: real
            // batches are only ever formed against a peer that advertised the capability, but an
            // old client's reply must still pass through untouched.
            if (LinkBytes.IsKind(message, 3))
            {
                _frame = message;
                _frameNext = 1;
                _frameBinary = true;
            }
            else if (message.Length == 0 || message[0] != Separator)
            {
                if (!Unpack(ref message)) continue;
                return true;
            }
            else
            {
                _frame = message;
                _frameNext = 1;
                _frameBinary = false;
            }
        }
    }

    /// <summary>
    /// Deliver a packed message as it came instead of inflating it: set by the link's owner for a
    /// datagram that arrived on an unreliable channel.
    /// </summary>
    public bool KeepPacked { get; set; }

    public static bool IsPacked(string message) =>
        LinkBytes.IsKind(message, 2)
        || (message.Length >= PackedPrefix.Length + PackedSuffix.Length
            && message.StartsWith(PackedPrefix, StringComparison.Ordinal)
            && message.EndsWith(PackedSuffix, StringComparison.Ordinal));

    bool Unpack(ref string message)
    {
        if (!IsPacked(message) || KeepPacked) return true;
        // Even with no receive limit set, inflation stops at 16,777,216 bytes.
        int limit = _receiveLimit == Int32.MaxValue ? 16_777_216 : _receiveLimit;
        if (TryInflate(message, limit, out string text)) { message = text; return true; }
        // The message is dropped, and its length is recorded for the receive loop.
        ReceivedOversized = message.Length;
        return false;
    }

    /// <summary>Inflate a packed message of either shape, bounded by the size the caller will accept.</summary>
    public static bool TryInflate(string message, int maximumBytes, out string text)
    {
        text = "";
        byte[] raw;
        if (LinkBytes.IsKind(message, 2))
        {
            // The kind byte is dropped, and the rest holds one byte per char.
            raw = new byte[message.Length - 1];
            System.Text.Encoding.Latin1.GetBytes(message.AsSpan(1), raw);
        }
        else
        {
            // IsPacked guarantees the string is long enough for both slices. Bad Base64 is refused
            // here rather than thrown to the caller.
            try { raw = System.Convert.FromBase64String(message[PackedPrefix.Length..^PackedSuffix.Length]); }
            catch (System.FormatException) { return false; }
        }
        // Bounded by the caller's limit and by the compression's own ceiling.
        if (!Transport.MessageCompression.TryUnpack(raw,
                Math.Min(maximumBytes, 16_777_216), out byte[] data)
            || !System.Text.Unicode.Utf8.IsValid(data)) return false;
        text = System.Text.Encoding.UTF8.GetString(data);
        return true;
    }

    bool TryCut(out string message)
    {
        string batch = _frame;
        // The bound is inclusive so that a final part with no trailing separator is still reached,
        // with next set to the frame's length.
        while (_frameNext <= batch.Length)
        {
            int start = _frameNext;
            int next = batch.IndexOf(Separator, start);
            if (next < 0) next = batch.Length;
            _frameNext = next + 1;
            if (next == start) continue; // A doubled separator splits nothing.
            message = batch.Substring(start, next - start);
            if (_frameNext > batch.Length) _frame = null; // That was the last one.
            return true;
        }
        _frame = null;
        message = null;
        return false;
    }

    bool TryCutBinary(out string message)
    {
        string batch = _frame;
        while (TryNextItem(batch, ref _frameNext, _received, out message))
        {
            // A null message is an item that was skipped, and the batch goes on.
            if (message is null) continue;
            if (_frameNext >= batch.Length) _frame = null;
            return true;
        }
        _frame = null;
        message = null;
        return false;
    }

    // An item that is neither a known binary kind nor valid UTF-8 has a length but no message, so
    // it is skipped without ending the batch.
    internal static bool TryNextItem(string frame, ref int next, System.Buffers.ArrayBufferWriter<byte> scratch, out string message)
    {
        message = null;
        if (next >= frame.Length) return false;

        Span<byte> header = stackalloc byte[10];
        // The length header is read from at most ten chars, and from fewer near the end of the
        // frame.
        int available = Math.Min(header.Length, frame.Length - next);
        System.Text.Encoding.Latin1.GetBytes(frame.AsSpan(next, available), header);
        int position = 0;
        // A header that cannot be read, a zero length, or a length past the frame's end stops the
        // batch, and whatever follows is discarded.
        if (!Transport.WireVarint.TryRead(header[..available], ref position, out ulong length)
            || length == 0
            || length > (ulong)(frame.Length - next - position))
            return false;

        ReadOnlySpan<char> item = frame.AsSpan(next + position, (int)length);
        next += position + (int)length;
        // Kind 2 is passed on still packed, and TryReceive inflates it.
        if (item[0] == 1 || item[0] == 2 || item[0] == 4)
        {
            // Binary kinds are delivered as they came, one char per byte.
            message = item.ToString();
            return true;
        }
        // A batch nested inside a batch is skipped.
        if (item[0] == 3) return true;

        scratch.ResetWrittenCount();
        // GetSpan may return more than was asked for, so it is trimmed to the item's length.
        Span<byte> encoded = scratch.GetSpan(item.Length)[..item.Length];
        System.Text.Encoding.Latin1.GetBytes(item, encoded);
        // An item that is not valid UTF-8 leaves the message null, which the callers skip.
        if (System.Text.Unicode.Utf8.IsValid(encoded))
        {
            message = System.Text.Encoding.UTF8.GetString(encoded);
        }
        return true;
    }

    // Test support: split a batch exactly as TryReceive would, without a connection behind it.
    internal static void Split(string batch, System.Collections.Generic.List<string> into)
    {
        var scratch = new System.Buffers.ArrayBufferWriter<byte>(256);
        // Position 0 holds the batch marker.
        int next = 1;
        while (TryNextItem(batch, ref next, scratch, out string message))
        {
            if (message is not null) into.Add(message);
        }
    }

    public void Close()
    {
        // Pending messages are sent before the inner link closes; otherwise they would be lost.
        Flush();
        _inner.Close();
    }

    public bool WaitUntilClosed(System.TimeSpan timeout) => _inner.WaitUntilClosed(timeout);
}
