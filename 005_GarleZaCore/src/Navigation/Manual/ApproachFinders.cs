using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>Where two trajectories pass closest, and how close.</summary>
public readonly record struct ApproachPoint(
    double Time,
    Vec2D CraftPosition,
    Vec2D CraftVelocity,
    Vec2D TargetPosition,
    Vec2D TargetVelocity,
    double Distance,
    double SeparationSpeed)
{
    /// <summary>NaN times are invalid.</summary>
    public bool Valid => !double.IsNaN(Time);
    public Vec2D Offset => TargetPosition - CraftPosition;
    public double RelativeSpeed => (CraftVelocity - TargetVelocity).Length;
    /// <summary>
    /// Infinite distance lets any valid candidate compare nearer, and the NaN time makes Valid
    /// false.
    /// </summary>
    public static readonly ApproachPoint None = new(
        double.NaN, default, default, default, default,
        double.PositiveInfinity, 0);
}

/// <summary>The pass times found last at each node, carried from one lap scan to the next.</summary>
public struct ApproachMemory
{
    public double Ascending;
    public double Descending;
    /// <summary>
    /// Negative infinity never lies after a start, so RememberedTurn reads an empty memory as no
    /// remembered lap.
    /// </summary>
    public static ApproachMemory Empty =>
        new()
        {
            Ascending = double.NegativeInfinity,
            Descending = double.NegativeInfinity,
        };
}

/// <summary>
/// Where and when two ellipses pass closest: <see cref="NextPass"/> for the very next
/// encounter within a window, <see cref="InShortWindow"/> for a short window that starts
/// closing and ends parting, and <see cref="OverTurns"/> for a lap-by-lap scan.
/// </summary>
public static class ApproachFinder
{
    /// <summary>
    /// Below this distance the separation speed is reported as 0 rather than divided by a near-zero
    /// length, so such a point counts as at its minimum.
    /// </summary>
    private const double ContactDistance = 0.1;
    private const int SamplesPerPeriod = 12;
    private const int MaxSamples = 512;
    private const int MaxRefineSteps = 15;
    private const double ShortBracketSeconds = 10;
    private const double EdgeFraction = 0.01;
    private const int MaxNarrowingSteps = 5;
    private const double MinimumSeparationSpeed = 0.1;
    private const double MinimumSeparationRatio = 0.0001;
    private const double PassWindow = 0.998;
    private const double MaxSampledPeriodRatio = 3;
    private const double NearCrossingFraction = 0.05;
    private const double TurnCostAngle = Math.PI / 180;
    private const double ReferenceTurns = 12;
    private const double RememberedTurnBonus = 0.85;
    private const double RefineSpan = 0.4;

    public static ApproachPoint At(in ConicTrack craft, in ConicTrack target, double time)
    {
        OrbitState craftState = craft.StateAt(time);
        OrbitState targetState = target.StateAt(time);
        Vec2D offset = targetState.Position - craftState.Position;
        double distance = offset.Length;
        // The relative velocity projected on the unit offset: negative while closing, positive
        // while parting.
        double separationSpeed = distance < ContactDistance
            ? 0
            : offset.Dot(targetState.Velocity - craftState.Velocity) / distance;
        return new ApproachPoint(time, craftState.Position, craftState.Velocity,
            targetState.Position, targetState.Velocity, distance, separationSpeed);
    }

    public static ApproachPoint AtAngle(
        in ConicTrack craft,
        in ConicTrack target,
        double from,
        double polarAngle)
    {
        double time = craft.NextPassTime(from, polarAngle);
        // A non-finite pass time, where the craft never reaches that angle from the given time,
        // yields None.
        return double.IsFinite(time) ? At(in craft, in target, time) : ApproachPoint.None;
    }

