namespace GarleZa.Core.Galaxy;

using GarleZa.Core.Sim;

/// <summary>Raised as the ship steers past another star. Core-side, so the galaxy that owns these has no view dependency.</summary>
public sealed class StarPassedEvent : SimEvent
{
  public required string StarSystemId { get; init; }
  public required string StarName { get; init; }
  /// <summary>
  /// False unless the raiser sets it.
  /// </summary>
  public bool ClosePass { get; init; }
}
