namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// One point of a solid motor's thrust profile: <see cref="BurnedFraction"/> (0..1 through the
/// burn) and the thrust <see cref="Multiplier"/> at that point. Points may be listed in any order;
/// <see cref="SolidThrustCurve"/> sorts them and normalizes the profile, so a preset shape's
/// raw multipliers need not average exactly 1.
/// </summary>
public readonly record struct ThrustCurvePoint(double BurnedFraction, double Multiplier);
