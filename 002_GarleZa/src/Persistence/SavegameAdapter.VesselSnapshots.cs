/*
 * Converts live vessels into save snapshots and holds the helpers the save and load paths share.
 * SnapshotOf is the main entry. It copies every state collection into a new container, so later
 * simulation changes do not reach the snapshot. It sorts id sets with ordinal comparison and
 * leaves optional sections null when they are empty. Smaller helpers do the same for crew, stored
 * items and rocks, flight log lines, grabber anchors and automation. The load-side helpers parse
 * kinds and log categories, seed per-battery charge from a pooled value, read maneuver-node id
 * suffixes and rebuild part-local anchor points. Battery capacity always comes from the cached
 * VesselBlueprintRuntimeInfo, so saving and seeding use the same total.
 */
using System.Globalization;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using System.Text.Json.Nodes;

namespace GarleZa.Persistence;

public static partial class SavegameAdapter
{
    /// <summary>
    /// Builds one VesselSnapshot from a live vessel. includeAutomation decides whether the flight
    /// program and the encoded autopilot are written; when it is false, both stay null, but
    /// FlightProgramArmed is still copied. A null primaryBodyId falls back to the vessel's own
    /// primary body id. The caller supplies timelineTime, starSystemId and formationId, which are
    /// stored as given.
    /// </summary>
    private static VesselSnapshot SnapshotOf(Vessel v, bool includeAutomation,
        double timelineTime, string starSystemId, string? primaryBodyId = null,
        string? formationId = null) {
        var fuel = new Dictionary<string, double>(v.State.TankFuelKg);
        var chutes = new Dictionary<string, string>();
        foreach (var (id, s) in v.State.ParachuteState) chutes[id] = s.ToString();
        var chuteAt = new Dictionary<string, double>(v.State.ParachuteDeployedAt);
        // A vessel without a blueprint still gets one: an empty blueprint named after the vessel
        // id. Capacity and crew lookups below then see zero parts instead of null.
        var bp = v.Blueprint ?? new GridBlueprint { Name = v.Id, Parts = Array.Empty<GridPart>() };
        var disabled = new List<string>(v.State.DisabledEngineIds);
        var litSolids = new List<string>(v.State.LitSolidIds);
        litSolids.Sort(StringComparer.Ordinal);                             // canonical order
        var disabledWheels = new List<string>(v.State.DisabledWheelIds);
        var disabledControlSurfaces = new List<string>(v.State.DisabledControlSurfaceIds);
        disabledWheels.Sort(StringComparer.Ordinal);                        // canonical order
        disabledControlSurfaces.Sort(StringComparer.Ordinal);               // canonical order
        var drillsOn = new List<string>(v.State.ActiveDrillIds);
        drillsOn.Sort(StringComparer.Ordinal);
        var pistonsOut = new List<string>(v.State.PistonOutIds);
        pistonsOut.Sort(StringComparer.Ordinal);
        // Persist whole kWh so mod manifest `maxChargeKwh` changes do not repeat
        // the proportional seed every time a save loads.
        var maxCharge = BatteryCapacityKwh(bp);
        // Charge is null when the blueprint has no battery capacity. Otherwise it is clamped into
        // the range 0 to the maximum. For example, with a 10 kWh maximum, a stored 12 becomes 10
        // and a stored -1 becomes 0.
        double? charge = maxCharge <= 0.0
            ? null
            : ClampChargeKwh(v.State.ChargeKwh, maxCharge);
        // Per-battery charge -> string-keyed dict. NULL for
        // part-less defs (no batteries).
        Dictionary<string, double>? batteryCharge = null;
        // Per-battery charge is written only when the blueprint has capacity and the state holds
        // at least one entry. The values are copied unchanged and are not clamped to each cell's
        // capacity here.
        if (maxCharge > 0.0 && v.State.BatteryChargeKwh.Count > 0) {
            batteryCharge = new Dictionary<string, double>(v.State.BatteryChargeKwh.Count);
            foreach (var (id, c) in v.State.BatteryChargeKwh) batteryCharge[id] = c;
        }
        // Isolated batteries — omitted unless the player cut any.
        List<string>? isolatedBatteries = null;
        if (v.State.IsolatedBatteryIds.Count > 0) {
            isolatedBatteries = new List<string>(v.State.IsolatedBatteryIds);
            isolatedBatteries.Sort(StringComparer.Ordinal);
        }
        // Generator-off set — omitted unless any part is off or starts off.
        List<string>? generatorOffIds = null;
        // The list is written even when it is empty if any blueprint part starts with its
        // generator off. An empty list is therefore still recorded for such blueprints, instead of
        // the section being left out.
        if (v.State.GeneratorOffIds.Count > 0 || AnyGeneratorStartsOff(v.Blueprint)) {
            generatorOffIds = new List<string>(v.State.GeneratorOffIds);
            generatorOffIds.Sort(StringComparer.Ordinal);
        }
        // Per-part temperature.
        var heat = new Dictionary<string, double>(v.State.PartTemperatureK);
        var scorch = new Dictionary<string, PartScorchState>(v.State.PartScorch);
        // Deployables.
        var deployed = new List<string>(v.State.DeployedDeployableIds);
        deployed.Sort(StringComparer.Ordinal);
        var deployFrac = new Dictionary<string, double>(v.State.DeployableFraction);
        // Cargo bays.
        var bays = new List<string>(v.State.CargoBayOpenIds);
        bays.Sort(StringComparer.Ordinal);
        var bayFrac = new Dictionary<string, double>(v.State.CargoBayFraction);
        // Cabin lights.
        var cabinLights = new List<string>(v.State.CabinLightsOnIds);
        cabinLights.Sort(StringComparer.Ordinal);
        // Weapon timers.
        var weaponStart = new Dictionary<string, double>(v.State.WeaponStartedAt);
        // Grabber anchors.
        var grabbers = new List<GrabberAnchorSnapshot>();
        // Anchors come from dictionary values, so they are converted and then sorted by part
        // instance id with ordinal comparison. This keeps the saved order independent of
        // dictionary enumeration order.
        foreach (var artefact in v.State.GrabberAnchors.Values)
            grabbers.Add(SnapshotAnchor(artefact));
        grabbers.Sort((a, b) => string.CompareOrdinal(a.PartInstanceId, b.PartInstanceId));
        // Hinges.
        var unlockedJoints = new List<string>(v.State.UnlockedJointIds);
        unlockedJoints.Sort(StringComparer.Ordinal);
        var jointAngle = new Dictionary<string, double>(v.State.JointAngle);
        var jointAngVel = new Dictionary<string, double>(v.State.JointAngularVelocity);
        var jointTarget = new Dictionary<string, double>(v.State.JointTargetAngle);
        var gimbalCentre = new Dictionary<string, double>(v.State.GimbalCentreRad);
        var nodes = new List<ManeuverNode>(v.State.ManeuverNodes);
        // Several fields are derived rather than copied. The precise position is split into its Hi
        // and Lo parts. SasTargetAngle is null unless the SAS target is valid. RestHeld is true
        // only while the vessel is also sleeping. The astronaut block is null when the vessel has
        // no astronaut state.
        return new VesselSnapshot
        {
            FlightProgram = includeAutomation ? v.FlightProgram : null,
            FlightProgramArmed = v.FlightProgramArmed,
            Autopilot = includeAutomation ? EncodeAutomation(v.Autopilot, v.FlightProgram) : null,
            Id = v.Id,
            StarSystemId = starSystemId,
            FormationId = formationId,
            TimelineTime = timelineTime,
            LaunchLineageIds = SortedLineage(v),
            HasFlown = v.HasFlown,
            UnlockedBy = v.UnlockedBy,
            CommClosedBy = v.CommClosedBy,
            Beacon = v.Beacon,
            Name = v.Name,
            // Cosmetic icon override; null when none is set.
            MapIcon = v.MapIconOverride is { } mi ? mi.ToString() : null,
            MapColorArgb = v.MapColorArgb,
            PrimaryBodyId = primaryBodyId ?? v.PrimaryBody.Id,
            Position = v.State.PrecisePosition.Hi,
            PositionRemainder = v.State.PrecisePosition.Lo,
            Velocity = v.State.Velocity,
            Angle = v.State.Angle,
            AngularVelocity = v.State.AngularVelocity,
            EngineOn = v.State.EngineOn,
            Throttle = v.State.Throttle,
            RcsEnabled = v.State.RcsEnabled,
            SasEnabled = v.State.SasEnabled,
            SasCalibration = v.State.SasCalibration,
            SasAscentAltitudeMetres = v.State.SasAscentAltitudeMetres,
            SasTargetAngle = v.State.SasTargetValid ? v.State.SasTargetAngle : null,
            LiftGraceSeconds = v.State.LiftGraceSeconds,
            LiftGraceImpactMps = v.State.LiftGraceImpactMps,
            Kind = KindToSnapshot(v.Kind),
            Structure = SnapshotStructure(v),
            Blueprint = bp,
            TankFuelKg = fuel,
            ParachuteState = chutes,
            ParachuteDeployedAt = chuteAt,
            ParachuteRigging = new Dictionary<string, ParachuteRigging>(v.State.ParachuteRigging),
            Sleeping = v.Sleeping,
            RestHeld = v.Sleeping && v.RestHeld,
            ContactPersistent = v.ContactPersistent,
            HazardAlertsMuted = v.HazardAlertsMuted,
            Abandoned = v.Abandoned,
            DisabledEngineIds = disabled,
            DisabledEngineIdsPresent = true,         // always serialized, even empty
            LitSolidIds = litSolids,                 // already sorted
            DisabledWheelIds = disabledWheels,       // already sorted
            DisabledWheelIdsPresent = true,          // always serialized, even empty
            DisabledControlSurfaceIds = disabledControlSurfaces, // already sorted
            DisabledControlSurfaceIdsPresent = true, // always serialized even empty
            ActiveDrillIds = drillsOn,               // already sorted
            PistonOutIds = pistonsOut,               // already sorted
            ChargeKwh = charge,
            BatteryChargeKwh = batteryCharge,
            IsolatedBatteryIds = isolatedBatteries,
            GeneratorOffIds = generatorOffIds,
            PartTemperatureK = heat,
            PartScorch = scorch,
            AtmosphericEntryHeatingActive = v.State.AtmosphericEntryHeatingActive,
            DeployedDeployableIds = deployed,        // already sorted
            DeployableFraction = deployFrac,
            CargoBayOpenIds = bays,                  // already sorted
            CargoBayFraction = bayFrac,
            CabinLightsOnIds = cabinLights,          // already sorted
            WeaponStartedAt = weaponStart,
            GrabberAnchors = grabbers,
            UnlockedJointIds = unlockedJoints,        // already sorted
            ActiveJointId = v.State.ActiveJointId,    // string|null — explicit connect target (null = auto)
            JointAngle = jointAngle,
            JointAngularVelocity = jointAngVel,
            JointTargetAngle = jointTarget,
            GimbalCentreRad = gimbalCentre,
            ManeuverNodes = nodes,
            FlightLog = FlightLogToSnapshots(v.FlightLog),
            Stages = new List<StageSpec>(v.Stages),
            CrewByPart = CrewToSnapshots(v),
            // Control claims + ownership — omitted when empty.
            ControlClaimByPart = v.State.ControlClaimByPart.Count == 0 ? null
                : new Dictionary<string, string>(v.State.ControlClaimByPart),
            BuilderByPart = v.State.BuilderByPart.Count == 0 ? null
                : new Dictionary<string, string>(v.State.BuilderByPart),
            Astronaut = v.State.Astronaut is { } a ? new AstronautSnapshot
            {
                CrewMemberId = a.CrewMemberId,
                OxygenSeconds = a.OxygenSeconds,
                IsDead = a.IsDead,
                HeldRock = a.HeldRock,
                SidearmDrawn = a.SidearmDrawn,
                Clipped = a.Clipped,
                LadderVesselId = a.LadderVesselId,
                LadderPartId = a.LadderPartId,
            } : null,
            CrewHealth = v.State.CrewHealth,
            StoredRocksByPart = StoredRocksToSnapshots(v),
            StoredItemsByPart = StoredItemsToSnapshots(v),
        };
    }

