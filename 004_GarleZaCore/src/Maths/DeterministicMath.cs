/*
 * Gives elementary functions (sine, cosine, tangent, atan2, asin, exp, logarithms, pow, cube root)
 * that return the same bits on every platform. Each one first removes a part it can handle
 * exactly, such as a multiple of π/2 or a power of two, then evaluates a fixed polynomial kernel
 * on the small remainder. Sin, Cos and Tan share Reduce and the two trig kernels. The three
 * logarithms share Split and LogKernel, and Pow combines Exp and Log. The kernels are pure
 * arithmetic, so no call order or shared state matters.
 */
namespace GarleZa.Core.Maths;

/// <summary>
/// Transcendental functions built only from IEEE basic operations (+, -, *, /, exact scaling), so
/// every machine (x86, Arm) gives the same bits, unlike <see cref="Math"/>, whose results follow the
/// platform's C library. The kernels are the classic minimax polynomials on a reduced argument.
/// </summary>
public static class DeterministicMath
{
    /// <summary>
    /// π/2 and ln 2 are held as a large part plus small tails, so the reductions can subtract the
    /// large part first and add back the tail separately. A single rounded constant would lose
    /// those bits.
    /// </summary>
    private const double InvPio2 = 6.36619772367581382433e-01;
    private const double Pio2_1 = 1.57079632673412561417e+00, Pio2_1t = 6.07710050650619224932e-11;
    private const double Pio2_2 = 6.07710050630396597660e-11, Pio2_2t = 2.02226624879595063154e-21;
    private const double Pio2_3 = 2.02226624871116645580e-21, Pio2_3t = 8.47842766036889956997e-32;
    private const double Ln2Hi = 6.93147180369123816490e-01, Ln2Lo = 1.90821492927058770002e-10;
    private const double InvLn2 = 1.44269504088896338700e+00;
    private const double InvLn10 = 4.34294481903251816668e-01;
    private const double Log10Of2 = 3.01029995663981198017e-01;
    private const double PiLo = 1.2246467991473531772e-16;

    /// <summary>
    /// For each Atan interval, AtanHi and AtanLo hold the constant term as a high part and a low
    /// part.
    /// </summary>
    private static readonly double[] AtanHi = { 4.63647609000806093515e-01, 7.85398163397448278999e-01, 9.82793723247329054082e-01, 1.57079632679489655800e+00 };
    private static readonly double[] AtanLo = { 2.26987774529616870924e-17, 3.06161699786838301793e-17, 1.39033110312309984516e-17, 6.12323399573676603587e-17 };
    private static readonly double[] AtanT =
    {
        3.33333333333329318027e-01, -1.99999999998764832476e-01, 1.42857142725034663711e-01, -1.11111104054623557880e-01,
        9.09088713343650656196e-02, -7.69187620504482999495e-02, 6.66107313738753120669e-02, -5.83357013379057348645e-02,
        4.97687799461593236017e-02, -3.65315727442169155270e-02, 1.62858201153657823623e-02,
    };

    public static double Sin(double x)
    {
        if (!double.IsFinite(x)) return double.NaN;
        var n = Reduce(x, out var r);
        // The low two bits of n pick the quadrant, and two's complement keeps this right for
        // negative n. Example: x = 3 reduces to n = 2, r ≈ −0.1416, so the result is −KernelSin(r)
        // ≈ 0.1411.
        return (n & 3) switch { 0 => KernelSin(r), 1 => KernelCos(r), 2 => -KernelSin(r), _ => -KernelCos(r) };
    }

    public static double Cos(double x)
    {
        if (!double.IsFinite(x)) return double.NaN;
        var n = Reduce(x, out var r);
        return (n & 3) switch { 0 => KernelCos(r), 1 => -KernelSin(r), 2 => -KernelCos(r), _ => KernelSin(r) };
    }

    public static double Tan(double x)
    {
        if (!double.IsFinite(x)) return double.NaN;
        var n = Reduce(x, out var r);
        var s = KernelSin(r);
        var c = KernelCos(r);
        // For odd n, tan(nπ/2 + r) = −cot r, hence −c/s.
        return (n & 1) == 0 ? s / c : -c / s;
    }

