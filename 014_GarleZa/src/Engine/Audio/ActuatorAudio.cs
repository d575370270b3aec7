/*
 * Plays a looping actuator sound whose loudness follows a per-frame intensity, shaped by a short
 * attack and release envelope, and moves the player to a separate bus while in vacuum. Update
 * scales the intensity and checks it against an audible floor. It then ramps the envelope up or
 * down and sends signal times envelope to ApplyVolume. When a fade-out reaches zero it calls
 * Silence, which stops the player and resets all level state. Instance is set in _Ready and
 * cleared on exit.
 */
using System;
using Godot;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Leg / actuator whine on the world bus, or the vacuum world bus when in vacuum.
/// </summary>
public partial class ActuatorAudio : LoopingSfxAudio
{
    private static readonly StringName WorldBus = new("World");
    private static readonly StringName VacuumWorldBus = new("WorldVacuum");

    private const double MaxVolume = 0.45;
    private const double FadeInSeconds = 0.06;
    private const double FadeOutSeconds = 0.08;
    private const double AudibleFloor = 0.009;

    public static ActuatorAudio? Instance { get; private set; }
    protected override string Asset => "res://audio/leg.wav";
    protected override StringName Bus => WorldBus;

    private double _signalVolume;
    private double _envelope;
    private bool _inVacuum;

    public override void _Ready()
    {
        Instance = this;
        base._Ready();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Clear the static handle only if it still points here, so a newer instance that has
        // already registered keeps its reference.
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }

    /// <summary>
    /// At 60 fps (dt 0.016) a fade-in adds 0.016/0.06, about 0.27 per frame, and reaches 1 by the
    /// fourth frame. A fade-out removes 0.2 per frame and reaches 0 on the fifth.
    /// </summary>
    public void Update(double intensity, bool inVacuum, double deltaSeconds)
    {
        if (Player == null)
        {
            return;
        }

        // The bus is reassigned only when the vacuum state changes, not every frame.
        if (_inVacuum != inVacuum)
        {
            _inVacuum = inVacuum;
            Player.Bus = inVacuum ? VacuumWorldBus : WorldBus;
        }

        var scale = AudioVolume.EffectsLevel(Math.Clamp(intensity, 0.0, 1.0) * MaxVolume);
        var targetOn = scale >= AudibleFloor;
        // Clamping keeps a negative delta from moving the envelope backwards. Even at the 0.25
        // cap, one step still completes either fade.
        var dt = Math.Clamp(deltaSeconds, 0.0, 0.25);

        if (targetOn)
        {
            // The signal level is stored only while audible, so a fade-out ramps down from the
            // last audible level.
            _signalVolume = scale;
            if (!Player.Playing)
            {
                // A stopped player restarts at zero envelope and -80 dB, so playback begins silent
                // and then rises.
                _envelope = 0d;
                Player.VolumeDb = -80f;
                Player.Play();
            }

            _envelope = Math.Min(1d, _envelope + dt / FadeInSeconds);
        }
        else
        {
            _envelope = Math.Max(0d, _envelope - dt / FadeOutSeconds);
            // An exact compare is reliable because Math.Max pins the envelope to 0d.
            if (_envelope == 0d)
            {
                Silence();
                return;
            }
        }

        var volume = _signalVolume * _envelope;
        ApplyVolume(volume);
    }

    public override void Silence()
    {
        if (Player == null)
        {
            return;
        }

        // Already silent and stopped, so skip a redundant Stop.
        if (CurrentVolume == 0d && !Player.Playing)
        {
            return;
        }

        CurrentVolume = 0d;
        _signalVolume = 0d;
        _envelope = 0d;
        Player.Stop();
        Player.VolumeDb = -80f;
    }

    public override void Shutdown()
    {
        base.Shutdown();
        _signalVolume = 0d;
        _envelope = 0d;
    }
}
