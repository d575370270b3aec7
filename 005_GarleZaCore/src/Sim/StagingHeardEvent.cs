namespace GarleZa.Core.Sim;

/// <summary>
/// A staging sound of the given kind, heard on a vessel.
/// </summary>
public sealed class StagingHeardEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required StagingSoundKind Kind { get; init; }

    /// <summary>
    /// Unlike the required members, this one stays false unless it is set.
    /// </summary>
    public bool WasActive { get; init; }
}
