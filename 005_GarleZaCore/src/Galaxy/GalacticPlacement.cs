using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Pure galactic-position fact: usable by any future voyage host, with no
/// navigation, warp-time, or voyage dependency.
/// </summary>
public sealed record GalacticPlacement
{
    /// Navigation-chart X/Y position, in light-years.
    public required Vec2D PositionLightYears { get; init; }

    /// Distance, in light-years.
    public required double DistanceLightYears { get; init; }
}
