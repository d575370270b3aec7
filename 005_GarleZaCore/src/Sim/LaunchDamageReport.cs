using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// What a rocket lost in its flight: the parts that failed, and a description of the one that failed
/// first, worded for the player's notice and the flight panel.
/// </summary>
public sealed record LaunchDamageReport(
    IReadOnlyList<string> PartIds,
    string? FirstFailure,
    bool CraftLost)
{
    /// <summary>The title of the player's notice.</summary>
    public static string NoticeTitle => Loc.T("WHAT WENT WRONG");

    /// <summary>Builds the report from what damaged the flight, in their blueprint's terms.</summary>
    /// <param name="record">The damage taken since launch.</param>
    /// <param name="design">The craft that flew.</param>
    /// <param name="craftLost">Whether the craft was lost for good.</param>
    /// <returns>The report, or <c>null</c> when there is no design or no part of it took damage.</returns>
    public static LaunchDamageReport? From(LaunchDamageRecord record, GridBlueprint? design, bool craftLost)
    {
        if (design is null)
        {
            return null;
        }

        List<string>? ids = null;
        string? first = null;
        foreach (LaunchDamageRecord.Loss loss in record.Losses)
        {
            GridPart? part = design.ByInstanceId(loss.PartInstanceId);
            if (part is null)
            {
                // Losses on parts the design does not hold are left out of both the ID list and
                // the first failure.
                continue;
            }

            (ids ??= []).Add(loss.PartInstanceId);
            // The first failure is the earliest recorded loss whose part the design holds.
            first ??= Describe(loss, part);
        }

        // Returns null instead of an empty report when no loss matched the design.
        return ids is null ? null : new LaunchDamageReport(ids, first, craftLost);
    }

    /// <summary>One line on what happened to one part: the part's name, then what it cost.</summary>
    public static string Describe(LaunchDamageRecord.Loss loss, GridPart part)
    {
        // Falls back to the generic "Part" when the catalog gives no entry or an empty name.
        string name = PartCatalog.Resolve(part) is { Name: { Length: > 0 } }
            ? Loc.T(PartCatalog.Resolve(part)!.Name)
            : Loc.T("Part");
        // Shot and any cause not listed here are both worded as "shot".
        string cause = loss.Cause switch
        {
            LaunchDamageRecord.LossCause.Impact => Loc.F("crushed at {0}", CraftLossText.Speed(loss.ImpactSpeedMps)),
            LaunchDamageRecord.LossCause.Blast => Loc.T("destroyed in a blast"),
            LaunchDamageRecord.LossCause.Overheat => Loc.T("overheated"),
            _ => Loc.T("shot"),
        };
        return Loc.F("{0} ({1})", name, cause);
    }

    /// <summary>The report as the flight panel words it.</summary>
    public string PanelText => Loc.F("First to fail: {0}", FirstFailure);

    /// <summary>The report as the notice words it.</summary>
    public string NoticeText
        => Loc.F("First to fail: {0}. The parts that failed are outlined in red on the rocket.", FirstFailure);

    /// <summary>The report as one issue line.</summary>
    public string IssueText => Loc.F("last flight lost {0}, first {1}",
        Loc.P(PartIds.Count, "{0} part", "{0} parts"), FirstFailure);
}
