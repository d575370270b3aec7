using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace GarleZa.Net.Transport;

// One too-large motion message is split into bounded, fixed-size fragments. There is
// deliberately no acknowledgement and therefore no retransmission. A corrupt or late
// fragment clears its incomplete message; the next superseding packet re-establishes state.
internal sealed class MotionFragments
{
	internal const byte MessageKind = 32;
	private const byte Version = 2;
	// Several tiny motion messages sharing one datagram: as many whole messages as fit,
	// behind ONE header, each behind the same varint framing of sequence and length.
	internal const byte BundleKind = 33;
	internal const int BundleHeaderBytes = 2;
	// Sequence and length: the bundle's only interior framing. A message that does not
	// fit after the two headers is sent on its own exactly as before, so a receiver that
	// has never heard of a bundle still gets its datagrams byte for byte.
	internal const int BundleEntryHeaderBytes = 12;
	internal const int MaximumBundledMessageBytes = 700;
	/// <summary>
	/// 17 bytes: kind and version, up to 10 for the sequence varint, up to 3 for a length within 40
	/// KiB, then index and count. That leaves 1143 payload bytes per fragment.
	/// </summary>
	internal const int HeaderBytes = 2 + 10 + 3 + 1 + 1;
	internal const int FragmentBytes = 1160 - HeaderBytes;
	internal const int MaximumDecodedBytes = 262_144;
	// This cap keeps a forged or ancient length from retaining an attractive amount of
	// memory for later.
	internal const int MaximumMessageBytes = 40 * 1024;
	internal const int MaximumPendingBytes = 160 * 1024;
	internal const int MaximumPendingMessages = 8;
	internal const double LifetimeSeconds = 0.5;

	// The second byte distinguishes a bundle from a lone datagram that happens to start
	// with the same first byte, exactly as the single protocol marker distinguishes the
	// wire formats at the edges: anything that is not this is a lone, too-large datagram
	// or nothing of ours at all, and the caller decides which.
	internal static bool IsBundle(ReadOnlySpan<byte> packet)
		=> packet.Length > BundleHeaderBytes && packet[0] == BundleKind && packet[1] == Version;

	// Reads the next bundled message after `offset` (zero at the start, advanced on each
	// call) or reports an end, a malformed entry, or a message that does not fit. A
	// malformed entry is reported as an end rather than thrown past someone else's
	// datagram: an ordinary datagram may be broken, it just has to be dropped.
	internal static bool TryNextBundled(ReadOnlySpan<byte> packet, ref int offset,
		out ulong sequence, out ReadOnlySpan<byte> message)
	{
		sequence = 0;
		message = default;
		// An offset of 0 means start of packet. Callers keep calling until it returns false.
		if (offset == 0)
		{
			if (!IsBundle(packet))
				return false;
			offset = BundleHeaderBytes;
		}
		if (offset >= packet.Length
			|| !WireVarint.TryRead(packet, ref offset, out sequence)
			|| !WireVarint.TryRead(packet, ref offset, out ulong length))
			return false;
		// A bundled message that is not identifiable and bounded is not safe to trust:
		// without its sequence it cannot be batched, and an over-long one is never finished.
		if (sequence == 0 || length == 0 || length > MaximumBundledMessageBytes
			|| (int)length > packet.Length - offset)
			return false;
		message = packet.Slice(offset, (int)length);
		offset += (int)length;
		return true;
	}

	// Writes one entry's two framing numbers. Shared with the bundle writer, so predicting
	// what a bundle holds can never disagree with what it actually puts on the wire.
	internal static int WriteBundleEntry(Span<byte> destination, ulong sequence, int length)
	{
		int index = WireVarint.Write(destination, sequence);
		return index + WireVarint.Write(destination[index..], (ulong)length);
	}

	internal static void WriteBundleHeader(Span<byte> destination)
	{
		destination[0] = BundleKind;
		destination[1] = Version;
	}
	internal int PendingBytes { get; private set; }

	private readonly List<Pending> _pending = new(MaximumPendingMessages);

	internal static int Count(int length) => (length + FragmentBytes - 1) / FragmentBytes;

	internal static int Write(Span<byte> destination, ReadOnlySpan<byte> message,
		ulong sequence, int index)
	{
		if (sequence == 0 || message.Length is < 1 or > MaximumMessageBytes
			|| index < 0 || index >= Count(message.Length))
			throw new ArgumentException("Invalid motion fragment.");
		int offset = index * FragmentBytes;
		int fragmentBytes = Math.Min(FragmentBytes, message.Length - offset);
		if (destination.Length < HeaderBytes + fragmentBytes)
			throw new ArgumentException("Motion fragment buffer is too small.");
		destination[0] = MessageKind;
		destination[1] = Version;
		int write = 2;
		write += WireVarint.Write(destination[write..], sequence);
		write += WireVarint.Write(destination[write..], (ulong)message.Length);
		destination[write++] = (byte)index;
		destination[write++] = (byte)Count(message.Length);
		message.Slice(offset, fragmentBytes).CopyTo(destination[write..]);
		return write + fragmentBytes;
	}

