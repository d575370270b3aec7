/*
 * Prices an emergency advance that lifts a shared Sandbox program's funds up to the launch value
 * of the stock starter blueprint, and records it as an economy transaction. Quote computes the
 * floor and the shortfall, and decides whether the advance is allowed. Request takes a fresh quote
 * and applies it.
 */
namespace GarleZa.Core.Career;

using System;
using System.Globalization;
using System.Linq;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

/// <summary>
/// Quote for an emergency advance that tops the program's funds up to the cost of a
/// starter launch.
/// </summary>
public readonly record struct ProgramAdvanceQuote(
    long SafetyBalance,
    long Amount,
    long OutstandingDebt,
    string Refusal)
{
    public bool Available => Refusal is null;
}

public static class ProgramAdvance
{
    /// <summary>
    /// Recomputed on every read by summing the launched material cost of each starter part,
    /// resolved against the stock catalog. A catalog id with no match makes First throw, and an
    /// unresolvable variant throws explicitly. The result is floored at 10,000, so a starter valued
    /// at 7,500 yields 10,000.
    /// </summary>
    public static long SafetyBalance
    {
        get
        {
            var cost = MaterialBill.Zero;
            foreach (GridPart part in ProgramResearchCatalog.StarterBlueprint().Parts)
            {
                PartDef def = PartVariants.Resolve(
                    PartCatalog.StockAll.First(p => p.Id == part.CatalogId),
                    part.VariantId, part.WidthMetres, part.HeightMetres) ??
                    throw new InvalidOperationException(
                        "The stock starter has an invalid part choice.");
                cost += MaterialCost.Launched(part, def, null);
            }

            return Math.Max(10_000, ProgramLaunch.Value(cost));
        }
    }

    public static ProgramAdvanceQuote Quote(WorldState world)
    {
        ProgramEconomy economy = world.Progression.Program?.Economy;
        long safety = SafetyBalance;
        // Shortfall to the floor: with safety 12,000 and funds 4,500 the amount is 7,500; no
        // economy, or funds at or above the floor, gives 0.
        long amount = economy is null || economy.Funds >= safety ? 0 : safety - economy.Funds;
        // Checks run in order: shared Sandbox mode, then funding enabled, then a nonzero amount. A
        // non-Sandbox world with ample funds therefore gets the mode message.
        string refusal =
            !world.SharedWorld || world.Progression.Mode != GameMode.Sandbox
                ? Loc.T("Emergency advances are available to shared Sandbox programs.")
                : world.Progression.Program?.Rules.Funding != true
                    ? Loc.T("Funds are off in this world.")
                    : amount == 0
                        ? Loc.T("The program already has enough funds for a starter launch.")
                        : null;
        return new ProgramAdvanceQuote(safety, amount, economy?.AdvanceDebt ?? 0, refusal);
    }

    internal static ProgramActionOutcome Request(WorldState world)
    {
        ProgramAdvanceQuote quote = Quote(world);
        if (!quote.Available)
        {
            return new(ProgramActionKind.RequestAdvance, "emergency", false,
                quote.Refusal);
        }
        // Program is non-null here, because Quote refuses whenever Program is null.
        ProgramEconomy economy = world.Progression.Program.Economy;
        // The id is the next transaction ordinal; with 4 recorded transactions it becomes
        // "advance:5".
        string id = "advance:" +
            (economy.Transactions.Count + 1).ToString(CultureInfo.InvariantCulture);
        // The quoted amount fills two fields of the transaction; the outcome's success mirrors
        // TryApply's result.
        bool applied = economy.TryApply(new(id, quote.Amount, 0, null, quote.Amount));
        return new(ProgramActionKind.RequestAdvance, "emergency", applied,
            applied ? null : Loc.T("The advance could not be recorded. No funds or debt changed."));
    }
}
