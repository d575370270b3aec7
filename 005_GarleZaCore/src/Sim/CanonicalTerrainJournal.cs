/*
 * Keeps one authoritative copy of a solar system's terrain plus a bounded ring of recent commits,
 * so readers holding an older revision can step forward one commit at a time. Writers are
 * registered per domain and must publish with the exact current revision and strictly increasing
 * ordinals. Publish validates and applies a change in place, while PreparePublish builds the whole
 * successor state on copies that CommitPrepared later swaps in if nothing moved meanwhile. Any
 * exception thrown while a direct publish is being applied marks the journal faulted, and most
 * later calls then refuse to run.
 */
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>
/// Publishes immutable canonical terrain revisions. Readers share one history;
/// capacity and byte limits are evaluated independently, with byte pressure
/// winning by discarding the oldest retained commit.
/// </summary>
internal sealed class CanonicalTerrainJournal
{
    /// <summary>
    /// Upper bound for the ring length; the constructor rejects capacities outside 1 to this value.
    /// </summary>
    private const int MaximumCapacity = 4096;
    private const int MaximumDomains = 256;
    private const int MaximumBodies = 1024;

    /// <summary>
    /// Maps each domain to its single active writer; RequireWriter compares against this entry, so
    /// a replaced or released writer is rejected.
    /// </summary>
    private readonly Dictionary<ulong, TerrainDomainWriter> _writers = [];
    /// <summary>
    /// Scratch set for detecting duplicate body ids within one publication; ValidatePublication
    /// clears it in a finally block, so it is empty between calls.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private SolarSystem _system;
    /// <summary>
    /// The fresh object acts as the identity token of this history; ReadAfter rejects revisions
    /// whose Journal is a different object.
    /// </summary>
    private TerrainRevision _revision = new(new object(), 0);
    /// <summary>
    /// Circular buffer: the oldest retained commit sits at _start and the next free slot is (_start
    /// + Count) % length.
    /// </summary>
    private TerrainCommit[] _entries;
    private readonly long _maximumRetainedBytes;
    private readonly int _maximumDomains;
    private int _start;

    internal int Count { get; private set; }

    internal long RetainedCommitBytes { get; private set; }

    internal bool Faulted { get; private set; }

    internal int WriterCount => _writers.Count;

    internal CanonicalTerrainJournal(SolarSystem system, int capacity = 120,
        long maximumRetainedBytes = 8 * 1024 * 1024, int maximumDomains = 32,
        ulong initialSequence = 0)
    {
        ArgumentNullException.ThrowIfNull(system);
        if (capacity < 1 || capacity > MaximumCapacity) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (maximumDomains < 1 || maximumDomains > MaximumDomains)
            throw new ArgumentOutOfRangeException(nameof(maximumDomains));
        if (maximumRetainedBytes < 1) throw new ArgumentOutOfRangeException(nameof(maximumRetainedBytes));
        int count = system.Bodies.Count;
        if (count < 1 || count > MaximumBodies) throw new ArgumentException("Terrain catalog exceeds the body budget.");
        // The journal keeps the system produced from the captured terrain state, not the argument
        // itself.
        _system = system.CaptureTerrainState().CreateSystem();
        _entries = new TerrainCommit[capacity];
        _maximumRetainedBytes = maximumRetainedBytes;
        _maximumDomains = maximumDomains;
        // Keeps the same Journal token but starts the sequence at initialSequence, so one journal
        // can continue numbering from an earlier history.
        _revision = new TerrainRevision(_revision.Journal, initialSequence);
        _writers.EnsureCapacity(maximumDomains);
        _seen.EnsureCapacity(system.Bodies.Count);
    }

    internal CanonicalTerrainBaseline CaptureBaseline()
    {
        RequireHealthy();
        return new CanonicalTerrainBaseline(_system, _revision);
    }

    internal TerrainDomainWriter CreateWriter(ulong domain, ulong epoch)
    {
        RequireHealthy();
        // Zero is rejected for both domain and epoch.
        if (domain == 0) throw new ArgumentOutOfRangeException(nameof(domain));
        if (epoch == 0) throw new ArgumentOutOfRangeException(nameof(epoch));
        if (_writers.ContainsKey(domain))
            throw new ArgumentException("Terrain domain already has an active writer.");
        // Since the dictionary is only added to here, its count can never pass the domain limit.
        if (_writers.Count == _maximumDomains)
            throw new InvalidOperationException("Terrain writer capacity exhausted.");
        var writer = new TerrainDomainWriter(this, domain, epoch);
        _writers.Add(domain, writer);
        return writer;
    }