    /// <summary>
    /// The next pass of the two trajectories between start and end: sampled over one craft
    /// lap where the craft repeats, otherwise the nearer of the passes at the crossing angles.
    /// </summary>
    public static ApproachPoint NextPass(
        in ConicTrack craft,
        bool craftRepeats,
        in ConicTrack target,
        bool targetRepeats,
        double start,
        double end)
    {
        if (end < start)
        {
            return ApproachPoint.None;
        }

        // Only a closed track can repeat, whatever the caller passes.
        craftRepeats &= craft.IsClosed;
        targetRepeats &= target.IsClosed;
        // The craft is sampled when it repeats and either the target does not or the craft's
        // period is under three of the target's. Otherwise only the crossing angles are tried.
        if (craftRepeats && (!targetRepeats || craft.Period < 3 * target.Period))
        {
            // Sampling density follows the shorter period so the faster body's laps are resolved.
            // For example, with periods of 6000 s and 1500 s the window of 5988 s gets 5988 / 1500
            // × 12 + 2 ≈ 49 samples.
            double sooner = targetRepeats
                ? Math.Min(craft.Period, target.Period)
                : craft.Period;
            ApproachPoint next = OverWindow(
                in craft,
                in target,
                start,
                Math.Min(start + 0.998 * craft.Period, end),
                sooner);
            return next;
        }

        if (!ConicGeometry.TryCrossingAngles(in craft, in target, out double fast, out double slow))
        {
            // Without a crossing both angles are the same nearest-radii angle, so one pass is
            // enough.
            ApproachPoint pass = AtAngle(in craft, in target, start, fast);
            return pass.Valid && pass.Time > start && pass.Time < end ? pass : ApproachPoint.None;
        }

        ApproachPoint a = AtAngle(in craft, in target, start, fast);
        ApproachPoint b = AtAngle(in craft, in target, start, slow);
        // A pass counts only strictly inside the window.
        bool aOk = a.Valid && a.Time > start && a.Time < end;
        bool bOk = b.Valid && b.Time > start && b.Time < end;
        return aOk && bOk
            ? (a.Distance < b.Distance ? a : b)
            : aOk ? a
            : bOk ? b
            : ApproachPoint.None;
    }

    public static ApproachPoint InShortWindow(
        in ConicTrack craft,
        in ConicTrack target,
        double start,
        double end)
    {
        if (end < start)
        {
            return ApproachPoint.None;
        }

        ApproachPoint first = At(in craft, in target, start);
        ApproachPoint last = At(in craft, in target, end);
        // A start that is already parting or an end that is still closing holds no minimum between
        // them. The -1 means there is no distance to beat.
        return first.SeparationSpeed > 0 || last.SeparationSpeed < 0
            ? ApproachPoint.None
            : Between(in craft, in target, first, last, -1);
    }

    /// <summary>
    /// The approach pair of a changed plan, scanned for lap by lap rather than by
    /// alternating crossings: a craft holding a resonance against its target passes the
    /// nearer crossing many times before the encounter it is manoeuvring toward, and
    /// alternation finds only the first of them.
    /// </summary>
    public static ApproachPoint OverTurns(
        in ConicTrack craft,
        in ConicTrack target,
        double start,
        int maxTurns,
        ApproachNode node,
        ref ApproachMemory memory,
        out int turns)
    {
        turns = 0;
        // A scan that cannot run clears the memory, so the next scan starts with no remembered
        // laps.
        if (maxTurns <= 0 || !craft.IsClosed || !target.IsClosed)
        {
            memory = ApproachMemory.Empty;
            return ApproachPoint.None;
        }

        bool bothCrossings = ConicGeometry.TryCrossingAngles(
            in craft,
            in target,
            out double rising,
            out double falling);
        if (!bothCrossings)
        {
            // Without a crossing, go on only where the two radii at the nearest angle lie
            // within a few percent of each other.
            double radiusA = craft.RadiusAtAngle(rising);
            double radiusB = target.RadiusAtAngle(rising);
            // For example, with a target radius of 10000 the radii must differ by 500 or less.
            if (Math.Abs(radiusB - radiusA) > 0.05 * radiusB)
            {
                memory = ApproachMemory.Empty;
                return ApproachPoint.None;
            }
        }
        else
        {
            // Order the crossings by angle swept in the craft's direction.
            double rey = Angles.WrapPi(rising - craft.ArgumentOfPeriapsis);
            double fly = Angles.WrapPi(falling - craft.ArgumentOfPeriapsis);
            // Afterwards, for a positive direction rising holds the larger angle from periapsis
            // within (-π, π], and for a negative one the smaller.
            if (craft.Direction > 0 ? rey < fly : rey > fly)
            {
                (rising, falling) = (falling, rising);
            }
        }

        ApproachPoint ascending = ApproachPoint.None;
        int ascendingTurns = 0;
        double ascendingCost = 0;
        if (node != ApproachNode.Descending)
        {
            ascending = BestAtNode(
                in craft,
                in target,
                start,
                rising,
                maxTurns,
                RememberedTurn(memory.Ascending, start, craft.Period),
                out ascendingTurns,
                out ascendingCost);
        }

        // Each node's time is stored for the next scan, or negative infinity when nothing was
        // found.
        memory.Ascending = ascending.Valid ? ascending.Time : double.NegativeInfinity;

        ApproachPoint descending = ApproachPoint.None;
        int descendingTurns = 0;
        double descendingCost = 0;
        // Without two distinct crossings there is no second node to scan.
        if (bothCrossings && node != ApproachNode.Ascending)
        {
            descending = BestAtNode(
                in craft,
                in target,
                start,
                falling,
                maxTurns,
                RememberedTurn(memory.Descending, start, craft.Period),
                out descendingTurns,
                out descendingCost);
        }

        memory.Descending = descending.Valid ? descending.Time : double.NegativeInfinity;
        ApproachPoint best;
        // Ascending is taken as asked even when it is invalid, which then gives None. Alternate
        // takes the lower rank and falls back to descending.
        if (node == ApproachNode.Ascending ||
            (node == ApproachNode.Any && ascending.Valid &&
             (!descending.Valid || ascendingCost < descendingCost)))
        {
            best = ascending;
            turns = ascendingTurns;
        }
        else
        {
            best = descending;
            turns = descendingTurns;
        }

        if (!best.Valid)
        {
            turns = 0;
            return ApproachPoint.None;
        }

        // The node angle almost pins the pass down; search its moment properly.
        double search = Math.Min(craft.Period, target.Period);
        ApproachPoint pass = OverWindow(
            in craft,
            in target,
            Math.Max(start, best.Time - 0.4 * search),
            best.Time + 0.4 * search,
            search);
        // If the refinement finds no bracket, the node-angle pass is kept.
        if (!pass.Valid)
        {
            return best;
        }

        // Laps are counted from start with the first as 1. For example, a pass 9000 s after start
        // on a 4000 s period is lap 3.
        turns = (int)((pass.Time - start) / craft.Period) + 1;
        return pass;
    }

