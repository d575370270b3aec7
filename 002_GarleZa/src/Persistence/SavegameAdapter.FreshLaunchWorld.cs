using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Missions;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;

namespace GarleZa.Persistence
{
    /// <summary>
    /// Converts between an in-memory <see cref="WorldState"/> and the on-disk
    /// <see cref="Savegame"/> shape. The only place that crosses that boundary, and
    /// the only place (besides <see cref="SavegameCodec"/>) that depends on the
    /// schema classes.
    /// </summary>
    public static partial class SavegameAdapter
    {
        /// <summary>
        /// Puts every freshly placed vessel that stands no higher than the launch layout down on the
        /// ground and, where it can rest, puts it to sleep. A craft on springs is first let settle on them.
        /// </summary>
        private static void SettleFreshLaunchVessels(WorldState world, GridBlueprintPhysics layoutPhysics)
        {
            for (int index = 0; index < world.Vessels.Count; index++)
            {
                Vessel vessel = world.Vessels[index];
                GridBlueprint bp = vessel.Blueprint;
                if (bp == null)
                {
                    continue;
                }
                GridBlueprintPhysics physics = GridBlueprintPhysics.Of(bp);
                // Only pieces whose bottom sits within LaunchSupportEpsilonMetres of the whole
                // layout's bottom are settled here. A piece standing higher, such as an upper part
                // of a stack, is left where it was spawned.
                if (physics.BboxMin.Item2 > layoutPhysics.BboxMin.Item2 + LaunchSupportEpsilonMetres)
                {
                    continue;
                }
                // Resting contact only, never gravity.
                SurfaceContactResolver.Resolve(world, vessel, 0.0, false, false, null);
                // Resolving contact can remove the vessel. Once it is gone, nothing more is done
                // with it.
                if (!world.ContainsVessel(vessel))
                {
                    continue; // burst on landing at launch
                }
                // False means only an astronaut's grounded flag is refreshed. Wheel rest
                // compression is seeded only for a vessel that rests asleep.
                SeedRestVisuals(world, vessel, false);
                if (SurfaceContactResolver.TopplePreventsRest(world, vessel))
                {
                    // A launch that begins with its centre of mass already past the support frame
                    // has to fall first. Sleeping it here would park a vessel that can only resolve
                    // by toppling, forever.
                    continue;
                }
                if (WheelDriveResolver.HasSuspension(vessel) && !SettleOnSprings(world, vessel))
                {
                    // A craft on springs does not rest the instant it touches: the spring turns the
                    // fall around and throws it up, and only damping brings it down to where it wants
                    // to be.
                    continue;
                }
                // This is reached only by a vessel that does not topple and either has no
                // suspension or quieted on its springs.
                SleepResolver.FreezeFromRestingContact(vessel);
            }
        }

        /// <summary>
        /// Fixed-step integration until the craft stops settling on its springs, bounded twice: by a
        /// step budget, and by requiring a run of consecutive quiet steps. Returns false if the craft
        /// is gone, was put to sleep by the integrator, or never quiets.
        /// </summary>
        private static bool SettleOnSprings(WorldState world, Vessel vessel)
        {
            // The count is of consecutive quiet steps. Simulated time is bounded by
            // SpringSettleMaxSteps * SpringSettleStepSeconds.
            int quietSteps = 0;
            for (int step = 0; step < SpringSettleMaxSteps; step++)
            {
                PoweredFlightIntegrator.Integrate(world, vessel, null, SpringSettleStepSeconds,
                    recordPlayerVisualSpeed: false);
                if (!world.ContainsVessel(vessel) || vessel.Sleeping)
                {
                    return false; // toppled, or the integrator already parked it
                }
                VesselState state = vessel.State;
                bool quiet = state.Velocity.Length < SpringSettleQuietSpeed
                             && Math.Abs(state.AngularVelocity) < SpringSettleQuietSpin;
                // A single step over either threshold resets the run to zero. A brief quiet moment
                // at the top of a bounce does not end settling.
                quietSteps = quiet ? quietSteps + 1 : 0;
                if (quietSteps >= SpringSettleQuietSteps)
                {
                    return true;
                }
            }
            // The step budget ran out before a long enough quiet run, so the vessel is left awake.
            return false;
        }

