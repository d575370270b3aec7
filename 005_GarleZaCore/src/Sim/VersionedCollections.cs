using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace GarleZa.Core.Sim;

/// <summary>
/// A <see cref="Dictionary{TKey,TValue}"/> with a <see cref="Version"/> that changes with every
/// content mutation. Reference-valued roots saved earlier can check whether their contents still
/// match the saved object before writing that object back.
///
/// A clone starts a structural history: every mutation changes <see cref="Version"/>. A copy may
/// record the source's identity as a checkpoint. Restoring that checkpoint changes content
/// but preserves version, so every unchanged root and nested container remains reusable for the
/// deterministic simulation tick. No checkpoint, or replacing it, restores the exact clone
/// semantics above.
/// </summary>
public sealed class VersionedDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    where TKey : notnull
{
    private readonly Dictionary<TKey, TValue> _map = new();
    private MutationClock? _clock;

    public int Version { get; private set; }

    /// <summary>Makes this dictionary advance a shared clock on every content change.</summary>
    internal void Join(MutationClock clock) => _clock = clock;

    // A fresh VersionedDictionary must never be mistaken for the snapshot it may later restore:
    // identities are handed out when a checkpoint is taken rather than at construction, and 64-bit
    // monotonic ids cannot wrap.
    private long _stamp;
    private long _copyOfIdentity, _copyOfStamp, _stampAtCopy;
    private long _identity;
    private static long s_lastIdentity;
    private int _rewindHolders;

    /// <summary>
    /// Ids are assigned lazily and start at 1, so 0 always means "no identity". Interlocked keeps
    /// ids unique when instances on different threads take one at once.
    /// </summary>
    private long Identity => _identity == 0
        ? _identity = Interlocked.Increment(ref s_lastIdentity)
        : _identity;

    // The content stamp. Two stamps from one dictionary denote the same contents exactly
    // when both are equal.
    internal long Stamp => _stamp;

    private void Changed()
    {
        Version++;
        _stamp++;
        _clock?.Advance();
    }

    /// <summary>
    /// True only when this holds a checkpoint copy of exactly that source, and neither side has
    /// changed since the copy. It reads source._identity rather than Identity, so the check never
    /// hands the source an id, and a source without one (0) never matches.
    /// </summary>
    private bool HoldsCopyOf(VersionedDictionary<TKey, TValue> source)
        => _copyOfIdentity != 0 && _copyOfIdentity == source._identity
           && _copyOfStamp == source._stamp && _stampAtCopy == _stamp;

    // Each copying operation advances the stamp so that the copy is visibly not the source, and
    // records which source contents it holds.
    private void Copied(VersionedDictionary<TKey, TValue> source, bool checkpoint)
    {
        // The stamp advances before _stampAtCopy records it, so any later mutation of this copy
        // moves _stamp away and breaks HoldsCopyOf.
        _stamp++;
        _copyOfIdentity = checkpoint ? source.Identity : 0;
        _copyOfStamp = source._stamp;
        _stampAtCopy = _stamp;
    }

    public TValue this[TKey key]
    {
        get => _map[key];
        set => Store(key, value);
    }

    /// <summary>
    /// Stores a value with a single hash lookup and returns the value now resident at the key — the
    /// supplied value, or the key's existing value when that was already equal and the dictionary's
    /// stamp was not advanced.
    /// </summary>
    internal TValue Store(TKey key, TValue value)
    {
        // Only one hash lookup is done. When the key is absent, the slot is added with default and
        // then overwritten. An equal existing value, by the default comparer, leaves version,
        // stamp and clock unchanged.
        ref var slot = ref CollectionsMarshal.GetValueRefOrAddDefault(_map, key, out var exists);
        if (exists && EqualityComparer<TValue>.Default.Equals(slot, value))
            return slot;
        slot = value;
        Changed();
        return value;
    }

    /// <summary>Reserves storage for a known member count without changing the version or content
    /// stamp.</summary>
    public void EnsureCapacity(int capacity) => _map.EnsureCapacity(capacity);

