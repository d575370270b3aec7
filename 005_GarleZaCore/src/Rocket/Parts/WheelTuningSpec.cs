namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Rover-wheel tuning knobs, carried inside GridPart.Override.CustomFields["rover2.wheelSpec"]. Every property
/// is a nullable override so the JSON/CustomFields value stays sparse — a part with no tuning block, or with any
/// given field omitted, keeps the default for that knob.
/// </summary>
public sealed record WheelTuningSpec
{
    /// <summary>
    /// Wheel-rim peak surface speed on level ground. Null keeps the default.
    /// </summary>
    public double? TargetSpeedMetresPerSec { get; init; }

    /// <summary>
    /// m/s² cap on how fast the wheels are allowed to change surface speed — the rover's grip / tire-friction
    /// model. Lets each wheel type tune its own launch feel. Null keeps the default.
    /// </summary>
    public double? MaxDriveAccel { get; init; }

    /// <summary>
    /// Axle damper ratio in [0, 1]; 1 is critical damping. This is what bleeds off a braked/coasting wheel's
    /// spin instead of letting it keep cruising. Null keeps the default.
    /// </summary>
    public double? DampingRatio { get; init; }
}