        private static void SeedRestVisuals(WorldState world, Vessel vessel, bool restsAsleep)
        {
            // Only a living astronaut gets its grounded flag set.
            if (vessel.Kind == VesselKind.Astronaut && vessel.State.Astronaut is { IsDead: false } astro)
            {
                astro.GroundedThisTick = AstronautLocomotionResolver.IsWalkingOnGround(world, vessel);
            }
            if (restsAsleep)
            {
                WheelDriveResolver.SeedRestCompression(world, vessel);
            }
        }

        /// <summary>
        /// Applies a save's mission progression onto a world: the outcome map, the career state, the
        /// earned badges, and the unlocked-part set. What unlocks ends up here is the union of the part
        /// ids, the part-choice tags and, for each completed mission, the stock catalog's expansion of
        /// that mission's grants -- e.g. a mission that unlocked the "structural" tag also unlocked the
        /// structural parts. Walks <see cref="CareerCatalog.Stock"/>, never a mod content context.
        /// </summary>
        public static void ApplyCareerState(Savegame save, WorldState world)
        {
            // Copied so later changes to the world's mission map do not write back into the save.
            world.MissionStates = new Dictionary<string, MissionState>(save.MissionStates);
            ProgressionState progression = world.Progression;
            // A null or unrecognised mode loads as free flight.
            progression.Mode = save.Mode switch
            {
                "story" => GameMode.Story,
                "training" => GameMode.Training,
                "assignment" => GameMode.Assignment,
                _ => GameMode.Sandbox,
            };
            progression.Program = save.Program?.Restore();
            progression.AssignmentDisqualified = save.AssignmentDisqualified;
            progression.CareerVersion = save.CareerVersion;
            // Only the exact, case-sensitive "forgiving" selects Forgiving. Null or anything else
            // loads as Standard.
            progression.VehicleBalance = string.Equals(save.VehicleBalance, "forgiving", StringComparison.Ordinal)
                ? VehicleBalance.Forgiving
                : VehicleBalance.Standard;
            progression.ResearchXp = save.ResearchXp;
            progression.LaunchCount = save.LaunchCount;
            // Each set is cleared before the union, so applying to a world that already has
            // progress replaces it rather than merging.
            progression.UnlockedPartIds.Clear();
            progression.UnlockedPartIds.UnionWith(save.UnlockedPartIds);
            progression.UnlockedPartChoices.Clear();
            progression.UnlockedPartChoices.UnionWith(save.UnlockedPartChoices);
            CareerCatalog career = CareerCatalog.Stock;
            // Grants of every completed mission are re-added on top of the saved lists. Those
            // unlocks are present even when the lists lack them.
            foreach ((string missionId, MissionState state) in save.MissionStates)
            {
                if (!state.HasEverCompleted)
                {
                    continue;
                }
                // An id the stock catalog does not resolve, or a mission without a reward, adds
                // nothing.
                MissionDef mission = career.Missions.TryById(missionId);
                if (mission?.Reward != null)
                {
                    progression.UnlockedPartChoices.UnionWith(
                        career.Progression.ExpandUnlockPartChoices(mission.Reward.UnlockPartChoices));
                    progression.UnlockedPartIds.UnionWith(
                        career.Progression.ExpandUnlockPartIds(mission.Reward.UnlockPartIds));
                }
            }
            progression.EarnedBadgeIds.Clear();
            progression.EarnedBadgeIds.UnionWith(save.EarnedBadgeIds);
            progression.SeenGuidanceStepIds.Clear();
            progression.SeenGuidanceStepIds.UnionWith(save.SeenGuidanceStepIds);
            progression.DiscoveryKeys.Clear();
            progression.DiscoveryKeys.UnionWith(save.DiscoveryKeys);
            progression.ClosestApproachMetresByBodyId.Clear();
            foreach (KeyValuePair<string, double> pair in save.ClosestApproachMetresByBodyId)
            {
                progression.ClosestApproachMetresByBodyId[pair.Key] = pair.Value;
            }
            progression.AcceptedMissionId = save.AcceptedMissionId;
            progression.LandedBodyIds.Clear();
            progression.LandedBodyIds.UnionWith(save.LandedBodyIds);
            // Rebuild from a dictionary so duplicate crew ids in a legacy save cannot make
            // ToSnapshot diverge on a second save.
            world.LandedBodyIdsByCrewId.Clear();
            foreach ((string crewId, IReadOnlyList<string> bodyIds) in save.LandedBodyIdsByCrewId)
            {
                world.LandedBodyIdsByCrewId[crewId] = new HashSet<string>(bodyIds);
            }
            // Runs last, after every progression set and the crew landings above have been
            // replaced.
            DiscoveryLog.Backfill(world, null);
        }

