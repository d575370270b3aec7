using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Cross-cutting animation clock for shader-side motion. Each <see cref="Advance"/> call writes the
/// global shader parameters <c>warp_time</c>, <c>star_time</c> and <c>plume_boil</c>.
/// <see cref="DevFrozen"/> forces <see cref="TimeScale"/> to zero, which freezes the clock.
/// </summary>
public static class VisualClock
{
    private static double _time;
    /// <summary>
    /// The running clock in seconds, rolled over at one hour so 32-bit float precision stays usable
    /// in the shaders.
    /// </summary>
    public static double ElapsedSeconds => _time;
    private const double RolloverSeconds = 3600.0;

    /// <summary>Upper bound applied to <see cref="WarpRate"/> when advancing <c>star_time</c>.</summary>
    public const double StarWarpCap = 8.0;

    private static readonly StringName SnWarpTime = "warp_time";
    private static readonly StringName SnPlumeBoil = "plume_boil";
    private static readonly StringName SnStarTime = "star_time";

    public static double WarpRate { get; set; } = 1.0;

    /// <summary>NaN until first set.</summary>
    public static double BeamSeconds { get; set; } = double.NaN;

    /// <summary>
    /// While non-null, <c>star_time</c> holds THIS value instead of advancing the warped clock.
    /// </summary>
    public static double? HeldStarSeconds { get; set; }

    private static double _starTime;
    /// <summary><c>star_time</c>: the warped clock, advanced by the wall delta × clamped <see cref="WarpRate"/>.</summary>
    public static double StarSeconds => _starTime;

    /// <summary>
    /// Only warp_time and the plume_boil gate use TimeScale.
    /// </summary>
    public static double TimeScale { get => DevFrozen ? 0.0 : _timeScale; set => _timeScale = value; }
    private static double _timeScale = 1.0;
    public static bool DevFrozen { get; set; }

    public static void Advance(double wallDelta)
    {
        // Zeroing the delta also stops star_time, which advances by wallDelta and ignores
        // TimeScale; a zero TimeScale alone leaves the star clock running.
        if (DevFrozen) wallDelta = 0;
        // With non-negative deltas this stays in [0, 3600): 3599.5 + 1.0 wraps to 0.5.
        _time = (_time + wallDelta * TimeScale) % RolloverSeconds;
        RenderingServer.GlobalShaderParameterSet(SnWarpTime, ((float)_time));

        // Negative rates stop the star clock rather than reversing it, and anything above 8 runs
        // at 8.
        double rate = Math.Clamp(WarpRate, 0, StarWarpCap);
        // The held value overwrites _starTime, so when the hold is released the clock resumes from
        // that value. The held value is wrapped at one hour as well.
        _starTime = (HeldStarSeconds ?? (_starTime + wallDelta * rate)) % RolloverSeconds;
        RenderingServer.GlobalShaderParameterSet(SnStarTime, ((float)_starTime));

        // Paused frames skip; the previous value persists.
        if (wallDelta * TimeScale > 0)
            RenderingServer.GlobalShaderParameterSet(SnPlumeBoil,
                new Vector2(GD.Randf(), GD.Randf()));
    }
}
