using System;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// A three-point bracket on a one-dimensional minimization, ordered by position: fit where
/// the three points suggest the minimum is, drop an end, probe there, repeat.
/// </summary>
public struct BracketMinimizer<T>
{
    /// <summary>
    /// The share of the span below which the middle point counts as lying near an end, where
    /// a quadratic fit is not trusted.
    /// </summary>
    private const double EdgeShare = 0.2;

    /// <summary>How far, at most, along the span one round's probe goes.</summary>
    private const double MaxCut = 0.94;

    /// <summary>
    /// Once created with true: _x1 &lt; _x2 &lt; _x3 and _y2 is no higher than either end. The
    /// payload stays with its point.
    /// </summary>
    private double _x1;
    private double _y1;
    private double _x2;
    private double _y2;
    private double _x3;
    private double _y3;
    private T _a1;
    private T _a2;
    private T _a3;

    /// <summary>False for an empty span, a point outside it, or a middle worse than an end.</summary>
    public static bool TryCreate(
        double x1, double y1, T a1,
        double x2, double y2, T a2,
        double x3, double y3, T a3,
        out BracketMinimizer<T> minimizer)
    {
        // The fields are filled even when TryCreate returns false.
        minimizer = new BracketMinimizer<T>
        {
            _x1 = x1, _y1 = y1, _a1 = a1,
            _x2 = x2, _y2 = y2, _a2 = a2,
            _x3 = x3, _y3 = y3, _a3 = a3,
        };
        // A middle equal to an end still counts as a bracket.
        return x1 < x2 && x2 < x3 && !(y2 > y1) && !(y2 > y3);
    }

    public readonly double Width => _x3 - _x1;

    public readonly double Spread => Math.Max(_y1, _y3) - _y2;

    public readonly T Left => _a1;
    public readonly T Middle => _a2;
    public readonly T Right => _a3;

    /// <summary>
    /// Adds a probe and keeps the two points around the lowest of the three. False for one
    /// outside the span, which would break the ordering.
    /// </summary>
    public bool Insert(double x, double y, T payload)
    {
        if (x < _x1 || x > _x3)
        {
            return false;
        }

        // For example, with points at 0, 4 and 10, a lower probe at 2 gives 0, 2, 4, and a higher
        // one gives 2, 4, 10.
        if (x < _x2)
        {
            if (y < _y2)
            {
                (_x3, _y3, _a3) = (_x2, _y2, _a2);
                (_x2, _y2, _a2) = (x, y, payload);
            }
            else
            {
                (_x1, _y1, _a1) = (x, y, payload);
            }
        }
        else if (y < _y2)
        {
            (_x1, _y1, _a1) = (_x2, _y2, _a2);
            (_x2, _y2, _a2) = (x, y, payload);
        }
        else
        {
            (_x3, _y3, _a3) = (x, y, payload);
        }

        return true;
    }

    /// <summary>
    /// Where to probe next. A middle point well inside the bracket is probed at the
    /// parabola's vertex; one near an end is probed a cut of the span in from the far end.
    /// </summary>
    public readonly double NextGuess()
    {
        double width = _x3 - _x1;
        // For example, with points at 0, 1 and 10 the share is 0.1. CutFactor(0.9) ≈ 0.646, so the
        // probe lands near 3.54.
        double share = (_x2 - _x1) / width;
        if (share < EdgeShare)
        {
            return _x3 - Math.Min(CutFactor(1.0 - share), MaxCut) * width;
        }

        if (1.0 - share < EdgeShare)
        {
            return _x1 + Math.Min(CutFactor(share), MaxCut) * width;
        }

        return ParabolaVertex();
    }

    /// <summary>
    /// The share of the span to cut for a middle point at <paramref name="share"/>: the
    /// smaller root of a quadratic in that share.
    /// </summary>
    private static double CutFactor(double share)
    {
        // CutFactor is symmetric: n is the larger of share and 1 - share. The result is the
        // smaller root of c² - (1 + n)c + n² = 0.
        double n = share < 0.5 ? 1.0 - share : share;
        double r = Math.Sqrt((1.0 + n) * (1.0 + n) - 4.0 * n * n);
        return (1.0 + n - r) * 0.5;
    }

    private readonly double ParabolaVertex()
    {
        double a = _x2 - _x1;
        double b = _x3 - _x2;
        double fc = _y1 - _y2;
        double fa = _y3 - _y2;
        double denominator = b * fc + a * fa;
        // A non-positive or tiny denominator means the three points are collinear or nearly so,
        // and the middle is kept.
        if (denominator < 1e-6 * a * b)
        {
            return _x2;
        }

        // The vertex lies at x2 + (b²·fc - a²·fa) / (2(b·fc + a·fa)). For example, points (0,1),
        // (1,0) and (3,4) give a = 1, b = 2, fc = 1, fa = 4, and a vertex at 1.
        return (b * fc * b - a * fa * a) / (2.0 * denominator) + _x2;
    }
}
