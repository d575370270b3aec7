using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Publishes transfer plans from background workers while foreground callers always see the
/// latest completed result. Input collections must stay immutable after submission.
/// </summary>
public sealed class TransferPlanWorker
{
    public sealed record PlanRequest(
        Vec2D VesselPosition,
        Vec2D VesselVelocity,
        CelestialBody? Primary,
        NavTarget Target,
        double EvalTime,
        IReadOnlyList<CelestialBody> Candidates,
        bool EnginesActive,
        GravityParameters Gravity = default,
        BodyForecast? Forecast = null);

    private readonly Func<PlanRequest, TransferSolution?, CancellationToken, TransferSolution?> _compute;
    /// <summary>
    /// These counters are static, so they count every worker instance in the process, not just this
    /// one.
    /// </summary>
    private static int _runningPlans;
    private static int _busyWorkers;
    private static int _peakRunningPlans;
    private readonly object _gate = new();
    private PlanRequest? _pending;
    private GravityParameters _gravity;
    private bool _running;
    /// <summary>
    /// Bumped whenever pending work or published state is invalidated. A worker publishes only if
    /// this still matches the value it read with its request.
    /// </summary>
    private int _generation;
    private TransferPlanPublication _publication;
    private TransferSolution? _previous;
    private CancellationTokenSource? _cancellation;

    public TransferPlanWorker() : this(Compute)
    {
    }

    internal TransferPlanWorker(
        Func<PlanRequest, TransferSolution?, TransferSolution?> compute)
        : this(Uncancellable(compute))
    {
    }

    private TransferPlanWorker(
        Func<PlanRequest, TransferSolution?, CancellationToken, TransferSolution?> compute)
    {
        _compute = compute;
    }

    private static Func<PlanRequest, TransferSolution?, CancellationToken, TransferSolution?>
        Uncancellable(
            Func<PlanRequest, TransferSolution?, TransferSolution?> compute)
    {
        ArgumentNullException.ThrowIfNull(compute);

        return (request, previous, _) => compute(request, previous);
    }

    private static TransferSolution? Compute(
        PlanRequest request,
        TransferSolution? previous,
        CancellationToken cancellationToken)
    {
        using var forecast = BodyForecast.Use(request.Forecast);
        return TransferPlanner.Plan(
            request.VesselPosition,
            request.VesselVelocity,
            request.Primary,
            request.Target,
            request.EvalTime,
            request.Candidates,
            previous,
            request.EnginesActive,
            request.Gravity,
            cancellationToken);
    }

    /// <summary>
    /// True while at least one planner worker is running.
    ///
    /// This is the broad load signal only. Operations that cannot tolerate any
    /// other active worker should use <see cref="RunningPlans"/> instead.
    /// </summary>
    internal static bool AnyBusy => Volatile.Read(in _busyWorkers) > 0;

    /// <summary>The number of planner tasks currently inside the guarded planner computation.</summary>
    internal static int RunningPlans => Volatile.Read(in _runningPlans);

    /// <summary>
    /// The highest observed count of planner tasks in the guarded planner computation since
    /// the instrumentation was initialized or last reset.
    /// </summary>
    internal static int PeakRunningPlans => Volatile.Read(in _peakRunningPlans);

    /// <summary>Resets the peak-concurrency measurement to the currently running count.</summary>
    internal static void ResetPeakRunning() => Volatile.Write(ref _peakRunningPlans, RunningPlans);

    /// <summary>Accepts the latest state and starts a worker if none is running.</summary>
    public void Submit(PlanRequest request)
    {
        lock (_gate)
        {
            // Solutions are valid only in their own gravity regime. On a change, the publication
            // and the previous solution are dropped, and the generation bump discards any result
            // still being computed under the old gravity.
            if (_gravity != request.Gravity)
            {
                _generation++;
                _publication = default;
                _previous = null;
                _gravity = request.Gravity;
            }

            // Only the newest request is kept. An unprocessed earlier one is overwritten.
            _pending = request;
            // A running worker's loop picks up the new pending request, so each instance has at
            // most one worker task.
            if (_running)
            {
                return;
            }

            _running = true;
            // This increment is paired with the decrement in RunPending, which runs under the same
            // lock when the loop finds nothing pending.
            Interlocked.Increment(ref _busyWorkers);
        }

        _ = Task.Run(RunPending);
    }

