namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// A complete description of how one dab/stroke is rendered. One uniform
/// parameter set covers every tool, so the options bar, the saved presets and the
/// persisted active state are all the same shape.
/// </summary>
/// <remarks>
/// Size is carried in map cells rather than screen pixels, so a brush produces the
/// same mark regardless of how far the camera is zoomed.
/// </remarks>
public sealed record BrushPreset
{
    /// <summary>Diameter or major axis, in map cells.</summary>
    public const double MinSizeCells = 0.005;
    /// <inheritdoc cref="MinSizeCells"/>
    public const double MaxSizeCells = 10.0;

    /// <summary>
    /// Spacing is a fraction of SizeCells, so at the default size of 0.5 the minimum of 0.01 puts
    /// dabs 0.005 cells apart. Clamped also uses this value as the floor for Opacity and Flow.
    /// </summary>
    public const double MinSpacing = 0.01;
    public const double MaxSpacing = 2.0;

    // identity
    public required string Id { get; init; }
    /// <summary>
    /// The display name is not part of how a brush paints, so PaintsLike blanks it along with Id.
    /// </summary>
    public required string Name { get; init; }
    public BrushShape Shape { get; init; }

    // size & geometry
    public double SizeCells { get; init; } = 0.5;
    public double Hardness { get; init; } = 1.0;           // 0 soft .. 1 hard edge
    public double Opacity { get; init; } = 1.0;            // per-dab peak, not per-stroke
    public double Flow { get; init; } = 1.0;               // accumulation: 1 - (1-a)^n over distance
    public double Spacing { get; init; } = 0.1;            // fraction of size between dabs

    // pressure / tablet
    public double PressureSize { get; init; }              // 0 ignore .. 1 full range toward MinSizeFraction
    public double PressureOpacity { get; init; }

    // velocity, -1..1: how stroke speed scales the dab size
    public double VelocitySize { get; init; }

    // taper, 0..1, at the start and end of a stroke
    public double TaperStart { get; init; }
    public double TaperEnd { get; init; }

    // grain
    public double Grain { get; init; }                     // texture per pixel
    public double Scatter { get; init; }                   // 0 line .. 1 cloud, along the path
    public double SizeJitter { get; init; }                // 0..1 fraction, per-dab uniform
    public double OpacityJitter { get; init; }

    // nib geometry (ignored by round/square/spray)
    public double NibAngleDeg { get; init; } = 45.0;
    /// <summary>
    /// Clamped keeps this ratio at 0.05 or more. A ratio of 1.0 gives a nib as wide as it is long.
    /// </summary>
    public double NibRatio { get; init; } = 0.3;           // short axis / long axis

    /// <summary>Smallest size a dab can shrink to under pressure/velocity, as a
    /// fraction of SizeCells. Keeps pressure and velocity from making dabs vanish.</summary>
    public double MinSizeFraction { get; init; } = 0.06;

    /// <summary>
    /// True for the stock presets. Not part of how a brush paints, so
    /// <see cref="PaintsLike"/> ignores it.
    /// </summary>
    public bool BuiltIn { get; init; }

    /// <summary>
    /// Record equality compares every property, so a property added later counts here
    /// automatically. A new field that does not affect painting must be blanked in both
    /// with-expressions as well.
    /// </summary>
    public bool PaintsLike(BrushPreset other) =>
        this with { Id = "", Name = "", BuiltIn = false } ==
        other with { Id = "", Name = "", BuiltIn = false };

