// SavegameAdapter.cs
// Translates between the live WorldState+SolarSystem and the persistable Savegame record,
// and rebuilds a WorldState from one.
using static GarleZa.Loc;

using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

public static partial class SavegameAdapter
{
    public static readonly string WrongStarSystemMessage = Loc.Mark(
        "This world is in another star system and cannot be resumed here.");
    /// <summary>
    /// Each derived blueprint form goes through its own BlueprintMemo built from the derivation it
    /// applies.
    /// </summary>
    static readonly BlueprintMemo<GridBlueprint> EffectiveLaunchCache = new(ComputeEffectiveLaunchBlueprint);
    static readonly BlueprintMemo<LaunchPieces> LaunchPiecesCache = new(ComputeLaunchPieces);
    static readonly BlueprintMemo<GridBlueprint> NormalizedSeams = new(DockSeamDeriver.Normalize);
    /// <summary>
    /// Order matters here: variants must be resolved before decals are baked into parts, and the
    /// reference image is stripped from that baked result.
    /// </summary>
    static readonly BlueprintMemo<GridBlueprint> EffectiveRuntimeCache = new(blueprint =>
        StripReferenceImage(DecalBake.BakeDecalsToParts(RequireResolvedVariants(blueprint))));

    public static IReadOnlyList<RecoveredCraftSave> CaptureRecoveredCrafts(
        WorldState world,
        string? systemId = null)
    {
        var entries = new List<RecoveredCraftSave>();
        foreach (RecoveredCraft recovered in world.RecoveredCrafts.Values)
        {
            // A null systemId captures every stored craft; otherwise only crafts recorded in that
            // exact system are kept.
            if (systemId is not null && recovered.StarSystemId != systemId) continue;
            // Each craft is snapshotted as launched, at the time it was recovered, in its own star
            // system.
            entries.Add(new RecoveredCraftSave(
                recovered.Id,
                SnapshotOf(
                    recovered.Craft,
                    includeAutomation: true,
                    timelineTime: recovered.RecoveredAtSimTime,
                    starSystemId: recovered.StarSystemId),
                recovered.BodyId,
                recovered.StarSystemId,
                recovered.RecoveredAtSimTime,
                recovered.OwnerKey,
                recovered.ServiceRevision));
        }
        return entries;
    }

    /// <summary>Validates and rebuilds each stored craft inside a temporary world of its own, so a craft that
    /// fails validation rejects the entire save.</summary>
    public static List<RecoveredCraft> DecodeRecoveredCrafts(
        WorldState world,
        Savegame template,
        IReadOnlyList<RecoveredCraftSave> entries)
    {
        var recovered = new List<RecoveredCraft>();
        var map = new SavedGalaxyMap(template, GalacticCatalog.Default);
        foreach (RecoveredCraftSave entry in entries)
        {
            RecoveredCraftCodec.Validate(entry);
            string systemId = map.SystemId(entry.StarSystemId);
            // The envelope takes career, galaxy and ownership fields from the template but holds
            // only this one craft and no stored crafts, so rebuilding it cannot recurse into other
            // entries.
            var envelope = EnvelopeOf(world, template.Name) with {
                Mode = template.Mode,
                CareerVersion = template.CareerVersion,
                Program = template.Program,
                CurrentStarSystemId = systemId,
                HomeStarSystemId = template.HomeStarSystemId,
                SystemFingerprints = template.SystemFingerprints,
                GalaxyGeneration = template.GalaxyGeneration,
                Vessels = [entry.Craft],
                ActiveVesselId = entry.Id,
                RecoveredCrafts = [],
                CrewOwners = template.CrewOwners,
                PartOwners = template.PartOwners,
            };
            // The live loaded system is reused only when the craft belongs to the current system;
            // otherwise the system is built from the envelope.
            WorldState craftWorld = FromSavegame(
                envelope,
                systemId == world.Galaxy.CurrentSystemId ? LoadedSystemOf(world) : null,
                restoreTerrain: false);
            // A missing vessel means the rebuild dropped it, and throwing here rejects the whole
            // save rather than skipping one entry.
            Vessel? crafted = craftWorld.ById(entry.Id);
            if (crafted is null)
                throw new SavegameCodecException("Stored craft failed physical validation.");
            crafted.CrewSeededBlueprint = crafted.Blueprint;
            // The body comes from the rebuilt vessel rather than the entry, and the system id is
            // the mapped one.
            recovered.Add(new RecoveredCraft(
                entry.Id,
                crafted,
                crafted.PrimaryBody.Id,
                entry.RecoveredAtSimTime,
                entry.OwnerKey,
                entry.ServiceRevision,
                craftWorld.Galaxy.CurrentSystemId));
        }
        return recovered;
    }

