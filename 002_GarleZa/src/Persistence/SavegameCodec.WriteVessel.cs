using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

public static partial class SavegameCodec
{
    /// <summary>
    /// Writes one vessel body — the keys of a <c>vessels</c> entry — through <c>key</c>. <paramref name="blueprintRef"/>
    /// &gt;= 0 ties the body to its <c>blueprints[ref]</c> instance (the inline <c>blueprint</c> tree is
    /// omitted); &lt; 0 carries the blueprint inline.
    /// </summary>
    internal static void WriteVessel<TSink>(TSink s, string? key, VesselSnapshot v, DecalImageTable images, int blueprintRef)
        where TSink : IJsonSink
    {
        // A negative blueprintRef means the body carries its blueprint inline. An inline body
        // writes every scalar and map key even at its default, while a referenced body leaves
        // defaults out.
        bool inline = blueprintRef < 0;
        s.StartObject(key);
        s.Value("id", v.Id);
        // A blank or null name falls back to the id. A referenced body writes the key only when
        // the name differs from the id, so an absent name there means the name equals the id.
        string nm = string.IsNullOrWhiteSpace(v.Name) ? v.Id : v.Name!;
        if (inline || nm != v.Id) s.Value("name", nm);
        s.Value("primaryBodyId", v.PrimaryBodyId);
        s.Value("px", v.Position.X); s.Value("py", v.Position.Y);
        s.Value("vx", v.Velocity.X); s.Value("vy", v.Velocity.Y);
        s.Value("angle", v.Angle); s.Value("omega", v.AngularVelocity);
        if (inline || v.EngineOn) s.Value("engineOn", v.EngineOn);
        // Throttle defaults to full, so a referenced body omits a value of exactly 1.0.
        if (inline || v.Throttle != 1.0) s.Value("throttle", v.Throttle);
        if (inline || v.RcsEnabled) s.Value("rcsEnabled", v.RcsEnabled);
        if (inline || v.SasEnabled) s.Value("sasEnabled", v.SasEnabled);
        // A null kind is treated as "Player", which a referenced body omits.
        string kind = v.Kind ?? "Player";
        if (inline || kind != "Player") s.Value("kind", kind);
        // An inline body needs a blueprint; the null-forgiving operator does not check for one
        // here.
        if (inline) BlueprintCodec.WriteBlueprint(s, "blueprint", v.Blueprint!, images);
        else s.Value("blueprintRef", blueprintRef);
        // An inline body writes the fuel map even when it is empty, so the key is always present
        // there.
        if (inline || v.TankFuelKg.Count > 0) { s.StartObject("tankFuelKg"); foreach (var (partId, kg) in v.TankFuelKg) s.Value(partId, kg); s.EndObject(); }
        if (inline || v.ParachuteState.Count > 0) { s.StartObject("parachuteState"); foreach (var (partId, state) in v.ParachuteState) s.Value(partId, state); s.EndObject(); }
        // An empty rigging map is written as an empty object only for an inline body. A non-empty
        // map may still encode to nothing, and then a referenced body omits the key.
        if (v.ParachuteRigging.Count == 0) { if (inline) { s.StartObject("parachuteRigging"); s.EndObject(); } }
        else { var parR = ParachuteRiggingCodec.Encode(v.ParachuteRigging); if (inline || parR.Count > 0) s.Node("parachuteRigging", parR); }
        if (inline || v.Sleeping) s.Value("sleeping", v.Sleeping);
        // The settled-wreck rest latch: written only when held, so a false value
        // carries no information and the key is simply omitted.
        if (v.RestHeld) s.Value("restHeld", true);
        // Wake memory: written only when set; absent reads as false.
        if (v.ContactPersistent) s.Value("contactPersistent", true);
        // Chunk micro-motion remainder: written only when non-zero — 0 is the
        // no-fractional-part default — so most saves carry no trace and a payload
        // lacking the keys loads with the 0.0 default.
        if (v.PositionRemainder.X != 0.0) s.Value("pxr", v.PositionRemainder.X);
        if (v.PositionRemainder.Y != 0.0) s.Value("pyr", v.PositionRemainder.Y);
        // Launch lineage: an inline body writes it only when non-empty; a blueprint-referenced
        // body always writes it.
        WriteStringArray(s, "launchLineageIds", v.LaunchLineageIds, omitEmpty: inline);
        if (v.TimelineTime is { } tt) s.Value("timelineTime", tt);

        // The armed flag is written only together with a program, so it never appears on its own.
        if (v.FlightProgram is not null)
        {
            s.Node("flightProgram", FlightProgramCodec.EncodeNode(v.FlightProgram));
            s.Value("flightProgramArmed", v.FlightProgramArmed);
        }

        // A null star system and "sol" both leave the key out.
        if (v.StarSystemId is { } ssId && ssId != "sol") s.Value("starSystemId", ssId);
        if (v.FormationId != null) s.Value("formationId", v.FormationId);
        if (v.HazardAlertsMuted) s.Value("hazardMuted", true);
        if (v.Abandoned) s.Value("abandoned", true);
        if (v.Structure is not null)
        {
            s.StartObject("structure");
            s.StartArray("chunks");
            foreach (var chunk in v.Structure.ChunkPartIds)
            {
                s.StartArray(null);
                foreach (var part in chunk) s.Value(null, part);
                s.EndArray();
            }
            s.EndArray();
            s.StartArray("bonds");
            foreach (var b in v.Structure.Bonds)
            {
                s.StartObject(null);
                s.Value("kind", b.Kind);
                s.Value("a", b.ParentPartId);
                s.Value("b", b.ChildPartId);
                s.Value("restAngle", b.RestAngle);
                s.Value("ppx", b.PivotParentX);
                s.Value("ppy", b.PivotParentY);
                s.Value("pcx", b.PivotChildX);
                s.Value("pcy", b.PivotChildY);
                // A zero axis is the default and is left out. If either component is non-zero,
                // both are written.
                if (b.AxisX != 0.0 || b.AxisY != 0.0)
                {
                    s.Value("ax", b.AxisX);
                    s.Value("ay", b.AxisY);
                }
                // Cross-chunk welds: the contacting blocks' faces, written only when a
                // face is known or the bond is clipped. The clipped latch rides along
                // iff true (omitted when false).
                int pf = SavedFaceDir(b.ParentFaceDir), cf = SavedFaceDir(b.ChildFaceDir);
                if (pf >= 0 || cf >= 0 || b.Clipped)
                {
                    // The two faces are written as a pair. When only one is known, the other is
                    // written with its negative saved value rather than dropped.
                    s.Value("pf", pf);
                    s.Value("cf", cf);
                    if (b.Clipped) s.Value("clip", true);
                }
                s.EndObject();
            }
            s.EndArray();
            s.EndObject();
        }
        if (!string.IsNullOrWhiteSpace(v.MapIcon)) s.Value("mapIcon", v.MapIcon);
        if (v.MapColorArgb is { } col) s.Value("mapColor", ColorToHex(col));
        if (v.ParachuteDeployedAt.Count > 0)
        {
            s.StartObject("parachuteDeployedAt");
            foreach (var (partId, t) in v.ParachuteDeployedAt) s.Value(partId, t);
            s.EndObject();
        }
        if (v.SasTargetAngle is { } sas) s.Value("sasTargetAngle", sas);
        // A zero calibration is left out, and so are NaN and infinite values.
        if (v.SasCalibration != 0.0 && double.IsFinite(v.SasCalibration))
            s.Value("sasCalibration", v.SasCalibration);
        // Only the cleaned altitude is written, and only when it is positive.
        double cleanAscentAltitude = AscentGuidance.CleanTargetAltitude(v.SasAscentAltitudeMetres);
        if (cleanAscentAltitude > 0.0) s.Value("sasAscentAltitude", cleanAscentAltitude);
        (double leftSeconds, double leftImpactMps) liftGrace = LiftSettleGrace.Sanitize(
            v.LiftGraceSeconds,
            v.LiftGraceImpactMps);
        // The sanitised pair is written together: the impact speed appears only when some grace
        // time is left.
        if (liftGrace.leftSeconds > 0.0)
        {
            s.Value("liftGraceSeconds", liftGrace.leftSeconds);
            s.Value("liftGraceImpactMps", liftGrace.leftImpactMps);
        }
        if (AnyLoggedLine(v.FlightLog))
        {
            s.StartArray("flightLog");
            foreach (var line in v.FlightLog)
            {
                // Lines with empty text are skipped, so the array may hold fewer entries than the
                // log.
                if (string.IsNullOrEmpty(line.Text))
                {
                    continue;
                }

                s.StartObject(null);
                s.Value("t", line.T);
                s.Value("c", line.Category);
                s.Value("x", line.Text);
                s.EndObject();
            }
            s.EndArray();
        }
        if (v.HasFlown) s.Value("hasFlown", true);
        if (v.UnlockedBy.Count > 0)
        {
            s.StartArray("unlockedBy");
            foreach (var ub in v.UnlockedBy) s.Value(null, ub);
            s.EndArray();
        }
        if (v.CommClosedBy.Count > 0)
        {
            s.StartArray("commClosedBy");
            foreach (var cb in v.CommClosedBy) s.Value(null, cb);
            s.EndArray();
        }
        // A beacon that lacks a finite state, a name or a body is dropped whole rather than
        // written in part.
        if (v.Beacon is { IsFinite: true } b2 && !string.IsNullOrEmpty(b2.Name) && !string.IsNullOrEmpty(b2.BodyId))
        {
            s.StartObject("beacon");
            s.Value("name", b2.Name);
            s.Value("value", b2.Value);
            s.Value("t", b2.SimTime);
            s.Value("body", b2.BodyId);
            s.Value("x", b2.Position.X);
            s.Value("y", b2.Position.Y);
            s.EndObject();
        }
        // The Present flag keeps an explicitly empty set apart from an absent one. With the flag
        // set, an empty disabledEngineIds array is still written. The wheel and control-surface
        // sets below follow the same rule.
        if (v.DisabledEngineIdsPresent || v.DisabledEngineIds.Count > 0) WriteIds(s, "disabledEngineIds", v.DisabledEngineIds);
        // Lit solids have no presence flag, so an empty set writes nothing, the same as having no
        // lit solids.
        if (v.LitSolidIds.Count > 0) WriteIds(s, "litSolidIds", v.LitSolidIds);
        if (v.DisabledWheelIdsPresent || v.DisabledWheelIds.Count > 0) WriteIds(s, "disabledWheelIds", v.DisabledWheelIds);
        if (v.DisabledControlSurfaceIdsPresent || v.DisabledControlSurfaceIds.Count > 0) WriteIds(s, "disabledControlSurfaceIds", v.DisabledControlSurfaceIds);
        // Active miners survive save/load; the key is omitted when empty
        // (ghosts and old bundles read it as absent and default empty).
        if (v.ActiveDrillIds.Count > 0) WriteIds(s, "activeDrillIds", v.ActiveDrillIds);
        // Pistons extended at save time (order survives the round trip).
        WriteStringArray(s, "pistonsOut", v.PistonOutIds, omitEmpty: false);
        // Charge is written whenever it has a value, zero included.
        if (v.ChargeKwh is { } ch) s.Value("chargeKwh", ch);
        if (v.BatteryChargeKwh is { Count: > 0 } bcmap) WriteDoubleMap(s, "batteryChargeKwh", bcmap);
        // The disconnect set: key omitted when empty (ghosts and old bundles read it as
        // absent → everything powered).
        if (v.IsolatedBatteryIds is { Count: > 0 } iso) WriteIds(s, "isolatedBatteryIds", iso);
        // Shutdown generators.
        if (v.GeneratorOffIds is not null) WriteIds(s, "generatorOffIds", v.GeneratorOffIds);
        // Part temperatures: only entries away from the ambient baseline are written, and the
        // key is omitted when every entry is at the baseline.
        if (AnyNonAmbient(v.PartTemperatureK))
        {
            s.StartObject("partTemperatureK");
            foreach (var (partId, k) in v.PartTemperatureK)
                if (IsNonAmbient(k)) s.Value(partId, k);
            s.EndObject();
        }
        // Part atmospheric-heating scorch: a per-part [intensity, sector, pattern] array,
        // written only for parts with a positive intensity; the key is omitted when no part
        // carries scorch.
        if (AnyWrittenScorch(v.PartScorch))
        {
            s.StartObject("partScorch");
            foreach (var (partId, scorch) in v.PartScorch)
            {
                double intensity = WrittenScorchIntensity(scorch);
                if (intensity <= 0.0) continue;
                s.StartArray(partId);
                s.Value(null, intensity);
                // The sector is capped at 31 and the pattern raised to at least 1. A sector of 40
                // saves as 31, and a pattern of 0 saves as 1.
                s.Value(null, Math.Min((int)scorch.DirectionSector, 31));
                s.Value(null, Math.Max((int)scorch.Pattern, 1));
                s.EndArray();
            }
            s.EndObject();
        }
        // Atmospheric-entry heating marker (a bool, not a part map): omitted when false,
        // so the absent key reads as the false default.
        if (v.AtmosphericEntryHeatingActive) s.Value("atmosphericEntryHeatingActive", true);
        // Deployable-block state: written only when present, and only as deployed
        // members (a member absent from the list rests packed — the same omission
        // convention as litSolidIds). Reads default empty on an old bundle.
        if (v.DeployedDeployableIds is not null)
            WriteIds(s, "deployedDeployableIds", v.DeployedDeployableIds);
        // Deploy animation progress (eased open fraction per deployable member):
        // written only when non-empty, so an old bundle lacking the key reads as
        // absent = snap to the boolean state.
        if (v.DeployableFraction.Count > 0)
            WriteDoubleMap(s, "deployableFraction", v.DeployableFraction);
        // Autopilot state: the stored node is copied as it stands; omitted when absent.
        if (v.Autopilot is not null)
            s.NodeCopy("autopilot", v.Autopilot);
        // Roll-open cargo bays: the open-bay id set — absent = every bay closed — plus
        // the eased per-member fractions (written only when non-empty).
        if (v.CargoBayOpenIds is not null)
            WriteIds(s, "cargoBayOpenIds", v.CargoBayOpenIds);
        if (v.CargoBayFraction.Count > 0)
            WriteDoubleMap(s, "cargoBayFraction", v.CargoBayFraction);
        // Cabin-light powered-on set: omitted when absent (ghosts), and old bundles read
        // it as absent → everything dark.
        if (v.CabinLightsOnIds is not null)
            WriteIds(s, "cabinLightsOnIds", v.CabinLightsOnIds);
        // Cooldown start times: weapon instance id → firing-phase sim start; omitted when empty.
        if (v.WeaponStartedAt is { Count: > 0 } wmap) WriteDoubleMap(s, "weaponStartedAt", wmap);
        // Grappling anchors; omitted when none is written. Anchors without a part or a kind
        // are skipped; the owner-part-local point is written only when set.
        {
            if (AnyWrittenAnchor(v.GrabberAnchors))
            {
                s.StartArray("grabberAnchors");

                foreach (var a in v.GrabberAnchors)
                {
                    if (a.PartInstanceId is null || a.Kind is null)
                    {
                        continue;
                    }

                    s.StartObject(null);

                    s.Value("part", a.PartInstanceId);
                    s.Value("kind", a.Kind);
                    WritePair(s, "ownerLocal", a.OwnerLocalPoint.X, a.OwnerLocalPoint.Y);
                    s.Value("body", a.BodyId);
                    s.Value("surfaceAngle", a.SurfaceAngle);
                    s.Value("surfaceRadius", a.SurfaceRadius);
                    s.Value("targetVessel", a.TargetVesselId);

                    WritePair(s, "targetLocal", a.TargetLocalPoint.X, a.TargetLocalPoint.Y);

                    s.Value("angleOffset", a.OwnerMinusTargetAngle);

                    if (a.OwnerPartLocalPoint is { } part)
                        WritePair(s, "ownerPartLocal", part.X, part.Y);

                    s.EndObject();
                }

                s.EndArray();
            }
        }
        // Joint / articulation state: the unlocked joint set, the active joint and the
        // per-joint angle, angular velocity, target angle and gimbal centre maps — each
        // omitted when empty (ghosts and old bundles read them as absent and default empty).
        if (v.UnlockedJointIds.Count > 0) WriteIds(s, "unlockedJointIds", v.UnlockedJointIds);
        // A blank active joint id is left out, the same as a null one.
        if (!string.IsNullOrWhiteSpace(v.ActiveJointId)) s.Value("activeJointId", v.ActiveJointId);
        if (v.JointAngle.Count > 0) WriteDoubleMap(s, "jointAngle", v.JointAngle);
        if (v.JointAngularVelocity.Count > 0) WriteDoubleMap(s, "jointAngularVelocity", v.JointAngularVelocity);
        if (v.JointTargetAngle.Count > 0) WriteDoubleMap(s, "jointTargetAngle", v.JointTargetAngle);
        if (v.GimbalCentreRad.Count > 0) WriteDoubleMap(s, "gimbalCentre", v.GimbalCentreRad);
        // Planned manoeuvre nodes: written only when the list is non-empty, so a common-case
        // file carries no trace; a payload without the key loads with an empty list.
        if (v.ManeuverNodes.Count > 0)
        {
            s.StartArray("maneuverNodes");
            foreach (var n in v.ManeuverNodes)
            {
                s.StartObject(null);
                // A null node id saves as "mn" and a null primary body as an empty string, so
                // every node keeps all of its keys.
                s.Value("id", n.Id ?? "mn");
                s.Value("t", n.ExecutionTime);
                s.Value("pg", n.Prograde);
                s.Value("n", n.Normal);
                s.Value("primary", n.PrimaryBodyId ?? "");
                WritePair(s, "position", n.PositionAtNode.X, n.PositionAtNode.Y);
                WritePair(s, "velocity", n.VelocityAtNode.X, n.VelocityAtNode.Y);
                s.Value("repeats", n.Repeats);
                s.Value("period", n.RepeatPeriod);
                s.EndObject();
            }
            s.EndArray();
        }
        // Stage ladder: written only when the vessel carries one.
        if (v.Stages is not null)
        {
            s.StartArray("stages");
            foreach (var st in v.Stages) BlueprintCodec.WriteStage(s, st);
            s.EndArray();
        }
        if (v.CrewByPart is not null)
        {
            // "crewByPart": { "<instance part id>": [ {id, name, sidearmDamage?, species?}, … ] };
            // members without an id are skipped.
            s.StartObject("crewByPart");
            foreach (var (partId, crew) in v.CrewByPart)
            {
                s.StartArray(partId);
                // Members without an id are skipped, and a missing name falls back to the id.
                foreach (var member in crew) { if (string.IsNullOrEmpty(member.Id)) continue; s.StartObject(null); s.Value("id", member.Id); s.Value("name", member.Name ?? member.Id); if (member.SidearmDamage) s.Value("sidearmDamage", true); if (member.Species is { } memberSpecies) s.Value("species", memberSpecies); s.EndObject(); }
                s.EndArray();
            }
            s.EndObject();
        }
        // Terminal control: two per-part owner maps, each written only when it holds an owner.
        if (v.ControlClaimByPart is { } claims && claims.Count > 0 && AnyOwner(claims)) WriteOwners(s, "controlClaims", claims);
        if (v.BuilderByPart is { } builders && builders.Count > 0 && AnyOwner(builders)) WriteOwners(s, "builders", builders);
        // Crew health: omitted at full health (1.0) and when not finite.
        if (v.CrewHealth is { } crewHealth && crewHealth < 1.0 && double.IsFinite(crewHealth))
            s.Value("crewHealth", crewHealth);
        // The astronaut continuation — omitted when there is no astronaut.
        if (v.Astronaut is { } ast)
        {
            s.StartObject("astronaut");
            // A null crew member id is saved as an empty string, so the key is always present.
            s.Value("crewMemberId", ast.CrewMemberId ?? "");
            s.Value("oxygenSeconds", ast.OxygenSeconds);
            s.Value("isDead", ast.IsDead);
            if (ast.SidearmDrawn) s.Value("sidearmDrawn", true);
            // Clip latch rides when clipped or on a ladder; the vessel/part id pair writes
            // whole-or-not-at-all.
            if (ast.Clipped || (ast.LadderVesselId is not null && ast.LadderPartId is not null))
            {
                // On a ladder without the latch, clipped is written as an explicit false.
                s.Value("clipped", ast.Clipped);
            }
            if (ast.LadderVesselId is { } ladderVesselId && ast.LadderPartId is { } ladderPartId)
            {
                s.Value("ladderVesselId", ladderVesselId);
                s.Value("ladderPartId", ladderPartId);
            }
            // An undecodable held rock is left out rather than written.
            if (IsDecodableRock(ast.HeldRock))
            {
                s.Node("heldRock", EncodeRockSample(ast.HeldRock));
            }
            s.EndObject();
        }
        // Per-part rock storage — key omitted when nothing stored (the common case):
        // instance part id → array of full sample objects, crewByPart-style.
        if (v.StoredRocksByPart is { Count: > 0 } storedRocks && AnyStoredRock(storedRocks))
        {
            s.StartObject("storedRocks");
            foreach (var (partId, samples) in storedRocks)
            {
                // A part whose samples are all undecodable is skipped, so no empty array is
                // written for it.
                if (!AnyDecodableRock(samples)) continue;
                s.StartArray(partId);
                foreach (var sample in samples)
                {
                    if (!IsDecodableRock(sample)) continue;
                    s.Node(null, EncodeRockSample(sample));
                }
                s.EndArray();
            }
            s.EndObject();
        }
        // Per-part item storage: key omitted when nothing stored, and parts whose
        // inventory encodes to nothing are left out.
        if (v.StoredItemsByPart is { Count: > 0 } storedItems)
        {
            // The sink streams and cannot take back a started object, so each inventory is encoded
            // first and the storedItems object is opened only once at least one part yields an
            // array. This way no empty object is left behind.
            List<(string PartId, JsonArray Items)>? itemsOut = null;
            foreach (var (partId, items) in v.StoredItemsByPart)
            {
                JsonArray? encoded = EncodeInventory(items);
                if (encoded is null) continue;
                (itemsOut ??= new List<(string, JsonArray)>()).Add((partId, encoded));
            }

            if (itemsOut is not null)
            {
                s.StartObject("storedItems");
                foreach ((string partId, JsonArray arr) in itemsOut) s.Node(partId, arr);
                s.EndObject();
            }
        }
        // This closes the object opened for the body, so every branch above has to leave the sink
        // balanced.
        s.EndObject();
    }
}
