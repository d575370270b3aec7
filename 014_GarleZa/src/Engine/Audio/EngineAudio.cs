/*
 * Drives two looping engine sounds, a conventional rocket voice and an ion voice, from per-frame
 * firing flags and a throttle value. Update bends the throttle into a gain, tracks when ion firing
 * starts, continues or stops to play the ion voice, adjust its dominance gain through
 * EngineAudioMix or begin a release, then hands each gain to UpdateVoice, which converts it to
 * decibels and starts or stops the player. The ion release fades gain and drops pitch over a fixed
 * real-time window, then stops and re-primes the player. _Ready must run first so the players
 * exist; Instance holds the last node to run _Ready.
 */
using Godot;
using GarleZa.Core.Audio;
using System;

namespace GarleZa.Engine.Audio;

public partial class EngineAudio : Node
{
    private const string RocketAsset = "res://audio/engine_loop.mp3";
    private const string IonAsset = "res://audio/ion_engine_loop.ogg";
    private AudioStreamPlayer? _rocketPlayer;
    private AudioStreamPlayer? _ionPlayer;
    private double _currentRocketVolume;
    private double _currentIonVolume;
    /// <summary>
    /// NaN means no silent period is being timed for that voice; UpdateVoice resets it to NaN
    /// whenever it starts playback.
    /// </summary>
    private double _rocketSilentSince = double.NaN;
    private double _ionSilentSince = double.NaN;
    private double _ionSustainGain;
    private double _ionReleaseStartGain;
    private double _ionReleaseElapsedSeconds;
    /// <summary>
    /// Multiplies the ion sustain gain; Silence and Shutdown put it back to 1.
    /// </summary>
    private double _ionDominanceGain = 1;
    private float _currentIonPitch = 1;
    private bool _ionReleaseActive;
    private bool _ionFiring;

    private const double MaxVolume = 0.7;
    private const float IonVolumeTrimDb = -6f;
    private const double IonLoopOffsetSeconds = 1.5;
    // Real-time shutdown envelope, kept independent of Godot's simulation time scale.
    private const double IonShutdownSeconds = 0.20;
    private const float IonShutdownPitchScale = 0.65f;
    private const double ThrottleCurvePower = 1.2;
    private const double MinFiringVolumeFraction = 0.1;
    private const double SilentThreshold = 0.01;

