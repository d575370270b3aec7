using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public static partial class PatchedConicsPredictor
{
    /// <summary>
    /// The first entry into the zone of one of <paramref name="primary"/>'s direct children within
    /// <paramref name="searchDuration"/> seconds of <paramref name="evalTime"/> (the elements' epoch),
    /// or null. A null duration searches one period, or a hyperbola until it passes the farthest child.
    /// </summary>
    public static PatchedConicsEntry? PredictEntry(
        KeplerianElements elements,
        CelestialBody primary,
        double evalTime,
        IEnumerable<CelestialBody> bodies,
        double? searchDuration,
        GravityParameters gravity = default)
    {
        var children = bodies.Where(b => b != primary && MayEnter(elements, primary, b)).ToList();
        if (children.Count == 0) return null;
        double duration = searchDuration ?? DefaultEntryHorizon(elements, children);
        if (!(duration > 0) || !double.IsFinite(duration)) return null;

        // Long spans get more samples, so one sample never covers much more than a period.
        int samples = EntryCoarseSamples;
        if (elements.IsElliptic && elements.Period > 0)
            samples = (int)Math.Clamp(EntryCoarseSamples * duration / elements.Period, EntryCoarseSamples, 16 * EntryCoarseSamples);
        double step = duration / samples;

        double bestTime = double.PositiveInfinity;
        CelestialBody? bestBody = null;
        foreach (var child in children)
        {
            double soi = child.SoiRadius;
            double Gap(double t) => (Vessel(elements, evalTime, t) - Relative(child, primary, t)).Length - soi;
            double previous = Gap(evalTime);
            for (int i = 1; i <= samples; i++)
            {
                double t0 = evalTime + (i - 1) * step, t1 = evalTime + i * step;
                if (t0 >= bestTime) break;
                double gap = Gap(t1);
                double inside = double.NaN;
                if (gap <= 0 && previous > 0) inside = t1;
                else if (previous > 0 && gap > 0) inside = DipInside(Gap, t0, t1);
                if (!double.IsNaN(inside))
                {
                    double entry = BisectEntry(Gap, t0, inside, soi);
                    if (entry < bestTime) { bestTime = entry; bestBody = child; }
                    break;
                }
                previous = gap;
            }
        }
        if (bestBody == null) return null;

        OrbitState vessel = OrbitSolver.StateAtTime(elements, bestTime - evalTime);
        OrbitState childState = bestBody.StateAtTime(bestTime);
        OrbitState primaryState = primary.StateAtTime(bestTime);
        Vec2D position = vessel.Position - (childState.Position - primaryState.Position);
        Vec2D velocity = vessel.Velocity - (childState.Velocity - primaryState.Velocity);
        KeplerianElements? local = OrbitSolver.FromStateVector(position, velocity, gravity.Mu(bestBody));
        if (local == null) return null;
        return new PatchedConicsEntry
        {
            EntryEvalTime = bestTime,
            EntryTrueAnomalyOnTransfer = OrbitSolver.TrueAnomalyAt(elements, vessel.Position),
            EntryPositionInParent = vessel.Position,
            EntryElements = local,
            EntryPrimary = bestBody,
        };
    }

    private static Vec2D Vessel(KeplerianElements elements, double epoch, double t) =>
        OrbitSolver.StateAtTime(elements, t - epoch).Position;

    private static Vec2D Relative(CelestialBody child, CelestialBody primary, double t) =>
        child.StateAtTime(t).Position - primary.StateAtTime(t).Position;

    /// <summary>A time inside the zone between two outside samples, found by narrowing on the closest pass; NaN when the pass stays outside.</summary>
    private static double DipInside(Func<double, double> gap, double lo, double hi)
    {
        for (int i = 0; i < EntryRefineIters && hi - lo > EntryTimeTol; i++)
        {
            double a = lo + (hi - lo) / 3, b = hi - (hi - lo) / 3;
            double ga = gap(a), gb = gap(b);
            if (ga <= 0) return a;
            if (gb <= 0) return b;
            if (ga < gb) hi = b; else lo = a;
        }
        double mid = 0.5 * (lo + hi);
        return gap(mid) <= 0 ? mid : double.NaN;
    }

    /// <summary>The crossing between <paramref name="outside"/> and <paramref name="inside"/>, taken on the inside.</summary>
    private static double BisectEntry(Func<double, double> gap, double outside, double inside, double soi)
    {
        double tolerance = Math.Max(EntryDistanceTol, EntryRelativeDistanceTol * soi);
        for (int i = 0; i < EntryBisectIters && inside - outside > EntryTimeTol; i++)
        {
            double mid = 0.5 * (outside + inside);
            double g = gap(mid);
            if (g <= 0) inside = mid; else outside = mid;
            // A point just inside the edge is close enough.
            if (g <= 0 && -g <= tolerance) break;
        }
        return inside;
    }

    /// <summary>One period for an ellipse; for a hyperbola, the time to climb past the farthest child's zone.</summary>
    private static double DefaultEntryHorizon(KeplerianElements elements, List<CelestialBody> children)
    {
        if (elements.IsElliptic) return elements.Period;
        double reach = 0;
        foreach (var child in children)
            if (child.ForecastOrbit is { } orbit)
                reach = Math.Max(reach, (orbit.IsElliptic ? orbit.ApoapsisRadius : orbit.PeriapsisRadius) + child.SoiRadius);
        double e = elements.Eccentricity;
        double cosArg = (elements.SemiLatusRectum / reach - 1.0) / e;
        if (!(reach > 0) || cosArg is < -1.0 or > 1.0) return double.NaN;
        double theta = Math.Acos(cosArg) * (elements.Prograde ? 1.0 : -1.0);
        return TimeToTrueAnomalyForward(elements, elements.TrueAnomalyAtEpoch, theta) ?? double.NaN;
    }
}
