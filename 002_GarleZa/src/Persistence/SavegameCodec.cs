/*
 * Encodes a savegame as JSON and validates or decodes a few of its fields. Encode builds a whole
 * node tree and writes it out, while EncodeTo streams straight into a Stream. Both run the same
 * preflight in BeginEncode, then write the head fields, the vessels, the launch blueprint and the
 * tail, in that order. From schema 101 on, each vessel carries an index into a shared blueprint
 * table, which is written as a "blueprints" array right after the vessels. The authority restart
 * checkpoint is checked as padded Base64 text and written as one raw, pre-escaped JSON string.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Persistence;

public static partial class SavegameCodec
{
    private const int WorldInitializedSchemaVersion = 65;
    private const int MaxMaterialChunkSamplesLength = 4096;
    /// <summary>
    /// [ThreadStatic] gives every thread its own copy of this flag, starting as false, so setting
    /// it affects only the current thread.
    /// </summary>
    [ThreadStatic] internal static bool t_keepBlueprintsApart;

    /// <summary>
    /// Each choice becomes an object with catalog, width and height, in list order; "variant" is
    /// left out when null, and DecodePartChoices reads a missing variant back as null.
    /// </summary>
    private static JsonArray EncodePartChoices(IReadOnlyList<PartChoice> choices)
    {
        var result = new JsonArray();
        foreach (PartChoice choice in choices)
        {
            var node = new JsonObject
            {
                ["catalog"] = choice.CatalogId,
                ["width"] = choice.Width,
                ["height"] = choice.Height
            };
            if (choice.VariantId != null) node["variant"] = choice.VariantId;
            AotJson.Add(result, node);
        }
        return result;
    }

    /// <summary>
    /// A missing node means no unlocked choices, and anything other than an array throws. Width or
    /// height default to 0 when absent, so {"catalog":"x","height":2} fails the positive-dimension
    /// check below.
    /// </summary>
    private static IReadOnlyList<PartChoice> DecodePartChoices(JsonNode? node)
    {
        if (node == null) return Array.Empty<PartChoice>();
        if (node is not JsonArray array)
            throw new JsonException("unlockedPartChoices must be an array.");
        var result = new List<PartChoice>();
        foreach (JsonNode? value in array)
        {
            // A null array element makes catalog null here, so it is rejected rather than skipped.
            string? catalog = value?["catalog"]?.GetValue<string>();
            double width = value?["width"]?.GetValue<double>() ?? 0;
            double height = value?["height"]?.GetValue<double>() ?? 0;
            if (string.IsNullOrWhiteSpace(catalog) || !double.IsFinite(width) || width <= 0
                || !double.IsFinite(height) || height <= 0)
                throw new JsonException("Unlocked part choices need a catalog and positive finite dimensions.");
            result.Add(new PartChoice(catalog, value?["variant"]?.GetValue<string>(), width, height));
        }
        return result;
    }

    /// <summary>
    /// A target needs two non-blank body ids and a point number from 1 to 5.
    /// </summary>
    private static bool IsValidLagrangeTarget(LagrangeTarget point)
        => !string.IsNullOrWhiteSpace(point.PrimaryId)
            && !string.IsNullOrWhiteSpace(point.SecondaryId)
            && point.Number is >= 1 and <= 5;

    /// <summary>
    /// A null node means no target. Any other node must be an object with string primaryId and
    /// secondaryId, an int number and values that pass IsValidLagrangeTarget, or
    /// SavegameCodecException is thrown.
    /// </summary>
    private static LagrangeTarget? ReadLagrangeTarget(JsonNode? node)
    {
        if (node == null) return null;
        if (node is JsonObject root
            && root["primaryId"] is JsonValue primaryValue && primaryValue.TryGetValue(out string? primaryId)
            && root["secondaryId"] is JsonValue secondaryValue && secondaryValue.TryGetValue(out string? secondaryId)
            && root["number"] is JsonValue numberValue && numberValue.TryGetValue(out int number)
            && new LagrangeTarget(primaryId, secondaryId, number) is { } point
            && IsValidLagrangeTarget(point))
            return point;
        throw new SavegameCodecException("Invalid Lagrange navigation target.");
    }

    /// <summary>
    /// A save that requires a restart must be at schema 82 or later; the checkpoint text itself is
    /// then checked against the schema.
    /// </summary>
    internal static void ValidateAuthorityRestart(Savegame save)
    {
        if (save.AuthorityRestartRequired && save.SchemaVersion < 82)
            throw new SavegameCodecException("Required journey recovery needs save schema 82.");
        ValidateAuthorityRestart(save.AuthorityRestart, save.SchemaVersion);
    }

    /// <summary>
    /// Null means no checkpoint and passes. Otherwise the schema must be at least 68, and the text
    /// must be non-empty, no longer than the limit and a multiple of 4 long.
    /// </summary>
    private static void ValidateAuthorityRestart(string? restart, int schemaVersion)
    {
        if (restart is not { } encoded) return;
        if (schemaVersion < 68 || encoded.Length == 0 || encoded.Length > 89_478_488 || encoded.Length % 4 != 0)
            throw new SavegameCodecException("Invalid authoritative restart checkpoint.");
        int dataLength = encoded.Length;
        // Up to two trailing '=' pad characters are excluded from the alphabet check. For "QQ=="
        // only the two Q's are checked, while for "====" the first two '=' are checked and
        // rejected.
        if (encoded[dataLength - 1] == '=') dataLength--;
        if (dataLength > 0 && encoded[dataLength - 1] == '=') dataLength--;
        for (int i = 0; i < dataLength; i++)
            if (!((encoded[i] is >= 'A' and <= 'Z') || (encoded[i] is >= 'a' and <= 'z')
                || (encoded[i] is >= '0' and <= '9') || encoded[i] is '+' or '/'))
                throw new SavegameCodecException("Invalid authoritative restart encoding.");
    }

    /// <summary>
    /// Unlike the validator, this reports problems as a message in the tuple instead of throwing. A
    /// missing node gives (null, null), and a non-string value or bad text gives a null value plus
    /// the reason.
    /// </summary>
    private static (string? Value, string? TypeFailure) DecodeAuthorityRestart(JsonNode? node, int version)
    {
        if (node == null) return (null, null);
        if (node is not JsonValue value || !value.TryGetValue(out string? encoded))
            return (null, "Invalid authoritative restart field.");
        try
        {
            ValidateAuthorityRestart(encoded, version);
            return (encoded, null);
        }
        catch (SavegameCodecException error)
        {
            return (null, error.Message);
        }
    }

    public static string Encode(Savegame save)
    {
        // Without a blueprint table the JSON tree is written as it is. With one, the tree is
        // streamed and the shared blueprints are appended right after the vessels.
        JsonObject root = EncodeRoot(save, out SaveBlueprintTable? blueprints);
        var options = JsonOptions.Indented();
        if (blueprints == null) return root.ToJsonString(options);
        var output = new ArrayBufferWriter<byte>();
        // The writers are disposed at the end of this block, which flushes Utf8JsonWriter into
        // output before WrittenSpan is read below; the blueprint table is disposed with them.
        using (blueprints)
        using (var writer = new Utf8JsonWriter(output, WriterOptions(options)))
        using (var rawItems = new LineItemWriter(options))
        {
            writer.WriteStartObject();
            // Properties come out in the tree's insertion order, so "blueprints" lands directly
            // after "vessels".
            foreach (var (name, rootNode) in root)
            {
                writer.WritePropertyName(name);
                if (name == "vessels" && rootNode is JsonArray vessels)
                {
                    writer.WriteStartArray();
                    foreach (JsonNode? vessel in vessels) rawItems.WriteNode(writer, vessel);
                    writer.WriteEndArray();
                    if (blueprints.Count > 0)
                    {
                        writer.WritePropertyName("blueprints");
                        writer.WriteStartArray();
                        // Entries are written in index order 0..Count-1.
                        for (int i = 0; i < blueprints.Count; i++) rawItems.WriteRaw(writer, blueprints.Entry(i));
                        writer.WriteEndArray();
                    }
                }
                else if (rootNode == null) writer.WriteNullValue();
                else rootNode.WriteTo(writer, options);
            }
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(output.WrittenSpan);
    }

    /// <summary>
    /// Schemas 101 and above keep blueprints in a shared table instead of inside each vessel.
    /// </summary>
    private static bool UsesBlueprintTable(Savegame save) => save.SchemaVersion >= 101;

    /// <summary>Streams the savegame as indented JSON into the given stream, flushing after each
    /// vessel and root property.</summary>
    public static void EncodeTo(Stream output, Savegame save)
    {
        // Validation runs before anything is written, so an invalid save throws without leaving
        // partial output in the stream.
        DecalImageTable images = BeginEncode(save);
        var options = JsonOptions.Indented();
        using var sink = new StreamBufferWriter(output);
        using var writer = new Utf8JsonWriter(sink, WriterOptions(options));
        // The raw sink wraps the same writer, so vessels and the launch blueprint are interleaved
        // correctly with the properties written directly.
        var rawSink = new Utf8JsonSink(writer, options);
        writer.WriteStartObject();
        WriteProperties(writer, options, EncodeRootHead(save));
        writer.WritePropertyName("vessels");
        writer.WriteStartArray();
        if (UsesBlueprintTable(save))
        {
            using var blueprints = new SaveBlueprintTable(options, images);
            using var rawItems = new LineItemWriter(options);
            foreach (VesselSnapshot vessel in save.Vessels)
            {
                // The vessel is written into rawItems at the writer's current depth, so its
                // indentation matches, and is then copied into the main writer.
                int index = blueprints.IndexOf(vessel.Blueprint);
                WriteVessel(rawItems.Begin(writer.CurrentDepth), null, vessel, images, index);
                rawItems.WriteTo(writer);
            }

            // The vessels array is closed before the blueprints array is opened, after every
            // vessel has been given its index.
            writer.WriteEndArray();
            if (blueprints.Count > 0)
            {
                writer.WritePropertyName("blueprints");
                writer.WriteStartArray();
                for (int i = 0; i < blueprints.Count; i++) rawItems.WriteRaw(writer, blueprints.Entry(i));
                writer.WriteEndArray();
            }
        }
        else
        {
            foreach (VesselSnapshot vessel in save.Vessels)
            {
                WriteVessel(rawSink, null, vessel, images);
                // Flushing after each vessel pushes its bytes to the stream before the next vessel
                // is written.
                writer.Flush();
            }

            writer.WriteEndArray();
        }

        // The launch blueprint follows the vessels (and any blueprints array), the same position
        // it has in EncodeRoot.
        BlueprintCodec.WriteBlueprint(rawSink, "launchBlueprint", save.LaunchBlueprint, images);
        writer.Flush();
        // The tail fields are built as a small tree and then streamed property by property.
        var tail = new JsonObject();
        EncodeRootTail(tail, save, images);
        WriteProperties(writer, options, tail);
        writer.WriteEndObject();
    }

    /// <summary>Streams root-tree properties without allocating a second Base64 string or copied
    /// node.</summary>
    private static void WriteProperties(Utf8JsonWriter writer, JsonSerializerOptions options, JsonObject fields)
    {
        foreach (var (name, node) in fields)
        {
            writer.WritePropertyName(name);
            // The restart checkpoint takes the ASCII fast path; arrays go element by element with
            // a flush after each, and other nodes are written whole.
            if (name == "authorityRestart" && node is JsonValue value && value.TryGetValue(out string? encoded))
                WriteAsciiString(writer, encoded, options.Encoder ?? JavaScriptEncoder.Default);
            else if (node is JsonArray array)
            {
                writer.WriteStartArray();
                foreach (JsonNode? element in array)
                {
                    if (element == null) writer.WriteNullValue();
                    else element.WriteTo(writer, options);
                    writer.Flush();
                }

                writer.WriteEndArray();
            }
            else if (node == null) writer.WriteNullValue();
            else node.WriteTo(writer, options);
            writer.Flush();
        }
    }

    /// <summary>Writes a string already known to be printable ASCII as one raw JSON value,
    /// escaping each character the way the given encoder would.</summary>
    private static void WriteAsciiString(Utf8JsonWriter writer, string text, System.Text.Encodings.Web.TextEncoder encoder)
    {
        // Escaped lengths are cached per ASCII character; 0 means not yet computed, since a real
        // length is always 1 or 6.
        Span<int> escapedLengths = stackalloc int[128];
        // The 2 counts the surrounding quotes. For three plain characters and one escaped
        // character, the total is 2 + 3 + 6 = 11 bytes.
        int length = 2;
        foreach (char character in text)
        {
            // Rejecting non-ASCII keeps the index inside the 128-entry table and means each
            // character is exactly one UTF-8 byte.
            if (character >= 128) throw new SavegameCodecException("Invalid authoritative restart encoding.");
            if (escapedLengths[character] == 0)
                escapedLengths[character] = EscapedLength(character, encoder);
            length += escapedLengths[character];
        }

        // The pool may hand back a larger array; only the first at bytes are used.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            int at = 0;
            buffer[at++] = (byte)'"';
            foreach (char character in text)
            {
                // Characters the encoder leaves alone are copied; all others become a six-byte
                // \uXXXX escape.
                if (escapedLengths[character] == 1) buffer[at++] = (byte)character;
                else
                {
                    buffer[at++] = (byte)'\\';
                    buffer[at++] = (byte)'u';
                    for (int shift = 12; shift >= 0; shift -= 4)
                        buffer[at++] = (byte)"0123456789ABCDEF"[(character >> shift) & 0xF];
                }
            }
            buffer[at++] = (byte)'"';
            // Input validation is skipped because the buffer was built as a complete quoted JSON
            // string.
            writer.WriteRawValue(buffer.AsSpan(0, at), skipInputValidation: true);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
        }
    }

    /// <summary>
    /// Control characters, quotes and backslashes are rejected outright. Any other character costs
    /// 1 byte if the encoder reports nothing to encode (a negative index) and 6 bytes otherwise.
    /// </summary>
    private static int EscapedLength(char character, System.Text.Encodings.Web.TextEncoder encoder)
    {
        if (character is < ' ' or '"' or '\\')
            throw new SavegameCodecException("Invalid authoritative restart encoding.");
        Span<byte> utf8 = stackalloc byte[1];
        utf8[0] = (byte)character;
        return encoder.FindFirstCharacterToEncodeUtf8(utf8) < 0 ? 1 : 6;
    }

    /// <summary>
    /// A MaxDepth of 0 in the serializer options is mapped to 64. SkipValidation stops the writer
    /// from checking the property/value sequence it is given.
    /// </summary>
    private static JsonWriterOptions WriterOptions(JsonSerializerOptions options) => new()
    {
        Encoder = options.Encoder,
        Indented = options.WriteIndented,
        IndentCharacter = options.IndentCharacter,
        IndentSize = options.IndentSize,
        NewLine = options.NewLine,
        MaxDepth = options.MaxDepth == 0 ? 64 : options.MaxDepth,
        SkipValidation = true
    };

    /// <summary>Builds the savegame as a JSON tree; the blueprint table is handed out when the
    /// schema keeps blueprints apart from their vessels.</summary>
    private static JsonObject EncodeRoot(Savegame save, out SaveBlueprintTable? table)
    {
        // The table is created only for schema 101 and above and is returned through the out
        // parameter, so Encode can dispose it.
        DecalImageTable images = BeginEncode(save);
        var vessels = new JsonArray();
        table = UsesBlueprintTable(save) ? new SaveBlueprintTable(JsonOptions.Indented(), images) : null;
        foreach (VesselSnapshot vessel in save.Vessels)
        {
            if (table == null) AotJson.Add(vessels, EncodeVessel(vessel, images));
            else
            {
                // With a table, each vessel is written through a node sink with its blueprint
                // index instead of being encoded with its blueprint inline.
                var sink = new JsonNodeSink();
                WriteVessel(sink, null, vessel, images, table.IndexOf(vessel.Blueprint));
                AotJson.Add(vessels, sink.Root);
            }
        }

        // The head goes first, followed by vessels, launchBlueprint and the tail; this insertion
        // order becomes the output order in Encode.
        JsonObject result = EncodeRootHead(save);
        result["vessels"] = vessels;
        result["launchBlueprint"] = BlueprintCodec.EncodeNode(save.LaunchBlueprint, images);
        EncodeRootTail(result, save, images);
        return result;
    }

    /// <summary>Runs preflight checks against the public savegame shape and creates the
    /// decal-image table only when the target schema can contain blueprint visuals.</summary>
    private static DecalImageTable BeginEncode(Savegame save)
    {
        // Checks run in this order, and the first one that fails throws before any encoding
        // starts.
        ValidateAuthorityRestart(save);
        ValidateWorldContent(save);
        ValidateTerrainGeneration(save);
        ValidateGravityState(save);
        return save.SchemaVersion < 69 ? null : new DecalImageTable();
    }

    /// <summary>
    /// These six head fields open the output in both the tree path and the streaming path.
    /// </summary>
    private static JsonObject EncodeRootHead(Savegame save) => new()
    {
        ["schemaVersion"] = save.SchemaVersion,
        ["name"] = save.Name,
        ["startBodyId"] = save.StartBodyId,
        ["simTime"] = save.SimTime,
        ["epochSimTime"] = save.EpochSimTime,
        ["activeVesselId"] = save.ActiveVesselId
    };
}
