using System;
using System.Threading.Tasks;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Draws BodyCloudCover's map from what the designer chose. Every control has a concrete
/// meaning: the noise controls set the texture itself, latitude controls set where cloud
/// lies, storms are placed as systems on the globe, and coverage sets how much of the sky
/// is cloud.
/// <para>
/// Where cloud lies comes from planetary circulation: the air converges and rises near the
/// equator (the inter-tropical convergence zone), sinks in the subtropical high-pressure
/// belts where little cloud forms, and rises again along the mid-latitude storm tracks.
/// </para>
/// </summary>
public static class CloudCoverBaker
{
    /// <summary>The mobile cloud width.</summary>
    public const int MobileWidth = 512;

    /// <summary>The desktop cloud width.</summary>
    public const int DesktopWidth = 1024;

    /// <summary>The narrowest a cloud map may be.</summary>
    public const int MinimumWidth = 16;

    /// <summary>The widest a cloud map may be.</summary>
    public const int MaximumWidth = 4096;

    /// <summary>The width a preview bakes at.</summary>
    public const int PreviewWidth = 128;

    /// <summary>
    /// Bins in the cover histogram. Coverage is the fraction of the sky cloudy, so the
    /// threshold is a quantile of the whole map's distribution.
    /// </summary>
    private const int HistogramBins = 4096;

    /// <summary>The sine of the latitude up to which a storm is wholly tropical.</summary>
    private const float TropicalStormSin = 0.423f;

    /// <summary>The sine of the latitude from which a storm is wholly extratropical.</summary>
    private const float ExtratropicalStormSin = 0.515f;

    // A comma's reach in storm radii, the share of it past which it fades out, the longest
    // chord it may reach, and how strongly its cloud is drawn.
    private const float CommaReach = 3f;
    private const float CommaFadeStart = 0.8f;
    private const float MaximumCommaChord = 1.2f;
    private const float CommaGain = 1.6f;

    // How the bands blend.
    private const float IceGiantBandStrength = 0.45f;
    private const float JovianShare = 0.55f;
    private const float BandFloor = 0.8f;
    private const float MaximumBandStormSize = 1.15f;

    /// <summary>
    /// A value that identifies every map a cover bakes. Packed into the cache key, so two
    /// covers that differ in any way - style, seed, coverage, band strength, storms, caps -
    /// never share a map.
    /// </summary>
    /// <param name="cover">The cover.</param>
    /// <returns>A 64-bit key.</returns>
    public static ulong ContentKey(BodyCloudCover cover)
    {
        ArgumentNullException.ThrowIfNull(cover, nameof(cover));
        // This reinterprets the double's bits, so values that differ only in a low bit, or 0.0 and
        // −0.0, give different keys.
        static ulong Bits(double v) => unchecked((ulong)BitConverter.DoubleToInt64Bits(v));
        static ulong Mix(ulong h, ulong v)
        {
            var m = ((h ^ v) ^ ((h ^ v) >> 30)) * 0xBF58476D1CE4E5B9UL;
            m = (m ^ (m >> 27)) * 0x94D049BB133111EBUL;
            return m ^ (m >> 31);
        }
        // The fields are folded in a fixed, nested order, so swapping two values changes the key.
        // Folding in another field changes every existing key.
        return Mix(Mix(Mix(Mix(Mix(Mix(0x434C4F55BB78E356UL, (ulong)(int)cover.Style),
            unchecked((uint)cover.Seed)), Bits(cover.Coverage)),
            Bits(cover.BandStrength)), unchecked((ulong)cover.StormCount)), Bits(cover.PolarCaps));
    }

    /// <summary>Bakes a cover into its single byte map.</summary>
    /// <param name="cover">The cover.</param>
    /// <param name="width">The width of the map in texels; the height is half of it.</param>
    public static byte[] Bake(BodyCloudCover cover, int width)
    {
        var result = new byte[width * (width / 2)];
        BakeInto(cover, width, result);
        return result;
    }

    /// <summary>Bakes a cover into one channel of an existing buffer.</summary>
    /// <param name="cover">The cover.</param>
    /// <param name="width">The width of the map in texels; the height is half of it.</param>
    /// <param name="density">The map's buffer.</param>
    /// <returns>The cloudy fraction actually drawn, for checking it against Coverage.</returns>
    public static float BakeInto(BodyCloudCover cover, int width, Span<byte> density) =>
        BakeInto(cover, width, density, 0L, 1, 0);