    /// <summary>Transfers a validated stored hull onto its recovery body under the owner's active session
    /// identity. A failed physical clearance preserves the stored entry unchanged.</summary>
    public static bool TryDeployRecoveredCraft(
        WorldState world,
        string id,
        string owner,
        long revision,
        out string? refusal)
    {
        refusal = null;
        // A true result with a null source is still refused.
        if (!world.CanServiceRecoveredCraft(id, owner, out RecoveredCraft? source) || source is null)
        {
            refusal = Loc.T("That stored craft is unavailable.");
            return false;
        }

        // A craft can only be reused from its own star system; any other system yields a null body
        // and a refusal.
        CelestialBody? body = source.StarSystemId == world.Galaxy.CurrentSystemId
            ? world.SolarSystem.TryById(source.BodyId)
            : null;
        if (body is null)
        {
            refusal = Loc.T("Travel to the craft's stored star system before reusing it.");
            return false;
        }
        // A spawn structure is used only for the home body in the home system; elsewhere the craft
        // lands on bare ground.
        StructureDef? structure = source.BodyId == world.HomeBodyId &&
            source.StarSystemId == world.Galaxy.HomeSystemId
            ? SpawnStructureFor(world.Structures, body, null)
            : null;
        // Without a structure, the craft keeps the polar angle of its stored position, e.g.
        // position (0, 5) gives π/2.
        double angle = structure?.Angle ?? Math.Atan2(source.Craft.State.Position.Y, source.Craft.State.Position.X);
        // Heading is a quarter turn past the placement angle, e.g. angle 0 gives heading π/2.
        double outwardHeading = angle + Math.PI / 2.0;
        // Support height is zero on bare ground, otherwise terrain offset plus deck top, e.g. 2 +
        // 6 = 8 m.
        double support = structure is null
            ? 0.0
            : structure.TerrainOffsetMetres + StructureDeckTop(structure);
        Vec2D position = TeleportPlacement.GroundedPosition(source.Craft, body, angle, outwardHeading, support);
        // Every refusal before the world call below leaves the stored entry untouched.
        foreach (Vessel other in world.Vessels)
        {
            if (other.PrimaryBody.Id != body.Id) continue;
            // Clearance is both bounding radii plus a 5 m margin, e.g. radii 10 and 8 need 23 m
            // between centres.
            double clearance = VesselCollisionGeometry.BoundingRadius(other) +
                VesselCollisionGeometry.BoundingRadius(source.Craft) + 5.0;
            if ((other.State.Position - position).Length < clearance)
            {
                refusal = Loc.T("The recovery site is occupied. Move the nearby craft before reuse.");
                return false;
            }
        }
        // The revision is passed through, and any failure is reported as the craft having changed.
        if (!world.TryDeployRecoveredCraft(id, owner, revision, position, outwardHeading,
            out _))
        {
            refusal = Loc.T("The stored craft changed before reuse.");
            return false;
        }
        return true;
    }

    /// <summary>Builds the origin world before the first spawn. When the home system is not Sol, a default
    /// Sol system with its initial world objects is stored as a dormant system under the "sol" key.</summary>
    internal static Savegame InitializeSharedStart(Savegame draft)
    {
        // Only pre-flight drafts are initialised; any other draft is returned unchanged.
        if (!draft.IsPreFlight) return draft;
        // The world is always built in the home system, whatever the draft's current system is.
        WorldState world = FromSavegame(draft with { CurrentStarSystemId = draft.HomeStarSystemId });
        AddDefaultWorldObjects(world);
        if (world.Galaxy.HomeSystemId != "sol")
        {
            SolarSystem canonicalSol = SystemWithContent(
                "sol", world.SolarSystem.Scale, world.SolarSystem.TerrainGeneration);
            WorldState canonical = new(canonicalSol, [], "");
            AddDefaultWorldObjects(canonical);
            StoreDormant(
                world,
                "sol",
                canonicalSol,
                [.. canonical.Vessels],
                world.SimTime,
                PreciseTime.Zero);
        }
        // The draft's start choices and player records are copied onto the rebuilt save.
        return ToSavegame(world, draft.Name, draft.StartBodyId, draft.LaunchBlueprint,
                draft.StartStructureId) with
            {
                StartChosen = draft.StartChosen,
                StartOrbit = draft.StartOrbit,
                PlayerLaunchSites = draft.PlayerLaunchSites,
                PlayerIdentityKeys = draft.PlayerIdentityKeys,
            };
    }

    // ===== Save: WorldState+SolarSystem -> Savegame =====

