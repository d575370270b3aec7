namespace GarleZa.Persistence;

/// <summary>
/// One retired passive-contact pair in a save: the two vessel ids in ordinal order and the part
/// ids whose contact between them stays off.
/// </summary>
public sealed record ContactExclusionRecord(string VesselIdA, string VesselIdB, IReadOnlyList<string> PartIds);
