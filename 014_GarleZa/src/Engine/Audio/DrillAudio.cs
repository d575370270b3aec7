/*
 * Drives a looping drill sound from an intensity value. The value is clamped to 0–1, scaled by
 * MaxVolume, passed through AudioVolume.EffectsLevel and handed to the base ApplyVolume.
 */
using System;
using Godot;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Seamless drill hum; volume tracks drilling intensity.
/// </summary>
public partial class DrillAudio : LoopingSfxAudio
{
    private const double MaxVolume = 0.5;

    public static DrillAudio? Instance { get; private set; }
    protected override string Asset => "res://audio/drill_loop.wav";
    protected override double IdleStopSeconds => 2.0;

    public override void _Ready()
    {
        Instance = this;
        base._Ready();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Only clear the handle if no newer instance has replaced it.
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }

    public void Update(double intensity)
    {
        var linear = AudioVolume.EffectsLevel(Math.Clamp(intensity, 0.0, 1.0) * MaxVolume);
        // Levels below 0.01 are sent as exactly zero, so near-silent input is treated as silence.
        ApplyVolume(linear < 0.01 ? 0d : linear);
    }
}