    /// <summary>
    /// Does not check for a fault, so writers can still be released after an interrupted
    /// publication.
    /// </summary>
    internal void ReleaseWriter(TerrainDomainWriter writer)
    {
        RequireWriter(writer);
        _writers.Remove(writer.Domain);
        // Clearing Owner makes RequireWriter reject this instance even if the same domain is
        // registered again.
        writer.Owner = null;
    }

    internal TerrainDomainWriter RebindWriter(TerrainDomainWriter writer, ulong epoch)
    {
        RequireHealthy();
        RequireWriter(writer);
        // Epochs must strictly increase per domain; the replacement takes the dictionary slot and
        // the old writer loses ownership.
        if (epoch <= writer.Epoch) throw new ArgumentOutOfRangeException(nameof(epoch));
        var replacement = new TerrainDomainWriter(this, writer.Domain, epoch);
        _writers[writer.Domain] = replacement;
        writer.Owner = null;
        return replacement;
    }

    internal TerrainPublishStatus Publish(TerrainDomainWriter writer, TerrainRevision expected,
        ulong tick, ulong ordinal, ReadOnlySpan<TerrainBodyChange> changes,
        out TerrainCommit? committed)
    {
        committed = null;
        TerrainPublishStatus prepared = ValidatePublication(writer, expected, tick, ordinal, changes,
            out TerrainCommitSource source, out int changeCount, out long reservedBytes);
        if (prepared == TerrainPublishStatus.NoChanges)
        {
            // An all-empty publication advances the writer's tick and ordinal watermark but leaves
            // revision and ring untouched.
            writer.LastPublication = source;
            return prepared;
        }
        if (prepared != TerrainPublishStatus.Published) return prepared;
        try
        {
            // Evicts until the new commit fits both limits. Comparing against maximum minus
            // reservedBytes stays in range because validation already ensured reservedBytes is at
            // most the maximum. Example: limit 1000, retained 900, new 300 gives 900 > 700, so the
            // oldest commit is dropped.
            while (Count != 0 && (Count == _entries.Length ||
                RetainedCommitBytes > _maximumRetainedBytes - reservedBytes))
            {
                EvictOldest();
            }
            var commit = new TerrainCommit(_system, _revision, source, changes, changeCount, reservedBytes);
            // Mutates the canonical system and advances _revision through the ref argument before
            // the commit is stored in the ring.
            commit.ApplyTo(_system, ref _revision);
            writer.LastPublication = source;
            _entries[(_start + Count) % _entries.Length] = commit;
            Count++;
            RetainedCommitBytes += reservedBytes;
            committed = commit;
            return TerrainPublishStatus.Published;
        }
        catch
        {
            // The core may already have changed while ring or writer generation failed.
            Faulted = true;
            throw;
        }
    }

    internal TerrainPublishStatus PreparePublish(TerrainDomainWriter writer, TerrainRevision expected,
        ulong tick, ulong ordinal, ReadOnlySpan<TerrainBodyChange> changes,
        out PreparedTerrainPublication? prepared)
        => PreparedTerrainPublication.Prepare(this, writer, expected, tick, ordinal, changes, out prepared);

    internal TerrainPublishStatus ValidatePrepared(PreparedTerrainPublication? prepared)
        => prepared?.Validate(this) ?? TerrainPublishStatus.StaleSource;

    internal TerrainPublishStatus CommitPrepared(PreparedTerrainPublication? prepared)
        => prepared?.Publish(this) ?? TerrainPublishStatus.StaleSource;