    public static double Atan2(double y, double x)
    {
        if (double.IsNaN(x) || double.IsNaN(y)) return double.NaN;
        if (y == 0)
        {
            // A zero y is returned as it stands when x is positive or +0, which keeps the sign of
            // the zero. Otherwise the result is ±π, following y's sign.
            if (x > 0 || (x == 0 && !double.IsNegative(x))) return y;
            return double.IsNegative(y) ? -Math.PI : Math.PI;
        }
        if (x == 0) return y > 0 ? Math.PI / 2 : -Math.PI / 2;
        if (double.IsInfinity(x))
        {
            if (double.IsInfinity(y)) return x > 0 ? Math.CopySign(Math.PI / 4, y) : Math.CopySign(3 * Math.PI / 4, y);
            return x > 0 ? Math.CopySign(0.0, y) : Math.CopySign(Math.PI, y);
        }
        if (double.IsInfinity(y)) return Math.CopySign(Math.PI / 2, y);
        var z = Atan(Math.Abs(y / x));
        if (x > 0) return Math.CopySign(z, y);
        // PiLo adds back the part of π that Math.PI rounds away, so π − z keeps its low bits.
        var t = Math.PI - (z - PiLo);
        return y > 0 ? t : -t;
    }

    public static double Asin(double x)
    {
        if (!(Math.Abs(x) <= 1)) return double.NaN;
        // (1 − x)(1 + x) avoids the cancellation that 1 − x·x has near ±1.
        return Math.Abs(x) == 1 ? Math.CopySign(Math.PI / 2, x) : Atan(x / Math.Sqrt((1 - x) * (1 + x)));
    }

    public static double Exp(double x)
    {
        if (double.IsNaN(x)) return x;
        // Inputs beyond these bounds return infinity or zero directly, without entering the
        // reduction.
        if (x > 709.782712893383973096) return double.PositiveInfinity;
        if (x < -745.13321910194110842) return 0.0;
        // k = round(x / ln 2), and r = x − k·ln 2 is computed as hi − lo, so that e^x = 2^k · e^r.
        // Example: x = 1 gives k = 1, r ≈ 0.307, and the result is e^r scaled by 2.
        var k = (int)Math.Round(x * InvLn2, MidpointRounding.ToEven);
        var hi = x - k * Ln2Hi;
        var lo = k * Ln2Lo;
        var r = hi - lo;
        var z = r * r;
        var c = r - z * (1.66666666666666019037e-01 + z * (-2.77777777770155933842e-03 + z * (6.61375632143793436117e-05
            + z * (-1.65339022054652515390e-06 + z * 4.13813679705723846039e-08))));
        var y = 1 - ((lo - r * c / (2 - c)) - hi);
        return Math.ScaleB(y, k);
    }

    public static double Log(double x)
    {
        if (!(x > 0)) return x == 0 ? double.NegativeInfinity : double.NaN;
        if (double.IsPositiveInfinity(x)) return x;
        var k = Split(x, out var m);
        // Example: x = 8 splits into k = 3, m = 1, so LogKernel gives 0 and the result is 3·Ln2Hi
        // + 3·Ln2Lo. Ln2Lo is added separately to keep its bits.
        return k * Ln2Hi + (LogKernel(m) + k * Ln2Lo);
    }

    public static double Log2(double x)
    {
        if (!(x > 0)) return x == 0 ? double.NegativeInfinity : double.NaN;
        if (double.IsPositiveInfinity(x)) return x;
        var k = Split(x, out var m);
        // When m is exactly 1, x is a power of two and the whole exponent k is returned exactly.
        return m == 1 ? k : k + LogKernel(m) * InvLn2;
    }

