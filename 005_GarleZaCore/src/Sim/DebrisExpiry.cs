using System.Runtime.InteropServices;

namespace GarleZa.Core.Sim;

/// <summary>
/// Tracks how long each debris vessel has existed and removes debris older than a
/// given lifetime through the world's clear-debris pass, a limited number per pass.
/// The bookkeeping collections are reused between scans to avoid allocations.
/// </summary>
public sealed class DebrisExpiry
{
    /// <summary>
    /// Simulation seconds between two scans for expired debris.
    /// </summary>
    public const double SweepIntervalSeconds = 1.0;

    /// <summary>Maximum number of pieces removed by one clear-debris pass started by <see cref="Step"/>.</summary>
    public const int MaxPerSweep = 32;
    private readonly Dictionary<string, Entry> _ages = new();
    private readonly List<string> _stale = [];
    private readonly HashSet<string> _due = [];

    /// <summary>Selects debris marked as due, within the pass budget and allowed by the host filter.</summary>
    private readonly Func<Vessel, bool> _isDue;
    private Func<Vessel, bool> _allowed;
    private double _nextSweep = double.NegativeInfinity;
    private int _stamp;
    private int _budget;

    public DebrisExpiry()
    {
        // Built once so each pass reuses the same delegate. It is stateful: every true answer
        // spends one unit of _budget, so at most MaxPerSweep pieces are selected per pass.
        _isDue = vessel =>
        {
            // The budget is tested first, so the host filter is not called once the budget is
            // spent. A null filter allows everything.
            if (_budget <= 0 || !_due.Contains(vessel.Id) || _allowed != null && !_allowed(vessel))
            {
                return false;
            }

            _budget--;
            return true;
        };
    }

    public int Tracked => _ages.Count;

    /// <summary>Pieces removed by this tracker so far.</summary>
    public int Removed { get; private set; }

    /// <summary>
    /// Advances the expiry bookkeeping and removes debris that has existed longer than
    /// <paramref name="lifetimeSeconds"/>, unless it has crew aboard or is pinned by a
    /// rope or grabber (see <see cref="IsPinned"/>). A non-positive lifetime clears
    /// all tracking and removes nothing.
    ///
    /// Scans run at most once per <see cref="SweepIntervalSeconds"/> of simulation time.
    /// A pass removes at most <see cref="MaxPerSweep"/> pieces; while a clear-debris
    /// pass is in progress, later calls continue it instead of scanning again.
    /// </summary>
    public int Step(WorldState world, double lifetimeSeconds,
                    Func<Vessel, bool> allowed = null)
    {
        // Written as a negated comparison so a NaN lifetime also takes this branch.
        if (!(lifetimeSeconds > 0d))
        {
            if (_ages.Count > 0) _ages.Clear();
            _nextSweep = double.NegativeInfinity;
            return 0;
        }

        var removed = 0;
        // A pass still running is continued with this call's filter, and no new scan happens until
        // it ends.
        if (world.ClearDebrisInProgress)
        {
            _allowed = allowed;
            removed += Process(world);
            return removed;
        }

        var now = world.SimTime;

        // The clock can move backwards (e.g. after a load); restart the schedule.
        if (now < _nextSweep - SweepIntervalSeconds)
        {
            _nextSweep = double.NegativeInfinity;
        }

        if (now < _nextSweep) return 0;
        // Scheduled from now rather than from the previous deadline, so a long stall gives one
        // scan, not a burst of catch-up scans.
        _nextSweep = now + SweepIntervalSeconds;

        Sweep(world, now, lifetimeSeconds);

        if (_due.Count == 0) return 0;

        _allowed = allowed;
        _budget = MaxPerSweep;
        world.BeginClearDebris(_isDue, null);
        removed += Process(world);
        return removed;
    }

    private int Process(WorldState world)
    {
        var removedBefore = world.ClearDebrisRemovedCount;
        // Batch size is unbounded here; the per-pass limit comes from the budget in _isDue.
        world.ProcessClearDebrisBatch(int.MaxValue, null);
        var removedNow = world.ClearDebrisRemovedCount - removedBefore;
        if (removedNow > 0) Removed += removedNow;

        // _due stays filled while the pass runs, because later Process calls still select from it.
        if (!world.ClearDebrisInProgress) _due.Clear();
        return removedNow;
    }

    private void Sweep(WorldState world, double now, double lifetime)
    {
        // Entries not stamped with this value by the loop below belong to debris that is gone.
        _stamp++;
        _due.Clear();

        var vessels = world.Vessels;
        for (var i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            if (vessel.Kind != VesselKind.Debris) continue;

            ref var entry = ref CollectionsMarshal.GetValueRefOrAddDefault(_ages, vessel.Id, out var wasPresent);
            // A first-seen time later than now means the clock moved back, so the age restarts
            // instead of going negative.
            if (!wasPresent || entry.FirstSeen > now) entry.FirstSeen = now;
            entry.Stamp = _stamp;

            // Age counts from the first scan that saw the piece. With a 60 s lifetime and first
            // sight at 10.4, it is due from the first scan at 70.4 or later.
            if (now - entry.FirstSeen < lifetime) continue;
            if (!VesselKindPolicy.HasCrewAboard(vessel) && !IsPinned(world, vessel))
            {
                _due.Add(vessel.Id);
            }
        }

        // Keys are collected first because the dictionary cannot be changed while it is
        // enumerated.
        _stale.Clear();
        foreach (var pair in _ages)
        {
            if (pair.Value.Stamp != _stamp) _stale.Add(pair.Key);
        }

        for (var i = 0; i < _stale.Count; i++) _ages.Remove(_stale[i]);
    }

    /// <summary>
    /// True when <paramref name="vessel"/> is part of a rope pair, has grabber anchors
    /// of its own, or is the target of another vessel's grabber anchor.
    /// </summary>
    internal static bool IsPinned(WorldState world, Vessel vessel)
    {
        var pairs = world.RopePairs;
        for (var i = 0; i < pairs.Count; i++)
        {
            if (pairs[i].VesselIdA == vessel.Id || pairs[i].VesselIdB == vessel.Id) return true;
        }

        var vessels = world.Vessels;
        for (var i = 0; i < vessels.Count; i++)
        {
            var anchors = vessels[i].State.GrabberAnchors;
            if (anchors.Count == 0) continue;

            // A vessel holding its own anchors is pinned even when none targets it.
            if (ReferenceEquals(vessels[i], vessel)) return true;

            foreach (var anchor in anchors.Values)
            {
                if (anchor.TargetVesselId == vessel.Id) return true;
            }
        }

        return false;
    }

    private struct Entry
    {
        public double FirstSeen;
        public int Stamp;
    }
}
