namespace GarleZa.Core.Colony;

/// <summary>
/// One resource deposit on a body or in a belt sector.
/// </summary>
/// <param name="Id">Stable identity; its hash is kept in <see cref="IdHash"/>.</param>
/// <param name="BodyId">World body identifier.</param>
/// <param name="Sector">Belt sector.</param>
/// <param name="Kind">Resource kind.</param>
/// <param name="Richness">Abstract quality score.</param>
/// <param name="CenterAngle">Center angle in the owning body's polar frame.</param>
/// <param name="HalfWidthMeters">Working half-width along the arc, in meters.</param>
/// <param name="Detection">Minimum method that exposes this deposit.</param>
/// <param name="RevealChance">Probability a qualifying survey finds it.</param>
/// <param name="MineCap">Maximum simultaneous mines.</param>
/// <param name="FullYieldMines">Mine count needed for full yield.</param>
/// <param name="Legacy">True for legacy deposits.</param>
public sealed record ResourceDeposit(
    string Id,
    string BodyId,
    int Sector,
    ResourceKind Kind,
    int Richness,
    double CenterAngle,
    double HalfWidthMeters,
    DepositDetection Detection,
    double RevealChance,
    int MineCap = 1,
    int FullYieldMines = 1,
    bool Legacy = false)
{
    /// <summary>Hash of <see cref="Id"/>, computed at construction.</summary>
    public ulong IdHash { get; } = ResourceDeposits.Hash(Id);

    /// <summary>Half-width as an angle in radians at the given radius; zero for a non-positive radius.</summary>
    public double HalfWidthRad(double radius) => radius > 0 ? HalfWidthMeters / radius : 0.0;

    /// <summary>True when this detection method would force discovery.</summary>
    public bool FoundBy(DepositDetection method) => Detection <= method;

    /// <summary>Kilograms yielded by one fully productive mine, scaled by richness.</summary>
    public double KgPerFullMine => Richness * ColonyRules.KgPerRichness(Kind);
}
