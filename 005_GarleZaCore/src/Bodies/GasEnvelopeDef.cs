namespace GarleZa.Core.Bodies;

/// <summary>
/// Immutable description of a body's full-body gas envelope.
/// </summary>
public readonly struct GasEnvelopeDef
{
    /// <summary>Core radius as a fraction of the body radius.</summary>
    public double CoreRadiusFraction { get; init; }

    /// <summary>Authored one-bar temperature, kelvin.</summary>
    public double OneBarTemperatureK { get; init; }

    /// <summary>Temperature lapse (K/m).</summary>
    public double LapseKPerMetre { get; init; }

    /// <summary>Core temperature, kelvin.</summary>
    public double CoreTemperatureK { get; init; }

    /// <summary>Maximum gas mass density.</summary>
    public double MaxDensity { get; init; }
}
