using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// Long-warp coast propagation that integrates a vessel through the gravity of every body with a
/// fourth-order symplectic composition, sampling body states at each substep.
/// </summary>
internal sealed class NBodyCoast
{
    /// <summary>
    /// Steps per local period for the active vessel. Example: a 5120 s local period gives a 10 s
    /// step.
    /// </summary>
    internal const double StepsPerPeriod = 512;
    /// <summary>Step density for vessels other than the active one.</summary>
    internal const double PassiveStepsPerPeriod = 128;
    internal const int MaxStepsPerVessel = 512;
    internal const double TickStepBudget = 2048.0;
    /// <summary>Relative speed change per period below which a foreign body's indirect pull does not limit the step.</summary>
    internal const double IndirectKickFraction = 1e-4;

    /// <summary>Body-state sample slots, indexed by a hash of the sample time.</summary>
    private const int CacheSlots = 32;

    private WorldState _world = null!;
    private CelestialBody[] _bodies = Array.Empty<CelestialBody>();
    private double[] _mu = Array.Empty<double>();
    private double[] _radius = Array.Empty<double>();
    private int[] _nodes = Array.Empty<int>();
    private int _n;
    private bool _fromHistory;
    private double _t0, _t1;
    private readonly double[] _cacheTime = new double[CacheSlots];
    private readonly double[][] _px = new double[CacheSlots][];
    private readonly double[][] _py = new double[CacheSlots][];
    private readonly double[][] _vx = new double[CacheSlots][];
    private readonly double[][] _vy = new double[CacheSlots][];

    /// <summary>Weight of a fourth-order symplectic composition; c0 matches Forest-Ruth.</summary>
    private static readonly double W1 = 1.0 / (2.0 - Math.Cbrt(2.0));
    /// <summary>
    /// W1 ≈ 1.351 and W0 ≈ -1.702, so the middle kick runs backwards. The kick weights sum to 1,
    /// and so do the drift weights 2·C1 + 2·C2.
    /// </summary>
    private static readonly double W0 = 1.0 - 2.0 * W1;
    private static readonly double C1 = W1 * 0.5;
    private static readonly double C2 = (W0 + W1) * 0.5;

    /// <summary>Longest window the step budget and the active vessel's step size allow.</summary>
    internal double MaxAdvanceSeconds =>
        Math.Min(_stepRateSum > 0 ? TickStepBudget / _stepRateSum : double.PositiveInfinity,
            _activeStep * StepsPerPeriod * 0.5);
    private double _activeStep = double.PositiveInfinity;
    private double _pendingActiveStep = double.PositiveInfinity;
    private double _stepRateSum, _pendingRateSum;

    /// <summary>
    /// Opens the window [t0, t1]. The arrays are reallocated only when the body count changes, and
    /// Advance calls made during this window set the step rates of the next one.
    /// </summary>
    internal void Begin(WorldState world, double t0, double t1)
    {
        _world = world; _t0 = t0; _t1 = t1;
        var bodies = world.SolarSystem.Bodies;
        var n = bodies.Count;
        if (_bodies.Length != n)
        {
            _bodies = new CelestialBody[n]; _mu = new double[n]; _radius = new double[n];
            _nodes = new int[n];
            for (var s = 0; s < CacheSlots; s++)
            {
                _px[s] = new double[n]; _py[s] = new double[n];
                _vx[s] = new double[n]; _vy[s] = new double[n];
            }
        }
        _n = n;
        // World-local simulations can be authoritative from preview/running time while the canonical
        // Warp timeline is in another solar system and the leader legitimately has no Chart history.
        var history = world.CanonicalBodies is null ? world.Bodies : null;
        // History is used only when it covers the whole window and every body has a node.
        _fromHistory = history is not null && history.HistoryStart <= t0 && history.HistoryEnd >= t1;
        for (var i = 0; i < n; i++)
        {
            var body = bodies[i];
            _bodies[i] = body;
            _mu[i] = world.EffectiveMu(body);
            _radius[i] = body.Radius;
            if (_fromHistory && !history!.TryNodeIndex(body.Id, out _nodes[i])) _fromHistory = false;
        }
        // NaN never equals a time, so every cached sample is invalidated for the new window.
        Array.Fill(_cacheTime, double.NaN);
        _stepRateSum = _pendingRateSum;
        _activeStep = _pendingActiveStep;
        _pendingRateSum = 0;
        _pendingActiveStep = double.PositiveInfinity;
    }

