using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Colony;

/// <summary>
/// An interval of the ground ring, as angles.
///
/// Given a table of ascending sector start angles, this is every whole sector the interval touches. It also
/// holds the fractions at which the interval enters the first sector and leaves the last, and whether each
/// end of the interval lay inside the table.
/// </summary>
public readonly struct GroundArcSlice
{
    /// <summary>
    /// Lo and Hi index the table: the slice covers sectors Lo through Hi - 1, so Hi is the index of
    /// the last sector's end angle.
    /// </summary>
    public readonly int Lo;
    public readonly int Hi;

    public readonly double StartT;
    public readonly double EndT;

    public readonly bool StartsAtDeposit;
    public readonly bool EndsAtDeposit;

    const double RingSlackRad = 1e-9;

    GroundArcSlice(int lo, int hi, double startT, double endT, bool startsAtDeposit, bool endsAtDeposit)
    {
        Lo = lo;
        Hi = hi;
        StartT = startT;
        EndT = endT;
        StartsAtDeposit = startsAtDeposit;
        EndsAtDeposit = endsAtDeposit;
    }

    /// <summary>
    /// Counts the table entries Lo through Hi inclusive, one more than the sectors between them.
    /// For example, Lo 2 and Hi 5 gives 4.
    /// </summary>
    public int Count => IsEmpty ? 0 : Hi - Lo + 1;

    /// <summary>
    /// The default value, with Lo and Hi both 0, is empty. That is what every rejected input
    /// returns.
    /// </summary>
    public bool IsEmpty => Hi <= Lo;

    /// <summary>
    /// <paramref name="angle"/> carried to the turn of the full circle nearest <paramref name="reference"/>, so
    /// a heading turning through zero cannot put a 2π between two angles that are in fact adjacent.
    /// </summary>
    public static double Near(double angle, double reference) => reference + Angles.WrapPi(angle - reference);

    /// <summary>
    /// Every whole sector of <paramref name="angles"/> with a point of the interval <c>[from, to]</c> on or
    /// inside it.
    /// </summary>
    public static GroundArcSlice Of(ReadOnlySpan<double> angles, double from, double to)
    {
        var count = angles.Length;

        // The negated comparisons also reject NaN ends. An interval that is reversed, or that
        // misses the table, yields an empty slice.
        if (count < 2 || !(to > from) || !(to > angles[0]) || !(from < angles[count - 1]))
        {
            return default;
        }

        // An end outside the table is clamped onto it. The flag keeps whether it was really
        // inside, which Over relies on to find a clipped window.
        var fromInside = from >= angles[0];
        var toInside = to <= angles[count - 1];

        if (!fromInside)
        {
            from = angles[0];
        }

        if (!toInside)
        {
            to = angles[count - 1];
        }

        // Clamped so that an end of the interval lying on either end of the table still names a whole sector.
        var lo = Math.Clamp(LastAtOrBefore(angles, from), 0, count - 2);
        // Hi is kept at least Lo + 1, so a non-empty slice always names one sector. For example,
        // with angles [0, 1, 2, 3] and the interval [1.5, 1.7], Lo is 1, Hi is 2, StartT is 0.5
        // and EndT is 0.7.
        var hi = Math.Clamp(FirstAtOrAfter(angles, to), lo + 1, count - 1);

        return new GroundArcSlice(
            lo,
            hi,
            Fraction(angles[lo], angles[lo + 1], from),
            Fraction(angles[hi - 1], angles[hi], to),
            fromInside,
            toInside);
    }

    /// <summary>
    /// The slice of <paramref name="angles"/> within <paramref name="halfWidth"/> radians of <paramref name="center"/>.
    ///
    /// A centre close to the ring's seam makes the window overshoot an end of the table, so the other half is
    /// returned as well: the heading wraps, and a dwell there has ground on both sides of the seam.
    /// </summary>
    public static int Over(
        ReadOnlySpan<double> angles,
        double center,
        double halfWidth,
        out GroundArcSlice first,
        out GroundArcSlice second)
    {
        second = default;

        var count = angles.Length;

        if (count < 2)
        {
            first = default;

            return 0;
        }

        var ringLo = angles[0];
        var ringHi = angles[count - 1];
        // The centre is moved to within π of the table's middle, so the window is compared on the
        // table's own turn of the circle.
        var ringMiddle = Near(center, 0.5 * (ringLo + ringHi));

        first = Of(angles, ringMiddle - halfWidth, ringMiddle + halfWidth);

        if (first.IsEmpty)
        {
            return 0;
        }

        // A ring that does not close the full circle has no seam to cross, so nothing lies beyond either end.
        if (ringHi - ringLo < Angles.TwoPi - RingSlackRad)
        {
            return 1;
        }

        // The window was clipped at the low end. Its missing part lies one turn up, below the
        // table's top. It is capped at ringLo + 2π so it cannot cover again ground that first
        // already holds. EndsAtDeposit stays true only where that cap did not cut it.
        if (!first.StartsAtDeposit)
        {
            var end = Math.Min(ringMiddle + halfWidth + Angles.TwoPi, ringLo + Angles.TwoPi);
            var overrun = Of(angles, ringMiddle - halfWidth + Angles.TwoPi, end);

            if (!overrun.IsEmpty)
            {
                second = new GroundArcSlice(
                    overrun.Lo,
                    overrun.Hi,
                    overrun.StartT,
                    overrun.EndT,
                    overrun.StartsAtDeposit,
                    overrun.EndsAtDeposit && end >= ringMiddle + halfWidth + Angles.TwoPi);
            }
        }
        else if (!first.EndsAtDeposit)
        {
            // This mirrors the branch above for a window clipped at the high end. It is used only
            // when the low end was inside.
            var start = Math.Max(ringMiddle - halfWidth - Angles.TwoPi, ringHi - Angles.TwoPi);
            var overrun = Of(angles, start, ringMiddle + halfWidth - Angles.TwoPi);

            if (!overrun.IsEmpty)
            {
                second = new GroundArcSlice(
                    overrun.Lo,
                    overrun.Hi,
                    overrun.StartT,
                    overrun.EndT,
                    overrun.StartsAtDeposit && start <= ringMiddle - halfWidth - Angles.TwoPi,
                    overrun.EndsAtDeposit);
            }
        }

        // Returns how many of first and second are non-empty.
        return second.IsEmpty ? 1 : 2;
    }

    /// <summary>
    /// A zero-length sector gives 0 rather than dividing by zero.
    /// </summary>
    static double Fraction(double a, double b, double at) =>
        b > a ? Math.Clamp((at - a) / (b - a), 0, 1) : 0;

    /// <summary>Index of the last sector whose start angle is at or before <paramref name="at"/>; -1 if none is.</summary>
    static int LastAtOrBefore(ReadOnlySpan<double> angles, double at)
    {
        var lo = 0;
        var hi = angles.Length;

        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;

            if (angles[mid] <= at)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        // lo ends at the first angle greater than at, so the one before it is the last at or
        // before at.
        return lo - 1;
    }

    /// <summary>Index of the first sector whose start angle is at or after <paramref name="at"/>; the count if none is.</summary>
    static int FirstAtOrAfter(ReadOnlySpan<double> angles, double at)
    {
        var lo = 0;
        var hi = angles.Length;

        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;

            if (angles[mid] < at)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }
}
