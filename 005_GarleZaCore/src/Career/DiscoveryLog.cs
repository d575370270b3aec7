/*
 * Records the first time each kind of event happens at each body, as string keys in
 * `Progression.DiscoveryKeys`, and credits research for each key at most once. `Tick` first sets
 * the scenario scope from the accepted mission and seeds the home body's known kinds. It then
 * walks eligible vessels for sphere-of-influence entry, closest approach, stable orbit, landings
 * and returns to Earth, followed by planted flags, collected rock cells and this step's sim
 * events. Every path ends in `Record`, which checks scope, applicability and duplicates before
 * paying and writing the key. `Backfill` runs the same scan with no award and no events.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using GarleZa.Core.Bodies;
using GarleZa.Core.Missions;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career
{
    // The first time anything happens to a body. Three rules keep the list honest: it only ever grows,
    // a key is never recorded twice, and crediting research passes through the program economy, which
    // may refuse the grant.
    public static class DiscoveryLog
    {
        // Key strings cached per body identity.
        static readonly ConditionalWeakTable<CelestialBody, BodyKeys> Keys = new ConditionalWeakTable<CelestialBody, BodyKeys>();

        // What the home body counts as known from the start.
        static readonly DiscoveryKind[] HomeKnownKinds =
        {
            DiscoveryKind.EnteredSoi,
            DiscoveryKind.AtmosphereEntry,
            DiscoveryKind.ClosestApproachRecord,
            DiscoveryKind.SafeLanding,
            DiscoveryKind.CrewedLanding,
        };

        /// <summary>
        /// Reference orbit radius for `DistanceBonus`. Semi-major axes are compared with it
        /// directly, so they must be in the same unit, metres.
        /// </summary>
        const double AstronomicalUnit = 1.495978707e11;

        /// <summary>
        /// Builds the key string for every `DiscoveryKind` once per body object, so the per-tick
        /// checks look strings up instead of concatenating new ones each time.
        /// </summary>
        sealed class BodyKeys
        {
            internal readonly Dictionary<DiscoveryKind, string> Values = new Dictionary<DiscoveryKind, string>();

            internal BodyKeys(CelestialBody body)
            {
                foreach (var kind in System.Enum.GetValues<DiscoveryKind>())
                    Values.Add(kind, DiscoveryRecord.KeyOf(body.Id, kind));
            }
        }

        /// <summary>
        /// `GetValue` builds the entry on the first lookup for a body object. The table is keyed by
        /// object identity and does not keep the body alive. Two body objects with the same id get
        /// separate entries holding equal strings.
        /// </summary>
        static string KeyFor(CelestialBody body, DiscoveryKind kind)
            => Keys.GetValue(body, static owner => new BodyKeys(owner)).Values[kind];

        /// <summary>
        /// Returns the kinds in enum declaration order, keeping only those `IsApplicable` allows
        /// for this body.
        /// </summary>
        public static IReadOnlyList<DiscoveryKind> ApplicableKinds(CelestialBody body)
        {
            var kinds = new List<DiscoveryKind>();
            foreach (var kind in System.Enum.GetValues<DiscoveryKind>())
                if (IsApplicable(body, kind)) kinds.Add(kind);
            return kinds;
        }

        // What kinds mean depends on the body. A star has nothing to soft-land on and nothing to sample;
        // neither has a body with a gas envelope, nor Venus or Mercury.
        public static bool IsApplicable(CelestialBody body, DiscoveryKind kind) => kind switch
        {
            DiscoveryKind.EnteredSoi => true,
            DiscoveryKind.ClosestApproachRecord => true,
            DiscoveryKind.StableOrbit => body.Kind != "star",
            DiscoveryKind.AtmosphereEntry => body.Atmosphere != null || body.Gas != null,
            DiscoveryKind.SafeLanding or DiscoveryKind.CrewedLanding or DiscoveryKind.Eva or DiscoveryKind.Flag
                or DiscoveryKind.SampleCollected or DiscoveryKind.ReturnedCrewToEarth or DiscoveryKind.ReturnedSampleToEarth
                => SupportsSurfaceExpeditions(body),
            _ => false,
        };

        // The bodies a crew could set down on: stars, bodies with a gas envelope, barycenters and Earth
        // itself excluded.
        public static List<CelestialBody> SolidLandingBodies(SolarSystem system)
        {
            // This filter differs from `SupportsSurfaceExpeditions`. It keeps Venus and Mercury,
            // but drops barycenters and Earth, which that method does not exclude.
            var bodies = new List<CelestialBody>();
            foreach (var body in system.Bodies)
            {
                if (body.Kind == "star") continue;
                if (body.Gas != null) continue;
                if (body.IsBarycenter) continue;
                if (body.Id == "earth") continue;
                bodies.Add(body);
            }
            return bodies;
        }

        /// <summary>
        /// Public entry point; it runs the full scan with awards and events, and skips no vessels
        /// as dormant.
        /// </summary>
        public static void Tick(WorldState world, MissionCatalog missionCatalog = null)
            => Tick(world, missionCatalog, null);

        internal static void Tick(WorldState world, MissionCatalog missionCatalog, DormantOrbits dormant)
        {
            // The scope has to be refreshed before the scan, because every `Record` and
            // `CouldRecord` call checks `IsInScenarioScope` against these world fields.
            ConfigureScenarioScope(world, missionCatalog);
            Tick(world, true, true, dormant);
        }

        // Astronauts never, and a player rocket only while it is still inside a star system.
        internal static bool QuietFor(WorldState world, Vessel vessel)
            => vessel.Kind != VesselKind.Astronaut
               && (vessel.Kind != VesselKind.Player || !world.Galaxy.IsInterstellar(vessel.Id));

        // Both the entry and a stable orbit must be on record before the approach record is read back.
        internal static bool RecordsKeptAround(WorldState world, CelestialBody body, out double approachRecord)
        {
            // Callers see infinity on the two early returns. If the body has no dictionary entry,
            // `TryGetValue` leaves the out value at 0.
            approachRecord = double.PositiveInfinity;
            var current = DiscoveryBody(world, body.Id);
            // The entry check uses the body as resolved by id, live or dormant. If the id resolves
            // to nothing, this check is skipped and only the stable-orbit key is required.
            if (current != null && IsApplicable(current, DiscoveryKind.EnteredSoi)
                && !world.Progression.DiscoveryKeys.Contains(KeyFor(current, DiscoveryKind.EnteredSoi)))
                return false;
            if (!world.Progression.DiscoveryKeys.Contains(KeyFor(body, DiscoveryKind.StableOrbit))) return false;
            return world.Progression.ClosestApproachMetresByBodyId.TryGetValue(body.Id, out approachRecord);
        }

        // The body the program starts you around: told that much before anything happens.
        static void RecordHomeKnown(WorldState world)
        {
            // Runs on every tick. A missing home body simply seeds nothing.
            var home = world.SolarSystem.TryById(world.HomeBodyId);
            if (home == null) return;
            for (int i = 0; i < HomeKnownKinds.Length; i++)
            {
                var kind = HomeKnownKinds[i];
                // Home kinds the body does not support, such as atmosphere entry on an airless
                // home, are skipped.
                if (!IsApplicable(home, kind)) continue;
                // Keys are written directly rather than through `Record`. The home body therefore
                // pays no research, creates no economy transaction, raises no event and ignores
                // scenario scope.
                world.Progression.DiscoveryKeys.Add(KeyFor(home, kind));
                if (kind == DiscoveryKind.SafeLanding) world.Progression.LandedBodyIds.Add(home.Id);
            }
        }

        /// <summary>
        /// Called only by the two wrappers. The order of the passes is vessels, then flags, then
        /// rock cells, then sim events, and all writes go through `Record`.
        /// </summary>
        static void Tick(WorldState world, bool award, bool emitEvents, DormantOrbits dormant = null)
        {
            RecordHomeKnown(world);

            // Vessel loop state, hoisted: the non-fast path reassigns it each iteration.
            // Record still owns the authoritative dictionary work.
            bool fast = !SimFastPaths.Disabled;
            // These caches pay off only when consecutive vessels in `world.Vessels` share a
            // primary body. Whenever the body changes, every cached value is reloaded.
            CelestialBody lastSoi = null;
            CelestialBody lastStable = null;
            CelestialBody lastApproachBody = null;
            bool approachHas = false;
            double approachRecord = 0.0;

            for (int vi = 0; vi < world.Vessels.Count; vi++)
            {
                // `dormant` skips vessels by their index in `world.Vessels`, so it must match the
                // list's current order.
                if (dormant != null && dormant.Skips(vi)) continue;
                var vessel = world.Vessels[vi];
                // While a program is active, remote vessels earn nothing here; without a program
                // they are scanned like the rest.
                if (world.Progression.Program != null && vessel.Remote) continue;
                if (vessel.Kind != VesselKind.Player && vessel.Kind != VesselKind.Astronaut) continue;
                if (world.Galaxy.IsInterstellar(vessel.Id)) continue;
                var body = vessel.PrimaryBody;
                // Compares body references. With the fast path on, a run of vessels around one
                // body calls `Record` for entry only once; `Record` would ignore the repeats
                // anyway.
                if (!fast || body != lastSoi)
                {
                    Record(world, body.Id, DiscoveryKind.EnteredSoi, award, emitEvents);
                    lastSoi = body;
                }

                // Per-body closest-approach bookkeeping.
                if (!fast || body != lastApproachBody)
                {
                    lastApproachBody = body;
                    // The record is reloaded only when the body changes. `UpdateClosestApproach`
                    // updates these locals through `ref`, so the next vessel around the same body
                    // compares against the new minimum without another lookup.
                    approachHas = world.Progression.ClosestApproachMetresByBodyId.TryGetValue(body.Id, out approachRecord);
                }
                // Runs for rockets and astronauts alike. A lower altitude from either one replaces
                // the stored record.
                UpdateClosestApproach(world, vessel, body, award, emitEvents, ref approachHas, ref approachRecord);

                // Only the rocket: an astronaut has a position too, and would earn this.
                if (vessel.Kind == VesselKind.Player)
                {
                    // An existing key marks the body done for the rest of this tick. A failed
                    // orbit check leaves `lastStable` unchanged, so the next rocket around the
                    // same body is tested.
                    if (!fast || body != lastStable)
                    {
                        if (world.Progression.DiscoveryKeys.Contains(KeyFor(body, DiscoveryKind.StableOrbit)))
                            lastStable = body;
                        else if (IsStableOrbit(world, vessel))
                        {
                            // `lastStable` is set after this call even if `Record` declined, for
                            // example out of scope or refused by the economy. Other rockets around
                            // this body are then not retested this tick; the next tick starts
                            // fresh.
                            Record(world, body.Id, DiscoveryKind.StableOrbit, award, emitEvents);
                            lastStable = body;
                        }
                    }
                }

                // Landings are never checked around stars or gas bodies, or for a vessel paused by
                // warp.
                if (vessel.SuspendedByWarp || body.Gas != null || body.Kind == "star") continue;
                // With the fast path on, the landing assessment is skipped when no landing, crew,
                // EVA or return write could still happen for this vessel and body.
                if (fast && !LandingCouldRecord(world, vessel, body)) continue;

                // Either the vessel itself is landed or, for an astronaut, the walker is on the
                // surface. Anything else ends this vessel's checks.
                if (!LandingAssessment.IsLandedOn(world, vessel, body.Id) &&
                    !LandingAssessment.IsAstronautLandedOn(world, vessel, body.Id)) continue;

                Record(world, body.Id, DiscoveryKind.SafeLanding, award, emitEvents);
                if (HasCrew(vessel))
                {
                    // The crew-landing key is recorded once per body, but `RecordCrewLandings`
                    // still logs each crew member so their later return can be credited.
                    Record(world, body.Id, DiscoveryKind.CrewedLanding, award, emitEvents);
                    RecordCrewLandings(world, vessel, body.Id);
                }
                if (vessel.Kind == VesselKind.Astronaut)
                    Record(world, body.Id, DiscoveryKind.Eva, award, emitEvents);

                // A round trip is one arrival back at Earth's surface, cargo or crew.
                if (body.Id == "earth") RecordReturns(world, vessel, award, emitEvents);
            }

            // Every planted flag is passed each tick; `Record` does nothing after the first flag
            // on a body.
            for (int i = 0; i < world.PlantedFlags.Count; i++)
            {
                var flag = world.PlantedFlags[i];
                Record(world, flag.BodyId, DiscoveryKind.Flag, award, emitEvents);
            }
            // Durable per-body marker, independent of which vessel holds the specimen later.
            foreach (var kvp in world.CollectedRockCells)
                if (kvp.Value.Count > 0) Record(world, kvp.Key, DiscoveryKind.SampleCollected, award, emitEvents);

            // `Record` is idempotent, so this secondary pass over the step's events cannot double-award.
            int nEvents = world.SimEvents.Count;
            // The count is taken once before the loop. `Record` appends `DiscoveryCompletedEvent`
            // entries to `SimEvents`, and the fixed bound keeps the loop off those new entries.
            for (int i = 0; i < nEvents; i++)
            {
                if (world.SimEvents[i] is AtmosphereEnteredEvent ae)
                    Record(world, ae.BodyId, DiscoveryKind.AtmosphereEntry, award, emitEvents);
                else if (world.SimEvents[i] is EvaExitedEvent ee)
                {
                    var astro = world.ById(ee.AstronautVesselId);
                    // An EVA counts only when neither the astronaut nor the vessel it left is in
                    // interstellar space.
                    if (astro != null && !world.Galaxy.IsInterstellar(astro.Id) && !world.Galaxy.IsInterstellar(ee.SourceVesselId))
                        Record(world, astro.PrimaryBody.Id, DiscoveryKind.Eva, award, emitEvents);
                }
                else if (world.SimEvents[i] is RockGrabbedEvent rg)
                {
                    Record(world, rg.BodyId, DiscoveryKind.SampleCollected, award, emitEvents);
                }
            }
        }

        // Progression already holds legacy facts in landed body ids and closest-approach records. This only
        // writes what is missing, so it cannot revoke a credit or book a second one; it awards nothing and
        // emits no events, because replaying old history as if it had just happened would announce fifty
        // discoveries at once.
        public static void Backfill(WorldState world, MissionCatalog missionCatalog = null)
        {
            // The scope is set first so the `LandedBodyIds` replay below honours the same scenario
            // limits as the scan.
            ConfigureScenarioScope(world, missionCatalog);

            // Every landed body id becomes its SafeLanding key.
            foreach (var id in world.Progression.LandedBodyIds)
                Record(world, id, DiscoveryKind.SafeLanding, award: false, emitEvent: false);
            // The full scan runs with awards and events off, so legacy positions and landings fill
            // in keys without paying research or announcing anything.
            Tick(world, award: false, emitEvents: false);
        }

        /// <summary>
        /// Any accepted mission that is not a scenario, or no accepted mission at all, clears all
        /// three fields; `IsInScenarioScope` then allows every body.
        /// </summary>
        static void ConfigureScenarioScope(WorldState world, MissionCatalog missionCatalog)
        {
            var missionId = world.Progression.AcceptedMissionId;
            var mission = missionId == null ? null : (missionCatalog ?? MissionCatalog.Default).TryById(missionId);
            if (mission?.StartKind != MissionStartKind.Scenario)
            {
                world.ScenarioDiscoveryMissionId = null;
                world.ScenarioDiscoverySourceBodyId = null;
                world.ScenarioDiscoveryBodyIds = null;
                return;
            }

            // The source body is captured only when the mission id changes. Staying on the same
            // mission keeps the body the active vessel started around, even after the vessel moves
            // elsewhere.
            if (world.ScenarioDiscoveryMissionId != mission.Id)
            {
                world.ScenarioDiscoveryMissionId = mission.Id;
                // With no vessels there is no source body, so only the mission's listed bodies are
                // in scope.
                world.ScenarioDiscoverySourceBodyId = world.Vessels.Count == 0
                    ? null
                    : world.ActiveVessel.PrimaryBody.Id;
            }
            // The mission's body list is reassigned on every call, while the source body persists.
            world.ScenarioDiscoveryBodyIds = mission.DiscoveryBodyIds;
        }

        // Every rock aboard returns its body's sample, and every living crew member returns from each body
        // they landed on.
        static void RecordReturns(WorldState world, Vessel vessel, bool award, bool emitEvent)
        {
            // Every stored rock in every part counts toward its origin body. Rocks from Earth
            // itself never earn a return.
            foreach (var stored in vessel.State.StoredRocksByPart)
            foreach (var rock in stored.Value)
            {
                var id = rock.BodyId;
                if (id == "earth") continue;
                Record(world, id, DiscoveryKind.ReturnedSampleToEarth, award, emitEvent);
            }

            // An astronaut returns only its own crew member, and only while alive. For other
            // vessels, every crew entry in every part is returned.
            if (vessel.Kind == VesselKind.Astronaut)
            {
                var runtime = vessel.State.Astronaut;
                if (runtime != null && !runtime.IsDead) RecordCrewReturn(world, runtime.CrewMemberId, award, emitEvent);
            }
            else foreach (var group in vessel.State.CrewByPart)
                for (int i = 0; i < group.Value.Count; i++)
                    RecordCrewReturn(world, group.Value[i].Id, award, emitEvent);
        }

        /// <summary>
        /// Only fills `LandedBodyIdsByCrewId`. It awards nothing, and that map is what later lets
        /// `RecordCrewReturn` credit each body.
        /// </summary>
        static void RecordCrewLandings(WorldState world, Vessel vessel, string bodyId)
        {
            if (bodyId == "earth") return; // `RecordCrewReturn` is `ReturnedCrewToEarth`'s only writer
            if (vessel.Kind == VesselKind.Astronaut)
            {
                var runtime = vessel.State.Astronaut;
                if (runtime != null && !runtime.IsDead) RecordCrewLanding(world, runtime.CrewMemberId, bodyId);
            }
            else foreach (var group in vessel.State.CrewByPart)
                for (int i = 0; i < group.Value.Count; i++) RecordCrewLanding(world, group.Value[i].Id, bodyId);
        }

        static void RecordCrewLanding(WorldState world, string crewId, string bodyId)
        {
            // A null or empty crew id is ignored; `CrewLandingMissing` treats such ids the same
            // way.
            if (string.IsNullOrEmpty(crewId)) return;
            if (!world.LandedBodyIdsByCrewId.TryGetValue(crewId, out var bodyIds))
            {
                // The set is created on a crew member's first landing. Being a set, it holds each
                // body once however many times they land there.
                bodyIds = new System.Collections.Generic.HashSet<string>();
                world.LandedBodyIdsByCrewId.Add(crewId, bodyIds);
            }
            bodyIds.Add(bodyId);
        }

        // A crew member home from their landings brings back every body they set down on.
        static void RecordCrewReturn(WorldState world, string crewId, bool award, bool emitEvent)
        {
            // A crew member with no logged landings returns nothing. The set is kept after a
            // return, and later returns hit `Record`'s duplicate check.
            if (!world.LandedBodyIdsByCrewId.TryGetValue(crewId, out var bodyIds)) return;
            foreach (var bodyId in bodyIds)
            {
                if (bodyId == "earth") continue;
                Record(world, bodyId, DiscoveryKind.ReturnedCrewToEarth, award, emitEvent);
            }
        }

        // This gate only decides whether an assessment is worth running; `Record`/`AwardFor` still decide
        // what every award actually is.
        static bool LandingCouldRecord(WorldState world, Vessel vessel, CelestialBody body)
        {
            // The checks here must mirror the landing branch of `Tick`. A write added there
            // without a matching check here would be skipped whenever the fast path is on.
            if (CouldRecord(world, body, DiscoveryKind.SafeLanding)) return true;
            if (HasCrew(vessel))
            {
                if (CouldRecord(world, body, DiscoveryKind.CrewedLanding)) return true;
                // Per-crew landings are not discovery keys, so they are tested against the crew
                // map directly. A new crew member landing on an already credited body still passes
                // this gate.
                if (body.Id != "earth" && CrewLandingMissing(world, vessel, body.Id)) return true;
            }
            if (vessel.Kind == VesselKind.Astronaut && CouldRecord(world, body, DiscoveryKind.Eva)) return true;
            if (body.Id == "earth" && ReturnsCouldRecord(world, vessel)) return true;
            return false;
        }

        /// <summary>
        /// Mirrors the checks `Record` makes before paying: scope, applicability and an absent key.
        /// The economy's answer cannot be known in advance.
        /// </summary>
        static bool CouldRecord(WorldState world, CelestialBody body, DiscoveryKind kind)
            => IsInScenarioScope(world, body.Id)
               && IsApplicable(body, kind)
               && !world.Progression.DiscoveryKeys.Contains(KeyFor(body, kind));

        /// <summary>
        /// Resolves the id through the live system or a dormant system; an id that matches no body
        /// can never record.
        /// </summary>
        static bool CouldRecord(WorldState world, string bodyId, DiscoveryKind kind)
        {
            var body = DiscoveryBody(world, bodyId);
            return body != null && CouldRecord(world, body, kind);
        }

        static bool CrewLandingMissing(WorldState world, Vessel vessel, string bodyId)
        {
            if (vessel.Kind == VesselKind.Astronaut)
            {
                var runtime = vessel.State.Astronaut;
                return runtime != null && !runtime.IsDead && CrewLandingMissing(world, runtime.CrewMemberId, bodyId);
            }
            foreach (var group in vessel.State.CrewByPart)
                for (int i = 0; i < group.Value.Count; i++)
                    if (CrewLandingMissing(world, group.Value[i].Id, bodyId)) return true;
            return false;
        }

        /// <summary>
        /// A null or empty crew id is never missing, since `RecordCrewLanding` would store nothing
        /// for it.
        /// </summary>
        static bool CrewLandingMissing(WorldState world, string crewId, string bodyId)
            => !string.IsNullOrEmpty(crewId)
               && (!world.LandedBodyIdsByCrewId.TryGetValue(crewId, out var bodyIds) || !bodyIds.Contains(bodyId));

        /// <summary>
        /// True when at least one carried rock or returning crew member still has an uncredited
        /// body.
        /// </summary>
        static bool ReturnsCouldRecord(WorldState world, Vessel vessel)
        {
            foreach (var rocks in vessel.State.StoredRocksByPart)
            foreach (var rock in rocks.Value)
            {
                var id = rock.BodyId;
                if (id != "earth" && CouldRecord(world, id, DiscoveryKind.ReturnedSampleToEarth)) return true;
            }

            if (vessel.Kind == VesselKind.Astronaut)
            {
                var runtime = vessel.State.Astronaut;
                return runtime != null && !runtime.IsDead && CrewReturnCouldRecord(world, runtime.CrewMemberId);
            }
            foreach (var group in vessel.State.CrewByPart)
                for (int i = 0; i < group.Value.Count; i++)
                    if (CrewReturnCouldRecord(world, group.Value[i].Id)) return true;
            return false;
        }

        static bool CrewReturnCouldRecord(WorldState world, string crewId)
        {
            if (!world.LandedBodyIdsByCrewId.TryGetValue(crewId, out var bodyIds)) return false;
            foreach (var id in bodyIds)
                if (id != "earth" && CouldRecord(world, id, DiscoveryKind.ReturnedCrewToEarth)) return true;
            return false;
        }

        /// <summary>
        /// An astronaut counts as crew only while alive. For other vessels, any part with a
        /// non-empty crew list is enough.
        /// </summary>
        static bool HasCrew(Vessel vessel)
        {
            if (vessel.Kind == VesselKind.Astronaut)
            {
                var runtime = vessel.State.Astronaut;
                return runtime != null && !runtime.IsDead;
            }
            foreach (var group in vessel.State.CrewByPart)
                if (group.Value.Count > 0) return true;
            return false;
        }

        // A closed orbit whose lowest point clears the body's highest contact radius.
        static bool IsStableOrbit(WorldState world, Vessel vessel)
        {
            // Stars are rejected outright, even though `IsApplicable` already excludes them for
            // this kind.
            if (vessel.PrimaryBody.Kind == "star") return false;
            // The orbit is fitted from the vessel's current position and velocity relative to its
            // primary, using the world's effective gravitational parameter.
            var fit = OrbitSolver.FitStateVector(vessel.State.Position, vessel.State.Velocity, world.EffectiveMu(vessel.PrimaryBody));
            if (fit is OrbitFit orbit && orbit.IsElliptic)
                return orbit.PeriapsisRadius > vessel.PrimaryBody.MaxContactRadius;
            return false;
        }

        static void UpdateClosestApproach(WorldState world, Vessel vessel, CelestialBody body, bool award, bool emitEvent,
            ref bool hasRecord, ref double closest)
        {
            // Altitude is measured above the body's highest contact point and clamped at zero. A
            // position 6,500 km out from a body with a 6,400 km contact radius gives 100,000 m.
            double altitude = System.Math.Max(0.0, vessel.State.Position.Length - body.MaxContactRadius);
            // Only a strictly lower altitude replaces the record; an equal one changes nothing.
            if (hasRecord && altitude >= closest) return;
            // The stored minimum is updated even when awards are off or `Record` declines. Only
            // the first improvement adds the key; later improvements change the dictionary
            // silently.
            world.Progression.ClosestApproachMetresByBodyId[body.Id] = altitude;
            hasRecord = true;
            closest = altitude;
            Record(world, body.Id, DiscoveryKind.ClosestApproachRecord, award, emitEvent);
        }

        /// <summary>
        /// The checks run in order: scope, a resolvable and applicable body, then an absent key.
        /// Only after all of them does money move. A refused grant leaves nothing written.
        /// </summary>
        static void Record(WorldState world, string bodyId, DiscoveryKind kind, bool award = true, bool emitEvent = true)
        {
            if (!IsInScenarioScope(world, bodyId)) return;
            var body = DiscoveryBody(world, bodyId);
            if (body == null || !IsApplicable(body, kind)) return;
            var key = KeyFor(body, kind);
            if (world.Progression.DiscoveryKeys.Contains(key)) return;

            var program = world.Progression.Program;
            // Training never earns research. With a program, its research rule decides; without
            // one, only story mode earns.
            bool earnsResearch = !world.Progression.IsTraining && (program?.Rules.Research ?? world.Progression.IsStory);
            // With `award` off, the key is still recorded but pays 0 and skips the economy.
            int research = award && earnsResearch ? AwardFor(body, kind) : 0;
            if (program != null && research > 0)
            {
                // The transaction id is a SHA-256 hex digest of the key, so every attempt for the
                // same discovery presents the same id to the economy.
                var transactionId = "discovery:" + System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
                // If the economy refuses, the method returns before the key is added. The
                // discovery stays open and is tried again on a later tick.
                if (!program.Economy.TryApply(new ProgramTransaction(transactionId, 0L, research, null, 0L, 0L))) return;
            }

            world.Progression.DiscoveryKeys.Add(key);
            if (kind == DiscoveryKind.SafeLanding) world.Progression.LandedBodyIds.Add(bodyId);
            // Called even when `research` is 0.
            world.Progression.AwardResearch(research);
            if (!emitEvent) return;
            world.SimEvents.Add(new DiscoveryCompletedEvent { BodyId = bodyId, Kind = kind, ResearchAwarded = research });
        }

        // The body in the live system, or in the dormant system whose prefix the id carries.
        static CelestialBody DiscoveryBody(WorldState world, string bodyId)
        {
            // The live system is checked first. Only then is the id matched against dormant
            // systems by their `"name:"` prefix.
            var body = world.SolarSystem.TryById(bodyId);
            if (body != null) return body;
            foreach (var dormantSystem in world.Galaxy.DormantSystems)
                if (bodyId.StartsWith(dormantSystem.Key + ":", System.StringComparison.Ordinal))
                    return dormantSystem.Value.System.TryById(bodyId);
            return null;
        }

        static bool IsInScenarioScope(WorldState world, string bodyId)
        {
            var scope = world.ScenarioDiscoveryBodyIds;
            if (scope == null) return true;
            // The scenario's starting body is always in scope, even when the mission's list omits
            // it.
            if (bodyId == world.ScenarioDiscoverySourceBodyId) return true;
            for (int i = 0; i < scope.Count; i++)
                if (bodyId == scope[i]) return true;
            return false;
        }

        static bool SupportsSurfaceExpeditions(CelestialBody body)
        {
            if (body.Kind == "star" || body.Gas != null) return false;
            var id = body.Id;
            // Venus and Mercury are excluded by id, not by any physical property.
            return id != "venus" && id != "mercury";
        }

        /// <summary>
        /// Reports the research a discovery would pay, including the distance bonus, without
        /// recording anything.
        /// </summary>
        public static int ResearchValue(CelestialBody body, DiscoveryKind kind) => AwardFor(body, kind);

        static int AwardFor(CelestialBody body, DiscoveryKind kind)
        {
            // `ClosestApproachRecord` has no entry here, so it pays only the distance bonus.
            int baseAward = kind switch
            {
                DiscoveryKind.EnteredSoi => 15,
                DiscoveryKind.StableOrbit => 25,
                DiscoveryKind.SafeLanding => 40,
                DiscoveryKind.CrewedLanding => 20,
                DiscoveryKind.Eva => 15,
                DiscoveryKind.Flag => 70,
                DiscoveryKind.SampleCollected => 25,
                DiscoveryKind.ReturnedCrewToEarth => 35,
                DiscoveryKind.ReturnedSampleToEarth => 55,
                DiscoveryKind.AtmosphereEntry => 15,
                _ => 0,
            };
            return baseAward + DistanceBonus(body);
        }

        // Up to 20 extra for a body whose Sun-orbiting ancestor lies far from Earth's orbit.
        static int DistanceBonus(CelestialBody body)
        {
            // The walk climbs parents until it reaches the body directly under the Sun, or a
            // parentless body. A moon of Earth therefore resolves to Earth and gets no bonus.
            var root = body;
            while (root.Parent != null && root.Parent.Id != "sun") root = root.Parent;
            if (root.Id == "earth") return 0;
            // A root with no orbit counts as offset 0. The offset is the fractional distance from
            // one astronomical unit: 2.28e11 m gives about 0.524.
            double offset = root.Orbit?.SemiMajorAxis is double semiMajorAxis
                ? System.Math.Abs(semiMajorAxis - AstronomicalUnit) / AstronomicalUnit
                : 0.0;
            // 0.524 × 5 = 2.62 rounds to 3; 5.2 AU gives 21, capped at 20. `Math.Round` rounds
            // halves to even, so an offset of exactly 0.5 gives 2.
            return System.Math.Min(20, (int)System.Math.Round(offset * 5.0));
        }
    }
}