	internal static bool TryReadHeader(ReadOnlySpan<byte> fragment, out ulong sequence, out int length,
		out int index, out int count, out int headerLength)
	{
		sequence = 0;
		length = index = count = headerLength = 0;
		// 1160 is the largest datagram Write can produce.
		if (fragment.Length <= 2 || fragment.Length > 1160
			|| fragment[0] != MessageKind || fragment[1] != Version)
			return false;
		int read = 2;
		if (!WireVarint.TryRead(fragment, ref read, out sequence)
			|| !WireVarint.TryRead(fragment, ref read, out ulong messageLength)
			|| fragment.Length - read < 2
			|| messageLength is < 1 or > MaximumMessageBytes)
			return false;
		length = (int)messageLength;
		index = fragment[read++];
		count = fragment[read++];
		headerLength = read;
		// The payload size must match exactly. A 2000-byte message is 2 fragments, and index 1
		// must carry 857 bytes.
		return sequence != 0 && count == Count(length) && index < count
			&& fragment.Length - headerLength == Math.Min(FragmentBytes, length - index * FragmentBytes);
	}

	internal bool Receive(ReadOnlySpan<byte> fragment, double now, out ulong sequence, [NotNullWhen(true)] out byte[]? message)
	{
		sequence = 0;
		message = null;
		// A bad clock is rejected before Expire can use it against stored start times.
		if (!double.IsFinite(now) || now < 0)
			return false;
		Expire(now);
		if (!TryReadHeader(fragment, out sequence, out int length, out int index, out int count, out int headerLength))
			return false;

		Pending? entry = null;
		foreach (Pending pending in _pending)
		{
			if (pending.Sequence == sequence)
			{
				entry = pending;
				break;
			}
		}
		if (entry is not null && entry.Bytes.Length != length)
		{
			// Same sequence but a different claimed length/count is contradictory. Clearing
			// the whole message is safe because reliable motion supersedes immediately.
			Remove(entry);
			return false;
		}
		if (entry is null)
		{
			// Evicts in insertion order. Because one message is at most 40 KiB, this ends by the
			// time the list is empty.
			while (_pending.Count >= MaximumPendingMessages || PendingBytes + length > MaximumPendingBytes)
				Remove(_pending[0]);
			entry = new Pending(sequence, length, now);
			_pending.Add(entry);
			PendingBytes += length;
		}

		// The slice is taken before the duplicate check because the duplicate is compared against
		// it.
		Span<byte> destination = entry.Bytes.AsSpan(index * FragmentBytes, fragment.Length - headerLength);
		// index is below count, which is at most 36, so the shift stays within 64 bits.
		ulong bit = 1UL << index;
		if ((entry.Received & bit) != 0)
		{
			// Duplicates are normally identical. A different payload for the same
			// index is contradictory: keep health plausible and wait for superseding state.
			if (!fragment[headerLength..].SequenceEqual(destination))
				Remove(entry);
			return false;
		}
		fragment[headerLength..].CopyTo(destination);
		entry.Received |= bit;
		entry.Count++;
		if (entry.Count != count)
			return false;
		// The buffer leaves the pending list here, so the caller owns it outright.
		message = entry.Bytes;
		Remove(entry);
		return true;
	}

	internal void Expire(double now)
	{
		// Fragment arrival order is transport order, not monotonic start order. Scan the
		// few bounded entries rather than assuming the first entry is the oldest.
		for (int index = _pending.Count - 1; index >= 0; --index)
		{
			// Also drops entries whose start lies in the future, which happens if now goes
			// backwards.
			if (now - _pending[index].Started >= LifetimeSeconds || now < _pending[index].Started)
				Remove(_pending[index]);
		}
	}

	private void Remove(Pending pending)
	{
		_pending.Remove(pending);
		// PendingBytes counts allocated length, not bytes received so far.
		PendingBytes -= pending.Bytes.Length;
	}

	private sealed class Pending
	{
		internal readonly ulong Sequence;
		internal readonly byte[] Bytes;
		internal readonly double Started;
		internal ulong Received;
		internal int Count;

		public Pending(ulong sequence, int length, double now)
		{
			Sequence = sequence;
			Bytes = new byte[length];
			Started = now;
		}
	}
}
