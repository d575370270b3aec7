namespace GarleZa.Core.Bodies;

/// <summary>Surface radiation balance parameters of a body.</summary>
public sealed record BodyRadiation
{
    /// <summary>Fraction of incoming radiation scattered without surface thermalization.</summary>
    public double BondAlbedo { get; init; } = 0.10;

    /// <summary>Surface/atmosphere infrared emissivity of the radiating layer, at most unity.</summary>
    public double InfraredEmissivity { get; init; } = 0.95;

    /// <summary>Observed global mean surface temperature at the surface, optional.</summary>
    public double? SurfaceTemperatureK { get; init; }

    /// <summary>Night-side temperature, in kelvin.</summary>
    public double NightTemperatureK { get; init; } = 2.725;

    /// <summary>Global mean geothermal/absorbed internal source added to the stellar flux.</summary>
    public double InternalHeatFluxWPerM2 { get; init; }

    /// <summary>Optional outgoing infrared flux, in W/m².</summary>
    public double? OutgoingInfraredWPerM2 { get; init; }

    /// <summary>Altitude above the surface at which the outgoing flux is emitted.</summary>
    public double EmissionAltitudeMetres { get; init; }
}