    public static double Log10(double x)
    {
        if (!(x > 0)) return x == 0 ? double.NegativeInfinity : double.NaN;
        if (double.IsPositiveInfinity(x)) return x;
        var k = Split(x, out var m);
        var result = k * Log10Of2 + LogKernel(m) * InvLn10;
        // Powers of ten give their whole exponent, as a correctly rounded logarithm does.
        var n = Math.Round(result);
        // Example: x = 1000 splits into k = 10, m ≈ 0.977, which gives a result near 3;
        // PowerOfTen(3) equals x, so exactly 3 is returned. The loop's products stay exact only up
        // to 10^22.
        if (Math.Abs(result - n) < 1e-9 && Math.Abs(n) <= 22 && x == PowerOfTen((int)n)) return n;
        return result;
    }

    public static double Pow(double x, double y)
    {
        if (y == 0 || x == 1) return 1;
        if (double.IsNaN(x) || double.IsNaN(y)) return double.NaN;
        var yIsInteger = Math.Floor(y) == y && double.IsFinite(y);
        // Above 2^53 every double is an even integer, so the remainder test runs only below that.
        var yIsOdd = yIsInteger && Math.Abs(y) < 9007199254740992.0 && Math.IEEERemainder(y, 2) != 0;
        if (double.IsInfinity(y))
        {
            var ax = Math.Abs(x);
            if (ax == 1) return 1;
            return (ax > 1) == (y > 0) ? double.PositiveInfinity : 0;
        }
        if (x == 0 || double.IsInfinity(x))
        {
            var big = (x == 0) == (y < 0);
            var sign = yIsOdd && double.IsNegative(x) ? -1.0 : 1.0;
            return sign * (big ? double.PositiveInfinity : 0);
        }
        if (x < 0 && !yIsInteger) return double.NaN;
        // Small integer exponents use binary exponentiation. Example: y = 5 (binary 101)
        // multiplies in x and then x⁴, squaring b between steps.
        if (yIsInteger && Math.Abs(y) <= 64)
        {
            var n = (int)Math.Abs(y);
            double result = 1, b = x;
            while (n > 0)
            {
                if ((n & 1) != 0) result *= b;
                b *= b;
                n >>= 1;
            }
            return y < 0 ? 1 / result : result;
        }
        // Only odd integer exponents above 64 reach here with a negative x, so the sign is
        // restored afterwards.
        var magnitude = Exp(y * Log(Math.Abs(x)));
        return x < 0 && yIsOdd ? -magnitude : magnitude;
    }

    public static double Cbrt(double x)
    {
        if (x == 0 || !double.IsFinite(x)) return x;
        var a = Math.Abs(x);
        // m = a / 2^(3q) lies in [1, 8), so Newton's method on t³ = m starts near its root.
        // Example: a = 27 gives q = 1, m = 3.375, t converges to 1.5, and scaling by 2 gives 3.
        var q = (int)Math.Floor(Math.ILogB(a) / 3.0);
        var m = Math.ScaleB(a, -3 * q);
        var t = 1 + (m - 1) / 3;
        for (var i = 0; i < 8; i++) t -= (t * t * t - m) / (3 * t * t);
        return Math.CopySign(Math.ScaleB(t, q), x);
    }

    public static double ScaleB(double x, int n) => Math.ScaleB(x, n);

    private static double Atan(double x)
    {
        var negative = x < 0;
        var ax = Math.Abs(x);
        int id;
        // Each branch uses atan(x) = atan(c) + atan((x − c)/(1 + c·x)), with c read from that
        // branch's formula, so the polynomial only sees small arguments.
        if (ax < 0.4375) id = -1;
        else if (ax < 0.6875) { id = 0; ax = (2 * ax - 1) / (2 + ax); }
        else if (ax < 1.1875) { id = 1; ax = (ax - 1) / (ax + 1); }
        else if (ax < 2.4375) { id = 2; ax = (ax - 1.5) / (1 + 1.5 * ax); }
        else { id = 3; ax = -1 / ax; }
        var z = ax * ax;
        var w = z * z;
        // The odd-indexed and even-indexed coefficients are summed as two polynomials in w = z²,
        // then added.
        var s1 = z * (AtanT[0] + w * (AtanT[2] + w * (AtanT[4] + w * (AtanT[6] + w * (AtanT[8] + w * AtanT[10])))));
        var s2 = w * (AtanT[1] + w * (AtanT[3] + w * (AtanT[5] + w * (AtanT[7] + w * AtanT[9]))));
        var result = id < 0 ? ax - ax * (s1 + s2) : AtanHi[id] - ((ax * (s1 + s2) - AtanLo[id]) - ax);
        return negative ? -result : result;
    }

