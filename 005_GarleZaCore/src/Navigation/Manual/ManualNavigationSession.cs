using System.Collections.Generic;
using System.Threading.Tasks;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// One manual-target navigation overlay, driven from the new-maneuver model with
/// <see cref="Update"/>. A module; the shell should not call the planners directly.
/// </summary>
/// <remarks>
/// <para>
/// Planning runs on the thread pool with one job in flight. A target change clears the
/// published plan the frame it happens, before the next plan arrives.
/// <see cref="Generation"/> advances only when the published plan changes, so a composer
/// rebuilds its cache once instead of every frame.
/// </para>
/// <para>
/// Altitudes enter as an argument, so every part of the planned thing is read off one
/// sample.
/// </para>
/// <para>
/// The departure lock is hysteresis-gated: it is taken below <see cref="LockDeltaV"/>
/// and released only above <see cref="UnlockDeltaV"/>.
/// </para>
/// </remarks>
public sealed class ManualNavigationSession
{
    /// <summary>Replan interval, real seconds: five hertz is what the operator reads.</summary>
    public const double ReplanSeconds = 0.2;

    /// <summary>Energy the planned departure must fall under before a lock is offered.</summary>
    public const double LockDeltaV = 2.5;

    /// <summary>Energy the locked departure must climb over before the lock releases.</summary>
    public const double UnlockDeltaV = 3.0;

    private readonly bool _background;
    private Task<Outcome> _inFlight;
    private TargetKey _key;
    /// <summary>
    /// Infinity makes the first Update after construction, Reset or a key change request a plan at
    /// once.
    /// </summary>
    private double _sinceRequest = double.PositiveInfinity;
    /// <summary>
    /// NaN means no lock; any finite value is the locked arrival time.
    /// </summary>
    private double _lockedArrival = double.NaN;
    private ApproachMemory _memory = ApproachMemory.Empty;

    /// <summary>
    /// Whether the manual solution is shown for this world: the session is enabled and
    /// manual targeting is offered.
    /// </summary>
    public bool ShowsFor(WorldState world) => Enabled && Offered(world);

    /// <summary>
    /// Whether a composer offers manual targeting: the N-body engine cannot predict the
    /// target's motion the departure is built on, and an interstellar craft names a
    /// star it then leaves. Held here so the two cannot drift.
    /// </summary>
    public static bool Offered(WorldState world) =>
        world.GravityModel != GravityModel.NBody
        && (!world.HasActiveVessel || !world.Galaxy.IsInterstellar(world.ActiveVessel.Id));

    /// <summary>Whether the overlay is enabled.</summary>
    public bool Enabled { get; set; }

    /// <summary>Most turns the approach is planned over.</summary>
    public int MaxTurns { get; set; } = 12;

    /// <summary>Whether the transfer is planned and shown.</summary>
    public bool ShowTransfer { get; set; } = true;

    /// <summary>
    /// The composer's selected node. Part of the target key.
    /// </summary>
    public ApproachNode Node { get; set; }

    /// <summary>Transfer constraint mode.</summary>
    public ManualTransferMode Mode { get; set; }

    public ManualNavBlock Block { get; private set; } = ManualNavBlock.NoTarget;
    public ManualPlanStatus Status { get; private set; } = ManualPlanStatus.NoWindow;
    public ManualTransfer Transfer { get; private set; }
    public ManualApproachLines Lines { get; private set; } = ManualApproachLines.Empty;

    public bool FinalApproach { get; private set; }
    public ApproachPoint Closest { get; private set; } = ApproachPoint.None;
    public bool EntersTarget { get; private set; }
    public double TargetAltitude { get; private set; } = double.NaN;

    /// <summary>
    /// The body the route passes through, as of the last applied plan. Null when the
    /// route has none or when no plan could be built.
    /// </summary>
    public string ViaBodyId { get; private set; }

    public bool Locked => double.IsFinite(_lockedArrival);

    /// <summary>Whether a background plan is being worked out now.</summary>
    public bool Searching => _inFlight != null;

    /// <summary>
    /// Advances whenever the published plan changes, so a composer can refit its fade
    /// domain and refresh its boundary projection once per change rather than every frame.
    /// A frame that publishes nothing new leaves it.
    /// </summary>
    public long Generation { get; private set; }

    public ManualNavigationSession(bool background = true)
    {
        _background = background;
    }

    /// <summary>Clears the plan and the lock.</summary>
    public void Reset()
    {
        _key = default;
        _lockedArrival = double.NaN;
        _memory = ApproachMemory.Empty;
        _sinceRequest = double.PositiveInfinity;
        ViaBodyId = null;
        // No job is cancelled. A job still in flight can only be applied if its key equals the
        // current one.
        Publish(ManualNavBlock.NoTarget, ManualPlanStatus.NoWindow, null, double.NaN);
    }

