using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Assemblies;

/// <summary>
/// An assembly as root-first segments joined by connection links, plus the structural bonds
/// between their parts.
/// </summary>
public sealed class Assembly
{
    /// <summary>
    /// This holds one segment so that RootSegment and RootChunkId always have a body to refer to.
    /// </summary>
    public static readonly Assembly Empty = new()
    {
        Segments = [GridBlueprint.Empty],
        Links = [],
    };

    /// <summary>index of the root segment.</summary>
    public const int RootSegment = 0;

    /// <summary>the bodies of the assembly, root segment first.</summary>
    public required IReadOnlyList<GridBlueprint> Segments { get; init; }

    /// <summary>connections between segments.</summary>
    public required IReadOnlyList<AssemblyLink> Links { get; init; }
    /// <summary>compatibility name for <see cref="Segments"/>.</summary>
    public IReadOnlyList<GridBlueprint> Chunks => Segments;

    private IReadOnlyList<string>? _chunkIds;
    /// <summary>
    /// per-body identity, parallel to <see cref="Chunks"/>. Unless set explicitly, derived once,
    /// lazily, from each chunk's part instance ids.
    /// </summary>
    public IReadOnlyList<string> ChunkIds
    {
        // The derivation is deterministic, so an unsynchronised first read on two threads only
        // repeats the work.
        get => _chunkIds ??= DeriveChunkIds();
        init => _chunkIds = value;
    }

    /// <summary>the id of the root chunk.</summary>
    public string RootChunkId => ChunkIds[0];

    private string[] DeriveChunkIds()
    {
        var ids = new string[Segments.Count];
        for (int c = 0; c < Segments.Count; c++)
        {
            // Taking the ordinal-smallest instance id makes the body's id independent of the order
            // of its parts.
            string? smallest = null;
            foreach (var p in Segments[c].Parts)
                if (smallest == null || string.CompareOrdinal(p.InstanceId, smallest) < 0)
                    smallest = p.InstanceId;
            ids[c] = smallest ?? $"chunk:{c}"; // empty body: positional name
        }
        return ids;
    }

    /// <summary>ordinal position of <paramref name="chunkId"/>, -1 when no body in this assembly carries it.</summary>
    public int ChunkIndexOf(string chunkId)
    {
        var ids = ChunkIds;
        // This is a linear scan. If two bodies derive the same id, the lower index is returned.
        for (int c = 0; c < ids.Count; c++)
            if (ids[c] == chunkId) return c;
        return -1;
    }

    /// <summary>the bond with a given stable id, null when absent</summary>
    public StructureBond? BondById(string bondId)
    {
        // This is a linear scan, and the first bond with a matching id wins.
        for (int i = 0; i < Bonds.Count; i++)
            if (Bonds[i].Id == bondId) return Bonds[i];
        return null;
    }

    /// <summary>the structural bonds between parts.</summary>
    public IReadOnlyList<StructureBond> Bonds { get; init; } = Array.Empty<StructureBond>();

    /// <summary>
    /// a single-segment assembly over a loose blueprint — lets callers treat "a body" and "an
    /// assembly of many bodies" uniformly
    /// </summary>
    public static Assembly Of(GridBlueprint grid) => new() { Segments = [grid], Links = [] };

    /// <summary>every part across every segment, lazy, root segment first.</summary>
    public PartEnumerable AllParts => new(this);

    /// <summary>
    /// one part by instance id in any segment, null when absent — backed by a
    /// lazily built dictionary
    /// </summary>
    public GridPart? ByInstanceId(string id)
        => Index().TryGetValue(id, out var hit) ? hit.Part : null;

    /// <summary>
    /// The link carrying one segment into its parent, or -1 when none does. Derived once.
    /// </summary>
    public int ParentLinkOf(int segment)
    {
        // The field is read once into a local so that the null check and the use see the same
        // array.
        var parents = _parentLink;
        if (parents == null)
        {
            parents = new int[Segments.Count];
            for (int i = 0; i < parents.Length; i++) parents[i] = -1;
            // If two links name the same child, the later link wins. A ChildSegment outside
            // Segments throws here.
            for (int i = 0; i < Links.Count; i++) parents[Links[i].ChildSegment] = i;
            _parentLink = parents;
        }
        // An out-of-range segment throws here rather than returning -1.
        return parents[segment];
    }

    /// <summary>the segment index holding a part, -1 when absent anywhere in the assembly</summary>
    public int SegmentOf(string id)
        => Index().TryGetValue(id, out var hit) ? hit.Segment : -1;

    // The index is keyed on InstanceId alone; the first part with a given id wins.
    private Dictionary<string, (int Segment, GridPart Part)>? _partIndex;
    /// <summary>
    /// This stays -1 until Index() first runs. PartCount always calls Index() before reading it.
    /// </summary>
    private int _partCount = -1;
    private int[]? _parentLink;

    /// <summary>the combined part count, from the index — no second pass over the segments</summary>
    public int PartCount
    {
        get { Index(); return _partCount; }
    }

    private Dictionary<string, (int Segment, GridPart Part)> Index()
    {
        var existing = _partIndex;
        if (existing != null) return existing;
        int total = 0;
        // This counts every part, duplicates included, so PartCount can exceed the number of
        // indexed ids.
        foreach (var segment in Segments) total += segment.Parts.Count;
        var built = new Dictionary<string, (int, GridPart)>(total);
        for (int c = 0; c < Segments.Count; c++)
            foreach (var p in Segments[c].Parts)
                built.TryAdd(p.InstanceId, (c, p));
        // The count is stored before the index is published, so on one thread a cached index
        // implies a valid count.
        _partCount = total;
        _partIndex = built;
        return built;
    }

    /// <summary>Enumerates the combined part list without allocating wrappers.</summary>
    public readonly struct PartEnumerable
    {
        private readonly Assembly _assembly;

        public PartEnumerable(Assembly assembly) => _assembly = assembly;

        public PartEnumerator GetEnumerator() => new(_assembly);
    }

    /// <summary>Cursor over the segments, root first.</summary>
    public struct PartEnumerator
    {
        private readonly Assembly _assembly;
        private int _segment;
        private int _part;

        public PartEnumerator(Assembly assembly)
        {
            _assembly = assembly;
            _segment = 0;
            // The cursor starts before the first part so that the first MoveNext lands on index 0.
            _part = -1;
        }

        public GridPart Current => _assembly.Segments[_segment].Parts[_part];

        public bool MoveNext()
        {
            var segments = _assembly.Segments;
            _part++;
            // Empty segments are skipped. After the last segment, MoveNext keeps returning false
            // and Current is out of range.
            while (_segment < segments.Count && _part >= segments[_segment].Parts.Count)
            {
                _segment++;
                _part = 0;
            }
            return _segment < segments.Count;
        }
    }
}
