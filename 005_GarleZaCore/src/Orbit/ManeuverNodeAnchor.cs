using System.Threading;
using System.Threading.Tasks;

using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

// Fixes a node's (position, velocity) pair in the frame of the body it executes around.
// Storing it is what keeps everything after the node continuous when the world the node
// was placed in is later modified (a body scaled up, a mass or engine edited).
internal sealed class ManeuverNodeAnchor
{
    // Integration precision used when propagating the craft to the node's execution time.
    private const double Precision = 48;

    // Snapshot and published result. Results are keyed by the job's id so a slow
    // run for a superseded job can never overwrite the recomputation for the current one.
    private sealed record Job(long Id, LagrangeFlightModel Model,
        CelestialBody Origin, OrbitState Local, CelestialBody Frame, double Time);

    private sealed record Result(long Id, bool Found, Vec2D Position, Vec2D Velocity);

    private readonly object _gate = new();
    private Job? _pending;
    private Result? _done;
    private bool _running;
    private static long _nextId;

    // The node being followed. _burned: the craft's engines ran in a frame while this
    // node was followed.
    private string? _nodeId;
    private double _nodeTime;
    private bool _burned;
    // Set once the anchor is final for this node: the engines ran, the execution time
    // passed, a result was taken, or no anchor could be computed. Following a different
    // node restarts the anchor and so clears this.
    private bool _settled;
    private long _waiting;

    // Whether the engines have run while this node was followed; null when the node is
    // not the one being followed.
    internal bool? BurnedSince(ManeuverNode? node)
    {
        // A node is identified by id plus execution time, so moving a node in time counts as a
        // different node.
        if (node == null || node.Id != _nodeId
            || node.ExecutionTime != _nodeTime) {
            return null;
        }
        return _burned;
    }

    // Run once per frame. Produces the anchor for the node being followed: the craft's
    // state at the node's execution time, propagated from its current state and
    // expressed relative to the node's primary body, stored on the node once the
    // computation lands.
    internal void Update(WorldState world, Vessel pilot)
    {
        ManeuverNode? node = ManualManeuverNode.Active(pilot);
        if (node == null) {
            Forget();
            return;
        }

        // Forget also zeroes _waiting, so a result still in flight for the previous node is never
        // taken for this one.
        if (node.Id != _nodeId || node.ExecutionTime != _nodeTime) {
            Forget();
            _nodeId = node.Id;
            _nodeTime = node.ExecutionTime;
        }

        // Any frame with the engines running at this node counts.
        if (ManeuverSystem.EnginesActive(pilot)) {
            _burned = true;
        }

        if (_settled) {
            return;
        }

        // Negated so that a NaN execution time also settles instead of computing.
        if (_burned || !(node.ExecutionTime > world.EvalTime)) {
            _settled = true;
            _waiting = 0;
            return;
        }

        if (_waiting != 0) {
            if (!TryTake(_waiting, out Result? done)) {
                return;
            }

            _waiting = 0;
            // One pass only: once its result is taken the node settles and is not
            // recomputed until a different node is followed.
            _settled = true;
            if (done.Found) {
                var nodes = pilot.State.ManeuverNodes;
                // Stamps the anchored copy into slot 0 of the vessel's node list, replacing
                // whatever node is held there.
                nodes[0] = node.With(positionAtNode: done.Position, velocityAtNode: done.Velocity);
            }
            return;
        }

        CelestialBody? origin = world.SolarSystem.TryById(node.PrimaryBodyId);
        LagrangeFlightModel model;
        try {
            // A model that cannot be built, or an unknown primary body, settles the node with no
            // anchor rather than retrying every frame.
            model = new LagrangeFlightModel(world);
        } catch (InvalidOperationException) {
            _settled = true;
            return;
        }

        if (origin == null) {
            _settled = true;
            return;
        }

        // The counter is static and pre-incremented, so ids are unique across instances and never
        // 0, which is what lets _waiting == 0 mean "not waiting".
        var job = new Job(Interlocked.Increment(ref _nextId), model, pilot.PrimaryBody,
            new OrbitState(pilot.State.Position, pilot.State.Velocity),
            origin, node.ExecutionTime);
        _waiting = job.Id;
        Submit(job);
        // Inline mode waits for its own computation so the very next render stamps
        // a settled anchor; the background instance stamps once its result lands.
        if (Inline) {
            // Submit has already stored the result, so this call takes it and settles. It cannot
            // recurse again because _waiting is now nonzero.
            Update(world, pilot);
        }
    }

    // Computes the anchor on the calling thread instead of a background task.
    internal bool Inline { get; set; }

    // A result in flight from before the reset must not land - it would stamp an
    // outdated anchor. Drop any such result so the next update recomputes against
    // the current pilot.
    internal void Clear()
    {
        // A worker already running may still publish afterwards. Its id no longer matches
        // _waiting, so TryTake discards it.
        lock (_gate) {
            _pending = null;
            _done = null;
        }
        Forget();
    }

    private void Forget()
    {
        _nodeId = null;
        _nodeTime = double.NaN;
        _burned = false;
        _settled = false;
        _waiting = 0;
    }

    private void Submit(Job job)
    {
        if (Inline) {
            Result result;
            try {
                result = Run(job);
            } catch (Exception) {
                result = new Result(job.Id, false, default, default);
            }
            lock (_gate) {
                _done = result;
            }
            return;
        }

        // Only the newest job is kept: a newer submit replaces one not yet started, and at most
        // one worker runs at a time.
        lock (_gate) {
            _pending = job;
            if (_running) {
                return;
            }

            _running = true;
        }

        _ = Task.Run(RunPending);
    }

    // Returns the finished result for job id, discarding the slot so the waiting
    // anchor proceeds exactly once, or false while its result is not ready.
    private bool TryTake(long id, out Result result)
    {
        lock (_gate) {
            // Assigned before the check only to fill the out parameter; callers read it only when
            // true is returned.
            result = _done!;
            if (_done == null || _done.Id != id) {
                return false;
            }

            _done = null;
            return true;
        }
    }

    private void RunPending()
    {
        while (true) {
            Job job;
            lock (_gate) {
                // _running is cleared under the same lock as the empty check, so a job submitted
                // after this point starts a new worker and is never stranded.
                if (_pending == null) {
                    _running = false;
                    return;
                }

                job = _pending;
                _pending = null;
            }

            Result result;
            try {
                result = Run(job);
            } catch (Exception) {
                // A failing computation still publishes a not-found result, so the waiting anchor
                // settles instead of waiting forever.
                result = new Result(job.Id, false, default, default);
            }

            lock (_gate) {
                // Overwrites any earlier result; a result for a superseded job is simply replaced.
                _done = result;
            }
        }
    }

    // The craft's state at the node's execution time: its recorded state relative to its
    // primary is made absolute at the model's capture time, propagated to the node's
    // time and expressed relative to the node's primary body.
    private static Result Run(Job job)
    {
        LagrangeFlightModel model = job.Model;
        // Local was recorded relative to the pilot's primary, so that body's state at capture time
        // is the basis to add it to.
        if (!model.TryBody(job.Origin, model.CaptureTime, out OrbitState basis)) {
            return new Result(job.Id, false, default, default);
        }

        var at = new OrbitState(basis.Position + job.Local.Position,
            basis.Velocity + job.Local.Velocity);
        if (!model.Propagate(at, model.CaptureTime, job.Time, out OrbitState final,
                precision: Precision) || !model.TryRelative(job.Frame, final, job.Time, out OrbitState frame)) {
            return new Result(job.Id, false, default, default);
        }
        return new Result(job.Id, true, frame.Position, frame.Velocity);
    }
}
