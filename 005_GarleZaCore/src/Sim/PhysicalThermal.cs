/*
 * Advances each vessel part's temperature over a time step by sampling the thermal environment and
 * integrating each part's heat balance. The environment covers direct, reflected and infrared flux
 * plus gas. Apply either takes one sample at the vessel's current state or, when the rails match
 * that state, walks the Keplerian trajectory. CatchUp splits a long elapsed interval into averaged
 * older slices and a resolved recent slice. Along rails, a long orbit above the atmosphere is
 * averaged over its last period; otherwise the sample count follows radiative time constants and
 * body relevance, and one sampled period may be replayed across many orbits. Temperatures live in
 * a per-thread Workspace that must be filled by Workspace.Load, advanced, and then written back
 * with Store, which also runs Sync.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim
{
    public static class PhysicalThermal
    {
        /// <summary>
        /// Caps the number of older slices in CatchUp and sets the number of orbit samples averaged
        /// in the long-orbit branch of AlongRails.
        /// </summary>
        private const int MaxAveragedCatchUpSteps = 32;
        /// <summary>
        /// Per-thread switch read through OrbitFoldDisabled; while it is true, TryFoldOrbits
        /// returns false before doing any work.
        /// </summary>
        [ThreadStatic] private static bool _orbitFoldDisabled;
        /// <summary>
        /// Counts, per thread, the fold passes that got past every bail-out in TryFoldOrbits and
        /// were actually applied.
        /// </summary>
        [ThreadStatic] internal static int DebugFoldedTicks;
        /// <summary>
        /// A fold is refused when fewer than this many samples would cover one orbital period.
        /// </summary>
        private const int MinFoldSamplesPerOrbit = 16;
        /// <summary>
        /// Sub-samples averaged for each rough fold; the same count weighs the refinement in the
        /// cost check of TryFoldOrbits.
        /// </summary>
        private const int FoldRefineSamples = 8;
        /// <summary>
        /// Scales the apoapsis angular rate times the fold step into the angle passed to
        /// ThermalRelevance.CanHoldBodies.
        /// </summary>
        private const double FoldStarTurnStepFraction = 1.0 / 4.0;
        /// <summary>
        /// Added to the turn bound in MarkShadowEdges, so a sample that only ties with the
        /// shadow-edge margin still counts as rough.
        /// </summary>
        private const double ShadowMarginSlackRadians = 1e-6;
        /// <summary>
        /// Thread-static, so each thread grows and reuses its own fold arrays without sharing them.
        /// </summary>
        [ThreadStatic] private static FoldScratch _foldScratch;

        /// <summary>
        /// Parallel arrays indexed by fold number: one sampled position, gravity, speed,
        /// environment and rough flag per fold.
        /// </summary>
        private sealed class FoldScratch
        {
            public ThermalEnvironmentSample[] Environment = Array.Empty<ThermalEnvironmentSample>();
            public Vec2D[] Position = Array.Empty<Vec2D>();
            public double[] Gravity = Array.Empty<double>();
            public double[] Speed = Array.Empty<double>();
            public bool[] Rough = Array.Empty<bool>();

            /// <summary>
            /// Grows all five arrays together and never shrinks them. Old contents are not cleared,
            /// so callers must write entries 0 to count-1 before reading them: TryFoldOrbits fills
            /// Position, Gravity and Speed, and MarkShadowEdges clears Rough.
            /// </summary>
            public static FoldScratch For(int count)
            {
                FoldScratch s = _foldScratch ??= new FoldScratch();
                if (s.Environment.Length < count)
                {
                    // Doubling keeps regrowth rare; for example, a length of 16 asked for 20
                    // becomes 32.
                    int n = Math.Max(count, 2 * s.Environment.Length);
                    s.Environment = new ThermalEnvironmentSample[n];
                    s.Position = new Vec2D[n];
                    s.Gravity = new double[n];
                    s.Speed = new double[n];
                    s.Rough = new bool[n];
                }
                return s;
            }
        }

        /// <summary>
        /// Shortest default sample length. By default a step of dt gets ceil(dt / 20) samples,
        /// capped at MaxSamples: 600 s gives 30 samples, 10000 s gives 500, clamped to 256.
        /// </summary>
        private const double MinSampleSeconds = 20.0;
        private const int MaxSamples = 256;
        /// <summary>
        /// Above the atmosphere, samples are spaced at one eighth of the parts' shortest radiative
        /// time constant.
        /// </summary>
        private const double TimeConstantStepFraction = 1.0 / 8.0;

        /// <summary>
        /// Relevant returns this shared list itself, so each call on the same thread overwrites the
        /// previous result; every caller here finishes with one result before the next call.
        /// </summary>
        [ThreadStatic] private static List<CelestialBody> _relevantScratch;

        /// <summary>
        /// True when the body has radiation data or an atmosphere profile; a null Atmosphere yields
        /// false through the null-conditional.
        /// </summary>
        public static bool UsesPhysicalEnvironment(CelestialBody body)
            => body.Radiation != null || body.Atmosphere?.Profile != null;

        /// <summary>
        /// Returns whether no breakable part is over its limit after the step. It loads the
        /// workspace, advances it, and stores it back to the vessel in that order.
        /// </summary>
        public static bool Apply(Vessel vessel, double dt, double time,
            IBodyMotionSource motion, IReadOnlyList<CelestialBody> stars,
            IReadOnlyList<CelestialBody> bodies, bool aerodynamicHeating, double? trajectorySimTime = null)
        {
            RailsState rails = vessel.Rails;
            // The trajectory path is taken only for steps over 1 s without aerodynamic heating,
            // with a trajectory time supplied, and with rails that orbit the vessel's primary and
            // whose signatures match the current position and velocity exactly. Otherwise the
            // whole dt is one sample at the current position and speed.
            bool alongRails = dt > 1.0 && !aerodynamicHeating && trajectorySimTime.HasValue
                && rails != null && ReferenceEquals(rails.Parent, vessel.PrimaryBody)
                && rails.PositionSignature.Equals(vessel.State.PrecisePosition)
                && rails.VelocitySignature.Equals(vessel.State.Velocity);
            Workspace work = Workspace.Load(vessel);
            bool result = alongRails
                ? AlongRails(vessel, work, vessel.PrimaryBody, rails, dt, time, trajectorySimTime!.Value,
                    motion, stars, bodies)
                : ApplySample(vessel, work, vessel.PrimaryBody, dt, time, motion, stars, bodies,
                    aerodynamicHeating, vessel.State.Position, vessel.State.Velocity.Length);
            work.Store(vessel);
            return result;
        }

        /// <summary>
        /// Interval length beyond which an orbit is averaged rather than phase-resolved: the larger
        /// of 5120 s and four periods. For example, a 1800 s period gives 7200 s and a 600 s period
        /// gives 5120 s. Non-elliptic orbits get infinity, so they are never averaged.
        /// </summary>
        private static double PhaseResolvedLimitSeconds(KeplerianElements elements)
        {
            if (!elements.IsElliptic) return double.PositiveInfinity;
            return Math.Max(5120.0, 4.0 * elements.Period);
        }

        /// <summary>
        /// Brings temperatures up to date over elapsed seconds that end at trajectoryEnd and
        /// ephemerisEnd. The last recentOrbits periods, or all of elapsed for a non-elliptic orbit,
        /// form the recent slice, which is applied last. Anything older is applied first, in
        /// forward time order, so the slices tile the interval without gaps.
        /// </summary>
        internal static void CatchUp(Vessel vessel, RailsState rails, double elapsed, double trajectoryEnd, double ephemerisEnd, double recentOrbits,
            IBodyMotionSource motion, IReadOnlyList<CelestialBody> stars, IReadOnlyList<CelestialBody> bodies)
        {
            // The negated comparison also rejects a NaN elapsed.
            if (!(elapsed > 0.0) || vessel.Blueprint == null) return;
            Workspace work = Workspace.Load(vessel);
            KeplerianElements elements = rails.Elements;
            double recentSeconds = elements.IsElliptic
                ? Math.Min(elapsed, recentOrbits * elements.Period)
                : elapsed;
            double olderSeconds = elapsed - recentSeconds;
            double phaseLimit = PhaseResolvedLimitSeconds(elements);
            CelestialBody primary = rails.Parent;
            // Example: an older span of 100000 s with a phase limit of 7200 s gives floor(13.9) =
            // 13 slices, never more than 32. An older span shorter than the limit gives 0 slices
            // and a single resolved AlongRails call instead.
            int olderSteps = olderSeconds > 0.0
                ? (int)Math.Min(MaxAveragedCatchUpSteps, Math.Floor(olderSeconds / phaseLimit)) : 0;
            if (olderSeconds > 0.0 && olderSteps < 1)
                AlongRails(vessel, work, primary, rails, olderSeconds, ephemerisEnd - elapsed, trajectoryEnd - elapsed,
                    motion, stars, bodies, resolveParts: true);
            else if (olderSteps > 0)
            {
                // Because of the floor, each slice is at least the phase limit long. When it ties
                // exactly, it is nudged to the next representable double above the limit so that
                // AlongRails' strict dt > limit test picks the averaged branch.
                double slice = olderSeconds / olderSteps;
                if (!(slice > phaseLimit))
                    slice = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(phaseLimit) + 1);
                for (int step = 0; step < olderSteps; step++)
                {
                    // Offset back from the interval end to this slice's start. Slices are spaced
                    // olderSeconds / olderSteps apart, so the last one ends exactly where the
                    // recent slice begins at recentSeconds before the end.
                    double end = elapsed - step * (olderSeconds / olderSteps);
                    AlongRails(vessel, work, primary, rails, slice, ephemerisEnd - end, trajectoryEnd - end,
                        motion, stars, bodies, resolveParts: true);
                }
            }
            // The recent slice starts recentSeconds before the end and runs up to it, so the
            // latest orbits are resolved sample by sample.
            AlongRails(vessel, work, primary, rails, recentSeconds, ephemerisEnd - recentSeconds, trajectoryEnd - recentSeconds,
                motion, stars, bodies, resolveParts: true);
            work.Store(vessel);
        }

        /// <summary>
        /// Advances the workspace along the rails from trajectoryStart for dt. In the long-orbit
        /// branch, an elliptic orbit longer than the phase limit whose periapsis clears the
        /// atmosphere is replaced by one step in the averaged flux of its last period. Gas is
        /// default, and gravity and speed are zero. All environment samples use the bodies'
        /// positions at time + dt.
        /// </summary>
        private static bool AlongRails(Vessel vessel, Workspace work, CelestialBody primary, RailsState rails,
            double dt, double time, double trajectoryStart,
            IBodyMotionSource motion, IReadOnlyList<CelestialBody> stars, IReadOnlyList<CelestialBody> bodies,
            bool resolveParts = false)
        {
            KeplerianElements elements = rails.Elements;
            if (elements.IsElliptic && dt > PhaseResolvedLimitSeconds(elements)
                && elements.PeriapsisRadius >= primary.AtmosphereOuterRadius)
            {
                Vec2D startOffset = rails.CarriedOffset0;
                double offsetLength = startOffset.Length;
                // The radius range is widened by the carried offset's length so that relevance
                // covers the vessel's actual distance from the primary.
                IReadOnlyList<CelestialBody> relevant = Relevant(primary, bodies, stars,
                    Math.Max(0.0, elements.PeriapsisRadius - offsetLength), elements.ApoapsisRadius + offsetLength);
                double direct = 0.0, reflected = 0.0, infrared = 0.0;
                const int averagedSteps = MaxAveragedCatchUpSteps;
                for (int step = 0; step < averagedSteps; step++)
                {
                    // Midpoints of an equal division of the last orbit before the interval ends.
                    double simTime = trajectoryStart + dt - elements.Period * (step + 0.5) / averagedSteps;
                    // Example with 32 steps: step 0 lands period/64 before the end of the
                    // interval, and step 31 lands 63/64 of a period before it.
                    OrbitState state = rails.StateAt(simTime);
                    ThermalEnvironmentSample environment = PlanetaryEnvironment.Sample(
                        primary, state.Position, time + dt, motion, stars, relevant);
                    direct += environment.DirectSolarWPerM2;
                    reflected += environment.ReflectedSolarWPerM2;
                    infrared += environment.InfraredWPerM2;
                }
                bool ok = ApplyEnvironment(vessel, work, primary, dt,
                    new ThermalEnvironmentSample(direct / averagedSteps, reflected / averagedSteps,
                        infrared / averagedSteps, default), false, 0.0, 0.0);
                // Copies the uniform classes' temperatures back into the per-part array before the
                // caller continues.
                work.Sync();
                return ok;
            }

            int steps = (int)Math.Clamp(Math.Ceiling(dt / MinSampleSeconds), 1, MaxSamples);
            IReadOnlyList<CelestialBody> relevantBodies = bodies;
            bool resolveHere = false;
            double relevanceRMin = 0.0, relevanceRMax = 0.0, partStepSeconds = 0.0;
            // When no radius range can be found, the defaults stand: all bodies are relevant,
            // ceil(dt / 20) samples are taken, and no fold is tried.
            if (bodies != null && stars != null && ThermalRelevance.TryRadiusRange(
                rails.Elements, rails.StateAt(trajectoryStart), rails.StateAt(trajectoryStart + dt), dt,
                out double radiusMinimum, out double radiusMaximum, out double starTurnRate))
            {
                Vec2D startOffset = rails.CarriedOffset0;
                double offsetLength = startOffset.Length;
                radiusMinimum = Math.Max(0.0, radiusMinimum - offsetLength);
                radiusMaximum = radiusMaximum + offsetLength;
                // The default sample count becomes the ceiling that the radiative pacing below may
                // not exceed.
                int maxSteps = steps;
                int resolveSteps = 1;
                // Wholly above the atmosphere, radiation alone sets the pace of the parts.
                if (radiusMinimum > primary.AtmosphereOuterRadius)
                {
                    double peakFlux = ThermalRelevance.PeakFlux(
                        primary, radiusMinimum, radiusMaximum, bodies, stars);
                    // Example: a 400 s shortest time constant gives 50 s steps, so a 3600 s pass
                    // drops from 180 to 72 samples.
                    double shortestTimeConstant = ShortestTimeConstant(work, peakFlux);
                    // Step at a fraction of the shortest radiative time constant, never below
                    // the minimum sample length.
                    double stepSeconds = Math.Max(MinSampleSeconds,
                        shortestTimeConstant * TimeConstantStepFraction);
                    steps = (int)Math.Clamp(Math.Ceiling(dt / stepSeconds), 1, maxSteps);
                    resolveHere = true;
                    // Only in catch-up does resolveSteps rise to about one sample per shortest
                    // time constant. That value sets the floor for the star-only reduction below.
                    if (resolveParts && shortestTimeConstant > 0.0)
                        resolveSteps = (int)Math.Clamp(Math.Ceiling(dt / shortestTimeConstant), 1, maxSteps);
                    partStepSeconds = stepSeconds;
                }
                IReadOnlyList<CelestialBody> relevant = Relevant(primary, bodies, stars, radiusMinimum, radiusMaximum,
                    new ThermalRelevance.Pass(rails, trajectoryStart, time, dt, motion, dt / steps));
                relevantBodies = relevant;
                // If only the primary star matters, the count may drop to what the star's apparent
                // turn needs, but not below resolveSteps. If the primary itself is relevant, the
                // count rises toward PhaseSamples, but never above maxSteps.
                if (ThermalRelevance.SeesOnlyPrimaryStar(primary, radiusMinimum, relevant, stars))
                    steps = Math.Min(steps, Math.Max(resolveSteps, ThermalRelevance.StellarSamples(starTurnRate)));
                else if (Contains(relevant, primary))
                    steps = Math.Max(steps, Math.Min(maxSteps,
                        ThermalRelevance.PhaseSamples(dt, rails.Elements)));
                relevanceRMin = radiusMinimum;
                relevanceRMax = radiusMaximum;
            }
            // Folding is tried only in the above-atmosphere case, where partStepSeconds has been
            // set.
            if (resolveHere && TryFoldOrbits(vessel, work, primary, rails, dt, time, trajectoryStart,
                    motion, stars, relevantBodies, relevanceRMin, relevanceRMax, steps, partStep: partStepSeconds,
                    out bool foldedStayedSafe))
            {
                work.Sync();
                return foldedStayedSafe;
            }
            // Plain pass: each sub-step is sampled at its midpoint in both trajectory time and
            // environment time. safe keeps the result of the latest sub-step, which is the state
            // at the end of dt.
            double step2 = dt / steps;
            bool safe = false;
            for (int step = 0; step < steps; step++)
            {
                double t = (step + 0.5) * step2;
                OrbitState state = rails.StateAt(trajectoryStart + t);
                safe = ApplySample(vessel, work, primary, step2, time + t, motion, stars, relevantBodies,
                    false, state.Position, state.Velocity.Length);
            }
            work.Sync();
            return safe;
        }

        internal static bool OrbitFoldDisabled { get => _orbitFoldDisabled; set => _orbitFoldDisabled = value; }

        /// <summary>
        /// When dt spans more than one period, samples one period into folds equal chords and
        /// replays those environments across the whole number of fold steps that fit in dt. The
        /// leftover fragment is applied first. It returns false, leaving the workspace untouched,
        /// whenever a precondition or the cost check fails, and the caller then runs the plain
        /// pass.
        /// </summary>
        private static bool TryFoldOrbits(Vessel vessel, Workspace work, CelestialBody primary, RailsState rails,
            double dt, double time, double trajectoryStart, IBodyMotionSource motion,
            IReadOnlyList<CelestialBody> stars, IReadOnlyList<CelestialBody> bodies,
            double rMin, double rMax, int steps, double partStep, out bool noneOverLimit)
        {
            noneOverLimit = false;
            KeplerianElements elements = rails.Elements;
            double period = elements.Period;
            if (OrbitFoldDisabled || rails.IsCarried || !elements.IsElliptic || !double.IsFinite(period) || !(dt > period))
                return false;
            // The whole radius range must lie above the atmosphere and inside the sphere of
            // influence.
            if (!(rMin > primary.AtmosphereOuterRadius) || !(rMax < primary.SoiRadius)) return false;
            // Folds keep the plain pass's sample density for one period. For example, 256 steps, a
            // 1800 s period and dt of 20000 s give ceil(23.04) = 24 folds of 75 s each. That
            // leaves 266 whole steps and a 50 s remainder.
            int folds = (int)Math.Ceiling(steps * period / dt);
            if (folds < MinFoldSamplesPerOrbit || folds >= steps) return false;
            double foldStep = period / folds;
            // A fold chord may not be longer than the radiative step chosen for the parts.
            if (!(foldStep <= partStep)) return false;
            int whole = (int)Math.Floor(dt / foldStep);
            if (whole < folds) return false;

            // Every fold and sub-sample reads the bodies at the interval end, so moving bodies are
            // frozen for the pass.
            double time0 = time + dt;
            double rApoapsis = elements.ApoapsisRadius;
            // h = sqrt(mu * p), and h / rApoapsis² is the orbit's angular rate at apoapsis.
            double specificAngularMomentum = Math.Sqrt(elements.Mu * elements.SemiLatusRectum);
            double angularVelocityBound = specificAngularMomentum / (rApoapsis * rApoapsis);
            if (!ThermalRelevance.CanHoldBodies(primary, rMin, rMax, bodies, stars, time, dt, motion,
                    FoldStarTurnStepFraction * angularVelocityBound * foldStep)) return false;

            double rest = dt - whole * foldStep;
            // Leading fragment keeps the catch-up's own trajectory start instead of shifting it.
            double foldStart = trajectoryStart + rest;
            FoldScratch scratch = FoldScratch.For(folds);
            for (int k = 0; k < folds; k++)
            {
                OrbitState state = rails.StateAt(foldStart + (k + 0.5) * foldStep);
                double radius = state.Position.Length;
                scratch.Position[k] = state.Position;
                // Zero radius yields zero gravity instead of a division by zero.
                scratch.Gravity[k] = radius > 0.0 ? primary.Mu / (radius * radius) : 0.0;
                scratch.Speed[k] = state.Velocity.Length;
            }
            // Folds whose chord may cross a shadow edge are refined by sub-sampling; the others
            // use their midpoint alone.
            int refinedFolds = MarkShadowEdges(primary, elements, stars, time0, motion, scratch.Position,
                folds, halfStep: 0.5 * foldStep, scratch.Rough);
            // Give up when the refinement would cost as many samples as the plain pass.
            if (folds + refinedFolds * FoldRefineSamples >= steps) return false;

            ThermalEnvironmentSample[] environment = scratch.Environment;
            for (int k = 0; k < folds; k++)
            {
                if (!scratch.Rough[k])
                {
                    environment[k] = PlanetaryEnvironment.Sample(primary, scratch.Position[k], time0,
                        motion, stars, bodies);
                    continue;
                }
                // Rough folds average the fluxes of several sub-samples; the gas sample is taken
                // from the first of them.
                double direct = 0.0, reflected = 0.0, infrared = 0.0;
                AtmosphereSample gas = default;
                for (int j = 0; j < FoldRefineSamples; j++)
                {
                    Vec2D position = rails.StateAt(foldStart + (k + (j + 0.5) / FoldRefineSamples) * foldStep).Position;
                    ThermalEnvironmentSample sample = PlanetaryEnvironment.Sample(primary, position, time0,
                        motion, stars, bodies);
                    direct += sample.DirectSolarWPerM2;
                    reflected += sample.ReflectedSolarWPerM2;
                    infrared += sample.InfraredWPerM2;
                    if (j == 0) gas = sample.Gas;
                }
                environment[k] = new ThermalEnvironmentSample(direct / FoldRefineSamples,
                    reflected / FoldRefineSamples, infrared / FoldRefineSamples, gas);
            }

            DebugFoldedTicks++;
            // The leftover fragment is one sample at its midpoint position, with the environment
            // read at time0.
            if (rest > 0.0)
            {
                OrbitState state = rails.StateAt(trajectoryStart + 0.5 * rest);
                noneOverLimit = ApplySample(vessel, work, primary, rest, time0, motion, stars, bodies,
                    false, state.Position, state.Velocity.Length);
            }
            // Replay step w has its midpoint a whole number of periods after fold w % folds, so
            // both share the same orbital phase. For example, with 24 folds, step 30 reuses fold
            // 6.
            for (int w = 0; w < whole; w++)
            {
                int r = w % folds;
                noneOverLimit = ApplyEnvironment(vessel, work, primary, foldStep, environment[r],
                    false, scratch.Gravity[r], scratch.Speed[r]);
            }
            return true;
        }

        /// <summary>
        /// Marks the samples where a heat-radiating star other than the primary could be partly
        /// eclipsed by the primary within half a fold chord. It returns the number of samples
        /// marked. A primary without a positive radius marks nothing, while a grazing or unbounded
        /// orbit, or a star that the orbit may come within a star radius of, marks every sample.
        /// </summary>
        private static int MarkShadowEdges(CelestialBody primary, KeplerianElements elements,
            IReadOnlyList<CelestialBody> stars, double time, IBodyMotionSource motion,
            Vec2D[] positions, int count, double halfStep, bool[] rough)
        {
            Array.Clear(rough, 0, count);
            double rbody = primary.Radius;
            double rPeriapsis = elements.PeriapsisRadius;
            double rApoapsis = elements.ApoapsisRadius;
            double h = Math.Sqrt(elements.Mu * elements.SemiLatusRectum);
            if (!(rbody > 0.0)) return 0;
            // An orbit grazing the primary, or an unbounded one, is refined everywhere.
            if (!(rPeriapsis > rbody) || !(h > 0.0) || !double.IsFinite(rApoapsis))
            {
                for (int i = 0; i < count; i++) rough[i] = true;
                return count;
            }
            // Bounds over the orbit: h / rp² is the angular rate at periapsis, mu / h * e is the
            // peak radial speed, and mu / h * (1 + e) is the periapsis speed. bodyTangentPerRadius
            // is R / (rp * sqrt(rp² - R²)), the magnitude of the rate of change of asin(R / r)
            // with radius at periapsis.
            double angularVelocityBound = h / (rPeriapsis * rPeriapsis);
            double radialVelocityBound = elements.Mu / h * elements.Eccentricity;
            double speedBound = elements.Mu / h * (1.0 + elements.Eccentricity);
            double bodyTangentPerRadius = rbody / Math.Sqrt(rPeriapsis * rPeriapsis - rbody * rbody) / rPeriapsis;
            Vec2D primaryPosition = primary.PositionAtTime(time, motion);
            int roughRefined = 0;
            foreach (CelestialBody star in stars)
            {
                if (!star.RadiatesHeat || ReferenceEquals(star, primary) || star.Radius <= 0.0) continue;
                Vec2D toStar = star.PositionAtTime(time, motion) - primaryPosition;
                // Smallest possible distance from the vessel to the star: the star's distance from
                // the primary minus the apoapsis radius.
                double toStarMinus = toStar.Length - rApoapsis;
                if (!(toStarMinus > star.Radius))
                {
                    for (int i = 0; i < count; i++) rough[i] = true;
                    return count;
                }
                double starTangentSine = star.Radius / Math.Sqrt(toStarMinus * toStarMinus - star.Radius * star.Radius);
                // Conservative bound on how much the shadow geometry can turn in half a chord.
                double turn = (angularVelocityBound + radialVelocityBound * bodyTangentPerRadius
                    + speedBound * (1.0 + starTangentSine) / toStarMinus) * halfStep
                    + ShadowMarginSlackRadians;
                for (int i = 0; i < count; i++)
                {
                    // Samples already marked by an earlier star are skipped, so each sample is
                    // counted once.
                    if (rough[i]) continue;
                    Vec2D position = positions[i];
                    double radius = position.Length;
                    Vec2D starDirection = toStar - position;
                    double starRadius = starDirection.Length;
                    double starTangent = Math.Asin(Math.Min(1, star.Radius / starRadius));
                    double bodyTangent = Math.Asin(Math.Min(1, rbody / radius));
                    // Angle between the direction to the primary's centre, which is minus the
                    // position, and the direction to the star.
                    double separation = Math.Acos(Math.Clamp(-position.Dot(starDirection) / (radius * starRadius), -1, 1));
                    // A sample stays uniform only if the star's disc is clear of the body's, or
                    // fully covered by it, with the turn to spare.
                    if (!(starRadius > radius) || (!(separation - starTangent - bodyTangent > turn)
                        && !(Math.Abs(bodyTangent - starTangent) - separation > turn)))
                    {
                        rough[i] = true;
                        roughRefined++;
                    }
                }
            }
            return roughRefined;
        }

        /// <summary>
        /// Estimates the fastest radiative response among the thermal classes: heat capacity over
        /// the slope of radiated power, 4σ * 4Aε * T³, where σ is the Stefan–Boltzmann constant.
        /// Classes without thermal mass or emission are skipped. The result is positive infinity if
        /// nothing remains.
        /// </summary>
        private static double ShortestTimeConstant(Workspace work, double peakFlux)
        {
            VesselBlueprintRuntimeInfo info = work.Info;
            VesselBlueprintRuntimeInfo.ThermalClassMap classes = work.Classes;
            VesselBlueprintRuntimeInfo.ThermalPart[] metrics = info.ThermalParts;
            double[] classPeakTemperature = work.ClassScratch;
            // Starts at negative infinity so that any member temperature replaces it; ClassScratch
            // is reused for this.
            for (int cls = 0; cls < classes.Count; cls++) classPeakTemperature[cls] = double.NegativeInfinity;
            for (int index = 0; index < info.Parts.Count; index++)
            {
                int cls = classes.ClassOf[index];
                if (work.Temps[index] > classPeakTemperature[cls]) classPeakTemperature[cls] = work.Temps[index];
            }

            double shortest = double.PositiveInfinity;
            for (int cls = 0; cls < classes.Count; cls++)
            {
                int representative = classes.Representative[cls];
                PartDef definition = info.Parts[representative].Def;
                if (definition.ThermalMass <= 0.0) continue;
                // Linearise the radiative loss at the hotter of the class's warmest part and its
                // equilibrium under the peak flux.
                double area = metrics[representative].ProjectedArea;
                double emission = 4.0 * area * definition.InfraredEmissivity;
                if (!(emission > 0.0)) continue;
                double absorbed = area * Math.Max(definition.SolarAbsorptivity, definition.InfraredEmissivity) * peakFlux;
                // Example: A = 1 m², ε = 0.8 and a 1361 W/m² peak give an equilibrium near 278 K
                // and a slope of about 15.6 W/K. A 5000 J/K part then has a time constant of about
                // 320 s, unless a warmer member raises T.
                double temperature = Math.Max(classPeakTemperature[cls], Math.Pow(absorbed / (5.670374419e-8 * emission), 0.25));
                double derivative = 4.0 * 5.670374419e-8 * emission * temperature * temperature * temperature;
                if (derivative > 0.0)
                    shortest = Math.Min(shortest, metrics[representative].HeatCapacity / derivative);
            }
            return shortest;
        }

        /// <summary>
        /// With either list null, returns bodies unchanged; otherwise fills the shared per-thread
        /// list through ThermalRelevance.Select, with an optional pass description.
        /// </summary>
        private static IReadOnlyList<CelestialBody> Relevant(CelestialBody primary, IReadOnlyList<CelestialBody> bodies,
            IReadOnlyList<CelestialBody> stars, double rMin, double rMax, ThermalRelevance.Pass? pass = null)
        {
            if (bodies == null || stars == null) return bodies;
            List<CelestialBody> relevant = _relevantScratch ??= new List<CelestialBody>();
            ThermalRelevance.Select(primary, rMin, rMax, bodies, stars, relevant, in pass);
            return relevant;
        }

        /// <summary>
        /// Linear search by reference identity, not by equality.
        /// </summary>
        private static bool Contains(IReadOnlyList<CelestialBody> bodies, CelestialBody body)
        {
            for (int i = 0; i < bodies.Count; i++) if (ReferenceEquals(bodies[i], body)) return true;
            return false;
        }

        /// <summary>
        /// Samples the environment at one position and time, takes gravity as mu / r² (zero at the
        /// origin), and then advances every class in that environment.
        /// </summary>
        private static bool ApplySample(Vessel vessel, Workspace work, CelestialBody body, double dt, double time,
            IBodyMotionSource motion, IReadOnlyList<CelestialBody> stars, IReadOnlyList<CelestialBody> bodies,
            bool aerodynamicHeating, Vec2D position, double speed)
        {
            ThermalEnvironmentSample environment = PlanetaryEnvironment.Sample(
                body, position, time, motion, stars, bodies);
            double radius = position.Length;
            double gravity = radius > 0.0 ? body.Mu / (radius * radius) : 0.0;
            return ApplyEnvironment(vessel, work, body, dt, environment, aerodynamicHeating, gravity, speed);
        }

        // One part's heat balance over dt. Uniform classes call this once per class; the members
        // of other classes call it once each.
        private static double Step(in VesselBlueprintRuntimeInfo.ThermalPart geometry, PartDef definition,
            double temperature, in ThermalEnvironmentSample environment, double directAndReflected,
            in PhysicalHeatBalance.GasContext gasContext, double dt, bool checkEquilibrium, out bool atEquilibrium)
        {
            double area = geometry.ProjectedArea;
            double radiatingArea = 4.0 * area;
            // Sunlight lands on the projected area, while infrared is exchanged over four times
            // that area. The gas coefficient uses sqrt(area) as its length scale.
            double heatInW = area * definition.SolarAbsorptivity * directAndReflected
                + radiatingArea * definition.InfraredEmissivity * environment.InfraredWPerM2;
            double gasCoefficient = radiatingArea * gasContext.Coefficient(Math.Sqrt(area), temperature);
            double effectiveEmissivity = radiatingArea * definition.InfraredEmissivity;
            double nextTemperature = PhysicalHeatBalance.Advance(temperature, geometry.HeatCapacity, heatInW,
                effectiveEmissivity, gasCoefficient, environment.Gas.TemperatureK, dt);
            atEquilibrium = false;
            // The equilibrium test is skipped once any earlier part has failed it. Otherwise the
            // part counts as settled when its next temperature lies within 0.05 K of a finite
            // equilibrium.
            if (checkEquilibrium)
            {
                double target = PhysicalHeatBalance.Equilibrium(heatInW, effectiveEmissivity,
                    gasCoefficient, environment.Gas.TemperatureK, nextTemperature);
                atEquilibrium = double.IsFinite(target)
                    && Math.Abs(nextTemperature - target) <= 0.05;
            }
            return nextTemperature;
        }

        /// <summary>
        /// Advances every thermal class through one environment over dt. Uniform classes are
        /// updated in ClassTemp only, so Sync must run before per-part temperatures are read.
        /// Returns false when any breakable part ends above its definition's MaxTemperatureK.
        /// </summary>
        private static bool ApplyEnvironment(Vessel vessel, Workspace work, CelestialBody primary, double dt,
            ThermalEnvironmentSample environment, bool aerodynamicHeating, double gravity, double speed)
        {
            VesselBlueprintRuntimeInfo info = work.Info;
            VesselBlueprintRuntimeInfo.ThermalClassMap classes = work.Classes;
            VesselBlueprintRuntimeInfo.ThermalPart[] metrics = info.ThermalParts;
            double[] temperatures = work.Temps;
            AtmosphereProfile profile = primary.Atmosphere?.Profile?.Definition;
            // Under aerodynamic heating this starts false, so no Step performs the equilibrium
            // check and the settled flux becomes NaN.
            bool allAtEquilibrium = !aerodynamicHeating;
            bool noneOverLimit = true;
            var gasContext = new PhysicalHeatBalance.GasContext(
                environment.Gas, profile, speed, gravity);
            // Each call gets a new generation, so memo entries from earlier environments never
            // match.
            long generation = ++work.Generation;
            double directAndReflected = environment.DirectSolarWPerM2 + environment.ReflectedSolarWPerM2;

            for (int cls = 0; cls < classes.Count; cls++)
            {
                int representative = classes.Representative[cls];
                PartDef definition = info.Parts[representative].Def;
                int start = classes.MemberStart[cls];
                int end = classes.MemberStart[cls + 1];
                // Massless parts hold NaN or their stored value and are not stepped.
                if (definition.ThermalMass <= 0.0)
                {
                    // Parts without thermal mass keep their temperature; breakable ones are
                    // still checked against their limit.
                    for (int k = start; k < end; k++)
                    {
                        int index = classes.Members[k];
                        if (!info.Parts[index].Part.Unbreakable
                            && temperatures[index] > definition.MaxTemperatureK)
                            noneOverLimit = false;
                    }
                    continue;
                }

                if (work.Uniform[cls])
                {
                    // The whole scale of work for the class: one balance, broadcast.
                    double next = Step(in metrics[representative], definition, work.ClassTemp[cls], in environment,
                        directAndReflected, in gasContext, dt, allAtEquilibrium,
                        out bool atEquilibrium);
                    allAtEquilibrium &= atEquilibrium;
                    work.ClassTemp[cls] = next;
                    // Every member of an unbreakable class is exempt, so the class is exempt as a
                    // whole.
                    if (classes.Breakable[cls] && next > definition.MaxTemperatureK) noneOverLimit = false;
                    continue;
                }

                // Members of a mixed class share a memo of the recent balances in this environment.
                ref StepMemo memo = ref work.Memo[cls];
                for (int k = start; k < end; k++)
                {
                    // With the memo switched off, every member gets a fresh generation, so nothing
                    // can hit.
                    if (!StepMemoEnabled) generation = ++work.Generation;
                    int index = classes.Members[k];
                    double temperature = temperatures[index];
                    double next;
                    bool atEquilibrium;
                    // Hits require the input temperature to be exactly equal to a slot's key; two
                    // slots let two alternating temperatures both hit.
                    if (memo.Generation == generation && memo.TemperatureA == temperature)
                    {
                        next = memo.NextA;
                        atEquilibrium = memo.AtEquilibriumA;
                    }
                    else if (memo.Generation == generation && memo.HasB && memo.TemperatureB == temperature)
                    {
                        next = memo.NextB;
                        atEquilibrium = memo.AtEquilibriumB;
                    }
                    else
                    {
                        next = Step(in metrics[index], definition, temperature, in environment,
                            directAndReflected, in gasContext, dt, allAtEquilibrium,
                            out atEquilibrium);
                        // On a miss within the same generation, slot A moves to B; a miss in a new
                        // generation resets B. The fresh result always goes into A.
                        if (memo.Generation == generation)
                        {
                            // Keep the previous result in the second slot.
                            memo.TemperatureB = memo.TemperatureA;
                            memo.NextB = memo.NextA;
                            memo.AtEquilibriumB = memo.AtEquilibriumA;
                            memo.HasB = true;
                        }
                        else
                        {
                            memo.Generation = generation;
                            memo.HasB = false;
                        }
                        memo.TemperatureA = temperature;
                        memo.NextA = next;
                        memo.AtEquilibriumA = atEquilibrium;
                    }
                    allAtEquilibrium &= atEquilibrium;
                    temperatures[index] = next;
                    if (!info.Parts[index].Part.Unbreakable && next > definition.MaxTemperatureK)
                        noneOverLimit = false;
                }
            }
            // Records the effective flux, direct plus reflected plus four times infrared, only
            // when every part checked was at equilibrium; otherwise NaN.
            vessel.State.ThermalSettledFluxWPerM2 = allAtEquilibrium
                ? environment.DirectSolarWPerM2 + environment.ReflectedSolarWPerM2
                + 4.0 * environment.InfraredWPerM2 : double.NaN;
            vessel.State.OverheatScannedSettled = false;
            return noneOverLimit;
        }

        // Switches for verification and benchmarking.
        internal static bool StepMemoEnabled = true;
        /// <summary>
        /// Switching this off makes Load read every temperature from the vessel's map instead of
        /// from the stored copy.
        /// </summary>
        internal static bool StoredTemperaturesEnabled = true;

        // The two most recent balances of one class, keyed by input temperature and valid for one
        // environment generation.
        private struct StepMemo
        {
            /// <summary>
            /// Generation ties both slots to one ApplyEnvironment call; HasB says whether slot B
            /// holds a result from that same call.
            /// </summary>
            public long Generation;
            public double TemperatureA, NextA;
            public bool AtEquilibriumA;
            public double TemperatureB, NextB;
            public bool AtEquilibriumB, HasB;
        }

        /// <summary>
        /// One per thread, reused for every vessel. Temps is indexed like info.Parts, and the
        /// per-class arrays are indexed by class number. Info and Classes are set by Load and
        /// cleared by Store.
        /// </summary>
        private sealed class Workspace
        {
            [ThreadStatic] private static Workspace _current;
            public long Generation;
            public double[] Temps = Array.Empty<double>();
            public StepMemo[] Memo = Array.Empty<StepMemo>();
            // ClassScratch is per-class scratch; ClassTemp carries the temperature of uniform classes.
            public double[] ClassScratch = Array.Empty<double>();
            public double[] ClassTemp = Array.Empty<double>();
            public bool[] Uniform = Array.Empty<bool>();
            public VesselBlueprintRuntimeInfo Info;
            public VesselBlueprintRuntimeInfo.ThermalClassMap Classes;

            /// <summary>
            /// Prepares the workspace for one vessel. Temperatures come from the stored copy when
            /// it still holds the same map instance at the same stamp and the same runtime info;
            /// otherwise they are read part by part from the map.
            /// </summary>
            public static Workspace Load(Vessel vessel)
            {
                Workspace work = _current ??= new Workspace();
                VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(vessel.Blueprint);
                VesselBlueprintRuntimeInfo.ThermalClassMap classes = info.ThermalClasses;
                work.Info = info;
                work.Classes = classes;
                int partCount = info.Parts.Count;
                // Arrays only grow, by doubling, and keep old contents past partCount; only the
                // first partCount entries are used.
                if (work.Temps.Length < partCount)
                    work.Temps = new double[Math.Max(partCount, 2 * work.Temps.Length)];
                if (work.Memo.Length < classes.Count)
                {
                    int size = Math.Max(classes.Count, 2 * work.Memo.Length);
                    work.Memo = new StepMemo[size];
                    work.ClassScratch = new double[size];
                    work.ClassTemp = new double[size];
                    work.Uniform = new bool[size];
                }
                VersionedDictionary<string, double> map = vessel.State.PartTemperatureK;
                var stored = vessel.ThermalStoredWork;
                if (StoredTemperaturesEnabled && stored != null && stored.Holds(map, info))
                {
                    Array.Copy(stored.Temps, work.Temps, partCount);
                }
                else
                {
                    for (int index = 0; index < partCount; index++)
                    {
                        VesselBlueprintRuntimeInfo.PartEntry entry = info.Parts[index];
                        work.Temps[index] = Read(map, in entry);
                    }
                }
                for (int cls = 0; cls < classes.Count; cls++)
                {
                    double first = work.Temps[classes.Representative[cls]];
                    // A class is stepped as a whole only when the memo is enabled, its
                    // representative has thermal mass, and every member's temperature is
                    // bit-identical to the representative's.
                    bool uniform = StepMemoEnabled && info.Parts[classes.Representative[cls]].Def.ThermalMass > 0.0;
                    for (int k = classes.MemberStart[cls]; uniform && k < classes.MemberStart[cls + 1]; k++)
                        uniform = BitConverter.DoubleToInt64Bits(work.Temps[classes.Members[k]]) == BitConverter.DoubleToInt64Bits(first);
                    work.Uniform[cls] = uniform;
                    work.ClassTemp[cls] = first;
                }
                return work;
            }

            /// <summary>
            /// Broadcasts each uniform class's temperature to its members; members of mixed classes
            /// were already written directly.
            /// </summary>
            public void Sync()
            {
                VesselBlueprintRuntimeInfo.ThermalClassMap classes = Classes;
                for (int cls = 0; cls < classes.Count; cls++)
                {
                    if (!Uniform[cls]) continue;
                    double next = ClassTemp[cls];
                    for (int k = classes.MemberStart[cls]; k < classes.MemberStart[cls + 1]; k++) Temps[classes.Members[k]] = next;
                }
            }

            /// <summary>
            /// Syncs first, then writes each part with thermal mass into the vessel's map and
            /// records the value returned by map.Store. Massless parts are read back unchanged. The
            /// stamp is taken after these writes, so the next Load reuses the copy unless the map
            /// changes again.
            /// </summary>
            public void Store(Vessel vessel)
            {
                Sync();
                var info = Info;
                VersionedDictionary<string, double> map = vessel.State.PartTemperatureK;
                var stored = vessel.ThermalStoredWork ??= new StoredTemperatures();
                int partCount = info.Parts.Count;
                if (stored.Temps.Length < partCount) stored.Temps = new double[partCount];
                for (int index = 0; index < partCount; index++)
                {
                    VesselBlueprintRuntimeInfo.PartEntry entry = info.Parts[index];
                    stored.Temps[index] = entry.Def.ThermalMass > 0.0
                        ? map.Store(entry.Part.InstanceId, Temps[index])
                        : Read(map, in entry);
                }
                stored.Map = map;
                stored.Stamp = map.Stamp;
                stored.Info = info;
                // Clearing Info and Classes releases the blueprint data until the next Load.
                Info = null;
                Classes = null;
            }

            /// <summary>
            /// A missing entry reads as 290 K for a part with thermal mass and as NaN for a
            /// massless one.
            /// </summary>
            private static double Read(VersionedDictionary<string, double> temperatures, in VesselBlueprintRuntimeInfo.PartEntry entry)
                => temperatures.TryGetValue(entry.Part.InstanceId, out double value)
                    ? value : entry.Def.ThermalMass > 0.0 ? 290.0 : double.NaN;
        }

        /// <summary>
        /// Per-vessel copy of the last stored temperatures, kept beside the map, stamp and runtime
        /// info it was taken from.
        /// </summary>
        internal sealed class StoredTemperatures
        {
            public VersionedDictionary<string, double> Map;
            public long Stamp;
            public double[] Temps = Array.Empty<double>();
            public VesselBlueprintRuntimeInfo Info;

            /// <summary>
            /// Valid only for the same map object at an unchanged stamp and the same runtime info
            /// instance.
            /// </summary>
            public bool Holds(VersionedDictionary<string, double> map, VesselBlueprintRuntimeInfo info)
                => ReferenceEquals(Map, map) && Stamp == map.Stamp && ReferenceEquals(Info, info);
        }
    }
}
