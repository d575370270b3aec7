/*
 * Holds an allowed flag, funds and material costs, optional refusal text, and sale value.
 */
#nullable enable

using GarleZa.Core.Colony;

namespace GarleZa.Core.Sim;

public sealed record RecoveredCraftQuote(
    bool Allowed,
    long FundsCost,
    MaterialBill Materials,
    string? Refusal = null,
    long SaleValue = 0);
