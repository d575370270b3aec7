using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleZa.Net.Transport;

/// <summary>
/// A neighbor on the local supernet reached through the session link rather than directly.
/// The control lane is datagram-like: when the coordinator's queue is full, that packet is
/// dropped and later states supersede it. The reliable lane is different. It reports
/// WouldBlock so the already-reliable SessionSendQueue can retain the decoded packet and try
/// again after WebSocketSession flushes. Nothing here performs socket IO.
/// </summary>
internal sealed partial class JoinedLinkPacketPeer : IPacketPeer, IContinuationAwarePacketPeer, ILargeFramePacketPeer
{
	/// <summary>
	/// Lanes are indexed by their PacketLane value. TrySend rejects any value of 3 or more before
	/// it indexes anything.
	/// </summary>
	private const int LaneCount = 3;

	// Control is intended for tiny state. A full socket buffer before the lane has a large
	// local backlog means a high-rate non-motion sender is still submitting. Refusing is the
	// throttling point that keeps avatars, menu traffic, and every other lane on schedule.
	internal const int MaxQueuedBulkCharacters = 32768;
	internal const int MaxQueuedMotionCharacters = 65536;
	internal const int MaxQueuedControlCharacters = 262144;
	// Archive diffs can otherwise sit behind another peer for seconds. One tenth second
	// keeps a shared 100 kB/s supernet cap within the existing 32 kB joined-link bound; a
	// dedicated link reaches that byte bound in about a third of a second.
	internal const double MaxQueuedMotionSeconds = 0.15;
	internal const double MaxQueuedBulkSeconds = 0.3;
	internal const double MaxQueuedControlSeconds = 1.0;
	internal const double MaxQueuedSharedBulkSeconds = 0.1;
	private const int MaximumBase64Characters = 1600;
	internal const int MaximumLargeFrameBytes = 32 * 1024;
	// A supernet shares one send queue among every peer. 12 kB keeps bulk traffic coarse
	// enough to avoid per-datagram overhead yet small enough that a cap weighted by distance
	// (not a single slot) still has room for bulk once most keys have fired.
	internal const int SharedLargeFrameBytes = 12 * 1024;
	private const int MaximumLargeBase64Characters = 43692; // ceil(32 KiB * 4 / 3)
	internal const int MaximumLargeInboxBytes = 4 * 1024 * 1024;

	private readonly IPeerLink _link;
	private readonly PacketQueue[] _incoming;
	private readonly Queue<byte[]> _large = new();
	private int _largeBytes;
	private bool _disposed;
	private string? _failure;
	private long _sentPackets;
	private long _sentBytes;
	private long _receivedPackets;
	private long _receivedBytes;
	private bool _acceptsLarge;

	public bool CarriedOnSessionLink => true;
	/// <summary>
	/// The checks run in this order, so a disposed peer reports Closed even after a failure, and a
	/// failure hides a closed link.
	/// </summary>
	public PacketPeerState State => _disposed ? PacketPeerState.Closed : _failure is not null
		? PacketPeerState.Failed : !_link.IsOpen ? PacketPeerState.Disconnected : PacketPeerState.Open;
	public string? FailureReason => _failure;

	internal JoinedLinkPacketPeer(IPeerLink link, int packetsPerLane = 64)
	{
		ArgumentNullException.ThrowIfNull(link);
		// The depth applies to each of the three receive queues separately, so up to three times
		// this many packets can be held.
		if (packetsPerLane is < 1 or > 1024)
			throw new ArgumentOutOfRangeException(nameof(packetsPerLane));
		_link = link;
		_incoming = new PacketQueue[LaneCount];
		_incoming[0] = new PacketQueue(packetsPerLane, IPacketPeer.MaxPacketBytes, false);
		// Only this queue is built with true, and its Dropped count is what Statistics reports as
		// DroppedMotionPackets.
		_incoming[1] = new PacketQueue(packetsPerLane, IPacketPeer.MaxPacketBytes, true);
		_incoming[2] = new PacketQueue(packetsPerLane, IPacketPeer.MaxPacketBytes, false);
	}

	// Reliable traffic is a queue of decoded packets. It deliberately has no
	// protocol-level drop because an inventory grant or menu transition is state, not an
	// expendable frame. Control is different: the generic session queue drops rather than
	// dominating the link, so its caller must tolerate that. Bulk (archive diffs and
	// snapshots) rides its own lane and queue rather than settling for the control lane.
	// Control availability elsewhere must mean a packet was dequeued or link memory freed,
	// never immutable peer state. The shared queue only asks through this transition edge.
	internal bool ReliableReceiveFull => _incoming[0].IsFull || _incoming[2].IsFull;

