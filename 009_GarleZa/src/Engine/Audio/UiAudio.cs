/*
 * Plays every UI cue and simulation sound effect from a fixed set of preloaded clips through a
 * small round-robin pool of players, plus one dedicated countdown player. _Ready loads the clips,
 * builds the pool and hooks every button that later enters the tree. Button presses, PlayClick and
 * PlayTapFallback go through deferred, once-per-frame flushes so that one press yields at most one
 * click or clack. Every cue ends in the private Play, which records per-slot flags used later by
 * pausing, stopping and the fade driven from _Process. Shutdown empties the clip cache, after
 * which all Play calls return early.
 */
using System.Collections.Generic;
using System;
using Godot;
using GarleZa.Core.Audio;
using GarleZa.Core.Maths;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Plays UI interaction sounds: shared pressed click, toggle-off clack, rewind, alert, and
/// destructive confirm delete. UI clips are routed through Master rather than Effects.
/// </summary>
public partial class UiAudio : Node
{
    /// <summary>
    /// Each path is both the load path and the key into _streams, so a cue whose path was never
    /// loaded in _Ready is silently skipped by Play.
    /// </summary>
    private const string ClickAsset = "res://audio/ui_click.wav";
    private const string ClackAsset = "res://audio/ui_clack.wav";
    private const string RewindAsset = "res://audio/ui_rewind.wav";
    private const string AlertAsset = "res://audio/ui_alert.wav";
    private const string DeleteAsset = "res://audio/ui_delete.wav";
    private const string MissionCompleteAsset = "res://audio/mission_complete.wav";
    private const string StageSeparatorAsset = "res://audio/stage_separator.wav";
    private const string RadialDecouplerAsset = "res://audio/radial_decoupler.wav";
    private const string VesselExplosionAtmAsset = "res://audio/explosion_atm.wav";
    private const string VesselExplosionThingAsset = "res://audio/explosion_thing.wav";
    private const string VesselExplosionVacuumAsset = "res://audio/explosion_vacuum.wav";
    private const string VesselExplosionUnderwaterAsset = "res://audio/explosion_underwater.wav";
    private const string OverheatBreakAsset = "res://audio/LOST.mp3";
    private const string MetalDingAsset = "res://audio/metal_ding.mp3";
    private const string ParachuteInitialDeployAsset = "res://audio/parachute_initial_deploy.mp3";
    private const string ParachuteCutAsset = "res://audio/parachute_cut.wav";
    private const string DockingAsset = "res://audio/docking_latch.wav";
    private const string UndockingAsset = "res://audio/undocking_release.wav";
    private const string FairingSeparationAsset = "res://audio/fairing_separation.wav";
    private const string NukeBlastAtmoAsset = "res://audio/nuke_blast_atmo.wav";
    private const string NukeBlastVacuumAsset = "res://audio/nuke_blast_vacuum.wav";
    private const string EvaHatchAsset = "res://audio/eva_hatch_clack.wav";
    private const string AstronautDeathAsset = "res://audio/astronaut_ouch.wav";
    private const string AstronautFallAsset = "res://audio/astronaut_fall.wav";
    private const string AstronautTouchAsset = "res://audio/astronaut_touch.wav";
    private const string SplashAsset = "res://audio/splash.mp3";
    private const string CountdownAsset = "res://audio/launch_countdown.mp3";
    private const string LaserShotAsset = "res://audio/laser_blaster.wav";
    private const string WaveChargeAsset = "res://audio/wave_gun_charge.wav";
    private const string WaveFireAsset = "res://audio/wave_gun_fire.wav";
    /// <summary>
    /// Variant clips are chosen at random per call: thuds uniformly, footsteps never repeating the
    /// previous pick.
    /// </summary>
    private static readonly string[] AstronautThudAssets =
    {
        "res://audio/astronaut_thud_1.wav",
        "res://audio/astronaut_thud_2.wav",
    };
    private static readonly string[] FootstepAssets =
    {
        "res://audio/footstep_1.mp3",
        "res://audio/footstep_2.mp3",
        "res://audio/footstep_3.mp3",
    };

