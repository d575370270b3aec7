/*
 * Colony refuel result: added, budget and held kilograms plus any refusal.
 */
namespace GarleZa.Core.Colony;

public readonly record struct ColonyRefuelQuote(
    double AddedKg, double BudgetKg, double HeldKg, ColonyRefuelRefusal Refusal
);
