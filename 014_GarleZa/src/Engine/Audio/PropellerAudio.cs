/*
 * Drives two looping players, blade pressure and air wash, whose pitch and volume follow a
 * smoothed propeller load. Each Update call clamps its inputs and eases the pitch and both gains
 * toward targets computed from the throttle. It then starts or stops playback through SyncPlayback
 * and writes the new volumes. Silence, Pause, Resume and Shutdown act on the same players and
 * smoothed state. The players exist only after _Ready, and _ExitTree runs Shutdown.
 */
using Godot;

namespace GarleZa.Engine.Audio;

/// <summary>Looping propeller air-pressure and jet-wash voices.</summary>
public partial class PropellerAudio : Node
{
    private const double BladeVolume = 0.42;
    private const double WashVolume = 0.26;
    private const double RestPitch = 0.42;
    private const double IdlePitch = 0.55;
    private const double SpinUpSeconds = 0.55;
    private const double SpinDownSeconds = 0.85;
    private const double AttackSeconds = 0.12;
    private const double ReleaseSeconds = 0.16;
    private const double MinBladeGain = 0.25;
    private const double WashLoadExponent = 1.4;
    private const double MaxUpdateSeconds = 0.25;
    private const double SilentThreshold = 0.001;
    private const float PitchChangeThreshold = 0.001f;

    private AudioStreamPlayer? _bladePlayer;
    private AudioStreamPlayer? _washPlayer;
    private double _bladeGain;
    private double _washGain;
    private double _currentBladeVolume;
    private double _currentWashVolume;
    private double _pitch = RestPitch;
    /// <summary>
    /// Holds the pitch last written to the players, so SetPitch can skip changes smaller than
    /// PitchChangeThreshold.
    /// </summary>
    private float _appliedPitch = (float)RestPitch;
    private bool _paused;
    /// <summary>
    /// NaN means no silent stretch is being timed; it is passed by reference to
    /// SilenceGrace.HasLasted and reset when playback restarts.
    /// </summary>
    private double _silentSince = double.NaN;

    public static PropellerAudio? Instance { get; private set; }

    public override void _Ready()
    {
        // _ExitTree clears Instance only while it still points at this node, so a replacement node
        // keeps its registration.
        Instance = this;
        _bladePlayer = CreatePlayer("BladePressure", "res://audio/propeller_loop.wav");
        _washPlayer = CreatePlayer("AirWash", "res://audio/propeller_wash_loop.wav");
    }

    public override void _ExitTree()
    {
        Shutdown();
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }

    public void Update(bool propellerFiring, double throttle, double realDeltaSeconds)
    {
        // While paused, every smoothed value stays frozen, because the method returns before any
        // of them change.
        if (_paused) return;
        // A non-finite delta becomes 0, which leaves every Approach result at its current value,
        // and a long frame is capped at 0.25 s.
        var delta = double.IsFinite(realDeltaSeconds) ? Math.Clamp(realDeltaSeconds, 0, MaxUpdateSeconds) : 0;
        var load = propellerFiring && double.IsFinite(throttle) ? Math.Clamp(throttle, 0, 1) : 0;
        var active = load > 0;
        // The square root lifts low throttle; for example, load 0.25 gives 0.55 + 0.45 × 0.5 =
        // 0.775.
        var desiredPitch = load > 0 ? IdlePitch + ((1 - IdlePitch) * Math.Sqrt(load)) : RestPitch;
        // Spin-down uses a longer time constant than spin-up, so the pitch falls more slowly than
        // it rises.
        _pitch = Approach(_pitch, desiredPitch, delta, desiredPitch > _pitch ? SpinUpSeconds : SpinDownSeconds);
        SetPitch((float)_pitch);
        // For load 0.25 the blade target is 0.25 + 0.75 × 0.5 = 0.625, while the wash target is
        // 0.25^1.4 ≈ 0.144, keeping the wash quiet at low throttle.
        var targetBlade = active ? MinBladeGain + ((1 - MinBladeGain) * Math.Sqrt(load)) : 0;
        var targetWash = Math.Pow(load, WashLoadExponent);
        _bladeGain = Approach(_bladeGain, targetBlade, delta, targetBlade > _bladeGain ? AttackSeconds : ReleaseSeconds);
        _washGain = Approach(_washGain, targetWash, delta, targetWash > _washGain ? AttackSeconds : ReleaseSeconds);
        // Playback is synced before the volumes are written, using the same levels.
        SyncPlayback(_bladeGain * BladeVolume, _washGain * WashVolume);
        UpdateVolume(_bladePlayer, _bladeGain * BladeVolume, ref _currentBladeVolume);
        UpdateVolume(_washPlayer, _washGain * WashVolume, ref _currentWashVolume);
    }

