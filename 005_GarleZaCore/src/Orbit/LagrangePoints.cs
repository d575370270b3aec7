/*
 * Computes the five Lagrange points of a two-body pair from their current states. It uses a frame
 * built from the separation vector and its perpendicular. Each point's position and velocity are
 * linear in the relative position and velocity, so the points turn with the pair. The three
 * collinear points come from bisection on the normalized axial balance, and the two triangular
 * points sit at ±60°. AddSatellite merges a satellite into the secondary as a barycenter with the
 * summed gravitational parameter.
 */
using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit
{
    public readonly record struct LagrangePoint(
        int Number,
        OrbitState State,
        bool StableInCircularModel);

    public static class LagrangePoints
    {
        public static bool TryCalculate(
            OrbitState primary, OrbitState secondary,
            double primaryMu, double secondaryMu, Span<LagrangePoint> points)
        {
            // Exactly five slots are written whenever the method returns true.
            if (points.Length < 5)
                throw new ArgumentException("Five point slots are required.", nameof(points));
            double total = primaryMu + secondaryMu;
            var delta = secondary.Position - primary.Position;
            var rate = secondary.Velocity - primary.Velocity;
            double distance = delta.Length;
            double h = delta.Cross(rate);
            // Returns false for non-positive or NaN parameters, coincident bodies, zero angular
            // momentum, non-finite input, or a relative speed at or above escape speed (v² ≥
            // 2μ/r), because then the pair is not bound.
            if (!(primaryMu > 0) || !(secondaryMu > 0) || !(distance > 0) ||
                h == 0 || !double.IsFinite(total) || !double.IsFinite(distance) ||
                !double.IsFinite(h) ||
                !double.IsFinite(primary.Position.LengthSquared) ||
                !double.IsFinite(primary.Velocity.LengthSquared) ||
                !(rate.LengthSquared < 2 * total / distance))
            {
                return false;
            }
            // Rounding can still push the fraction to 0 or 1 when one body dwarfs the other, so it
            // is rechecked.
            double fraction = secondaryMu / total;
            if (!(fraction > 0) || !(fraction < 1))
                return false;
            int sense = Math.Sign(h);
            // Flipping by the sign of h points +normal along the motion. For example, with delta
            // (1,0) and rate (0,1), h = 1 and normal = (0,1), so point 4 leads the secondary.
            var normal = new Vec2D(-delta.Y, delta.X) * sense;
            var normalRate = new Vec2D(-rate.Y, rate.X) * sense;
            // This is the Routh criterion. For example, a fraction of 0.5 gives 27·0.25 = 6.75, so
            // the triangular points are unstable.
            bool triangleStable = 27 * fraction * (1 - fraction) < 1;
            for (int i = 0; i < 5; i++)
            {
                // Brackets are measured in units of the separation from the primary: point 1 lies
                // in (0,1), point 2 in (1,3) and point 3 in (−2,0). The 1e-14 offsets keep the
                // bracket ends off the poles at 0 and 1.
                double across = i < 3
                    ? CollinearRoot(
                        fraction,
                        i == 0 ? 1e-14 : i == 1 ? 1 + 1e-14 : -2,
                        i == 0 ? 1 - 1e-14 : i == 1 ? 3 : -1e-14)
                    : 0.5;
                double along = i switch
                {
                    3 => Math.Sqrt(3) * 0.5,
                    4 => -Math.Sqrt(3) * 0.5,
                    _ => 0,
                };
                points[i] = new LagrangePoint(
                    i + 1,
                    new OrbitState(
                        primary.Position + delta * across + normal * along,
                        primary.Velocity + rate * across + normalRate * along),
                    i >= 3 && triangleStable);
            }
            return true;
        }

        public static void AddSatellite(
            ref OrbitState secondary, ref double secondaryMu,
            OrbitState satellite, double satelliteMu)
        {
            // A non-positive or NaN satellite parameter leaves both refs unchanged.
            if (!(satelliteMu > 0))
                return;
            double total = secondaryMu + satelliteMu;
            double fraction = satelliteMu / total;
            // This is a mass-weighted barycenter. For example, secondaryMu 3 and satelliteMu 1
            // give fraction 0.25, so the state moves a quarter of the way toward the satellite.
            secondary = new OrbitState(
                secondary.Position +
                    (satellite.Position - secondary.Position) * fraction,
                secondary.Velocity +
                    (satellite.Velocity - secondary.Velocity) * fraction);
            secondaryMu = total;
        }

        private static double CollinearRoot(double fraction, double lo, double hi)
        {
            // This is the net axial acceleration in the normalized rotating frame: the centrifugal
            // term about the barycenter at x = fraction, minus the pulls of both bodies. Within
            // each bracket it goes from negative at lo to positive at hi, which is what the
            // bisection relies on.
            static double Func(double fraction, double x)
            {
                double right = x - 1;
                double near = Math.Abs(x);
                double far = Math.Abs(right);
                return x - fraction - (1 - fraction) * x / (near * near * near) -
                    fraction * right / (far * far * far);
            }
            // Sixty-four halvings narrow the bracket by 2⁻⁶⁴, which is below double precision for
            // these widths.
            for (int iteration = 0; iteration < 64; iteration++)
            {
                double mid = (lo + hi) * 0.5;
                if (Func(fraction, mid) > 0)
                    hi = mid;
                else
                    lo = mid;
            }
            return (lo + hi) * 0.5;
        }
    }
}