    /// <summary>Copies a structural clone into this fresh dictionary.</summary>
    internal void InitializeCopy(VersionedDictionary<TKey, TValue> source, bool preserveVersion)
    {
        // A nonempty or versioned target would mix old entries or history into the copy.
        if (_map.Count != 0 || Version != 0)
            throw new InvalidOperationException("State copies require a fresh dictionary.");
        _map.EnsureCapacity(source.Count);
        foreach (var pair in source._map)
            _map[pair.Key] = pair.Value;
        // A plain copy's version equals its entry count, for example 3 entries give version 3. It
        // is never recognized as a checkpoint because Copied gets false.
        Version = preserveVersion ? source.Version : _map.Count;
        Copied(source, false);
        _clock?.Advance();
    }

    internal void RecycleCopy(VersionedDictionary<TKey, TValue> source, bool preserveVersion = false)
    {
        // The fast path skips the copy entirely, leaving version, stamp and clock untouched,
        // because the contents already equal the source's.
        if (preserveVersion && HoldsCopyOf(source)) return;
        var version = Version;
        _map.Clear();
        _map.EnsureCapacity(source.Count);
        foreach (var pair in source._map)
            _map[pair.Key] = pair.Value;
        // Without preserveVersion, the new version is always above every earlier one: version 5
        // refilled with 3 entries gives 5 + 1 + 3 = 9. Near int.MaxValue, checked throws
        // OverflowException instead of wrapping to a reused version.
        Version = preserveVersion ? source.Version : checked(version + 1 + _map.Count);
        Copied(source, preserveVersion);
        _clock?.Advance();
    }