    /// <summary>
    /// Advances the plan one frame.
    /// </summary>
    public void Update(
        WorldState world,
        Vessel craft,
        double realDelta,
        double warpRate,
        IReadOnlyDictionary<string, double> altitudes)
    {
        // The job is read through a local, and its Result only once it has completed, so this
        // never blocks the frame. A finished outcome is applied before this frame's key is built.
        // A key change below then clears whatever it published.
        Task<Outcome> flying = _inFlight;
        if (flying is { IsCompleted: true })
        {
            _inFlight = null;
            Take(flying.Result);
        }

        // Real time, not warp-scaled, so the replan rate holds at any warp.
        _sinceRequest += realDelta;

        ManualRoute route = ManualNavigationRequests.Route(world, craft);
        TargetKey key = new TargetKey(
            craft.Id,
            craft.PrimaryBody.Id,
            world.NavTargetBodyId,
            world.NavTargetVesselId,
            route.Via?.Id,
            Mode,
            route.ArrivalBody is { } body
                ? ManualNavigationRequests.AltitudeFor(body, altitudes)
                : 0.0,
            MaxTurns,
            Node,
            ShowTransfer);

        // The route's endpoints are inside the key, so acquiring or dropping a via body
        // is the same replan as switching targets.
        if (key != _key)
        {
            _key = key;
            _lockedArrival = double.NaN;
            _memory = ApproachMemory.Empty;
            _sinceRequest = double.PositiveInfinity;

            // The old plan is cleared at once, through the same gate as everything else;
            // the block and status stay until the next plan arrives.
            Publish(Block, Status, null, double.NaN);
        }

        // Only one job is in flight at a time, and requests are spaced at least ReplanSeconds of
        // real time apart. A ready outcome is still applied above every frame.
        if (_inFlight != null || _sinceRequest < ReplanSeconds)
        {
            return;
        }

        // The timer restarts before the request is built, so a blocked request also waits a full
        // interval before it is tried again.
        _sinceRequest = 0.0;

        ManualNavBlock block = ManualNavigationRequests.TryBuild(
            world, craft, route, Mode, altitudes, warpRate, out ManualTransferRequest request);
        if (block != ManualNavBlock.None)
        {
            // A blocked request drops the lock and approach memory but keeps the key, so the
            // interval timer keeps running.
            _lockedArrival = double.NaN;
            _memory = ApproachMemory.Empty;
            Publish(block, ManualPlanStatus.Unsupported, null, double.NaN);
            // Set after Publish, which does not touch it.
            ViaBodyId = null;
            return;
        }

        Job job = new Job(
            key,
            request,
            ManualNavigationRequests.ApproachRequest(world, craft, route, request, MaxTurns, Node),
            _lockedArrival,
            _memory,
            ShowTransfer);

        if (_background)
        {
            // The job holds everything by value. Its outcome is picked up at the start of a later
            // Update on the calling thread.
            _inFlight = Task.Run(() => Plan(job));
            return;
        }

        // Inline mode plans and applies within this call.
        Take(Plan(job));
    }

    private static Outcome Plan(Job job)
    {
        ManualTransferRequest request = job.Request;
        ManualApproachRequest approach = job.Approach;
        // NaN when the request names no target body.
        double altitude = request.TargetBody != null ? request.TargetAltitude : double.NaN;
        bool wasLocked = double.IsFinite(job.LockedArrival);

        // The closest-approach answer is complete on its own; a departure could not
        // change it, so no window search runs.
        if (approach != null && ManualApproachPlanner.FinalApproach(approach, out ApproachPoint closest))
        {
            // A final approach carries no transfer and no lines and resets memory. Take also
            // clears the lock.
            return new Outcome(
                job.Key,
                ManualPlanStatus.Planned,
                null,
                wasLocked,
                false,
                altitude,
                ManualApproachLines.Empty,
                true,
                closest,
                ApproachMemory.Empty,
                false);
        }

        ManualTransfer transfer = null;
        // With the transfer hidden, no transfer is planned, so no lock can be taken.
        ManualPlanStatus status = ManualPlanStatus.Hidden;
        if (job.ShowTransfer)
        {
            status = wasLocked
                ? ManualTransferPlanner.PlanArrivingAt(request, job.LockedArrival, out transfer)
                : ManualTransferPlanner.Plan(request, out transfer);
        }

        // Lock hysteresis. Unlocked, a lock is taken only for a capture or encounter geometry
        // starting under 2.5. Locked, it holds up to and including 3.0. A departure of 2.8
        // therefore stays as it was: unlocked stays unlocked and locked stays locked. A null
        // transfer never locks.
        bool locked = transfer != null
            && (wasLocked
                ? transfer.StartDeltaV <= UnlockDeltaV
                : (transfer.Geometry is ManualGeometry.Local or ManualGeometry.FromChildBody
                    && transfer.StartDeltaV < LockDeltaV));

        ApproachMemory memory = job.Memory;
        ManualApproachLines lines = ManualApproachLines.Empty;
        bool enters = false;
        if (approach != null && ManualApproachPlanner.TryCraftLeg(approach, out ManualApproachPlanner.CraftLeg leg))
        {
            lines = ManualApproachPlanner.Lines(approach, leg, transfer != null, locked, ref memory);
            enters = leg.EntersTarget;
        }
        else
        {
            // Without a craft leg the approach memory starts empty on the next job.
            memory = ApproachMemory.Empty;
        }

        return new Outcome(
            job.Key,
            status,
            transfer,
            wasLocked,
            locked,
            altitude,
            lines,
            false,
            ApproachPoint.None,
            memory,
            enters);
    }

