using System;
using System.Runtime.CompilerServices;
using System.Threading;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket;

/// <summary>
/// A per-blueprint memo for a pure structural derivation — one compute per blueprint, shared by the
/// tick and the HUD. A memo whose slot index fits the blueprint's inline slot array
/// (<c>GridBlueprint.MemoHolders</c>) stores its value there; otherwise it is keyed WEAKLY
/// (<see cref="ConditionalWeakTable{TKey,TValue}"/>). <see cref="Get"/> stamps the catalog
/// generation into the slot, so a catalog rebuild recomputes transparently; <see cref="Pin"/> marks
/// the slot pinned, so the value survives catalog rebuilds.
///
/// <para>
/// With geometry sharing on, a miss may adopt the value already stored for the blueprint's
/// <c>GeometrySource</c> (when current), and — with <c>sameBondsAndSpares</c> — only when the source
/// shares the same dock bonds and spares instances.
/// </para>
/// </summary>
public sealed partial class BlueprintMemo<T>
{
    /// <summary>
    /// The slot is immutable, so generation, value and pin are published together by one reference
    /// write.
    /// </summary>
    private sealed class Slot
    {
        public readonly int Generation;
        public readonly T Value;
        public readonly bool Pinned;
        public Slot(int generation, T value, bool pinned = false)
        {
            Generation = generation;
            Value = value;
            Pinned = pinned;
        }
    }

    private sealed class Holder
    {
        public Slot? Current;
    }

    /// <summary>
    /// A cached delegate, so GetValue allocates no closure per call.
    /// </summary>
    private static readonly ConditionalWeakTable<GridBlueprint, Holder>.CreateValueCallback NewHolder = _ => new Holder();

    private readonly ConditionalWeakTable<GridBlueprint, Holder> _table = new();
    // Index into the blueprint's inline slot array; past its size the memo uses the weak table.
    private readonly int _index = BlueprintMemoSlots.Next();
    private readonly Func<GridBlueprint, T>? _compute;
    private readonly bool _shareGeometry;
    private readonly bool _shareNeedsSameBonds;

    public BlueprintMemo(Func<GridBlueprint, T>? compute = null, bool shareGeometry = false, bool sameBondsAndSpares = false)
    {
        _compute = compute;
        _shareGeometry = shareGeometry;
        _shareNeedsSameBonds = sameBondsAndSpares;
    }

    private bool Inline => _index < BlueprintMemoSlots.Count;

    private void Publish(GridBlueprint blueprint, Slot slot)
    {
        if (!Inline) { Volatile.Write(ref _table.GetValue(blueprint, NewHolder).Current, slot); return; }
        // The slot array is created on first publish. Ensure makes racing creators agree on one
        // array.
        Volatile.Write(ref (Volatile.Read(ref blueprint.MemoHolders) ?? BlueprintMemoSlots.Ensure(blueprint))[_index], slot);
    }

    public T Get(GridBlueprint blueprint)
    {
        int generation = PartCatalog.Generation;
        var seen = Read(blueprint);
        // A pinned value is returned regardless of catalog generation.
        if (seen is not null && (seen.Pinned || seen.Generation == generation)) return seen.Value;
        if (_shareGeometry)
        {
            var src = blueprint.GeometrySource;
            // Bonds and spares are compared by reference, not by content.
            if (src is not null && (!_shareNeedsSameBonds
                    || (ReferenceEquals(src.DockBonds, blueprint.DockBonds)
                        && ReferenceEquals(src.Spares, blueprint.Spares))))
            {
                var donor = Read(src);
                // Only a donor at the current generation is adopted. A stale pinned donor is not,
                // and the adopted copy is never pinned.
                if (donor is not null && donor.Generation == generation)
                {
                    Publish(blueprint, new Slot(generation, donor.Value));
                    return donor.Value;
                }
            }
        }
        // A memo built without compute must only be read through Pin or the predicate overload.
        // Concurrent misses may each compute, and the last publish wins.
        var value = _compute!(blueprint);
        Publish(blueprint, new Slot(generation, value));
        return value;
    }

    /// <summary>Set the memo and pin it: no catalog rebuild can evict it (<see cref="Get"/> returns
    /// a pinned value regardless of generation).</summary>
    public void Pin(GridBlueprint blueprint, T value)
        => Publish(blueprint, new Slot(PartCatalog.Generation, value, pinned: true));

    /// <summary>True when this memo was pinned for this blueprint.</summary>
    public bool IsPinned(GridBlueprint blueprint)
    {
        var seen = Read(blueprint);
        return seen is not null && seen.Pinned;
    }

    /// <summary>Memo get with an EXTRA rejection predicate: a memoized value the predicate rejects
    /// is a MISS, recomputed with <paramref name="compute"/> and stored.</summary>
    public T Get<TArg>(GridBlueprint blueprint, TArg arg, Func<T, TArg, bool> accept, Func<GridBlueprint, TArg, T> compute)
    {
        int generation = PartCatalog.Generation;
        var seen = Read(blueprint);
        if (seen is not null && (seen.Pinned || seen.Generation == generation)
            && accept(seen.Value, arg)) return seen.Value;
        // A rejected value is recomputed even when pinned, and the new slot is unpinned, so a
        // rejection drops the pin.
        var value = compute(blueprint, arg);
        Publish(blueprint, new Slot(generation, value));
        return value;
    }
}

internal static class BlueprintMemoSlots
{
    public const int Count = 80;
    /// <summary>
    /// Starts at -1 so the first index handed out is 0.
    /// </summary>
    private static int _next = -1;
    /// <summary>The next slot index; indices at or past <see cref="Count"/> fall back to the
    /// ConditionalWeakTable.</summary>
    public static int Next()
    {
        return Interlocked.Increment(ref _next);
    }

    public static object[] Ensure(GridBlueprint blueprint)
    {
        var array = new object[Count];
        // Whoever loses the race gets the winner's array, and its own allocation is dropped.
        return Interlocked.CompareExchange(ref blueprint.MemoHolders, array, null) ?? array;
    }
}
