namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// How a sleeve or engine plate draws itself: its metre dimensions, clamped to a supported range.
/// </summary>
/// <remarks>
/// The top width and the hull length are stored in metres. A requested value is kept when it is finite
/// and not negative, clamped to the range below; anything else is dropped.
/// </remarks>
public static class SleeveShape
{
    /// <summary>The narrowest top width <see cref="CleanTopWidth"/> keeps, in metres.</summary>
    public const double TopWidthMinMeters = 0;

    /// <summary>The widest top width <see cref="CleanTopWidth"/> keeps, in metres.</summary>
    public const double TopWidthMaxMeters = 1000;

    /// <summary>The shortest length <see cref="CleanLength"/> keeps, in metres.</summary>
    public const double LengthMinMeters = 0;

    /// <summary>The longest length <see cref="CleanLength"/> keeps, in metres.</summary>
    public const double LengthMaxMeters = 200;

    /// <summary>A requested top width clamped to the supported range, or null for an unusable value (non-finite or negative).</summary>
    public static double? CleanTopWidth(double? meters) =>
        meters is { } m && double.IsFinite(m) && m >= 0
            ? Math.Clamp(m, TopWidthMinMeters, TopWidthMaxMeters)
            : null;

    /// <summary>A requested hull length clamped to the supported range, or null for an unusable value (non-finite or negative).</summary>
    public static double? CleanLength(double? meters) =>
        meters is { } m && double.IsFinite(m) && m >= 0
            ? Math.Clamp(m, LengthMinMeters, LengthMaxMeters)
            : null;
}
