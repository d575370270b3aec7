/*
 * Plans a return burn toward a target radius around one body, working in speeds normalised by the
 * circular speed at the current radius. A candidate is picked by its normalised tangential speed
 * x. The radial speed is then derived so that the resulting conic has an apsis exactly at the
 * target radius. TrySolveFlyby finds the x where the squared burn stops changing. When insertion
 * is included, TrySolveRendezvous moves x to where a combined measure, eta, reaches zero. Solve
 * sets the shared private fields that every helper reads, so each TrySolve call builds a fresh
 * solver instance.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// ArrivalTime is positive infinity for an immediate insertion burn; otherwise it is the next pass
/// through the arrival apsis.
/// </summary>
public readonly record struct ReturnBurn(
    Vec2D Velocity,
    ConicTrack Conic,
    double ArrivalTime,
    bool Insertion);

/// <summary>
/// Computes the burn and the predicted post-burn conic for a return from the
/// current state to a target radius around a central body. When insertion is
/// included, the burn is refined to also account for the arrival condition.
/// </summary>
public sealed class ReturnToPlanetSolver
{
    /// <summary>
    /// NewtonTolerance equals EpsilonX. LargeEpsilonX is the offset from x0 at which the helpers
    /// step around the infinite slope at x0.
    /// </summary>
    private const double EpsilonX = 1.0e-8, LargeEpsilonX = 1.0625e-8, MinDeltaW = 1.0e-4, MaxRadiusFactor = 10_000, NewtonTolerance = EpsilonX, InsertionShare = 0.01;

    /// <summary>
    /// Written only in Solve. The speed fields are in units of _circularSpeed. _lambda above 1
    /// means the start lies above the target radius.
    /// </summary>
    private double _startRadius, _endRadius, _maxRadius, _circularSpeed, _lambda, _x0, _wr0, _wt0, _signWr, _signWt;
    private bool _includeInsertion;

    public static bool TrySolve(double mu, double bodyRadius, double soiRadius, Vec2D position, Vec2D velocity, double time,
        double targetRadius, bool includeInsertion, bool suggestInsertion, out ReturnBurn burn) =>
        new ReturnToPlanetSolver().Solve(mu, bodyRadius, soiRadius, position, velocity, time, targetRadius, includeInsertion, suggestInsertion, out burn);

    private bool Solve(double mu, double bodyRadius, double soiRadius, Vec2D position, Vec2D velocity, double time,
        double targetRadius, bool includeInsertion, bool suggestInsertion, out ReturnBurn burn)
    {
        burn = default;
        double radius = position.Length;
        // The negated comparisons also reject NaN inputs.
        if (!(mu > 0) || !(radius > 0) || !(targetRadius > 0)) return false;

        _startRadius = radius;
        _endRadius = targetRadius;
        // Example: a target of 1,000, a start of 3,000 and an SOI of 5,000,000 give
        // max(10,000,000, 6,000) capped to 5,000,000.
        _maxRadius = Math.Min(Math.Max(MaxRadiusFactor * targetRadius, 2 * radius), soiRadius);
        _lambda = radius / targetRadius;
        _circularSpeed = Math.Sqrt(mu / radius);

        Vec2D radial = position / radius;
        var tangent = new Vec2D(-radial.Y, radial.X);
        double radialSpeed = velocity.Dot(radial) / _circularSpeed;
        double tangentialSpeed = velocity.Dot(tangent) / _circularSpeed;
        // Zero radial or tangential speed counts as negative, so a purely tangential state is
        // treated as inbound.
        _signWr = radialSpeed > 0 ? 1 : -1;
        _signWt = tangentialSpeed > 0 ? 1 : -1;
        _wr0 = Math.Abs(radialSpeed);
        _wt0 = Math.Abs(tangentialSpeed);
        // By vis-viva, x0 is the tangential speed of a conic whose apsides are the start and
        // target radii. Example: for λ = 3, x0 = √0.5 ≈ 0.707.
        _x0 = Math.Sqrt(2 / (1 + _lambda));
        _includeInsertion = includeInsertion;

        // Near the target height, the planner returns a purely tangential burn instead of a
        // transfer.
        if (suggestInsertion && includeInsertion && AtTargetHeight(bodyRadius))
        {
            // With λ close to 1, x0 is close to 1, so this is about circular speed in the current
            // direction of travel.
            Vec2D insertionVelocity = tangent * (_signWt * _x0 * _circularSpeed);
            if (!ConicTrack.TryFromState(position, insertionVelocity, mu, time, out ConicTrack insertionOrbit)) return false;
            burn = new ReturnBurn(insertionVelocity, insertionOrbit, double.PositiveInfinity, Insertion: true);
            return true;
        }

        if (!TrySolveFlyby(out double x)) return false;
        if (includeInsertion)
        {
            // The flyby squared burn, scaled by λ, decides whether refining for insertion is worth
            // doing. A negligible burn keeps the flyby x.
            if (!TryDeltaVSquared(x, out double value, out _, out _)) return false;
            double targetImpulse = value * _lambda;
            if (targetImpulse > NewtonTolerance && !TrySolveRendezvous(x, out x)) return false;
        }

        // Energy conservation with angular momentum r·x gives wr² = (λ²−1)(x²−x0²), which makes
        // the conic's speed at the target radius purely tangential, so the conic has an apsis
        // there.
        double normalisedInitialRadialSpeed = _signWr * Math.Sqrt(Math.Abs(
            (_lambda * _lambda - 1) * (x * x - _x0 * _x0)));
        Vec2D initialVelocity = (radial * normalisedInitialRadialSpeed + tangent * (_signWt * x)) * _circularSpeed;
        if (!ConicTrack.TryFromState(position, initialVelocity, mu, time, out ConicTrack initialOrbit)) return false;
        // Arrival is at the apoapsis direction when the target is higher (λ < 1) and at the
        // periapsis direction otherwise.
        double arrivalTrueAnomaly = initialOrbit.ArgumentOfPeriapsis + (_lambda < 1 ? Math.PI : 0);
        burn = new ReturnBurn(initialVelocity, initialOrbit, initialOrbit.NextPassTime(time, arrivalTrueAnomaly), false);
        return true;
    }

    /// <summary>
    /// Example: body radius 6,000, start 6,400, target 6,450. The difference of 50 is under 1% of
    /// 6,000 (60), so this returns true.
    /// </summary>
    private bool AtTargetHeight(double bodyRadius)
    {
        double difference = Math.Abs(_endRadius - _startRadius);
        return difference < InsertionShare * bodyRadius || difference < InsertionShare * (_endRadius - bodyRadius);
    }

    private bool TrySolveFlyby(out double x)
    {
        // Solves slope = 0 from TryDeltaVSquared with the square roots cleared, giving
        // (wt−x)²·|x²−x0²| = weighted·x²/x0², factored as the product minus weighted. Here wt is
        // wt0/λ².
        double x0Sq = _x0 * _x0, lambdaSq = _lambda * _lambda, wt = _wt0 / lambdaSq, newX;
        if (_lambda < 1)
        {
            double weighted = 2 * (1 - _lambda) * _wr0 * _wr0 / (lambdaSq * lambdaSq);
            double difference = Math.Sqrt(weighted), asymptote = 0;
            if (_x0 < wt)
            {
                double wtMinusX = wt - _x0, ratio = difference / _x0;
                if (ratio > 1.0e-6 * wtMinusX)
                {
                    wtMinusX *= wtMinusX; ratio *= ratio;
                    asymptote = _x0 * Math.Sqrt(1 - ratio / (wtMinusX + ratio));
                }
                else asymptote = _x0;
            }
            else if (_x0 > wt)
            {
                asymptote = wt;
                double orbitalRadialSpeed = _x0 * Math.Sqrt(x0Sq - asymptote * asymptote);
                if (difference > orbitalRadialSpeed) asymptote = 0;
                else if (difference > 1.0e-12 * orbitalRadialSpeed) asymptote *= 1 - difference / orbitalRadialSpeed;
            }

            double flybyAsymptote = difference - weighted / x0Sq;
            flybyAsymptote = wt - (flybyAsymptote > 0 ? Math.Sqrt(flybyAsymptote) : 0);
            if (flybyAsymptote < 0) flybyAsymptote = 0;
            double orbitAsymptote = x0Sq - difference;
            orbitAsymptote = orbitAsymptote > 0 ? Math.Sqrt(orbitAsymptote) : 0;
            double minX = Math.Min(flybyAsymptote, orbitAsymptote);
            // The search starts from the smaller of x0 and wt, then jumps to the larger of two
            // bounds taken from where each factor of the equation becomes small.
            x = Math.Min(_x0, wt);
            newX = Math.Max(asymptote, minX);
            // Halley's method, x − f·f′/(f′² − f·f″), capped at 32 iterations.
            for (int iteration = 0; Math.Abs(newX - x) > NewtonTolerance && iteration < 32; iteration++)
            {
                x = newX;
                double weightedDifferenceSq = (wt - x) * (wt - x) + weighted / x0Sq;
                double orbitalSpeedSq = x0Sq - x * x;
                double dDifferenceSq = -2 * (wt - x), dOrbitalSpeedSq = -2 * x;
                double value = weightedDifferenceSq * orbitalSpeedSq - weighted;
                double slope = weightedDifferenceSq * dOrbitalSpeedSq + orbitalSpeedSq * dDifferenceSq;
                double curvature = -orbitalSpeedSq + dDifferenceSq * dOrbitalSpeedSq - weightedDifferenceSq;
                newX = x - value * slope / (slope * slope - value * curvature);
            }
        }
        else
        {
            double weighted = 2 * Math.Abs(_lambda - 1) * _wr0 * _wr0 / (lambdaSq * lambdaSq);
            double difference = Math.Sqrt(weighted);
            double wtMinusX = Math.Max(_x0, wt);
            // By vis-viva, this x gives a conic with apsides at the target radius and at
            // _maxRadius, so it is the largest useful tangential speed.
            double xMaxLimit = Math.Sqrt(2 / (_lambda + _startRadius / _maxRadius));
            // When outbound, the cap is returned directly if it does not exceed x0 or wt, or if
            // the equation is not positive there.
            if (_signWr > 0)
            {
                if (!(xMaxLimit > _x0))
                {
                    x = _x0;
                    return true;
                }
                if (!(xMaxLimit > wt))
                {
                    x = xMaxLimit;
                    return true;
                }
                double weightedDifferenceSq = (xMaxLimit - wt) * (xMaxLimit - wt) - weighted / x0Sq;
                double orbitalSpeedSq = xMaxLimit * xMaxLimit - x0Sq;
                if (!(weightedDifferenceSq * orbitalSpeedSq > weighted))
                {
                    x = xMaxLimit;
                    return true;
                }
            }

            // The initial guess must exceed both x0 and wt so that the iteration stays in the
            // branch λ > 1 requires, x ≥ x0.
            x = wtMinusX;
            double newGuess = Math.Sqrt(difference + weighted / _x0) + wt;
            newX = Math.Max(newGuess, Math.Sqrt(x0Sq + difference));
            for (int iteration = 0; Math.Abs(newX - x) > NewtonTolerance && iteration < 32; iteration++)
            {
                x = newX;
                double weightedDifferenceSq = (x - wt) * (x - wt) - weighted / x0Sq;
                double orbitalSpeedSq = x * x - x0Sq;
                double dDifferenceSq = 2 * (x - wt), dOrbitalSpeedSq = 2 * x;
                double value = weightedDifferenceSq * orbitalSpeedSq - weighted;
                double slope = weightedDifferenceSq * dOrbitalSpeedSq + orbitalSpeedSq * dDifferenceSq;
                double curvature = orbitalSpeedSq + dDifferenceSq * dOrbitalSpeedSq + weightedDifferenceSq;
                newX = x - value * slope / (slope * slope - value * curvature);
            }
        }

        // Returns false when Halley's method has not settled within the cap, or when the result is
        // not finite.
        if (!(Math.Abs(newX - x) < NewtonTolerance)) return false;
        x = newX;
        return double.IsFinite(x);
    }

    /// <summary>
    /// Value is the squared normalised burn between the current speeds, taken as magnitudes, and
    /// the apsis-targeting speeds for x. Slope and curvature are its first and second derivatives
    /// in x.
    /// </summary>
    private bool TryDeltaVSquared(double x, out double value, out double slope, out double curvature)
    {
        value = slope = curvature = 0;
        // x must stay on the branch where the radial formula is real: x ≥ x0 for λ > 1, and 0 ≤ x
        // ≤ x0 for λ < 1.
        if ((_lambda > 1 && x < _x0) || (_lambda < 1 && (x < 0 || x > _x0))) return false;
        double lambdaSq = _lambda * _lambda, xSq = x * x, x0Sq = _x0 * _x0;
        double radialDelta = Math.Sqrt(Math.Abs((lambdaSq - 1) * (xSq - x0Sq))) - _wr0;
        double tangentialDelta = x - _wt0;
        value = radialDelta * radialDelta + tangentialDelta * tangentialDelta;
        // The radial term has a square-root singularity at x0, so its derivatives are reported as
        // infinite there.
        if (Math.Abs(x - _x0) < 1.0e-8)
        {
            slope = _lambda < 1 ? double.PositiveInfinity : double.NegativeInfinity;
            curvature = double.PositiveInfinity;
            return true;
        }
        double d1 = Math.Sqrt(Math.Abs((lambdaSq - 1) / (xSq - x0Sq))) * _wr0;
        slope = d1 * x;
        if (_lambda > 1) slope = -slope;
        slope = 2 * (slope + lambdaSq * x - _wt0);
        double d2 = d1 * x0Sq / Math.Abs(x0Sq - xSq);
        curvature = 2 * (lambdaSq + d2);
        return true;
    }

    /// <summary>
    /// Adds ±2λ√value to the slope when insertion is included, with a negative sign for λ &lt; 1.
    /// It allows an extra 1e-8 beyond x0 that TryDeltaVSquared lacks.
    /// </summary>
    private bool TryEta(double x, out double eta, out double etaSlope)
    {
        eta = etaSlope = 0;
        if ((_lambda > 1 && x < _x0 - 1.0e-8) || (_lambda < 1 && (x < 0 || x > _x0 + 1.0e-8))) return false;
        if (!TryDeltaVSquared(x, out double value, out double slope, out double curvature)) return false;
        eta = slope;
        etaSlope = curvature;
        if (_includeInsertion)
        {
            double magnitude = Math.Sqrt(value);
            double sign = _lambda < 1 ? -1 : 1;
            eta += sign * 2 * _lambda * magnitude;
            etaSlope += sign * _lambda * slope / magnitude;
        }
        return true;
    }

    /// <summary>
    /// Finds where eta is zero. Near x0 a closed form is used, because the slope there behaves like
    /// 1/√|x−x0|. Otherwise the method brackets from the flyby x, then applies Newton's method.
    /// </summary>
    private bool TrySolveRendezvous(double flyby, out double x)
    {
        x = 0;
        double eta, etaSlope, low, high, fraction;
        if (_lambda > 1)
        {
            // If eta is already positive just past x0, the root lies within the singular zone.
            // Inverting the 1/√ behaviour places it at x0 + difference².
            if (!TryEta(_x0 + LargeEpsilonX, out eta, out etaSlope)) return false;
            if (eta > 0)
            {
                double factor = Math.Sqrt(2 * (_lambda * _lambda - 1) * _x0) * _wr0;
                double difference = factor / (eta + factor / Math.Sqrt(LargeEpsilonX));
                x = _x0 + difference * difference;
                return true;
            }

            // Same cap as in TrySolveFlyby. For an outbound state, the cap itself is the answer
            // when it lies at x0 or eta is still negative there.
            high = Math.Sqrt(2 / (_lambda + _startRadius / _maxRadius));
            if (_signWr > 0)
            {
                if (high < _x0 + NewtonTolerance)
                {
                    x = _x0;
                    return true;
                }
                if (!TryEta(high, out eta, out etaSlope)) return false;
                if (eta < 0)
                {
                    x = high;
                    return true;
                }
            }

            // Moves low toward x0 by a quarter of its remaining distance each pass until eta
            // changes sign, stopping at x0 ± LargeEpsilonX.
            low = flyby;
            do
            {
                double difference = (low - _x0) / 4;
                if (difference < LargeEpsilonX) { low = _x0 + LargeEpsilonX; break; }
                low = _x0 + difference;
                if (!TryEta(low, out eta, out etaSlope)) return false;
            } while (eta > 0);
        }
        else
        {
            if (!TryEta(_x0 - LargeEpsilonX, out eta, out etaSlope)) return false;
            if (eta < 0)
            {
                double factor = Math.Sqrt(2 * (1 - _lambda * _lambda) * _x0) * _wr0;
                double difference = factor / (-eta + factor / Math.Sqrt(LargeEpsilonX));
                x = _x0 - difference * difference;
                return true;
            }

            low = flyby;
            do
            {
                double difference = (_x0 - low) / 4;
                if (difference < LargeEpsilonX) { low = _x0 - LargeEpsilonX; break; }
                low = _x0 - difference;
                if (!TryEta(low, out eta, out etaSlope)) return false;
            } while (eta < 0);
        }

        // Newton's method on eta with etaSlope, at most 20 steps, stopping once the relative step
        // is within NewtonTolerance.
        high = low; fraction = double.PositiveInfinity;
        for (int iteration = 0; fraction > NewtonTolerance && iteration < 20; iteration++)
        {
            x = high;
            if (!TryEta(x, out eta, out etaSlope)) return false;
            high = x - eta / etaSlope;
            // A step that leaves the valid branch, or lands within tolerance of x0, fails rather
            // than being clamped.
            if (_lambda < 1 ? high < 0 || high > _x0 - NewtonTolerance : high < _x0 + NewtonTolerance) return false;
            fraction = Math.Abs(high - x) / Math.Max(high, NewtonTolerance);
        }
        if (fraction > NewtonTolerance) return false;
        x = high;
        return true;
    }
}
