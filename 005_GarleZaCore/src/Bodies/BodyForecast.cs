/*
 * BodyForecast records, at one anchor time, each eligible body's position and velocity relative to
 * its parent along with a gravitational parameter. Later queries propagate those records as
 * two-body orbits. When the live source is an ephemeris positioned exactly at the capture time, it
 * also builds a numerical forecast. Conic and Computed are lazily built views over the same
 * records. Use installs a forecast as the calling thread's Current, and disposing the returned
 * Scope restores the previous one, so scopes must be disposed in reverse order of creation.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

public sealed class BodyForecast
{
    /// <summary>
    /// Keyed ordinally by body id, and filled only with bodies that pass Capture's filters.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries;
    /// <summary>
    /// Caches OrbitOf results per body, including null for bodies without an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, KeplerianElements?> _orbits = new();
    private readonly NumericalBodyForecast? _numerical;
    private BodyForecast? _conic;
    private BodyForecast? _computed;

    public double AnchorTime { get; }

    /// <summary>
    /// Passed to the numerical forecast's lookup; only the Computed view sets it to false.
    /// </summary>
    bool Extends { get; init; } = true;

    private BodyForecast(double anchorTime, Dictionary<string, Entry> entries, NumericalBodyForecast? numerical)
    {
        AnchorTime = anchorTime;
        _entries = entries;
        _numerical = numerical;
    }

    /// <summary>
    /// Without a numerical forecast this returns itself; otherwise it is a shared-entry copy whose
    /// TryNumericalState always fails.
    /// </summary>
    public BodyForecast Conic => _numerical is null ? this : _conic ??= new BodyForecast(AnchorTime, _entries, null);

    public BodyForecast Computed => _numerical is null ? this
        : _computed ??= new BodyForecast(AnchorTime, _entries, _numerical) { Extends = false };

    public static BodyForecast Capture(
        SolarSystem system,
        IBodyMotionSource live,
        double time,
        Func<CelestialBody, double> mu,
        int numericalStepsPerNode = 8)
    {
        var entries = new Dictionary<string, Entry>(system.Bodies.Count, StringComparer.Ordinal);
        foreach (var body in system.Bodies)
        {
            var parent = body.Parent;
            // Roots, barycenters, children of barycenters and binary members are skipped, so
            // TryLocalState and OrbitOf report nothing for them.
            if (parent is null || body.IsBarycenter || parent.IsBarycenter || body.BinaryMemberOf is not null) continue;
            if (!live.TryStateAtTime(body.Id, time, out var child))
                continue;
            if (!live.TryStateAtTime(parent.Id, time, out var parentState))
                continue;
            var childMu = RelativeOrbitMu(body, mu);
            // Zero, negative or non-finite parameters, such as the 0 returned for a parentless
            // body, are dropped.
            if (childMu <= 0 || !double.IsFinite(childMu)) continue;
            entries[body.Id] = new Entry(child.Position - parentState.Position, child.Velocity - parentState.Velocity, childMu);
        }
        // The numerical forecast requires the ephemeris's current time to equal the capture time
        // exactly, and at most 128 bodies.
        var numerical = live is BodyEphemeris ephemeris
            && ephemeris.CurrentTime == time
            && system.Bodies.Count <= 128
            ? new NumericalBodyForecast(system, ephemeris, mu, numericalStepsPerNode)
            : null;
        return new BodyForecast(time, entries, numerical);
    }

    internal bool TryNumericalState(CelestialBody body, double time, out OrbitState state)
    {
        state = default;
        return _numerical is not null && _numerical.TryStateAtTime(body.Id, time, out state, Extends);
    }

    /// <summary>
    /// For a binary member, the pair's total from mu is scaled by the cube of the other member's
    /// share of the stored Mu values. For example, with primary Mu 3 and secondary Mu 1, the
    /// secondary gets 4·(3/4)³ = 1.6875. Any other body gets mu(parent) + mu(body), or 0 when it
    /// has no parent.
    /// </summary>
    public static double RelativeOrbitMu(CelestialBody body, Func<CelestialBody, double> mu)
    {
        var binary = body.BinaryMemberOf;
        if (binary?.BinaryPrimary is { } primary && binary.BinarySecondary is { } secondary)
        {
            var pair = mu(primary) + mu(secondary);
            var childFraction = body == primary ? secondary.Mu : primary.Mu;
            var orbitFraction = childFraction / (primary.Mu + secondary.Mu);
            return pair * orbitFraction * orbitFraction * orbitFraction;
        }
        return body.Parent is { } parent ? mu(parent) + mu(body) : 0.0;
    }

    public bool TryLocalState(CelestialBody body, double t, out OrbitState local)
    {
        if (_entries.TryGetValue(body.Id, out var entry)
            && OrbitSolver.PropagateUniversal(entry.Position, entry.Velocity, entry.Mu, t - AnchorTime) is { } state)
        {
            local = state;
            return true;
        }
        local = default;
        return false;
    }

    public KeplerianElements? OrbitOf(CelestialBody body)
    {
        if (_orbits.TryGetValue(body.Id, out var cached))
            return cached;
        KeplerianElements? orbit = null;
        if (_entries.TryGetValue(body.Id, out var entry)
            && OrbitSolver.PropagateUniversal(entry.Position, entry.Velocity, entry.Mu, -AnchorTime) is { } state)
            orbit = OrbitSolver.FromStateVector(state.Position, state.Velocity, entry.Mu);
        // If another thread stored a value first, that value is returned instead.
        return _orbits.GetOrAdd(body.Id, orbit);
    }

    /// <summary>The calling thread's captured forecast, or <c>null</c> to use present body state.</summary>
    [ThreadStatic] static BodyForecast? _current;

    /// <summary>The calling thread's forecast, or <c>null</c> for present body state.</summary>
    public static BodyForecast? Current => _current;

    /// <summary>Installs a captured body history for the calling thread and returns a scope that
    /// restores the previous one. A <c>null</c> forecast is a no-op.</summary>
    public static Scope Use(BodyForecast? forecast)
    {
        // The previous value is captured before the new one is installed, so disposal restores it;
        // with a null forecast, disposal just rewrites the same value.
        var scope = new Scope(_current);
        if (forecast is not null) _current = forecast;
        return scope;
    }

    readonly struct Entry(Vec2D position, Vec2D velocity, double mu)
    {
        public readonly Vec2D Position = position;
        public readonly Vec2D Velocity = velocity;
        public readonly double Mu = mu;
    }

    /// <summary>Restores the previous forecast on dispose.</summary>
    public readonly struct Scope : IDisposable
    {
        readonly BodyForecast? _previous;
        internal Scope(BodyForecast? previous) => _previous = previous;
        /// <summary>
        /// Because _current is thread-static, disposing writes to whichever thread calls Dispose.
        /// </summary>
        public void Dispose() => _current = _previous;
    }
}