    // Allocates one container and copies the receiver directly, recording the source's identity
    // and stamp so the copy is recognized as holding the source's contents.
    internal static VersionedDictionary<TKey, TValue> RewindCopyOf(VersionedDictionary<TKey, TValue> source)
    {
        var copy = new VersionedDictionary<TKey, TValue>();
        copy._map.EnsureCapacity(source.Count);
        foreach (var pair in source._map) copy._map[pair.Key] = pair.Value;
        copy.Version = copy._map.Count;
        // The fresh copy's stamp goes from 0 to 1 and _stampAtCopy records it, which is the same
        // bookkeeping as Copied but with the identity recorded. No clock is joined yet, so nothing
        // is advanced.
        copy._stamp++;
        copy._copyOfIdentity = source.Identity;
        copy._copyOfStamp = source._stamp;
        copy._stampAtCopy = copy._stamp;
        return copy;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. Two empty collections count as holding each other whatever
    /// their identities or stamps.
    /// </summary>
    internal bool HoldsRewindCopyOf(VersionedDictionary<TKey, TValue> source)
        => _map.Count == 0 && source._map.Count == 0 || HoldsCopyOf(source);

    // Counts the holders of this collection; with more than one holder it is shared and
    // read-only for rewinding.
    internal void AcquireRewindHold() => _rewindHolders++;

    internal void ReleaseRewindHold()
    {
        // The count never goes below zero, so an unmatched release has no effect.
        if (_rewindHolders > 0) _rewindHolders--;
    }

    internal void CountConstructingHolder()
    {
        // The constructing owner counts as the first holder only if nobody has acquired a hold
        // yet.
        if (_rewindHolders == 0) _rewindHolders = 1;
    }

    internal bool RewindExclusive => _rewindHolders <= 1;

    internal void RefillRewindCopy(VersionedDictionary<TKey, TValue> source)
    {
        if (_rewindHolders > 1)
            throw new InvalidOperationException("A shared rewind collection is read-only.");
        RecycleCopy(source);
        // This must run after RecycleCopy, whose Copied call clears _copyOfIdentity. Setting it
        // again is what lets a later HoldsCopyOf recognize this copy.
        _copyOfIdentity = source.Identity; // establish the close-snapshot identity checkpoint
    }

    internal void InitializeCheckpoint(IReadOnlyList<KeyValuePair<TKey, TValue>> entries, int version)
    {
        if (_map.Count != 0 || Version != 0)
            throw new InvalidOperationException("Checkpoint installation requires a fresh dictionary.");
        _map.EnsureCapacity(entries.Count);
        // Add throws ArgumentException on a duplicate key, which leaves the dictionary partly
        // filled with Version still 0.
        foreach (var entry in entries) _map.Add(entry.Key, entry.Value);
        Version = version;
        // New stamp and no checkpoint identity: an older rewind checkpoint now falls back to the
        // ordinary Version+1 clone semantics instead of being mistaken for this exact content.
        _stamp++;
        _copyOfIdentity = 0;
        _clock?.Advance();
    }

    public int Count => _map.Count;
    public bool IsReadOnly => false;

    /// <summary>
    /// These are live views of the underlying table. Reading through them never changes the
    /// version.
    /// </summary>
    public Dictionary<TKey, TValue>.KeyCollection Keys => _map.Keys;
    public Dictionary<TKey, TValue>.ValueCollection Values => _map.Values;
    ICollection<TKey> IDictionary<TKey, TValue>.Keys => _map.Keys;
    ICollection<TValue> IDictionary<TKey, TValue>.Values => _map.Values;
    IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => _map.Keys;
    IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => _map.Values;

    public void Add(TKey key, TValue value)
    {
        // Add throws on a duplicate key before Changed, so a failed add leaves the version
        // unchanged.
        _map.Add(key, value);
        Changed();
    }

    public bool Remove(TKey key)
    {
        if (!_map.Remove(key))
            return false;
        Changed();
        return true;
    }

    public void Clear()
    {
        // Clearing an empty dictionary is not a change and does not advance the version.
        if (_map.Count == 0) return;
        _map.Clear();
        Changed();
    }

    public bool ContainsKey(TKey key) => _map.ContainsKey(key);
    public bool TryGetValue(TKey key, out TValue value) => _map.TryGetValue(key, out value!);
    public Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _map.GetEnumerator();

    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_map).Contains(item);
    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)_map).CopyTo(array, arrayIndex);
    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
    {
        // The pair is removed only when both key and value match.
        if (!((ICollection<KeyValuePair<TKey, TValue>>)_map).Remove(item))
            return false;
        Changed();
        return true;
    }

    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => _map.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _map.GetEnumerator();
}

/// <summary>A deterministic <see cref="HashSet{T}"/> with the same version checkpoint contract as
/// <see cref="VersionedDictionary{TKey,TValue}"/>.</summary>
public sealed class VersionedSet<T> : ISet<T>, IReadOnlySet<T>
{
    // A never-touched instance allocates no table of its own: one shared empty table stands in
    // for reads, and the first mutation materializes a private one.
    private static readonly HashSet<T> s_noMembers = new();
    /// <summary>
    /// Reads go through the shared empty table. Writes must always use Writable, because
    /// s_noMembers is shared by every instance with the same T.
    /// </summary>
    private HashSet<T> Members => _members ?? s_noMembers;

    private HashSet<T>? _members;
    private MutationClock? _clock;

    private HashSet<T> Writable => _members ??= new HashSet<T>();

    public int Version { get; private set; }

    /// <summary>See <see cref="VersionedDictionary{TKey,TValue}.Join(MutationClock)"/>.</summary>
    internal void Join(MutationClock clock) => _clock = clock;

    // A fresh VersionedSet must never be mistaken for the snapshot it may later restore:
    // identities are handed out when a checkpoint is taken rather than at construction, and 64-bit
    // monotonic ids cannot wrap.
    private long _stamp;
    private long _copyOfIdentity, _copyOfStamp, _stampAtCopy;

    private long _identity;
    private static long s_lastIdentity;
    private int _rewindHolders;

    private long Identity => _identity == 0
        ? _identity = Interlocked.Increment(ref s_lastIdentity)
        : _identity;

    private void Changed()
    {
        Version++;
        _stamp++;
        _clock?.Advance();
    }

