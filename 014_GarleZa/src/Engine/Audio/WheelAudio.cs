/*
 * Drives the wheel sound of one vessel from its motion, through a TwoVoiceAudioLoop with random
 * start and a 2 s idle stop. Each Update derives the motion, picks the vacuum or normal bus,
 * advances the wheel high-cut filter, then advances an envelope and a pitch and pushes both to the
 * loop. Switching to another vessel resets that state.
 */
using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.Engine.Audio;

public partial class WheelAudio : Node
{
    private const string Asset = "res://audio/wheel_loop.mp3";
    private static readonly StringName WheelBus = new("WorldWheel");
    private static readonly StringName VacuumWheelBus = new("WorldWheelVacuum");

    private const double MaxVolume = 0.34;
    private const double LoopCrossfadeSeconds = 0.75;
    /// <summary>
    /// Pitch is rounded to 0.005 steps before being sent, so SetPitch skips tiny changes. For
    /// example, 0.7237 becomes round(144.74) × 0.005 = 0.725.
    /// </summary>
    private const float PitchQuantization = .005f;
    private TwoVoiceAudioLoop _loop;
    private string _sourceVesselId;
    private bool _spinning;
    private float _pitch = 0.72f;
    private bool _inVacuum;
    private double _envelope;

    public static WheelAudio Instance { get; private set; }

    public override void _Ready()
    {
        // The most recently readied node becomes the shared instance; _ExitTree clears it only if
        // it is still this node.
        Instance = this;
        _loop = new TwoVoiceAudioLoop(
            this,
            AudioResourceLoader.Load(Asset),
            "Wheel",
            WheelBus,
            MaxVolume,
            0,
            0,
            LoopCrossfadeSeconds,
            startAtRandomOnDemand: true,
            idleStopSeconds: 2);
        ApplyPitch();
    }

    public override void _ExitTree()
    {
        Shutdown();
        if (Instance == this) Instance = null;
    }

    /// <param name="realDeltaSeconds">Display time, independent of simulation pause or time-warp.</param>
    public void Update(
        Vessel vessel,
        double wheelDriveInput,
        double realDeltaSeconds)
    {
        // _loop is null before _Ready.
        if (_loop == null) return;

        WheelAudioMix.Motion motion = WheelAudioMix.For(vessel, wheelDriveInput);
        SetEnvironment(VesselSoundEnvironment.IsVacuum(vessel, vessel.State.Position));
        WorldAudioBus.AdvanceWheelHighCut(!motion.DriveCommanded, realDeltaSeconds);
        if (_sourceVesselId != vessel.Id)
        {
            _sourceVesselId = vessel.Id;
            _spinning = false;
            _envelope = 0;
            _pitch = 0.72f;
            ApplyPitch();
        }

        bool startedSpinning = motion.Spinning && !_spinning;
        _spinning = motion.Spinning;
        _envelope = WheelAudioMix.AdvanceEnvelope(_envelope, motion.Spinning, realDeltaSeconds);
        // A fresh spin snaps the pitch back to the 0.72 base instead of gliding down from the
        // previous value.
        if (startedSpinning)
        {
            _pitch = 0.72f;
        }
        else
        {
            _pitch = WheelAudioMix.AdvancePitch(
                _pitch,
                WheelAudioMix.TargetPitch(motion.SpeedFraction, motion.DriveCommanded),
                realDeltaSeconds);
        }
        ApplyPitch();
        // SetGain applies the level without further slewing, because the envelope already supplies
        // the ramp.
        _loop.SetGain(WheelAudioMix.EnvelopeGain(_envelope));
    }

    public void Silence()
    {
        _sourceVesselId = null;
        _spinning = false;
        _envelope = 0;
        _pitch = 0.72f;
        WorldAudioBus.ResetWheelHighCut();
        ApplyPitch();
        _loop?.SetGain(0);
    }

    public void Pause() => _loop?.Pause();

    public void Resume() => _loop?.Resume();

    public void Shutdown()
    {
        _loop?.Shutdown();
        _sourceVesselId = null;
        _spinning = false;
        _envelope = 0;
        _pitch = 0.72f;
    }

    private void SetEnvironment(bool inVacuum)
    {
        // The bus changes only when the vacuum state flips.
        if (_inVacuum == inVacuum) return;

        _inVacuum = inVacuum;
        _loop?.SetBus(inVacuum ? VacuumWheelBus : WheelBus);
    }

    private void ApplyPitch() => _loop?.SetPitch(Mathf.Round(_pitch / PitchQuantization) * PitchQuantization);
}