    /// <summary>
    /// Linear source levels handed to AudioVolume.EffectsLevel; anything that maps to zero or below
    /// is not played at all.
    /// </summary>
    private const double ClickVolume = 0.6;
    private const double ClackVolume = 0.6;
    private const double RewindVolume = 0.7;
    private const double AlertVolume = 0.6;
    private const double DeleteVolume = 0.55;
    private const double MissionCompleteVolume = 0.35;
    private const double StageSeparatorVolume = 0.95;
    private const double RadialDecouplerVolume = 0.95;
    private const double VesselExplosionAtmosphereVolume = 0.9;
    private const double VesselExplosionVacuumVolume = 0.3;
    private const double VesselExplosionThingVolume = 0.25;
    private const double VesselExplosionUnderwaterVolume = 0.9;
    /// <summary>
    /// Pitch bounds are fed to NextPitchScale, which draws uniformly in [min, max).
    /// </summary>
    private const float VesselExplosionPitchVariationMin = 0.92f;
    private const float VesselExplosionPitchVariationMax = 1.08f;
    private const double OverheatBreakVolume = 0.4;
    /// <summary>
    /// Two separate bands: PlayOverheatBreak flips a coin between them, so the pitch lands either
    /// below 0.9 or above 1.1, never in between.
    /// </summary>
    private const float OverheatBreakLowPitchMin = 0.78f;
    private const float OverheatBreakLowPitchMax = 0.9f;
    private const float OverheatBreakHighPitchMin = 1.1f;
    private const float OverheatBreakHighPitchMax = 1.22f;
    private const double MetalDingVolume = 0.16;
    private const float MetalDingPitchVariationMin = 0.88f;
    private const float MetalDingPitchVariationMax = 0.98f;
    private const double ParachuteDeployVolume = 0.44;
    private const double ParachuteCutVolume = 0.22;
    private const double DockingVolume = 0.8;
    private const double UndockingVolume = 0.75;
    private const double FairingSeparationVolume = 0.9;
    private const double LaserShotVolume = 0.45;
    private const double WaveChargeVolume = 0.7;
    private const double WaveFireVolume = 0.95;
    private const double CountdownVolume = 0.9;
    private const float LaserShotPitchMin = 0.93f;
    private const float LaserShotPitchMax = 1.07f;
    /// <summary>
    /// Laser shots closer together than this many milliseconds are dropped, not queued.
    /// </summary>
    private const ulong LaserShotMinIntervalMs = 55;
    private const double NukeBlastAtmoVolume = 1.0;
    private const double NukeBlastVacuumVolume = 0.7;
    private const double FootstepVolume = 0.2;
    private const double EvaHatchVolume = 0.38;
    private const float EvaHatchPitchScale = 0.62f;
    private const double AstronautDeathVolume = 0.48;
    private const double AstronautFallVolume = 0.38;
    private const double AstronautThudVolume = 0.34;
    private const double AstronautTouchVolume = 0.30;
    private const double SplashVolume = 0.68;
    /// <summary>
    /// Sizes both the player list and every per-slot array below, which share one index per pool
    /// slot.
    /// </summary>
    private const int PoolSize = 10;
    private static readonly StringName MasterBus = new("Master");
    private static readonly StringName WorldBus = new("World");
    private static readonly StringName VacuumWorldBus = new("WorldVacuum");
    private static readonly StringName MetalWorldBus = new("WorldMetal");
    private static readonly StringName VacuumMetalWorldBus = new("WorldMetalVacuum");
    private static readonly StringName RadioWorldBus = new("WorldRadio");
    private static readonly StringName FootstepWorldBus = new("WorldFootstep");
    private static readonly StringName VacuumFootstepWorldBus = new("WorldFootstepVacuum");
    private static readonly StringName ExplosionWorldBus = new("WorldExplosion");
    private static readonly StringName VacuumExplosionWorldBus = new("WorldExplosionVacuum");
    private static readonly StringName DistantWorldBus = new("WorldDistant");
    private static readonly StringName DistantDryWorldBus = new("WorldDistantDry");
    private static readonly StringName DistantExplosionMaskBus = new("WorldDistantExplosionMask");
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only when it still points at this node.
    /// </summary>
    public static UiAudio? Instance { get; private set; }
    /// <summary>
    /// Clips that fail to load are stored as null so later lookups find the key and quietly skip
    /// the sound.
    /// </summary>
    private readonly Dictionary<string, AudioStream> _streams = new();
    private readonly MetalDingPlaybackGate _metalDingPlaybackGate = new();
    private readonly SplashPlaybackGate _splashPlaybackGate = new();
    private readonly List<AudioStreamPlayer> _pool = new();
    /// <summary>
    /// Marks slots whose current sound is UI feedback; SetNonUiPaused leaves these running.
    /// </summary>
    private readonly bool[] _poolIsUiFeedback = new bool[PoolSize];
    /// <summary>
    /// Marks slots whose current sound went to any bus other than Master; StopWorldSounds stops
    /// only these.
    /// </summary>
    private readonly bool[] _poolIsWorld = new bool[PoolSize];
    /// <summary>
    /// Fade end position in seconds for a slot; zero means the slot has no fade and _Process
    /// ignores it.
    /// </summary>
    private readonly double[] _poolPlaybackEndSeconds = new double[PoolSize];
    private readonly double[] _poolPlaybackBaseVolume = new double[PoolSize];
    /// <summary>
    /// NaN makes the first comparison in _Process unequal, so the first faded level is always
    /// written.
    /// </summary>
    private readonly float[] _poolAppliedVolumeDb = new float[PoolSize];
    private readonly Random _pitchRandom = new();
    /// <summary>
    /// Starts at zero, so only a shot within 55 ms of engine start could be dropped before the
    /// first accepted one.
    /// </summary>
    private ulong _lastLaserShotMs;
    /// <summary>
    /// -1 means no footstep yet; PlayFootstep then picks from all clips.
    /// </summary>
    private int _lastFootstepIndex = -1;
    /// <summary>
    /// Round-robin cursor into _pool; wraps with modulo in Play.
    /// </summary>
    private int _next;