    static void CollectRopePairs(IReadOnlyList<RopePair> pairs, ref SaveRecordScope scope) {
        foreach (RopePair pair in pairs)
        {
            // A rope is saved only when both ends are saved vessels.
            if (!scope.savedIds.Contains(pair.VesselIdA) || !scope.savedIds.Contains(pair.VesselIdB)) continue;
            // With system sources present, a pair already seen is saved only once.
            if (scope.systems is null || scope.ropeIds.Add((
                    pair.VesselIdA, pair.PartInstanceIdA, pair.VesselIdB, pair.PartInstanceIdB)))
                scope.ropePairs.Add(new RopePair(pair));
        }
    }
    static void CollectTerrainEdits(SolarSystem bodySystem, ref SaveRecordScope scope) {
        foreach (CelestialBody body in bodySystem.Bodies)
        {
            foreach (Crater crater in body.Craters)
                scope.craters.Add(new CraterRecord
                {
                    BodyId = body.Id,
                    CentreAngle = crater.CentreAngle,
                    HalfWidthRad = crater.HalfWidthRad,
                    DepthMetres = crater.DepthMetres,
                });
            foreach (DigSite dig in body.Digs)
                scope.digs.Add(new DigRecord
                {
                    BodyId = body.Id,
                    StartAngle = dig.StartAngle,
                    StepRad = dig.StepRad,
                    DepthsMetres = [.. dig.DepthsMetres],
                    // A missing void list stays null rather than becoming an empty list.
                    VoidRoofDepths = dig.VoidRoofDepths is { } roof ? [.. roof] : null,
                    VoidFloorDepths = dig.VoidFloorDepths is { } floor ? [.. floor] : null,
                    VoidBands = SnapshotBands(dig),
                });

            MaterialEditChunk2D[] edits = body.SnapshotMaterialEdits();
            // Bodies without material edits produce no material record.
            if (edits.Length == 0) continue;
            var chunks = new List<MaterialEditChunkRecord>(edits.Length);
            for (int c = 0; c < edits.Length; c++)
            {
                MaterialEditChunk2D chunk = edits[c];
                // Little-endian u16 index + u8 density per sample.
                var payload = new byte[chunk.SampleIndices.Length * 3];
                for (int k = 0; k < chunk.SampleIndices.Length; k++)
                {
                    ushort index = chunk.SampleIndices[k];
                    // Example: index 0x1234 with density 7 becomes bytes 34 12 07; indices above
                    // 65535 cannot be stored.
                    payload[k * 3]     = (byte)index;
                    payload[k * 3 + 1] = (byte)(index >> 8);
                    payload[k * 3 + 2] = chunk.Densities[k];
                }
                chunks.Add(new MaterialEditChunkRecord
                {
                    X = chunk.X,
                    Y = chunk.Y,
                    SamplesBase64 = Convert.ToBase64String(payload),
                });
            }
            scope.materialEdits.Add(new MaterialEditRecord { BodyId = body.Id, Chunks = chunks });
        }
    }
    static void CollectContactExclusions(WorldState source, ref ContactExclusionScope scope) {
        // Placeholders only; TryParsePairKey fills both before they are read.
        string first = default!, second = default!;
        foreach (var entry in source.VesselContactPartExclusions) {
            (string key, var excluded) = entry;
            // Skips empty exclusions, unparsable keys, pairs with an unsaved vessel and keys
            // already saved.
            if (excluded.Count == 0 || !OrbitalContactResolver.TryParsePairKey(key, out first, out second)
                || !scope.savedIds.Contains(first) || !scope.savedIds.Contains(second)
                || !(scope.seen ??= new HashSet<string>(StringComparer.Ordinal)).Add(key))
                continue;
            var part = new List<string>(excluded);
            // Ordinal sorting makes the saved part list independent of set iteration order.
            part.Sort(StringComparer.Ordinal);
            (scope.result ??= []).Add(new ContactExclusionRecord(first, second, part));
        }
    }

    /// <summary>What a save gathers as it goes: the ids of the vessels it keeps, the ropes between
    /// them (with the endpoints already written when the save draws on several systems), and the
    /// craters, digs and material edits of every body it covers.</summary>
    private struct SaveRecordScope
    {
        internal HashSet<string> savedIds;
        internal ActiveSystemSaveSources? systems;
        internal HashSet<(string, string, string, string)> ropeIds;
        internal List<RopePair> ropePairs;
        internal List<CraterRecord> craters;
        internal List<DigRecord> digs;
        internal List<MaterialEditRecord> materialEdits;
    }

