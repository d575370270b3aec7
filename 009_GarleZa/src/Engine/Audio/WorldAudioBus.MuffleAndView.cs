/*
 * These are the runtime controls for the World bus tree: the muffle toggle, the two pause mutes,
 * the engine vacuum muffle ramp, the wheel high-cut and the zoom attenuation. Each setter keeps
 * its input in statics and returns early when nothing changed. The Apply helpers then rebuild a
 * bus volume from the combined state through WorldAudioMix, so any setter can re-set a volume
 * without knowing the other inputs. The public setters do nothing while their bus index is still
 * -1 from before Initialize. ResetView returns everything to defaults through the same setters, so
 * the buses are updated as well.
 */
using System;

using Godot;

namespace GarleZa.Engine.Audio;

public static partial class WorldAudioBus
{
    public const string EngineName = "WorldEngine";
    public const string VacuumName = "WorldVacuum";
    public const string MetalName = "WorldMetal";
    public const string MetalVacuumName = "WorldMetalVacuum";
    public const string RadioName = "WorldRadio";
    public const string FootstepName = "WorldFootstep";
    public const string FootstepVacuumName = "WorldFootstepVacuum";
    public const string ReentryName = "WorldReentry";
    public const string WheelName = "WorldWheel";
    public const string WheelVacuumName = "WorldWheelVacuum";
    public const string ExplosionName = "WorldExplosion";
    public const string ExplosionVacuumName = "WorldExplosionVacuum";
    public const string DistantName = "WorldDistant";
    public const string DistantDryName = "WorldDistantDry";
    /// <summary>
    /// VacuumMuffleCutoffHz is the low-pass cutoff of the Vacuum bus and of the vacuum variants
    /// that Initialize creates.
    /// </summary>
    private const float VacuumMuffleCutoffHz = 4200f;
    private const float EngineVacuumCutoffHz = 1900f;
    private const float EngineOpenCutoffHz = 20500f;
    /// <summary>
    /// These are the times for a full 0-to-1 ramp into vacuum and for a full ramp back out.
    /// </summary>
    private const double EngineVacuumMuffleEnterSeconds = 0.45d;
    private const double EngineVacuumMuffleExitSeconds = 0.30d;
    private const float EngineCutoffQuantizationHz = 100f;
    private const float DistantCutoffQuantizationHz = 100f;
    private const float MetalMuffleCutoffHz = 6500f;
    private const float RadioHighPassCutoffHz = 450f;
    private const float RadioLowPassCutoffHz = 3600f;
    private const float ReentryLowPassCutoffHz = 4800f;
    private const float WheelCutoffQuantizationHz = 50f;
    private const int ReentryEq125HzBand = 2;
    private const int ReentryEq250HzBand = 3;
    private const int ReentryEq500HzBand = 4;
    private const float ReentryEq125HzGainDb = 0.5f;
    private const float ReentryEq250HzGainDb = 0.75f;
    private const float ReentryEq500HzGainDb = 0.5f;
    private const float ExplosionLimiterCeilingDb = -0.5f;
    private const float ExplosionReverbRoomSize = 0.5f;
    private const float ExplosionReverbDamping = 0.55f;
    private const float ExplosionReverbWet = 0.18f;
    /// <summary>
    /// Bus indexes stay -1 until Initialize looks up or creates the named bus.
    /// </summary>
    private static int _engineBusIndex = -1;
    private static int _vacuumBusIndex = -1;
    private static int _metalBusIndex = -1;
    private static int _metalVacuumBusIndex = -1;
    private static int _radioBusIndex = -1;
    private static int _footstepBusIndex = -1;
    private static int _footstepVacuumBusIndex = -1;
    private static int _reentryBusIndex = -1;
    private static int _wheelBusIndex = -1;
    private static int _wheelVacuumBusIndex = -1;
    private static int _explosionBusIndex = -1;
    private static int _explosionVacuumBusIndex = -1;
    private static AudioEffectLowPassFilter _wheelFilter;
    private static AudioEffectLowPassFilter _wheelVacuumFilter;
    private static AudioEffectLowPassFilter _engineFilter;
    /// <summary>
    /// _engineVacuumBlend runs from 0 (open air) to 1 (full vacuum) and sets where the engine
    /// cutoff sits between 20.5 kHz and 1.9 kHz.
    /// </summary>
    private static double _engineVacuumBlend;
    private static bool _engineMuffleEnabled;
    /// <summary>
    /// NaN in the cache means nothing has been applied yet, so the next apply always writes the
    /// filter.
    /// </summary>
    private static float _appliedEngineCutoffHz = float.NaN;
    private static bool _muffled;
    private static bool _simulationPaused;
    private static bool _menuPaused;
    private static float _zoomAttenuationDb;
    private static float _engineZoomAttenuationDb;
    private static float _dingZoomAttenuationDb;
    /// <summary>
    /// The wheel defaults here match those in ResetWheelHighCut and Initialize: a 6500 Hz cut and
    /// -6 dB of coast attenuation.
    /// </summary>
    private static float _wheelHighCutHz = MetalMuffleCutoffHz;
    private static float _wheelCoastAttenuationDb = -6f;
    private static float _appliedWheelHighCutHz = float.NaN;
    private static float _footstepZoomAttenuationDb;
    private static float _wheelZoomAttenuationDb;
    /// <summary>
    /// NaN never equals a zoom value, so the first SetZoom after a reset always runs.
    /// </summary>
    private static double _lastZoom = double.NaN;

