/*
 * Moves one checkpoint byte payload over a PacketSession, with the host side sending and the other
 * side receiving, and checks it against a SHA-256 digest. The sender first sends a manifest
 * holding the length and digest, then sends chunks only up to the credit the receiver grants. The
 * receiver accepts chunks strictly in order, hashes them as they arrive and answers with credit
 * packets carrying its acknowledged offset and window end. Payloads of at least 64 KiB on sessions
 * that carry large frames use bigger frames tagged with the route generation, paced by an
 * in-flight limit that grows while measured queueing delay stays low and shrinks when it rises.
 * All work happens in Pump, which must be called with non-decreasing times; a receiver then calls
 * TryInstall once Complete, and a failure releases buffers and may abort the session.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GarleZa.Net.Transport;

internal sealed class CheckpointTransfer : IDisposable
{
    /// <summary>
    /// Upper bound for any payload and for a receiver's maximumBytes; the constructor rejects
    /// limits outside 1 to this value.
    /// </summary>
    internal const int MaximumBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Most small packets (manifest or chunks) a sender emits per Pump; large frames are bounded
    /// only by tokens, credit and the in-flight limit.
    /// </summary>
    internal const int MaxPacketsPerPump = 32;
    /// <summary>
    /// Token refill rate for small packets; large mode refills at LargeBytesPerSecond instead.
    /// </summary>
    internal const int BytesPerSecond = 1024 * 1024;
    /// <summary>
    /// Small header: type, version, flags, a zero byte, the 16-byte checkpoint id and a 32-bit
    /// offset; credit packets are the same size and carry id, acknowledged offset and window end.
    /// </summary>
    private const int HeaderBytes = 24;
    /// <summary>
    /// Manifest is the small header plus the 32-byte SHA-256 digest, with the total length in the
    /// offset field.
    /// </summary>
    private const int ManifestBytes = 56;
    internal const int ChunkBytes = 1136;
    private const byte Manifest = 1;
    private const byte Chunk = 2;
    private const byte Version = 1;
    /// <summary>
    /// A receiver grants at most this many small chunks per window (128 × 1136 = 145408 bytes), and
    /// the sender rejects wider credit.
    /// </summary>
    internal const int MaximumWindowPackets = 128;
    private const byte LargeFlag = 1;
    /// <summary>
    /// Large header adds the 32-bit route generation after the small header, so a receiver can skip
    /// frames from another route.
    /// </summary>
    internal const int LargeHeaderBytes = 28;
    internal const int LargeChunkBytes = 32740;
    /// <summary>
    /// Widest credit window in large mode, and the ceiling for the in-flight limit.
    /// </summary>
    internal const int LargeWindowBytes = 2097152;
    internal const int LargeBytesPerSecond = 4 * 1024 * 1024;
    private const int LargeBurstBytes = 64 * 1024;
    /// <summary>
    /// Above this many seconds of estimated queueing, on this route or among other transfers, the
    /// queue counts as rising.
    /// </summary>
    internal const double LargeQueueDelaySeconds = 0.2;
    /// <summary>
    /// A recent queueing estimate above this shrinks the limit; a rate-probe frame slower than the
    /// least round trip by this much resets the baseline.
    /// </summary>
    internal const double LargeShrinkDelaySeconds = 0.15;
    internal const double LargeGrowDelaySeconds = 0.05;
    internal const double LargeRecentWindowSeconds = 0.5;
    /// <summary>
    /// Window for the samples of other transfers' queue delay supplied through SharedQueueSeconds.
    /// </summary>
    private const double SharedWindowSeconds = 0.75;
    internal const double SharedQueueDelaySeconds = 0.2;
    /// <summary>
    /// Capacity of the ring of sent large frames; when full the oldest entry is dropped.
    /// </summary>
    private const int SentFrameSlots = 256;
    internal const int LargeInitialInFlightBytes = 256 * 1024;
    internal const int LargeSharedInitialInFlightBytes = 128 * 1024;
    internal const int LargeLeastInFlightBytes = 16 * 1024;
    internal const int LargeLeastFrameBytes = 8 * 1024;
    /// <summary>
    /// Target time to put one large frame on the wire at the measured delivery rate; also the
    /// growth threshold for each queue estimate.
    /// </summary>
    internal const double LargeFrameSeconds = 0.05;
    private const int LargeFirstFrameBytes = 16 * 1024;
    /// <summary>
    /// Payloads shorter than this stay on small packets even when the session carries large frames.
    /// </summary>
    internal const int LargeFramesFromBytes = 64 * 1024;
    private readonly PacketSession _session;
    private readonly uint _generation;
    private readonly RouteCheckpoint? _outgoing;
    private readonly int _maximumBytes;
    /// <summary>
    /// Shared scratch for building small packets and credits and for reading received ones; sized
    /// for the largest small chunk.
    /// </summary>
    private readonly byte[] _packet = new byte[HeaderBytes + ChunkBytes];
    /// <summary>
    /// Digest announced in the received manifest, compared once the last byte arrives.
    /// </summary>
    private readonly byte[] _digest = new byte[32];
    private RouteCheckpoint? _incoming;
    private IncrementalHash _hash;
    private CheckpointPayload _source;
    /// <summary>
    /// Receiver's buffer, allocated at the manifest's declared length.
    /// </summary>
    private byte[] _data;
    /// <summary>
    /// Next byte to send (sender) or to receive (receiver); both sides advance it only in order.
    /// </summary>
    private int _offset;
    /// <summary>
    /// Sender: highest offset the receiver has acknowledged; never decreases.
    /// </summary>
    private int _acknowledged;
    /// <summary>
    /// Sender: end of the latest credit window; sends never pass it.
    /// </summary>
    private int _credit;
    /// <summary>
    /// Receiver: end of the window last granted; a chunk reaching past it fails the transfer.
    /// </summary>
    private int _granted;
    /// <summary>
    /// Receiver's offset when it last sent credit; starting at -1 lets the first credit go out at
    /// offset zero.
    /// </summary>
    private int _lastCredit = -1;
    private bool _manifestSent;
    private bool _disposed;
    /// <summary>
    /// Time of the latest Pump, used as the clock for all measurements.
    /// </summary>
    private double _lastPump;
    /// <summary>
    /// Token bucket in bytes, refilled in Pump and capped at BurstBytes.
    /// </summary>
    private double _tokens;
    private bool _large;
    private byte[] _largeFrame;
    /// <summary>
    /// Bytes a large sender may have sent beyond the acknowledged offset.
    /// </summary>
    private int _inFlightLimit;
    /// <summary>
    /// Ring of sent large frames: offset reached after the frame, send time, and whether it was a
    /// rate probe sent with nothing outstanding.
    /// </summary>
    private (int Through, double SentAt, bool Flagged)[] _sentFrames;
    private int _rateMarkBytes;
    private int _sentHead;
    private int _sentCount;
    /// <summary>
    /// Session round-trip sample count already consumed, so each heartbeat sample is recorded once.
    /// </summary>
    private long _heartbeatsSeen;
    /// <summary>
    /// Least round trip seen; the base delay that queueing estimates subtract.
    /// </summary>
    private double _leastRoundTrip = double.PositiveInfinity;
    /// <summary>
    /// Time of the latest shrink; negative infinity lets the first shrink happen at once.
    /// </summary>
    private double _limitHalvedAt = double.NegativeInfinity;
    /// <summary>
    /// Smoothed delivery rate in bytes per second; NaN until two rate marks are far enough apart.
    /// </summary>
    private double _deliveryRate = double.NaN;
    private double _rateMarkAt = double.NaN;
    private WindowMinimum _roundTrips = WindowMinimum.Empty;
    private WindowMinimum _sharedQueue = WindowMinimum.Empty;
    private double _sharedQueueLeast = double.PositiveInfinity;
    /// <summary>
    /// Last six round-trip samples from acknowledged frames, overwritten in turn; slots not yet
    /// written hold zero.
    /// </summary>
    private readonly double[] _latestFrames = new double[6];
    private const int LatestFrameSamples = 6;
    private int _latestFrameAt;

    /// <summary>
    /// Set by the caller to other transfers' queue delay; a large sender samples it on each Pump,
    /// and while it is finite growth is halved.
    /// </summary>
    internal double SharedQueueSeconds { get; set; } = double.NaN;

    internal double StartedAt { get; private set; } = double.NaN;

    internal double FinishedAt { get; private set; } = double.NaN;

    /// <summary>
    /// Role follows outgoing: a checkpoint means sending and needs the host side with that
    /// checkpoint offered, null means receiving on a non-host side; either way the session must be
    /// live, routed and not yet playable.
    /// </summary>
    private CheckpointTransfer(
        PacketSession session,
        RouteCheckpoint? outgoing,
        int maximumBytes,
        double now,
        CheckpointPayload source = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (maximumBytes is < 1 or > MaximumBytes)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        if (!double.IsFinite(now) || now < 0.0)
            throw new ArgumentOutOfRangeException(nameof(now));
        if (session.Generation == 0 || session.IsDisposed || session.NeedsRoute || session.CanPlay ||
            session.IsHost != outgoing.HasValue ||
            (outgoing.HasValue && session.OfferedCheckpoint != outgoing)) {
            throw new ArgumentException("A checkpoint transfer requires its attached synchronizing route.");
        }

        _session = session;
        _generation = session.Generation;
        _outgoing = outgoing;
        _maximumBytes = maximumBytes;
        _lastPump = now;
        _source = source;
        // A sender picks frame mode from the payload length now; a receiver waits for the
        // manifest.
        _large = source is not null && UsesLargeFrames(session, source.Length);
        // A session whose large frame size is exactly 12288 bytes starts with the smaller 128 KiB
        // limit.
        _inFlightLimit = session.LargeFrameBytes == 12288 ?
            LargeSharedInitialInFlightBytes : LargeInitialInFlightBytes;
        // The bucket starts full so the manifest and first chunks need not wait for refill.
        _tokens = BurstBytes;
    }

    internal bool LargeFrames => _large;

    private static bool UsesLargeFrames(PacketSession session, int length) =>
        session.CarriesLargeFrames && length >= LargeFramesFromBytes;

    internal int InFlightLimit => _inFlightLimit;

    /// <summary>
    /// Lets the caller supply a round-trip estimate before any is measured; only finite positive
    /// values that lower the minimum count.
    /// </summary>
    internal void SeedRoundTrip(double seconds)
    {
        if (double.IsFinite(seconds) && seconds > 0.0)
            _leastRoundTrip = Math.Min(_leastRoundTrip, seconds);
    }

    private bool QueueRising => RecentQueueSeconds(false) > LargeQueueDelaySeconds || OthersQueueSeconds > LargeQueueDelaySeconds;

    private double OthersQueueSeconds {
        get {
            // Recent minimum of other transfers' queue delay less the least ever reported, so
            // standing delay is not counted; zero when no sample is recent enough.
            var other = _sharedQueue.Value(_lastPump, SharedWindowSeconds);
            return double.IsFinite(other) ? other - _sharedQueueLeast : 0.0;
        }
    }

    /// <summary>
    /// Minimum round trip in the recent window less the least round trip, and with includeFrames
    /// also less two frame times. Example: recent 0.18 s, least 0.05 s, frame 0.02 s gives 0.13 s,
    /// or 0.09 s with frames. Falls back to the session's route delay when the window is empty, and
    /// gives zero while either value is unknown.
    /// </summary>
    private double RecentQueueSeconds(bool includeFrames)
    {
        var recent = _roundTrips.Value(_lastPump, RecentWindowSeconds);
        if (!double.IsFinite(recent))
            recent = _session.RouteDelaySeconds;
        if (!double.IsFinite(_leastRoundTrip) || !double.IsFinite(recent) || recent <= 0.0)
            return 0.0;
        return recent - _leastRoundTrip - (includeFrames ? 2.0 * FrameSeconds : 0.0);
    }

    /// <summary>
    /// The recent window spans at least half a second, longer when the least round trip exceeds
    /// that.
    /// </summary>
    private double RecentWindowSeconds => Math.Max(LargeRecentWindowSeconds, double.IsFinite(_leastRoundTrip) ? _leastRoundTrip : 0.0);

    private void RecordRoundTrip(double seconds)
    {
        if (double.IsFinite(seconds) && seconds > 0.0)
            _roundTrips.Add(_lastPump, seconds, RecentWindowSeconds);
    }

    private double BurstBytes => _large ? LargeBurstBytes : 38400;

    internal static CheckpointTransfer Send(
        PacketSession session,
        RouteCheckpoint checkpoint,
        ReadOnlySpan<byte> bytes,
        double now) => new(session, checkpoint, MaximumBytes, now, new CheckpointPayload(bytes));

    internal static CheckpointTransfer Send(
        PacketSession session,
        RouteCheckpoint checkpoint,
        CheckpointPayload payload,
        double now)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return new(session, checkpoint, MaximumBytes, now, payload);
    }

    /// <summary>
    /// Receiver side; maximumBytes bounds the length a manifest may declare.
    /// </summary>
    internal static CheckpointTransfer Receive(
        PacketSession session,
        double now,
        int maximumBytes = MaximumBytes) =>
        new(session, null, maximumBytes, now);

    internal bool Complete { get; private set; }

    internal bool Installed { get; private set; }
    internal bool Acknowledged { get; private set; }
    internal string FailureReason { get; private set; }
    /// <summary>
    /// Bytes still held, the sender's payload or the receiver's buffer; zero after Release.
    /// </summary>
    internal int RetainedBytes => _source?.Length ?? _data?.Length ?? 0;
    internal int TransferredBytes => _offset;
    internal int AcknowledgedBytes => _acknowledged;
    /// <summary>
    /// Set when the manifest is sent or received.
    /// </summary>
    internal int TotalBytes { get; private set; }

    internal RouteCheckpoint? Checkpoint => _incoming ?? _outgoing;

    /// <summary>
    /// Refills tokens, checks the route, pumps the session, then runs one sending or receiving
    /// step. Times must not go backwards; after disposal or failure it does nothing.
    /// </summary>
    internal void Pump(double now)
    {
        if (!double.IsFinite(now) || now < _lastPump)
            throw new ArgumentOutOfRangeException(nameof(now));
        if (_disposed || FailureReason != null)
            return;
        // Example: large mode, 10 ms since the last pump adds 41943 bytes, then the total is
        // capped at 65536.
        _tokens = Math.Min(BurstBytes, _tokens + (now - _lastPump) * (_large ? LargeBytesPerSecond : BytesPerSecond));
        _lastPump = now;
        if (_large && _outgoing.HasValue && double.IsFinite(SharedQueueSeconds)) {
            _sharedQueue.Add(now, SharedQueueSeconds, SharedWindowSeconds);
            _sharedQueueLeast = Math.Min(_sharedQueueLeast, SharedQueueSeconds);
        }
        // A new generation means the route was replaced; fail without aborting the session.
        if (_session.Generation != _generation) {
            Fail("Checkpoint route replaced.", abort: false);
            return;
        }
        _session.Pump(now);
        // A lost or closed route ends the transfer with the session's reason when it has one,
        // again without an abort.
        if (_session.NeedsRoute || _session.IsDisposed) {
            Fail(_session.FailureReason ?? "Checkpoint route closed.", abort: false);
            return;
        }
        if (Installed)
            return;
        if (_outgoing.HasValue) {
            // Once the session can play, the sender is complete; FinishedAt keeps an earlier time
            // set by the final credit.
            if (_session.CanPlay) {
                if (double.IsNaN(FinishedAt)) FinishedAt = now;
                Complete = true;
                Release();
            } else {
                Send();
                // With every byte sent, the session is told on each Pump while it cannot play yet.
                if (TotalBytes > 0 && _offset >= TotalBytes)
                    _session.NoteCheckpointSent(_generation);
            }
        } else {
            Receive();
        }
    }

    /// <summary>
    /// Data is visible only on a completed, not yet installed receiver; otherwise empty.
    /// </summary>
    internal ReadOnlyMemory<byte> ReceivedBytes =>
        _disposed || FailureReason != null || !Complete || Installed || _outgoing != null ||
        _data == null ? ReadOnlyMemory<byte>.Empty : _data;

    /// <summary>
    /// The session is handed a callback that runs install on the buffer. A refusal fails the
    /// transfer and returns false; an exception fails it and is rethrown. Either way the session is
    /// aborted only if its generation is still this transfer's.
    /// </summary>
    internal bool TryInstall(Func<ReadOnlyMemory<byte>, bool> install)
    {
        ArgumentNullException.ThrowIfNull(install);
        if (_disposed || FailureReason != null || !Complete || Installed ||
            _outgoing != null || _incoming is not { } checkpoint || _data == null) {
            return false;
        }
        try {
            if (!_session.InstallCheckpoint(_generation, checkpoint, () => install(_data))) {
                Fail(
                    "Checkpoint admission or installation refused.",
                    _session.Generation == _generation);
                return false;
            }
        } catch {
            Fail("Checkpoint installation failed.", _session.Generation == _generation);
            throw;
        }
        // Success releases the buffer, so ReceivedBytes is empty from here on.
        Installed = true;
        Release();
        return true;
    }

    /// <summary>
    /// Drains every pending credit packet first, then sends the manifest and small chunks, or hands
    /// off to SendLarge once the manifest is out in large mode.
    /// </summary>
    private void Send()
    {
        if (Complete || _source == null)
            return;
        int creditLength;
        while (_session.TryReceiveCheckpointCredit(_packet, out _, out creditLength)) {
            // A credit is exactly a small header long and names this checkpoint; anything else
            // aborts.
            if (creditLength != HeaderBytes ||
                new Guid(_packet.AsSpan(0, 16), true) != _outgoing!.Value.Id) {
                Fail("Invalid checkpoint credit.", abort: true);
                return;
            }
            var acknowledged = BinaryPrimitives.ReadInt32LittleEndian(_packet.AsSpan(16));
            var credit = BinaryPrimitives.ReadInt32LittleEndian(_packet.AsSpan(20));
            // Credit must follow the manifest, never move backwards, acknowledge only sent bytes,
            // cover no more than the payload and one window, and in small mode sit on chunk
            // boundaries unless it reaches the end. Example: 10 chunks sent, credit (5680, 90880)
            // passes: 5 chunks acknowledged, window ending after 80.
            if (!_manifestSent || acknowledged < _acknowledged || acknowledged > _offset ||
                acknowledged != _source.Length && !_large && acknowledged % ChunkBytes != 0 ||
                credit < _credit || credit < acknowledged || credit > _source.Length ||
                credit - acknowledged > (_large ? LargeWindowBytes : MaximumWindowPackets * ChunkBytes) ||
                !_large && credit != _source.Length && credit % ChunkBytes != 0) {
                Fail("Checkpoint credit exceeds the sent window.", abort: true);
                return;
            }
            Acknowledged = true;
            // Only real progress is reported and fed to the large limit, which needs the old
            // acknowledged offset, so both run before it is updated.
            if (acknowledged > _acknowledged)
                _session.RecordCheckpointProgress(_generation);
            if (_large && acknowledged > _acknowledged) AdjustInFlightLimit(acknowledged);
            _acknowledged = acknowledged;
            _credit = credit;
            // Full acknowledgement completes the sender and drops the payload.
            if (acknowledged == _source.Length) {
                FinishedAt = _lastPump;
                Complete = true;
                Release();
                return;
            }
        }
        if (_manifestSent && _large) {
            SendLarge();
            return;
        }
        for (var packets = 0; packets < MaxPacketsPerPump; packets++) {
            // First pass sends the manifest with no payload; later passes send the next chunk,
            // stopping at the payload end or the credit end.
            var length = _manifestSent ? Math.Min(ChunkBytes, _source.Length - _offset) : 0;
            if (_manifestSent && (length == 0 || _offset + length > _credit))
                return;
            var bytes = _manifestSent ? HeaderBytes + length : ManifestBytes;
            // Each packet costs its length plus 14 bytes of tokens; without enough the loop waits
            // for a later Pump.
            if (_tokens < bytes + 14)
                return;
            _packet[0] = _manifestSent ? Chunk : Manifest;
            _packet[1] = Version;
            _packet[2] = 0;
            _packet[3] = 0;
            // Id is written big-endian, matching how credits and fragments are read.
            _outgoing!.Value.Id.TryWriteBytes(_packet.AsSpan(4, 16), true, out _);
            BinaryPrimitives.WriteInt32LittleEndian(
                _packet.AsSpan(20),
                _manifestSent ? _offset : _source.Length);
            if (_manifestSent) {
                _source.Bytes.Slice(_offset, length).CopyTo(_packet.AsSpan(HeaderBytes));
            } else {
                _source.Digest.CopyTo(_packet.AsSpan(HeaderBytes));
            }
            var result = _session.TrySendCheckpoint(_packet.AsSpan(0, bytes));
            // WouldBlock leaves the state untouched, so the same packet is rebuilt next Pump.
            if (result == PacketSendResult.WouldBlock)
                return;
            if (result != PacketSendResult.Sent) {
                Fail("Checkpoint send failed.", abort: true);
                return;
            }
            _tokens -= bytes + 14;
            // With the manifest out and credit still zero, chunks wait for the receiver's first
            // credit.
            if (!_manifestSent) {
                StartedAt = _lastPump;
                TotalBytes = _source.Length;
            }
            _manifestSent = true;
            _offset += length;
        }
    }

    /// <summary>
    /// Retires sent frames covered by the new acknowledgement, taking the newest one's age as a
    /// round-trip sample, and updates the delivery rate. It then grows the limit by the newly
    /// acknowledged bytes while every queue estimate is under 0.05 s, or shrinks it when recent
    /// queueing passes 0.15 s.
    /// </summary>
    private void AdjustInFlightLimit(int received)
    {
        var measured = double.NaN;
        var rateFrame = false;
        while (_sentCount > 0 && _sentFrames[_sentHead].Through <= received) {
            measured = _lastPump - _sentFrames[_sentHead].SentAt;
            rateFrame = _sentFrames[_sentHead].Flagged;
            _sentHead = (_sentHead + 1) % SentFrameSlots;
            _sentCount--;
        }
        MeasureDeliveryRate(received);
        if (double.IsNaN(measured))
            return;
        // A probe frame much slower than the least round trip means the base delay has risen, so
        // the baseline restarts from this sample and recent history is dropped.
        if (rateFrame && measured > _leastRoundTrip + LargeShrinkDelaySeconds) {
            _leastRoundTrip = measured;
            _roundTrips = WindowMinimum.Empty;
        }
        _leastRoundTrip = Math.Min(_leastRoundTrip, measured);
        RecordRoundTrip(measured);
        var recent = RecentQueueSeconds(true);
        var frame = LatestQueueSeconds(measured);
        if (recent < LargeFrameSeconds && frame < LargeFrameSeconds &&
            OthersQueueSeconds < LargeFrameSeconds && !QueueRising) {
            // Example: limit 262144 plus 32740 newly acknowledged bytes gives 294884, or 278514
            // while a shared queue delay is set; never above 2 MiB.
            _inFlightLimit = (int)Math.Min(
                (long)LargeWindowBytes,
                _inFlightLimit + (long)(received - _acknowledged) / (double.IsFinite(SharedQueueSeconds) ? 2 : 1));
        } else if (recent > LargeShrinkDelaySeconds)
            Shrink();
    }

    /// <summary>
    /// Returns the smallest of the last six samples less the least round trip and two frame times;
    /// until six exist an unwritten zero is smallest, so the result is negative.
    /// </summary>
    private double LatestQueueSeconds(double sample)
    {
        _latestFrames[_latestFrameAt++ % LatestFrameSamples] = sample;
        var least = double.PositiveInfinity;
        for (var i = 0; i < LatestFrameSamples; i++)
            least = Math.Min(least, _latestFrames[i]);
        return least - _leastRoundTrip - 2.0 * FrameSeconds;
    }

    /// <summary>
    /// First call only sets a mark. Later calls wait at least max(0.1 s, least round trip), then
    /// keep the larger of the new rate and the old one halved every 2 seconds. Example: old 2000000
    /// over 0.5 s decays to about 1681793, which beats a new 1500000.
    /// </summary>
    private void MeasureDeliveryRate(int received)
    {
        if (double.IsNaN(_rateMarkAt)) {
            _rateMarkAt = _lastPump;
            _rateMarkBytes = received;
            return;
        }
        var interval = _lastPump - _rateMarkAt;
        if (interval < Math.Max(0.1, double.IsFinite(_leastRoundTrip) ? _leastRoundTrip : 0.1))
            return;
        var rate = (received - _rateMarkBytes) / interval;
        _deliveryRate = double.IsFinite(_deliveryRate) ?
            Math.Max(rate, _deliveryRate * Math.Pow(0.5, interval / 2.0)) : rate;
        _rateMarkAt = _lastPump;
        _rateMarkBytes = received;
    }

    /// <summary>
    /// Time to deliver one full large frame at the measured rate; zero before a rate exists.
    /// </summary>
    private double FrameSeconds => double.IsFinite(_deliveryRate) && _deliveryRate > 0.0 ?
        (LargeFrameDataBytes() + LargeHeaderBytes) / _deliveryRate : 0.0;

    /// <summary>
    /// Rate times 0.05 s, or 16 KiB before a rate, clamped between min(8 KiB, capacity) and
    /// capacity, where capacity is the session's frame size less the header, at most 32740.
    /// Example: 400000 bytes/s gives 20000 bytes.
    /// </summary>
    private int LargeFrameDataBytes()
    {
        var capacity = Math.Min(LargeChunkBytes, _session.LargeFrameBytes - LargeHeaderBytes);
        return (int)Math.Clamp(
            double.IsFinite(_deliveryRate) ? _deliveryRate * LargeFrameSeconds : LargeFirstFrameBytes,
            Math.Min(LargeLeastFrameBytes, capacity),
            capacity);
    }

    /// <summary>
    /// Halves the limit at most once per max(least round trip, 0.1 s), never below 16 KiB nor below
    /// the rate times (least round trip + 0.1 s), capped at the current limit. Example: limit
    /// 524288, rate 3000000, round trip 0.05 s gives 450000 rather than 262144.
    /// </summary>
    private void Shrink()
    {
        if (_lastPump - _limitHalvedAt < Math.Max(_leastRoundTrip, 0.1))
            return;
        var limit = Math.Max(LargeLeastInFlightBytes, _inFlightLimit / 2);
        if (double.IsFinite(_deliveryRate) && double.IsFinite(_leastRoundTrip)) {
            limit = Math.Max(limit, (int)Math.Min(_inFlightLimit, _deliveryRate * (_leastRoundTrip + 0.1)));
        }
        _inFlightLimit = limit;
        _limitHalvedAt = _lastPump;
    }

    /// <summary>
    /// Takes a new session round-trip sample if one arrived, backs off while the queue is rising,
    /// then sends frames until credit, tokens, queue or the in-flight limit stop it.
    /// </summary>
    private void SendLarge()
    {
        var roundTrip = _session.LastRoundTripSeconds;
        if (roundTrip > 0.0 && _session.RoundTripSamples != _heartbeatsSeen) {
            _heartbeatsSeen = _session.RoundTripSamples;
            _leastRoundTrip = Math.Min(_leastRoundTrip, roundTrip);
            RecordRoundTrip(roundTrip);
        }
        // With nothing outstanding, a frame still goes out even while the queue rises, so
        // acknowledgements keep arriving.
        var stalled = _offset == _acknowledged;
        if (QueueRising) {
            Shrink();
            if (!stalled)
                return;
        }
        _largeFrame ??= new byte[LargeHeaderBytes + LargeChunkBytes];
        // A rising queue keeps frames to at most 8 KiB.
        var frameData = QueueRising ? Math.Min(LargeLeastFrameBytes, LargeFrameDataBytes()) : LargeFrameDataBytes();
        while (true) {
            var chunk = Math.Min(frameData, Math.Min(_source.Length, _credit) - _offset);
            if (chunk <= 0 || _tokens < chunk + LargeHeaderBytes)
                return;
            // A frame sent with nothing outstanding skips the queue and in-flight checks and may
            // be flagged as a rate probe.
            var rate = _offset == _acknowledged;
            if (!rate && (QueueRising || _offset + chunk - _acknowledged > _inFlightLimit))
                return;
            var frame = _largeFrame.AsSpan(0, LargeHeaderBytes + chunk);
            frame[0] = Chunk;
            frame[1] = Version;
            frame[2] = LargeFlag;
            frame[3] = 0;
            _outgoing!.Value.Id.TryWriteBytes(frame.Slice(4, 16), true, out _);
            BinaryPrimitives.WriteInt32LittleEndian(frame.Slice(20), _offset);
            // Route generation follows the small header; the receiver skips frames carrying
            // another.
            BinaryPrimitives.WriteUInt32LittleEndian(frame.Slice(HeaderBytes), _generation);
            var source = _source.Bytes;
            source.Slice(_offset, chunk).CopyTo(frame.Slice(LargeHeaderBytes));
            var result = _session.TrySendLargeCheckpoint(frame);
            if (result == PacketSendResult.WouldBlock)
                return;
            if (result != PacketSendResult.Sent) {
                Fail("Checkpoint send failed.", abort: true);
                return;
            }
            _tokens -= frame.Length;
            _offset += chunk;
            _sentFrames ??= new (int, double, bool)[SentFrameSlots];
            // Full ring: the oldest record is dropped, so its frame yields no round-trip sample.
            if (_sentCount == SentFrameSlots) {
                _sentHead = (_sentHead + 1) % SentFrameSlots;
                _sentCount--;
            }
            // Records the offset reached and send time, flagging small frames sent with nothing
            // outstanding while other transfers' queueing is low.
            _sentFrames[(_sentHead + _sentCount) % SentFrameSlots] = (_offset, _lastPump, rate && chunk <= LargeFirstFrameBytes && OthersQueueSeconds <= LargeQueueDelaySeconds);
            _sentCount++;
        }
    }

    /// <summary>
    /// Waits for the session's pending checkpoint and keeps it fixed, reads up to 128 small packets
    /// then any large frames, and sends new credit whenever the offset has moved.
    /// </summary>
    private void Receive()
    {
        if (_session.PendingCheckpoint is not { } checkpoint)
            return;
        if (_incoming is { } admitted && admitted != checkpoint) {
            Fail("Checkpoint offer changed.", abort: true);
            return;
        }
        _incoming = checkpoint;
        for (int packets = 0; packets < MaximumWindowPackets &&
            _session.TryReceiveCheckpoint(_packet, out _, out var length); packets++)
        {
            // Every small packet needs this version, zero flag bytes and this checkpoint's id; any
            // packet after completion also fails.
            if (length < HeaderBytes || _packet[1] != Version || _packet[2] != 0 ||
                _packet[3] != 0 || new Guid(_packet.AsSpan(4, 16), true) != checkpoint.Id ||
                Complete) {
                Fail("Invalid checkpoint fragment.", abort: true);
                return;
            }
            var offset = BinaryPrimitives.ReadInt32LittleEndian(_packet.AsSpan(20));
            if (_packet[0] == Manifest) {
                // One manifest only, of exact size, declaring 1 to maximumBytes bytes in its
                // offset field.
                if (_data != null || length != ManifestBytes || offset < 1 || offset > _maximumBytes) {
                    Fail("Invalid checkpoint manifest.", abort: true);
                    return;
                }
                _data = new byte[offset];
                // Frame mode follows the declared length by the same rule the sender used.
                _large = UsesLargeFrames(_session, offset);
                _packet.AsSpan(HeaderBytes, 32).CopyTo(_digest);
                _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                StartedAt = _lastPump;
                TotalBytes = offset;
                _session.RecordCheckpointProgress(_generation);
                continue;
            }
            if (_packet[0] != Chunk) {
                Fail("Unknown checkpoint fragment.", abort: true);
                return;
            }
            var payload = length - HeaderBytes;
            // Chunks must be in order, full except the last, non-empty and inside the granted
            // window; before the first credit _granted is zero, so none can pass.
            if (_data == null || offset != _offset ||
                payload != Math.Min(ChunkBytes, _data.Length - _offset) || payload == 0 ||
                _offset + payload > _granted) {
                Fail("Checkpoint fragment exceeds its receive window.", abort: true);
                return;
            }
            if (!Append(_packet.AsSpan(HeaderBytes, payload)))
                return;
        }
        // Large frames are read only after the manifest.
        while (_data != null && !Complete && _session.TryReceiveLargeCheckpoint(out var frame)) {
            if (frame.Length <= LargeHeaderBytes || frame[0] != Chunk ||
                frame[1] != Version || frame[2] != LargeFlag || frame[3] != 0) {
                Fail("Invalid checkpoint fragment.", abort: true);
                return;
            }
            // Frames from another route generation are skipped rather than failing.
            if (BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(HeaderBytes)) != _generation)
                continue;
            var payload = frame.Length - LargeHeaderBytes;
            if (new Guid(frame.AsSpan(4, 16), true) != checkpoint.Id ||
                BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(20)) != _offset ||
                payload > LargeChunkBytes || payload > _data.Length - _offset ||
                _offset + payload > _granted) {
                Fail("Checkpoint fragment exceeds its receive window.", abort: true);
                return;
            }
            if (!Append(frame.AsSpan(LargeHeaderBytes, payload)))
                return;
        }
        // Credit goes out only when the offset moved; a blocked send retries next Pump because
        // _lastCredit is unchanged.
        if (_data == null || _lastCredit == _offset)
            return;
        // Window end: the offset plus 2 MiB in large mode, or plus min(128, session capacity)
        // chunks, never past the payload. Example: offset 0, 500000 bytes, capacity 64 gives
        // 72704.
        var window = Math.Min(_data.Length, _offset + (_large ? LargeWindowBytes
            : Math.Min(MaximumWindowPackets, _session.CheckpointCapacity) * ChunkBytes));
        checkpoint.Id.TryWriteBytes(_packet.AsSpan(0, 16), true, out _);
        BinaryPrimitives.WriteInt32LittleEndian(_packet.AsSpan(16), _offset);
        BinaryPrimitives.WriteInt32LittleEndian(_packet.AsSpan(20), window);
        var result = _session.TrySendCheckpointCredit(_packet.AsSpan(0, HeaderBytes));
        if (result == PacketSendResult.WouldBlock)
            return;
        if (result != PacketSendResult.Sent) {
            Fail("Checkpoint credit send failed.", abort: true);
            return;
        }
        _lastCredit = _offset;
        _granted = window;
    }

    /// <summary>
    /// Copies in-order data into the buffer and hash; on the last byte compares the SHA-256 result
    /// with the manifest digest in fixed time, failing on mismatch and otherwise completing.
    /// Returns false only on failure.
    /// </summary>
    private bool Append(ReadOnlySpan<byte> chunk)
    {
        chunk.CopyTo(_data.AsSpan(_offset));
        _hash.AppendData(chunk);
        _offset += chunk.Length;
        _session.RecordCheckpointProgress(_generation);
        if (_offset < _data.Length)
            return true;
        Span<byte> actual = stackalloc byte[32];
        _hash.GetHashAndReset(actual);
        if (!CryptographicOperations.FixedTimeEquals(actual, _digest)) {
            Fail("Checkpoint integrity check failed.", abort: true);
            return false;
        }
        FinishedAt = _lastPump;
        Complete = true;
        _hash.Dispose();
        _hash = null;
        return true;
    }

    /// <summary>
    /// Clears Complete, drops buffers and aborts the session unless told not to; later Pumps then
    /// do nothing.
    /// </summary>
    private void Fail(string reason, bool abort = true)
    {
        FailureReason = reason;
        Complete = false;
        Release();
        if (abort)
            _session.Abort(reason);
    }

    /// <summary>
    /// Drops payload, buffer and hash; used on completion, install, failure and disposal.
    /// </summary>
    private void Release()
    {
        _source = null;
        _data = null;
        _hash?.Dispose();
        _hash = null;
    }

    /// <summary>
    /// Marks disposed so Pump and ReceivedBytes stop; the session is left as is.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Release();
    }

    // A windowed minimum kept over the current and the previous window, so old
    // samples age out after at most two windows.
    private struct WindowMinimum
    {
        /// <summary>
        /// _current is the minimum since _since; _prior is the previous window's minimum.
        /// </summary>
        private double _current, _prior, _since;

        internal static WindowMinimum Empty => new() { _current = double.PositiveInfinity, _prior = double.PositiveInfinity, _since = double.NaN };

        /// <summary>
        /// Opens a new window when none exists or the current one has lasted window seconds; the
        /// old minimum carries over only if under two windows old. Example, window 0.5: 0.1 at t=0
        /// then 0.2 at t=0.6 leaves prior 0.1, current 0.2.
        /// </summary>
        internal void Add(double now, double value, double window)
        {
            if (double.IsNaN(_since) || now - _since >= window) {
                _prior = !double.IsNaN(_since) && now - _since < 2.0 * window ? _current : double.PositiveInfinity;
                _current = value;
                _since = now;
            } else
                _current = Math.Min(_current, value);
        }

        /// <summary>
        /// Empty, or no new window for two windows, gives infinity. Example above: at t=0.9 the
        /// value is 0.1; at t=1.6 it is infinity.
        /// </summary>
        internal readonly double Value(double now, double window) =>
            double.IsNaN(_since) || now - _since >= 2.0 * window ? double.PositiveInfinity : Math.Min(_current, _prior);
    }
}