    /// <summary>Ends a window without sampling bodies; the pending step rates roll over.</summary>
    internal void Skip()
    {
        _stepRateSum = _pendingRateSum;
        _activeStep = _pendingActiveStep;
        _pendingRateSum = 0;
        _pendingActiveStep = double.PositiveInfinity;
    }

    /// <summary>Compensated add of a small step to a coordinate; the rounding error accumulates in <paramref name="error"/>.</summary>
    private static void Drift(ref double coordinate, ref double error, double step)
    {
        var advanced = coordinate + step;
        var part = advanced - coordinate;
        // Two-sum: the rounding lost in coordinate + step is captured exactly in error, so small
        // drifts are not swallowed by a large coordinate.
        error += (coordinate - (advanced - part) + (step - part));
        coordinate = advanced;
    }

    /// <summary>
    /// Returns false, leaving the vessel untouched, when the primary is not in the system, the step
    /// is not finite and positive, more than maxSteps are needed, or the result is not finite. The
    /// step rate is recorded even when dt ≤ 0 or the step count is too high.
    /// </summary>
    internal bool Advance(Vessel vessel, bool active, int maxSteps)
    {
        var p = IndexOf(vessel.PrimaryBody);
        if (p < 0) return false;
        var dt = _t1 - _t0;
        var state = vessel.State;
        var hix = state.PrecisePosition.Hi.X; var hiy = state.PrecisePosition.Hi.Y;
        var lox = state.PrecisePosition.Lo.X; var loy = state.PrecisePosition.Lo.Y;
        var vx = state.Velocity.X; var vy = state.Velocity.Y;
        var localPeriod = LocalPeriod(p, hix, hiy, vx, vy, dt);
        var stepSize = localPeriod / (active ? StepsPerPeriod : PassiveStepsPerPeriod);
        if (!double.IsFinite(stepSize) || stepSize <= 0d) return false;
        _pendingRateSum += 1d / stepSize;
        if (active) _pendingActiveStep = stepSize;
        if (dt <= 0d) return true;
        // Example: dt = 100 s with a 30 s step gives 4 substeps of 25 s.
        var steps = Math.Ceiling(dt / stepSize);
        if (steps > maxSteps) return false;
        var composed = Math.Max(1, (int)steps);
        var sub = dt / composed;
        for (var c = 0; c < composed; c++)
        {
            // Computed from c rather than summed, so the substep start times gather no rounding
            // drift.
            var t = _t0 + dt * c / composed;
            // Drift-kick-drift-kick-drift-kick-drift. Each kick samples the bodies at the time it
            // lands.
            Drift(ref hix, ref lox, C1 * sub * vx); Drift(ref hiy, ref loy, C1 * sub * vy);
            Accelerate(p, Sample(t + C1 * sub), hix, hiy, out double ax, out double ay);
            vx += W1 * sub * ax; vy += W1 * sub * ay;
            Drift(ref hix, ref lox, C2 * sub * vx); Drift(ref hiy, ref loy, C2 * sub * vy);
            Accelerate(p, Sample(t + 0.5 * sub), hix, hiy, out ax, out ay);
            vx += W0 * sub * ax; vy += W0 * sub * ay;
            Drift(ref hix, ref lox, C2 * sub * vx); Drift(ref hiy, ref loy, C2 * sub * vy);
            Accelerate(p, Sample(t + (1 - C1) * sub), hix, hiy, out ax, out ay);
            vx += W1 * sub * ax; vy += W1 * sub * ay;
            Drift(ref hix, ref lox, C1 * sub * vx); Drift(ref hiy, ref loy, C1 * sub * vy);
        }
        if (!(double.IsFinite(hix) && double.IsFinite(hiy) && double.IsFinite(vx) && double.IsFinite(vy)))
            return false;
        if (!double.IsFinite(lox) || !double.IsFinite(loy)) return false;
        // hi and lo are recombined only after the whole window, so lo keeps the accumulated drift
        // error.
        state.PrecisePosition = PreciseVec2.From(new Vec2D(hix, hiy)) + new Vec2D(lox, loy);
        state.Velocity = new Vec2D(vx, vy);
        return true;
    }

