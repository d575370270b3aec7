using System.Runtime.CompilerServices;

namespace GarleZa.Engine.Audio;

/// <summary>Pure gain arithmetic shared by every audio mix (Rules P-Core / P-Sound).</summary>
internal static class AudioGain
{
    public const float SilentDb = -80;
    const double SilentLinear = 0.0001, ChangeThreshold = 0.005;

    /// <summary>
    /// A negative applied gain always counts as changed. Crossing the silent threshold counts as
    /// changed even when the step is below 0.005.
    /// </summary>
    public static bool HasChanged(double applied, double target) =>
        applied < 0 || applied <= SilentLinear != target <= SilentLinear
        || Math.Abs(target - applied) >= ChangeThreshold;

    /// <summary>Moves one healthy gain towards its target within a direction-specific time constant.</summary>
    public static double Slew(
        double current, double target, double deltaSeconds,
        double riseSeconds, double fallSeconds)
    {
        // The slew is linear: a full 0 to 1 swing takes riseSeconds or fallSeconds. The result
        // never overshoots the target.
        var rate = deltaSeconds / (target > current ? riseSeconds : fallSeconds);
        return target > current ? Math.Min(target, current + rate) : Math.Max(target, current - rate);
    }

    public static float ToDb(double linear) =>
        // 1e-4 is exactly -80 dB, so the clamp boundary maps back to the silence floor.
        linear <= SilentLinear ? SilentDb : (float)(20 * Math.Log10(linear));
}
