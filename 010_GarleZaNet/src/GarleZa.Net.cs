/*
 * Serialises a simulation world into a versioned binary envelope and restores it again. Encode
 * turns each vessel into a savegame source, converts the world to savegame text and writes a fixed
 * header, the craft ids and the UTF-8 payload. Decode checks that layout in the same order and
 * collects the ids into a set. It then passes the text and that set to the persistence layer for
 * restoration, so both methods must write and read fields in identical order and widths.
 */
using System.Text;

namespace GarleZa.Net;

/// <summary>
/// Point-in-time world state for a network journey: a binary header listing
/// the craft ids, followed by the savegame text of the world.
/// </summary>
internal static class JourneyWorldCodec
{
    const uint Magic = 0x4A424652;
    const int Version = 1;
    internal const int MaximumBytes = 8 * 1024 * 1024;
    /// <summary>
    /// No byte-order mark is written, and invalid byte sequences throw instead of being replaced,
    /// so corrupt payload text fails decoding.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);

    internal static byte[] Encode(GarleZa.Core.Sim.WorldState world)
    {
        var inputs = new List<GarleZa.Persistence.SaveVesselSource>(
            world.Vessels.Count);
        foreach (var vessel in world.Vessels)
            inputs.Add(new GarleZa.Persistence.SaveVesselSource(world, vessel,
                double.IsNaN(vessel.TimelineTime) ? world.SimTime : vessel.TimelineTime));
        var envelope = GarleZa.Persistence.SavegameAdapter.EnvelopeOf(
            world, "journey");
        var save = GarleZa.Persistence.SavegameAdapter.ToSavegame
            (world, inputs, world.RopePairs, envelope.Name, envelope.StartBodyId,
             envelope.LaunchBlueprint, envelope.StartStructureId, true, false,
             null, false, null, true);
        // Fewer saved vessels than world vessels means the savegame conversion dropped some, and
        // the capture is refused rather than sent incomplete.
        if (save.Vessels.Count < world.Vessels.Count)
            throw new InvalidDataException("Journey capture omitted craft.");
        var payload = Utf8.GetBytes(GarleZa.Persistence.SavegameCodec.Encode(save));
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Utf8, true))
        {
            writer.Write(Magic); writer.Write(Version);
            // Reserved fields.
            writer.Write(0UL); writer.Write(0UL); writer.Write(0UL);
            writer.Write(0d); writer.Write(0d);
            writer.Write(world.Vessels.Count);
            foreach (var vessel in world.Vessels) writer.Write(vessel.Id);
            writer.Write(payload.Length); writer.Write(payload);
            // The limit is checked on the finished buffer and matches the bound that Decode
            // enforces on input.
            if (memory.Length > MaximumBytes)
                throw new InvalidDataException("Journey exceeds the payload limit.");
            return memory.ToArray();
        }
    }

    internal static GarleZa.Core.Sim.WorldState Decode
        (byte[] payload, GarleZa.Core.Sim.WorldState content, bool stored = false)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // 56 bytes is the smallest valid envelope: magic 4, version 4, three reserved longs 24,
        // two reserved doubles 16, craft count 4 and payload length 4, with no ids and an empty
        // payload.
        if (payload.Length > MaximumBytes || payload.Length < 56)
            throw new InvalidDataException("Invalid journey payload length.");
        using var memory = new MemoryStream(payload, false);
        using var reader = new BinaryReader(memory, Utf8);
        if (reader.ReadUInt32() != Magic || reader.ReadInt32() != Version)
            throw new InvalidDataException("Unsupported journey format.");
        reader.ReadUInt64(); reader.ReadUInt64(); reader.ReadUInt64();
        reader.ReadDouble(); reader.ReadDouble();
        int count = reader.ReadInt32();
        if (count < 0 || count > 4 * 1024 * 1024) throw new InvalidDataException("Invalid journey craft count.");
        var expected = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
            // An id appearing twice would make the payload ambiguous.
            if (!expected.Add(reader.ReadString()))
                throw new InvalidDataException("Duplicate journey craft.");
        int length = reader.ReadInt32();
        // The declared payload length must exactly equal the bytes left, so both truncation and
        // trailing data are rejected.
        if (length != memory.Length - memory.Position)
            throw new InvalidDataException("Truncated journey payload.");
        var restored = GarleZa.Persistence.SavegameAdapter.RestoreNetworkJourney
            (GarleZa.Persistence.SavegameCodec.DecodeNetworkJourney
                (Utf8.GetString(reader.ReadBytes(length)), expected), content, expected, stored);
        restored.SharedWorld = true; restored.PrivateTimeline = true;
        restored.PrivateInterstellarAuthority = true;
        return restored;
    }
}
