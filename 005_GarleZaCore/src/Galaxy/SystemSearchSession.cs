namespace GarleZa.Core.Galaxy;

using GarleZa.Core.Maths;

/// <summary>
/// One browse search, pageable one slice at a time.
/// 
/// This object exists so the work has somewhere to stand between calls:
/// the finder keeps its place, and a new pass picks up where the last one
/// stopped instead of finding again.
/// </summary>
public sealed class SystemSearchSession : IDisposable
{
    private readonly SystemFinder _finder;
    private readonly CancellationTokenSource _cancel = new();

    private readonly object _lock = new();

    // Hits found but not yet taken.
    private readonly List<GalacticIndexEntry> _ready = new();
    /// <summary>
    /// 1 while a background pass runs. It is set by compare-exchange and cleared by the worker.
    /// </summary>
    private int _running;
    private int _disposed;
    /// <summary>
    /// A running total over every pass. Drain never lowers it.
    /// </summary>
    private int _found;
    /// <summary>
    /// Written by the worker thread and read by the UI, hence volatile.
    /// </summary>
    private volatile Exception? _error;

    /// <summary>
    /// A null overlay means the current global overlay, taken once at construction.
    /// </summary>
    public SystemSearchSession(Vec2D originLightYears, SystemQuery query, GalaxyOverlay? overlay = null)
        : this(new SystemFinder(originLightYears, query, overlay ?? GalaxyOverlay.Current)) { }

    public SystemSearchSession(SystemFinder finder)
    {
        _finder = finder;
        Query = finder.Query;
    }

    public SystemFinder Finder => _finder;

    /// <summary>
    /// Stops the search, waits up to two seconds for a running pass to end,
    /// and moves what it found into <paramref name="into"/>.
    /// </summary>
    public void Pause(List<GalacticIndexEntry> into)
    {
        // Cancelling is one-way. After a pause, Request never starts another pass on this session.
        Dispose();
        lock (_finder.Gate) { } // let a pass already holding the gate end first
        // If a pass outlives the deadline, Pause returns anyway. Hits it adds later stay queued
        // for a later Drain.
        var deadline = DateTime.UtcNow.AddSeconds(2);
        while (Running && DateTime.UtcNow < deadline) Thread.Sleep(1);
        Drain(into);
    }

    public SystemQuery Query { get; }
    public bool Running => Volatile.Read(ref _running) != 0;
    /// <summary>
    /// A failed pass counts as exhausted, so Request stops starting new passes.
    /// </summary>
    public bool Exhausted => _finder.Exhausted || _error != null;
    public double SearchedLightYears => _finder.SearchedLightYears;
    public int FoundCount => Volatile.Read(ref _found);
    public Exception? Error => _error;

    /// <summary>Start finding at least this many more systems. Does nothing while a pass runs.</summary>
    public void Request(int wanted)
    {
        if (wanted <= 0 || Volatile.Read(ref _disposed) != 0 || Exhausted) return;
        // Only one pass runs at a time. A call made while one runs is dropped, not queued.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;

        CancellationToken token = _cancel.Token;
        _ = Task.Run(() =>
        {
            try
            {
                var buffer = new List<GalacticIndexEntry>(4);
                int foundThisRun = 0;
                while (foundThisRun < wanted && !_finder.Exhausted && !token.IsCancellationRequested)
                {
                    buffer.Clear();
                    // Asks for one hit at a time so each hit is published promptly and
                    // cancellation is checked between hits.
                    int got = _finder.Find(1, buffer, token);
                    // A pass that finds nothing keeps looping. Only exhaustion, cancellation or
                    // reaching the wanted count ends it.
                    if (got == 0) continue;
                    foundThisRun += got;
                    // The count rises before the hits are queued, so FoundCount can briefly lead
                    // what Drain returns.
                    Interlocked.Add(ref _found, got);
                    lock (_lock) _ready.AddRange(buffer);
                }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Disposed mid-pass.
            }
            catch (Exception e)
            {
                // The error is kept for callers and stops further passes through Exhausted.
                _error = e;
            }
            finally
            {
                // Cleared on every exit so Pause's wait and the next Request see the pass as
                // ended.
                Volatile.Write(ref _running, 0);
            }
        });
    }

    /// <summary>Move everything found since the last call into <paramref name="into"/>.</summary>
    public int Drain(List<GalacticIndexEntry> into)
    {
        // The same lock the worker takes to queue hits, so no hit is lost or copied twice.
        lock (_lock)
        {
            int drained = _ready.Count;
            if (drained == 0) return 0;
            into.AddRange(_ready);
            _ready.Clear();
            return drained;
        }
    }

    public void Dispose()
    {
        // A second call returns early, so Pause and Dispose can both run safely.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cancel.Cancel();
    }
}
