namespace GarleZa.Core.Orbit;

/// <summary>
/// Where and when a coasting trajectory strikes a body's surface. It holds the eval-time instant and
/// the conic's own true anomaly at that instant.
/// </summary>
public readonly record struct PatchedConicsImpact(double ImpactEvalTime, double ImpactTrueAnomaly);
