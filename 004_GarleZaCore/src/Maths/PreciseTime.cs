namespace GarleZa.Core.Maths;

/// <summary>Accumulates many small elapsed-time deltas with about twice binary64's significand.</summary>
public readonly record struct PreciseTime(double Hi, double Lo)
{
    /// <summary>No elapsed time.</summary>
    public static readonly PreciseTime Zero = new(0.0, 0.0);

    /// <summary>The low-order part of tau beyond its nearest double.</summary>
    private const double TauLo = 2.4492935982947064E-16;

    /// <summary>Creates an accumulator whose ordinary value is <paramref name="seconds"/>.</summary>
    public static PreciseTime From(double seconds) => new(seconds, 0.0);

    /// <summary>The represented elapsed time; only that explicit boundary loses the extra precision.</summary>
    public double Seconds => Hi + Lo;

    /// <summary>Adds a finite or non-finite ordinary delta without further rounding the delta.</summary>
    public PreciseTime Add(double seconds)
    {
        // TwoSum yields the exact rounding error whatever the operands' relative sizes, so deltas
        // far below Hi's ulp survive in Lo.
        var (sum, error) = TwoSum(Hi, seconds);
        return Normalize(sum, error + Lo);
    }

    /// <summary>Adds another precise time.</summary>
    public PreciseTime Add(PreciseTime other)
    {
        var (sum, error) = TwoSum(Hi, other.Hi);
        return Normalize(sum, error + Lo + other.Lo);
    }

    /// <summary>Subtracts one precise time from another.</summary>
    public PreciseTime Subtract(PreciseTime other) => Add(new PreciseTime(-other.Hi, -other.Lo));

    /// <summary>Whether no elapsed time has been accumulated.</summary>
    public bool IsZero => Hi == 0.0 && Lo == 0.0;

    /// <summary>Reduces the elapsed time into <c>[0, period)</c> without forming their full sum; a non-positive or non-finite period gives 0.</summary>
    public double Modulo(double period)
    {
        if (period <= 0.0 || !double.IsFinite(period))
        {
            return 0.0;
        }

        // Reducing each part separately avoids forming Hi + Lo, which would drop Lo. IEEERemainder
        // returns values in [-period/2, period/2]; for example 5 with period 3 gives -1, which the
        // shift turns into 2.
        var residual = System.Math.IEEERemainder(Hi, period) + System.Math.IEEERemainder(Lo, period);
        residual = System.Math.IEEERemainder(residual, period);
        return residual < 0.0 ? residual + period : residual;
    }

    /// <summary>The tau-wrapped angular phase <c>rate × elapsed</c> in <c>[0, tau)</c>.</summary>
    public double PhaseAt(double rate)
    {
        if (rate == 0.0 || !double.IsFinite(rate))
        {
            return 0.0;
        }

        var product = rate * Hi;
        // The FMA recovers the exact rounding error of rate × Hi.
        var rateLoError = System.Math.FusedMultiplyAdd(rate, Hi, -product);
        var wrapped = System.Math.Round(product / System.Math.Tau);
        var residual = System.Math.FusedMultiplyAdd(-wrapped, System.Math.Tau, product);
        // TauLo compensates for the turns removed using the rounded Tau; the Lo terms are added
        // only after the large part has cancelled.
        residual = (residual - (wrapped * TauLo)) + (rateLoError + (rate * Lo));
        residual = System.Math.IEEERemainder(residual, System.Math.Tau);
        return residual < 0.0 ? residual + System.Math.Tau : residual;
    }

    /// <summary>Returns this minus <paramref name="other"/> without rounding either accumulator to ordinary seconds first. The result needs only ordinary precision (a small difference).</summary>
    public double Minus(PreciseTime other) => (Hi - other.Hi) + (Lo - other.Lo);

    private static PreciseTime Normalize(double hi, double lo)
    {
        // Renormalises so Hi carries the rounded sum and Lo only the leftover error.
        var (sum, error) = TwoSum(hi, lo);
        return new PreciseTime(sum, error);
    }

    private static (double Sum, double Error) TwoSum(double a, double b)
    {
        var sum = a + b;
        var virtualB = sum - a;
        var virtualA = sum - virtualB;
        return (sum, (a - virtualA) + (b - virtualB));
    }
}
