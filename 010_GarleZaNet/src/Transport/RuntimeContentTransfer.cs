/*
 * Streams one checkpoint payload from the host to its peer and paces the flow in both directions.
 * TryStart arms a send, and each Pump call refills a byte budget, enforces the timeouts, sends any
 * pending reply, grants credit on the receiving side, and then sends a manifest followed by chunks
 * up to the granted credit. Pump times must never decrease. All packets are built in one shared
 * buffer behind a 24-byte header. Failure is sticky: it keeps its first reason and clears all
 * transfer state.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GarleZa.Net.Transport;

// Moves checkpoint content from the host to its peer. The host owns at most
// one live transfer, and every transfer is bounded in size and duration.
internal sealed partial class RuntimeContentTransfer : IDisposable
{
    private const uint Magic = 0x54434652;
    private const byte Version = 1;
    private const byte Manifest = 1;
    private const byte Chunk = 2;
    private const byte Accepted = 3;
    private const byte Refused = 4;
    private const byte Credit = 5;

    internal const int MaximumWindowPackets = 32;
    /// <summary>
    /// Header layout: magic at 0, version at 4, kind at 5, transfer id at 8, a 32-bit value at 16,
    /// and bytes 20 to 23 for the credit limit. A manifest adds the 32-byte digest (24 + 32 = 56),
    /// and a chunk packet is at most 24 + 1136 = 1160 bytes.
    /// </summary>
    internal const int HeaderBytes = 24;
    internal const int ManifestBytes = 56;
    internal const int ChunkBytes = 1136;
    internal const int MaxPacketsPerPump = 8;
    internal const int BytesPerSecond = 512 * 1024;
    internal const double MaximumTransferSeconds = 60;
    internal const double ManifestRetrySeconds = 3;
    internal const double MaximumLifetimeSeconds = 10 * 60;

    private readonly PacketSession _session;
    private readonly uint _generation;
    private readonly int _maximumBytes;
    private readonly byte[] _packet = new byte[HeaderBytes + ChunkBytes];
    private readonly byte[] _digest = new byte[32];
    private CheckpointPayload? _source;
    private byte[]? _incoming;
    private IncrementalHash? _hash;
    private ulong _transferId;
    private ulong _nextId = 1;
    private ulong _lastReceived;
    private ulong _firstId;
    private int _offset;
    private int _credit;
    private int _acknowledged;
    private int _granted;
    private int _lastCredit;
    private bool _manifestSent;
    private bool _disposed;
    private byte _reply;
    private int _replyLength;
    private double _now;
    private double _startedAt;
    private double _lastProgressAt;
    private double _manifestAt;
    /// <summary>
    /// Byte budget capped at 9600. A full 1160-byte chunk costs 1174, so a full budget covers eight
    /// chunks (9392), matching MaxPacketsPerPump.
    /// </summary>
    private double _tokens = 9600;

    internal ulong LastAcknowledgedTransfer { get; private set; }
    internal ulong LastAdmittedTransfer { get; private set; }
    internal ulong LastRejectedTransfer { get; private set; }
    internal int ManifestRetries { get; private set; }
    internal string? FailureReason { get; private set; }
    internal int RetainedBytes => _source?.Length ?? _incoming?.Length ?? 0;
    internal int TransferredBytes => _offset;
    internal bool Sending => _source != null;

    internal RuntimeContentTransfer(PacketSession session, int maximumBytes, double now)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The session must be playable, the size within 1 byte to 64 MiB, and the clock finite and
        // non-negative.
        if (!session.CanPlay || maximumBytes is < 1 or > 64 * 1024 * 1024 ||
            !double.IsFinite(now) || now < 0)
        {
            throw new ArgumentException("Content requires a live admitted route and bounded size.");
        }
        _session = session;
        // The session generation is captured so that a later route replacement can be detected in
        // Current.
        _generation = session.Generation;
        _maximumBytes = maximumBytes;
        _now = now;
    }

    internal bool TryStart(CheckpointPayload payload, out ulong transferId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        transferId = 0;
        // Only the host may send, and only one transfer at a time. Ids stop just short of
        // ulong.MaxValue.
        if (!Current() || !_session.IsHost || _source != null || payload.Length > _maximumBytes ||
            _nextId == ulong.MaxValue)
        {
            return false;
        }
        _source = payload;
        transferId = _transferId = _nextId++;
        // NaN defers the start clock to the next Pump, which supplies the real time.
        _startedAt = double.NaN;
        _offset = _credit = _acknowledged = 0;
        _manifestSent = false;
        // Remembers the first id so that manifest retries under new ids do not count as progress.
        _firstId = transferId;
        return true;
    }

    internal void Pump(double now)
    {
        if (!double.IsFinite(now) || now < _now) throw new ArgumentOutOfRangeException(nameof(now));
        // Refills at 512 KiB per second of elapsed time. For example, 2 ms adds about 1049 bytes,
        // up to the 9600 cap.
        _tokens = Math.Min(9600, _tokens + (now - _now) * BytesPerSecond);
        _now = now;
        if (!Current()) return;
        if (_source != null || _incoming != null || _reply != 0)
        {
            if (double.IsNaN(_startedAt)) _startedAt = _lastProgressAt = now;
            // Fails after 60 seconds without progress or 10 minutes in total.
            if (now - _lastProgressAt >= MaximumTransferSeconds || now - _startedAt >= MaximumLifetimeSeconds)
            {
                Fail("Runtime content transfer timed out.");
                return;
            }
        }
        if (_reply != 0)
        {
            WriteHeader(_reply, _replyLength);
            _digest.CopyTo(_packet.AsSpan(HeaderBytes));
            // The reply is cleared only once it is sent, so a blocked send is retried on the next
            // Pump.
            if (_session.TrySendGame(PacketLane.Control, _packet.AsSpan(0, ManifestBytes)) == PacketSendResult.Sent)
            {
                _reply = 0;
            }
        }
        if (_incoming != null && _lastCredit != _offset)
        {
            // Grants at most 32 chunks (fewer if the session's checkpoint capacity is lower)
            // beyond the current offset, clipped to the payload length. For example, offset 0,
            // capacity 40 and length 100000 give 36352.
            int allowed = Math.Min(_incoming.Length,
                _offset + Math.Min(MaximumWindowPackets, _session.CheckpointCapacity) * ChunkBytes);
            WriteHeader(Credit, _offset);
            BinaryPrimitives.WriteInt32LittleEndian(_packet.AsSpan(20), allowed);
            // The grant is recorded only on success, so an unsent credit is rebuilt and retried
            // later.
            if (_session.TrySendGame(PacketLane.Control, _packet.AsSpan(0, HeaderBytes)) == PacketSendResult.Sent)
            {
                _lastCredit = _offset;
                _granted = allowed;
            }
        }
        if (_source == null) return;
        // Start a fresh id only after a prior manifest produced no credit and
        // the receiver has had time to answer it.
        if (_manifestSent && _credit == 0 && now - _manifestAt >= ManifestRetrySeconds && _nextId != ulong.MaxValue)
        {
            _transferId = _nextId++;
            _manifestSent = false;
            ManifestRetries++;
        }
        for (int count = 0; count < MaxPacketsPerPump; count++)
        {
            // Before the manifest the body is empty. Afterwards each chunk is the lesser of 1136
            // bytes and what remains.
            int bodyBytes = _manifestSent ? Math.Min(ChunkBytes, _source.Length - _offset) : 0;
            // Stops once everything is sent or the next chunk would pass the granted credit.
            if (_manifestSent && (bodyBytes == 0 || _offset + bodyBytes > _credit)) break;
            int packetBytes = _manifestSent ? HeaderBytes + bodyBytes : ManifestBytes;
            // Stops before a send that would overdraw the budget. The budget is charged only after
            // a successful send.
            if (_tokens < packetBytes + 14) break;
            WriteHeader(_manifestSent ? Chunk : Manifest, _manifestSent ? _offset : _source.Length);
            if (_manifestSent)
            {
                _source.Bytes.Slice(_offset, bodyBytes).CopyTo(_packet.AsSpan(HeaderBytes));
            }
            else
            {
                _source.Digest.CopyTo(_packet.AsSpan(HeaderBytes));
            }
            if (_session.TrySendGame(PacketLane.Bulk, _packet.AsSpan(0, packetBytes)) !=
                PacketSendResult.Sent)
            {
                break;
            }
            _tokens -= packetBytes + 14;
            // Manifests resent under retry ids do not refresh the progress time, so a peer that
            // never answers still hits the 60-second timeout.
            if (_manifestSent || _transferId == _firstId) _lastProgressAt = _now;
            if (_manifestSent)
            {
                _offset += bodyBytes;
            }
            else
            {
                _manifestSent = true;
                _manifestAt = _now;
            }
        }
    }

    internal static bool IsContent(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    private bool Current()
    {
        if (_disposed || FailureReason != null) return false;
        if (_session.Generation == _generation && _session.CanPlay) return true;
        // A retired route fails without aborting, because the session belongs to another
        // generation.
        Fail("Runtime content route retired.", false);
        return false;
    }

    private RuntimeContentReceive Invalid()
    {
        Fail("Invalid runtime content transfer.");
        return RuntimeContentReceive.Invalid;
    }

    private void WriteHeader(byte kind, int value)
    {
        // Clears the header first, so bytes not written below, including the credit limit field,
        // go out as zero.
        _packet.AsSpan(0, HeaderBytes).Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(_packet, Magic);
        _packet[4] = Version;
        _packet[5] = kind;
        BinaryPrimitives.WriteUInt64LittleEndian(_packet.AsSpan(8), _transferId);
        BinaryPrimitives.WriteInt32LittleEndian(_packet.AsSpan(16), value);
    }

    private void Fail(string reason, bool abort = true)
    {
        // Keeps the first failure reason. The transfer state is cleared every time.
        FailureReason ??= reason;
        _source = null;
        _incoming = null;
        _reply = 0;
        _hash?.Dispose();
        _hash = null;
        LastAcknowledgedTransfer = 0;
        // Aborts only the session generation this transfer belongs to.
        if (abort && _session.Generation == _generation) _session.Abort(reason);
    }

    public void Dispose()
    {
        // Unlike Fail, disposing never aborts the session and leaves FailureReason unset.
        _disposed = true;
        _source = null;
        _incoming = null;
        _reply = 0;
        _hash?.Dispose();
        _hash = null;
        LastAcknowledgedTransfer = 0;
    }
}
