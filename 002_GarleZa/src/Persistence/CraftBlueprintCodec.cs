using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;

namespace GarleZa.Persistence;

/// <summary>
/// JSON for a craft: the canonical <see cref="GridBlueprint"/> keys stay in
/// <see cref="BlueprintCodec"/>, while flight-program data lives under separate root keys, so a
/// reader that only understands the blueprint keys ignores them. <see cref="Decode"/> is strict;
/// <see cref="DecodeRecovering"/> keeps the rocket when its program cannot be used.
/// </summary>
public static class CraftBlueprintCodec
{
    /// <summary>
    /// Program data sits under its own root keys beside the blueprint keys, so a reader that only
    /// knows the blueprint keys skips it.
    /// </summary>
    private const string ProgramKey = "flightProgram";
    private const string ProgramArmedKey = "flightProgramArmed";

    /// <summary>Warning used when a program exists but cannot be represented by this build.</summary>
    public static readonly string UnreadableProgramWarning = Loc.Mark(
        "This rocket has a flight program this version can't read. It won't run, but it is kept unchanged when you save or rename the rocket");

    /// <summary>
    /// A readable program always wins: when Program is set, any UnreadableProgram on the craft is
    /// not written.
    /// </summary>
    public static string Encode(CraftBlueprint craft)
    {
        var root = BlueprintCodec.EncodeNode(craft.Blueprint);
        if (craft.Program != null)
        {
            root[ProgramKey] = FlightProgramCodec.EncodeNode(craft.Program);
            // Always encode the flag explicitly once there IS a program, so an explicit "false"
            // round-trips as false rather than falling back to the default.
            root[ProgramArmedKey] = craft.ProgramArmed;
            return root.ToJsonString(JsonOptions.Indented());
        }

        // No readable program. A rocket that has no program at all is written without the
        // program keys. An unreadable program is preserved byte-for-byte instead of being
        // deleted on its next save.
        return WriteWithRawProgram(root, craft.UnreadableProgram);
    }

