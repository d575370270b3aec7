using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// A ring of authored height samples around the body, interpolated in angle by a Catmull-Rom
/// cubic with periodic wrap, optionally overlaid with a seeded procedural surface detail. The
/// authored ring carries the broad relief; the detail overlay adds small-scale roughness
/// without re-authoring a dense sample table by hand.
///
/// <para>The detail is a <b>smooth</b>, multi-scale value field: each level places seeded
/// displacements on the odd knots of a lattice twice as fine as the previous level (the even
/// knots are zero) and blends between neighbouring knots with a C¹ Hermite curve. Every level
/// is scaled by the authored ring's local roughness, so flat stretches of the ring stay flat,
/// and the summed detail only ever carves down from the authored surface.</para>
///
/// <para>The upper bounds on height and slope are closed-form: the interpolation's possible
/// overshoot and the detail's full synthesis are both accounted for, with a few percent of
/// margin, so the advertised bounds stay conservative rather than merely sampled-tight.</para>
/// </summary>
public sealed class SampledRadialTerrain : Terrain
{
    public const double DefaultDetailAmplitude = 0.6;
    public const int DefaultDetailOctaves = 6;
    public const double DefaultDetailPersistence = 0.5;

    private const int RoughnessWindow = 2;   // samples, +/- around one
    // Fraction of the ring's height range allowed for the Catmull-Rom interpolation's overshoot
    // between adjacent samples.
    private const double CatmullRomOvershootFraction = 0.125;

    private readonly double[] _samples;     // metres, in rotational order
    private double[]? _roughness;           // lazily built per-sample local average |slope| (the detail's roughness multiplier)
    private readonly double _detailAmplitude;
    private readonly int _detailOctaves;
    private readonly double _detailPersistence;
    private readonly int _seed;
    private double _maxAbsHeight;            // probed on first ask
    private double _maxHeight;              // probed on first ask
    private bool _boundsComputed;
    private double _upperBound = -1;        // closed-form interpolation + detail product, cheap to ask per ray
    private double _maxSlopePerRadian = -1; // closed-form, cheap to ask per ray

    /// <summary>
    /// Builds the terrain from roughly uniform height samples in rotational order.
    /// </summary>
    public SampledRadialTerrain(
        IReadOnlyList<double> heightSamplesMetres,
        double detailAmplitude = 0,
        int detailOctaves = DefaultDetailOctaves,
        double detailPersistence = DefaultDetailPersistence,
        int seed = 0)
    {
        // With at most 2^20 samples and at most 12 octaves, the finest detail lattice has at most
        // 2^32 knots, which the long grid counters hold without overflow.
        if (heightSamplesMetres.Count < 3 || heightSamplesMetres.Count > 1048576)
        {
            throw new ArgumentException("Sampled radial terrain needs at least three samples.", nameof(heightSamplesMetres));
        }

        if (detailAmplitude < 0 || !double.IsFinite(detailAmplitude)) throw new ArgumentOutOfRangeException(nameof(detailAmplitude));
        if (detailOctaves < 0 || detailOctaves > 12) throw new ArgumentOutOfRangeException(nameof(detailOctaves));
        // Persistence of 1 is allowed. MaxAbsHeightUpperBound handles it separately because its
        // geometric formula divides by 1 − p.
        if (!double.IsFinite(detailPersistence) || detailPersistence <= 0 || detailPersistence > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(detailPersistence));
        }

        string? issue = BodyTerrainValidation.SampledIssue(heightSamplesMetres, detailAmplitude, detailOctaves, detailPersistence, 0);
        if (issue is not null) throw new ArgumentException(issue, nameof(heightSamplesMetres));

