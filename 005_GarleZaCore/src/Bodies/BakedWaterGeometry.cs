/*
 * Bakes the water boundary contours of a mapped body into an embedded resource and reads them back
 * at boot, keyed by a SHA-256 hash of the geometry-relevant part of the body definition and its
 * terrain generation mode. Bake derives the boundary edges and segment index from the terrain.
 * Write delta-encodes quantized contour vertices and the index order, Brotli-compresses them, and
 * prefixes a header holding the format tag, key bytes, counts and digest. TryLoad hashes the
 * definition, follows an optional alias, and lets Read check the header, limits and digest before
 * decoding through a size-capped stream. Any mismatch or damage yields null rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarleZa.Core.Maths;
namespace GarleZa.Core.Bodies;
/// <summary>Embedded geometry baked before GarleZa boots from the exact sampled field.</summary>
public static class BakedWaterGeometry {
  /// <summary>
  /// Written as exactly eight ASCII bytes, and Read compares eight bytes, so the tag must stay
  /// eight characters; it is also hashed into every key.
  /// </summary>
  const string Format = "RFWATER3";
  /// <summary>
  /// Caps the edge count on write and the header's vertex count on read, and scales the
  /// decoded-size budget in Read.
  /// </summary>
  const int MaximumVertices = 1_048_576;
  // 32 MiB bounds boot I/O.
  const int MaximumCompressedBytes = 32 * 1024 * 1024;
  /// <summary>
  /// Coordinates are stored as integers in units of 1/10000, so 2.5 becomes 25000.
  /// </summary>
  const double CoordinateScale = 10_000d;
  const double CoordinateStep = 1d / CoordinateScale;
  /// <summary>
  /// Bound on decoded coordinates in quantized units, far below the range of long.
  /// </summary>
  const long MaximumCoordinate = 1_000_000_000_000_000L;
  /// <summary>
  /// Brotli quality and window-size arguments passed to TryCompress.
  /// </summary>
  const int BakeQuality = 11, BakeWindowBits = 24;
  // Keeps already released keys stable.
  const double LegacyKeyAtmosphereThickness = 0.15;
  /// <summary>
  /// A JSON object whose property names are computed keys and whose string values are resource
  /// names.
  /// </summary>
  internal const string AliasResourceName = "GarleZa.material.aliases.json";
  /// <summary>
  /// Parsed once, on the first TryLoad.
  /// </summary>
  static readonly Lazy<Dictionary<string, string>> Aliases = new(LoadAliases);
  /// <summary>The key also binds generation policy.</summary>
  public static string Key(BodyDef definition, TerrainGeneration generation) {
    // Newline-separated format tag, integer generation and JSON of the stripped definition, so
    // changing any retained field changes the key.
    byte[] payload = Encoding.UTF8.GetBytes(Format + "\n" + (int)generation + "\n" +
      BodyDefCodec.ToJson(GeometryDefinition(definition)).ToJsonString());
    // 64 lowercase hex characters, which Write and Read turn back into the 32 header bytes.
    return Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
  }
  /// <summary>Boundary baking reads only terrain, radius, and a shown picture's projected cutout.</summary>
  internal static BodyDef GeometryDefinition(BodyDef definition) => new() {
    Id = "geometry", Name = "geometry", Radius = definition.Radius,
    Water = definition.Water is { } water
      ? water with { SurfaceColor = 0, DeepColor = 0, ShoreColor = null,
          DepthMapFile = null, DepthAtWhiteMetres = null, CoastDetail = null, Liquid = null,
          TemperatureK = null, ViscosityPaS = null, HeatTransferWPerM2K = null }
      : null,
    Terrain = definition.Terrain,
    Appearance = SolarSystem.ShownPicture(definition.Appearance) is { } picture
      ? new BodyAppearance {
          AtmosphereThickness = LegacyKeyAtmosphereThickness,
          LimbShading = BodyLimbShading.Legacy,
          Picture = new BodyPicture { Cutout = picture.Cutout, RotationRad = picture.RotationRad },
        }
      : null,
  };
  /// <summary>Planetary-scale bodies use the same projected definition as the baked resource.</summary>
  public static string Key(BodyDef definition, TerrainGeneration generation, SolarSystemScale scale) =>
    Key(scale == SolarSystemScale.Full ? definition : SolarSystemScale.Project(definition, scale), generation);
  internal static Data? TryLoad(BodyDef definition, TerrainGeneration generation) {
    string key = Key(definition, generation);
    // Read is also given the alias, so an aliased resource's header must carry the alias bytes,
    // not the computed key.
    string resource = Aliases.Value.TryGetValue(key, out string? alias) ? alias : key;
    string name = "GarleZa.material." + resource + ".watergeom";
    using Stream? input = typeof(SolarSystem).Assembly.GetManifestResourceStream(name);
    // A missing resource is not an error; the body simply has no baked geometry.
    if (input is null) return null;
    // Only the listed exception types become null; anything else propagates to the caller.
    try {
      return Read(input, resource);
    } catch (Exception ex) when (ex is IOException or InvalidDataException or OverflowException or FormatException) {
      // A stale sidecar falls back to the exact sampled boundary.
      return null;
    }
  }
  /// <summary>Stable alternate keys for already-shipped geometry whose bake accepted a display policy.</summary>
  static Dictionary<string, string> LoadAliases() {
    Dictionary<string, string> result = new(StringComparer.Ordinal);
    using Stream? input = typeof(SolarSystem).Assembly.GetManifestResourceStream(AliasResourceName);
    // With no alias resource, every key maps to itself.
    if (input is null) return result;
    using JsonDocument document = JsonDocument.Parse(input);
    foreach (JsonProperty alias in document.RootElement.EnumerateObject())
      if (alias.Value.GetString() is { } target) result[alias.Name] = target;
    return result;
  }
  public static void Bake(Stream output, BodyDef definition, TerrainGeneration generation, CelestialBody body, SolarSystemScale scale) {
    // Only mapped terrain carries the map needed to rebuild the boundary.
    if (body.Terrain is not WaterMappedTerrain mapped)
      throw new ArgumentException("Baked water geometry requires a mapped body.", nameof(body));
    MaterialMask2D? authored = body.AuthoredMaterialMask;
    MaterialField2D.BaseGeometry geometry = new(mapped.Map, mapped, body.Radius,
      authored is null ? null : MaterialField2D.GeometryFor(authored));
    // The key uses the scale-aware overload, so it matches a projected definition.
    Write(output, Key(definition, generation, scale), geometry.Boundaries, geometry.Index);
  }
  /// <summary>Writes the boundary contours and index order in the layout <see cref="Read"/> takes back.</summary>
  static void Write(Stream output, string key, MaterialBoundary2D[] boundaries, MaterialSegmentIndex2D index) {
    // Each edge contributes exactly one stored vertex, its start point, so the edge count is the
    // vertex count.
    if (boundaries.Length > MaximumVertices) throw new InvalidDataException("Water boundary bake exceeds its geometry budget.");
    using MemoryStream raw = new();
    using (BinaryWriter payload = new(raw, Encoding.UTF8, leaveOpen: true)) {
      // Each contour is a run of edges whose last one closes back on the first edge's start.
      int offset = 0;
      while (offset < boundaries.Length) {
        Vec2D first = boundaries[offset].A;
        int end = offset;
        while (end < boundaries.Length && !boundaries[end].B.Equals(first)) end++;
        int count = end - offset + 1;
        // No closing edge, or a contour of fewer than three edges, aborts the bake.
        if (end == boundaries.Length || count < 3) throw new InvalidDataException("Water boundary has an open contour.");
        // Fixed four-byte count, matching ReadInt32 in Read.
        payload.Write(count);
        // Deltas restart at zero per contour, so each first vertex is stored absolutely.
        long previousX = 0, previousY = 0;
        for (int i = 0; i < count; ++i) {
          // Only start points are written; Read rebuilds each edge's end from the next vertex, and
          // the last edge's end from the first.
          long x = Quantize(boundaries[offset + i].A.X), y = Quantize(boundaries[offset + i].A.Y);
          WriteDelta(payload, x - previousX);
          WriteDelta(payload, y - previousY);
          previousX = x; previousY = y;
        }
        offset += count;
      }
      // Index order is delta-coded, so 5, 3, 4 is written as 5, -2, 1.
      long previous = 0;
      foreach (int value in index.BakedOrder) {
        WriteDelta(payload, value - previous);
        previous = value;
      }
    }
    byte[] source = raw.ToArray();
    byte[] compressed = new byte[BrotliEncoder.GetMaxCompressedLength(source.Length)];
    // A failed compression or an output over the size cap rejects the bake.
    if (!BrotliEncoder.TryCompress(source, compressed, out int written, BakeQuality, BakeWindowBits) || written > MaximumCompressedBytes)
      throw new InvalidDataException("Water boundary bake exceeds its geometry budget.");
    using BinaryWriter writer = new(output, Encoding.UTF8, leaveOpen: true);
    // Header layout: tag, 32 key bytes, edge count, compressed length, 32-byte digest of the
    // compressed bytes, then the payload.
    writer.Write(Encoding.ASCII.GetBytes(Format));
    writer.Write(Convert.FromHexString(key));
    writer.Write(boundaries.Length);
    writer.Write(written);
    writer.Write(SHA256.HashData(compressed.AsSpan(0, written)));
    writer.Write(compressed, 0, written);
  }
  internal static Data Read(Stream input, string key) {
    using BinaryReader reader = new(input, Encoding.UTF8, leaveOpen: true);
    if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != Format ||
        !reader.ReadBytes(32).AsSpan().SequenceEqual(Convert.FromHexString(key)))
      throw new InvalidDataException("Water boundary bake does not match its inputs.");
    // Both counts are checked before either one sizes an allocation.
    int vertices = reader.ReadInt32(), compressedBytes = reader.ReadInt32();
    if (vertices is < 0 or > MaximumVertices || compressedBytes is < 0 or > MaximumCompressedBytes)
      throw new InvalidDataException("Water boundary bake exceeds its geometry budget.");
    byte[] digest = reader.ReadBytes(32);
    // Invalid resource data cannot request an unbounded allocation during boot.
    byte[] payloadBytes = reader.ReadBytes(compressedBytes);
    // ReadBytes returns fewer bytes at end of stream, and any byte after the payload also counts
    // as damage.
    if (payloadBytes.Length != compressedBytes || input.ReadByte() != -1 || !SHA256.HashData(payloadBytes).AsSpan().SequenceEqual(digest))
      throw new InvalidDataException("Water boundary bake is truncated or damaged.");
    using MemoryStream compressed = new(payloadBytes, writable: false);
    using BrotliStream decompressor = new(compressed, CompressionMode.Decompress);
    // Brotli can expand attacker-supplied bytes without their compressed stream length advancing.
    using BoundedDecodedStream bounded = new(decompressor, (long)vertices * 28L);
    using BufferedStream buffered = new(bounded, 65_536);
    using BinaryReader payload = new(buffered);
    // One edge per stored vertex, matching Write.
    MaterialBoundary2D[] boundaries = new MaterialBoundary2D[vertices];
    int[] indices;
    int offset = 0;
    while (offset < vertices) {
      int count = payload.ReadInt32();
      // Counts must fit in the remaining vertices, so the contours together must account for
      // exactly the header's vertex total.
      if (count < 3 || count > vertices - offset)
        throw new InvalidDataException("Water boundary bake has an invalid contour.");
      long previousX = 0, previousY = 0;
      Vec2D first = ReadPoint(payload, ref previousX, ref previousY);
      Vec2D previous = first;
      for (int i = 1; i < count; ++i) {
        Vec2D point = ReadPoint(payload, ref previousX, ref previousY);
        // Edge i-1 runs from vertex i-1 to vertex i.
        boundaries[offset + i - 1] = Edge(previous, point);
        previous = point;
      }
      // Closes the contour back to its first vertex.
      boundaries[offset + count - 1] = Edge(previous, first);
      offset += count;
    }
    indices = new int[vertices];
    long index = 0;
    for (int i = 0; i < vertices; ++i) {
      // Each index is the running sum of deltas and must lie in 0..vertices-1.
      index = ReadCoordinate(payload, index);
      if (index < 0 || index >= vertices)
        throw new InvalidDataException("Water boundary bake has an invalid index.");
      indices[i] = (int)index;
    }
    // Leftover decoded bytes after the index mean the payload does not match its header.
    if (buffered.ReadByte() != -1) throw new InvalidDataException("Water boundary bake has trailing vertices.");
    return new(boundaries, new(boundaries, indices));
  }
  static MaterialBoundary2D Edge(Vec2D a, Vec2D b) {
    Vec2D delta = b - a;
    // Rejects zero-length edges, including repeated consecutive vertices.
    if (delta.LengthSquared <= 1e-18) throw new InvalidDataException("Water boundary bake has an empty edge.");
    // The normal is (dy, -dx) normalized, so an edge along +x gets normal (0, -1).
    return new(a, b, new Vec2D(delta.Y, -delta.X).Normalized(), MaterialBoundaryKind.Surface);
  }
  static long Quantize(double coordinate) {
    // Scaled values stay within about 1e15, well inside long range.
    if (!double.IsFinite(coordinate) || Math.Abs(coordinate) > 1e11)
      throw new InvalidDataException("Water boundary coordinate exceeds its precision budget.");
    long result = checked((long)Math.Round(coordinate * CoordinateScale));
    // Uses the same multiplication as ReadPoint, so only values that decode back exactly are
    // accepted; 0.12345 rounds to a neighbour and throws.
    if (result * CoordinateStep != coordinate)
      throw new InvalidDataException("Water boundary coordinate cannot be stored losslessly.");
    return result;
  }
  // Zigzag varints keep authored gaps exact at four decimals while nearby vertices
  // usually consume one byte per coordinate instead of eight.
  static void WriteDelta(BinaryWriter writer, long delta) =>
    writer.Write7BitEncodedInt64(unchecked((delta << 1) ^ (delta >> 63)));
  static long ReadCoordinate(BinaryReader reader, long previous) {
    long zigzag = reader.Read7BitEncodedInt64();
    // A negative value has its top bit set, which the zigzag form written by WriteDelta never
    // produces for in-range deltas.
    if (zigzag < 0) throw new InvalidDataException("Invalid water boundary delta.");
    long delta = unchecked((long)((ulong)zigzag >> 1) ^ -(zigzag & 1));
    // Overflow throws OverflowException, which TryLoad turns into null.
    long coordinate = checked(previous + delta);
    if (coordinate is < -MaximumCoordinate or > MaximumCoordinate)
      throw new InvalidDataException("Water boundary coordinate exceeds its precision budget.");
    return coordinate;
  }
  static Vec2D ReadPoint(BinaryReader reader, ref long x, ref long y) {
    x = ReadCoordinate(reader, x);
    y = ReadCoordinate(reader, y);
    return new(x * CoordinateStep, y * CoordinateStep);
  }
  /// <summary>Decoded water boundary edges and their segment index.</summary>
  internal readonly record struct Data(MaterialBoundary2D[] Boundaries, MaterialSegmentIndex2D Index);
  /// <summary>Reads at most <c>maximum</c> output bytes from an untrusted resource.</summary>
  sealed class BoundedDecodedStream(Stream source, long maximum) : Stream {
    /// <summary>
    /// Total bytes passed through, compared against the budget after each read.
    /// </summary>
    long _read;

    public override bool CanRead => source.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position {
      get => _read;
      set => throw new NotSupportedException();
    }
    public override int Read(Span<byte> buffer) {
      // Requests at most one byte beyond the budget, so exceeding the budget throws instead of
      // silently truncating; at exactly the budget, a source that has ended returns 0 normally.
      int bytes = source.Read(buffer[..(int)Math.Min(buffer.Length, maximum - _read + 1)]);
      _read += bytes;
      if (_read > maximum) throw new InvalidDataException("Water boundary bake expands past its geometry budget.");
      return bytes;
    }
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override int ReadByte() {
      Span<byte> buffer = stackalloc byte[1];
      // Zero bytes read maps to the stream's end marker.
      return Read(buffer) == 0 ? -1 : buffer[0];
    }
    /// <summary>
    /// The stream is read-only; every write or positioning member throws.
    /// </summary>
    public override void Flush() => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
  }
}
