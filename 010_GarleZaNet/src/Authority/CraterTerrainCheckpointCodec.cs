/*
 * Serialises a crater terrain checkpoint into a versioned binary record and parses it back. Encode
 * writes the magic and version, the header scalars, the crater triples, and then each dig site
 * with its depth samples and optional per-sample cave bands. ReadRecord reads the same fields in
 * the same order. Before allocating, the reader bounds each count by the bytes still unread, caps
 * dig sites at 64 and depth samples at 100,000 across all sites, and rejects trailing bytes.
 * TryDecode reports these failures as false.
 */
namespace GarleZa.Net.Authority;

using GarleZa.Core.Bodies;

/// <summary>Canonical, dependency-free crater/cave state and its exact envelope.</summary>
internal static class CraterTerrainCheckpointCodec
{
    /// <summary>
    /// Each crater is three doubles (24 bytes), and ReadRecord uses that size to bound the crater
    /// count.
    /// </summary>
    private const int Magic = 0x54434652, Version = 1, CraterBytes = sizeof(double) + sizeof(double) + sizeof(double);
    internal const int MaximumBytes = 16 * 1024 * 1024;

    internal static byte[] Encode(CraterTerrain terrain) => Encode(terrain.CaptureCheckpoint());
    internal static byte[] Encode(CraterTerrainCheckpoint state)
    {
        var writer = new CheckpointBinary.Writer(MaximumBytes, "terrain craters", 512 * 1024);
        writer.Int(Magic); writer.Int(Version); writer.Int(state.DigSampleCount); writer.Double(state.DepressionBound);
        // The crater count is a plain Int, unlike the dig count written with Count, and the reader
        // mirrors this.
        writer.Int(state.GeometryGeneration); writer.Int(state.Craters.Count);
        foreach (var crater in state.Craters) { writer.Double(crater.CentreAngle); writer.Double(crater.HalfWidthRad); writer.Double(crater.DepthMetres); }
        // This matches the decoder's cap of 64 dig sites.
        if (state.Digs.Count > 64) throw new InvalidDataException("Too many checkpoint dig sites.");
        writer.Count(state.Digs.Count);
        int total = 0;
        foreach (var dig in state.Digs)
        {
            // Subtracting from the 100,000 cap instead of adding avoids overflow. For example,
            // with 99,990 samples already written, a site of 20 samples is rejected.
            if (dig.Depths.Count > 100_000 - total) throw new InvalidDataException("Too many checkpoint dig samples.");
            total += dig.Depths.Count;
            writer.Double(dig.StepRad); writer.Double(dig.StartAngle); writer.Double(dig.MaximumDepth);
            writer.Double(dig.MaximumVoidFloor); writer.Int(dig.VoidCount); writer.Double(dig.MaximumAdjacentStep);
            writer.Int(dig.Depths.Count);
            foreach (double value in dig.Depths) writer.Double(value);
            writer.Bool(dig.VoidBands is not null);
            if (dig.VoidBands is not null)
                foreach (double[]? bands in dig.VoidBands)
                {
                    if (bands is not null && bands.Length > 8) throw new InvalidDataException("Too many checkpoint cave bands.");
                    // A null band is written as length 0, and the decoder leaves a slot null for
                    // length 0, so both null and empty arrays come back as null.
                    writer.Byte((byte)(bands?.Length ?? 0)); if (bands is not null) foreach (double value in bands) writer.Double(value);
                }
        }
        return writer.Finish();
    }

    internal static bool TryDecode(ReadOnlySpan<byte> bytes, Terrain inner, out CraterTerrain? terrain)
    {
        terrain = null;
        // Only InvalidDataException and ArgumentException become false. Any other exception from
        // parsing or restoring propagates.
        try { terrain = CraterTerrain.RestoreCheckpoint(ReadRecord(bytes), inner); return true; }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
    }

    internal static CraterTerrainCheckpoint ReadRecord(ReadOnlySpan<byte> bytes)
    {
        // 32 bytes covers the fixed header plus the dig count. Anything outside the range of 32
        // bytes to 16 MiB is refused before parsing.
        if (bytes.Length < 8 + 8 + 4 + 8 + 4 || bytes.Length > MaximumBytes) throw new InvalidDataException("Invalid terrain checkpoint length.");
        var reader = new CheckpointBinary.Reader(bytes, 512 * 1024);
        if (reader.Int() != Magic || reader.Int() != Version) throw new InvalidDataException("Invalid terrain checkpoint record.");
        int samples = reader.Int(); double bound = reader.Double(); int generation = reader.Int(); int craters = reader.Int();
        // Dividing the remaining bytes by 24 bounds the array before allocation. With 240 bytes
        // left, at most 10 craters are accepted.
        if (craters < 0 || craters > reader.RemainingBytes / CraterBytes) throw new InvalidDataException("Invalid terrain checkpoint record.");
        // Arguments evaluate left to right, so centre, half-width and depth are read in the order
        // Encode wrote them.
        var crater = new Crater[craters]; for (int i = 0; i < crater.Length; i++) crater[i] = Crater.RestoreCheckpoint(reader.Double(), reader.Double(), reader.Double());
        int digs = reader.Count(1); if (digs > 64) throw new InvalidDataException("Invalid terrain checkpoint record.");
        var state = new DigSiteCheckpoint[digs]; int total = 0;
        for (int i = 0; i < state.Length; i++)
        {
            // Declarators run in order, matching Encode's sequence: step, start, maximum depth,
            // void floor, void count, adjacent step.
            double step = reader.Double(), start = reader.Double(), maximum = reader.Double(), void_ = reader.Double(); int count = reader.Int(); double adjacent = reader.Double();
            // A site needs at least 3 samples, must stay within the 100,000 total, and must fit in
            // the unread bytes at 8 bytes per sample.
            int depthCount = reader.Int(); if (depthCount < 3 || depthCount > 100_000 - total || depthCount > reader.RemainingBytes / sizeof(double)) throw new InvalidDataException("Invalid terrain checkpoint record.");
            total += depthCount; var depths = new double[depthCount]; for (int j = 0; j < depths.Length; j++) depths[j] = reader.Double();
            double[][]? bands = null;
            if (reader.Bool())
            {
                // Each band entry takes at least its length byte, so a site with more samples than
                // remaining bytes cannot be valid.
                if (depthCount > reader.RemainingBytes) throw new InvalidDataException("Invalid terrain checkpoint record.");
                // There is one band slot per depth sample. The slot count comes from depthCount,
                // not from the stream.
                bands = new double[depthCount][];
                for (int j = 0; j < bands.Length; j++)
                {
                    byte length = reader.Byte();
                    // A length must be even and at most 8, so a sample holds up to four pairs of
                    // values.
                    if (length != 0) { if (length % 2 != 0 || length > 8) throw new InvalidDataException("Invalid terrain checkpoint record."); var saved = new double[length]; for (int k = 0; k < length; k++) saved[k] = reader.Double(); bands[j] = saved; }
                }
            }
            state[i] = new DigSiteCheckpoint { StepRad = step, StartAngle = start, MaximumDepth = maximum, MaximumVoidFloor = void_, VoidCount = count, MaximumAdjacentStep = adjacent, Depths = depths, VoidBands = bands! };
        }
        // Leftover bytes after the last dig site make the whole record invalid.
        if (!reader.Finished) throw new InvalidDataException("Invalid terrain checkpoint record.");
        return new CraterTerrainCheckpoint { Craters = crater, Digs = state, DigSampleCount = samples, DepressionBound = bound, GeometryGeneration = generation };
    }
}