    private static int RememberedTurn(double remembered, double start, double period) =>
        remembered > start ? (int)((remembered - start) / period) + 1 : 0;

    /// <summary>
    /// One node pass after another, lap after lap, each ranked by its distance spread over
    /// the laps it takes plus a cost that grows with every lap; the scan stops adding laps
    /// once that cost alone exceeds the best rank so far.
    /// </summary>
    private static ApproachPoint BestAtNode(
        in ConicTrack craft,
        in ConicTrack target,
        double start,
        double nodeAngle,
        int maxTurns,
        int rememberedTurn,
        out int turns,
        out double bestCost)
    {
        // Each lap costs the arc of 12 degrees at the node radius, shared over maxTurns laps. For
        // example, radius 7000 with maxTurns 12 gives about 122 per lap. The first lap already
        // carries two of these.
        double secondPrice = craft.RadiusAtAngle(nodeAngle) * TurnCostAngle * ReferenceTurns /
                             maxTurns;
        double cost = 2 * secondPrice;
        ApproachPoint bestPass = ApproachPoint.None;
        turns = 0;
        bestCost = 0;
        double from = start;
        for (int lap = 1; lap <= maxTurns; lap++)
        {
            ApproachPoint pass = AtAngle(in craft, in target, from, nodeAngle);
            // Dividing the miss distance by the lap makes later laps weigh their distance less. A
            // lap that finds no pass has infinite distance and is only kept as the lap-1 default.
            double jump = cost + pass.Distance / lap;
            if (lap == rememberedTurn)
            {
                // The lap chosen in the last scan gets 15% off its rank, so it stays chosen unless
                // another lap is clearly better.
                jump *= RememberedTurnBonus;
            }

            if (lap == 1 || jump < bestCost)
            {
                bestPass = pass;
                turns = lap;
                bestCost = jump;
            }

            from += craft.Period;
            cost += secondPrice;
            // A rank is never below its lap cost, and that cost only grows, so no later lap can
            // win. The scan still runs at least to the remembered lap.
            if (cost > bestCost && lap >= rememberedTurn)
            {
                return bestPass;
            }
        }

        return bestPass;
    }