    /// <summary>Bakes a cover into one channel of an interleaved buffer.</summary>
    /// <param name="cover">The cover.</param>
    /// <param name="width">The width of the map in texels; the height is half of it.</param>
    /// <param name="texels">The map's buffer: cloud occupies every <paramref name="stride"/> bytes.</param>
    /// <param name="field">
    /// A distinguishing value mixed into the seed, so several maps drawn from one cover
    /// get streams of their own. Zero leaves the cover's own seed.
    /// </param>
    /// <param name="stride">The gap in bytes between one texel and the next.</param>
    /// <param name="offset">The byte the cloud goes into, of the bytes <paramref name="stride"/> apart.</param>
    /// <param name="parallelism">How many threads may bake rows at once.</param>
    /// <returns>The cloudy fraction actually drawn, for checking it against Coverage.</returns>
    public static float BakeInto(BodyCloudCover cover, int width, Span<byte> texels, long field,
        int stride, int offset, int parallelism = 1)
    {
        ArgumentNullException.ThrowIfNull(cover, nameof(cover));
        // An even width makes the height exactly half, e.g. 1024 gives 512 rows.
        if (width is < MinimumWidth or > MaximumWidth || (width & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width,
                $"Cloud maps are {MinimumWidth} to {MaximumWidth} texels wide, even.");
        }
        var height = width / 2;
        // The last texel lands at (count − 1)·stride + offset, so the buffer needs one more byte
        // than that index. For width 16, stride 4 and offset 3, that is 127·4 + 3 + 1 = 512 bytes.
        if (stride < 1 || offset < 0 || offset >= stride || texels.Length < (width * height - 1) * stride + offset + 1)
        {
            throw new ArgumentException("The buffer is smaller than the map.", nameof(texels));
        }
        var look = Look.For(cover.Style);
        // The style is mixed into the seed, so one seed under two styles gives two different
        // streams.
        var seed = Hash(unchecked((uint)cover.Seed) ^ (unchecked((uint)(int)cover.Style) * 0x9E3779B9u));
        // A zero field leaves the seed as is, so the two-argument overload and a zero field bake
        // the same map.
        if (field != 0)
        {
            // Both halves of the 64-bit field go in, so fields that differ only in their upper 32
            // bits still get seeds of their own.
            seed = Hash(seed ^ Hash(unchecked((uint)field) * 0x2545F491u ^ unchecked((uint)(field >> 32))));
        }
        // Seed draws come in a fixed order: these twelve offsets, then the storms, then the band
        // layout. Moving or adding a draw changes every cover's map.
        var offsets = new float[12];
        for (var i = 0; i < offsets.Length; i++)
        {
            seed = Hash(seed + 0x6D2B79F5u);
            // Only the top 24 bits are used, which a float holds exactly, giving an offset in [0,
            // 97).
            offsets[i] = ((seed >> 8) * (1f / 16777216f)) * 97f;
        }
        // The seed is passed by ref, so the band layout's seed depends on how many storms were
        // drawn.
        var storms = PlaceStorms(cover, look, ref seed);
        var layout = look.BandWaves > 0f ? BandsLayout(cover, Hash(seed ^ 0x42414E44u)) : null;
        var count = width * height;
        // A texel's longitude and its two trig values are the same in every row, so they
        // are computed once per column rather than once per texel.
        var cosLon = new float[width];
        var sinLon = new float[width];
        for (var i = 0; i < width; i++)
        {
            SinCos((2.0 * Math.PI * (i + 0.5)) / width, out var slon, out var clon);
            cosLon[i] = (float)clon;
            sinLon[i] = (float)slon;
        }
        var values = new float[count];
        var bandStrength = (float)Math.Clamp(cover.BandStrength, 0.0, 1.0);
        var caps = (float)Math.Clamp(cover.PolarCaps, 0.0, 1.0);
        // Rows go in blocks of 16 (MinimumWidth is reused as the block height). Each Row call
        // writes only its own row of values and only reads the storms, offsets and trig tables, so
        // blocks share no writes. For example, height 512 gives 32 blocks.
        if (parallelism > 1 && height >= 32)
        {
            Parallel.For(0, (height + MinimumWidth - 1) / MinimumWidth,
                new ParallelOptions { MaxDegreeOfParallelism = parallelism }, band =>
                {
                    // Math.Min clips the last block when height isn't a multiple of 16; height 40
                    // gives three blocks, the last covering rows 32 to 39.
                    for (int j = band * MinimumWidth, rows = Math.Min(height, (band + 1) * MinimumWidth); j < rows; j++) Row(j);
                });
        }
        else { for (var j = 0; j < height; j++) Row(j); }

        void Row(int j)
        {
            // Texels are taken at their centres, so a row is one latitude and a column one
            // longitude.
            var sLat = (float)((j + 0.5) / height * 2.0 - 1.0);
            // Rows are spaced evenly in the sine of latitude, not in angle, so every row covers
            // the same area of the sphere and a count of texels is a share of the sky. For height
            // 512, row 0 sits at sLat = −1 + 1/512.
            var rings = (float)Math.Sqrt(Math.Max(0f, 1f - sLat * sLat));
            // The zonal pattern along this row's latitude, drawn once rather than at every texel.
            var profile = LatitudeProfile(look, sLat, bandStrength, caps, offsets);
            var frac = LatitudeFraction(sLat);
            // With no layout, jet and jetHalf stay zero.
            float jet = 0f, jetHalf = 0f; layout?.Sample(frac, out _, out jet, out jetHalf, out _);
            for (var i = 0; i < width; i++)
            {
                var px = rings * cosLon[i];
                var py = sLat;
                var pz = rings * sinLon[i];
                float stormCloud;
                // Storms are applied before the noise: a storm twists the air, so the structure
                // it draws turns into the cloud's own texture rather than lying under it.
                var v = Sample(look, px, py, pz, offsets, storms, out stormCloud);
                v += profile + stormCloud;
                if (layout != null) v += Bands(layout, px, py, pz, frac, jet * jetHalf, bandStrength, offsets);
                values[j * width + i] = v;
            }
        }

        // The coverage threshold: the level of the distribution that leaves the requested
        // share of the map brighter, taken over the field's full range, so Coverage is the
        // literal fraction of the map that is cloudy.
        float min = float.MaxValue, max = float.MinValue;
        // This runs only after Parallel.For has returned, which it does once every block is done,
        // so the whole field is in place.
        for (var i = 0; i < count; i++)
        {
            if (values[i] < min) min = values[i];
            if (values[i] > max) max = values[i];
        }
        var coverage = (float)Math.Clamp(cover.Coverage, 0.0, 1.0);
        // Coverage 0.3 puts the threshold at the 70th percentile, leaving about 30% of texels
        // above it.
        var threshold = Quantile(values, min, max, 1f - coverage);
        // The edge's softness is a share of the field's own range, widened on the cloudy side
        // by the style's thickening.
        var range = Math.Max(max - min, 1e-6f);
        // The edge is lopsided. With softness 0.11, a range of 2 and thickening 3.2, it runs from
        // threshold − 0.22 to threshold + 0.704, so density 0.5 lies above the threshold.
        var low = threshold - look.Softness * range;
        var high = threshold + look.Softness * range * look.Thickening;
        double sum = 0.0;
        for (var i = 0; i < count; i++)
        {
            var density = SmoothStep(low, high, values[i]);
            // The floor lifts clear sky; Deck's 0.42 turns a clear texel into byte 107.
            density = look.Floor + (1f - look.Floor) * density;
            // No coverage is clear sky rather than the style's faint floor.
            if (coverage <= 0f) density = 0f;
            // Adding 0.5 rounds to nearest, so density 0.5 becomes 128.
            var b = (byte)(Math.Clamp(density, 0f, 1f) * 255f + 0.5f);
            texels[i * stride + offset] = b;
            sum += b;
        }
        // This is the mean byte scaled to 0..1, so the style's floor and the soft edges count
        // toward it.
        return (float)(sum / (255.0 * count));
    }

