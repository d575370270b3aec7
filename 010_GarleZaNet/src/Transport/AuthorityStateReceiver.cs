namespace GarleZa.Net.Transport;

// Decodes state frames, retaining full states as baselines for later deltas and
// queueing their acknowledgements. Bounded by count and bytes; oldest out.
internal sealed class AuthorityStateReceiver
{
	internal const int MaximumBaselines = 4096;
	private const int MaximumBaselineBytes = 16 * 1024 * 1024;
	// Bounds a received-but-unsent burst of acknowledgements; the oldest are
	// dropped beyond it.
	private const int MaximumPendingAcks = 512;
	// A baseline's place in the eviction order is refreshed at most once per this
	// many decodes, keeping the bookkeeping per delta small.
	private const long TouchSpacing = 256;
	// Space a single acknowledgement needs.
	private const int AckFrameBytes = 23;
	// Header of a coalesced acknowledgement datagram.
	private const int AckHeaderBytes = 5;
	// Most acknowledgements one coalesced datagram holds.
	private const int MaximumAcksPerDatagram = 255;
	/// <summary>
	/// Rises on every store and touch. Newer stamps mark more recently used baselines.
	/// </summary>
	private long _stamp;
	private int _baselineBytes;

	internal bool TryDecode(ReadOnlySpan<byte> frame, ulong fragmentSequence, ulong topology,
		out ArraySegment<byte> state, out StateFrameHeader header)
	{
		state = default;
		// The header is checked against the fragment sequence and the topology before the body is
		// read.
		if (!StateFrameCodec.TryReadHeader(frame, fragmentSequence, topology, out header))
			return false;
		ReadOnlySpan<byte> body = frame[header.HeaderLength..];
		if (header.Packed)
		{
			// Unpacked into this receiver's own buffer.
			if (!StateFrameCodec.TryUnpackBody(body, ref _unpacked, out int unpacked))
				return false;
			// This view stays valid only until the next packed frame is unpacked.
			body = _unpacked.AsSpan(0, unpacked);
		}
		if (header.Kind == StateFrameKind.Full)
		{
			if (body.Length != header.DecodedLength)
				return false;
			// Checksum before retaining.
			ReadOnlySpan<byte> received = body;
			if (StateFrameCodec.Checksum(received) != header.Checksum ||
				!StoreBaseline(header.Sequence, received, out PooledBytes baseline))
				return false;
			QueueAck(header.Sequence, header.Topology);
			// Points into the retained baseline, which stays valid until it is evicted or Reset.
			state = baseline.Segment;
			return true;
		}
		// A delta against a baseline that is not held, or was evicted, cannot be rebuilt and is
		// dropped.
		if (!_baselines.TryGetValue(header.Baseline, out var cached))
			return false;
		// Decoded into this receiver's own buffer, which grows as needed.
		if (_decoded.Length < header.DecodedLength)
			_decoded = new byte[Math.Max(header.DecodedLength, _decoded.Length * 2)];
		Span<byte> decoded = _decoded.AsSpan(0, header.DecodedLength);
		if (!StateFrameCodec.TryDecodeDelta(body, cached.State.Span, decoded) ||
			StateFrameCodec.Checksum(decoded) != header.Checksum)
			return false;
		Touch(header.Baseline, cached);
		// This segment is overwritten by the next delta decode.
		state = new(_decoded, 0, header.DecodedLength);
		return true;
	}

	// Writes the oldest pending acknowledgement without removing it; commit separately.
	internal bool TryPeekAck(Span<byte> destination, out int length)
	{
		length = 0;
		if (!_acks.TryPeek(out var ack) || destination.Length < AckFrameBytes)
			return false;
		length =
		StateFrameCodec.WriteAck(destination, ack.Sequence, ack.Topology);
		return true;
	}

	// One coalesced datagram: pending acknowledgements behind a single header until
	// the destination or the per-datagram cap is full. Commit by the returned count.
	internal bool TryPeekAcks(Span<byte> destination, out int length, out int count)
	{
		length = 0;
		count = 0;
		if (_acks.Count == 0)
			return false;
		length = AckHeaderBytes;
		foreach (var ack in _acks)
		{
			// Stops at 255 entries or at the first entry that does not fit. Entry size depends on
			// the sequence.
			if (count == MaximumAcksPerDatagram || length + StateFrameCodec.AckEntryBytes(ack.Sequence) > destination.Length)
				break;
			length += StateFrameCodec.WriteAckEntry(destination[length..], ack.Sequence, ack.Topology);
			count++;
		}
		if (count == 0)
			return false;
		// Written last into the five reserved bytes, once the count is known.
		StateFrameCodec.WriteAckHeader(destination, count);
		return true;
	}

