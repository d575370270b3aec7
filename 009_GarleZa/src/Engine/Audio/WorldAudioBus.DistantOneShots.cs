/*
 * These methods drive the Distant bus's low-pass and reverb, and the gains of the explosion mask
 * and dry buses. Initialize routes DistantDry into Distant, and Distant into the mask. Each value
 * is cached, and the engine is only touched when the value changes.
 */
using System;

using Godot;

namespace GarleZa.Engine.Audio;

public static partial class WorldAudioBus
{
    private const float DistantReverbRoomSize = 0.9f;
    private const float DistantReverbDamping = 0.45f;
    private const float DistantReverbWetQuantization = 0.01f;
    private static AudioEffectLowPassFilter _distantFilter;
    private static AudioEffectReverb _distantReverb;

    public static void SetDistantOneShotCutoff(float cutoffHz)
    {
        if (_distantBusIndex < 0) return;
        float cutoff = Mathf.Round(cutoffHz / DistantCutoffQuantizationHz)
            * DistantCutoffQuantizationHz;
        if (cutoff == _appliedDistantCutoffHz) return;
        _appliedDistantCutoffHz = cutoff;
        if (_distantFilter is not null) _distantFilter.CutoffHz = cutoff;
    }

    /// <summary>
    /// The mask volume is fueledGain and the dry bus volume is dryGain / fueledGain, so sound on
    /// the dry bus passes both and ends at dryGain. For example, fueled 0.8 and dry 0.4 give a
    /// residual of 0.5, and 0.5 × 0.8 = 0.4.
    /// </summary>
    public static void SetDistantExplosionGain(double fueledGain, double dryGain)
    {
        if (_distantExplosionMaskIndex < 0 || _distantDryBusIndex < 0
            || !double.IsFinite(fueledGain) || !double.IsFinite(dryGain)) return;
        fueledGain = Math.Clamp(fueledGain, 0.5, 1d);
        // fueledGain is at least 0.5, so the range [0.2, fueledGain] is never inverted. It also
        // keeps the residual between 0.2 and 1.
        dryGain = Math.Clamp(dryGain, 0.2, fueledGain);
        double residualGain = dryGain / fueledGain;
        if (fueledGain != _appliedDistantExplosionGain)
        {
            _appliedDistantExplosionGain = fueledGain;
            AudioServer.SetBusVolumeDb(_distantExplosionMaskIndex, AudioGain.ToDb(fueledGain));
        }
        if (residualGain != _appliedDistantDryGain)
        {
            _appliedDistantDryGain = residualGain;
            AudioServer.SetBusVolumeDb(_distantDryBusIndex, AudioGain.ToDb(residualGain));
        }
    }

    public static void SetDistantOneShotReverb(float wet)
    {
        if (_distantBusIndex < 0) return;
        float step = DistantReverbWetQuantization;
        // Wet is rounded to 0.01 steps, so 0.237 becomes 0.24.
        float quantized = Mathf.Round(wet / step) * step;
        if (quantized == _appliedDistantReverbWet) return;
        _appliedDistantReverbWet = quantized;
        if (_distantReverb is not null) _distantReverb.Wet = quantized;
    }
}
