/*
 * Snapshots and restores the state of automation runners and guidance tasks through the shared
 * checkpoint archive. One Visit dispatcher drives reference collection, writing and reading, so
 * all three passes walk an object in the order its own VisitCheckpoint defines. Encoded data
 * starts with a magic and schema version. Restore accepts versions 2 to 12 and makes the read
 * version available to the types before they read.
 */
using System.IO;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Versioned snapshot/restore for closed automation state roots.</summary>
internal static class AutomationCheckpointCodec
{
    /// <summary>
    /// Same numeric value as the admitted envelope magic, but written here through the checkpoint
    /// writer rather than as a raw header field.
    /// </summary>
    private const int Magic = 0x41434652;
    private const int Version = 12;
    private const int OldestReadableVersion = 2;

    internal static void CollectReferences(object value, CheckpointReferences.Writer references)
    {
        Visit(value, new CheckpointStateArchive.Collector(references));
    }

    internal static byte[] Encode(object value, CheckpointReferences.Writer references,
        CheckpointBinary.Writer? enclosing = null)
    {
        var writer = new CheckpointBinary.Writer(maximumBytes: 4 * 1024 * 1024,
            section: "automation", maximumElements: 512 * 1024);
        writer.Int(Magic); writer.Int(Version);
        Visit(value, new CheckpointStateArchive.Writer(writer, references));
        // The nested writer's element count is added to the enclosing writer, so the outer element
        // budget covers this section too.
        enclosing?.IncludeElements(writer.ElementCount);
        return writer.Finish();
    }

    internal static int Restore(object target, byte[] bytes, CheckpointReferences.Reader references)
    {
        // 8 bytes is the smallest length that can hold the magic and the version.
        if (bytes.Length < 8 || bytes.Length > 4 * 1024 * 1024)
            throw new InvalidDataException("Invalid automation checkpoint length.");
        var reader = new CheckpointStateArchive.Reader(bytes, references);
        if (reader.Integer(0) != Magic)
            throw new InvalidDataException("Invalid automation checkpoint schema.");
        int schemaVersion = reader.Integer(0);
        if (schemaVersion < OldestReadableVersion || schemaVersion > Version)
            throw new InvalidDataException("Invalid automation checkpoint schema.");
        // Set before Visit so the visited type can read fields according to the version that wrote
        // them, back to version 2.
        reader.SchemaVersion = schemaVersion;
        Visit(target, reader);
        // Bytes left over after the type finishes reading throw, so a payload meant for a
        // different type or layout cannot pass silently.
        if (!reader.Finished)
            throw new InvalidDataException("Trailing automation checkpoint data.");
        // Returns the number of elements read, including any nested ones the reader counted.
        return reader.ElementCount;
    }

    private static void Visit(object value, StateCheckpointArchive archive)
    {
        switch (value)
        {
            case ProgramRunner program:
                program.VisitCheckpoint(archive);
                break;
            case FlightProgramRunner flight:
                flight.VisitCheckpoint(archive);
                break;
            case CircularizeTask circularize:
                circularize.VisitCheckpoint(archive);
                break;
            case ExecuteBurnTask execute:
                execute.VisitCheckpoint(archive);
                break;
            case AscentProfileTask ascent:
                ascent.VisitCheckpoint(archive);
                break;
            case PoweredLandingTask landing:
                landing.VisitCheckpoint(archive);
                break;
            case GarleZa.Core.Sim.TransferLandingGuidance guidance:
                guidance.VisitCheckpoint(archive);
                break;
            case AutoVoyageTask voyage:
                voyage.VisitCheckpoint(archive);
                break;
            // Any other runtime type throws InvalidDataException, whether writing, collecting or
            // reading.
            default:
                throw new InvalidDataException("Unsupported checkpoint automation.");
        }
    }
}
