namespace GarleZa.Core.Bodies;

/// <summary>
/// A body's atmosphere. Airless bodies do not author this struct.
/// </summary>
public readonly struct AtmosphereDef
{
    /// <summary>Optional atmosphere profile.</summary>
    public AtmosphereProfile? Profile { get; init; }

    public double SurfaceDensity { get; init; }      // kg/m³ at the surface
    public double BuoyancyMultiplier { get; init; } = 1;

    /// <summary>True → the atmosphere is breathable.</summary>
    public bool Breathable { get; init; }

    /// <summary>E-folding length H (m): ρ(altitude) = ρ_surface·e^(−altitude/H).</summary>
    public double ScaleHeight { get; init; }

    /// <summary>Sea level + TopAltitude is this body's atmosphere ceiling.</summary>
    public double TopAltitude { get; init; }

    /// <summary>Optional entry effects configuration.</summary>
    public EntryFxConfig? EntryFx { get; init; }

    /// <summary>Optional authored surface pressure. ResolvedSurfacePressure(g) selects
    /// this value over the derived product.</summary>
    public double? SurfacePressure { get; init; }

    /// <summary>Compact scaling mode of the atmosphere.</summary>
    public AtmosphereCompactScaling CompactScaling { get; init; } = AtmosphereCompactScaling.Auto;

    public double AltitudeScale { get; init; } = 1;

    /// <summary>
    /// This constructor is declared so that new AtmosphereDef { ... } runs the property
    /// initializers, which set BuoyancyMultiplier and AltitudeScale to 1 and CompactScaling to
    /// Auto. default(AtmosphereDef) skips them and leaves 0.
    /// </summary>
    public AtmosphereDef()
    {
    }

    public AtmosphereDef(double surfaceDensity, double scaleHeight, double topAltitude)
    {
        SurfaceDensity = surfaceDensity;
        ScaleHeight = scaleHeight;
        TopAltitude = topAltitude;
    }

    /// <summary>Surface pressure: the authored value when present, else
    /// SurfaceDensity × g × H, or 0 when that is not finite and positive.</summary>
    public double ResolvedSurfacePressure(double surfaceGravity)
    {
        // An authored value is returned as is, with no finiteness or sign check.
        if (SurfacePressure is double authored) return authored;
        var pressure = SurfaceDensity * surfaceGravity * ScaleHeight;
        // Example: 1.225 × 9.81 × 8500 ≈ 102145. NaN, infinity, zero and negative products all
        // resolve to 0.
        return double.IsFinite(pressure) && pressure > 0 ? pressure : 0;
    }
}
