/*
 * Caches the time at which the active vessel next reaches the navigation target's sphere of
 * influence, returned with the body id, or null if there is none. Get tries cheap reuse tests
 * before recomputing: first the same rails object, then matching orbit geometry, then a short
 * grace window while the orbit keeps changing. Any of these forces a fresh Compute: a change of
 * gravity, target or primary, an earlier eval time, a build at least MaxAgeCalls old, or a cached
 * entry time that has passed.
 */
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

public sealed class NavTargetSoiEntryCache
{
    /// <summary>Age cap between eager full rebuilds.</summary>
    public const long MaxAgeCalls = 30;
    /// <summary>Calls within which a changed orbit still reuses the cached result.</summary>
    public const long ThrustReuseCalls = 15;
    /// <summary>Imminent-entry shortcut boundary in eval seconds.</summary>
    public const double ImminentEntrySeconds = 120.0;

    private RailsState? _rails;
    private KeplerianElements? _elements;
    private GravityParameters _gravity;
    private string? _targetId;
    private CelestialBody? _primary;
    private long _builtCall;
    private long _call;
    private (double Time, string BodyId)? _result;
    /// <summary>
    /// Starts at negative infinity so the first call always counts as monotonic.
    /// </summary>
    private double _lastEvalTime = double.NegativeInfinity;

    public long ComputeCount { get; private set; }

    public (double Time, string BodyId)? Get(
        Vessel active,
        CelestialBody navBody,
        double evalTime,
        IEnumerable<CelestialBody> allBodies,
        GravityParameters gravity = default)
    {
        // Every Get advances this counter, so MaxAgeCalls and ThrustReuseCalls measure age in
        // calls, not seconds.
        _call++;
        var rails = active.Rails;
        var monotonic = evalTime >= _lastEvalTime;
        _lastEvalTime = evalTime;
        // A cached entry at or before evalTime has already passed and is never reused; a null
        // result can still be reused.
        var warmEnough = monotonic && _gravity == gravity && navBody.Id == _targetId
            && ReferenceEquals(active.PrimaryBody, _primary)
            && _call - _builtCall < MaxAgeCalls
            && (_result is not { } cached || cached.Time > evalTime);
        // The same rails instance means the trajectory has not been replaced since the last check.
        if (warmEnough && rails is not null && ReferenceEquals(rails, _rails))
            return _result;

        var elements = OrbitSolver.FromStateVector(
            active.State.Position,
            active.State.Velocity,
            gravity.Mu(active.PrimaryBody));
        if (warmEnough && elements is not null)
        {
            if (TransferPlanner.OrbitGeometryMatches(_elements, elements))
            {
                // Adopting the new rails lets the next call take the cheaper reference check
                // above.
                _rails = rails;
                return _result;
            }
            // Example: built on call 10, now call 20, entry 300 s away; 10 < 15 and 300 > 120, so
            // the old answer stands even though the orbit changed.
            if (_call - _builtCall < ThrustReuseCalls
                && (_result is not { } near || near.Time - evalTime > ImminentEntrySeconds))
                return _result;
        }

        // Null elements give a null result, but all cache keys are still reset.
        _result = elements is null
            ? null
            : Compute(elements, active.PrimaryBody, navBody, evalTime, allBodies, gravity);
        ComputeCount++;
        _elements = elements;
        _rails = rails;
        _gravity = gravity;
        _targetId = navBody.Id;
        _primary = active.PrimaryBody;
        _builtCall = _call;
        return _result;
    }

    private static (double Time, string BodyId)? Compute(
        KeplerianElements el,
        CelestialBody primary,
        CelestialBody navBody,
        double evalTime,
        IEnumerable<CelestialBody> allBodies,
        GravityParameters gravity)
    {
        var target = NavTargetSoiEntry.PromoteTarget(navBody, primary);
        var entry = NavTargetSoiEntry.Find(el, primary, target, evalTime, allBodies, gravity);
        if (entry is not null)
            return (entry.EntryEvalTime, target.Id);

        // When the target is an ancestor, reaching it means leaving the primary, so the primary's
        // exit time is reported under the target's id.
        if (IsAncestor(navBody, primary))
        {
            var exit = PatchedConicsPredictor.PredictExit(el, primary, evalTime, gravity);
            if (exit is not null)
                return (exit.ExitEvalTime, navBody.Id);
        }

        return null;
    }

    private static bool IsAncestor(CelestialBody candidate, CelestialBody body)
    {
        // The walk starts at the parent, so a body is never its own ancestor.
        for (var parent = body.Parent; parent is not null; parent = parent.Parent)
        {
            if (ReferenceEquals(parent, candidate))
                return true;
        }
        return false;
    }
}
