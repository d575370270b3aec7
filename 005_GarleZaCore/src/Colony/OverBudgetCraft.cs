namespace GarleZa.Core.Colony;

/// <summary>
/// One craft in a load whose resource kind is over that kind's standing budget, with the craft's
/// kilograms and the budget it is measured against.
/// </summary>
public readonly record struct OverBudgetCraft(
    string CraftName, ResourceKind Kind, double CraftKg, double BudgetKg, bool FreeOnGround);
