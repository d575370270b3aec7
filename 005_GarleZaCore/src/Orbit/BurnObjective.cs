using GarleZa.Core.Maths;
using System;

namespace GarleZa.Core.Orbit;

/// <summary>
/// A burn goal evaluated from the craft's state at the burn point as the Δv still needed to reach it.
/// </summary>
public readonly struct BurnObjective
{
    public readonly BurnObjectiveKind Kind;

    /// <summary>The goal apsis radius for <see cref="BurnObjectiveKind.ApsisRadius"/>; v∞ for the hyperbolic kind.</summary>
    public readonly double Parameter;

    private BurnObjective(BurnObjectiveKind kind, double parameter)
    {
        Kind = kind;
        Parameter = parameter;
    }

    /// <summary>
    /// A default instance, which the factories return on invalid input, has Kind None.
    /// </summary>
    public bool HasValue => Kind != BurnObjectiveKind.None;

    /// <summary>Goal reached when a tangential burn puts the orbit's opposite apsis at this radius.</summary>
    public static BurnObjective ApsisRadius(double radiusMetres) =>
        double.IsFinite(radiusMetres) && radiusMetres > 0.0
            ? new BurnObjective(BurnObjectiveKind.ApsisRadius, radiusMetres)
            : default;

    /// <summary>Hyperbolic excess speed the vessel must hold leaving the position it burns from.</summary>
    public static BurnObjective HyperbolicExcess(double excessSpeed) =>
        double.IsFinite(excessSpeed) && excessSpeed >= 0.0
            ? new BurnObjective(BurnObjectiveKind.HyperbolicExcess, excessSpeed)
            : default;

    /// <summary>
    /// Remaining Δv the goal needs from position <paramref name="position"/> and velocity <paramref name="velocity"/>
    /// about a body of <paramref name="mu"/>: the speed the goal demands there minus the speed the craft holds, or
    /// null where it cannot be priced.
    /// </summary>
    public double? RemainingDeltaV(Vec2D position, Vec2D velocity, double mu)
    {
        var r = position.Length;
        if (!(r > 0.0) || !(mu > 0.0))
        {
            return null;
        }

        var current = velocity.Length;

        double demanded;
        switch (Kind)
        {
            case BurnObjectiveKind.ApsisRadius:
                if (!(current > 0.0))
                {
                    return null;
                }

                // Perpendicular distance from the body to the velocity line.
                var arm = Math.Abs(position.Cross(velocity)) / current;
                if (!TryTangentBurnSpeedSquared(r, arm, Parameter, mu, out var demandedSq))
                {
                    return null;
                }

                demanded = Math.Sqrt(demandedSq);
                break;
            case BurnObjectiveKind.HyperbolicExcess:
                // Energy conservation gives v² = v∞² + 2μ/r, so v∞ = 0 gives escape speed.
                demanded = Math.Sqrt(Parameter * Parameter + 2.0 * mu / r);
                break;
            default:
                return null;
        }

        // Negative when the craft already exceeds the demanded speed.
        var remaining = demanded - current;
        return double.IsFinite(remaining) ? remaining : null;
    }

    /// <summary>
    /// Speed squared a tangential burn at radius <paramref name="r"/>, whose velocity line passes the primary at
    /// distance <paramref name="arm"/>, must leave so the orbit's opposite apsis lies at <paramref name="r2"/>.
    /// False for a degenerate pair and where the result is not finite and positive.
    /// </summary>
    internal static bool TryTangentBurnSpeedSquared(double r, double arm, double r2, double mu, out double vSq)
    {
        vSq = 0.0;
        // From angular momentum (v·arm = v₂·r2) and energy conserved between the two points. With
        // μ = 1, r = arm = 1 and r2 = 2 it gives 4/3, the Hohmann departure speed squared.
        var denominator = r * (r2 * r2 - arm * arm);
        // Zero when the velocity line passes the body at exactly r2.
        if (denominator == 0.0)
        {
            return false;
        }

        vSq = 2.0 * mu * r2 * (r2 - r) / denominator;
        // Positive only when r2 − r and r2² − arm² share a sign.
        return vSq > 0.0 && double.IsFinite(vSq);
    }
}

public enum BurnObjectiveKind : byte
{
    None = 0,

    /// <summary>The conic's opposite apsis lands on <see cref="BurnObjective.Parameter"/> metres.</summary>
    ApsisRadius = 1,

    /// <summary>The hyperbolic leg carries <see cref="BurnObjective.Parameter"/> m/s of excess speed.</summary>
    HyperbolicExcess = 2,
}