	internal void CommitAck() => CommitAcks(1);

	internal void CommitAcks(int count)
	{
		// Dequeues from the front, in the same order the peek wrote. It stops early if the queue
		// empties.
		for (int i = 0; i < count && _acks.TryDequeue(out var ack); i++)
			_queuedAcks.Remove(ack.Sequence);
	}

	internal void Reset()
	{
		foreach (var baseline in _baselines.Values)
			baseline.State.Release();
		_baselines.Clear();
		_baselineOrder.Clear();
		_acks.Clear();
		_queuedAcks.Clear();
		_baselineBytes = 0;
	}

	internal int StoredBaselines => _baselines.Count;
	internal bool HoldsBaseline(ulong sequence) => _baselines.ContainsKey(sequence);

	// Stores a baseline, or accepts a byte-equal one already held under the same
	// sequence, bounded by count and bytes; false for differing bytes or a state
	// the bounds refuse.
	private bool StoreBaseline(ulong sequence, ReadOnlySpan<byte> state, out PooledBytes stored)
	{
		stored = default;
		if (_baselines.TryGetValue(sequence, out var cached))
		{
			stored = cached.State;
			return state.SequenceEqual(stored.Span);
		}
		// Evicts in stamp order until both bounds hold. An empty order queue means the state
		// cannot fit, so it is refused.
		while (_baselines.Count >= MaximumBaselines || _baselineBytes > MaximumBaselineBytes - state.Length)
		{
			// A stale token is discarded without disturbing an entry refreshed
			// after it was enqueued.
			if (!_baselineOrder.TryDequeue(out var oldest))
				return false;
			// A stamp mismatch means the entry was refreshed after this token, or is already gone.
			if (_baselines.TryGetValue(oldest.Sequence, out var evicted) && evicted.Stamp == oldest.Stamp)
			{
				_baselines.Remove(oldest.Sequence);
				_baselineBytes -= evicted.State.Length;
				evicted.State.Release();
			}
		}
		stored = PooledBytes.Copy(state);
		// Pre-incremented, so the first stamp is 1.
		long stamp = ++_stamp;
		_baselines.Add(sequence, (stored, stamp));
		_baselineOrder.Enqueue((sequence, stamp));
		_baselineBytes += state.Length;
		return true;
	}

	private void Touch(ulong sequence, (PooledBytes State, long Stamp) baseline)
	{
		const long touch = TouchSpacing;
		// Example: an entry stamped 100 is refreshed only once the counter reaches 356 or more.
		if (++_stamp - baseline.Stamp < touch)
		return;
		_baselines[sequence] = (baseline.State, _stamp);
		_baselineOrder.Enqueue((sequence, _stamp));
		// Refreshes append stale tokens; compact when they vastly outnumber the
		// entries so those stay proportional to the retention bound, not to time,
		// while staying amortized O(1) per touch.
		if (_baselineOrder.Count > 2 * _baselines.Count + 256)
			CompactOrder();
	}

	private void CompactOrder()
	{
		// Visits each token exactly once, re-enqueuing only live tokens and keeping their order.
		for (int i = _baselineOrder.Count; i > 0; i--)
		{
			var token = _baselineOrder.Dequeue();
			if (_baselines.TryGetValue(token.Sequence, out var cached) && cached.Stamp == token.Stamp)
			_baselineOrder.Enqueue(token);
		}
	}

	// Bounded queue of pending acknowledgements, one per sequence.
	private void QueueAck(ulong sequence, ulong topology)
	{
		// A sequence already queued is not queued twice; when full, the oldest
		// acknowledgements are dropped for the newest.
		if (_queuedAcks.Contains(sequence))
			return;
		// The oldest acknowledgements are dropped, and their sequences become queueable again.
		while (_acks.Count >= MaximumPendingAcks)
		{
			var discarded = _acks.Dequeue();
			_queuedAcks.Remove(discarded.Sequence);
		}
		_acks.Enqueue((sequence, topology));
		_queuedAcks.Add(sequence);
	}

	private readonly Dictionary<ulong, (PooledBytes State, long Stamp)> _baselines = new();
	private readonly Queue<(ulong Sequence, long Stamp)> _baselineOrder = new();
	private readonly Queue<(ulong Sequence, ulong Topology)> _acks = new();
	private readonly HashSet<ulong> _queuedAcks = [];
	private byte[] _decoded = new byte[4096];
	// Separate from _decoded: a packed body is unpacked here and then decoded into
	// _decoded.
	private byte[] _unpacked = new byte[4096];
}