    /// <summary>x = n·π/2 + r with |r| ≤ π/4, pi/2 taken in three parts.</summary>
    private static long Reduce(double x, out double r)
    {
        // Arguments already within ±π/4 need no reduction.
        if (Math.Abs(x) <= 0.785398163397448279)
        {
            r = x;
            return 0;
        }
        var n = Math.Round(x * InvPio2, MidpointRounding.ToEven);
        var t = x;
        r = t - n * Pio2_1;
        var w = n * Pio2_1t;
        var bits = Math.ILogB(x);
        // Each further part of π/2 is subtracted only when cancellation has dropped the exponent
        // far enough to expose its bits. Example: x = 3 drops from exponent 1 to −3, so one part
        // suffices.
        if (bits - Math.ILogB(r - w) > 16)
        {
            t = r;
            w = n * Pio2_2;
            r = t - w;
            w = n * Pio2_2t - ((t - r) - w);
            if (bits - Math.ILogB(r - w) > 49)
            {
                t = r;
                w = n * Pio2_3;
                r = t - w;
                w = n * Pio2_3t - ((t - r) - w);
            }
        }
        // w holds the tail that the subtraction could not carry, and it is folded into r last.
        r -= w;
        return (long)n;
    }

    private static double KernelSin(double x)
    {
        var z = x * x;
        var r = 8.33333333332248946124e-03 + z * (-1.98412698298579493134e-04 + z * (2.75573137070700676789e-06
            + z * (-2.50507602534068634195e-08 + z * 1.58969099521155010221e-10)));
        return x + z * x * (-1.66666666666666324348e-01 + z * r);
    }

    private static double KernelCos(double x)
    {
        var z = x * x;
        var r = z * (4.16666666666666019037e-02 + z * (-1.38888888888741095749e-03 + z * (2.48015872894767294178e-05
            + z * (-2.75573143513906633035e-07 + z * (2.08757232129817482790e-09 + z * -1.13596475577881948265e-11)))));
        var hz = 0.5 * z;
        var w = 1 - hz;
        // w = 1 − z/2 is rounded, and ((1 − w) − hz) recovers that rounding error before adding
        // the higher terms.
        return w + (((1 - w) - hz) + z * r);
    }

    /// <summary>x = 2^k · m with m in [√2/2, √2).</summary>
    private static int Split(double x, out double m)
    {
        var k = Math.ILogB(x);
        m = Math.ScaleB(x, -k);
        // Halving m when it exceeds √2 keeps |m − 1| small for LogKernel.
        if (m > 1.41421356237309504880)
        {
            m *= 0.5;
            k++;
        }
        return k;
    }

    /// <summary>ln m for m in [√2/2, √2).</summary>
    private static double LogKernel(double m)
    {
        var f = m - 1;
        // This uses ln(1 + f) = 2·atanh(s) with s = f/(2 + f), evaluated as a polynomial in s².
        var s = f / (2 + f);
        var z = s * s;
        var w = z * z;
        var t1 = w * (3.999999999940941908e-01 + w * (2.222219843214978396e-01 + w * 1.531383769920937332e-01));
        var t2 = z * (6.666666666666735130e-01 + w * (2.857142874366239149e-01 + w * (1.818357216161805012e-01 + w * 1.479819860511658591e-01)));
        var hfsq = 0.5 * f * f;
        return f - (hfsq - s * (hfsq + t1 + t2));
    }

    private static double PowerOfTen(int n)
    {
        double p = 1;
        for (var i = 0; i < Math.Abs(n); i++) p *= 10;
        return n < 0 ? 1 / p : p;
    }
}
