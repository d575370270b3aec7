/*
 * Keeps body motion history as knots, each a snapshot of every body's position and velocity at one
 * time, and joins two knots into a segment that interpolates any body between them with a cubic
 * Hermite curve. A window chains up to 64 contiguous segments from one catalog and picks the
 * segment for a time by binary search. A window request builds such a window across repeated Pump
 * calls, each asking the history to advance an owned cursor within a step and time budget, then
 * collecting the segment that covers the next needed time.
 */
namespace GarleZa.Core.Sim;

sealed record CanonicalBodyCursorCheckpoint(
    ulong Domain, CanonicalBodyKnot Anchor, CanonicalBodySegment Segment);

sealed class CanonicalBodyKnot
{
    internal ulong Index { get; }
    internal BodyEphemerisSnapshot Snapshot { get; }
    internal double Time => Snapshot.EvalTime;
    internal CanonicalBodyKnot(ulong index, BodyEphemeris ephemeris)
    {
        Index = index;
        Snapshot = ephemeris.Capture();
    }
    private CanonicalBodyKnot(ulong index, BodyEphemerisSnapshot snapshot)
    {
        Index = index;
        Snapshot = snapshot;
    }
    /// <summary>
    /// Rebuilds a knot from checkpoint data. It rejects a non-finite time, a body count outside 1
    /// to 1024, a blank or repeated id (ordinal, so case matters), and any non-finite position or
    /// velocity component; accepted entries go into a new read-only array.
    /// </summary>
    internal static CanonicalBodyKnot RestoreCheckpoint(ulong index, BodyEphemerisSnapshot snapshot)
    {
        if (!double.IsFinite(snapshot.EvalTime) || snapshot.Bodies.Count is < 1 or > 1024)
            throw new ArgumentException("Invalid canonical knot checkpoint.");
        var bodies = new BodyMotionSnapshot[snapshot.Bodies.Count];
        var names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < bodies.Length; i++)
        {
            var body = snapshot.Bodies[i];
            if (string.IsNullOrWhiteSpace(body.BodyId) || !names.Add(body.BodyId) ||
                !double.IsFinite(body.Position.X) || !double.IsFinite(body.Position.Y) ||
                !double.IsFinite(body.Velocity.X) || !double.IsFinite(body.Velocity.Y))
                throw new ArgumentException("Invalid canonical knot checkpoint state.");
            bodies[i] = body;
        }
        return new(index, new BodyEphemerisSnapshot
        {
            EvalTime = snapshot.EvalTime,
            Bodies = Array.AsReadOnly(bodies),
        });
    }
    internal Orbit.OrbitState State(int index)
    {
        var body = Snapshot.Bodies[index];
        return new(body.Position, body.Velocity);
    }
}

sealed class CanonicalBodySegment : Bodies.IBodyMotionSource
{
    private readonly CanonicalBodyCatalog _catalog;
    internal CanonicalBodyKnot Start { get; }
    internal CanonicalBodyKnot End { get; }
    internal double StartTime => Start.Time;
    internal double EndTime => End.Time;
    internal ulong Revision => _catalog.Revision;
    internal Bodies.GravityParameters Gravity => _catalog.Gravity;
    internal CanonicalBodyCatalog Catalog => _catalog;
    public bool AllowsAnalyticFallback => false;
    internal CanonicalBodySegment(CanonicalBodyCatalog catalog,
        CanonicalBodyKnot start, CanonicalBodyKnot end)
    {
        _catalog = catalog;
        Start = start;
        End = end;
    }
    internal bool Contains(double time) =>
        double.IsFinite(time) && time >= StartTime && time <= EndTime;
    /// <summary>
    /// Returns false outside the closed interval or for an id the catalog doesn't know. Exact
    /// endpoint times return the stored knot state, which also avoids dividing by a zero span when
    /// both knots share a time.
    /// </summary>
    public bool TryStateAtTime(string bodyId, double evalTime, out Orbit.OrbitState state)
    {
        state = default;
        if (!Contains(evalTime) || !_catalog.TryIndex(bodyId, out var index)) return false;
        if (evalTime == StartTime) { state = Start.State(index); return true; }
        if (evalTime == EndTime) { state = End.State(index); return true; }
        var p0 = Start.State(index);
        var p1 = End.State(index);
        double span = EndTime - StartTime;
        double dt = evalTime - StartTime;
        double alpha = dt / span;
        // dp is the position miss left by extrapolating v0 over the whole span, and dv the
        // velocity change scaled by span, so at alpha 1 the curve lands on p1 with velocity v1.
        // One axis with p0 0, v0 0, p1 1, v1 0 and span 1 gives a 3 and b -2; at alpha 0.5 the
        // position is 0.5 and the velocity 1.5.
        var dp = p1.Position - p0.Position - p0.Velocity * span;
        var dv = (p1.Velocity - p0.Velocity) * span;
        var a = dp * 3d - dv;
        var b = dv - dp * 2d;
        var q0 = p0.Position + p0.Velocity * dt + (a + b * alpha) * (alpha * alpha);
        var v0 = p0.Velocity + (a * 2d + b * (3d * alpha)) * (alpha / span);
        // Overflow in the curve is reported as a miss, not returned.
        if (!double.IsFinite(q0.X) || !double.IsFinite(q0.Y) ||
            !double.IsFinite(v0.X) || !double.IsFinite(v0.Y)) return false;
        state = new(q0, v0);
        return true;
    }
}