        private static Dictionary<string, IReadOnlyList<string>> CrewLandingsToSnapshot(WorldState world)
        {
            var result = new Dictionary<string, IReadOnlyList<string>>();
            foreach ((string crewId, HashSet<string> landed) in world.LandedBodyIdsByCrewId)
            {
                // Each set is copied into a new list, so the snapshot does not share the live set.
                result[crewId] = new List<string>(landed);
            }
            return result;
        }

        private static Dictionary<string, string> WornFlagPictures(WorldState world)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (PlantedFlag planted in world.PlantedFlags)
            {
                // Only pictures still worn by a planted flag are kept. Keyed by hash, so flags
                // sharing one picture write a single entry.
                if (FlagPictureStore.TryHashOf(planted.FlagDecalId, out string hash)
                    && world.FlagPictures.TryGet(hash, out string terrain))
                {
                    result[hash] = terrain;
                }
            }
            return result;
        }

        private static List<CollectedRocksRecord> CollectedRocksToRecords(WorldState world)
        {
            var list = new List<CollectedRocksRecord>(world.CollectedRockCells.Count);
            foreach ((string bodyId, HashSet<long> cells) in world.CollectedRockCells)
            {
                // A body with no collected cells writes no record.
                if (cells.Count == 0)
                {
                    continue;
                }
                // Sorted so the saved cell list does not depend on hash-set enumeration order.
                var sorted = new List<long>(cells);
                sorted.Sort();
                list.Add(new CollectedRocksRecord { BodyId = bodyId, Cells = sorted });
            }
            return list;
        }

        /// <summary>Dropped rocks plus thrown ones, pinned to their body so the save can rebuild both.</summary>
        private static List<DroppedRock> DroppedRocksWithThrown(WorldState world)
        {
            var list = new List<DroppedRock>(world.DroppedRocks.Count + world.ThrownRocks.Count);
            list.AddRange(world.DroppedRocks);
            foreach (ThrownRock thrown in world.ThrownRocks)
            {
                ThrownRock t = thrown;
                list.Add(new DroppedRock
                {
                    Sample = t.Sample,
                    BodyId = t.BodyId,
                    SurfaceAngle = Math.Atan2(t.Position.Y, t.Position.X),
                });
            }
            return list;
        }

        /// <summary>
        /// Every cabin part in a loaded design that the save's crew placement has no entry for becomes an
        /// explicit empty crew list.
        /// </summary>
        private static void MarkUnlistedCabinsEmpty(Vessel vessel)
        {
            GridBlueprint blueprint = vessel.Blueprint;
            if (blueprint == null)
            {
                return;
            }
            foreach (GridPart part in blueprint.Parts)
            {
                PartDef def = PartCatalog.Resolve(part);
                if (def?.Crew == null)
                {
                    continue;
                }
                // Existing crew entries are left as saved. Parts that resolve to no definition, or
                // to one without crew, are not touched.
                if (!vessel.State.CrewByPart.ContainsKey(part.InstanceId))
                {
                    vessel.State.CrewByPart[part.InstanceId] = Array.Empty<CrewMember>();
                }
            }
        }