    private bool HoldsCopyOf(VersionedSet<T> source)
        => _copyOfIdentity != 0 && _copyOfIdentity == source._identity
           && _copyOfStamp == source._stamp && _stampAtCopy == _stamp;

    // Each copying operation advances the stamp so that the copy is visibly not the source, and
    // records which source contents it holds.
    private void Copied(VersionedSet<T> source, bool checkpoint)
    {
        _stamp++;
        _copyOfIdentity = checkpoint ? source.Identity : 0;
        _copyOfStamp = source._stamp;
        _stampAtCopy = _stamp;
    }

    /// <summary>See <see cref="VersionedDictionary{TKey,TValue}.InitializeCopy"/>.</summary>
    internal void InitializeCopy(VersionedSet<T> source, bool preserveVersion)
    {
        if (Count != 0 || Version != 0)
            throw new InvalidOperationException("State copies require a fresh set.");
        if (source.Count > 0)
        {
            var members = Writable;
            members.EnsureCapacity(source.Count);
            foreach (var item in source.Members)
                members.Add(item);
        }
        Version = preserveVersion ? source.Version : Count;
        Copied(source, false);
        _clock?.Advance();
    }

    internal void RecycleCopy(VersionedSet<T> source, bool preserveVersion = false)
    {
        if (preserveVersion && HoldsCopyOf(source)) return;
        var version = Version;
        // The existing table is kept and emptied. If the source is empty, no table is created, and
        // _members stays null or empty.
        _members?.Clear();
        if (source.Count > 0)
        {
            var members = Writable;
            members.EnsureCapacity(source.Count);
            foreach (var item in source.Members)
                members.Add(item);
        }
        Version = preserveVersion ? source.Version : checked(version + 1 + Count);
        Copied(source, preserveVersion);
        _clock?.Advance();
    }

    // See VersionedDictionary<TKey,TValue>.RewindCopyOf(); sets share the dictionary's exclusive
    // close-snapshot mechanism unchanged.
    internal static VersionedSet<T> RewindCopyOf(VersionedSet<T> source)
    {
        var copy = new VersionedSet<T>();
        if (source.Count > 0)
        {
            var members = copy.Writable;
            members.EnsureCapacity(source.Count);
            foreach (var item in source.Members) members.Add(item);
        }
        copy.Version = copy.Count;
        copy._stamp++;
        copy._copyOfIdentity = source.Identity;
        copy._copyOfStamp = source._stamp;
        copy._stampAtCopy = copy._stamp;
        return copy;
    }

    internal bool HoldsRewindCopyOf(VersionedSet<T> source)
        => Count == 0 && source.Count == 0 || HoldsCopyOf(source);

    internal void AcquireRewindHold() => _rewindHolders++;

    internal void ReleaseRewindHold()
    {
        if (_rewindHolders > 0) _rewindHolders--;
    }

    internal void CountConstructingHolder()
    {
        if (_rewindHolders == 0) _rewindHolders = 1;
    }

    internal bool RewindExclusive => _rewindHolders <= 1;

    internal void RefillRewindCopy(VersionedSet<T> source)
    {
        if (_rewindHolders > 1)
            throw new InvalidOperationException("A shared rewind collection is read-only.");
        RecycleCopy(source);
        _copyOfIdentity = source.Identity; // establish the close-snapshot identity checkpoint
    }

    /// <summary>See <see cref="VersionedDictionary{TKey,TValue}.InitializeCheckpoint"/>.</summary>
    internal void InitializeCheckpoint(HashSet<T> members, int version)
    {
        if (Count != 0 || Version != 0)
            throw new InvalidOperationException("Checkpoint installation requires a fresh set.");
        if (members.Count > 0)
        {
            var writable = Writable;
            writable.EnsureCapacity(members.Count);
            foreach (var member in members) writable.Add(member);
        }
        Version = version;
        // New stamp and no checkpoint identity: an older rewind checkpoint now falls back to the
        // ordinary Version+1 clone semantics instead of being mistaken for this exact content.
        _stamp++;
        _copyOfIdentity = 0;
        _clock?.Advance();
    }

