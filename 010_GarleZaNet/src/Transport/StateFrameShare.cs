using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;

namespace GarleZa.Net.Transport;

// Shares the checksum and the full encoded body computed for one state
// sequence, so streams sending the same state reuse them rather than
// computing them again.
internal sealed class StateFrameShare
{
    // States under a kilobyte are not cached; the number of items and the
    // retained body bytes are bounded.
    internal const int MinimumStateBytes = 1024;
    internal const int MaximumItems = 1024;
    internal const int MaximumBodyBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Item is a struct, so changes to a local copy take effect only once written back to the
    /// dictionary.
    /// </summary>
    private struct Item
    {
        internal int Length;
        internal uint Checksum;
        internal bool HasFull;
        internal bool FullFits;
        internal bool Packed;
        internal byte[]? Body;
        internal int BodyLength;
    }

    private readonly Dictionary<ulong, Item> _items = new();
    private int _bodyBytes;

    internal int Count => _items.Count;
    internal long ChecksumsReused { get; private set; }
    internal long FullBodiesReused { get; private set; }

    internal uint Checksum(ulong sequence, ReadOnlySpan<byte> state)
    {
        if (state.Length < MinimumStateBytes) return StateFrameCodec.Checksum(state);
        // A hit needs only the same sequence and length, so a sequence must always name the same
        // state.
        if (_items.TryGetValue(sequence, out var item) && item.Length == state.Length)
        {
            ChecksumsReused++;
            return item.Checksum;
        }
        uint checksum = StateFrameCodec.Checksum(state);
        // Once the cache is full, new sequences are not cached until Clear; nothing is evicted.
        if (_items.Count < MaximumItems)
        {
            _items[sequence] = new Item { Length = state.Length, Checksum = checksum };
        }
        return checksum;
    }

    internal bool TryFull(ulong sequence, int length, out bool fits,
        out ReadOnlySpan<byte> body, out bool packed)
    {
        fits = packed = false;
        body = default;
        if (!_items.TryGetValue(sequence, out var item) || item.Length != length ||
            !item.HasFull) return false;
        FullBodiesReused++;
        fits = item.FullFits;
        packed = item.Packed;
        // A hit with fits false carries no body. The span points into a pooled array and becomes
        // invalid after Clear.
        if (fits) body = item.Body.AsSpan(0, item.BodyLength);
        return true;
    }

    internal void StoreFull(ulong sequence, int length, uint checksum,
        bool fits, ReadOnlySpan<byte> body, bool packed)
    {
        if (length < MinimumStateBytes) return;
        if (!_items.TryGetValue(sequence, out var item))
        {
            if (_items.Count >= MaximumItems) return;
            item = new Item { Length = length, Checksum = checksum };
        }
        else if (item.Length != length || item.HasFull) return;
        item.HasFull = true;
        item.FullFits = fits;
        if (fits)
        {
            // Over the body budget nothing is written back, so the item keeps no full body and
            // later TryFull calls miss.
            if (_bodyBytes + body.Length > MaximumBodyBytes) return;
            // The rented array may be longer than the body; BodyLength marks the used part.
            item.Body = ArrayPool<byte>.Shared.Rent(Math.Max(1,
                body.Length));
            body.CopyTo(item.Body);
            item.BodyLength = body.Length;
            item.Packed = packed;
            _bodyBytes += body.Length;
        }
        _items[sequence] = item;
    }

    internal void Clear()
    {
        foreach (var item in _items.Values)
        {
            if (item.Body != null) ArrayPool<byte>.Shared.Return(item.Body);
        }
        _items.Clear();
        _bodyBytes = 0;
    }
}

// A hash index over one baseline span from eight-byte windows to positions
// where they occur. It borrows the span it indexes (positions must still
// match it), so it is released when the caller is done with that span.
internal sealed class StateMatchIndex
{
    internal const int WindowBytes = 8;
    // Spans up to this size index every window; larger ones index every
    // SparseStride-th window.
    internal const int DenseBytes = 16 * 1024;
    internal const int SparseStride = 4;

    private const ulong Multiplier = 0x9E3779B97F4A7C15;
    // The smallest table has sixteen slots.
    private const int MinimumBits = 4;

    /// <summary>
    /// Slots store position + 1; zero marks an empty slot.
    /// </summary>
    private int[] _slots = Array.Empty<int>();
    private int _shift = 64;
    private int _mask;

