namespace GarleZa.Core.Galaxy;

/// <summary>
/// Optional source evidence for a star. A value is applied only when authored;
/// the ordinary catalogue row remains the exact source for fields it omits.
/// </summary>
public sealed record StellarOverride
{
    public string? SpectralType { get; init; }
    public double? TemperatureK { get; init; }
    public double? RadiusSolar { get; init; }
    public double? MassSolar { get; init; }
    public double? LuminositySolar { get; init; }

    /// Exact additional star/companion soft-SOI distance, in light-years.
    /// Centre/parent SOIs remain the independent hard gravity boundary.
    public double? SoiLightYears { get; init; }

    /// <summary>
    /// An override holding only an SOI is not empty, but ChangesStar is false for it.
    /// </summary>
    public bool IsEmpty =>
        SpectralType == null && TemperatureK == null && RadiusSolar == null &&
        MassSolar == null && LuminositySolar == null && SoiLightYears == null;

    /// True when a physical input is present (not merely an explicit SOI).
    public bool ChangesStar =>
        SpectralType != null || TemperatureK != null || RadiusSolar != null ||
        MassSolar != null || LuminositySolar != null;

    /// Pure result of applying this authored source delta to one already complete star.
    public StellarParameters ApplyTo(StellarParameters star)
    {
        var mass = MassSolar ?? star.MassSolar;
        var radius = RadiusSolar ?? star.RadiusSolar;
        var temperature = TemperatureK ?? star.TemperatureK;
        var spectral = SpectralType ?? star.SpectralType;
        var result = star with
        {
            SpectralType = spectral,
            TemperatureK = temperature,
            RadiusSolar = radius,
            MassSolar = mass,
        };
        // Luminosity is never derived from a changed mass, radius or temperature. It keeps the
        // star's value unless it is authored.
        result = result with { LuminositySolar = LuminositySolar ?? star.LuminositySolar };
        // A black hole has no opaque luminous mass-radius-temperature contract.
        // A temperature-only observer override keeps its authored compact class.
        result = result with { Class = star.Class == StellarClass.BlackHole ? StellarClass.BlackHole :
            MassSolar != null || RadiusSolar != null ?
                StellarParameters.Classify(mass, radius, temperature, spectral) : star.Class };
        return result;
    }

    /// Explicit visitor precedence; later known values replace earlier ones.
    public StellarOverride Then(StellarOverride? later)
    {
        // This returns this same instance, not a copy.
        if (later == null)
            return this;
        // Each field takes the later value when it is set. For example, {Mass=2, Temp=5000} then
        // {Temp=6000} gives {Mass=2, Temp=6000}, and a null in the later override never clears an
        // earlier value.
        return new StellarOverride
        {
            SpectralType = later.SpectralType ?? SpectralType,
            TemperatureK = later.TemperatureK ?? TemperatureK,
            RadiusSolar = later.RadiusSolar ?? RadiusSolar,
            MassSolar = later.MassSolar ?? MassSolar,
            LuminositySolar = later.LuminositySolar ?? LuminositySolar,
            SoiLightYears = later.SoiLightYears ?? SoiLightYears,
        };
    }
}
