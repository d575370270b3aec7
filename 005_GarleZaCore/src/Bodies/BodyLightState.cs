namespace GarleZa.Core.Bodies;

/// <summary>One body's effective light for one frame.</summary>
/// <remarks>
/// <see cref="Floor"/> and <see cref="Softness"/> are the shadow floor and terminator feather.
/// </remarks>
public readonly record struct BodyLightState(
    bool Enabled,
    double AngleRad,
    double Floor,
    double Softness,
    double Strength = 1.0,
    double Lambert = 0.0,
    double Wrap = 0.0,
    bool Terminator = true)
{
    /// <summary>A flat, unlit state.</summary>
    public static BodyLightState Unlit => new(Enabled: false, AngleRad: 0.0, Floor: 1.0, Softness: 0.0, Terminator: true);
}