    public static void SetMuffled(bool muffled)
    {
        // Effect 0 on the World bus is the 1200 Hz low-pass added in Initialize. Muffling also
        // mutes the footstep bus. The volume re-applies skip the footstep bus because its volume
        // does not depend on the muffle.
        if (_busIndex < 0 || muffled == _muffled) return;
        _muffled = muffled;
        AudioServer.SetBusEffectEnabled(_busIndex, 0, muffled);
        AudioServer.SetBusMute(_footstepBusIndex, muffled);
        ApplyWorldBusVolume();
        ApplyEngineBusVolume();
        ApplyDingBusVolume();
        ApplyWheelBusVolume();
    }

    public static void SetSimulationPaused(bool paused)
    {
        // The two pause flags are ORed in ApplyPauseMute, so clearing one keeps the World bus
        // muted while the other is still set.
        if (_busIndex < 0 || paused == _simulationPaused) return;
        _simulationPaused = paused;
        ApplyPauseMute();
    }

    public static void SetMenuPaused(bool paused)
    {
        if (_busIndex < 0 || paused == _menuPaused) return;
        _menuPaused = paused;
        ApplyPauseMute();
    }

    public static void AdvanceEngineVacuumMuffle(bool inVacuum, double realDeltaSeconds)
    {
        if (_engineBusIndex < 0) return;
        // A non-finite delta counts as zero, and a long frame counts as at most 0.25 s, so one
        // hitch cannot jump the ramp.
        double elapsed = double.IsFinite(realDeltaSeconds)
            ? Math.Clamp(realDeltaSeconds, 0d, 0.25d)
            : 0d;
        double target = inVacuum ? 1d : 0d;
        double seconds = inVacuum ? EngineVacuumMuffleEnterSeconds : EngineVacuumMuffleExitSeconds;
        // The blend moves at most elapsed / seconds per call, and clamping toward the target stops
        // it from overshooting. Entering vacuum with a 0.1 s frame gives 0.1 / 0.45 ≈ 0.222, so
        // the blend reaches 1 after 0.45 s; leaving takes 0.30 s.
        double stepMax = seconds <= 0d ? 1d : elapsed / seconds;
        double blend = _engineVacuumBlend + Math.Clamp(target - _engineVacuumBlend, -stepMax, stepMax);
        if (blend == _engineVacuumBlend) return;
        _engineVacuumBlend = blend;
        ApplyEngineVacuumMuffle();
    }

