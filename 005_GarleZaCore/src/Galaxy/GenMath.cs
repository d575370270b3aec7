/*
 * Scalar helpers for the generators: linear and geometric interpolation, a clamped smoothstep
 * easing, mapping a 64-bit value to a double in [0, 1), and a one-step SplitMix64 mixing hash; the
 * methods share no state.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>Arithmetic shared by the generators.</summary>
static class GenMath
{
    public static double Lerp(double a, double b, double t) => a + ((b - a) * t);

    /// <summary>
    /// Interpolates geometrically as a·(b/a)^t; for example a = 1, b = 100, t = 0.5 gives 10.
    /// </summary>
    public static double LogLerp(double a, double b, double t) => a * DeterministicMath.Pow(b / a, t);

    public static double SmoothStep(double edge0, double edge1, double value)
    {
        var t = Math.Clamp((value - edge0) / (edge1 - edge0), 0, 1);
        // 3t² − 2t³ has zero slope at both ends; t = 0.5 gives 0.5.
        return t * t * (3 - (2 * t));
    }

    /// <summary>
    /// Keeps the top 53 bits and scales by 2^-53, so the result lies in [0, 1) and is exactly
    /// representable.
    /// </summary>
    public static double Unit(ulong value) => (value >> 11) * (1.0 / (1UL << 53));

    /// <summary>SplitMix64, one step: a stateless hash rather than a stream.</summary>
    public static ulong SplitMix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
}
