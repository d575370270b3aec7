/*
 * Plays a thruster loop whose volume follows a 0–1 intensity, ducked further as engine masking
 * grows.
 */
using Godot;

namespace GarleZa.Engine.Audio;

/// <summary>Looping reaction-control thruster voice.</summary>
public partial class RcsAudio : LoopingSfxAudio
{
    private const double MaxVolume = 0.12;
    private const double EngineMaskMaxDuck = 0.75;
    private const double EngineMaskCurvePower = 5;

    /// <summary>
    /// Instance is cleared on exit only if it still refers to this node.
    /// </summary>
    public static RcsAudio? Instance { get; private set; }

    protected override string Asset => "res://audio/rcs_loop.wav";
    protected override double IdleStopSeconds => 2;

    public override void _Ready()
    {
        Instance = this;
        base._Ready();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    public void Update(double intensity, double engineMask = 0)
    {
        var clamped = Math.Clamp(intensity, 0, 1);
        var maskAttenuation = Math.Pow(1 - Math.Clamp(engineMask, 0, 1), EngineMaskCurvePower);
        // At mask 0 the level stays 1, and at mask 1 it drops to 0.25. At mask 0.5 it is 0.5^5 =
        // 0.03125, giving 1 − 0.75 × 0.96875 ≈ 0.273.
        var maskedLevel = 1 - (EngineMaskMaxDuck * (1 - maskAttenuation));
        var level = AudioVolume.EffectsLevel(clamped * maskedLevel * MaxVolume);
        // Levels below 0.0024 are sent as exactly 0.
        ApplyVolume(level < 0.0024 ? 0 : level);
    }
}
