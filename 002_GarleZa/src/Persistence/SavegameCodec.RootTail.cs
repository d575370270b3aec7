/*
 * Adds the trailing, mostly optional top-level keys of a savegame's root JSON object, reading each
 * value from a Savegame, as one part of the partial SavegameCodec class. EncodeRootTail receives a
 * root object that is already under construction and appends keys in a fixed order. Most keys are
 * left out when their value is null, empty, default or rejected by a validity check, so a save
 * that does not use a feature carries no key for it. Nested data is turned into JSON nodes by
 * Encode* helpers and by WriteOwnerMap and WriteStringArray, and some values are clamped, copied
 * or normalized before they are written. The method throws SavegameCodecException for an
 * unrecognised gravity model or a negative recovered-service revision.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Colony;
using GarleZa.Core.Orbit;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

public static partial class SavegameCodec
{
    /// <summary>
    /// JsonObject keeps keys in insertion order, so the order of the steps below is the order of
    /// keys in the serialized save, and moving a step changes the output bytes. The root is changed
    /// in place and nothing is returned. If an exception is thrown partway through, the root is
    /// left holding only the keys written before that point.
    /// </summary>
    private static void EncodeRootTail(
        JsonObject root,
        Savegame save,
        DecalImageTable? images)
    {
        if (save.AuthorityRestart is not null)
        {
            root["authorityRestart"] = save.AuthorityRestart;
        }

        // Written only when true, so a missing key reads back as false.
        if (save.AuthorityRestartRequired)
        {
            root["authorityRestartRequired"] = true;
        }

        // A null table means there are no decal images. A non-null table writes its own keys into
        // root through the static WriteTo.
        if (images is not null)
        {
            DecalImageTable.WriteTo(root, images);
        }

        // Saves with a schema version below 56 never carry this key. The switch maps Legacy and
        // ClosedSeams by name, and every other value, including an undefined enum value, is
        // written as "continuousSeams".
        if (save.SchemaVersion >= 56)
        {
            root["terrainGeneration"] = save.TerrainGeneration switch
            {
                TerrainGeneration.Legacy => "legacy",
                TerrainGeneration.ClosedSeams => "closedSeams",
                _ => "continuousSeams"
            };
        }

        // A null model leaves the key out. Unlike the terrain switch above, an unrecognised value
        // throws here instead of falling back to a default.
        if (save.GravityModel is { } savedGravityModel)
        {
            root["gravityModel"] = savedGravityModel switch
            {
                GravityModel.PatchedConics => "patchedConics", GravityModel.NBody => "nbody",
                _ => throw new SavegameCodecException("Unknown saved gravity model.")
            };
        }

        if (save.BodyEphemeris is { } bodyEphemeris)
        {
            // Each body becomes an object with its id and two-element [X, Y] arrays for position
            // and velocity, kept in the order Bodies enumerates. The evaluation time is stored
            // once for the whole ephemeris, not per body.
            var bodies = new JsonArray();
            foreach (var motion in bodyEphemeris.Bodies)
            {
                AotJson.Add(bodies, new JsonObject
                {
                    ["id"] = motion.BodyId,
                    ["position"] = new JsonArray(motion.Position.X, motion.Position.Y),
                    ["velocity"] = new JsonArray(motion.Velocity.X, motion.Velocity.Y)
                });
            }
            root["bodyEphemeris"] = new JsonObject
            {
                ["evalTime"] = bodyEphemeris.EvalTime,
                ["bodies"] = bodies
            };
        }

        // Per-body multipliers go into an object keyed by id, in the collection's enumeration
        // order. The key is omitted when there are no multipliers.
        if (save.GravityMultipliers.Count > 0)
        {
            var multipliers = new JsonObject();
            foreach (var (id, multiplier) in save.GravityMultipliers)
            {
                multipliers[id] = multiplier;
            }
            root["gravityMultipliers"] = multipliers;
        }

        if (save.StartStructureId != null)
        {
            root["startStructureId"] = save.StartStructureId;
        }

        // An orbit that IsDecodableOrbit rejects is dropped without any error, so the written save
        // never holds a start orbit that fails that check.
        if (save.StartOrbit is { } startOrbit && IsDecodableOrbit(startOrbit))
        {
            root["startOrbit"] = EncodeOrbitSpawn(startOrbit);
        }

        if (save.PlayerLaunchSites.Count > 0)
        {
            var sites = new JsonObject();
            foreach (var (id, site) in save.PlayerLaunchSites)
            {
                // Sites with an empty id or a null or empty BodyId are skipped. If every site is
                // skipped, the key is omitted entirely.
                if (id.Length > 0 && !string.IsNullOrEmpty(site.BodyId))
                {
                    sites[id] = EncodeLaunchSite(site);
                }
            }
            if (sites.Count > 0)
            {
                root["playerLaunchSites"] = sites;
            }
        }

        WriteOwnerMap(root, "playerIdentityKeys", save.PlayerIdentityKeys);

        if (save.UntouchedStarters is { } wireUntouchedStarters)
        {
            root["untouchedStarters"] = UntouchedStarterCodec.Encode(wireUntouchedStarters);
        }

        if (save.LaunchAutomation is { } wireLaunchAutomation)
        {
            root["launchProgram"] = EncodeLaunchAutomation(wireLaunchAutomation);
        }

        // A scale of exactly 1.0 is the default and is omitted. The comparison is exact, so a
        // value such as 1.0000001 is still written.
        if (save.SolarSystemScale != 1.0)
        {
            root["solarSystemScale"] = save.SolarSystemScale;
        }

        // The held nav target is session state a save must round-trip -- only a
        // destination needs naming; an absent entry means no target.
        if (save.NavTargetBodyId != null)
        {
            root["navTargetBodyId"] = save.NavTargetBodyId;
        }

        // A Lagrange target is written only when IsValidLagrangeTarget accepts it, as its primary
        // id, secondary id and point number.
        if (save.NavTargetLagrange is { } lagrange && IsValidLagrangeTarget(lagrange))
        {
            root["navTargetLagrange"] = new JsonObject
            {
                ["primaryId"] = lagrange.PrimaryId,
                ["secondaryId"] = lagrange.SecondaryId,
                ["number"] = lagrange.Number
            };
        }

        // Co-op shared rules + cheats are session knobs a save must honour.
        if (save.SharedRules is { } sharedRules)
        {
            // Debris lifetime and hinge speed are normalized on the copy before the IsDefault
            // check, so both that check and the optional fields below see normalized values.
            var copy = sharedRules.Copy();
            copy.DebrisLifetimeSeconds = SharedWorldRules.NormalizeDebrisLifetime(
                copy.DebrisLifetimeSeconds);
            copy.MaxHingeSpeedRadPerSec = SharedWorldRules.NormalizeMaxHingeSpeed(
                copy.MaxHingeSpeedRadPerSec);
            if (!copy.IsDefault)
            {
                // Once the block is written, the four allow flags are always present. The fields
                // after them are added only when they differ from the plain case.
                root["sharedRules"] = new JsonObject
                {
                    ["drills"] = copy.AllowDrills,
                    ["bombs"] = copy.AllowBombs,
                    ["takeover"] = copy.AllowTakeover,
                    ["teleport"] = copy.AllowTeleport,
                };
                if (copy.EveryoneCoHost)
                {
                    root["sharedRules"]!["everyoneCoHost"] = true;
                }

                // Only a positive lifetime is written. For example, 30 is stored, while 0 leaves
                // the key out.
                if (copy.DebrisLifetimeSeconds > 0)
                {
                    root["sharedRules"]!["debrisLifetimeSeconds"] =
                        copy.DebrisLifetimeSeconds;
                }

                // Only speeds below π rad/s are written. For example, 2.0 is stored, while 3.5 is
                // omitted.
                if (copy.MaxHingeSpeedRadPerSec < Math.PI)
                {
                    root["sharedRules"]!["maxHingeSpeed"] =
                        copy.MaxHingeSpeedRadPerSec;
                }

                if (!copy.AllowedCheats.IsNone)
                {
                    root["sharedRules"]!["allowedCheats"] =
                        EncodeCheatNames(copy.AllowedCheats);
                }

                if (copy.CommNetwork)
                {
                    root["sharedRules"]!["commNetwork"] = true;
                }
            }
        }

        // The block appears only when at least one cheat is set, so IsNone is false. The nine
        // listed flags are then always written, while probesAlwaysConnected appears only when it
        // is true.
        if (save.Cheats is { } cheats && !cheats.IsNone)
        {
            root["cheats"] = new JsonObject
            {
                ["infiniteFuel"] = cheats.InfiniteFuel,
                ["infiniteOxygen"] = cheats.InfiniteOxygen,
                ["indestructibleParts"] = cheats.IndestructibleParts,
                ["noGravity"] = cheats.NoGravity,
                ["noHeatDamage"] = cheats.NoHeatDamage,
                ["noScorchMarks"] = cheats.NoScorchMarks,
                ["freeEvaParts"] = cheats.FreeEvaParts,
                ["revealDeposits"] = cheats.RevealDeposits,
                ["unlimitedResources"] = cheats.UnlimitedResources,
            };
            if (cheats.ProbesAlwaysConnected)
            {
                root["cheats"]!["probesAlwaysConnected"] = true;
            }
        }

        if (save.PlayerCheats.Count > 0)
        {
            var playerCheats = new JsonObject();
            var keys = new List<string>();
            // Entries with a null or empty key, or with no cheats enabled, are left out.
            foreach (var (key, keyCheats) in save.PlayerCheats)
            {
                if (!string.IsNullOrEmpty(key) && !keyCheats.IsNone)
                {
                    keys.Add(key);
                }
            }
            // Keys are sorted ordinally, so the output order does not depend on the collection's
            // enumeration order.
            keys.Sort(StringComparer.Ordinal);
            foreach (var key in keys)
            {
                playerCheats[key] = EncodeCheatNames(save.PlayerCheats[key]);
            }
            if (keys.Count > 0)
            {
                root["playerCheats"] = playerCheats;
            }
        }

        if (save.ColonySharing is { } wireColonySharing && !wireColonySharing.IsEmpty)
        {
            root["privateColonies"] = EncodeColonySharing(wireColonySharing);
        }

        if (save.NavTargetVesselId != null)
        {
            root["navTargetVesselId"] = save.NavTargetVesselId;
        }

        // "sol" is the default and is omitted. The == comparison is case-sensitive, so "Sol" would
        // be written.
        if (save.CurrentStarSystemId is { } current && current != "sol")
        {
            root["currentStarSystemId"] = current;
        }

        // The galaxy generation is saved only once the player has travelled beyond the home
        // system.
        if (save.HasTravelledBeyondHome)
        {
            root["galaxyGeneration"] = save.GalaxyGeneration;
        }

        // Both "sol" and a null or empty id count as the default and leave the key out.
        if (save.HomeStarSystemId != "sol" && !string.IsNullOrEmpty(save.HomeStarSystemId))
        {
            root["homeStarSystemId"] = save.HomeStarSystemId;
        }

        if (save.StartChosen)
        {
            root["startChosen"] = true;
        }

        if (save.SystemFingerprints.Count > 0)
        {
            var fingerprints = new JsonObject();
            // Pairs are written in ordinal key order, and any pair with a null or empty value is
            // dropped. The key is omitted if nothing remains.
            foreach (var pair in save.SystemFingerprints
                .OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                if (!string.IsNullOrEmpty(pair.Value))
                {
                    fingerprints[pair.Key] = pair.Value;
                }
            }
            if (fingerprints.Count > 0)
            {
                root["systemFingerprints"] = fingerprints;
            }
        }

        // A star navigation target needs both ids. If either one is null, none of the three keys
        // is written.
        if (save.NavTargetStarSystemId is not null && save.NavTargetStarObjectId is not null)
        {
            root["navTargetStarSystemId"] = save.NavTargetStarSystemId;
            root["navTargetStarObjectId"] = save.NavTargetStarObjectId;
            // Only a finite, positive cruise speed is kept. NaN, infinity, 0 and negative values
            // are all left out.
            if (save.NavTargetStarCruiseSpeed is { } cruiseSpeed &&
                double.IsFinite(cruiseSpeed) &&
                cruiseSpeed > 0)
            {
                root["navTargetStarCruiseSpeed"] = cruiseSpeed;
            }
        }

        if (save.InterstellarVessels.Count > 0)
        {
            root["interstellarVessels"] = EncodeInterstellarVessels(save.InterstellarVessels);
        }

        if (save.Relativity is not null)
        {
            root["relativity"] = EncodeRelativity(save.Relativity);
        }

        if (save.DormantFormations.Count > 0)
        {
            root["dormantFormations"] = EncodeDormantFormations(save.DormantFormations);
        }

        if (save.MissionStates.Count > 0)
        {
            root["missionStates"] = EncodeMissions(save.MissionStates);
        }
        // Unlike its neighbours, this key is assigned unconditionally, holding whatever
        // EncodeRopePairs returns.
        root["ropePairs"] = EncodeRopePairs(save.RopePairs);
        var contactExclusions = EncodeContactExclusions(save.ContactExclusions);
        if (contactExclusions is not null && contactExclusions.Count > 0)
        {
            root["contactExclusions"] = contactExclusions;
        }

        if (save.ActiveProgram is not null)
        {
            // The program is deep-cloned because a JsonNode can have only one parent. Attaching a
            // node that already has a parent throws InvalidOperationException.
            root["activeProgram"] = save.ActiveProgram.DeepClone();
        }

        // The lost count is raised to at least 0 and at least the number of incidents. For
        // example, VesselsLost 2 with 5 incidents is written as 5, and -1 with none is written as
        // 0. All incidents are counted here, including any that the loop below skips.
        root["vesselsLost"] = Math.Max(Math.Max(0, save.VesselsLost), save.Incidents.Count);
        root["crewDeaths"] = Math.Max(0, save.CrewDeaths);
        if (save.Incidents.Count > 0)
        {
            var incidentArray = new JsonArray();
            foreach (var incident in save.Incidents)
            {
                // An incident with a null id, vessel name or kind is skipped. Its body id and body
                // name are optional and added only when present.
                if (incident.Id is not null && incident.VesselName is not null &&
                    incident.Kind is not null)
                {
                    var jsonIncident = new JsonObject
                    {
                        ["id"] = incident.Id,
                        ["evalTime"] = incident.EvalTime, ["vesselName"] = incident.VesselName,
                        ["kind"] = incident.Kind
                    };
                    if (incident.BodyId is not null)
                    {
                        jsonIncident["bodyId"] = incident.BodyId;
                    }

                    if (incident.BodyName is not null)
                    {
                        jsonIncident["bodyName"] = incident.BodyName;
                    }

                    AotJson.Add(incidentArray, jsonIncident);
                }
            }

            if (incidentArray.Count > 0)
            {
                root["incidents"] = incidentArray;
            }
        }

        // Craters, digs and material edits are each written only when their encoder returns a
        // non-null, non-empty array.
        var craters = EncodeCraters(save.Craters); if (craters is not null && craters.Count > 0) { root["craters"] = craters; }
        // Optional, so a save with no digging is byte-identical.
        var digs = EncodeDigs(save.Digs); if (digs is not null && digs.Count > 0) { root["digs"] = digs; }
        // Optional, so a record-free save is byte-identical.
        var materialEdits = EncodeMaterialEdits(save.MaterialEdits); if (materialEdits is not null && materialEdits.Count > 0) { root["materialEdits"] = materialEdits; }
        // A sandbox save with no Program but with an accepted mission is written as story mode. A
        // whitespace-only mission id does not count as accepted. Sandbox is the default mode and
        // is omitted.
        var missionOnlySandbox = save.Program is null && save.Mode == "sandbox" &&
                                 !string.IsNullOrWhiteSpace(save.AcceptedMissionId);
        var mode = missionOnlySandbox ? "story" : save.Mode;
        if (mode != "sandbox")
        {
            root["mode"] = mode;
        }

        // Such a mission-only save with a career version of 0 or below is given version 2. For
        // example, mode "sandbox", Program null, AcceptedMissionId "m1" and CareerVersion 0 are
        // written as mode "story" and careerVersion 2. A non-positive result leaves the key out.
        var careerVersion = missionOnlySandbox && save.CareerVersion <= 0
            ? 2 : save.CareerVersion;
        if (careerVersion > 0)
        {
            root["careerVersion"] = careerVersion;
        }

        if (save.Program is not null)
        {
            root["program"] = ProgramSaveCodec.Encode(save.Program);
        }

        if (save.AssignmentDisqualified)
        {
            root["assignmentDisqualified"] = true;
        }
        // "standard" is the default balance and is omitted, using a case-sensitive comparison.
        if (save.VehicleBalance != "standard")
        {
            root["vehicleBalance"] = save.VehicleBalance;
        }

        if (save.RequiredMods.Count > 0)
        {
            var mods = new JsonArray();
            // Each required mod is written as its id, version and content hash, in list order.
            foreach (var mod in save.RequiredMods)
            {
                AotJson.Add(mods,
                    new JsonObject
                    {
                        ["id"] = mod.Id,
                        ["version"] = mod.Version,
                        ["contentHash"] = mod.ContentHash
                    });
            }

            root["requiredMods"] = mods;
        }

        var plantedFlags = EncodePlantedFlags(save.PlantedFlags);
        if (plantedFlags is not null && plantedFlags.Count > 0)
        {
            root["plantedFlags"] = plantedFlags;
        }

        // Optional, so a picture-free save is byte-identical.
        if (save.FlagPictures.Count > 0)
        {
            var flagPictures = new JsonObject();
            // Pictures are copied one-to-one under their keys, in the collection's enumeration
            // order.
            foreach (var pair in save.FlagPictures)
            {
                flagPictures[pair.Key] = pair.Value;
            }

            root["flagPictures"] = flagPictures;
        }

        // The crew, flag, launch and rock ordinal counters are written only when positive, so 0
        // and negative values leave the key out.
        if (save.NextCrewOrdinal > 0)
        {
            root["nextCrewOrdinal"] = save.NextCrewOrdinal;
        }

        if (save.NextFlagOrdinal > 0)
        {
            root["nextFlagOrdinal"] = save.NextFlagOrdinal;
        }

        WriteOwnerMap(root, "crewOwners", save.CrewOwners);
        WriteOwnerMap(root, "partOwners", save.PartOwners);
        WriteOwnerMap(root, "playerNames", save.PlayerNames);

        if (save.NextLaunchOrdinal > 0)
        {
            root["nextLaunchOrdinal"] = save.NextLaunchOrdinal;
        }

        if (save.CollectedRocks.Count > 0)
        {
            var collected = new JsonArray();
            foreach (var record in save.CollectedRocks)
            {
                // Records with a null or empty body id are skipped. Each remaining record is
                // written with its cells in their original order.
                if (!string.IsNullOrEmpty(record.BodyId))
                {
                    var cells = new JsonArray();
                    foreach (var cell in record.Cells)
                    {
                        AotJson.Add(cells, cell);
                    }

                    AotJson.Add(collected,
                        new JsonObject { ["bodyId"] = record.BodyId, ["cells"] = cells });
                }
            }

            if (collected.Count > 0)
            {
                root["collectedRocks"] = collected;
            }
        }

        var droppedRocks = EncodeDroppedRocks(save.DroppedRocks);
        if (droppedRocks is not null && droppedRocks.Count > 0)
        {
            root["droppedRocks"] = droppedRocks;
        }

        if (save.NextRockOrdinal > 0)
        {
            root["nextRockOrdinal"] = save.NextRockOrdinal;
        }

        var survey = EncodeResourceSurvey(save.Survey); if (survey is not null) { root["resourceSurvey"] = survey; }
        // A negative revision is rejected with an exception. Zero is allowed but not written.
        if (save.NextRecoveredServiceRevision < 0)
        {
            throw new SavegameCodecException("Invalid recovered craft service sequence.");
        }

        if (save.NextRecoveredServiceRevision > 0) { root["nextRecoveredServiceRevision"] = save.NextRecoveredServiceRevision; }
        if (save.RecoveredCrafts.Count > 0) { root["recoveredCrafts"] = RecoveredCraftCodec.Encode(save.RecoveredCrafts); }
        if (save.ColonyStocks.Count > 0) { root["colonyStocks"] = ColonyStockCodec.Encode(save.ColonyStocks); }

        if (save.ResearchXp > 0)
        {
            root["researchXp"] = save.ResearchXp;
        }

        // From schema 57 onward the launch count is always written, clamped at 0. For example, -3
        // is written as 0. Earlier schemas write it only when it is positive.
        if (save.SchemaVersion >= 57 ||
            save.LaunchCount > 0)
        {
            root["launchCount"] = Math.Max(0, save.LaunchCount);
        }

        if (save.WorldInitialized)
        {
            root["worldInitialized"] = true;
        }

        WriteStringArray(root, "unlockedPartIds", save.UnlockedPartIds);
        if (save.UnlockedPartChoices.Count > 0)
        {
            root["unlockedPartChoices"] =
                EncodePartChoices(save.UnlockedPartChoices);
        }
        WriteStringArray(root, "earnedBadgeIds", save.EarnedBadgeIds);
        WriteStringArray(root, "seenGuidanceStepIds", save.SeenGuidanceStepIds);
        WriteStringArray(root, "discoveryKeys", save.DiscoveryKeys);
        // Crew entries with an empty crew id are skipped. The key is omitted when the landed
        // object ends up empty.
        if (save.LandedBodyIdsByCrewId.Count > 0)
        {
            var landed = new JsonObject();
            foreach (var pair in save.LandedBodyIdsByCrewId)
            {
                if (pair.Key.Length > 0)
                {
                    WriteStringArray(landed, pair.Key, pair.Value);
                }
            }

            if (landed.Count > 0)
            {
                root["landedBodyIdsByCrewId"] = landed;
            }
        }

        // Closest-approach distances are copied per body id, in the collection's enumeration
        // order.
        if (save.ClosestApproachMetresByBodyId.Count > 0)
        {
            var approach = new JsonObject();
            foreach (var pair in save.ClosestApproachMetresByBodyId)
            {
                approach[pair.Key] = pair.Value;
            }

            root["closestApproachMetresByBodyId"] = approach;
        }

        if (save.AcceptedMissionId != null)
        {
            root["acceptedMissionId"] = save.AcceptedMissionId;
        }

        WriteStringArray(root, "landedBodyIds", save.LandedBodyIds);
    }
}
