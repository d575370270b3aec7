/*
 * Computes a green or red tint that fades out over the last part of a toggle flash, based on the
 * seconds left.
 */
namespace GarleZa.Engine;

public static class EngineToggleFlashStyle
{
    public const double DurationSeconds = 1.0;

    private const double HoldSeconds = 0.3;
    private const float PeakAlpha = 0.7f;
    private static readonly Godot.Color Enabled = new(0.3f, 1.0f, 0.3f, 1.0f);
    private static readonly Godot.Color Disabled = new(1.0f, 0.3f, 0.3f, 1.0f);

    public static Godot.Color Modulate(bool enabled, double remainingSeconds)
    {
        var baseColor = enabled ? Enabled : Disabled;
        // Alpha stays at 0.7 while at least 0.7 seconds remain, then falls linearly to zero; for
        // example, 0.35 seconds left gives 0.5 × 0.7 = 0.35.
        var alpha = PeakAlpha * (float)System.Math.Clamp(remainingSeconds / 0.7, 0, 1);
        return new Godot.Color(baseColor.R, baseColor.G, baseColor.B, alpha);
    }
}
