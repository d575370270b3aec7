/*
 * Initialize builds the World bus tree under Master, or reuses buses that already exist, then
 * resets every cached value held by the partial class. Each bus is looked up by name and only
 * created, with its effects, when absent. Its send, effect enables and mute are set again on every
 * call, so calling Initialize more than once reuses the same buses. World sends to Master. Most
 * child buses send to World, while the vacuum variants send to Vacuum, Metal or Footstep, and
 * DistantDry sends into Distant, then into the explosion mask. The other setters check these
 * indexes, so they stay inert until this has run.
 */
using Godot;

namespace GarleZa.Engine.Audio;

public static partial class WorldAudioBus
{
    public const string Name = "World";

    // Low-pass cutoff of the World bus's muffle filter.
    private const float MuffleCutoffHz = 1200f;

    // Ceiling of the hard limiter added once to the Master bus.
    private const float MasterLimiterCeilingDb = -0.3f;

    /// <summary>
    /// This flag is the only guard on the Master limiter, so the limiter is added at most once
    /// while these statics live.
    /// </summary>
    private static bool _masterLimiterInstalled;
    /// <summary>
    /// _busIndex is the World bus index that the muffle, pause and zoom setters check before doing
    /// anything.
    /// </summary>
    private static int _busIndex = -1;

    /// <summary>
    /// Reused buses keep whatever effects they already have. The `as` casts below give null when
    /// effect 0 or 1 is not the expected type, and the setters check those references for null.
    /// </summary>
    public static void Initialize()
    {
        if (!_masterLimiterInstalled)
        {
            _masterLimiterInstalled = true;
            AudioServer.AddBusEffect(AudioServer.GetBusIndex("Master"),
                new AudioEffectHardLimiter { CeilingDb = MasterLimiterCeilingDb });
        }

        _busIndex = AudioServer.GetBusIndex(Name);
        if (_busIndex < 0)
        {
            // A new bus is appended at the current bus count, which becomes its index.
            _busIndex = AudioServer.BusCount;
            AudioServer.AddBus(_busIndex);
            AudioServer.SetBusName(_busIndex, Name);
            AudioServer.SetBusSend(_busIndex, "Master");
            AudioServer.AddBusEffect(_busIndex, new AudioEffectLowPassFilter { CutoffHz = MuffleCutoffHz });
        }
        // The World bus's muffle filter starts off; SetMuffled turns effect 0 on and off.
        AudioServer.SetBusEffectEnabled(_busIndex, 0, false);
        AudioServer.SetBusMute(_busIndex, false);

        _engineBusIndex = AudioServer.GetBusIndex(EngineName);
        if (_engineBusIndex < 0)
        {
            _engineBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_engineBusIndex);
            AudioServer.SetBusName(_engineBusIndex, EngineName);
            AudioServer.AddBusEffect(_engineBusIndex, new AudioEffectLowPassFilter { CutoffHz = EngineOpenCutoffHz });
        }
        // The engine filter reference lets the vacuum ramp move the cutoff without looking the
        // effect up again.
        _engineFilter = AudioServer.GetBusEffect(_engineBusIndex, 0) as AudioEffectLowPassFilter;
        AudioServer.SetBusSend(_engineBusIndex, Name);
        // The engine filter stays off until the vacuum blend rises above 0.
        AudioServer.SetBusEffectEnabled(_engineBusIndex, 0, false);
        AudioServer.SetBusMute(_engineBusIndex, false);

        // The mask bus has no effects; its volume alone scales everything routed through Distant.
        _distantExplosionMaskIndex = AudioServer.GetBusIndex(DistantExplosionMaskName);
        if (_distantExplosionMaskIndex < 0)
        {
            _distantExplosionMaskIndex = AudioServer.BusCount;
            AudioServer.AddBus(_distantExplosionMaskIndex);
            AudioServer.SetBusName(_distantExplosionMaskIndex, DistantExplosionMaskName);
        }
        AudioServer.SetBusSend(_distantExplosionMaskIndex, Name);
        AudioServer.SetBusMute(_distantExplosionMaskIndex, false);