    /// <summary>Writes a smooth noise field of phase offsets, drawn from the cover's seed, into one channel of a buffer.</summary>
    /// <param name="cover">The cover.</param>
    /// <param name="width">The map's width - the height is half of it.</param>
    /// <param name="texels">The map's buffer: a value every <paramref name="stride"/> bytes.</param>
    /// <param name="stride">The gap in bytes between one value and the next.</param>
    /// <param name="offset">The byte the value goes into, of the bytes <paramref name="stride"/> apart.</param>
    public static void BakePhaseOffsets(BodyCloudCover cover, int width, Span<byte> texels, int stride, int offset)
    {
        ArgumentNullException.ThrowIfNull(cover, nameof(cover));
        var height = width / 2;
        var seed = Hash(unchecked((uint)cover.Seed * 0x85EBCA6Bu + 0x27D4EB2Fu));
        // Where the noise is read from, so each cover gets a field of its own.
        var shiftU = (seed >> 8) * (1f / 16777216f) * 61f;
        var shiftV = (Hash(seed) >> 8) * (1f / 16777216f) * 61f;
        var cosLon = new float[width];
        var sinLon = new float[width];
        for (var i = 0; i < width; i++)
        {
            SinCos((2.0 * Math.PI * (i + 0.5)) / width, out var slon, out var clon);
            cosLon[i] = (float)clon;
            sinLon[i] = (float)slon;
        }
        for (var j = 0; j < height; j++)
        {
            var sLat = (float)((j + 0.5) / height * 2.0 - 1.0);
            var rings = MathF.Sqrt(MathF.Max(0f, 1f - sLat * sLat));
            for (var i = 0; i < width; i++)
            {
                var px = rings * cosLon[i];
                var py = sLat;
                var pz = rings * sinLon[i];
                var noise = PlanetArtBaker.CloudFbm(px * CommaGain + shiftU, py * CommaGain + 7.3f,
                    pz * CommaGain + shiftV, 3, 0.5f);
                // Zero noise writes byte 128.
                var v = Math.Clamp(0.5f + noise * 0.9f, 0f, 1f);
                texels[(j * width + i) * stride + offset] = (byte)(v * 255f + 0.5f);
            }
        }
    }

