namespace GarleZa.Core.Bodies;

/// <summary>
/// Default bulk state for a surface liquid: density <c>ρ</c> (kg·m⁻³), temperature <c>T</c> (K), viscosity
/// (Pa·s) and a nominal heat-transfer coefficient <c>h</c> (W·m⁻²·K⁻¹). A <see cref="WaterDef"/> is resolved to
/// its figures through <see cref="For"/> and <see cref="Of"/>.
/// </summary>
public readonly record struct LiquidPreset(
    double DensityKgPerM3,
    double TemperatureK,
    double ViscosityPaS,
    double HeatTransferWPerM2K)
{
    /// <summary>
    /// Every liquid kind that has a preset, in declaration order.
    /// </summary>
    public static readonly LiquidKind[] Kinds =
    {
        LiquidKind.Water, LiquidKind.Seawater, LiquidKind.Methane, LiquidKind.Ammonia, LiquidKind.Lava,
    };

    /// <summary>
    /// Near-surface freshwater at about 15 °C: ρ = 1000 kg·m⁻³ and μ = 1.1 mPa·s. <c>h</c> = 1000 W·m⁻²·K⁻¹ is a
    /// nominal film coefficient.
    /// </summary>
    public static readonly LiquidPreset Water = new(1.0e3, 288.0, 1.1e-3, 1.0e3);

    /// <summary>
    /// Seawater: ρ = 1025 kg·m⁻³, μ = 1.1 mPa·s.
    /// </summary>
    public static readonly LiquidPreset Seawater = new(1.025e3, 288.0, 1.1e-3, 1.0e3);

    /// <summary>
    /// Liquid methane at ~94 K: ρ = 450 kg·m⁻³, μ = 0.2 mPa·s.
    /// </summary>
    public static readonly LiquidPreset Methane = new(450.0, 94.0, 0.2e-3, 400.0);

    /// <summary>
    /// Liquid ammonia at ~220 K: ρ = 680 kg·m⁻³, μ = 0.26 mPa·s.
    /// </summary>
    public static readonly LiquidPreset Ammonia = new(680.0, 220.0, 0.26e-3, 800.0);

    /// <summary>
    /// Molten silicate lava at ~1400 K: ρ = 2700 kg·m⁻³, μ = 1000 Pa·s.
    /// </summary>
    public static readonly LiquidPreset Lava = new(2.70e3, 1400.0, 1.0e3, 2.0e3);

    /// <summary>
    /// Any kind not listed here, including Water itself and any undefined enum value, resolves to
    /// Water.
    /// </summary>
    public static LiquidPreset For(LiquidKind kind) => kind switch
    {
        LiquidKind.Seawater => Seawater,
        LiquidKind.Methane => Methane,
        LiquidKind.Ammonia => Ammonia,
        LiquidKind.Lava => Lava,
        _ => Water,
    };

    /// <summary>
    /// The preset for a <see cref="WaterDef"/>: its own density, temperature, viscosity and heat transfer
    /// coefficient where set, falling back to the preset of its liquid kind for each one that is not.
    /// </summary>
    public static LiquidPreset Of(in WaterDef water)
    {
        // A missing liquid kind becomes default(LiquidKind), and For resolves that like any other
        // value.
        var preset = For(water.Liquid ?? default);
        // Density counts as unset when zero or negative (and NaN fails the test too). The other
        // three are nullable, so any value that is set is kept, zero included.
        return new LiquidPreset(
            water.Density > 0 ? water.Density : preset.DensityKgPerM3,
            water.TemperatureK ?? preset.TemperatureK,
            water.ViscosityPaS ?? preset.ViscosityPaS,
            water.HeatTransferWPerM2K ?? preset.HeatTransferWPerM2K);
    }

    /// <summary>
    /// The inverse of TryParse for the five listed kinds. Any other value serialises as the water
    /// id.
    /// </summary>
    public static string IdOf(LiquidKind kind) => kind switch
    {
        LiquidKind.Seawater => SeawaterId,
        LiquidKind.Methane => MethaneId,
        LiquidKind.Ammonia => AmmoniaId,
        LiquidKind.Lava => LavaId,
        _ => WaterId,
    };

    public static bool TryParse(string? id, out LiquidKind kind)
    {
        // A switch on a string compares ordinally and case-sensitively, so "Water" does not match.
        // A null id reaches default.
        switch (id)
        {
            case WaterId: kind = LiquidKind.Water; return true;
            case SeawaterId: kind = LiquidKind.Seawater; return true;
            case MethaneId: kind = LiquidKind.Methane; return true;
            case AmmoniaId: kind = LiquidKind.Ammonia; return true;
            case LavaId: kind = LiquidKind.Lava; return true;
            // On failure kind is still set to Water, so a caller that ignores the result gets
            // water figures.
            default: kind = LiquidKind.Water; return false;
        }
    }

    /// <summary>
    /// These must stay constants so they can be case labels. Changing one changes the serialised
    /// form in existing data.
    /// </summary>
    public const string WaterId = "water";
    public const string SeawaterId = "seawater";
    public const string MethaneId = "methane";
    public const string AmmoniaId = "ammonia";
    public const string LavaId = "lava";
}