	/// <summary>
	/// Set by the caller around continuation sends. It changes only which limits a Motion packet is
	/// checked against.
	/// </summary>
	public bool SendingContinuation { get; set; }

	public PacketSendResult TrySend(PacketLane lane, ReadOnlySpan<byte> packet)
	{
		if ((byte)lane >= LaneCount)
			throw new ArgumentOutOfRangeException(nameof(lane));
		// An empty packet is an invalid size, not a no-op.
		if (packet.Length is < 1 or > IPacketPeer.MaxPacketBytes)
			return PacketSendResult.InvalidSize;
		if (_disposed || _failure is not null || !_link.IsOpen)
			return PacketSendResult.Closed;
		// Surplus packets occupy their own priority and are permitted to drop directly
		// under a shared supernet queue, while control/reliable state is held back by
		// the session coordinator. A radio link also competes with authority, so it
		// enters at the higher of its configured priority and CONTROL. A dedicated
		// supernet socket has its own control bucket and bounds, and remote authority
		// control packets that arrived through this link must relay without surplus behind them.
		// A transport continuation is already covered by the original permit, including
		// its predictable growth in a bounded lane. Only first-use state waits while a
		// broadcast body drains. The body sets this flag only around peers actually
		// being fed by the shared queue.
		PacketLane sendLane = SendingContinuation && lane == PacketLane.Motion
			? PacketLane.Control : lane;
		// sendLane only chooses the limits. The packet is still tagged and counted under the lane
		// it was given.
		int maximum = sendLane == PacketLane.Motion ? MaxQueuedMotionCharacters
			: sendLane == PacketLane.Bulk ? MaxQueuedBulkCharacters
				: MaxQueuedControlCharacters;
		// The comparison is strict, so a queue sitting exactly at the limit still accepts. Motion
		// is refused only once more than 65536 characters are queued.
		if (_link.QueuedSendCharacters > maximum)
			return PacketSendResult.WouldBlock;
		// A plausible absolute ceiling may, on a slow shared link, still represent
		// more duration than is useful. Treat that as ordinary backpressure: keep
		// the priority reservation, preserve reliable control, and let a newer motion
		// state supersede later than continuing to grow a hidden backlog.
		double maximumSeconds = sendLane == PacketLane.Motion ? MaxQueuedMotionSeconds
			: sendLane == PacketLane.Bulk
				? (_link.SharesSendQueue ? MaxQueuedSharedBulkSeconds : MaxQueuedBulkSeconds)
				: MaxQueuedControlSeconds;
		// Both the size check and the duration check must pass. A short queue on a slow link can
		// still refuse.
		if (_link.QueuedSendSeconds > maximumSeconds)
			return PacketSendResult.WouldBlock;

		if (_link is BatchingLink { PeerTakesBinary: true })
		{
			// 1202 bytes is the two-byte header plus the largest packet. The size check above
			// guarantees the copy fits.
			Span<byte> tagged = stackalloc byte[IPacketPeer.MaxPacketBytes + 2];
			tagged[0] = 1;                      // magic
			tagged[1] = (byte)lane;              // lane
			packet.CopyTo(tagged[2..]);
			_link.SendBytes(tagged[..(2 + packet.Length)]);
		}
		else
		{
			JsonObject message = NetProtocol.Message("packet_v8");
			message["lane"] = (int)lane;
			message["data"] = Convert.ToBase64String(packet);
			_link.Send(message.ToJsonString());
		}
		// Counters record payload bytes only, without the tag bytes or base64 expansion.
		_sentPackets++;
		_sentBytes += packet.Length;
		return PacketSendResult.Sent;
	}

	// v9: a bulk frame rides its own message so it lands in the peer's bulk inbox, never
	// among the small packets.
	public PacketSendResult TrySendLarge(ReadOnlySpan<byte> frame)
	{
		if (frame.Length is < 1 or > MaximumLargeFrameBytes)
			return PacketSendResult.InvalidSize;
		// Past this point the frame is refused with WouldBlock when more than 32768 characters are
		// queued, or more than the bulk duration for this link.
		if (_disposed || _failure is not null || !_link.IsOpen)
			return PacketSendResult.Closed;
		// Here too the generic shared queue gets the first refusal: a full send queue or
		// one holding more duration than useful is ordinary backpressure, and the caller
		// keeps the frame for its next turn rather than the queue holding it behind bulk.
		if (_link.QueuedSendCharacters > MaximumLargeFrameBytes
			|| _link.QueuedSendSeconds > (_link.SharesSendQueue
				? MaxQueuedSharedBulkSeconds : MaxQueuedBulkSeconds))
			return PacketSendResult.WouldBlock;
		if (_link is BatchingLink { PeerTakesBinary: true })
		{
			// Rent can return a longer array, so only the first 1 + frame.Length bytes are sent.
			// SendBytes must be done with the span when it returns, because the array goes back to
			// the pool in the finally block.
			byte[] tagged = ArrayPool<byte>.Shared.Rent(1 + frame.Length);
			try
			{
				tagged[0] = 4; frame.CopyTo(tagged.AsSpan(1));
				_link.SendBytes(tagged.AsSpan(0, 1 + frame.Length));
			}
			finally { ArrayPool<byte>.Shared.Return(tagged); }
		}
		else
		{
			JsonObject message = NetProtocol.Message("bulk");
			message["data"] = Convert.ToBase64String(frame);
			_link.Send(message.ToJsonString());
		}
		_sentPackets++;
		_sentBytes += frame.Length;
		return PacketSendResult.Sent;
	}

