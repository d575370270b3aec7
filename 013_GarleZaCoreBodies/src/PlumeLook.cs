namespace GarleZa.Core.Bodies;

/// <summary>
/// One plume style, in real metres.
/// </summary>
public sealed record PlumeLook
{
    /// <summary>
    /// FromLegacy clamps legacy heights to this same 100 to 2,000,000 m range using its own
    /// literals, so keep them in step.
    /// </summary>
    public const double MinHeightMetres = 100;

    public const double MaxHeightMetres = 2_000_000;
    public const double MaxVentWidthMetres = 500_000;
    public const double MaxDriftHeights = 30;
    public const double MinRiseSeconds = 0.5;
    public const double MaxRiseSeconds = 120;

    public const double MinWidthShare = 0.01;

    /// <summary>Glow at or above which a vent line as wide as the plume is tall counts as a hot fissure.</summary>
    public const float HotFissureGlow = 0.8f;

    public double HeightMetres { get; init; } = 85_000;
    public double WidthMetres { get; init; } = 280_000;

    // Length of the vent line at the base.
    public double VentWidthMetres { get; init; }

    // Positive downstream.
    public double DriftMetres { get; init; }

    // ARGB.
    public uint Color { get; init; } = 0xFFDBE8F2;
    public uint CanopyColor { get; init; } = 0xFFD9ECF5;
    public uint GlowColor { get; init; } = 0xFFFFD08A;
    public uint DepositColor { get; init; } = 0xFFF4F7F9;

    public float Opacity { get; init; } = 0.6f;
    public float Canopy { get; init; } = 0.5f;
    /// <summary>
    /// Zero by default; at 0.8 or more, with a vent line at least as wide as the plume is tall, the
    /// look counts as a hot fissure.
    /// </summary>
    public float Glow { get; init; }
    public float Deposit { get; init; }
    public float Filaments { get; init; } = 0.3f;
    public float Turbulence { get; init; } = 0.4f;
    public float Escape { get; init; }
    public float Pulse { get; init; } = 0.15f;

    /// <summary>How long the column takes to climb its own height.</summary>
    public double RiseSeconds { get; init; } = 8;

    /// <summary>Widest a plume of the given height and vent line can be.</summary>
    public static double MaxWidthFor(double heightMetres, double ventWidthMetres) => 4 * heightMetres + ventWidthMetres;

    /// <summary>
    /// Half-angle of the widest cross-section, from the spread beyond the vent line.
    /// 0 when the height is not positive.
    /// </summary>
    public double SpreadHalfAngleRad =>
        !(HeightMetres > 0) ? 0
        : 0.5 * Math.Asin(Math.Clamp(Math.Max(0, WidthMetres - VentWidthMetres) * 0.5 / (2 * HeightMetres), 0, 1));

    /// <summary>
    /// How far past the axis any part of the plume can sit: half the wider of the
    /// cross-section and the vent line, plus the drift.
    /// </summary>
    public double HalfReachMetres => Math.Max(WidthMetres, VentWidthMetres) * 0.5 + Math.Abs(DriftMetres);

    /// <summary>
    /// A strongly glowing vent line at least as wide as the plume is tall.
    /// </summary>
    public bool IsHotFissure => Glow >= HotFissureGlow && VentWidthMetres >= HeightMetres;

    /// <summary>
    /// Zero opacity still passes when Glow is positive. Vent width, drift, colours and rise time
    /// are not checked.
    /// </summary>
    public bool IsDrawable =>
        double.IsFinite(HeightMetres) && HeightMetres > 0 &&
        double.IsFinite(WidthMetres) && WidthMetres > 0 &&
        float.IsFinite(Opacity) && (Opacity > 0 || Glow > 0);  // a fissure has no column to fill

    /// <summary>
    /// Only lengths scale; colours, strengths and RiseSeconds stay. Factor 0.5 on the defaults
    /// gives 42,500 m by 140,000 m. A negative factor flips drift and leaves the look undrawable.
    /// </summary>
    public PlumeLook Scaled(double factor) => this with
    {
        HeightMetres = HeightMetres * factor,
        WidthMetres = WidthMetres * factor,
        VentWidthMetres = VentWidthMetres * factor,
        DriftMetres = DriftMetres * factor,
    };
}
