using System;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The centreline of the plume, as a chain of nodes that remembers how it was bent.
///
/// <para>Each joint relaxes toward the bend the craft's motion asks of it, limited in how sharply
/// it may turn against its neighbour.</para>
///
/// <para>It is a plain object in its own file and stays checkable against plain numbers.</para>
/// </summary>
public sealed class FlameChain
{
    /// <summary>Node count through which the scratch buffers are sized. Not a quality setting —
    /// every consumer asks <see cref="Count"/> and nothing reads past it.</summary>
    public const int MaxNodes = 24;

    /// <summary>
    /// These buffers are sized once, so stepping never allocates. Entries at or past Count hold
    /// stale values.
    /// </summary>
    private readonly double[] _theta = new double[MaxNodes];
    private readonly double[] _x = new double[MaxNodes];
    private readonly double[] _y = new double[MaxNodes];
    private int _count;
    /// <summary>
    /// When false, the next step takes the target outright instead of relaxing toward it.
    /// </summary>
    private bool _primed;

    public int Count => _count;
    public double X(int i) => _x[i];
    public double Y(int i) => _y[i];

    /// <summary>
    /// The direction of the segment arriving at node i; node 0 takes the nozzle's direction.
    /// </summary>
    public double Angle(int i) => _theta[i == 0 ? 0 : i - 1];

    /// <summary>
    /// Forget the state, so the next step starts from the request rather than from wherever the
    /// plume had ended.
    /// </summary>
    public void Reset()
    {
        // Only the flag is cleared. The next step overwrites the stored angles, and positions stay
        // as they are until then.
        _primed = false;
    }

    /// <summary>
    /// Advance one tick and rebuild the chain.
    ///
    /// Inputs are physical so this stays testable with plain numbers: where the nozzle is, which
    /// way it points, how long the plume is, and what the world is doing past it.
    ///
    /// At the nozzle the plume fires along its own axis; farther along, more of its direction comes
    /// from the drift. The tanh cap stops that deviation before it reaches ninety degrees.
    /// </summary>
    public void Step(
        int nodes,
        double dt,
        double startX,
        double startY,
        double dirAngle,
        double length,
        double driftX,
        double driftY,
        double tailSpeedFraction,
        double tau,
        double maxStep,
        bool snap
    )
    {
        // The node count is held between at least one segment and the buffer size. A changed count
        // unprimes, since the stored angles belong to other nodes.
        nodes = Math.Clamp(nodes, 2, MaxNodes);
        if (nodes != _count)
            _primed = false;
        _count = nodes;
        int joints = nodes - 1;
        // Every segment gets the same length. For example, 6 m over 4 nodes gives three segments
        // of 2 m.
        double step = length / joints;
        double cosD = Math.Cos(dirAngle);
        double sinD = Math.Sin(dirAngle);
        // A zero or negative dt still relaxes a little. At the 1/240 s floor with tau 0.1, k is
        // about 0.34. Tau is floored at 1e-4 so the exponent never divides by zero.
        if (dt < MinStepSeconds)
            dt = MinStepSeconds;

        // First-order relax toward the target; an unprimed or snapped step jumps straight to it.
        double k = _primed && !snap ? 1.0 - Math.Exp(-dt / Math.Max(tau, 1e-4)) : 1.0;

        // The first segment always leaves along the nozzle. Only segments 1 to joints-1 bend.
        _theta[0] = dirAngle;
        // The steady shape walked alongside the one being built.
        double steadyPrev = dirAngle;
        for (int i = 1; i < joints; i++)
        {
            // The bend is measured at the segment's midpoint. With 10 joints, segment 1 sits at
            // 0.15, giving bendApproach 0.0625 and bend about 0.033. Bend reaches 1 from 0.9 on.
            double fromNozzle = (i + 0.5) / joints;
            double bendApproach = Math.Clamp((fromNozzle - BendOnset) / BendSpan, 0.0, 1.0);
            // Quadratic onset: the bend grows from the nozzle and is full past mid plume.
            double bend = bendApproach * (0.5 + 0.5 * bendApproach);
            // The nozzle's own speed tapers along the plume and the drift takes over the lost share.
            double speedFraction = 1.0 - (1.0 - tailSpeedFraction) * bend;
            // Drift is added in units of the nozzle's own speed, since the nozzle direction is a
            // unit vector.
            double vx = cosD * speedFraction + driftX * bend;
            double vy = sinD * speedFraction + driftY * bend;
            double deviation = Wrap(Math.Atan2(vy, vx) - dirAngle);
            // This is a soft cap. Small deviations pass almost unchanged (0.5 becomes about 0.48),
            // and none reaches 1.4 rad.
            deviation = MaxDeviation * Math.Tanh(deviation / MaxDeviation);
            // The node follows the steady shape's change from the previous node, carried on from
            // where the previous node actually is.
            double desired = dirAngle + deviation;
            // The steady shape's turn between neighbours is added to the actual previous node.
            // This way a lagging chain keeps its shape rather than snapping back to the nozzle
            // line.
            double incremental = _theta[i - 1] + Wrap(desired - steadyPrev);
            steadyPrev = desired;
            double node = _theta[i];
            // The node relaxes from its stored angle by k, taking the shorter way round.
            double want = node + Wrap(incremental - node) * k;
            // The turn limit is checked after relaxing, so maxStep bounds the turn at each joint
            // whatever k is.
            double applied = Wrap(want - _theta[i - 1]);
            if (applied > maxStep)
                want = _theta[i - 1] + maxStep;
            else if (applied < -maxStep)
                want = _theta[i - 1] - maxStep;
            _theta[i] = want;
        }

        _primed = true;

        _x[0] = startX;
        _y[0] = startY;
        // Positions are rebuilt from the angles every step. Only the angles carry history.
        for (int i = 0; i < joints; i++)
        {
            // One rest length between every pair.
            _x[i + 1] = _x[i] + Math.Cos(_theta[i]) * step;
            _y[i + 1] = _y[i] + Math.Sin(_theta[i]) * step;
        }
    }