    /// <summary>The latest completed plan for a target. Does not wait for a worker.</summary>
    public TransferSolution? LatestFor(string targetId)
    {
        return Observe().LatestFor(targetId);
    }

    internal TransferPlanPublication Observe()
    {
        lock (_gate)
        {
            return _publication;
        }
    }

    /// <summary>
    /// The latest completed coast plan requested at or after the given evaluation time.
    /// Returns null when that plan was requested with engines active or earlier.
    /// </summary>
    public TransferSolution? LatestStableCoastFor(string targetId, double minimumEvalTime)
    {
        return Observe().LatestStableCoastFor(targetId, minimumEvalTime);
    }

    /// <summary>Seeds an approved plan only when no published result exists.</summary>
    public void SeedIfEmpty(TransferSolution solution)
    {
        var publication = new TransferPlanPublication(
            solution,
            RequestEvalTime: null,
            RequestEnginesActive: false);
        SeedPublicationIfEmpty(in publication);
    }

    internal void SeedPublicationIfEmpty(in TransferPlanPublication publication)
    {
        var solution = publication.Solution;
        if (solution is null)
        {
            return;
        }

        lock (_gate)
        {
            // A seed never replaces a published result or a previous solution from a real run.
            if (_publication.Solution is not null || _previous is not null)
            {
                return;
            }

            // Seed the current gravity regime without invalidating its published epoch.
            _gravity = solution.Gravity;
            _publication = publication;
            _previous = solution;
        }
    }

    internal void ForgetPrevious()
    {
        lock (_gate)
        {
            // With nothing pending, remembered or ever run, skip the generation bump. Unlike
            // Clear, this keeps the current publication visible.
            if (_previous is null && _pending is null && _cancellation is null)
            {
                return;
            }

            _cancellation?.Cancel();
            // The in-flight compute keeps the cancelled token. The next run creates a fresh
            // source.
            _cancellation = null;
            _generation++;
            _pending = null;
            _previous = null;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _cancellation?.Cancel();
            _cancellation = null;
            _generation++;
            _pending = null;
            // Clear also drops the publication, so LatestFor returns null until a new result
            // lands.
            _publication = default;
            _previous = null;
        }
    }

    private void RunPending()
    {
        while (true)
        {
            PlanRequest? request;
            TransferSolution? previous;
            int generation;
            CancellationToken cancellationToken;
            lock (_gate)
            {
                // The worker exits under the same lock Submit uses to test _running. A request
                // arriving after this check therefore starts a new task instead of being stranded.
                if (_pending is null)
                {
                    _running = false;
                    Interlocked.Decrement(ref _busyWorkers);
                    return;
                }

                request = _pending;
                _pending = null;
                previous = _previous;
                generation = _generation;
                // One token serves every run until ForgetPrevious or Clear cancels it.
                cancellationToken = (_cancellation ??= new()).Token;
            }

            // This loop retries only while this count exceeds the stored peak. If another thread
            // raises the peak past it, the loop ends.
            var concurrentPlans = Interlocked.Increment(ref _runningPlans);
            int observedPeak;
            do
            {
                observedPeak = Volatile.Read(in _peakRunningPlans);
            }
            while (concurrentPlans > observedPeak &&
                   Interlocked.CompareExchange(ref _peakRunningPlans, concurrentPlans, observedPeak) != observedPeak);

            TransferSolution? solution;
            try
            {
                // Any exception, cancellation included, becomes a null result. The loop then
                // continues with the next pending request.
                solution = _compute(request, previous, cancellationToken);
            }
            catch
            {
                solution = null;
            }
            finally
            {
                Interlocked.Decrement(ref _runningPlans);
            }

            // A null result never overwrites the last publication.
            if (solution is not null)
            {
                lock (_gate)
                {
                    // Results from a run that started before a gravity change, Clear or
                    // ForgetPrevious are discarded.
                    if (generation == _generation)
                    {
                        _publication = new(
                            solution,
                            request.EvalTime,
                            request.EnginesActive);
                        _previous = solution;
                    }
                }
            }
        }
    }
}
