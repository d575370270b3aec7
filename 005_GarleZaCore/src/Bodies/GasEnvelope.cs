namespace GarleZa.Core.Bodies;

/// <summary>A live body's gas envelope, built from its <see cref="GasEnvelopeDef"/> at the body's scale.</summary>
public sealed class GasEnvelope
{
    /// <summary>Radius of the solid core below the gas, metres from the centre.</summary>
    public double CoreRadius { get; init; }

    /// <summary>Temperature at the one-bar level, kelvin.</summary>
    public double OneBarTemperatureK { get; init; }

    /// <summary>Warming per metre below the one-bar level, K/m.</summary>
    public double LapseKPerMetre { get; init; }

    /// <summary>The hottest the envelope gets, at depth, kelvin.</summary>
    public double CoreTemperatureK { get; init; }

    /// <summary>Largest gas mass density, kg/m³.</summary>
    public double MaxDensity { get; init; }

    /// <summary>
    /// The gas temperature <paramref name="radius"/> metres from the centre, where the one-bar level
    /// lies at <paramref name="oneBarRadius"/>: the one-bar value at and above it, warming with depth
    /// below it up to <see cref="CoreTemperatureK"/>.
    /// </summary>
    public double AmbientTemperatureAt(double radius, double oneBarRadius)
    {
        double depth = Math.Max(0, oneBarRadius - radius);
        return Math.Min(CoreTemperatureK, OneBarTemperatureK + LapseKPerMetre * depth);
    }
}
