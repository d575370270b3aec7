#nullable enable

namespace GarleZa.Core.Sim;

/// <summary>
/// A recovered craft held on a body, with the time it was recovered, its owner and its service revision.
/// </summary>
public sealed record RecoveredCraft(
    string Id,
    Vessel Craft,
    string BodyId,
    double RecoveredAtSimTime,
    string? OwnerKey = null,
    long ServiceRevision = 0,
    string StarSystemId = "sol");
