using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Keeps one context-keyed gravity-assist plan running off the caller's
/// thread. Completed outcomes are published here for the caller to collect;
/// a newer request for another context supersedes the running one.
/// </summary>
public sealed class GravityAssistPlanWorker {
  readonly object _gate = new();
  readonly Func<
    GravityAssistPlanWorker.PlanRequest,
    CancellationToken,
    GravityAssistProposal
  > _compute;
  CancellationTokenSource _cancellation;
  static readonly object SlotGate = new();

  // FIFO requests waiting for one of the shared worker slots.
  static readonly Queue<GravityAssistPlanWorker.Job> Waiting = new();
  static int _slotsInUse;

  // Emergency cap on a single search: its token is cancelled once the
  // guard elapses.
  static readonly TimeSpan DefaultHangGuard = TimeSpan.FromMinutes(10);
  static int _running;
  string _runningKey;
  (string ContextKey, GravityAssistPlanWorker.Outcome Outcome)? _completed;
  static int _peakRunning;
  readonly TimeSpan _hangGuard;
  static long _started;

  // test-only observatory: searches that have started computing
  internal static long StartedSearches =>
    Interlocked.Read(ref _started);

  // test-only observatory: requests still waiting for a worker slot
  internal static int WaitingSearches {
    get {
      lock (SlotGate) return Waiting.Count;
    }
  }
  internal static int RunningSearches => Volatile.Read(ref _running);

  // highest concurrent-search depth observed, for the test-visible bound
  internal static int PeakRunningSearches =>
    Volatile.Read(ref _peakRunning);

  // arms a fresh peak measurement against the current load
  internal static void ResetPeakRunning() {
    // Starts from the current load rather than zero, so searches already running still count
    // toward the new peak.
    Volatile.Write(ref _peakRunning, RunningSearches);
  }

  public GravityAssistPlanWorker()
    : this(Compute, DefaultHangGuard) { }

  // seam for thread-model tests: deterministic cancellation tests inject a
  // compute block that polls the token; the hang guard must be positive or
  // infinite
  internal GravityAssistPlanWorker(
    Func<
      GravityAssistPlanWorker.PlanRequest,
      CancellationToken,
      GravityAssistProposal
    > compute,
    TimeSpan hangGuard
  ) {
    ArgumentNullException.ThrowIfNull(compute);
    if (
      hangGuard <= TimeSpan.Zero
      && hangGuard != Timeout.InfiniteTimeSpan
    ) {
      throw new ArgumentOutOfRangeException(nameof(hangGuard));
    }

    _compute = compute;
    _hangGuard = hangGuard;
  }

  internal static bool AnyBusy {
    get {
      lock (SlotGate) return _slotsInUse > 0;
    }
  }

  public void Submit(
    GravityAssistPlanWorker.PlanRequest request
  ) {
    lock (_gate) {
      // Re-submitting the key that is running, or already completed while nothing else runs, is a
      // no-op, so repeated calls neither restart the search nor discard a result waiting to be
      // collected.
      if (
        _runningKey == request.ContextKey
        || (_runningKey == null && _completed?.ContextKey == request.ContextKey)
      )
        return;

      // The old job still holds its own source and disposes it; cancelling is enough to make it
      // drop its result, or be skipped if still queued.
      _cancellation?.Cancel();
      _runningKey = request.ContextKey;
      var cancellation = _cancellation = new CancellationTokenSource();
      Schedule(new Job(this, request, cancellation));
    }
  }

  // Admits the request to the bounded shared pool. A request that cannot
  // take one of the worker slots waits its FIFO turn; superseding a waiting
  // request only cancels it, and the drain disposes it instead of computing.
  static void Schedule(Job job) {
    lock (SlotGate) {
      if (_slotsInUse >= MaxConcurrentSearches) {
        Waiting.Enqueue(job);
        return;
      }

      _slotsInUse++;
    }

    // Started outside the lock so the search never runs while SlotGate is held.
    _ = Task.Run(() => Drain(job));
  }

  // The worker slot keeps pulling queued jobs while any are waiting; a
  // cancelled waiting job is disposed instead of computed.
  static void Drain(Job job) {
    while (true) {
      if (job.Cancellation.IsCancellationRequested)
        job.Cancellation.Dispose();
      else job.Owner.Run(job.Request, job.Cancellation);

      // The slot passes straight to the next queued job, so _slotsInUse only falls when the queue
      // is empty and never exceeds MaxConcurrentSearches.
      lock (SlotGate) {
        if (!Waiting.TryDequeue(out job)) {
          _slotsInUse--;
          break;
        }
      }
    }
  }

  // test seam: bounded wait until no request of this worker is running
  internal bool WaitUntilIdle(TimeSpan hangGuard) {
    var hangDeadlineTicks =
      Environment.TickCount64 + (long)hangGuard.TotalMilliseconds;
    lock (_gate) {
      while (_runningKey != null) {
        var remainingMilliseconds =
          hangDeadlineTicks - Environment.TickCount64;
        if (remainingMilliseconds <= 0)
          return false;

        Monitor.Wait(
          _gate,
          TimeSpan.FromMilliseconds(remainingMilliseconds)
        );
      }

      return true;
    }
  }