        private static void RestoreTerrainEdits(
            Savegame save,
            Func<string, CelestialBody> bodyFor)
        {
            foreach (CraterRecord crater in save.Craters)
            {
                CelestialBody body = bodyFor(crater.BodyId);
                // A crater on a body the lookup cannot find is skipped.
                if (body == null)
                {
                    continue;
                }
                body.CarveCrater(new Crater(crater.CentreAngle, crater.HalfWidthRad, crater.DepthMetres));
            }
            foreach (DigRecord dig in save.Digs)
            {
                var site = new DigSite(dig.StartAngle, dig.StepRad, dig.DepthsMetres, dig.VoidRoofDepths, dig.VoidFloorDepths);
                // Void bands are restored only when there is exactly one band per depth sample.
                // Otherwise the site keeps only its depths and void limits.
                if (dig.VoidBands != null && dig.VoidBands.Count == dig.DepthsMetres.Count)
                {
                    site.RestoreBands(dig.VoidBands);
                }
                // If a body lookup yields null, the dig or the material edit is dropped without
                // error.
                bodyFor(dig.BodyId)?.RestoreDig(site);
            }
            foreach (MaterialEditRecord edit in save.MaterialEdits)
            {
                // Bounded against crafted saves: the number of chunks, each chunk's encoded size, and
                // each chunk's sample count.
                var chunks = new List<MaterialEditChunk2D>(edit.Chunks.Count);
                for (int i = 0; i < edit.Chunks.Count; i++)
                {
                    // No more than 4096 chunks are kept per edit, and the remaining records are
                    // ignored.
                    if (chunks.Count >= 4096)
                    {
                        break;
                    }
                    MaterialEditChunkRecord record = edit.Chunks[i];
                    // 4096 Base64 characters decode to at most 3072 bytes, which is 1024 samples.
                    // That matches the sample cap checked after decoding.
                    if (record.SamplesBase64.Length > 4096)
                    {
                        continue; // skip before decoding
                    }
                    byte[] data;
                    try
                    {
                        data = Convert.FromBase64String(record.SamplesBase64);
                    }
                    catch (FormatException)
                    {
                        // A malformed chunk is dropped alone; the rest of the edit still restores.
                        continue;
                    }
                    // Each sample is three bytes: a little-endian 16-bit index, then a density
                    // byte. For example, 0x34 0x12 0x80 gives index 0x1234 (4660) and density 128.
                    if (data.Length % 3 != 0 || data.Length / 3 > 1024)
                    {
                        continue;
                    }
                    int n = data.Length / 3;
                    var indices = new ushort[n];
                    var densities = new byte[n];
                    for (int j = 0; j < n; j++)
                    {
                        ushort sampleIndex = (ushort)(data[j * 3] | (data[j * 3 + 1] << 8));
                        indices[j] = sampleIndex;
                        densities[j] = data[j * 3 + 2];
                    }
                    chunks.Add(new MaterialEditChunk2D { X = record.X, Y = record.Y, SampleIndices = indices, Densities = densities });
                }
                bodyFor(edit.BodyId)?.RestoreMaterialEdits(chunks);
            }
        }

