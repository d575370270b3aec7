namespace GarleZa.Net.Transport;

/// <summary>Stable mutation high-water mark shared by a host save and resumed map.</summary>
public readonly record struct RouteCheckpoint(Guid Id, ulong InputAck, ulong CommandAck, ulong StructureRevision = 0);