    private TerrainPublishStatus ValidatePublication(TerrainDomainWriter writer, TerrainRevision expected,
        ulong tick, ulong ordinal, ReadOnlySpan<TerrainBodyChange> changes,
        out TerrainCommitSource source, out int count, out long bytes)
    {
        source = default;
        count = 0;
        // Every publication starts with a fixed 256-byte overhead; each non-empty body change adds
        // 32 plus its own reservation, so changes reserving 100 and 50 total 256 + 132 + 82 = 470.
        bytes = 256;
        RequireHealthy();
        RequireWriter(writer);
        // A stale revision is reported before ordinal, size or body checks, so callers can retry
        // with a fresh revision.
        if (expected != _revision) return TerrainPublishStatus.StaleRevision;
        if (ordinal == 0) throw new ArgumentOutOfRangeException(nameof(ordinal));
        source = new TerrainCommitSource(writer.Domain, writer.Epoch, tick, ordinal);
        if (changes.Length > _system.Bodies.Count)
            throw new ArgumentException("Terrain publication exceeds the body budget.");
        // Ticks may repeat but must not go backwards, while ordinals must strictly grow for this
        // writer.
        if (writer.LastPublication is { } last && (tick < last.Tick || ordinal <= last.Ordinal))
            return TerrainPublishStatus.StaleSource;
        try
        {
            foreach (TerrainBodyChange change in changes)
            {
                // A blank id or null change set yields no body, which then throws the same error
                // as an unknown or repeated id.
                CelestialBody? body = !string.IsNullOrWhiteSpace(change.BodyId) && change.Changes is not null
                    ? _system.TryById(change.BodyId) : null;
                if (body is null || !_seen.Add(body.Id))
                    throw new ArgumentException("Terrain publication contains an unknown, duplicate or invalid body.");
                change.Changes!.ValidateTarget(body);
                // Empty change sets are still validated against their body but neither cost bytes
                // nor count as a change.
                if (!change.Changes.IsEmpty)
                {
                    // Checked arithmetic turns an overflowing byte total into an exception instead
                    // of wrapping.
                    bytes = checked(bytes + 32 + change.Changes.ReservedBytes);
                    count++;
                }
            }
        }
        finally { _seen.Clear(); }
        if (count == 0) return TerrainPublishStatus.NoChanges;
        // A publication larger than the whole retention budget is refused outright, since evicting
        // everything could not make room.
        if (bytes > _maximumRetainedBytes) return TerrainPublishStatus.BudgetExceeded;
        if (_revision.Sequence == ulong.MaxValue) throw new InvalidOperationException("Terrain commit sequence exhausted.");
        return TerrainPublishStatus.Published;
    }

    internal TerrainReadStatus ReadAfter(TerrainRevision revision, out TerrainCommit? next)
    {
        RequireHealthy();
        next = null;
        // A revision ahead of the current one, or from another journal, throws instead of
        // returning a status.
        if (revision.Journal != _revision.Journal || revision.Sequence > _revision.Sequence)
            throw new ArgumentException("Terrain reader belongs to another history or a future revision.");
        if (revision == _revision) return TerrainReadStatus.Current;
        // Readers older than the oldest retained commit's starting revision must rebuild from a
        // baseline.
        if (Count == 0 || revision.Sequence < _entries[_start].Before.Sequence)
            return TerrainReadStatus.BeforeRetention;
        // Indexing by sequence difference relies on retained commits having consecutive Before
        // sequences; a reader at sequence 12 with the oldest commit starting at 10 gets the third
        // retained commit.
        int offset = checked((int)(revision.Sequence - _entries[_start].Before.Sequence));
        next = _entries[(_start + offset) % _entries.Length];
        return TerrainReadStatus.Ready;
    }

    private void EvictOldest()
    {
        RetainedCommitBytes -= _entries[_start].ReservedBytes;
        // Clearing the slot drops the ring's reference to the evicted commit.
        _entries[_start] = null!;
        _start = (_start + 1) % _entries.Length;
        Count--;
    }

    private void RequireHealthy()
    {
        if (Faulted) throw new InvalidOperationException("Restore canonical terrain after an interrupted publication.");
    }

    /// <summary>
    /// Holds a complete candidate state computed from copies, plus the owner state and writer
    /// watermark seen when it was prepared, so it can be installed in one step or discarded with
    /// nothing changed.
    /// </summary>
    internal sealed class PreparedTerrainPublication
    {
        private readonly CanonicalTerrainJournal _owner;
        private readonly TerrainDomainWriter _writer;
        private readonly TerrainCommitSource? _previous;
        private readonly TerrainCommitSource _source;
        private readonly TerrainRevision _before;
        private readonly TerrainRevision _after;
        private readonly SolarSystem _system;
        private readonly TerrainCommit[] _entries;
        private readonly int _start;
        private readonly int _count;
        private readonly long _bytes;
        private bool _consumed;

        internal TerrainCommit? Commit { get; }

        internal TerrainPublishStatus Status { get; }

        private PreparedTerrainPublication(CanonicalTerrainJournal owner, TerrainDomainWriter writer,
            TerrainCommitSource source, TerrainPublishStatus status, TerrainCommit? commit,
            SolarSystem system, TerrainCommit[] entries, int start, int count, long bytes,
            TerrainRevision after)
        {
            _owner = owner;
            _writer = writer;
            _previous = writer.LastPublication;
            _source = source;
            _before = owner._revision;
            _after = after;
            _system = system;
            _entries = entries;
            _start = start;
            _count = count;
            _bytes = bytes;
            Commit = commit;
            Status = status;
        }

