/*
 * Packs motion messages into one 1160-byte buffer: Add writes each entry's varint sequence and
 * length after a reserved two-byte header, followed by its bytes; Seal stamps the header and
 * returns the used span; Clear resets the buffer for reuse.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Net.Transport;

// Collects several small motion messages into one datagram behind a single bundle header.
internal sealed class MotionBundle
{
	private readonly byte[] _buffer = new byte[1160];
	private int _used = MotionFragments.BundleHeaderBytes;
	private int _count;
	private readonly List<string?> _tags = new();
	private readonly List<ulong> _sequences = new();

	internal int Count => _count;
	internal IReadOnlyList<string?> Tags => _tags;
	internal IReadOnlyList<ulong> Sequences => _sequences;

	/// <summary>
	/// Counts the full BundleEntryHeaderBytes whatever the varints actually take, so a true result
	/// means Add will not throw for size.
	/// </summary>
	internal bool Fits(int messageLength)
		=> _used + MotionFragments.BundleEntryHeaderBytes + messageLength <= _buffer.Length
			&& _count < ushort.MaxValue;

	internal void Add(ulong sequence, ReadOnlySpan<byte> message, string? tag = null)
	{
		if (sequence == 0 || message.Length is < 1 or > MotionFragments.MaximumBundledMessageBytes
			|| !Fits(message.Length))
			throw new ArgumentException("Message does not fit the bundle.");
		_used += MotionFragments.WriteBundleEntry(_buffer.AsSpan(_used), sequence, message.Length);
		message.CopyTo(_buffer.AsSpan(_used));
		_used += message.Length;
		_count++;
		_tags.Add(tag);
		_sequences.Add(sequence);
	}

	internal ReadOnlySpan<byte> Seal()
	{
		// An empty bundle returns an empty span and never writes its header.
		if (_count == 0)
			return default;
		MotionFragments.WriteBundleHeader(_buffer);
		return _buffer.AsSpan(0, _used);
	}

	internal void Clear()
	{
		_used = MotionFragments.BundleHeaderBytes;
		_count = 0;
		_tags.Clear();
		_sequences.Clear();
	}
}
