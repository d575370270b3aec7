/*
 * Converts career contract and milestone state to JSON nodes and back. Writing walks each contract
 * instance or completed milestone and emits one object per row, with flight id lists written as
 * string arrays. Reading rebuilds the same records from those rows. A null node reads as an empty
 * state, and a node of the wrong shape or a missing required field throws JsonException. Some
 * fields are optional: body and pinned may be null, and milestone funds and science default to
 * zero.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Career;
using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

/// <summary>Stable JSON codecs for career activities.</summary>
internal static class ProgramActivityCodec
{
    /// <summary>
    /// The output holds the "next" sequence, the "pinned" id and an "instances" array. Status is
    /// written by enum name, so ReadContracts parses it back by name.
    /// </summary>
    public static JsonObject Contracts(ProgramContractsState state)
    {
        var rows = new JsonArray();
        foreach (var c in state.Instances.Values)
        {
            AotJson.Add(rows, new JsonObject
            {
                ["id"] = c.Id,
                ["definition"] = c.DefinitionId,
                ["title"] = c.Title,
                ["category"] = c.Category,
                ["body"] = c.BodyId,
                ["acceptedAt"] = c.AcceptedAtSimTime,
                ["status"] = c.Status.ToString(),
                ["baseline"] = Strings(c.BaselineFlightIds)
            });
        }

        return new JsonObject
        {
            ["next"] = state.NextSequence,
            ["pinned"] = state.PinnedInstanceId,
            ["instances"] = rows
        };
    }

    public static ProgramContractsState ReadContracts(JsonNode? node)
    {
        // A missing contracts node gives null instances, next sequence 1 and no pin, the same
        // defaults ProgramSave uses for its Contracts property.
        if (node is null)
            return new ProgramContractsState(null, 1, null);

        if (node is not JsonObject b || b["instances"] is not JsonArray rows)
            throw new JsonException("Invalid contracts.");

        var items = new List<ProgramContractInstance>();
        foreach (var n in rows)
        {
            // A row that is not an object, or whose status text is not a ProgramContractStatus
            // name, rejects the whole list. A missing status throws earlier, inside Text.
            if (n is not JsonObject i ||
                !Enum.TryParse<ProgramContractStatus>(Text(i, "status"), out var status))
                throw new JsonException("Invalid contract.");

            items.Add(new ProgramContractInstance(
                Text(i, "id"), Text(i, "definition"), Text(i, "title"), Text(i, "category"),
                i["body"]?.GetValue<string>(),
                Number(i, "acceptedAt"), status, ReadStrings(i["baseline"])));
        }

        // "next" is required whenever the contracts node exists, while "pinned" may be absent or
        // null.
        return new ProgramContractsState(
            items, b["next"]?.GetValue<long>() ?? throw new JsonException("Missing contract sequence."),
            b["pinned"]?.GetValue<string>());
    }

    /// <summary>
    /// Milestones are written as a bare array with no wrapper object, which is why ReadMilestones
    /// expects a JsonArray.
    /// </summary>
    public static JsonArray Milestones(ProgramMilestonesState state)
    {
        var rows = new JsonArray();
        foreach (var m in state.Completed.Values)
            AotJson.Add(rows, new JsonObject
            {
                ["id"] = m.Id, ["title"] = m.Title, ["category"] = m.Category,
                ["body"] = m.BodyId, ["completedAt"] = m.CompletedAtSimTime,
                ["funds"] = m.FundsAwarded, ["science"] = m.ScienceAwarded,
                ["proof"] = Strings(m.ProofFlightIds)
            });
        return rows;
    }

    public static ProgramMilestonesState ReadMilestones(JsonNode? node)
    {
        if (node is null)
            return new ProgramMilestonesState(null);

        if (node is not JsonArray rows)
            throw new JsonException("Invalid milestones.");

        var items = new List<ProgramMilestoneRecord>();
        foreach (var n in rows)
        {
            if (n is not JsonObject r)
                throw new JsonException("Invalid milestone.");

            // Id, title, category, completedAt and proof are required; funds and science fall back
            // to 0 when absent.
            items.Add(new ProgramMilestoneRecord(
                Text(r, "id"), Text(r, "title"), Text(r, "category"), r["body"]?.GetValue<string>(),
                Number(r, "completedAt"), r["funds"]?.GetValue<long>() ?? 0L,
                r["science"]?.GetValue<int>() ?? 0, ReadStrings(r["proof"])));
        }

        return new ProgramMilestonesState(items);
    }

    private static JsonArray Strings(IEnumerable<string> values)
    {
        var rows = new JsonArray();
        foreach (var v in values)
            AotJson.Add(rows, v);
        return rows;
    }

    /// <summary>
    /// Serves both contract baselines and milestone proof. An absent or non-array node throws, and
    /// so does any null element, so an empty list has to be present as [] rather than omitted.
    /// </summary>
    private static IReadOnlyList<string> ReadStrings(JsonNode? node)
    {
        if (node is not JsonArray rows)
            throw new JsonException("Missing flight proof.");

        var values = new List<string>();
        foreach (var n in rows)
            values.Add(n?.GetValue<string>() ??
                       throw new JsonException("Invalid flight id."));
        return values;
    }

    /// <summary>
    /// A missing or null field throws here, and a value of the wrong JSON type fails inside
    /// GetValue.
    /// </summary>
    private static string Text(JsonObject row, string name) =>
        row[name]?.GetValue<string>() ?? throw new JsonException($"Missing {name}");

    private static double Number(JsonObject row, string name) =>
        row[name]?.GetValue<double>() ?? throw new JsonException($"Missing {name}");
}