    public static void ResetEngineVacuumMuffle()
    {
        // This drops straight to open air without ramping.
        if (_engineBusIndex < 0 || _engineVacuumBlend == 0d) return;
        _engineVacuumBlend = 0d;
        ApplyEngineVacuumMuffle();
    }

    private static void ApplyEngineVacuumMuffle()
    {
        // The filter is only enabled while the blend is above 0, so at 0 the engine bus runs
        // unfiltered and the cutoff is left as is.
        bool enabled = _engineVacuumBlend > 0d;
        if (enabled != _engineMuffleEnabled)
        {
            _engineMuffleEnabled = enabled;
            AudioServer.SetBusEffectEnabled(_engineBusIndex, 0, enabled);
        }
        if (!enabled) return;

        // Geometric descent from 20.5 kHz to 1.9 kHz across the blend, quantized to
        // 100 Hz filter steps.
        float target = (float)(EngineOpenCutoffHz * Math.Pow(
            (double)EngineVacuumCutoffHz / EngineOpenCutoffHz,
            _engineVacuumBlend));
        // At a blend of 0.5 the target is √(20500 × 1900) ≈ 6241 Hz, which rounds to 6200 Hz.
        float cutoff = Mathf.Round(target / EngineCutoffQuantizationHz) * EngineCutoffQuantizationHz;
        if (cutoff == _appliedEngineCutoffHz) return;
        _appliedEngineCutoffHz = cutoff;
        if (_engineFilter is not null) _engineFilter.CutoffHz = cutoff;
    }

    public static void AdvanceWheelHighCut(bool enabled, double realDeltaSeconds)
    {
        if (_wheelBusIndex < 0) return;
        // The coast attenuation is derived from the new cutoff, so the filter and the wheel volume
        // change together.
        float cutoff = WheelAudioMix.AdvanceHighCut(_wheelHighCutHz, enabled, realDeltaSeconds);
        if (cutoff == _wheelHighCutHz) return;
        _wheelHighCutHz = cutoff;
        _wheelCoastAttenuationDb = WheelAudioMix.CoastVolumeAttenuationDb(cutoff);
        ApplyWheelHighCut();
        ApplyWheelBusVolume();
    }

    public static void ResetWheelHighCut()
    {
        if (_wheelBusIndex < 0) return;
        _wheelHighCutHz = MetalMuffleCutoffHz;
        _wheelCoastAttenuationDb = -6f;
        ApplyWheelHighCut();
        ApplyWheelBusVolume();
    }

    public static void SetZoom(double pxPerMetre)
    {
        // Each of the five attenuations below is compared separately, so only the buses whose
        // value changed are re-set.
        if (_busIndex < 0 || pxPerMetre == _lastZoom) return;
        _lastZoom = pxPerMetre;
        float attenuation = WorldAudioMix.WorldZoomAttenuationDb(pxPerMetre);
        if (attenuation != _zoomAttenuationDb)
        {
            _zoomAttenuationDb = attenuation;
            ApplyWorldBusVolume();
        }
        float engineAttenuation = WorldAudioMix.EngineZoomAttenuationDb(pxPerMetre);
        if (engineAttenuation != _engineZoomAttenuationDb)
        {
            _engineZoomAttenuationDb = engineAttenuation;
            ApplyEngineBusVolume();
        }
        float dingAttenuation = WorldAudioMix.DingZoomAttenuationDb(pxPerMetre);
        if (dingAttenuation != _dingZoomAttenuationDb)
        {
            _dingZoomAttenuationDb = dingAttenuation;
            ApplyDingBusVolume();
        }
        float footstepAttenuation = WorldAudioMix.FootstepZoomAttenuationDb(pxPerMetre);
        if (footstepAttenuation != _footstepZoomAttenuationDb)
        {
            _footstepZoomAttenuationDb = footstepAttenuation;
            ApplyFootstepBusVolume();
        }
        float wheelAttenuation = WorldAudioMix.WheelZoomAttenuationDb(pxPerMetre);
        if (wheelAttenuation != _wheelZoomAttenuationDb)
        {
            _wheelZoomAttenuationDb = wheelAttenuation;
            ApplyWheelBusVolume();
        }
    }

