
namespace GarleZa.Core.Colony;

/// <summary>
/// What a dock will pay toward a colony launch and what the hull really costs, side by side.
/// </summary>
public readonly record struct ColonyLaunchQuote(
    MaterialBill Cost,
    MaterialBill Budget,
    MaterialBill Transported,
    int Crew,
    int Housing,
    ColonyLaunchRefusal Refusal)
{
    public bool ConsumesStock { get; init; } = false;

    /// <summary>
    /// What this trip takes from a warehouse, as shared out between the cost and the budget.
    /// </summary>
    public MaterialBill StockSpent => ColonyStockPayment.StockShare(Cost, Budget);

    /// <summary>
    /// What the hull costs beyond what the dock covers; nothing where the budget is unbounded.
    /// </summary>
    public MaterialBill Spent
    {
        get
        {
            double Metal = Over(Cost.Metal, Budget.Metal);
            double Rare = Over(Cost.Rare, Budget.Rare);
            double Exotic = Over(Cost.Exotic, Budget.Exotic);
            double Fuel = Over(Cost.Fuel, Budget.Fuel);

            return new MaterialBill(Metal, Rare, Exotic, Fuel);
        }
    }

    /// <summary>
    /// Each material is settled on its own, so a surplus in one never offsets a shortfall in
    /// another. For example, cost 120 against budget 100 leaves 20, cost 80 leaves 0, and an
    /// infinite budget always leaves 0.
    /// </summary>
    private static double Over(double Cost, double Budget) =>
        double.IsPositiveInfinity(Budget) ? 0 : Math.Max(0, Cost - Budget);
}
