namespace GarleZa.Core.Sim;

public static class PadLaunchSpot
{
    /// <summary>Half the width of a ground launch site, in metres.</summary>
    public const double GroundSiteHalfWidthMetres = 150;

    // A candidate that only misses another craft by float rounding is still a spot.
    private const double EpsilonMetres = 1e-6;

    /// <summary>The toast shown when no spot on the site is free.</summary>
    public static string FullMessage => Loc.T(
        "The launch site is full: other players' craft stand on every free spot. "
            + "Launch from another site or wait for one to leave.");

    /// <summary>
    /// The offset along the pad at which the craft should stand, or <c>null</c> when every spot
    /// that fits within <paramref name="site"/> is taken.
    /// </summary>
    /// <remarks>
    /// The entry spot (offset 0) when it is free; otherwise a craft edge <paramref name="gapMetres"/>
    /// from the nearest standing one either way. A craft is never slid further than it has to go,
    /// so of the candidates that clear everyone already on the pad the nearest wins, and on a
    /// tie, the larger offset. Both ends of <paramref name="site"/> are checked.
    /// </remarks>
    public static double? Choose(Span footprint, Span site, IReadOnlyList<Span> occupants, double gapMetres = 3)
    {
        // The entry spot is taken whenever it is clear. With no occupants this always returns 0.
        if (IsFree(0, footprint, occupants, gapMetres))
            return 0;

        double? best = null;
        // Each occupant offers a spot just clear of it on either side.
        for (var i = 0; i < occupants.Count; i++)
        {
            // This puts the footprint's left edge exactly one gap past the occupant's right edge.
            // For example, occupant Max 10, gap 3 and footprint Min -2 give offset 15.
            Consider(occupants[i].Max + gapMetres - footprint.Min, footprint, site, occupants, gapMetres, ref best);
            // This is the mirror case: the footprint's right edge ends one gap short of the
            // occupant's left edge.
            Consider(occupants[i].Min - gapMetres - footprint.Max, footprint, site, occupants, gapMetres, ref best);
        }
        // The result is null only when no candidate both fits the site and clears every occupant.
        return best;
    }

    private static void Consider(double offset, Span footprint, Span site,
        IReadOnlyList<Span> occupants, double gap, ref double? best)
    {
        // Candidates that hang past either end of the site are dropped. The epsilon keeps a
        // candidate that sits flush with an end.
        if (footprint.Min + offset < site.Min - EpsilonMetres
            || footprint.Max + offset > site.Max + EpsilonMetres)
        {
            return;
        }
        if (!IsFree(offset, footprint, occupants, gap))
            return;
        // The stored offset is kept when the new one is farther from 0, or equally near and not
        // larger.
        if (best is { } kept
            && (Math.Abs(offset) > Math.Abs(kept) + EpsilonMetres
                || (Math.Abs(offset) >= Math.Abs(kept) - EpsilonMetres && offset <= kept)))
        {
            return;
        }
        best = offset;
    }

    private static bool IsFree(double offset, Span footprint, IReadOnlyList<Span> occupants, double gap)
    {
        // Anything within the gap counts as a bump, not merely boxes that overlap.
        var lo = footprint.Min + offset - gap + EpsilonMetres;
        // Shrinking the window by epsilon lets a candidate exactly one gap from a neighbour, as
        // Choose builds them, count as free.
        var hi = footprint.Max + offset + gap - EpsilonMetres;
        for (var i = 0; i < occupants.Count; i++)
        {
            if (occupants[i].Max > lo && occupants[i].Min < hi)
                return false;
        }
        return true;
    }

    /// <summary>An interval along the pad, in metres padwise off the pad centre.</summary>
    public readonly record struct Span(double Min, double Max);
}
