using GarleZa.Core.Colony;

namespace GarleZa.Core.Sim;

/// <summary>A boardable vessel: the vessel and the one Cabin the suit would attach to.</summary>
public sealed record EvaBoardCandidate(string VesselId, string PartInstanceId, string VesselName);