        /// <summary>
        /// A world fresh off the launchpad. The player rocket is the design's main launch piece; every
        /// other launch piece becomes a vessel of its own beside it.
        /// </summary>
        /// <param name="spawnBodyId">
        /// The body the craft launches from. An id the system does not carry throws
        /// <see cref="SavegameCodecException"/>.
        /// </param>
        /// <param name="solarSystemScale">
        /// Distance-only expansion factor: scales the system's orbital distances. 1.0 is the
        /// compressed layout.
        /// </param>
        /// <param name="fallbackSpawnAngleRad">
        /// The spawn angle handed on to the spawned vessels. Null keeps the default placement.
        /// </param>
        public static WorldState FreshLaunchWorld(
            GridBlueprint blueprint,
            string spawnBodyId,
            string spawnStructureId = null,
            double? fallbackSpawnAngleRad = null,
            double? fallbackSurfaceClearanceMetres = null,
            bool includeDefaultWorldObjects = false,
            double solarSystemScale = 1.0,
            TerrainGeneration terrainGeneration = TerrainGeneration.ContinuousSeams,
            IReadOnlyList<WorldModReference> contentMods = null,
            int nextCrewOrdinal = 0,
            OrbitSpawn orbit = null,
            string homeSystemId = "sol",
            double padOffsetMetres = 0.0,
            // Empty ground: no structure is looked up, the craft spawns on bare ground.
            bool bareGround = false,
            Savegame groundOf = null)
        {
            // Every layout measurement below is taken from this effective form, not the design as
            // passed in.
            blueprint = EffectiveLaunchBlueprint(blueprint);
            SolarSystem system;
            using (HostProfile.Measure("Launch.System"))
            {
                system = SystemWithContent(homeSystemId, SolarSystemScale.FromLengthFactor(solarSystemScale),
                    terrainGeneration);
            }
            CelestialBody spawnBody = system.TryById(spawnBodyId)
                ?? throw new SavegameCodecException($"Missing launch body '{spawnBodyId}'.");
            if (groundOf != null)
            {
                // The saved ground's terrain edits are laid onto the fresh spawn body.
                RestoreTerrainEdits(groundOf, _ => spawnBody);
            }
            StructureCatalog catalog = StructuresFor(homeSystemId)
                .ForScale(system.Scale);
            StructureDef spawnStructure = bareGround
                ? null
                : SpawnStructureFor(catalog, spawnBody, spawnStructureId);
            // Prefer the cached Spawn + Components the menu's WarmLaunch already compiled.
            LaunchPieces launchPieces = LaunchPiecesCache.Get(blueprint);
            GridBlueprint spawnBlueprint = launchPieces.Spawn;
            GridBlueprintPhysics layoutPhys = GridBlueprintPhysics.Of(blueprint);
            (double minX, double minY, double maxX, double maxY) layoutBounds =
                GridBlueprintPhysics.SilhouetteExtents(blueprint);
            // Horizontal gap between silhouette centre and bounding-box centre. A silhouette
            // spanning -2 to 4 (midpoint 1) with a box centre at 0.5 gives 0.5. It is used,
            // negated, only in the empty-components fallback.
            Vec2D padAlign = new(
                (layoutBounds.minX + layoutBounds.maxX) * 0.5 - layoutPhys.BboxCentre.Item1,
                0.0);
            bool framed = blueprint.HasFrames;
            (double minX, double minY, double maxX, double maxY) drawn =
                framed ? PartFrames.CraftSilhouette(blueprint) : default;
            // For an unframed design, this is the height of the box centre above its standing
            // bottom. A centre at 3 m over a bottom at 0.5 m lifts it 2.5 m. Framed designs get no
            // lift.
            double wheelSpawnLift = framed
                ? 0.0
                : layoutPhys.BboxCentre.Item2 -
                  BlueprintCollisionGeometry.StandingBottom(blueprint);

            WorldState launched;
            // No components means the whole spawn blueprint is one vessel with id "v1".
            if (launchPieces.Components == null)
            {
                (Vec2D padAnchor, double padDrawnMin) placement = PlaneAnchor(spawnBlueprint);
                Vec2D spawnPosition = placement.padAnchor;
                double padDrawnMinY = placement.padDrawnMin;
                Vessel spawned = SpawnVessel("v1", spawnBody, spawnBlueprint,
                    spawnPosition, wheelSpawnLift, spawnStructure,
                    fallbackSpawnAngleRad, fallbackSurfaceClearanceMetres,
                    padOffsetMetres, padDrawnMinY);
                launched = new WorldState(system, new List<Vessel> { spawned }, spawned.Id)
                {
                    Structures = catalog,
                };
            }
            else
            {
                IReadOnlyList<(GridBlueprint Blueprint, bool Player)> components = launchPieces.Components;

                var multi = new List<Vessel>();
                Vessel playerVessel = null;
                int shipNumber = 1;
                for (int i = 0; i < components.Count; ++i)
                {
                    (GridBlueprint piece, bool main) = components[i];
                    (Vec2D pieceWorldPos, double pieceDrawnMinY) = PlaneAnchor(piece);
                    // A piece on no frame spawns where it sits in the design, off the design's centre.
                    if (!piece.HasFrames)
                    {
                        pieceWorldPos = LayoutOffsetFor(piece, layoutPhys);
                    }
                    Vessel vessel = SpawnVessel(
                        $"v{shipNumber++}",
                        spawnBody,
                        piece,
                        pieceWorldPos,
                        wheelSpawnLift,
                        spawnStructure,
                        fallbackSpawnAngleRad,
                        fallbackSurfaceClearanceMetres,
                        padOffsetMetres,
                        pieceDrawnMinY);
                    // Every piece starts as a rocket. Lone crew pieces are turned into astronauts
                    // further down.
                    vessel.Kind = VesselKind.Player;
                    // Every piece of the stack shares the first piece's launch lineage.
                    if (multi.Count > 0)
                    {
                        vessel.InheritLaunchLineage(multi[0]);
                    }
                    // Only the first piece flagged as player becomes the active vessel. Later
                    // flagged pieces stay separate vessels.
                    if (playerVessel == null && main)
                    {
                        playerVessel = vessel;
                    }
                    multi.Add(vessel);
                }

                if (playerVessel == null)
                {
                    // With no piece flagged, the first piece is the player.
                    playerVessel = multi.Count > 0 ? multi[0] : null;
                }
                // Still null only when the component list was empty. The whole spawn blueprint is
                // then spawned alone.
                if (playerVessel == null)
                {
                    Vessel onlyV = SpawnVessel(
                        "v1",
                        spawnBody,
                        spawnBlueprint,
                        framed ? PlaneAnchor(spawnBlueprint).padAnchor : -padAlign,
                        wheelSpawnLift,
                        spawnStructure,
                        fallbackSpawnAngleRad,
                        fallbackSurfaceClearanceMetres,
                        padOffsetMetres,
                        framed ? PlaneAnchor(spawnBlueprint).padDrawnMin : 0.0);
                    multi.Add(onlyV);
                    playerVessel = onlyV;
                }

                launched = new WorldState(system, multi, playerVessel.Id)
                {
                    Structures = catalog,
                };
            }

            // Astronauts are numbered from here. Starting at 3 with two lone crew pieces gives
            // crew-3 and crew-4 and leaves 5 as the next ordinal.
            launched.NextCrewOrdinal = nextCrewOrdinal;
            foreach (Vessel allVessels in launched.Vessels)
            {
                VesselFuel.EnsureSeeded(allVessels);
            }

            // A lone crew part spawns as an astronaut, not as a rocket.
            foreach (Vessel vessel in launched.Vessels)
            {
                GridBlueprint crew = vessel.Blueprint;
                // Only a single-part blueprint whose part is a crew species becomes an astronaut.
                if (crew == null || crew.Parts == null || crew.Parts.Count != 1 || !CrewSpecies.IsSpecies(crew.Parts[0].CatalogId))
                {
                    continue;
                }
                int crewOrdinal = launched.NextCrewOrdinal++;
                vessel.Kind = VesselKind.Astronaut;
                vessel.Name = AstronautConstants.NameFor(crewOrdinal);
                vessel.State.Throttle = 0.0;
                vessel.State.RcsEnabled = true;
                vessel.State.Astronaut = new AstronautRuntimeState
                {
                    CrewMemberId = $"crew-{crewOrdinal}",
                    WalkFacing = crew.Parts[0].Mirrored ? -1 : 1,
                };
            }

            // An orbit start skips ground settling entirely. Every vessel launched so far is
            // placed in orbit.
            if (orbit != null)
            {
                var starter = new HashSet<string>(StringComparer.Ordinal);
                foreach (Vessel vessel in launched.Vessels)
                {
                    starter.Add(vessel.Id);
                }
                PlaceLaunchInOrbit(launched, starter, spawnBody.Id, orbit);
            }
            // A craft on a structure, or placed right on the ground, is settled; one spawned with a
            // clearance above the ground is left hanging there.
            else if (spawnStructure != null || fallbackSurfaceClearanceMetres.GetValueOrDefault() <= LaunchSupportEpsilonMetres)
            {
                // A null clearance counts as zero, so the craft is settled.
                SettleFreshLaunchVessels(launched, layoutPhysics: layoutPhys);
            }

            launched.ContentStructures = Catalogs.Structures;
            // Away from sol, the chosen home becomes the current system. Sol is built at the same
            // scale and parked dormant.
            if (!string.Equals(homeSystemId, "sol", StringComparison.Ordinal))
            {
                launched.Galaxy.HomeSystemId = homeSystemId;
                launched.Galaxy.RestoreCurrentSystem(homeSystemId);
                SolarSystem sol = SolarSystem.FromCatalog(
                    Catalogs.System,
                    system.Scale,
                    terrainGeneration);
                // Sol is stored dormant with its bodies and, when asked for, its default world
                // objects; the player's vessels never go into it.
                var dormantVessels = new List<Vessel>();
                if (includeDefaultWorldObjects)
                {
                    // A scratch world used only to gather sol's default objects. It is discarded
                    // afterwards.
                    var priming = new WorldState(sol, new List<Vessel>(), "");
                    AddDefaultWorldObjects(priming);
                    dormantVessels.AddRange(priming.Vessels);
                }
                StoreDormant(launched, "sol", sol, dormantVessels, launched.SimTime, PreciseTime.Zero);
            }
            else if (includeDefaultWorldObjects)
            {
                // Default objects are added after orbit placement and settling, so they go through
                // neither.
                AddDefaultWorldObjects(launched);
            }
            launched.SetContentMods(contentMods ?? Array.Empty<WorldModReference>());
            launched.HomeBodyId = WorldContent.HomeBodyId;
            launched.RecomputeRopePairs(blueprint);
            // A fresh world counts this launch as its first.
            launched.Progression.LaunchCount = 1;
            return launched;

            (GarleZa.Core.Maths.Vec2D padAnchor, double padDrawnMin) PlaneAnchor(GarleZa.Core.Rocket.Blueprint.GridBlueprint bp)
            {
                // Framed designs take their pad anchor from their frames. Others get only the
                // silhouette-to-box horizontal offset, at zero height, with no drawn minimum.
                if (bp.HasFrames)
                {
                    // As DebugScenarios sets a framed craft down: the body grid's box centre sits
                    // this far from the silhouette's horizontal midpoint and lowest edge, and the
                    // craft turns by the body grid's angle.
                    FramePose grid = PartFrames.BodyGrid(bp);
                    (double boxX, double boxY) = GridBlueprintPhysics.Of(bp).BboxCentre;
                    Vec2D centre = grid.Apply(new Vec2D(boxX, boxY));
                    (double MinX, double MinY, double MaxX, double MaxY) silhouette = PartFrames.CraftSilhouette(bp);
                    return (new Vec2D(centre.X - (silhouette.MinX + silhouette.MaxX) * 0.5, centre.Y - silhouette.MinY), grid.AngleRad);
                }
                GarleZa.Core.Rocket.Blueprint.GridBlueprintPhysics phys =
                    GarleZa.Core.Rocket.Blueprint.GridBlueprintPhysics.Of(bp);
                (double minX, double minY, double maxX, double maxY) ext =
                    GarleZa.Core.Rocket.Blueprint.GridBlueprintPhysics.SilhouetteExtents(bp);
                GarleZa.Core.Maths.Vec2D pad = new(
                    -phys.BboxCentre.Item1 + (ext.minX + ext.maxX) * 0.5,
                    0.0);
                return (pad, 0.0);
            }
        }

