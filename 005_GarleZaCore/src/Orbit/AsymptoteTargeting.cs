using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Velocities that put a ship on straight lines arriving in a chosen direction.
///
/// Far from a body the honest description is the one the player steers by: a departure asymptote,
/// the velocity the ship relaxes onto as gravity fades. This solves for the velocities at a given
/// position whose hyperbola has that asymptote.
/// </summary>
public static class AsymptoteTargeting
{
    /// <summary>
    /// Relative angular momentum below which the hyperbola is degenerate and a radial velocity is
    /// used instead.
    /// </summary>
    private const double DegenerateAngularMomentum = 1e-9;

    /// <summary>
    /// Both hyperbolas passing through a position with a prescribed departure asymptote. Either
    /// velocity meets the target; which one eases the periapsis is the caller's choice.
    /// </summary>
    public static bool TrySolve(
        Vec2D position,
        Vec2D asymptoticVelocity,
        double mu,
        out Vec2D first,
        out Vec2D second)
    {
        first = second = Vec2D.Zero;

        double r = position.Length;
        double vInf = asymptoticVelocity.Length;
        // Written as !(mu > 0.0) so that a NaN mu is rejected too.
        if (r <= 0.0 || vInf <= 0.0 || !(mu > 0.0) || !double.IsFinite(r) || !double.IsFinite(vInf))
            return false;

        Vec2D s = asymptoticVelocity / vInf;
        // Cross product of position with the unit direction. It is the signed distance from the
        // centre to the line through the position along s.
        double h = position.X * s.Y - position.Y * s.X;
        // Never negative, since r·s cannot exceed r. The Max below only absorbs rounding.
        double periapsisDistance = r - position.Dot(s);
        double discriminant = System.Math.Sqrt(System.Math.Max(
            vInf * vInf * h * h + 4.0 * mu * periapsisDistance, 0.0));

        // The roots multiply to −mu·(r − r·s), so they are never both positive or both negative:
        // one hyperbola per sense of rotation. For example, mu = 1, vInf = 1, h = 0 and r − r·s =
        // 1 give roots 1 and −1.
        double hPlus = 0.5 * (vInf * h + discriminant);
        double hMinus = 0.5 * (vInf * h - discriminant);

        Vec2D eVector = position / r - s;
        Vec2D tangent = new(eVector.Y, -eVector.X);

        // A degenerate root falls back to a purely radial velocity at the matching energy.
        Vec2D Perpendicular() => System.Math.Sqrt(vInf * vInf + 2.0 * mu / r) * (position / r);

        // The threshold scales with r·vInf so it stays relative. Below it, mu / h would blow up.
        first = System.Math.Abs(hPlus) > DegenerateAngularMomentum * r * vInf
            ? s * vInf - tangent * (mu / hPlus)
            : Perpendicular();
        second = System.Math.Abs(hMinus) > DegenerateAngularMomentum * r * vInf
            ? s * vInf - tangent * (mu / hMinus)
            : Perpendicular();
        // Both outputs are assigned even when this returns false.
        return double.IsFinite(first.X) && double.IsFinite(first.Y)
            && double.IsFinite(second.X) && double.IsFinite(second.Y);
    }

    /// <summary>
    /// The root that arrives with the prescribed asymptote while its periapsis clears the body,
    /// nearer the player's course when both will do.
    /// </summary>
    public static bool TryClosest(
        Vec2D position,
        Vec2D asymptoticVelocity,
        double mu,
        Vec2D reference,
        double minimumPeriapsis,
        out Vec2D velocity)
    {
        velocity = Vec2D.Zero;
        if (!TrySolve(position, asymptoticVelocity, mu, out Vec2D first, out Vec2D second))
            return false;

        bool firstClears = ClearsPeriapsis(position, first, mu, minimumPeriapsis);
        bool secondClears = ClearsPeriapsis(position, second, mu, minimumPeriapsis);
        if (!firstClears && !secondClears)
            return false;

        // If only one root clears, it is taken whatever the reference. On equal distance the first
        // wins.
        velocity = firstClears && (!secondClears
            || (first - reference).LengthSquared <= (second - reference).LengthSquared)
            ? first
            : second;
        return true;
    }

    /// <summary>
    /// Whether a state's hyperbola keeps its periapsis at least <paramref name="minimumPeriapsis"/>
    /// from the field centre. Only inbound motion can turn that way.
    /// </summary>
    public static bool ClearsPeriapsis(Vec2D position, Vec2D velocity, double mu, double minimumPeriapsis)
    {
        // Outward or tangential motion (r·v ≥ 0) passes whatever the minimum.
        if (position.Dot(velocity) >= 0.0)
            return true;

        double r = position.Length;
        double h = position.X * velocity.Y - position.Y * velocity.X;
        double specificEnergy = 0.5 * velocity.LengthSquared - mu / r;
        double eccentricity = System.Math.Sqrt(System.Math.Max(
            1.0 + 2.0 * specificEnergy * h * h / (mu * mu), 0.0));
        // Periapsis radius is p / (1 + e) with p = h²/mu. The Max above keeps rounding from making
        // e NaN.
        return h * h / (mu * (1.0 + eccentricity)) >= minimumPeriapsis;
    }
}
