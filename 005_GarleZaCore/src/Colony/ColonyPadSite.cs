using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Colony;

/// <summary>
/// The ground a hull stands on at a colony site, with the obstacles standing around the pad.
/// </summary>
public sealed record ColonyPadSite(
    /// <summary>Signed angle of the column on the footprint.</summary>
    double Angle,

    /// <summary>
    /// Standoff from the keel to the column.
    /// </summary>
    double Clearance,

    /// <summary>
    /// Tangential offset of the top from the bottom.
    /// </summary>
    double Tilt,
    IReadOnlyList<PadObstacle> Obstacles,

    /// <summary>
    /// Clearance needed beside the deck. Anything below the keep-out clearance reads as the
    /// clearance alone.
    /// </summary>
    double DeckHalfWidth = 0)
{
    /// <summary>
    /// Keep-out around the hull: its footprint plus a metre, sideways and above.
    /// </summary>
    public const double ClearanceMeters = 1.0;

    /// <summary>
    /// Obstacles reaching no higher than 5 cm check clear, so the deck can never read as the
    /// hull's obstacle.
    /// </summary>
    private const double DeckSlackMeters = 0.05;

    public bool Blocks(double width, double height)
    {
        return Blocker(width, height).HasValue;
    }

    /// <summary>
    /// The obstacle the hull would put through: the first one its keep-out can reach.
    /// </summary>
    public PadObstacle? Blocker(double width, double height)
    {
        // Negative sizes clamp to zero, so the keep-out is never smaller than the clearance. For
        // example, width 4 and height 10 give half 3 and top 11.
        double Half = Math.Max(0, width) * 0.5 + ClearanceMeters;
        double Top = Math.Max(0, height) + ClearanceMeters;
        return Within(Half, Top);
    }

    /// <summary>
    /// The obstacle this hull would put through, sized from its part list through the
    /// blueprint physics.
    /// </summary>
    public bool Blocks(GridBlueprint rocket)
    {
        return Blocker(rocket).HasValue;
    }

    public PadObstacle? Blocker(GridBlueprint rocket)
    {
        // An empty part list never blocks, and the physics is not consulted for it.
        if (rocket.Parts.Count == 0)
        {
            return null;
        }

        GridBlueprintPhysics Physics = GridBlueprintPhysics.Of(rocket);
        return Blocker(Physics.Width, Physics.Height);
    }

    /// <summary>
    /// The obstacle on the deck: the first one within the deck's half-width, at any height.
    /// </summary>
    public PadObstacle? OnDeck()
    {
        // The top is unbounded so obstacles of any height count, and the half-width never drops
        // below the clearance.
        return Within(Math.Max(DeckHalfWidth, ClearanceMeters), double.PositiveInfinity);
    }

    /// <summary>
    /// The first obstacle whose box overlaps the keep-out band: across the half-width, above
    /// the deck slack and below the top.
    /// </summary>
    private PadObstacle? Within(double Half, double Top)
    {
        for (int Index = 0; Index < Obstacles.Count; Index++)
        {
            PadObstacle Obstacle = Obstacles[Index];
            // Comparisons are strict, so a box that only touches the band edge stays clear. List
            // order decides which obstacle is returned, not distance.
            if (Obstacle.MaxAlong > -Half
                && Obstacle.MinAlong < Half
                && Obstacle.MaxHeight > DeckSlackMeters
                && Obstacle.MinHeight < Top)
            {
                return Obstacle;
            }
        }

        return null;
    }
}

/// <summary>
/// One obstacle box a hull's keep-out can reach, in metres along the hull's lean and in
/// height.
/// </summary>
public readonly record struct PadObstacle(
    double MinAlong,
    double MaxAlong,
    double MinHeight,
    double MaxHeight,
    string Name = null);
