using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

// A bounded ring of full-world snapshots, each stamped with its sim clock
// and with the unbroken real clock at capture.
public sealed class RewindBuffer(
    int capacity = 30,
    double minSpacingSeconds = 1.0d,
    double railsWarpMinRealSpacingSeconds = 0.5d,
    double minRealSpacingSeconds = 0.5d,
    // Age-of-oldest retention: entries are trimmed while the SECOND-oldest
    // is older than the horizon, so the oldest kept entry is the snapshot
    // "just outside" the window. Infinity = unbounded.
    double retainSimSeconds = double.PositiveInfinity,
    double retainRealSeconds = double.PositiveInfinity)
{
    // Vehicle-count-proportional spacing: on heavy scenes each capture is
    // proportionally expensive, so a snapshot's sim-time spacing stretches
    // with the vessel count, capped at MaxSpacingStretch. At or below the
    // threshold the multiplier is exactly 1.0.
    public const int SpacingStretchVesselThreshold = 24;
    public const double MaxSpacingStretch = 4.0d;

    // Sim-time spacing target for the next snapshot, stretched with the
    // vessel count (1.0 at/below SpacingStretchVesselThreshold).
    private double SpacingFor(WorldState state)
    {
        // Example with a 1 s base: 48 vessels stretch the spacing to 2 s, while 120 vessels would
        // stretch it 5× but are capped at 4 s.
        int count = state.Vessels.Count;
        if (count <= SpacingStretchVesselThreshold)
        {
            return _minSpacingSeconds;
        }

        double stretch = count / (double)SpacingStretchVesselThreshold;
        if (stretch > MaxSpacingStretch)
        {
            stretch = MaxSpacingStretch;
        }

        return _minSpacingSeconds * stretch;
    }

    private readonly int _capacity = capacity;
    private readonly double _minSpacingSeconds = minSpacingSeconds;
    private readonly double _railsWarpMinRealSpacingSeconds = railsWarpMinRealSpacingSeconds;
    private readonly double _minRealSpacingSeconds = minRealSpacingSeconds;
    private readonly double _retainSimSeconds = retainSimSeconds;
    private readonly double _retainRealSeconds = retainRealSeconds;
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Evicted entries are kept for reuse, and their WorldState becomes the next capture target.
    /// </summary>
    private readonly Stack<Entry> _spare = [];
    private readonly RewindFrameScratch _scratch = new();

    // Real seconds since the last stored snapshot; infinity while none is
    // stored.
    private double _realClock;
    private double _realSecondsSinceLastSnapshot = double.PositiveInfinity;

    public double? LatestSimTime
    {
        // Entries stay in ascending sim time, so the last is the newest and the first the oldest.
        get { return _entries.Count == 0 ? null : _entries[_entries.Count - 1].SimTime; }
    }

    public double? EarliestSimTime
    {
        get { return _entries.Count == 0 ? (double?)null : _entries[0].SimTime; }
    }

    public int Count { get { return _entries.Count; } }

    // The unbroken REAL clock, advanced by the real deltas passed to
    // MaybePush.
    public double RealClock
    {
        get { return _realClock; }
        set { _realClock = value; }
    }

    public double? LatestRealStamp
    {
        get { return _entries.Count == 0 ? (double?)null : _entries[_entries.Count - 1].RealStamp; }
    }

    public double? EarliestRealStamp
    {
        get { return _entries.Count == 0 ? (double?)null : _entries[0].RealStamp; }
    }

    /// <summary>
    /// Moves sim keys only and leaves real stamps in place. A uniform shift keeps the order.
    /// </summary>
    public void ShiftKeys(double delta)
    {
        for (int i = 0; i < _entries.Count; i++)
        {
            _entries[i].SimTime += delta;
        }
    }

    public void MaybePush(
        WorldState state,
        double realDeltaSeconds = double.PositiveInfinity)
    {
        // A non-finite delta, the default, marks an untimed push: the real clock stays put and
        // both real-time floors below are skipped. A zero or negative delta advances nothing but
        // still counts as timed.
        bool realTimed = double.IsFinite(realDeltaSeconds);
        if (realTimed && realDeltaSeconds > 0.0d)
        {
            _realClock += realDeltaSeconds;
        }

        if (realTimed && realDeltaSeconds > 0.0d)
        {
            // Counting starts from this delta when the counter is infinite, since adding to
            // infinity would keep it infinite.
            _realSecondsSinceLastSnapshot = double.IsFinite(_realSecondsSinceLastSnapshot)
                ? _realSecondsSinceLastSnapshot + realDeltaSeconds
                : realDeltaSeconds;
        }

        double simTime = state.SimTime;
        double? latest = LatestSimTime;

        // Sim-time spacing first; fast warp additionally uses its own real
        // floor below, so the buffer is not re-cloned every tick.
        if (latest.HasValue
            && simTime - latest.Value < SpacingFor(state))
        {
            return;
        }

        // A sim time that went backwards already fails the spacing test. This still rejects equal
        // or earlier times when spacing is zero or negative, keeping keys strictly ascending.
        if (latest.HasValue && simTime <= latest.Value)
        {
            return;
        }

        // Above 10× time scale, captures are also held to the warp real-time floor.
        if (latest.HasValue
            && realTimed
            && state.TimeScale > 10.0d
            && _realSecondsSinceLastSnapshot < _railsWarpMinRealSpacingSeconds)
        {
            return;
        }

        // General real-time floor: on timed pushes, two captures are never closer than this many
        // real seconds.
        if (latest.HasValue
            && realTimed
            && _realSecondsSinceLastSnapshot < _minRealSpacingSeconds)
        {
            return;
        }

        // Evict before adding so the count stays within capacity. The Count > 0 test stops the
        // loop on an empty list when capacity is 0 or less.
        while (_entries.Count >= _capacity && _entries.Count > 0)
        {
            Entry dropped = _entries[0];
            _entries.RemoveAt(0);
            Recycle(dropped);
        }

        // Read after eviction: this is the newest surviving snapshot, or null for the first
        // capture.
        WorldState? previous = _entries.Count > 0
            ? _entries[_entries.Count - 1].State
            : null;

        if (_spare.Count > 0)
        {
            // Cannibalise a recycled snapshot — its lists and vessel objects
            // are reused, so steady-state capture stops allocating.
            Entry entry = _spare.Pop();
            entry.State = state.SnapshotForRewind(entry.State, previous, _scratch);
            entry.SimTime = simTime;
            entry.RealStamp = _realClock;
            _entries.Add(entry);
        }
        else
        {
            _entries.Add(new Entry
            {
                State = state.SnapshotForRewind(null, previous, _scratch),
                SimTime = simTime,
                RealStamp = _realClock,
            });
        }

        // Restarts the counter that the real-time floors read.
        _realSecondsSinceLastSnapshot = 0.0d;

        // Age-of-oldest retention: drop from the FRONT while the
        // second-oldest is older than both retain horizons, so the oldest
        // kept entry stays the one predecessor "just outside" the window.
        while (_entries.Count > 1
            && _entries[1].SimTime <= simTime - _retainSimSeconds
            && _entries[1].RealStamp <= _realClock - _retainRealSeconds)
        {
            // Example: with a 34 s horizon at sim time 100 s, the first entry goes if the second
            // sits at 66 s or earlier and is just as old in real time. Infinite horizons never
            // trim.
            Entry dropped = _entries[0];
            _entries.RemoveAt(0);
            Recycle(dropped);
        }

        while (_entries.Count > _capacity)
        {
            // Only reachable with capacity below 1, since eviction above already makes room. These
            // entries are not recycled.
            _entries.RemoveAt(0);
        }
    }

    private void Recycle(Entry entry)
    {
        // Spares plus live entries are kept under capacity. Any surplus entry is left to the
        // garbage collector.
        if (_spare.Count + _entries.Count < _capacity)
        {
            _spare.Push(entry);
        }
    }

    // The most recent snapshot at or before targetSimTime, or null if all
    // retained snapshots are after the target.
    public WorldState? LookupBefore(double targetSimTime)
    {
        return KeyBefore(targetSimTime, out WorldState? state) is null ? null : state;
    }

    // LookupBefore, also returning the chosen snapshot's key — so the
    // combined lookup (RewindHistory.LookupBefore) can compare the two
    // tiers' keys.
    public double? KeyBefore(double targetSimTime, out WorldState? state)
    {
        Entry? best = null;
        foreach (Entry entry in _entries)
        {
            // The early break relies on ascending sim order.
            if (entry.SimTime > targetSimTime)
            {
                break;
            }

            best = entry;
        }

        state = best?.State;
        return best?.SimTime;
    }

    // The newest snapshot whose REAL stamp is <= the target, also
    // returning the chosen stamp.
    public double? RealStampBefore(double targetRealClock, out WorldState? state)
    {
        Entry? best = null;
        foreach (Entry entry in _entries)
        {
            // The early break assumes stamps rise along the list, as each capture stamps the
            // current real clock.
            if (entry.RealStamp > targetRealClock)
            {
                break;
            }

            best = entry;
        }

        state = best?.State;
        return best?.RealStamp;
    }

    // Drop snapshots after the given sim time. The entry at-or-below the
    // target survives as the restore point.
    public void ClearAfter(double simTime)
    {
        // The first pass counts survivors so the spare budget below is measured against the final
        // live count.
        int retained = 0;
        for (int i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].SimTime <= simTime)
            {
                retained++;
            }
        }

        int kept = 0;
        for (int i = 0; i < _entries.Count; i++)
        {
            Entry entry = _entries[i];
            if (entry.SimTime <= simTime)
            {
                _entries[kept++] = entry;
            }
            else if (_spare.Count + retained < _capacity)
            {
                // Removed entries beyond that budget are dropped rather than recycled.
                _spare.Push(entry);
            }
        }

        _entries.RemoveRange(kept, _entries.Count - kept);
        if (_entries.Count == 0)
        {
            // With nothing left, the next timed push is free of the real-time floors.
            _realSecondsSinceLastSnapshot = double.PositiveInfinity;
        }
    }

    // Drops every stored snapshot together with the recycled ones and the
    // capture scratch.
    public void Clear()
    {
        // The real clock is left as it is; RewindHistory.Clear resets it.
        _entries.Clear();
        _spare.Clear();
        _scratch.Clear();
        _realSecondsSinceLastSnapshot = double.PositiveInfinity;
    }

    private sealed class Entry
    {
        public double SimTime { get; set; }

        // The unbroken real clock at capture; real-seconds retrieval keys
        // on it.
        public double RealStamp { get; set; }

        /// <summary>
        /// Always assigned before an entry is added to the list.
        /// </summary>
        public WorldState State { get; set; } = null!;
    }
}