    private int IndexOf(CelestialBody body)
    {
        for (var i = 0; i < _n; i++) if (ReferenceEquals(_bodies[i], body)) return i;
        return -1;
    }

    /// <summary>
    /// Shortest dynamical period over the window: the orbit about the primary at the closest reachable
    /// distance, the approach to each other body, and each body's own orbit about the primary where its
    /// indirect pull matters.
    /// </summary>
    private double LocalPeriod(int p, double x, double y, double vx, double vy, double dt)
    {
        var pMu = _mu[p];
        var dist = Math.Sqrt(x * x + y * y);
        var speed = Math.Sqrt(vx * vx + vy * vy);
        var achievable = dist;
        // Moving inward: the periapsis comes from the eccentricity vector, rp = h²/μ/(1+e). The
        // reachable distance is bounded by the periapsis speed from vis-viva times dt.
        if (pMu > 0 && dist > 0 && x * vx + y * vy < 0)
        {
            var h = x * vy - y * vx;
            var e1 = vy * h / pMu - x / dist;
            var e2 = -vx * h / pMu - y / dist;
            var rp = h * h / pMu / (1.0 + Math.Sqrt(e1 * e1 + e2 * e2));
            if (double.IsFinite(rp) && rp < achievable)
            {
                var vNew = Math.Sqrt(speed * speed + 2 * pMu * (1.0 / rp - 1.0 / dist));
                achievable = Math.Max(rp, dist - vNew * dt);
            }
        }
        // Floored at the primary's radius, or at the current distance when already inside it,
        // because the pull there falls linearly.
        achievable = Math.Max(achievable, Math.Min(dist, _radius[p]));
        // This is 1/n; the 2π is applied on return.
        var period = pMu > 0 ? Math.Sqrt(achievable * achievable * achievable / pMu) : double.PositiveInfinity;
        var s0 = Sample(_t0);
        var px = _px[s0]; var py = _py[s0]; var pvx = _vx[s0]; var pvy = _vy[s0];
        var pair = _bodies[p].IsBarycenter;
        var indirectFloor = IndirectKickFraction * Math.Max(speed, 1.0);
        for (var s = 0; s < _n; s++)
        {
            if (s == p || _mu[s] <= 0) continue;
            var dxp = px[s] - px[p]; var dyp = py[s] - py[p];
            var rx = dxp - x; var ry = dyp - y;
            var relVx = pvx[s] - pvx[p] - vx; var relVy = pvy[s] - pvy[p] - vy;
            // Closest possible approach over the window: the current separation minus the relative
            // speed × dt, floored at the body's radius.
            var approach = Math.Sqrt(rx * rx + ry * ry) - Math.Sqrt(relVx * relVx + relVy * relVy) * dt;
            approach = Math.Max(approach, _radius[s]);
            if (approach > 0) period = Math.Min(period, Math.Sqrt(approach * approach * approach / _mu[s]));
            // A binary member's own orbit about its barycenter does not limit the step.
            if (!pair || !ReferenceEquals(_bodies[s].BinaryMemberOf, _bodies[p]))
            {
                // Floored at 1 m² so coincident bodies do not divide by zero.
                var distanceSquared = Math.Max(dxp * dxp + dyp * dyp, 1.0);
                var distance = Math.Sqrt(distanceSquared);
                var localPeriod = Math.Sqrt(distanceSquared * distance / (pMu + _mu[s]));
                // The body's pull on the primary over one period is compared with 1e-4 of the
                // vessel's speed, floored at 1 m/s. Example: at 2000 m/s, a kick above 0.2 m/s
                // limits the step.
                if (_mu[s] / distanceSquared * 2.0 * Math.PI * localPeriod > indirectFloor)
                    period = Math.Min(period, localPeriod);
            }
        }
        return 2.0 * Math.PI * period;
    }