        /// <summary>
        /// A script mission's opening world: the mission's craft on its start body, named, optionally
        /// put into a circular orbit, and running the mission's program.
        /// </summary>
        public static WorldState FreshScriptMissionWorld(ScriptMissionDef mission)
        {
            WorldState world = FreshLaunchWorld(
                mission.Blueprint, mission.StartBodyId,
                fallbackSpawnAngleRad: mission.SpawnAngleRad,
                fallbackSurfaceClearanceMetres: mission.ExtraClearanceMetres,
                spawnStructureId: mission.SpawnStructureId);
            world.ActiveVessel.Name = mission.VesselName;
            // Orbit placement happens only for a positive altitude, after the ground spawn and
            // settling above.
            if (mission.StartOrbitAltitudeM > 0.0)
            {
                PlaceActiveVesselInCircularOrbit(
                    world, mission.StartBodyId, mission.StartOrbitAltitudeM);
            }
            world.ActiveScript = new ProgramRunner(mission.Program);
            // A nav target is set only when the program does not use auto voyage.
            if (!mission.Program.UsesAutoVoyage)
            {
                world.SetNavTargetBody(mission.NavTargetBodyId);
            }
            return world;
        }

        /// <summary>Puts the active vessel into a circular orbit at the given altitude around a body.</summary>
        private static void PlaceActiveVesselInCircularOrbit(
            WorldState world, string bodyId, double altitudeMetres)
        {
            CircularOrbitPlacement.PlaceActiveVessel(
                world, world.SolarSystem.ById(bodyId), altitudeMetres, -Math.PI / 2.0, true);
        }

