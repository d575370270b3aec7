/*
 * Streams typed values into an incremental SHA-256 hash, packed little-endian through a 4096-byte
 * buffer that is appended to the hash whenever it cannot hold the next value. Each write is
 * charged against a 256 MiB byte budget, while Count and Enter/Leave keep element, object and
 * nesting limits, and any breach throws InvalidDataException. Callers must balance every Enter
 * with Leave before Finish, which flushes the buffer and returns the digest as hex.
 */
namespace GarleZa.Net.Authority;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

/// <summary>Length-delimited, finalising SHA-256 framing for STORED content.</summary>
internal sealed class ContentHashWriter : IDisposable
{
    internal const int MaximumBytes = 256 * 1024 * 1024;
    internal const int MaximumElements = 8 * 1024 * 1024;
    private const int MaximumObjects = 256 * 1024;
    private const int MaximumDepth = 64;
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly Encoder _encoder = Utf8.GetEncoder();
    private readonly byte[] _buffer = new byte[4096];
    private int _written, _bytes, _elements, _objects, _depth;
    private bool _finished;

    /// <summary>
    /// The object total only grows, so it caps objects entered over the whole hash. Depth is undone
    /// by Leave and must be back to zero for Finish.
    /// </summary>
    internal void Enter() { if (++_objects > MaximumObjects || ++_depth > MaximumDepth) throw new InvalidDataException("Content graph limit exceeded."); }
    internal void Leave() => _depth--;
    /// <summary>
    /// Element counts add up across calls. Subtracting from the limit instead of adding avoids
    /// overflow. The count itself is then hashed as a 4-byte prefix.
    /// </summary>
    internal void Count(int count) { if (count < 0 || count > MaximumElements - _elements) throw new InvalidDataException("Content element limit exceeded."); _elements += count; Int(count); }
    internal void Bool(bool value) => Byte(value ? (byte)1 : (byte)0);
    internal void Byte(byte value) => Take(1)[0] = value;
    internal void Int(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
    internal void UInt(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
    internal void Long(long value) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), value);
    internal void ULong(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
    /// <summary>
    /// The comparison is also true for negative zero, so -0.0 and 0.0 hash to the same bits.
    /// </summary>
    internal void Double(double value) => Long(BitConverter.DoubleToInt64Bits(value == 0 ? 0 : value));
    internal void Float(float value) => Int(BitConverter.SingleToInt32Bits(value == 0F ? 0F : value));

    internal void String(string? value)
    {
        // A length of -1 marks null, which keeps it distinct from the empty string's length of 0.
        if (value is null) { Int(-1); return; }
        // UTF-8 never yields fewer bytes than there are UTF-16 chars, so this cheap check rejects
        // oversize strings before the byte count is scanned.
        if (value.Length > MaximumBytes - _bytes) throw new InvalidDataException("Content byte limit exceeded.");
        // The strict encoding throws on an unpaired surrogate instead of substituting it. For
        // example, "é" writes Int(2) and then its 2 bytes.
        int count = Utf8.GetByteCount(value);
        Int(count); Charge(count);
        _encoder.Reset(); ReadOnlySpan<char> source = value.AsSpan();
        while (!source.IsEmpty)
        {
            // One char or surrogate pair needs at most 4 UTF-8 bytes, so keeping 4 bytes free lets
            // each Convert make progress.
            if (_buffer.Length - _written < 4) Flush();
            _encoder.Convert(source, _buffer.AsSpan(_written), true, out int used, out int produced, out _);
            _written += produced; source = source.Slice(used);
        }
    }

    internal string Finish()
    {
        // A second call or an unbalanced Enter fails here instead of returning a hash of partial
        // content.
        if (_finished || _depth != 0) throw new InvalidOperationException("Content hash is not complete.");
        Flush(); _finished = true; return Convert.ToHexString(_hash.GetHashAndReset());
    }

    /// <summary>
    /// Callers take at most 8 bytes, so after a flush the span always fits in the buffer.
    /// </summary>
    private Span<byte> Take(int count) { Charge(count); if (_buffer.Length - _written < count) Flush(); Span<byte> span = _buffer.AsSpan(_written, count); _written += count; return span; }
    private void Charge(int count) { if (_finished) throw new InvalidOperationException("Content hash is already complete."); if (count > MaximumBytes - _bytes) throw new InvalidDataException("Content byte limit exceeded."); _bytes += count; }
    private void Flush() { _hash.AppendData(_buffer.AsSpan(0, _written)); _written = 0; }
    public void Dispose() { _finished = true; _hash.Dispose(); }
}
