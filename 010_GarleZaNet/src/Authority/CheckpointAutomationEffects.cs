/*
 * Saves and restores the restart logs of program runners found in a checkpoint reference list.
 * Encode writes the runner count, then for each runner its reference id and a nested blob filled
 * by VisitRestartLog. Decode requires the same runner count among the reader's objects and
 * strictly rising ids. It also requires each blob to be read to its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Closed restart effects for state held outside the admitted producer object.</summary>
internal static class CheckpointAutomationEffects
{
    /// <summary>
    /// Counts ProgramRunner and FlightProgramRunner entries; Encode writes this number and Decode
    /// checks the stored count against it.
    /// </summary>
    private static int Count(IReadOnlyList<object> objects)
    {
        int count = 0;
        foreach (object value in objects)
            if (value is ProgramRunner or FlightProgramRunner) count++;
        return count;
    }

    internal static byte[] Encode(CheckpointReferences.Writer references, out int elements)
    {
        var writer = new CheckpointBinary.Writer(4 * 1024 * 1024, "restart effects", 512 * 1024);
        writer.Count(Count(references.Objects));
        for (int i = 0; i < references.Objects.Count; i++)
        {
            object value = references.Objects[i];
            if (value is not ProgramRunner and not FlightProgramRunner) continue;
            // The id is the list position plus one, so the first object is id 1.
            writer.Int(i + 1);
            var effect = new CheckpointBinary.Writer(4 * 1024 * 1024, "restart effects log", 512 * 1024);
            Visit(value, new CheckpointStateArchive.Writer(effect, references));
            // Each log's elements are charged to the outer writer before its blob is appended.
            writer.IncludeElements(effect.ElementCount);
            writer.Blob(effect.Finish());
        }
        elements = writer.ElementCount;
        return writer.Finish();
    }

    internal static int Decode(ReadOnlySpan<byte> bytes, CheckpointReferences.Reader references)
    {
        var reader = new CheckpointBinary.Reader(bytes, 512 * 1024);
        int count = reader.Count(8);
        // A count that differs from the number of runners among the reader's objects means a log
        // is missing or extra.
        if (count != Count(references.Objects)) throw new InvalidDataException("Incomplete restart program logs.");
        int previousId = 0;
        for (int i = 0; i < count; i++)
        {
            int id = reader.Int();
            // Ids must rise strictly; 3 followed by 3, or by 2, throws.
            if (id <= previousId) throw new InvalidDataException("Duplicate or unordered restart program logs.");
            previousId = id;
            object? value = references.Resolve<object>(id);
            if (value == null) throw new InvalidDataException("Missing restart program.");
            var archive = new CheckpointStateArchive.Reader(reader.Blob(4 * 1024 * 1024).ToArray(), references);
            Visit(value, archive);
            // Each log blob must be consumed exactly.
            if (!archive.Finished) throw new InvalidDataException("Trailing restart program log data.");
            reader.IncludeElements(archive.ElementCount);
        }
        // Bytes after the last log throw.
        if (!reader.Finished) throw new InvalidDataException("Trailing restart effects data.");
        return reader.ElementCount;
    }

    private static void Visit(object value, StateCheckpointArchive archive)
    {
        // Other types throw, so an id that resolves to a non-runner object fails on read.
        if (value is ProgramRunner program) program.VisitRestartLog(archive);
        else if (value is FlightProgramRunner flight) flight.VisitRestartLog(archive);
        else throw new InvalidDataException("Restart effects require a program runner.");
    }
}
