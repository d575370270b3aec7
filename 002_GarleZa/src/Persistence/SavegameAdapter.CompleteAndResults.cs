using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
namespace GarleZa.Persistence;
/// <summary>
/// IO boundary between <see cref="WorldState"/> and <see cref="Savegame"/>.
/// All gzip/JSON/file handling stays internal and off the headless core.
/// </summary>

    public static partial class SavegameAdapter {
        /// <summary>
        /// One authoritative set of live systems plus their replayable cross-system
        /// objects. Callers must snapshot a body's current wrapper into
        /// <see cref="WorldState"/> before serializing the Sol-authoritative shared
        /// state (crew, flags, rocks, settings).
        /// </summary>
        private sealed partial class ActiveSystemSaveSources {
            /// <summary>
            /// Builds the final save by folding every live world into the given save. Any duplicate
            /// recovered craft, flag or rock id, more than 16 distinct flag pictures, or a crew or
            /// part with two different owners throws InvalidOperationException. When
            /// rootOwnsProvenance is true, the owner maps are the root's alone and no wrapper's
            /// maps are merged in.
            /// </summary>
            internal Savegame Complete(Savegame save, bool rootOwnsProvenance) {
                var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (id, dormant) in _dormant) {
                    // Sol never gets a fingerprint, from either a dormant or a live source.
                    if (id == "sol") continue;
                    var fp = FingerprintOf(dormant);
                    if (fp != null) fingerprints[id] = fp;
                }
                foreach (var world in Worlds) {
                    // Every retained wrapper — including the active one — currently
                    // carries its own CURRENT catalog identity (systems built after
                    // catalog.json changed are already owned by that catalog). The
                    // dormant save's identity must NOT follow onto them; stamping it
                    // here mislabeled a system that would then resume its edited
                    // definition.
                    if (world.Galaxy.CurrentSystemId != "sol") {
                        // Live worlds are visited after the dormant ones. A system in both keeps
                        // the fingerprint of its live SolarSystem, overwriting the dormant one.
                        fingerprints[world.Galaxy.CurrentSystemId] =
                            StarSystemFingerprint.Of(world.SolarSystem);
                    }
                }

                var flags = new List<PlantedFlag>();
                var flagIds = new HashSet<string>(StringComparer.Ordinal);
                var flagPictures = new Dictionary<string, string>(StringComparer.Ordinal);
                var drops = new List<DroppedRock>();
                var dropIds = new HashSet<string>(StringComparer.Ordinal);
                var collected = new List<CollectedRocksRecord>();

                // Heads only (two-source invariant): OWN/PART/CREW/LANDED live
                // ONLY in a system wrapper and are splayed in by offload, so the live
                // root's maps hold nothing but Sol (activation moved the crew Sol->
                // wrapper while _root still spoke for it). Copying _root's whole map
                // dropped a moved crew's owner and re-placed them at the launch pad on
                // load. The HEAD is the primary dictionary; a legacy nested table's
                // entries union in only where the head has no view.
                var owners = rootOwnsProvenance
                    ? new Dictionary<string, string>(_root.CrewOwners, StringComparer.Ordinal)
                    : new Dictionary<string, string>(StringComparer.Ordinal);
                var partOwners = rootOwnsProvenance
                    ? new Dictionary<string, string>(_root.PartOwners, StringComparer.Ordinal)
                    : new Dictionary<string, string>(StringComparer.Ordinal);
                var landed = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                var gravityMultipliers = new Dictionary<string, double>(StringComparer.Ordinal);
                var colonyStocks = new ColonyStockBook();
                var recoveredCrafts = new List<RecoveredCraftSave>();
                var recoveredIds = new HashSet<string>(StringComparer.Ordinal);
                var progression = new ProgressionState();
                // Progression starts from the root and each world merges in monotonically, so a
                // value never drops below what the root or any earlier world had.
                progression.CopyFrom(_root.Progression);
                var nextCrewOrdinal = save.NextCrewOrdinal;
                var nextFlagOrdinal = save.NextFlagOrdinal;
                var nextRockOrdinal = save.NextRockOrdinal;
                var nextLaunchOrdinal = save.NextLaunchOrdinal;
                var nextRecoveredServiceRevision = save.NextRecoveredServiceRevision;
                var merged = new ResourceSurvey();
                // The survey starts from the save's own survey, and each world's survey is merged
                // on top.
                merged.CopyFrom(save.Survey);
                foreach (var world in Worlds) {
                    // Same maximum rule as the ordinals below, for service revisions.
                    nextRecoveredServiceRevision =
                        Math.Max(nextRecoveredServiceRevision, world.NextRecoveredServiceRevision);
                    foreach (var stored in CaptureRecoveredCrafts(world, null)) {
                        // Each item is taken only from the world that owns its body. Entries a
                        // world holds for another world's body are skipped, so they never count as
                        // duplicates.
                        if (!OwnsItem(world, stored.BodyId)) continue;
                        // A recovered craft id must be unique across all worlds and must not match
                        // any vessel already in save.Vessels.
                        if (!recoveredIds.Add(stored.Id) ||
                            save.Vessels.Exists(v => v.Id == stored.Id)) {
                            throw new InvalidOperationException(
                                "Recovered craft identity appears in two authoritative locations.");
                        }
                        recoveredCrafts.Add(stored);
                    }
                    for (int i = 0; i < world.ColonyStocks.Count; i++) {
                        var entry = world.ColonyStocks.At(i);
                        if (OwnsItem(world, entry.Key.BodyId)) {
                            colonyStocks.RestoreEntry(entry.Key, entry.Amount, entry.Capacity);
                        }
                    }
                    foreach (var flag in world.PlantedFlags) {
                        if (!OwnsItem(world, flag.BodyId)) continue;
                        if (!flagIds.Add(flag.Id))
                            throw new InvalidOperationException(
                                $"Duplicate saved flag '{flag.Id}'.");
                        flags.Add(flag);
                        // A flag whose decal has no hash, or whose picture is missing from this
                        // world's store, is still saved but adds no picture.
                        if (FlagPictureStore.TryHashOf(flag.FlagDecalId, out var pictureHash) &&
                            world.FlagPictures.TryGet(pictureHash, out var picture)) {
                            flagPictures[pictureHash] = picture;
                            // The count is of distinct picture hashes after insertion. A picture
                            // shared by several flags counts once, and the 17th distinct hash
                            // throws.
                            if (flagPictures.Count > 16) {
                                throw new InvalidOperationException(
                                    "Cannot save active stellar systems: their combined flag pictures " +
                                    "exceed the session-global limit of 16.");
                            }
                        }
                    }
                    foreach (var drop in DroppedRocksWithThrown(world)) {
                        if (!OwnsItem(world, drop.BodyId)) continue;
                        // Rock identity is the sample id, and thrown rocks are included, so a rock
                        // both dropped and thrown in owned bodies throws.
                        if (!dropIds.Add(drop.Sample.Id))
                            throw new InvalidOperationException(
                                $"Duplicate saved rock '{drop.Sample.Id}'.");
                        drops.Add(drop);
                    }
                    // Collected records are not checked for duplicates.
                    foreach (var record in CollectedRocksToRecords(world)) {
                        if (OwnsItem(world, record.BodyId)) collected.Add(record);
                    }
                    // A head supersedes a table only when the head KNOWS the
                    // provenance, so splayed entries are not carried forward as
                    // Sol — the table's own entry (first within a system, then the
                    // other systems') wins, and Sol's entry reaches Sol's own
                    // table slot. Crew/part stores the wrapper's legacy maps
                    // overwriting: a store transfer (Sol->wrapper, leaving Sol's
                    // ORIGINAL mapping behind) otherwise lands on the live wrapper's
                    // entry. Heads OWN = head _root + wrapper numberings' legacy
                    // maps — the same must hold at a foreign save.
                    if (!rootOwnsProvenance) {
                        MergeOwners(owners, world.CrewOwners);
                        MergeOwners(partOwners, world.PartOwners);
                    }
                    // Landed sets are unioned across worlds without an ownership filter. A crew
                    // member landed in several systems keeps every body from each.
                    foreach (var (id, ids) in world.LandedBodyIdsByCrewId) {
                        if (!landed.TryGetValue(id, out var target))
                            landed[id] = target = new HashSet<string>(StringComparer.Ordinal);
                        target.UnionWith(ids);
                    }
                    // Gravity multipliers are body-specific and live in the wrapper
                    // that owns the body. Preserve every live bubble independently;
                    // there is no fixed world-level capacity to collide with them.
                    foreach (var (bodyId, multiplier) in world.CaptureGravityMultipliers()) {
                        // Keyed by body, so only the owning world's value is kept.
                        if (OwnsItem(world, bodyId)) gravityMultipliers[bodyId] = multiplier;
                    }
                    progression.MergeMonotonicFrom(world.Progression);
                    merged.MergeFrom(world.Survey);
                    // Each ordinal takes the maximum over the save and every world, so ids issued
                    // after load never reuse a number any world already handed out. For example,
                    // save 12 with worlds at 15 and 9 gives 15.
                    nextCrewOrdinal = Math.Max(nextCrewOrdinal, world.NextCrewOrdinal);
                    nextFlagOrdinal = Math.Max(nextFlagOrdinal, world.NextFlagOrdinal);
                    nextRockOrdinal = Math.Max(nextRockOrdinal, world.NextRockOrdinal);
                    nextLaunchOrdinal = Math.Max(nextLaunchOrdinal, world.NextLaunchOrdinal);
                }

                var landedRecords = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
                // Sets become lists here, and their order follows HashSet enumeration, not any
                // sort.
                foreach (var (id, ids) in landed)
                    landedRecords[id] = new List<string>(ids);

                // Every worked system's snapshot clock, not only the ones that
                // travelled through Sol itself. A traveler arrives AT Sol and
                // flies straight to another system — the systems never
                // into the archives, so without this the save recorded no
                // clock for intermediates and every load mid-journey restarted
                // them at Sol's current time.
                var archiveOffsets = new Dictionary<string, PreciseTime>(StringComparer.Ordinal);
                var archiveClockEpochs = new Dictionary<string, PreciseTime>(StringComparer.Ordinal);
                // Dormant entries come first. A live non-root world for the same id overwrites
                // them in the next loop.
                foreach (var (id, dormant) in _dormant) {
                    archiveOffsets[id] = dormant.StoredAtUniverseOffset;
                    // A zero epoch is never written, so an absent key is the only form of "no
                    // epoch".
                    if (dormant.IsSystemBuilt && !dormant.System.ClockEpoch.IsZero) {
                        archiveClockEpochs[id] = dormant.System.ClockEpoch;
                    }
                }
                foreach (var world in Worlds) {
                    // The root is left out of both archive maps, because its clock travels in the
                    // relativity block itself.
                    if (!ReferenceEquals(world, _root)) {
                        archiveOffsets[world.Galaxy.CurrentSystemId] =
                            world.Galaxy.UniverseTimeOffset;
                        if (!world.SystemClockEpoch.IsZero) {
                            archiveClockEpochs[world.Galaxy.CurrentSystemId] =
                                world.SystemClockEpoch;
                        }
                    }
                }
                // The root clock is ALWAYS a distinct field: Sol's binding
                // rate only equals its storage offset at epoch zero, and a fresh
                // Data.s carries no relativity block at all.
                var relativity = save.Relativity ?? new SavedRelativity {
                    UniverseTimeOffset = _root.Galaxy.UniverseTimeOffset,
                    SystemClockEpoch = _root.SystemClockEpoch,
                };
                // Only a save with no relativity block is seeded from the root. Either way, both
                // archive maps are always replaced.
                relativity = relativity with {
                    ArchiveOffsets = archiveOffsets,
                    ArchiveClockEpochs = archiveClockEpochs,
                };
                // Fields not listed here carry over unchanged from the incoming save. The
                // progression collections are copied into new lists so the save does not share
                // them with the progression object.
                return save with {
                    SystemFingerprints = fingerprints,
                    Relativity = relativity,
                    PlantedFlags = flags,
                    FlagPictures = flagPictures,
                    DroppedRocks = drops, CollectedRocks = collected,
                    CrewOwners = owners, PartOwners = partOwners,
                    PlayerNames = new Dictionary<string, string>(
                        _root.PlayerNames, StringComparer.Ordinal),
                    LandedBodyIdsByCrewId = landedRecords,
                    GravityMultipliers = gravityMultipliers,
                    NextCrewOrdinal = nextCrewOrdinal, NextFlagOrdinal = nextFlagOrdinal,
                    NextRockOrdinal = nextRockOrdinal, NextLaunchOrdinal = nextLaunchOrdinal,
                    Survey = merged, ColonyStocks = colonyStocks, RecoveredCrafts = recoveredCrafts,
                    NextRecoveredServiceRevision = nextRecoveredServiceRevision,
                    ResearchXp = progression.ResearchXp, Program = ProgramSave.Capture(progression.Program),
                    LaunchCount = progression.LaunchCount,
                    UnlockedPartIds = new List<string>(progression.UnlockedPartIds),
                    UnlockedPartChoices = new List<PartChoice>(progression.UnlockedPartChoices),
                    EarnedBadgeIds = new List<string>(progression.EarnedBadgeIds),
                    SeenGuidanceStepIds = new List<string>(progression.SeenGuidanceStepIds),
                    DiscoveryKeys = new List<string>(progression.DiscoveryKeys),
                    LandedBodyIds = new List<string>(progression.LandedBodyIds),
                    ClosestApproachMetresByBodyId = new Dictionary<string, double>(
                        progression.ClosestApproachMetresByBodyId),
                };
            }

            /// <summary>
            /// Repeating an identical owner is accepted. A different owner throws after earlier
            /// entries have already been merged into the target.
            /// </summary>
            private static void MergeOwners(Dictionary<string, string> into, IReadOnlyDictionary<string, string> from) {
                foreach (var (crew, owner) in from)
                    if (into.TryGetValue(crew, out var existing) && existing != owner)
                        throw new InvalidOperationException($"Conflicting provenance for '{crew}'.");
                    else into[crew] = owner;
            }
        }

        /// <summary>
        /// Captures the current body-surface launch separately from any pad build, so
        /// a stacked grounded structure can still be selected by its own root identity
        /// while inspecting or launching an upper component.
        /// </summary>
        private sealed partial record LaunchPieces(
            GridBlueprint Spawn,
            IReadOnlyList<(GridBlueprint Blueprint, bool IsFreeFall)> Components);

        /// <summary>
        /// One verified batch created by launching the current drawing as a NEW
        /// vehicle.
        /// </summary>
        public readonly record struct LaunchNewRocketResult(Savegame Save, IReadOnlySet<string> NewVesselIds,
            PadSuitClearance PadSuits = null);

        /// <summary>
        /// A draft launched onto the vehicle whose replaceable root it occupied. It embeds
        /// the replacement's Node-1 root for a remote stack.
        /// </summary>
        public readonly record struct LiveLaunchResult(string StartBodyId, string StartStructureId, GridBlueprint LaunchBlueprint,
            IReadOnlySet<string> NewVesselIds, IReadOnlySet<string> RemovedVesselIds);

        /// <summary>A hydrated non-root persistent system.</summary>
        private readonly record struct LoadedSystem(string Id, SolarSystem System);
    }
