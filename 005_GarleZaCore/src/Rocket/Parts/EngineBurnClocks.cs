/*
 * Tracks, per engine id, how long the engine has been firing. Each Advance overload reads the
 * stored entry, or a zeroed one for an unseen id, and passes it to Step. Step updates the entry,
 * stores it back and returns the seconds. Retain drops ids that are not in the kept set.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// How long each engine in this fitting has been firing.
/// </summary>
public sealed class EngineBurnClocks
{
    private readonly Dictionary<string, Entry> _entries = new();

    /// <summary>
    /// Seconds firing, without advancing.
    /// </summary>
    public bool TryGet(string id, out double seconds)
    {
        if (_entries.TryGetValue(id, out var entry))
        {
            seconds = entry.Seconds;
            return true;
        }

        seconds = 0;
        return false;
    }

    /// <summary>
    /// Restarts on each firing edge: firing ticks of 0.1 s give 0.1, 0.2, 0.3; any non-firing tick
    /// zeroes the clock, and the next firing tick starts again from 0.1.
    /// </summary>
    public double Advance(string id, bool firing, double dt)
    {
        _entries.TryGetValue(id, out var entry);
        return Step(id, entry, firing, !firing || !entry.Held, dt);
    }

    /// <summary>
    /// Advances the clock, restarting it while the motions are at rest.
    /// </summary>
    public double Advance(string id, bool firing, bool motionsAtRest, double dt)
    {
        _entries.TryGetValue(id, out var entry);
        return Step(id, entry, firing, motionsAtRest, dt);
    }

    private double Step(string id, Entry entry, bool firing, bool resets, double dt)
    {
        // A negative or NaN step adds nothing.
        if (dt < 0 || double.IsNaN(dt)) dt = 0;

        // When not firing and not at rest, the else branch keeps counting; only the motionsAtRest
        // overload can reach that case.
        if (!firing && resets) { entry.Seconds = 0d; entry.Held = false; }
        else
        {
            if (resets) entry.Seconds = 0d;
            entry.Seconds += dt;
            entry.Held = true;
        }

        // Entry is a struct, so the edited copy must be written back or the change is lost.
        _entries[id] = entry;
        return entry.Seconds;
    }

    public void Retain(HashSet<string> keep)
    {
        List<string>? drop = null;
        foreach (var id in _entries.Keys)
            if (!keep.Contains(id))
                (drop ??= []).Add(id);
        if (drop is not null)
            foreach (var id in drop)
                _entries.Remove(id);
    }

    private struct Entry
    {
        public double Seconds;
        public bool Held;
    }
}