    /// <summary>
    /// Which share of a storm is a tropical one at its own latitude, read once when it is
    /// placed: wholly tropical near the equator, wholly extratropical further out.
    /// </summary>
    internal static float TropicalShare(float sinLatitude) => 1f - SmoothStep(TropicalStormSin,
        ExtratropicalStormSin, Math.Abs(sinLatitude));

    /// <summary>
    /// A comma at full size: its cloud in the storm's own space, with a head near the centre,
    /// a tie sweeping out below it, a fainter far arm and a dry slot behind the head.
    /// </summary>
    internal static float CommaCloud(float u, float v)
    {
        // The head.
        var head = MathF.Exp(-((u + 0.08f) * (u + 0.08f) + (v - 0.18f) * (v - 0.18f)) / (2f * 0.4f * 0.4f));
        // The tie to the south-east, following the flow.
        var b = -v;
        var cx = 0.5f - 0.32f * b;
        var width = 0.15f + 0.06f * Math.Max(0f, b);
        var q = (u - cx) / width;
        var arm = MathF.Exp(-0.5f * q * q) * SmoothStep(-0.25f, 0.2f, b) * (1f - SmoothStep(1.5f, 2.5f, b));
        var q2 = (v + 0.05f) / 0.12f;
        var far = 0.4f * MathF.Exp(-0.5f * q2 * q2) * SmoothStep(0.05f, 0.3f, u) * (1f - SmoothStep(0.7f, 1.1f, u));
        // The dry slot behind the head's western flank.
        var slot = MathF.Exp(-((u + 0.3f) * (u + 0.3f) + (v + 0.38f) * (v + 0.38f)) / 0.1152f);
        // The slot is subtracted, so the result can be negative and can clear cloud the noise
        // would draw.
        return 0.9f * head + 0.8f * arm + far - 0.75f * slot;
    }

    /// <summary>Places a cover's storms from its seed, so a cover is reproducible.</summary>
    private static Storm[] PlaceStorms(BodyCloudCover cover, Look look, ref uint seed)
    {
        // The count is clamped, so negative counts give no storms and at most 64 are placed.
        var count = Math.Clamp(cover.StormCount, 0, 64);
        var result = new Storm[count];
        for (var i = 0; i < count; i++)
        {
            seed = Hash(seed + 0x9E3779B9u);
            var u = Unit(seed);
            seed = Hash(seed);
            var phase = Unit(seed) * 2.0 * Math.PI;
            seed = Hash(seed);
            var radius = (float)Unit(seed);
            // Banded worlds get the smaller sizes, which read as whorls among the streaks
            // rather than as hurricanes.
            var size = look.BandWaves > 0f ? 0.35f + (MaximumBandStormSize - 0.35f) * radius * radius
                : JovianShare + 0.9f * radius;
            // Clear of the poles a little, as Earth's storms are.
            var y = look.BandWaves > 0f ? (float)(u * 1.6 - 0.8)
                : look.StormCloud < 0.31f ? (float)((u < 0.5 ? -1.0 : 1.0) * (0.55 + 0.32 * Math.Abs(u * 2.0 - 1.0)))
                : (float)((u < 0.5 ? -1.0 : 1.0) * (0.25 + 0.6 * Math.Abs(u * 2.0 - 1.0)));
            var r = MathF.Sqrt(Math.Max(0f, 1f - y * y));
            SinCos(phase, out var sinPhase, out var cosPhase);
            // Banded worlds alternate spins from storm to storm; elsewhere each hemisphere
            // turns its own way.
            var twist = look.BandWaves > 0f ? (i % 2 == 0 ? 1f : -1f)
                : y < 0f ? 1f : -1f;
            result[i] = new Storm(r * (float)cosPhase, y, r * (float)sinPhase,
                look.StormRadius * size,
                twist * look.StormTwist,
                look.StormCloud * (0.7f + 0.6f * (float)Unit(Hash(seed))),
                // Only the unbanded styles get the comma's figure.
                comma: look.BandWaves <= 0f);
        }
        return result;
    }

