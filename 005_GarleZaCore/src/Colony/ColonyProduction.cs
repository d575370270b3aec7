/*
 * Drives colony mining, which is active only when training or resource-limit rules are on and the
 * survey resolver runs. On each power step the world's ColonyProductionWork either begins a step
 * or discards power while production is off. Powered seconds are then recorded for each extractor
 * that Operates, either metered per instrument or as the full dt for extractors holding charge,
 * and Tick advances the work by simulated seconds. Dormant star systems catch up by working out
 * the elapsed time, then ticking electricity and production on a prepared world and returning its
 * stocks.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony
{
    // The ground side of mining: extractors on a colony vessel at a
    // resource deposit produce while powered.
    public static class ColonyProduction
    {
        /// <summary>
        /// 3600 seconds, that is one hour of simulated time.
        /// </summary>
        public const double FullMineProductionSeconds = 3600d;

        /// <summary>
        /// A null Program counts as off, because of the == true comparison.
        /// </summary>
        public static bool Enabled(WorldState world)
            => world.Progression.IsTraining
                || world.Progression.Program?.Rules.ResourceLimits == true;

        public static bool RunsIn(WorldState world) => Enabled(world) && SurveyResolver.RunsIn(world);

        public static void Tick(WorldState world, double simSeconds)
        {
            // Rejects NaN, infinities and negative time; zero is accepted but does nothing.
            if (!double.IsFinite(simSeconds) || simSeconds < 0.0)
                throw new ArgumentOutOfRangeException(nameof(simSeconds));
            if (!RunsIn(world) || simSeconds == 0.0) return;
            world.ColonyProductionWork.Advance(world, simSeconds);
        }

        // An extractor operates only when deployed on an unpinned colony
        // member vessel that sits over a resource deposit.
        internal static bool Operates(WorldState world, Vessel vessel, string partId)
        {
            // Any failed check means the extractor does not operate; there is no partial credit.
            if (!RunsIn(world)) return false;
            if (vessel.Pinned) return false;
            if (!TransportedSupply.AuthorityKeeps(world, vessel)) return false;
            if (!ColonyBudget.IsColonyMember(world, vessel, vessel.PrimaryBody)) return false;
            if (!vessel.State.DeployedDeployableIds.Contains(partId)) return false;
            // A vessel with no blueprint, or an id it does not contain, counts as not operating.
            var part = vessel.Blueprint?.ByInstanceId(partId);
            if (part is null) return false;
            var def = PartCatalog.Resolve(part);
            if (def is not { Extractor: not null }) return false;
            // The deposit is looked up at the extractor part's own surface angle on the primary
            // body, not at the vessel's.
            return ResourceDeposits.At(
                ResourceDeposits.Of(vessel.PrimaryBody),
                vessel.PrimaryBody,
                ColonyBudget.PartSurfaceAngle(vessel, part, def)) is not null;
        }

        /// <summary>
        /// Called on every power step, whether or not production runs.
        /// </summary>
        internal static void BeginPowerStep(WorldState world, double dt)
        {
            if (RunsIn(world))
                world.ColonyProductionWork.BeginPowerStep(dt);
            else
                world.ColonyProductionWork.DiscardDisabledPower();
        }

        /// <summary>
        /// Each entry in instruments is an index into info.SurveyParts; non-extractors are skipped,
        /// and poweredSeconds comes from the caller's meter.
        /// </summary>
        internal static void RecordPower(WorldState world, Vessel vessel,
            VesselBlueprintRuntimeInfo info, int[] instruments, double poweredSeconds)
        {
            if (!RunsIn(world)) return;
            foreach (var index in instruments)
            {
                var entry = info.SurveyParts[index];
                if (entry.Def.Extractor is null) continue;
                if (!Operates(world, vessel, entry.Part.InstanceId)) continue;
                world.ColonyProductionWork.RecordPower(vessel.Id, entry.Part.InstanceId,
                    poweredSeconds);
            }
        }

        /// <summary>
        /// Credits the whole dt to each operating extractor whose part currently has charge, with
        /// no metering.
        /// </summary>
        internal static void RecordUnmeteredPower(WorldState world, Vessel vessel, double dt)
        {
            if (!RunsIn(world)) return;
            var blueprint = vessel.Blueprint;
            if (blueprint is null) return;
            foreach (var entry in VesselBlueprintRuntimeInfo.Of(vessel, blueprint).SurveyParts)
            {
                if (entry.Def.Extractor is null) continue;
                if (!Operates(world, vessel, entry.Part.InstanceId)) continue;
                if (!ElectricSource.PartHasCharge(vessel, entry.Part.InstanceId)) continue;
                world.ColonyProductionWork.RecordPower(vessel.Id, entry.Part.InstanceId, dt);
            }
        }

        /// <summary>
        /// Example: offsets 1000 now and 900 stored, sim times 50 now and 100 stored, give (1000 −
        /// 900) + 50 − 100 = 50 s. A negative result clamps to 0.
        /// </summary>
        public static double DormantElapsedSeconds(double simTime,
            PreciseTime universeOffset, double storedSimTime, PreciseTime storedOffset)
        {
            // All six inputs must be finite; the failure is reported under simTime.
            if (!double.IsFinite(simTime) || !double.IsFinite(storedSimTime)
                || !double.IsFinite(universeOffset.Hi)
                || !double.IsFinite(universeOffset.Lo)
                || !double.IsFinite(storedOffset.Hi)
                || !double.IsFinite(storedOffset.Lo))
                throw new ArgumentOutOfRangeException(nameof(simTime));
            // The PreciseTime offsets are subtracted first, and the plain sim times are added
            // afterwards.
            var elapsed = universeOffset.Subtract(storedOffset)
                .Add(simTime)
                .Add(-storedSimTime)
                .Seconds;
            // Catches a result that is no longer finite after the arithmetic.
            if (!double.IsFinite(elapsed))
                throw new ArgumentOutOfRangeException(nameof(universeOffset));
            return Math.Max(0, elapsed);
        }

        internal static ColonyStockBook? PrepareDormant(WorldState live,
            Galaxy.DormantStellarSystem archive, List<Vessel> clonedResidents)
        {
            // Null means no stocks to apply: production is off or the system has no residents.
            if (!RunsIn(live) || clonedResidents.Count == 0) return null;
            var elapsed = DormantElapsedSeconds(
                live.SimTime, live.Galaxy.UniverseTimeOffset,
                archive.StoredAtSimTime, archive.StoredAtUniverseOffset);
            // Zero elapsed time, including time clamped from going backwards, also yields null.
            if (elapsed == 0.0) return null;
            // Power and production are one coupled step.
            var prepared = live.PrepareDormantColonyWorld(archive, clonedResidents);
            // Electricity runs over the whole span first, then production over the same span, both
            // on the prepared world.
            ElectricSource.Tick(prepared, elapsed);
            Tick(prepared, elapsed);
            // Only the prepared world's stock book is returned to the caller.
            return prepared.ColonyStocks;
        }
    }
}
