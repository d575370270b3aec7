/*
 * Packs a visual alpha geometry (an optional hull, an optional mask of regions and holes with one
 * side flag per ring, and texture regions) into a binary file. The file has a fixed header, then a
 * length-prefixed body. Encode writes the body, then the header: magic bytes, version, body
 * length, a 32-byte key from a 64-character hex string, and a SHA-256 of the body. Decode checks
 * each header field in turn, then reads the body under one shared vertex budget. Encode returns
 * its bytes only after Decode accepts them.
 */
using System.Security.Cryptography;
using System.Text;
using GarleZa.Core.Assets;
using GarleZa.Core.Maths;

namespace GarleZa.Persistence;

public static class VisualAlphaGeometryCodec
{
    public const int Version = 1;
    public const int MaxFileBytes = 8 * 1024 * 1024;
    public const int MaxVertices = 262144, MaxPolygons = 32768;
    /// <summary>
    /// 80 = 8 magic bytes + 4 version + 4 body length + 32 key bytes + 32 checksum bytes; the
    /// checksum covers everything after these bytes.
    /// </summary>
    private const int HeaderBytes = 80;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RFALPHA1");
    /// <summary>
    /// Throws InvalidDataException for a key that is not 64 hex characters, for side-flag arrays
    /// whose length differs from their polygon count, and for a body over MaxFileBytes -
    /// HeaderBytes.
    /// </summary>
    public static byte[] Encode(string key, VisualAlphaGeometry geometry)
    {
        var keyBytes = ReadKey(key);
        using var payload = new MemoryStream();
        using (var writer = new BinaryWriter(payload, Encoding.UTF8, true))
        {
            // BinaryWriter stores a bool as a single 0 or 1 byte, and ReadFlag rejects any other
            // value.
            writer.Write(geometry.Hull != null);
            if (geometry.Hull != null) WritePoints(writer, geometry.Hull);
            writer.Write(geometry.Mask != null);
            if (geometry.Mask is { } mask)
            {
                // Each list of polygons is followed by its side flags, and the flags carry no
                // count of their own: the reader reuses the polygon count it has just read.
                WritePolygons(writer, mask.Regions); WriteSides(writer, mask.KeepLeft, mask.Regions.Length);
                WritePolygons(writer, mask.Holes); WriteSides(writer, mask.HoleKeepLeft, mask.Holes.Length);
            }
            WritePolygons(writer, geometry.TextureRegions);
        }
        var body = payload.ToArray();
        // Keeps header plus body within the MaxFileBytes that Decode enforces on the whole array.
        if (body.Length > MaxFileBytes - HeaderBytes) throw new InvalidDataException("Visual alpha geometry is too large.");
        var checksum = SHA256.HashData(body);
        using var output = new MemoryStream(HeaderBytes + body.Length);
        using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
        {
            writer.Write(Magic); writer.Write(Version); writer.Write(body.Length); writer.Write(keyBytes);
            writer.Write(checksum); writer.Write(body);
        }
        var encoded = output.ToArray();
        // Encode itself does not check vertex counts, polygon counts or coordinates. This decode
        // does: it requires at least 3 points per ring, finite coordinates within float range, and
        // the polygon and total vertex limits. Geometry that breaks any of these throws here, so
        // no bytes are returned that Decode would refuse.
        Decode(encoded, key);
        return encoded;
    }
    public static VisualAlphaGeometry Decode(byte[] bytes, string expectedKey)
    {
        // The length check comes first, so every later fixed-size header read has 80 bytes to work
        // with.
        if (bytes.Length is < HeaderBytes or > MaxFileBytes) throw new InvalidDataException("Invalid visual alpha geometry length.");
        using var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream);
        if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic) || reader.ReadInt32() != Version) throw new InvalidDataException("Unsupported visual alpha geometry version.");
        // The stored body length must equal the actual remainder, and the stored key must equal
        // the expected key's bytes; a file written under another key is reported as stale.
        if (reader.ReadInt32() != bytes.Length - HeaderBytes || !reader.ReadBytes(32).AsSpan().SequenceEqual(ReadKey(expectedKey))) throw new InvalidDataException("Stale visual alpha geometry.");
        if (!reader.ReadBytes(32).AsSpan().SequenceEqual(SHA256.HashData(bytes.AsSpan(HeaderBytes)))) throw new InvalidDataException("Corrupt visual alpha geometry.");
        // One budget of MaxVertices is shared by the hull, the regions, the holes and the texture
        // regions together, so the file's total vertex count is capped as well as each ring's.
        var remaining = MaxVertices;
        try
        {
            var hull = ReadFlag(reader) ? ReadPoints(reader, ref remaining) : null;
            VisualAlphaGeometry.MaskData? mask = null;
            if (ReadFlag(reader))
            {
                var regions = ReadPolygons(reader, ref remaining);
                var keepLeft = ReadSides(reader, regions.Length);
                var holes = ReadPolygons(reader, ref remaining);
                var holeKeepLeft = ReadSides(reader, holes.Length);
                mask = new(regions, keepLeft, holes, holeKeepLeft);
            }
            var textures = ReadPolygons(reader, ref remaining);
            // Any bytes left after the texture regions make the file invalid, even though the
            // checksum matched.
            if (stream.Position != stream.Length) throw new InvalidDataException("Trailing visual alpha geometry data.");
            return new(hull, mask, textures);
        }
        catch (EndOfStreamException error) { throw new InvalidDataException("Truncated visual alpha geometry.", error); }
    }
    private static byte[] ReadKey(string key)
    {
        // 64 hex characters decode to exactly the 32 key bytes the header stores; non-hex
        // characters surface as FormatException and are rethrown as InvalidDataException.
        if (key.Length != 64) throw new InvalidDataException("Invalid visual alpha key.");
        try { return Convert.FromHexString(key); } catch (FormatException error) { throw new InvalidDataException("Invalid visual alpha key.", error); }
    }
    private static bool ReadFlag(BinaryReader reader) => reader.ReadByte() switch { 0 => false, 1 => true, _ => throw new InvalidDataException("Invalid visual alpha flag.") };
    private static Vec2D[] ReadPoints(BinaryReader reader, ref int remaining)
    {
        // A point takes 16 bytes (two doubles), so the count may not exceed the bytes left divided
        // by 16. For example, 100 bytes left allow at most 6 points, which stops a forged count
        // from allocating a large array. The count is taken from the shared budget before any
        // point is read.
        var count = reader.ReadInt32(); if (count is < 3 || count > remaining || count > (reader.BaseStream.Length - reader.BaseStream.Position) / 16) throw new InvalidDataException("Invalid visual alpha vertex count."); remaining -= count;
        var result = new Vec2D[count];
        for (var index = 0; index < count; index++)
        {
            var x = reader.ReadDouble(); var y = reader.ReadDouble();
            // A value above float.MaxValue in magnitude is refused even when it is a finite
            // double.
            if (!double.IsFinite(x) || !double.IsFinite(y) || Math.Abs(x) > float.MaxValue || Math.Abs(y) > float.MaxValue) throw new InvalidDataException("Invalid visual alpha coordinate.");
            result[index] = new(x, y);
        }
        return result;
    }
    private static Vec2D[][] ReadPolygons(BinaryReader reader, ref int remaining)
    {
        // Each polygon needs at least 3 vertices and at least 52 bytes (a 4-byte count plus three
        // 16-byte points). So with remaining = 9 and 520 bytes left, at most 3 polygons are
        // accepted. Zero polygons is valid.
        var count = reader.ReadInt32(); if (count is < 0 or > MaxPolygons || count > remaining / 3 || count > (reader.BaseStream.Length - reader.BaseStream.Position) / (4 + 3 * 16)) throw new InvalidDataException("Invalid visual alpha polygon count.");
        var result = new Vec2D[count][];
        for (var index = 0; index < count; index++) result[index] = ReadPoints(reader, ref remaining);
        return result;
    }
    private static bool[] ReadSides(BinaryReader reader, int count)
    {
        // The count comes from the polygon array just read, so the number of flags is already
        // bounded.
        var result = new bool[count]; for (var index = 0; index < count; index++) result[index] = ReadFlag(reader); return result;
    }
    private static void WritePoints(BinaryWriter writer, Vec2D[] points) { writer.Write(points.Length); foreach (var point in points) { writer.Write(point.X); writer.Write(point.Y); } }
    private static void WritePolygons(BinaryWriter writer, Vec2D[][] polygons) { writer.Write(polygons.Length); foreach (var polygon in polygons) WritePoints(writer, polygon); }
    private static void WriteSides(BinaryWriter writer, bool[] sides, int count) { if (sides.Length != count) throw new InvalidDataException("Invalid visual alpha orientations."); foreach (var side in sides) writer.Write(side); }
}
