/*
 * Snapshots a vessel, its primary body and an optional target craft into a request, then runs a
 * route search either inline on the caller's thread or on a background task. Submit marks each
 * request id as the latest one. The background loop takes pending requests one at a time, and a
 * newer Submit replaces any request that has not started yet. A finished result is kept only if
 * its id still matches the latest submission. Callers use NextId, then Capture, then Submit, and
 * poll TryTake with that id until it returns true.
 */
using System.Threading.Tasks;

namespace GarleZa.Core.Orbit
{
    internal sealed record LagrangePlanRequest(
        long Id,
        LagrangeFlightModel Model,
        Bodies.CelestialBody Origin,
        OrbitState Local,
        NavDestination Destination,
        Bodies.CelestialBody? DestinationPrimary,
        OrbitState DestinationLocal,
        LagrangePlanMode Mode,
        double Arrival,
        double CorrectionThreshold,
        double CorrectionLead)
    {
        internal double AvailableDeltaV { get; init; }

        internal static LagrangePlanRequest Capture(
            long id,
            Sim.WorldState world,
            Sim.Vessel vessel,
            NavDestination destination,
            LagrangePlanMode mode,
            double arrival = double.NaN,
            double correctionThreshold = 0,
            double correctionLead = 0)
        {
            // A missing craft is only an error for vessel destinations; otherwise the target is
            // null and DestinationLocal stays default.
            var target = destination.Vessel(world);
            if (destination.IsVessel && target == null)
                throw new System.InvalidOperationException("The target craft is gone.");
            return new LagrangePlanRequest(
                id,
                new LagrangeFlightModel(world),
                vessel.PrimaryBody,
                new OrbitState(vessel.State.Position, vessel.State.Velocity),
                destination,
                target?.PrimaryBody,
                target == null
                    ? default
                    : new OrbitState(target.State.Position, target.State.Velocity),
                mode,
                arrival,
                correctionThreshold,
                correctionLead)
            { AvailableDeltaV = Sim.VesselFuel.StageDeltaV(vessel) };
        }
    }

    internal sealed record LagrangePlanResult(
        long Id, LagrangeRoute? Route, string? Failure);

    // Runs at most one background search at a time. Only the result for the
    // most recently submitted id is kept deliverable.
    internal sealed class LagrangePlanWorker
    {
        private readonly object _gate = new();
        private LagrangePlanRequest? _pending;
        private LagrangePlanResult? _done;
        private bool _running;
        private long _submitted;

        private static long _nextId;

        internal bool Inline { get; set; }

        /// <summary>
        /// The counter is static and shared by every worker, and Interlocked keeps ids unique
        /// across threads. Ids start at 1, so the zero that Clear writes never matches a real
        /// request.
        /// </summary>
        internal long NextId() => System.Threading.Interlocked.Increment(ref _nextId);

        internal bool Knows(long id)
        {
            lock (_gate)
                return id == _submitted;
        }

        internal void Submit(LagrangePlanRequest request)
        {
            // The planner runs synchronously here, and its exceptions are not caught, unlike in
            // RunPending.
            if (Inline)
            {
                var result = LagrangeRoutePlanner.Run(request);
                lock (_gate)
                {
                    _done = result;
                    _submitted = request.Id;
                }
                return;
            }
            lock (_gate)
            {
                _submitted = request.Id;
                _pending = request;
                // A running loop will pick up the request just stored. Any earlier pending request
                // it overwrote is dropped without ever running.
                if (_running)
                    return;
                _running = true;
            }
            // The task is started outside the lock, so the planner never runs while the gate is
            // held.
            System.Threading.Tasks.Task.Run(RunPending);
        }

        internal bool TryTake(long id, out LagrangePlanResult? result)
        {
            lock (_gate)
            {
                result = _done;
                // On a mismatch, result still receives the stored result, and _done is left in
                // place.
                if (_done == null || _done.Id != id)
                    return false;
                // Clearing the slot means each result is handed out only once.
                _done = null;
                return true;
            }
        }

        internal void Clear()
        {
            lock (_gate)
            {
                _pending = null;
                _done = null;
                _submitted = 0;
            }
        }

        private void RunPending()
        {
            while (true)
            {
                LagrangePlanRequest request;
                lock (_gate)
                {
                    // The loop clears _running under the same lock that Submit checks, so a
                    // request can't be queued after the loop has decided to exit.
                    if (_pending == null)
                    {
                        _running = false;
                        return;
                    }
                    request = _pending;
                    _pending = null;
                }
                LagrangePlanResult result;
                try
                {
                    // The planner runs outside the lock so that Submit and TryTake do not block
                    // during a search.
                    result = LagrangeRoutePlanner.Run(request);
                }
                catch (System.Exception)
                {
                    result = new LagrangePlanResult(
                        request.Id, null, Loc.T("The route calculation failed."));
                }
                lock (_gate)
                {
                    // A result for a superseded or cleared id is thrown away.
                    if (request.Id == _submitted)
                        _done = result;
                }
            }
        }
    }
}
