namespace GarleZa.Core.Maths;

/// <summary>An accumulated 2-D position with far more precision than a plain <see cref="Vec2D"/>; add the real move delta, and keep the object's own geometry relative to its centre exactly.</summary>
public readonly record struct PreciseVec2(Vec2D Hi, Vec2D Lo)
{
    /// <summary>A position at the origin with no precision offset.</summary>
    public static readonly PreciseVec2 Zero = new(Vec2D.Zero, Vec2D.Zero);

    /// <summary>Creates an accumulator whose ordinary value is <paramref name="value"/>.</summary>
    public static PreciseVec2 From(Vec2D value) => new(value, Vec2D.Zero);

    /// <summary>Recomposes a pair of <c>EmitRounded</c> values; either coordinate whose remainder exceeded its own grain keeps the rounding that produced the pair instead.</summary>
    public static PreciseVec2 FromRounded(Vec2D rounded, Vec2D remainder) =>
        From(rounded) + new Vec2D(WithinGrain(rounded.X, remainder.X), WithinGrain(rounded.Y, remainder.Y));

    /// <summary>Zeroes a remainder outside the rounding grain of its coordinate.</summary>
    private static double WithinGrain(double coordinate, double remainder)
    {
        // The grain is the gap to the next larger double; for 1.0 it is 2^-52, so a remainder of
        // 1e-17 is kept and 1e-15 dropped. An infinite or NaN coordinate gives a non-finite grain
        // and a zero remainder.
        var magnitude = System.Math.Abs(coordinate);
        var grain = System.Math.BitIncrement(magnitude) - magnitude;
        return double.IsFinite(grain) && System.Math.Abs(remainder) <= grain ? remainder : 0.0;
    }

    /// <summary>The represented position; only that explicit boundary loses the extra precision.</summary>
    public Vec2D Value => Hi + Lo;

    /// <summary>Adds a real delta without rounding the delta or the existing position to ordinary doubles first.</summary>
    public PreciseVec2 Add(Vec2D delta)
    {
        // Each axis is summed independently with the same exact-error scheme as PreciseTime.
        var (x, xError) = TwoSum(Hi.X, delta.X);
        var (y, yError) = TwoSum(Hi.Y, delta.Y);
        return Normalize(x, xError + Lo.X, y, yError + Lo.Y);
    }

    /// <summary>Adds another precise offset to this accumulated position.</summary>
    public PreciseVec2 Add(PreciseVec2 other)
    {
        var (x, xError) = TwoSum(Hi.X, other.Hi.X);
        var (y, yError) = TwoSum(Hi.Y, other.Hi.Y);
        return Normalize(x, xError + Lo.X + other.Lo.X, y, yError + Lo.Y + other.Lo.Y);
    }

    /// <summary>The real offset from <paramref name="other"/> to this position, computed without rounding either full position to plain doubles first. Like <see cref="PreciseTime.Minus"/>, the result needs only ordinary precision.</summary>
    public Vec2D Minus(PreciseVec2 other) => (Hi - other.Hi) + (Lo - other.Lo);

    /// <summary>Adds a delta to a precise position.</summary>
    public static PreciseVec2 operator +(PreciseVec2 point, Vec2D delta) => point.Add(delta);

    /// <summary>Subtracts a delta from a precise position.</summary>
    public static PreciseVec2 operator -(PreciseVec2 point, Vec2D delta) => point.Add(-delta);

    /// <summary>The real offset between two precise positions, without rounding either full position first.</summary>
    public static Vec2D operator -(PreciseVec2 a, PreciseVec2 b) => a.Minus(b);

    /// <summary>Rejected to stop a one-ulp comparison against the rounded <see cref="Value"/>; compare either or compare pairs.</summary>
    [System.Obsolete("Compare two PreciseVec2 values (PreciseVec2.From(v)), or their .Value.", error: true)]
    public bool Equals(Vec2D other) => false;

    /// <summary>True when every component of both parts is a finite number (no <see cref="double.NaN"/> or infinity).</summary>
    public bool IsFinite => double.IsFinite(Hi.X) && double.IsFinite(Hi.Y) && double.IsFinite(Lo.X) && double.IsFinite(Lo.Y);

    /// <summary>The product <paramref name="value"/>×<paramref name="scale"/> as a precise pair (error-free product via FMA).</summary>
    public static PreciseVec2 Scaled(Vec2D value, double scale)
    {
        var hx = value.X * scale;
        var hy = value.Y * scale;
        // Barring overflow or underflow, the FMA gives the product's exact rounding error, so Hi +
        // Lo equals value × scale.
        var lx = System.Math.FusedMultiplyAdd(value.X, scale, -hx);
        var ly = System.Math.FusedMultiplyAdd(value.Y, scale, -hy);
        return new PreciseVec2(new Vec2D(hx, hy), new Vec2D(lx, ly));
    }

    private static PreciseVec2 Normalize(double xh, double xl, double yh, double yl)
    {
        // Renormalises each axis so Lo holds only what Hi cannot represent.
        var (x, xError) = TwoSum(xh, xl);
        var (y, yError) = TwoSum(yh, yl);
        return new PreciseVec2(new Vec2D(x, y), new Vec2D(xError, yError));
    }

    private static (double Sum, double Error) TwoSum(double a, double b)
    {
        var sum = a + b;
        var virtualB = sum - a;
        var virtualA = sum - virtualB;
        return (sum, (a - virtualA) + (b - virtualB));
    }
}
