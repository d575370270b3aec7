using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>
/// Owning catalog identity for one body graph revision. Segment frame keys are ordinal in this
/// catalog, not scene discovery order; initialisation is complete only after a zero-age witness
/// exists for every body.
/// </summary>
internal sealed class CanonicalBodyCatalog
{
    /// <summary>
    /// Ordinal comparison means ids match case-sensitively, independent of culture.
    /// </summary>
    private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);

    internal SolarSystem System { get; }
    internal ulong Revision { get; }
    internal GravityParameters Gravity { get; }
    internal IReadOnlyDictionary<string, double> Multipliers { get; }

    internal CanonicalBodyCatalog(
        SolarSystem system,
        ulong revision,
        BodyEphemerisSnapshot initial,
        IReadOnlyDictionary<string, double> gravity)
        : this(system, revision, gravity)
    {
        // A complete dynamic-body witness carries frameIndex == its array position. Storing that
        // same index makes identity resolution independent of any later scene enumeration.
        for (int i = 0; i < initial.Bodies.Count; i++)
        {
            // Add throws on a duplicate body id. Indices are dense from 0, which CheckpointBodyIds
            // relies on.
            _index.Add(initial.Bodies[i].BodyId, i);
        }
    }

    private CanonicalBodyCatalog(
        SolarSystem system,
        ulong revision,
        IReadOnlyDictionary<string, double> gravity)
    {
        System = system;
        Revision = revision;
        Gravity = new GravityParameters(gravity);
        // The caller's dictionary is stored by reference, not copied.
        Multipliers = gravity;
    }

    /// <summary>The ordinal index domain dynamic frame proofs are allowed to mean.</summary>
    internal string[] CheckpointBodyIds()
    {
        // Every index from 0 to Count-1 is filled, because both construction paths assign
        // consecutive loop positions.
        var result = new string[_index.Count];
        foreach (var (id, index) in _index)
        {
            result[index] = id;
        }

        return result;
    }

    internal static CanonicalBodyCatalog RestoreCheckpoint(
        SolarSystem system,
        ulong revision,
        ReadOnlySpan<string> bodyIds,
        IReadOnlyDictionary<string, double> gravity)
    {
        // Identity cannot be inferred from a graph. Reject any nulls, aliases, unresolved names,
        // cardinality drift, or an impossibly large allocation request before a cursor exists.
        if (revision == 0
            || bodyIds.Length != system.Bodies.Count
            || bodyIds.Length < 1
            || bodyIds.Length > 1024)
        {
            throw new ArgumentException("Invalid canonical catalog checkpoint.");
        }

        var catalog = new CanonicalBodyCatalog(system, revision, gravity);
        for (int i = 0; i < bodyIds.Length; i++)
        {
            // A null id, an id unknown to the system or a duplicate throws, so no partial catalog
            // is ever returned.
            if (bodyIds[i] is not { } id
                || system.TryById(id) == null
                || !catalog._index.TryAdd(id, i))
            {
                throw new ArgumentException("Invalid canonical catalog checkpoint body.");
            }
        }

        return catalog;
    }

    internal bool TryIndex(string? id, out int index)
    {
        // On a miss the index is 0, a valid slot, so callers must check the return value.
        index = 0;
        return id != null && _index.TryGetValue(id, out index);
    }
}

/// <summary>
/// Session lifecycle owner. It keeps the immutable <see cref="CanonicalBodyHistory"/> as the only
/// root and the fixed simulation cursor's already-read segment as the only tick context. Completion
/// retires the vessel cursor without changing body time; it never hands out a rediscovered cursor-
/// local knot or a nominal Anchor∪Segment history owner.
/// </summary>
internal sealed class CanonicalBodyCursor
{
    internal ulong Domain { get; }
    internal CanonicalBodyHistory Owner;
    internal CanonicalBodyKnot Anchor;
    internal CanonicalBodySegment Segment;

    /// <summary>
    /// Both are NaN while the anchor or segment is null, and any comparison against NaN is false.
    /// </summary>
    internal double RetainedFrom => Anchor?.Time ?? double.NaN;
    internal double ReadyThrough => Segment?.EndTime ?? double.NaN;

    internal CanonicalBodyCursor(
        CanonicalBodyHistory owner,
        ulong domain,
        CanonicalBodyKnot anchor,
        CanonicalBodySegment segment)
    {
        Owner = owner;
        Domain = domain;
        Anchor = anchor;
        Segment = segment;
    }
}
