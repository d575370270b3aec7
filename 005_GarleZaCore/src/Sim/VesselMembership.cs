using System;
using System.Collections.Generic;

namespace GarleZa.Core.Sim;

/// <summary>
/// Membership for <see cref="WorldState"/> with a versioned id index. The list stays the
/// authoritative order; the index is derived state, rebuilt lazily once lookups keep
/// arriving at a version it has not yet indexed.
/// </summary>
internal sealed class VesselMembership
{
    private readonly HashSet<Vessel> _set = new();

    public bool Contains(Vessel vessel) => _set.Contains(vessel);

    public int Version => _version;

    public void EnsureCapacity(int capacity) => _set.EnsureCapacity(capacity);

    /// <summary>
    /// Every call bumps the version even when the set is unchanged, which marks the index stale.
    /// </summary>
    public bool Add(Vessel vessel)
    {
        _version++;
        return _set.Add(vessel);
    }

    public bool Remove(Vessel vessel)
    {
        _version++;
        return _set.Remove(vessel);
    }

    public void Clear()
    {
        _version++;
        _set.Clear();
    }

    /// <summary>
    /// The list passed in must change only alongside Add, Remove or Clear, or the index can go
    /// stale unnoticed.
    /// </summary>
    public Vessel? ById(List<Vessel> ordered, string id)
    {
        if (SimFastPaths.Disabled)
        {
            for (int i = 0; i < ordered.Count; i++)
                if (ordered[i].Id == id) return ordered[i];
            return null;
        }
        // After a membership change, scan linearly for a few calls before rebuilding
        // the index; any change resets the count.
        if (_indexedVersion != _version)
        {
            if (_scannedVersion != _version)
            {
                _scannedVersion = _version;
                _scansSinceChange = 0;
            }
            // Each version gets up to 8 linear scans; the ninth lookup builds the index.
            if (_scansSinceChange < ScansBeforeIndex)
            {
                _scansSinceChange++;
                for (int i = 0; i < ordered.Count; i++)
                    if (ordered[i].Id == id) return ordered[i];
                return null;
            }
        }
        Dictionary<string, Vessel> index = _byId ??= new Dictionary<string, Vessel>(StringComparer.Ordinal);
        if (_indexedVersion != _version)
        {
            index.Clear();
            for (int i = 0; i < ordered.Count; i++)
                index.TryAdd(ordered[i].Id, ordered[i]);
            _indexedVersion = _version;
        }
        return index.TryGetValue(id, out Vessel? found) ? found : null;
    }

    private const int ScansBeforeIndex = 8;
    private int _version;
    private Dictionary<string, Vessel>? _byId;
    /// <summary>
    /// Starting at -1 means version 0 begins unindexed.
    /// </summary>
    private int _indexedVersion = -1;
    private int _scansSinceChange;
    private int _scannedVersion = -1;
}