    /// <summary>
    /// Returns null when the root is not an object or has no program key. The arm text is null only
    /// when the flag key is absent. Invalid JSON throws.
    /// </summary>
    public static PreservedFlightProgram? RawProgram(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty(ProgramKey, out var program))
        {
            return null;
        }
        return new PreservedFlightProgram(
            program.GetRawText(),
            document.RootElement.TryGetProperty(ProgramArmedKey, out var armed) ? armed.GetRawText() : null);
    }

    /// <summary>
    /// With nothing preserved, this is a plain indented write. Otherwise the preserved text
    /// replaces whatever node the program keys hold.
    /// </summary>
    public static string WriteWithRawProgram(JsonObject root, PreservedFlightProgram? preserved)
    {
        var options = JsonOptions.Indented();
        if (preserved is null)
        {
            return root.ToJsonString(options);
        }

        // Reserve the program keys in the object, then substitute the preserved source bytes for
        // them while writing, avoiding a JSON AST round trip of the corrupt program.
        if (!root.ContainsKey(ProgramKey))
        {
            // The key must exist for the loop below to reach it. An existing key keeps its
            // position, and a new one goes last.
            root[ProgramKey] = null;
        }
        if (preserved.ArmedJson is not null && !root.ContainsKey(ProgramArmedKey))
        {
            root[ProgramArmedKey] = null;
        }

        using var memory = new MemoryStream();
        using (var writer = new Utf8JsonWriter(memory, new JsonWriterOptions
        {
            Encoder = options.Encoder,
            Indented = options.WriteIndented,
            IndentCharacter = options.IndentCharacter,
            IndentSize = options.IndentSize,
            NewLine = options.NewLine,
        }))
        {
            writer.WriteStartObject();
            foreach (var (key, value) in root)
            {
                writer.WritePropertyName(key);
                if (key == ProgramKey)
                {
                    // Validation stays on, so the preserved text must still be exactly one
                    // well-formed JSON value or the write throws.
                    writer.WriteRawValue(preserved.ProgramJson, skipInputValidation: false);
                }
                else if (key == ProgramArmedKey && preserved.ArmedJson is not null)
                {
                    writer.WriteRawValue(preserved.ArmedJson, skipInputValidation: false);
                }
                else if (value is null)
                {
                    // This also covers a reserved arm key when the preserved program has no arm
                    // text.
                    writer.WriteNullValue();
                }
                else
                {
                    value.WriteTo(writer, options);
                }
            }
            writer.WriteEndObject();
        }
        // The writer is disposed, and so flushed, before this point. GetBuffer can be longer than
        // the data, so only Length bytes are decoded.
        return Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length);
    }

    /// <summary>
    /// Strict read: invalid JSON, a program that is not an object or cannot be decoded, a program
    /// that does not fit the craft, and a malformed arm flag all throw.
    /// </summary>
    public static CraftBlueprint Decode(string json, bool includeReferenceImage = true)
    {
        JsonObject root;
        try
        {
            root = JsonNode.Parse(json) as JsonObject
                ?? throw new CraftBlueprintCodecException("craft blueprint must be an object");
        }
        catch (Exception ex) when (ex is not CraftBlueprintCodecException)
        {
            throw new CraftBlueprintCodecException("invalid craft blueprint JSON", ex);
        }

        // The root is parsed first so that malformed JSON surfaces as CraftBlueprintCodecException
        // before the blueprint decoder sees it.
        var blueprint = BlueprintCodec.Decode(json, includeReferenceImage);
        // A JSON null program reads the same as an absent key: no program, and the craft counts as
        // armed.
        if (root[ProgramKey] is not null and not JsonObject)
        {
            throw new CraftBlueprintCodecException("flightProgram must be an object");
        }
        var program = root[ProgramKey] is JsonObject nested
            ? FlightProgramCodec.DecodeNode(nested)
            : null;
        if (program is not null)
        {
            FlightProgramCraftValidator.Validate(blueprint, program);
        }
        return new CraftBlueprint(
            blueprint,
            program,
            ProgramArmed: DecodeArmed(root, program));
    }

    /// <summary>
    /// Keeps the rocket when its flight program cannot be read or does not fit the craft; the
    /// problem is reported as the craft's program warning instead, and the program is disarmed.
    /// </summary>
    public static CraftBlueprint DecodeRecovering(string json, bool includeReferenceImage = true)
    {
        // Blueprint failures still throw. Only problems with the program are recovered.
        var blueprint = BlueprintCodec.Decode(json, includeReferenceImage);
        JsonObject root;
        try
        {
            root = JsonNode.Parse(json) as JsonObject
                ?? throw new CraftBlueprintCodecException("craft blueprint must be an object");
        }
        catch (Exception ex) when (ex is not CraftBlueprintCodecException)
        {
            throw new CraftBlueprintCodecException("invalid craft blueprint JSON", ex);
        }

        // Armed with no program matches DecodeArmed's default, so a strict and a recovering read
        // agree.
        if (root[ProgramKey] is null)
        {
            return new CraftBlueprint(blueprint, null, ProgramArmed: true);
        }

        // An unreadable program is dropped from the craft but kept as raw text; a readable program
        // that fails the craft-role check is kept, disarmed, with a warning.
        try
        {
            if (root[ProgramKey] is not JsonObject nested)
            {
                throw new CraftBlueprintCodecException("flightProgram must be an object");
            }
            var program = FlightProgramCodec.DecodeNode(nested);
            try
            {
                FlightProgramCraftValidator.Validate(blueprint, program);
                return new CraftBlueprint(
                    blueprint,
                    program,
                    ProgramArmed: DecodeArmed(root, program));
            }
            catch (ArgumentException validation)
            {
                // Decode/readability and craft-role coverage are distinct failure classes.
                return new CraftBlueprint(
                    blueprint,
                    program,
                    ProgramWarning: "Automation needs role review: " + validation.Message,
                    ProgramArmed: false);
            }
        }
        catch (Exception ex)
        {
            return new CraftBlueprint(
                blueprint,
                null,
                ProgramWarning: Loc.F("{0}: {1}", Loc.T(UnreadableProgramWarning), ex.Message),
                ProgramArmed: false,
                UnreadableProgram: RawProgram(json));
        }
    }

    /// <summary>
    /// Receiving an external file never keeps the nominator's automation authority. Valid or
    /// unreadable programs are parked disarmed (both authorities are cleared and the flag is
    /// written explicitly), while validation failures retain the explicitly disarmed program.
    /// </summary>
    public static CraftBlueprint DecodeImported(string json, bool includeReferenceImage = true)
    {
        var recovered = DecodeRecovering(json, includeReferenceImage);
        if (recovered.Program is null)
        {
            // A program the host could not read stays parked even if its (separate) arm flag would
            // have read true — never resurface that authority after an import round-trip.
            var cleared = recovered with { ProgramArmed = false };
            var preserved = recovered.UnreadableProgram;
            cleared.UnreadableProgram = preserved is null
                ? null
                : preserved with { ArmedJson = "false" };
            return cleared;
        }
        // A role-review warning from recovery is kept ahead of the generic paused message.
        return recovered with
        {
            ProgramArmed = false,
            ProgramWarning = recovered.ProgramWarning
                ?? Loc.T("Imported automation is paused until you review or arm it."),
        };
    }

    private static bool DecodeArmed(JsonObject root, object? program)
    {
        if (program is null)
        {
            return true;
        }
        var armedNode = root[ProgramArmedKey];
        // A missing key and a JSON null both count as absent here.
        if (armedNode is null)
        {
            // An absent flag defaults to armed.
            return true;
        }
        try
        {
            // Only a JSON boolean passes. A string "true" or a number throws.
            return armedNode.GetValue<bool>();
        }
        catch (Exception ex)
        {
            // A corrupt flag is rejected rather than read as armed.
            throw new CraftBlueprintCodecException("flightProgramArmed must be a boolean", ex);
        }
    }
}

public sealed class CraftBlueprintCodecException : Exception
{
    public CraftBlueprintCodecException(string message) : base(message)
    {
    }

    public CraftBlueprintCodecException(string message, Exception inner) : base(message, inner)
    {
    }
}
