/*
 * Finds the cheapest single along-track burn that turns the ship's current elliptic orbit into one
 * passing close to a target near a given pass time. Plan scans a grid of burn times and signed
 * speed changes, refines the best speed by golden-section search, and scores each candidate
 * through Search.Cost. Cost predicts the closest approach inside a window around the pass time.
 * Costs fall into tiers, so any robust close pass beats every near miss, and a burn is built only
 * when the winner lands in the cheapest tier.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

internal static class RendezvousCorrectionPlanner
{
    /// <summary>
    /// Burn times are evalTime plus i/10 of the span to the latest burn, for i from 0 to 9, so the
    /// latest time itself is never sampled.
    /// </summary>
    private const int TimeSamples = 10;
    private const int SpeedSamplesPerSense = 16;
    private const int PassSamples = 16;
    private const int PassRefineIterations = 40;
    private const double PassSearchHalfShare = 0.25;
    /// <summary>
    /// The speed scan spans ±10% of the current orbital speed, but never less than 2 m/s times the
    /// speed factor. At 7,800 m/s that is ±780 in steps of 48.75.
    /// </summary>
    private const double MaximumSpeedFraction = 0.1;
    private const double FullScaleMinimumSearchMetersPerSecond = 2.0;
    /// <summary>
    /// Burns are considered only within the first 80% of the time left before the pass.
    /// </summary>
    private const double LatestShare = 0.8;
    private const double CloseMissCostBase = 1e9;
    private const double CloseMissShare = 0.5;

    /// <summary>
    /// The cheapest along-track correction burn, before <see cref="LatestShare"/> of the time to
    /// <paramref name="passTime"/>, whose new orbit passes the target within the match range there;
    /// null when none does or <paramref name="accept"/> refuses it.
    /// </summary>
    internal static BodyInterceptPrediction? Plan(KeplerianElements orbit, double evalTime,
        KeplerianElements targetOrbit, double targetEpoch, double passTime,
        Func<BodyInterceptPrediction, bool>? accept, double orbitalSpeedFactor)
    {
        // With evalTime 0 and passTime 1000, latest is 800, and samples fall at 0, 80, …, 720. A
        // passTime at or before evalTime, or a NaN, fails the check below.
        double latest = evalTime + LatestShare * (passTime - evalTime);
        if (!(latest > evalTime)) return null;
        var search = new Search(orbit, evalTime, targetOrbit, targetEpoch, passTime);
        // A non-finite or non-positive factor falls back to 1, so the search floor stays at 2 m/s.
        double factor = double.IsFinite(orbitalSpeedFactor) && orbitalSpeedFactor > 0 ? orbitalSpeedFactor : 1.0;
        double bestTime = double.NaN, bestDeltaV = 0, bestCost = double.PositiveInfinity;
        for (int i = 0; i < TimeSamples; i++)
        {
            double time = evalTime + (latest - evalTime) * i / TimeSamples;
            double speed = OrbitSolver.StateAtTime(orbit, time - evalTime).Velocity.Length;
            double range = Math.Max(speed * MaximumSpeedFraction, FullScaleMinimumSearchMetersPerSecond * factor);
            double step = range / SpeedSamplesPerSense;
            for (int k = -SpeedSamplesPerSense; k <= SpeedSamplesPerSense; k++)
            {
                double deltaV = k * step;
                double cost = search.Cost(time, deltaV);
                if (cost < bestCost) (bestCost, bestTime, bestDeltaV) = (cost, time, deltaV);
            }
            // Each sample's best sample speed is refined one step either side.
            double refined = GoldenSection.MinimizeArgument(new DeltaVCost(search, time), bestDeltaV - step, bestDeltaV + step, 30, 0.01);
            double refinedCost = search.Cost(time, refined);
            // bestDeltaV may come from an earlier time sample, so the refined value replaces it
            // only when this time sample already holds the overall best.
            if (bestTime == time && refinedCost < bestCost) (bestCost, bestDeltaV) = (refinedCost, refined);
        }
        // Only a robust pass inside the sphere (below the close-miss tier) is worth flying.
        if (double.IsNaN(bestTime) || !(bestCost < CloseMissCostBase)) return null;
        // Build reruns the pass prediction for the winner, and accept can still veto the result.
        var burn = search.Build(bestTime, bestDeltaV);
        return burn != null && (accept == null || accept(burn)) ? burn : null;
    }

    /// <summary>
    /// Fixes the burn time so the one-dimensional minimizer varies only deltaV.
    /// </summary>
    private readonly struct DeltaVCost : IScalarCost
    {
        private readonly Search search;
        private readonly double time;

        public DeltaVCost(Search search, double time)
        {
            this.search = search;
            this.time = time;
        }

        public double Evaluate(double deltaV) => search.Cost(time, deltaV);
    }

    private readonly struct Search
    {
        private readonly KeplerianElements orbit;
        private readonly double evalTime;
        private readonly KeplerianElements targetOrbit;
        private readonly double targetEpoch;
        private readonly double passTime;

        public Search(
            KeplerianElements orbit,
            double evalTime,
            KeplerianElements targetOrbit,
            double targetEpoch,
            double passTime) {
            this.orbit = orbit;
            this.evalTime = evalTime;
            this.targetOrbit = targetOrbit;
            this.targetEpoch = targetEpoch;
            this.passTime = passTime;
        }

        public double Cost(double time, double deltaV)
        {
            // Changes under 0.2 are never chosen, which also rules out the k = 0 sample.
            if (Math.Abs(deltaV) < 0.2)
            {
                return double.PositiveInfinity;
            }

            (double EncounterTime, double MissDistance) pass = Pass(time, deltaV) ?? (double.PositiveInfinity, double.PositiveInfinity);
            // A missing pass scores infinity. A miss beyond 12,500, or a NaN miss, scores 1e15
            // plus the miss, which is the worst finite tier.
            if (!(pass.MissDistance <= 12500.0))
            {
                return 1e15 + pass.MissDistance;
            }

            // Below 2,500, the line Build marks as InSoi, the cost is just the burn size, so the
            // cheapest burn wins. A miss up to 12,500 costs 1e9 plus the miss, which Plan then
            // rejects.
            double inSoiCost = pass.MissDistance < 2500.0 ? Math.Abs(deltaV) : CloseMissCostBase + pass.MissDistance;
            const double epsilon = 0.05;
            // Nudging deltaV by 0.05 either way must still pass within 25,000. Otherwise the cost
            // jumps to 1e12 above every robust candidate.
            if (!WithinMatchRange(time, deltaV - epsilon) || !WithinMatchRange(time, deltaV + epsilon))
            {
                return 1e12 + inSoiCost;
            }

            return inSoiCost;
        }

        private bool WithinMatchRange(double time, double deltaV)
        {
            return Pass(time, deltaV) is (_, var miss) && miss <= 25000.0;
        }

        public BodyInterceptPrediction? Build(double time, double deltaV)
        {
            OrbitState burn;
            KeplerianElements? after = After(time, deltaV, out burn);
            if (after == null || Pass(time, deltaV) is not var (encounter, miss))
            {
                return null;
            }

            Vec2D shipAtPass = OrbitSolver.StateAtTime(after, encounter - time).Position;
            return new BodyInterceptPrediction
            {
                BurnTime = time,
                BurnPosition = burn.Position,
                EncounterTime = encounter,
                EncounterPosition = shipAtPass,
                TargetPosition = OrbitSolver.StateAtTime(targetOrbit, encounter - targetEpoch).Position,
                MissDistance = miss,
                InSoi = miss < 2500.0,
                BurnDeltaV = deltaV,
                Objective = BurnObjective.ApsisRadius(CorrectionScan.MovedApsis(after, burn.Position.Length)),
                TransferOrbit = after,
                TransferArrivalTrueAnomaly = OrbitSolver.TrueAnomalyAt(after, shipAtPass),
                IsCourseCorrection = true,
            };
        }

        private KeplerianElements? After(double time, double deltaV, out OrbitState state)
        {
            // The ship's elements are timed from evalTime, while the post-burn orbit is later
            // timed from the burn itself.
            state = OrbitSolver.StateAtTime(orbit, time - evalTime);
            if (CorrectionScan.AfterBurn(state.Velocity, deltaV) is not Vec2D burnVelocity)
            {
                return null;
            }

            KeplerianElements? elements = OrbitSolver.FromStateVector(state.Position, burnVelocity, orbit.Mu);
            // Only an elliptic result is kept. A hyperbolic or failed conversion makes Pass return
            // null and the cost infinite.
            return elements is { IsElliptic: true } ? elements : null;
        }

        private (double Time, double Miss)? Pass(double time, double deltaV)
        {
            OrbitState burn;
            KeplerianElements? after = After(time, deltaV, out burn);
            if (after == null)
            {
                return null;
            }

            // With a post-burn period of 5,400 s, half is 1,350 s, the window spans 2,700 s, and
            // samples fall every 168.75 s.
            double half = PassSearchHalfShare * after.Period;
            // The window cannot open before the burn, because the post-burn orbit only describes
            // motion after it.
            double windowStart = Math.Max(time, passTime - half);
            double windowEnd = passTime + half;
            if (!(windowEnd > windowStart))
            {
                return null;
            }

            double step = (windowEnd - windowStart) / PassSamples;
            double seed = windowStart;
            double seedMiss = double.PositiveInfinity;
            for (int i = 0; i <= PassSamples; i++)
            {
                double t = windowStart + (i * step);
                double miss = Separation(after, time, t);
                if (miss < seedMiss)
                {
                    seedMiss = miss;
                    seed = t;
                }
            }

            (double Time, double Miss) refined = ClosestApproachRefiner.Minimize(
                new RelativeMotion(this, after, time),
                Math.Max(windowStart, seed - step),
                Math.Min(windowEnd, seed + step),
                PassRefineIterations,
                0.001);
            // The refiner searches one sample step either side of the seed, clamped to the window.
            // Its answer is used only if it is no worse than the seed.
            return refined.Miss <= seedMiss ? refined : (seed, seedMiss);
        }

        public double Separation(KeplerianElements after, double burnTime, double t)
        {
            return (OrbitSolver.StateAtTime(after, t - burnTime).Position - OrbitSolver.StateAtTime(targetOrbit, t - targetEpoch).Position).Length;
        }

        public void Relative(KeplerianElements after, double burnTime, double t, out Vec2D offset, out Vec2D rate)
        {
            OrbitState shipAt = OrbitSolver.StateAtTime(after, t - burnTime);
            OrbitState targetAt = OrbitSolver.StateAtTime(targetOrbit, t - targetEpoch);
            offset = shipAt.Position - targetAt.Position;
            rate = shipAt.Velocity - targetAt.Velocity;
        }
    }

    /// <summary>
    /// Binds one post-burn orbit and its burn time, so ClosestApproachRefiner can ask for relative
    /// offset and rate at any t.
    /// </summary>
    private readonly struct RelativeMotion : IRelativeMotion
    {
        private readonly Search search;
        private readonly KeplerianElements after;
        private readonly double burnTime;

        public RelativeMotion(Search search, KeplerianElements after, double burnTime)
        {
            this.search = search;
            this.after = after;
            this.burnTime = burnTime;
        }

        public void At(double t, out Vec2D offset, out Vec2D rate)
        {
            search.Relative(after, burnTime, t, out offset, out rate);
        }
    }
}
