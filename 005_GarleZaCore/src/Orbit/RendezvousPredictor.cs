using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Coarse-sample-then-refine search for close approaches between two elliptic orbits over an
/// interval `[searchStartSimTime, searchStartSimTime + lookaheadSeconds]`. Both orbits must live in
/// the same frame.
/// </summary>
public static class RendezvousPredictor
{
    private const int CoarseSamples = 512;
    private const int RefineIterations = 30;
    private const double RefineToleranceSeconds = 0.5;
    private const double PassMergeRiseFactor = 2.0;

    /// <summary>
    /// Scans `[searchStartSimTime, searchStartSimTime + lookaheadSeconds]` for local minima of
    /// vessel↔target separation — one <see cref="RendezvousPass"/> per approach, soonest-first, up
    /// to <paramref name="maxPasses"/>. Minima not separated by a clear rise in separation are
    /// treated as one pass and keep the closer of the two. Returns an empty list for non-elliptic
    /// orbits or an empty window.
    /// </summary>
    public static List<RendezvousPass> UpcomingPasses(
        KeplerianElements vesselOrbit, double vesselEpochSimTime,
        KeplerianElements targetOrbit, double targetEpochSimTime,
        double searchStartSimTime, double lookaheadSeconds,
        int maxPasses = 3)
    {
        var passes = new List<RendezvousPass>();

        if (!vesselOrbit.IsElliptic || !targetOrbit.IsElliptic) return passes;

        if (lookaheadSeconds <= 0 || maxPasses <= 0) return passes;

        // Example: a 3,600 s window gives steps of about 7.03 s across 513 samples, with both ends
        // included.
        double stepSeconds = lookaheadSeconds / CoarseSamples;

        // All coarse samples on the stack; they are needed again to tell passes apart.
        Span<double> separations = stackalloc double[CoarseSamples + 1];
        for (int iSample = 0; iSample <= CoarseSamples; ++iSample)
        {
            double tAbs = searchStartSimTime + (double)iSample * stepSeconds;
            separations[iSample] = Separation(vesselOrbit, vesselEpochSimTime, targetOrbit, targetEpochSimTime, tAbs);
        }

        var motion = new RelativeMotion(
            vesselOrbit, vesselEpochSimTime, targetOrbit, targetEpochSimTime);

        // Only interior samples can be minima, so an approach at either end of the window is not
        // reported. Using ≤ on both sides lets a flat run yield several candidates, which are
        // merged below.
        for (int iSample = 1; iSample < CoarseSamples && passes.Count < maxPasses; ++iSample)
        {
            if (!(separations[iSample] <= separations[iSample - 1] && separations[iSample] <= separations[iSample + 1]))
                continue;

            double lowTime = searchStartSimTime + ((double)iSample * stepSeconds);
            // Refinement stays within one step of the sample and inside the window.
            double searchLow = Math.Max(searchStartSimTime, lowTime - stepSeconds);
            double searchHigh = Math.Min(
                searchStartSimTime + lookaheadSeconds, lowTime + stepSeconds);
            var (tAbs, distance) = ClosestApproachRefiner.Minimize(
                motion, searchLow, searchHigh, RefineIterations, RefineToleranceSeconds);

            // Without a clear rise since the previous pass this is the same valley: keep the closer one.
            if (passes.Count > 0)
            {
                RendezvousPass previous = passes[^1];
                if (!SeparationRisesBetween(separations, searchStartSimTime, stepSeconds,
                        previous.EncounterTime, tAbs, previous.MinDistance, distance))
                {
                    // A replacement is later than all earlier passes, so the list stays
                    // soonest-first. Merged minima do not count toward maxPasses.
                    if (distance < previous.MinDistance)
                        passes[^1] = MakePass(vesselOrbit, vesselEpochSimTime, targetOrbit, targetEpochSimTime, tAbs, distance);
                    continue;
                }
            }

            passes.Add(MakePass(vesselOrbit, vesselEpochSimTime, targetOrbit, targetEpochSimTime, tAbs, distance));
        }

        return passes;
    }

    private static RendezvousPass MakePass(
        KeplerianElements vesselOrbit, double vesselEpochSimTime,
        KeplerianElements targetOrbit, double targetEpochSimTime, double t, double d)
    {
        // The pass takes its states at the refined time, not at the coarse sample time.
        var vs = OrbitSolver.StateAtTime(vesselOrbit, t - vesselEpochSimTime);
        var ts = OrbitSolver.StateAtTime(targetOrbit, t - targetEpochSimTime);
        return new RendezvousPass
        {
            EncounterTime = t,
            VesselPosition = vs.Position,
            TargetPosition = ts.Position,
            MinDistance = d,
            RelativeVelocity = vs.Velocity - ts.Velocity
        };
    }

    /// <summary>
    /// True when the coarse samples between <paramref name="tA"/> and <paramref name="tB"/> rise to
    /// at least <see cref="PassMergeRiseFactor"/> times the larger of the two minimum distances,
    /// i.e. the two minima are distinct passes.
    /// </summary>
    private static bool SeparationRisesBetween(
        ReadOnlySpan<double> samples, double searchStart, double step,
        double tA, double tB, double dA, double dB)
    {
        // Covers samples from at or after tA to at or before tB. With none between them the
        // maximum stays 0, which counts as a rise only when both distances are 0.
        int first = (int)Math.Ceiling((tA - searchStart) / step);
        int last = (int)Math.Floor((tB - searchStart) / step);
        double contributingMax = 0;

        for (int i = Math.Max(first, 0); i <= Math.Min(last, samples.Length - 1); ++i)
        {
            if (samples[i] > contributingMax)
                contributingMax = samples[i];
        }
        // Example: minima of 10 km and 12 km are separate passes only if a sample between them
        // reaches 24 km.
        return contributingMax >= PassMergeRiseFactor * Math.Max(dA, dB);
    }

    private static double Separation(
        KeplerianElements vesselOrbit, double vesselEpoch,
        KeplerianElements targetOrbit, double targetEpoch, double tAbs)
    {
        var ts = OrbitSolver.StateAtTime(targetOrbit, tAbs - targetEpoch);
        var vs = OrbitSolver.StateAtTime(vesselOrbit, tAbs - vesselEpoch);
        double dx = vs.Position.X - ts.Position.X;
        double dy = vs.Position.Y - ts.Position.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // Vessel-minus-target offset and rate at a given sim time, for the closest-approach refiner.
    private readonly struct RelativeMotion(
        KeplerianElements vesselOrbit, double vesselEpoch,
        KeplerianElements targetOrbit, double targetEpoch)
        : IRelativeMotion
    {
        public void At(double t, out Vec2D offset, out Vec2D rate)
        {
            var vs = OrbitSolver.StateAtTime(vesselOrbit, t - vesselEpoch);
            var ts = OrbitSolver.StateAtTime(targetOrbit, t - targetEpoch);
            offset = vs.Position - ts.Position;
            rate = vs.Velocity - ts.Velocity;
        }
    }
}
