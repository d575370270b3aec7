/*
 * Describes a body's liquid surface: init-only settings for colour, opacity, visibility, physical
 * properties and sea level, plus a wave model made of one primary wave and at most two harmonics.
 * WaveAt and WaveCount decide which components exist, and the summed wave quantities (envelope,
 * height, slope and tilt rates) loop over exactly that index range. SurfaceRadiusAt is the
 * geometric entry point: it adds SeaLevel to the body radius, then adds the summed wave height,
 * which WaveCoverageAt scales down when a map is set.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

public sealed class Water
{
    public const double ReferenceDensityKgPerCubicMetre = 1000;
    public const double ReferenceViscosityPaS = 1.1e-3;
    public const double DefaultMaxDepthMetres = 4000;
    public const double DefaultWaveLengthMetres = 16;
    /// <summary>
    /// Equals 2π; besides being the default period, the wave formulas below use this constant as
    /// the 2π factor that turns cycles into radians.
    /// </summary>
    public const double DefaultWavePeriodSeconds = 2 * Math.PI;
    public const double DefaultSurfaceOpacity = 0.75;
    public const double DefaultFarOpacity = 1;
    public const double DefaultDeepOpacity = 0.95;
    public const double DefaultSurfaceVisibilityMetres = 1200;
    public const double DefaultDeepVisibilityMetres = 300;
    public const double DefaultDarknessDepthMetres = 500;
    /// <summary>
    /// Counts the primary wave too, so only the first MaxWaveComponents − 1 entries of
    /// WaveHarmonics ever take part.
    /// </summary>
    public const int MaxWaveComponents = 3;
    public double WaveAmplitudeMetres { get; init; }
    public WaterMapProjection? Map { get; init; }
    public double DeepWidthMetres { get; init; }
    public double SurfaceOpacity { get; init; } = DefaultSurfaceOpacity;
    public double FarOpacity { get; init; } = DefaultFarOpacity;
    public double DeepOpacity { get; init; } = DefaultDeepOpacity;
    public double SurfaceVisibilityMetres { get; init; } = DefaultSurfaceVisibilityMetres;
    public double DeepVisibilityMetres { get; init; } = DefaultDeepVisibilityMetres;
    public double DarknessDepthMetres { get; init; } = DefaultDarknessDepthMetres;
    public double DepthAtWhiteMetres { get; init; } = DefaultMaxDepthMetres;
    public double WaveLengthMetres { get; init; } = DefaultWaveLengthMetres;
    public double WavePeriodSeconds { get; init; } = DefaultWavePeriodSeconds;
    public double CoastWidthMetres { get; init; } = 20000;
    public required double SeaLevel { get; init; }
    public double Density { get; init; } = ReferenceDensityKgPerCubicMetre;
    public double TemperatureK { get; init; } = LiquidPreset.Water.TemperatureK;
    public double ViscosityPaS { get; init; } = LiquidPreset.Water.ViscosityPaS;
    public double HeatTransferWPerM2K { get; init; } = LiquidPreset.Water.HeatTransferWPerM2K;
    public required uint SurfaceColor { get; init; }
    public required uint DeepColor { get; init; }
    public double SurfaceStrokeMetres { get; init; }
    public LiquidKind Liquid { get; init; }
    public uint? ShoreColor { get; init; }
    public string? DepthMapFile { get; init; }
    public double SplashdownSpeed { get; init; } = 25;
    public double MaxDepth { get; init; } = DefaultMaxDepthMetres;
    public IReadOnlyList<WaveComponent> WaveHarmonics { get; init; } = Array.Empty<WaveComponent>();
    /// <summary>
    /// NaN marks the envelope as not yet computed; WaveEnvelopeMetres stores its sum here on first
    /// read.
    /// </summary>
    double _waveEnvelopeMetres = double.NaN;

    /// <summary>
    /// Index 0 is built from the primary wave properties with zero phase; any higher index reads
    /// WaveHarmonics[index − 1], so callers keep index below WaveCount.
    /// </summary>
    public WaveComponent WaveAt(int index) => index == 0
        ? new WaveComponent(WaveAmplitudeMetres, WaveLengthMetres, WavePeriodSeconds, 0)
        : WaveHarmonics[index - 1];

    /// <summary>
    /// Zero when the primary amplitude is zero, negative or NaN, which also switches off every
    /// harmonic; otherwise five harmonics give 1 + min(5, 2) = 3 components and one harmonic gives
    /// 2.
    /// </summary>
    public int WaveCount => !(WaveAmplitudeMetres > 0) ? 0 : 1 + Math.Min(WaveHarmonics.Count, MaxWaveComponents - 1);

    public double WaveEnvelopeMetres
    {
        get
        {
            // A total that comes out NaN equals the sentinel, so it is recomputed on every read.
            if (!double.IsNaN(_waveEnvelopeMetres)) return _waveEnvelopeMetres;
            var total = 0.0;
            for (var i = 0; i < WaveCount; i++) total += WaveAt(i).CrestMetres;
            _waveEnvelopeMetres = total;
            return total;
        }
    }

    public double ShortestWaveLengthMetres
    {
        get
        {
            // Seeded with the primary wavelength, so the result is WaveLengthMetres even when
            // WaveCount is 0.
            var shortest = WaveLengthMetres;
            for (var i = 1; i < WaveCount; i++) shortest = Math.Min(shortest, WaveAt(i).LengthMetres);
            return shortest;
        }
    }

    // Wave speed = Σ slope_i · 2π / period_i.
    public double WaveSurfaceSpeed
    {
        get
        {
            var speed = 0.0;
            for (var i = 0; i < WaveCount; i++)
            {
                var wave = WaveAt(i);
                speed += wave.SlopeMetres * DefaultWavePeriodSeconds / wave.PeriodSeconds;
            }
            return speed;
        }
    }

    public double WaveMaxSlopeRadians
    {
        get
        {
            var limit = 0.0;
            for (var i = 0; i < WaveCount; i++)
            {
                var component = WaveAt(i);
                var length = component.LengthMetres; if (length <= 0) continue;
                limit += component.SlopeMetres * DefaultWavePeriodSeconds / length;
            }
            return limit;
        }
    }

    public double WaveTiltRate
    {
        get
        {
            var rate = 0.0;
            for (var i = 0; i < WaveCount; i++)
            {
                var wave = WaveAt(i);
                double length = wave.LengthMetres, period = wave.PeriodSeconds;
                if (length <= 0 || period <= 0) continue;
                // Each term is slope × (2π / length) × (2π / period); a component with a
                // non-positive length or period adds nothing.
                rate += wave.SlopeMetres * DefaultWavePeriodSeconds / length
                    * DefaultWavePeriodSeconds / period;
            }
            return rate;
        }
    }

    public double LongestWavePeriodSeconds
    {
        get
        {
            var longest = 0.0;
            // Starts at 0, so with no active waves the longest period is 0.
            for (var i = 0; i < WaveCount; i++) longest = Math.Max(longest, WaveAt(i).PeriodSeconds);
            return longest;
        }
    }

    public double WaveCycles(double seaRadius) => WaveCycles(0, seaRadius);
    /// <summary>
    /// Rounds the sea circumference over the component's wavelength to a whole count, at least 1,
    /// so the wave closes without a seam at angle 2π; radius 1000 m with 16 m waves gives
    /// round(6283.2 / 16) = 393.
    /// </summary>
    public double WaveCycles(int index, double seaRadius) =>
        Math.Max(1, Math.Round(DefaultWavePeriodSeconds * seaRadius / WaveAt(index).LengthMetres));

    public double WavePhaseAt(double angle, double seaRadius, double simTime) =>
        WavePhaseAt(0, angle, seaRadius, simTime);

    public double WavePhaseAt(int index, double angle, double seaRadius, double simTime)
    {
        var wave = WaveAt(index);
        // The angle becomes a fraction of a turn, then a fraction of one wave cycle: angle π with
        // 10 cycles gives 0.5 × 10 = 5, fraction 0. C# % keeps the sign, so negative angles or
        // times give a negative phase, which cosine treats like the equivalent positive one.
        var space = angle / DefaultWavePeriodSeconds % 1 * WaveCycles(index, seaRadius) % 1;
        var time = simTime % wave.PeriodSeconds / wave.PeriodSeconds;
        return ((space + time + wave.Phase) % 1) * DefaultWavePeriodSeconds;
    }

    public double WaveHeightAt(double angle, double seaRadius, double simTime)
    {
        if (WaveAmplitudeMetres <= 0) return 0;
        var height = 0.0;
        for (var i = 0; i < WaveCount; i++)
        {
            var wave = WaveAt(i);
            height += wave.AmplitudeMetres * WaveComponent.Profile(
                Math.Cos(WavePhaseAt(i, angle, seaRadius, simTime)), wave.Steepness);
        }
        // Coverage scales the whole sum, so a low coverage flattens the harmonics together with
        // the primary wave.
        return height * WaveCoverageAt(angle);
    }

    /// <summary>
    /// Without a map, waves have full height everywhere; with one, the height ramps linearly over
    /// one primary wavelength of the map's distance, so 8 m against a 16 m wavelength halves it.
    /// </summary>
    public double WaveCoverageAt(double angle) => Map == null ? 1
        : Math.Clamp(Map.DistanceAtAngle(angle) / WaveLengthMetres, 0, 1);

    public double SurfaceRadiusAt(double bodyRadius, double angle, double simTime)
    {
        // Waves are laid out on the sea-level radius, so SeaLevel also changes the cycle count
        // chosen by WaveCycles.
        var seaRadius = bodyRadius + SeaLevel;
        return seaRadius + WaveHeightAt(angle, seaRadius, simTime);
    }
}
