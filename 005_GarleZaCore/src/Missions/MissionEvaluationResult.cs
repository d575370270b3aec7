/*
 * Carries one mission evaluation pass: the updated per-mission states and the ids of missions and
 * bonuses that completed or failed in that pass. Required members are enforced only for
 * initializers, so default(MissionEvaluationResult) still has null members.
 */
using System.Diagnostics.CodeAnalysis;

namespace GarleZa.Core.Missions;

public readonly struct MissionEvaluationResult
{
    public required IReadOnlyDictionary<string, MissionState> Updated { get; init; }
    public required IReadOnlyList<string> JustCompletedIds { get; init; }
    public required IReadOnlyList<MissionBonusCompletion> JustCompletedBonuses { get; init; }
    public required IReadOnlyList<string> JustFailedIds { get; init; }
}

public sealed class MissionBonusCompletion
{
    public required string MissionId { get; init; }
    public required string MissionTitle { get; init; }
    public required string BonusId { get; init; }
    public required string BonusLabel { get; init; }
    /// <summary>
    /// Copied from the bonus definition, so presenters need not look the bonus up again.
    /// </summary>
    public int ResearchXp { get; init; }
}
