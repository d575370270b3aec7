namespace GarleZa.Core.Sim;

/// <summary>
/// One remembered guidance line for the flight deck, stamped with the
/// simulation time it was written at.
/// </summary>
public sealed class FlightLogEntry
{
    /// <summary>
    /// Required, so every entry carries its writing time. Category falls back to the enum's default
    /// when not set.
    /// </summary>
    public required double SimTime { get; init; }

    /// <summary>Display text.</summary>
    public required string Text { get; init; }

    /// <summary>Audience class of the line.</summary>
    public FlightLogCategory Category { get; init; }
}
