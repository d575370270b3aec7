using System;
using System.Collections.Generic;

namespace GarleZa.Net;

/// <summary>
/// The host domain's bounded in-memory index of vessel art PNGs by hash (§11.13), filled from the art
/// each vessel carries. Entries are held against a byte and an entry ceiling and evicted least recently
/// used first, preferring paintings that no live vessel still carries.
/// </summary>
internal sealed class HostArtIndex
{
    /// <summary>The byte ceiling for held art (§11.17): 64 MiB.</summary>
    internal const long MaximumBytes = 67_108_864;

    /// <summary>The explicit entry ceiling (§11.17), so many tiny hashes cannot evade the byte budget
    /// through their per-entry overhead.</summary>
    internal const int MaximumEntries = 1024;

    /// <summary>A bound on the vessels recorded as carrying one painting; the oldest link is dropped past it.</summary>
    private const int MaximumVesselsPerPainting = 64;

    /// <summary>Bounds the per-vessel links table (§11.17): once it is full, departed vessels are removed in
    /// one pass, and a table that is still at the bound is cleared.</summary>
    private const int MaximumTrackedVessels = 4096;

    /// <summary>
    /// Queried during eviction and while pruning the links table.
    /// </summary>
    private readonly Func<string, bool> _vesselLive;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>The art hashes last indexed per vessel.</summary>
    private readonly Dictionary<string, string[]> _vesselArt = new(StringComparer.Ordinal);
    private long _bytes;
    private long _clock;

    internal HostArtIndex(Func<string, bool> vesselLive)
    {
        _vesselLive = vesselLive;
    }

    internal int Count => _entries.Count;
    internal long ApproximateBytes => _bytes;

    /// <summary>Whether a hash is held, without marking it used.</summary>
    internal bool Contains(string hash) => _entries.ContainsKey(hash);

    /// <summary>
    /// Admits a vessel's art into the index (§11.17). Paintings the vessel no longer carries lose its
    /// backlink, and every painting it carries now is held and linked to it.
    /// </summary>
    internal void Index(string vesselId, VesselArtWire.EncodedVessel art)
    {
        if (_vesselArt.TryGetValue(vesselId, out string[]? previous))
        {
            // Backlinks are removed only for paintings this vessel no longer carries. The
            // paintings stay held.
            foreach (string hash in previous)
            {
                if (Array.IndexOf(art.ArtHashes, hash) < 0 && _entries.TryGetValue(hash, out Entry? left))
                    left.Vessels.Remove(vesselId);
            }
        }
        else if (_vesselArt.Count >= MaximumTrackedVessels)
        {
            // Only a vessel not yet tracked can trigger pruning. Clearing the table leaves each
            // entry's vessel links intact.
            ForgetDepartedVessels();
        }
        _vesselArt[vesselId] = art.ArtHashes;
        // ArtHashes and Art are read as parallel arrays of equal length.
        for (int index = 0; index < art.ArtHashes.Length; index++)
            Add(vesselId, art.ArtHashes[index], art.Art[index]);
    }

    /// <summary>Removes vessels that are no longer live from the links table and clears the table if it is
    /// still at the bound afterwards. Held paintings are unaffected.</summary>
    private void ForgetDepartedVessels()
    {
        var departed = new List<string>();
        foreach ((string id, _) in _vesselArt)
        {
            if (!_vesselLive(id))
                departed.Add(id);
        }
        foreach (string id in departed)
            _vesselArt.Remove(id);
        if (_vesselArt.Count >= MaximumTrackedVessels)
            _vesselArt.Clear();
    }

    /// <summary>Returns a stored PNG for a hash, refreshing its recency.</summary>
    internal bool TryGet(string hash, out string png)
    {
        if (!_entries.TryGetValue(hash, out Entry? entry))
        {
            // A miss yields an empty string and false.
            png = "";
            return false;
        }
        entry.UsedAt = ++_clock;
        png = entry.Png;
        return true;
    }

    private void Add(string vesselId, string hash, string png)
    {
        if (!_entries.TryGetValue(hash, out Entry? entry))
        {
            long cost = VesselArtWire.ArtCache.Cost(png);
            // A painting costing more than the whole budget is neither held nor linked.
            if (cost > MaximumBytes) return;
            // The Count check stops eviction on an empty index.
            while (_entries.Count > 0 && (_entries.Count >= MaximumEntries || _bytes + cost > MaximumBytes))
                Evict();
            entry = new Entry(png, cost);
            _entries.Add(hash, entry);
            _bytes += cost;
        }
        // _clock only increases, so recency values never tie.
        entry.UsedAt = ++_clock;
        if (!entry.Vessels.Contains(vesselId))
        {
            // Past 64 links, the oldest link is dropped.
            if (entry.Vessels.Count >= MaximumVesselsPerPainting)
                entry.Vessels.RemoveAt(0);
            entry.Vessels.Add(vesselId);
        }
    }

    /// <summary>
    /// Evicts the least recently used painting no live vessel still carries; when every held painting is
    /// carried, the least recently used overall (§11.17). Liveness is checked entry by entry, and links to
    /// vessels that are no longer live are removed in passing.
    /// </summary>
    private void Evict()
    {
        string? stale = null, carried = null;
        long staleUsed = long.MaxValue, carriedUsed = long.MaxValue;
        // This is a single pass. Liveness is checked, and links pruned, only for entries older
        // than the current stale candidate.
        foreach ((string hash, Entry entry) in _entries)
        {
            if (entry.UsedAt < carriedUsed)
            {
                carried = hash;
                carriedUsed = entry.UsedAt;
            }
            if (entry.UsedAt < staleUsed && !CarriedByLiveVessel(entry))
            {
                stale = hash;
                staleUsed = entry.UsedAt;
            }
        }
        // Callers evict only from a non-empty index, so carried is set.
        string victim = stale ?? carried!;
        _bytes -= _entries[victim].Cost;
        _entries.Remove(victim);
    }

    private bool CarriedByLiveVessel(Entry entry)
    {
        int live = 0;
        // Compacts in place, keeping the order of the live links.
        for (int index = 0; index < entry.Vessels.Count; index++)
        {
            if (_vesselLive(entry.Vessels[index]))
                entry.Vessels[live++] = entry.Vessels[index];
        }
        entry.Vessels.RemoveRange(live, entry.Vessels.Count - live);
        return live > 0;
    }

    private sealed class Entry
    {
        internal readonly string Png;
        internal readonly long Cost;
        internal readonly List<string> Vessels = [];
        internal long UsedAt;

        public Entry(string png, long cost)
        {
            Png = png;
            Cost = cost;
        }
    }
}
