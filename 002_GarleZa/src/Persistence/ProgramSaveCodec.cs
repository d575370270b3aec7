/*
 * Turns a ProgramSave into a JSON object and back. Encode first runs Restore, so a save that fails
 * the version or ledger checks throws before anything is written. It then writes transactions,
 * technologies, rules and balances, and hands contracts and milestones to ProgramActivityCodec.
 * Decode reads the same layout, builds a ProgramSave and runs Restore again, so the checks are
 * re-derived on load. It wraps validation and value-conversion exceptions as JsonException, so
 * callers catch one failure type for a malformed file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Career;
using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

/// <summary>Stable JSON codec for space program saves.</summary>
public static class ProgramSaveCodec
{
    /// <summary>
    /// The comms rule is written only when true and read as false when absent, so envelopes without
    /// it load with CommNetwork off.
    /// </summary>
    private const string CommsKey = "comms";

    public static JsonObject Encode(ProgramSave save)
    {
        _ = save.Restore();
        var transactions = new JsonArray();
        foreach (var tx in save.Transactions)
        {
            var row = new JsonObject
            {
                ["id"] = tx.Id,
                ["funds"] = tx.FundsDelta,
                ["science"] = tx.ScienceDelta
            };
            // Technology, debt and income are omitted when null or zero. DecodeCore restores them
            // as null or 0, so the round trip keeps the same values.
            if (tx.ResearchTechnologyId is not null)
                row["technology"] = tx.ResearchTechnologyId;
            if (tx.DebtDelta != 0)
                row["debt"] = tx.DebtDelta;
            if (tx.GrossIncome != 0)
                row["income"] = tx.GrossIncome;
            AotJson.Add(transactions, row);
        }

        var technologies = new JsonArray();
        foreach (var id in save.ResearchedTechnologyIds)
            AotJson.Add(technologies, id);

        var rulesObj = new JsonObject
        {
            ["research"] = save.Rules.Research,
            ["contracts"] = save.Rules.Contracts,
            ["funding"] = save.Rules.Funding,
            ["resources"] = save.Rules.ResourceLimits
        };
        if (save.Rules.CommNetwork)
            rulesObj[CommsKey] = true;

        // launchCheckpointId is written even when null; the reader treats JSON null and a missing
        // key alike.
        return new JsonObject
        {
            ["version"] = save.Version,
            ["rules"] = rulesObj,
            ["funds"] = save.Funds,
            ["science"] = save.Science,
            ["advanceDebt"] = save.AdvanceDebt,
            ["launchCheckpointId"] = save.LaunchCheckpointId,
            ["transactions"] = transactions,
            ["technology"] = technologies,
            ["contracts"] = ProgramActivityCodec.Contracts(save.Contracts),
            ["milestones"] = ProgramActivityCodec.Milestones(save.Milestones)
        };
    }

    /// <summary>
    /// Decodes an envelope, re-deriving every invariant. Corrupt business data is a malformed file.
    /// </summary>
    public static ProgramSave? Decode(JsonNode? node)
    {
        // The filter catches ArgumentException from Restore, and InvalidOperationException,
        // FormatException and OverflowException, which GetValue can raise for mismatched or
        // out-of-range values. A JsonException from DecodeCore passes through unwrapped.
        try
        {
            return DecodeCore(node);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                        or FormatException or OverflowException)
        {
            throw new JsonException("Invalid space program state.", ex);
        }
    }

    private static ProgramSave? DecodeCore(JsonNode? node)
    {
        if (node is null)
            return null;

        // The rules object and the transactions and technology arrays are required; contracts and
        // milestones may be absent and read as empty.
        if (node is not JsonObject obj || obj["rules"] is not JsonObject rulesObj ||
            obj["transactions"] is not JsonArray txs || obj["technology"] is not JsonArray techs)
        {
            throw new JsonException("The space program envelope is incomplete.");
        }

        var transactions = new List<ProgramTransaction>();
        foreach (var node2 in txs)
        {
            if (node2 is not JsonObject row)
                throw new JsonException("Invalid program transaction.");

            // The funds and science changes are required in each row; the other fields fall back
            // to defaults.
            transactions.Add(new ProgramTransaction(
                row["id"]?.GetValue<string>() ?? "",
                row["funds"]?.GetValue<long>() ??
                throw new JsonException("Missing funds change."),
                row["science"]?.GetValue<int>() ??
                throw new JsonException("Missing science change."),
                row["technology"]?.GetValue<string>(),
                row["debt"]?.GetValue<long>() ?? 0,
                row["income"]?.GetValue<long>() ?? 0));
        }

        var technologies = new List<string>();
        foreach (var technology in techs)
            technologies.Add(technology?.GetValue<string>() ??
                             throw new JsonException("Missing technology id."));

        var save = new ProgramSave
        {
            Version = obj["version"]?.GetValue<int>() ?? 0,
            Rules = new ProgramRules(
                RequiredBool(rulesObj, "research"),
                RequiredBool(rulesObj, "contracts"),
                RequiredBool(rulesObj, "funding"),
                RequiredBool(rulesObj, "resources"),
                rulesObj[CommsKey]?.GetValue<bool>() ?? false),
            Funds = obj["funds"]?.GetValue<long>() ??
                    throw new JsonException("Missing funds balance."),
            Science = obj["science"]?.GetValue<int>() ??
                      throw new JsonException("Missing science balance."),
            AdvanceDebt = obj["advanceDebt"]?.GetValue<long>() ?? 0,
            LaunchCheckpointId = obj["launchCheckpointId"]?.GetValue<string>(),
            Transactions = transactions,
            ResearchedTechnologyIds = technologies,
            Contracts = ProgramActivityCodec.ReadContracts(obj["contracts"]),
            Milestones = ProgramActivityCodec.ReadMilestones(obj["milestones"])
        };

        try
        {
            // Restore runs only as a check here; its ProgramState is discarded and the save itself
            // is returned.
            _ = save.Restore();
        }
        catch (ArgumentException ex)
        {
            throw new JsonException("Invalid space program state.", ex);
        }

        return save;
    }

    /// <summary>
    /// Research, contracts, funding and resources must all be present, unlike the optional comms
    /// rule.
    /// </summary>
    private static bool RequiredBool(JsonObject obj, string key) =>
        obj[key]?.GetValue<bool>() ?? throw new JsonException($"Missing program rule: {key}");
}
