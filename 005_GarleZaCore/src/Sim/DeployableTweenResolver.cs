using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim
{
    /// <summary>
    /// Advances every vessel's deployable parts (solar panels, antennas, physics payloads) toward
    /// their deploy state.
    ///
    /// The per-vessel timer lives in <see cref="VesselState.DeployableFraction"/> (instanceId →
    /// 0..1). Each tick, ``dt * (1 / max(0.05, DeploySeconds))`` moves that fraction toward the
    /// target — extend animates ``0 → 1``, retract animates ``1 → 0``.
    ///
    /// Pinned vessels are skipped.
    /// </summary>
    public static class DeployableTweenResolver
    {
        /// <summary>Steps every vessel once, advancing each deployable's fraction toward its target.</summary>
        public static void Step(WorldState world, double dt)
        {
            // The unbounded overload — every still-animating deployable resolves this tick.
            Step(world, dt, dormant: null);
        }

        /// <summary>Steps the world, skipping the vessels that <see cref="DormantOrbits"/> reports as
        /// unchanged.</summary>
        internal static void Step(WorldState world, double dt, DormantOrbits dormant)
        {
            // A zero or negative dt changes nothing and records no vessel as quiet.
            if (dt <= 0) return;
            // The index advances for every vessel, including pinned and skipped ones, so it always
            // matches the vessel's position in world.Vessels when passed to DormantOrbits.
            var i = -1;
            foreach (var v in world.Vessels)
            {
                i++;
                if (dormant != null && dormant.SkipsUnchanged(i, v)) continue;
                if (v.Pinned) continue;
                StepVessel(v, dt);
            }
        }

        private static void StepVessel(Vessel vessel, double dt)
        {
            var design = vessel.Blueprint;
            if (design == null) return;
            var state = vessel.State;
            // A vessel recorded as quiet for its current blueprint and state is skipped.
            var caches = vessel.Caches;
            // With SimFastPaths.Disabled the quiet record is ignored and every vessel runs the
            // full loop.
            if (!SimFastPaths.Disabled && caches != null && caches.DeployQuiet.Holds(design, state)) return;
            // Deployable parts are static per design, so they come from a cached list.
            var info = VesselBlueprintRuntimeInfo.Of(design);
            // All three must be empty; a leftover fraction or deployed id still needs the loop to
            // settle or prune it.
            if (info.DeployableParts.Count == 0
                && state.DeployableFraction.Count == 0
                && state.DeployedDeployableIds.Count == 0)
            {
                (vessel.Caches ??= new VesselCaches()).DeployQuiet.Record(design, state);
                return;
            }

            // Defer dictionary mutations until after iteration — adding inside the loop would
            // surprise the enumerator.
            List<string> removeKeys = null;
            var anyChange = false;
            var parts = info.DeployableParts;
            for (var p = 0; p < parts.Count; p++)
            {
                var entry = parts[p];
                var part = entry.Part;
                var def = entry.Def;
                var target = state.DeployedDeployableIds.Contains(part.InstanceId) ? 1.0 : 0.0;
                var current = state.DeployableFraction.TryGetValue(part.InstanceId, out var f) ? f : 0.0;

                // Exact equality is reliable because the clamps below land on exactly 0.0 or 1.0.
                if (current == target)
                {
                    // A fully extended part keeps its 1.0 entry; only zero entries are dropped,
                    // since a missing entry already reads as zero.
                    if (target == 0.0 && state.DeployableFraction.ContainsKey(part.InstanceId))
                    {
                        // Animation reached zero after a retraction — drop the stale entry.
                        removeKeys ??= new List<string>();
                        removeKeys.Add(part.InstanceId);
                    }
                    continue;
                }

                // DeploySeconds 2 gives 0.5 per second, so dt 0.1 moves 0.05 and the animation
                // takes 20 ticks. DeploySeconds at or below 0.05 gives 20 per second, so any dt of
                // 0.05 or more finishes in one tick.
                var rate = FractionPerSecond(def);
                var step = dt * rate;
                if (current < target) current = Math.Min(target, current + step);
                else current = Math.Max(target, current - step);
                state.DeployableFraction[part.InstanceId] = current;
                anyChange = true;
            }

            // A tick that only prunes does not record quiet; the next tick, finding nothing to do,
            // records it.
            if (removeKeys == null && !anyChange)
            {
                // Nothing animated and nothing pruned this tick — record the vessel as quiet.
                (vessel.Caches ??= new VesselCaches()).DeployQuiet.Record(design, state);
                return;
            }

            if (removeKeys != null)
            {
                foreach (var k in removeKeys) state.DeployableFraction.Remove(k);
            }
        }

        /// <summary>Fraction-per-second magnitude for one part, derived from its def.</summary>
        public static double FractionPerSecond(PartDef def) =>
            1.0 / Math.Max(0.05, def.Deploy.DeploySeconds);

        /// <summary>Reads the deploy fraction for a part instance on a specific vessel. Missing
        /// entries read as zero.</summary>
        public static double FractionFor(Vessel vessel, string partInstanceId) =>
            vessel.State.DeployableFraction.TryGetValue(partInstanceId, out var f) ? f : 0.0;

        /// <summary>Whether any of a vessel's deployable parts is still animating toward its
        /// deploy state.</summary>
        public static bool HasMotionPending(Vessel vessel)
        {
            var design = vessel.Blueprint;
            if (design == null) return false;
            var parts = VesselBlueprintRuntimeInfo.Of(design).DeployableParts;
            for (var p = 0; p < parts.Count; p++)
            {
                var instanceId = parts[p].Part.InstanceId;
                var want = vessel.State.DeployedDeployableIds.Contains(instanceId) ? 1.0 : 0.0;
                // Pinned vessels and quiet records are not consulted, so this reports pending
                // motion even where Step skips the vessel.
                if (FractionFor(vessel, instanceId) != want) return true;
            }
            return false;
        }
    }
}