    private void SyncPlayback(double bladeLevel, double washLevel)
    {
        if (_bladePlayer is null || _washPlayer is null) return;
        var heard = AudioVolume.EffectsLevel(bladeLevel) >= SilentThreshold || AudioVolume.EffectsLevel(washLevel) >= SilentThreshold;
        var playing = _bladePlayer.Playing || _washPlayer.Playing;
        if (heard && !playing)
        {
            _silentSince = double.NaN;
            // Each Play is guarded because StopVoice clears the streams during Shutdown.
            if (_bladePlayer.Stream is not null) _bladePlayer.Play();
            if (_washPlayer.Stream is not null) _washPlayer.Play();
        }
        else if (playing && SilenceGrace.HasLasted(ref _silentSince, !heard, Time.GetTicksMsec() / 1000.0, 2))
        {
            // Playback stops only after SilenceGrace.HasLasted reports that the not-heard state
            // has persisted, so brief dips keep the loops running.
            _bladePlayer.Stop();
            _washPlayer.Stop();
        }
    }

    public void Silence()
    {
        _bladeGain = _washGain = 0;
        _pitch = RestPitch;
        SetPitch((float)RestPitch);
        // The zero volumes are recorded through UpdateVolume, so the next Update compares against
        // 0.
        UpdateVolume(_bladePlayer, 0, ref _currentBladeVolume);
        UpdateVolume(_washPlayer, 0, ref _currentWashVolume);
        _bladePlayer?.Stop();
        _washPlayer?.Stop();
    }

    public void Pause() => SetPaused(true);
    public void Resume() => SetPaused(false);

    public void Shutdown()
    {
        Silence();
        // The pause flag and StreamPaused are cleared before the streams are dropped.
        SetPaused(false);
        StopVoice(_bladePlayer);
        StopVoice(_washPlayer);
    }

    private AudioStreamPlayer CreatePlayer(string name, string asset)
    {
        var player = new AudioStreamPlayer
        {
            Name = name,
            Bus = "World",
            VolumeDb = -80,
            PitchScale = (float)RestPitch,
            Stream = AudioResourceLoader.Load(asset, true)
        };
        AddChild(player);
        return player;
    }

    /// <summary>
    /// This is exponential easing; for example, going from 0 toward 1 with delta 0.12 and seconds
    /// 0.12 gives 1 − e^−1 ≈ 0.632.
    /// </summary>
    private static double Approach(double current, double target, double delta, double seconds) =>
        target + ((current - target) * Math.Exp(-delta / seconds));

    private void SetPitch(float pitch)
    {
        if (MathF.Abs(pitch - _appliedPitch) < PitchChangeThreshold) return;

        _appliedPitch = pitch;
        if (_bladePlayer is not null) _bladePlayer.PitchScale = pitch;
        if (_washPlayer is not null) _washPlayer.PitchScale = pitch;
    }

    private static void UpdateVolume(AudioStreamPlayer? player, double level, ref double applied)
    {
        if (player is null) return;
        var heard = AudioVolume.EffectsLevel(level);
        // Levels under the threshold are snapped to exactly 0.
        if (heard < SilentThreshold) heard = 0;
        if (!AudioGain.HasChanged(applied, heard)) return;
        applied = heard;
        player.VolumeDb = AudioGain.ToDb(heard);
    }

    private void SetPaused(bool paused)
    {
        // Repeated Pause or Resume calls are no-ops.
        if (_paused == paused) return;

        _paused = paused;
        if (_bladePlayer is not null) _bladePlayer.StreamPaused = paused;
        if (_washPlayer is not null) _washPlayer.StreamPaused = paused;
    }

    private static void StopVoice(AudioStreamPlayer? player)
    {
        if (player is null) return;

        player.Stop();
        player.Stream = null;
    }
}
