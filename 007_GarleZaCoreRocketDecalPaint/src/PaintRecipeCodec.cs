/*
 * Turns a paint recipe (sessions of brush and fill operations plus a commit area) into bytes and
 * back. Encode writes a 6-byte "RFDRAW" magic, a version byte and an encoding byte, then a
 * zlib-compressed body built with Writer. TryDecode checks that header, inflates the body under a
 * size cap and parses it with Reader. Every count, coordinate and float read is range-checked, and
 * a shared Budget caps total ops and points across all sessions. Any malformed input surfaces as a
 * FormatException or InvalidDataException inside TryDecode, which turns it into a null result
 * rather than letting it escape.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;

namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// Compact, versioned serialization for paint recipes. The header remains
/// inspectable and the compressed payload uses variable-length
/// integers and delta/zigzag encoding for adjacent points.
/// </summary>
public static class PaintRecipeCodec
{
    /// <summary>
    /// Only FormatVersion and the Max* limits are read by the codec below; the grids it actually
    /// uses are the literal step counts 4096, 1024 and 16.
    /// </summary>
    public const byte FormatVersion = 1;
    public const double PositionQuantum = 1.0 / 4096;
    public const double PressureQuantum = 1.0 / 1024;
    public const double TimeQuantum = 1.0 / 16;

    /// <summary>
    /// Position grid per cell unit: a coordinate is stored as round(value * 4096), so 0.3 becomes
    /// 1229, which reads back as 1229/4096 ≈ 0.30005.
    /// </summary>
    public const int PointSteps = 4096;
    public const int SampleSteps = 256;

    /// <summary>
    /// Decode limits: a value read past any of these makes the whole recipe invalid rather than
    /// truncated.
    /// </summary>
    public const int MaxSessions = 256;
    public const int MaxOps = 65536;
    public const int MaxPointsPerOp = 1048576;
    public const int MaxPoints = 4194304;
    public const int MaxBrushes = 1024;
    public const int MaxSeedsPerOp = 4;
    public const int MaxPictureBytes = 16 * 1024 * 1024;
    public const int MaxEncodedBytes = 32 * 1024 * 1024;
    public const int MaxDecodedBytes = 64 * 1024 * 1024;
    /// <summary>
    /// 2^20 bounds grid coordinates, sizes and axis positions; 2^29 bounds pixel-space values in
    /// fill seeds and commit areas.
    /// </summary>
    const int MaxGridCoordinate = 1 << 20;
    const int MaxPixelCoordinate = 1 << 29;

    /// <summary>All payloads start with the base64 of "RFDRAW".</summary>
    public const string Base64Prefix = "UkZEUkFX";

    /// <summary>
    /// 2^40 ms is the time clamp; at 16 ticks per ms this matches the ±2^44 tick bound that
    /// ReadPoints enforces.
    /// </summary>
    const double MaxTimeMs = 1L << 40;
    const int MaxPenAnchors = 4096;
    /// <summary>
    /// Source tags written before a derived op's parameters; the "Fine" variants imply a 4096-step
    /// timed grid, so no grid bytes follow them.
    /// </summary>
    const byte TagInterpolatedFine = 1;
    const byte TagPostCorrectedFine = 2;
    const byte TagPen = 3;
    const byte TagEllipse = 4;
    const byte TagInterpolated = 5;
    const byte TagPostCorrected = 6;

    static readonly byte[] Magic = "RFDRAW"u8.ToArray();

    /// <summary>
    /// Only checks the textual prefix, so a true result still needs TryDecodeBase64 to confirm the
    /// payload parses.
    /// </summary>
    public static bool IsRecipe(string? text) => text != null && text.StartsWith(Base64Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Snaps to the same grids WritePoints uses, so a quantized value is stored without further
    /// rounding; the limits mirror the decode range checks.
    /// </summary>
    public static double QuantizePosition(double v) => Quantize(v, PointSteps, 1 << 20);
    public static double QuantizePressure(double v) => Quantize(Math.Clamp(v, 0, 1), 1024, 1);
    public static double QuantizeTime(double v) => Quantize(v, 16, MaxTimeMs);

    /// <summary>
    /// Clamps to ±limit and then rounds to the nearest 1/steps; e.g. v = 2.03, steps 16 gives
    /// round(32.48) = 32, which is 2.0.
    /// </summary>
    static double Quantize(double v, double steps, double limit)
    {
        // NaN and infinities collapse to 0 instead of propagating into the encoded stream.
        if (!double.IsFinite(v)) return 0;
        return Math.Round(Math.Clamp(v, -limit, limit) * steps) / steps;
    }

    public static StrokePoint Quantize(in StrokePoint p) => new(
        QuantizePosition(p.X), QuantizePosition(p.Y), QuantizePressure(p.Pressure), QuantizeTime(p.TimeMs));

    /// <summary>
    /// Used for source samples that live on a coarser grid; untimed samples get time 0 because
    /// WritePoints skips time for them.
    /// </summary>
    public static StrokePoint QuantizeSample(in StrokePoint p, int steps, bool timed) => new(
        Quantize(p.X, steps, 1 << 20),
        Quantize(p.Y, steps, 1 << 20),
        QuantizePressure(p.Pressure),
        timed ? QuantizeTime(p.TimeMs) : 0);

    public static string EncodeBase64(PaintRecipe recipe) => Convert.ToBase64String(Encode(recipe));

    /// <summary>
    /// The body is built first in an uncompressed Writer buffer, and only then prefixed with the
    /// header and deflated.
    /// </summary>
    public static byte[] Encode(PaintRecipe recipe)
    {
        var body = new Writer();
        body.VarUInt((uint)recipe.Sessions.Count);
        foreach (var session in recipe.Sessions) WriteSession(body, session);

        // Header layout is magic, FormatVersion, then encoding byte 1 (zlib), which TryDecode
        // requires exactly.
        using var payload = new MemoryStream();
        payload.Write(Magic);
        payload.WriteByte(FormatVersion);
        payload.WriteByte(1);
        // leaveOpen keeps payload usable after the zlib stream is disposed; disposing at the end
        // of this statement flushes the final compressed block before ToArray reads it.
        using (var zlib = new ZLibStream(payload, CompressionLevel.SmallestSize, leaveOpen: true))
            zlib.Write(body.Buffer, 0, body.Length);
        return payload.ToArray();
    }

    public static PaintRecipe? TryDecodeBase64(string? text)
    {
        // Bounds the text length before Convert.FromBase64String allocates; anything longer is
        // refused outright.
        if (!IsRecipe(text) || text!.Length > 44_739_244) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
        return TryDecode(bytes);
    }

    public static PaintRecipe? TryDecode(byte[] bytes)
    {
        // The minimum is magic plus version plus encoding plus at least one compressed byte;
        // oversized input is refused before inflating.
        if (bytes.Length < Magic.Length + 3 || bytes.Length > MaxEncodedBytes) return null;
        if (!bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return null;
        if (bytes[Magic.Length] != FormatVersion) return null;
        byte encoding = bytes[Magic.Length + 1];
        // Only encoding 1 is accepted, so any other value fails here.
        if (encoding is < 1 or > 1) return null;

        byte[] body;
        try
        {
            // The inflater starts right after the 8 header bytes.
            using var input = new MemoryStream(bytes, Magic.Length + 2, bytes.Length - Magic.Length - 2);
            using var zlib = new ZLibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            // Inflates in 80 KiB chunks and stops as soon as the output would pass
            // MaxDecodedBytes, so a small highly compressed payload cannot expand without limit.
            byte[] buffer = new byte[81920];
            int read;
            while ((read = zlib.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (output.Length + read > MaxDecodedBytes) return null;
                output.Write(buffer, 0, read);
            }
            body = output.ToArray();
        }
        catch (InvalidDataException) { return null; }

        try
        {
            var r = new Reader(body);
            // One Budget spans every session, so MaxOps and MaxPoints limit the recipe as a whole,
            // not each session.
            var budget = new Budget();
            int count = r.Count(MaxSessions);
            // A recipe with zero sessions is rejected.
            if (count == 0) return null;
            var sessions = new PaintSession[count];
            for (int i = 0; i < count; i++)
                sessions[i] = ReadSession(r, budget, first: i == 0);
            // Trailing bytes after the last session make the recipe invalid, so each byte of the
            // body must be accounted for.
            if (!r.AtEnd) return null;
            var result = new PaintRecipe(sessions);
            // Even a well-formed recipe is refused if its estimated work exceeds 4e10.
            return result.EstimatedWork() <= 4e10 ? result : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Session layout: start kind, pixels per cell, grid rectangle unless blank, picture bytes if
    /// Picture, deduplicated brush table, ops, then commit. ReadSession reads the same fields in
    /// the same order.
    /// </summary>
    private static void WriteSession(Writer w, PaintSession s)
    {
        w.Byte((byte)s.Start);
        w.VarUInt((uint)s.PixelsPerCell);
        if (s.Start != PaintStartKind.Blank)
        {
            w.VarInt(s.GridX); w.VarInt(s.GridY);
            w.VarUInt((uint)s.WidthCells); w.VarUInt((uint)s.HeightCells);
        }
        if (s.Start == PaintStartKind.Picture)
        {
            // A null picture is written as a zero-length byte run.
            var difference = s.Picture ?? [];
            w.VarUInt((uint)difference.Length);
            w.Bytes(difference);
        }

        // Ops sharing a brush that PaintsLike an earlier one point to a single table entry, so
        // each distinct brush is written once and ops store only its index.
        var brushes = new List<BrushPreset>();
        var refs = new int[s.Ops.Count];
        for (int i = 0; i < s.Ops.Count; i++)
        {
            var op = s.Ops[i];
            // Resample ops carry no brush; their refs slot stays 0 and WriteOp never writes it.
            if (op.Kind == PaintOpKind.Resample) continue;
            int found = brushes.FindIndex(b => b.PaintsLike(op.Brush));
            if (found < 0) { found = brushes.Count; brushes.Add(op.Brush); }
            refs[i] = found;
        }
        w.VarUInt((uint)brushes.Count);
        foreach (var b in brushes) WriteBrush(w, b);

        w.VarUInt((uint)s.Ops.Count);
        for (int i = 0; i < s.Ops.Count; i++) WriteOp(w, s.Ops[i], refs[i]);
        WriteCommit(w, s.Commit);
    }

    /// <summary>
    /// The first session must start Blank or Picture and every later one must start Previous; the
    /// comparison below throws in both wrong cases.
    /// </summary>
    private static PaintSession ReadSession(Reader r, Budget budget, bool first)
    {
        var start = (PaintStartKind)r.Byte();
        if (start is not (PaintStartKind.Blank or PaintStartKind.Picture or PaintStartKind.Previous))
            throw new FormatException();
        if (first == (start == PaintStartKind.Previous)) throw new FormatException();
        int pixels = ReadPixelsPerCell(r);
        int x = 0, y = 0, w = 0, h = 0;
        if (start != PaintStartKind.Blank)
        {
            x = r.Int(-MaxGridCoordinate, MaxGridCoordinate);
            y = r.Int(-MaxGridCoordinate, MaxGridCoordinate);
            w = r.Count(MaxGridCoordinate);
            h = r.Count(MaxGridCoordinate);
            // A non-blank session needs a grid at least one cell wide and tall.
            if (w == 0 || h == 0) throw new FormatException();
        }
        byte[]? picture = null;
        if (start == PaintStartKind.Picture)
        {
            int length = r.Count(MaxPictureBytes);
            picture = r.Bytes(length);
        }

        int brushCount = r.Count(MaxBrushes);
        var brushes = new BrushPreset[brushCount];
        for (int i = 0; i < brushCount; i++) brushes[i] = ReadBrush(r);

        int opCount = r.Count(MaxOps);
        // The op count is charged to the shared budget before the array is allocated, so a huge
        // count fails early.
        budget.Ops += opCount;
        if (budget.Ops > MaxOps) throw new FormatException();
        var ops = new PaintOp[opCount];
        for (int i = 0; i < opCount; i++) ops[i] = ReadOp(r, brushes, budget);
        var commit = ReadCommit(r);
        return new PaintSession
        {
            Start = start,
            PixelsPerCell = pixels,
            Picture = picture,
            GridX = x,
            GridY = y,
            WidthCells = w,
            HeightCells = h,
            Ops = ops,
            Commit = commit,
        };
    }

    /// <summary>
    /// Pixels per cell must fall within 64 to 512, inclusive on both ends.
    /// </summary>
    private static int ReadPixelsPerCell(Reader r)
    {
        int value = r.Count(512);
        if (value < 64) throw new FormatException();
        return value;
    }

    /// <summary>
    /// All brush parameters are written as raw 8-byte little-endian doubles, in the fixed order
    /// ReadBrush reads them.
    /// </summary>
    private static void WriteBrush(Writer w, BrushPreset b)
    {
        w.Byte((byte)b.Shape);
        w.Double(b.SizeCells); w.Double(b.Hardness); w.Double(b.Opacity); w.Double(b.Flow); w.Double(b.Spacing);
        w.Double(b.PressureSize); w.Double(b.PressureOpacity); w.Double(b.VelocitySize);
        w.Double(b.TaperStart); w.Double(b.TaperEnd); w.Double(b.Grain); w.Double(b.Scatter);
        w.Double(b.SizeJitter); w.Double(b.OpacityJitter); w.Double(b.NibAngleDeg); w.Double(b.NibRatio);
        w.Double(b.MinSizeFraction);
    }

    private static BrushPreset ReadBrush(Reader r)
    {
        var shape = (BrushShape)r.Byte();
        if (shape is not (BrushShape.Round or BrushShape.Square or BrushShape.Nib or BrushShape.Spray))
            throw new FormatException();
        // Id and Name are not stored, so every decoded brush gets the same fixed pair.
        return new BrushPreset
        {
            Id = "recipe",
            Name = "Recipe",
            Shape = shape,
            SizeCells = r.Double(),
            Hardness = r.Double(),
            Opacity = r.Double(),
            Flow = r.Double(),
            Spacing = r.Double(),
            PressureSize = r.Double(),
            PressureOpacity = r.Double(),
            VelocitySize = r.Double(),
            TaperStart = r.Double(),
            TaperEnd = r.Double(),
            Grain = r.Double(),
            Scatter = r.Double(),
            SizeJitter = r.Double(),
            OpacityJitter = r.Double(),
            NibAngleDeg = r.Double(),
            NibRatio = r.Double(),
            MinSizeFraction = r.Double(),
        };
    }

    /// <summary>
    /// brush is the index into the session's brush table computed in WriteSession.
    /// </summary>
    private static void WriteOp(Writer w, PaintOp op, int brush)
    {
        w.Byte((byte)op.Kind);
        // A Resample op stores only its new pixels-per-cell value.
        if (op.Kind == PaintOpKind.Resample)
        {
            w.VarUInt((uint)op.PixelsPerCell);
            return;
        }

        w.VarUInt((uint)brush);
        // Flag bits: 1 = use pressure, 2 = symmetry axis present, 4 = points come from a derived
        // source. ReadOp rejects any other bit.
        bool axis = op.Symmetry != SymmetryMode.Off;
        bool derived = op.Source is not null && op.Kind != PaintOpKind.Fill;
        byte flags = (byte)((op.UsePressure ? 1 : 0) | (axis ? 2 : 0) | (derived ? 4 : 0));
        w.Byte(flags);
        w.Byte((byte)op.Symmetry);
        w.Byte((byte)op.Copies);
        w.VarInt(op.Seed);
        // The axis doubles are written only when symmetry is on, and ReadOp demands that pairing.
        if (axis) { w.Double(op.AxisX); w.Double(op.AxisY); }
        w.UInt32(op.Argb);
        w.Double(op.Opacity);
        w.Byte((byte)op.Blend);
        if (op.Kind == PaintOpKind.Fill)
        {
            w.VarUInt((uint)op.Seeds.Length);
            foreach (var seed in op.Seeds)
            {
                w.VarInt(seed.X); w.VarInt(seed.Y);
                w.VarInt(seed.Bounds.X); w.VarInt(seed.Bounds.Y); w.VarUInt((uint)seed.Bounds.Width); w.VarUInt((uint)seed.Bounds.Height);
            }
            w.Double(op.Tolerance);
            return;
        }

        // A derived op stores its source parameters and lets the decoder regenerate the points;
        // otherwise the points themselves are written.
        if (derived) WriteSource(w, op.Source!);
        else WritePoints(w, op.Points);
        // Batch sizes are written only for a Stream op with more than one copy, which matches the
        // condition ReadOp uses to read them.
        if (op.Kind == PaintOpKind.Stream && op.Copies > 1)
        {
            w.VarUInt((uint)op.Batches.Length);
            foreach (int count in op.Batches) w.VarUInt((uint)count);
        }
    }

    /// <summary>
    /// Validates each enum byte against its allowed range and cross-checks copies and flags against
    /// symmetry, so an inconsistent op cannot be built.
    /// </summary>
    private static PaintOp ReadOp(Reader r, BrushPreset[] brushes, Budget budget)
    {
        var kind = (PaintOpKind)r.Byte();
        if ((byte)kind > 6) throw new FormatException();
        if (kind == PaintOpKind.Resample) return new PaintOp { Kind = kind, PixelsPerCell = ReadPixelsPerCell(r) };
        // A stroke or fill op needs a brush, so a session with an empty table cannot hold one;
        // this also keeps Count from receiving −1.
        if (brushes.Length == 0) throw new FormatException();
        int brushIndex = r.Count(brushes.Length - 1);
        byte flags = r.Byte();
        if ((flags & ~7) != 0) throw new FormatException();
        var symmetry = (SymmetryMode)r.Byte();
        if ((int)symmetry > 3) throw new FormatException();
        byte copies = r.Byte();
        // The copy count is not free: it must equal the count PaintSymmetry derives from the
        // symmetry mode.
        if (copies != PaintSymmetry.Copies(symmetry)) throw new FormatException();
        bool axis = (flags & 2) != 0;
        if (axis != (symmetry != SymmetryMode.Off)) throw new FormatException();
        int seed = r.Int(int.MinValue, int.MaxValue);
        double axisX = 0, axisY = 0;
        if (axis) { axisX = r.Finite(MaxGridCoordinate); axisY = r.Finite(MaxGridCoordinate); }
        uint argb = r.UInt32();
        double opacity = r.Finite(1);
        var blend = (PaintBlend)r.Byte();
        if ((int)blend > 3) throw new FormatException();
        var op = new PaintOp
        {
            Kind = kind,
            Brush = brushes[brushIndex],
            UsePressure = (flags & 1) != 0,
            Seed = seed,
            Copies = copies,
            Symmetry = symmetry,
            AxisX = axisX,
            AxisY = axisY,
            Argb = argb,
            Opacity = opacity,
            Blend = blend,
        };
        bool derived = (flags & 4) != 0;
        if (kind == PaintOpKind.Fill)
        {
            // Fills are never derived; a set derived bit on a Fill is invalid.
            if (derived) throw new FormatException();
            int count = r.Count(MaxSeedsPerOp);
            var seeds = new FillSeed[count];
            for (int i = 0; i < count; i++)
            {
                int px = r.Int(-MaxPixelCoordinate, MaxPixelCoordinate);
                int py = r.Int(-MaxPixelCoordinate, MaxPixelCoordinate);
                int rx = r.Int(-MaxPixelCoordinate, MaxPixelCoordinate);
                int ry = r.Int(-MaxPixelCoordinate, MaxPixelCoordinate);
                int rw = r.Count(MaxPixelCoordinate);
                int rh = r.Count(MaxPixelCoordinate);
                seeds[i] = new FillSeed(px, py, new PixelRect(rx, ry, rw, rh));
            }
            return op with { Seeds = seeds, Tolerance = r.Finite(1) };
        }

        PaintPointSource? source = null;
        StrokePoint[] points;
        if (derived)
        {
            source = ReadSource(r, budget);
            // Regeneration is capped at MaxPointsPerOp, and a null result counts as corrupt; the
            // regenerated points are charged to the budget on top of the samples ReadSource
            // already counted.
            points = source.Regenerate(MaxPointsPerOp) ?? throw new FormatException();
            budget.Points += points.Length;
            if (budget.Points > MaxPoints) throw new FormatException();
        }
        else points = ReadPoints(r, budget);
        op = op with { Points = points, Source = source };
        // Batches exist only for multi-copy streams, as WriteOp decides.
        if (kind != PaintOpKind.Stream || copies == 1) return op;
        // There can be at most one batch per point. Each size is bounded by the points still
        // unassigned, and the sizes must add up to the point count exactly; e.g. 10 points as
        // batches 4, 6 pass, while 4, 5 fail.
        var batches = new int[r.Count(points.Length)];
        int used = 0;
        for (int i = 0; i < batches.Length; i++)
        {
            batches[i] = r.Count(points.Length - used);
            used += batches[i];
        }
        if (used != points.Length) throw new FormatException();
        return op with { Batches = batches };
    }

    /// <summary>
    /// Interpolated and PostCorrected sources store their samples as delta-coded points. Pen and
    /// Ellipse sources store only raw X/Y anchors.
    /// </summary>
    private static void WriteSource(Writer w, PaintPointSource s)
    {
        // The common case of a 4096-step timed grid uses a Fine tag and skips the grid bytes
        // entirely.
        bool fine = s.SampleSteps == PointSteps && s.Timed;
        switch (s.Kind)
        {
            case PaintPointSourceKind.Interpolated:
                w.Byte(fine ? TagInterpolatedFine : TagInterpolated);
                if (!fine) WriteSampleGrid(w, s);
                w.Double(s.Step);
                WritePoints(w, s.Samples, s.SampleSteps, s.Timed);
                break;
            case PaintPointSourceKind.PostCorrected:
                w.Byte(fine ? TagPostCorrectedFine : TagPostCorrected);
                if (!fine) WriteSampleGrid(w, s);
                w.Double(s.Strength);
                w.Double(s.Tolerance);
                WritePoints(w, s.Samples, s.SampleSteps, s.Timed);
                break;
            case PaintPointSourceKind.Pen:
                w.Byte(TagPen);
                w.Double(s.Step);
                w.Byte((byte)((s.Closed ? 1 : 0) | (s.Smooth ? 2 : 0)));
                WriteCorners(w, s.Samples);
                break;
            // Any kind other than the three above is written as an ellipse.
            default:
                w.Byte(TagEllipse);
                WriteCorners(w, s.Samples);
                break;
        }
    }

    private static void WriteSampleGrid(Writer w, PaintPointSource s)
    {
        w.Byte((byte)(s.Timed ? 1 : 0));
        // The grid is stored as its base-2 exponent, e.g. 256 steps is written as 8;
        // ReadSampleGrid accepts 4 to 12, so non-power-of-two steps would not decode back to the
        // same value.
        w.Byte((byte)BitOperations.Log2((uint)s.SampleSteps));
    }

    private static void WriteCorners(Writer w, StrokePoint[] points)
    {
        w.VarUInt((uint)points.Length);
        foreach (var p in points) { w.Double(p.X); w.Double(p.Y); }
    }

    /// <summary>
    /// Each tag is read back with the same fields and order its WriteSource branch used.
    /// </summary>
    private static PaintPointSource ReadSource(Reader r, Budget budget)
    {
        byte kind = r.Byte();
        switch (kind)
        {
            case TagInterpolatedFine:
            case TagInterpolated:
            {
                int sampleSteps;
                bool timed;
                if (kind == TagInterpolatedFine)
                {
                    sampleSteps = PointSteps;
                    timed = true;
                }
                else (sampleSteps, timed) = ReadSampleGrid(r);
                double step = r.Finite(MaxGridCoordinate);
                return new PaintPointSource
                {
                    Kind = PaintPointSourceKind.Interpolated,
                    Step = step,
                    SampleSteps = sampleSteps,
                    Timed = timed,
                    Samples = ReadPoints(r, budget, sampleSteps, timed),
                };
            }
            case TagPostCorrectedFine:
            case TagPostCorrected:
            {
                int sampleSteps;
                bool timed;
                if (kind == TagPostCorrectedFine)
                {
                    sampleSteps = PointSteps;
                    timed = true;
                }
                else (sampleSteps, timed) = ReadSampleGrid(r);
                double strength = r.Finite(1);
                double tolerance = r.Finite(MaxGridCoordinate);
                return new PaintPointSource
                {
                    Kind = PaintPointSourceKind.PostCorrected,
                    Strength = strength,
                    Tolerance = tolerance,
                    SampleSteps = sampleSteps,
                    Timed = timed,
                    Samples = ReadPoints(r, budget, sampleSteps, timed),
                };
            }
            case TagPen:
            {
                double step = r.Finite(MaxGridCoordinate);
                byte flags = r.Byte();
                if ((flags & ~3) != 0) throw new FormatException();
                return new PaintPointSource
                {
                    Kind = PaintPointSourceKind.Pen,
                    Step = step,
                    Closed = (flags & 1) != 0,
                    Smooth = (flags & 2) != 0,
                    Samples = ReadCorners(r, MaxPenAnchors),
                };
            }
            case TagEllipse:
                // An ellipse is defined by at most two corner points.
                return new PaintPointSource { Kind = PaintPointSourceKind.Ellipse, Samples = ReadCorners(r, 2) };
            default:
                throw new FormatException();
        }
    }

    private static (int SampleSteps, bool Timed) ReadSampleGrid(Reader r)
    {
        byte flags = r.Byte();
        if ((flags & ~1) != 0) throw new FormatException();
        byte exponent = r.Byte();
        // The exponent must be within 4 to 12, so sample grids range from 16 to 4096 steps per
        // unit.
        if (exponent is < 4 or > 12) throw new FormatException();
        return (1 << exponent, (flags & 1) != 0);
    }

    /// <summary>
    /// Corners carry only X and Y; pressure is fixed at 1 and time at 0 on read.
    /// </summary>
    private static StrokePoint[] ReadCorners(Reader r, int max)
    {
        int count = r.Count(max);
        var points = new StrokePoint[count];
        for (int i = 0; i < count; i++)
            points[i] = new StrokePoint(r.Finite(MaxGridCoordinate), r.Finite(MaxGridCoordinate), 1, 0);
        return points;
    }

    /// <summary>
    /// The first point is stored as absolute quantized values; later points store the change in
    /// their step (a second difference), so points moving at steady speed encode as zeros. Pressure
    /// uses a plain first difference.
    /// </summary>
    private static void WritePoints(Writer w, StrokePoint[] points, int steps = PointSteps, bool timed = true)
    {
        w.VarUInt((uint)points.Length);
        // x, y, t, p hold the previous quantized point and dx, dy, dt the previous step;
        // ReadPoints keeps the same state to undo the coding.
        long x = 0, y = 0, t = 0, dx = 0, dy = 0, dt = 0, p = 0;
        for (int i = 0; i < points.Length; i++)
        {
            var pt = points[i];
            // Worked x: quantized 0, 10, 20, 31 is written as 0, 10, 0, 1 (the step changes 0→10,
            // 10→10, 10→11).
            long qx = (long)Math.Round(pt.X * steps);
            long qy = (long)Math.Round(pt.Y * steps);
            long qt = timed ? (long)Math.Round(pt.TimeMs * 16) : 0;
            long qp = (long)Math.Round(pt.Pressure * 1024);
            if (i == 0)
            {
                w.VarLong(qx); w.VarLong(qy);
                if (timed) w.VarLong(qt);
            }
            else
            {
                // When untimed, qt is always 0, so dt stays 0 and nothing is written for time.
                long nextDx = qx - x, nextDy = qy - y, nextDt = qt - t;
                w.VarLong(nextDx - dx); w.VarLong(nextDy - dy);
                if (timed) w.VarLong(nextDt - dt);
                dx = nextDx; dy = nextDy; dt = nextDt;
            }
            // Pressure is written for every point, including the first, as a change on the
            // 1024-step grid.
            w.VarLong(qp - p);
            x = qx; y = qy; t = qt; p = qp;
        }
    }

    /// <summary>
    /// Charges the point count to the budget before allocating, then rebuilds each point by adding
    /// the decoded second differences back.
    /// </summary>
    private static StrokePoint[] ReadPoints(Reader r, Budget budget, int steps = PointSteps, bool timed = true)
    {
        int count = r.Count(MaxPointsPerOp);
        budget.Points += count;
        if (budget.Points > MaxPoints) throw new FormatException();
        var points = new StrokePoint[count];
        long x = 0, y = 0, t = 0, dx = 0, dy = 0, dt = 0, p = 0;
        // Coordinates are bounded in grid ticks, so the limit scales with steps, e.g. 2^20 * 4096
        // = 2^32 on the fine grid.
        long limit = (long)MaxGridCoordinate * steps;
        for (int i = 0; i < count; i++)
        {
            if (i == 0)
            {
                x = r.Long(); y = r.Long();
                if (timed) t = r.Long();
            }
            else
            {
                dx += r.Long(); dy += r.Long();
                if (timed) dt += r.Long();
                x += dx; y += dy; t += dt;
            }
            p += r.Long();
            // Each point is range-checked after reconstruction, so accumulated deltas cannot drift
            // outside the grid, time, or 0–1024 pressure range.
            if (x < -limit || x > limit || y < -limit || y > limit || t < -(1L << 44) || t > 1L << 44 || p is < 0 or > 1024)
                throw new FormatException();
            points[i] = new StrokePoint(x / (double)steps, y / (double)steps, p / 1024.0, t / 16.0);
        }
        return points;
    }

    /// <summary>
    /// The commit stores its area, max edge and a flags byte: bit 1 = coverage mask present, bit 2
    /// = crop present.
    /// </summary>
    private static void WriteCommit(Writer w, PaintCommit c)
    {
        w.VarInt(c.Area.X); w.VarInt(c.Area.Y); w.VarUInt((uint)c.Area.Width); w.VarUInt((uint)c.Area.Height);
        w.VarUInt((uint)c.MaxEdge);
        // The coverage mask is reduced to on/off and stored as alternating run lengths that begin
        // with an "off" run, which may be empty.
        w.Byte((byte)((c.Coverage != null ? 1 : 0) | (c.Crop is not null ? 2 : 0)));
        if (c.Coverage != null)
        {
            var runs = new List<int>();
            byte last = 0;
            int count = 0;
            foreach (byte v in c.Coverage)
            {
                // Any nonzero byte counts as covered.
                byte normalized = v == 0 ? (byte)0 : (byte)1;
                if (normalized == last) count++;
                else { runs.Add(count); last = normalized; count = 1; }
            }
            // The final run is flushed after the loop. E.g. coverage 1,1,0 gives runs 0, 2, 1.
            runs.Add(count);
            w.VarUInt((uint)runs.Count);
            foreach (int run in runs) w.VarUInt((uint)run);
        }
        if (c.Crop is { } crop) { w.VarUInt((uint)crop.X); w.VarUInt((uint)crop.Y); w.VarUInt((uint)crop.Width); w.VarUInt((uint)crop.Height); }
    }

    /// <summary>
    /// The flattened size comes from PaintFlatten.SizeFor and must not exceed 4096 on either side;
    /// the coverage length and crop bounds are then checked against that size.
    /// </summary>
    private static PaintCommit ReadCommit(Reader r)
    {
        int x = r.Int(-MaxPixelCoordinate, MaxPixelCoordinate), y = r.Int(-MaxPixelCoordinate, MaxPixelCoordinate);
        int w = r.Count(MaxPixelCoordinate), h = r.Count(MaxPixelCoordinate);
        int maxEdge = r.Count(4096);
        if (w == 0 || h == 0 || maxEdge == 0) throw new FormatException();
        var area = new PixelRect(x, y, w, h);
        var (fw, fh) = PaintFlatten.SizeFor(area, maxEdge);
        if (fw > 4096 || fh > 4096) throw new FormatException();
        byte flags = r.Byte();
        if ((flags & ~3) != 0) throw new FormatException();
        byte[]? coverage = null;
        if ((flags & 1) != 0)
        {
            // The mask must cover exactly fw * fh pixels, so the encoder's coverage length has to
            // match that size to decode.
            int pixels = fw * fh;
            coverage = new byte[pixels];
            // At most pixels + 1 runs are allowed, since a leading empty run can add one to the
            // count.
            int runs = r.Count(pixels + 1);
            int offset = 0;
            byte value = 0;
            for (int i = 0; i < runs; i++)
            {
                // Each run is bounded by the pixels not yet filled. Runs start at 0 and toggle,
                // and only the odd runs set bytes to 1.
                int length = r.Count(pixels - offset);
                if (value != 0) coverage.AsSpan(offset, length).Fill(1);
                offset += length;
                value ^= 1;
            }
            if (offset != pixels) throw new FormatException();
        }
        PixelRect? crop = null;
        if ((flags & 2) != 0)
        {
            // The crop origin must lie inside the flattened image, and its size must fit within
            // what remains from that origin, so the crop never extends past fw by fh.
            int cx = r.Count(fw - 1), cy = r.Count(fh - 1), cw = r.Count(fw - cx), ch = r.Count(fh - cy);
            if (cw == 0 || ch == 0) throw new FormatException();
            crop = new PixelRect(cx, cy, cw, ch);
        }
        return new PaintCommit { Area = area, MaxEdge = maxEdge, Coverage = coverage, Crop = crop };
    }

    /// <summary>
    /// Running totals shared by every session and op during one decode.
    /// </summary>
    private sealed class Budget { public long Ops, Points; }

    /// <summary>
    /// A growable byte buffer; only Buffer[0..Length) holds written data.
    /// </summary>
    private sealed class Writer
    {
        public byte[] Buffer = new byte[4096];
        public int Length;

        /// <summary>
        /// Grows to double the size, or to the exact need if that is larger, so single large writes
        /// such as picture bytes fit in one resize.
        /// </summary>
        void Ensure(int more)
        {
            if (Length + more <= Buffer.Length) return;
            Array.Resize(ref Buffer, Math.Max(Buffer.Length * 2, Length + more));
        }
        public void Byte(byte v) { Ensure(1); Buffer[Length++] = v; }
        public void Bytes(byte[] v) { Ensure(v.Length); v.CopyTo(Buffer, Length); Length += v.Length; }
        public void VarUInt(uint v) => VarULong(v);
        public void VarInt(int v) => VarLong(v);
        /// <summary>
        /// Zigzag maps signed values to unsigned so small magnitudes stay short: 0→0, −1→1, 1→2,
        /// −2→3.
        /// </summary>
        public void VarLong(long v) => VarULong(unchecked((ulong)((v << 1) ^ (v >> 63))));
        /// <summary>
        /// Writes 7 bits per byte, low bits first, setting the high bit while more follow; e.g. 300
        /// is written as 0xAC 0x02. A 64-bit value needs at most 10 bytes, hence Ensure(10).
        /// </summary>
        void VarULong(ulong v) { Ensure(10); while (v >= 128) { Buffer[Length++] = (byte)(v | 128); v >>= 7; } Buffer[Length++] = (byte)v; }
        public void UInt32(uint v) { Ensure(4); BinaryPrimitives.WriteUInt32LittleEndian(Buffer.AsSpan(Length), v); Length += 4; }
        public void Double(double v) { Ensure(8); BinaryPrimitives.WriteDoubleLittleEndian(Buffer.AsSpan(Length), v); Length += 8; }
    }

    /// <summary>
    /// Reads forward from _at and throws FormatException on any overrun or out-of-range value,
    /// which TryDecode turns into null.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] _data;
        private int _at;
        public Reader(byte[] data) => _data = data;
        public bool AtEnd => _at == _data.Length;
        public byte Byte() => _at < _data.Length ? _data[_at++] : throw new FormatException();
        public byte[] Bytes(int length)
        {
            // Casting to uint also rejects a negative length, since it becomes a huge value.
            if ((uint)length > (uint)(_data.Length - _at)) throw new FormatException();
            var bytes = _data.AsSpan(_at, length).ToArray();
            _at += length;
            return bytes;
        }
        ulong VarULong()
        {
            ulong result = 0;
            // Stops after 10 bytes; a value whose continuation bit is still set after that is
            // invalid.
            for (int shift = 0; shift < 70; shift += 7)
            {
                byte v = Byte();
                result |= (ulong)(v & 127) << shift;
                if ((v & 128) == 0) return result;
            }
            throw new FormatException();
        }
        /// <summary>
        /// Undoes the zigzag: even values map to non-negative, odd to negative (3 → −2).
        /// </summary>
        public long Long() { ulong v = VarULong(); return (long)(v >> 1) ^ -((long)(v & 1)); }
        /// <summary>
        /// max is an inclusive upper bound; a negative max rejects every value.
        /// </summary>
        public int Count(int max) { ulong v = VarULong(); if (max < 0 || v > (ulong)max) throw new FormatException(); return (int)v; }
        public int Int(int min, int max) { long v = Long(); if (v < min || v > max) throw new FormatException(); return (int)v; }
        public uint UInt32()
        {
            // A value needs 4 more bytes past _at, and too few left throws.
            if ((uint)_data.Length - _at < 4) throw new FormatException();
            uint v = BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(_at)); _at += 4; return v;
        }
        public double Double()
        {
            if ((uint)_data.Length - _at < 8) throw new FormatException();
            double v = BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(_at)); _at += 8;
            if (!double.IsFinite(v)) throw new FormatException();
            return v;
        }
        /// <summary>
        /// Accepts only finite doubles whose magnitude does not exceed maxAbs; negative values are
        /// allowed.
        /// </summary>
        public double Finite(double maxAbs) { double v = Double(); if (Math.Abs(v) > maxAbs) throw new FormatException(); return v; }
    }

}
