using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The mass-transfer stream of a close binary pair: a test particle released just inside the L1 point that falls
/// through the rotating frame's potential onto the accretor's disk. It rides the potential's gradient and picks up
/// the Coriolis deflection of flow in a rotating frame; its shape is whatever the potential makes of that release.
///
/// Integrated in the co-rotating frame with unit angular velocity and unit separation, the centre of mass at the
/// origin. Returned positions are relative to the accretor.
/// </summary>
public static class MassTransferStream
{
    // Sub-step of the semi-implicit Euler integration, in the rotating frame's non-dimensional time unit.
    private const double StepTime = 5.0e-4;
    // The bound on one flight's sub-steps.
    private const int MaxSteps = 40000;

    /// <summary>
    /// Resamples the landed trajectory by arc length into <paramref name="output"/>. Two passes over the identical
    /// physics: the first measures the flight's length, the second re-flies it and writes a point each time the
    /// travelled distance reaches the next equal fraction of that length.
    /// </summary>
    /// <returns>The points written, equal to the span length — both endpoints are always emitted — or zero when the
    /// flight misses the accretor or covers no ground.</returns>
    public static int Trace(double accretorToDonorMass, double diskRadiusFraction, Span<Vec2D> output)
    {
        // Two slots are the minimum because both endpoints are always written. The !(x > 0) form
        // also rejects NaN.
        if (output.Length < 2 || !(accretorToDonorMass > 0d) || !(diskRadiusFraction > 0d))
        {
            return 0;
        }

        var l1 = RocheGeometry.L1DistanceFraction(accretorToDonorMass);
        if (!(diskRadiusFraction < l1))
        {
            // The disk already reaches the release point: no stream.
            return 0;
        }

        // This first flight only measures the total length. A fresh Flight with the same inputs
        // replays exactly the same steps.
        var lengthFlight = new Flight(accretorToDonorMass, l1, diskRadiusFraction);
        var total = 0d;
        while (lengthFlight.Step(out var moved))
        {
            total += moved;
        }

        // A flight that runs out of sub-steps before landing yields nothing, even if it travelled.
        if (!lengthFlight.Landed || !(total > 0d))
        {
            return 0;
        }

        var flight = new Flight(accretorToDonorMass, l1, diskRadiusFraction);
        output[0] = flight.Position;
        var count = output.Length;
        var travelled = 0d;
        var nextIndex = 1;
        // Only the interior slots 1..count-2 are filled here. One sub-step can cross several
        // thresholds, hence the inner loop. With count 5 and total 2, the thresholds are 0.5, 1.0
        // and 1.5.
        while (nextIndex < count - 1 && flight.Step(out var moved))
        {
            travelled += moved;
            while (nextIndex < count - 1)
            {
                var threshold = total * nextIndex / (count - 1);
                if (!(travelled >= threshold))
                {
                    break;
                }

                output[nextIndex++] = flight.Position;
            }
        }

        // Finish the flight so the last point is where it ends.
        while (flight.Step(out _))
        {
        }

        // The last slot always takes the landing point, whatever the interior loop reached.
        output[count - 1] = flight.Position;
        return count;
    }

    /// <summary>
    /// The stream's own frame at the release point: x̂ along <paramref name="toDonor"/> (or +x when that has no
    /// usable length), ŷ the normalised component of <paramref name="donorRelativeVelocity"/> across it (or x̂
    /// turned a quarter when there is none).
    /// </summary>
    public static (Vec2D Toward, Vec2D Across) Basis(Vec2D toDonor, Vec2D donorRelativeVelocity)
    {
        var distance = toDonor.Length;
        var toward = distance > 0d && double.IsFinite(distance)
            ? toDonor / distance
            : new Vec2D(1d, 0d);
        // Removes the projection onto toward, leaving only the part of the velocity perpendicular
        // to it.
        var across = donorRelativeVelocity - toward * (
            donorRelativeVelocity.X * toward.X + donorRelativeVelocity.Y * toward.Y);
        var across2 = across.Length;
        var acrossBasis = across2 > 0d && double.IsFinite(across2)
            ? across / across2
            : new Vec2D(-toward.Y, toward.X);
        return (toward, acrossBasis);
    }

    /// <summary>
    /// One flight in the rotating frame, positions relative to the centre of mass: the accretor at −μ<sub>D</sub>,
    /// the donor at +μ<sub>A</sub> on the x axis, angular velocity 1. Starts just inside the L1 point with a small
    /// velocity toward the accretor. Landing on the disk uses an inclusive ≤ test.
    /// </summary>
    private struct Flight
    {
        private readonly double _muA;
        private readonly double _muD;
        private readonly double _r2Disk;
        private double _x;
        private double _y;
        private double _vx;
        private double _vy;
        private int _steps;

        public Flight(double accretorToDonorMass, double l1, double diskRadius)
        {
            // Mass fractions, which sum to 1. With q = 0.5, μA = 1/3 and μD = 2/3, so the centre
            // of mass sits at the origin.
            _muA = accretorToDonorMass / (1d + accretorToDonorMass);
            _muD = 1d - _muA;
            _r2Disk = diskRadius * diskRadius;
            // 99.99% of the L1 distance out from the accretor. The exact L1 point is an
            // equilibrium, so the offset and the small inward velocity start the fall.
            _x = -_muD + l1 * 0.9999;
            _y = 0d;
            _vx = -0.001;
            _vy = 0d;
            _steps = 0;
            Landed = false;
        }

        public bool Landed { get; private set; }

        public readonly Vec2D Position => new(_x + _muD, _y);

        /// <summary>
        /// Advances one sub-step. False once the particle has landed on the disk or has used its bank of
        /// sub-steps.
        /// </summary>
        public bool Step(out double moved)
        {
            moved = 0d;
            var rdx = _x + _muD;
            // The landing test runs before the step-limit test, so a particle that lands on its
            // last sub-step still counts as Landed.
            if (rdx * rdx + _y * _y <= _r2Disk)
            {
                Landed = true;
                return false;
            }

            if (_steps >= MaxSteps)
            {
                return false;
            }

            var rax = _x - _muA;
            // |r|³ for each star, for the inverse-square pull written as r/|r|³.
            var d3 = Math.Pow(rdx * rdx + _y * _y, 1.5);
            var a3 = Math.Pow(rax * rax + _y * _y, 1.5);
            // Rotating frame with Ω = 1: Coriolis (2v turned), centrifugal (+x, +y), then gravity
            // toward each star.
            var ax = 2d * _vy + _x - (_muA * rdx / d3) - (_muD * rax / a3);
            var ay = -2d * _vx + _y - (_muA * _y / d3) - (_muD * _y / a3);
            // Velocity is updated first and the position then moves with the new velocity. This is
            // semi-implicit Euler, which holds orbits better than the explicit form.
            _vx += ax * StepTime;
            _vy += ay * StepTime;
            var dx = _vx * StepTime;
            var dy = _vy * StepTime;
            _x += dx;
            _y += dy;
            _steps++;
            // The chord of this sub-step. The chords are summed as arc length.
            moved = Math.Sqrt((dx * dx) + (dy * dy));
            return true;
        }
    }
}
