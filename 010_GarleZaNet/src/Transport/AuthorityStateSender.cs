namespace GarleZa.Net.Transport;

// Encodes one vessel state per command, delta-coded against the last acknowledged
// baseline, or as a full state that becomes a baseline candidate.
internal sealed class AuthorityStateSender
{
	// Bounds pathological growth only; far beyond any live vessel count.
	internal const int MaximumEntries = 256;
	// Bounds deltas spent against one baseline. A dropped or lost delta
	// resolves to nothing at this peer, so a full state is forced once this many
	// deltas have gone out and the refresh interval has passed.
	internal const int MinimumDeltasPerBaseline = 4;
	// Minimum spacing between retained candidates of one vessel.
	private const double BaselineRetrySeconds = 0.25;
	/// <summary>
	/// Entries unused for at least this many seconds become eligible for eviction when room is
	/// needed.
	/// </summary>
	internal const double StaleEntrySeconds = 5.0;
	// Candidates retained before they are thinned.
	private const int MaximumCandidates = 8;
	// Safety net, not tuning: bounds a pathological set of long-lived vessels.
	// Evicted entries fall back to full states, so exceeding it degrades, never
	// breaks.
	private const int MaximumStoredBytes = 16 * 1024 * 1024;
	// Largest state accepted for encoding.
	private const int MaximumStateBytes = 256 * 1024;

	// Lower bound of the delivery stall window, and the idle time after which a
	// vessel's candidate timing restarts.
	internal const double DeliveryTimeoutSeconds = 3.0;
	// Seconds a baseline may serve deltas before a full state is sent again, once
	// at least the minimum number of deltas went out against it.
	private const double BaselineRefreshSeconds = 2.0;
	// A new candidate is not sent before this many acknowledgement delays have passed.
	private const double RetryRoundTrips = 1.5;

	// One entry per vessel.
	private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
	// The shared codec scratch: one per link in real use, so no allocation happens
	// per call on the realtime path.
	private readonly StateFrameCodec.Scratch _scratch;
	// Interning pool shared across the link's senders; null uses the shared pool.
	private readonly StateFrameShare _share;
	/// <summary>
	/// Always the sum of every entry's StoredBytes. Callers subtract an entry's share before
	/// changing it and add it back after.
	/// </summary>
	private int _storedBytes;
	/// <summary>
	/// The send-to-acknowledgement time of the most recently promoted candidate, in seconds.
	/// </summary>
	private double _acknowledgementDelay;
	/// <summary>
	/// Negative infinity, so that no acknowledgement counts as recent until one arrives.
	/// </summary>
	private double _lastAcknowledgedAt = double.NegativeInfinity;
	// In round trips when a round-trip estimate exists: the stall window is at least
	// this many round trips, and never below the configured floor.
	private const double DeliveryTimeoutRoundTrips = 4.0;

	internal AuthorityStateSender() : this(null, null) { }

	internal bool LastRefusedForSize { get; private set; }

	internal AuthorityStateSender(StateFrameCodec.Scratch scratch, StateFrameShare share)
	{
		_scratch = scratch ?? new();
		_share = share;
	}

	internal bool TryEncode(string vesselId, ReadOnlySpan<byte> state,
		ulong sequence, ulong topology, ulong authorityTick, ulong completedCommand, double now,
		out ulong frameSequence, out ArraySegment<byte> frame)
	{
		// Cleared first, so that a success never reports a stale refusal.
		LastRefusedForSize = false;
		if (TryEncodeCore(vesselId, state, sequence, topology, authorityTick, completedCommand, now, out frameSequence, out frame))
			return true;
		// An oversize state counts as a size refusal. So does any failure whose inputs passed
		// every other precondition, because only encoding itself can have refused it.
		LastRefusedForSize = state.Length > MaximumStateBytes ||
			(!string.IsNullOrEmpty(vesselId) && state.Length > 0 && sequence != 0 && topology != 0
			&& double.IsFinite(now) && now >= 0);
		return false;
	}

