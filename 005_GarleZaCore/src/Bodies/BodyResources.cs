/*
 * Holds a body's four resource amounts, with an optional deposit count and region plan.
 */
using GarleZa.Core;
using GarleZa.Core.Colony;

namespace GarleZa.Core.Bodies;

public readonly record struct BodyResources(double Metal, double Rare, double Fuel, double Exotic,
    int? DepositCount = null,
    ResourceRegionPlan? Regions = null)
{
    /// <summary>
    /// None sets DepositCount to 0, not null, and leaves Regions null.
    /// </summary>
    public static readonly BodyResources None = new(0, 0, 0, 0, 0);
    public const int MaxDeposits = 64;
}