    /// <summary>
    /// The cloud field at a point on the unit sphere: the storms twist the point and add
    /// their own cloud, then warped noise is read at the twisted point.
    /// </summary>
    private static float Sample(in Look look, float px, float py, float pz, float[] o, Storm[] storms, out float stormCloud)
    {
        stormCloud = 0f;
        for (var s = 0; s < storms.Length; s++)
        {
            ref readonly var storm = ref storms[s];
            var dot = px * storm.X + py * storm.Y + pz * storm.Z;
            // Points and centres are unit vectors, so dot is the cosine of their angle, and a
            // chord c corresponds to dot = 1 − c²/2. Reach is the storm's outermost extent, so
            // this rejects distant storms before any other work.
            if (dot <= storm.CosReach) continue;
            if (storm.Tropical < 1f)
            {
                // The comma, in the storm's own east/north frame.
                var dx = px - storm.X;
                var dy = py - storm.Y;
                var dz = pz - storm.Z;
                var cu = (dx * storm.Ex + dz * storm.Ez) / storm.Radius;
                // Pole flips north to south, so the comma is mirrored in the southern hemisphere.
                var cv = storm.Pole * (dx * storm.Nx + dy * storm.Ny + dz * storm.Nz) / storm.Radius;
                var chord = MathF.Sqrt(MathF.Max(0f, 2f - 2f * dot));
                // The comma fades between 0.8 and 1 of its reach, so it is already gone where the
                // reach test cuts it off. With reach 1.02 it fades from 0.816 to 1.02.
                var fade = 1f - SmoothStep(CommaFadeStart * storm.Reach, storm.Reach, chord);
                stormCloud += (1f - storm.Tropical) * storm.Strength * CommaGain * fade * CommaCloud(cu, cv);
            }
            if (dot <= storm.CosRadius) continue;
            var distance = MathF.Sqrt(MathF.Max(0f, 2f - 2f * dot)) / storm.Radius;
            if (distance >= 1f) continue;
            // Fall is 1 at the centre and 0 at the edge. A storm that is all comma (Tropical 0)
            // twists half as hard as a tropical one.
            var fall = (1f - distance) * (1f - distance);
            SinCos(storm.Twist * fall * (0.35f + 0.65f * fall) * (0.5f + 0.5f * storm.Tropical), out var sinTwist, out var cosTwist);
            var sa = (float)sinTwist;
            var ca = (float)cosTwist;
            // Rotates the point about the storm's axis.
            var crossX = storm.Y * pz - storm.Z * py;
            var crossY = storm.Z * px - storm.X * pz;
            var crossZ = storm.X * py - storm.Y * px;
            var along = dot * (1f - ca);
            px = px * ca + crossX * sa + storm.X * along;
            py = py * ca + crossY * sa + storm.Y * along;
            pz = pz * ca + crossZ * sa + storm.Z * along;
            // A clear eye at the very centre.
            var eye = SmoothStep(0.02f, 0.1f, distance);
            stormCloud += storm.Tropical * (storm.Strength * fall * eye - storm.Strength * 0.8f * (1f - eye));
        }
        var warpFrequency = look.WarpFrequency;
        var warpX = PlanetArtBaker.CloudFbm(px * warpFrequency + o[0], py * warpFrequency + o[1], pz * warpFrequency + o[2], 4, 0.5f);
        var warpY = PlanetArtBaker.CloudFbm(px * warpFrequency + o[3], py * warpFrequency + o[4], pz * warpFrequency + o[5], 4, 0.5f);
        var warpZ = PlanetArtBaker.CloudFbm(px * warpFrequency + o[6], py * warpFrequency + o[7], pz * warpFrequency + o[8], 4, 0.5f);
        var warp = look.Warp;
        var qx = px + warpX * warp;
        // Vertical warp is damped by 0.6, so latitude structure moves less than longitude
        // structure.
        var qy = py + warpY * warp * 0.6f;
        var qz = pz + warpZ * warp;
        var frequency = look.Frequency;
        var stretch = look.Stretch;
        // Stretch multiplies only the y frequency, so larger values make thinner features in
        // latitude; Bands uses 5.5.
        var value = PlanetArtBaker.CloudFbm(qx * frequency + o[9], qy * frequency * stretch + o[10], qz * frequency + o[11], look.Octaves, look.Gain);
        if (look.Ridge > 0f)
        {
            var ridged = PlanetArtBaker.CloudRidged(qx * frequency * 1.9f + o[2], qy * frequency * stretch * 1.9f + o[5], qz * frequency * 1.9f + o[8], 4);
            value += look.Ridge * (ridged - 0.5f);
        }
        return value;
    }

