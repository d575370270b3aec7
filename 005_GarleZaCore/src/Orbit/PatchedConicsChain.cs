/*
 * Follows a ship along a chain of patched conics to see whether it reaches a target body's sphere
 * of influence and, if not, how close it comes. Walk turns the initial state into elements. Each
 * pass then asks PatchedConicsPredictor for the next SOI exit, SOI entry and surface impact,
 * samples the leg for closest approach, optionally records it as a WalkLeg, and switches to the
 * next primary. The number of passes is capped by TraversalBudgetForBodyCount, and each transition
 * must be accepted by TraversalGuard. ClosestApproachTrueAnomaly reuses the same sampling to
 * report where on a leg the approach happens.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public static partial class PatchedConicsChain
{
    public const int MinimumTraversalBudget = 6;
    public const int LegSampleCount = 64;

    /// <summary>
    /// At least six passes, or one per candidate body: 4 bodies give 6, 20 bodies give 20.
    /// </summary>
    public static int TraversalBudgetForBodyCount(int bodyCount) =>
        Math.Max(MinimumTraversalBudget, bodyCount);

    /// <summary>
    /// Collections come back as they are, with their Count. Any other sequence is copied into a
    /// List once, so later passes re-read the same bodies without re-running it. The copy is also
    /// an IReadOnlyList, which TraversalGuard can index.
    /// </summary>
    internal static IEnumerable<CelestialBody> ReuseOrMaterializeCandidates(
        IEnumerable<CelestialBody> candidates,
        out int count)
    {
        if (candidates is IReadOnlyCollection<CelestialBody> collection)
        {
            count = collection.Count;
            return candidates;
        }

        if (candidates is ICollection<CelestialBody> nongenericCollection)
        {
            count = nongenericCollection.Count;
            return candidates;
        }

        var materialized = new List<CelestialBody>(candidates);
        count = materialized.Count;
        return materialized;
    }

    /// <summary>
    /// ClosestApproach is the distance between the ship's and the target's absolute positions. It
    /// is 0 when the target was reached and positive infinity when no leg was sampled. The
    /// TargetEntry members are set only when ReachedTarget is true.
    /// </summary>
    public sealed class WalkResult
    {
        public required bool ReachedTarget { get; init; }

        public required double ClosestApproach { get; init; }

        public required double ClosestApproachEvalTime { get; init; }

        public CelestialBody? TargetEntryPrimary { get; init; }

        public KeplerianElements? TargetEntryElements { get; init; }
    }

    /// <summary>
    /// One recorded leg; its elements are evaluated with time measured from EpochEvalTime, the
    /// absolute time the leg starts.
    /// </summary>
    public readonly struct WalkLeg(KeplerianElements elements, CelestialBody primary, double epochEvalTime)
    {
        public readonly KeplerianElements Elements = elements;
        public readonly CelestialBody Primary = primary;
        public readonly double EpochEvalTime = epochEvalTime;
    }

    public static WalkResult Walk(
        Vec2D initialPosition,
        Vec2D initialVelocity,
        CelestialBody initialPrimary,
        double startEvalTime,
        CelestialBody target,
        IEnumerable<CelestialBody> allBodies,
        List<WalkLeg>? capturedLegs = null,
        GravityParameters gravity = default)
    {
        KeplerianElements? initial = OrbitSolver.FromStateVector(
            initialPosition,
            initialVelocity,
            gravity.Mu(initialPrimary));
        // The initial state could not be turned into elements, so nothing is walked.
        if (initial == null)
        {
            return new WalkResult
            {
                ReachedTarget = false,
                ClosestApproach = double.PositiveInfinity,
                ClosestApproachEvalTime = startEvalTime
            };
        }

        KeplerianElements currentEl = initial;
        CelestialBody currentPrimary = initialPrimary;
        double currentTime = startEvalTime;
        double closest = double.PositiveInfinity;
        double closestTime = startEvalTime;

        // Same candidate handling as the entry search: the body list is fixed once and the pass
        // budget follows its size.
        IEnumerable<CelestialBody> bodySource = ReuseOrMaterializeCandidates(
            allBodies, out int bodyCount);
        int budget = TraversalBudgetForBodyCount(bodyCount);
        TraversalGuard traversalGuard = new(bodySource);

        for (int iter = 0; iter < budget; iter++)
        {
            PatchedConicsPrediction? prediction = PatchedConicsPredictor.PredictExit(
                currentEl, currentPrimary, currentTime, gravity);
            double? exitOffset = prediction == null ? null : prediction.ExitEvalTime - currentTime;
            PatchedConicsEntry? entry = PatchedConicsPredictor.PredictEntry(
                currentEl, currentPrimary, currentTime, bodySource, exitOffset, gravity);

            bool entryBeforePatchExit = entry != null &&
                                        (prediction == null || entry.EntryEvalTime < prediction.ExitEvalTime);
            double? nextEvent = entryBeforePatchExit
                ? entry!.EntryEvalTime
                : prediction?.ExitEvalTime;

            // An impact before the next transition makes this the last leg: it is sampled only up
            // to the impact time and recorded before the walk ends.
            if (PatchedConicsPredictor.PredictImpactBefore(
                    currentEl, currentPrimary, currentTime, nextEvent) is { } impact)
            {
                UpdateClosestApproachAcrossLeg(
                    currentEl, currentPrimary, target,
                    currentTime, impact.ImpactEvalTime,
                    ref closest, ref closestTime);
                if (capturedLegs == null)
                    break;
                capturedLegs.Add(new WalkLeg(currentEl, currentPrimary, currentTime));
                break;
            }

            // The leg ends at an earlier SOI entry, else at the SOI exit, else after one period
            // for a bounded orbit. An open orbit with neither event ends the walk unsampled.
            bool endsInBoundedOrbit = false;
            double segmentEndTime;
            if (entryBeforePatchExit && entry != null)
            {
                segmentEndTime = entry.EntryEvalTime;
            }
            else if (prediction != null)
            {
                segmentEndTime = prediction.ExitEvalTime;
            }
            else if (currentEl.IsElliptic)
            {
                segmentEndTime = currentTime + currentEl.Period;
                endsInBoundedOrbit = true;
            }
            else
            {
                break;
            }

            UpdateClosestApproachAcrossLeg(
                currentEl, currentPrimary, target,
                currentTime, segmentEndTime,
                ref closest, ref closestTime);

            // Legs are recorded before the target check, so the leg ending in the target's SOI is
            // included.
            capturedLegs?.Add(new WalkLeg(currentEl, currentPrimary, currentTime));

            if (entryBeforePatchExit && entry!.EntryPrimary == target)
            {
                return new WalkResult
                {
                    ReachedTarget = true,
                    ClosestApproach = 0.0,
                    ClosestApproachEvalTime = entry.EntryEvalTime,
                    TargetEntryPrimary = target,
                    TargetEntryElements = entry.EntryElements
                };
            }

            // A bounded orbit with no transition just repeats, and one full period has already
            // been sampled.
            if (endsInBoundedOrbit)
                break;

            if (entryBeforePatchExit && entry != null)
            {
                // A refused transition ends the walk with the closest approach found so far.
                if (!traversalGuard.TryAdvance(
                        currentPrimary, entry.EntryPrimary, currentTime, entry.EntryEvalTime))
                    break;
                currentEl = entry.EntryElements;
                currentPrimary = entry.EntryPrimary;
                currentTime = entry.EntryEvalTime;
                continue;
            }

            if (prediction != null)
            {
                if (!traversalGuard.TryAdvance(
                        currentPrimary, prediction.PostPrimary, currentTime, prediction.ExitEvalTime))
                    break;
                currentEl = prediction.PostElements;
                currentPrimary = prediction.PostPrimary;
                currentTime = prediction.ExitEvalTime;
                continue;
            }

            break;
        }

        return new WalkResult
        {
            ReachedTarget = false,
            ClosestApproach = closest,
            ClosestApproachEvalTime = closestTime
        };
    }

    /// <summary>
    /// Samples LegSampleCount + 1 evenly spaced times from t0 to t1 inclusive and lowers
    /// bestApproach whenever the ship-to-target distance is smaller. With t0 = 100 and t1 = 740,
    /// the samples fall every 10 time units. Empty or reversed ranges, and NaN ends, sample
    /// nothing.
    /// </summary>
    private static void UpdateClosestApproachAcrossLeg(
        KeplerianElements elements,
        CelestialBody primary,
        CelestialBody target,
        double t0,
        double t1,
        ref double bestApproach,
        ref double bestApproachTime)
    {
        if (!(t1 > t0))
            return;

        for (int i = 0; i <= LegSampleCount; i++)
        {
            double time = t0 + (t1 - t0) * i / LegSampleCount;
            // Leg elements are timed from the leg start, hence time - t0; adding the primary's
            // position puts the ship in the same frame as the target.
            Vec2D shipPosInParent = OrbitSolver.StateAtTime(elements, time - t0).Position;
            Vec2D shipAbs = primary.PositionAtTime(time) + shipPosInParent;
            Vec2D tgtAbs = target.PositionAtTime(time);
            double dx = shipAbs.X - tgtAbs.X;
            double dy = shipAbs.Y - tgtAbs.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist < bestApproach)
            {
                bestApproach = dist;
                bestApproachTime = time;
            }
        }
    }

    /// <summary>
    /// Uses the same sampling as the leg update but returns an angle on the ship's conic at the
    /// closest sample: the ship's polar angle around the primary minus the argument of periapsis,
    /// wrapped into (-π, π]. An empty range, or fewer than 1 sample, returns the epoch true
    /// anomaly.
    /// </summary>
    public static double ClosestApproachTrueAnomaly(
        KeplerianElements elements,
        CelestialBody primary,
        CelestialBody target,
        double t0,
        double t1,
        int samples = LegSampleCount)
    {
        double bestTheta = elements.TrueAnomalyAtEpoch;
        if (!(t1 > t0) || samples < 1)
            return Normalize(bestTheta);

        double bestDistSq = double.PositiveInfinity;
        for (int i = 0; i <= samples; i++)
        {
            double time = t0 + (t1 - t0) * i / samples;
            Vec2D shipPosInParent = OrbitSolver.StateAtTime(elements, time - t0).Position;
            Vec2D shipAbs = primary.PositionAtTime(time) + shipPosInParent;
            Vec2D tgtAbs = target.PositionAtTime(time);
            double dx = shipAbs.X - tgtAbs.X;
            double dy = shipAbs.Y - tgtAbs.Y;
            double distSq = dx * dx + dy * dy;
            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                bestTheta = Math.Atan2(shipPosInParent.Y, shipPosInParent.X) - elements.ArgumentOfPeriapsis;
            }
        }

        return Normalize(bestTheta);
    }

    /// <summary>
    /// IEEERemainder yields a value in [-π, π], and -π is moved to π so the range is half-open.
    /// Example: 7 becomes 7 - 2π ≈ 0.717. Non-finite input gives NaN.
    /// </summary>
    private static double Normalize(double theta)
    {
        if (!double.IsFinite(theta))
            return double.NaN;
        double r = Math.IEEERemainder(theta, 2 * Math.PI);
        if (r <= -Math.PI)
            r += 2 * Math.PI;
        return r;
    }

    internal partial struct TraversalGuard
    {
        /// <summary>
        /// Bodies are identified by one bit of a 64-bit mask, so the indexed check only works for
        /// lists of at most 64 bodies.
        /// </summary>
        private const int ExactGuardBodyLimit = 64;

        /// <summary>
        /// Null when the candidates are not an indexable list; TryGetDirectedEdge then never yields
        /// a bit.
        /// </summary>
        private readonly IReadOnlyList<CelestialBody>? _indexedBodies;
        private ulong _seenEntries;
        private ulong _seenExits;
        /// <summary>
        /// Pairs that MatchesRecent compares a transition against.
        /// </summary>
        private CelestialBody? _lastFrom;
        private CelestialBody? _lastTo;
        private CelestialBody? _previousFrom;
        private CelestialBody? _previousTo;

        internal TraversalGuard(IEnumerable<CelestialBody> candidates)
        {
            _indexedBodies = candidates as IReadOnlyList<CelestialBody>;
        }

        /// <summary>
        /// Classifies a transition between a body and its direct parent. Moving from a parent into
        /// its child is an entry, moving from a child up to its parent is an exit, and both are
        /// keyed by the child's index in the list. Bodies that are not directly related, or a child
        /// absent from the list, return false.
        /// </summary>
        private bool TryGetDirectedEdge(
            CelestialBody to,
            CelestialBody from,
            out bool entering,
            out ulong bit)
        {
            entering = false;
            bit = 0;
            IReadOnlyList<CelestialBody>? bodies = _indexedBodies;
            if (bodies == null || bodies.Count > ExactGuardBodyLimit)
                return false;

            CelestialBody body;
            if (to.Parent == from)
            {
                body = to;
                entering = true;
            }
            else if (from.Parent == to)
            {
                body = from;
            }
            else
            {
                return false;
            }

            for (int i = 0; i < bodies.Count; i++)
            {
                if (bodies[i] != body)
                    continue;
                bit = 1UL << i;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the transition repeats either of the two recorded from/to pairs.
        /// </summary>
        private bool MatchesRecent(CelestialBody from, CelestialBody to)
        {
            return (from == _lastFrom && to == _lastTo) ||
                   (from == _previousFrom && to == _previousTo);
        }
    }
}
