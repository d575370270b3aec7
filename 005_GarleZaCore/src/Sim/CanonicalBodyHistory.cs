/*
 * Keeps a bounded, replayable history of one immutable celestial environment revision as a chain
 * of indexed knots, each holding every body's motion at one time. Cursors, keyed by nonzero domain
 * ids, each hold an anchor knot and a current segment. Advance first reuses a segment from the
 * cursor, a round-robin cache or another cursor. Otherwise it starts from the latest known knot at
 * or before the requested time and integrates forward in bounded steps on one shared scratch
 * ephemeris. Checkpoints capture this state, and restoring one first validates that all knots form
 * one consistent, time-ordered sequence.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>Lifetime-bounded cursor into one immutable celestial environment revision.</summary>
internal sealed class CanonicalBodyHistory
{
    /// <summary>
    /// Upper limit and default for maxSteps in Advance, so one call creates at most this many new
    /// knots.
    /// </summary>
    internal const int MaximumStepsPerCall = 8;
    /// <summary>
    /// Largest body count the constructor accepts; it also bounds the per-body terms of the byte
    /// reservation.
    /// </summary>
    internal const int MaximumBodies = 1024;
    /// <summary>
    /// Largest ring-buffer size accepted both by the constructor and by checkpoint validation.
    /// </summary>
    private const int MaximumCacheCapacity = 4096;
    internal const int MaximumCursors = 256;
    /// <summary>
    /// Per-body and per-frame byte estimates are combined into bytesPerKnot when the constructor
    /// computes ReservedProducerBytes.
    /// </summary>
    private const int ReservedBytesPerBody = 64;

    private const int ReservedBytesPerFrame = 256;
    // Mutable and snapshot solver workspaces are reserved separately so a start
    // failure cannot depend on first-use backing growth or arrival.
    private const int ReservedWorkspaceBytesPerBody = 768;
    private readonly CanonicalBodyCatalog _catalog;
    private readonly CanonicalBodyKnot _origin;
    /// <summary>
    /// Live cursors by domain; RequireOwned treats membership here as proof of ownership, and
    /// capacity is checked against _maximumCursors.
    /// </summary>
    private readonly Dictionary<ulong, CanonicalBodyCursor> _cursors = new();
    /// <summary>
    /// The only mutable integrator state; every knot after the origin is built from it after a
    /// StepTo.
    /// </summary>
    private readonly BodyEphemeris _scratch = new();
    /// <summary>
    /// Highest-index knot produced so far; Advance only ever moves it forward.
    /// </summary>
    private CanonicalBodyKnot _head;
    /// <summary>
    /// Knot whose state _scratch currently holds, letting Advance skip a Restore when it continues
    /// from the same knot.
    /// </summary>
    private CanonicalBodyKnot _scratchAt;
    private readonly CanonicalBodySegment?[] _cache;
    private readonly int _maximumCursors;
    /// <summary>
    /// Ring-buffer slot the next produced segment overwrites.
    /// </summary>
    private int _nextCache;

    internal CanonicalBodyHistoryCheckpoint CaptureCheckpoint()
    {
        // A faulted history cannot be checkpointed; Advance and CreateCursor also refuse to work
        // once Faulted is set.
        if (Faulted)
        {
            throw new InvalidOperationException("Cannot checkpoint failed canonical history.");
        }
        var cursors = new CanonicalBodyCursorCheckpoint[_cursors.Count];
        int index = 0;
        foreach (CanonicalBodyCursor cursor in _cursors.Values)
        {
            cursors[index++] = new CanonicalBodyCursorCheckpoint(
                cursor.Domain, cursor.Anchor, cursor.Segment);
        }
        // Sorting by domain makes the cursor order independent of dictionary enumeration order.
        Array.Sort(cursors, static (a, b) => a.Domain.CompareTo(b.Domain));
        return new CanonicalBodyHistoryCheckpoint(_catalog, _origin, _head,
            _cache.Length, _maximumCursors, Array.AsReadOnly(cursors));
    }

    internal CanonicalBodyCursor CursorFor(ulong domain)
    {
        // Unknown domains throw instead of returning null, so callers can rely on a non-null
        // cursor.
        if (!_cursors.TryGetValue(domain, out CanonicalBodyCursor? cursor))
        {
            throw new ArgumentException("Canonical history has no cursor for this domain.", nameof(domain));
        }
        return cursor;
    }

    internal static CanonicalBodyHistory RestoreCheckpoint(
        CanonicalBodyHistoryCheckpoint checkpoint,
        long maximumBytes = 8L << 20)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        // Validation runs before construction, so no history object exists for a checkpoint that
        // fails any check.
        ValidateCheckpoint(checkpoint);
        return new CanonicalBodyHistory(checkpoint, maximumBytes);
    }

    /// <summary>
    /// Chains through the public constructor with a seed rebuilt from the origin snapshot, which
    /// validates the bounds and byte budget. It then replaces the catalog and knots with the
    /// checkpoint's own instances, so cursor segments, whose catalog validation required to be this
    /// exact reference, stay consistent.
    /// </summary>
    private CanonicalBodyHistory(CanonicalBodyHistoryCheckpoint checkpoint,
        long maximumBytes)
        : this(checkpoint.Catalog.System, RestoreSeed(checkpoint),
            checkpoint.Catalog.Revision, checkpoint.CacheCapacity,
            checkpoint.MaximumCursors, maximumBytes)
    {
        _catalog = checkpoint.Catalog;
        _origin = checkpoint.Origin;
        _head = checkpoint.Head;
        // The chained constructor left _scratch at the origin state, so marking it as positioned
        // at _origin is accurate.
        _scratchAt = _origin;
        foreach (CanonicalBodyCursorCheckpoint entry in checkpoint.Cursors)
        {
            _cursors.Add(entry.Domain, new CanonicalBodyCursor(
                this, entry.Domain, entry.Anchor, entry.Segment));
        }
    }

    private static BodyEphemeris RestoreSeed(CanonicalBodyHistoryCheckpoint checkpoint)
    {
        BodyEphemeris seed = new();
        // Mu multipliers are restored before the snapshot, the same order the public constructor
        // uses on _scratch.
        seed.RestoreMuScales(checkpoint.Catalog.System, checkpoint.Catalog.Multipliers);
        seed.Restore(checkpoint.Catalog.System, checkpoint.Origin.Snapshot);
        return seed;
    }

    private static void ValidateCheckpoint(CanonicalBodyHistoryCheckpoint checkpoint)
    {
        // Revision 0 is rejected, just as in the constructor, and the origin must carry index 0.
        if (checkpoint.Catalog is null || checkpoint.Origin is null
            || checkpoint.Head is null || checkpoint.Cursors is null
            || checkpoint.Catalog.Revision == 0
            || checkpoint.CacheCapacity is < 1 or > MaximumCacheCapacity
            || checkpoint.MaximumCursors is < 1 or > MaximumCursors
            || checkpoint.Cursors.Count > checkpoint.MaximumCursors
            || checkpoint.Origin.Index != 0)
        {
            throw new ArgumentException("Invalid canonical history checkpoint.");
        }
        // One graph, not a disconnected list of valid edges, must describe the
        // complete history: catalog-bound coordinates and no conflicting knots.
        SortedDictionary<ulong, CanonicalBodyKnot> knots = new();
        // Checks one knot: its index must not be past the head, its time must be finite, and it
        // must list one entry per catalog body in catalog order with finite position and velocity.
        // A root body, meaning one with no parent that is not a barycenter, must sit exactly at
        // zero with zero velocity.
        void AddKnot(CanonicalBodyKnot? knot)
        {
            if (knot is null || knot.Index > checkpoint.Head.Index
                || !double.IsFinite(knot.Time)
                || knot.Snapshot.Bodies.Count != checkpoint.Catalog.System.Bodies.Count)
            {
                throw new ArgumentException("Invalid canonical history knot.");
            }
            IReadOnlyList<BodyMotionSnapshot> bodies = knot.Snapshot.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                BodyMotionSnapshot body = bodies[i];
                if (!checkpoint.Catalog.TryIndex(body.BodyId, out int catalogIndex)
                    || catalogIndex != i || !double.IsFinite(body.Position.X)
                    || !double.IsFinite(body.Position.Y)
                    || !double.IsFinite(body.Velocity.X)
                    || !double.IsFinite(body.Velocity.Y))
                {
                    throw new ArgumentException("Invalid canonical history motion.");
                }
                CelestialBody model = checkpoint.Catalog.System.ById(body.BodyId);
                if (model.Parent is null && !model.IsBarycenter
                    && (!body.Position.Equals(Vec2D.Zero)
                        || !body.Velocity.Equals(Vec2D.Zero)))
                {
                    throw new ArgumentException("Canonical root body moved.");
                }
            }
            // The same index may be reached through several cursors; every copy must match bit for
            // bit, and only the first is kept.
            if (knots.TryGetValue(knot.Index, out CanonicalBodyKnot? existing))
            {
                if (BitConverter.DoubleToInt64Bits(existing.Time)
                        != BitConverter.DoubleToInt64Bits(knot.Time))
                {
                    throw new ArgumentException("Canonical history knots disagree.");
                }
                for (int i = 0; i < bodies.Count; i++)
                {
                    BodyMotionSnapshot a = bodies[i], b = existing.Snapshot.Bodies[i];
                    if (a.BodyId != b.BodyId || !Same(a.Position.X, b.Position.X)
                        || !Same(a.Position.Y, b.Position.Y)
                        || !Same(a.Velocity.X, b.Velocity.X)
                        || !Same(a.Velocity.Y, b.Velocity.Y))
                    {
                        throw new ArgumentException("Canonical history motion disagrees.");
                    }
                }
            }
            else
            {
                knots.Add(knot.Index, knot);
            }
        }

        // Collects domains to reject duplicates across cursor entries.
        HashSet<ulong> domains = new();
        AddKnot(checkpoint.Origin);
        AddKnot(checkpoint.Head);
        foreach (CanonicalBodyCursorCheckpoint entry in checkpoint.Cursors)
        {
            // Domain 0 is reserved as invalid; an anchor may not lie past its segment's end knot.
            if (entry is null || entry.Domain == 0 || !domains.Add(entry.Domain)
                || entry.Anchor is null || entry.Segment is null
                || entry.Segment.Start is null || entry.Segment.End is null
                || !ReferenceEquals(entry.Segment.Catalog, checkpoint.Catalog)
                || entry.Anchor.Index > entry.Segment.End.Index)
            {
                throw new ArgumentException("Invalid canonical cursor checkpoint.");
            }
            // A segment is either one knot (equal indices) or two adjacent indices; the MaxValue
            // test keeps Start.Index + 1 from wrapping to 0.
            if (entry.Segment.Start.Index != entry.Segment.End.Index
                && (entry.Segment.Start.Index == ulong.MaxValue
                    || entry.Segment.End.Index != entry.Segment.Start.Index + 1))
            {
                throw new ArgumentException("Invalid canonical cursor interval.");
            }
            AddKnot(entry.Anchor);
            AddKnot(entry.Segment.Start);
            AddKnot(entry.Segment.End);
        }
        // Knots are visited in index order, so this requires time to rise strictly with index;
        // indices 0, 1 and 2 at times 0, 60 and 60 fail at index 2.
        double previousTime = double.NegativeInfinity;
        foreach (CanonicalBodyKnot knot in knots.Values)
        {
            if (knot.Time <= previousTime)
            {
                throw new ArgumentException("Canonical history knots are not ordered.");
            }
            previousTime = knot.Time;
        }
    }

    /// <summary>
    /// Bitwise equality: 0.0 and -0.0 count as different, matching the exact comparison used for
    /// knot times.
    /// </summary>
    private static bool Same(double a, double b)
        => BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);

    /// <summary>
    /// Number of filled cache slots; it saturates at the cache length once the ring wraps.
    /// </summary>
    internal int CachedCount { get; private set; }
    internal long ReservedProducerBytes { get; }
    internal bool Faulted { get; private set; }
    internal double HeadTime => _head.Time;
    internal ulong Revision => _catalog.Revision;
    internal GravityParameters Gravity => _catalog.Gravity;
    internal CanonicalBodyCatalog Catalog => _catalog;

    /// <summary>Creates an empty history above one immutable initial revision.</summary>
    internal CanonicalBodyHistory(SolarSystem system, BodyEphemeris initial,
        ulong revision, int cacheCapacity = 64, int maximumCursors = 32,
        long maximumBytes = 8L << 20)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(initial);
        // Revision 0 is reserved as invalid, and the initial ephemeris must already be seeded for
        // this system.
        if (revision == 0 || !initial.IsSeededFor(system))
        {
            throw new ArgumentException("Canonical environment binding is invalid.");
        }
        if (cacheCapacity is < 1 or > MaximumCacheCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(cacheCapacity));
        }
        if (maximumCursors is < 1 or > MaximumCursors)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCursors));
        }
        int bodyCount = system.Bodies.Count;
        if (bodyCount is < 1 or > MaximumBodies)
        {
            throw new ArgumentException("Celestial numerical work budget exceeded.", nameof(system));
        }
        // Each segment holds two immutable knots for every body. Both cache and
        // every possible cursor are reserved before construction retains data.
        long bytesPerKnot = ReservedBytesPerFrame
            + (long)ReservedBytesPerBody * bodyCount;
        // Reserves two knots per cache segment, three per possible cursor and four more, plus
        // per-body workspace and 1024 bytes. For example, 10 bodies with the defaults give
        // bytesPerKnot 256 + 640 = 896 and 228 × 896 + 7,680 + 1,024 = 212,992 bytes.
        ReservedProducerBytes = ((long)cacheCapacity * 2 + (long)maximumCursors * 3 + 4)
            * bytesPerKnot + (long)ReservedWorkspaceBytesPerBody * bodyCount + 1024;
        if (maximumBytes < ReservedProducerBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }
        // The catalog and the origin knot are both derived from this one capture, so they describe
        // the same state.
        BodyEphemerisSnapshot snapshot = initial.Capture();
        IReadOnlyDictionary<string, double> multipliers = initial.CaptureMuScales();
        _scratch.RestoreMuScales(system, multipliers);
        _scratch.Restore(system, snapshot);
        _catalog = new CanonicalBodyCatalog(system, revision, snapshot, multipliers);
        _origin = new CanonicalBodyKnot(0, _scratch);
        _head = _scratchAt = _origin;
        _cache = new CanonicalBodySegment[cacheCapacity];
        _maximumCursors = maximumCursors;
    }

    internal CanonicalBodyCursor CreateCursor(ulong domain)
    {
        // Domain checks come before the fault and capacity checks, so a duplicate domain reports
        // an argument error even on a full or faulted history.
        if (domain == 0 || _cursors.ContainsKey(domain))
        {
            throw new ArgumentException("Domain already has a cursor or is invalid.", nameof(domain));
        }
        if (Faulted || _cursors.Count == _maximumCursors)
        {
            throw new InvalidOperationException("Canonical history cannot admit another cursor.");
        }
        // A new cursor starts with a zero-length segment at the origin, so its first Advance
        // searches from index 0 upward.
        var cursor = new CanonicalBodyCursor(this, domain, _origin,
            new CanonicalBodySegment(_catalog, _origin, _origin));
        _cursors.Add(domain, cursor);
        return cursor;
    }

    internal void Release(CanonicalBodyCursor cursor)
    {
        RequireOwned(cursor);
        _cursors.Remove(cursor.Domain);
        // Clearing Owner makes any later call with this object fail RequireOwned even if the
        // domain is reused.
        cursor.Owner = null;
        cursor.Anchor = null!;
        cursor.Segment = null!;
    }

    /// <summary>
    /// Never integrates; searches the cursor's own segment, then the cache, then other cursors'
    /// segments, and reports the first segment containing evalTime.
    /// </summary>
    internal bool TryRead(CanonicalBodyCursor cursor, double evalTime,
        out CanonicalBodySegment? source)
    {
        RequireOwned(cursor);
        source = null;
        // Non-finite times and times before the cursor's retained range are simply reported as
        // unreadable.
        if (!double.IsFinite(evalTime) || evalTime < cursor.RetainedFrom)
        {
            return false;
        }
        if (cursor.Segment.Contains(evalTime))
        {
            source = cursor.Segment;
            return true;
        }
        foreach (CanonicalBodySegment? segment in _cache)
        {
            if (segment is not null && segment.Contains(evalTime))
            {
                source = segment;
                return true;
            }
        }
        // Restart bracket knots are cursor-owned immutable records, not foreign
        // producer state. Sharing them proves edges without rerunning a segment.
        foreach (CanonicalBodyCursor other in _cursors.Values)
        {
            if (other.Segment.Contains(evalTime))
            {
                source = other.Segment;
                return true;
            }
        }
        return false;
    }

    internal CanonicalBodyAdvance Advance(CanonicalBodyCursor cursor, double evalTime,
        int maxSteps = MaximumStepsPerCall, double maxMilliseconds = 2.0,
        WorkBudgetClock? clock = null)
    {
        RequireOwned(cursor);
        if (!double.IsFinite(evalTime)) throw new ArgumentOutOfRangeException(nameof(evalTime));
        if (maxSteps is < 1 or > MaximumStepsPerCall)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSteps));
        }
        if (!double.IsFinite(maxMilliseconds) || maxMilliseconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxMilliseconds));
        }
        if (Faulted)
        {
            throw new InvalidOperationException("Canonical environment integration failed.");
        }
        // An evaluation time before the cursor's retained range is reported as a status, not as an
        // exception.
        if (evalTime < cursor.RetainedFrom)
        {
            return new CanonicalBodyAdvance(CanonicalBodyAdvanceStatus.BeforeRetention, 0, 0);
        }
        // A known segment is adopted with zero steps reported, so repeated reads of cached times
        // cost no integration.
        if (TryRead(cursor, evalTime, out CanonicalBodySegment? known))
        {
            cursor.Segment = known!;
            return new CanonicalBodyAdvance(CanonicalBodyAdvanceStatus.Ready, 0, 0);
        }

        // Highest-index knot at or before evalTime among all knots this history still references.
        CanonicalBodyKnot knot = FindStart(cursor, evalTime);
        WorkBudgetClock timeSource = clock ?? WorkBudgetClock.Real;
        long startedAt = timeSource.Start();
        int steps = 0;
        int integrationSteps = 0;
        try
        {
            // Restoring only when _scratch sits elsewhere lets consecutive Advance calls continue
            // integration without reloading state.
            if (!ReferenceEquals(_scratchAt, knot))
            {
                _scratch.Restore(_catalog.System, knot.Snapshot);
                _scratchAt = knot;
            }
            // An exact hit on a knot needs no stepping; a zero-length segment on that knot is
            // enough.
            if (evalTime == knot.Time)
            {
                cursor.Segment = new CanonicalBodySegment(_catalog, knot, knot);
                return new CanonicalBodyAdvance(CanonicalBodyAdvanceStatus.Ready, 0, 0);
            }
            while (steps < maxSteps)
            {
                if (knot.Index == ulong.MaxValue)
                {
                    throw new InvalidOperationException("Canonical celestial sequence exhausted.");
                }
                // Each step spans the smaller of the two ephemeris limits; a non-finite or
                // non-advancing target would loop forever, so it throws instead.
                double target = knot.Time + Math.Min(
                    _scratch.MaxStepSeconds, _scratch.MaxAdvanceSeconds);
                if (!double.IsFinite(target) || target <= knot.Time)
                {
                    throw new InvalidOperationException(
                        "Canonical celestial clock cannot advance at this epoch.");
                }
                // StepTo's return value is accumulated as the integrator's internal step count,
                // reported separately from knots produced.
                integrationSteps += _scratch.StepTo(target, true);
                // Preserve a base on which the same immutable environment
                // revision can be inserted during resample reconciliation.
                var nextKnot = new CanonicalBodyKnot(knot.Index + 1, _scratch);
                var segment = new CanonicalBodySegment(_catalog, knot, nextKnot);
                // Overwrites the oldest slot; with capacity 64, the 65th segment replaces slot 0.
                _cache[_nextCache] = segment;
                _nextCache = (_nextCache + 1) % _cache.Length;
                CachedCount = Math.Min(CachedCount + 1, _cache.Length);
                cursor.Segment = segment;
                _scratchAt = nextKnot;
                // Re-integrating below the head from an older knot leaves _head unchanged.
                if (nextKnot.Index > _head.Index) _head = nextKnot;
                ++steps;
                if (segment.Contains(evalTime))
                {
                    return new CanonicalBodyAdvance(
                        CanonicalBodyAdvanceStatus.Ready, steps, integrationSteps);
                }
                knot = nextKnot;
                // A call whose bounded timestep names a farther epoch should
                // yield instead of accumulating an unbounded latency tail.
                if (timeSource.ElapsedMilliseconds(startedAt, 0, steps) >= maxMilliseconds)
                {
                    break;
                }
            }
        }
        catch
        {
            // A failed step may leave _scratch out of step with _scratchAt, so the whole history
            // is marked faulted before rethrowing.
            Faulted = true;
            throw;
        }
        // Pending means the step or time budget ran out first; a later call resumes from the
        // newest knot through FindStart.
        return new CanonicalBodyAdvance(CanonicalBodyAdvanceStatus.Pending, steps,
            integrationSteps);
    }

    internal void RetainFrom(CanonicalBodyCursor cursor, double minimumTime)
    {
        RequireOwned(cursor);
        // The new lower bound must lie within the cursor's current retained and ready range.
        if (!double.IsFinite(minimumTime) || minimumTime < cursor.RetainedFrom
            || minimumTime > cursor.ReadyThrough)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumTime));
        }
        // The anchor moves to the latest known knot at or before minimumTime, which becomes this
        // cursor's baseline for FindStart.
        cursor.Anchor = FindStart(cursor, minimumTime);
        // Orphaned immutable segments are ordinary immediately-collectible
        // objects. There is no retirement record or idle purge to expire.
    }

    /// <summary>
    /// Starts from the cursor's anchor as the fallback and scans every knot still referenced by
    /// cursors, the cache and the head. It keeps the highest index whose time is at or before the
    /// target, which is also the latest such time because times rise with index.
    /// </summary>
    private CanonicalBodyKnot FindStart(CanonicalBodyCursor cursor, double time)
    {
        CanonicalBodyKnot best = cursor.Anchor;
        Consider(cursor.Segment.Start, time, ref best);
        Consider(cursor.Segment.End, time, ref best);
        Consider(_head, time, ref best);
        foreach (CanonicalBodyCursor other in _cursors.Values)
        {
            Consider(other.Anchor, time, ref best);
            Consider(other.Segment.Start, time, ref best);
            Consider(other.Segment.End, time, ref best);
        }
        foreach (CanonicalBodySegment? segment in _cache)
        {
            if (segment is not null)
            {
                Consider(segment.Start, time, ref best);
                Consider(segment.End, time, ref best);
            }
        }
        return best;
    }

    private static void Consider(CanonicalBodyKnot candidate, double time,
        ref CanonicalBodyKnot best)
    {
        // Strictly greater index means that on a tie the candidate found first is kept.
        if (candidate.Time <= time && candidate.Index > best.Index)
        {
            best = candidate;
        }
    }

    internal void RequireOwned(CanonicalBodyCursor cursor)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        // Requires both that the cursor points back to this history and that the registered entry
        // for its domain is this exact instance, so released or foreign cursors are rejected.
        if (!ReferenceEquals(cursor.Owner, this)
            || !_cursors.TryGetValue(cursor.Domain, out CanonicalBodyCursor? owned)
            || !ReferenceEquals(owned, cursor))
        {
            throw new ArgumentException("Cursor does not belong to this history.", nameof(cursor));
        }
    }
}

/// <summary>Result of one caller-owned bounded history advancement request.</summary>
internal readonly record struct CanonicalBodyAdvance(
    CanonicalBodyAdvanceStatus Status, int Steps, int IntegrationSteps);

/// <summary>
/// Plain data; RestoreCheckpoint validates every field before any of it is used to build a history.
/// </summary>
internal sealed record CanonicalBodyHistoryCheckpoint(
    CanonicalBodyCatalog Catalog,
    CanonicalBodyKnot Origin,
    CanonicalBodyKnot Head,
    int CacheCapacity,
    int MaximumCursors,
    IReadOnlyList<CanonicalBodyCursorCheckpoint> Cursors);
