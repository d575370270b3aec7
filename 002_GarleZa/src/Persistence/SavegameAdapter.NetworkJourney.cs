/*
 * Checks that a decoded save may resume a networked journey, restores a WorldState from it, and
 * then proves the restore changed nothing. The checks run first: the envelope and schema, whether
 * the world content matches the admitted content, then each kind of record (body edits, craft,
 * formations, the relativity frame, the active craft and ropes). Only after that does FromSavegame
 * run. The result is then compared with the save on frame membership, flag artwork and each
 * craft's re-encoded JSON, and FirstDifference names the first changed path. Every failure goes
 * through RequireJourney as a SavegameCodecException. Two launch-payment helpers charge a career
 * program for a first or detached launch.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

public static partial class SavegameAdapter
{
    /// <summary>Restore decoded network-journey authority after validating every retained record.</summary>
    internal static WorldState RestoreNetworkJourney(
        Savegame save,
        WorldState admittedContent,
        IReadOnlySet<string>? loadedVesselIds = null,
        bool stored = false)
    {
        // A null loadedVesselIds means no loaded-frame subset was given, and later checks then
        // compare against the whole save instead.
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(admittedContent);
        if (loadedVesselIds is not null)
            SavegameCodec.ValidateNetworkJourneyLoadedVessels(save.Vessels,
                save.CurrentStarSystemId, save.ActiveVesselId, loadedVesselIds);
        // Recorded before the restore so a change to the loaded mod catalogs during FromSavegame
        // can be detected once it returns.
        int generation = GarleZa.Mods.Catalogs.Generation;
        // Stored snapshots from schema 95 onward are still accepted.
        if ((save.SchemaVersion != 101
                && (!stored || save.SchemaVersion is < 95 or >= 101))
            || save.AuthorityRestart is not null || save.RejectedAuthorityRestart is not null
            || save.AuthorityRestartRequired) RequireJourney(false,
            "unsupported snapshot schema or authority envelope");
        // Generation 9 is accepted for any save, while generation 1 is accepted only for a save
        // that never travelled beyond its home system.
        RequireJourney(save.GalaxyGeneration == 9
            || (!save.HasTravelledBeyondHome && save.GalaxyGeneration == 1),
            "galaxy generator differs");
        // The difference is the name of the first mismatched setting, or null when everything
        // matches.
        string? contentDifference = NetworkJourneyContentDifference(save, admittedContent);
        RequireJourney(contentDifference is null, "world content differs: " + contentDifference);
        // SequenceEqual is order-sensitive, so the same mods in a different order fail. The save's
        // mods and the currently active mods must both match the admitted list.
        RequireJourney(save.RequiredMods.SequenceEqual(admittedContent.ContentMods)
            && Mods.WorldContent.ActiveMods.SequenceEqual(admittedContent.ContentMods),
            "mod releases differ");
        RequireJourney(double.IsFinite(save.SimTime) && double.IsFinite(save.EpochSimTime), "nonfinite clock");
        // Only N-body gravity needs saved ephemeris; other gravity models pass without it.
        RequireJourney(save.GravityModel != GravityModel.NBody || save.BodyEphemeris is not null,
            "missing integrated celestial state");
        GalacticCatalog catalog = GalacticCatalog.Default;
        var systems = new Dictionary<string, SolarSystem>(StringComparer.Ordinal);
        // Builds each system at most once per id, using the save's scale and terrain generation,
        // and caches it. An id the catalog does not know passes the check; a known id must be
        // navigable.
        SolarSystem System(string? id)
        {
            RequireJourney(catalog.TryById(id ?? string.Empty) is null or { IsNavigable: true },
                "unknown stellar environment");
            return systems.TryGetValue(id!, out SolarSystem? found)
                ? found
                : systems[id!] = SystemWithContent(id!, SolarSystemScale.FromLengthFactor(save.SolarSystemScale),
                    save.TerrainGeneration);
        }
        // Resolves the current, home and every fingerprinted system up front, so a bad environment
        // id fails before any record-level check.
        System(save.CurrentStarSystemId); System(save.HomeStarSystemId);
        foreach (string id in save.SystemFingerprints.Keys) System(id);
        // Resolves only within the current star system, so every per-body record below must name a
        // body of that system. It is also used later as the survey resolver.
        CelestialBody Body(string? id) => System(save.CurrentStarSystemId).TryById(id ?? string.Empty)
            ?? throw new SavegameCodecException("Invalid network journey: unknown selected body.");
        Body(save.StartBodyId);
        if (save.NavTargetBodyId is not null) Body(save.NavTargetBodyId);
        // Unlike System, an unknown target id fails here because the catalog lookup must return a
        // navigable entry.
        if (save.NavTargetStarSystemId is not null)
            RequireJourney(catalog.TryById(save.NavTargetStarSystemId) is { IsNavigable: true },
                "unknown stellar target");
        foreach (string id in save.GravityMultipliers.Keys) Body(id);
        foreach (CraterRecord crater in save.Craters)
        {
            Body(crater.BodyId);
            // Builds a Crater and requires its CentreAngle to equal the stored value, so a centre
            // the constructor would alter is refused instead of quietly adjusted. Width and depth
            // must be finite and strictly positive, which rules out zero.
            RequireJourney(double.IsFinite(crater.CentreAngle) && new Crater(
                crater.CentreAngle, crater.HalfWidthRad, crater.DepthMetres).CentreAngle
                == crater.CentreAngle && double.IsFinite(crater.HalfWidthRad)
                && crater.HalfWidthRad > 0 && double.IsFinite(crater.DepthMetres)
                && crater.DepthMetres > 0, "invalid crater");
        }
        foreach (DigRecord dig in save.Digs)
        {
            Body(dig.BodyId);
            // The step must lie in the range (0, SpringSettleQuietSpin], and at least three depth
            // samples are required.
            RequireJourney(double.IsFinite(dig.StartAngle) && double.IsFinite(dig.StepRad)
                && dig.StepRad > 0 && dig.StepRad <= SpringSettleQuietSpin && dig.DepthsMetres.Count >= 3,
                "invalid excavation");
            // The site is rebuilt from the record and then read back. Any value the DigSite
            // constructor changed counts as damage needing repair, and the record is refused.
            var digSite = new DigSite(dig.StartAngle, dig.StepRad, dig.DepthsMetres,
                dig.VoidRoofDepths, dig.VoidFloorDepths);
            IReadOnlyList<double[]>? bands = dig.VoidBands;
            if (bands is not null)
            {
                // There must be exactly one band entry per depth sample before RestoreBands is
                // called.
                RequireJourney(bands.Count == dig.DepthsMetres.Count, "invalid excavation bands");
                digSite.RestoreBands(bands);
            }
            RequireJourney(digSite.StartAngle == dig.StartAngle
                && digSite.DepthsMetres.SequenceEqual(dig.DepthsMetres)
                && EqualJourneySamples(dig.VoidRoofDepths, digSite.VoidRoofDepths)
                && EqualJourneySamples(dig.VoidFloorDepths, digSite.VoidFloorDepths),
                "excavation needs repair");
            // The restored bands are compared entry by entry. A null restored list against
            // non-null input fails.
            if (bands is not null)
            {
                IReadOnlyList<double[]>? restoredBands = digSite.VoidBands;
                RequireJourney(restoredBands is not null && bands.Count == restoredBands.Count,
                    "excavation bands need repair");
                for (int i = 0; i < bands.Count; i++)
                    RequireJourney(EqualJourneySamples(bands[i], restoredBands![i]),
                        "excavation bands need repair");
            }
        }
        // Each body may have only one material-edit record, because the restore replaces the whole
        // field per body.
        var editedBodies = new HashSet<string>(StringComparer.Ordinal);
        foreach (MaterialEditRecord edit in save.MaterialEdits)
        {
            Body(edit.BodyId);
            // Restore replaces one complete field per body, so older duplicate
            // rows and oversized overlays are schema-invalid, not grid-shaped.
            RequireJourney(editedBodies.Add(edit.BodyId) && edit.Chunks.Count <= 4096,
                "invalid material edits");
            // Chunk coordinates must be unique within a body's edit, and the encoded text is
            // capped at 4096 characters.
            var editedChunks = new HashSet<(int, int)>();
            foreach (MaterialEditChunkRecord chunk in edit.Chunks)
            {
                RequireJourney(editedChunks.Add((chunk.X, chunk.Y))
                    && chunk.SamplesBase64.Length <= 4096, "invalid material chunk");
                byte[] bytes;
                // Malformed base64 is rethrown as the codec exception, so callers see a single
                // failure type.
                try { bytes = Convert.FromBase64String(chunk.SamplesBase64); }
                catch (FormatException) { throw new SavegameCodecException(
                    "Invalid network journey material encoding."); }
                // Samples are 3-byte records, with at most 1024 per chunk. For example, 9 bytes
                // give 3 samples, while 10 bytes fail.
                RequireJourney(bytes.Length % 3 == 0 && bytes.Length / 3 <= 1024,
                    "invalid material samples");
                var samplesInChunk = new HashSet<int>();
                for (int offset = 0; offset < bytes.Length; offset += 3)
                {
                    // The index is the first two bytes of a record, read little-endian; for
                    // example, bytes 0x05, 0x01 give 261. It must be below 1024 and unique within
                    // the chunk. The third byte is not inspected here.
                    int localSample = bytes[offset] | bytes[offset + 1] << 8;
                    RequireJourney(localSample < 1024 && samplesInChunk.Add(localSample),
                        "invalid material sample index");
                }
            }
        }
        // Flags, dropped rocks and collected rocks are checked only for a body in the current
        // system.
        foreach (string id in save.PlantedFlags.Select(flag => flag.BodyId)) Body(id);
        foreach (DroppedRock rock in save.DroppedRocks) Body(rock.BodyId);
        foreach (CollectedRocksRecord rocks in save.CollectedRocks) Body(rocks.BodyId);
        // Maps each craft id to its snapshot. TryAdd refuses duplicates, and blank ids are refused
        // before the add.
        var logical = new Dictionary<string, VesselSnapshot>(StringComparer.Ordinal);
        foreach (VesselSnapshot vessel in save.Vessels)
        {
            RequireJourney(!string.IsNullOrWhiteSpace(vessel.Id) && logical.TryAdd(vessel.Id, vessel),
                "duplicate or missing craft id");
            // A craft must pass VesselValidity, have at least one part and no flight-program
            // warning, and, if it has a timeline time, that time must be finite.
            RequireJourney(VesselValidity.IsSnapshotValid(vessel.Blueprint, vessel.Position, vessel.Velocity,
                    vessel.Angle, vessel.AngularVelocity, vessel.PositionRemainder)
                && vessel.Blueprint.Parts.Count > 0 && vessel.FlightProgramWarning is null
                && (vessel.TimelineTime is not { } timelineTime
                    || double.IsFinite(timelineTime)),
                "invalid craft: " + vessel.Id);
            // The primary body is resolved in the craft's own star system, which may differ from
            // the current one, and System validates that environment too.
            RequireJourney(System(vessel.StarSystemId).TryById(vessel.PrimaryBodyId) is not null,
                $"craft {vessel.Id} primary {vessel.PrimaryBodyId} does not belong to environment {vessel.StarSystemId}");
            var partIds = new HashSet<string>(StringComparer.Ordinal);
            // Part instance ids must be unique within a craft, and every part must resolve in
            // PartCatalog.
            foreach (GridPart part in vessel.Blueprint.Parts)
                RequireJourney(partIds.Add(part.InstanceId) && PartCatalog.Resolve(part) is not null,
                    "unknown or duplicate craft part");
            // Throttle must be within [0, 1], crew health (when present) within [0, 1], and every
            // tank's fuel finite and not negative.
            RequireJourney(double.IsFinite(vessel.Throttle) && vessel.Throttle is >= 0 and <= 1
                && (vessel.CrewHealth is not { } health || double.IsFinite(health)
                    && health is >= 0 and <= 1),
                "invalid craft resources");
            foreach (double fuel in vessel.TankFuelKg.Values)
                RequireJourney(double.IsFinite(fuel) && fuel >= 0, "invalid fuel");
        }
        var liveFormationMembers = new HashSet<string>(StringComparer.Ordinal);
        // Each live interstellar resident must be a known craft listed only once, must not be in a
        // dormant formation, and must sit in the current system.
        foreach (InterstellarVesselSnapshot resident in save.InterstellarVessels)
        {
            RequireJourney(liveFormationMembers.Add(resident.VesselId) && logical.TryGetValue(resident.VesselId, out VesselSnapshot? residentSnapshot)
                && residentSnapshot.FormationId is null
                && residentSnapshot.StarSystemId == save.CurrentStarSystemId,
                "invalid live formation membership");
            RequireJourney(catalog.TryById(resident.DepartedSystemId) is { IsNavigable: true }
                && FiniteJourney(resident.PositionLightYears)
                && FiniteJourney(resident.VelocityMetresPerSecond) && double.IsFinite(resident.EpochSimTime),
                "invalid live formation frame");
        }
        // Dormant formations need unique non-blank ids, a navigable departure system, finite
        // clocks and origin, a proper velocity with a finite gamma, and non-negative crossing
        // time. Each must also have at least one member craft.
        var formationsById = new Dictionary<string, DormantFormationSnapshot>(StringComparer.Ordinal);
        foreach (var formation in save.DormantFormations)
        {
            RequireJourney(!string.IsNullOrWhiteSpace(formation.Id) && formationsById.TryAdd(formation.Id, formation)
                && catalog.TryById(formation.DepartedSystemId) is { IsNavigable: true }
                && FiniteJourney(formation.OriginLightYears.Hi) && FiniteJourney(formation.OriginLightYears.Lo)
                && FiniteJourneyProperVelocity(formation.ProperVelocity) && FiniteJourney(formation.Epoch)
                && FiniteJourney(formation.StoredAt) && FiniteJourney(formation.StoredAtUniverseOffset)
                && FiniteJourney(formation.CrossingUniverseStart)
                && FiniteJourney(formation.ArrivalCheckedUntil)
                && (formation.StopAt is not { } stop || FiniteJourney(stop))
                && double.IsFinite(formation.CrossingShipSeconds) && formation.CrossingShipSeconds >= 0,
                "invalid dormant formation");
            RequireJourney(save.Vessels.Any(v => v.FormationId == formation.Id), "empty dormant formation");
        }
        // A craft naming a formation must point to a known dormant formation and cannot also be a
        // live interstellar resident.
        foreach (VesselSnapshot vessel in save.Vessels)
            if (vessel.FormationId is { } formationId)
                RequireJourney(formationsById.ContainsKey(formationId) && !liveFormationMembers.Contains(vessel.Id), "missing formation");
        // The relativity frame is optional. When present, all its values must be finite and every
        // archive offset must name a system that System accepts.
        SavedRelativity? relativity = save.Relativity;
        if (relativity is not null)
        {
            RequireJourney(FiniteJourney(relativity.UniverseTimeOffset)
                && FiniteJourneyProperVelocity(relativity.TransitProperVelocity)
                && FiniteJourney(relativity.TransitDepartureUniverseTime)
                && double.IsFinite(relativity.TransitDepartureSimTime)
                && FiniteJourney(relativity.FrameOriginRemainderLightYears),
                "invalid relativity frame");
            foreach ((string id, PreciseTime offset) in relativity.ArchiveOffsets)
            {
                System(id);
                RequireJourney(FiniteJourney(offset), "invalid archive clock");
            }
        }
        // Live residents require a relativity frame. If a loaded subset is also given, it must
        // equal the resident set exactly.
        RequireJourney(liveFormationMembers.Count == 0 || relativity is not null, "missing relativity frame");
        if (loadedVesselIds is not null && liveFormationMembers.Count > 0)
            RequireJourney(liveFormationMembers.SetEquals(loadedVesselIds),
                "loaded interstellar membership differs");
        // A named active craft must exist, be in the current system and be outside dormant
        // formations, and it must be a resident whenever residents exist. With an empty active id,
        // nothing loadable may remain: the loaded subset must be empty, or, without a subset, no
        // craft may sit in the current system outside a formation.
        if (save.ActiveVesselId.Length > 0)
            RequireJourney(logical.TryGetValue(save.ActiveVesselId, out VesselSnapshot? active)
                && active.StarSystemId == save.CurrentStarSystemId
                && active.FormationId is null
                && (liveFormationMembers.Count == 0 || liveFormationMembers.Contains(active.Id)),
                "invalid active craft");
        else RequireJourney(liveFormationMembers.Count == 0
            && (loadedVesselIds is not null ? loadedVesselIds.Count == 0
                : !save.Vessels.Any(v => v.StarSystemId == save.CurrentStarSystemId
                    && v.FormationId is null)),
            "missing active craft");
        // Each rope's key is ordered by ordinal vessel id and then by part id, so A–B and B–A give
        // the same key and a reversed duplicate is refused. For example, ("v2","p1") with
        // ("v1","p9") has order > 0 and becomes ("v1","p9","v2","p1"). An order of 0 means a part
        // tied to itself, which is refused.
        var ropePairs = new HashSet<(string, string, string, string)>();
        foreach (RopePair rope in save.RopePairs)
        {
            int order = string.CompareOrdinal(rope.VesselIdA, rope.VesselIdB);
            if (order == 0) order = string.CompareOrdinal(rope.PartInstanceIdA, rope.PartInstanceIdB);
            (string, string, string, string) pair = order <= 0
                ? (rope.VesselIdA, rope.PartInstanceIdA, rope.VesselIdB, rope.PartInstanceIdB)
                : (rope.VesselIdB, rope.PartInstanceIdB, rope.VesselIdA, rope.PartInstanceIdA);
            // Both ends must share the same star system, formation, resident status and loaded
            // status, and both parts must exist. Anchors must be finite, length, stiffness and
            // damping non-negative, and both commands defined enum values.
            RequireJourney(order != 0 && ropePairs.Add(pair)
                && logical.TryGetValue(rope.VesselIdA, out VesselSnapshot? left)
                && logical.TryGetValue(rope.VesselIdB, out VesselSnapshot? right)
                && left.StarSystemId == right.StarSystemId && left.FormationId == right.FormationId
                && liveFormationMembers.Contains(left.Id) == liveFormationMembers.Contains(right.Id)
                && (loadedVesselIds is null || loadedVesselIds.Contains(left.Id)
                    == loadedVesselIds.Contains(right.Id))
                && left.Blueprint.Parts.Any(part => part.InstanceId == rope.PartInstanceIdA)
                && right.Blueprint.Parts.Any(part => part.InstanceId == rope.PartInstanceIdB)
                && FiniteJourney(rope.AnchorLocalA) && FiniteJourney(rope.AnchorLocalB)
                && double.IsFinite(rope.MaxLength) && rope.MaxLength >= 0
                && (rope.Stiffness is not { } stiffness || double.IsFinite(stiffness) && stiffness >= 0)
                && (rope.Damping is not { } damping || double.IsFinite(damping) && damping >= 0)
                && Enum.IsDefined(rope.CommandA) && Enum.IsDefined(rope.CommandB),
                "rope crosses or leaves its frame");
        }
        // Refuse a regeneration that would move procedural frames.
        RequireJourney(!new SavedGalaxyMap(save, catalog, null).Regenerated, "galaxy migration required");
        // Everything checked above is now turned into live state. The remaining checks compare
        // that state with the save.
        WorldState restored = FromSavegame(save, null, restoreTerrain: true,
            networkJourney: true, loadedVesselIds: loadedVesselIds);
        // Body is passed as the resolver, so any lookup through it of a body outside the current
        // system throws the codec exception instead of returning null.
        restored.Survey.Sanitize(Body, dropUnresolved: false);
        RequireJourney(Mods.Catalogs.Generation == generation, "content changed during restore");
        // The count check catches dropped entries, and the loop below catches changed hashes for
        // the same texture id.
        RequireJourney(restored.FlagPictures.Count == save.FlagPictures.Count,
            "restore discarded flag artwork");
        foreach ((string textureId, string pictureSha) in save.FlagPictures)
        {
            string? restoredPicture = null;
            RequireJourney(restored.FlagPictures.TryGet(textureId, out restoredPicture)
                && restoredPicture == pictureSha, "restore changed flag artwork");
        }
        var restoredVessels = new Dictionary<string, Vessel>(StringComparer.Ordinal);
        // Gathers craft from the active system, dormant systems and dormant formations into one
        // map, refusing an id that appears in more than one place.
        void Collect(IEnumerable<Vessel> vessels)
        {
            foreach (Vessel vessel in vessels)
                RequireJourney(restoredVessels.TryAdd(vessel.Id, vessel), "duplicate restored craft id");
        }
        Collect(restored.Vessels);
        if (loadedVesselIds is not null)
            // A frame must not load one parent while a restore-time repair hides
            // its retained ropes behind the same save envelope.
            RequireJourney(loadedVesselIds.SetEquals(restored.Vessels.Select(vessel => vessel.Id)),
                "restore changed loaded-frame membership");
        foreach (DormantStellarSystem dormant in restored.Galaxy.DormantSystems.Values)
            Collect(dormant.Vessels);
        foreach (DormantFormation formation in restored.Galaxy.DormantFormations.Values)
            Collect(formation.Vessels);
        // The totals must match the validated input: craft count, current system, active id,
        // resident count and dormant formation count.
        RequireJourney(restoredVessels.Count == logical.Count
            && restored.Galaxy.CurrentSystemId == save.CurrentStarSystemId
            && restored.ActiveVesselId == save.ActiveVesselId
            && restored.Galaxy.InterstellarVessels.Count == liveFormationMembers.Count
            && restored.Galaxy.DormantFormations.Count == formationsById.Count,
            "restore changed frame membership");
        foreach (VesselSnapshot vessel in save.Vessels)
        {
            RequireJourney(restoredVessels.TryGetValue(vessel.Id, out Vessel? restoredVessel)
                && restoredVessel.PrimaryBody.Id == vessel.PrimaryBodyId,
                "restore replaced a craft primary");
            // Compare what actually came back; any field the restore altered is refused.
            // Snapshots without a timeline are compared at the save's clock.
            double outputTimelineTime = vessel.TimelineTime is { } inputTimelineTime
                ? inputTimelineTime : save.SimTime;
            // Snapshots the restored craft with its saved system and formation, passing the
            // sandbox flag derived from the restored mode. Both snapshots are then encoded, and
            // each input field is compared with its JSON counterpart.
            VesselSnapshot output = SnapshotOf(restoredVessel!,
                !restored.Progression.IsStory, outputTimelineTime, vessel.StarSystemId, null, vessel.FormationId);
            JsonObject inputJson = SavegameCodec.EncodeVessel(vessel), outputJson = SavegameCodec.EncodeVessel(output);
            foreach ((string field, JsonNode? value) in inputJson)
                if (!JsonNode.DeepEquals(value, outputJson[field]))
                    RequireJourney(false, $"restore repaired craft field: {field} ({vessel.Id} at {FirstDifference(field, value, outputJson[field])})");
        }
        // A hosted restore runs the player's current cheat policy rather than
        // replaying it from a server save authored by an earlier role.
        restored.ReplacePlayerCheats(admittedContent.PlayerCheats);
        // Colony sharing is taken from the admitted content, not from the save, just like the
        // cheat policy above.
        restored.ColonySharing = admittedContent.ColonySharing;
        return restored;
    }

    /// <summary>
    /// Names the first nested field where the two encodings differ.
    /// </summary>
    private static string FirstDifference(string path, JsonNode? before, JsonNode? after)
    {
        // Descends at most 16 levels. Objects report the first property of before that differs, or
        // failing that the first property only after has. Arrays of equal length report the first
        // differing index, and arrays of different length report both counts. For example, "parts"
        // with [{"a":1}] against [{"a":2}] gives "parts[0].a".
        for (int depth = 0; depth < 16; depth++)
        {
            if (before is JsonObject beforeObject && after is JsonObject afterObject)
            {
                string? changed = null;
                foreach ((string name, JsonNode? value) in beforeObject)
                    if (!JsonNode.DeepEquals(value, afterObject[name])) { changed = name; break; }
                if (changed is null)
                    foreach ((string name, _) in afterObject)
                        if (!beforeObject.ContainsKey(name)) { changed = name; break; }
                if (changed is null) return path;
                path += "." + changed; before = beforeObject[changed]; after = afterObject[changed];
                continue;
            }
            if (before is JsonArray beforeArray && after is JsonArray afterArray
                && beforeArray.Count == afterArray.Count)
            {
                int index = -1;
                for (int i = 0; i < beforeArray.Count; i++)
                    if (!JsonNode.DeepEquals(beforeArray[i], afterArray[i])) { index = i; break; }
                if (index < 0) return path;
                path += "[" + index + "]"; before = beforeArray[index]; after = afterArray[index];
                continue;
            }
            return before is JsonArray b && after is JsonArray a ? path + $" count {b.Count} -> {a.Count}" : path;
        }
        return path;
    }

    /// <summary>
    /// Both components must be finite; NaN or an infinity in either one fails.
    /// </summary>
    private static bool FiniteJourney(Vec2D vector)
        => double.IsFinite(vector.X) && double.IsFinite(vector.Y);

    /// <summary>
    /// Also requires the Lorentz factor from RelativisticMotion.Gamma to be finite, not just the
    /// components.
    /// </summary>
    private static bool FiniteJourneyProperVelocity(Vec2D vector)
        => FiniteJourney(vector)
            && double.IsFinite(RelativisticMotion.Gamma(vector));

    /// <summary>
    /// Both halves of the split time must be finite.
    /// </summary>
    private static bool FiniteJourney(PreciseTime value)
        => double.IsFinite(value.Hi) && double.IsFinite(value.Lo);

    /// <summary>
    /// Null equals only null; otherwise the two lists are compared element by element in order.
    /// </summary>
    private static bool EqualJourneySamples(IReadOnlyList<double>? first, IReadOnlyList<double>? second)
        => first is null ? second is null : second is not null && first.SequenceEqual(second);

    /// <summary>
    /// Every validation failure passes through here, so all messages take the form "Invalid network
    /// journey: &lt;reason&gt;.".
    /// </summary>
    private static void RequireJourney(bool valid, string reason)
    {
        if (!valid) throw new SavegameCodecException("Invalid network journey: " + reason + ".");
    }

    /// <summary>
    /// Checks the settings in a fixed order and returns the name of the first mismatch. Mode is
    /// compared as the text "story" or "sandbox", derived from IsStory.
    /// </summary>
    internal static string? NetworkJourneyContentDifference(Savegame save, WorldState admittedContent)
    {
        if (save.SolarSystemScale != admittedContent.SolarSystem.LengthScale) return "solar system scale";
        if (save.TerrainGeneration != admittedContent.SolarSystem.TerrainGeneration) return "terrain generation";
        if (save.EpochSimTime != admittedContent.EpochSimTime) return "epoch";
        if (save.GravityModel != admittedContent.GravityModel) return "gravity model";
        if (save.HomeStarSystemId != admittedContent.Galaxy.HomeSystemId) return "home star";
        if (save.Mode != (admittedContent.Progression.IsStory ? "story" : "sandbox")) return "mode";
        return null;
    }

    /// <summary>
    /// Charges the first launch of a pre-flight world and advances its launch counters.
    /// </summary>
    public static void AdmitFirstProgramLaunch(
        Savegame preFlight, WorldState freshWorld, GridBlueprint blueprint)
    {
        // Only a pre-flight save can be admitted. Its career program is upgraded and applied to
        // the fresh world before payment, then the effective blueprint is paid at ordinal 0 as a
        // non-colony launch.
        if (!preFlight.IsPreFlight)
            throw new ArgumentException("The world has already launched.", nameof(preFlight));
        preFlight = CareerProgramMigration.Upgrade(preFlight);
        ApplyCareerState(preFlight, freshWorld);
        ProgramLaunchQuote quote = default;
        if (!ProgramLaunch.TryPay(freshWorld.Progression,
            EffectiveLaunchBlueprint(blueprint), 0, false, out quote))
            throw new ProgramLaunchRefusedException(
                quote.Refusal ?? "The launch payment could not be completed.");
        // Adds one to the pre-flight count, but stops at int.MaxValue instead of overflowing.
        freshWorld.Progression.LaunchCount =
            preFlight.LaunchCount < int.MaxValue ? preFlight.LaunchCount + 1 : int.MaxValue;
        // Replaces the pre-flight absence of a ledger counter with the
        // launcher's normal monotonic allocator, before any local copy exists.
        freshWorld.NextLaunchOrdinal = Math.Max(1, freshWorld.NextLaunchOrdinal);
    }

    /// <summary>
    /// Pays against a throwaway ProgressionState built from the previous save's mode and program,
    /// at that save's next effective ordinal. The result is launched copied with only Program
    /// replaced by the program captured after payment. A refusal throws with the quote's reason, or
    /// with a generic message when there is none.
    /// </summary>
    private static Savegame PayDetachedLaunch(
        Savegame previous, Savegame launched, GridBlueprint blueprint, bool colonyLaunch = false)
    {
        previous = CareerProgramMigration.Upgrade(previous);
        var progression = new ProgressionState
        {
            Mode = previous.Mode == "story"
                ? GameMode.Story : GameMode.Sandbox,
            Program = previous.Program?.Restore()
        };
        ProgramLaunchQuote quote = default;
        if (!ProgramLaunch.TryPay(progression, blueprint,
            EffectiveNextLaunchOrdinal(previous), colonyLaunch, out quote))
            throw new ProgramLaunchRefusedException(
                quote.Refusal ?? "The launch payment could not be completed.");
        return launched with { Program = ProgramSave.Capture(progression.Program) };
    }
}
