/*
 * Stores a boolean flag per vessel id and lets callers keep a Mirror struct that caches one
 * lookup. Every change made through these methods increments one shared version counter, which
 * invalidates all mirrors at once. The vessel overloads trust a matching mirror, otherwise use the
 * dictionary and refresh the mirror. SimFastPaths.Disabled forces the dictionary path.
 */
using System.Collections.Generic;

namespace GarleZa.Core.Sim;

/// <summary>
/// Per-vessel flag map with a caller-held <see cref="Mirror"/> cache that is
/// validated against the map's version counter.
/// </summary>
internal sealed class VesselFlagMap
{
    /// <summary>
    /// Writes made directly to Map leave the version unchanged, so Touch must follow them or
    /// mirrors keep returning stale values.
    /// </summary>
    public Dictionary<string, bool> Map { get; } = new Dictionary<string, bool>();
    private int _version;

    public int Count => Map.Count;

    public void Touch()
    {
        _version++;
    }

    public void Clear()
    {
        Map.Clear();
        _version++;
    }

    public void Add(string id, bool value)
    {
        Map.Add(id, value);
        _version++;
    }

    public void Set(string id, bool value)
    {
        Map[id] = value;
        _version++;
    }

    public void Remove(string id)
    {
        if (Map.Remove(id))
            _version++;
    }

    public bool TryGet(Vessel vessel, ref Mirror mirror, out bool value)
    {
        if (!SimFastPaths.Disabled && ReferenceEquals(mirror.Owner, this)
            && mirror.Version == _version)
        {
            value = mirror.State == 1;
            return mirror.State >= 0;
        }
        bool present = Map.TryGetValue(vessel.Id, out value);
        mirror.Owner = this;
        mirror.Version = _version;
        // State 1 means true, 0 false, -1 absent; an absent id stores -1, so the next call at the
        // same version returns false without a lookup.
        mirror.State = present ? (sbyte)(value ? 1 : 0) : (sbyte)-1;
        return present;
    }

    public void Set(Vessel vessel, ref Mirror mirror, bool value)
    {
        sbyte v = value ? (sbyte)1 : (sbyte)0;
        // Repeating an unchanged value leaves the version alone, so other mirrors stay valid.
        if (!SimFastPaths.Disabled && ReferenceEquals(mirror.Owner, this)
            && mirror.Version == _version && mirror.State == v)
            return;
        Map[vessel.Id] = value;
        _version++;
        mirror.Owner = this;
        mirror.Version = _version;
        mirror.State = v;
    }

    public void Remove(Vessel vessel, ref Mirror mirror)
    {
        if (!SimFastPaths.Disabled && ReferenceEquals(mirror.Owner, this)
            && mirror.Version == _version && mirror.State < 0)
            return;
        if (Map.Remove(vessel.Id))
            _version++;
        mirror.Owner = this;
        mirror.Version = _version;
        mirror.State = -1;
    }

    internal struct Mirror
    {
        public VesselFlagMap? Owner;
        public int Version;
        public sbyte State;
    }
}