  public bool TryGetCompleted(
    string contextKey,
    out GravityAssistPlanWorker.Outcome outcome
  ) {
    lock (_gate) {
      // Reading does not consume the result; it stays until Clear or a newer completion replaces
      // it.
      if (_completed?.ContextKey != contextKey) {
        outcome = default;
        return false;
      }

      outcome = _completed.Value.Outcome;
      return true;
    }
  }

  public void Clear() {
    lock (_gate) {
      // Nulling the source makes a still-running job fail the identity check in Run, and the pulse
      // wakes WaitUntilIdle.
      _cancellation?.Cancel();
      _cancellation = null;
      _runningKey = null;
      _completed = null;
      Monitor.PulseAll(_gate);
    }
  }

  void Run(
    GravityAssistPlanWorker.PlanRequest request,
    CancellationTokenSource cancellation
  ) {
    using (cancellation) {
      // Infinite guard sets no timer; zero or negative guards are rejected in the constructor
      // because they would cancel at once or throw here.
      cancellation.CancelAfter(_hangGuard);
      Interlocked.Increment(ref _started);
      GravityAssistPlanWorker.Outcome result;
      var running = Interlocked.Increment(ref _running);
      int currentPeak;
      int observedPeak;
      // Raises the peak only, retrying when another thread changed it between the read and the
      // compare-exchange; a lower count never overwrites a higher peak.
      do {
        currentPeak = running;
        observedPeak = Volatile.Read(ref _peakRunning);
      } while (
        currentPeak > observedPeak
        && Interlocked.CompareExchange(
          ref _peakRunning,
          running,
          observedPeak
        ) != observedPeak
      );
      try {
        var proposal = _compute(request, cancellation.Token);
        if (proposal != null)
          // stamp the vessel of the request that produced the result
          proposal = proposal with {
            ActiveVesselId = request.ActiveVesselId
          };

        result = new GravityAssistPlanWorker.Outcome(proposal, true);
      } catch {
        result = new GravityAssistPlanWorker.Outcome(null, false);
      } finally {
        // decremented before the outcome becomes visible, so observers
        // that see completion also see this search released
        Interlocked.Decrement(ref _running);
      }

      lock (_gate) {
        // A superseded or cleared run finds a different source here (or null) and publishes
        // nothing, so only the latest request's result ever reaches _completed or clears
        // _runningKey.
        if (!ReferenceEquals(_cancellation, cancellation))
          return;

        _cancellation = null;
        _runningKey = null;
        _completed = (request.ContextKey, result);
        Monitor.PulseAll(_gate);
      }
    }
  }

  static GravityAssistProposal Compute(
    GravityAssistPlanWorker.PlanRequest request,
    CancellationToken cancellationToken
  ) {
    var directSolution = request.DirectSolution;
    // A direct solution aimed at another body is recomputed as well, not only a missing one.
    if (
      directSolution == null
      || directSolution.TargetBodyId != request.FinalTarget.Id
    ) {
      // Fallback when the request carries no direct solution for the
      // final target, so the worker stays usable in isolation.
      directSolution = TransferPlanner.Plan(
        request.VesselPosition,
        request.VesselVelocity,
        request.Primary,
        NavTarget.Body(request.FinalTarget),
        request.EvalTime,
        request.Bodies,
        gravity: request.Gravity,
        cancellationToken: cancellationToken
      );
    }

    // Stops here when cancellation arrived during the fallback planning, before the gravity-assist
    // search starts.
    cancellationToken.ThrowIfCancellationRequested();
    return GravityAssistPlanner.Find(
      request.VesselPosition,
      request.VesselVelocity,
      request.Primary,
      request.FinalTarget,
      request.EvalTime,
      request.Bodies,
      directSolution,
      request.Gravity,
      cancellationToken,
      request.StableLocalOrbit,
      request.StableLocalOrbitEpoch
    );
  }

  // one queued request awaiting a worker slot
  readonly record struct Job(
    GravityAssistPlanWorker Owner,
    GravityAssistPlanWorker.PlanRequest Request,
    CancellationTokenSource Cancellation
  );

  // Number of searches that may run at once across all workers.
  internal const int MaxConcurrentSearches = 2;

  public sealed record PlanRequest(
    string ContextKey,
    string ActiveVesselId,
    Vec2D VesselPosition,
    Vec2D VesselVelocity,
    CelestialBody Primary,
    CelestialBody FinalTarget,
    double EvalTime,
    IReadOnlyList<CelestialBody> Bodies,
    TransferSolution DirectSolution,
    KeplerianElements StableLocalOrbit,
    double StableLocalOrbitEpoch,
    GravityParameters Gravity = default
  );

  public readonly record struct Outcome(
    GravityAssistProposal Proposal,
    bool Finished
  );
}
