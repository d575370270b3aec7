using GarleZa.Core.Bodies;

namespace GarleZa.Core.Colony;

// The authored regions an orrery editor writes: widths by radius, free angles, and which region
// a pointer angle means while one is being dragged. Data beside the rendering, and the
// rules the next editor drag runs through.
public static class ResourceRegionEditing
{
    public const double NewRegionWidthMeters = 50_000;
    private const double NewRegionCircumferenceShare = 1.0 / 12;

    public static AuthoredResourceRegion[] FromDeposits(IReadOnlyList<ResourceDeposit> deposits,
        int bodyCap)
    {
        var list = new List<AuthoredResourceRegion>(deposits.Count);
        // At most 32 regions are kept. Skipped legacy deposits do not count toward that limit.
        for (var i = 0; i < deposits.Count && list.Count < 32; i++)
        {
            var deposit = deposits[i];
            if (deposit.Legacy) continue;  // the hard-coded ones survive in the code, not in the file
            // The stored half-width is doubled into a full width of 50 m to 2,000 km.
            var width = Math.Clamp(2 * deposit.HalfWidthMeters, 50, 2_000_000);
            list.Add(new AuthoredResourceRegion(deposit.Kind, ResourceDeposits.Normalize(deposit.CenterAngle), width,
                Math.Clamp(deposit.Richness, 1, 3),
                deposit.MineCap == bodyCap ? null : Math.Clamp(deposit.MineCap, 1, 50),
                deposit.Detection));
        }
        return list.ToArray();
    }

    // Half a body's circumference is the widest a region may run; the floor keeps a sliver a
    // player can still grab.
    public static double MaxWidthMeters(double radius)
        => radius > 0 && double.IsFinite(radius)
            ? Math.Max(50, Math.Min(2_000_000, Math.PI * radius)) : 2_000_000;

    public static double ClampWidth(double widthMeters, double radius)
        => double.IsFinite(widthMeters) ? Math.Clamp(widthMeters, 50, MaxWidthMeters(radius)) : 50;

    // A new region is a twelfth of the world, capped at the size the old placement used.
    public static double DefaultWidthMeters(double radius)
        => ClampWidth(Math.Min(NewRegionWidthMeters, 2 * Math.PI * radius * NewRegionCircumferenceShare), radius);

    // An angle nothing else (of a layout) owns, circle-aware: the preferred one when free, else the
    // middle of the widest gap between the occupied spans. A body with no room has none the player asked for.
    public static double FreeAngle(IReadOnlyList<AuthoredResourceRegion> list, double radius,
        double preferred, double widthMeters)
    {
        preferred = ResourceDeposits.Normalize(preferred);
        if (list.Count == 0 || !(radius > 0)) return preferred;
        // This is the new region's half-width in radians.
        var half = widthMeters / 2 / radius;
        if (!OverlapsAny(list, radius, preferred, half)) return preferred;
        var starts = new double[list.Count]; var ends = new double[list.Count];
        for (var i = 0; i < list.Count; i++)
        {
            var ch = HalfRad(list[i], radius);
            starts[i] = ResourceDeposits.Normalize(list[i].Angle - ch);
            ends[i] = starts[i] + 2 * ch;
        }
        // Ends are sorted along with their starts so each pair stays matched.
        Array.Sort(starts, ends);
        var bestWidth = 0.0; var bestAngle = preferred;
        // An interval that crossed the cut sticks out past it; fold it down to where the walk can reach.
        var reach = 0.0;
        for (var i = 0; i < ends.Length; i++) reach = Math.Max(reach, ends[i] - 2 * Math.PI);
        // The walk starts past the first span or past any end that wrapped round past 2π,
        // whichever reaches further.
        var cursor = Math.Max(ends[0], reach);
        for (var i = 1; i <= starts.Length; i++)
        {
            // The last gap closes on the first start plus 2π, so the gap that crosses zero is
            // measured too.
            var nextStart = (i < starts.Length ? starts[i] : starts[0] + 2 * Math.PI) - cursor;
            if (nextStart > bestWidth) { bestWidth = nextStart; bestAngle = cursor + nextStart / 2; }
            if (i < starts.Length) cursor = Math.Max(cursor, ends[i]);
        }
        // No gap but the span still touching the region, or at zero width: nowhere it can sit bare.
        return bestWidth > 0 ? ResourceDeposits.Normalize(bestAngle) : preferred;
    }