// Reusable identity/temp storage for snapshot capture.
internal sealed class RewindFrameScratch
{
    internal const int MaxSpareStates = 64;

    internal void Clear()
    {
        ById.Clear();
        PreviousById.Clear();
        SpareStates.Clear();
        Order.Clear();
        PilotAutomations.Clear();
        PilotInputs.Clear();
    }

    /// <summary>
    /// Vessel ids compare ordinally.
    /// </summary>
    internal Dictionary<string, Vessel> ById { get; } = new Dictionary<string, Vessel>(StringComparer.Ordinal);
    internal Dictionary<string, Vessel> PreviousById { get; } = new Dictionary<string, Vessel>(StringComparer.Ordinal);

    internal Stack<VesselState> SpareStates { get; } = [];
    internal List<Vessel> Order { get; } = [];

    // Pilot dedup sets, keyed by reference identity.
    internal HashSet<IFlightAutomation> PilotAutomations { get; } =
        new(ReferenceEqualityComparer.Instance);

    internal HashSet<ControlInput> PilotInputs { get; } =
        new(ReferenceEqualityComparer.Instance);
}

// Two-tier snapshot history behind one face:
//   - SHORT tier — raw snapshots at the vessel-count-proportional
//     sim-time spacing (1 s at/below 24 vessels, stretching above),
//     covering the REWIND-UNDO reach.
//   - LONG tier — a coarse ladder of 15 s sim / 12.5 s real strides
//     covering the REWIND-REVERT reach.
// Lookups pick the newest snapshot at or before the target across both
// tiers.
public sealed class RewindHistory
{
    // Short tier: raw snapshots at the vessel-count-proportional spacing.
    public const int ShortCapacity = 34;
    /// <summary>
    /// Used as the short tier's sim spacing and both of its real floors, giving an undo reach of 34
    /// × 1 s = 34 s.
    /// </summary>
    public const double ShortRealSpacingSeconds = 1.0d;