    public override void _Ready()
    {
        Instance = this;
        // Always keeps _Process fading clips while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        foreach (var asset in new[]
        {
            ClickAsset, ClackAsset, RewindAsset, AlertAsset, DeleteAsset, MissionCompleteAsset,
            StageSeparatorAsset, RadialDecouplerAsset, VesselExplosionAtmAsset,
            VesselExplosionThingAsset, VesselExplosionVacuumAsset, VesselExplosionUnderwaterAsset,
            OverheatBreakAsset, MetalDingAsset, ParachuteInitialDeployAsset, ParachuteCutAsset,
            DockingAsset, UndockingAsset, FairingSeparationAsset, NukeBlastAtmoAsset,
            NukeBlastVacuumAsset, EvaHatchAsset, AstronautDeathAsset, AstronautFallAsset,
            AstronautTouchAsset, SplashAsset, LaserShotAsset, WaveChargeAsset, WaveFireAsset,
            CountdownAsset,
        })
        {
            // A failed load still gets an entry, holding null, so the three loops leave one key
            // per asset.
            var stream = LoadStream(asset);
            _streams[asset] = stream;
            if (stream == null)
                GD.PushWarning($"UiAudio: failed to load {asset}");
        }

        foreach (var asset in FootstepAssets)
        {
            var stream = LoadStream(asset);
            _streams[asset] = stream;
            if (stream == null)
                GD.PushWarning($"UiAudio: failed to load {asset}");
        }
        foreach (var asset in AstronautThudAssets)
        {
            var stream = LoadStream(asset);
            _streams[asset] = stream;
            if (stream == null)
                GD.PushWarning($"UiAudio: failed to load {asset}");
        }

        for (var i = 0; i < PoolSize; i++)
        {
            // Every slot starts on Master; Play reassigns the bus on each use.
            var player = new AudioStreamPlayer { Bus = MasterBus };
            AddChild(player);
            _pool.Add(player);
        }

        // Countdown is dedicated, not pooled, so other sounds cannot steal its player.
        _countdownPlayer = new AudioStreamPlayer { Bus = MasterBus };
        AddChild(_countdownPlayer);

