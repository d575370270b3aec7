/*
 * Plans an impulsive route from the ship's present orbit to a destination given by
 * NavDestinationTrack, either as a departure transfer or as a correction to the current coast. Run
 * builds a planner from the request, keeps the flight model's Use scope open, calls PlanDeparture
 * or PlanCoast, and turns a null route into the Failure text. Departure planning makes Lambert and
 * phasing seeds in the origin's frame, its parent or a common ancestor, sorts them by estimated
 * Δv, and places the cheapest on the predicted coast. It then refines them by shooting against the
 * integrated model within work budgets read from _model.Work. The coast in _coast and _coastEnd is
 * shared state that ExtendCoast grows on demand and CoastAt interpolates, so callers extend it
 * before reading a time.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>Plans a route to a chosen Lagrange point.</summary>
/// <remarks>
/// The route is a sequence of free-fall arcs joined by instantaneous burns. Candidate
/// windows are ordered by an estimated cost, and only a bounded number of them are
/// solved by shooting against the integrated flight model.
/// </remarks>
internal sealed partial class LagrangeRoutePlanner
{
    /// <summary>
    /// A sixth of the time scale, clamped to [10, 3600] seconds; a non-finite or non-positive scale
    /// gives 300. For example, a 5400 s orbit gives 900 and a 30 s scale gives 10.
    /// </summary>
    internal static double BurnWindow(double timeScale) => !double.IsFinite(timeScale) || timeScale <= 0
        ? 300
        : Math.Clamp(timeScale / 6, 10, 3600);
    /// <summary>
    /// Accepts exactly the range that BurnWindow clamps a finite positive scale into.
    /// </summary>
    internal static bool IsValidBurnWindow(double seconds) => seconds >= 10 && seconds <= 3600;

    /// <summary>
    /// Scales with the separation and clamps to [15, 500]: a separation of 1,000,000 gives 300,
    /// while 10,000 gives 3, which is raised to 15.
    /// </summary>
    internal static double ArrivalRadius(double separation)
        => Math.Clamp(separation * 0.0003, 15, 500);

    /// <summary>
    /// Departure times sampled by each seed family. The same count also caps the rounds of the
    /// golden-section search in FindPass.
    /// </summary>
    private const int TimeSamples = 40;
    /// <summary>
    /// Caps how many distinct seeds PlanDeparture puts into the materialize-and-solve loop.
    /// </summary>
    private const int MaxAttempts = 14;
    // Work is measured in field samples; this bounds the total spent on candidate solves.
    private const int AttemptWork = 240000;
    /// <summary>
    /// At most this many phasing seeds are tried in the single-burn loop.
    /// </summary>
    private const int PhasingCandidates = 2;
    /// <summary>
    /// Each budgeted solve sets _solveLimit to the current work plus this amount, and both shooting
    /// loops give up once the model's work passes that limit.
    /// </summary>
    private const int SolveWork = 25000;
    /// <summary>
    /// Precision handed to the model while searching. The coast, the final polish and the drawn
    /// routes use FinalPrecision instead.
    /// </summary>
    private const double SearchPrecision = 28;
    private const double FinalPrecision = 48;

    /// <summary>
    /// Local seeds transfer inside the origin's frame. Escape seeds hold the excess velocity and
    /// departure time in the parent frame rather than a burn. Direct seeds are Lambert arcs in a
    /// shared ancestor frame, and the prompt fallback seeds use this kind too.
    /// </summary>
    private enum SeedKind : byte { Local, Escape, Direct }

    /// <summary>
    /// Cost is the estimate that orders the seeds. Positive is the Lambert sense of motion and
    /// Frame is the frame the arc was solved in; Materialize solves again in that frame, or in the
    /// origin's frame when it is null.
    /// </summary>
    private readonly record struct Seed(
        SeedKind Kind, double Time, Vec2D Delta, double Arrival, double Cost,
        bool Phasing = false, bool Positive = true, CelestialBody? Frame = null);

    /// <summary>
    /// Before is the coast state at the burn and End is the state reached at Arrival. Destination
    /// is the destination's state at that time. Finish sets Cost to the impulse plus the leftover
    /// relative speed, while the outbound half of a staged route counts only its impulse.
    /// </summary>
    private readonly record struct Solution(
        double BurnTime, OrbitState Before, Vec2D DeltaV,
        double Arrival, OrbitState End, OrbitState Destination, double Cost);

    /// <summary>
    /// Flight model used for propagation, frames and sensitivities; its Work counter drives every
    /// budget check in this class.
    /// </summary>
    private readonly LagrangeFlightModel _model;
    private readonly NavDestinationTrack _destination;
    /// <summary>
    /// Capture time of the model; every search is measured from here.
    /// </summary>
    private readonly double _now;
    /// <summary>
    /// Absolute state of the ship: the origin's state at _now plus the origin-relative _local
    /// state.
    /// </summary>
    private readonly OrbitState _start;
    private readonly CelestialBody _origin;
    private readonly OrbitState _local;
    /// <summary>
    /// Conic elements of the local state about the origin. When this is null, LocalOrbitAt falls
    /// back to straight-line motion.
    /// </summary>
    private readonly KeplerianElements? _localOrbit;
    /// <summary>
    /// Period of the local orbit, or the circular period at the current radius when the orbit is
    /// not elliptic. It sets sampling spans, duplicate spacing and coast horizons.
    /// </summary>
    private readonly double _timeScale;
    /// <summary>
    /// Earliest offset from _now at which a burn is placed: 8% of the time scale, clamped to [15,
    /// 300].
    /// </summary>
    private readonly double _lead;
    // Duration of a burn window, and the miss distance a solution must meet.
    private readonly double _window;
    private readonly double _tolerance;
    /// <summary>
    /// Together with _orbitalSpeed, this feeds WindowChoice.SoonerWorthIt when an earlier but
    /// costlier solution is weighed against a cheaper one.
    /// </summary>
    private readonly double _availableDeltaV;
    private readonly double _orbitalSpeed;

    /// <summary>
    /// Set on a specific failure path; Run supplies a generic message when this is still null.
    /// </summary>
    private string? Failure { get; set; }
    /// <summary>
    /// Time up to which _coast has been propagated; CoastAt is only meaningful up to here.
    /// </summary>
    private double _coastEnd;
    /// <summary>
    /// Set when propagation stops short of its target. After that ExtendCoast refuses any further
    /// extension.
    /// </summary>
    private bool _coastBroken;
    /// <summary>
    /// Predicted unpowered path from _now in increasing time. ExtendCoast adds its first node, at
    /// _now, lazily.
    /// </summary>
    private readonly List<FlightNode> _coast = [];
    /// <summary>
    /// Absolute work value at which Shoot and SolveTangent stop. int.MaxValue means no limit, and
    /// it is restored after each budgeted phase.
    /// </summary>
    private int _solveLimit = int.MaxValue;

    private LagrangeRoutePlanner(LagrangePlanRequest request)
    {
        _model = request.Model;
        _destination = NavDestinationTrack.Create(request);
        _now = request.Model.CaptureTime;
        _origin = request.Origin;
        _local = request.Local;
        _model.TryBody(_origin, _now, out var originState);
        // The ship's absolute state is the origin's absolute state plus the relative one, so later
        // frame conversions can start from _start.
        _start = new OrbitState(originState.Position + _local.Position, originState.Velocity + _local.Velocity);
        _localOrbit = OrbitSolver.FromStateVector(_local.Position, _local.Velocity, _model.Mu(_origin));
        // An elliptic orbit uses its period. Otherwise the period is 2π√(r³/μ) at the present
        // radius, with r floored at 1 so a zero radius still gives a finite value.
        _timeScale = _localOrbit is { IsElliptic: true }
            ? _localOrbit.Period
            : Math.Tau * Math.Sqrt(Math.Pow(Math.Max(_local.Position.Length, 1), 3) / _model.Mu(_origin));
        // For example, a 5400 s period gives 432, which is clamped to 300, and a 1000 s period
        // gives 80.
        _lead = Math.Clamp(_timeScale * 0.08, 15, 300);
        _window = BurnWindow(_timeScale);
        _tolerance = _destination.Tolerance;
        _availableDeltaV = request.AvailableDeltaV;
        // An elliptic orbit takes the speed WindowChoice derives from μ and the semi-major axis.
        // Otherwise the present speed is used.
        _orbitalSpeed = _localOrbit is { IsElliptic: true }
            ? WindowChoice.OrbitalSpeed(_localOrbit.Mu, _localOrbit.SemiMajorAxis)
            : _local.Velocity.Length;
    }

    internal static LagrangePlanResult Run(LagrangePlanRequest request)
    {
        var planner = new LagrangeRoutePlanner(request);
        // The using declaration keeps the model's Use scope open through planning and result
        // building until Run returns.
        using var _ = request.Model.Use();
        var route = request.Mode == LagrangePlanMode.Departure
            ? planner.PlanDeparture()
            : planner.PlanCoast(request.Arrival, request.CorrectionThreshold, request.CorrectionLead);
        // A null route gets the planner's own Failure text if one was set, else a mode-specific
        // default. A route that was found carries no message.
        return new LagrangePlanResult(request.Id, route, route is null
            ? planner.Failure ?? (request.Mode == LagrangePlanMode.Departure
                ? Loc.F("No transfer to this {0} was found from the current orbit.", LagrangeNavigation.NounLabel(planner._destination.Noun))
                : Loc.T("The predicted path is lost."))
            : null);
    }

    # region geometry

    /// <summary>The destination's state at a time.</summary>
    private bool TryPoint(double time, out OrbitState point) => _destination.TryState(time, out point);

    /// <summary>The destination's state at a time, as seen by a path arriving in the given state.</summary>
    private bool TryPointFor(double time, OrbitState arriving, out OrbitState point)
        => _destination.TryState(time, arriving, out point);

    /// <summary>
    /// Destination state relative to a frame at a time; false when either the destination or the
    /// frame conversion cannot be evaluated.
    /// </summary>
    private bool TryPointIn(CelestialBody frame, double time, out OrbitState relative)
    {
        relative = default;
        return TryPoint(time, out var point) && _model.TryRelative(frame, point, time, out relative);
    }

    /// <summary>
    /// Climbs from the origin's parent to the first ancestor that contains home. The origin itself
    /// is never returned, and the result is null when no ancestor qualifies.
    /// </summary>
    private CelestialBody? CommonFrame(CelestialBody home)
    {
        var ancestor = _origin.Parent;
        while (ancestor is not null && !IsWithin(home, ancestor)) ancestor = ancestor.Parent;
        return ancestor;
    }

    /// <summary>
    /// A body counts as within itself, so IsWithin(x, x) is true.
    /// </summary>
    internal static bool IsWithin(CelestialBody body, CelestialBody ancestor)
    {
        for (CelestialBody? current = body; current is not null; current = current.Parent)
            if (current == ancestor) return true;
        return false;
    }

    /// <summary>
    /// Origin-relative state on the local conic at a time. Without elements it extrapolates the
    /// current velocity in a straight line.
    /// </summary>
    private OrbitState LocalOrbitAt(double time)
        => _localOrbit is null
            ? new OrbitState(_local.Position + _local.Velocity * (time - _now), _local.Velocity)
            : OrbitSolver.StateAtTime(_localOrbit, time - _now);

    #endregion

    #region departure

    /// <summary>Seeds every candidate window, solves the cheapest of them within a work
    /// budget, then weighs single-burn solutions against two-burn ones.</summary>
    private LagrangeRoute? PlanDeparture()
    {
        // With no destination state at _now there is nothing to aim at, so planning stops before
        // any seeding.
        if (!TryPoint(_now, out var pointNow))
        {
            Failure = _destination.IsPoint
                ? Loc.T("This pair no longer defines a Lagrange point.")
                : Loc.T("The target's path cannot be predicted.");
            return null;
        }
        // Frame the destination lies in now; it decides which seed families are generated.
        var home = _model.FrameAt(pointNow.Position, _now);
        var seeds = new List<Seed>();
        var local = IsWithin(home, _origin);
        // Local seeds are used when the destination lies in the origin's hierarchy, or when it is
        // within 1.25 origin sphere radii of the ship.
        if (local || (pointNow.Position - _start.Position).Length < _origin.SoiRadius * 1.25)
            LocalSeeds(seeds);
        // Outside the origin's hierarchy, escape seeds are used when the shared ancestor is the
        // origin's direct parent, and direct Lambert seeds when it is higher up.
        if (!local && CommonFrame(home) is { } common)
        {
            if (_origin.Parent == common) EscapeSeeds(seeds, common);
            else DirectSeeds(seeds, common);
        }
        if (seeds.Count == 0)
        {
            Failure = Loc.F("No transfer window to this {0} was found from the current orbit.", LagrangeNavigation.NounLabel(_destination.Noun));
            return null;
        }
        // Ascending estimated cost, so the loop below tries the cheapest windows first.
        seeds.Sort((x, y) => x.Cost.CompareTo(y.Cost));

        var tried = new List<Seed>();
        var materialized = new List<Seed>();
        var phasingTried = 0;
        var solved = new List<Solution>();
        Solution? best = null;

        // Escape seeds try the tangent solver first, because their seed is a prograde ejection;
        // other seeds try the full vector solve first. Each solve gets its own SolveWork budget.
        void TrySolve(Seed seed)
        {
            _solveLimit = _model.Work + SolveWork;
            var result = seed.Kind == SeedKind.Escape
                ? SolveTangent(seed.Time, seed.Delta, seed.Arrival) ?? SolveVector(seed.Time, seed.Delta, seed.Arrival)
                : SolveVector(seed.Time, seed.Delta, seed.Arrival) ?? SolveTangent(seed.Time, seed.Delta, seed.Arrival);
            // Rejects a solution whose cost exceeds 1.8 times the estimate plus 20; NaN is
            // rejected too, since the comparison is negated. An estimate of 100 accepts up to 200.
            // Retrograde burns toward an outward destination are also dropped.
            if (result is not { } found || !(found.Cost <= seed.Cost * 1.8 + 20) ||
                BrakesOutward(found.BurnTime, found.DeltaV, found.Destination, found.Arrival)) return;
            solved.Add(found);
            if (best is not { } current || found.Cost < current.Cost) best = found;
        }

        foreach (var seed in seeds)
        {
            // Stops once MaxAttempts seeds have entered the loop or the model has spent
            // AttemptWork.
            if (tried.Count >= MaxAttempts || _model.Work > AttemptWork) break;
            // Skips a seed that cannot clearly beat the best solution, unless arriving sooner is
            // worth its cost. For example, a best cost of 100 against an estimate of 95 is
            // skipped, since 100 < 104.5.
            if (best is { } cheapest && cheapest.Cost < seed.Cost * 1.1 && !SoonerWorthIt(seed.Cost, seed.Arrival, cheapest)) continue;
            if (seed.Phasing && phasingTried >= PhasingCandidates) continue;
            // Skip seeds that repeat a departure and arrival already tried.
            var distinct = true;
            var near = 0;
            foreach (var other in tried)
            {
                // Only seeds of the same kind within a quarter time scale are compared. A tried
                // seed with an arrival closer than 15% of this seed's flight marks it a duplicate.
                // For example, with a 5400 s scale, seeds at 1000 and 2000 arriving at 4000 and
                // 4300 are within 1350, and 300 < 450.
                if (other.Kind != seed.Kind || Math.Abs(other.Time - seed.Time) >= _timeScale * 0.25) continue;
                near++;
                if (Math.Abs(other.Arrival - seed.Arrival) < (seed.Arrival - seed.Time) * 0.15) distinct = false;
            }
            // Also skips when two nearby seeds were already tried, which spreads the attempts
            // across different windows.
            if (!distinct || near >= 2) continue;
            // Seeds count as tried before they are materialized, so ones that fail later still use
            // up attempts and spacing.
            tried.Add(seed);
            if (seed.Phasing) phasingTried++;
            // Extends the coast past the seed by 1.2 time scales plus a window. If that fails, the
            // seed is still used when its burn window ends before the reached coast end.
            if (!ExtendCoast(seed.Time + _timeScale * 1.2 + _window) && seed.Time + _window > _coastEnd) continue;
            if (Materialize(seed) is not { } burn) continue;
            // Stores the seed with the time and Δv placed on the real coast, so the two-burn stage
            // below reuses them.
            materialized.Add(seed with { Time = burn.Time, Delta = burn.Delta });
            TrySolve(materialized[^1]);
        }
        // Only when no seed solved, a few seeds departing one lead ahead are solved as a last
        // resort.
        if (best is null)
            foreach (var seed in PromptSeeds(pointNow, home))
            {
                if (_model.Work > AttemptWork) break;
                TrySolve(seed);
            }
        _solveLimit = int.MaxValue;

        // Two-burn routes are tried when nothing solved, or when a phasing seed promises
        // to clearly beat the cheapest single burn.
        var staged = best is not { } direct || materialized.Exists(seed => seed.Phasing && seed.Cost * 1.6 + 30 < direct.Cost);
        (Solution Outbound, Solution Final)? twoBurn = null;
        var twoBurnCost = double.PositiveInfinity;
        if (staged)
            foreach (var seed in materialized)
            {
                // When a single burn exists, only phasing seeds are staged.
                if (best is not null && !seed.Phasing) continue;
                // A fixed work ceiling for the staged phase, separate from AttemptWork.
                if (_model.Work > 400000) break;
                _solveLimit = _model.Work + SolveWork;
                if (SolveStaged(seed.Time, seed.Delta, seed.Arrival, seed.Phasing) is not { } pair) continue;
                var cost = pair.Outbound.Cost + pair.Final.Cost;
                // A pair is kept when its total is under twice the seed estimate plus 30, cheaper
                // than any earlier pair, and its first burn does not brake toward an outward
                // destination.
                if (cost < seed.Cost * 2 + 30 && cost < twoBurnCost &&
                    !BrakesOutward(pair.Outbound.BurnTime, pair.Outbound.DeltaV, pair.Final.Destination, pair.Final.Arrival))
                    (twoBurnCost, twoBurn) = (cost, pair);
            }
        _solveLimit = int.MaxValue;

        // Among the single-burn solutions, prefers the earliest arrival that is still worth it
        // over the cheapest.
        var chosen = SoonestWorthIt(solved, best);
        // The two-burn route wins when there is no single burn, or when it costs under 75% of the
        // cheapest single and the chosen single is not worth taking for its earlier arrival. best
        // is non-null whenever chosen is, because SoonestWorthIt returns null only without a
        // cheapest solution.
        if (twoBurn is { } route && (chosen is not { } single ||
            twoBurnCost < best!.Value.Cost * 0.75 &&
            !SoonerWorthIt(single.Cost, single.Arrival, twoBurnCost, route.Final.Arrival, route.Final.Arrival - route.Outbound.BurnTime)))
            return BuildBurnRoute(LagrangeBurnKind.Departure, route.Outbound.BurnTime, route.Outbound.Before,
                route.Outbound.DeltaV, route.Final.Arrival, null, route.Final);

        if (chosen is not { } solution)
        {
            // A coast that broke within one time scale of now is reported as hitting a surface or
            // atmosphere; otherwise a generic no-safe-transfer message is given.
            Failure = _coastBroken && _coastEnd < _now + _timeScale
                ? Loc.T("The current path meets a surface or atmosphere first.")
                : Loc.F("No safe transfer to this {0} was found.", LagrangeNavigation.NounLabel(_destination.Noun));
            return null;
        }
        // Polishes the chosen burn at FinalPrecision with the meeting time fixed. If that shoot
        // fails, the search-precision velocity is kept.
        var before = CoastAt(solution.BurnTime);
        var velocity = solution.Before.Velocity + solution.DeltaV;
        if (Shoot(before, solution.BurnTime, solution.Arrival, velocity, FinalPrecision, false, out var final, out _, out _))
            velocity = final;
        return BuildBurnRoute(LagrangeBurnKind.Departure, solution.BurnTime, before, velocity - before.Velocity, solution.Arrival, null);
    }

    /// <summary>The earliest solution that is still worth taking over the cheapest one.</summary>
    private Solution? SoonestWorthIt(List<Solution> solved, Solution? cheapest)
    {
        // Sorts the given list in place by arrival, then returns the first solution that is the
        // cheapest one or worth taking over it. Because the cheapest is itself in the list, the
        // loop returns no later than when it reaches it.
        if (cheapest is not { } best) return null;
        solved.Sort((a, b) => a.Arrival.CompareTo(b.Arrival));
        foreach (var solution in solved)
            if (solution.Equals(best) || SoonerWorthIt(solution.Cost, solution.Arrival, best)) return solution;
        return best;
    }

    private bool SoonerWorthIt(double soonerCost, double soonerArrival, Solution later)
        => SoonerWorthIt(soonerCost, soonerArrival, later.Cost, later.Arrival, later.Arrival - later.BurnTime);

    private bool SoonerWorthIt(double soonerCost, double soonerArrival, double laterCost, double laterArrival, double laterFlight)
        => WindowChoice.SoonerWorthIt(soonerCost, soonerArrival, laterCost, laterArrival, laterFlight, _availableDeltaV, _orbitalSpeed);

    /// <summary>Whether a retrograde burn heads for a destination beyond the ship's own orbit.</summary>
    private bool BrakesOutward(double burnTime, Vec2D deltaV, OrbitState destination, double arrival)
    {
        // Only retrograde impulses, opposed to the origin-relative velocity, can count as braking
        // outward.
        var local = LocalAt(burnTime);
        if (deltaV.Dot(local.Velocity) >= 0) return false;
        if (!_model.TryRelative(_origin, destination, arrival, out var relative)) return false;
        // The reach is the apoapsis radius for an elliptic orbit, otherwise the current radius at
        // the burn. A destination farther from the origin than this is outward.
        var reach = _localOrbit is { IsElliptic: true } ? _localOrbit.ApoapsisRadius : local.Position.Length;
        return relative.Position.Length > reach;
    }

    #endregion

    #region candidates

    /// <summary>Flight times tried, as fractions of a Hohmann transfer time.</summary>
    private static readonly double[] FlightFractions = [0.55, 0.7, 0.85, 1.0, 1.15, 1.35, 1.65, 2.0];

    /// <summary>Transfer seeds solved directly in a common ancestor frame.</summary>
    private void DirectSeeds(List<Seed> seeds, CelestialBody frame)
    {
        var mu = _model.Mu(frame);
        if (!(mu > 0) || !TryPointIn(frame, _now, out var now) || !_model.TryRelative(frame, _start, _now, out var start)) return;
        // Half the period of an ellipse whose semi-major axis is the mean of the two radii,
        // π√(a³/μ): the Hohmann transfer time.
        var duration = Math.PI * Math.Sqrt(Math.Pow((start.Position.Length + now.Position.Length) * 0.5, 3) / mu);
        // Angular rates, from the cross product of position and velocity divided by r².
        var startMotion = start.Position.Cross(start.Velocity) / (start.Position.Length * start.Position.Length);
        var nowMotion = now.Position.Cross(now.Velocity) / (now.Position.Length * now.Position.Length);
        // Departures span one synodic period, with the rate difference floored at 1e-12, but never
        // more than four transfer times.
        var horizon = Math.Min(
            Math.Tau / Math.Max(Math.Abs(startMotion - nowMotion), 1e-12),
            duration * 4);
        // Arcs run in the destination's own sense of motion.
        var prograde = now.Position.Cross(now.Velocity) >= 0;
        for (var index = 0; index < TimeSamples; index++)
        {
            // 40 departure times, evenly spaced from now plus lead across the horizon.
            var time = _now + _lead + horizon * index / TimeSamples;
            if (!_model.TryBody(_origin, time, out var body)) continue;
            var local = LocalOrbitAt(time);
            // The departure state is the origin's body state plus the local conic state, converted
            // into the common frame.
            if (!_model.TryRelative(frame, new OrbitState(body.Position + local.Position, body.Velocity + local.Velocity), time, out var departure)) continue;
            foreach (var fraction in FlightFractions)
            {
                var arrival = time + duration * fraction;
                if (!TryPointIn(frame, arrival, out var goal)) continue;
                // Direct seeds skip the conic safety check (safe:false), since the arc spans
                // frames the closed form does not model.
                AddLambert(seeds, SeedKind.Direct, time, departure, goal, arrival - time, mu, prograde, frame, safe:false);
            }
        }
    }

    /// <summary>Adds a seed for the Lambert arc between two states, optionally checking
    /// that the arc stays clear of the frame's surface and sphere.</summary>
    private static void AddLambert(
        List<Seed> seeds, SeedKind kind, double burnTime, OrbitState departure, OrbitState goal, double flight,
        double mu, bool sense, CelestialBody frame, bool safe = true)
    {
        // Estimated cost is the departure impulse plus the velocity mismatch left at the goal.
        // Seeds with a non-finite cost are dropped.
        Vec2D early = default, late = default;
        if (!Lambert2D.TrySolve(departure.Position, goal.Position, flight, mu, sense, out early, out late)) return;
        if (safe && !ConicArcIsSafe(departure.Position, early, flight, mu, frame)) return;
        var cost = (early - departure.Velocity).Length + (goal.Velocity - late).Length;
        if (double.IsFinite(cost))
            seeds.Add(new Seed(kind, burnTime, early - departure.Velocity, burnTime + flight, cost, Positive: sense, Frame: frame));
    }

    /// <summary>Samples a closed-form arc at eight interior times and rejects it if it
    /// dips below the frame's safe radius, leaves its sphere, or cannot be propagated.</summary>
    private static bool ConicArcIsSafe(Vec2D position, Vec2D velocity, double flight, double mu, CelestialBody frame)
    {
        var floor = frame.MinSafeManeuverRadius;
        // The ceiling is 1.5 sphere radii for a body with a parent and a positive sphere; the root
        // body has none.
        var ceiling = frame.Parent is not null && frame.SoiRadius > 0
            ? frame.SoiRadius * 1.5
            : double.PositiveInfinity;
        const int samples = 8;
        // Checks the fractions 1/8 through 8/8 of the flight, so the end point is tested but not
        // the start.
        for (var index = 1; index <= samples; index++)
        {
            if (OrbitSolver.PropagateUniversal(position, velocity, mu, flight * index / samples) is not { } state)
                return false;
            var distance = state.Position.Length;
            if (distance < floor || distance > ceiling) return false;
        }
        return true;
    }

    /// <summary>Transfer seeds inside the origin's own frame, from the local orbit, plus
    /// phasing seeds there.</summary>
    private void LocalSeeds(List<Seed> seeds)
    {
        var mu = _model.Mu(_origin);
        if (!(mu > 0) || !TryPointIn(_origin, _now, out var now)) return;
        var radius = _local.Position.Length;
        // Hohmann time between the current radius and the destination's radius in the origin
        // frame.
        var duration = Math.PI * Math.Sqrt(Math.Pow((radius + now.Position.Length) * 0.5, 3) / mu);
        var prograde = _local.Position.Cross(_local.Velocity) >= 0;
        // Departures over one local period after the lead.
        for (var index = 0; index < TimeSamples; index++)
        {
            // Departures span one time scale from now plus lead.
            var time = _now + _lead + _timeScale * index / TimeSamples;
            var departure = LocalOrbitAt(time);
            foreach (var fraction in FlightFractions)
            {
                var arrival = time + duration * fraction;
                if (!TryPointIn(_origin, arrival, out var goal)) continue;
                AddLambert(seeds, SeedKind.Local, time, departure, goal, arrival - time, mu, prograde, _origin);
            }
        }
        var proxyTime = _now + _lead;
        // Phasing starts from the conic state one lead ahead, and its estimated cost is just the
        // size of the speed change.
        if (TryPointIn(_origin, proxyTime, out var proxyPoint))
            PhasingSeeds(seeds, SeedKind.Local, LocalOrbitAt(proxyTime), proxyPoint, proxyTime, mu, _origin, speed => Math.Abs(speed));
    }

    /// <summary>Seconds from an ejection burn leaving with <paramref name="excess"/> m/s to the
    /// crossing of the origin's sphere; zero for an unbounded sphere.</summary>
    private double EscapeSeconds(double excess)
        => double.IsFinite(_origin.SoiRadius) && _origin.SoiRadius > 0 && excess > 0
            ? (_origin.SoiRadius - _local.Position.Length) / excess
            : 0;

    /// <summary>Δv of a burn on the local orbit that leaves the origin with
    /// <paramref name="excess"/> m/s to spare (vis-viva at the current radius).</summary>
    private double EjectionCost(double excess)
    {
        var radius = Math.Max(_local.Position.Length, 1);
        return Math.Max(0, Math.Sqrt(excess * excess + 2 * _model.Mu(_origin) / radius) - _local.Velocity.Length);
    }

    /// <summary>Turns an escape seed into a prograde ejection burn on the coast: made where
    /// the local velocity points along the wanted excess, early enough to leave the sphere
    /// at the seed's time.</summary>
    private (double Time, Vec2D Delta)? MaterializeEscape(Seed seed)
    {
        var excess = seed.Delta.Length;
        if (!(excess > 0)) return null;
        var prograde = _local.Position.Cross(_local.Velocity) >= 0;
        // Velocity is the position turned a quarter in the sense of motion, so the burn point
        // lies a quarter turn behind the excess.
        var direction = prograde ? new Vec2D(seed.Delta.Y, -seed.Delta.X) : new Vec2D(-seed.Delta.Y, seed.Delta.X);
        // Looks for the time the position points along the rotated direction, aiming the burn
        // early enough that leaving the sphere coincides with the seed time.
        var at = AlignBurn(direction, seed.Time - EscapeSeconds(excess));
        // The impulse lies along the local velocity at that time, sized by EjectionCost for the
        // seed's excess.
        return (at, LocalAt(at).Velocity.Normalized() * EjectionCost(excess));
    }

    /// <summary>Seeds that wait on a phasing orbit for whole revolutions until the
    /// destination comes round to the meeting point.</summary>
    private void PhasingSeeds(List<Seed> seeds, SeedKind kind, OrbitState proxy, OrbitState point,
        double start, double mu, CelestialBody frame, Func<double, double> cost)
    {
        var radius = proxy.Position.Length;
        var nextRadius = point.Position.Length;
        var prograde = proxy.Position.Cross(proxy.Velocity) >= 0;
        // Phasing applies only when the two radii differ by less than 20% of the destination's
        // radius and both move in the same sense.
        if (!(Math.Abs(radius - nextRadius) < nextRadius * 0.2) ||
            prograde != point.Position.Cross(point.Velocity) >= 0) return;
        // gapRate is the destination's angular rate. angleGap is the signed angle from the ship to
        // the destination, flipped so that positive means ahead in the sense of motion.
        var gapRate = Math.Abs(point.Position.Cross(point.Velocity)) / (nextRadius * nextRadius);
        var angleGap = Math.Atan2(proxy.Position.Cross(point.Position), proxy.Position.Dot(point.Position));
        if (!prograde) angleGap = -angleGap;
        var speed = proxy.Velocity.Length;
        var ceiling = frame.Parent is not null && frame.SoiRadius > 0 ? frame.SoiRadius : double.PositiveInfinity;
        // For 1 to 3 ship revolutions, tries the meetings where the destination has covered step
        // turns less the gap, with step in full-1 to full+1.
        for (var full = 1; full <= 3; full++)
            for (var step = full - 1; step <= full + 1; step++)
            {
                // The time for the destination to close to a whole number of turns, (2π·step −
                // gap)/rate. Non-positive times are skipped.
                var elapsed = (Math.Tau * step - angleGap) / gapRate;
                if (!(elapsed > 0)) continue;
                // The phasing orbit must take elapsed/full per revolution, so Kepler's law gives a
                // = ∛(μ(T/2π)²).
                var semi = Math.Cbrt(mu * Math.Pow(elapsed / full / Math.Tau, 2));
                // Vis-viva speed squared at the burn radius on that orbit. The opposite apsis is
                // 2a − r, and orbits that cannot exist, dip below the safe radius or leave the
                // sphere are rejected.
                var energy = mu * (2 / radius - 1 / semi);
                var apoapsis = 2 * semi - radius;
                if (!(energy > 0) || apoapsis < frame.MinSafeManeuverRadius || Math.Max(apoapsis, radius) > ceiling) continue;
                // Later meetings carry a small delay premium.
                var magnitude = Math.Sqrt(energy) - speed;
                // The impulse lies along the current velocity and changes the speed to √(v²).
                // Multiplying by 1 + 0.04(full−1) makes three revolutions cost 8% more.
                var delta = proxy.Velocity.Normalized() * magnitude;
                var estimate = cost(magnitude) * (1 + 0.04 * (full - 1));
                if (double.IsFinite(estimate)) seeds.Add(new Seed(kind, start, delta, start + elapsed, estimate, Phasing:true));
            }
    }

    /// <summary>Seeds that escape the origin into its parent's frame and transfer there
    /// to the destination.</summary>
    private void EscapeSeeds(List<Seed> seeds, CelestialBody ancestor)
    {
        var mu = _model.Mu(ancestor);
        if (!(mu > 0) || !_model.TryBodyIn(ancestor, _origin, _now, out var origin) ||
            !TryPointIn(ancestor, _now, out var now)) return;

        // Hohmann time, parking and destination periods, and their synodic period follow from
        // angular rates in the parent frame, each floored as in DirectSeeds.
        var radius = origin.Position.Length;
        var pointRadius = now.Position.Length;
        var prograde = origin.Position.Cross(origin.Velocity) >= 0;
        var originMotion = origin.Position.Cross(origin.Velocity) / (radius * radius);
        var nowMotion = now.Position.Cross(now.Velocity) / (pointRadius * pointRadius);
        var transfer = Math.PI * Math.Sqrt(Math.Pow((radius + pointRadius) * 0.5, 3) / mu);
        var parkingPeriod = Math.Tau / Math.Max(Math.Abs(originMotion), 1e-12);
        var pointPeriod = Math.Tau / Math.Max(Math.Abs(nowMotion), 1e-12);
        var synodic = Math.Tau / Math.Max(Math.Abs(originMotion - nowMotion), 1e-12);
        var reference = Math.Max(parkingPeriod, pointPeriod);
        // A long synodic period, over three reference periods, is sampled only for a quarter of
        // the reference period. For example, a reference of 100 and a synodic period of 400 give a
        // width of 25.
        var width = synodic > reference * 3
            ? reference * 0.25
            : Math.Min(synodic, reference);
        // The escape delay uses the Hohmann departure Δv, the circular speed minus the transfer
        // ellipse's speed at the same radius, as its excess.
        var escape = EscapeSeconds(Math.Abs(Math.Sqrt(mu / radius) -
            Math.Sqrt(mu * (2 / radius - 2 / (radius + pointRadius)))));
        // An ejection too weak to leave the origin's sphere is not an escape.
        var minimumExcess = double.IsFinite(_origin.SoiRadius) && _origin.SoiRadius > 0
            ? 0.25 * Math.Sqrt(_model.Mu(_origin) / _origin.SoiRadius)
            : 0;
        Vec2D departure = default, late = default;
        for (var index = 0; index < TimeSamples; index++)
        {
            // Departures in the parent frame start after the lead plus the time needed to leave
            // the origin's sphere.
            var time = _now + _lead + escape + width * index / TimeSamples;
            if (!_model.TryBodyIn(ancestor, _origin, time, out var body)) continue;
            foreach (var fraction in FlightFractions)
            {
                var arrival = time + transfer * fraction;
                if (!TryPointIn(ancestor, arrival, out var goal)) continue;
                if (!Lambert2D.TrySolve(body.Position, goal.Position, arrival - time, mu, prograde,
                        out departure, out late) ||
                    !ConicArcIsSafe(body.Position, departure, arrival - time, mu, ancestor)) continue;
                // The excess is the Lambert departure velocity minus the origin's own velocity.
                // That is what the ejection must leave the sphere with, and it is stored as the
                // seed's Delta.
                var excess = departure - body.Velocity;
                if (excess.Length < minimumExcess) continue;
                // Cost is the ejection Δv on the local orbit plus the mismatch at the goal. Time
                // here is the parent-frame departure, which MaterializeEscape later turns into a
                // burn time.
                var cost = EjectionCost(excess.Length) + (goal.Velocity - late).Length;
                if (double.IsFinite(cost))
                    seeds.Add(new Seed(SeedKind.Escape, time, excess, arrival, cost));
            }
        }

        var proxyTime = _now + _lead + escape;
        if (!_model.TryBodyIn(ancestor, _origin, proxyTime, out var proxy) ||
            !TryPointIn(ancestor, proxyTime, out var proxyPoint)) return;
        // Escape phasing costs NaN for an excess below the minimum, so the finiteness check in
        // PhasingSeeds drops it. Otherwise the cost is the ejection Δv plus the excess size.
        PhasingSeeds(seeds, SeedKind.Escape, proxy, proxyPoint, proxyTime, mu, ancestor,
            speed => Math.Abs(speed) < minimumExcess ? double.NaN : EjectionCost(Math.Abs(speed)) + Math.Abs(speed));
    }

    /// <summary>Fallback seeds from the coast a short lead ahead, used when no planned
    /// seed solved.</summary>
    private List<Seed> PromptSeeds(OrbitState pointNow, CelestialBody home)
    {
        var seeds = new List<Seed>();
        var departure = _now + _lead;
        // Requires the coast to reach one lead ahead, since the departure state is read from it.
        if (departure > _coastEnd) return seeds;
        var from = CoastAt(departure);
        var frame = _model.FrameAt(from.Position, departure);
        while (frame.Parent is not null && !IsWithin(home, frame)) frame = frame.Parent;
        var mu = _model.Mu(frame);
        if (!(mu > 0) || !_model.TryRelative(frame, from, departure, out var relativeFrom) ||
            !_model.TryRelative(frame, pointNow, _now, out var relativeNow)) return seeds;
        // The transfer time estimate uses the destination's position at _now, not at arrival.
        var duration = Math.PI * Math.Sqrt(Math.Pow((relativeFrom.Position.Length + relativeNow.Position.Length) * 0.5, 3) / mu);
        var prograde = relativeFrom.Position.Cross(relativeFrom.Velocity) >= 0;
        // Three fixed flight fractions, shorter than FlightFractions, keep the fallback cheap.
        foreach (var fraction in new[] { 0.5, 0.8, 1.2 })
        {
            var arrival = departure + duration * fraction;
            if (!TryPointIn(frame, arrival, out var goal)) continue;
            AddLambert(seeds, SeedKind.Direct, departure, relativeFrom, goal, arrival - departure, mu, prograde, frame, safe:false);
        }
        return seeds;
    }

    /// <summary>
    /// Origin-relative state read from the real coast where it exists, otherwise from the local
    /// conic.
    /// </summary>
    private OrbitState LocalAt(double time)
        => time <= _coastEnd && _model.TryRelative(_origin, CoastAt(time), time, out var relative)
            ? relative
            : LocalOrbitAt(time);

    /// <summary>Turns a seed into a burn time and Δv on the actual coast.</summary>
    private (double Time, Vec2D Delta)? Materialize(Seed seed)
    {
        // Escape seeds are placed by AlignBurn. Other kinds keep the seed's time.
        if (seed.Kind == SeedKind.Escape) return MaterializeEscape(seed);
        double at;
        Vec2D delta;
        if (seed.Phasing)
        {
            var local = LocalAt(seed.Time);
            at = seed.Time;
            // A phasing burn is made along the local velocity, keeping the seed's sign.
            delta = local.Velocity.Normalized() * (seed.Delta.Dot(LocalOrbitAt(seed.Time).Velocity) < 0 ? -seed.Delta.Length : seed.Delta.Length);
            return (at, delta);
        }
        var frame = seed.Frame ?? _origin;
        // Reads the real coast at the seed time, which PlanDeparture has extended before calling
        // this.
        var before = CoastAt(seed.Time);
        Vec2D velocity = default, late = default;
        // Solves the Lambert arc again from the actual coast state in the seed's frame. If any
        // step fails, the seed's own time and Δv are returned unchanged.
        if (!_model.TryRelative(frame, before, seed.Time, out var start) ||
            !TryPointIn(frame, seed.Arrival, out var end) ||
            !Lambert2D.TrySolve(start.Position, end.Position, seed.Arrival - seed.Time, _model.Mu(frame),
                seed.Positive, out velocity, out late)) return (seed.Time, seed.Delta);
        return (seed.Time, velocity - start.Velocity);
    }

    private double AlignBurn(Vec2D direction, double target)
    {
        // Searches over one period from at most half a period before the target, so a wrong
        // revolution cannot be picked.
        var period = _localOrbit is { IsElliptic: true } ? _localOrbit.Period : _timeScale;
        var start = _now + _lead;
        // Search from at most half a period before the target, never before the lead.
        var first = Math.Max(start, target - period * 0.5);
        var best = first;
        var bestError = double.PositiveInfinity;
        void Try(double time)
        {
            var position = LocalAt(time).Position;
            // The error is the absolute angle between the position and the wanted direction, from
            // atan2 of their cross and dot products.
            var error = Math.Abs(Math.Atan2(position.Cross(direction), position.Dot(direction)));
            if (error < bestError) (bestError, best) = (error, time);
        }
        // A coarse scan of 73 samples over one period, then 30 rounds that try both sides of the
        // best time at a halving width. For example, a 5400 s period starts with a 75 s step. The
        // lower side is never tried before the lead.
        for (var index = 0; index <= 72; index++) Try(first + period * index / 72);
        var width = period / 72;
        for (var round = 0; round < 30; round++)
        {
            width *= 0.5;
            if (best - width >= start) Try(best - width);
            Try(best + width);
        }
        return best;
    }

    #endregion

    #region shooting

    /// <summary>Extends the predicted coast to <paramref name="until"/>. Once the coast
    /// meets a surface it stays broken at that point.</summary>
    private bool ExtendCoast(double until)
    {
        // The first call seeds the coast with the ship's state at _now.
        if (_coast.Count == 0) { _coast.Add(new(_now, _start)); _coastEnd = _now; }
        if (until <= _coastEnd) return true;
        if (_coastBroken) return false;
        var segment = new List<FlightNode>();
        // Propagates from the last node at FinalPrecision and collects the nodes of the new
        // segment.
        var clear = _model.Propagate(_coast[^1].State, _coastEnd, until, out var state, segment, FinalPrecision);
        if (segment.Count > 1)
        {
            // The segment's first node repeats the current last node, so it is left out.
            _coast.AddRange(segment.GetRange(1, segment.Count - 1));
            // On a clean run the coast reaches until; otherwise it ends at the last node reached.
            // A segment of one node leaves _coastEnd unchanged.
            _coastEnd = clear ? until : segment[^1].Time;
        }
        _coastBroken = !clear;
        return clear;
    }

    private OrbitState CoastAt(double time) => LagrangeFlightModel.Interpolate(_coast, time);

    /// <summary>Turns a solved burn into a solution, discarding an impulse that reverses
    /// the orbit about its own primary.</summary>
    private Solution? Finish(double burnTime, OrbitState before, Vec2D velocity, double arrival, OrbitState end)
    {
        // Drops the solution when the destination cannot be evaluated for this arrival, or when
        // the impulse reverses the orbit about the body at the burn.
        if (!TryPointFor(arrival, end, out var destination) || ReversesOrbit(before, velocity, burnTime)) return null;
        var delta = velocity - before.Velocity;
        // The cost is the impulse plus the relative speed left at the meeting, the Δv a matching
        // burn would need.
        return new Solution(burnTime, before, delta, arrival, end, destination, delta.Length + (destination.Velocity - end.Velocity).Length);
    }

    /// <summary>Shoots from a seed's Δv, letting both velocity components and the
    /// meeting time vary.</summary>
    private Solution? SolveVector(double burnTime, Vec2D deltaV, double arrival)
    {
        // Extends the coast by a window past a burn that lies beyond it. If that fails, no
        // solution is possible.
        if (burnTime > _coastEnd && !ExtendCoast(burnTime + _window)) return null;
        var before = CoastAt(burnTime);
        var velocity = before.Velocity + deltaV;
        // freeMeeting lets the meeting time move, and Finish uses the shifted meeting that comes
        // back.
        if (!Shoot(before, burnTime, arrival, velocity, SearchPrecision, freeMeeting:true,
                out var solved, out var meeting, out var end)) return null;
        return Finish(burnTime, before, solved, meeting, end);
    }

    /// <summary>Lands that burn on the destination at a chosen time.</summary>
    private bool Shoot(OrbitState before, double burnTime, double arrival, Vec2D velocity,
        double precision, bool freeMeeting, out Vec2D solved, out double meeting, out OrbitState end)
    {
        solved = velocity;
        meeting = arrival;
        var flight = arrival - burnTime;
        // Time is measured in seconds while both position and velocity have their own
        // km scales. Without separate normalization a time increase always looks best.
        const double positionScale = 1; // km
        // Controls are scaled to 5% of the seed impulse, at least 1, and to 10% of the flight
        // time. A fixed meeting gets a zero scale, so its column vanishes and the step never
        // changes the time.
        var deltaScale = Math.Max(positionScale, (velocity - before.Velocity).Length) * 0.05;
        var arrivalScale = freeMeeting ? flight * 0.1 : 0;
        // Each velocity correction is capped at half the current speed, at least 1, by the guard
        // below.
        var velocityScale = Math.Max(1, before.Velocity.Length) * 0.5;
        if (!Residual(velocity, arrival, out end, out var miss, out var byX, out var byY, out var byMeeting)) return false;

        // Up to 24 Gauss-Newton steps: take the minimum-norm step that cancels the miss, then
        // shorten it up to ten times until the miss actually drops.
        for (var step = 0; step < 24; step++)
        {
            if (miss.Length <= _tolerance) return true;
            if (_model.Work > _solveLimit) return false;
            // The partials are scaled before the solve and the step is scaled back, so both
            // velocity components and the time share one norm.
            if (!MinimumStep(miss, byX * deltaScale, byY * deltaScale, byMeeting * arrivalScale, out var unit)) return false;
            var delta = new Vec2D(unit.First, unit.Second) * deltaScale;
            var departure = unit.Third * arrivalScale;
            // Bound the correction before searching along it.
            var guardance = Math.Min(1.0,
                Math.Min(velocityScale / Math.Max(1e-9, delta.Length), flight * 0.25 / Math.Max(1e-9, Math.Abs(departure))));
            (delta, departure) = (delta * guardance, departure * guardance);
            var improved = false;
            for (var halving = 0; halving < 10; halving++)
            {
                var candidateArrival = meeting + departure;
                // A candidate must keep at least 40% of the original flight time and lower the
                // squared miss. The first one that does is accepted.
                if (candidateArrival - burnTime >= flight * 0.4 &&
                    Residual(solved + delta, candidateArrival, out var state, out var candidateMiss,
                        out var candidateX, out var candidateY, out var candidateMeeting) &&
                    candidateMiss.LengthSquared < miss.LengthSquared)
                {
                    (solved, meeting, end, miss, byX, byY, byMeeting) =
                        (solved + delta, candidateArrival, state, candidateMiss, candidateX, candidateY, candidateMeeting);
                    improved = true; break;
                }
                (delta, departure) = (delta * 0.5, departure * 0.5);
            }
            // When no halving improves the miss, shooting fails instead of stalling.
            if (!improved) return false;
        }
        return miss.Length <= _tolerance;

        // The miss at the meeting and its partials with respect to the two velocity
        // components and the meeting time.
        bool Residual(Vec2D post, double meet, out OrbitState reached, out Vec2D gap,
            out Vec2D alongX, out Vec2D alongY, out Vec2D alongMeeting)
        {
            gap = alongMeeting = alongY = alongX = default;
            // Propagates the post-burn state from the burn position to the meeting time and also
            // returns its sensitivity.
            if (!_model.PropagateSensitivity(new OrbitState(before.Position, post), burnTime, meet, out reached, out var sensitivity, precision) ||
                !TryPointFor(meet, reached, out var point)) return false;

            gap = reached.Position - point.Position;
            // The columns (A, C) and (B, D) of the sensitivity's velocity block serve as the miss
            // partials with respect to the x and y velocity components.
            alongX = new Vec2D(sensitivity.Velocity.A, sensitivity.Velocity.C);
            alongY = new Vec2D(sensitivity.Velocity.B, sensitivity.Velocity.D);
            // Delaying the meeting by dt moves the gap by the relative velocity times dt, so this
            // is its time partial.
            alongMeeting = reached.Velocity - point.Velocity;
            return true;
        }
    }

    /// <summary>Shoots along the local tangent, varying the burn time, the burn size and
    /// the meeting time.</summary>
    private Solution? SolveTangent(double burnTime, Vec2D deltaV, double arrival)
    {
        var time = burnTime;
        var magnitude = deltaV.Length;
        // The burn size is signed: negative when the seed impulse opposes the local velocity.
        if (deltaV.Dot(LocalAt(time).Velocity) < 0) magnitude = -magnitude;
        var period = _localOrbit is { IsElliptic: true } ? _localOrbit.Period : _timeScale;
        // Burns may move back to half a lead after now, but no earlier.
        var earliest = _now + _lead * 0.5;
        var flight = arrival - burnTime;
        // Scales are 5% of a period for the burn time, 5% of the size (at least 1) and 10% of the
        // flight. The guard caps a step at 15% of a period, half the size and a quarter of the
        // flight.
        var timeScale = period * 0.05;
        var sizeScale = Math.Max(1, Math.Abs(magnitude)) * 0.05;
        var arrivalScale = flight * 0.1;
        if (!Residual(time, magnitude, arrival, out var before, out var solved, out var final,
                out var miss, out var byTime, out var bySize, out var byMeeting)) return null;

        for (var step = 0; step < 24; step++)
        {
            // A miss within tolerance is finished at the current time, size and meeting.
            if (miss.Length <= _tolerance) return Finish(time, before, solved, arrival, final);
            if (_model.Work > _solveLimit) return null;
            if (!MinimumStep(miss, byTime * timeScale, bySize * sizeScale, byMeeting * arrivalScale, out var unit)) return null;
            var guess = (Time: unit.First * timeScale, Size: unit.Second * sizeScale, Arrival: unit.Third * arrivalScale);
            var solvedOrbitLimit = Math.Min(1, Math.Min(period * 0.15 / Math.Max(1e-9, Math.Abs(guess.Time)),
                Math.Min(Math.Max(1, Math.Abs(magnitude)) * 0.5 / Math.Max(1e-9, Math.Abs(guess.Size)),
                    flight * 0.25 / Math.Max(1e-9, Math.Abs(guess.Arrival)))));
            guess = (guess.Time * solvedOrbitLimit, guess.Size * solvedOrbitLimit, guess.Arrival * solvedOrbitLimit);
            var accepted = false;
            for (var halving = 0; halving < 10; halving++)
            {
                var candidateTime = time + guess.Time;
                var candidateMagnitude = magnitude + guess.Size;
                var candidateArrival = arrival + guess.Arrival;
                // A candidate is accepted only if it burns no earlier than earliest, keeps 40% of
                // the original flight and lowers the squared miss.
                if (candidateTime >= earliest && candidateArrival - candidateTime >= flight * 0.4 &&
                    Residual(candidateTime, candidateMagnitude, candidateArrival, out var state,
                        out var candidateSolved, out var candidateFinal, out var candidateMiss,
                        out var candidateTimes, out var candidateSizes, out var candidateMeetings) &&
                    candidateMiss.LengthSquared < miss.LengthSquared)
                {
                    (time, magnitude, arrival, before, solved, final, miss, byTime, bySize, byMeeting) =
                        (candidateTime, candidateMagnitude, candidateArrival, state,
                            candidateSolved, candidateFinal, candidateMiss, candidateTimes, candidateSizes, candidateMeetings);
                    accepted = true;
                    break;
                }
                guess = (guess.Time * 0.5, guess.Size * 0.5, guess.Arrival * 0.5);
            }
            if (!accepted) return null;
        }
        return miss.Length <= _tolerance ? Finish(time, before, solved, arrival, final) : null;

        // The miss for a tangent burn of a given size at a given time, and its partials
        // with respect to burn time, burn size and meeting time.
        bool Residual(double t, double size, double meet,
            out OrbitState at, out Vec2D post, out OrbitState reached, out Vec2D gap,
            out Vec2D alongTime, out Vec2D alongSize, out Vec2D alongMeeting)
        {
            post = default;
            reached = default;
            gap = alongTime = alongSize = alongMeeting = default;
            at = default;
            // Extends the coast when the burn lies within a second of its end, because Direction
            // samples half a second later.
            if (t + 1 > _coastEnd && !ExtendCoast(t + _window)) return false;
            at = CoastAt(t);
            if (!Direction(t, out var direction) || !Direction(t - 0.5, out var earlier) || !Direction(t + 0.5, out var later)) return false;
            // The impulse lies along the origin-relative tangent at the burn time.
            post = at.Velocity + direction * size;
            if (!_model.PropagateSensitivity(new OrbitState(at.Position, post), t, meet, out reached, out var sensitivity, SearchPrecision) ||
                !TryPointFor(meet, reached, out var point)) return false;
            gap = reached.Position - point.Position;
            // A change in size moves the post-burn velocity along the tangent, so its partial is
            // the velocity block applied to the direction.
            alongSize = sensitivity.Velocity.Times(direction);
            // The time partial has two parts. One is the position block applied to minus the
            // impulse. The other is the velocity block applied to the tangent's turn over one
            // second, taken from directions half a second either side.
            alongTime = sensitivity.Position.Times(direction * -size) + sensitivity.Velocity.Times((later - earlier) * size);
            alongMeeting = reached.Velocity - point.Velocity;
            return true;
        }

        // The direction of motion about the origin at a time on the coast.
        bool Direction(double t, out Vec2D direction)
        {
            direction = default;
            // The direction is origin-relative, matching the frame the seed's tangential Δv was
            // estimated in.
            if (!_model.TryRelative(_origin, CoastAt(t), t, out var relative)) return false;
            direction = relative.Velocity.Normalized();
            return true;
        }
    }

    /// <summary>The minimum-norm step of three controls that cancels a two-component
    /// miss, refusing a near-singular system.</summary>
    private static bool MinimumStep(Vec2D error, Vec2D first, Vec2D second, Vec2D third,
        out (double First, double Second, double Third) step)
    {
        step = default;
        // With J the 2×3 matrix whose columns are the three partials, aa, ab and bb are the
        // entries of JJᵀ. The step is Jᵀ(JJᵀ)⁻¹(−error).
        var aa = first.X * first.X + second.X * second.X + third.X * third.X;
        var ab = first.X * first.Y + second.X * second.Y + third.X * third.Y;
        var bb = first.Y * first.Y + second.Y * second.Y + third.Y * third.Y;
        var determinant = aa * bb - ab * ab;
        // A determinant tiny next to aa·bb means the three partials are nearly parallel in two
        // dimensions, so the step is refused.
        if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-30 * Math.Max(1, aa * bb)) return false;
        var c1 = (-error.X * bb + error.Y * ab) / determinant;
        var c2 = (-error.Y * aa + error.X * ab) / determinant;
        // For example, partials (1,0), (0,1) and (0,0) with an error of (2,3) give c1 = −2 and c2
        // = −3, so the step is (−2, −3, 0).
        step = (first.X * c1 + first.Y * c2, second.X * c1 + second.Y * c2, third.X * c1 + third.Y * c2);
        return double.IsFinite(step.First) && double.IsFinite(step.Second) && double.IsFinite(step.Third);
    }

    /// <summary>A Lambert guess through the destination's predicted point, solved in the
    /// nearest frame that holds both ends.</summary>
    private Vec2D? LambertGuess(OrbitState from, double time, double arrival)
    {
        if (!TryPoint(arrival, out var end)) return null;
        // Climbs from the destination's frame until it holds the frame of the starting state.
        var common = _model.FrameAt(end.Position, arrival);
        var frame = _model.FrameAt(from.Position, time);
        while (common.Parent is not null && !IsWithin(frame, common)) common = common.Parent;
        var mu = _model.Mu(common);
        if (!(mu > 0) || !_model.TryRelative(common, from, time, out var start) ||
            !_model.TryRelative(common, end, arrival, out var goal)) return null;
        Vec2D velocity = default, late = default;
        // The sense of the arc follows the start's angular momentum in that frame.
        if (!Lambert2D.TrySolve(start.Position, goal.Position, arrival - time, mu,
                start.Position.Cross(start.Velocity) >= 0, out velocity, out late)) return null;
        // The Lambert impulse is a velocity difference within the common frame, added to the
        // absolute velocity it started from.
        return from.Velocity + (velocity - start.Velocity);
    }

    /// <summary>Tries the current velocity by shooting, and when that fails to land,
    /// retries from the <see cref="LambertGuess"/>. The guess is only computed after the
    /// plain shoot fails, so it never costs a solve that would have succeeded.</summary>
    private bool ShootFrom(OrbitState from, double time, double arrival, double precision,
        out Vec2D velocity, out OrbitState end)
    {
        if (Shoot(from, time, arrival, from.Velocity, precision, freeMeeting:false, out velocity, out _, out end))
            return true;
        if (LambertGuess(from, time, arrival) is { } aimed)
            return Shoot(from, time, arrival, aimed, precision, freeMeeting:false, out velocity, out _, out end);
        return false;
    }

    /// <summary>Splits a transfer into the seed's burn and a correction made shortly
    /// after the ship leaves the origin's sphere, or partway along the arc otherwise.</summary>
    private (Solution Outbound, Solution Final)? SolveStaged(double burnTime, Vec2D deltaV, double arrival, bool phasing)
    {
        if (burnTime > _coastEnd && !ExtendCoast(burnTime + _window))
            return null;
        var before = CoastAt(burnTime);
        // The first leg flies the seed impulse unchanged; only the second burn is solved.
        var first = new OrbitState(before.Position, before.Velocity + deltaV);

        // The sphere exit is searched for within the first 60% of the flight.
        var searchHorizon = burnTime + (arrival - burnTime) * 0.6;
        double anchorTime;
        OrbitState outbound;
        // When the destination lies outside the origin's sphere and the origin has a parent and a
        // finite sphere, the correction goes half a lead after passing 1.15 sphere radii.
        if (!DestinationInsideOrigin() && _origin.Parent is not null && double.IsFinite(_origin.SoiRadius) &&
            _model.PropagateToDistance(first, burnTime, searchHorizon, _origin, _origin.SoiRadius * 1.15,
                out var exit, out var exitTime, SearchPrecision))
        {
            // A phasing route keeps its correction no earlier than partway along the arc.
            anchorTime = phasing
                ? Math.Max(exitTime + _lead * 0.5, burnTime + (arrival - burnTime) * 0.45)
                : exitTime + _lead * 0.5;
            if (!_model.Propagate(exit, exitTime, anchorTime, out outbound, null, SearchPrecision))
                return null;
        }
        else
        {
            // Otherwise the correction sits 30% of the way along the flight.
            anchorTime = burnTime + (arrival - burnTime) * 0.3;
            if (!_model.Propagate(first, burnTime, anchorTime, out outbound, null, SearchPrecision))
                return null;
        }
        // At least one lead must remain between the correction and the arrival.
        if (!(arrival - anchorTime > _lead)) return null;
        if (!ShootFrom(outbound, anchorTime, arrival, SearchPrecision, out var meeting, out var end))
            return null;
        if (!TryPointFor(arrival, end, out var destination))
            return null;

        // The outbound half arrives at the correction time and costs only its impulse, while the
        // final half carries the arrival mismatch. Both refer to the destination state at the
        // final arrival.
        var firstSolution = new Solution(burnTime, before, deltaV, anchorTime, outbound, destination, deltaV.Length);
        var finalSolution = new Solution(
            anchorTime, outbound, meeting - outbound.Velocity, arrival, end, destination,
            (meeting - outbound.Velocity).Length + (destination.Velocity - end.Velocity).Length);
        return (firstSolution, finalSolution);

        // True when, at arrival, the destination lies inside the origin's sphere, so there is no
        // sphere exit to anchor on.
        bool DestinationInsideOrigin()
            => TryPoint(arrival, out var point) && _model.TryBody(_origin, arrival, out var originState) &&
               (point.Position - originState.Position).Length < _origin.SoiRadius;
    }

    /// <summary>Whether a burn reverses the sense of the orbit about the body it is
    /// made in.</summary>
    private bool ReversesOrbit(OrbitState before, Vec2D velocity, double time)
    {
        var frame = _model.FrameAt(before.Position, time);
        // Without the frame body's state the burn is not treated as a reversal.
        if (!_model.TryBody(frame, time, out var state)) return false;
        var radius = before.Position - state.Position;
        // Compares the sign of the angular momentum about the frame body before and after the
        // burn. A zero on either side counts as a change.
        return Math.Sign(radius.Cross(before.Velocity - state.Velocity))
            != Math.Sign(radius.Cross(velocity - state.Velocity));
    }

    #endregion

    /// <summary>
    /// Without a burn, the route is an arc ending where the ship comes closest to its
    /// wanted point, and a correction is planned for once that pass is near enough,
    /// judged at a burn that can still be made.
    /// </summary>
    private LagrangeRoute? PlanCoast(double arrival, double threshold, double minimumLead)
    {
        // Requested flight time, at least one lead.
        var wanted = Math.Max(arrival - _now, _lead);
        // Far enough ahead that the pass, and any frame change in it, is inside.
        var horizon = Math.Max(arrival, _now) + Math.Max(wanted * 0.3, _lead);
        ExtendCoast(horizon);
        if (_coast.Count < 2)
        {
            Failure = Loc.T("The predicted path is lost.");
            return null;
        }

        // A null pass leaves Failure unset, so Run reports the path as lost.
        var pass = FindPass(out var passTime, out var distance);
        if (pass is null) return null;

        // A correction is burnable only when the pass is more than three leads, and more than the
        // requested minimum lead, away.
        var burnable = passTime - _now > Math.Max(_lead * 3, minimumLead);
        // A close enough pass is shown as a coast. So is an unburnable one, unless the coast
        // broke, in which case a correction is still attempted.
        if (distance <= threshold || !burnable && !_coastBroken)
            return BuildCoastRoute(passTime, pass);

        // The burn comes 15% of the way to the pass, clamped between one lead and half the way.
        // For example, a pass 2000 s ahead with a lead of 100 burns at now + 300.
        var burnTime = _now + Math.Clamp((passTime - _now) * 0.15, _lead, Math.Max(_lead, (passTime - _now) * 0.5));
        // When the coast changes frame before halfway, the burn moves to half a lead after the
        // change, but never past halfway.
        if (FirstFrameChange(_now + _lead, _now + (passTime - _now) * 0.5) is { } changed)
            burnTime = Math.Max(burnTime, Math.Min(changed + _lead * 0.5, _now + (passTime - _now) * 0.5));
        // A burn past the coast's end means the path breaks first, so the coast is returned with a
        // surface warning.
        if (burnTime > _coastEnd) return BuildCoastRoute(passTime, pass, Loc.T("Approaching a surface: plan a new transfer."));

        var before = CoastAt(burnTime);
        Solution? solution = null;
        // Trial meetings are the pass, the requested arrival, and the pass moved 10% of the
        // burn-to-pass time either way. The cheapest finished one wins.
        foreach (var trialArrival in new[] { passTime, arrival, passTime + (passTime - burnTime) * 0.1, passTime - (passTime - burnTime) * 0.1 })
        {
            if (trialArrival <= burnTime + _lead ||
                !ShootFrom(before, burnTime, trialArrival, SearchPrecision, out var trial, out var end)) continue;
            if (Finish(burnTime, before, trial, trialArrival, end) is { } complete &&
                (solution is null || complete.Cost < solution.Value.Cost))
                solution = complete;
        }
        if (solution is not { } sol) return BuildCoastRoute(passTime, pass);

        var velocity = sol.Before.Velocity + sol.DeltaV;
        // Polishes the chosen correction at FinalPrecision with the meeting fixed, keeping the
        // search result if that fails.
        if (Shoot(before, sol.BurnTime, sol.Arrival, velocity, FinalPrecision, false, out var final, out _, out _))
            velocity = final;
        // A correction under 0.2 is not planned, and the coast is shown instead.
        if ((velocity - before.Velocity).Length < 0.2) return BuildCoastRoute(passTime, pass);
        return BuildBurnRoute(LagrangeBurnKind.Correction, burnTime, before, velocity - before.Velocity, sol.Arrival, pass);
    }

    /// <summary>
    /// Returns the time of the first coast node in [from, to] whose frame differs from that of the
    /// previous node in the range, or null when the frame never changes.
    /// </summary>
    private double? FirstFrameChange(double from, double to)
    {
        CelestialBody? frame = null;
        foreach (var node in _coast)
        {
            if (node.Time < from) continue;
            if (node.Time > to) break;
            var current = _model.FrameAt(node.State.Position, node.Time);
            if (frame != null && frame != current) return node.Time;
            frame = current;
        }
        return null;
    }

    private LagrangePass? FindPass(out double time, out double distance)
    {
        // Distance from the coast to the destination at a time, infinite where the destination
        // cannot be evaluated.
        double Gap(double t)
        {
            var path = CoastAt(t);
            return TryPointFor(t, path, out var point) ? (path.Position - point.Position).Length : double.PositiveInfinity;
        }
        time = _now;
        distance = double.PositiveInfinity;
        var sample = -1;
        // Coarse pass: the coast node nearest the destination.
        for (var i = 0; i < _coast.Count; i++)
        {
            if (!TryPointFor(_coast[i].Time, _coast[i].State, out var nodePoint)) continue;
            var gap = (_coast[i].State.Position - nodePoint.Position).Length;
            if (gap < distance) (distance, sample) = (gap, i);
        }
        if (sample < 0) return null;
        // Golden-section minimisation inside the bracketing samples.
        var left = _coast[Math.Max(0, sample - 1)].Time;
        var right = _coast[Math.Min(_coast.Count - 1, sample + 1)].Time;
        // Golden-section search between the neighbouring nodes, for up to TimeSamples rounds or
        // until the interval shrinks below 1e-3.
        for (var round = 0; round < TimeSamples && right - left > 1e-3; round++)
        {
            var a = left + (right - left) * 0.382;
            var b = left + (right - left) * 0.618;
            if (Gap(a) < Gap(b)) right = b; else left = a;
        }
        time = (left + right) * 0.5;
        distance = Gap(time);
        // The pass is recorded relative to the frame it lies in, so it can be redrawn
        // as that body moves.
        var path = CoastAt(time);
        var gravity = _model.FrameAt(path.Position, time);
        if (!TryPointFor(time, path, out var point) || !_model.TryBody(gravity, time, out var body)) return null;
        var offset = path.Position - body.Position;
        // Stores the ship's and the destination's offsets from the frame body at the pass.
        return new LagrangePass(time, distance, gravity.Id, offset, point.Position - body.Position);
    }

    /// <summary>A point recorded relative to the body whose frame it lies in.</summary>
    private LagrangeDrawPoint Mark(double time, Vec2D position)
    {
        // Draw points are stored as offsets from the body of their frame, together with its Id.
        var frame = _model.FrameAt(position, time);
        _model.TryBody(frame, time, out var state);
        return new(time, frame.Id, position - state.Position);
    }

    private LagrangeRoute? BuildBurnRoute(LagrangeBurnKind kind, double burnTime, OrbitState before, Vec2D delta,
        double arrival, LagrangePass? pass, Solution? followUp = null)
    {
        var outbound = new List<FlightNode>();
        LagrangeBurn? after = null;
        // The second burn's Before state comes from the staged solve, and the second leg is
        // propagated again from it.
        if (followUp is { } second)
        {
            // A two-burn route flies the first leg up to the second burn, then the
            // second leg on to the arrival.
            if (!_model.Propagate(new OrbitState(before.Position, before.Velocity + delta), burnTime, second.BurnTime, out _, outbound, FinalPrecision))
                return null;
            after = Burn(LagrangeBurnKind.Correction, second.BurnTime, second.Before, second.DeltaV);
            var remaining = new List<FlightNode>();
            if (!_model.Propagate(new OrbitState(second.Before.Position, second.Before.Velocity + second.DeltaV),
                    second.BurnTime, arrival, out _, remaining, FinalPrecision)) return null;
            // The second leg's first node repeats the end of the first leg, so it is left out.
            outbound.AddRange(remaining.GetRange(1, remaining.Count - 1));
        }
        else if (!_model.Propagate(new OrbitState(before.Position, before.Velocity + delta), burnTime, arrival, out _, outbound, FinalPrecision)) return null;
        // The arrival destination is taken against the final propagated state.
        if (!TryPointFor(arrival, outbound[^1].State, out var destination)) return null;
        // A departure shows the coast from one and a half burn windows before the burn;
        // a correction shows it from now.
        var coastFrom = kind == LagrangeBurnKind.Departure ? burnTime - _window * 1.5 : _now;
        // Only coast nodes before the burn are shown, then the exact pre-burn state is added as
        // the last node.
        var walk = _coast.FindAll(node => node.Time >= coastFrom && node.Time < burnTime);
        walk.Add(new(burnTime, before));
        // A correction also draws the uncorrected coast up to the pass.
        var points = kind == LagrangeBurnKind.Correction
            ? Draw(LagrangeRoute.Thin(ThroughSphere(PassCoast(pass?.Time ?? arrival)))) : [];
        var arc = LagrangeRoute.Thin(outbound);
        return new LagrangeRoute(
            _now, Burn(kind, burnTime, before, delta),
            LagrangeRoute.Thin(walk), arc, arrival, destination, pass, points, Draw(LagrangeRoute.Thin(ThroughSphere(outbound)))) { FollowUp = after };
    }

    /// <summary>A burn placed relative to the frame it is made in.</summary>
    private LagrangeBurn Burn(LagrangeBurnKind kind, double time, OrbitState before, Vec2D delta)
    {
        var at = Mark(time, before.Position);
        // Each burn carries the planner's window length and its frame-relative position.
        return new LagrangeBurn(kind, time, delta, _window, at.FrameId, at.Relative);
    }

    private LagrangeRoute BuildCoastRoute(double passTime, LagrangePass pass, string? note = null)
    {
        var outbound = PassCoast(passTime);
        var arc = LagrangeRoute.Thin(outbound);
        // The destination for the arrival is looked up against the coast at the pass time.
        TryPointFor(passTime, CoastAt(passTime), out var destination);
        // A coast route has no burn, no walk and no second draw list; its arc is the coast up to
        // the pass.
        return new LagrangeRoute(
            _now, null, arc, [], passTime, destination, pass,
            Draw(LagrangeRoute.Thin(ThroughSphere(outbound))), []) { Note = note };
    }

    /// <summary>
    /// Coast nodes strictly before until, then an interpolated node at until, so the path ends
    /// exactly there.
    /// </summary>
    private List<FlightNode> PassCoast(double until)
    {
        var path = new List<FlightNode>();
        foreach (var node in _coast)
        {
            if (node.Time >= until) break;
            path.Add(node);
        }
        path.Add(new(until, CoastAt(until)));
        return path;
    }

    /// <summary>Extends an arc that ends inside the destination's sphere up to that
    /// sphere's boundary, so the pass through it is drawn, without charging the work
    /// budget.</summary>
    private List<FlightNode> ThroughSphere(List<FlightNode> nodes)
    {
        var body = _destination.Body;
        bool Inside(FlightNode node)
            => _model.TryBody(body, node.Time, out var at) &&
               (node.State.Position - at.Position).LengthSquared < body.SoiRadius * body.SoiRadius;
        // Left unchanged unless the destination has a body with a positive sphere and the arc's
        // last node is inside it.
        if (body is null || nodes.Count == 0 || !(body.SoiRadius > 0) || !Inside(nodes[^1])) return nodes;
        var enteredAt = nodes[^1].Time;
        // Walks back through the trailing nodes that are inside the sphere to find when the arc
        // entered it.
        for (var index = nodes.Count - 1; index >= 0 && Inside(nodes[index]); index--) enteredAt = nodes[index].Time;
        var tail = nodes[^1];
        // The work counter is saved, zeroed for this propagation and restored, so drawing never
        // eats into the planning budget.
        var budget = _model.Work;
        _model.Work = 0;
        var extension = new List<FlightNode>();
        // Propagates for three times the time already spent inside, at least 60, passing the body
        // and its sphere radius to the model.
        _model.Propagate(tail.State, tail.Time, tail.Time + Math.Max(60, (tail.Time - enteredAt) * 3),
            out _, extension, FinalPrecision, body, body.SoiRadius);
        _model.Work = budget;
        // A run that adds no new node leaves the arc as it was.
        if (extension.Count < 2) return nodes;
        var result = new List<FlightNode>(nodes.Count + extension.Count - 1);
        result.AddRange(nodes);
        result.AddRange(extension.GetRange(1, extension.Count - 1));
        return result;
    }

    /// <summary>Marks each node for drawing.</summary>
    private LagrangeDrawPoint[] Draw(FlightNode[] nodes)
    {
        // One frame-relative draw point for each node, in the same order.
        var points = new LagrangeDrawPoint[nodes.Length];
        for (var index = 0; index < nodes.Length; index++)
            points[index] = Mark(nodes[index].Time, nodes[index].State.Position);
        return points;
    }
}
