/*
 * Hit-tests a drawn orbit against a screen point. SweepEndTheta and OpenOrbitEndTheta choose the
 * true-anomaly range to sweep. NearestThetaOnArc finds the true anomaly on that arc whose
 * projected screen position lies closest to the point. It samples the arc evenly, refines around
 * the best sample with a golden-section search, and projects every candidate through the camera in
 * DistSqAt.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public static class OrbitScreenHit
{
    public const int DefaultCoarseSamples = 240;

    /// <summary>
    /// End angle for drawing an open orbit. For e = 2 the asymptote is acos(-0.5) = 120 degrees,
    /// and the result is 114 degrees, negated for retrograde motion. When e is 1 or less, the
    /// result is a fixed angle a little under 180 degrees.
    /// </summary>
    public static double OpenOrbitEndTheta(KeplerianElements el)
    {
        if (el.Eccentricity <= 1.0)
            return 178.2 * (Math.PI / 180.0);
        double asymptote = Math.Acos(-1.0 / el.Eccentricity);
        return (el.Prograde ? asymptote : -asymptote) * 0.95;
    }

    /// <summary>
    /// For an ellipse the end is moved so the sweep follows the direction of motion and covers more
    /// than zero and at most a full turn; a null toTheta yields one full revolution. Example:
    /// prograde from 1.0 to 0.5 gives span -0.5, which becomes 2π - 0.5, so the end is about 6.78.
    /// Open orbits keep the end as given.
    /// </summary>
    public static double SweepEndTheta(KeplerianElements el, double fromTheta, double? toTheta)
    {
        double endTheta = toTheta ?? (el.IsElliptic ? fromTheta : OpenOrbitEndTheta(el));
        if (el.IsElliptic)
        {
            double span = el.Prograde ? endTheta - fromTheta : fromTheta - endTheta;
            // C# % keeps the dividend's sign, so a negative span stays negative here and is lifted
            // by the next step.
            span %= 2.0 * Math.PI;
            if (span <= 1e-9)
                span += 2.0 * Math.PI;
            endTheta = el.Prograde ? fromTheta + span : fromTheta - span;
        }

        return endTheta;
    }

    public static double? NearestThetaOnArc(
        KeplerianElements el,
        double fromTheta,
        double endTheta,
        Vec2D frameOffset,
        MapViewCamera camera,
        Vec2D viewportSize,
        Vec2D screenPoint,
        out double distSqPx,
        int coarseSamples = DefaultCoarseSamples)
    {
        distSqPx = double.MaxValue;
        if (coarseSamples < 2)
            return null;

        int bestSampleIndex = 0;
        double bestDistSq = double.MaxValue;
        // Evaluates coarseSamples + 1 evenly spaced points including both ends; on ties the later
        // sample wins.
        for (int i = 0; i <= coarseSamples; i++)
        {
            double distSq = DistSqAt(el, fromTheta, endTheta, frameOffset, camera, viewportSize, screenPoint, i / (double)coarseSamples);
            if (distSq <= bestDistSq)
            {
                bestDistSq = distSq;
                bestSampleIndex = i;
            }
        }

        // Every sample projected to a non-finite screen position.
        if (bestDistSq == double.MaxValue)
            return null;

        // Brackets the refinement one sample either side of the best, clamped to [0, 1]; with 240
        // samples and the best at index 0, that is [0, 1/240].
        double lo = Math.Max(0, bestSampleIndex - 1) / (double)coarseSamples;
        double hi = Math.Min(coarseSamples, bestSampleIndex + 1) / (double)coarseSamples;
        double bestT = bestSampleIndex / (double)coarseSamples;

        const double goldenConjugate = 0.6180339887498949;
        double x1 = hi - (hi - lo) * goldenConjugate;
        double x2 = lo + (hi - lo) * goldenConjugate;
        double f1 = DistSqAt(el, fromTheta, endTheta, frameOffset, camera, viewportSize, screenPoint, x1);
        double f2 = DistSqAt(el, fromTheta, endTheta, frameOffset, camera, viewportSize, screenPoint, x2);
        const double minT = 1e-7;
        const int maxIters = 48;
        // Golden-section search keeps the side with the lower value and stops at a width of 1e-7
        // in t or after 48 rounds.
        for (int iter = 0; iter < maxIters && hi - lo > minT; iter++)
        {
            if (f1 <= f2)
            {
                hi = x2;
                x2 = x1;
                f2 = f1;
                x1 = hi - (hi - lo) * goldenConjugate;
                f1 = DistSqAt(el, fromTheta, endTheta, frameOffset, camera, viewportSize, screenPoint, x1);
            }
            else
            {
                lo = x1;
                x1 = x2;
                f1 = f2;
                x2 = lo + (hi - lo) * goldenConjugate;
                f2 = DistSqAt(el, fromTheta, endTheta, frameOffset, camera, viewportSize, screenPoint, x2);
            }

            // The lowest value seen anywhere is kept, so refinement never returns a point worse
            // than the coarse sample.
            if (f1 < bestDistSq)
            {
                bestDistSq = f1;
                bestT = x1;
            }

            if (f2 < bestDistSq)
            {
                bestDistSq = f2;
                bestT = x2;
            }
        }

        distSqPx = bestDistSq;
        double fullSweep = endTheta - fromTheta;
        // Maps t back linearly onto the swept angle range.
        return fromTheta + fullSweep * bestT;
    }

    private static double DistSqAt(
        KeplerianElements el,
        double fromTheta,
        double endTheta,
        Vec2D frameOffset,
        MapViewCamera camera,
        Vec2D viewportSize,
        Vec2D screenPoint,
        double t)
    {
        double theta = fromTheta + (endTheta - fromTheta) * t;
        Vec2D screen = camera.WorldToScreen(
            OrbitSolver.PositionAtTrueAnomaly(el, theta) + frameOffset,
            viewportSize);
        // Non-finite projections count as infinitely far, so they never become the nearest point.
        if (!double.IsFinite(screen.X) || !double.IsFinite(screen.Y))
            return double.MaxValue;

        double dx = screen.X - screenPoint.X;
        double dy = screen.Y - screenPoint.Y;
        return dx * dx + dy * dy;
    }
}