	private bool TryEncodeCore(string vesselId, ReadOnlySpan<byte> state,
		ulong sequence, ulong topology, ulong authorityTick, ulong completedCommand, double now,
		out ulong frameSequence, out ArraySegment<byte> frame)
	{
		frameSequence = 0;
		frame = default;
		// Zero sequences and zero topologies are refused because zero marks "none" here, for
		// example in LastDeltaSequence and in Unsent.
		if (string.IsNullOrEmpty(vesselId) || state.Length < 1 || state.Length > MaximumStateBytes
			|| sequence == 0 || topology == 0 || !double.IsFinite(now) || now < 0)
			return false;

		if (!_entries.TryGetValue(vesselId, out Entry entry))
		{
			// Reserve the new entry's worst case (its state, a matching index
			// table, one retained candidate's worth) before allocating it.
			MakeRoom(2 * state.Length + StateMatchIndex.BytesFor(state.Length), now);
			// Still no room, so the state is sent as an untracked full state. No entry is created,
			// and the next state for this vessel tries again.
			if (_entries.Count >= MaximumEntries || _storedBytes > MaximumStoredBytes - (2 * state.Length + StateMatchIndex.BytesFor(state.Length)))
				return StateFrameCodec.TryEncodeFull(state, sequence, topology, authorityTick, completedCommand,
					_scratch, out frameSequence, out frame, _share);
			entry = new(topology, now);
			_entries.Add(vesselId, entry);
		}
		else if (entry.Topology != topology)
		{
			// Subtracted before Reset, which releases the buffers this share counted. A baseline
			// from another topology cannot serve deltas.
			_storedBytes -= entry.StoredBytes;
			entry.Reset(topology, now);
		}
		// A vessel idle for the delivery window restarts its candidate timing, so
		// the idle time does not read as a stall.
		if (entry.Candidates.Count > 0 && now - entry.LastUsed >= DeliveryTimeoutSeconds)
			entry.CandidateFirstSentAt = now;
		// Updated only after the idle check, so that the check sees the previous use.
		entry.LastUsed = now;
		// A full state goes out when there is no baseline yet,
		bool sendFull = entry.Baseline.Length == 0 ||
		// when the newest unacknowledged candidate is older than both the candidate
		// spacing and the retry wait derived from the measured acknowledgement delay,
		(entry.Candidates.Count > 0 &&
		now - entry.CandidateSentAt >= Math.Max(entry.CandidateSpacing, _acknowledgementDelay * RetryRoundTrips)) ||
		// or when no candidate is pending and the baseline has served its refresh
		// interval and the minimum number of deltas.
		(entry.Candidates.Count == 0 && now - entry.BaselineAt >= BaselineRefreshSeconds &&
		entry.DeltasSinceBaseline >= MinimumDeltasPerBaseline);
		// Example: with a 0.4 s acknowledgement delay, the retry wait is max(0.25, 0.6) = 0.6 s.
		if (sendFull)
		{
			if (SendFull(entry, state, sequence, topology, authorityTick, completedCommand, now, out frameSequence, out frame))
				return true;
			// With no baseline there is nothing to delta against. Otherwise a failed full falls
			// through to a delta.
			if (entry.Baseline.Length == 0)
				return false;
		}
		if (StateFrameCodec.TryEncodeDelta(state, sequence, entry.BaselineSequence, topology, authorityTick, completedCommand,
			entry.Baseline.Span, entry.BaselineIndex, _scratch, out frame, _share))
		{
			// A delta carries the state's own sequence, which Unsent matches against
			// LastDeltaSequence.
			frameSequence = sequence;
			entry.DeltasSinceBaseline++;
			entry.LastDeltaSequence = sequence;
			return true;
		}
		// A full is tried only if one has not already failed on this call.
		if (!sendFull && SendFull(entry, state, sequence, topology, authorityTick, completedCommand, now,
			out frameSequence, out frame))
			return true;
		return false;
	}

	// The link's vetoes release an unsent frame. A delta releases its count when it
	// is the most recent one. A full's candidate is dropped when it is the newest
	// one: the frame it seeded never left, so the receiver cannot hold it.
	internal void Unsent(string vesselId, ulong frameSequence)
	{
		if (frameSequence == 0 || !_entries.TryGetValue(vesselId, out Entry entry))
			return;
		// Only the newest delta can be withdrawn. Older sequences match nothing here.
		if (frameSequence == entry.LastDeltaSequence)
		{
			entry.LastDeltaSequence = 0;
			if (entry.DeltasSinceBaseline > 0)
				entry.DeltasSinceBaseline--;
			return;
		}
		int index = entry.Candidates.Count - 1;
		if (index < 0 || entry.Candidates[index].Sequence != frameSequence)
			return;
		_storedBytes -= entry.StoredBytes;
		entry.Candidates[index].State.Release();
		entry.Candidates.RemoveAt(index);
		// With no candidates left, the stall and spacing timing restarts.
		if (entry.Candidates.Count == 0)
		{
			entry.CandidateFirstSentAt = double.NegativeInfinity;
			entry.CandidateSentAt = double.NegativeInfinity;
		}
		else
			entry.CandidateSentAt = entry.Candidates[^1].SentAt;
		_storedBytes += entry.StoredBytes;
	}

