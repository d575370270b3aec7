/*
 * Converts user-authored mission programs, and the saved execution state of a running program,
 * between in-memory mission objects and JSON. Encode and EncodeRunner build JsonObject trees from
 * the top down: mission, then program, phases and rules, then triggers, actions, guidance tasks
 * and transitions. They often leave out keys whose value equals what the decoder defaults to.
 * Decode and DecodeRunner walk the same tree with shared Optional and Required helpers that reject
 * wrong JSON types, cap array sizes, trim strings and either clamp or range-check numbers, so most
 * malformed input becomes a ScriptMissionCodecException. Enum values are written as lower-camel
 * names and read back through explicit tables that ignore case and punctuation. The class keeps no
 * state, but DecodeTaskSpec writes targetBodyId into the voyage object it is given.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// Versioned JSON contract for user-authored mission programs. Decoding converts external input to a
/// self-contained mission descriptor.
/// </summary>
public static class ScriptMissionCodec {
    /// <summary>
    /// Written into every encoded mission. Decode treats a missing schemaVersion as this value and
    /// rejects any version below 2 or above this one.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Upper bound that EnsureArrayCount applies to every guidance-tuning array: the pitch profile
    /// and the acceleration, warp, speed and tau schedules. The per-program limits passed to
    /// EnsureMaxCount are separate from this.
    /// </summary>
    private const int MaxGuidanceRuleCount = 32;
    /// <summary>
    /// 512 * 1024 = 524288. Decode compares this against the input string's Length before parsing
    /// anything.
    /// </summary>
    private const int MaxJsonBytes = 512 * 1024;
    /// <summary>
    /// The caps from here through MaxIdLength are applied by Trimmed, which cuts longer strings
    /// instead of rejecting them. For example, a 100-character name is kept as its first 80
    /// characters.
    /// </summary>
    private const int MaxNameLength = 80;
    private const int MaxDescriptionLength = 600;
    private const int MaxLabelLength = 80;
    private const int MaxIdLength = 64;
    /// <summary>
    /// Clamp bounds for trigger and action values. ClampTriggerValue and DecodeAction pull
    /// out-of-range numbers to these limits rather than throwing, so a speed trigger of 5e6 becomes
    /// 1e6.
    /// </summary>
    private const double MaxMetres = 1.0e12;
    private const double MaxSeconds = 1.0e9;
    private const double MaxSpeed = 1.0e6;

    /// <summary>
    /// Builds the mission document with launch settings nested under "launch" and the rule program
    /// under "program", using the same key names Decode reads back.
    /// </summary>
    public static string Encode(ScriptMissionDef mission) {
        // BlueprintCodec produces a string, which is parsed back into a node so the blueprint sits
        // in the mission as a nested object rather than as an escaped string.
        JsonNode blueprint = JsonNode.Parse(BlueprintCodec.Encode(mission.Blueprint))!;
        JsonObject launch = new() {
            ["vesselName"] = mission.VesselName,
            ["bodyId"] = mission.StartBodyId,
            ["extraClearanceMetres"] = mission.ExtraClearanceMetres,
            ["blueprint"] = blueprint
        };
        // Only one spawn placement is written: a non-blank structure id wins and the angle is then
        // left out. Decode reads both keys independently and uses the -π/2 default angle when
        // spawnAngleRad is absent.
        if (!string.IsNullOrWhiteSpace(mission.SpawnStructureId)) launch["spawnStructureId"] = mission.SpawnStructureId;
        else launch["spawnAngleRad"] = mission.SpawnAngleRad;
        // Zero is Decode's default for startOrbitAltitudeM, so the key is written only when the
        // altitude is positive.
        if (mission.StartOrbitAltitudeM > 0) launch["startOrbitAltitudeM"] = mission.StartOrbitAltitudeM;
        JsonObject root = new() {
            ["schemaVersion"] = CurrentSchemaVersion,
            ["id"] = mission.Id,
            ["name"] = mission.Name,
            ["description"] = mission.Description,
            ["launch"] = launch,
            ["program"] = EncodeProgram(mission.Program)
        };
        // Left out when null or whitespace. Decode's OptionalString returns null for a missing or
        // blank value, so both cases decode to the same null.
        if (!string.IsNullOrWhiteSpace(mission.NavTargetBodyId)) root["navTargetBodyId"] = mission.NavTargetBodyId;
        return root.ToJsonString(JsonOptions.Indented());
    }

    /// <summary>
    /// Parses and validates a mission document. Size, syntax, version, missing required fields
    /// (launch, launch.blueprint, program, id, name, launch.bodyId) and most type or range errors
    /// are reported as ScriptMissionCodecException.
    /// </summary>
    public static ScriptMissionDef Decode(string json) {
        // The size check runs before parsing, so oversized input is never handed to
        // JsonNode.Parse.
        if (json.Length > MaxJsonBytes) throw new ScriptMissionCodecException("Mission JSON exceeds the 512 KB limit.");
        JsonNode? parsed;
        // Parser errors are rethrown with the parser's message so callers only need to handle the
        // codec exception type.
        try { parsed = JsonNode.Parse(json); } catch (JsonException ex) { throw new ScriptMissionCodecException(ex.Message); }
        // A top-level array or scalar parses without error but is rejected here.
        JsonObject root = parsed as JsonObject
            ?? throw new ScriptMissionCodecException("Mission JSON must be an object.");
        // With no schemaVersion key the document is taken as current. For example, schemaVersion 1
        // hits the retired-format branch and schemaVersion 3 hits the newer-than-build branch.
        int version = OptionalInt(root, "schemaVersion") ?? CurrentSchemaVersion;
        if (version < 2) {
            throw new ScriptMissionCodecException("This mission uses the retired v1 script format (monolithic guidance config). It never shipped; re-create the mission in the Mission Lab.");
        }
        if (version > CurrentSchemaVersion) {
            throw new ScriptMissionCodecException($"Mission schema {version} is newer than this build.");
        }

        // A missing or JSON-null launch or program object raises the codec exception here, before
        // any field is read.
        JsonObject launch = root["launch"]?.AsObject() ?? throw new ScriptMissionCodecException("missing launch object");
        JsonNode blueprint = launch["blueprint"] ?? throw new ScriptMissionCodecException("launch.blueprint is required");
        JsonObject program = root["program"]?.AsObject() ?? throw new ScriptMissionCodecException("missing program object");
        // The id and name are read before the descriptor is built because VesselName falls back to
        // the trimmed name. With no vesselName and a name of "Orbiter", the vessel is named
        // "Orbiter".
        string id = Trimmed(RequiredString(root, "id"), MaxIdLength);
        string name = Trimmed(RequiredString(root, "name"), MaxNameLength);
        // Numeric launch fields use the ranged OptionalDouble overload. An absent key takes the
        // default shown, but a present value outside the range throws instead of being clamped:
        // extraClearanceMetres 1500 is rejected, while a missing one becomes 8. The blueprint node
        // is reserialized and handed to BlueprintCodec, and the program goes through
        // DecodeProgram.
        return new ScriptMissionDef {
            Id = id,
            Name = name,
            Description = Trimmed(OptionalString(root, "description") ?? "", MaxDescriptionLength),
            VesselName = Trimmed(OptionalString(launch, "vesselName") ?? name, MaxNameLength),
            StartBodyId = Trimmed(RequiredString(launch, "bodyId"), MaxIdLength),
            SpawnStructureId = TrimmedOrNull(OptionalString(launch, "spawnStructureId"), MaxIdLength),
            SpawnAngleRad = OptionalDouble(launch, "spawnAngleRad", -Math.PI / 2, -2 * Math.PI, 2 * Math.PI),
            ExtraClearanceMetres = OptionalDouble(launch, "extraClearanceMetres", 8, 0, 1000),
            StartOrbitAltitudeM = OptionalDouble(launch, "startOrbitAltitudeM", 0, 0, 1e10),
            NavTargetBodyId = OptionalString(root, "navTargetBodyId"),
            Blueprint = BlueprintCodec.Decode(blueprint.ToJsonString(), true),
            Program = DecodeProgram(program)
        };
    }

    /// <summary>
    /// Serializes a bound runner's mutable execution state without exposing mission JSON through
    /// Core.
    /// </summary>
    public static JsonObject EncodeRunner(ProgramRunner runner) {
        // ExportState supplies the mutable fields. The program is re-encoded in full with
        // EncodeProgram, so a restored runner needs no other source for its phases and rules.
        ProgramRunnerState state = runner.ExportState();
        JsonObject result = new() {
            ["program"] = EncodeProgram(runner.Program),
            ["phaseIndex"] = state.PhaseIndex
        };
        // Each flag, mask and text field below is written only when it differs from DecodeRunner's
        // default (null, NaN, 0 or false). For that reason every one of them must keep a matching
        // default on the decode side.
        if (state.VesselId != null) result["vesselId"] = state.VesselId;
        if (runner.Background) result["background"] = true;
        // NaN marks a time not yet recorded. It is left out here, and DecodeRunner puts NaN back
        // when the key is absent.
        if (!double.IsNaN(state.MissionStartSimTime)) result["missionStart"] = state.MissionStartSimTime;
        if (!double.IsNaN(state.PhaseStartSimTime)) result["phaseStart"] = state.PhaseStartSimTime;
        // The uint masks are widened to long so values with the top bit set stay positive in JSON;
        // DecodeRunner casts them back to uint. For example, 0x80000001 is written as 2147483649.
        if (state.FiredRuleMask != 0) result["firedRules"] = (long)state.FiredRuleMask;
        if (state.FiredGlobalMask != 0) result["firedGlobals"] = (long)state.FiredGlobalMask;
        if (state.SeparatorFiredRoleMask != 0) result["sepRoles"] = (long)state.SeparatorFiredRoleMask;
        if (state.AnySeparatorFired) result["anySepFired"] = true;
        if (state.Splashed) result["splashed"] = true;
        if (state.Paused) result["paused"] = true;
        if (state.TakenOver) result["takenOver"] = true;
        if (state.Succeeded) result["succeeded"] = true;
        if (state.Failed) result["failed"] = true;
        if (state.EndMessage != null) result["endMessage"] = state.EndMessage;
        if (state.HoldNote != null) result["holdNote"] = state.HoldNote;
        // Each pending edge is written as a kind and part pair. ActionKindName produces the
        // lower-camel names that ActionKindFromName accepts on restore.
        if (state.PendingEdges.Count > 0) {
            JsonArray pending = new();
            foreach (var (expected, partInstanceId) in state.PendingEdges) {
                AotJson.Add(pending, new JsonObject { ["kind"] = ActionKindName(expected), ["part"] = partInstanceId });
            }
            result["pending"] = pending;
        }
        // An active guidance task is saved as its spec, its start time and both transitions; then
        // and onFailure are written even when they are Stay. The numeric and text state
        // dictionaries are added only when they are non-empty.
        if (state.TaskSpec is { } task) {
            JsonObject active = new() { ["spec"] = EncodeTaskSpec(task), ["startedAt"] = state.TaskStartedAt, ["then"] = EncodeTransition(state.TaskThen), ["onFailure"] = EncodeTransition(state.TaskOnFailure) };
            if (state.TaskState.Count > 0) {
                JsonObject taskState = new();
                foreach (var (key, value) in state.TaskState) taskState[key] = value;
                active["state"] = taskState;
            }
            if (state.TaskTextState.Count > 0) {
                JsonObject textState = new();
                foreach (var (key, value) in state.TaskTextState) textState[key] = value;
                active["textState"] = textState;
            }
            result["task"] = active;
        }
        return result;
    }

    /// <summary>
    /// Rebuilds a runner from EncodeRunner output. The program is decoded under the same limits as
    /// a mission, every absent state key falls back to its default, and ProgramRunner.Restore then
    /// combines the program with the state.
    /// </summary>
    public static ProgramRunner DecodeRunner(JsonObject obj) {
        MissionProgram program = DecodeProgram(RequiredObject(obj["program"], "activeProgram.program"));
        // phaseIndex defaults to 0, the two times default to NaN, and the masks and flags default
        // to zero or false, matching what EncodeRunner leaves out.
        ProgramRunnerState state = new() {
            VesselId = OptionalString(obj, "vesselId"),
            PhaseIndex = OptionalInt(obj, "phaseIndex") ?? 0,
            MissionStartSimTime = OptionalDouble(obj, "missionStart") ?? double.NaN,
            PhaseStartSimTime = OptionalDouble(obj, "phaseStart") ?? double.NaN,
            FiredRuleMask = (uint)(OptionalLong(obj, "firedRules") ?? 0L),
            FiredGlobalMask = (uint)(OptionalLong(obj, "firedGlobals") ?? 0L),
            SeparatorFiredRoleMask = (uint)(OptionalLong(obj, "sepRoles") ?? 0L),
            AnySeparatorFired = OptionalBool(obj, "anySepFired") ?? false,
            Splashed = OptionalBool(obj, "splashed") ?? false,
            Paused = OptionalBool(obj, "paused") ?? false,
            TakenOver = OptionalBool(obj, "takenOver") ?? false,
            Succeeded = OptionalBool(obj, "succeeded") ?? false,
            Failed = OptionalBool(obj, "failed") ?? false,
            EndMessage = OptionalString(obj, "endMessage"),
            HoldNote = OptionalString(obj, "holdNote")
        };
        // At most 512 pending entries are allowed. Non-object entries and entries with a blank
        // part id are skipped without error. The part is checked first, so only entries that are
        // kept must carry a known kind; a missing or unknown kind on a kept entry throws.
        if (obj["pending"] is JsonArray pending) {
            EnsureMaxCount(pending, 512, "activeProgram.pending");
            foreach (JsonNode? item in pending) {
                if (item is not JsonObject edge) continue;
                string? partId = OptionalString(edge, "part");
                if (!string.IsNullOrEmpty(partId)) state.PendingEdges.Add((ActionKindFromName(RequiredString(edge, "kind")), Trimmed(partId, MaxIdLength)));
            }
        }
        // The spec is required once a task object is present. then and onFailure are applied only
        // when they are objects; otherwise the state keeps its own defaults.
        if (obj["task"] is JsonObject task) {
            state.TaskSpec = DecodeTaskSpec(RequiredObject(task["spec"], "task.spec"));
            state.TaskStartedAt = OptionalDouble(task, "startedAt") ?? 0;
            if (task["then"] is JsonObject thenJson) state.TaskThen = DecodeTransition(thenJson);
            if (task["onFailure"] is JsonObject failJson) state.TaskOnFailure = DecodeTransition(failJson);
            // Text state is strict. It must be an object of at most 8 identifier keys whose values
            // are strings of up to 256 characters. Anything else throws, so a bad save fails
            // instead of restoring part of the identities.
            if (task["textState"] is { } textStateNode) {
                if (textStateNode is not JsonObject textState) throw new ScriptMissionCodecException("invalid task identities");
                if (textState.Count > 8) throw new ScriptMissionCodecException("too many task identities");
                foreach (var (key, value) in textState) {
                    if (!FlightProgram.IsIdentifier(key) || value is not JsonValue jsonValue || !jsonValue.TryGetValue(out string? text) || text.Length > 256) {
                        throw new ScriptMissionCodecException("invalid task identity");
                    }
                    state.TaskTextState[key] = text;
                }
            }
            // Numeric state is lenient by contrast. Entries with keys longer than 32 characters,
            // non-number values or non-finite results are skipped, and the loop stops once 64
            // entries are kept, so later keys in document order are dropped.
            if (task["state"] is JsonObject taskState) {
                foreach (var (key, value) in taskState) {
                    if (state.TaskState.Count >= 64) break;
                    if (key.Length <= 32 && value is { } number && number.GetValueKind() == JsonValueKind.Number) {
                        var result = number.GetValue<double>();
                        if (double.IsFinite(result)) state.TaskState[key] = result;
                    }
                }
            }
        }
        // Restore builds the runner first. BindVessel is called afterwards, and only when the save
        // marked the runner as background and carried a vessel id.
        ProgramRunner restored = ProgramRunner.Restore(program, state);
        if (OptionalBool(obj, "background") == true && state.VesselId != null) restored.BindVessel(state.VesselId);
        return restored;
    }

    /// <summary>
    /// Cuts by string Length with no marker added: "abcdef" with a limit of 4 becomes "abcd".
    /// Strings at or under the limit are returned unchanged.
    /// </summary>
    private static string Trimmed(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];
    /// <summary>
    /// A null value passes through as null, so optional fields stay absent rather than becoming
    /// empty strings.
    /// </summary>
    private static string? TrimmedOrNull(string? value, int maxLength) => value is null ? null : Trimmed(value, maxLength);

    /// <summary>
    /// Used only for the runner's bit masks. An absent key or a JSON null gives null, and any
    /// non-number throws.
    /// </summary>
    private static long? OptionalLong(JsonObject obj, string key) {
        JsonNode? node = obj[key];
        if (node is null) return null;
        if (node.GetValueKind() != JsonValueKind.Number) throw new ScriptMissionCodecException($"'{key}' must be a number");
        return node.GetValue<long>();
    }

    /// <summary>
    /// Public so runner saves and rule handoffs can reuse it. Phases are always written.
    /// cinematicLock, globalRules and roles appear only when they are non-default, and a written
    /// role always carries catalogId.
    /// </summary>
    public static JsonObject EncodeProgram(MissionProgram program) {
        JsonArray phases = new();
        // Phase order matters because gotoPhase transitions store indexes into this array.
        foreach (ProgramPhase phase in program.Phases) {
            JsonArray rules = new();
            foreach (ProgramRule rule in phase.Rules) AotJson.Add(rules, EncodeRule(rule));
            AotJson.Add(phases, new JsonObject { ["name"] = phase.Name, ["rules"] = rules });
        }
        JsonObject root = new() { ["name"] = program.Name, ["phases"] = phases };
        if (program.CinematicLock) root["cinematicLock"] = true;
        if (program.GlobalRules.Count > 0) {
            JsonArray global = new();
            foreach (ProgramRule rule in program.GlobalRules) AotJson.Add(global, EncodeRule(rule));
            root["globalRules"] = global;
        }
        if (program.Roles.Count > 0) {
            JsonArray roles = new();
            foreach (RoleBinding role in program.Roles) {
                JsonArray parts = new();
                foreach (string id in role.PartInstanceIds) AotJson.Add(parts, id);
                AotJson.Add(roles, new JsonObject { ["name"] = role.Name, ["parts"] = parts, ["catalogId"] = role.CatalogId });
            }
            root["roles"] = roles;
        }
        return root;
    }

    /// <summary>
    /// Enforces at most 12 phases, 8 rules per phase, 8 global rules, 24 roles and 256 parts per
    /// role. Nested handoff programs are decoded again through this method, under the same limits.
    /// </summary>
    public static MissionProgram DecodeProgram(JsonObject obj) {
        JsonArray phasesArr = obj["phases"]?.AsArray() ?? throw new ScriptMissionCodecException("program.phases is required");
        // The 12-phase cap matches DecodeTransition's gotoPhase range of 0 to 11.
        EnsureMaxCount(phasesArr, 12, "program.phases");
        List<ProgramPhase> phases = new(phasesArr.Count);
        foreach (JsonNode? node in phasesArr) {
            JsonObject phaseObj = RequiredObject(node, "program.phases[]");
            // A phase without a rules key becomes an empty phase, and a missing name becomes
            // "Phase".
            JsonArray rulesArr = OptionalArray(phaseObj, "rules") ?? new JsonArray();
            EnsureMaxCount(rulesArr, 8, "phase.rules");
            List<ProgramRule> rules = new(rulesArr.Count);
            foreach (JsonNode? ruleNode in rulesArr) rules.Add(DecodeRule(RequiredObject(ruleNode, "phase.rules[]")));
            phases.Add(new ProgramPhase(Trimmed(OptionalString(phaseObj, "name") ?? "Phase", MaxLabelLength), rules));
        }
        List<ProgramRule> global = new();
        JsonArray? globalArr = OptionalArray(obj, "globalRules");
        if (globalArr is not null) {
            EnsureMaxCount(globalArr, 8, "program.globalRules");
            foreach (JsonNode? node in globalArr) global.Add(DecodeRule(RequiredObject(node, "program.globalRules[]")));
        }
        List<RoleBinding> roles = new();
        JsonArray? rolesArr = OptionalArray(obj, "roles");
        if (rolesArr is not null) {
            EnsureMaxCount(rolesArr, 24, "program.roles");
            foreach (JsonNode? node in rolesArr) {
                JsonObject roleObj = RequiredObject(node, "program.roles[]");
                // The parts array must be present but may be empty.
                JsonArray parts = roleObj["parts"]?.AsArray() ?? throw new ScriptMissionCodecException("role.parts is required");
                EnsureMaxCount(parts, 256, "role.parts");
                List<string> ids = new(parts.Count);
                foreach (JsonNode? part in parts) {
                    // JSON nulls and blank strings reach the following check and are rejected
                    // there.
                    string? id = part?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(id)) throw new ScriptMissionCodecException("role.parts entries must be part instance ids");
                    ids.Add(Trimmed(id, MaxIdLength));
                }
                // The role name is required. A missing catalogId is passed to
                // LegacyPartSizeMigration.CatalogId as an empty string, and the result is trimmed
                // to 64 characters.
                roles.Add(new RoleBinding(Trimmed(RequiredString(roleObj, "name"), MaxLabelLength), ids,
                    Trimmed(LegacyPartSizeMigration.CatalogId(OptionalString(roleObj, "catalogId") ?? ""), MaxIdLength)));
            }
        }
        // MissionProgram's constructor can reject the assembled phases, rules and roles. Its
        // ArgumentException is rethrown as the codec exception with the same message.
        try {
            return new MissionProgram(
                Trimmed(OptionalString(obj, "name") ?? "Program", MaxLabelLength),
                phases,
                global,
                roles,
                OptionalBool(obj, "cinematicLock") ?? false
            );
        } catch (ArgumentException ex) {
            throw new ScriptMissionCodecException(ex.Message);
        }
    }

    /// <summary>
    /// Uses the keys DecodeRule reads. "when" is always present. "do" appears only when there are
    /// actions, and transitions only when they are not Stay. "task" and "handoff" hold a guidance
    /// spec and a nested program.
    /// </summary>
    private static JsonObject EncodeRule(ProgramRule rule) {
        JsonObject obj = new() { ["label"] = rule.Label, ["when"] = EncodeTrigger(rule.Trigger) };
        if (rule.Actions.Count > 0) {
            JsonArray actions = new();
            foreach (ProgramAction action in rule.Actions) AotJson.Add(actions, EncodeAction(action));
            obj["do"] = actions;
        }
        if (rule.Guidance is not null) obj["task"] = EncodeTaskSpec(rule.Guidance);
        if (rule.Then.Kind != TransitionKind.Stay) obj["then"] = EncodeTransition(rule.Then);
        if (rule.OnFailure.Kind != TransitionKind.Stay) obj["onFailure"] = EncodeTransition(rule.OnFailure);
        if (rule.Handoff is not null) obj["handoff"] = EncodeProgram(rule.Handoff);
        return obj;
    }

    /// <summary>
    /// Allows at most 4 actions per rule. A rule with no "do" key gets an empty action list.
    /// </summary>
    private static ProgramRule DecodeRule(JsonObject obj) {
        List<ProgramAction> actions = new();
        JsonArray? actionsArr = OptionalArray(obj, "do");
        if (actionsArr is not null) {
            EnsureMaxCount(actionsArr, 4, "rule.do");
            foreach (JsonNode? node in actionsArr) actions.Add(DecodeAction(RequiredObject(node, "rule.do[]")));
        }
        GuidanceTaskSpec? task = null;
        if (obj["task"] is JsonObject taskObj) task = DecodeTaskSpec(taskObj);
        MissionProgram? handoff = null;
        // The handoff program goes through DecodeProgram, so its phases, rules and roles face the
        // same caps as the outer program.
        if (obj["handoff"] is JsonObject handoffObj) handoff = DecodeProgram(handoffObj);
        // An absent then or onFailure is passed as null, which leaves the default to ProgramRule.
        // A missing label becomes "rule".
        return new ProgramRule(
            Trimmed(OptionalString(obj, "label") ?? "rule", MaxLabelLength),
            DecodeTrigger(RequiredObject(obj["when"], "rule.when")),
            actions,
            task,
            obj["then"] is JsonObject thenObj ? DecodeTransition(thenObj) : null,
            obj["onFailure"] is JsonObject failObj ? DecodeTransition(failObj) : null,
            handoff
        );
    }

    /// <summary>
    /// A value of 0 is left out because DecodeTrigger defaults to 0. "and" holds the second
    /// condition as a nested trigger object.
    /// </summary>
    private static JsonObject EncodeTrigger(ProgramTrigger trigger) {
        JsonObject obj = new() { ["kind"] = TriggerKindName(trigger.Kind) };
        if (trigger.Value != 0) obj["value"] = trigger.Value;
        if (trigger.BodyId is not null) obj["bodyId"] = trigger.BodyId;
        if (trigger.Role is not null) obj["role"] = trigger.Role;
        if (trigger.And is not null) obj["and"] = EncodeTrigger(trigger.And);
        return obj;
    }

    private static ProgramTrigger DecodeTrigger(JsonObject obj) {
        TriggerKind kind = TriggerKindFromName(RequiredString(obj, "kind"));
        ProgramTrigger? second = null;
        // The nested trigger is decoded in full first, then rejected if it has its own "and", so
        // at most two conditions combine. {kind:A, and:{kind:B}} is accepted; {kind:A,
        // and:{kind:B, and:{kind:C}}} throws.
        if (obj["and"] is JsonObject secondObj) {
            second = DecodeTrigger(secondObj);
            if (second.And is not null) throw new ScriptMissionCodecException("trigger 'and' chains are limited to one condition");
        }
        // The value is clamped per kind rather than validated, so out-of-range trigger numbers
        // never throw.
        return new ProgramTrigger(
            kind,
            ClampTriggerValue(kind, OptionalDouble(obj, "value") ?? 0),
            OptionalString(obj, "bodyId"),
            OptionalString(obj, "role"),
            second
        );
    }

    /// <summary>
    /// A non-finite value becomes 0, and each kind then clamps to its own range. FuelFractionBelow
    /// 1.5 becomes 1 and PhaseElapsed -3 becomes 0. Every kind not listed, including AltitudeAbove
    /// and kinds such as Always that carry no number, falls to the ±1e12 default.
    /// </summary>
    private static double ClampTriggerValue(TriggerKind kind, double value) {
        if (!double.IsFinite(value)) return 0;
        return kind switch {
            TriggerKind.PhaseElapsed or TriggerKind.MissionElapsed => Math.Clamp(value, 0, MaxSeconds),
            TriggerKind.FuelFractionBelow => Math.Clamp(value, 0, 1),
            TriggerKind.VerticalSpeedAbove or TriggerKind.VerticalSpeedBelow => Math.Clamp(value, -MaxSpeed, MaxSpeed),
            TriggerKind.SpeedAbove or TriggerKind.SpeedBelow => Math.Clamp(value, 0, MaxSpeed),
            TriggerKind.DynamicPressureAbove or TriggerKind.DynamicPressureBelow => Math.Clamp(value, 0, MaxSeconds),
            _ => Math.Clamp(value, -MaxMetres, MaxMetres)
        };
    }

    /// <summary>
    /// A value of 0 is left out because DecodeAction defaults to 0. sasMode is written only for
    /// SetSasMode, the only kind that reads it back.
    /// </summary>
    private static JsonObject EncodeAction(ProgramAction action) {
        JsonObject obj = new() { ["kind"] = ActionKindName(action.Kind) };
        if (action.Value != 0) obj["value"] = action.Value;
        if (action.Role is not null) obj["role"] = action.Role;
        if (action.BodyId is not null) obj["bodyId"] = action.BodyId;
        if (action.Kind == ActionKind.SetSasMode) obj["sasMode"] = SasModeName(action.SasMode);
        return obj;
    }

    private static ProgramAction DecodeAction(JsonObject obj) {
        ActionKind kind = ActionKindFromName(RequiredString(obj, "kind"));
        double value = OptionalDouble(obj, "value") ?? 0;
        // A non-finite value is reset to 0 before clamping so it cannot reach Math.Clamp.
        if (!double.IsFinite(value)) value = 0;
        // For example, SetThrottle 1.7 becomes 1 and SetWarpIndex -9 becomes -4. The warp ceiling
        // comes from TimeWarp.DefaultLastLevelIndex, and every other kind uses ±1e12.
        value = kind switch {
            ActionKind.SetThrottle => Math.Clamp(value, 0, 1),
            ActionKind.SetWarpIndex => Math.Clamp(value, -4, TimeWarp.DefaultLastLevelIndex),
            _ => Math.Clamp(value, -MaxMetres, MaxMetres)
        };
        // sasMode is required only for SetSasMode. Every other kind gets Hold, whatever sasMode
        // key it carries.
        return new ProgramAction(kind, value, OptionalString(obj, "role"), OptionalString(obj, "bodyId"),
            kind == ActionKind.SetSasMode ? SasModeFromName(RequiredString(obj, "sasMode")) : SasHoldMode.Hold);
    }

    /// <summary>Encodes a recipe-neutral guidance runbook request. The state machine itself is runtime state and is not serialized.</summary>
    private static JsonObject EncodeTaskSpec(GuidanceTaskSpec spec) {
        // Fields are grouped by kind. circularize writes "at", executeBurn writes "burn" and a
        // non-zero deltaV, and ascentProfile and poweredLanding write their whole groups.
        // timeoutSeconds is always written, so a non-default timeout survives the round trip.
        JsonObject obj = new() { ["kind"] = TaskKindName(spec.Kind) };
        if (spec.TargetAltitudeM != 0) obj["targetAltitudeM"] = spec.TargetAltitudeM;
        if (spec.Kind == GuidanceTaskKind.Circularize) obj["at"] = spec.At == CircularizeAt.Periapsis ? "periapsis" : "apoapsis";
        if (spec.Kind == GuidanceTaskKind.ExecuteBurn) {
            obj["burn"] = BurnKindName(spec.Burn);
            if (spec.DeltaV != 0) obj["deltaV"] = spec.DeltaV;
        }
        if (spec.TargetBodyId is not null) obj["targetBodyId"] = spec.TargetBodyId;
        obj["timeoutSeconds"] = spec.TimeoutSeconds;
        if (spec.Kind == GuidanceTaskKind.AscentProfile) {
            // Enum ToString gives names such as "Clockwise". DecodeTaskSpec normalizes them, so
            // their casing is not part of the contract.
            obj["ascentDirection"] = spec.AscentDirection.ToString();
            obj["ascentStopAtApoapsis"] = spec.AscentStopAtApoapsis;
            obj["ascentAutoStage"] = spec.AscentAutoStage;
            obj["ascentTurnShape"] = spec.AscentTurnShape;
        }
        if (spec.Kind == GuidanceTaskKind.PoweredLanding) {
            obj["landingSite"] = spec.LandingSite.ToString();
            obj["landingBodyId"] = spec.LandingBodyId;
            obj["landingStructureId"] = spec.LandingStructureId;
            obj["landingAngleRadians"] = spec.LandingAngleRadians;
            obj["touchdownSpeedMps"] = spec.TouchdownSpeedMps;
            obj["landingAutoLegs"] = spec.LandingAutoLegs;
        }
        // voyageToCraft is written for any kind when it is true, but the voyage config is written
        // only for AutoVoyage.
        if (spec.VoyageToCraft) obj["voyageToCraft"] = true;
        if (spec.Kind == GuidanceTaskKind.AutoVoyage && spec.VoyageConfig is { } voyage) obj["voyage"] = EncodeTransferLandingGuidance(voyage);
        return obj;
    }

    /// <summary>
    /// Reads every field whatever the kind, using defaults for absent ones. An invalid landingSite
    /// or ascentDirection string therefore throws even on kinds that never use it.
    /// </summary>
    internal static GuidanceTaskSpec DecodeTaskSpec(JsonObject obj) {
        GuidanceTaskKind kind = TaskKindFromName(RequiredString(obj, "kind"));
        TransferLandingGuidanceConfig? voyageConfig = null;
        string? targetBodyId = OptionalString(obj, "targetBodyId");
        // AutoVoyage needs a non-blank targetBodyId unless voyageToCraft is true.
        if (kind == GuidanceTaskKind.AutoVoyage) {
            bool toCraft = OptionalBool(obj, "voyageToCraft") == true;
            if (!toCraft && string.IsNullOrWhiteSpace(targetBodyId)) throw new ScriptMissionCodecException("autoVoyage task requires targetBodyId");
            // The task-level targetBodyId is written into the caller's voyage object before
            // decoding, replacing any targetBodyId already there. When the task has none, null is
            // written, and the config falls back to its default target.
            if (obj["voyage"] is JsonObject voyage) { voyage["targetBodyId"] = targetBodyId; voyageConfig = DecodeTransferLandingGuidance(voyage); }
        }
        // Clamped fields: targetAltitudeM, deltaV and timeoutSeconds, so deltaV -5 becomes 0.
        // Validated fields: landingAngleRadians, touchdownSpeedMps and ascentTurnShape go through
        // ValidateDouble and throw when out of range, so touchdownSpeedMps 12 is rejected. The
        // landing-angle bounds span the whole double range, so only finiteness is checked.
        // landingAutoLegs and ascentAutoStage default to true.
        return new GuidanceTaskSpec {
            Kind = kind,
            TargetAltitudeM = Math.Clamp(OptionalDouble(obj, "targetAltitudeM") ?? 0, 0, 1e10),
            At = Normalize(OptionalString(obj, "at") ?? "apoapsis") == "periapsis" ? CircularizeAt.Periapsis : CircularizeAt.Apoapsis,
            Burn = BurnKindFromName(OptionalString(obj, "burn") ?? "raiseApoapsisTo"),
            DeltaV = Math.Clamp(OptionalDouble(obj, "deltaV") ?? 0, 0, MaxSpeed),
            TargetBodyId = targetBodyId,
            TimeoutSeconds = Math.Clamp(OptionalDouble(obj, "timeoutSeconds") ?? DefaultTimeoutSeconds(kind), 0, MaxSeconds),
            VoyageConfig = voyageConfig,
            VoyageToCraft = OptionalBool(obj, "voyageToCraft") == true,
            LandingSite = Normalize(OptionalString(obj, "landingSite") ?? "CurrentDescent") switch {
                "currentdescent" => LandingSiteKind.CurrentDescent,
                "surfaceangle" => LandingSiteKind.SurfaceAngle,
                "structure" => LandingSiteKind.Structure,
                _ => throw new ScriptMissionCodecException("invalid landing site kind")
            },
            LandingBodyId = OptionalString(obj, "landingBodyId"),
            LandingStructureId = OptionalString(obj, "landingStructureId"),
            LandingAngleRadians = ValidateDouble("landingAngleRadians", OptionalDouble(obj, "landingAngleRadians") ?? 0, double.MinValue, double.MaxValue),
            TouchdownSpeedMps = ValidateDouble("touchdownSpeedMps", OptionalDouble(obj, "touchdownSpeedMps") ?? 0, 0, 10),
            LandingAutoLegs = OptionalBool(obj, "landingAutoLegs") ?? true,
            AscentDirection = Normalize(OptionalString(obj, "ascentDirection") ?? "Clockwise") switch {
                "clockwise" => LaunchDirection.Clockwise,
                "counterclockwise" => LaunchDirection.Counterclockwise,
                _ => throw new ScriptMissionCodecException("invalid ascent direction")
            },
            AscentStopAtApoapsis = OptionalBool(obj, "ascentStopAtApoapsis") ?? false,
            AscentAutoStage = OptionalBool(obj, "ascentAutoStage") ?? true,
            AscentTurnShape = ValidateDouble("ascentTurnShape", OptionalDouble(obj, "ascentTurnShape") ?? 1, 0.1, 10)
        };
    }

    /// <summary>
    /// Takes the per-kind default from GuidanceTask, so decoded specs and runtime tasks share one
    /// timeout table.
    /// </summary>
    private static double DefaultTimeoutSeconds(GuidanceTaskKind kind) => GuidanceTask.DefaultTimeoutSeconds(kind);

    /// <summary>
    /// Any kind other than the four named ones is written as "stay". The phase index is written
    /// only for GotoPhase, and the message whenever it is non-null, although DecodeTransition uses
    /// it only for the two end kinds.
    /// </summary>
    private static JsonObject EncodeTransition(RuleTransition t) {
        JsonObject obj = new() { ["kind"] = t.Kind switch {
            TransitionKind.NextPhase => "nextPhase",
            TransitionKind.GotoPhase => "gotoPhase",
            TransitionKind.EndSuccess => "endSuccess",
            TransitionKind.EndFailure => "endFailure",
            _ => "stay"
        } };
        if (t.Kind == TransitionKind.GotoPhase) obj["phase"] = t.PhaseIndex;
        if (t.Message is not null) obj["message"] = t.Message;
        return obj;
    }

    /// <summary>
    /// The message is trimmed to 600 characters. For gotophase, a missing phase means 0 and a phase
    /// outside 0 to 11 throws. Because the kind is normalized, "GOTO_PHASE" and "gotoPhase" both
    /// match.
    /// </summary>
    private static RuleTransition DecodeTransition(JsonObject obj) {
        string? message = TrimmedOrNull(OptionalString(obj, "message"), MaxDescriptionLength);
        return Normalize(RequiredString(obj, "kind")) switch {
            "stay" => RuleTransition.Stay,
            "nextphase" => RuleTransition.Next,
            "gotophase" => RuleTransition.Goto(OptionalInt(obj, "phase", 0, 0, 11)),
            "endsuccess" => RuleTransition.Success(message),
            "endfailure" => RuleTransition.Failure(message),
            var other => throw new ScriptMissionCodecException($"unknown transition kind '{other}'")
        };
    }

    // The compatibility contract is deliberately explicit, rather than derived from enum definition order.
    private static string TriggerKindName(TriggerKind kind) { string value = kind.ToString(); return char.ToLowerInvariant(value[0]) + value[1..]; }

    /// <summary>
    /// Input passes through Normalize, so "phaseElapsed", "PhaseElapsed" and "phase_elapsed" all
    /// map to PhaseElapsed. Encoding uses ToString, so every TriggerKind that can be saved needs an
    /// entry here or its saved name throws on load.
    /// </summary>
    private static TriggerKind TriggerKindFromName(string name) => Normalize(name) switch {
        "always" => TriggerKind.Always,
        "phaseelapsed" => TriggerKind.PhaseElapsed,
        "missionelapsed" => TriggerKind.MissionElapsed,
        "altitudeabove" => TriggerKind.AltitudeAbove,
        "altitudebelow" => TriggerKind.AltitudeBelow,
        "verticalspeedabove" => TriggerKind.VerticalSpeedAbove,
        "verticalspeedbelow" => TriggerKind.VerticalSpeedBelow,
        "speedabove" => TriggerKind.SpeedAbove,
        "speedbelow" => TriggerKind.SpeedBelow,
        "apoapsisabove" => TriggerKind.ApoapsisAbove,
        "apoapsisbelow" => TriggerKind.ApoapsisBelow,
        "periapsisabove" => TriggerKind.PeriapsisAbove,
        "periapsisbelow" => TriggerKind.PeriapsisBelow,
        "fuelfractionbelow" => TriggerKind.FuelFractionBelow,
        "enginesflamedout" => TriggerKind.EnginesFlamedOut,
        "separatorfired" => TriggerKind.SeparatorFired,
        "inatmosphere" => TriggerKind.InAtmosphere,
        "notinatmosphere" => TriggerKind.NotInAtmosphere,
        "primarybodyis" => TriggerKind.PrimaryBodyIs,
        "landed" => TriggerKind.Landed,
        "splashed" => TriggerKind.Splashed,
        "dynamicpressureabove" => TriggerKind.DynamicPressureAbove,
        "dynamicpressurebelow" => TriggerKind.DynamicPressureBelow,
        var other => throw new ScriptMissionCodecException($"unknown trigger kind '{other}'")
    };

    /// <summary>
    /// Same lower-camel scheme as the trigger names: DeployParachutes is written as
    /// "deployParachutes".
    /// </summary>
    private static string ActionKindName(ActionKind kind) { string value = kind.ToString(); return char.ToLowerInvariant(value[0]) + value[1..]; }

    /// <summary>
    /// Also used by DecodeRunner for pending edges. A new ActionKind must be added here before
    /// missions or saves using it can be read back.
    /// </summary>
    private static ActionKind ActionKindFromName(string name) => Normalize(name) switch {
        "setthrottle" => ActionKind.SetThrottle,
        "engineon" => ActionKind.EngineOn,
        "engineoff" => ActionKind.EngineOff,
        "stagenext" => ActionKind.StageNext,
        "fireseparator" => ActionKind.FireSeparator,
        "deployparachutes" => ActionKind.DeployParachutes,
        "cutparachutes" => ActionKind.CutParachutes,
        "jettisonfairing" => ActionKind.JettisonFairing,
        "opencargobay" => ActionKind.OpenCargoBay,
        "closecargobay" => ActionKind.CloseCargoBay,
        "deploypart" => ActionKind.DeployPart,
        "retractpart" => ActionKind.RetractPart,
        "enableengine" => ActionKind.EnableEngine,
        "disableengine" => ActionKind.DisableEngine,
        "rcson" => ActionKind.RcsOn,
        "rcsoff" => ActionKind.RcsOff,
        "setsasmode" => ActionKind.SetSasMode,
        "sasoff" => ActionKind.SasOff,
        "setwarpindex" => ActionKind.SetWarpIndex,
        "setnavtarget" => ActionKind.SetNavTarget,
        var other => throw new ScriptMissionCodecException($"unknown action kind '{other}'")
    };

    /// <summary>
    /// For example, AutoVoyage is written as "autoVoyage".
    /// </summary>
    private static string TaskKindName(GuidanceTaskKind kind) { string value = kind.ToString(); return char.ToLowerInvariant(value[0]) + value[1..]; }

    /// <summary>
    /// Exactly five task names are accepted; anything else throws.
    /// </summary>
    private static GuidanceTaskKind TaskKindFromName(string name) => Normalize(name) switch {
        "circularize" => GuidanceTaskKind.Circularize,
        "executeburn" => GuidanceTaskKind.ExecuteBurn,
        "ascentprofile" => GuidanceTaskKind.AscentProfile,
        "poweredlanding" => GuidanceTaskKind.PoweredLanding,
        "autovoyage" => GuidanceTaskKind.AutoVoyage,
        var other => throw new ScriptMissionCodecException($"unknown task kind '{other}'")
    };

    /// <summary>
    /// For example, DeltaVPrograde is written as "deltaVPrograde", which normalizes to
    /// "deltavprograde" on decode.
    /// </summary>
    private static string BurnKindName(BurnKind kind) { string value = kind.ToString(); return char.ToLowerInvariant(value[0]) + value[1..]; }

    /// <summary>
    /// DecodeTaskSpec's default "raiseApoapsisTo" resolves here to RaiseApoapsisTo when no burn key
    /// is given.
    /// </summary>
    private static BurnKind BurnKindFromName(string name) => Normalize(name) switch {
        "raiseapoapsisto" => BurnKind.RaiseApoapsisTo,
        "raiseperiapsisto" => BurnKind.RaisePeriapsisTo,
        "deltavprograde" => BurnKind.DeltaVPrograde,
        "deltavretrograde" => BurnKind.DeltaVRetrograde,
        "deltavradialin" => BurnKind.DeltaVRadialIn,
        "deltavradialout" => BurnKind.DeltaVRadialOut,
        var other => throw new ScriptMissionCodecException($"unknown burn kind '{other}'")
    };

    /// <summary>
    /// For example, SailAccelerate is written as "sailAccelerate".
    /// </summary>
    private static string SasModeName(SasHoldMode mode) { string value = mode.ToString(); return char.ToLowerInvariant(value[0]) + value[1..]; }

    /// <summary>
    /// Required only when an action is SetSasMode, and called only in that case.
    /// </summary>
    private static SasHoldMode SasModeFromName(string name) => Normalize(name) switch {
        "hold" => SasHoldMode.Hold,
        "prograde" => SasHoldMode.Prograde,
        "retrograde" => SasHoldMode.Retrograde,
        "maneuver" => SasHoldMode.Maneuver,
        "radialin" => SasHoldMode.RadialIn,
        "radialout" => SasHoldMode.RadialOut,
        "target" => SasHoldMode.Target,
        "sailaccelerate" => SasHoldMode.SailAccelerate,
        "sailbrake" => SasHoldMode.SailBrake,
        var other => throw new ScriptMissionCodecException($"unknown SAS mode '{other}'")
    };

    // Explicit-property transfer/land guidance persistence. Defaults mirror TransferLandingGuidanceConfig.
    private static JsonObject EncodeTransferLandingGuidance(TransferLandingGuidanceConfig c) => new() {
        ["type"] = "transferLanding",
        ["targetBodyId"] = c.TargetBodyId,
        ["autoScaleForBodies"] = c.AutoScaleForBodies,
        ["atmosphereTopAltM"] = c.AtmosphereTopAltMetres,
        ["enableRcsAfterAscent"] = c.EnableRcsAfterAscent,
        ["parkingOrbit"] = new JsonObject { ["periapsisAltM"] = c.ParkingPeriapsisAltMetres, ["apoapsisAltM"] = c.ParkingApoapsisAltMetres },
        ["ascent"] = new JsonObject {
            ["cutoffMinAltitudeM"] = c.AscentCutoffMinAltitudeMetres,
            ["minThrottle"] = c.AscentMinThrottle,
            ["highAltitudePitchTargetDeg"] = c.AscentHighAltitudePitchTargetDeg,
            ["pitchProfile"] = EncodePitchProfile(c.AscentPitchProfile),
            ["dynamicPressureAccel"] = EncodeDynamicPressureRules(c.DynamicPressureAccelRules),
            ["altitudeAccel"] = EncodeAltitudeAccelRules(c.AscentAltitudeAccelRules),
            ["defaultTargetAccelMps2"] = c.AscentDefaultTargetAccelMps2
        },
        ["staging"] = new JsonObject { ["cooldownS"] = c.StageCooldownSeconds, ["dryThrottleThreshold"] = c.DryStageThrottleThreshold },
        ["coastToApoapsis"] = new JsonObject {
            ["warpMinAltitudeM"] = c.CoastWarpMinAltitudeMetres,
            ["warpWhenTimeToApoapsisMoreThanS"] = c.CoastWarpTimeToApoapsisSeconds,
            ["warpIndex"] = c.CoastWarpIndex,
            ["circularizeLeadTimeS"] = c.CircularizeLeadTimeSeconds
        },
        ["circularize"] = new JsonObject {
            ["burnWindowS"] = c.CircularizeBurnWindowSeconds,
            ["finePeriapsisMarginM"] = c.CircularizeFinePeriapsisMarginMetres,
            ["fineThrottle"] = c.CircularizeFineThrottle,
            ["fullThrottle"] = c.CircularizeFullThrottle
        },
        ["transfer"] = new JsonObject { ["waitWarp"] = EncodeWarpRules(c.TransferWaitWarpRules), ["attitudeMaxErrorRad"] = c.TransferBurnAttitudeMaxErrorRad },
        ["coastToTarget"] = new JsonObject { ["warp"] = EncodeWarpRules(c.CoastToTargetWarpRules) },
        ["capture"] = new JsonObject { ["apoapsisAltM"] = c.TargetCaptureApoapsisAltMetres, ["descentAltitudeM"] = c.TargetCaptureDescentAltitudeMetres, ["attitudeMaxErrorRad"] = c.CaptureAttitudeMaxErrorRad },
        ["descent"] = new JsonObject {
            ["attitudeMaxErrorRad"] = c.DescentAttitudeMaxErrorRad,
            ["speedSchedule"] = EncodeLandingSpeedRules(c.LandingSpeedRules),
            ["defaultMaxDownSpeedMps"] = c.LandingDefaultMaxDownSpeedMps,
            ["gravitySpeedFactor"] = c.LandingGravitySpeedFactor,
            ["lowAltitudeSpeed"] = EncodeLowAltitudeSpeedRules(c.LandingLowAltitudeSpeedRules),
            ["tauSchedule"] = EncodeLandingTauRules(c.LandingTauRules),
            ["defaultTauS"] = c.LandingDefaultTauSeconds,
            ["horizontalDampingMinTauS"] = c.LandingHorizontalDampingMinTauSeconds,
            ["minThrottle"] = c.LandingMinThrottle,
            ["completeAltitudeM"] = c.LandingCompleteAltitudeMetres,
            ["completeSpeedMps"] = c.LandingCompleteSpeedMps
        }
    };

    /// <summary>
    /// Starts from a default config. Each section object is optional, and missing sections or keys
    /// keep the default value, while present values outside their range throw. A missing staging
    /// section keeps the default cooldown; cooldownS 4000 throws because the limit is 3600. The
    /// "type" key written by the encoder is not read.
    /// </summary>
    private static TransferLandingGuidanceConfig DecodeTransferLandingGuidance(JsonObject obj) {
        TransferLandingGuidanceConfig defaults = new();
        // OptionalObject throws if a section is present but not an object. Null sections flow into
        // the ranged helpers, which then return the defaults.
        JsonObject? parking = OptionalObject(obj, "parkingOrbit");
        JsonObject? asc = OptionalObject(obj, "ascent");
        JsonObject? stg = OptionalObject(obj, "staging");
        JsonObject? cta = OptionalObject(obj, "coastToApoapsis");
        JsonObject? circ = OptionalObject(obj, "circularize");
        JsonObject? xfer = OptionalObject(obj, "transfer");
        JsonObject? ctt = OptionalObject(obj, "coastToTarget");
        JsonObject? cap = OptionalObject(obj, "capture");
        JsonObject? desc = OptionalObject(obj, "descent");
        // Without an explicit autoScaleForBodies, auto-scaling is on only when no tuning section
        // or atmosphereTopAltM is present. {"ascent":{}} alone turns it off.
        bool autoScale = OptionalBool(obj, "autoScaleForBodies") ?? !HasExplicitTransferLandingTuning(obj);
        // Each schedule array is decoded by its own helper. An absent array yields a new list of
        // the default entries, and a present one replaces them entirely. warpIndex must lie within
        // 0 to 14.
        return new TransferLandingGuidanceConfig {
            TargetBodyId = OptionalString(obj, "targetBodyId") ?? defaults.TargetBodyId,
            AutoScaleForBodies = autoScale,
            AtmosphereTopAltMetres = OptionalDouble(obj, "atmosphereTopAltM", defaults.AtmosphereTopAltMetres, 0, 1e7),
            EnableRcsAfterAscent = OptionalBool(obj, "enableRcsAfterAscent") ?? defaults.EnableRcsAfterAscent,
            ParkingPeriapsisAltMetres = OptionalDouble(parking, "periapsisAltM", defaults.ParkingPeriapsisAltMetres, 0, MaxSeconds),
            ParkingApoapsisAltMetres = OptionalDouble(parking, "apoapsisAltM", defaults.ParkingApoapsisAltMetres, 0, MaxSeconds),
            AscentCutoffMinAltitudeMetres = OptionalDouble(asc, "cutoffMinAltitudeM", defaults.AscentCutoffMinAltitudeMetres, 0, MaxSeconds),
            AscentMinThrottle = OptionalDouble(asc, "minThrottle", defaults.AscentMinThrottle, 0, 1),
            AscentHighAltitudePitchTargetDeg = OptionalDouble(asc, "highAltitudePitchTargetDeg", defaults.AscentHighAltitudePitchTargetDeg, -180, 180),
            AscentPitchProfile = DecodePitchProfile(OptionalArray(asc, "pitchProfile"), defaults.AscentPitchProfile),
            DynamicPressureAccelRules = DecodeDynamicPressureRules(OptionalArray(asc, "dynamicPressureAccel"), defaults.DynamicPressureAccelRules),
            AscentAltitudeAccelRules = DecodeAltitudeAccelRules(OptionalArray(asc, "altitudeAccel"), defaults.AscentAltitudeAccelRules),
            AscentDefaultTargetAccelMps2 = OptionalDouble(asc, "defaultTargetAccelMps2", defaults.AscentDefaultTargetAccelMps2, 0, 500),
            StageCooldownSeconds = OptionalDouble(stg, "cooldownS", defaults.StageCooldownSeconds, 0, 3600),
            DryStageThrottleThreshold = OptionalDouble(stg, "dryThrottleThreshold", defaults.DryStageThrottleThreshold, 0, 1),
            CoastWarpMinAltitudeMetres = OptionalDouble(cta, "warpMinAltitudeM", defaults.CoastWarpMinAltitudeMetres, 0, MaxSeconds),
            CoastWarpTimeToApoapsisSeconds = OptionalDouble(cta, "warpWhenTimeToApoapsisMoreThanS", defaults.CoastWarpTimeToApoapsisSeconds, 0, 1e7),
            CoastWarpIndex = OptionalInt(cta, "warpIndex", defaults.CoastWarpIndex, 0, 14),
            CircularizeLeadTimeSeconds = OptionalDouble(cta, "circularizeLeadTimeS", defaults.CircularizeLeadTimeSeconds, 0, 3600),
            CircularizeBurnWindowSeconds = OptionalDouble(circ, "burnWindowS", defaults.CircularizeBurnWindowSeconds, 0, 3600),
            CircularizeFinePeriapsisMarginMetres = OptionalDouble(circ, "finePeriapsisMarginM", defaults.CircularizeFinePeriapsisMarginMetres, 0, 1e8),
            CircularizeFineThrottle = OptionalDouble(circ, "fineThrottle", defaults.CircularizeFineThrottle, 0, 1),
            CircularizeFullThrottle = OptionalDouble(circ, "fullThrottle", defaults.CircularizeFullThrottle, 0, 1),
            TransferWaitWarpRules = DecodeWarpRules(OptionalArray(xfer, "waitWarp"), defaults.TransferWaitWarpRules, "transfer.waitWarp"),
            TransferBurnAttitudeMaxErrorRad = OptionalDouble(xfer, "attitudeMaxErrorRad", defaults.TransferBurnAttitudeMaxErrorRad, 0, Math.PI),
            CoastToTargetWarpRules = DecodeWarpRules(OptionalArray(ctt, "warp"), defaults.CoastToTargetWarpRules, "coastToTarget.warp"),
            TargetCaptureApoapsisAltMetres = OptionalDouble(cap, "apoapsisAltM", defaults.TargetCaptureApoapsisAltMetres, 0, MaxSeconds),
            TargetCaptureDescentAltitudeMetres = OptionalDouble(cap, "descentAltitudeM", defaults.TargetCaptureDescentAltitudeMetres, 0, MaxSeconds),
            CaptureAttitudeMaxErrorRad = OptionalDouble(cap, "attitudeMaxErrorRad", defaults.CaptureAttitudeMaxErrorRad, 0, Math.PI),
            DescentAttitudeMaxErrorRad = OptionalDouble(desc, "attitudeMaxErrorRad", defaults.DescentAttitudeMaxErrorRad, 0, Math.PI),
            LandingSpeedRules = DecodeLandingSpeedRules(OptionalArray(desc, "speedSchedule"), defaults.LandingSpeedRules),
            LandingDefaultMaxDownSpeedMps = OptionalDouble(desc, "defaultMaxDownSpeedMps", defaults.LandingDefaultMaxDownSpeedMps, 0, 10000),
            LandingGravitySpeedFactor = OptionalDouble(desc, "gravitySpeedFactor", defaults.LandingGravitySpeedFactor, 0, 10),
            LandingLowAltitudeSpeedRules = DecodeLowAltitudeSpeedRules(OptionalArray(desc, "lowAltitudeSpeed"), defaults.LandingLowAltitudeSpeedRules),
            LandingTauRules = DecodeLandingTauRules(OptionalArray(desc, "tauSchedule"), defaults.LandingTauRules),
            LandingDefaultTauSeconds = OptionalDouble(desc, "defaultTauS", defaults.LandingDefaultTauSeconds, 0.1, 3600),
            LandingHorizontalDampingMinTauSeconds = OptionalDouble(desc, "horizontalDampingMinTauS", defaults.LandingHorizontalDampingMinTauSeconds, 0.1, 3600),
            LandingMinThrottle = OptionalDouble(desc, "minThrottle", defaults.LandingMinThrottle, 0, 1),
            LandingCompleteAltitudeMetres = OptionalDouble(desc, "completeAltitudeM", defaults.LandingCompleteAltitudeMetres, 0, 100),
            LandingCompleteSpeedMps = OptionalDouble(desc, "completeSpeedMps", defaults.LandingCompleteSpeedMps, 0, 100)
        };
    }

    /// <summary>
    /// Key presence alone counts, so an empty object or a JSON null under any of these keys still
    /// marks the config as explicitly tuned.
    /// </summary>
    private static bool HasExplicitTransferLandingTuning(JsonObject obj)
        => obj.ContainsKey("atmosphereTopAltM") || obj.ContainsKey("parkingOrbit") || obj.ContainsKey("ascent")
           || obj.ContainsKey("staging") || obj.ContainsKey("coastToApoapsis") || obj.ContainsKey("circularize")
           || obj.ContainsKey("transfer") || obj.ContainsKey("coastToTarget") || obj.ContainsKey("capture") || obj.ContainsKey("descent");

    /// <summary>
    /// Points are written in list order. DecodePitchProfile requires non-decreasing altitudes, so
    /// the in-memory profile must already be sorted to round-trip.
    /// </summary>
    private static JsonArray EncodePitchProfile(IEnumerable<PitchPoint> profile) {
        JsonArray arr = new();
        foreach (var p in profile) AotJson.Add(arr, new JsonObject { ["altitudeM"] = p.AltitudeMetres, ["pitchDeg"] = p.PitchDeg });
        return arr;
    }

    /// <summary>
    /// Each rule is written as a two-field object in list order. DecodeDynamicPressureRules reads
    /// both fields back as required numbers.
    /// </summary>
    private static JsonArray EncodeDynamicPressureRules(IEnumerable<DynamicPressureAccelRule> rules) {
        JsonArray arr = new();
        foreach (var d in rules) AotJson.Add(arr, new JsonObject { ["abovePa"] = d.AbovePa, ["targetAccelMps2"] = d.TargetAccelMps2 });
        return arr;
    }

    /// <summary>
    /// Keys mirror DecodeAltitudeAccelRules: belowAltitudeM and targetAccelMps2.
    /// </summary>
    private static JsonArray EncodeAltitudeAccelRules(IEnumerable<AltitudeAccelRule> rules) {
        JsonArray arr = new();
        foreach (var d in rules) AotJson.Add(arr, new JsonObject { ["belowAltitudeM"] = d.BelowAltitudeMetres, ["targetAccelMps2"] = d.TargetAccelMps2 });
        return arr;
    }

    /// <summary>
    /// Shared by the transfer-wait and coast-to-target schedules. DecodeWarpRules reads moreThanS
    /// as a number and warpIndex as an int.
    /// </summary>
    private static JsonArray EncodeWarpRules(IEnumerable<WarpRule> rules) {
        JsonArray arr = new();
        foreach (var r in rules) AotJson.Add(arr, new JsonObject { ["moreThanS"] = r.MoreThanSeconds, ["warpIndex"] = r.WarpIndex });
        return arr;
    }

    /// <summary>
    /// Keys mirror DecodeLandingSpeedRules: aboveAltitudeM and maxDownSpeedMps.
    /// </summary>
    private static JsonArray EncodeLandingSpeedRules(IEnumerable<LandingSpeedRule> rules) {
        JsonArray arr = new();
        foreach (var r in rules) AotJson.Add(arr, new JsonObject { ["aboveAltitudeM"] = r.AboveAltitudeMetres, ["maxDownSpeedMps"] = r.MaxDownSpeedMps });
        return arr;
    }

    /// <summary>
    /// Keys mirror DecodeLowAltitudeSpeedRules: belowAltitudeM and targetDownSpeedMps.
    /// </summary>
    private static JsonArray EncodeLowAltitudeSpeedRules(IEnumerable<LowAltitudeSpeedRule> rules) {
        JsonArray arr = new();
        foreach (var r in rules) AotJson.Add(arr, new JsonObject { ["belowAltitudeM"] = r.BelowAltitudeMetres, ["targetDownSpeedMps"] = r.TargetDownSpeedMps });
        return arr;
    }

    /// <summary>
    /// Keys mirror DecodeLandingTauRules: aboveAltitudeM and tauS.
    /// </summary>
    private static JsonArray EncodeLandingTauRules(IEnumerable<LandingTauRule> rules) {
        JsonArray arr = new();
        foreach (var r in rules) AotJson.Add(arr, new JsonObject { ["aboveAltitudeM"] = r.AboveAltitudeMetres, ["tauS"] = r.TauSeconds });
        return arr;
    }

    /// <summary>
    /// Needs at least one point and at most 32. Altitudes must not decrease: 0, 10000, 10000 is
    /// accepted, while 0, 5000, 3000 throws at the third point.
    /// </summary>
    private static List<PitchPoint> DecodePitchProfile(JsonArray? arr, IReadOnlyList<PitchPoint> fallback) {
        if (arr is null) return new List<PitchPoint>(fallback);
        EnsureArrayCount(arr, "ascent.pitchProfile", 1);
        List<PitchPoint> list = new(arr.Count);
        // Starting at negative infinity lets the first point pass the ordering check whatever its
        // altitude.
        double previousAlt = double.NegativeInfinity;
        for (int i = 0; i < arr.Count; i++) {
            JsonObject o = RequiredObject(arr[i], $"ascent.pitchProfile[{i}]");
            double alt = RequiredDouble(o, "altitudeM", 0, MaxSeconds);
            if (alt < previousAlt) throw new ScriptMissionCodecException("ascent.pitchProfile altitudes must be sorted");
            previousAlt = alt;
            list.Add(new PitchPoint(alt, RequiredDouble(o, "pitchDeg", -180, 180)));
        }
        return list;
    }

    /// <summary>
    /// Unlike the pitch profile, an empty array is allowed here, and no ordering is checked.
    /// </summary>
    private static List<DynamicPressureAccelRule> DecodeDynamicPressureRules(JsonArray? arr, IReadOnlyList<DynamicPressureAccelRule> fallback) {
        if (arr is null) return new List<DynamicPressureAccelRule>(fallback);
        EnsureArrayCount(arr, "ascent.dynamicPressureAccel", 0);
        List<DynamicPressureAccelRule> list = new(arr.Count);
        for (int i = 0; i < arr.Count; i++) {
            JsonObject o = RequiredObject(arr[i], $"ascent.dynamicPressureAccel[{i}]");
            list.Add(new DynamicPressureAccelRule(RequiredDouble(o, "abovePa", 0, 1e7), RequiredDouble(o, "targetAccelMps2", 0, 500)));
        }
        return list;
    }

    /// <summary>
    /// An empty array is allowed; each entry needs belowAltitudeM and an acceleration of 0 to 500.
    /// </summary>
    private static List<AltitudeAccelRule> DecodeAltitudeAccelRules(JsonArray? arr, IReadOnlyList<AltitudeAccelRule> fallback) {
        if (arr is null) return new List<AltitudeAccelRule>(fallback);
        EnsureArrayCount(arr, "ascent.altitudeAccel", 0);
        List<AltitudeAccelRule> list = new(arr.Count);
        for (int i = 0; i < arr.Count; i++) {
            JsonObject o = RequiredObject(arr[i], $"ascent.altitudeAccel[{i}]");
            list.Add(new AltitudeAccelRule(RequiredDouble(o, "belowAltitudeM", 0, MaxSeconds), RequiredDouble(o, "targetAccelMps2", 0, 500)));
        }
        return list;
    }

    /// <summary>
    /// The path parameter is the error-message prefix, because one decoder serves two arrays. Each
    /// entry needs a number moreThanS and an int warpIndex from 0 to 14.
    /// </summary>
    private static List<WarpRule> DecodeWarpRules(JsonArray? arr, IReadOnlyList<WarpRule> fallback, string path) {
        if (arr is null) return new List<WarpRule>(fallback);
        EnsureArrayCount(arr, path, 0);
        List<WarpRule> list = new(arr.Count);
        for (int i = 0; i < arr.Count; i++) {
            JsonObject o = RequiredObject(arr[i], $"{path}[{i}]");
            list.Add(new WarpRule(RequiredDouble(o, "moreThanS", 0, MaxSeconds), RequiredInt(o, "warpIndex", 0, 14)));
        }
        return list;
    }

    /// <summary>
    /// An empty array is allowed; each maximum down speed must lie within 0 to 10000.
    /// </summary>
    private static List<LandingSpeedRule> DecodeLandingSpeedRules(JsonArray? arr, IReadOnlyList<LandingSpeedRule> fallback) {
        if (arr is null) return new List<LandingSpeedRule>(fallback);
        EnsureArrayCount(arr, "descent.speedSchedule", 0);
        List<LandingSpeedRule> list = new(arr.Count);
        for (int i = 0; i < arr.Count; i++) {
            JsonObject o = RequiredObject(arr[i], $"descent.speedSchedule[{i}]");
            list.Add(new LandingSpeedRule(RequiredDouble(o, "aboveAltitudeM", 0, MaxSeconds), RequiredDouble(o, "maxDownSpeedMps", 0, 10000)));
        }
        return list;
    }

    /// <summary>
    /// An empty array is allowed; each target down speed must lie within 0 to 10000.
    /// </summary>
    private static List<LowAltitudeSpeedRule> DecodeLowAltitudeSpeedRules(JsonArray? arr, IReadOnlyList<LowAltitudeSpeedRule> fallback) {
        if (arr is null) return new List<LowAltitudeSpeedRule>(fallback);
        EnsureArrayCount(arr, "descent.lowAltitudeSpeed", 0);
        List<LowAltitudeSpeedRule> list = new(arr.Count);
        for (int i = 0; i < arr.Count; i++) {
            JsonObject o = RequiredObject(arr[i], $"descent.lowAltitudeSpeed[{i}]");
            list.Add(new LowAltitudeSpeedRule(RequiredDouble(o, "belowAltitudeM", 0, MaxSeconds), RequiredDouble(o, "targetDownSpeedMps", 0, 10000)));
        }
        return list;
    }

    /// <summary>
    /// An empty array is allowed; each tau must lie within 0.1 to 3600 seconds, the same range as
    /// defaultTauS.
    /// </summary>
    private static List<LandingTauRule> DecodeLandingTauRules(JsonArray? arr, IReadOnlyList<LandingTauRule> fallback) {
        if (arr is null) return new List<LandingTauRule>(fallback);
        EnsureArrayCount(arr, "descent.tauSchedule", 0);
        List<LandingTauRule> list = new(arr.Count);
        for (int i = 0; i < arr.Count; i++) {
            JsonObject o = RequiredObject(arr[i], $"descent.tauSchedule[{i}]");
            list.Add(new LandingTauRule(RequiredDouble(o, "aboveAltitudeM", 0, MaxSeconds), RequiredDouble(o, "tauS", 0.1, 3600)));
        }
        return list;
    }

    /// <summary>
    /// OptionalString maps blank strings to null, so a whitespace-only required string is reported
    /// as missing.
    /// </summary>
    private static string RequiredString(JsonObject obj, string key)
        => OptionalString(obj, key) ?? throw new ScriptMissionCodecException($"missing required string '{key}'");

    /// <summary>
    /// A missing key or a JSON null gives null, and a non-string throws. Surrounding whitespace is
    /// removed: "  ab " becomes "ab", and "   " becomes null.
    /// </summary>
    private static string? OptionalString(JsonObject obj, string key) {
        JsonNode? node = obj[key];
        if (node is null) return null;
        if (node.GetValueKind() != JsonValueKind.String) throw new ScriptMissionCodecException($"'{key}' must be a string");
        string trimmed = node.GetValue<string>().Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// A missing key or a JSON null gives null; an array or scalar throws.
    /// </summary>
    private static JsonObject? OptionalObject(JsonObject obj, string key) {
        JsonNode? node = obj[key];
        if (node is null) return null;
        if (node is JsonObject result) return result;
        throw new ScriptMissionCodecException($"'{key}' must be an object");
    }

    /// <summary>
    /// Accepts a null parent so optional sections such as ascent or descent can be passed straight
    /// through when they are absent.
    /// </summary>
    private static JsonArray? OptionalArray(JsonObject? obj, string key) {
        if (obj is null) return null;
        JsonNode? node = obj[key];
        if (node is null) return null;
        if (node is JsonArray result) return result;
        throw new ScriptMissionCodecException($"'{key}' must be an array");
    }

    /// <summary>
    /// Null, a missing node, an array or a scalar all fail, and the given path is included in the
    /// error message.
    /// </summary>
    private static JsonObject RequiredObject(JsonNode? node, string path)
        => node as JsonObject ?? throw new ScriptMissionCodecException($"{path} must be an object");

    /// <summary>
    /// Rejects arrays longer than the given maximum; the caller chooses the limit.
    /// </summary>
    private static void EnsureMaxCount(JsonArray arr, int max, string path) {
        if (arr.Count > max) throw new ScriptMissionCodecException($"{path} allows at most {max} entries");
    }

    /// <summary>
    /// The minimum varies by caller, while the maximum is always MaxGuidanceRuleCount (32).
    /// </summary>
    private static void EnsureArrayCount(JsonArray arr, string path, int min) {
        if (arr.Count < min) throw new ScriptMissionCodecException($"{path} must have at least {min} entries");
        if (arr.Count > MaxGuidanceRuleCount) throw new ScriptMissionCodecException($"{path} has too many entries");
    }

    /// <summary>
    /// The value kind is checked first. Any failure of the int conversion, such as for a fractional
    /// number, is reported with the same "must be an int" message.
    /// </summary>
    private static int? OptionalInt(JsonObject obj, string key) {
        JsonNode? node = obj[key];
        if (node is null) return null;
        if (node.GetValueKind() != JsonValueKind.Number) throw new ScriptMissionCodecException($"'{key}' must be an int");
        try { return node.GetValue<int>(); } catch { throw new ScriptMissionCodecException($"'{key}' must be an int"); }
    }

    /// <summary>
    /// A null parent or a missing key returns the fallback. A present value outside min to max
    /// throws rather than being clamped.
    /// </summary>
    private static int OptionalInt(JsonObject? obj, string key, int fallback, int min, int max) {
        if (obj is null) return fallback;
        int? v = OptionalInt(obj, key);
        if (v is null) return fallback;
        if (v < min || v > max) throw new ScriptMissionCodecException($"'{key}' must be between {min} and {max}");
        return v.Value;
    }

    /// <summary>
    /// The bounds are inclusive; a missing key throws instead of falling back.
    /// </summary>
    private static int RequiredInt(JsonObject obj, string key, int min, int max) {
        int? v = OptionalInt(obj, key);
        if (v is null) throw new ScriptMissionCodecException($"missing required int '{key}'");
        int n = v.Value;
        if (n < min || n > max) throw new ScriptMissionCodecException($"'{key}' must be between {min} and {max}");
        return n;
    }

    /// <summary>
    /// A missing key or a JSON null gives null. A non-number and any conversion failure both throw
    /// the codec exception.
    /// </summary>
    private static double? OptionalDouble(JsonObject obj, string key) {
        JsonNode? node = obj[key];
        if (node is null) return null;
        if (node.GetValueKind() != JsonValueKind.Number) throw new ScriptMissionCodecException($"'{key}' must be a number");
        try { return node.GetValue<double>(); } catch { throw new ScriptMissionCodecException($"'{key}' must be a number"); }
    }

    /// <summary>
    /// A null parent or a missing key returns the fallback without validating it. Only a value
    /// actually present is range-checked.
    /// </summary>
    private static double OptionalDouble(JsonObject? obj, string key, double fallback, double min, double max) {
        if (obj is null) return fallback;
        double? v = OptionalDouble(obj, key);
        return v is null ? fallback : ValidateDouble(key, v.Value, min, max);
    }

    /// <summary>
    /// Like the ranged OptionalDouble, but an absent key throws instead of falling back.
    /// </summary>
    private static double RequiredDouble(JsonObject obj, string key, double min, double max) {
        double? v = OptionalDouble(obj, key);
        if (v is null) throw new ScriptMissionCodecException($"missing required number '{key}'");
        return ValidateDouble(key, v.Value, min, max);
    }

    /// <summary>
    /// Bounds are inclusive and non-finite values are rejected. With 0.1 to 10, both 0.1 and 10
    /// pass, while 0.05 throws.
    /// </summary>
    private static double ValidateDouble(string key, double value, double min, double max) {
        if (!double.IsFinite(value) || value < min || value > max) throw new ScriptMissionCodecException($"'{key}' must be between {min} and {max}");
        return value;
    }

    /// <summary>
    /// Only the JSON literals true and false are accepted; the string "true" or the number 1
    /// throws.
    /// </summary>
    private static bool? OptionalBool(JsonObject obj, string key) {
        JsonNode? node = obj[key];
        if (node is null) return null;
        if (node.GetValueKind() is not JsonValueKind.True and not JsonValueKind.False)
            throw new ScriptMissionCodecException($"'{key}' must be a bool");
        return node.GetValue<bool>();
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with the invariant culture: "Gravity-Turn 2"
    /// becomes "gravityturn2". A name made only of punctuation becomes empty and matches no lookup
    /// table entry.
    /// </summary>
    private static string Normalize(string value) {
        List<char> chars = new(value.Length);
        foreach (char ch in value) if (char.IsLetterOrDigit(ch)) chars.Add(char.ToLowerInvariant(ch));
        return new string(chars.ToArray());
    }
}
