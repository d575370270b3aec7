/*
 * Prices and charges blueprint launches in a Program campaign. Quote refuses a launch that
 * contains an unresolvable or locked part, checking placed parts first and then packed spares. It
 * then charges the material value when funding rules apply, refusing if that exceeds current
 * funds. TryPay re-quotes and debits under a receipt id built from the launch ordinal. A repeated
 * call for the same ordinal therefore confirms the committed payment instead of charging twice.
 */
using System;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>Deterministically quoted campaign Program launch.</summary>
public readonly record struct ProgramLaunchQuote(long Cost, long Funds, string? Refusal)
{
    public bool Allowed => Refusal == null;
}

public sealed class ProgramLaunchRefusedException(string message) : InvalidOperationException(message);

public static class ProgramLaunch
{
    /// <summary>Exactly equal to the build-cost material value.</summary>
    public static long Value(MaterialBill materials)
    {
        // Example: Metal 10 and Fuel 3 with no Rare or Exotic give 20 + 0.6 = 20.6, which is
        // billed as 21.
        double value = materials.Metal * 2 + materials.Rare * 10 + materials.Exotic * 50
                       + materials.Fuel * 0.2;
        // Values that are not finite, negative, or too large for a long throw here instead of
        // wrapping in the cast.
        if (!double.IsFinite(value) || value < 0 || value >= long.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(materials));
        return checked((long)Math.Ceiling(value));
    }

    public static ProgramLaunchQuote Quote(ProgressionState progression, GridBlueprint blueprint,
        bool colonyLaunch = false)
    {
        var program = progression.Program;
        // Outside a Program, or in training or assignment, a launch is free and always allowed.
        if (program == null || progression.IsTraining || progression.IsAssignment)
            return new ProgramLaunchQuote(0, 0, null);
        foreach (var part in blueprint.Parts)
            if (Refusal(part, progression) is { } refusal)
                return new ProgramLaunchQuote(0, program.Economy.Funds, refusal);
        // Spares stored with a count of zero are not checked.
        foreach (var (_, stores) in PackedSpares.Stores(blueprint))
            foreach (var item in stores)
                if (item.Count > 0 && Refusal(item.Part, progression) is { } refusal)
                    return new ProgramLaunchQuote(0, program.Economy.Funds, refusal);
        long cost = program.Rules.Funding && !colonyLaunch
            ? Value(MaterialCost.OfBlueprint(blueprint)) : 0;
        // A funds refusal still carries the cost, so callers see the price and the balance
        // together.
        string? fundsRefusal = cost > program.Economy.Funds
            ? Loc.F("This launch costs {0:N0} credits. Available: {1:N0}.", cost, program.Economy.Funds)
            : null;
        return new ProgramLaunchQuote(cost, program.Economy.Funds, fundsRefusal);
    }

    /// <summary>Authority refuses after Program and Payload hardware locks.</summary>
    public static bool TryPay(ProgressionState progression, GridBlueprint blueprint,
        long launchOrdinal, bool colonyLaunch, out ProgramLaunchQuote quote)
    {
        quote = Quote(progression, blueprint, colonyLaunch);
        if (progression.IsTraining || progression.IsAssignment)
            return true;

        // A paid checkpoint passed its finance-agnostic idempotency gate before
        // Sim mutation. Recovery accepts only that exact receipt; unrelated
        // budget restoration must not make durable vessel history fail later.
        var launchId = "launch:"
            + launchOrdinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A receipt for this ordinal already exists, so this is a recovery of a launch that was
        // already paid.
        if (progression.Program is { Rules.Funding: true } active && !colonyLaunch
            && active.Economy.Transactions.TryGetValue(launchId, out var committed))
        {
            // A refusal while cost is within funds comes from a part lock and still fails. A funds
            // refusal is tolerated because the earlier debit lowered the balance. Example: cost
            // 500 with 300 left after paying passes.
            if (!quote.Allowed && quote.Cost <= quote.Funds) return false;
            // The stored receipt must match exactly: same id, FundsDelta of minus the current
            // cost, and no science. A blueprint whose price has changed fails.
            if (committed != new ProgramTransaction(launchId, -quote.Cost, 0)) return false;
            quote = quote with { Refusal = null };
            return true;
        }

        if (!quote.Allowed) return false;
        // A funded launch becomes an atomic credit bill here.
        var current = progression.Program;
        // Launches that are allowed but unfunded, and colony launches, succeed without a charge.
        if (current is not { Rules.Funding: true } || colonyLaunch) return true;
        // TryApply refuses when the debit would overdraw or overflow, so the launch is then
        // refused.
        return current.Economy.TryApply(new ProgramTransaction(launchId, -quote.Cost, 0));
    }

    private static string? Refusal(GridPart binding, ProgressionState progression)
    {
        var part = PartCatalog.Resolve(binding);
        if (part == null)
            return Loc.T("This design contains an unavailable part.");
        // Quote reaches this only after confirming a Program exists, so the null-forgiving access
        // holds.
        if (!ProgramResearch.IsPlacedPartAvailable(
                progression.Program!.Rules, progression.Program.Economy, binding, part))
            return Loc.T("Research the locked hardware before launching this design.");
        // An engine multiplier above 1 on a part that supports it requires the Engine clusters
        // capability.
        if (binding.EngineMultiplier > 1 && part.SupportsEngineMultiplier
            && !ProgramPolicy.Allows(progression, ProgramCapability.EngineClusters))
            return Loc.T("Research Engine clusters before launching this design.");
        return null;
    }
}
