namespace GarleZa.Core.Sim;

/// <summary>
/// A wing's lift curve: linear in the angle of attack up to the stall, then falling away to no
/// lift broadside to the flow (90°), so the slope past the stall is negative.
/// </summary>
public static class WingAeroCurve
{
    public readonly record struct Coefficient(double Cl);

    /// <param name="alpha">Angle of attack, folded into [−π/2, π/2] (rad).</param>
    /// <param name="liftSlopePerRad">dCl/dα below the stall.</param>
    /// <param name="stallAngleRad">Angle of the lift peak (rad), above zero and below π/2.</param>
    public static Coefficient Coefficients(double alpha, double liftSlopePerRad, double stallAngleRad)
    {
        double stall = Math.Clamp(stallAngleRad, 1e-6, Math.PI / 2 - 1e-6);
        double magnitude = Math.Abs(alpha);
        if (magnitude <= stall) return new Coefficient(liftSlopePerRad * alpha);
        double peak = liftSlopePerRad * stall;
        double fall = Math.Max(0.0, (Math.PI / 2 - magnitude) / (Math.PI / 2 - stall));
        return new Coefficient(Math.CopySign(peak * fall, alpha));
    }
}
