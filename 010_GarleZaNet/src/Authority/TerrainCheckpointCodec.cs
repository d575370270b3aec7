/*
 * Saves the terrain edit overlay of every body in a SolarSystem: optional crater records and
 * material fields with seabed radius. A header pins the scale length factor, terrain generation
 * and sun id. Decoding checks that header against a receiver system and matches records to
 * receiver bodies in order. Bodies missing from the stream are filled from the baseline or the
 * receiver. With no shared baseline the receiver restores all bodies. With a shared baseline every
 * body's edits must equal the baseline's, and only the terrain versions are taken from the data.
 */
namespace GarleZa.Net.Authority;

using Core.Bodies;
using System.IO;

/// <summary>Exact, versioned persistence for every body's independent surface edit overlay.</summary>
internal static class TerrainCheckpointCodec
{
    /// <summary>
    /// Decoding accepts only this exact magic and version.
    /// </summary>
    private const int Magic = 0x45434652, Version = 1;
    /// <summary>
    /// 64 MiB caps the whole checkpoint. Each nested crater or material blob is read with a 16 MiB
    /// cap.
    /// </summary>
    internal const int MaximumBytes = 64 * 1024 * 1024;

    internal static byte[] Encode(SolarSystem system)
    {
        int bodies = system.Bodies.Count;
        // TryDecode applies the same bounds of 1 to 1024 bodies.
        if (bodies < 1 || bodies > 1024) throw new InvalidDataException("Terrain checkpoint body limit exceeded.");
        CheckpointBinary.Writer writer = new(MaximumBytes, "terrain");
        writer.Int(Magic); writer.Int(Version);
        writer.Double(system.Scale.LengthFactor); writer.Int((int)system.TerrainGeneration);
        writer.String(system.Sun.Id); writer.Count(system.Bodies.Count);
        foreach (CelestialBody body in system.Bodies)
        {
            BodyTerrainCheckpoint checkpoint = body.CaptureTerrainCheckpoint();
            writer.String(checkpoint.BodyId); writer.String(checkpoint.ParentId);
            writer.Int(checkpoint.TerrainVersion);
            // A presence flag comes before each optional blob. The decoder reads the flag to know
            // whether a blob follows.
            writer.Bool(checkpoint.Craters != null);
            if (checkpoint.Craters != null) writer.Blob(CraterTerrainCheckpointCodec.Encode(checkpoint.Craters));
            writer.Bool(checkpoint.Material != null);
            if (checkpoint.Material != null)
            {
                // Seabed radius is written only alongside a material field.
                writer.Double(checkpoint.SeabedRadius);
                writer.Blob(MaterialFieldCheckpointCodec.Encode(checkpoint.Material));
            }
        }
        return writer.Finish();
    }

