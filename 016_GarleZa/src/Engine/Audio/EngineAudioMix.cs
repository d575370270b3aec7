/*
 * Lowers ion-engine sound to 5% while a conventional engine fires, and slews the applied gain
 * between that level and full.
 */
namespace GarleZa.Engine.Audio;

/// <summary>Pure 3D source-ducking rule for engines whose throat does not contain combustion.</summary>
public static class EngineAudioMix
{
    public const double IonUnderConventionalGain = 0.05;
    public const double IonDuckFadeSeconds = 0.12;
    public const double IonRestoreFadeSeconds = 0.3;

    public static double IonTargetGain(bool conventionalEngineFiring)
        => conventionalEngineFiring ? IonUnderConventionalGain : 1;

    public static double AdvanceIonDominanceGain(
        double current, bool conventionalEngineFiring, double deltaSeconds)
    {
        var target = IonTargetGain(conventionalEngineFiring);
        current = double.IsFinite(current) ? Math.Clamp(current, 0, 1) : target;
        // Rise uses the restore constant and fall uses the duck constant. Going from 1 down to
        // 0.05 takes 0.95 × 0.12 ≈ 0.11 s, and coming back takes about 0.29 s.
        return !double.IsFinite(deltaSeconds) || deltaSeconds <= 0
            ? current
            : AudioGain.Slew(current, target, deltaSeconds,
                IonRestoreFadeSeconds, IonDuckFadeSeconds);
    }
}