    /// <summary>
    /// The zonal cloud pattern at a latitude: the convergence zone, the subtropical highs,
    /// the storm tracks, the low latitudes and the polar caps.
    /// </summary>
    private static float LatitudeProfile(in Look look, float sLat, float bands, float caps, float[] o)
    {
        var s = MathF.Abs(sLat);
        // The latitude in radians from its sine, with the form that holds near the pole
        // taking over there.
        var latitude = MathF.Asin(MathF.Min(s, 1f));
        if (s > 0.995f) latitude = 1.5708f - MathF.Sqrt(MathF.Max(0f, 2f - 2f * s));
        // Band strength scales the zonal terms from 0.35 to 1; the polar caps are added outside
        // that scaling.
        var reach = 0.35f + 0.65f * bands;
        return (look.Itcz * Gauss(latitude, 0.05f, 0.11f)
            - look.Subtropic * Gauss(latitude, 0.45f, 0.14f)
            + look.StormTrack * Gauss(latitude, 0.95f, 0.22f)
            + look.LowLatitude * (Gauss(latitude, 0f, 0.55f) - 0.4f)) * reach
            + caps * 0.6f * SmoothStep(1.05f, 1.42f, latitude);
    }

    /// <summary>Draws a banded cover's band layout from its seed and band strength.</summary>
    private static PlanetArtBaker.BandLayout BandsLayout(BodyCloudCover cover, uint seed)
    {
        var strength = (float)Math.Clamp(cover.BandStrength, 0.0, 1.0);
        var kind = strength < IceGiantBandStrength ? PlanetArtBaker.BandLayout.Kind.IceGiant
            : (float)Unit(seed) < JovianShare ? PlanetArtBaker.BandLayout.Kind.Jovian
            : PlanetArtBaker.BandLayout.Kind.Saturnian;
        // Each kind is rescaled to 0..1 within its own range. Strength 0.3 gives an ice giant at
        // 0.667; 0.45 gives a gas giant at 0.
        var scaled = kind == PlanetArtBaker.BandLayout.Kind.IceGiant
            ? strength / IceGiantBandStrength
            : (strength - IceGiantBandStrength) / (1f - IceGiantBandStrength);
        return PlanetArtBaker.BandLayout.Build(Hash(seed), kind, scaled, false);
    }

    /// <summary>The latitude as a signed fraction of a right angle, from its sine.</summary>
    /// <param name="sLat">The sine of the latitude.</param>
    /// <returns>Its fraction in -1..1.</returns>
    internal static float LatitudeFraction(float sLat)
    {
        var x = MathF.Min(MathF.Abs(sLat), 1f);
        // This computes asin(x)/(π/2) as (π/2 − √(1 − x)·poly)/(π/2). x = 1 gives 1, and the
        // result is clamped to 0..1 before the sign is applied.
        var poly = 1.5707963f + x * (-0.2145988f + x * (0.08897899f + x * (-0.050174303f
            + x * (0.03089188f + x * (-0.017088126f + x * (0.00667009f + x * -0.0012624911f))))));
        return MathF.Min(MathF.Max((1.5707964f - MathF.Sqrt(1f - x) * poly) / 1.5707964f, 0f), 1f) * (sLat < 0f ? -1f : 1f);
    }

    /// <summary>The band layer's contribution at a point: the bands, warped by the flow, with their streaks.</summary>
    private static float Bands(PlanetArtBaker.BandLayout layout, float px, float py, float pz,
        float latitude, float churn, float bands, float[] o)
    {
        var warp = PlanetArtBaker.CloudFbm(px * 4f + o[1], py * 9f + o[4], pz * 4f + o[7], 4, 0.5f);
        // Strong jets (churn = jet·jetHalf) widen the warp and, above 0.04, add a finer layer.
        var flow = latitude + warp * (0.022f + 0.03f * churn);
        if (churn > 0.04f)
        {
            flow += PlanetArtBaker.CloudFbm(px * 11f + 1.5f * warp + o[3], py * 20f + o[6], pz * 11f + 1.5f * warp + o[9], 3, 0.5f) * 0.05f * churn;
        }
        var wire = layout.Sample(flow, out _, out _, out _, out var light) / layout.PeakTone;
        var value = -0.8f * wire * (1f - 0.55f * light);
        var streaks = PlanetArtBaker.CloudFbm(px * 2.5f + o[2], py * 38f + o[5], pz * 2.5f + o[8], 2, 0.5f);
        value += 0.14f * streaks * (1f - 0.6f * light);
        if (light > 0.02f) value += 0.22f * light * PlanetArtBaker.CloudFbm(px * 6f + o[0], py * 6f + o[11], pz * 6f + o[10], 3, 0.5f);
        // Band strength scales the layer from 0.8 to 1.
        return value * (BandFloor + (1f - BandFloor) * bands);
    }

    /// <summary>
    /// A bell-shaped falloff: 1 at the centre, falling toward 0 on both sides - the shape
    /// every latitudinal term is built from.
    /// </summary>
    /// <param name="x">The coordinate.</param>
    /// <param name="centre">The bell's centre.</param>
    /// <param name="width">Its width.</param>
    private static float Gauss(float x, float centre, float width)
    {
        var t = (x - centre) / width;
        // This is the reciprocal of the first three terms of e^(t²), so it tracks exp(−t²) near
        // the centre: t = 1 gives 0.4 against 0.368. Far out it falls only as 2/t⁴.
        return 1f / (1f + t * t * (1f + t * t * 0.5f));
    }