    internal static bool TryDecode(ReadOnlySpan<byte> bytes, SolarSystem receiver, out SolarSystem system, SolarSystem? sharedBaseline = null)
    {
        system = null!;
        if (bytes.Length > MaximumBytes) return false;
        try
        {
            CheckpointBinary.Reader reader = new(bytes);
            // Every header field must match the receiver exactly, the length factor by exact
            // double equality. Any mismatch returns false rather than throwing.
            if (reader.Int() != Magic || reader.Int() != Version
                || reader.Double() != receiver.Scale.LengthFactor || reader.Int() != (int)receiver.TerrainGeneration
                || reader.RequiredString() != receiver.Sun.Id) return false;
            int count = reader.Count(14);
            // The stream may hold fewer bodies than the receiver, but never more.
            if (count < 1 || count > 1024 || count > receiver.Bodies.Count) return false;
            BodyTerrainCheckpoint[] bodies = new BodyTerrainCheckpoint[receiver.Bodies.Count];
            int receiverIndex = 0;
            for (int i = 0; i < count; i++)
            {
                string id = reader.RequiredString(), parent = reader.String();
                int version = reader.Int();
                // Records must follow receiver body order. For receiver bodies [X, Y, Z] and
                // records for X and Z, Y's slot is filled from sharedBaseline, or from the
                // receiver when there is none.
                while (receiverIndex < receiver.Bodies.Count && receiver.Bodies[receiverIndex].Id != id)
                    bodies[receiverIndex] = (sharedBaseline ?? receiver).Bodies[receiverIndex++].CaptureTerrainCheckpoint();
                // An unknown, out-of-order or repeated id runs the search off the end and fails.
                // The parent id must match too.
                if (receiverIndex == receiver.Bodies.Count || parent != receiver.Bodies[receiverIndex].Parent?.Id) return false;
                CraterTerrainCheckpoint? craters = reader.Bool()
                    ? CraterTerrainCheckpointCodec.ReadRecord(reader.Blob(16 * 1024 * 1024))
                    : null;
                // Seabed stays 0 when the body has no material record.
                MaterialFieldCheckpoint? material = null; double seabed = 0;
                if (reader.Bool()) { seabed = reader.Double(); material = MaterialFieldCheckpointCodec.ReadRecord(reader.Blob(16 * 1024 * 1024)); }
                bodies[receiverIndex++] = new BodyTerrainCheckpoint
                {
                    BodyId = id, ParentId = parent, TerrainVersion = version,
                    Craters = craters, Material = material, SeabedRadius = seabed
                };
            }
            // Receiver bodies after the last record are filled the same way.
            for (; receiverIndex < receiver.Bodies.Count; receiverIndex++)
                bodies[receiverIndex] = (sharedBaseline ?? receiver).Bodies[receiverIndex].CaptureTerrainCheckpoint();
            if (!reader.Finished) return false;
            // With no baseline, the receiver rebuilds a system from the full per-body array.
            if (sharedBaseline == null)
                system = receiver.RestoreTerrainCheckpoint(bodies);
            else
            {
                // The baseline path needs a baseline sharing the receiver's definition.
                if (!sharedBaseline.SharesDefinition(receiver)) return false;
                int[] versions = new int[bodies.Length];
                for (int i = 0; i < bodies.Length; i++)
                {
                    BodyTerrainCheckpoint held = bodies[i], baseline = sharedBaseline.Bodies[i].CaptureTerrainCheckpoint();
                    // A material field with no chunks counts as unedited, so an empty field and an
                    // absent one compare equal.
                    MaterialFieldCheckpoint? heldMaterial = EditedMaterial(held), baselineMaterial = EditedMaterial(baseline);
                    if (held.BodyId != baseline.BodyId || held.ParentId != baseline.ParentId || (held.Craters == null) != (baseline.Craters == null)
                        || (heldMaterial == null) != (baselineMaterial == null)) return false;
                    // Craters are compared by re-encoding both sides and matching the bytes.
                    if (held.Craters != null && !CraterTerrainCheckpointCodec.Encode(held.Craters).AsSpan().SequenceEqual(CraterTerrainCheckpointCodec.Encode(baseline.Craters!))) return false;
                    // The seabed radius is compared by bit pattern, so 0.0 and -0.0 differ.
                    if (heldMaterial != null && (BitConverter.DoubleToInt64Bits(held.SeabedRadius) != BitConverter.DoubleToInt64Bits(baseline.SeabedRadius) || !MaterialFieldCheckpointCodec.Encode(heldMaterial).AsSpan().SequenceEqual(MaterialFieldCheckpointCodec.Encode(baselineMaterial!)))) return false;
                    // Only the terrain version comes from the stream, since the edits were proven
                    // equal to the baseline's.
                    versions[i] = held.TerrainVersion;
                }
                // The new system is built from the baseline's terrain state plus the decoded
                // versions.
                system = sharedBaseline.CaptureTerrainState().CreateSystem(versions);
            }
            return true;
        }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
    }

    private static MaterialFieldCheckpoint? EditedMaterial(BodyTerrainCheckpoint body)
        => body.Material is { Chunks: { Count: > 0 } } material ? material : null;
}
