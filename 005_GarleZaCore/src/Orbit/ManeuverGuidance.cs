namespace GarleZa.Core.Orbit;

/// <summary>Guidance for the next maneuver step: phase, title, goal, lines and route.</summary>
public sealed class ManeuverGuidance
{
    public required ManeuverPhase NextMove { get; init; }
    /// <summary>
    /// This is computed, so it can never differ from NextMove; initializers set only NextMove.
    /// </summary>
    public ManeuverPhase Phase => NextMove; //: Same as NextMove.
    public required string Title { get; init; }
    public required string Goal { get; init; }
    public required IReadOnlyList<string> Lines { get; init; }
    public required int ContextLineCount { get; init; }
    public required string RouteLine { get; init; }
}
