/*
 * Converts a visual flight-program runner, meaning its program plus its execution state, to and
 * from JSON objects that vessel persistence embeds. EncodeRunner writes the program and state
 * together and DecodeRunner reads both back. EncodeRunnerState writes only the state, and
 * DecodeRunnerState pairs it with a program the caller supplies. Decoding checks the runtime kind
 * and schema version first, then reads every field through small typed readers that enforce size
 * caps, finiteness and enum names, and it branches on the version for fields that later schemas
 * added. Malformed input surfaces as FlightProgramRuntimeCodecException, and argument,
 * invalid-operation, format and overflow exceptions raised during decoding are wrapped into it.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Orbit;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

// AOT-native encoder for the visual-program runtime that vessel persistence embeds.
public static class FlightProgramRuntimeCodec
{
    /// <summary>
    /// Every encode stamps this version, and decode accepts versions from
    /// OldestSupportedSchemaVersion up to this value inclusive.
    /// </summary>
    public const int CurrentSchemaVersion = 13;
    private const int OldestSupportedSchemaVersion = 4;
    /// <summary>
    /// Below this version an empty button text is read back as null; from this version on it stays
    /// an empty string.
    /// </summary>
    private const int BlankButtonTextSchemaVersion = 6;
    /// <summary>
    /// Value of the runtimeKind key that IsFlightProgram and both decode methods require.
    /// </summary>
    public const string RuntimeKind = "flightProgram";

    /// <summary>
    /// Snapshots the runner once through ExportState and embeds the encoded program beside the
    /// state, so DecodeRunner can rebuild the runner without outside input.
    /// </summary>
    public static JsonObject EncodeRunner(FlightProgramRunner runner)
    {
        var state = runner.ExportState();
        return new JsonObject
        {
            ["runtimeKind"] = RuntimeKind,
            ["runtimeSchemaVersion"] = CurrentSchemaVersion,
            ["program"] = FlightProgramCodec.EncodeNode(runner.Program),
            ["state"] = EncodeState(state)
        };
    }

    /// <summary>
    /// Writes the state without the program; the result can only be restored through
    /// DecodeRunnerState with a program supplied by the caller.
    /// </summary>
    public static JsonObject EncodeRunnerState(FlightProgramRunner runner) => new()
    {
        ["runtimeKind"] = RuntimeKind,
        ["runtimeSchemaVersion"] = CurrentSchemaVersion,
        ["state"] = EncodeState(runner.ExportState())
    };

    /// <summary>
    /// A missing runtimeKind key gives false, because the null-conditional access compares null
    /// with RuntimeKind.
    /// </summary>
    public static bool IsFlightProgram(JsonObject node) =>
        node["runtimeKind"]?.GetValue<string>() == RuntimeKind;

    public static FlightProgramRunner DecodeRunner(JsonObject root)
    {
        // Checks run in a fixed order: kind first, then schema version, then the program and
        // state, which are decoded left to right as Restore's arguments.
        try
        {
            if (!IsFlightProgram(root)) throw Error("not a visual flight program");
            var version = SchemaVersion(root);
            return FlightProgramRunner.Restore(
                FlightProgramCodec.DecodeNode(Object(root, "program")),
                DecodeState(Object(root, "state"), version));
        }
        catch (FlightProgramRuntimeCodecException) { throw; }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            // Keeps the original message and attaches the original exception as the inner
            // exception.
            throw Error(exception.Message, exception);
        }
    }

    /// <summary>
    /// Restores state against the caller's program instead of one read from JSON; the same kind and
    /// version checks and the same exception wrapping apply as in DecodeRunner.
    /// </summary>
    public static FlightProgramRunner DecodeRunnerState(
        JsonObject root,
        FlightProgram program)
    {
        try
        {
            if (!IsFlightProgram(root)) throw Error("not a visual flight program");
            var version = SchemaVersion(root);
            return FlightProgramRunner.Restore(program, DecodeState(Object(root, "state"), version));
        }
        catch (FlightProgramRuntimeCodecException) { throw; }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            throw Error(exception.Message, exception);
        }
    }

    private static int SchemaVersion(JsonObject root)
    {
        // A missing or non-integer value fails here as "invalid runtimeSchemaVersion" before the
        // range check runs; for example 3 or 14 then fails as unsupported.
        var version = Integer(root, "runtimeSchemaVersion");
        if (version is < OldestSupportedSchemaVersion or > CurrentSchemaVersion)
            throw Error("unsupported visual-program runtime schema");
        return version;
    }

    private static JsonObject? EncodeFuelTransfer(FuelTransfer? transfer)
    {
        // A null transfer yields a JSON null, which DecodeFuelTransfer reads back as null.
        if (transfer == null) return null;
        var node = new JsonObject
        {
            ["vessel"] = transfer.VesselId,
            ["source"] = transfer.SourceTankInstanceId,
            ["destination"] = transfer.DestTankInstanceId,
            ["sourceParts"] = SortedIds(transfer.SourcePartIds),
            ["destinationParts"] = SortedIds(transfer.DestPartIds)
        };
        // Omitted for Fuel, the default; anything else makes it explicit.
        if (transfer.Kind != TransferResource.Fuel)
            node["resource"] = transfer.Kind.ToString();
        // The part lists are written in ordinal order, so the output does not depend on HashSet
        // enumeration order.
        return node;
    }

    /// <summary>
    /// Rebuilds a transfer and rejects inconsistent networks. Both tank ids are required, each part
    /// list must hold 1 to 65536 distinct non-blank ids of up to 256 characters, each tank must sit
    /// in its own list, and the two lists must not share a part.
    /// </summary>
    private static FuelTransfer? DecodeFuelTransfer(JsonNode? value)
    {
        if (value == null) return null;
        var node = value as JsonObject ?? throw Error("fuel transfer must be an object");
        var source = RequiredText(node, "source");
        var destination = RequiredText(node, "destination");
        // Local reader for one part list; it captures node so both lists are read with the same
        // rules.
        HashSet<string> Ids(string key)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in Array(node, key, 65536))
            {
                // A null array element is not a JsonValue, so it fails inside ValueText as
                // "invalid sourceParts" or "invalid destinationParts".
                var text = ValueText(id!, key, 256);
                // HashSet.Add returns false on a repeat, so ["p1","p1"] fails here instead of
                // being collapsed silently.
                if (string.IsNullOrWhiteSpace(text) || !set.Add(text))
                    throw Error("invalid transfer part");
            }
            if (set.Count == 0) throw Error("empty transfer network");
            return set;
        }
        var sourceParts = Ids("sourceParts");
        var destinationParts = Ids("destinationParts");
        // Example: source "t1" with sourceParts {t1,t2} and destinationParts {t2,t3} fails because
        // t2 is in both lists.
        if (!sourceParts.Contains(source) || !destinationParts.Contains(destination) || sourceParts.Overlaps(destinationParts))
            throw Error("invalid transfer networks");
        // An absent resource key means Fuel, matching the encoder, which omits the key for that
        // value.
        return new FuelTransfer
        {
            VesselId = RequiredText(node, "vessel"),
            Kind = node["resource"] == null
                ? TransferResource.Fuel
                : EnumValue<TransferResource>(node, "resource"),
            SourceTankInstanceId = source,
            DestTankInstanceId = destination,
            SourcePartIds = sourceParts,
            DestPartIds = destinationParts
        };
    }

    /// <summary>
    /// Blank or null ids are left out by Add, and the Lagrange point, when present, is nested under
    /// its own key.
    /// </summary>
    private static JsonObject EncodeTarget(FlightProgramTargetState target)
    {
        var node = new JsonObject();
        Add(node, "vesselId", target.VesselId);
        Add(node, "bodyId", target.BodyId);
        if (target.Point != null)
            node["lagrange"] = new JsonObject
            {
                ["primaryId"] = target.Point.PrimaryId,
                ["secondaryId"] = target.Point.SecondaryId,
                ["number"] = target.Point.Number
            };
        return node;
    }

    /// <summary>
    /// Rebuilds a background target. Vessel ids may be up to 256 characters and body ids up to 80.
    /// An object that names no target at all still decodes, with every field null.
    /// </summary>
    private static FlightProgramTargetState? DecodeTarget(JsonNode? value)
    {
        if (value == null) return null;
        var node = value as JsonObject ?? throw Error("background target must be an object");
        LagrangeTarget? point = null;
        if (node["lagrange"] != null)
        {
            var lagrange = Object(node, "lagrange");
            var number = Integer(lagrange, "number");
            // Only points 1 through 5 are accepted; 0 or 6 throws.
            if (number is < 1 or > 5) throw Error("invalid Lagrange point number");
            point = new LagrangeTarget(
                RequiredText(lagrange, "primaryId", 80),
                RequiredText(lagrange, "secondaryId", 80),
                number);
        }
        var target = new FlightProgramTargetState(Text(node, "vesselId", 256), Text(node, "bodyId", 80), point);
        // Counts the named targets; for example a vesselId plus a lagrange object sums to 2 and is
        // rejected.
        if ((target.VesselId is null ? 0 : 1) + (target.BodyId is null ? 0 : 1) + (point is null ? 0 : 1) > 1)
            throw Error("background target names more than one target");
        return target;
    }

    private static JsonObject EncodeState(FlightProgramRunnerState state)
    {
        // Non-finite mission start and wait times are written as JSON null, and decode turns null
        // back into NaN. A null PausedDuringLastInterval is written as the current Paused value,
        // and a null RepeatDepth as 0, so those nulls do not survive a round trip.
        var node = new JsonObject
        {
            ["missionStart"] = FiniteOrNull(state.MissionStartSimTime),
            ["variablesInitialized"] = state.VariablesInitialized,
            ["paused"] = state.Paused,
            ["pauseCutPending"] = state.PauseCutPending,
            ["pausedDuringLastInterval"] = state.PausedDuringLastInterval ?? state.Paused,
            ["takenOver"] = state.TakenOver,
            ["succeeded"] = state.Succeeded,
            ["failed"] = state.Failed,
            ["lastTick"] = state.LastTickSimTime,
            ["roundRobin"] = state.RoundRobinStart,
            ["runawayTicks"] = state.RunawayTicks,
            ["logVersion"] = state.LogVersion,
            ["pitchHoldEnabled"] = state.PitchHoldEnabled,
            ["pitchHoldFromPrograde"] = state.PitchHoldFromPrograde,
            ["pitchHoldRadians"] = state.PitchHoldRadians,
            ["fuelTransfer"] = EncodeFuelTransfer(state.FuelTransfer),
            ["lastGuidanceOutcome"] = state.LastGuidanceOutcome,
            ["eventGuidanceOutcomes"] = Integers(state.EventGuidanceOutcomes),
            ["heldAxes"] = Numbers(state.HeldAxes),
            ["buttonColors"] = ButtonColors(state.ButtonColors),
            ["buttonTexts"] = ButtonTexts(state.ButtonTexts),
            ["parameters"] = Numbers(state.Parameters),
            ["variables"] = Numbers(state.Variables),
            ["eventWasTrue"] = Booleans(state.EventWasTrue),
            ["eventLatched"] = Booleans(state.EventLatched),
            ["handoffRoles"] = Booleans(state.HandoffRoles)
        };
        // Displays are written only when at least one source exists; otherwise the key is absent
        // and DecodeDisplays leaves the state's display arrays as they are.
        if (state.DisplaySources.Length != 0) node["displays"] = EncodeDisplays(state);
        // Version 0 is omitted and restored as 0 when absent.
        if (state.DisplayVersion != 0) node["displayVersion"] = state.DisplayVersion;
        if (state.BackgroundTarget is { } backgroundTarget) node["backgroundTarget"] = EncodeTarget(backgroundTarget);
        Add(node, "vesselId", state.VesselId);
        // Written as exactly 16 lowercase hex digits, for example 255 becomes "00000000000000ff",
        // which fits the 16-character limit in RandomStateOf. Zero is omitted, and an absent key
        // restores as 0.
        if (state.RandomState != 0) node["randomState"] = state.RandomState.ToString("x16", CultureInfo.InvariantCulture);
        // Written only when set, so decode leaves the value unset when the key is missing.
        if (state.PlayerControlLocked is not null)
            node["playerControlLocked"] = state.PlayerControlLocked.Value;
        Add(node, "endMessage", state.EndMessage);
        
        // Add drops null and whitespace-only ids, which then decode back as null.
        Add(node, "lastBlockId", state.LastBlockId);
        Add(node, "lastExpressionId", state.LastExpressionId);
        Add(node, "previousBodyId", state.PreviousBodyId);
        // Fibers are written in list order, and decode appends them in the same order, so their
        // positions are preserved.
        var fibers = new JsonArray();
        for (var i = 0; i < state.Fibers.Count; i++)
        {
            var fiber = state.Fibers[i];
            var child = new JsonObject
            {
                ["active"] = fiber.Active,
                ["pc"] = fiber.ProgramCounter,
                ["waitUntil"] = FiniteOrNull(fiber.WaitUntil),
                ["repeatPc"] = Integers(fiber.RepeatProgramCounters),
                ["repeatRemaining"] = Integers(fiber.RepeatRemaining),
                ["repeatDepth"] = fiber.RepeatDepth ?? 0,
                ["callRepeatBases"] = Integers(fiber.CallRepeatBases),
                ["returnPc"] = Integers(fiber.ReturnProgramCounters),
                ["callArgumentBases"] = Integers(fiber.CallArgumentBases),
                ["callArguments"] = Numbers(fiber.CallArguments),
                ["callDepth"] = fiber.CallDepth,
                ["guidanceStartedAt"] = fiber.GuidanceStartedAt,
                ["lastGuidanceOutcome"] = fiber.LastGuidanceOutcome,
                ["messageData"] = fiber.MessageData
            };
            Add(child, "messageSender", fiber.MessageSenderVesselId);
            // Guidance state and guidance text state are written only alongside a guidance
            // definition.
            if (fiber.Guidance is not null)
            {
                child["guidance"] = FlightProgramCodec.EncodeGuidance(fiber.Guidance);
                var guidanceState = new JsonObject();
                foreach (var item in fiber.GuidanceState)
                    guidanceState[item.Key] = item.Value;
                child["guidanceState"] = guidanceState;
                var guidanceData = new JsonObject();
                foreach (var item in fiber.GuidanceTextState)
                    guidanceData[item.Key] = item.Value;
                child["guidanceTextState"] = guidanceData;
            }
            AotJson.Add(fibers, child);
        }
        node["fibers"] = fibers;
        // Pending messages keep their order; the sender id is written only when non-blank.
        var messages = new JsonArray();
        for (var i = 0; i < state.Messages.Count; i++)
        {
            var message = state.Messages[i];
            var child = new JsonObject
            {
                ["name"] = message.Name,
                ["data"] = message.Data
            };
            Add(child, "senderVesselId", message.SenderVesselId);
            AotJson.Add(messages, child);
        }
        node["messages"] = messages;
        // Count is written only above 1 and color only when not Default, and decode restores both
        // defaults when the keys are absent.
        var log = new JsonArray();
        for (var i = 0; i < state.Log.Count; i++)
        {
            var entry = state.Log[i];
            var child = new JsonObject
            {
                ["simTime"] = entry.SimTime,
                ["text"] = entry.Text
            };
            Add(child, "blockId", entry.BlockId);
            if (entry.Count > 1) child["count"] = entry.Count;
            if (entry.Color != ProgramColor.Default) child["color"] = entry.Color.ToString();
            AotJson.Add(log, child);
        }
        node["log"] = log;
        // Enum fields are written by name, and decode accepts only names that are defined members
        // of the enum.
        var actions = new JsonArray();
        for (var i = 0; i < state.PendingActions.Count; i++)
        {
            var action = state.PendingActions[i];
            var child = new JsonObject
            {
                ["kind"] = action.Kind.ToString(),
                ["value"] = action.Value,
                ["sasMode"] = action.SasMode.ToString(),
                ["instanceId"] = action.InstanceId
            };
            Add(child, "role", action.Role);
            Add(child, "bodyId", action.BodyId);
            AotJson.Add(actions, child);
        }
        node["pendingActions"] = actions;
        return node;
    }

    /// <summary>
    /// Reads the state and gates fields on the schema version. pauseCutPending, repeatDepth and
    /// callRepeatBases are read from v5 on, both lastGuidanceOutcome fields and
    /// eventGuidanceOutcomes from v9 on, and guidanceTextState from v10 on. Older saves get fixed
    /// defaults for these fields.
    /// </summary>
    private static FlightProgramRunnerState DecodeState(JsonObject node, int version)
    {
        var state = new FlightProgramRunnerState
        {
            VesselId = Text(node, "vesselId", 80),
            MissionStartSimTime = NullableNumber(node, "missionStart") ?? double.NaN,
            VariablesInitialized = Boolean(node, "variablesInitialized"),
            Paused = Boolean(node, "paused"),
            PauseCutPending = version >= 5 && Boolean(node, "pauseCutPending")
        };
        // An absent key stays null; the next encode then writes the current Paused value in its
        // place.
        state.PausedDuringLastInterval = node["pausedDuringLastInterval"] != null
            ? Boolean(node, "pausedDuringLastInterval")
            : null;
        state.TakenOver = Boolean(node, "takenOver");
        state.Succeeded = Boolean(node, "succeeded");
        state.Failed = Boolean(node, "failed");
        state.EndMessage = Text(node, "endMessage", 256);
        
        state.LastBlockId = Text(node, "lastBlockId", 80);
        state.LastExpressionId = Text(node, "lastExpressionId", 80);
        state.PreviousBodyId = Text(node, "previousBodyId", 80);
        state.LastTickSimTime = Number(node, "lastTick");
        state.RoundRobinStart = Integer(node, "roundRobin");
        state.RunawayTicks = Integer(node, "runawayTicks");
        state.LogVersion = Integer(node, "logVersion");
        state.PitchHoldEnabled = Boolean(node, "pitchHoldEnabled");
        // Absent means false, so saves without this key still decode.
        state.PitchHoldFromPrograde = node["pitchHoldFromPrograde"] != null && Boolean(node, "pitchHoldFromPrograde");
        state.PitchHoldRadians = Number(node, "pitchHoldRadians");
        state.FuelTransfer = DecodeFuelTransfer(node["fuelTransfer"]);
        // Missing before v9; a definite outcome at that moment is unknowable, so it
        // restores as undefined (-1) rather than guessing.
        state.LastGuidanceOutcome = version >= 9 ? Integer(node, "lastGuidanceOutcome") : -1;
        state.EventGuidanceOutcomes = version >= 9
            ? IntegerArray(node, "eventGuidanceOutcomes", 128)
            : [];
        // An absent heldAxes restores as empty; when present it may hold at most 5 finite numbers.
        state.HeldAxes = node["heldAxes"] == null ? [] : NumberArray(node, "heldAxes", 5);
        // Arrays that older saves simply omit restore as empty instead of failing,
        // the same compatibility treatment heldAxes gets above.
        state.ButtonColors = node["buttonColors"] == null ? [] : ButtonColorArray(node);
        state.ButtonTexts = node["buttonTexts"] == null ? [] : ButtonTextArray(node, version);
        state.RandomState = RandomStateOf(node);
        if (node["playerControlLocked"] != null)
            state.PlayerControlLocked = Boolean(node, "playerControlLocked");
        // These five arrays are required; a missing one throws "missing parameters", "missing
        // variables" and so on, and an oversized one throws "exceeds limit".
        state.Parameters = NumberArray(node, "parameters", 256);
        state.Variables = NumberArray(node, "variables", 256);
        state.EventWasTrue = BooleanArray(node, "eventWasTrue", 128);
        state.EventLatched = BooleanArray(node, "eventLatched", 128);
        state.HandoffRoles = BooleanArray(node, "handoffRoles", 256);
        // An absent display version restores as 0, the value the encoder omits.
        state.DisplayVersion = node["displayVersion"] == null ? 0 : Integer(node, "displayVersion");
        state.BackgroundTarget = DecodeTarget(node["backgroundTarget"]);
        DecodeDisplays(node, state);
        // A pre-v5 save predates the pause-cut flag; reconstruct it from the end state
        // so a mission already ending keeps ending.
        if (version < 5) state.PauseCutPending = state.Paused && !state.Succeeded && !state.Failed && !state.TakenOver;
        // At most 128 fibers are read; each one must be an object.
        var fibers = Array(node, "fibers", 128);
        for (var i = 0; i < fibers.Count; i++)
        {
            var child = fibers[i] as JsonObject ?? throw Error("fiber must be an object");
            var fiber = new FlightProgramFiberState
            {
                Active = Boolean(child, "active"),
                ProgramCounter = Integer(child, "pc"),
                WaitUntil = NullableNumber(child, "waitUntil") ?? double.NaN,
                RepeatProgramCounters = IntegerArray(child, "repeatPc", 512),
                RepeatRemaining = IntegerArray(child, "repeatRemaining", 512),
                RepeatDepth = version < 5 ? null : Integer(child, "repeatDepth"),
                CallRepeatBases = version >= 5 ? IntegerArray(child, "callRepeatBases", 8) : [],
                ReturnProgramCounters = IntegerArray(child, "returnPc", 8),
                CallArgumentBases = IntegerArray(child, "callArgumentBases", 8),
                CallArguments = NumberArray(child, "callArguments", 128),
                CallDepth = Integer(child, "callDepth"),
                GuidanceStartedAt = Number(child, "guidanceStartedAt"),
                LastGuidanceOutcome = version >= 9 ? Integer(child, "lastGuidanceOutcome") : -1,
                MessageData = Number(child, "messageData"),
                MessageSenderVesselId = Text(child, "messageSender", 256)
            };
            // A missing or non-object guidance value leaves the fiber without guidance rather than
            // failing.
            fiber.Guidance = child["guidance"] is JsonObject guidance
                ? FlightProgramCodec.DecodeGuidance(guidance)
                : null;
            // A non-object guidanceState is skipped; inside an object, each key must be an
            // identifier and each value a finite number.
            if (child["guidanceState"] is JsonObject guidanceState)
                foreach (var item in guidanceState)
                {
                    if (!FlightProgram.IsIdentifier(item.Key)) throw Error("invalid guidance state key");
                    if (item.Value is not JsonValue value || !value.TryGetValue<double>(out var number)
                        || !double.IsFinite(number)) throw Error("invalid guidance state");
                    fiber.GuidanceState[item.Key] = number;
                }
            // Guidance text state is read only from v10 saves on.
            if (version >= 10 && child["guidanceTextState"] is JsonNode guidanceData)
            {
                if (guidanceData is not JsonObject textState) throw Error("invalid guidance identities");
                if (textState.Count > 8) throw Error("too many guidance identities");
                foreach (var item in textState)
                {
                    if (!FlightProgram.IsIdentifier(item.Key)
                        || item.Value is not JsonValue value
                        || !value.TryGetValue<string>(out var text)
                        || text.Length > 256) throw Error("invalid guidance identity");
                    fiber.GuidanceTextState[item.Key] = text;
                }
            }
            state.Fibers.Add(fiber);
        }
        // At most 32 pending messages; each name is required and limited to 256 characters, and a
        // sender id to 80.
        var messages = Array(node, "messages", 32);
        for (var i = 0; i < messages.Count; i++)
        {
            var child = messages[i] as JsonObject ?? throw Error("message must be an object");
            state.Messages.Add(new FlightProgramMessageState(
                RequiredText(child, "name"),
                Number(child, "data"),
                Text(child, "senderVesselId", 80)));
        }
        // At most 64 log entries; each needs a finite sim time and non-null text.
        var log = Array(node, "log", 64);
        for (var i = 0; i < log.Count; i++)
        {
            var child = log[i] as JsonObject ?? throw Error("log entry must be an object");
            
            state.Log.Add(new FlightProgramLogState(
                Number(child, "simTime"),
                RequiredText(child, "text"),
                Text(child, "blockId", 80),
                // An entry without a count decodes as a single write.
                child["count"] == null ? 1 : Math.Max(1, Integer(child, "count")),
                child["color"] == null ? ProgramColor.Default : EnumValue<ProgramColor>(child, "color")));
        }
        // At most 2048 pending actions; the kind and SAS mode must be defined enum names, and the
        // instance id is required.
        var actions = Array(node, "pendingActions", 2048);
        for (var i = 0; i < actions.Count; i++)
        {
            var child = actions[i] as JsonObject ?? throw Error("pending action must be an object");
            state.PendingActions.Add(new FlightProgramPendingActionState(
                EnumValue<ActionKind>(child, "kind"),
                Number(child, "value"),
                Text(child, "role", 80),
                Text(child, "bodyId", 80),
                EnumValue<SasHoldMode>(child, "sasMode"),
                RequiredText(child, "instanceId", 80)));
        }
        return state;
    }

    private static JsonArray Numbers(double[] values)
    {
        var array = new JsonArray();
        for (var i = 0; i < values.Length; i++) AotJson.Add(array, values[i]);
        return array;
    }

    /// <summary>
    /// Writes one object per display slot, up to the shortest of the three parallel arrays. For
    /// example, lengths of 3, 2 and 3 produce 2 entries, and the extra entries in the longer arrays
    /// are dropped.
    /// </summary>
    private static JsonArray EncodeDisplays(FlightProgramRunnerState state)
    {
        var array = new JsonArray();
        var count = Math.Min(state.DisplaySources.Length,
            Math.Min(state.DisplayValues.Length, state.DisplayMaxima.Length));
        for (var i = 0; i < count; i++)
            AotJson.Add(array, new JsonObject
            {
                ["source"] = state.DisplaySources[i],
                ["value"] = FiniteOrNull(state.DisplayValues[i]),
                ["max"] = FiniteOrNull(state.DisplayMaxima[i])
            });
        return array;
    }

    /// <summary>
    /// When present, the key replaces all three arrays with new ones of equal length, so they stay
    /// parallel. The list holds at most 12 entries, and a null value or max becomes NaN.
    /// </summary>
    private static void DecodeDisplays(JsonObject node, FlightProgramRunnerState state)
    {
        if (node["displays"] == null) return;
        var items = Array(node, "displays", 12);
        state.DisplaySources = new int[items.Count];
        state.DisplayValues = new double[items.Count];
        state.DisplayMaxima = new double[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            var child = items[i] as JsonObject ?? throw Error("invalid displays");
            state.DisplaySources[i] = Integer(child, "source");
            state.DisplayValues[i] = NullableNumber(child, "value") ?? double.NaN;
            state.DisplayMaxima[i] = NullableNumber(child, "max") ?? double.NaN;
        }
    }

    private static JsonArray ButtonColors(byte[] values)
    {
        var array = new JsonArray();
        // Bytes are widened to int so they are written as JSON numbers.
        for (var i = 0; i < values.Length; i++) AotJson.Add(array, (int)values[i]);
        return array;
    }

    private static JsonArray ButtonTexts(string[] values)
    {
        var array = new JsonArray();
        for (var i = 0; i < values.Length; i++) AotJson.Add(array, values[i]);
        return array;
    }

    /// <summary>
    /// Out-of-range entries are clamped rather than rejected: 300 becomes 255 and -4 becomes 0. An
    /// entry that does not read as an int still throws.
    /// </summary>
    private static byte[] ButtonColorArray(JsonObject node)
    {
        var values = IntegerArray(node, "buttonColors", 128);
        var restored = new byte[values.Length];
        for (var i = 0; i < restored.Length; i++) restored[i] = (byte)Math.Clamp(values[i], 0, 255);
        return restored;
    }

    /// <summary>
    /// Null elements stay null, and non-null elements must be strings of up to 24 characters. For
    /// example, "" reads as null in a version 5 save but stays "" in version 6.
    /// </summary>
    private static string?[] ButtonTextArray(JsonObject node, int version)
    {
        var values = Array(node, "buttonTexts", 128);
        var restored = new string?[values.Count];
        for (var i = 0; i < restored.Length; i++)
        {
            if (values[i] is null) continue;
            var text = ValueText(values[i]!, "buttonTexts", maximum: 24);
            // Saves older than BlankButtonTextSchemaVersion stored an empty string for
            // "no text"; those read back as null.
            restored[i] = text.Length == 0 && version < BlankButtonTextSchemaVersion ? null : text;
        }
        return restored;
    }

    private static JsonArray Integers(int[] values)
    {
        var array = new JsonArray();
        for (var i = 0; i < values.Length; i++) AotJson.Add(array, values[i]);
        return array;
    }

    private static JsonArray Booleans(bool[] values)
    {
        var array = new JsonArray();
        for (var i = 0; i < values.Length; i++) AotJson.Add(array, values[i]);
        return array;
    }

    /// <summary>
    /// A null element, a non-number or a NaN or infinite value throws "invalid" followed by the
    /// key.
    /// </summary>
    private static double[] NumberArray(JsonObject node, string key, int cap)
    {
        var array = Array(node, key, cap);
        var values = new double[array.Count];
        for (var i = 0; i < values.Length; i++)
            if (array[i] is not JsonValue value || !value.TryGetValue(out values[i]) || !double.IsFinite(values[i]))
                throw Error($"invalid {key}");
        return values;
    }

    /// <summary>
    /// An element that does not read as an int throws; arrays of ints have no finiteness concern.
    /// </summary>
    private static int[] IntegerArray(JsonObject node, string key, int cap)
    {
        var array = Array(node, key, cap);
        var values = new int[array.Count];
        for (var i = 0; i < values.Length; i++)
            if (array[i] is not JsonValue value || !value.TryGetValue(out values[i]))
                throw Error($"invalid {key}");
        return values;
    }

    private static bool[] BooleanArray(JsonObject node, string key, int cap)
    {
        var array = Array(node, key, cap);
        var values = new bool[array.Count];
        for (var i = 0; i < values.Length; i++)
            if (array[i] is not JsonValue value || !value.TryGetValue(out values[i]))
                throw Error($"invalid {key}");
        return values;
    }

    /// <summary>
    /// A missing key and a key holding a non-array both report "missing", and a count above the cap
    /// reports "exceeds limit"; the cap is checked before any element is read.
    /// </summary>
    private static JsonArray Array(JsonObject node, string key, int cap)
    {
        var array = node[key] as JsonArray ?? throw Error($"missing {key}");
        if (array.Count > cap) throw Error($"{key} exceeds limit");
        return array;
    }

    /// <summary>
    /// A missing key and a non-object value both report "missing" followed by the key.
    /// </summary>
    private static JsonObject Object(JsonObject node, string key) =>
        node[key] as JsonObject ?? throw Error($"missing {key}");

    /// <summary>
    /// A missing key and a value that does not read as an int both report "invalid" followed by the
    /// key.
    /// </summary>
    private static int Integer(JsonObject node, string key)
    {
        if (node[key] is not JsonValue value || !value.TryGetValue(out int result)) throw Error($"invalid {key}");
        return result;
    }

    /// <summary>
    /// A missing key, a non-number and NaN or infinity all report "invalid" followed by the key.
    /// </summary>
    private static double Number(JsonObject node, string key)
    {
        if (node[key] is not JsonValue value || !value.TryGetValue(out double result) || !double.IsFinite(result))
            throw Error($"invalid {key}");
        return result;
    }

    /// <summary>
    /// An absent key and an explicit JSON null both give null; any other value must pass Number.
    /// </summary>
    private static double? NullableNumber(JsonObject node, string key) =>
        node[key] == null ? null : Number(node, key);

    /// <summary>
    /// Only a JSON boolean is accepted; a missing key throws.
    /// </summary>
    private static bool Boolean(JsonObject node, string key)
    {
        if (node[key] is not JsonValue value || !value.TryGetValue(out bool result)) throw Error($"invalid {key}");
        return result;
    }

    /// <summary>
    /// Reads the hex string written by EncodeState. An absent key gives 0, and more than 16
    /// characters fails inside Text before parsing. AllowHexSpecifier accepts bare hex digits
    /// without a prefix.
    /// </summary>
    private static ulong RandomStateOf(JsonObject node)
    {
        var text = Text(node, "randomState", 16);
        if (text == null) return 0;
        if (!ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var state))
            throw Error("invalid randomState");
        return state;
    }

    /// <summary>
    /// Same as Text, except that an absent key or a JSON null throws "missing" followed by the key.
    /// </summary>
    private static string RequiredText(JsonObject node, string key, int maximum = 256) =>
        Text(node, key, maximum) ?? throw Error($"missing {key}");

    /// <summary>
    /// An absent key or JSON null gives null, while an empty string stays "", unlike the encoder's
    /// Add, which drops blank values.
    /// </summary>
    private static string? Text(JsonObject node, string key, int maximum = 256)
    {
        return node[key] == null ? null : ValueText(node[key]!, key, maximum);
    }

    /// <summary>
    /// The length limit counts UTF-16 characters; a non-string value or an over-long string throws
    /// "invalid" followed by the key.
    /// </summary>
    private static string ValueText(JsonNode node, string key, int maximum = 256)
    {
        if (node is not JsonValue value || !value.TryGetValue(out string? text) || text.Length > maximum)
            throw Error($"invalid {key}");
        return text;
    }

    /// <summary>
    /// Matching is case-sensitive. IsDefined also rejects numeric strings such as "42", which
    /// TryParse would otherwise accept as an undefined value.
    /// </summary>
    private static T EnumValue<T>(JsonObject node, string key) where T : struct, Enum
    {
        if (Enum.TryParse<T>(RequiredText(node, key, maximum: 256), false, out var value)
            && Enum.IsDefined(value)) return value;
        throw Error($"invalid {key}");
    }

    /// <summary>
    /// NaN and infinity become null, which NullableNumber then turns back into NaN on decode.
    /// </summary>
    private static JsonNode? FiniteOrNull(double value) =>
        double.IsFinite(value) ? AotJson.V(value) : null;

    /// <summary>
    /// Null, empty and whitespace-only values are omitted entirely, so optional ids decode as null.
    /// </summary>
    private static void Add(JsonObject node, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) node[key] = value;
    }

    /// <summary>
    /// Builds the codec exception, attaching the inner exception only when one is given.
    /// </summary>
    private static FlightProgramRuntimeCodecException Error(string message, Exception? inner = null) =>
        inner == null ? new(message) : new(message, inner);

    /// <summary>
    /// A null set gives an empty array. Ordinal sorting orders ids by character code, so "B" comes
    /// before "a".
    /// </summary>
    internal static JsonArray SortedIds(HashSet<string>? ids)
    {
        var values = new JsonArray();
        if (ids != null) foreach (var id in new SortedSet<string>(ids, StringComparer.Ordinal)) values.Add(id);
        return values;
    }
}