        // The samples are copied, so later changes to the caller's list never reach the cached
        // bounds or roughness.
        _samples = new double[heightSamplesMetres.Count];
        for (int index = 0; index < heightSamplesMetres.Count; index++) _samples[index] = heightSamplesMetres[index];
        _detailAmplitude = detailAmplitude;
        _detailOctaves = detailOctaves;
        _detailPersistence = detailPersistence;
        _seed = seed;
    }

    /// <summary>The angularly ordered height samples this terrain was authored at.</summary>
    public IReadOnlyList<double> HeightSamplesMetres => _samples;
    public override int AuthoredSampleCount => _samples.Length;

    private void EnsureBounds()
    {
        // Both probed bounds come from one pass, run on the first ask of either.
        if (_boundsComputed) return;
        (_maxAbsHeight, _maxHeight) = ProbeBounds();
        _boundsComputed = true;
    }

    /// <summary>
    /// These two are sampled by the probe, not closed-form; MaxAbsHeightUpperBound is the a-priori
    /// bound.
    /// </summary>
    public override double MaxAbsHeight { get { EnsureBounds(); return _maxAbsHeight; } }
    public override double MaxHeight { get { EnsureBounds(); return _maxHeight; } }

    /// <summary>
    /// A-priori worst case: the largest authored magnitude plus the interpolation's overshoot
    /// allowance, plus the full synthesis of every detail octave scaled by the largest possible
    /// roughness, with a small margin — no probe pass to miss a narrow interpolation or detail crest.
    /// </summary>
    public override double MaxAbsHeightUpperBound
    {
        get
        {
            // -1 marks "not computed". A computed bound is always at least 0.5, so this check
            // never recomputes.
            if (_upperBound >= 0) return _upperBound;
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (double height in _samples) { min = Math.Min(min, height); max = Math.Max(max, height); }
            double amplitude = Math.Max(Math.Abs(min), Math.Abs(max));
            double baseBound = amplitude + CatmullRomOvershootFraction * (max - min);
            // Geometric sum p + p² + … + p^octaves of the level weights. For p = 0.5 and 6 octaves
            // it is 0.5·(1 − 1/64)/0.5 ≈ 0.984.
            double octaveSum = _detailPersistence >= 1
                ? _detailOctaves
                : _detailPersistence * (1 - Math.Pow(_detailPersistence, _detailOctaves)) / (1 - _detailPersistence);
            // Roughness averages adjacent-sample differences, each at most max − min ≤
            // 2·amplitude, and each level's blended value lies in [−1, 1]. So the detail is at
            // most octaveSum·detailAmplitude·2·amplitude deep; then 2% plus half a metre of margin
            // is added.
            _upperBound = (baseBound + octaveSum * _detailAmplitude * (2 * amplitude)) * 1.02 + 0.5;
            return _upperBound;
        }
    }

    /// <summary>
    /// A-priori worst case: on the parameter domain [0, N] the interpolation's derivative is
    /// bounded by ½·max|p_{i+1} − p_{i−1}| + max|2p_{i−1} − 5p_i + 4p_{i+1} − p_{i+2}| +
    /// 1.5·max|3(p_i − p_{i+1}) + p_{i+2} − p_{i−1}| — converted by N/2π — plus the detail's
    /// analytic bound: the largest roughness times the Hermite blend's maximum slope summed over
    /// the levels, plus the largest roughness step times the summed level weights.
    /// </summary>
    public override double MaxSlopePerRadian
    {
        get
        {
            if (_maxSlopePerRadian >= 0) return _maxSlopePerRadian;
            int n = _samples.Length;
            double perRadian = n / (2 * Math.PI);
            double baseSlope = 0;
            for (int i = 0; i < n; i++)
            {
                // Here prev2 is the sample before i and prev1 is sample i itself, the same naming
                // BaseHeightAt uses.
                double prev2 = _samples[((i - 1) + n) % n], prev1 = _samples[i], next1 = _samples[(i + 1) % n], next2 = _samples[(i + 2) % n];
                // The interpolant is p_i + ½h(A + h(B + hC)). Its derivative ½A + Bh + 1.5Ch² is
                // bounded on h ∈ [0, 1) by ½|A| + |B| + 1.5|C| per sample interval.
                double value = 0.5 * Math.Abs(next1 - prev2)
                    + Math.Abs(2 * prev2 - 5 * prev1 + 4 * next1 - next2)
                    + 1.5 * Math.Abs(3 * (prev1 - next1) + next2 - prev2);
                if (value > baseSlope) baseSlope = value;
            }
            // position = a·n/2π, so a slope per sample interval times n/2π is a slope per radian.
            baseSlope *= perRadian;
            double detail = 0;
            if (_detailAmplitude > 0 && _detailOctaves >= 1)
            {
                double[] roughness = Roughness;
                double maxRoughness = 0, maxRoughnessStep = 0;
                for (int i = 0; i < n; i++)
                {
                    if (roughness[i] > maxRoughness) maxRoughness = roughness[i];
                    double step = Math.Abs(roughness[(i + 1) % n] - roughness[i]);
                    if (step > maxRoughnessStep) maxRoughnessStep = step;
                }
                double weight = _detailPersistence, normaliser = 0, detailSlope = 0;
                long gridWavelengthRatio = n;
                for (int level = 1; level <= _detailOctaves; level++)
                {
                    gridWavelengthRatio <<= 1;
                    normaliser += weight;
                    // The Hermite blend u²(3−2u) has a maximum slope of 1.5 per knot interval, and
                    // neighbouring knots differ by at most 1 (one of each pair is zero), so each
                    // level's slope per radian is at most 1.5 · grid / 2π.
                    detailSlope += weight * 1.5 * (gridWavelengthRatio / (2 * Math.PI));
                    weight *= _detailPersistence;
                }
                // The detail is amplitude·roughness·|sum|. By the product rule its slope is at
                // most roughness times the sum's slope, plus |sum| (at most the summed weights)
                // times the roughness slope. Linear interpolation limits that roughness slope to
                // the largest step per sample interval.
                detail = _detailAmplitude * (maxRoughness * detailSlope + normaliser * maxRoughnessStep * perRadian);
            }
            _maxSlopePerRadian = (baseSlope + detail) * 1.02 + 0.001;
            return _maxSlopePerRadian;
        }
    }

    public override double HeightAt(double angle, double minPeriodRad = 0)
    {
        // Normalise into [0, 2π).
        double a = angle % (2 * Math.PI);
        // C#'s % keeps the dividend's sign, so a negative angle comes back negative and needs one
        // turn added.
        if (a < 0) a += 2 * Math.PI;
        return BaseHeightAt(a) + DetailAt(a, minPeriodRad);
    }

    // Catmull-Rom cubic interpolation between the two bracketing samples with the outer
    // neighbours as the slope reference — C¹-continuous across sample boundaries.
    private double BaseHeightAt(double a)
    {
        int n = _samples.Length;
        double position = a / (2 * Math.PI) * n;
        int i = (int)Math.Floor(position);
        double h = position - i;
        // Rounding can put position at exactly n just below 2π. h is already 0 then, and the index
        // wraps to the first sample.
        if (i >= n) i -= n;
        double prev2 = _samples[((i - 1) + n) % n], prev1 = _samples[i], next1 = _samples[(i + 1) % n], next2 = _samples[(i + 2) % n];
        return prev1 + 0.5 * h * (next1 - prev2 + h * (2 * prev2 - 5 * prev1 + 4 * next1 - next2 + h * (3 * (prev1 - next1) + next2 - prev2)));
    }

    /// <summary>
    /// Multi-scale smooth detail: see the type remarks. <paramref name="minPeriodRad"/> (the caller's
    /// resolution in radians; 0 = full synthesis) stops the synthesis at the first level whose
    /// period, twice its knot spacing, is shorter than that resolution.
    /// </summary>
    private double DetailAt(double a, double minPeriodRad)
    {
        if (_detailAmplitude <= 0 || _detailOctaves < 1) return 0;
        int samples = _samples.Length;
        double sum = 0, weight = _detailPersistence;
        // Level L uses a lattice of n·2^L knots, so level 1 halves the authored spacing.
        long gridComburens = samples;
        for (int level = 1; level <= _detailOctaves; level++)
        {
            gridComburens <<= 1;
            double spacing = (2 * Math.PI) / gridComburens;
            if (minPeriodRad > 0 && spacing * 2 < minPeriodRad) break;   // every later level's period is shorter still
            double position = a / spacing;
            // With a in [0, 2π), j is non-negative. j + 1 may equal the knot count, which
            // KnotDisplacement wraps back to knot 0.
            long j = (long)Math.Floor(position);
            double u = position - j;
            double displacementJ = KnotDisplacement(level, j, gridComburens);
            double displacementNext = KnotDisplacement(level, j + 1, gridComburens);
            // Cubic Hermite between the knots with zero slope at each knot: C¹-continuous across
            // every lattice knot.
            double fadeU = u * u * (3 - 2 * u);
            // fadeU is 0 and 1 at the knots, so each level reproduces its knot values there and
            // stays between them in between, within [−1, 1].
            sum += (displacementJ + (displacementNext - displacementJ) * fadeU) * weight;
            weight *= _detailPersistence;
        }
        // The detail only carves down from the authored surface.
        return -Math.Abs(sum) * _detailAmplitude * RoughnessAt(a);
    }

    private double KnotDisplacement(int level, long j, long grid)
    {
        // Wrapping closes the lattice around the body, so the last interval blends into knot 0.
        j %= grid;
        if ((j & 1) == 0) return 0;   // even knots belong to the coarser lattice: zero there
        return SignedHash(level, j);
    }

    private double SignedHash(int level, long j)
    {
        // SplitMix64-style mixing of knot, seed and level: each (seed, level, knot) always maps to
        // the same value, with no generator state. The seed goes through uint, so a negative seed
        // fills only the top 32 bits.
        ulong z = unchecked((ulong)j * 0x9E3779B97F4A7C15UL ^ ((ulong)(uint)_seed << 32) ^ (ulong)level * 0xBF58476D1CE4E5B9UL);
        z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
        z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
        // The top 53 bits give an exact double in [0, 1), which is then scaled to [−1, 1).
        return ((z ^ (z >> 31)) >> 11) * (1.0 / (1UL << 53)) * 2 - 1;
    }

    private double RoughnessAt(double a)
    {
        // Same index and wrap as BaseHeightAt, so the roughness lines up with the authored
        // samples.
        int n = _samples.Length; double position = (a / (2 * Math.PI)) * n; int index = (int)Math.Floor(position); double weight = position - index; if (index >= n) index -= n;
        double[] roughness = Roughness;
        double r0 = roughness[index], r1 = roughness[(index + 1) % n];
        return r0 + (r1 - r0) * weight;
    }

    private double[] Roughness => _roughness ?? (_roughness = BuildRoughness(_samples));

    private static double[] BuildRoughness(double[] samples)
    {
        int n = samples.Length;
        double[] roughness = new double[n];
        for (int i = 0; i < n; i++)
        {
            double sum = 0; int count = 0;
            // k runs −2..1, averaging the four sample differences spanning i − 2 to i + 2. For
            // example, samples 0, 0, 10, 0, 0 centred on i give (0 + 10 + 10 + 0)/4 = 5.
            for (int k = -RoughnessWindow; k < RoughnessWindow; k++)
            {
                // The double modulo keeps the index non-negative when i + k is negative.
                int index = ((((i + k) % n) + n) % n);
                sum += Math.Abs(samples[(index + 1) % n] - samples[index]);
                count++;
            }
            roughness[i] = count > 0 ? sum / count : 0;
        }
        return roughness;
    }

    // Dense fixed-grid probe of |h|'s maximum and of the highest point, in metres, with a small
    // margin. The sample count is the authored count × 2^octaves (octaves capped at 8), clamped
    // to [4096, 262144], so extremes between the authored samples are not missed.
    private (double absolute, double maximum) ProbeBounds()
    {
        // 64 samples at 6 octaves give 64·64 = 4096. 1000 samples at 8 or more octaves give
        // 256000. 10 samples at 0 octaves are raised to 4096.
        int n = (int)Math.Clamp((long)_samples.Length << Math.Min(_detailOctaves, 8), 4096, 262144);
        double maximum = 0, extremelyPositive = double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            double height = HeightAtRaw((double)i / n * 2 * Math.PI);
            double absolute = Math.Abs(height);
            if (absolute > maximum) maximum = absolute;
            if (height > extremelyPositive) extremelyPositive = height;
        }
        // Adding a fraction of |max| raises the highest point whether it is positive or negative.
        return (maximum * 1.02 + 0.5, extremelyPositive + Math.Abs(extremelyPositive) * 0.02 + 0.5);
    }

    // The probe's own reader: the full-depth synthesis on an angle already in [0, 2π).
    private double HeightAtRaw(double a) => BaseHeightAt(a) + DetailAt(a, 0);
}
