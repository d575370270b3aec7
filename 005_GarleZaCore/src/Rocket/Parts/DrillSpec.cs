namespace GarleZa.Core.Rocket.Parts;

/// <summary>A terrain drill: the width it cuts, how fast, and its power draw.</summary>
public sealed class DrillSpec
{
    public double WidthMetres { get; init; } = 0.6;
    public double RateMetresPerSecond { get; init; } = 0.15;
    public double PowerDrawKw { get; init; } = 2.0;
}
