/*
 * Two immutable settings records describe a body's cloud cover and its atmosphere gradient. Each
 * fills unset properties with defaults and has an Issue check that returns the first invalid field
 * and a reason, or null when every check passes. The cloud record also resolves its crossfade
 * range in map pixels. It starts from fixed fallbacks, swaps in values derived from the body
 * radius and the low cloud layers, then applies any explicit start or end. The gradient record
 * resolves its height from its own value, then an atmosphere top, then a fraction of the radius.
 */
namespace GarleZa.Core.Bodies;

public sealed record BodyCloudCover
{
    public const double DefaultCoverage = 0.5;
    public const uint DefaultTopColor = 0xFFFF_FFFF;
    public const uint DefaultBaseColor = 0xFFC8_D0D8;
    public const double DefaultOpacity = 0.85;
    public const double DefaultSpeedMetresPerSecond = 10.0;
    public const double DefaultVisualSpeed = 40.0;
    public const double DefaultLimbThickening = 0.5;
    public const double DefaultEvolution = 1.0;
    public const double MaximumEvolution = 10.0;
    public const int MaximumStormCount = 64;
    public const double MaximumSpeedMetresPerSecond = 10000.0;
    public const double MaximumVisualSpeed = 10000.0;
    public const double MaximumLimbThickening = 4.0;
    public const double FallbackFadeStartPixels = 3000.0;
    public const double FallbackFadeEndPixels = 6000.0;
    public const double DerivedFadeStartRatio = 0.5;
    public const double MaximumFadeEndPixels = 8000.0;

    public CloudCoverSource Source { get; init; } = CloudCoverSource.Generated;
    public string? MapFile { get; init; }

    /// <summary>
    /// Issue requires a non-blank MapFile only when this is true.
    /// </summary>
    public bool UsesMap => Source == CloudCoverSource.Map;

    public CloudCoverStyle Style { get; init; } = CloudCoverStyle.Clumps;
    public int Seed { get; init; }
    public double Coverage { get; init; } = DefaultCoverage;
    public uint TopColor { get; init; } = DefaultTopColor;
    public uint BaseColor { get; init; } = DefaultBaseColor;
    public double Opacity { get; init; } = DefaultOpacity;
    public double BandStrength { get; init; }
    public int StormCount { get; init; }
    public double PolarCaps { get; init; }
    public double SpeedMetresPerSecond { get; init; } = DefaultSpeedMetresPerSecond;
    public double VisualSpeed { get; init; } = DefaultVisualSpeed;
    public double Differential { get; init; }
    public double Evolution { get; init; } = DefaultEvolution;
    public double LimbThickening { get; init; } = DefaultLimbThickening;
    public double? PoleTilt { get; init; }
    /// <summary>Crossfade start as perpendicular map pixels. Null follows a low cloud deck, then this body's opaque fallback.</summary>
    public double? FadeStartPixels { get; init; }
    /// <summary>Opaque end as perpendicular map pixels. Null derives it from fade start.</summary>
    public double? FadeEndPixels { get; init; }

    public (double StartPixels, double EndPixels) ResolvedFade(
        double bodyRadiusMetres,
        BodyAtmosphereVisuals? lowClouds)
    {
        // These fallbacks stand when there are no low clouds, the radius is not finite and
        // positive, or no layer is drawable.
        double minimumVisibleZoom = FallbackFadeEndPixels;
        double defaultStart = FallbackFadeStartPixels;
        if (lowClouds is not null && double.IsFinite(bodyRadiusMetres) && bodyRadiusMetres > 0)
        {
            // Starting at infinity keeps zoom non-finite when no layer is drawable, so the
            // fallbacks are kept.
            double zoom = double.PositiveInfinity;
            for (int i = 0; i < lowClouds.CloudLayers.Count; i++)
            {
                BodyCloudLayer layer = lowClouds.CloudLayers[i];
                if (!layer.IsDrawable) continue;
                zoom = Math.Min(zoom, layer.MinCameraZoom);
            }
            if (double.IsFinite(zoom))
            {
                // For example, radius 1,000,000 and smallest zoom 0.004 give a minimum visible
                // zoom of 4000 and a default start of 2000.
                minimumVisibleZoom = bodyRadiusMetres * zoom;
                defaultStart = minimumVisibleZoom * DerivedFadeStartRatio;
            }
        }

        // An explicit start wins. With only an end set, the start is the smaller of the default
        // and half the end: end 1000 with default 3000 gives 500.
        double startPixels = FadeStartPixels
            ?? (FadeEndPixels is { } e
                ? Math.Min(defaultStart, e * DerivedFadeStartRatio)
                : defaultStart);
        // An unset end is at least the minimum visible zoom and at least twice the start. A start
        // of 4000 with minimum 3000 gives 8000.
        double endPixels = FadeEndPixels ?? Math.Max(
            minimumVisibleZoom,
            startPixels / DerivedFadeStartRatio);
        // The negated test also catches a NaN end. A one-pixel span is forced whenever the end
        // would not exceed the start.
        if (!(endPixels > startPixels))
            endPixels = startPixels + 1.0;
        // Capping the end also pulls the start down to half the cap, so a start of 9000 and end of
        // 9001 become 4000 and 8000.
        if (endPixels > MaximumFadeEndPixels)
        {
            endPixels = MaximumFadeEndPixels;
            startPixels = Math.Min(startPixels, endPixels * DerivedFadeStartRatio);
        }
        return (startPixels, endPixels);
    }