    /// <summary>
    /// Returns a new ordinal-sorted copy, so the vessel's own lineage collection is neither
    /// reordered nor shared with the snapshot.
    /// </summary>
    private static List<string> SortedLineage(Vessel vessel) {
        var ids = new List<string>(vessel.LaunchLineageIds);
        ids.Sort(StringComparer.Ordinal);
        return ids;
    }

    /// <summary>
    /// Returns null when no part holds items. Parts with empty lists are skipped, and the
    /// dictionary is created only at the first non-empty part, so a vessel with only empty
    /// inventories writes nothing.
    /// </summary>
    private static Dictionary<string, List<InventoryItem>>? StoredItemsToSnapshots(
        Vessel v) {
        Dictionary<string, List<InventoryItem>>? items = null;
        foreach (var (partId, stored) in v.State.InventoryByPart) {
            if (stored.Count == 0) continue;
            items ??= new Dictionary<string, List<InventoryItem>>();
            items[partId] = new List<InventoryItem>(stored);
        }
        return items;
    }

    /// <summary>
    /// Same shape as the item conversion: null overall when every part's rock list is empty, and
    /// each non-empty list is copied into a new list.
    /// </summary>
    private static Dictionary<string, List<RockSample>>? StoredRocksToSnapshots(Vessel v) {
        Dictionary<string, List<RockSample>>? rocks = null;
        foreach (var (partId, stored) in v.State.StoredRocksByPart) {
            if (stored.Count == 0) continue;
            rocks ??= new Dictionary<string, List<RockSample>>();
            rocks[partId] = new List<RockSample>(stored);
        }
        return rocks;
    }

