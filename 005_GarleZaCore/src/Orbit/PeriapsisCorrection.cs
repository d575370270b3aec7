using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Burns that move a known state onto an orbit with a requested periapsis around the same
/// attracting mass.
/// </summary>
public static class PeriapsisCorrection
{
    private const int MinimumDeltaVSamples = 32;
    private const int MinimumDeltaVRefineIterations = 60;

    /// <summary>
    /// Returns the along-track burn that keeps the radial speed and gives the requested periapsis, or
    /// <see langword="null"/> when the state is not outside that periapsis or the required
    /// tangential speed has no real solution. A zero periapsis request is invalid.
    /// </summary>
    public static Vec2D? TangentialDeltaV(
        Vec2D position,
        Vec2D velocity,
        double mu,
        double periapsis)
    {
        double radius = position.Length;
        // Requires radius > periapsis > 0. The formula below divides by r² − rp², so a radius on
        // or inside the requested periapsis has no answer.
        if (!(mu > 0.0) || !(periapsis > 0.0) || !(radius > periapsis))
            return null;

        var radial = position / radius;
        // This is the radial unit vector turned a quarter turn counter-clockwise, so positive
        // along-track speed means counter-clockwise travel.
        var progradeDirection = new Vec2D(-radial.Y, radial.X);
        double radialSpeed = velocity.Dot(radial);
        double initialSpeedAlong = velocity.Dot(progradeDirection);
        // Squared tangential speed from equal energy and angular momentum r·vt here and at
        // periapsis: vt² = rp²(vr² + 2μ(1/rp − 1/r)) / (r² − rp²).
        double twiceEnergy = periapsis * periapsis
                             * (radialSpeed * radialSpeed + 2.0 * mu * (1.0 / periapsis - 1.0 / radius))
                             / ((radius - periapsis) * (radius + periapsis));
        if (twiceEnergy < 0.0 || !double.IsFinite(twiceEnergy))
            return null;

        // Keep the current direction of travel; with no along-track speed, choose the prograde root.
        double targetSpeedAlong = Math.CopySign(
            Math.Sqrt(twiceEnergy),
            initialSpeedAlong == 0.0 ? 1.0 : initialSpeedAlong);
        return progradeDirection * (targetSpeedAlong - initialSpeedAlong);
    }

    /// <summary>
    /// The smallest instantaneous velocity change whose resulting pure-Kepler orbit has at least the
    /// requested periapsis, or <see langword="null"/> when the state is not outside that periapsis or
    /// the result is not finite. Returns zero when the periapsis is already high enough. The radial
    /// speed is searched between zero and its current value; for each candidate the tangential speed
    /// sits on the periapsis boundary.
    /// </summary>
    public static Vec2D? MinimumDeltaV(
        Vec2D position,
        Vec2D velocity,
        double mu,
        double periapsis)
    {
        double radius = position.Length;
        if (!(mu > 0.0) || !(periapsis > 0.0) || !(radius > periapsis))
            return null;

        Vec2D radial = position / radius;
        var progradeDirection = new Vec2D(-radial.Y, radial.X);
        double radialSpeed = velocity.Dot(radial);
        double speedAlong = velocity.Dot(progradeDirection);
        // Zero along-track speed counts as prograde. The search works on the magnitude, and the
        // sign goes back on at the end.
        double normal = speedAlong < 0.0 ? -1.0 : 1.0;
        double speedAlongMagnitude = normal * speedAlong;
        double periapsisRatio = radius / periapsis;
        double radialSpeedSquaredCoefficient = periapsisRatio * periapsisRatio - 1.0;
        double twiceEnergy = 2.0 * mu * (1.0 / periapsis - 1.0 / radius);
        if (!(radialSpeedSquaredCoefficient > 0.0) || !(twiceEnergy > 0.0)
            || !double.IsFinite(radialSpeedSquaredCoefficient) || !double.IsFinite(twiceEnergy))
            return null;

        // At or above the boundary tangential speed, the periapsis is already at least the
        // requested one.
        if (speedAlongMagnitude >= Boundary(radialSpeed, radialSpeedSquaredCoefficient, twiceEnergy))
            return Vec2D.Zero;

        var objective = new BoundaryDistance(
            radialSpeed,
            speedAlongMagnitude,
            radialSpeedSquaredCoefficient,
            twiceEnergy);

        // Coarse samples over the radial speeds between zero and the current one, then golden-section
        // refinement within one sample spacing of the best sample.
        double lowerRadial = Math.Min(0.0, radialSpeed);
        // Boundary grows with |radial speed|. Radial speeds past zero or past the current one
        // therefore cost more in both parts.
        double upperRadial = Math.Max(0.0, radialSpeed);
        double best = radialSpeed;
        double bestCost = objective.Evaluate(best);

        // Samples begin at lowerRadial and stop one spacing short of upperRadial. The best sample
        // starts at the current radial speed.
        for (int sample = 0; sample < MinimumDeltaVSamples; sample++)
        {
            double candidate = lowerRadial
                - (lowerRadial - upperRadial) * sample / MinimumDeltaVSamples;
            double currentCost = objective.Evaluate(candidate);
            if (currentCost < bestCost)
            {
                bestCost = currentCost;
                best = candidate;
            }
        }

        // This is one sample spacing. A radial speed of 64 gives a spacing of 2, so the window is
        // ±2, clamped to the range.
        double searchHalf = (upperRadial - lowerRadial) / MinimumDeltaVSamples;
        var (refinedX, refinedF) = GoldenSection.Minimize(
            objective,
            Math.Max(lowerRadial, best - searchHalf),
            Math.Min(upperRadial, best + searchHalf),
            MinimumDeltaVRefineIterations,
            0.0);
        // The coarse sample is kept when refinement does not beat it.
        if (refinedF < bestCost)
            best = refinedX;

        double delta = Boundary(best, radialSpeedSquaredCoefficient, twiceEnergy);
        Vec2D displacement = progradeDirection * (normal * (delta - speedAlongMagnitude))
                             + radial * (best - radialSpeed);
        return double.IsFinite(displacement.X) && double.IsFinite(displacement.Y)
            ? displacement
            : null;
    }

    // Tangential speed that puts the periapsis exactly on the requested radius for a radial speed.
    private static double Boundary(double radialSpeed, double a, double b)
        => Math.Sqrt((b + radialSpeed * radialSpeed) / a);

    private readonly struct BoundaryDistance(
        double radialSpeed,
        double speedAlong,
        double a,
        double b)
        : IScalarCost
    {
        /// <summary>
        /// Squared Δv from the current (radial, tangential) speeds to the boundary point at this
        /// radial speed.
        /// </summary>
        public double Evaluate(double radial)
        {
            double delta = Boundary(radial, a, b) - speedAlong;
            double deltaRadial = radial - radialSpeed;
            return delta * delta + deltaRadial * deltaRadial;
        }
    }
}