    /// <summary>
    /// The closest approach of the two trajectories in a window, sampled and refined in
    /// every bracket where the separation speed turns from closing to parting.
    /// </summary>
    private static ApproachPoint OverWindow(
        in ConicTrack craft,
        in ConicTrack target,
        double start,
        double end,
        double period)
    {
        // The negated comparisons also reject NaN bounds or periods.
        if (!(end > start) || !(period > 0))
        {
            return ApproachPoint.None;
        }

        // Twelve samples per period plus both ends, held within 2..512. For example, a window of
        // two periods gives 26.
        int samples = (int)Math.Clamp((end - start) / period * ReferenceTurns + 2, 2, MaxSamples);
        ApproachPoint[] points = new ApproachPoint[samples];
        int nearest = 0;
        for (int i = 0; i < samples; i++)
        {
            points[i] =
                At(in craft, in target, start + i * (end - start) / (samples - 1));
            if (points[i].Distance < points[nearest].Distance)
            {
                nearest = i;
            }
        }

        // A nearest sample that is already parting has its minimum before it, so the bracket
        // starts one sample earlier.
        if (nearest > 0 && points[nearest].SeparationSpeed > 0)
        {
            nearest--;
        }

        ApproachPoint best = ApproachPoint.None;
        // The nearest bracket is refined first so its distance lets Between drop the other
        // brackets early.
        if (nearest < samples - 1)
        {
            Consider(in craft, in target, in points[nearest], in points[nearest + 1], ref best);
        }

        for (int i = 0; i < samples - 1; i++)
        {
            if (i != nearest)
            {
                Consider(in craft, in target, in points[i], in points[i + 1], ref best);
            }
        }

        return best;
    }

    private static void Consider(
        in ConicTrack craft,
        in ConicTrack target,
        in ApproachPoint closing,
        in ApproachPoint parting,
        ref ApproachPoint best)
    {
        // Only a closing sample followed by a parting one brackets a minimum. NaN speeds fail both
        // tests.
        if (!(closing.SeparationSpeed < 0) || !(parting.SeparationSpeed > 0))
        {
            return;
        }

        // Before any candidate, -1 tells the refinement there is no distance to beat.
        ApproachPoint candidate =
            Between(in craft, in target, closing, parting,
                best.Valid ? best.Distance : -1);
        if (candidate.Valid && candidate.Distance < best.Distance)
        {
            best = candidate;
        }
    }

    /// <summary>
    /// Refines the closest approach between a closing and a parting sample, giving up early
    /// when the first estimate lies more than twice as far as the best found so far.
    /// </summary>
    private static ApproachPoint Between(
        in ConicTrack craft,
        in ConicTrack target,
        ApproachPoint closing,
        ApproachPoint parting,
        double bestSoFar)
    {
        if (closing.Time > parting.Time)
        {
            return ApproachPoint.None;
        }

        // When one end is not closing-to-parting, the nearer end is the answer.
        if (closing.SeparationSpeed > 0 || parting.SeparationSpeed < 0)
        {
            return closing.Distance < parting.Distance ? closing : parting;
        }

        if (AtMinimum(in closing))
        {
            return closing;
        }

        if (AtMinimum(in parting))
        {
            return parting;
        }

        for (int step = 1; step <= MaxRefineSteps; step++)
        {
            // Brackets under 10 s take the estimate as final, without narrowing or further steps.
            bool exact = parting.Time - closing.Time < ShortBracketSeconds;
            // Offsets on opposite sides of the craft mean the target passes by, which the straight
            // line models. Otherwise the cubic is used.
            ApproachPoint estimate = NearlyStraight(in closing, in parting)
                ? Straight(in craft, in target, in closing, in parting, exact)
                : Cubic(in craft, in target, in closing, in parting, exact);
            if (exact || AtMinimum(in estimate))
            {
                return estimate;
            }

            // The estimate replaces the end with the same sign, so the bracket keeps closing at
            // one end and parting at the other. A zero speed replaces the parting end.
            if (estimate.SeparationSpeed < 0)
            {
                closing = estimate;
            }
            else
            {
                parting = estimate;
            }

            // Checked once, on the first estimate only.
            if (step == 1 && bestSoFar > 0 && estimate.Distance > 2 * bestSoFar)
            {
                return ApproachPoint.None;
            }
        }

        // After the step limit is reached, the nearer end is returned.
        return closing.Distance < parting.Distance ? closing : parting;
    }

    private static bool AtMinimum(in ApproachPoint point)
    {
        double speed = Math.Abs(point.SeparationSpeed);
        // For example, at a relative speed of 2000 the ratio test allows up to 0.2, which is
        // looser than the fixed 0.1.
        return speed < MinimumSeparationSpeed || speed < MinimumSeparationRatio * point.RelativeSpeed;
    }

    private static bool NearlyStraight(in ApproachPoint closing, in ApproachPoint parting) =>
        closing.Offset.Dot(parting.Offset) < 0;