    /// <summary>
    /// A quantile of a map's own distribution, over a fixed number of bins of its range:
    /// the level the bottom <paramref name="q"/> fraction of it lies below.
    /// </summary>
    /// <param name="field">The map's values.</param>
    /// <param name="min">The map's minimum.</param>
    /// <param name="max">The map's maximum.</param>
    /// <param name="q">The fraction below the quantile.</param>
    /// <returns>The quantile's value.</returns>
    private static float Quantile(float[] field, float min, float max, float q)
    {
        // A threshold below the minimum clouds every texel, and one above the maximum clouds none.
        if (q <= 0f) return min - 1f;
        if (q >= 1f) return max + 1f;
        Span<int> counts = stackalloc int[HistogramBins];
        // The maximum lands exactly in the last bin; a range of 2 gives a scale of 2047.5. A flat
        // field puts every value in bin 0.
        var scale = (HistogramBins - 1) / MathF.Max(max - min, 1e-6f);
        for (var i = 0; i < field.Length; i++) counts[(int)((field[i] - min) * scale)]++;
        // For 512×256 texels and q = 0.7, the target is 91750.
        var target = (long)(q * field.Length);
        long seen = 0;
        for (var bin = 0; bin < HistogramBins; bin++)
        {
            seen += counts[bin];
            // The bin's centre is returned, so resolution is range/4095.
            if (seen >= target) return min + (bin + 0.5f) / scale;
        }
        return max;
    }

