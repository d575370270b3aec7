/*
 * Holds conic elements fitted to a state and derives shape values from them; ToElements copies
 * every field unchanged into KeplerianElements.
 */
namespace GarleZa.Core.Orbit;

/// <summary>
/// An orbit fitted to a state vector.
/// </summary>
internal readonly record struct OrbitFit(
    double Mu,
    double SemiMajorAxis,
    double Eccentricity,
    double ArgumentOfPeriapsis,
    double TrueAnomalyAtEpoch,
    bool Prograde,
    double SemiLatusRectum,
    OrbitState? EpochState)
{
    public bool IsElliptic => Eccentricity < 1.0 && SemiMajorAxis > 0.0;

    public bool IsHyperbolic => Eccentricity > 1.0;

    /// <summary>
    /// Uses p/(1+e), so it also covers hyperbolic fits; Abs keeps the radius non-negative.
    /// </summary>
    public double PeriapsisRadius => Math.Abs(SemiLatusRectum / (1.0 + Eccentricity));

    public double ApoapsisRadius => IsElliptic ? SemiMajorAxis * (1.0 + Eccentricity) : double.PositiveInfinity;

    /// <summary>
    /// Non-elliptic fits report an infinite period and apoapsis.
    /// </summary>
    public double Period => IsElliptic
        ? 2.0 * Math.PI * Math.Sqrt(Math.Pow(SemiMajorAxis, 3.0) / Mu)
        : double.PositiveInfinity;

    public KeplerianElements ToElements() => new(
        Mu,
        SemiMajorAxis,
        Eccentricity,
        ArgumentOfPeriapsis,
        TrueAnomalyAtEpoch,
        Prograde,
        SemiLatusRectum,
        EpochState);
}