	/// <summary>
	/// A link sharing its send queue gets 12 KiB frames; a dedicated link gets the full 32 KiB.
	/// </summary>
	public int LargeFrameBytes => _link.SharesSendQueue ? SharedLargeFrameBytes : MaximumLargeFrameBytes;
	public bool AcceptsLargeFrames
	{
		get => _acceptsLarge;
		// Turning acceptance off also discards any frames already queued.
		set { _acceptsLarge = value; if (!value) ClearLarge(); }
	}

	public bool TryReceiveLarge(out byte[] frame)
	{
		if (_disposed || _failure is not null || !_large.TryDequeue(out frame!))
		{
			frame = null!; return false;
		}
		// Keeps the byte total in step with the queue, so the inbox cap counts only frames not yet
		// taken.
		_largeBytes -= frame.Length;
		return true;
	}

	private void DeliverLarge(byte[] frame)
	{
		if (!_acceptsLarge) return; // nowhere is expecting one; the exchange will end
		if (_largeBytes + frame.Length > MaximumLargeInboxBytes) { Fail("Joined-link bulk frames overflowed."); return; }
		_large.Enqueue(frame); _largeBytes += frame.Length;
		_receivedPackets++; _receivedBytes += frame.Length;
	}

	public bool TryReceive(Span<byte> destination, out PacketLane lane, out int length)
	{
		// On a false return, lane is Control and length is 0.
		lane = PacketLane.Control;
		length = 0;
		if (_disposed || _failure is not null)
			return false;
		// Lower-numbered lanes are always drained first. A later lane is read only when every
		// earlier one is empty.
		for (int index = 0; index < LaneCount; ++index)
		{
			if (_incoming[index].TryDequeue(destination, out length, out long _))
			{
				lane = (PacketLane)index;
				return true;
			}
		}
		return false;
	}

	public PacketPeerStatistics Statistics
	{
		get
		{
			int bytes = 0;
			long start = long.MaxValue;
			foreach (PacketQueue incoming in _incoming)
			{
				bytes += incoming.Bytes;
				long timestamp = incoming.OldestTimestamp;
				// A timestamp of 0 marks an empty queue. Including it would make the age span the
				// whole Stopwatch epoch.
				if (timestamp != 0)
					start = Math.Min(start, timestamp);
			}
			// Converts Stopwatch ticks to seconds. Reports 0 when every queue is empty.
			double age = start == long.MaxValue ? 0
				: (System.Diagnostics.Stopwatch.GetTimestamp() - start)
					/ (double)System.Diagnostics.Stopwatch.Frequency;
			// BufferedSendBytes is always 0 because every send is handed to the link immediately.
			return new PacketPeerStatistics(
				// v9: the bulk lane is a peer's own match and archive traffic, never surplus
				// anyone else shares, so it must not be reported as having dropped any.
				SentPackets: _sentPackets, SentBytes: _sentBytes,
				ReceivedPackets: _receivedPackets, ReceivedBytes: _receivedBytes,
				DroppedMotionPackets: _incoming[1].Dropped, QueuedReceiveBytes: bytes, BufferedSendBytes: 0,
				OldestReceiveAgeSeconds: age);
		}
	}

	public void Dispose()
	{
		if (_disposed)
			return;
		// Set before clearing so a second Dispose returns at once, and State reports Closed from
		// here on.
		_disposed = true;
		foreach (PacketQueue incoming in _incoming)
			incoming.Clear();
		ClearLarge();
	}

	private void ClearLarge() { _large.Clear(); _largeBytes = 0; }

	private void Fail(string reason)
	{
		// Only the first failure reason is kept. Later calls still clear the queues.
		_failure ??= reason;
		foreach (PacketQueue incoming in _incoming)
			incoming.Clear();
		ClearLarge();
	}
}