    internal int Bytes => _slots.Length * 4;

    internal static int BytesFor(int baselineLength) =>
        // A baseline shorter than one window is not indexed.
        baselineLength >= WindowBytes ? 4 * (1 << Bits(baselineLength)) : 0;

    private static int Stride(int baselineLength) =>
        baselineLength > DenseBytes ? SparseStride : 1;

    private static int Bits(int baselineLength)
    {
        int stride = Stride(baselineLength);
        // A 1024-byte baseline gives 1017 positions, 2034 wanted slots and 2048 slots (8 KB). A 64
        // KB baseline uses stride 4, giving 16383 positions and 16384 slots.
        int inserted = (baselineLength - WindowBytes + stride) / stride;
        // Dense spans get twice as many slots as indexed positions.
        int wanted = stride == 1 ? 2 * inserted : inserted;
        return Math.Max(MinimumBits,
            BitOperations.Log2(BitOperations.RoundUpToPowerOf2((uint)wanted)));
    }

    // Indexes one baseline, a strided subset of its positions for a large
    // one. Reuses the current allocation when it is large enough and at most
    // twice the size needed.
    internal void Fill(ReadOnlySpan<byte> baseline)
    {
        int positions = baseline.Length - WindowBytes + 1;
        if (positions <= 0)
        {
            Release();
            return;
        }
        int bits = Bits(baseline.Length);
        int slots = 1 << bits;
        if (_slots.Length < slots || _slots.Length > 2 * slots)
        {
            Release();
            _slots = ArrayPool<int>.Shared.Rent(slots);
        }
        _shift = 64 - bits;
        _mask = slots - 1;
        // Only the first slots entries are cleared and used; the mask never reaches past them in a
        // longer rented array.
        Array.Clear(_slots, 0, slots);
        int stride = Stride(baseline.Length);
        for (int position = 0; position < positions; position += stride)
        {
            ulong window = Window(baseline, position);
            ulong hash = window * Multiplier;
            int first = First(hash);
            // A window already held in a slot moves to the newer position, so the index keeps the
            // latest occurrence.
            if (Holds(baseline, first, window) || _slots[first] == 0)
            {
                _slots[first] = position + 1;
                continue;
            }
            int second = Second(hash, first);
            // Use the second slot when it holds this window or is empty;
            // otherwise the newest window overwrites the first slot.
            _slots[Holds(baseline, second, window) || _slots[second] == 0
                ? second : first] = position + 1;
        }
    }

    // Finds an indexed position whose window equals the given one, checking
    // the first slot and then the second.
    internal bool TryGet(ulong window, ReadOnlySpan<byte> baseline, out int position)
    {
        position = 0;
        // Before Fill, _shift is 64 and C# masks that shift count to zero, so First must not run.
        // A zero mask stops it.
        if (_mask == 0) return false;
        ulong hash = window * Multiplier;
        int first = First(hash);
        int use = Holds(baseline, first, window) ? first : Second(hash, first);
        // Only a position whose bytes match is returned, so a hit is never a hash collision.
        if (!Holds(baseline, use, window)) return false;
        position = _slots[use] - 1;
        return true;
    }

    internal void Release()
    {
        if (_slots.Length != 0) ArrayPool<int>.Shared.Return(_slots);
        _slots = Array.Empty<int>();
        _shift = 64;
        _mask = 0;
    }

    // Whether a slot still holds this window. The stored position is checked
    // against the baseline's bounds and bytes, so a stale index never points
    // past a shorter baseline.
    private bool Holds(ReadOnlySpan<byte> baseline, int slot, ulong window)
    {
        int stored = _slots[slot];
        return stored != 0 && stored - 1 <= baseline.Length - WindowBytes &&
               Window(baseline, stored - 1) == window;
    }

    private static ulong Window(ReadOnlySpan<byte> bytes, int at) =>
        BinaryPrimitives.ReadUInt64LittleEndian(bytes[at..]);

    private int First(ulong hash) => (int)(hash >> _shift) & _mask;

    private int Second(ulong hash, int first)
    {
        // This parses as hash & (mask >> 1), so step runs from 1 to half the table plus one and is
        // never zero. The second slot therefore always differs from the first.
        int step = 1 + ((int)hash & _mask >> 1);
        return (first ^ step) & _mask;
    }
}