    // REWIND-UNDO reach: the short tier's capacity times its spacing.
    public const double UndoReachRealSeconds = ShortCapacity * ShortRealSpacingSeconds;

    // Long tier: 16 strides of 15 s sim = 240 s, with a 200 s real reach.
    internal const int LongCapacity = 16;
    internal const double LongSpacingSeconds = 15.0d;
    /// <summary>
    /// 16 × 12.5 s = 200 s, matching RevertReachRealSeconds.
    /// </summary>
    internal const double LongRealSpacingSeconds = 12.5d;

    public const double RevertReachRealSeconds = 200.0d;
    public const double RevertReachSimSeconds = LongCapacity * LongSpacingSeconds;

    public void ShiftKeys(double delta)
    {
        Short.ShiftKeys(delta);
        Long.ShiftKeys(delta);
    }

    /// <summary>
    /// Retention matches the 34 s reach on both clocks, and capacity 34 also caps it.
    /// </summary>
    public RewindBuffer Short { get; } = new(
        ShortCapacity,
        ShortRealSpacingSeconds,
        ShortRealSpacingSeconds,
        ShortRealSpacingSeconds,
        retainSimSeconds: ShortCapacity * ShortRealSpacingSeconds,
        retainRealSeconds: ShortCapacity * ShortRealSpacingSeconds);

