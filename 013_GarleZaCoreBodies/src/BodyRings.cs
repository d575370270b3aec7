namespace GarleZa.Core.Bodies;

/// <summary>
/// Ring geometry and tilt for one body.
/// </summary>
/// <remarks>
/// The radii are surface-radius fractions. When both are null the ring falls
/// back to its layers and then to the historical defaults. The tilt is the
/// opening angle from edge-on to face-on; <see cref="TiltSquash"/> gives the
/// projected vertical squash of that tilt.
/// </remarks>
public sealed class BodyRings
{
    /// <summary>
    /// Default opening angle in degrees.
    /// </summary>
    public const double DefaultTiltDeg = 25;

    /// <summary>
    /// Default overall ring alpha.
    /// </summary>
    public const double DefaultOpacity = 1.0;

    public const double DefaultDetail = 0.5;
    public const double DefaultShadowStrength = 0.85;

    /// <summary>The historical squash factor, used for a non-finite squash.</summary>
    public const double LegacyDefaultSquash = 0.35;

    /// <summary>Historical ring geometry when nothing else supplies it.</summary>
    public const double FallbackInner = 1.2;
    public const double FallbackOuter = 2.3;

    /// <summary>
    /// Ordered ring layers. Their union spans the body's drawn footprint when
    /// no explicit radii are set.
    /// </summary>
    public IReadOnlyList<BodyRingBand> Bands { get; init; } = Array.Empty<BodyRingBand>();

    /// <summary>
    /// Opening angle in degrees, from edge-on (0°, a line on the horizon) to
    /// face-on (90°, a full annulus). Must lie in <c>[0, 90]</c>.
    /// </summary>
    public double TiltDeg { get; init; } = DefaultTiltDeg;

    /// <summary>
    /// Yaw of the ring about the planet's vertical, in degrees. Must be a number.
    /// </summary>
    public double RotationDeg { get; init; }

    /// <summary>Overall ring alpha. Must lie in <c>[0, 1]</c>.</summary>
    public double Opacity { get; init; } = DefaultOpacity;

    public double Detail { get; init; } = DefaultDetail;

    /// <summary>Global alpha multiplier for the body-shadow dim. Must lie in <c>[0, 1]</c>.</summary>
    public double ShadowStrength { get; init; } = DefaultShadowStrength;

    /// <summary>Optional inner and outer edges, as fractions of the surface radius.</summary>
    public double? InnerRadiusFraction { get; init; }
    public double? OuterRadiusFraction { get; init; }

    /// <summary>
    /// Optional band profile file.
    /// </summary>
    public string? ProfileFile { get; init; }

    /// <summary>The ring's own seed.</summary>
    public int Seed { get; init; }

    /// <summary>Optional fade start in pixels; must be more than zero when set.</summary>
    public double? FadeStartPixels { get; init; }

    /// <summary>Optional fade end in pixels; must be larger than the fade start when both are set.</summary>
    public double? FadeEndPixels { get; init; }

    /// <summary>Whether the ring is drawn as a dust disk.</summary>
    public bool DustDisk { get; init; }

    /// <summary>
    /// A blank or whitespace-only path counts as no file.
    /// </summary>
    public bool HasProfileFile => !string.IsNullOrWhiteSpace(ProfileFile);
    /// <summary>
    /// Explicit radii alone do not count as content.
    /// </summary>
    public bool HasContent => HasProfileFile || Bands.Count > 0;

    /// <summary>
    /// The span the authored ring occupies, whichever of the explicit
    /// radii, the layers or the fallback supplied it.
    /// </summary>
    public double ResolvedInner => InnerRadiusFraction is double i && double.IsFinite(i)
        ? i
        : Bands.Count == 0
            ? FallbackInner
            : Bands.Min(b => b.InnerRadiusFraction);

    /// <summary>
    /// Inner and outer resolve on their own. An explicit inner of 1.5 with bands spanning 1.2 to
    /// 2.6 gives 1.5 to 2.6. With nothing set, the result is 1.2 to 2.3.
    /// </summary>
    public double ResolvedOuter => OuterRadiusFraction is double o && double.IsFinite(o)
        ? o
        : Bands.Count == 0
            ? FallbackOuter
            : Bands.Max(b => b.OuterRadiusFraction);

