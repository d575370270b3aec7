/*
 * Describes a body's terrain as height as a function of rim angle, with slope and height bounds.
 * The Terrain base supplies central-difference slopes and defaults that report no slope bound.
 * FlatTerrain is zero everywhere. NoiseTerrain sums sine and cosine octaves and shapes the result
 * with ridge and sharpness. It bakes the first octaves into a float table on first use and adds
 * the remaining tail octaves analytically on each call. PlacementHeightAt instead evaluates every
 * octave analytically with deterministic math. Create returns a shared instance per parameter set,
 * so the lazily baked tables are shared as well.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

public abstract class Terrain
{
    /// <summary>
    /// NoiseTerrain skips octaves whose period is shorter than minPeriodRad when that value is
    /// positive.
    /// </summary>
    public abstract double HeightAt(double angle, double minPeriodRad = 0.0);

    /// <summary>
    /// Positive infinity means no finite slope bound is known.
    /// </summary>
    public virtual double MaxSlopePerRadian => double.PositiveInfinity;

    public virtual double MaxSlopePerRadianNear(double angle, double halfSpan) => MaxSlopePerRadian;

    public virtual int AuthoredSampleCount => 0;

    public virtual double PlacementHeightAt(double angle) => HeightAt(angle);

    public abstract double MaxAbsHeight { get; }

    public virtual double MaxAbsHeightUpperBound => MaxAbsHeight;

    /// <summary>
    /// By default each bound defers to the next: ceiling to upper bound, and upper bound to
    /// MaxAbsHeight.
    /// </summary>
    internal virtual double MaxAbsHeightCeiling => MaxAbsHeightUpperBound;

    public virtual double MaxHeight => MaxAbsHeight;

    public virtual double MaxCarvedDepressionMetres => 0.0;

    public double SlopeAt(double angle) => SlopeAtStep(angle, eps: 1e-4);

    public double SlopeAt(double angle, double baselineRad)
    {
        // baselineRad is the full span, split evenly around the angle. For example, 0.002 gives
        // eps 0.001, and a non-positive value falls back to 1e-4.
        var eps = baselineRad > 0.0
            ? baselineRad * 0.5
            : 1e-4;
        return SlopeAtStep(angle, eps);
    }

    private double SlopeAtStep(double angle, double eps)
        => (HeightAt(angle + eps) - HeightAt(angle - eps)) / (2.0 * eps);
}

public sealed class FlatTerrain : Terrain
{
    /// <summary>
    /// Single shared instance, since the private constructor prevents others from being made.
    /// </summary>
    public static readonly FlatTerrain Instance = new();

    private FlatTerrain()
    {
    }

    public override double HeightAt(double angle, double minPeriodRad = 0.0) => 0.0;

    public override double MaxAbsHeight => 0.0;

    public override double MaxSlopePerRadian => 0.0;
}

public sealed class NoiseTerrain : Terrain
{
    private readonly double _amplitude;
    private readonly int _baseFrequency;
    private readonly int _octaves;
    private readonly double _persistence;
    private readonly double _lacunarity;
    private readonly double _ridgeFactor;
    private readonly double _sharpness;
    private readonly double _warpStrength;

    private readonly int _bakedOctaves;
    private readonly int _sampleCount;
    private readonly double[] _phases;
    private readonly double _warpPhaseA;
    private readonly double _warpPhaseB;
    /// <summary>
    /// Bound on the raw octave sum. It is also the divisor Shape uses to normalise.
    /// </summary>
    private readonly double _maxOctaveSum;
    private readonly double _tailStartAmp;
    /// <summary>
    /// Amplitude and frequency of the first octave that is not baked into the table.
    /// </summary>
    private readonly double _tailStartFreq;
    private readonly double _tailSeamWidth;
    private readonly bool _stitchTail;
    private readonly bool _closeRing;

    /// <summary>
    /// Null until EnsureBaked fills it. It is assigned only after the table and the slope maximum
    /// are complete.
    /// </summary>
    private float[]? _samples;
    private double _maxAbsHeight;
    private bool _peakComputed;
    private double _maxBakedSlopePerRadian;

    /// <summary>
    /// Keyed by every constructor argument, with doubles formatted round-trip in invariant culture
    /// so equal values always produce the same key.
    /// </summary>
    private static readonly Dictionary<string, NoiseTerrain> Cache = new();

    public static NoiseTerrain Create(
        double amplitude,
        int baseFrequency,
        int octaves = 4,
        double persistence = 0.55,
        int seed = 0,
        double lacunarity = 2.0,
        double ridgeFactor = 0.0,
        double sharpness = 1.0,
        double warpStrength = 0.0,
        int sampleCount = 16384,
        int bakedOctaves = 6,
        bool stitchTail = true,
        bool closeRing = false)
    {
        var key = string.Create(
            CultureInfo.InvariantCulture,
            $"{amplitude:R}|{baseFrequency}|{octaves}|{persistence:R}|{seed}|{lacunarity:R}|{ridgeFactor:R}|{sharpness:R}|{warpStrength:R}|{sampleCount}|{bakedOctaves}|{stitchTail}|{closeRing}");

        lock (Cache)
        {
            // Construction happens inside the lock, but baking does not, because the constructor
            // never bakes.
            if (Cache.TryGetValue(key, out var cached)) return cached;
            var created = new NoiseTerrain(
                amplitude,
                baseFrequency,
                octaves,
                persistence,
                seed,
                lacunarity,
                ridgeFactor,
                sharpness,
                warpStrength,
                sampleCount,
                bakedOctaves,
                stitchTail,
                closeRing);
            Cache[key] = created;
            return created;
        }
    }

    public static void ClearCache()
    {
        lock (Cache) Cache.Clear();
    }

    public NoiseTerrain(
        double amplitude,
        int baseFrequency,
        int octaves = 4,
        double persistence = 0.55,
        int seed = 0,
        double lacunarity = 2.0,
        double ridgeFactor = 0.0,
        double sharpness = 1.0,
        double warpStrength = 0.0,
        int sampleCount = 16384,
        int bakedOctaves = 6,
        bool stitchTail = true,
        bool closeRing = false)
    {
        var rejected = BodyTerrainValidation.NoiseArgument(
            amplitude,
            baseFrequency,
            octaves,
            persistence,
            lacunarity,
            ridgeFactor,
            sharpness,
            warpStrength,
            sampleCount,
            bakedOctaves);
        // The validator returns the name of the offending parameter, which becomes the exception's
        // parameter name.
        if (rejected is not null)
        {
            throw new ArgumentOutOfRangeException(
                rejected,
                "Exceeds the supported range or finite terrain computation budget.");
        }

        _amplitude = amplitude;
        _baseFrequency = baseFrequency;
        _octaves = octaves;
        _persistence = persistence;
        _lacunarity = lacunarity;
        _ridgeFactor = ridgeFactor;
        _sharpness = sharpness;
        _warpStrength = warpStrength;

        _sampleCount = sampleCount;
        // Baking more octaves than exist is clamped, so the tail is empty when bakedOctaves ≥
        // octaves.
        _bakedOctaves = bakedOctaves < octaves ? bakedOctaves : octaves;
        _stitchTail = stitchTail;
        _closeRing = closeRing;

        _phases = new double[octaves];
        for (int i = 0; i < octaves; i++)
        {
            // Each octave gets a seed-derived phase: 16 hash bits scaled into [0, 2π].
            var h = Hash32(seed ^ unchecked((int)0x9E3779B1u) * (i + 1));
            _phases[i] = (h & 0xFFFF) / 65535.0 * 2.0 * Math.PI;
        }

        _warpPhaseA = ((Hash32(seed ^ unchecked((int)0xA1B2C3D4u))) & 0xFFFF) / 65535.0 * 2.0 * Math.PI;
        _warpPhaseB = ((Hash32(seed ^ unchecked((int)0x12345678))) & 0xFFFF) / 65535.0 * 2.0 * Math.PI;

        // The sum of octave amplitudes. For example, amplitude 100, persistence 0.5 and 4 octaves
        // give 100 × (1 − 0.0625) / 0.5 = 187.5. With persistence ≥ 1 it is amplitude × octaves
        // instead.
        if (persistence >= 1.0)
        {
            _maxOctaveSum = amplitude * octaves;
        }
        else
        {
            _maxOctaveSum = amplitude
                * (1.0 - DeterministicMath.Pow(persistence, octaves))
                / (1.0 - persistence);
        }

        var tailAmp = amplitude;
        var tailFreq = (double)baseFrequency;
        // Steps amplitude and frequency past the baked octaves. For example, baseFrequency 8,
        // lacunarity 2 and 6 baked octaves give a tail frequency of 512 and a seam width of
        // 2π/512.
        for (int i = 0; i < _bakedOctaves; i++)
        {
            tailAmp *= persistence;
            tailFreq *= lacunarity;
        }
        _tailStartAmp = tailAmp;
        _tailStartFreq = tailFreq;
        _tailSeamWidth = (2.0 * Math.PI) / Math.Max(1.0, tailFreq);
    }

    public int SampleCount => _sampleCount;

    public int BakedOctaves => _bakedOctaves;

    private void EnsureBaked()
    {
        if (_samples != null) return;

        var twoPi = 2.0 * Math.PI;
        var sampleStep = 1.0 / _sampleCount;
        var baked = new float[_sampleCount];
        // With closeRing, the last quarter of the base period is blended toward values evaluated
        // at angle − 2π, so the table meets itself at the wrap.
        var seamWidth = _closeRing ? twoPi / Math.Max(1.0, _baseFrequency) * 0.25 : 0.0;
        var seamStart = twoPi - seamWidth;
        for (int i = 0; i < _sampleCount; i++)
        {
            var angle = i * sampleStep * twoPi;
            var sum = RawPartialSum(angle, 0, _bakedOctaves, _amplitude, _baseFrequency);
            if (seamWidth > 0.0 && angle > seamStart)
            {
                var wrapped = RawPartialSum(angle - twoPi, 0, _bakedOctaves, _amplitude, _baseFrequency);
                var t = (angle - seamStart) / seamWidth;
                // This is smoothstep: t = 0.5 stays 0.5 and t = 0.25 becomes 0.15625, so the blend
                // has zero slope at both ends.
                t = t * t * (3.0 - 2.0 * t);
                sum += (wrapped - sum) * t;
            }
            baked[i] = (float)sum;
        }

        double maxBakedDelta = 0;
        for (int i = 0; i < _sampleCount; i++)
        {
            // Includes the wrap pair from the last sample to sample 0. For example, a largest step
            // of 0.01 with 16384 samples gives about 26.1 per radian.
            var cyclicDelta = Math.Abs((double)baked[(i + 1) % _sampleCount] - baked[i]);
            if (cyclicDelta > maxBakedDelta) maxBakedDelta = cyclicDelta;
        }
        _maxBakedSlopePerRadian = maxBakedDelta * _sampleCount / twoPi;

        _samples = baked;
    }

    /// <summary>
    /// NaN marks the bound as not yet computed.
    /// </summary>
    private double _maxSlopePerRadian = double.NaN;

    public override double MaxSlopePerRadian
    {
        get
        {
            if (!double.IsNaN(_maxSlopePerRadian)) return _maxSlopePerRadian;
            if (!_stitchTail && _bakedOctaves < _octaves)
                return _maxSlopePerRadian = double.PositiveInfinity;
            // With sharpness below 1, |x| raised to that power has unbounded slope at zero, so no
            // finite bound exists.
            if (_sharpness < 1.0)
                return _maxSlopePerRadian = double.PositiveInfinity;

            EnsureBaked();
            var tailSlope = 0.0;
            var tailAmpSum = 0.0;
            var amp = _tailStartAmp;
            var freq = _tailStartFreq;
            for (int oct = _bakedOctaves; oct < _octaves; oct++)
            {
                // Each tail octave's derivative is at most freq × (0.6 + 0.4 × 1.7) × amp, which
                // is 1.28 × amp × freq.
                tailSlope += amp * freq * 1.28;
                tailAmpSum += amp;
                amp *= _persistence;
                freq *= _lacunarity;
            }

            // The warp's derivative is at most 1 + warpStrength × (0.6 + 2 × 0.4).
            var warpGain = 1.0 + 1.4 * _warpStrength;
            // The last term bounds the seam blend: smoothstep's steepest slope of 1.5 over the
            // seam width, times a tail difference of at most 2 × tailAmpSum.
            var bound = _maxBakedSlopePerRadian + tailSlope * warpGain + 3.0 * tailAmpSum / _tailSeamWidth;
            // Ridge blending can scale the slope by up to (1 − r) + 2r = 1 + r, and sharpness
            // multiplies it further.
            return _maxSlopePerRadian = bound * (1.0 + _ridgeFactor) * _sharpness;
        }
    }

    /// <summary>
    /// Analytic bound available without baking or sampling.
    /// </summary>
    public override double MaxAbsHeightUpperBound => _maxOctaveSum;

    public override double MaxAbsHeight
    {
        get
        {
            if (_peakComputed) return _maxAbsHeight;
            EnsureBaked();
            // The peak is the largest height among 65,536 evenly spaced angles, computed once and
            // then cached.
            const int peakSamples = 65536;
            var twoPi = 2.0 * Math.PI;
            var peak = 0.0;
            for (int i = 0; i < peakSamples; i++)
            {
                var angle = i / (double)peakSamples * twoPi;
                var magnitude = Math.Abs(HeightAt(angle));
                if (magnitude > peak) peak = magnitude;
            }
            _maxAbsHeight = peak;
            _peakComputed = true;
            return _maxAbsHeight;
        }
    }

    public override double HeightAt(double angle, double minPeriodRad = 0.0)
    {
        EnsureBaked();

        var twoPi = 2.0 * Math.PI;
        var wrapped = angle % twoPi;
        // The % operator keeps the sign of the angle, so negative angles are shifted up into [0,
        // 2π).
        if (wrapped < 0.0) wrapped += twoPi;

        var n = _samples!.Length;
        var x = wrapped / twoPi * n;
        var i = (int)Math.Floor(x);
        var frac = x - i;
        // The modulo keeps both indices in range, so the last sample interpolates toward sample 0.
        var i0 = i % n;
        var i1 = (i + 1) % n;
        var a = _samples[i0];
        var b = _samples[i1];
        var result = a + ((double)b - a) * frac;

        if (_bakedOctaves < _octaves)
        {
            var tail = RawPartialSum(
                wrapped,
                _bakedOctaves,
                _octaves,
                _tailStartAmp,
                _tailStartFreq,
                minPeriodRad);
            var tailSeamStart = twoPi - _tailSeamWidth;
            // Over the final seam width, the tail is blended toward its value at wrapped − 2π so
            // the tail is continuous across the wrap.
            if (_stitchTail && wrapped > tailSeamStart)
            {
                var wrappedTail = RawPartialSum(
                    wrapped - twoPi,
                    _bakedOctaves,
                    _octaves,
                    _tailStartAmp,
                    _tailStartFreq,
                    minPeriodRad);
                var t = (wrapped - tailSeamStart) / _tailSeamWidth;
                t = t * t * (3.0 - 2.0 * t);
                tail += (wrappedTail - tail) * t;
            }
            result += tail;
        }

        return Shape<PlatformScalarMath>(result);
    }

    // Evaluates the octave sums with deterministic trig so placement agrees
    // across platforms; HeightAt keeps platform trig.
    public override double PlacementHeightAt(double angle)
    {
        var twoPi = 2.0 * Math.PI;
        var normalized = angle % twoPi;
        if (normalized < 0.0) normalized += twoPi;
        // Reads no table. The baked octaves are recomputed analytically, and minPeriodRad is not
        // applied.
        var sum = RawPartialSum<DeterministicScalarMath>(normalized, 0, _bakedOctaves, _amplitude, _baseFrequency);
        var seamWidth = _closeRing ? twoPi / Math.Max(1.0, _baseFrequency) * 0.25 : 0.0;
        if (seamWidth > 0.0 && normalized > twoPi - seamWidth)
        {
            var wrapped = RawPartialSum<DeterministicScalarMath>(normalized - twoPi, 0, _bakedOctaves, _amplitude, _baseFrequency);
            var t = (normalized - (twoPi - seamWidth)) / seamWidth;
            t = t * t * (3.0 - 2.0 * t);
            sum += (wrapped - sum) * t;
        }

        if (_bakedOctaves < _octaves)
        {
            var tail = RawPartialSum<DeterministicScalarMath>(
                normalized,
                _bakedOctaves,
                _octaves,
                _tailStartAmp,
                _tailStartFreq);
            var tailSeamStart = twoPi - _tailSeamWidth;
            if (_stitchTail && normalized > tailSeamStart)
            {
                var wrapped = RawPartialSum<DeterministicScalarMath>(
                    normalized - twoPi,
                    _bakedOctaves,
                    _octaves,
                    _tailStartAmp,
                    _tailStartFreq);
                var t = (normalized - tailSeamStart) / _tailSeamWidth;
                t = t * t * (3.0 - 2.0 * t);
                tail += (wrapped - tail) * t;
            }
            sum += tail;
        }

        return Shape<DeterministicScalarMath>(sum);
    }

    private double Shape<TMath>(double sum) where TMath : struct, IScalarMath
    {
        // A zero octave-sum bound would otherwise cause a division by zero.
        if (_maxOctaveSum == 0.0) return 0.0;
        var normalized = System.Math.Clamp(sum / _maxOctaveSum, -1.0, 1.0);
        var ridge = 1.0 - 2.0 * System.Math.Abs(normalized);
        // For example, ridgeFactor 0.5 with normalized 0.2 gives ridge 0.6 and blend 0.4.
        // Sharpness 2 then yields 0.16 before rescaling.
        var blend = (1.0 - _ridgeFactor) * normalized + _ridgeFactor * ridge;
        var shaped = _sharpness == 1.0
            ? blend
            : System.Math.Sign(blend) * default(TMath).Pow(System.Math.Abs(blend), _sharpness);
        return _maxOctaveSum * shaped;
    }

    private double RawPartialSum(
        double angle,
        int startOctave,
        int endOctave,
        double startAmp,
        double startFreq,
        double minPeriodRad = 0.0)
        => RawPartialSum<PlatformScalarMath>(angle, startOctave, endOctave, startAmp, startFreq, minPeriodRad);

    private double RawPartialSum<TMath>(
        double angle,
        int startOctave,
        int endOctave,
        double startAmp,
        double startFreq,
        double minPeriodRad = 0.0) where TMath : struct, IScalarMath
    {
        var math = default(TMath);
        // The warp shifts the angle by at most warpStrength, because the sine weights 0.6 and 0.4
        // sum to 1.
        var warped = _warpStrength == 0.0
            ? angle
            : angle + _warpStrength * (math.Sin(angle + _warpPhaseA) * 0.6
                                       + math.Sin(2.0 * angle + _warpPhaseB) * 0.4);

        // For example, minPeriodRad 0.01 gives a cutoff frequency of about 628, and the loop stops
        // at the first octave above it.
        var minFrequency = minPeriodRad > 0.0
            ? (2.0 * Math.PI) / minPeriodRad
            : 0.0;

        var sum = 0.0;
        var amp = startAmp;
        var freq = startFreq;

        for (int oct = startOctave; oct < endOctave; oct++)
        {
            if (minFrequency > 0.0 && freq > minFrequency) break;

            var phase = _phases[oct];
            var s = math.Sin(freq * warped + phase);
            // A cosine at 1.7 times the frequency with a shifted phase is mixed in, so no octave
            // is a pure sine.
            var c = math.Cos(freq * warped * 1.7 + phase * 1.3);
            sum += (s * 0.6 + c * 0.4) * amp;
            amp *= _persistence;
            freq *= _lacunarity;
        }

        return sum;
    }

    private static uint Hash32(int xIn)
    {
        // Mixes the seed's bits deterministically, so the same seed always gives the same phases.
        var x = unchecked((uint)xIn);
        x = ((x >> 16) ^ x) * 0x045d9f3b;
        x = ((x >> 16) ^ x) * 0x045d9f3b;
        x = (x >> 16) ^ x;
        return x;
    }
}