    /// <summary>
    /// Walks the blueprint parts in order and keeps a cursor into the runtime-info part list to
    /// find each part's definition without a lookup. A part gets an entry when its definition
    /// declares crew, even with nobody aboard, or when it has live crew. For example, an empty
    /// cabin whose definition has Crew still gets an empty list.
    /// </summary>
    private static Dictionary<string, List<CrewMemberSnapshot>>? CrewToSnapshots(Vessel v) {
        Dictionary<string, List<CrewMemberSnapshot>>? crew = null;
        var bp = v.Blueprint;
        if (bp is null) return null;
        var parts = VesselBlueprintRuntimeInfo.Of(bp).Parts;
        var i = 0;
        foreach (var part in bp.Parts) {
            PartDef? def = null;
            // The cursor advances only when the runtime entry is the same part object. A part with
            // no matching entry gets a null definition and does not shift the alignment for the
            // parts after it.
            if (i < parts.Count && ReferenceEquals(parts[i].Part, part))
                def = parts[i++].Def;
            var haveLive = v.State.CrewByPart.TryGetValue(part.InstanceId, out var live);
            if (def?.Crew is null && !(haveLive && live.Count > 0)) continue;
            crew ??= new Dictionary<string, List<CrewMemberSnapshot>>();
            var list = new List<CrewMemberSnapshot>();
            if (haveLive) {
                foreach (var member in live)
                    list.Add(new CrewMemberSnapshot {
                        Id = member.Id,
                        Name = member.Name,
                        SidearmDamage = member.SidearmDamage,
                        Species = member.Species == "astronaut" ? null : member.Species,
                    });
            }
            crew[part.InstanceId] = list;
        }
        return crew;
    }

