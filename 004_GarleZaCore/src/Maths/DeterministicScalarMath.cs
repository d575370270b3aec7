namespace GarleZa.Core.Maths;

/// <summary>
/// Double-precision scalar maths backed by the platform-independent routines.
/// </summary>
public readonly struct DeterministicScalarMath : IScalarMath
{
    /// <summary>
    /// Forwards to DeterministicMath rather than Math, keeping results the same on every platform.
    /// </summary>
    public double Sin(double x) => DeterministicMath.Sin(x);
    public double Cos(double x) => DeterministicMath.Cos(x);
    public double Pow(double x, double y) => DeterministicMath.Pow(x, y);
}
