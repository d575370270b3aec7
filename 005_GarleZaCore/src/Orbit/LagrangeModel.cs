/*
 * Integrates a ship's planar path through the gravity of every body with positive effective mu,
 * taking body states from an N-body forecast captured once at construction. Fly is a fourth-order
 * Runge–Kutta loop with an adaptive step, and it can also carry the variational equations that
 * give the final position's sensitivity to the initial state. Propagate, PropagateSensitivity and
 * PropagateToDistance all enter through Fly. Each stage calls Field, which samples body positions
 * through a one-time cache in SampleBodies. The frame, Lagrange point and body queries read the
 * same forecast, and Interpolate reads recorded nodes back.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Propagates a ship through the captured N-body forecast, optionally together with its state transition matrix.
/// Body positions sampled at the last requested time are cached and reused.
/// </summary>
internal sealed class LagrangeFlightModel
{
    internal readonly SolarSystem System;
    private readonly GravityParameters _gravity;
    private readonly BodyForecast _forecast;                      // forecast captured from the world's body dynamics
    private readonly CelestialBody[] _bodies;                         // finite-mass bodies only
    /// <summary>
    /// Parallel to _bodies: each body's effective mu, and the minimum approach radius inside which
    /// Field refuses to evaluate.
    /// </summary>
    private readonly double[] _mu;
    private readonly double[] _safe;
    private readonly Vec2D[] _positions;                              // positions at the time last sampled
    /// <summary>
    /// Maps each parent to its children that have a positive sphere-of-influence radius, kept in
    /// System.Bodies order for FrameAt's descent.
    /// </summary>
    private readonly Dictionary<CelestialBody, CelestialBody[]> _children = new();
    /// <summary>
    /// NaN never compares equal to a time, so the first SampleBodies call always samples.
    /// </summary>
    private double _sampleTime = double.NaN;
    /// <summary>
    /// Sum of pulls that bodies with a parent exert at the coordinate origin; Field subtracts it
    /// because the coordinates are measured from that accelerating origin.
    /// </summary>
    private Vec2D _rootAcceleration;
    /// <summary>
    /// Counts integration steps across every Fly call on this instance and is never reset here, so
    /// once it passes WorkLimit every later propagation fails.
    /// </summary>
    internal int Work;
    internal const int WorkLimit = 400000;
    internal readonly double CaptureTime;

    internal LagrangeFlightModel(WorldState world)
    {
        System = world.SolarSystem; _gravity = world.Gravity; CaptureTime = world.EvalTime;
        // A null capture means the world has no N-body dynamics, so construction throws rather
        // than build a model without a forecast.
        var snapshot = world.CaptureBodyDynamics() ?? throw new InvalidOperationException("Lagrange routes need an N-body world.");
        var ephemeris = new BodyEphemeris(); ephemeris.Restore(System, snapshot);
        ephemeris.RestoreMuScales(System, world.CaptureGravityMultipliers());
        _forecast = BodyForecast.Capture(System, ephemeris, snapshot.EvalTime,
            body => world.EffectiveMu(body), 2);
        var finite = new List<CelestialBody>();
        // Bodies with zero effective mu contribute no pull and are left out of the integration
        // arrays.
        foreach (var body in System.Bodies) if (world.EffectiveMu(body) > 0) finite.Add(body);
        _bodies = finite.ToArray(); _mu = new double[_bodies.Length]; _safe = new double[_bodies.Length];
        for (int i = 0; i < _bodies.Length; i++) { _mu[i] = world.EffectiveMu(_bodies[i]); _safe[i] = _bodies[i].MinSafeManeuverRadius; }
        _positions = new Vec2D[_bodies.Length];
        // Each match rebuilds the parent's array with the child appended.
        foreach (var body in System.Bodies) if (body.Parent is not null && body.SoiRadius > 0)
            _children[body.Parent] = _children.TryGetValue(body.Parent, out var found)
                ? [..found, body] : [body];
    }

    internal BodyForecast.Scope Use() => BodyForecast.Use(_forecast);
    /// <summary>
    /// Barycentres get zero mu so they add no mass to a Lagrange pair.
    /// </summary>
    internal double Mu(CelestialBody body) => body.IsBarycenter ? 0 : _gravity.Mu(body);

    internal bool TryBody(CelestialBody body, double time, out OrbitState state)
    {
        // The numerical forecast is tried first; the fallback below runs inside the forecast scope
        // and rejects non-finite states.
        if (_forecast.TryNumericalState(body, time, out state)) return true;
        // Bodies without a numerical forecast sample fall back to their own state.
        using var scope = Use();
        state = body.StateAtTime(time, null);
        return double.IsFinite(state.Position.LengthSquared) && double.IsFinite(state.Velocity.LengthSquared);
    }
    /// <summary>
    /// Lagrange point L<paramref name="number"/> of the pair at <paramref name="time"/>, from the model's
    /// own body states; the secondary's moons are folded into its centre as <see cref="LagrangeTarget"/> does.
    /// </summary>
    internal bool TryPoint(CelestialBody primary, CelestialBody secondary, int number, double time, out OrbitState state)
    {
        state = default;
        // Only L1 to L5 exist; a number outside 1..5 or a missing primary or secondary state fails
        // without computing anything.
        if (number is < 1 or > 5 || !TryBody(primary, time, out var p) || !TryBody(secondary, time, out var s)) return false;
        double mu = Mu(secondary);
        // Moons of the secondary are merged into its state and mu so the points are computed about
        // the combined centre.
        foreach (var satellite in System.Bodies)
            if (LagrangeTarget.IsSatelliteOf(satellite, secondary) && TryBody(satellite, time, out var moon))
                LagrangePoints.AddSatellite(ref s, ref mu, moon, Mu(satellite));
        Span<LagrangePoint> all = stackalloc LagrangePoint[5];
        // All five points are computed into the stack buffer and the requested one is picked by
        // index number - 1.
        if (!LagrangePoints.TryCalculate(p, s, Mu(primary), mu, all)) return false;
        state = all[number - 1].State;
        return true;
    }
    internal bool TryRelative(CelestialBody frame, OrbitState absolute, double time, out OrbitState relative)
    {
        relative = default;
        if (!TryBody(frame, time, out var base_)) return false;
        relative = new OrbitState(absolute.Position - base_.Position, absolute.Velocity - base_.Velocity);
        return true;
    }
    internal bool TryBodyIn(CelestialBody frame, CelestialBody body, double time, out OrbitState relative)
    {
        relative = default;
        return TryBody(body, time, out var wanted) && TryRelative(frame, wanted, time, out relative);
    }
    internal CelestialBody FrameAt(Vec2D position, double time)
    {
        // Descends from the Sun into whichever child's sphere of influence contains the position,
        // stopping when no child contains it.
        var frame = System.Sun;
        for (int depth = 0; depth < 16; depth++)
        {
            CelestialBody? contained = null;
            if (!_children.TryGetValue(frame, out var kids)) return frame;
            // The first containing child in list order wins, and children whose state cannot be
            // sampled are skipped.
            foreach (var kid in kids) if (TryBody(kid, time, out var wanted) &&
                (position - wanted.Position).LengthSquared < kid.SoiRadius * kid.SoiRadius) { contained = kid; break; }
            if (contained is null) return frame;
            frame = contained;
        }
        return frame;
    }

    private bool SampleBodies(double time)
    {
        // Exact time equality is the cache key, which lets RK4's two midpoint stages share one
        // sampling.
        if (time == _sampleTime) return true;          // body configuration must be a function of ephemeris time alone!
        // Cleared first so a failure partway through the loop leaves no half-filled positions
        // marked as valid.
        _sampleTime = double.NaN;                          // invalidate the cache until sampling succeeds.
        _rootAcceleration = Vec2D.Zero;
        for (int i = 0; i < _bodies.Length; i++)
        {
            if (!TryBody(_bodies[i], time, out var state)) return false;
            _positions[i] = state.Position;
            if (_bodies[i].Parent is not null) _rootAcceleration += NBodyGravity.Pull(_mu[i], state.Position);
        }
        _sampleTime = time;
        return true;
    }
    private bool Field(Vec2D position, double time, bool gradient, out Vec2D acceleration, out Matrix2 tidal)
    {
        acceleration = Vec2D.Zero; tidal = default;
        if (!SampleBodies(time)) return false;
        // The root term enters with opposite sign, then each body's pull on the ship is added.
        acceleration = -_rootAcceleration;
        double dax = 0, day = 0, dayy = 0;
        for (int i = 0; i < _bodies.Length; i++)
        {
            var delta = _positions[i] - position; double r2 = delta.LengthSquared;
            // Any body closer than its minimum safe radius makes the whole evaluation fail, which
            // aborts the integration step.
            if (r2 <= _safe[i] * _safe[i]) return false;
            acceleration += NBodyGravity.Pull(_mu[i], delta);
            if (gradient)
            {
                // Point-mass gravity gradient k(3 d dᵀ/r² − I) with k = mu/r³; for a body at
                // distance r along +x this gives 2mu/r³ in x and −mu/r³ in y.
                double k = _mu[i] / (r2 * Math.Sqrt(r2)), c = 3.0 / r2;
                dax += k * (c * delta.X * delta.X - 1); day += k * c * delta.X * delta.Y; dayy += k * (c * delta.Y * delta.Y - 1);
            }
        }
        // When gradient is false the sums stay zero, so tidal is the zero matrix.
        tidal = new Matrix2(dax, day, day, dayy);
        return double.IsFinite(acceleration.LengthSquared);
    }
    internal bool PropagateSensitivity(OrbitState initial, double from, double to, out OrbitState result, out FlightSensitivity sensitivity, double precision = 40)
        => Fly(initial, from, to, true, out result, out sensitivity, null, precision, null, 0);
    // Propagates until the ship leaves the given radius around the body, then bisects the exit time
    // between the last two recorded nodes.
    internal bool PropagateToDistance(OrbitState initial, double from, double limit, CelestialBody body, double radius,
        out OrbitState result, out double time, double precision = 40)
    {
        result = initial; time = from; var nodes = new List<FlightNode>();
        // The run stops at the first step that ends outside the radius, or at limit if the ship
        // never leaves.
        if (!Propagate(initial, from, limit, out _, nodes, precision, body, radius)) return false;
        // If the last node is still inside the radius, the limit was reached without an exit and
        // the call fails.
        var stopped = nodes[^1]; if (!TryBody(body, stopped.Time, out var target) || (stopped.State.Position - target.Position).Length < radius) return false;
        // The exit lies between the node before the stop and the stop itself; with a single node
        // both ends are the start time.
        double first = nodes.Count > 1 ? nodes[^2].Time : from, second = stopped.Time;
        // 40 halvings shrink the bracket by a factor of about 10¹², sampling the ship by Hermite
        // interpolation between nodes.
        for (int i = 0; i < 40; i++)  // bisection of the exit time
        {
            double midpoint = (first + second) * .5; var ship = Interpolate(nodes, midpoint);
            if (!TryBody(body, midpoint, out var sampled)) return false;
            if ((ship.Position - sampled.Position).Length < radius) first = midpoint; else second = midpoint;
        }
        // The outside end of the bracket is returned, so the reported state is just past the
        // radius.
        time = second; result = Interpolate(nodes, second); return true;
    }
    internal bool Propagate(OrbitState initial, double from, double to, out OrbitState result,
        List<FlightNode>? nodes = null, double precision = 40, CelestialBody? stopBody = null, double stopRadius = 0)
    {
        return Fly(initial, from, to, false, out result, out _, nodes, precision, stopBody, stopRadius);
    }

    private bool Fly(OrbitState initial, double from, double to, bool variational, out OrbitState result,
        out FlightSensitivity sensitivity, List<FlightNode>? nodes, double precision, CelestialBody? stopBody, double stopRadius)
    {
        // Backward or non-finite end times fail immediately, leaving result as the initial state.
        result = initial; sensitivity = default; if (!(to >= from) || !double.IsFinite(to)) return false;
        using var forecast = Use();
        // Columns of the state transition matrix start as the identity: perturbations of x, y, vx
        // and vy.
        Span<Vec2D> dp = stackalloc Vec2D[4] {new Vec2D(1, 0),new Vec2D(0, 1),Vec2D.Zero,Vec2D.Zero};
        Span<Vec2D> dv = stackalloc Vec2D[4]{Vec2D.Zero,Vec2D.Zero,new Vec2D(1, 0),new Vec2D(0, 1)};
        // The step never exceeds 1/192 of the span, with a floor of 1e-3.
        double t = from, longest = Math.Max((to - from) / 192.0, 1e-3); nodes?.Add(new FlightNode(t, initial));
        // At most 20000 steps are taken; running out leaves t short of to, so the final check
        // fails.
        for (int guard = 0; t < to && guard < 20000; guard++)
        {
            if (++Work > WorkLimit || !Field(result.Position, t, variational, out var a1, out var b1)) return false;
            double step = Math.Min(longest, to - t);
            for (int i = 0; i < _bodies.Length; i++)
            {
                double distance = (_positions[i] - result.Position).Length;
                // limit the step to a fraction of each body's local dynamical time.
                step = Math.Min(step, Math.Sqrt(distance * distance * distance / _mu[i]) / precision);
            }
            // If less than 5% of a step would remain, the remainder is absorbed into this step
            // instead of leaving a sliver.
            if (to - t - step < step * 0.05) step = to - t;
            // A step too small to advance t in double precision would loop forever, so it fails
            // instead.
            if (!(step > 0) || t + step == t) return false;
            // Classic RK4 for x' = v, v' = a: the position stages use velocities v0, v1 and v2
            // while the velocity stages use the field at those trial positions.
            double middle = t + step * .5; var x0 = result.Position; var v0 = result.Velocity;
            var v1 = v0 + a1 * (step * .5);
            if (!Field(x0 + v0 * (step * .5), middle, variational, out var a2, out var b2)) return false;
            var v2 = v0 + a2 * (step * .5);
            if (!Field(x0 + v1 * (step * .5), middle, variational, out var a3, out var b3)) return false;
            var v3 = v0 + a3 * step;
            if (!Field(x0 + v2 * step, t + step, variational, out var a4, out var b4)) return false;
            // The same RK4 stages are applied to each perturbation column, with the tidal matrices
            // b1 to b4 playing the role of the acceleration.
            for (int k = 0; variational && k < 4; k++)
            {
                var dv1 = b1.Times(dp[k]); var dx2 = dv[k] + dv1 * (step * .5); var dv2 = b2.Times(dp[k] + dv[k] * (step * .5));
                var dx3 = dv[k] + dv2 * (step * .5); var dv3 = b3.Times(dp[k] + dx2 * (step * .5));
                var dxn = dv[k] + dv3 * step; var dvn = b4.Times(dp[k] + dx3 * step);
                dp[k] += (dv[k] + dx2 * 2 + dx3 * 2 + dxn) * (step / 6); dv[k] += (dv1 + dv2 * 2 + dv3 * 2 + dvn) * (step / 6);
            }
            result = new OrbitState(x0 + (v0 + v1 * 2 + v2 * 2 + v3) * (step / 6), v0 + (a1 + a2 * 2 + a3 * 2 + a4) * (step / 6));
            t += step; nodes?.Add(new FlightNode(t, result));
            // The early exit returns true before to is reached and leaves sensitivity at its
            // default value.
            if (stopBody is not null && TryBody(stopBody, t, out var target) &&
                (result.Position - target.Position).LengthSquared >= stopRadius * stopRadius) return true;  // stop once outside the target sphere!
        }
        // Derivatives of the final position with respect to initial position (columns dp[0],
        // dp[1]) and initial velocity (dp[2], dp[3]); the dv columns are not reported.
        sensitivity = new FlightSensitivity(new Matrix2(dp[0].X, dp[1].X, dp[0].Y, dp[1].Y), new Matrix2(dp[2].X, dp[3].X, dp[2].Y, dp[3].Y));
        // Success needs the full span covered and a finite state; without variational integration
        // the identity columns pass the finiteness test.
        return t >= to && double.IsFinite(result.Position.LengthSquared) && double.IsFinite(result.Velocity.LengthSquared) &&
            double.IsFinite(sensitivity.Velocity.A + sensitivity.Velocity.B + sensitivity.Velocity.C + sensitivity.Velocity.D);
    }
    internal static OrbitState Interpolate(IReadOnlyList<FlightNode> nodes, double time)
    {
        if (nodes.Count == 0) return default;
        // Times outside the recorded range clamp to the first or last node.
        if (time <= nodes[0].Time) return nodes[0].State;
        if (time >= nodes[^1].Time) return nodes[^1].State;
        // Narrows to adjacent nodes with low.Time ≤ time < high.Time.
        int low = 0, high = nodes.Count - 1;   // binary search over the time-ordered nodes
        while (high - low > 1)
        {
            int mid = (low + high) >> 1;
            if (nodes[mid].Time <= time) low = mid; else high = mid;
        }
        double span = nodes[high].Time - nodes[low].Time;
        // Nodes sharing a time give no span to interpolate over, so the earlier state is returned.
        if (!(span > 0)) return nodes[low].State;
        var start = nodes[low].State; var end = nodes[high].State;
        return OrbitState.Hermite(ref start, ref end, span, time - nodes[low].Time);
    }
}

/// <summary>RCS guidance cue with the current and wanted closing speed and the velocity change to apply.</summary>
internal readonly record struct LagrangeRcsGuide(LagrangeRcsCue Cue, double Closing, double WantedClosing, Vec2D Change);