        internal static TerrainPublishStatus Prepare(CanonicalTerrainJournal owner,
            TerrainDomainWriter writer, TerrainRevision expected, ulong tick, ulong ordinal,
            ReadOnlySpan<TerrainBodyChange> changes,
            out PreparedTerrainPublication? prepared)
        {
            prepared = null;
            TerrainPublishStatus validation = owner.ValidatePublication(writer, expected, tick, ordinal,
                changes, out TerrainCommitSource source, out int changeCount, out long reservedBytes);
            if (validation == TerrainPublishStatus.NoChanges)
            {
                prepared = new PreparedTerrainPublication(owner, writer, source,
                    validation, null, owner._system, owner._entries, owner._start, owner.Count,
                    owner.RetainedCommitBytes, owner._revision);
                return validation;
            }
            if (validation != TerrainPublishStatus.Published) return validation;
            // Works on a separate system built from captured terrain so the canonical one is
            // untouched until Publish.
            SolarSystem system = owner._system.CaptureTerrainState().CreateSystem();
            var commit = new TerrainCommit(system, owner._revision, source,
                changes, changeCount, reservedBytes);
            TerrainRevision after = owner._revision;
            commit.ApplyTo(system, ref after);
            // Eviction is replayed on a cloned array with the same rule as the direct path,
            // leaving the live ring intact.
            var entries = (TerrainCommit[])owner._entries.Clone();
            int start = owner._start, count = owner.Count;
            long bytes = owner.RetainedCommitBytes;
            while (count != 0 && (count == entries.Length || bytes > owner._maximumRetainedBytes - reservedBytes))
            {
                bytes -= entries[start].ReservedBytes;
                entries[start] = null!;
                start = (start + 1) % entries.Length;
                count--;
            }
            entries[(start + count) % entries.Length] = commit;
            prepared = new PreparedTerrainPublication(owner, writer, source,
                validation, commit, system, entries, start, count + 1, checked(bytes + reservedBytes), after);
            return validation;
        }

        internal TerrainPublishStatus Validate(CanonicalTerrainJournal owner)
        {
            // Consumed, faulted or foreign preparations all report StaleSource.
            if (!ReferenceEquals(owner, _owner) || _consumed || owner.Faulted)
                return TerrainPublishStatus.StaleSource;
            if (_before != owner._revision)
                return TerrainPublishStatus.StaleRevision;
            // The writer must still be registered and must not have published since preparation;
            // otherwise the snapshot would overwrite its newer watermark.
            if (!ReferenceEquals(_writer.Owner, owner)
                || !owner._writers.TryGetValue(_writer.Domain, out TerrainDomainWriter? active)
                || !ReferenceEquals(active, _writer)
                || _writer.LastPublication != _previous)
            {
                return TerrainPublishStatus.StaleSource;
            }
            return Status;
        }

        internal void ValidateInstalledTerrain(SolarSystem target)
        {
            ArgumentNullException.ThrowIfNull(target);
            // Any mismatch, including another status after the journal moved on, is treated as
            // stale here rather than returned.
            if (Validate(_owner) != Status)
                throw new InvalidOperationException("Prepared terrain publication is stale or already consumed.");
            if (!_system.SharesDefinition(target))
                throw new InvalidOperationException("Prepared terrain belongs to another catalog.");
            // Bodies are compared index by index, which the SharesDefinition check above makes
            // meaningful.
            for (int i = 0; i < _system.Bodies.Count; i++)
            {
                if (!_system.Bodies[i].SharesTerrainState(target.Bodies[i]))
                    throw new InvalidOperationException("Installed terrain differs from its prepared publication.");
            }
        }

        internal TerrainPublishStatus Publish(CanonicalTerrainJournal owner)
        {
            TerrainPublishStatus status = Validate(owner);
            if (status is not (TerrainPublishStatus.NoChanges or TerrainPublishStatus.Published))
                return status;
            // Replaces the owner's state wholesale with the precomputed values; for NoChanges
            // these equal what the owner already had, so only the watermark moves.
            owner._system = _system;
            owner._entries = _entries;
            owner._start = _start;
            owner.Count = _count;
            owner.RetainedCommitBytes = _bytes;
            owner._revision = _after;
            _writer.LastPublication = _source;
            // Marks the preparation spent so Validate reports StaleSource on any second commit
            // attempt.
            _consumed = true;
            return status;
        }
    }

    internal void RequireWriter(TerrainDomainWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Rejects writers whose Owner was cleared, that belong to another journal, or that are no
        // longer the registered instance for their domain.
        if (!ReferenceEquals(writer.Owner, this)
            || !_writers.TryGetValue(writer.Domain, out TerrainDomainWriter? active)
            || !ReferenceEquals(active, writer))
        {
            throw new InvalidOperationException("Terrain writer is foreign, retired or replaced.");
        }
    }
}
