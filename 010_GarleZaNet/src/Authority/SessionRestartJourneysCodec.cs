/*
 * Turns a list of held restart journey checkpoints into bytes and back. Encode always writes the
 * current layout: a magic number, version 3, a record count, then each record's owner key, source
 * system id, clock, suspended flag and payload. Decode also reads older layouts. Streams without
 * the magic are treated as version 0. For versions below 3, fields that the current record no
 * longer keeps are read and discarded.
 */
namespace GarleZa.Net.Authority;

/// <summary>
/// Encodes and decodes the held restart journey records, still reading the
/// older record layouts.
/// </summary>
internal static class SessionRestartJourneysCodec
{
    private const int MetadataMagic = 0x4D4A4652;
    private const int Version = 3;
    internal const int MaximumRecords = 64;
    internal static byte[] Encode(IReadOnlyList<RestartJourneyCheckpoint> journeys)
    {
        // Encode applies the same cap that Decode enforces, so it never writes records that Decode
        // would reject.
        if (journeys.Count > MaximumRecords) throw new InvalidDataException("Too many held journeys.");
        var writer = new CheckpointBinary.Writer(67108864, "journeys", 524288);
        writer.Int(MetadataMagic);
        writer.Int(Version);
        writer.Count(journeys.Count, null);
        foreach (var j in journeys)
        {
            writer.String(j.OwnerKey, 4096);
            writer.String(j.SourceSystemId, 4096);
            // The unsigned clock is stored as its signed bit pattern, and Decode casts it back to
            // ulong, so large clocks round-trip.
            writer.Long((long)j.Clock);
            writer.Bool(j.Suspended);
            writer.Blob(j.Payload);
        }
        return writer.Finish();
    }
    internal static IReadOnlyList<RestartJourneyCheckpoint> Decode(ReadOnlySpan<byte> bytes)
    {
        var reader = new CheckpointBinary.Reader(bytes, 524288);
        var first = reader.Int();
        // A stream without the magic starts directly with its record count. For example, a leading
        // 2 means a version 0 stream holding two records.
        var hasMetadata = first == MetadataMagic;
        var version = hasMetadata ? reader.Int() : 0;
        // Version 0 can only come from the layout without the magic. A stream with the magic and a
        // version above 3 or below 0 is rejected.
        if (version is < 0 or > Version) throw new InvalidDataException("Unsupported journey records.");
        var count = hasMetadata ? reader.Count(1) : first;
        if (count is < 0 or > MaximumRecords) throw new InvalidDataException("Too many held journeys.");
        var journeys = new List<RestartJourneyCheckpoint>(count);
        for (var i = 0; i < count; i++)
        {
            var ownerKey = reader.RequiredString();
            var sourceSystemId = reader.RequiredString();
            var clock = (ulong)reader.Long();
            if (version >= 3)
            {
                var suspended = reader.Bool();
                journeys.Add(new(ownerKey, sourceSystemId, clock, suspended, reader.Blob(8388608).ToArray()));
                continue;
            }
            // Versions before 3 store four doubles and a blob before the payload. These are read
            // only to move the reader forward and are then dropped.
            for (var ignored = 0; ignored < 4; ignored++) reader.Double();
            reader.Blob(4194304);
            var payload = reader.Blob(8388608).ToArray();
            // Only versions 1 and 2 carry a flag that may be followed by an extra blob, which is
            // skipped. Version 0 has neither.
            if (hasMetadata && reader.Bool()) reader.Blob(4194304);
            // Version 0 and 1 records have no suspended flag, so they decode as not suspended.
            var suspendedLegacy = version >= 2 && reader.Bool();
            journeys.Add(new(ownerKey, sourceSystemId, clock, suspendedLegacy, payload));
        }
        // Any unread bytes after the last record make the whole stream invalid.
        if (!reader.Finished) throw new InvalidDataException("Trailing journey bytes.");
        return journeys;
    }
}