    /// <summary>
    /// Checks run in this fixed order, so only the first failing field is reported even when
    /// several are invalid.
    /// </summary>
    public (string Field, string Reason)? Issue()
    {
        if (UsesMap && string.IsNullOrWhiteSpace(MapFile))
            return ("mapFile", "is required when source is \"map\"");
        if (!InUnit(Coverage)) return ("coverage", "must be between 0 and 1");
        if (!InUnit(Opacity)) return ("opacity", "must be between 0 and 1");
        if (!InUnit(BandStrength)) return ("bandStrength", "must be between 0 and 1");
        if (StormCount is < 0 or > MaximumStormCount)
            return ("stormCount", $"must be from 0 to {MaximumStormCount}");
        if (!InUnit(PolarCaps)) return ("polarCaps", "must be between 0 and 1");
        // Negative speeds are allowed down to minus the maximum. The negated comparison makes NaN
        // fail.
        if (!(Math.Abs(SpeedMetresPerSecond) <= MaximumSpeedMetresPerSecond))
            return ("speedMetresPerSecond", $"must be between -{MaximumSpeedMetresPerSecond:0} and {MaximumSpeedMetresPerSecond:0}");
        if (!(VisualSpeed >= 0.0 && VisualSpeed <= MaximumVisualSpeed))
            return ("visualSpeed", $"must be from 0 to {MaximumVisualSpeed:0}");
        if (!(Differential >= -1.0 && Differential <= 1.0))
            return ("differential", "must be between -1 and 1");
        if (!(Evolution >= 0.0 && Evolution <= MaximumEvolution))
            return ("evolution", $"must be from 0 to {MaximumEvolution:0}");
        if (!(LimbThickening >= 0.0 && LimbThickening <= MaximumLimbThickening))
            return ("limbThickening", $"must be from 0 to {MaximumLimbThickening:0}");
        if (PoleTilt is { } tilt && !InUnit(tilt))
            return ("poleTilt", "must be between 0 and 1");
        // A start may be zero but an end must be positive. Their relative order is checked only
        // when both are set.
        if (FadeStartPixels is { } fadeStart && (fadeStart < 0 || !double.IsFinite(fadeStart)))
            return ("fadeStartPixels", "must be zero or more");
        if (FadeEndPixels is { } fadeEnd && (fadeEnd <= 0 || !double.IsFinite(fadeEnd)))
            return ("fadeEndPixels", "must be more than zero");
        if (FadeStartPixels is { } start && FadeEndPixels is { } end && end <= start)
            return ("fadeEndPixels", "must be greater than fadeStartPixels");
        return null;
    }

    /// <summary>
    /// Both bounds are inclusive, and NaN fails.
    /// </summary>
    private static bool InUnit(double value) => value >= 0.0 && value <= 1.0;
}

public sealed record BodyAtmosphereGradient
{
    public const double DefaultOpacity = 1.0;
    public const double FallbackHeightRadiusFraction = 0.02;

    public string? File { get; init; }
    public double? HeightMetres { get; init; }
    public double Opacity { get; init; } = DefaultOpacity;

    /// <summary>
    /// A finite positive own height is used first, then a finite positive atmosphere top, then 2%
    /// of the radius. Radius 6,000,000 alone gives 120,000, and a negative radius gives 0.
    /// </summary>
    public double ResolvedHeightMetres(double radiusMetres, double? atmosphereTopMetres) =>
        HeightMetres is > 0 and var height && double.IsFinite(height)
            ? height
            : atmosphereTopMetres is > 0 and var top && double.IsFinite(top)
                ? top
                : Math.Max(0.0, radiusMetres) * FallbackHeightRadiusFraction;

    public (string Field, string Reason)? Issue()
    {
        // A file is always required, unlike HeightMetres, which may be left null and resolved
        // later.
        if (string.IsNullOrWhiteSpace(File)) return ("file", "is required");
        if (HeightMetres is { } height && (height <= 0 || !double.IsFinite(height)))
            return ("heightMetres", "must be more than zero");
        if (!(Opacity >= 0.0 && Opacity <= 1.0))
            return ("opacity", "must be between 0 and 1");
        return null;
    }
}
