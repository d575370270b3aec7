/*
 * Stores a square grid of byte samples of normalised signed distance, decodes each byte through a
 * 256-entry table chosen by the linear or sqrt encoding, and samples the grid as a continuous
 * field. WaterMapDef is the serialised form: FromDef caches decoded maps per definition object
 * and, through a four-slot ring, per equal content, while ToDef recompresses the samples. Point
 * queries turn texture coordinates into texel coordinates and interpolate bilinearly. Within three
 * pixels of the shoreline they blend towards a monotone bicubic that takes over fully inside two
 * pixels. Bound helpers give conservative slope, curvature and value limits, and TexelCell carries
 * one lookup's cell so a later GradientAt can reuse its samples.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies;

/// <summary>
/// A compact square world water mask. Samples are normalised signed distance to the ocean boundary:
/// positive means open water, zero means shoreline and negative means land. Normalised values are scaled
/// to pixels by <see cref="WaterMapDef.DistanceRangePixels"/>, which is stored per map.
/// </summary>
public sealed class WaterMap2D
{
    public const double DefaultCoastWidthMetres = 20_000d;

    /// <summary>
    /// Largest accepted side; ValidateDimensions rejects wider maps and also uses it as the cap on
    /// the distance range.
    /// </summary>
    public const int MaximumSide = 4096;
    /// <summary>
    /// Sample count of a maximal map, 4096 × 4096 = 16,777,216; Decode allows base64 text of up to
    /// twice this many characters.
    /// </summary>
    public const int MaximumSampleCount = MaximumSide * MaximumSide;
    /// <summary>
    /// Row-major copy owned by this map, indexed y * Width + x; only the constructor writes it.
    /// </summary>
    private readonly byte[] _samples;
    /// <summary>
    /// One of the shared static tables, LinearValues or SqrtValues, mapping a byte to its
    /// normalised value.
    /// </summary>
    private readonly double[] _decodedValues;
    /// <summary>
    /// Next ring slot to overwrite in RecentMaps and RecentSamples; it is read and written only
    /// while RecentMaps is locked.
    /// </summary>
    private static int _nextRecent;

    public WaterMap2D(
        int width,
        int height,
        double distanceRangePixels,
        ReadOnlySpan<byte> samples,
        string encoding = "linear")
    {
        // ValidateDimensions caps both sides at 4096, so width * height below cannot overflow.
        ValidateDimensions(width, height, distanceRangePixels);

        // Only these exact lowercase strings are accepted; null fails this check too.
        if (encoding is not ("linear" or "sqrt"))
            throw new InvalidDataException("Water map encoding must be linear or sqrt.");

        if (samples.Length != width * height)
            throw new InvalidDataException("Water map sample count does not match its dimensions.");

        Width = width;
        Height = height;
        DistanceRangePixels = distanceRangePixels;
        Encoding = encoding;
        SqrtEncoded = encoding == "sqrt";
        // The table is chosen once, so DecodeSample is a single array lookup with no per-sample
        // branch on the encoding.
        _decodedValues = SqrtEncoded ? SqrtValues : LinearValues;
        // ToArray copies the span, so the caller may reuse its buffer afterwards without changing
        // the map.
        _samples = samples.ToArray();
        // step ends as the largest absolute difference between decoded horizontal or vertical
        // neighbours; a uniform map leaves it 0.
        var step = 0d;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var value = DecodeSample(_samples[y * width + x]);
            if (x > 0)
                step = Math.Max(step, Math.Abs(value - DecodeSample(_samples[y * width + x - 1])));
            if (y > 0)
                step = Math.Max(step, Math.Abs(value - DecodeSample(_samples[(y - 1) * width + x])));
        }

        // Maps at least 4 wide can take the bicubic path, so the bound is enlarged: with step 0.1
        // and range 8 it is 9·0.1 + 3·0.01·8 = 1.14. Narrower maps are only bilinear, whose slope
        // along each axis cannot exceed step.
        MaxSlopePerTexel = width < 4 ? step : 9d * step + 3d * step * step * distanceRangePixels;

        MaxSampleStep = step;
    }

    /// <summary>
    /// The unscaled neighbour step from the constructor, before the bicubic enlargement applied to
    /// MaxSlopePerTexel.
    /// </summary>
    internal double MaxSampleStep { get; }


    public int Width { get; }

    public int Height { get; }

    public double DistanceRangePixels { get; }

    /// <summary>
    /// How byte samples decode. "linear" is value = (127.5 − b) / 127.5. "sqrt" stores the signed square
    /// root of that value, decoded as magnitude² · sign(magnitude), which spends resolution at the coast.
    /// </summary>
    public string Encoding { get; }

    public bool SqrtEncoded { get; }

    public double MaxSlopePerTexel { get; }

    /// <summary>Row-major normalised signed distance, one unsigned byte per sample.</summary>
    public ReadOnlySpan<byte> Samples => _samples;


    /// <summary>
    /// ConditionalWeakTable keys by reference, so the same definition object decodes once and its
    /// entry lives only as long as that object; equal but distinct records fall through to
    /// DecodeByContent.
    /// </summary>
    public static WaterMap2D FromDef(WaterMapDef definition) =>
        Decoded.GetValue(definition, DecodeByContent);

    /// <summary>
    /// Matches on every field that affects decoding, comparing the base64 text ordinally, so
    /// definitions with identical content return the same WaterMap2D instance.
    /// </summary>
    private static WaterMap2D DecodeByContent(WaterMapDef definition)
    {
        lock (RecentMaps)
        {
            for (var i = 0; i < RecentMaps.Length; i++)
            {
                var recent = RecentMaps[i];
                // A null Encoding is compared as linear here.
                if (recent is not null && recent.Width == definition.Width &&
                    recent.Height == definition.Height &&
                    recent.DistanceRangePixels == definition.DistanceRangePixels &&
                    recent.Encoding == (definition.Encoding ?? "linear") &&
                    string.Equals(RecentSamples[i], definition.SamplesDeflateBase64, StringComparison.Ordinal))
                    return recent;
            }
        }

        // Small ring of recent decodes keyed by sample content, so equal definitions share one map.
        var decoded = Decode(definition);
        // The lock is not held while decoding; it is taken again only to store the result, which
        // overwrites slots in insertion order once all four are filled.
        lock (RecentMaps)
        {
            RecentMaps[_nextRecent] = decoded;
            RecentSamples[_nextRecent] = definition.SamplesDeflateBase64;
            // Cycles 0, 1, 2, 3, 0, so the ring keeps the four most recent decodes.
            _nextRecent = (_nextRecent + 1) % RecentMaps.Length;
        }

        return decoded;
    }
    /// <summary>
    /// Shared by the constructor and Decode: accepts sides from 2 to 4096 with height equal to
    /// width, and ranges in (0, 4096].
    /// </summary>
    internal static void ValidateDimensions(int width, int height, double range)
    {
        if (width is < 2 or > MaximumSide || height != width)
            throw new InvalidDataException($"Water maps must be square, from 2 to {MaximumSide} pixels wide.");

        // NaN and both infinities fail IsFinite.
        if (!double.IsFinite(range) || range <= 0d || range > MaximumSide)
            throw new InvalidDataException("Water map distance range must be finite and positive, at most 4096 pixels.");
    }

    private static WaterMap2D Decode(WaterMapDef definition)
    {
        // Dimensions are checked before the width × height buffer is allocated, so a bad header
        // cannot ask for more than 16,777,216 bytes.
        ValidateDimensions(definition.Width, definition.Height, definition.DistanceRangePixels);
        // The length cap is checked before base64 decoding, so oversized text is rejected without
        // being decoded.
        if (string.IsNullOrEmpty(definition.SamplesDeflateBase64) ||
            definition.SamplesDeflateBase64.Length > MaximumSampleCount * 2)
            throw new InvalidDataException("Water map encoded samples exceed their size budget.");

        byte[] compressed;
        try
        {
            compressed = Convert.FromBase64String(definition.SamplesDeflateBase64);
        }
        catch (FormatException ex)
        {
            // Rethrown as InvalidDataException so malformed base64 surfaces with the same
            // exception type as the other checks.
            throw new InvalidDataException("Water map samples are not valid base64.", ex);
        }

        // ZLib stream read into a buffer of exactly the expected size; trailing data is rejected.
        using var input = new MemoryStream(compressed, writable: false);
        using var inflate = new ZLibStream(input, CompressionMode.Decompress);
        var samples = new byte[definition.Width * definition.Height];
        try
        {
            // ReadExactly loops over partial reads until the buffer is full and throws
            // EndOfStreamException if the stream ends first.
            inflate.ReadExactly(samples);
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("Water map expanded samples are truncated.", ex);
        }
        // Any byte left after the full buffer means the stream holds more than width × height
        // samples.
        if (inflate.ReadByte() != -1)
            throw new InvalidDataException("Water map expanded samples exceed their dimensions.");

        // The constructor repeats the dimension checks and also validates Encoding.
        return new WaterMap2D(
            definition.Width,
            definition.Height,
            definition.DistanceRangePixels,
            samples,
            definition.Encoding);
    }

    /// <summary>
    /// Produces what Decode reads: the same ZLib format over the same row-major bytes, with
    /// dimensions, range and encoding carried over.
    /// </summary>
    public WaterMapDef ToDef()
    {
        using var raw = new MemoryStream();
        // Disposing the ZLibStream before raw.ToArray flushes the compressed tail; leaveOpen keeps
        // raw readable after that.
        using (var deflate = new ZLibStream(raw, CompressionLevel.SmallestSize, leaveOpen: true))
            deflate.Write(_samples);

        return new WaterMapDef
        {
            Width = Width,
            Height = Height,
            DistanceRangePixels = DistanceRangePixels,
            Encoding = Encoding,
            SamplesDeflateBase64 = Convert.ToBase64String(raw.ToArray())
        };
    }

    /// <summary>
    /// Distance in pixels at texture coordinates u and v; sampling clamps at the map edges.
    /// </summary>
    public double DistancePixelsAt(double u, double v) => NormalizedAt(u, v) * DistanceRangePixels;

    /// <summary>Dimensionless normalised distance at texture coordinates u and v.</summary>
    public double NormalizedAt(double u, double v)
    {
        // Non-finite coordinates read as −1, the land end of the range.
        if (!double.IsFinite(u) || !double.IsFinite(v)) return -1d;
        // The −0.5 puts texel centres on integers: with Width 4, u = 0.375 gives tx = 1.0, the
        // centre of texel 1.
        return NormalizedAtTexel(u * Width - 0.5, v * Height - 0.5);
    }

    internal double NormalizedAtTexel(double tx, double ty)
    {
        if (!double.IsFinite(tx) || !double.IsFinite(ty)) return -1d;
        // Clamping makes points outside the map repeat the edge samples; at the last column x0 and
        // x1 are both Width − 1 and fx is 0.
        var x = Math.Clamp(tx, 0d, Width - 1d);
        var y = Math.Clamp(ty, 0d, Height - 1d);
        var x0 = (int)x;
        var y0 = (int)y;
        var x1 = Math.Min(x0 + 1, Width - 1);
        var y1 = Math.Min(y0 + 1, Height - 1);
        var v00 = DecodeSample(_samples[y0 * Width + x0]);
        var v10 = DecodeSample(_samples[y0 * Width + x1]);
        var v01 = DecodeSample(_samples[y1 * Width + x0]);
        var v11 = DecodeSample(_samples[y1 * Width + x1]);
        var fx = x - x0;
        var fy = y - y0;
        var top = v00 + (v10 - v00) * fx;
        var bottom = v01 + (v11 - v01) * fx;
        var linear = top + (bottom - top) * fy;
        // At three or more pixels from the shoreline, or on maps under 4 wide, the bilinear value
        // is final and the 4×4 neighbourhood is not read.
        if (Width < 4 || Math.Abs(linear) * DistanceRangePixels >= 3d)
            return linear;

        // Neighbour columns and rows clamp at the edges, so edge cells repeat samples instead of
        // indexing outside the array.
        var xm = Math.Max(x0 - 1, 0);
        var xp = Math.Min(x0 + 2, Width - 1);
        // Rows y0 − 1, y0, y1 and y0 + 2 (clamped) are each interpolated across x, then the four
        // results are interpolated down y by fy.
        var upper = CubicRow(xm, x0, x1, xp, Math.Max(y0 - 1, 0), fx);
        var centre = MonotoneCubic(Sample(xm, y0), v00, v10, Sample(xp, y0), fx);
        var lower = MonotoneCubic(Sample(xm, y1), v01, v11, Sample(xp, y1), fx);
        var lower2 = CubicRow(xm, x0, x1, xp, Math.Min(y0 + 2, Height - 1), fx);
        var cubic = MonotoneCubic(upper, centre, lower, lower2, fy);
        // blend is 0 within 2 pixels of the shoreline and 1 from 3 pixels, eased by 3b² − 2b³.
        // With range 8 and linear 0.3125 (2.5 pixels), blend and its eased weight are both 0.5,
        // giving the midpoint of cubic and linear.
        var blend = Math.Clamp(Math.Abs(linear) * DistanceRangePixels - 2d, 0d, 1d);
        return cubic + (linear - cubic) * (blend * blend * (3d - 2d * blend));
    }



    /// <summary>
    /// Decodes the byte at integer texel (x, y); callers pass indices already clamped to the map.
    /// </summary>
    private double Sample(int x, int y) => DecodeSample(_samples[y * Width + x]);

    // Per-cell bounds on the slope and curvature of the interpolated field.
    internal void CellBounds(int x0, int y0, out double slope, out double curvature)
    {
        // The cell spans x0..x1 and y0..y1 with clamped neighbours xm, xp, ym and yp, laid out as
        // in NormalizedAtTexel.
        var x1 = Math.Min(x0 + 1, Width - 1);
        var y1 = Math.Min(y0 + 1, Height - 1);
        var xm = Math.Max(x0 - 1, 0);
        var xp = Math.Min(x0 + 2, Width - 1);
        var ym = Math.Max(y0 - 1, 0);
        var yp = Math.Min(y0 + 2, Height - 1);
        var v00 = Sample(x0, y0);
        var v10 = Sample(x1, y0);
        var v01 = Sample(x0, y1);
        var v11 = Sample(x1, y1);
        // textureMaximum and textureNormal are the largest corner differences across x and down y;
        // they bound the bilinear slope on each axis.
        var textureMaximum = Math.Max(Math.Abs(v10 - v00), Math.Abs(v11 - v01));
        var textureNormal = Math.Max(Math.Abs(v01 - v00), Math.Abs(v11 - v10));
        double sx, sy;
        // Maps under 4 wide only use the bilinear path, so the bilinear differences are the whole
        // bound.
        if (Width < 4)
        {
            sx = textureMaximum;
            sy = textureNormal;
        }
        else
        {
            var m0 = RowSlope(xm, x0, x1, xp, ym);
            var m1 = RowSlope(xm, x0, x1, xp, y0);
            var m2 = RowSlope(xm, x0, x1, xp, y1);
            var m3 = RowSlope(xm, x0, x1, xp, yp);
            // Each RowSlope bounds one row's x-derivative; the inner rows contribute their maximum
            // plus 4/3 of their sum and the outer rows 4/9, combining them into a bound for the
            // value interpolated down y.
            var hermite = Math.Max(m1, m2) + 4d / 9d * (m0 + m3) + 4d / 3d * (m1 + m2);
            var spread = Math.Max(Math.Max(v00, v10), Math.Max(v01, v11)) -
                Math.Min(Math.Min(v00, v10), Math.Min(v01, v11));
            var normalStep = 7.5 * spread;
            // The added term matches the blend: 1.5 is the steepest slope of 3b² − 2b³,
            // DistanceRangePixels · textureMaximum bounds how fast its argument changes across the
            // cell, and spread is used as the gap between the two interpolants.
            sx = Math.Max(hermite, textureMaximum) + spread * 1.5 * DistanceRangePixels * textureMaximum;
            sy = Math.Max(normalStep, textureNormal) + spread * 1.5 * DistanceRangePixels * textureNormal;
        }

        // The two per-axis bounds combine as the length of a gradient vector.
        slope = Math.Sqrt(sx * sx + sy * sy);
        var m10 = Sample(xm, y0);
        var m14 = Sample(xp, y0);
        var m01 = Sample(xm, y1);
        var m15 = Sample(xp, y1);
        // Central-difference x-tangents at the four corners; the trailing labels index them
        // [row][column], so mt1 is the tangent at (x1, y0).
        var mt0 = (v10 - m10) * 0.5; // tangent[0][0]
        var mt1 = (m14 - v00) * 0.5; // tangent[0][1]
        var mt2 = (v11 - m01) * 0.5; // tangent[1][0]
        var mt3 = (m15 - v01) * 0.5; // tangent[1][1]
        // The same central differences taken down y, at the same four corners in the same order.
        var mn0 = (v01 - Sample(x0, ym)) * 0.5; // normal[0][0]
        var mn1 = (v11 - Sample(x1, ym)) * 0.5; // normal[0][1]
        var mn2 = (Sample(x0, yp) - v00) * 0.5; // normal[1][0]
        var mn3 = (Sample(x1, yp) - v10) * 0.5; // normal[1][1]
        // dux and dvx are how much the x-tangent changes across and down the cell; duy and dvy are
        // the same for the y-tangent.
        var dux = Math.Max(Math.Abs(mt1 - mt0), Math.Abs(mt3 - mt2));
        var dvx = Math.Max(Math.Abs(mt2 - mt0), Math.Abs(mt3 - mt1));
        var duy = Math.Max(Math.Abs(mn1 - mn0), Math.Abs(mn3 - mn2));
        var dvy = Math.Max(Math.Abs(mn2 - mn0), Math.Abs(mn3 - mn1));

        // The root sum of squares of these four tangent changes gives one curvature bound for the
        // whole cell.
        curvature = Math.Sqrt(dux * dux + dvx * dvx + duy * duy + dvy * dvy);
    }

    /// <summary>
    /// Bounds the x-derivative of one monotone cubic row segment: the Hermite basis derivatives
    /// peak at 1.5 for the value step and at 1 for each end tangent, giving 1.5|step| + |left| +
    /// |right|.
    /// </summary>
    private double RowSlope(int xm, int x0, int x1, int xp, int y)
    {
        var am = Sample(xm, y);
        var a = Sample(x0, y);
        var b = Sample(x1, y);
        var bp = Sample(xp, y);
        var step = b - a;
        return 1.5 * Math.Abs(step) + Math.Abs(Tangent(a - am, step)) + Math.Abs(Tangent(step, bp - b));
    }
    /// <summary>
    /// Returns the same value as the overload without a cell, but also records the cell so
    /// GradientAt can reuse its samples; non-finite input leaves cell at default with Valid false.
    /// </summary>
    internal double NormalizedAtTexel(double tx, double ty, out TexelCell cell)
    {
        cell = default;
        if (!double.IsFinite(tx) || !double.IsFinite(ty)) return -1d;
        var x = Math.Clamp(tx, 0d, Width - 1d);
        var y = Math.Clamp(ty, 0d, Height - 1d);
        var x0 = (int)x;
        var y0 = (int)y;
        var x1 = Math.Min(x0 + 1, Width - 1);
        var y1 = Math.Min(y0 + 1, Height - 1);
        var a = DecodeSample(_samples[y0 * Width + x0]);
        var b = DecodeSample(_samples[y0 * Width + x1]);
        var c = DecodeSample(_samples[y1 * Width + x0]);
        var d = DecodeSample(_samples[y1 * Width + x1]);
        var fx = x - x0;
        var fy = y - y0;
        cell.Valid = true;
        cell.X0 = x0;
        cell.Y0 = y0;
        cell.X1 = x1;
        cell.Y1 = y1;
        cell.Xm = Math.Max(x0 - 1, 0);
        cell.Xp = Math.Min(x0 + 2, Width - 1);
        cell.Ym = Math.Max(y0 - 1, 0);
        cell.Yp = Math.Min(y0 + 2, Height - 1);
        cell.Fx = fx;
        cell.Fy = fy;
        cell.A = a;
        cell.B = b;
        cell.C = c;
        cell.D = d;
        var top = a + (b - a) * fx;
        var bottom = c + (d - c) * fx;
        var linear = top + (bottom - top) * fy;
        // On this bilinear path HasSides and HasRows stay false, so GradientAt loads those
        // neighbours itself.
        if (Width < 4 || Math.Abs(linear) * DistanceRangePixels >= 3d)
            return linear;
        var xm = cell.Xm;
        var xp = cell.Xp;
        var ym = cell.Ym;
        var yp = cell.Yp;
        // Each of the 16 samples is read once; the side and row neighbours among them are kept in
        // cell so GradientAt need not read them again.
        var memo00 = Sample(xm, ym);
        var memo10 = Sample(x0, ym);
        var memo20 = Sample(x1, ym);
        var memo30 = Sample(xp, ym);
        var upper = MonotoneCubic(memo00, memo10, memo20, memo30, fx);
        var memo01 = Sample(xm, y0);
        var memo31 = Sample(xp, y0);
        var lower = MonotoneCubic(memo01, a, b, memo31, fx);
        var memo02 = Sample(xm, y1);
        var memo32 = Sample(xp, y1);
        var lower2 = MonotoneCubic(memo02, c, d, memo32, fx);
        var memo03 = Sample(xm, yp);
        var memo13 = Sample(x0, yp);
        var memo23 = Sample(x1, yp);
        var memo33 = Sample(xp, yp);
        var bottomRow = MonotoneCubic(memo03, memo13, memo23, memo33, fx);
        cell.HasSides = cell.HasRows = true;
        cell.Am = memo01;
        cell.Bp = memo31;
        cell.Cm = memo02;
        cell.Dp = memo32;
        cell.Top0 = memo10;
        cell.Top1 = memo20;
        cell.Bottom0 = memo13;
        cell.Bottom1 = memo23;
        var cubic = MonotoneCubic(upper, lower, lower2, bottomRow, fy);
        var blend = Math.Clamp(Math.Abs(linear) * DistanceRangePixels - 2d, 0d, 1d);
        return cubic + (linear - cubic) * (blend * blend * (3d - 2d * blend));
    }

    /// <summary>
    /// Gradient in texel units from central-difference tangents at the four corners, blended
    /// bilinearly by the stored fractions, rather than by differentiating the blended value.
    /// Passing cell by ref keeps any neighbours loaded here cached in the caller's copy.
    /// </summary>
    internal void GradientAt(ref TexelCell cell, out double gx, out double gy)
    {
        gx = gy = 0d;
        // A default cell, from non-finite input, yields a zero gradient.
        if (!cell.Valid) return;
        if (!cell.HasSides)
        {
            cell.Am = Sample(cell.Xm, cell.Y0);
            cell.Bp = Sample(cell.Xp, cell.Y0);
            cell.Cm = Sample(cell.Xm, cell.Y1);
            cell.Dp = Sample(cell.Xp, cell.Y1);
            cell.HasSides = true;
        }
        if (!cell.HasRows)
        {
            cell.Top0 = Sample(cell.X0, cell.Ym);
            cell.Top1 = Sample(cell.X1, cell.Ym);
            cell.Bottom0 = Sample(cell.X0, cell.Yp);
            cell.Bottom1 = Sample(cell.X1, cell.Yp);
            cell.HasRows = true;
        }
        var fx = cell.Fx;
        var fy = cell.Fy;
        var a = cell.A;
        var b = cell.B;
        var c = cell.C;
        var d = cell.D;
        // tx0..tx3 are x-tangents at (x0,y0), (x1,y0), (x0,y1) and (x1,y1), and ty0..ty3 are the
        // y-tangents at the same corners, matching GradientAtTexel.
        var tx0 = (b - cell.Am) * 0.5;
        var tx1 = (cell.Bp - a) * 0.5;
        var tx2 = (d - cell.Cm) * 0.5;
        var tx3 = (cell.Dp - c) * 0.5;
        var ty0 = (c - cell.Top0) * 0.5;
        var ty1 = (d - cell.Top1) * 0.5;
        var ty2 = (cell.Bottom0 - a) * 0.5;
        var ty3 = (cell.Bottom1 - b) * 0.5;
        var uTop = tx0 + (tx1 - tx0) * fx;
        var uBottom = tx2 + (tx3 - tx2) * fx;
        gx = uTop + (uBottom - uTop) * fy;
        var vTop = ty0 + (ty1 - ty0) * fx;
        var vBottom = ty2 + (ty3 - ty2) * fx;
        gy = vTop + (vBottom - vTop) * fy;
    }

    /// <summary>
    /// The same box scan as TryNormalizedRangeInBox, with the maximum discarded.
    /// </summary>
    internal bool TryMinimumNormalizedInBox(
        double tx0,
        double ty0,
        double tx1,
        double ty1,
        int maxTexels,
        out double minimum) => TryNormalizedRangeInBox(tx0, ty0, tx1, ty1, maxTexels, out minimum, out _);

    /// <summary>
    /// Takes the corners in either order and scans stored samples in every cell the box touches;
    /// tx0 = 2.3 and tx1 = 5.7 read columns 2 to 6, a span of 4 that must not exceed maxTexels. The
    /// extremes come from samples, not from interpolated values.
    /// </summary>
    internal bool TryNormalizedRangeInBox(
        double tx0,
        double ty0,
        double tx1,
        double ty1,
        int maxTexels,
        out double minimum,
        out double maximum)
    {
        // On a false return the outputs keep the full decoded range, −1 to 1.
        minimum = -1d;
        maximum = 1d;
        if (!double.IsFinite(tx0) || !double.IsFinite(ty0) || !double.IsFinite(tx1) || !double.IsFinite(ty1))
            return false;

        var x0 = (int)Math.Clamp(Math.Min(tx0, tx1), 0d, Width - 1d);
        var y0 = (int)Math.Clamp(Math.Min(ty0, ty1), 0d, Height - 1d);
        // The +1 adds the next column so the cell holding the far corner is covered, then clamps
        // back to the last column.
        var x1 = Math.Min((int)Math.Clamp(Math.Max(tx0, tx1), 0d, Width - 1d) + 1, Width - 1);
        var y1 = Math.Min((int)Math.Clamp(Math.Max(ty0, ty1), 0d, Height - 1d) + 1, Height - 1);
        if (x1 - x0 > maxTexels || y1 - y0 > maxTexels) return false;

        var a = double.PositiveInfinity;
        var b = double.NegativeInfinity;
        for (var y = y0; y <= y1; y++)
        for (var x = x0; x <= x1; x++)
        {
            var value = Sample(x, y);
            a = Math.Min(a, value);
            b = Math.Max(b, value);
        }
        minimum = a;
        maximum = b;
        return true;
    }

    /// <summary>
    /// Bilinear only, without the near-shore bicubic blend that NormalizedAtTexel applies.
    /// </summary>
    internal double LinearAtTexel(double tx, double ty)
    {
        if (!double.IsFinite(tx) || !double.IsFinite(ty)) return -1d;
        var x = Math.Clamp(tx, 0d, Width - 1d);
        var y = Math.Clamp(ty, 0d, Height - 1d);
        var x0 = (int)x;
        var y0 = (int)y;
        var x1 = Math.Min(x0 + 1, Width - 1);
        var y1 = Math.Min(y0 + 1, Height - 1);
        var v00 = Sample(x0, y0);
        var v10 = Sample(x1, y0);
        var v01 = Sample(x0, y1);
        var v11 = Sample(x1, y1);
        var fx = x - x0;
        var fy = y - y0;
        var top = v00 + (v10 - v00) * fx;
        var bottom = v01 + (v11 - v01) * fx;
        return top + (bottom - top) * fy;
    }

    // Gradient in texel coordinates from central differences, clamped at the map edges.
    internal void GradientAtTexel(double tx, double ty, out double gx, out double gy)
    {
        // Uses the same corner tangents and bilinear blend as GradientAt, but without a TexelCell;
        // non-finite input gives (0, 0).
        gx = gy = 0d;
        if (!double.IsFinite(tx) || !double.IsFinite(ty)) return;
        var x = Math.Clamp(tx, 0d, Width - 1d);
        var y = Math.Clamp(ty, 0d, Height - 1d);
        var x0 = (int)x;
        var y0 = (int)y;
        var x1 = Math.Min(x0 + 1, Width - 1);
        var y1 = Math.Min(y0 + 1, Height - 1);
        var xm = Math.Max(x0 - 1, 0);
        var xp = Math.Min(x0 + 2, Width - 1);
        var ym = Math.Max(y0 - 1, 0);
        var yp = Math.Min(y0 + 2, Height - 1);
        var fx = x - x0;
        var fy = y - y0;
        var v00 = Sample(x0, y0);
        var v10 = Sample(x1, y0);
        var v01 = Sample(x0, y1);
        var v11 = Sample(x1, y1);
        var v_10 = Sample(xm, y0);
        var v20 = Sample(xp, y0);
        var v_11 = Sample(xm, y1);
        var v21 = Sample(xp, y1);
        var t00x = (v10 - v_10) * 0.5;
        var t10x = (v20 - v00) * 0.5;
        var t01x = (v11 - v_11) * 0.5;
        var t11x = (v21 - v01) * 0.5;
        var t00y = (v01 - Sample(x0, ym)) * 0.5;
        var t10y = (v11 - Sample(x1, ym)) * 0.5;
        var t01y = (Sample(x0, yp) - v00) * 0.5;
        var t11y = (Sample(x1, yp) - v10) * 0.5;
        var topX = t00x + (t10x - t00x) * fx;
        var botX = t01x + (t11x - t01x) * fx;
        gx = topX + (botX - topX) * fy;
        var topY = t00y + (t10y - t00y) * fx;
        var botY = t01y + (t11y - t01y) * fx;
        gy = topY + (botY - topY) * fy;
    }

    /// <summary>Conservative normalised bounds over a short texture-coordinate allowance.</summary>
    internal bool TryNormalizedBounds(
        double minU,
        double minV,
        double maxU,
        double maxV,
        out double minimum,
        out double maximum)
    {
        // These full-range values are what a false return leaves.
        minimum = -1d;
        maximum = 1d;
        if (!double.IsFinite(minU) || !double.IsFinite(minV) || !double.IsFinite(maxU) || !double.IsFinite(maxV))
            return false;

        // Converts u and v to texel coordinates with the same −0.5 offset as NormalizedAt.
        var x0 = (int)Math.Clamp(minU * Width - 0.5, 0d, Width - 1d);
        var y0 = (int)Math.Clamp(minV * Height - 0.5, 0d, Height - 1d);
        var x1 = Math.Min((int)Math.Clamp(maxU * Width - 0.5, 0d, Width - 1d) + 1, Width - 1);
        var y1 = Math.Min((int)Math.Clamp(maxV * Height - 0.5, 0d, Height - 1d) + 1, Height - 1);
        // At most 64 samples are scanned, for example an 8 × 8 block; 8 × 9 = 72 returns false.
        if ((x1 - x0 + 1) * (y1 - y0 + 1) > 64) return false;

        // Starting inverted at 1 and −1 works because every decoded value lies in [−1, 1] and the
        // loop reads at least one sample.
        minimum = 1d;
        maximum = -1d;
        for (var y = y0; y <= y1; y++)
        for (var x = x0; x <= x1; x++)
        {
            var v = Sample(x, y);
            minimum = Math.Min(minimum, v);
            maximum = Math.Max(maximum, v);
        }

        // A margin of 1e-12 on each side, so a value equal to a sample extreme plus rounding error
        // still lies inside.
        minimum -= 1e-12;
        maximum += 1e-12;
        return true;
    }

    /// <summary>
    /// Fills output row-major with the 4×4 neighbourhood from (x − 1, y − 1) to (x + 2, y + 2),
    /// clamped at the edges; index 5 is (x, y), 6 is (x + 1, y), and 9 and 10 are the row below.
    /// The long arithmetic keeps x + i − 1 from overflowing for extreme x.
    /// </summary>
    public void CopyCellKernel(int x, int y, Span<double> output)
    {
        if (output.Length < 16) throw new ArgumentException("A water-map kernel needs 16 samples.", nameof(output));
        for (var j = 0; j < 4; j++)
        for (var i = 0; i < 4; i++)
            output[j * 4 + i] = Sample(
                (int)Math.Clamp((long)x + i - 1, 0, Width - 1),
                (int)Math.Clamp((long)y + j - 1, 0, Height - 1));
    }

    // Samples one cell on a (subdivisions + 1)² row-major grid, blending the bicubic value towards
    // the bilinear one away from the shoreline.
    internal void SampleCell(int x, int y, int subdivisions, Span<double> output)
    {
        // The cell needs a right and lower neighbour inside the map, so the last column and row
        // are rejected; output must hold exactly (subdivisions + 1)² values.
        if (x < 0 || y < 0 || x >= Width - 1 || y >= Height - 1 || subdivisions < 1 ||
            output.Length != (subdivisions + 1) * (subdivisions + 1))
            throw new ArgumentException("Invalid water-map sample cell.");
        Span<double> kernel = stackalloc double[16];
        CopyCellKernel(x, y, kernel);
        var count = subdivisions + 1;
        for (var column = 0; column < count; column++)
        {
            // Grid points include both cell edges: subdivisions 2 gives u and v of 0, 0.5 and 1,
            // nine outputs in all.
            var u = (double)column / subdivisions;
            var top = kernel[5] + (kernel[6] - kernel[5]) * u;
            var bottom = kernel[9] + (kernel[10] - kernel[9]) * u;
            // The four row cubics depend only on u, so each column computes them once and reuses
            // them for every row.
            var m0 = MonotoneCubic(kernel[0], kernel[1], kernel[2], kernel[3], u);
            var m1 = MonotoneCubic(kernel[4], kernel[5], kernel[6], kernel[7], u);
            var m2 = MonotoneCubic(kernel[8], kernel[9], kernel[10], kernel[11], u);
            var m3 = MonotoneCubic(kernel[12], kernel[13], kernel[14], kernel[15], u);
            for (var row = 0; row < count; row++)
            {
                var v = (double)row / subdivisions;
                var linear = top + (bottom - top) * v;
                var cubic = MonotoneCubic(m0, m1, m2, m3, v);
                // Same blend as NormalizedAtTexel; beyond 3 pixels the weight is 1, so the output
                // reduces to the bilinear value without an early return.
                var blend = Math.Clamp(Math.Abs(linear) * DistanceRangePixels - 2d, 0d, 1d);
                // Maps under 4 wide take the bilinear value, as in NormalizedAtTexel.
                output[row * count + column] = Width < 4
                    ? linear
                    : cubic + (linear - cubic) * (blend * blend * (3d - 2d * blend));
            }
        }
    }

    // Monotone cubic Hermite interpolation with tangents clamped to preserve monotonicity.
    private double CubicRow(int xm, int x0, int x1, int xp, int y, double fraction)
    {
        return MonotoneCubic(Sample(xm, y), Sample(x0, y), Sample(x1, y), Sample(xp, y), fraction);
    }
    /// <summary>
    /// Hermite segment from b at t = 0 to c at t = 1 in Horner form; a and d only shape the end
    /// tangents. With a = b = 0 and c = d = 1 both tangents are 0 and t = 0.5 gives 0.5.
    /// </summary>
    private static double MonotoneCubic(double a, double b, double c, double d, double t)
    {
        var centre = c - b;
        var leftTangent = Tangent(b - a, centre);
        var rightTangent = Tangent(centre, d - c);
        return b + t * (leftTangent + t * (3d * centre - 2d * leftTangent - rightTangent +
            t * (leftTangent + rightTangent - 2d * centre)));
    }

    /// <summary>
    /// Zero where the steps change sign or one is flat; otherwise the mean of the two steps, capped
    /// at 3 times the smaller one and signed like before. For steps 1 and 0.1, the mean 0.55 is
    /// capped to 0.3.
    /// </summary>
    private static double Tangent(double before, double after) =>
        before * after <= 0d
            ? 0d
            : Math.CopySign(Math.Min(Math.Abs((before + after) * 0.5), 3d * Math.Min(Math.Abs(before), Math.Abs(after))), before);

    private double DecodeSample(byte sample) => _decodedValues[sample];

    // Decode tables, built once per encoding.
    private static double[] DecodeValues(bool sqrt)
    {
        var values = new double[256];
        for (var b = 0; b < values.Length; b++)
        {
            var v = (127.5 - b) / 127.5;
            values[b] = sqrt ? v * Math.Abs(v) : v;
        }
        return values;
    }

    /// <summary>
    /// Per-object cache; an entry goes away when its WaterMapDef is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<WaterMapDef, WaterMap2D> Decoded = new();
    private static readonly double[] LinearValues = DecodeValues(false);
    private static readonly double[] SqrtValues = DecodeValues(true);
    /// <summary>
    /// Four-slot ring: RecentSamples[i] holds the base64 text behind RecentMaps[i], and both are
    /// guarded by locking RecentMaps.
    /// </summary>
    private static readonly WaterMap2D[] RecentMaps = new WaterMap2D[4];
    private static readonly string[] RecentSamples = new string[4];

    /// <summary>
    /// Per-lookup record of one cell: indices, fractions, corners A–D at (x0,y0), (x1,y0), (x0,y1)
    /// and (x1,y1), plus side (Am..Dp) and row (Top/Bottom) neighbours that HasSides and HasRows
    /// mark as loaded.
    /// </summary>
    internal struct TexelCell
    {
        public bool Valid;
        public bool HasSides;
        public bool HasRows;
        public int X0;
        public int Y0;
        public int X1;
        public int Y1;
        public int Xm;
        public int Xp;
        public int Ym;
        public int Yp;
        public double Fx;
        public double Fy;
        public double A;
        public double B;
        public double C;
        public double D;
        public double Am;
        public double Bp;
        public double Cm;
        public double Dp;
        public double Top0;
        public double Top1;
        public double Bottom0;
        public double Bottom1;
    }
}

/// <summary>
/// Serialised form read by WaterMap2D.FromDef and written by ToDef; record equality compares
/// values, but FromDef's first cache uses object identity, so sharing between equal copies comes
/// from the content ring.
/// </summary>
public sealed record WaterMapDef
{
    public required int Width { get; init; }

    public required int Height { get; init; }

    public required double DistanceRangePixels { get; init; }

    /// <summary>
    /// How samples decode. "linear" encodes (127.5 − b) / 127.5; "sqrt" is the signed square root of
    /// that value, whose square carries the magnitude, so byte quantisation is proportionally finer near
    /// the water boundary. Defaults to linear.
    /// </summary>
    public string Encoding { get; init; } = "linear";

    /// <summary>ZLib-compressed bytes of the fixed-size row-major sample buffer, encoded as base64.</summary>
    public required string SamplesDeflateBase64 { get; init; }
}