	// The peer's acknowledgement promotes the retained candidate with the acknowledged
	// sequence, within the acknowledged topology, to that vessel's baseline.
	internal bool Acknowledge(ulong sequence, ulong topology, double now)
	{
		if (sequence == 0 || topology == 0 || !double.IsFinite(now) || now < 0)
			return false;
		foreach (Entry entry in _entries.Values)
		{
			if (entry.Topology != topology)
				continue;
			int candidate = -1;
			// If a sequence appears more than once, the last match wins.
			for (int i = 0; i < entry.Candidates.Count; i++)
				if (entry.Candidates[i].Sequence == sequence)
					candidate = i;
			if (candidate >= 0)
			{
				_storedBytes -= entry.StoredBytes;
				// Clamped, so that a time earlier than the send time yields zero delay rather than
				// a negative one.
				_acknowledgementDelay = Math.Max(0, now - entry.Candidates[candidate].SentAt);
				_lastAcknowledgedAt = now;
				entry.Promote(candidate, sequence, now);
				_storedBytes += entry.StoredBytes;
				return true;
			}
		}
		return false;
	}

	// True when a recently used vessel has had candidates pending for the whole
	// stall window and either still has no baseline or nothing at all was
	// acknowledged within the window.
	internal bool DeliveryStalled(double now, double roundTripSeconds = 0)
	{
		if (!double.IsFinite(now) || now < 0)
			return false;
		double stall = DeliveryTimeout(roundTripSeconds);
		// False until the first acknowledgement, because _lastAcknowledgedAt starts at negative
		// infinity.
		bool acknowledged = now - _lastAcknowledgedAt < stall;
		foreach (Entry entry in _entries.Values)
			// Idle vessels are not counted: they can sit outside the window
			// with candidates pending.
			if (entry.Candidates.Count > 0 && now - entry.LastUsed < stall &&
				now - entry.CandidateFirstSentAt >= stall && (entry.Baseline.Length == 0 || !acknowledged))
				return true;
		return false;
	}

	/// <summary>
	/// Example: a 0.5 s round trip gives max(3, 2) = 3 s, and a 1 s round trip gives 4 s.
	/// </summary>
	internal static double DeliveryTimeout(double roundTripSeconds)
		// A non-finite or non-positive estimate must not widen the stall window.
		=> double.IsFinite(roundTripSeconds) && roundTripSeconds > 0
			? Math.Max(DeliveryTimeoutSeconds, DeliveryTimeoutRoundTrips * roundTripSeconds)
			: DeliveryTimeoutSeconds;

	internal void Reset()
	{
		foreach (Entry entry in _entries.Values)
			entry.Release();
		_entries.Clear();
		_storedBytes = 0;
		_acknowledgementDelay = 0;
		_lastAcknowledgedAt = double.NegativeInfinity;
	}

	private bool SendFull(Entry entry, ReadOnlySpan<byte> state,
		ulong sequence, ulong topology, ulong authorityTick, ulong completedCommand, double now,
		out ulong frameSequence, out ArraySegment<byte> frame)
	{
		if (!StateFrameCodec.TryEncodeFull(state, sequence, topology, authorityTick, completedCommand,
			_scratch, out frameSequence, out frame, _share))
			return false;
		// Within the spacing, the frame is still sent but not retained. An acknowledgement of it
		// then finds no candidate.
		if (entry.Candidates.Count == 0 || now - entry.CandidateSentAt >= entry.CandidateSpacing)
		{
			// Retain as a candidate at most once per candidate spacing.
			_storedBytes -= entry.StoredBytes;
			// The first pending candidate starts the stall window.
			if (entry.Candidates.Count == 0)
				entry.CandidateFirstSentAt = now;
			// Thinning keeps the candidate count bounded while widening the spacing
			// between further candidates.
			if (entry.Candidates.Count >= MaximumCandidates)
				entry.ThinCandidates();
			// Copied because the caller's span cannot outlive this call.
			entry.Candidates.Add(new(sequence, PooledBytes.Copy(state), now));
			entry.CandidateSentAt = now;
			_storedBytes += entry.StoredBytes;
		}
		return true;
	}

	internal int CachedCraft => _entries.Count;
	internal int StoredBytes => _storedBytes;

	private void MakeRoom(int required, double now)
	{
		// Ends either when room suffices or when nothing is stale. The caller rechecks the bounds
		// itself.
		while (_entries.Count >= MaximumEntries || _storedBytes > MaximumStoredBytes - required)
		{
			string stale = null;
			// Only entries unused for at least the stale interval are evicted,
			// the least recently used first: a fresher vessel's baselines are
			// still being delta-coded against.
			double boundary = now - StaleEntrySeconds;
			foreach (KeyValuePair<string, Entry> pair in _entries)
				if (pair.Value.LastUsed <= boundary)
				{
					// The boundary tightens to each match, so the least recently used entry wins.
					// Ties keep the first one found.
					boundary = pair.Value.LastUsed;
					stale = pair.Key;
				}
			if (stale is null)
			{
				// Nothing stale enough to evict; the caller falls back to an
				// untracked full state.
				return;
			}
			Entry evicted = _entries[stale];
			_storedBytes -= evicted.StoredBytes;
			evicted.Release();
			_entries.Remove(stale);
		}
	}

