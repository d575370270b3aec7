/*
 * Immutable records for a career program: milestone definitions, accepted contract instances,
 * offers carrying a refusal reason and missing prerequisites, acceptance results and awarded
 * completions.
 */
using GarleZa.Core.Missions;

namespace GarleZa.Core.Career;

public sealed record ProgramMilestoneDef(
    string Id,
    string Title,
    string Category,
    string? BodyId,
    IReadOnlyList<MissionObjective> Objectives,
    ProgramReward Reward = default);

public sealed record ProgramContractInstance(
    string Id,
    string DefinitionId,
    string Title,
    string Category,
    string? BodyId,
    double AcceptedAtSimTime,
    ProgramContractStatus Status,
    IReadOnlyList<string> BaselineFlightIds);

public sealed record ProgramContractOffer(
    ProgramContractDef Definition,
    ProgramContractRefusal Refusal,
    IReadOnlyList<string> MissingTechnologyIds,
    IReadOnlyList<string> MissingMilestoneIds)
{
    /// <summary>
    /// Only the refusal decides this; the missing-technology and missing-milestone lists are not
    /// checked here.
    /// </summary>
    public bool CanAccept => Refusal == ProgramContractRefusal.None;
}

public readonly record struct ProgramContractAcceptance(
    ProgramContractInstance? Instance,
    ProgramContractOffer Offer,
    ProgramContractRefusal Refusal)
{
    /// <summary>
    /// Both conditions must hold, so an instance paired with any refusal still counts as not
    /// accepted.
    /// </summary>
    public bool Accepted => Instance is not null && Refusal == ProgramContractRefusal.None;
}

/// <summary>
/// Holds both milestone and contract completions, told apart by IsMilestone.
/// </summary>
public sealed record ProgramCompletion(
    string Id,
    string Title,
    bool IsMilestone,
    string? BodyId,
    double CompletedAtSimTime,
    long FundsAwarded,
    int ScienceAwarded);