    /// <summary>The contact exclusions a save keeps: between two saved vessels, each pair once.</summary>
    private struct ContactExclusionScope
    {
        internal HashSet<string> savedIds;
        internal HashSet<string>? seen;
        internal List<ContactExclusionRecord>? result;
    }

    private sealed partial class ActiveSystemSaveSources(WorldState root)
    {
        private readonly WorldState _root = root;
        internal IReadOnlyDictionary<string, DormantStellarSystem> DormantSystems => _dormant;
        internal readonly List<WorldState> Worlds = [];
        private readonly Dictionary<string, WorldState> _active = new(StringComparer.Ordinal);
        private readonly Dictionary<string, WorldState> _bodyOwners = new(StringComparer.Ordinal);
        private readonly Dictionary<string, DormantStellarSystem> _dormant = new(StringComparer.Ordinal);

        internal static ActiveSystemSaveSources? Create(
            WorldState root,
            IReadOnlyList<SaveVesselSource> vessels,
            IReadOnlyList<WorldState>? activeWorlds,
            IReadOnlyDictionary<string, DormantStellarSystem>? externalDormantSystems)
        {
            var result = new ActiveSystemSaveSources(root);
            // The root is added first, and every later world is checked against its settings.
            result.Add(root);
            if (activeWorlds is not null)
                foreach (WorldState world in activeWorlds)
                    result.Add(world);
            foreach (SaveVesselSource source in vessels)
                result.Add(source.World);
            // A single world without external archives needs no multi-system bookkeeping.
            if (result.Worlds.Count == 1 && (externalDormantSystems is null || externalDormantSystems.Count == 0))
                return null;
            // External archives are registered before the worlds' own archives, so a world archive
            // for the same system must be the very same instance.
            if (externalDormantSystems is not null)
                foreach ((string systemId, DormantStellarSystem dormant) in externalDormantSystems)
                {
                    // An external archive may not name a loaded system, and its key must match its
                    // own SystemId.
                    if (result._active.ContainsKey(systemId) || systemId != dormant.SystemId)
                        throw new InvalidOperationException("External archive conflicts with a loaded stellar system.");
                    result._dormant.Add(systemId, dormant);
                }
            foreach (WorldState world in result.Worlds)
            {
                // A world with a private timeline or anything in interstellar transit cannot be
                // saved this way.
                if (world.PrivateTimeline || world.Galaxy.InterstellarVessels.Count != 0 ||
                    world.Galaxy.DormantFormations.Count != 0)
                    throw new InvalidOperationException(
                        "Physical system saves cannot flatten an interstellar journey.");
                foreach ((string systemId, DormantStellarSystem dormant) in world.Galaxy.DormantSystems)
                {
                    // A system loaded as an active world is not taken from its dormant archive.
                    if (result._active.ContainsKey(systemId)) continue;
                    if (result._dormant.TryGetValue(systemId, out DormantStellarSystem? canonical)
                        && !ReferenceEquals(canonical, dormant))
                        throw new InvalidOperationException("Two archives claim stellar system '" + systemId + "'.");
                    result._dormant[systemId] = dormant;
                }
            }
            // Vessel ids must be unique across all active sources and every archive.
            var saved = new HashSet<string>(StringComparer.Ordinal);
            foreach (SaveVesselSource source in vessels)
            {
                // Each saved vessel's primary body must belong to the world it was supplied with.
                if (!source.World.SolarSystem.Owns(source.Vessel.PrimaryBody))
                    throw new InvalidOperationException(
                        "A saved vessel is bound to a different stellar environment: " +
                        source.World.ForeignBindingText(source.Vessel) + ".");
                if (!saved.Add(source.Vessel.Id))
                    throw new InvalidOperationException("Two active sources claim vessel '" + source.Vessel.Id + "'.");
            }
            foreach (DormantStellarSystem dormant in result._dormant.Values)
                foreach (Vessel vessel in dormant.Vessels)
                    if (!saved.Add(vessel.Id))
                        throw new InvalidOperationException(
                            "A saved archive duplicates vessel '" + vessel.Id + "'.");
            return result;
        }

