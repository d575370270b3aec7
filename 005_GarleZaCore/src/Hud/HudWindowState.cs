namespace GarleZa.Core.Hud;

/// <summary>Remembered on-screen arrangement of one HUD window (not the same as a panel inside).</summary>
public sealed record HudWindowState
{
    /// <summary>Id of the instrument panel this window shows.</summary>
    public required string InstrumentId { get; init; }

    /// <summary>Screen corner this window floats from.</summary>
    public HudAnchor Anchor { get; init; } = HudAnchor.TopRight;

    /// <summary>Outward offset from the edges of the <see cref="Anchor"/> corner, in design points.</summary>
    public double OffsetX { get; init; } = 14;

    /// <summary>See <see cref="OffsetX"/>.</summary>
    public double OffsetY { get; init; } = 44;

    /// <summary>
    /// Saved width in design points, or <see langword="null"/> when none was saved.
    /// </summary>
    public double? Width { get; init; }

    /// <summary>See <see cref="Width"/>.</summary>
    public double? Height { get; init; }

    /// <summary>
    /// The raster density the stored <see cref="Width"/> and <see cref="Height"/> were taken at,
    /// or <see langword="null"/> where it was not recorded; restoring scales the sides by the
    /// current density over this one.
    /// </summary>
    public double? GeometryDensity { get; init; }

    /// <summary>Header only / expanded; the last toggle the user made (or the HUD default).</summary>
    public bool Collapsed { get; init; }

    /// <summary>Whether the window is stacked.</summary>
    public bool Stacked { get; init; }

    /// <summary>
    /// When <see langword="true"/>, the window's rows use its measured natural height even where
    /// they do not fit, clipped rather than scrolled.
    /// </summary>
    public bool ClipHeight { get; init; }

    /// <summary>Per-window panel-option overrides independent of the global instrument options.</summary>
    public IReadOnlyDictionary<string, string> Options { get; init; } = EmptyOptions;

    /// <summary>An empty option map shared by every window that has no overrides.</summary>
    public static readonly IReadOnlyDictionary<string, string> EmptyOptions =
        new Dictionary<string, string>();

    /// <summary>Compares every field, the option overrides by content.</summary>
    public bool Equals(HudWindowState? other)
    {
        // Replaces the record's generated equality, which would compare Options by reference; two
        // states holding equal overrides in different maps compare equal.
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // Counts match first, so finding each of this map's pairs in the other proves both hold
        // the same pairs.
        if (InstrumentId != other.InstrumentId || Anchor != other.Anchor || OffsetX != other.OffsetX
            || OffsetY != other.OffsetY || Width != other.Width || Height != other.Height
            || GeometryDensity != other.GeometryDensity || Collapsed != other.Collapsed
            || Stacked != other.Stacked || ClipHeight != other.ClipHeight
            || Options.Count != other.Options.Count)
            return false;
        foreach (var (key, value) in Options)
        {
            if (!other.Options.TryGetValue(key, out string? otherValue) || otherValue != value)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Options stay out of the hash, so states equal by content always hash alike; HashCode.Combine
    /// takes at most eight values, hence the nesting.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            HashCode.Combine(InstrumentId, Anchor, OffsetX, OffsetY, Width, Height, Collapsed, Stacked),
            ClipHeight, GeometryDensity);
}
