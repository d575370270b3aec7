namespace GarleZa.Core.Maths;

/// <summary>Angle utilities that preserve periodicity without introducing jump discontinuities.</summary>
public static class Angles
{
    public const double TwoPi = Math.PI * 2.0;

    /// <summary>
    /// Wraps an angle to <c>(-PI, PI]</c>.
    /// </summary>
    public static double WrapPi(double x)
    {
        // C# % keeps the dividend's sign, so v lies in (-2π, 2π) before folding, e.g. 3π/2 becomes
        // -π/2 and -π becomes π.
        double v = x % TwoPi;
        if (v > Math.PI) v -= TwoPi;
        if (v <= -Math.PI) v += TwoPi;
        return v;
    }
}