        private void Add(WorldState world)
        {
            ArgumentNullException.ThrowIfNull(world);
            string systemId = world.Galaxy.CurrentSystemId;
            // Adding the same world twice is ignored; a different world for the same system
            // throws.
            if (_active.TryGetValue(systemId, out WorldState? existing))
            {
                if (!ReferenceEquals(existing, world))
                    throw new InvalidOperationException("Two active worlds claim stellar system '" + systemId + "'.");
                return;
            }
            // Every active world must match the root's scale, terrain, home system, epoch, gravity
            // model, mode, balance and mod count.
            if (world.SolarSystem.Scale != root.SolarSystem.Scale ||
                world.SolarSystem.TerrainGeneration != root.SolarSystem.TerrainGeneration ||
                world.Galaxy.HomeSystemId != root.Galaxy.HomeSystemId ||
                world.EpochSimTime != root.EpochSimTime ||
                world.GravityModel != root.GravityModel ||
                world.Progression.Mode != root.Progression.Mode ||
                world.Progression.VehicleBalance != root.Progression.VehicleBalance ||
                world.ContentMods.Count != root.ContentMods.Count)
                throw new InvalidOperationException("Active stellar systems must share their admitted world content and settings.");
            // Mods are compared by position, so the same mods in a different order are rejected.
            for (int i = 0; i < world.ContentMods.Count; ++i)
                if (world.ContentMods[i] != root.ContentMods[i])
                    throw new InvalidOperationException("Active stellar systems must share exact mod releases.");
            _active.Add(systemId, world);
            // Body ids must be unique across all active systems.
            foreach (CelestialBody body in world.SolarSystem.Bodies)
                if (!_bodyOwners.TryAdd(body.Id, world))
                    throw new InvalidOperationException("Two active stellar systems contain body '" + body.Id + "'.");
            Worlds.Add(world);
        }

        private bool OwnsItem(WorldState world, string bodyId)
        {
            // Bodies outside every active system are attributed to the root world only.
            return _bodyOwners.TryGetValue(bodyId, out WorldState? owner)
                ? ReferenceEquals(owner, world)
                : ReferenceEquals(world, root);
        }
    }

    static WorldState BuildFreshLaunchWorld(double padOffsetMetres, ref FreshLaunchScope scope) {
        using (HostProfile.Measure("Launch.FreshWorld"))
        {
        // Builds the launch world from the chosen spawn and the previous save's settings.
        return FreshLaunchWorld(
#if GARLEZA_OTHER_VERSION // another version's colony site, whose outward heading this version's FreshLaunchWorld takes no parameter for
            scope.launchBlueprint, scope.padBodyId, scope.spawnStructure, scope.colonySite?.Angle, scope.colonySite?.OutwardHeading,
#else
            scope.launchBlueprint, scope.padBodyId, scope.spawnStructure, scope.colonySite?.Angle, scope.colonySite?.Clearance,
#endif
            false, scope.previous.SolarSystemScale, terrainGeneration: scope.previous.TerrainGeneration,
#if GARLEZA_OTHER_VERSION // another version's FreshLaunchWorld parameters: requiredMods, system, requestedStructurePosition, previous
            requiredMods: scope.previous.RequiredMods, nextCrewOrdinal: scope.previous.NextCrewOrdinal,
            system: LaunchSystemOf(scope.previous, scope.padBodyId), padOffsetMetres: padOffsetMetres,
            requestedStructurePosition: scope.colonySite.HasValue, previous: scope.previous);
#else
            contentMods: scope.previous.RequiredMods, nextCrewOrdinal: scope.previous.NextCrewOrdinal,
            homeSystemId: LaunchSystemOf(scope.previous, scope.padBodyId), padOffsetMetres: padOffsetMetres,
            bareGround: scope.colonySite.HasValue, groundOf: scope.previous);
#endif
        }
    }

    static void CollectPadOccupants(List<Vessel> craft, ref PadOccupancyScope scope) {
        foreach (Vessel occupant in craft)
        {
            // Only hulls whose outward span overlaps the pad footprint count as occupants.
            var span = SurfaceHullSpan.Of(occupant, scope.anchor, scope.tangent, scope.outward);
            // Tolerances are asymmetric: a hull may end up to 30 m below the footprint but start
            // no more than 3 m above it and still count.
            if (!span.IsValid || span.MaxOutward < scope.footprint.MinOutward - 30.0
                || span.MinOutward > scope.footprint.MaxOutward + 3.0)
                continue;
            scope.occupants.Add(span.Along);
        }
    }

    /// <summary>What a pad launch's fresh world is built from: the craft, where it stands, and the
    /// save it replaces.</summary>
    private struct FreshLaunchScope
    {
        internal GridBlueprint launchBlueprint;
        internal string padBodyId;
        internal string? spawnStructure;
        internal (double Angle, double Clearance)? colonySite;
        internal Savegame previous;
    }

    /// <summary>The pad's frame and the new craft's footprint on it, and the launch-track spans that
    /// the craft already there take up.</summary>
    private struct PadOccupancyScope
    {
        internal Vec2D anchor, tangent, outward;
        internal SurfaceHullSpan footprint;
        internal List<PadLaunchSpot.Span> occupants;
    }
}
