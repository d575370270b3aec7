/*
 * Serialises a sparse terrain material edit field to a versioned byte record and rebuilds it. The
 * record holds a magic and version, spacing and radius bounds, and chunks of packed samples with
 * their chunk coordinates. It ends with a list of contour chunk coordinates. Encode and ReadRecord
 * walk this layout in the same order. TryDecode turns read or restore failures of two exception
 * types into a false result.
 */
using System;
using System.Buffers.Binary;
using System.IO;

using GarleZa.Core.Bodies;

namespace GarleZa.Net.Authority;

internal static class MaterialFieldCheckpointCodec
    {
        private const int Magic = 0x4D43_4652; private const int Version = 1;
        /// <summary>
        /// Each sample packs a little-endian ushort index followed by one density byte: 3 bytes.
        /// </summary>
        private const int BytesPerSample = sizeof(ushort) + sizeof(byte);
        /// <summary>
        /// 16 MiB cap, applied both to the writer and to the input length in ReadRecord.
        /// </summary>
        internal const int MaximumBytes = 16 * 1024 * 1024;

        internal static byte[] Encode(SparseMaterialEdit2D field) => Encode(field.CaptureCheckpoint());
        internal static byte[] Encode(MaterialFieldCheckpoint state)
        {
            var w = new CheckpointBinary.Writer(MaximumBytes, "terrain material field");
            w.Int(Magic); w.Int(Version); w.Double(state.SpacingMetres);
            w.Double(state.MinimumRadius); w.Double(state.MaximumRadius);
            w.Count(state.Chunks.Count);
            foreach (var chunk in state.Chunks)
            {
                w.Int(chunk.X); w.Int(chunk.Y);
                // Samples are packed into one blob per chunk; 2 samples give a 6-byte blob.
                var data = new byte[chunk.SampleIndices.Length * BytesPerSample];
                for (var i = 0; i < chunk.SampleIndices.Length; i++)
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(i * BytesPerSample), chunk.SampleIndices[i]);
                    data[i * BytesPerSample + sizeof(ushort)] = chunk.Densities[i];
                }
                w.Blob(data);
            }
            w.Count(state.ContourChunks.Count);
            foreach (var (x, y) in state.ContourChunks) { w.Int(x); w.Int(y); }
            return w.Finish();
        }

        /// <summary>
        /// InvalidDataException and ArgumentException from reading or RestoreCheckpoint give false
        /// with field null; other exception types propagate.
        /// </summary>
        internal static bool TryDecode(ReadOnlySpan<byte> bytes, Func<Core.Maths.Vec2D, double> baseDensity, out SparseMaterialEdit2D? field)
        {
            field = null;
            try { field = SparseMaterialEdit2D.RestoreCheckpoint(ReadRecord(bytes), baseDensity); return true; }
            catch (InvalidDataException) { return false; }
            catch (ArgumentException) { return false; }
        }

        internal static MaterialFieldCheckpoint ReadRecord(ReadOnlySpan<byte> bytes)
        {
            // A length outside 40 bytes to 16 MiB is rejected before parsing begins.
            if (bytes.Length < 40 || bytes.Length > MaximumBytes) throw new InvalidDataException("Invalid terrain checkpoint length.");
            var r = new CheckpointBinary.Reader(bytes);
            if (r.Int() != Magic || r.Int() != Version) throw new InvalidDataException("Invalid terrain checkpoint record.");
            var metres = r.Double(); var minimum = r.Double(); var maximum = r.Double();
            var count = r.Count(12);
            // At most 4096 chunks are accepted.
            if (count > 4096) throw new InvalidDataException("Invalid terrain checkpoint record.");
            var chunks = new MaterialEditChunk2D[count];
            for (var i = 0; i < count; i++)
            {
                var x = r.Int(); var y = r.Int();
                var packed = r.Blob(MaximumBytes / 4);
                // A blob must hold whole samples, at most 1024: 6 bytes gives 2 samples, while 7
                // bytes is rejected.
                if (packed.Length % BytesPerSample != 0 || packed.Length / BytesPerSample > 1024)
                    throw new InvalidDataException("Invalid terrain checkpoint record.");
                var indices = new ushort[packed.Length / BytesPerSample];
                var densities = new byte[indices.Length];
                for (var j = 0; j < indices.Length; j++)
                {
                    indices[j] = BinaryPrimitives.ReadUInt16LittleEndian(packed.Slice(j * BytesPerSample));
                    densities[j] = packed[j * BytesPerSample + sizeof(ushort)];
                }
                chunks[i] = new() { X = x, Y = y, SampleIndices = indices, Densities = densities };
            }
            var contourCount = r.Count(8);
            var contours = new (int, int)[contourCount];
            for (var i = 0; i < contourCount; i++) contours[i] = (r.Int(), r.Int());
            // Trailing bytes after the contour list reject the record.
            if (!r.Finished) throw new InvalidDataException("Invalid terrain checkpoint record.");
            // Spacing and radii are not range-checked here.
            return new() { SpacingMetres = metres, MinimumRadius = minimum, MaximumRadius = maximum,
                Chunks = chunks, ContourChunks = contours };
        }
    }