    // Reach tier: 15 s sim strides and a 12.5 s real stride hold the
    // REWIND-REVERT material through real warp at modest per-snapshot cost.
    public RewindBuffer Long { get; } = new RewindBuffer(
        LongCapacity,
        LongSpacingSeconds,
        LongRealSpacingSeconds,
        LongRealSpacingSeconds,
        retainSimSeconds: RevertReachSimSeconds,
        retainRealSeconds: RevertReachRealSeconds);

    public void MaybePush(
        WorldState state,
        double realDeltaSeconds = double.PositiveInfinity)
    {
        // Both tiers get the same real delta, so their real clocks advance together. RealClock
        // reads only Short.
        Short.MaybePush(state, realDeltaSeconds);
        Long.MaybePush(state, realDeltaSeconds);
    }

    public WorldState? LookupBefore(double targetSimTime)
    {
        return KeyBefore(targetSimTime, out WorldState? state) is null ? null : state;
    }

    // The latest sim time at or before target across both tiers.
    public double? SimTimeBefore(double targetSimTime)
    {
        return KeyBefore(targetSimTime, out _);
    }

    // The newest snapshot at or before target across both tiers.
    private double? KeyBefore(double targetSimTime, out WorldState? state)
    {
        // Tie-break favors the SHORT tier.
        double? shortKey = Short.KeyBefore(targetSimTime, out WorldState? shortState);
        double? longKey = Long.KeyBefore(targetSimTime, out WorldState? longState);
        // A tier with no candidate defers to the other; if both are empty the result is null.
        if (shortKey is null)
        {
            state = longState;
            return longKey;
        }

        if (longKey is null || shortKey.Value >= longKey.Value)
        {
            state = shortState;
            return shortKey;
        }

        state = longState;
        return longKey;
    }

