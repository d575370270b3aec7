using System;

namespace GarleZa.Net.Transport;

/// <summary>
/// v9 trades CPU for bytes on the messages that are both large and non-urgent: a match snapshot,
/// an archive, a capability. Serializing one is inherent to sending it; shrinking it is an
/// option a fast sender still pays for a measurement, a slow sender is helped by, and paying
/// for it is therefore a decision rather than a default.
/// </summary>
internal static class MessageCompression
{
	// Below this a message is overwhelmingly fixed-rate state, cannot absorb the header, and
	// would cost CPU for nothing. Being conservative here loses nothing: the point is bytes on
	// large, skewed messages, and every one of those is comfortably above it.
	internal const int MinimumBytes = 1024;

	// The unpacked size is read from an untrusted header. Bounding it here, before the
	// decompressor allocates, is what keeps a foreign message from being a memory attack.
	internal const int MaximumUnpackedBytes = 16 * 1024 * 1024;

	// Level 5 is most of the benefit at a third of the CPU of level 9.
	private const int Quality = 5;

	// An offer goes to every link and every spectator, so a large, rarely changing one is
	// packed hardly anything but once. Remembering the packed form of the last few turns that
	// repetition into a byte comparison, while Brotli is fast and never lossy, so a remembered
	// form is exactly as valid as a freshly computed one. Only the reference to a previous
	// message and its form are kept, not a second copy of the message.
	private const int CachedMessages = 4;
	private const int CachedMinimumBytes = 8192;
	private static readonly object Gate = new();
	/// <summary>
	/// Entries keep the caller's arrays by reference. A raw array must not be changed after it is
	/// passed in, or a later identical message could match stale contents and get the wrong packed
	/// form.
	/// </summary>
	private static readonly (byte[] Raw, byte[] Packed)?[] Recent = new (byte[], byte[])?[CachedMessages];
	private static int _next;

	// Returns the packed form only when packing actually makes it meaningfully smaller. A
	// message of state already in its densest form gains nothing from another encoder and is
	// better sent as it is; comparing the result is also what makes this safe to decline.
	internal static byte[]? TryPack(byte[] raw)
	{
		// Messages under 1024 bytes return null without ever reaching Brotli.
		if (raw.Length < MinimumBytes)
			return null;

		// The lock is never held while Brotli runs, which would serialise every writer
		// behind one of them. Nothing in this method mutates its shared state un-held.
		if (raw.Length >= CachedMinimumBytes)
			lock (Gate)
				foreach ((byte[] Raw, byte[] Packed)? entry in Recent)
					if (entry is { } hit && hit.Raw.Length == raw.Length
						&& hit.Raw.AsSpan().SequenceEqual(raw))
						return hit.Packed;

		// Packing runs outside the lock. Two callers with the same message may both pack it and
		// both store an entry. Example: a 16384-byte message must pack to at most 15359 bytes;
		// 15360 or more returns null.
		byte[] packed = PayloadCompression.Pack(raw, Quality);
		// Packed must beat raw by at least a sixteenth, and a packed message that does not
		// pass the header check is one a receiver will decline in any case. Requiring a few
		// percent back also keeps this from being re-run, with a result of the same size,
		// every time a dense snapshot is offered.
		if (packed.Length >= raw.Length - raw.Length / 16 || !PayloadCompression.IsPacked(packed) || packed[3] == 0)
			return null;

		// Only messages of 8192 bytes or more are cached. The returned packed array is handed to
		// every later hit, so callers must not modify it.
		if (raw.Length >= CachedMinimumBytes)
			lock (Gate)
			{
				Recent[_next] = (raw, packed);
				// Round-robin: the fifth stored message overwrites the first.
				_next = (_next + 1) % CachedMessages;
			}
		return packed;
	}

	// The size a length-delimited payload promises is all a caller can know before decoding,
	// so the real limit -- other than this hard one -- is applied after. Taking it here keeps
	// the memory a hostile message can demand bounded without another copy of the rule.
	internal static bool TryUnpack(ReadOnlySpan<byte> packed, int maximumBytes, out byte[]? raw)
		=> PayloadCompression.TryUnpack(packed, Math.Min(maximumBytes, MaximumUnpackedBytes), out raw);
}
