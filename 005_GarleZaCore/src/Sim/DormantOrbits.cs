/*
 * Tracks which vessels count as dormant in the current tick so that propagation and probes can
 * skip them. BeginCheck bumps a stamp, MarkDormant and MarkAwake set per-slot entries during the
 * scan, and EndCheck records the vessel-list membership version. A vessel is dormant only while
 * its cached record names this instance and the current stamp. Skips, ImpactClearRails and
 * SkipsEntryProbe read parallel per-slot arrays and rebuild them from the records when the arrays
 * were invalidated or membership changed.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Per-tick set of vessels whose settled orbit lets propagation skip them. A vessel is dormant
/// while its cached <see cref="Record"/> names this owner and the current check stamp; the mask
/// over the world's vessel list is rebuilt whenever it was invalidated or membership changed.
/// </summary>
internal sealed class DormantOrbits
{
    /// <summary>Thread-local switch that disables dormancy skips within a scope.</summary>
    [ThreadStatic]
    private static bool t_disabled;

    /// <summary>
    /// Dormancy is off if either this thread's scope flag or the global fast-path switch is set.
    /// </summary>
    internal static bool Disabled => t_disabled || SimFastPaths.Disabled;

    internal static Scope Disable() => new(true);

    internal readonly struct Scope : IDisposable
    {
        private readonly bool _previous;

        /// <summary>
        /// The scope saves the prior flag and restores it on Dispose, so nested scopes unwind in
        /// reverse order.
        /// </summary>
        internal Scope(bool disabled)
        {
            _previous = t_disabled;
            t_disabled = disabled;
        }

        public void Dispose() => t_disabled = _previous;
    }

    internal struct Record
    {
        public DormantOrbits? Owner;
        public long Stamp;
        public RailsState Rails;
        public GridBlueprint Blueprint;
        public VesselKind Kind;
        public MutationClock? Clock;
        public long ClockValue;
        public double Lowest;
        public double SlowestSquared;
        public double ImpactLowest;
        public double ImpactMaxSpeed;
        public bool ImpactClear; // whether `Rails` is the independently resolved analytic clear
        public bool EntryClear;
        public long RetryCheck;
        /// <summary>
        /// Index is the vessel's slot in the world list; Rebuild refreshes it.
        /// </summary>
        public int Index;
    }

    private readonly WorldState _world;
    /// <summary>
    /// Indexed by position in the world's vessel list. It grows to the larger of the needed count
    /// and double its length, and never shrinks.
    /// </summary>
    private bool[] _mask = Array.Empty<bool>();
    internal int Rebuilds { get; private set; }
    /// <summary>
    /// The impact and entry arrays run parallel to _mask, and FitImpact keeps them at least as long
    /// as it.
    /// </summary>
    private RailsState?[] _impactRails = Array.Empty<RailsState?>();
    private double[] _impactSpeed = Array.Empty<double>();
    private bool[] _entryClear = Array.Empty<bool>();
    /// <summary>
    /// The slot count of the last fitted population, used to clear rails left beyond a smaller one.
    /// </summary>
    private int _impactLength;
    private readonly List<(CelestialBody body, double bound)> _impactBodies = new();
    private int _maskMembership;
    private bool _maskValid;
    private int _count;
    /// <summary>
    /// Bumped by BeginCheck and WakeAll, so every record carrying an older stamp stops counting at
    /// once without being touched.
    /// </summary>
    private long _stamp;

    internal DormantOrbits(WorldState world) => _world = world;

    internal int Count => _count;

    internal long Check => _stamp;

    internal bool IsDormant(Vessel vessel)
    {
        var caches = vessel.Caches;
        // Both the owner and the stamp must match, so a record left by another instance or an
        // earlier check does not count.
        return caches is not null && ReferenceEquals(caches.Dormancy.Owner, this)
            && caches.Dormancy.Stamp == _stamp;
    }

    internal bool Skips(int index)
    {
        // With nothing dormant, no rebuild is needed and no slot skips.
        if (_count == 0)
        {
            return false;
        }

        // The mask depends only on slot identity and membership, so it is rebuilt only when it
        // was invalidated or the vessel list changed.
        if (!_maskValid || _maskMembership != _world.MembershipVersion)
        {
            Rebuild();
        }

        return _mask[index];
    }

    internal RailsState? ImpactClearRails(int index, out double maxSpeed)
    {
        // maxSpeed stays NaN when no vessel is dormant. Rails are returned only for slots marked
        // impact-clear.
        maxSpeed = double.NaN;
        if (_count == 0)
        {
            return null;
        }

        if (!_maskValid || _maskMembership != _world.MembershipVersion)
        {
            Rebuild();
        }

        maxSpeed = _impactSpeed[index];
        return _impactRails[index];
    }

    /// <summary>
    /// True only for a dormant slot whose impact-clear rails were recorded.
    /// </summary>
    internal bool SkipsImpact(int index) => ImpactClearRails(index, out _) is not null;

    internal bool SkipsEntryProbe(int index)
    {
        if (_count == 0)
        {
            return false;
        }

        if (!_maskValid || _maskMembership != _world.MembershipVersion)
        {
            Rebuild();
        }

        return _entryClear[index];
    }

    internal void NoteImpactBound(CelestialBody body, double bound)
        => _impactBodies.Add((body, bound));

    internal bool ImpactBoundsHold(WorldState state)
    {
        foreach (var (body, bound) in _impactBodies)
        {
            // The negated comparison makes a NaN bound fail too. An empty list holds trivially.
            if (!(RailsImpactResolver.ConservativeContactBound(state, body) <= bound))
            {
                return false;
            }
        }

        return true;
    }

    internal bool SkipsUnchanged(int index, Vessel vessel)
    {
        // The result equals Skips for that slot.
        if (!Skips(index))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Starts a new check: every mark from the previous stamp lapses. Call once per tick before the scan.
    /// </summary>
    internal void BeginCheck()
    {
        _stamp++;
        _count = 0;
        _maskValid = false;
        _impactBodies.Clear();
        var count = _world.Vessels.Count;
        if (_mask.Length < count)
        {
            // For example, a length of 4 with 5 vessels grows to 8. Slots are written by the scan
            // or by Rebuild.
            _mask = new bool[Math.Max(count, 2 * _mask.Length)];
        }

        FitImpact(count);
    }

    private void FitImpact(int count)
    {
        if (_impactRails.Length < _mask.Length)
        {
            // Resizing to _mask.Length keeps the parallel arrays aligned with the mask.
            Array.Resize(ref _impactRails, _mask.Length);
            Array.Resize(ref _impactSpeed, _mask.Length);
            Array.Resize(ref _entryClear, _mask.Length);
        }

        // Only the part of the previous population this one does not overwrite can be stale.
        if (_impactLength > count)
        {
            // If the previous population had 10 slots and this one has 7, rails in slots 7 to 9
            // are cleared.
            Array.Clear(_impactRails, count, _impactLength - count);
        }

        _impactLength = count;
    }

    internal void MarkDormant(int index, Vessel vessel, VesselCaches caches, bool impactClear)
    {
        var clock = vessel.State.ConfigClock;
        // The vessel's config clock is pointed at it, and the field is written only when it
        // differs.
        if (!ReferenceEquals(clock.DormantWatch, vessel))
        {
            clock.DormantWatch = vessel;
        }

        caches.Dormancy.Owner = this;
        caches.Dormancy.Stamp = _stamp;
        caches.Dormancy.Index = index;
        caches.Dormancy.ImpactClear = impactClear;
        _mask[index] = true;
        // Rails are exposed only when the caller vouched that they are impact-clear; otherwise the
        // slot stays null.
        _impactRails[index] = impactClear ? caches.Dormancy.Rails : null;
        _impactSpeed[index] = caches.Dormancy.ImpactMaxSpeed;
        _entryClear[index] = caches.Dormancy.EntryClear;
        _count++;
    }

    /// <summary>
    /// Retracts the mark <see cref="MarkDormant"/> planted for this slot and releases the record's owner.
    /// </summary>
    internal void MarkAwake(int index, VesselCaches? caches)
    {
        // The owner is released only if this instance holds the record, so another instance's mark
        // survives.
        if (caches is not null && ReferenceEquals(caches.Dormancy.Owner, this))
        {
            caches.Dormancy.Owner = null;
        }

        _mask[index] = false;
        _impactRails[index] = null;
        _entryClear[index] = false;
    }

    internal void EndCheck()
    {
        // Stamps the mask with the membership it was built for, so later queries trust it until
        // the vessel list changes.
        _maskMembership = _world.MembershipVersion;
        _maskValid = true;
    }

    internal void Wake(Vessel vessel)
    {
        if (!IsDormant(vessel))
        {
            return;
        }

        // Clearing the owner makes IsDormant false immediately, whatever happens to the mask.
        var caches = vessel.Caches!;
        caches.Dormancy.Owner = null;
        var index = caches.Dormancy.Index;
        var active = _world.Vessels;
        // The fast path needs a current mask whose recorded slot still holds this vessel and is
        // marked. The uint cast rejects both negative and too-large indices.
        if (_maskValid && _maskMembership == _world.MembershipVersion
            && (uint)index < (uint)active.Count && ReferenceEquals(active[index], vessel)
            && _mask[index])
        {
            _mask[index] = false;
            _impactRails[index] = null;
            _entryClear[index] = false;
            _count--;
            return;
        }

        // Otherwise the next query rebuilds from the records, which now omit this vessel.
        _maskValid = false;
    }

    internal void WakeAll()
    {
        if (_count == 0)
        {
            return;
        }

        // Bumping the stamp lapses every record at once instead of visiting each vessel.
        _stamp++;
        _count = 0;
        _maskValid = false;
    }

    private void Rebuild()
    {
        var all = _world.Vessels;
        if (_mask.Length < all.Count)
        {
            _mask = new bool[Math.Max(all.Count, 2 * _mask.Length)];
        }

        FitImpact(all.Count);
        int count = 0;
        for (int i = 0; i < all.Count; i++)
        {
            var vessel = all[i];
            // Rebuild recounts dormant vessels from the records themselves and refreshes each
            // one's slot index to match the current list.
            var dormant = IsDormant(vessel);
            _mask[i] = dormant;
            _impactRails[i] = null;
            _entryClear[i] = false;
            if (dormant)
            {
                ref var dormancy = ref vessel.Caches!.Dormancy;
                _entryClear[i] = dormancy.EntryClear;
                if (dormancy.ImpactClear)
                {
                    _impactRails[i] = dormancy.Rails;
                    _impactSpeed[i] = dormancy.ImpactMaxSpeed;
                }

                vessel.Caches!.Dormancy.Index = i;
                count++;
            }
        }

        Rebuilds++;
        _count = count;
        _maskMembership = _world.MembershipVersion;
        _maskValid = true;
    }
}
