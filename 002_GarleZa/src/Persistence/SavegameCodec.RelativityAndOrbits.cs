/*
 * Converts relativity state, dormant formations, interstellar vessels, incidents and several
 * id-keyed maps between in-memory snapshots and System.Text.Json nodes for the save format.
 * Two-part values (PreciseTime Hi/Lo, vector X/Y) are written through Pair and read back through
 * ReadRelativityPair or ReadFormationPair. The relativity, formation and vessel decoders throw
 * SavegameCodecException when the shape is wrong or an id is missing. The incident, fingerprint,
 * launch-site and crew-owner decoders instead skip bad entries and return whatever is usable.
 * Optional fields are written only when they differ from a default, and the matching decoder
 * restores that default when the key is absent.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

public static partial class SavegameCodec
{
    private static JsonObject EncodeRelativity(SavedRelativity relativity)
    {
        // Archive offsets become a nested object keyed by archive id, each value a Hi/Lo pair.
        var archives = new JsonObject();
        foreach (var (archiveId, offset) in relativity.ArchiveOffsets) archives[archiveId] = Pair(offset.Hi, offset.Lo);
        var node = new JsonObject
        {
            ["universeOffset"] = Pair(relativity.UniverseTimeOffset.Hi, relativity.UniverseTimeOffset.Lo),
            ["transitProperVelocity"] = Pair(relativity.TransitProperVelocity.X, relativity.TransitProperVelocity.Y),
            ["transitDepartureSimTime"] = relativity.TransitDepartureSimTime,
            ["transitDepartureUniverse"] = Pair(relativity.TransitDepartureUniverseTime.Hi, relativity.TransitDepartureUniverseTime.Lo),
            ["archiveOffsets"] = archives,
            ["frameOriginRemainder"] = Pair(relativity.FrameOriginRemainderLightYears.X, relativity.FrameOriginRemainderLightYears.Y),
        };
        // A zero epoch is left out; DecodeRelativity reads a missing systemClockEpoch as (0, 0),
        // so the round trip gives the same value.
        if (!relativity.SystemClockEpoch.IsZero) node["systemClockEpoch"] = Pair(relativity.SystemClockEpoch.Hi, relativity.SystemClockEpoch.Lo);
        // An empty clock map writes no key at all; the decoder then builds an empty dictionary.
        if (relativity.ArchiveClockEpochs.Count > 0)
        {
            var clocks = new JsonObject();
            foreach (var (archiveId, clock) in relativity.ArchiveClockEpochs) clocks[archiveId] = Pair(clock.Hi, clock.Lo);
            node["archiveClockEpochs"] = clocks;
        }
        return node;
    }

    private static SavedRelativity? DecodeRelativity(JsonNode? node)
    {
        // A missing section yields null rather than an error, so saves without relativity data
        // still load.
        if (node is null) return null;
        if (node is not JsonObject o) throw new SavegameCodecException("relativity must be an object.");
        var universeOffset = ReadRelativityPair(o["universeOffset"], "universeOffset");
        var departureVelocity = ReadRelativityPair(o["transitProperVelocity"], "transitProperVelocity");
        var departureUniverse = ReadRelativityPair(o["transitDepartureUniverse"], "transitDepartureUniverse");
        // Ordinal comparison keeps archive ids case-sensitive, so "A" and "a" stay separate
        // entries.
        var archives = new Dictionary<string, PreciseTime>(StringComparer.Ordinal);
        // An absent or non-object archiveOffsets leaves the map empty instead of failing the load.
        if (o["archiveOffsets"] is JsonObject archiveOffsets)
            foreach (var (archiveId, pair) in archiveOffsets)
            {
                var (hi, lo) = ReadRelativityPair(pair, "archiveOffsets");
                archives[archiveId] = new PreciseTime(hi, lo);
            }
        var archiveClocks = new Dictionary<string, PreciseTime>(StringComparer.Ordinal);
        if (o["archiveClockEpochs"] is JsonObject archiveClocks2)
            foreach (var (archiveId, pair) in archiveClocks2)
            {
                var (hi, lo) = ReadRelativityPair(pair, "archiveClockEpochs");
                archiveClocks[archiveId] = new PreciseTime(hi, lo);
            }
        // Mirrors the encoder's omission of a zero epoch: no key gives (0.0, 0.0).
        var systemClock = o["systemClockEpoch"] is { } clockNode ? ReadRelativityPair(clockNode, "systemClockEpoch") : (0.0, 0.0);
        return new SavedRelativity
        {
            SystemClockEpoch = new PreciseTime(systemClock.Item1, systemClock.Item2),
            ArchiveClockEpochs = archiveClocks,
            UniverseTimeOffset = new PreciseTime(universeOffset.Item1, universeOffset.Item2),
            TransitProperVelocity = new GarleZa.Core.Maths.Vec2D(departureVelocity.Item1, departureVelocity.Item2),
            TransitDepartureSimTime = o["transitDepartureSimTime"] is { } simNode ? JsonNumericValidation.GetFiniteSaveDouble(simNode) : 0.0,
            TransitDepartureUniverseTime = new PreciseTime(departureUniverse.Item1, departureUniverse.Item2),
            ArchiveOffsets = archives,
            FrameOriginRemainderLightYears = o["frameOriginRemainder"] is { } remainderNode
                ? ToVec2D(ReadRelativityPair(remainderNode, "frameOriginRemainder")) : GarleZa.Core.Maths.Vec2D.Zero,
        };
    }

    private static JsonArray EncodeDormantFormations(IReadOnlyList<DormantFormationSnapshot> formations)
    {
        var array = new JsonArray();
        foreach (var formation in formations)
        {
            // The origin PreciseVec2 is split into two pairs: the Hi vector goes in originLy and
            // the Lo remainder vector in originRemainderLy, and the decoder joins them again.
            var node = new JsonObject
            {
                ["id"] = formation.Id,
                ["originLy"] = Pair(formation.OriginLightYears.Hi.X, formation.OriginLightYears.Hi.Y),
                ["originRemainderLy"] = Pair(formation.OriginLightYears.Lo.X, formation.OriginLightYears.Lo.Y),
                ["properVelocity"] = Pair(formation.ProperVelocity.X, formation.ProperVelocity.Y),
                ["epoch"] = Pair(formation.Epoch.Hi, formation.Epoch.Lo),
                ["storedAt"] = Pair(formation.StoredAt.Hi, formation.StoredAt.Lo),
                ["storedAtUniverseOffset"] = Pair(formation.StoredAtUniverseOffset.Hi, formation.StoredAtUniverseOffset.Lo),
                ["departedSystemId"] = formation.DepartedSystemId,
                ["clearedDeparture"] = formation.HasClearedDepartureBoundary,
                ["crossingShipSeconds"] = formation.CrossingShipSeconds,
                ["crossingUniverseStart"] = Pair(formation.CrossingUniverseStart.Hi, formation.CrossingUniverseStart.Lo),
                ["arrivalCheckedUntil"] = Pair(formation.ArrivalCheckedUntil.Hi, formation.ArrivalCheckedUntil.Lo),
            };
            // stopAt is written only when the formation has one, and an absent key decodes back to
            // null.
            if (formation.StopAt is { } stopAt) node["stopAt"] = Pair(stopAt.Hi, stopAt.Lo);
            AotJson.Add(array, node);
        }
        return array;
    }

    private static IReadOnlyList<DormantFormationSnapshot> DecodeDormantFormations(JsonNode? node)
    {
        if (node is null) return [];
        // Null gives an empty list, while any other non-array value is treated as a corrupt save.
        if (node is not JsonArray array) throw new SavegameCodecException("dormantFormations must be an array.");
        var result = new List<DormantFormationSnapshot>(array.Count);
        foreach (var child in array)
        {
            if (child is not JsonObject o) throw new SavegameCodecException("dormantFormations entries must be objects.");
            var id = o["id"]?.GetValue<string>();
            var departedSystemId = o["departedSystemId"]?.GetValue<string>();
            // Empty or whitespace-only ids are rejected as well as missing ones, so each restored
            // formation has a usable id and departure system.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(departedSystemId))
                throw new SavegameCodecException("A dormant formation is missing its id or departed star system.");
            var origin = ReadFormationPair(o, "originLy");
            var remainder = ReadFormationPair(o, "originRemainderLy");
            var velocity = ReadFormationPair(o, "properVelocity");
            var epoch = ReadFormationPair(o, "epoch");
            var storedAt = ReadFormationPair(o, "storedAt");
            var storedAtUniverseOffset = ReadFormationPair(o, "storedAtUniverseOffset");
            var crossingUniverseStart = ReadFormationPair(o, "crossingUniverseStart");
            // When arrivalCheckedUntil is absent, it starts from the formation's epoch, so arrival
            // checking covers the span from the epoch onward.
            var arrivalCheckedUntil = o["arrivalCheckedUntil"] is null
                ? epoch : ReadFormationPair(o, "arrivalCheckedUntil");
            PreciseTime? stopAt = o["stopAt"] is null ? null : ToPreciseTime(ReadFormationPair(o, "stopAt"));
            result.Add(new DormantFormationSnapshot
            {
                Id = id,
                OriginLightYears = new PreciseVec2(new Vec2D(origin.Item1, origin.Item2), new Vec2D(remainder.Item1, remainder.Item2)),
                ProperVelocity = new GarleZa.Core.Maths.Vec2D(velocity.Item1, velocity.Item2),
                Epoch = ToPreciseTime(epoch),
                StoredAt = ToPreciseTime(storedAt),
                StoredAtUniverseOffset = ToPreciseTime(storedAtUniverseOffset),
                HasClearedDepartureBoundary = o["clearedDeparture"]?.GetValue<bool>() ?? true,
                DepartedSystemId = departedSystemId,
                CrossingShipSeconds = o["crossingShipSeconds"] is { } shipNode ? JsonNumericValidation.GetFiniteSaveDouble(shipNode) : 0.0,
                CrossingUniverseStart = ToPreciseTime(crossingUniverseStart),
                ArrivalCheckedUntil = ToPreciseTime(arrivalCheckedUntil),
                StopAt = stopAt,
            });
        }
        return result;
    }

    /// <summary>
    /// Vessels use flat scalar fields rather than pairs: x/y position in light years, x/y velocity
    /// in metres per second, and the epoch as one sim-time double.
    /// </summary>
    private static JsonArray EncodeInterstellarVessels(IReadOnlyList<InterstellarVesselSnapshot> snapshots)
    {
        var array = new JsonArray();
        foreach (var s in snapshots)
            AotJson.Add(array, new JsonObject
            {
                ["vesselId"] = s.VesselId,
                ["departedSystemId"] = s.DepartedSystemId,
                ["xLy"] = s.PositionLightYears.X,
                ["yLy"] = s.PositionLightYears.Y,
                ["vx"] = s.VelocityMetresPerSecond.X,
                ["vy"] = s.VelocityMetresPerSecond.Y,
                ["epochSimTime"] = s.EpochSimTime,
                ["clearedDeparture"] = s.HasClearedDepartureBoundary,
            });
        return array;
    }

    private static IReadOnlyList<InterstellarVesselSnapshot> DecodeInterstellarVessels(JsonNode? node)
    {
        // Every numeric vessel field is mandatory: a missing key throws with the key name, and a
        // present one must be a finite double.
        static double Required(JsonObject o, string key) =>
            o[key] is { } node ? JsonNumericValidation.GetFiniteSaveDouble(node) : throw new SavegameCodecException($"An interstellar vessel is missing '{key}'.");

        if (node is null) return [];
        if (node is not JsonArray array) throw new SavegameCodecException("interstellarVessels must be an array.");
        var result = new List<InterstellarVesselSnapshot>(array.Count);
        foreach (var child in array)
        {
            if (child is not JsonObject o) throw new SavegameCodecException("interstellarVessels entries must be objects.");
            var id = o["vesselId"]?.GetValue<string>();
            var departedSystemId = o["departedSystemId"]?.GetValue<string>();
            // As with formations, blank ids count as missing and abort the decode.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(departedSystemId))
                throw new SavegameCodecException("An interstellar vessel is missing its id or departed star system.");
            result.Add(new InterstellarVesselSnapshot
            {
                VesselId = id,
                DepartedSystemId = departedSystemId,
                PositionLightYears = new GarleZa.Core.Maths.Vec2D(Required(o, "xLy"), Required(o, "yLy")),
                VelocityMetresPerSecond = new GarleZa.Core.Maths.Vec2D(Required(o, "vx"), Required(o, "vy")),
                EpochSimTime = Required(o, "epochSimTime"),
                HasClearedDepartureBoundary = o["clearedDeparture"]?.GetValue<bool>() ?? false,
            });
        }
        return result;
    }

    /// <summary>
    /// Lenient decode: a non-array or missing node gives an empty list, and entries that are not
    /// objects are skipped silently.
    /// </summary>
    private static List<WorldIncidentSnapshot> DecodeIncidents(JsonNode? node)
    {
        var list = new List<WorldIncidentSnapshot>();
        if (node is not JsonArray array) return list;
        foreach (var entry in array)
        {
            if (entry is not JsonObject obj) continue;
            var id = obj["id"]?.GetValue<string>();
            var vesselName = obj["vesselName"]?.GetValue<string>();
            var kind = obj["kind"]?.GetValue<string>();
            // An incident needs id, vesselName and kind; if any is missing, only that entry is
            // dropped. evalTime defaults to 0.0 and both body fields may stay null.
            if (id is null || vesselName is null || kind is null) continue;
            list.Add(new WorldIncidentSnapshot
            {
                Id = id,
                VesselName = vesselName,
                Kind = kind,
                EvalTime = obj["evalTime"] is { } t ? JsonNumericValidation.GetFiniteSaveDouble(t) : 0.0,
                BodyId = obj["bodyId"]?.GetValue<string>(),
                BodyName = obj["bodyName"]?.GetValue<string>(),
            });
        }
        return list;
    }

    /// <summary>
    /// Keeps only non-empty string fingerprints. Entries with a non-string or empty value are
    /// dropped instead of failing the load.
    /// </summary>
    private static IReadOnlyDictionary<string, string> DecodeSystemFingerprints(JsonNode? node)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (node is not JsonObject obj) return result;
        foreach (var (orbitalId, fingerprint) in obj)
        {
            if (fingerprint is JsonValue v && v.TryGetValue<string>(out var fp) && fp.Length > 0)
                result[orbitalId] = fp;
        }
        return result;
    }

    /// <summary>
    /// The small spawn-orbit payload: altitude, angle, optional retrograde.
    /// </summary>
    public static JsonObject EncodeOrbitSpawn(OrbitSpawn orbit)
    {
        // A non-finite angle is stored as -π/2 (about -1.5708), the same fallback the decoder
        // uses, so a NaN angle never reaches the save.
        var node = new JsonObject { ["altitude"] = orbit.AltitudeMetres, ["angle"] = double.IsFinite(orbit.AngleRad) ? orbit.AngleRad : -Math.PI / 2.0 };
        // retrograde is written only when true; the decoder reads a missing key as false.
        if (orbit.Retrograde) node["retrograde"] = true;
        return node;
    }

    /// <summary>
    /// A stored orbit spawn is decodable when its altitude is a finite number >= 0.
    /// </summary>
    private static bool IsDecodableOrbit(OrbitSpawn orbit) =>
        double.IsFinite(orbit.AltitudeMetres) && orbit.AltitudeMetres >= 0.0;

    /// <summary>The lenient decode: null when the payload is not a usable orbit.</summary>
    public static OrbitSpawn? DecodeOrbitSpawn(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // A missing or non-numeric altitude becomes NaN, so the finiteness check below rejects it.
        // A negative altitude such as -5 also returns null.
        var altitude = o["altitude"] is JsonValue av && av.TryGetValue<double>(out var a) ? a : double.NaN;
        if (!double.IsFinite(altitude) || altitude < 0.0) return null;
        // A missing or unreadable angle falls back to -π/2, and so does a non-finite value on the
        // next line.
        var angle = o["angle"] is JsonValue gv && gv.TryGetValue<double>(out var g) ? g : -Math.PI / 2.0;
        if (!double.IsFinite(angle)) angle = -Math.PI / 2.0;
        // Only a JSON boolean true turns on retrograde; a string "true" or a number leaves it
        // false.
        var retrograde = o["retrograde"] is JsonValue rv && rv.TryGetValue<bool>(out var r) && r;
        return new OrbitSpawn(altitude, angle, retrograde);
    }

    /// <summary>
    /// One launch site: the body, an optional structure pad, and an optional recorded orbit
    /// spawn.
    /// </summary>
    private static JsonObject EncodeLaunchSite(TeleportDestination site)
    {
        // Empty structure ids are left out, and the decoder turns a missing structure into null.
        var node = new JsonObject { ["body"] = site.BodyId };
        if (!string.IsNullOrEmpty(site.StructureId)) node["structure"] = site.StructureId;
        // A site whose stored orbit could not be decoded again is saved without an orbit.
        if (site.Orbit is { } orbit && IsDecodableOrbit(orbit)) node["orbit"] = EncodeOrbitSpawn(orbit);
        return node;
    }

    /// <summary>
    /// Each bad entry is skipped on its own: an empty location key, a non-object value, or a
    /// missing or empty body. The rest still load.
    /// </summary>
    private static IReadOnlyDictionary<string, TeleportDestination> DecodePlayerLaunchSites(JsonNode? node)
    {
        var result = new Dictionary<string, TeleportDestination>(StringComparer.Ordinal);
        if (node is not JsonObject obj) return result;
        foreach (var (locationId, entry) in obj)
        {
            if (locationId.Length == 0) continue;
            if (entry is not JsonObject site) continue;
            if (site["body"] is not JsonValue bv || !bv.TryGetValue<string>(out var bodyId) || bodyId.Length == 0) continue;
            // A structure that is absent, not a string, or empty becomes null, so the site falls
            // back to its body alone.
            if (site["structure"] is not JsonValue sv || !sv.TryGetValue<string>(out var structureId) || structureId.Length == 0) structureId = null;
            // The orbit goes through the lenient DecodeOrbitSpawn, so a bad orbit leaves the site
            // with no orbit instead of dropping the site.
            result[locationId] = new TeleportDestination(bodyId, structureId, DecodeOrbitSpawn(site["orbit"]));
        }
        return result;
    }

    private static IReadOnlyDictionary<string, string> DecodeCrewOwners(JsonNode? node)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (node is not JsonObject obj) return result;
        foreach (var (crewMemberId, vesselId) in obj)
        {
            // Crew members whose vessel id is not a non-empty string are left out of the map.
            if (vesselId is JsonValue v && v.TryGetValue<string>(out var id) && id.Length > 0)
                result[crewMemberId] = id;
        }
        return result;
    }

    /// <summary>The planted-flag section; flags without an id or body are skipped.</summary>
    public static JsonArray EncodePlantedFlags(IReadOnlyList<PlantedFlag> planted)
    {
        var array = new JsonArray();
        foreach (var flag in planted)
        {
            // Flags missing an id or body are dropped on write, so they never appear in the save.
            if (string.IsNullOrEmpty(flag.Id) || string.IsNullOrEmpty(flag.BodyId)) continue;
            var node = new JsonObject
            {
                ["id"] = flag.Id, ["bodyId"] = flag.BodyId, ["angle"] = flag.SurfaceAngle,
                ["name"] = flag.Name ?? flag.Id,
                ["plantedBy"] = flag.PlantedByName ?? "", ["plantedById"] = flag.PlantedByCrewMemberId ?? "",
                ["plantedAt"] = flag.PlantedAtSimTime,
            };
            // anchorHeight and decal are written only when set.
            if (flag.AnchorHeightMetres is { } anchorHeight) node["anchorHeight"] = anchorHeight;
            if (flag.FlagDecalId is not null) node["decal"] = flag.FlagDecalId;
            AotJson.Add(array, node);
        }
        return array;
    }

    /// <summary>The dropped-rock section ("sample" carries the full rock sample).</summary>
    public static JsonArray EncodeDroppedRocks(IReadOnlyList<DroppedRock> rocks)
    {
        var array = new JsonArray();
        foreach (var rock in rocks)
        {
            // A rock is saved only if its sample passes IsDecodableRock and it has a body id,
            // which keeps unreadable entries out of the array.
            if (!IsDecodableRock(rock.Sample) || string.IsNullOrEmpty(rock.BodyId)) continue;
            var node = new JsonObject { ["sample"] = EncodeRockSample(rock.Sample), ["bodyId"] = rock.BodyId, ["angle"] = rock.SurfaceAngle };
            // anchorHeight is optional and written only when present.
            if (rock.AnchorHeightMetres is { } anchorHeight) node["anchorHeight"] = anchorHeight;
            AotJson.Add(array, node);
        }
        return array;
    }

    /// <summary>
    /// A sample counts as decodable only when it is non-null and has a non-empty id.
    /// </summary>
    private static bool IsDecodableRock(RockSample? sample) => sample is not null && !string.IsNullOrEmpty(sample.Id);
}