    /// <summary>
    /// Clamp every control to its legal range; the nib angle wraps into [0, 180).
    /// </summary>
    public BrushPreset Clamped() => this with
    {
        SizeCells = Math.Clamp(SizeCells, MinSizeCells, MaxSizeCells),
        Hardness = Math.Clamp(Hardness, 0.0, 1.0),
        Opacity = Math.Clamp(Opacity, MinSpacing, 1.0),
        Flow = Math.Clamp(Flow, MinSpacing, 1.0),
        Spacing = Math.Clamp(Spacing, MinSpacing, MaxSpacing),
        PressureSize = Math.Clamp(PressureSize, 0.0, 1.0),
        PressureOpacity = Math.Clamp(PressureOpacity, 0.0, 1.0),
        VelocitySize = Math.Clamp(VelocitySize, -1.0, 1.0),
        TaperStart = Math.Clamp(TaperStart, 0.0, 1.0),
        TaperEnd = Math.Clamp(TaperEnd, 0.0, 1.0),
        Grain = Math.Clamp(Grain, 0.0, 1.0),
        Scatter = Math.Clamp(Scatter, 0.0, 1.0),
        SizeJitter = Math.Clamp(SizeJitter, 0.0, 1.0),
        OpacityJitter = Math.Clamp(OpacityJitter, 0.0, 1.0),
        NibAngleDeg = ((NibAngleDeg % 180.0) + 180.0) % 180.0,
        NibRatio = Math.Clamp(NibRatio, 0.05, 1.0),
        MinSizeFraction = Math.Clamp(MinSizeFraction, 0.0, 1.0),
    };
}

/// <summary>
/// The built-in brush presets. Ids are stable protocol strings — a client's active
/// brush is named by id, so renaming one breaks every session that had it selected.
/// </summary>
public static class StockBrushes
{
    /// <summary>
    /// A null or unknown id yields null despite the non-nullable return type, so callers must check
    /// the result before using it.
    /// </summary>
    public static BrushPreset TryById(string? id)
    {
        if (id is null) return null!;
        // The first match in All wins, so each id must appear only once.
        foreach (BrushPreset b in All) if (b.Id == id) return b;
        return null!;
    }

    /// <summary>
    /// Spacing 0.08 of a 0.5-cell size puts dabs 0.04 cells apart.
    /// </summary>
    public static readonly BrushPreset HardRound = new()
    {
        Id = "hard_round", Name = "Hard round", BuiltIn = true, Shape = BrushShape.Round,
        SizeCells = 0.5, Hardness = 1.0, Opacity = 1.0, Flow = 1.0, Spacing = 0.08
    };

    /// <summary>
    /// Pressure shapes the width, speed scales the size, and both ends of the
    /// stroke taper.
    /// </summary>
    public static readonly BrushPreset InkPen = new()
    {
        Id = "ink_pen", Name = "Ink pen", BuiltIn = true, Shape = BrushShape.Round,
        SizeCells = 0.25, Hardness = 0.95, Opacity = 1.0, Flow = 1.0, Spacing = 0.06,
        PressureSize = 0.75, VelocitySize = -0.45,
        TaperStart = 0.2, TaperEnd = 0.35,
        MinSizeFraction = 0.12,
    };

    /// <summary>
    /// At 0.12 cells with spacing 0.05, dabs land 0.006 cells apart, so the grain reads as a
    /// continuous line.
    /// </summary>
    public static readonly BrushPreset Pencil = new()
    {
        Id = "pencil", Name = "Pencil", BuiltIn = true, Shape = BrushShape.Round,
        SizeCells = 0.12, Hardness = 0.55, Opacity = 0.95, Flow = 0.4, Spacing = 0.05,
        PressureSize = 0.4, PressureOpacity = 0.7,
        Grain = 0.75, TaperStart = 0.05, TaperEnd = 0.05,   // shallow tapers so short strokes still read as lifted at both ends
    };

    public static readonly BrushPreset Marker = new()
    {
        Id = "marker", Name = "Marker", BuiltIn = true, Shape = BrushShape.Nib,
        SizeCells = 0.6, Hardness = 0.85, Opacity = 0.9, Flow = 0.45, Spacing = 0.08,
        NibAngleDeg = 35.0, NibRatio = 0.5,
        PressureOpacity = 0.25,
    };