    private static float SmoothStep(float a, float b, float x)
    {
        var t = Math.Clamp((x - a) / MathF.Max(b - a, 1e-6f), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static uint Hash(uint x)
    {
        x ^= x >> 16;
        x *= 0x7FEB352Du;
        x ^= x >> 15;
        x *= 0x846CA68Bu;
        x ^= x >> 16;
        return x;
    }

    /// <summary>
    /// The top 24 bits give [0, 1), at most 1 − 2⁻²⁴.
    /// </summary>
    private static double Unit(uint h) => (h >> 8) * (1.0 / 16777216.0);

    /// <summary>Sine and cosine together, by quadrant reduction and polynomials.</summary>
    /// <remarks>
    /// The cloud maps call this for every column and every storm, so a degree-11 odd /
    /// degree-10 even polynomial on [-pi/4, pi/4] stands in for the library calls.
    /// </remarks>
    internal static void SinCos(double angle, out double sin, out double cos)
    {
        // Subtracting the nearest multiple of π/2 leaves x in [−π/4, π/4], where the polynomials
        // hold.
        double y = Math.Floor(angle / (Math.PI / 2.0) + 0.5);
        var x = angle - y * (Math.PI / 2.0);
        var x2 = x * x;
        var s = x * (1.0 + x2 * (-1.0 / 6.0 + x2 * (1.0 / 120.0
            + x2 * (-1.0 / 5040.0 + x2 * (1.0 / 362880.0 - x2 / 39916800.0)))));
        var k = 1.0 + x2 * (-0.5 + x2 * (1.0 / 24.0
            + x2 * (-1.0 / 720.0 + x2 * (1.0 / 40320.0 - x2 / 3628800.0))));
        (sin, cos) = ((int)(((long)y % 4L + 4L) % 4L)) switch
        {
            0 => (s, k),
            1 => (k, -s),
            2 => (-s, -k),
            _ => (-k, s),
        };
    }

    /// <summary>How a style looks: its noise, its latitude rules and its storms.</summary>
    private readonly record struct Look(
        float Frequency,
        int Octaves,
        float Gain,
        float Warp,
        float WarpFrequency,
        float Stretch,
        float Ridge,
        float Softness,
        float Thickening,
        float Floor,
        float Itcz,
        float Subtropic,
        float StormTrack,
        float LowLatitude,
        float BandWaves,
        float StormRadius,
        float StormTwist,
        float StormCloud)
    {
        /// <summary>The look of each style.</summary>
        /// <param name="style">The style.</param>
        public static Look For(CloudCoverStyle style) => style switch
        {
            // Separate cells with broad gaps between them.
            CloudCoverStyle.Clumps => new Look(3.2f, 8, 0.56f, 0.36f, 1.7f, CommaGain,
                0.30f, 0.11f, 3.2f, 0f,
                Itcz: 0.16f, Subtropic: 0.2f, StormTrack: 0.16f, LowLatitude: 0f,
                BandWaves: 0f, StormRadius: 0.34f, StormTwist: 3.4f, StormCloud: 0.3f),
            // One unbroken, even cover: the thickest, densest deck.
            CloudCoverStyle.Deck => new Look(2.1f, 6, 0.55f, 0.75f, MaximumCommaChord, 3.4f,
                0.10f, 0.65f, 1f, 0.42f,
                Itcz: 0.12f, Subtropic: 0f, StormTrack: 0f, LowLatitude: 0f,
                BandWaves: 0f, StormRadius: 0.35f, StormTwist: 3.5f, StormCloud: 0.15f),
            // Whorls spiralling through a broken cover, twisted hardest.
            CloudCoverStyle.Swirls => new Look(2.6f, 7, 0.55f, 1.25f, 1.5f, 1.25f,
                0.25f, 0.13f, 2.2f, 0.06f,
                Itcz: 0.05f, Subtropic: 0.05f, StormTrack: 0.08f, LowLatitude: 0f,
                BandWaves: 0f, StormRadius: 0.36f, StormTwist: 4.6f, StormCloud: 0.3f),
            // A thin, even haze.
            CloudCoverStyle.Haze => new Look(1.7f, 5, 0.5f, 0.5f, 1.0f, 2.0f,
                0f, 0.55f, 1f, 0.15f,
                Itcz: 0f, Subtropic: 0f, StormTrack: 0f, LowLatitude: 0f,
                BandWaves: 0f, StormRadius: 0.3f, StormTwist: 3f, StormCloud: 0.15f),
            // Wind-blown dust: smeared cells and strands in the low latitudes.
            CloudCoverStyle.Dust => new Look(2.3f, 6, 0.55f, 0.65f, 1.3f, 2.4f,
                0.15f, 0.20f, 2.2f, 0f,
                Itcz: 0f, Subtropic: 0f, StormTrack: 0f, LowLatitude: 0.35f,
                BandWaves: 0f, StormRadius: 0.3f, StormTwist: 4.0f, StormCloud: 0.25f),
            // Parallel streaks following the jets, with storms among them.
            CloudCoverStyle.Bands => new Look(3.0f, 6, 0.5f, 0.3f, 2f, 5.5f,
                0.1f, 0.4f, 1f, 0.2f,
                Itcz: 0f, Subtropic: 0f, StormTrack: 0f, LowLatitude: 0f,
                BandWaves: 1f, StormRadius: 0.16f, StormTwist: 3.6f, StormCloud: 0.3f),
            // A broken cover with strong storms and latitude belts.
            CloudCoverStyle.Storms => new Look(3.0f, 8, 0.55f, IceGiantBandStrength, CommaGain, 1.4f,
                0.3f, 0.11f, 2.8f, 0f,
                Itcz: 0.10f, Subtropic: 0.10f, StormTrack: 0.12f, LowLatitude: 0f,
                BandWaves: 0f, StormRadius: 0.34f, StormTwist: 4.2f, StormCloud: 0.4f),

            _ => For(CloudCoverStyle.Clumps),
        };
    }

    /// <summary>One cloud system on the globe.</summary>
    /// <remarks>
    /// Whether a storm is tropical or a comma is set by where it sits: near the equator it is
    /// a convective whorl, further out a frontal comma, and in between it takes a share of
    /// each in proportion to its latitude.
    /// </remarks>
    private readonly struct Storm
    {
        public readonly float X, Y, Z;
        public readonly float CosRadius;
        public readonly float Radius, Twist, Strength;
        public readonly float Tropical;
        public readonly float CosReach, Reach;
        public readonly float Pole, Ex, Ez, Nx, Ny, Nz;

        public Storm(float x, float y, float z, float radius, float twist, float strength, bool comma)
        {
            X = x; Y = y; Z = z;
            // The chord and the angle's cosine are linked by chord² = 2 − 2cos, hence 1 − r²/2.
            Radius = radius; CosRadius = 1f - radius * radius * 0.5f;
            Twist = twist; Strength = strength;
            Tropical = comma ? TropicalShare(y) : 1f;
            // A comma reaches three radii, capped at a chord of 1.2. Radius 0.34 gives 1.02;
            // radius 0.5 gives 1.2.
            Reach = Tropical < 1f ? Math.Min(radius * CommaReach, MaximumCommaChord) : radius;
            CosReach = 1f - Reach * Reach * 0.5f;
            // East and north, both in the tangent plane at the storm.
            Pole = y < 0f ? -1f : 1f;
            // The 1e-12 floor keeps the division finite for a storm placed at a pole.
            var r = MathF.Sqrt(Math.Max(1e-12f, x * x + z * z));
            Ex = -z / r; Ez = x / r;
            // E and N are unit vectors and orthogonal to the storm's position on the unit sphere.
            // For example, N·p = −y·r + r·y = 0.
            Nx = -y * x / r; Ny = r; Nz = -y * z / r;
        }
    }
}