    /// <summary>The nearest point of the straight line between the two offsets.</summary>
    private static ApproachPoint Straight(
        in ConicTrack craft,
        in ConicTrack target,
        in ApproachPoint closing,
        in ApproachPoint parting,
        bool exact)
    {
        Vec2D startOffset = closing.Offset;
        Vec2D change = parting.Offset - startOffset;
        double changeSquared = change.Dot(change);
        // This is the fraction that minimises |startOffset + fraction × change|, held to the
        // bracket. With no change, the middle is used.
        double fraction = changeSquared > 0
            ? Math.Clamp(-startOffset.Dot(change) / changeSquared, 0, 1)
            : 0.5;
        double time = closing.Time + fraction * (parting.Time - closing.Time);
        // An estimate within 1% of either end, or NaN, is handed to Narrow unless the bracket is
        // already short.
        if (!exact && (!(fraction > EdgeFraction) || !(fraction < 0.99)))
        {
            return Narrow(in craft, in target, in closing, in parting, time);
        }

        return At(in craft, in target, time);
    }

    /// <summary>
    /// The zero of the separation speed on the cubic through both samples' distances and
    /// separation speeds; the bracket's middle where the cubic offers none inside it.
    /// </summary>
    private static ApproachPoint Cubic(
        in ConicTrack craft,
        in ConicTrack target,
        in ApproachPoint closing,
        in ApproachPoint parting,
        bool exact)
    {
        double span = parting.Time - closing.Time;
        double slope = (parting.Distance - closing.Distance) / span;
        // The Hermite cubic matches both distances and both separation speeds. Its derivative is
        // quadratic·s² + linear·s + constant, with s measured from the closing sample.
        double quadratic = 3 * (parting.SeparationSpeed + closing.SeparationSpeed - 2 * slope) /
                           (span * span);
        double linear = 2 * (3 * slope - parting.SeparationSpeed - 2 * closing.SeparationSpeed) /
                        span;
        double constant = closing.SeparationSpeed;
        double discriminant = linear * linear - 4 * quadratic * constant;
        double middle = 0.5 * (closing.Time + parting.Time);
        if (discriminant < 0)
        {
            return At(in craft, in target, middle);
        }

        double root = Math.Sqrt(discriminant);
        // Both forms compute the root (-linear + root) / (2·quadratic). The first avoids
        // cancellation when linear is positive, and it still holds when quadratic is 0.
        double offset = linear > 0
            ? 2 * constant / (-linear - root)
            : (-linear + root) / (2 * quadratic);
        // A root outside the bracket, or a division that failed, falls back to the middle.
        if (!double.IsFinite(offset) || offset < 0 || offset > span)
        {
            return At(in craft, in target, middle);
        }

        double fraction = offset / span;
        double time = closing.Time + offset;
        if (!exact && (!(fraction > EdgeFraction) || !(fraction < 0.99)))
        {
            return Narrow(in craft, in target, in closing, in parting, time);
        }

        return At(in craft, in target, time);
    }

    /// <summary>
    /// For an estimate near one end of the bracket: steps in from that end, doubling the
    /// step each time, until the separation speed turns or the bracket's middle is reached.
    /// </summary>
    private static ApproachPoint Narrow(
        in ConicTrack craft,
        in ConicTrack target,
        in ApproachPoint closing,
        in ApproachPoint parting,
        double estimate)
    {
        double half = 0.5 * (parting.Time - closing.Time);
        // Stepping starts from whichever end the estimate is nearer.
        bool fromClosing = estimate < closing.Time + half;
        double anchor = fromClosing ? closing.Time : parting.Time;
        // The first step is the estimate's distance from that end, and it is doubled before the
        // first probe.
        double step = fromClosing
            ? Math.Max(0, estimate - closing.Time)
            : Math.Min(0, estimate - parting.Time);
        if (step == 0)
        {
            // For an estimate right on the end, the first probe lands half / 16 in.
            step = (fromClosing ? 1 : -1) * half / 32;
        }

        ApproachPoint probe = ApproachPoint.None;
        for (int i = 0; i < MaxNarrowingSteps; i++)
        {
            step *= 2;
            bool atMiddle = Math.Abs(step) >= half;
            if (atMiddle)
            {
                step = Math.Sign(step) * half;
            }

            probe = At(in craft, in target, anchor + step);
            if (atMiddle)
            {
                break;
            }

            // A probe whose speed has turned lies past the minimum, which bounds it.
            if (fromClosing ? probe.SeparationSpeed > 0 : probe.SeparationSpeed < 0)
            {
                break;
            }

            // Small steps are raised so that, for example, with half at 160 s and an estimate 1 s
            // in, the probes fall at 2, 20, 40, 80 and 160 s.
            if (Math.Abs(step) < half / 16)
            {
                step = Math.Sign(step) * half / 16;
            }
        }

        // After five probes the last one is returned, whether or not its speed turned.
        return probe;
    }
}
