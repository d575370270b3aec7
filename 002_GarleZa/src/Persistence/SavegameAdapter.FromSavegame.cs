/*
 * Rebuilds a live WorldState from a Savegame. The save is upgraded and validated first; then the
 * active vessel and current star system are chosen. Each valid vessel snapshot becomes a Vessel
 * with its runtime part state and is sorted into one of three groups: simulated in the loaded
 * system, dormant in another system's archive, or grouped in an interstellar formation. A local
 * helper, SystemFor, caches every system it loads, and any that stay unused are archived at the
 * end. The ids of relocated vessels are collected during the vessel pass and later used to drop
 * grabs, ropes and contact exclusions that point at them. The world-level state is then restored
 * in order: gravity, relativity frame, interstellar vessels, navigation target, career, ropes,
 * automation, terrain, archives, flags and rocks.
 */
using System;
using System.Collections.Generic;
using CoreMaths = GarleZa.Core.Maths;
using GarleZa.Core;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Bodies;
using System.IO;

namespace GarleZa.Persistence;

/// <summary>Conversion between savegame DTOs and the physics world.</summary>
public static partial class SavegameAdapter
{
    /// <summary>
    /// Builds the world from the save and reports load failures as SavegameCodecException. A
    /// non-null liveSystem must match the resolved current system. restoreTerrain controls whether
    /// terrain edits are reapplied. networkJourney skips local mod activation and normalization,
    /// and makes bad automation fatal. A non-null loadedVesselIds decides which vessels are
    /// simulated, instead of the system-membership rule.
    /// </summary>
    private static WorldState FromSavegame(
        Savegame save,
        LoadedSystem? liveSystem,
        bool restoreTerrain,
        bool networkJourney = false,
        IReadOnlySet<string>? loadedVesselIds = null)
    {
        // The upgrade runs before any other read, so every check and conversion below sees the
        // upgraded save.
        save = CareerProgramMigration.Upgrade(save);
        // A save holding either restart record, accepted or rejected, is refused before any world
        // state is built.
        if (save.AuthorityRestart != null || save.RejectedAuthorityRestart != null)
            throw new SavegameCodecException("This shared world requires its complete multiplayer session to resume.");
        // Content is validated here on the raw save and again after Normalize, because
        // normalization can rewrite the save.
        SavegameCodec.ValidateWorldContent(save);
        // For a local load, activating the save's mod content can fail with InvalidDataException.
        // That error is rethrown as SavegameCodecException, so callers handle a single exception
        // type.
        if (!networkJourney)
            try
            {
                Mods.WorldContent.EnsureActive(save);
            }
            catch (InvalidDataException ex)
            {
                throw new SavegameCodecException(ex.Message);
            }

        // The map is built from the save before normalization. It later translates stored system
        // ids, decides each vessel's placement and places it.
        var galaxy = GalacticCatalog.Default;
        var map = new SavedGalaxyMap(save, galaxy);
        // An immediate round trip cannot alter a network journey's state, but
        // must not assign its canonical save a fresh local provenance.
        if (!networkJourney)
            save = map.Normalize(save);
        // The second validation covers the normalized save; terrain generation settings are
        // validated only at this point.
        SavegameCodec.ValidateWorldContent(save);
        SavegameCodec.ValidateTerrainGeneration(save);

        // A story-mode save must carry career version 2; any other version is rejected with the
        // save's name.
        if (save.Mode == "story" && save.CareerVersion != 2)
            throw new LegacyCareerSaveException(save.Name);

        // The length factor is turned into a scale once and shared by every system load and lazy
        // archive build below.
        var scale = SolarSystemScale.FromLengthFactor(save.SolarSystemScale);

        // The set of vessel ids in interstellar flight, compared with ordinal string rules.
        var interstellarVesselIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var state in save.InterstellarVessels)
            interstellarVesselIds.Add(state.VesselId);
        var activeVesselId = save.ActiveVesselId;
        // If any vessel is interstellar but the saved active one is not, the first interstellar
        // vessel in save.Vessels order becomes active. Example: active "A" is not interstellar and
        // the vessels are [X, B] with B interstellar, so activeVesselId becomes B. With no
        // interstellar states, the id is left unchanged.
        if (interstellarVesselIds.Count > 0 && !interstellarVesselIds.Contains(activeVesselId))
            foreach (var snapshot in save.Vessels)
                if (interstellarVesselIds.Contains(snapshot.Id))
                {
                    activeVesselId = snapshot.Id;
                    break;
                }
        // When this is true, the active vessel lives in the interstellar frame, and the system
        // from the save header stands.
        bool activeInInterstellarFrame = interstellarVesselIds.Contains(activeVesselId);
        // An unknown or missing CurrentStarSystemId falls back to "sol". Outside the interstellar
        // frame, the star system of the saved active vessel's snapshot overrides it.
        var currentSystemId = galaxy.TryById(save.CurrentStarSystemId)?.Id ?? "sol";
        if (!activeInInterstellarFrame)
            foreach (var vessel in save.Vessels)
                if (vessel.Id == save.ActiveVesselId)
                {
                    currentSystemId = map.SystemId(vessel.StarSystemId);
                    break;
                }
        // A caller holding a live system can only load a save whose resolved current system is
        // that same system.
        if (liveSystem is { } live && currentSystemId != live.Id)
            throw new SavegameCodecException(Loc.T(WrongStarSystemMessage));
        // Systems are built at most once per id. Every id loaded through SystemFor ends up either
        // current or archived dormant by the sweep near the end.
        var systemsById = new Dictionary<string, SolarSystem>(StringComparer.Ordinal);
        SolarSystem SystemFor(string id) => LoadArchivedSystem(save, systemsById, scale, id);
        // A system archived away from the live one keeps the universe offset it was stored at.
        CoreMaths.PreciseTime PrecisePast(string id) => save.Relativity is { } saved
            ? saved.ArchiveOffsets.TryGetValue(id, out var past) ? past : saved.UniverseTimeOffset : default;
        // Loading the current system first puts it into the cache before any vessel asks for it.
        var currentSystem = SystemFor(currentSystemId);
        var activeVessels = new List<Vessel>(save.Vessels.Count);
        // The vessel lists of other star systems, keyed by system id; each list becomes that
        // system's dormant archive.
        var dormant = new Dictionary<string, List<Vessel>>(StringComparer.Ordinal);
        // The members of each interstellar formation, keyed by formation id; they are joined to
        // DormantFormations records later.
        var stellarFormations = new Dictionary<string, List<Vessel>>(StringComparer.Ordinal);
        // The vessels moved away from their saved position; any link to them is dropped after the
        // loop.
        var relocatedJourneyIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var vs in save.Vessels)
        {
            // An invalid snapshot is skipped without error. It never reaches any group, so later
            // references to its id (active, navigation target, ropes) resolve as missing.
            if (!VesselValidity.IsSnapshotValid(vs.Blueprint, vs.Position, vs.Velocity, vs.Angle, vs.AngularVelocity, vs.PositionRemainder))
                continue;

            var systemId = map.SystemId(vs.StarSystemId);
            // A primary body that cannot be found is fatal. This also loads and caches the
            // vessel's own system through SystemFor.
            var primary = SavedGalaxyMap.Body(vs.PrimaryBodyId, systemId, SystemFor(systemId))
                          ?? throw new SavegameCodecException($"Missing saved body '{vs.PrimaryBodyId}'.");
            // Interstellar vessels and formation members always keep their saved placement; every
            // other vessel's placement is decided by the map.
            var placement = interstellarVesselIds.Contains(vs.Id) || vs.FormationId != null
                ? SavedCraftPlacement.Keep
                : map.PlacementFor(vs, primary);
            // A parked vessel is moved to its parking body, so primary.Id can differ from the
            // saved PrimaryBodyId from here on.
            if (placement == SavedCraftPlacement.Park)
                primary = SavedGalaxyMap.ParkingBody(primary);
            // Any placement other than Keep counts as relocation. It drops parachute rigging and
            // grabber anchors below and records the id for the cleanup after the loop.
            bool movedToNearbySpace = placement != SavedCraftPlacement.Keep;
            if (movedToNearbySpace)
                relocatedJourneyIds.Add(vs.Id);
            // The multiplier applies only under N-body gravity and only when one is stored for
            // this primary. Example: a mu of 3.986e14 with a multiplier of 2 gives 7.972e14. This
            // value feeds Place and every rails computation for the vessel.
            double effectiveMu = save.GravityModel == GravityModel.NBody &&
                                 save.GravityMultipliers.TryGetValue(primary.Id, out var multiplier)
                ? primary.Mu * multiplier
                : primary.Mu;
            // SasTargetValid records whether a target angle was saved; when it was not, the
            // vessel's current angle fills the slot.
            var state = new VesselState
            {
                PrecisePosition = CoreMaths.PreciseVec2.FromRounded(vs.Position, vs.PositionRemainder),
                Velocity = vs.Velocity,
                Angle = vs.Angle,
                AngularVelocity = vs.AngularVelocity,
                EngineOn = vs.EngineOn,
                Throttle = vs.Throttle,
                RcsEnabled = vs.RcsEnabled,
                SasEnabled = vs.SasEnabled,
                SasCalibration = SasCalibrationAngle.Normalize(vs.SasCalibration),
                SasAscentAltitudeMetres =
                    AscentGuidance.CleanTargetAltitude(vs.SasAscentAltitudeMetres),
                SasTargetValid = vs.SasTargetAngle.HasValue,
                SasTargetAngle = vs.SasTargetAngle ?? vs.Angle,
                AtmosphericEntryHeatingActive = vs.AtmosphericEntryHeatingActive
            };
            (state.LiftGraceSeconds, state.LiftGraceImpactMps) =
                LiftSettleGrace.Sanitize(vs.LiftGraceSeconds, vs.LiftGraceImpactMps);
            // Tank fuel is copied key by key onto the new state's dictionary, replacing any entry
            // with the same key.
            foreach (var kvp in vs.TankFuelKg)
                state.TankFuelKg[kvp.Key] = kvp.Value;

            // A Cruithne rock became an asteroid resource. Rewrite both the
            // blueprint and legacy catalog flag before the seam/fuel seeders see it.
            bool legacyCruithneRock = LegacyCruithneRock.TryMigrate(vs.Id, vs.Kind, vs.Blueprint, out var legacyRuntimeBlueprint);
            // Seam normalization runs only when the snapshot has no saved structure. The result
            // then passes through EffectiveRuntimeBlueprint and is primed with the saved
            // structure.
            var vBlueprint = PrimeSavedStructure(vs, EffectiveRuntimeBlueprint(vs.Structure == null
                ? NormalizedSeams.Get(legacyRuntimeBlueprint)
                : legacyRuntimeBlueprint));
            var vessel = new Vessel(vs.Id, primary, state, vBlueprint, vs.Name);
            // Older schemas run one-off repairs on the built vessel: below 87 fuel is capped at
            // capacity, and below 70 the vessel is moved onto its assembled frame.
            if (save.SchemaVersion < 87)
                CapFuelAtCapacity(vessel);
            if (save.SchemaVersion < 70)
                MoveOntoAssembledFrame(vessel);
            vessel.ReplaceLaunchLineage(vs.LaunchLineageIds);
            // When automation is not allowed for this save, the flight program is dropped and
            // disarmed, whatever the snapshot says.
            vessel.FlightProgram = AutomationAllowed(save) ? vs.FlightProgram : null;
            vessel.FlightProgramArmed = AutomationAllowed(save) && vs.FlightProgramArmed;
            vessel.Kind = KindFromSnapshot(vs.Kind);
            // The map icon is parsed case-insensitively; a blank or unknown name leaves the
            // override unset.
            if (!string.IsNullOrWhiteSpace(vs.MapIcon) &&
                Enum.TryParse<VesselMapIcon>(vs.MapIcon, ignoreCase: true, out var mapIcon))
                vessel.MapIconOverride = mapIcon;
            vessel.MapColorArgb = vs.MapColorArgb;
            // A migrated rock is always loaded awake, and RestHeld can only be true while the
            // vessel is sleeping.
            vessel.Sleeping = vs.Sleeping && !legacyCruithneRock;
            vessel.RestHeld = vessel.Sleeping && vs.RestHeld;
            vessel.ContactPersistent = vs.ContactPersistent;
            vessel.HazardAlertsMuted = vs.HazardAlertsMuted;
            vessel.Abandoned = vs.Abandoned;
            if (vs.Stages != null) vessel.Stages = new List<StageSpec>(vs.Stages);
            foreach (var l in vs.FlightLog)
                vessel.FlightLog.Add(new FlightLogEntry { SimTime = l.T, Text = l.Text, Category = FlightLogCategoryFromInt(l.Category) });
            // The && binds first: a flag from the snapshot wins, and only saves below schema 66
            // also consult the legacy flight log.
            vessel.HasFlown = vs.HasFlown || save.SchemaVersion < 66 && LegacyLogShowsFlight(vs);
            vessel.UnlockedBy = CraftLockPolicy.Normalize(vs.UnlockedBy);
            vessel.CommClosedBy = CraftLockPolicy.Normalize(vs.CommClosedBy);
            // A beacon is kept only when IsFinite is true; otherwise it is cleared.
            vessel.Beacon = vs.Beacon is { IsFinite: true } beacon ? beacon : null;

            foreach (var kvp in vs.ParachuteState)
            {
                // A stored "Deployed" value is read as FullyDeployed; any value that fails to
                // parse leaves that chute out of the state map.
                var kind = kvp.Value == "Deployed" ? "FullyDeployed" : kvp.Value;
                if (Enum.TryParse<ParachuteState>(kind, out var ps))
                    vessel.State.ParachuteState[kvp.Key] = ps;
            }

            foreach (var kvp in vs.ParachuteDeployedAt)
                vessel.State.ParachuteDeployedAt[kvp.Key] = kvp.Value;
            // Canopies are rebuilt after both parachute dictionaries are filled and before rigging
            // is checked against each chute's state.
            ParachuteResolver.RebuildDeployedCanopies(vessel);
            // Every rigging entry must name an existing parachute part and match its canopy count
            // and saved body; otherwise the load fails. Detached rigging needs a spent chute and
            // attached rigging needs an open one. Rigging is kept only when the vessel was not
            // relocated and its body is still the resolved primary.
            foreach (var (chuteId, rigging) in vs.ParachuteRigging)
            {
                var part = vessel.Blueprint?.ByInstanceId(chuteId);
                if (part is null
                    || PartCatalog.Resolve(part)?.Parachute is null)
                    throw new SavegameCodecException("Parachute rigging has no matching part.");
                if (rigging.Count != part.ParachuteCanopyCount
                    || rigging.BodyId != vs.PrimaryBodyId)
                    throw new SavegameCodecException("Parachute rigging does not match its vessel.");
                var actual = ParachuteResolver.StateOf(vessel, chuteId);
                if (rigging.Detached ? !ParachuteStates.IsSpent(actual) : !ParachuteStates.IsOpen(actual))
                    throw new SavegameCodecException("Parachute rigging does not match its deployment stage.");
                if (!movedToNearbySpace && rigging.BodyId == primary.Id)
                    vessel.State.ParachuteRigging[chuteId] = rigging;
            }

            // Engines are cleared only when the snapshot marks the list present. Wheels and
            // control surfaces are also cleared when their list is non-empty. Otherwise the
            // defaults from Vessel construction are kept and saved ids are added on top.
            if (vs.DisabledEngineIdsPresent)
                vessel.State.DisabledEngineIds.Clear();
            foreach (var id in vs.DisabledEngineIds)
                vessel.State.DisabledEngineIds.Add(id);
            if (vs.DisabledWheelIdsPresent || vs.DisabledWheelIds.Count > 0)
            {
                vessel.State.DisabledWheelIds.Clear();
                foreach (var id in vs.DisabledWheelIds)
                    vessel.State.DisabledWheelIds.Add(id);
            }
            if (vs.DisabledControlSurfaceIdsPresent || vs.DisabledControlSurfaceIds.Count > 0)
            {
                vessel.State.DisabledControlSurfaceIds.Clear();
                foreach (var id in vs.DisabledControlSurfaceIds)
                    vessel.State.DisabledControlSurfaceIds.Add(id);
            }

            foreach (var id in vs.ActiveDrillIds)
                vessel.State.ActiveDrillIds.Add(id);
            foreach (var id in vs.PistonOutIds)
                vessel.State.PistonOutIds.Add(id);

            // Capacity comes from the snapshot's blueprint. Stored charge is clamped to it, and a
            // missing charge means a full battery. SeedBatteryCharge then runs with the same
            // capacity.
            double maxKwh = BatteryCapacityKwh(vs.Blueprint);
            vessel.State.MaxChargeKwh = maxKwh;
            vessel.State.ChargeKwh = vs.ChargeKwh is { } c
                ? ClampChargeKwh(c, maxKwh)
                : maxKwh;
            SeedBatteryCharge(vessel, vs, maxKwh);

            if (vs.IsolatedBatteryIds != null)
                foreach (var id in vs.IsolatedBatteryIds)
                    vessel.State.IsolatedBatteryIds.Add(id);

            // For this and the similar lists below, a null list leaves the constructed defaults as
            // they are, while a present list, even an empty one, replaces them.
            if (vs.GeneratorOffIds != null)
            {
                vessel.State.GeneratorOffIds.Clear();
                foreach (var id in vs.GeneratorOffIds)
                    vessel.State.GeneratorOffIds.Add(id);
            }

            foreach (var kvp in vs.PartTemperatureK)
                vessel.State.PartTemperatureK[kvp.Key] = kvp.Value;
            foreach (var kvp in vs.PartScorch)
                vessel.State.SetPartScorch(kvp.Key, kvp.Value);

            if (vs.DeployedDeployableIds != null)
            {
                vessel.State.DeployedDeployableIds.Clear();
                foreach (var id in vs.DeployedDeployableIds)
                    vessel.State.DeployedDeployableIds.Add(id);
            }

            if (vs.CabinLightsOnIds != null)
            {
                vessel.State.CabinLightsOnIds.Clear();
                foreach (var id in vs.CabinLightsOnIds)
                    vessel.State.CabinLightsOnIds.Add(id);
            }

            if (vs.WeaponStartedAt != null)
                foreach (var kvp in vs.WeaponStartedAt)
                    vessel.State.WeaponStartedAt[kvp.Key] = kvp.Value;

            // A deployable listed as deployed but with no saved fraction is set to 1.0, so it
            // loads fully extended.
            foreach (var kvp in vs.DeployableFraction)
                vessel.State.DeployableFraction[kvp.Key] = kvp.Value;
            foreach (var id in vessel.State.DeployedDeployableIds)
                if (!vessel.State.DeployableFraction.ContainsKey(id))
                    vessel.State.DeployableFraction[id] = 1.0;

            // A decode failure is fatal for a network journey. A local save keeps the vessel and
            // only disarms its flight program. A null decode result leaves the vessel without an
            // autopilot. A decoded one gets a fresh ControlInput.
            if (AutomationAllowed(save) && vs.Autopilot != null)
            {
                try
                {
                    var autopilot = DecodeAutomation(vs.Autopilot, vs.FlightProgram);
                    if (autopilot != null)
                    {
                        vessel.Autopilot = autopilot;
                        vessel.AutopilotInput = new ControlInput();
                    }
                }
                catch (Exception ex)
                {
                    // Peer code profiles are not trusted simply because they
                    // already persist. Invalid received automation is an
                    // explicit load failure. For our own local saves it still
                    // degrades only the automation code.
                    if (networkJourney)
                        throw new SavegameCodecException(
                            "Invalid network vessel automation: " + ex.Message);
                    vessel.FlightProgramArmed = false;
                }
            }

            if (vs.CargoBayOpenIds != null)
            {
                vessel.State.CargoBayOpenIds.Clear();
                foreach (var id in vs.CargoBayOpenIds)
                    vessel.State.CargoBayOpenIds.Add(id);
            }

            foreach (var kvp in vs.CargoBayFraction)
                vessel.State.CargoBayFraction[kvp.Key] = kvp.Value;
            // As with deployables, an open cargo bay with no saved fraction is set to fully open,
            // 1.0.
            foreach (var id in vessel.State.CargoBayOpenIds)
                if (!vessel.State.CargoBayFraction.ContainsKey(id))
                    vessel.State.CargoBayFraction[id] = 1.0;

            // Joint locks, the active joint, angles, angular rates, targets and gimbal centres are
            // copied as saved, without checks against the blueprint.
            foreach (var id in vs.UnlockedJointIds)
                vessel.State.UnlockedJointIds.Add(id);
            vessel.State.ActiveJointId = vs.ActiveJointId;
            foreach (var kvp in vs.JointAngle)
                vessel.State.JointAngle[kvp.Key] = kvp.Value;
            foreach (var kvp in vs.JointAngularVelocity)
                vessel.State.JointAngularVelocity[kvp.Key] = kvp.Value;
            foreach (var kvp in vs.JointTargetAngle)
                vessel.State.JointTargetAngle[kvp.Key] = kvp.Value;
            foreach (var kvp in vs.GimbalCentreRad)
                vessel.State.GimbalCentreRad[kvp.Key] = kvp.Value;

            // An anchor is dropped when the vessel was relocated or its kind does not parse. A
            // missing part-local point is inferred from the owner point. Saves below schema 86
            // have the claw turn added to the relative angle.
            foreach (var anchor in vs.GrabberAnchors)
            {
                if (!movedToNearbySpace && Enum.TryParse<GrabberAnchorKind>(
                        anchor.Kind, ignoreCase: true, out var anchorKind))
                    vessel.State.GrabberAnchors[anchor.PartInstanceId] = new GrabberAnchor
                    {
                        Kind = anchorKind,
                        PartInstanceId = anchor.PartInstanceId,
                        OwnerPartLocalPoint = anchor.OwnerPartLocalPoint
                            ?? InferOwnerPartLocalPoint(
                                vessel, anchor.PartInstanceId, anchor.OwnerLocalPoint),
                        OwnerLocalPoint = anchor.OwnerLocalPoint,
                        BodyId = anchor.BodyId,
                        SurfaceAngle = anchor.SurfaceAngle,
                        SurfaceRadius = anchor.SurfaceRadius,
                        TargetVesselId = anchor.TargetVesselId,
                        TargetLocalPoint = anchor.TargetLocalPoint,
                        OwnerMinusTargetAngle =
                            anchor.OwnerMinusTargetAngle
                            + (save.SchemaVersion < 86
                                ? GrabberResolver.ClawTurn(vessel, anchor.PartInstanceId) : 0)
                    };
            }
            // Each node's id suffix, as ManeuverNodeSuffix returns it, reserves the vessel's
            // counter when positive, so newly created nodes get ids beyond the restored ones.
            foreach (var node in vs.ManeuverNodes)
            {
                vessel.State.ManeuverNodes.Add(node);
                int nodeOrdinal = ManeuverNodeSuffix(node.Id);
                if (nodeOrdinal > 0)
                    vessel.ReserveManeuverNodeIdCounter(nodeOrdinal);
            }

            if (vs.CrewByPart != null)
                foreach (var kvp in vs.CrewByPart)
                {
                    // Each saved crew record becomes a CrewMember whose species is mapped to a
                    // suit part id; the array keeps the saved order.
                    var crew = new CrewMember[kvp.Value.Count];
                    for (int i = 0; i < crew.Length; i++)
                        crew[i] = new CrewMember(
                            kvp.Value[i].Id, kvp.Value[i].Name, kvp.Value[i].SidearmDamage,
                            CrewSpecies.SuitPartId(kvp.Value[i].Species));
                    vessel.State.CrewByPart[kvp.Key] = crew;
                }
            // Runs after every saved cabin has been filled, so only cabins absent from CrewByPart
            // are marked empty.
            MarkUnlistedCabinsEmpty(vessel);

            // Control claims and builders are cleared first. Entries are then kept only for parts
            // that exist in the blueprint, so claims on removed parts disappear.
            vessel.State.ControlClaimByPart.Clear();
            if (vs.ControlClaimByPart != null)
                foreach (var kvp in vs.ControlClaimByPart)
                    if (vessel.Blueprint?.ByInstanceId(kvp.Key) is not null)
                        vessel.State.ControlClaimByPart[kvp.Key] = kvp.Value;
            vessel.State.BuilderByPart.Clear();
            if (vs.BuilderByPart != null)
                foreach (var kvp in vs.BuilderByPart)
                    if (vessel.Blueprint?.ByInstanceId(kvp.Key) is not null)
                        vessel.State.BuilderByPart[kvp.Key] = kvp.Value;
            // Records the blueprint the crew was seeded against, now that crew and claims are
            // final.
            vessel.CrewSeededBlueprint = vessel.Blueprint;

            // Inventories are skipped for missing parts and non-holders. Stacks are sanitized and
            // store parts are further limited by WithinStoreSlots. An inventory left empty is not
            // stored.
            if (vs.StoredItemsByPart != null)
                foreach (var kvp in vs.StoredItemsByPart)
                {
                    var holder = vessel.Blueprint?.ByInstanceId(kvp.Key);
                    if (holder is null) continue;
                    var def = PartCatalog.Resolve(holder);
                    if (def is null || !SuitInventory.IsHolder(def)) continue;
                    var items = SuitInventory.Sanitize(kvp.Value, SuitInventory.MaxStacksPerStore);
                    if (SuitInventory.IsStore(def))
                        items = SuitInventory.WithinStoreSlots(items, 24);
                    if (items.Count > 0)
                        vessel.State.InventoryByPart[kvp.Key] = items;
                }

            // Physics is rebuilt after all part state is in place and before the lit solid motors
            // are restored or derived.
            vessel.RebuildPhysics();
            // Older saves did not record which solid motors were lit, so the
            // set is derived from the vessel instead.
            if (save.SchemaVersion >= 73)
            {
                // From schema 73 on, only saved ids for existing parts whose definition latches
                // ignition are kept; unknown or non-latching ids are dropped.
                foreach (var id in vs.LitSolidIds)
                {
                    var part = vessel.Blueprint?.ByInstanceId(id);
                    if (part is not null &&
                        PartCatalog.Resolve(part) is { } def &&
                        VesselFuel.LatchesIgnition(def))
                        vessel.State.LitSolidIds.Add(id);
                }
            }
            else VesselFuel.DeriveLegacyLitSolids(vessel);

            // The ladder vessel and ladder part are each kept only when the other is present, so
            // they are either both set or both null.
            if (vs.Astronaut is { } astronaut)
                vessel.State.Astronaut = new AstronautRuntimeState
                {
                    CrewMemberId = astronaut.CrewMemberId,
                    OxygenSeconds = astronaut.OxygenSeconds,
                    IsDead = astronaut.IsDead,
                    HeldRock = astronaut.HeldRock,
                    SidearmDrawn = astronaut.SidearmDrawn,
                    Clipped = astronaut.Clipped,
                    LadderVesselId = astronaut.LadderPartId is null
                        ? null : astronaut.LadderVesselId,
                    LadderPartId = astronaut.LadderVesselId is null
                        ? null : astronaut.LadderPartId
                };
            // Missing crew health counts as full. Values are clamped to 0..1, so 1.3 becomes 1 and
            // -0.2 becomes 0.
            vessel.State.CrewHealth = Math.Clamp(vs.CrewHealth ?? 1, 0, 1);

            // Stored rocks are copied into arrays; parts with an empty list get no entry.
            if (vs.StoredRocksByPart != null)
                foreach (var kvp in vs.StoredRocksByPart)
                    if (kvp.Value.Count > 0)
                        vessel.State.StoredRocksByPart[kvp.Key] = kvp.Value.ToArray();

            // Placement runs after the vessel's whole state is restored, using the effective mu
            // worked out for its primary.
            map.Place(vessel, placement, effectiveMu);
            // Formation members get their timeline time (or the save time) and no rails, are
            // grouped by formation id and bypass the system groups.
            var legacyFormationId = vs.FormationId;
            if (legacyFormationId is not null)
            {
                // A fleet belongs to the interstellar frame, not to any star
                // system.
                vessel.TimelineTime = vs.TimelineTime ?? save.SimTime;
                vessel.Rails = null;
                if (!stellarFormations.TryGetValue(legacyFormationId, out var members))
                    stellarFormations[legacyFormationId] = members = new List<Vessel>();
                members.Add(vessel);
                continue;
            }

            // Without an explicit loaded set, a vessel is simulated when it is in the current
            // system and either the active vessel is outside the interstellar frame or the vessel
            // itself is interstellar.
            bool simulatedInLoadedSystem = loadedVesselIds != null
                ? loadedVesselIds.Contains(vessel.Id)
                : systemId == currentSystemId &&
                  (!activeInInterstellarFrame || interstellarVesselIds.Contains(vessel.Id));
            if (!simulatedInLoadedSystem)
            {
                // A vessel that is not simulated coasts on rails from its own timeline time, or
                // the save time, using the effective mu.
                double linkedTimelineTime = vs.TimelineTime ?? save.SimTime;
                vessel.TimelineTime = linkedTimelineTime;
                vessel.Rails =
                    DormantStellarSystem.CoastRails(vessel, linkedTimelineTime, effectiveMu);
            }
            else
            {
                // A simulated vessel whose saved timeline time differs from SimTime by more than
                // LaunchSupportEpsilonMetres gets rails captured from its own time. This applies
                // only when it is awake, not thrusting (the negated > test also treats NaN
                // throttle as not thrusting) and has no unstoppable burn.
                if (vs.TimelineTime is { } legacySystemTime &&
                    Math.Abs(legacySystemTime - save.SimTime) > LaunchSupportEpsilonMetres &&
                    !vessel.Sleeping &&
                    (!vessel.State.EngineOn || !(vessel.State.Throttle > 0)) &&
                    !VesselFuel.HasUnstoppableBurn(vessel))
                {
                    vessel.Rails = PoweredFlightIntegrator.CaptureRails(
                        vessel, legacySystemTime, effectiveMu);
                }
                activeVessels.Add(vessel);
                continue;
            }

            // The remaining vessels are grouped by star system to become that system's dormant
            // archive.
            if (!dormant.TryGetValue(systemId, out var bucket))
                dormant[systemId] = bucket = new List<Vessel>();
            bucket.Add(vessel);
        }

        // Grabs held by any loaded vessel on a relocated vessel are released in both the active
        // and the dormant groups.
        if (relocatedJourneyIds.Count > 0)
        {
            foreach (var vessel in activeVessels)
                ReleaseGrabsOn(vessel, relocatedJourneyIds);
            foreach (var dormantVessels in dormant.Values)
                foreach (var vessel in dormantVessels)
                    ReleaseGrabsOn(vessel, relocatedJourneyIds);
        }

        // If the chosen active vessel was not simulated, the fallback policy picks one from the
        // active vessels. With no active vessels, the id stays as it is.
        var resolvedActiveId = activeVesselId;
        var hasActive = false;
        foreach (var v in activeVessels)
            if (v.Id == resolvedActiveId) { hasActive = true; break; }
        if (!hasActive && activeVessels.Count > 0)
            resolvedActiveId = VesselKindPolicy.PreferredActiveFallback(activeVessels).Id;

        // The world starts at the save's sim and epoch times, with the current system's structures
        // and the catalog's content structures.
        var world = new WorldState(currentSystem, activeVessels, resolvedActiveId)
        {
            SimTime = save.SimTime,
            EpochSimTime = save.EpochSimTime,
            Structures = StructuresFor(currentSystemId),
            ContentStructures = Mods.Catalogs.Structures
        };
        world.Galaxy.HomeSystemId = map.SystemId(save.HomeStarSystemId);
        world.SetContentMods(save.RequiredMods);
        world.HomeBodyId = Mods.WorldContent.HomeBodyId;
        // Full gravity state, including the ephemeris, is restored only when the save's header
        // system is the loaded one and the ephemeris exists or N-body is not in use. Otherwise
        // only the mu scales and the model are applied. Argument errors from either path become
        // codec errors.
        var savedSystemId = galaxy.TryById(save.CurrentStarSystemId)?.Id ?? "sol";
        if (save.GravityModel is { } savedModel)
        {
            if (savedSystemId == currentSystemId &&
                (savedModel != GravityModel.NBody || save.BodyEphemeris != null))
            {
                try
                {
                    world.RestoreGravityState(
                        savedModel, save.BodyEphemeris, save.GravityMultipliers);
                }
                catch (ArgumentException ex)
                {
                    throw new SavegameCodecException(ex.Message);
                }
            }
            else
            {
                try
                {
                    world.Bodies.RestoreMuScales(
                        world.SolarSystem, save.GravityMultipliers);
                }
                catch (ArgumentException ex)
                {
                    throw new SavegameCodecException(ex.Message);
                }
                world.SetGravityModel(savedModel);
            }
        }
        // The relativity offsets are set right after the current system is restored, before any
        // dormant archive is stored with its PrecisePast offset.
        world.Galaxy.RestoreCurrentSystem(currentSystemId);
        var relativity = save.Relativity;
        if (relativity != null)
        {
            world.Galaxy.UniverseTimeOffset = relativity.UniverseTimeOffset;
            world.Galaxy.TransitDepartureSimTime = relativity.TransitDepartureSimTime;
            world.Galaxy.TransitDepartureUniverseTime = relativity.TransitDepartureUniverseTime;
        }
        foreach (var kvp in dormant)
            StoreDormant(world, kvp.Key, SystemFor(kvp.Key), kvp.Value, save.SimTime, PrecisePast(kvp.Key));
        // Stellar content archives are retained only for a full load; a load into a live system
        // skips them.
        if (liveSystem is null)
            RetainStellarContentArchives(world, SystemFor, PrecisePast);

        // Saves before schema 72 rebuild the transit frame from the saved active vessel's
        // interstellar state, or the first one. That state sets the proper velocity and restarts
        // the departure clock at the current time.
        bool proportionalFrame = save.SchemaVersion >= 72;
        var activeVelocity = CoreMaths.Vec2D.Zero;
        if (!proportionalFrame && save.InterstellarVessels.Count > 0)
        {
            var activeState = save.InterstellarVessels[0];
            foreach (var state in save.InterstellarVessels)
                if (state.VesselId == save.ActiveVesselId) { activeState = state; break; }
            activeVelocity = activeState.VelocityMetresPerSecond;
            world.Galaxy.TransitProperVelocity =
                RelativisticMotion.ProperVelocity(activeVelocity);
            world.Galaxy.TransitDepartureSimTime = save.SimTime;
            world.Galaxy.TransitDepartureUniverseTime = world.UniverseTime;
        }
        // Interstellar states are kept only for vessels that made it into the world. Old-frame
        // velocities are converted to the local frame, and rails are cleared.
        foreach (var state in save.InterstellarVessels)
        {
            var vessel = world.ById(state.VesselId);
            if (vessel == null) continue;
            world.Galaxy.PutInterstellar(new InterstellarVesselState
            {
                VesselId = state.VesselId,
                DepartedSystemId = state.DepartedSystemId,
                PositionLightYears = state.PositionLightYears,
                VelocityMetresPerSecond = state.VelocityMetresPerSecond,
                EpochSimTime = state.EpochSimTime,
                HasClearedDepartureBoundary = state.HasClearedDepartureBoundary
            });
            if (!proportionalFrame)
                vessel.State.Velocity = RelativisticMotion.LocalVelocity(
                    world.Galaxy.TransitProperVelocity,
                    state.VelocityMetresPerSecond);
            vessel.Rails = null;
        }
        // The saved proper velocity is set before the local frame is restored, and the origin
        // remainder after it; both are set only when an interstellar vessel exists.
        if (proportionalFrame && relativity != null && world.Galaxy.InterstellarVessels.Count > 0)
            world.Galaxy.TransitProperVelocity = relativity.TransitProperVelocity;
        InterstellarFlightResolver.RestoreLocalFrame(world);
        if (proportionalFrame && relativity != null && world.Galaxy.InterstellarVessels.Count > 0)
            world.Galaxy.RestoreFrameOriginRemainder(relativity.FrameOriginRemainderLightYears);
        // A formation record is restored only when at least one of its member vessels was loaded;
        // its departed system id is translated through the map.
        foreach (var dormantFormation in save.DormantFormations)
        {
            if (!stellarFormations.TryGetValue(dormantFormation.Id, out var members) || members.Count == 0)
                continue;
            world.Galaxy.StoreFormation(new DormantFormation
            {
                Id = dormantFormation.Id,
                Vessels = members,
                OriginLightYears = dormantFormation.OriginLightYears,
                ProperVelocity = dormantFormation.ProperVelocity,
                Epoch = dormantFormation.Epoch,
                StoredAt = dormantFormation.StoredAt,
                StoredAtUniverseOffset = dormantFormation.StoredAtUniverseOffset,
                DepartedSystemId = map.SystemId(dormantFormation.DepartedSystemId),
                HasClearedDepartureBoundary = dormantFormation.HasClearedDepartureBoundary,
                CrossingShipSeconds = dormantFormation.CrossingShipSeconds,
                CrossingUniverseStart = dormantFormation.CrossingUniverseStart,
                StopAt = dormantFormation.StopAt,
                ArrivalCheckedUntil = dormantFormation.ArrivalCheckedUntil
            });
        }
        if (save.SharedRules != null)
            world.SharedRules.CopyFrom(save.SharedRules);
        // Navigation targets are tried in a fixed order: Lagrange point, body in the current
        // system, a simulated vessel allowed by policy, a formation vessel, and finally a star
        // object. The first that applies wins. The empty block stops the later branches once the
        // Lagrange target is accepted.
        if (save.NavTargetLagrange is not null &&
            world.TrySetNavTargetLagrange(save.NavTargetLagrange))
        {
            // Accepted above.
        }
        else if (save.NavTargetBodyId != null && currentSystem.TryById(save.NavTargetBodyId) != null)
            world.SetNavTargetBody(save.NavTargetBodyId);
        else if (save.NavTargetVesselId != null &&
            ContainsId(activeVessels, save.NavTargetVesselId))
        {
            var target = world.ById(save.NavTargetVesselId);
            var policy = NavigationTargetPolicy.Evaluate(world, world.ActiveVessel, target);
            if (policy.Allowed)
            {
                world.NavTargetVesselId = save.NavTargetVesselId;
                world.NavTargetBodyId = null;
            }
        }
        else if (save.NavTargetVesselId != null &&
                 world.Galaxy.FormationOf(save.NavTargetVesselId) != null)
            world.TrySetNavTargetVessel(save.NavTargetVesselId);
        else if (save.NavTargetStarSystemId != null &&
                 save.NavTargetStarObjectId != null &&
                 world.TrySetInterstellarTarget(
                     save.NavTargetStarSystemId, save.NavTargetStarObjectId,
                     out _))
        {
            if (save.NavTargetStarCruiseSpeed is { } cruise)
                world.SetStellarCruiseSpeed(cruise);
        }
        // Career state and cheats are applied before the career cheat restrictions are enforced,
        // so restrictions apply to the restored cheats.
        ApplyCareerState(save, world);
        if (save.Cheats is { } cheats)
            cheats.ApplyTo(world);
        world.ReplacePlayerCheats(save.PlayerCheats);
        world.ColonySharing = save.ColonySharing;
        world.EnforceCareerCheatRestrictions();
        world.Incidents.ReplaceFrom(SnapshotsToIncidents(save.Incidents));
        world.Incidents.RestoreTotals(save.VesselsLost, save.CrewDeaths);
        // Restore the tether graph. Saves before schema 59 kept no rope
        // record, so pairs are rediscovered from the launch blueprint.
        if (save.RopePairs.Count > 0)
        {
            var active = new HashSet<string>();
            foreach (var vessel in activeVessels) active.Add(vessel.Id);
            foreach (var pair in save.RopePairs)
            {
                if (relocatedJourneyIds.Contains(pair.VesselIdA) ||
                    relocatedJourneyIds.Contains(pair.VesselIdB))
                    continue;
                if (active.Contains(pair.VesselIdA) && active.Contains(pair.VesselIdB))
                    world.RopePairs.Add(new RopePair(pair));
                else
                {
                    foreach (var kvp in world.Galaxy.DormantSystems.Values)
                        if (ContainsId(kvp.Vessels, pair.VesselIdA) &&
                            ContainsId(kvp.Vessels, pair.VesselIdB))
                        {
                            kvp.RopePairs.Add(new RopePair(pair));
                            break;
                        }
                    var stellarGroup = world.Galaxy.FormationOf(pair.VesselIdA);
                    if (stellarGroup != null && stellarGroup.Contains(pair.VesselIdB))
                        stellarGroup.RopePairs.Add(new RopePair(pair));
                }
            }
        }
        else if (save.SchemaVersion < 59 && save.LaunchBlueprint.Parts.Count > 0)
            world.RecomputeRopePairs(save.LaunchBlueprint);
        RestoreContactExclusions(
            world, save.ContactExclusions, activeVessels, relocatedJourneyIds);
        // A world script that fails to decode is fatal only for a network journey; a local load
        // leaves ActiveScript unset.
        if (AutomationAllowed(save) && save.ActiveProgram != null)
            try { world.ActiveScript = DecodeAutomation(save.ActiveProgram); }
            catch (Exception ex)
            {
                if (networkJourney)
                    throw new SavegameCodecException("Invalid network world automation: " + ex.Message);
            }
        // Terrain edits are resolved only against bodies of the current system.
        if (restoreTerrain)
            RestoreTerrainEdits(save, id => world.SolarSystem.TryById(id));
        // Any system loaded during this method that is neither current nor archived gets an empty
        // dormant archive, so it is not lost.
        foreach (var kvp in systemsById)
            if (kvp.Key != currentSystemId &&
                !world.Galaxy.DormantSystems.ContainsKey(kvp.Key))
                StoreDormant(world, kvp.Key, kvp.Value, new List<Vessel>(),
                    save.SimTime, PrecisePast(kvp.Key));

        var overlay = GalaxyOverlay.Current;
        // For each remaining fingerprint, a remapped id, an outdated fingerprint format or an
        // unknown star builds the archive now through SystemFor. Otherwise the archive stores a
        // delegate that builds the system later from the star, scale, terrain generation and
        // overlay captured here.
        foreach (var (starSystemId, fingerprint) in save.SystemFingerprints)
        {
            var systemId = map.SystemId(starSystemId);
            if (systemId == currentSystemId ||
                world.Galaxy.DormantSystems.ContainsKey(systemId))
                continue;
            if (systemId != starSystemId || !StarSystemFingerprint.IsCurrentFormat(fingerprint) ||
                galaxy.TryById(systemId) is not { } star)
            {
                StoreDormant(world, systemId, SystemFor(systemId), new List<Vessel>(),
                    save.SimTime, PrecisePast(systemId));
                continue;
            }
            // Do not materialise an archive here.
            var terrainGeneration = save.TerrainGeneration;
            world.Galaxy.StoreDormant(new DormantStellarSystem
            {
                SystemId = systemId,
                BuildSystem = () => StarSystemContent.Build(star, scale, terrainGeneration, overlay),
                SavedFingerprint = fingerprint,
                Structures = StructuresFor(systemId),
                Vessels = new List<Vessel>(),
                StoredAtSimTime = save.SimTime,
                StoredAtUniverseOffset = PrecisePast(systemId)
            });
        }
        // Clock epochs are bound after every archive has been stored; epochs for systems with no
        // archive are ignored.
        if (relativity != null)
        {
            world.RestoreSystemClockEpoch(relativity.SystemClockEpoch);
            foreach (var kvp in relativity.ArchiveClockEpochs)
                if (world.Galaxy.DormantSystems.TryGetValue(kvp.Key, out var clock))
                    clock.System.BindClockEpoch(kvp.Value);
        }
        foreach (var flag in save.PlantedFlags)
            world.PlantedFlags.Add(flag);
        // Flag pictures are added only after the planted flags, and only those TryAddClaimed
        // accepts against those flags.
        world.FlagPictures.Clear();
        foreach (var kvp in save.FlagPictures)
            world.FlagPictures.TryAddClaimed(kvp.Key, kvp.Value, world.PlantedFlags, out _);
        world.NextCrewOrdinal = save.NextCrewOrdinal;
        world.NextFlagOrdinal = save.NextFlagOrdinal;
        world.CrewOwners.Clear();
        foreach (var kvp in save.CrewOwners)
            world.CrewOwners[kvp.Key] = kvp.Value;
        world.PartOwners.Clear();
        foreach (var kvp in save.PartOwners)
            world.PartOwners[kvp.Key] = kvp.Value;
        world.PlayerNames.Clear();
        foreach (var kvp in save.PlayerNames)
            world.PlayerNames[kvp.Key] = kvp.Value;
        // The next launch ordinal is taken from EffectiveNextLaunchOrdinal rather than read
        // directly from the save.
        world.NextLaunchOrdinal = EffectiveNextLaunchOrdinal(save);

        foreach (var record in save.CollectedRocks)
            foreach (var sample in record.Cells)
                world.MarkRockCollected(record.BodyId, sample);
        foreach (var rock in save.DroppedRocks)
            world.DroppedRocks.Add(rock);
        world.NextRockOrdinal = save.NextRockOrdinal;
        world.Survey.CopyFrom(save.Survey);
        world.ColonyStocks.RestoreFrom(save.ColonyStocks);
        // Recovered crafts are decoded against the built world, and the service revision sequence
        // is restored after them.
        foreach (var record in DecodeRecoveredCrafts(world, save, save.RecoveredCrafts))
            world.RestoreRecoveredCraft(record);
        world.RestoreRecoveredServiceSequence(save.NextRecoveredServiceRevision);
        // Survey entries are checked against the current system's bodies; dropUnresolved is false,
        // so unresolved ones are kept.
        world.Survey.Sanitize(world.SolarSystem.TryById, dropUnresolved: false);
        ResourceRegionMigration.Apply(world);
        // A final pass over every world vessel applies the coast migration to saves below schema
        // 85, reseats buried vessels and seeds rest visuals from each vessel's sleep state.
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            var vessel = world.Vessels[i];
            if (save.SchemaVersion < 85)
                CoastDetailSaveMigration.Apply(world, vessel);
            BuriedVesselReseat.Reseat(world, vessel);
            SeedRestVisuals(world, vessel, vessel.Sleeping);
        }
        return world;
    }
}
