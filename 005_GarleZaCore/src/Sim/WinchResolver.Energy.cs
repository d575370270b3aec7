/*
 * Measures how fast each reeling pair's anchors separate across a physics step and turns any rise
 * into a braking deceleration. ApproachSpeed then uses that braking to ease reel speed near the
 * seat. SampleApproach records speeds before the step, MeasureApproach compares against them
 * afterwards for the same world, and EndApproach clears them. The shared state is one
 * thread-static ApproachSamples tagged with its world, and FreeDeceleration returns a pair's
 * braking only while that tag is set.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim
{
    public static partial class WinchResolver
    {
        /// <summary>
        /// Thread-static, so worlds stepped on different threads keep separate samples.
        /// </summary>
        [ThreadStatic] private static ApproachSamples _approach;
        /// <summary>
        /// Braking may increase by at most 0.5 m/s² for each second of simulated time.
        /// </summary>
        private const double BrakingRisePerSecond = 0.5;

        // Closing speed a reeling load may still have as it seats.
        public const double SeatSpeedMetresPerSecond = 1.0;
        [ThreadStatic] private static List<Vec2D> _seatContacts;

        // Largest relative anchor speed at which a load may seat.
        public const double SeatMaxRelativeSpeedMetresPerSecond = 0.5;
        // Gap allowed between cable length and anchor distance, and between
        // the hulls, when a load seats.
        private const double SeatSlackMetres = 0.05;

        // Records the separating speed of every reeling pair before the step.
        internal static void SampleApproach(WorldState world)
        {
            ApproachSamples samples = _approach ??= new ApproachSamples();
            samples.World = world;
            samples.Pairs.Clear();
            samples.Values.Clear();
            List<RopePair> pairs = world.RopePairs;
            for (int p = 0; p < pairs.Count; p++)
            {
                RopePair pair = pairs[p];
                // Pairs that are not reeling in, or that have no valid geometry, drop their
                // braking to zero and are not sampled. Pairs and Values are appended together and
                // stay index-aligned.
                if ((pair.CommandA != WinchCommand.ReelIn && pair.CommandB != WinchCommand.ReelIn)
                    || !TryGeometry(world, pair, out Geometry geometry))
                {
                    pair.ApproachBraking = 0.0;
                    continue;
                }
                samples.Pairs.Add(pair);
                samples.Values.Add(EndSeparatingSpeed(world, in geometry));
            }
        }

        // The braking of each sampled pair is the rise of its separating speed
        // over the step, bounded by local gravity, and may grow only slowly.
        internal static void MeasureApproach(WorldState world, double dt)
        {
            ApproachSamples samples = _approach;
            // A null or foreign-world sample set leaves every pair's braking untouched.
            if (samples == null || !ReferenceEquals(samples.World, world))
            {
                return;
            }
            for (int i = 0; i < samples.Pairs.Count; i++)
            {
                RopePair pair = samples.Pairs[i];
                if (!TryGeometry(world, pair, out Geometry geometry))
                {
                    pair.ApproachBraking = 0.0;
                    continue;
                }
                // Example: a sampled speed of 0.2 m/s that is 0.25 m/s after a 0.02 s step gives
                // 2.5 m/s². The lower local gravity of 1.6 caps that at 1.6. A previous braking of
                // 0.1 then limits it to 0.1 + 0.5 × 0.02 = 0.11. Decreases apply at once.
                double braking = Math.Clamp(
                    (EndSeparatingSpeed(world, in geometry) - samples.Values[i]) / dt,
                    0.0,
                    Math.Min(LocalGravity(world, geometry.A), LocalGravity(world, geometry.B)));
                pair.ApproachBraking = Math.Min(braking, pair.ApproachBraking + BrakingRisePerSecond * dt);
            }
        }

        internal static void EndApproach(WorldState world)
        {
            ApproachSamples samples = _approach;
            if (samples == null || !ReferenceEquals(samples.World, world))
            {
                return;
            }
            samples.World = null;
            samples.Pairs.Clear();
            samples.Values.Clear();
        }

        private static double LocalGravity(WorldState world, Vessel vessel)
        {
            double radius = vessel.State.Position.Length;
            // The negated test also returns zero for a NaN radius.
            if (!(radius > 0.0))
            {
                return 0.0;
            }
            // The gravity here is mu over radius squared, with mu taken from the world for the
            // vessel's primary body.
            return world.EffectiveMu(vessel.PrimaryBody) / (radius * radius);
        }

        private static double FreeDeceleration(RopePair pair)
        {
            ApproachSamples samples = _approach;
            // After EndApproach the world tag is null, so every pair reads zero braking.
            if (samples?.World == null)
            {
                return 0.0;
            }
            for (int i = 0; i < samples.Pairs.Count; i++)
            {
                if (ReferenceEquals(samples.Pairs[i], pair))
                {
                    return pair.ApproachBraking;
                }
            }
            return 0.0;
        }

        private static double EndSeparatingSpeed(WorldState world, in Geometry geometry)
        {
            Vessel a = geometry.A;
            Vessel b = geometry.B;
            Vec2D velocityA = RopeConstraintResolver.VelocityAtOffset(a, geometry.OffsetA, a.State.Velocity);
            // B's anchor velocity is first moved into A's primary-body frame. A positive
            // projection on the A-to-B direction means the anchors are separating.
            Vec2D velocityB = ReferenceFrame.Velocity(
                RopeConstraintResolver.VelocityAtOffset(b, geometry.OffsetB, b.State.Velocity),
                b.PrimaryBody, a.PrimaryBody, world.EvalTime, world.BodyMotion);
            return (velocityB - velocityA).Dot(geometry.Direction);
        }
    }
}