    private void Take(Outcome outcome)
    {
        // An outcome built for an older key is dropped. The key change already cleared the
        // published plan, and the current key gets its own job.
        if (outcome.Key != _key)
        {
            return;
        }

        // Set from the key even for a final approach, so it follows the applied plan.
        ViaBodyId = outcome.Key.Via;

        if (outcome.Final)
        {
            _lockedArrival = double.NaN;
            _memory = ApproachMemory.Empty;
            Publish(
                ManualNavBlock.None,
                outcome.Status,
                null,
                outcome.Altitude,
                ManualApproachLines.Empty,
                true,
                outcome.Closest,
                false);
            return;
        }

        // Nothing is published here, so the last plan stays on display until the unlocked replan
        // lands. The infinite timer lets the next Update send that replan at once if no job is in
        // flight.
        if (outcome.WasLocked && !outcome.LockedNow)
        {
            // The departure outgrew the budget. Drop the lock and replan on the next
            // frame instead of publishing the outgrown plan.
            _lockedArrival = double.NaN;
            _sinceRequest = double.PositiveInfinity;
            return;
        }

        if (!outcome.WasLocked && outcome.LockedNow)
        {
            // The lock is taken at this transfer's arrival time. Later jobs plan a departure
            // arriving at that same time.
            _lockedArrival = outcome.Transfer.ArrivalTime;
        }

        // Memory is carried into the next job so the lines can build on it.
        _memory = outcome.Memory;
        Publish(
            ManualNavBlock.None,
            outcome.Status,
            outcome.Transfer,
            outcome.Altitude,
            outcome.Lines,
            false,
            ApproachPoint.None,
            outcome.EntersTarget);
    }

    private void Publish(ManualNavBlock block, ManualPlanStatus status, ManualTransfer transfer, double altitude)
    {
        Publish(block, status, transfer, altitude, ManualApproachLines.Empty, false, ApproachPoint.None, false);
    }

    private void Publish(
        ManualNavBlock block,
        ManualPlanStatus status,
        ManualTransfer transfer,
        double altitude,
        ManualApproachLines lines,
        bool final,
        ApproachPoint closest,
        bool enters)
    {
        // A replan that lands on the same answer republishes nothing, so Generation only
        // moves when the plan does.
        if (block == Block
            && status == Status
            && ReferenceEquals(transfer, Transfer)
            && ReferenceEquals(lines, Lines)
            && final == FinalApproach
            && closest == Closest
            && enters == EntersTarget)
        {
            return;
        }

        Block = block;
        Status = status;
        Transfer = transfer;
        TargetAltitude = altitude;
        Lines = lines;
        FinalApproach = final;
        Closest = closest;
        EntersTarget = enters;
        Generation++;
    }

    /// <summary>
    /// Specification identity: what a plan is valid for.
    /// </summary>
    private readonly record struct TargetKey(
        string Craft,
        string Primary,
        string Body,
        string Vessel,
        string Via,
        ManualTransferMode Mode,
        double Altitude,
        int MaxTurns,
        ApproachNode Node,
        bool ShowTransfer);

    /// <summary>What one background job is given. Everything it needs, by value.</summary>
    private readonly record struct Job(
        TargetKey Key,
        ManualTransferRequest Request,
        ManualApproachRequest Approach,
        double LockedArrival,
        ApproachMemory Memory,
        bool ShowTransfer);

    /// <summary>What one background job reports, applied on the calling thread.</summary>
    private readonly record struct Outcome(
        TargetKey Key,
        ManualPlanStatus Status,
        ManualTransfer Transfer,
        bool WasLocked,
        bool LockedNow,
        double Altitude,
        ManualApproachLines Lines,
        bool Final,
        ApproachPoint Closest,
        ApproachMemory Memory,
        bool EntersTarget);
}
