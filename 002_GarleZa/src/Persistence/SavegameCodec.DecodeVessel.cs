/*
 * Builds a VesselSnapshot from one vessel's JSON object in a save. It first resolves the
 * blueprint, either from the save's blueprint table or from an inline object. It then decodes each
 * optional state section into a local variable and assembles the snapshot in a single object
 * initializer at the end. Most missing sections become empty collections, null or fixed defaults.
 * A broken structure record or flight program is caught and dropped so the vessel still loads. The
 * local functions NumberMapAt and StringListAt read keyed sections straight from the vessel object
 * e.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using System.Formats.Tar;

namespace GarleZa.Persistence;

/// <summary>Encodes and decodes save snapshots using SavegameFormat.md.</summary>
public static partial class SavegameCodec
{
    // Decodes one vessel's save object. The blueprint is either written inline
    // or referenced from the save's blueprint table, never both.
    internal static VesselSnapshot DecodeVessel(JsonObject e, IReadOnlyList<string> images, SaveBlueprintTable.Reader blueprints, Dictionary<string, GridBlueprint> sharedBlueprints = null)
    {
        // The blueprint is assigned in both branches below, so every later use sees a resolved
        // blueprint or the method has already thrown.
        GridBlueprint blueprint;
        // TryGetPropertyValue is true whenever the key exists, even with a JSON null value, so a
        // present "blueprintRef" key always selects the table path.
        if (e.TryGetPropertyValue("blueprintRef", out var blueprintRef))
        {
            // ContainsKey rejects the mix even when the inline "blueprint" value is null, because
            // only the key's presence matters here.
            if (e.ContainsKey("blueprint"))
                throw new SavegameCodecException("vessel: names both an inline blueprint and a blueprint table entry");
            // This check runs before Get, so a save that references a table entry but has no table
            // fails with a codec error rather than a null dereference.
            if (blueprints == null)
                throw new SavegameCodecException("vessel: names a blueprint table entry, but the save has no blueprint table");
            blueprint = blueprints.Get(blueprintRef);
        }
        else
        {
            // Both an absent "blueprint" key and a JSON null lead to the missing-blueprint error.
            var inlineBlueprint = e["blueprint"]?.AsObject()
                ?? throw new SavegameCodecException("vessel: missing blueprint");
            // The whole vessel object is passed along with the inline blueprint, so the blueprint
            // decoder can read vessel-level keys as well.
            blueprint = DecodeVesselBlueprint(e, inlineBlueprint, images, sharedBlueprints);
        }

        // A damaged structure record is dropped rather than failing the load.
        SavedStructure structure = null;
        // Every failure inside this block is caught, including the "missing kind" codec error and
        // a null dereference on a missing "a" or "b". Any such failure discards the whole
        // structure, not just the bad bond.
        try
        {
            var structureJson = e["structure"]?.AsObject();
            // With no "structure" or no "chunks", the structure stays null rather than becoming an
            // empty structure.
            var chunksJson = structureJson?["chunks"]?.AsArray();
            if (chunksJson != null)
            {
                // Each chunk's position in this outer list matches its position in the JSON array.
                var chunkPartIds = new List<List<string>>();
                foreach (var chunkNode in chunksJson)
                {
                    var partIds = new List<string>();
                    // A null or empty chunk entry still adds an empty list, so later chunks keep
                    // their indexes. For [null, ["p1"]], chunk 1 still holds p1.
                    var idsJson = chunkNode?.AsArray();
                    if (idsJson != null)
                    {
                        foreach (var idNode in idsJson)
                        {
                            // Null ids inside a chunk are skipped, so that chunk's list can be
                            // shorter than its JSON array.
                            if (idNode != null)
                                partIds.Add(idNode.GetValue<string>());
                        }
                    }
                    chunkPartIds.Add(partIds);
                }

                var bonds = new List<SavedBond>();
                // The null-forgiving operator holds here because chunksJson was read from
                // structureJson and is non-null only when structureJson is.
                var bondsJson = structureJson!["bonds"]?.AsArray();
                if (bondsJson != null)
                {
                    foreach (var bondNode in bondsJson)
                    {
                        var bond = bondNode?.AsObject();
                        // Null bond entries are skipped quietly, unlike a bond without a kind,
                        // which drops the whole structure.
                        if (bond == null)
                            continue;
                        bonds.Add(new SavedBond
                        {
                            Kind = bond["kind"]?.GetValue<string>()
                                ?? throw new SavegameCodecException("structure bond: missing kind"),
                            ParentPartId = bond["a"]!.GetValue<string>(),
                            ChildPartId = bond["b"]!.GetValue<string>(),
                            RestAngle = NumberOr(bond["restAngle"], 0d),
                            PivotParentX = NumberOr(bond["ppx"], 0d),
                            PivotParentY = NumberOr(bond["ppy"], 0d),
                            PivotChildX = NumberOr(bond["pcx"], 0d),
                            PivotChildY = NumberOr(bond["pcy"], 0d),
                            AxisX = NumberOr(bond["ax"], 0d),
                            AxisY = NumberOr(bond["ay"], 0d),
                            ParentFaceDir = SavedFaceDir(bond["pf"]),
                            ChildFaceDir = SavedFaceDir(bond["cf"]),
                            Clipped = bond["clip"]?.GetValue<bool>() ?? false,
                        });
                    }
                }

                // Bonds are optional. A structure with chunks but no "bonds" key gets an empty
                // bond list.
                structure = new SavedStructure { ChunkPartIds = chunkPartIds, Bonds = bonds };
            }
        }
        catch (Exception)
        {
            // Bonds are not kept when decoding fails partway; a half-built structure is never
            // stored.
            structure = null;
        }

        // An absent fuel map becomes an empty dictionary, while batteryChargeKwh below stays null
        // when absent, so the two absences reach the snapshot differently.
        var tankFuelKg = NumberMapAt("tankFuelKg") ?? new Dictionary<string, double>();

        var parachuteState = new Dictionary<string, string>();
        var parachuteStateJson = e["parachuteState"]?.AsObject();
        if (parachuteStateJson != null)
        {
            foreach (var pair in parachuteStateJson)
            {
                // Parts whose parachute state is JSON null are left out of the map instead of
                // mapping to null.
                if (pair.Value != null)
                    parachuteState[pair.Key] = pair.Value.GetValue<string>();
            }
        }

        var parachuteDeployedAt = NumberMapAt("parachuteDeployedAt") ?? new Dictionary<string, double>();

        var disabledEngineIds = StringListAt("disabledEngineIds");
        // Absence must be recorded before the next line replaces a missing list with an empty one.
        // Otherwise the snapshot could not tell an absent key from an empty list.
        bool disabledEngineIdsPresent = disabledEngineIds != null;
        disabledEngineIds ??= new List<string>();

        var litSolidIds = StringListAt("litSolidIds") ?? new List<string>();

        // Wheels and control surfaces keep the same presence flag as engines, for the same reason.
        var disabledWheelIds = StringListAt("disabledWheelIds");
        bool disabledWheelIdsPresent = disabledWheelIds != null;
        disabledWheelIds ??= new List<string>();

        var disabledControlSurfaceIds = StringListAt("disabledControlSurfaceIds");
        bool disabledControlSurfaceIdsPresent = disabledControlSurfaceIds != null;
        disabledControlSurfaceIds ??= new List<string>();

        var activeDrillIds = StringListAt("activeDrillIds") ?? new List<string>();

        // This value goes through GetValue<double?> directly rather than NumberOr, so it is not
        // passed through JsonNumericValidation.
        var chargeKwh = e["chargeKwh"]?.GetValue<double?>();
        // These three stay null when their keys are absent; they get no empty default.
        var batteryChargeKwh = NumberMapAt("batteryChargeKwh");
        var generatorOffIds = StringListAt("generatorOffIds");
        var isolatedBatteryIds = StringListAt("isolatedBatteryIds");

        var partTemperatureK = NumberMapAt("partTemperatureK") ?? new Dictionary<string, double>();

        // Scorch entries are [intensity, stage, layers]; unscorched parts are skipped.
        var partScorch = new Dictionary<string, PartScorchState>();
        var partScorchJson = e["partScorch"]?.AsObject();
        if (partScorchJson != null)
        {
            foreach (var pair in partScorchJson)
            {
                // Entries that are not arrays, or that lack a stage element, are skipped.
                if (pair.Value is not JsonArray scorch || scorch.Count < 2)
                    continue;
                // Intensity is clamped to [0, 1]; 1.7 becomes 1. A value of -0.2 clamps to 0 and
                // is skipped by the next check. Math.Clamp passes NaN through, which the IsFinite
                // test rejects.
                double intensity = Math.Clamp(NumberOr(scorch[0], 0d), 0d, 1d);
                if (!double.IsFinite(intensity) || intensity <= 0d)
                    continue;
                // A null stage counts as 0, and a stage of 40 is stored as 31.
                byte stage = (byte)Math.Clamp(scorch[1]?.GetValue<int>() ?? 0, 0, 31);
                // A missing or null third element means one layer. The clamp then maps 0 to 1 and
                // 300 to 255, so the value fits a byte.
                int layerCount = scorch.Count > 2 && scorch[2] != null ? scorch[2]!.GetValue<int>() : 1;
                byte layers = (byte)Math.Clamp(layerCount, 1, 255);
                partScorch[pair.Key] = new PartScorchState(intensity, stage, layers);
            }
        }

        // These two id lists stay null when absent, while deployableFraction falls back to an
        // empty map.
        var deployedDeployableIds = StringListAt("deployedDeployableIds");
        var deployableFraction = NumberMapAt("deployableFraction") ?? new Dictionary<string, double>();
        var cargoBayOpenIds = StringListAt("cargoBayOpenIds");
        var cabinLightsOnIds = StringListAt("cabinLightsOnIds");

        Dictionary<string, double> weaponStartedAt = null;
        // The map stays null when the key is absent or not an object. Entries that are not finite
        // numbers are dropped one by one, instead of going through NumberMapAt's validation.
        if (e["weaponStartedAt"] is JsonObject weaponJson)
        {
            weaponStartedAt = new Dictionary<string, double>();
            foreach (var (partId, node) in weaponJson)
            {
                if (node is JsonValue value && value.TryGetValue<double>(out var startedAt) && double.IsFinite(startedAt))
                    weaponStartedAt[partId] = startedAt;
            }
        }

        var cargoBayFraction = NumberMapAt("cargoBayFraction") ?? new Dictionary<string, double>();

        // Non-object entries are skipped. Missing fields fall back to the id "mn", an empty
        // primary body id, zero vectors and zero numbers.
        var maneuverNodes = new List<ManeuverNode>();
        var maneuverJson = e["maneuverNodes"]?.AsArray();
        if (maneuverJson != null)
        {
            foreach (var node in maneuverJson)
            {
                if (node is not JsonObject mn)
                    continue;
                maneuverNodes.Add(new ManeuverNode
                {
                    Id = mn["id"]?.GetValue<string>() ?? "mn",
                    ExecutionTime = NumberOr(mn["t"], 0d),
                    Prograde = NumberOr(mn["pg"], 0d),
                    Normal = NumberOr(mn["n"], 0d),
                    PrimaryBodyId = mn["primary"]?.GetValue<string>() ?? "",
                    PositionAtNode = DecodeVec2(mn["position"]) ?? Vec2D.Zero,
                    VelocityAtNode = DecodeVec2(mn["velocity"]) ?? Vec2D.Zero,
                    Repeats = mn["repeats"]?.GetValue<bool>() ?? false,
                    RepeatPeriod = NumberOr(mn["period"], 0d),
                });
            }
        }

        var grabberAnchors = new List<GrabberAnchorSnapshot>();
        var anchorsJson = e["grabberAnchors"]?.AsArray();
        if (anchorsJson != null)
        {
            foreach (var node in anchorsJson)
            {
                // An anchor needs a part id, a kind and an owner-local point. Any anchor missing
                // one of them is skipped. OwnerPartLocalPoint stays nullable, but TargetLocalPoint
                // falls back to zero.
                if (node is not JsonObject anchor)
                    continue;
                string partId = anchor["part"]?.GetValue<string>();
                string kind = anchor["kind"]?.GetValue<string>();
                Vec2D? ownerLocal = DecodeVec2(anchor["ownerLocal"]);
                if (partId == null || kind == null || !ownerLocal.HasValue)
                    continue;
                grabberAnchors.Add(new GrabberAnchorSnapshot
                {
                    PartInstanceId = partId,
                    Kind = kind,
                    OwnerPartLocalPoint = DecodeVec2(anchor["ownerPartLocal"]),
                    OwnerLocalPoint = ownerLocal.Value,
                    BodyId = anchor["body"]?.GetValue<string>(),
                    SurfaceAngle = NumberOr(anchor["surfaceAngle"], 0d),
                    SurfaceRadius = NumberOr(anchor["surfaceRadius"], 0d),
                    TargetVesselId = anchor["targetVessel"]?.GetValue<string>(),
                    TargetLocalPoint = DecodeVec2(anchor["targetLocal"]) ?? Vec2D.Zero,
                    OwnerMinusTargetAngle = NumberOr(anchor["angleOffset"], 0d),
                });
            }
        }

        var unlockedJointIds = StringListAt("unlockedJointIds") ?? new List<string>();
        var jointAngle = NumberMapAt("jointAngle") ?? new Dictionary<string, double>();
        var jointAngularVelocity = NumberMapAt("jointAngularVelocity") ?? new Dictionary<string, double>();
        var jointTargetAngle = NumberMapAt("jointTargetAngle") ?? new Dictionary<string, double>();
        var gimbalCentre = NumberMapAt("gimbalCentre") ?? new Dictionary<string, double>();

        // The map stays null when the key is absent. A part whose value is not an array still gets
        // an empty crew list under its key.
        Dictionary<string, List<CrewMemberSnapshot>> crewByPart = null;
        var crewJson = e["crewByPart"]?.AsObject();
        if (crewJson != null)
        {
            crewByPart = new Dictionary<string, List<CrewMemberSnapshot>>();
            foreach (var pair in crewJson)
            {
                var crew = new List<CrewMemberSnapshot>();
                if (pair.Value is JsonArray members)
                {
                    foreach (var memberNode in members)
                    {
                        if (memberNode is not JsonObject member)
                            continue;
                        string id = member["id"]?.GetValue<string>();
                        // Members without a non-empty id are skipped. The name falls back to the
                        // id, and the species may stay null.
                        if (string.IsNullOrEmpty(id))
                            continue;
                        crew.Add(new CrewMemberSnapshot
                        {
                            Id = id,
                            Name = member["name"]?.GetValue<string>() ?? id,
                            SidearmDamage = member["sidearmDamage"]?.GetValue<bool>() ?? false,
                            Species = member["species"]?.GetValue<string>(),
                        });
                    }
                }
                crewByPart[pair.Key] = crew;
            }
        }

        // The map stays null when the key is absent. Values that are not JSON strings, such as
        // numbers, make TryGetValue<string> fail and are skipped.
        Dictionary<string, string> controlClaims = null;
        var claimsJson = e["controlClaims"]?.AsObject();
        if (claimsJson != null)
        {
            controlClaims = new Dictionary<string, string>();
            foreach (var pair in claimsJson)
            {
                if (pair.Value is JsonValue value && value.TryGetValue<string>(out var claimant))
                    controlClaims[pair.Key] = claimant;
            }
        }

        Dictionary<string, string> builders = null;
        var buildersJson = e["builders"]?.AsObject();
        if (buildersJson != null)
        {
            builders = new Dictionary<string, string>();
            foreach (var pair in buildersJson)
            {
                // Builders also drop empty strings, which controlClaims above keeps.
                if (pair.Value is JsonValue value && value.TryGetValue<string>(out var builder) && builder.Length > 0)
                    builders[pair.Key] = builder;
            }
        }

        // The value stays null when absent, so the snapshot can tell "not saved" from a saved
        // health value.
        double? crewHealth = OptionalNumber(e["crewHealth"]);

        AstronautSnapshot astronaut = null;
        var astronautJson = e["astronaut"]?.AsObject();
        if (astronautJson != null)
        {
            // The clip flag falls back to whether both ladder keys are present, as the comment
            // inside the initializer explains. Oxygen defaults to 7200 when absent.
            var clippedNode = astronautJson["clipped"];
            astronaut = new AstronautSnapshot
            {
                CrewMemberId = astronautJson["crewMemberId"]?.GetValue<string>() ?? "",
                OxygenSeconds = NumberOr(astronautJson["oxygenSeconds"], 7200d),
                IsDead = astronautJson["isDead"]?.GetValue<bool>() ?? false,
                HeldRock = DecodeRockSample(astronautJson["heldRock"]),
                SidearmDrawn = astronautJson["sidearmDrawn"]?.GetValue<bool>() ?? false,
                // Older saves have no clip flag; being on a ladder implied it.
                Clipped = clippedNode == null
                    ? astronautJson["ladderVesselId"] != null && astronautJson["ladderPartId"] != null
                    : clippedNode.GetValue<bool>(),
                LadderVesselId = astronautJson["ladderVesselId"]?.GetValue<string>(),
                LadderPartId = astronautJson["ladderPartId"]?.GetValue<string>(),
            };
        }

        Dictionary<string, List<InventoryItem>> storedItems = null;
        // The dictionary is created only when the first part yields a non-null inventory. It stays
        // null when the key is absent or no part decodes.
        if (e["storedItems"] is JsonObject storedItemsJson)
        {
            foreach (var pair in storedItemsJson)
            {
                var items = DecodeInventory(pair.Value);
                if (items == null)
                    continue;
                storedItems ??= new Dictionary<string, List<InventoryItem>>();
                storedItems[pair.Key] = items;
            }
        }

        Dictionary<string, List<RockSample>> storedRocks = null;
        var storedRocksJson = e["storedRocks"]?.AsObject();
        if (storedRocksJson != null)
        {
            // Unlike storedItems, this map is created as soon as the key exists and is reset to
            // null below if it ends up empty.
            storedRocks = new Dictionary<string, List<RockSample>>();
            foreach (var pair in storedRocksJson)
            {
                var rocks = new List<RockSample>();
                if (pair.Value is JsonArray rocksJson)
                {
                    foreach (var rockNode in rocksJson)
                    {
                        var rock = DecodeRockSample(rockNode);
                        if (rock is not null)
                            rocks.Add(rock);
                    }
                }
                // A part with no decodable rocks gets no entry. Null results from DecodeRockSample
                // are skipped above.
                if (rocks.Count > 0)
                    storedRocks[pair.Key] = rocks;
            }
            // An object of parts that all lack rocks ends as null, the same as an absent key.
            if (storedRocks.Count == 0)
                storedRocks = null;
        }

        // A program that no longer decodes is dropped and the vessel flies manually.
        FlightProgram flightProgram = null;
        string flightProgramWarning = null;
        if (e["flightProgram"] is JsonObject programJson)
        {
            try
            {
                // Only an object value is decoded. A non-object "flightProgram" leaves both the
                // program and the warning null.
                flightProgram = FlightProgramCodec.DecodeNode(programJson);
            }
            catch (Exception ex)
            {
                // The exception message is kept as a user-facing warning. The snapshot initializer
                // also forces FlightProgramArmed to false while a warning exists.
                flightProgramWarning = "Automation was disabled: " + ex.Message;
            }
        }

        // Both raw values, defaulting to 0, go to Sanitize together. Its returned pair fills
        // LiftGraceSeconds (Item1) and LiftGraceImpactMps (Item2).
        var liftGrace = LiftSettleGrace.Sanitize(NumberOr(e["liftGraceSeconds"], 0d), NumberOr(e["liftGraceImpactMps"], 0d));

        // The id, primary body id, position, velocity, angle and angular velocity are required
        // through RequiredKey. Everything else falls back to a default. The name falls back to the
        // id, the star system to "sol", the kind to "Player" and the throttle to 1. Armed defaults
        // to true when no warning exists. The autopilot object is stored as raw JSON without
        // decoding.
        return new VesselSnapshot
        {
            Id = RequiredKey(e, "id").GetValue<string>(),
            TimelineTime = OptionalNumber(e["timelineTime"]),
            LaunchLineageIds = new List<string>(DecodeStringArray(e["launchLineageIds"])),
            StarSystemId = e["starSystemId"]?.GetValue<string>() ?? "sol",
            FormationId = e["formationId"]?.GetValue<string>(),
            Name = e["name"]?.GetValue<string>() ?? RequiredKey(e, "id").GetValue<string>(),
            MapIcon = e["mapIcon"]?.GetValue<string>(),
            MapColorArgb = OptionalColor(e["mapColor"]),
            PrimaryBodyId = RequiredKey(e, "primaryBodyId").GetValue<string>(),
            Position = new Vec2D(
                JsonNumericValidation.GetFiniteSaveDouble(RequiredKey(e, "px")),
                JsonNumericValidation.GetFiniteSaveDouble(RequiredKey(e, "py"))),
            PositionRemainder = new Vec2D(NumberOr(e["pxr"], 0d), NumberOr(e["pyr"], 0d)),
            Velocity = new Vec2D(
                JsonNumericValidation.GetFiniteSaveDouble(RequiredKey(e, "vx")),
                JsonNumericValidation.GetFiniteSaveDouble(RequiredKey(e, "vy"))),
            Angle = JsonNumericValidation.GetFiniteSaveDouble(RequiredKey(e, "angle")),
            AngularVelocity = JsonNumericValidation.GetFiniteSaveDouble(RequiredKey(e, "omega")),
            EngineOn = e["engineOn"]?.GetValue<bool>() ?? false,
            Throttle = NumberOr(e["throttle"], 1d),
            RcsEnabled = e["rcsEnabled"]?.GetValue<bool>() ?? false,
            SasEnabled = e["sasEnabled"]?.GetValue<bool>() ?? false,
            SasTargetAngle = OptionalNumber(e["sasTargetAngle"]),
            SasCalibration = NumberOr(e["sasCalibration"], 0d),
            SasAscentAltitudeMetres = AscentGuidance.CleanTargetAltitude(NumberOr(e["sasAscentAltitude"], 0d)),
            LiftGraceSeconds = liftGrace.Item1,
            LiftGraceImpactMps = liftGrace.Item2,
            FlightLog = ParseFlightLog(e["flightLog"]),
            HasFlown = e["hasFlown"]?.GetValue<bool>() ?? false,
            UnlockedBy = CraftLockPolicy.Normalize(DecodeStringArray(e["unlockedBy"])),
            CommClosedBy = CraftLockPolicy.Normalize(DecodeStringArray(e["commClosedBy"])),
            Beacon = DecodeBeacon(e["beacon"]),
            Kind = e["kind"]?.GetValue<string>() ?? "Player",
            Blueprint = blueprint,
            FlightProgram = flightProgram,
            FlightProgramWarning = flightProgramWarning,
            FlightProgramArmed = flightProgramWarning == null && (e["flightProgramArmed"]?.GetValue<bool>() ?? true),
            Structure = structure,
            TankFuelKg = tankFuelKg,
            ParachuteState = parachuteState,
            ParachuteDeployedAt = parachuteDeployedAt,
            ParachuteRigging = ParachuteRiggingCodec.Decode(e["parachuteRigging"]),
            Sleeping = e["sleeping"]?.GetValue<bool>() ?? false,
            RestHeld = e["restHeld"]?.GetValue<bool>() ?? false,
            ContactPersistent = e["contactPersistent"]?.GetValue<bool>() ?? false,
            HazardAlertsMuted = e["hazardMuted"]?.GetValue<bool>() ?? false,
            Abandoned = e["abandoned"]?.GetValue<bool>() ?? false,
            DisabledEngineIds = disabledEngineIds,
            DisabledEngineIdsPresent = disabledEngineIdsPresent,
            LitSolidIds = litSolidIds,
            DisabledWheelIds = disabledWheelIds,
            DisabledWheelIdsPresent = disabledWheelIdsPresent,
            DisabledControlSurfaceIds = disabledControlSurfaceIds,
            DisabledControlSurfaceIdsPresent = disabledControlSurfaceIdsPresent,
            ActiveDrillIds = activeDrillIds,
            PistonOutIds = ReadIdList(e, "pistonsOut"),
            ChargeKwh = chargeKwh,
            BatteryChargeKwh = batteryChargeKwh,
            IsolatedBatteryIds = isolatedBatteryIds,
            GeneratorOffIds = generatorOffIds,
            PartTemperatureK = partTemperatureK,
            PartScorch = partScorch,
            AtmosphericEntryHeatingActive = e["atmosphericEntryHeatingActive"]?.GetValue<bool>() ?? false,
            DeployedDeployableIds = deployedDeployableIds,
            DeployableFraction = deployableFraction,
            CargoBayOpenIds = cargoBayOpenIds,
            CargoBayFraction = cargoBayFraction,
            CabinLightsOnIds = cabinLightsOnIds,
            WeaponStartedAt = weaponStartedAt,
            Autopilot = e["autopilot"] as JsonObject,
            GrabberAnchors = grabberAnchors,
            UnlockedJointIds = unlockedJointIds,
            ActiveJointId = e["activeJointId"]?.GetValue<string>(),
            JointAngle = jointAngle,
            JointAngularVelocity = jointAngularVelocity,
            JointTargetAngle = jointTargetAngle,
            GimbalCentreRad = gimbalCentre,
            ManeuverNodes = maneuverNodes,
            Stages = ParseStages(e["stages"]),
            CrewByPart = crewByPart,
            ControlClaimByPart = controlClaims,
            BuilderByPart = builders,
            Astronaut = astronaut,
            CrewHealth = crewHealth,
            StoredRocksByPart = storedRocks,
            StoredItemsByPart = storedItems,
        };

        // An explicit JSON null reads back as a null node, so it gets the fallback just like an
        // absent key. Present values go through JsonNumericValidation.GetFiniteSaveDouble.
        double NumberOr(JsonNode node, double fallback) =>
            node == null ? fallback : JsonNumericValidation.GetFiniteSaveDouble(node);

        // A null result means the key was absent or JSON null, never that a number failed to
        // parse.
        double? OptionalNumber(JsonNode node) =>
            node == null ? null : JsonNumericValidation.GetFiniteSaveDouble(node);

        // Null when the key is absent; entries with null values are skipped.
        Dictionary<string, double> NumberMapAt(string key)
        {
            // AsObject throws for a present value that is not an object; this helper does not
            // catch that.
            var json = e[key]?.AsObject();
            if (json == null)
                return null;
            var map = new Dictionary<string, double>();
            foreach (var pair in json)
            {
                if (pair.Value != null)
                    map[pair.Key] = JsonNumericValidation.GetFiniteSaveDouble(pair.Value);
            }
            return map;
        }

        // Null when the key is absent; null entries are skipped.
        List<string> StringListAt(string key)
        {
            // AsArray throws for a non-array value, and GetValue<string> throws for a non-string
            // element. This helper does not catch either.
            var json = e[key]?.AsArray();
            if (json == null)
                return null;
            var list = new List<string>();
            // Order is preserved, and duplicate ids are kept as they appear.
            foreach (var node in json)
            {
                if (node != null)
                    list.Add(node.GetValue<string>());
            }
            return list;
        }
    }
}
