using GarleZa.Core.Colony;

namespace GarleZa.Core.Sim;

/// <summary>Why a vessel was excluded from the boarding picker — the picker names what blocks it
/// instead of omitting it.</summary>
public sealed record EvaBoardBlock(string VesselId, string VesselName, EvaBoardBlockReason Reason);
