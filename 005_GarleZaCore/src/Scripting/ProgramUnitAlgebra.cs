/*
 * Derives the unit of a product or quotient of two program units, returning null for any pair it
 * does not list. Multiply accepts each listed pair in either order, while Divide's table is
 * order-sensitive.
 */
namespace GarleZa.Core.Scripting;

public static class ProgramUnitAlgebra
{
    public static ProgramUnit? Multiply(ProgramUnit a, ProgramUnit b)
    {
        // A plain number or a fraction scales the other operand and keeps its unit.
        if (a == ProgramUnit.Scalar) return b;
        if (b == ProgramUnit.Scalar) return a;
        if (a == ProgramUnit.Fraction) return b;
        if (b == ProgramUnit.Fraction) return a;
        // Example: Seconds × MetresPerSecond and MetresPerSecond × Seconds both give Metres
        // through Pair.
        if (Pair(a, b, ProgramUnit.MetresPerSecond, ProgramUnit.Seconds)) return ProgramUnit.Metres;
        if (Pair(a, b, ProgramUnit.MetresPerSecondSquared, ProgramUnit.Seconds)) return ProgramUnit.MetresPerSecond;
        if (Pair(a, b, ProgramUnit.RadiansPerSecond, ProgramUnit.Seconds)) return ProgramUnit.Radians;
        if (Pair(a, b, ProgramUnit.Kilograms, ProgramUnit.MetresPerSecondSquared)) return ProgramUnit.Newtons;
        return null;
    }

    public static ProgramUnit? Divide(ProgramUnit numerator, ProgramUnit denominator)
    {
        // Dividing by a plain number or a fraction keeps the numerator's unit; like units cancel.
        if (denominator == ProgramUnit.Scalar) return numerator;
        // This test runs before the fraction test, so Fraction / Fraction gives Scalar, while
        // Fraction × Fraction stays Fraction.
        if (numerator == denominator) return ProgramUnit.Scalar;
        if (denominator == ProgramUnit.Fraction) return numerator;
        // Only these orderings resolve: Metres / Seconds gives MetresPerSecond, but Seconds /
        // Metres, or a plain number over any unit, gives null.
        return (numerator, denominator) switch
        {
            (ProgramUnit.Metres, ProgramUnit.Seconds) => ProgramUnit.MetresPerSecond,
            (ProgramUnit.Metres, ProgramUnit.MetresPerSecond) => ProgramUnit.Seconds,
            (ProgramUnit.MetresPerSecond, ProgramUnit.Seconds) => ProgramUnit.MetresPerSecondSquared,
            (ProgramUnit.MetresPerSecond, ProgramUnit.MetresPerSecondSquared) => ProgramUnit.Seconds,
            (ProgramUnit.Radians, ProgramUnit.Seconds) => ProgramUnit.RadiansPerSecond,
            (ProgramUnit.Radians, ProgramUnit.RadiansPerSecond) => ProgramUnit.Seconds,
            (ProgramUnit.Newtons, ProgramUnit.Kilograms) => ProgramUnit.MetresPerSecondSquared,
            (ProgramUnit.Newtons, ProgramUnit.MetresPerSecondSquared) => ProgramUnit.Kilograms,
            _ => null,
        };
    }

    private static bool Pair(ProgramUnit a, ProgramUnit b, ProgramUnit x, ProgramUnit y)
        => a == x && b == y || a == y && b == x;
}