        // Only buttons that enter the tree after this subscription get the press sound wired.
        GetTree().NodeAdded += OnNodeAdded;
    }

    public override void _ExitTree()
    {
        // Unhooked before Shutdown so no button added during teardown is wired to a node being
        // removed.
        GetTree().NodeAdded -= OnNodeAdded;
        Shutdown();
        // The check keeps a newer instance registered if it replaced this one first.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Applies fade-outs to slots given an end time by Play; slots without one cost a single
    /// comparison.
    /// </summary>
    public override void _Process(double delta)
    {
        for (var i = 0; i < _pool.Count; i++)
        {
            var endSeconds = _poolPlaybackEndSeconds[i];
            if (endSeconds <= 0) continue;
            var player = _pool[i];
            // A paused slot keeps its fade state and resumes fading when unpaused.
            if (player.StreamPaused) continue;
            // The clip ended on its own before the fade end, so the slot's fade state is simply
            // cleared.
            if (!player.Playing)
            {
                ResetPlaybackTail(i);
                continue;
            }

            // Gain is derived from how far playback is relative to the end time; zero or less
            // means the fade is complete.
            var gain = ParachuteAudioMix.FadeGain(
                player.GetPlaybackPosition(), endSeconds);
            if (gain <= 0)
            {
                player.Stop();
                ResetPlaybackTail(i);
                continue;
            }
            // The base level is the linear level Play started with, so the fade scales from the
            // sound's original loudness.
            var volumeDb = QuantizedFadeDb(_poolPlaybackBaseVolume[i] * gain);
            // Quantized values change only in 0.5 dB steps, so the player volume is written only
            // when a step is crossed, not every frame.
            if (volumeDb != _poolAppliedVolumeDb[i])
            {
                _poolAppliedVolumeDb[i] = volumeDb;
                player.VolumeDb = volumeDb;
            }
        }
    }

    /// <summary>Mute the built-in pressed cue on one button.</summary>
    public static void MutePressSound(BaseButton button) =>
        button.SetMeta(PressSoundMuted, true);

    /// <summary>
    /// Presence of the meta entry decides, not its stored value.
    /// </summary>
    public static bool IsPressSoundMuted(BaseButton button) =>
        button.HasMeta(PressSoundMuted);

    private void OnNodeAdded(Node node)
    {
        // The meta flag guards against wiring twice, since a button that leaves and re-enters the
        // tree raises NodeAdded again.
        if (node is not BaseButton btn) return;
        // Skip if this button already had a handler wired earlier.
        if (btn.HasMeta(PressSoundWired)) return;

        // Play on the Pressed signal.
        btn.SetMeta(PressSoundWired, true);
        // The handler is never disconnected; it lives as long as the button does.
        btn.Pressed += () => OnButtonPressed(btn);
    }

    /// <summary>
    /// Meta keys stored on buttons: one marks that the press handler is attached, the other opts
    /// the button out of the cue.
    /// </summary>
    private static readonly StringName PressSoundWired = new("rf_press_sound");
    private static readonly StringName PressSoundMuted = new("rf_press_sound_muted");
    private ulong _lastFeedbackMs;
    /// <summary>
    /// MaxValue never matches a real frame, so no fallback is suppressed by frame before the first
    /// feedback sound.
    /// </summary>
    private ulong _lastFeedbackFrame = ulong.MaxValue;
    private ulong _fallbackRequestFrame;
    private bool _fallbackQueued;
    private bool _fallbackClack;
    /// <summary>
    /// Same sentinel role for the toggle-off frame checked in FlushClick.
    /// </summary>
    private ulong _toggleOffFrame = ulong.MaxValue;
    private bool _clickQueued;
    private ulong _clickRequestFrame;

    private void OnButtonPressed(BaseButton btn)
    {
        // Recorded before the mute check, so a muted toggle turning off in a frame still turns a
        // PlayClick requested in that frame into a clack.
        if (btn.ToggleMode && !btn.ButtonPressed) _toggleOffFrame = Godot.Engine.GetProcessFrames();
        // Honor the per-button opt-out.
        if (IsPressSoundMuted(btn)) return;

        // Skip buttons that carry a touch handler of their own.
        for (var i = btn.GetChildCount() - 1; i >= 0; i--)
            if (btn.GetChild(i) is TouchTapHandler or TouchHoldHandler) return;
        // Goes through the deferred fallback, so a direct UI cue played in the same frame
        // suppresses this press sound.
        QueueFallback(UiPressSound.For(btn.ToggleMode, btn.ButtonPressed) == UiPressSound.Kind.Clack);
    }

    /// <summary>The shared "pressing" click, played when a button is pressed.</summary>
    public void PlayClick()
    {
        // Repeated requests before the flush collapse into a single sound.
        if (_clickQueued)
            return;

        _clickQueued = true;
        _clickRequestFrame = Godot.Engine.GetProcessFrames();
        // Deferral lets every handler of the current frame run first, so a toggle-off recorded
        // later in the same frame is still seen in FlushClick.
        Callable.From(FlushClick).CallDeferred();
    }

    private void FlushClick()
    {
        _clickQueued = false;
        // A toggle switched off in the frame the click was requested gets the softer clack
        // instead.
        if (_toggleOffFrame == _clickRequestFrame)
            PlayClack();
        else
            PlayClickNow();
    }

    private void PlayClickNow() => Play(ClickAsset, ClickVolume);

    /// <summary>A softer clack, played when an enabled toggle switches off.</summary>
    public void PlayClack() => Play(ClackAsset, ClackVolume);

    /// <summary>Play a button cue unless another direct UI action has just played one.</summary>
    public void PlayTapFallback() => QueueFallback(false);

    private void QueueFallback(bool clack)
    {
        // Set before the queued check, so when several presses land in one frame the last caller
        // decides click versus clack.
        _fallbackClack = clack;
        if (_fallbackQueued) return;
        _fallbackQueued = true;
        _fallbackRequestFrame = Godot.Engine.GetProcessFrames();
        Callable.From(FlushTapFallback).CallDeferred();
    }

    private void FlushTapFallback()
    {
        _fallbackQueued = false;
        // Example: UI feedback stamped at 1000 ms and this flush at 1030 ms gives 30 < 50, so
        // nothing plays; at 1060 ms the cue plays.
        if (_lastFeedbackFrame == _fallbackRequestFrame ||
            Time.GetTicksMsec() - _lastFeedbackMs < FeedbackSuppressMs) return;
        if (_fallbackClack)
            PlayClack();
        else
            PlayClickNow();
    }

    private const ulong FeedbackSuppressMs = 50;
    /// <summary>
    /// These five clips stamp the feedback time and frame used for fallback suppression and are
    /// exempt from non-UI pausing; mission complete is not among them.
    /// </summary>
    private static bool IsUiFeedback(string asset) => asset == ClickAsset || asset == ClackAsset ||
        asset == RewindAsset || asset == AlertAsset || asset == DeleteAsset;

    /// <summary>The rewind sound, played when a timeline scrubs backwards.</summary>
    public void PlayRewind() => Play(RewindAsset, RewindVolume);

    /// <summary>The alert sound, played to announce notable automated events.</summary>
    public void PlayAlert() => Play(AlertAsset, AlertVolume);

    /// <summary>Confirms destructive deletion without being mistaken for a normal action.</summary>
    public void PlayDelete() => Play(DeleteAsset, DeleteVolume);

    public void PlayMissionComplete() => Play(MissionCompleteAsset, MissionCompleteVolume);

    public void PlayStageSeparator() => PlayWorld(StageSeparatorAsset, StageSeparatorVolume);
    public void PlayRadialDecoupler() => PlayWorld(RadialDecouplerAsset, RadialDecouplerVolume);

    public void PlayVesselExplosion(VesselExplosionSoundKind kind, double fuelMassKg)
    {
        // A pop in vacuum uses the vacuum explosion bus. A pop in air, and any kind not listed,
        // falls back to the thing clip on the atmospheric explosion bus.
        var (asset, volume, bus) = kind switch
        {
            VesselExplosionSoundKind.FueledTankAtmosphere => (
                VesselExplosionAtmAsset, VesselExplosionAtmosphereVolume, ExplosionWorldBus),
            VesselExplosionSoundKind.FueledTankVacuum => (
                VesselExplosionVacuumAsset, VesselExplosionVacuumVolume, VacuumExplosionWorldBus),
            VesselExplosionSoundKind.ThingVacuum => (
                VesselExplosionThingAsset, VesselExplosionThingVolume, VacuumExplosionWorldBus),
            VesselExplosionSoundKind.Underwater => (
                VesselExplosionUnderwaterAsset, VesselExplosionUnderwaterVolume, ExplosionWorldBus),
            _ => (
                VesselExplosionThingAsset,
                VesselExplosionThingVolume,
                ExplosionWorldBus),
        };
        // Final level is the base volume times the profile scale, and pitch is the profile pitch
        // times a random factor in [0.92, 1.08).
        var profile = VesselExplosionAudioProfile.For(kind, fuelMassKg);
        var variation = NextPitchScale(
            VesselExplosionPitchVariationMin, VesselExplosionPitchVariationMax);
        Play(asset, volume * profile.VolumeScale, bus,
            profile.PitchScale * variation);
    }

    public void PlayDistantVesselExplosion(
        VesselExplosionSoundKind kind, double fuelMassKg, double distanceGain)
    {
        // Only the atmosphere and underwater kinds keep their own clip; both vacuum kinds and any
        // other value use the thing clip.
        var (asset, sourceVolume) = kind switch
        {
            VesselExplosionSoundKind.FueledTankAtmosphere => (
                VesselExplosionAtmAsset, VesselExplosionAtmosphereVolume),
            VesselExplosionSoundKind.Underwater => (
                VesselExplosionUnderwaterAsset, VesselExplosionUnderwaterVolume),
            _ => (VesselExplosionThingAsset, VesselExplosionThingVolume),
        };
        var profile = VesselExplosionAudioProfile.For(kind, fuelMassKg);
        var variation = NextPitchScale(
            VesselExplosionPitchVariationMin, VesselExplosionPitchVariationMax);
        // Distance gain is clamped to 0..1 and multiplied in, so it can only quieten. Example:
        // atmosphere kind with distanceGain 1.7 plays at 0.9 times the profile scale. Any fuel
        // mass above zero picks the distant bus, zero or less the dry one.
        Play(asset, sourceVolume * profile.VolumeScale *
                System.Math.Clamp(distanceGain, 0.0, 1.0),
            fuelMassKg > 0 ? DistantWorldBus : DistantDryWorldBus,
            profile.PitchScale * variation);
    }

    public void PlayOverheatBreak()
    {
        // Next(2) returns 0 or 1 with equal odds, choosing the low or high pitch band.
        var randomizedPitch = _pitchRandom.Next(2) == 0
            ? NextPitchScale(OverheatBreakLowPitchMin, OverheatBreakLowPitchMax)
            : NextPitchScale(OverheatBreakHighPitchMin, OverheatBreakHighPitchMax);
        Play(OverheatBreakAsset, OverheatBreakVolume, WorldBus, randomizedPitch);
    }

    public void PlayMetalDing(bool inVacuum, string vesselId, bool vesselDead)
    {
        // The gate sees the time, vessel id and dead flag; a refused request is dropped, not
        // delayed.
        if (!_metalDingPlaybackGate.TryAcquire(
                Time.GetTicksMsec(), vesselId, vesselDead))
            return;

        var randomizedPitch = NextPitchScale(MetalDingPitchVariationMin, MetalDingPitchVariationMax);
        Play(MetalDingAsset, MetalDingVolume,
            inVacuum ? VacuumMetalWorldBus : MetalWorldBus, randomizedPitch);
    }

    /// <summary>
    /// Clears the gate state shared by metal dings and astronaut contacts.
    /// </summary>
    public void ResetMetalDingPlayback() => _metalDingPlaybackGate.Reset();

    public void PlayAstronautContact(AstronautContactSoundKind sound, bool inVacuum)
    {
        // Uses the same gate instance as PlayMetalDing, without a vessel, so these contacts and
        // metal dings can hold each other back.
        if (!_metalDingPlaybackGate.TryAcquire(Time.GetTicksMsec())) return;
        var (asset, volume) = sound switch
        {
            AstronautContactSoundKind.GroundFall => (AstronautFallAsset, AstronautFallVolume),
            AstronautContactSoundKind.AstronautTouch => (AstronautTouchAsset, AstronautTouchVolume),
            // Keep the randomization local to presentation-only impact audio.
            _ => (
                AstronautThudAssets[_pitchRandom.Next(AstronautThudAssets.Length)],
                AstronautThudVolume),
        };
        // Reuses the metal ding pitch range, so contact sounds play slightly below natural pitch.
        var randomizedPitch = NextPitchScale(
            MetalDingPitchVariationMin, MetalDingPitchVariationMax);
        Play(asset, volume, inVacuum ? VacuumMetalWorldBus : MetalWorldBus, randomizedPitch);
    }

    public void PlayFootstep(bool inVacuum)
    {
        // Never pick the same footstep twice in a row.
        var index = _lastFootstepIndex < 0
            ? _pitchRandom.Next(FootstepAssets.Length)
            : _pitchRandom.Next(FootstepAssets.Length - 1);
        // Drawing from one fewer index and skipping over the last one excludes it. Example: last
        // index 1, a draw of 0 stays 0 and a draw of 1 becomes 2.
        if (_lastFootstepIndex >= 0 && index >= _lastFootstepIndex) index++;
        _lastFootstepIndex = index;
        Play(FootstepAssets[index], FootstepVolume,
            inVacuum ? VacuumFootstepWorldBus : FootstepWorldBus);
    }
    /// <summary>
    /// Fixed pitch 0.62 with no randomization; only the bus changes with vacuum.
    /// </summary>
    public void PlayEvaHatch(bool inVacuum) =>
        Play(EvaHatchAsset, EvaHatchVolume, inVacuum ? VacuumWorldBus : WorldBus,
            EvaHatchPitchScale);
    /// <summary>
    /// Always on the radio bus, whatever the surroundings.
    /// </summary>
    public void PlayAstronautDeath() =>
        Play(AstronautDeathAsset, AstronautDeathVolume, RadioWorldBus);

    public void PlaySplash(string bodyId, Vec2D worldPosition)
    {
        // The gate sees the time, body id and position; a refused splash plays nothing.
        if (!_splashPlaybackGate.TryAcquire(
            Time.GetTicksMsec(), bodyId, worldPosition))
            return;
        PlayWorld(SplashAsset, SplashVolume);
    }

    public void ResetSplashPlayback() => _splashPlaybackGate.Reset();

    /// <summary>
    /// Initial and full deploy share one clip and pitch rule and differ only in the fraction passed
    /// on to set a fade end.
    /// </summary>
    public void PlayParachuteInitialDeploy(double speedMps) =>
        Play(ParachuteInitialDeployAsset, ParachuteDeployVolume, WorldBus,
            ParachuteAudioMix.PitchScale(speedMps), 1.0);

    public void PlayParachuteFullDeploy(double speedMps) =>
        Play(ParachuteInitialDeployAsset, ParachuteDeployVolume, WorldBus,
            ParachuteAudioMix.PitchScale(speedMps), 0.5);

    public void PlayParachuteCut() => PlayWorld(ParachuteCutAsset, ParachuteCutVolume);

    /// <summary>
    /// Rejected shots do not move the timestamp. Example: shots at 1000, 1040 and 1060 ms play the
    /// first and third, since 40 &lt; 55 and 60 &gt;= 55.
    /// </summary>
    public void PlayLaserShot(double loudness)
    {
        var now = Time.GetTicksMsec();
        if (now - _lastLaserShotMs < LaserShotMinIntervalMs) return;
        _lastLaserShotMs = now;
        Play(LaserShotAsset, LaserShotVolume * Math.Clamp(loudness, 0.0, 1.0), WorldBus,
            NextPitchScale(LaserShotPitchMin, LaserShotPitchMax));
    }

    /// <summary>
    /// Loudness is clamped to 0..1, so it can scale the base volume down but never above it.
    /// </summary>
    public void PlayWaveCharge(double loudness) =>
        Play(WaveChargeAsset, WaveChargeVolume * Math.Clamp(loudness, 0.0, 1.0), WorldBus);

    public void PlayWaveFire(double loudness) =>
        Play(WaveFireAsset, WaveFireVolume * Math.Clamp(loudness, 0.0, 1.0), WorldBus);

    /// <summary>Play the cue selected by a script. Unmapped values do nothing.</summary>
    public void PlayProgramSound(ProgramSound sound)
    {
        // Click goes through the deferred click path like a button press. Metal ding here skips
        // its gate and pitch variation and always uses the non-vacuum metal bus.
        switch (sound)
        {
            case ProgramSound.Click: PlayClick(); break;
            case ProgramSound.Clack: PlayClack(); break;
            case ProgramSound.Alert: PlayAlert(); break;
            case ProgramSound.Rewind: PlayRewind(); break;
            case ProgramSound.MissionComplete: PlayMissionComplete(); break;
            case ProgramSound.StageSeparation: PlayStageSeparator(); break;
            case ProgramSound.FairingSeparation: PlayFairingSeparation(); break;
            case ProgramSound.DockingLatch: PlayDocking(); break;
            case ProgramSound.UndockingRelease: PlayUndocking(); break;
            case ProgramSound.MetalDing: Play(MetalDingAsset, MetalDingVolume, MetalWorldBus); break;
            case ProgramSound.HatchClack: PlayEvaHatch(inVacuum: false); break;
            case ProgramSound.Countdown: PlayCountdown(); break;
        }
    }

    /// <summary>
    /// Uses only the dedicated player, so it neither takes a pool slot nor stamps the UI feedback
    /// time.
    /// </summary>
    private void PlayCountdown()
    {
        if (_countdownPlayer == null || !_streams.TryGetValue(CountdownAsset, out var stream) || stream == null) return;
        var level = AudioVolume.EffectsLevel(CountdownVolume);
        // A zero level also stops a countdown already playing instead of leaving it at its old
        // volume.
        if (level <= 0)
        {
            _countdownPlayer.Stop();
            return;
        }
        _countdownPlayer.Stream = stream;
        // Same perceptual curve everything else uses, applied to the dedicated player.
        _countdownPlayer.VolumeDb = AudioGain.ToDb(level);
        // Follows the current non-UI pause, so a countdown started while paused waits at its
        // start.
        _countdownPlayer.StreamPaused = _nonUiPaused;
        _countdownPlayer.Play();
    }

    public void PlayDocking() => PlayWorld(DockingAsset, DockingVolume);
    public void PlayUndocking() => PlayWorld(UndockingAsset, UndockingVolume);
    public void PlayFairingSeparation() =>
        PlayWorld(FairingSeparationAsset, FairingSeparationVolume);

    /// <summary>A nuclear detonation: routed to the atmospheric or vacuum asset, scaled by the blast loudness.</summary>
    public void PlayNukeBlast(bool atmospheric, double loudness, bool distant = false)
    {
        // Near-silent blasts return before clamping; loudness above 1 is clamped to full volume.
        if (loudness <= 0.01) return;
        var asset = atmospheric ? NukeBlastAtmoAsset : NukeBlastVacuumAsset;
        var volume = (atmospheric ? NukeBlastAtmoVolume : NukeBlastVacuumVolume) * Math.Clamp(loudness, 0.0, 1.0);
        Play(asset, volume, distant ? DistantExplosionMaskBus : WorldBus);
    }

    /// <summary>Play asset at its own fixed volume, routed to the master UI bus.</summary>
    private void Play(string asset, double rawVolume) => Play(asset, rawVolume, MasterBus);

    /// <summary>Simulation sounds use a dedicated world channel independent of UI.</summary>
    private void PlayWorld(string asset, double rawVolume) => Play(asset, rawVolume, WorldBus);

    /// <summary>
    /// NextDouble is in [0, 1), so the result is at least minimum and below maximum.
    /// </summary>
    private float NextPitchScale(float minimum, float maximum) =>
        minimum + ((float)_pitchRandom.NextDouble() * (maximum - minimum));

    private void Play(string asset, double rawVolume, StringName bus, float pitchScale = 1.0f,
        double playbackFraction = 0.0)
    {
        // Feedback is stamped before the stream and level checks, so even a missing or silenced UI
        // clip suppresses a pending fallback cue.
        var isUiFeedback = IsUiFeedback(asset);
        if (isUiFeedback)
        {
            _lastFeedbackMs = Time.GetTicksMsec();
            _lastFeedbackFrame = Godot.Engine.GetProcessFrames();
        }

        if (!_streams.TryGetValue(asset, out var stream) || stream == null) return;

        var level = AudioVolume.EffectsLevel(rawVolume);
        // A silent request returns here without advancing the cursor or taking a slot.
        if (level <= 0) return;

        // Round-robin over the pool so earlier sounds can still ring out.
        var playerIndex = _next;
        var player = _pool[playerIndex];
        _next = (_next + 1) % _pool.Count;

        // Clears any fade left by the previous sound in this slot before the new one starts.
        ResetPlaybackTail(playerIndex);
        _poolIsUiFeedback[playerIndex] = isUiFeedback;
        // Any non-Master bus counts as world, so mission complete on Master is neither world nor
        // UI feedback: it pauses with non-UI sounds but StopWorldSounds leaves it.
        _poolIsWorld[playerIndex] = bus != MasterBus;
        player.Bus = bus;
        player.Stream = stream;
        var volumeDb = AudioGain.ToDb(level);
        player.VolumeDb = volumeDb;
        player.PitchScale = pitchScale;
        // Clears a pause left over from the previous sound in this slot.
        player.StreamPaused = false;
        player.Play();
        // A positive end time from the helper turns on the fade in _Process, starting from this
        // level and dB value.
        var endSeconds = ParachuteAudioMix.PlaybackEndSeconds(stream.GetLength(), playbackFraction);
        if (endSeconds > 0)
        {
            _poolPlaybackEndSeconds[playerIndex] = endSeconds;
            _poolPlaybackBaseVolume[playerIndex] = level;
            _poolAppliedVolumeDb[playerIndex] = volumeDb;
        }
        // Starts and then pauses at once, so a world sound requested during a pause waits at its
        // start until SetNonUiPaused(false).
        if (_nonUiPaused && !isUiFeedback)
            player.StreamPaused = true;
    }

    private void ResetPlaybackTail(int playerIndex)
    {
        _poolPlaybackEndSeconds[playerIndex] = 0;
        _poolPlaybackBaseVolume[playerIndex] = 0;
        // NaN forces the next fade step to write the player volume.
        _poolAppliedVolumeDb[playerIndex] = float.NaN;
    }

    private bool _nonUiPaused;
    private AudioStreamPlayer? _countdownPlayer;

    /// <summary>Pause/resume the non-UI sound pool.</summary>
    public void SetNonUiPaused(bool paused)
    {
        // Stored so sounds started later pick up the same paused state in Play and PlayCountdown.
        _nonUiPaused = paused;
        if (_countdownPlayer != null) _countdownPlayer.StreamPaused = paused;
        // Flags are per slot and only change when the slot is reused, so idle slots are flipped
        // too; only the slot's last sound counts.
        for (var i = 0; i < _pool.Count; i++)
            if (!_poolIsUiFeedback[i])
                _pool[i].StreamPaused = paused;
    }

    /// <summary>Stop the world sound pool entirely.</summary>
    public void StopWorldSounds()
    {
        // Unpausing before Stop leaves the player unpaused for its next sound.
        if (_countdownPlayer != null)
        {
            _countdownPlayer.StreamPaused = false;
            _countdownPlayer.Stop();
        }
        // Slots on Master stay untouched; each stopped slot loses its world flag and fade state.
        for (var i = 0; i < _pool.Count; i++)
            if (_poolIsWorld[i])
            {
                _pool[i].StreamPaused = false;
                _pool[i].Stop();
                _poolIsWorld[i] = false;
                ResetPlaybackTail(i);
            }
    }

    /// <summary>Load an audio asset.</summary>
    private static AudioStream? LoadStream(string asset) => AudioResourceLoader.Load(asset, false);

    /// <summary>Release audio resources before a Godot window/graphics context shutdown.</summary>
    public void Shutdown()
    {
        // Resets both playback gates, then stops and detaches every pool stream; the countdown
        // player is not touched here.
        _metalDingPlaybackGate.Reset();
        _splashPlaybackGate.Reset();
        foreach (var player in _pool)
        {
            player.StreamPaused = false;
            player.Stop();
            player.Stream = null;
        }
        // Restores the per-slot arrays to the same defaults ResetPlaybackTail uses, so a later
        // reuse starts clean.
        Array.Clear(_poolIsUiFeedback);
        Array.Clear(_poolIsWorld);
        Array.Clear(_poolPlaybackEndSeconds);
        Array.Clear(_poolPlaybackBaseVolume);
        Array.Fill(_poolAppliedVolumeDb, float.NaN);
        // With the cache empty, every Play and PlayCountdown call returns early until _Ready loads
        // clips again.
        _streams.Clear();
        _next = 0;
        _lastFootstepIndex = -1;
        _nonUiPaused = false;
    }
    private const float FadeVolumeQuantizationDb = 0.5f;
    /// <summary>
    /// Rounds to the nearest 0.5 dB. Example: -6.2 dB gives -12.4 steps, rounded to -12, so -6.0;
    /// -6.3 dB gives -12.6, rounded to -13, so -6.5.
    /// </summary>
    private static float QuantizedFadeDb(double linear) =>
        MathF.Round(AudioGain.ToDb(linear) / FadeVolumeQuantizationDb) *
            FadeVolumeQuantizationDb;
}
