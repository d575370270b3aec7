namespace GarleZa.Core.Bodies;

/// <summary>
/// Per-body μ overrides from the shard resolver's mass multipliers. When
/// multipliers are present, barycenters contribute no μ; every other body uses
/// its authored μ scaled by its multiplier, or the authored μ when it has none.
/// </summary>
public readonly record struct GravityParameters
{
    private readonly IReadOnlyDictionary<string, double>? _multipliers;

    internal GravityParameters(IReadOnlyDictionary<string, double>? multipliers) =>
        _multipliers = multipliers;

    internal IReadOnlyDictionary<string, double>? CheckpointMultipliers => _multipliers;

    public double Mu(CelestialBody body)
    {
        // Barycenters drop to zero only when multipliers are present; without them a barycenter
        // keeps its authored μ.
        if (_multipliers is not null && body.IsBarycenter)
        {
            return 0d;
        }

        // A body missing from the multiplier map falls back to its authored μ below, not to zero.
        if (_multipliers is not null && _multipliers.TryGetValue(body.Id, out var multiplier))
        {
            return body.Mu * multiplier;
        }

        return body.Mu;
    }
}
