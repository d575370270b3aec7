/*
 * Converts a FlightProgram to a JSON tree and back. EncodeNode writes the program's schema stamp,
 * name, lock flag, parameters, variables, roles, operations and events, and Encode turns that tree
 * into indented text. Decode parses text into a node, and DecodeNode walks the same shape back,
 * each Decode* method mirroring its Encode* partner. Blocks recurse through their body and else
 * lists, and expressions recurse through their operands. The encoder leaves out false flags, empty
 * lists, the Default color and blank text, and the decoder restores these through the fallbacks in
 * the shared readers Array, Number, Bool, OptionalText and EnumValue.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Scripting;

namespace GarleZa.Persistence;

public static class FlightProgramCodec
{
    /// <summary>
    /// The base stamp. DecodeNode accepts only this value and ExitConditionSchemaVersion, so a file
    /// stamped 2 is rejected.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Written only when some Guidance block carries an exit condition, so programs without one keep the
    /// older stamp that readers accepting only 1 still load.
    /// </summary>
    public const int ExitConditionSchemaVersion = 3;
    /// <summary>
    /// Bound used only when encoding canvas positions, so 2,500,000 saves as 1,000,000 and -3e6
    /// saves as -1,000,000. Decoding reads canvas values without clamping them.
    /// </summary>
    public const double MaxCanvasCoordinate = 1_000_000.0;

    public static string Encode(FlightProgram program) => EncodeNode(program).ToJsonString(JsonOptions.Indented());

    /// <summary>
    /// The stamp is chosen per program by scanning its blocks. On load, schemaVersion, name and
    /// events are required, and parameters, variables, roles and operations may be absent.
    /// </summary>
    public static JsonObject EncodeNode(FlightProgram program) => new()
    {
        ["schemaVersion"] = UsesExitConditions(program) ? ExitConditionSchemaVersion : CurrentSchemaVersion,
        ["name"] = program.Name,
        ["cinematicLock"] = program.CinematicLock,
        ["parameters"] = EncodeParameters(program.Parameters),
        ["variables"] = EncodeVariables(program.Variables),
        ["roles"] = EncodeRoles(program.Roles),
        ["operations"] = EncodeOperations(program.Operations),
        ["events"] = EncodeEvents(program.EventStacks)
    };

    /// <summary>
    /// Checks event stacks first, then operation bodies, and stops at the first conditioned
    /// Guidance found. A program with neither returns false and is stamped CurrentSchemaVersion.
    /// </summary>
    private static bool UsesExitConditions(FlightProgram program)
    {
        for (int i = 0; i < program.EventStacks.Count; i++)
        {
            if (UsesExitConditions(program.EventStacks[i].Blocks)) return true;
        }

        for (int i = 0; i < program.Operations.Count; i++)
        {
            if (UsesExitConditions(program.Operations[i].Blocks)) return true;
        }

        return false;
    }

    /// <summary>
    /// An empty list returns false, which ends the recursion at blocks that have no nested bodies.
    /// </summary>
    private static bool UsesExitConditions(IReadOnlyList<ProgramBlock> blocks)
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            ProgramBlock block = blocks[i];
            // Only Guidance with a non-null exit condition raises the version; a Guidance without a
            // condition still saves as schema 1.
            if (block.Kind == ProgramBlockKind.Guidance && block.Condition != null) return true;
            // Recurse into both branches, because a conditioned Guidance nested at any depth of an
            // if/else still needs the newer stamp.
            if (UsesExitConditions(block.Body) || UsesExitConditions(block.ElseBody)) return true;
        }
        return false;
    }

    /// <summary>
    /// Parser failures are wrapped so callers catch one exception type. The JSON literal null
    /// parses to a null node, which Obj rejects with "program must be an object".
    /// </summary>
    public static FlightProgram Decode(string json)
    {
        JsonNode? parsed;
        try { parsed = JsonNode.Parse(json); }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        { throw new FlightProgramCodecException("invalid program JSON", ex); }
        return DecodeNode(Obj(parsed, "program"));
    }

    /// <summary>
    /// The version is checked before any other field is read. The constructor takes its values in a
    /// different order from the JSON keys: name, events, parameters, variables, operations, roles,
    /// then cinematicLock (false when absent). Codec exceptions pass through unchanged, and the
    /// four listed runtime exception types are re-raised as codec exceptions that keep their
    /// message.
    /// </summary>
    public static FlightProgram DecodeNode(JsonObject root)
    {
        try
        {
            int schema = Int(root, "schemaVersion");
            if (schema != CurrentSchemaVersion && schema != ExitConditionSchemaVersion)
                throw new FlightProgramCodecException($"unsupported program schema {schema}; expected {CurrentSchemaVersion} or {ExitConditionSchemaVersion}");
            return new(
                Text(root, "name"),
                DecodeEvents(Array(root, "events")),
                DecodeParameters(Array(root, "parameters", true)),
                DecodeVariables(Array(root, "variables", true)),
                DecodeOperations(Array(root, "operations", true)),
                DecodeRoles(Array(root, "roles", true)),
                Bool(root, "cinematicLock", false));
        }
        catch (FlightProgramCodecException) { throw; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        { throw new FlightProgramCodecException(ex.Message, ex); }
    }

    /// <summary>
    /// Unbounded limits are written as JSON null instead of infinity, which JSON cannot hold. A
    /// parameter with Minimum -∞ saves "minimum": null and loads back as -∞.
    /// </summary>
    private static JsonArray EncodeParameters(IReadOnlyList<ProgramParameter> parameters)
    {
        var result = new JsonArray();
        foreach (var p in parameters)
        {
            var node = new JsonObject { ["name"] = p.Name, ["label"] = p.Label, ["type"] = EncodeType(p.Type),
                ["default"] = p.DefaultValue, ["minimum"] = EncodeFiniteOrNull(p.Minimum), ["maximum"] = EncodeFiniteOrNull(p.Maximum), ["exposed"] = p.Exposed };
            // Written only when true, and a missing key decodes as false.
            if (p.Adjustable) node["adjustable"] = true;
            AotJson.Add(result, node);
        }
        return result;
    }
    /// <summary>
    /// The default value is required and must be finite. A missing or null minimum becomes -∞ and a
    /// missing or null maximum becomes +∞, exposed defaults to true and adjustable to false.
    /// </summary>
    private static ProgramParameter[] DecodeParameters(JsonArray values)
    {
        var result = new ProgramParameter[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            var node = Obj(values[i], $"parameters[{i}]");
            result[i] = new(Text(node, "name"), Text(node, "label"), DecodeType(Obj(node["type"], "type")),
                Number(node, "default"), NullableNumber(node, "minimum") ?? double.NegativeInfinity,
                NullableNumber(node, "maximum") ?? double.PositiveInfinity, Bool(node, "exposed", true),
                Bool(node, "adjustable", false));
        }
        return result;
    }
    /// <summary>
    /// Each variable's initial value is stored as a full expression tree, and the decoder requires
    /// that initial object.
    /// </summary>
    private static JsonArray EncodeVariables(IReadOnlyList<ProgramVariable> variables)
    {
        var result = new JsonArray();
        foreach (var v in variables) AotJson.Add(result, new JsonObject { ["name"] = v.Name, ["type"] = EncodeType(v.Type), ["initial"] = EncodeExpression(v.InitialValue) });
        return result;
    }
    private static ProgramVariable[] DecodeVariables(JsonArray values)
    {
        var result = new ProgramVariable[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            var node = Obj(values[i], $"variables[{i}]");
            result[i] = new(Text(node, "name"), DecodeType(Obj(node["type"], "type")), DecodeExpression(Obj(node["initial"], "initial")));
        }
        return result;
    }
    /// <summary>
    /// Each role stores its part instance ids as a flat array of strings.
    /// </summary>
    private static JsonArray EncodeRoles(IReadOnlyList<RoleBinding> roles)
    {
        var result = new JsonArray();
        foreach (var role in roles)
        {
            var parts = new JsonArray();
            foreach (var id in role.PartInstanceIds) AotJson.Add(parts, id);
            AotJson.Add(result, new JsonObject { ["name"] = role.Name, ["catalogId"] = role.CatalogId, ["partIds"] = parts });
        }
        return result;
    }
    /// <summary>
    /// partIds is required, and each id must be a non-blank string. The stored catalogId passes
    /// through LegacyPartSizeMigration.CatalogId before the binding is built, so a saved id need
    /// not be the one that ends up in the binding.
    /// </summary>
    private static RoleBinding[] DecodeRoles(JsonArray values)
    {
        var result = new RoleBinding[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            var node = Obj(values[i], $"roles[{i}]");
            var array = Array(node, "partIds");
            var ids = new string[array.Count];
            for (int j = 0; j < ids.Length; j++) ids[j] = NodeText(array[j], $"partIds[{j}]");
            result[i] = new(Text(node, "name"), ids,
                LegacyPartSizeMigration.CatalogId(Text(node, "catalogId")));
        }
        return result;
    }
    /// <summary>
    /// Locals are written only when there are any, and returns only when the operation has a return
    /// type.
    /// </summary>
    private static JsonArray EncodeOperations(IReadOnlyList<ProgramOperation> operations)
    {
        var result = new JsonArray();
        foreach (var op in operations)
        {
            var node = new JsonObject { ["name"] = op.Name, ["parameters"] = EncodeParameters(op.Parameters), ["blocks"] = EncodeBlocks(op.Blocks) };
            if (op.Locals.Count > 0) node["locals"] = EncodeVariables(op.Locals);
            if (op.ReturnType is { } returnType) node["returns"] = EncodeType(returnType);
            AotJson.Add(result, node);
        }
        return result;
    }
    /// <summary>
    /// A missing locals key decodes as an empty list, and a missing returns key decodes as a null
    /// return type.
    /// </summary>
    private static ProgramOperation[] DecodeOperations(JsonArray values)
    {
        var result = new ProgramOperation[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            var node = Obj(values[i], $"operations[{i}]");
            result[i] = new(Text(node, "name"), DecodeParameters(Array(node, "parameters", true)), DecodeBlocks(Array(node, "blocks")),
                DecodeVariables(Array(node, "locals", true)), node["returns"] is { } returnType ? DecodeType(Obj(returnType, "returns")) : null);
        }
        return result;
    }

    /// <summary>
    /// Canvas positions are clamped on the way out, and optional text, the condition, the color and
    /// false flags are omitted.
    /// </summary>
    private static JsonArray EncodeEvents(IReadOnlyList<ProgramEventStack> events)
    {
        var result = new JsonArray();
        foreach (var stack in events)
        {
            var node = new JsonObject
            {
                ["id"] = stack.Id, ["label"] = stack.Label, ["kind"] = stack.Kind.ToString(), ["blocks"] = EncodeBlocks(stack.Blocks),
                ["canvasX"] = CanvasCoordinate(stack.CanvasX), ["canvasY"] = CanvasCoordinate(stack.CanvasY)
            };
            Add(node, "condition", stack.Condition is null ? null : EncodeExpression(stack.Condition));
            // For an OnPlayerSignal stack an empty message is kept as "", so it reloads as ""
            // rather than null. For other kinds a blank message is dropped.
            AddButtonText(node, "message", stack.Message, stack.Kind == ProgramEventKind.OnPlayerSignal);
            Add(node, "role", stack.Role);
            Add(node, "bodyId", stack.BodyId);
            AddColor(node, stack.Color);
            if (stack.Intercept) node["intercept"] = true;
            if (stack.HideInFlight) node["hideInFlight"] = true;
            AotJson.Add(result, node);
        }
        return result;
    }
    /// <summary>
    /// id, label, kind and blocks are required. Canvas coordinates default to 0, the color to
    /// Default, and the flags to false.
    /// </summary>
    private static ProgramEventStack[] DecodeEvents(JsonArray values)
    {
        var result = new ProgramEventStack[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            var node = Obj(values[i], $"events[{i}]");
            result[i] = new(Text(node, "id"), Text(node, "label"), EnumValue<ProgramEventKind>(node, "kind"),
                DecodeBlocks(Array(node, "blocks")), node["condition"] is JsonObject condition ? DecodeExpression(condition) : null,
                OptionalText(node, "message"), OptionalText(node, "role"), OptionalText(node, "bodyId"),
                Number(node, "canvasX", 0), Number(node, "canvasY", 0),
                EnumValue<ProgramColor>(node, "color", ProgramColor.Default),
                Bool(node, "intercept", false), Bool(node, "hideInFlight", false));
        }
        return result;
    }

    /// <summary>
    /// Nested bodies are encoded by calling this method again, so the JSON depth matches the block
    /// nesting.
    /// </summary>
    private static JsonArray EncodeBlocks(IReadOnlyList<ProgramBlock> blocks)
    {
        var result = new JsonArray();
        foreach (var block in blocks)
        {
            var node = new JsonObject { ["id"] = block.Id, ["kind"] = block.Kind.ToString() };
            Add(node, "action", block.Action is null ? null : EncodeAction(block.Action));
            Add(node, "value", block.Value is null ? null : EncodeExpression(block.Value));
            Add(node, "secondaryValue", block.SecondaryValue is null ? null : EncodeExpression(block.SecondaryValue));
            Add(node, "condition", block.Condition is null ? null : EncodeExpression(block.Condition));
            // A name may be blank on both button block kinds, but a message only on SetButtonText.
            AddButtonText(node, "name", block.Name, block.Kind is ProgramBlockKind.SetButtonColor or ProgramBlockKind.SetButtonText);
            AddButtonText(node, "message", block.Message, block.Kind == ProgramBlockKind.SetButtonText);
            AddColor(node, block.Color);
            Add(node, "guidance", block.Guidance is null ? null : EncodeGuidance(block.Guidance));
            // Empty bodies are omitted, and the decoder turns a missing body or else key back into
            // an empty list.
            if (block.Body.Count > 0) node["body"] = EncodeBlocks(block.Body);
            if (block.ElseBody.Count > 0) node["else"] = EncodeBlocks(block.ElseBody);
            if (block.TakeOverGuidance) node["takeOverGuidance"] = true;
            if (block.WaitForCompletion) node["waitForCompletion"] = true;
            if (block.Notice) node["notice"] = true;
            if (block.NoElse) node["noElse"] = true;
            if (block.AskVariable) node["askVariable"] = true;
            if (block.PauseGame) node["pauseGame"] = true;
            // Call arguments are written in order, and only when there is at least one.
            if (block.Arguments.Count > 0)
            {
                var arguments = new JsonArray();
                for (int argument = 0; argument < block.Arguments.Count; argument++)
                    AotJson.Add(arguments, EncodeExpression(block.Arguments[argument]));
                node["arguments"] = arguments;
            }
            AotJson.Add(result, node);
        }
        return result;
    }
    /// <summary>
    /// Arguments are decoded before the block is constructed. For action, value, secondaryValue,
    /// condition and guidance, a key whose value is not an object decodes as null rather than
    /// raising an error.
    /// </summary>
    private static ProgramBlock[] DecodeBlocks(JsonArray values)
    {
        var result = new ProgramBlock[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            var node = Obj(values[i], $"blocks[{i}]");
            var argumentArray = Array(node, "arguments", true);
            var arguments = new ProgramExpression[argumentArray.Count];
            for (int argument = 0; argument < arguments.Length; argument++)
                arguments[argument] = DecodeExpression(Obj(argumentArray[argument], $"arguments[{argument}]"));
            result[i] = new(Text(node, "id"), EnumValue<ProgramBlockKind>(node, "kind"), node["action"] is JsonObject action ? DecodeAction(action) : null,
                node["value"] is JsonObject value ? DecodeExpression(value) : null, node["secondaryValue"] is JsonObject secondary ? DecodeExpression(secondary) : null,
                node["condition"] is JsonObject condition ? DecodeExpression(condition) : null, OptionalText(node, "name"), OptionalText(node, "message"),
                node["guidance"] is JsonObject guidance ? DecodeGuidance(guidance) : null,
                DecodeBlocks(Array(node, "body", true)), DecodeBlocks(Array(node, "else", true)), arguments,
                Bool(node, "takeOverGuidance", false), EnumValue<ProgramColor>(node, "color", ProgramColor.Default),
                Bool(node, "waitForCompletion", false), Bool(node, "notice", false), Bool(node, "noElse", false),
                Bool(node, "askVariable", false), Bool(node, "pauseGame", false));
        }
        return result;
    }

    /// <summary>
    /// id, kind and type are always written. Operands recurse through this same method, so a nested
    /// expression is a nested object.
    /// </summary>
    private static JsonObject EncodeExpression(ProgramExpression expression)
    {
        var node = new JsonObject { ["id"] = expression.Id, ["kind"] = expression.Kind.ToString(), ["type"] = EncodeType(expression.Type) };
        // Kind-specific payloads are written only for their kind. On load a missing number is 0.0,
        // a missing boolean is false, and a missing sensor is AltitudeAgl.
        if (expression.Kind == ProgramExpressionKind.Number) node["number"] = expression.Number;
        if (expression.Kind == ProgramExpressionKind.Boolean) node["boolean"] = expression.Boolean;
        // Goes through the string overload of Add, so a null or whitespace name is not written and
        // reloads as null.
        Add(node, "name", expression.Name);
        if (expression.Kind == ProgramExpressionKind.Sensor) node["sensor"] = expression.Sensor.ToString();
        if (expression.Operands.Count > 0)
        {
            var operands = new JsonArray();
            foreach (var operand in expression.Operands) AotJson.Add(operands, EncodeExpression(operand));
            node["operands"] = operands;
        }
        return node;
    }
    /// <summary>
    /// Operands are decoded depth first before their parent is constructed. Number, boolean and
    /// sensor fall back to 0.0, false and AltitudeAgl when absent.
    /// </summary>
    private static ProgramExpression DecodeExpression(JsonObject node)
    {
        var values = Array(node, "operands", true);
        var operands = new ProgramExpression[values.Count];
        for (int i = 0; i < operands.Length; i++) operands[i] = DecodeExpression(Obj(values[i], $"operands[{i}]"));
        return new(Text(node, "id"), EnumValue<ProgramExpressionKind>(node, "kind"), DecodeType(Obj(node["type"], "type")),
            Number(node, "number", 0.0), Bool(node, "boolean", false), OptionalText(node, "name"),
            EnumValue<ProgramSensorKind>(node, "sensor", ProgramSensorKind.AltitudeAgl), operands);
    }

    private static JsonObject EncodeType(ProgramType type) => new() { ["kind"] = type.Kind.ToString(), ["unit"] = type.Unit.ToString() };
    /// <summary>
    /// A missing unit decodes as Scalar, but the value kind is required.
    /// </summary>
    private static ProgramType DecodeType(JsonObject node) => new(EnumValue<ProgramValueKind>(node, "kind"), EnumValue<ProgramUnit>(node, "unit", ProgramUnit.Scalar));
    private static JsonObject EncodeAction(ProgramAction action)
    {
        // sasMode is always written. On load a missing mode falls back to Hold,
        // and every mode, fallback included, must pass ProgramSelectable.
        var node = new JsonObject { ["kind"] = action.Kind.ToString(), ["value"] = action.Value, ["sasMode"] = action.SasMode.ToString() };
        // Sound and target are written only for their action kinds; missing values decode as Click
        // and Nearest.
        if (action.Kind == ActionKind.PlaySound) node["sound"] = action.Sound.ToString();
        // targetName is written only alongside target, so it is dropped for every other action
        // kind.
        if (action.Kind == ActionKind.SetTargetVessel)
        {
            node["target"] = action.Target.ToString();
            Add(node, "targetName", action.TargetName);
        }
        Add(node, "role", action.Role);
        Add(node, "bodyId", action.BodyId);
        return node;
    }
    /// <summary>
    /// A missing value decodes as 0.0. The SAS mode is parsed and then checked in ProgramSasMode.
    /// </summary>
    private static ProgramAction DecodeAction(JsonObject node) => new(EnumValue<ActionKind>(node, "kind"), Number(node, "value", 0.0),
        OptionalText(node, "role"), OptionalText(node, "bodyId"), ProgramSasMode(node), EnumValue<ProgramSound>(node, "sound", ProgramSound.Click),
        EnumValue<ProgramTargetChoice>(node, "target", ProgramTargetChoice.Nearest), OptionalText(node, "targetName"));

    /// <summary>
    /// Throws when a VoyageConfig is set, so encoding a program whose Guidance block carries one
    /// fails instead of saving without it.
    /// </summary>
    internal static JsonObject EncodeGuidance(GuidanceTaskSpec guidance)
    {
        if (guidance.VoyageConfig is not null)
            throw new FlightProgramCodecException("custom Auto Voyage tuning is not part of visual-program schema 1");
        return new JsonObject
        {
            ["kind"] = guidance.Kind.ToString(), ["targetAltitudeM"] = guidance.TargetAltitudeM,
            ["at"] = guidance.At.ToString(), ["burn"] = guidance.Burn.ToString(), ["deltaV"] = guidance.DeltaV,
            ["targetBodyId"] = guidance.TargetBodyId, ["voyageToCraft"] = guidance.VoyageToCraft,
            ["timeoutSeconds"] = guidance.TimeoutSeconds, ["ascentDirection"] = guidance.AscentDirection.ToString(),
            ["ascentStopAtApoapsis"] = guidance.AscentStopAtApoapsis, ["ascentAutoStage"] = guidance.AscentAutoStage,
            ["ascentTurnShape"] = guidance.AscentTurnShape, ["landingSite"] = guidance.LandingSite.ToString(),
            ["landingBodyId"] = guidance.LandingBodyId, ["landingStructureId"] = guidance.LandingStructureId,
            ["landingAngleRadians"] = guidance.LandingAngleRadians, ["touchdownSpeedMps"] = guidance.TouchdownSpeedMps,
            ["landingAutoLegs"] = guidance.LandingAutoLegs
        };
    }

    /// <summary>
    /// The encoder writes every field, so these fallbacks only matter for files that omit keys.
    /// Several are not zero: auto-stage and auto-legs default to true, turn shape to 1.0, the burn
    /// to DeltaVPrograde, and the landing angle to -π/2 (about -1.5708 rad).
    /// </summary>
    internal static GuidanceTaskSpec DecodeGuidance(JsonObject node) => new()
    {
        Kind = EnumValue<GuidanceTaskKind>(node, "kind"), TargetAltitudeM = Number(node, "targetAltitudeM", 0.0),
        At = EnumValue<CircularizeAt>(node, "at", CircularizeAt.Apoapsis), Burn = EnumValue<BurnKind>(node, "burn", BurnKind.DeltaVPrograde),
        DeltaV = Number(node, "deltaV", 0.0), TargetBodyId = OptionalText(node, "targetBodyId"),
        VoyageToCraft = Bool(node, "voyageToCraft", false), TimeoutSeconds = Number(node, "timeoutSeconds", 0.0),
        AscentDirection = EnumValue<LaunchDirection>(node, "ascentDirection", LaunchDirection.Clockwise),
        AscentStopAtApoapsis = Bool(node, "ascentStopAtApoapsis", false), AscentAutoStage = Bool(node, "ascentAutoStage", true),
        AscentTurnShape = Number(node, "ascentTurnShape", 1.0),
        LandingSite = EnumValue<LandingSiteKind>(node, "landingSite", LandingSiteKind.CurrentDescent),
        LandingBodyId = OptionalText(node, "landingBodyId"),
        LandingStructureId = OptionalText(node, "landingStructureId"),
        LandingAngleRadians = Number(node, "landingAngleRadians", -Math.PI / 2.0),
        TouchdownSpeedMps = Number(node, "touchdownSpeedMps", 0.0),
        LandingAutoLegs = Bool(node, "landingAutoLegs", true)
    };

    /// <summary>
    /// Math.Clamp keeps values already inside ±MaxCanvasCoordinate unchanged.
    /// </summary>
    private static double CanvasCoordinate(double value) => Math.Clamp(value, -MaxCanvasCoordinate, MaxCanvasCoordinate);
    /// <summary>
    /// NaN also fails IsFinite, so a NaN bound is written as null and reloads as an infinite bound,
    /// for example a NaN Maximum comes back as +∞.
    /// </summary>
    private static JsonNode? EncodeFiniteOrNull(double value) => double.IsFinite(value) ? AotJson.V(value) : null;
    /// <summary>
    /// Leaves the key out entirely when the node is null.
    /// </summary>
    private static void Add(JsonObject node, string key, JsonNode? value)
    {
        if (value is not null) node[key] = value;
    }

    /// <summary>
    /// Drops null, empty and whitespace-only text, so all three reload as null.
    /// </summary>
    private static void Add(JsonObject node, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) node[key] = value;
    }

    /// <summary>
    /// Only the exact empty string is kept for button text. Whitespace such as "  " still falls
    /// through to Add and is dropped.
    /// </summary>
    private static void AddButtonText(JsonObject node, string key, string? value, bool isButtonText)
    {
        if (isButtonText && value is "") node[key] = value;
        else Add(node, key, value);
    }

    /// <summary>
    /// Default is left out because every decoder uses ProgramColor.Default as its fallback.
    /// </summary>
    private static void AddColor(JsonObject node, ProgramColor color)
    {
        if (color != ProgramColor.Default) node["color"] = color.ToString();
    }

    /// <summary>
    /// The path string only labels the error message, for example "blocks[2] must be an object".
    /// </summary>
    private static JsonObject Obj(JsonNode? node, string path)
        => node as JsonObject ?? throw new FlightProgramCodecException($"{path} must be an object");
    /// <summary>
    /// An optional key that is missing or null yields an empty array. A value that is present but
    /// not an array throws even when the key is optional.
    /// </summary>
    private static JsonArray Array(JsonObject node, string key, bool optional = false)
    {
        if (node[key] is null && optional) return [];
        return node[key] as JsonArray ?? throw new FlightProgramCodecException($"'{key}' must be an array");
    }
    /// <summary>
    /// Only a missing or null key fails. An empty string is accepted here, unlike in NodeText.
    /// </summary>
    private static string Text(JsonObject node, string key) => OptionalText(node, key) ?? throw new FlightProgramCodecException($"missing '{key}'");
    /// <summary>
    /// Rejects non-string values and blank text, so a part id of "" or "  " fails.
    /// </summary>
    private static string NodeText(JsonNode? node, string path)
    {
        if (node is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)) return text;
        throw new FlightProgramCodecException($"{path} must be text");
    }
    /// <summary>
    /// A JSON null is treated the same as a missing key. A number or object stored where text is
    /// expected throws.
    /// </summary>
    private static string? OptionalText(JsonObject node, string key)
    {
        if (node[key] is null) return null;
        if (node[key] is JsonValue value && value.TryGetValue<string>(out var text)) return text;
        throw new FlightProgramCodecException($"'{key}' must be text");
    }
    /// <summary>
    /// Fails with the same message whether the key is missing or holds a value that cannot be read
    /// as an int.
    /// </summary>
    private static int Int(JsonObject node, string key) => node[key] is JsonValue value && value.TryGetValue<int>(out var result) ? result : throw new FlightProgramCodecException($"'{key}' must be an integer");
    /// <summary>
    /// The fallback applies only when the key is missing or null. A present value must be a finite
    /// double, and with no fallback a missing key throws.
    /// </summary>
    private static double Number(JsonObject node, string key, double? fallback = null)
    {
        if (node[key] is null && fallback.HasValue) return fallback.Value;
        return node[key] is JsonValue value && value.TryGetValue<double>(out var result) && double.IsFinite(result)
            ? result
            : throw new FlightProgramCodecException($"'{key}' must be a finite number");
    }
    /// <summary>
    /// Keeps absence (null) apart from a stored number, which must still be finite.
    /// </summary>
    private static double? NullableNumber(JsonObject node, string key)
    {
        if (node[key] is null) return null;
        return Number(node, key);
    }
    /// <summary>
    /// A missing or null key yields the fallback. A present non-boolean, such as the string "true",
    /// throws.
    /// </summary>
    private static bool Bool(JsonObject node, string key, bool fallback) => node[key] is null ? fallback
        : node[key] is JsonValue value && value.TryGetValue<bool>(out var result) ? result : throw new FlightProgramCodecException($"'{key}' must be boolean");
    /// <summary>
    /// Hold is the fallback when the key is absent. Any parsed mode, Hold included, must pass
    /// ProgramSelectable or decoding fails with "unknown sasMode".
    /// </summary>
    private static GarleZa.Core.Sim.SasHoldMode ProgramSasMode(JsonObject node)
    {
        var mode = EnumValue<GarleZa.Core.Sim.SasHoldMode>(
            node, "sasMode", GarleZa.Core.Sim.SasHoldMode.Hold);
        if (!GarleZa.Core.Sim.SasAimRule.ProgramSelectable(mode))
        {
            throw new FlightProgramCodecException($"unknown sasMode '{mode}'");
        }
        return mode;
    }

    /// <summary>
    /// Parsing is case-sensitive, so "Guidance" is accepted but "guidance" is not. IsDefined
    /// rejects numeric strings like "42" that TryParse would otherwise turn into an undefined
    /// value. A missing key with no fallback reports an empty name in the error.
    /// </summary>
    private static T EnumValue<T>(JsonObject node, string key, T? fallback = null) where T : struct, Enum
    {
        string? raw = OptionalText(node, key);
        if (raw is null && fallback.HasValue) return fallback.Value;
        if (raw is not null && Enum.TryParse<T>(raw, false, out var value) && Enum.IsDefined(value)) return value;
        throw new FlightProgramCodecException($"unknown {key} '{raw}'");
    }
}