	// One vessel's acknowledged baseline and its unacknowledged candidates.
	private sealed class Entry(ulong topology, double now)
	{
		internal ulong Topology = topology;
		// The acknowledged state deltas are coded against.
		internal PooledBytes Baseline;
		internal readonly StateMatchIndex BaselineIndex = new();
		internal ulong BaselineSequence;
		internal double BaselineAt = now;
		// Full states sent but not yet acknowledged, oldest first. One is promoted
		// to the baseline on acknowledgement; thinned by count.
		internal readonly List<Candidate> Candidates = new(8);
		internal double CandidateFirstSentAt = double.NegativeInfinity;
		internal double CandidateSentAt = double.NegativeInfinity;
		/// <summary>
		/// Doubled by thinning and restored by Promote and Reset.
		/// </summary>
		internal double CandidateSpacing = BaselineRetrySeconds;
		internal double LastUsed = now;
		internal int DeltasSinceBaseline;
		// The newest delta's sequence, watched by the link's unsent set: a veto of it
		// means its bytes never left, and its count is withdrawn.
		internal ulong LastDeltaSequence;
		// Keeps every other candidate and doubles the spacing.
		internal void ThinCandidates()
		{
			// Compacted in place, keeping even indices so that the oldest candidate survives. Odd
			// ones return their buffers.
			int kept = 0;
			for (int i = 0; i < Candidates.Count; i++)
				if ((i & 1) == 0)
					Candidates[kept++] = Candidates[i];
				else
					Candidates[i].State.Release();
			Candidates.RemoveRange(kept, Candidates.Count - kept);
			CandidateSpacing *= 2;
		}
		internal int StoredBytes
		{
			get
			{
				// Recomputed from the contents on every read, so it reflects whatever is held at
				// that moment.
				int total = Baseline.Length + BaselineIndex.Bytes;
				for (int i = 0; i < Candidates.Count; i++)
					total += Candidates[i].State.Length;
				return total;
			}
		}
		// The peer acknowledged the candidate: it now serves as the baseline and
		// every other candidate is released.
		internal void Promote(int index, ulong sequence, double now)
		{
			// The old baseline is returned before the candidate's buffer takes its place. The
			// promoted buffer is skipped by the release loop, and Clear only drops references.
			Baseline.Release();
			Baseline = Candidates[index].State;
			for (int i = 0; i < Candidates.Count; i++)
				if (i != index)
					Candidates[i].State.Release();
			// The index is rebuilt, because deltas are matched against the new baseline.
			BaselineIndex.Fill(Baseline.Span);
			BaselineSequence = sequence;
			BaselineAt = now;
			DeltasSinceBaseline = 0;
			Candidates.Clear();
			CandidateFirstSentAt = double.NegativeInfinity;
			CandidateSentAt = double.NegativeInfinity;
			CandidateSpacing = BaselineRetrySeconds;
		}
		internal void Release()
		{
			Baseline.Release();
			Baseline = default;
			BaselineIndex.Release();
			for (int i = 0; i < Candidates.Count; i++)
				Candidates[i].State.Release();
			Candidates.Clear();
		}
		internal void Reset(ulong topology, double now)
		{
			Release();
			Topology = topology;
			BaselineSequence = 0;
			BaselineAt = now;
			DeltasSinceBaseline = 0;
			CandidateFirstSentAt = double.NegativeInfinity;
			CandidateSentAt = double.NegativeInfinity;
			CandidateSpacing = BaselineRetrySeconds;
			LastUsed = now;
		}
	}

	// A full state sent but not yet acknowledged, with its sequence and send time.
	private readonly record struct Candidate(ulong Sequence, PooledBytes State, double SentAt);
}

// A buffer borrowed from a shared pool, with its exact length.
internal readonly struct PooledBytes
{
	private readonly byte[] _buffer;
	public int Length { get; }
	private PooledBytes(byte[] buffer, int length)
	{
		_buffer = buffer;
		Length = length;
	}
	public ReadOnlySpan<byte> Span => _buffer == null ? default : _buffer.AsSpan(0, Length);
	public ArraySegment<byte> Segment => _buffer == null ? default : new(_buffer, 0, Length);
	public static PooledBytes Copy(ReadOnlySpan<byte> bytes)
	{
		// At least one byte is rented. The rented array may be longer than Length, so Span and
		// Segment slice to Length.
		var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Max(1, bytes.Length));
		bytes.CopyTo(buffer);
		return new(buffer, bytes.Length);
	}
	/// <summary>
	/// Copies of this struct share one buffer, so only one holder releases it.
	/// </summary>
	public void Release()
	{
		if (_buffer != null)
			System.Buffers.ArrayPool<byte>.Shared.Return(_buffer);
	}
}
