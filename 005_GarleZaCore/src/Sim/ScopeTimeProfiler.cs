/*
 * Accumulates elapsed clock ticks, call counts, the longest single call and optionally allocated
 * bytes per scope name, plus the largest value reported per counter name. Measure hands out a
 * pooled Scope that stamps the start time. Disposing that scope feeds the elapsed ticks to
 * AddScope and pushes the object back on the free stack, so nothing is recorded until the scope is
 * disposed. When TracePasses is on, AddScope also keeps per-pass totals that BeginPass invalidates
 * lazily. PassSummary and Summary render the stored numbers as text, largest first, and only the
 * constructing thread records anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GarleZa.Core.Sim;

/// <summary>A profiler that keeps totals per scope name; scope objects are reused.</summary>
public sealed class ScopeTimeProfiler : ISimProfiler
{
    private readonly Func<long> _clock;
    /// <summary>
    /// Ticks per millisecond, used to turn raw tick differences into milliseconds; with a
    /// 10,000,000 Hz clock this is 10,000, so 25,000 ticks report as 2.50 ms.
    /// </summary>
    private readonly double _ticksPerMs;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _counterMax = new(StringComparer.Ordinal);
    /// <summary>
    /// Disposed scopes waiting for reuse, so a new Scope is allocated only when more are open at
    /// once than the stack holds.
    /// </summary>
    private readonly Stack<Scope> _free = new();
    /// <summary>
    /// The thread that built the profiler; Measure, Count and AddScope compare against it and
    /// ignore every other thread, since the dictionaries and free stack have no locks.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;

    /// <summary>
    /// Current pass number; a PassEntry stamped with a different number is treated as empty.
    /// </summary>
    private int _pass;
    private readonly Dictionary<string, PassEntry> _passEntries = new(StringComparer.Ordinal);

    public bool TracePasses { get; set; }

    public bool TrackAllocations { get; set; }

    /// <summary>
    /// Old per-pass rows are not cleared here; each is reset the next time its scope reports.
    /// </summary>
    public void BeginPass() => _pass++;

    /// <summary>Uses the high resolution stopwatch.</summary>
    public ScopeTimeProfiler()
        : this(System.Diagnostics.Stopwatch.GetTimestamp, System.Diagnostics.Stopwatch.Frequency)
    {
    }

    /// <summary>Uses a fake clock, for tests.</summary>
    public ScopeTimeProfiler(Func<long> clock, long ticksPerSecond)
    {
        _clock = clock;
        // Dividing by 1000.0 keeps the ratio fractional for clock frequencies that are not a
        // multiple of 1000.
        _ticksPerMs = ticksPerSecond / 1000.0;
    }

    /// <summary>Answers an ignored result from other threads.</summary>
    public IDisposable Measure(string name)
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            return Ignored.Instance;
        }

        // The start time and allocation mark are taken after the pop, so pool bookkeeping is not
        // inside the timed span.
        Scope scope = _free.Count > 0 ? _free.Pop() : new Scope(this);
        // A value of -1 marks allocation tracking as off for this scope, and Dispose turns it into
        // zero bytes instead of a delta.
        scope.Open(name, _clock(), TrackAllocations ? GC.GetAllocatedBytesForCurrentThread() : -1);
        return scope;
    }

    /// <summary>Keeps the largest value reported under the name.</summary>
    public void Count(string name, double value)
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            return;
        }

        // The first report under a name is stored as is, even if negative; later reports replace
        // it only when strictly larger.
        if (!_counterMax.TryGetValue(name, out double max) || value > max)
        {
            _counterMax[name] = value;
        }
    }

    /// <summary>
    /// Records externally measured ticks as one call with zero allocated bytes.
    /// </summary>
    public void AddTicks(string name, long ticks) => AddScope(name, ticks, 0);

    private void AddScope(string name, long ticks, long allocatedBytes)
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            return;
        }

        if (!_entries.TryGetValue(name, out Entry? entry))
        {
            entry = new Entry();
            _entries[name] = entry;
        }

        entry.AllocatedBytes += allocatedBytes;
        entry.Calls++;
        entry.Ticks += ticks;
        if (ticks > entry.MaxTicks)
        {
            entry.MaxTicks = ticks;
        }

        // The same numbers, aggregated for the scope in the pass that ran,
        // so a slow pass's own report names its own scopes.
        if (!TracePasses)
        {
            return;
        }

        if (!_passEntries.TryGetValue(name, out PassEntry? passEntry))
        {
            passEntry = new PassEntry();
            _passEntries[name] = passEntry;
        }

        // Lazy reset: a scope last seen in pass 3 and next reported in pass 5 is zeroed first, so
        // pass 5 starts from 1 call.
        if (passEntry.Pass != _pass)
        {
            passEntry.Pass = _pass;
            passEntry.Calls = 0;
            passEntry.Ticks = 0;
            passEntry.MaxTicks = 0;
        }

        passEntry.Calls++;
        passEntry.Ticks += ticks;
        if (ticks > passEntry.MaxTicks)
        {
            passEntry.MaxTicks = ticks;
        }
    }

    /// <summary>This pass's scopes by total time.</summary>
    public string PassSummary(int maxScopes)
    {
        var invariant = CultureInfo.InvariantCulture;
        var rows = new List<KeyValuePair<string, PassEntry>>();
        foreach (var item in _passEntries)
        {
            // Only entries touched in the current pass are listed; stale ones stay in the
            // dictionary.
            if (item.Value.Pass == _pass)
            {
                rows.Add(item);
            }
        }

        if (rows.Count == 0)
        {
            return "no scope ran in this pass";
        }

        // Sorted by total ticks, descending, so the costliest scope comes first; maxScopes caps
        // how many rows print.
        rows.Sort((left, right) => right.Value.Ticks.CompareTo(left.Value.Ticks));
        var text = new StringBuilder();
        for (int i = 0; i < rows.Count && i < maxScopes; i++)
        {
            PassEntry entry = rows[i].Value;
            text.Append(rows[i].Key)
                .Append(' ').Append((entry.Ticks / _ticksPerMs).ToString("0.00", invariant)).Append(" ms")
                .Append(" in ").Append(entry.Calls).Append(" calls")
                .Append(", longest ").Append((entry.MaxTicks / _ticksPerMs).ToString("0.00", invariant)).Append(" ms\n");
        }

        // Removes the newline after the last row.
        return text.ToString().TrimEnd();
    }

    public double TotalMs(string name) =>
        _entries.TryGetValue(name, out Entry? entry) ? entry.Ticks / _ticksPerMs : 0;

    public int Calls(string name) => _entries.TryGetValue(name, out Entry? entry) ? entry.Calls : 0;

    public long AllocatedBytes(string name) =>
        _entries.TryGetValue(name, out Entry? entry) ? entry.AllocatedBytes : 0;

    /// <summary>One line per scope, largest total time first.</summary>
    public string Summary(int maxScopes, bool byAllocation = false)
    {
        var invariant = CultureInfo.InvariantCulture;
        var text = new StringBuilder();
        // Copies the entries so that sorting leaves the dictionary untouched.
        var rows = new List<KeyValuePair<string, Entry>>(_entries);
        if (byAllocation)
        {
            rows.Sort((left, right) => right.Value.AllocatedBytes.CompareTo(left.Value.AllocatedBytes));
        }
        else
        {
            rows.Sort((left, right) => right.Value.Ticks.CompareTo(left.Value.Ticks));
        }

        for (int i = 0; i < rows.Count && i < maxScopes; i++)
        {
            string name = rows[i].Key;
            Entry entry = rows[i].Value;
            text.Append(name)
                .Append(' ').Append((entry.Ticks / _ticksPerMs).ToString("0.0", invariant)).Append(" ms")
                .Append(" in ").Append(entry.Calls).Append(" calls")
                .Append(", longest ").Append((entry.MaxTicks / _ticksPerMs).ToString("0.0", invariant)).Append(" ms");
            if (TrackAllocations)
            {
                // Bytes are shown as whole kilobytes; for example, 3072 bytes prints as 3 KB.
                text.Append(", allocated ").Append((entry.AllocatedBytes / 1024.0).ToString("0", invariant)).Append(" KB");
            }

            text.Append('\n');
        }

        if (rows.Count == 0)
        {
            text.Append("no scope ran\n");
        }

        // Counter maxima are appended only to the time-sorted report, in ordinal name order.
        if (_counterMax.Count > 0 && !byAllocation)
        {
            var counters = new List<string>(_counterMax.Keys);
            counters.Sort(StringComparer.Ordinal);
            text.Append("counters (max):");
            foreach (string name in counters)
            {
                text.Append(' ').Append(name).Append('=').Append(_counterMax[name].ToString("0.##", invariant));
            }

            text.Append('\n');
        }

        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Running totals for one scope name over the profiler's whole lifetime.
    /// </summary>
    private sealed class Entry
    {
        public long Ticks;
        public long MaxTicks;
        public int Calls;
        public long AllocatedBytes;
    }

    /// <summary>A scope's totals within one pass.</summary>
    private sealed class PassEntry
    {
        /// <summary>
        /// The pass these totals belong to; it is compared with the profiler's current pass.
        /// </summary>
        public int Pass;
        public long Ticks;
        public long MaxTicks;
        public int Calls;
    }

    private sealed class Scope : IDisposable
    {
        private readonly ScopeTimeProfiler _owner;

        private string? _name;
        private long _start;
        private long _allocatedAtStart;

        public Scope(ScopeTimeProfiler owner)
        {
            _owner = owner;
        }

        public void Open(string name, long start, long allocatedAtStart)
        {
            _name = name;
            _start = start;
            _allocatedAtStart = allocatedAtStart;
        }

        public void Dispose()
        {
            string? name = _name;
            // A null name means this scope was already disposed, so a second Dispose neither
            // records again nor pushes the object twice.
            if (name is null)
            {
                return;
            }

            _name = null;
            long allocated = _allocatedAtStart < 0
                ? 0
                : GC.GetAllocatedBytesForCurrentThread() - _allocatedAtStart;
            _owner.AddScope(name, _owner._clock() - _start, allocated);
            // The scope is pushed back only after recording, so the next Measure can reuse it.
            _owner._free.Push(this);
        }
    }

    private sealed class Ignored : IDisposable
    {
        /// <summary>
        /// One shared no-op scope that is handed to calls from other threads.
        /// </summary>
        public static readonly Ignored Instance = new();

        public void Dispose()
        {
        }
    }
}