sealed class CanonicalBodyWindow : Bodies.IBodyMotionSource
{
    internal const int MaximumSegments = 64;
    private readonly CanonicalBodySegment[] _segments;
    internal CanonicalBodyCatalog Catalog { get; }
    internal double StartTime { get; }
    internal double EndTime { get; }
    internal int SegmentCount => _segments.Length;
    internal ReadOnlySpan<CanonicalBodySegment> CheckpointSegments => _segments;
    public bool AllowsAnalyticFallback => false;
    internal CanonicalBodyWindow(CanonicalBodyCatalog catalog, double startTime,
        double endTime, ReadOnlySpan<CanonicalBodySegment> segments)
    {
        // Segments must share this exact catalog instance, and each must start at the previous end
        // time and knot index. The first and last segments must cover the bounds; ToArray copies
        // the span, so the caller's buffer can change later.
        if (!double.IsFinite(startTime) || !double.IsFinite(endTime) || endTime < startTime ||
            segments.Length is < 1 or > MaximumSegments)
            throw new ArgumentException("Invalid canonical body window.");
        for (int i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            if (segment is null || !ReferenceEquals(segment.Catalog, catalog) ||
                (i > 0 && (segment.StartTime != segments[i - 1].EndTime ||
                           segment.Start.Index != segments[i - 1].End.Index)))
                throw new ArgumentException("Canonical body intervals are not contiguous.");
        }
        if (!segments[0].Contains(startTime) || !segments[^1].Contains(endTime))
            throw new ArgumentException("Canonical body intervals do not cover the window.");
        Catalog = catalog;
        StartTime = startTime;
        EndTime = endTime;
        _segments = segments.ToArray();
    }
    internal bool Contains(double time) =>
        double.IsFinite(time) && time >= StartTime && time <= EndTime;
    public bool TryStateAtTime(string bodyId, double evalTime, out Orbit.OrbitState state)
    {
        state = default;
        if (!Contains(evalTime)) return false;
        // Finds the first segment whose EndTime is not before evalTime, so a shared boundary goes
        // to the earlier segment: with [0,1], [1,2], [2,3] and time 2, it settles on [1,2] and
        // returns its end knot.
        int low = 0, high = _segments.Length - 1;
        while (low < high)
        {
            int middle = low + (high - low) / 2;
            if (_segments[middle].EndTime < evalTime) low = middle + 1;
            else high = middle;
        }
        return _segments[low].TryStateAtTime(bodyId, evalTime, out state);
    }
    internal BodyEphemerisSnapshot Capture(double time)
    {
        if (!Contains(time)) throw new ArgumentOutOfRangeException(nameof(time));
        // Ids and their order come from the first knot; one failed sample throws rather than
        // returning a partial snapshot.
        var bodyIds = _segments[0].Start.Snapshot.Bodies;
        var bodies = new BodyMotionSnapshot[bodyIds.Count];
        for (int i = 0; i < bodies.Length; i++)
        {
            if (!TryStateAtTime(bodyIds[i].BodyId, time, out var state))
                throw new InvalidOperationException("Canonical body sampling failed.");
            bodies[i] = new(bodyIds[i].BodyId, state.Position, state.Velocity);
        }
        return new BodyEphemerisSnapshot { EvalTime = time, Bodies = Array.AsReadOnly(bodies) };
    }
}

