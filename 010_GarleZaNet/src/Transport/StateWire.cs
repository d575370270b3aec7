/*
 * Encodes game state held as bytes into framed wire messages, either whole or as a delta against
 * an earlier baseline state, and decodes those frames back. It also writes and reads the short
 * acknowledgement packets that name a received frame. A full encode packs the state with Brotli
 * when that saves space. A delta encode turns the state into literal and copy operations found
 * through a match index, then packs that stream the same way. The frame sequence is never written
 * into the header, so readers pass it in from the fragment layer.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GarleZa.Net.Transport;

/// <summary>
/// Baseline is the absolute baseline sequence that TryReadHeader recovers, or 0 for full frames.
/// DecodedLength is the state size after unpacking and applying any delta, and HeaderLength is the
/// offset where the body starts.
/// </summary>
internal readonly record struct StateFrameHeader(
	StateFrameKind Kind,
	ulong Sequence,
	ulong Baseline,
	ulong Topology,
	ulong AuthorityTick,
	ulong CompletedCommand,
	int DecodedLength,
	uint Checksum,
	bool Packed = false,
	int HeaderLength = 0);

internal static class StateFrameCodec
{
	/// <summary>
	/// Worst-case header size: mark, flag byte, baseline-distance varint, eight-byte topology,
	/// three varints for tick, command and length, and a four-byte checksum. Frame buffers are
	/// sized with it before the real header length is known.
	/// </summary>
	internal const int HeaderBytes = 1 + 1 + WireVarint.MaximumBytes + 8 + WireVarint.MaximumBytes + WireVarint.MaximumBytes + WireVarint.MaximumBytes + 4;
	private const byte Mark = 213;
	private const byte KindFlag = 1;
	internal const int AckHeaderBytes = 5;
	internal const int MaximumAcksPerPacket = 255;
	internal const int AckBytes = 23;
	private const byte AckVersion = 2;
	private const int MinimumMatch = 8;
	private const byte LiteralOperation = 0;
	private const byte CopyOperation = 1;
	private const byte PackedFlag = 2;
	internal const int MinimumPackedBody = 1024;
	private const int PackQuality = 1;
	private const int PackWindow = 16;

	/// <summary>
	/// Frames and packed bodies returned by the encoders point into these arrays, so one Scratch
	/// serves one encoding at a time and its results must be used before it encodes again.
	/// </summary>
	internal sealed class Scratch
	{
		internal byte[] Frame = new byte[4096];
		internal byte[] Packed = new byte[4096];
		internal readonly ArrayBufferWriter<byte> Delta = new(4096);

		internal Span<byte> FrameSpan(int length)
		{
			// The buffer at least doubles when it grows, so slightly larger frames do not
			// reallocate every time. Earlier contents are not kept.
			if (Frame.Length < length)
				Frame = new byte[Math.Max(length, Frame.Length * 2)];
			return Frame.AsSpan(0, length);
		}
	}

	/// <summary>
	/// Bit 0 of the flag byte selects the kind, and bit 1 is the packed flag that TryReadHeader
	/// reads. The frame needs at least two bytes, which IsFrame checks.
	/// </summary>
	internal static StateFrameKind KindOf(ReadOnlySpan<byte> frame) =>
		(frame[1] & 0b01) == 0 ? StateFrameKind.Full : StateFrameKind.Delta;

	/// <summary>
	/// Any flag bit other than kind and packed makes the bytes count as no frame.
	/// </summary>
	internal static bool IsFrame(ReadOnlySpan<byte> bytes) =>
		bytes.Length >= 2 && bytes[0] == Mark && (bytes[1] & ~0b11) == 0;

	internal static bool TryEncodeFull(
		ReadOnlySpan<byte> state,
		ulong sequence,
		ulong topology,
		ulong authorityTick,
		ulong completedCommand,
		Scratch scratch,
		out ulong frameSequence,
		out ArraySegment<byte> frame,
		StateFrameShare? share = null)
	{
		frameSequence = 0;
		frame = default;
		// Sizes outside 1..262144 are refused, as is a zero sequence or topology. TryReadHeader
		// likewise rejects a stored topology of 0.
		if (state.Length < 1 || state.Length > 262144 || sequence == 0 || topology == 0)
			return false;
		uint checksum;
		ReadOnlySpan<byte> body;
		bool packed;
		// When share supplies a body already produced for this sequence, that body is reused with
		// its packed flag and its stored fit result. Only the checksum is computed again.
		if (share is not null &&
			share.TryFull(sequence, state.Length, out bool fits, out body, out packed))
		{
			if (!fits)
				return false;
			checksum = share.Checksum(sequence, state);
		}
		else
		{
			// Otherwise the body is packed here, and the result, including whether it fits a
			// message, is stored in share so later callers for the same sequence can skip packing.
			checksum = share?.Checksum(sequence, state) ?? Checksum(state);
			body = Pack(scratch, state, out packed);
			bool fitsHere = FitsMessage(body.Length);
			share?.StoreFull(sequence, state.Length, checksum, fitsHere, body, packed);
			if (!fitsHere)
				return false;
		}
		frame = WriteFrame(scratch, StateFrameKind.Full, sequence, 0, topology, authorityTick,
			completedCommand, state.Length, checksum, body, packed);
		frameSequence = sequence;
		return true;
	}

	// The whole-state Brotli packing primitive.
	private static ReadOnlySpan<byte> Pack(Scratch scratch, ReadOnlySpan<byte> body, out bool packed)
	{
		packed = false;
		// A body shorter than MinimumPackedBody is returned unpacked as the same span.
		if (body.Length < MinimumPackedBody)
			return body;
		// Four extra bytes hold the little-endian decoded length ahead of the Brotli stream, and
		// TryUnpackBody reads them back.
		int bound = 4 + BrotliEncoder.GetMaxCompressedLength(body.Length);
		if (scratch.Packed.Length < bound)
			scratch.Packed = new byte[Math.Max(bound, scratch.Packed.Length * 2)];
		// Packing is kept only when the prefix plus the compressed data is smaller than the input.
		// A 2000-byte body that compresses to 600 bytes goes out as 604 packed bytes, while one
		// that compresses to 1996 bytes goes out raw.
		if (BrotliEncoder.TryCompress(body, scratch.Packed.AsSpan(4), out int compressed,
				quality: PackQuality, window: PackWindow) &&
			4 + compressed < body.Length)
		{
			BinaryPrimitives.WriteInt32LittleEndian(scratch.Packed, body.Length);
			packed = true;
			return scratch.Packed.AsSpan(0, 4 + compressed);
		}
		return body;
	}

	private static ArraySegment<byte> WriteFrame(
		Scratch scratch,
		StateFrameKind kind,
		ulong sequence,
		ulong baseline,
		ulong topology,
		ulong authorityTick,
		ulong completedCommand,
		int length,
		uint checksum,
		ReadOnlySpan<byte> body,
		bool packed)
	{
		// The buffer is sized with the worst-case header, and the returned segment is trimmed to
		// the real header length plus the body.
		var frame = scratch.FrameSpan(HeaderBytes + body.Length);
		int offset = WriteHeader(frame, kind, sequence, baseline, topology, authorityTick,
			completedCommand, length, checksum, packed);
		body.CopyTo(frame[offset..]);
		return new(scratch.Frame, 0, offset + body.Length);
	}

	/// <summary>
	/// The check uses the worst-case header size, so a body is measured against more header bytes
	/// than the real header may need.
	/// </summary>
	internal static bool FitsMessage(int bodyLength) => HeaderBytes + bodyLength <= 40960;

	internal static bool TryUnpackBody(ReadOnlySpan<byte> body, ref byte[] buffer, out int length)
	{
		length = 0;
		// A packed body needs the four-byte length prefix and at least one compressed byte.
		if (body.Length <= 4) return false;
		int unpacked = BinaryPrimitives.ReadInt32LittleEndian(body);
		if (unpacked < 1 || unpacked > 262144) return false;
		if (buffer.Length < unpacked)
			buffer = new byte[Math.Max(unpacked, Math.Min(buffer.Length * 2, 262144))];
		// Decoding must produce exactly the announced length, so a short or mismatched stream
		// fails.
		if (!BrotliDecoder.TryDecompress(body[4..], buffer.AsSpan(0, unpacked),
				out int decoded) || decoded != unpacked)
			return false;
		length = unpacked;
		return true;
	}

	internal static bool TryEncodeDelta(
		ReadOnlySpan<byte> state,
		ulong sequence,
		ulong baselineSequence,
		ulong topology,
		ulong authorityTick,
		ulong completedCommand,
		ReadOnlySpan<byte> baseline,
		StateMatchIndex index,
		Scratch scratch,
		out ArraySegment<byte> frame,
		StateFrameShare? share = null)
	{
		frame = default;
		if (state.Length < 1 || state.Length > 262144 || sequence == 0 ||
			baselineSequence == 0 || topology == 0)
			return false;
		var output = scratch.Delta;
		output.ResetWrittenCount();
		// literal marks the first state byte that no operation has covered yet. Every byte from
		// literal up to the next match start goes out as one literal.
		int cursor = 0, literal = 0;
		while (cursor < state.Length)
		{
			// A miss advances one byte, so every offset is tried as a match start.
			if (!TryMatch(state, cursor, baseline, index, out int source, out int length))
			{
				++cursor;
				continue;
			}
			int start = cursor;
			// The match is extended backward over bytes still pending as literal. Example: literal
			// 0, cursor 10, and a 20-byte match at source 50. If state[9] equals baseline[49] but
			// state[8] differs from baseline[48], start becomes 9. A 9-byte literal is written,
			// then a copy of 21 bytes from 49, and cursor moves to 30.
			while (start - literal > 0 && source > 0 && state[start - 1] == baseline[source - 1])
			{
				--start;
				--source;
			}
			if (start - literal > 0)
				WriteLiteral(output, state[literal..start]);
			WriteCopy(output, source, length + (cursor - start));
			cursor += length;
			literal = cursor;
			// Encoding gives up as soon as the delta stream is as large as the state itself.
			if (output.WrittenCount >= state.Length)
				return false;
		}
		if (literal < state.Length)
			WriteLiteral(output, state[literal..]);
		if (output.WrittenCount >= state.Length)
			return false;
		var body = Pack(scratch, output.WrittenSpan, out bool packed);
		if (!FitsMessage(body.Length)) return false;
		// The checksum covers the decoded state, so a receiver can check the result of applying
		// the delta to its baseline.
		frame = WriteFrame(scratch, StateFrameKind.Delta, sequence, baselineSequence,
			topology, authorityTick, completedCommand, state.Length,
			share?.Checksum(sequence, state) ?? Checksum(state), body, packed);
		return true;
	}

	internal static bool TryDecodeDelta(
		ReadOnlySpan<byte> payload,
		ReadOnlySpan<byte> baseline,
		Span<byte> result)
	{
		if (result.Length < 1 || result.Length > 262144) return false;
		int input = 0, output = 0;
		// Each operation is either a zero byte, a varint length and that many raw bytes, or a one
		// byte followed by a varint baseline offset and a varint length. Any other operation byte
		// fails.
		while (input < payload.Length && output < result.Length)
		{
			byte operation = payload[input++];
			if (operation == LiteralOperation)
			{
				// Zero lengths are refused, and so are lengths that run past the payload or the
				// result.
				if (!WireVarint.TryRead(payload, ref input, out ulong literalLength) ||
				    literalLength == 0 || literalLength > (ulong)(payload.Length - input) ||
				    literalLength > (ulong)(result.Length - output))
					return false;
				payload.Slice(input, (int)literalLength).CopyTo(result[output..]);
				input += (int)literalLength;
				output += (int)literalLength;
				continue;
			}
			if (operation != CopyOperation)
				return false;
			// A copy must lie fully inside the baseline and the rest of the result.
			if (!WireVarint.TryRead(payload, ref input, out ulong source) ||
				!WireVarint.TryRead(payload, ref input, out ulong copyLength) ||
				copyLength == 0 || source > (ulong)baseline.Length ||
				copyLength > (ulong)(baseline.Length - (int)source) ||
				copyLength > (ulong)(result.Length - output))
				return false;
			baseline.Slice((int)source, (int)copyLength).CopyTo(result[output..]);
			output += (int)copyLength;
		}
		// Decoding succeeds only when the payload is consumed exactly and the result is filled
		// exactly. Operations left over after the result is full fail here.
		return input == payload.Length && output == result.Length;
	}

	internal static bool TryReadHeader(ReadOnlySpan<byte> frame, ulong fragmentSequence,
		ulong topology, out StateFrameHeader header)
	{
		header = default;
		// The sequence comes from fragmentSequence, not from the frame, and a zero value is
		// refused.
		if (!IsFrame(frame) || fragmentSequence == 0) return false;
		var kind = KindOf(frame);
		int offset = 2;
		if (!WireVarint.TryRead(frame, ref offset, out ulong storedBaseline) ||
		    frame.Length - offset < 8)
			return false;
		ulong storedTopology = BinaryPrimitives.ReadUInt64LittleEndian(frame[offset..]);
		offset += 8;
		if (!WireVarint.TryRead(frame, ref offset, out ulong tick) ||
			!WireVarint.TryRead(frame, ref offset, out ulong command) ||
			!WireVarint.TryRead(frame, ref offset, out ulong length) || frame.Length - offset < 4)
			return false;
		uint checksum = BinaryPrimitives.ReadUInt32LittleEndian(frame[offset..]);
		offset += 4;
		// A topology argument of 0 accepts any nonzero stored topology. Full frames must store a
		// distance of 0. Deltas need a distance from 1 to fragmentSequence - 1, which keeps the
		// baseline at 1 or more and below the frame. Example: sequence 100 with a stored distance
		// of 3 gives baseline 97.
		if (storedTopology == 0 || (topology != 0 && storedTopology != topology) ||
			length < 1 || length > 262144 ||
			(kind == StateFrameKind.Full && storedBaseline != 0) ||
			(kind == StateFrameKind.Delta &&
			 (storedBaseline == 0 || storedBaseline >= fragmentSequence)))
			return false;
		header = new(kind, fragmentSequence,
			kind == StateFrameKind.Full ? 0 : fragmentSequence - storedBaseline,
			storedTopology, tick, command, (int)length, checksum,
			(frame[1] & 0b10) != 0, offset);
		return true;
	}

	internal static int WriteAck(Span<byte> destination, ulong sequence, ulong topology)
	{
		// Bad input throws here instead of returning false.
		if (destination.Length < AckBytes || sequence == 0 || topology == 0)
			throw new ArgumentException("Invalid state acknowledgement.");
		WriteAckHeader(destination, 1);
		return AckHeaderBytes + WriteAckEntry(destination[AckHeaderBytes..], sequence, topology);
	}

	internal static void WriteAckHeader(Span<byte> destination, int count)
	{
		destination[0] = (byte)'R';
		destination[1] = (byte)'F';
		destination[2] = (byte)'A';
		destination[3] = AckVersion;
		// The checked cast makes a count above 255 or below 0 throw instead of wrapping, in line
		// with MaximumAcksPerPacket.
		destination[4] = checked((byte)count);
	}

	/// <summary>
	/// Size of one entry as WriteAckEntry writes it: a varint sequence plus an eight-byte topology.
	/// </summary>
	internal static int AckEntryBytes(ulong sequence) => WireVarint.Size(sequence) + 8;

	internal static int WriteAckEntry(Span<byte> destination, ulong sequence, ulong topology)
	{
		int offset = WireVarint.Write(destination, sequence);
		BinaryPrimitives.WriteUInt64LittleEndian(destination[offset..], topology);
		return offset + 8;
	}

	/// <summary>
	/// Requires a nonzero count and at least one byte past the header.
	/// </summary>
	internal static bool IsAck(ReadOnlySpan<byte> packet) =>
		packet.Length > AckHeaderBytes && packet[0] == (byte)'R' && packet[1] == (byte)'F' &&
		packet[2] == (byte)'A' && packet[3] == AckVersion && packet[4] > 0;

	internal static bool TryReadAckEntry(ReadOnlySpan<byte> packet, ref int offset,
		out ulong sequence, out ulong topology)
	{
		sequence = topology = 0;
		// An offset of 0 marks the first call, which checks the header and skips past it. Later
		// calls resume where the previous entry ended. The count byte is not checked here, so the
		// caller must stop after packet[4] entries.
		if (offset == 0)
		{
			if (!IsAck(packet)) return false;
			offset = AckHeaderBytes;
		}
		if (!WireVarint.TryRead(packet, ref offset, out sequence) ||
			packet.Length - offset < 8)
			return false;
		topology = BinaryPrimitives.ReadUInt64LittleEndian(packet[offset..]);
		offset += 8;
		// offset has already moved past the entry even when a zero sequence or topology makes this
		// return false.
		return sequence != 0 && topology != 0;
	}

	internal static bool TryReadAck(ReadOnlySpan<byte> packet, out ulong sequence,
		out ulong topology)
	{
		int offset = 0;
		// Only a packet with a count of 1 and no bytes after its single entry is accepted.
		return TryReadAckEntry(packet, ref offset, out sequence, out topology) &&
			packet[4] == 1 && offset == packet.Length;
	}

	internal static uint Checksum(ReadOnlySpan<byte> bytes)
	{
		// 32-bit FNV-1a: each byte is XORed into the hash, which is then multiplied by the FNV
		// prime with wraparound.
		uint hash = 0x811C9DC5;
		foreach (byte value in bytes)
			unchecked
			{
				hash = (hash ^ value) * 0x01000193;
			}
		return hash;
	}

	private static int WriteHeader(Span<byte> frame, StateFrameKind kind, ulong sequence,
		ulong baseline, ulong topology, ulong authorityTick, ulong completedCommand,
		int length, uint checksum, bool packed)
	{
		frame[0] = Mark;
		frame[1] = (byte)(((kind == StateFrameKind.Delta) ? KindFlag : 0) |
			(packed ? PackedFlag : 0));
		int offset = 2;
		// Deltas store the distance sequence - baseline, and full frames store 0. The field order
		// here must match TryReadHeader.
		offset += WireVarint.Write(frame[offset..],
			kind == StateFrameKind.Delta ? sequence - baseline : 0);
		BinaryPrimitives.WriteUInt64LittleEndian(frame[offset..], topology);
		offset += 8;
		offset += WireVarint.Write(frame[offset..], authorityTick);
		offset += WireVarint.Write(frame[offset..], completedCommand);
		offset += WireVarint.Write(frame[offset..], (ulong)length);
		BinaryPrimitives.WriteUInt32LittleEndian(frame[offset..], checksum);
		return offset + 4;
	}

	private static bool TryMatch(ReadOnlySpan<byte> target, int offset, ReadOnlySpan<byte> baseline,
		StateMatchIndex index, out int source, out int length)
	{
		source = length = 0;
		// At least eight target bytes must remain. The candidate offset from index is used only if
		// its first eight bytes equal the target's.
		if (target.Length - offset < MinimumMatch ||
			!index.TryGet(BinaryPrimitives.ReadUInt64LittleEndian(target[offset..]), baseline,
				out source) ||
			!target.Slice(offset, MinimumMatch).SequenceEqual(baseline.Slice(source, MinimumMatch)))
			return false;
		length = MinimumMatch;
		// The match then grows forward until either input ends or a byte differs.
		int limit = Math.Min(target.Length - offset, baseline.Length - source);
		while (length < limit && target[offset + length] == baseline[source + length])
			++length;
		return true;
	}

	private static void WriteCopy(ArrayBufferWriter<byte> writer, int source, int length)
	{
		// Room is reserved for the operation byte and two varints at their largest, and the writer
		// advances only by what was written.
		var span = writer.GetSpan(1 + WireVarint.MaximumBytes * 2);
		span[0] = CopyOperation;
		int offset = 1;
		offset += WireVarint.Write(span[offset..], (ulong)source);
		offset += WireVarint.Write(span[offset..], (ulong)length);
		writer.Advance(offset);
	}

	private static void WriteLiteral(ArrayBufferWriter<byte> writer, ReadOnlySpan<byte> literal)
	{
		// Room is reserved for the largest length varint plus the literal bytes.
		var span = writer.GetSpan(1 + WireVarint.MaximumBytes + literal.Length);
		span[0] = LiteralOperation;
		int header = 1 + WireVarint.Write(span[1..], (ulong)literal.Length);
		literal.CopyTo(span[header..]);
		writer.Advance(header + literal.Length);
	}
}

/// <summary>
/// Holds an immutable byte buffer of 1 byte to 64 MiB, together with a SHA-256 digest computed once
/// at construction.
/// </summary>
internal sealed class CheckpointPayload
{
	private readonly byte[] _bytes;
	private readonly byte[] _digest;

	internal CheckpointPayload(ReadOnlySpan<byte> bytes)
	{
		if (bytes.Length < 1 || bytes.Length > 67108864)
			throw new ArgumentOutOfRangeException(nameof(bytes));
		// The input is copied, so later changes by the caller do not affect the payload or its
		// digest.
		_bytes = bytes.ToArray();
		_digest = SHA256.HashData(_bytes);
	}

	private CheckpointPayload(byte[] bytes, byte[] digest)
	{
		_bytes = bytes;
		_digest = digest;
	}

	/// <summary>
	/// The array is taken without copying, so changing it afterwards would leave the stored digest
	/// out of date.
	/// </summary>
	internal static CheckpointPayload Adopt(byte[] bytes)
	{
		if (bytes.Length is < 1 or > 67108864)
			throw new ArgumentOutOfRangeException(nameof(bytes));
		return new(bytes, SHA256.HashData(bytes));
	}

	internal int Length => _bytes.Length;
	internal ReadOnlySpan<byte> Bytes => _bytes;
	internal ReadOnlySpan<byte> Digest => _digest;
}