    /// <summary>Writes the acceleration at body-local displacement (x, y).</summary>
    private void Accelerate(int p, int slot, double x, double y, out double ax, out double ay)
    {
        var pxs = _px[slot]; var pys = _py[slot];
        var pMu = _mu[p];
        ax = 0; ay = 0;
        var r2 = x * x + y * y;
        if (r2 > 1e-18 && pMu > 0)
        {
            var r = Math.Sqrt(r2);
            // Inside the primary's radius the pull falls linearly toward the centre.
            var reach = _radius[p];
            // Inside the radius the pull is μ·r/R³, which equals μ/R² at the surface, so there is
            // no jump.
            var denom = reach > 0 && r < reach ? pMu * r / (reach * reach * reach) : pMu / r2;
            ax = -x * denom / r;
            ay = -y * denom / r;
        }
        var body = _bodies[p];
        var pair = body.IsBarycenter;
        var ai = pair ? IndexOf(body.BinaryPrimary!) : -1;
        var bi = pair ? IndexOf(body.BinarySecondary!) : -1;
        var pa = ai >= 0 ? new Vec2D(pxs[ai], pys[ai]) : Vec2D.Zero;
        var pb = bi >= 0 ? new Vec2D(pxs[bi], pys[bi]) : Vec2D.Zero;
        var c = new Vec2D(pxs[p], pys[p]);
        var d = new Vec2D(x, y);
        for (var s = 0; s < _n; s++)
        {
            if (s == p || _mu[s] <= 0) continue;
            var foreign = new Vec2D(pxs[s], pys[s]);
            var source = NBodyGravity.Pull(_mu[s], foreign - c - d);
            var held = pair
                ? NBodyGravity.BinaryFramePull(body, _bodies[s], _mu[s], foreign, pa, pb)
                : NBodyGravity.Pull(_mu[s], foreign - c);
            ax += source.X - held.X;
            ay += source.Y - held.Y;
        }
    }

    /// <summary>
    /// Shifting right by 59 keeps the top 5 bits, giving slots 0–31. Times that collide evict each
    /// other. A returned slot must be read before the next Sample call, which may overwrite it.
    /// </summary>
    private int Sample(double time)
    {
        // Fibonacci hash of the time's bits picks one of the slots.
        var slot = (int)((BitConverter.DoubleToInt64Bits(time) * unchecked((long)0x9E3779B97F4A7C15)) >>> 59);
        if (_cacheTime[slot] == time) return slot;
        var px = _px[slot]; var py = _py[slot]; var vx = _vx[slot]; var vy = _vy[slot];
        // Falls back to each body's StateAtTime when history is not used or the sample fails.
        if (!_fromHistory || !_world.Bodies.TrySampleHistory(time, _nodes, _n, px, py, vx, vy))
        {
            var motion = _world.BodyMotion;
            for (var i = 0; i < _n; i++)
            {
                var state = _bodies[i].StateAtTime(time, motion);
                px[i] = state.Position.X; py[i] = state.Position.Y;
                vx[i] = state.Velocity.X; vy[i] = state.Velocity.Y;
            }
        }
        _cacheTime[slot] = time;
        return slot;
    }
}