    // The unbroken REAL clock: the short tier is the read-time source.
    public double RealClock => Short.RealClock;

    // Revert-reach retrieval: the newest snapshot at or before
    // `realSecondsAgo` of REAL history.
    public WorldState? LookupRealSecondsAgo(double realSecondsAgo)
    {
        // Example: with RealClock at 500 s, a request for 30 s ago targets stamp 470 s.
        return LookupAtRealStamp(RealClock - realSecondsAgo);
    }

    public WorldState? LookupAtRealStamp(double targetRealClock)
    {
        return RealKeyBefore(targetRealClock, out WorldState? state) is null ? null : state;
    }

    // Key retrieval on the unbroken real clock: the newest snapshot whose
    // real stamp is at or before the target, across both tiers, also
    // returning the chosen stamp.
    public double? RealStampBefore(double targetRealClock)
    {
        return RealKeyBefore(targetRealClock, out _);
    }

    private double? RealKeyBefore(double targetRealClock, out WorldState? state)
    {
        // Short preferred on ties.
        double? shortKey = Short.RealStampBefore(targetRealClock, out WorldState? shortState);
        double? longKey = Long.RealStampBefore(targetRealClock, out WorldState? longState);
        if (shortKey is null)
        {
            state = longState;
            return longKey;
        }

        if (longKey is null || shortKey.Value >= longKey.Value)
        {
            state = shortState;
            return shortKey;
        }

        state = longState;
        return longKey;
    }

    // A target REAL_SECONDS_AGO is answered by REAL time alone.
    public bool CanRewindRealSeconds(double realSecondsAgo)
    {
        // True exactly when RealStampBefore would find a snapshot, since each tier's first stamp
        // is its smallest.
        double target = RealClock - realSecondsAgo;
        double? shortEarliest = Short.EarliestRealStamp;
        double? longEarliest = Long.EarliestRealStamp;
        return (shortEarliest is not null && shortEarliest.Value <= target)
            || (longEarliest is not null && longEarliest.Value <= target);
    }

    public void ClearAfter(double simTime)
    {
        Short.ClearAfter(simTime);
        Long.ClearAfter(simTime);
        // The real clock is moved back to the newest surviving stamp, so later deltas continue
        // from the restore point. An empty tier counts as 0, and two empty tiers give 0.
        double clockRoot = Math.Max(
            Short.LatestRealStamp.GetValueOrDefault(),
            Long.LatestRealStamp.GetValueOrDefault());
        Short.RealClock = clockRoot;
        Long.RealClock = clockRoot;
    }

    public void Clear()
    {
        Short.Clear();
        Long.Clear();
        // Buffer Clear leaves the real clocks alone, so they are zeroed here.
        Short.RealClock = 0.0d;
        Long.RealClock = 0.0d;
    }

    public double? EarliestSimTime
    {
        get
        {
            double? shortEarliest = Short.EarliestSimTime;
            double? longEarliest = Long.EarliestSimTime;
            if (shortEarliest is null)
            {
                return longEarliest;
            }

            if (longEarliest is null)
            {
                return shortEarliest;
            }

            return Math.Min(shortEarliest.Value, longEarliest.Value);
        }
    }

    public double? LatestSimTime
    {
        get
        {
            double? shortLatest = Short.LatestSimTime;
            double? longLatest = Long.LatestSimTime;
            if (shortLatest is null)
            {
                return longLatest;
            }

            if (longLatest is null)
            {
                return shortLatest;
            }

            return Math.Max(shortLatest.Value, longLatest.Value);
        }
    }
}
