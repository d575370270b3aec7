/*
 * Caches one radius per angle in 4096 slots chosen by hashing the angle's bits, so a later key
 * that lands on the same slot replaces the earlier entry. Set writes under a lock, and TryGet
 * reads without one, using Sequence as a version that stays odd while a write is in progress.
 */
namespace GarleZa.Core.Bodies;

using System;
using System.Threading;

internal sealed class OuterSupportCache
{
    private const int Bits = 12;
    private const int Mask = (1 << Bits) - 1;
    private readonly Slot[] _slots = new Slot[1 << Bits];
    private readonly object _writer = new();
    private static int Index(long key) => (int)(CoastDetailField.MixedKey.Mix(key) & Mask);

    public bool TryGet(double theta, double maximumRadius, int stamp, out double radius)
    {
        long key = BitConverter.DoubleToInt64Bits(theta);
        ref var slot = ref _slots[Index(key)];
        int firstSequence = Volatile.Read(ref slot.Sequence);
        long qTheta = Volatile.Read(ref slot.Theta);
        long qRange = Volatile.Read(ref slot.MaximumRadius);
        int qStamp = Volatile.Read(ref slot.Stamp);
        long bits = Volatile.Read(ref slot.Radius);
        radius = BitConverter.Int64BitsToDouble(bits);
        // A hit needs a slot written at least once, no write overlapping the read, bit-identical
        // angle and maximum radius, and an equal stamp, so a new stamp invalidates older entries.
        return firstSequence != 0 && (firstSequence & 1) == 0 && Volatile.Read(ref slot.Sequence) == firstSequence
            && qTheta == key && qStamp == stamp && qRange == BitConverter.DoubleToInt64Bits(maximumRadius);
    }

    public void Set(double theta, double maximumRadius, int stamp, double radius)
    {
        long key = BitConverter.DoubleToInt64Bits(theta);
        ref var slot = ref _slots[Index(key)];
        lock (_writer)
        {
            int sequence = slot.Sequence;
            // The value is odd before the fields change and even after, so a reader that overlaps
            // this write sees an odd or a changed sequence.
            Volatile.Write(ref slot.Sequence, sequence + 1);
            Volatile.Write(ref slot.Theta, key);
            Volatile.Write(ref slot.MaximumRadius, BitConverter.DoubleToInt64Bits(maximumRadius));
            Volatile.Write(ref slot.Stamp, stamp);
            Volatile.Write(ref slot.Radius, BitConverter.DoubleToInt64Bits(radius));
            Volatile.Write(ref slot.Sequence, sequence + 2);
        }
    }

    private struct Slot
    {
        public int Sequence;
        public int Stamp;
        public long Theta, MaximumRadius, Radius;
    }
}