        _distantBusIndex = AudioServer.GetBusIndex(DistantName);
        if (_distantBusIndex < 0)
        {
            _distantBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_distantBusIndex);
            AudioServer.SetBusName(_distantBusIndex, DistantName);
            // The distant one-shot chain is a low-pass, then a reverb, then a limiter, and the
            // slot indexes used below depend on this order.
            AudioServer.AddBusEffect(_distantBusIndex, new AudioEffectLowPassFilter { CutoffHz = 800f });
            // Wet starts at 0, so distant sounds are dry until SetDistantOneShotReverb raises it.
            AudioServer.AddBusEffect(_distantBusIndex, new AudioEffectReverb
            {
                RoomSize = DistantReverbRoomSize,
                Damping = DistantReverbDamping,
                Wet = 0f,
                Dry = 1f,
            });
            AudioServer.AddBusEffect(_distantBusIndex, new AudioEffectHardLimiter { CeilingDb = ExplosionLimiterCeilingDb });
        }
        _distantFilter = AudioServer.GetBusEffect(_distantBusIndex, 0) as AudioEffectLowPassFilter;
        _distantReverb = AudioServer.GetBusEffect(_distantBusIndex, 1) as AudioEffectReverb;
        // Sending into the mask makes the fueled gain apply to both direct Distant sound and sound
        // arriving from DistantDry.
        AudioServer.SetBusSend(_distantBusIndex, DistantExplosionMaskName);
        AudioServer.SetBusEffectEnabled(_distantBusIndex, 0, true);
        AudioServer.SetBusEffectEnabled(_distantBusIndex, 1, true);
        AudioServer.SetBusEffectEnabled(_distantBusIndex, 2, true);
        AudioServer.SetBusMute(_distantBusIndex, false);

        _distantDryBusIndex = AudioServer.GetBusIndex(DistantDryName);
        if (_distantDryBusIndex < 0)
        {
            _distantDryBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_distantDryBusIndex);
            AudioServer.SetBusName(_distantDryBusIndex, DistantDryName);
        }
        AudioServer.SetBusSend(_distantDryBusIndex, DistantName);
        AudioServer.SetBusMute(_distantDryBusIndex, false);
        // Setting both caches to -1 makes the next call write both volumes. Gains of 1 and 1 give
        // a residual of 1, so both buses start at the level AudioGain.ToDb gives for 1.
        _appliedDistantExplosionGain = _appliedDistantDryGain = -1d;
        SetDistantExplosionGain(1d, 1d);

        // Each loop voice gets its own 800 Hz low-pass bus. Loops send straight to World and do
        // not pass the explosion mask.
        for (int voice = 0; voice < DistantLoopVoices; voice++)
        {
            string busName = DistantLoopBusNames[voice];
            int loopIndex = AudioServer.GetBusIndex(busName);
            if (loopIndex < 0)
            {
                loopIndex = AudioServer.BusCount;
                AudioServer.AddBus(loopIndex);
                AudioServer.SetBusName(loopIndex, busName);
                AudioServer.AddBusEffect(loopIndex, new AudioEffectLowPassFilter { CutoffHz = 800f });
            }
            _distantLoopBusIndex[voice] = loopIndex;
            _distantLoopFilter[voice] = AudioServer.GetBusEffect(loopIndex, 0) as AudioEffectLowPassFilter;
            AudioServer.SetBusSend(loopIndex, Name);
            AudioServer.SetBusEffectEnabled(loopIndex, 0, true);
            AudioServer.SetBusMute(loopIndex, false);
        }

        // The Vacuum bus applies a fixed 4200 Hz low-pass to everything routed into it.
        _vacuumBusIndex = AudioServer.GetBusIndex(VacuumName);
        if (_vacuumBusIndex < 0)
        {
            _vacuumBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_vacuumBusIndex);
            AudioServer.SetBusName(_vacuumBusIndex, VacuumName);
            AudioServer.AddBusEffect(_vacuumBusIndex, new AudioEffectLowPassFilter { CutoffHz = VacuumMuffleCutoffHz });
        }
        AudioServer.SetBusSend(_vacuumBusIndex, Name);
        AudioServer.SetBusEffectEnabled(_vacuumBusIndex, 0, true);
        AudioServer.SetBusMute(_vacuumBusIndex, false);

        _wheelBusIndex = AudioServer.GetBusIndex(WheelName);
        if (_wheelBusIndex < 0)
        {
            _wheelBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_wheelBusIndex);
            AudioServer.SetBusName(_wheelBusIndex, WheelName);
            // The 6500 Hz starting cutoff is the same default that ApplyWheelHighCut later writes.
            AudioServer.AddBusEffect(_wheelBusIndex, new AudioEffectLowPassFilter { CutoffHz = MetalMuffleCutoffHz });
        }
        _wheelFilter = AudioServer.GetBusEffect(_wheelBusIndex, 0) as AudioEffectLowPassFilter;
        AudioServer.SetBusSend(_wheelBusIndex, Name);
        AudioServer.SetBusEffectEnabled(_wheelBusIndex, 0, true);
        AudioServer.SetBusMute(_wheelBusIndex, false);

        _wheelVacuumBusIndex = AudioServer.GetBusIndex(WheelVacuumName);
        if (_wheelVacuumBusIndex < 0)
        {
            _wheelVacuumBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_wheelVacuumBusIndex);
            AudioServer.SetBusName(_wheelVacuumBusIndex, WheelVacuumName);
            AudioServer.AddBusEffect(_wheelVacuumBusIndex, new AudioEffectLowPassFilter { CutoffHz = MetalMuffleCutoffHz });
        }
        _wheelVacuumFilter = AudioServer.GetBusEffect(_wheelVacuumBusIndex, 0) as AudioEffectLowPassFilter;
        // Wheel vacuum sound passes its own 6500 Hz-start cut and then the Vacuum bus's 4200 Hz
        // low-pass.
        AudioServer.SetBusSend(_wheelVacuumBusIndex, VacuumName);
        AudioServer.SetBusEffectEnabled(_wheelVacuumBusIndex, 0, true);
        AudioServer.SetBusMute(_wheelVacuumBusIndex, false);

        _metalBusIndex = AudioServer.GetBusIndex(MetalName);
        if (_metalBusIndex < 0)
        {
            _metalBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_metalBusIndex);
            AudioServer.SetBusName(_metalBusIndex, MetalName);
            AudioServer.AddBusEffect(_metalBusIndex, new AudioEffectLowPassFilter { CutoffHz = MetalMuffleCutoffHz });
        }
        AudioServer.SetBusSend(_metalBusIndex, Name);
        AudioServer.SetBusEffectEnabled(_metalBusIndex, 0, true);
        AudioServer.SetBusMute(_metalBusIndex, false);

        _metalVacuumBusIndex = AudioServer.GetBusIndex(MetalVacuumName);
        if (_metalVacuumBusIndex < 0)
        {
            _metalVacuumBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_metalVacuumBusIndex);
            AudioServer.SetBusName(_metalVacuumBusIndex, MetalVacuumName);
            AudioServer.AddBusEffect(_metalVacuumBusIndex, new AudioEffectLowPassFilter { CutoffHz = VacuumMuffleCutoffHz });
        }
        // Metal vacuum sound is cut at 4200 Hz and then passes the Metal bus's 6500 Hz low-pass.
        AudioServer.SetBusSend(_metalVacuumBusIndex, MetalName);
        AudioServer.SetBusEffectEnabled(_metalVacuumBusIndex, 0, true);
        AudioServer.SetBusMute(_metalVacuumBusIndex, false);

        _radioBusIndex = AudioServer.GetBusIndex(RadioName);
        if (_radioBusIndex < 0)
        {
            _radioBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_radioBusIndex);
            AudioServer.SetBusName(_radioBusIndex, RadioName);
            // A 450 Hz high-pass followed by a 3600 Hz low-pass makes a band-pass, so effects 0
            // and 1 are both enabled below.
            AudioServer.AddBusEffect(_radioBusIndex, new AudioEffectHighPassFilter { CutoffHz = RadioHighPassCutoffHz });
            AudioServer.AddBusEffect(_radioBusIndex, new AudioEffectLowPassFilter { CutoffHz = RadioLowPassCutoffHz });
        }
        AudioServer.SetBusSend(_radioBusIndex, Name);
        AudioServer.SetBusEffectEnabled(_radioBusIndex, 0, true);
        AudioServer.SetBusEffectEnabled(_radioBusIndex, 1, true);
        AudioServer.SetBusMute(_radioBusIndex, false);

        _footstepBusIndex = AudioServer.GetBusIndex(FootstepName);
        if (_footstepBusIndex < 0)
        {
            _footstepBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_footstepBusIndex);
            // The footstep bus has no effects; only zoom attenuation and the muffle mute act on
            // it.
            AudioServer.SetBusName(_footstepBusIndex, FootstepName);
        }
        AudioServer.SetBusSend(_footstepBusIndex, Name);
        AudioServer.SetBusMute(_footstepBusIndex, false);

        _footstepVacuumBusIndex = AudioServer.GetBusIndex(FootstepVacuumName);
        if (_footstepVacuumBusIndex < 0)
        {
            _footstepVacuumBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_footstepVacuumBusIndex);
            AudioServer.SetBusName(_footstepVacuumBusIndex, FootstepVacuumName);
            AudioServer.AddBusEffect(_footstepVacuumBusIndex, new AudioEffectLowPassFilter { CutoffHz = VacuumMuffleCutoffHz });
        }
        // Footstep vacuum sound is cut at 4200 Hz and then goes through the footstep bus, so the
        // muffle mute silences it too.
        AudioServer.SetBusSend(_footstepVacuumBusIndex, FootstepName);
        AudioServer.SetBusEffectEnabled(_footstepVacuumBusIndex, 0, true);
        AudioServer.SetBusMute(_footstepVacuumBusIndex, false);

        _explosionBusIndex = AudioServer.GetBusIndex(ExplosionName);
        if (_explosionBusIndex < 0)
        {
            _explosionBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_explosionBusIndex);
            AudioServer.SetBusName(_explosionBusIndex, ExplosionName);
            // Explosions get a fixed short reverb followed by a -0.5 dB hard limiter.
            AudioServer.AddBusEffect(_explosionBusIndex, new AudioEffectReverb
            {
                RoomSize = ExplosionReverbRoomSize,
                Damping = ExplosionReverbDamping,
                Wet = ExplosionReverbWet,
                Dry = 1f,
            });
            AudioServer.AddBusEffect(_explosionBusIndex, new AudioEffectHardLimiter { CeilingDb = ExplosionLimiterCeilingDb });
        }
        AudioServer.SetBusSend(_explosionBusIndex, Name);
        AudioServer.SetBusEffectEnabled(_explosionBusIndex, 0, true);
        AudioServer.SetBusEffectEnabled(_explosionBusIndex, 1, true);
        AudioServer.SetBusMute(_explosionBusIndex, false);

        _explosionVacuumBusIndex = AudioServer.GetBusIndex(ExplosionVacuumName);
        if (_explosionVacuumBusIndex < 0)
        {
            _explosionVacuumBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_explosionVacuumBusIndex);
            AudioServer.SetBusName(_explosionVacuumBusIndex, ExplosionVacuumName);
            // The explosion vacuum bus limits the signal first and then hands it to the Vacuum
            // bus's low-pass.
            AudioServer.AddBusEffect(_explosionVacuumBusIndex, new AudioEffectHardLimiter { CeilingDb = ExplosionLimiterCeilingDb });
        }
        AudioServer.SetBusSend(_explosionVacuumBusIndex, VacuumName);
        AudioServer.SetBusEffectEnabled(_explosionVacuumBusIndex, 0, true);
        AudioServer.SetBusMute(_explosionVacuumBusIndex, false);

        _reentryBusIndex = AudioServer.GetBusIndex(ReentryName);
        if (_reentryBusIndex < 0)
        {
            _reentryBusIndex = AudioServer.BusCount;
            AudioServer.AddBus(_reentryBusIndex);
            AudioServer.SetBusName(_reentryBusIndex, ReentryName);
            // Only the three named EQ bands are raised, by 0.5, 0.75 and 0.5 dB; the other bands
            // are left as they are.
            var equalizer = new AudioEffectEQ10();
            equalizer.SetBandGainDb(ReentryEq125HzBand, ReentryEq125HzGainDb);
            equalizer.SetBandGainDb(ReentryEq250HzBand, ReentryEq250HzGainDb);
            equalizer.SetBandGainDb(ReentryEq500HzBand, ReentryEq500HzGainDb);
            AudioServer.AddBusEffect(_reentryBusIndex, equalizer);
            AudioServer.AddBusEffect(_reentryBusIndex, new AudioEffectLowPassFilter { CutoffHz = ReentryLowPassCutoffHz });
        }
        AudioServer.SetBusSend(_reentryBusIndex, Name);
        AudioServer.SetBusEffectEnabled(_reentryBusIndex, 0, true);
        AudioServer.SetBusEffectEnabled(_reentryBusIndex, 1, true);
        AudioServer.SetBusMute(_reentryBusIndex, false);

        // The state is reset to defaults. Setting the applied-cutoff and reverb caches to NaN
        // forces the next setter call to write the effect even if the value matches.
        _muffled = false;
        _simulationPaused = false;
        _menuPaused = false;
        _engineVacuumBlend = 0d;
        _engineMuffleEnabled = false;
        _appliedEngineCutoffHz = float.NaN;
        _appliedDistantCutoffHz = float.NaN;
        _appliedDistantReverbWet = float.NaN;
        for (int voice = 0; voice < DistantLoopVoices; voice++)
        {
            _appliedDistantLoopCutoffHz[voice] = float.NaN;
        }
        _wheelHighCutHz = MetalMuffleCutoffHz;
        _wheelCoastAttenuationDb = -6f;
        _appliedWheelHighCutHz = float.NaN;
        _zoomAttenuationDb = 0f;
        _engineZoomAttenuationDb = 0f;
        _dingZoomAttenuationDb = 0f;
        _footstepZoomAttenuationDb = 0f;
        _wheelZoomAttenuationDb = 0f;
        _lastZoom = double.NaN;
        // These calls push the reset state onto the buses. ApplyWheelHighCut writes 6500 Hz to
        // both wheel filters because its cache is NaN.
        ApplyWorldBusVolume();
        ApplyEngineBusVolume();
        ApplyDingBusVolume();
        ApplyFootstepBusVolume();
        ApplyWheelBusVolume();
        ApplyWheelHighCut();
    }
}
