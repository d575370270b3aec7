/*
 * Gathers a body's surface plumes as listed plumes plus scattered groups, works out whether any
 * can be drawn and how high the tallest reaches, and caches both on first read. FromLegacy maps
 * old single-style settings onto one scatter group.
 */
namespace GarleZa.Core.Bodies;

public sealed class BodySurfacePlumes : IEquatable<BodySurfacePlumes>
{
    public const int MaxSites = 64;
    private const double MinLegacyArcRad = 0.01;

    public IReadOnlyList<PlumeSpec> Plumes { get; init; } = [];

    public IReadOnlyList<PlumeScatter> Scatter { get; init; } = [];

    public bool IsDrawable
    {
        get
        {
            // -1 means not yet computed; later reads return the cached 0 or 1 without walking the
            // lists again.
            if (_drawable >= 0) return _drawable == 1;
            var drawable = false;
            for (int i = 0; i < Plumes.Count && !drawable; i++) drawable = Plumes[i].Look.IsDrawable;
            // A scatter group with a zero count adds nothing, even when its look is drawable.
            for (int i = 0; i < Scatter.Count && !drawable; i++)
                drawable = Scatter[i].Count > 0 && Scatter[i].Look.IsDrawable;
            _drawable = drawable ? 1 : 0;
            return drawable;
        }
    }

    public double MaxHeightMetres
    {
        get
        {
            // HeightReach never goes below zero, so the stored maximum is at least 0 and never the
            // -1 sentinel.
            if (_maxHeight >= 0) return _maxHeight;
            var m = 0d;
            for (int i = 0; i < Plumes.Count; i++) m = Math.Max(m, HeightReach(Plumes[i].Look));
            for (int i = 0; i < Scatter.Count; i++)
                if (Scatter[i].Count > 0) m = Math.Max(m, HeightReach(Scatter[i].Look));
            return _maxHeight = m;
        }
    }

    private static double HeightReach(PlumeLook look) =>
        double.IsFinite(look.HeightMetres) ? Math.Max(0, look.HeightMetres) : 0;

    /// Converts the legacy single-style plume settings into a one-row scatter
    /// built from the volcanic or geyser preset. Non-finite or non-positive
    /// height or opacity yields no plumes.
    public static BodySurfacePlumes FromLegacy(
        int count, double heightMetres, uint color, float opacity, string style, double? clusterAngleRad, double clusterSpreadRad)
    {
        // Counts above 64 drop to 64, and zero or negative counts return the empty set below.
        count = Math.Clamp(count, 0, MaxSites);
        if (count == 0 || !double.IsFinite(heightMetres) || heightMetres <= 0 || !float.IsFinite(opacity) || opacity <= 0)
            return new BodySurfacePlumes();
        // Any other style, including null, selects the geyser preset.
        var volcanic = style == "volcanic";
        var preset = volcanic ? PlumePresets.Prometheus : PlumePresets.Geyser;
        // Preset scale that lands the axial height on the recorded value.
        var h = Math.Clamp(heightMetres, 100, 2_000_000);
        // Scaling the whole preset keeps its vent width and drift in proportion before height and
        // width are set directly; a volcanic height of 50 m clamps to 100 and gets a width of 115.
        var look = preset.Look.Scaled(h / preset.Look.HeightMetres) with
        {
            HeightMetres = h,
            WidthMetres = h * (volcanic ? 1.15 : 0.7),
            Color = color,
            CanopyColor = color,
            Opacity = Math.Min(opacity, 1f),
        };
        // A missing or non-finite angle means omnidirectional.
        var arc = clusterAngleRad is { } a && double.IsFinite(a) ? (double?)a : null;
        // A non-finite spread falls back to the 0.01 rad minimum; otherwise it is clamped between
        // that minimum and a full circle.
        var arcWidth = arc == null ? 2 * Math.PI
            : double.IsFinite(clusterSpreadRad) ? Math.Clamp(clusterSpreadRad, MinLegacyArcRad, 2 * Math.PI) : MinLegacyArcRad;
        return new BodySurfacePlumes
        {
            Scatter =
            [
                new PlumeScatter
                {
                    // Spacing is half the even share per site, so 4 sites on a 1 rad arc get 0.125
                    // rad.
                    Preset = preset.Id,
                    Count = count,
                    Seed = 1,
                    MinSpacingRad = 0.5 * arcWidth / count,
                    ArcCenterRad = arc,
                    ArcWidthRad = arcWidth,
                    SizeVariation = 0.35,
                    Look = look,
                    Activity = PlumeActivity.Steady,
                },
            ],
        };
    }

    /// <summary>
    /// The new instance starts with unset caches, so both derived values are recomputed from the
    /// scaled looks.
    /// </summary>
    public BodySurfacePlumes Scaled(double factor) => new()
    {
        Plumes = [.. Plumes.Select(p => p with { Look = p.Look.Scaled(factor) })],
        Scatter = [.. Scatter.Select(s => s with { Look = s.Look.Scaled(factor) })],
    };

    /// <summary>
    /// Compares both lists in order by element equality; the cached fields take no part.
    /// </summary>
    public bool Equals(BodySurfacePlumes? other) =>
        other is not null && (ReferenceEquals(this, other) ||
            Plumes.SequenceEqual(other.Plumes) && Scatter.SequenceEqual(other.Scatter));

    public override bool Equals(object? obj) => Equals(obj as BodySurfacePlumes);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var p in Plumes) hash.Add(p);
        foreach (var s in Scatter) hash.Add(s);
        return hash.ToHashCode();
    }

    int _drawable = -1;
    double _maxHeight = -1;
}
