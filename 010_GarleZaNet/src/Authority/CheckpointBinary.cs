/*
 * Encodes and decodes a compact little-endian binary checkpoint format that enforces byte,
 * element, collection and string limits. Writer appends primitives into a GrowBuffer taken from a
 * per-thread spare stack and charges each written count against its element budget. Finish checks
 * the byte limit, copies the bytes out and returns the buffer, which retires the writer. Reader
 * consumes its span from the front and checks every length and count against the remaining bytes
 * and its own element budget. LargeStringPool writes each large string once and refers to it by
 * index; the strings its Read returns must be attached to the Reader before LargeString reads
 * indexes.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace GarleZa.Net.Authority;

/// <summary>Exact compact editor checkpoint encoding.</summary>
internal static class CheckpointBinary
{
    // An exact resident checkpoint limit.  Larger writer buffers are allowed
    // only for a single attempted write so Authority can report that write's
    // exact required length before rejecting it.
    internal const int MaximumBytes = 4 << 20;
    /// <summary>
    /// 64 MiB hard ceiling checked on every write; the writer's own, possibly smaller, limit is
    /// only checked in Finish.
    /// </summary>
    private const int MaximumWriterBytes = 64 << 20;

    // Checkpoint owners assign their own section names.
    internal const string DefaultSection = "checkpoint";
    /// <summary>
    /// 16384 entries, checked per collection by Count on both the writer and the reader.
    /// </summary>
    internal const int MaximumCollection = 16 << 10;

    // Resident element cost is proportional to checkpoint bytes.  Individual
    // collections remain below the historical 16384 fixed caps.
    internal const int MaximumElements = 512 << 10;
    internal const int MaximumStringBytes = 4 << 10;
    /// <summary>
    /// No byte-order mark, and invalid data throws instead of being replaced, so unpaired
    /// surrogates fail on write and malformed bytes fail on read.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Starts on its own 256-byte array and moves to ArrayPool arrays on the first growth; _pooled
    /// records whether the current array belongs to the pool and must go back.
    /// </summary>
    internal sealed class GrowBuffer
    {
        private const int InitialBytes = 256;
        private byte[] _array = new byte[InitialBytes];
        private bool _pooled;
        private int _written;

        internal int WrittenCount => _written;
        internal int Capacity => _array.Length;
        internal ReadOnlySpan<byte> WrittenSpan => _array.AsSpan(0, _written);

        internal Span<byte> GetSpan(int count)
        {
            // Returns the whole free tail, which may be longer than count; callers slice it.
            if (_array.Length - _written < count)
                Grow(count);
            return _array.AsSpan(_written);
        }

        internal void Advance(int count) => _written += count;
        internal void ResetWrittenCount() => _written = 0;

        private void Grow(int count)
        {
            // Keep growth amortized and never cross the arbitrary-writer safety
            // ceiling.
            long required = (long)_written + count;
            // Example: length 256, written 200, count 100 gives required 300 against doubled 512,
            // so 512 is rented; with count 1000, required 1200 wins. Computing in long avoids int
            // overflow.
            long target = Math.Max(required,
                Math.Min(Array.MaxLength, ((long)_array.Length) * 2));
            if (target > Array.MaxLength)
                throw new OutOfMemoryException("Checkpoint buffer too large.");

            byte[] replacement = ArrayPool<byte>.Shared.Rent((int)target);
            // The old contents are copied before the old array goes back to the pool, because the
            // pool may hand that array out again.
            _array.AsSpan(0, _written).CopyTo(replacement);
            if (_pooled)
                ArrayPool<byte>.Shared.Return(_array);
            _array = replacement;
            _pooled = true;
        }

        /// <summary>
        /// Leaves an empty array, so a later write grows from zero; unpooled buffers are kept
        /// unchanged.
        /// </summary>
        internal void ReleasePooled()
        {
            if (!_pooled)
                return;
            ArrayPool<byte>.Shared.Return(_array);
            _array = Array.Empty<byte>();
            _pooled = false;
            _written = 0;
        }
    }

    internal sealed class Writer
    {
        /// <summary>
        /// Each thread gets its own stack, which stays null until the first ReturnBuffer on that
        /// thread.
        /// </summary>
        [ThreadStatic]
        private static Stack<GrowBuffer> t_spareBuffers;
        private const int SpareBuffers = 8;
        private const int SpareBufferMaximumBytes = 256 << 10;

        private readonly int _maximumBytes;
        private readonly int _maximumElements;
        private readonly string _section;

        // Element count is bounded by the writer's element limit.
        private int _elements;
        private GrowBuffer _buffer
            => _writing ?? throw new InvalidOperationException("Checkpoint writer already finished.");
        /// <summary>
        /// Rented when the writer is constructed; set to null by Finish so that _buffer throws
        /// afterwards.
        /// </summary>
        private GrowBuffer _writing = RentBuffer();

        internal Writer(int maximumBytes = MaximumBytes, string section = DefaultSection,
            int maximumElements = MaximumElements)
        {
            // A writer may allow more than MaximumBytes, up to the 64 MiB ceiling.
            if (maximumBytes <= 0 || maximumBytes > MaximumWriterBytes)
                throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            if (maximumElements <= 0 || maximumElements > MaximumElements)
                throw new ArgumentOutOfRangeException(nameof(maximumElements));
            _maximumElements = maximumElements;
            _maximumBytes = maximumBytes;
            _section = section;
        }

        internal LargeStringPool LargeStrings { get; init; }
        internal string Section => _section;

        private Span<byte> Take(int count)
        {
            if (count < 0)
                throw new InvalidDataException("Invalid checkpoint write length.");
            // Only the hard ceiling is checked here, so writes past _maximumBytes still succeed
            // and Finish can report the exact length. A failure here reports "at least" the
            // attempted size.
            if (count > MaximumWriterBytes - _buffer.WrittenCount)
                throw CheckpointBudget.Exceeded(_section,
                    (long)_buffer.WrittenCount + count, _maximumBytes, false);
            var span = _buffer.GetSpan(count)[..count];
            _buffer.Advance(count);
            return span;
        }

        internal int ElementCount => _elements;
        /// <summary>
        /// Charges the element budget without writing a count; readers mirror it with
        /// Reader.IncludeElements.
        /// </summary>
        internal void IncludeElements(int count)
        {
            if (count < 0)
                throw new InvalidDataException("Invalid checkpoint element count.");
            // Comparing against the remaining budget instead of summing avoids int overflow.
            if (count > _maximumElements - _elements)
                throw CheckpointBudget.LimitExceeded(_section, "element",
                    (long)_elements + count, _maximumElements);
            _elements += count;
        }

        internal byte[] Finish()
        {
            if (_buffer.WrittenCount > _maximumBytes)
                throw CheckpointBudget.Exceeded(_section,
                    _buffer.WrittenCount, _maximumBytes, true);
            var buffer = _buffer;
            // The bytes are copied out because the buffer is reused by later writers on this
            // thread.
            byte[] result = buffer.WrittenSpan.ToArray();
            // Retire the instance before returning its storage, thereby making
            // repeated Finish trivially fail-closed and double-return impossible.
            _writing = null;
            ReturnBuffer(buffer);
            return result;
        }


        private static GrowBuffer RentBuffer()
        {
            var spares = t_spareBuffers;
            return spares != null && spares.Count > 0 ? spares.Pop() : new GrowBuffer();
        }

        private static void ReturnBuffer(GrowBuffer buffer)
        {
            // Buffers over 256 KiB give their pooled array back and are not cached.
            if (buffer.Capacity > SpareBufferMaximumBytes)
            {
                buffer.ReleasePooled();
                return;
            }
            var spares = t_spareBuffers ??= new Stack<GrowBuffer>(SpareBuffers);
            // When eight spares are already held, the buffer is dropped for the garbage collector.
            if (spares.Count >= SpareBuffers)
                return;
            // Only the count is reset; the old bytes remain and are overwritten by the next
            // writer.
            buffer.ResetWrittenCount();
            spares.Push(buffer);
        }

        internal void Bytes(ReadOnlySpan<byte> value) => value.CopyTo(Take(value.Length));
        internal void Byte(byte value) => Take(1)[0] = value;
        internal void Bool(bool value) => Byte(value ? (byte)1 : (byte)0);
        internal void Int(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        internal void Long(long value) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), value);
        /// <summary>
        /// Stores the raw 64 bits, so NaN payloads and negative zero round-trip exactly.
        /// </summary>
        internal void Double(double value) => Long(BitConverter.DoubleToInt64Bits(value));
        /// <summary>
        /// Written as an int32 length followed by the bytes; the writer sets no length limit, but
        /// Reader.Blob defaults to 4 MiB.
        /// </summary>
        internal void Blob(ReadOnlySpan<byte> value)
        {
            Int(value.Length);
            value.CopyTo(Take(value.Length));
        }

        /// <summary>
        /// Enforces the 16384 per-collection cap and then defers to LargeCount for the element
        /// budget; table appears only in error messages.
        /// </summary>
        internal void Count(int count, string table = null)
        {
            if (count < 0)
                throw new InvalidDataException("Invalid checkpoint element count.");
            if (count > MaximumCollection)
                throw CheckpointBudget.LimitExceeded(_section, "collection", count,
                    MaximumCollection, table);
            LargeCount(count, table);
        }

        internal void LargeCount(int count, string table = null)
        {
            if (count < 0)
                throw new InvalidDataException("Invalid checkpoint element count.");
            if (count > _maximumElements - _elements)
                throw CheckpointBudget.LimitExceeded(_section, "element",
                    (long)_elements + count, _maximumElements, table);
            _elements += count;
            Int(count);
        }

        /// <summary>
        /// Null is written as length -1, which keeps it distinct from an empty string of length 0.
        /// </summary>
        internal void String(string value, int maximumBytes = MaximumStringBytes)
        {
            if (value == null)
                Int(-1);
            else
                String(value.AsSpan(), maximumBytes);
        }
        internal void String(ReadOnlySpan<char> value, int maximumBytes = MaximumStringBytes)
        {
            // The length is checked before anything is written, so an oversized string leaves the
            // buffer untouched.
            int count = Utf8.GetByteCount(value);
            if (count > maximumBytes)
                throw CheckpointBudget.LimitExceeded(_section, "string", count, maximumBytes);
            Int(count);
            Utf8.GetBytes(value, Take(count));
        }

        /// <summary>
        /// Without a pool, the string is written inline with a 4 MiB limit. With a pool, only its
        /// index is written, or -1 for null.
        /// </summary>
        internal void LargeString(string value)
        {
            var pool = LargeStrings;
            if (pool == null)
                String(value, MaximumBytes);
            else
                Int(value == null ? -1 : pool.Intern(value));
        }
    }

    /// <summary>
    /// Indexes are assigned in first-seen order and equal a string's position in _values, which
    /// Write emits in that order.
    /// </summary>
    internal sealed class LargeStringPool
    {
        // Resolve by reference before touching string comparison code. A
        // distinct equal string still gets one stored value through Ordinal.
        private readonly Dictionary<string, int> _byReference
            = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<string, int> _byValue
            = new(StringComparer.Ordinal);
        private readonly List<string> _values = new();

        internal IReadOnlyList<string> Values => _values;

        internal int Intern(string value)
        {
            // Example: the same instance interned twice returns 0 from this lookup; a distinct but
            // equal instance misses here, finds 0 by value below and is then cached by reference.
            if (_byReference.TryGetValue(value, out int index))
                return index;
            if (!_byValue.TryGetValue(value, out index))
            {
                index = _values.Count;
                _values.Add(value);
                _byValue.Add(value, index);
            }
            _byReference.Add(value, index);
            return index;
        }

        /// <summary>
        /// Only strings interned before this call are written, so every Intern call must come first
        /// for the reader's indexes to resolve.
        /// </summary>
        internal void Write(Writer w)
        {
            w.LargeCount(_values.Count, "large strings");
            foreach (string value in _values)
                w.String(value, MaximumBytes);
        }

        /// <summary>
        /// Each entry takes at least its 4-byte length prefix, so LargeCount(4) caps the count at
        /// remaining bytes divided by four. Null and duplicate entries are rejected, matching the
        /// writer's one-entry-per-value rule.
        /// </summary>
        internal static string[] Read(ref Reader r)
        {
            int count = r.LargeCount(4);
            var strings = new string[count];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < count; index++)
            {
                strings[index] = r.String(MaximumBytes)
                    ?? throw new InvalidDataException("Missing checkpoint large string.");
                if (!seen.Add(strings[index]))
                    throw new InvalidDataException("Duplicate checkpoint large string.");
            }
            return strings;
        }
    }

    /// <summary>
    /// A ref struct holding the input span; it must be passed by ref, as LargeStringPool.Read does,
    /// or reads advance only a copy.
    /// </summary>
    internal ref struct Reader
    {
        private ReadOnlySpan<byte> _remaining;
        private readonly int _maximumElements;
        private int _elements;
        private string[] _largeStrings;

        public Reader(ReadOnlySpan<byte> data, int maximumElements = MaximumElements)
        {
            _remaining = data;
            if (maximumElements <= 0 || maximumElements > MaximumElements)
                throw new ArgumentOutOfRangeException(nameof(maximumElements));
            _maximumElements = maximumElements;
        }

        internal void AttachLargeStrings(string[] values) => _largeStrings = values;

        internal int ElementCount => _elements;
        internal bool Finished => _remaining.IsEmpty;
        internal int RemainingBytes => _remaining.Length;

        private ReadOnlySpan<byte> Take(int count)
        {
            // Rejects both negative lengths and lengths past the end of the input.
            if (count < 0 || count > _remaining.Length)
                throw new InvalidDataException("Truncated checkpoint.");
            var span = _remaining[..count];
            _remaining = _remaining[count..];
            return span;
        }

        internal byte Byte() => Take(1)[0];
        internal ReadOnlySpan<byte> Bytes(int count) => Take(count);
        /// <summary>
        /// Only 0 or 1 is accepted, so any other byte signals corrupt input.
        /// </summary>
        internal bool Bool() => Byte() switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException("Invalid checkpoint boolean."),
        };

        internal int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        internal long Long() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        internal double Double() => BitConverter.Int64BitsToDouble(Long());
        internal ReadOnlySpan<byte> Blob(int maximumBytes = MaximumBytes)
        {
            // The returned span aliases the input data and is not a copy.
            int count = Int();
            if (count < 0 || count > maximumBytes)
                throw new InvalidDataException("Invalid checkpoint blob length.");
            return Take(count);
        }

        /// <summary>
        /// The element budget has already been charged by LargeCount when the 16384 cap is checked;
        /// either failure throws.
        /// </summary>
        internal int Count(int minimumElementBytes = 1)
        {
            int count = LargeCount(minimumElementBytes);
            if (count > MaximumCollection)
                throw new InvalidDataException("Invalid checkpoint element count.");
            return count;
        }

        /// <summary>
        /// Example: with 100 bytes left and minimumElementBytes 4, at most 25 elements pass, so a
        /// short input cannot announce a huge count.
        /// </summary>
        internal int LargeCount(int minimumElementBytes)
        {
            if (minimumElementBytes <= 0)
                throw new ArgumentOutOfRangeException(nameof(minimumElementBytes));
            int count = Int();
            if (count < 0 || count > _maximumElements - _elements
                || count > _remaining.Length / minimumElementBytes)
                throw new InvalidDataException("Invalid checkpoint element count.");
            _elements += count;
            return count;
        }

        internal void IncludeElements(int count)
        {
            if (count < 0 || count > _maximumElements - _elements)
                throw new InvalidDataException("Checkpoint element limit exceeded.");
            _elements += count;
        }

        /// <summary>
        /// -1 means null; any other negative value is corrupt.
        /// </summary>
        internal string String(int maximumBytes = MaximumStringBytes)
        {
            int count = Int();
            if (count == -1)
                return null;
            if (count < 0 || count > maximumBytes)
                throw new InvalidDataException("Invalid checkpoint string length.");
            return Utf8.GetString(Take(count));
        }

        internal string RequiredString() => String()
            ?? throw new InvalidDataException("Missing checkpoint string.");

        /// <summary>
        /// Whether a table is attached must match whether the writer used a pool. Without one, the
        /// string is read inline with a 4 MiB limit. The uint cast rejects other negatives and
        /// indexes that are too large in a single comparison.
        /// </summary>
        internal string LargeString()
        {
            if (_largeStrings == null)
                return String(MaximumBytes);
            int index = Int();
            if (index == -1)
                return null;
            if ((uint)index >= (uint)_largeStrings.Length)
                throw new InvalidDataException("Missing checkpoint large string.");
            return _largeStrings[index];
        }
    }
}