        /// <summary>
        /// Compiles a design exactly as its launch will, so the later spawn finds the shared caches
        /// already filled. Mutates no game state.
        /// </summary>
        public static void WarmLaunch(GridBlueprint design, bool storyMode, bool sharedWorld)
        {
            // Strip policy first: the simulated design may differ from the authored one. Colony
            // provenance is stamped after the strip, then the launch form the spawn uses is taken.
            GridBlueprint warmed = GarleZa.Core.Rocket.Blueprint.UnbreakableParts.AllowedIn(storyMode, sharedWorld)
                ? design
                : GarleZa.Core.Rocket.Blueprint.UnbreakableParts.Strip(design);
            GridBlueprint launchDesign = EffectiveLaunchBlueprint(EffectiveLaunchBlueprint(ColonyProvenance.Stamp(warmed, null)));
            // The result is discarded; the call is made only to fill the physics cache.
            GarleZa.Core.Rocket.Blueprint.GridBlueprintPhysics.Of(launchDesign);
            // Collision polygons are compiled only for unframed designs.
            if (!launchDesign.HasFrames)
            {
                BlueprintCollisionGeometry.StaticPolygons(launchDesign);
            }
            // This is the same cache FreshLaunchWorld reads, keyed by the same effective launch
            // form.
            LaunchPieces pieces = LaunchPiecesCache.Get(launchDesign);
            if (pieces.Components == null)
            {
                WarmCraft(pieces.Spawn);
                return;
            }
            foreach ((GridBlueprint Blueprint, bool Player) component in pieces.Components)
            {
                WarmCraft(component.Blueprint);
            }
        }