    /// <summary>
    /// The category is stored as its integer value and the sim time as T. FlightLogCategoryFromInt
    /// turns the integer back into a category on load.
    /// </summary>
    private static List<FlightLogLineSnapshot> FlightLogToSnapshots(List<FlightLogEntry> log) {
        var lines = new List<FlightLogLineSnapshot>(log.Count);
        foreach (var e in log)
            lines.Add(new FlightLogLineSnapshot { T = e.SimTime, Category = (int)e.Category, Text = e.Text });
        return lines;
    }

    /// <summary>
    /// Integers outside 0 through the value of Loss map to the enum's default value instead of an
    /// undefined category. For example, -1 or Loss + 1 both give default.
    /// </summary>
    private static FlightLogCategory FlightLogCategoryFromInt(int c)
        => c is >= 0 and <= (int)FlightLogCategory.Loss ? (FlightLogCategory)c : default;

    /// <summary>
    /// Scans the log lines for one whose text starts with the exact ordinal prefix "Lifted off from
    /// ". It returns true at the first match and false for an empty log.
    /// </summary>
    private static bool LegacyLogShowsFlight(VesselSnapshot vessel) {
        for (var i = 0; i < vessel.FlightLog.Count; i++)
            if (vessel.FlightLog[i].Text.StartsWith("Lifted off from ", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Copies the anchors field by field into new GrabberAnchorSnapshot objects. Changing a copy's
    /// fields then leaves the source list's objects untouched.
    /// </summary>
    private static List<GrabberAnchorSnapshot> CloneAnchorSnapshots(
        List<GrabberAnchorSnapshot> source) {
        var copy = new List<GrabberAnchorSnapshot>(source.Count);
        foreach (var anchor in source) {
            copy.Add(new GrabberAnchorSnapshot {
                PartInstanceId = anchor.PartInstanceId,
                Kind = anchor.Kind,
                OwnerPartLocalPoint = anchor.OwnerPartLocalPoint,
                OwnerLocalPoint = anchor.OwnerLocalPoint,
                BodyId = anchor.BodyId,
                SurfaceAngle = anchor.SurfaceAngle,
                SurfaceRadius = anchor.SurfaceRadius,
                TargetVesselId = anchor.TargetVesselId,
                TargetLocalPoint = anchor.TargetLocalPoint,
                OwnerMinusTargetAngle = anchor.OwnerMinusTargetAngle,
            });
        }
        return copy;
    }

    /// <summary>
    /// Same fields as the snapshot type. The only conversion is that Kind is stored as the enum
    /// member's name string.
    /// </summary>
    private static GrabberAnchorSnapshot SnapshotAnchor(GrabberAnchor anchor) => new() {
        PartInstanceId = anchor.PartInstanceId,
        Kind = anchor.Kind.ToString(),
        OwnerPartLocalPoint = anchor.OwnerPartLocalPoint,
        OwnerLocalPoint = anchor.OwnerLocalPoint,
        BodyId = anchor.BodyId,
        SurfaceAngle = anchor.SurfaceAngle,
        SurfaceRadius = anchor.SurfaceRadius,
        TargetVesselId = anchor.TargetVesselId,
        TargetLocalPoint = anchor.TargetLocalPoint,
        OwnerMinusTargetAngle = anchor.OwnerMinusTargetAngle,
    };

    /// <summary>
    /// Recovers an anchor's point in the part's own frame from a vessel-local point. It
    /// inverse-transforms the point through the vessel's current pose into body-local space,
    /// subtracts the part's rest centre, then removes the part's rotation and mirroring. It returns
    /// null when the vessel has no blueprint, the instance id is unknown or the catalog cannot
    /// resolve the part.
    /// </summary>
    private static Vec2D? InferOwnerPartLocalPoint(
        Vessel vessel,
        string partInstanceId,
        Vec2D ownerLocalPoint) {
        var blueprint = vessel.Blueprint;
        var part = blueprint?.ByInstanceId(partInstanceId);
        if (blueprint is null || part is null) return null;

        var def = PartCatalog.Resolve(part);
        if (def is null) return null;

        var pose = VesselPoseSnapshot.For(vessel);
        var bodyLocal = pose.InverseTransformBodyPoint(partInstanceId, ownerLocalPoint);
        var restBodyLocal = VesselPoseSnapshot.RestPartCentreBodyLocal(
            vessel, part, def);
        var delta = bodyLocal - restBodyLocal;
        return UnorientPartLocalBodyOffset(part, delta);
    }

    private static Vec2D UnorientPartLocalBodyOffset(
        GridPart part,
        Vec2D oriented) {
        // Rotation & 3 reduces any rotation count to a quarter-turn index from 0 to 3. For
        // example, with index 1, (2, 5) becomes (-5, 2); with index 2 it becomes (-2, -5). The
        // mirror flip of X is applied after the rotation.
        var rotated = (part.Rotation & 3) switch {
            1 => new Vec2D(-oriented.Y, oriented.X),
            2 => new Vec2D(-oriented.X, -oriented.Y),
            3 => new Vec2D(oriented.Y, -oriented.X),
            _ => oriented,
        };
        return part.Mirrored ? new Vec2D(-rotated.X, rotated.Y) : rotated;
    }

    /// <summary>
    /// Stores the enum member's name. KindFromSnapshot parses it back.
    /// </summary>
    private static string? KindToSnapshot(VesselKind kind)
        => kind.ToString();

    /// <summary>
    /// Parsing ignores case. A null, empty or unrecognised string falls back to VesselKind.Player.
    /// </summary>
    private static VesselKind KindFromSnapshot(string? kind) {
        var parsed = Enum.TryParse<VesselKind>(kind, ignoreCase: true, out var result);
        return parsed ? result : VesselKind.Player;
    }

    /// <summary>True if any snapshot in <paramref name="list"/> already has id
    /// <paramref name="id"/>.</summary>
    private static bool ContainsId(List<VesselSnapshot> list, string id) {
        // Linear scan using string equality, which is case-sensitive and ordinal.
        foreach (var s in list) if (s.Id == id) return true;
        return false;
    }

    /// <summary>True if any vessel in <paramref name="list"/> already has id
    /// <paramref name="id"/>.</summary>
    private static bool ContainsId(List<Vessel> list, string id) {
        // Same scan over live vessels instead of snapshots.
        foreach (var v in list) if (v.Id == id) return true;
        return false;
    }

    /// <summary>
    /// Returns 0 for a missing blueprint. Callers treat 0 or less as "no batteries" and skip both
    /// charge saving and seeding.
    /// </summary>
    private static double BatteryCapacityKwh(GridBlueprint? bp) {
        if (bp is null) return 0.0;
        // Reuse the cached loaded blueprint support rather than a per-part lookup.
        return VesselBlueprintRuntimeInfo.Of(bp).MaxChargeKwh;
    }

    /// <summary>
    /// Returns 0 whenever the maximum is 0 or less. Otherwise it pins the charge into the range 0
    /// to the maximum; for example, 7 with a maximum of 5 gives 5.
    /// </summary>
    private static double ClampChargeKwh(double charge, double maxCharge) {
        if (maxCharge <= 0.0) return 0.0;
        if (charge < 0.0) return 0.0;
        return charge > maxCharge ? maxCharge : charge;
    }

    /// <summary>True if any part in a loaded blueprint snapshot starts with its
    /// generator switched off.</summary>
    private static bool AnyGeneratorStartsOff(GridBlueprint? blueprint) {
        // Checks only the GeneratorOff flag on the blueprint parts, not the live state. An empty
        // part list returns false.
        if (blueprint is null) return false;
        var parts = blueprint.Parts;
        for (var i = 0; i < parts.Count; i++)
            if (parts[i].GeneratorOff) return true;
        return false;
    }

    /// <summary>Seeds per-battery charge from the legacy pooled charge,
    /// proportional to each cell's share of the total capacity. Cells that
    /// already have a stored charge are clamped to their capacity instead.</summary>
    private static void SeedBatteryCharge(Vessel vessel, VesselSnapshot snap,
        double maxCharge) {
        // The pooled charge is first clamped and turned into a fraction of total capacity. For
        // example, 6 kWh of 10 gives 0.6, so a new cell with an effective capacity of 4 kWh gets
        // 2.4. A cell with a stored 5 kWh but a capacity of 4 is clamped to 4. Parts whose
        // definition is missing or has no capacity are skipped, and every other battery part's
        // entry is overwritten.
        if (maxCharge <= 0.0 || snap.Blueprint is null) return;
        var priors = snap.BatteryChargeKwh;
        var fraction = ClampChargeKwh(vessel.State.ChargeKwh, maxCharge) / maxCharge;
        foreach (var part in snap.Blueprint.Parts) {
            var def = PartCatalog.Resolve(part);
            if (def is null || def.MaxChargeKwh <= 0.0) continue;
            var cell = BatteryNetwork.EffectiveMaxChargeKwh(part, def);
            vessel.State.BatteryChargeKwh[part.InstanceId] =
                priors is not null && priors.TryGetValue(part.InstanceId, out var prior)
                    // Mod data may have a different max charge. Clamp an
                    // existing cell and proportionally seed a new cell.
                    ? ClampChargeKwh(prior, cell)
                    : cell * fraction;
        }
    }

    /// <summary>
    /// Reads the number after the "mn-" prefix. For example, "mn-12" gives 12. An id without the
    /// prefix, or with a non-integer tail such as "mn-x", gives 0. A signed tail such as "mn--3"
    /// parses to -3.
    /// </summary>
    private static int ManeuverNodeSuffix(string id) {
        const string Prefix = "mn-";
        if (!id.StartsWith(Prefix, StringComparison.Ordinal)) return 0;
        return int.TryParse(id[Prefix.Length..], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    // Flight-program runner ↔ wire JSON via FlightProgramRuntimeCodec.
    private static JsonObject? EncodeAutomation(IFlightAutomation automation,
            FlightProgram? installedProgram = null) =>
        automation is FlightProgramRunner runner
            ? installedProgram is not null && ReferenceEquals(runner.Program, installedProgram)
                // The vessel's own installed program: store the runner state only.
                ? FlightProgramRuntimeCodec.EncodeRunnerState(runner)
                : FlightProgramRuntimeCodec.EncodeRunner(runner)
            : null;

    /// <summary>
    /// Only nodes that FlightProgramRuntimeCodec recognises as flight programs decode; anything
    /// else gives null. A full runner is decoded when there is no installed program or the node
    /// carries a "program" key. Otherwise the node is treated as runner state only and bound to the
    /// installed program, which is the counterpart of the state-only form EncodeAutomation writes
    /// for a vessel's own program.
    /// </summary>
    private static IFlightAutomation? DecodeAutomation(JsonObject node,
            FlightProgram? installedProgram = null) =>
        FlightProgramRuntimeCodec.IsFlightProgram(node)
            ? installedProgram is null || node["program"] is not null
                ? FlightProgramRuntimeCodec.DecodeRunner(node)
                : FlightProgramRuntimeCodec.DecodeRunnerState(node, installedProgram)
            : null;


    /// <summary>
    /// Each sample's bands are flattened into pairs: a sample with two bands gives a four-element
    /// array, with band 1 at indices 2 and 3. Samples with no bands stay null. If no sample has any
    /// band, the whole result is null.
    /// </summary>
    private static double[][]? SnapshotBands(DigSite site) {
        if (!site.HasVoids) return null; // solid site: no bands to store
        var any = false;
        var bands = new double[site.SampleCount][];
        for (var i = 0; i < site.SampleCount; i++) {
            var count = site.BandCountAt(i);
            if (count == 0) continue;
            var flat = new double[count * 2];
            for (var b = 0; b < count; b++)
                site.GetBandAt(i, b, out flat[b * 2], out flat[b * 2 + 1]);
            bands[i] = flat;
            any = true;
        }
        return any ? bands : null;
    }
}