    /// <summary>
    /// The projected vertical/horizontal width factor of a uniformly tilted disk:
    /// <c>sin(TiltDeg)</c>, with the tilt clamped to <c>[0, 90]</c>.
    /// </summary>
    public double TiltSquash => Math.Sin(Math.Clamp(TiltDeg, 0, 90) * Math.PI / 180);

    /// <summary>
    /// No wrapping. Any finite degree count converts, e.g. 90 gives pi/2.
    /// </summary>
    public double RotationRad => RotationDeg * Math.PI / 180;

    /// <summary>
    /// Converts a compressed-width scalar (0–1) to a tilt in degrees:
    /// <c>asin(squash)</c>. A non-finite squash reads as <see cref="LegacyDefaultSquash"/>.
    /// </summary>
    public static double SquashToDegrees(double squash) =>
        Math.Asin(Math.Clamp(double.IsFinite(squash) ? squash : LegacyDefaultSquash, 0, 1)) * 180 / Math.PI;

    /// <summary>The first problem, or null.</summary>
    public (string Field, string Reason)? Issue()
    {
        // Relational patterns fail for NaN, so each range check here also rejects NaN. The default
        // 25 degrees gives a squash of sin 25 = about 0.42. The legacy 0.35 squash converts to
        // about 20.5 degrees.
        if (TiltDeg is not (>= 0 and <= 90)) return ("tiltDeg", "must be between 0 and 90");
        if (!double.IsFinite(RotationDeg)) return ("rotationDeg", "must be a number");
        if (Opacity is not (>= 0 and <= 1)) return ("opacity", "must be between 0 and 1");
        if (Detail is not (>= 0 and <= 1)) return ("detail", "must be between 0 and 1");
        if (ShadowStrength is not (>= 0 and <= 1)) return ("shadowStrength", "must be between 0 and 1");
        // The accepted range is (0, MaximumRadius], so infinity fails too.
        if (InnerRadiusFraction is double inner && inner is not (> 0 and <= MaximumRadius))
            return ("innerRadius", "must be more than zero");
        if (OuterRadiusFraction is double outer && outer is not (> 0 and <= MaximumRadius))
            return ("outerRadius", "must be more than zero");
        // Checked only when both are set. Equal radii fail.
        if (InnerRadiusFraction is double i2 && OuterRadiusFraction is double o2 && !(o2 > i2))
            return ("outerRadius", "must be larger than innerRadius");
        if (FadeStartPixels is double fadeStart && (fadeStart <= 0 || !double.IsFinite(fadeStart)))
            return ("fadeStartPixels", "must be more than zero");
        if (FadeEndPixels is double fadeEnd && (fadeEnd <= 0 || !double.IsFinite(fadeEnd)))
            return ("fadeEndPixels", "must be more than zero");
        // Compared only when both are set. Equal values fail.
        if (FadeStartPixels is double fs && FadeEndPixels is double fe && fe <= fs)
            return ("fadeEndPixels", "must be larger than fadeStartPixels");
        // The count is checked before the loop, so at most 64 bands are ever walked.
        if (Bands.Count > MaximumLayers) return ("layers", $"may have at most {MaximumLayers} entries");
        // The first failing band is reported, with a path like "layers[2].inner".
        for (var i = 0; i < Bands.Count; i++)
        {
            var band = Bands[i];
            var at = $"layers[{i}]";
            if (band.InnerRadiusFraction is not (> 0 and <= MaximumRadius))
                return (at + ".inner", "must be more than zero");
            // The comparisons are negated so that a NaN outer edge fails.
            if (!(band.OuterRadiusFraction > band.InnerRadiusFraction) || !(band.OuterRadiusFraction <= MaximumRadius))
                return (at + ".outer", "must be larger than inner");
            if (band.Alpha is not (>= 0 and <= 1)) return (at + ".opacity", "must be between 0 and 1");
            if (band.Ringlets is not (>= 0 and <= 1)) return (at + ".ringlets", "must be between 0 and 1");
            if (band.RingletScale is not (>= BodyRingBand.MinimumRingletScale and <= BodyRingBand.MaximumRingletScale))
                return (at + ".ringletScale", $"must be between {BodyRingBand.MinimumRingletScale} and {BodyRingBand.MaximumRingletScale}");
        }
        return null;
    }

    public const int MaximumLayers = 64;
    /// <summary>
    /// Upper bound for every radius, both explicit and per band.
    /// </summary>
    public const double MaximumRadius = 100000;
}