    public static void ResetView()
    {
        if (_busIndex < 0) return;
        SetMuffled(false);
        SetSimulationPaused(false);
        SetMenuPaused(false);
        ResetWheelHighCut();
        ResetEngineVacuumMuffle();
        // Clearing the cached zoom makes the next SetZoom recompute even if the zoom value is the
        // same as before.
        _lastZoom = double.NaN;
        if (_zoomAttenuationDb != 0f)
        {
            _zoomAttenuationDb = 0f;
            ApplyWorldBusVolume();
        }
        if (_engineZoomAttenuationDb != 0f)
        {
            _engineZoomAttenuationDb = 0f;
            ApplyEngineBusVolume();
        }
        if (_dingZoomAttenuationDb != 0f)
        {
            _dingZoomAttenuationDb = 0f;
            ApplyDingBusVolume();
        }
        if (_footstepZoomAttenuationDb != 0f)
        {
            _footstepZoomAttenuationDb = 0f;
            ApplyFootstepBusVolume();
        }
        if (_wheelZoomAttenuationDb != 0f)
        {
            _wheelZoomAttenuationDb = 0f;
            ApplyWheelBusVolume();
        }
    }

    private static void ApplyWorldBusVolume() =>
        AudioServer.SetBusVolumeDb(_busIndex, WorldAudioMix.BusVolumeDb(_muffled, _zoomAttenuationDb));

    private static void ApplyEngineBusVolume() =>
        AudioServer.SetBusVolumeDb(_engineBusIndex, WorldAudioMix.ChildBusVolumeDb(_muffled, _engineZoomAttenuationDb));

    private static void ApplyDingBusVolume() =>
        AudioServer.SetBusVolumeDb(_metalBusIndex, WorldAudioMix.ChildBusVolumeDb(_muffled, _dingZoomAttenuationDb));

    /// <summary>
    /// The footstep volume uses zoom attenuation alone, because muffling silences this bus through
    /// mute instead.
    /// </summary>
    private static void ApplyFootstepBusVolume() =>
        AudioServer.SetBusVolumeDb(_footstepBusIndex, _footstepZoomAttenuationDb);

    /// <summary>
    /// The wheel bus and the wheel vacuum bus get the same volume, which is the muffle/zoom child
    /// volume plus the coast attenuation in dB.
    /// </summary>
    private static void ApplyWheelBusVolume()
    {
        float volume = WorldAudioMix.ChildBusVolumeDb(_muffled, _wheelZoomAttenuationDb)
            + _wheelCoastAttenuationDb;
        AudioServer.SetBusVolumeDb(_wheelBusIndex, volume);
        AudioServer.SetBusVolumeDb(_wheelVacuumBusIndex, volume);
    }

    private static void ApplyWheelHighCut()
    {
        // Rounding to 50 Hz steps turns 6523 Hz into 130.46, then 130, then 6500 Hz, so small
        // changes do not rewrite both filters.
        float cutoff = Mathf.Round(_wheelHighCutHz / WheelCutoffQuantizationHz)
            * WheelCutoffQuantizationHz;
        if (cutoff == _appliedWheelHighCutHz) return;
        _appliedWheelHighCutHz = cutoff;
        if (_wheelFilter is not null) _wheelFilter.CutoffHz = cutoff;
        if (_wheelVacuumFilter is not null) _wheelVacuumFilter.CutoffHz = cutoff;
    }

    /// <summary>
    /// The World bus stays muted while either pause flag is set.
    /// </summary>
    private static void ApplyPauseMute() =>
        AudioServer.SetBusMute(_busIndex, _simulationPaused || _menuPaused);
}