/// <summary>
/// Accumulates segments across Pump calls; _nextTime is the next time the history must cover, and
/// Result stays null until the window is complete.
/// </summary>
sealed class CanonicalBodyWindowRequest
{
    private readonly CanonicalBodyHistory _history;
    private readonly CanonicalBodyCursor _cursor;
    private readonly CanonicalBodySegment[] _segments = new CanonicalBodySegment[CanonicalBodyWindow.MaximumSegments];
    private int _count;
    private double _nextTime;
    internal double StartTime { get; }
    internal double EndTime { get; }
    internal CanonicalBodyWindow? Result { get; private set; }
    internal CanonicalBodyWindowRequest(CanonicalBodyHistory history,
        CanonicalBodyCursor cursor, double startTime, double endTime)
    {
        ArgumentNullException.ThrowIfNull(history);
        history.RequireOwned(cursor);
        if (!double.IsFinite(startTime) || !double.IsFinite(endTime) || endTime < startTime)
            throw new ArgumentException("Invalid canonical body window epoch.");
        _history = history;
        _cursor = cursor;
        StartTime = _nextTime = startTime;
        EndTime = endTime;
    }
    internal CanonicalBodyAdvance Pump(int maxSteps = 8, double maxMilliseconds = 2.0,
        WorkBudgetClock? clock = null)
    {
        _history.RequireOwned(_cursor);
        if (maxSteps is < 1 or > 8)
            throw new ArgumentOutOfRangeException(nameof(maxSteps));
        if (!double.IsFinite(maxMilliseconds) || maxMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxMilliseconds));
        // A finished request answers Ready with zero steps; a start before the cursor's retained
        // range is reported and never served.
        if (Result is not null) return new(CanonicalBodyAdvanceStatus.Ready, 0, 0);
        if (StartTime < _cursor.RetainedFrom)
            return new(CanonicalBodyAdvanceStatus.BeforeRetention, 0, 0);
        clock ??= WorkBudgetClock.Real;
        long started = clock.Start();
        int steps = 0, integration = 0;
        do
        {
            double elapsed = clock.ElapsedMilliseconds(started, 0, steps);
            // Hands over the remaining steps and the remaining time, floored at double.Epsilon so
            // the time limit stays positive even when spent.
            var step = _history.Advance(_cursor, _nextTime, maxSteps - steps,
                Math.Max(double.Epsilon, maxMilliseconds - elapsed), clock);
            steps += step.Steps;
            integration += step.IntegrationSteps;
            // Any non-Ready status ends this call with the counts so far; the next Pump resumes
            // from the same _nextTime with the segments kept.
            if (step.Status is not CanonicalBodyAdvanceStatus.Ready)
                return new(step.Status, steps, integration);
            if (!_history.TryRead(_cursor, _nextTime, out var segment))
                throw new InvalidOperationException("Ready canonical interval is missing.");
            // A segment ending exactly at StartTime adds nothing to a non-empty window and is
            // skipped; a zero-length window keeps it because it covers that instant.
            if (segment.EndTime > StartTime || StartTime == EndTime)
            {
                if (_count == _segments.Length) throw new InvalidOperationException(
                    "Canonical body window exceeds its interval budget.");
                _segments[_count++] = segment;
                if (segment.EndTime >= EndTime)
                {
                    // The window runs from the first kept segment's start to this segment's end,
                    // which can be wider than the requested bounds.
                    Result = new(_history.Catalog, _segments[0].StartTime,
                        segment.EndTime, _segments.AsSpan(0, _count));
                    return new(CanonicalBodyAdvanceStatus.Ready, steps, integration);
                }
            }
            // A segment includes its end time, so rereading there would return it again; the next
            // representable double moves the read into the following segment.
            _nextTime = Math.BitIncrement(segment.EndTime);
        } while (steps != maxSteps && clock.ElapsedMilliseconds(started, 0, steps) < maxMilliseconds);
        return new(CanonicalBodyAdvanceStatus.Pending, steps, integration);
    }
}
