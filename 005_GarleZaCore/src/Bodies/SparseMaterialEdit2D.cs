/*
 * Keeps sparse per-sample density overrides on top of a base density function, stored in chunks of
 * 32×32 samples, and derives excavation geometry from them. Carving and cutting write encoded
 * samples through SetSample. SetSample copies shared chunks before writing, widens the radial
 * bounds and marks per-chunk contour caches dirty. Contour queries, nearest-point searches and
 * sweeps rebuild those caches lazily before reading them. History shares data by reference:
 * SnapshotState and ChangeSet hold chunk objects that the field no longer owns, and an identity
 * token records which captured state the live field matches. Change recording starts with
 * BeginChanges and must end with CaptureChanges or CancelChanges before snapshots are restored or
 * changes applied.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

public sealed class SparseMaterialEdit2D
{
    /// <summary>
    /// Collects, between BeginChanges and CaptureChanges, the field's state at the start and every
    /// chunk written since. The primary-constructor fields are read from the source once, so they
    /// describe the field as it was when recording began.
    /// </summary>
    private sealed class ChangeRecorder(SparseMaterialEdit2D source, bool reversible)
    {
        public readonly object? Before = source._historyIdentity;
        /// <summary>
        /// Contour caches are only appended while recording, so the entries from this index onward
        /// are the ones the recorded writes added.
        /// </summary>
        public readonly int ContourCount = source._contourCaches.Count;
        /// <summary>
        /// Only for reversible recordings: the chunk each key held before its first write, with
        /// null for a chunk that did not exist yet.
        /// </summary>
        public readonly Dictionary<long, Chunk>? Originals = reversible ? [] : null;
        public readonly double MinimumRadius = source._minimumEditRadius;
        public readonly double MaximumRadius = source._maximumEditRadius;
        /// <summary>
        /// The latest chunk object written for each key; this becomes the forward change.
        /// </summary>
        public readonly Dictionary<long, Chunk> Chunks = [];
    }

    /// <summary>
    /// An immutable record of one recorded edit: the chunks written, the contour caches added and
    /// the radial bounds reached, plus undo data when recording was reversible. ApplyTo replays it
    /// onto a field at its start identity, and RevertFrom undoes it on a field at its end identity.
    /// Both share the recorded chunk objects instead of copying them.
    /// </summary>
    internal sealed class ChangeSet
    {
        private const int ReservedHeaderBytes = 256;
        private const int ReservedChunkMetadataBytes = 128;
        private const int ReservedContourBytes = 16;
        private readonly object? _before;
        private readonly object? _after;
        private readonly KeyValuePair<long, Chunk>[] _chunks;
        private readonly long[] _addedContours;
        private readonly double _spacing;
        private readonly double _minimumRadius;
        private readonly double _maximumRadius;
        private readonly UndoData? _undo;

        internal int ChunkCount => _chunks.Length;
        /// <summary>
        /// Sample storage for the recorded chunks at 32×32 ushorts each, which is 2048 bytes per
        /// chunk.
        /// </summary>
        internal long SampleBytes => _chunks.Length * (long)ChunkSamples * ChunkSamples * sizeof(ushort);
        /// <summary>
        /// A size estimate built from fixed per-part allowances. Example: 3 chunks, 2 added
        /// contours and no undo give 256 + 3×2048 + 3×128 + 2×16 = 6816 bytes.
        /// </summary>
        internal long ReservedBytes =>
            ReservedHeaderBytes + SampleBytes + _chunks.Length * (long)ReservedChunkMetadataBytes +
            _addedContours.Length * (long)ReservedContourBytes + (_undo?.ReservedBytes ?? 0);

        /// <summary>
        /// Freezes the active recording into this change set and ends it; throws when BeginChanges
        /// has not been called.
        /// </summary>
        internal ChangeSet(SparseMaterialEdit2D source)
        {
            var recorder = source._changeRecorder ?? throw new InvalidOperationException("Material change recording has not started.");
            _before = recorder.Before;
            _after = source._historyIdentity;
            _spacing = source.SpacingMetres;
            _minimumRadius = source._minimumEditRadius;
            _maximumRadius = source._maximumEditRadius;
            if (recorder.Originals != null)
                _undo = new(recorder);
            _chunks = new KeyValuePair<long, Chunk>[recorder.Chunks.Count];
            var index = 0;
            foreach (var entry in recorder.Chunks)
                _chunks[index++] = entry;
            // The contour caches beyond the count seen at BeginChanges are the ones this change
            // created.
            _addedContours = new long[source._contourCaches.Count - recorder.ContourCount];
            for (var i = 0; i < _addedContours.Length; i++)
                _addedContours[i] = source._contourCaches[recorder.ContourCount + i].Key;
            // The recorded chunks are now referenced here, so renewing the owner makes the next
            // write to any of them copy the chunk instead of altering the recorded data.
            source._writeOwner = new();
            source._changeRecorder = null;
        }

        /// <summary>
        /// Returns the world-space box that the changed chunks can affect, or false with infinite
        /// bounds when no chunk changed. Each chunk spans 32 samples times the spacing. The lower
        /// edge moves out by one sample because cells to the left of and below a chunk's first
        /// sample also use its samples. Example: chunk (0,0) at spacing 0.25 gives (-0.25,-0.25) to
        /// (8,8).
        /// </summary>
        internal bool TryBounds(out Vec2D minimum, out Vec2D maximum)
        {
            minimum = new(double.PositiveInfinity, double.PositiveInfinity);
            maximum = new(double.NegativeInfinity, double.NegativeInfinity);
            foreach (var entry in _chunks)
            {
                Unpack(entry.Key, out var cellX, out var cellY);
                minimum = new(
                    Math.Min(minimum.X, (cellX * MaximumCarveRadiusMetres - 1.0) * _spacing),
                    Math.Min(minimum.Y, (cellY * MaximumCarveRadiusMetres - 1.0) * _spacing));
                maximum = new(
                    Math.Max(maximum.X, (cellX + 1.0) * MaximumCarveRadiusMetres * _spacing),
                    Math.Max(maximum.Y, (cellY + 1.0) * MaximumCarveRadiusMetres * _spacing));
            }
            return _chunks.Length != 0;
        }

        /// <summary>
        /// Undoes this change on a field whose identity is this change's end result. It restores
        /// original chunks, removes the chunks and contour caches the change added, and puts back
        /// the radial bounds from before the change. Throws for a non-reversible change, a field at
        /// another state or a different spacing.
        /// </summary>
        internal void RevertFrom(SparseMaterialEdit2D target)
        {
            target.RequireNoChangeRecording();
            if (_undo is null || !ReferenceEquals(target._historyIdentity, _after)
                || target.SpacingMetres != _spacing)
                throw new InvalidOperationException(
                    "Material undo requires a reversible change at its exact result.");
            // No recorded chunk means no sample was written during recording, so the field already
            // matches the start state.
            if (_chunks.Length == 0)
                return;
            // Entries with a null original were created by the change and are removed; the others
            // get back the chunk they held before their first write. Both the live dictionary and
            // the immutable history mirror are updated.
            for (var i = _undo.Originals.Length - 1; i >= 0; i--)
            {
                var entry = _undo.Originals[i];
                if (entry.Value is null)
                {
                    target._chunks.Remove(entry.Key);
                    target._historyChunks = target._historyChunks!.Remove(entry.Key);
                }
                else
                {
                    target._chunks[entry.Key] = entry.Value;
                    target._historyChunks = target._historyChunks!.SetItem(entry.Key, entry.Value);
                }
            }
            // Chunks created during recording were appended to the order list, and a change is
            // only reverted at its exact result, so the added keys are the last AddedChunks
            // entries.
            var chunkStart = target._historyChunkOrder!.Count - _undo.AddedChunks;
            target._historyChunkOrder = target._historyChunkOrder.RemoveRange(
                chunkStart, _undo.AddedChunks);
            // The added contour caches are likewise the trailing entries of the cache list and the
            // history order. Their index and dirty entries are dropped first, so no key points at
            // a removed cache.
            var firstAddedContour = target._contourCaches.Count - _addedContours.Length;
            foreach (var addedContour in _addedContours)
            {
                target._contourCacheIndices.Remove(addedContour);
                target._dirtyContourChunks.Remove(addedContour);
            }
            target._contourCaches.RemoveRange(firstAddedContour, _addedContours.Length);
            target._historyContourOrder = target._historyContourOrder!.RemoveRange(
                firstAddedContour, _addedContours.Length);
            // Contour chunks touched by any changed chunk are rebuilt from the restored samples
            // before the next query.
            InvalidateContours(target);
            target._minimumEditRadius = _undo.MinimumRadius;
            target._maximumEditRadius = _undo.MaximumRadius;
            // The field matches the change's start state again, so it takes the start identity. A
            // new owner keeps the chunks shared with this change from being written in place.
            target._historyIdentity = _before; target._writeOwner = new();
            // The spatial index counts can only go up, so after removals the index is rebuilt from
            // the final chunk set.
            target.RebuildChunkIndex();
        }

        /// <summary>
        /// Replays this change onto a field whose identity is the change's start state and whose
        /// spacing matches, and throws otherwise. The recorded chunk objects are inserted as they
        /// are, shared with this change and with the field it was recorded on.
        /// </summary>
        internal void ApplyTo(SparseMaterialEdit2D target)
        {
            target.RequireNoChangeRecording();
            if (!ReferenceEquals(target._historyIdentity, _before) || target.SpacingMetres != _spacing)
                throw new InvalidOperationException("Material changes require their exact baseline.");
            if (_chunks.Length == 0)
                return;
            foreach (var entry in _chunks)
            {
                // Only keys the target does not have yet are appended to the order list; replaced
                // chunks keep their position.
                if (!target._chunks.ContainsKey(entry.Key))
                    target._historyChunkOrder = target._historyChunkOrder!.Add(entry.Key);
                target._chunks[entry.Key] = entry.Value;
                target._historyChunks = target._historyChunks!.SetItem(entry.Key, entry.Value);
            }
            // Added contour caches start empty. Each one lies next to a changed chunk, so
            // InvalidateContours below marks it for rebuilding.
            foreach (var key in _addedContours)
            {
                target._contourCacheIndices.Add(key, target._contourCaches.Count);
                target._contourCaches.Add(new(preallocate: false) { Key = key });
                target._historyContourOrder = target._historyContourOrder!.Add(key);
            }
            InvalidateContours(target);
            target._minimumEditRadius = _minimumRadius;
            target._maximumEditRadius = _maximumRadius;
            // The target now equals the recorded result, so it takes the end identity, and a new
            // owner makes its next write copy any shared chunk.
            target._historyIdentity = _after; target._writeOwner = new();
            target.RebuildChunkIndex();
        }

        /// <summary>
        /// Marks for rebuilding every existing contour chunk that can read a changed chunk's
        /// samples, and flags the flat arrays as stale.
        /// </summary>
        private void InvalidateContours(SparseMaterialEdit2D target)
        {
            foreach (var entry in _chunks)
            {
                Unpack(entry.Key, out var x, out var y);
                // A contour cell uses samples at its own corner and one step right and up, so the
                // samples of chunk (x,y) reach cells in chunks x−1..x and y−1..y. Example:
                // changing chunk (0,0) dirties (−1,−1), (0,−1), (−1,0) and (0,0) when they have
                // caches.
                for (var dy = -1; dy <= 0; dy++)
                    for (var dx = -1; dx <= 0; dx++)
                    {
                        var key = Pack(x + dx, y + dy);
                        if (target._contourCacheIndices.ContainsKey(key))
                            target._dirtyContourChunks.Add(key);
                    }
            }
            target._flatContoursDirty = true;
        }

        /// <summary>
        /// Undo data taken from a reversible recording: each key's first original chunk, the radial
        /// bounds from before, and how many keys were new.
        /// </summary>
        private sealed class UndoData
        {
            internal readonly KeyValuePair<long, Chunk>[] Originals;
            internal readonly double MinimumRadius;
            internal readonly double MaximumRadius;
            internal readonly int AddedChunks;
            internal readonly long ReservedBytes;

            internal UndoData(ChangeRecorder recorder)
            {
                Originals = new KeyValuePair<long, Chunk>[recorder.Originals!.Count];
                MinimumRadius = recorder.MinimumRadius;
                MaximumRadius = recorder.MaximumRadius;
                var index = 0;
                foreach (var entry in recorder.Originals)
                {
                    Originals[index++] = entry;
                    if (entry.Value is null)
                        AddedChunks++;
                }
                // Only replaced chunks carry sample arrays to keep, so added keys count metadata
                // only. Example: 3 originals, of which 1 was added, give 256 + 3×128 + 2×2048 =
                // 4736 bytes.
                ReservedBytes = ReservedHeaderBytes + Originals.Length * (long)ReservedChunkMetadataBytes +
                    (Originals.Length - AddedChunks) * (long)ChunkSamples * ChunkSamples * sizeof(ushort);
            }
        }
    }

    /// <summary>
    /// Each chunk stores 32×32 samples, so one chunk key covers 1024 samples and a square 32 times
    /// the spacing on a side.
    /// </summary>
    public const int ChunkSamples = 32;
    public const double DefaultSpacingMetres = 0.25;
    /// <summary>
    /// Limit on chunks. SetSample refuses to create more, Restore reads no more items than this,
    /// and checkpoints with more are rejected.
    /// </summary>
    public const int MaximumChunks = 4096;
    public const double MaximumCarveRadiusMetres = 32;
    public const double MaximumCarveLengthMetres = 64;
    /// <summary>
    /// At default spacing this is the maxDelta at which CarveCapsule lowers a fully covered sample
    /// by one encoded step, since it removes up to maxDelta / spacing of density.
    /// </summary>
    public const double CarveDepthQuantumMetres = DefaultSpacingMetres / 255;
    /// <summary>
    /// At default spacing this is the maxDelta at which CutCapsule lowers a sample by one encoded
    /// step, since it removes up to half of maxDelta / spacing of density per call.
    /// </summary>
    public const double CutDepthQuantumMetres = 0.5 / 255;
    /// <summary>
    /// Marks a sample without an override. It lies outside the 0–255 range of stored densities, so
    /// it cannot collide with one.
    /// </summary>
    private const ushort Unset = 256;
    /// <summary>
    /// Slot count of the per-thread direct-mapped cache of base densities used by DensityAtSample.
    /// </summary>
    private const int BaseCacheSize = 8192;
    private const double IntersectionTolerance = 1e-10;
    private const double CoordinateRoundoffMargin = 2e-15;
    /// <summary>
    /// CutCapsule reads samples this many spacings beyond the radius, so samples just outside the
    /// cut profile are looked at too and can be held solid.
    /// </summary>
    private const double CutHoldReachSamples = 1.5;
    /// <summary>
    /// Edited chunks are treated as reaching this many samples beyond their own square when
    /// deciding whether a point is near an edit.
    /// </summary>
    private const int InfluencePadSamples = 2;
    private static int _nextIdentity;
    /// <summary>
    /// Per-thread and shared by all fields on the thread. Entries carry the field identity and base
    /// version, so a slot only hits for the field and base state that filled it.
    /// </summary>
    [ThreadStatic]
    private static BaseCacheEntry[]? _baseCache;
    /// <summary>
    /// Per-thread scratch buffer for CutCapsule's plan, grown when a cut needs more samples and
    /// reused afterwards.
    /// </summary>
    [ThreadStatic]
    private static ushort[]? _cutPlan;

    /// <summary>
    /// Unique per instance within the process; it keys the shared base cache.
    /// </summary>
    private readonly int _identity = Interlocked.Increment(ref _nextIdentity);
    private readonly Dictionary<long, Chunk> _chunks = [];
    // Isolates the in-place working field from every captured snapshot.
    private object _writeOwner = new(), _historyIdentity = new();
    private readonly Func<Vec2D, double> _baseDensity;
    private MaterialBoundary2D[] _boundaries = [];
    private MaterialTriangle2D[] _cutTriangles = [];
    private readonly Dictionary<long, int> _contourCacheIndices = [];
    private readonly List<ContourCache> _contourCaches = [];
    private readonly HashSet<long> _dirtyContourChunks = [];
    private int _baseVersion;
    private ContourSample[] _contourSamples = [];
    private bool[] _contourSampleKnown = [];
    /// <summary>
    /// Immutable mirror of _chunks, null until the first SnapshotState creates it. From then on
    /// every write keeps it in step, so later snapshots can share it without copying.
    /// </summary>
    private ImmutableDictionary<long, Chunk>? _historyChunks;
    /// <summary>
    /// The order in which chunk keys and contour caches were added, kept alongside the mirror so
    /// RestoreInto can rebuild them in the same order.
    /// </summary>
    private ImmutableList<long>? _historyChunkOrder, _historyContourOrder;
    private bool _flatContoursDirty;
    /// <summary>
    /// Smallest and largest distance from the origin of any written sample; positive infinity and
    /// zero mean nothing has been written.
    /// </summary>
    private double _minimumEditRadius = double.PositiveInfinity;
    private double _maximumEditRadius;
    private ChangeRecorder? _changeRecorder;
    // Spatial membership index: edited chunk count per index cell.
    private readonly Dictionary<long, int> _indexCells = new();
    private const int IndexCellChunks = 4;

    /// <summary>
    /// Diagonal of a square 34 samples across (a chunk plus InfluencePadSamples) at the default
    /// spacing: √2 × 34 × 0.25 ≈ 12.02 metres.
    /// </summary>
    public static readonly double ChunkBoxReachMetres =
        System.Math.Sqrt(2.0) * (ChunkSamples + InfluencePadSamples) * DefaultSpacingMetres;

    /// <summary>
    /// Rejects a null base density and a spacing that is zero, negative, NaN or infinite.
    /// </summary>
    public SparseMaterialEdit2D(Func<Vec2D, double> baseDensity, double spacingMetres = DefaultSpacingMetres)
    {
        _baseDensity = baseDensity ?? throw new ArgumentNullException(nameof(baseDensity));
        if (!(spacingMetres > 0) || !double.IsFinite(spacingMetres))
            throw new ArgumentOutOfRangeException(nameof(spacingMetres));
        SpacingMetres = spacingMetres;
    }

    public double SpacingMetres { get; }
    public bool IsEmpty => _chunks.Count == 0;
    public int ChunkCount => _chunks.Count;

    /// <summary>
    /// Starts recording and fails if a recording is already running. Capturing a snapshot first
    /// sets up the history mirrors and renews the write owner. Every chunk written afterwards is
    /// therefore created or copied and passes through RecordChangedChunk.
    /// </summary>
    internal void BeginChanges(bool reversible = false)
    {
        RequireNoChangeRecording();
        CaptureState();
        _changeRecorder = new(this, reversible);
    }

    /// <summary>
    /// Ends the recording and returns what it collected; fails if none is running.
    /// </summary>
    internal ChangeSet CaptureChanges() => new(this);

    /// <summary>
    /// Stops recording without undoing any writes made since BeginChanges.
    /// </summary>
    internal void CancelChanges() => _changeRecorder = null;

    internal void ApplyChanges(ChangeSet changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        changes.ApplyTo(this);
    }

    internal void RevertChanges(ChangeSet changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        changes.RevertFrom(this);
    }

    internal void RequireNoChangeRecording()
    {
        if (_changeRecorder != null)
            throw new InvalidOperationException(
                "Finish or cancel material change recording before replacing edits.");
    }

    /// <summary>
    /// Called when a write creates or copies a chunk. The field's identity becomes the current
    /// write owner, so it no longer matches any earlier capture. While recording, the chunk is
    /// stored as the latest value for its key.
    /// </summary>
    private void RecordChangedChunk(long key, Chunk chunk, Chunk? original)
    {
        _historyIdentity = _writeOwner;
        if (_changeRecorder != null)
        {
            _changeRecorder.Chunks[key] = chunk;
            // TryAdd keeps the first original seen for a key, the chunk from before recording; a
            // null original marks a key that the recording created.
            _changeRecorder.Originals?.TryAdd(key, original!);
        }
    }

    /// <summary>
    /// Describes the field as plain data: the spacing, the radial bounds, each chunk's set samples
    /// in dictionary order and each contour chunk's coordinates in cache order. Fails while
    /// recording.
    /// </summary>
    internal MaterialFieldCheckpoint CaptureCheckpoint()
    {
        RequireNoChangeRecording();
        var contours = new (int, int)[_contourCaches.Count];
        for (var i = 0; i < contours.Length; i++)
        {
            Unpack(_contourCaches[i].Key, out var chunkX, out var chunkY);
            contours[i] = (chunkX, chunkY);
        }
        return new()
        {
            SpacingMetres = SpacingMetres,
            MinimumRadius = _minimumEditRadius,
            MaximumRadius = _maximumEditRadius,
            Chunks = Array.AsReadOnly(SnapshotChunks(sort: false)),
            ContourChunks = Array.AsReadOnly(contours),
        };
    }

    /// <summary>
    /// Builds a new field from checkpoint data and throws ArgumentException on anything
    /// inconsistent. That covers too many chunks or contours, bad radial bounds, duplicate chunks,
    /// contours or samples, out-of-range coordinates or indices, samples outside the stated radial
    /// bounds, and a sample whose neighbouring contour chunks are not listed.
    /// </summary>
    internal static SparseMaterialEdit2D RestoreCheckpoint(MaterialFieldCheckpoint state,
        Func<Vec2D, double> baseDensity)
    {
        // A minimum of positive infinity is allowed, as in a field with no written samples; a
        // finite minimum must not exceed the maximum.
        if (state.Chunks.Count > MaximumChunks || state.ContourChunks.Count > 16384 ||
            double.IsNaN(state.MinimumRadius) || state.MinimumRadius < 0 ||
            !double.IsFinite(state.MaximumRadius) || state.MaximumRadius < 0 ||
            (double.IsFinite(state.MinimumRadius) && state.MinimumRadius > state.MaximumRadius))
            throw new ArgumentException("Invalid material checkpoint bounds.");
        var field = new SparseMaterialEdit2D(baseDensity, state.SpacingMetres)
        {
            _minimumEditRadius = state.MinimumRadius,
            _maximumEditRadius = state.MaximumRadius,
            _flatContoursDirty = true,
        };
        foreach (var (chunkX, chunkY) in state.ContourChunks)
        {
            RequireCheckpointCoordinate(chunkX, chunkY);
            var key = Pack(chunkX, chunkY);
            // Contour caches come back empty and dirty, so their geometry is rebuilt from the
            // restored samples on first use.
            if (!field._contourCacheIndices.TryAdd(key, field._contourCaches.Count))
                throw new ArgumentException("Duplicate material checkpoint contour.");
            field._contourCaches.Add(new(preallocate: false) { Key = key });
            field._dirtyContourChunks.Add(key);
        }
        foreach (var item in state.Chunks)
        {
            RequireCheckpointCoordinate(item.X, item.Y);
            if (item.SampleIndices.Length != item.Densities.Length ||
                item.SampleIndices.Length > ChunkSamples * ChunkSamples)
                throw new ArgumentException("Invalid material checkpoint samples.");
            // The chunk belongs to the new field's write owner, so later writes change it in
            // place.
            var chunk = new Chunk(field._writeOwner);
            if (!field._chunks.TryAdd(Pack(item.X, item.Y), chunk))
                throw new ArgumentException("Duplicate material checkpoint chunk.");
            for (var i = 0; i < item.SampleIndices.Length; i++)
            {
                var sample = item.SampleIndices[i];
                // An index of 1024 or more lies off the chunk, and a slot that is already set
                // means the index was listed twice. Stored bytes never equal Unset, so the
                // duplicate test is exact.
                if (sample >= chunk.Values.Length || chunk.Values[sample] != Unset)
                    throw new ArgumentException("Invalid or duplicate material checkpoint sample.");
                chunk.Values[sample] = item.Densities[i];
                // Index i maps to local column i % 32 and row i / 32. Example: index 70 in chunk
                // (1,0) is sample (38, 2).
                var sampleX = item.X * ChunkSamples + sample % ChunkSamples;
                var sampleY = item.Y * ChunkSamples + sample / ChunkSamples;
                var px = sampleX * field.SpacingMetres;
                var py = sampleY * field.SpacingMetres;
                var radius = Math.Sqrt(px * px + py * py);
                // Every sample must lie within the stated radial bounds measured from the origin,
                // as UpdateRadialBounds would have kept them.
                if (!double.IsFinite(radius) || radius < state.MinimumRadius || radius > state.MaximumRadius)
                    throw new ArgumentException("Material checkpoint bounds exclude a sample.");
                // The four cells that share this sample as a corner must each have a listed
                // contour chunk, matching what MarkContourCellsDirty creates for a write.
                for (var dx = -1; dx <= 0; dx++)
                    for (var dy = -1; dy <= 0; dy++)
                    {
                        GetCoordinates(sampleX + dx, sampleY + dy, out var contourX, out var contourY, out _, out _);
                        if (!field._contourCacheIndices.ContainsKey(Pack(contourX, contourY)))
                            throw new ArgumentException("Material checkpoint omits an affected contour.");
                    }
            }
        }
        field.RebuildChunkIndex();
        return field;
    }

    /// <summary>
    /// Keeps a chunk's whole sample range, plus one sample on each side, inside int. Example: x =
    /// 67108862 gives (x+1)×32 = 2147483616 and passes, while x = 67108863 reaches 2^31 and throws.
    /// </summary>
    private static void RequireCheckpointCoordinate(int x, int y)
    {
        if (x * (long)ChunkSamples <= int.MinValue || (x + 1L) * ChunkSamples >= int.MaxValue ||
            y * (long)ChunkSamples <= int.MinValue || (y + 1L) * ChunkSamples >= int.MaxValue)
            throw new ArgumentException("Material checkpoint coordinate exceeds the sample grid.");
    }

    /// <summary>
    /// Every chunk's boundary segments concatenated in cache order, rebuilt when stale. The span
    /// aliases an internal array that a later rebuild may overwrite or replace.
    /// </summary>
    public ReadOnlySpan<MaterialBoundary2D> Boundaries
    {
        get
        {
            EnsureFlatContours();
            return _boundaries;
        }
    }

    public ReadOnlySpan<MaterialTriangle2D> CutTriangles
    {
        get
        {
            EnsureFlatContours();
            return _cutTriangles;
        }
    }

    public int ContourChunkCount
    {
        get
        {
            EnsureContourChunks();
            return _contourCaches.Count;
        }
    }

    /// <summary>
    /// Boundary segments of one contour chunk, for an index in [0, ContourChunkCount). The span
    /// covers the list's storage and is only valid until that chunk is rebuilt.
    /// </summary>
    public ReadOnlySpan<MaterialBoundary2D> BoundaryChunkAt(int index)
    {
        EnsureContourChunks();
        return CollectionsMarshal.AsSpan(_contourCaches[index].Boundaries);
    }

    public ReadOnlySpan<MaterialTriangle2D> CutTriangleChunkAt(int index)
    {
        EnsureContourChunks();
        return CollectionsMarshal.AsSpan(_contourCaches[index].CutTriangles);
    }

    /// <summary>
    /// World-space square of one contour chunk: 32 samples times the spacing per side, starting at
    /// the chunk coordinate times that size.
    /// </summary>
    public void ContourChunkBoundsAt(int index, out double minX, out double minY, out double maxX, out double maxY)
    {
        EnsureContourChunks();
        Unpack(_contourCaches[index].Key, out var chunkX, out var chunkY);
        minX = chunkX * ChunkSamples * SpacingMetres;
        minY = chunkY * ChunkSamples * SpacingMetres;
        maxX = (chunkX + 1) * ChunkSamples * SpacingMetres;
        maxY = (chunkY + 1) * ChunkSamples * SpacingMetres;
    }
    /// <summary>
    /// False when no sample has been written, in which case minimum stays at positive infinity.
    /// </summary>
    public bool TryRadialBounds(out double minimum, out double maximum)
    {
        minimum = _minimumEditRadius; maximum = _maximumEditRadius;
        return double.IsFinite(minimum);
    }
    /// <summary>
    /// Casts a ray from the origin along direction and returns the largest crossing parameter with
    /// a boundary whose normal faces along the ray. The parameter is limited to [0,
    /// min(referenceRadius, maximumRadius)], with a small slack at segment ends. It equals distance
    /// only for a unit direction.
    /// </summary>
    public bool TryOutwardSupportRadius(Vec2D direction, double referenceRadius, double maximumRadius, out double supportRadius)
    {
        EnsureContourChunks(); supportRadius = double.NegativeInfinity; var found = false;
        for (var chunk = 0; chunk < _contourCaches.Count; chunk++)
            foreach (var boundary in _contourCaches[chunk].Boundaries)
            {
                if (boundary.Normal.Dot(direction) <= 1e-6) continue;
                var edge = boundary.B - boundary.A; var denominator = direction.Cross(edge);
                if (Math.Abs(denominator) < 1e-12) continue;
                // Solves radius·direction = A + along·edge with cross products. Crossing with edge
                // gives radius = A×edge / (direction×edge), and crossing with direction gives
                // along = A×direction / (direction×edge); parallel edges were skipped above.
                var radius = boundary.A.Cross(edge) / denominator;
                if (radius < 0 || radius > referenceRadius || radius > maximumRadius || radius <= supportRadius) continue;
                var along = boundary.A.Cross(direction) / denominator;
                if (along < -1e-9 || along > 1 + 1e-9) continue;
                supportRadius = radius; found = true;
            }
        return found;
    }

    /// <summary>
    /// Bilinear interpolation of the four surrounding samples, each an override or the clamped
    /// base. Example at spacing 0.25 and point (0.3, 0.1): the grid position is (1.2, 0.4), so
    /// samples (1,0), (2,0), (1,1) and (2,1) are mixed with tx = 0.2 and ty = 0.4.
    /// </summary>
    public double DensityAt(Vec2D point)
    {
        var x = point.X / SpacingMetres;
        var y = point.Y / SpacingMetres;
        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var tx = x - x0;
        var ty = y - y0;
        var s00 = DensityAtSample(x0, y0);
        var s10 = DensityAtSample(x0 + 1, y0);
        var s01 = DensityAtSample(x0, y0 + 1);
        var s11 = DensityAtSample(x0 + 1, y0 + 1);
        var a = s00 + (s10 - s00) * tx;
        var b = s01 + (s11 - s01) * tx;
        return a + (b - a) * ty;
    }

    /// <summary>
    /// A disc is a capsule with both ends at the centre.
    /// </summary>
    public double CarveDisc(Vec2D centre, double radius, double maxDelta) =>
        CarveCapsule(centre, centre, radius, maxDelta);

    /// <summary>
    /// Lowers each sample near the segment by up to maxDelta / spacing of density, scaled by how
    /// much of the sample lies inside the capsule. Returns the largest depth removed at one sample
    /// in metres. Returns 0 for rejected input or when nothing changed; samples that would need a
    /// new chunk past MaximumChunks are skipped.
    /// </summary>
    public double CarveCapsule(Vec2D start, Vec2D end, double radius, double maxDelta)
    {
        // Require finite tool dimensions, then bound only the grid work implied by their reach.
        if (!(radius > 0) || radius > MaximumCarveRadiusMetres || !(maxDelta > 0) ||
            !double.IsFinite(start.X) || !double.IsFinite(start.Y) ||
            !double.IsFinite(end.X) || !double.IsFinite(end.Y) ||
            (end - start).Length > MaximumCarveLengthMetres) return 0;
        var spacing = SpacingMetres;
        // One spacing beyond the radius covers every sample whose coverage can be above zero,
        // since coverage ends at radius + spacing / 2.
        var reach = radius + spacing;
        var minimumX = (int)Math.Floor((Math.Min(start.X, end.X) - reach) / spacing);
        var maximumX = (int)Math.Ceiling((Math.Max(start.X, end.X) + reach) / spacing);
        var minimumY = (int)Math.Floor((Math.Min(start.Y, end.Y) - reach) / spacing);
        var maximumY = (int)Math.Ceiling((Math.Max(start.Y, end.Y) + reach) / spacing);
        // maxStep / 255 is the density drop at full coverage. Example: maxDelta 0.05 at spacing
        // 0.25 gives a drop of 0.2, which is 51 encoded steps, or 51/255 × 0.25 = 0.05 m removed.
        var maxStep = maxDelta / spacing * 255;
        double deepest = 0;
        for (var y = minimumY; y <= maximumY; y++)
        {
            var sy = y * spacing;
            for (var x = minimumX; x <= maximumX; x++)
            {
                var sx = x * spacing;
                var distance = Math.Sqrt(DistanceToSegmentSquared(new Vec2D(sx, sy), start, end));
                // Coverage runs from 1 at radius − spacing/2 to 0 at radius + spacing/2. Example:
                // radius 1, spacing 0.25 and distance 1 give (1.125 − 1) / 0.25 = 0.5.
                var coverage = Math.Clamp((radius + spacing * 0.5 - distance) / spacing, 0.0, 1.0);
                if (coverage <= 0) continue;
                var oldDensity = DensityAtSample(x, y);
                if (oldDensity <= 0) continue;
                var targetDensity = Math.Max(0, oldDensity - maxStep / 255 * coverage);
                var encodedTarget = (ushort)Math.Clamp((int)Math.Round(targetDensity * 255), 0, 255);
                var oldEncoded = (ushort)Math.Clamp((int)Math.Round(oldDensity * 255), 0, 255);
                // Skipped when rounding leaves the stored value unchanged or SetSample refuses a
                // new chunk, so only samples actually written count toward the result.
                if (encodedTarget >= oldEncoded || !SetSample(x, y, encodedTarget)) continue;
                // Depth in metres is the encoded drop times one step, spacing / 255.
                var removed = (oldEncoded - encodedTarget) / 255.0 * spacing;
                if (removed > deepest) deepest = removed;
            }
        }
        return deepest;
    }

    /// <summary>
    /// Cuts toward a profile that is half-solid at the radius, lowering each sample by at most half
    /// of maxDelta / spacing of density, and returns the largest depth removed at one sample in
    /// metres, or 0. Planning reads the field before any write, then beforeWrite runs once, then
    /// the planned samples are written. A sample that is solid with all four side neighbours solid
    /// is never lowered, so the cut only advances from existing surfaces.
    /// </summary>
    public double CutCapsule(Vec2D start, Vec2D end, double radius, double maxDelta,
        Action? beforeWrite = null)
    {
        if (!(radius > 0) || radius > MaximumCarveRadiusMetres || !(maxDelta > 0) ||
            !double.IsFinite(start.X) || !double.IsFinite(start.Y) ||
            !double.IsFinite(end.X) || !double.IsFinite(end.Y) ||
            (end - start).Length > MaximumCarveLengthMetres) return 0;
        var spacing = SpacingMetres;
        // Reading 1.5 spacings past the radius reaches samples beside the cut profile, so they can
        // be held solid.
        var read = radius + spacing * CutHoldReachSamples;
        var minimumX = (int)Math.Floor((Math.Min(start.X, end.X) - read) / spacing);
        var maximumX = (int)Math.Ceiling((Math.Max(start.X, end.X) + read) / spacing);
        var minimumY = (int)Math.Floor((Math.Min(start.Y, end.Y) - read) / spacing);
        var maximumY = (int)Math.Ceiling((Math.Max(start.Y, end.Y) + read) / spacing);
        var width = maximumX - minimumX + 1;
        var planLength = width * (maximumY - minimumY + 1);
        var plan = _cutPlan;
        // Every visited slot is reset to Unset below, so values left from an earlier, larger cut
        // are never read.
        if (plan is null || plan.Length < planLength) _cutPlan = plan = new ushort[planLength];
        var maxStep = maxDelta / spacing * .5;
        var changed = false;
        for (var y = minimumY; y <= maximumY; y++)
        {
            var sy = y * spacing;
            for (var x = minimumX; x <= maximumX; x++)
            {
                var index = (y - minimumY) * width + (x - minimumX);
                plan[index] = Unset;
                var distance = Math.Sqrt(DistanceToSegmentSquared(new Vec2D(x * spacing, sy), start, end));
                if (distance > read) continue;
                var oldDensity = DensityAtSample(x, y);
                var oldEncoded = EncodeDensity(oldDensity);
                // Interior samples are left alone. One that is not yet fully solid and has all
                // eight neighbours solid is planned for 255, a hold that is written only after the
                // cut has removed something.
                if (oldDensity >= .5 && DensityAtSample(x - 1, y) >= .5 && DensityAtSample(x + 1, y) >= .5 &&
                    DensityAtSample(x, y - 1) >= .5 && DensityAtSample(x, y + 1) >= .5)
                {
                    if (oldEncoded < 255 &&
                        DensityAtSample(x - 1, y - 1) >= .5 && DensityAtSample(x + 1, y - 1) >= .5 &&
                        DensityAtSample(x - 1, y + 1) >= .5 && DensityAtSample(x + 1, y + 1) >= .5)
                        plan[index] = 255;
                    continue;
                }
                // Samples already at or below the profile are not raised; the others drop toward
                // it by at most maxStep.
                var profile = CutProfileDensity(distance, radius);
                if (oldDensity <= profile) continue;
                var density = Math.Max(profile, oldDensity - maxStep);
                var encoded = EncodeDensity(density);
                if (encoded >= oldEncoded) continue;
                plan[index] = encoded; changed = true;
            }
        }
        // When nothing is planned to drop, beforeWrite is not called and no hold is written.
        if (!changed) return 0;
        beforeWrite?.Invoke();
        double deepest = 0;
        for (var y = minimumY; y <= maximumY; y++)
            for (var x = minimumX; x <= maximumX; x++)
            {
                var encoded = plan[(y - minimumY) * width + (x - minimumX)];
                if (encoded == Unset || encoded == 255) continue;
                var oldEncoded = EncodeDensity(DensityAtSample(x, y));
                if (SetSample(x, y, encoded))
                {
                    var removed = (oldEncoded - encoded) / 255.0 * spacing;
                    if (removed > deepest) deepest = removed;
                }
            }
        // When no planned write succeeded, for instance because each one needed a new chunk past
        // the limit, the holds are skipped too.
        if (deepest <= 0) return 0;
        for (var y = minimumY; y <= maximumY; y++)
            for (var x = minimumX; x <= maximumX; x++)
                if (plan[(y - minimumY) * width + (x - minimumX)] == 255)
                    SetSample(x, y, 255);
        return deepest;
    }

    /// <summary>
    /// Gives 0.5 at the radius, 0 from half a spacing inside it and 1 from half a spacing outside.
    /// Example: radius 1, spacing 0.25 and distance 1.1 give 0.5 + 0.4 = 0.9.
    /// </summary>
    private double CutProfileDensity(double distance, double radius) =>
        Math.Clamp(0.5 + (distance - radius) / SpacingMetres, 0, 1);

    private static ushort EncodeDensity(double density) =>
        (ushort)Math.Clamp((int)Math.Round(density * 255), 0, 255);

    /// <summary>
    /// A segment shorter than 1e-12 is treated as the point start; otherwise the projection is
    /// clamped to the segment's ends.
    /// </summary>
    private static double DistanceToSegmentSquared(Vec2D point, Vec2D start, Vec2D end)
    {
        var segment = end - start;
        var lengthSquared = segment.LengthSquared;
        if (lengthSquared < 1e-24) return (point - start).LengthSquared;
        var u = Math.Clamp((point - start).Dot(segment) / lengthSquared, 0, 1);
        return (point - (start + segment * u)).LengthSquared;
    }

    public bool ReplacesBaseAt(Vec2D point) => OwnsCellAt(point);

    /// <summary>
    /// True when any corner sample of the grid cell that contains the point has an override.
    /// </summary>
    public bool OwnsCellAt(Vec2D point) =>
        CellHasOverride((int)Math.Floor(point.X / SpacingMetres),
            (int)Math.Floor(point.Y / SpacingMetres));

    /// <summary>
    /// Finds the closest boundary point strictly within maxDistance of point, skipping points that
    /// exclude rejects. Returns false when there are no edits or maxDistance is negative.
    /// </summary>
    public bool TryNearest(Vec2D point, double maxDistance, out TerrainContact contact,
        Func<Vec2D, bool>? exclude = null)
    {
        contact = default;
        if (_chunks.Count == 0 || maxDistance < 0) return false;
        EnsureContourChunks();

        // Working squared bound: a candidate must be strictly closer, so the first found of
        // equally near points wins.
        var best = maxDistance * maxDistance;
        var found = false;
        // The finite window is only used when its cell coordinates fit well inside int. Otherwise,
        // or when UseSparseChunkGrid declines, every contour cache is searched.
        if (double.IsFinite(maxDistance) && maxDistance / SpacingMetres < int.MaxValue / 4.0)
        {
            var minCellX = (int)Math.Floor((point.X - maxDistance) / SpacingMetres) - 1;
            var maxCellX = (int)Math.Ceiling((point.X + maxDistance) / SpacingMetres) + 1;
            var minCellY = (int)Math.Floor((point.Y - maxDistance) / SpacingMetres) - 1;
            var maxCellY = (int)Math.Ceiling((point.Y + maxDistance) / SpacingMetres) + 1;
            if (UseSparseChunkGrid(minCellX, minCellY, maxCellX, maxCellY,
                out var minimumChunkX, out var minimumChunkY,
                out var maximumChunkX, out var maximumChunkY))
            {
                for (var chunkY = minimumChunkY; chunkY <= maximumChunkY; chunkY++)
                    for (var chunkX = minimumChunkX; chunkX <= maximumChunkX; chunkX++)
                        if (_contourCacheIndices.TryGetValue(Pack(chunkX, chunkY), out var index))
                            SearchNearestCached(point, chunkX, chunkY, _contourCaches[index],
                                ref best, ref found, ref contact, exclude);
                return found;
            }
        }

        foreach (var pair in _contourCacheIndices)
        {
            Unpack(pair.Key, out var chunkX, out var chunkY);
            SearchNearestCached(point, chunkX, chunkY, _contourCaches[pair.Value],
                ref best, ref found, ref contact, exclude);
        }
        return found;
    }

    /// <summary>
    /// Finds the earliest boundary crossing along a→b as a fraction in [0,1], skipping hit points
    /// that exclude rejects. When nothing is hit, fraction stays 1 and the result is false.
    /// </summary>
    public bool Sweep(Vec2D a, Vec2D b, out double fraction, out TerrainContact contact,
        Func<Vec2D, bool>? exclude = null)
    {
        fraction = 1;
        contact = default;
        if (_chunks.Count == 0) return false;
        EnsureContourChunks();

        var found = false;
        // Only cells overlapping the motion can intersect it.
        var minCellX = (int)Math.Floor(Math.Min(a.X, b.X) / SpacingMetres) - 1;
        var maxCellX = (int)Math.Ceiling(Math.Max(a.X, b.X) / SpacingMetres) + 1;
        var minCellY = (int)Math.Floor(Math.Min(a.Y, b.Y) / SpacingMetres) - 1;
        var maxCellY = (int)Math.Ceiling(Math.Max(a.Y, b.Y) / SpacingMetres) + 1;
        if (UseSparseChunkGrid(minCellX, minCellY, maxCellX, maxCellY,
            out var minimumChunkX, out var minimumChunkY,
            out var maximumChunkX, out var maximumChunkY))
        {
            for (var chunkY = minimumChunkY; chunkY <= maximumChunkY; chunkY++)
                for (var chunkX = minimumChunkX; chunkX <= maximumChunkX; chunkX++)
                    if (_contourCacheIndices.TryGetValue(Pack(chunkX, chunkY), out var index))
                        SweepCached(a, b, chunkX, chunkY, _contourCaches[index],
                            ref fraction, ref found, ref contact, exclude);
            return found;
        }

        foreach (var pair in _contourCacheIndices)
        {
            Unpack(pair.Key, out var chunkX, out var chunkY);
            SweepCached(a, b, chunkX, chunkY, _contourCaches[pair.Value],
                ref fraction, ref found, ref contact, exclude);
        }
        return found;
    }

    /// <summary>
    /// Skips the chunk when its square is no closer than the current best, then keeps the closest
    /// point on any closer segment.
    /// </summary>
    private void SearchNearestCached(Vec2D point, int chunkX, int chunkY, ContourCache cache,
        ref double best, ref bool found, ref TerrainContact contact, Func<Vec2D, bool>? exclude)
    {
        var boundaries = cache.Boundaries;
        if (boundaries.Count == 0) return;
        // 32 × spacing, the side of one chunk in metres.
        var chunkSize = MaximumCarveRadiusMetres * SpacingMetres;
        if (DistanceToBoxSquared(point,
                chunkX * chunkSize, chunkY * chunkSize,
                (chunkX + 1) * chunkSize, (chunkY + 1) * chunkSize) >= best)
            return;

        for (var index = 0; index < boundaries.Count; index++)
        {
            var boundary = boundaries[index];
            var closest = ClosestPoint(point, boundary.A, boundary.B);
            var distanceSquared = (point - closest).LengthSquared;
            if (distanceSquared >= best) continue;
            if (exclude?.Invoke(closest) == true) continue;
            best = distanceSquared;
            found = true;
            contact = new(closest, boundary.Normal, boundary.Kind, -2);
        }
    }

    /// <summary>
    /// Tests one chunk's boundaries against the motion and keeps the earliest hit. The chunk box is
    /// widened by small margins and clipped only up to the current best fraction, so chunks entered
    /// after the best hit are skipped.
    /// </summary>
    private void SweepCached(Vec2D a, Vec2D b, int chunkX, int chunkY, ContourCache cache,
        ref double fraction, ref bool found, ref TerrainContact contact, Func<Vec2D, bool>? exclude)
    {
        var boundaries = cache.Boundaries;
        if (boundaries.Count == 0) return;
        // The margins scale with the motion length, the spacing and the coordinate magnitude. They
        // widen the box by the slack SegmentsIntersect allows and by floating-point roundoff, so a
        // hit accepted at a chunk edge is not culled.
        var horizontalMargin = Math.Abs(b.X - a.X) * IntersectionTolerance +
            SpacingMetres * (IntersectionTolerance * 2) +
            Math.Max(Math.Abs(a.X), Math.Abs(b.X)) * CoordinateRoundoffMargin;
        var verticalMargin = Math.Abs(b.Y - a.Y) * IntersectionTolerance +
            SpacingMetres * (IntersectionTolerance * 2) +
            Math.Max(Math.Abs(a.Y), Math.Abs(b.Y)) * CoordinateRoundoffMargin;
        var chunkSize = MaximumCarveRadiusMetres * SpacingMetres;
        if (!SegmentIntersectsBox(a, b,
                chunkX * chunkSize - horizontalMargin,
                chunkY * chunkSize - verticalMargin,
                (chunkX + 1) * chunkSize + horizontalMargin,
                (chunkY + 1) * chunkSize + verticalMargin, fraction)) return;
        for (var index = 0; index < boundaries.Count; index++)
        {
            var boundary = boundaries[index];
            if (!SegmentsIntersect(a, b, boundary.A, boundary.B, out var boundaryFraction, out var hitPoint)) continue;
            if (boundaryFraction >= fraction) continue;
            if (exclude?.Invoke(hitPoint) == true) continue;
            fraction = boundaryFraction;
            found = true;
            contact = new(hitPoint, boundary.Normal, boundary.Kind, -2);
        }
    }

    /// <summary>
    /// Converts a padded cell window to chunk coordinates and says whether walking it chunk by
    /// chunk stays within a budget of four window chunks per edited chunk, with a minimum of 16.
    /// Example: with 3 edited chunks the budget is 16, so a 4×4 window is walked, while a 5×4
    /// window falls back to scanning every contour cache.
    /// </summary>
    private bool UseSparseChunkGrid(
        int minCellX, int minCellY, int maxCellX, int maxCellY,
        out int minimumChunkX, out int minimumChunkY,
        out int maximumChunkX, out int maximumChunkY)
    {
        minimumChunkX = FloorDiv(minCellX, ChunkSamples);
        minimumChunkY = FloorDiv(minCellY, ChunkSamples);
        maximumChunkX = FloorDiv(maxCellX, ChunkSamples);
        maximumChunkY = FloorDiv(maxCellY, ChunkSamples);

        var spanX = (long)maximumChunkX - minimumChunkX + 1;
        var spanY = (long)maximumChunkY - minimumChunkY + 1;
        if (spanX <= 0 || spanY <= 0)
            return false;

        var allocationBudget = Math.Max(16, _chunks.Count * 4L);
        return spanX <= allocationBudget && spanY <= allocationBudget &&
            spanX * spanY <= allocationBudget;
    }

    public MaterialEditChunk2D[] Snapshot() => SnapshotChunks(sort: true);

    /// <summary>
    /// Lists each chunk's set samples as ascending indices with their density bytes; with sort set,
    /// chunks are ordered by X, then Y.
    /// </summary>
    private MaterialEditChunk2D[] SnapshotChunks(bool sort)
    {
        var output = new MaterialEditChunk2D[_chunks.Count];
        var index = 0;
        foreach (var pair in _chunks)
        {
            Unpack(pair.Key, out var x, out var y);
            var count = 0;
            for (var i = 0; i < pair.Value.Values.Length; i++)
                if (pair.Value.Values[i] != Unset) count++;
            var samples = new ushort[count];
            var densities = new byte[count];
            var j = 0;
            for (var i = 0; i < pair.Value.Values.Length; i++)
            {
                var value = pair.Value.Values[i];
                if (value == Unset) continue;
                samples[j] = (ushort)i;
                densities[j] = (byte)value;
                j++;
            }
            output[index++] = new() { X = x, Y = y, SampleIndices = samples, Densities = densities };
        }
        if (sort)
            Array.Sort(output, static (a, b) =>
            {
                var comparison = a.X.CompareTo(b.X);
                return comparison == 0 ? a.Y.CompareTo(b.Y) : comparison;
            });
        return output;
    }

    /// <summary>
    /// Replaces all edits with the given chunks, dropping bad input instead of throwing. Only the
    /// first MaximumChunks items are read, items with mismatched array lengths are skipped,
    /// out-of-range indices are dropped, and a repeated chunk coordinate replaces the earlier one.
    /// Radial bounds and contour caches are rebuilt from the restored samples, and the history
    /// mirrors are dropped until the next snapshot. Fails while recording.
    /// </summary>
    public void Restore(IReadOnlyList<MaterialEditChunk2D> chunks)
    {
        RequireNoChangeRecording();
        _chunks.Clear();
        _historyChunks = null;
        _historyChunkOrder = null;
        _historyContourOrder = null;
        _writeOwner = new();
        // The restored contents match no captured state, so the identity becomes the new write
        // owner.
        _historyIdentity = _writeOwner;
        _contourCacheIndices.Clear();
        _contourCaches.Clear();
        _dirtyContourChunks.Clear();
        _minimumEditRadius = double.PositiveInfinity;
        _maximumEditRadius = 0;
        var count = Math.Min(chunks.Count, MaximumChunks);
        for (var i = 0; i < count; i++)
        {
            var item = chunks[i];
            if (item.SampleIndices.Length != item.Densities.Length) continue;
            var chunk = new Chunk(_writeOwner);
            for (var j = 0; j < item.SampleIndices.Length; j++)
            {
                var sample = item.SampleIndices[j];
                if (sample >= chunk.Values.Length) continue;
                chunk.Values[sample] = item.Densities[j];
                var localX = sample % ChunkSamples;
                var localY = sample / ChunkSamples;
                UpdateRadialBounds(item.X * ChunkSamples + localX, item.Y * ChunkSamples + localY);
                MarkContourCellsDirty(item.X * ChunkSamples + localX, item.Y * ChunkSamples + localY);
            }
            _chunks[Pack(item.X, item.Y)] = chunk;
        }
        _flatContoursDirty = true;
        RebuildChunkIndex();
    }

    /// <summary>
    /// Passes the cell's corner densities to MaterialContour2D in the order (x,y), (x+1,y),
    /// (x+1,y+1), (x,y+1).
    /// </summary>
    private int BuildCell(int x, int y, Span<MaterialBoundary2D> output) =>
        MaterialContour2D.BuildCell(output, x * SpacingMetres, y * SpacingMetres, SpacingMetres,
            DensityAtSample(x, y), DensityAtSample(x + 1, y),
            DensityAtSample(x + 1, y + 1), DensityAtSample(x, y + 1),
            MaterialBoundaryKind.Excavated);

    /// <summary>
    /// Returns an override as value / 255, and otherwise the base density clamped to [0,1],
    /// memoised in the per-thread cache. A slot hits only when identity, base version and
    /// coordinates all match; a miss overwrites the slot.
    /// </summary>
    private double DensityAtSample(int x, int y)
    {
        if (TryGetOverride(x, y, out var value))
            return value / 255.0;
        var cache = _baseCache ??= new BaseCacheEntry[BaseCacheSize];
        // Unchecked multiplication by large constants mixes x, y and the field identity; the
        // unsigned remainder keeps the slot in [0, 8192) for negative coordinates too.
        var index = (int)((uint)(x * 73856093 ^ y * 19349663 ^ _identity * 83492791) %
            (uint)BaseCacheSize);
        ref var entry = ref cache[index];
        if (entry.Identity == _identity && entry.Version == _baseVersion &&
            entry.X == x && entry.Y == y)
            return entry.Density;
        var density = Math.Clamp(_baseDensity(new(x * SpacingMetres, y * SpacingMetres)), 0, 1);
        entry = new()
        {
            Identity = _identity,
            Version = _baseVersion,
            X = x,
            Y = y,
            Density = density
        };
        return density;
    }

    /// <summary>
    /// Writes one encoded sample, creating its chunk first when needed. Returns false only when a
    /// new chunk would exceed MaximumChunks.
    /// </summary>
    private bool SetSample(int x, int y, ushort value)
    {
        GetCoordinates(x, y, out var chunkX, out var chunkY, out var localX, out var localY);
        var key = Pack(chunkX, chunkY);
        if (!_chunks.TryGetValue(key, out var chunk))
        {
            if (_chunks.Count >= MaximumChunks)
                return false;
            chunk = new(_writeOwner);
            _chunks.Add(key, chunk);
            IndexAddedChunk(key);
            _historyChunks = _historyChunks?.Add(key, chunk);
            _historyChunkOrder = _historyChunkOrder?.Add(key);
            RecordChangedChunk(key, chunk, null);
        }
        else if (!ReferenceEquals(chunk.Owner, _writeOwner))
        {
            // A chunk owned by another write owner is shared with a capture, so it is cloned, and
            // the clone replaces it in both the live dictionary and the history mirror.
            var original = chunk;
            chunk = new(_writeOwner, (ushort[])chunk.Values.Clone());
            _chunks[key] = chunk;
            _historyChunks = _historyChunks!.SetItem(key, chunk);
            RecordChangedChunk(key, chunk, original);
        }
        var index = localY * ChunkSamples + localX;
        chunk.Values[index] = value;
        // Radial bounds only widen here, and the contour chunks for the four cells that use this
        // sample are marked dirty.
        UpdateRadialBounds(x, y);
        MarkContourCellsDirty(x, y);
        return true;
    }

    /// <summary>
    /// Sample (x,y) is a corner of cells (x−1,y−1), (x,y−1), (x−1,y) and (x,y).
    /// </summary>
    private void MarkContourCellsDirty(int sampleX, int sampleY)
    {
        MarkContourChunkDirty(sampleX - 1, sampleY - 1);
        MarkContourChunkDirty(sampleX, sampleY - 1);
        MarkContourChunkDirty(sampleX - 1, sampleY);
        MarkContourChunkDirty(sampleX, sampleY);
        _flatContoursDirty = true;
    }

    /// <summary>
    /// Creates the cell's contour cache on first use, appending it to the cache list and the
    /// history order, then queues it for rebuilding.
    /// </summary>
    private void MarkContourChunkDirty(int cellX, int cellY)
    {
        GetCoordinates(cellX, cellY, out var chunkX, out var chunkY, out _, out _);
        var key = Pack(chunkX, chunkY);
        if (!_contourCacheIndices.ContainsKey(key))
        {
            _contourCacheIndices.Add(key, _contourCaches.Count);
            _contourCaches.Add(new(preallocate: true) { Key = key });
            _historyContourOrder = _historyContourOrder?.Add(key);
        }
        _dirtyContourChunks.Add(key);
    }

    /// <summary>
    /// Distance from the origin of the sample's position in metres.
    /// </summary>
    private void UpdateRadialBounds(int x, int y)
    {
        var px = x * SpacingMetres;
        var py = y * SpacingMetres;
        var distance = Math.Sqrt(px * px + py * py);
        if (distance < _minimumEditRadius) _minimumEditRadius = distance;
        if (distance > _maximumEditRadius) _maximumEditRadius = distance;
    }

    private bool HasOverride(int x, int y) => TryGetOverride(x, y, out _);

    /// <summary>
    /// Returns false with value 0 when the chunk is missing or the slot is Unset.
    /// </summary>
    private bool TryGetOverride(int x, int y, out ushort value)
    {
        GetCoordinates(x, y, out var chunkX, out var chunkY, out var localX, out var localY);
        if (_chunks.TryGetValue(Pack(chunkX, chunkY), out var chunk))
        {
            value = chunk.Values[localY * ChunkSamples + localX];
            if (value != Unset)
                return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Regenerates one contour chunk. For each cell with an overridden corner it adds boundary
    /// segments from the edited densities, then either records the cell as fully removed or clips
    /// its removed area into triangles. Fully removed cells are merged afterwards into rectangles.
    /// </summary>
    private void RebuildContourChunk(ContourCache cache)
    {
        cache.Boundaries.Clear(); cache.CutTriangles.Clear();
        Unpack(cache.Key, out var chunkX, out var chunkY);
        var min = chunkX * ChunkSamples;
        var minY = chunkY * ChunkSamples;
        const int localSize = ChunkSamples + 1;
        var localLength = localSize * localSize;
        // Corner samples of the chunk's 33×33 corner grid are memoised for this rebuild, since
        // neighbouring cells share corners; the known flags are cleared each time.
        if (_contourSamples.Length != localLength)
        {
            _contourSamples = new ContourSample[localLength];
            _contourSampleKnown = new bool[localLength];
        }
        Array.Clear(_contourSampleKnown);
        Span<byte> removed = stackalloc byte[ChunkSamples * ChunkSamples];
        removed.Clear();
        for (var localY = 0; localY < ChunkSamples; localY++)
        {
            var sampleY = minY + localY;
            for (var localX = 0; localX < ChunkSamples; localX++)
            {
                var sampleX = min + localX;
                // A cell with no overridden corner shows only base material and produces no
                // geometry here.
                if (!CellHasOverride(sampleX, sampleY)) continue;
                var k0 = ContourSampleAt(sampleX, sampleY, localX, localY);
                var k1 = ContourSampleAt(sampleX + 1, sampleY, localX + 1, localY);
                var k2 = ContourSampleAt(sampleX + 1, sampleY + 1, localX + 1, localY + 1);
                var k3 = ContourSampleAt(sampleX, sampleY + 1, localX, localY + 1);
                MaterialContour2D.AddCell(cache.Boundaries, sampleX * SpacingMetres, sampleY * SpacingMetres,
                    SpacingMetres, k0.Edited, k1.Edited, k2.Edited, k3.Edited,
                    MaterialBoundaryKind.Excavated);
                // A cell that is solid in the base and below half after editing at all four
                // corners is removed as a whole.
                if (CellFullyRemoved(k0, k1, k2, k3))
                    removed[localY * ChunkSamples + localX] = 1;
                else
                    AddCutCell(cache.CutTriangles, sampleX, sampleY, k0, k1, k2, k3);
            }
        }
        // Greedy merge: from each remaining removed cell, extend right along the row, then extend
        // down while whole rows of that width are removed, then clear the block and emit it.
        // Example: a 3×2 block becomes two triangles.
        for (var y = 0; y < ChunkSamples; y++)
        {
            for (var x = 0; x < ChunkSamples; x++)
            {
                var start = y * ChunkSamples + x;
                if (removed[start] == 0) continue;
                var width = 1;
                while (x + width < ChunkSamples && removed[start + width] != 0) width++;
                var height = 1;
                while (y + height < ChunkSamples &&
                    RemovedRowIsFull(removed, x, y + height, width)) height++;
                for (var row = 0; row < height; row++)
                    removed.Slice((y + row) * ChunkSamples + x, width).Clear();
                AddRemovedRectangle(cache.CutTriangles, min + x, minY + y, width, height);
            }
        }
    }

    private static bool RemovedRowIsFull(ReadOnlySpan<byte> cells, int x, int y, int width)
    {
        var offset = y * ChunkSamples + x;
        for (var i = 0; i < width; i++)
            if (cells[offset + i] == 0) return false;
        return true;
    }

    /// <summary>
    /// Uses the local memo when filled. Otherwise it reads the base directly and the override if
    /// one is set. Base keeps the unclamped value, while Edited falls back to the clamped base.
    /// </summary>
    private ContourSample ContourSampleAt(int x, int y, int localX, int localY)
    {
        var index = localY * (ChunkSamples + 1) + localX;
        if (_contourSampleKnown[index])
            return _contourSamples[index];
        var baseDensity = _baseDensity(new(x * SpacingMetres, y * SpacingMetres));
        double editedDensity;
        if (TryGetOverride(x, y, out var value))
            editedDensity = value / 255.0;
        else
            editedDensity = Math.Clamp(baseDensity, 0, 1);
        var sample = new ContourSample(baseDensity, editedDensity);
        _contourSamples[index] = sample;
        _contourSampleKnown[index] = true;
        return sample;
    }

    private static bool CellFullyRemoved(in ContourSample s0, in ContourSample s1,
        in ContourSample s2, in ContourSample s3) =>
        s0.Base >= .5 && s1.Base >= .5 && s2.Base >= .5 && s3.Base >= .5 &&
        s0.Edited < .5 && s1.Edited < .5 && s2.Edited < .5 && s3.Edited < .5;
    /// <summary>
    /// Two triangles covering width × height cells, starting at sample (x,y).
    /// </summary>
    private void AddRemovedRectangle(List<MaterialTriangle2D> output, int x, int y, int width, int height)
    {
        var spacing = SpacingMetres;
        var p0 = new Vec2D(x * spacing, y * spacing);
        var p1 = new Vec2D((x + width) * spacing, y * spacing);
        var p2 = new Vec2D((x + width) * spacing, (y + height) * spacing);
        var p3 = new Vec2D(x * spacing, (y + height) * spacing);
        output.Add(new(p0, p1, p2));
        output.Add(new(p0, p2, p3));
    }
    /// <summary>
    /// Rebuilds every dirty contour chunk and clears the dirty set; each dirty key has a cache
    /// entry.
    /// </summary>
    private void EnsureContourChunks()
    {
        if (_dirtyContourChunks.Count == 0) return;
        foreach (var key in _dirtyContourChunks)
        {
            var index = _contourCacheIndices[key];
            RebuildContourChunk(_contourCaches[index]);
        }
        _dirtyContourChunks.Clear();
    }

    /// <summary>
    /// Concatenates the per-chunk geometry in cache order, but only when something changed since
    /// the last flatten.
    /// </summary>
    private void EnsureFlatContours()
    {
        EnsureContourChunks();
        if (!_flatContoursDirty) return;
        var boundaryCount = 0;
        var triangleCount = 0;
        for (var i = 0; i < _contourCaches.Count; i++)
        {
            boundaryCount += _contourCaches[i].Boundaries.Count;
            triangleCount += _contourCaches[i].CutTriangles.Count;
        }
        // The arrays are reused when the total counts are unchanged, so earlier spans over them
        // see the new contents.
        if (_boundaries.Length != boundaryCount) _boundaries = new MaterialBoundary2D[boundaryCount];
        if (_cutTriangles.Length != triangleCount) _cutTriangles = new MaterialTriangle2D[triangleCount];
        var bo = 0;
        var to = 0;
        for (var i = 0; i < _contourCaches.Count; i++)
        {
            var cache = _contourCaches[i];
            cache.Boundaries.CopyTo(_boundaries, bo);
            cache.CutTriangles.CopyTo(_cutTriangles, to);
            bo += cache.Boundaries.Count;
            to += cache.CutTriangles.Count;
        }
        _flatContoursDirty = false;
    }

    /// <summary>
    /// Splits the cell into four triangles around its centre, giving the centre the average of the
    /// corner densities, and adds the removed part of each triangle.
    /// </summary>
    private void AddCutCell(List<MaterialTriangle2D> output, int x, int y,
        ContourSample s0, ContourSample s1, ContourSample s2, ContourSample s3)
    {
        var spacing = SpacingMetres;
        var p0 = new Vec2D(x * spacing, y * spacing);
        var p1 = new Vec2D((x + 1) * spacing, y * spacing);
        var p2 = new Vec2D((x + 1) * spacing, (y + 1) * spacing);
        var p3 = new Vec2D(x * spacing, (y + 1) * spacing);
        var b0 = s0.Base;
        var b1 = s1.Base;
        var b2 = s2.Base;
        var b3 = s3.Base;
        var e0 = s0.Edited;
        var e1 = s1.Edited;
        var e2 = s2.Edited;
        var e3 = s3.Edited;
        var mid = (p0 + p1 + p2 + p3) * 0.25;
        var baseMid = (b0 + b1 + b2 + b3) * 0.25;
        var editedMid = (e0 + e1 + e2 + e3) * 0.25;
        AddRemovedTriangle(output, p0, b0, e0, p1, b1, e1, mid, baseMid, editedMid);
        AddRemovedTriangle(output, p1, b1, e1, p2, b2, e2, mid, baseMid, editedMid);
        AddRemovedTriangle(output, p2, b2, e2, p3, b3, e3, mid, baseMid, editedMid);
        AddRemovedTriangle(output, p3, b3, e3, p0, b0, e0, mid, baseMid, editedMid);
    }

    /// <summary>
    /// Clips a triangle first to where the base is solid (≥ 0.5), then to where the edited density
    /// is below 0.5, and fan-triangulates what is left.
    /// </summary>
    private static void AddRemovedTriangle(List<MaterialTriangle2D> output,
        Vec2D a, double ba, double da, Vec2D b, double bb, double db, Vec2D c, double bc, double dc)
    {
        // Each clip against one threshold adds at most one vertex to a convex polygon, so 3
        // vertices grow to at most 5 and eight slots are enough.
        Span<CutVertex> clippedA = stackalloc CutVertex[8];
        Span<CutVertex> clippedB = stackalloc CutVertex[8];
        clippedA[0] = new(a, ba, da);
        clippedA[1] = new(b, bb, db);
        clippedA[2] = new(c, bc, dc);
        var count = ClipCutPolygon(clippedA, 3, clippedB, clipBase: true);
        if (count < 3) return;
        count = ClipCutPolygon(clippedB, count, clippedA, clipBase: false);
        for (var i = 1; i + 1 < count; i++)
            output.Add(new(clippedA[0].Point, clippedA[i].Point, clippedA[i + 1].Point));
    }

    /// <summary>
    /// Clips a polygon against the 0.5 level of either base or edited density. Both densities are
    /// interpolated at new vertices, so the second clip can use them. Keeps vertices where the base
    /// is ≥ 0.5 when clipBase is true, and where the edited density is &lt; 0.5 otherwise.
    /// </summary>
    private static int ClipCutPolygon(Span<CutVertex> input, int inputCount, Span<CutVertex> output, bool clipBase)
    {
        var count = 0;
        var previous = input[inputCount - 1];
        var previousValue = clipBase ? previous.BaseDensity : previous.Density;
        var previousRemoved = clipBase ? previousValue >= .5 : previousValue < .5;
        for (var i = 0; i < inputCount; i++)
        {
            var current = input[i];
            var currentValue = clipBase ? current.BaseDensity : current.Density;
            var removed = clipBase ? currentValue >= .5 : currentValue < .5;
            if (removed != previousRemoved)
            {
                // The two ends lie on opposite sides of 0.5, so the denominator is non-zero.
                // Example: values 0.2 and 0.8 give t = 0.5.
                var t = (.5 - previousValue) / (currentValue - previousValue);
                output[count++] = new(previous.Point + (current.Point - previous.Point) * t,
                    previous.BaseDensity + (current.BaseDensity - previous.BaseDensity) * t,
                    previous.Density + (current.Density - previous.Density) * t);
            }
            if (removed) output[count++] = current;
            previous = current;
            previousValue = currentValue;
            previousRemoved = removed;
        }
        return count;
    }
    /// <summary>
    /// True when any of the cell's four corners is overridden.
    /// </summary>
    private bool CellHasOverride(int x, int y) =>
        HasOverride(x, y) || HasOverride(x + 1, y) || HasOverride(x + 1, y + 1) ||
        HasOverride(x, y + 1);

    private static double DistanceToBoxSquared(Vec2D point, double minX, double minY,
        double maxX, double maxY)
    {
        var dx = point.X < minX ? minX - point.X : point.X > maxX ? point.X - maxX : 0;
        var dy = point.Y < minY ? minY - point.Y : point.Y > maxY ? point.Y - maxY : 0;
        return dx * dx + dy * dy;
    }

    private static Vec2D ClosestPoint(Vec2D point, Vec2D a, Vec2D b)
    {
        var ab = b - a;
        var lengthSquared = ab.LengthSquared;
        if (lengthSquared < 1e-24) return a;
        var t = Math.Clamp((point - a).Dot(ab) / lengthSquared, 0, 1);
        return a + ab * t;
    }

    /// <summary>
    /// Clips the segment against the box over the parameter range [0, maxFraction]; true when some
    /// part of it remains.
    /// </summary>
    private static bool SegmentIntersectsBox(Vec2D a, Vec2D b, double minX, double minY,
        double maxX, double maxY, double maxFraction)
    {
        var t0 = 0.0;
        var t1 = maxFraction;
        var delta = b - a;
        return Clip(-delta.X, a.X - minX, ref t0, ref t1) &&
            Clip(delta.X, maxX - a.X, ref t0, ref t1) &&
            Clip(-delta.Y, a.Y - minY, ref t0, ref t1) &&
            Clip(delta.Y, maxY - a.Y, ref t0, ref t1);
    }

    /// <summary>
    /// Handles one slab side, where p is the direction component and q the distance to that side.
    /// With p near zero the segment is parallel and is inside only if q ≥ 0. Otherwise an entry
    /// raises t0, an exit lowers t1, and an empty range returns false.
    /// </summary>
    private static bool Clip(double p, double q, ref double t0, ref double t1)
    {
        if (Math.Abs(p) < 1e-24) return q >= 0;
        var t = q / p;
        if (p < 0)
        {
            if (t > t1) return false;
            if (t > t0) t0 = t;
        }
        else
        {
            if (t < t0) return false;
            if (t < t1) t1 = t;
        }
        return true;
    }

    /// <summary>
    /// Intersects a→b with c→d, returning the fraction along a→b clamped to [0,1]; near-parallel
    /// pairs return false. Example: a(0,0), b(2,0), c(1,−1) and d(1,1) give fraction 0.5 at (1,0).
    /// </summary>
    private static bool SegmentsIntersect(Vec2D a, Vec2D b, Vec2D c, Vec2D d,
        out double fraction, out Vec2D point)
    {
        fraction = 0;
        point = default;
        var r = b - a;
        var s = d - c;
        var denominator = r.Cross(s);
        if (Math.Abs(denominator) < 1e-18) return false;
        var start = c - a;
        var firstFraction = start.Cross(s) / denominator;
        var segmentFraction = start.Cross(r) / denominator;
        // Symmetric tolerance: shared endpoint and coplanar overlap stay robust.
        if (firstFraction < -IntersectionTolerance ||
            firstFraction > 1 + IntersectionTolerance ||
            segmentFraction < -IntersectionTolerance ||
            segmentFraction > 1 + IntersectionTolerance) return false;
        fraction = Math.Clamp(firstFraction, 0.0, 1.0);
        point = a + r * fraction;
        return true;
    }

    /// <summary>
    /// Splits a sample coordinate into chunk and local coordinates with floor division. Example:
    /// sample −1 gives chunk −1 and local 31.
    /// </summary>
    private static void GetCoordinates(int x, int y, out int chunkX, out int chunkY,
        out int localX, out int localY)
    {
        chunkX = FloorDiv(x, ChunkSamples);
        chunkY = FloorDiv(y, ChunkSamples);
        localX = x - chunkX * ChunkSamples;
        localY = y - chunkY * ChunkSamples;
    }

    /// <summary>
    /// Integer division rounds toward zero, so a negative remainder moves the quotient down by one.
    /// Example: FloorDiv(−1, 32) = −1, FloorDiv(−32, 32) = −1 and FloorDiv(33, 32) = 1.
    /// </summary>
    private static int FloorDiv(int value, int divisor)
    {
        var quotient = value / divisor;
        return value % divisor < 0 ? quotient - 1 : quotient;
    }

    /// <summary>
    /// Shifts x by 32 into the high bits and keeps y as its unsigned low 32 bits, so Unpack
    /// recovers both with their signs. Example: Pack(0, −1) = 4294967295, which unpacks to (0, −1).
    /// </summary>
    private static long Pack(int x, int y) => ((long)x << ChunkSamples) | (uint)y;
    private static void Unpack(long key, out int x, out int y)
    { x = (int)(key >> ChunkSamples); y = (int)key; }

    /// <summary>
    /// Answers whether an edited chunk, padded by the influence margin, lies within reach of point,
    /// leaning toward true. No edits gives false; a bad reach or point gives true.
    /// </summary>
    public bool HasEditedChunkWithin(Vec2D point, double reach)
    {
        if (_chunks.Count == 0)
            return false;
        if (!(reach >= 0) || !double.IsFinite(reach) ||
            !double.IsFinite(point.X) || !double.IsFinite(point.Y))
            return true;

        // Index cells are 4×4 chunks, which is 128 samples per side, or 32 m at spacing 0.25.
        const int indexCellSamples = ChunkSamples * IndexCellChunks;
        const double sampleCoordinateLimit = int.MaxValue / 256.0;
        var indexCellSize = indexCellSamples * SpacingMetres;
        var pad = reach + InfluencePadSamples * SpacingMetres;

        var minimumIndexX = Math.Floor((point.X - pad) / indexCellSize);
        var maximumIndexX = Math.Floor((point.X + pad) / indexCellSize);
        var minimumIndexY = Math.Floor((point.Y - pad) / indexCellSize);
        var maximumIndexY = Math.Floor((point.Y + pad) / indexCellSize);

        if (Math.Abs(minimumIndexX) >= sampleCoordinateLimit ||
            Math.Abs(maximumIndexX) >= sampleCoordinateLimit ||
            Math.Abs(minimumIndexY) >= sampleCoordinateLimit ||
            Math.Abs(maximumIndexY) >= sampleCoordinateLimit)
            return true;                 // cannot recover one cell; safe, never false

        // The chunk under the point itself counts at once, whatever the reach.
        var centreChunkX = (int)Math.Floor(point.X / (MaximumCarveRadiusMetres * SpacingMetres));
        var centreChunkY = (int)Math.Floor(point.Y / (MaximumCarveRadiusMetres * SpacingMetres));
        if (_chunks.ContainsKey(Pack(centreChunkX, centreChunkY)))
            return true;
        var radiusSquared = reach * reach;
        var cellSpanX = maximumIndexX - minimumIndexX + 1;
        var cellSpanY = maximumIndexY - minimumIndexY + 1;
        // Each covered index cell is probed when that is no more work than visiting every occupied
        // cell. Example: spacing 0.25, point (10,5) and reach 3 cover index cells 0..0 in both
        // axes, so there is one probe.
        if (cellSpanX * cellSpanY <= _indexCells.Count)
        {
            // Small reaches take a bounded probe across the covered index cells.
            for (var cellZ = (int)minimumIndexY; cellZ <= (int)maximumIndexY; cellZ++)
                for (var cellX = (int)minimumIndexX; cellX <= (int)maximumIndexX; cellX++)
                    if (_indexCells.ContainsKey(Pack(cellX, cellZ)) &&
                        IndexCellHasChunkWithin(point, cellX, cellZ, radiusSquared)) return true;
            return false;
        }
        // Large reaches are walked from occupied index cells.
        foreach (var key in _indexCells.Keys)
        {
            Unpack(key, out var cellX, out var cellZ);
            if (IndexCellHasChunkWithin(point, cellX, cellZ, radiusSquared)) return true;
        }
        return false;
    }

    // True when any edited chunk of one index cell, padded by the influence
    // margin, lies within reach of the point
    private bool IndexCellHasChunkWithin(Vec2D point, int cellX, int cellY, double reachSquared)
    {
        var cellSamples = ChunkSamples * IndexCellChunks;
        // The whole index cell is tested first, so a distant cell costs one box check; then each
        // of its 16 chunk squares is tested and looked up.
        if (BoxDistanceSquared(point, (long)cellX * cellSamples,
                (long)cellY * cellSamples, cellSamples) > reachSquared) return false;
        for (var chunkZ = 0; chunkZ < IndexCellChunks; chunkZ++)
            for (var chunkX = 0; chunkX < IndexCellChunks; chunkX++)
            {
                var chunkMinX = cellX * IndexCellChunks + chunkX;
                var chunkMinZ = cellY * IndexCellChunks + chunkZ;
                if (BoxDistanceSquared(point, (long)chunkMinX * ChunkSamples,
                        (long)chunkMinZ * ChunkSamples, ChunkSamples) <= reachSquared &&
                    _chunks.ContainsKey(Pack(chunkMinX, chunkMinZ))) return true;
            }
        return false;
    }

    // Squared distance from the point to a sample box grown by the influence padding
    private double BoxDistanceSquared(Vec2D point, long x0, long y0, int span)
    {
        // Box edges in metres, with the span widened by InfluencePadSamples on every side; the
        // distance is zero inside the box.
        var left = (x0 - InfluencePadSamples) * SpacingMetres;
        var right = (x0 + span + InfluencePadSamples) * SpacingMetres;
        var top = (y0 - InfluencePadSamples) * SpacingMetres;
        var bottom = (y0 + span + InfluencePadSamples) * SpacingMetres;
        var dx = point.X < left ? left - point.X : point.X > right ? point.X - right : 0;
        var dz = point.Y < top ? top - point.Y : point.Y > bottom ? point.Y - bottom : 0;
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// Maps a chunk to its index cell by floor division by 4, so chunks −4..−1 map to cell −1.
    /// </summary>
    private static long IndexCellOf(long chunkKey)
    {
        Unpack(chunkKey, out var chunkX, out var chunkY);
        return Pack(FloorDiv(chunkX, IndexCellChunks), FloorDiv(chunkY, IndexCellChunks));
    }

    // Membership-count index maintenance, called where a chunk key is added to _chunks
    private void IndexAddedChunk(long chunkKey)
    {
        var cellKey = IndexCellOf(chunkKey);
        _indexCells[cellKey] = _indexCells.TryGetValue(cellKey, out var count) ? count + 1 : 1;
    }

    // Rebuilds _indexCells from a fresh scan of _chunks
    private void RebuildChunkIndex()
    {
        // Needed after removals or bulk replacement, which IndexAddedChunk cannot express because
        // it only counts up.
        _indexCells.Clear();
        foreach (var chunkKey in _chunks.Keys) IndexAddedChunk(chunkKey);
    }

    // Test oracle: true when the live incremental index equals a from-scratch
    // rebuild (every cell's member count, nothing more/less).
    internal bool ChunkIndexMatchesChunks()
    {
        var rebuilt = new Dictionary<long, int>();
        foreach (var chunkKey in _chunks.Keys)
        {
            var cellKey = IndexCellOf(chunkKey);
            rebuilt[cellKey] = rebuilt.TryGetValue(cellKey, out var count) ? count + 1 : 1;
        }
        if (rebuilt.Count != _indexCells.Count) return false;
        foreach (var pair in rebuilt)
            if (!_indexCells.TryGetValue(pair.Key, out var count) || count != pair.Value)
                return false;
        return true;
    }

    /// <summary>
    /// A captured field state that shares chunk objects through the immutable mirror instead of
    /// copying samples. Restoring it rebuilds the live dictionary and leaves contour geometry to be
    /// recomputed.
    /// </summary>
    internal sealed class SnapshotState
    {
        private const int ReservedHeaderBytes = 512;
        private const int ReservedChunkBytes = 4096;
        private const int ReservedContourBytes = 128;
        private readonly object? _identity;
        private readonly ImmutableDictionary<long, Chunk> _chunks;
        private readonly ImmutableList<long> _chunkOrder;
        private readonly ImmutableList<long> _contourOrder;
        private readonly double _minimumRadius;
        private readonly double _maximumRadius;

        internal double SpacingMetres { get; }
        internal int ChunkCount => _chunks.Count;
        /// <summary>
        /// Null for an empty snapshot, so all empty states compare equal.
        /// </summary>
        internal object? EditIdentity => _chunks.Count != 0 ? _identity : null;
        /// <summary>
        /// Example: 2 chunks and 3 contour chunks estimate 512 + 2×4096 + 3×128 = 9088 bytes.
        /// </summary>
        internal long ReservedBytes => ReservedHeaderBytes +
            _chunks.Count * (long)ReservedChunkBytes +
            _contourOrder.Count * (long)ReservedContourBytes;

        internal SnapshotState(SparseMaterialEdit2D source)
        {
            _identity = source._historyIdentity;
            // The first capture builds the mirrors from the live collections. Later captures reuse
            // them, because every write keeps them current, so a capture only copies references.
            if (source._historyChunks is null)
            {
                source._historyChunks = ImmutableDictionary.CreateRange(source._chunks);
                source._historyChunkOrder = ImmutableList.CreateRange(source._chunks.Keys);
                var contours = ImmutableList.CreateBuilder<long>();
                foreach (var cache in source._contourCaches)
                    contours.Add(cache.Key);
                source._historyContourOrder = contours.ToImmutable();
            }
            _chunks = source._historyChunks;
            _chunkOrder = source._historyChunkOrder!;
            _contourOrder = source._historyContourOrder!;
            _minimumRadius = source._minimumEditRadius;
            _maximumRadius = source._maximumEditRadius;
            SpacingMetres = source.SpacingMetres;
            // The source must copy any chunk before its next write, since this snapshot now shares
            // them.
            source._writeOwner = new();
        }

        internal SparseMaterialEdit2D CreateField(Func<Vec2D, double> baseDensity)
        {
            var field = new SparseMaterialEdit2D(baseDensity, SpacingMetres);
            RestoreInto(field);
            return field;
        }

        /// <summary>
        /// Makes the target equal this snapshot: the same chunks in recorded order, the same
        /// mirrors, identity and radial bounds, and every contour cache empty and dirty. Fails
        /// while recording or when the spacing differs.
        /// </summary>
        internal void RestoreInto(SparseMaterialEdit2D target)
        {
            target.RequireNoChangeRecording();
            if (target.SpacingMetres != SpacingMetres)
                throw new ArgumentException("Material history has a different sample spacing.");
            target._chunks.EnsureCapacity(_chunks.Count);
            target._chunks.Clear();
            foreach (var key in _chunkOrder)
                target._chunks.Add(key, _chunks[key]);
            target._historyChunks = _chunks;
            target._historyChunkOrder = _chunkOrder;
            target._historyContourOrder = _contourOrder;
            target._writeOwner = new();
            target._historyIdentity = _identity;
            target._minimumEditRadius = _minimumRadius;
            target._maximumEditRadius = _maximumRadius;
            target._contourCacheIndices.Clear();
            target._contourCaches.Clear();
            target._dirtyContourChunks.Clear();
            // Caches start empty and marked dirty, so their geometry is rebuilt from the samples
            // and the current base on first query.
            foreach (var key in _contourOrder)
            {
                target._contourCacheIndices.Add(key, target._contourCaches.Count);
                target._contourCaches.Add(new(preallocate: false) { Key = key });
                target._dirtyContourChunks.Add(key);
            }
            target._flatContoursDirty = true;
            target.RebuildChunkIndex();
        }
    }

    /// <summary>
    /// Capturing also renews the write owner, so the next write copies the chunks it touches.
    /// </summary>
    internal SnapshotState CaptureState() => new(this);

    /// <summary>
    /// Null when there are no edits, matching SnapshotState.EditIdentity.
    /// </summary>
    internal object? EditIdentity => _chunks.Count != 0 ? _historyIdentity : null;

    /// <summary>
    /// For a changed base function: every contour chunk is rebuilt on next use, and raising the
    /// version makes cached base samples miss.
    /// </summary>
    internal void InvalidateBaseContours()
    {
        foreach (var cache in _contourCaches)
            _dirtyContourChunks.Add(cache.Key);
        _flatContoursDirty = true;
        _baseVersion++;
    }

    internal void RestoreState(SnapshotState snapshot)
    {
        if (snapshot is null)
            throw new ArgumentNullException(nameof(snapshot));
        snapshot.RestoreInto(this);
    }

    /// <summary>
    /// Base is the raw base density and Edited the value after overrides.
    /// </summary>
    private readonly record struct ContourSample(double Base, double Edited);

    /// <summary>
    /// Holds 32×32 encoded samples, Unset where there is no override, plus the write owner allowed
    /// to change them in place.
    /// </summary>
    private sealed class Chunk(object owner, ushort[]? values = null)
    {
        public readonly ushort[] Values = values ?? NewValues();
        public readonly object Owner = owner;

        private static ushort[] NewValues()
        {
            var values = new ushort[ChunkSamples * ChunkSamples];
            Array.Fill(values, Unset);
            return values;
        }
    }

    /// <summary>
    /// Geometry for one chunk. Caches created by writes reserve list space up front, while restored
    /// ones start empty.
    /// </summary>
    private sealed class ContourCache(bool preallocate = true)
    {
        public long Key;
        public readonly List<MaterialBoundary2D> Boundaries = new(preallocate ? 128 : 0);
        public readonly List<MaterialTriangle2D> CutTriangles = new(preallocate ? 256 : 0);
    }

    private readonly struct CutVertex(Vec2D point, double baseDensity, double density)
    {
        public Vec2D Point { get; } = point;
        public double BaseDensity { get; } = baseDensity;
        public double Density { get; } = density;
    }

    /// <summary>
    /// Slot of the per-thread base cache; Identity and Version decide whether the stored density is
    /// still valid.
    /// </summary>
    private struct BaseCacheEntry
    {
        public int Identity;
        public int Version;
        public int X;
        public int Y;
        public double Density;
    }
}
