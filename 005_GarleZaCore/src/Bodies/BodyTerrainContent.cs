using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Canonical content identity for body terrain, shared by generation validation and save state.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="SemanticallyEquals"/> compares two states by their fingerprints, every member
/// compared exactly, never a tolerance; one byte of difference is a different terrain. The
/// fingerprint covers the owning <see cref="BodyTerrainCheckpoint.BodyId"/>, the parent, the
/// craters and digs, and the material changes.
/// </para>
/// </remarks>
internal static class BodyTerrainContent
{
    /// <summary>
    /// The version of the <see cref="Fingerprint"/> layout itself.
    /// </summary>
    internal const int FingerprintVersion = 1;

    /// <summary>
    /// Whether the two states have the same fingerprint.
    /// </summary>
    internal static bool SemanticallyEquals(BodyTerrainCheckpoint left, BodyTerrainCheckpoint right)
        => Fingerprint(left) == Fingerprint(right);

    /// <summary>
    /// A SHA-256 over the canonical little-endian encoding of the terrain state, as hex.
    /// </summary>
    internal static string Fingerprint(BodyTerrainCheckpoint state)
    {
        // A null state throws rather than hashing as empty.
        ArgumentNullException.ThrowIfNull(state);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var w = new FingerprintWriter(hash);

        // The domain tag keeps these hashes apart from any other content hashed with SHA-256.
        w.String("GarleZa.BodyTerrainContent");
        // A layout change must bump this, so that older fingerprints never match newer ones.
        w.Int(FingerprintVersion);
        w.String(state.BodyId);
        w.String(state.ParentId);

        var craters = state.Craters;
        // This presence flag keeps null craters distinct from an empty crater set.
        w.Int(craters is null ? 0 : 1);
        if (craters is not null)
        {
            w.Int(craters.DigSampleCount);
            w.Double(craters.DepressionBound);
            w.Int(craters.Craters.Count);
            // Lists are hashed in order, so the same craters reordered give a different
            // fingerprint.
            foreach (var crater in craters.Craters)
            {
                w.Double(crater.CentreAngle);
                w.Double(crater.HalfWidthRad);
                w.Double(crater.DepthMetres);
            }

            w.Int(craters.Digs.Count);
            foreach (var dig in craters.Digs)
            {
                w.Double(dig.StepRad);
                w.Double(dig.StartAngle);
                w.Double(dig.MaximumDepth);
                w.Double(dig.MaximumVoidFloor);
                w.Int(dig.VoidCount);
                w.Double(dig.MaximumAdjacentStep);

                w.Int(dig.Depths.Count);
                foreach (var depth in dig.Depths)
                    w.Double(depth);

                // A count of -1 marks a null list, kept distinct from an empty one (0).
                w.Int(dig.VoidBands?.Count ?? -1);
                if (dig.VoidBands is not null)
                {
                    foreach (var band in dig.VoidBands)
                    {
                        // The same null marker is used per band.
                        w.Int(band?.Length ?? -1);
                        if (band is not null)
                            foreach (var top in band)
                                w.Double(top);
                    }
                }
            }
        }

        // An untouched field folds to null, so a missing field and an empty one fingerprint alike.
        var material  = IsUntouched(state.Material) ? null : state.Material;
        var touched   = material is not null;
        w.Int(touched ? 1 : 0);
        if (material is not null)
        {
            // SeabedRadius is only hashed here, so it changes nothing while the material is
            // untouched.
            w.Double(state.SeabedRadius);
            w.Double(material.SpacingMetres);
            w.Double(material.MinimumRadius);
            w.Double(material.MaximumRadius);

            w.Int(material.Chunks.Count);
            foreach (var chunk in material.Chunks)
            {
                w.Int(chunk.X);
                w.Int(chunk.Y);
                // Length-prefixing the indices keeps the two unequal-shape arrays from aliasing
                // one another; the densities are one byte each, appended raw.
                w.Int(chunk.SampleIndices.Length);
                foreach (var index in chunk.SampleIndices) w.Int(index);
                w.Int(chunk.Densities.Length);
                hash.AppendData(chunk.Densities);
            }

            w.Int(material.ContourChunks.Count);
            foreach (var (x, y) in material.ContourChunks)
            {
                w.Int(x);
                w.Int(y);
            }
        }

        // The result is 64 uppercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// A missing field, or one with no chunks, no contour chunks, an infinite minimum radius and a
    /// zero maximum radius, holds no material changes and folds to <c>null</c>.
    /// </summary>
    private static bool IsUntouched(MaterialFieldCheckpoint? field)
        => field is null
        || (field.Chunks.Count == 0 && field.ContourChunks.Count == 0
            && double.IsPositiveInfinity(field.MinimumRadius)
            && BitConverter.DoubleToInt64Bits(field.MaximumRadius) == 0);

    /// <summary>
    /// Every write goes straight into the shared hash, and the writer holds no other state.
    /// </summary>
    private readonly struct FingerprintWriter(IncrementalHash hash)
    {
        internal void Int(int value)
        {
            Span<byte> bytes = stackalloc byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            hash.AppendData(bytes);
        }

        internal void Double(double value)
        {
            Span<byte> bytes = stackalloc byte[sizeof(long)];
            // The raw bits are hashed, so 0.0 and -0.0 differ, as do distinct NaN payloads.
            BinaryPrimitives.WriteInt64LittleEndian(bytes, BitConverter.DoubleToInt64Bits(value));
            hash.AppendData(bytes);
        }

        internal void String(string? value)
        {
            // A null string writes -1, a length that no real string can have.
            if (value is null) { Int(-1); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            Int(bytes.Length);
            hash.AppendData(bytes);
        }
    }
}