    /// <summary>
    /// Spacing 0.03 of 0.7 is 0.021 cells, dense enough that the thin nib edge stays unbroken.
    /// </summary>
    public static readonly BrushPreset Calligraphy = new()
    {
        Id = "calligraphy", Name = "Calligraphy", BuiltIn = true, Shape = BrushShape.Nib,
        SizeCells = 0.7, Hardness = 1.0, Opacity = 1.0, Flow = 1.0, Spacing = 0.03,
        NibAngleDeg = 45.0, NibRatio = 0.22,
        PressureSize = 0.3,
    };

    public static readonly BrushPreset SoftBrush = new()
    {
        Id = "soft_brush", Name = "Soft brush", BuiltIn = true, Shape = BrushShape.Round,
        SizeCells = 1.2, Hardness = 0.25, Opacity = 1.0, Flow = 0.5, Spacing = 0.12,
        PressureSize = 0.5, PressureOpacity = 0.5,
    };

    /// <summary>
    /// With hardness 0 and flow 0.12, coverage builds up only over repeated passes.
    /// </summary>
    public static readonly BrushPreset Airbrush = new()
    {
        Id = "airbrush", Name = "Airbrush", BuiltIn = true, Shape = BrushShape.Round,
        SizeCells = 2.5, Hardness = 0.0, Opacity = 1.0, Flow = 0.12, Spacing = 0.14,
        PressureOpacity = 0.85,
    };

    public static readonly BrushPreset Chalk = new()
    {
        Id = "chalk", Name = "Chalk", BuiltIn = true, Shape = BrushShape.Square,
        SizeCells = 0.8, Hardness = 0.6, Opacity = 1.0, Flow = 0.6, Spacing = 0.12,
        Grain = 0.9, Scatter = 0.04, PressureOpacity = 0.4, SizeJitter = 0.1,
    };

    public static readonly BrushPreset Chisel = new()
    {
        Id = "chisel", Name = "Chisel tip", BuiltIn = true, Shape = BrushShape.Square,
        SizeCells = 0.5, Hardness = 1.0, Opacity = 1.0, Flow = 1.0, Spacing = 0.04,
    };

    public static readonly BrushPreset SprayPaint = new()
    {
        Id = "spray_paint", Name = "Spray paint", BuiltIn = true, Shape = BrushShape.Spray,
        SizeCells = 2.0, Hardness = 1.0, Opacity = 1.0, Flow = 0.35, Spacing = 0.06,
        PressureOpacity = 0.6, OpacityJitter = 0.3,
    };

    /// <summary>
    /// Spacing 0.6 of 0.35 is 0.21 cells, so the dabs land as separate drops.
    /// </summary>
    public static readonly BrushPreset Splatter = new()
    {
        Id = "splatter", Name = "Splatter", BuiltIn = true, Shape = BrushShape.Round,
        SizeCells = 0.35, Hardness = 0.9, Opacity = 1.0, Flow = 0.9, Spacing = 0.6,
        Scatter = 0.9, SizeJitter = 0.8, OpacityJitter = 0.4,
    };

    public static readonly BrushPreset Weathering = new()
    {
        Id = "weathering", Name = "Weathering", BuiltIn = true, Shape = BrushShape.Round,
        SizeCells = 1.5, Hardness = 0.15, Opacity = 0.7, Flow = 0.12, Spacing = 0.15,
        Grain = 1.0, Scatter = 0.15, OpacityJitter = 0.5, PressureOpacity = 0.6,
    };

    /// <summary>
    /// Static initializers run in textual order. This list must stay below the presets, or it would
    /// capture nulls.
    /// </summary>
    public static readonly IReadOnlyList<BrushPreset> All =
    [
        HardRound, InkPen, Pencil, Marker, Calligraphy, SoftBrush,
        Airbrush, Chalk, Chisel, SprayPaint, Splatter, Weathering,
    ];
}