    public static EngineAudio? Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        _rocketPlayer = CreatePlayer("RocketEngine", "WorldEngine", RocketAsset);
        _ionPlayer = CreatePlayer("IonEngine", "WorldEngine", IonAsset);
        // Loop settings apply only when the loaded stream is Ogg Vorbis; each repeat restarts 1.5
        // s into the file.
        if (_ionPlayer.Stream is AudioStreamOggVorbis ionVoice)
        {
            ionVoice.Loop = true;
            ionVoice.LoopOffset = IonLoopOffsetSeconds;
        }
    }

    public override void _ExitTree()
    {
        Shutdown();
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }

    public void Update(
        bool conventionalFiring,
        bool ionFiring,
        double throttle,
        double realDeltaSeconds)
    {
        var clampedThrottle = Math.Clamp(throttle, 0, 1);
        // Throttle 0.5 gives 1 - 0.5^1.2 ≈ 0.565, so firingGain ≈ 0.1 + 0.9 × 0.565 ≈ 0.61;
        // throttle 0 still yields 0.1, so a firing engine is never fully silent.
        var perceptual = 1 - Math.Pow(1 - clampedThrottle, ThrottleCurvePower);
        var firingGain = MinFiringVolumeFraction + ((1 - MinFiringVolumeFraction) * perceptual);

        // The four branches cover ion just started, still firing, just stopped, and idle,
        // comparing against the previous frame's flag.
        var wasIonFiring = _ionFiring;
        if (ionFiring && !wasIonFiring)
        {
            _ionDominanceGain = EngineAudioMix.IonTargetGain(
                conventionalFiring);
            StartIonVoice();
        }
        else if (ionFiring)
        {
            _ionDominanceGain = EngineAudioMix.AdvanceIonDominanceGain(
                _ionDominanceGain,
                conventionalFiring,
                realDeltaSeconds);
        }
        else if (wasIonFiring)
        {
            // Snapping dominance here means BeginIonRelease captures the gain the ion voice would
            // have alongside a firing conventional engine.
            if (conventionalFiring)
            {
                _ionDominanceGain = EngineAudioMix.IonTargetGain(true);
            }

            BeginIonRelease();
        }
        else if (!_ionReleaseActive)
        {
            // While idle with no release running, dominance keeps drifting; during a release it is
            // left unchanged.
            _ionDominanceGain = EngineAudioMix.AdvanceIonDominanceGain(
                _ionDominanceGain,
                conventionalFiring,
                realDeltaSeconds);
        }
        // Stored only after the branches above, which rely on the previous frame's value.
        _ionFiring = ionFiring;

        UpdateVoice(
            _rocketPlayer,
            conventionalFiring ? firingGain : 0,
            0,
            ref _currentRocketVolume,
            ref _rocketSilentSince);

        var ionFinishedThisFrame = false;
        double ionGain;
        if (ionFiring)
        {
            // Remembered so BeginIonRelease can fade from the last firing level.
            _ionSustainGain = firingGain;
            ionGain = _ionSustainGain * _ionDominanceGain;
        }
        else if (_ionReleaseActive)
        {
            ionGain = AdvanceIonRelease(
                realDeltaSeconds,
                out ionFinishedThisFrame);
        }
        else
        {
            ionGain = 0;
        }

        UpdateVoice(
            _ionPlayer,
            ionGain,
            IonVolumeTrimDb,
            ref _currentIonVolume,
            ref _ionSilentSince);

        // Runs after UpdateVoice so the release's final zero gain is applied before the player is
        // stopped and reset.
        if (ionFinishedThisFrame)
        {
            ReprimeIonVoice();
        }
    }

    public void Silence()
    {
        _ionFiring = false;
        _ionReleaseActive = false;
        // Unlike Shutdown, the streams stay attached, so a later Update can start the voices
        // again.
        _ionSustainGain = _ionReleaseStartGain = _ionReleaseElapsedSeconds = 0;
        _ionDominanceGain = 1;
        SetIonPitch(1);
        SilenceVoice(_rocketPlayer, ref _currentRocketVolume);
        SilenceVoice(_ionPlayer, ref _currentIonVolume);
    }

    public void Pause()
    {
        if (_rocketPlayer is not null)
        {
            _rocketPlayer.StreamPaused = true;
        }
        if (_ionPlayer is not null)
        {
            _ionPlayer.StreamPaused = true;
        }
    }

    public void Resume()
    {
        if (_rocketPlayer is not null)
        {
            _rocketPlayer.StreamPaused = false;
        }
        if (_ionPlayer is not null)
        {
            _ionPlayer.StreamPaused = false;
        }
    }

    public void Shutdown()
    {
        // Detaching the streams means UpdateVoice will not start either player again, since it
        // requires a non-null stream.
        StopVoice(_rocketPlayer);
        StopVoice(_ionPlayer);
        _currentRocketVolume = 0;
        _currentIonVolume = 0;
        _ionSustainGain = _ionReleaseStartGain = _ionReleaseElapsedSeconds = 0;
        _ionDominanceGain = 1;
        _currentIonPitch = 1;
        _ionReleaseActive = false;
        _ionFiring = false;
    }

    private AudioStreamPlayer CreatePlayer(
        string name,
        string bus,
        string asset)
    {
        // Starts at -80 dB so the player is inaudible until UpdateVoice sets a real level.
        var player = new AudioStreamPlayer
        {
            Name = name,
            Bus = bus,
            Autoplay = false,
            VolumeDb = -80
        };
        player.Stream = AudioResourceLoader.Load(asset, true);
        AddChild(player);
        return player;
    }

    private void StartIonVoice()
    {
        _ionReleaseActive = false;
        _ionReleaseStartGain = _ionReleaseElapsedSeconds = 0;
        SetIonPitch(1);
        if (_ionPlayer?.Stream is not null)
        {
            _ionPlayer.Play();
        }
    }

    private void BeginIonRelease()
    {
        // A release runs only if the last sustain gain was positive; its starting gain includes
        // the dominance factor.
        _ionReleaseActive = _ionSustainGain > 0;
        _ionReleaseStartGain = _ionSustainGain * _ionDominanceGain;
        _ionReleaseElapsedSeconds = 0;
    }

    private double AdvanceIonRelease(double realDeltaSeconds, out bool finished)
    {
        // Non-finite deltas count as zero and large ones are capped at 0.25 s; elapsed time is
        // capped at 0.2 s.
        var delta = double.IsFinite(realDeltaSeconds)
            ? Math.Clamp(realDeltaSeconds, 0, 0.25)
            : 0;
        _ionReleaseElapsedSeconds = Math.Min(
            IonShutdownSeconds,
            _ionReleaseElapsedSeconds + delta);

        var progress = _ionReleaseElapsedSeconds / IonShutdownSeconds;
        // Smoothstep easing: at progress 0.5, eased = 0.5, pitch = 1 - 0.35 × 0.5 = 0.825 and gain
        // is half the start; at progress 1, pitch is 0.65 and gain is 0.
        var eased = progress * progress * (3 - (2 * progress));
        SetIonPitch((float)(1 + ((IonShutdownPitchScale - 1) * eased)));
        finished = progress >= 1;
        if (finished)
        {
            _ionReleaseActive = false;
        }

        return _ionReleaseStartGain * (1 - eased);
    }

    private void ReprimeIonVoice()
    {
        if (_ionPlayer is null)
        {
            return;
        }

        // OGG carries trailing codec-delay and block-padding samples. Restart
        // on a clean waveform instead of leaving that silence to mask or delay
        // the next activation.
        _ionPlayer.Stop();
        // Pitch and release state are reset after stopping, so the next StartIonVoice begins from
        // a neutral voice.
        SetIonPitch(1);
        _ionSustainGain = _ionReleaseStartGain = _ionReleaseElapsedSeconds = 0;
    }

    private void SetIonPitch(float pitch)
    {
        // Changes under 0.005 are skipped so PitchScale is not rewritten on every frame;
        // _currentIonPitch caches the last value written.
        if (_ionPlayer is null || Mathf.Abs(pitch - _currentIonPitch) < 0.005f)
        {
            return;
        }

        _currentIonPitch = pitch;
        _ionPlayer.PitchScale = pitch;
    }

    private static void UpdateVoice(
        AudioStreamPlayer? player,
        double gain,
        float volumeTrimDb,
        ref double currentVolume,
        ref double silentSince)
    {
        if (player is null)
        {
            return;
        }

        // Gain is scaled by MaxVolume 0.7 first, and a perceptual level under 0.007 is treated as
        // zero.
        var perceptual = AudioVolume.EffectsLevel(gain * MaxVolume);
        var target = perceptual < SilentThreshold * MaxVolume ? 0 : perceptual;
        if (target > 0 && !player.Playing && player.Stream is not null)
        {
            // Become audible before calling play. This avoids a full-volume
            // first loop from Godot's volume_db initialization state.
            silentSince = double.NaN;
            player.VolumeDb = AudioGain.ToDb(target) + volumeTrimDb;
            currentVolume = target;
            player.Play();
        }
        else if (player.Playing
            && SilenceGrace.HasLasted(
                ref silentSince,
                target <= 0,
                Time.GetTicksMsec() / 1000.0,
                2))
        {
            // Stops only once SilenceGrace reports that a zero target has persisted, given the
            // current time in seconds and a limit of 2.
            player.Stop();
        }

        // Skips the volume write when AudioGain reports no meaningful change from the cached
        // level.
        if (!AudioGain.HasChanged(currentVolume, target))
        {
            return;
        }

        currentVolume = target;
        // A zero target is written as -80 dB rather than converted.
        player.VolumeDb = target > 0
            ? AudioGain.ToDb(target) + volumeTrimDb
            : -80;
    }

    private static void SilenceVoice(
        AudioStreamPlayer? player,
        ref double currentVolume)
    {
        if (player is null)
        {
            return;
        }
        // Stops right away, without the grace period UpdateVoice uses.
        player.Stop();
        if (currentVolume == 0)
        {
            return;
        }
        currentVolume = 0;
        player.VolumeDb = -80;
    }

    private static void StopVoice(AudioStreamPlayer? player)
    {
        if (player is null)
        {
            return;
        }
        player.Stop();
        player.StreamPaused = false;
        // Unpauses and detaches the stream, leaving the player unable to play until a stream is
        // assigned again.
        player.Stream = null;
    }
}