    /// <summary>
    /// The point at arclength <paramref name="s"/> along the chain, interpolated between nodes.
    ///
    /// All segments share one length, so it is measured off the first.
    /// </summary>
    public void PointAt(double s, out double x, out double y)
    {
        // Before any Step, Count is zero and this returns the buffers' initial zeros.
        int last = _count - 1;
        if (last < 1)
        {
            x = _x[0];
            y = _y[0];
            return;
        }

        double dx = _x[1] - _x[0];
        double dy = _y[1] - _y[0];
        double rest = Math.Sqrt(dx * dx + dy * dy);
        // s is clamped to the chain's length and counted in segment lengths. With 2 m segments and
        // 4 nodes, s = 5 lands half way along segment 2. A zero-length first segment pins the
        // point to the nozzle.
        double u = rest > 1e-12 ? Math.Clamp(s / rest, 0.0, last) : 0.0;
        // The Min keeps s at the very end in the last segment with f = 1, instead of indexing past
        // it.
        int seg = Math.Min((int)u, last - 1);
        double f = u - seg;
        x = _x[seg] + (_x[seg + 1] - _x[seg]) * f;
        y = _y[seg] + (_y[seg + 1] - _y[seg]) * f;
    }

    /// <summary>
    /// Fraction of the chain's length at which it leaves the half-plane through the anchor with
    /// outward normal (<paramref name="nx"/>, <paramref name="ny"/>). 1.0 if the whole chain stays
    /// inside.
    /// </summary>
    public double ClipFraction(double px, double py, double nx, double ny)
    {
        int last = _count - 1;
        if (last < 1)
            return 1.0;

        // A start depth of zero or below gives 0. The chain counts as inside while its depth along
        // n stays positive.
        double prev = (_x[0] - px) * nx + (_y[0] - py) * ny;
        if (prev <= 0.0)
            return 0.0;

        for (int i = 1; i <= last; i++)
        {
            double cur = (_x[i] - px) * nx + (_y[i] - py) * ny;
            // The crossing is interpolated and divided by the segment count, which equals a length
            // fraction because segments are equal. Depths 1 then -3 at node 2 of 4 segments give
            // (1 + 0.25) / 4 = 0.3125.
            if (cur <= 0.0)
                // Linear crossing within the segment.
                return (i - 1 + prev / (prev - cur)) / last;
            prev = cur;
        }

        return 1.0;
    }

    /// <summary>
    /// This is just under a right angle (π/2 ≈ 1.571), so the tanh cap keeps deviations short of
    /// ninety degrees.
    /// </summary>
    private const double MaxDeviation = 1.4;

    /// <summary>
    /// Where the bend begins, and over how much of the plume it grows to full.
    /// </summary>
    private const double BendOnset = 0.10;

    private const double BendSpan = 0.80;

    /// <summary>
    /// Floor on the timestep, in seconds.
    /// </summary>
    private const double MinStepSeconds = 1.0 / 240.0;

    /// <summary>Wrap an angle into [-π, π] so signed deltas compare directly.</summary>
    private static double Wrap(double a)
    {
        // C# % keeps the dividend's sign, so the result lies in (-2π, 2π) before folding.
        a %= Math.PI * 2.0;
        if (a > Math.PI)
            a -= Math.PI * 2.0;
        else if (a < -Math.PI)
            a += Math.PI * 2.0;
        return a;
    }
}