        /// <summary>
        /// The shared warm body: the production compile of one blueprint, both as spawned and in its
        /// effective runtime form.
        /// </summary>
        private static void WarmCraft(GridBlueprint blueprint)
        {
            GarleZa.Core.Rocket.Blueprint.GridBlueprintPhysics.Of(blueprint);
            // Same shared preparation a spawn runs: unpack the spares, then bake the declared
            // tank tapers in.
            GridBlueprint tanked = GarleZa.Core.Rocket.Blueprint.TankTaperResolver.LockTapers(
                PackedSpares.Unpack(new VesselState(), blueprint));
            GarleZa.Core.Rocket.Blueprint.GridBlueprintPhysics.Of(tanked);
            GarleZa.Core.Rocket.Assemblies.AssemblyCompiler.Compile(tanked);
            // Warm the simulation-entry bake too.
            GridBlueprint runtime = GarleZa.Core.Rocket.Blueprint.TankTaperResolver.LockTapers(
                EffectiveRuntimeBlueprint(tanked));
            GarleZa.Core.Rocket.Blueprint.GridBlueprintPhysics.Of(runtime);
            GarleZa.Core.Rocket.Assemblies.AssemblyCompiler.Compile(runtime);
        }

        private static GridBlueprint EffectiveLaunchBlueprint(GridBlueprint blueprint)
        {
            // Returns the cached effective form, so repeated calls with one blueprint share the
            // result.
            return EffectiveLaunchCache.Get(blueprint);
        }
    }
}