    private static bool OverlapsAny(IReadOnlyList<AuthoredResourceRegion> list, double radius,
        double center, double halfRad)
    {
        for (var i = 0; i < list.Count; i++)
            if (Math.Abs(ResourceDeposits.Delta(center, list[i].Angle)) < halfRad + HalfRad(list[i], radius))
                return true;
        return false;
    }

    public static double HalfRad(AuthoredResourceRegion region, double radius)
        => radius > 0 ? Math.Min(region.WidthMeters / 2 / radius, Math.PI) : 0;

    // The region the pointer angle falls on, or none: nearest center, ties to the earlier one, a
    // face counting with its own slop.
    public static int Pick(IReadOnlyList<double> centers, IReadOnlyList<double> halfRads,
        double angle, double toleranceRad)
    {
        var best = -1;
        var bestDistance = double.PositiveInfinity;
        // When the two lists differ in length, only the shorter one is walked.
        for (var i = 0; i < centers.Count && i < halfRads.Count; i++)
        {
            var distance = Math.Abs(ResourceDeposits.Delta(angle, centers[i]));
            // Using >= keeps the earlier index on a tie. Returns -1 when no region is within its
            // half-width plus tolerance.
            if (distance > halfRads[i] + toleranceRad || distance >= bestDistance) continue;
            best = i; bestDistance = distance;
        }
        return best;
    }

    public static ResourceRegionEdge PickEdge(double center, double halfRad, double angle, double toleranceRad)
    {
        var toStart = Math.Abs(ResourceDeposits.Delta(angle, center - halfRad));
        var toEnd = Math.Abs(ResourceDeposits.Delta(angle, center + halfRad));
        if (toStart > toleranceRad && toEnd > toleranceRad) return ResourceRegionEdge.None;
        // An exact tie goes to End.
        return toStart < toEnd ? ResourceRegionEdge.Start : ResourceRegionEdge.End;
    }

    public static AuthoredResourceRegion Moved(AuthoredResourceRegion region, double angle)
        => region with { Angle = ResourceDeposits.Normalize(angle) };

    // One edge follows the pointer angle; the opposite face stays put and the center is left alone
    // (authored angles win over the recomputed edges).
    public static AuthoredResourceRegion Resized(AuthoredResourceRegion region, double radius,
        ResourceRegionEdge edge, double pointerAngle)
    {
        if (edge == ResourceRegionEdge.None || !(radius > 0) || !double.IsFinite(pointerAngle)) return region;
        var half = HalfRad(region, radius);
        // The face opposite the dragged edge stays fixed; the centre then moves by half the change
        // in width.
        var fixedFace = edge == ResourceRegionEdge.Start ? region.Angle + half : region.Angle - half;
        var span = edge == ResourceRegionEdge.Start
            ? ResourceDeposits.Delta(pointerAngle, fixedFace)
            : ResourceDeposits.Delta(fixedFace, pointerAngle);
        // Delta returns the short way round, which is wrong for a region wider than half the
        // circle. Adding 2π is kept when the result lands nearer the current width, so a wide
        // region does not snap small. A pointer that crosses the fixed face gives a negative span,
        // which clamps to 50 m.
        if (Math.Abs(span + 2 * Math.PI - 2 * half) < Math.Abs(span - 2 * half)) span += 2 * Math.PI;
        var width = ClampWidth(span * radius, radius);
        var newHalf = width / 2 / radius;
        // Worked case: centre 1.0 rad with half 0.1, End dragged to 1.3 rad. The fixed face is
        // 0.9, the span 0.4 and the new centre 1.1.
        var center = edge == ResourceRegionEdge.Start ? fixedFace - newHalf : fixedFace + newHalf;
        return region with { Angle = ResourceDeposits.Normalize(center), WidthMeters = width };
    }
}