    public int Count => _members?.Count ?? 0;

    public bool IsReadOnly => false;

    public bool Add(T item)
    {
        if (!Writable.Add(item))
            return false;
        Changed();
        return true;
    }

    void ICollection<T>.Add(T item) => Add(item);

    public bool Remove(T item)
    {
        if (_members is null || !_members.Remove(item))
            return false;
        Changed();
        return true;
    }

    public void Clear()
    {
        if (_members is null || _members.Count == 0)
            return;
        _members.Clear();
        Changed();
    }

    public int RemoveWhere(Predicate<T> match)
    {
        if (_members is null)
            return 0;
        var removed = _members.RemoveWhere(match);
        // The version advances only when at least one member was actually removed.
        if (removed > 0)
            Changed();
        return removed;
    }

    /// <summary>Reserves storage for a known member count without changing the version or content
    /// stamp.</summary>
    public void EnsureCapacity(int capacity)
    {
        // A capacity of zero or less does not materialize a table.
        if (capacity > 0) Writable.EnsureCapacity(capacity);
    }

    /// <summary>
    /// This checks _members directly, so a never-written set answers false without touching the
    /// shared table.
    /// </summary>
    public bool Contains(T item) => _members is not null && _members.Contains(item);
    public HashSet<T>.Enumerator GetEnumerator() => Members.GetEnumerator();
    IEnumerator<T> IEnumerable<T>.GetEnumerator() => Members.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => Members.GetEnumerator();
    public void CopyTo(T[] array, int arrayIndex) => Members.CopyTo(array, arrayIndex);

    public void UnionWith(IEnumerable<T> other)
    {
        var before = Count;
        // Writable materializes a table even for an empty other. Union only adds members, so a
        // count change is exactly a content change.
        Writable.UnionWith(other);
        if (Count != before)
            Changed();
    }

    public void UnionWith(VersionedSet<T> other)
    {
        // Appending an empty set cannot change this set, so no table is materialized for it.
        if (other.Count == 0)
            return;
        var before = Count;
        Writable.UnionWith(other.Members);
        if (Count != before)
            Changed();
    }

    public void ExceptWith(IEnumerable<T> other)
    {
        if (_members is null)
            return;
        var before = _members.Count;
        // These operations only remove members, so comparing counts detects every change.
        _members.ExceptWith(other);
        if (_members.Count != before)
            Changed();
    }

    public void IntersectWith(IEnumerable<T> other)
    {
        if (_members is null)
            return;
        var before = _members.Count;
        _members.IntersectWith(other);
        if (_members.Count != before)
            Changed();
    }

    public void SymmetricExceptWith(IEnumerable<T> other)
    {
        var set = Writable;
        // The snapshot uses the set's own comparer, so SetEquals judges membership the same way
        // the set does.
        var clone = new HashSet<T>(set, set.Comparer);
        set.SymmetricExceptWith(other);
        if (set.SetEquals(clone))
        {
            // When the contents come back unchanged, version and clock stay put but the stamp
            // still moves. Any copy that recorded the earlier stamp is then no longer recognized
            // by HoldsCopyOf.
            _stamp++;
            return;
        }
        Changed();
    }

    public bool SetEquals(IEnumerable<T> other) => Members.SetEquals(other);
    public bool SetEquals(VersionedSet<T> other) => Members.SetEquals(other.Members);
    public bool IsSubsetOf(IEnumerable<T> other) => Members.IsSubsetOf(other);
    public bool IsSupersetOf(IEnumerable<T> other) => Members.IsSupersetOf(other);
    public bool IsProperSubsetOf(IEnumerable<T> other) => Members.IsProperSubsetOf(other);
    public bool IsProperSupersetOf(IEnumerable<T> other) => Members.IsProperSupersetOf(other);
    public bool Overlaps(IEnumerable<T> other) => Members.Overlaps(other);
}
